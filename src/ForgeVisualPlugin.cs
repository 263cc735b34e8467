/*
 * Sets up the plugin and drives its per-frame visual work. Load binds settings through ForgeCore,
 * pushes the culling settings into FxCulling, subscribes scene clearing to level events and
 * registers two frame callbacks. VisualFrame.Update ticks gun mounts, then Scene.Tick, which
 * stamps the time, reads the eye and runs each effect system in its own try block so one failure
 * is logged and the rest still run. LateUpdate runs joint clips, pose copies, first-person arms
 * and outlines the same way. Scene caches the local camera's position, forward and view tangents
 * once per frame, and Clear stops every system when a level ends or a checkpoint reloads.
 */
using System;
using System.Linq;

using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

using Il2CppInterop.Runtime;

using UnityEngine;

using ForgeCore;

namespace ForgeVisual
{
    /// <summary>Stand-alone mod, showing it in the world.</summary>
    [BepInPlugin("EvtaNix.ForgeVisual", "Forge Visual", "1.0.0")]
    [BepInDependency("EvtaNix.ForgeCore", ">=1.0.0")]
    internal sealed class Plugin : BasePlugin
    {
        /// <summary>
        /// Matches the GUID in the BepInPlugin attribute, and is the key for settings, the log, the
        /// timing label and both frame callbacks.
        /// </summary>
        internal const string Id = "EvtaNix.ForgeVisual";
        internal const string Version = "1.0.0";

        /// <summary>
        /// Set first thing in Load, before any frame callback is registered, so the ErrorOnce calls
        /// in the ticks find it set.
        /// </summary>
        internal static ModLog Logger { get; private set; }
        
        /// <summary>Short point lights at blasts, hits and muzzles; on by default.</summary>
        internal static ConfigEntry<bool> FlashLights { get; private set; }
        
        /// <summary>1 by default here.</summary>
        internal static ConfigEntry<float> ShakeStrength { get; private set; }
        internal static ConfigEntry<bool> Outlines { get; private set; }

        /// <summary>
        /// The frame callbacks are registered last, after scene events, bundles and heavy blasts
        /// are set up. The using declaration disposes the timing at the end of the method, after
        /// Complete.
        /// </summary>
        public override void Load()
        {
            using StartupTiming timing = new StartupTiming(Id, message => Log.LogInfo(message), "load");
            Logger = ForgeCore.Log.For(Id);
            
            FlashLights = ForgeCore.Settings.Bind(
                Id,
                "Effects",
                "FlashLights",
                true,
                "Short point lights at blasts, hits and muzzles drawn through ForgeVisual, for every mod together." +
                " Lights held on burning or glowing things stay.");

            ShakeStrength = ForgeCore.Settings.Bind(Id,
                                           "Camera",
                                           "ShakeStrength",
                                           1f,
                                           "How strongly blasts, landings and hits drawn through ForgeVisual shake your view, from 0 (off) to 1 (full), for every mod together.");

            Outlines = ForgeCore.Settings.Bind(Id,
                                     "Outlines",
                                     "Enabled",
                                     true,
                                     "Draws the outlines mods put round enemies and objects (Forge Frames' cockpit and others), including those seen through walls. Turn off to hide them in every mod.");

            // Culling and distance stay locals; their values reach FxCulling only through the
            // assignments and SettingChanged handlers below, which capture them.
            ConfigEntry<bool> culling = ForgeCore.Settings.Bind(Id,
                                                                "Culling",
                                                                "Enabled",
                                                                true,
                                                                "Pauses and hides effects that are far from you or outside your view, and brings them back when you look their way. Large effects (blasts, air strikes) are drawn from any distance. Turn off to draw every effect always.");

            ConfigEntry<float> distance = ForgeCore.Settings.Bind(Id,
                                                                  "Culling",
                                                                  "Distance",
                                                                  70f,
                                                                  "Metres beyond which an effect is paused and hidden (measured to its edge), 10 to 1000. A slot that names its own distance keeps it.");

            FxCulling.Enabled = culling.Value;
            // Math.Clamp would pass NaN straight through, so a non-finite value falls back to 70
            // first. For example, 5 becomes 10, 2000 becomes 1000 and NaN becomes 70.
            FxCulling.Distance = Math.Clamp(float.IsFinite(distance.Value) ? distance.Value : 70f, 10f, 1000f);
            culling.SettingChanged += (_, _) => FxCulling.Enabled = culling.Value;
            // Applies the same guard and clamp on every live edit, so the distance stays within 10
            // to 1000 after load as well.
            distance.SettingChanged +=
                (_, _) => FxCulling.Distance = Math.Clamp(float.IsFinite(distance.Value) ? distance.Value : 70f,
                                                          10f,
                                                          1000f);

            Scene.Subscribe();
            EffectBundle.Register();
            HeavyBlast.Load();
            ForgeCore.Frame.OnUpdate(Id, VisualFrame.Update);
            ForgeCore.Frame.OnLateUpdate(Id, VisualFrame.LateUpdate);
            timing.Complete("loaded");
        }

