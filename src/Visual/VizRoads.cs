using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Yesla.Driving;

namespace Yesla.Visual
{
    /// <summary>
    /// The road builder for the bird's-eye view. The road is drawn as meshes built along the
    /// centreline of every road link the game already has. Two-way roads get a solid centre line,
    /// one-way roads a dashed line, and every lined road a kerb line. Junctions get a flat pad
    /// under them, with a stop bar where a lane runs into one.
    /// </summary>
    internal static class VizRoads
    {
        private const float LaneWidth = 3.4f;
        private const float EdgeOffset = 1.5f;

        private const float LineWidth = 0.14f;
        private const float EdgeWidth = 0.30f;
        private const float CentreWidth = 0.16f;

        // Opposing carriageways run 1.5-5 m apart.
        private const float OppositeMin = 1.5f, OppositeMax = 5f;
        private const float JointOverlap = 1.2f;   // road ribbons meeting at a junction node
        private const float MinLinedLength = 8f;   // shorter links are turning stubs - do not line them
        private const float Dash = 3f;
        private const float Gap = 6f;
        private const float JunctionLink = 3.5f;

        // Links shorter than this with a junction at both ends join those junctions into one pad.
        private const float JunctionSpan = 16f;
        private const float JunctionPad = 2f;      // metres the pad rim runs past each junction node

        // Stop-bar paint.
        private const float StopWidth = 0.45f;     // along the flow
        private const float StopBack = 0.80f;      // how far before the end node the bar's middle sits

        private const int PadSides = 8;

        // Crossing paint.
        private const float ZebraBar = 0.5f;
        private const float ZebraGap = 0.5f;

        // Built on the main thread. Returns the number of links drawn.
        internal static int Build(Vector3 centre, float radius,
                                  Mesh road, Mesh lines, Mesh edges, Mesh centreLines)
        {
            var roadV = new List<Vector3>(); var roadT = new List<int>();
            var lineV = new List<Vector3>(); var lineT = new List<int>();
            var edgeV = new List<Vector3>(); var edgeT = new List<int>();
            var centreV = new List<Vector3>(); var centreT = new List<int>();

            var links = Il2CppPathfinding.NodeLink.validNodeLinks;
            if (links is null)
            {
                Core.Log.Warning("[Viz] the game has no road links yet - the road stays empty.");
                return 0;
            }

            // A link is kept when any part of it comes within radius of centre on the ground, not
            // only when its ends do.
            float reachSq = radius * radius;
            Near.Clear();
            for (int i = 0; i < links.Count; i++)
            {
                var l = links[i];
                if (l == null || l.Start == null || l.End == null) continue;
                Vector3 a = l.Start.position, b = l.End.position;
                if (DistSqToSegment(centre, a, b) > reachSq) continue;
                Vector3 d = b - a; d.y = 0f;
                // Also guards the division by len on the next line.
                float len = d.magnitude; if (len < 0.1f) continue;
                Near.Add(new Lane { A = a, B = b, Dir = d / len, Length = len });
            }

            // The order matters. PatchJunctions needs the junction points, and the loop below
            // needs StopKeys and Patches from this build. Without that, stop bars and clipping
            // would use the previous build's pads.
            FindJunctions();
            Junctions = PatchJunctions(roadV, roadT);

            int drawn = 0;
            for (int i = 0; i < Near.Count; i++)
            {
                Lane l = Near[i];
                Vector3 a = l.A, b = l.B, dir = l.Dir;
                Vector3 right = Vector3.Cross(Vector3.up, dir);

                // The ribbon, run a fraction past each end so adjoining links meet without a seam.
                Quad(roadV, roadT, a - dir * JointOverlap, b + dir * JointOverlap, right, 0, LaneWidth, 0f);

                // A turning stub is not a road in its own right - do not line it.
                if (l.Length < MinLinedLength) continue;

                // The stop bar where this lane runs into a junction pad.
                if (StopKeys.Contains(Key(b)))
                {
                    // The bar spans 3.06 m, centred on the lane. Its middle sits 0.8 m before b,
                    // so it covers 0.575 to 1.025 m before the end node.
                    const float halfAcross = 1.53f;
                    Quad(lineV, lineT, b - dir * (StopBack + StopWidth / 2),
                         b - dir * (StopBack - StopWidth / 2), right, 0, halfAcross * 2f, 0.02f);
                }

                // The kerb sits 1.5 m right of the centreline and is 0.30 m wide, covering 1.35 to
                // 1.65 m. That keeps it just inside the 1.7 m half-width of the ribbon. The centre
                // and dashed lines sit the same distance to the left.
                Clipped(edgeV, edgeT, a, b, right, EdgeOffset, EdgeWidth, 0.02f);
                if (HasOpposite(i))
                {
                    // A two-way road: one continuous centre line between the two carriageways.
                    Clipped(centreV, centreT, a, b, right, -EdgeOffset, CentreWidth, 0.02f);
                    // Counts only the links that got a centre line. The method still returns every
                    // link within reach.
                    drawn++;
                }
                else
                {
                    // Dashes repeat every 9 m. On a 20 m link they cover 0.5-3.5, 9.5-12.5 and
                    // 18.5-20; the last one is cut off at the link's end.
                    for (float d = 0.5f; d < l.Length; d += Dash + Gap)   // half a metre clear of the start node
                    {
                        float end = Mathf.Min(d + Dash, l.Length);
                        Clipped(lineV, lineT, a + dir * d, a + dir * end, right, -EdgeOffset, LineWidth, 0.02f);
                    }
                }

            }

            Fill(road, roadV, roadT);
            Fill(lines, lineV, lineT);
            Fill(edges, edgeV, edgeT);
            Fill(centreLines, centreV, centreT);
            // Only Build sets these, so they hold the last build's figures until the next build.
            TwoWay = drawn;

            return Near.Count;
        }

