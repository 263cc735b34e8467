// Stand-in for the Unity engine's UnityEngine.Rendering types (not the engine): the enums as the engine
// numbers them, and a CommandBuffer that draws nothing but records each command (name and arguments) in
// its public Commands list for a test to read.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Only the enum members and CommandBuffer calls used here exist; each CommandBuffer call just
    /// appends its name and arguments, with a matrix array cloned so later edits to the caller's
    /// array leave the record unchanged.
    /// </summary>
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
    public enum CameraEvent { AfterForwardAlpha = 17 }
    public enum BuiltinRenderTextureType { CurrentActive = 1, CameraTarget = 2 }

    public struct SubMeshDescriptor
    {
        public MeshTopology topology { get; set; }
        public int indexCount { get; set; }
    }

    public struct RenderTargetIdentifier
    {
        public BuiltinRenderTextureType type;
        public Texture texture;

        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new() { type = type };
        public static implicit operator RenderTargetIdentifier(RenderTexture texture) => new() { texture = texture };
    }

    public sealed class CommandBuffer : Il2CppSystem.Object
    {
        public readonly List<(string Name, object[] Args)> Commands = new();

        public string name { get; set; }

        void Add(string name, params object[] args) => Commands.Add((name, args));

        public void Clear() => Commands.Clear();
        public void SetRenderTarget(RenderTargetIdentifier color) => Add(nameof(SetRenderTarget), color);
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) => Add(nameof(SetRenderTarget), color, depth);
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => Add(nameof(ClearRenderTarget), clearDepth, clearColor, backgroundColor);
        public void SetGlobalFloat(int id, float value) => Add(nameof(SetGlobalFloat), id, value);
        public void SetGlobalVector(int id, Vector4 value) => Add(nameof(SetGlobalVector), id, value);
        public void SetGlobalMatrixArray(int id, Matrix4x4[] values) => Add(nameof(SetGlobalMatrixArray), id, values.Clone());
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex, int shaderPass) => Add(nameof(DrawRenderer), renderer, material, submeshIndex, shaderPass);
    }
}
