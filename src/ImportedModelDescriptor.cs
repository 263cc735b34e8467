using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ForgeVisual;

/// <summary>One texture the descriptor carries: its bytes' SHA-256 and its size.</summary>
public sealed record ImportedTexture(string Sha256, int Width, int Height);

/// <summary>One bone of a skeleton: a name (unique), its parent's index (-1 only for the
/// root, each one's parent earlier in the list), and its rest pose as a 4x4 matrix,
/// 16 finite numbers.</summary>
public sealed record ImportedBone(string Name, int Parent, float[] Rest);

/// <summary>An imported model descriptor, parsed and checked IN FULL before anything is
/// made of it: one mesh, the submeshes naming ranges of its indices, the materials the
/// submeshes use, and the textures the materials image. Format 1 is a rigid model - no
/// skeleton; format 2 is a SKINNED model: its mesh carries four influences per vertex (a bone
/// index and a weight) and its descriptor carries the skeleton - every bone's name, parent
/// and rest pose.</summary>
public sealed class ImportedModelDescriptor
{
    /// <summary>
    /// A rigid model's format number; the mesh header's second uint32 must match it.
    /// </summary>
    public const int Format = 1;

    /// <summary>A skinned model's format: the rigid model's sections, then 24 bytes per
    /// vertex of influences (four uint16 bone indices, then four float32 weights).</summary>
    public const int SkinnedFormat = 2;

    public const int MaxVertices = 1_000_000;
    public const int MaxIndices = 3_000_000;
    public const int MaxMaterials = 32;
    public const int MaxTextures = 32;
    public const int MaxTextureSide = 4096;

    /// <summary>Bound on a skeleton's bone count.</summary>
    public const int MaxBones = 256;

    /// <summary>
    /// Only Parse calls this, so every array handed in has already passed its checks.
    /// </summary>
    private ImportedModelDescriptor(string key, string meshSha256, int vertices, int indices,
        ImportedSubmesh[] submeshes, ImportedMaterial[] materials, ImportedTexture[] textures, ImportedBone[] bones)
    {
        Key = key;
        MeshSha256 = meshSha256;
        Vertices = vertices;
        Indices = indices;
        Submeshes = submeshes;
        // Summed once here; Parse has already kept this total at or under 3,000,000, so the int
        // cannot overflow.
        foreach (var s in submeshes)
            DrawnIndices += s.IndexCount;
        Materials = materials;
        Textures = textures;
        Bones = bones;
        // One material with a normal map is enough to make EstimatedBytes charge tangents for
        // every vertex.
        foreach (var material in materials)
            HasNormalMap |= material.NormalTexture >= 0;
    }

    /// <summary>The re-serialised descriptor: the model's key.</summary>
    public string Key { get; }

    /// <summary>The mesh's SHA-256.</summary>
    public string MeshSha256 { get; }

    public int Vertices { get; }
    public int Indices { get; }

    /// <summary>The indices the submeshes DRAW in all; a range listed twice counts twice.</summary>
    public int DrawnIndices { get; }
    public IReadOnlyList<ImportedSubmesh> Submeshes { get; }
    public IReadOnlyList<ImportedMaterial> Materials { get; }
    public IReadOnlyList<ImportedTexture> Textures { get; }

    /// <summary>The skeleton, in the order the mesh's bone indices refer to it; null for a
    /// rigid model (format 1).</summary>
    public IReadOnlyList<ImportedBone> Bones { get; }

    /// <summary>Any material carries a normal map.</summary>
    public bool HasNormalMap { get; }

    /// <summary>What this model may occupy: the mesh bytes plus a full mip chain of
    /// every texture.</summary>
    public long EstimatedBytes
    {
        get
        {
            // 32 bytes for the vertex attributes, 16 more where a normal map needs tangents,
            // 32 for a skinned model's four influences; 4 bytes for every index DRAWN.
            var bytes = (long)Vertices * (HasNormalMap ? 48 : 32)
                + (long)DrawnIndices * 4
                + (Bones == null ? 0 : (long)Vertices * 32);
            // Example: one 1024x1024 texture adds 1024*1024*16/3 = 5,592,405 bytes, on top of the
            // mesh.
            foreach (var texture in Textures)
                // a full mip chain adds a third; PER TEXTURE.
                bytes += (long)texture.Width * texture.Height * 16 / 3;
            return bytes;
        }
    }

