// Stand-in for the app's cloud backend (the /app, /public, /streaming and /health paths under apiBaseUrl), served on
// loopback: it keeps and returns what the app sends (consents, telemetry, jobs, characters, uploads) and serves the legal
// terms version and the notices it is given. The same listener also answers the other outside servers on their own
// paths: Cognito sign-in (Backend.Cognito.cs), the Meshy API (Backend.Meshy.cs) and the voice presets' download host
// (/voice-presets/v1/); result files are served under /files.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed partial class Backend : IDisposable
    {
        /// <summary>A request as the handlers see it.</summary>
        public sealed class Request
        {
            public string Method, Path, Body;
            public int Port;
            public byte[] Raw;
            public NameValueCollection Query, Headers;
            public JObject Json;

            /// <summary>The user of an /app or /streaming request: the Cognito token's sub, else the x-origin-user-id header.</summary>
            public string UserId;

            /// <summary>"cognito" when a token this server issued names the user, else "guest".</summary>
            public string AuthMode;
        }

        /// <summary>What a handler answers: a status, a content type and the body's bytes.</summary>
        public sealed class Reply
        {
            public int Status;
            public string ContentType = "application/json; charset=utf-8";
            public byte[] Body = Array.Empty<byte>();
            public string Location;

            public static Reply Json(int status, JObject json) => new Reply { Status = status, Body = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None)) };
            public static Reply Error(int status, string code) => Json(status, new JObject { ["ok"] = false, ["errorCode"] = code, ["error"] = code, ["message"] = code });
            public static Reply Bytes(string contentType, byte[] body) => new Reply { Status = 200, ContentType = contentType, Body = body };
            public static Reply Html(string text) => Bytes("text/html; charset=utf-8", Encoding.UTF8.GetBytes($"<!doctype html><html><body><p>{WebUtility.HtmlEncode(text)}</p></body></html>"));
            public static Reply Redirect(string location) => new Reply { Status = 302, ContentType = "text/plain", Location = location };
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly object gate = new object();
        private readonly List<JObject> notices = new List<JObject>();
        private readonly List<JObject> telemetry = new List<JObject>();
        private readonly List<JObject> consents = new List<JObject>();
        private readonly Dictionary<string, (byte[] Bytes, string Type)> files = new Dictionary<string, (byte[] Bytes, string Type)>();

        public Backend(int port)
        {
            BaseUrl = $"http://127.0.0.1:{port}";
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Start();
            listener.BeginGetContext(OnContext, null);
        }

        public string BaseUrl { get; }

        /// <summary>The terms version the app must consent to (GET /public/legal-terms).</summary>
        public string TermsVersion { get; set; } = "2026-09-15";

        /// <summary>Each request line and status, as it is answered.</summary>
        public event Action<string> Logged;

        public IReadOnlyList<JObject> Telemetry { get { lock (gate) return telemetry.ToList(); } }
        public IReadOnlyList<JObject> Consents { get { lock (gate) return consents.ToList(); } }

        /// <summary>Adds notices served by GET /public/notices: {id, postedAt, url, title:{ja,en,zh-Hans}, body:{...}}.</summary>
        public void AddNotices(JArray items)
        {
            lock (gate) notices.AddRange(items.OfType<JObject>());
        }

        public void Dispose() => listener.Close();

        private void OnContext(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                listener.BeginGetContext(OnContext, null);
            }
            catch (Exception e) when (e is HttpListenerException || e is ObjectDisposedException)
            {
                return;
            }
            var request = new Request
            {
                Method = context.Request.HttpMethod,
                Port = context.Request.Url.Port,
                Path = context.Request.Url.AbsolutePath,
                Query = context.Request.QueryString,
                Headers = context.Request.Headers,
            };
            using (var body = new MemoryStream())
            {
                context.Request.InputStream.CopyTo(body);
                request.Raw = body.ToArray();
            }
            request.Body = Encoding.UTF8.GetString(request.Raw);
            Reply reply;
            if (request.Body.StartsWith("{"))
            {
                try { request.Json = JObject.Parse(request.Body); }
                catch (Newtonsoft.Json.JsonException) { request.Json = null; }
            }
            lock (gate) reply = Handle(request);
            context.Response.StatusCode = reply.Status;
            context.Response.ContentType = reply.ContentType;
            if (reply.Location != null) context.Response.RedirectLocation = reply.Location;
            context.Response.OutputStream.Write(reply.Body, 0, reply.Body.Length);
            context.Response.Close();
            Logged?.Invoke($"{request.Method} {context.Request.Url.PathAndQuery} {reply.Status}");
        }

        private Reply Handle(Request request)
        {
            if (request.Port == LlmPort || request.Port == SttPort) return HandleLocalAi(request);
            if (request.Json == null && request.Body.StartsWith("{") && !request.Path.StartsWith("/uploads/")) return Reply.Error(400, "INVALID_JSON");
            if (request.Path.StartsWith("/oauth2/") || request.Path == "/logout") return HandleCognito(request);
            if (request.Path.StartsWith("/openapi/v1/")) return HandleMeshy(request);
            if (request.Path.StartsWith("/voice-presets/")) return HandleVoicePreset(request);
            if (request.Method == "GET" && files.TryGetValue(request.Path, out var file)) return Reply.Bytes(file.Type, file.Bytes);
            if ((request.Path.StartsWith("/app/") || request.Path.StartsWith("/streaming/")) && !Authenticate(request)) return Reply.Error(401, "UNAUTHORIZED");
            var json = request.Json;
            switch (request.Method + " " + request.Path)
            {
                case "GET /public/legal-terms":
                    return Reply.Json(200, new JObject { ["ok"] = true, ["requiredVersion"] = TermsVersion, ["currentVersion"] = TermsVersion, ["nextVersion"] = "", ["nextEffectiveAtIso"] = "" });
                case "POST /public/legal-consent":
                case "POST /app/legal-consent":
                    if (json == null || (string)json["version"] != TermsVersion) return Reply.Error(400, "LEGAL_VERSION_MISMATCH");
                    if (string.IsNullOrWhiteSpace((string)json["installId"])) return Reply.Error(400, "INSTALL_ID_REQUIRED");
                    json["userId"] = request.UserId ?? request.Headers["x-origin-user-id"] ?? "";
                    json["acceptedAtIso"] = Now();
                    consents.Add(json);
                    return Reply.Json(200, new JObject { ["ok"] = true });
                case "GET /public/notices":
                    return Reply.Json(200, new JObject { ["ok"] = true, ["notices"] = new JArray(notices) });
                case "POST /app/telemetry":
                    if (json == null) return Reply.Error(400, "INVALID_JSON");
                    json["userId"] = request.UserId;
                    telemetry.Add(json);
                    return Reply.Json(200, new JObject { ["ok"] = true });
                case "GET /app/me":
                    return Reply.Json(200, new JObject { ["user"] = new JObject { ["userId"] = request.UserId, ["authMode"] = request.AuthMode, ["supportId"] = SupportIdOf(request.UserId) } });
                default:
                    return HandleApp(request);
            }
        }

        /// <summary>
        /// The voice presets' download host (RM_VoicePresetCatalog's base, ORIGIN_VOICE_PRESET_BASE_URL =
        /// {BaseUrl}/voice-presets/v1/): rvc_preset_{id}.zip is a voice model and preview_{id}.wav a second of a tone,
        /// higher for a higher-numbered and a female ("f") preset, for the catalog's ids f1-f5 and m1-m5; else 404.
        /// </summary>
        private static Reply HandleVoicePreset(Request request)
        {
            var match = Regex.Match(request.Path, @"^/voice-presets/v1/(?:rvc_preset_([fm][1-5])\.zip|preview_([fm][1-5])\.wav)$");
            if (request.Method != "GET" || !match.Success) return Reply.Error(404, "NOT_FOUND");
            if (match.Groups[1].Success) return Reply.Bytes("application/zip", Artefacts.VoiceModelZip("preset " + match.Groups[1].Value));
            var (female, number) = (match.Groups[2].Value[0] == 'f', match.Groups[2].Value[1] - '0');
            return Reply.Bytes("audio/wav", Artefacts.Wav(1.0, female ? 150 + 60 * number : 80 + 20 * number));
        }

        /// <summary>
        /// Finds the user of a request: a Bearer token must be a live access token this server issued (its sub is the
        /// user); without one the x-origin-user-id header names a guest. False when neither names a user.
        /// </summary>
        private bool Authenticate(Request request)
        {
            var authorization = request.Headers["Authorization"] ?? string.Empty;
            if (authorization.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                request.UserId = SubjectOf(authorization.Substring(7).Trim());
                request.AuthMode = "cognito";
                return request.UserId != null;
            }
            request.UserId = request.Headers["x-origin-user-id"];
            request.AuthMode = "guest";
            return !string.IsNullOrWhiteSpace(request.UserId);
        }

        /// <summary>Keeps a file served by GET /files/{folder}/{name} and returns its asset reference {url, fileName, contentType, ...}.</summary>
        private JObject AddFile(string folder, string name, byte[] bytes, string contentType)
        {
            var path = $"/files/{folder}/{name}";
            files[path] = (bytes, contentType);
            return new JObject
            {
                ["url"] = BaseUrl + path,
                ["fileName"] = name,
                ["contentType"] = contentType,
                ["suggestedKey"] = $"{folder}/{name}",
                ["localPath"] = "",
                ["existsLocally"] = false,
            };
        }

        /// <summary>The bytes of a file this server serves (by its URL), of a data URI, or null.</summary>
        private byte[] BytesOf(string urlOrDataUri)
        {
            if (urlOrDataUri != null && urlOrDataUri.StartsWith(BaseUrl + "/") && files.TryGetValue(urlOrDataUri.Substring(BaseUrl.Length), out var file)) return file.Bytes;
            return Artefacts.FromDataUri(urlOrDataUri);
        }

        private static string NewId(string prefix) => prefix + "_" + Guid.NewGuid().ToString("N").Substring(0, 16);

        private static string Now() => DateTime.UtcNow.ToString("o");

        /// <summary>The support ID the backend issues for a user: stable, short and readable over the phone.</summary>
        private static string SupportIdOf(string userId) =>
            "S-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId))).Substring(0, 10);
    }
}
