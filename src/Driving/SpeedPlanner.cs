using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.AI;
using UnityEngine;

namespace Yesla.Driving
{
    internal static class SpeedPlanner
    {
        /// <summary>
        /// This buffer is reused by every Run and cleared by Resample, so whatever Ahead returns
        /// describes only the latest call.
        /// </summary>
        private static readonly List<Vector3> Samples = new List<Vector3>(128);
        internal struct Plan
        {
            internal float Kmh, CoastKmh;   // target this frame, and the same limits taken at the gentle coasting deceleration
            internal string Why;               // for the overlay
            internal Collider Blocker;         // what brought it short; null on an open road
            internal float BlockerAt;          // its range, so the brain can tell the same one apart
            internal float BlockerSpeed;       // its speed along her heading
            internal bool BlockerIsStopLine;   // a vehicle obstacle such as a red light's line
        }

        private const float Step = 2f;         // metres between samples
        private const int CurveWindow = 2;     // the bend at a sample is the angle between the legs this many either side
        private const float MinHorizon = 30f;
        private const float MaxHorizon = 180f; // farther cannot change what is done this frame
        private const float ReactionSeconds = 0.35f;
        private const float EndSpeed = 2.5f;
        private const float ArriveWithin = 3f;  // metres short of the end of the path
        private const float ProbeHeight = 1f;  // the probe runs this far above the path
        private const float ProbeRadius = 0.95f; // a touch less than half her width
        private const float JoinMetres = 8f;   // how long it takes her to settle onto the spline
        private const float CrossGap = 2.4f;   // metres a crossing vehicle's projected position may come to a sample
        private const float CrossSeconds = 3f; // how far ahead in time crossings are looked for
        private const float CrossRange = 50f;  // vehicles farther away than this are ignored
        private const float StopLineGap = 1.5f;   // she holds this short of a stop line
        private const float CrosswalkGap = 0.6f;  // and this back from the start of a crosswalk
        private const float StandingSpeed = 1f;   // metres a second below which a blocker counts as standing

        internal const float MinKmh = 8f;
        internal const float CoastDecel = 1f;
        internal const float SampleStep = 2f;

        internal static List<Vector3> Ahead => Samples;

