using System.Collections.Generic;
using Il2CppInterop.Runtime.Runtime;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.GameTime;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using Yesla.Phone;

namespace Yesla.Vehicle
{
    /// <summary>
    /// Yesla's headlights by the clock.
    ///
    /// Once a second every Yesla in the world is checked. At night its headlights are on while it is
    /// driven: occupied, auto-driving, or rolling faster than a walking pace. A Yesla parked at night
    /// keeps its headlights on for a minute afterwards. That afterglow ends early when the car is
    /// locked or the day breaks. By day the headlights are switched off.
    /// </summary>
    internal static class AutoLights
    {
        // 17:30 to 06:00, in the clock's HHMM form.
        private const int OnFrom = 1730;
        /// <summary>
        /// The night range wraps past midnight, so it is passed to the clock as 1730 to 600 and
        /// left to IsCurrentTimeWithinRange to handle the wrap.
        /// </summary>
        private const int OffFrom = 600;
        private const float CheckEvery = 1f;
        // Below this a car counts as parked.
        private const float MovingKmh = 3f;
        // How long a Yesla parked at night keeps its headlights on.
        internal const float AfterglowSeconds = 60f;

        /// <summary>
        /// Game time of the next check; zero makes the first Tick run at once.
        /// </summary>
        private static float _next;
        private static bool _warned;
        /// <summary>
        /// Keyed by the native pointer of each car. Wanted holds the last state applied, so the
        /// lights are only touched when the wanted state changes.
        /// </summary>
        private static readonly Dictionary<nint, bool> Wanted = new Dictionary<nint, bool>();
        private static readonly Dictionary<nint, bool> WasDriven = new Dictionary<nint, bool>();
        private static readonly Dictionary<nint, float> GlowUntil = new Dictionary<nint, float>();
        /// <summary>
        /// Pointers of the Yeslas met during this check, used to drop state for cars that have left
        /// the world.
        /// </summary>
        private static readonly List<nint> Seen = new List<nint>();

        internal static void Tick()
        {
            float now = Time.time;
            if (now < _next) return;
            // One check a second at most, measured on Unity's time rather than the game clock.
            _next = now + CheckEvery;

            if (!NetworkSingleton<TimeManager>.InstanceExists || !NetworkSingleton<VehicleManager>.InstanceExists)
            {
                // Warns once per wait; _warned is cleared as soon as both managers exist, so a
                // later loss warns again.
                if (!_warned) Core.Log.Warning("[Lights] no clock or vehicle manager yet - automatic headlights wait.");
                _warned = true;
                return;
            }
            _warned = false;

            bool night = NetworkSingleton<TimeManager>.Instance.IsCurrentTimeWithinRange(OnFrom, OffFrom);
            Il2CppSystem.Collections.Generic.List<LandVehicle> all = NetworkSingleton<VehicleManager>.Instance.AllVehicles;
            Seen.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                LandVehicle car = all[i];
                if (car == null || !YeslaApp.IsYesla(car)) continue;
                Seen.Add(car.Pointer);
                bool driven = car.IsOccupied ||
                              (car.Agent != null && car.Agent.AutoDriving) ||
                              Mathf.Abs(car.Speed_Kmh) > MovingKmh;
                // Afterglow must run for every Yesla on every check, even in daytime, so WasDriven
                // stays current and a parked car's glow ends on time.
                bool glow = Afterglow(car, now, night, driven);
                // By day the result is always off, whatever the afterglow says.
                bool on = night && (driven || glow);
                if (!Wanted.TryGetValue(car.Pointer, out bool was) || was != on)
                {
                    Wanted[car.Pointer] = on;
                    Apply(car, on, night, driven, glow);
                }
            }
            // Cleanup only runs when more cars are tracked than were seen. Every Yesla seen gets a
            // Wanted entry above, so a larger count means some car has gone.
            if (Wanted.Count > Seen.Count)
            {
                List<nint> gone = new List<nint>();
                foreach (nint ptr in Wanted.Keys) if (!Seen.Contains(ptr)) gone.Add(ptr);
                // The removal happens after the loop over Keys, because changing a dictionary
                // while enumerating it throws.
                foreach (nint ptr in gone) { Wanted.Remove(ptr); WasDriven.Remove(ptr); GlowUntil.Remove(ptr); }
            }
        }

        /// <summary>Whether this parked Yesla should keep its headlights on a little longer: true for a
        /// minute's afterglow once it is parked at night, cut short the moment it is locked or the day
        /// breaks.</summary>
        private static bool Afterglow(LandVehicle car, float now, bool night, bool driven)
        {
            // A car with no record yet counts as not driven before, so a car first met parked gets
            // no afterglow.
            bool wasDriven = WasDriven.TryGetValue(car.Pointer, out bool before) && before;
            WasDriven[car.Pointer] = driven;
            if (driven)
            {
                GlowUntil.Remove(car.Pointer);
                return false;
            }
            // The glow starts only on the check where a car goes from driven to parked at night. A
            // car parked by day never glows later.
            if (wasDriven && night)
            {
                // For example, a car parked at now = 500 s glows until 560 s, give or take the
                // one-second check.
                GlowUntil[car.Pointer] = now + AfterglowSeconds;
                Core.Log.Msg("[Lights] " + car.VehicleName + " #" + Fleet.NetId(car) + " parked at night - headlights stay on for " +
                             AfterglowSeconds.ToString("0") + " s or until it is locked.");
            }
            if (!GlowUntil.TryGetValue(car.Pointer, out float until)) return false;
            Fleet.Rec rec = Fleet.For(car);
            // The day breaking wins over the lock, and the lock wins over the timer, when naming
            // the reason the glow ended.
            string end = !night ? "the day broke" :
                         rec != null && rec.Locked ? "it was locked" :
                         now >= until ? "the minute is up" : null;
            if (end == null) return true;
            GlowUntil.Remove(car.Pointer);
            Core.Log.Msg("[Lights] " + car.VehicleName + " #" + Fleet.NetId(car) + " afterglow ends: " + end + ".");
            return false;
        }

        private static void Apply(LandVehicle car, bool on, bool night, bool driven, bool glow)
        {
            VehicleLights lights = car.lights;
            if (lights == null)
            {
                Core.Log.Warning("[Lights] " + car.VehicleName + " #" + Fleet.NetId(car) + " has no lights to switch.");
                return;
            }
            // The lights may already be in the wanted state, so nothing is logged for them.
            if (lights.HeadlightsOn == on) return;
            try
            {
                lights.HeadlightsOn = on;
                Core.Log.Msg("[Lights] " + car.VehicleName + " #" + Fleet.NetId(car) + " headlights " + (on ? "on" : "off") +
                             " (" + (night ? "night" : "day") + ", " + (driven ? "driven" : (glow ? "afterglow" : "parked")) + ").");
            }
            catch (System.Exception e)
            {
                Core.Log.Error("[Lights] switching the headlights of " + car.VehicleName + " failed: " + e.Message);
            }
        }

        internal static void Reset()
        {
            // _next is reset to zero so the first check after a reset runs at once.
            Wanted.Clear();
            WasDriven.Clear();
            GlowUntil.Clear();
            _next = 0f;
            _warned = false;
        }
    }
}
