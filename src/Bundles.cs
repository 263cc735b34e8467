using System.Collections.Generic;
using UnityEngine;
using ForgeCore;

namespace ForgeVisual;

/// <summary>Where a mod's asset bundles are registered, and how the mods find them.</summary>
public static class Bundles
{
    /// <summary>
    /// Pack names are unique regardless of case, so "Forge" and "forge" are the same pack.
    /// </summary>
    static readonly Dictionary<string, BundleHandle> Packs = new Dictionary<string, BundleHandle>(System.StringComparer.OrdinalIgnoreCase);

    /// <summary>Registers a mod's asset bundle — an ordinary asset bundle a modder authors; none
    /// of this mod's names are compiled into the mod. Name each model after the equipment item it
    /// replaces and this does the rest. Call it from <c>PreInit</c>; the pack is ready when the
    /// level's gear shader is.</summary>
    /// <param name="pack">Names the bundle — the material and texture names built from it, so
    /// two mods' packs never clash.</param>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public static BundleHandle Register(string modId, string pack, string path)
    {
        // Only an empty path is refused here; the mod ID and pack name are checked after the path
        // is resolved, so a bad ID with no path still reports the missing path.
        if (string.IsNullOrEmpty(path)) return Fail(modId, pack, "no bundle path was given");
        // Relative paths resolve against the mod's own folder, beside the plugin assembly.
        if (!System.IO.Path.IsPathRooted(path))
        {
            // GetCallingAssembly is why Register is marked NoInlining: inlined into the caller, it
            // would name the wrong assembly and the folder would be wrong.
            var dir = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetCallingAssembly().Location);
            // With no directory to hand the relative path is passed to the loader unchanged.
            if (dir != null) path = System.IO.Path.Combine(dir, path);
        }
        // Refusal is checked before the bundle loads, so a duplicate or bad pack name never loads
        // a bundle that would then be held.
        var why = Refuse(modId, pack);
        if (why != null) return Fail(modId, pack, why);
        var bundle = Assets.Load(modId, path);
        return bundle == null ? Fail(modId, pack, "the bundle " + path + " could not be loaded (see the error above)")
                              : Adopt(modId, pack, bundle, path);
    }

    /// <summary>As <see cref="Register(string, string, string)"/>, for a bundle embedded in the
    /// mod's assembly rather than shipped as a file beside it.</summary>
    public static BundleHandle RegisterBytes(string modId, string pack, string key, byte[] bytes)
    {
        var why = Refuse(modId, pack);
        if (why != null) return Fail(modId, pack, why);
        var bundle = Assets.LoadBytes(modId, key, bytes);
        return bundle == null ? Fail(modId, pack, "the embedded bundle " + key + " could not be loaded (see the error above)")
                              : Adopt(modId, pack, bundle, key);
    }

    // The one pack ForgeVisual registers itself: the effects its DLL embeds, under the pack name
    // reserved for it.
    internal static BundleHandle RegisterBuiltIn(string key, byte[] bytes)
    {
        // The built-in pack passes builtIn: true so the name checker admits the reserved "Forge"
        // pack that other mods are refused.
        var (id, pack) = (Plugin.Id, VisualNames.Forge);
        var why = Refuse(id, pack, builtIn: true);
        if (why != null) return Fail(id, pack, why);
        var bundle = Assets.LoadBytes(id, key, bytes);
        return bundle == null ? Fail(id, pack, "the embedded bundle " + key + " could not be loaded (see the error above)")
                              : Adopt(id, pack, bundle, key);
    }

    static string Refuse(string modId, string pack, bool builtIn = false)
    {
        if (string.IsNullOrEmpty(modId)) return "no mod ID was given";
        var why = VisualNames.CheckPack(pack, builtIn);
        if (why != null) return why;
        // The first mod to register a name keeps it; a later one is refused and told who holds it.
        return Packs.TryGetValue(pack, out var held) ? "pack " + pack + " is already registered by " + held.ModId : null;
    }

    // A bundle with a model profile is read by it; one without is taken as a catalogue of prefabs.
    static BundleHandle Adopt(string modId, string pack, AssetBundle bundle, string source)
    {
        ModelProfile profile = null;
        // The profile's asset name is fixed; any bundle holding "ordnance-profile" is read as a
        // profiled pack, and a profile that fails to read fails the whole pack.
        if (bundle.Contains("ordnance-profile"))
        {
            var text = Assets.Get<TextAsset>(modId, bundle, "ordnance-profile");
            if (text == null) return Fail(modId, pack, "its model profile could not be read");
            profile = ModelProfile.Read(text.text, out var why);
            if (profile == null) return Fail(modId, pack, why);
        }
        var handle = new BundleHandle(modId, pack, bundle, source, profile);
        // The handle is built before it is stored, so a pack whose profile names a missing prefab
        // is never added to Packs or indexed.
        if (handle.Failure != null) return Fail(modId, pack, handle.Failure);
        // Add, not assignment: Refuse already ruled out a duplicate, so a clash here would throw
        // rather than overwrite.
        Packs.Add(pack, handle);
        Models.Index(handle);
        return handle;
    }

    static BundleHandle Fail(string modId, string pack, string why)
    {
        // ErrorOnce under one key means only the first failed registration per mod ID is logged;
        // an empty ID logs under ForgeVisual's own.
        Log.For(string.IsNullOrEmpty(modId) ? Plugin.Id : modId).ErrorOnce("visual-pack-not-registered", "ForgeVisual pack " + pack + " was not registered: " + why + ".");
        return null;
    }

    /// <summary>Whether <paramref name="pack"/> has been registered.</summary>
    internal static bool Known(string pack) => Packs.ContainsKey(pack);

    /// <summary>The registered pack by name.</summary>
    public static bool TryGet(string pack, out BundleHandle bundle) => Packs.TryGetValue(pack ?? "", out bundle);

    /// <summary>What is registered, by name — for diagnostics.</summary>
    public static IReadOnlyCollection<string> Names => Packs.Keys;
}

