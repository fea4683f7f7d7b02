using System;

using UnityEngine;

using MelonLoader;

using static Yesla.Core;

namespace Yesla.Vehicle
{
    /// <summary>
    /// The electric drive's own voice. The donor's engine sources keep their
    /// controllers, but their loop, idle and start clips are replaced with
    /// synthesised electric tones, and the loop's pitch and volume curves are
    /// replaced with plain ramps.
    /// </summary>
    internal static class YeslaSound
    {
        /// <summary>
        /// Samples per second. A 1 s clip is 44100 frames, and the 0.7 s start is 30870.
        /// </summary>
        private const int Rate = 44100;

        /// <summary>
        /// Built once and shared by every later Apply, so each car points at the same three clips.
        /// </summary>
        private static AudioClip _loop;
        private static AudioClip _idle;
        private static AudioClip _start;

        /// <summary>
        /// Rewires the donor's three engine sources to the electric clips.
        /// Returns true when all three were replaced.
        /// </summary>
        internal static bool Apply(GameObject car)
        {
            var sound = car.GetComponentInChildren<Il2CppScheduleOne.Vehicles.Sound.VehicleSound>(true);
            if (sound == null)
            {
                Log.Error("[Sound] the donor has no VehicleSound - the Yesla keeps no engine sound change.");
                return false;
            }

            EnsureClips();

            // Each source counts 1 when replaced. A partial result still gets the curves below.
            int done = 0;
            done += SetClip(sound.EngineLoopSource, _loop, "loop");
            done += SetClip(sound.EngineIdleSource, _idle, "idle");
            done += SetClip(sound.EngineStartSource, _start, "start");

            // Plain, smooth ramps for the loop's pitch and volume.
            sound.EngineLoopPitchCurve = AnimationCurve.EaseInOut(0f, 0.7f, 1f, 1.9f);
            // Both curves have keys at 0 and 1. At 0 the loop plays at pitch 0.7 and volume 0.12;
            // at 1 it plays at pitch 1.9 and volume 0.55.
            sound.EngineLoopVolumeCurve = AnimationCurve.EaseInOut(0f, 0.12f, 1f, 0.55f);

            Log.Msg($"[Sound] electric drive sound on: {done} of 3 engine sources replaced.");
            return done == 3;
        }

        private static int SetClip(Il2CppScheduleOne.Audio.AudioSourceController controller, AudioClip clip,
            string what)
        {
            if (controller == null)
            {
                Log.Warning($"[Sound] the donor has no {what} source.");
                return 0;
            }

            AudioSource source = controller.GetComponent<AudioSource>();
            if (source == null)
            {
                Log.Warning($"[Sound] the {what} source has no AudioSource.");
                return 0;
            }

            // Only the clip is swapped; the donor's AudioSource settings and controller stay as
            // they were.
            source.clip = clip;
            return 1;
        }

        private static void EnsureClips()
        {
            // The three clips are made together, so _loop alone stands for all of them.
            if (_loop != null)
            {
                return;
            }

            _loop = Make("YeslaDriveLoop", 1f, MotorWhine);

            // Standing with the motor on: the quieter sibling.
            _idle = Make("YeslaIdleLoop", 1f, t => 0.12f * Standby(t));

            _start = Make("YeslaStart", 0.7f, StartWhir);
        }

        /// <summary>
        /// The driving whine: a 110 Hz tone with its harmonics and a slow
        /// 2 Hz throb.
        /// </summary>
        private static float MotorWhine(float t)
        {
            const float w = 2f * Mathf.PI;
            // The weights sum to 0.92. With the throw peaking at 1.0 and the 0.6 gain, the sample
            // stays within about ±0.55, well inside ±1.
            float tone = 0.55f * Mathf.Sin(w * 110f * t)
                + 0.22f * Mathf.Sin(w * 220f * t)
                + 0.08f * Mathf.Sin(w * 330f * t)
                + 0.07f * Mathf.Sin(w * 1320f * t);
            return 0.6f * tone * (0.85f + 0.15f * Mathf.Sin(w * 2f * t));
        }

        /// <summary>A 60 Hz hum with a high overtone.</summary>
        private static float Standby(float t)
        {
            const float w = 2f * Mathf.PI;
            // This peaks at 1.0, which the idle's 0.12 gain brings down to 0.12.
            return 0.6f * Mathf.Sin(w * 60f * t) + 0.4f * Mathf.Sin(w * 880f * t);
        }

        /// <summary>
        /// Power-on: a fast upward chirp with an attack/decay envelope.
        /// </summary>
        private static float StartWhir(float t)
        {
            // The attack rises from 0 to 1 over the first 0.08 s. The decay falls from 1 at 0.45 s
            // to 0 at 0.7 s, the clip's end. For example, at t = 0.04 the envelope is 0.5.
            float env = Mathf.Clamp01(t / 0.08f) * Mathf.Clamp01((0.7f - t) / 0.25f);
            // The instantaneous frequency is 300 + 571.43·t Hz, so the sweep runs from 300 Hz at
            // the start to 700 Hz at 0.7 s.
            float phase = 2f * Mathf.PI * (300f * t + 285.7143f * t * t);
            // The peak is at most 0.35 × 1.3 = 0.455.
            return 0.35f * env * (Mathf.Sin(phase) + 0.3f * Mathf.Sin(2f * phase));
        }

        /// <summary>
        /// A mono clip of <paramref name="seconds"/> length, sampled from
        /// <paramref name="wave"/> and kept from being unloaded as unused.
        /// </summary>
        private static AudioClip Make(string name, float seconds, Func<float, float> wave)
        {
            int frames = Mathf.RoundToInt(seconds * Rate);
            float[] data = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                data[i] = wave(i / (float)Rate);
            }

            // A mono, non-streamed clip whose samples are filled in whole from offset 0.
            AudioClip clip = AudioClip.Create(name, frames, 1, Rate, false);
            clip.SetData(data, 0);
            // The clips are only held by static fields, so this keeps Unity from unloading them
            // between Apply calls.
            clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
            return clip;
        }
    }
}
