using System;
using Il2CppInterop.Runtime;
using ForgeCore;
using UnityEngine;
using Player;

namespace ForgeVisual;

// <summary>
// The level's own ambient light, held while anything wants it, and restored to what the
// level built when nothing does - or when a new level replaces the instance.
// </summary>
public static class Ambient
{
    private static Player.LocalPlayerAgent _player;
    private static EffectLight _light;

    // By Equals, so a NaN component matches itself where == would not.
    private static bool SameColor(Color a, Color b)
        => a.r.Equals(b.r) && a.g.Equals(b.g) && a.b.Equals(b.b) && a.a.Equals(b.a);

    /// <summary>
    /// What the game's own values are at this instant, or null when it has none to offer - no
    /// level loaded yet, or the player and the light being torn down.
    /// </summary>
    public static AmbientValues? Native
    {
        get
        {
            if (!Bind()) return null;
            return new AmbientValues(Intensity.Native, Range.Native, LightColor.Native);
        }
    }
    /// <summary>
    /// Whether any of the fields is still migrating.
    /// </summary>
    public static bool Fading
        => Intensity.Moving || Range.Moving || LightColor.Moving || PlayerColor.Moving;
    internal static EffectLight Light
    {
        get
        {
            if (!Bind()) return null;
            return _light;
        }
    }
    internal static bool Bind()
    {
        var player = ForgeCore.Players.Local?.TryCast<Player.LocalPlayerAgent>();
        var light = player?.m_ambientLight;
        // WasCollected catches native objects already destroyed while the managed wrapper
        // survives.
        if (player == null || light == null || player.WasCollected || light.WasCollected)
        {
            Forget();
            return false;
        }
        // Objects are compared by native pointer, because a new wrapper over the same player and
        // light is the same level.
        if (_light != null && light.Pointer == _light.Pointer && _player.Pointer == player.Pointer)
            return true;
        Forget();
        _player = player;
        _light = light;
        // A hold or a migration does not outlive the state it was made of: the read is the
        // new level's, and it is what they take over from.
        return true;
    }

    private static void Forget()
    {
        // Forget returns early when nothing is bound, so repeated failed binds do not abandon
        // leases that were never live.
        if (_light == null && _player == null) return;
        Intensity.Abandon();
        Range.Abandon();
        LightColor.Abandon();
        PlayerColor.Abandon();
        _light = null;
        _player = null;
    }

    /// <summary>
    /// A lease that changes whatever fields it is given and returns each one to the value it
    /// had before its first change. A field left out is not held at all, and no lease's hold
    /// or migration outlives the level it was made on.
    /// </summary>
    /// <param name="owner">a printable name</param>
    /// <param name="brightness">the absolute intensity, or left out</param>
    /// <param name="range">the absolute range, or left out</param>
    /// <param name="color">the absolute color, or left out</param>
    /// <param name="seconds">the arrival time; 0 for an immediate writing</param>
    public static AmbientLease Lease(
        string owner,
        float? brightness = null,
        float? range = null,
        Color? color = null,
        float seconds = 0f)
    {
        var lease = new AmbientLease(owner);
        lease.Set(brightness, range, color, seconds);
        return lease;
    }

    internal static void Tick(float deltaSeconds)
    {
        // Bind is skipped when nothing is live, so idle frames do not look up the player.
        if (!Intensity.Live && !Range.Live && !LightColor.Live && !PlayerColor.Live) return;
        if (!Bind()) return; // the level went away under the migration - nothing to drive
        Intensity.Tick(deltaSeconds);
        Range.Tick(deltaSeconds);
        LightColor.Tick(deltaSeconds);
        PlayerColor.Tick(deltaSeconds);
    }

    /// <summary>
    /// Light intensity.
    /// </summary>
    internal static readonly FieldLeases<float> Intensity = new FieldLeases<float>(
        () => _light.Intensity,
        v => _light.Intensity = v,
        Mathf.Lerp,
        null);

    /// <summary>
    /// Light range.
    /// </summary>
    internal static readonly FieldLeases<float> Range = new FieldLeases<float>(
        () => _light.Range,
        v => _light.Range = v,
        Mathf.Lerp,
        null);

    /// <summary>
    /// Light colour.
    /// </summary>
    internal static readonly FieldLeases<Color> LightColor = new FieldLeases<Color>(
        () => _light.Color,
        v => _light.Color = v,
        Color.Lerp,
        SameColor);

    /// <summary>
    /// The player's own cache of the ambient light colour.
    /// </summary>
    internal static readonly FieldLeases<Color> PlayerColor = new FieldLeases<Color>(
        () => _player.m_ambientLightColor,
        v => _player.m_ambientLightColor = v,
        Color.Lerp,
        SameColor);
}

/// <summary>
/// A by-value reading of the three fields a lease can change.
/// </summary>
/// <param name="Intensity">light intensity</param>
/// <param name="Range">light range</param>
/// <param name="Color">light colour</param>
public readonly record struct AmbientValues(float Intensity, float Range, Color Color);
