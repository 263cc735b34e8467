// Stand-in for the Unity engine's Bounds, Plane and GeometryUtility (not the engine):
// axis-aligned boxes, planes and frustum tests that really compute.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public struct Bounds
    {
        public Vector3 m_Center;
        public Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center => m_Center;
        public Vector3 extents => m_Extents;
        public Vector3 size => m_Extents * 2f;
        public Vector3 min => m_Center - m_Extents;
        public Vector3 max => m_Center + m_Extents;

        public void Encapsulate(Bounds b)
        {
            Vector3 lo = Vector3.Min(min, b.min), hi = Vector3.Max(max, b.max);
            m_Extents = (hi - lo) * 0.5f;
            m_Center = lo + m_Extents;
        }
    }

    public struct Plane
    {
        public Vector3 normal;
        public float distance;

        public float GetDistanceToPoint(Vector3 p) => Vector3.Dot(normal, p) + distance;
    }

    public static class GeometryUtility
    {
        // Planes of the camera's frustum (from projection * view), normals pointing inward:
        // left, right, bottom, top, near, far.
        public static void CalculateFrustumPlanes(Camera camera, Il2CppStructArray<Plane> planes)
        {
            Matrix4x4 m = camera.projectionMatrix * camera.worldToCameraMatrix;
            Vector4 r0 = m.GetRow(0), r1 = m.GetRow(1), r2 = m.GetRow(2), r3 = m.GetRow(3);
            Vector4[] p = { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            for (int i = 0; i < 6; i++)
            {
                Vector3 n = p[i];
                float len = n.magnitude;
                planes[i] = new Plane { normal = n / len, distance = p[i].w / len };
            }
        }

        public static bool TestPlanesAABB(Il2CppStructArray<Plane> planes, Bounds b)
        {
            foreach (Plane pl in planes)
            {
                Vector3 n = pl.normal;
                Vector3 e = b.m_Extents;
                float r = e.x * MathF.Abs(n.x) + e.y * MathF.Abs(n.y) + e.z * MathF.Abs(n.z);
                if (pl.GetDistanceToPoint(b.m_Center) + r < 0f)
                    return false;
            }
            return true;
        }
    }
}
