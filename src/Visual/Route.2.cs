using System;
using System.Collections.Generic;
using Il2CppScheduleOne.Math;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.AI;
using UnityEngine;
using Yesla.Driving;

namespace Yesla.Visual
{
    /// <summary>
    /// The route ahead of the car, taken from the path its agent is driving: the ribbon laid on the road,
    /// the destination pin, and the distances and next turn shown on the HUD.
    ///
    /// The ribbon starts a little ahead of the car's origin, so it sits in front of the bumper, and it stops
    /// at the end of the path rather than running past it. All lengths are measured flat, in metres of travel.
    /// </summary>
    internal static class Route
    {
        /// <summary>
        /// Strip, Pts and Samples are reused every frame and cleared before each fill, so they hold
        /// only the current frame's route and no list is allocated per frame.
        /// </summary>
        private static readonly List<Vector3> Strip = new();
        private static readonly List<Vector3> Pts = new();
        private static readonly List<Vector3> Samples = new();

        /// <summary>
        /// The ribbon is raised this far above the path points so it sits just over the road
        /// instead of sinking into it.
        /// </summary>
        private const float Lift = 0.06f;
        private const float Sample = 5f;

        private const float TurnAngle = 40f;
        private const float LookAhead = 600f;

        /// <summary>
        /// Measured along the route from the point nearest the car, so the ribbon begins about this
        /// far ahead of the car's origin.
        /// </summary>
        private const float FrontOffset = 2.3f;

        private const float StripStep = 2f;

        // how far along the agent's path the car is, so the turn samples stay fixed to the road as it moves
        private static float _carAlong;

        // how long a new turn has to be seen before it replaces the one still on screen
        private const float SwitchAfter = 0.75f;

        // how far from the route a point may be and still count as on it
        private const float OnPath = 4f;

        /// <summary>
        /// _shown is the step on screen and _pending is the one that must stay stable for
        /// SwitchAfter seconds before it replaces _shown.
        /// </summary>
        private static NextStep _shown;
        private static NextStep _pending;
        private static Vector3 _shownAt;
        private static Vector3 _pendingAt;

        private static float _pendingSince;

        internal static VizInfo Update(LandVehicle car, Mesh band, float ahead, float width, Transform pin)
        {
            var info = new VizInfo { State = StateText(car, out var driving), Driving = driving };

            // The car is matched by native pointer rather than by managed reference, because two
            // wrappers can stand for the same object.
            var following = Autopilot.DrivenCar != null && Autopilot.DrivenCar.Pointer == car.Pointer;
            var show = (following || Autopilot.State == DriveState.Ready) && Autopilot.Destination != null;
            info.Destination = show ? Autopilot.DestinationLabel : string.Empty;

            Pts.Clear();

            // The route is the rest of the agent's smoothed path, starting from the point on it nearest the car.
            var agent = car.Agent;
            // The agent's path is used only while it is auto driving; otherwise Pts stays empty
            // and the ribbon, turn and distance all go empty.
            var smooth = agent != null && agent.AutoDriving ? agent.path : null;
            var vp = smooth?.vectorPath;
            if (vp != null && vp.Count >= 2)
            {
                var p = car.transform.position;

                // t is the fraction along segment i, so the car's position is vp[i] + t·(vp[i+1] −
                // vp[i]). With segments of 10 m and 8 m and i = 1, t = 0.5, _carAlong is 10 + 4 =
                // 14 m.
                var i = Closest(vp, p, out var t);
                // _carAlong keeps its old value when there is no path, and Find then aligns its
                // samples to that old value.
                _carAlong = 0f;
                for (var k = 0; k < i; k++) { _carAlong += VizScene.Flat(vp[k + 1] - vp[k]).magnitude; }
                _carAlong += VizScene.Flat(vp[i + 1] - vp[i]).magnitude * t;

                Pts.Add(Vector3.Lerp(vp[i], vp[i + 1], t));
                for (var k = i + 1; k < vp.Count; k++) { Pts.Add(vp[k]); }
            }

            var total = 0f;
            for (var k = 0; k + 1 < Pts.Count; k++) { total += VizScene.Flat(Pts[k + 1] - Pts[k]).magnitude; }

            // BuildBand and NextTurn both read Pts, so Pts must be filled before either one runs.
            BuildBand(band, ahead, width);
            info.RouteMetres = total;

            NextTurn(ref info, total);

            // the pin stands at the end of the path being driven when there is one, otherwise at the destination
            var target = following || Autopilot.State == DriveState.Ready ? Autopilot.Destination : (Vector3?)null;
            // While a path exists its last point replaces the destination, so the pin marks where
            // the path actually ends.
            if (target.HasValue && Pts.Count > 0) { target = Pts[Pts.Count - 1]; }
            pin.gameObject.SetActive(target.HasValue);
            if (target.HasValue)
            {
                // VizScene.Origin is added because the pin is placed in the shifted space the
                // visuals are drawn in.
                pin.position = target.Value + Vector3.up * 1.6f + VizScene.Origin;
            }

            return info;
        }

