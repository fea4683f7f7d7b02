/*
 * Replaces the game's path smoothing for routes that PathFollower.WhoseRoute attributes to this
 * mod and leaves every other route to vanilla. The prefix copies the control points, and Build
 * walks them once, laying straight runs and rounded corners at a fixed spacing. KeepClear then
 * probes the physics scene beside each resulting point and shifts points sideways away from kerbs
 * and walls, and the list becomes the SmoothedPath result. Returning false skips the original
 * method, while any early exit or exception returns true, so vanilla's spline is built instead.
 */
using System;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppScheduleOne.Math;

namespace Yesla.Driving
{
    /// <summary>
    /// A route's own points with rounded corners, kept clear of kerbs and walls, in place of
    /// vanilla's smoothed path for routes this mod drives.
    /// </summary>
    [HarmonyPatch(typeof(PathSmoothingUtility), nameof(PathSmoothingUtility.CalculateSmoothedPath))]
    internal static class LaneLine
    {
        private const float TurnRadius = 6.0f;
        /// <summary>
        /// The share of each leg a corner may use; two corners on one leg take at most 90% of it,
        /// so their tangent points never cross.
        /// </summary>
        private const float MaxShare = 0.45f;
        private const float MinCornerDeg = 6.0f;
        private const float StraightStep = 2.0f;
        private const float ArcStep = 0.75f;
        // Room kept off anything either side of the line, and how far the line may move for it.
        private const float Clearance = 1.4f;
        private const float MaxShift = 1.2f;
        // How far sideways a road is felt for a kerb or wall, and how finely.
        private const float Feel = 2.5f;
        private const float FeelStep = 0.25f;
        private const float KerbHeight = 0.07f;

        private static bool Prefix(
            Il2CppSystem.Collections.Generic.List<Vector3> controlPoints, ref PathSmoothingUtility.SmoothedPath __result)
        {
            try
            {
                if (controlPoints == null || controlPoints.Count < 2)
                {
                    return true;
                }
                Vector3 start = controlPoints[0];
                Vector3 destination = controlPoints[controlPoints.Count - 1];
                // A null answer means the route is not one this mod drives, so vanilla handles it.
                string who = PathFollower.WhoseRoute(start, destination);
                if (who == null)
                {
                    return true;
                }

                // Copied once, dropping points closer than half a metre to the last one kept.
                var raw = new System.Collections.Generic.List<Vector3>(controlPoints.Count);
                for (int i = 0; i < controlPoints.Count; i++)
                {
                    Vector3 p = controlPoints[i];
                    if (raw.Count == 0 || Flat(p - raw[raw.Count - 1]) >= 0.5f)
                    {
                        raw.Add(p);
                    }
                }
                // Two control points closer than half a metre collapse to one, leaving no line to
                // build.
                if (raw.Count < 2)
                {
                    return true;
                }

                System.Collections.Generic.List<Vector3> line = Build(raw, out int arcs, out float tightest);
                KeepClear(line, out int moved, out float most);
                var path = new PathSmoothingUtility.SmoothedPath();
                foreach (Vector3 p in line)
                {
                    path.vectorPath.Add(p);
                }
                __result = path;

                Core.Log.Msg(
                    $"[LaneLine] {who} route: {raw.Count} route points -> {line.Count} line points, {arcs} corners rounded"
                    + (arcs > 0 ? $", tightest radius {tightest:F1} m" : "")
                    + $", {moved} points moved off a kerb"
                    + (moved > 0 ? $" (up to {most:F1} m)" : "")
                    + ".");
                return false;
            }
            catch (Exception e)
            {
                Core.Log.Error($"[LaneLine] building the lane line failed, vanilla's spline is used: {e}");
                return true;
            }
        }