    /// <summary>
    /// Returns null and sets failure at the first rule broken; on success failure stays default.
    /// Checks run in order, textures before materials and materials before submeshes, because each
    /// later section indexes into the one before it.
    /// </summary>
    public static ImportedModelDescriptor Parse(string json, out ImportedModelFailure failure)
    {
        failure = default;
        Document? root;
        // A JSON null literal deserialises to null without throwing, which is why the null check
        // follows.
        try { root = JsonSerializer.Deserialize<Document>(json); }
        catch (JsonException e)
        {
            failure = Refuse("the descriptor is not valid JSON: " + e.Message);
            return null;
        }
        if (root == null)
        {
            failure = Refuse("the descriptor is empty");
            return null;
        }
        if (root.format != Format && root.format != SkinnedFormat)
        {
            failure = Refuse("descriptor format " + root.format + " is not " + Format + " or " + SkinnedFormat);
            return null;
        }
        // Both directions are refused: a skin under format 1, and format 2 with no skin.
        if ((root.skin != null) != (root.format == SkinnedFormat))
        {
            failure = Refuse("a skeleton comes with format " + SkinnedFormat + " and only with it");
            return null;
        }
        if (root.mesh == null || !IsHash(root.mesh.sha256))
        {
            failure = Refuse("the mesh has no SHA-256");
            return null;
        }
        if (root.mesh.vertices < 3 || root.mesh.vertices > MaxVertices)
        {
            failure = Refuse("the mesh has " + root.mesh.vertices + " vertices (3 to " + MaxVertices + ")");
            return null;
        }
        // Whole triangles only: 3,000,000 is the largest count allowed and is itself a multiple of
        // 3.
        if (root.mesh.indices < 3 || root.mesh.indices > MaxIndices || root.mesh.indices % 3 != 0)
        {
            failure = Refuse("the mesh has " + root.mesh.indices + " indices (a multiple of 3 up to " + MaxIndices + ")");
            return null;
        }

        // A missing textures array counts as zero textures, which is allowed; materials then may
        // not reference any.
        var textures = new ImportedTexture[root.textures?.Length ?? 0];
        if (textures.Length > MaxTextures)
        {
            failure = Refuse("more than " + MaxTextures + " textures");
            return null;
        }
        for (var i = 0; i < textures.Length; i++)
        {
            // Non-null here because a null array made Length 0 and the loop does not run.
            var t = root.textures![i];
            if (t == null || !IsHash(t.sha256))
            {
                failure = Refuse("texture " + i + " has no SHA-256");
                return null;
            }
            // Each side is bounded on its own, so the largest texture is 4096x4096.
            if (t.width is < 1 or > MaxTextureSide || t.height is < 1 or > MaxTextureSide)
            {
                failure = Refuse("texture " + i + " is " + t.width + "x" + t.height
                    + " (1 to " + MaxTextureSide + " a side)");
                return null;
            }
            textures[i] = new ImportedTexture(t.sha256, t.width, t.height);
        }

        // A missing materials array counts as zero and is refused below.
        var materials = new ImportedMaterial[root.materials?.Length ?? 0];
        // At least one material, bounded.
        if (materials.Length is < 1 or > MaxMaterials)
        {
            failure = Refuse("the model needs 1 to " + MaxMaterials + " materials, it lists " + materials.Length);
            return null;
        }
        for (var i = 0; i < materials.Length; i++)
        {
            var entry = root.materials![i];
            if (entry == null)
            {
                failure = Refuse("material " + i + " is empty");
                return null;
            }
            // A blank name is replaced only for messages and the material record; the key keeps
            // the JSON as parsed.
            var name = string.IsNullOrEmpty(entry.name) ? "material " + i : entry.name;
            // The baseColor is a factor between 0 and 1, where 1 is the texture as it is.
            var color = entry.baseColor;
            if (color == null || color.Length != 4 || !Unit(color))
            {
                failure = Refuse(name + ": baseColor must be four numbers from 0 to 1");
                return null;
            }
            if (entry.texture < -1 || entry.texture >= textures.Length)
            {
                failure = Refuse(name + ": texture " + entry.texture + " is not listed");
                return null;
            }
            // Exact comparison with 1 is intended: any tint at all is refused when a texture is
            // set.
            if (entry.texture >= 0 && (color[0] != 1 || color[1] != 1 || color[2] != 1 || color[3] != 1))
            {
                failure = Refuse(name + ": a texture carries the colour, so baseColor must be white");
                return null;
            }
            // metallic defaults to 0 and roughness to 1 when absent, so omitting them passes.
            if (!Unit(entry.metallic) || !Unit(entry.roughness))
            {
                failure = Refuse(name + ": metallic and roughness must be from 0 to 1");
                return null;
            }
            // A null alpha means opaque; the comparison is ordinal and case-sensitive, so "Mask"
            // is refused.
            var isMask = entry.alpha == "mask";
            var isGlass = entry.alpha == "glass";
            if (entry.alpha != null && entry.alpha != "opaque" && !isMask && !isGlass)
            {
                failure = Refuse(name + ": alpha '" + entry.alpha + "' is not opaque, mask or glass");
                return null;
            }
            if (isGlass && (entry.texture >= 0 || entry.normalTexture >= 0 || entry.metalTexture >= 0
                || entry.emissiveColor != null || entry.emissiveTexture >= 0))
            {
                failure = Refuse(name + ": a glass pane is one flat tint, with no texture, map or emission");
                return null;
            }
            // cutoff is checked for every material, even where it is not a mask, with a default of
            // 0.5.
            if (!Unit(entry.cutoff))
            {
                failure = Refuse(name + ": cutoff must be from 0 to 1");
                return null;
            }
            if (isMask && entry.texture < 0)
            {
                failure = Refuse(name + ": a cut-out needs a texture to cut by");
                return null;
            }
            if (entry.normalTexture < -1 || entry.normalTexture >= textures.Length)
            {
                failure = Refuse(name + ": normal texture " + entry.normalTexture + " is not listed");
                return null;
            }
            if (entry.metalTexture < -1 || entry.metalTexture >= textures.Length)
            {
                failure = Refuse(name + ": metal texture " + entry.metalTexture + " is not listed");
                return null;
            }
            // Non-negative and finite.
            var emissive = entry.emissiveColor ?? new float[3];
            // An absent emissiveColor becomes three zeros, so it passes here and only fails with
            // an emission map.
            if (emissive.Length != 3 || !Array.TrueForAll(emissive, v => v >= 0f && float.IsFinite(v)))
            {
                failure = Refuse(name + ": emissiveColor must be three finite numbers of 0 or more");
                return null;
            }
            if (entry.emissiveTexture < -1 || entry.emissiveTexture >= textures.Length)
            {
                failure = Refuse(name + ": emissive texture " + entry.emissiveTexture + " is not listed");
                return null;
            }
            // An emission map needs a colour to modulate: a zero factor would still load, but
            // it is a map contributing nothing and is refused as the mistake it is.
            if (entry.emissiveTexture >= 0 && emissive[0] <= 0 && emissive[1] <= 0 && emissive[2] <= 0)
            {
                failure = Refuse(name + ": an emission map needs a non-zero emissiveColor");
                return null;
            }
            // Colour arrays are cloned so the record shares no array with the deserialised
            // document.
            materials[i] = new ImportedMaterial(
                name,
                (float[])color.Clone(),
                entry.texture,
                entry.metallic,
                entry.roughness,
                isMask,
                entry.cutoff,
                entry.normalTexture,
                entry.metalTexture,
                (float[])emissive.Clone(),
                entry.emissiveTexture,
                isGlass);
        }

        var submeshes = new ImportedSubmesh[root.submeshes?.Length ?? 0];
        if (submeshes.Length == 0)
        {
            failure = Refuse("the model has no submesh");
            return null;
        }
        // The INDICES THE SUBMESHES DRAW, counted against one budget as the ranges are read,
        // so the sum never grows past it.
        const long IndexBudget = 3_000_000;
        // A long, so adding counts of up to int.MaxValue cannot wrap before the budget test.
        var drawn = 0L;
        for (var i = 0; i < submeshes.Length; i++)
        {
            var entry = root.submeshes![i];
            if (entry == null)
            {
                failure = Refuse("submesh " + i + " is empty");
                return null;
            }
            // start is a multiple of 3, so every range begins on a triangle boundary; the long sum
            // keeps start + count from overflowing.
            if (entry.start < 0 || entry.count < 3 || entry.count % 3 != 0 || entry.start % 3 != 0
                || (long)entry.start + entry.count > root.mesh.indices)
            {
                failure = Refuse("submesh " + i + " (" + entry.start + ", " + entry.count
                    + ") is not whole triangles inside the " + root.mesh.indices + " indices");
                return null;
            }
            if (entry.material < 0 || entry.material >= materials.Length)
            {
                failure = Refuse("submesh " + i + " names the unknown material " + entry.material);
                return null;
            }
            submeshes[i] = new ImportedSubmesh(entry.start, entry.count, entry.material);
            // The budget is checked after each addition, so a bad total fails at the first submesh
            // to cross it.
            drawn += entry.count;
            if (drawn > IndexBudget)
            {
                failure = Refuse("the submeshes draw " + drawn + " indices in all (up to " + IndexBudget
                    + "); a range listed twice counts twice");
                return null;
            }
        }

        // A skeleton in the order the mesh's bone indices refer to it. Every parent is an
        // EARLIER bone, which lets the loader create the hierarchy with one pass and no search.
        // Names are unique: two bones sharing one name could not be told apart.
        ImportedBone[] bones = null;
        if (root.skin != null)
        {
            var skeleton = root.skin.bones;
            if (skeleton == null || skeleton.Length is < 1 or > MaxBones)
            {
                failure = Refuse("a skeleton needs 1 to " + MaxBones + " bones");
                return null;
            }
            bones = new ImportedBone[skeleton.Length];
            // Ordinal comparison: names differing only in case count as different bones.
            var names = new HashSet<string>(StringComparer.Ordinal);
            for (var i = 0; i < skeleton.Length; i++)
            {
                var entry = skeleton[i];
                if (entry == null || string.IsNullOrEmpty(entry.name) || !names.Add(entry.name))
                {
                    failure = Refuse("bone " + i + " has no name of its own");
                    return null;
                }
                // Parent must be below i, so bone 0 can only have -1; later bones may also use -1
                // as extra roots.
                if (entry.parent < -1 || entry.parent >= i)
                {
                    failure = Refuse(entry.name + ": its parent " + entry.parent + " is not an earlier bone");
                    return null;
                }
                var rest = entry.rest;
                if (rest == null || rest.Length != 16 || !Array.TrueForAll(rest, float.IsFinite))
                {
                    failure = Refuse(entry.name + ": rest must be sixteen finite numbers");
                    return null;
                }
                // rest is cloned so later changes to the document cannot reach the bone.
                bones[i] = new ImportedBone(entry.name, entry.parent, (float[])rest.Clone());
            }
        }

        // The key is the RE-SERIALISED parse result, not the request bytes: a source
        // differing only in field order would otherwise become two cache records of one model.
        return new ImportedModelDescriptor(
            JsonSerializer.Serialize(root),
            root.mesh.sha256,
            root.mesh.vertices,
            root.mesh.indices,
            submeshes,
            materials,
            textures,
            bones);
    }

