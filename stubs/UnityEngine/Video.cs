// Stand-in for Unity's video playback (UnityEngine.Video, Unity engine): the VideoPlayer prepares a clip or a URL (a
// local file, or an http(s) file fetched whole), plays, pauses, seeks and stops on the frame loop and fires its events.
// Video decoding is plain: the length and picture size come from the MP4 header (moov: mvhd and the video track's tkhd),
// a file without them fails as one that cannot be played, and the frames are blank (the target texture is left as it
// is; an API-only player's texture is a blank picture). No sound is heard.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using StandIn;

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip = 0, Url = 1 }

    public enum VideoRenderMode { CameraFarPlane = 0, CameraNearPlane = 1, RenderTexture = 2, MaterialOverride = 3, APIOnly = 4 }

    public enum VideoAudioOutputMode { None = 0, AudioSource = 1, Direct = 2, APIOnly = 3 }

    /// <summary>A video asset as a scene gives it: its length and picture size.</summary>
    public class VideoClip : Object
    {
        public double length { get; set; }
        public uint width { get; set; }
        public uint height { get; set; }
    }

    // A MonoBehaviour here (a Behaviour in the engine) so that the frame loop moves it.
    public class VideoPlayer : MonoBehaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);
        public delegate void FrameReadyEventHandler(VideoPlayer source, long frameIdx);

        /// <summary>The frame rate frames are counted at (the header's sample tables are not read).</summary>
        private const float FrameRate = 30f;

        private enum State { Idle, Opening, Fetching, Prepared }

        private State state;
        private bool seekPending;
        private Texture2D picture;

        public event EventHandler prepareCompleted;
        public event ErrorEventHandler errorReceived;
        public event FrameReadyEventHandler frameReady;
        public event EventHandler loopPointReached;
        public event EventHandler seekCompleted;

        public VideoSource source { get; set; }
        public VideoClip clip { get; set; }
        public string url { get; set; } = string.Empty;
        public VideoRenderMode renderMode { get; set; }
        public RenderTexture targetTexture { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; } = VideoAudioOutputMode.Direct;
        public ushort controlledAudioTrackCount { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public bool sendFrameReadyEvents { get; set; }
        public bool isLooping { get; set; }
        public bool isPrepared => state == State.Prepared;
        public bool isPlaying { get; private set; }

        /// <summary>Seconds, known once prepared (0 before).</summary>
        public double length { get; private set; }
        public uint width { get; private set; }
        public uint height { get; private set; }

        /// <summary>The playback position in seconds; setting it seeks (seekCompleted follows in a later frame).</summary>
        public double time
        {
            get => playTime;
            set
            {
                playTime = Math.Max(0d, length > 0d ? Math.Min(value, length) : value);
                seekPending = true;
            }
        }
        private double playTime;

        public long frame
        {
            get => (long)(playTime * FrameRate);
            set => time = value / (double)FrameRate;
        }

        /// <summary>What the frames are drawn into: the target texture, or for an API-only player a blank picture.</summary>
        public Texture texture => renderMode == VideoRenderMode.RenderTexture ? targetTexture : isPrepared ? picture : null;

        /// <summary>Opens the source in the next frame; prepareCompleted or errorReceived follows.</summary>
        public void Prepare()
        {
            if (state == State.Idle) state = State.Opening;
            else if (state == State.Prepared) Engine.Post(() => prepareCompleted?.Invoke(this));
        }

        /// <summary>Plays from the current time, preparing first when needed.</summary>
        public void Play()
        {
            if (state == State.Idle) state = State.Opening;
            isPlaying = true;
        }

        public void Pause() => isPlaying = false;

        /// <summary>Stops, rewinds and lets the source go: it must be prepared again.</summary>
        public void Stop()
        {
            isPlaying = false;
            seekPending = false;
            playTime = 0d;
            state = State.Idle;
        }

        public void EnableAudioTrack(ushort trackIndex, bool enabled) { }
        public void SetDirectAudioMute(ushort trackIndex, bool mute) { }
        public void SetDirectAudioVolume(ushort trackIndex, float volume) { }

        private void Start()
        {
            if (playOnAwake) Play();
        }

        private void Update()
        {
            if (state == State.Opening) Open();
            if (!isPlaying || state != State.Prepared) return;
            if (seekPending)
            {
                seekPending = false;
                seekCompleted?.Invoke(this);
            }
            if (sendFrameReadyEvents) frameReady?.Invoke(this, frame);
            playTime += Time.deltaTime;
            if (length <= 0d || playTime < length) return;
            loopPointReached?.Invoke(this);
            if (isLooping) playTime %= length;
            else
            {
                playTime = length;
                isPlaying = false;
            }
        }

        private void Open()
        {
            if (source == VideoSource.VideoClip)
            {
                if (clip == null) Fail("No video clip was set.");
                else Opened(clip.length, clip.width, clip.height);
                return;
            }
            var location = url ?? string.Empty;
            if (location.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || location.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                state = State.Fetching;
                Task.Run(async () =>
                {
                    try
                    {
                        using var client = new HttpClient();
                        var bytes = await client.GetByteArrayAsync(location);
                        Engine.Post(() => Read(bytes, location));
                    }
                    catch (Exception e)
                    {
                        Engine.Post(() => Fail($"Cannot read url {location}: {e.Message}"));
                    }
                });
                return;
            }
            var path = location.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
                ? Uri.TryCreate(location, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : location.Substring(7)
                : location;
            if (!File.Exists(path)) Fail("Cannot read file " + location);
            else Read(File.ReadAllBytes(path), location);
        }

        private void Read(byte[] data, string location)
        {
            if (state != State.Opening && state != State.Fetching) return;
            if (ReadHeader(data, out var seconds, out var w, out var h)) Opened(seconds, w, h);
            else Fail("Cannot play " + location + ": no MP4 video track was found.");
        }

        private void Opened(double seconds, uint w, uint h)
        {
            length = seconds;
            width = w;
            height = h;
            picture = new Texture2D((int)Math.Max(1u, w), (int)Math.Max(1u, h), TextureFormat.RGBA32, false);
            state = State.Prepared;
            prepareCompleted?.Invoke(this);
        }

        private void Fail(string message)
        {
            state = State.Idle;
            isPlaying = false;
            errorReceived?.Invoke(this, message);
        }

        /// <summary>The movie's duration (mvhd) and the size of the first track that has one (tkhd).</summary>
        private static bool ReadHeader(byte[] data, out double seconds, out uint w, out uint h)
        {
            seconds = 0d;
            w = h = 0;
            var moov = Find(data, 0, data.Length, "moov");
            var mvhd = moov.start < 0 ? moov : Find(data, moov.start, moov.end, "mvhd");
            if (mvhd.start < 0) return false;
            var v1 = data[mvhd.start] == 1;
            var scale = U32(data, mvhd.start + (v1 ? 20 : 12));
            var duration = v1 ? U32(data, mvhd.start + 24) * 4294967296d + U32(data, mvhd.start + 28) : U32(data, mvhd.start + 16);
            seconds = scale > 0 ? duration / scale : 0d;
            for (var trak = Find(data, moov.start, moov.end, "trak"); trak.start >= 0 && w == 0; trak = Find(data, trak.end, moov.end, "trak"))
            {
                var tkhd = Find(data, trak.start, trak.end, "tkhd");
                if (tkhd.start < 0) continue;
                var at = tkhd.start + (data[tkhd.start] == 1 ? 88 : 76);
                w = U32(data, at) >> 16;
                h = U32(data, at + 4) >> 16;
            }
            return w > 0 && h > 0;
        }

        /// <summary>The contents of the first box of that type between the offsets, or (-1, -1).</summary>
        private static (int start, int end) Find(byte[] data, int from, int to, string type)
        {
            for (var at = from; at + 8 <= to;)
            {
                long size = U32(data, at);
                var header = 8;
                if (size == 1 && at + 16 <= to)
                {
                    size = (long)U32(data, at + 8) << 32 | U32(data, at + 12);
                    header = 16;
                }
                else if (size == 0) size = to - at;
                if (size < header || at + size > to) break;
                if (Encoding.ASCII.GetString(data, at + 4, 4) == type) return (at + header, at + (int)size);
                at += (int)size;
            }
            return (-1, -1);
        }

        private static uint U32(byte[] data, int at) =>
            at + 4 <= data.Length ? (uint)(data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3]) : 0u;
    }
}
