// The backend's /app, /streaming and /health paths that the app's cloud clients call (besides the shell's ones in
// Backend.cs and the jobs in Backend.Jobs.cs): wallet and billing, uploads, identity shots, the Steam link, the user's
// AITuber configs and streams. Data is kept per user, in memory. Billing answers unpaid: no order is paid unless a
// test calls FinalizeOrder, and the wallet holds only what GrantPoints, FinalizeOrder and refunds put in it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json.Linq;

namespace Servers
{
    public sealed partial class Backend
    {
        /// <summary>What the backend keeps for one user.</summary>
        private sealed class Account
        {
            public readonly List<JObject> Lots = new List<JObject>(), Txns = new List<JObject>(), Aitubers = new List<JObject>();
            public readonly Dictionary<string, JObject> Shots = new Dictionary<string, JObject>();
            public string SteamId;

            public int Balance => Lots.Sum(lot => (int)lot["remaining"]);
        }

        private static readonly JObject[] Products =
        {
            new JObject { ["productId"] = "points_500", ["itemId"] = 1, ["name"] = "500ポイント", ["description"] = "お試しに", ["priceJpy"] = 500, ["points"] = 500 },
            new JObject { ["productId"] = "points_1200", ["itemId"] = 2, ["name"] = "1,200ポイント", ["description"] = "200ポイントお得", ["priceJpy"] = 1000, ["points"] = 1200 },
        };

        private readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
        private readonly Dictionary<string, JObject> orders = new Dictionary<string, JObject>();
        private readonly Dictionary<string, JObject> streams = new Dictionary<string, JObject>();
        private readonly HashSet<string> uploadKeys = new HashSet<string>();

        /// <summary>Adds points to a user's wallet (a lot of type "grant", expiring in a year).</summary>
        public void GrantPoints(string userId, int points)
        {
            lock (gate) AddLot(AccountOf(userId), "grant", points, null);
        }

        /// <summary>Marks a pending order paid: it becomes "Finalized" and its product's points go to its user.</summary>
        public void FinalizeOrder(string orderId)
        {
            lock (gate)
            {
                var order = orders[orderId];
                if ((string)order["status"] != "Pending") return;
                var points = (int)Products.First(p => (string)p["productId"] == (string)order["productId"])["points"];
                AddLot(AccountOf((string)order["userId"]), "purchase", points, orderId);
                order["status"] = "Finalized";
                order["granted"] = points;
            }
        }

        private Account AccountOf(string userId) =>
            accounts.TryGetValue(userId, out var account) ? account : accounts[userId] = new Account();

