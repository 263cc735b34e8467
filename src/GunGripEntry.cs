using System.Numerics;

namespace ForgeVisual;

/// <summary>
/// Right and Left are always set; a hand the table leaves out of adjust gets the default, a zero
/// offset and a zero angle.
/// </summary>
public sealed record GunGripEntry(string Preset, Vector3? Muzzle, Vector3? Sight, GunHandAdjust Right, GunHandAdjust Left)
{
    // The placement of the parts this gun configures: ejection port and flashlight
    public Vector3? ShellEject { get; init; }
    public Vector3? Flashlight { get; init; }
}
