using System;
using System.Linq;
using Enemies;
using Example;
using Player;
using RootMotion.FinalIK;
using UnityEngine;
using Xunit;
using N = System.Numerics;
using O = UnityEngine.Object;

namespace ForgeVisual.Tests;

// Joint clips on bodies: the test is the caller mod and drives the local player's body,
// an enemy's, an animator's and a transform tree's.
public class BodiesTests
{
    static Example.Game Game => Started.Game;

    // The local player's bodies, as the example makes them.
    internal static PlayerAgent Agent => Game.Player;
    internal static Humanoid Third => Game.ThirdPersonBody;
    internal static Humanoid First => Game.FirstPersonBody;
    internal static LimbIK LeftArmIk => Third.Root.GetComponent<LimbIK>();

    // A clip in the caller's JSON (clip axes): joint j in frame f turned by turn(f, j) off its rest
    // turn, the hip at hip(f), standing by default.
    internal static string ClipJson(float rate, int frames, Func<int, int, N.Quaternion> turn, Func<int, N.Vector3> hip = null)
    {
        static string Rot(N.Quaternion q) => $"\"rot\":{{\"x\":{q.X:R},\"y\":{q.Y:R},\"z\":{q.Z:R},\"w\":{q.W:R}}}";
        string Frame(int f)
        {
            var h = hip?.Invoke(f) ?? Standing;
            return "{\"joints\":{" + string.Join(",", Enumerable.Range(0, ClipRig.BodyCount).Select(j => $"\"{ClipRig.Names[j]}\":{{"
                + Rot(turn(f, j) * ClipRig.Pose[j]) + (j == 0 ? $",\"pos\":{{\"x\":{h.X:R},\"y\":{h.Y:R},\"z\":{h.Z:R}}}" : "") + "}")) + "}}";
        }
        return $"{{\"rate\":{rate:R},\"frames\":[{string.Join(",", Enumerable.Range(0, frames).Select(Frame))}]}}";
    }

    internal static JointClip Turning(int joint, Func<int, float> yaw, int frames = 2, float rate = 0.5f, Func<int, N.Vector3> hip = null) =>
        JointClip.Parse(ClipJson(rate, frames, (f, j) => j == joint ? Yaw(yaw(f)) : N.Quaternion.Identity, hip));

    internal static N.Quaternion Yaw(float degrees) => N.Quaternion.CreateFromAxisAngle(N.Vector3.UnitY, degrees * MathF.PI / 180f);

    internal static readonly N.Vector3 Standing = new(0f, ClipRig.HipHeight, 0f);

    internal static void Same(Quaternion expected, Quaternion actual) => Assert.InRange(Quaternion.Angle(expected, actual), 0f, 0.5f);

    internal static void Near(Vector3 expected, Vector3 actual) => Assert.InRange((expected - actual).magnitude, 0f, 1e-3f);

    // The game's turn for a clip turn: mirrored across the body's YZ plane.
    internal static Quaternion Game_(N.Quaternion clip) => new(clip.X, -clip.Y, -clip.Z, clip.W);

    // A clip parsed from the caller's JSON plays on the local player's body in LateUpdate: the
    // body turns as the clip does (mirrored onto the game's axes), the hips take its lift, the game's
    // IK over the covered joints pauses; Stop puts bones and IK back.
    [Fact]
    public void AParsedClipPlaysOnThePlayersBodyAndStopPutsItBack()
    {
        var clip = JointClip.Parse(ClipJson(0.5f, 2, (_, j) => j == 0 ? Yaw(90) : N.Quaternion.Identity, _ => Standing + N.Vector3.UnitY * 0.1f), "Caller.Turn");
        Assert.Same(clip, JointClip.Find("Caller.Turn"));
        var joints = Models.BindJoints(Agent);
        Assert.Equal(20, joints.Matched);
        var hip = Third[0];
        var (restHip, restHead) = (hip.position, Third[19].rotation);

        var track = joints.Play(clip, new JointPlayback(0f, loop: true));
        Game.Frame();
        Assert.True(track.Playing && joints.Playing);
        var turn = Game_(Yaw(90));
        Same(turn, hip.rotation);
        Same(turn, Third[19].rotation);
        Near(restHip + new Vector3(0, 0.1f, 0), hip.position);
        Assert.False(LeftArmIk.enabled || Agent.SyncIK.enabled);

        track.Stop();
        Assert.False(track.Playing || joints.Playing);
        Same(Quaternion.identity, hip.rotation);
        Same(restHead, Third[19].rotation);
        Near(restHip, hip.position);
        Assert.True(LeftArmIk.enabled && Agent.SyncIK.enabled);
    }