        /// One pass over the route's own points, walking the kept corners in order.
        private static System.Collections.Generic.List<Vector3> Build(
            System.Collections.Generic.List<Vector3> raw, out int arcs, out float tightest)
        {
            arcs = 0;
            tightest = float.MaxValue;
            var line = new System.Collections.Generic.List<Vector3> { raw[0] };
            Vector3 from = raw[0];

            // The endpoints are kept exactly; only interior points are treated as corners.
            for (int i = 1; i < raw.Count - 1; i++)
            {
                Vector3 prev = raw[i - 1];
                Vector3 corner = raw[i];
                Vector3 next = raw[i + 1];
                Vector3 inDir = corner - prev;
                inDir.y = 0f;
                Vector3 outDir = next - corner;
                outDir.y = 0f;
                float lenA = inDir.magnitude;
                float lenB = outDir.magnitude;
                float turn = lenA > 0.01f && lenB > 0.01f ? Vector3.Angle(inDir, outDir) : 0f;

                // Nothing to round: a straight or a near reversal.
                if (turn < MinCornerDeg || turn > 175f)
                {
                    Straight(line, from, corner);
                    from = corner;
                    continue;
                }

                inDir /= lenA;
                outDir /= lenB;
                float half = Mathf.Tan(turn * 0.5f * Mathf.Deg2Rad);
                // For example, a 90 degree turn gives half = 1, and with legs of 20 m the distance
                // is min(6, 9, 9) = 6, so radius = 6. With a 10 m incoming leg, min(6, 4.5, 9) =
                // 4.5 and the radius shrinks to 4.5.
                float distance = Mathf.Min(TurnRadius * half, MaxShare * lenA, MaxShare * lenB);
                float radius = distance / half;

                Vector3 t1 = corner - inDir * distance;
                // Heights of the tangent points are interpolated along each leg, so slopes into
                // and out of the corner are kept.
                t1.y = Mathf.Lerp(corner.y, prev.y, distance / lenA);
                Vector3 t2 = corner + outDir * distance;
                t2.y = Mathf.Lerp(corner.y, next.y, distance / lenB);

                Straight(line, from, t1);
                Arc(line, t1, t2, corner, turn, radius);
                from = t2;
                arcs++;
                tightest = Mathf.Min(tightest, radius);
            }

            Straight(line, from, raw[raw.Count - 1]);
            return line;
        }

        /// Moves line points sideways away from a kerb or wall that is too close, with the
        /// shift spread along the line so it does not jerk.
        private static void KeepClear(System.Collections.Generic.List<Vector3> line, out int moved, out float most)
        {
            moved = 0;
            most = 0f;
            int n = line.Count;
            if (n < 3)
            {
                return;
            }

            // shiftAt is the signed sideways move each point wants: positive towards the right of
            // travel, negative towards the left. sideAt is the unit right vector, which stays zero
            // where the neighbours coincide.
            float[] shiftAt = new float[n];
            var sideAt = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                // Direction from the previous point to the next one; the first and last points use
                // themselves in place of the missing neighbour.
                Vector3 along = line[Mathf.Min(i + 1, n - 1)] - line[Mathf.Max(i - 1, 0)];
                along.y = 0f;
                if (along.sqrMagnitude < 0.0001f)
                {
                    continue;
                }
                along.Normalize();
                Vector3 right = new Vector3(along.z, 0f, -along.x);
                sideAt[i] = right;

                if (!Ground(line[i], out float h0))
                {
                    continue;
                }
                float toRight = Room(line[i], right, h0);
                float toLeft = Room(line[i], -right, h0);

                // Centred when both sides are too close; otherwise moved away from the close
                // side, no further than the other side allows.
                float want = 0f;
                if (toRight < Clearance && toLeft < Clearance)
                {
                    // For example, 0.6 m to the right and 1.0 m to the left gives -0.2, a 0.2 m
                    // move left that leaves 0.8 m on each side.
                    want = (toRight - toLeft) * 0.5f;
                }
                else if (toRight < Clearance)
                {
                    // For example, 0.9 m to the right and 2.0 m to the left gives -min(0.5, 0.6) =
                    // -0.5, a move left that never takes the left side below Clearance.
                    want = -Mathf.Min(Clearance - toRight, toLeft - Clearance);
                }
                else if (toLeft < Clearance)
                {
                    want = Mathf.Min(Clearance - toLeft, toRight - Clearance);
                }
                shiftAt[i] = Mathf.Clamp(want, -MaxShift, MaxShift);
            }

            var smoothed = new float[n];
            for (int i = 0; i < n; i++)
            {
                float s = 0f;
                // The first pass keeps the largest shift, with its sign, within four points each
                // way, so a single close kerb widens into a band of moved points.
                for (int j = Mathf.Max(0, i - 4); j <= Mathf.Min(n - 1, i + 4); j++)
                {
                    if (Mathf.Abs(shiftAt[j]) > Mathf.Abs(s))
                    {
                        s = shiftAt[j];
                    }
                }
                smoothed[i] = s;
            }

