/*
 * Patches the storage interaction of a Yesla so that, before the game's StartInteract runs, the
 * end that was opened is read from the interaction object's name, the parent storage is renamed to
 * match, and Remote is told the side. The storage's first-seen name is cached per instance, so the
 * rear title comes back after the front has renamed it.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Il2CppScheduleOne.Storage;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Yesla.Net;

namespace Yesla.Vehicle
{
    // ---------------------------------------------------------------- the frunk
    // A Yesla's storage opens from either end: the menu is titled after the end that was
    // opened, and the side is passed on to Remote.
    [HarmonyPatch(typeof(StorageEntityInteractable), "StartInteract")]
    internal static class FrunkAccess
    {
        private const string FrunkTitle = "Frunk";

        // The storage's own title, by instance id, shown when the rear is opened.
        private static readonly Dictionary<int, string> RearTitle = new Dictionary<int, string>();

        /// <summary>
        /// Harmony prefix, so the storage name is changed before the original method runs.
        /// </summary>
        private static void Prefix(StorageEntityInteractable __instance)
        {
            try
            {
                LandVehicle car = __instance.GetComponentInParent<LandVehicle>();
                if (car == null || !Phone.YeslaApp.IsYesla(car)) return;
                // Only the object named YeslaFrunkInteraction counts as the front; any other
                // access point on a Yesla is treated as the rear.
                bool front = __instance.gameObject.name == "YeslaFrunkInteraction";
                Core.Log.Msg("[Parts] " + car.VehicleName + " #" + Fleet.NetId(car) + ": storage opened at the "
                    + (front ? "frunk" : "trunk") + " by this player.");
                Title(__instance.GetComponentInParent<StorageEntity>(), front);
                Remote.StorageSide(car, front);
            }
            catch (Exception e)
            {
                // Errors are logged and swallowed, so the game's own interaction still runs.
                Core.Log.Error("[Parts] reading which end of the car was opened failed, the lid stays as it is: " + e.Message);
            }
        }

        private static void Title(StorageEntity storage, bool front)
        {
            if (storage == null)
            {
                Core.Log.Warning("[Parts] the car's storage access point has no storage above it - the menu keeps its title.");
                return;
            }
            int id = storage.GetInstanceID();
            string rear;
            if (!RearTitle.TryGetValue(id, out rear))
            {
                // Cached on first use; if the name is already Frunk then, the rear title becomes
                // Trunk.
                rear = storage.StorageEntityName == FrunkTitle ? "Trunk" : storage.StorageEntityName;
                RearTitle[id] = rear;
            }
            storage.StorageEntityName = front ? FrunkTitle : rear;
            Core.Log.Msg("[Parts] storage menu titled '" + storage.StorageEntityName + "'.");
        }
    }
}
