using System;
using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// What the game says about one hold: where each native hand is and how it is turned, the
/// native muzzle and sight (<c>null</c> when the game gives none), and the model's grips,
/// muzzle, sight and length. A model grip without a rotation takes its native hand's.
/// </summary>
public sealed record GunHoldInput
{
    public Vector3 NativeRight { get; init; }
    public Quaternion NativeRightRotation { get; init; } = Quaternion.Identity;
    public Vector3 NativeLeft { get; init; }
    public Quaternion NativeLeftRotation { get; init; } = Quaternion.Identity;
    public Vector3? NativeMuzzle { get; init; }
    public Vector3? NativeSight { get; init; }

    public GunGrip ModelRight { get; init; }
    public GunGrip ModelLeft { get; init; }
    public Vector3? ModelMuzzle { get; init; }
    public Vector3? ModelSight { get; init; }
    public float ModelLength { get; init; }

    /// <summary>The right hand's turn and shift.</summary>
    public GunHandAdjust RightAdjust { get; init; }
    /// <summary>The left hand's turn and shift.</summary>
    public GunHandAdjust LeftAdjust { get; init; }
}

/// <summary>
/// One solved hold: the scale from model to world, the model's origin, the two hand frames
/// and the model's shown length.
/// </summary>
public readonly record struct GunHoldResult(
    float Scale, Vector3 Origin, GunFrame Right, GunFrame Left, float ShownLength);

/// <summary>
/// Where two hands put a gun model, how far a target is from the shoulder's reach, and the
/// field-of-view values for hip and sight aiming.
/// </summary>
public static class GunHold
{
    /// <summary>
    /// The model's scale and origin and the two hands' frames: the origin is pinned by the
    /// muzzle and sight where both the game and the model name them, else by the right hand.
    /// </summary>
    public static GunHoldResult Solve(GunHoldInput input, GunHoldRules rules)
    {
        Finite(input.NativeRight);
        Finite(input.NativeLeft);
        if (input.NativeMuzzle is Vector3 nativeMuzzle) Finite(nativeMuzzle);
        if (input.NativeSight is Vector3 nativeSight) Finite(nativeSight);
        Finite(input.ModelRight.Position);
        Finite(input.ModelLeft.Position);
        if (input.ModelMuzzle is Vector3 modelMuzzle) Finite(modelMuzzle);
        if (input.ModelSight is Vector3 modelSight) Finite(modelSight);
        if (!(input.ModelLength > 0f) || !float.IsFinite(input.ModelLength))
            throw new ArgumentException("A gun model's length must be positive.");
        float length = input.ModelLength;
        // The shown scale comes from the rules alone; the model's length only sets the shown
        // length, so a longer model is not shrunk to fit.
        float scale = rules.ShownScale;
        Finite(input.RightAdjust.Offset);
        Finite(input.LeftAdjust.Offset);
        // Each hand takes its model grip's rotation, or the native hand's where the grip
        // has none, then the hand's own turn.
        Quaternion rightHand = Turn(Unit(input.ModelRight.Rotation ?? input.NativeRightRotation),
            input.RightAdjust.Angle);
        Quaternion leftHand = Turn(Unit(input.ModelLeft.Rotation ?? input.NativeLeftRotation),
            input.LeftAdjust.Angle);
        // A grip with its own rotation is touched at its origin; only a grip borrowing the native
        // rotation is offset by the rules' palm.
        Vector3 rightWrist = WristFromTouch(
            (input.ModelRight.Rotation is null ? rules.RightPalm : Vector3.Zero) + input.RightAdjust.Offset, rightHand);
        Vector3 leftWrist = WristFromTouch(
            (input.ModelLeft.Rotation is null ? rules.LeftPalm : Vector3.Zero) + input.LeftAdjust.Offset, leftHand);
        Vector3 modelGrip = input.ModelRight.Position * scale;
        // X follows the muzzle, Y the sight (else the muzzle), and both fall back to the
        // right hand where the game or the model lacks the point; Z always follows the
        // right hand.
        float front, up;
        if (input.NativeMuzzle is Vector3 muzzle && input.ModelMuzzle is Vector3 modelMuzzleB)
            front = muzzle.X - scale * modelMuzzleB.X;
        else front = input.NativeRight.X - rightWrist.X - modelGrip.X;
        if (input.NativeSight is Vector3 sight && input.ModelSight is Vector3 modelSightB)
            up = sight.Y - scale * modelSightB.Y;
        else if (input.NativeMuzzle is Vector3 upMuzzle && input.ModelMuzzle is Vector3 upModelMuzzle)
            up = upMuzzle.Y - scale * upModelMuzzle.Y;
        else up = input.NativeRight.Y - rightWrist.Y - modelGrip.Y;
        // Z has no muzzle or sight fallback, so the right hand's frame always lands on
        // NativeRight.Z.
        var origin = new Vector3(front, up, input.NativeRight.Z - rightWrist.Z - modelGrip.Z);
        var right = new GunFrame(origin + modelGrip + rightWrist, rightHand);
        // The left frame goes where the model's left grip falls; nothing here pulls it onto the
        // native left hand.
        var left = new GunFrame(origin + input.ModelLeft.Position * scale + leftWrist, leftHand);
        // A scale of 0.5 on a length of 1.2 gives a shown length of 0.6.
        return new GunHoldResult(scale, origin, right, left, scale * length);
    }

