// Stand-in for UnityEngine.Networking's UnityWebRequest (Unity engine): real HTTP through HttpClient on a background
// task; as in the engine, the outcome (isDone, result, responseCode, error, the body) shows on the main thread in a
// later frame. An HTTP status of 400 or more is a ProtocolError whose body is still readable.
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using StandIn;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError,
        }

        public const string kHttpVerbPOST = "POST";
        public const string kHttpVerbPUT = "PUT";

        private static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
        private readonly string url;
        private readonly string method;
        private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly CancellationTokenSource aborted = new CancellationTokenSource();

        /// <summary>Requests in flight: while any is, the stand-in's frames keep to real time, as the engine's do
        /// while the network answers.</summary>
        internal static int InFlight;
        internal static readonly AutoResetEvent Finished = new AutoResetEvent(false);

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        /// <summary>Seconds after which the request ends as a ConnectionError, "Request timeout" (0: never).</summary>
        public int timeout { get; set; }
        public UploadHandler uploadHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        public Result result { get; private set; }
        public long responseCode { get; private set; }
        public string error { get; private set; }

        /// <summary>The body arrives whole: 0 until the request ends, then 1.</summary>
        public float downloadProgress => result == Result.InProgress ? 0f : 1f;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        /// <summary>POSTs the form: URL-encoded, or multipart when it holds a file.</summary>
        public static UnityWebRequest Post(string uri, WWWForm formData) => new UnityWebRequest(uri, "POST")
        {
            uploadHandler = new UploadHandlerRaw(formData.data) { contentType = formData.contentType },
            downloadHandler = new DownloadHandlerBuffer(),
        };

        public void SetRequestHeader(string name, string value) => headers[name] = value;

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var operation = new UnityWebRequestAsyncOperation(this);
            Interlocked.Increment(ref InFlight);
            Task.Run(async () =>
            {
                var (outcome, code, message) = await Fetch();
                Interlocked.Decrement(ref InFlight);
                Finished.Set();
                Engine.Post(() =>
                {
                    result = outcome;
                    responseCode = code;
                    error = message;
                    operation.Complete();
                });
            });
            return operation;
        }

        private async Task<(Result, long, string)> Fetch()
        {
            using var limit = CancellationTokenSource.CreateLinkedTokenSource(aborted.Token);
            if (timeout > 0) limit.CancelAfter(TimeSpan.FromSeconds(timeout));
            try
            {
                using var request = new HttpRequestMessage(new HttpMethod(method), url);
                if (uploadHandler != null)
                {
                    request.Content = new ByteArrayContent(uploadHandler.data);
                    request.Content.Headers.TryAddWithoutValidation("Content-Type",
                        headers.TryGetValue("Content-Type", out var type) ? type : uploadHandler.contentType ?? "application/octet-stream");
                }
                foreach (var header in headers)
                {
                    if (!header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) request.Headers.TryAddWithoutValidation(header.Key, header.Value);
                }
                using var response = await client.SendAsync(request, limit.Token);
                var body = await response.Content.ReadAsByteArrayAsync(limit.Token);
                var code = (long)response.StatusCode;
                var processed = downloadHandler?.Receive(body) ?? true;
                if (code >= 400) return (Result.ProtocolError, code, $"HTTP/{response.Version} {code} {response.ReasonPhrase}");
                return processed ? (Result.Success, code, null) : (Result.DataProcessingError, code, "Data Processing Error, see Download Handler error");
            }
            catch (OperationCanceledException)
            {
                return (Result.ConnectionError, 0, aborted.IsCancellationRequested ? "Request aborted" : "Request timeout");
            }
            catch (Exception)
            {
                return (Result.ConnectionError, 0, "Cannot connect to destination host");
            }
        }

        /// <summary>Stops a request in flight: it ends as a ConnectionError, "Request aborted".</summary>
        public void Abort() => aborted.Cancel();

        public void Dispose() => Abort();

        /// <summary>URL-encodes the text as the engine does: a space as '+', reserved and non-ASCII bytes as lower-case %xx.</summary>
        public static string EscapeURL(string s)
        {
            if (s == null) return null;
            var escaped = new StringBuilder();
            foreach (var b in Encoding.UTF8.GetBytes(s))
            {
                if (b == ' ') escaped.Append('+');
                else if (b < 32 || b > 126 || "@&;:<>=?\"'/\\!#%+$,{}|^[]`".IndexOf((char)b) >= 0) escaped.Append('%').Append(b.ToString("x2"));
                else escaped.Append((char)b);
            }
            return escaped.ToString();
        }

        public static string UnEscapeURL(string s) => s == null ? null : Uri.UnescapeDataString(s.Replace('+', ' '));
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal readonly UnityWebRequest webRequest;

        internal UnityWebRequestAsyncOperation(UnityWebRequest webRequest) => this.webRequest = webRequest;
    }

    public static class UnityWebRequestMultimedia
    {
        /// <summary>A GET whose body is decoded into an AudioClip (DownloadHandlerAudioClip.GetContent); WAV only.</summary>
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip() };
    }

    public static class UnityWebRequestTexture
    {
        /// <summary>A GET whose body is decoded into a Texture2D (DownloadHandlerTexture.GetContent).</summary>
        public static UnityWebRequest GetTexture(string uri, bool nonReadable) =>
            new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerTexture() };
    }
}
