/*
 * Turns on emission for renderers by swapping in copies of their materials, and moves emission
 * settings between materials that use Unity's _Emission properties, the game's _Emissive ones, or
 * both. Each For overload passes its renderers to Build, which copies every eligible material and
 * writes the copies into sharedMaterials. Build returns a GlowHandle holding the copies and each
 * changed renderer's original array, so the handle can set the colour and restore later. Write and
 * Preserve work on any material directly, and the sRGB helpers convert between sRGB and linear
 * values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace ForgeVisual
{
    /// <summary>Makes a renderer glow on its own materials through the game's emission properties.</summary>
    public static class Glow
    {
        /// <summary>
        /// Lazily made white map shared by every Whole-mode copy, rebuilt when its native object
        /// has been collected.
        /// </summary>
        private static Texture2D? _white;

        /// <summary>
        /// Materials with this shader get ENABLE_SELF_ILLUM rather than ENABLE_EMISSIVE, and
        /// Preserve rescales their emission.
        /// </summary>
        public const string SurfaceShader = "Cell/CellSurface/Default";
        /// <summary>
        /// Preserve divides a surface-shader emission by this when moving it to a standard
        /// material: 0.1 becomes 5.
        /// </summary>
        public const float SurfaceEmissionPerBrightness = 0.02f;
        /// <summary>
        /// Internal because GlowHandle.Set writes the colour through this id.
        /// </summary>
        internal static readonly int EmissiveColor = Shader.PropertyToID("_EmissiveColor");
        internal static readonly int EmissiveMap = Shader.PropertyToID("_EmissiveMap");
        internal static readonly int EnableEmissive = Shader.PropertyToID("_EnableEmissive");
        private static readonly int EmissionColor = Shader.PropertyToID("_EmissionColor");
        private static readonly int EmissionMap = Shader.PropertyToID("_EmissionMap");
        private const string EmissionKeyword = "_EMISSION";
        private const string EmissiveKeyword = "ENABLE_EMISSIVE";
        private const string SelfIllumKeyword = "ENABLE_SELF_ILLUM";

        /// <summary>Glow on a renderer's own materials.</summary>
        public static GlowHandle? For(Renderer renderer, GlowMode mode = GlowMode.Lit)
        {
            // A null or collected renderer is an argument error; a renderer with nothing to glow
            // returns null instead.
            if (renderer == null || renderer.WasCollected) throw new ArgumentNullException(nameof(renderer));
            return Build(new[] { renderer }, mode, renderer.name);
        }

        /// <summary>Glow on everything a prefab or searched object carries (children included).</summary>
        public static GlowHandle? For(GameObject root, GlowMode mode = GlowMode.Lit)
        {
            if (root == null || root.WasCollected) throw new ArgumentNullException(nameof(root));
            // Passing true includes renderers on inactive children.
            return Build(root.GetComponentsInChildren<Renderer>(true), mode, root.name);
        }

        private static GlowHandle? Build(IList<Renderer> renderers, GlowMode mode, string what)
        {
            var copies = new List<Material>();
            var owners = new List<(Renderer, Material[])>();
            foreach (var renderer in renderers)
            {
                if (renderer == null || renderer.WasCollected) continue;
                // This array is edited and written back at the end, while original keeps the
                // entries as they were so GlowHandle can restore them.
                Il2CppReferenceArray<Material> materials = renderer.sharedMaterials;
                var original = new Material[materials.Length];
                bool changed = false;
                for (int i = 0; i < materials.Length; i++)
                {
                    var material = materials[i];
                    original[i] = material;
                    // Only materials with _EmissiveColor are copied. Lit mode also requires an
                    // emission map texture so the glow follows the painted map, while Whole mode
                    // takes materials without one.
                    if (material == null || !material.HasProperty(EmissiveColor)) continue;
                    bool hasMap = material.HasProperty(EmissiveMap) && material.GetTexture(EmissiveMap) != null;
                    if (mode == GlowMode.Lit && !hasMap) continue;

                    // The copy keeps the shared source untouched, so other renderers using the
                    // same material do not glow.
                    var copy = new Material(material) { name = material.name + " (glow)" };
                    // Whole mode adds a white map, the enable flag and the shader's keyword; Lit
                    // mode keeps the copy's map and keyword state as they were.
                    if (mode == GlowMode.Whole)
                    {
                        copy.SetTexture(EmissiveMap, White());
                        if (copy.HasProperty(EnableEmissive)) copy.SetFloat(EnableEmissive, 1f);
                        copy.EnableKeyword(IsSurface(copy) ? SelfIllumKeyword : EmissiveKeyword);
                    }
                    copies.Add(copy);
                    materials[i] = copy;
                    changed = true;
                }
                if (!changed) continue;
                // The assignment applies the swap. Renderers with no copied material are neither
                // touched nor recorded, so Dispose leaves them alone.
                renderer.sharedMaterials = materials;
                owners.Add((renderer, original));
            }
            // With no copies, no renderer was changed, so returning null leaves nothing to undo.
            if (copies.Count == 0)
            {
                Plugin.Logger.ErrorOnce("visual-glow-has-no-material",
                    $"ForgeVisual glow: {what} has no material that can glow" +
                    (mode == GlowMode.Lit ? " (none has an emission map)" : "") + ".");
                return null;
            }
            return new GlowHandle(copies.ToArray(), owners.ToArray());
        }

        /// <summary>Plain white map for a glow the modder did not paint.</summary>
        private static Texture2D White()
        {
            if (_white != null && !_white.WasCollected) return _white;
            // A 2×2 white texture, hidden and left out of scene saving and unloading;
            // makeNoLongerReadable drops the CPU copy after upload.
            _white = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                name = "ForgeVisual white",
                hideFlags = HideFlags.HideAndDontSave,
            };
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 2; x++) _white.SetPixel(x, y, Color.white);
            _white.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return _white;
        }

        /// <summary>Whether a material was made with the game's surface shader.</summary>
        public static bool IsSurface(Material material)
            => material.shader != null && material.shader.name == SurfaceShader;

        /// <summary>An <c>(r, g, b)</c> triple of sRGB values as a linear colour, scaled.</summary>
        public static Color Srgb(float[] value, float scale, float alpha = 1)
            => new(SrgbToLinear(value[0]) * scale, SrgbToLinear(value[1]) * scale, SrgbToLinear(value[2]) * scale, alpha);

        /// <summary>A linear channel as an sRGB value.</summary>
        public static float LinearToSrgb(float value)
            => value <= 0.0031308f
                ? value * 12.92f
                : 1.055f * MathF.Pow(value, 1f / 2.4f) - 0.055f;

        /// <summary>
        /// The sRGB decode written with reciprocals: 0.07739938 is 1/12.92, and the power branch is
        /// ((v + 0.055) / 1.055)^2.4, so 0.5 gives about 0.214, which LinearToSrgb maps back to
        /// about 0.5. A NaN or overflowing result throws.
        /// </summary>
        private static float SrgbToLinear(float value)
        {
            float linear = value < 0.04045f ? value * 0.07739938f : MathF.Pow(value * 0.9478673f + 0.0521327f, 2.4f);
            if (!float.IsFinite(linear)) throw new InvalidOperationException("model-appearance-colour-range");
            return linear;
        }

        /// <summary>Write an emission colour and map onto a material and turn its emission on.</summary>
        public static void Write(Material material, Color emission, Texture? map = null)
        {
            // Writes every emission property set the material has, and throws only when it has
            // neither. A null map becomes Unity's built-in white texture, so the whole surface
            // glows.
            bool any = false;
            if (material.HasProperty(EmissionColor))
            {
                material.SetColor(EmissionColor, emission);
                if (material.HasProperty(EmissionMap)) material.SetTexture(EmissionMap, map ?? Texture2D.whiteTexture);
                material.EnableKeyword(EmissionKeyword);
                any = true;
            }
            if (material.HasProperty(EmissiveColor))
            {
                material.SetColor(EmissiveColor, emission);
                if (material.HasProperty(EmissiveMap)) material.SetTexture(EmissiveMap, map ?? Texture2D.whiteTexture);
                if (material.HasProperty(EnableEmissive)) material.SetFloat(EnableEmissive, 1f);
                material.EnableKeyword(IsSurface(material) ? SelfIllumKeyword : EmissiveKeyword);
                any = true;
            }
            if (!any) throw new InvalidOperationException("model-glow-unsupported");
        }

        /// <summary>Carry a material's active emission over to another material.</summary>
        public static void Preserve(Material source, Material target)
        {
            Color emission;
            Texture? map;
            // Standard emission counts only with its keyword on. The game's set needs one of its
            // keywords plus an enable flag that is absent or nonzero. A source with neither active
            // leaves the target unchanged.
            if (source.HasProperty(EmissionColor) && source.IsKeywordEnabled(EmissionKeyword))
            {
                emission = source.GetColor(EmissionColor);
                map = source.HasProperty(EmissionMap) ? source.GetTexture(EmissionMap) : null;
            }
            else if (source.HasProperty(EmissiveColor) && (source.IsKeywordEnabled(EmissiveKeyword) || source.IsKeywordEnabled(SelfIllumKeyword))
                && !(source.HasProperty(EnableEmissive) && source.GetFloat(EnableEmissive) == 0f))
            {
                emission = source.GetColor(EmissiveColor);
                map = source.HasProperty(EmissiveMap) ? source.GetTexture(EmissiveMap) : null;
            }
            else return;
            // A target with _EmissionColor is written through the standard set, otherwise through
            // the game's, which must then exist or the call throws.
            bool standard = target.HasProperty(EmissionColor);
            int colourId = standard ? EmissionColor : EmissiveColor;
            int mapId = standard ? EmissionMap : EmissiveMap;
            if (!target.HasProperty(colourId)) throw new InvalidOperationException("model-surface-emission-unavailable");
            // Only a surface-shader source going to a standard target is rescaled, and alpha is
            // kept.
            Color stored = standard && IsSurface(source)
                ? new Color(emission.r / SurfaceEmissionPerBrightness, emission.g / SurfaceEmissionPerBrightness, emission.b / SurfaceEmissionPerBrightness, emission.a)
                : emission;
            target.SetColor(colourId, stored);
            if (target.HasProperty(mapId)) target.SetTexture(mapId, map ?? Texture2D.whiteTexture);
            if (target.HasProperty(EnableEmissive)) target.SetFloat(EnableEmissive, 1f);
            target.EnableKeyword(standard ? EmissionKeyword : IsSurface(target) ? SelfIllumKeyword : EmissiveKeyword);
        }
    }
}
