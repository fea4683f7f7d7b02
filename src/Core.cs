using MelonLoader;
using UnityEngine;
using Yesla.Config;
using Yesla.Driving;
using Yesla.Net;
using Yesla.Phone;
using Yesla.Vehicle;
using Yesla.Visual;

[assembly: MelonInfo(typeof(Yesla.Core), "Yesla", WelteNia.ModVersion.Current, "WelteNia")]
[assembly: MelonGame("TVGS", "Schedule I")]

namespace Yesla;

/// <summary>
/// The mod's entry point: MelonLoader creates it, and it hands the loader's init, frame and
/// scene events to the parts that need them.
/// </summary>
public class Core : MelonMod
{
    /// <summary>
    /// The one log of the mod, usable before OnInitializeMelon has run.
    /// </summary>
    internal static readonly MelonLogger.Instance Log = new("Yesla");

    private static bool _chassisRegistered;

    public override void OnInitializeMelon()
    {
        Preferences.Initialize();
        Remote.Init();
        YeslaNet.Apply(HarmonyInstance);
        Fleet.Init();
        YeslaApp.Register();
        Log.Msg($"Yesla {WelteNia.ModVersion.Current} loaded.");
    }

    public override void OnSceneWasLoaded(int buildIndex, string sceneName)
    {
        // The prefab is built by the first VehicleManager that wakes; Chassis gets its profile once.
        if (_chassisRegistered || YeslaVehicleType.Prefab == null) return;
        YeslaChassis.Register(YeslaVehicleType.Prefab);
        _chassisRegistered = true;
    }

    public override void OnUpdate()
    {
        Fleet.Tick();
        Plate.Tick();
        Sentry.Tick();
        AutoLights.Tick();
        Pws.Tick();
        Indicators.Tick();
        // The engage key works as the phone's button: it stops a drive, or starts one.
        if (Input.GetKeyDown(Preferences.EngageKey))
        {
            if (Autopilot.Active) Autopilot.Disengage("engage key");
            else Autopilot.Engage(out _);
        }
        Parking.HostTick();
        Summon.Tick();
        FirstPerson.Tick();
        KeyHint.Tick();
        DestinationMarker.Tick();
        YeslaApp.Tick();
        Viz.Tick();
    }

    public override void OnLateUpdate()
    {
        Autopilot.LateTick();
        PathFollower.LateTick();
        Parking.LateTick();
        MovingParts.LateTick();
        Viz.LateTick();
    }

    /// <summary>Leaving a world: every part forgets the objects that went with it.</summary>
    public override void OnSceneWasUnloaded(int buildIndex, string sceneName)
    {
        Fleet.Reset();
        Plate.Reset();
        Sentry.Reset();
        AutoLights.Reset();
        Pws.Reset();
        Indicators.Reset();
        MovingParts.Reset();
        Autopilot.Reset();
        PathFollower.Reset();
        Parking.Reset();
        RoadRouter.Reset();
        Summon.Reset();
        FirstPerson.Reset();
        KeyHint.Reset();
        DestinationMarker.Reset();
        YeslaApp.Reset();
        Viz.Reset();
    }
}
