using UnityEngine;

namespace Yesla.Phone
{
    /// <summary>The route across the game's own map, kept while the app shows it.</summary>
    internal static class MapRoute
    {
        /// <summary>
        /// Raw and Keep are scratch lists reused by every Take. Keep runs parallel to Raw, one flag
        /// per point.
        /// </summary>
        private static readonly System.Collections.Generic.List<Vector3> Raw = new System.Collections.Generic.List<Vector3>();
        private static readonly System.Collections.Generic.List<bool> Keep = new System.Collections.Generic.List<bool>();
        private static readonly System.Collections.Generic.List<Vector3> Points = new System.Collections.Generic.List<Vector3>();
        /// <summary>
        /// This holds two numbers per point, x then y, in 0..1 map space.
        /// </summary>
        private static readonly System.Collections.Generic.List<double> Map = new System.Collections.Generic.List<double>();

        /// <summary>
        /// How far off the path a thinned segment may sit, in world units; also the factor
        /// the tolerance grows by on each retry.
        /// </summary>
        private const float Tolerance = 1.5f;

        /// <summary>The most points a route is thinned down to.</summary>
        private const int MaxPoints = 90;

        // --- the last taken path --------------------------
        // Forgotten when the route is cleared.
        private static int _pathCount;
        private static System.IntPtr _path;
        private static Vector3 _pathEnd;
        internal static int Revision { get; private set; }

        /// <summary>The route point the player is heading for.</summary>
        internal static int At { get; private set; }

        /// <summary>Drops the route and bumps its revision.</summary>
        internal static void Clear(string why)
        {
            // Clearing an empty route changes nothing, not even the revision.
            if (Points.Count == 0) return;
            Points.Clear();
            Map.Clear();
            _path = System.IntPtr.Zero;
            _pathCount = 0;
            At = 0;
            // The revision lets a reader tell a new or cleared route from the one it already drew.
            Revision++;
            Core.Log.Msg("[MapRoute] route cleared: " + why + ".");
        }

        internal static void Write(Json j)
        {
            // Fewer than 4 numbers means fewer than two points, which is no line, so null is
            // written.
            if (Map.Count < 4) { j.Null("route"); return; }
            j.Key("route").Open().Prop("rev", Revision).Prop("at", At).Key("pts").OpenArray();
            j.Numbers(Map);
            j.CloseArray().Close();
        }

        private static void Take(Il2CppSystem.Collections.Generic.List<Vector3> vp, Vector3 from)
        {
            Points.Clear();
            Map.Clear();

            // The route starts at the player: the path points before the segment
            // nearest to them are dropped, and the player's position takes their place.
            int nearest = ClosestSegment(vp, from);
            Raw.Clear();
            Raw.Add(from);
            // With an empty or one-point path, Raw holds only the player.
            for (int i = nearest + 1; i < vp.Count; i++) Raw.Add(vp[i]);

            // Points close to the straight line between their neighbours add nothing and
            // are thinned away. While more than MaxPoints remain, the thinning is retried
            // with a wider tolerance.
            float tolerance = Tolerance;
            do
            {
                Keep.Clear();
                // The two end points are always kept.
                for (int i = 0; i < Raw.Count; i++) Keep.Add(i == 0 || i == Raw.Count - 1);
                Simplify(0, Raw.Count - 1, tolerance);
                Points.Clear();
                for (int i = 0; i < Raw.Count; i++) if (Keep[i]) Points.Add(Raw[i]);
                // The tolerance grows 1.5, 2.25, 3.375 and so on. It ends once only a few points
                // survive, at worst the two ends.
                tolerance *= Tolerance;
            }
            while (Points.Count > MaxPoints);

            foreach (Vector3 wp in Points)
            {
                // A point off the map shows no route rather than one drawn in the wrong place.
                if (!MapGeo.TryNormalise(wp, out double mx, out double my))
                {
                    Core.Log.Warning("[MapRoute] a route point at " + wp.ToString("F0") + " is off the map - no route shown.");
                    Points.Clear();
                    Map.Clear();
                    break;
                }
                Map.Add(mx);
                Map.Add(my);
            }
            // The first point is the player; the route counts from the next one.
            At = Points.Count > 1 ? 1 : 0;
            Revision++;
            Core.Log.Msg("[MapRoute] route taken: " + vp.Count + " path points thinned to " + Points.Count + ".");
        }

        /// <summary>Ramer-Douglas-Peucker over the flat (x,z) plane.</summary>
        private static void Simplify(int first, int last, float tolerance)
        {
            // An explicit stack keeps long paths off the call stack.
            var pending = new System.Collections.Generic.Stack<(int, int)>();
            pending.Push((first, last));
            while (pending.Count > 0)
            {
                (int a, int b) = pending.Pop();
                // A span with no inner point needs no check.
                if (b - a < 2) continue;

                int worst = -1;
                // Starting at the tolerance means only a point strictly beyond it splits the span.
                float worstDistance = tolerance;
                for (int i = a + 1; i < b; i++)
                {
                    float d = DistanceToSegment(Flat(Raw[i]), Flat(Raw[a]), Flat(Raw[b]));
                    if (d > worstDistance) { worstDistance = d; worst = i; }
                }
                if (worst < 0) continue;

                Keep[worst] = true;
                pending.Push((a, worst));
                pending.Push((worst, b));
            }
        }

        /// <summary>The route point after the segment nearest the car.</summary>
        private static int Passed(Vector3 car)
        {
            if (Points.Count < 2) return 0;
            int leg = 0;
            float best = float.MaxValue;
            for (int i = 0; i + 1 < Points.Count; i++)
            {
                float d = DistanceToSegment(Flat(car), Flat(Points[i]), Flat(Points[i + 1]));
                if (d < best) { best = d; leg = i; }
            }
            // The result lies in 1..Count-1, the end of the nearest leg.
            return leg + 1;
        }

        private static int ClosestSegment(Il2CppSystem.Collections.Generic.List<Vector3> vp, Vector3 from)
        {
            int nearest = 0;
            float best = float.MaxValue;
            for (int i = 0; i + 1 < vp.Count; i++)
            {
                float d = DistanceToSegment(Flat(from), Flat(vp[i]), Flat(vp[i + 1]));
                if (d < best) { best = d; nearest = i; }
            }
            return nearest;
        }

        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // A segment shorter than 0.01 units is treated as point a. Clamping t measures to the
            // segment itself, not to the infinite line through it.
            float t = ab.sqrMagnitude < 1e-4f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude);
            return (a + ab * t - p).magnitude;
        }

        /// <summary>
        /// Height is dropped so that slopes and bridges do not count as distance.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0, v.z);
    }
}