        // Built on the main thread. Returns the number of crossings painted.
        internal static int Crosswalks(Vector3 centre, float radius, Mesh into)
        {
            var v = new List<Vector3>(); var t = new List<int>();
            int painted = 0;

            foreach (var w in Driving.Crosswalks.All)
            {
                Vector3 d = w.Centre - centre; d.y = 0f;
                // A crossing is kept while any of its width may reach the circle, so the test adds
                // HalfAcross to radius.
                if (d.magnitude > radius + w.HalfAcross) continue;
                painted++;

                // A row of bars across the road, centred on the crossing.
                int rows = Mathf.Max(1, Mathf.FloorToInt((w.HalfAcross * 2 + ZebraGap) / (ZebraBar + ZebraGap)));
                float first = -(rows * (ZebraBar + ZebraGap) - ZebraGap) / 2 + ZebraBar / 2;
                for (int i = 0; i < rows; i++)
                    Quad(v, t, w.Centre + w.Across * (first + i * (ZebraBar + ZebraGap)) - w.Along * w.HalfAlong,
                         w.Centre + w.Across * (first + i * (ZebraBar + ZebraGap)) + w.Along * w.HalfAlong,
                         Vector3.Cross(Vector3.up, w.Along), 0, ZebraBar, 0.03f);
            }

            Fill(into, v, t);
            return painted;
        }

        // Number of links drawn with a centre line in the last build.
        internal static int TwoWay { get; private set; }

        // Number of junctions that got a hull pad - the observer reports it.
        internal static int Junctions { get; private set; }

        /// <summary>One road link, with its direction and length on the ground.</summary>
        private struct Lane
        {
            internal Vector3 A, B;
            internal Vector3 Dir;
            internal float Length;
        }

        // The links within reach, filled by Build.
        private static readonly List<Lane> Near = new List<Lane>();

        // ---------------- junction detection ----------------

        private static readonly Dictionary<long, int> Degree = new Dictionary<long, int>();
        private static readonly List<Vector3> JunctionPoints = new List<Vector3>();
        private static readonly HashSet<long> JunctionKeys = new HashSet<long>();

        private static readonly HashSet<long> StopKeys = new HashSet<long>();

        // One convex hull per junction cluster, built in PatchJunctions.
        private static readonly List<List<Vector2>> Patches = new List<List<Vector2>>();

        // Scratch list of the stretches of a line that pads cover, used by Clipped.
        private static readonly List<Vector2> Cuts = new List<Vector2>();

        // A node's position rounded to a quarter metre in x/z.
        private static long Key(Vector3 p) => ((long)Mathf.RoundToInt(p.x * 4f) << 32) ^ (uint)Mathf.RoundToInt(p.z * 4f);

