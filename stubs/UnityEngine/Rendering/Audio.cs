// Engine stand-in (stubs/): plain headless replacement for the engine's audio (nothing is played, so clips keep no samples); not the engine's code.
using System;

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic }

    public sealed class AudioClip : Object
    {
        /// <summary>
        /// Keeps only the name; Unity also builds the clip from length, channels, frequency and
        /// stream.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) => new AudioClip { name = name };

        /// <summary>
        /// Stores nothing; it reports success for any non-null array and any offset of zero or
        /// more.
        /// </summary>
        public bool SetData(float[] data, int offsetSamples) => data != null && offsetSamples >= 0;
    }

    public sealed class AudioSource : Behaviour
    {
        AudioClip _clip;
        bool _loop;
        float _volume = 1f, _pitch = 1f, _spatialBlend, _maxDistance = 500f;
        AudioRolloffMode _rolloffMode;

        public AudioClip clip { get => _clip; set => _clip = value; }
        public bool loop { get => _loop; set => _loop = value; }
        public float volume { get => _volume; set => _volume = Math.Max(0f, Math.Min(1f, value)); }
        public float pitch { get => _pitch; set => _pitch = value; }
        public float spatialBlend { get => _spatialBlend; set => _spatialBlend = Math.Max(0f, Math.Min(1f, value)); }
        public float maxDistance { get => _maxDistance; set => _maxDistance = value; }
        public AudioRolloffMode rolloffMode { get => _rolloffMode; set => _rolloffMode = value; }

        // Nothing is played headless.
        public void Play() { }
        public void PlayOneShot(AudioClip clip, float volumeScale = 1f) { }
    }

    public sealed class AudioListener : Behaviour
    {
        public static bool pause { get; set; }
        public static float volume { get; set; } = 1f;
    }
}
