using System;
using System.Collections.Generic;

using UnityEngine;

using ForgeCore;

namespace ForgeVisual
{
    /// <summary>
    /// An effect prefab made once from a bundle, whose particle systems mods fire by name instead of
    /// making their own.
    /// </summary>
    public sealed class ParticlePool
    {
        public string ModId { get; }
        public string Name { get; }
        
        private static readonly NameTable<ParticlePool> All = new NameTable<ParticlePool>();
        private static readonly List<ParticlePool> Pools = new List<ParticlePool>();
        
        private readonly GameObject _prefab;
        private UnityEngine.GameObject _holder;
        private bool _failed;

        private readonly List<ParticleChannel> _channels = new List<ParticleChannel>();
        
        private ParticlePool(string modId, string name, GameObject prefab)
        {
            ModId = modId;
            Name = name;
            _prefab = prefab;
        }
        
        /// <summary>Registers a prefab with systems to be read and named.</summary>
        /// <param name="modId">The mod that owns the pool.</param>
        /// <param name="name">How it is reached; a pack named in it has to pass the pack check.</param>
        /// <param name="prefab">
        /// An effect whose particle systems are found by child path; it is made once on first use and
        /// kept alive.
        /// </param>
        public static ParticlePool Register(string modId,
                                            string name,
                                            GameObject prefab)
        {
            // An empty or null modId logs under this plugin's id, but the pool keeps the modId it
            // was given.
            ModLog log = Log.For(string.IsNullOrEmpty(modId) ? Plugin.Id : modId);
            if (prefab == null)
            {
                log.ErrorOnce("visual-particle-pool-not-registered-no-prefab", $"ForgeVisual particle pool {name} not registered: no prefab.");
                return null;
            }

            // Only a name that splits has its pack part checked. A non-null reason refuses the
            // registration.
            if (VisualNames.TrySplit(name, out string pack, out _, out _))
            {
                string why = VisualNames.CheckPack(pack, false);
                if (why != null)
                {
                    log.ErrorOnce("visual-particle-pool-not-registered", $"ForgeVisual particle pool {name} not registered: {why}.");
                    return null;
                }
            }

            ParticlePool pool = new ParticlePool(modId, name, prefab);
            // A non-null result from Add is the reason the name is refused. The pool is then
            // dropped and never joins Pools.
            string taken = All.Add(name, pool);
            if (taken != null)
            {
                log.ErrorOnce("visual-particle-pool-not-registered", $"ForgeVisual particle pool {name} not registered: {taken}.");
                return null;
            }
            
            Pools.Add(pool);
            return pool;
        }
        
        /// <summary>
        /// Registers a prefab from a bundle, under the model's own name.
        /// </summary>
        public static ParticlePool Register(BundleHandle bundle, string item)
        {
            // A null bundle throws, unlike the other failures, which return null.
            if (bundle == null)
            {
                throw new ArgumentNullException(nameof(bundle));
            }
            
            if (!bundle.TryModel(item, out ModelHandle model))
            {
                Log.For(bundle.ModId).ErrorOnce("visual-particle-pool-not-registered-bundle", $"ForgeVisual particle pool {bundle.Pack}:{item} not registered: the bundle has no prefab {item}.");
                return null;
            }
            
            // The pool is registered under the model's name, which may differ from item.
            return Register(bundle.ModId, model.Name, model.Prefab);
        }
        
        /// <summary>The pool registered under a name, or null until its mod registers it.</summary>
        public static ParticlePool Get(string name)
        {
            if (All.TryGet(name, out ParticlePool pool))
            {
                return pool;
            }

            // Missing.First decides whether this miss is reported. The result is null either way.
            if (Missing.First("particle pool", name))
            {
                Plugin.Logger.ErrorOnce("visual-has-no-particle-pool-particle-pool", $"ForgeVisual has no particle pool {name}: {Missing.Why(name, Bundles.Known, "particle pool")}.");
            }

            return null;
        }
        
        /// <summary>
        /// The system at a child path, looked up once, so firing it is bare reads and one emission.
        /// </summary>
        /// <param name="child">The system's path under the prefab.</param>
        /// <param name="capacity">
        /// How many live particles the system may have before emissions of priority 0 are skipped,
        /// 0 for no cap; higher priorities still emit past it.
        /// </param>
        public ParticleChannel Channel(string child, int capacity = 0)
        {
            // An existing path returns the first channel made for it, so a later call with a
            // different capacity keeps the first capacity.
            foreach (ParticleChannel existing in _channels)
            {
                if (existing.Child == child)
                {
                    return existing;
                }
            }

            // The path is checked on the prefab, not the holder, so a channel can be made before
            // the holder exists.
            Transform found = _prefab.transform.Find(child);
            if (found == null || found.GetComponent<ParticleSystem>() == null)
            {
                Log.For(ModId).ErrorOnce("visual-particle-pool-has-no-particle-system",
                                         $"ForgeVisual particle pool {Name} has no particle system {child}.");
                return null;
            }

            // A negative capacity becomes 0, which means no cap.
            ParticleChannel channel = new ParticleChannel(this, child, Math.Max(0, capacity));
            _channels.Add(channel);
            // If the holder already exists, the channel binds now. Otherwise Ensure binds every
            // channel when it makes the holder.
            if (_holder != null && !_holder.WasCollected)
            {
                channel.Bind(_holder.transform);
            }
            return channel;
        }
        
        /// <summary>The holder, made now rather than on the first shot.</summary>
        public bool Warm() => Ensure();
        