        internal static Plan Run(LandVehicle car, VehicleAgent agent, Il2CppSystem.Collections.Generic.List<Vector3> pts, int seg, float lerp, DriveProfile p, float shift = 0f)
        {
            float v = Mathf.Abs(car.Speed_Kmh) / 3.6f;         // her speed in metres a second
            float reactionOnly = v * ReactionSeconds;
            // The look-ahead is stopping distance plus reaction distance plus 40 m, clamped to 30
            // to 180 m. At 20 m/s with BrakeDecel 4 that is 400/8 + 7 + 40 = 97 m.
            float horizon = Mathf.Clamp(v * v / (2f * p.BrakeDecel) + reactionOnly + 40f, MinHorizon, MaxHorizon);

            bool arriving = Resample(pts, seg, lerp, horizon, out float toEnd);
            // Without NoLimit there is no ceiling at the start, so zones, bends and stops alone
            // set the speed.
            float cap = p.NoLimit ? p.MaxKmh / 3.6f : float.MaxValue;
            string why = p.NoLimit ? "open road" : "limit";
            float comfort = cap;   // the same ceilings taken at CoastDecel, for CoastKmh

            // corners: the angle the road turns through between two samples CurveWindow either side is its bend over that span,
            // and the speed that bend is good for follows from that angle and the chord
            for (int i = 1; i + 1 < Samples.Count; i++)
            {
                Vector3 a = Samples[Mathf.Max(0, i - CurveWindow)], b = Samples[i], c = Samples[Mathf.Min(Samples.Count - 1, i + CurveWindow)];
                Vector3 inbound = b - a; inbound.y = 0f;
                Vector3 outbound = c - b; outbound.y = 0f;
                if (inbound.sqrMagnitude < 0.01f || outbound.sqrMagnitude < 0.01f) continue;
                float turn = Vector3.Angle(inbound, outbound) * Mathf.Deg2Rad; // the angle between the two, straight on being zero
                // Turns under about 1.1° are treated as straight, which keeps r finite.
                if (turn < 0.02f) continue;
                // The radius is the mean leg length divided by the turn in radians. Two 4 m legs
                // turning 0.2 rad give r = 20 m. With LateralAccel 3 that allows sqrt(60) ≈ 7.7
                // m/s.
                float r = (0.5f * (inbound.magnitude + outbound.magnitude)) / turn; // the radius of the bend - the angle is in radians now, and is not allowed near zero
                float bend = Mathf.Sqrt(p.LateralAccel * r);                        // the speed that radius is good for
                // Every ceiling is eased back by the reaction distance, because she covers that
                // ground before the brake acts.
                float allow = Reach(bend, i * Step - reactionOnly, p.BrakeDecel);
                comfort = Mathf.Min(comfort, Reach(bend, i * Step - reactionOnly, CoastDecel));
                if (allow < cap) { cap = allow; why = $"bend r={r:F0} m in {i * Step:F0} m"; }
            }

            if (arriving)
            {
                float allow = Reach(EndSpeed, toEnd - ArriveWithin - reactionOnly, p.BrakeDecel);
                comfort = Mathf.Min(comfort, Reach(EndSpeed, toEnd - ArriveWithin - reactionOnly, CoastDecel));
                if (allow < cap) { cap = allow; why = $"destination in {toEnd:F0} m"; }
            }
            if (Autopilot.DrivenCar != null && Autopilot.DrivenCar.Pointer == car.Pointer && Autopilot.LotSpotAhead != null)
            {
                Vector3 to = Autopilot.LotSpotAhead.Centre - car.transform.position; to.y = 0f;
                // She is held to LotApproach by the time she is 25 m from the spot's centre.
                const float LotApproach = 3.3333335f; float allow = Reach(LotApproach, to.magnitude - 25f - reactionOnly, p.BrakeDecel);
                comfort = Mathf.Min(comfort, Reach(LotApproach, to.magnitude - 25f - reactionOnly, CoastDecel));
                if (allow < cap) { cap = allow; why = $"parking in {to.magnitude:F0} m"; }
            }
            if (!p.NoLimit)
            for (int i = 4; i < Samples.Count; i += 4)     // every fourth sample is tested against the speed zones
            {
                float zone = ZoneKmh(Samples[i]) * p.LimitFactor / 3.6f; // the zone's limit at that point, scaled by the profile
                float allow = Reach(zone, i * Step - reactionOnly, p.BrakeDecel);
                comfort = Mathf.Min(comfort, Reach(zone, i * Step - reactionOnly, CoastDecel));
                if (allow < cap) { cap = allow; why = $"zone {zone * 3.6f:F0} km/h in {i * Step:F0} m"; }
            }

            // The probe range adds 12 m on top of stopping distance, and crosswalks are gathered
            // 10 m beyond that, so any walk a stop could land on is already known.
            float standGap = v * v / (2f * p.BrakeDecel) + reactionOnly + p.StopGap + 12f; // stopping distance plus a margin
            FindWalks(standGap + 10f);
            float header = car.BoundingBoxDimensions.z * 0.5f; // half her length, so the line she is held at is the bumper's, not the middle's
            Plan result = default;

            if (Obstacle(car, p, standGap, shift, out float hitAt, out float hitGap, out float hitSpeed, out string hitWhat, out Collider hitWhich, out bool hitStopLine))
            {
                result.Blocker = hitWhich;
                result.BlockerAt = hitAt;
                result.BlockerSpeed = hitSpeed;
                result.BlockerIsStopLine = hitStopLine;
                float stopAt = hitAt - hitGap;           // where on her planned line she comes to stand
                // A stop is only moved off a crosswalk when the blocker is standing. A moving
                // blocker sets a speed to match rather than a place to stop.
                if (hitSpeed < StandingSpeed && OffWalk(ref stopAt, header, v, p.BrakeDecel, reactionOnly)) hitWhat += ", waiting before the crossing"; // the stop comes short of the crosswalk too, when there is room to
                float allow = Reach(hitSpeed, stopAt - reactionOnly, p.BrakeDecel);
                comfort = Mathf.Min(comfort, Reach(hitSpeed, stopAt - reactionOnly, CoastDecel));
                if (allow < cap) { cap = allow; why = $"{hitWhat} in {hitAt:F0} m"; }
            }
            if (Crossing(car, v, standGap, out float crossAt, out string crossWhat))
            {
                float stopAt = crossAt - p.StopGap;       // held StopGap short of where the tracks meet
                if (OffWalk(ref stopAt, header, v, p.BrakeDecel, reactionOnly)) crossWhat += ", waiting before the crossing"; // and back from a crosswalk, when there is room to
                float allow = Reach(0f, stopAt - reactionOnly, p.BrakeDecel);
                comfort = Mathf.Min(comfort, Reach(0f, stopAt - reactionOnly, CoastDecel));
                if (allow < cap) { cap = allow; why = $"{crossWhat} in {crossAt:F0} m"; }
            }

            // The reported speed never falls below MinKmh, even when a stop asks for zero. The
            // stop itself is left to whatever reads Blocker.
            result.Kmh = Mathf.Max(MinKmh, cap * 3.6f);
            result.CoastKmh = Mathf.Max(MinKmh, comfort * 3.6f);
            result.Why = why;
            return result;
        }

