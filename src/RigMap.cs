using System;
using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// Where each ClipRig joint goes on a rig: the Unity path of one bone. Mixamo, 3ds Max, Blender and FBX exports
/// name their bones differently, so the map spells them out.
/// </summary>
public sealed class RigMap
{
    /// <summary>
    /// One path per joint, at the joint's index in ClipRig.Names.
    /// </summary>
    private readonly string?[] _paths = new string?[ClipRig.Count];

    public RigMap Bone(string joint, string path)
    {
        int at = Array.IndexOf(ClipRig.Names, joint);
        if (at < 0) throw new ArgumentException("ClipRig has no joint " + joint + ".", nameof(joint));
        if (string.IsNullOrWhiteSpace(path)) throw new ArgumentException("A bone needs a path.", nameof(path));
        // Mapping the same joint again replaces its path.
        _paths[at] = path;
        return this;
    }

    internal string? PathOf(int joint) => _paths[joint];

    /// <summary>The joints that have to be mapped for a rig of this shape.</summary>
    public static int[] Required(RigShape shape) => shape == RigShape.Arms ? ArmsRequired : BodyRequired;

    /// <summary>
    /// Indexes into ClipRig.Names; an arms rig requires a subset of what a body requires.
    /// </summary>
    private static readonly int[] BodyRequired = { 0, 1, 2, 4, 5, 7, 11, 12, 15, 16, 19 };
    private static readonly int[] ArmsRequired = { 11, 12, 15, 16 };

    /// <summary>The standing joints and the one each points at in a rig the right way round.</summary>
    private static readonly (int Root, int Tip)[] Standing =
        { (0, 7), (1, 2), (2, 3), (4, 5), (5, 6) };

    /// <summary>How many degrees a standing joint may rest from its direction on the rig.</summary>
    private const float StandingLimitDegrees = 60f;

    /// <summary>Two joints closer than this rest on one point.</summary>
    private const float ShortestBone = 0.005f;

    /// <returns>What is wrong with the read, or empty; says what cannot be trusted and gives no arrangement a stand-in.</returns>
    internal static string Check(bool[] present, Vector3[] rest, RigShape shape)
    {
        // Each problem is appended with a leading space, and an empty result means none was found.
        string mistakes = "";
        // Joints resting on the same point do not span a direction, and a correction needs two directions to turn between.
        for (int joint = 0; joint < ClipRig.Count; joint++)
            foreach (int child in JointRetarget.Toward[joint])
                if (present[joint] && present[child])
                {
                    // The scan stops at the first neighbour present with the joint, whether or not
                    // the pair is too close. Each joint is therefore measured against one
                    // neighbour only.
                    if (!((rest[child] - rest[joint]).Length() < ShortestBone)) break;
                    mistakes += " " + ClipRig.Names[joint] + " and " + ClipRig.Names[child] + " rest on one point.";
                    break;
                }

        // A rig of any other shape gets only the shared-point test above.
        if (shape != RigShape.Body) return mistakes;
        foreach (var (root, tip) in Standing)
        {
            if (!present[root] || !present[tip]) continue;
            // The clamp keeps Acos defined when rounding pushes the dot product just past -1 or 1.
            float degrees = MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(rest[tip] - rest[root]), ClipRig.RestDirection(root, tip)), -1f, 1f))
                * 180f / MathF.PI;
            if (degrees > StandingLimitDegrees)
                mistakes += " " + ClipRig.Names[root] + " rests " + degrees.ToString("0") + " degrees from where it stands on the rig: " +
                    "the map is wrong or the root is not upright.";
        }
        // A rig that faces backwards would have every side of the body judged from the front; these two say so.
        if (present[1] && present[4] && rest[1].X > rest[4].X)
            mistakes += " leftUpperLeg is on the body's right: the sides are swapped or the root faces backwards.";
        if (present[11] && present[15] && rest[11].X > rest[15].X)
            mistakes += " leftUpperArm is on the body's right: the sides are swapped or the root faces backwards.";
        return mistakes;
    }

    /// <summary>Whether the rig's left is on the body's right.</summary>
    internal static bool FacesBackwards(bool[] present, Vector3[] rest) =>
        present[1] && present[4] && rest[1].X > rest[4].X
        && (!present[11] || !present[15] || rest[11].X > rest[15].X);

    /// <summary>
    /// Rotates the whole read 180 degrees about the body's vertical axis. The turn about 0,1,0 negates x and z of
    /// every rest point; composed quaternions q1*q2 apply q2 first.
    /// </summary>
    internal static void TurnAround(bool[] present, Vector3[] rest, Quaternion[] rotation)
    {
        // (0,1,0,0) is a 180-degree turn about y. Multiplying on the left applies it after each
        // joint's own rotation, and joints that are not present are left untouched.
        var spin = new Quaternion(0, 1, 0, 0);
        for (int joint = 0; joint < rest.Length; joint++)
        {
            if (!present[joint]) continue;
            rest[joint] = new Vector3(-rest[joint].X, rest[joint].Y, -rest[joint].Z);
            rotation[joint] = spin * rotation[joint];
        }
    }

    /// <summary>For a model with finger bones: a hand of fifteen joints is either all known or none of them.
    /// A hand with only some of its joints found has all of them dropped.</summary>
    internal static void DropBrokenFingers<T>(bool[] present, T[] bones) where T : class
    {
        // Two hands of fifteen joints, starting at joints 20 and 35.
        foreach (int hand in new[] { 20, 35 })
        {
            int filled = 0;
            for (int joint = hand; joint < hand + 15; joint++) if (present[joint]) filled++;
            if (filled == 0 || filled == 15) continue;
            // A dropped bone is set to default, which is null for a class.
            for (int joint = hand; joint < hand + 15; joint++) { present[joint] = false; bones[joint] = default!; }
        }
    }
}
