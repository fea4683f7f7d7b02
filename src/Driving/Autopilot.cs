using System;
using Il2CppFishNet;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Map;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Il2CppScheduleOne.Vehicles.AI;
using UnityEngine;
using Yesla.Config;
using Yesla.Phone;
using Yesla.Vehicle;

namespace Yesla.Driving;

/// <summary>
/// Drives a Yesla to a destination with the game's own road AI, then parks it.
/// Any steering, throttle or handbrake input from the driver hands the car back.
/// The road AI only navigates on the host; the ClientNavigate patch below lets it
/// run on a client for the car the local player drives.
/// </summary>
internal static partial class Autopilot
{
    private static LandVehicle? _car;
    private static ParkTarget? _park;
    private const float TakeoverThreshold = 0.5f;
    internal const float MaxDistanceFromRoad = 6f;
    private static bool _phoneWasOpen;
    private static float _nextReach;

    internal static DriveState State { get; private set; } = DriveState.Off;
    internal static Vector3? Destination { get; private set; }
    internal static string DestinationLabel { get; private set; } = string.Empty;
    internal static string LastReason { get; private set; } = string.Empty;

    internal static bool Active => State == DriveState.Driving || State == DriveState.Parking;

    /// <summary>
    /// The spot parking is working on, or, while driving, the spot the car is
    /// heading for. Null when there is neither.
    /// </summary>
    internal static ParkTarget? PlannedSpot
    {
        get
        {
            var spot = Parking.Current;
            if (spot == null && State == DriveState.Driving)
            {
                spot = _park;
            }
            return spot;
        }
    }

    /// <summary>The car the autopilot is driving, or null when it is not active.</summary>
    internal static LandVehicle? DrivenCar => Active ? _car : null;

    /// <summary>The free numbered spot the car is heading for while it is still on the road, or null once it is at it.</summary>
    internal static ParkTarget? LotSpotAhead =>
        Active && State == DriveState.Driving && _park != null && !_park.Kerb ? _park : null;

    internal static void SetDestination(Vector3 position, string label)
    {
        Destination = position;
        DestinationLabel = string.IsNullOrEmpty(label) ? position.ToString("F0") : label;
        if (Active && _car != null)
        {
            Core.Log.Msg($"[Autopilot] new destination while driving, rerouting to {DestinationLabel}");
            if (State == DriveState.Parking)
            {
                Parking.Cancel("new destination");
                PathFollower.Attach(_car, "Assisted Driving", DriveProfile.Current, Disengage, false);
                SetState(DriveState.Driving, $"rerouting to {DestinationLabel}");
            }
            Navigate(_car);
            return;
        }
        SetState(DriveState.Ready, $"destination {DestinationLabel}");
    }

    /// <summary>Forget the destination and stop.</summary>
    internal static void ClearDestination()
    {
        if (Active)
        {
            Disengage("destination cleared");
        }
        Destination = null;
        DestinationLabel = string.Empty;
        SetState(DriveState.Off, "destination cleared");
    }

    /// <summary>The vehicle the player is in, if it is one.</summary>
    internal static LandVehicle? CurrentCar()
    {
        var player = Player.Local;
        if (player == null || player.CurrentVehicle == null)
        {
            return null;
        }
        return player.CurrentVehicle.GetComponent<LandVehicle>();
    }

    /// <summary>
    /// Hand the wheel over and start driving towards the destination.
    /// </summary>
    internal static bool Engage(out string why)
    {
        var car = CurrentCar();
        if (car == null) { why = "not in a car"; Core.Log.Msg($"[Autopilot] engage refused: {why}"); return false; }
        if (!YeslaApp.IsYesla(car)) { why = "not a Yesla"; Core.Log.Msg($"[Autopilot] engage refused: {why} ({car.VehicleCode})"); return false; }
        if (!Fleet.IsMine(car)) { why = "not your Yesla"; Core.Log.Msg($"[Autopilot] engage refused: {why} ({Fleet.Describe(car)})"); return false; }
        if (!car.LocalPlayerIsDriver) { why = "not in the driver seat"; Core.Log.Msg($"[Autopilot] engage refused: {why}"); return false; }
        if (!Destination.HasValue) { why = "no destination"; Core.Log.Msg($"[Autopilot] engage refused: {why}"); return false; }
        if (car.Agent == null) { why = "this car has no road AI"; Core.Log.Warning($"[Autopilot] engage refused: {why}"); return false; }

        float offRoad = car.Agent.GetDistanceFromVehicleGraph();
        if (offRoad > MaxDistanceFromRoad)
        {
            why = $"too far from the road ({offRoad:F0} m)";
            Core.Log.Msg($"[Autopilot] engage refused: {why}");
            return false;
        }

        // The car is taken only after every check passes, so a refused engage leaves any earlier
        // drive state untouched.
        _car = car;
        // Stale spots from an earlier drive must not be offered as the next try.
        Parking.Forget();
        PathFollower.Attach(car, "Assisted Driving", DriveProfile.Current, Disengage, false);
        SetState(DriveState.Driving, $"engaged towards {DestinationLabel}");
        Navigate(car);
        // Navigate can fail at once (a client with no path calls back Failed synchronously),
        // so success is read from State afterwards, not assumed.
        why = State == DriveState.Driving ? string.Empty : LastReason;
        return State == DriveState.Driving;
    }