    static string Good => ClipJson(0.5f, 2, (_, _) => N.Quaternion.Identity);

    // A clip needs a positive rate, two frames, every body joint in each, all finger joints or none; a
    // refused one leaves the clip under its name (case-sensitive) in place.
    [Theory]
    [InlineData("\"rate\":0.5", "\"rate\":0")]
    [InlineData("\"rate\":0.5", "\"rate\":\"fast\"")]
    [InlineData("\"head\":", "\"hed\":")]
    [InlineData("{\"joints\":{", "{\"joints\":{\"leftThumb1\":{},")]
    [InlineData("},{\"joints\"", "}],\"x\":[{\"joints\"")]
    public void ParseRefusesAClipThatDoesNotFillItself(string from, string to)
    {
        var kept = JointClip.Parse(Good, "Caller.Kept");
        var bad = Good.Replace(from, to);
        Assert.Throws<FormatException>(() => JointClip.Parse(bad, "Caller.Kept"));
        Assert.Same(kept, JointClip.Find("Caller.Kept"));
        Assert.Null(JointClip.Find("caller.kept"));
        Assert.Throws<ArgumentException>(() => JointClip.Parse(Good, ""));
    }

    // Evaluate gives back the poses FromTurns recorded, wrapping a looping clip (negative times from
    // the end), holding one that does not loop at its ends, interpolating between frames.
    [Fact]
    public void FromTurnsAndEvaluateGiveTheSampledPosesBack()
    {
        var turns = Enumerable.Range(0, 60).Select(i => N.Quaternion.CreateFromYawPitchRoll(0.1f * (i / 20), 0.05f * (i % 20), 0.01f * i)).ToArray();
        var hips = Enumerable.Range(0, 3).Select(f => new N.Vector3(0.1f, 0.05f, -0.2f) * f).ToArray();
        var clip = JointClip.FromTurns(0.25f, 20, turns, hips);
        var out_ = new N.Quaternion[ClipRig.Count];
        foreach (var (time, loop, frame) in new[] { (0.25f, false, 1), (0.75f, true, 1), (-0.25f, true, 1), (9f, false, 2), (0.125f, false, -1) })
        {
            clip.Evaluate(time, loop, out_, out var hip);
            Assert.InRange(N.Vector3.Distance(frame < 0 ? (hips[0] + hips[1]) / 2 : hips[frame], hip), 0f, 1e-4f);
            for (int j = 0; j < 20 && frame >= 0; j++) Assert.InRange(MathF.Abs(N.Quaternion.Dot(turns[frame * 20 + j], out_[j])), 0.99999f, 1.00001f);
        }
        Assert.Throws<ArgumentException>(() => clip.Evaluate(0f, false, new N.Quaternion[20], out _));
        Assert.Throws<ArgumentException>(() => JointClip.FromTurns(float.NaN, 20, turns, hips));
        Assert.Throws<ArgumentException>(() => JointClip.FromTurns(0.25f, 20, turns, new N.Vector3[2]));
    }

    // SeatOnFloor lowers a hovering clip as a whole and raises each pose dipping through the floor by
    // what it needs, reporting the lowering or the negated largest raise.
    [Theory]
    [InlineData(0.3f, 0.5f, 0.3f, 0f, 0.2f)]
    [InlineData(0f, -0.2f, -0.2f, 0f, 0f)]
    [InlineData(0.05f, 0f, 0f, 0.05f, 0f)]
    public void SeatOnFloorSetsTheClipOnTheFloor(float lift0, float lift1, float reported, float seated0, float seated1)
    {
        var lifts = new[] { lift0, lift1 };
        var clip = JointClip.Parse(ClipJson(0.5f, 2, (_, _) => N.Quaternion.Identity, f => Standing + new N.Vector3(0, lifts[f], 0)));
        Assert.Equal(reported, clip.SeatOnFloor(), 3);
        var turns = new N.Quaternion[ClipRig.Count];
        clip.Evaluate(0f, false, turns, out var hip0);
        clip.Evaluate(clip.Duration, false, turns, out var hip1);
        Assert.Equal(seated0, hip0.Y, 3);
        Assert.Equal(seated1, hip1.Y, 3);
    }