        /// <summary>The holder the systems are read from, made once, kept across scenes.</summary>
        internal bool Ensure()
        {
            // A holder whose native object has been collected counts as missing and is made again.
            if (_holder != null && !_holder.WasCollected)
            {
                return true;
            }

            // After one failed Instantiate, Ensure never tries again and always returns false.
            if (_failed)
            {
                return false;
            }

            try
            {
                GameObject made = UnityEngine.Object.Instantiate(_prefab);
                made.name = $"ForgeVisual {Name}";
                UnityEngine.Object.DontDestroyOnLoad(made);
                Assets.Keep(made);
                // The holder sits at the origin. Bursts move their own system.
                made.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
                _holder = made;
                foreach (ParticleChannel channel in _channels)
                {
                    channel.Bind(made.transform);
                }

                return true;
            }
            catch (Exception error)
            {
                _failed = true;
                Log.For(ModId).Error("visual-particle-pool-could-not-be-made", $"ForgeVisual particle pool {Name} could not be made; it draws nothing: {error}");
                return false;
            }
        }
        
        /// <summary>
        /// Live particles are emptied, but holders and channels stay for the next scene.
        /// </summary>
        internal static void ClearAll()
        {
            foreach (ParticlePool pool in Pools)
            {
                foreach (ParticleChannel channel in pool._channels)
                {
                    channel.Clear();
                }
            }
        }
    }

    /// <summary>One named particle system of a pool, read once, fired as bare reads.</summary>
    public sealed class ParticleChannel
    {
        public string Child { get; }
        
        /// <summary>0 is no cap.</summary>
        public int Capacity => _capacity;
        
        public int Live
        {
            get
            {
                // An unusable system reads as 0 live and does not make the holder.
                if (!Usable())
                {
                    return 0;
                }
                
                return _system.particleCount;
            }
        }

        private readonly ParticlePool _pool;
        private ParticleSystem _system;
        private ParticleSystemRenderer _renderer;
        private Material _look;
        private readonly int _capacity;
        
        internal ParticleChannel(ParticlePool pool, string child, int capacity)
        {
            _pool = pool;
            _capacity = capacity;
            Child = child;
        }
        
        /// <summary>Emits one particle where the caller says.</summary>
        /// <param name="priority">>0 is always emitted; 0 lapses at capacity, for background sparkle.</param>
        public void Emit(Vector3 position, Vector3 velocity, float size, float life, Color colour, int priority = 1)
        {
            if (!Admit(priority))
            {
                return;
            }
            
            _system.Emit(position, velocity, size, life, colour);
        }
        
        /// <summary>
        /// Moves the system to a point and rotation and emits a burst there.
        /// </summary>
        /// <param name="priority">>0 is always emitted; 0 lapses at capacity, for background sparkle.</param>
        public void Burst(Vector3 position, Quaternion rotation, int count, int priority = 1)
        {
            // A count of 0 or less returns before Admit, so it never makes the holder.
            if (count <= 0 || !Admit(priority))
            {
                return;
            }
            
            // The system stays where the last burst left it.
            _system.transform.SetPositionAndRotation(position, rotation);
            _system.Emit(count);
        }
        
        /// <summary>Puts a material made from a texture and blend on this system.</summary>
        public bool Look(Texture texture, FxBlend blend)
        {
            // A null material also clears _look, and the renderer keeps whatever it had. A
            // non-null look is applied again by Bind when the holder is made later.
            _look = Shaders.Make(texture, blend, $"{_pool.Name}/{Child}");
            if (_look == null)
            {
                return false;
            }
            
            if (_renderer != null && !_renderer.WasCollected)
            {
                _renderer.sharedMaterial = _look;
            }

            return true;
        }
        
        /// <summary>True while the system is still here and active to fire on.</summary>
        private bool Usable()
        {
            ParticleSystem system = _system;
            // An inactive system counts as unusable, the same as a destroyed one.
            return !NativeObjects.Gone(system) && system.gameObject != null && system.gameObject.activeInHierarchy;
        }
        
        /// <summary>Whether an emission goes ahead, asking the pool to make itself once when it is missing.</summary>
        private bool Admit(int priority)
        {
            // A missing or inactive system asks the pool to make its holder once, then checks
            // again. If it is still unusable, the emission is logged and skipped.
            if (!Usable())
            {
                if (!_pool.Ensure() || !Usable())
                {
                    Log.For(_pool.ModId).ErrorOnce("visual-particle-system-destroyed-missing-or-inactive",
                                                   $"ForgeVisual particle system {_pool.Name}/{Child} is destroyed, missing or inactive; its effects are skipped (rebuild the pack's bundle if the prefab is not active).");
                    return false;
                }
            }
            
            int live = _system.particleCount;
            // With capacity 50 and 50 live, priority 0 is skipped and priority 1 still emits.
            // Capacity 0 always emits.
            return _capacity <= 0 || live < _capacity || priority > 0;
        }
        
        /// <summary>Reads the system out of the holder, puts its look on and plays it.</summary>
        internal void Bind(Transform holder)
        {
            Transform found = holder.Find(Child);
            // A missing child leaves _system null, so the channel stays unusable and Admit skips
            // its emissions.
            _system = found != null ? found.GetComponent<ParticleSystem>() : null;
            _renderer = found != null ? found.GetComponent<ParticleSystemRenderer>() : null;
            if (_system == null)
            {
                return;
            }
            
            if (_look != null && _renderer != null)
            {
                _renderer.sharedMaterial = _look;
            }
            
            // The system is played on bind, so later emissions go to a playing system.
            _system.Play();
        }
        
        internal void Clear()
        {
            if (Usable())
            {
                _system.Clear(true);
            }
        }
    }
}
