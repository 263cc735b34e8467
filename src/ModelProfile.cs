/*
 * Parses a bundle's profile JSON into prefabs, surfaces and textures. It stops at the first
 * problem and gives the reason in why. Read deserialises into the private Document and checks the
 * format first. It then checks the surfaces, then the prefabs and their renderers against the
 * surface keys, then the texture names. Only a document that passes every check reaches the
 * private constructor. The lower-case property names match the JSON keys through the serializer's
 * default case-sensitive matching.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace ForgeVisual;

/// <summary>
/// The <c>ordnance-profile</c> file of a bundle: which prefabs it carries, which renderers they have, which surfaces
/// those renderers use and which textures the bundle holds. The library only reads this layout.
/// </summary>
internal sealed class ModelProfile
{
    /// <summary>The asset's name inside a bundle.</summary>
    internal const string AssetName = "ordnance-profile";
    /// <summary>
    /// A document with no "format" key deserialises to 0, so it is refused like any other mismatch.
    /// </summary>
    internal const int Format = 1;

    /// <param name="why">Why it is not read if it is not.</param>
    internal static ModelProfile? Read(string json, out string? why)
    {
        why = null;
        Document? d;
        try { d = JsonSerializer.Deserialize<Document>(json); }
        catch (JsonException e) { why = "the profile is not valid JSON: " + e.Message; return null; }
        // Deserialize gives null for the JSON literal null.
        if (d is null) { why = "the profile is empty"; return null; }
        if (d.format != Format) { why = "profile format " + d.format + " is not " + Format + "; rebuild the bundle"; return null; }

        // Ordinal comparison treats keys that differ only in case as different surfaces.
        var surfaceKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var s in d.surfaces)
        {
            // Surfaces are checked before prefabs because the renderer loop below looks each key
            // up in this set.
            if (s is null || s.key.Length == 0) { why = "a surface has no key"; return null; }
            if (!surfaceKeys.Add(s.key)) { why = "surface " + s.key + " is listed twice"; return null; }
            // Only albedo and metallic are required; normal and emission may stay empty.
            if (s.albedo.Length == 0 || s.metallic.Length == 0) { why = "surface " + s.key + " lacks its albedo or metallic map"; return null; }
        }

        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in d.prefabs)
        {
            if (p is null || p.name.Length == 0) { why = "a prefab has no name"; return null; }
            var bad = VisualNames.CheckItem(p.name);
            if (bad is not null) { why = bad; return null; }
            if (!names.Add(p.name)) { why = "prefab " + p.name + " is listed twice"; return null; }
            // One renderer naming an unlisted surface fails the whole read, while a renderer with
            // no surfaces passes.
            foreach (var r in p.renderers)
                foreach (var key in r.surfaces)
                    if (!surfaceKeys.Contains(key))
                    { why = "prefab " + p.name + " renderer " + r.name + " names the unknown surface " + key; return null; }
        }

        var textureNames = new HashSet<string>(StringComparer.Ordinal);
        foreach (var t in d.textures)
        {
            var bad = VisualNames.CheckItem(t);
            if (bad is not null) { why = bad; return null; }
            // Refusing duplicates gives each texture name exactly one position in Textures.
            if (!textureNames.Add(t)) { why = "texture " + t + " is listed twice"; return null; }
        }

        return new ModelProfile(d);
    }

    internal sealed class Surface
    {
        public string key { get; set; } = "";
        public string albedo { get; set; } = "";
        public string metallic { get; set; } = "";
        public string normal { get; set; } = "";
        public string emission { get; set; } = "";
        /// <summary>What the emission multiplies the colour map by, linear RGB.</summary>
        public float[] emissionColor { get; set; } = System.Array.Empty<float>();

        /// <summary>
        /// Emission counts only with a map and exactly three components, so an RGBA array of four
        /// leaves it off.
        /// </summary>
        internal bool Emissive => emission.Length != 0 && emissionColor.Length == 3;
    }

    internal sealed class RendererEntry
    {
        public string name { get; set; } = "";
        public string[] surfaces { get; set; } = System.Array.Empty<string>();
    }

    internal sealed class Prefab
    {
        public string name { get; set; } = "";
        public RendererEntry[] renderers { get; set; } = System.Array.Empty<RendererEntry>();
        public string[] anchors { get; set; } = System.Array.Empty<string>();
    }

    private ModelProfile(Document d)
    {
        Prefabs = d.prefabs;
        Surfaces = d.surfaces;
        Textures = d.textures;
    }

    internal IReadOnlyList<Prefab> Prefabs { get; }
    internal IReadOnlyList<Surface> Surfaces { get; }
    /// <summary>The textures, in the order the bundle carries them.</summary>
    internal IReadOnlyList<string> Textures { get; }

    /// <summary>
    /// Keys missing from the JSON keep these empty-array initialisers rather than becoming null.
    /// </summary>
    private sealed class Document
    {
        public int format { get; set; }
        public Prefab[] prefabs { get; set; } = System.Array.Empty<Prefab>();
        public Surface[] surfaces { get; set; } = System.Array.Empty<Surface>();
        public string[] textures { get; set; } = System.Array.Empty<string>();
    }
}