    // A track's start is where in the clip it begins, however long the game has run; a clip that does
    // not loop ends after its duration and the body is put back.
    [Fact]
    public void AClipThatDoesNotLoopPlaysFromItsStartAndEndsAfterItsDuration()
    {
        var body = new Humanoid("EndingBody", null);
        var joints = Models.BindJoints(body.Animator, "Caller.Ending", out _);
        var clip = Turning(0, f => 90 * f, rate: 1f);
        for (int i = 0; i < 4; i++) Game.Frame(0.5f);
        var track = joints.Play(clip, new JointPlayback(0.5f));
        Game.Frame(0.25f);
        Assert.Equal(0.75f, track.Elapsed, 3);
        Same(Game_(Yaw(67.5f)), body[0].rotation);
        Assert.True(track.Seek(0.25f));
        Game.Frame(0f);
        Same(Game_(Yaw(22.5f)), body[0].rotation);
        Game.Frame(0.8f);
        Assert.False(track.Playing || track.Seek(0f));
        Same(Quaternion.identity, body[0].rotation);
        O.Destroy(body.Root);
    }

    // Weight and fades scale how far a track turns what it covers; a fade-out ends the track.
    [Theory]
    [InlineData(1f, 0f, 0f, 90f)]
    [InlineData(0.5f, 0f, 0f, 45f)]
    [InlineData(1f, 1f, 0f, 22.5f)]
    [InlineData(1f, 0f, 0.5f, 45f)]
    public void WeightAndFadesBlendTheTrack(float weight, float fadeIn, float fadeOut, float degrees)
    {
        var body = new Humanoid("BlendBody", null);
        var joints = Models.BindJoints(body.Animator, "Caller.Blend", out _);
        var track = joints.Play(Turning(0, _ => 90), new JointPlayback(0f, true, null, weight, fadeIn));
        if (fadeOut > 0) track.Stop(fadeOut);
        Game.Frame(0.25f);
        Same(Game_(Yaw(degrees)), body[0].rotation);
        Game.Frame(1f);
        Assert.Equal(fadeOut > 0, !track.Playing);
        joints.Stop();
        Same(Quaternion.identity, body[0].rotation);
        O.Destroy(body.Root);
    }

    // Four tracks play at once, posed in start order, each over what the earlier left; a fifth Play
    // throws, CrossFade makes room by stopping the earliest; a replaced run's handle stops nothing.
    [Fact]
    public void FourTracksLayerInStartOrderAndCrossFadeMakesRoom()
    {
        var body = new Humanoid("LayerBody", null);
        var joints = Models.BindJoints(body.Animator, "Caller.Layers", out _);
        var full = joints.Play(Turning(0, _ => 90), new JointPlayback(0f, true));
        var hipOnly = new JointMask().AddJoints(new[] { 0 }, 1f);
        var half = joints.Play(Turning(0, _ => 0), new JointPlayback(0f, true, hipOnly, 0.5f));
        Game.Frame();
        Same(Game_(Yaw(45)), body[0].rotation);

        var third = joints.Play(Turning(0, _ => 0), new JointPlayback(0f, true, hipOnly, 0f));
        var fourth = joints.Play(Turning(0, _ => 0), new JointPlayback(0f, true, hipOnly, 0f));
        Assert.Throws<InvalidOperationException>(() => joints.Play(Turning(0, _ => 0), new JointPlayback(0f)));
        var next = joints.CrossFade(default, Turning(0, _ => 0), new JointPlayback(0f, true, hipOnly), 0.5f);
        Assert.False(full.Playing);
        Assert.True(half.Playing && third.Playing && fourth.Playing && next.Playing);
        Game.Frame();
        Same(Quaternion.identity, body[0].rotation);

        half.Stop();
        var again = joints.Play(Turning(0, _ => 30), new JointPlayback(0f, true, hipOnly));
        half.Stop();
        Assert.True(again.Playing);
        joints.Stop();
        Assert.False(joints.Playing || again.Playing);
        O.Destroy(body.Root);
    }

