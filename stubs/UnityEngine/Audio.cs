// Stand-in for Unity's audio: an AudioClip keeps the samples it is given, and an AudioSource plays
// nothing but records each sound it starts in a log that the host and the tests read.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private float[] _samples;

        public int samples => _samples.Length / channels;
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? samples / (float)frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("AudioClip.Create: length, channels and frequency must be positive.");
            return new AudioClip { name = name, channels = channels, frequency = frequency, _samples = new float[lengthSamples * channels] };
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data == null || offsetSamples < 0 || offsetSamples * channels + data.Length > _samples.Length) return false;
            Array.Copy(data, 0, _samples, offsetSamples * channels, data.Length);
            return true;
        }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    /// <summary>One sound started: its clip, volume, spatial blend (0 is 2D) and world position.</summary>
    public readonly record struct PlayedSound(string Clip, float Volume, float SpatialBlend, Vector3 Position, bool Looping);

    public sealed class AudioSource : Behaviour
    {
        /// <summary>Every sound started by any source, in order.</summary>
        public static readonly List<PlayedSound> PlayLog = new List<PlayedSound>();

        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public int priority { get; set; } = 128;
        /// <summary>A looping clip plays until stopped; a single one until its length has passed.</summary>
        public bool isPlaying => _playing && (loop || Time.unscaledTime < _endsAt);

        private bool _playing;
        private float _endsAt;

        public void Play()
        {
            if (clip == null) return;
            _playing = true;
            _endsAt = Time.unscaledTime + clip.length;
            PlayLog.Add(new PlayedSound(clip.name, volume, spatialBlend, transform.position, loop));
        }

        public void Stop() => _playing = false;

        /// <summary>Layers the clip over whatever plays; it does not change isPlaying, as in Unity.</summary>
        public void PlayOneShot(AudioClip oneShot, float volumeScale)
        {
            if (oneShot == null) return;
            PlayLog.Add(new PlayedSound(oneShot.name, volume * volumeScale, spatialBlend, transform.position, false));
        }
    }
}
