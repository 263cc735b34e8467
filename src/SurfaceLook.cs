/*
 * Builds and undoes per-renderer changes to how a body is drawn. SplitByBones turns a mesh into a
 * copy whose submeshes each hold one bone group's triangles of one source submesh. It uses
 * PrimaryBone, VertexGroups and Split to give every vertex, and then every triangle, a single
 * group. LeaveOutSlots runs it twice with a single group: the kept material slots stay drawn, the
 * rest go to a shadow-only child from ShadowTwin, and PutBack reverses that swap. Paint and
 * Recolour make new materials from a source, tinted and given glow, and destroy that material if a
 * later step throws. The only shared state is the cached shader and property IDs.
 */
using ForgeCore;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace ForgeVisual;

// The look a body wears: which bone group each vertex belongs to, which group owns a
// triangle whose vertices are split between groups, and the materials it is drawn with.
public static class SurfaceLook
{
    /// <summary>
    /// Property IDs are looked up once and reused by every material call below.
    /// </summary>
    private static readonly int ColorId = Shader.PropertyToID("_Color");
    private static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
    private static readonly int MetallicGlossMap = Shader.PropertyToID("_MetallicGlossMap");
    /// <summary>
    /// Set by Recolour from its lookup; while it stays null, each Recolour searches by name again.
    /// </summary>
    private static Shader _surfaceShader;
    /// <summary>
    /// Picks the bone with the strictly greatest weight, and a tie keeps the earlier bone. When no
    /// weight is above zero the result is -1. For example, weights 0.4, 0.4, 0.2, 0 give bone0.
    /// </summary>
    public static int PrimaryBone(int bone0, float weight0, int bone1, float weight1, int bone2, float weight2, int bone3, float weight3)
    {
        int vote = -1;
        float heaviest = 0f;
        if (weight0 > heaviest) { heaviest = weight0; vote = bone0; }
        if (weight1 > heaviest) { heaviest = weight1; vote = bone1; }
        if (weight2 > heaviest) { heaviest = weight2; vote = bone2; }
        if (weight3 > heaviest) vote = bone3;
        return vote;
    }
    /// <summary>
    /// Maps each vertex's primary bone to its group. A bone of -1, or one past the end of
    /// groupOfBone, takes fallback. Group values pass through as given, with no check against a
    /// group count.
    /// </summary>
    public static int[] VertexGroups(int[] primaryBone, int[] groupOfBone, int fallback)
    {
        int[] groups = new int[primaryBone.Length];
        for (int vertex = 0; vertex < groups.Length; vertex++)
        {
            int bone = primaryBone[vertex];
            groups[vertex] = bone >= 0 && bone < groupOfBone.Length ? groupOfBone[bone] : fallback;
        }
        return groups;
    }

