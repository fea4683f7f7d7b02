/*
 * Gives each Yesla a looped warning sound whose loudness and pitch follow its speed. Scan attaches
 * one AudioSource to each newly seen Yesla, tracked by native pointer. Update eases that source's
 * volume and pitch towards targets derived from Speed_Kmh, and starts or stops playback around a
 * near-zero volume. Describe reports the tracked entries and Reset forgets them; Tick writes a
 * single log line, once, saying the sound is off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Il2CppScheduleOne.Vehicles;
using Yesla.Phone;

namespace Yesla.Vehicle
{
    // The pedestrian warning sound: a looped clip on each Yesla that rises in pitch with
    // speed, fades out towards the top of its speed band, and plays louder while reversing.
    internal static class Pws
    {
        /// <summary>
        /// Forward speed in km/h at which the sound reaches silence. With FadeBand 4 it stays at
        /// full ForwardVolume up to 28 km/h and fades linearly to nothing at 32.
        /// </summary>
        private const float ForwardLimit = 32f;
        private const float FadeBand = 4f;
        private const float ReverseVolume = 0.30f;
        private const float ForwardVolume = 0.08f;
        // Scale for someone sitting inside the car.
        private const float CabinFactor = 0.05f;
        private const float Rescan = 1f;

        // Switched off in this build; the scanning and the per-car source stay wired.
        private const bool Enabled = false;

        /// <summary>
        /// One tracked car with its attached source, plus whether it was reversing at the last
        /// update, so a direction change is logged only once.
        /// </summary>
        private sealed class Entry
        {
            internal LandVehicle Car;
            internal AudioSource Source;
            internal bool Reversing;
        }

        private static readonly List<Entry> Cars = new List<Entry>();
        /// <summary>
        /// Native pointers of cars that already have a source, so a rescan never attaches a second
        /// one.
        /// </summary>
        private static readonly HashSet<IntPtr> Known = new HashSet<IntPtr>();
        private static bool _offLogged;
        private static float _nextScan;
        private static bool _noClip;

        internal static void Tick()
        {
            if (!_offLogged)
            {
                _offLogged = true;
                Core.Log.Msg("[Sound] pedestrian warning is switched off in this build.");
            }
        }

        private static void Update(Entry e)
        {
            float speed = e.Car.Speed_Kmh;
            // Speeds within half a km/h of zero count as standing, which goes silent rather than
            // flipping between reverse and forward.
            bool reversing = speed < -0.5f;

            float volume;
            float pitch;
            if (reversing)
            {
                volume = ReverseVolume;
                pitch = 1f;
            }
            else if (speed > 0.5f && speed < ForwardLimit)
            {
                // At 30 km/h, volume is 0.08 × clamp01((32 − 30) / 4) = 0.04 and pitch is 0.8 +
                // 0.3 × 30 / 32 ≈ 1.08. At 10 km/h the clamp caps the factor at 1, giving 0.08.
                volume = ForwardVolume * Mathf.Clamp01((ForwardLimit - speed) / FadeBand);
                pitch = 0.8f + 0.3f * speed / ForwardLimit;
            }
            else
            {
                volume = 0f;
                pitch = e.Source.pitch;
            }

            // Quieter for someone sitting inside the car.
            if (e.Car.LocalPlayerIsInVehicle)
                volume *= CabinFactor;

            // Scaled by the mod's sound volume.
            volume *= Clips.Volume();

            if (reversing != e.Reversing)
            {
                e.Reversing = reversing;
                Core.Log.Msg("[Sound] " + e.Car.VehicleName + " #" + Fleet.NetId(e.Car) +
                             (reversing ? " reverses - warning sound loud." : " stops reversing."));
            }

            AudioSource src = e.Source;
            // Changes are eased each frame rather than set. Volume moves at most 3 units a second,
            // so an unscaled reverse level of 0.30 is reached from silence in about a tenth of a
            // second; pitch moves 1 unit a second.
            src.volume = Mathf.MoveTowards(src.volume, volume, Time.deltaTime * 3f);
            src.pitch = Mathf.MoveTowards(src.pitch, pitch, Time.deltaTime * 1f);
            // Playback follows the eased volume, so the source stops only once the fade has
            // effectively reached zero.
            if (src.volume > 0.001f)
            {
                if (!src.isPlaying)
                    src.Play();
            }
            else if (src.isPlaying)
            {
                src.Stop();
            }
        }

        private static void Scan()
        {
            Il2CppSystem.Collections.Generic.List<LandVehicle> all = Fleet.AllVehicles();
            if (all == null)
                return;

            for (int i = 0; i < all.Count; i++)
            {
                LandVehicle v = all[i];
                if (v == null || Known.Contains(v.Pointer) || !YeslaApp.IsYesla(v))
                    continue;

                AudioClip clip = Clips.Get("pws");
                if (clip == null)
                {
                    // Returning here leaves this car out of Known, and the rest of this pass is
                    // skipped too, so a later Scan tries those cars again.
                    _noClip = true;
                    Core.Log.Error("[Sound] no pedestrian warning sound - Yeslas stay silent outside.");
                    return;
                }

                Known.Add(v.Pointer);
                AudioSource src = Clips.On(v, "YeslaPws", new Vector3(0f, 0.5f, 0f), 3f, 20f);
                src.clip = clip;
                src.loop = true;
                src.volume = 0f;
                Cars.Add(new Entry { Car = v, Source = src });
                Core.Log.Msg("[Sound] pedestrian warning on " + v.VehicleName + " #" + Fleet.NetId(v) + ".");
            }
        }

        // A line for the debug panel: what each attached source is doing right now.
        internal static string Describe()
        {
            if (Cars.Count == 0)
                return "no Yesla has a warning sound yet" + (_noClip ? " (the clip is missing)" : string.Empty);

            System.Text.StringBuilder s = new System.Text.StringBuilder();
            for (int i = 0; i < Cars.Count; i++)
            {
                Entry e = Cars[i];
                if (e.Car == null || e.Source == null)
                    continue;
                s.Append('#').Append(Fleet.NetId(e.Car))
                    .Append(' ').Append(e.Car.Speed_Kmh.ToString("F1")).Append(" km/h")
                    .Append(" vol ").Append(e.Source.volume.ToString("F2"))
                    .Append(" pitch ").Append(e.Source.pitch.ToString("F2"))
                    .Append(e.Source.isPlaying ? " playing" : " silent")
                    .Append(e.Car.LocalPlayerIsInVehicle ? " (inside)" : string.Empty).Append(" | ");
            }
            return s.ToString();
        }

        /// <summary>
        /// Clearing Known along with Cars means the next Scan treats every Yesla as new.
        /// </summary>
        internal static void Reset()
        {
            Cars.Clear();
            Known.Clear();
            _nextScan = 0f;
        }
    }
}
