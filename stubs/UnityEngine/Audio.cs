// Stand-in for Unity's audio (Unity engine): audio output is a device, so an AudioSource only keeps what it was asked
// to play (it "plays" for the clip's length in game time, or until stopped); an AudioClip holds its samples; the audio
// settings are a 48 kHz output that never changes.
using System;

namespace UnityEngine
{
    public enum AudioType { WAV = 20 }

    public sealed class AudioClip : Object
    {
        /// <summary>The samples, channels interleaved.</summary>
        private float[] data = Array.Empty<float>();

        /// <summary>Sample frames (one sample of every channel).</summary>
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };

        /// <summary>Writes interleaved samples from that sample frame on, wrapping round to the start.</summary>
        public bool SetData(float[] values, int offsetSamples)
        {
            if (data.Length == 0) return false;
            for (var i = 0; i < values.Length; i++) data[(offsetSamples * channels + i) % data.Length] = values[i];
            return true;
        }

        /// <summary>Reads interleaved samples from that sample frame on, wrapping round to the start.</summary>
        public bool GetData(Span<float> values, int offsetSamples)
        {
            if (data.Length == 0) return false;
            for (var i = 0; i < values.Length; i++) values[i] = data[(offsetSamples * channels + i) % data.Length];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        private float startedAt;
        private bool started;

        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;

        /// <summary>0 is 2D, 1 is 3D.</summary>
        public float spatialBlend { get; set; }

        /// <summary>The clip the last PlayOneShot played (nothing is heard).</summary>
        public AudioClip lastPlayedOneShot { get; private set; }

        /// <summary>Playing from Play until Stop, or until the clip's length has passed in game time unless it loops.</summary>
        public bool isPlaying => started && clip != null && (loop || Time.time - startedAt < clip.length);

        public void Play()
        {
            started = true;
            startedAt = Time.time;
        }

        public void Stop() => started = false;

        /// <summary>
        /// isPlaying stays false after a one-shot here, while in Unity a one-shot that is still
        /// sounding makes the source count as playing.
        /// </summary>
        public void PlayOneShot(AudioClip clip) => lastPlayedOneShot = clip;
    }

    public static class AudioSettings
    {
        public delegate void AudioConfigurationChangeHandler(bool deviceWasChanged);

        /// <summary>Raised when the output device or its settings change: they never do here.</summary>
        public static event AudioConfigurationChangeHandler OnAudioConfigurationChanged;

        public static int outputSampleRate => 48000;
    }
}
