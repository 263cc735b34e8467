/*
 * Holds a fixed 50-joint skeleton as parallel tables indexed by joint: names, parent indices, each
 * joint's rest turn relative to its parent, and each bone's offset from its parent. From these it
 * derives every joint's rest turn and position in world space by walking down the hierarchy in
 * index order. Static fields initialize in textual order, so RestWorld must come before
 * RestWorldInverse and RestPosition, and RestPosition before LegHeight. RestPoint, RestDirection
 * and Mirror move rest data onto the game's axes by negating X.
 */
using System;
using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// Other classes index these tables by joint number, so all arrays must stay Count long and share
/// the same joint order.
/// </summary>
public static class ClipRig
{
       



       /// <summary>
       /// The first BodyCount entries are the body joints; the rest are fingers, three per finger,
       /// the left hand's five fingers before the right hand's.
       /// </summary>
       public static readonly string[] Names =
       {
           "hip", "leftUpperLeg", "leftLowerLeg", "leftFoot", "rightUpperLeg", "rightLowerLeg", "rightFoot",
           "spine0", "spine1", "spine2", "leftShoulder", "leftUpperArm", "leftLowerArm", "leftHand",
           "rightShoulder", "rightUpperArm", "rightLowerArm", "rightHand", "neck", "head",
           "leftThumb1", "leftThumb2", "leftThumb3", "leftIndex1", "leftIndex2", "leftIndex3",
           "leftMiddle1", "leftMiddle2", "leftMiddle3", "leftRing1", "leftRing2", "leftRing3",
           "leftPinky1", "leftPinky2", "leftPinky3", "rightThumb1", "rightThumb2", "rightThumb3",
           "rightIndex1", "rightIndex2", "rightIndex3", "rightMiddle1", "rightMiddle2", "rightMiddle3",
           "rightRing1", "rightRing2", "rightRing3", "rightPinky1", "rightPinky2", "rightPinky3"
       };
       /// <summary>
       /// Each parent index is lower than its child's and only the hip has -1, so one forward pass
       /// always meets a parent before its children. Body joints have only body parents, so a loop
       /// over the first BodyCount joints needs no finger data.
       /// </summary>
       public static readonly int[] Parent =
       {
           -1, 0, 1, 2, 0, 4, 5, 0, 7, 8, 9, 10, 11, 12, 9, 14, 15, 16, 9, 18,
           13, 20, 21, 13, 23, 24, 13, 26, 27, 13, 29, 30, 13, 32, 33,
           17, 35, 36, 17, 38, 39, 17, 41, 42, 17, 44, 45, 17, 47, 48
       };
              /// <summary>
              /// Composing these down the hierarchy gives the world rest turns; an identity entry
              /// leaves that joint turned as its parent.
              /// </summary>
              internal static readonly Quaternion[] Pose =
              {
                  Quaternion.Identity,
                  new(0, 0, 0.02617695f, 0.9996573f),
                  new(0.04361939f, 0, 0, 0.9990482f),
                  new(0.2756374f, 0, 0, 0.9612617f),
                  new(0, 0, -0.02617695f, 0.9996573f),
                  new(0.04361939f, 0, 0, 0.9990482f),
                  new(0.2756374f, 0, 0, 0.9612617f),
                  Quaternion.Identity,
                  Quaternion.Identity,
                  Quaternion.Identity,
                  Quaternion.Identity,
                  new(0, 0, -0.5446391f, 0.8386706f),
                  new(0, -0.199368f, 0, 0.9799247f),
                  new(0.004106232f, 0.07835157f, -0.05217462f, 0.9955511f),
                  Quaternion.Identity,
                  new(0, 0, 0.5446391f, 0.8386706f),
                  new(0, 0.199368f, 0, 0.9799247f),
                  new(0.07835157f, 0.004106232f, -0.9955511f, 0.05217462f),
                  new(0.1736482f, 0, 0, 0.9848078f),
                  new(-0.1736482f, 0, 0, 0.9848078f),
                  new(0.4516838f, 0.2627186f, 0.4430338f, 0.7284791f),
                  new(-0.06915969f, 0.1302082f, 0.009105047f, 0.9890298f),
                  new(-0.1564345f, 0, 0, 0.9876884f),
                  new(0.07993007f, 0.6635878f, 0.07648233f, 0.7398735f),
                  new(0.04361939f, 0, 0, 0.9990482f),
                  new(0.06975647f, 0, 0, 0.9975641f),
                  new(0.08766547f, 0.6894805f, -0.08465756f, 0.7139779f),
                  new(0.0348995f, 0, 0, 0.9993908f),
                  new(0, 0, 0, 1),
                  new(0.08901865f, 0.7250969f, -0.09546082f, 0.6761638f),
                  new(0.08715574f, 0, 0, 0.9961947f),
                  new(0, 0, 0, 1),
                  new(-0.03088048f, 0.7690083f, -0.2114386f, 0.602467f),
                  new(0.08715574f, 0, 0, 0.9961947f),
                  new(0, 0, 0, 1),
                  new(-0.2627186f, -0.4516838f, -0.7284791f, -0.4430338f),
                  new(-0.06915969f, -0.1302082f, -0.009105047f, 0.9890298f),
                  new(-0.1564345f, 0, 0, 0.9876884f),
                  new(-0.6635879f, -0.07993009f, -0.7398736f, -0.0764823f),
                  new(0.04361939f, 0, 0, 0.9990482f),
                  new(0.06975647f, 0, 0, 0.9975641f),
                  new(-0.6894805f, -0.08766547f, -0.7139779f, 0.08465756f),
                  new(0.0348995f, 0, 0, 0.9993908f),
                  new(0, 0, 0, 1),
                  new(0.7250969f, 0.08901865f, 0.6761638f, -0.09546082f),
                  new(0.08715574f, 0, 0, 0.9961947f),
                  new(0, 0, 0, 1),
                  new(0.7690083f, -0.03088048f, 0.602467f, -0.2114386f),
                  new(0.08715574f, 0, 0, 0.9961947f),
                  new(0, 0, 0, 1)
              };
              //rest-pose
              internal static readonly Vector3[] Offset =
              {
                  new(0, 1.04f, 0),
                  new(0.09999999f, 0, 0),
                  new(0, -0.49f, 0),
                  new(0, -0.44f, 0),
                  new(-0.09999999f, 0, 0),
                  new(0, -0.49f, 0),
                  new(0, -0.44f, 0),
                  new(0, 0.11f, 0),
                  new(0, 0.11f, 0),
                  new(0, 0.11f, 0),
                  new(0.03f, 0.19f, 0),
                  new(0.18f, 0, 0),
                  new(0.33f, 0, 0),
                  new(0.29f, 0, 0),
                  new(-0.03f, 0.19f, 0),
                  new(-0.18f, 0, 0),
                  new(-0.33f, 0, 0),
                  new(-0.29f, 0, 0),
                  new(0, 0.275f, 0.02499937f),
                  new(0, 0.1f, 0),
                  new(0.042f, -0.013f, 0.027f),
                  new(-2.531308e-16f, 6.772361e-17f, 0.056f),
                  new(-6.723788e-17f, -1.681988e-16f, 0.041f),
                  new(0.1097946f, -0.01f, 0.04661564f),
                  new(-7.549517e-17f, -1.512679e-16f, 0.06f),
                  new(1.110223e-16f, -1.89293e-16f, 0.036f),
                  new(0.12421f, -1.421085e-16f, 0.0170297f),
                  new(-1.140754e-16f, -1.528573e-16f, 0.056f),
                  new(-4.996003e-17f, -2.63678e-18f, 0.038f),
                  new(0.1198904f, 0, -0.01013904f),
                  new(5.884182e-17f, -3.406997e-17f, 0.055f),
                  new(-3.330669e-18f, 2.987194e-17f, 0.032f),
                  new(0.1102943f, 0.0004419575f, -0.0334068f),
                  new(1.873501e-17f, 1.022533e-16f, 0.044f),
                  new(1.582068e-17f, -2.252105e-17f, 0.025f),
                  new(0.042f, 0.013f, 0.027f),
                  new(-3.308465e-16f, 8.326673e-17f, 0.056f),
                  new(-8.049117e-17f, -1.64313e-16f, 0.041f),
                  new(0.1097946f, 0.01f, 0.04661564f),
                  new(7.105427e-17f, -1.421085e-16f, 0.06f),
                  new(-2.220446e-17f, 1.609823e-17f, 0.036f),
                  new(0.12421f, 2.842171e-16f, 0.0170297f),
                  new(1.04361e-16f, -2.332856e-16f, 0.056f),
                  new(2.442491e-17f, -5.310335e-16f, 0.038f),
                  new(0.1198904f, -1.421085e-16f, -0.01013904f),
                  new(1.421085e-16f, -2.131628e-16f, 0.055f),
                  new(-3.552714e-17f, -4.973799e-16f, 0.032f),
                  new(0.1102943f, -0.0004419575f, -0.0334068f),
                  new(5.828671e-18f, -2.206568e-17f, 0.044f),
                  new(1.100509e-16f, -1.351697e-16f, 0.025f)
              };
              /// <summary>
              /// Each joint's offset is rotated by its parent's world turn from this table, so it
              /// must be built before RestPosition.
              /// </summary>
              internal static readonly Quaternion[] RestWorld = BuildRestWorld();
              /// <summary>
              /// Evaluate multiplies a joint's world turn by this inverse to get its turn relative
              /// to the rest pose.
              /// </summary>
              internal static readonly Quaternion[] RestWorldInverse = Array.ConvertAll(RestWorld, Quaternion.Inverse);