        // the speed whose brake, at this deceleration, brings her to target by the end of this much road
        private static float Reach(float target, float distance, float decel) => Mathf.Sqrt(target * target + 2f * decel * Mathf.Max(0f, distance));

        // road ahead in Step-metre pieces; returns whether the end of the spline comes within the horizon
        private static bool Resample(Il2CppSystem.Collections.Generic.List<Vector3> pts, int seg, float lerp, float horizon, out float toEnd)
        {
            Samples.Clear();
            int n = pts.Count;
            // This needs seg + 1 < pts.Count. The first sample is her projected spot on the
            // current segment.
            Vector3 at = Vector3.Lerp(pts[seg], pts[seg + 1], lerp);
            Samples.Add(at);
            float sofar = 0f, into = 0f;
            int next = seg + 1;
            while (next < n && sofar < horizon)
            {
                Vector3 to = pts[next];
                float gap = Vector3.Distance(at, to);
                // The into value carries the part of a Step already covered from earlier points,
                // so samples stay Step apart along the path even across short segments. The gap
                // check stops a division by a zero-length segment.
                if (into + gap >= Step && gap > 0.0001f)
                {
                    at = Vector3.Lerp(at, to, (Step - into) / gap);
                    Samples.Add(at);
                    sofar += Step;
                    into = 0f;
                }
                else
                {
                    into += gap;
                    at = to;
                    next++;
                }
            }
            // The distance runs from the first sample to the last point reached. It is only the
            // distance to the end of the path when the loop ran out of points.
            toEnd = sofar + into;
            // This is true when the path ran out before the horizon did, which means the end of
            // the route lies within reach.
            return next >= n;
        }

