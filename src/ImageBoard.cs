namespace ForgeVisual;

/// <summary>
/// A textured quad above a world point. Call Destroy before the texture: destroying the instanced
/// material here releases this board's reference to the texture.
/// </summary>
public sealed class ImageBoard
{
    private readonly UnityEngine.GameObject _object;
    private readonly UnityEngine.Material _material;

    private ImageBoard(UnityEngine.GameObject target, UnityEngine.Material material)
    {
        _object = target;
        _material = material;
    }

    /// <summary>Create the board as a child, or null when Unity's built-in Sprites/Default shader is absent.</summary>
    public static ImageBoard? TryCreate(UnityEngine.Transform? parent, string name, int layer,
        UnityEngine.Texture2D texture, float width, float height)
    {
        UnityEngine.Shader? shader = UnityEngine.Shader.Find("Sprites/Default");
        if (shader is null)
        {
            return null;
        }
        // The white tint leaves the texture's own colours unchanged.
        UnityEngine.Material material = new(shader)
        {
            color = UnityEngine.Color.white,
            mainTexture = texture
        };
        UnityEngine.GameObject target = new(name) { layer = layer };
        try
        {
            target.transform.SetParent(parent, false);
            target.transform.localPosition = UnityEngine.Vector3.zero;
            target.transform.localRotation = UnityEngine.Quaternion.identity;
            // The quad's size is set through scale, so width and height are in the parent's units.
            target.transform.localScale = new(width, height, 1f);
            target.AddComponent<UnityEngine.MeshFilter>().sharedMesh = Shaders.Quad();
            UnityEngine.MeshRenderer renderer = target.AddComponent<UnityEngine.MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        }
        catch
        {
            UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(material);
            throw;
        }
        return new ImageBoard(target, material);
    }

    /// <summary>The board's root object, for callers that need their own anchoring or parenting.</summary>
    public UnityEngine.GameObject Root => _object;

    /// <summary>Destroy the owned object and its instanced material.</summary>
    public void Destroy()
    {
        // The material is destroyed after the object so it is no longer in use when it goes.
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