        /// <summary>
        /// Reports that unloading is not supported; nothing hooked in Load is undone.
        /// </summary>
        public override bool Unload() => false;
    }

    internal static class VisualFrame
    {
        /// <summary>
        /// Gun mounts tick before the scene, and each has its own try, so a gun model failure still
        /// lets Scene.Tick run this frame.
        /// </summary>
        internal static void Update()
        {
            try
            {
                GunMount.TickAll();
            }
            catch (Exception error)
            {
                // The fixed key groups every repeat of this failure under one ErrorOnce entry.
                Plugin.Logger.ErrorOnce("visual-gun-model-update-failed",
                                        $"ForgeVisual gun model update failed: {error}");
            }
            try
            {
                Scene.Tick();
            }
            catch (Exception error)
            {
                Plugin.Logger.ErrorOnce("visual-frame-update-failed", $"ForgeVisual frame update failed: {error}");
            }
        }

        /// <summary>
        /// Runs after all Update work in the frame. Each of the four steps is isolated, so a throw
        /// in one leaves the later ones running.
        /// </summary>
        internal static void LateUpdate()
        {
            try
            {
                JointPlayer.TickAll();
            }
            catch (Exception error)
            {
                // StepFailed logs under the same key as Scene.Tick's step failures, with the step
                // named in the message.
                Scene.StepFailed("joint clips", error);
            }
            try
            {
                PoseCopy.TickAll();
            }
            catch (Exception error)
            {
                Scene.StepFailed("pose copies", error);
            }
            try
            {
                FirstPersonArms.TickAll();
            }
            catch (Exception error)
            {
                Scene.StepFailed("first-person arms", error);
            }
            try
            {
                OutlineDraw.Tick();
            }
            catch (Exception error)
            {
                // A failed effect never stops the rest of the frame.
                Plugin.Logger.ErrorOnce("visual-outline-update-failed", $"ForgeVisual outline update failed: {error}");
            }
        }
    }

    internal static partial class Scene
    {
        /// <summary>
        /// Now and Delta are stamped at the start of Tick from Time.time and Time.deltaTime. Both
        /// read 0 until the first Tick.
        /// </summary>
        internal static float Now { get; private set; }
        internal static float Delta { get; private set; }
        /// <summary>
        /// Each eye getter calls ReadEye, so a read before Tick in a frame still gets this frame's
        /// camera. After the first read in a frame, the getters are plain field reads.
        /// </summary>
        internal static Vector3 Eye { get { ReadEye(); return _eye; } }
        internal static Transform EyeTransform { get { ReadEye(); return _eyeTransform; } }
        internal static bool HasEye { get { ReadEye(); return _hasEye; } }

