using System.Numerics;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// Why an imported model did not come in: a short code and a detail.
/// </summary>
public readonly record struct ImportedModelFailure(string Code, string Detail)
{
    /// <summary>
    /// Gives "code: detail", which is the form used when failures are logged.
    /// </summary>
    public override string ToString() => Code + ": " + Detail;
}

/// <summary>One `<c>Geometry.Submeshes</c>` entry: which indices render through which material.</summary>
public sealed record ImportedSubmesh(int IndexStart, int IndexCount, int Material);

/// <summary>
/// One `<c>Materials</c>` entry of an imported model: its surface parameters, texture
/// indices, emissive color as three channels, and whether it is glass.
/// </summary>
public sealed record ImportedMaterial(
    string Name,
    float[] BaseColor,
    int Texture,
    float Metallic,
    float Roughness,
    bool Cutout,
    float Cutoff,
    int NormalTexture,
    int MetalTexture,
    float[] EmissiveColor,
    int EmissiveTexture,
    bool Glass = false)
{
    /// <summary>True when any channel carries light.</summary>
    public bool Emissive => EmissiveColor[0] > 0f || EmissiveColor[1] > 0f || EmissiveColor[2] > 0f;
}
