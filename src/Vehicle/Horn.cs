/*
 * Plays a car's horn and lock and unlock chirps through audio sources obtained from Clips, and
 * flashes its headlights with a coroutine. Play prefers a loaded "horn" clip and otherwise builds
 * and caches a synthesized one. Chirp plays once on unlock and schedules a second chirp on lock.
 * Coroutines run through MelonCoroutines and check the car again after every wait.
 */
using System.Collections;
using MelonLoader;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;

namespace Yesla.Vehicle;

// The car's horn, its lock and unlock chirps and the headlight flash.
internal static class Horn
{
    // 44.1 kHz, single channel.
    private const int Rate = 44100;

    /// <summary>
    /// Built once on the first fallback honk and reused afterwards.
    /// </summary>
    private static AudioClip _clip;

    /// <summary>
    /// Flashes is counted in on and off pairs, so the routine takes 4 steps of 0.35 s, which is 1.4
    /// s.
    /// </summary>
    private const float FlashStep = 0.35f; private const int Flashes = 2;

    internal static void Play(LandVehicle car)
    {
        if (car == null) { Core.Log.Warning("[Horn] honk for a car that is gone."); return; }
        try
        {
            // The horn plays at 0.8 times the volume from Clips.Volume().
            AudioClip clip = Clips.Get("horn"); SourceOn(car).PlayOneShot(clip != null ? clip : Clip(), 0.8f * Clips.Volume());
            Core.Log.Msg("[Horn] honked " + car.VehicleName + " #" + Fleet.NetId(car) + " at " + car.transform.position.ToString("F0") + ".");
        }
        catch (System.Exception e) { Core.Log.Error("[Horn] could not play the horn: " + e); }
    }

    internal static void Chirp(LandVehicle car, bool locked)
    {
        if (car == null) { Core.Log.Warning("[Horn] lock chirp for a car that is gone."); return; }
        // When PlayAt reports failure, nothing more happens: no second chirp and no log.
        if (!Clips.PlayAt(car, "chirp", "YeslaHorn", 0.7f)) return;
        if (locked) MelonCoroutines.Start(SecondChirp(car));
        Core.Log.Msg("[Horn] " + (locked ? "lock" : "unlock") + " chirp on " + car.VehicleName + " #" + Fleet.NetId(car) + ".");
    }
    // A second chirp on locking, so locking and unlocking sound apart.
    private static IEnumerator SecondChirp(LandVehicle car)
    {
        // The 0.22 s gap separates the two lock chirps, and the car is checked again because it
        // may be gone after the wait.
        yield return new WaitForSeconds(0.22f);
        if (car == null) { Core.Log.Warning("[Horn] second lock chirp: the car is gone."); yield break; }
        if (Clips.PlayAt(car, "chirp", "YeslaHorn", 0.7f)) Core.Log.Msg("[Horn] second lock chirp on " + car.VehicleName + " #" + Fleet.NetId(car) + ".");
    }

    internal static void Flash(LandVehicle car)
    {
        if (car == null || car.lights == null) { Core.Log.Warning("[Horn] no lights to flash."); return; }
        MelonCoroutines.Start(FlashRoutine(car));
    }
    private static IEnumerator FlashRoutine(LandVehicle car)
    {
        // The starting headlight state is kept so it can be restored at the end.
        VehicleLights lights = car.lights; bool was = lights.HeadlightsOn;
        for (int i = 0; i < Flashes * 2; i++)
        {
            if (car == null || lights == null) yield break;
            // Starting from off, the steps go on, off, on, off. Starting from on, the pattern is
            // inverted.
            try { lights.HeadlightsOn = (i % 2 == 0) != was; }
            catch (System.Exception e) { Core.Log.Error("[Horn] flashing the lights failed: " + e.Message); yield break; }
            yield return new WaitForSeconds(FlashStep);
        }
        if (car == null || lights == null) yield break;
        // Restores the starting state in case the last toggle did not already leave it there.
        lights.HeadlightsOn = was;
    }

    private static AudioSource SourceOn(LandVehicle car)
        => Clips.On(car, "YeslaHorn", new Vector3(0f, 0.6f, 1.8f), 6f, 120f);

    // Built-in horn sound when no clip is loaded: two tones (415 Hz and 494 Hz),
    // each the odd harmonics up to 7 at 1/n, 0.55 s with a 0.02 s attack and a
    // 0.06 s release.
    private static AudioClip Clip()
    {
        if (_clip != null) return _clip;
        // 0.55 s at 44100 Hz is 24255 samples.
        int lenSamples = Mathf.RoundToInt(0.55f * Rate);
        var data = new float[lenSamples];
        float tau = 2f * Mathf.PI;
        for (int i = 0; i < lenSamples; i++)
        {
            float t = i / (float)Rate;
            // The envelope rises over the first 0.02 s and falls over the last 0.06 s. At t = 0.01
            // and at t = 0.52 it is 0.5.
            float env = Mathf.Clamp01(t / 0.02f) * Mathf.Clamp01((0.55f - t) / 0.06f);
            float wave = 0f;
            foreach (float f0 in new[] { 415f, 494f })
                for (int n = 1; n <= 7; n += 2) wave += Mathf.Sin(tau * f0 * n * t) / n;
            // Per tone, 1 + 1/3 + 1/5 + 1/7 is about 1.68, so both tones peak near 3.35. Scaling
            // by 0.22 keeps the peak near 0.74, inside the ±1 sample range.
            data[i] = 0.22f * env * wave;
        }
        _clip = AudioClip.Create("YeslaHorn", lenSamples, 1, Rate, false);
        _clip.SetData(data, 0);
        _clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _clip;
    }
}
