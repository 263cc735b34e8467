using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using UnityEngine;
using ForgeCore;

namespace ForgeVisual;

/// <summary>The body a clip is played on.</summary>
public sealed class JointPlayer
{
    /// <summary>How many clips one body plays at once, each on its own mask.</summary>
    public const int MaxTracks = 4;
    /// <summary>
    /// This holds the bodies with at least one playing track, which TickAll poses every frame.
    /// </summary>
    static readonly List<JointPlayer> Active = new List<JointPlayer>();
    static readonly HumanBodyBones[] Humanoid =
    {
        HumanBodyBones.Hips, HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot,
        HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot,
        HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest,
        HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
        HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand,
        HumanBodyBones.Neck, HumanBodyBones.Head,
        HumanBodyBones.LeftThumbProximal, HumanBodyBones.LeftThumbIntermediate, HumanBodyBones.LeftThumbDistal,
        HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal,
        HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal,
        HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal,
        HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal,
        HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate, HumanBodyBones.RightThumbDistal,
        HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal,
        HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal,
        HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal,
        HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal,
    };
    /// <summary>A body can be refused for two reasons, and the refusal names which - a body with
    /// no animator has no humanoid at all, a body whose skeleton the canonical rig does not fit is
    /// another failure.</summary>
    internal const string NoHumanoidBody = "no-humanoid-body";
    internal const string SkeletonMismatch = "skeleton";
    /// <summary>Whether what plays on this body is reported to a recording.</summary>
    internal bool Reports;
    const float CaptureRate = 1f / 30f;

    readonly Transform[] _bone = new Transform[ClipRig.Joints];
    readonly Quaternion[] _base = new Quaternion[ClipRig.Joints];
    readonly System.Numerics.Quaternion[] _turn = new System.Numerics.Quaternion[ClipRig.Joints];   // scratch
    readonly Quaternion[] _clipWorld = new Quaternion[ClipRig.Joints];   // scratch
    readonly Track[] _tracks = { new Track(), new Track(), new Track(), new Track() };
    readonly float[] _covered = new float[ClipRig.Joints];               // scratch
    /// <summary>What each bone held before the first track to reach it, restored on every stop
    /// path once no playing track covers the bone.</summary>
    readonly Quaternion[] _heldRotation = new Quaternion[ClipRig.Joints];
    readonly Vector3[] _heldPosition = new Vector3[ClipRig.Joints];
    readonly bool[] _held = new bool[ClipRig.Joints];
    int _playing;
    int _order;                  // the next start order to hand out
    /// <summary>
    /// This is 0 between frames. PoseAll raises it while posing and resets it at the end.
    /// </summary>
    int _lastOrder;              // scratch - the pass's ascending cursor

    JointPlayer(Transform root, Quaternion[] align, Transform[] bone, Vector3 restHip, float legHeight, Func<Transform[], IkPause> ik)
    {
        _root = root;
        _restHip = restHip;
        _legHeight = legHeight;
        for (var i = 0; i < ClipRig.Joints; i++)
        {
            _bone[i] = bone[i];
            _base[i] = align[i];
        }
        // Matched counts the joints given a bone after bind checks, including fingers kept by
        // DropBrokenFingers.
        foreach (var b in bone) if (b != null) Matched++;
        // The body's own system, handed the bones being moved.
        _ik = ik(_bone);
    }

    /// <summary>The joints with a bone on this body.</summary>
    public int Matched { get; }
    /// <summary>Whether a clip plays on this body.</summary>
    public bool Playing => _playing > 0;
    /// <summary>The body's bone for a joint. Null where the skeleton has no such bone.</summary>
    public Transform Bone(int joint) => _bone[joint];
    /// <summary>The skeleton root.</summary>
    public Transform Root => _root;

    readonly Transform _root;
    readonly Vector3 _restHip;   // the rest hip position, in root space
    readonly float _legHeight;   // this body's legs, measured at bind
    readonly IkPause _ik;