    // A mask gives a part's joints its weight (the highest where entries overlap); the upper body
    // blends the spine in from half; a path names a bone, with or without what is under it; a mask
    // over none of the body's bones is refused.
    [Fact]
    public void MasksWeightTheJointsTheyName()
    {
        var weights = new float[ClipRig.Count];
        JointMask.UpperBody.Add(BodyPart.LeftHand, 0.2f).Resolve(weights, (_, _, _) => false);
        Assert.Equal(new[] { 0f, 0f, 0.5f, 0.8f, 1f, 1f, 1f, 1f }, new[] { 0, 3, 7, 8, 9, 13, 19, 25 }.Select(j => weights[j]));

        var body = new Humanoid("MaskBody", null);
        var joints = Models.BindJoints(body.Animator, "Caller.Masks", out _);
        var clip = JointClip.Parse(ClipJson(0.5f, 2, (_, j) => j == 7 || j == 11 ? Yaw(60) : N.Quaternion.Identity));
        var turns = new N.Quaternion[ClipRig.Count];
        clip.Evaluate(0f, false, turns, out _);
        foreach (var subtree in new[] { true, false })
        {
            joints.Play(clip, new JointPlayback(0f, true, new JointMask().AddPath("hip/spine0", subtree)));
            Game.Frame();
            Same(Game_(Yaw(60)), body[7].rotation);
            Same(subtree ? new Quaternion(turns[11].X, turns[11].Y, turns[11].Z, turns[11].W) : body[7].rotation, body[11].rotation);
            Same(Quaternion.identity, body[0].rotation);
            joints.Stop();
        }
        joints.Play(clip, new JointPlayback(0f, true, JointMask.UpperBody));
        Game.Frame();
        Same(Game_(Yaw(30)), body[7].rotation);
        Same(Quaternion.identity, body[1].rotation);
        joints.Stop();
        Assert.Throws<ArgumentException>(() => joints.Play(clip, new JointPlayback(0f, false, new JointMask().Add(BodyPart.LeftFingers))));
        O.Destroy(body.Root);
    }

    // The game's IK pauses over what the tracks cover: an arm's LimbIK and soft-IK weight for that arm,
    // aim and look for the head, the soft-IK layer only with the hips; each back once uncovered.
    [Fact]
    public void TheGamesIkIsPausedOverTheCoveredJointsOnly()
    {
        var sync = Agent.SyncIK;
        var joints = Models.BindJoints(Agent);
        var clip = Turning(0, _ => 0);
        var right = joints.Play(clip, new JointPlayback(0f, true, new JointMask().Add(BodyPart.RightArm)));
        Assert.True(LeftArmIk.enabled && sync.enabled);
        Assert.Equal((1f, 0f, 1f), (sync.m_leftArmWeightTarget, sync.m_rightArmSolver.IKPositionWeight, sync.m_aimWeightTarget));
        var left = joints.Play(clip, new JointPlayback(0f, true, new JointMask().Add(BodyPart.LeftArm).Add(BodyPart.HeadNeck)));
        Assert.False(LeftArmIk.enabled);
        Assert.True(sync.enabled);
        Assert.Equal((0f, 0f, 0f, 0f), (sync.m_leftArmWeightTarget, sync.m_rightArmSolver.IKPositionWeight, sync.m_aimWeightTarget, sync.m_lookWeightTarget));
        right.Stop();
        Assert.Equal((0f, 1f), (sync.m_leftArmWeightTarget, sync.m_rightArmSolver.IKPositionWeight));
        left.Stop();
        Assert.True(LeftArmIk.enabled);
        Assert.Equal((1f, 1f, 1f, 1f), (sync.m_leftArmWeightTarget, sync.m_rightArmSolver.IKPositionWeight, sync.m_aimWeightTarget, sync.m_lookWeightTarget));
    }

