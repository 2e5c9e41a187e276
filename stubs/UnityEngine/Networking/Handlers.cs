// Stand-in for UnityEngine.Networking's upload and download handlers (Unity engine): the bytes a request sends, and
// what becomes of the body it receives (kept, written to a file, or decoded into a texture).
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
}
