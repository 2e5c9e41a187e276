// Stand-in for the app's cloud backend (the /app and /public paths under apiBaseUrl), served on loopback: it keeps
// and returns what the app sends (consents, telemetry) and serves the legal terms version and the notices it is given.
// The same listener also answers the other outside servers on their own paths (Backend.*.cs).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed partial class Backend : IDisposable
    {
        /// <summary>A request as the handlers see it.</summary>
        public sealed class Request
        {
            public string Method, Path, Body;
            public NameValueCollection Query, Headers;
            public JObject Json;
            public string UserId => Headers["x-origin-user-id"];
        }

        /// <summary>What a handler answers: a status, a content type and the body's bytes.</summary>
        public sealed class Reply
        {
            public int Status;
            public string ContentType = "application/json; charset=utf-8";
            public byte[] Body = Array.Empty<byte>();
            public string Location;

            public static Reply Json(int status, JObject json) => new Reply { Status = status, Body = Encoding.UTF8.GetBytes(json.ToString(Newtonsoft.Json.Formatting.None)) };
            public static Reply Error(int status, string code) => Json(status, new JObject { ["ok"] = false, ["errorCode"] = code, ["message"] = code });
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly object gate = new object();
        private readonly List<JObject> notices = new List<JObject>();
        private readonly List<JObject> telemetry = new List<JObject>();
        private readonly List<JObject> consents = new List<JObject>();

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
                Path = context.Request.Url.AbsolutePath,
                Query = context.Request.QueryString,
                Headers = context.Request.Headers,
            };
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) request.Body = reader.ReadToEnd();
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
            if (request.Body.Length > 0 && request.Body.StartsWith("{") && request.Json == null) return Reply.Error(400, "INVALID_JSON");
            if (request.Path.StartsWith("/app/") && string.IsNullOrWhiteSpace(request.UserId)) return Reply.Error(401, "UNAUTHORIZED");
            var json = request.Json;
            switch (request.Method + " " + request.Path)
            {
                case "GET /public/legal-terms":
                    return Reply.Json(200, new JObject { ["ok"] = true, ["requiredVersion"] = TermsVersion, ["currentVersion"] = TermsVersion, ["nextVersion"] = "", ["nextEffectiveAtIso"] = "" });
                case "POST /public/legal-consent":
                case "POST /app/legal-consent":
                    if (json == null || (string)json["version"] != TermsVersion) return Reply.Error(400, "LEGAL_VERSION_MISMATCH");
                    if (string.IsNullOrWhiteSpace((string)json["installId"])) return Reply.Error(400, "INSTALL_ID_REQUIRED");
                    json["userId"] = request.UserId ?? "";
                    json["acceptedAtIso"] = DateTime.UtcNow.ToString("o");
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
                    return Reply.Json(200, new JObject { ["user"] = new JObject { ["userId"] = request.UserId, ["authMode"] = "guest", ["supportId"] = SupportIdOf(request.UserId) } });
                default:
                    return Reply.Error(404, "NOT_FOUND");
            }
        }

        /// <summary>The support ID the backend issues for a user: stable, short and readable over the phone.</summary>
        private static string SupportIdOf(string userId) =>
            "S-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId))).Substring(0, 10);
    }
}
