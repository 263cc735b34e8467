using System;

namespace ForgeVisual;

/// <summary>The colour arithmetic the loader uploads with, SHARED so it is testable.
/// <para>
/// The conversion is round(255 * gamma(clamp01(x))) where gamma is the sRGB encoding -
/// 1.055 * pow(x, 1/2.4) - 0.055 above the cutoff and 12.92x below it - rounded half away
/// from zero.</para>
/// </summary>
internal static class ImportedColour
{
    /// <summary>One linear value to its sRGB byte.</summary>
    internal static byte LinearToSrgbByte(float linear)
    {
        // Clamping first also keeps the input in the range where MathF.Pow is defined.
        var x = Math.Clamp(linear, 0, 1);
        // 0.41666666 is 1/2.4. Example: 0.5 encodes to about 0.7354, and 187.5 rounds to 188.
        var encoded = x <= 0.0031308f ? x * 12.92f : 1.055f * MathF.Pow(x, 0.41666666f) - 0.055f;
        return (byte)MathF.Round(encoded * 255f, MidpointRounding.AwayFromZero);
    }

    /// <summary>One authored 0..1 factor to a byte, clamped, with NO gamma: a baseColor,
    /// a metallic or a smoothness is stored as written.</summary>
    internal static byte UnitToByte(float value)
    {
        // Example: 0.5 gives 127.5, rounded away from zero to 128.
        return (byte)MathF.Round(Math.Clamp(value, 0, 1) * 255f, MidpointRounding.AwayFromZero);
    }
}