    /// <summary>
    /// Navigate towards the chosen park target, or the destination's own point when it
    /// has none. With a target the road AI drives to its entry point; without one it
    /// runs to the destination and pulls over at the kerb there.
    /// </summary>
    private static void Navigate(LandVehicle car, ParkTarget? park = null)
    {
        var reason = string.Empty;
        var target = park;
        // A given target wins; otherwise a spot within 60 m of the destination is searched, and
        // the reason is kept for the log when none is found.
        target ??= Parking.Find(car, Destination!.Value, out reason, 60f, false);
        _park = target;
        if (_park == null)
        {
            Core.Log.Msg($"[Autopilot] no parking spot at {DestinationLabel} ({reason}) - will pull over at the kerb.");
        }

        // With a spot the AI aims at its entry point, not the destination, so arrival lands the
        // car where parking begins.
        Vector3 plan = _park != null ? _park.Entry : Destination!.Value;
        // ensureProximityToGraph is off so a car far from the road fails (Failed) instead of
        // being teleported onto the graph.
        var settings = new NavigationSettings { ensureProximityToGraph = false, endAtRoad = false };
        // The double cast turns the method group into a managed delegate first, which the interop
        // layer can then wrap as the game's callback type.
        var callback = (VehicleAgent.NavigationCallback)(Action<VehicleAgent.ENavigationResult>)OnNavigationResult;
        car.Agent!.Navigate(plan, settings, callback);
    }

    /// <summary>
    /// Called when a navigation ends. A failed route aborts the drive; an arrival
    /// starts parking.
    /// </summary>
    private static void OnNavigationResult(VehicleAgent.ENavigationResult result)
    {
        Core.Log.Msg($"[Autopilot] road AI reported {result}");
        // Results arriving after a takeover, a parking start or a reroute are stale and ignored.
        if (State != DriveState.Driving)
        {
            return;
        }
        if (result == VehicleAgent.ENavigationResult.Failed)
        {
            Release();
            // The prior state is passed explicitly because Release has already set State to Off.
            SetState(DriveState.Aborted, $"no route to {DestinationLabel}", DriveState.Driving);
        }
        else if (result == VehicleAgent.ENavigationResult.Complete)
        {
            StartParking(null);
        }
    }

    /// <summary>
    /// Hand the car from the road AI to Autopark: into the spot planned for the drive, or, with
    /// none, over to the kerb ahead (half onto the pavement where there is one).
    /// </summary>
    private static void StartParking(string? why)
    {
        var car = _car;
        if (car == null)
        {
            return;
        }
        var from = State;
        StopAgent(car);
        _park ??= Parking.Verge(car, 8f);
        SetState(DriveState.Parking, why ?? $"at {DestinationLabel}, parking at {_park.Label}", from);
        Parking.Start(car, _park, OnParked);
    }

    /// <summary>
    /// Called when parking finishes. If parking offers another spot to try, the car
    /// drives on to it; otherwise the car is released and the outcome recorded.
    /// </summary>
    private static void OnParked(bool ok, string why)
    {
        // A late callback after a takeover or a reroute must not drive the car again.
        if (State != DriveState.Parking)
        {
            return;
        }

        // While parking offers another spot, the car keeps driving; it is released only when the
        // list runs out.
        var next = Parking.TakeNext();
        if (next != null && _car != null)
        {
            PathFollower.Attach(_car, "Assisted Driving", DriveProfile.Current, Disengage, false);
            SetState(DriveState.Driving, why, DriveState.Parking);
            Navigate(_car, next);
            return;
        }

        // The label is read before Release, which clears the car but not the spot.
        string at = _park != null && !_park.Kerb ? "a parking spot" : "the kerb";
        Release();
        // Arrival is reported whether or not parking succeeded; only the message differs.
        SetState(DriveState.Arrived, ok ? $"parked at {at} at {DestinationLabel}" : $"arrived at {DestinationLabel}, could not park: {why}", DriveState.Parking);
    }

    /// <summary>Let go, for any reason: a player input, loss of the car or its road AI, or the driver getting out. Reason-logged by SetState.</summary>
    internal static void Disengage(string reason)
    {
        // Repeated calls, such as several inputs in one frame, do nothing after the first.
        if (!Active)
        {
            return;
        }
        // Captured before Release resets State, so the log shows the real transition.
        var from = State;
        Parking.Cancel(reason);
        Release();
        SetState(DriveState.Aborted, reason, from);
    }