    /// <summary>
    /// The grip a model takes in the OTHER hand. With the model's own rotation, the native
    /// hands' displacement is carried over as it is and the left hand's rotation is taken.
    /// Without it, the displacement is measured between the palms and the grip has no
    /// rotation.
    /// </summary>
    public static GunGrip LeftGrip(
        GunGrip right, Vector3 nativeRight, Quaternion nativeRightRotation,
        Vector3 nativeLeft, Quaternion nativeLeftRotation,
        GunHoldRules rules)
    {
        Finite(right.Position);
        Finite(nativeRight);
        Finite(nativeLeft);
        float scale = rules.ShownScale;
        if (right.Rotation is Quaternion rightRotation)
        {
            // These calls only check; their normalized results are dropped, so the returned
            // rotation is the native left one as given.
            Unit(rightRotation);
            Unit(nativeRightRotation);
            Unit(nativeLeftRotation);
            return new GunGrip(
                right.Position + (nativeLeft - nativeRight) / scale,
                nativeLeftRotation);
        }
        Unit(nativeRightRotation);
        Unit(nativeLeftRotation);
        Vector3 fistRight = nativeRight + Vector3.Transform(rules.RightPalm, nativeRightRotation);
        Vector3 fistLeft = nativeLeft + Vector3.Transform(rules.LeftPalm, nativeLeftRotation);
        // Measuring between palms rather than hand origins matches Solve, which adds the palm back
        // for a grip without rotation.
        Vector3 nominalLeft = right.Position + (fistLeft - fistRight) / scale;
        return new GunGrip(nominalLeft, null);
    }

    /// <summary>
    /// Where the wrist sits relative to the grip: the touch point turned by the hand,
    /// pointing back.
    /// </summary>
    public static Vector3 WristFromTouch(Vector3 touch, Quaternion hand)
    {
        // Negated because the touch offset runs from wrist to grip, and the wrist is wanted from
        // the grip.
        return -Vector3.Transform(touch, hand);
    }

    /// <summary>
    /// How far a target is from the shoulder: past the maximum reach it is out, past the
    /// near reach it is near, otherwise it is fine.
    /// </summary>
    public static GunReach Reach(float shoulderToTarget, GunHoldRules rules)
    {
        // Out is tested first, so this expects MaxReach at least NearReach; otherwise Near is
        // never returned.
        if (shoulderToTarget > rules.MaxReach) return GunReach.Out;
        if (shoulderToTarget > rules.NearReach) return GunReach.Near;
        return GunReach.Ok;
    }

