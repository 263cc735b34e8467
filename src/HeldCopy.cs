using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual;

internal sealed class HeldCopy
{
    private readonly GameObject _root;
    private readonly Renderer[] _renderers;
    private readonly Mesh[] _baked;
    private readonly Vector3 _muzzle;
    private readonly float _itemScale;
    private bool _shadowOnly;

    private HeldCopy(int sourceId, GunMount? mount, GameObject root, Renderer[] renderers, Mesh[] baked,
        Vector3 muzzle, float itemScale)
    {
        SourceId = sourceId;
        Mount = mount;
        _root = root;
        _renderers = renderers;
        _baked = baked;
        _muzzle = muzzle;
        _itemScale = itemScale;
    }

    internal int SourceId { get; }
    /// <summary>The mount this copy was built for (null on the stock gun); a copy is only reused
    /// while it matches the item's current mount.</summary>
    internal GunMount? Mount { get; }
    internal bool Failed => _root == null;
    internal bool Shown => _root != null && !_root!.WasCollected && _root!.activeSelf;

    /// <summary>In world space.</summary>
    internal Vector3 Muzzle => _root!.transform.TransformPoint(_muzzle);

    /// <summary>
    /// Copies every mesh renderer of <paramref name="item"/> that <paramref name="mount"/> does not
    /// hide into a hidden root, in the item's own space, with lit materials and the renderers'
    /// property blocks. Skinned renderers are baked. Returns null while the item's gear is still
    /// spawning, and a failed copy when there is nothing to copy or copying throws.
    /// <paramref name="thirdPerson"/>: the copy's scale carries the item's own scale; otherwise 1.
    /// </summary>
    internal static HeldCopy? Build(ItemEquippable item, GunMount? mount, int layer, bool thirdPerson, string label)
    {
        string itemName = item!.name;
        GameObject? root = null;
        try
        {
        // Gear still spawning returns null rather than a failed copy, so a build is retried once
        // the parts exist.
        if (item!.GearPartHolder != null && !item!.m_gearSpawnComplete) return null;

        Transform source = item!.transform;
        // Nodes are stored in the item's own space so the copy can be placed from any source
        // transform.
        Matrix4x4 worldToItem = source.worldToLocalMatrix;
        var parts = new List<(Renderer renderer, SkinnedMeshRenderer? skinned, Mesh? mesh)>();
        foreach (Renderer meshRenderer in item.GetComponentsInChildren<Renderer>(true))
        {
            if (meshRenderer != null && (mount == null || !mount.IsHiddenPart(meshRenderer.transform)))
            {
                SkinnedMeshRenderer? skinned = meshRenderer.TryCast<SkinnedMeshRenderer>();
                if (skinned != null)
                {
                    // A skinned renderer with no mesh is dropped; one with a mesh is baked below
                    // into a new mesh owned by this copy.
                    if (skinned!.sharedMesh != null) parts.Add((meshRenderer, skinned, null));
                    continue;
                }
                if (meshRenderer.TryCast<MeshRenderer>() == null) continue;
                MeshFilter? filter = meshRenderer.GetComponent<MeshFilter>();
                if (filter != null && filter!.sharedMesh != null) parts.Add((meshRenderer, null, filter!.sharedMesh));
            }
        }
        if (parts.Count == 0)
        {
            Plugin.Logger.ErrorOnce(
                "visual-held-copy-item-has-no-mesh",
                "ForgeVisual held copy " + label + ": the item " + itemName + " has no mesh to copy; the hand holds nothing.");
            return Failure(item!, mount);
        }

        var renderers = new List<Renderer>();
        var baked = new List<Mesh>();
        root = new GameObject("ForgeVisual.HeldItem") { layer = layer };
        root.SetActive(false);
        // Materials go through the lit variant.
        var mpb = new MaterialPropertyBlock();
        foreach ((Renderer renderer, SkinnedMeshRenderer? skinned, Mesh? sharedMesh) in parts)
        {
            Mesh? mesh = sharedMesh;
            // Baked meshes are tracked so Destroy can free them; shared meshes from mesh filters
            // are never destroyed.
            if (skinned != null) { mesh = new(); skinned!.BakeMesh(mesh); baked.Add(mesh); }

            // Place the node from the item-from-part matrix's basis columns.
            Matrix4x4 itemFromPart = worldToItem * renderer.transform.localToWorldMatrix;
            GameObject node = new(renderer.gameObject.name) { layer = layer };
            Transform transform = node.transform;
            transform.SetParent(root.transform, false);
            // Column 3 of the item-from-part matrix is the part's translation in item space.
            transform.localPosition = itemFromPart.GetColumn(3);
            Vector3 xColumn = itemFromPart.GetColumn(0), yColumn = itemFromPart.GetColumn(1), zColumn = itemFromPart.GetColumn(2);
            // Rotation is rebuilt from the z and y basis columns; a shear in the matrix is lost.
            transform.localRotation = Quaternion.LookRotation(zColumn, yColumn);
            // Baked skinned meshes already carry their scale, so only mesh-filter nodes take the
            // basis column lengths; a part scaled 2 on x has a first column of length 2.
            transform.localScale = skinned != null ? Vector3.one
                : new Vector3(xColumn.magnitude, yColumn.magnitude, zColumn.magnitude);
            node.AddComponent<MeshFilter>().sharedMesh = mesh;
            var clone = node.AddComponent<MeshRenderer>();
            // The array is edited in place and assigned to the clone; shown code never writes it
            // back to the source renderer.
            Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<Material> materials = renderer.sharedMaterials;
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null)
                {
                    materials[i] = LitMaterial.ForWorld(materials[i]);
                }
            }
            clone.sharedMaterials = materials;
            renderer.GetPropertyBlock(mpb);
            clone.SetPropertyBlock(mpb);
            renderers.Add(clone);
        }

