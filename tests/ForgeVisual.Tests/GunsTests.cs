using System;
using System.Collections.Generic;
using System.Linq;
using GameData;
using Gear;
using Player;
using UnityEngine;
using Xunit;
using N = System.Numerics;

namespace ForgeVisual.Tests;

// A game gun as the game builds it: a BulletWeapon with its part holder, the holder's hand, muzzle,
// sight, shell and magazine nodes, a drawn receiver and magazine, and a first-person settings block.
internal sealed class TestGun : IDisposable
{
    public readonly BulletWeapon Weapon;
    public readonly GearPartHolder Holder;
    public readonly Transform Right, Left, Muzzle, Sight, Shell, Mag;
    public readonly MeshRenderer Receiver, MagRenderer;
    public readonly ItemFPSSettingsDataBlock Settings = new() { localPosHip = new Vector3(0.2f, -0.2f, 0.4f), ItemCameraFOVDefault = 50, LookCameraFOVZoom = 40 };

    public TestGun(PlayerAgent owner, string name = "TestRifle")
    {
        var go = new GameObject(name);
        go.transform.position = new Vector3(3f, 1f, 2f);
        Weapon = go.AddComponent<BulletWeapon>();
        Weapon.Owner = owner;
        Weapon.m_itemFPSSettingsForItem = Settings;
        var parts = new GameObject("GearPartHolder");
        parts.transform.SetParent(go.transform, false);
        Holder = parts.AddComponent<GearPartHolder>();
        Weapon.GearPartHolder = Holder;
        Receiver = Drawn(parts.transform, "Receiver", new Vector3(0f, 0f, 0.2f), new Vector3(0.05f, 0.12f, 0.6f), 13);
        Holder.ReceiverPart = Receiver.gameObject;
        Right = Node(parts.transform, "RightHand", new Vector3(0f, -0.05f, 0f));
        Left = Node(parts.transform, "LeftHand", new Vector3(0f, -0.03f, 0.3f));
        Muzzle = Node(parts.transform, "Muzzle", new Vector3(0.01f, 0.05f, 0.6f));
        Sight = Node(parts.transform, "Sight", new Vector3(0f, 0.1f, 0.1f));
        Shell = Node(parts.transform, "ShellEject", new Vector3(0.03f, 0.04f, 0.15f));
        Mag = Node(parts.transform, "Mag", new Vector3(0f, -0.1f, 0.12f));
        MagRenderer = Drawn(Mag, "MagMesh", Vector3.zero, new Vector3(0.03f, 0.15f, 0.05f), 13);
        (Holder.m_aRightHand, Holder.m_aLeftHand, Holder.m_aMuzzle, Holder.m_aSightLook, Holder.m_aShellEject, Holder.m_aMag) = (Right, Left, Muzzle, Sight, Shell, Mag);
        (Weapon.m_rightHandGripAlign, Weapon.m_leftHandGripAlign, Weapon.MuzzleAlign, Weapon.SightLookAlign, Weapon.ShellEjectAlign) = (Right, Left, Muzzle, Sight, Shell);
        Weapon.m_gearSpawnComplete = true;
    }

    // The local player takes the gun in hand: inventory and first-person holder, as the game does.
    public TestGun Wield()
    {
        var player = Weapon.Owner;
        player.Inventory.WieldedSlot = InventorySlot.GearStandard;
        player.Inventory.WieldedItem = Weapon;
        Weapon.IsFirstPerson = player.FPItemHolder != null;
        if (player.SyncIK != null) player.SyncIK.SetLeftArmTarget(Left);
        if (player.FPItemHolder != null) player.FPItemHolder.SetWieldedItem(Weapon);
        return this;
    }

    public void Dispose()
    {
        GunMount.Of(Holder)?.Release();
        GunPartMount.Of(Holder)?.Release();
        var player = Weapon.Owner;
        if (player != null && player.Inventory != null && player.Inventory.WieldedItem == Weapon)
        {
            player.Inventory.WieldedItem = null;
            player.Inventory.WieldedSlot = InventorySlot.None;
            if (player.SyncIK != null) player.SyncIK.SetLeftArmTarget(null);
            if (player.FPItemHolder != null) player.FPItemHolder.SetWieldedItem(null);
        }
        UnityEngine.Object.Destroy(Weapon.gameObject);
    }

    public static Transform Node(Transform parent, string name, Vector3 at)
    {
        var node = new GameObject(name).transform;
        node.SetParent(parent, false);
        node.localPosition = at;
        return node;
    }

    public static MeshRenderer Drawn(Transform parent, string name, Vector3 at, Vector3 size, int layer = 0)
    {
        var node = Node(parent, name, at);
        node.gameObject.layer = layer;
        node.gameObject.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, size) };
        var renderer = node.gameObject.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = new[] { new Material(Shader.Find("Sprites/Default")) { name = name } };
        return renderer;
    }

    // A caller's gun model: a body 0.8 m long, grips, muzzle, sight and a magazine of its own.
    public static GameObject Model(string name = "TestModel")
    {
        var model = new GameObject(name);
        model.SetActive(false);
        Drawn(model.transform, "Body", new Vector3(0f, 0f, 0.25f), new Vector3(0.06f, 0.14f, 0.8f));
        Node(model.transform, GunNodes.RightHandSocket, new Vector3(0f, -0.04f, 0f));
        Node(model.transform, GunNodes.LeftHandSocket, new Vector3(0f, -0.02f, 0.35f));
        Node(model.transform, GunNodes.MuzzleSocket, new Vector3(0f, 0.03f, 0.65f));
        Node(model.transform, GunNodes.SightSocket, new Vector3(0f, 0.08f, 0.05f));
        Drawn(Node(model.transform, GunNodes.MagazineSocket, new Vector3(0f, -0.08f, 0.1f)), "MagBody", Vector3.zero, new Vector3(0.03f, 0.12f, 0.04f));
        return model;
    }
}

