using System;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.UI;
using Il2CppScheduleOne.UI.Phone;
using Il2CppScheduleOne.Vehicles;
using MelonLoader;
using Yesla.Driving;

namespace Yesla.Visual
{
    /// <summary>
    /// On-screen navigation: a road ribbon and a destination marker in the world, the state, next turn and
    /// destination on the HUD, and the cabin displays.
    /// </summary>
    internal static class Viz
    {
        internal static VizMode Mode { get; private set; }

        private static LandVehicle _car;
        private static bool _failed;

        /// <summary>
        /// Runs once per frame, after the game's own update, so the visuals read what the game just did.
        /// </summary>
        internal static void LateTick()
        {
            // After a failure nothing runs until Reset clears _failed.
            if (_car == null || _failed) { return; }
            try
            {
                // If the scene can't be built this frame, the visuals stay off for good instead of
                // retrying every frame.
                if (!VizScene.Ensure(_car)) { _failed = true; Core.Log.Error("[Viz] the visualisation could not be built and stays off until the world reloads."); return; }

                // While a menu is open, and in first person with the view off, the minimal view is used.
                var mode = UiBlocks() ? VizMode.Minimal : Yesla.Driving.FirstPerson.Active && Mode == VizMode.Off ? VizMode.Minimal : Mode;
                // The world visuals still update in first person with the mode Off, since the
                // cabin displays below read them.
                if (Yesla.Driving.FirstPerson.Active || mode != VizMode.Off) { VizScene.Tick(_car); }
                VizHud.Show(mode);
                CenterScreen.Show(_car);
                Cabin.Show(_car);
                CabinLight.Show(_car, Yesla.Driving.FirstPerson.Active);
                CabinGlass.Show(_car, Yesla.Driving.FirstPerson.Active);
            }
            catch (Exception e)
            {
                // A failure switches the visualisation off instead of throwing every frame; the game keeps going without it.
                _failed = true;
                Core.Log.Error("[Viz] the visualisation failed and is switched off until the world reloads: " + e);
                // The HUD is hidden so a half-drawn frame does not stay on screen.
                VizHud.Show(VizMode.Off);
            }
        }

        internal static void Set(VizMode mode, string reason)
        {
            Mode = mode;
            Core.Log.Msg("[Viz] view " + mode + " (" + reason + ").");
        }

        private static void Cycle(string reason) =>
            Set(Mode == VizMode.Off ? VizMode.Glyph : Mode == VizMode.Full ? VizMode.Minimal : VizMode.Off, reason);

        /// <summary>True while the phone or the pause menu is open.</summary>
        private static bool UiBlocks()
        {
            if (PlayerSingleton<Phone>.InstanceExists && PlayerSingleton<Phone>.Instance.IsOpen) { return true; }
            if (Singleton<PauseMenu>.InstanceExists && Singleton<PauseMenu>.Instance.IsPaused) { return true; }
            return false;
        }

        private static void Leave(string reason)
        {
            Core.Log.Msg("[Viz] off (" + reason + ").");
            // Clearing _car makes LateTick do nothing until a car is set again. Passing null to
            // each display hides it.
            _car = null;
            VizHud.Show(VizMode.Off);
            CenterScreen.Show(null);
            Cabin.Show(null);
            CabinLight.Show(null, false);
            CabinGlass.Show(null, false);
        }

        /// <summary>
        /// Forgets the car and the failure and destroys everything the visualisation built.
        /// </summary>
        internal static void Reset()
        {
            _car = null;
            // The failure flag is cleared here, so after a reset the visualisation gets another
            // try.
            _failed = false;
            CenterScreen.Reset();
            Cabin.Reset();
            CabinLight.Reset();
            CabinGlass.Reset();
            VizHud.Destroy();
            VizScene.Destroy();
        }
    }
}
