/*
 * Exercises lit-material creation, surface painting, slot and bone splitting and skin rebinding on
 * meshes, renderers and rigs built here. Tests that create materials first touch Started.Game so
 * the game's shaders exist. Fixtures compose: Body gives a six-vertex mesh with up to three
 * submeshes, Weighted adds bone weights to it, and Drawn puts a mesh on a renderer. Rig, Skin and
 * Parts build a part skeleton with skins, a target body rig and a bone map keyed by transform
 * pointer. Tests check both the success result and the exact refusal string, and that a refusal
 * leaves its inputs as they were.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Player;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace ForgeVisual.Tests;

// Lit and surface looks and skin rebind, on meshes and rigs the test builds as a
// caller mod would.
public class SurfacePacksTests
{
    /// <summary>
    /// Property IDs read back in assertions; _ShadingType is read by name instead.
    /// </summary>
    static readonly int Cutoff = Shader.PropertyToID("_Cutoff"), MainTex = Shader.PropertyToID("_MainTex"),
        ColorId = Shader.PropertyToID("_Color"), BumpMap = Shader.PropertyToID("_BumpMap"),
        Metallic = Shader.PropertyToID("_MetallicGlossMap"), Fps = Shader.PropertyToID("_SupportsFPSRendering");

    /// <summary>
    /// Textures are named so assertions can tell which one ended up in a slot by its name alone.
    /// </summary>
    static Texture2D Map(string name) => new(4, 4) { name = name };

    /// <summary>
    /// No cut-out, and the refusal reason is dropped, so a failed create shows up only later as a
    /// null material.
    /// </summary>
    static Material Lit(string name) => LitMaterial.Create(name, Map(name + " albedo"), Map(name + " metal"), false, 0f, out _);

    // Six vertices; submesh 0 is triangles (0,1,2) and (0,3,4), submesh 1 is (3,4,5), submesh 2 (0,1,5).
    static Mesh Body(int subMeshes = 3)
    {
        var mesh = new Mesh { name = "body" };
        mesh.vertices = Enumerable.Range(0, 6).Select(i => new Vector3(i, 0f, 0f)).ToArray();
        // subMeshCount has to be set before SetTriangles can target an index; with subMeshes 2 the
        // third part, (0,1,5), is never written.
        mesh.subMeshCount = subMeshes;
        int[][] parts = [[0, 1, 2, 0, 3, 4], [3, 4, 5], [0, 1, 5]];
        for (int i = 0; i < subMeshes; i++) mesh.SetTriangles(parts[i], i);
        return mesh;
    }

    /// <summary>
    /// Materials are assigned in order, so slot i draws submesh i of the mesh.
    /// </summary>
    static MeshRenderer Drawn(Mesh mesh, params Material[] materials)
    {
        var part = new GameObject("Part") { layer = 7 };
        part.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = part.AddComponent<MeshRenderer>();
        renderer.sharedMaterials = materials;
        return renderer;
    }

    [Fact]
    public void ALitMaterialIsPaintedAndItsLeftOutSlotDrawsOnlyShadow()
    {
        _ = Started.Game;
        // Cut-out on with threshold 0.4 should give _Cutoff 0.4, shading type 4 and the
        // _ALPHATEST_ON keyword; why stays null on success.
        var lit = LitMaterial.Create("Armour", Map("albedo"), Map("metal"), true, 0.4f, out var why);
        Assert.Null(why);
        Assert.Equal(LitMaterial.ShaderName, lit.shader.name);
        Assert.Equal((0.4f, 4f, "albedo"), (lit.GetFloat(Cutoff), lit.GetFloat("_ShadingType"), lit.GetTexture(MainTex).name));
        Assert.True(lit.IsKeywordEnabled("_ALPHATEST_ON"));

        // A tint of (1, 0.5, 0) with no glow moves the result onto the surface shader while
        // carrying the metallic map across.
        var painted = SurfaceLook.Paint(lit, new SurfaceAppearance([1f, 0.5f, 0f], null, 0f));
        Assert.Equal(Glow.SurfaceShader, painted.shader.name);
        Assert.Equal("metal", painted.GetTexture(Metallic).name);
        // Rounding to three places absorbs float error in the stored tint.
        Assert.True(SurfaceLook.ReadTint(painted, out var tint, out _));
        Assert.Equal([1f, 0.5f, 0f], tint.Select(c => MathF.Round(c, 3)));

        // With Body(2), submesh 0 draws (0,1,2),(0,3,4) with the painted material and submesh 1
        // draws (3,4,5) with the lit one, which is the slot left out.
        var renderer = Drawn(Body(2), painted, lit);
        var mesh = renderer.GetComponent<MeshFilter>().sharedMesh;
        // The visible mesh drops to one submesh, and the left-out triangles (3,4,5) move to a
        // child twin that only casts shadows, so the hidden part still shadows.
        var split = SurfaceLook.LeaveOutSlots(renderer, [painted, lit], [false, true], out _);
        Assert.Equal(1, renderer.GetComponent<MeshFilter>().sharedMesh.subMeshCount);
        Assert.Equal([painted], renderer.sharedMaterials.ToArray());
        var twin = split.ShadowObject.GetComponent<MeshRenderer>();
        Assert.Equal((ShadowCastingMode.ShadowsOnly, lit, renderer.transform), (twin.shadowCastingMode, twin.sharedMaterial, twin.transform.parent));
        Assert.Equal([3, 4, 5], split.ShadowObject.GetComponent<MeshFilter>().sharedMesh.GetTriangles(0).ToArray());

        // PutBack must restore the very mesh instance it replaced and destroy the twin; Unity's
        // overloaded == reports destroyed objects as null.
        SurfaceLook.PutBack(renderer, split);
        Assert.Same(mesh, renderer.GetComponent<MeshFilter>().sharedMesh);
        Assert.True(split.ShadowObject == null && twin == null);
        UnityEngine.Object.Destroy(renderer.gameObject);
    }

    [Fact]
    public void ALitMaterialIsRefusedWithoutTheGearShaderOrItsCutOut()
    {
        _ = Started.Game;
        // Renaming the real shader hides it from Shader.Find, and a bare shader carrying the gear
        // name with only _MainTex is what Create then finds.
        var gear = Shader.Find(LitMaterial.ShaderName);
        gear.name = "unloaded";
        var bare = new Shader(LitMaterial.ShaderName, "_MainTex");
        try
        {
            // The bare shader lacks a cut-out property, so a cut-out request is refused with a
            // reason, while a request without cut-out still succeeds.
            Assert.Null(LitMaterial.Create("Cut", Map("a"), Map("m"), true, 0.5f, out var why));
            Assert.Equal("the gear shader has no cut-out", why);
            Assert.NotNull(LitMaterial.Create("Whole", Map("a"), Map("m"), false, 0f, out why));
            // Once the bare shader is destroyed nothing has the gear name, so Create reports the
            // shader as not loaded yet.
            UnityEngine.Object.Destroy(bare);
            Assert.Null(LitMaterial.Create("Early", Map("a"), Map("m"), false, 0f, out why));
            Assert.Equal("the game's gear shader is not loaded yet", why);
        }
        finally { gear.name = LitMaterial.ShaderName; UnityEngine.Object.Destroy(bare); }
        // Glass uses its own shader, the transparent queue 3000 and keeps the colour including its
        // 0.5 alpha.
        var glass = LitMaterial.Glass("Visor", new Color(0.2f, 0.4f, 0.6f, 0.5f));
        Assert.Equal((LitMaterial.GlassShaderName, 3000, new Color(0.2f, 0.4f, 0.6f, 0.5f)), (glass.shader.name, glass.renderQueue, glass.color));
    }

    [Fact]
    public void FirstPersonAndWorldCopiesAreKeptUntilTheirSourceGoes()
    {
        _ = Started.Game;
        var world = Lit("Kept");
        // One first-person copy is cached per world material, so a second call returns the same
        // object.
        var first = LitMaterial.FirstPerson(world);
        Assert.Same(first, LitMaterial.FirstPerson(world));
        Assert.True(first.IsKeywordEnabled(PlayerBackpackManager.ENABLE_FPS_RENDERING));
        // Both materials carry _SupportsFPSRendering 1, so the copy is told apart only by the
        // keyword and its name suffix.
        Assert.Equal((1f, 1f, "Kept (first person)"), (world.GetFloat(Fps), first.GetFloat(Fps), first.name));
        // ForWorld hands a world material back as is and maps a first-person material to its own
        // cached world copy with the keyword off.
        Assert.Same(world, LitMaterial.ForWorld(world));
        var back = LitMaterial.ForWorld(first);
        Assert.False(back.IsKeywordEnabled(PlayerBackpackManager.ENABLE_FPS_RENDERING));
        Assert.Same(back, LitMaterial.ForWorld(first));

        // Destroying the cached copy makes the next call build a new one instead of returning the
        // dead object.
        UnityEngine.Object.Destroy(first);
        var again = LitMaterial.FirstPerson(world);
        Assert.True(again != null && !ReferenceEquals(again, first));
        // Destroying the source and sweeping drops its cache entry and destroys the copy made from
        // it.
        UnityEngine.Object.Destroy(world);
        LitMaterial.SweepDead();
        Assert.True(again == null);
    }

    [Fact]
    public void PaintKeepsTheBodysOpacityAndGlowAndScalesGlowOnTheSurfaceShader()
    {
        _ = Started.Game;
        var source = Lit("Plate");
        // Alpha 0.5, a normal map and a grey glow are set on the source so Paint can be checked to
        // keep each of them.
        source.SetColor(ColorId, new Color(1f, 1f, 1f, 0.5f));
        source.SetTexture(BumpMap, Map("relief"));
        Glow.Write(source, new Color(0.2f, 0.2f, 0.2f, 1f));

        // The tint (0,1,0) replaces only RGB: colour becomes (0,1,0,0.5), the relief map and grey
        // glow carry over, and self-illumination is switched on.
        var tinted = SurfaceLook.Paint(source, new SurfaceAppearance([0f, 1f, 0f], null, 0f));
        Assert.Equal(new Color(0f, 1f, 0f, 0.5f), tinted.GetColor(ColorId));
        Assert.Equal("relief", tinted.GetTexture(BumpMap).name);
        Assert.Equal(new Color(0.2f, 0.2f, 0.2f, 1f), tinted.GetColor(Glow.EmissiveColor));
        Assert.True(tinted.IsKeywordEnabled("ENABLE_SELF_ILLUM"));

        // With a tint the result is on the surface shader, and the emissive colour stays (1,0,0,1)
        // although the strength is 50.
        var glowing = SurfaceLook.Paint(source, new SurfaceAppearance([0f, 1f, 0f], [1f, 0f, 0f], 50f));
        Assert.Equal(new Color(1f, 0f, 0f, 1f), glowing.GetColor(Glow.EmissiveColor));
        // Without a tint the copy stays on the gear shader with the "(Forge look)" suffix, and
        // strength 2 is multiplied in: (1,0,0) × 2 gives (2,0,0,1).
        var copy = SurfaceLook.Paint(source, new SurfaceAppearance(null, [1f, 0f, 0f], 2f));
        Assert.Equal(("Plate (Forge look)", LitMaterial.ShaderName), (copy.name, copy.shader.name));
        Assert.Equal(new Color(2f, 0f, 0f, 1f), copy.GetColor(Glow.EmissiveColor));
        // Carried onto a shader with only the game's emissive properties, the emissive keyword turns it on.
        var emissiveOnly = new Material(new Shader("Test/Emissive", "_EmissiveColor", "_EmissiveMap"));
        Glow.Preserve(source, emissiveOnly);
        Assert.True(emissiveOnly.IsKeywordEnabled("ENABLE_EMISSIVE") && !emissiveOnly.IsKeywordEnabled("ENABLE_SELF_ILLUM"));
        // Only an appearance that sets nothing at all, invisibility and slots included, is empty.
        Assert.True(new SurfaceAppearance(null, null, 0f).Empty);
        Assert.False(new SurfaceAppearance(null, null, 0f, Invisible: true).Empty);
        Assert.False(new SurfaceAppearance(null, null, 0f, Slots: [new SurfaceSlot(1, [1f, 0f, 0f], null, 0f, null)]).Empty);
        // Sprites/Default has no emissive properties, so asking it for glow throws with the
        // model-glow-unsupported message.
        var plain = new Material(Shader.Find("Sprites/Default"));
        Assert.Equal("model-glow-unsupported", Assert.Throws<InvalidOperationException>(() => SurfaceLook.Paint(plain, new SurfaceAppearance(null, [1f, 0f, 0f], 1f))).Message);
    }

    [Theory]
    [InlineData(0, 1, 2, 0)]   // all one group
    [InlineData(1, 2, 2, 2)]   // two of three carry it
    [InlineData(2, 1, 2, 2)]
    [InlineData(1, 2, 3, 1)]   // all different: the first vertex's group
    public void ATriangleGoesToTheGroupMostOfItsVerticesAreIn(int a, int b, int c, int owner)
    {
        // A zero first argument stands for every vertex in group 0; Split takes triangle indices,
        // one group per vertex and a group count of 4, and returns one index array per group.
        int[] groups = a == 0 ? [0, 0, 0] : [a, b, c];
        var split = SurfaceLook.Split([0, 1, 2], groups, 4);
        // The whole triangle must land in the owner group, and the total of three indices proves
        // it landed nowhere else; for (1,2,3) no group has a majority, so the first vertex's group
        // 1 wins.
        Assert.Equal([0, 1, 2], split[owner]);
        Assert.Equal(3, split.Sum(g => g.Length));
    }

    [Fact]
    public void TheHeaviestBoneWinsEarlierOnATieAndNoWeightFallsBack()
    {
        // Equal weights 0.5 on bones 7 and 8 pick 7, the earlier; weights 0.2, 0.3 and 0.5 pick 9;
        // all zero gives -1.
        Assert.Equal(7, SurfaceLook.PrimaryBone(7, 0.5f, 8, 0.5f, 9, 0f, 0, 0f));
        Assert.Equal(9, SurfaceLook.PrimaryBone(7, 0.2f, 8, 0.3f, 9, 0.5f, 0, 0f));
        Assert.Equal(-1, SurfaceLook.PrimaryBone(7, 0f, 8, 0f, 9, 0f, 0, 0f));
        // Primary bones [1,0,-1,5] through the map [0,1] with 2 as fallback: bone 1 maps to 1 and
        // bone 0 to 0, while -1 (no weight) and 5 (past the map) both fall to 2.
        Assert.Equal([1, 0, 2, 2], SurfaceLook.VertexGroups([1, 0, -1, 5], [0, 1], 2));
        // The expected string pins the exact key format built from the map, the count and both
        // flag lists.
        Assert.Equal("01|2g1s0", SurfaceLook.SplitKey([0, 1], 2, [false, true], [true]));
    }

    // Vertices 0-2 weigh on bone 0, 3-4 on bone 1, vertex 5 on nothing (the fallback group 1).
    static Mesh Weighted()
    {
        var mesh = Body(2);
        // Vertex 5 keeps bone 1 but with weight 0, so PrimaryBone returns -1 for it and the
        // fallback group applies.
        mesh.boneWeights = Enumerable.Range(0, 6).Select(i => new BoneWeight { boneIndex0 = i < 3 ? 0 : 1, weight0 = i < 5 ? 1f : 0f }).ToArray();
        return mesh;
    }

    [Fact]
    public void SplitByBonesDrawsEachGroupOfEachSubmeshApartAndLeavesOutHiddenOnes()
    {
        var mesh = Weighted();
        // Submesh 0's (0,1,2) goes to group 0, and its (0,3,4) goes to group 1 because two of its
        // vertices are there. Submesh 1's (3,4,5) goes to group 1 with vertex 5 in the fallback
        // group 1. That gives three output submeshes, the second holding (0,3,4).
        var split = SurfaceLook.SplitByBones(mesh, [0, 1], 2, 1, null, null, "body", out _);
        Assert.Equal([0, 0, 1], split.OriginSubMesh);
        Assert.Equal([0, 1, 1], split.Group);
        Assert.Equal([0, 3, 4], split.Result.GetTriangles(1).ToArray());
        // The source mesh is not modified; the split is a new mesh.
        Assert.Equal(2, mesh.subMeshCount);

        // With both flag lists set, only the piece from submesh 0, group 1 is left.
        var kept = SurfaceLook.SplitByBones(mesh, [0, 1], 2, 1, [true, false], [false, true], "body", out _);
        Assert.Equal([0], kept.OriginSubMesh);
        Assert.Equal([1], kept.Group);
    }

    [Theory]
    [InlineData("unreadable", "body mesh is not readable")]
    [InlineData("unweighted", "body has no bone weights")]
    [InlineData("bad vertex", "body submesh 1 names vertex 9 of 6")]
    [InlineData("ragged", "body submesh 1 is not whole triangles")]
    [InlineData("all hidden", "body has nothing left to draw")]
    public void SplitByBonesRefusesWhatItCannotSplit(string fault, string reason)
    {
        // Each fault is made on an otherwise valid mesh. UploadMeshData(true) makes it unreadable,
        // index 9 is past the six vertices, two indices are not whole triangles, and hiding both
        // groups leaves nothing; reasons name the mesh by the "body" label passed in.
        var mesh = fault == "unweighted" ? Body(2) : Weighted();
        if (fault == "unreadable") mesh.UploadMeshData(true);
        if (fault == "bad vertex") mesh.SetTriangles(new[] { 3, 4, 9 }, 1);
        if (fault == "ragged") mesh.SetTriangles(new[] { 3, 4 }, 1);
        Assert.Null(SurfaceLook.SplitByBones(mesh, [0, 1], 2, 1, fault == "all hidden" ? [true, true] : null, null, "body", out var why));
        Assert.Equal(reason, why);
    }

    [Fact]
    public void ASkinnedBodyLeavesOutSlotsOnABonedTwinAndRefusesABadSlotList()
    {
        _ = Started.Game;
        var materials = new[] { Lit("Slot0"), Lit("Slot1"), Lit("Slot2") };
        var skin = new GameObject("Skin").AddComponent<SkinnedMeshRenderer>();
        var bone = new GameObject("Bone").transform;
        skin.sharedMesh = Body();
        skin.bones = new[] { bone };
        skin.rootBone = bone;
        skin.sharedMaterials = materials;
        var mesh = skin.sharedMesh;

        // Two slots for three submeshes are refused with a reason; an all-false list also returns
        // null and leaves the mesh untouched, since nothing is left out.
        Assert.Null(SurfaceLook.LeaveOutSlots(skin, materials[..2], [false, true], out var why));
        Assert.Equal("2 slots for 3 submeshes", why);
        Assert.Null(SurfaceLook.LeaveOutSlots(skin, materials, [false, false, false], out _));
        Assert.Same(mesh, skin.sharedMesh);

        // Leaving out the middle slot keeps slots 0 and 2 on the skin and puts slot 1 on a skinned
        // twin sharing the same bones and root bone, so its shadow follows the rig.
        var split = SurfaceLook.LeaveOutSlots(skin, materials, [false, true, false], out _);
        Assert.Equal([materials[0], materials[2]], skin.sharedMaterials.ToArray());
        var twin = split.ShadowObject.GetComponent<SkinnedMeshRenderer>();
        Assert.Equal((bone, bone, materials[1]), (twin.bones[0], twin.rootBone, twin.sharedMaterial));
        // A different mesh is swapped in before PutBack so the restore can be seen to happen only
        // while the skin still holds the mesh the split made.
        var other = new Mesh();
        skin.sharedMesh = other;
        SurfaceLook.PutBack(skin, split);
        Assert.Same(other, skin.sharedMesh);     // something else's mesh is left alone
        UnityEngine.Object.Destroy(skin.gameObject);
    }

    // A rig: root, Hip one unit up, Spine above it; a part's skins bound to its bones at rest.
    static (Transform Root, Transform Hip, Transform Spine) Rig(string name, float spine)
    {
        var root = new GameObject(name).transform;
        var hip = new GameObject("Hip").transform;
        hip.SetParent(root, false);
        // Hip sits one unit above the root and Spine sits at the given height above Hip, so two
        // rigs built with different heights differ only in pose.
        hip.localPosition = new Vector3(0f, 1f, 0f);
        var top = new GameObject("Spine").transform;
        top.SetParent(hip, false);
        top.localPosition = new Vector3(0f, spine, 0f);
        return (root, hip, top);
    }

    static SkinnedMeshRenderer Skin(string name, Transform under, params Transform[] bones)
    {
        var go = new GameObject(name);
        go.transform.SetParent(under, false);
        go.transform.localPosition = new Vector3(0f, 0f, 0.2f);
        var skin = go.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = new Mesh { name = name, vertices = new[] { Vector3.zero } };
        // Bindposes are taken at rest as bone worldToLocal times the skin's localToWorld, with the
        // skin offset 0.2 forward so its transform is not its bone's.
        skin.sharedMesh.bindposes = bones.Select(b => b.worldToLocalMatrix * go.transform.localToWorldMatrix).ToArray();
        skin.bones = bones;
        skin.rootBone = bones[0];
        return skin;
    }

    // A part (its own skeleton and two skins, the second on both bones) and a body rig to move onto.
    static (Transform Part, Transform Source, SkinnedMeshRenderer Skin, SkinnedMeshRenderer Skin2, Transform[] Target, Dictionary<nint, Transform> Map) Parts(float targetSpine)
    {
        var part = new GameObject("Part").transform;
        var source = Rig("Skeleton", 0.5f);
        source.Root.SetParent(part, false);
        var target = Rig("Body", targetSpine);
        // A skin on the body rig binds both target bones, which gives BindRest something under the
        // target root to read.
        Skin("BodySkin", target.Root, target.Hip, target.Spine);
        // Keys are source bone pointers and values the target bones; the source root is left out
        // of the map.
        var map = new Dictionary<nint, Transform> { [source.Hip.Pointer] = target.Hip, [source.Spine.Pointer] = target.Spine };
        return (part, source.Root, Skin("Skin", part, source.Hip), Skin("Skin2", part, source.Hip, source.Spine), [target.Root, target.Hip, target.Spine], map);
    }

    [Fact]
    public void RebindMovesAPartsSkinsOntoABodysBonesAtRest()
    {
        var (part, source, skin, skin2, target, map) = Parts(0.5f);

        // Tolerance is 0.001, and the callback builds each rebound mesh with WithBindposes. Skin
        // has one bone and Skin2 two, so the result counts 2 renderers and 1 + 2 = 3 bones.
        var fault = SkinRebind.Rebind(part, source, SkinRebind.BindRest(target[0]), map, 0.001f, (_, mesh, binds) => SkinRebind.WithBindposes(mesh, binds), out var result);

        Assert.Null(fault);
        Assert.Equal((2, 3), (result.Renderers, result.Bones));
        Assert.True(result.PositionError < 1e-4f && result.BasisError < 1e-4f);
        Assert.Equal(new[] { target[1], target[2] }, skin2.bones.ToArray());
        Assert.Equal((target[1], "Skin2 (Forge skin)"), (skin2.rootBone, skin2.sharedMesh.name));
        // The target bone's world matrix times the new bindpose must equal the skin's own world
        // matrix, so the part stays exactly where it was at rest.
        var skinned = target[2].localToWorldMatrix * skin2.sharedMesh.bindposes[1];
        for (int i = 0; i < 16; i++) Assert.Equal(skin2.transform.localToWorldMatrix[i], skinned[i], 4);
    }

    [Theory]
    [InlineData("no skin", "deform-no-renderer")]
    [InlineData("no mesh", "deform-mesh-missing")]
    [InlineData("binds", "deform-bindpose-mismatch:Skin2")]
    [InlineData("unmapped", "deform-bone-unmapped:Spine")]
    [InlineData("no rest", "deform-target-bind-missing:Spine")]
    [InlineData("posed", "deform-pose-mismatch:Spine")]
    public void RebindRefusesAndLeavesThePartUntouched(string fault, string expected)
    {
        // For "posed" the target spine sits at 0.7 against the source's 0.5, far beyond the 0.001
        // tolerance.
        var (part, source, skin, skin2, target, map) = Parts(fault == "posed" ? 0.7f : 0.5f);
        var rest = SkinRebind.BindRest(target[0]);
        var bones = skin.bones.ToArray();
        // A bare object has no skinned renderers at all.
        if (fault == "no skin") part = new GameObject("Bare").transform;
        if (fault == "no mesh") skin2.sharedMesh = null;
        // One bindpose for Skin2's two bones does not match its bone count.
        if (fault == "binds") skin2.sharedMesh.bindposes = new[] { Matrix4x4.identity };
        // Removing the map entry for Skin2's Spine leaves a bone with no target.
        if (fault == "unmapped") map.Remove(skin2.bones[1].Pointer);
        // Removing the target spine's rest entry leaves no rest pose to compare against.
        if (fault == "no rest") rest.Remove(target[2].Pointer);

        // A refusal returns the code, keeps the result at default and leaves Skin's bones and mesh
        // name as they were.
        Assert.Equal(expected, SkinRebind.Rebind(part, source, rest, map, 0.001f, (_, mesh, binds) => SkinRebind.WithBindposes(mesh, binds), out var result));
        Assert.Equal(default, result);
        Assert.Equal(bones, skin.bones.ToArray());
        Assert.Equal("Skin", skin.sharedMesh.name);
    }
}