       /// <summary>
       /// The length of every per-joint table above, and the number of joints in a clip that
       /// includes fingers.
       /// </summary>
       public const int Count = 50;
       public const int Joints = Count;
       /// <summary>
       /// A clip without fingers has exactly these many joints, and SeatOnFloor only walks these.
       /// </summary>
       public const int BodyCount = 20;
       /// <summary>
       /// Matches the Y of the hip's offset. Clips add this height to, or subtract it from, the hip
       /// to move between absolute height and offset from rest.
       /// </summary>
       public const float HipHeight = 1.04f;
       /// <summary>
       /// Built in the world rest frame without mirroring; RestPoint and RestDirection mirror on
       /// the way out.
       /// </summary>
       private static readonly Vector3[] RestPosition = BuildRestPosition();

       /// <summary>
       /// Joints 3 and 6 are the two feet, so this is the hip height minus the feet's average rest
       /// height. For example, feet resting at Y 0.1 would give 0.94.
       /// </summary>
       public static readonly float LegHeight = HipHeight - (RestPosition[3].Y + RestPosition[6].Y) / 2;

    //each joint's rest position, walked down the hierarchy from its parent
    private static Vector3[] BuildRestPosition()
    {
        var position = new Vector3[Count];
        // The root takes its offset as an absolute position; every other joint adds its offset,
        // turned by the parent's world rest turn, to the parent's position, which this loop has
        // already filled.
        for (int j = 0; j < Count; j++)
            position[j] = Parent[j] < 0 ? Offset[j]
                : position[Parent[j]] + Vector3.Transform(Offset[j], RestWorld[Parent[j]]);
        return position;
    }