    private static ImportedModelFailure Refuse(string detail) =>
        new(ImportedModelCodes.Descriptor, detail);

    private static bool Unit(float value) => value >= 0f && value <= 1f;
    private static bool Unit(float[] values)
    {
        foreach (var value in values)
        {
            if (!Unit(value))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Only lowercase hex is accepted, so an uppercase hash is refused rather than normalised.
    /// </summary>
    private static bool IsHash(string text) =>
        text != null && text.Length == 64 && text.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'));

    /// <summary>
    /// Property names are lower-case to match the JSON keys, because the serializer matches names
    /// case-sensitively by default.
    /// </summary>
    private sealed class Document
    {
        public int format { get; set; }
        public MeshEntry mesh { get; set; }
        public SubmeshEntry[] submeshes { get; set; }
        public MaterialEntry[] materials { get; set; }
        public TextureEntry[] textures { get; set; }
        public SkinEntry skin { get; set; }
    }

    private sealed class SkinEntry
    {
        public BoneEntry[] bones { get; set; }
    }

    private sealed class BoneEntry
    {
        public string name { get; set; }
        public int parent { get; set; }
        public float[] rest { get; set; }
    }

    private sealed class MeshEntry
    {
        public string sha256 { get; set; }
        public int vertices { get; set; }
        public int indices { get; set; }
    }

    private sealed class SubmeshEntry
    {
        public int start { get; set; }
        public int count { get; set; }
        public int material { get; set; }
    }

    private sealed class TextureEntry
    {
        public string sha256 { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }

    /// <summary>
    /// Initialisers supply the defaults for keys left out of the JSON; -1 means no texture.
    /// </summary>
    private sealed class MaterialEntry
    {
        public string name { get; set; }
        public float[] baseColor { get; set; }
        public int texture { get; set; } = -1;
        public float metallic { get; set; }
        public float roughness { get; set; } = 1f;
        public string alpha { get; set; }
        public float cutoff { get; set; } = 0.5f;
        public int normalTexture { get; set; } = -1;
        public int metalTexture { get; set; } = -1;
        public float[] emissiveColor { get; set; }
        public int emissiveTexture { get; set; } = -1;
    }
}
