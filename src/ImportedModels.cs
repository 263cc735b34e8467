using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

/// Turns decoded models into spawnable, shareable Unity meshes. One mesh and one material array per model, so many
/// props of one model cost one mesh's worth of memory; the budget decides what happens when too many are resident.
public sealed class ImportedModels(long budgetBytes = 0, bool keep = false) : IDisposable {
	private readonly ImageTextures _images = new(true, keep);
	private readonly bool _keep = keep;
	private readonly Dictionary<string, ImportedModel> _models = new(StringComparer.Ordinal);
	private readonly Dictionary<string, ImportedModelFailure> _failures = new(StringComparer.Ordinal);

	/// Bytes a resident model may hold, <c>0</c> to limit nothing. Past it new models are refused with the
	/// error that names the limit instead of filling memory until the game falls over.
	public long BudgetBytes { get; set; } = budgetBytes;
	/// Estimated bytes of the models resident, as each descriptor states them.
	public long ResidentBytes { get; private set; }
	/// Models resident right now.
	public int Count => _models.Count;

	/// Builds a model, or returns why not. A refusal that would not change on a retry is remembered per model,
	/// and a refusal is an answer rather than an exception: the caller's prefab keeps its placeholder.
	public ImportedModelResult Create(ImportedModelDescriptor descriptor, byte[] mesh, IReadOnlyList<byte[]> textures) {
		string key = descriptor.Key;
		// A model already built is returned as it is. No second mesh is made and its bytes are not
		// counted again.
		if (_models.TryGetValue(key, out ImportedModel? existing)) return new(existing, default);
		// A remembered refusal is returned without another attempt.
		if (_failures.TryGetValue(key, out ImportedModelFailure failed))
			return new(null, failed);
		// A budget of 0 skips this check. The check runs before any decoding, so an over-budget
		// model costs no work. It is not remembered, so it can succeed once room frees up.
		if (BudgetBytes != 0 && ResidentBytes + descriptor.EstimatedBytes > BudgetBytes) {
			return Refuse(descriptor, new(ImportedModelCodes.OverBudget, descriptor.EstimatedBytes + " bytes on top of " + ResidentBytes + " pass the budget of " + BudgetBytes), false);
		}
		if (textures.Count != descriptor.Textures.Count)
			return Refuse(descriptor, new(ImportedModelCodes.TextureCount, "the descriptor lists " + descriptor.Textures.Count + " textures, " + textures.Count + " came"), true);
		ImportedMesh? data = ImportedMesh.Read(mesh, descriptor, out ImportedModelFailure failure);
		if (data is null) return Refuse(descriptor, failure, true);
		// The gear shader is only found after a level has loaded. A miss here is not remembered,
		// so a later call can still build the model.
		if (Shader.Find(LitMaterial.ShaderName) == null)
			return Refuse(descriptor, new(ImportedModelCodes.ShaderUnavailable, "the game's gear shader is not loaded yet; models show once a level has been built"), false);
		// Everything created below is destroyed again if the model turns out not to be worth keeping.
		List<UnityEngine.Object> owned = [];
		try {
			// Build adds every Unity object it creates to owned as it goes. That is why both the
			// failure path and the exception path can destroy partial work.
			ImportedModel? model = Build(descriptor, data, textures, owned, out failure);
			if (model is null) {
				foreach (UnityEngine.Object o in owned)
					if (o != null && !o.WasCollected) UnityEngine.Object.Destroy(o);
				return Refuse(descriptor, failure, true);
			}
			// Keep runs only on success, so refused models never leave kept objects behind.
			if (_keep)
				foreach (UnityEngine.Object o in owned) ForgeCore.Assets.Keep(o);
			_models.Add(key, model);
			// Bytes are counted only after the model is added. A refusal never raises
			// ResidentBytes.
			ResidentBytes += descriptor.EstimatedBytes;
			return new(model, default);
		} catch (Exception error) {
			foreach (UnityEngine.Object o in owned)
				if (o != null && !o.WasCollected) UnityEngine.Object.Destroy(o);
			return Refuse(descriptor, new(ImportedModelCodes.Build, error.Message), true);
		}
	}