    // A body without humanoid bones, or whose skeleton the rig does not fit, is refused with the
    // reason; one built facing backwards is turned around to the clip's front.
    [Theory]
    [InlineData("no-avatar", "no-humanoid-body")]
    [InlineData("unskinned", "no-humanoid-body")]
    [InlineData("hanging-spine", "skeleton")]
    [InlineData("swapped-legs", "skeleton")]
    [InlineData("backwards", null)]
    public void ABodyTheRigDoesNotFitIsRefused(string shape, string refusal)
    {
        void Flip(Transform t) => t.localPosition = new Vector3(-t.localPosition.x, t.localPosition.y, -t.localPosition.z);
        var body = new Humanoid("Refused." + shape, null, tweak: bones =>
        {
            if (shape == "hanging-spine") bones[7].localPosition = new Vector3(0, -0.11f, 0);
            if (shape == "swapped-legs") { Flip(bones[1]); Flip(bones[4]); }
            if (shape == "backwards") foreach (var b in bones) if (b != null) Flip(b);
        });
        if (shape == "no-avatar") body.Animator.avatar = null;
        if (shape == "unskinned") O.Destroy(body.Torso.gameObject);
        var joints = Models.BindJoints(body.Animator, "Caller." + shape, out var why);
        Assert.Equal(refusal, why);
        Assert.Equal(refusal == null, joints != null);
        if (refusal == null)
        {
            joints.Play(Turning(0, _ => 90), new JointPlayback(0f, true));
            Game.Frame();
            Same(Game_(Yaw(90)) * new Quaternion(0, 1, 0, 0), body[0].rotation);
            joints.Stop();
        }
        O.Destroy(body.Root);
    }

    // A transform tree binds through a RigMap of its bone paths; a map naming a missing bone is
    // refused whole, and an entry for no clip joint throws.
    [Fact]
    public void ATransformTreeBindsThroughItsRigMap()
    {
        var body = new Humanoid("Mapped", null);
        var map = new RigMap();
        for (int j = 0; j < 20; j++)
        {
            body[j].name = "bone_" + j;
            map.Bone(ClipRig.Names[j], Path(body, j));
        }
        var joints = Models.BindJoints(body.Root.transform, map, "Caller.Mapped");
        Assert.Equal(20, joints.Matched);
        Assert.Same(body[13], joints.Bone(13));
        joints.Play(Turning(0, _ => 90), new JointPlayback(0f, true));
        Game.Frame();
        Same(Game_(Yaw(90)), body[0].rotation);
        joints.Stop();
        Assert.Null(Models.BindJoints(body.Root.transform, map.Bone("head", "bone_0/nothing"), "Caller.BadMap"));
        Assert.Contains(Started.Errors(), line => line.Contains("Caller.BadMap") && line.Contains("head (bone_0/nothing)"));
        Assert.Throws<ArgumentException>(() => map.Bone("elbow", "bone_0"));
        O.Destroy(body.Root);
    }

    static string Path(Humanoid body, int joint)
    {
        var path = body[joint].name;
        for (var t = body[joint].parent; t != body.Root.transform; t = t.parent) path = t.name + "/" + path;
        return path;
    }

