/*
 * Provides ForgeVisual's particle, ground-mark and outline shaders from one embedded asset bundle,
 * along with procedurally built soft textures and quad meshes. Load reads the bundle at most once
 * and keeps the three shaders only if every one is found and supported. Particle materials come
 * from Make and Apply, and the single ground-mark material is cached by Marker. ShaderWarm waits
 * for the level state, then queues a one-off draw of those materials through a private camera, and
 * frees everything except the cached marker material.
 */
using System;
using ForgeCore;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// ForgeVisual's extra drawing programs: a particle program, a ground-mark program
/// and an outline program, loaded from its bundled shaders, plus soft-edge textures
/// and quad meshes.
/// </summary>
internal static class Shaders
{
    /// <summary>
    /// Property ids are looked up once so that Apply sets its floats by id rather than by name on
    /// every call.
    /// </summary>
    private static readonly int Src = Shader.PropertyToID("_Src");
    private static readonly int Dst = Shader.PropertyToID("_Dst");
    private static readonly int Additive = Shader.PropertyToID("_Additive");

    /// <summary>
    /// _tried latches after the first load attempt. After a failure, or if a loaded shader is later
    /// collected, Load returns false from then on and the properties below return null.
    /// </summary>
    private static bool _tried;
    private static Shader _particle;
    private static Shader _marker;
    private static Shader _outline;
    /// <summary>
    /// Each read runs Load, so callers must handle null when the bundle or any shader failed.
    /// </summary>
    internal static Shader Particle => Load() ? _particle : null;
    internal static Shader Outline => Load() ? _outline : null;
    private static Material _markerMaterial;

    /// <summary>The material of the ground-mark program, made once.</summary>
    internal static Material Marker()
    {
        // WasCollected is true when the native object is already destroyed while the managed
        // wrapper still exists; in that case a new material is built.
        if (_markerMaterial != null && !_markerMaterial.WasCollected)
        {
            return _markerMaterial;
        }
        if (!Load())
        {
            return null;
        }
        Material material = new(_marker)
        {
            name = "ForgeVisual marker",
            hideFlags = HideFlags.HideAndDontSave,
        };
        _markerMaterial = material;
        return material;
    }

    /// <summary>A material of the particle program with the given blend.</summary>
    internal static Material Make(Texture texture, FxBlend blend, string name)
    {
        Shader particle = Particle;
        if (particle == null)
        {
            return null;
        }
        // Unlike Marker, each call makes a new material that the caller owns and must destroy;
        // Draw below does so for its two.
        Material material = new(particle)
        {
            name = name,
            mainTexture = texture,
            hideFlags = HideFlags.HideAndDontSave,
        };
        Apply(material, blend);
        return material;
    }

    /// <summary>Set a particle material's blend.</summary>
    internal static void Apply(Material material, FxBlend blend)
    {
        // Any blend other than Additive takes the alpha branch. In Unity's BlendMode numbering 1
        // is One, 5 is SrcAlpha and 10 is OneMinusSrcAlpha.
        bool additive = blend == FxBlend.Additive;
        material.SetFloat(Src, additive ? 1f : 5f);
        material.SetFloat(Dst, additive ? 1f : 10f);
        material.SetFloat(Additive, additive ? 1f : 0f);
    }

    /// <summary>The SpriteSheet-shared material for the given blend.</summary>
    internal static Material SpriteMaterial(SpriteSheet sheet, FxBlend blend)
    {
        return sheet.Material(blend);
    }

    /// <summary>A single full quad, made once.</summary>
    internal static Mesh Quad()
    {
        // The quad is rebuilt through Cell with a 1×1 grid, whose single cell spans the full 0–1
        // UV range.
        return _quad != null && !_quad.WasCollected ? _quad : _quad = Cell(1, 1, 0, "ForgeVisual quad");
    }

    private static Mesh _quad;

