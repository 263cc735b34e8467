using System.IO;

namespace ForgeVisual;

/// <summary>Registers the one pack ForgeVisual ships: the effects its own bundle embeds.</summary>
internal static class EffectBundle
{
    internal const string File = "forge-vfx.bundle";
    internal const string Resource = "ForgeVisual.Vfx." + File;

    internal static void Register()
    {
        // The resource name is the root namespace, folder and file, as the build embeds it.
        using var stream = typeof(EffectBundle).Assembly.GetManifestResourceStream(Resource);
        if (stream == null)
        {
            Plugin.Logger.ErrorOnce("visual-forge-pack-missing", "ForgeVisual pack Forge was not registered: " + Resource + " is not embedded in this build, so the Forge effects are refused.");
        }
        else
        {
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            var bundle = Bundles.RegisterBuiltIn(File, buffer.ToArray());
            // RegisterBuiltIn has already logged why it returned null, so the effects are simply
            // not registered.
            if (bundle == null) return;                  // the failure is already logged
            // Every effect the pack ships is registered with its size, shape and lifetime.
            foreach (var spec in ForgeEffects.All)
                Fx.Register(bundle, spec.Item, new FxOptions { DefaultSize = spec.DefaultSize, Line = spec.Line, HoldSeconds = spec.HoldSeconds });
        }
    }
}
