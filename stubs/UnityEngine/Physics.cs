// Stand-in for the Unity engine: Physics scene queries (raycasts, sphere casts, overlap checks, penetration) over the simple colliders.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal = 0, Ignore = 1, Collide = 2 }

    public static partial class Physics
    {
        public const int IgnoreRaycastLayer = 1 << 2;
        public const int DefaultRaycastLayers = ~IgnoreRaycastLayer;
        public const int AllLayers = -1;

        /// <summary>What QueryTriggerInteraction.UseGlobal means: whether queries report triggers.</summary>
        public static bool queriesHitTriggers { get; set; } = true;

        // ---- Raycast ----
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => First(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), out hitInfo);

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction).ToArray();

        /// <summary>Fills results nearest first and returns how many were stored (at most its length).</summary>
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Store(Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction), results);

        /// <summary>Colliders the sphere already touches at the start are reported with distance 0.</summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Store(Cast(origin, direction, radius, maxDistance, layerMask, queryTriggerInteraction), results);

        public static bool CheckCapsule(Vector3 start, Vector3 end, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(PhysicsShape.Capsule(start, end, radius), layerMask, queryTriggerInteraction).Count > 0;

        public static bool CheckBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Overlapping(PhysicsShape.Box(center, orientation, halfExtents), layerMask, queryTriggerInteraction).Count > 0;

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask = AllLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Store(Overlapping(PhysicsShape.Sphere(position, radius), layerMask, queryTriggerInteraction), results);

        // ---- Pairs ----
        /// <summary>
        /// Tests the two colliders as if placed at the given poses (their own scales kept). On
        /// overlap gives the direction to move colliderA and the distance to move it to separate them.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA,
            Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero; distance = 0f;
            if (!colliderA || !colliderB) return false;
            if (!colliderA.TryGetShape(positionA, rotationA, out var a) || !colliderB.TryGetShape(positionB, rotationB, out var b)) return false;
            return PhysicsShape.Penetration(a, b, out direction, out distance);
        }

        // ---- Shared query machinery ----
        internal static bool InMask(int layer, int mask) => layer >= 0 && layer < 32 && (mask & (1 << layer)) != 0;

        static bool WantsTriggers(QueryTriggerInteraction q) =>
            q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);

        /// <summary>Every live collider: not destroyed, enabled, on an active object, with a shape.</summary>
        internal static List<(Collider collider, PhysicsShape shape)> LiveColliders()
        {
            var list = new List<(Collider, PhysicsShape)>();
            foreach (var c in PhysicsWorld.AllColliders())
                if (c && c.enabled && c.gameObject && c.gameObject.activeInHierarchy && c.TryGetShape(out var shape))
                    list.Add((c, shape));
            return list;
        }

        static IEnumerable<(Collider collider, PhysicsShape shape)> Candidates(int layerMask, QueryTriggerInteraction q)
        {
            bool triggers = WantsTriggers(q);
            foreach (var entry in LiveColliders())
                if (InMask(entry.collider.gameObject.layer, layerMask) && (triggers || !entry.collider.isTrigger))
                    yield return entry;
        }

        static List<Collider> Overlapping(PhysicsShape query, int layerMask, QueryTriggerInteraction q)
        {
            var found = new List<Collider>();
            foreach (var (collider, shape) in Candidates(layerMask, q))
                if (PhysicsShape.Overlap(query, shape)) found.Add(collider);
            return found;
        }

        /// <summary>Sweeps a sphere (radius 0: a ray) and gives every hit, nearest first. A ray
        /// ignores colliders it starts inside or only reaches at its end; a sphere reports them at distance 0.</summary>
        static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            float length = direction.magnitude;
            if (length < 1e-6f || float.IsNaN(maxDistance) || maxDistance < 0f) return hits;
            Vector3 dir = direction / length;
            foreach (var (collider, shape) in Candidates(layerMask, q))
            {
                if (!shape.Sweep(origin, dir, radius, maxDistance, out float distance, out bool inside)) continue;
                if (radius <= 0f && (inside || distance > maxDistance - 1e-4f)) continue;
                hits.Add(MakeHit(collider, shape, origin, dir, radius, inside ? 0f : distance, inside));
            }
            // Hits are sorted nearest first here, while Unity's RaycastAll and non-alloc casts
            // return hits in no guaranteed order.
            hits.Sort((x, y) => x.distance.CompareTo(y.distance));
            return hits;
        }

        internal static RaycastHit MakeHit(Collider collider, in PhysicsShape shape, Vector3 origin, Vector3 dir, float radius, float distance, bool inside)
        {
            // For a sphere that already overlaps a collider at the start, this stub gives the
            // collider's closest point to the origin as the hit point. Unity instead reports
            // Vector3.zero as the point; both use distance 0 and the reversed sweep direction as
            // the normal.
            if (inside)
                return new RaycastHit { collider = collider, distance = 0f, point = shape.ClosestPoint(origin), normal = -dir };
            Vector3 center = origin + dir * distance;
            Vector3 point = shape.ClosestPoint(center);
            Vector3 away = center - point;
            Vector3 normal = radius > 0f && away.sqrMagnitude > 1e-10f ? away.normalized : shape.Normal(center);
            return new RaycastHit { collider = collider, distance = distance, point = point, normal = normal };
        }

        static bool First(List<RaycastHit> hits, out RaycastHit hit)
        {
            hit = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }

        static int Store<T>(List<T> found, T[] results)
        {
            if (results == null) return 0;
            int n = Math.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }
    }

    /// <summary>One query hit. transform and rigidbody name the body the collider belongs to.</summary>
    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody => collider ? collider.attachedRigidbody : null;
        public Transform transform
        {
            get
            {
                Rigidbody body = rigidbody;
                if (body) return body.transform;
                return collider ? collider.transform : null;
            }
        }
    }
}