public class GunsTests
{
    static readonly PlayerAgent Player = Started.Game.Player;

    static Vector3 InHolder(GearPartHolder holder, Transform node) => holder.transform.InverseTransformPoint(node.position);

    static void Near(float expected, float actual) => Assert.InRange(actual, expected - 1e-4f, expected + 1e-4f);

    static void Close(Vector3 expected, Vector3 actual) => Assert.True(Vector3.Distance(expected, actual) < 1e-4f, $"{expected} != {actual}");

    // A caller mounts its model on a gun held in third person and releases it again.
    [Fact]
    public void GunMountSeatsTheModelPointsTheGameAtItAndReleasePutsBack()
    {
        using var gun = new TestGun(Player);
        var animator = gun.Holder.gameObject.AddComponent<Animator>();
        animator.cullingMode = AnimatorCullingMode.CullCompletely;
        var children = gun.Holder.transform.childCount;
        ItemEquippable bound = null;
        var mount = GunMount.Create(gun.Holder, TestGun.Model(), new GunMountOptions { Name = "Caller.Rifle", Bound = weapon => bound = weapon });

        Assert.Same(mount, GunMount.Of(gun.Holder));
        Assert.Same(gun.Weapon, bound);
        Assert.True(gun.Receiver.forceRenderingOff);
        Assert.True(gun.MagRenderer.forceRenderingOff);
        Assert.Equal(AnimatorCullingMode.AlwaysAnimate, animator.cullingMode);
        Assert.True(mount.Model.gameObject.activeSelf);
        Assert.Equal(13, mount.Model.gameObject.layer);
        Near(GunMount.Rules.ShownScale, mount.Scale);
        // seated: the grip on the game's grip along the gun, the sight at the game's sight height,
        // the muzzle on the game's muzzle across
        var muzzle = mount.Model.Find(GunNodes.MuzzleSocket);
        var sight = mount.Model.Find(GunNodes.SightSocket);
        Near(InHolder(gun.Holder, gun.Right).z, InHolder(gun.Holder, mount.Model.Find(GunNodes.RightHandSocket)).z);
        Near(InHolder(gun.Holder, gun.Sight).y, InHolder(gun.Holder, sight).y);
        Near(InHolder(gun.Holder, gun.Muzzle).x, InHolder(gun.Holder, muzzle).x);
        Assert.EndsWith(".RightHandIK", gun.Holder.m_aRightHand.name);
        Assert.EndsWith(".LeftHandIK", gun.Holder.m_aLeftHand.name);
        Assert.Same(muzzle, gun.Holder.m_aMuzzle);
        Assert.Same(sight, gun.Weapon.SightLookAlign);
        Assert.Same(gun.Holder.m_aLeftHand, gun.Weapon.m_leftHandGripAlign);
        var held = gun.Weapon.m_itemFPSSettingsForGear;
        Assert.NotSame(gun.Settings, held);
        Assert.Equal(gun.Settings.localPosHip + new Vector3(GunMount.Rules.Hold.X, GunMount.Rules.Hold.Y, GunMount.Rules.Hold.Z), held.localPosHip);
        Assert.Equal(GunHold.HipItemFov(50, GunMount.Rules), held.ItemCameraFOVDefault);

        var model = mount.Model;
        mount.Release();
        Assert.Null(GunMount.Of(gun.Holder));
        Assert.False(gun.Receiver.forceRenderingOff);
        Assert.False(gun.MagRenderer.forceRenderingOff);
        Assert.Equal(AnimatorCullingMode.CullCompletely, animator.cullingMode);
        Assert.Same(gun.Right, gun.Holder.m_aRightHand);
        Assert.Same(gun.Left, gun.Holder.m_aLeftHand);
        Assert.Same(gun.Muzzle, gun.Holder.m_aMuzzle);
        Assert.Same(gun.Sight, gun.Weapon.SightLookAlign);
        Assert.Same(gun.Left, gun.Weapon.m_leftHandGripAlign);
        Assert.Same(gun.Settings, gun.Weapon.m_itemFPSSettingsForGear ?? gun.Weapon.m_itemFPSSettingsForItem);
        Assert.True(model == null);
        Assert.Equal(children, gun.Holder.transform.childCount);
    }

