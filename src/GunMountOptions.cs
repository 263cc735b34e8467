using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace ForgeVisual;

/// <summary>
/// Options for mounting a game gun's model onto another body.
/// </summary>
public sealed class GunMountOptions
{
    /// <summary>The grips to use.</summary>
    public GunGrips Grips { get; set; }

    /// <summary>The sights to use.</summary>
    public GunSights Sights { get; set; }

    /// <summary>Move the original drawn parts, instead of cloning them.</summary>
    public bool Adopt { get; set; }

    /// <summary>The drawn parts' own bounds, local to the model.</summary>
    public Bounds? DrawnBounds { get; set; }

    /// <summary>Find a body's named points. Default: <see cref="GunSockets.Find"/>.</summary>
    public Func<Transform, GunSockets> Sockets { get; set; } = GunSockets.Find;

    /// <summary>
    /// Applies the view to the mounted parts. Default: nothing.
    /// </summary>
    public Action<Transform, Transform, int> ApplyView { get; set; }

    /// <summary>
    /// Called with the game gun this mount wears.
    /// </summary>
    public Action<ItemEquippable> Bound { get; set; }

    /// <summary>
    /// Called with a name when the view changes.
    /// </summary>
    public Action<string> Viewed { get; set; }

    /// <summary>
    /// Called with a handle that is being released.
    /// </summary>
    public Action<nint> Released { get; set; }

    /// <summary>Which way the model's face points.</summary>
    public Quaternion Front { get; set; } = Quaternion.identity;

    /// <summary>The fallback shape's name.</summary>
    public string Name { get; set; } = "ForgeVisual.GunModel";

    /// <summary>
    /// Whether the magazine is shown.
    /// </summary>
    public bool MagazineVisible { get; set; } = true;
}