        // a SphereCast down each leg of the road ahead in turn; the nearest hit on the first leg that has one is the blocker
        private static bool Obstacle(LandVehicle car, DriveProfile p, float range, float shift, out float at, out float gap, out float otherSpeed, out string what, out Collider blocker, out bool stopLine)
        {
            at = float.MaxValue; gap = 0f; otherSpeed = 0f; what = string.Empty; blocker = null; stopLine = false;
            VehicleAgent agent = car.Agent;        // for its sensor's mask
            // -5 clears only bit 2, the Ignore Raycast layer.
            int mask = agent != null && agent.sensor_FM != null ? (int)agent.sensor_FM.checkMask : -5; // every layer bar Ignore Raycast
            Transform self = car.transform;
            Transform riders = car.HumanoidColliderContainer != null ? car.HumanoidColliderContainer.transform : null; // the colliders of those riding in her
            Vector3 fwd = self.forward;
            Vector3 settle = self.position - Samples[0]; settle.y = 0f; // her offset from the spline, faded out over JoinMetres

            // each leg spans two samples
            for (int i = 0; i + 2 < Samples.Count && i * Step < range; i += 2)
            {
                // Each leg is shifted sideways by her present offset from the spline, blending
                // into the requested shift, so the probe follows where she will actually drive.
                Vector3 start = Samples[i] + Join(settle, i, Left(i) * shift) + Vector3.up * ProbeHeight;
                Vector3 leg = Samples[i + 2] + Join(settle, i + 2, Left(i + 2) * shift) + Vector3.up * ProbeHeight - start;
                float length = leg.magnitude;
                if (length < 0.01f) continue;
                var hits = Physics.SphereCastAll(start, ProbeRadius, leg / length, length, mask, QueryTriggerInteraction.Collide);
                for (int k = 0; k < hits.Length; k++)
                {
                    RaycastHit raw = hits[k];
                    Collider hit = raw.collider;
                    if (hit == null) continue;
                    Transform there = hit.transform;
                    if (there.IsChildOf(self)) continue;                 // her own colliders
                    if (riders != null && there.IsChildOf(riders)) continue; // the bodies riding in her
                    // Unity reports a zero distance and a zero point for colliders the sweep
                    // already overlaps at its start.
                    bool inside = raw.distance <= 0f && raw.point == Vector3.zero; // the sweep began inside this collider
                    float leave = p.StopGap;
                    // a vehicle obstacle counts unless it is a light she ignores or a one-sided one faced from behind; anything else must be solid, and not ground she is driving over
                    VehicleObstacle o = hit.GetComponentInParent<VehicleObstacle>();
                    if (o != null)
                    {
                        // A one-sided obstacle only counts when its back faces her heading, so she
                        // is stopped by lights that face her and not by those for the opposite
                        // lane.
                        if ((o.type == VehicleObstacle.EObstacleType.TrafficLight && p.IgnoreTrafficLights) || (!o.twoSided && Vector3.Angle(-o.transform.forward, fwd) > 90f)) continue;
                        leave = StopLineGap;
                    }
                    else if (hit.isTrigger || (hit.attachedRigidbody == null && (inside || raw.normal.y > 0.7f))) continue;
                    float ahead = i * Step + (inside ? 0f : raw.distance);    // a cast that begins inside a collider reports no distance, so it counts from the leg's start
                    if (ahead >= at) continue;
                    at = ahead; gap = leave; blocker = hit;
                    stopLine = o != null;
                    Rigidbody rb = hit.attachedRigidbody;                  // what it is doing along her road
                    // Only the part of its motion along her heading counts, and never below zero.
                    // Oncoming or kinematic bodies count as standing.
                    otherSpeed = rb != null && !rb.isKinematic ? Mathf.Max(0f, Vector3.Dot(rb.velocity, fwd)) : 0f;
                    what = o != null ? (o.type == VehicleObstacle.EObstacleType.TrafficLight ? "red light" : "obstacle " + o.name) : hit.name;
                }
                // Legs are tested nearest first, so the first leg with any hit holds the nearest
                // blocker and the farther legs are skipped.
                if (at < float.MaxValue) return true; // the nearest leg with something on it is what is met first
            }
            return false;
        }

        // for each crosswalk the path clips within range, where the clip begins and ends, in metres ahead
        private static readonly List<Vector2> Walks = new List<Vector2>();


        private static void FindWalks(float range)
        {
            Walks.Clear();
            List<Crosswalks.Walk> all = Crosswalks.All;
            if (all.Count == 0 || Samples.Count < 2) return;
            Vector3 from = Samples[0];
            for (int i = 0; i < all.Count; i++)
            {
                Crosswalks.Walk w = all[i];
                Vector3 to = w.Centre - from; to.y = 0f;
                if (to.magnitude > range + w.HalfAcross) continue;
                float inAt = -1f, outAt = -1f;
                // For each walk, inAt is the first point where the path enters it and outAt is the
                // last point where it leaves. A path that clips the same walk twice yields one
                // span covering both.
                for (int k = 0; k + 1 < Samples.Count && k * Step < range; k++)
                {
                    if (!Crosswalks.Clip(w, Samples[k], Samples[k + 1], out float inFrac, out float outFrac)) continue;
                    if (inAt < 0f) inAt = (k + inFrac) * Step;
                    outAt = (k + outFrac) * Step;
                }
                if (inAt >= 0f) Walks.Add(new Vector2(inAt, outAt));
            }
        }

        // moves a stop that would leave her on a crosswalk back to before it, and says whether it did
        private static bool OffWalk(ref float stop, float halfLength, float v, float a, float reaction)
        {
            for (int i = 0; i < Walks.Count; i++)
            {
                Vector2 w = Walks[i];
                // Her body spans stop ± halfLength. She only overlaps a walk if the front passes
                // the walk's start less CrosswalkGap while the back is still short of its end.
                if (stop + halfLength <= w.x - CrosswalkGap || stop - halfLength >= w.y) continue;
                float back = w.x - CrosswalkGap - halfLength;
                // When there is no stopping distance left before the walk, the stop stays where it
                // was.
                if (back < v * v / (2f * a) + reaction) return false; // too close to stop short of it at her speed
                stop = back;
                return true;
            }
            return false;
        }

