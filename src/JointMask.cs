using System;
using System.Collections.Generic;
using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// A part of the body a <see cref="JointMask"/> can name.
/// </summary>
public enum BodyPart
{
    LeftHand, RightHand, LeftFingers, RightFingers, LeftForearm, RightForearm, LeftArm, RightArm,
    HeadNeck, Torso, Pelvis, LeftLeg, RightLeg
}

/// <summary>
/// Which of the clip's <see cref="ClipRig.Count"/> joints an animation drives, and how strongly.
/// Where entries overlap, a joint keeps the highest weight it is given.
/// </summary>
public sealed class JointMask
{
    /// <summary>
    /// A new mask is built on every read, so changing one leaves later reads untouched. Fingers are
    /// included through LeftArm and RightArm.
    /// </summary>
    public static JointMask FullBody => new JointMask()
        .Add(BodyPart.Pelvis).Add(BodyPart.Torso).Add(BodyPart.HeadNeck)
        .Add(BodyPart.LeftArm).Add(BodyPart.RightArm)
        .Add(BodyPart.LeftLeg).Add(BodyPart.RightLeg);

    /// <summary>The spine blends in from half weight at its base to full weight at the chest,<br/>
    /// with the head and both arms at full weight.</summary>
    public static JointMask UpperBody => new JointMask()
        .AddJoints(new[] { 7 }, 0.5f).AddJoints(new[] { 8 }, 0.8f).AddJoints(new[] { 9 }, 1)
        .Add(BodyPart.HeadNeck).Add(BodyPart.LeftArm).Add(BodyPart.RightArm);

    /// <summary>
    /// Leaves the spine at zero; pair it with UpperBody, whose spine starts at half weight.
    /// </summary>
    public static JointMask LowerBody => new JointMask()
        .Add(BodyPart.Pelvis).Add(BodyPart.LeftLeg).Add(BodyPart.RightLeg);

    /// <summary>
    /// The 15 finger joints of one hand, three per finger, starting at <paramref name="first"/>.
    /// </summary>
    private static int[] Fingers(int first)
    {
        var joints = new int[15];
        for (int j = 0; j < joints.Length; j++) joints[j] = first + j;
        return joints;
    }

    /// <summary>That side's shoulder, arm and hand together, with its fingers</summary>
    private static int[] Arm(int first, int fingers)
    {
        // Four joints from first (shoulder, upper arm, forearm, hand), then the 15 fingers. For
        // example, Arm(10, 20) covers 10 to 13 and 20 to 34.
        var joints = new int[4 + 15];
        for (int j = 0; j < 4; j++) joints[j] = first + j;
        Array.Copy(Fingers(fingers), 0, joints, 4, 15);
        return joints;
    }

    /// <summary>
    /// The clip's joints a part of the body drives.
    /// </summary>
    public static int[] Joints(BodyPart part)
        => part switch
        {
            BodyPart.LeftHand => new[] { 13 },
            BodyPart.RightHand => new[] { 17 },
            BodyPart.LeftFingers => Fingers(20),
            BodyPart.RightFingers => Fingers(35),
            BodyPart.LeftForearm => new[] { 12 },
            BodyPart.RightForearm => new[] { 16 },
            BodyPart.LeftArm => Arm(10, 20),
            BodyPart.RightArm => Arm(14, 35),
            BodyPart.HeadNeck => new[] { 18, 19 },
            BodyPart.Torso => new[] { 7, 8, 9 },
            BodyPart.Pelvis => new[] { 0 },
            BodyPart.LeftLeg => new[] { 1, 2, 3 },
            BodyPart.RightLeg => new[] { 4, 5, 6 },
            _ => throw new ArgumentOutOfRangeException(nameof(part))
        };

    /// <summary>Masks the joints of a part of the body at <paramref name="weight"/>.</summary>
    public JointMask Add(BodyPart part, float weight = 1)
       => AddJoints(Joints(part), weight);

    /// <summary>Masks the bone named by a slash-joined path of bone names at <paramref name="weight"/>,<br/>
    /// and with <paramref name="subtree"/> everything beneath it.
    /// 
    /// The path is matched against the figure's bones in <see cref="Resolve"/>.
    /// </summary>
    public JointMask AddPath(string path, bool subtree = true, float weight = 1)
    {
        if (string.IsNullOrWhiteSpace(path))
            throw new ArgumentException("A mask path names a bone.", nameof(path));

        // A path entry is stored unresolved, since matching needs the figure's bones; Resolve does
        // it.
        _entries.Add((null, path, subtree, Check(weight)));
        return this;
    }

    /// <summary>
    /// Indices are used as given, so each must be below ClipRig.Count or Resolve throws.
    /// </summary>
    public JointMask AddJoints(int[] joints, float weight)
    {
        _entries.Add((joints, null, false, Check(weight)));
        return this;
    }

    private static float Check(float weight)
    {
        // Written this way so that NaN fails the check.
        if (!(weight >= 0 && weight <= 1))
            throw new ArgumentOutOfRangeException(nameof(weight), "A mask weight is from 0 to 1.");
        return weight;
    }

    /// <summary>
    /// Fills <paramref name="into"/> with each joint's weight. <paramref name="underPath"/> answers,
    /// for one rig joint, whether its full bone name is the path or runs beneath it.
    /// </summary>
    public void Resolve(float[] into, Func<int, string, bool, bool> underPath)
    {
        if (into.Length != ClipRig.Count)
            throw new ArgumentException($"One weight per clip joint.", nameof(into));

        // Weights start at zero, so joints named by no entry are not driven; Math.Max lets
        // overlapping entries keep the highest.
        Array.Clear(into);

        foreach (var (joints, path, subtree, weight) in _entries)
            if (joints != null)
                foreach (int j in joints) into[j] = Math.Max(into[j], weight);
            else
                for (int j = 0; j < ClipRig.Count; j++)
                    if (underPath(j, path!, subtree)) into[j] = Math.Max(into[j], weight);
    }

    readonly List<(int[] Joints, string Path, bool Subtree, float Weight)> _entries = new();
}
