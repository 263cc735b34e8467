using System;
using UnityEngine;
using ForgeCore;

namespace ForgeVisual;

/// <summary>The shape of a shake — how hard and how far it reaches. A value, so a mod holds it
/// once where its shakes are defined.</summary>
public readonly struct ShakeSpec
{
    public readonly float Amplitude;

    /// <summary>How far the shake reaches, in metres.</summary>
    public readonly float Range;

    /// <summary>Full strength inside this radius, metres, falling off from Inner to Range.</summary>
    public readonly float Inner;

    /// <summary>How long it runs, in seconds.</summary>
    public readonly float Seconds;

    /// <summary>Shake speed.</summary>
    public readonly float Frequency;

    /// <summary>
    /// Inner defaults to 0, so a shake falls off from the eye itself; e.g. Inner 0 and Range 10
    /// give some strength between, none at 10 or beyond.
    /// </summary>
    public ShakeSpec(float amplitude, float range, float seconds = 0.7f, float frequency = 18, float inner = 0f)
    {
        Amplitude = amplitude; Range = range; Seconds = seconds; Frequency = frequency; Inner = inner;
    }
}

/// <summary>Screen shake, on the game's own camera — the one <c>FPSCamera.Shake</c> the base game
/// uses, never a second one beside it.</summary>
public static class CameraShake
{
    /// <summary>No shake is stronger than this, whatever a mod asks for.</summary>
    public const float Cap = 1f;

    /// <summary>The player's shake setting.</summary>
    public static float Strength => ShakeMath.Setting(Plugin.ShakeStrength.Value);

    /// <summary>Shakes the local player's camera — a mod's thump, an explosion, a door's slam —
    /// at strength falling off with distance between <see cref="ShakeSpec.Inner"/> and
    /// <see cref="ShakeSpec.Range"/>, scaled by the player's setting.</summary>
    public static float Shake(Vector3 at, in ShakeSpec spec, Vector3 direction = default)
    {
        var camera = Camera(out var eye);
        if (camera == null) return 0f;
        var amplitude = spec.Amplitude * ShakeMath.Falloff(Vector3.Distance(eye, at), spec.Inner, spec.Range) * Strength;
        return Apply(camera, amplitude, in spec, direction);
    }

    static float Apply(FPSCamera camera, float amplitude, in ShakeSpec spec, Vector3 direction)
    {
        // The stack may reduce or refuse the amplitude so that running shakes together stay within
        // Cap; a result of zero or less means no shake.
        amplitude = Running.Admit(Time.time, amplitude, spec.Seconds, Cap);
        if (amplitude <= 0f) return 0f;
        // A direction near zero cannot be normalised, so the shake is undirected instead.
        if (direction.sqrMagnitude < 1e-8f) camera.Shake(spec.Seconds, amplitude, spec.Frequency);
        else camera.Shake(spec.Seconds, amplitude, spec.Frequency, direction.normalized);
        return amplitude;
    }

    /// <summary>
    /// At most 16 shakes are tracked at once.
    /// </summary>
    static readonly ShakeStack Running = new ShakeStack(capacity: 16);

    /// <summary>Whether a shake of this spec would reach the local player's camera where
    /// <paramref name="at"/> is — checked before the work the shake would accompany.</summary>
    public static bool InRange(Vector3 at, in ShakeSpec spec) =>
        Camera(out var eye) != null && ShakeMath.Falloff(Vector3.Distance(eye, at), spec.Inner, spec.Range) > 0f;

    /// <summary>Shakes the local player's camera as the spec says, wherever it stands, scaled by
    /// the player's setting.</summary>
    public static float ShakeHere(in ShakeSpec spec, Vector3 direction = default)
    {
        var camera = Camera(out _);
        return camera == null ? 0f : Apply(camera, spec.Amplitude * Strength, in spec, direction);
    }

    /// <summary>A directional kick along one direction, for a mod's own events.
    /// <paramref name="amplitude"/> is scaled by the player's setting.</summary>
    public static float Kick(Vector3 direction, float amplitude, float seconds = 0.25f, float frequency = 6f)
    {
        var camera = Camera(out _);
        // A kick has no undirected form, so a zero direction does nothing and returns 0.
        if (camera == null || direction.sqrMagnitude < 1e-8f) return 0f;
        amplitude = Running.Admit(Time.time, amplitude * Strength, seconds, Cap);
        if (amplitude > 0f) camera.Shake(seconds, amplitude, frequency, direction.normalized);
        return amplitude;
    }

    /// <summary>Forgets the running shakes.</summary>
    internal static void Clear() => Running.Clear();

    /// <summary>The local player's camera and position — null where there is no local player.</summary>
    static FPSCamera Camera(out Vector3 eye)
    {
        eye = default;
        var agent = Players.Local;
        // WasCollected guards against a wrapper whose game object has already been destroyed on
        // the engine side.
        if (agent == null || agent.WasCollected) return null;
        var camera = agent.FPSCamera;
        if (camera == null || camera.WasCollected) return null;
        // The player's transform position stands in for the eye in every distance check.
        eye = agent.transform.position;
        return camera;
    }
}