            for (int i = 1; i < n - 1; i++)
            {
                float s = 0f;
                int count = 0;
                // The second pass averages that band over three points each way, so shifts ramp in
                // and out instead of stepping. Windows at the ends are shorter, and the first and
                // last points are never moved.
                for (int j = Mathf.Max(0, i - 3); j <= Mathf.Min(n - 1, i + 3); j++)
                {
                    s += smoothed[j];
                    count++;
                }
                float acrossLane = s / count;
                // Shifts under 5 cm are ignored and not counted as moved.
                if (Mathf.Abs(acrossLane) < 0.05f)
                {
                    continue;
                }
                line[i] += sideAt[i] * acrossLane;
                moved++;
                most = Mathf.Max(most, Mathf.Abs(acrossLane));
            }
        }

        private static bool Ground(Vector3 p, out float h)
        {
            h = 0f;
            // Cast from 1.2 m above the point, 3 m down, against all layers, skipping triggers.
            if (!Physics.Raycast(p + Vector3.up * MaxShift, Vector3.down, out var hit, 3.0f,
                ~0, QueryTriggerInteraction.Ignore))
            {
                return false;
            }
            // Not a road: anything with a Rigidbody.
            if (hit.collider.attachedRigidbody != null)
            {
                return false;
            }
            h = hit.point.y;
            return true;
        }

        private static float Room(Vector3 p, Vector3 dir, float h0)
        {
            // Probed from 0.45 m above the ground height found under the line point.
            Vector3 from = new Vector3(p.x, h0 + MaxShare, p.z);
            float limit = Feel + FeelStep;
            // A wall is a level hit within Feel on a collider with no Rigidbody; it caps how far
            // kerbs are looked for, and its distance is the room when no kerb comes first.
            if (Physics.Raycast(from, dir, out var wall, Feel, ~0, QueryTriggerInteraction.Ignore)
                && wall.collider.attachedRigidbody == null)
            {
                limit = wall.distance;
            }
            for (float d = FeelStep; d < limit; d += FeelStep)
            {
                // Steps outward every 0.25 m, looking down for a surface more than 7 cm above the
                // road height; the first such step counts as a kerb and its distance is the room.
                if (Physics.Raycast(from + dir * d, Vector3.down, out var hit, 1.5f,
                    ~0, QueryTriggerInteraction.Ignore)
                    && hit.collider.attachedRigidbody == null
                    && hit.point.y - h0 > KerbHeight)
                {
                    return d;
                }
            }
            // With no wall and no kerb, limit is 2.75 m, which exceeds Clearance, so that side
            // counts as clear.
            return limit;
        }

        private static void Straight(System.Collections.Generic.List<Vector3> line, Vector3 a, Vector3 b)
        {
            // For example, 9 m of flat distance gives ceil(4.5) = 5 steps of 1.8 m. Point a itself
            // is skipped because the line already ends there.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Flat(b - a) / StraightStep));
            for (int i = 1; i <= steps; i++)
            {
                Add(line, Vector3.Lerp(a, b, (float)i / steps));
            }
        }

        private static void Arc(
            System.Collections.Generic.List<Vector3> line, Vector3 t1, Vector3 t2, Vector3 c, float turnDeg, float radius)
        {
            float length = radius * turnDeg * Mathf.Deg2Rad;
            // The step count comes from the true arc length; for a radius of 6 m and a 90 degree
            // turn, that is 9.42 m and 13 steps. The points themselves lie on a quadratic Bézier
            // from t1 to t2 with the corner as its control point.
            int steps = Mathf.Max(2, Mathf.CeilToInt(length / ArcStep));
            for (int i = 1; i <= steps; i++)
            {
                float u = (float)i / steps;
                float v = 1f - u;
                Add(line, v * v * t1 + 2f * v * u * c + u * u * t2);
            }
        }

        private static void Add(System.Collections.Generic.List<Vector3> line, Vector3 p)
        {
            // Points within 5 cm of the last one kept on the flat are dropped, so coinciding
            // segment ends do not produce duplicates.
            if (Flat(p - line[line.Count - 1]) >= 0.05f)
            {
                line.Add(p);
            }
        }

        private static float Flat(Vector3 v) { v.y = 0f; return v.magnitude; }
    }
}
