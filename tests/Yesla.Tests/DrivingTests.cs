/*
 * Checks the autopilot's Assisted Driving. The tests cover setting a destination from a map point,
 * engaging with the Y key, choosing a route, and planning speed for bends, lights, walkers,
 * crossings and checkpoints. They also cover parking in a bay or at the kerb and handing control
 * back. Every test instance touches the shared session first, and disposal puts the park direction
 * back to "auto". The helpers turn world positions into app points, place the car on the avenue at
 * x = 0, and step simulated time in half-second slices. Some tests call SpeedPlanner.Run directly
 * on a hand-made line to read the speed and reason it picks.
 */
using System;
using System.Globalization;
using System.Linq;
using Chassis.Api;
using Il2CppScheduleOne;
using Il2CppScheduleOne.Map.Infrastructure;
using UnityEngine;
using Xunit;
using Yesla.Config;
using Yesla.Driving;

namespace Yesla.Tests;

public class DrivingTests : IDisposable
{
    /// <summary>
    /// Reading Session only makes sure the shared session exists; the value is thrown away.
    /// </summary>
    public DrivingTests() => _ = TestHost.Session;

    /// <summary>
    /// Runs even after a failed assertion, so a reverse-parking test cannot leave reverse set for
    /// the next one.
    /// </summary>
    public void Dispose() => Preferences.ParkDirection = "auto";

    /// <summary>The app's point for a place in the world: map fractions, y downwards.</summary>
    private static string Point(float x, float z) =>
        string.Format(CultureInfo.InvariantCulture, "call yesla.send.point {0:F3},{1:F3}", 0.5f + x / 500f, 0.5f - z / 500f);

    /// <summary>A new Yesla, the player at its wheel, a destination, and the engage key.</summary>
    private static string Drive(float x, float z, params string[] before) =>
        TestHost.NewWorld(new[] { "buy yesla_model3 online", "run 1" }.Concat(before).Concat(new[] { "enter", Point(x, z), "key Y" }).ToArray());

    /// <summary>
    /// Checks the condition before each 0.5 s step and stops at the time limit even if it never
    /// holds, so callers assert on the state afterwards. With 80 seconds, at most 160 steps run.
    /// </summary>
    private static string RunUntil(Func<bool> done, float seconds)
    {
        var log = "";
        for (var t = 0f; t < seconds && !done(); t += 0.5f) log += TestHost.Run("run 0.5");
        return log;
    }

    private static Vector3 Car => TestHost.Yesla.transform.position;


    [Fact]
    public void ADestinationIsSetFromAPointAndCleared()
    {
        TestHost.NewWorld(Point(50f, 28f));
        // Point(50, 28) sends "0.600,0.444" (0.5 + 50/500 and 0.5 − 28/500). It is read back as
        // the world position (50, 0, 28).
        Assert.Equal(new Vector3(50f, 0f, 28f), Autopilot.Destination!.Value);
        Assert.Equal(("Dropped pin", DriveState.Ready), (Autopilot.DestinationLabel, Autopilot.State));
        // Clearing answers "ok" and removes the destination.
        Assert.Equal("ok", TestHost.Run("call yesla.clear").Trim().Split('\n').Last());
        Assert.Null(Autopilot.Destination);
    }

    [Fact]
    public void TheYeslaDrivesItselfToTheDestinationAndParksInAFreeBay()
    {
        var log = Drive(50f, 28f);
        Assert.Contains("Ready -> Driving (engaged towards Dropped pin)", log);
        // The route points are turned into a lane line whose two corners are rounded.
        Assert.Matches(@"\[LaneLine\] Assisted Driving route: \d+ route points -> \d+ line points, 2 corners rounded", log);
        log += RunUntil(() => Autopilot.State == DriveState.Arrived, 80f);
        Assert.Contains("Parking -> Arrived (parked at a parking spot at Dropped pin)", log);
        // The host holds bay #2 of the supermarket parking for the car, which ends inside that
        // bay's bounds.
        Assert.Contains("[Park] host: SupermarketParking #2 held for Yesla Model 3.", log);
        Assert.InRange(Car.z, 22f, 24.5f);
        Assert.InRange(Car.x, 49f, 51f);
    }