    /// <summary>
    /// Stop the road AI so parking can take over, keeping hold of the car.
    /// </summary>
    private static void StopAgent(LandVehicle car)
    {
        // Detach runs even for a null car so the follower never keeps a stale hook.
        PathFollower.Detach(car);
        if (car == null || car.Agent == null)
        {
            return;
        }
        try
        {
            // Parking is set before stopping the AI, so a navigation result raised by
            // StopNavigating sees Parking and is ignored.
            State = DriveState.Parking;
            car.Agent.StopNavigating();
            car.Agent.Flags.ResetFlags();
        }
        catch (Exception ex)
        {
            Core.Log.Error($"[Autopilot] could not stop the road AI for parking: {ex.Message}");
        }
    }

    /// <summary>Give the car back: stop the road AI and hand steering back to the player.</summary>
    private static void Release()
    {
        var car = _car;
        // The field is cleared first so callbacks raised during the stop find no car to act on.
        _car = null;
        PathFollower.Detach(car);
        if (car == null)
        {
            Core.Log.Warning("[Autopilot] release with no car - nothing to stop");
            return;
        }
        try
        {
            // Off is set before the AI stops for the same reason; SetState then logs the real
            // transition from the prior state it is given.
            State = DriveState.Off;
            if (car.Agent != null)
            {
                car.Agent.StopNavigating();
                car.Agent.Flags.ResetFlags();
            }
            // Returns the controls to the player; without it the car stays under AI input.
            car.overrideControls = false;
        }
        catch (Exception ex)
        {
            Core.Log.Error($"[Autopilot] could not release the car: {ex.Message}");
        }
    }

    /// <summary>Called once a frame. Detects a manual input and ends the autopilot.</summary>
    internal static void LateTick()
    {
        if (!Active || _car == null)
        {
            return;
        }
        // Phone navigation uses the same keys, so input is not read as a takeover while the phone
        // is open.
        if (PhoneOpen())
        {
            if (!_phoneWasOpen)
            {
                Core.Log.Msg("[Autopilot] phone open - driving keys do not take over until it closes.");
            }
            _phoneWasOpen = true;
            return;
        }
        if (_phoneWasOpen)
        {
            _phoneWasOpen = false;
            Core.Log.Msg("[Autopilot] phone closed - driving keys take over again.");
        }
        // The 0.5 dead zone keeps small stick drift or noise from ending the drive.
        if (Mathf.Abs(GameInput.MotionAxis.x) > TakeoverThreshold)
        {
            Disengage("steering input");
            return;
        }
        if (Mathf.Abs(GameInput.VehicleDriveAxis) > TakeoverThreshold)
        {
            Disengage("throttle or brake input");
            return;
        }
        if (GameInput.GetButton(GameInput.ButtonCode.Handbrake))
        {
            Disengage("handbrake");
            return;
        }
        // The reach check runs at most four times a second (every 0.25 s) and only toward a
        // numbered lot spot, never a kerb.
        if (State == DriveState.Driving && _park != null && !_park.Kerb && Time.time >= _nextReach)
        {
            _nextReach = Time.time + 0.25f;
            if (Parking.InReach(_car, _park, out string why))
            {
                StartParking($"in reach of {_park.Label}, {why}");
            }
        }
    }

    private static bool PhoneOpen() => PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.InstanceExists && PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.Instance.IsOpen;

    /// <summary>Compact one-liner for the dev console: state, car, speed, destination.</summary>
    internal static string Describe()
    {
        string carName = _car != null ? _car.VehicleName : (CurrentCar()?.VehicleName ?? "none");
        string speed = _car != null ? $"{_car.Speed_Kmh:F0} km/h" : "-";
        string agent = _car?.Agent != null
            ? $" autoDriving={_car.Agent.AutoDriving} pathKnown={_car.Agent.path != null}"
            : "";
        return $"state={State} car={carName} speed={speed} dest={(DestinationLabel.Length > 0 ? DestinationLabel : "none")} last={(LastReason.Length > 0 ? LastReason : "-")}{agent}";
    }

    private static void SetState(DriveState next, string reason, DriveState? from = null)
    {
        LastReason = reason;
        var prior = from ?? State;
        // A repeat state still updates the reason, but plays no chime.
        if (prior == next)
        {
            Core.Log.Msg($"[Autopilot] {next} ({reason})");
            State = next;
            return;
        }
        Core.Log.Msg($"[Autopilot] {prior} -> {next} ({reason})");
        State = next;
        bool wasAuto = prior == DriveState.Driving || prior == DriveState.Parking;
        bool isAuto = next == DriveState.Driving || next == DriveState.Parking;
        // The chime plays only when crossing between an active and an inactive state, not between
        // Driving and Parking.
        if (wasAuto != isAuto)
        {
            if (Clips.PlayCabin(isAuto ? "chime_on" : "chime_off", 0.6f))
            {
                Core.Log.Msg($"[Autopilot] {(isAuto ? "engage" : "disengage")} chime.");
            }
        }
    }

