// Stand-in for UnityEngine.WWWForm (Unity engine): a form of text fields, sent URL-encoded as the engine sends a form
// that holds no files; with a file (AddBinaryData) the whole form is sent as multipart/form-data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine.Networking;

namespace UnityEngine
{
    public class WWWForm
    {
        private readonly List<(string name, byte[] value, string fileName, string mimeType)> fields = new List<(string, byte[], string, string)>();
        private readonly string boundary = "standin-" + Guid.NewGuid().ToString("N");

        public void AddField(string fieldName, string value) => fields.Add((fieldName, Encoding.UTF8.GetBytes(value ?? string.Empty), null, null));

        public void AddBinaryData(string fieldName, byte[] contents, string fileName, string mimeType) =>
            fields.Add((fieldName, contents, fileName ?? fieldName + ".dat", mimeType ?? "application/octet-stream"));

        private bool multipart => fields.Any(f => f.fileName != null);

        internal string contentType => multipart ? "multipart/form-data; boundary=" + boundary : "application/x-www-form-urlencoded";

        /// <summary>
        /// Internal in this stub, while Unity's WWWForm exposes data as a public property, with a
        /// public headers dictionary that carries the form's content type.
        /// </summary>
        internal byte[] data
        {
            get
            {
                if (!multipart)
                {
                    return Encoding.UTF8.GetBytes(string.Join("&", fields.Select(f =>
                        UnityWebRequest.EscapeURL(f.name) + "=" + UnityWebRequest.EscapeURL(Encoding.UTF8.GetString(f.value)))));
                }
                var body = new MemoryStream();
                void Write(string text) => body.Write(Encoding.UTF8.GetBytes(text));
                foreach (var (name, value, fileName, mimeType) in fields)
                {
                    Write($"--{boundary}\r\nContent-Disposition: form-data; name=\"{name}\"");
                    Write(fileName != null ? $"; filename=\"{fileName}\"\r\nContent-Type: {mimeType}\r\n\r\n" : "\r\nContent-Type: text/plain; charset=\"utf-8\"\r\n\r\n");
                    body.Write(value);
                    Write("\r\n");
                }
                Write($"--{boundary}--\r\n");
                return body.ToArray();
            }
        }
    }
}
