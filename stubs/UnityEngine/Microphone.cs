// Stand-in for UnityEngine.Microphone (Unity engine): a device. Where the setting STANDIN_MICROPHONE_WAV
// (StandIn.Engine.MicrophoneWav) names a WAV file (PCM 8/16/24/32-bit or float 32-bit), there is one microphone that
// records at that file's rate and channels: each Start delivers the file from its first sample into the looping clip in
// game time as frames pass, then silence. With no such file there is no microphone.
using System;
using System.IO;
using System.Text;

namespace StandIn
{
    public static partial class Engine
    {
        /// <summary>The WAV file the stand-in microphone hears (environment variable STANDIN_MICROPHONE_WAV).</summary>
        public static string MicrophoneWav { get; set; } = Environment.GetEnvironmentVariable("STANDIN_MICROPHONE_WAV");
    }
}

namespace UnityEngine
{
    public static class Microphone
    {
        private static string wavPath;
        private static float[] wavSamples;
        private static int wavChannels;
        private static int wavRate;

        private static AudioClip clip;
        private static bool looping;
        private static double startedAt;
        private static long framesWritten;

        /// <summary>The one microphone when the setting names a readable WAV file; else none.</summary>
        public static string[] devices => LoadWav() ? new[] { DeviceName } : Array.Empty<string>();

        private static string DeviceName => "Stand-in Microphone (" + Path.GetFileName(wavPath) + ")";

        /// <summary>The device records at the WAV file's rate only; 0 and 0 for an unknown device.</summary>
        public static void GetDeviceCaps(string deviceName, out int minFreq, out int maxFreq)
        {
            minFreq = maxFreq = IsDevice(deviceName) ? wavRate : 0;
        }

        /// <summary>Starts recording into a new clip of lengthSec seconds at the device's rate (the frequency asked
        /// for is not the device's to change); null when there is no such device.</summary>
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            if (!IsDevice(deviceName) || lengthSec <= 0) return null;
            clip = AudioClip.Create("Microphone", lengthSec * wavRate, wavChannels, wavRate, false);
            looping = loop;
            startedAt = Time.realtimeSinceStartupAsDouble;
            framesWritten = 0;
            return clip;
        }

        public static void End(string deviceName)
        {
            if (IsDevice(deviceName)) clip = null;
        }

        public static bool IsRecording(string deviceName)
        {
            if (clip == null || !IsDevice(deviceName)) return false;
            Deliver();
            return looping || framesWritten < clip.samples;
        }

        /// <summary>The sample frame the recording has reached in its clip (0 when not recording).</summary>
        public static int GetPosition(string deviceName)
        {
            if (!IsRecording(deviceName)) return 0;
            return (int)(framesWritten % clip.samples);
        }

        private static bool IsDevice(string deviceName) =>
            LoadWav() && (string.IsNullOrEmpty(deviceName) || deviceName == DeviceName);

        // Writes the frames that game time has reached since Start into the clip's ring: the WAV's, then silence.
        private static void Deliver()
        {
            var target = (long)((Time.realtimeSinceStartupAsDouble - startedAt) * clip.frequency);
            if (!looping) target = Math.Min(target, clip.samples);
            framesWritten = Math.Max(framesWritten, target - clip.samples);
            while (framesWritten < target)
            {
                var at = (int)(framesWritten % clip.samples);
                var frames = (int)Math.Min(target - framesWritten, clip.samples - at);
                var data = new float[frames * wavChannels];
                var from = framesWritten * wavChannels;
                if (from < wavSamples.Length) Array.Copy(wavSamples, from, data, 0, Math.Min(data.Length, wavSamples.Length - from));
                clip.SetData(data, at);
                framesWritten += frames;
            }
        }

        private static bool LoadWav()
        {
            var path = StandIn.Engine.MicrophoneWav;
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            if (path != wavPath)
            {
                wavPath = path;
                wavSamples = Decode(File.ReadAllBytes(path), out wavChannels, out wavRate);
            }
            return wavSamples != null;
        }

        private static float[] Decode(byte[] b, out int channels, out int rate)
        {
            channels = rate = 0;
            int format = 0, bits = 0;
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE") return null;
            for (var p = 12; p + 8 <= b.Length;)
            {
                var id = Encoding.ASCII.GetString(b, p, 4);
                var size = BitConverter.ToInt32(b, p + 4);
                var body = p + 8;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToUInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToUInt16(b, body + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    var valid = channels > 0 && rate > 0 && (format == 1 && bits is 8 or 16 or 24 or 32 || format == 3 && bits == 32);
                    if (!valid) return null;
                    // A WAV written as a stream may leave the data size unset: then the data runs to the end of the file.
                    var length = size < 0 || size > b.Length - body ? b.Length - body : size;
                    var step = bits / 8;
                    var samples = new float[length / step / channels * channels];
                    for (var i = 0; i < samples.Length; i++)
                    {
                        var at = body + i * step;
                        samples[i] = format == 3 ? BitConverter.ToSingle(b, at)
                            : bits == 8 ? (b[at] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, at) / 32768f
                            : bits == 24 ? (b[at] | b[at + 1] << 8 | (sbyte)b[at + 2] << 16) / 8388608f
                            : BitConverter.ToInt32(b, at) / 2147483648f;
                    }
                    return samples;
                }
                if (size < 0) break;
                p = body + size + (size & 1);
            }
            return null;
        }
    }
}
