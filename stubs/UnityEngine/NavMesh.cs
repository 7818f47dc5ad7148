// Stand-in for the Unity engine: UnityEngine.AI.NavMesh over the triangles the host supplies (sampling, paths, triangulation).
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshTriangulation
    {
        public Vector3[] vertices;
        public int[] indices;
    }

    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        /// <summary>How far CalculatePath looks for the navigation mesh around its two end points.</summary>
        const float PathSnap = 1f;

        static Vector3[] vertices = Array.Empty<Vector3>();
        static int[] indices = Array.Empty<int>();
        static int[] areas = Array.Empty<int>();
        /// <summary>For every triangle the neighbours that share an edge with it, and that edge.</summary>
        static List<(int triangle, Vector3 a, Vector3 b)>[] neighbours = Array.Empty<List<(int, Vector3, Vector3)>>();
        /// <summary>Triangles by the 1 x 1 ground cells (x, z) their outline box covers.</summary>
        static Dictionary<(int, int), List<int>> cells = new Dictionary<(int, int), List<int>>();

        /// <summary>Host: the walkable surface, as triangles (three indices each), all on area 0.</summary>
        public static void HostSetTriangles(Vector3[] vertices, int[] indices) => HostSetTriangles(vertices, indices, null);

        /// <summary>Host: the walkable surface with an area number (0..31) for each triangle.</summary>
        public static void HostSetTriangles(Vector3[] vertices, int[] indices, int[] areas)
        {
            vertices ??= Array.Empty<Vector3>();
            indices ??= Array.Empty<int>();
            if (indices.Length % 3 != 0) throw new ArgumentException("Indices must come in threes.", nameof(indices));
            foreach (int i in indices)
                if (i < 0 || i >= vertices.Length) throw new ArgumentOutOfRangeException(nameof(indices), "Index " + i + " is not a vertex.");
            int count = indices.Length / 3;
            if (areas != null && areas.Length != count) throw new ArgumentException("One area per triangle.", nameof(areas));
            NavMesh.vertices = (Vector3[])vertices.Clone();
            NavMesh.indices = (int[])indices.Clone();
            NavMesh.areas = areas != null ? (int[])areas.Clone() : new int[count];
            Link();
        }

        /// <summary>Host: removes the navigation mesh.</summary>
        public static void HostClear() => HostSetTriangles(null, null);

        public static NavMeshTriangulation CalculateTriangulation() => new NavMeshTriangulation
        {
            vertices = (Vector3[])vertices.Clone(),
            indices = (int[])indices.Clone(),
        };

        /// <summary>The point of the navigation mesh (on triangles whose area is in areaMask) nearest to
        /// sourcePosition, when it lies within maxDistance.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            int triangle = Nearest(sourcePosition, areaMask, null, out Vector3 point, out float distance);
            if (triangle < 0 || distance > maxDistance)
            {
                hit = new NavMeshHit { position = Vector3.positiveInfinity };
                return false;
            }
            hit = new NavMeshHit { position = point, hit = true };
            return true;
        }

        /// <summary>
        /// Finds a route over triangles joined by shared edges. Both ends must lie on the mesh (within
        /// 1 unit). When the target's triangle cannot be reached the path is partial, ending at the
        /// reachable point nearest the target. Corners run from the start to the end, turning only
        /// where the corridor of triangles makes it necessary.
        /// </summary>
        public static bool CalculatePath(Vector3 sourcePosition, Vector3 targetPosition, int areaMask, NavMeshPath path)
        {
            if (path == null) throw new ArgumentNullException(nameof(path));
            path.Set(Array.Empty<Vector3>(), NavMeshPathStatus.PathInvalid);
            int from = Nearest(sourcePosition, areaMask, null, out Vector3 start, out float startGap);
            int to = Nearest(targetPosition, areaMask, null, out Vector3 end, out float endGap);
            if (from < 0 || to < 0 || startGap > PathSnap || endGap > PathSnap) return false;

            var cameFrom = Search(from, to, end, areaMask);
            var status = NavMeshPathStatus.PathComplete;
            if (!cameFrom.ContainsKey(to))
            {
                to = Nearest(targetPosition, areaMask, cameFrom, out end, out _);
                status = NavMeshPathStatus.PathPartial;
            }
            var corridor = new List<int>();
            for (int t = to; t != -1; t = cameFrom[t]) corridor.Add(t);
            corridor.Reverse();
            path.Set(Straighten(Funnel(corridor, start, end), areaMask), status);
            return true;
        }

        // ---- mesh helpers ----
        static Vector3 Corner(int triangle, int k) => vertices[indices[triangle * 3 + k]];
        static Vector3 Centroid(int triangle) => (Corner(triangle, 0) + Corner(triangle, 1) + Corner(triangle, 2)) / 3f;
        static bool InAreas(int triangle, int areaMask) => (areaMask & (1 << (areas[triangle] & 31))) != 0;

        /// <summary>Joins triangles that share an edge (vertices compared by position, to the millimetre).</summary>
        static void Link()
        {
            int count = indices.Length / 3;
            neighbours = new List<(int, Vector3, Vector3)>[count];
            cells = new Dictionary<(int, int), List<int>>();
            for (int t = 0; t < count; t++)
            {
                Vector3 lo = Vector3.Min(Corner(t, 0), Vector3.Min(Corner(t, 1), Corner(t, 2)));
                Vector3 hi = Vector3.Max(Corner(t, 0), Vector3.Max(Corner(t, 1), Corner(t, 2)));
                for (int x = (int)Math.Floor(lo.x); x <= (int)Math.Floor(hi.x); x++)
                    for (int z = (int)Math.Floor(lo.z); z <= (int)Math.Floor(hi.z); z++)
                    {
                        if (!cells.TryGetValue((x, z), out var list)) cells[(x, z)] = list = new List<int>();
                        list.Add(t);
                    }
            }
            var byEdge = new Dictionary<((long, long, long), (long, long, long)), List<int>>();
            for (int t = 0; t < count; t++)
            {
                neighbours[t] = new List<(int, Vector3, Vector3)>();
                for (int k = 0; k < 3; k++)
                {
                    var p = Key(Corner(t, k));
                    var q = Key(Corner(t, (k + 1) % 3));
                    if (p.CompareTo(q) == 0) continue;
                    var edge = p.CompareTo(q) < 0 ? (p, q) : (q, p);
                    if (!byEdge.TryGetValue(edge, out var list)) byEdge[edge] = list = new List<int>();
                    foreach (int other in list)
                    {
                        neighbours[t].Add((other, Corner(t, k), Corner(t, (k + 1) % 3)));
                        neighbours[other].Add((t, Corner(t, k), Corner(t, (k + 1) % 3)));
                    }
                    list.Add(t);
                }
            }
        }

        static (long, long, long) Key(Vector3 v) =>
            ((long)Math.Round(v.x * 1000.0), (long)Math.Round(v.y * 1000.0), (long)Math.Round(v.z * 1000.0));

        /// <summary>Nearest triangle (optionally only among those in allowed) and the nearest point on it.</summary>
        static int Nearest(Vector3 p, int areaMask, Dictionary<int, int> allowed, out Vector3 point, out float distance)
        {
            int best = -1;
            point = Vector3.positiveInfinity;
            distance = float.PositiveInfinity;
            for (int t = 0; t < indices.Length / 3; t++)
            {
                if (!InAreas(t, areaMask) || (allowed != null && !allowed.ContainsKey(t))) continue;
                Vector3 q = ClosestOnTriangle(p, Corner(t, 0), Corner(t, 1), Corner(t, 2));
                float d = (q - p).magnitude;
                if (d < distance) { best = t; distance = d; point = q; }
            }
            return best;
        }

        static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / ((d4 - d3) + (d5 - d6)));
            float denom = va + vb + vc;
            if (Math.Abs(denom) < 1e-20f) return a;
            return a + ab * (vb / denom) + ac * (vc / denom);
        }

        /// <summary>A* over triangles (cost: distance between centroids). Gives each reached triangle's
        /// predecessor (-1 for the start); when the goal is unreachable, its whole connected part.</summary>
        static Dictionary<int, int> Search(int from, int to, Vector3 goal, int areaMask)
        {
            var cameFrom = new Dictionary<int, int> { [from] = -1 };
            var cost = new Dictionary<int, float> { [from] = 0f };
            var closed = new HashSet<int>();
            var open = new PriorityQueue<int, float>();
            open.Enqueue(from, (Centroid(from) - goal).magnitude);
            while (open.TryDequeue(out int t, out _))
            {
                if (!closed.Add(t)) continue;
                if (t == to) break;
                foreach (var (next, _, _) in neighbours[t])
                {
                    if (closed.Contains(next) || !InAreas(next, areaMask)) continue;
                    float g = cost[t] + (Centroid(next) - Centroid(t)).magnitude;
                    if (cost.TryGetValue(next, out float known) && known <= g) continue;
                    cost[next] = g;
                    cameFrom[next] = t;
                    open.Enqueue(next, g + (Centroid(next) - goal).magnitude);
                }
            }
            return cameFrom;
        }

        /// <summary>String-pulls a straight path through the corridor's shared edges (in the ground plane x/z).</summary>
        static Vector3[] Funnel(List<int> corridor, Vector3 start, Vector3 end)
        {
            var lefts = new List<Vector3> { start };
            var rights = new List<Vector3> { start };
            for (int i = 0; i + 1 < corridor.Count; i++)
            {
                var (_, a, b) = neighbours[corridor[i]].Find(n => n.triangle == corridor[i + 1]);
                Vector3 centre = Centroid(corridor[i]), ahead = (a + b) * 0.5f - centre;
                bool aLeft = Side(ahead, a - centre) > 0f;
                lefts.Add(aLeft ? a : b);
                rights.Add(aLeft ? b : a);
            }
            lefts.Add(end);
            rights.Add(end);

            var corners = new List<Vector3> { start };
            Vector3 apex = start, left = start, right = start;
            int apexAt = 0, leftAt = 0, rightAt = 0;
            for (int i = 1; i < lefts.Count; i++)
            {
                Vector3 l = lefts[i], r = rights[i];
                if (Side(right - apex, r - apex) >= 0f)
                {
                    if (Same(apex, right) || Side(left - apex, r - apex) < 0f) { right = r; rightAt = i; }
                    else
                    {
                        if (!Same(corners[^1], left)) corners.Add(left); apex = left; apexAt = leftAt;
                        right = left = apex; rightAt = leftAt = apexAt; i = apexAt;
                        continue;
                    }
                }
                if (Side(left - apex, l - apex) <= 0f)
                {
                    if (Same(apex, left) || Side(right - apex, l - apex) > 0f) { left = l; leftAt = i; }
                    else
                    {
                        if (!Same(corners[^1], right)) corners.Add(right); apex = right; apexAt = rightAt;
                        right = left = apex; rightAt = leftAt = apexAt; i = apexAt;
                        continue;
                    }
                }
            }
            if (!Same(corners[^1], end) || corners.Count == 1) corners.Add(end);
            return corners.ToArray();
        }

        /// <summary>Drops corners that a straight walk can skip: from each kept corner, goes on to the
        /// farthest later corner whose straight segment stays on the mesh.</summary>
        static Vector3[] Straighten(Vector3[] corners, int areaMask)
        {
            if (corners.Length <= 2) return corners;
            var kept = new List<Vector3> { corners[0] };
            int at = 0;
            while (at < corners.Length - 1)
            {
                int next = at + 1;
                for (int j = corners.Length - 1; j > at + 1; j--)
                    if (Walkable(corners[at], corners[j], areaMask)) { next = j; break; }
                kept.Add(corners[next]);
                at = next;
            }
            return kept.ToArray();
        }

        /// <summary>True when every point along a..b (every 5 cm) lies over a triangle, within half a unit of its surface.</summary>
        static bool Walkable(Vector3 a, Vector3 b, int areaMask)
        {
            int steps = Math.Max(1, (int)Math.Ceiling((b - a).magnitude / 0.05f));
            for (int i = 0; i <= steps; i++)
                if (!OnMesh(Vector3.Lerp(a, b, i / (float)steps), areaMask)) return false;
            return true;
        }

        static bool OnMesh(Vector3 p, int areaMask)
        {
            if (!cells.TryGetValue(((int)Math.Floor(p.x), (int)Math.Floor(p.z)), out var list)) return false;
            foreach (int t in list)
            {
                if (!InAreas(t, areaMask)) continue;
                Vector3 a = Corner(t, 0), b = Corner(t, 1), c = Corner(t, 2);
                float area = Side(b - a, c - a);
                if (Math.Abs(area) < 1e-9f) continue;
                float u = Side(c - b, p - b) / area, v = Side(a - c, p - c) / area, w = 1f - u - v;
                const float slack = 1e-3f;
                if (u < -slack || v < -slack || w < -slack) continue;
                float height = u * a.y + v * b.y + w * c.y;
                if (Math.Abs(height - p.y) <= 0.5f) return true;
            }
            return false;
        }

        /// <summary>Positive when v lies to the left of u, seen from above (x right, z forward).</summary>
        static float Side(Vector3 u, Vector3 v) => u.x * v.z - u.z * v.x;

        static bool Same(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-8f;

        internal static void ResetState() => HostClear();
    }

    public enum NavMeshPathStatus { PathComplete = 0, PathPartial = 1, PathInvalid = 2 }

    public sealed class NavMeshPath
    {

        public NavMeshPathStatus status { get; private set; } = NavMeshPathStatus.PathInvalid;

        internal void Set(Vector3[] corners, NavMeshPathStatus status) { this.status = status; }
    }
}
