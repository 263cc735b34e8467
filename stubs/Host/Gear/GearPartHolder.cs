// Stand-in for the game's Gear.GearPartHolder (not the game): a gun's assembled parts and the
// align nodes the game reads, as plain fields. OnAllPartsSpawned is the method ForgeCore hooks.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Gear
{
    public class GearPartHolder : MonoBehaviour
    {
        public GameObject ReceiverPart;
        public Transform m_aRightHand;
        public Transform m_aLeftHand;
        public Transform m_aMuzzle;
        public Transform m_aSightLook;
        public Transform m_aShellEject;
        public Transform m_aFlashlight;
        public Transform m_aMag;

        // Every part of the gun has spawned; ForgeCore hooks it (GearPartsSpawned).
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnAllPartsSpawned()
        {
            var item = GetComponentInParent<ItemEquippable>();
            if (item != null) item.m_gearSpawnComplete = true;
        }
    }
}
