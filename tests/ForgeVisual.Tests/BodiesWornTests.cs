using System;
using System.Linq;
using Player;
using Example;
using UnityEngine;
using Xunit;
using static ForgeVisual.Tests.BodiesTests;
using O = UnityEngine.Object;
using Shadows = UnityEngine.Rendering.ShadowCastingMode;

namespace ForgeVisual.Tests;

// First-person arms and wear, pose copies, body clips and the own body view, thrown motion:
// the test is the caller mod, the local player given its bodies.
public class BodiesWornTests
{
    static Example.Game Game => Started.Game;

    // The third-person arms are copied under the first-person camera, shoulders below the eye,
    // hidden until a clip plays; then shown, posed (held items hidden), fitted to the item camera's
    // field of view; Stop, or the clip's end, hides them.
    [Fact]
    public void FirstPersonArmsShowAClipUnderTheCamera()
    {
        var eye = Agent.FPSCamera.transform;
        var held = new GameObject("Caller.Held").AddComponent<MeshRenderer>();
        held.transform.SetParent(Agent.FPItemHolder.transform, false);
        var camera = Agent.FPItemHolder.m_ItemLayerCamera;
        var fov = camera.fieldOfView;
        var arms = Models.BindFirstPersonArms(Agent);
        var copy = arms.Player.Root;
        try
        {
            Assert.Equal(new[] { "Arms.mesh" }, arms.Meshes);
            Assert.Equal(new[] { "Arms" }, copy.GetComponentsInChildren<SkinnedMeshRenderer>(true).Select(r => r.name));
            Assert.Equal((eye, false, 11), (copy.parent, copy.gameObject.activeSelf, copy.Find("Arms").gameObject.layer));
            Near(new Vector3(0f, -0.17f, -0.05f), eye.InverseTransformPoint((arms.Player.Bone(11).position + arms.Player.Bone(15).position) / 2f));
            var place = copy.localPosition;

            var track = arms.Play(Turning(11, _ => 30), new JointPlayback(0f, true), hideHeld: true);
            camera.fieldOfView = 90f;
            Game.Frame();
            Assert.True(copy.gameObject.activeSelf && held.forceRenderingOff);
            Same(eye.rotation * Game_(Yaw(30)), arms.Player.Bone(11).rotation);
            float scale = Mathf.Tan(45f * Mathf.Deg2Rad) / Mathf.Tan(22.5f * Mathf.Deg2Rad);
            Near(new Vector3(scale, scale, 1f), copy.localScale);
            Near(new Vector3(place.x * scale, place.y * scale, place.z), copy.localPosition);
            arms.Stop();
            Assert.False(copy.gameObject.activeSelf || track.Playing || held.forceRenderingOff);
            arms.Play(Turning(11, _ => 30), new JointPlayback(0f), hideHeld: false);
            Game.Frame(1f);
            Assert.False(copy.gameObject.activeSelf);
        }
        finally
        {
            camera.fieldOfView = fov;
            O.Destroy(copy.gameObject);
            O.Destroy(held.gameObject);
        }
    }

    // Without the third-person model, or arm meshes in it, there are no arms to copy.
    [Fact]
    public void FirstPersonArmsNeedTheThirdPersonArmMeshes()
    {
        var sync = Agent.PlayerSyncModel;
        try
        {
            sync.m_gfxArms = new[] { Third[0].gameObject };
            Assert.False(Models.FirstPersonArmsReady(Agent));
            Assert.Null(Models.BindFirstPersonArms(Agent));
            Agent.PlayerSyncModel = null;
            Assert.Null(Models.BindFirstPersonArms(Agent));
        }
        finally
        {
            (Agent.PlayerSyncModel, sync.m_gfxArms) = (sync, new[] { Third.Arms.gameObject });
        }
    }

