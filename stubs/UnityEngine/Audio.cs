// Stand-in for the Unity engine's audio and curves: clips hold their samples, a source records
// what it played (the host's "heard" lists it) and plays nothing; curves evaluate between keys.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        private float[] _data = Array.Empty<float>();

        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

    }

    public class AudioSource : Behaviour
    {
        /// <summary>What was played since the host last asked: clip, position, volume.</summary>
        internal static readonly List<string> Heard = new();

        private float _playedAt = float.NegativeInfinity;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public bool isPlaying => clip != null && (loop ? _playedAt > float.NegativeInfinity : Time.time - _playedAt < clip.length / Mathf.Max(pitch, 0.01f));

        public void Play()
        {
            _playedAt = Time.time;
            Record(clip, volume);
        }

        public void Stop() => _playedAt = float.NegativeInfinity;

        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) => Record(clip, volume * volumeScale);

        private void Record(AudioClip played, float gain) =>
            Heard.Add($"{played?.name ?? "(no clip)"} at {transform.position.ToString("F1")} volume {gain:F2}{(loop ? " (loop)" : "")}");
    }

    public struct Keyframe
    {
        public Keyframe(float time, float value)
        {
            this.time = time;
            this.value = value;
        }

        public float time { get; set; }
        public float value { get; set; }
    }

    public class AnimationCurve
    {
        private readonly List<Keyframe> _keys = new();

        public AnimationCurve() { }
        public AnimationCurve(params Keyframe[] keys) => _keys.AddRange(keys.OrderBy(k => k.time));

        public Keyframe[] keys => _keys.ToArray();
        public int length => _keys.Count;

        /// <summary>
        /// A key at a time that already has one is still inserted here, after the existing keys
        /// with that time, and its index is returned (keys at 0 and 1, then AddKey(1, v): FindIndex
        /// finds no later key, so index is 2), whereas Unity returns -1 and adds nothing.
        /// </summary>
        public int AddKey(float time, float value)
        {
            var key = new Keyframe(time, value);
            var index = _keys.FindIndex(k => k.time > time);
            if (index < 0) index = _keys.Count;
            _keys.Insert(index, key);
            return index;
        }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            var curve = new AnimationCurve(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd)) { _smooth = true };
            return curve;
        }

        private bool _smooth;

        public float Evaluate(float time)
        {
            if (_keys.Count == 0) return 0f;
            if (time <= _keys[0].time) return _keys[0].value;
            if (time >= _keys[^1].time) return _keys[^1].value;
            var i = _keys.FindIndex(k => k.time >= time);
            var a = _keys[i - 1];
            var b = _keys[i];
            var t = (time - a.time) / (b.time - a.time);
            // Between keys this curve runs in a straight line, and only EaseInOut curves use
            // SmoothStep; Unity interpolates with Hermite tangents, and keys made with
            // Keyframe(time, value) have zero tangents there, so Unity's curve flattens at every
            // key.
            return _smooth ? Mathf.SmoothStep(a.value, b.value, t) : Mathf.Lerp(a.value, b.value, t);
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }

    public class AudioMixer : Object { }
}
