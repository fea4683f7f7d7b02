/*
 * Checks the Yesla Model 3 as a game vehicle. It must be registered with the vehicle manager, the
 * network spawn list and a Chassis profile, and buying it must make it the player's. The tests
 * also cover the per-car records saved to the save folder's Yesla.cars file and the app calls that
 * lock, guard, relabel, honk and open lids. Most tests start a world, buy the car online and
 * inspect TestHost.Yesla, the Chassis API or the returned log. The sentry tests cover both someone
 * lingering nearby and collisions, including the alert throttle. The last test passes a request as
 * a quest-state message to show it reaches the host while other quest names are left alone.
 */
using System.IO;
using System.Linq;
using Chassis.Api;
using Il2CppScheduleOne;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Quests;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles;
using Il2CppTMPro;
using UnityEngine;
using Xunit;

namespace Yesla.Tests;

public class CarTests
{
    private const string Buy = "buy yesla_model3 online";
    /// <summary>
    /// The local player's code, which the purchase log and the ownership records both use.
    /// </summary>
    private static string Me => Il2CppScheduleOne.PlayerScripts.Player.Local.PlayerCode;

    [Fact]
    public void LoadingTheWorldRegistersTheYeslaModel3()
    {
        TestHost.NewWorld();
        var yesla = NetworkSingleton<VehicleManager>.Instance.GetVehiclePrefab("yesla_model3");
        // Name, price and top speed of the registered prefab.
        Assert.Equal(("Yesla Model 3", 60000f, 65f), (yesla.VehicleName, yesla.vehiclePrice, yesla.TopSpeed));
        // The motor torque curve gives zero at 135.
        Assert.Equal(0f, yesla.motorTorque.Evaluate(135f));
        var body = yesla.transform.Find("Model/Body/YeslaModel/Body_LOD0");
        // yesla.glb has no normals: they are worked out from the triangles.
        Assert.All(body.GetComponentsInChildren<MeshFilter>(true).SelectMany(f => (Vector3[])f.sharedMesh.normals), n => Assert.Equal(1f, n.magnitude, 3));
        // The prefab's network object must be among the first ten spawnable prefabs, so the
        // network can spawn it.
        Assert.Contains(yesla.NetworkObject, Enumerable.Range(0, 10).Select(i => Il2CppFishNet.InstanceFinder.NetworkManager.SpawnablePrefabs.GetObject(true, i)));
        // Chassis knows the model and describes it with four parts.
        Assert.Equal(4, ChassisApi.Profiles["yesla_model3"].Parts.Count);
    }

    [Fact]
    public void TheDealerOffersTheYeslaRightAfterTheCheetah()
    {
        // In the dealer's listing, the Yesla comes directly after the Cheetah.
        Assert.Contains("The Cheetah ($120,000), The Yesla Model 3 ($60,000)", TestHost.NewWorld("buy shitbox cash"));
    }

    [Fact]
    public void APurchaseTooDearForTheBalanceIsNotAnnouncedAndAnAffordableOneMakesTheCarThePlayers()
    {
        var refused = TestHost.NewWorld("buy yesla_model3 cash");
        // A cash purchase is checked against the balance of 5000 before it is announced, so no car
        // is created.
        Assert.Contains("will fail (balance 5000 < 60000) - not announced", refused);
        Assert.Null(TestHost.Yesla);
        // An online purchase is announced with the buyer's code, and the car becomes that
        // player's.
        var bought = TestHost.Run(Buy);
        Assert.Contains("[Purchase] announced a Yesla purchase by " + Me, bought);
        Assert.DoesNotContain("unknown request", bought);
        Assert.Equal(Me, ChassisApi.OwnerOf(TestHost.Yesla));
    }

    [Fact]
    public void TheCarRecordsAreSavedAndReadBackAfterALoad()
    {
        TestHost.NewWorld(Buy, "run 1", "call yesla.sentry", "run 1");
        var guid = TestHost.Yesla.GUID.ToString();
        var file = Path.Combine(World.SaveFolder, "Yesla.cars");
        // A record holds the GUID, the owner code, the lock flag and the sentry flag, each
        // followed by a bar. Here sentry is on and the car is unlocked, so the record ends "0|1|".
        Assert.Equal($"{guid}|{Me}|0|1|", File.ReadAllText(file).Trim());
        // After an unload and reload, the record is read back and sentry is on again for the same
        // GUID.
        var log = TestHost.Run("unload", "load", "run 1");
        Assert.Contains("loaded 1 car record(s)", log);
        var car = NetworkSingleton<VehicleManager>.Instance.AllVehicles.First(v => v.GUID.ToString() == guid);
        Assert.True(Yesla.Vehicle.Fleet.For(car).Sentry);
    }

    [Fact]
    public void ALockIsSavedEvenWhenTheSentryReadsTheRecordFirst()
    {
        // Sentry is turned on first and the lock 0.2 s later. Both flags must still be written as
        // 1.
        TestHost.NewWorld(Buy, "run 2", "call yesla.sentry", "run 0.2", "call yesla.lock", "run 2");
        Assert.EndsWith("|1|1|", File.ReadAllText(Path.Combine(World.SaveFolder, "Yesla.cars")).Trim());
    }

