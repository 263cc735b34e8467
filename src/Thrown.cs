using UnityEngine;

namespace ForgeVisual;

/// <summary>Motion and spin for a body thrown through the air: seeded with a launch velocity, the body falls under gravity and spins at a steady rate until it comes back down to the ground. Landing, rebounding and tumbling along a surface are a later effect's job.</summary>
public readonly struct Thrown
{
    private readonly Vector3 _origin;
    private readonly Vector3 _velocity;
    private readonly Vector3 _axis;
    private readonly Quaternion _rotation;
    private readonly float _spin;
    private readonly float _gravity;

    /// <summary>A free fall from <paramref name="origin"/> with its rotation held at <paramref name="rotation"/>. <paramref name="spinAxis"/> is normalised here once, so <see cref="Pose"/> never pays for it.</summary>
    public Thrown(Vector3 origin, Quaternion rotation, Vector3 velocity, Vector3 spinAxis, float spinDegrees, float groundY, float gravity = 9.81f)
    {
        _origin = origin;
        _rotation = rotation;
        _velocity = velocity;
        _spin = spinDegrees;
        // A gravity of zero or less is raised to 0.01, so the flight time below never divides by
        // zero and the body always comes back down.
        _gravity = Mathf.Max(0.01f, gravity);
        // An axis too short to normalise falls back to world up, so a zero axis still gives a
        // defined rotation.
        _axis = spinAxis.sqrMagnitude > 1e-8f ? spinAxis.normalized : Vector3.up;

        // The larger root of groundY = origin.y + velocity.y * t - gravity * t * t / 2; a start below the ground counts as on it.
        float height = origin.y - groundY;
        // Clamping the height at zero makes a start below the ground behave as one on it: with
        // velocity.y = -3 the time is (-3 + 3) / g = 0, so it lands at once.
        float rising = velocity.y * velocity.y + 2f * _gravity * Mathf.Max(0f, height);
        // With origin.y 2 above the ground, velocity.y 4 and gravity 9.81, rising is 16 + 39.24 =
        // 55.24 and the flight is (4 + 7.43) / 9.81, about 1.17 seconds.
        FlightSeconds = (velocity.y + Mathf.Sqrt(rising)) / _gravity;
    }

    /// <summary>The time until the body falls back to the ground.</summary>
    public float FlightSeconds { get; }

    /// <summary>A parabola from <paramref name="from"/> to <paramref name="to"/> that rises by <paramref name="apex"/> above the straight line between them at its middle, whether the two ends are level or not. <paramref name="progress"/> is clamped to [0, 1].</summary>
    public static Vector3 Arc(Vector3 from, Vector3 to, float apex, float progress)
        => At(from, to - from + Vector3.up * (4f * apex), 8f * apex, Mathf.Clamp01(progress));

    /// <summary><paramref name="origin"/> after <paramref name="seconds"/> of motion under <paramref name="gravity"/>.</summary>
    private static Vector3 At(Vector3 origin, Vector3 velocity, float gravity, float seconds)
        => origin + velocity * seconds + Vector3.down * (0.5f * gravity * seconds * seconds);

    /// <summary>Where the body is and how it is turned <paramref name="seconds"/> into the flight. The time is clamped to the flight, so past landing the body stays where it came down.</summary>
    public void Pose(float seconds, out Vector3 position, out Quaternion rotation)
    {
        // A negative time is held at the launch pose, not run backwards along the parabola.
        float now = Mathf.Clamp(seconds, 0f, FlightSeconds);
        position = At(_origin, _velocity, _gravity, now);
        // Spin about an axis fixed in the world, applied about the world, so a rock turns end over end however the hull is held.
        rotation = Quaternion.AngleAxis(_spin * now, _axis) * _rotation;
    }
}
