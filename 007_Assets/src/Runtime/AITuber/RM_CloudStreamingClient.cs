/*
 * Wraps a JSON-over-HTTP backend for cloud streaming in static async helpers built on
 * UnityWebRequest and UniTask. Each public call turns a config and a path template into a URL
 * through BuildUrl, then funnels into SendJsonAsync, which makes one attempt and at most one retry
 * after a wake wait, and SendJsonOnceAsync, which sets headers, polls the request each Update and
 * returns an RM_CloudStreamingApiResult. Some callers return that result or an ok=false object,
 * while several app-scoped helpers throw on failure. Failed requests feed a throttled telemetry
 * path whose per-key timestamps and counters live in two static dictionaries shared by every call.
 * Bearer tokens are normalized before use and, on a 401, their JWT payload is decoded locally to
 * build a diagnostic suffix.
 */
using System;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

public static class RM_CloudStreamingClient
{
    /// <summary>
    /// Outcome of InspectBearerToken, checked in this order: blank after normalization, not three
    /// dot-separated segments, payload not decodable, then expiry; Valid also covers a token that
    /// carries no exp claim.
    /// </summary>
    public enum BearerTokenState
    {
        Missing,
        NotJwt,
        Unreadable,
        Expired,
        Valid
    }

    /// <summary>
    /// Window, measured on Time.realtimeSinceStartupAsDouble, in which a repeated failure with the
    /// same method, path and error code is only counted instead of being sent.
    /// </summary>
    private const double FailureTelemetryThrottleSeconds = 30.0;
    /// <summary>
    /// Maps a dedupe key of method, path and error code to the realtime timestamp of the last event
    /// actually sent; it is updated only on a send, so the window runs from that send and not from
    /// the latest failure.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, double> LastFailureTelemetryAt
        = new System.Collections.Generic.Dictionary<string, double>();
    /// <summary>
    /// Per dedupe key, how many failures were swallowed since the last sent event; the next sent
    /// event reports this count and resets it to zero.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, int> SuppressedFailureCount
        = new System.Collections.Generic.Dictionary<string, int>();

    /// <summary>
    /// Reads the token locally with no network call: only the middle segment is Base64Url-decoded
    /// as JSON, and only exp is compared with the clock. expiresAtUtc stays default unless exp is
    /// positive. Example: exp absent or 0 gives Valid with a default expiresAtUtc; an exp earlier
    /// than now gives Expired.
    /// </summary>
    public static BearerTokenState InspectBearerToken(string bearerToken, out DateTime expiresAtUtc)
    {
        expiresAtUtc = default(DateTime);

        // Uses the same normalization as the Authorization header, so a stored value such as
        // "Bearer xyz" or a quoted token is judged exactly as it would be sent.
        string trimmed = NormalizeBearerToken(bearerToken);
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return BearerTokenState.Missing;
        }

        // A JWT has header, payload and signature segments; anything else, such as an opaque key,
        // is reported as NotJwt rather than Unreadable.
        string[] parts = trimmed.Split('.');
        if (parts.Length != 3)
        {
            return BearerTokenState.NotJwt;
        }

        JwtPayload payload;
        string decodeError;
        if (!TryDecodeJwtPayload(parts[1], out payload, out decodeError))
        {
            return BearerTokenState.Unreadable;
        }

        // JsonUtility leaves the long at 0 when the exp claim is absent, so such a token is
        // treated here as never expiring.
        if (payload.exp <= 0L)
        {
            return BearerTokenState.Valid;
        }