    // The local player wields the gun: the game's first-person holder update (hooked) takes the model
    // into hand, draws it on the hand camera's layer with first-person surfaces and points the arm IK
    // at it; once at the hip a while, an out-of-reach left grip is pulled back into the arm's reach.
    [Fact]
    public void InHandTheModelGoesFirstPersonAndAnOutOfReachLeftGripIsPulledIn()
    {
        using var gun = new TestGun(Player).Wield();
        // at the hip the game's left grip is about 0.7 m before the first-person body's left shoulder, in its
        // reach; the model's grip, further forward, is out of it
        var left = Started.Game.FirstPersonBody[11];
        gun.Settings.localPosHip = Player.FPItemHolder.transform.InverseTransformPoint(left.position) + new Vector3(0f, 0.03f, 0.4f);
        var notes = new List<string>();
        var mount = GunMount.Create(gun.Holder, TestGun.Model(), new GunMountOptions { Name = "Caller.Held", Viewed = notes.Add });
        Started.Game.Frame();
        Assert.Contains(notes, n => n.StartsWith("inHand"));
        var drawn = mount.Model.Find("Body").GetComponent<MeshRenderer>();
        Assert.Equal(GunMount.FirstPersonLayer, drawn.gameObject.layer);
        Assert.True(drawn.sharedMaterials[0].IsKeywordEnabled(PlayerBackpackManager.ENABLE_FPS_RENDERING));
        Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.Off, drawn.shadowCastingMode);
        Assert.Same(gun.Holder.m_aLeftHand, Player.SyncIK.m_leftArmSolver.target);
        Assert.True(Vector3.Distance(left.position, gun.Holder.m_aLeftHand.position) > GunMount.Rules.MaxReach + 0.01f);
        for (int i = 0; i < 4; i++) Started.Game.Frame(0.5f);
        Near(GunMount.Rules.MaxReach, Vector3.Distance(left.position, gun.Holder.m_aLeftHand.position));
        Assert.Contains(Started.Errors(), e => e.Contains("visual-grip-pulled-into-reach") && e.Contains("Caller.Held"));

