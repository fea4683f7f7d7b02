using Il2CppInterop.Runtime;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using System.Collections.Generic;
using UnityEngine;

namespace Yesla.Phone
{
    /// <summary>
    /// The journey to the target, thinned and put on the map for the page.
    ///
    /// <para><see cref="Take"/> keeps a thinned copy of the game's path from the player onwards,
    /// already on the map; <see cref="Clear"/> drops it and <see cref="Write"/> puts it into the
    /// snapshot.</para>
    /// </summary>
    internal static class MapRoute
    {
        // The path's corners, in world metres. Corners on a straight stretch closer than this are
        // left out.
        private const float Tolerance = 1.5f;
        // At most this many points; past that the tolerance is loosened.
        private const int MaxPoints = 90;

        // The game's path last taken, and its length.
        private static nint _path;
        private static int _pathCount;
        private static Vector3 _pathEnd;    // the path's last point

        /// <summary>Increases whenever the journey changes — the page compares it cheaply.</summary>
        internal static int Revision { get; private set; }

        /// <summary>Where the player is on <see cref="Points"/>.</summary>
        internal static int At { get; private set; }

        private static readonly List<Vector3> Raw = new List<Vector3>();      // the path's corners, from the player
        private static readonly List<bool> Keep = new List<bool>();           // which of them the thinning kept
        private static readonly List<Vector3> Points = new List<Vector3>();   // the thinned road, in the world
        private static readonly List<double> Map = new List<double>();        // the same on the map, flattened for the snapshot

        /// <summary>
        /// Follows the path the car's road AI drives: a path not taken yet (another one, or the
        /// same one grown, shrunk or with its end moved) is taken again, and on the path taken
        /// <see cref="At"/> moves on as the car passes its corners. With no path the route goes.
        /// </summary>
        internal static void Update(Il2CppScheduleOne.Vehicles.LandVehicle car)
        {
            var path = car != null && car.Agent != null && car.Agent.AutoDriving ? car.Agent.path : null;
            var vp = path != null ? path.vectorPath : null;
            if (vp == null || vp.Count < 2)
            {
                Clear(car == null ? "no car" : "the car has no path");
                return;
            }
            if (path.Pointer != _path || vp.Count != _pathCount || vp[vp.Count - 1] != _pathEnd)
            {
                _path = path.Pointer;
                _pathCount = vp.Count;
                _pathEnd = vp[vp.Count - 1];
                Take(vp, car.transform.position);
                return;
            }
            At = Passed(car.transform.position);
        }

        internal static void Clear(string why)
        {
            // Clearing an empty route does nothing, so Revision changes only when a route actually
            // disappears.
            if (Points.Count == 0) return;
            Points.Clear();
            Map.Clear();
            _path = System.IntPtr.Zero;
            _pathCount = 0;
            At = 0;
            Revision++;
            Core.Log.Msg($"[MapRoute] route cleared: {why}.");
        }

        /// <summary>The journey, for the snapshot; null without one.</summary>
        internal static void Write(Json j)
        {
            // Map holds x, y pairs, so fewer than 4 numbers means fewer than two points, which
            // draw no line.
            if (Map.Count < 4)
            {
                j.Null("route");
                return;
            }

            j.Key("route").Open().Prop("rev", Revision).Prop("at", At).Key("pts").OpenArray();
            j.Numbers(Map);
            j.CloseArray().Close();

        }

