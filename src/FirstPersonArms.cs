using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace ForgeVisual
{
    /// <summary>
    /// A copy of the player's third-person arm meshes, drawn under the first-person camera so that
    /// a body clip played on them shows in first person. The copy keeps only the arm meshes and
    /// stays hidden until a clip is played.
    /// </summary>
    public sealed class FirstPersonArms
    {
        /// <summary>The item camera field of view the arms are sized for; a wider one scales them up.</summary>
        private const float ViewDegrees = 45f;

        /// <summary>Eye to shoulders: seventeen centimetres down and five back.</summary>
        private static readonly Vector3 ShouldersFromEye = new Vector3(0f, -0.17f, -0.05f);

        private static readonly List<FirstPersonArms> Active = new List<FirstPersonArms>();

        private readonly Player.PlayerAgent _agent;
        private readonly GameObject _root;
        private readonly Camera _itemCamera;
        private readonly Vector3 _place;
        private JointTrack _track;
        private bool _showing;
        private readonly List<Renderer> _heldOff = new List<Renderer>();

        private FirstPersonArms(Player.PlayerAgent agent, GameObject root, JointPlayer player, string source, string[] meshes)
        {
            _agent = agent;
            _root = root;
            _itemCamera = agent.FPItemHolder.m_ItemLayerCamera;
            _place = root.transform.localPosition;
            Player = player;
            Source = source;
            Meshes = meshes;
        }

        /// <summary>False once the model or the agent has been lost; every use of it is then dead.</summary>
        public bool Alive => _root != null && !_root.WasCollected && _agent != null && !_agent.WasCollected;

        /// <summary>Direct control of the arms, with its own layers and fades.</summary>
        public JointPlayer Player { get; }

        /// <summary>Which model the arms were copied from.</summary>
        public string Source { get; }

        /// <summary>The names of the arm meshes shown.</summary>
        public IReadOnlyList<string> Meshes { get; }

        /// <summary>
        /// Plays a clip on the arms and shows them for as long as it plays, fitted to the item
        /// camera each frame. With hideHeld the held items are hidden while the arms show.
        /// </summary>
        public JointTrack Play(JointClip clip, in JointPlayback playback, bool hideHeld)
        {
            if (clip == null) throw new ArgumentNullException(nameof(clip));
            // A clip already playing is stopped first, so its held items come back and this copy
            // is listed in Active only once.
            Stop();
            _root.SetActive(true);
            // An unset mask drives both arms.
            var mask = playback.Mask ?? new JointMask().Add(BodyPart.LeftArm, 1f).Add(BodyPart.RightArm, 1f);
            // The playback is rebuilt only to put the filled-in mask in place; every other setting
            // passes through unchanged.
            _track = Player.Play(clip, new JointPlayback(playback.Start, playback.Loop, mask,
                playback.Weight, playback.FadeIn, playback.FadeOut));
            _showing = true;
            Active.Add(this);
            // The held items are recorded in _heldOff so that Stop can show them again.
            if (hideHeld) HeldOff.HoldAll(_agent.FPItemHolder, _heldOff, false);
            return _track;
        }

        /// <summary>Stops the clip, shows the held items again and hides the arms.</summary>
        public void Stop()
        {
            // Stop runs only while showing, so a second call, or one before any Play, leaves
            // Active and the held items alone.
            if (!_showing) return;
            _showing = false;
            Active.Remove(this);
            Player.Stop();
            HeldOff.ReleaseAll(_heldOff);
            // The root may already be gone when Stop is reached from TickAll after the model was
            // lost, so it is checked before it is hidden.
            if (_root != null && !_root.WasCollected) _root.SetActive(false);
        }

        /// <summary>
        /// Stops every arms copy whose model is gone or whose clip has ended, and fits the others
        /// to the item camera's current field of view.
        /// </summary>
        internal static void TickAll()
        {
            // The loop runs backwards because Stop removes the entry from Active during the loop.
            for (int i = Active.Count - 1; i >= 0; i--)
            {
                var arms = Active[i];
                // An ended clip counts as lost too, so the arms hide as soon as the clip stops
                // playing.
                if (arms._root == null || arms._root.WasCollected || !arms._track.Playing)
                {
                    arms.Stop();
                    continue;
                }
                arms.FitView();
            }
        }

        private void FitView()
        {
            if (_itemCamera == null || _itemCamera.WasCollected) return;
            // The ratio of half-angle tangents keeps the arms the same size on screen. At 45
            // degrees the scale is 1; at 90 degrees it is tan 45 / tan 22.5, about 2.41.
            float scale = Mathf.Tan(_itemCamera.fieldOfView * 0.5f * Mathf.Deg2Rad)
                / Mathf.Tan(ViewDegrees * 0.5f * Mathf.Deg2Rad);
            var transform = _root.transform;
            // Depth is left unscaled, so only the spread across the view grows with the field of
            // view.
            transform.localScale = new Vector3(scale, scale, 1f);
            // The resting place is scaled in the same way, so the shoulders stay at the same spot
            // on screen.
            transform.localPosition = new Vector3(_place.x * scale, _place.y * scale, _place.z);
        }

        internal static void StopAll()
        {
            // The loop runs backwards because Stop removes each entry from Active as it goes.
            for (int i = Active.Count - 1; i >= 0; i--)
                Active[i].Stop();
        }

        internal static FirstPersonArms Build(Player.PlayerAgent agent)
        {
            // A missing owner leaves the label ending in an empty name rather than throwing.
            string label = "first-person arms of player " + agent.Owner?.Lookup;
            var camera = agent.FPSCamera;
            var body = agent.FPItemHolder == null ? null : agent.FPItemHolder.FPSArms;
            if (camera == null || camera.WasCollected || body == null || body.WasCollected)
            {
                Plugin.Logger.ErrorOnce("visual-player-has-no-first-person-camera", "ForgeVisual " + label + ": the player has no first-person camera or body.");
                return null;
            }
            // The copy is drawn on the layer of the first-person arms, or of the item holder when
            // they have no renderer.
            Renderer armsRenderer = null;
            if (body.m_gfxArms != null)
                foreach (var part in body.m_gfxArms)
                    if (part != null && armsRenderer == null)
                        armsRenderer = part.GetComponentInChildren<Renderer>(true);
            // The item holder's layer is used when none of the arm parts has a renderer.
            int layer = armsRenderer != null ? armsRenderer.gameObject.layer : agent.FPItemHolder.gameObject.layer;
            var data = agent.PlayerSyncModel;
            var shown = data == null ? null : Copy(agent, agent.AnimatorBody, data.m_gfxArms, "third-person model", camera.transform, layer, label);
            // Both a missing sync model and a failed copy log the same error once and return null.
            if (shown == null) shown = Failed(label);
            return shown;
        }

        /// <summary>Whether the player's third-person model has arm meshes a copy can be built from.</summary>
        internal static bool Ready(Player.PlayerAgent agent)
        {
            var data = agent.PlayerSyncModel;
            // This uses the same path search as Copy, so a true result means Copy has at least one
            // mesh to keep.
            return data != null && ArmPaths(agent.AnimatorBody, data.m_gfxArms).Count > 0;
        }

        /// <summary>
        /// The paths, under the animator, of every skinned renderer with a mesh in the given arm
        /// parts, each once.
        /// </summary>
        private static List<string> ArmPaths(Animator source, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject> parts)
        {
            var paths = new List<string>();
            if (source == null || source.WasCollected || parts == null) return paths;
            foreach (var part in parts)
            {
                if (part == null) continue;
                foreach (var node in part.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Renderers without a mesh draw nothing.
                    if (node.sharedMesh == null) continue;
                    // A renderer outside the animator's hierarchy has no path and is skipped.
                    string path = PathUnder(source.transform, node.transform);
                    // Meshes shared by several parts are kept only once.
                    if (path != null && !paths.Contains(path)) paths.Add(path);
                }
            }
            return paths;
        }

        private static FirstPersonArms Failed(string label)
        {
            Plugin.Logger.ErrorOnce("visual-third-person-model-has-no-arm", "ForgeVisual " + label + ": the third-person model has no arm meshes under its animator; no clip shows in first person.");
            return null;
        }

        /// <summary>
        /// Copies the model under the camera, keeping only its transforms, its animator and the
        /// arm renderers. The copy is posed in its rest pose, moved so its shoulders sit below the
        /// eye, set to the given layer and left hidden.
        /// </summary>
        private static FirstPersonArms Copy(Player.PlayerAgent agent, Animator source, Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppReferenceArray<GameObject> parts, string name, Transform camera, int layer, string label)
        {
            var paths = ArmPaths(source, parts);
            if (paths.Count == 0) return null;
            // Under a disabled root, so the copy stays inactive while it is stripped.
            var root = new GameObject("ForgeVisual.FirstPersonArms");
            // The root is made inactive before Instantiate, so nothing on the copy wakes up or
            // runs while it is stripped.
            root.SetActive(false);
            var copy = UnityEngine.Object.Instantiate(source.gameObject, root.transform);
            copy.name = "ForgeVisual.FirstPersonArms." + name;
            // Everything but transforms, the animator and skinned renderers is removed.
            foreach (var component in copy.GetComponentsInChildren<Component>(true))
            {
                if (component.TryCast<Transform>() != null) continue;
                if (component.TryCast<Animator>() != null) continue;
                if (component.TryCast<SkinnedMeshRenderer>() != null) continue;
                // DestroyImmediate is used rather than Destroy, so the removed components are gone
                // before the animator is bound below.
                UnityEngine.Object.DestroyImmediate(component);
            }
            // The copy is moved out of the root before the root is destroyed, so it is not
            // destroyed along with it.
            copy.transform.SetParent(camera, false);
            copy.transform.localScale = Vector3.one;
            UnityEngine.Object.Destroy(root);
            copy.SetActive(true);
            var animator = copy.GetComponent<Animator>();
            // The animator is bound first and then disabled, so the bones move only when
            // JointPlayer sets them.
            JointPlayer player = JointPlayer.Bind(animator, _ => IkPause.None, label, out string ignore,
                RigShape.Arms);
            animator.enabled = false;
            if (player == null)
            {
                UnityEngine.Object.Destroy(copy);
                return null;
            }
            var bone = copy.transform;
            // The copy's root is zeroed against the camera, so the rest pose below is built from a
            // known frame.
            bone.localRotation = Quaternion.identity;
            bone.localPosition = Vector3.zero;
            // Every bone is set to its rest pose.
            var bind = BodyConvert.BindRest(bone, bone);
            foreach (var node in copy.GetComponentsInChildren<Transform>(true))
            {
                // Column 3 of each rest matrix holds the bone's position relative to the copy
                // root, and its rotation is applied on top of the root's.
                if (bind.TryGetValue(node.Pointer, out var rest))
                    node.SetPositionAndRotation(bone.TransformPoint(rest.GetColumn(3)), bone.rotation * rest.rotation);
            }
            // The point between the upper arms is moved to the shoulders below the eye.
            var left = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            var right = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            if (left == null || right == null)
            {
                UnityEngine.Object.Destroy(copy);
                return null;
            }
            // Only the root moves, so the whole rig shifts until the midpoint of the two upper
            // arms lands at ShouldersFromEye in camera space.
            bone.position += camera.TransformPoint(ShouldersFromEye) - (left.position + right.position) / 2f;
            // The arm renderers are switched on, together with the chain above each, and drawn
            // without shadows.
            var keep = new HashSet<nint>();
            var meshes = new List<string>();
            foreach (var path in paths)
            {
                var node = (bone.Find(path))?.GetComponent<SkinnedMeshRenderer>();
                if (node == null) continue;
                keep.Add(node.Pointer);
                meshes.Add(node.sharedMesh.name);
                // A renderer under an inactive parent would not draw, so every parent up to the
                // copy root is switched on.
                for (var chain = node.transform; chain != bone; chain = chain.parent)
                    chain.gameObject.SetActive(true);
                node.enabled = true;
                node.forceRenderingOff = false;
                // Kept on when offscreen, so the bounds of a mesh posed close to the camera cannot
                // cull it.
                node.updateWhenOffscreen = true;
                node.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                node.receiveShadows = false;
            }
            // Every other skinned renderer goes.
            foreach (var node in copy.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (!keep.Contains(node.Pointer)) UnityEngine.Object.DestroyImmediate(node);
            Models.SetLayer(bone, layer);
            global::Player.PlayerBackpackManager.SetFPSRendering(copy, true);
            FPS_Content.SetEnabledForGameObject(copy, true, 1f);
            // The place is read in the constructor at this point, after the shoulder move, so
            // FitView scales from this spot.
            var arms = new FirstPersonArms(agent, copy, player, name, meshes.ToArray());
            // Hidden until a clip is played.
            copy.SetActive(false);
            return arms;
        }

        /// <summary>The transform's path under a root, in forward slashes; null when it is not under the root.</summary>
        private static string PathUnder(Transform root, Transform bone)
        {
            var path = bone.name;
            for (var parent = bone.parent; parent != null; parent = parent.parent)
            {
                // Objects are compared by their native pointer, because interop wrappers for the
                // same object can differ.
                if (parent.Pointer == root.Pointer) return path;
                path = parent.name + "/" + path;
            }
            return null;
        }
    }
}
