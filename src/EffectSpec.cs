namespace ForgeVisual
{
    /// <summary>Names and defaults of the sprites the mod patches in; one list, so the patch and the defaults cannot drift.</summary>
    internal static class ForgeCatalog
    {
        internal const string SoftDot = "soft-dot";
        internal const string SoftLine = "soft-line";

        internal static readonly (string Name, string What)[] Sprites =
        {
            (SoftDot, "A round soft-edged dot: glows, sparks, smoke puffs and light spots; tinted and sized per use."),
            (SoftLine, "A soft-edged streak across its length: tracers, beams and trails; tinted and sized per use."),
        };
    }

    /// <summary>One configurable prefab.</summary>
    internal readonly record struct ForgeEffectSpec(string Item, bool Line, float DefaultSize, float HoldSeconds);
}
