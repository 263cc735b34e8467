// Stand-in for the game's global player-side classes (not the game): the network player, the
// local-player registry the example sets, the first-person camera, item holder and body, and the
// third-person sync model. Plain fields; LateUpdate is the method ForgeCore hooks.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Player;
using RootMotion.FinalIK;
using UnityEngine;

public class SNet_Player : Il2CppSystem.Object
{
    public ulong Lookup;
}

public static class PlayerManager
{
    public static PlayerAgent LocalPlayer;

    public static PlayerAgent GetLocalPlayerAgent() => LocalPlayer;
}

public enum InventorySlot : byte
{
    None, GearStandard, GearSpecial, GearMelee, GearClass, HolsterSlot
}

public enum FPItemStateName
{
    hip, aim
}

public class FPSCamera : MonoBehaviour
{
    // The last shake asked for: seconds, amplitude, frequency, direction (zero when undirected).
    public (float Seconds, float Amplitude, float Frequency, Vector3 Direction) LastShake;
    public int Shakes;

    public void Shake(float seconds, float amplitude, float frequency) => Shake(seconds, amplitude, frequency, Vector3.zero);

    public void Shake(float seconds, float amplitude, float frequency, Vector3 direction)
    {
        LastShake = (seconds, amplitude, frequency, direction);
        Shakes++;
    }
}

public class FirstPersonItemHolder : MonoBehaviour
{
    public PlayerFPSBody FPSArms;
    public FPItemStateName m_currentState;
    public bool ItemAimTrigger;
    public ItemEquippable WieldedItem;
    public Camera m_ItemLayerCamera;

    public void SetWieldedItem(ItemEquippable item)
    {
        WieldedItem = item;
        Settle();
    }

    // The holder's per-frame step; ForgeCore hooks it (FirstPersonHolderLateUpdate).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate() => Settle();

    // The held item sits at its settings' hip place under the holder; the item camera takes its FOV.
    void Settle()
    {
        var settings = WieldedItem == null ? null : WieldedItem.m_itemFPSSettingsForGear ?? WieldedItem.m_itemFPSSettingsForItem;
        if (settings == null) return;
        WieldedItem.transform.SetPositionAndRotation(transform.TransformPoint(settings.localPosHip), transform.rotation);
        if (m_ItemLayerCamera != null) m_ItemLayerCamera.fieldOfView = settings.ItemCameraFOVDefault;
    }
}

public class PlayerFPSBody : MonoBehaviour
{
    public Il2CppReferenceArray<GameObject> m_gfxTorso;
    public Il2CppReferenceArray<GameObject> m_gfxLegs;
    public Il2CppReferenceArray<GameObject> m_gfxHead;
    public Il2CppReferenceArray<GameObject> m_gfxArms;
    public GameObject m_modelRoot;
    public Animator m_anim;
    public LimbIK m_leftHandIK;
    public LimbIK m_rightHandIK;
}

public class PlayerSyncModelData : MonoBehaviour
{
    public Il2CppReferenceArray<GameObject> m_gfxArms;
    public Il2CppReferenceArray<GameObject> m_gfxHead;
    public Transform ItemAlign;
}

public static class FPS_Content
{
    // The game's first-person shading switch on an object's renderers; nothing here reads it back.
    public static void SetEnabledForGameObject(GameObject go, bool enabled, float weight)
    {
    }
}
