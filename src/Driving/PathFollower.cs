/*
 * Takes over steering, speed and stuck-car handling for vehicles registered through Attach, as a
 * Harmony postfix on the road AI's infrequent update, so what it assigns to the agent's steer and
 * target speed is what stands. Each tick, Drive finds the car on the smoothed path and reruns the
 * speed planner a few times a second. It then blends sideways offsets for bends, passes and nearby
 * obstacles, and steers by pure pursuit towards a point ahead. A Follow record per car, keyed by
 * the vehicle's native pointer, carries all state between ticks, including the current Manoeuvre.
 * Watchdogs move a car into reversing, bypassing or turning round, and call its give-up callback
 * once when reverses, turn moves or a checkpoint wait run out. LateTick runs each frame afterwards
 * and writes the throttle those manoeuvres need.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Math;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.Police;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.AI;
using SmoothedPath = Il2CppScheduleOne.Math.PathSmoothingUtility.SmoothedPath;

namespace Yesla.Driving
{
    /// <summary>
    /// Replaces vanilla's way of following the path its road AI computed.
    /// <para>
    /// Runs after the agent's infrequent tick, so what is assigned there is
    /// what the wheels get. Vanilla's own reverse manoeuvre is stopped; the
    /// follower reverses, turns round in moves and passes parked obstacles
    /// itself, and gives the drive up when a car stays stuck.
    /// </para>
    /// </summary>
    [HarmonyPatch(typeof(VehicleAgent), nameof(VehicleAgent.InfrequentUpdate))]
    internal static partial class PathFollower
    {
        // --- tuning ---
        private const float MinLookahead = 4f;
        /// <summary>
        /// Metres of pursuit lookahead added per m/s of speed: at 36 km/h (10 m/s) the lookahead is
        /// 4 + 7 = 11 m.
        /// </summary>
        private const float LookaheadPerMs = 0.7f;
        private const float MaxLookahead = 20f;
        /// <summary>
        /// Fraction cut from the lookahead when the bend ahead has a lower comfortable speed than
        /// the car's; 11 m becomes 7.15 m, never less than BendLookahead.
        /// </summary>
        private const float MaxCut = 0.35f;
        private const float BendLookahead = 3f;
        /// <summary>
        /// Seconds between speed plans; in between, the cached plan in Follow is used.
        /// </summary>
        private const float PlanSeconds = 0.1f;
        /// <summary>
        /// Segments searched behind and ahead of the last known progress when the car is relocated
        /// on the path.
        /// </summary>
        private const int SearchBack = 2;
        private const int SearchAhead = 25;
        /// <summary>
        /// Steering lock in degrees at a crawl and at speed, blended linearly between
        /// CrawlLockBelowKmh and SpeedLockFromKmh.
        /// </summary>
        private const float CrawlLock = 45f;
        private const float SpeedLock = 35f;
        private const float CrawlLockBelowKmh = 10f;
        private const float SpeedLockFromKmh = 30f;
        private const float SteerFollowRate = 8f;
        /// <summary>
        /// Bend swing: metres towards a bend's outside, taken from SwingFrom metres before a bend
        /// tighter than SwingRadius, dropped inside SwingUntil metres, and changed at SwingRate
        /// m/s.
        /// </summary>
        private const float SwingOut = 0.6f;
        private const float SwingFrom = 18f;
        private const float SwingUntil = 3f;
        private const float SwingRadius = 15f;
        private const float SwingRate = 0.8f;
        private const float ReverseTurnAbove = 20f;
        /// <summary>
        /// Seconds of throttle with speed asked for and no movement before a car counts as wedged.
        /// </summary>
        private const float WedgedSeconds = 1.5f;
        /// <summary>
        /// Below this many metres to the front obstacle, a bypass is preceded by a reverse.
        /// </summary>
        private const float SwingOutRoom = 2.5f;
        /// <summary>
        /// A reverse ends after this many metres, after ReverseSeconds, or on a rear sensor hit
        /// within 1 m, whichever comes first.
        /// </summary>
        private const float ReverseDistance = 2.5f;
        private const float ReverseSeconds = 3.5f;
        private const float ReverseSpeedKmh = 5f;
        private const float ReverseThrottle = 1f;
        /// <summary>
        /// Heading error in degrees beyond which a slow car turns round in moves; TurnDone is the
        /// error below which the turn ends.
        /// </summary>
        private const float TurnAbove = 110f;
        private const float TurnDone = 30f;
        private const float TurnBelowKmh = 10f;
        private const float TurnKmh = 5f;
        private const float TurnBackKmh = 4f;
        /// <summary>
        /// Longest forward and backward move of a turn, in metres, and the time limit for one move.
        /// </summary>
        private const float TurnForwardMax = 7f;
        private const float TurnBackMax = 4f;
        private const float TurnStepSeconds = 7f;
        /// <summary>
        /// A turn move stops when the sweep finds something closer than this many metres in its
        /// direction of travel.
        /// </summary>
        private const float TurnClearance = 0.5f;
        private const float TurnThrottle = 0.6f;
        /// <summary>
        /// A turn that has not lined up after this many moves gives the drive up.
        /// </summary>
        private const int MaxTurnSteps = 7;
        /// <summary>
        /// Seconds pinned at a corner obstacle before the car reverses or turns round.
        /// </summary>
        private const float HeldSeconds = 2f;
        // --- avoiding ---
        private const float AvoidMargin = 0.6f;
        /// <summary>
        /// Widest sideways shift, in metres, a pass may take; a wider one is refused.
        /// </summary>
        private const float AvoidMax = 3.4f;
        /// <summary>
        /// Obstacles nearer than this many metres start no pass.
        /// </summary>
        private const float AvoidMinAhead = 5f;
        /// <summary>
        /// Speed cap while shifted round an obstacle.
        /// </summary>
        private const float AvoidKmh = 25f;
        /// <summary>
        /// Metres beyond the obstacle's far end, plus both half lengths, before the car moves back
        /// into its lane.
        /// </summary>
        private const float AvoidPassed = 1.5f;
        /// <summary>
        /// Metres past the obstacle within which an oncoming car blocks the pass.
        /// </summary>
        private const float AvoidOncoming = 45f;
        /// <summary>
        /// The bypass manoeuvre's fixed left offset, its length in metres, and its speed cap.
        /// </summary>
        private const float BypassOffset = 2.6f;
        private const float BypassLength = 14f;
        private const float BypassSpeedKmh = 8f;
        /// <summary>
        /// Corner sweep interval, the deceleration in m/s² used to cap speed before a corner hit,
        /// the sweep reach, and the gap kept in front of the hit.
        /// </summary>
        private const float CornerSeconds = 0.1f;
        private const float CornerBrake = 2.5f;
        private const float CornerReach = 8f;
        private const float CornerGap = 0.5f;
        /// <summary>
        /// Coasting applies only above RollFloorKmh and, while braking, within RollBandKmh above
        /// the target.
        /// </summary>
        private const float RollBandKmh = 6f;
        private const float RollFloorKmh = 12f;
        /// <summary>
        /// Corner nudge: up to 1 m away from the side that was hit, reached at 2 m/s and relaxed at
        /// 0.5 m/s.
        /// </summary>
        private const float NudgeMetres = 1f;
        private const float NudgeRate = 2f;
        private const float NudgeRelax = 0.5f;
        /// <summary>
        /// Rate in m/s at which the combined sideways offset follows its wanted value.
        /// </summary>
        private const float OffsetRate = 1.5f;
        /// <summary>
        /// Reverses allowed before giving up; the count clears after ProgressResetsReverses metres
        /// of following away from the last one.
        /// </summary>
        private const int MaxReverses = 3;
        /// <summary>
        /// Also the minimum interval between logs of vanilla reverses stopped.
        /// </summary>
        private const float CheckpointGiveUpSeconds = 10f;
        private const float ProgressResetsReverses = 10f;
        /// <summary>
        /// Climb angle in degrees above which speed is capped at RampKmh.
        /// </summary>
        private const float RampDeg = 40f;
        private const float RampKmh = 12f;
        // --- logging ---
        private const float CteWarn = 1.5f;

        /// <summary>
        /// Hands a car to the pure pursuit steering.
        /// <para>
        /// The profile decides how it drives; it reaches the agent through the
        /// <see cref="DriveFlags"/> vanilla reads while planning. Called each
        /// attach so the drive follows the profile given here.
        /// </para>
        /// </summary>
        internal static void Attach(LandVehicle car, string who, DriveProfile profile,
            Action<string> giveUp, bool driverless = false)
        {
            // A null car is logged and nothing is registered.
            if (car == null)
            {
                Core.Log.Warning($"[PathFollower] attach for {who} with no car - nothing to steer.");
                return;
            }
            if (profile == null) profile = DriveProfile.Standard;

            // On a reattach, the rate recorded at the first attach is kept, because the agent now
            // holds SteerFollowRate and Detach must put back the earlier value. -1 records that
            // there was no agent to read it from.
            float vanilla = Cars.TryGetValue(car.Pointer, out var known) ? known.VanillaFollowRate
                : (car.Agent != null ? car.Agent.steerTargetFollowRate : -1f);
            // Each attach builds a fresh Follow, so every manoeuvre, wait and reverse counter
            // starts at zero and the car begins in Follow.
            Cars[car.Pointer] = new Follow
            {
                Who = who, Car = car, GiveUp = giveUp, Profile = profile,
                Driverless = driverless,
                VanillaFollowRate = vanilla,
            };

            if (car.Agent != null)
            {
                // No speed has been planned yet, so the profile's top speed seeds the overridden
                // speed.
                ApplyFlags(car.Agent, profile, profile.MaxKmh);
                // The agent uses SteerFollowRate for as long as the car is followed; Detach
                // restores the recorded rate.
                car.Agent.steerTargetFollowRate = SteerFollowRate;
            }
            else
            {
                Core.Log.Warning($"[PathFollower] {car.VehicleName} has no road AI - the steering rate stays as it is.");
            }

            Core.Log.Msg($"[PathFollower] {who} drives {car.VehicleName} with the {profile.Label} profile.");
        }

        /// <summary>
        /// Changes what a followed car drives with, without a reattach.
        /// No-op for a car that is not being followed.
        /// </summary>
        internal static void ChangeProfile(LandVehicle car, DriveProfile profile)
        {
            // A null car or profile, or a car not in Cars, only logs.
            if (car == null || profile == null || !Cars.TryGetValue(car.Pointer, out var f))
            {
                Core.Log.Warning("[PathFollower] profile change for a car that is not followed - nothing to change.");
                return;
            }
            // Handing over the same profile instance does nothing and writes no log.
            if (ReferenceEquals(f.Profile, profile)) return;

            Core.Log.Msg($"[PathFollower] {f.Who} switches from {f.Profile.Label} to {profile.Label}.");
            f.Profile = profile;
            // Zero makes the next Drive tick replan straight away with the new profile.
            f.NextPlan = 0f;
            // The last planned speed is passed, so a no-limit profile keeps the current plan as
            // its overridden speed.
            if (car.Agent != null) ApplyFlags(car.Agent, profile, f.PlanKmh);
        }

        /// <summary>What the car is driving with, or null.</summary>
        internal static DriveProfile ProfileFor(LandVehicle car)
        {
            return car != null && Cars.TryGetValue(car.Pointer, out var f) ? f.Profile : null;
        }

        /// <summary>The profile of the followed car whose road AI has <paramref name="seeker"/>,
        /// or null.</summary>
        internal static DriveProfile ProfileForRoadSeeker(IntPtr seeker)
        {
            // Linear scan; the first followed car whose agent's road seeker has this native
            // pointer wins.
            foreach (Follow f in Cars.Values)
            {
                VehicleAgent ag = f.Car != null ? f.Car.Agent : null;
                if (ag != null && ag.roadSeeker != null && ag.roadSeeker.Pointer == seeker) return f.Profile;
            }
            return null;
        }

        /// <summary>
        /// Writes the profile into the agent's drive flags. Vanilla's turn-based slowing is
        /// switched off, because the speed comes from the speed planner here.
        /// </summary>
        private static void ApplyFlags(VehicleAgent agent, DriveProfile p, float plannedKmh)
        {
            DriveFlags flags = agent.Flags;
            flags.TurnBasedSpeedReduction = false;
            flags.IgnoreTrafficLights = p.IgnoreTrafficLights;
            flags.SpeedLimitMultiplier = p.LimitFactor;
            flags.OverrideSpeed = p.NoLimit;
            // With no limit, the overridden speed is the given speed, floored at
            // SpeedPlanner.MinKmh.
            if (p.NoLimit) flags.OverriddenSpeed = Mathf.Max(SpeedPlanner.MinKmh, plannedKmh);
        }

        /// <summary>
        /// Gives the car back to vanilla's steering, with the rate it started with.
        /// <para>No-op for a car that is not being followed.</para>
        /// </summary>
        internal static void Detach(LandVehicle car)
        {
            if (car == null) return;
            // Only a recorded rate above zero is restored, so a car that had no agent at its first
            // attach keeps whatever rate it has.
            if (Cars.TryGetValue(car.Pointer, out var f) && f.VanillaFollowRate > 0f
                && car.Agent != null)
            {
                car.Agent.steerTargetFollowRate = f.VanillaFollowRate;
            }
            // Removed in every case, so the postfix and LateTick stop touching the car.
            Cars.Remove(car.Pointer);
        }

        /// <summary>
        /// Who is driving a car along the road from <paramref name="start"/> to
        /// <paramref name="end"/>, or null.
        /// </summary>
        internal static string WhoseRoute(Vector3 start, Vector3 end)
        {
            // Matches a car whose agent front is within 10 m of the start and whose target is
            // within 25 m of the end; the first match in dictionary order is returned.
            foreach (Follow f in Cars.Values)
            {
                VehicleAgent ag = f.Car != null ? f.Car.Agent : null;
                if (ag == null) continue;
                if ((ag.frontOfVehiclePosition - start).sqrMagnitude > 100f) continue;  // 10 m
                if ((ag.TargetLocation - end).sqrMagnitude > 625f) continue;  // 25 m
                return f.Who;
            }
            return null;
        }

        /// <summary>
        /// What the pursuit steering last decided for a followed car, or
        /// empty.
        /// </summary>
        internal static string LastLineFor(LandVehicle car)
        {
            return car != null && Cars.TryGetValue(car.Pointer, out var f)
                ? f.LastLine : string.Empty;
        }

        /// <summary>
        /// Runs after each VehicleAgent.InfrequentUpdate. Only cars in Cars that are auto-driving
        /// and not kinematic are steered; the rest keep what vanilla set.
        /// </summary>
        private static void Postfix(VehicleAgent __instance)
        {
            try
            {
                // Cheap exit for the common case of no followed cars.
                if (Cars.Count == 0) return;
                LandVehicle car = __instance.vehicle;
                if (car == null || !Cars.TryGetValue(car.Pointer, out Follow f)) return;
                if (!__instance.AutoDriving || __instance.KinematicMode) return;
                // Vanilla's sweep-test stop does not hold a followed car.
                __instance.sweepTestFailedTime = -1000f;

                // Reversing is handled here, not by vanilla's reverse manoeuvre.
                if (__instance.reverseCoroutine != null)
                {
                    // Stopped on every tick where the coroutine exists, so vanilla's reverse never
                    // runs alongside the Reverse manoeuvre.
                    __instance.StopReversing();
                    f.VanillaReversesStopped++;
                    // Log throttled to one per CheckpointGiveUpSeconds, showing the running count.
                    if (Time.time - f.LastReverseStopLog > CheckpointGiveUpSeconds)
                    {
                        f.LastReverseStopLog = Time.time;
                        Core.Log.Msg($"[PathFollower] stopped vanilla's reverse manoeuvre ({f.VanillaReversesStopped} so far), Yesla handles reversing.");
                    }
                }

                SmoothedPath path = __instance.path;
                // Fewer than two points give no segment to steer along, so the tick is left to
                // vanilla.
                if (path == null || path.vectorPath == null || path.vectorPath.Count < 2)
                    return;

                Drive(f, __instance, car, path);
            }
            catch (Exception e)
            {
                // An exception ends only this tick; the car stays in Cars and is tried again next
                // tick.
                Core.Log.Error($"[PathFollower] steering failed, vanilla steering stays in charge this tick: {e}");
            }
        }

        /// <summary>
        /// One tick of the drive: where the car is on the path, the manoeuvre under way, the speed
        /// planned ahead, the sideways offset, and the pure pursuit steer towards a point ahead.
        /// </summary>
        private static void Drive(Follow f, VehicleAgent agent, LandVehicle car, SmoothedPath path)
        {
            float now = Time.time;
            // The first tick of a drive has no time step yet.
            float dt = f.LastTick > 0f ? Mathf.Min(now - f.LastTick, 0.5f) : 0f;
            // dt is capped at 0.5 s, so a long gap between ticks moves offsets and timers by at
            // most half a second's worth.
            f.LastTick = now;
            var pts = path.vectorPath;
            Vector3 pos = car.transform.position;

            // A new path is searched from its start; after that only near where the car was.
            if (!ReferenceEquals(f.Path, path))
            {
                f.Path = path;
                f.Progress = 0;
                f.OnLine = false;
            }
            // Window from Progress - 2 to Progress + 25: at Progress 10, segments 8 to 35 are
            // searched, clamped to the path. lerp is the fraction along the found segment.
            int seg = Closest(pts, pos, f.Progress - SearchBack, f.Progress + SearchAhead, out float lerp);
            // Enough good road since the last reverse forgives the reverses before it.
            if (f.Reverses > 0 && Vector3.Distance(pos, f.LastReverseAt) > ProgressResetsReverses && f.Manoeuvre == Manoeuvre.Follow)
                f.Reverses = 0;
            // Progress tracks the found segment in every manoeuvre, including Reverse and Turn.
            f.Progress = seg;
            // Degrees from the car's heading to the path 8 m ahead; positive means the path lies
            // to the right, as Unity's SignedAngle about up turns clockwise.
            float headingError = HeadingError(path, car, pos, seg, lerp);
            float kmh = car.Speed_Kmh;

            // Reverse and Turn take over the whole tick, so no planning, offsets, corner sweep or
            // watchdogs run while either lasts.
            if (f.Manoeuvre == Manoeuvre.Reverse)
            {
                Reverse(f, agent, car, now, headingError);
                return;
            }
            if (f.Manoeuvre == Manoeuvre.Turn)
            {
                Turn(f, agent, car, now, dt, headingError, pos);
                return;
            }
            // The path lies behind a car that is barely moving: it turns round in moves.
            if (Mathf.Abs(headingError) > TurnAbove && Mathf.Abs(kmh) < TurnBelowKmh)
            {
                StartTurn(f, car, headingError, $"the path is {Mathf.Abs(headingError):F0} deg off");
                return;
            }

            // The speed plan and the avoid check are refreshed every PlanSeconds; the steer below
            // is still computed every tick.
            if (now >= f.NextPlan)
            {
                f.NextPlan = now + PlanSeconds;
                SpeedPlanner.Plan plan = SpeedPlanner.Run(car, agent, pts, seg, lerp, f.Profile, f.Offset);
                // Kept for the ticks in between; CoastKmh is also read by Roll in LateTick.
                f.PlanKmh = plan.Kmh;
                f.CoastKmh = plan.CoastKmh;
                f.PlanWhy = plan.Why;
                // Something standing in the lane ahead is passed on the left, or waited behind.
                if (f.Manoeuvre == Manoeuvre.Follow) UpdateAvoid(f, car, plan, pos);
                // The plan never asks for less than its floor; a standing blocker with the plan at
                // its floor means the car is at the stop the plan made for it. A pass moves round
                // what stands in the lane; only a stop line or a checkpoint stops it.
                f.Stopped = plan.Blocker != null && plan.BlockerSpeed < 1f && plan.Kmh <= SpeedPlanner.MinKmh
                    && (f.Manoeuvre != Manoeuvre.Bypass || plan.BlockerIsStopLine);
            }

            // A pass round a parked car runs for its length at a crawl, then the car follows again.
            float want = f.Manoeuvre == Manoeuvre.Bypass ? BypassOffset : f.Avoid > 0f ? f.Avoid : 0f;
            if (f.Manoeuvre == Manoeuvre.Bypass && Vector3.Distance(pos, f.ManoeuvreFrom) > BypassLength)
                SetManoeuvre(f, Manoeuvre.Follow, pos, $"passed after {BypassLength:F0} m");
            // Bend swing is sought only when no offset is wanted; during a pass or bypass it runs
            // down to zero at SwingRate.
            f.Swing = Mathf.MoveTowards(f.Swing, want == 0f ? BendSwing(pts, seg, pos) : 0f, SwingRate * dt);
            // The offset chases want plus swing at OffsetRate: going from 0 to the 2.6 m bypass
            // offset takes about 1.7 s.
            f.Offset = Mathf.MoveTowards(f.Offset, want + f.Swing, OffsetRate * dt);

            // Something at the car's corner, looked for a few times a second: the car keeps off it
            // and slows so it could stop short of it. Stop lines and checkpoints are the plan's to
            // wait at. It is looked for standing too, so what the car backed off holds it no more.
            if (now >= f.NextCorner)
            {
                f.NextCorner = now + CornerSeconds;
                // The sweep looks forward (direction 1) up to CornerReach. Hits under a
                // VehicleObstacle are skipped. While the car moves backwards, the last values are
                // kept.
                if (kmh > -0.5f && Footprint.Sweep(car, 1f, CornerReach, out float at, out int side, out Collider hit, out string what)
                    && hit.GetComponentInParent<VehicleObstacle>() == null)
                {
                    f.CornerAt = at;
                    f.CornerSide = side;
                    f.CornerWhat = what;
                    // Logged once per distinct collider.
                    if (f.CornerSeen != hit.Pointer)
                    {
                        f.CornerSeen = hit.Pointer;
                        Core.Log.Msg($"[PathFollower] {f.Who}: {what} {at:F1} m off the car's {(side < 0 ? "left" : side > 0 ? "right" : "front")}.");
                    }
                }
                else if (kmh > -0.5f)
                {
                    // MaxValue marks that nothing is at the corner; cornered tests against it.
                    f.CornerAt = float.MaxValue;
                    f.CornerSide = 0;
                    f.CornerWhat = string.Empty;
                }
            }
            bool cornered = f.CornerAt < float.MaxValue;
            // The nudge pushes the target away from the side that was hit. A hit on the left (side
            // -1) takes it towards -1 m, which shifts the target right. A front hit (side 0) or no
            // hit lets it relax.
            f.Nudge = cornered && f.CornerSide != 0
                ? Mathf.MoveTowards(f.Nudge, f.CornerSide * NudgeMetres, NudgeRate * dt)
                : Mathf.MoveTowards(f.Nudge, 0f, NudgeRelax * dt);

            // The lookahead grows with speed, and shrinks into a bend the car is too quick for so
            // the pursuit does not cut it.
            float v = Mathf.Abs(kmh) / 3.6f;
            // At 72 km/h (20 m/s) this gives 4 + 14 = 18 m; above about 91 km/h the 20 m cap
            // holds.
            float look = Mathf.Clamp(MinLookahead + LookaheadPerMs * v, MinLookahead, MaxLookahead);
            // The window searched for bends is look + 3 m; BendCap returns m/s, so it is compared
            // with v, not kmh.
            if (BendCap(pts, seg, look + BendLookahead) < v) look = Mathf.Max(BendLookahead, look * (1f - MaxCut));
            Vector3 target = PathUtility.GetAheadPoint(path, pos, look, seg, lerp);
            // The target's own segment is found from the car's segment forward, so the offset is
            // applied square to the path where the target lies.
            int targetSeg = Closest(pts, target, seg, seg + SearchAhead, out _);
            Vector3 along = pts[targetSeg + 1] - pts[targetSeg];
            along.y = 0f;
            // (-z, 0, x) is the ground perpendicular to the left in Unity's axes, so positive
            // offsets move the target left. A near-zero segment gives no shift.
            Vector3 left = along.sqrMagnitude > 0.0001f ? new Vector3(-along.z, 0f, along.x).normalized : Vector3.zero;
            target += left * (f.Offset + f.Nudge);

            // More lock at a crawl, less at speed.
            car.OverrideMaxSteerAngle(Mathf.Lerp(CrawlLock, SpeedLock, Mathf.InverseLerp(CrawlLockBelowKmh, SpeedLockFromKmh, Mathf.Abs(kmh))));
            // With the lock blend above, the car gets 45° up to 10 km/h, 35° from 30 km/h, and 40°
            // at 20 km/h.
            PursuitSteer(agent, car, target, out float steer);
            agent.targetSteerAngle_Normalized = steer;

            // The speed is the lowest of the plan, the bypass or pass cap, the corner stopping
            // speed and the ramp cap; Stopped forces zero last of all.
            float speed = f.PlanKmh;
            if (f.Manoeuvre == Manoeuvre.Bypass) speed = Mathf.Min(speed, BypassSpeedKmh);
            else if (f.Avoid > 0f) speed = Mathf.Min(speed, AvoidKmh);
            // Stopping speed v = sqrt(2·a·d): for a hit 5.5 m away, sqrt(2·2.5·5) = 5 m/s, 18
            // km/h. At CornerGap or closer the cap is zero.
            if (cornered) speed = Mathf.Min(speed, Mathf.Sqrt(2f * CornerBrake * Mathf.Max(0f, f.CornerAt - CornerGap)) * 3.6f);
            // A steep climb is taken slowly, and said once per path.
            float climb = Mathf.Atan2(pts[seg + 1].y - pts[seg].y, Mathf.Max(0.01f, along.magnitude)) * Mathf.Rad2Deg;
            // climb is the rise of the car's segment over the ground length held in along, in
            // degrees.
            if (climb > RampDeg)
            {
                speed = Mathf.Min(speed, RampKmh);
                if (f.RampSeen != path.Pointer)
                {
                    f.RampSeen = path.Pointer;
                    Core.Log.Msg($"[PathFollower] {f.Who}: a {climb:F0} deg ramp ahead - {RampKmh:F0} km/h.");
                }
            }
            if (f.Stopped) speed = 0f;
            agent.targetSpeed = speed;

            // The watchdogs run after targetSpeed is written, because each reads it or the car's
            // speed to judge whether the car is stuck.
            CheckWedged(f, agent, car, dt);
            // The car counts as held by a corner hit only within CornerGap, the distance at which
            // the corner speed cap reaches zero.
            CheckHeld(f, car, dt, cornered && f.CornerAt < CornerGap, headingError);
            // Waiting checks run only while following or bypassing.
            if (f.Manoeuvre == Manoeuvre.Follow || f.Manoeuvre == Manoeuvre.Bypass) CheckWaiting(f, agent, car, dt);

            TrackLine(f, pts, seg, lerp, pos, car, now);
            // LastLine is what LastLineFor returns and what LogLine prints every 2 s.
            f.LastLine = $"{f.Manoeuvre} seg {seg}/{pts.Count - 1}, {kmh:F0} -> {speed:F0} km/h ({f.PlanWhy}), steer {steer:F2}, offset {f.Offset + f.Nudge:F1} m";
            LogLine(f, now);
        }

        /// <summary>
        /// An active police checkpoint ahead: the car waits, and gives the drive up with the
        /// reason "checkpoint" once it has waited <see cref="CheckpointGiveUpSeconds"/>.
        /// </summary>
        private static void WaitAtCheckpoint(Follow f, RoadCheckpoint cp, float dt)
        {
            // Clears the ordinary wait, so a checkpoint never also triggers a bypass.
            f.WaitFor = 0f;
            // A checkpoint that is not enabled adds no waiting time.
            if (cp.ActivationState != RoadCheckpoint.ECheckpointState.Enabled) return;
            // A different checkpoint restarts the count from zero.
            if (f.CheckpointSeen != cp.Pointer)
            {
                f.CheckpointSeen = cp.Pointer;
                f.CheckpointWait = 0f;
                Core.Log.Msg($"[PathFollower] {f.Who} waits at the police checkpoint {cp.name}.");
            }
            f.CheckpointWait += dt;
            if (f.CheckpointWait < CheckpointGiveUpSeconds) return;
            Core.Log.Warning($"[PathFollower] {f.Who} held by the police checkpoint for {CheckpointGiveUpSeconds:F0} s - giving up.");
            // The callback is taken and cleared before it is invoked, so it fires once even if the
            // car keeps waiting.
            Action<string> giveUp = f.GiveUp;
            f.GiveUp = null;
            giveUp?.Invoke("checkpoint");
        }

        /// <summary>
        /// Sideways offset to take for the next bend within <see cref="SwingFrom"/> metres,
        /// towards its outside, or zero when there is none or it is too close.
        /// </summary>
        private static float BendSwing(Il2CppSystem.Collections.Generic.List<Vector3> pts, int seg, Vector3 pos)
        {
            // With no point after seg there is no bend to look for.
            if (seg + 1 >= pts.Count) return 0f;
            Vector3 toNext = pts[seg + 1] - pos;
            toNext.y = 0f;
            // The distance walked starts with the ground distance from the car to the next point.
            float along = toNext.magnitude;
            // Corners are checked one by one while the distance walked so far is under SwingFrom
            // metres; the first sharp enough corner decides the result.
            for (int i = seg + 1; i < pts.Count - 1 && along < SwingFrom; i++)
            {
                Vector3 inDir = pts[i] - pts[i - 1];
                Vector3 outDir = pts[i + 1] - pts[i];
                inDir.y = 0f;
                outDir.y = 0f;
                float inLen = inDir.magnitude;
                float outLen = outDir.magnitude;
                if (inLen > 0.01f && outLen > 0.01f)
                {
                    float turn = Vector3.SignedAngle(inDir, outDir, Vector3.up);
                    // Curvature is the turn angle over the mean of the two segment lengths,
                    // floored at 0.5 m; above 1/15 the radius is under 15 m. For example, 30°
                    // (0.524 rad) over 5 m segments gives 0.105, which counts. Turns of 3° or less
                    // never count.
                    if (Mathf.Abs(turn) * Mathf.Deg2Rad / Mathf.Max(0.5f, 0.5f * (inLen + outLen)) > 1f / SwingRadius
                        && Mathf.Abs(turn) > 3f)
                    {
                        // A positive SignedAngle is a right-hand bend, so +0.6 shifts the car
                        // left, towards the outside. Within SwingUntil of the corner the swing is
                        // dropped.
                        return along < SwingUntil ? 0f : turn > 0f ? SwingOut : -SwingOut;
                    }
                }
                along += outLen;
            }
            return 0f;
        }

        /// <summary>Highest comfortable speed, in m/s, for the sharpest bend within <paramref name="window"/> metres.</summary>
        private static float BendCap(Il2CppSystem.Collections.Generic.List<Vector3> pts, int seg, float window)
        {
            float worst = 0f;
            float along = 0f;
            // Starts at the corner after the car's segment, and never before point 1, which has no
            // incoming segment.
            for (int i = Mathf.Max(1, seg + 1); i < pts.Count - 1 && along < window; i++)
            {
                Vector3 inDir = pts[i] - pts[i - 1];
                Vector3 outDir = pts[i + 1] - pts[i];
                inDir.y = 0f;
                outDir.y = 0f;
                float inLen = inDir.magnitude;
                float outLen = outDir.magnitude;
                // The incoming length is added before the corner is tested, so along is the
                // distance to that corner.
                along += inLen;
                if (inLen < 0.01f || outLen < 0.01f) continue;
                // Unsigned curvature, the turn angle in radians per metre of mean segment length;
                // only the largest is kept.
                float curvature = Vector3.Angle(inDir, outDir) * Mathf.Deg2Rad / Mathf.Max(0.5f, 0.5f * (inLen + outLen));
                if (curvature > worst) worst = curvature;
            }
            // Nearly straight (radius over 500 m) returns 20 m/s, which caps no lookahead below 72
            // km/h.
            if (worst < 0.002f) return 20f;
            // sqrt(2.8 / κ) is the speed at 2.8 m/s² of lateral acceleration: a 10 m radius (κ
            // 0.1) gives about 5.3 m/s, 19 km/h.
            return Mathf.Sqrt(2.8f / worst);
        }

        /// <summary>
        /// Pure pursuit towards <paramref name="target"/> from the rear axle. Returns the angle
        /// to the target in radians; <paramref name="normalized"/> is the steer it asks for.
        /// </summary>
        private static float PursuitSteer(VehicleAgent agent, LandVehicle car, Vector3 target, out float normalized)
        {
            // Wheelbase estimated as 60% of the vehicle length, at least 2 m.
            float wheelbase = Mathf.Max(2f, agent.vehicleLength * 0.6f);
            // The rear axle is taken as half a wheelbase behind the transform position.
            Vector3 rear = car.transform.position - car.transform.forward * (wheelbase * 0.5f);
            Vector3 toTarget = target - rear;
            toTarget.y = 0f;
            Vector3 fwd = car.transform.forward;
            fwd.y = 0f;
            float alpha = Vector3.SignedAngle(fwd, toTarget, Vector3.up) * Mathf.Deg2Rad;
            // Distance floored at 0.5 m, so a target on top of the axle does not blow up the
            // angle.
            float distance = Mathf.Max(toTarget.magnitude, 0.5f);
            // Pure pursuit δ = atan(2·L·sin α / d): with L 2.7 m, α 10° and d 10 m, δ ≈ 5.4°,
            // which is 0.13 of a 40° lock.
            float steerDeg = Mathf.Atan2(2f * wheelbase * Mathf.Sin(alpha), distance) * Mathf.Rad2Deg;
            float maxSteer = Mathf.Max(1f, car.ActualMaxSteeringAngle);
            // A target more than 90° off, behind the car, gets full lock towards its side instead
            // of the formula.
            normalized = Mathf.Abs(alpha) > Mathf.PI * 0.5f ? Mathf.Sign(alpha) : Mathf.Clamp(steerDeg / maxSteer, -1f, 1f);
            return alpha;
        }

        /// <summary>
        /// A car standing still behind something: waits as long as the profile
        /// says, then reverses or swings out round it.
        /// </summary>
        private static void CheckWaiting(Follow f, VehicleAgent agent, LandVehicle car, float dt)
        {
            // Moving, or being asked to move, clears both wait timers.
            if (Mathf.Abs(car.Speed_Kmh) > 1f || agent.targetSpeed > 1f)
            {
                f.WaitFor = 0f;
                f.SweepWait = 0f;
                return;
            }
            // The nearest of the three front sensors that reports an obstruction.
            Sensor front = NearestFront(agent);
            if (front == null)
            {
                // No front sensor hit: the wheel sweep decides instead.
                CheckSweepBlock(f, agent, car, dt);
                return;
            }
            f.SweepWait = 0f;

            Collider blocker = front.obstruction;
            // A checkpoint anywhere up the blocker's hierarchy takes the checkpoint path.
            RoadCheckpoint checkpoint = blocker.GetComponentInParent<RoadCheckpoint>();
            if (checkpoint != null)
            {
                WaitAtCheckpoint(f, checkpoint, dt);
                return;
            }

            // A stop line is waited at, never passed.
            if (LayerMask.LayerToName(blocker.gameObject.layer) == "VehicleObstacle")
            {
                f.WaitFor = 0f;
                return;
            }

            LandVehicle other = blocker.GetComponentInParent<LandVehicle>();
            // A blocker counts as traffic only when it belongs to a car whose agent is
            // auto-driving; it then waits WaitBehindTraffic, anything else WaitBeforeBypass.
            bool inTraffic = other != null && other.Agent != null && other.Agent.AutoDriving;
            f.WaitFor += dt;
            if (f.WaitFor < (inTraffic ? f.Profile.WaitBehindTraffic : f.Profile.WaitBeforeBypass)) return;
            // Cleared once the wait is over, so a later block starts a new wait.
            f.WaitFor = 0f;

            string what = blocker.name + (other != null
                ? $" ({other.VehicleName}{(inTraffic ? ", in traffic" : ", parked")})" : "");
            // Closer than SwingOutRoom, the car reverses first; BypassAfterReverse makes Reverse
            // switch into Bypass when it ends.
            if (front.obstructionDistance < SwingOutRoom)
            {
                f.BypassAfterReverse = true;
                StartReverse(f, car, $"too close to swing out around {what} at {front.obstructionDistance:F1} m");
                return;
            }
            // The bypass starts here; Drive ends it BypassLength metres from this point.
            SetManoeuvre(f, Manoeuvre.Bypass, car.transform.position, "passing " + what);
        }

        /// <summary>
        /// Standing still with no front sensor hit, away from the end of the path:
        /// after a while the wheel sweep says what is in the way and the car reverses.
        /// </summary>
        private static void CheckSweepBlock(Follow f, VehicleAgent agent, LandVehicle car, float dt)
        {
            // Only SweepWait counts on this path.
            f.WaitFor = 0f;
            SmoothedPath path = agent.path;
            // Standing within 10 m of the last path point is treated as arrival, not as a block.
            if (path != null && path.vectorPath.Count > 0
                && Vector3.Distance(car.transform.position, path.vectorPath[path.vectorPath.Count - 1]) < 10f)
            {
                f.SweepWait = 0f;
                return;
            }
            f.SweepWait += dt;
            if (f.SweepWait < f.Profile.WaitBeforeBypass) return;
            f.SweepWait = 0f;

            // Both front wheel sweeps use the wheels' current steer angle.
            float steer = car.CurrentSteerAngle;
            float leftDist = 0f;
            RaycastHit leftHit = default;
            agent.GetWheelSweepCollision(VehicleAgent.ESweepType.FL, steer, false, ref leftDist, ref leftHit);
            float rightDist = 0f;
            RaycastHit rightHit = default;
            agent.GetWheelSweepCollision(VehicleAgent.ESweepType.FR, steer, false, ref rightDist, ref rightHit);
            // The sweep nearer to its hit is used; a sweep that hit nothing leaves its distance at
            // zero, so it is used only when the other hit nothing too.
            bool left = rightHit.collider == null || (leftHit.collider != null && leftDist <= rightDist);
            RaycastHit hit = left ? leftHit : rightHit;
            float dist = left ? leftDist : rightDist;

            // At a stop line the car only logs. SweepWait is already zero, so the log repeats
            // every WaitBeforeBypass seconds while it stands there.
            if (hit.collider != null && LayerMask.LayerToName(hit.collider.gameObject.layer) == "VehicleObstacle")
            {
                Core.Log.Msg($"[PathFollower] held at a stop line ({hit.collider.name}), waiting.");
                return;
            }

            // Describes the sweep hit, else the corner hit, else nothing, for the log and the
            // reverse reason.
            string what = hit.collider != null
                ? $"{hit.collider.name} (layer {LayerMask.LayerToName(hit.collider.gameObject.layer)}) at {dist:F1} m by the {(left ? "left" : "right")} front wheel"
                : f.CornerAt < float.MaxValue ? f.CornerWhat + " at the car's corner"
                : "nothing the sweep can see";
            Core.Log.Warning($"[PathFollower] held at 0 km/h for {f.Profile.WaitBeforeBypass} s with no front sensor hit; wheel sweep: {what}, reduction min={agent.speedReductionTracker.GetLowestValue():F2}");
            // A bypass follows the reverse only when the sweep found something.
            f.BypassAfterReverse = hit.collider != null;
            StartReverse(f, car, "blocked by " + what);
        }

        /// <summary>Throttle on, speed asked for, and not moving: the car is wedged.</summary>
        private static void CheckWedged(Follow f, VehicleAgent agent, LandVehicle car, float dt)
        {
            // Wedged needs all three at once: at most 1 km/h, at least 3 km/h asked for, and at
            // least 0.3 throttle.
            if (Mathf.Abs(car.Speed_Kmh) > 1f || agent.targetSpeed < 3f || car.throttleOverride < 0.3f)
            {
                f.WedgedFor = 0f;
                return;
            }
            f.WedgedFor += dt;
            if (f.WedgedFor < WedgedSeconds) return;
            f.WedgedFor = 0f;
            // A bypass follows the reverse only when a front sensor still sees something.
            f.BypassAfterReverse = NearestFront(agent) != null;
            StartReverse(f, car, "wedged at " + car.transform.position.ToString("F1"));
        }

        private static void StartReverse(Follow f, LandVehicle car, string why)
        {
            // At the limit, the callback is cleared before it is invoked, so a second call only
            // logs; the manoeuvre is left as it is.
            if (f.Reverses >= MaxReverses)
            {
                Core.Log.Warning($"[PathFollower] {f.Who} still stuck after {MaxReverses} reverse manoeuvres ({why}) - giving up.");
                Action<string> giveUp = f.GiveUp;
                f.GiveUp = null;
                if (giveUp != null)
                {
                    giveUp("stuck");
                    return;
                }
                Core.Log.Warning($"[PathFollower] {f.Who} already gave up - nothing more to stop.");
                return;
            }
            f.Reverses++;
            // Drive measures ProgressResetsReverses from this point to forgive reverses.
            f.LastReverseAt = car.transform.position;
            SetManoeuvre(f, Manoeuvre.Reverse, car.transform.position, $"{why}, reversing {f.Reverses}/{MaxReverses}");
        }

        private static void Reverse(Follow f, VehicleAgent agent, LandVehicle car,
            float now, float headingError)
        {
            // More than 20° off, the wheels take the opposite lock: backing with the wheels turned
            // away from the path swings the nose towards it.
            agent.targetSteerAngle_Normalized = Mathf.Abs(headingError) > 20f
                ? -Mathf.Sign(headingError) : 0f;
            agent.targetSpeed = -ReverseSpeedKmh;

            float backed = Vector3.Distance(car.transform.position, f.ManoeuvreFrom);
            Sensor rl = agent.sensor_RL, rr = agent.sensor_RR;
            // Either rear sensor with an obstruction within 1 m ends the reverse.
            bool rear = (rl != null && rl.obstruction != null && rl.obstructionDistance < 1f)
                || (rr != null && rr.obstruction != null && rr.obstructionDistance < 1f);
            // Checked in order: distance backed, then a rear hit, then the time limit; the first
            // that holds names the reason.
            string done = backed >= ReverseDistance ? $"backed up {backed:F1} m"
                : rear ? "something behind"
                : now - f.ManoeuvreStart > ReverseSeconds ? $"reverse timed out after {backed:F1} m" : null;
            if (done == null) return;

            agent.targetSpeed = 0f;
            // Still 60° or more off the path, the car turns round in moves instead of driving on.
            if (Mathf.Abs(headingError) >= 60f)
            {
                StartTurn(f, car, headingError, $"{done}, still {Mathf.Abs(headingError):F0} deg off the path");
                return;
            }
            if (f.BypassAfterReverse)
            {
                SetManoeuvre(f, Manoeuvre.Bypass, car.transform.position, done + ", swinging out");
                return;
            }
            SetManoeuvre(f, Manoeuvre.Follow, car.transform.position, done);
        }

        /// <summary>
        /// The angle from where the car points to a point 8 m ahead on the path,
        /// read on the ground.
        /// </summary>
        private static float HeadingError(SmoothedPath path, LandVehicle car,
            Vector3 pos, int seg, float lerp)
        {
            // Uses a fixed 8 m ahead regardless of speed, so turn and reverse decisions do not
            // depend on the pursuit lookahead.
            Vector3 target = PathUtility.GetAheadPoint(path, pos, 8f, seg, lerp);
            Vector3 bearing = target - pos; bearing.y = 0f;
            Vector3 fwd = car.transform.forward; fwd.y = 0f;
            // A zero point from GetAheadPoint, or one within 0.1 m of the car, counts as no error.
            if (target == Vector3.zero || bearing.sqrMagnitude < 0.01f) return 0f;
            return Vector3.SignedAngle(fwd, bearing, Vector3.up);
        }

        /// <summary>
        /// Held still by something at the car's corner for <see cref="HeldSeconds"/>:
        /// turn round when the path is far off the heading, otherwise reverse.
        /// </summary>
        private static void CheckHeld(Follow f, LandVehicle car, float dt, bool heldByCorner, float headingError)
        {
            // The time only builds while the car is held at a corner and below 1 km/h; any other
            // tick clears it.
            f.HeldFor = heldByCorner && Mathf.Abs(car.Speed_Kmh) < 1f ? f.HeldFor + dt : 0f;
            if (f.HeldFor < HeldSeconds) return;
            f.HeldFor = 0f;
            string why = $"held for {HeldSeconds:F0} s by {f.CornerWhat} {f.CornerAt:F1} m from the car's "
                + (f.CornerSide < 0 ? "left" : f.CornerSide > 0 ? "right" : "front");
            // More than 45° off, the car turns round; otherwise it makes a plain reverse with no
            // bypass after it.
            if (Mathf.Abs(headingError) > 45f)
            {
                StartTurn(f, car, headingError, why);
                return;
            }
            f.BypassAfterReverse = false;
            StartReverse(f, car, why);
        }

        private static void StartTurn(Follow f, LandVehicle car, float headingError, string why)
        {
            Vector3 pos = car.transform.position;
            // Beyond 150° the path is nearly behind, so the side with more room is chosen.
            // Otherwise the turn goes towards the path: a positive error, path to the right, turns
            // right.
            f.TurnSide = Mathf.Abs(headingError) > 150f ? RoomierSide(car) : headingError > 0f ? 1 : -1;
            // The first move is always forward.
            f.TurnDir = 1;
            f.TurnSteps = 0;
            // SetManoeuvre runs first; the step fields are set after it for the first move.
            SetManoeuvre(f, Manoeuvre.Turn, pos, $"{why}, turning {(f.TurnSide > 0 ? "right" : "left")} in moves");
            f.StepFrom = pos;
            f.StepStart = Time.time;
            f.StallFor = 0f;
        }

        /// <summary>1 when there is at least as much room to the right of the car as to its left, else -1.</summary>
        private static int RoomierSide(LandVehicle car)
        {
            Transform t = car.transform;
            // Rays are cast 0.8 m above the car's position, flat to the ground.
            Vector3 from = t.position + Vector3.up * 0.8f;
            Vector3 right = t.right;
            right.y = 0f;
            right.Normalize();
            float rightFree = Free(car, from, right);
            float leftFree = Free(car, from, -right);
            Core.Log.Msg($"[PathFollower] room beside the car: {leftFree:F1} m left, {rightFree:F1} m right.");
            // On a tie the car turns right.
            return rightFree >= leftFree ? 1 : -1;
        }

        /// <summary>Free distance from <paramref name="from"/> along <paramref name="dir"/>, up to 15 m, ignoring the car itself.</summary>
        private static float Free(LandVehicle car, Vector3 from, Vector3 dir)
        {
            // Every hit within 15 m on any layer but Ignore Raycast, without triggers; the nearest
            // hit not on the car or aboard it sets the free distance.
            var hits = Physics.RaycastAll(from, dir, 15f, ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore);
            float free = 15f;
            for (int i = 0; i < hits.Length; i++)
            {
                Collider c = hits[i].collider;
                if (c == null || c.transform.IsChildOf(car.transform) || Footprint.Aboard(c, car)) continue;
                if (hits[i].distance < free) free = hits[i].distance;
            }
            return free;
        }

        /// <summary>
        /// Turning round in moves: forward on full lock, back on the opposite
        /// lock, until the car points within <see cref="TurnDone"/> of the path.
        /// </summary>
        private static void Turn(Follow f, VehicleAgent agent, LandVehicle car, float now, float dt,
            float headingError, Vector3 pos)
        {
            // Within TurnDone the turn ends and the car returns to Follow, standing still for this
            // tick.
            if (Mathf.Abs(headingError) < TurnDone)
            {
                agent.targetSpeed = 0f;
                SetManoeuvre(f, Manoeuvre.Follow, pos,
                    $"lined up after {f.TurnSteps + 1} move(s), {Mathf.Abs(headingError):F0} deg off");
                return;
            }

            // Forward moves steer to TurnSide, back moves to the opposite lock.
            float steer = f.TurnDir > 0 ? f.TurnSide : -f.TurnSide;
            agent.targetSteerAngle_Normalized = steer;
            // The wheels count as set when their lock fraction is within 0.25 of the wanted one:
            // wanting 1 with the wheels at 30° of 40° gives 0.75, which is not yet set.
            bool wheelsSet = Mathf.Abs((car.ActualMaxSteeringAngle > 0.1f
                ? car.CurrentSteerAngle / car.ActualMaxSteeringAngle : 0f) - steer) < 0.25f;
            // The car stands still until the wheels are set, so it does not move while the lock
            // swings across.
            agent.targetSpeed = !wheelsSet ? 0f : f.TurnDir > 0 ? TurnKmh : -TurnBackKmh;
            // TurnDrive tells LateTick which throttle to apply; 0 while the wheels are still
            // turning.
            f.TurnDrive = wheelsSet ? f.TurnDir : 0;
            float moved = Vector3.Distance(pos, f.StepFrom);
            // A stall is counted only with the wheels set and more than 1 s into the move.
            f.StallFor = wheelsSet && Mathf.Abs(car.Speed_Kmh) < 0.5f && now - f.StepStart > 1f
                ? f.StallFor + dt : 0f;

            string ended = null;
            // A move ends on the first of these: something within TurnClearance, the distance
            // limit, the time limit, a stall over 1.5 s, or a back move that has brought the nose
            // within 75° after 1 m.
            if (wheelsSet && Footprint.Sweep(car, f.TurnDir, 1.5f, out float gap, out _, out _, out string what)
                && gap < TurnClearance)
            {
                ended = $"{what} {gap:F1} m {(f.TurnDir > 0 ? "ahead" : "behind")}";
            }
            else if (moved > (f.TurnDir > 0 ? TurnForwardMax : TurnBackMax))
            {
                ended = $"moved {moved:F1} m";
            }
            else if (now - f.StepStart > TurnStepSeconds)
            {
                ended = $"move timed out after {moved:F1} m";
            }
            else if (f.StallFor > 1.5f)
            {
                ended = "not moving";
            }
            else if (f.TurnDir < 0 && moved > 1f && Mathf.Abs(headingError) < 75f)
            {
                ended = $"nose round to {Mathf.Abs(headingError):F0} deg";
            }
            if (ended == null) return;

            f.TurnSteps++;
            // At MaxTurnSteps, the callback fires once, and the car returns to Follow so the turn
            // stops.
            if (f.TurnSteps >= MaxTurnSteps)
            {
                agent.targetSpeed = 0f;
                f.TurnDrive = 0;
                Core.Log.Warning($"[PathFollower] {f.Who} could not turn round in {MaxTurnSteps} moves ({ended}, heading {headingError:F0} deg off) - giving up.");
                Action<string> giveUp = f.GiveUp;
                f.GiveUp = null;
                if (giveUp != null)
                    giveUp("stuck");
                else
                    Core.Log.Warning($"[PathFollower] {f.Who} already gave up - nothing more to stop.");
                SetManoeuvre(f, Manoeuvre.Follow, pos, "turning given up");
                return;
            }

            // The next move goes the other way, measured from here.
            f.TurnDir = -f.TurnDir;
            f.StepFrom = pos;
            f.StepStart = now;
            f.StallFor = 0f;
            Core.Log.Msg($"[PathFollower] {f.Who} turn move {f.TurnSteps} ended ({ended}), heading {headingError:F0} deg off - next move {(f.TurnDir > 0 ? "forward" : "back")}.");
        }

        /// <summary>
        /// Moves the car to the left past something standing still in its lane,
        /// and back once it is past.
        /// </summary>
        private static void UpdateAvoid(Follow f, LandVehicle car, SpeedPlanner.Plan plan, Vector3 pos)
        {
            Vector3 fwd = car.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            // Half the car's own length, used in the passed test.
            float halfLength = car.BoundingBoxDimensions.z * 0.5f;
            // While already passing, only the end conditions are checked.
            if (f.Avoid > 0f)
            {
                if (f.AvoidBody == null)
                {
                    EndAvoid(f, "the thing being passed is gone");
                    return;
                }
                // Passed once the obstacle's centre lies behind the car by its half length, plus
                // the car's half length, plus AvoidPassed. For a 4.5 m obstacle and a 4 m car,
                // that is 2.25 + 2 + 1.5 = 5.75 m.
                if (Vector3.Dot(f.AvoidCentre - pos, fwd) < -(f.AvoidHalf + halfLength + AvoidPassed))
                    EndAvoid(f, "past " + f.AvoidWhat);
                return;
            }

            Collider blocker = plan.Blocker;
            // A pass needs a blocker that is not a stop line, at least AvoidMinAhead away, and
            // standing (0.3 or less).
            if (blocker == null || plan.BlockerIsStopLine || plan.BlockerAt < AvoidMinAhead || plan.BlockerSpeed > 0.3f)
                return;
            Rigidbody body = blocker.attachedRigidbody;
            // A dynamic body moving faster than 0.5 m/s is not passed.
            if (body != null && !body.isKinematic && body.velocity.sqrMagnitude > 0.25f) return;
            if (blocker.GetComponentInParent<Player>() != null) return;
            if (blocker.GetComponentInParent<NPC>() != null) return;
            LandVehicle other = blocker.GetComponentInParent<LandVehicle>();
            // Players, NPCs and auto-driving cars are waited behind, never passed.
            if (other != null && other.Agent != null && other.Agent.AutoDriving) return;

            List<Vector3> ahead = SpeedPlanner.Ahead;
            if (ahead.Count < 3) return;
            // k is the planner sample nearest the blocker, BlockerAt over SampleStep rounded and
            // clamped to a sample that has a next one.
            int k = Mathf.Clamp(Mathf.RoundToInt(plan.BlockerAt / SpeedPlanner.SampleStep), 0, ahead.Count - 2);
            Vector3 left = SpeedPlanner.Left(k);
            if (left == Vector3.zero) return;
            // along is left turned a quarter turn clockwise, pointing forward along the sampled
            // path.
            Vector3 along = new Vector3(left.z, 0f, -left.x);
            Vector3 origin = ahead[k];

            Vector3[] corners = new Vector3[8];
            // Corners come from the bits of i: bit 1 picks x, bit 2 picks y, bit 4 picks z, each
            // at minus or plus half size.
            if (other != null && other.boundingBox != null)
            {
                Transform box = other.boundingBox.transform;
                Vector3 half = other.boundingBox.size * 0.5f;
                Vector3 centre = other.boundingBox.center;
                for (int i = 0; i < 8; i++)
                {
                    corners[i] = box.TransformPoint(centre + new Vector3(
                        (i & 1) == 0 ? -half.x : half.x,
                        (i & 2) == 0 ? -half.y : half.y,
                        (i & 4) == 0 ? -half.z : half.z));
                }
            }
            else
            {
                // Without a vehicle box, the collider's world-space bounds give the corners.
                Bounds bounds = blocker.bounds;
                for (int i = 0; i < 8; i++)
                {
                    corners[i] = new Vector3(
                        (i & 1) == 0 ? bounds.min.x : bounds.max.x,
                        (i & 2) == 0 ? bounds.min.y : bounds.max.y,
                        (i & 4) == 0 ? bounds.min.z : bounds.max.z);
                }
            }

            // reach is how far left of the path at sample k the obstacle extends; back and front
            // are its extent along the path.
            float reach = float.MinValue;
            float back = float.MaxValue;
            float front = float.MinValue;
            foreach (Vector3 corner in corners)
            {
                Vector3 d = corner - origin;
                d.y = 0f;
                reach = Mathf.Max(reach, Vector3.Dot(d, left));
                float a = Vector3.Dot(d, along);
                back = Mathf.Min(back, a);
                front = Mathf.Max(front, a);
            }

            string what = other != null ? other.VehicleName + " (parked)"
                : (blocker.transform.parent != null ? blocker.transform.parent.name + "/" : "") + blocker.name;
            // Shift needed to clear the obstacle's left edge: a reach of 0.5 m with a 1.8 m wide
            // car gives 0.5 + 0.9 + 0.6 = 2.0 m.
            float shift = reach + car.BoundingBoxDimensions.x * 0.5f + AvoidMargin;
            // At 0.2 m or less the obstacle does not reach into the car's way.
            if (shift <= 0.2f) return;
            if (shift > AvoidMax)
            {
                RefuseAvoid(f, blocker, $"{what} reaches too far across the road - {shift:F1} m to pass it");
                return;
            }
            if (!LaneClear(car, blocker, other, k, shift, front, out string busy))
            {
                RefuseAvoid(f, blocker, $"passing {what} waits: {busy}");
                return;
            }

            f.Avoid = shift;
            f.AvoidBody = other != null ? other.transform : blocker.transform;
            // The centre and half length are measured along the path at sample k and feed the
            // passed test above.
            f.AvoidCentre = origin + along * ((back + front) * 0.5f);
            f.AvoidHalf = (front - back) * 0.5f;
            f.AvoidWhat = what;
            // Cleared so that this or any other obstacle can be reported again if a later pass is
            // refused.
            f.AvoidRefused = IntPtr.Zero;
            Core.Log.Msg($"[PathFollower] {f.Who}: {what} standing in the lane in {plan.BlockerAt:F0} m - moving {shift:F1} m to the left to pass it.");
        }

        /// <summary>Logs a refused pass once per obstacle.</summary>
        private static void RefuseAvoid(Follow f, Collider c, string why)
        {
            // Only the last refused collider is remembered, so alternating obstacles log again.
            if (f.AvoidRefused == c.Pointer) return;
            f.AvoidRefused = c.Pointer;
            Core.Log.Msg($"[PathFollower] {f.Who}: {why}.");
        }

        private static void EndAvoid(Follow f, string why)
        {
            Core.Log.Msg($"[PathFollower] {f.Who} back into the lane: {why}.");
            // Drive then brings Offset back towards zero at OffsetRate.
            f.Avoid = 0f;
            f.AvoidBody = null;
            f.AvoidWhat = string.Empty;
        }

        /// <summary>
        /// Whether the other lane is free for a pass: nothing standing along the
        /// shifted path, and no car coming the other way.
        /// </summary>
        private static bool LaneClear(LandVehicle car, Collider blocker, LandVehicle blockerCar, int k,
            float shift, float pastAlong, out string busy)
        {
            busy = null;
            List<Vector3> ahead = SpeedPlanner.Ahead;
            Transform own = car.transform;
            Transform riders = car.HumanoidColliderContainer != null ? car.HumanoidColliderContainer.transform : null;
            Transform passed = blockerCar != null ? blockerCar.transform : blocker.transform;

            // Samples are checked up to enough beyond k to cover the obstacle's far end plus 8 m,
            // capped at the last sample.
            int last = Mathf.Min(ahead.Count - 1, k + Mathf.CeilToInt((pastAlong + 8f) / SpeedPlanner.SampleStep));
            // From sample 1, each step between consecutive shifted samples is swept.
            for (int i = 1; i + 1 <= last; i++)
            {
                // A 0.95 m sphere, 1 m up, on the path shifted left by the pass offset.
                Vector3 from = ahead[i] + SpeedPlanner.Left(i) * shift + Vector3.up * 1f;
                Vector3 step = ahead[i + 1] + SpeedPlanner.Left(i + 1) * shift + Vector3.up * 1f - from;
                float length = step.magnitude;
                if (length < 0.01f) continue;
                var hits = Physics.SphereCastAll(from, 0.95f, step / length, length,
                    ~Physics.IgnoreRaycastLayer, QueryTriggerInteraction.Ignore);
                for (int h = 0; h < hits.Length; h++)
                {
                    Collider c = hits[h].collider;
                    if (c == null) continue;
                    Transform t = c.transform;
                    // Hits on this car, the obstacle being passed, riders, things aboard, flat
                    // static ground and stop lines do not block.
                    if (t.IsChildOf(own) || t.IsChildOf(passed)) continue;
                    if (riders != null && t.IsChildOf(riders)) continue;
                    if (Footprint.Aboard(c, car)) continue;
                    // Static ground under the sphere.
                    if (c.attachedRigidbody == null && hits[h].normal.y > 0.7f) continue;
                    if (c.GetComponentInParent<VehicleObstacle>() != null) continue;
                    busy = $"{(t.parent != null ? t.parent.name + "/" : "")}{c.name} in the other lane {i * SpeedPlanner.SampleStep:F0} m ahead";
                    return false;
                }
            }

            Il2CppSystem.Collections.Generic.List<LandVehicle> vehicles = NetworkSingleton<VehicleManager>.InstanceExists
                ? NetworkSingleton<VehicleManager>.Instance.AllVehicles : null;
            // Without a vehicle manager, only the standing check above counts.
            if (vehicles == null) return true;

            // Oncoming cars are measured from the first planner sample.
            Vector3 origin = ahead[0];
            Vector3 left = SpeedPlanner.Left(0);
            Vector3 along = new Vector3(left.z, 0f, -left.x);
            for (int w = 0; w < vehicles.Count; w++)
            {
                LandVehicle v = vehicles[w];
                if (v == null || v.Pointer == car.Pointer || v.Rb == null) continue;
                if (blockerCar != null && v.Pointer == blockerCar.Pointer) continue;
                Vector3 velocity = v.Rb.velocity;
                velocity.y = 0f;
                // Only cars moving at 2 m/s or more, with at least 1 m/s of their velocity against
                // the path direction, count.
                if (velocity.magnitude < 2f || Vector3.Dot(velocity, along) > -1f) continue;
                Vector3 d = v.transform.position - origin;
                d.y = 0f;
                float forward = Vector3.Dot(d, along);
                float side = Vector3.Dot(d, left);
                // Blocking when from 5 m behind to AvoidOncoming beyond the obstacle's far end,
                // and within BypassOffset sideways of the shifted line.
                if (forward < -5f || forward > pastAlong + AvoidOncoming || Mathf.Abs(side - shift) > BypassOffset) continue;
                busy = $"{v.VehicleName} coming the other way {forward:F0} m ahead";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Applies the throttle the manoeuvres need, once per frame after
        /// vanilla's own pass.
        /// </summary>
        internal static void LateTick()
        {
            if (Cars.Count == 0) return;
            foreach (KeyValuePair<IntPtr, Follow> pair in Cars)
            {
                Follow f = pair.Value;
                if (f.Car == null) continue;
                LandVehicle car = f.Car;
                if (car.Agent == null || !car.Agent.AutoDriving) continue;

                // Reverse and the back moves of a turn get full reverse throttle until the car is
                // faster backwards than the speed each wants; past that, the throttle is left as
                // it is.
                if (f.Manoeuvre == Manoeuvre.Reverse || (f.Manoeuvre == Manoeuvre.Turn && f.TurnDrive < 0))
                {
                    if (car.Speed_Kmh > -(f.Manoeuvre == Manoeuvre.Turn ? TurnBackKmh : ReverseSpeedKmh))
                        car.throttleOverride = -ReverseThrottle;
                }
                else if (f.Manoeuvre == Manoeuvre.Turn && f.TurnDrive > 0 && car.Speed_Kmh < TurnKmh)
                {
                    // A forward turn move gets at least TurnThrottle below TurnKmh.
                    car.throttleOverride = Mathf.Max(car.throttleOverride, TurnThrottle);
                }
                else if (f.Manoeuvre == Manoeuvre.Follow)
                {
                    // Only plain following coasts; Bypass is left to vanilla's throttle.
                    Roll(f, car);
                }
            }
        }

        /// <summary>Lets the car coast instead of driving or braking when it is near the speed it should have.</summary>
        private static void Roll(Follow f, LandVehicle car)
        {
            float kmh = car.Speed_Kmh;
            float target = car.Agent.targetSpeed;
            float throttle = car.throttleOverride;
            // Coasting replaces driving at or above CoastKmh, or braking within RollBandKmh above
            // a target over RollFloorKmh. At 34 km/h braking for 30, the car coasts instead; at 37
            // it brakes.
            bool rolling = kmh > RollFloorKmh
                && (throttle > 0f && kmh >= f.CoastKmh
                    || throttle < 0f && target > RollFloorKmh && kmh - target < RollBandKmh);
            if (rolling) car.throttleOverride = 0f;
            // Rolling is recorded and logged only when it changes, and at most once every 2 s.
            if (rolling == f.Rolling || Time.time - f.RollLogAt < 2f) return;

            f.Rolling = rolling;
            f.RollLogAt = Time.time;
            Core.Log.Msg($"[PathFollower] {f.Who}{(rolling ? " rolls" : " stops rolling")} at {kmh:F0} km/h (target {target:F0}, roll below {(f.CoastKmh > 999f ? "-" : f.CoastKmh.ToString("F0"))}, plan {f.PlanWhy}).");
        }

        private static Sensor NearestFront(VehicleAgent agent)
        {
            // The front-left, middle and front-right sensors are compared; null sensors and those
            // with no obstruction are skipped.
            Sensor nearest = null;
            foreach (Sensor s in new[] { agent.sensor_FL, agent.sensor_FM, agent.sensor_FR })
            {
                if (s == null || s.obstruction == null) continue;
                if (nearest == null || s.obstructionDistance < nearest.obstructionDistance) nearest = s;
            }
            return nearest;
        }

        private static bool FrontBlocked(VehicleAgent agent, float within)
        {
            // True when the nearest front sensor hit is closer than within metres.
            Sensor nearest = NearestFront(agent);
            return nearest != null && nearest.obstructionDistance < within;
        }

        private static void SetManoeuvre(Follow f, Manoeuvre next, Vector3 at, string why)
        {
            Core.Log.Msg($"[PathFollower] {f.Who} {f.Manoeuvre} -> {next} ({why})");
            // Leaving plain following ends a pass in progress.
            if (next != Manoeuvre.Follow && f.Avoid > 0f)
                EndAvoid(f, $"the {next} manoeuvre takes over");
            // Every wait, wedge and hold timer restarts, so the new state's watchdogs count from
            // zero.
            f.HeldFor = 0f;
            f.Manoeuvre = next;
            f.ManoeuvreStart = Time.time;
            f.ManoeuvreFrom = at;
            f.WaitFor = 0f;
            f.SweepWait = 0f;
            f.WedgedFor = 0f;
            // BypassAfterReverse survives only into Reverse, which reads it when the reverse ends.
            if (next != Manoeuvre.Reverse) f.BypassAfterReverse = false;
        }

        /// <summary>Cross track error against the smoothed path, and a log line when it grows past <see cref="CteWarn"/>.</summary>
        private static void TrackLine(Follow f, Il2CppSystem.Collections.Generic.List<Vector3> pts, int seg, float lerp,
            Vector3 pos, LandVehicle car, float now)
        {
            // Measured only while following on the path itself; offsets and other manoeuvres leave
            // it at zero.
            if (f.Manoeuvre != Manoeuvre.Follow || Mathf.Abs(f.Offset) > 0.05f)
            {
                f.Cte = 0f;
                return;
            }
            Vector3 a = pts[seg];
            Vector3 b = pts[seg + 1];
            Vector3 dir = b - a;
            dir.y = 0f;
            Vector3 onLine = Vector3.Lerp(a, b, lerp);
            Vector3 off = pos - onLine;
            off.y = 0f;
            // The cross product's sign makes a positive Cte mean the car is left of the path.
            float side = Mathf.Sign(Vector3.Cross(dir, off).y);
            f.Cte = -side * off.magnitude;
            float error = Mathf.Abs(f.Cte);
            // Worst errors gather only after the car first comes within 0.7 m, so the approach
            // from off the path does not count.
            if (!f.OnLine)
            {
                f.OnLine = error < 0.7f;
                return;
            }
            if (f.Cte > 0f) f.WorstLeft = Mathf.Max(f.WorstLeft, error);
            else f.WorstRight = Mathf.Max(f.WorstRight, error);

            if (error < CteWarn || now < f.NextCteLog) return;
            f.NextCteLog = now + 1f;
            float turning = 0f;
            // The path turn is taken from the previous segment to the next but one, where those
            // exist.
            if (seg > 0 && seg + 2 < pts.Count)
                turning = Vector3.SignedAngle(pts[seg] - pts[seg - 1], pts[seg + 2] - pts[seg + 1], Vector3.up);
            Core.Log.Msg($"[PathFollower] {f.Who} off the line {error:F1} m to the {(f.Cte > 0f ? "left" : "right")} at seg {seg} {pos.ToString("F0")}, {car.Speed_Kmh:F0} km/h, path turning {turning:F0} deg, wheels {car.CurrentSteerAngle:F0} of {car.ActualMaxSteeringAngle:F0} deg.");
        }

        private static void LogLine(Follow f, float now)
        {
            // At most one status line every 2 s per car.
            if (now - f.LastLog < 2f) return;
            f.LastLog = now;
            Core.Log.Msg($"[PathFollower] {f.Who} {f.LastLine}");
        }

        /// <summary>The path segment between <paramref name="from"/> and <paramref name="to"/> nearest to <paramref name="p"/>, read on the ground.</summary>
        private static int Closest(Il2CppSystem.Collections.Generic.List<Vector3> pts, Vector3 p, int from, int to, out float lerp)
        {
            // The window is clamped to valid segment starts: a two-point path always returns
            // segment 0.
            from = Mathf.Clamp(from, 0, pts.Count - 2);
            to = Mathf.Clamp(to, from, pts.Count - 2);
            int best = from;
            float bestSqr = float.MaxValue;
            lerp = 0f;
            for (int i = from; i <= to; i++)
            {
                Vector3 start = pts[i];
                Vector3 dir = pts[i + 1] - start;
                dir.y = 0f;
                Vector3 rel = p - start;
                rel.y = 0f;
                float lenSqr = dir.sqrMagnitude;
                // Projection is clamped to the segment; a zero-length segment measures from its
                // start.
                float t = lenSqr > 0.0001f ? Mathf.Clamp01(Vector3.Dot(rel, dir) / lenSqr) : 0f;
                float sqr = (rel - dir * t).sqrMagnitude;
                // Strictly less: ties go to the earlier segment.
                if (sqr < bestSqr)
                {
                    bestSqr = sqr;
                    best = i;
                    lerp = t;
                }
            }
            return best;
        }

        internal static void Reset()
        {
            // Drops all state without restoring any steering rates.
            Cars.Clear();
        }

        /// <summary>
        /// Followed cars keyed by the vehicle's native pointer.
        /// </summary>
        private static readonly Dictionary<IntPtr, Follow> Cars = new Dictionary<IntPtr, Follow>();

        /// <summary>
        /// Per car state carried between ticks and frames; Attach replaces it whole.
        /// </summary>
        private sealed class Follow
        {
            internal string Who;
            internal LandVehicle Car;
            internal Action<string> GiveUp;
            internal DriveProfile Profile;
            internal bool Driverless;
            /// <summary>
            /// Checkpoint currently waited at, and the seconds spent waiting at it.
            /// </summary>
            internal IntPtr CheckpointSeen;
            internal float CheckpointWait;
            internal bool Rolling;
            /// <summary>
            /// Time of the next speed plan; zero forces one.
            /// </summary>
            internal float NextPlan;
            internal SmoothedPath Path;
            /// <summary>
            /// Segment the car was last found on, the centre of the next search window.
            /// </summary>
            internal int Progress;
            internal float LastLog;
            internal float LastTick;
            internal Manoeuvre Manoeuvre;
            internal float ManoeuvreStart;
            internal Vector3 ManoeuvreFrom;
            internal bool BypassAfterReverse;
            /// <summary>
            /// Sideways shift of the pursuit target in metres, positive to the left; Swing and
            /// Nudge are its bend and corner parts.
            /// </summary>
            internal float Offset;
            internal float Nudge;
            internal float Swing;
            internal float NextCorner;
            internal int CornerSide;
            internal IntPtr CornerSeen;
            internal float WaitFor;
            internal float SweepWait;
            internal float WedgedFor;
            /// <summary>
            /// Reverses since the count last cleared, limited by MaxReverses.
            /// </summary>
            internal int Reverses;
            internal Vector3 LastReverseAt;
            internal int VanillaReversesStopped;
            internal float Cte;
            internal float WorstLeft;
            internal float WorstRight;
            internal float NextCteLog;
            internal IntPtr RampSeen;
            internal bool OnLine;
            internal int TurnSteps;
            /// <summary>
            /// Direction the turn is driving: 1 forward, -1 back, 0 while the wheels are still
            /// setting.
            /// </summary>
            internal int TurnDrive;
            internal Vector3 StepFrom;
            internal float StepStart;
            internal float StallFor;
            internal float HeldFor;
            /// <summary>
            /// Current pass shift in metres; zero means no pass.
            /// </summary>
            internal float Avoid;
            internal Transform AvoidBody;
            internal Vector3 AvoidCentre;
            internal float AvoidHalf;
            internal IntPtr AvoidRefused;
            /// <summary>
            /// Used as the speed until the first plan.
            /// </summary>
            internal float PlanKmh = 8f;
            /// <summary>
            /// MaxValue means no coasting speed; Roll's log shows it as a dash.
            /// </summary>
            internal float CoastKmh = float.MaxValue;
            internal float RollLogAt = -10f;
            internal string PlanWhy = string.Empty;
            /// <summary>
            /// MaxValue means nothing is at the car's corner.
            /// </summary>
            internal float CornerAt = float.MaxValue;
            internal bool Stopped;
            internal string CornerWhat = string.Empty;
            internal float LastReverseStopLog = -100f;
            internal string LastLine = string.Empty;
            /// <summary>
            /// Steering rate recorded at the first attach; -1 when unknown.
            /// </summary>
            internal float VanillaFollowRate = -1f;
            /// <summary>
            /// 1 for a forward turn move, -1 for a back move.
            /// </summary>
            internal int TurnDir = 1;
            /// <summary>
            /// 1 turns right, -1 turns left on forward moves.
            /// </summary>
            internal int TurnSide = 1;
            internal string AvoidWhat = string.Empty;
        }

        /// <summary>
        /// What Drive is doing for the car; anything other than Follow takes precedence over plain
        /// path following.
        /// </summary>
        private enum Manoeuvre
        {
            Follow,
            Reverse,
            Bypass,
            Turn,
        }
    }
}
