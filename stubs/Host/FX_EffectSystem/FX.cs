// Stand-in for the game's FX_EffectSystem (not the game): effect pools, one per prefab, that hand
// out copies round-robin; the manager's preloaded pools by name (a registry the example fills) and
// the target position line effects read; an effect's Play places and shows its copy.
using System.Collections.Generic;
using UnityEngine;

namespace FX_EffectSystem
{
    public static class FX_Manager
    {
        public static Vector3 EffectTargetPosition;
        public static readonly Dictionary<string, FX_Pool> PreloadedPools = new();
        static readonly Dictionary<GameObject, FX_Pool> Pools = new();

        public static FX_Pool GetPreloadedEffectPool(string name) => PreloadedPools.TryGetValue(name, out var pool) ? pool : null;

        public static FX_Pool GetEffectPool(GameObject prefab)
        {
            if (Pools.TryGetValue(prefab, out var pool) && pool != null) return pool;
            pool = new GameObject("FX_Pool." + prefab.name).AddComponent<FX_Pool>();
            pool.m_prefab = prefab;
            return Pools[prefab] = pool;
        }
    }

    public class FX_Pool : MonoBehaviour
    {
        public GameObject m_prefab;
        public int m_size = 8;
        readonly List<FX_EffectBase_Poolable> _made = new();
        int _next;

        public FX_EffectBase_Poolable AquireEffect()
        {
            _made.RemoveAll(e => e == null);
            foreach (var made in _made)
                if (!made.gameObject.activeSelf) return made;
            if (_made.Count >= m_size) return _made[_next++ % _made.Count];
            var copy = Object.Instantiate(m_prefab, transform);
            copy.SetActive(false);
            var effect = copy.GetComponent<FX_EffectBase_Poolable>() ?? copy.AddComponent<FX_EffectBase_Poolable>();
            _made.Add(effect);
            return effect;
        }
    }

    public class FX_EffectBase_Poolable : MonoBehaviour
    {
        public int Plays;

        public void Play(Component trigger, Vector3 position, Quaternion rotation)
        {
            transform.SetPositionAndRotation(position, rotation);
            gameObject.SetActive(true);
            Plays++;
        }
    }
}