        private static void BuildBand(Mesh band, float ahead, float width)
        {
            // The strip is sampled along the route from the front offset up to the look ahead, and ends at the
            // route's last point when that comes first.
            Strip.Clear();
            var laid = 0f;
            var at = FrontOffset;
            var end = FrontOffset + ahead;
            // at and laid are both metres from the first point. at advances in StripStep steps
            // across segments, so the samples stay evenly spaced even where a segment boundary
            // falls between them. Every segment is walked, so laid ends as the route's length.
            for (var j = 0; j + 1 < Pts.Count; j++)
            {
                var a = Pts[j];
                var b = Pts[j + 1];
                var len = VizScene.Flat(b - a).magnitude;
                for (; at <= laid + len && at <= end; at += StripStep)
                {
                    // A near-zero segment is placed at its start point, which avoids dividing by
                    // zero.
                    Strip.Add(Vector3.Lerp(a, b, len < 0.001f ? 0f : (at - laid) / len));
                }
                laid += len;
            }
            // The exact last point is added only when the route ends before the look ahead.
            // Without it the ribbon would stop up to StripStep short of the end.
            if (Pts.Count > 1 && laid > FrontOffset && Strip.Count > 0 && laid < end)
            {
                Strip.Add(Pts[Pts.Count - 1]);
            }

            band.Clear();
            // Two strip points are needed to make one quad; with fewer, the mesh is left empty.
            if (Strip.Count < 2) { return; }

            var half = width * 0.5f;
            var positions = new Vector3[Strip.Count * 2];
            var uvs = new Vector2[Strip.Count * 2];
            var tris = new int[(Strip.Count - 1) * 6];

            var total = 0f;
            for (var k = 0; k + 1 < Strip.Count; k++) { total += VizScene.Flat(Strip[k + 1] - Strip[k]).magnitude; }

            var walked = 0f;

            for (var i = 0; i < Strip.Count; i++)
            {
                var prev = i > 0 ? VizScene.Flat(Strip[i] - Strip[i - 1]) : Vector3.zero;
                var next = i + 1 < Strip.Count ? VizScene.Flat(Strip[i + 1] - Strip[i]) : Vector3.zero;

                // the direction at this point, halfway between the segments on either side
                var b = (prev.normalized + next.normalized).normalized;
                // When the two segments point almost opposite ways, the halfway direction
                // collapses, so one segment's own direction is used instead.
                if (b.sqrMagnitude < 0.01f)
                {
                    b = next.sqrMagnitude > 0f ? next.normalized : prev.normalized;
                }

                // Each point gets a left vertex and a right vertex, set half the width apart,
                // perpendicular to the flat direction.
                var side = Vector3.Cross(Vector3.up, b) * half;

                if (i > 0) { walked += prev.magnitude; }
                // fraction of the strip's length travelled so far
                var tn = total > 0.01f ? walked / total : 0f;

                var c = Strip[i] + Vector3.up * Lift;
                positions[i * 2] = c - side;
                positions[i * 2 + 1] = c + side;
                // V runs from 0 to 1 along the strip's length, so a texture stretches once over
                // the whole ribbon whatever its length.
                uvs[i * 2] = new Vector2(0f, tn);
                uvs[i * 2 + 1] = new Vector2(1f, tn);
            }

            for (var i = 0; i + 1 < Strip.Count; i++)
            {
                var t = i * 6;
                var v = i * 2;
                // Quad i uses vertices 2i to 2i+3 and is drawn as two triangles, (v, v+2, v+1) and
                // (v+1, v+2, v+3).
                tris[t] = v;
                tris[t + 1] = v + 2;
                tris[t + 2] = v + 1;
                tris[t + 3] = v + 1;
                tris[t + 4] = v + 2;
                tris[t + 5] = v + 3;
            }

            // Vertices are set before triangles so that the triangle indices never point past the
            // vertex array.
            band.vertices = positions;
            band.uv = uvs;
            band.triangles = tris;
            band.RecalculateBounds();
        }

