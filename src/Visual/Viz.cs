using System;
using Chassis.Api;
using MelonLoader;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.Vehicles;

namespace Yesla.Visual;

/// <summary>
/// The driving visualisation: the HUD, the route on the road, the centre screen and the cabin
/// parts, in one of the views <c>Hud</c>, <c>Full</c> or <c>Off</c>.
/// </summary>
internal static class Viz
{
    private static LandVehicle _car;
    private static bool _failed;

    internal static VizMode Mode { get; private set; }

    /// <summary>
    /// Once a frame: takes the Yesla the player sits in, cycles the view on the visualisation
    /// key, and leaves once the player is no longer in a Yesla.
    /// </summary>
    internal static void Tick()
    {
        LandVehicle car = Driving.Autopilot.CurrentCar();
        if (car == null || !Phone.YeslaApp.IsYesla(car))
        {
            if (_car != null) Leave(car == null ? "left the car" : "not a Yesla");
            return;
        }
        if (_car == null || _car.Pointer != car.Pointer)
        {
            _car = car;
            VizScene.Repaint(car);
            Core.Log.Msg($"[Viz] in {car.VehicleName}, view {Mode}.");
        }
        // Typing in a text field must not cycle the view.
        if (!Il2CppScheduleOne.GameInput.IsTyping && UnityEngine.Input.GetKeyDown(Config.Preferences.VizKey)) Cycle("visualisation key pressed");
    }

    internal static void LateTick()
    {
        // After a failure nothing runs until Reset clears it.
        if (_car == null || _failed) return;
        try
        {
            if (!VizScene.Ensure(_car)) { _failed = true; Core.Log.Error("[Viz] the visualisation could not be built and stays off until the world reloads."); return; }

            bool uiBlocks = UiBlocks();
            bool firstPerson = ChassisApi.FirstPersonActive;
            // Blocking UI hides everything. In first person only the HUD view goes off, while Full
            // still shows.
            var mode = uiBlocks ? VizMode.Off
                : Mode == VizMode.Hud && firstPerson ? VizMode.Off
                : Mode;

            // The scene is ticked whenever something may be shown, and first person counts even
            // with the view off.
            if (firstPerson || mode != VizMode.Off) VizScene.Tick(_car);

            VizHud.Show(mode);
            CenterScreen.Show(_car);
            Cabin.Show(_car);
            CabinLight.Show(_car, firstPerson);
            CabinGlass.Show(_car, firstPerson);
        }
        catch (Exception e)
        {
            // Any exception turns the visualisation off until the next world reset, and the HUD is
            // hidden.
            _failed = true;
            Core.Log.Error($"[Viz] the visualisation failed and is switched off until the world reloads: {e}");
            VizHud.Show(VizMode.Off);
        }
    }

    internal static void Set(VizMode mode, string reason)
    {
        Mode = mode;
        Core.Log.Msg($"[Viz] view {mode} ({reason}).");
    }

    /// <summary>
    /// Hud, then Full, then Off, then Hud again.
    /// </summary>
    private static void Cycle(string reason) => Set(Mode == VizMode.Hud ? VizMode.Full : Mode == VizMode.Full ? VizMode.Off : VizMode.Hud, reason);

    /// <summary>
    /// An open phone or the pause menu hides the visualisation.
    /// </summary>
    private static bool UiBlocks()
    {
        // InstanceExists is checked first so an absent singleton is never read.
        if (PlayerSingleton<Il2CppScheduleOne.UI.Phone.Phone>.InstanceExists && Il2CppScheduleOne.UI.Phone.Phone.Instance.IsOpen) return true;
        if (Singleton<PauseMenu>.InstanceExists && PauseMenu.Instance.IsPaused) return true;
        return false;
    }

    /// <summary>
    /// Drops the car and switches everything the visualisation drew off.
    /// </summary>
    private static void Leave(string reason)
    {
        Core.Log.Msg($"[Viz] off ({reason}).");
        _car = null;
        VizHud.Show(VizMode.Off);
        CenterScreen.Show(null);
        Cabin.Show(null);
        CabinLight.Show(null, false);
        CabinGlass.Show(null, false);
    }

    // Clears the car and the failure and destroys what was built, for a world unload.
    internal static void Reset()
    {
        _car = null;
        // Mode is not reset, so the chosen view carries over to the next world. Clearing the
        // failure gives the new world another try.
        _failed = false;
        CenterScreen.Reset();
        Cabin.Reset();
        CabinLight.Reset();
        CabinGlass.Reset();
        VizHud.Destroy();
        VizScene.Destroy();
    }
}