        private Reply HandleApp(Request request)
        {
            var json = request.Json ?? new JObject();
            var parts = request.Path.Trim('/').Split('/');
            // The health reply is fixed: it reports ok and the same region version string,
            // whatever state the backend holds.
            if (request.Path == "/health") return Reply.Json(200, new JObject { ["ok"] = true, ["expressionImageRegionVersion"] = "face-region-v1" });
            if (request.Method == "GET" && parts is ["checkout", var checkoutId] && orders.ContainsKey(checkoutId))
            {
                return Reply.Html($"Stand-in checkout for order {checkoutId}: this server takes no payment, so the order stays unpaid.");
            }
            if (request.Method == "PUT" && request.Path.StartsWith("/uploads/") && uploadKeys.Contains(request.Path.Substring(9)))
            {
                // An upload needs no signed-in user, only a key that UploadTargets handed out.
                // Keys are never removed, so the same key can be written again.
                AddFile("uploads", request.Path.Substring(9), request.Raw, request.Headers["Content-Type"] ?? "application/octet-stream");
                return Reply.Json(200, new JObject { ["ok"] = true });
            }
            if (request.UserId == null) return Reply.Error(404, "NOT_FOUND");
            var account = AccountOf(request.UserId);
            switch (request.Method, parts)
            {
                case ("GET", ["app", "billing", "products"]):
                    return Reply.Json(200, new JObject { ["ok"] = true, ["products"] = new JArray(Products) });
                case ("GET", ["app", "wallet"]):
                    var live = account.Lots.Where(lot => (int)lot["remaining"] > 0).Select(lot => (string)lot["expiresAtIso"]);
                    return Reply.Json(200, new JObject
                    {
                        ["ok"] = true, ["balance"] = account.Balance, ["lots"] = new JArray(account.Lots),
                        ["soonestExpiryIso"] = live.DefaultIfEmpty("").Min(), ["txns"] = new JArray(account.Txns),
                    });
                case ("POST", ["app", "billing", "orders"]):
                    return CreateOrder(request, json);
                case ("POST", ["app", "billing", "orders", "reconcile"]):
                    // Reconcile looks at no order and finalizes nothing. Orders here become
                    // Finalized only through FinalizeOrder, so the reply always reports zero along
                    // with the current balance.
                    return Reply.Json(200, new JObject { ["ok"] = true, ["finalized"] = 0, ["balance"] = account.Balance });
                case (_, ["app", "billing", "orders", var orderId, ..]) when !orders.TryGetValue(orderId, out var found) || (string)found["userId"] != request.UserId:
                    return Reply.Error(404, "ORDER_NOT_FOUND");
                case ("GET", ["app", "billing", "orders", var orderId]):
                    return Reply.Json(200, new JObject(orders[orderId]) { ["ok"] = true, ["balance"] = account.Balance });
                case ("POST", ["app", "billing", "orders", var orderId, "finalize"]):
                    if ((string)orders[orderId]["status"] != "Finalized") return Reply.Error(409, "ORDER_NOT_PAID");
                    return Reply.Json(200, new JObject { ["ok"] = true, ["granted"] = orders[orderId]["granted"], ["balance"] = account.Balance });
                case ("POST", ["app", "billing", "orders", var orderId, "cancel"]):
                    if ((string)orders[orderId]["status"] == "Finalized") return Reply.Error(409, "ORDER_ALREADY_FINALIZED");
                    orders[orderId]["status"] = "Cancelled";
                    return Reply.Json(200, new JObject { ["ok"] = true });
                case ("POST", ["app" or "streaming", "assets", "upload-targets"]):
                    return UploadTargets(json);
                case ("GET", ["app", "identity-shots"]):
                    return Reply.Json(200, new JObject { ["ok"] = true, ["requiredSpecVersion"] = 1, ["shots"] = new JArray(account.Shots.Values) });
                case ("POST", ["app", "identity-shots"]):
                    var aituberId = (string)json["aituberId"];
                    var png = Artefacts.FromDataUri((string)json["imageDataUri"]);
                    if (string.IsNullOrWhiteSpace(aituberId) || png == null) return Reply.Error(400, "INVALID_IDENTITY_SHOT");
                    AddFile("identity-shots", $"{SupportIdOf(request.UserId)}_{aituberId}.png", png, "image/png");
                    account.Shots[aituberId] = new JObject { ["aituberId"] = aituberId, ["specVersion"] = (int?)json["specVersion"] ?? 1, ["capturedAtIso"] = Now() };
                    return Reply.Json(200, new JObject { ["ok"] = true });
                case ("POST", ["app", "auth", "link-steam"]):
                    if (request.AuthMode != "cognito") return Reply.Error(401, "SIGN_IN_REQUIRED");
                    if (string.IsNullOrWhiteSpace((string)json["ticket"])) return Reply.Error(400, "TICKET_REQUIRED");
                    // The Steam ID comes from a hash of the ticket, with no call to Steam. Any
                    // non-blank ticket is accepted, and the same ticket always gives the same ID.
                    var digits = BitConverter.ToUInt64(SHA256.HashData(Encoding.UTF8.GetBytes((string)json["ticket"]))) % 10000000000UL;
                    account.SteamId = "7656119" + digits.ToString("D10");
                    return Reply.Json(200, new JObject { ["ok"] = true, ["userId"] = request.UserId, ["steamId"] = account.SteamId });
                case ("GET", ["app", "aitubers"]):
                    return Reply.Json(200, new JObject { ["aitubers"] = new JArray(account.Aitubers) });
                case ("GET", ["app", "aitubers", var id, "config"]):
                    var config = ConfigOf(request.UserId, id);
                    return config == null ? Reply.Error(404, "AITUBER_NOT_FOUND") : Reply.Json(200, new JObject { ["ok"] = true, ["config"] = config });
                case ("PUT", ["app", "aitubers", var id, "config"]):
                    return Reply.Json(200, new JObject { ["ok"] = true, ["config"] = SaveConfig(request.UserId, id, (string)json["label"], json["bundle"] as JObject, json["profile"] as JObject) });
                case ("POST", ["app", "aitubers", var id, "streams"]):
                    var draft = CreateStream(request.UserId, id, json["bundle"] as JObject);
                    return Reply.Json(200, new JObject { ["ok"] = true, ["bundleId"] = draft["bundleId"], ["streamId"] = draft["streamId"] });
                case ("POST", ["streaming", "bundles"]):
                    var stream = CreateStream(request.UserId, (string)json["avatars"]?.FirstOrDefault()?["aituberId"] ?? "", json);
                    return Reply.Json(200, new JObject { ["ok"] = true, ["bundleId"] = stream["bundleId"], ["streamId"] = stream["streamId"], ["runnerConfig"] = RunnerConfig(stream) });
                case (_, ["app" or "streaming", "streams", var streamId, ..]) when !streams.TryGetValue(streamId, out var owned) || (string)owned["ownerUserId"] != request.UserId:
                    return Reply.Error(404, "STREAM_NOT_FOUND");
                case ("GET", ["streaming", "streams", var streamId, "runner-config"]):
                    return Reply.Json(200, RunnerConfig(streams[streamId]));
                case ("GET", ["streaming", "streams", _, "chat-messages"]):
                    // Chat is always empty here: no messages are stored or returned for any
                    // stream.
                    return Reply.Json(200, new JObject { ["ok"] = true, ["messages"] = new JArray() });
                case ("POST", ["app" or "streaming", "streams", var streamId, var control]) when control is "start" or "stop":
                    streams[streamId]["status"] = control == "start" ? "Live" : "Stopped";
                    streams[streamId]["sessionId"] = control == "start" ? NewId("session") : streams[streamId]["sessionId"];
                    return Reply.Json(200, new JObject { ["ok"] = true, ["streamId"] = streamId, ["status"] = streams[streamId]["status"], ["message"] = json["message"] ?? "", ["runnerConfig"] = RunnerConfig(streams[streamId]) });
                case ("POST", ["streaming", "streams", var streamId, "status"]):
                    streams[streamId]["status"] = json["status"] ?? streams[streamId]["status"];
                    streams[streamId]["sessionId"] = json["sessionId"] ?? streams[streamId]["sessionId"];
                    return Reply.Json(200, new JObject { ["ok"] = true });
                default:
                    return HandleJobs(request, account, parts, json);
            }
        }

