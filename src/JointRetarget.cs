using System;
using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// Matches a body's rest pose to the clip rig's, so that a clip recorded on one body plays on<br/>
/// bodies of other proportions: every joint's rest rotation is turned so that its bone points
/// the way the clip rig's bone does.
/// </summary>
internal static class JointRetarget
{
    private const int _leftHand = 13, _rightHand = 17;
    private const int _leftFingers = 20, _rightFingers = 35;
    /// <summary>Offsets among a hand's 15 finger joints of the index, middle and little finger's first joint.</summary>
    private const int _gather = 3, _knuckle = 6, _heel = 12;

    /// <summary>
    /// The widest bend from the forearm a bare hand may keep; a wider one is straightened.
    /// </summary>
    private const float MaxWristBend = 60 * MathF.PI / 180;

    /// <summary>
    /// Each joint's rest rotation from <paramref name="restRotation"/>, turned onto the clip rig:
    /// a hand by its palm, or by its forearm where the fingers are missing; another joint by the bone
    /// to its first present child; a joint without children as its parent. Identity where the
    /// joint is not present.
    /// </summary>
     internal static Quaternion[] Aligned(bool[] present, Vector3[] restPosition, Quaternion[] restRotation)
    {
        var aligned = new Quaternion[ClipRig.Count];
        var turn = new Quaternion[ClipRig.Count];

        for (int j = 0; j < ClipRig.Count; j++)
        {
            turn[j] = Quaternion.Identity;
            aligned[j] = Quaternion.Identity;
            if (!present[j]) continue;

            // A hand is aligned by its palm; a hand lacking any of the three reference fingers
            // falls to BareHand.
            if (j is _leftHand or _rightHand)
            {
                var (knuckle, gather, heel) = Palm(j, present);
                // Maps the figure's palm frame onto the rig's palm frame, using the same three
                // joints on both.
                if (knuckle >= 0)
                    turn[j] = Quaternion.Normalize(
                        PalmFrame(ClipRig.RestPoint(knuckle) - ClipRig.RestPoint(j), ClipRig.RestPoint(gather) - ClipRig.RestPoint(heel))
                        * Quaternion.Inverse(PalmFrame(restPosition[knuckle] - restPosition[j], restPosition[gather] - restPosition[heel])));
                else if (j is _leftHand or _rightHand)
                    turn[j] = BareHand(j, turn[ClipRig.Parent[j]], restPosition, restRotation);
            }
            else if (Toward[j].Length != 0) { if (ClipRig.Parent[j] >= 0) turn[j] = turn[ClipRig.Parent[j]];
                foreach (int child in Toward[j]) if (present[child])
                    {
                        // Aims at the first present child in Toward order. If none is present,
                        // it turns as its parent.
                        turn[j] = BodyMath.FromTo(restPosition[child] - restPosition[j], ClipRig.RestDirection(j, child));
                        break;
                    }
            }
            else if (ClipRig.Parent[j] >= 0) turn[j] = turn[ClipRig.Parent[j]];

            // Applied before the joint's own rest rotation, so aligned is in the same space as
            // restRotation.
            aligned[j] = turn[j] * restRotation[j];
        }

        return aligned;
    }

    /// <summary>
    /// Turns a hand whose fingers are missing. The forearm's direction, carried through the hand's
    /// rest rotation relative to the forearm, is swung with the forearm and then onto the clip rig's
    /// direction from the wrist to the middle knuckle.
    ///
    /// A bend wider than <see cref="MaxWristBend"/> falls back to the forearm's own direction.
    /// </summary>
    private static Quaternion BareHand(int hand, Quaternion forearmSwing, Vector3[] restPosition, Quaternion[] restRotation)
    {
        int forearm = ClipRig.Parent[hand];
        int finger = hand == _leftHand ? _leftFingers : _rightFingers;

        //the forearm's direction, and where the hand's rest rotation relative to the forearm carries it
        var carry = Vector3.Normalize(restPosition[hand] - restPosition[forearm]);
        // Takes the forearm's direction into the forearm's local frame, then out through the
        // hand's rest rotation, giving the rest bend of the wrist.
        var bend = Vector3.Transform(Vector3.Transform(carry, Quaternion.Inverse(restRotation[forearm])), restRotation[hand]);
        // A bend of more than 60 degrees (cosine below 0.5) is replaced by the forearm's
        // direction.
        if (Vector3.Dot(bend, carry) < MathF.Cos(MaxWristBend)) bend = carry;

        // The forearm's swing is applied first, then the remaining turn onto the rig's
        // wrist-to-middle-knuckle direction.
        return Quaternion.Normalize(
            BodyMath.FromTo(Vector3.Transform(bend, forearmSwing), ClipRig.RestDirection(hand, finger + _knuckle))
            * forearmSwing);
    }