    // An enemy's body plays and is reported to a watching recording: start, fade, end.
    [Fact]
    public void AnEnemysBodyPlaysAndIsRecorded()
    {
        var enemy = new GameObject("Caller.Enemy").AddComponent<EnemyAgent>();
        enemy.GlobalID = 41;
        var body = new Humanoid("EnemyBody", enemy.transform);
        enemy.Anim = body.Animator;
        var was = ForgeCore.Recording.Watched;
        ForgeCore.Recording.Watched = true;
        try
        {
            var joints = Models.BindJoints(enemy, out var refusal);
            Assert.Null(refusal);
            var clip = JointClip.Parse(ClipJson(0.5f, 2, (_, j) => j == 0 ? Yaw(90) : N.Quaternion.Identity), "Caller.EnemyTurn");
            int before = ForgeCore.Recording.Poses.Count;
            var track = joints.Play(clip, new JointPlayback(0f, true));
            Game.Frame();
            Same(Game_(Yaw(90)), body[0].rotation);
            track.Stop(0.1f);
            Game.Frame(0.2f);
            var shown = ForgeCore.Recording.Poses.Skip(before).ToArray();
            Assert.Equal(new[] { ForgeCore.ShownPoseKind.Play, ForgeCore.ShownPoseKind.Stop, ForgeCore.ShownPoseKind.Stop }, shown.Select(p => p.Kind));
            Assert.All(shown, p => Assert.Equal((ForgeCore.AnchorKind.Enemy, body.Root.transform), (p.Anchor.Kind, p.Anchor.Root)));
            Assert.Equal((ForgeCore.RecordingNames.Of("Caller.EnemyTurn"), true), (shown[0].Clip, shown[0].Loop));
            Assert.Equal((0.1f, 0f), (shown[1].FadeOut, shown[2].FadeOut));
            Same(Quaternion.identity, body[0].rotation);
        }
        finally
        {
            ForgeCore.Recording.Watched = was;
            O.Destroy(enemy.gameObject);
        }
    }

    static AnimationClip GameClip(string name, bool human)
    {
        var clip = new AnimationClip { name = name, humanMotion = human };
        var hip = Humanoid.Rest(0);
        clip.AddKeys("hip", new[] { 0f, 1f }, new[] { Quaternion.identity, Quaternion.Euler(0, 90, 0) }, new[] { hip, hip + new Vector3(0, 0.1f, 0) });
        return clip;
    }

    // A game animation is sampled on the body into a joint clip ("game/" name, cached), the body's pose
    // put back, and the clip plays the game's motion again; a clip missing or not human is refused.
    // FindGameClip takes the controller's clip first, then a loaded one, a human one first.
    [Fact]
    public void AGameClipIsCapturedFromTheBodysController()
    {
        var body = new Humanoid("CaptureBody", null);
        var animator = body.Animator;
        animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "Caller.Controller", animationClips = new[] { GameClip("Caller.Wave", true), GameClip("Caller.Stiff", false) } };
        var joints = Models.BindJoints(animator, "Caller.Capture", out _);
        var rest = (body[0].localPosition, body[0].localRotation);
        var clip = joints.CaptureGameClip("Caller.Wave", animator, animator, out var refusal);
        Assert.Equal((null, "game/Caller.Wave", 31, 20), (refusal, clip.Name, clip.Frames, clip.Joints));
        Assert.Equal(rest, (body[0].localPosition, body[0].localRotation));
        Assert.Same(clip, joints.CaptureGameClip("Caller.Wave", animator, animator, out _));
        var turns = new N.Quaternion[ClipRig.Count];
        clip.Evaluate(0.5f, false, turns, out var lift);
        Same(Quaternion.Euler(0, 45, 0), new Quaternion(turns[7].X, turns[7].Y, turns[7].Z, turns[7].W));
        Assert.Equal(0.05f, lift.Y, 3);
        joints.Play(clip, new JointPlayback(0.5f, true));
        Game.Frame(0f);
        Same(Quaternion.Euler(0, 45, 0), body[0].rotation);
        joints.Stop();

        string Why(string name) { Assert.Null(joints.CaptureGameClip(name, animator, animator, out var why)); return why; }
        Assert.Equal(("not-human", "no-such-clip"), (Why("Caller.Stiff"), Why("Caller.Nothing")));
        var loose = new[] { GameClip("Caller.Loose", false), GameClip("Caller.Loose", true) };
        Assert.Same(loose[1], JointPlayer.FindGameClip("Caller.Loose", null));
        Assert.Same(loose[0], JointPlayer.FindGameClip("Caller.Loose", new RuntimeAnimatorController { animationClips = new[] { loose[0] } }));
        animator.avatar = null;
        Assert.Equal("not-human", Why("Caller.Wave"));
        foreach (var o in loose.Concat(animator.runtimeAnimatorController.animationClips)) O.Destroy(o);
        O.Destroy(body.Root);
    }
}