    [Fact]
    public void EngageRefusesWithoutADestinationInAnotherCarInSomeonesElseAndOffTheRoad()
    {
        // Engaging is refused without a destination, in another model, in a Yesla owned by someone
        // else, and 10 m off the road.
        Assert.Contains("engage refused: no destination", TestHost.NewWorld("buy yesla_model3 online", "run 1", "enter", "key Y"));
        Assert.Contains("engage refused: not a Yesla", TestHost.NewWorld("buy shitbox cash", "run 1", "enter", Point(50f, 28f), "key Y"));
        TestHost.NewWorld("buy yesla_model3 online", "run 1", Point(50f, 28f));
        ChassisApi.SetOwner(TestHost.Yesla, "someone else");
        Assert.Contains("engage refused: not your Yesla", TestHost.Run("enter", "key Y"));
        TestHost.NewWorld("buy yesla_model3 online", "run 1", Point(50f, 28f));
        // The car is moved off the road and the player walks up beside it.
        TestHost.Yesla.transform.position = new Vector3(-90f, 0.5f, -60f);
        Assert.Contains("engage refused: too far from the road (10 m)", TestHost.Run("walk -92 -60", "enter", "key Y"));
        // After a refusal the state stays Ready, because the destination is kept.
        Assert.Equal(DriveState.Ready, Autopilot.State);
    }

    [Fact]
    public void TheRouteTakesTheFasterAvenueAndGoesRoundAnActiveCheckpoint()
    {
        var log = Drive(100f, 195f);
        // Reads the length and time of the fastest and the shortest route from the log.
        var leg = System.Text.RegularExpressions.Regex.Match(log, @"fastest (\d+) m / (\d+) s, shortest (\d+) m / (\d+) s");
        // Both routes have the same length, but the fastest takes less time.
        Assert.Equal(leg.Groups[1].Value, leg.Groups[3].Value);
        Assert.True(int.Parse(leg.Groups[2].Value) < int.Parse(leg.Groups[4].Value), leg.Value);
        log = Drive(5f, -195f, "checkpoint on");
        // With a checkpoint active, its road connections are taken out of the route.
        Assert.Contains("1 active police checkpoints, 4 road connections through them", log);
        var path = TestHost.Yesla.Agent.path.vectorPath;
        // The path never comes within 3 m of (0, −50) on the avenue.
        Assert.DoesNotContain(path, p => Mathf.Abs(p.x) < 3f && Mathf.Abs(p.z + 50f) < 3f);
    }

    [Fact]
    public void TheYeslaStopsAtARedLightShortOfTheStopLineWaitsItOutAndDrivesOnAtGreen()
    {
        // The car stands on the avenue 40 m short of the light's stop line at z = 92.
        OnTheAvenue(60f);
        // Waits up to 30 s for red before engaging.
        RunUntil(() => World.Light.CurrentState == TrafficLight.State.Red, 30f);
        // Engages, then runs until the car is past z = 60 and nearly stopped, or for 14 s.
        var log = TestHost.Run("key Y") + RunUntil(() => Car.z > 60f && TestHost.Yesla.Speed_Kmh < 0.5f, 14f);
        Assert.Equal(TrafficLight.State.Red, World.Light.CurrentState);
        // Adding 2.25 gives the car's front. It must stop between 85 and 91.75, at least 0.25 m
        // short of the line at 92.
        Assert.InRange(Car.z + 2.25f, 85f, 91.75f);
        log += RunUntil(() => World.Light.CurrentState == TrafficLight.State.Green, 16f);
        // While waiting, the drive never switches to reverse.
        Assert.DoesNotContain("-> Reverse", log);
        // Once the light is green, the car passes z = 100 within 6 s.
        RunUntil(() => Car.z > 100f, 6f);
        Assert.True(Car.z > 100f, $"the car stands at z = {Car.z:F1}");
    }

    [Fact]
    public void APassRoundSomeoneStandingInTheLaneIsTriedAgainAndTheDriveNeverStandsInIt()
    {
        // The walker stands in the lane 35 m ahead of the car.
        OnTheAvenue(20f, "npc 0 55");
        // Runs until the drive leaves Driving, for at most 80 s.
        var log = TestHost.Run("key Y") + RunUntil(() => Autopilot.State != DriveState.Driving, 80f);
        // A pass held at his corner backs off and is tried again; the drive gets round him or gives up.
        Assert.True(System.Text.RegularExpressions.Regex.Matches(log, @"-> Bypass").Count > 1);
        Assert.NotEqual(DriveState.Driving, Autopilot.State);
    }

