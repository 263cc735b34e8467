using System.Security.Cryptography;
using UnityEngine;

namespace ForgeVisual;

internal static partial class ShaderBundle
{
    /// <summary>
    /// Must match the SHA-256 hex of the embedded shader package source; change it whenever the
    /// package is rebuilt.
    /// </summary>
    internal const string SourceSha256 = "0ff9424c45a8b6e9e4102767a79cb19862c5d98914e323ef7c392bd61c453b2a";

    /// <summary>
    /// Paths are keys inside the package, not disk paths.
    /// </summary>
    internal const string ParticleAsset = "Assets/ForgeVisualParticle.shader";
    internal const string MarkerAsset = "Assets/ForgeVisualMarker.shader";
    internal const string OutlineAsset = "Assets/ForgeVisualOutline.shader";
}
