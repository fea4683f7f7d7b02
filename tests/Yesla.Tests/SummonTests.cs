/*
 * End-to-end tests of summoning and sending a Yesla, of the first-person view, the key hints and
 * the compass marker, driven through TestHost's scripted commands in a fresh world per test. Tests
 * read the summon state through Status and advance game time in half-second steps with RunUntil,
 * then check the state, the log or screen text and the car's position. The key-hint test changes
 * the preferences file and undoes that in a finally block, so later tests still see the defaults.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Chassis.Api;
using Il2CppScheduleOne.PlayerScripts;
using MelonLoader;
using UnityEngine;
using Xunit;
using Yesla.Config;
using Yesla.Driving;

namespace Yesla.Tests;

public class SummonTests
{
    /// <summary>
    /// Only the state part of the tuple from Summon.StatusOf is kept, for the Yesla that TestHost
    /// tracks.
    /// </summary>
    private static SummonState Status => Summon.StatusOf(TestHost.Yesla).state;

    /// <summary>
    /// Advances time 0.5 s per step until done is true or the limit is reached, so 60 seconds allow
    /// at most 120 steps. done is checked before each step, so a condition already true runs
    /// nothing. The concatenated log is returned so callers can assert on messages raised during
    /// the drive.
    /// </summary>
    private static string RunUntil(Func<bool> done, float seconds)
    {
        var log = "";
        for (var t = 0f; t < seconds && !done(); t += 0.5f) log += TestHost.Run("run 0.5");
        return log;
    }

    [Fact]
    public void ASummonedYeslaDrivesToThePlayerAndSaysSo()
    {
        var log = TestHost.NewWorld("buy yesla_model3 online", "run 1", "walk -130 -60", "call yesla.summon");
        Assert.Contains(": Coming.", log);
        // If the limit runs out while the car is still Coming, the following Equal fails instead
        // of the test waiting forever.
        RunUntil(() => Status != SummonState.Coming, 60f);
        Assert.Equal(SummonState.Arrived, Status);
        Assert.Contains("notification Yesla: Your car is here.", TestHost.Run("screen"));
        Assert.True(Vector3.Distance(TestHost.Yesla.transform.position, Player.Local.transform.position) < 35f);
    }

    [Fact]
    public void ASummonIsRefusedForAnOccupiedCarACarNotThePlayersAndACarAlreadyHere()
    {
        // With no walk after buying, the first summon is refused as already here; after "enter" it
        // is refused as occupied; after the owner changes, the call returns an error instead of a
        // notification.
        TestHost.NewWorld("buy yesla_model3 online", "run 1", "screen");
        Assert.Contains("notification Yesla: Your car is already here.", TestHost.Run("call yesla.summon", "screen"));
        Assert.Contains("notification Yesla: Someone is in the car.", TestHost.Run("enter", "call yesla.summon", "screen"));
        ChassisApi.SetOwner(TestHost.Yesla, "someone else");
        Assert.Contains("error:This Yesla is not yours.", TestHost.Run("call yesla.summon"));
    }

    [Fact]
    public void SummoningAgainWhileTheCarComesCancelsItAndItPullsOver()
    {
        // Walking away and running 4 s leaves the car Coming, so the second summon cancels it; the
        // car then goes through Parking to Off and ends nearly stopped, below 0.5 km/h.
        TestHost.NewWorld("buy yesla_model3 online", "run 1", "walk -130 40", "call yesla.summon", "run 4");
        var log = TestHost.Run("call yesla.summon");
        Assert.Contains("stopped by its owner", log);
        Assert.Equal(SummonState.Parking, Status);
        RunUntil(() => Status != SummonState.Parking, 60f);
        Assert.Equal(SummonState.Off, Status);
        Assert.True(TestHost.Yesla.Speed_Kmh < 0.5f);
    }

    [Fact]
    public void SendToDrivesTheCarToTheDestinationAndParksItAndNeedsADestination()
    {
        TestHost.NewWorld("buy yesla_model3 online", "run 1");
        // goto fails until a destination has been sent.
        Assert.Contains("error:Send a destination first.", TestHost.Run("call yesla.goto"));
        // The sent point becomes a destination named "Dropped pin"; the drive is expected to end
        // in SupermarketParking #2 with z between 21 and 25.5.
        var log = TestHost.Run("call yesla.send.point 0.600,0.444", "call yesla.goto");
        Assert.Contains(": Going (Dropped pin).", log);
        Assert.Contains("\"summon\":{\"state\":\"Going\"", TestHost.Run("call yesla.state"));
        log = RunUntil(() => Status == SummonState.Off, 150f);
        Assert.Contains("parked in SupermarketParking #2", log);
        Assert.InRange(TestHost.Yesla.transform.position.z, 21f, 25.5f);
    }

    [Fact]
    public void TheHostParksAnotherPlayersCarInABayHeldInTheOwnersName()
    {
        TestHost.NewWorld("buy yesla_model3 online", "run 1");
        ChassisApi.SetOwner(TestHost.Yesla, "someone else");
        // HostStart is called directly with the car's net id and the other owner's name, so the
        // host path parks the car and marks the bay's OccupantVehicle as this car.
        Summon.HostStart(Yesla.Vehicle.Fleet.NetId(TestHost.Yesla), "someone else", new Vector3(50f, 0f, 28f), null, true, "Dropped pin");
        var log = RunUntil(() => Status == SummonState.Off, 150f);
        Assert.Contains("[Park] host: SupermarketParking #2 held for Yesla Model 3.", log);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Il2CppScheduleOne.Map.ParkingSpot>(), s => s.OccupantVehicle == TestHost.Yesla);
    }

    [Fact]
    public void TheViewKeyPutsTheCameraAtTheSeatsEyesAndBackAndLeavingEndsIt()
    {
        // The first C press sets the camera at the seat's eye offset with a 0.03 near clip; the
        // second moves it more than 3 m from the seat.
        TestHost.NewWorld("buy yesla_model3 online", "run 1", "enter", "key C", "run 0.1");
        var camera = PlayerCamera.Instance.Camera.transform;
        var seat = Player.Local.CurrentVehicleSeat.transform;
        Assert.True(FirstPerson.Active);
        Assert.Equal(0f, Vector3.Distance(camera.position, seat.TransformPoint(FirstPerson.EyeOffset)), 2);
        Assert.Equal(0.03f, camera.GetComponent<Camera>().nearClipPlane, 3);
        TestHost.Run("key C", "run 0.1");
        Assert.False(FirstPerson.Active);
        Assert.True(Vector3.Distance(camera.position, seat.position) > 3f);
        // Pressing C and then leaving the car still ends first person and puts the near clip back
        // to 0.3.
        TestHost.Run("key C", "exit", "run 0.1");
        Assert.False(FirstPerson.Active);
        Assert.Equal(0.3f, camera.GetComponent<Camera>().nearClipPlane, 3);
    }

    [Fact]
    public void TheKeyHintsShowTheKeysFromThePreferencesAndTheEngageKeyOnlyToTheDriver()
    {
        var log = TestHost.NewWorld("buy yesla_model3 online", "run 1", "enter", "run 1", "screen");
        // The hint text shows each binding as a lower-case keyboard path, so a key read from the
        // preferences appears as, for example, "<Keyboard>/t".
        Assert.Contains("prompt yesla_assisted_driving: [<Keyboard>/y] Assisted Driving", log);
        Assert.Contains("prompt yesla_assisted_driving: [<Keyboard>/c] First Person", log);
        Assert.Contains("prompt yesla_assisted_driving: [<Keyboard>/n] Visualisation", log);
        // The finally block deletes the file and reinitialises even when an assert fails, so the T
        // binding never leaks into other tests.
        try
        {
            File.WriteAllText(MelonPreferences.FilePath, "[Yesla]\nEngageKey = \"T\"\n");
            MelonPreferences.Reload();
            Preferences.Initialize();
            Assert.Contains("prompt yesla_assisted_driving: [<Keyboard>/t] Assisted Driving", TestHost.Run("run 1", "screen"));
            ChassisApi.SetOwner(TestHost.Yesla, "someone else");
            // Once the car has another owner, the "Assisted Driving" hint is gone entirely.
            Assert.DoesNotContain("Assisted Driving", TestHost.Run("run 1", "screen"));
        }
        finally
        {
            File.Delete(MelonPreferences.FilePath);
            MelonPreferences.Reload();
            Preferences.Initialize();
        }
    }

    [Fact]
    public void TheCompassShowsTheDestinationDuringADriveAndDropsItWhenCleared()
    {
        // Sending the point and pressing Y puts a compass icon at (50, 0, 28); "yesla.clear"
        // removes it, and the screen dump then lists no compass entry.
        var log = TestHost.NewWorld("buy yesla_model3 online", "run 1", "enter", "call yesla.send.point 0.600,0.444", "key Y", "run 1", "screen");
        Assert.Contains("compass: YeslaCompassIcon at (50, 0, 28)", log);
        log = TestHost.Run("call yesla.clear", "run 0.1", "screen");
        Assert.Contains("[Marker] destination removed from the compass.", log);
        Assert.DoesNotContain("compass:", log);
    }
}
