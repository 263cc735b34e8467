/*
 * Load finds the heavy grenade launcher's impact effect in a shared bundle, and Play spawns it at
 * a world point facing straight up.
 */
using UnityEngine;

namespace ForgeVisual;

/// <summary>The heavy grenade launcher's impact bloom.</summary>
public static class HeavyBlast
{
    internal const string Slot = "heavy.gl.blast";

    private static FxSlots _slots = FxSlots.Empty;
    private static FxHandle? _handle;

    internal static void Load()
    {
        _slots = FxSlots.Load(Plugin.Id, "ForgeShared", "forge-visual-fx.bundle", "fx-slots.forge");
        _handle = _slots.Find(Slot);
    }

    public static void Play(Vector3 at)
    {
        // Does nothing until Load has run and found the slot.
        if (_handle != null) Fx.Play(_handle, at, Vector3.up);
    }
}