        /// <summary>
        /// A node is a junction when three or more links meet there, or when it ends a turning stub.
        /// </summary>
        private static void FindJunctions()
        {
            Degree.Clear();
            JunctionPoints.Clear();
            JunctionKeys.Clear();
            for (int i = 0; i < Near.Count; i++)
            {
                long ka = Key(Near[i].A), kb = Key(Near[i].B);
                // Degree counts only links within reach. A junction near the edge of the radius
                // can count fewer than three links and get no pad.
                Degree[ka] = Degree.TryGetValue(ka, out int da) ? da + 1 : 1;
                Degree[kb] = Degree.TryGetValue(kb, out int db) ? db + 1 : 1;
            }
            for (int i = 0; i < Near.Count; i++)
            {
                Lane l = Near[i];
                // Both ends of a turning stub count as junctions whatever their degree.
                bool stub = l.Length < MinLinedLength;
                AddJunctionPoint(l.A, stub || Degree[Key(l.A)] >= 3);
                AddJunctionPoint(l.B, stub || Degree[Key(l.B)] >= 3);
            }
        }

        private static void AddJunctionPoint(Vector3 p, bool junction)
        {
            if (junction && JunctionKeys.Add(Key(p))) JunctionPoints.Add(p);
        }

        /// <summary>
        /// Groups junction nodes that lie close together, or that a short link joins, and gives every
        /// group of three or more one flat hull pad. The nodes of a padded group get stop bars.
        /// Returns the number of pads built.
        /// </summary>
        private static int PatchJunctions(List<Vector3> v, List<int> t)
        {
            StopKeys.Clear();

            Patches.Clear();
            int n = JunctionPoints.Count;
            if (n == 0) return 0;

            var group = new int[n];
            for (int i = 0; i < n; i++) { group[i] = i; }

            // Proximity: junction nodes within 3.5 m of each other belong together.
            const float JunctionJoin = 3.5f;
            float joinSq = JunctionJoin * JunctionJoin;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                {
                    Vector3 d = JunctionPoints[i] - JunctionPoints[j];
                    if (d.x * d.x + d.z * d.z > joinSq) continue;
                    Join(group, i, j);
                }

            // Links: two junctions joined by a link shorter than JunctionSpan belong together.
            var nodeGroup = new Dictionary<long, int>();
            for (int i = 0; i < n; i++) { nodeGroup[Key(JunctionPoints[i])] = i; }
            foreach (var l in Near)
            {
                // A link joins two groups only when it is short and both of its ends are junction
                // nodes.
                if (l.Length >= JunctionSpan) continue;
                if (!nodeGroup.TryGetValue(Key(l.A), out int gi)) continue;
                if (!nodeGroup.TryGetValue(Key(l.B), out int gj)) continue;
                Join(group, gi, gj);
            }

            var clusters = new Dictionary<int, List<Vector3>>();
            for (int i = 0; i < n; i++)
            {
                int root = Root(group, i);
                if (!clusters.TryGetValue(root, out var cluster)) clusters[root] = cluster = new List<Vector3>();
                cluster.Add(JunctionPoints[i]);
            }

            int patched = 0;
            var pts = new List<Vector2>();
            foreach (var cluster in clusters.Values)
            {
                // Groups of fewer than three nodes get neither a pad nor stop bars.
                if (cluster.Count < 3) continue;   // too few nodes for a pad - plain legs

                foreach (var q in cluster) { StopKeys.Add(Key(q)); }

                // A ring of points round every node, hulled into one pad at the nodes' mean height.
                pts.Clear();
                float meanY = 0;
                // Every node adds PadSides points on a circle of JunctionPad radius, so the pad
                // runs 2 m past the outermost nodes. The pad is flat at the nodes' mean height,
                // whatever the nodes' own heights.
                foreach (var pt in cluster)
                {
                    meanY += pt.y;
                    for (int i = 0; i < PadSides; i++)
                    {
                        float a = i * Mathf.PI * 2 / PadSides;
                        pts.Add(new Vector2(pt.x + Mathf.Cos(a) * JunctionPad, pt.z + Mathf.Sin(a) * JunctionPad));
                    }
                }
                meanY /= cluster.Count;

                var hull = Hull(pts);
                // Fewer than three corners cannot form a pad.
                if (hull.Count < 3) continue;
                Patches.Add(hull);

                Vector2 centroid = Vector2.zero;
                foreach (var p in hull) { centroid += p; }
                centroid /= hull.Count;

                int floor = v.Count;
                v.Add(new Vector3(centroid.x, meanY, centroid.y));
                foreach (var p in hull) { v.Add(new Vector3(p.x, meanY, p.y)); }
                for (int i = 0; i < hull.Count; i++)
                {
                    // The modulo wraps the last triangle back to the first rim vertex, closing the
                    // fan. Rim vertices start at floor + 1 because floor is the centroid.
                    t.Add(floor); t.Add(floor + 1 + ( i + 1) % hull.Count); t.Add(floor + 1 + i);  // a fan from the centroid
                }
                patched++;
            }

            return patched;
        }

