/*
 * Beams lends out pooled beams. Create gets the shared marker material, then reuses a pooled beam
 * that passes Usable or builds a new one. It resets the beam with Begin and adds it back to the
 * pool. Release hides a beam and clears its Live flag, TickAll redraws each live beam once per
 * frame, and ClearAll releases every live beam.
 */
namespace ForgeVisual;

/// <summary>Beams.</summary>
public static class Beams
{
    private static readonly PooledBodies<Beam> Pool = new();

    /// <summary>Take a beam and have it shown.</summary>
    public static Beam? Create(UnityEngine.Color colour, BeamStyle? style)
    {
        UnityEngine.Material? mat = Shaders.Marker();
        // Without the marker material no beam can be drawn, so the caller gets null.
        if (mat is null)
        {
            return null;
        }
        Beam beam = Pool.Reuse(Usable) ?? Make(mat);
        // Begin resets every scale and level, takes a new key and leaves the object hidden until
        // Show. A null style gets fresh defaults.
        beam.Begin(style ?? new BeamStyle(), colour);
        Pool.Add(beam);
        return beam;
    }

    private static Beam Make(UnityEngine.Material mat)
    {
        // A child for the flare, so it stands on its own regardless of how the lines are oriented.
        UnityEngine.GameObject o = new("ForgeVisual.Beam");
        // Kept across scene loads, so a pooled beam outlives a level change.
        UnityEngine.Object.DontDestroyOnLoad(o);

        UnityEngine.GameObject flareObj = new("flare");
        flareObj.transform.SetParent(o.transform, false);
        flareObj.AddComponent<UnityEngine.MeshFilter>().sharedMesh = Shaders.Quad();
        UnityEngine.MeshRenderer flare = flareObj.AddComponent<UnityEngine.MeshRenderer>();
        flare.sharedMaterial = mat;
        flare.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        flare.receiveShadows = false;

        UnityEngine.LineRenderer glow = Line(o, "glow", mat);
        UnityEngine.LineRenderer core = Line(o, "core", mat);

        return new Beam(o, core, glow, flare);
    }

    internal static UnityEngine.LineRenderer Line(UnityEngine.GameObject parent, string name, UnityEngine.Material material)
    {
        UnityEngine.GameObject o = new(name);
        o.transform.SetParent(parent.transform, false);
        UnityEngine.LineRenderer lr = o.AddComponent<UnityEngine.LineRenderer>();
        lr.sharedMaterial = material;
        lr.useWorldSpace = true;
        lr.textureMode = UnityEngine.LineTextureMode.Stretch;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        lr.numCapVertices = 0;
        // Two points, matching the indices 0 and 1 that Show sets.
        lr.positionCount = 2;
        return lr;
    }

    internal static void Release(Beam beam)
    {
        // Live is cleared only when the pool's Release returns true.
        if (Pool.Release(beam, b => b.Hide(), Usable(beam)))
        {
            beam.Live = false;
        }
    }

    private static bool Usable(Beam beam) => beam.Object is not null && !beam.Object.WasCollected;

    internal static void TickAll(float now)
    {
        // The loop counts down so that removing an entry does not shift entries not yet visited.
        for (int i = Pool.LiveCount - 1; i >= 0; i--)
        {
            Beam beam = Pool[i];
            if (!Usable(beam))
            {
                beam.Live = false;
                Pool.RemoveAt(i);
                continue;
            }
            beam.Draw(now);
        }
    }

    internal static void ClearAll()
    {
        for (int i = Pool.LiveCount - 1; i >= 0; i--)
        {
            Release(Pool[i]);
        }
    }
}
