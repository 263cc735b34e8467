using System;
using System.Collections.Generic;
using System.Buffers;
using System.Numerics;
using System.Text.Json;

namespace ForgeVisual;

/// <summary>
/// One animation as plain data: for every frame, each joint's turn relative to its parent and the
/// hip's position.
///
/// Read it from JSON or record it from a live figure, and sample it at any time.
/// </summary>
public sealed class JointClip
{
    /// <summary>
    /// Hip position per frame, in the clip's axes and at clip height, not offset from HipHeight.
    /// </summary>
    private readonly Vector3[] _hip;
    /// <summary>
    /// Frame-major: the turn of joint j in frame t is at t * Joints + j.
    /// </summary>
    private readonly Quaternion[] _local;
    /// <summary>
    /// Scratch space for Evaluate. It is shared, so one clip is not to be evaluated from two
    /// threads at once.
    /// </summary>
    private readonly Quaternion[] _world = new Quaternion[ClipRig.Count];
    /// <summary>A name for this animation</summary>
    public string Name { get; internal set; } = "";
    /// <summary>How far a pose may dip below the floor before it is raised.</summary>
    private const float SinkTolerance = 0.01f;
    /// <summary>How far the lowest point of the whole clip may sit above the floor before the clip is lowered onto it.</summary>
    private const float SeatTolerance = 0.1f;

    private JointClip(float rate, int joints, Quaternion[] local, Vector3[] hip)
    {
        Rate = rate;
        Joints = joints;
        _local = local;
        _hip = hip;
        Frames = hip.Length;
        // Frames is at least two wherever this is reached, so Duration is positive. Example: 31
        // frames at 1/30 s last 1 s.
        Duration = (Frames - 1) * rate;
    }

    /// <summary>The clip last parsed under <paramref name="name"/> this session, or <b>null</b>.</summary>
    public static JointClip Find(string name)
        => Named.TryGetValue(name, out var clip) ? clip : null;

    /// <summary>
    /// The registry filled by Parse(json, name). A later clip under the same name replaces the
    /// earlier one, and names are case-sensitive.
    /// </summary>
    static readonly Dictionary<string, JointClip> Named
        = new(StringComparer.Ordinal);

    /// <summary>
    /// Seconds between frames.
    /// </summary>
    public float Rate { get; }

    /// <summary>How many poses it holds.</summary>
    public int Frames { get; }
    /// <summary>
    /// Either BodyCount (20) or Count (50): the body alone, or the body with its fingers.
    /// </summary>
    public int Joints { get; }
    public float Duration { get; }


    /// <summary>
    /// Sets the clip on the floor. The body's lowest point is found for every frame from the clip's
    /// own bones; a clip that hovers as a whole is lowered by the same amount in every frame, and
    /// then every pose that still dips below the floor is raised by what its lowest point needs.
    ///
    /// Returns how far the clip was lowered, or else the negative of the most any pose was raised.
    /// </summary>
    public float SeatOnFloor()
    {
        var world = new Quaternion[ClipRig.BodyCount];
        var point = new Vector3[ClipRig.BodyCount];
        // Lowest points are compared against the rest pose's foot height, not against zero, since
        // bone points are taken at joints rather than at the soles.
        float rest = ClipRig.HipHeight - ClipRig.LegHeight; //the feet's height above the floor in the rest pose

        var lowest = new float[Frames];
        float clip = float.MaxValue;

        for (int t = 0; t < Frames; t++)
        {
            lowest[t] = float.MaxValue;

            // Only the 20 body joints are walked; fingers never set the floor.
            for (int j = 0; j < ClipRig.BodyCount; j++)
            {
                int parent = ClipRig.Parent[j];
                var local = _local[t * Joints + j];

                world[j] = parent < 0 ? local : Quaternion.Normalize(world[parent] * local);
                point[j] = parent < 0 ? _hip[t]
                    : point[parent] + Vector3.Transform(ClipRig.Offset[j], world[parent]);

                lowest[t] = Math.Min(lowest[t], point[j].Y);
            }

            clip = Math.Min(clip, lowest[t]);
        }

        //Lowers a clip that hovers as a whole,
        //every frame by the same amount, so every leap keeps the height it took off with
        float seat = 0;
        // Only a clip hovering by more than SeatTolerance is lowered. Example: if the lowest point
        // of the whole clip sits 0.3 above rest, every hip drops by 0.3.
        if (clip - rest > SeatTolerance)
        {
            seat = clip - rest;
            for (int t = 0; t < Frames; t++)
            {
                _hip[t].Y -= seat;
                lowest[t] -= seat;
            }
        }

        //then raises whatever poses still dip, each by the least its lowest part needs
        float raise = 0;
        // This runs after the lowering so that dips are measured against the lowered heights kept
        // in lowest.
        for (int t = 0; t < Frames; t++)
        {
            float dip = rest - lowest[t];
            if (dip <= SinkTolerance) continue;
            _hip[t].Y += dip;
            raise = Math.Max(raise, dip);
        }

        // When both steps happen, only the lowering is reported, so a positive result does not
        // mean no pose was raised.
        return seat != 0 ? seat : -raise;
    }

