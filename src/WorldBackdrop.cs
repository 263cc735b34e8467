namespace ForgeVisual;

/// <summary>
/// A disposable unlit backdrop behind world UI. It owns only its own child and material, so callers
/// can layer it with <see cref="WorldText"/> without handing over the text panel or mutating its
/// shared material.
/// </summary>
public sealed class WorldBackdrop
{
    private readonly UnityEngine.GameObject _object;
    private readonly UnityEngine.Material _material;

    private WorldBackdrop(UnityEngine.GameObject target, UnityEngine.Material material)
    {
        _object = target;
        _material = material;
    }

    /// <summary>Create a child quad backdrop, or null when the default sprite shader is absent.</summary>
    public static WorldBackdrop? TryCreate(UnityEngine.Transform? parent, string name, UnityEngine.Color color)
    {
        UnityEngine.Shader? shader = UnityEngine.Shader.Find("Sprites/Default");
        if (shader is null)
        {
            return null;
        }
        // A new material for each backdrop, so SetColor tints only this one.
        UnityEngine.Material material = new(shader) { color = color };
        UnityEngine.GameObject target = new(name);
        // If setup throws partway, the object and material are destroyed before rethrowing, so
        // nothing is left orphaned.
        try
        {
            target.transform.SetParent(parent, false);
            target.AddComponent<UnityEngine.MeshFilter>().sharedMesh = Shaders.Quad();
            UnityEngine.MeshRenderer renderer = target.AddComponent<UnityEngine.MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        catch
        {
            // Destroy is deferred by Unity, so the half-built object can still exist until the end
            // of the frame.
            UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(material);
            throw;
        }
        return new(target, material);
    }

    /// <summary>The backdrop's owned object, for anchoring, text, or caller-side disposal order.</summary>
    public UnityEngine.GameObject Root => _object;

    /// <summary>The current tint.</summary>
    public UnityEngine.Color Color => _material.color;

    /// <summary>Set only this backdrop's tint.</summary>
    public void SetColor(UnityEngine.Color color) => _material.color = color;

    /// <summary>Size and place this backdrop in its parent's coordinates.</summary>
    public void Place(UnityEngine.Vector2 size, UnityEngine.Vector2 center, float depth = 0.01f)
    {
        _object.transform.localScale = new(size.x, size.y, 1f);
        // The default depth of 0.01 puts the backdrop 1 cm behind its parent's plane along local
        // z.
        _object.transform.localPosition = new(center.x, center.y, depth);
    }

    /// <summary>Destroy the owned child and its instanced material.</summary>
    public void Destroy()
    {
        // Either object may already be gone, for example with a destroyed parent, so each is
        // checked on its own.
        if (_object is not null && !_object.WasCollected)
        {
            UnityEngine.Object.Destroy(_object);
        }
        if (_material is not null && !_material.WasCollected)
        {
            UnityEngine.Object.Destroy(_material);
        }
    }
}
