// Stand-in for the Unity engine's physics geometry: the world-space shapes colliders are tested as.
using System;

namespace UnityEngine
{
    /// <summary>
    /// A convex world-space shape. A box is an oriented box (Center, Rotation, Half); a sphere or
    /// capsule is a segment A..B swollen by Radius (a sphere has A == B).
    /// </summary>
    internal struct PhysicsShape
    {
        public bool IsBox;
        public Vector3 Center;
        public Quaternion Rotation;
        public Vector3 Half;
        public Vector3 A, B;
        public float Radius;

        public static PhysicsShape Box(Vector3 center, Quaternion rotation, Vector3 half) => new PhysicsShape
        {
            IsBox = true, Center = center, Rotation = rotation,
            Half = new Vector3(Math.Abs(half.x), Math.Abs(half.y), Math.Abs(half.z))
        };

        public static PhysicsShape Capsule(Vector3 a, Vector3 b, float radius) => new PhysicsShape
        {
            A = a, B = b, Center = (a + b) * 0.5f, Rotation = Quaternion.identity, Radius = Math.Max(0f, radius)
        };

        public static PhysicsShape Sphere(Vector3 center, float radius) => Capsule(center, center, radius);

        Vector3 ToLocal(Vector3 p) => Quaternion.Inverse(Rotation) * (p - Center);
        Vector3 ToWorld(Vector3 q) => Center + Rotation * q;

        public Bounds Bounds
        {
            get
            {
                if (!IsBox)
                {
                    var r = new Vector3(Radius, Radius, Radius);
                    var b = new Bounds();
                    b.SetMinMax(Vector3.Min(A, B) - r, Vector3.Max(A, B) + r);
                    return b;
                }
                Vector3 ax = Rotation * Vector3.right, ay = Rotation * Vector3.up, az = Rotation * Vector3.forward;
                var ext = new Vector3(
                    Math.Abs(ax.x) * Half.x + Math.Abs(ay.x) * Half.y + Math.Abs(az.x) * Half.z,
                    Math.Abs(ax.y) * Half.x + Math.Abs(ay.y) * Half.y + Math.Abs(az.y) * Half.z,
                    Math.Abs(ax.z) * Half.x + Math.Abs(ay.z) * Half.y + Math.Abs(az.z) * Half.z);
                return new Bounds(Center, ext * 2f);
            }
        }

        public static Vector3 ClosestOnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float len = Vector3.Dot(ab, ab);
            if (len < 1e-12f) return a;
            float t = Math.Clamp(Vector3.Dot(p - a, ab) / len, 0f, 1f);
            return a + ab * t;
        }

        /// <summary>The point of the shape nearest to p; p itself when p is inside.</summary>
        public Vector3 ClosestPoint(Vector3 p)
        {
            if (IsBox)
            {
                Vector3 q = ToLocal(p);
                q = new Vector3(Math.Clamp(q.x, -Half.x, Half.x), Math.Clamp(q.y, -Half.y, Half.y), Math.Clamp(q.z, -Half.z, Half.z));
                return ToWorld(q);
            }
            Vector3 core = ClosestOnSegment(A, B, p);
            Vector3 v = p - core;
            float d = v.magnitude;
            return d <= Radius ? p : core + v * (Radius / d);
        }

        public float Distance(Vector3 p) => (p - ClosestPoint(p)).magnitude;

        /// <summary>Outward surface normal for the surface nearest to p (p inside or outside).</summary>
        public Vector3 Normal(Vector3 p)
        {
            if (!IsBox)
            {
                Vector3 v = p - ClosestOnSegment(A, B, p);
                return v.sqrMagnitude > 1e-12f ? v.normalized : Fallback(B - A);
            }
            Vector3 q = ToLocal(p);
            int axis = 0; float best = float.NegativeInfinity;
            for (int i = 0; i < 3; i++)
            {
                float s = Math.Abs(q[i]) - Half[i];
                if (s > best) { best = s; axis = i; }
            }
            var n = Vector3.zero;
            n[axis] = q[axis] < 0f ? -1f : 1f;
            return Rotation * n;
        }