        /// <summary>
        /// -1 never equals Time.frameCount, so the first read in any frame refreshes the eye.
        /// </summary>
        private static int _eyeFrame = -1;
        
        private static Vector3 _eye;
        private static Transform _eyeTransform;
        private static bool _hasEye;

        /// <summary>
        /// The starting tangents and forward vector are used until a camera is first read. With no
        /// camera, the last values read are kept.
        /// </summary>
        private static float _tanHalfFov = 0.7f;
        internal static Vector3 EyeForward { get { ReadEye(); return _forward; } }
        private static Vector3 _forward = Vector3.forward;
        internal static float TanCone { get { ReadEye(); return _tanCone; } }
        private static float _tanCone = 2f;
        internal static float TanHalfFov { get { ReadEye(); return _tanHalfFov; } }

        /// <summary>
        /// A level end sweeps dead lit materials before clearing. A checkpoint reload only clears.
        /// </summary>
        internal static void Subscribe()
        {
            GameEvents.LevelEnded += () =>
                                     {
                                         LitMaterial.SweepDead();
                                         Clear();
                                     };
            GameEvents.CheckpointReloaded += () => Clear();
        }

        internal static int WorldMask => LayerManager.MASK_WORLD;

        /// <summary>
        /// ReadEye runs before the steps so every system sees this frame's eye. Ambient gets the
        /// frame delta; every other step gets Now.
        /// </summary>
        internal static void Tick()
        {
            Now = Time.time;
            Delta = Time.deltaTime;
            ReadEye();
            
            try
            {
                ShaderWarm.Tick();
            }
            catch (Exception error)
            {
                StepFailed("shader warm", error);
            }

            try
            {
                Ambient.Tick(Delta);
            }
            catch (Exception error)
            {
                StepFailed("ambient", error);
            }
            
            try
            {
                SpritePool.Tick(Now);
            }
            catch (Exception error)
            {
                StepFailed("sprites", error);
            }
            
            try
            {
                PointLights.Tick(Now);
            }
            catch (Exception error)
            {
                StepFailed("point lights", error);
            }
            
            try
            {
                Fx.Tick(Now);
            }
            catch (Exception error)
            {
                StepFailed("effects", error);
            }
            
            try
            {
                FxInstancePool.TickAll(Now);
            }
            catch (Exception error)
            {
                StepFailed("effect instances", error);
            }
            
            try
            {
                GroundMarker.TickAll(Now);
            }
            catch (Exception error)
            {
                StepFailed("ground markers", error);
            }
            
            try
            {
                Beams.TickAll(Now);
            }
            catch (Exception error)
            {
                StepFailed("beams", error);
            }
            
            try
            {
                Trails.Tick(Now);
            }
            catch (Exception error)
            {
                StepFailed("trails", error);
            }
            
            try
            {
                GlowSpot.TickAll(Now);
            }
            catch (Exception error)
            {
                StepFailed("glow spots", error);
            }
        }
        
        /// <summary>
        /// One ErrorOnce key covers every step; only the message tells which step failed.
        /// </summary>
        internal static void StepFailed(string step, Exception error)
        {
            Plugin.Logger.ErrorOnce("visual-frame-update-failed",
                                    $"ForgeVisual frame update ({step}) failed: {error}");
        }
        
        /// <summary>Written only when it changes, because it dirties every shader that reads it.</summary>
        private static readonly int SoftDepthId = Shader.PropertyToID("_ForgeSoftDepth");
        /// <summary>
        /// -1 matches neither 0 nor 1, so the first SoftDepth call always writes the global.
        /// </summary>
        private static float _softDepth = -1f;

        private static void SoftDepth(Camera camera)
        {
            // Soft depth is 1 when the camera renders deferred or has the depth texture flag. For
            // example, a forward camera with no depth texture gives 0.
            float want = camera.actualRenderingPath == RenderingPath.DeferredShading ||
                         (camera.depthTextureMode & DepthTextureMode.Depth) != 0
                             ? 1f
                             : 0f;
            // Skips the write when the value is unchanged, since writing it dirties every shader
            // that reads it.
            if (want == _softDepth)
            {
                return;
            }

            _softDepth = want;
            Shader.SetGlobalFloat(SoftDepthId, want);
        }

