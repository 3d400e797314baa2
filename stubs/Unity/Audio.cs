// Stand-in for the Unity engine's audio (UnityEngine, UnityEngine.Audio). Nothing is heard: a clip
// keeps its samples, and every source keeps a record of what it played so a run can show the sounds.
using System;
using System.Collections.Generic;

namespace UnityEngine.Audio
{
    /// <summary>
    /// Nothing is heard: playing only appends to Record, and playOnAwake starts nothing. isPlaying
    /// stays true until Stop. Unity plays the clip on awake when playOnAwake is set, and clears
    /// isPlaying once a non-looping clip ends.
    /// </summary>
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public class AnimationCurve { }

    public class AudioClip : Object
    {
        private float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => (float)samples / frequency;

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
        /// <summary>What every source played, oldest first (stand-in only).</summary>
        public static readonly List<string> Record = new();

        private readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new();
        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public bool isPlaying { get; private set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _curves.GetValueOrDefault(type);

        public void PlayOneShot(AudioClip c, float volumeScale = 1f) => Record.Add($"{c.name} {volumeScale:0.##}");

        public void Play()
        {
            isPlaying = true;
            Record.Add($"{clip?.name} {(loop ? "looping" : "")}".Trim());
        }

        public void Stop()
        {
            if (isPlaying) Record.Add($"{clip?.name} stopped");
            isPlaying = false;
        }
    }
}