        /// <summary>
        /// Builds Points and Map afresh, and on success Points[0] is from itself. If any kept point
        /// is off the map, both lists end empty and Write reports no route.
        /// </summary>
        private static void Take(Il2CppSystem.Collections.Generic.List<Vector3> vp, Vector3 from)
        {
            Points.Clear();
            Map.Clear();

            // From the player, along the path: it goes on after the segment nearest the player,
            // and the player's own position is its first corner.
            int start = ClosestSegment(vp, from);
            // The corner at start lies behind the player and is replaced by from. A path of 0 or 1
            // points leaves Raw as from alone.
            Raw.Clear();
            Raw.Add(from);
            for (int i = start + 1; i < vp.Count; i++) Raw.Add(vp[i]);

            // Ramer-Douglas-Peucker keeping both ends; the tolerance grows until few enough
            // points are left.
            var tol = Tolerance;
            // Each pass starts over with only both ends kept. The tolerance runs 1.5, 2.25, 3.375
            // m and so on, until at most 90 points remain. The loop ends because a large enough
            // tolerance keeps only the two ends.
            do
            {
                Keep.Clear();
                // With a single point, index 0 is both ends.
                for (int i = 0; i < Raw.Count; i++) Keep.Add(i == 0 || i == Raw.Count - 1);
                Simplify(0, Raw.Count - 1, tol);
                Points.Clear();
                for (int i = 0; i < Raw.Count; i++) if (Keep[i]) Points.Add(Raw[i]);
                tol *= Tolerance;
            }
            while (Points.Count > MaxPoints);

            foreach (var p in Points)
            {
                // One point off the map drops the whole route rather than leaving part of it.
                if (!MapGeo.TryNormalise(p, out double x, out double y))
                {
                    Core.Log.Warning($"[MapRoute] a route point at {p.ToString("F0")} is off the map - no route shown.");
                    Points.Clear();
                    Map.Clear();
                    break;
                }
                Map.Add(x);
                Map.Add(y);
            }

            // Points[0] is the player, so the next corner to reach is index 1. With one point or
            // none, At is 0.
            At = Points.Count > 1 ? 1 : 0;
            // Raised even when the route came out empty, so that still counts as a change.
            Revision++;
            Core.Log.Msg($"[MapRoute] route taken: {vp.Count} path points thinned to {Points.Count}.");
        }

        /// <summary>Ramer-Douglas-Peucker keeping both endpoints: marks corners beyond the tolerance.</summary>
        private static void Simplify(int first, int last, float tolerance)
        {
            // An explicit stack is used instead of recursion, so a long path does not deepen the
            // call stack.
            var stack = new Stack<(int, int)>();
            stack.Push((first, last));
            while (stack.Count > 0)
            {
                var (a, b) = stack.Pop();
                // Ends fewer than two apart have no corner between them to test.
                if (b - a < 2) continue;
                int worst = -1;
                // Starting at the tolerance means only corners strictly farther than it are kept.
                float worstDistance = tolerance;
                for (int i = a + 1; i < b; i++)
                {
                    float d = DistanceToSegment(Flat(Raw[i]), Flat(Raw[a]), Flat(Raw[b]));
                    if (d > worstDistance)
                    {
                        worstDistance = d;
                        worst = i;
                    }
                }
                if (worst >= 0)
                {
                    Keep[worst] = true;
                    stack.Push((a, worst));
                    stack.Push((worst, b));
                }
            }
        }

        /// <summary>How far along <see cref="Points"/> the car is.</summary>
        private static int Passed(Vector3 car)
        {
            // Fewer than two points make no segment.
            if (Points.Count < 2) return 0;
            int best = 0;
            float bestDistance = float.MaxValue;
            for (int i = 0; i + 1 < Points.Count; i++)
            {
                float d = DistanceToSegment(Flat(car), Flat(Points[i]), Flat(Points[i + 1]));
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = i;
                }
            }
            // Returns the nearest segment's far end, the next point ahead: a car on the first
            // segment gives 1.
            return best + 1;
        }

        private static int ClosestSegment(Il2CppSystem.Collections.Generic.List<Vector3> vp, Vector3 from)
        {
            int best = 0;
            float bestDistance = float.MaxValue;
            for (int i = 0; i + 1 < vp.Count; i++)
            {
                float d = DistanceToSegment(Flat(from), Flat(vp[i]), Flat(vp[i + 1]));
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = i;
                }
            }
            // With fewer than two path points the loop does not run, and 0 comes back.
            return best;
        }

        /// <summary>How far <paramref name="p"/> is from the flat segment <paramref name="a"/>-<paramref name="b"/>.</summary>
        private static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            var d = b - a;
            // A segment under 1 cm (squared length below 1e-4) counts as the point a, so nothing
            // divides by almost zero. The clamp keeps the foot on the segment, so past an end the
            // distance is to that end.
            float t = d.sqrMagnitude < 1e-4f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, d) / d.sqrMagnitude);
            return (a + d * t - p).magnitude;
        }

        /// <summary>The world's ground plane (height as 0) - the route and the car share it.</summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);
    }
}