        /// <summary>
        /// One painted line from 'a' to 'b', offset across 'right', drawn only where no junction pad
        /// covers it.
        /// </summary>
        private static void Clipped(List<Vector3> v, List<int> t, Vector3 a, Vector3 b,
                                    Vector3 right, float offset, float width, float lift)
        {
            Vector3 o = right * offset;
            var p0 = new Vector2(a.x + o.x, a.z + o.z);
            var p1 = new Vector2(b.x + o.x, b.z + o.z);
            Cuts.Clear();
            foreach (var hull in Patches)
            {
                if (Inside(hull, p0, p1, out float enter, out float leave)) Cuts.Add(new Vector2(enter, leave));
            }
            if (Cuts.Count == 0)
            {
                Quad(v, t, a, b, right, offset, width, lift);
                return;
            }

            // Cuts are taken in order of entry, and 'from' only moves forward, so overlapping pads
            // leave no painted gap between them. Stretches shorter than 1% of the line are not
            // drawn.
            Cuts.Sort((x, y) => x.x.CompareTo(y.x));
            float from = 0f;
            foreach (var cut in Cuts)
            {
                if (cut.x > from + 0.01f)
                    Quad(v, t, Vector3.Lerp(a, b, from), Vector3.Lerp(a, b, cut.x), right, offset, width, lift);
                from = Mathf.Max(from, cut.y);
            }
            if (from < 0.99f)
                Quad(v, t, Vector3.Lerp(a, b, from), b, right, offset, width, lift);
        }

        /// <summary>
        /// True when the segment p0-p1 passes through the convex hull; 'enter' and 'leave' are the
        /// fractions along it where it does.
        /// </summary>
        private static bool Inside(List<Vector2> hull, Vector2 p0, Vector2 p1, out float enter, out float leave)
        {
            // Clips the segment against each hull edge in turn. The hull winds counter-clockwise,
            // so Cross is positive on the inner side of an edge. f0 is p0's side, and f1 is how
            // that side changes from p0 to p1. A positive f1 means the segment is heading inward,
            // so t raises the entry fraction; a negative f1 lowers the exit fraction.
            enter = 0f; leave = 1f;
            for (int i = 0; i < hull.Count; i++)
            {
                Vector2 a = hull[i], b = hull[(i + 1) % hull.Count];
                float f0 = Cross(a, b, p0);
                float f1 = Cross(a, b, p1) - f0;
                // A segment parallel to an edge either lies wholly outside it, and the test fails,
                // or never crosses it, and the edge adds no limit.
                if (Mathf.Abs(f1) < 1e-6f) { if (f0 < 0f) return false; continue; }   // parallel to this edge: outside it or never crossing it
                float t = -f0 / f1;
                if (f1 > 0f) enter = Mathf.Max(enter, t); else leave = Mathf.Min(leave, t);
                if (enter >= leave) return false;
            }
            return true;
        }

        // Union-find over the junction nodes.
        private static void Join(int[] group, int i, int j)
        {
            int ri = Root(group, i), rj = Root(group, j);
            if (ri != rj) group[rj] = ri;
        }
        private static int Root(int[] group, int i)
        {
            // Path halving: each step points a node at its grandparent, so later lookups get
            // shorter.
            while (group[i] != i) { group[i] = group[group[i]]; i = group[i]; }
            return i;
        }

        // ---------------- hull ----------------