        private Reply CreateOrder(Request request, JObject json)
        {
            var product = Products.FirstOrDefault(p => (string)p["productId"] == (string)json["productId"]);
            var provider = (string)json["provider"];
            if (product == null) return Reply.Error(400, "UNKNOWN_PRODUCT");
            if (provider != "stripe" && provider != "steam") return Reply.Error(400, "UNKNOWN_PROVIDER");
            var orderId = NewId("order");
            orders[orderId] = new JObject
            {
                ["orderId"] = orderId, ["userId"] = request.UserId, ["productId"] = product["productId"], ["provider"] = provider,
                ["status"] = "Pending", ["granted"] = 0, ["createdAtIso"] = Now(),
            };
            return Reply.Json(200, new JObject
            {
                ["ok"] = true, ["orderId"] = orderId, ["provider"] = provider,
                ["steamOrderId"] = provider == "steam" ? (BitConverter.ToUInt32(Guid.NewGuid().ToByteArray()) + 1UL).ToString() : "",
                ["checkoutUrl"] = provider == "stripe" ? $"{BaseUrl}/checkout/{orderId}" : "",
            });
        }

        private void AddLot(Account account, string type, int points, string orderId, string jobRef = "")
        {
            if (points <= 0) return;
            var lotId = NewId("lot");
            account.Lots.Add(new JObject
            {
                ["lotId"] = lotId, ["type"] = type, ["amount"] = points, ["remaining"] = points, ["orderId"] = orderId ?? "",
                ["grantedAtIso"] = Now(), ["expiresAtIso"] = DateTime.UtcNow.AddDays(365).ToString("o"),
            });
            account.Txns.Add(new JObject { ["txnId"] = NewId("txn"), ["kind"] = type, ["amount"] = points, ["orderId"] = orderId ?? "", ["jobRef"] = jobRef, ["createdAtIso"] = Now() });
        }

