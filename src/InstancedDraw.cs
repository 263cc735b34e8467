namespace ForgeVisual;

/// <summary>One draw: a mesh, the materials its submeshes read, and its local matrix. ShadowOnly, when given, is
/// indexed in step with Materials; null means none are.</summary>
public readonly record struct InstancedDraw(UnityEngine.Mesh Mesh, UnityEngine.Material[] Materials,
	UnityEngine.Matrix4x4 Local, bool[]? ShadowOnly = null);
