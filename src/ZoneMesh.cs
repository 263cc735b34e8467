using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace ForgeVisual;

/// <summary>
/// A zone's solid shape, baked once at unit size and stretched in place by Resize with the same
/// axes as the zone's outline: a box takes all three sizes, the round shapes take their diameter
/// from sizeX, and a capsule's halves move apart by what sizeY exceeds sizeX by. A disc is the
/// shape's flat footprint on the ground.
/// </summary>
internal sealed class ZoneMesh : IDisposable
{
    private const int Segments = 32;
    private const int Rows = 16;

    private readonly ZoneShape _shape;
    private readonly Vector3[] _unit;
    /// <summary>-1, 0 or 1 per vertex: which capsule half it moves with.</summary>
    private readonly float[] _spine;
    /// <summary>Kept and written in place, so a resize allocates nothing.</summary>
    private readonly Il2CppStructArray<Vector3> _vertices;

    internal Mesh Mesh { get; }

    private ZoneMesh(ZoneShape shape, Builder built)
    {
        _shape = shape;
        _unit = built.Vertices.ToArray();
        _spine = built.Spine.ToArray();
        _vertices = new Il2CppStructArray<Vector3>(_unit);
        Mesh = new Mesh { name = "ForgeVisual zone " + shape, hideFlags = HideFlags.HideAndDontSave };
        Mesh.MarkDynamic();
        // Vertices go in before the triangles that index them.
        Mesh.vertices = _vertices;
        Mesh.normals = new Il2CppStructArray<Vector3>(built.Normals.ToArray());
        Mesh.triangles = new Il2CppStructArray<int>(built.Triangles.ToArray());
        Mesh.RecalculateBounds();
    }

    internal static ZoneMesh Create(ZoneShape shape, bool disc)
    {
        var built = new Builder();
        if (shape == ZoneShape.Box)
        {
            if (disc) built.Face(Vector3.zero, Vector3.up, Vector3.forward, Vector3.right);
            else
                foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                {
                    // Two axes across the face; the builder winds each triangle outward.
                    var across = Math.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up;
                    built.Face(n * 0.5f, n, across, Vector3.Cross(n, across));
                }
        }
        else if (disc) built.Revolve([new(0f, 0f, 0f, 1f), new(0.5f, 0f, 0f, 1f)]);
        else if (shape == ZoneShape.Cylinder)
        {
            // Caps and side apart, so the rim keeps a hard edge.
            built.Revolve([new(0f, 0.5f, 0f, 1f), new(0.5f, 0.5f, 0f, 1f)]);
            built.Revolve([new(0.5f, 0.5f, 1f, 0f), new(0.5f, -0.5f, 1f, 0f)]);
            built.Revolve([new(0.5f, -0.5f, 0f, -1f), new(0f, -0.5f, 0f, -1f)]);
        }
        else
        {
            // A sphere from pole to pole; a capsule's equator is doubled, the upper ring moving
            // with the top half and the lower with the bottom.
            var profile = new List<Point>();
            for (int row = 0; row <= Rows; row++)
            {
                float angle = row * MathF.PI / Rows, r = MathF.Sin(angle), y = MathF.Cos(angle);
                float spine = shape == ZoneShape.Capsule ? (row < Rows / 2 ? 1f : -1f) : 0f;
                if (shape == ZoneShape.Capsule && row == Rows / 2) profile.Add(new(r / 2, y / 2, r, y, 1f));
                profile.Add(new(r / 2, y / 2, r, y, spine));
            }
            built.Revolve(profile);
        }
        return new ZoneMesh(shape, built);
    }

    internal void Resize(float sizeX, float sizeY, float sizeZ)
    {
        float vertical = _shape is ZoneShape.Sphere or ZoneShape.Capsule ? sizeX : sizeY;
        float forward = _shape == ZoneShape.Box ? sizeZ : sizeX;
        float spine = _shape == ZoneShape.Capsule ? Math.Max((sizeY - sizeX) / 2f, 0f) : 0f;
        for (int i = 0; i < _unit.Length; i++)
        {
            var point = _unit[i];
            _vertices[i] = new Vector3(point.x * sizeX, point.y * vertical + _spine[i] * spine, point.z * forward);
        }
        Mesh.vertices = _vertices;
        Mesh.RecalculateBounds();
    }

    public void Dispose()
    {
        if (Mesh != null) UnityEngine.Object.Destroy(Mesh);
    }

    /// <summary>A point of a profile turned about Y: radius, height, the normal's radial and
    /// vertical parts, and which capsule half it moves with.</summary>
    private readonly record struct Point(float R, float Y, float NormalR, float NormalY, float Spine = 0f);

    private sealed class Builder
    {
        internal readonly List<Vector3> Vertices = new(), Normals = new();
        internal readonly List<float> Spine = new();
        internal readonly List<int> Triangles = new();

        private int Add(Vector3 at, Vector3 normal, float spine)
        {
            Vertices.Add(at);
            Normals.Add(normal);
            Spine.Add(spine);
            return Vertices.Count - 1;
        }

        /// <summary>A unit square about a centre, facing its normal.</summary>
        internal void Face(Vector3 centre, Vector3 normal, Vector3 u, Vector3 v)
        {
            u *= 0.5f; v *= 0.5f;
            int a = Add(centre - u - v, normal, 0f), b = Add(centre + u - v, normal, 0f);
            int c = Add(centre + u + v, normal, 0f), d = Add(centre - u + v, normal, 0f);
            Quad(a, b, c, d);
        }

        /// <summary>Turns a profile about Y, one ring of vertices per point.</summary>
        internal void Revolve(IReadOnlyList<Point> profile)
        {
            int first = Vertices.Count;
            foreach (var p in profile)
                for (int s = 0; s <= Segments; s++)
                {
                    float angle = s * MathF.PI * 2 / Segments, cos = MathF.Cos(angle), sin = MathF.Sin(angle);
                    Add(new Vector3(p.R * cos, p.Y, p.R * sin), new Vector3(p.NormalR * cos, p.NormalY, p.NormalR * sin), p.Spine);
                }
            for (int i = 0; i + 1 < profile.Count; i++)
                for (int s = 0; s < Segments; s++)
                {
                    int a = first + i * (Segments + 1) + s, b = a + Segments + 1;
                    Quad(a, a + 1, b + 1, b);
                }
        }

        private void Quad(int a, int b, int c, int d)
        {
            Triangle(a, b, c);
            Triangle(a, c, d);
        }

        /// <summary>
        /// Wound so the face looks along its vertices' normals (Unity's front face is the
        /// clockwise one, whose normal is Cross(b - a, c - a)); a triangle with no area, at a pole
        /// or a disc's centre, is left out. It is judged with each capsule half moved out by 1, so
        /// the band between the doubled equator, flat at unit size, is kept.
        /// </summary>
        private void Triangle(int a, int b, int c)
        {
            Vector3 At(int i) => Vertices[i] + Vector3.up * Spine[i];
            var face = Vector3.Cross(At(b) - At(a), At(c) - At(a));
            if (face.sqrMagnitude < 1e-10f) return;
            bool outward = Vector3.Dot(face, Normals[a] + Normals[b] + Normals[c]) >= 0f;
            Triangles.Add(a);
            Triangles.Add(outward ? b : c);
            Triangles.Add(outward ? c : b);
        }
    }
}

/// <summary>The zone shader's stand-alone package, embedded in the plug-in.</summary>
internal static class ZoneShaderBytes
{
    internal const string Resource = "ForgeVisual.Vfx.forgevisual-zone-shader.bundle";

    internal static byte[] Read() => ShaderBundle.Embedded(Resource);
}
