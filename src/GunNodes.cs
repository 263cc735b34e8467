/*
 * Gathers a weapon's attachment transforms into two plain holders. GunNodes reads them from the
 * game's gear part holder and falls back to the item's align transforms. GunSockets looks them up
 * by name among a model's children, using the socket names declared here.
 */
using ForgeCore;
using Gear;
using Player;
using UnityEngine;

namespace ForgeVisual;

public sealed class GunNodes
{
    /// <summary>
    /// These are the exact child names the socket lookups compare against, and the comparison is
    /// case-sensitive.
    /// </summary>
    public const string RightHandSocket = "RightHand";
    public const string LeftHandSocket = "LeftHand";
    public const string MuzzleSocket = "muzzle";
    public const string MagazineSocket = "Magazine";
    public const string SightSocket = "SightLook";
    public const string ShellEjectSocket = "ShellEject";
    public const string FlashlightSocket = "Flashlight";

    /// <summary>
    /// Either argument may be null. Magazine and Flashlight come only from the part holder, and the
    /// other five prefer it over the item.
    /// </summary>
    public static GunNodes Of(GearPartHolder? parts, ItemEquippable? weapon) => new()
    {
        RightHand = First(parts?.m_aRightHand, weapon?.m_rightHandGripAlign),
        LeftHand = First(parts?.m_aLeftHand, weapon?.m_leftHandGripAlign),
        Muzzle = First(parts?.m_aMuzzle, weapon?.MuzzleAlign),
        Magazine = parts?.m_aMag,
        Sight = First(parts?.m_aSightLook, weapon?.SightLookAlign),
        ShellEject = First(parts?.m_aShellEject, weapon?.ShellEjectAlign),
        Flashlight = parts?.m_aFlashlight,
    };

    /// <summary>
    /// Unity's overloaded null test is used instead of ??, so a destroyed transform that is still
    /// referenced counts as absent and the fallback is taken.
    /// </summary>
    private static Transform? First(Transform? a, Transform? b) => a != null ? a : b;

    public Transform? RightHand { get; set; }
    public Transform? LeftHand { get; set; }
    public Transform? Muzzle { get; set; }
    public Transform? Magazine { get; set; }
    public Transform? ShellEject { get; set; }
    public Transform? Flashlight { get; set; }
    public Transform? Sight { get; set; }
}

public sealed class GunSockets
{
    public Transform? RightHand { get; set; }
    public Transform? LeftHand { get; set; }
    public Transform? Muzzle { get; set; }
    public Transform? Sight { get; set; }
    public Transform? Magazine { get; set; }
    public Transform? ShellEject { get; set; }
    public Transform? Flashlight { get; set; }

    /// <summary>
    /// Right hand, muzzle and sight must each be exactly one bare direct child, or
    /// InvalidDataException is thrown. The left hand is searched for through the whole tree, and
    /// the magazine is found by Unity's Transform.Find.
    /// </summary>
    public static GunSockets FromChildren(Transform model, string muzzleName = GunNodes.MuzzleSocket) => new()
    {
        RightHand = Models.RequireSocket(model, GunNodes.RightHandSocket),
        LeftHand = Models.Find(model, GunNodes.LeftHandSocket),
        Muzzle = Models.RequireSocket(model, muzzleName),
        Sight = Models.RequireSocket(model, GunNodes.SightSocket),
        Magazine = model.Find(GunNodes.MagazineSocket),
    };

    /// <summary>
    /// Each lookup is the recursive name search: it may match mesh nodes or the root itself, and it
    /// gives null instead of throwing.
    /// </summary>
    public static GunSockets Find(Transform? model) => new()
    {
        RightHand = Models.Find(model, GunNodes.RightHandSocket),
        LeftHand = Models.Find(model, GunNodes.LeftHandSocket),
        Muzzle = Models.Find(model, GunNodes.MuzzleSocket),
        Sight = Models.Find(model, GunNodes.SightSocket),
        Magazine = Models.Find(model, GunNodes.MagazineSocket),
    };
}