        /// <summary>Andrew's monotone chain - the input gets sorted but otherwise untouched.</summary>
        private static List<Vector2> Hull(List<Vector2> pts)
        {
            // Sorts the caller's list in place.
            pts.Sort((a, b) => a.x != b.x ? a.x.CompareTo(b.x) : a.y.CompareTo(b.y));
            var hull = new List<Vector2>(pts.Count * 2);
            for (int pass = 0; pass < 2; pass++)   // 0: lower, 1: upper
            {
                int floor = hull.Count;
                for (int i = 0; i < pts.Count; i++)
                {
                    var p = pass == 0 ? pts[i] : pts[pts.Count - 1 - i];
                    // Popping on zero as well as negative drops collinear points, so the hull
                    // keeps only its corners. That leaves the hull counter-clockwise, which Inside
                    // relies on.
                    while (hull.Count >= floor + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], p) <= 0f)
                        hull.RemoveAt(hull.Count - 1);
                    hull.Add(p);
                }
                // The last point of each pass is the first point of the next, so it is dropped to
                // avoid listing it twice.
                hull.RemoveAt(hull.Count - 1);   // shared endpoint between the two passes
            }
            return hull;
        }

        private static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.x - o.x) * (b.y - o.y) - (a.y - o.y) * (b.x - o.x);

        // ---------------- lane pairing ----------------

        /// <summary>True when another link runs the opposite way alongside this one, 1.5-5 m to its left.</summary>
        private static bool HasOpposite(int i)
        {
            var a = Near[i];
            Vector3 mid = (a.A + a.B) * 0.5f;
            // This is the negated right vector, so positive 'across' means to the left of this
            // link.
            var left = -Vector3.Cross(Vector3.up, a.Dir);
            // This checks every other link for each one, so the cost grows with the square of the
            // number of links within reach.
            for (int j = 0; j < Near.Count; j++)
            {
                if (j == i) continue;
                var b = Near[j];
                // A dot product of -0.8 is about 143 degrees, so anything closer to parallel than
                // that is skipped.
                if (Vector3.Dot(b.Dir, a.Dir) > -0.8f) continue;    // not opposing
                Vector3 d = (b.A + b.B) * 0.5f - mid; d.y = 0f;
                float across = Vector3.Dot(d, left);
                if (across < OppositeMin || across > OppositeMax) continue;
                // The midpoints must be closer along the road than half the two lengths together,
                // so the links overlap in span.
                if (Mathf.Abs(Vector3.Dot(d, a.Dir)) > (a.Length + b.Length) * 0.5f) continue; // not parallel in span
                return true;
            }
            return false;
        }

        // ---------------- mesh building ----------------

        /// <summary>
        /// A quad from 'a' to 'b', 'width' wide, offset across 'right' and raised by 'lift'.
        /// </summary>
        internal static void Quad(List<Vector3> v, List<int> t, Vector3 a, Vector3 b,
                                  Vector3 right, float offset, float width, float lift)
        {
            Vector3 o = right * offset + Vector3.up * lift;
            Vector3 r = right * (width * 0.5f);
            int i = v.Count;
            v.Add(a + o - r); v.Add(a + o + r); v.Add(b + o - r); v.Add(b + o + r);
            // Two triangles over the four corners; both use the same winding.
            t.Add(i); t.Add(i + 2); t.Add(i + 1); t.Add(i + 1); t.Add(i + 2); t.Add(i + 3);
        }

        internal static void Fill(Mesh m, List<Vector3> v, List<int> t)
        {
            // Clearing first stops the old triangles from pointing past the new vertex array when
            // it shrinks.
            m.Clear();
            if (v.Count > 65000) {
                // A 16-bit index buffer cannot address more than 65535 vertices.
                m.indexFormat = IndexFormat.UInt32;  // past the ushort ceiling
            }
            m.vertices = v.ToArray();
            m.triangles = t.ToArray();
            m.RecalculateBounds();
        }

        // ---------------- geometry helpers ----------------

        /// <summary>Squared distance from 'p' to the segment 'a'-'b', all in the XZ plane.</summary>
        private static float DistSqToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var pp = new Vector2(p.x, p.z);
            var aa = new Vector2(a.x, a.z);
            var ab = new Vector2(b.x, b.z) - aa;
            float denom = ab.sqrMagnitude;
            // A link of near-zero length is measured from its start point.
            float t = denom < 1e-4f ? 0f : Mathf.Clamp01(Vector2.Dot(pp - aa, ab) / denom);
            return (aa + ab * t - pp).sqrMagnitude;
        }
    }
}
