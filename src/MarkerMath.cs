using System;

namespace ForgeVisual;

/// <summary>
/// Where the marker's strip of dots is visible and how strong each dot is, from how far
/// along the line it sits, how far up or down, and how long the trail should be.
/// </summary>
internal static class MarkerMath
{
    // The softness beyond the trail, and how far above or below a dot still shows.
    internal const float RevealMargin = 3f;
    internal const float RevealHeight = 2.5f;

    internal static float Reveal(float across, float up, float reach)
    {
        // Full strength holds up to reach plus the margin less one, and fades to zero at reach
        // plus the margin. Height fades from 1.5 to 2.5. With reach 5, a dot 7.5 across shows at
        // 0.5.
        return Clamp01(reach + RevealMargin - across) * Clamp01(RevealHeight - Math.Abs(up));
    }

    // How far a strip cell has grown at `age` seconds after it was laid down, of a `seconds`
    // sweep; a sweep that takes no time at all is already finished.
    internal static float Sweep(float age, float seconds)
    {
        return seconds <= 0f ? 1f : Clamp01(age / seconds);
    }

    // The fraction only, so a strip left running a long time keeps its precision.
    internal static float Advance(float phase, float perSecond, float seconds)
    {
        float moved = phase + Math.Max(0f, perSecond) * Math.Max(0f, seconds);
        // Using Floor rather than truncation keeps the phase in [0,1). Negative rates or times
        // count as zero, so the phase never runs backward.
        return (float)(moved - Math.Floor(moved));
    }

    // An exponential fade from the tick's onset, and zero before it.
    internal static float Blink(float sinceTick)
    {
        // The fade falls by a factor of e every 1/7 second, to about 0.5 at 0.1 s.
        return sinceTick < 0f ? 0f : (float)Math.Exp(-sinceTick * 7f);
    }

    internal static float Clamp01(float v)
    {
        return v < 0f ? 0f : v > 1f ? 1f : v;
    }
}