    /// <summary>Fills <paramref name="turns"/> with each joint's turn at <paramref name="time"/>, relative to
    /// the rest pose and mirrored onto the game's axes, and gives the hip's offset from its rest height.</summary>
    /// <param name="loop">A looping clip wraps around its duration, otherwise time is held at either end.</param>
    public void Evaluate(float time, bool loop, Quaternion[] turns, out Vector3 hip)
    {
        if (turns.Length < ClipRig.Count)
            throw new ArgumentException($"turns holds fewer than {ClipRig.Count} joints", nameof(turns));

        // Wrapping happens only when looping; a negative time wraps from the end.
        if (loop && Duration > 0)
        {
            time %= Duration;
            if (time < 0) time += Duration;
        }

        float seconds = Math.Clamp(time, 0, Duration);
        // f is capped at Frames - 2 so that last + 1 stays in range. At seconds == Duration this
        // gives t = 1, the final frame.
        int f = (int)(seconds / Rate);
        int last = Math.Min(f, Frames - 2);
        float t = seconds / Rate - last;

        // Only the joints the clip holds are written; entries of turns beyond Joints keep whatever
        // they held.
        for (int j = 0; j < Joints; j++)
        {
            var local = Quaternion.Slerp(_local[last * Joints + j], _local[(last + 1) * Joints + j], t);
            int parent = ClipRig.Parent[j];
            _world[j] = parent < 0 ? local : Quaternion.Normalize(_world[parent] * local);

            // A turn in world space relative to rest, mirrored onto the game's axes. FromTurns
            // undoes this step for each joint.
            turns[j] = ClipRig.Mirror(Quaternion.Normalize(_world[j] * ClipRig.RestWorldInverse[j]));
        }

        var raw = Vector3.Lerp(_hip[last], _hip[last + 1], t);
        // Gives the hip's offset from HipHeight, mirrored in X, to match the input FromTurns
        // takes.
        hip = new Vector3(-raw.X, raw.Y - ClipRig.HipHeight, raw.Z);
    }

    /// <summary>
    /// Records one animation from sampled poses of a live figure: per frame, every joint's turn relative
    /// to the rest pose on the game's axes, and the hip's offset from its rest height. The turns are
    /// stored relative to each joint's parent, so <see cref="Evaluate"/> gives them back.
    /// </summary>
    public static JointClip FromTurns(float rate, int joints, Quaternion[] turns, Vector3[] hips)
    {
        // Written as !(rate > 0) so that a NaN rate is also rejected. Two poses are the least
        // Evaluate can interpolate between.
        if (!(rate > 0) || hips.Length < 2 || turns.Length != hips.Length * joints)
            throw new ArgumentException("the sampled poses do not fill the clip");

        var local = new Quaternion[turns.Length];
        var world = new Quaternion[joints];
        var recorded = new Vector3[hips.Length];

        for (int t = 0; t < hips.Length; t++)
        {
            for (int j = 0; j < joints; j++)
            {
                // Undoes Evaluate's step: mirrors back, then puts the rest world turn back on. A
                // parent's world turn is ready because parents come first in Parent.
                world[j] = Quaternion.Normalize(ClipRig.Mirror(turns[t * joints + j]) * ClipRig.RestWorld[j]);

                int parent = ClipRig.Parent[j];
                // joints must be 20 or 50, since Parent and RestWorld are indexed by joint number.
                local[t * joints + j] = parent < 0 ? world[j]
                    : Quaternion.Normalize(Quaternion.Inverse(world[parent]) * world[j]);
            }

            recorded[t] = new Vector3(-hips[t].X, hips[t].Y + ClipRig.HipHeight, hips[t].Z);
        }

        return new JointClip(rate, joints, local, recorded);
    }
    public static JointClip Parse(string json, string name)
    {
        // Empty names are refused so a registered clip can always be found by name.
        if (string.IsNullOrEmpty(name))
            throw new ArgumentException("A clip name is not empty.", nameof(name));

        var clip = Parse(json);
        clip.Name = name;
        // The clip is registered only after Parse(json) succeeds, so a failed parse leaves the
        // registry unchanged.
        Named[name] = clip;
        return clip;
    }




