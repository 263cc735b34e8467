// Stand-in for the Unity engine's renderers and mesh filter (not the engine): they draw nothing; they keep
// their materials, property block, shadow and enabled state, skinned bones, line points and widths, and
// compute world bounds from their mesh, bones or points.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LineTextureMode { Stretch, Tile }

    public class Renderer : Component
    {
        Material[] _materials = [];
        MaterialPropertyBlock _block;
        bool _instanced;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Il2CppReferenceArray<Material> sharedMaterials
        {
            get => _materials;
            set
            {
                _materials = value;
                _instanced = false;
            }
        }

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => sharedMaterials = new[] { value };
        }

        // Like the engine, reading the instanced materials first copies the shared ones onto this renderer.
        public Il2CppReferenceArray<Material> materials
        {
            get
            {
                if (!_instanced)
                {
                    for (int i = 0; i < _materials.Length; i++)
                        if (_materials[i] != null) _materials[i] = new Material(_materials[i]) { name = _materials[i].name + " (Instance)" };
                    _instanced = true;
                }
                return _materials;
            }
            set => _materials = value;
        }

        public Material material
        {
            get => _materials.Length > 0 ? materials[0] : null;
            set => sharedMaterial = value;
        }

        /// <summary>
        /// A TrailRenderer, which has only this base, always reports a zero-size box at its
        /// transform's position in this stub, where the engine's bounds enclose the trail.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);

        public void SetPropertyBlock(MaterialPropertyBlock properties) =>
            _block = properties == null ? null : new MaterialPropertyBlock { Values = new(properties.Values) };

        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.Values = _block == null ? new() : new(_block.Values);

        protected internal override void Remap(System.Func<Object, Object> map)
        {
            _materials = (Material[])_materials.Clone();
            if (_block != null) SetPropertyBlock(_block);
        }

        internal static Bounds Around(Matrix4x4 m, Bounds local)
        {
            var c = m.MultiplyPoint3x4(local.center);
            var e = local.extents;
            var r = new Vector3(
                System.Math.Abs(m.m00) * e.x + System.Math.Abs(m.m01) * e.y + System.Math.Abs(m.m02) * e.z,
                System.Math.Abs(m.m10) * e.x + System.Math.Abs(m.m11) * e.y + System.Math.Abs(m.m12) * e.z,
                System.Math.Abs(m.m20) * e.x + System.Math.Abs(m.m21) * e.y + System.Math.Abs(m.m22) * e.z);
            return new Bounds(c, r * 2f);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        public override Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                return mesh == null ? base.bounds : Around(transform.localToWorldMatrix, mesh.bounds);
            }
        }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        Transform[] _bones = [];
        Bounds? _local;

        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }

        public Bounds localBounds
        {
            get => _local ?? (sharedMesh != null ? sharedMesh.bounds : default);
            set => _local = value;
        }

        public Il2CppReferenceArray<Transform> bones
        {
            get => _bones;
            set => _bones = value;
        }

        // Set local bounds sit on the root bone; otherwise the mesh's bounds are placed by the first bone's
        // skinning matrix, which is exact in the bind pose.
        public override Bounds bounds
        {
            get
            {
                if (_local is { } local) return Around((rootBone != null ? rootBone : transform).localToWorldMatrix, local);
                if (sharedMesh == null) return base.bounds;
                var binds = sharedMesh.bindposes;
                var skin = _bones.Length > 0 && _bones[0] != null && binds.Length > 0
                    ? _bones[0].localToWorldMatrix * binds[0] : transform.localToWorldMatrix;
                return Around(skin, sharedMesh.bounds);
            }
        }

        // The pose is not skinned here: the baked copy holds the shared mesh's arrays as they are.
        public void BakeMesh(Mesh mesh)
        {
            if (sharedMesh == null) return;
            mesh.vertices = sharedMesh.vertices;
            mesh.normals = sharedMesh.normals;
            mesh.uv = sharedMesh.uv;
            mesh.subMeshCount = sharedMesh.subMeshCount;
            for (int i = 0; i < sharedMesh.subMeshCount; i++) mesh.SetTriangles(sharedMesh.GetTriangles(i), i);
        }

        protected internal override void Remap(System.Func<Object, Object> map)
        {
            base.Remap(map);
            _bones = System.Array.ConvertAll(_bones, b => (Transform)map(b));
            rootBone = (Transform)map(rootBone);
        }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] _points = new Vector3[2];

        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;

        public int positionCount
        {
            get => _points.Length;
            set => System.Array.Resize(ref _points, value);
        }

        Vector3 World(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);

        public void SetPosition(int index, Vector3 position) => _points[index] = position;
        public Vector3 GetPosition(int index) => _points[index];

        /// <summary>
        /// These bounds enclose only the points themselves, with no line width added, unlike the
        /// engine's renderer bounds, which take the line's width in.
        /// </summary>
        public override Bounds bounds
        {
            get
            {
                if (_points.Length == 0) return base.bounds;
                var b = new Bounds(World(_points[0]), Vector3.zero);
                foreach (var p in _points) b.Encapsulate(new Bounds(World(p), Vector3.zero));
                return b;
            }
        }

        protected internal override void Remap(System.Func<Object, Object> map)
        {
            base.Remap(map);
            _points = (Vector3[])_points.Clone();
        }
    }

    public sealed class TrailRenderer : Renderer
    {
        public float widthMultiplier { get; set; } = 1f;

        /// <summary>
        /// This is empty because the stub keeps no trail points; the engine's Clear removes all
        /// points from the trail.
        /// </summary>
        public void Clear()
        {
        }
    }
}