        // out of hand: back on the world layer with the world surfaces
        gun.Weapon.IsFirstPerson = false;
        Player.FPItemHolder.SetWieldedItem(null);
        Started.Game.Frame();
        Assert.Equal(13, drawn.gameObject.layer);
        Assert.False(drawn.sharedMaterials[0].IsKeywordEnabled(PlayerBackpackManager.ENABLE_FPS_RENDERING));
        Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.On, drawn.shadowCastingMode);
    }

    // The game's own calls reach the mount through ForgeCore's hooks: magazine shown or hidden, parts
    // spawned again with a new grip node, the weapon wielded after the mount was made.
    [Fact]
    public void GameHooksShowTheMagazineFollowRespawnedPartsAndBindOnWield()
    {
        using var gun = new TestGun(Player);
        var mount = GunMount.Create(gun.Holder, TestGun.Model(), new GunMountOptions { Name = "Caller.Hooked" });
        var magazine = gun.Holder.transform.Find(GunNodes.MagazineSocket);
        Assert.True(magazine.gameObject.activeSelf);
        gun.Weapon.SetMagazineVisible(false);
        Assert.False(magazine.gameObject.activeSelf);
        gun.Weapon.SetMagazineVisible(true);
        Assert.True(magazine.gameObject.activeSelf);

        // the game respawns its parts with the grip 5 cm lower: the model keeps its place on the grip
        var body = mount.Model.Find("Body");
        var onGrip = gun.Right.InverseTransformPoint(body.position);
        var newGrip = TestGun.Node(gun.Holder.transform, "RightHand2", gun.Right.localPosition + new Vector3(0f, -0.05f, 0f));
        gun.Holder.m_aRightHand = newGrip;
        gun.Holder.OnAllPartsSpawned();
        Assert.Equal(onGrip, newGrip.InverseTransformPoint(body.position));
        Assert.EndsWith(".RightHandIK", gun.Holder.m_aRightHand.name);

        // taken in hand later: the arm IK goes onto the model's left grip
        Player.Inventory.WieldedItem = null;
        Player.SyncIK.SetLeftArmTarget(gun.Left);
        gun.Weapon.OnWield();
        Assert.Same(gun.Holder.m_aLeftHand, Player.SyncIK.m_leftArmSolver.target);
        Assert.EndsWith(".LeftHandIK", Player.SyncIK.m_leftArmSolver.target.name);

        mount.Release();
        Assert.Same(newGrip, gun.Holder.m_aRightHand);
        Assert.Same(gun.Left, Player.SyncIK.m_leftArmSolver.target);
        Player.Inventory.WieldedItem = null;
        Player.SyncIK.SetLeftArmTarget(null);
    }

    // In third person the frame tick carries the model with the game's grip (recoil), the left
    // target with the live left hand, the magazine with the game's magazine node and a part the
    // caller had follow a node (a bolt) with that node.
    [Fact]
    public void TheModelHandsAndMagazineFollowTheGameNodes()
    {
        using var gun = new TestGun(Player);
        var mount = GunMount.Create(gun.Holder, TestGun.Model(), new GunMountOptions { Name = "Caller.Follow" });
        var body = mount.Model.Find("Body");
        var magazine = gun.Holder.transform.Find(GunNodes.MagazineSocket);
        var onGrip = gun.Right.InverseTransformPoint(body.position);
        var leftAt = gun.Holder.m_aLeftHand.position;
        var magAt = magazine.position;
        var bolt = TestGun.Drawn(mount.Model, "Bolt", new Vector3(0f, 0.05f, 0.1f), new Vector3(0.01f, 0.01f, 0.05f), 3).transform;
        var boltNode = TestGun.Node(gun.Holder.transform, "GameBolt", new Vector3(0f, 0.06f, 0.1f));
        mount.FollowNode(bolt, boltNode);
        Assert.Equal(13, bolt.gameObject.layer);
        var boltAt = bolt.position;

        gun.Left.localPosition += new Vector3(0.02f, 0f, 0f);
        gun.Mag.localPosition += new Vector3(0f, -0.1f, 0f);
        boltNode.localPosition += new Vector3(0f, 0f, -0.03f);
        Started.Game.Frame();
        Close(boltAt + new Vector3(0f, 0f, -0.03f), bolt.position);
        Close(leftAt + new Vector3(0.02f, 0f, 0f), gun.Holder.m_aLeftHand.position);
        Near(magAt.y - 0.1f, magazine.position.y);

        gun.Right.localPosition += new Vector3(0f, 0.01f, -0.04f);
        gun.Right.localRotation = Quaternion.Euler(-8f, 0f, 0f);
        Started.Game.Frame();
        Close(onGrip, gun.Right.InverseTransformPoint(body.position));
        Assert.True(Quaternion.Angle(gun.Right.rotation, body.rotation) < 0.01f);
        mount.Release();
    }

    // An adopted model is the caller's own: mounted as it is, only switched off on release.
    [Fact]
    public void AnAdoptedModelStaysTheCallers()
    {
        using var gun = new TestGun(Player);
        var own = TestGun.Model();
        var mount = GunMount.Create(gun.Holder, own, new GunMountOptions { Name = "Caller.Adopted", Adopt = true });
        Assert.Same(own.transform, mount.Model);
        mount.Release();
        Assert.True(own != null && !own.activeSelf);
        Assert.Same(gun.Holder.transform, own.transform.parent);
    }

    // A create that fails leaves the game's gun as it was: before any write (a gun not assembled yet,
    // a grip row naming a preset the rules lack) and after the writes began (the caller's Bound throws).
    [Theory]
    [InlineData("unassembled", typeof(System.IO.InvalidDataException))]
    [InlineData("preset", typeof(System.IO.InvalidDataException))]
    [InlineData("bound", typeof(ApplicationException))]
    public void AFailedCreateLeavesTheGunAsItWas(string fault, Type thrown)
    {
        using var gun = new TestGun(Player).Wield();
        var options = new GunMountOptions { Name = "Caller.Failing" };
        if (fault == "unassembled") gun.Holder.m_aMuzzle = gun.Weapon.MuzzleAlign = null;
        if (fault == "preset") options.Grips = GunGrips.Parse("""{"format":"forge-gun-grips","schemaVersion":2,"models":{"TestModel":{"preset":"bazooka"}}}""");
        if (fault == "bound") options.Bound = _ => throw new ApplicationException("caller");
        var children = gun.Holder.transform.childCount;

        Assert.IsType(thrown, Record.Exception(() => GunMount.Create(gun.Holder, TestGun.Model(), options)));
        Assert.Null(GunMount.Of(gun.Holder));
        Assert.Equal(children, gun.Holder.transform.childCount);
        Assert.False(gun.Receiver.forceRenderingOff);
        Assert.Same(gun.Right, gun.Holder.m_aRightHand);
        Assert.Same(gun.Left, gun.Weapon.m_leftHandGripAlign);
        Assert.Same(gun.Sight, gun.Holder.m_aSightLook);
        Assert.Same(gun.Left, Player.SyncIK.m_leftArmSolver.target);
        Assert.Same(gun.Settings, gun.Weapon.m_itemFPSSettingsForGear ?? gun.Weapon.m_itemFPSSettingsForItem);
        Assert.Equal(gun.Settings.ItemCameraFOVDefault, Started.Game.Camera.fieldOfView);
    }

    // A grip table row places the model's muzzle and makes the shell eject socket it lacks (turned as
    // the game's node is), and its left adjust shifts the left target; without a left grip socket the
    // left target keeps the game's hand spacing.
    [Fact]
    public void AGripRowPlacesSocketsAndAdjustsTheLeftHand()
    {
        using var gun = new TestGun(Player);
        gun.Shell.localRotation = Quaternion.Euler(0f, 90f, 0f);
        var grips = GunGrips.Parse("""
            {"format":"forge-gun-grips","schemaVersion":2,"models":{"TestModel":{"preset":"rifle",
              "muzzle":[0,0.02,0.7],"shellEject":[0.02,0.03,0.2],"adjust":{"left":{"offset":[0,0,0.01]}}}}}
            """);
        var plain = GunMount.Create(gun.Holder, TestGun.Model(), new GunMountOptions { Name = "Caller.Plain" });
        var plainLeft = plain.Hold.Left.Position;
        plain.Release();

        var mount = GunMount.Create(gun.Holder, TestGun.Model(), new GunMountOptions { Name = "Caller.Gripped", Grips = grips });
        var muzzle = mount.Model.Find(GunNodes.MuzzleSocket);
        Close(new Vector3(0f, 0.02f, 0.7f), mount.Model.InverseTransformPoint(muzzle.position));
        var shell = mount.Model.Find(GunNodes.ShellEjectSocket);
        Assert.Same(shell, gun.Holder.m_aShellEject);
        Assert.True(Quaternion.Angle(gun.Shell.rotation, shell.rotation) < 0.01f);
        Assert.True(N.Vector3.Distance(plainLeft - new N.Vector3(0f, 0f, 0.01f), mount.Hold.Left.Position) < 1e-4f);
        mount.Release();
        Assert.Same(gun.Shell, gun.Holder.m_aShellEject);

        var model = TestGun.Model();
        UnityEngine.Object.DestroyImmediate(model.transform.Find(GunNodes.LeftHandSocket).gameObject);
        var spaced = GunMount.Create(gun.Holder, model, new GunMountOptions { Name = "Caller.NoLeft" });
        Assert.True(N.Vector3.Distance(spaced.Hold.Right.Position + U2N(gun.Left.localPosition - gun.Right.localPosition), spaced.Hold.Left.Position) < 1e-4f);
    }

    // A sight from ForgeVisual's own sight models: the part it replaces goes, the sight is built from
    // the embedded descriptor, mesh and texture, the model's sight socket moves to its look point and
    // the weapon's aimed FOV comes from its magnification.
    [Fact]
    public void ASightFromTheEmbeddedModelsReplacesAPartAndSetsTheLook()
    {
        Shader made = Shader.Find(LitMaterial.ShaderName) == null ? new Shader(LitMaterial.ShaderName, "_MainTex", "_MetallicGlossMap") : null;
        using var gun = new TestGun(Player);
        var model = TestGun.Model();
        TestGun.Drawn(model.transform, "IronSight", new Vector3(0f, 0.08f, 0.3f), new Vector3(0.01f, 0.02f, 0.01f));
        var sights = GunSights.Parse("""{"format":"forge-gun-sights","schemaVersion":1,"models":{"TestModel":{"sight":"reflex","at":[0,0.09,0.1],"replace":["IronSight"]}}}""", GunSights.Kinds);
        try
        {
            var mount = GunMount.Create(gun.Holder, model, new GunMountOptions { Name = "Caller.Sighted", Sights = sights });
            Assert.Null(mount.Model.Find("IronSight"));
            var sight = mount.Model.Find("ForgeVisual.Sight.reflex");
            Assert.Equal(3, sight.GetComponent<MeshFilter>().sharedMesh.vertexCount);
            Assert.Equal(LitMaterial.ShaderName, sight.GetComponent<MeshRenderer>().sharedMaterials[0].shader.name);
            var look = GunSights.Kinds["reflex"].Look;
            Close(N2U(look), sight.InverseTransformPoint(mount.Model.Find(GunNodes.SightSocket).position));
            Near(InHolder(gun.Holder, gun.Sight).y, InHolder(gun.Holder, gun.Holder.m_aSightLook).y);
            Assert.Equal(GunHold.SightLookFov(GunSights.Kinds["reflex"].Magnification, GunMount.Rules), gun.Weapon.m_itemFPSSettingsForGear.LookCameraFOVZoom);
        }
        finally
        {
            if (made != null) UnityEngine.Object.Destroy(made);
        }
    }

    // A lost hand node is waited for 3 s (the game may be rebuilding the gun), then refused.
    [Fact]
    public void ALostHandNodeIsWaitedForThenRefused()
    {
        using var gun = new TestGun(Player);
        var mount = GunMount.Create(gun.Holder, TestGun.Model(), new GunMountOptions { Name = "Caller.Lost" });
        var proxy = gun.Holder.m_aRightHand;
        gun.Holder.m_aRightHand = null;
        mount.Refresh();
        Started.Game.Frame(2f);
        mount.Refresh();
        Started.Game.Frame(1.5f);
        var refused = Assert.Throws<System.IO.InvalidDataException>(mount.Refresh);
        Assert.Contains("right missing", refused.Message);
        gun.Holder.m_aRightHand = proxy;
        mount.Refresh();
        mount.Release();
        Assert.Same(gun.Right, gun.Holder.m_aRightHand);
    }

    static N.Vector3 U2N(Vector3 v) => new(v.x, v.y, v.z);
    static Vector3 N2U(N.Vector3 v) => new(v.X, v.Y, v.Z);

    static string ShippedRules() => GunSights.Text(typeof(GunMount).Assembly, "ForgeVisual.Data.gun-hold.json");

    // The solve pins the model by the muzzle across, the sight (else the muzzle) in height and the
    // right hand along the gun; the hand frames sit back from the grips by the palm.
    [Theory]
    [InlineData(true, true)]
    [InlineData(true, false)]
    [InlineData(false, false)]
    public void TheHoldPinsTheModelByMuzzleSightAndRightHand(bool muzzle, bool sight)
    {
        var rules = GunHoldRules.Parse(ShippedRules()
            .Replace("\"palm\": { \"right\": [0, 0, 0], \"left\": [0, 0, 0] }", "\"palm\": { \"right\": [0.01, 0.02, 0.1], \"left\": [0, 0, 0.05] }")
            .Replace("\"shownScale\": 1", "\"shownScale\": 0.5"));
        var input = new GunHoldInput
        {
            NativeRight = new(0f, -0.05f, 0f), NativeLeft = new(0f, -0.03f, 0.3f),
            NativeMuzzle = muzzle ? new N.Vector3(0.01f, 0.05f, 0.6f) : null,
            NativeSight = sight ? new N.Vector3(0f, 0.1f, 0.1f) : null,
            ModelRight = new GunGrip(new(0f, -0.1f, 0f)), ModelLeft = new GunGrip(new(0f, -0.05f, 0.6f)),
            ModelMuzzle = new N.Vector3(0.02f, 0.06f, 1.2f), ModelSight = new N.Vector3(0f, 0.16f, 0.1f), ModelLength = 1.3f,
        };
        var hold = GunHold.Solve(input, rules);
        Assert.Equal(0.5f, hold.Scale);
        Assert.Equal(0.65f, hold.ShownLength, 5);
        var right = hold.Origin + input.ModelRight.Position * 0.5f;
        var muzzleAt = hold.Origin + input.ModelMuzzle.Value * 0.5f;
        Assert.Equal(input.NativeRight.Z, hold.Right.Position.Z, 5);
        Assert.Equal(muzzle ? input.NativeMuzzle.Value.X : input.NativeRight.X, muzzle ? muzzleAt.X : hold.Right.Position.X, 5);
        Assert.Equal(sight ? input.NativeSight.Value.Y : muzzle ? input.NativeMuzzle.Value.Y : input.NativeRight.Y,
            sight ? (hold.Origin + input.ModelSight.Value * 0.5f).Y : muzzle ? muzzleAt.Y : hold.Right.Position.Y, 5);
        Assert.True(N.Vector3.Distance(right - rules.RightPalm, hold.Right.Position) < 1e-5f);
        Assert.True(N.Vector3.Distance(hold.Origin + input.ModelLeft.Position * 0.5f - rules.LeftPalm, hold.Left.Position) < 1e-5f);
    }

    // Reach, pull into reach and the FOVs follow the rules' numbers.
    [Fact]
    public void ReachAndFovsFollowTheRules()
    {
        var rules = GunMount.Rules;
        Assert.Equal(GunReach.Ok, GunHold.Reach(0.5f, rules));
        Assert.Equal(GunReach.Near, GunHold.Reach(0.65f, rules));
        Assert.Equal(GunReach.Out, GunHold.Reach(0.71f, rules));
        Assert.True(N.Vector3.Distance(new N.Vector3(0f, 0f, 0.7f), GunHold.IntoReach(N.Vector3.Zero, new N.Vector3(0f, 0f, 1f), N.Vector3.UnitZ, rules)) < 1e-5f);
        Assert.Equal(53, GunHold.SightLookFov(2f, rules));
        Assert.Throws<ArgumentException>(() => GunHold.SightLookFov(0.5f, rules));
        Assert.Equal(55, GunHold.HipItemFov(49, rules));
    }

    // A table of the wrong kind or with a broken rule is refused whole.
    [Theory]
    [InlineData("hold", "\"forge-gun-hold\"", "\"forge-gun-grips\"")]
    [InlineData("hold", "\"min\": 0.3", "\"min\": 2")]
    [InlineData("hold", "\"near\": 0.6", "\"near\": 0.8")]
    [InlineData("hold", "\"openLookFov\": 90", "\"openLookFov\": 5")]
    [InlineData("hold", "\"rotation\": [0, 0, 0, 1] },\n      \"left\"", "\"rotation\": [0, 0, 0, 2] },\n      \"left\"")]
    [InlineData("kinds", "\"magnification\": 1", "\"magnification\": 0.5")]
    [InlineData("sights", "reflex", "periscope")]
    [InlineData("grips", "\"preset\":\"rifle\"", "\"preset\":\"\"")]
    [InlineData("grips", "\"preset\":\"rifle\"", "\"preset\":\"rifle\",\"rightHand\":[0,0,0]")]
    [InlineData("grips", "\"angle\":5", "\"angle\":1e39")]
    [InlineData("grips", "\"schemaVersion\":2", "\"schemaVersion\":1")]
    [InlineData("points", "\"muzzle\":[0,0,0.2]", "\"note\":1")]
    public void ABrokenTableIsRefused(string table, string from, string to)
    {
        string Text(string shipped) { Assert.Contains(from, shipped); return shipped.Replace(from, to); }
        Action parse = table switch
        {
            "hold" => () => GunHoldRules.Parse(Text(ShippedRules())),
            "kinds" => () => GunSights.ParseKinds(Text(GunSights.Text(typeof(GunMount).Assembly, "ForgeVisual.Data.sights.json"))),
            "sights" => () => GunSights.Parse(Text("""{"format":"forge-gun-sights","schemaVersion":1,"models":{"M":{"sight":"reflex","at":[0,0,0]}}}"""), GunSights.Kinds),
            "grips" => () => GunGrips.Parse(Text("""{"format":"forge-gun-grips","schemaVersion":2,"models":{"M":{"preset":"rifle","adjust":{"right":{"angle":5}}}}}""")),
            _ => () => GunPartPoints.Parse(Text("""{"format":"forge-gun-part-points","schemaVersion":1,"models":{"M":{"muzzle":[0,0,0.2]}}}""")),
        };
        Assert.IsType<FormatException>(Record.Exception(parse));
    }

    static GunPartPoint PartPoints(string row) =>
        GunPartPoints.Parse("{\"format\":\"forge-gun-part-points\",\"schemaVersion\":1,\"models\":{\"Part\":" + row + "}}").Models["Part"];

    // A caller fits a part (a suppressor with a fore grip) on the gun: the game's muzzle and
    // left hand follow the part's points, the arm IK goes onto the part's grip; release hands back.
    [Fact]
    public void GunPartMountPointsMuzzleAndLeftHandAtThePart()
    {
        using var gun = new TestGun(Player).Wield();
        var part = TestGun.Drawn(gun.Holder.transform, "Part", new Vector3(0f, 0.05f, 0.6f), new Vector3(0.04f, 0.04f, 0.2f)).transform;
        var mount = GunPartMount.Create(gun.Holder, part, PartPoints("""{"muzzle":[0,0,0.2],"leftHand":[0,-0.08,-0.25]}"""), "Caller.Suppressor");

        Assert.Same(mount, GunPartMount.Of(gun.Holder));
        var muzzle = gun.Holder.m_aMuzzle;
        Assert.Same(part, muzzle.parent);
        Assert.Same(muzzle, gun.Weapon.MuzzleAlign);
        Close(part.TransformPoint(new Vector3(0f, 0f, 0.2f)), muzzle.position);
        var proxy = gun.Holder.m_aLeftHand;
        Assert.Equal("Caller.Suppressor.LeftHandIK", proxy.name);
        Close(part.TransformPoint(new Vector3(0f, -0.08f, -0.25f)), proxy.position);
        Assert.Same(proxy, gun.Weapon.m_leftHandGripAlign);
        Assert.Same(proxy, Player.SyncIK.m_leftArmSolver.target);
        Assert.Same(gun.Sight, gun.Holder.m_aSightLook);
        // in first person the grip follows the live left hand too
        var at = proxy.position;
        gun.Left.localPosition += new Vector3(0f, 0.02f, 0f);
        Started.Game.Frame();
        Close(at + new Vector3(0f, 0.02f, 0f), proxy.position);

        mount.Release();
        Assert.Null(GunPartMount.Of(gun.Holder));
        Assert.Same(gun.Muzzle, gun.Holder.m_aMuzzle);
        Assert.Same(gun.Muzzle, gun.Weapon.MuzzleAlign);
        Assert.Same(gun.Left, gun.Holder.m_aLeftHand);
        Assert.Same(gun.Left, gun.Weapon.m_leftHandGripAlign);
        Assert.Same(gun.Left, Player.SyncIK.m_leftArmSolver.target);
        Assert.True(muzzle == null && proxy == null);
    }

    // The part's grip follows the live left hand; a left node the game respawns is adopted; a field
    // the game points elsewhere meanwhile is kept on release; fitting again replaces the part; a gun
    // without the node a point needs is refused untouched.
    [Fact]
    public void GunPartMountFollowsAdoptsKeepsReplacesAndRefuses()
    {
        using var gun = new TestGun(Player);
        var part = TestGun.Drawn(gun.Holder.transform, "Part", new Vector3(0f, 0.05f, 0.6f), new Vector3(0.04f, 0.04f, 0.2f)).transform;
        var first = GunPartMount.Create(gun.Holder, part, PartPoints("""{"muzzle":[0,0,0.2],"leftHand":[0,-0.08,-0.25]}"""), "Caller.A");
        var proxy = gun.Holder.m_aLeftHand;
        var at = proxy.position;
        gun.Left.localPosition += new Vector3(0.02f, 0f, 0f);
        Started.Game.Frame();
        Close(at + new Vector3(0.02f, 0f, 0f), proxy.position);

        var newLeft = TestGun.Node(gun.Holder.transform, "LeftHand2", gun.Left.localPosition);
        gun.Holder.m_aLeftHand = newLeft;
        gun.Holder.OnAllPartsSpawned();
        Assert.Same(proxy, gun.Holder.m_aLeftHand);
        var elsewhere = TestGun.Node(gun.Holder.transform, "GameMuzzle2", Vector3.zero);
        gun.Weapon.MuzzleAlign = elsewhere;

        var second = GunPartMount.Create(gun.Holder, part, PartPoints("""{"sight":[0,0.03,0]}"""), "Caller.B");
        Assert.Same(second, GunPartMount.Of(gun.Holder));
        Assert.True(proxy == null);
        Assert.Same(newLeft, gun.Holder.m_aLeftHand);
        Assert.Same(gun.Muzzle, gun.Holder.m_aMuzzle);
        Assert.Same(elsewhere, gun.Weapon.MuzzleAlign);
        Assert.Equal("SightLook", gun.Holder.m_aSightLook.name);
        second.Release();

        gun.Holder.m_aMuzzle = gun.Weapon.MuzzleAlign = null;
        Assert.Throws<System.IO.InvalidDataException>(() => GunPartMount.Create(gun.Holder, part, PartPoints("""{"muzzle":[0,0,0.2]}"""), "Caller.C"));
        Assert.Null(GunPartMount.Of(gun.Holder));
        Assert.Equal(0, part.childCount);
        Assert.Same(gun.Sight, gun.Holder.m_aSightLook);
    }

    // A holder moved under another weapon hands the first weapon's anchors and arm IK back.
    [Fact]
    public void GunPartMountHandsTheOldWeaponBackWhenItsHolderMoves()
    {
        using var gun = new TestGun(Player).Wield();
        using var other = new TestGun(Player, "OtherRifle");
        var part = TestGun.Drawn(gun.Holder.transform, "Part", new Vector3(0f, 0.05f, 0.6f), new Vector3(0.04f, 0.04f, 0.2f)).transform;
        var mount = GunPartMount.Create(gun.Holder, part, PartPoints("""{"muzzle":[0,0,0.2],"leftHand":[0,-0.08,-0.25]}"""), "Caller.Moved");
        gun.Holder.transform.SetParent(other.Weapon.transform, false);
        gun.Holder.OnAllPartsSpawned();

        Assert.Same(gun.Muzzle, gun.Weapon.MuzzleAlign);
        Assert.Same(gun.Left, gun.Weapon.m_leftHandGripAlign);
        Assert.Same(gun.Left, Player.SyncIK.m_leftArmSolver.target);
        Assert.Same(gun.Holder.m_aMuzzle, other.Weapon.MuzzleAlign);
        mount.Release();
        Assert.Same(other.Muzzle, other.Weapon.MuzzleAlign);
    }

    static PlayerAgent Remote(ulong lookup)
    {
        var agent = new GameObject("RemotePlayer" + lookup).AddComponent<PlayerAgent>();
        agent.Owner = new SNet_Player { Lookup = lookup };
        agent.Inventory = agent.gameObject.AddComponent<PlayerInventoryBase>();
        return agent;
    }

    static GameObject[] Copies() => UnityEngine.Object.FindObjectsOfType<GameObject>().Where(o => o.name == "ForgeVisual.HeldItem").ToArray();

    // A caller mirrors what the local player holds: a renderer copy of the wielded gun, placed
    // from the third-person body's item align by the hands, shadow-only on demand, hidden and destroyed
    // on demand.
    [Fact]
    public void HeldMirrorShowsACopyOfTheWieldedGun()
    {
        using var gun = new TestGun(Player).Wield();
        var before = Copies();
        var mirror = Models.MirrorHeld(Player, 5, "Caller.Mirror");
        mirror.Refresh();
        var root = Assert.Single(Copies().Except(before));
        Assert.Equal(new[] { "Receiver", "MagMesh" }, Enumerable.Range(0, root.transform.childCount).Select(i => root.transform.GetChild(i).name));
        Assert.All(root.GetComponentsInChildren<MeshRenderer>(true), r => Assert.Equal(5, r.gameObject.layer));
        Assert.False(mirror.Shown);

        var align = Player.PlayerSyncModel.ItemAlign;
        var modelHand = TestGun.Node(align, "ModelHand", new Vector3(1f, 0f, 0f));
        mirror.Place(Quaternion.identity, align, modelHand, 1f);
        Assert.True(mirror.Shown);
        Assert.True(mirror.TryMuzzle(out var muzzle));
        Close(modelHand.TransformPoint(gun.Weapon.transform.InverseTransformPoint(gun.Muzzle.position)), muzzle);
        mirror.ShadowOnly(true);
        Assert.All(root.GetComponentsInChildren<MeshRenderer>(true), r => Assert.Equal(UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly, r.shadowCastingMode));
        mirror.Hide();
        Assert.False(mirror.Shown);
        Assert.False(mirror.TryMuzzle(out _));
        mirror.Destroy();
        Assert.True(root == null);
        UnityEngine.Object.Destroy(modelHand.gameObject);
    }

    // No copy while the gear still spawns; a mount on the gun makes a new copy of the model (not of the
    // parts it hides); a weapon put away and taken out again gets its kept copy back.
    [Fact]
    public void HeldMirrorWaitsForTheGearCopiesTheMountAndKeepsCopies()
    {
        var agent = Remote(78);
        using var gun = new TestGun(agent).Wield();
        using var other = new TestGun(agent, "TestPistol");
        var mirror = Models.MirrorHeld(agent, 5, "Caller.Mirror2");
        var before = Copies();
        gun.Weapon.m_gearSpawnComplete = false;
        mirror.Refresh();
        Assert.Empty(Copies().Except(before));
        gun.Holder.OnAllPartsSpawned();
        mirror.Refresh();
        var stock = Assert.Single(Copies().Except(before));

        GunMount.Create(gun.Holder, TestGun.Model(), new GunMountOptions { Name = "Caller.Mirrored" });
        mirror.Refresh();
        Assert.True(stock == null);
        var modelled = Assert.Single(Copies().Except(before));
        Assert.Equal(new[] { "Body", "MagBody" }, Enumerable.Range(0, modelled.transform.childCount).Select(i => modelled.transform.GetChild(i).name));

        agent.Inventory.WieldedItem = other.Weapon;
        mirror.Refresh();
        agent.Inventory.WieldedItem = gun.Weapon;
        mirror.Refresh();
        Assert.Equal(2, Copies().Except(before).Count());
        Assert.True(modelled != null);
        agent.Inventory.WieldedSlot = InventorySlot.HolsterSlot;
        mirror.Refresh();
        mirror.Place(Quaternion.identity, agent.transform, agent.transform, 1f);
        Assert.False(mirror.Shown);
        mirror.Destroy();
        UnityEngine.Object.Destroy(agent.gameObject);
    }
}