        // The muzzle point in the item's own space; half a metre ahead when the item has none.
        Transform? muzzle = item!.MuzzleAlign;
        Vector3 muzzlePoint = muzzle != null && !muzzle.WasCollected
            ? source.InverseTransformPoint(muzzle!.position) : Vector3.forward * 0.5f;
        return new(item!.GetInstanceID(), mount, root, renderers.ToArray(), baked.ToArray(), muzzlePoint,
            thirdPerson ? source.lossyScale.x : 1f);
        }
        catch (Exception error)
        {
            Plugin.Logger.ErrorOnce("visual-held-copy-copying-item-failed-hand", "ForgeVisual held copy " + label + ": copying the item " + itemName + " failed; the hand holds nothing: " + error);
            // A partly built root is destroyed so a failed build leaves no hidden objects behind.
            if (root != null && !root!.WasCollected) UnityEngine.Object.Destroy(root);
            return Failure(item!, mount);
        }
    }

    private static HeldCopy Failure(ItemEquippable item, GunMount? mount)
        => new(item!.GetInstanceID(), mount, null!, Array.Empty<Renderer>(), Array.Empty<Mesh>(), Vector3.zero, 1f);

    internal void Resize(float scale)
    {
        if (_root != null && !_root.WasCollected) _root.transform.localScale = Vector3.one * (_itemScale * scale);
    }

    /// <summary>
    /// Places the copy at <paramref name="source" />'s rotation turned by <paramref name="turn" />.
    /// <paramref name="bodyHand" /> is where the body drove the wield this frame;
    /// <paramref name="modelHand" /> is where the arm rig holds it now; the position comes from
    /// <see cref="HeldPlacement" /> at <paramref name="scale" />.
    /// </summary>
    internal void Place(Quaternion turn, Transform source, Vector3 bodyHand, Vector3 modelHand, float scale)
    {
        if (_root == null || _root.WasCollected) return;
        System.Numerics.Vector3 placed = HeldPlacement.Position(
            BodyConvert.N(turn), BodyConvert.N(source.position), BodyConvert.N(bodyHand), BodyConvert.N(modelHand), scale);
        // The position comes from HeldPlacement; the rotation is the source's, turned by the same
        // turn.
        _root.transform.SetPositionAndRotation(BodyConvert.U(placed), turn * source.rotation);
    }

    internal void Show(bool on)
    {
        if (_root != null && !_root.WasCollected && _root.activeSelf != on) _root.SetActive(on);
    }

    internal void ShadowOnly(bool on)
    {
        if (on == _shadowOnly) return;
        _shadowOnly = on;
        for (int i = 0; i < _renderers.Length; i++)
            if (_renderers[i] != null && !_renderers[i].WasCollected) SurfaceLook.SetShadowOnly(_renderers[i], on);
    }

    /// <summary>Release the copy and its baked meshes.</summary>
    internal void Destroy()
    {
        if (_root != null && !_root.WasCollected) UnityEngine.Object.Destroy(_root);
        for (int i = 0; i < _baked.Length; i++)
            if (_baked[i] != null && !_baked[i].WasCollected) UnityEngine.Object.Destroy(_baked[i]);
    }
}