    [Fact]
    public void ALockedYeslaRefusesTheDoorAndAYeslaNotThePlayersRefusesTheLock()
    {
        TestHost.NewWorld(Buy, "run 1");
        var log = TestHost.Run("call yesla.lock", "enter");
        // A locked car refuses entry with the prompt "Locked".
        Assert.Contains("could not enter Yesla Model 3 (prompt 'Locked', Invalid)", log);
        Assert.True(ChassisApi.IsLocked(TestHost.Yesla));
        // A second lock call unlocks the car, so entry now succeeds.
        Assert.Contains("in Yesla Model 3, driver seat", TestHost.Run("call yesla.lock", "enter"));
        ChassisApi.SetOwner(TestHost.Yesla, "someone else");
        // Once another player owns the car, the lock call is refused.
        Assert.Contains("error:This Yesla is not yours.", TestHost.Run("call yesla.lock"));
    }

    [Fact]
    public void SentryAlertsTheOwnerWhenSomeoneLingersNearTheCar()
    {
        // Someone standing at the car does not raise an alert within the first second, but does
        // within the next two.
        TestHost.NewWorld(Buy, "run 1", "call yesla.sentry", "npc -99 -78.5", "run 1");
        Assert.DoesNotContain("Someone is at your Yesla", TestHost.Run("screen"));
        Assert.Contains("notification Sentry Mode: Someone is at your Yesla.", TestHost.Run("run 2", "screen"));
    }

    [Fact]
    public void SentryAlertsTheOwnerWhenACarDrivesIntoIt()
    {
        // The player walks to the other car, gets in and drives it forward for two seconds into
        // the Yesla.
        var log = TestHost.NewWorld(Buy, "buy shitbox cash", "run 1", "call yesla.sentry", "walk -101 -89", "enter", "input 0 1", "run 2", "screen");
        Assert.Contains("notification Sentry Mode: Something hit your Yesla.", log);
    }

    [Fact]
    public void SentryIgnoresASoftKnockAndAlertsOnlyOnceIn30Seconds()
    {
        TestHost.NewWorld(Buy, "run 1", "call yesla.sentry", "screen");
        var car = TestHost.Yesla;
        // Fakes a collision against the car's bounding box at the given relative speed.
        void Knock(float speed) => car.OnCollisionEnter(new Collision { relativeVelocity = Vector3.forward * speed, collider = car.boundingBox });
        // A knock at 1.9 is too soft to raise an alert.
        Knock(1.9f);
        Assert.DoesNotContain("notification", TestHost.Run("screen"));
        Knock(2.5f);
        Knock(5f);
        // Knocks at 2.5 and 5 close together give only one alert.
        Assert.Single(TestHost.Run("screen").Split('\n'), l => l.Contains("Something hit your Yesla."));
        TestHost.Run("run 31");
        // After 31 s the throttle has passed, so a knock at 2.5 alerts again.
        Knock(2.5f);
        Assert.Contains("Something hit your Yesla.", TestHost.Run("screen"));
    }

    [Fact]
    public void APlateIsCleanedOntoTheCarAndAnEmptyOneGoesBackToTheDefault()
    {
        // The plate is upper-cased and other marks are dropped: "ab 12 cd!" becomes "AB 12 CD".
        TestHost.NewWorld(Buy, "run 1", "call yesla.plate \"ab 12 cd!\"", "run 1");
        var plate = TestHost.Yesla.GetComponentsInChildren<TextMeshPro>(true).Single(t => t.name == "YeslaPlate");
        Assert.Equal("AB 12 CD", plate.text);
        // An empty plate goes back to the default, "YESLA" and three digits.
        TestHost.Run("call yesla.plate \"\"", "run 1");
        Assert.Matches("^YESLA [0-9]{3}$", plate.text);
    }

    [Fact]
    public void TheHornSoundsTheRegisteredYeslaClip()
    {
        TestHost.NewWorld(Buy, "run 1", "heard");
        // The log taken after the honk names the registered clip.
        Assert.Contains("heard Yesla_horn", TestHost.Run("call yesla.honk", "heard"));
    }

    [Fact]
    public void LidsToggleInTheAppsStateAndTheNoseStorageIsTitledFrunk()
    {
        TestHost.NewWorld(Buy, "run 1");
        // Each lid call toggles only the lid it names.
        Assert.Contains("\"frunk\":true,\"trunk\":false", TestHost.Run("call yesla.lid frunk", "call yesla.state"));
        // The second frunk call closes it, and the trunk call opens the trunk.
        Assert.Contains("\"frunk\":false,\"trunk\":true", TestHost.Run("call yesla.lid frunk", "call yesla.lid trunk", "call yesla.state"));
        TestHost.Run("call yesla.lid boot");
        var frunk = TestHost.Yesla.GetComponentsInChildren<StorageEntityInteractable>(true).Single(s => s.name == "YeslaFrunkInteraction");
        // Opening the nose storage titles it "Frunk" and marks the car's storage as front in
        // Chassis.
        frunk.StartInteract();
        Assert.Equal("Frunk", TestHost.Yesla.Storage.StorageEntityName);
        Assert.True(ChassisApi.StorageFront[TestHost.Yesla.GUID]);
    }

