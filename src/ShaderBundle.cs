/*
 * Loads the shader package embedded in the assembly and checks its SHA-256 hash against a fixed
 * hex value before returning the bytes. Read goes through Embedded, which copies the named
 * manifest resource into memory; a missing resource or a mismatched hash raises
 * InvalidDataException.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace ForgeVisual;

internal static partial class ShaderBundle
{
    internal const string SourceSha256 = "5f2667beb955b378ccb699f3210bf6a8872edb21601f5117c50ee79997794ee9";

    internal const string ParticleAsset = "Assets/ForgeVisualParticle.shader";
    internal const string MarkerAsset = "Assets/ForgeVisualMarker.shader";
    internal const string OutlineAsset = "Assets/ForgeVisualOutline.shader";

    internal const string Resource = "ForgeVisual.Vfx.forgevisual-shaders.bundle";

    /// <summary>The embedded shader package, refused when it is not the one SourceSha256 names.</summary>
    internal static byte[] Read()
    {
        byte[] bytes = Embedded(Resource);
        // Convert.ToHexString emits uppercase hex, so the comparison ignores case and a lowercase
        // constant still matches.
        if (!string.Equals(Convert.ToHexString(SHA256.HashData(bytes)), SourceSha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("ForgeVisual's shader package is not the one it was built with (SHA-256 " + SourceSha256[..8] + ").");
        return bytes;
    }

    /// <summary>An embedded file's bytes, under its manifest name.</summary>
    internal static byte[] Embedded(string resource)
    {
        using Stream stream = typeof(ShaderBundle).Assembly.GetManifestResourceStream(resource)
            ?? throw new InvalidDataException("ForgeVisual is built without its file " + resource + ".");
        using MemoryStream memory = new();
        // The whole resource is copied into memory so the bytes stay usable after both streams are
        // disposed.
        stream.CopyTo(memory);
        return memory.ToArray();
    }
}