    /// <summary>
    /// A target past the maximum reach, moved back along <paramref name="along"/> to where
    /// that line meets the reach. Anything already in range is returned unchanged.
    /// </summary>
    public static Vector3 IntoReach(Vector3 shoulder, Vector3 target, Vector3 along, GunHoldRules rules)
    {
        Finite(shoulder);
        Finite(target);
        Finite(along);
        Vector3 offset = target - shoulder;
        // Squared lengths avoid a root: with a reach of 0.7 and a target 1.0 away, beyond is 1.0 -
        // 0.49 = 0.51.
        float beyond = offset.LengthSquared() - rules.MaxReach * rules.MaxReach;
        if (beyond <= 0f) return target;
        // along is taken as a unit vector; the quadratic below holds only for that.
        float projected = Vector3.Dot(offset, along);
        float discriminant = projected * projected - beyond;
        // The line never reaches back in: the target is returned as it is.
        if (discriminant <= 0f) return target;
        // The nearer root of |offset - along*step| = MaxReach; with projected 1.0 and beyond 0.51,
        // step = 1 - 0.7 = 0.3.
        float step = projected - MathF.Sqrt(discriminant);
        // A step that is not positive would push the target forward or leave it in place, so the
        // target is kept.
        return step > 0f ? target - along * step : target;
    }

    /// <summary>Whether a solved shown length stays where the rules allow the models.</summary>
    public static bool LengthInRange(float shownLength, GunHoldRules rules)
    {
        // Both ends are inclusive; a NaN length fails both tests and is out of range.
        return shownLength >= rules.LengthMin && shownLength <= rules.LengthMax;
    }

    /// <summary>The hip weld's field of view: the game's own, the weld's, the camera weight.</summary>
    public static int HipItemFov(int gameFov, GunHoldRules rules)
        // .NET's round is done to even by default, here it is a plain 90.4 → 90,
        // 90.5 → 91.
        => (int)MathF.Round(
            gameFov + (rules.HipItemFov - gameFov) * rules.HipItemFovWeight, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The look field of view through a sight: the open-sight field of view narrowed by the
    /// sight's magnification.
    /// </summary>
    public static int SightLookFov(float magnification, GunHoldRules rules)
    {
        if (!(magnification >= 1f) || !float.IsFinite(magnification))
            throw new ArgumentException("A sight's magnification must be 1 or more.");
        // Magnification narrows the half angle's tangent: an open sight of 90 at 2x gives
        // 2·atan(0.5), about 53.13, rounded to 53.
        return (int)MathF.Round(
            MathF.Atan(MathF.Tan(rules.OpenSightLookFov * MathF.PI / 360f) / magnification) * 360f / MathF.PI,
            MidpointRounding.AwayFromZero);
    }

    // Zero is no turn at all: the hand keeps its own quaternion.
    private static Quaternion Turn(Quaternion q, float degrees)
    {
        if (!float.IsFinite(degrees))
            throw new ArgumentException("A hand's turn must be a finite angle.");
        // Otherwise the turn is about Z, pre-multiplied, so it is applied after the hand's own
        // rotation.
        return degrees == 0f
            ? q
            : Quaternion.Normalize(Quaternion.CreateFromAxisAngle(
                Vector3.UnitZ, degrees * MathF.PI / 180f) * q);
    }

    private static Quaternion Unit(Quaternion q)
    {
        float length = q.Length();
        // The 1e-6 floor refuses a near-zero quaternion, which would normalize to noise or NaN.
        if (!float.IsFinite(length) || length < 1e-6f)
            throw new ArgumentException("A grip rotation must be a finite, non-zero quaternion.");
        return Quaternion.Normalize(q);
    }

    private static void Finite(Vector3 v)
    {
        if (!float.IsFinite(v.X) || !float.IsFinite(v.Y) || !float.IsFinite(v.Z))
            throw new ArgumentException("A gun point must be a finite number.");
    }
}
