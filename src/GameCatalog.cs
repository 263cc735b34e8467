using System;
using System.Collections.Generic;
using System.Numerics;

namespace ForgeVisual;

/// One game visual Forge recognises. <see cref="Item"/> is its name under the
/// "Game" prefix.
internal sealed record GameEffect(
    string Item, GameSource Source, string Native, string? AssetPath, bool Line)
{
    internal string Name => VisualNames.Join(VisualNames.Game, Item);
}

/// Every effect Forge can play from the game, indexed by name.
internal static class GameCatalog
{
    internal static readonly IReadOnlyList<GameEffect> All = new GameEffect[]
    {
        // Tripmines and the tracer, with their prefab paths.
        Pooled("FX_Tripmine", FxEffects + "FX_Tripmine.prefab"),
        Pooled("FX_TripmineGlue", FxEffects + "FX_TripmineGlue.prefab"),
        Pooled("FX_Tracer", FxEffects + "FX_Tracer.prefab") with { Line = true },

        // Bullet impacts, by the surface struck.
        Pooled("FX_BulletImpact_Concrete"), Pooled("FX_BulletImpact_Metal"),
        Pooled("FX_BulletImpact_SheetMetal"), Pooled("FX_BulletImpact_Glass"),
        Pooled("FX_BulletImpact_Wood"), Pooled("FX_BulletImpact_Plastic"),
        Pooled("FX_BulletImpact_Mud"), Pooled("FX_BulletImpact_Gravel"),

        // Blood and other pooled effects.
        Pooled("FX_3D Blood Impact"), Pooled("FXC_MeshBloodBomb"),
        Pooled("FX_TorchCutting"), Pooled("FX_ElevatorSparks"),
        Pooled("FX_LockMelter"), Pooled("FX_InfectionSpit"),

        // Loaded by resource name rather than pooled.
        Resource("fxc_flyerdeath"), Resource("fxc_flyerbigdeath"),
        Resource("fx_flyer_teleport"), Resource("fx_flyer_big_teleport"),
        Resource("fxc_fleshbulb_pop"), Resource("fxc_fleshbulb_pop_boss"),

        // Weapon muzzle flashes.
        Flash("AssaultRifle_MuzzleFlash_3RD"), Flash("Pistol_MuzzleFlash_3RD"),
        Flash("Shotgun_MuzzleFlash_3RD"), Flash("SubMachine_MuzzleFlash_3RD"),
        Flash("Sentrygun_MuzzleFlash_3RD"),
    };

    private const string FxEffects  = "Assets/AssetPrefabs/FX_Effects/";
    private const string Muzzle = "Assets/AssetPrefabs/Effects/Weapon/MuzzleFlash/";

    /// Looks up a game effect by its full name.
    internal static bool TryGet(string name, out GameEffect? effect)
    {
        effect = null;
        // A null name returns false instead of throwing from the dictionary.
        return name != null && ByName.TryGetValue(name, out effect);
    }


    /// A name's word is one path segment, so spaces in the prefab names become
    /// underscores.
    private static string Item(string native) => native.Replace(' ', '_');

    private static GameEffect Pooled(string prefab, string? path = null) => new(
        Item(prefab), GameSource.PreloadedPool, prefab, path, false);

    /// <summary>
    /// A muzzle flash's native name and asset path are the same full prefab path, e.g. Muzzle +
    /// "Pistol_MuzzleFlash_3RD" + ".prefab".
    /// </summary>
    private static GameEffect Flash(string stem) => new(
        Item(stem), GameSource.MuzzleFlash, $"{Muzzle}{stem}.prefab", $"{Muzzle}{stem}.prefab", false);

    /// <summary>
    /// Resource entries have no asset path; the game loads them by the resource name kept in
    /// Native.
    /// </summary>
    private static GameEffect Resource(string path) => new(
        Item(path), GameSource.ResourcePrefab, path, null, false);

    /// <summary>
    /// Checks every entry once, when the type first loads, so a bad or repeated name fails at
    /// startup rather than on a later lookup.
    /// </summary>
    private static Dictionary<string, GameEffect> Index()
    {
        // Every item must be a valid single name segment and every name unique.
        var byName = new Dictionary<string, GameEffect>(StringComparer.Ordinal);
        foreach (var effect in All)
        {
            var reason = VisualNames.CheckItem(effect.Item);
            if (reason != null)
                throw new InvalidOperationException(
                    $"Game catalog entry {effect.Native}: {reason}");
            // Names are compared ordinally, so two entries differing only in case are both kept.
            if (!byName.TryAdd(effect.Name, effect))
                throw new InvalidOperationException(
                    $"Game catalog lists {effect.Name} twice.");
        }
        return byName;
    }

    /// <summary>
    /// Declared after All on purpose: static fields initialise in text order, so Index must run
    /// once All is filled. Moving this above All would hand Index a null list. A failed check
    /// throws while the type initialises, so the first use of GameCatalog fails.
    /// </summary>
    private static readonly Dictionary<string, GameEffect> ByName = Index();
}
