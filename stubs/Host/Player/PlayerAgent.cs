// Stand-in for the game's player classes in its Player namespace (not the game): the agent and
// what hangs off it as plain fields the example (as the game) sets; the soft-IK layer with its
// weights; the backpack's first-person rendering switch.
using System.Runtime.CompilerServices;
using RootMotion.FinalIK;
using UnityEngine;

namespace Player
{
    public class PlayerAgent : MonoBehaviour
    {
        public SNet_Player Owner;
        public bool IsLocallyOwned;
        public FPSCamera FPSCamera;
        public FirstPersonItemHolder FPItemHolder;
        public PlayerSyncModelData PlayerSyncModel;
        public Animator AnimatorBody;
        public PlayerSyncIK SyncIK;
        public PlayerInventoryBase Inventory;
    }

    public class LocalPlayerAgent : PlayerAgent
    {
        public EffectLight m_ambientLight;
        public Color m_ambientLightColor;
    }

    public class PlayerInventoryBase : MonoBehaviour
    {
        public InventorySlot WieldedSlot;
        public ItemEquippable WieldedItem;
    }

    // The soft-IK layer over the body's arms, aim and look.
    public class PlayerSyncIK : MonoBehaviour
    {
        public IKSolverLimb m_leftArmSolver = new();
        public IKSolverLimb m_rightArmSolver = new();
        public float m_leftArmWeightTarget = 1f;
        public float m_aimWeightTarget = 1f;
        public float m_lookWeightTarget = 1f;

        public bool IsEnabled() => enabled;

        public void Enable() => enabled = true;

        public void Disable() => enabled = false;

        public void SetLeftArmWeight(float weight) => m_leftArmWeightTarget = weight;

        public void SetRightArmWeight(float weight) => m_rightArmSolver.IKPositionWeight = weight;

        public void SetAimWeight(float weight) => m_aimWeightTarget = weight;

        public void SetLookWeight(float weight) => m_lookWeightTarget = weight;

        public void SetLeftArmTarget(Transform target) => m_leftArmSolver.target = target;
    }

    public class PlayerBackpackManager : MonoBehaviour
    {
        public static string ENABLE_FPS_RENDERING = "ENABLE_FPS_RENDERING";

        // Switches the first-person rendering keyword on the (instanced) materials under the object.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetFPSRendering(GameObject go, bool enable)
        {
            foreach (var renderer in go.GetComponentsInChildren<Renderer>(true))
                foreach (var material in renderer.materials)
                    if (material != null)
                    {
                        if (enable) material.EnableKeyword(ENABLE_FPS_RENDERING);
                        else material.DisableKeyword(ENABLE_FPS_RENDERING);
                    }
        }
    }
}
