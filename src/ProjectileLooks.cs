using System;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// Visual-only copies of the native game's projectile prefabs. A prefab is looked up in the native projectile table
/// by its type, cloned under a disabled staging root, stripped of every component that is not pure presentation,
/// and handed back detached at the given place, for the caller to attach to its own projectile.
/// </summary>
public static class ProjectileLooks
{
    /// <summary>
    /// A pure visual copy of the native game's <paramref name="type"/> prefab, on a fresh detached root placed at
    /// <paramref name="origin"/> and <paramref name="rotation"/>. With <paramref name="needsSpeed"/>, the prefab's
    /// native speed is read as well.
    /// Returns null (reason set, nothing created) if the native projectile table is absent, the prefab is missing,
    /// or a needed speed is unavailable; throws if a non-presentation component cannot be stripped.
    /// </summary>
    /// <returns>The visual copy: detached, carrying no network or gameplay component.</returns>
    public static GameObject Copy(ProjectileType type, Vector3 origin, Quaternion rotation, bool needsSpeed,
        out float speed, out string reason)
    {
        // Speed stays NaN unless it is requested and read.
        speed = float.NaN;
        reason = "";
        var manager = ProjectileManager.Current;
        if (manager == null)
        {
            reason = "manager-unavailable";
            return null;
        }
        var prefabs = manager.m_projectilePrefabs;
        if (prefabs == null)
        {
            reason = "prefab-table-unavailable";
            return null;
        }
        // The enum value is the table index, so ProjectileType must follow the order of
        // m_projectilePrefabs.
        var index = (int)type;
        if (index < 0 || index >= prefabs.Length)
        {
            reason = "prefab-index-out-of-range";
            return null;
        }
        if (prefabs[index] == null)
        {
            reason = "prefab-missing";
            return null;
        }

        var prefab = prefabs[index]!;
        if (needsSpeed)
        {
            // The speed is read off the source prefab, before any copy of it is made or activated.
            var targeting = prefab.GetComponent<ProjectileTargeting>();
            speed = targeting != null ? targeting!.Speed : float.NaN;
            // A missing targeting component gives NaN, and an infinite speed is rejected as well.
            if (!float.IsFinite(speed))
            {
                reason = "native-speed-unavailable";
                return null;
            }
        }

        GameObject staging = null;
        GameObject visual = null;
        try
        {
            staging = new GameObject();
            staging!.name = "ForgeProjectile.Staging";
            // Cloned under an inactive root, the copy stays inactive, so its scripts do not start
            // while it is being stripped.
            staging.SetActive(false);

            // Detached and disabled, then trimmed to pure presentation.
            visual = UnityEngine.Object.Instantiate<GameObject>(prefab, staging!.transform);
            // A component that another one requires can only go once that one is gone, so
            // stripping repeats until a pass changes nothing, up to four times.
            const int passes = 4;
            for (var pass = 0; pass < passes; pass++)
            {
                var changed = false;
                // true takes in inactive children as well.
                var components = visual!.GetComponentsInChildren<Component>(true);
                for (var componentIndex = 0; componentIndex < components!.Length; componentIndex++)
                {
                    var component = components![componentIndex];
                    if (component == null || Presentation(component))
                    {
                        continue;
                    }
                    // Destroy would only remove it at frame end, after the clone is already active.
                    UnityEngine.Object.DestroyImmediate(component);
                    changed = true;
                }
                if (!changed)
                {
                    break;
                }
            }
            // Anything still not on the allowlist after the passes aborts the copy.
            var remaining = visual!.GetComponentsInChildren<Component>(true);
            for (var componentIndex = 0; componentIndex < remaining!.Length; componentIndex++)
            {
                if (remaining![componentIndex] != null && !Presentation(remaining![componentIndex]))
                {
                    throw new InvalidOperationException("projectile-visual-not-pure");
                }
            }

            visual!.name = "ForgeProjectile.Visual";
            visual.transform.position = origin;
            visual.transform.rotation = rotation;
            // Placed while still under the staging root and detached with its world pose kept, so
            // origin and rotation survive the reparent.
            visual.transform.SetParent(null, true);
            // Activated only once detached, since under the inactive staging root it would stay
            // inactive.
            visual.SetActive(true);
            return visual;
        }
        catch
        {
            if (visual != null)
            {
                UnityEngine.Object.Destroy(visual);
            }
            throw;
        }
        finally
        {
            // Retire the holding root once the copy has left it.
            if (staging != null)
            {
                // Runs on both paths; after success the copy has left the root, so it is not
                // destroyed with it.
                UnityEngine.Object.Destroy(staging);
            }
        }
    }

    /// <summary>
    /// The allowlist of presentation components: transforms, mesh filters and renderers, skinned renderers, LOD
    /// groups, lights, particle systems and their renderers, trail and line renderers. Anything else is stripped.
    /// </summary>
    private static bool Presentation(Component component)
    {
        // Transform is always kept, since every GameObject carries one.
        return component.TryCast<Transform>() != null
            || component.TryCast<MeshFilter>() != null
            || component.TryCast<MeshRenderer>() != null
            || component.TryCast<SkinnedMeshRenderer>() != null
            || component.TryCast<LODGroup>() != null
            || component.TryCast<Light>() != null
            || component.TryCast<ParticleSystem>() != null
            || component.TryCast<ParticleSystemRenderer>() != null
            || component.TryCast<TrailRenderer>() != null
            || component.TryCast<LineRenderer>() != null;
    }

}