    // A group that owns no triangle gets an empty list.
    public static int[][] Split(int[] triangles, int[] vertexGroup, int groupCount)
    {
        if (triangles.Length % 3 != 0)
            throw new ArgumentException("a triangle list holds whole triangles", nameof(triangles));
        // Two passes. The first chooses each triangle's owner and counts triangles per group, so
        // every output array is allocated at its exact size. The second copies the triangles in
        // their original order.
        int[] triangleCount = new int[groupCount];
        int[] owner = new int[triangles.Length / 3];
        for (int triangle = 0; triangle < owner.Length; triangle++)
        {
            int a = vertexGroup[triangles[triangle * 3]];
            int b = vertexGroup[triangles[triangle * 3 + 1]];
            int c = vertexGroup[triangles[triangle * 3 + 2]];
            // The group held by two of the three vertices wins, and when all three differ the
            // first vertex's group is taken. Groups (2,5,5) give 5, (3,1,3) give 3 and (1,2,3)
            // give 1. A group outside 0..groupCount-1 throws on the count below.
            int chosen = a == b || a == c ? a : (b == c ? b : a);
            owner[triangle] = chosen;
            triangleCount[chosen]++;
        }
        int[][] split = new int[groupCount][];
        for (int group = 0; group < groupCount; group++) split[group] = new int[triangleCount[group] * 3];
        int[] written = new int[groupCount];
        for (int triangle = 0; triangle < owner.Length; triangle++)
        {
            int group = owner[triangle];
            // written[group] is where the next triangle of that group starts, so after the loop
            // each array is exactly full.
            Array.Copy(triangles, triangle * 3, split[group], written[group], 3);
            written[group] += 3;
        }
        return split;
    }
    // Which split a mesh made, so the same bone groups, group count and hidden groups and
    // submeshes give the same key.
    public static string SplitKey(int[] groupOfBone, int groupCount, bool[] hiddenGroup, bool[] hiddenSubMesh)
    {
        // Each bone group becomes one character, then come '|' and the group count, then 'g' plus
        // each hidden group index and 's' plus each hidden submesh index. Groups {0,1,1}, count 2,
        // group 1 hidden and submesh 0 hidden give "011|2g1s0". A null array adds nothing.
        StringBuilder key = new StringBuilder(16 + (groupOfBone?.Length ?? 0));
        if (groupOfBone != null) foreach (int group in groupOfBone) key.Append((char)('0' + group));
        key.Append('|').Append(groupCount.ToString(CultureInfo.InvariantCulture));
        if (hiddenGroup != null)
            for (int group = 0; group < hiddenGroup.Length; group++) if (hiddenGroup[group]) key.Append('g').Append(group);
        if (hiddenSubMesh != null)
            for (int sub = 0; sub < hiddenSubMesh.Length; sub++) if (hiddenSubMesh[sub]) key.Append('s').Append(sub);
        return key.ToString();
    }
    public static Material Paint(Material source, SurfaceAppearance look)
    {
        Material material;
        // Without a tint the source is copied as it stands, shader included. With a tint, Recolour
        // builds a new material on the surface shader instead.
        if (look.Tint == null)
        {
            material = new Material(source);
            material.name = source.name + " (Forge look)";
        }
        else
        {
            material = Recolour(source, look.Tint);
        }
        try
        {
            if (look.GlowColor != null)
            {
                // The glow brightness is scaled by Glow.SurfaceEmissionPerBrightness only when
                // Glow.IsSurface reports a surface material, and by 1 otherwise.
                Glow.Write(material, Glow.Srgb(look.GlowColor, look.GlowBrightness * (Glow.IsSurface(material) ? Glow.SurfaceEmissionPerBrightness : 1f), 1f), null);
            }
            return material;
        }
        catch
        {
            // The material was created in this call, so it is destroyed before the exception goes
            // on, and the caller never receives a half-made one.
            UnityEngine.Object.Destroy(material);
            throw;
        }
    }
    public static void SetShadowOnly(Renderer renderer, bool shadowOnly)
    {
        renderer.shadowCastingMode = shadowOnly ? UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly : UnityEngine.Rendering.ShadowCastingMode.On;
    }

