/*
 * Lists the fixed set of effect specs, each built from a name, a flag and two floats, in a
 * read-only list that keeps declaration order.
 */
using System.Collections.Generic;

namespace ForgeVisual;

/// Every effect Forge plays from its own files, by name.
internal static class ForgeEffects
{
    /// <summary>
    /// Six entries pass NaN for the first float, including all four with the flag set.
    /// </summary>
    internal static readonly IReadOnlyList<ForgeEffectSpec> All = new ForgeEffectSpec[]
    {
        new("forge_energy_beam", true, float.NaN, 0.12f),
        new("forge_lightning_arc", true, float.NaN, 0f),
        new("forge_blast_tracer", true, float.NaN, 0f),
        new("forge_plasma_discharge", true, float.NaN, 0f),
        new("forge_plasma_orb", false, 0.3f, 0.25f),
        new("forge_plasma_explosion", false, 3.0f, 0f),
        new("forge_explosion", false, 2.2f, 0f),
        new("forge_flame", false, 8f, 0.12f),
        new("forge_flame_impact", false, float.NaN, 0f),
        new("forge_sparks", false, float.NaN, 0f),
        new("forge_black_hole", false, 8f, 0.5f),
    };
}
