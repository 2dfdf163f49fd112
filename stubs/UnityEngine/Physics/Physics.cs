// Stand-in for UnityEngine.Physics: ray, line, sphere-sweep and overlap queries over the scene's live colliders.
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Physics
    {
        const int IgnoreRaycastLayer = 1 << 2;
        const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        const int AllLayers = ~0;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        }

        // The nearest collider the ray enters within the distance; one the ray starts inside is not hit.
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default;
            if (direction.sqrMagnitude < 1e-20f) return false;
            var unit = direction.normalized;
            bool found = false;
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
            {
                // Each collider is tested as the oriented box around it. Unity tests a capsule's
                // rounded shape, so a ray that grazes a capsule's corner region can hit here and
                // miss in Unity.
                if (!collider.Box().Ray(origin, unit, maxDistance, out var distance, out var normal)) continue;
                if (found && distance >= hitInfo.distance) continue;
                found = true;
                hitInfo = new RaycastHit
                {
                    point = origin + unit * distance,
                    normal = normal,
                    distance = distance,
                    collider = collider,
                };
            }
            return found;
        }

        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var line = end - start;
            return Raycast(start, line, line.magnitude, layerMask, queryTriggerInteraction);
        }

        // Every collider a sphere moved along the ray touches. One the sphere already overlaps at the
        // start is reported at distance 0 with a zero point, as Unity does.
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction,
            float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            if (direction.sqrMagnitude < 1e-20f) return hits.ToArray();
            var unit = direction.normalized;
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
            {
                var box = collider.Box();
                if (box.Distance(origin) <= radius)
                {
                    hits.Add(new RaycastHit { point = Vector3.zero, normal = -unit, distance = 0f, collider = collider });
                    continue;
                }
                if (!box.Sweep(origin, unit, radius, maxDistance, out var distance)) continue;
                var centre = origin + unit * distance;
                var point = box.ClosestPoint(centre);
                var away = centre - point;
                hits.Add(new RaycastHit
                {
                    point = point,
                    normal = away.sqrMagnitude > 1e-20f ? away.normalized : -unit,
                    distance = distance,
                    collider = collider,
                });
            }
            return hits.ToArray();
        }

        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var probe = PhysicsBox.Oriented(center, halfExtents, orientation);
            var found = new List<Collider>();
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
                if (collider.Box().Overlaps(probe)) found.Add(collider);
            return found.ToArray();
        }

        // Fills results with the colliders within radius of the segment, as many as fit; returns how many.
        public static int OverlapCapsuleNonAlloc(Vector3 point0, Vector3 point1, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            int count = 0;
            var segment = point1 - point0;
            float length = segment.magnitude;
            var unit = length > 1e-10f ? segment / length : Vector3.up;
            foreach (var collider in Candidates(layerMask, queryTriggerInteraction))
            {
                if (count >= results.Length) break;
                var box = collider.Box();
                float at = box.Lowest(point0, unit, 0f, length);
                if (box.Distance(point0 + unit * at) <= radius) results[count++] = collider;
            }
            return count;
        }

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            // UseGlobal follows Unity's default setting, which hits triggers.
            bool hitTriggers = triggers != QueryTriggerInteraction.Ignore;
            foreach (var collider in Object.LiveOf<Collider>())
            {
                if (!collider.Live) continue;
                if ((layerMask & (1 << collider.gameObject.layer)) == 0) continue;
                if (collider.isTrigger && !hitTriggers) continue;
                yield return collider;
            }
        }
    }
}
