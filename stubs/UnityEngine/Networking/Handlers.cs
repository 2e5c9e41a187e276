// Stand-in for UnityEngine.Networking's upload and download handlers (Unity engine): the bytes a request sends, and
// what becomes of the body it receives (kept, written to a file, or decoded into a texture or, from a WAV file, an
// audio clip).
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public class UploadHandler
    {
        internal byte[] data;
        internal string contentType;
    }

    public sealed class UploadHandlerRaw : UploadHandler
    {
        public UploadHandlerRaw(byte[] data) => this.data = data;
    }

    public class DownloadHandler
    {
        internal byte[] received = Array.Empty<byte>();

        /// <summary>The body as UTF-8 text.</summary>
        public string text => Encoding.UTF8.GetString(received);

        /// <summary>Takes the whole body on the download's thread; false if it cannot be processed.</summary>
        internal virtual bool Receive(byte[] body)
        {
            received = body;
            return true;
        }
    }

    public sealed class DownloadHandlerBuffer : DownloadHandler
    {
    }

    /// <summary>Writes the body to the file once all of it has come, so an aborted download leaves no partial file.</summary>
    public sealed class DownloadHandlerFile : DownloadHandler
    {
        private readonly string path;

        public DownloadHandlerFile(string path) => this.path = path;

        public bool removeFileOnAbort { get; set; }

        internal override bool Receive(byte[] body)
        {
            File.WriteAllBytes(path, body);
            return true;
        }
    }

    public sealed class DownloadHandlerTexture : DownloadHandler
    {
        private Texture2D texture;

        /// <summary>The texture decoded from a successful request's body (PNG or JPG).</summary>
        public static Texture2D GetContent(UnityWebRequest www) => ((DownloadHandlerTexture)www.downloadHandler).texture;

        internal override bool Receive(byte[] body)
        {
            base.Receive(body);
            var decoded = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!decoded.LoadImage(body)) return false;
            texture = decoded;
            return true;
        }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        private AudioClip clip;

        /// <summary>The clip decoded from a successful request's body.</summary>
        public static AudioClip GetContent(UnityWebRequest www) => ((DownloadHandlerAudioClip)www.downloadHandler).clip;

        /// <summary>Decodes a RIFF WAVE body: integer PCM of 8, 16, 24 or 32 bits, or 32-bit float.</summary>
        internal override bool Receive(byte[] body)
        {
            base.Receive(body);
            if (body.Length < 12 || Encoding.ASCII.GetString(body, 0, 4) != "RIFF" || Encoding.ASCII.GetString(body, 8, 4) != "WAVE") return false;
            int format = 0, channels = 0, rate = 0, bits = 0;
            for (var at = 12; at + 8 <= body.Length;)
            {
                var id = Encoding.ASCII.GetString(body, at, 4);
                var size = (int)Math.Min(BitConverter.ToUInt32(body, at + 4), (uint)(body.Length - at - 8));
                var start = at + 8;
                if (id == "fmt " && size >= 16)
                {
                    format = BitConverter.ToUInt16(body, start);
                    channels = BitConverter.ToUInt16(body, start + 2);
                    rate = BitConverter.ToInt32(body, start + 4);
                    bits = BitConverter.ToUInt16(body, start + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(body, start + 24);
                }
                else if (id == "data" && channels > 0 && (format == 1 && bits is 8 or 16 or 24 or 32 || format == 3 && bits == 32))
                {
                    var width = bits / 8;
                    var values = new float[size / width / channels * channels];
                    for (var i = 0; i < values.Length; i++)
                    {
                        var p = start + i * width;
                        if (format == 3) values[i] = BitConverter.ToSingle(body, p);
                        else if (width == 1) values[i] = (body[p] - 128) / 128f;
                        else
                        {
                            // Little-endian signed samples, moved to the top of an int.
                            var value = 0;
                            for (var b = 0; b < width; b++) value |= body[p + b] << (32 - 8 * width + 8 * b);
                            values[i] = value / 2147483648f;
                        }
                    }
                    clip = AudioClip.Create("", values.Length / channels, channels, rate, false);
                    clip.SetData(values, 0);
                    return true;
                }
                at = start + size + (size & 1);
            }
            return false;
        }
    }
}