        /// <summary>
        /// Native pointer of the camera last given the soft-depth check. Clear resets it, so the
        /// first camera after a level end is checked again.
        /// </summary>
        private static nint _softCamera;

        /// <summary>
        /// Reads the eye from the local player's camera once a frame; with no player or camera
        /// HasEye is false and the last eye is kept. A new camera gets the soft-depth global set
        /// for it.
        /// </summary>
        private static void ReadEye()
        {
            if (_eyeFrame == Time.frameCount)
            {
                return;
            }

            _eyeFrame = Time.frameCount;
            var agent = Players.Local;
            // The WasCollected checks skip interop wrappers whose native object is gone, giving a
            // null view or camera instead.
            FPSCamera view = agent == null || agent.WasCollected ? null : agent.FPSCamera;
            Camera camera = view == null || view.WasCollected ? null : view.GetComponent<Camera>();
            _hasEye = camera != null && !camera.WasCollected;
            if (!_hasEye)
            {
                // Only the transform is dropped; _eye, _forward and the tangents keep their last
                // values while HasEye is false.
                _eyeTransform = null;
                return;
            }

            _eyeTransform = camera.transform;
            _eye = _eyeTransform.position;
            _forward = _eyeTransform.forward;
            _tanHalfFov = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
            // CullMath folds the vertical half-angle tangent and the camera aspect into the cone
            // tangent that TanCone exposes.
            _tanCone = CullMath.TanCone(_tanHalfFov, camera.aspect);
            // Soft depth is checked only when the camera object changes. A camera that switches
            // its rendering path in place keeps the old global.
            if (camera.Pointer != _softCamera)
            {
                _softCamera = camera.Pointer;
                SoftDepth(camera);
            }
        }

        /// <summary>
        /// Zeroes the camera pointer first so soft depth is re-set on the next eye read. It then
        /// stops the animation and arm players, and empties every pooled effect, light, shake and
        /// outline.
        /// </summary>
        internal static void Clear()
        {
            _softCamera = nint.Zero;
            FirstPersonArms.StopAll();
            JointPlayer.StopAll();
            PoseCopy.StopAll();
            HeldOff.Forget();
            SpritePool.Clear();
            PointLights.Clear();
            CameraShake.Clear();
            FxInstancePool.ClearAll();
            ParticlePool.ClearAll();
            Fx.Clear();
            GroundMarker.ClearAll();
            Beams.ClearAll();
            Trails.ClearAll();
            GlowSpot.ClearAll();
            OutlineDraw.Clear();
        }
    }

    /// <summary>
    /// One point light from a mod, at its own colour, size and brightness.
    /// </summary>
    public readonly struct PointLightSpec
    {
        public readonly Color Color;
        public readonly float Range;
        public readonly float Intensity;
        public readonly float Life;
        public readonly float Flicker;
        public readonly float Blink;
        
        /// <summary>
        /// Blink is 0, life defaults to 0 and flicker to 0.1 unless given.
        /// </summary>
        public PointLightSpec(Color color, float range, float intensity, float life = 0f, float flicker = 0.1f)
        {
            Color = color;
            Range = range;
            Intensity = intensity;
            Life = life;
            Flicker = flicker;
            Blink = 0f;
        }
        
        /// <summary>
        /// Chains to the first constructor for every other field, then overwrites Blink, the only
        /// field that constructor leaves at 0.
        /// </summary>
        public PointLightSpec(Color color,
                              float range,
                              float intensity,
                              float life,
                              float flicker,
                              float blink)
            : this(color, range, intensity, life, flicker) =>
            Blink = blink;
    }
}