    /// <summary>Reads a body's humanoid skeleton, or null - and says why it was refused.</summary>
    internal static JointPlayer Bind(Animator animator, Func<Transform[], IkPause> ik, string label, out string refusal, RigShape shape = RigShape.Body)
    {
        refusal = NoHumanoidBody;
        if (animator == null || animator.WasCollected)
        {
            Plugin.Logger.ErrorOnce("visual-joint-player-body-has-no-animator",
                "ForgeVisual joint player " + label + ": the body has no animator; no clip plays on it.");
            return null;
        }
        var root = animator.transform;
        var bone = new Transform[ClipRig.Joints];
        for (var i = 0; i < ClipRig.Joints; i++)
        {
            // The first 20 joints follow the Humanoid bone order. Past those, the fallback path is
            // the canonical joint name with its first letter capitalised.
            var path = i < ClipRig.BodyCount ? Humanoid[i].ToString()
                              : char.ToUpperInvariant(ClipRig.Names[i][0]) + ClipRig.Names[i].Substring(1);
            // Humanoid where it has the bone, the rig's own hierarchy where it does not
            bone[i] = animator.GetBoneTransform(Humanoid[i]) ?? Models.Find(root, path);
        }
        return Bind(root, bone, ik, label, shape, out refusal);
    }

    /// <summary>A body by its bones' hierarchy paths - a non-humanoid rig. An unresolvable path
    /// fails the whole map rather than leaving joints uncovered.</summary>
    internal static JointPlayer Bind(Transform root, RigMap map, Func<Transform[], IkPause> ik, string label)
    {
        var bone = new Transform[ClipRig.Joints];
        var missing = "";
        for (var i = 0; i < ClipRig.Joints; i++)
        {
            var path = map.PathOf(i);
            if (path == null) continue;
            bone[i] = root.Find(path) ?? Models.Find(root, path);
            if (bone[i] == null) missing += (missing.Length > 0 ? ", " : "") + ClipRig.Names[i] + " (" + path + ")";
        }
        if (missing.Length > 0)
        {
            Plugin.Logger.ErrorOnce("visual-joint-player-map-names-bones-body",
                "ForgeVisual joint player " + label + ": the map names bones the body does not have: " + missing + "; no clip plays on it.");
            return null;
        }
        return Bind(root, bone, ik, label, RigShape.Body, out _);
    }

