using System;
using System.Collections.Generic;
using System.IO;
using Il2CppInterop.Runtime.Runtime;
using Il2CppScheduleOne.Audio;
using Il2CppScheduleOne.Core.Audio;
using Il2CppScheduleOne.DevUtilities;
using Il2CppScheduleOne.Vehicles;
using UnityEngine;
using UnityEngine.Audio;

namespace Yesla.Vehicle
{
    /// <summary>
    /// Yesla's own sounds, played through the same mixer the game uses.
    ///
    /// The clips are 16-bit mono PCM embedded in the mod under Yesla.Assets.sounds. Every play states
    /// its gain, which is scaled by the game's sound-effects volume.
    /// </summary>
    internal static class Clips
    {
        /// <summary>
        /// The clips carry no header, so their rate is fixed here. Playing them at another rate
        /// would change their pitch and length.
        /// </summary>
        private const int Rate = 44100;
        private const string Prefix = "Yesla.Assets.sounds.";

        private static AudioMixerGroup _group;
        private static readonly Dictionary<string, AudioClip> Loaded = new Dictionary<string, AudioClip>();
        private static readonly HashSet<string> Missing = new HashSet<string>();

        /// <summary>The game's own volume for sound effects, 0-1; full volume when it cannot be read.</summary>
        internal static float Volume()
        {
            try
            {
                if (Singleton<AudioManager>.InstanceExists)
                {
                    // Cleared on success, so a later loss of the manager warns again once.
                    _noManager = false;
                    // The result is clamped to 0-1 because it is used directly as a gain factor.
                    return Mathf.Clamp01(Singleton<AudioManager>.Instance.GetVolume(EAudioType.FX, true));
                }
            }
            catch (Exception e)
            {
                if (!_noManager) Core.Log.Warning("[Sound] could not read the game's volume: " + e.Message);
                _noManager = true;
                return 1f;
            }
            if (!_noManager) Core.Log.Warning("[Sound] no audio manager - Yesla sounds play at full volume.");
            _noManager = true;
            return 1f;
        }

        private static bool _noManager;

        /// <summary>Loads one clip from the mod as an AudioClip, cached. Null on any failure - the caller
        /// stays silent and the action still happens.</summary>
        internal static AudioClip Get(string name)
        {
            // A cached clip that Unity has destroyed compares equal to null, and it is then loaded
            // again.
            if (Loaded.TryGetValue(name, out AudioClip cached) && cached != null) return cached;
            // A name that failed once is never tried again, so a missing clip is only reported
            // once.
            if (Missing.Contains(name)) return null;
            try
            {
                byte[] raw;
                using (Stream s = typeof(Clips).Assembly.GetManifestResourceStream(Prefix + name + ".pcm"))
                {
                    if (s == null) { Missing.Add(name); Core.Log.Error("[Sound] '" + name + "' is not in the mod."); return null; }
                    raw = new byte[s.Length];
                    int r = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full or the stream ends.
                    while (r < raw.Length)
                    {
                        int n = s.Read(raw, r, raw.Length - r);
                        if (n <= 0) break;
                        r += n;
                    }
                }
                // Two bytes per sample. An odd trailing byte is dropped.
                int samples = raw.Length / 2;
                float[] pcm = new float[samples];
                // Little-endian 16-bit: the low byte comes first. The cast to short restores the
                // sign, and dividing by 32768 maps it to -1..1. For example, bytes 0x00 0x80 give
                // -32768, which becomes -1.0.
                for (int i = 0; i < samples; i++) pcm[i] = (short)(raw[2 * i] | (raw[2 * i + 1] << 8)) / 32768f;
                AudioClip clip = AudioClip.Create("Yesla_" + name, samples, 1, Rate, false);
                clip.SetData(pcm, 0);
                // Keeps Unity from unloading the clip while it is idle, since this cache holds the
                // only reference.
                clip.hideFlags = HideFlags.DontUnloadUnusedAsset;
                Loaded[name] = clip;
                Core.Log.Msg("[Sound] loaded '" + name + "', " + (samples / (float)Rate).ToString("F2") + " s.");
                return clip;
            }
            catch (Exception e)
            {
                Missing.Add(name);
                Core.Log.Error("[Sound] could not read '" + name + "': " + e);
                return null;
            }
        }

