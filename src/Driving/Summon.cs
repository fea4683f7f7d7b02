/*
 * Lets a player send an owned, driverless car to themselves or to a chosen point, with the host
 * doing the driving. The client side sends summon, go-to and cancel requests and stores the status
 * broadcasts that come back. The host side checks each request and keeps one Job per car id in
 * Jobs. It drives the car with the vehicle agent's Navigate, and results return through callbacks
 * that first confirm their job is still the current entry, because a newer job can replace it at
 * any time. When the errand ends, PullOver swaps in a parking job that heads for a found spot or a
 * roadside verge and hands over to the Parking manoeuvre. Tick, on the host, enforces timeouts,
 * follows a moving owner and starts the manoeuvre once a spot is in reach; every ending goes
 * through Finish or Stop, which release the car and broadcast the result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using MelonLoader;
using Yesla.Net;
using Yesla.Vehicle;
using UnityEngine;
using Il2CppPathfinding;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.AI;

namespace Yesla.Driving
{
    // Summon a driverless owned car: the owner asks, the host drives the car along the roads
    // to the owner's player, or to a chosen spot where it parks.
    internal static partial class Summon
    {
        // Closer than this: already beside the player, nothing to drive.
        const float AlreadyHere = 12f;
        /// <summary>
        /// Compared in Tick against Job.Started using Time.time. PullOver creates the parking job
        /// with a fresh Started, so the parking phase gets its own 300 seconds.
        /// </summary>
        const float MaxSeconds = 300f;   // never leave a car driving forever
        /// <summary>
        /// HostStart uses this with PlayerNear: if any player is within 40 m of a car that stands
        /// too far from the road, it refuses to teleport the car onto the road.
        /// </summary>
        const float UnseenRadius = 40f;
        /// <summary>
        /// OnResult checks Retries before incrementing it, so one target gets at most four
        /// navigation attempts: the first plus three retries, each to a different road point.
        /// Follow resets the count when the target moves.
        /// </summary>
        const int MaxRetries = 3;       // alternate road points tried after a no-route
        /// <summary>
        /// Passed by PullOver to Parking.Find as the radius for looking for a spot around the point
        /// to stop near.
        /// </summary>
        const float StopParkRadius = 40f;
        /// <summary>
        /// Deceleration in m/s² for the braking distance v²/(2a) in Roadside. The speed is
        /// converted to m/s before use.
        /// </summary>
        const float PullOverBrake = 3f;   // park in reach: ease to a stop
        /// <summary>
        /// Metres added on top of the braking distance. At 36 km/h the speed is 10 m/s, so the
        /// braking distance is 100 / 6 ≈ 16.7 m and the verge is sought about 22.7 m ahead.
        /// </summary>
        const float PullOverLead = 6f;
        const float FollowMove = 8f;      // a summoned car follows once its owner moves this far from the target
        /// <summary>
        /// Seconds between Follow checks. Follow stretches this to 10 s while the owner cannot be
        /// found.
        /// </summary>
        const float FollowEvery = 1.5f;

        /// <summary>
        /// Host-only table with at most one live job per car id. Callbacks compare their own job by
        /// reference against this entry to tell whether it was replaced or ended.
        /// </summary>
        static readonly Dictionary<int, Job> Jobs = new Dictionary<int, Job>();
        // Latest status per car for everyone's UI. Entries stay until replaced or cleared.
        static readonly Dictionary<int, (SummonState state, string message)> Status =
            new Dictionary<int, (SummonState, string)>();
        /// <summary>
        /// Time.time of the next ClearSettled pass, which keeps that pass to at most once per
        /// second.
        /// </summary>
        static float _nextSettledCheck;

        /// <summary>
        /// Mutable state of one errand. PullOver builds a new Job for the parking phase instead of
        /// changing the driving one, so callbacks still bound to the driving job see that they were
        /// replaced.
        /// </summary>
        sealed class Job
        {
            internal LandVehicle Car;
            internal int CarId;
            internal string Owner;
            internal Vector3 Target;
            /// <summary>
            /// Time.time when the job was created; the MaxSeconds timeout counts from here.
            /// </summary>
            internal float Started;
            internal int Retries;                     // alternate road points tried after a no-route
            /// <summary>
            /// Road points already used by retries. RetryNearestRoad skips any candidate within 1 m
            /// of one of these.
            /// </summary>
            internal readonly List<Vector3> Tried = new List<Vector3>();
            internal DriveProfile Profile;
            internal bool Parking;                    // driving to a parking spot, not to the player
            internal ParkTarget Park;                 // where it is heading
            internal bool Manoeuvre;                  // in reach of the spot: the parking manoeuvre drives
            /// <summary>
            /// Time.time of the next Parking.InReach check in Tick. Checks run every 0.25 s while
            /// the car drives to a spot.
            /// </summary>
            internal float NextReach;
            internal bool GoTo;                       // drive here and stop, instead of following the owner
            internal string Label = "";               // what "here" is called, for the driver's messages
            internal bool WokeUp;                     // the log's one-time kinematic notice
            internal bool Fallback;                   // this job gave up on the spot and is going back to the road
            /// <summary>
            /// Starts at zero, so the first Tick of a summon runs Follow at once.
            /// </summary>
            internal float NextFollow;
        }

        /// <summary>
        /// ApplyState increments this for every accepted status. A changed value means Status may
        /// hold new data.
        /// </summary>
        internal static int Revision { get; private set; }

        // Status changes of my own cars, as they arrive from the host.
        internal static event Action<LandVehicle, SummonState, string> MineChanged;

        /// <summary>
        /// Looks the car up by its network id. A null car, a negative id or a missing entry all
        /// give (Off, "").
        /// </summary>
        internal static (SummonState state, string message) StatusOf(LandVehicle car)
        {
            int id = car != null ? Fleet.NetId(car) : -1;
            return id >= 0 && Status.TryGetValue(id, out (SummonState state, string message) s)
                ? s : (SummonState.Off, "");
        }

        // --- Client -----------------------------------------------------------------

        // Returns null when the request was sent, otherwise why it wasn't.
        internal static string Request(LandVehicle car)
        {
            if (car == null)
                return "No Yesla.";
            if (!Fleet.IsMine(car))
                return "This Yesla is not yours.";
            Player me = Player.Local;
            if (me == null)
                return "No player.";
            // Sends the player's position at the moment of asking. On the host, Follow later moves
            // the target if the owner walks away.
            Vector3 at = me.transform.position;
            DriveProfile profile = DriveProfile.Current;
            // Arguments in order: car id, own player code, position as text from Vec, profile id.
            // HostStart checks ownership again against the host's own record.
            YeslaNet.ToHost("req.summon", Fleet.NetId(car).ToString(CultureInfo.InvariantCulture),
                Fleet.MyCode(), Vec(at), profile.Id);
            Core.Log.Msg($"[Summon] asked {car.VehicleName} #{Fleet.NetId(car)} to come to " +
                $"{at.ToString("F0", CultureInfo.InvariantCulture)} ({profile.Label}).");
            // Null means only that the message went out. Acceptance or refusal arrives later as a
            // "summon" status through ApplyState.
            return null;
        }

        // Drive to a point and park there. Same conventions as Request: null when sent, otherwise
        // why not.
        internal static string SendTo(LandVehicle car, Vector3 target, string label)
        {
            if (car == null)
                return "No Yesla.";
            if (!Fleet.IsMine(car))
                return "This Yesla is not yours.";
            DriveProfile profile = DriveProfile.Current;
            // Same fields as req.summon plus the label, with null sent as an empty string.
            YeslaNet.ToHost("req.goto", Fleet.NetId(car).ToString(CultureInfo.InvariantCulture),
                Fleet.MyCode(), Vec(target), profile.Id, label ?? "");
            Core.Log.Msg($"[Summon] asked {car.VehicleName} #{Fleet.NetId(car)} to go to {label} " +
                $"at {target.ToString("F0", CultureInfo.InvariantCulture)} ({profile.Label}).");
            return null;
        }

        /// <summary>
        /// No ownership check here: HostCancel compares the requester with the job's owner and
        /// silently ignores anyone else.
        /// </summary>
        internal static string Cancel(LandVehicle car)
        {
            if (car == null)
                return "No Yesla.";
            YeslaNet.ToHost("req.unsummon",
                Fleet.NetId(car).ToString(CultureInfo.InvariantCulture), Fleet.MyCode());
            Core.Log.Msg($"[Summon] asked {car.VehicleName} #{Fleet.NetId(car)} to stop coming.");
            return null;
        }

        // --- Host -------------------------------------------------------------------

        internal static void HostStart(int carId, string requester, Vector3 playerAt, string profileId,
            bool goTo = false, string label = null)
        {
            // The checks run in order: car exists, requester owns it, nobody is inside, it has an
            // agent, it is not already beside the player, it is near enough to the road. Each
            // refusal broadcasts a Failed or Arrived status and starts no job.
            LandVehicle car = Fleet.FindById(carId);
            if (car == null)
            {
                Report(carId, SummonState.Failed, "The car is gone.");
                Core.Log.Warning($"[Summon] no car #{carId}.");
                return;
            }
            Fleet.Rec rec = Fleet.HostRec(car);
            // A car with no host record counts as not owned.
            if (rec == null || rec.Owner != requester)
            {
                Core.Log.Warning($"[Summon] {requester} may not summon {car.VehicleName} #{carId} " +
                    $"(owner {rec?.Owner ?? "unknown"}).");
                Report(carId, SummonState.Failed, "This Yesla is not yours.");
                return;
            }
            if (car.IsOccupied)
            {
                Report(carId, SummonState.Failed, "Someone is in the car.");
                Core.Log.Msg($"[Summon] refused: #{carId} is occupied.");
                return;
            }
            if (car.Agent == null)
            {
                Report(carId, SummonState.Failed, "This car cannot drive itself.");
                Core.Log.Error($"[Summon] #{carId} has no VehicleAgent.");
                return;
            }
            float distance = Vector3.Distance(car.transform.position, playerAt);
            // For a summon, a car 10 m away reports Arrived without moving. For a go-to, the same
            // closeness is handled after the job exists, by parking right there.
            if (distance < AlreadyHere && !goTo)
            {
                Report(carId, SummonState.Arrived, "Your car is already here.");
                Core.Log.Msg($"[Summon] #{carId} is {distance:F0} m away - already here.");
                return;
            }
            float offRoad = car.Agent.GetDistanceFromVehicleGraph();
            bool snap = false;
            // An off-road car is accepted only if nobody is within UnseenRadius. Then snap is set
            // and the teleport happens in SnapThenGo.
            if (offRoad > Autopilot.MaxDistanceFromRoad)
            {
                // Putting a car onto the road teleports it; never while someone can see it.
                string near = PlayerNear(car.transform.position, UnseenRadius);
                if (near != null)
                {
                    Core.Log.Msg($"[Summon] refused: #{carId} stands {offRoad:F0} m from the road and " +
                        $"{near} is next to it.");
                    Report(carId, SummonState.Failed, "Your car is too far from the road.");
                    return;
                }
                snap = true;
                Core.Log.Msg($"[Summon] #{carId} stands {offRoad:F0} m from the road with nobody near - " +
                    "putting it onto the road.");
            }
            // A running job for the same car is stopped without a status of its own; the new job
            // reports its state just below.
            if (Jobs.TryGetValue(carId, out Job old))
                Stop(old, null, "summoned again");
            var job = new Job
            {
                Car = car,
                CarId = carId,
                Owner = requester,
                Target = playerAt,
                Started = Time.time,
                GoTo = goTo,
                Label = label ?? ""
            };
            // Registered before any navigation starts, so callbacks raised by that navigation find
            // the job current.
            Jobs[carId] = job;
            DriveProfile profile = DriveProfile.Find(profileId);
            if (profile == null)
            {
                Core.Log.Msg($"[Summon] request without a known drive profile ('{profileId}') - using Standard.");
                profile = DriveProfile.Standard;
            }
            job.Profile = profile;
            // A go-to whose car is already within AlreadyHere of the target skips driving and goes
            // straight to parking near the target.
            if (goTo && distance < AlreadyHere)
            {
                Core.Log.Msg($"[Summon] #{carId} is {distance:F0} m from {job.Label} - parking right there.");
                PullOver(job, playerAt, "already at " + job.Label);
                return;
            }
            // The follower's give-up reason becomes the player's message: "stuck" and "checkpoint"
            // have their own texts, and any other reason gives a generic one.
            PathFollower.Attach(car, "Summon", profile, reason =>
                Finish(job, SummonState.Failed,
                    reason == "stuck" ? "Your car got stuck."
                    : reason == "checkpoint" ? "A police checkpoint blocks the way."
                    : "Summon stopped.",
                    reason), true);
            // Going carries the destination label for the UI; Coming carries an empty message.
            Report(carId, goTo ? SummonState.Going : SummonState.Coming, goTo ? job.Label : "");
            Core.Log.Msg($"[Summon] {car.VehicleName} #{carId} drives to {(goTo ? job.Label : requester)} " +
                $"at {playerAt.ToString("F0", CultureInfo.InvariantCulture)}, {distance:F0} m away.");
            if (!snap)
            {
                Go(job, playerAt);
                return;
            }
            // With a snap, the teleport runs in a coroutine, and navigation starts only after its
            // wait.
            MelonCoroutines.Start(SnapThenGo(job));
        }

        /// <summary>
        /// Teleports the car onto the road graph, waits half a second, then starts navigation. A
        /// teleport failure ends the job as Failed before any wait.
        /// </summary>
        static IEnumerator SnapThenGo(Job job)
        {
            try
            {
                Vector3 from = job.Car.transform.position;
                job.Car.Agent.Teleporter.MoveToGraph(false);
                Core.Log.Msg($"[Summon] #{job.CarId} put onto the road: " +
                    $"{from.ToString("F0", CultureInfo.InvariantCulture)} -> " +
                    $"{job.Car.transform.position.ToString("F0", CultureInfo.InvariantCulture)}.");
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Summon] could not put #{job.CarId} onto the road: {e.Message}");
                Finish(job, SummonState.Failed, "Your car is too far from the road.", "snap failed");
                yield break;
            }
            yield return new WaitForSeconds(0.5f);
            // The job may have been cancelled, replaced or lost its car during the wait. In that
            // case the coroutine quits without touching the newer state.
            if (!Jobs.TryGetValue(job.CarId, out Job current) || !ReferenceEquals(current, job) ||
                job.Car == null)
            {
                Core.Log.Msg($"[Summon] #{job.CarId} summon ended while the car was put onto the road.");
                yield break;
            }
            try
            {
                Go(job, job.Target);
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Summon] #{job.CarId} could not start after the snap: {e.Message}");
                Finish(job, SummonState.Failed, "No route to you.", "start failed");
            }
        }

        /// <summary>
        /// Starts a new Navigate toward the target, with OnResult bound to this job. Follow and
        /// RetryNearestRoad call it again on a job already running, and OnResult ignores results
        /// for jobs no longer current.
        /// </summary>
        static void Go(Job job, Vector3 target)
        {
            var settings = new NavigationSettings { ensureProximityToGraph = false, endAtRoad = true };
            Action<VehicleAgent.ENavigationResult> done = r => OnResult(job, r);
            job.Car.Agent.Navigate(target, settings, done);
        }

        // After a no-route: the next untried point on the roads closest to the target.
        static IEnumerator RetryNearestRoad(Job job)
        {
            // Defers the retry by one frame, outside the OnResult callback that started this
            // coroutine. The job is checked again because it may have ended in that frame.
            yield return null;
            if (!Jobs.TryGetValue(job.CarId, out Job current) || !ReferenceEquals(current, job) ||
                job.Car == null)
            {
                Core.Log.Msg($"[Summon] #{job.CarId} retry dropped: the summon ended.");
                yield break;
            }
            Vector3? road = null;
            try
            {
                // Asks for the 6 links nearest the target and takes the first whose closest point
                // is not within 1 m of a tried point. If the first retry used link 0's point, the
                // second retry takes link 1's point, unless that lies within 1 m of the first.
                Il2CppSystem.Collections.Generic.List<NodeLink> links = NodeLink.GetClosestLinks(job.Target, 6);
                for (int i = 0; links != null && i < links.Count && !road.HasValue; i++)
                {
                    Vector3 point = links[i].GetClosestPoint(job.Target);
                    if (!job.Tried.Exists(t => Vector3.Distance(t, point) < 1f))
                        road = point;
                }
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Summon] could not find the road nearest to " +
                    $"{job.Target.ToString("F0", CultureInfo.InvariantCulture)}: {e.Message}");
                Finish(job, SummonState.Failed, "No route to you.", "no road near the player");
                yield break;
            }
            if (!road.HasValue)
            {
                Finish(job, SummonState.Failed, "No route to you.", "no untried road point left near the player");
                yield break;
            }
            // Recorded before Go, so a later retry skips this point even if Go throws.
            job.Tried.Add(road.Value);
            // Retries was already incremented in OnResult, so the first retry logs as road point
            // 1.
            Core.Log.Msg($"[Summon] #{job.CarId}: no route to " +
                $"{job.Target.ToString("F0", CultureInfo.InvariantCulture)} - trying road point {job.Retries} at " +
                $"{road.Value.ToString("F0", CultureInfo.InvariantCulture)}, " +
                $"{Vector3.Distance(road.Value, job.Target):F0} m from the player.");
            try
            {
                Go(job, road.Value);
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Summon] retry for #{job.CarId} failed: {e.Message}");
                Finish(job, SummonState.Failed, "No route to you.", "retry failed");
            }
        }

        /// <summary>
        /// Starts parking one frame after a go-to arrives, outside OnResult. There is no car check
        /// here because PullOver itself finishes the job when the car is gone.
        /// </summary>
        static IEnumerator ParkOnArrival(Job job)
        {
            yield return null;
            if (!Jobs.TryGetValue(job.CarId, out Job current) || !ReferenceEquals(current, job))
            {
                Core.Log.Msg($"[Summon] #{job.CarId} parking on arrival dropped: the job ended.");
                yield break;
            }
            PullOver(job, job.Target, "arrived at " + job.Label);
        }

        /// <summary>
        /// No job: Off is still broadcast, so a leftover status clears. Wrong requester: ignored
        /// without any status. Parking job: ends at once as Off. Driving job: pulls over near the
        /// car's current position, or near the target when the car is gone.
        /// </summary>
        internal static void HostCancel(int carId, string requester)
        {
            if (!Jobs.TryGetValue(carId, out Job job))
            {
                Core.Log.Msg($"[Summon] cancel for #{carId}: nothing running.");
                Report(carId, SummonState.Off, "");
                return;
            }
            if (job.Owner != requester)
            {
                Core.Log.Warning($"[Summon] {requester} may not cancel the summon of #{carId}.");
                return;
            }
            if (job.Parking)
            {
                Finish(job, SummonState.Off, "", "parking cancelled by the owner");
                return;
            }
            PullOver(job, job.Car != null ? job.Car.transform.position : job.Target, "stopped by its owner");
        }

        // The errand is over: park near `near`, or at the roadside when there is no spot.
        static void PullOver(Job job, Vector3 near, string cause)
        {
            LandVehicle car = job.Car;
            if (car == null)
            {
                Finish(job, SummonState.Off, "", "cancelled, the car is gone");
                return;
            }
            Vector3 at = car.transform.position;
            ParkTarget spot = null;
            string why = "";
            try
            {
                spot = Parking.Find(car, near, out why, StopParkRadius, true);
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Summon] #{job.CarId} could not look for a parking spot: {e.Message}");
            }
            var park = new Job
            {
                Car = car,
                CarId = job.CarId,
                Owner = job.Owner,
                Target = at,
                Started = Time.time,
                Profile = job.Profile,
                Parking = true,
                Park = spot,
                GoTo = job.GoTo,
                Label = job.Label
            };
            // Overwriting the entry is what makes callbacks bound to the old driving job ignore
            // later results.
            Jobs[job.CarId] = park;
            Report(job.CarId, SummonState.Parking, "");
            if (spot == null)
            {
                Core.Log.Msg($"[Summon] #{job.CarId} {cause} at {at.ToString("F0", CultureInfo.InvariantCulture)}: " +
                    $"{why} - pulling over at the roadside.");
                // With no spot, the verge from Roadside goes straight to the manoeuvre, without
                // any road AI route.
                Manoeuvre(park, Roadside(car));
                return;
            }
            Core.Log.Msg($"[Summon] #{job.CarId} {cause} at {at.ToString("F0", CultureInfo.InvariantCulture)} - " +
                $"parking in {spot.Label}.");
            DriveTo(park, spot);
        }

        /// <summary>
        /// Also used by OnParked to move on to a next spot with the same job. A non-kerb spot
        /// already in reach skips the road AI. Otherwise the follower is re-attached, with a
        /// give-up path to the verge, and the agent navigates to spot.Entry without ending at the
        /// road.
        /// </summary>
        static void DriveTo(Job park, ParkTarget spot)
        {
            park.Park = spot;
            // Cleared so this job's callbacks act again when it is reused for a next spot after a
            // manoeuvre.
            park.Manoeuvre = false;
            LandVehicle car = park.Car;
            if (!spot.Kerb && Parking.InReach(car, spot, out string reach))
            {
                Core.Log.Msg($"[Summon] #{park.CarId}: {spot.Label} is in reach, {reach} - " +
                    "parking without the road AI.");
                Manoeuvre(park, spot);
                return;
            }
            PathFollower.Detach(car);
            PathFollower.Attach(car, "Summon", park.Profile, reason =>
            {
                // Give-ups are ignored once the job is replaced or the manoeuvre has started.
                if (!Jobs.TryGetValue(park.CarId, out Job current) || !ReferenceEquals(current, park) ||
                    park.Manoeuvre)
                    return;
                Core.Log.Msg($"[Summon] #{park.CarId} gave up the way to {spot.Label} ({reason}) - " +
                    "pulling over at the roadside.");
                Manoeuvre(park, Roadside(car));
            }, true);
            var settings = new NavigationSettings { ensureProximityToGraph = false, endAtRoad = false };
            Action<VehicleAgent.ENavigationResult> done = r => OnParkRoute(park, r);
            try
            {
                car.Agent.Navigate(spot.Entry, settings, done);
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Summon] #{park.CarId} could not drive to {spot.Label}: {e.Message}");
                // If Navigate throws, the car pulls over at a verge instead.
                Manoeuvre(park, Roadside(car));
            }
        }

        // A verge ahead, past the distance the car needs to brake from its current speed.
        static ParkTarget Roadside(LandVehicle car)
        {
            float speed = car.Speed_Kmh / 3.6f;
            return Parking.Verge(car, speed * speed / (2f * PullOverBrake) + PullOverLead);
        }

        // The road AI lets go and the parking manoeuvre drives the car into the spot.
        static void Manoeuvre(Job job, ParkTarget spot)
        {
            LandVehicle car = job.Car;
            job.Park = spot;
            // Set before the road AI stops, so the navigation result that the stop raises is
            // ignored by the callbacks still bound to this job.
            job.Manoeuvre = true;
            PathFollower.Detach(car);
            try
            {
                if (car.Agent != null && car.Agent.AutoDriving)
                {
                    car.Agent.StopNavigating();
                    car.Agent.Flags.ResetFlags();
                }
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Summon] could not stop the road AI of #{job.CarId} for parking: {e.Message}");
            }
            Core.Log.Msg($"[Summon] #{job.CarId} parks at {spot.Label}.");
            // The result of the manoeuvre returns to OnParked with this same job.
            Parking.Start(car, spot, (ok, why) => OnParked(job, ok, why));
        }

        // The road AI's answer on the way to a spot's entry.
        static void OnParkRoute(Job park, VehicleAgent.ENavigationResult result)
        {
            if (!Jobs.TryGetValue(park.CarId, out Job current) || !ReferenceEquals(current, park) ||
                park.Manoeuvre)
                return;
            Core.Log.Msg($"[Summon] road AI reported {result} for #{park.CarId} on the way to {park.Park.Label}.");
            switch (result)
            {
                case VehicleAgent.ENavigationResult.Complete:
                    Manoeuvre(park, park.Park);
                    return;
                case VehicleAgent.ENavigationResult.Failed:
                    Core.Log.Msg($"[Summon] #{park.CarId}: no route to {park.Park.Label} - pulling over at the roadside.");
                    Manoeuvre(park, Roadside(park.Car));
                    return;
                case VehicleAgent.ENavigationResult.Stopped:
                    Finish(park, SummonState.Off, "", "the road AI stopped on the way to " + park.Park.Label);
                    return;
            }
        }

        static void OnParked(Job park, bool ok, string why)
        {
            // Both paths call Parking.TakeNext; only the current job acts on what it returns.
            if (!Jobs.TryGetValue(park.CarId, out Job current) || !ReferenceEquals(current, park))
            {
                Parking.TakeNext();
                return;
            }
            ParkTarget next = Parking.TakeNext();
            // A next spot from Parking takes priority over the success or failure of this one.
            if (next != null && park.Car != null)
            {
                Core.Log.Msg($"[Summon] #{park.CarId}: {why} - driving to {next.Label}.");
                DriveTo(park, next);
                return;
            }
            // A failed non-kerb spot triggers one drive back to the road. ToRoadside sets
            // Fallback, so a second failure ends the job instead of looping.
            if (!ok && !park.Fallback && park.Car != null && park.Park != null && !park.Park.Kerb)
            {
                ToRoadside(park, why);
                return;
            }
            // Success and failure both end as Off with an empty message; the reason goes only to
            // the log.
            Finish(park, SummonState.Off, "",
                ok ? "parked in " + park.Park.Label : "could not park in " + park.Park.Label + ": " + why);
        }

        // The spot failed: drive back to the nearest road and pull over there.
        static void ToRoadside(Job park, string why)
        {
            LandVehicle car = park.Car;
            park.Fallback = true;
            // Cleared so this job's follower and navigation callbacks act again after the failed
            // manoeuvre.
            park.Manoeuvre = false;
            Vector3? road = null;
            try
            {
                Il2CppSystem.Collections.Generic.List<NodeLink> links =
                    NodeLink.GetClosestLinks(car.transform.position, 1);
                if (links != null && links.Count > 0)
                    road = links[0].GetClosestPoint(car.transform.position);
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Summon] #{park.CarId} could not find the nearest road: {e.Message}");
            }
            // With no road found, the job ends as Off where the car stands.
            if (!road.HasValue)
            {
                Finish(park, SummonState.Off, "",
                    $"could not park in {park.Park.Label} ({why}) and found no road to pull over on");
                return;
            }
            Core.Log.Msg($"[Summon] #{park.CarId} could not park in {park.Park.Label} ({why}) - back to the road at " +
                $"{road.Value.ToString("F0", CultureInfo.InvariantCulture)} to pull over.");
            PathFollower.Detach(car);
            PathFollower.Attach(car, "Summon", park.Profile, reason =>
            {
                if (!Jobs.TryGetValue(park.CarId, out Job current) || !ReferenceEquals(current, park) ||
                    park.Manoeuvre)
                    return;
                Core.Log.Msg($"[Summon] #{park.CarId} gave up the way back to the road ({reason}) - " +
                    "pulling over where it is.");
                Manoeuvre(park, Roadside(car));
            }, true);
            var settings = new NavigationSettings { ensureProximityToGraph = false, endAtRoad = true };
            // Stopped ends the job. Any other result, success or failure, pulls over at a verge
            // from wherever the car now is.
            Action<VehicleAgent.ENavigationResult> done = r =>
            {
                if (!Jobs.TryGetValue(park.CarId, out Job current) || !ReferenceEquals(current, park) ||
                    park.Manoeuvre)
                    return;
                Core.Log.Msg($"[Summon] road AI reported {r} for #{park.CarId} on the way back to the road.");
                if (r == VehicleAgent.ENavigationResult.Stopped)
                {
                    Finish(park, SummonState.Off, "", "the road AI stopped on the way back to the road");
                    return;
                }
                Manoeuvre(park, Roadside(park.Car));
            };
            try
            {
                car.Agent.Navigate(road.Value, settings, done);
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Summon] #{park.CarId} could not drive back to the road: {e.Message}");
                Manoeuvre(park, Roadside(car));
            }
        }

        /// <summary>
        /// Logs before the currency check, so results for replaced jobs still appear in the log.
        /// </summary>
        static void OnResult(Job job, VehicleAgent.ENavigationResult result)
        {
            Core.Log.Msg($"[Summon] road AI reported {result} for #{job.CarId}.");
            if (!Jobs.TryGetValue(job.CarId, out Job current) || !ReferenceEquals(current, job))
                return;
            switch (result)
            {
                case VehicleAgent.ENavigationResult.Complete:
                    // A go-to parks at its destination on arrival; a summon ends as Arrived.
                    if (job.GoTo)
                    {
                        MelonCoroutines.Start(ParkOnArrival(job));
                        return;
                    }
                    Finish(job, SummonState.Arrived, "Your car is here.", "arrived");
                    return;
                case VehicleAgent.ENavigationResult.Failed:
                    // With MaxRetries 3, failures at Retries 0, 1 and 2 each start a retry. The
                    // fourth failure ends the job.
                    if (job.Retries < MaxRetries)
                    {
                        job.Retries++;
                        MelonCoroutines.Start(RetryNearestRoad(job));
                        return;
                    }
                    Finish(job, SummonState.Failed, job.GoTo ? "No route there." : "No route to you.",
                        $"no route, {MaxRetries} road points near the target tried");
                    return;
                case VehicleAgent.ENavigationResult.Stopped:
                    Finish(job, SummonState.Failed, "Summon stopped.", "the road AI stopped");
                    return;
            }
        }

        /// <summary>
        /// Runs only on the host. It loops over a copy of the jobs because Finish, PullOver and
        /// Manoeuvre change Jobs during the loop. Per job, the checks go in order: car gone,
        /// someone inside, timed out, then upkeep.
        /// </summary>
        internal static void Tick()
        {
            if (!YeslaNet.IsHost)
                return;
            ClearSettled();
            if (Jobs.Count == 0)
                return;
            foreach (Job job in new List<Job>(Jobs.Values))
            {
                if (job.Car == null)
                    Finish(job, SummonState.Failed, "The car is gone.", "car destroyed");
                else if (job.Car.IsOccupied)
                    Finish(job, SummonState.Off, "", "someone got in");
                else if (Time.time - job.Started > MaxSeconds)
                    Finish(job, SummonState.Failed, "Summon took too long.", $"timed out after {MaxSeconds} s");
                else
                {
                    // WokeUp keeps this notice to one log line per job.
                    if (job.Car.Rb != null && job.Car.Rb.isKinematic && !job.WokeUp)
                    {
                        Core.Log.Msg($"[Summon] #{job.CarId} is kinematic away from every player - " +
                            "keeping it physical for the errand.");
                        job.WokeUp = true;
                    }
                    job.Car.timeOnLastOccupied = Time.timeSinceLevelLoad;
                    // Following applies only to a summon in its driving phase, never to a go-to or
                    // a parking job.
                    if (!job.GoTo && !job.Parking && Time.time >= job.NextFollow)
                        Follow(job);
                    // In-reach checks run only while a parking job drives by road toward a
                    // non-kerb spot and has not fallen back.
                    if (job.Parking && !job.Fallback && job.Park != null && !job.Park.Kerb &&
                        !job.Manoeuvre && Time.time >= job.NextReach)
                    {
                        job.NextReach = Time.time + 0.25f;
                        if (Parking.InReach(job.Car, job.Park, out string reach))
                        {
                            Core.Log.Msg($"[Summon] #{job.CarId}: in reach of {job.Park.Label}, {reach} - " +
                                "the parking manoeuvre takes over from the road AI.");
                            Manoeuvre(job, job.Park);
                        }
                    }
                }
            }
        }

        // A summoned car heads for where its owner stands now, not where they asked from.
        static void Follow(Job job)
        {
            job.NextFollow = Time.time + FollowEvery;
            Player owner = OwnerOf(job);
            if (owner == null)
            {
                Core.Log.Warning($"[Summon] #{job.CarId}: its owner {job.Owner} is not in the game - " +
                    "keeping the old target.");
                // An absent owner is checked again after 10 s instead of 1.5 s.
                job.NextFollow = Time.time + 10f;
                return;
            }
            Vector3 at = owner.transform.position;
            float moved = Vector3.Distance(at, job.Target);
            if (moved < FollowMove)
                return;
            if (job.Car.Agent == null || !job.Car.Agent.AutoDriving)
            {
                Core.Log.Msg($"[Summon] #{job.CarId}: {job.Owner} moved {moved:F0} m, but the road AI is not " +
                    "driving yet - the target is updated for the start.");
                job.Target = at;
                return;
            }
            Core.Log.Msg($"[Summon] #{job.CarId}: {job.Owner} moved {moved:F0} m from " +
                $"{job.Target.ToString("F0", CultureInfo.InvariantCulture)} - driving to " +
                $"{at.ToString("F0", CultureInfo.InvariantCulture)} instead.");
            job.Target = at;
            job.Retries = 0;
            job.Tried.Clear();
            try
            {
                Go(job, at);
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Summon] #{job.CarId} could not head for the player's new position: {e.Message}");
            }
        }

        /// <summary>
        /// Returns the first player whose PlayerCode equals the code the request came with, or
        /// null.
        /// </summary>
        static Player OwnerOf(Job job)
        {
            Il2CppSystem.Collections.Generic.List<Player> players = Player.PlayerList;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p != null && p.PlayerCode == job.Owner)
                    return p;
            }
            return null;
        }

        // A status with no job behind it ends once someone gets into the car or the car is gone.
        static void ClearSettled()
        {
            if (Status.Count == 0 || Time.time < _nextSettledCheck)
                return;
            _nextSettledCheck = Time.time + 1f;
            List<int> settled = null;
            foreach (KeyValuePair<int, (SummonState state, string message)> entry in Status)
                if (entry.Value.state != SummonState.Off && !Jobs.ContainsKey(entry.Key))
                {
                    LandVehicle car = Fleet.FindById(entry.Key);
                    if (car == null || car.IsOccupied)
                    {
                        settled ??= new List<int>();
                        settled.Add(entry.Key);
                    }
                }
            if (settled == null) return;
            foreach (int id in settled)
            {
                Core.Log.Msg(
                    $"[Summon] #{id} was {Status[id].state}; someone got in or the car is gone - " +
                    "status cleared.");
                Report(id, SummonState.Off, "");
            }
        }

        // Ends the job and tells everyone how it went.
        static void Finish(Job job, SummonState state, string message, string why)
        {
            // The job leaves the table and the car is released before the status goes out.
            Stop(job, message, why);
            Report(job.CarId, state, message);
        }

        // Every way out of a job: the route AI is released and the job leaves the table.
        static void Stop(Job job, string message, string why)
        {
            if (Jobs.TryGetValue(job.CarId, out Job current) && ReferenceEquals(current, job))
                Jobs.Remove(job.CarId);
            LandVehicle car = job.Car;
            PathFollower.Detach(car);
            Core.Log.Msg($"[Summon] #{job.CarId} stops: {why}.");
            if (car == null)
                return;
            // A parking manoeuvre on this car ends with the job.
            if (job.Parking && Parking.Car != null &&
                Parking.Car.Pointer == car.Pointer)
                Parking.Cancel(why);
            try
            {
                if (car.Agent != null && car.Agent.AutoDriving)
                {
                    car.Agent.StopNavigating();
                    car.Agent.Flags.ResetFlags();
                }
                // The car's controls are handed back here too, whether or not the agent was
                // driving.
                car.overrideControls = false;
            }
            catch (Exception e)
            {
                Core.Log.Error($"[Summon] could not release #{job.CarId}: {e.Message}");
            }
        }

        /// <summary>
        /// Sends the state as its enum name, which ApplyState parses back. A null message becomes
        /// an empty string.
        /// </summary>
        static void Report(int carId, SummonState state, string message)
        {
            YeslaNet.ToAll("summon", carId.ToString(CultureInfo.InvariantCulture),
                state.ToString(), message ?? "");
        }

        // Client side of "summon".
        internal static void ApplyState(string carIdText, string stateText, string message)
        {
            if (!int.TryParse(carIdText, out int id) ||
                !Enum.TryParse(stateText, out SummonState state))
            {
                Core.Log.Warning($"[Summon] unreadable status '{carIdText}' '{stateText}'.");
                return;
            }
            Status[id] = (state, message);
            Revision++;
            LandVehicle car = Fleet.FindById(id);
            if (car != null && Fleet.IsMine(car))
            {
                Core.Log.Msg($"[Summon] my {car.VehicleName} #{id}: {state}" +
                    (message.Length > 0 ? $" ({message})" : "") + ".");
                // An exception from a listener is logged. Listeners after it in the invocation
                // list do not run for this change.
                try
                {
                    MineChanged?.Invoke(car, state, message);
                }
                catch (Exception e)
                {
                    Core.Log.Error("[Summon] a listener failed: " + e);
                }
            }
        }

        /// <summary>
        /// Returns the name of the first player strictly closer than the radius, or null when there
        /// is none.
        /// </summary>
        static string PlayerNear(Vector3 at, float radius)
        {
            Il2CppSystem.Collections.Generic.List<Player> players = Player.PlayerList;
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p != null && Vector3.Distance(p.transform.position, at) < radius)
                    return p.PlayerName;
            }
            return null;
        }

        /// <summary>
        /// Writes "x,y,z" with two decimals in the invariant culture. (1.234, 5, -7.5) becomes
        /// "1.23,5.00,-7.50", so precision below 0.01 is lost.
        /// </summary>
        internal static string Vec(Vector3 v)
        {
            return v.x.ToString("F2", CultureInfo.InvariantCulture) + ',' +
                   v.y.ToString("F2", CultureInfo.InvariantCulture) + ',' +
                   v.z.ToString("F2", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Needs exactly three comma-separated invariant-culture numbers. A null or empty input
        /// splits into one part and fails. On failure v stays Vector3.zero; "1.23,5.00,-7.50" reads
        /// back as (1.23, 5, -7.5).
        /// </summary>
        internal static bool TryVec(string s, out Vector3 v)
        {
            v = Vector3.zero;
            string[] p = (s ?? "").Split(',');
            if (p.Length != 3)
                return false;
            if (!float.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) ||
                !float.TryParse(p[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y) ||
                !float.TryParse(p[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                return false;
            v = new Vector3(x, y, z);
            return true;
        }

        /// <summary>
        /// Builds a one-line summary: each job's car, owner, remaining distance, speed, kinematic
        /// flag and last follower line, followed by every stored status.
        /// </summary>
        internal static string Describe()
        {
            var sb = new System.Text.StringBuilder("summon jobs=" + Jobs.Count);
            foreach (Job j in Jobs.Values)
                sb.Append(" [#" + j.CarId + " to " + j.Owner +
                          " dist=" + (j.Car != null
                              ? Vector3.Distance(j.Car.transform.position, j.Target).ToString("F0")
                              : "-") +
                          " speed=" + (j.Car != null ? j.Car.Speed_Kmh.ToString("F0") : "-") +
                          " kinematic=" + (j.Car?.Agent != null && j.Car.Agent.KinematicMode) +
                          " follower=" + PathFollower.LastLineFor(j.Car) + "]");
            foreach (KeyValuePair<int, (SummonState state, string message)> s in Status)
                sb.Append(" status#" + s.Key + "=" + s.Value.state);
            return sb.ToString();
        }

        /// <summary>
        /// Empties the job table and the status table.
        /// </summary>
        internal static void Reset()
        {
            Jobs.Clear();
            Status.Clear();
        }
    }
}
