// Stand-in for the Unity engine's Mesh and BoneWeight (not the engine): a mesh keeps its vertex arrays,
// its triangles per submesh, bone weights and bind poses, and computes its bounds; arrays are copied in and
// out as in the engine.
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles }

    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = [], _normals = [];
        Vector2[] _uv = [], _uv2 = [];
        Color32[] _colors = [];
        BoneWeight[] _weights = [];
        Matrix4x4[] _binds = [];
        List<int[]> _subs = new() { System.Array.Empty<int>() };

        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => _vertices.Length;

        public Il2CppStructArray<Vector3> vertices { get => _vertices; set => _vertices = value; }
        public Il2CppStructArray<Vector3> normals { get => _normals; set => _normals = value; }
        public Il2CppStructArray<Vector2> uv { get => _uv; set => _uv = value; }
        public Il2CppStructArray<Vector2> uv2 { get => _uv2; set => _uv2 = value; }
        public Il2CppStructArray<Color32> colors32 { get => _colors; set => _colors = value; }
        public Il2CppStructArray<BoneWeight> boneWeights { get => _weights; set => _weights = value; }
        public Il2CppStructArray<Matrix4x4> bindposes { get => _binds; set => _binds = value; }

        public Il2CppStructArray<int> triangles
        {
            get
            {
                var all = new List<int>();
                foreach (var s in _subs) all.AddRange(s);
                return all.ToArray();
            }
            set
            {
                _subs = new() { value };
                RecalculateBounds();
            }
        }

        public int subMeshCount
        {
            get => _subs.Count;
            set
            {
                while (_subs.Count > value) _subs.RemoveAt(_subs.Count - 1);
                while (_subs.Count < value) _subs.Add(System.Array.Empty<int>());
            }
        }

        public Il2CppStructArray<int> GetTriangles(int submesh) => _subs[submesh];

        public SubMeshDescriptor GetSubMesh(int index) => new() { topology = MeshTopology.Triangles, indexCount = _subs[index].Length };

        /// <summary>
        /// Always 0 here, because SetTriangles adds baseVertex into the stored indices; Unity keeps
        /// the base vertex apart and returns it.
        /// </summary>
        public uint GetBaseVertex(int submesh) => 0;

        public void SetTriangles(Il2CppStructArray<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            int[] t = triangles;
            for (int i = 0; i < t.Length; i++) t[i] += baseVertex;
            _subs[submesh] = t;
            if (calculateBounds) RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0)
            {
                bounds = default;
                return;
            }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices)
            {
                min = Vector3.Min(min, v);
                max = Vector3.Max(max, v);
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        /// <summary>
        /// Has an empty body, so no tangents are ever computed, whereas Unity's RecalculateTangents
        /// builds them from the normals and UVs.
        /// </summary>
        public void RecalculateTangents()
        {
        }

        public void MarkDynamic()
        {
        }

        /// <summary>
        /// Only clears isReadable, and the vertex arrays stay readable here; Unity uploads the data
        /// to the GPU and, when markNoLongerReadable is true, frees the CPU copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) => isReadable = !markNoLongerReadable;

        protected internal override void Remap(System.Func<Object, Object> map) => _subs = new(_subs);
    }
}