        /// <summary>How far inside the surface p lies (0 when outside).</summary>
        public float InsideDepth(Vector3 p)
        {
            if (!IsBox) return Math.Max(0f, Radius - (p - ClosestOnSegment(A, B, p)).magnitude);
            Vector3 q = ToLocal(p);
            float depth = float.PositiveInfinity;
            for (int i = 0; i < 3; i++) depth = Math.Min(depth, Half[i] - Math.Abs(q[i]));
            return Math.Max(0f, depth);
        }

        static Vector3 Fallback(Vector3 axis)
        {
            Vector3 side = Vector3.Cross(axis, Vector3.right);
            if (side.sqrMagnitude < 1e-8f) side = Vector3.Cross(axis, Vector3.forward);
            return side.sqrMagnitude < 1e-8f ? Vector3.up : side.normalized;
        }

        /// <summary>Parameter s in [0,1] along a..b that minimises the distance to this shape
        /// (the distance to a convex shape is convex along a line, so a ternary search finds it).</summary>
        public float NearestAlong(Vector3 a, Vector3 b)
        {
            if ((b - a).sqrMagnitude < 1e-12f) return 0f;
            float lo = 0f, hi = 1f;
            for (int i = 0; i < 60; i++)
            {
                float m1 = lo + (hi - lo) / 3f, m2 = hi - (hi - lo) / 3f;
                if (Distance(Vector3.LerpUnclamped(a, b, m1)) <= Distance(Vector3.LerpUnclamped(a, b, m2))) hi = m2; else lo = m1;
            }
            return (lo + hi) * 0.5f;
        }

        /// <summary>True when the two shapes touch or overlap.</summary>
        public static bool Overlap(in PhysicsShape x, in PhysicsShape y)
        {
            if (x.IsBox && y.IsBox) return BoxSat(x, y, out _, out _);
            PhysicsShape seg = x.IsBox ? y : x, other = x.IsBox ? x : y;
            float s = other.NearestAlong(seg.A, seg.B);
            return other.Distance(Vector3.LerpUnclamped(seg.A, seg.B, s)) <= seg.Radius + 1e-5f;
        }

        /// <summary>Direction and depth that move x out of y; false when they do not overlap.</summary>
        public static bool Penetration(in PhysicsShape x, in PhysicsShape y, out Vector3 direction, out float distance)
        {
            if (x.IsBox && y.IsBox)
            {
                bool hit = BoxSat(x, y, out direction, out distance);
                if (!hit) { direction = Vector3.zero; distance = 0f; }
                return hit && distance > 0f;
            }
            if (x.IsBox)
            {
                bool hit = Penetration(y, x, out direction, out distance);
                direction = -direction;
                return hit;
            }
            float s = y.NearestAlong(x.A, x.B);
            Vector3 p = Vector3.LerpUnclamped(x.A, x.B, s);
            Vector3 q = y.ClosestPoint(p);
            Vector3 v = p - q;
            float gap = v.magnitude;
            if (gap > 1e-6f)
            {
                distance = x.Radius - gap;
                direction = v / gap;
            }
            else
            {
                direction = y.Normal(p);
                distance = x.Radius + y.InsideDepth(p);
            }
            if (distance > 0f) return true;
            direction = Vector3.zero; distance = 0f;
            return false;
        }