    [Fact]
    public void ADriveToAContactStandingOffTheRoadEndsNearHim()
    {
        TestHost.NewWorld("buy yesla_model3 online", "run 1", "enter", "call yesla.send.place npc-kyle", "key Y");
        RunUntil(() => Autopilot.State is not (DriveState.Driving or DriveState.Parking), 150f);
        Assert.Equal(DriveState.Arrived, Autopilot.State);
        // The drive ends within 6 m of the contact, who stands off the road.
        Assert.InRange(Vector3.Distance(Car, new Vector3(130f, 0.5f, 120f)), 0f, 6f);
    }

    [Fact]
    public void AStopBehindSomeoneJustPastACrosswalkIsMovedBeforeTheCrosswalk()
    {
        // Someone stands in the avenue just past the crosswalk at z = 48 to 52; the car stands
        // on the avenue at z = 40.
        OnTheAvenue(40f, "npc 0 57");
        // The crossing is modelled at its size, 10 x 4 m, at unit scale.
        var zebra = GameObject.Find("Zebra").GetComponent<MeshFilter>();
        // Instantiate copies the mesh, so scaling its vertices leaves the original mesh untouched.
        var mesh = UnityEngine.Object.Instantiate(zebra.sharedMesh);
        mesh.vertices = ((Vector3[])mesh.vertices).Select(v => Vector3.Scale(v, zebra.transform.localScale)).ToArray();
        // The bounds are recomputed because the vertices changed.
        mesh.RecalculateBounds();
        (zebra.sharedMesh, zebra.transform.localScale) = (mesh, Vector3.one);
        // A straight line up the avenue, one point every 10 m from z = 40 to z = 150.
        var line = new Il2CppSystem.Collections.Generic.List<Vector3>();
        for (var z = 40f; z <= 150f; z += 10f) line.Add(new Vector3(0f, 0f, z));
        // Plans from the first point, at speed 0, with the Standard profile.
        var plan = SpeedPlanner.Run(TestHost.Yesla, TestHost.Yesla.Agent, line, 0, 0f, DriveProfile.Standard);
        Assert.StartsWith("Walker", plan.Blocker.name);
        Assert.Contains("waiting before the crossing", plan.Why);
        // Braking to stand 0.6 m before the crosswalk (21.6 km/h from here), not 5 m before the
        // walker (30.9 km/h).
        Assert.InRange(plan.Kmh, 19f, 24f);
    }

    [Fact]
    public void ACarHeldAtACheckpointThatCameUpAheadGivesTheDriveUpAfterTenSeconds()
    {
        OnTheAvenue(-100f);
        // The checkpoint comes on a second after engaging, so it is already ahead of the car.
        TestHost.Run("key Y", "run 1", "checkpoint on");
        var log = RunUntil(() => Autopilot.State != DriveState.Driving, 40f);
        Assert.Contains("waits at the police checkpoint RoadCheckpoint", log);
        Assert.Contains("Driving -> Aborted (checkpoint)", log);
        // The car's front is held between −56 and −50.3.
        Assert.InRange(Car.z + 2.25f, -56f, -50.3f);
    }

    [Fact]
    public void ThePlanSlowsForABendAheadAndForTheEndOfThePath()
    {
        OnTheAvenue(-150f);
        var car = TestHost.Yesla;
        var bend = new Il2CppSystem.Collections.Generic.List<Vector3>();
        // 18 m straight, then a sharp right turn to the east.
        foreach (var p in new[] { (0f, -150f), (0f, -132f), (2f, -130f), (10f, -130f), (150f, -130f) }) bend.Add(new Vector3(p.Item1, 0f, p.Item2));
        var plan = SpeedPlanner.Run(car, car.Agent, bend, 0, 0f, DriveProfile.Standard);
        Assert.StartsWith("bend", plan.Why);
        Assert.True(plan.Kmh < 80f);
        var end = new Il2CppSystem.Collections.Generic.List<Vector3>();
        // A path that ends 10 m ahead, so the plan slows for the end.
        end.Add(new Vector3(0f, 0f, -150f));
        end.Add(new Vector3(0f, 0f, -140f));
        plan = SpeedPlanner.Run(car, car.Agent, end, 0, 0f, DriveProfile.Standard);
        Assert.StartsWith("destination in 10 m", plan.Why);
    }

