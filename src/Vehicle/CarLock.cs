using System;
using HarmonyLib;
using Il2CppInterop.Runtime.Runtime;
using Il2CppScheduleOne.Interaction;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Yesla.Phone;

namespace Yesla.Vehicle
{
    /// <summary>
    /// Locking a car with its key: while it is locked the car cannot be entered, and the prompt says so.
    ///
    /// Refusing the door is a prefix on LandVehicle.Interacted, so while the flag is up the door is
    /// simply not opened. Unlocking needs nothing here: the flag is what the check reads, so taking it
    /// down again is all unlocking means.
    /// </summary>
    [HarmonyPatch]
    internal static class CarLock
    {
        /// <summary>True when the car is one of Yesla's and its lock is down. Any other car is never
        /// locked, so nothing changes for it.</summary>
        internal static bool IsLocked(LandVehicle car)
        {
            // Null and non-Yesla cars always report as unlocked, so the patches below leave other
            // vehicles as they are.
            if (car == null) return false;
            // Asking IsYesla first keeps the lock to Yesla's own cars - the record is only touched for
            // a car that is one of ours.
            if (!YeslaApp.IsYesla(car)) return false;
            Fleet.Rec r = Fleet.For(car);
            return r != null && r.Locked;
        }

        /// <summary>Shows "Locked" while the owner looks at their locked car, so the prompt tells them
        /// that pressing E will not let them in.</summary>
        [HarmonyPostfix]
        [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.Hovered))]
        private static void HoveredPostfix(LandVehicle __instance)
        {
            try
            {
                // The prompt only changes for the owner. Anyone else still gets the game's own
                // prompt, but the door stays refused to them as well.
                if (!IsLocked(__instance) || !__instance.IsPlayerOwned) return;
                __instance.intObj.SetMessage("Locked");
                // Invalid greys out the interaction, so the prompt shows the message but cannot be
                // used.
                __instance.intObj.SetInteractableState(InteractableObject.EInteractableState.Invalid);
            }
            catch (Exception e)
            {
                Core.Log.Error("[Lock] could not show the locked prompt: " + e.Message);
            }
        }

        /// <summary>Refuses the door on a locked Yesla. Returning false skips the game's Interacted, so
        /// nothing else runs for the press.</summary>
        [HarmonyPrefix]
        [HarmonyPatch(typeof(LandVehicle), nameof(LandVehicle.Interacted))]
        private static bool InteractedPrefix(LandVehicle __instance)
        {
            try
            {
                if (!IsLocked(__instance)) return true;
                // Refusals are logged at most once every two seconds, because a held or repeated
                // press would flood the log.
                if (Time.time - _lastRefusalLog > 2f)
                {
                    _lastRefusalLog = Time.time;
                    Core.Log.Msg("[Lock] " + __instance.VehicleName + " #" + Fleet.NetId(__instance) +
                                 " is locked - not entering.");
                }
                return false;
            }
            catch (Exception e)
            {
                // If the check fails the press goes through, so an error never leaves the car
                // impossible to enter.
                Core.Log.Error("[Lock] lock check failed, letting the player in: " + e.Message);
                return true;
            }
        }

        /// <summary>
        /// Starts far in the past, so the first refusal is always logged.
        /// </summary>
        private static float _lastRefusalLog = -100f;
    }
}