        /// <summary>Takes points from the lots that expire first; false (and nothing taken) when the balance is short.</summary>
        private bool Charge(Account account, int points, string jobRef)
        {
            if (points <= 0) return true;
            if (account.Balance < points) return false;
            var left = points;
            foreach (var lot in account.Lots.Where(lot => (int)lot["remaining"] > 0).OrderBy(lot => (string)lot["expiresAtIso"]))
            {
                var take = Math.Min(left, (int)lot["remaining"]);
                lot["remaining"] = (int)lot["remaining"] - take;
                left -= take;
                if (left == 0) break;
            }
            account.Txns.Add(new JObject { ["txnId"] = NewId("txn"), ["kind"] = "consume", ["amount"] = -points, ["orderId"] = "", ["jobRef"] = jobRef, ["createdAtIso"] = Now() });
            return true;
        }

        private Reply UploadTargets(JObject json)
        {
            var targets = new JArray();
            foreach (var asset in json["assets"]?.OfType<JObject>() ?? Enumerable.Empty<JObject>())
            {
                var name = string.Concat(((string)asset["fileName"] ?? "file").Select(c => char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_' ? c : '_'));
                var key = $"{NewId("up")}_{name}";
                uploadKeys.Add(key);
                targets.Add(new JObject
                {
                    ["assetId"] = asset["assetId"], ["localPath"] = asset["localPath"],
                    ["uploadUrl"] = $"{BaseUrl}/uploads/{key}", ["publicUrl"] = $"{BaseUrl}/files/uploads/{key}", ["s3Key"] = "uploads/" + key,
                    ["method"] = "PUT", ["contentType"] = asset["contentType"] ?? "application/octet-stream", ["headers"] = new JArray(),
                });
            }
            return Reply.Json(200, new JObject { ["targets"] = targets });
        }

        /// <summary>Stores a user's AITuber config (created or replaced) and returns it.</summary>
        private JObject SaveConfig(string userId, string aituberId, string label, JObject bundle, JObject profile)
        {
            var configs = AccountOf(userId).Aitubers;
            var old = ConfigOf(userId, aituberId);
            var config = new JObject
            {
                ["schemaVersion"] = "origin.user-aituber-config.v1", ["userId"] = userId, ["aituberId"] = aituberId, ["label"] = label ?? "",
                ["bundle"] = bundle ?? new JObject(), ["profile"] = profile ?? new JObject { ["aituberId"] = aituberId, ["label"] = label ?? "" },
                ["expressionRegeneration"] = old?["expressionRegeneration"], ["createdAtIso"] = old?["createdAtIso"] ?? Now(), ["updatedAtIso"] = Now(),
            };
            if (old != null) configs[configs.IndexOf(old)] = config;
            else configs.Add(config);
            return config;
        }

        private JObject ConfigOf(string userId, string aituberId) =>
            AccountOf(userId).Aitubers.FirstOrDefault(c => (string)c["aituberId"] == aituberId);

        private JObject CreateStream(string userId, string aituberId, JObject bundle)
        {
            var stream = new JObject
            {
                ["streamId"] = NewId("stream"), ["bundleId"] = NewId("bundle"), ["ownerUserId"] = userId, ["aituberId"] = aituberId,
                ["status"] = "Draft", ["sessionId"] = "", ["bundle"] = bundle ?? new JObject(),
            };
            streams[(string)stream["streamId"]] = stream;
            return stream;
        }

        /// <summary>A stream's runner config: the stream, and the bundle's first avatar with its default (else first) preset.</summary>
        private static JObject RunnerConfig(JObject stream)
        {
            var bundle = (JObject)stream["bundle"];
            var presets = bundle["presets"]?.OfType<JObject>().ToList() ?? new List<JObject>();
            var preset = presets.FirstOrDefault(p => (string)p["presetId"] == (string)bundle["defaultPresetId"]) ?? presets.FirstOrDefault();
            return new JObject
            {
                ["streamId"] = stream["streamId"], ["sessionId"] = stream["sessionId"], ["status"] = stream["status"],
                ["ownerUserId"] = stream["ownerUserId"], ["aituberId"] = stream["aituberId"], ["sourceConfigId"] = stream["bundleId"],
                ["viewerCount"] = 0, ["avatar"] = bundle["avatars"]?.FirstOrDefault(), ["preset"] = preset,
                ["presetState"] = bundle["presetStates"]?.FirstOrDefault(s => (string)s["presetId"] == (string)preset?["presetId"]),
            };
        }
    }
}