    // What the material already shows, in sRGB.
    public static bool ReadTint(Material material, out float[] srgb, out float alpha)
    {
        // On a false return srgb is an empty array and alpha is 1, so callers still get defined
        // values.
        srgb = Array.Empty<float>();
        alpha = 1f;
        if (material == null || !material.HasProperty(ColorId)) return false;
        Color linear = material.GetColor(ColorId);
        // The colour channels are converted from linear to sRGB, and alpha is passed through
        // unconverted.
        srgb = new[] { Glow.LinearToSrgb(linear.r), Glow.LinearToSrgb(linear.g), Glow.LinearToSrgb(linear.b) };
        alpha = linear.a;
        return true;
    }
    private static Material Recolour(Material source, float[] tint)
    {
        // Shader.Find looks the shader up by name and runs again on every call until it succeeds.
        Shader shader = _surfaceShader != null ? _surfaceShader : Shader.Find(Glow.SurfaceShader);
        _surfaceShader = shader;
        if (shader == null) throw new InvalidOperationException("model-surface-shader-unavailable");
        Material material = new Material(shader);
        material.name = source.name + " (Forge look)";
        try
        {
            if (!material.HasProperty(ColorId)) throw new InvalidOperationException("model-surface-colour-unavailable");
            // Only the normal and metallic-gloss maps are carried over, and only when both
            // materials have the property and the source holds a texture.
            CopyTexture(source, material, BumpMap);
            CopyTexture(source, material, MetallicGlossMap);
            // The body keeps its opacity and takes the hue.
            float alpha = source.HasProperty(ColorId) ? source.GetColor(ColorId).a : 1f;
            material.SetColor(ColorId, Glow.Srgb(tint, 1f, alpha));
            Glow.Preserve(source, material);
            return material;
        }
        catch
        {
            UnityEngine.Object.Destroy(material);
            throw;
        }
    }
    private static void CopyTexture(Material source, Material target, int property)
    {
        if (!source.HasProperty(property) || !target.HasProperty(property)) return;
        UnityEngine.Texture texture = source.GetTexture(property);
        if (texture != null) target.SetTexture(property, texture);
    }
    // A mesh whose submeshes each draw one group's triangles of one source submesh, with the
    // source submesh and the group of each, in the order they were written.
    public static SurfaceSplit SplitByBones(Mesh mesh, int[] groupOfBone, int groupCount, int fallbackGroup, bool[] hiddenGroup, bool[] hiddenSubMesh, string name, out string reason)
    {
        reason = string.Empty;
        // Each check returns null with a reason naming the mesh before any copy is made, so a
        // rejected mesh leaves nothing to clean up.
        if (!mesh.isReadable)
        {
            reason = name + " mesh is not readable";
            return null;
        }
        int subMeshes = mesh.subMeshCount;
        for (int sub = 0; sub < subMeshes; sub++)
        {
            // Only a plain triangle list is split: the other topologies have no triangle
            // meaning, and a base vertex would shift every index the mesh names.
            if (mesh.GetSubMesh(sub).topology != MeshTopology.Triangles || mesh.GetBaseVertex(sub) != 0)
            {
                reason = name + " submesh " + sub + " is not a plain triangle list";
                return null;
            }
        }
        int vertexCount = mesh.vertexCount;
        int[] vertexGroup;
        // With no bone groups every vertex is in group 0, so each submesh splits into a single
        // list. LeaveOutSlots relies on this to filter whole submeshes.
        if (groupOfBone == null)
        {
            vertexGroup = new int[vertexCount];
        }
        else
        {
            Il2CppStructArray<BoneWeight> weights = mesh.boneWeights;
            if (weights == null || weights.Length == 0)
            {
                reason = name + " has no bone weights";
                return null;
            }
            // vertexGroup is sized from the bone-weight array, and the index check below compares
            // each triangle index against that size.
            int[] primary = new int[weights.Length];
            for (int i = 0; i < primary.Length; i++)
            {
                BoneWeight w = weights[i];
                primary[i] = PrimaryBone(w.boneIndex0, w.weight0, w.boneIndex1, w.weight1, w.boneIndex2, w.weight2, w.boneIndex3, w.weight3);
            }
            vertexGroup = VertexGroups(primary, groupOfBone, fallbackGroup);
        }
        var originSubMeshes = new List<int>();
        var splitGroups = new List<int>();
        var groupTriangles = new List<int[]>();
        for (int sub = 0; sub < subMeshes; sub++)
        {
            // A hidden submesh is skipped before its triangles are read. An index past the end of
            // hiddenSubMesh counts as shown, and the same holds for hiddenGroup.
            if (hiddenSubMesh != null && sub < hiddenSubMesh.Length && hiddenSubMesh[sub]) continue;
            Il2CppStructArray<int> raw = mesh.GetTriangles(sub);
            int[] triangles = new int[raw.Length];
            for (int i = 0; i < triangles.Length; i++)
            {
                int vertex = raw[i];
                if (vertex < 0 || vertex >= vertexGroup.Length)
                {
                    reason = name + " submesh " + sub + " names vertex " + vertex + " of " + vertexGroup.Length;
                    return null;
                }
                triangles[i] = vertex;
            }
            if (triangles.Length % 3 != 0)
            {
                reason = name + " submesh " + sub + " is not whole triangles";
                return null;
            }
            int[][] split = Split(triangles, vertexGroup, groupCount);
            // Output is ordered by source submesh, then by group within it. Submesh 0 with
            // triangles in groups 0 and 2, and submesh 1 in group 1, give origins [0,0,1] and
            // groups [0,2,1].
            for (int group = 0; group < split.Length; group++)
            {
                if (split[group].Length == 0) continue;
                if (hiddenGroup != null && group < hiddenGroup.Length && hiddenGroup[group]) continue;
                // originSubMeshes collects the source submesh and splitGroups collects the group,
                // and they are passed to SurfaceSplit in that order.
                originSubMeshes.Add(sub);
                splitGroups.Add(group);
                groupTriangles.Add(split[group]);
            }
        }
        if (groupTriangles.Count == 0)
        {
            reason = name + " has nothing left to draw";
            return null;
        }
        // The copy keeps the source's vertices and attributes, and only its submeshes are
        // replaced. The source mesh itself is not changed.
        Mesh result = UnityEngine.Object.Instantiate(mesh);
        result.subMeshCount = groupTriangles.Count;
        for (int i = 0; i < groupTriangles.Count; i++)
        {
            // Bounds are not recomputed per submesh, and the base vertex is 0, matching the check
            // above. The overall bounds are copied from the source next.
            result.SetTriangles(new Il2CppStructArray<int>(groupTriangles[i]), i, false, 0);
        }
        result.bounds = mesh.bounds;
        return new SurfaceSplit(mesh, result, originSubMeshes.ToArray(), splitGroups.ToArray());
    }

