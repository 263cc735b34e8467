// Stand-in for the game's held items (not the game): ItemEquippable with its align nodes, owner and
// first-person settings as plain fields, and BulletWeapon. OnWield and SetMagazineVisible are
// methods ForgeCore hooks.
using System.Runtime.CompilerServices;
using GameData;
using Gear;
using Player;
using UnityEngine;

public class ItemEquippable : MonoBehaviour
{
    public PlayerAgent Owner;
    public GearPartHolder GearPartHolder;
    public bool m_gearSpawnComplete;
    public bool IsFirstPerson;
    public Transform MuzzleAlign;
    public Transform SightLookAlign;
    public Transform ShellEjectAlign;
    public Transform m_leftHandGripAlign;
    public Transform m_rightHandGripAlign;
    public ItemFPSSettingsDataBlock m_itemFPSSettingsForGear;
    public ItemFPSSettingsDataBlock m_itemFPSSettingsForItem;

    public void SetItemFPSSettingsForGear(ItemFPSSettingsDataBlock settings) => m_itemFPSSettingsForGear = settings;

    // Shows or hides the magazine part; ForgeCore hooks it (MagazineVisibility).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMagazineVisible(bool visible)
    {
        if (GearPartHolder != null && GearPartHolder.m_aMag != null) GearPartHolder.m_aMag.gameObject.SetActive(visible);
    }
}

public class BulletWeapon : ItemEquippable
{
    // The weapon is taken in hand; ForgeCore hooks it (BulletWeaponWielded).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnWield()
    {
        if (Owner != null && Owner.Inventory != null) Owner.Inventory.WieldedItem = this;
    }
}