    /// <summary>
    /// Reads a recorded animation from JSON: a positive <c>rate</c> and at least two <c>frames</c>,
    /// each with the <c>rot</c> of every joint by name and the hip's <c>pos</c>.
    /// </summary>
    public static JointClip Parse(string json)
    {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;

        // TryGetSingle throws on a value that is not a number, so the kind is checked first; !(rate > 0)
        // also rejects NaN.
        if (!root.TryGetProperty("rate", out var jsonRate) || jsonRate.ValueKind != JsonValueKind.Number || !jsonRate.TryGetSingle(out float rate) || !(rate > 0))
            throw new FormatException("the clip has no positive rate");
        if (!root.TryGetProperty("frames", out var jsonFrames) || jsonFrames.ValueKind != JsonValueKind.Array || jsonFrames.GetArrayLength() < 2)
            throw new FormatException("the clip has fewer than two frames");

        int count = jsonFrames.GetArrayLength();
        var first = jsonFrames[0];

        //A clip names its joints as ClipRig.Names does. The body's 20 are always there; the first
        //frame decides whether the finger joints are recorded too.
        if (!first.TryGetProperty("joints", out var jsonJoints))
            throw new FormatException("frame 0 has no joints");

        //How many of the 30 finger joints the first frame lays down.
        int fingers = 0;
        // Counts only the finger names; the body's names are checked frame by frame below.
        for (int j = ClipRig.BodyCount; j < ClipRig.Count; j++)
            if (jsonJoints.TryGetProperty(ClipRig.Names[j], out _))
                fingers++;

        //All 30 or none.
        if (fingers != 0 && fingers != ClipRig.Count - ClipRig.BodyCount)
            throw new FormatException($"the clip has {fingers} finger joints; a clip has all {ClipRig.Count - ClipRig.BodyCount} or none");

        int joints = fingers == 0 ? ClipRig.BodyCount : ClipRig.Count;
        var local = new Quaternion[count * joints];
        var hip = new Vector3[count];

        int t = 0;
        foreach (var frame in jsonFrames.EnumerateArray())
        {
            if (!frame.TryGetProperty("joints", out var frameJoints))
                throw new FormatException($"frame {t} has no joints");

            // Later frames must hold every joint the first frame settled on; any extra names they
            // hold are ignored.
            for (int j = 0; j < joints; j++)
            {
                if (!frameJoints.TryGetProperty(ClipRig.Names[j], out var section))
                    throw new FormatException($"frame {t} lacks the joint {ClipRig.Names[j]}");

                // GetProperty and GetSingle throw their own exceptions, not FormatException, when
                // rot or pos, or their x, y, z or w, are missing or not numbers.
                var rot = section.GetProperty("rot");
                local[t * joints + j] = Quaternion.Normalize(
                    new(rot.GetProperty("x").GetSingle(), rot.GetProperty("y").GetSingle(),
                        rot.GetProperty("z").GetSingle(), rot.GetProperty("w").GetSingle()));

                // Only the hip, joint 0, carries a pos.
                if (j == 0)
                {
                    var pos = section.GetProperty("pos");
                    hip[t] = new(pos.GetProperty("x").GetSingle(), pos.GetProperty("y").GetSingle(),
                        pos.GetProperty("z").GetSingle());
                }
            }

            t++;
        }

        return new JointClip(rate, joints, local, hip);
    }
}
