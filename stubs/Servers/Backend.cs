// Stand-in for the app's cloud backend (the /app and /public paths under apiBaseUrl), served on loopback: it keeps
// and returns what the app sends (consents, telemetry) and serves the legal terms version and the notices it is given.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed class Backend : IDisposable
    {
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
            var request = context.Request;
            string body;
            using (var reader = new StreamReader(request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
            int status;
            JObject reply;
            lock (gate) (status, reply) = Handle(request.HttpMethod, request.Url.AbsolutePath, request.Headers["x-origin-user-id"], body);
            var bytes = Encoding.UTF8.GetBytes(reply.ToString(Newtonsoft.Json.Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
            Logged?.Invoke($"{request.HttpMethod} {request.Url.PathAndQuery} {status}");
        }

        private (int, JObject) Handle(string method, string path, string userId, string body)
        {
            JObject json = null;
            if (body.Length > 0)
            {
                try { json = JObject.Parse(body); }
                catch (Newtonsoft.Json.JsonException) { return Error(400, "INVALID_JSON"); }
            }
            if (path.StartsWith("/app/") && string.IsNullOrWhiteSpace(userId)) return Error(401, "UNAUTHORIZED");
            switch (method + " " + path)
            {
                case "GET /public/legal-terms":
                    return (200, new JObject { ["ok"] = true, ["requiredVersion"] = TermsVersion, ["currentVersion"] = TermsVersion, ["nextVersion"] = "", ["nextEffectiveAtIso"] = "" });
                case "POST /public/legal-consent":
                case "POST /app/legal-consent":
                    if (json == null || (string)json["version"] != TermsVersion) return Error(400, "LEGAL_VERSION_MISMATCH");
                    if (string.IsNullOrWhiteSpace((string)json["installId"])) return Error(400, "INSTALL_ID_REQUIRED");
                    json["userId"] = userId ?? "";
                    json["acceptedAtIso"] = DateTime.UtcNow.ToString("o");
                    consents.Add(json);
                    return (200, new JObject { ["ok"] = true });
                case "GET /public/notices":
                    return (200, new JObject { ["ok"] = true, ["notices"] = new JArray(notices) });
                case "POST /app/telemetry":
                    if (json == null) return Error(400, "INVALID_JSON");
                    json["userId"] = userId;
                    telemetry.Add(json);
                    return (200, new JObject { ["ok"] = true });
                case "GET /app/me":
                    return (200, new JObject { ["user"] = new JObject { ["userId"] = userId, ["authMode"] = "guest", ["supportId"] = SupportIdOf(userId) } });
                default:
                    return Error(404, "NOT_FOUND");
            }
        }

        /// <summary>The support ID the backend issues for a user: stable, short and readable over the phone.</summary>
        private static string SupportIdOf(string userId) =>
            "S-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(userId))).Substring(0, 10);

        private static (int, JObject) Error(int status, string code) =>
            (status, new JObject { ["ok"] = false, ["errorCode"] = code, ["message"] = code });
    }
}
