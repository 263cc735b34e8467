using System;
using System.Collections.Generic;

using Player;

using Il2CppInterop.Runtime;

using UnityEngine;
using UnityEngine.Rendering;

using ForgeCore;

namespace ForgeVisual
{
    /// <summary>
    /// What an own-body view does with the body, head and arm meshes.
    /// </summary>
    public sealed class OwnBodyOptions
    {
        /// <summary>
        /// Parts of mesh names, matched without case, whose renderers are left as they are.
        /// </summary>
        public IReadOnlyList<string> Skip { get; set; }
        
        /// <summary>
        /// Leaves the head meshes as the game has them.
        /// </summary>
        public bool KeepHead { get; set; }

        /// <summary>The camera the body has to show in; meshes on layers it does not draw move to the default layer.</summary>
        public Camera Camera { get; set; }

        /// <summary>Switches the head and arm parts on and gives the body its full scale.</summary>
        public bool HeadAndArms { get; set; } = true;
    }

    /// <summary>Shows the local player's own body model, with shadows, and puts everything back when disposed.</summary>
    public sealed class OwnBodyView : IDisposable
    {
        /// <summary>The body's own transform, and the scale it had when it was shrunk.</summary>
        private readonly Transform _body;

        private readonly Vector3 _bodyScale;

        /// <summary>Renderers named with this prefix are effects and are left alone.</summary>
        private const string RigEffect = "FX_";

        private bool _showing;

        /// <summary>
        /// Each renderer changed, with its shadows, layer and visibility as they were before.
        /// </summary>
        private readonly List<(Renderer Renderer, ShadowCastingMode Shadows, int Layer, bool ForceOff, bool Enabled)>
            _drawn =
            [];

        /// <summary>
        /// Head and arm parts switched on, and whether each was active before.
        /// </summary>
        private readonly List<(GameObject Part, bool WasActive)> _parts = [];

        /// <summary>The first-person item renderers held off until the view is disposed.</summary>
        private readonly List<Renderer> _first = [];

        internal OwnBodyView(PlayerAgent agent, OwnBodyOptions options)
        {
            // A camera whose native object is gone counts as none.
            Camera camera = options.Camera != null && !options.Camera.WasCollected ? options.Camera : null;
            // -1 has every bit set, so with no camera no mesh changes layer.
            int drawn = camera != null ? camera.cullingMask : -1 /* ~0 */;
            
            PlayerSyncModelData sync = agent.PlayerSyncModel;
            if (sync != null)
            {
                // Head renderers are matched by native pointer, so the same renderer is recognised
                // across the two GetComponentsInChildren calls.
                HashSet<nint> heads = [];
                if (sync.m_gfxHead is not null)
                {
                    foreach (GameObject head in sync.m_gfxHead)
                    {
                        if (head == null)
                        {
                            continue;
                        }

                        // With KeepHead, the head's renderers are left untouched and the head part
                        // is not switched on.
                        if (options.KeepHead)
                        {
                            foreach (Renderer renderer in head.GetComponentsInChildren<Renderer>(true))
                            {
                                heads.Add(renderer.Pointer);
                            }

                            continue;
                        }

                        if (options.HeadAndArms)
                        {
                            Part(head);
                        }
                    }
                }

                if (options.HeadAndArms && sync.m_gfxArms is not null)
                {
                    foreach (GameObject arm in sync.m_gfxArms)
                    {
                        if (arm != null)
                        {
                            Part(arm);
                        }
                    }
                }

                foreach (Renderer mesh in sync.GetComponentsInChildren<Renderer>(true))
                {
                    if (heads.Contains(mesh.Pointer)
                     || Skipped(mesh.name, options.Skip)
                     || mesh.name.StartsWith(RigEffect, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    // The old state is saved before any change, so Dispose can put it back.
                    _drawn.Add((mesh, mesh.shadowCastingMode, mesh.gameObject.layer, mesh.forceRenderingOff,
                                mesh.enabled));
                    mesh.shadowCastingMode = ShadowCastingMode.On;
                    mesh.forceRenderingOff = false;
                    mesh.enabled = true;
                    // A mesh on layer 5 moves to layer 0 when bit 1 << 5 is clear in the camera's
                    // culling mask.
                    if ((drawn & 1 << mesh.gameObject.layer) == 0)
                    {
                        // A layer the camera does not draw moves to the default one.
                        mesh.gameObject.layer = 0;
                    }
                }
            }

            // Held-off renderers collect in _first and are released only in Dispose.
            HeldOff.HoldAll(agent.FPItemHolder, _first, false);

            // Without HeadAndArms, _body stays null and Dispose leaves the scale alone.
            if (options.HeadAndArms && agent.AnimatorBody != null)
            {
                _body = agent.AnimatorBody.transform;
                _bodyScale = _body.localScale;
                _body.localScale = Vector3.one;
            }

            _showing = true;
        }

        private void Part(GameObject part)
        {
            // activeSelf is read before SetActive, so Dispose restores the part's own flag.
            _parts.Add((part, part.activeSelf));
            part.SetActive(true);
        }

        private static bool Skipped(string name, IReadOnlyList<string> skip)
        {
            if (skip == null)
            {
                return false;
            }

            foreach (string one in skip)
            {
                if (name.IndexOf(one, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
        
        /// <summary>Puts back everything the view changed; a second call does nothing.</summary>
        public void Dispose()
        {
            if (!_showing)
            {
                return;
            }

            _showing = false;
            if (_body != null && !_body.WasCollected)
            {
                _body.localScale = _bodyScale;
            }

            // Each one goes back exactly as it was found.
            foreach ((Renderer mesh, ShadowCastingMode mode, int layer, bool off, bool on) in _drawn)
            {
                // Renderers destroyed since the view began are skipped.
                if (mesh == null || mesh.WasCollected)
                {
                    continue;
                }

                mesh.shadowCastingMode = mode;
                mesh.gameObject.layer = layer;
                mesh.forceRenderingOff = off;
                mesh.enabled = on;
            }

            foreach ((GameObject part, bool active) in _parts)
            {
                if (part != null && !part.WasCollected)
                {
                    part.SetActive(active);
                }
            }

            HeldOff.ReleaseAll(_first);
        }
    }
}
