using System;
using System.Numerics;

namespace ForgeVisual;

/// <summary>A pose: a position and a rotation.</summary>
public readonly record struct GunFrame(Vector3 Position, Quaternion Rotation);

/// <summary>
/// Carries one pose along with another: by the offset in the parent's rest frame, and the
/// turn the parent has made off its rest.
/// </summary>
internal static class GunPose
{
    /// <summary>
    /// <paramref name="restChild"/>'s pose once its parent has moved from
    /// <paramref name="restParent"/> to <paramref name="currentParent"/>: the child's offset
    /// in the parent's rest frame is turned into the current frame, and the child's rotation
    /// takes the parent's turn off its rest.
    /// </summary>
    internal static GunFrame Follow(
        in GunFrame restParent, in GunFrame currentParent, in GunFrame restChild)
    {
        Validate(restParent);
        Validate(currentParent);
        Validate(restChild);
        // Inverse equals the conjugate only because Validate insists on unit rotations; a non-unit
        // rest would scale the offset.
        Quaternion restUndone = Quaternion.Inverse(restParent.Rotation);
        Vector3 offset = Vector3.Transform(
            Vector3.Transform(restChild.Position - restParent.Position, restUndone), currentParent.Rotation);
        // Right to left: the child's rest rotation, undo the parent's rest, then apply the
        // parent's current rotation.
        Quaternion rotation = Quaternion.Normalize(currentParent.Rotation * restUndone * restChild.Rotation);
        return new GunFrame(currentParent.Position + offset, rotation);
    }

    /// <summary>
    /// The <paramref name="target"/>'s frame carried along with the grip, then shifted and
    /// turned by how far the live hand is from where the grip would have put it.
    /// </summary>
    internal static GunFrame FollowHand(
        in GunFrame restGrip, in GunFrame currentGrip, in GunFrame restHand, in GunFrame currentHand,
        in GunFrame target)
    {
        Validate(currentHand);
        // Where the hand would be had it stayed rigid to the grip; the gap to the live hand is the
        // correction below.
        GunFrame hand = Follow(restGrip, currentGrip, restHand);
        GunFrame anchor = Follow(restGrip, currentGrip, target);
        Quaternion rotation = Quaternion.Normalize(
            currentHand.Rotation * Quaternion.Inverse(hand.Rotation) * anchor.Rotation);
        // The shift is added as it stands, not turned about the hand, so the target moves the same
        // distance as the hand.
        Vector3 position = anchor.Position + currentHand.Position - hand.Position;
        return new GunFrame(position, rotation);
    }

    private static void Validate(in GunFrame frame)
    {
        Vector3 position = frame.Position;
        // A tolerance of 0.001 on the squared length admits rotations normalized in single
        // precision.
        if (!float.IsFinite(position.X) ||
            !float.IsFinite(position.Y) ||
            !float.IsFinite(position.Z) ||
            !float.IsFinite(frame.Rotation.LengthSquared()) ||
            MathF.Abs(frame.Rotation.LengthSquared() - 1f) > 0.001f)
            throw new ArgumentException("A gun socket's pose must be finite with a unit rotation.");
    }
}