    [Fact]
    public void TheLidAskedForSwingsAndTheStorageSwingsTheLidAtTheEndItIsOpenedAt()
    {
        var log = TestHost.NewWorld(Buy, "run 1", "call yesla.lid trunk", "run 2");
        // The trunk call swings only the boot.
        Assert.Contains("boot opens", log);
        Assert.DoesNotContain("bonnet opens", log);
        // The trunk call closes the boot, and opening the frunk storage swings the bonnet.
        log = TestHost.Run("call yesla.lid trunk", "open frunk", "run 2");
        Assert.Contains("storage open: Frunk", log);
        Assert.Contains("bonnet opens", log);
        Assert.Contains("boot closes", log);
        // After the storage is closed, opening the trunk storage swings only the boot.
        log = TestHost.Run("close", "run 2", "open trunk", "run 2");
        Assert.Contains("boot opens", log);
        Assert.DoesNotContain("bonnet opens", log);
    }

    [Fact]
    public void HeadlightsComeOnWhenDrivenAtNightAndStayOnAMinuteAfterParking()
    {
        // At night, driving at half throttle turns the headlights on.
        TestHost.NewWorld(Buy, "run 1", "walk -102 -79", "enter", "time 2000", "input 0 0.5", "run 2");
        var lights = TestHost.Yesla.lights;
        Assert.True(lights.HeadlightsOn);
        // The car stops with the handbrake and the player gets out. The lights are still on 30 s
        // later.
        TestHost.Run("input 0 0 handbrake", "run 2", "exit", "run 30");
        Assert.True(lights.HeadlightsOn);
        // After 62 s in total, past the minute, they are off.
        TestHost.Run("run 32");
        Assert.False(lights.HeadlightsOn);
    }

    [Fact]
    public void TheSteeringWheelFollowsTheFrontWheelsTheWipersSweepInTheRainAndTheTailLampsGlowAtNight()
    {
        // Input "1 0.3" steers fully right at 0.3 throttle, in the rain, at night.
        var log = TestHost.NewWorld(Buy, "run 1", "walk -102 -79", "enter", "rain on", "time 2000", "input 1 0.3", "run 1.5");
        Assert.Contains("wipers on (rain 1.00)", log);
        // The brake lamps use the body's tail material itself, not a copy.
        Assert.Same(Yesla.Vehicle.YeslaBody.TailMat, TestHost.Yesla.lights.brakeLightMeshes[0].sharedMaterial);
        var wheel = TestHost.Yesla.transform.Find("Model/Body/YeslaModel/Yesla_Steering");
        var turned = Quaternion.Angle(Quaternion.identity, wheel.localRotation);
        // At full right lock, the steering wheel model is turned 170 degrees, within one degree.
        Assert.Equal(170f, turned, 1f);
    }

    [Fact]
    public void TheHeadlightBeamsSitJustAheadOfTheYeslaHeadLamps()
    {
        TestHost.NewWorld();
        var prefab = NetworkSingleton<VehicleManager>.Instance.GetVehiclePrefab("yesla_model3");
        var beam = prefab.transform.Find("HeadlightBeam_L");
        // Takes the head lamp whose centre lies on the negative-x side of the prefab's origin.
        var lamp = prefab.GetComponentsInChildren<MeshRenderer>(true).First(r => r.name == "Light_Head" && r.bounds.center.x < prefab.transform.position.x);
        var local = prefab.transform.InverseTransformPoint(beam.position);
        // The beam sits 2 cm ahead of the lamp's front edge along local z, to two decimal places,
        // and on the left.
        Assert.Equal(prefab.transform.InverseTransformPoint(lamp.bounds.max).z + 0.02f, local.z, 2);
        Assert.True(local.x < 0f);
    }

    [Fact]
    public void TheCarrierHandsAClientsRequestToTheHostAndKeepsTheGamesQuestsOutOfIt()
    {
        TestHost.NewWorld(Buy, "run 2");
        var quests = NetworkSingleton<QuestManager>.Instance;
        var id = Yesla.Vehicle.Fleet.NetId(TestHost.Yesla);
        // A quest name starting with "YSLA" carries a request: here, sentry on for this car's
        // network id from this player. The fleet log and the car's record show it was handled.
        var log = TestHost.Capture(() => { quests.SendQuestState($"YSLA|req.sentry|{id}|{Me}|1", EQuestState.Inactive); return 0; }, out var output);
        Assert.Contains("[Fleet] Yesla Model 3", output);
        Assert.True(Yesla.Vehicle.Fleet.For(TestHost.Yesla).Sentry);
        quests.SendQuestState("not-a-yesla-quest", EQuestState.Active);
        // A name without that prefix goes to the quest manager's Unknown list untouched.
        Assert.Equal(new[] { "not-a-yesla-quest" }, quests.Unknown);
    }
}