	private ImportedModel? Build(ImportedModelDescriptor d, ImportedMesh data, IReadOnlyList<byte[]> pngs, List<UnityEngine.Object> owned, out ImportedModelFailure failure) {
		failure = default;
		// Past 65535 vertices a 16-bit index cannot reach every vertex, so 70000 vertices switch
		// to 32-bit indices. The name takes the first 8 characters of the hash, which must
		// therefore have at least 8.
		Mesh mesh = new() { name = "Forge imported " + d.MeshSha256[..8], indexFormat = d.Vertices > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16 };
		owned.Add(mesh);
		var positions = new Vector3[d.Vertices];
		var normals = new Vector3[d.Vertices];
		var uvs = new Vector2[d.Vertices];
		for (int v = 0; v < d.Vertices; v++) {
			positions[v] = new(data.Positions[v * 3], data.Positions[v * 3 + 1], data.Positions[v * 3 + 2]);
			normals[v] = new(data.Normals[v * 3], data.Normals[v * 3 + 1], data.Normals[v * 3 + 2]);
			uvs[v] = new(data.Uvs[v * 2], data.Uvs[v * 2 + 1]);
		}
		mesh.vertices = new(positions);
		mesh.normals = new(normals);
		mesh.uv = new(uvs);
		mesh.subMeshCount = d.Submeshes.Count;
		for (int s = 0; s < d.Submeshes.Count; s++) {
			var triangles = new int[d.Submeshes[s].IndexCount];
			Array.Copy(data.Indices, d.Submeshes[s].IndexStart, triangles, 0, triangles.Length);
			mesh.SetTriangles(new Il2CppStructArray<int>(triangles), s);
		}
		mesh.RecalculateBounds();
		if (d.HasNormalMap) mesh.RecalculateTangents();
		// Bind poses are the inverses of the bones' rest matrices.
		Matrix4x4[]? rest = null;
		if (d.Bones is not null) {
			rest = new Matrix4x4[d.Bones.Count];
			var bindposes = new Matrix4x4[rest.Length];
			for (int b = 0; b < rest.Length; b++) {
				float[] m = d.Bones[b].Rest;
				// Rest holds the bone's rest matrix as 16 floats, filled column by column: m[0..3]
				// becomes the first column. Its inverse is what goes into bindposes, while the
				// uninverted matrix is what travels with the model.
				rest[b] = new(new(m[0], m[1], m[2], m[3]), new(m[4], m[5], m[6], m[7]), new(m[8], m[9], m[10], m[11]), new(m[12], m[13], m[14], m[15]));
				bindposes[b] = rest[b].inverse;
			}
			mesh.boneWeights = new(Weights(data));
			mesh.bindposes = new(bindposes);
		}
		// Static geometry gives up its CPU copy once uploaded; skinned geometry keeps it readable.
		mesh.UploadMeshData(markNoLongerReadable: rest is null);
		var materials = new Material[d.Materials.Count];
		for (int m = 0; m < materials.Length; m++) {
			ImportedMaterial spec = d.Materials[m];
			if (spec.Glass) {
				// Glass parts take the game's glass shader, tinted by the base colour.
				Material? glass = LitMaterial.Glass("Forge imported " + spec.Name, new(spec.BaseColor[0], spec.BaseColor[1], spec.BaseColor[2], spec.BaseColor[3]));
				if (glass == null) { failure = new(ImportedModelCodes.ShaderUnavailable, spec.Name + ": the game's glass shader is not loaded yet"); return null; }
				owned.Add(glass);
				materials[m] = glass;
				continue;
			}
			Texture baseColor;
			Texture surface;
			if (spec.Texture >= 0) {
				Texture2D? texture = Decode(spec, spec.Texture, false, out failure, d, pngs);
				// Decode has already set failure. Returning here leaves the objects made so far in
				// owned for the caller to destroy.
				if (texture == null) return null;
				baseColor = texture;
			} else {
				// Colour channels go from linear to sRGB bytes for a non-linear texture. Alpha is
				// a plain unit-to-byte scale.
				baseColor = Flat(spec.Name + " colour", false, ImportedColour.LinearToSrgbByte(spec.BaseColor[0]), ImportedColour.LinearToSrgbByte(spec.BaseColor[1]), ImportedColour.LinearToSrgbByte(spec.BaseColor[2]), ImportedColour.UnitToByte(spec.BaseColor[3]));
				owned.Add(baseColor);
			}
			if (spec.MetalTexture >= 0) {
				Texture2D? texture = Decode(spec, spec.MetalTexture, true, out failure, d, pngs);
				if (texture == null) return null;
				surface = texture;
			} else {
				// Metallic in R, smoothness in G.
				surface = Flat(spec.Name + " surface", true, ImportedColour.UnitToByte(spec.Metallic), ImportedColour.UnitToByte(1 - spec.Roughness), 255, 255);
				owned.Add(surface);
			}
			Material? lit = LitMaterial.Create("Forge imported " + spec.Name, baseColor, surface, spec.Cutout, spec.Cutoff, out string? fault);
			if (lit == null) {
				failure = new(spec.Cutout ? ImportedModelCodes.CutoutUnsupported : ImportedModelCodes.ShaderUnavailable, spec.Name + ": " + fault);
				return null;
			}
			owned.Add(lit);
			// A normal map is data, not an image, so it is decoded as linear.
			if (spec.NormalTexture >= 0) {
				Texture2D? relief = Decode(spec, spec.NormalTexture, true, out failure, d, pngs);
				if (relief == null) return null;
				LitMaterial.SetRelief(lit, relief);
			}
			// Emission: the colour scaled by 0.01, multiplied by the emissive map, or by white when there is none.
			if (spec.Emissive) {
				// With no emissive map, Unity's shared white texture is used. It is never added to
				// owned, so it is never destroyed.
				Texture2D image = Texture2D.whiteTexture;
				if (spec.EmissiveTexture >= 0)
					if ((image = Decode(spec, spec.EmissiveTexture, false, out failure, d, pngs)) == null) return null;
				Glow.Write(lit, new(spec.EmissiveColor[0] * 0.01f, spec.EmissiveColor[1] * 0.01f, spec.EmissiveColor[2] * 0.01f, 1), image);
			}
			materials[m] = lit;
		}
		var sharedMaterials = new Material[d.Submeshes.Count];
		// Materials are built per material entry, then picked per submesh. Two submeshes that name
		// the same entry share one Material object.
		for (int s = 0; s < d.Submeshes.Count; s++) sharedMaterials[s] = materials[d.Submeshes[s].Material];
		return new(d, mesh, sharedMaterials, owned, rest);
	}

