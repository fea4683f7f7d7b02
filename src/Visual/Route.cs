using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.Math;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.AI;
using Yesla.Driving;
using UnityEngine;

namespace Yesla.Visual;

/// <summary>
/// The route the car's AI agent follows, drawn on the road as a band, plus the next turn or the
/// arrival and the distance to it. The agent's path is only read, never changed.
/// </summary>
internal static class Route
{
    private const float Lift = 0.06f;
    private const float Sample = 5f;       // metres between turn samples
    private const float TurnAngle = 40f;   // the smallest bend that counts as a turn
    private const float LookAhead = 600f;  // no call beyond this, and no arrival call on a way longer than it
    private const float FrontOffset = 2.3f;  // the band starts this far along the path from the car
    private const float StripStep = 2f;      // metres per strip vertex

    private static readonly List<Vector3> Strip = new();    // the strip vertices, reused every build
    /// <summary>
    /// The route from the car's nearest point on the path to the path's end.
    /// </summary>
    private static readonly List<Vector3> Pts = new();
    private static readonly List<Vector3> Samples = new();

    /// <summary>
    /// Where the car is along the path it is following, recorded by <see cref="Update"/>.
    /// </summary>
    private static float _carAlong;

    private const float SwitchAfter = 0.75f;     // a changed call has to hold this long before the sign swaps
    private const float OnPath = 4f;             // away from the path means elsewhere, not a new turn
    private static NextStep _shown;              // the sign shown now
    private static NextStep _pending;
    private static Vector3 _shownAt, _pendingAt;
    private static float _pendingSince;

    /// <summary>The HUD's idea of the road ahead.</summary>
    internal static VizInfo Update(LandVehicle car, Mesh band, float ahead, float width, Transform pin)
    {
        var info = new VizInfo();
        info.State = StateText(car, out bool driving);
        info.Driving = driving;

        // Destination and pin apply while this car is driven or the autopilot is ready.
        var active = driving || Autopilot.State == DriveState.Ready;
        info.Destination = active && Autopilot.Destination.HasValue ? Autopilot.DestinationLabel : string.Empty;

        Pts.Clear();
        var agent = car.Agent;
        // The path is only read while the agent is auto-driving. Otherwise the route stays empty,
        // the band is cleared and the pin falls back to the autopilot destination.
        var path = agent != null && agent.AutoDriving ? agent.path : null;
        var vp = path != null ? path.vectorPath : null;
        if (vp != null && vp.Count >= 2)
        {
            var carPos = car.transform.position;
            // The nearest point uses 3D distance, but the lengths summed below are horizontal.
            int seg = Closest(vp, carPos, out float segT);
            _carAlong = 0f;
            for (int j = 0; j < seg; j++) _carAlong += VizScene.Flat(vp[j + 1] - vp[j]).magnitude;
            _carAlong += VizScene.Flat(vp[seg + 1] - vp[seg]).magnitude * segT;

            // The route starts at the car's nearest point on the path.
            Pts.Add(Vector3.Lerp(vp[seg], vp[seg + 1], segT));
            for (int i = seg + 1; i < vp.Count; i++) Pts.Add(vp[i]);
        }

        float total = 0f;
        for (int i = 0; i + 1 < Pts.Count; i++) total += VizScene.Flat(Pts[i + 1] - Pts[i]).magnitude;
        BuildBand(band, ahead, width);
        info.RouteMetres = total;
        NextTurn(ref info, total);

        var dest = active ? Autopilot.Destination : null;
        // With a route, the pin goes to its last point rather than to the autopilot's destination.
        if (dest.HasValue && Pts.Count > 0) dest = Pts[Pts.Count - 1];
        pin.gameObject.SetActive(dest.HasValue);
        if (dest.HasValue) pin.position = dest.Value + Vector3.up * 1.6f + VizScene.Origin;
        return info;
    }

