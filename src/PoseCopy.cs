/*
 * PoseTarget maps a skinned model's bones onto a list of pose links by bone name, using the bind
 * poses to find each bone's rest place and frame in the model root's space. PoseCopy pairs such a
 * target with source bones, taken either from a humanoid Animator or from a caller's list. From
 * them it derives a height ratio, a reach scale and a per-link rotation correction. On each Apply
 * it moves the target's root link, copies every source rotation turned into the target's frame,
 * then bends the two-bone reach chains. Copies joined with Follow sit in one static list that
 * TickAll applies and prunes; Release leaves the list and restores the Animator's culling mode.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime;
using UnityEngine;

namespace ForgeVisual;

/// <summary>A model's bones mapped onto the pose links, with their rest pose and the frame corrections for the solve.</summary>
public sealed class PoseTarget
{
    /// <summary>
    /// Indexed by link, in the same order as Links; entry 0 is the root link whose position Apply
    /// sets.
    /// </summary>
    private readonly Transform[] _bones;
    private readonly Vector3[] _restPosition;
    private readonly Quaternion[] _restRotation;

    private PoseTarget(Transform root, IReadOnlyList<PoseLink> links, Transform[] bones,
        System.Numerics.Quaternion[] unframe, System.Numerics.Vector3 rootRest, float headHeight)
    {
        Root = root;
        HeadHeight = headHeight;
        Links = links;
        _bones = bones;
        Unframe = unframe;
        RootRest = rootRest;
        // The rest pose is the bones' local position and rotation at construction, which is what
        // Rest later restores.
        _restPosition = new Vector3[bones.Length];
        _restRotation = new Quaternion[bones.Length];
        for (var link = 0; link < bones.Length; link++)
        {
            _restPosition[link] = bones[link].localPosition;
            _restRotation[link] = bones[link].localRotation;
        }
    }

    /// <summary>The bone a link copies onto.</summary>
    public Transform Bone(int link) => _bones[link];

    internal Transform[] Bones => _bones;

    /// <summary>The model's root transform.</summary>
    public Transform Root { get; }
    public float HeadHeight { get; }
    public IReadOnlyList<PoseLink> Links { get; }
    internal System.Numerics.Quaternion[] Unframe { get; }
    internal System.Numerics.Vector3 RootRest { get; }

    /// <summary>Returns the model's bones to their own rest.</summary>
    public void Rest()
    {
        for (var link = 0; link < _bones.Length; link++)
        {
            // A bone whose native object is gone is skipped so the remaining bones still return to
            // rest.
            if (_bones[link] == null || _bones[link]!.WasCollected)
            {
                continue;
            }
            _bones[link].localPosition = _restPosition[link];
            _bones[link].localRotation = _restRotation[link];
        }
    }

    /// <summary>
    /// Returns null after logging if the links fail validation, the bind poses are absent or do not
    /// match the bone count, or any link's Model name has no bone.
    /// </summary>
    internal static PoseTarget? Read(Transform root, SkinnedMeshRenderer skin, IReadOnlyList<PoseLink> links,
        string label)
    {
        var wrong = PoseSolver.Validate(links);
        if (wrong != null)
        {
            Error(label, "the links are wrong: " + wrong);
            return null;
        }
        var bones = skin.bones;
        var bindposes = skin.sharedMesh != null ? skin.sharedMesh!.bindposes : null;
        // Bind poses are indexed like the bones, so equal lengths make bindposes[index] valid for
        // every bone index found below.
        if (bones == null || bindposes == null || bindposes!.Length != bones!.Length)
        {
            Error(label, "the model has no bind poses");
            return null;
        }
        var byName = new Dictionary<string, int>(StringComparer.Ordinal);
        for (var b = 0; b < bones!.Length; b++)
        {
            if (bones![b] != null)
            {
                // TryAdd keeps the first bone with a given name; later bones with the same name
                // are ignored.
                byName.TryAdd(bones![b]!.name, b);
            }
        }
        // Maps the skin renderer's local space into the root's local space, so every rest value
        // below is relative to the root.
        var skinFrame = root.worldToLocalMatrix * skin.transform.localToWorldMatrix;
        var mappedBones = new Transform[links.Count];
        var rest = new System.Numerics.Vector3[links.Count];
        var unframe = new System.Numerics.Quaternion[links.Count];
        var missing = "";
        for (var link = 0; link < links.Count; link++)
        {
            if (!byName.TryGetValue(links[link].Model, out var index))
            {
                // Every unmatched name is gathered before failing, so the log lists them all, e.g.
                // "Hips, Head".
                missing += (missing.Length > 0 ? ", " : "") + links[link].Model;
                continue;
            }
            // bind pose x skinned bone = skin frame, and the bind pose's origin is the inverse bind's column 3.
            var inverseBind = skinFrame * bindposes![index].inverse;
            mappedBones[link] = bones![index];
            // Column 3 of the matrix is its translation, giving the bone's rest position in root
            // space; the rotation gives its rest frame.
            rest[link] = BodyConvert.N(inverseBind.GetColumn(3));
            unframe[link] = BodyConvert.N(inverseBind.rotation);
        }
        if (missing.Length > 0)
        {
            Error(label, "the model lacks the bones " + missing);
            return null;
        }
        // Head height is the rest Y of the last link whose Body is Head, or 0 if no link is.
        var head = 0f;
        for (var link = 0; link < links.Count; link++)
        {
            if (links[link].Body == BodyBone.Head)
            {
                head = rest[link].Y;
            }
        }
        // rest[0] becomes RootRest, the root link's rest point that Create compares with the
        // source's root height.
        return new PoseTarget(root, links, mappedBones, PoseSolver.Unframe(links, rest, unframe), rest[0], head);
    }

    /// <summary>
    /// Every failure reason is logged under the same key, with the label naming the model.
    /// </summary>
    internal static void Error(string label, string why) =>
        Plugin.Logger.ErrorOnce("visual-pose-copy-model-does-not-follow",
            $"ForgeVisual pose copy {label}: {why}; the model does not follow the body.");
}

/// <summary>A body puppeted toward its source every frame, between the Animator and the renderer.</summary>
public sealed class PoseCopy
{
    private readonly Animator? _animator;
    /// <summary>
    /// Holds the Animator's own culling mode so Release can put it back after the constructor
    /// overrides it.
    /// </summary>
    private readonly AnimatorCullingMode _culling;
    private readonly Transform _body;
    private readonly Transform[] _source;
    private readonly Quaternion[] _correction;
    private readonly PoseTarget _target;
    private readonly System.Numerics.Vector3 _rootRest;
    private readonly float _ratio;
    private readonly PoseReach[] _reach;
    /// <summary>
    /// Shared by all copies; the per-instance _following flag keeps a copy from being added twice.
    /// </summary>
    private static readonly List<PoseCopy> Following = new();
    private bool _following;
    /// <summary>
    /// The rotation taking the source body's frame onto the target root's, updated on each
    /// successful Apply.
    /// </summary>
    public Quaternion Turn { get; private set; } = Quaternion.identity;

    private PoseCopy(Transform body, Animator? animator, PoseTarget target, Transform[] source,
        Quaternion[] correction, System.Numerics.Vector3 rootRest, float ratio, float scale, PoseReach[] reach)
    {
        _animator = animator;
        _body = body;
        _target = target;
        _source = source;
        _correction = correction;
        _rootRest = rootRest;
        _ratio = ratio;
        _reach = reach;
        Scale = scale;
        if (animator == null)
        {
            return;
        }
        _culling = animator.cullingMode;
        // AlwaysAnimate keeps the source Animator posing bones even while off screen, so the copy
        // keeps moving.
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
    }

    /// <summary>The factor the source's reach is scaled by on the target.</summary>
    public float Scale { get; }

    public PoseTarget Target => _target;

    /// <summary>The source transform a link reads.</summary>
    public Transform Source(int link) => _source[link];

    /// <summary>
    /// Humanoid path: each link's Body bone, or its BodyAlt, must exist on the Animator and have a
    /// rest matrix, or nothing is built.
    /// </summary>
    internal static PoseCopy? Bind(Animator? animator, PoseTarget target, IReadOnlyList<PoseReach> reach,
        string label)
    {
        if (animator == null || animator.WasCollected || !animator.isHuman)
        {
            PoseTarget.Error(label, "the body has no humanoid animator");
            return null;
        }
        var links = target.Links;
        var wrongReach = PoseSolver.ValidateReach(reach, links.Count);
        if (wrongReach != null)
        {
            PoseTarget.Error(label, wrongReach);
            return null;
        }
        var body = animator.transform;
        // Rest matrices are keyed by the transform's native pointer, so Resolve accepts only bones
        // that have an entry.
        var rest = BodyConvert.BindRest(animator, body);
        var sourceBones = new Transform[links.Count];
        var restPose = new Matrix4x4[links.Count];
        var hints = new System.Numerics.Vector3?[links.Count];
        var missing = "";
        for (var link = 0; link < links.Count; link++)
        {
            if (!Resolve(animator, rest, links[link].Body, links[link].BodyAlt, out var bone, out var pose))
            {
                missing += (missing.Length > 0 ? ", " : "") + links[link].Body;
                continue;
            }
            sourceBones[link] = bone!;
            restPose[link] = pose;
        }
        if (missing.Length > 0)
        {
            PoseTarget.Error(label, "the body lacks the bones (or their bind poses) " + missing);
            return null;
        }
        // Only a bone that is really there gives a hint: one without it leaves the hint off rather than guessed.
        for (var link = 0; link < links.Count; link++)
        {
            // Links without TowardBody get no hint and are skipped.
            if (links[link].TowardBody is not { } toward)
            {
                continue;
            }
            if (Resolve(animator, rest, toward, links[link].TowardBodyAlt, out _, out var place))
            {
                // The hint is the rest position of the toward bone, handed to the correction
                // solve.
                hints[link] = BodyConvert.N(place.GetColumn(3));
            }
        }
        return Create(body, animator, target, sourceBones, restPose, hints, reach, label);
    }

    /// <summary>
    /// Caller-supplied path: bones and rest matrices must already be in link order; it gives no
    /// hints and no reach chains.
    /// </summary>
    internal static PoseCopy? Bind(Transform body, IReadOnlyList<Transform> bones, IReadOnlyList<Matrix4x4> rest,
        Animator? animator, PoseTarget target, string label)
    {
        var links = target.Links;
        if (bones.Count != links.Count || rest.Count != links.Count)
        {
            PoseTarget.Error(label, "the body has " + bones.Count + " bones for the " + links.Count + " links");
            return null;
        }
        var sourceBones = new Transform[links.Count];
        var restPose = new Matrix4x4[links.Count];
        for (var link = 0; link < links.Count; link++)
        {
            if (bones[link] == null || bones[link]!.WasCollected)
            {
                PoseTarget.Error(label, "the body has no bone for " + links[link].Model);
                return null;
            }
            sourceBones[link] = bones[link]!;
            restPose[link] = rest[link];
        }
        return Create(body, animator, target, sourceBones, restPose, new System.Numerics.Vector3?[links.Count],
            Array.Empty<PoseReach>(), label);
    }

    private static PoseCopy? Create(Transform body, Animator? animator, PoseTarget target, Transform[] source,
        Matrix4x4[] pose, System.Numerics.Vector3?[] toward, IReadOnlyList<PoseReach> reach, string label)
    {
        var links = target.Links;
        // The source's rest positions and rotations, taken from its rest poses.
        var restPoints = new System.Numerics.Vector3[links.Count];
        var restFrames = new System.Numerics.Quaternion[links.Count];
        for (var link = 0; link < links.Count; link++)
        {
            restPoints[link] = BodyConvert.N(pose[link].GetColumn(3));
            restFrames[link] = BodyConvert.N(pose[link].rotation);
        }
        // The solver derives the ratio from the two root rest heights; a non-null string is the
        // reason it could not.
        var whyRatio = PoseSolver.Ratio(target.RootRest.Y, restPoints[0].Y, out var ratio);
        if (whyRatio != null)
        {
            PoseTarget.Error(label, whyRatio);
            return null;
        }
        var correction = PoseSolver.Correct(links, restPoints, restFrames, toward, target.Unframe);
        var seated = new Quaternion[links.Count];
        for (var link = 0; link < links.Count; link++)
        {
            seated[link] = BodyConvert.U(correction[link]);
        }
        // The hands carry further in a taller body: its reach relative to the source's stature.
        var scale = ratio * target.Root.lossyScale.y / Math.Max(1e-4f, body.lossyScale.y);
        // The reach list is copied into an array the copy owns.
        var carried = new PoseReach[reach.Count];
        for (var r = 0; r < carried.Length; r++)
        {
            carried[r] = reach[r];
        }
        return new PoseCopy(body, animator, target, source, seated, restPoints[0], ratio, scale, carried);
    }

    private static bool Resolve(Animator animator, Dictionary<nint, Matrix4x4> rest, BodyBone first,
        BodyBone? second, out Transform? bone, out Matrix4x4 pose)
    {
        // BodyBone is cast straight to HumanBodyBones, so its values must match that enum's
        // numbering.
        var candidate = animator.GetBoneTransform((HumanBodyBones)first);
        if (candidate != null && rest.TryGetValue(candidate.Pointer, out pose))
        {
            bone = candidate;
            return true;
        }
        if (second is { } alt)
        {
            candidate = animator.GetBoneTransform((HumanBodyBones)alt);
            if (candidate != null && rest.TryGetValue(candidate.Pointer, out pose))
            {
                bone = candidate;
                return true;
            }
        }
        bone = null;
        pose = default;
        return false;
    }

    /// <summary>Places the target's limbs toward the source's pose.</summary>
    public bool Apply()
    {
        var root = _target.Root;
        // Returning false tells TickAll to drop this copy.
        if ((_animator is not null && _animator.WasCollected) || _body == null || _body.WasCollected ||
            root == null || root.WasCollected)
        {
            return false;
        }
        // If the target root is yawed 90 degrees from the source body, every copied rotation is
        // yawed 90 degrees too.
        var turn = root.rotation * Quaternion.Inverse(_body.rotation);
        Turn = turn;
        var bones = _target.Bones;
        // The source root's position in the body's local space is fitted by the solver to the
        // target's rest and ratio, then placed in world space through the target root.
        bones[0].position = root.TransformPoint(BodyConvert.U(PoseSolver.Root(_target.RootRest,
            BodyConvert.N(_body.InverseTransformPoint(_source[0].position)), _rootRest, _ratio)));
        for (var link = 0; link < bones.Length; link++)
        {
            // World rotation is the turned source rotation times the link's correction, so the
            // correction accounts for each model's own bone axes.
            bones[link].rotation = turn * _source[link].rotation * _correction[link];
        }
        // Reach runs after all rotations are set, so it bends the final copied pose.
        for (var index = 0; index < _reach.Length; index++)
        {
            Reach(_reach[index], turn, bones);
        }
        return true;
    }

    // Two-bone reach: the end is carried to its anchor plus the source's scaled offset, turned with the body; the
    // upper and lower bones bend toward it and the end keeps its rotation.
    private void Reach(PoseReach r, Quaternion turn, Transform[] bones)
    {
        var upper = bones[r.Upper];
        var lowerBone = bones[r.Lower];
        var end = bones[r.End];
        // Turning the upper and lower bones would move the end's world rotation, so it is saved
        // and restored last.
        var spin = end.rotation;
        // Example: a source hand 0.5 m from its anchor with Scale 1.2 is placed 0.6 m from the
        // target anchor, in the turned direction.
        var point = bones[r.Anchor].position +
            turn * (_source[r.End].position - _source[r.Anchor].position) * Scale;
        // The source's own bend, turned with the body.
        var bend = turn * (_source[r.Lower].position - _source[r.Upper].position);
        var upperAt = upper.position;
        var lowerAt = lowerBone.position;
        var endAt = end.position;
        // The solver takes the upper position, goal, both bone lengths and the bend direction, and
        // returns the knee point plus the reachable end goal.
        var knee = PoseSolver.Elbow(BodyConvert.N(upperAt), BodyConvert.N(point), (lowerAt - upperAt).magnitude,
            (endAt - lowerAt).magnitude, BodyConvert.N(bend), out var endGoal);
        // Pre-multiplying a world rotation swings the upper bone so its direction to the lower
        // bone points at the knee.
        upper.rotation = Quaternion.FromToRotation(lowerAt - upperAt, BodyConvert.U(knee) - upperAt) * upper.rotation;
        // Re-read because turning the upper bone moved the lower bone; end.position below is read
        // fresh for the same reason.
        lowerAt = lowerBone.position;
        lowerBone.rotation = Quaternion.FromToRotation(end.position - lowerAt, BodyConvert.U(endGoal) - lowerAt) *
            lowerBone.rotation;
        end.rotation = spin;
    }

    /// <summary>Registers the copy to be applied every tick.</summary>
    public void Follow()
    {
        // Calling Follow again does nothing.
        if (_following)
        {
            return;
        }
        _following = true;
        Following.Add(this);
    }

    internal static void TickAll()
    {
        // Walking backward lets RemoveAt drop an entry without skipping the next one.
        for (var index = Following.Count - 1; index >= 0; index--)
        {
            var copy = Following[index];
            try
            {
                if (copy.Apply())
                {
                    continue;
                }
            }
            catch (Exception e)
            {
                // An exception is logged and the copy is removed just as if Apply had returned
                // false.
                Plugin.Logger.ErrorOnce("visual-pose-copy-failed", "ForgeVisual pose copy failed and stopped following: " + e);
            }
            copy._following = false;
            Following.RemoveAt(index);
        }
    }

    /// <summary>
    /// Only unregisters every copy; Animator culling modes are restored by Release.
    /// </summary>
    internal static void StopAll()
    {
        foreach (var copy in Following)
        {
            copy._following = false;
        }
        Following.Clear();
    }

    /// <summary>
    /// Leaves the follow list if registered and gives the Animator back its saved culling mode
    /// while it still exists.
    /// </summary>
    public void Release()
    {
        if (_following)
        {
            _following = false;
            Following.Remove(this);
        }
        if (_animator != null && !_animator.WasCollected)
        {
            _animator.cullingMode = _culling;
        }
    }
}