    static JointPlayer Bind(Transform root, Transform[] bone, Func<Transform[], IkPause> ik, string label, RigShape shape, out string refusal)
    {
        // The refusal stays at no-humanoid-body until the bone checks pass. It switches to
        // skeleton only once the fit checks begin, and becomes null on success.
        refusal = NoHumanoidBody;
        // Which joints this body must cover, by shape.
        var required = RigMap.Required(shape);
        var missing = "";
        foreach (var i in required) if (bone[i] == null) missing += (missing.Length > 0 ? ", " : "") + ClipRig.Names[i];
        if (missing.Length > 0)
        {
            // A body that needs a joint it does not have is refused whole rather than played with
            // the bone missing.
            Plugin.Logger.ErrorOnce("visual-joint-player-body-lacks-bones",
                "ForgeVisual joint player " + label + ": the body lacks the bones " + missing + "; no clip plays on it."); return null;
        }
        var rest = BodyConvert.BindRest(root, root);
        missing = "";
        var mapped = new bool[ClipRig.Joints];
        var restPosition = new System.Numerics.Vector3[ClipRig.Joints];
        var restRot = new System.Numerics.Quaternion[ClipRig.Joints];
        for (var i = 0; i < ClipRig.Joints; i++)
        {
            if (bone[i] == null) continue;
            // The rest pose comes from the skinned meshes' bind data. A bone that no mesh skins is
            // dropped, and the body is refused only where that joint is required.
            if (!rest.TryGetValue(bone[i].Pointer, out var m))
            {
                // No mesh skins the joint, so its rest pose is unknown.
                bone[i] = null;
                if (Array.IndexOf(required, i) >= 0) missing += (missing.Length > 0 ? ", " : "") + ClipRig.Names[i];
                continue;
            }
            mapped[i] = true;
            restPosition[i] = BodyConvert.N(m.GetColumn(3));
            restRot[i] = BodyConvert.N(m.rotation);
        }
        if (missing.Length > 0)
        {
            Plugin.Logger.ErrorOnce("visual-joint-player-bones-are-no-skinned",
                "ForgeVisual joint player " + label + ": the bones " + missing + " are in no skinned mesh, so their rest pose is unknown; no clip plays on it.");
            return null;
        }
        // The hip rest position is read before any turn-around, so it stays in the root frame that
        // Capture and Pose measure against.
        var restHip = BodyConvert.U(restPosition[0]);

        // A skeleton authored to face away from the clip frame is turned around for the fit.
        if (RigMap.FacesBackwards(mapped, restPosition))
        {
            RigMap.TurnAround(mapped, restPosition, restRot);
        }

        // Each joint's bone must be its own, and under its parent's bone - checked, not assumed.
        var warn = "";
        for (var i = 0; i < ClipRig.Joints; i++)
        {
            if (bone[i] == null) continue;
            for (var j = i + 1; j < ClipRig.Joints; j++)
                if (bone[j] != null && bone[j].Pointer == bone[i].Pointer) warn += " The joints " + ClipRig.Names[i] + " and " + ClipRig.Names[j] + " are one bone.";
            var p = ClipRig.Parent[i] >= 0 ? bone[ClipRig.Parent[i]] : null;
            if (p != null && !bone[i].IsChildOf(p)) warn += " " + ClipRig.Names[i] + " is not under " + ClipRig.Names[ClipRig.Parent[i]] + ".";
        }
        warn += RigMap.Check(mapped, restPosition, shape);
        refusal = SkeletonMismatch;
        if (warn.Length > 0)
        {
            Plugin.Logger.ErrorOnce("visual-joint-player-skeleton-does-not-fit",
                "ForgeVisual joint player " + label + ": the skeleton does not fit the canonical rig:" + warn + " No clip plays on it.");
            return null;
        }
        RigMap.DropBrokenFingers(mapped, bone);

        // The retarget.
        var restIn = JointRetarget.Aligned(mapped, restPosition, restRot);
        var target = new Quaternion[ClipRig.Joints];
        for (var i = 0; i < ClipRig.Joints; i++) target[i] = BodyConvert.U(restIn[i]);
        // The legs, measured - the hip height above the feet
        var floor = 0f;
        var contacts = 0;
        // Joints 3 and 6 are the feet. Their average height is the floor that the leg height is
        // measured from.
        foreach (var c in new[] { 3, 6 }) if (mapped[c]) { floor += restPosition[c].Y; contacts++; }
        var legHeight = contacts > 0 ? restHip.y - floor / contacts : 0f;
        // The negated comparison also refuses a NaN height.
        if (shape == RigShape.Body && !(legHeight > 0.1f))
        {
            Plugin.Logger.ErrorOnce("visual-joint-player-bodys-legs-have",
                "ForgeVisual joint player " + label + ": the body's legs have no height; no clip plays on it.");
            return null;
        }
        refusal = null;
        return new JointPlayer(root, target, bone, restHip, legHeight, ik);
    }

    /// <summary>Plays a clip on the masked joints from this frame.</summary>
    /// <remarks>A playback starts on a track the body is not playing: where every track is in
    /// use a fifth Play throws - the player never evicts.</remarks>
    /// <returns>A token for cross-fades and stops.</returns>
    /// <exception cref="ArgumentNullException">The clip is null.</exception>
    /// <exception cref="InvalidOperationException">Every track is playing.</exception>
    /// <exception cref="ArgumentException">The mask covers none of this body's bones.</exception>
    public JointTrack Play(JointClip clip, in JointPlayback playback)
    {
        if (clip == null) throw new ArgumentNullException(nameof(clip));
        var slot = Array.FindIndex(_tracks, t => t.Clip == null);
        if (slot < 0) throw new InvalidOperationException(
            "A body plays at most " + MaxTracks + " clips at once; stop one first.");
        var track = _tracks[slot];
        (playback.Mask ?? JointMask.FullBody).Resolve(track.Mask, UnderPath);
        var any = false;
        for (var i = 0; i < ClipRig.Joints; i++)
        {
            if (_bone[i] == null || i >= clip.Joints) track.Mask[i] = 0f;
            any |= track.Mask[i] > 0f;
        }
        if (!any) throw new ArgumentException("The mask covers none of this body's bones.", nameof(playback));
        // Hold capture is per bone, before the first track touches it. First hold wins: a second
        // clip masking the same bone does not overwrite what the first held.
        for (var i = 0; i < ClipRig.Joints; i++) if (track.Mask[i] > 0f && !_held[i])
        {
            _heldRotation[i] = _bone[i].localRotation;
            _heldPosition[i] = _bone[i].localPosition;
            _held[i] = true;
        }
        track.Clip = clip;
        track.Start = Time.time - playback.Start;
        track.Loop = playback.Loop;
        track.Weight = playback.Weight;
        track.Began = Time.time;
        track.FadeIn = playback.FadeIn;
        track.FadeOut = playback.FadeOut;
        track.Ending = float.PositiveInfinity;
        // The generation bump makes any older JointTrack for this slot stale, so Live rejects it.
        track.Generation++;
        track.Order = ++_order;
        track.Shown = false;
        track.Fading = false;
        // The body enters the ticked list only on its first playing track and leaves it in
        // StopSlot when the last one stops. Because of that, Active never holds the body twice.
        if (_playing++ == 0) Active.Add(this);
        HoldIk();
        ReportStart(slot, track);
        return new JointTrack(this, slot, track.Generation);
    }