        /// <summary>
        /// The palm's three reference joints: the middle, index and little finger's first joint,
        /// or -1s where any of them is not present.
        /// </summary>
        private static (int Knuckle, int Gather, int Heel) Palm(int hand, bool[] present)
    {
        int finger = hand == _leftHand ? _leftFingers : _rightFingers;
        // Offsets from the hand's first finger joint: index 3, middle 6, pinky 12. For the left
        // hand these are 23, 26 and 32.
        int gather = finger + _gather, knuckle = finger + _knuckle, heel = finger + _heel;

        if (!present[gather] || !present[knuckle] || !present[heel]) return (-1, -1, -1);
        return (knuckle, gather, heel);
    }

    /// <summary>
    /// The palm's frame: <paramref name="aim"/> from the wrist to the knuckle, and whatever
    /// of <paramref name="knuckles"/> is square to it.
    /// </summary>
    private static Quaternion PalmFrame(Vector3 aim, Vector3 knuckles)
    {
        var x = Vector3.Normalize(aim);
        // Removes from knuckles its part along aim. It fails if the two are parallel, giving NaN
        // after normalising.
        var y = Vector3.Normalize(knuckles - x * Vector3.Dot(knuckles, x));
        var z = Vector3.Cross(y, x);

        // Rows hold y, x and z; both palm frames in Aligned use this same layout, so its
        // handedness cancels out.
        return Quaternion.CreateFromRotationMatrix(new Matrix4x4(
            y.X, y.Y, y.Z, 0, x.X, x.Y, x.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1));
    }

    /// <summary>The children each joint aims at, in order of preference.</summary>
    internal static readonly int[][] Toward = 
        new[]
        {
            new[] { 7 },        //hip -> spine0
            new[] { 2 },        //leftUpperLeg -> leftLowerLeg
            new[] { 3 },        //leftLowerLeg -> leftFoot
            Array.Empty<int>(),   //leftFoot: a dead end
            new[] { 5 },
            new[] { 6 },
            Array.Empty<int>(),
            new[] { 8, 9, 18 }, //spine0 -> spine1, spine2, neck
            new[] { 9, 18 },    //spine1 -> spine2, neck
            new[] { 18 },
            new[] { 11 },       //leftShoulder -> leftUpperArm
            new[] { 12 },       //-> leftLowerArm
            new[] { 13 },       //-> leftHand
            Array.Empty<int>(),
            new[] { 15 },
            new[] { 16 },
            new[] { 17 },
            Array.Empty<int>(),
            new[] { 19 },       //neck -> head
            Array.Empty<int>(),   //head
            new[] { 21 },       //leftThumb1 -> leftThumb2
            new[] { 22 },       //-> leftThumb3
            Array.Empty<int>(),   //leftThumb3: the tip
            new[] { 24 },       //leftIndex1 -> leftIndex2
            new[] { 25 },
            Array.Empty<int>(),
            new[] { 27 },       //leftMiddle1
            new[] { 28 },
            Array.Empty<int>(),
            new[] { 30 },       //leftRing1
            new[] { 31 },
            Array.Empty<int>(),
            new[] { 33 },       //leftPinky1
            new[] { 34 },
            Array.Empty<int>(),
            new[] { 36 },       //rightThumb1 -> rightThumb2
            new[] { 37 },       //-> rightThumb3
            Array.Empty<int>(),   //rightThumb3: the tip
            new[] { 39 },       //rightIndex1 -> rightIndex2
            new[] { 40 },
            Array.Empty<int>(),
            new[] { 42 },       //rightMiddle1
            new[] { 43 },
            Array.Empty<int>(),
            new[] { 45 },       //rightRing1
            new[] { 46 },
            Array.Empty<int>(),
            new[] { 48 },       //rightPinky1
            new[] { 49 },
            Array.Empty<int>(),
        };
}
