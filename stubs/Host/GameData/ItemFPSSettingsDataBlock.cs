// Stand-in for the game's GameData.ItemFPSSettingsDataBlock (not the game): a held item's
// first-person placement and camera FOVs, as plain fields.
using UnityEngine;

namespace GameData
{
    public class ItemFPSSettingsDataBlock : Il2CppSystem.Object
    {
        public Vector3 localPosHip;
        public Vector3 localPosRelaxed;
        public int ItemCameraFOVDefault = 50;
        public int LookCameraFOVZoom = 40;
    }
}