        expiresAtUtc = DateTimeOffset.FromUnixTimeSeconds(payload.exp).UtcDateTime;
        return expiresAtUtc <= DateTime.UtcNow ? BearerTokenState.Expired : BearerTokenState.Valid;
    }

    /// <summary>
    /// A null bundle fails before any request; a null apiConfig yields an empty URL from BuildUrl
    /// and the config-missing failure from SendJsonOnceAsync, again without a network call.
    /// </summary>
    public static async UniTask<RM_CloudStreamingApiResult> PublishBundleAsync(RM_CloudStreamingApiConfig apiConfig, RM_CloudStreamingBundle bundle, CancellationToken ct)
    {
        if (bundle == null)
        {
            return BuildResult(false, 0L, string.Empty, RM_Loc.T("公開するクラウド配信 bundle が空です。"));
        }

        string json = JsonUtility.ToJson(bundle);
        return await SendJsonAsync(apiConfig, BuildUrl(apiConfig, apiConfig?.publishBundlePath), "POST", json, ct);
    }

    /// <summary>
    /// timeoutSecOverride is passed through to SendJsonOnceAsync, where it replaces
    /// apiConfig.timeoutSec when positive but is still raised to at least 15 seconds.
    /// </summary>
    public static async UniTask<RM_CloudStreamingApiResult> PostJsonAsync(RM_CloudStreamingApiConfig apiConfig, string path, string json, CancellationToken ct, int timeoutSecOverride = 0)
    {
        return await SendJsonAsync(apiConfig, BuildUrl(apiConfig, path), "POST", json, ct, timeoutSecOverride);
    }

    public static async UniTask<RM_CloudStreamingApiResult> PutJsonAsync(RM_CloudStreamingApiConfig apiConfig, string path, string json, CancellationToken ct)
    {
        return await SendJsonAsync(apiConfig, BuildUrl(apiConfig, path), "PUT", json, ct);
    }

    public static async UniTask<RM_CloudStreamingApiResult> GetJsonAsync(RM_CloudStreamingApiConfig apiConfig, string path, CancellationToken ct)
    {
        return await SendJsonAsync(apiConfig, BuildUrl(apiConfig, path), "GET", string.Empty, ct);
    }

    /// <summary>
    /// Failures keep the status code and raw body so callers can inspect them, and a JSON parse
    /// exception becomes ok=false instead of propagating.
    /// </summary>
    public static async UniTask<RM_CloudRunnerConfigResult> GetRunnerConfigAsync(RM_CloudStreamingApiConfig apiConfig, string streamId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(streamId))
        {
            return BuildRunnerResult(false, 0L, string.Empty, RM_Loc.T("streamId が空です。"), null);
        }

        // streamId is trimmed and URL-escaped before substitution, so characters such as '/' or
        // '?' cannot change the path; a null template becomes an empty path, which BuildUrl turns
        // into the base URL plus "/".
        string path = (apiConfig?.getRunnerConfigPathTemplate ?? string.Empty)
            .Replace("{streamId}", UnityWebRequest.EscapeURL(streamId.Trim()));
        RM_CloudStreamingApiResult getResult = await SendJsonAsync(apiConfig, BuildUrl(apiConfig, path), "GET", string.Empty, ct);
        if (!getResult.ok)
        {
            return BuildRunnerResult(false, getResult.statusCode, getResult.rawBody, getResult.errorMessage, null);
        }

        RM_CloudRunnerConfig config;
        try
        {
            config = JsonUtility.FromJson<RM_CloudRunnerConfig>(getResult.rawBody);
        }
        catch (Exception ex)
        {
            return BuildRunnerResult(false, getResult.statusCode, getResult.rawBody, RM_Loc.T("Runner config JSON の解析に失敗しました: {0}", ex.Message), null);
        }

        return BuildRunnerResult(true, getResult.statusCode, getResult.rawBody, string.Empty, config);
    }

    /// <summary>
    /// Unlike the runner config call, every failure here (blank streamId, HTTP error, unparsable
    /// JSON) collapses to a response with ok=false and no error detail.
    /// </summary>
    public static async UniTask<RM_CloudStreamChatMessageListResponse> GetStreamChatMessagesAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string streamId,
        string afterIso,
        int limit,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(streamId))
        {
            return new RM_CloudStreamChatMessageListResponse { ok = false };
        }

        string path = (apiConfig?.getStreamChatMessagesPathTemplate ?? string.Empty)
            .Replace("{streamId}", UnityWebRequest.EscapeURL(streamId.Trim()));

        // after is added only when non-blank, limit always. Example: an afterIso value A and limit
        // 500 give "?after=A&limit=200" with A escaped; a blank afterIso and limit 0 give
        // "?limit=1".
        var query = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(afterIso))
        {
            query.Append(query.Length == 0 ? '?' : '&');
            query.Append("after=").Append(UnityWebRequest.EscapeURL(afterIso.Trim()));
        }

        query.Append(query.Length == 0 ? '?' : '&');
        // Clamp keeps the requested page size within 1 to 200, and the separator check picks '?'
        // only when no parameter precedes it.
        query.Append("limit=").Append(Mathf.Clamp(limit, 1, 200));

        // The query is appended to the path before BuildUrl, which only trims and prefixes '/', so
        // it reaches the final URL unchanged.
        RM_CloudStreamingApiResult getResult = await SendJsonAsync(
            apiConfig,
            BuildUrl(apiConfig, path + query),
            "GET",
            string.Empty,
            ct);
        if (!getResult.ok)
        {
            return new RM_CloudStreamChatMessageListResponse { ok = false };
        }

        try
        {
            RM_CloudStreamChatMessageListResponse res = JsonUtility.FromJson<RM_CloudStreamChatMessageListResponse>(getResult.rawBody);
            // A null parse result is replaced so callers always receive a non-null object, with
            // ok=false in that case.
            return res ?? new RM_CloudStreamChatMessageListResponse { ok = false };
        }
        catch
        {
            return new RM_CloudStreamChatMessageListResponse { ok = false };
        }
    }

    /// <summary>
    /// Throws InvalidOperationException on HTTP failure, using the transport error message when
    /// present; an exception from FromJson is not caught and propagates to the caller.
    /// </summary>
    public static async UniTask<RM_CloudAppMeResponse> GetAppMeAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        RM_CloudStreamingApiResult getResult = await GetJsonAsync(apiConfig, apiConfig?.appMePath, ct);
        if (!getResult.ok)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(getResult.errorMessage)
                ? RM_Loc.T("ユーザー確認に失敗しました: code={0}", getResult.statusCode)
                : getResult.errorMessage);
        }

        RM_CloudAppMeResponse response = JsonUtility.FromJson<RM_CloudAppMeResponse>(getResult.rawBody);
        return response ?? new RM_CloudAppMeResponse();
    }

    /// <summary>
    /// Same throw-on-failure contract as GetAppMeAsync, for the saved character list; a null parse
    /// result becomes an empty response object.
    /// </summary>
    public static async UniTask<RM_CloudUserAituberConfigListResponse> ListAppAitubersAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        RM_CloudStreamingApiResult getResult = await GetJsonAsync(apiConfig, apiConfig?.appListAitubersPath, ct);
        if (!getResult.ok)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(getResult.errorMessage)
                ? RM_Loc.T("保存済みキャラ一覧の取得に失敗しました: code={0}", getResult.statusCode)
                : getResult.errorMessage);
        }

        RM_CloudUserAituberConfigListResponse response = JsonUtility.FromJson<RM_CloudUserAituberConfigListResponse>(getResult.rawBody);
        return response ?? new RM_CloudUserAituberConfigListResponse();
    }

    /// <summary>
    /// Non-throwing outcome of a character-config lookup; notFound is set only for HTTP 404 so
    /// callers can tell a missing config apart from other failures, and errorMessage is never null.
    /// </summary>
    public readonly struct RM_CloudAituberConfigLookupResult
    {
        public readonly bool ok;
        public readonly bool notFound;
        public readonly long statusCode;
        public readonly string errorMessage;
        public readonly RM_CloudUserAituberConfigResponse response;

        public RM_CloudAituberConfigLookupResult(
            bool ok,
            bool notFound,
            long statusCode,
            string errorMessage,
            RM_CloudUserAituberConfigResponse response)
        {
            this.ok = ok;
            this.notFound = notFound;
            this.statusCode = statusCode;
            this.errorMessage = errorMessage ?? string.Empty;
            this.response = response;
        }
    }

    /// <summary>
    /// Returns a result instead of throwing for a blank id and for HTTP failures; an exception from
    /// FromJson on a successful response is not caught.
    /// </summary>
    public static async UniTask<RM_CloudAituberConfigLookupResult> TryGetAppAituberConfigAsync(RM_CloudStreamingApiConfig apiConfig, string aituberId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(aituberId))
        {
            return new RM_CloudAituberConfigLookupResult(false, false, 0L, RM_Loc.T("aituberId が空です。"), null);
        }

        string path = (apiConfig?.appAituberConfigPathTemplate ?? string.Empty)
            .Replace("{aituberId}", UnityWebRequest.EscapeURL(aituberId.Trim()));
        RM_CloudStreamingApiResult getResult = await GetJsonAsync(apiConfig, path, ct);
        if (!getResult.ok)
        {
            string errorMessage = string.IsNullOrWhiteSpace(getResult.errorMessage)
                ? RM_Loc.T("キャラ設定の取得に失敗しました: code={0}", getResult.statusCode)
                : getResult.errorMessage;
            // A status of 0, meaning no HTTP response arrived (network error or cancellation), is
            // reported as a plain failure and not as notFound.
            return new RM_CloudAituberConfigLookupResult(false, getResult.statusCode == 404L, getResult.statusCode, errorMessage, null);
        }

        RM_CloudUserAituberConfigResponse response = JsonUtility.FromJson<RM_CloudUserAituberConfigResponse>(getResult.rawBody);
        return new RM_CloudAituberConfigLookupResult(true, false, getResult.statusCode, string.Empty, response ?? new RM_CloudUserAituberConfigResponse());
    }

    /// <summary>
    /// Throwing wrapper over TryGetAppAituberConfigAsync: a blank id throws ArgumentException here
    /// before any request, and any failure, 404 included, becomes InvalidOperationException with
    /// the lookup's message.
    /// </summary>
    public static async UniTask<RM_CloudUserAituberConfigResponse> GetAppAituberConfigAsync(RM_CloudStreamingApiConfig apiConfig, string aituberId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(aituberId))
        {
            throw new ArgumentException(RM_Loc.T("aituberId が空です。"), nameof(aituberId));
        }

        RM_CloudAituberConfigLookupResult lookupResult = await TryGetAppAituberConfigAsync(apiConfig, aituberId, ct);
        if (!lookupResult.ok)
        {
            throw new InvalidOperationException(lookupResult.errorMessage);
        }

        return lookupResult.response ?? new RM_CloudUserAituberConfigResponse();
    }

    /// <summary>
    /// PUTs the config and returns the server's response body parsed. A null request is replaced
    /// with an empty one, and a blank request.aituberId is filled from the argument, which writes
    /// into the caller's object; a non-blank request.aituberId is sent as is even if it differs
    /// from the id placed in the path.
    /// </summary>
    public static async UniTask<RM_CloudUserAituberConfigResponse> UpsertAppAituberConfigAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        RM_CloudUserAituberConfigUpsertRequest request,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(aituberId))
        {
            throw new ArgumentException(RM_Loc.T("aituberId が空です。"), nameof(aituberId));
        }
        if (request == null)
        {
            request = new RM_CloudUserAituberConfigUpsertRequest();
        }
        if (string.IsNullOrWhiteSpace(request.aituberId))
        {
            request.aituberId = aituberId;
        }

        string path = (apiConfig?.appAituberConfigPathTemplate ?? string.Empty)
            .Replace("{aituberId}", UnityWebRequest.EscapeURL(aituberId.Trim()));
        string json = JsonUtility.ToJson(request);
        RM_CloudStreamingApiResult putResult = await PutJsonAsync(apiConfig, path, json, ct);
        if (!putResult.ok)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(putResult.errorMessage)
                ? RM_Loc.T("キャラ設定の保存に失敗しました: code={0}", putResult.statusCode)
                : putResult.errorMessage);
        }

        RM_CloudUserAituberConfigResponse response = JsonUtility.FromJson<RM_CloudUserAituberConfigResponse>(putResult.rawBody);
        return response ?? new RM_CloudUserAituberConfigResponse();
    }

    /// <summary>
    /// POSTs a stream draft under the character's streams path; a null request is sent as a
    /// serialized empty request, and failures throw as in the other app helpers.
    /// </summary>
    public static async UniTask<RM_CloudUserStreamDraftCreateResponse> CreateAppAituberStreamAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        RM_CloudUserStreamDraftCreateRequest request,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(aituberId))
        {
            throw new ArgumentException(RM_Loc.T("aituberId が空です。"), nameof(aituberId));
        }

        string path = (apiConfig?.appAituberStreamsPathTemplate ?? string.Empty)
            .Replace("{aituberId}", UnityWebRequest.EscapeURL(aituberId.Trim()));
        string json = JsonUtility.ToJson(request ?? new RM_CloudUserStreamDraftCreateRequest());
        RM_CloudStreamingApiResult postResult = await PostJsonAsync(apiConfig, path, json, ct);
        if (!postResult.ok)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(postResult.errorMessage)
                ? RM_Loc.T("配信 draft の作成に失敗しました: code={0}", postResult.statusCode)
                : postResult.errorMessage);
        }

        RM_CloudUserStreamDraftCreateResponse response = JsonUtility.FromJson<RM_CloudUserStreamDraftCreateResponse>(postResult.rawBody);
        return response ?? new RM_CloudUserStreamDraftCreateResponse();
    }

    /// <summary>
    /// Validates before sending and stamps updatedAtIso with the current UTC time in round-trip "o"
    /// format when it is blank; this writes into the caller's request object.
    /// </summary>
    public static async UniTask<RM_CloudStreamingApiResult> UpdateStreamStatusAsync(
        RM_CloudStreamingApiConfig apiConfig,
        RM_CloudStreamStatusUpdateRequest request,
        CancellationToken ct)
    {
        if (request == null)
        {
            return BuildResult(false, 0L, string.Empty, RM_Loc.T("配信状態更新 request が空です。"));
        }
        if (string.IsNullOrWhiteSpace(request.streamId))
        {
            return BuildResult(false, 0L, string.Empty, RM_Loc.T("streamId が空です。"));
        }
        if (string.IsNullOrWhiteSpace(request.updatedAtIso))
        {
            request.updatedAtIso = DateTime.UtcNow.ToString("o");
        }

        string path = (apiConfig?.updateStreamStatusPathTemplate ?? string.Empty)
            .Replace("{streamId}", UnityWebRequest.EscapeURL(request.streamId.Trim()));
        string json = JsonUtility.ToJson(request);
        return await SendJsonAsync(apiConfig, BuildUrl(apiConfig, path), "POST", json, ct);
    }

    /// <summary>
    /// Start and stop differ only in the path template they pass to SendStreamControlAsync.
    /// </summary>
    public static async UniTask<RM_CloudStreamingApiResult> StartStreamAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string streamId,
        RM_CloudStreamControlRequest request,
        CancellationToken ct)
    {
        return await SendStreamControlAsync(apiConfig, streamId, request, apiConfig?.startStreamPathTemplate, ct);
    }

    public static async UniTask<RM_CloudStreamingApiResult> StopStreamAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string streamId,
        RM_CloudStreamControlRequest request,
        CancellationToken ct)
    {
        return await SendStreamControlAsync(apiConfig, streamId, request, apiConfig?.stopStreamPathTemplate, ct);
    }

    /// <summary>
    /// Shared by StartStreamAsync and StopStreamAsync: rejects a blank streamId, substitutes a
    /// default request for null, escapes the id into the template and POSTs the serialized request.
    /// </summary>
    private static async UniTask<RM_CloudStreamingApiResult> SendStreamControlAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string streamId,
        RM_CloudStreamControlRequest request,
        string pathTemplate,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(streamId))
        {
            return BuildResult(false, 0L, string.Empty, RM_Loc.T("streamId が空です。"));
        }
        if (request == null)
        {
            request = new RM_CloudStreamControlRequest();
        }

        string path = (pathTemplate ?? string.Empty)
            .Replace("{streamId}", UnityWebRequest.EscapeURL(streamId.Trim()));
        string json = JsonUtility.ToJson(request);
        return await SendJsonAsync(apiConfig, BuildUrl(apiConfig, path), "POST", json, ct);
    }

    /// <summary>
    /// JSON POST/GET/PUT。下記の理由で一時的な失敗が出た場合は自動でリトライする:
    /// - Sandbox が sleep 中（API ドメイン呼び出しで自動起動する設計のため、1 回目は失敗しても
    ///   数十秒で起動する）
    /// - sandbox-stop / sandbox-start 直後でプロキシがまだ切り替え中
    /// - ネットワーク瞬断 / タイムアウト
    /// </summary>
    private static async UniTask<RM_CloudStreamingApiResult> SendJsonAsync(RM_CloudStreamingApiConfig apiConfig, string url, string method, string json, CancellationToken ct, int timeoutSecOverride = 0)
    {
        // 1 回目実行
        UniTask<RM_CloudStreamingApiResult> firstAttempt = SendJsonOnceAsync(apiConfig, url, method, json, ct, timeoutSecOverride);
        // The first attempt's result is returned as is unless the wake waiter asks for a retry.
        RM_CloudStreamingApiResult result = await firstAttempt;

        // Which failures and methods qualify for a retry is decided by RM_SandboxWakeWaiter; at
        // most one retry is made, and its result replaces the first even if it fails too.
        if (RM_SandboxWakeWaiter.ShouldWaitAndRetry(result, method))
        {
            bool ready = await RM_SandboxWakeWaiter.WaitUntilReadyAsync(apiConfig?.baseUrl, ct);
            // When the wait does not report ready, the first failure is returned without a second
            // request.
            if (ready)
            {
                UniTask<RM_CloudStreamingApiResult> retryTask = SendJsonOnceAsync(apiConfig, url, method, json, ct, timeoutSecOverride);
                result = await retryTask;
            }
        }

        return result;
    }

    /// <summary>
    /// Performs exactly one HTTP exchange. Config, base URL and URL are checked first, so
    /// misconfiguration fails with statusCode 0, no request and no telemetry.
    /// </summary>
    private static async UniTask<RM_CloudStreamingApiResult> SendJsonOnceAsync(RM_CloudStreamingApiConfig apiConfig, string url, string method, string json, CancellationToken ct, int timeoutSecOverride)
    {
        if (apiConfig == null)
        {
            return BuildResult(false, 0L, string.Empty, RM_Loc.T("Cloud streaming API config が未設定です。"));
        }
        if (string.IsNullOrWhiteSpace(apiConfig.baseUrl))
        {
            return BuildResult(false, 0L, string.Empty, RM_Loc.T("Cloud streaming API base URL が未設定です。"));
        }
        if (string.IsNullOrWhiteSpace(url))
        {
            return BuildResult(false, 0L, string.Empty, RM_Loc.T("Cloud streaming API URL が空です。"));
        }

        // テレメトリ用に body バイト数と経過時間を計測。
        byte[] payload = Encoding.UTF8.GetBytes(json ?? string.Empty);
        // Started before the request is built, so the durationMs reported to telemetry covers
        // setup, transfer and frame polling.
        var sw = System.Diagnostics.Stopwatch.StartNew();

        using var req = new UnityWebRequest(url, method);
        req.downloadHandler = new DownloadHandlerBuffer();
        // The effective timeout is the override when positive, else apiConfig.timeoutSec, but
        // never below 15 seconds. Example: override 0 with timeoutSec 5 gives 15; override 60
        // gives 60.
        req.timeout = Mathf.Max(15, timeoutSecOverride > 0 ? timeoutSecOverride : apiConfig.timeoutSec);

        // GET requests carry no body or Content-Type; the payload bytes are still computed, and
        // their length is what telemetry reports as requestBytes.
        if (!string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase))
        {
            req.uploadHandler = new UploadHandlerRaw(payload);
            req.SetRequestHeader("Content-Type", "application/json");
        }

        // The same normalized token is handed to BuildAuthDiagnostic, so the 401 diagnostic
        // describes the header value actually sent.
        string trimmedToken = NormalizeBearerToken(apiConfig.bearerToken);
        if (!string.IsNullOrWhiteSpace(trimmedToken))
        {
            req.SetRequestHeader("Authorization", "Bearer " + trimmedToken);
        }
        if (!string.IsNullOrWhiteSpace(apiConfig.appUserId))
        {
            req.SetRequestHeader("x-origin-user-id", apiConfig.appUserId.Trim());
        }

        // Cancellation aborts the in-flight request from the token's callback, and any exception
        // from Abort is swallowed. Because this registration is declared after req, it is disposed
        // first on return, so the callback is unregistered before the request is disposed.
        using var cancelRegistration = ct.Register(() =>
        {
            try { req.Abort(); } catch { }
        });

        UnityWebRequestAsyncOperation op = req.SendWebRequest();
        // Polls once per Update until done; a false return from YieldOrCanceled is treated as
        // cancellation and returns a failed result with whatever status and body the aborted
        // request holds, without telemetry.
        while (!op.isDone)
        {
            bool shouldCancel = await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct);
            if (!shouldCancel)
            {
                return BuildResult(false, req.responseCode, req.downloadHandler?.text ?? string.Empty, RM_Loc.T("Cloud streaming API リクエストをキャンセルしました。"));
            }
        }

        string rawBody = req.downloadHandler != null ? req.downloadHandler.text : string.Empty;
        // Success needs both Unity's Success result and a status from 200 to 299; a status outside
        // that range fails even when Unity reports Success.
        bool ok = req.result == UnityWebRequest.Result.Success && req.responseCode >= 200 && req.responseCode < 300;
        if (apiConfig.verboseLogging)
        {
            // Verbose logging writes the full URL and response body to the Unity log.
            Debug.Log($"[CloudStreamingClient] method={method} url={url} code={req.responseCode} result={req.result} body={rawBody}");
        }

        // On failure the message combines status code and transport error with the optional
        // serverError and auth suffixes, each of which is empty or begins with its own space.
        string errorMessage = ok
            ? string.Empty
            : RM_Loc.T("Cloud streaming API 失敗: code={0} error={1}{2}{3}", req.responseCode, req.error, ExtractServerErrorMessage(rawBody), BuildAuthDiagnostic(req.responseCode, trimmedToken, apiConfig));
        if (!ok)
        {
            // Telemetry is recorded only for requests that completed and failed; cancelled
            // requests returned earlier and are never tracked.
            TrackRequestFailure(url, method, req.responseCode, req.result.ToString(), req.error, rawBody, payload.Length, sw.ElapsedMilliseconds);
        }
        return BuildResult(ok, req.responseCode, rawBody, errorMessage);
    }

    /// <summary>
    /// Joins base and path with exactly one slash: trailing slashes on the base are dropped and a
    /// leading one is added to the path. Example: a base ending in "/api/" with path "v1/me" ends
    /// in "/api/v1/me". An absolute http(s) path is returned unchanged, ignoring the base; a
    /// missing config or base gives an empty URL, which SendJsonOnceAsync rejects.
    /// </summary>
    private static string BuildUrl(RM_CloudStreamingApiConfig apiConfig, string path)
    {
        if (apiConfig == null || string.IsNullOrWhiteSpace(apiConfig.baseUrl))
        {
            return string.Empty;
        }

        string trimmedBase = apiConfig.baseUrl.Trim().TrimEnd('/');
        string trimmedPath = string.IsNullOrWhiteSpace(path) ? string.Empty : path.Trim();
        if (trimmedPath.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || trimmedPath.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return trimmedPath;
        }
        if (!trimmedPath.StartsWith("/", StringComparison.Ordinal))
        {
            trimmedPath = "/" + trimmedPath;
        }

        return trimmedBase + trimmedPath;
    }

    /// <summary>
    /// API 呼び出し失敗をテレメトリとして記録する。
    /// </summary>
    private static void TrackRequestFailure(string url, string method, long statusCode, string unityResult, string requestError, string body, int requestBytes, long durationMs)
    {
        // Everything runs inside try/catch, so a telemetry problem only logs a warning and never
        // changes the request's result.
        try
        {
            // 内部テレメトリ送信系自体が失敗した場合はスキップ（無限ループ防止）
            if (string.IsNullOrWhiteSpace(url) || url.Contains("/telemetry", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // URL からパス部分のみ抽出（クエリ・ホストは伏せる）
            string path = ExtractPathForTelemetry(url);

            // エラーコードは server 応答の error から抽出できれば使い、なければ HTTP ステータスで代替
            string errorCode = RM_ApiError.ExtractErrorCode(body);
            // Example: no error code in the body and status 503 gives "HTTP_503"; status 0,
            // meaning no HTTP response, gives "NETWORK".
            if (string.IsNullOrWhiteSpace(errorCode))
            {
                errorCode = statusCode > 0 ? $"HTTP_{statusCode}" : "NETWORK";
            }

            // 30 秒以内に同じ失敗（method+path+code）が再発した場合は送信をスキップしてカウンタだけ加算
            string dedupeKey = $"{method} {path} {errorCode}";
            double now = Time.realtimeSinceStartupAsDouble;
            // Trace for one key: a failure at 0s is sent with suppressedCount 0; failures at 10s
            // and 20s only raise the counter to 2; a failure at 35s is past the window from the 0s
            // send, so it is sent with suppressedCount 2 and the counter resets.
            if (LastFailureTelemetryAt.TryGetValue(dedupeKey, out double lastAt)
                && (now - lastAt) < FailureTelemetryThrottleSeconds)
            {
                SuppressedFailureCount[dedupeKey] = SuppressedFailureCount.TryGetValue(dedupeKey, out int n) ? n + 1 : 1;
                return;
            }
            LastFailureTelemetryAt[dedupeKey] = now;
            int suppressed = SuppressedFailureCount.TryGetValue(dedupeKey, out int prev) ? prev : 0;
            SuppressedFailureCount[dedupeKey] = 0;

            // The event carries the host-less path, the derived error code and the transport error
            // text; the raw response body is not included.
            RM_Telemetry.TrackError(
                "api.request_failed",
                errorCode,
                requestError ?? string.Empty,
                ("path", path),
                ("method", method ?? string.Empty),
                ("statusCode", statusCode),
                ("unityResult", unityResult ?? string.Empty),
                ("durationMs", durationMs),
                ("requestBytes", requestBytes),
                ("suppressedCount", suppressed));
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[CloudStreamingClient] 失敗イベントの記録に失敗しました: {ex.Message}");
        }
    }

    /// <summary>URL から scheme+host を取り除いてパスだけ返す。残存機密（クエリ含む）も除去する。</summary>
    private static string ExtractPathForTelemetry(string url)
    {
        // Example: "…://host/v1/streams/abc?after=x" becomes "/v1/streams/abc"; a URL with nothing
        // after the host becomes "/"; a string without "://" keeps its text and only loses the
        // query.
        string s = url ?? string.Empty;
        int schemeIdx = s.IndexOf("://", StringComparison.Ordinal);
        if (schemeIdx >= 0)
        {
            int slashIdx = s.IndexOf('/', schemeIdx + 3);
            s = slashIdx >= 0 ? s.Substring(slashIdx) : "/";
        }
        int q = s.IndexOf('?');
        if (q >= 0)
        {
            s = s.Substring(0, q);
        }
        return s;
    }

    /// <summary>
    /// Null strings become empty so callers can read rawBody and errorMessage without null checks.
    /// </summary>
    private static RM_CloudStreamingApiResult BuildResult(bool ok, long statusCode, string rawBody, string errorMessage)
    {
        return new RM_CloudStreamingApiResult
        {
            ok = ok,
            statusCode = statusCode,
            rawBody = rawBody ?? string.Empty,
            errorMessage = errorMessage ?? string.Empty
        };
    }

    /// <summary>
    /// Same null-to-empty rule as BuildResult; config stays null on every failure path.
    /// </summary>
    private static RM_CloudRunnerConfigResult BuildRunnerResult(bool ok, long statusCode, string rawBody, string errorMessage, RM_CloudRunnerConfig config)
    {
        return new RM_CloudRunnerConfigResult
        {
            ok = ok,
            statusCode = statusCode,
            rawBody = rawBody ?? string.Empty,
            errorMessage = errorMessage ?? string.Empty,
            config = config
        };
    }

    /// <summary>
    /// BearerToken 欄位に格納された値を API 呼び出し用に正規化する。
    /// - 前後の空白を取り除く
    /// - もし誰かが token 欄に "Bearer &lt;jwt&gt;" のように丸ごと入れていた場合は Bearer を取り除く
    /// - 引用符（" / '）で囲まれていたら外す（CLI からの貼り付け漏れ対策）
    /// これにより PowerShell/.env 等で発生する "Authorization: Bearer Bearer ..." のような二重付与を防ぐ。
    /// </summary>
    private static string NormalizeBearerToken(string token)
    {
        // Example: "  Bearer 'abc' " becomes abc. Only one pair of matching outer quotes is
        // removed, and a mismatched pair such as "abc' is left as is.
        string trimmed = token?.Trim() ?? string.Empty;
        if (trimmed.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed.Substring("Bearer ".Length).Trim();
        }
        if (trimmed.Length >= 2)
        {
            if ((trimmed[0] == '"' && trimmed[trimmed.Length - 1] == '"')
                || (trimmed[0] == '\'' && trimmed[trimmed.Length - 1] == '\''))
            {
                trimmed = trimmed.Substring(1, trimmed.Length - 2).Trim();
            }
        }
        return trimmed;
    }

    /// <summary>
    /// Returns " serverError=" plus the error field when the body is JSON with a non-blank error,
    /// else empty; a non-JSON body such as HTML makes FromJson throw, which is caught.
    /// </summary>
    private static string ExtractServerErrorMessage(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return string.Empty;
        }

        try
        {
            ServerErrorResponse response = JsonUtility.FromJson<ServerErrorResponse>(body);
            return string.IsNullOrWhiteSpace(response?.error) ? string.Empty : " serverError=" + response.error;
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Built only for 401 responses. It decodes the token payload locally and reports token_use,
    /// client_id or else aud, sub, iss, the expiry and the configured appUserId, each with a
    /// placeholder when missing, so a rejection can be matched against the token's own claims.
    /// </summary>
    private static string BuildAuthDiagnostic(long statusCode, string bearerToken, RM_CloudStreamingApiConfig apiConfig)
    {
        if (statusCode != 401L)
        {
            return string.Empty;
        }
        if (string.IsNullOrWhiteSpace(bearerToken))
        {
            return " auth=missing-bearer-token";
        }

        string[] parts = bearerToken.Split('.');
        if (parts.Length != 3)
        {
            return string.Format(" auth=non-jwt-token length={0}", bearerToken.Length);
        }

        JwtPayload payload;
        string decodeError;
        if (!TryDecodeJwtPayload(parts[1], out payload, out decodeError))
        {
            return " auth=jwt-payload-unreadable error=" + decodeError;
        }

        string tokenUse = string.IsNullOrWhiteSpace(payload.token_use) ? "<missing>" : payload.token_use.Trim();
        string audience = FirstNonEmpty(payload.client_id, payload.aud, "<missing>");
        string subject = FirstNonEmpty(payload.sub, "<missing>");
        string issuer = FirstNonEmpty(payload.iss, "<missing>");
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // secondsLeft is negative for an expired token; long.MinValue only marks a missing exp and
        // is never printed, because that branch prints "exp=<missing>" instead.
        long secondsLeft = payload.exp > 0L ? payload.exp - now : long.MinValue;
        string expiry = payload.exp > 0L
            ? string.Format("expUtc={0:yyyy-MM-ddTHH:mm:ssZ} secondsLeft={1}", DateTimeOffset.FromUnixTimeSeconds(payload.exp).UtcDateTime, secondsLeft)
            : "exp=<missing>";
        string appUserId = string.IsNullOrWhiteSpace(apiConfig?.appUserId) ? "<empty>" : apiConfig.appUserId.Trim();

        return " auth=jwt token_use=" + tokenUse + " client=" + audience + " sub=" + subject + " iss=" + issuer + " " + expiry + " appUserId=" + appUserId;
    }

    /// <summary>
    /// error receives only the exception's type name, e.g. FormatException for bad Base64, not its
    /// message; false is also returned when FromJson yields null.
    /// </summary>
    private static bool TryDecodeJwtPayload(string payloadBase64Url, out JwtPayload payload, out string error)
    {
        payload = null;
        error = string.Empty;
        try
        {
            string json = Encoding.UTF8.GetString(DecodeBase64Url(payloadBase64Url));
            payload = JsonUtility.FromJson<JwtPayload>(json);
            return payload != null;
        }
        catch (Exception ex)
        {
            error = ex.GetType().Name;
            return false;
        }
    }

    /// <summary>
    /// Converts Base64Url to standard Base64 and restores padding. Example: a 10-character segment
    /// has remainder 2, so two '=' are added; a remainder of 1 gets three, which
    /// Convert.FromBase64String rejects with a FormatException that TryDecodeJwtPayload catches.
    /// </summary>
    private static byte[] DecodeBase64Url(string value)
    {
        string base64 = (value ?? string.Empty).Replace('-', '+').Replace('_', '/');
        int mod = base64.Length % 4;
        if (mod > 0)
        {
            base64 = base64.PadRight(base64.Length + (4 - mod), '=');
        }
        return Convert.FromBase64String(base64);
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or empty when there is none; the callers here
    /// pass "&lt;missing&gt;" last, so their result is never empty.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        if (values == null)
        {
            return string.Empty;
        }

        foreach (string value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }
        return string.Empty;
    }

    /// <summary>
    /// Field names match the JWT claim keys so JsonUtility can fill them; absent claims stay null
    /// or 0, and exp is read as Unix seconds.
    /// </summary>
    [Serializable]
    private sealed class JwtPayload
    {
        public string token_use;
        public string client_id;
        public string aud;
        public string sub;
        public string iss;
        public long exp;
    }

    /// <summary>
    /// Only the top-level "error" string is read from failure bodies; any other fields are ignored.
    /// </summary>
    [Serializable]
    private sealed class ServerErrorResponse
    {
        public string error;
    }
}
