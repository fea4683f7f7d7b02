using System;
using Il2CppScheduleOne.Vehicles.Sound;
using HarmonyLib;
using UnityEngine;
using MelonLoader;

namespace Yesla.Vehicle
{
    // the electric car's own engine sound: a synthesised electric-motor
    // whine replaces the donor's engine clips on the prefab's sound
    // sources, and the loop's pitch and volume curves are reshaped for it.
    static class YeslaSound
    {
        const int Rate = 44100;
        static AudioClip _loop, _idle, _start;

        // the electric sound on a prefab component.
        internal static bool Apply(GameObject car)
        {
            var sound = car.GetComponentInChildren<VehicleSound>(true);
            if (sound == null)
            {
                Core.Log.Error("[Sound] the donor has no VehicleSound - the Yesla keeps no engine sound change.");
                return false;
            }
            // The clips are shared by every prefab this is called on, so they are built at most
            // once per session.
            EnsureClips();
            int done = 0;
            done += SetClip(sound.EngineLoopSource, _loop, "loop");
            done += SetClip(sound.EngineIdleSource, _idle, "idle");
            done += SetClip(sound.EngineStartSource, _start, "start");
            // the whine starts low at standstill, then climbs with the speed
            sound.EngineLoopPitchCurve = AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.9f);
            // quiet at standstill, louder with the speed
            sound.EngineLoopVolumeCurve = AnimationCurve.EaseInOut(0f, 0.12f, 1f, 0.55f);
            Core.Log.Msg("[Sound] electric drive sound on: " + done + " of 3 engine sources replaced.");
            // True only when all three engine sources took the new clip; a donor missing one still
            // gets the new curves and the other clips.
            return done == 3;
        }

        static int SetClip(Il2CppScheduleOne.Audio.AudioSourceController controller, AudioClip clip, string what)
        {
            // A missing source counts as zero and is skipped rather than failing the whole sound,
            // so the other sources still change.
            if (controller == null) { Core.Log.Warning("[Sound] the donor has no " + what + " source."); return 0; }
            var source = controller.GetComponent<AudioSource>();
            if (source == null) { Core.Log.Warning("[Sound] the " + what + " source has no AudioSource."); return 0; }
            source.clip = clip;
            return 1;
        }

        // the clips are built once; the loops hold whole cycles in one
        // second, so they join without a click
        static void EnsureClips()
        {
            if (_loop != null) return;
            _loop = Make("YeslaDriveLoop", 1f, MotorWhine);
            _idle = Make("YeslaIdleLoop", 1f, t => 0.12f * Standby(t));
            _start = Make("YeslaStart", 0.7f, StartWhir);
        }

        static float MotorWhine(float t)
        {
            float pi2 = Mathf.PI * 2f;
            // a 110 Hz fundamental with three overtones
            float s = 0.55f * Mathf.Sin(pi2 * 110f * t)
                    + 0.22f * Mathf.Sin(pi2 * 220f * t)
                    + 0.08f * Mathf.Sin(pi2 * 330f * t)
                    + 0.07f * Mathf.Sin(pi2 * 1320f * t);
            // a slow, shallow swell
            return 0.6f * s * (0.85f + 0.15f * Mathf.Sin(pi2 * 2f * t));
        }

        // standstill hum
        static float Standby(float t)
        {
            float pi2 = Mathf.PI * 2f;
            // At 60 Hz and 880 Hz, a one-second clip holds whole cycles of both, so the loop joins
            // smoothly.
            return 0.6f * Mathf.Sin(pi2 * 60f * t) + 0.4f * Mathf.Sin(pi2 * 880f * t);
        }

        // a short rising spin-up
        static float StartWhir(float t)
        {
            // Envelope: a linear rise over the first 0.08 s and a fall over the last 0.25 s; at t
            // = 0.7 it reaches zero.
            float env = Mathf.Clamp01(t / 0.08f) * Mathf.Clamp01((0.7f - t) / 0.25f);
            // Phase of a linear sweep from 300 Hz at t = 0 to 700 Hz at t = 0.7; the quadratic
            // term is the integral of the rising frequency.
            float phase = Mathf.PI * 2f * (300f * t + (700f - 300f) / (2f * 0.7f) * t * t);
            return 0.35f * env * (Mathf.Sin(phase) + 0.3f * Mathf.Sin(2f * phase));
        }

        static AudioClip Make(string name, float seconds, Func<float, float> wave)
        {
            // Sample count from length and rate, e.g. 0.7 s at 44100 Hz gives 30870 samples.
            int n = Mathf.RoundToInt(seconds * Rate);
            var data = new float[n];
            for (int i = 0; i < n; i++)
                data[i] = wave(i / (float)Rate);
            // One channel, not streamed, so the whole buffer is set at once below.
            var clip = AudioClip.Create(name, n, 1, Rate, false);
            clip.SetData(data, 0);
            // Keeps the clip alive through unused-asset unloads, since only the prefab's sources
            // refer to it.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
    }
}