        /// <summary>
        /// Metres from the start of the route to the point on it nearest p, within the first 120 metres, and
        /// how far p is from that point.
        ///
        /// Returns true when that point lies past the route's start, false when there is no route.
        /// </summary>
        internal static bool Along(Vector3 p, out float along, out float side)
        {
            along = 0f;
            side = float.MaxValue;

            if (Pts.Count < 2) { return false; }

            var walked = 0f;
            // Only segments starting within 120 m of the route start are searched, so a point
            // beyond that never matches a segment there.
            for (var i = 0; i + 1 < Pts.Count && walked < 120f; i++)
            {
                var a = VizScene.Flat(Pts[i]);
                var d = VizScene.Flat(Pts[i + 1] - Pts[i]);
                var len2 = d.sqrMagnitude;
                var u = len2 < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(VizScene.Flat(p) - a, d) / len2);
                var dist = (a + d * u - VizScene.Flat(p)).magnitude;

                if (dist < side)
                {
                    side = dist;
                    along = walked + Mathf.Sqrt(len2) * u;
                }

                walked += Mathf.Sqrt(len2);
            }

            // A nearest point within 0.5 m of the start counts as not ahead.
            return along > 0.5f;
        }

        private static string StateText(LandVehicle car, out bool driving)
        {
            driving = Autopilot.DrivenCar != null && Autopilot.DrivenCar.Pointer == car.Pointer;
            if (driving)
            {
                return Autopilot.State == DriveState.Parking ? "Parking" : "Assisted Driving";
            }
            // The route stays after the assist ends, so the printed line says who is in control.
            return Autopilot.State switch
            {
                DriveState.Ready => "Ready",
                DriveState.Arrived => "Arrived",
                DriveState.Aborted => "Driver in control",
                _ => string.Empty,
            };
        }

        private static void NextTurn(ref VizInfo info, float total)
        {
            Find(total, out var next, out var at);

            // A turn still ahead on the route stays on screen until a different one has been found for a moment,
            // so the display doesn't flicker between readings.
            if ((next != _shown || (next != NextStep.None && VizScene.Flat(at - _shownAt).magnitude >= 15f))
                && _shown != NextStep.None && ShownAhead(out var shownAhead))
            {
                // The hold timer restarts each time the candidate itself changes, so only a
                // candidate that stays put for SwitchAfter seconds gets shown.
                if (next != _pending || (next != NextStep.None && VizScene.Flat(at - _pendingAt).magnitude >= 15f))
                {
                    _pending = next;
                    _pendingAt = at;
                    _pendingSince = Time.unscaledTime;
                }
                if (Time.unscaledTime - _pendingSince < SwitchAfter)
                {
                    info.Next = _shown;
                    info.NextMetres = _shown == NextStep.Arrive ? total : shownAhead;
                    return;
                }
            }

            // When the new reading is accepted, pending is reset to match it, so the next change
            // starts a fresh wait.
            _shown = next;
            _shownAt = at;
            _pending = next;
            _pendingAt = at;

            info.Next = next;
            float nextMetres;
            switch (next)
            {
                case NextStep.Arrive:
                    nextMetres = total;
                    break;
                case NextStep.None:
                    nextMetres = 0f;
                    break;
                default:
                    nextMetres = Metres(at);
                    break;
            }
            info.NextMetres = nextMetres;
        }

