/*
 * On the host, watches parked Yeslas and raises an alert when a non-owner lingers nearby or the
 * empty car is struck hard. Tick polls every half second and CollisionPostfix reacts to the game's
 * collision callback. Both act only for cars whose host record has Sentry set, and they share one
 * Watch per network id, so the 30-second cooldown covers both kinds of alert. Alert broadcasts the
 * id, owner and kind, and ApplyState raises Alerted only on the owner's client.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Il2CppScheduleOne.NPCs;
using Il2CppScheduleOne.PlayerScripts;
using Il2CppScheduleOne.Vehicles;
using Yesla.Net;
using Yesla.Phone;

namespace Yesla.Vehicle
{
    // Guard a parked Yesla: someone lingers near it, or it is hit while nobody is inside.
    // Only the host watches, and only cars whose record has sentry switched on; the alert
    // goes to every client, and the owner's own client passes it on.
    [HarmonyPatch]
    internal static class Sentry
    {
        private const float ScanSeconds = 0.5f;
        private const float Radius = 3.5f;
        private const float Linger = 2f;
        private const float Cooldown = 30f;
        private const float HitSpeed = 2f;
        private static float _nextScan;

        // Where the phone hears of an alert for one of my cars: the car, then the kind.
        internal static event Action<LandVehicle, string> Alerted;

        internal static void Tick()
        {
            // Clients return at once; detection runs only on the host and reaches them through the
            // broadcast.
            if (!YeslaNet.IsHost)
                return;
            float now = Time.time;
            if (now < _nextScan)
                return;
            _nextScan = now + ScanSeconds;

            Il2CppSystem.Collections.Generic.List<LandVehicle> all = VehicleManager.InstanceExists
                ? VehicleManager.Instance.AllVehicles
                : null;
            if (all == null)
                return;

            for (int i = 0; i < all.Count; i++)
            {
                LandVehicle v = all[i];
                if (v == null || !YeslaApp.IsYesla(v))
                    continue;

                Fleet.Rec rec = Fleet.HostRec(v);
                if (rec == null || !rec.Sentry || v.IsOccupied)
                    continue;

                int id = Fleet.NetId(v);
                Watch w;
                if (!Watches.TryGetValue(id, out w))
                    Watches[id] = w = new Watch();

                // When nobody is near, the linger start is cleared, so the two seconds must be
                // continuous: leaving the radius for one scan restarts the count.
                string near = SomeoneAt(v, rec.Owner);
                if (near == null)
                {
                    w.NearSince = -1f;
                    continue;
                }

                if (w.NearSince < 0f)
                {
                    w.NearSince = now;
                    continue;
                }
                // Suppose someone is first seen by the scan at t = 10, so NearSince becomes 10.
                // Scans at 10.5, 11 and 11.5 are under Linger, and the scan at 12 alerts.
                if (now - w.NearSince < Linger)
                    continue;

                Alert(v, id, w, rec.Owner, "near", near);
            }
        }

        // A character near the car that is not its owner: another player first,
        // then a conscious NPC out of a vehicle.
        private static string SomeoneAt(LandVehicle car, string owner)
        {
            Vector3 p = car.transform.position;

            Il2CppSystem.Collections.Generic.List<Player> players = Player.PlayerList;
            for (int i = 0; i < players.Count; i++)
            {
                Player pl = players[i];
                // The owner is matched by player code. Every other player is checked before any
                // NPC, so a nearby player is reported even when an NPC is closer.
                if (pl == null || pl.PlayerCode == owner)
                    continue;
                if (Vector3.Distance(pl.transform.position, p) < Radius)
                    return "player " + pl.PlayerName;
            }

            Il2CppSystem.Collections.Generic.List<NPC> npcs = NPCManager.NPCRegistry;
            for (int i = 0; i < npcs.Count; i++)
            {
                NPC n = npcs[i];
                if (n == null || n.IsInVehicle || n.isInBuilding || !n.IsConscious)
                    continue;
                if (Vector3.Distance(n.transform.position, p) < Radius)
                    return "npc " + n.ID;
            }
            return null;
        }

        [HarmonyPatch(typeof(LandVehicle), "OnCollisionEnter")]
        [HarmonyPostfix]
        private static void CollisionPostfix(LandVehicle __instance, Collision collision)
        {
            try
            {
                if (!YeslaNet.IsHost || __instance == null || collision == null || !YeslaApp.IsYesla(__instance))
                    return;
                if (__instance.IsOccupied)
                    return;
                Fleet.Rec rec = Fleet.HostRec(__instance);
                if (rec == null || !rec.Sentry)
                    return;
                // The relative speed of the two bodies is used, so bumps under 2 m/s are ignored
                // whichever side was moving.
                float speed = collision.relativeVelocity.magnitude;
                if (speed < HitSpeed)
                    return;

                int id = Fleet.NetId(__instance);
                Watch w;
                if (!Watches.TryGetValue(id, out w))
                    Watches[id] = w = new Watch();

                string other = collision.collider != null ? collision.collider.name : "something";
                Alert(__instance, id, w, rec.Owner, "hit", other + " at " + speed.ToString("F1") + " m/s");
            }
            catch (Exception ex)
            {
                Core.Log.Error("[Sentry] collision check failed: " + ex.Message);
            }
        }

        private static void Alert(LandVehicle car, int id, Watch w, string owner, string kind, string detail)
        {
            float now = Time.time;
            // LastAlert starts at -100, so the first alert for a car always passes. After that,
            // any alert within 30 seconds of the previous one, near or hit, is dropped.
            if (now - w.LastAlert < Cooldown)
                return;
            w.LastAlert = now;
            // Clearing NearSince restarts the linger count. When the cooldown drops an alert,
            // NearSince stays set, so a visitor who stays is reported on the first scan after the
            // cooldown ends.
            w.NearSince = -1f;
            Core.Log.Msg("[Sentry] " + car.VehicleName + " #" + id + " of " + owner + ": " + kind + " (" + detail + ").");
            YeslaNet.ToAll("sentry", id.ToString(System.Globalization.CultureInfo.InvariantCulture), owner, kind);
        }

        internal static void ApplyState(string carIdText, string owner, string kind)
        {
            // Every client gets the broadcast; those whose own player code differs from the owner
            // ignore it.
            if (owner != Fleet.MyCode())
                return;
            int id;
            if (!int.TryParse(carIdText, out id))
            {
                Core.Log.Warning("[Sentry] unreadable alert for '" + carIdText + "'.");
                return;
            }
            LandVehicle car = Fleet.FindById(id);
            Core.Log.Msg("[Sentry] alert for my car #" + id + ": " + kind + ".");
            try
            {
                // Listeners get whatever FindById returns for the id, and a listener that throws
                // is logged instead of breaking message handling.
                Alerted?.Invoke(car, kind);
            }
            catch (Exception ex)
            {
                Core.Log.Error("[Sentry] an alert listener failed: " + ex);
            }
        }

        /// <summary>
        /// Per-car state keyed by network id. NearSince is -1 while nobody lingers; otherwise it
        /// holds the Time.time at which the current visitor was first seen.
        /// </summary>
        private sealed class Watch
        {
            internal float NearSince = -1f;
            internal float LastAlert = -100f;
        }

        private static readonly Dictionary<int, Watch> Watches = new Dictionary<int, Watch>();

        internal static void Reset()
        {
            Watches.Clear();
            _nextScan = 0f;
        }
    }
}