    void ReportStart(int slot, Track track)
    {
        if (!Reports || !Recording.Watched || track.Clip.Name.Length == 0) return;
        var anchor = Recording.Anchor(_root);
        if (anchor.Kind == AnchorKind.None) return;
        track.Shown = true;
        var shown = new ShownPose(ShownPoseKind.Play, anchor, slot, RecordingNames.Of(track.Clip.Name),
            Time.time - track.Start, track.Loop, track.Weight, track.FadeIn, track.FadeOut, track.Mask);
        Recording.Pose(ref shown);
    }

    void ReportStop(int slot, float fade)
    {
        var track = _tracks[slot];
        if (!track.Shown || !Recording.Watched) return;
        // A fade keeps Shown, so the final removal in StopSlot reports a second, immediate stop.
        if (fade <= 0f) track.Shown = false;
        var shown = new ShownPose(ShownPoseKind.Stop, Recording.Anchor(_root), slot, 0, 0f, false, 0f, 0f, fade, null);
        Recording.Pose(ref shown);
    }

    /// <summary>Fades out one track while playing another in its place. Where every track is
    /// still playing, the one started earliest is stopped to make room.</summary>
    public JointTrack CrossFade(in JointTrack from, JointClip clip, in JointPlayback playback, float fade)
    {
        from.Stop(fade);
        // from.Stop has already freed a slot unless from was stale. Only then is the
        // earliest-started track stopped, so Play below cannot throw for lack of room.
        if (_playing == MaxTracks)
        {
            var oldest = 0;
            for (var j = 1; j < MaxTracks; j++)
                if (_tracks[j].Order < _tracks[oldest].Order) oldest = j;
            StopSlot(oldest);
        }
        return Play(clip, in playback);
    }

    /// <summary>A game animation sampled on this body's humanoid skeleton, as a joint clip,
    /// cached per avatar, controller and name. Sampling moves the body, so its pose is restored
    /// afterwards. Null, with the reason, for a clip that is missing or not human.</summary>
    public JointClip CaptureGameClip(string name, Animator animator, Animator source, out string refusal)
    {
        refusal = null;
        if (animator.avatar == null || !animator.avatar.isHuman) { refusal = "not-human"; return null; }
        var controller = source != null ? source.runtimeAnimatorController : null;
        var key = (animator.avatar.name, controller != null ? controller.name : "", name);
        // The cache key uses avatar, controller and name. The same clip name under another
        // controller is sampled again rather than shared.
        if (Captured.TryGetValue(key, out var cached)) return cached;
        var clip = FindGameClip(name, controller);
        if (clip == null) { refusal = "no-such-clip"; return null; }
        if (!clip.humanMotion) { refusal = "not-human"; return null; }
        var built = Capture(clip, animator.gameObject, CaptureRate);
        // Prefixed, so a game clip never takes the name of a joint library's clip.
        built.Name = "game/" + name;
        return Captured[key] = built;
    }