    // A copy of the mesh that keeps the slots not left out, drawn with their materials in
    // order, and a shadow-only twin that draws the slots left out.
    public static SurfaceSplit LeaveOutSlots(Renderer renderer, Material[] materials, bool[] hiddenSlot, out string reason)
    {
        var skinned = renderer.TryCast<UnityEngine.SkinnedMeshRenderer>();
        var meshFilter = skinned == null ? renderer.GetComponent<UnityEngine.MeshFilter>() : null;
        // The shared mesh comes from a SkinnedMeshRenderer when the cast succeeds; any other
        // renderer needs a MeshFilter on the same object.
        Mesh mesh = skinned != null ? skinned.sharedMesh : meshFilter != null ? meshFilter.sharedMesh : null;
        if (mesh == null)
        {
            reason = "no mesh";
            return null;
        }
        if (mesh.subMeshCount != materials.Length)
        {
            reason = materials.Length + " slots for " + mesh.subMeshCount + " submeshes";
            return null;
        }
        // With one group and no bone groups, each shown slot becomes one submesh of its own
        // triangles and hidden slots are dropped. If every slot is hidden, this returns null with
        // the reason "nothing left to draw".
        SurfaceSplit drawn = SplitByBones(mesh, null, 1, 0, null, hiddenSlot, renderer.name, out reason);
        if (drawn == null) return null;
        bool[] leftOut = new bool[hiddenSlot.Length];
        for (int slot = 0; slot < leftOut.Length; slot++) leftOut[slot] = !hiddenSlot[slot];
        // The inverted flags keep only the hidden slots, for the shadow twin. When no slot is
        // hidden this split has nothing to draw, so the drawn split is destroyed and the whole
        // call returns null with that reason.
        SurfaceSplit shadow = SplitByBones(mesh, null, 1, 0, null, leftOut, renderer.name, out reason);
        if (shadow == null)
        {
            drawn.Destroy();
            return null;
        }
        drawn.Shadow = shadow;
        drawn.ShadowObject = ShadowTwin(renderer, shadow, materials);
        Material[] rendered = new Material[drawn.OriginSubMesh.Length];
        // Each kept submesh takes the material of the slot it came from. For example, slots 0 and
        // 2 of three, with slot 1 hidden, draw with materials 0 and 2.
        for (int slot = 0; slot < rendered.Length; slot++) rendered[slot] = materials[drawn.OriginSubMesh[slot]];
        if (skinned != null)
        {
            skinned.sharedMesh = drawn.Result;
        }
        else
        {
            meshFilter.sharedMesh = drawn.Result;
        }
        renderer.sharedMaterials = rendered;
        return drawn;
    }

    public static GameObject ShadowTwin(Renderer renderer, SurfaceSplit split, Material[] materials)
    {
        // The twin is a child on the renderer's layer, parented without keeping its world
        // position, so it sits at the renderer's own transform.
        GameObject twin = new GameObject(renderer.name + " (Forge shadow)") { layer = renderer.gameObject.layer };
        twin.transform.SetParent(renderer.transform, false);
        Material[] rendered = new Material[split.OriginSubMesh.Length];
        for (int slot = 0; slot < rendered.Length; slot++) rendered[slot] = materials[split.OriginSubMesh[slot]];
        Renderer twinRenderer;
        var source = renderer.TryCast<UnityEngine.SkinnedMeshRenderer>();
        if (source != null)
        {
            var skinned = twin.AddComponent<UnityEngine.SkinnedMeshRenderer>();
            skinned.sharedMesh = split.Result;
            // Sharing the bones, root bone and local bounds makes the twin deform and cull with
            // the source skeleton.
            skinned.bones = source.bones;
            skinned.rootBone = source.rootBone;
            skinned.localBounds = source.localBounds;
            twinRenderer = skinned;
        }
        else
        {
            twin.AddComponent<UnityEngine.MeshFilter>().sharedMesh = split.Result;
            twinRenderer = twin.AddComponent<UnityEngine.MeshRenderer>();
        }
        twinRenderer.sharedMaterials = rendered;
        SetShadowOnly(twinRenderer, true);
        return twin;
    }
    public static void PutBack(Renderer renderer, SurfaceSplit split)
    {
        // The shadow twin is destroyed and its reference cleared, so a second PutBack does not
        // destroy it again.
        if (split.ShadowObject != null)
        {
            UnityEngine.Object.Destroy(split.ShadowObject);
            split.ShadowObject = null;
        }
        var skinned = renderer.TryCast<UnityEngine.SkinnedMeshRenderer>();
        if (skinned != null)
        {
            // The source mesh goes back only while the renderer still shows this split's result,
            // so a mesh set by anything else since then is left in place.
            if (skinned.sharedMesh == split.Result) skinned.sharedMesh = split.Source;
            return;
        }
        var meshFilter = renderer.GetComponent<UnityEngine.MeshFilter>();
        if (meshFilter != null && meshFilter.sharedMesh == split.Result) meshFilter.sharedMesh = split.Source;
    }

    public static void SetDrawn(Renderer renderer, bool drawn)
    {
        // Only this renderer's drawing is switched, through forceRenderingOff. The component stays
        // enabled, and a shadow twin, being its own renderer, is not touched.
        renderer.forceRenderingOff = !drawn;
    }
}