/// <summary>A registered pack — its bundle, and the models named by the items they vary.</summary>
public sealed class BundleHandle
{
    readonly ModelProfile _profile;             // null for a bundle that has none
    readonly Dictionary<string, ModelHandle> _models = new Dictionary<string, ModelHandle>(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Surface keys compare exactly by case, unlike model names, since they come from the profile
    /// rather than file names.
    /// </summary>
    readonly Dictionary<string, Material> _surfaces = new Dictionary<string, Material>(System.StringComparer.Ordinal);
    readonly Dictionary<string, Texture2D> _textures = new Dictionary<string, Texture2D>(System.StringComparer.Ordinal);
    bool _prepared, _prepareFailed;

    internal BundleHandle(string modId, string pack, AssetBundle bundle, string source, ModelProfile profile)
    {
        ModId = modId;
        Pack = pack;
        Bundle = bundle;
        Source = source;
        _profile = profile;
        if (profile != null)
        {
            // A prefab the profile lists and the bundle lacks is its own failure, named.
            foreach (var spec in profile.Prefabs)
            {
                var prefab = Assets.Get<GameObject>(modId, bundle, spec.name);
                // Construction stops at the first missing prefab; models added before it are left
                // in the handle but the handle is then discarded by Adopt.
                if (prefab == null) { Failure = "the profile lists the prefab " + spec.name + " but the bundle has none"; return; }
                _models.Add(spec.name, new ModelHandle(this, VisualNames.Join(pack, spec.name), prefab));
            }
        }
        else
        {
            // No profile: every prefab in the bundle whose name is a valid item name is a model;
            // the first of a name wins.
            foreach (var asset in bundle.GetAllAssetNames())
            {
                var extension = System.IO.Path.GetExtension(asset);
                // Assets with no extension are still tried as prefabs; any other extension than
                // .prefab is skipped.
                if (extension.Length != 0 && !extension.Equals(".prefab", System.StringComparison.OrdinalIgnoreCase)) continue;
                var name = System.IO.Path.GetFileNameWithoutExtension(asset);
                // Names that are not valid item names are skipped silently, as is a second asset
                // with the same name.
                if (VisualNames.CheckItem(name) != null || _models.ContainsKey(name)) continue;
                var prefab = Assets.Get<GameObject>(modId, bundle, asset);
                if (prefab != null) _models.Add(name, new ModelHandle(this, VisualNames.Join(pack, name), prefab));
            }
        }
    }

    /// <summary>The mod that registered this pack.</summary>
    public string ModId { get; }

    /// <summary>The pack's name — what its textures and materials are named after.</summary>
    public string Pack { get; }

    /// <summary>The loaded bundle.</summary>
    public AssetBundle Bundle { get; }

    /// <summary>The loaded bundle's source path.</summary>
    public string Source { get; }

    internal string Failure { get; }

    internal IEnumerable<ModelHandle> AllModels => _models.Values;

    /// <summary>Loads a named asset from the bundle.</summary>
    public T Get<T>(string name) where T : UnityEngine.Object => Assets.Get<T>(ModId, Bundle, name);

    /// <summary>The model named <paramref name="prefab"/> — the prefab's name as the profile lists it.</summary>
    public bool TryModel(string prefab, out ModelHandle model) => _models.TryGetValue(prefab, out model);

    /// <summary>A named texture, ready for a material.</summary>
    public bool TryTexture(string name, out Texture2D texture)
    {
        // Without a profile the name is whatever the file is called — tried, and left to fail
        // when it is not there, rather than guessed at.
        if (_profile == null)
        {
            texture = Bundle.Contains(name) ? Get<Texture2D>(name) : null;
            return texture != null;
        }
        Prepare();
        return _textures.TryGetValue(name, out texture);
    }

    /// <summary>Makes the pack's materials and textures them, once the level's gear shader is
    /// loaded. True once they are made.</summary>
    public bool Prepare()
    {
        if (_prepared) return true;
        // A catalogue pack has nothing to build, so it is ready at once even before the gear
        // shader loads.
        if (_profile == null) return _prepared = true;      // a catalogue pack: the bundle is all it had
        // A failure is remembered: later calls return false without retrying or logging again.
        if (_prepareFailed) return false;
        // Without the shader nothing is marked failed, so the next call tries again once a level
        // is built.
        if (Shader.Find(LitMaterial.ShaderName) == null)
        {
            Log.For(ModId).ErrorOnce("visual-pack-games-gear-shader-not-loaded",
                "ForgeVisual pack " + Pack + ": the game's gear shader is not loaded yet; its models show once a level has been built.");
            return false;
        }
        try
        {
            // Every surface first; a prefab after is only texturing.
            foreach (var spec in _profile.Surfaces)
            {
                // Surfaces come before prefabs because the renderer loop reads them from _surfaces
                // by key; a surface missing there throws KeyNotFoundException and fails the pack.
                var material = Assets.Keep(LitMaterial.Create(Pack + " " + spec.key, Require<Texture2D>(spec.albedo), Require<Texture2D>(spec.metallic), false, 0f, out var why)
                    ?? throw new System.InvalidOperationException(why));
                if (spec.normal.Length != 0) material.SetTexture(BumpMap, Require<Texture2D>(spec.normal));
                if (spec.Emissive) Glow.Write(material, new Color(spec.emissionColor[0], spec.emissionColor[1], spec.emissionColor[2], 1f), Require<Texture2D>(spec.emission));
                else material.SetFloat(EnableEmissive, 0f);
                _surfaces[spec.key] = material;
            }
            foreach (var spec in _profile.Prefabs)
            {
                // Every prefab in the profile is in _models, since the constructor would otherwise
                // have failed the pack.
                var prefab = _models[spec.name].Prefab;
                foreach (var entry in spec.renderers)
                {
                    var renderer = prefab.transform.Find(entry.name)?.GetComponent<Renderer>()
                        ?? throw new System.IO.InvalidDataException("the prefab " + spec.name + " has no renderer " + entry.name);
                    var materials = new Material[entry.surfaces.Length];
                    for (var i = 0; i < materials.Length; i++) materials[i] = _surfaces[entry.surfaces[i]];
                    // Materials are set on the bundle's prefab itself, so every instance spawned
                    // from it afterwards shares them.
                    renderer.sharedMaterials = new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material>(materials);
                }
            }
            foreach (var name in _profile.Textures) _textures[name] = Require<Texture2D>(name);
            return _prepared = true;
        }
        catch (System.Exception e)
        {
            // Surfaces already made stay in _surfaces; the pack is still treated as unprepared.
            _prepareFailed = true;
            Log.For(ModId).ErrorOnce("visual-pack-could-not-prepare-materials-models",
                "ForgeVisual pack " + Pack + " could not prepare its materials; its models are not shown: " + e);
            return false;
        }
    }

    T Require<T>(string name) where T : UnityEngine.Object
    {
        // A missing asset throws, which Prepare turns into a failed pack.
        var asset = Get<T>(name) ?? throw new System.IO.InvalidDataException("the bundle has no " + typeof(T).Name + " " + name);
        return Assets.Keep(asset);
    }

    static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
    static readonly int EnableEmissive = Shader.PropertyToID("_EnableEmissive");
}