    /// <summary>The named clip from the controller, or from any loaded clip by that name -
    /// preferring a human one - with the first non-human find kept as the fallback.</summary>
    public static AnimationClip FindGameClip(string name, RuntimeAnimatorController controller)
    {
        if (controller != null)
            foreach (var c in controller.animationClips) if (c.name == name) return c;
        AnimationClip fallback = null;
        foreach (var o in Resources.FindObjectsOfTypeAll(Il2CppType.Of<AnimationClip>()))
        {
            if (o.name != name) continue;
            var clip = o.TryCast<AnimationClip>();
            if (clip is null) continue;
            if (clip.humanMotion) return clip;
            fallback ??= clip;
        }
        return fallback;
    }

    /// <summary>Samples <paramref name="clip"/> on the body frame by frame, recording each body
    /// joint's turn off its rest and the hips' lift, and restores the body afterwards.</summary>
    JointClip Capture(AnimationClip clip, GameObject animated, float rate)
    {
        // The frame count is at least 2 and includes both ends. For example, a 1 s clip at 1/30 s
        // gives 31 frames, and the last sample is clamped to the clip length.
        var frames = Math.Max(2, Mathf.CeilToInt(clip.length / rate) + 1);
        var joints = ClipRig.BodyCount;
        var lr = new Quaternion[ClipRig.Joints];
        var lp = new Vector3[ClipRig.Joints];
        for (var i = 0; i < ClipRig.Joints; i++)
            if (_bone[i] is { } b) { lr[i] = b.localRotation; lp[i] = b.localPosition; }
        var rp = _root.localPosition;
        var rr = _root.localRotation;
        var turns = new System.Numerics.Quaternion[frames * joints];
        var offsets = new System.Numerics.Vector3[frames];
        for (var f = 0; f < frames; f++)
        {
            clip.SampleAnimation(animated, Math.Min(f * rate, clip.length));
            var inv = Quaternion.Inverse(_root.rotation);
            for (var i = 0; i < joints; i++)
            {
                var bone = _bone[i];
                Quaternion turn;
                // The bone's world rotation, taken into root space and with the bind alignment
                // removed, gives the turn a clip stores. Pose rebuilds the world rotation as root
                // * turn * _base.
                if (bone is not null) turn = inv * bone.rotation * Quaternion.Inverse(_base[i]);
                else if (ClipRig.Parent[i] >= 0)
                {
                    // a joint without a bone turns with its parent
                    var parent = turns[f * joints + ClipRig.Parent[i]];
                    turn = new Quaternion(parent.X, parent.Y, parent.Z, parent.W);
                }
                else turn = Quaternion.identity;
                turns[f * joints + i] = new System.Numerics.Quaternion(turn.x, turn.y, turn.z, turn.w);
            }
            // the hips' lift off rest, scaled to the canonical rig's legs
            var lift = (_root.InverseTransformPoint(_bone[0].position) - _restHip).y * (ClipRig.LegHeight / _legHeight);
            offsets[f] = new System.Numerics.Vector3(0f, lift, 0f);
        }
        // SampleAnimation moved the real bones and the root, so the pose read before sampling is
        // put back. Otherwise the body would keep the clip's last frame.
        for (var i = 0; i < ClipRig.Joints; i++)
            if (_bone[i] is { } b) { b.localRotation = lr[i]; b.localPosition = lp[i]; }
        _root.localPosition = rp;
        _root.localRotation = rr;
        return JointClip.FromTurns(rate, joints, turns, offsets);
    }

    /// <summary>Stops every track at once.</summary>
    public void Stop()
    {
        for (var i = 0; i < MaxTracks; i++) if (_tracks[i].Clip != null) StopSlot(i);
    }

    /// <summary>Fades out every playing track instead of stopping at once: each reaches 0 after
    /// <paramref name="seconds"/>, still advancing along its own timeline.</summary>
    public void Stop(float seconds)
    {
        for (var i = 0; i < MaxTracks; i++) if (_tracks[i].Clip != null) FadeSlot(i, seconds);
    }