        /// <summary>The game's main mixer group, read from its AudioManager. Cached once read; null until
        /// the game's own audio manager has come up.</summary>
        private static AudioMixerGroup Group()
        {
            if (_group != null) return _group;
            try
            {
                // A null result is not cached, so each later call asks the manager again until a
                // mixer group shows up.
                if (Singleton<AudioManager>.InstanceExists) _group = Singleton<AudioManager>.Instance.MainGameMixer;
                if (_group == null) Core.Log.Warning("[Sound] no game mixer group yet - this sound skips the mixer.");
            }
            catch (Exception e)
            {
                Core.Log.Warning("[Sound] could not read the game mixer group: " + e.Message);
            }
            return _group;
        }

        /// <summary>Yesla's own audio source on the car, found by name or created the first time one is
        /// asked for: spatial, with linear rolloff, on the game's mixer group.</summary>
        internal static AudioSource On(LandVehicle car, string name, Vector3 local, float minDistance, float maxDistance)
        {
            Transform existing = car.transform.Find(name);
            if (existing != null)
            {
                AudioSource s = existing.GetComponent<AudioSource>();
                if (s != null) return s;
            }
            // A child with this name but no AudioSource is reused rather than duplicated.
            GameObject go = existing != null ? existing.gameObject : new GameObject(name);
            go.transform.SetParent(car.transform, false);
            go.transform.localPosition = local;
            AudioSource src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.minDistance = minDistance;
            src.maxDistance = maxDistance;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.playOnAwake = false;
            // Doppler is off so the sound's pitch does not shift while the car or the listener
            // moves.
            src.dopplerLevel = 0f;
            src.outputAudioMixerGroup = Group();
            return src;
        }

        /// <summary>Plays a clip at the front of the car. A missing clip or a failed play is logged and
        /// reported as false.</summary>
        internal static bool PlayAt(LandVehicle car, string clipName, string sourceName, float volume)
        {
            if (car == null) { Core.Log.Warning("[Sound] '" + clipName + "' for a car that is gone."); return false; }
            AudioClip clip = Get(clipName);
            if (clip == null) return false;
            try
            {
                // The position is about 1.8 m forward and 0.6 m up in car space. The sound is
                // heard at full level within 6 m and fades linearly to silence at 120 m.
                AudioSource src = On(car, sourceName, new Vector3(0f, 0.6f, 1.8f), 6f, 120f);
                src.PlayOneShot(clip, volume * Volume());
                return true;
            }
            catch (Exception e)
            {
                Core.Log.Error("[Sound] could not play '" + clipName + "': " + e.Message);
                return false;
            }
        }
        private static AudioSource _cabin;

        /// <summary>Plays a clip where the driver hears it: a 2D source kept across scenes, on the
        /// game's mixer group.</summary>
        internal static bool PlayCabin(string clipName, float volume)
        {
            AudioClip clip = Get(clipName);
            if (clip == null) return false;
            try
            {
                if (_cabin == null)
                {
                    GameObject go = new GameObject("YeslaCabinSound");
                    // Kept alive across scene loads. If Unity destroys it anyway, the null check
                    // above makes a new one.
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    _cabin = go.AddComponent<AudioSource>();
                    _cabin.spatialBlend = 0f;
                    _cabin.playOnAwake = false;
                }
                // The mixer group is tried again on every play until the game's audio manager has
                // provided one.
                if (_cabin.outputAudioMixerGroup == null) _cabin.outputAudioMixerGroup = Group();
                _cabin.PlayOneShot(clip, volume * Volume());
                return true;
            }
            catch (Exception e)
            {
                Core.Log.Error("[Sound] could not play '" + clipName + "' in the cabin: " + e.Message);
                return false;
            }
        }
    }
}
