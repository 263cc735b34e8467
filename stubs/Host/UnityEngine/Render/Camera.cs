// Stand-in for the Unity engine's Camera, Light, LODGroup and Graphics (not the engine): nothing is drawn.
// A camera keeps its settings, command buffers and a count of its renders, computes its projection, and
// Render() runs the onPreRender callbacks as the engine does; Camera.main is the first live, enabled camera.
// Every Graphics draw is recorded in Graphics.Draws for a test to read.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum RenderingPath { UsePlayerSettings = -1, Forward = 1, DeferredShading = 3 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum LightType { Spot, Directional, Point }

    public sealed class Camera : Behaviour
    {
        static readonly List<Camera> Cameras = new();
        public static CameraCallback onPreRender;
        List<(CameraEvent Event, CommandBuffer Buffer)> Buffers = new();

        public Camera() => Cameras.Add(this);

        public sealed class CameraCallback : Il2CppSystem.MulticastDelegate
        {
            public static implicit operator CameraCallback(Action<Camera> action) => new() { Managed = action };

            public void Invoke(Camera camera) => ((Action<Camera>)Managed)?.Invoke(camera);
        }

        public static Camera main
        {
            get
            {
                Cameras.RemoveAll(c => c == null);
                // Only enabled cameras on active objects are considered, and tags are ignored;
                // Unity's Camera.main returns only the first enabled camera tagged "MainCamera".
                return Cameras.Find(c => c.enabled && c.gameObject.activeInHierarchy);
            }
        }

        public int renderCount { get; private set; }
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool allowHDR { get; set; } = true;
        public RenderTexture targetTexture { get; set; }
        public RenderingPath renderingPath { get; set; } = RenderingPath.Forward;
        /// <summary>
        /// UsePlayerSettings always resolves to Forward here, whereas Unity takes the rendering
        /// path from the player settings.
        /// </summary>
        public RenderingPath actualRenderingPath => renderingPath == RenderingPath.UsePlayerSettings ? RenderingPath.Forward : renderingPath;
        public DepthTextureMode depthTextureMode { get; set; }
        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelWidth / (float)pixelHeight;

        public Matrix4x4 worldToCameraMatrix =>
            Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;

        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, f = farClipPlane;
                var m = new Matrix4x4();
                if (orthographic)
                {
                    m.m00 = 1f / (orthographicSize * aspect);
                    m.m11 = 1f / orthographicSize;
                    m.m22 = -2f / (f - n);
                    m.m23 = -(f + n) / (f - n);
                    m.m33 = 1f;
                }
                else
                {
                    float t = 1f / MathF.Tan(fieldOfView * 0.5f * MathF.PI / 180f);
                    m.m00 = t / aspect;
                    m.m11 = t;
                    m.m22 = -(f + n) / (f - n);
                    m.m23 = -2f * f * n / (f - n);
                    m.m32 = -1f;
                }
                return m;
            }
        }

        protected internal override void Remap(Func<Object, Object> map)
        {
            Buffers = new(Buffers);
            Cameras.Add(this);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => Buffers.Add((evt, buffer));

        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => Buffers.FindAll(b => b.Event == evt).ConvertAll(b => b.Buffer).ToArray();

        /// <summary>
        /// Nothing is drawn and only onPreRender fires, followed by the renderCount increment;
        /// Unity's Camera.Render also renders the scene and raises the other camera callbacks.
        /// </summary>
        public void Render()
        {
            onPreRender?.Invoke(this);
            renderCount++;
        }
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
    }

    public sealed class LODGroup : Component
    {
    }

    public static class Graphics
    {
        public record struct Draw(string Kind, Mesh Mesh, Material Material, int SubMesh, Matrix4x4 Matrix, int Count, int Layer, Camera Camera, ShadowCastingMode Shadows, Texture Source, RenderTexture Target, int Pass);

        public static readonly List<Draw> Draws = new();

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera) =>
            DrawMesh(mesh, matrix, material, layer, camera, 0, null, ShadowCastingMode.On, true);

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows) =>
            Draws.Add(new Draw("DrawMesh", mesh, material, submeshIndex, matrix, 1, layer, camera, castShadows, null, null, -1));

        /// <summary>
        /// Records a single entry that holds only matrices[0] and the count, and the property block
        /// is ignored; Unity draws count instances, each with its own matrix.
        /// </summary>
        public static void DrawMeshInstanced(Mesh mesh, int submeshIndex, Material material, Il2CppStructArray<Matrix4x4> matrices, int count,
            MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows, int layer) =>
            Draws.Add(new Draw("DrawMeshInstanced", mesh, material, submeshIndex, matrices[0], count, layer, null, castShadows, null, null, -1));

        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, null, -1);

        /// <summary>
        /// Only records the call and leaves dest unchanged; Unity's Blit actually copies or renders
        /// source into dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat, int pass) =>
            Draws.Add(new Draw("Blit", null, mat, 0, Matrix4x4.identity, 1, 0, null, ShadowCastingMode.Off, source, dest, pass));
    }
}