               /// <summary>Where a single joint sits in the rest pose, mirrored onto the game's axes.</summary>
               internal static Vector3 RestPoint(int joint)
    {
        // Indexes the table without a range check, so joint must be from 0 to Count - 1.
        var point = RestPosition[joint];
        // Only X flips, matching the axis that Mirror reflects turns across.
        return new Vector3(-point.X, point.Y, point.Z);
    }



               /// <summary>The rest pose's <b>unit</b> bone direction from one joint to another, mirrored like <see cref="RestPoint"/>.</summary>
               public static Vector3 RestDirection(int from, int to) {
                       // The direction is taken before mirroring; flipping X afterwards keeps it
                       // unit length.
                       var direction = Vector3.Normalize(RestPosition[to] - RestPosition[from]);
                       return new Vector3(-direction.X, direction.Y, direction.Z);
               }



    /// <summary>
    /// Each joint's rest turn in world space, composed down the hierarchy from its parent.
    /// </summary>
    private static Quaternion[] BuildRestWorld()
    {
        var world = new Quaternion[Count];

        // Same one-pass walk as BuildRestPosition. The parent's world turn is on the left, so the
        // local turn is applied inside the parent's frame. Normalizing keeps rounding from
        // building up over deep chains such as the fingers.
        for (int j = 0; j < Count; j++)
            world[j] = Parent[j] < 0 ? Pose[j]
                : Quaternion.Normalize(world[Parent[j]] * Pose[j]);

        return world;
    }

    /// <summary>Reflects a rotation across the YZ plane, which mirrors the figure along X.</summary>
    internal static Quaternion Mirror(Quaternion q)
        => new(q.X, -q.Y, -q.Z, q.W);
}