    /// <summary>
    /// Builds the band along the route, starting <see cref="FrontOffset"/> ahead of the car and
    /// running <paramref name="ahead"/> metres from there, resampled every <see cref="StripStep"/>
    /// metres, <paramref name="width"/> wide and lifted slightly above the path.
    /// </summary>
    private static void BuildBand(Mesh band, float ahead, float width)
    {
        Strip.Clear();

        float swept = 0f;                                     // path length already swept
        // Carried across segments, so vertices stay 2 m apart across waypoint boundaries. With
        // ahead = 50, vertices sit about 2.3, 4.3 … 52.3 m along, 26 in all.
        float from = FrontOffset;                                     // into the path the band reads from
        float end = FrontOffset + ahead;
        for (int i = 0; i + 1 < Pts.Count && from <= end; i++)
        {
            var a = Pts[i];
            var b = Pts[i + 1];
            float len = VizScene.Flat(b - a).magnitude;
            for (; from <= swept + len && from <= end; from += StripStep)
                Strip.Add(Vector3.Lerp(a, b, len < 0.001f ? 0f : (from - swept) / len));
            swept += len;
        }
        // The route ends before the band's reach, so close the band at the path's last point.
        if (Pts.Count > 1 && swept > FrontOffset && Strip.Count > 0 && swept < end)
            Strip.Add(Pts[Pts.Count - 1]);

        band.Clear();
        // Fewer than two vertices leave the band empty.
        if (Strip.Count < 2) return;

        var v = new Vector3[Strip.Count * 2];
        var uv = new Vector2[Strip.Count * 2];
        var tri = new int[(Strip.Count - 1) * 6];

        float done = 0f, shownLen = 0f;
        for (int i = 0; i + 1 < Strip.Count; i++) shownLen += VizScene.Flat(Strip[i + 1] - Strip[i]).magnitude;
        for (int i = 0; i < Strip.Count; i++)
        {
            // Spread across the average of the two segment directions.
            var seg0 = i > 0 ? VizScene.Flat(Strip[i] - Strip[i - 1]) : Vector3.zero;
            var seg1 = i + 1 < Strip.Count ? VizScene.Flat(Strip[i + 1] - Strip[i]) : Vector3.zero;
            var dir = (seg0.normalized + seg1.normalized).normalized;
            // At an end one direction is zero. At a hairpin the two cancel. Either way, fall back
            // to a single segment's direction.
            if (dir.sqrMagnitude < 0.01f) dir = seg1.sqrMagnitude > 0f ? seg1.normalized : seg0.normalized;
            // Cross(up, dir) points to the right of travel, so the even vertex is the left edge
            // (uv x 0).
            var side = Vector3.Cross(Vector3.up, dir) * (width * 0.5f);

            if (i > 0) done += seg0.magnitude;
            // Fraction of the shown length, not of the whole route.
            float t = shownLen > 0.01f ? done / shownLen : 0f;

            var lifted = Strip[i] + Vector3.up * Lift;
            v[i * 2] = lifted - side;
            v[i * 2 + 1] = lifted + side;
            uv[i * 2] = new Vector2(0f, t);                     // x across the strip, y 0 at the start to 1 at the end
            uv[i * 2 + 1] = new Vector2(1f, t);
        }
        for (int i = 0; i + 1 < Strip.Count; i++)
        {
            int o = i * 6, q = i * 2;
            // Clockwise seen from above, so the band faces up.
            tri[o + 0] = q;     tri[o + 1] = q + 2; tri[o + 2] = q + 1;
            tri[o + 3] = q + 1; tri[o + 4] = q + 2; tri[o + 5] = q + 3;
        }
        band.vertices = new (v);
        band.uv = new (uv);
        band.triangles = new (tri);
        band.RecalculateBounds();
    }

