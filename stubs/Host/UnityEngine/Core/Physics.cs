// Stand-in for the Unity engine's physics queries (not the engine): the level's only collider is a
// flat floor, the plane y = 0, which rays and line casts hit from either side.
namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide,
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            hit = default;
            direction = direction.normalized;
            if (layerMask == 0 || direction.y == 0f) return false;
            float distance = -origin.y / direction.y;
            if (distance < 0f || distance > maxDistance) return false;
            hit = new RaycastHit
            {
                point = new Vector3(origin.x + direction.x * distance, 0f, origin.z + direction.z * distance),
                normal = origin.y >= 0f ? Vector3.up : Vector3.down,
                distance = distance,
            };
            return true;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction queryTriggerInteraction) =>
            Raycast(start, end - start, out _, (end - start).magnitude, layerMask, queryTriggerInteraction);
    }
}
