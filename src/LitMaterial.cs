/*
 * Creates materials on the game's gear and glass shaders and hands out first-person and world
 * variants of them. Create and Glass look their shader up by name on every call and return null
 * while it is not loaded; Create also reports why. FirstPerson and ForWorld derive a copy that
 * differs only in the first-person rendering keyword and cache it by the source's native pointer,
 * so repeated calls for one source return one copy. Cache entries go away only when KeptCopy
 * replaces a stale one or SweepDead destroys copies whose source was destroyed.
 */
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// Builds the game's own gear pipeline onto a material, and keeps the
/// first-person and world copies of the materials it hands out.
/// </summary>
public static class LitMaterial
{
    public const string ShaderName = "Cell/Player/CustomGearShader";

    public const string GlassShaderName = "GTFO/Glass";

    public const float EmissionPerUnit = 0.01f;

    private static readonly int MainTex = Shader.PropertyToID("_MainTex");
    private static readonly int MetallicMap = Shader.PropertyToID("_MetallicGlossMap");
    private static readonly int ShadingType = Shader.PropertyToID("_ShadingType");
    private static readonly int IsGear = Shader.PropertyToID("_IsCustomGearMaterial");
    private static readonly int Cutoff = Shader.PropertyToID("_Cutoff");
    private static readonly int BumpMap = Shader.PropertyToID("_BumpMap");
    private static readonly int SupportsFps = Shader.PropertyToID("_SupportsFPSRendering");

    /// <summary>
    /// Each cache maps a source material's native pointer to the source and its copy. Keeping the
    /// source lets a destroyed one, which compares equal to null in Unity, be detected later.
    /// </summary>
    private static readonly Dictionary<IntPtr, (Material Source, Material Copy)> WorldCopies = new();
    private static readonly Dictionary<IntPtr, (Material Source, Material Copy)> FirstPersonCopies = new();

    /// <param name="cutout">Alpha-tested.</param>
    public static Material Create(string name, Texture albedo, Texture metallicSmooth,
        bool cutout, float cutoff, out string why)
    {
        // A null reason means success. Every failure path both returns null and sets it.
        why = null;
        var usedShader = Shader.Find(ShaderName);
        if (usedShader == null) { why = "the game's gear shader is not loaded yet"; return null; }

        var material = new Material(usedShader) { name = name };
        if (cutout)
        {
            // Alpha testing needs the shader's cutoff property. Without it, the half-built
            // material is destroyed rather than returned, so nothing is left behind.
            if (!material.HasProperty(Cutoff))
            {
                UnityEngine.Object.Destroy(material);
                why = "the gear shader has no cut-out";
                return null;
            }
            material.SetFloat(Cutoff, cutoff);
            material.EnableKeyword("_ALPHATEST_ON");
        }
        material.SetTexture(MainTex, albedo);
        material.SetTexture(MetallicMap, metallicSmooth);
        material.SetFloat(ShadingType, 4f);   // CustomGear - the runtime's own setup
        material.SetFloat(IsGear, 1f);
        return material;
    }

    /// <summary>GTFO's own glass shader: vertex colour is the tint.</summary>
    public static Material Glass(string name, Color tint)
    {
        var usedShader = Shader.Find(GlassShaderName);
        if (usedShader == null) return null;

        var material = new Material(usedShader) { name = name, color = tint };
        // 3000 is Unity's Transparent queue, so glass draws after opaque geometry.
        material.renderQueue = 3000;
        material.SetFloat(SupportsFps, 1);
        material.SetFloat("_Smoothness", 0.1f);
        material.SetFloat("_Metallic", 0f);
        material.SetFloat("_FresnelAlpha", 0f);
        return material;
    }

    /// <summary>The same material, wearing the first-person rendering copy.</summary>
    public static Material FirstPersonCopy(Material world)
    {
        // The flag is set on the world material itself before copying, so both it and the copy
        // carry it. Only the copy gets the keyword.
        world.SetFloat(SupportsFps, 1);
        var copy = new Material(world);
        copy.name = world.name + " (first person)";
        copy.EnableKeyword(Player.PlayerBackpackManager.ENABLE_FPS_RENDERING);
        return copy;
    }

    /// <summary>The world-side face of a part that is also drawn in first
    /// person: a copy without the first-person keyword.</summary>
    internal static Material ForWorld(Material material)
    {
        // A material without the first-person keyword is returned as it is, and is neither copied
        // nor cached.
        if (!material.IsKeywordEnabled(Player.PlayerBackpackManager.ENABLE_FPS_RENDERING)) return material;
        return KeptCopy(WorldCopies, material, source =>
        {
            var copy = new Material(source);
            copy.name = source.name + " (world)";
            copy.DisableKeyword(Player.PlayerBackpackManager.ENABLE_FPS_RENDERING);
            return copy;
        });
    }

    /// <summary>Drops the derived copies whose source material is gone.</summary>
    internal static void SweepDead()
    {
        Sweep(WorldCopies);
        Sweep(FirstPersonCopies);
    }

    /// <summary>
    /// Dead keys are gathered first and removed afterwards, because a Dictionary cannot be changed
    /// while it is enumerated. The list stays null when nothing is dead, so such a sweep allocates
    /// nothing.
    /// </summary>
    private static void Sweep(Dictionary<IntPtr, (Material Source, Material Copy)> cache)
    {
        List<IntPtr> dead = null;
        foreach (var (pointer, entry) in cache)
        {
            if (entry.Source == null) (dead ??= []).Add(pointer);
        }
        if (dead == null) return;
        foreach (var pointer in dead)
        {
            var copy = cache[pointer].Copy;
            cache.Remove(pointer);
            if (copy != null) UnityEngine.Object.Destroy(copy);
        }
    }

    /// <summary>The same material, wearing the first-person rendering copy.</summary>
    public static Material FirstPerson(Material world) => world == null ? null
        : KeptCopy(FirstPersonCopies, world, FirstPersonCopy);

    internal static Material KeptCopy(Dictionary<IntPtr, (Material Source, Material Copy)> cache,
        Material source, Func<Material, Material> make)
    {
        // An entry is reused only while both its source and its copy are alive. Otherwise a new
        // copy is made from the current source and replaces the entry under the same pointer.
        if (cache.TryGetValue(source.Pointer, out var entry))
        {
            if (entry.Source != null && entry.Copy != null) return entry.Copy;
            // A stale entry's copy must not outlive it.
            if (entry.Copy != null) UnityEngine.Object.Destroy(entry.Copy);
        }
        var copy = ForgeCore.Assets.Keep(make(source));
        cache[source.Pointer] = (source, copy);
        return copy;
    }

    public static void SetRelief(Material material, Texture normal) =>
        material.SetTexture(BumpMap, normal);
}
