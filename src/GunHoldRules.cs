/*
 * Reads gun-hold settings from one JSON document. Parse checks the format tag and schema version,
 * reads the length, palm, hold, reach and sight values, builds the named presets through
 * ParsePresets, and then range-checks the scalars, throwing FormatException when a check fails.
 * Every three-number array goes through Vector. PresetForHand finds a loaded preset by its left
 * animation, and GunHoldPreset.On copies that preset's hand frames, muzzle and sight onto a
 * GunHoldInput.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Numerics;
using System.Text;
using System.Text.Json;
using ForgeCore;

namespace ForgeVisual;

/// <summary>
/// Every property has a private init, so a filled instance comes only from Parse, which replaces
/// the empty Presets default with a map holding at least one preset.
/// </summary>
public sealed class GunHoldRules
{
    public float ShownScale { get; private init; }
    public float LengthMin { get; private init; }
    public float LengthMax { get; private init; }
    public Vector3 RightPalm { get; private init; }
    public Vector3 LeftPalm { get; private init; }
    public Vector3 Hold { get; private init; }
    public int HipItemFov { get; private init; }
    public float HipItemFovWeight { get; private init; }
    public float MaxReach { get; private init; }
    public float NearReach { get; private init; }
    public int OpenSightLookFov { get; private init; }
    public IReadOnlyDictionary<string, GunHoldPreset> Presets { get; private init; } =
        new Dictionary<string, GunHoldPreset>();

    /// <summary>
    /// Scans with ordinal string equality and returns the first match, or null; if several presets
    /// share a left animation, dictionary enumeration order decides which one is returned.
    /// </summary>
    public GunHoldPreset? PresetForHand(string leftAnim)
    {
        foreach (var preset in Presets.Values)
            if (preset.LeftAnim == leftAnim) return preset;
        return null;
    }

    public static GunHoldRules Parse(string json)
    {
        // The document is disposed when Parse returns, so every value is copied out as numbers,
        // vectors and strings first.
        using var source = JsonDocument.Parse(json);
        var root = source.RootElement;
        var format = root.GetProperty("format");
        // A missing format property throws KeyNotFoundException from GetProperty before this test
        // runs.
        if (format.GetString() != "forge-gun-hold" || !FormatVersion.Matches(root, "schemaVersion"))
            throw new FormatException("Not a forge-gun-hold file of schema 1.");
        var value = new GunHoldRules
        {
            ShownScale = root.GetProperty("length").GetProperty("shownScale").GetSingle(),
            LengthMin = root.GetProperty("length").GetProperty("min").GetSingle(),
            LengthMax = root.GetProperty("length").GetProperty("max").GetSingle(),
            RightPalm = Vector(root.GetProperty("palm").GetProperty("right")),
            LeftPalm = Vector(root.GetProperty("palm").GetProperty("left")),
            Hold = Vector(root.GetProperty("hold").GetProperty("offset")),
            HipItemFov = root.GetProperty("hold").GetProperty("hipItemFov").GetInt32(),
            HipItemFovWeight =
                root.GetProperty("hold").GetProperty("hipItemFovWeight").GetSingle(),
            MaxReach = root.GetProperty("reach").GetProperty("max").GetSingle(),
            NearReach = root.GetProperty("reach").GetProperty("near").GetSingle(),
            OpenSightLookFov =
                root.GetProperty("sight").GetProperty("openLookFov").GetInt32(),
            Presets = ParsePresets(root.GetProperty("presets")),
        };
        // These checks run only after the whole object is built, so a missing property fails
        // earlier with GetProperty's exception; both field-of-view bounds are inclusive, so 10 and
        // 120 pass.
        if (value.OpenSightLookFov is < 10 or > 120)
            throw new FormatException("gun-hold sight openLookFov must be 10-120 degrees.");
        // The tests are negated so that NaN fails them, since any comparison with NaN is false;
        // min 0.5 with max 0.5 passes, and min 0 fails.
        if (!(value.LengthMin > 0f && value.LengthMax >= value.LengthMin))
            throw new FormatException("gun-hold length needs 0 < min <= max.");
        // IsFinite also rejects positive infinity, which the greater-than-zero test alone would
        // let through.
        if (!(value.ShownScale > 0f && float.IsFinite(value.ShownScale)))
            throw new FormatException("gun-hold shownScale must be positive.");
        if (value.HipItemFov is < 10 or > 120)
            throw new FormatException("gun-hold hipItemFov must be 10-120 degrees.");
        if (!(value.HipItemFovWeight >= 0f && value.HipItemFovWeight <= 1f))
            throw new FormatException("gun-hold hipItemFovWeight must be 0-1.");
        if (!(value.NearReach > 0f && value.MaxReach >= value.NearReach))
            throw new FormatException("gun-hold reach needs 0 < near <= max.");
        return value;
    }

    private static Dictionary<string, GunHoldPreset> ParsePresets(JsonElement presets)
    {
        var result = new Dictionary<string, GunHoldPreset>(StringComparer.Ordinal);
        foreach (var item in presets.EnumerateObject())
        {
            // The top-level about entry is skipped, so it never becomes a preset and its contents
            // are never read.
            if (item.Name == "about") continue;
            var value = item.Value;
            GunFrame Node(string side)
            {
                var node = value.GetProperty(side);
                var rotation = node.GetProperty("rotation");
                // The four numbers are read as x, y, z, w, the order the Quaternion constructor
                // takes.
                if (rotation.GetArrayLength() != 4)
                    throw new FormatException(
                        $"gun-hold preset {item.Name} {side} rotation has four numbers.");
                var quaternion = new Quaternion(
                    rotation[0].GetSingle(), rotation[1].GetSingle(),
                    rotation[2].GetSingle(), rotation[3].GetSingle());
                // A length within 0.001 of one passes, so 1.0005 is accepted and then rescaled to
                // unit length; a NaN component makes the test false.
                if (!(MathF.Abs(quaternion.Length() - 1f) <= 0.001f))
                    throw new FormatException(
                        $"gun-hold preset {item.Name} {side} rotation must be a unit quaternion.");
                return new GunFrame(
                    Vector(node.GetProperty("at")), Quaternion.Normalize(quaternion));
            }
            // Assigning by key means a repeated preset name keeps the last one read; sight is
            // optional and becomes null when absent.
            result[item.Name] = new GunHoldPreset(
                item.Name, value.GetProperty("gear").GetUInt32(),
                value.GetProperty("leftAnim").GetString()!,
                value.GetProperty("rightAnim").GetString()!,
                Node("right"), Node("left"), Vector(value.GetProperty("muzzle")),
                value.TryGetProperty("sight", out var sight) ? Vector(sight) : null);
        }
        if (result.Count == 0) throw new FormatException("gun-hold has no presets.");
        return result;
    }

    /// <summary>
    /// Requires exactly three finite components, so no NaN or infinite position reaches the rules
    /// or a preset.
    /// </summary>
    internal static Vector3 Vector(JsonElement value)
    {
        if (value.GetArrayLength() != 3) throw new FormatException("gun-hold vectors have three numbers.");
        var result = new Vector3(value[0].GetSingle(), value[1].GetSingle(), value[2].GetSingle());
        if (!float.IsFinite(result.X) || !float.IsFinite(result.Y) || !float.IsFinite(result.Z))
            throw new FormatException("gun-hold vectors must be finite.");
        return result;
    }

}

public sealed record GunHoldPreset(
    string Id, uint Gear, string LeftAnim, string RightAnim,
    GunFrame Right, GunFrame Left, Vector3 Muzzle, Vector3? Sight)
{
    /// <summary>
    /// Returns a copy of the model with only the native positions, rotations, muzzle and sight
    /// replaced; a preset without a sight sets NativeSight to null, which clears any sight the
    /// model carried.
    /// </summary>
    public GunHoldInput On(GunHoldInput model) => model with
    {
        NativeRight = Right.Position, NativeRightRotation = Right.Rotation,
        NativeLeft = Left.Position, NativeLeftRotation = Left.Rotation,
        NativeMuzzle = Muzzle, NativeSight = Sight
    };
}

/// A player's offset and angle adjustment to a gun hold.
public readonly record struct GunHandAdjust(Vector3 Offset, float Angle);
