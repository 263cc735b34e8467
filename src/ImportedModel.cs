/*
 * Holds one imported mesh, its material slots and, for skinned models, a rest matrix per bone, and
 * turns them into scene objects. Spawn builds either a plain mesh-and-renderer carrier or a joint
 * hierarchy with a skinned renderer. It records each instance so DestroySpawned can remove the
 * ones still alive.
 */
using System.Collections.Generic;
using ForgeCore;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// The outcome of importing a model: the model, or why it failed.
/// </summary>
public sealed class ImportedModelResult
{
	internal ImportedModelResult(ImportedModel model, ImportedModelFailure failure)
	{ Model = model; Failure = failure; }
	public ImportedModel Model { get; }
	public ImportedModelFailure Failure { get; }
	public bool Ok => Model != null;
}

public sealed class ImportedModel
{
	internal List<Object> Owned { get; }
	private readonly Mesh _mesh;
	private readonly Material[] _slots;
	private readonly List<GameObject> _spawned = new();
	private readonly Matrix4x4[] _rest;

	internal ImportedModel(ImportedModelDescriptor descriptor, Mesh mesh, Material[] slots,
		List<Object> owned, Matrix4x4[] rest)
	{
		Descriptor = descriptor;
		_mesh = mesh;
		_slots = slots;
		_rest = rest;
		Owned = owned;
	}

	/// <summary>True when Spawn builds a skeleton of joints from the
	/// descriptor's bones rather than a plain mesh carrier.</summary>
	public bool Skinned => _rest != null;

	public ImportedModelDescriptor Descriptor { get; }
	public Mesh Mesh => _mesh;
	public IReadOnlyList<Material> Materials => _slots;

	public GameObject Spawn(Transform parent = null, string name = null)
	{
		// The default name takes the first eight characters of MeshSha256, so a shorter hash would
		// throw here.
		var go = new GameObject(name ?? "Imported " + Descriptor.MeshSha256[..8]);
		if (parent != null) go.transform.SetParent(parent, false);
		if (_rest == null)
		{
			go.AddComponent<MeshFilter>().sharedMesh = _mesh;
			var r = go.AddComponent<MeshRenderer>();
			r.sharedMaterials = new Il2CppReferenceArray<Material>(_slots);
		}
		else
		{
			var nodes = Descriptor.Bones;
			var bones = new Transform[nodes.Count];
			for (int i = 0; i < bones.Length; i++)
			{
				var t = new GameObject(nodes[i].Name).transform;
				int parentBone = nodes[i].Parent;
				// Each bone's parent must come earlier in the list, because bones[parentBone] has
				// to be built already; bones with a negative parent hang off the spawned root.
				t.SetParent(parentBone < 0 ? go.transform : bones[parentBone], false);
				// Rest matrices are relative to the model root, so a child's local transform is
				// the parent's inverse times its own. With identity rotations, a parent at (0,1,0)
				// and a child at (0,3,0) give a local position of (0,2,0).
				var local = parentBone < 0 ? _rest[i] : _rest[parentBone].inverse * _rest[i];
				t.localPosition = local.GetColumn(3);
				t.localRotation = local.rotation;
				t.localScale = local.lossyScale;
				bones[i] = t;
			}
			var renderer = go.AddComponent<SkinnedMeshRenderer>();
			renderer.sharedMesh = _mesh;
			renderer.bones = new Il2CppReferenceArray<Transform>(bones);
			// Requires at least one bone; an empty Bones list would fail here.
			renderer.rootBone = bones[0];
			renderer.sharedMaterials = new Il2CppReferenceArray<Material>(_slots);
		}
		// Drops destroyed instances first so the list does not keep growing with dead entries.
		_spawned.RemoveAll(static s => s == null || s.WasCollected);
		_spawned.Add(go);
		return go;
	}

	/// <summary>Destroys every instance Spawn handed out that still exists.</summary>
	internal void DestroySpawned()
	{
		foreach (var go in _spawned) if (go != null && !go.WasCollected) Object.Destroy(go);
		_spawned.Clear();
	}
}
