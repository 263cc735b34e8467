// Stand-in for the game's global sentry, muzzle-flash and projectile classes (not the game): plain
// fields the example sets; the flash's Play shows it; the projectile table is indexed by type.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

public class SentryGunInstance : MonoBehaviour
{
    public MonoBehaviour m_firingComp;
    public MonoBehaviour m_visualsComp;
}

public class SentryGunInstance_Firing_Bullets : MonoBehaviour
{
    public GameObject m_muzzleFlash;
    public Transform MuzzleAlign;
    public Transform ShellEjectAlign;
}

public class SentryGunInstance_ScannerVisuals_Plane : MonoBehaviour
{
    public SentryScannerPlane m_scannerPlane;
}

public class SentryScannerPlane : MonoBehaviour
{
}

public class EX_SpriteMuzzleFlash : MonoBehaviour
{
    public int Plays;

    public void Play()
    {
        gameObject.SetActive(true);
        Plays++;
    }
}

public enum ProjectileType
{
    TargetingSmall, TargetingMedium, TargetingLarge, GlueFlying, GlueLanded
}

public class ProjectileManager : MonoBehaviour
{
    public static ProjectileManager Current;
    public Il2CppReferenceArray<GameObject> m_projectilePrefabs;
}

public class ProjectileTargeting : MonoBehaviour
{
    public float Speed;
}
