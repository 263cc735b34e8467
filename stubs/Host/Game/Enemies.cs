// Stand-in for the game's global enemy-side classes (not the game): limb damage with the methods
// ForgeCore hooks (DestroyLimb), the damage base that knows its enemy, the enemy's visibility
// culler, and the AI modes an enemy's alert state is read from.
using System.Runtime.CompilerServices;
using Enemies;
using UnityEngine;

public enum AgentMode
{
    Off, Agressive, Patrolling, Scout, Hibernate
}

public class C_MovingCuller : Il2CppSystem.Object
{
    public bool IsShown = true;
}

public class Dam_EnemyDamageBase : MonoBehaviour
{
    public EnemyAgent Owner;
}

public class Dam_EnemyDamageLimb : MonoBehaviour
{
    public Dam_EnemyDamageBase m_base;
    public bool IsDestroyed;

    // The limb is shot off; ForgeCore hooks it (EnemyLimbDestroyed).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void DestroyLimb()
    {
        IsDestroyed = true;
        gameObject.SetActive(false);
    }
}

public class Dam_EnemyDamageLimb_Custom : Dam_EnemyDamageLimb
{
    // A custom limb is shot off; ForgeCore hooks it (EnemyCustomLimbDestroyed).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DestroyLimb()
    {
        IsDestroyed = true;
        gameObject.SetActive(false);
    }
}
