/*
 * Plays the mod's bundled sounds on cars and in the cabin. Get turns an embedded raw PCM resource
 * into a Unity AudioClip once and caches it, or records that loading failed. PlayAt and PlayCabin
 * fetch a clip, choose a source (a 3D child source on the car from On, or one shared 2D source)
 * and play the clip one-shot. Each play is scaled by the game's sound-effect volume from Volume,
 * and sources are routed through the game's main mixer group from Group, so the player's audio
 * settings apply. Both lookups into the game's audio manager allow it to be absent, falling back
 * to full volume or to no mixer group.
 */
using UnityEngine;
using Il2CppScheduleOne.Vehicles;

namespace Yesla.Vehicle;

internal static class Clips
{
    /// <summary>
    /// Returns the game's sound-effect volume clamped to 0..1, or 1 when the audio manager is
    /// absent or throws. _noManager limits the warning to once per stretch without a manager, and
    /// it is cleared as soon as the manager is found again.
    /// </summary>
    internal static float Volume()
    {
        try
        {
            if (Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Audio.AudioManager>.InstanceExists)
            {
                _noManager = false;
                return UnityEngine.Mathf.Clamp01(Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Audio.AudioManager>.Instance
                    .GetVolume(Il2CppScheduleOne.Core.Audio.EAudioType.SoundEffect, true));
            }
        }
        catch (System.Exception e)
        {
            if (!_noManager) Core.Log.Warning("[Sound] could not read the game's volume: " + e.Message);
            _noManager = true;
            return 1f;
        }
        if (!_noManager) Core.Log.Warning("[Sound] no audio manager - Yesla sounds play at full volume.");
        _noManager = true;
        return 1f;
    }

    /// <summary>
    /// Sample rate the .pcm files are read at. It sets both the clip's rate and the logged
    /// duration, e.g. 88200 bytes give 44100 frames, which is 1.00 s.
    /// </summary>
    private const int Rate = 44100;
    private const string Prefix = "Yesla.Assets.sounds.";
    /// <summary>
    /// Loaded caches built clips by name. Missing holds the names that failed, so they are neither
    /// retried nor logged again.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, UnityEngine.AudioClip> Loaded = new();
    private static readonly System.Collections.Generic.HashSet<string> Missing = new();

    // the cached clip, else load the bundled ".pcm" file: raw 44.1 kHz mono 16-bit
    internal static UnityEngine.AudioClip Get(string name)
    {
        UnityEngine.AudioClip clip;
        // A cached clip that Unity has destroyed compares equal to null, so it is rebuilt rather
        // than returned.
        if (Loaded.TryGetValue(name, out clip) && clip != null) return clip;
        if (Missing.Contains(name)) return null;
        try
        {
            byte[] bytes;
            using (var s = typeof(Clips).Assembly.GetManifestResourceStream(Prefix + name + ".pcm"))
            {
                if (s == null)
                {
                    Missing.Add(name);
                    Core.Log.Error("[Sound] '" + name + "' is not in the mod.");
                    return null;
                }
                // Stream.Read may return fewer bytes than asked, so the loop runs until the buffer
                // is full or the stream ends. Any bytes left unread stay zero, which decodes as
                // silence.
                bytes = new byte[s.Length];
                int n = 0;
                while (n < bytes.Length)
                {
                    int r = s.Read(bytes, n, bytes.Length - n);
                    if (r <= 0) break;
                    n += r;
                }
            }
            // Two bytes per mono frame. An odd trailing byte is dropped, e.g. 1001 bytes give 500
            // frames.
            int frames = bytes.Length / 2;
            var data = new float[frames];
            for (int i = 0; i < frames; i++)
            {
                // Little-endian signed 16-bit: bytes 0x00,0x80 make -32768, which maps to -1.0,
                // and 0xFF,0x7F make 32767, just under 1.0.
                short v = (short)(bytes[2 * i] | (bytes[2 * i + 1] << 8));
                data[i] = v / 32768f;
            }
            // Created as a non-streamed mono clip holding exactly the decoded frames, then filled
            // with a single SetData call.
            clip = UnityEngine.AudioClip.Create("Yesla_" + name, frames, 1, Rate, false);
            clip.SetData(data, 0);
            clip.hideFlags = UnityEngine.HideFlags.DontUnloadUnusedAsset; // kept when unused assets are unloaded
            Loaded[name] = clip;
            Core.Log.Msg("[Sound] loaded '" + name + "', " + (frames / (float)Rate).ToString("F2") + " s.");
            return clip;
        }
        catch (System.Exception e)
        {
            // Any decode or create failure marks the name as missing, so later calls return null
            // at once.
            Missing.Add(name);
            Core.Log.Error("[Sound] could not read '" + name + "': " + e);
            return null;
        }
    }

