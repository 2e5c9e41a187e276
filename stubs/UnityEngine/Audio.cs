// Stand-in for Unity's audio (Unity engine): audio output is a device, so an AudioSource only keeps what it was asked
// to play; an AudioClip holds its samples.
namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency };
    }

    public class AudioSource : Behaviour
    {
        /// <summary>The clip the last PlayOneShot played (nothing is heard).</summary>
        public AudioClip lastPlayedOneShot { get; private set; }

        public void PlayOneShot(AudioClip clip) => lastPlayedOneShot = clip;
    }
}