	private static BoneWeight[] Weights(ImportedMesh data) {
		// Each vertex's four influences, ordered by weight, heaviest first.
		int[] index = data.BoneIndices;
		float[] weight = data.BoneWeights;
		// Four influences per vertex, so 40 indices give 10 weights. The array's length decides
		// the vertex count here, not the descriptor.
		var result = new BoneWeight[index.Length / 4];
		Span<int> order = stackalloc int[4];
		for (int v = 0; v < result.Length; v++) {
			for (int k = 0; k < 4; k++) order[k] = k;
			// Insertion sort over the four slots of one vertex, moving heavier weights forward.
			// Equal weights keep their incoming order, because the swap happens only on a strict
			// greater-than.
			for (int i = 1; i < 4; i++)
				for (int k = i; k > 0 && weight[v * 4 + order[k]] > weight[v * 4 + order[k - 1]]; k--) (order[k], order[k - 1]) = (order[k - 1], order[k]);
			result[v] = new() {
				boneIndex0 = index[v * 4 + order[0]], weight0 = weight[v * 4 + order[0]],
				boneIndex1 = index[v * 4 + order[1]], weight1 = weight[v * 4 + order[1]],
				boneIndex2 = index[v * 4 + order[2]], weight2 = weight[v * 4 + order[2]],
				boneIndex3 = index[v * 4 + order[3]], weight3 = weight[v * 4 + order[3]],
			};
		}
		return result;
	}

	private static Texture2D Flat(string name, bool linear, byte r, byte g, byte b, byte a) {
		var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false, linear) { name = "Forge imported " + name };
		Color32 colour = new(r, g, b, a);
		texture.SetPixels32(new Il2CppStructArray<Color32>(new[] { colour, colour, colour, colour }));
		// A 2×2 texture holds no mip chain. Marking it no longer readable frees the CPU copy once
		// it is uploaded.
		texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
		return texture;
	}

	private ImportedModelResult Refuse(ImportedModelDescriptor descriptor, ImportedModelFailure failure, bool remember) {
		// Only failures marked remember are stored. A later entry for the same key replaces the
		// earlier one.
		if (remember) _failures[descriptor.Key] = failure;
		// ErrorOnce under one fixed id, so the log is not repeated for every model that fails.
		Plugin.Logger.ErrorOnce("visual-imported-model-not-built", "ForgeVisual imported model " + descriptor.MeshSha256[..8] + " was not built, " + failure + ".");
		return new(null, failure);
	}

	/// Decodes one of the model's textures, or says why it could not.
	private Texture2D? Decode(ImportedMaterial spec, int index, bool linear, out ImportedModelFailure failure, ImportedModelDescriptor d, IReadOnlyList<byte[]> pngs) {
		failure = default;
		ImportedTexture declared = d.Textures[index];
		// Textures are looked up by hash, so models with the same image can share one decoded
		// texture.
		if (_images.TryGet(declared.Sha256, pngs[index], declared.Width, declared.Height, out Texture2D? texture, out string? code, out Exception? problem, linear)) return texture;
		failure = new(ImportedModelCodes.TextureDecode, spec.Name + ": texture " + index + " (" + code + (problem is null ? "" : ", " + problem.Message) + ")");
		return null;
	}

	public void Dispose() {
		foreach (ImportedModel model in _models.Values) {
			// Spawned instances go first, before the meshes and materials they use are destroyed.
			model.DestroySpawned();
			foreach (UnityEngine.Object o in model.Owned)
				if (o != null && !o.WasCollected) UnityEngine.Object.Destroy(o);
		}
		_models.Clear();
		_failures.Clear();
		ResidentBytes = 0;
		_images.Dispose();
	}
}