    /// <summary>
    /// Where a world point sits on this route: how far along it, and how far off it is, within the
    /// first 120 m. Segment projection rather than nearest waypoint, and the vertical is ignored.
    /// </summary>
    internal static bool Along(Vector3 p, out float along, out float side)
    {
        along = 0f;
        side = float.MaxValue;
        if (Pts.Count < 2) return false;
        float travelled = 0f;
        // Segments are only started within the first 120 m; the last one started may run past it.
        for (int i = 0; i + 1 < Pts.Count && travelled < 120f; i++)
        {
            var a = VizScene.Flat(Pts[i]);
            var seg = VizScene.Flat(Pts[i + 1] - Pts[i]);
            float lenSq = seg.sqrMagnitude;
            float f = lenSq < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(VizScene.Flat(p) - a, seg) / lenSq);
            float d = (a + seg * f - VizScene.Flat(p)).magnitude;
            if (d < side)
            {
                side = d;
                along = travelled + Mathf.Sqrt(lenSq) * f;
            }
            travelled += Mathf.Sqrt(lenSq);
        }
        // A point within 0.5 m of the route start counts as not on it.
        return along > 0.5f;
    }

    /// <summary>The read-out's state line.</summary>
    private static string StateText(LandVehicle car, out bool driving)
    {
        driving = Autopilot.DrivenCar != null && Autopilot.DrivenCar.Pointer == car.Pointer;
        if (driving) return Autopilot.State == DriveState.Parking ? "Parking" : "Assisted Driving";
        switch (Autopilot.State)
        {
            case DriveState.Ready:   return "Ready";
            case DriveState.Arrived: return "Arrived";
            case DriveState.Aborted: return "Driver in control";
        }
        return string.Empty;
    }

    /// <summary>
    /// The next step and its distance. A changed call has to hold for <see cref="SwitchAfter"/>
    /// seconds before the sign changes, so a call near the threshold does not flutter.
    /// </summary>
    private static void NextTurn(ref VizInfo info, float total)
    {
        Find(total, out var next, out var at);
        // Same arrow and within 15 m of where it was shown means the same call. None matches None
        // anywhere.
        bool still = next == _shown && (next == NextStep.None || VizScene.Flat(at - _shownAt).magnitude < 15f);
        // When nothing is shown, or the shown corner has been passed or left, the new call is
        // taken at once.
        if (!still && _shown != NextStep.None && ShownAhead(out float gone))
        {
            // The hold timer restarts when the pending call changes arrow or moves 15 m.
            if (next != _pending || (next != NextStep.None && VizScene.Flat(at - _pendingAt).magnitude >= 15f))
            { _pending = next; _pendingAt = at; _pendingSince = Time.unscaledTime; }
            if (Time.unscaledTime - _pendingSince < SwitchAfter)
            {
                // Keep counting down the one shown; the arrival counts down the whole route.
                info.Next = _shown;
                info.NextMetres = _shown == NextStep.Arrive ? total : gone;
                return;
            }
        }
        _shown = next; _shownAt = at;
        // Pending follows the shown call, so the next change starts a fresh hold.
        _pending = next; _pendingAt = at;
        info.Next = next;
        info.NextMetres = next == NextStep.Arrive ? total : next == NextStep.None ? 0f : Metres(at);
    }

    /// <summary>
    /// The first corner within reach and the arrow it calls for. The route is resampled every
    /// <see cref="Sample"/> metres and the angle between sample segments decides a turn.
    /// </summary>
    private static void Find(float total, out NextStep next, out Vector3 at)
    {
        next = NextStep.None;
        at = Vector3.zero;
        if (Pts.Count < 2) return;

        Samples.Clear();
        // Phase the samples by where the car has got to along the path, so they stay put as it drives.
        float start = _carAlong % Sample;
        // At most about 120 samples, plus the rest of the segment that crosses the limit.
        for (int i = 0; i + 1 < Pts.Count && Samples.Count * Sample < LookAhead; i++)
        {
            var a = Pts[i];
            var b = Pts[i + 1];
            float len = VizScene.Flat(b - a).magnitude;
            float t = Sample - start;
            // A zero-length segment adds no samples and carries start through unchanged, so t /
            // len never divides by zero.
            for (; t <= len; t += Sample) Samples.Add(Vector3.Lerp(a, b, t / len));
            // Distance from the last sample to this segment's end, carried into the next one.
            start = len - (t - Sample);
        }
        for (int i = 1; i + 2 < Samples.Count; i++)
        {
            // Compares segments a sample apart, so a bend spread over about 15 m still adds up. A
            // positive angle about up is a right turn.
            float angle = Vector3.SignedAngle(VizScene.Flat(Samples[i] - Samples[i - 1]),
                                              VizScene.Flat(Samples[i + 2] - Samples[i + 1]), Vector3.up);
            if (Mathf.Abs(angle) < TurnAngle) continue;
            next = angle > 0f ? NextStep.Right : NextStep.Left;
            at = Vector3.Lerp(Samples[i], Samples[i + 1], 0.5f);
            return;
        }
        // No corner within reach: a destination within LookAhead is the next step.
        if (total < LookAhead)
        {
            next = NextStep.Arrive;
            at = Pts[Pts.Count - 1];
        }
    }

    /// <summary>
    /// Metres to the shown corner, and whether it is still ahead on the route.
    /// </summary>
    private static bool ShownAhead(out float metres)
    {
        metres = 0f;
        // The arrival stays ahead as long as there is a route.
        if (_shown == NextStep.Arrive) return Pts.Count >= 2;
        metres = Metres(_shownAt, out float side);
        // A corner counts as ahead only if more than 0.5 m is left to it and it lies within OnPath
        // of the route.
        return metres > 0.5f && side < OnPath;
    }

    private static float Metres(Vector3 p) => Metres(p, out _);

    /// <summary>Metres along the route to the closest point of it, and how far off it that is.</summary>
    private static float Metres(Vector3 p, out float side)
    {
        float travelled = 0f;
        float bestTravelled = 0f;
        float best = float.MaxValue;
        // Segments starting beyond LookAhead are not searched.
        for (int i = 0; i + 1 < Pts.Count && travelled < LookAhead; i++)
        {
            var a = VizScene.Flat(Pts[i]);
            var seg = VizScene.Flat(Pts[i + 1] - Pts[i]);
            float lenSq = seg.sqrMagnitude;
            float t = lenSq < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(VizScene.Flat(p) - a, seg) / lenSq);
            float d = (a + seg * t - VizScene.Flat(p)).magnitude;
            if (d < best) { best = d; bestTravelled = travelled + Mathf.Sqrt(lenSq) * t; }
            travelled += Mathf.Sqrt(lenSq);
        }
        side = best;
        return bestTravelled;
    }

    /// <summary>
    /// Returns the start index of the nearest segment, so index + 1 is always valid. The caller
    /// ensures at least two points.
    /// </summary>
    private static int Closest(Il2CppSystem.Collections.Generic.List<Vector3> vp, Vector3 p, out float t)
    {
        int bestI = 0;
        float best = float.MaxValue;
        t = 0f;
        for (int i = 0; i + 1 < vp.Count; i++)
        {
            var a = vp[i];
            var seg = vp[i + 1] - a;
            float lenSq = seg.sqrMagnitude;
            float f = lenSq < 0.0001f ? 0f : Mathf.Clamp01(Vector3.Dot(p - a, seg) / lenSq);
            float d = (a + seg * f - p).sqrMagnitude;
            if (d < best) { best = d; bestI = i; t = f; }
        }
        return bestI;
    }
}