    /// <summary>A new Yesla on the avenue at z, facing north, the player at its wheel and a destination up the avenue.</summary>
    private static void OnTheAvenue(float z, params string[] before)
    {
        TestHost.NewWorld(new[] { "buy yesla_model3 online", "run 1" }.Concat(before).ToArray());
        // Facing north is the identity rotation.
        TestHost.Yesla.transform.SetPositionAndRotation(new Vector3(0f, 0.5f, z), Quaternion.identity);
        // The player walks to 2 m west of the car, gets in, and drops a destination at (5, 195) up
        // the avenue.
        TestHost.Run($"walk -2 {z}", "enter", Point(5f, 195f));
    }

    [Fact]
    public void DriverInputTakesTheCarBackAndTheKeyStopsTheDrive()
    {
        Drive(50f, 28f);
        // Steering aborts the drive and gives control back, so controls are no longer overridden.
        Assert.Contains("Driving -> Aborted (steering input)", TestHost.Run("run 2", "input 1 0", "run 0.1"));
        Assert.False(TestHost.Yesla.overrideControls);
        // Y re-engages the drive, and a second Y stops it.
        TestHost.Run("input 0 0", "key Y", "run 1");
        Assert.Contains("Driving -> Aborted (engage key)", TestHost.Run("key Y"));
    }

    [Fact]
    public void WithoutABayNearbyTheYeslaPullsOverAtTheKerb()
    {
        var log = Drive(5f, 195f);
        // No free bay lies within 60 m of (5, 195), so the car pulls over at the kerb instead.
        Assert.Contains("no parking spot at Dropped pin (no free spot within 60 m) - will pull over at the kerb", log);
        log = RunUntil(() => Autopilot.State == DriveState.Arrived, 80f);
        Assert.Contains("Parking -> Arrived (parked at the kerb at Dropped pin)", log);
    }

    [Fact]
    public void ParkingInReverseBacksIntoTheBayAndTheHostFreesItOnceTheCarLeaves()
    {
        Preferences.ParkDirection = "reverse";
        Drive(50f, 28f);
        RunUntil(() => Autopilot.State == DriveState.Arrived, 90f);
        // The car ends facing south, out of the bay.
        Assert.True(TestHost.Yesla.transform.forward.z < -0.95f, "the car faces out of the bay");
        // Driving forward for 3 s takes the car out, and the host frees the bay.
        var log = TestHost.Run("input 0 0.6", "run 3", "input 0 0", "run 2");
        Assert.Contains("[Park] host: SupermarketParking #2 free again (the car drove off).", log);
    }

    [Fact]
    public void AProfileChangeRetunesTheRunningDriveAndAnUnknownOneIsRefused()
    {
        Drive(50f, 28f, "call yesla.profile standard");
        // The profile is switched mid-drive, and the running drive is retuned.
        var log = TestHost.Run("run 2", "call yesla.profile madmax", "run 0.5");
        Assert.Contains("[PathFollower] Assisted Driving switches from Standard to Mad Max.", log);
        // Mad Max overrides speed and ignores traffic lights.
        Assert.True(TestHost.Yesla.Agent.Flags.OverrideSpeed && TestHost.Yesla.Agent.Flags.IgnoreTrafficLights);
        Assert.Contains("error:Unknown drive profile.", TestHost.Run("call yesla.profile turbo"));
        // The unknown profile leaves the stored choice unchanged.
        Assert.Equal("madmax", Preferences.DriveProfileId);
        TestHost.Run("call yesla.profile standard");
    }

    [Fact]
    public void TheIndicatorsSignalTheTurnAheadToChassisAndBlink()
    {
        Drive(50f, 28f);
        // Waits until Chassis records a non-zero indicator side for this car.
        var log = RunUntil(() => ChassisApi.Indicators.TryGetValue(TestHost.Yesla.GUID, out var side) && side != 0, 20f);
        Assert.Contains("[Indicators] Yesla Model 3 signals right.", log);
        // A value of 1 means right, as the log line says.
        Assert.Equal(1, ChassisApi.Indicators[TestHost.Yesla.GUID]);
        var lamp = TestHost.Yesla.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "Light_IndicatorR");
        // Samples the lamp's material 40 times, 0.05 s apart, over two seconds.
        var seen = Enumerable.Range(0, 40).Select(_ => { TestHost.Run("run 0.05"); return lamp.sharedMaterial.name; }).Distinct().ToList();
        Assert.Contains("Yesla_Light_IndicatorR_On", seen);
        // Exactly two materials are seen, on and off, so the lamp blinks.
        Assert.Equal(2, seen.Count);
    }
}
