/*
 * Holds the two runtime glow objects. GlowHandle owns the material copies made by Glow and the
 * original arrays of the renderers it changed. GlowSpot is an additive quad that faces the eye and
 * either grows and fades once or stays steady. Each shown spot sits in a static live list until it
 * finishes or is hidden; TickAll advances them all with the current time and ClearAll hides them.
 * A spot's colour goes through its own property block, so the shared sprite material is not edited
 * here.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ForgeVisual
{
    public sealed class GlowHandle : IDisposable
    {
        private readonly Material[] _materials;
        private readonly (Renderer, Material[])[] _owners;

        internal GlowHandle(Material[] materials, (Renderer, Material[])[] owners)
        {
            _materials = materials;
            _owners = owners;
        }

        /// <summary>
        /// The last colour given to Set, kept even when every copy has been collected.
        /// </summary>
        public Color Colour { get; private set; }

        public int Materials => _materials.Length;

        /// <summary>
        /// Writes only _EmissiveColor, which Glow.Build required on every copy.
        /// </summary>
        public void Set(Color hdr)
        {
            Colour = hdr;
            for (int i = 0; i < _materials.Length; i++)
            {
                var material = _materials[i];
                if (material != null && !material.WasCollected) material.SetColor(Glow.EmissiveColor, hdr);
            }
        }

        public void Dispose()
        {
            // Originals go back before the copies are destroyed, so no renderer is left pointing
            // at a destroyed material.
            foreach (var (renderer, original) in _owners)
            {
                if (renderer != null && !renderer.WasCollected) renderer.sharedMaterials = original;
            }
            foreach (var material in _materials)
            {
                if (material != null && !material.WasCollected) UnityEngine.Object.Destroy(material);
            }
        }
    }

    public sealed class GlowSpot
    {
        private static readonly List<GlowSpot> Live = new();
        private static readonly int ColorId = Shader.PropertyToID("_Color");
        private readonly GameObject _object;
        private readonly MeshRenderer _renderer;
        private readonly MaterialPropertyBlock _block = new();
        /// <summary>
        /// -1 marks a spot that is not running.
        /// </summary>
        private float _start = -1;
        private Color _colour;
        private float _seconds, _size0, _size1, _alpha;
        private bool _steady;

        private GlowSpot(GameObject o, MeshRenderer r)
        {
            _object = o;
            _renderer = r;
        }

        public static GlowSpot? Create(Transform parent, Vector3 localPosition)
        {
            var material = Shaders.SpriteMaterial(SpriteSheet.SoftDot, FxBlend.Additive);
            // Without the soft-dot additive material no spot is made.
            if (material == null) return null;
            var o = new GameObject("ForgeVisual.GlowSpot");
            o.transform.SetParent(parent, false);
            o.transform.localPosition = localPosition;
            var filter = o.AddComponent<MeshFilter>();
            filter.sharedMesh = Shaders.Quad();
            var r = o.AddComponent<MeshRenderer>();
            r.sharedMaterial = material;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            // Spots stay inactive until Pulse or Show.
            o.SetActive(false);
            return new GlowSpot(o, r);
        }

        public bool Alive => _object != null && !_object.WasCollected;

        public void Pulse(Color colour, float seconds, float size0, float size1, float alpha = 0.85f)
        {
            if (!Alive) return;
            _colour = colour;
            // A floor of 0.01 seconds keeps the division in Step finite for a zero or negative
            // duration.
            _seconds = Math.Max(0.01f, seconds);
            _size0 = size0;
            _size1 = size1;
            _alpha = alpha;
            _steady = false;
            Begin();
        }

        public void Show(Color colour, float size)
        {
            if (!Alive) return;
            _colour = colour;
            _size0 = _size1 = size;
            // A steady spot takes its alpha from the colour and never fades; it lasts until Hide
            // or Destroy.
            _alpha = colour.a;
            _steady = true;
            Begin();
        }

        public void Place(Vector3 position)
        {
            // Sets a world position, replacing the local offset given to Create.
            if (Alive) _object.transform.position = position;
        }

        public bool Shown => Alive && _object.activeSelf;

        public void Hide()
        {
            _start = -1;
            if (Alive) _object.SetActive(false);
            Live.Remove(this);
        }

        public void Destroy()
        {
            Hide();
            if (Alive) UnityEngine.Object.Destroy(_object);
        }

        private void Begin()
        {
            _start = Scene.Now;
            _object.SetActive(true);
            if (!Live.Contains(this)) Live.Add(this);
            // Stepping at once applies size and colour before the first tick.
            Step(_start);
        }

        private bool Step(float now)
        {
            // A spot whose object is gone leaves the live list.
            if (!Alive) { Hide(); return false; }
            // Steady spots stay at fraction 0. Example: a 2-second pulse from size 1 to 3, one
            // second in, has fraction 0.5, ease-out curve 0.75, size 2.5 and alpha at half its
            // start.
            float fraction = _steady ? 0 : (now - _start) / _seconds;
            if (fraction >= 1)
            {
                Hide();
                return false;
            }
            float curve = 1 - (1 - fraction) * (1 - fraction);
            _object.transform.localScale = Vector3.one * (_size0 + (_size1 - _size0) * curve);
            if (Scene.HasEye)
            {
                var toEye = _object.transform.position - Scene.Eye;
                // Points the quad's forward axis along the eye-to-spot line; a spot at the eye is
                // left as it is because LookRotation needs a nonzero direction.
                if (toEye.sqrMagnitude > 0.000001f) _object.transform.rotation = Quaternion.LookRotation(toEye);
            }
            _block.SetColor(ColorId, new Color(_colour.r, _colour.g, _colour.b, _alpha * (1 - fraction)));
            _renderer.SetPropertyBlock(_block);
            return true;
        }

        internal static void TickAll(float now)
        {
            // Runs backwards because a finishing spot removes itself; the bounds check covers the
            // list shrinking during a step.
            for (int i = Live.Count - 1; i >= 0; i--)
            {
                if (i < Live.Count) Live[i].Step(now);
            }
        }

        internal static void ClearAll()
        {
            // Backwards for the same reason: each Hide removes its own entry.
            for (int i = Live.Count - 1; i >= 0; i--) Live[i].Hide();
        }
    }
}