        // blends her offset from the spline into the lateral shift over the first JoinMetres of road
        private static Vector3 Join(Vector3 off, int k, Vector3 shift)
        {
            // The blend is 0 at sample 0 and reaches 1 at JoinMetres. With Step 2 and JoinMetres 8
            // it is full from sample 4 onward.
            float f = Mathf.Min(1f, k * Step / JoinMetres);
            return off * (1f - f) + shift * f;
        }

        // the unit vector to the left of the leg starting at sample k, in the horizontal plane
        internal static Vector3 Left(int k)
        {
            // The index is clamped, so the last sample uses the final leg. Coincident samples give
            // a zero vector, which means no shift.
            int i = Mathf.Clamp(k, 0, Samples.Count - 2);
            Vector3 d = Samples[i + 1] - Samples[i];
            d.y = 0f;
            if (d.sqrMagnitude < 1e-6f) return Vector3.zero;
            d.Normalize();
            return new Vector3(-d.z, 0f, d.x);
        }

        // other vehicles moving across her path: the nearest sample their projected position reaches when she gets there
        private static bool Crossing(LandVehicle car, float v, float range, out float at, out string what)
        {
            at = float.MaxValue; what = string.Empty;
            Il2CppSystem.Collections.Generic.List<LandVehicle> all = NetworkSingleton<VehicleManager>.InstanceExists ? NetworkSingleton<VehicleManager>.Instance.AllVehicles : null;
            if (all == null || Samples.Count < 3) return false;
            Vector3 here = car.transform.position, fwd = car.transform.forward; fwd.y = 0f; fwd.Normalize();
            // A floor of 3 m/s keeps arrival times finite and short when she is standing or
            // crawling.
            float headway = Mathf.Max(v, 3f);
            float gapSqr = CrossGap * CrossGap;
            for (int j = 0; j < all.Count; j++)
            {
                LandVehicle them = all[j];
                if (them == null || them.Pointer == car.Pointer || them.Rb == null) continue;
                Vector3 theirPos = them.transform.position;
                if ((theirPos - here).sqrMagnitude > CrossRange * CrossRange) continue; // past CrossRange
                Vector3 velocity = them.Rb.velocity; velocity.y = 0f;
                float sp = velocity.magnitude;
                // Vehicles slower than 2 m/s, and those heading within about 45° of her way, are
                // left to the obstacle probe.
                if (sp < 2f) continue;
                if (Vector3.Dot(velocity / sp, fwd) > 0.7f) continue; // going her way
                for (int k = 2; k < Samples.Count && k * Step < range; k += 2)
                {
                    // Her arrival time assumes her present speed holds. Their position assumes
                    // their velocity holds.
                    float reachIn = k * Step / headway;                  // how long she needs to reach this much road
                    if (reachIn > CrossSeconds) break;                  // past that the crossing is too far off to judge
                    Vector3 theyAt = theirPos + velocity * reachIn;
                    theyAt.y = 0f;
                    Vector3 diff = theyAt - Samples[k]; diff.y = 0f;
                    if (diff.sqrMagnitude > gapSqr) continue;
                    if (k * Step < at) { at = k * Step; what = "crossing " + them.VehicleName; }
                    // Only the first sample a vehicle's projection reaches is kept, so each
                    // vehicle adds at most one meeting point.
                    break;
                }
            }
            return at < float.MaxValue;
        }

        // the limit of the first zone whose collider bounds contain the point, or the unmarked speed
        internal static float ZoneKmh(Vector3 at)
        {
            Il2CppSystem.Collections.Generic.List<SpeedZone> zones = SpeedZone.speedZones;
            for (int k = 0; zones != null && k < zones.Count; k++)
            {
                SpeedZone z = zones[k];
                // Zones are tried in list order, and overlapping zones resolve to the first one
                // listed. The test uses axis-aligned bounds rather than the collider's true shape.
                if (z != null && z.col != null && z.col.bounds.Contains(at)) return z.speed;
            }
            return VehicleAgent.UnmarkedSpeed;
        }
    }
}
