/*
 * These tests build models with ImportedModels from a JSON descriptor, FMSH mesh bytes and PNG
 * images, and cover ImageTextures, which decodes and caches PNGs by key. Helpers write each input
 * by hand: a real PNG with zlib data and CRCs, a one-triangle FMSH mesh, and descriptor JSON with
 * one value changed per case. The tests check the built mesh, materials, textures and bones, and
 * the byte estimate against the budget. They also check which refusals are remembered for a
 * descriptor and which are tried again. Each ImportedModels sits in a using so that its models are
 * destroyed.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using Xunit;

namespace ForgeVisual.Tests;

// Imported models (descriptor, FMSH mesh, PNG textures, spawn rigid or skinned) and ImageTextures.
public class ImportedTests
{
    /// <summary>
    /// Json ends each texture hash in its index, built from TexHash without its last character. The
    /// first eight characters of MeshHash appear in the log line and in the built mesh name.
    /// </summary>
    internal const string MeshHash = "aaaaaaaa00000000000000000000000000000000000000000000000000000000";
    internal const string TexHash = "bbbbbbbb00000000000000000000000000000000000000000000000000000000";
    static readonly int MainTex = Shader.PropertyToID("_MainTex"), Bump = Shader.PropertyToID("_BumpMap");

    // A PNG of w x h RGBA pixels, rows top-down, each pixel (x, y, x + y, 255).
    internal static byte[] Png(int w, int h, bool sabotage = false)
    {
        var raw = new MemoryStream();
        // leaveOpen keeps raw usable after disposing the zlib stream, which is what flushes the
        // compressed data into it.
        using (var z = new ZLibStream(raw, CompressionLevel.Fastest, true))
            for (int y = 0; y < h; y++)
            {
                // Each PNG scanline starts with filter type 0, meaning no filter.
                z.WriteByte(0);
                // The bytes written are (x*100, y*100, x+y, 255), so 2x2 pixel (1,0) is
                // (100,0,1,255). For widths up to 3 every value fits a byte.
                for (int x = 0; x < w; x++) z.Write([(byte)(x * 100), (byte)(y * 100), (byte)(x + y), 255]);
            }
        var png = new MemoryStream();
        // The fixed eight-byte PNG signature.
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        // IHDR holds big-endian width and height, 8 bits per channel, colour type 6 (RGBA) and
        // zero for compression, filter and interlace.
        Chunk(png, "IHDR", [.. Be(w), .. Be(h), 8, 6, 0, 0, 0]);
        // Three bytes that are no zlib stream, so decoding the image fails.
        Chunk(png, "IDAT", sabotage ? [1, 2, 3] : raw.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    /// <summary>
    /// Big-endian order, as PNG requires for lengths, sizes and CRCs.
    /// </summary>
    static byte[] Be(int v) => [(byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v];

    static void Chunk(Stream s, string type, byte[] data)
    {
        // The CRC covers the chunk type and data, but the length written before them is left out.
        byte[] body = [.. type.Select(c => (byte)c), .. data];
        uint crc = ~0u;
        foreach (var b in body)
        {
            crc ^= b;
            // This is bitwise CRC-32 with the reflected polynomial: -(crc & 1) is all ones only
            // when the low bit is set, so the polynomial is XORed in only then.
            for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320u & (uint)-(int)(crc & 1));
        }
        s.Write(Be(data.Length));
        s.Write(body);
        // The final inversion completes the standard CRC-32.
        s.Write(Be((int)~crc));
    }

    // An FMSH mesh: one triangle (0,0,0) (1,0,0) (0,1,0) facing -z; with weights, format 2 influences
    // per vertex (bones 0 and 1 weighted w0 and w1).
    internal static byte[] Mesh(int format = 1, float w0 = 0.25f, float w1 = 0.75f, int index2 = 2, float normalZ = -1f,
        uint magic = ImportedMesh.Magic, int headerVertices = 3)
    {
        var s = new BinaryWriter(new MemoryStream());
        // The header is magic, format, vertex count and index count 3. headerVertices lets a case
        // claim 4 vertices while only 3 follow.
        s.Write(magic); s.Write((uint)format); s.Write((uint)headerVertices); s.Write(3u);
        float[][] p = [[0, 0, 0], [1, 0, 0], [0, 1, 0]];
        foreach (var v in p)
        {
            foreach (var c in v) s.Write(c);
            // Each vertex is 8 floats (position, normal (0,0,normalZ) and UV taken from x and y),
            // that is 32 bytes. A format-1 mesh is 16 + 96 + 12 = 124 bytes.
            s.Write(0f); s.Write(0f); s.Write(normalZ);
            s.Write(v[0]); s.Write(v[1]);
        }
        s.Write(0u); s.Write(1u); s.Write((uint)index2);
        if (format == 2)
            for (int v = 0; v < 3; v++)
            {
                // Every vertex names bones 0 and 1 with weights w0 and w1, and the last two slots
                // are zero.
                s.Write((ushort)0); s.Write((ushort)1); s.Write((ushort)0); s.Write((ushort)0);
                s.Write(w0); s.Write(w1); s.Write(0f); s.Write(0f);
            }
        return ((MemoryStream)s.BaseStream).ToArray();
    }

    internal const string Textured = "{\"name\":\"paint\",\"baseColor\":[1,1,1,1],\"texture\":0}";

    // A descriptor with one triangle and one submesh; the material and the rest as given.
    internal static string Json(string material = Textured, int textures = 1, int format = 1, string skin = null,
        string submeshes = "{\"start\":0,\"count\":3,\"material\":0}", string hash = MeshHash, int width = 2) =>
        "{\"format\":" + format + ",\"mesh\":{\"sha256\":\"" + hash + "\",\"vertices\":3,\"indices\":3},"
        + "\"submeshes\":[" + submeshes + "],\"materials\":[" + material + "],\"textures\":["
        + string.Join(",", Enumerable.Range(0, textures).Select(i => "{\"sha256\":\"" + TexHash[..^1] + i + "\",\"width\":" + width + ",\"height\":2}"))
        + "]" + (skin == null ? "" : ",\"skin\":" + skin) + "}";

    /// <summary>
    /// Rest matrices put the root at x 1 and the tip at x 3 in model space, with translation in
    /// elements 12 to 14.
    /// </summary>
    internal const string TwoBones = "{\"bones\":[{\"name\":\"root\",\"parent\":-1,\"rest\":[1,0,0,0,0,1,0,0,0,0,1,0,1,0,0,1]},"
        + "{\"name\":\"tip\",\"parent\":0,\"rest\":[1,0,0,0,0,1,0,0,0,0,1,0,3,0,0,1]}]}";

    internal static ImportedModelDescriptor Parse(string json)
    {
        var d = ImportedModelDescriptor.Parse(json, out var failure);
        // The failure is the assertion message, so a broken descriptor shows why it was refused.
        Assert.True(d != null, failure.ToString());
        return d;
    }

    // Takes the game's shader of that name away, as before a level is built; entering the level again
    // brings it back.
    internal sealed class Unloaded : IDisposable
    {
        /// <summary>
        /// Destroys each loaded shader of that name until Shader.Find returns none.
        /// </summary>
        public Unloaded(string shader)
        {
            while (Shader.Find(shader) is { } loaded) UnityEngine.Object.Destroy(loaded);
        }
        /// <summary>
        /// Re-entering InLevel brings the shader back, rather than restoring the destroyed object.
        /// </summary>
        public void Dispose() => GameStateManager.ChangeState(eGameStateName.InLevel);
    }

    [Fact]
    public void RigidModelIsBuiltFromDescriptorMeshAndPngAndSpawned()
    {
        _ = Started.Game;
        using var models = new ImportedModels();
        var descriptor = Parse(Json());
        // One PNG goes in for each texture the descriptor lists.
        var result = models.Create(descriptor, Mesh(), [Png(2, 2)]);
        Assert.True(result.Ok, result.Failure.ToString());
        var parent = new GameObject("ImportedParent").transform;
        var prop = result.Model.Spawn(parent, "Prop");

        Assert.Same(parent, prop.transform.parent);
        var mesh = prop.GetComponent<MeshFilter>().sharedMesh;
        Assert.Equal(new Vector3(1, 0, 0), mesh.vertices[1]);
        Assert.Equal(new Vector3(0, 0, -1), mesh.normals[2]);
        Assert.Equal(new[] { 0, 1, 2 }, (int[])mesh.GetTriangles(0));
        // A rigid mesh is uploaded as not readable, while the skinned one below stays readable.
        Assert.False(mesh.isReadable);
        var material = prop.GetComponent<MeshRenderer>().sharedMaterials[0];
        Assert.Equal(LitMaterial.ShaderName, material.shader.name);
        var texture = (Texture2D)material.GetTexture(MainTex);
        Assert.Equal((2, 2), (texture.width, texture.height));
        Assert.Equal(FilterMode.Trilinear, texture.filterMode);
        // 3 vertices * 32 + 3 indices * 4 + a 2x2 texture's full mip chain (2*2*16/3).
        Assert.Equal(96 + 12 + 21, descriptor.EstimatedBytes);
        // With one model built, the resident count equals its estimate.
        Assert.Equal(descriptor.EstimatedBytes, models.ResidentBytes);
        // The same descriptor again gives the same model, counted once.
        Assert.Same(result.Model, models.Create(Parse(Json()), Mesh(), [Png(2, 2)]).Model);
        Assert.Equal(1, models.Count);

        models.Dispose();
        // Disposing destroys the spawned instance as well as the mesh and texture.
        Assert.True(prop == null && mesh == null && texture == null);
        UnityEngine.Object.Destroy(parent.gameObject);
    }

    [Fact]
    public void SkinnedModelSpawnsItsSkeletonWithBindPosesAndSortedWeights()
    {
        _ = Started.Game;
        using var models = new ImportedModels();
        // A grey baseColor is accepted here with no texture, while the tint case below, which has
        // texture 0, is refused.
        var descriptor = Parse(Json(textures: 0, material: "{\"baseColor\":[0.5,0.5,0.5,1]}", format: 2, skin: TwoBones));
        var result = models.Create(descriptor, Mesh(format: 2), []);
        Assert.True(result.Ok, result.Failure.ToString());
        Assert.True(result.Model.Skinned);
        var body = result.Model.Spawn();

        var skin = body.GetComponent<SkinnedMeshRenderer>();
        Transform[] bones = skin.bones;
        Assert.Equal(new[] { "root", "tip" }, bones.Select(b => b.name));
        Assert.Same(bones[0], skin.rootBone);
        Assert.Same(bones[0], bones[1].parent);
        // The tip's local x is its rest x 3 minus the root's 1.
        Assert.Equal(new Vector3(2, 0, 0), bones[1].localPosition);
        Assert.Equal(new Vector3(3, 0, 0), bones[1].position);
        // The bind pose inverts the rest matrix, so it moves the origin by -3.
        Assert.Equal(new Vector3(-3, 0, 0), skin.sharedMesh.bindposes[1].MultiplyPoint3x4(Vector3.zero));
        var weight = skin.sharedMesh.boneWeights[0];
        // Influences are sorted heaviest first: bone 0 at 0.25 and bone 1 at 0.75 read back with
        // bone 1 in slot 0.
        Assert.Equal((1, 0.75f, 0, 0.25f), (weight.boneIndex0, weight.weight0, weight.boneIndex1, weight.weight1));
        Assert.True(skin.sharedMesh.isReadable);
        // Skinned: vertex attributes plus influences, 3 * (32 + 32) + 12.
        Assert.Equal(3 * 64 + 12, descriptor.EstimatedBytes);
        UnityEngine.Object.Destroy(body);
    }

    [Theory]
    [InlineData("not json", "not valid JSON")]
    [InlineData("null", "empty")]
    [InlineData("{\"format\":3}", "format 3")]
    public void DescriptorThatIsNoModelIsRefused(string json, string detail) => Refused(json, detail);

    [Theory]
    [InlineData("format1-skin", "a skeleton comes with format 2")]
    [InlineData("format2-bare", "a skeleton comes with format 2")]
    [InlineData("upper-hash", "the mesh has no SHA-256")]
    [InlineData("tint", "baseColor must be white")]
    [InlineData("unlisted", "texture 1 is not listed")]
    [InlineData("mask", "a cut-out needs a texture")]
    [InlineData("Mask", "alpha 'Mask'")]
    [InlineData("glass", "a glass pane is one flat tint")]
    [InlineData("dark-emission", "an emission map needs a non-zero emissiveColor")]
    [InlineData("wide", "texture 0 is 4097x2")]
    [InlineData("no-material", "needs 1 to 32 materials")]
    [InlineData("outside", "is not whole triangles inside the 3 indices")]
    [InlineData("unknown-material", "unknown material 1")]
    [InlineData("twin-bones", "bone 1 has no name of its own")]
    [InlineData("late-parent", "root: its parent 0 is not an earlier bone")]
    public void DescriptorBreakingARuleIsRefused(string kind, string detail)
    {
        const string sub = "{\"start\":0,\"count\":3,\"material\":0}";
        // Each kind changes one thing. A skin without format 2 or the reverse, an upper-case hash,
        // a tint on a textured material, texture 1 of 1, a cut-out without texture, the
        // case-sensitive "Mask", a glass pane with a normal map, an emission map without colour,
        // width 4097, no material, a range past the indices, a second material that does not
        // exist, a duplicate bone name, and a root that names itself as parent.
        var json = kind switch
        {
            "format1-skin" => Json(skin: TwoBones),
            "format2-bare" => Json(format: 2),
            "upper-hash" => Json(hash: MeshHash.ToUpperInvariant()),
            "tint" => Json("{\"baseColor\":[1,1,0.9,1],\"texture\":0}"),
            "unlisted" => Json("{\"baseColor\":[1,1,1,1],\"texture\":1}"),
            "mask" => Json("{\"baseColor\":[1,1,1,1],\"alpha\":\"mask\"}"),
            "Mask" => Json("{\"baseColor\":[1,1,1,1],\"texture\":0,\"alpha\":\"Mask\"}"),
            "glass" => Json("{\"baseColor\":[1,1,1,0.3],\"alpha\":\"glass\",\"normalTexture\":0}"),
            "dark-emission" => Json("{\"baseColor\":[1,1,1,1],\"emissiveTexture\":0}"),
            "wide" => Json(width: 4097),
            "no-material" => Json(""),
            "outside" => Json(submeshes: "{\"start\":3,\"count\":3,\"material\":0}"),
            "unknown-material" => Json(submeshes: sub + ",{\"start\":0,\"count\":3,\"material\":1}"),
            "twin-bones" => Json(format: 2, skin: TwoBones.Replace("\"tip\"", "\"root\"")),
            _ => Json(format: 2, skin: TwoBones.Replace("\"parent\":-1", "\"parent\":0")),
        };
        Refused(json, detail);
    }

    static void Refused(string json, string detail)
    {
        // Every descriptor refusal comes as a null result with the Descriptor code; the detail is
        // matched as a substring.
        Assert.Null(ImportedModelDescriptor.Parse(json, out var failure));
        Assert.Equal(ImportedModelCodes.Descriptor, failure.Code);
        Assert.Contains(detail, failure.Detail);
    }

    [Fact]
    public void DescriptorKeyIgnoresFieldOrderAndDrawnRangesAreBudgeted()
    {
        var reordered = "{\"textures\":[{\"height\":2,\"width\":2,\"sha256\":\"" + TexHash[..^1] + "0\"}],\"materials\":[" + Textured
            + "],\"submeshes\":[{\"material\":0,\"count\":3,\"start\":0}],\"mesh\":{\"indices\":3,\"vertices\":3,\"sha256\":\"" + MeshHash + "\"},\"format\":1}";
        // The same fields in another order give the same key, so the cache does not depend on JSON
        // layout.
        Assert.Equal(Parse(Json()).Key, Parse(reordered).Key);

        // A range listed twice draws twice; a normal map charges tangents for every vertex.
        var twice = Parse(Json("{\"baseColor\":[1,1,1,1],\"normalTexture\":0}",
            submeshes: "{\"start\":0,\"count\":3,\"material\":0},{\"start\":0,\"count\":3,\"material\":0}"));
        Assert.Equal(6, twice.DrawnIndices);
        // A normal map costs 48 bytes per vertex (144), and drawn indices rather than mesh indices
        // are charged (6 * 4 = 24), plus 21 for the texture: 189.
        Assert.Equal(3 * 48 + 6 * 4 + 21, twice.EstimatedBytes);
        // Drawn indices past 3,000,000 in all are refused even though each range fits.
        var big = "{\"start\":0,\"count\":1500000,\"material\":0}";
        // Three ranges of 1,500,000 each fit the raised index count, but together they draw
        // 4,500,000.
        Refused(Json(submeshes: big + "," + big + "," + big).Replace("\"indices\":3", "\"indices\":1500000"), "the submeshes draw 4500000 indices");
    }

    [Theory]
    [InlineData("short", "the mesh is 121 bytes")]
    [InlineData("magic", "not a format-1 Forge mesh")]
    [InlineData("counts", "header disagrees")]
    [InlineData("index", "index 2 is 3, past the 3 vertices")]
    [InlineData("normal", "vertex 0 has no usable normal")]
    [InlineData("nan", "vertex 0 holds a number that is not finite")]
    [InlineData("weights", "bone weights that sum to 0.9")]
    [InlineData("bone", "names bone 1, past the 1 bones")]
    public void BadMeshIsRefusedAndTheRefusalRemembered(string kind, string detail)
    {
        _ = Started.Game;
        using var models = new ImportedModels();
        bool skinned = kind is "weights" or "bone";
        // One bone only, so a mesh naming bone 1 goes past it.
        var skin = kind == "bone" ? "{\"bones\":[{\"name\":\"root\",\"parent\":-1,\"rest\":[1,0,0,0,0,1,0,0,0,0,1,0,0,0,0,1]}]}" : TwoBones;
        var descriptor = Parse(skinned ? Json(textures: 0, material: "{\"baseColor\":[1,1,1,1]}", format: 2, skin: skin) : Json());
        // short cuts 124 bytes to 121; magic is wrong; the header claims 4 vertices; an index of 3
        // is past the vertices; a normal of length 0.4 is not usable; a NaN normal is not finite;
        // and the weights sum to 0.25 + 0.65.
        var mesh = kind switch
        {
            "short" => Mesh()[..^3],
            "magic" => Mesh(magic: 0x4853_4D47),
            "counts" => Mesh(headerVertices: 4),
            "index" => Mesh(index2: 3),
            "normal" => Mesh(normalZ: 0.4f),
            "nan" => Mesh(normalZ: float.NaN),
            "weights" => Mesh(format: 2, w1: 0.65f),
            _ => Mesh(format: 2),
        };
        // Skinned descriptors list no textures, so they get no PNG.
        var result = models.Create(descriptor, mesh, skinned ? [] : [Png(2, 2)]);
        Assert.False(result.Ok);
        Assert.Equal(ImportedModelCodes.Mesh, result.Failure.Code);
        Assert.Contains(detail, result.Failure.Detail);
        // The refusal would not change on a retry: good bytes now give the same answer.
        Assert.Equal(result.Failure, models.Create(descriptor, Mesh(format: skinned ? 2 : 1), skinned ? [] : [Png(2, 2)]).Failure);
        Assert.Contains(Started.Errors(), line => line.Contains("imported model aaaaaaaa was not built"));
    }

    [Fact]
    public void OverBudgetAndMissingShaderAreNotRememberedButOtherRefusalsAre()
    {
        _ = Started.Game;
        using var models = new ImportedModels(budgetBytes: 100);
        var descriptor = Parse(Json());
        var over = models.Create(descriptor, Mesh(), [Png(2, 2)]);
        Assert.Equal(ImportedModelCodes.OverBudget, over.Failure.Code);
        // 129 = 96 + 12 + 21, which is over the budget of 100 with nothing resident yet.
        Assert.Contains("129 bytes on top of 0 pass the budget of 100", over.Failure.Detail);
        // After setting the budget to 0, the 129-byte model below is built, so 0 lifts the limit.
        models.BudgetBytes = 0;
        // The gear shader only comes with a level's build; a miss is asked again once the level is in.
        using (new Unloaded(LitMaterial.ShaderName))
            Assert.Equal(ImportedModelCodes.ShaderUnavailable, models.Create(descriptor, Mesh(), [Png(2, 2)]).Failure.Code);
        // Neither the budget refusal nor the shader refusal was remembered, so this Create builds
        // the model.
        Assert.True(models.Create(descriptor, Mesh(), [Png(2, 2)]).Ok);
        Assert.Equal(129, models.ResidentBytes);

        var wrongCount = Parse(Json(textures: 2));
        Assert.Equal(ImportedModelCodes.TextureCount, models.Create(wrongCount, Mesh(), [Png(2, 2)]).Failure.Code);
        // Two PNGs would match, but the refusal for this descriptor was remembered.
        Assert.Equal(ImportedModelCodes.TextureCount, models.Create(wrongCount, Mesh(), [Png(2, 2), Png(2, 2)]).Failure.Code);
        Assert.Equal(1, models.Count);
    }

    [Theory]
    [InlineData("undecodable", ImportedModelCodes.TextureDecode, "image-decode-failed")]
    [InlineData("wrong-size", ImportedModelCodes.TextureDecode, "not 2x2")]
    [InlineData("cutout", ImportedModelCodes.CutoutUnsupported, "the gear shader has no cut-out")]
    [InlineData("glass", ImportedModelCodes.ShaderUnavailable, "glass shader is not loaded yet")]
    public void MaterialThatCannotBeMadeRefusesTheModelAndLeavesNothing(string kind, string code, string detail)
    {
        _ = Started.Game;
        // A gear shader without a cut-out, or no glass shader yet.
        var plain = kind == "cutout" ? new Shader(LitMaterial.ShaderName, "_MainTex", "_MetallicGlossMap") : null;
        using var unloaded = kind == "glass" ? new Unloaded(LitMaterial.GlassShaderName) : null;
        using var models = new ImportedModels();
        var material = kind switch
        {
            "cutout" => "{\"baseColor\":[1,1,1,1],\"texture\":0,\"alpha\":\"mask\"}",
            "glass" => "{\"baseColor\":[0.5,0.5,1,0.3],\"alpha\":\"glass\"},{\"baseColor\":[1,1,1,1]}",
            _ => Textured,
        };
        // undecodable keeps only the first 20 bytes, ending inside IHDR. wrong-size decodes as 3x2
        // where the descriptor says 2x2.
        var png = kind == "undecodable" ? Png(2, 2)[..20] : kind == "wrong-size" ? Png(3, 2) : Png(2, 2);
        var result = models.Create(Parse(Json(material)), Mesh(), [png]);
        Assert.Equal(code, result.Failure.Code);
        Assert.Contains(detail, result.Failure.Detail);
        UnityEngine.Object.Destroy(plain);
        // No mesh named after the hash remains, so a refusal at the material stage leaves nothing
        // built.
        Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Mesh>(), m => m.name == "Forge imported aaaaaaaa");
    }

    [Fact]
    public void NormalMetalAndEmissionMapsAreDecodedSetAndKept()
    {
        _ = Started.Game;
        using var models = new ImportedModels(keep: true);
        // Texture 1 serves as both normal and metal map. The emissive colour 100,50,0 reads back
        // with each channel divided by 100.
        var result = models.Create(Parse(Json("{\"baseColor\":[1,1,1,1],\"texture\":0,\"normalTexture\":1,\"metalTexture\":1,\"emissiveColor\":[100,50,0],\"emissiveTexture\":0}", textures: 2)),
            Mesh(), [Png(2, 2), Png(2, 2)]);
        Assert.True(result.Ok, result.Failure.ToString());
        var material = result.Model.Materials[0];
        var relief = (Texture2D)material.GetTexture(Bump);
        // Normal and metal data are decoded linear, while the base colour map below is not.
        Assert.True(relief.linear);
        Assert.Same(relief, material.GetTexture(Shader.PropertyToID("_MetallicGlossMap")));
        // With keep set, the material, texture and mesh all carry DontUnloadUnusedAsset.
        Assert.Equal(HideFlags.DontUnloadUnusedAsset, material.hideFlags & relief.hideFlags & result.Model.Mesh.hideFlags);
        Assert.False(((Texture2D)material.GetTexture(MainTex)).linear);
        Assert.Equal(new Color(1f, 0.5f, 0f, 1f), material.GetColor(Shader.PropertyToID("_EmissiveColor")));
    }

    [Fact]
    public void ImageTexturesDecodeOncePerKeyAndRememberFailures()
    {
        _ = Started.Game;
        using var images = new ImageTextures();
        Assert.True(images.TryGet("k", Png(2, 2), 2, 2, out var texture, out _, out _));
        // Rows are kept bottom-up: the PNG's top row (y = 0) is the texture's row 1.
        Assert.Equal(new Color32(100, 100, 2, 255), (Color32)texture.GetPixel(1, 0));
        // Texture row 1 holds the PNG's row 0, so pixel (1,1) is (100,0,1,255).
        Assert.Equal(new Color32(100, 0, 1, 255), (Color32)texture.GetPixel(1, 1));
        Assert.Equal(TextureWrapMode.Clamp, texture.wrapMode);
        // A cached key returns its texture without looking at the new bytes or their 3x3 size.
        Assert.True(images.TryGet("k", Png(3, 3), 2, 2, out var again, out _, out _));
        Assert.Same(texture, again);
        // A linear request under the same key decodes its own texture.
        Assert.True(images.TryGet("k", Png(2, 2), 2, 2, out var linear, out _, out _, linear: true));
        Assert.NotSame(texture, linear);

        Assert.False(images.TryGet("bad", Png(2, 2, sabotage: true), 2, 2, out var none, out var code, out var error));
        Assert.Equal(("image-decode-failed", true), (code, error != null));
        Assert.Null(none);
        // Remembered: good bytes under the failed key are not tried again.
        Assert.False(images.TryGet("bad", Png(2, 2), 2, 2, out _, out code, out error));
        // The remembered failure repeats its code, but the error is only given on the first
        // attempt.
        Assert.Equal(("image-decode-failed", null), (code, error));

        images.Dispose();
        // Dispose destroys every texture the cache made, linear ones included.
        Assert.True(texture == null && linear == null);
    }
}