        /// <summary>Separating-axis test of two oriented boxes; on overlap gives the axis of least
        /// overlap, pointing from b towards a, and the overlap depth.</summary>
        static bool BoxSat(in PhysicsShape a, in PhysicsShape b, out Vector3 direction, out float depth)
        {
            Span<Vector3> axesA = stackalloc Vector3[3] { a.Rotation * Vector3.right, a.Rotation * Vector3.up, a.Rotation * Vector3.forward };
            Span<Vector3> axesB = stackalloc Vector3[3] { b.Rotation * Vector3.right, b.Rotation * Vector3.up, b.Rotation * Vector3.forward };
            Vector3 between = a.Center - b.Center;
            direction = Vector3.zero; depth = float.PositiveInfinity;
            for (int i = 0; i < 15; i++)
            {
                Vector3 axis = i < 3 ? axesA[i] : i < 6 ? axesB[i - 3] : Vector3.Cross(axesA[(i - 6) / 3], axesB[(i - 6) % 3]);
                if (axis.sqrMagnitude < 1e-8f) continue;
                axis = axis.normalized;
                float ra = 0f, rb = 0f;
                for (int k = 0; k < 3; k++)
                {
                    ra += a.Half[k] * Math.Abs(Vector3.Dot(axesA[k], axis));
                    rb += b.Half[k] * Math.Abs(Vector3.Dot(axesB[k], axis));
                }
                float along = Vector3.Dot(between, axis);
                float overlap = ra + rb - Math.Abs(along);
                if (overlap < -1e-5f) { direction = Vector3.zero; depth = 0f; return false; }
                if (overlap < depth) { depth = overlap; direction = along < 0f ? -axis : axis; }
            }
            return true;
        }

        /// <summary>
        /// Sweeps a sphere of the given radius from origin along the unit direction. Gives the
        /// distance of first contact within maxDistance; startsInside when it already touches.
        /// </summary>
        public bool Sweep(Vector3 origin, Vector3 direction, float radius, float maxDistance, out float distance, out bool startsInside)
        {
            distance = 0f;
            startsInside = Distance(origin) <= radius + 1e-5f;
            if (startsInside) return true;
            if (IsBox && radius <= 0f) return RayBox(origin, direction, maxDistance, out distance);
            if (!IsBox && (B - A).sqrMagnitude < 1e-12f) return RaySphere(A, Radius + radius, origin, direction, maxDistance, out distance);
            // Sphere tracing inside the slab interval of the swollen bounds.
            Bounds bounds = Bounds;
            bounds.Expand(radius * 2f + 1e-3f);
            if (!RayAabb(bounds, origin, direction, out float enter, out float exit)) return false;
            float t = Math.Max(0f, enter), end = Math.Min(maxDistance, exit);
            // The march gives up after 256 steps. A sweep that runs close along a surface without
            // touching it can then report no hit where Unity's directly computed sweep would find
            // one.
            for (int i = 0; i < 256 && t <= end; i++)
            {
                float d = Distance(origin + direction * t) - radius;
                if (d <= 1e-4f) { distance = t; return true; }
                t += d;
            }
            return false;
        }

        bool RayBox(Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            Vector3 o = ToLocal(origin), d = Quaternion.Inverse(Rotation) * direction;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-9f)
                {
                    if (o[i] < -Half[i] || o[i] > Half[i]) { distance = 0f; return false; }
                    continue;
                }
                float t1 = (-Half[i] - o[i]) / d[i], t2 = (Half[i] - o[i]) / d[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            distance = enter;
            return enter <= exit && enter >= 0f && enter <= maxDistance;
        }

        static bool RaySphere(Vector3 center, float radius, Vector3 origin, Vector3 direction, float maxDistance, out float distance)
        {
            Vector3 m = origin - center;
            float b = Vector3.Dot(m, direction), c = Vector3.Dot(m, m) - radius * radius;
            float disc = b * b - c;
            distance = 0f;
            if (disc < 0f) return false;
            distance = -b - MathF.Sqrt(disc);
            return distance >= 0f && distance <= maxDistance;
        }

        static bool RayAabb(Bounds box, Vector3 origin, Vector3 direction, out float enter, out float exit)
        {
            Vector3 min = box.min, max = box.max;
            enter = float.NegativeInfinity; exit = float.PositiveInfinity;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(direction[i]) < 1e-9f)
                {
                    if (origin[i] < min[i] || origin[i] > max[i]) return false;
                    continue;
                }
                float t1 = (min[i] - origin[i]) / direction[i], t2 = (max[i] - origin[i]) / direction[i];
                enter = Math.Max(enter, Math.Min(t1, t2));
                exit = Math.Min(exit, Math.Max(t1, t2));
            }
            return enter <= exit && exit >= 0f;
        }
    }
}
