// Stand-in for the game's CharacterDestruction.CD_CharacterDestruction (not the game): an enemy's
// limb-cut state, the property block holding the cuts and the renderers it is set on.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace CharacterDestruction
{
    public class CD_CharacterDestruction : MonoBehaviour
    {
        public MaterialPropertyBlock m_propertyBlock;
        public Il2CppReferenceArray<Renderer> m_renderers;
    }
}