    internal void FadeSlot(int slot, float seconds)
    {
        // A zero or negative fade takes the immediate path, so holds are released and the IK cover
        // is recomputed.
        if (seconds <= 0f) { StopSlot(slot); return; }  // full removal through the hold release - see StopSlot
        var track = _tracks[slot];
        track.FadeOut = seconds;
        track.Fading = true;
        // Min keeps an earlier end: re-fading a track can shorten its fade, but never extend it.
        track.Ending = Math.Min(track.Ending, Time.time + seconds);
        ReportStop(slot, seconds);
    }

    /// <summary>Re-times a playing track to read <paramref name="elapsed"/> seconds into its clip
    /// this frame; a track already fading out keeps its end.</summary>
    internal void SeekSlot(int slot, float elapsed)
    {
        var track = _tracks[slot];
        track.Start = Time.time - elapsed;
        // A fading track keeps its Ending so the fade still finishes on time. Otherwise the end is
        // cleared and worked out again on the next pose from the new Start.
        if (!track.Fading) track.Ending = float.PositiveInfinity;
    }

    internal bool Live(int slot, int generation) => _tracks[slot].Clip != null && _tracks[slot].Generation == generation;

    /// <summary>The track's start on the clock the tracks are timed by.</summary>
    internal float StartOf(int slot) => _tracks[slot].Start;

    internal void StopSlot(int slot)
    {
        if (_tracks[slot].Clip == null) return;
        ReportStop(slot, 0f);
        _tracks[slot].Clip = null;
        // When the last track stops, the IK is released and the cover is cleared by hand. The
        // restore loop below then sees every held bone as uncovered and restores them all.
        if (--_playing == 0)
        {
            Active.Remove(this);
            _ik.Release();   // the cover is 0 once nothing plays
            Array.Clear(_covered);
        }
        else HoldIk();
        // Release what no playing track still covers; a bone may already be gone, so every
        // write is presence-checked.
        for (var i = 0; i < ClipRig.Joints; i++) if (_held[i] && _covered[i] <= 0f)
        {
            _held[i] = false;
            var bone = _bone[i];
            if (bone == null || bone.WasCollected) continue;
            bone.localRotation = _heldRotation[i];
            bone.localPosition = _heldPosition[i];
        }
    }

    bool UnderPath(int joint, string path, bool subtree)
    {
        var bone = _bone[joint];
        var anchor = _root.Find(path);
        return bone != null && anchor != null && (bone.Pointer == anchor.Pointer || (subtree && bone.IsChildOf(anchor)));
    }

    // the body's own system is handed the strongest mask over each joint
    void HoldIk()
    {
        Array.Clear(_covered);
        foreach (var track in _tracks) if (track.Clip != null)
            for (var i = 0; i < ClipRig.Joints; i++) _covered[i] = Mathf.Max(_covered[i], track.Mask[i]);
        _ik.Hold(_covered);
    }

    internal static void TickAll()
    {
        var now = Time.time;
        // The list is walked backwards, because the removal here and StopSlot inside PoseAll can
        // both remove entries.
        for (var i = Active.Count - 1; i >= 0; i--)
        {
            var player = Active[i];
            // the body is gone - drop it without touching its transforms
            if (player._root == null || player._root.WasCollected)
            {
                Active.RemoveAt(i);
                foreach (var track in player._tracks) track.Clip = null;   // released with the body - nothing to restore
                player._playing = 0;
                continue;
            }
            player.PoseAll(now);
        }
    }

    internal static void StopAll()
    {
        // This is backwards as well, since Stop removes the body from Active once its last track
        // stops.
        for (var i = Active.Count - 1; i >= 0; i--) Active[i].Stop();
    }