    /// <summary>Clear all state, releasing the car if it is being driven.</summary>
    internal static void Reset()
    {
        if (Active)
        {
            Release();
        }
        State = DriveState.Off;
        _park = null;
        Destination = null;
        DestinationLabel = string.Empty;
        LastReason = string.Empty;
        // Cleared again because Release is skipped when not active.
        _car = null;
    }
}

/// <summary>
/// The client half of the road AI. On a client <c>VehicleAgent.Navigate</c>
/// returns at its host guard without doing anything. For a car the local player
/// drives, this runs the same setup locally instead, so the path request and
/// the steering it enables work on a client too.
/// </summary>
[HarmonyLib.HarmonyPatch(typeof(VehicleAgent), nameof(VehicleAgent.Navigate))]
internal static class ClientNavigate
{
    private static bool Prefix(
        VehicleAgent __instance,
        Vector3 location,
        NavigationSettings settings,
        VehicleAgent.NavigationCallback callback)
    {
        try
        {
            // On the host the game's own Navigate works, so it runs unchanged.
            if (InstanceFinder.IsHost)
            {
                return true;
            }
            var vehicle = __instance.vehicle;
            // Other players' cars are left to the game's default behaviour.
            if (vehicle == null || !vehicle.LocalPlayerIsDriver)
            {
                return true;
            }
            Run(__instance, vehicle, location, settings, callback);
            // Returning false skips the original body, whose host guard would otherwise do nothing
            // here.
            return false;
        }
        catch (Exception ex)
        {
            Core.Log.Error($"[ClientNavigate] client-side navigation failed, falling back to vanilla (which does nothing on a client): {ex}");
            // An exception falls back to the original method rather than leaving the agent half
            // set up.
            return true;
        }
    }

    /// <summary>
    /// <c>VehicleAgent.Navigate</c> body with the host guard cut: sensors,
    /// steer override and the path calculation routine.
    /// </summary>
    private static void Run(
        VehicleAgent agent,
        LandVehicle vehicle,
        Vector3 location,
        NavigationSettings settings,
        VehicleAgent.NavigationCallback callback)
    {
        // A running path calculation is stopped first so its late result cannot overwrite the new
        // request.
        if (agent.navigationCalculationRoutine != null)
        {
            agent.StopCoroutine(agent.navigationCalculationRoutine);
            agent.navigationCalculationRoutine = null;
        }
        if (agent.reverseCoroutine != null)
        {
            agent.StopReversing();
        }
        agent.path = null;
        agent.timeOnLastNavigationCall = Time.timeSinceLevelLoad;
        // A null settings object is replaced with defaults so the field reads below are safe.
        settings ??= new NavigationSettings();

        if (agent.GetDistanceFromVehicleGraph() > Autopilot.MaxDistanceFromRoad)
        {
            if (settings.ensureProximityToGraph)
            {
                // Only with ensureProximityToGraph set is the car moved onto the graph; the
                // autopilot turns this off, so it fails instead.
                agent.Teleporter.MoveToGraph(true);
            }
            else
            {
                Core.Log.Warning("[ClientNavigate] car is more than 6 m from the road graph and may not teleport - navigation failed.");
                callback?.Invoke(VehicleAgent.ENavigationResult.Failed);
                return;
            }
        }

        agent.TargetLocation = location;
        agent.AutoDriving = true;
        agent.storedNavigationCallback = callback;
        foreach (var sensor in agent.sensors)
        {
            sensor.Enabled = true;
        }
        // Lets the AI steer up to 35 degrees while it holds the controls.
        vehicle.OverrideMaxSteerAngle(35f);
        vehicle.overrideControls = true;
        agent.currentNavigationSettings = settings;
        // The lambda adapts the managed call to the interop callback delegate the path routine
        // expects.
        var calculated = (NavigationUtility.NavigationCalculationCallback)new Action<NavigationUtility.ENavigationCalculationResult, Il2CppScheduleOne.Math.PathSmoothingUtility.SmoothedPath>(
            (result, path) => agent.NavigationCalculationCallback(result, path));
        agent.navigationCalculationRoutine = NavigationUtility.CalculatePath(
            agent.frontOfVehiclePosition,
            location,
            settings,
            agent.Flags,
            agent.generalSeeker,
            agent.roadSeeker,
            calculated);
        Core.Log.Msg($"[ClientNavigate] client path request to {location.ToString("F1", null)} started.");
    }
}