    // The source a car uses for a sound: one source per name, reused on later calls.
    internal static UnityEngine.AudioSource On(LandVehicle car, string name, UnityEngine.Vector3 local,
        float minDistance, float maxDistance)
    {
        // Transform.Find looks up a direct child by name, so the source name must be unique among
        // the car's children. A child that exists without an AudioSource is reused and given one.
        var existing = car.transform.Find(name);
        if (existing != null)
        {
            var found = existing.GetComponent<UnityEngine.AudioSource>();
            if (found != null) return found;
        }
        var go = existing != null ? existing.gameObject : new UnityEngine.GameObject(name);
        go.transform.SetParent(car.transform, false);
        go.transform.localPosition = local;
        var s = go.AddComponent<UnityEngine.AudioSource>();
        // Fully 3D, fading linearly from full level at minDistance to silence at maxDistance, with
        // no pitch shift from motion.
        s.spatialBlend = 1f;
        s.minDistance = minDistance;
        s.maxDistance = maxDistance;
        s.rolloffMode = UnityEngine.AudioRolloffMode.Linear;
        s.playOnAwake = false;
        s.dopplerLevel = 0f;
        // Group can return null while the game mixer is not available. Such a source then stays
        // outside the mixer.
        s.outputAudioMixerGroup = Group();
        return s;
    }

    // the car's voice: a source by the nose, through the game's mixer group and its volume.
    internal static bool PlayAt(LandVehicle car, string clipName, string sourceName, float volume)
    {
        // Returns false when the car is gone, the clip cannot be loaded or playing throws. True
        // only means that PlayOneShot was called.
        if (car == null) { Core.Log.Warning("[Sound] '" + clipName + "' for a car that is gone."); return false; }
        var clip = Get(clipName);
        if (clip == null) return false;
        try
        {
            // About 0.6 m up and 1.8 m forward of the car's origin, full level within 6 m and
            // silent at 120 m.
            var src = On(car, sourceName, new UnityEngine.Vector3(0f, 0.6f, 1.8f), 6f, 120f);
            // The caller's volume is multiplied by the game volume, which is read again on each
            // play, e.g. 0.8 with a 0.5 setting gives 0.4.
            src.PlayOneShot(clip, volume * Volume());
            return true;
        }
        catch (System.Exception e)
        {
            Core.Log.Error("[Sound] could not play '" + clipName + "': " + e.Message);
            return false;
        }
    }

    // cabin sounds are 2D, and through the same mixer group, so the player's game settings still control them.
    private static UnityEngine.AudioSource _cabin;

    /// <summary>
    /// Plays a clip without position through one shared source. The source is created on first use
    /// and kept across scene loads by DontDestroyOnLoad.
    /// </summary>
    internal static bool PlayCabin(string clipName, float volume)
    {
        var clip = Get(clipName);
        if (clip == null) return false;
        try
        {
            if (_cabin == null)
            {
                var go = new UnityEngine.GameObject("YeslaCabinSound");
                UnityEngine.Object.DontDestroyOnLoad(go);
                _cabin = go.AddComponent<UnityEngine.AudioSource>();
                _cabin.spatialBlend = 0f;
                _cabin.playOnAwake = false;
            }
            // The mixer group is checked on every play, because the first call may have come
            // before the game mixer existed.
            if (_cabin.outputAudioMixerGroup == null) _cabin.outputAudioMixerGroup = Group();
            _cabin.PlayOneShot(clip, volume * Volume());
            return true;
        }
        catch (System.Exception e)
        {
            Core.Log.Error("[Sound] could not play '" + clipName + "' in the cabin: " + e.Message);
            return false;
        }
    }

    // the game's mixer group.
    private static UnityEngine.Audio.AudioMixerGroup _group;
    private static bool _noManager;

    /// <summary>
    /// Only a group that was found is cached. While none is found, each call tries again and logs a
    /// warning.
    /// </summary>
    private static UnityEngine.Audio.AudioMixerGroup Group()
    {
        if (_group != null) return _group;
        try
        {
            if (Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Audio.AudioManager>.InstanceExists)
                _group = Il2CppScheduleOne.DevUtilities.Singleton<Il2CppScheduleOne.Audio.AudioManager>.Instance.MainGameMixer;
            if (_group == null) Core.Log.Warning("[Sound] no game mixer group yet - this sound skips the mixer.");
        }
        catch (System.Exception e)
        {
            Core.Log.Warning("[Sound] could not read the game mixer group: " + e.Message);
        }
        return _group;
    }
}