    // The caller's look in its own pack: a skinned figure whose mesh has a triangle on the left arm,
    // one across hips and upper arms, one on the legs; its material has a glow.
    static readonly Lazy<ModelHandle> Vest = new(() =>
    {
        _ = Started.Game;
        var pack = Bundles.RegisterBytes("Test.Bodies", "BodiesPack", "bodies", System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
            new { assets = new[] { new { name = "assets/Vest.prefab", type = "GameObject", @object = new { name = "Vest" } } } }));
        Assert.True(pack.TryModel("Vest", out var look));
        var figure = new Humanoid("VestFigure", look.Prefab.transform);
        figure.Torso.sharedMesh.triangles = new[] { 11, 12, 13, 0, 11, 15, 0, 1, 2 };
        figure.Torso.sharedMaterial = new Material(new Shader("Caller/Vest", "_Glow"));
        return look;
    });

    static readonly WearBone[] VestBones =
    {
        new("hip", BodyBone.Hips), new("leftUpperArm", BodyBone.LeftUpperArm), new("rightUpperArm", BodyBone.RightUpperArm),
        new("leftLowerArm", BodyBone.LeftLowerArm), new("spine0", BodyBone.Spine, worn: false),
    };

    static GameObject[] Worn() => Resources.FindObjectsOfTypeAll(Il2CppInterop.Runtime.Il2CppType.Of<GameObject>())
        .Where(o => o.name == "ForgeVisual.Wear." + Vest.Value.Name).Select(o => (GameObject)o).ToArray();

    // A look worn on the first-person body: its worn bones ride the game's, its mesh cut to the
    // triangles on worn bones (a bone following its parent counts as the parent); while active it
    // hides head and torso and draws when the arms do; SetColor tints its own materials; Destroy
    // takes everything off the game's skeleton.
    [Fact]
    public void AWornLookRidesTheFirstPersonBody()
    {
        var wear = Models.WearFirstPerson(Agent, Vest.Value, new FirstPersonWearOptions { Bones = VestBones, FollowParent = new[] { "leftHand" } });
        var root = Assert.Single(Worn());
        var skin = root.GetComponentInChildren<SkinnedMeshRenderer>(true);
        Assert.Equal(new[] { 11, 12, 13, 0, 11, 15 }, (int[])skin.sharedMesh.triangles);
        Assert.Equal(9, Vest.Value.Prefab.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMesh.triangles.Length);
        Assert.Equal((2, First.Root.transform, 11, false), (wear.Hidden, root.transform.parent, root.layer, root.activeSelf));
        var upper = First[11].Find("leftUpperArm");
        Near(Vector3.zero, upper.localPosition);
        Same(Quaternion.identity, upper.localRotation);
        Assert.Null(First[7].Find("spine0"));

        wear.Activate();
        wear.Follow();
        Assert.True(root.activeSelf && First.Torso.forceRenderingOff && First.Head.forceRenderingOff);
        Assert.False(First.Arms.forceRenderingOff);
        First.Arms.gameObject.SetActive(false);
        wear.Follow();
        Assert.False(root.activeSelf);
        wear.SetColor("_Glow", new Color(1f, 0f, 0f, 1f));
        Assert.Equal(new Color(1f, 0f, 0f, 1f), skin.sharedMaterial.GetColor(Shader.PropertyToID("_Glow")));
        Assert.Equal(default, Vest.Value.Prefab.GetComponentInChildren<SkinnedMeshRenderer>(true).sharedMaterial.GetColor(Shader.PropertyToID("_Glow")));
        wear.Deactivate();
        Assert.False(First.Torso.forceRenderingOff || First.Head.forceRenderingOff);
        wear.Activate();
        wear.Destroy();
        Assert.True(!wear.Alive && upper == null && !First.Torso.forceRenderingOff);
        Assert.Empty(Worn());
    }

    // A wear that cannot be built leaves nothing behind: no bones listed, a bone the model lacks, no
    // hips to match the skeletons by, no worn bone carrying a triangle.
    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    [InlineData(3)]
    public void AWearThatCannotBeBuiltLeavesNothingBehind(int broken)
    {
        var bones = broken switch
        {
            0 => Array.Empty<WearBone>(),
            1 => VestBones.Append(new WearBone("tail", BodyBone.LeftToes)).ToArray(),
            2 => VestBones.Skip(1).ToArray(),
            _ => VestBones.Select(b => new WearBone(b.Model, b.Body, b.Body == BodyBone.Hips)).ToArray(),
        };
        Assert.Null(Models.WearFirstPerson(Agent, Vest.Value, new FirstPersonWearOptions { Bones = bones }));
        Assert.Empty(Worn());
        Assert.Null(First[11].Find("leftUpperArm"));
    }

    static readonly PoseLink[] Links =
    {
        new("hip", BodyBone.Hips, toward: 1), new("spine0", BodyBone.Spine, from: 0), new("leftUpperArm", BodyBone.LeftUpperArm, toward: 3),
        new("leftLowerArm", BodyBone.LeftLowerArm, toward: 4), new("leftHand", BodyBone.LeftHand, from: 3),
    };

    static (Humanoid Source, Humanoid Puppet, PoseTarget Target) Pair(float forearm = 1f)
    {
        var puppet = new Humanoid("Puppet", null, bones => bones[13].localPosition *= forearm);
        puppet.Root.transform.SetPositionAndRotation(new Vector3(5f, 0f, 0f), Quaternion.Euler(0f, 90f, 0f));
        return (new Humanoid("PoseSource", null), puppet, Models.ReadPoseTarget(puppet.Root.transform, puppet.Torso, Links, "Caller.Puppet"));
    }

    // A model read as a pose target follows a humanoid body every frame: each linked bone takes
    // the body bone's turn carried into the model's frame, the hips its offset; the body animates off
    // screen meanwhile; Release stops the following and puts the culling back.
    [Fact]
    public void APoseCopyMakesAModelFollowTheBody()
    {
        var (source, puppet, target) = Pair();
        source.Animator.cullingMode = AnimatorCullingMode.CullCompletely;
        var copy = Models.CopyPose(source.Animator, target, Array.Empty<PoseReach>(), "Caller.Copy");
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, source.Animator.cullingMode);
        source[0].localRotation = Quaternion.Euler(0f, 30f, 0f);
        source[0].localPosition += new Vector3(0f, 0.1f, 0.2f);
        source[11].localRotation = Quaternion.Euler(0f, 0f, 40f);
        copy.Follow();
        Game.Frame();
        var turn = Quaternion.Euler(0f, 90f, 0f);
        foreach (var j in new[] { 0, 7, 11, 12, 13 }) Same(turn * source[j].rotation, puppet[j].rotation);
        Near(puppet.Root.transform.TransformPoint(source[0].localPosition), puppet[0].position);
        copy.Release();
        Assert.Equal(AnimatorCullingMode.CullCompletely, source.Animator.cullingMode);
        source[0].localRotation = Quaternion.identity;
        Game.Frame();
        Same(turn * Quaternion.Euler(0f, 30f, 0f), puppet[0].rotation);
        O.Destroy(source.Root);
        O.Destroy(puppet.Root);
    }

    // A reach carries a limb's end to its anchor plus the body's offset, bending the limb, the end
    // keeping its turn; the bones-and-rest form needs no animator and stops with the body; wrong
    // links, bones or reaches give no copy.
    [Fact]
    public void PoseCopyReachesAndRefusesWhatItCannotFollow()
    {
        var (source, puppet, target) = Pair(forearm: 1.35f);
        var copy = Models.CopyPose(source.Animator, target, new[] { new PoseReach(2, 3, 4, 0) }, "Caller.Reach");
        source[11].localRotation = Quaternion.Euler(0f, 0f, -50f);
        Assert.True(copy.Apply());
        Near(puppet[0].position + copy.Turn * (source[13].position - source[0].position), puppet[13].position);
        Same(copy.Turn * source[13].rotation, puppet[13].rotation);

        var bones = new[] { 0, 7, 11, 12, 13 }.Select(j => source[j]).ToArray();
        var rest = bones.Select(b => source.Root.transform.worldToLocalMatrix * b.localToWorldMatrix).ToArray();
        var plain = Models.CopyPose(source.Root.transform, bones, rest, null, target, "Caller.Plain");
        plain.Follow();
        O.Destroy(source.Root);
        Game.Frame();
        Assert.False(plain.Apply());

        Assert.Null(Models.CopyPose(puppet.Root.transform, bones.Take(2).ToArray(), rest, null, target, "Caller.Short"));
        Assert.Null(Models.CopyPose(puppet.Animator, target, new[] { new PoseReach(2, 3, 9, 0) }, "Caller.Far"));
        Assert.Null(Models.CopyPose(new GameObject("Caller.NoAvatar").AddComponent<Animator>(), target, Array.Empty<PoseReach>(), "Caller.NoAvatar"));
        Assert.Null(Models.ReadPoseTarget(puppet.Root.transform, puppet.Torso, Links.Append(new PoseLink("hip", BodyBone.Chest)).ToArray(), "Caller.Twice"));
        Assert.Null(Models.ReadPoseTarget(puppet.Root.transform, puppet.Arms, Links, "Caller.Lacks"));
        O.Destroy(puppet.Root);
    }

    // The caller's rig (a root and an animated figure) is bound to the player's body by bone
    // names; each Pose samples the game clip on the rig where asked and lays it on the player (hips in
    // the world, the rest by local turn), the game's IK paused; in first person the own body shows,
    // head kept; Stop hands everything back.
    [Fact]
    public void ABodyClipPosesThePlayersBodyFromTheCallersRig()
    {
        var rigRoot = new GameObject("Caller.ClipRig");
        var figure = new Humanoid("ClipFigure", rigRoot.transform);
        var rig = Models.BodyClipRig(rigRoot.transform, figure.Root, "hip", "Caller.Rig");
        Assert.Equal((20, figure[11]), (rig.Bones.Count, rig.Bone("leftUpperArm")));
        var hip = Humanoid.Rest(0);
        var clip = new AnimationClip { name = "Caller.Dance" };
        clip.AddKeys("hip", new[] { 0f, 1f }, new[] { Quaternion.identity, Quaternion.Euler(0f, 90f, 0f) }, new[] { hip, hip + new Vector3(0f, 0.2f, 0f) });
        clip.AddKeys("hip/spine0", new[] { 0f, 1f }, new[] { Quaternion.identity, Quaternion.Euler(20f, 0f, 0f) });
        var (arms, head) = (Third.Arms, Third.Head);
        arms.forceRenderingOff = head.forceRenderingOff = true;

        var bound = Models.BindBodyClip(Agent, rig, null);
        Assert.Equal(20, bound.Matched);
        Assert.True(bound.Pose(clip, 0.5f, new Vector3(2f, 0f, 3f), Quaternion.Euler(0f, 180f, 0f)) && bound.Posing);
        Near(new Vector3(2f, 1.14f, 3f), Third[0].position);
        Same(Quaternion.Euler(0f, 225f, 0f), Third[0].rotation);
        Same(Quaternion.Euler(10f, 0f, 0f), Third[7].localRotation);
        Assert.False(LeftArmIk.enabled || Agent.SyncIK.enabled);
        bound.FirstPerson(true);
        Assert.True(!arms.forceRenderingOff && head.forceRenderingOff);
        bound.Stop();
        Assert.True(!bound.Posing && LeftArmIk.enabled && Agent.SyncIK.enabled && arms.forceRenderingOff);
        Assert.Null(Models.BodyClipRig(rigRoot.transform, figure.Root, "tail", "Caller.NoTail"));
        arms.forceRenderingOff = head.forceRenderingOff = false;
        // the game's animator would pose the body again; here it goes back to rest
        for (int j = 0; j < ClipRig.BodyCount; j++)
            (Third[j].localPosition, Third[j].localRotation) = (Humanoid.Offset(j), Quaternion.identity);
        O.Destroy(rigRoot);
    }

    // The own body view with head and arms: the meshes draw with shadows on a layer the camera sees
    // (skipped names and effects left), head part on, body at full scale, first-person items held
    // off; Dispose puts each back. Only the local player's own body.
    [Fact]
    public void TheOwnBodyViewShowsTheBodyAndPutsItBack()
    {
        var camera = new GameObject("Caller.BodyCamera").AddComponent<Camera>();
        camera.cullingMask = ~(1 << 9);
        var (arms, torso, head, held) = (Third.Arms, Third.Torso, Third.Head, First.Torso);
        var effect = Humanoid.Skin(Third.Root.transform, "FX_Sparks", new[] { Third[0] });
        var shadows = (torso.shadowCastingMode, arms.shadowCastingMode);
        arms.gameObject.layer = 9;
        arms.enabled = false;
        head.gameObject.SetActive(false);
        Third.Root.transform.localScale = Vector3.one * 0.5f;
        torso.shadowCastingMode = arms.shadowCastingMode = effect.shadowCastingMode = Shadows.Off;

        using (Models.ShowOwnBody(Agent, new OwnBodyOptions { Camera = camera, Skip = new[] { "TORSO" } }))
        {
            Assert.True(arms.enabled && head.gameObject.activeSelf && held.forceRenderingOff);
            Assert.Equal((0, Shadows.On, Shadows.Off, Shadows.Off), (arms.gameObject.layer, arms.shadowCastingMode, torso.shadowCastingMode, effect.shadowCastingMode));
            Assert.Equal(Vector3.one, Third.Root.transform.localScale);
        }
        Assert.False(arms.enabled || head.gameObject.activeSelf || held.forceRenderingOff);
        Assert.Equal((9, Shadows.Off), (arms.gameObject.layer, arms.shadowCastingMode));
        Assert.Equal(Vector3.one * 0.5f, Third.Root.transform.localScale);
        var remote = new GameObject("Caller.Remote").AddComponent<PlayerAgent>();
        Assert.Throws<ArgumentException>(() => Models.ShowOwnBody(remote, null));
        O.Destroy(remote.gameObject);
        O.Destroy(camera.gameObject);
        O.Destroy(effect.gameObject);
        (arms.gameObject.layer, arms.enabled, Third.Root.transform.localScale, (torso.shadowCastingMode, arms.shadowCastingMode)) = (0, true, Vector3.one, shadows);
        head.gameObject.SetActive(true);
    }

    // A thrown body falls under gravity from its launch, spinning about a world axis, until it
    // is back on the ground; an arc rises by its apex above the line at its middle.
    [Fact]
    public void AThrownBodyFliesAndLands()
    {
        var thrown = new Thrown(new Vector3(0f, 2f, 0f), Quaternion.identity, new Vector3(1f, 4f, 0f), new Vector3(0f, 0f, 2f), 90f, 0f);
        Assert.Equal((4f + MathF.Sqrt(16f + 2f * 9.81f * 2f)) / 9.81f, thrown.FlightSeconds, 4);
        thrown.Pose(1f, out var position, out var rotation);
        Near(new Vector3(1f, 2f + 4f - 9.81f / 2f, 0f), position);
        Same(Quaternion.AngleAxis(90f, Vector3.forward), rotation);
        Near(new Vector3(1f, 3f, 0f), Thrown.Arc(Vector3.zero, new Vector3(2f, 2f, 0f), 2f, 0.5f));
    }

    // Time is held to the flight (the body stays where it landed) and an arc's progress to its ends;
    // a start below the ground lands at once; no gravity counts as a little, so the body comes down;
    // a spin axis too short to normalise is world up.
    [Fact]
    public void AThrownBodyAlwaysComesDown()
    {
        var thrown = new Thrown(new Vector3(0f, 2f, 0f), Quaternion.identity, new Vector3(1f, 4f, 0f), Vector3.zero, 90f, 0f, gravity: 0f);
        Assert.Equal((4f + MathF.Sqrt(16f + 2f * 0.01f * 2f)) / 0.01f, thrown.FlightSeconds, 1);
        thrown.Pose(1000f, out var position, out var rotation);
        Near(new Vector3(thrown.FlightSeconds, 0f, 0f), position);
        thrown.Pose(-1f, out position, out rotation);
        Near(new Vector3(0f, 2f, 0f), position);
        thrown.Pose(1f, out _, out rotation);
        Same(Quaternion.AngleAxis(90f, Vector3.up), rotation);
        Assert.Equal(0f, new Thrown(new Vector3(0f, -1f, 0f), Quaternion.identity, new Vector3(0f, -3f, 0f), Vector3.up, 0f, 0f).FlightSeconds);
        Near(new Vector3(2f, 2f, 0f), Thrown.Arc(Vector3.zero, new Vector3(2f, 2f, 0f), 2f, 3f));
    }
}