    /// <summary>One cell of a grid as its own quad.</summary>
    internal static Mesh Cell(int columns, int rows, int index, string name)
    {
        // Cells are numbered left to right from the top row. For example, columns 4, rows 2 and
        // index 5 give left 0.25, right 0.5, top 0.5 and bottom 0, which is the second cell of the
        // lower row. A zero column count makes index % columns throw.
        float left = (index % columns) / (float)columns;
        float right = left + 1f / columns;
        float top = 1f - (index / columns) / (float)rows;
        float bottom = top - 1f / rows;
        Mesh mesh = new()
        {
            name = name,
            hideFlags = HideFlags.HideAndDontSave,
        };
        // The quad is a unit square centred on the origin in the XY plane, with vertices ordered
        // bottom-left, bottom-right, top-left, top-right to match the UV order below.
        mesh.vertices = new Il2CppStructArray<Vector3>(new Vector3[]
        {
            new(-0.5f, -0.5f, 0), new(0.5f, -0.5f, 0), new(-0.5f, 0.5f, 0), new(0.5f, 0.5f, 0),
        });
        mesh.uv = new Il2CppStructArray<Vector2>(new Vector2[]
        {
            new(left, bottom), new(right, bottom), new(left, top), new(right, top),
        });
        Color32 white = new(255, 255, 255, 255);
        // Opaque white is the neutral value for a vertex-colour multiply.
        mesh.colors32 = new Il2CppStructArray<Color32>(new Color32[] { white, white, white, white });
        // The two triangles, 0-2-1 and 2-3-1, share the 1–2 diagonal.
        mesh.triangles = new Il2CppStructArray<int>(new int[] { 0, 2, 1, 2, 3, 1 });
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>A soft dot: full centre, fading to nothing at the rim.</summary>
    internal static Texture2D SoftDot()
    {
        const int size = 64;
        Texture2D texture = new(size, size, TextureFormat.RGBA32, false)
        {
            name = VisualNames.Join(VisualNames.Forge, ForgeCatalog.SoftDot),
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Pixel 0..63 maps to -1..1. Alpha is 1 minus the distance from the centre,
                // clamped to 0 outside the unit circle and then squared. A pixel at distance 0.5
                // gets alpha 0.25, and the corners, at distance √2, get 0.
                float dx = x / (float)(size - 1) * 2f - 1f;
                float dy = y / (float)(size - 1) * 2f - 1f;
                float alpha = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, alpha * alpha));
            }
        }
        // Passing false skips mipmap rebuilding, and passing true drops the CPU-side copy, so the
        // texture can no longer be read or edited with SetPixel.
        texture.Apply(false, true);
        return texture;
    }

    /// <summary>A soft line: full centre, fading to nothing at both edges.</summary>
    internal static Texture2D SoftLine()
    {
        const int height = 64;
        // Only four texels are needed across because the fade runs along y alone.
        Texture2D texture = new(4, height, TextureFormat.RGBA32, false)
        {
            name = VisualNames.Join(VisualNames.Forge, ForgeCatalog.SoftLine),
            wrapMode = TextureWrapMode.Clamp,
            hideFlags = HideFlags.HideAndDontSave,
        };
        for (int y = 0; y < height; y++)
        {
            // The fade is a tent from 0 at both edges to nearly 1 in the middle, smoothed by 3a² −
            // 2a³. A value of 0.25 becomes 0.15625, while 0.5 stays 0.5.
            float across = Mathf.Clamp01(1f - Math.Abs(y / (float)(height - 1) * 2f - 1f));
            across = across * across * (3f - 2f * across);
            for (int x = 0; x < 4; x++)
            {
                texture.SetPixel(x, y, new Color(1f, 1f, 1f, across));
            }
        }
        texture.Apply(false, true);
        return texture;
    }

    private static bool Load()
    {
        // This fast path requires all three shaders to be present and not destroyed.
        if (_particle != null && !_particle.WasCollected
            && _marker != null && !_marker.WasCollected
            && _outline != null && !_outline.WasCollected)
        {
            return true;
        }
        if (_tried)
        {
            return false;
        }
        _tried = true;
        try
        {
            AssetBundle bundle = Assets.LoadBytes(Plugin.Id, "forgevisual-shaders", ShaderBundle.Read());
            if (bundle == null)
            {
                return false;
            }
            _particle = Assets.Get<Shader>(Plugin.Id, bundle, ShaderBundle.ParticleAsset);
            _marker = Assets.Get<Shader>(Plugin.Id, bundle, ShaderBundle.MarkerAsset);
            _outline = Assets.Get<Shader>(Plugin.Id, bundle, ShaderBundle.OutlineAsset);
            // All three are cleared together when any one is missing, so the shaders are either
            // all usable or all null.
            if (_particle == null || _marker == null || _outline == null)
            {
                _outline = null;
                _marker = null;
                _particle = null;
                return false;
            }
            // isSupported is false when the shader cannot run on the current graphics device.
            if (!_particle.isSupported || !_marker.isSupported || !_outline.isSupported)
            {
                Plugin.Logger.Error("visual-forgevisuals-shaders-are-not-supported",
                    "ForgeVisual's shaders are not supported on this device; its sprites, particles, ground marks, beams and outlines are not drawn.");
                _outline = null;
                _marker = null;
                _particle = null;
                return false;
            }
            return true;
        }
        catch (Exception e)
        {
            Plugin.Logger.Error("visual-forgevisuals-shaders-could-not-be-loaded",
                "ForgeVisual's shaders could not be loaded; its sprites, particles, ground marks, beams and outlines are not drawn: " + e);
            _outline = null;
            _marker = null;
            _particle = null;
            return false;
        }
    }
}

