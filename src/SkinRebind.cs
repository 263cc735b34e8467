/*
 * Rebinds a part's skinned meshes to another rig. Each source bone is looked up in a pointer-keyed
 * map, its bind-time pose is compared with the target rig's rest pose, and new bindposes are
 * computed. Rebind checks every renderer and bone before writing any mesh, bone array or root
 * bone, so a returned error code leaves the renderers as they were. The caller supplies the rest
 * poses, which BindRest builds, and a mesh factory such as WithBindposes that receives the new
 * bindposes.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// Holds the number of renderers rebound and of non-null bones mapped, with a bone shared by
/// renderers counted once per renderer. It also holds the worst translation and 3×3 differences
/// seen.
/// </summary>
public readonly record struct SkinRebindResult(int Renderers, int Bones, float PositionError, float BasisError);

/// <summary>
/// Moves a part's skinned meshes onto another rig's bones, checking that each bone's
/// pose matches the target rest within a tolerance.
/// </summary>
public static class SkinRebind
{
    /// <summary>
    /// Returns null on success or a short error code, followed by the offending name after a colon
    /// where one applies. result stays default on any error.
    /// </summary>
    public static string? Rebind(Transform part, Transform source, IReadOnlyDictionary<nint, Matrix4x4> targetRest,
        IReadOnlyDictionary<nint, Transform> bones, float tolerance,
        Func<int, Mesh, Matrix4x4[], Mesh> meshFor, out SkinRebindResult result)
    {
        result = default;
        List<(SkinnedMeshRenderer Renderer, Transform[] Bones, Matrix4x4[] Binds, Transform Root)> snapshots = new();
        float worstPosition = 0;
        float worstBasis = 0;
        int mapped = 0;
        foreach (SkinnedMeshRenderer renderer in part.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh mesh = renderer == null ? null : renderer.sharedMesh;
            if (mesh == null)
            {
                return "deform-mesh-missing";
            }
            Il2CppReferenceArray<Transform> sourceBones = renderer.bones;
            Il2CppStructArray<Matrix4x4> sourceBinds = mesh.bindposes;
            // Each bindpose must pair with exactly one bone.
            if (sourceBones == null || sourceBinds == null || sourceBinds.Length != sourceBones.Length)
            {
                return "deform-bindpose-mismatch:" + renderer.name;
            }
            // These two matrices map the same renderer's space into source space and into part
            // space.
            Matrix4x4 sourceCompose = source.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            Matrix4x4 targetBaseCompose = part.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            Transform[] remapped = new Transform[sourceBones.Length];
            Matrix4x4[] targetBinds = new Matrix4x4[sourceBones.Length];
            for (int b = 0; b < sourceBones.Length; b++)
            {
                Transform original = sourceBones[b];
                if (original == null)
                {
                    // A null bone keeps its bindpose, its remapped slot stays null, and it does
                    // not count toward mapped.
                    targetBinds[b] = sourceBinds[b];
                    continue;
                }
                if (!bones.TryGetValue(original.Pointer, out Transform replacement))
                {
                    return "deform-bone-unmapped:" + original.name;
                }
                if (!targetRest.TryGetValue(replacement.Pointer, out Matrix4x4 targetBind))
                {
                    return "deform-target-bind-missing:" + replacement.name;
                }
                // Inverting the bindpose gives the bone's bind-time pose in renderer space.
                // Composed with sourceCompose, it becomes that pose in source space, which is
                // compared with the target rest.
                Matrix4x4 sourceBindCompose = sourceCompose * sourceBinds[b].inverse;
                worstPosition = Math.Max(worstPosition, (Column(sourceBindCompose) - Column(targetBind)).magnitude);
                worstBasis = Math.Max(worstBasis, Basis(sourceBindCompose, targetBind));
                // The worst values accumulate across all renderers, so the first bone that pushes
                // either one past tolerance fails the whole call.
                if (worstPosition > tolerance || worstBasis > tolerance)
                {
                    return "deform-pose-mismatch:" + original.name;
                }
                remapped[b] = replacement;
                // The new bindpose maps renderer space into part space, then into the target
                // bone's rest space.
                targetBinds[b] = targetBind.inverse * targetBaseCompose;
                mapped++;
            }
            Transform origRoot = renderer.rootBone;
            // A root bone missing from the map leaves the renderer's current root bone in place.
            Transform newRoot = origRoot != null && bones.TryGetValue(origRoot.Pointer, out Transform mappedRoot)
                ? mappedRoot : null;
            snapshots.Add((renderer, remapped, targetBinds, newRoot));
        }
        if (snapshots.Count == 0)
        {
            return "deform-no-renderer";
        }
        for (int i = 0; i < snapshots.Count; i++)
        {
            (SkinnedMeshRenderer renderer, Transform[] remapped, Matrix4x4[] targetBinds, Transform newRoot) = snapshots[i];
            // i is the renderer's position in the GetComponentsInChildren order, which gives
            // meshFor a stable key.
            renderer.sharedMesh = meshFor(i, renderer.sharedMesh, targetBinds);
            renderer.bones = new Il2CppReferenceArray<Transform>(remapped);
            if (newRoot != null)
            {
                renderer.rootBone = newRoot;
            }
        }
        result = new SkinRebindResult(snapshots.Count, mapped, worstPosition, worstBasis);
        return null;
    }

    /// <summary>The rest poses of the rig under the given root.</summary>
    public static Dictionary<nint, Matrix4x4> BindRest(Transform root)
    {
        return BodyConvert.BindRest(root, root);
    }

    public static Mesh WithBindposes(Mesh mesh, Matrix4x4[] binds)
    {
        // The copy keeps the shared source mesh, and any other renderer using it, on its old
        // bindposes.
        Mesh copy = UnityEngine.Object.Instantiate(mesh);
        copy.name = mesh.name + " (Forge skin)";
        copy.bindposes = new Il2CppStructArray<Matrix4x4>(binds);
        return copy;
    }

    private static Vector3 Column(Matrix4x4 matrix) => new(matrix.m03, matrix.m13, matrix.m23);

    /// <summary>
    /// Returns the largest absolute difference over the upper-left 3×3, which holds rotation and
    /// scale. For example, identity against a 90° turn about z gives 1.
    /// </summary>
    private static float Basis(Matrix4x4 a, Matrix4x4 b)
    {
        float value = 0;
        for (int row = 0; row < 3; row++)
        {
            for (int column = 0; column < 3; column++)
            {
                value = Math.Max(value, Math.Abs(a[row, column] - b[row, column]));
            }
        }
        return value;
    }
}