        private static void Find(float total, out NextStep next, out Vector3 at)
        {
            next = NextStep.None;
            at = Vector3.zero;
            if (Pts.Count < 2) { return; }

            // The route is resampled at even spacing, aligned to the car's distance along the path, and a turn
            // is where the heading changes by at least TurnAngle across three samples.
            Samples.Clear();
            // gap is the part of a sample spacing already covered before the route start. It keeps
            // the samples on fixed road positions, so turn positions don't drift as the car moves.
            // For example, _carAlong = 13 gives gap = 3, so the first sample lands 2 m in.
            var gap = _carAlong % Sample;
            // Sampling stops after LookAhead / Sample samples, which is 120.
            for (var i = 0; i + 1 < Pts.Count && Samples.Count * Sample < LookAhead; i++)
            {
                var a = Pts[i];
                var b = Pts[i + 1];
                var len = VizScene.Flat(b - a).magnitude;

                var d = Sample - gap;
                for (; d <= len; d += Sample) { Samples.Add(Vector3.Lerp(a, b, d / len)); }
                // This carries the leftover distance into the next segment, so the even spacing
                // continues across the segment join.
                gap = len - (d - Sample);
            }

            for (var i = 1; i + 2 < Samples.Count; i++)
            {
                // The headings compare segment i−1→i with segment i+1→i+2. That spans three sample
                // gaps, about 15 m, so a curve spread over a short distance still counts as a
                // turn. A positive angle around the up axis means a right turn.
                var ang = Vector3.SignedAngle(
                  VizScene.Flat(Samples[i] - Samples[i - 1]),
                  VizScene.Flat(Samples[i + 2] - Samples[i + 1]),
                  Vector3.up);

                if (Mathf.Abs(ang) >= TurnAngle)
                {
                    next = ang > 0 ? NextStep.Right : NextStep.Left;
                    // The turn is placed midway between the two middle samples.
                    at = Vector3.Lerp(Samples[i], Samples[i + 1], 0.5f);
                    return;
                }
            }

            // no turn ahead: when the route ends within the look ahead, the next step is arriving
            if (total < LookAhead) { next = NextStep.Arrive; at = Pts[Pts.Count - 1]; }
        }

        /// <summary>
        /// Whether the turn or the stop on screen is still ahead on the route, and how far it is.
        /// </summary>
        private static bool ShownAhead(out float metres)
        {
            metres = 0f;
            // An arrival stays ahead for as long as any route exists.
            if (_shown == NextStep.Arrive) { return Pts.Count >= 2; }
            metres = Metres(_shownAt, out var side);
            // The shown turn is dropped once it is within 0.5 m of the start, or once it lies more
            // than OnPath metres off the route, for example after a reroute.
            return metres > 0.5f && side < OnPath;
        }

        private static float Metres(Vector3 p) => Metres(p, out _);

        /// <summary>
        /// Metres along the route from its start to the point on it nearest p, and how far p is from it,
        /// within the look ahead.
        /// </summary>
        private static float Metres(Vector3 p, out float side)
        {
            var len = 0f;
            var best = 0f;
            var dist = float.MaxValue;

            // Segments that start beyond LookAhead are skipped. A point past that range snaps to
            // the nearest earlier segment.
            for (var i = 0; i + 1 < Pts.Count && len < LookAhead; i++)
            {
                var a = VizScene.Flat(Pts[i]);
                var d = VizScene.Flat(Pts[i + 1] - Pts[i]);
                var len2 = d.sqrMagnitude;
                var t = len2 < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(VizScene.Flat(p) - a, d) / len2);
                var dte = (a + d * t - VizScene.Flat(p)).magnitude;

                if (dte < dist)
                {
                    dist = dte;
                    best = len + Mathf.Sqrt(len2) * t;
                }

                len += Mathf.Sqrt(len2);
            }

            side = dist;
            return best;
        }

        private static int Closest(
          Il2CppSystem.Collections.Generic.List<Vector3> vp, Vector3 p, out float t)
        {
            var best = 0;
            var bestD = float.MaxValue;
            t = 0f;

            // This compares full 3D squared distances, unlike the flat measures used elsewhere.
            // Ties keep the earlier segment.
            for (var i = 0; i + 1 < vp.Count; i++)
            {
                var a = vp[i];
                var d = vp[i + 1] - a;
                var len = d.sqrMagnitude;
                var u = len < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, d) / len);
                var dist = (a + d * u - p).sqrMagnitude;

                if (dist < bestD) { bestD = dist; best = i; t = u; }
            }

            return best;
        }
    }
}