    // several tracks can share a bone, so they are posed in ascending start order, each in the
    // space left by the ones posed before it
    void PoseAll(float now)
    {
        var posed = 0;
        // Tracks are posed in ascending start order: each pass of the loop picks the playing track
        // with the lowest Order above _lastOrder. StopSlot inside the loop lowers _playing, so the
        // loop bound shrinks along with it. The cursor moves past the stopped track, so it is
        // never picked twice in one frame.
        while (posed < _playing)
        {
            Track first = null; var fi = -1;
            for (var i = 0; i < MaxTracks; i++)
            {
                var s = _tracks[i];
                // the lowest start order still above the cursor
                if (s.Clip != null && s.Order > _lastOrder && (first == null || s.Order < first.Order)) { first = s; fi = i; }
            }
            if (first == null) break;
            _lastOrder = first.Order;
            var time = now - first.Start;
            // A non-looping track's end is fixed on its first posed frame, when the clip remaining
            // after its start is added to Began. For example, with a 3 s clip started at Began 10
            // and Start 9, the end is 10 + (3 - 1) = 12. A looping track keeps an infinite end
            // until it is faded.
            if (!first.Loop && float.IsPositiveInfinity(first.Ending))
                first.Ending = first.Began + (first.Clip.Duration - (first.Began - first.Start));
            if (now >= first.Ending) { StopSlot(fi); continue; }
            var envelope = first.FadeIn > 0f ? Mathf.Clamp01((now - first.Began) / first.FadeIn) : 1f;
            // The fade-out is measured back from Ending. A track fading over 0.5 s with 0.2 s left
            // carries 0.4 of its weight, and the lower of this and the fade-in envelope wins.
            if (first.FadeOut > 0f) envelope = MathF.Min(envelope, Mathf.Clamp01((first.Ending - now) / first.FadeOut));
            Pose(first, time, envelope);
            posed++;
        }
        // The cursor is reset after the frame, so the next PoseAll starts again from the earliest
        // track. Order starts at 1, so 0 lies below every track.
        _lastOrder = 0;
    }

    void Pose(Track track, float time, float envelope)
    {
        track.Clip.Evaluate(time, track.Loop, _turn, out var shift);
        var world = _root.rotation;
        var joints = track.Clip.Joints;
        for (var i = 0; i < joints; i++)
        {
            var n = _turn[i];
            _clipWorld[i] = world * new Quaternion(n.X, n.Y, n.Z, n.W) * _base[i];
        }
        // Without the hips in the mask, each joint is posed relative to its nearest present
        // ancestor's actual rotation rather than in the body's frame.
        var full = track.Mask[0] > 0f;
        for (var i = 0; i < joints; i++)
        {
            var weight = track.Mask[i] * track.Weight * envelope;
            var bone = _bone[i];
            if (weight <= 0f || bone == null || bone.WasCollected) continue;
            Quaternion q;
            if (full) q = _clipWorld[i];
            else
            {
                var p = ClipRig.Parent[i];
                while (p >= 0 && _bone[p] == null) p = ClipRig.Parent[p];
                if (p < 0) continue;
                // The clip's turn from parent to child is carried over onto the parent bone's
                // actual world rotation. A track that masks only an arm therefore follows wherever
                // the body already has the shoulder. A joint with no present ancestor is skipped.
                q = _bone[p].rotation * Quaternion.Inverse(_clipWorld[p]) * _clipWorld[i];
            }
            // A track covering the bone fully overwrites it, and a partial one blends from
            // whatever earlier tracks or the game left. This is why the order of posing matters.
            bone.rotation = weight >= 1f ? q : Quaternion.Slerp(bone.rotation, q, weight);
            // the hips also carry the clip's shift, scaled to this body's legs
            if (i == 0)
            {
                // The clip's hip shift is in canonical leg units, so it is scaled by this body's
                // leg height. Legs twice the canonical height lift the hips twice as far.
                var pos = _restHip + new Vector3(shift.X, shift.Y, shift.Z) * (_legHeight / ClipRig.LegHeight);
                var target = _root.TransformPoint(pos);
                bone.position = weight >= 1f ? target : Vector3.Lerp(bone.position, target, weight);
            }
        }
    }

    /// <summary>
    /// The cache is shared across bodies; a clip captured on one body is reused for any body with
    /// the same avatar name.
    /// </summary>
    static readonly Dictionary<(string, string, string), JointClip> Captured = new();

    sealed class Track
    {
        internal JointClip Clip;
        internal float Start;
        internal float Weight;
        internal float Began;
        internal float FadeIn;
        internal float FadeOut;
        internal float Ending;
        internal bool Loop;
        internal bool Shown;
        internal bool Fading;
        internal int Generation;
        internal int Order;
        internal readonly float[] Mask = new float[ClipRig.Joints];
    }
}