/// <summary>
/// Draws ForgeVisual's shaders once ahead of use, so their first real draw does not
/// pay for compiling them.
/// </summary>
internal static class ShaderWarm
{
    /// <summary>The only layer the warm-up camera sees.</summary>
    private const int Layer = 31;
    /// <summary>
    /// _done is set when the level state is first seen, so the work is queued only once.
    /// </summary>
    private static bool _done;

    /// <summary>Queues the decal preparation and the shader warm-up once the game reaches its state.</summary>
    internal static void Tick()
    {
        if (_done)
        {
            return;
        }
        // Any other state leaves _done false, so a later call checks again.
        if (GameStateManager.CurrentStateName is eGameStateName.InLevel or eGameStateName.ExpeditionSuccess)
        {
            _done = true;
            ForgeCore.LandingWork.Add(Plugin.Id, "decal-marks", Decals.Prepare);
            ForgeCore.LandingWork.Add(Plugin.Id, "shaders", Draw);
        }
    }

    private static void Draw()
    {
        GameObject stage = null;
        RenderTexture target = null;
        Material additive = null;
        Material alpha = null;
        try
        {
            Material markerMaterial = Shaders.Marker();
            additive = Shaders.Make(Texture2D.whiteTexture, FxBlend.Additive, "ForgeVisual warm additive");
            alpha = Shaders.Make(Texture2D.whiteTexture, FxBlend.Alpha, "ForgeVisual warm alpha");
            // If any material is missing, nothing is drawn, and the finally block still destroys
            // whichever particle material was made.
            if (markerMaterial == null || additive == null || alpha == null)
            {
                return;
            }
            stage = new GameObject("ForgeVisual shader warm")
            {
                hideFlags = HideFlags.HideAndDontSave,
            };
            Camera camera = stage.AddComponent<Camera>();
            // The camera is disabled so it renders only on the explicit Render call below, not in
            // the normal frame loop.
            camera.enabled = false;
            camera.orthographic = true;
            camera.orthographicSize = 1f;
            camera.nearClipPlane = 0.1f;
            camera.farClipPlane = 10f;
            // int.MinValue has only bit 31 set, so the camera sees only Layer and none of the
            // other layers.
            camera.cullingMask = int.MinValue;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.clear;
            camera.useOcclusionCulling = false;
            camera.allowHDR = false;
            camera.allowMSAA = false;
            // The quad is placed 2 units ahead of the stage along z, inside the 0.1–10 clip range.
            stage.transform.position = new Vector3(0f, -10000f, 0f);
            // The target is 16×16 with a 16-bit depth buffer. Its pixels are never read; only the
            // draw itself matters.
            target = RenderTexture.GetTemporary(16, 16, 16);
            camera.targetTexture = target;

            Mesh quad = Shaders.Quad();
            Matrix4x4 matrix = Matrix4x4.TRS(
                stage.transform.position + new Vector3(0f, 0f, 2f),
                Quaternion.Euler(0f, 180f, 0f), Vector3.one);
            foreach (Material material in new[] { markerMaterial, additive, alpha })
            {
                // Passing a camera queues each draw for that camera alone, and Render below
                // consumes the queue.
                Graphics.DrawMesh(quad, matrix, material, Layer, camera);
            }
            camera.Render();
            // The target is detached before the finally block returns it to the temporary pool.
            camera.targetTexture = null;
        }
        catch (Exception e)
        {
            Plugin.Logger.Error("visual-shaders-could-not-be-drawn-ahead",
                "ForgeVisual shaders could not be drawn ahead of use (their first real draw pays for it): " + e);
        }
        finally
        {
            if (target != null)
            {
                RenderTexture.ReleaseTemporary(target);
            }
            if (stage != null)
            {
                UnityEngine.Object.Destroy(stage);
            }
            // The marker material is not destroyed here because it is the cached one that
            // Shaders.Marker hands to later callers.
            if (additive != null)
            {
                UnityEngine.Object.Destroy(additive);
            }
            if (alpha != null)
            {
                UnityEngine.Object.Destroy(alpha);
            }
        }
    }
}
