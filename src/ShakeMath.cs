namespace ForgeVisual;

/// <summary>
/// The numbers of a shake: how strong it is at a range, and what strength the setting asks for.
/// </summary>
internal static class ShakeMath
{
    /// <returns>The setting, clamped into 0..1, and 1 when it is not a number.</returns>
    internal static float Setting(float configured) =>
        float.IsNaN(configured) ? 1 : configured < 0 ? 0 : configured > 1 ? 1 : configured;

    /// <returns>How strong it is at <paramref name="distance"/> from its source, and nothing past <paramref name="range"/>.</returns>
    internal static float Falloff(float distance, float inner, float range) => range > 0 && distance < range
        ? (distance <= inner ? 1 : 1 - (distance - inner) / (range - inner))
        : 0;
}
