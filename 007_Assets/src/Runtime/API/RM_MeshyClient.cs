/*
 * Wraps the REST calls of a remote 3D-generation service for Unity. It starts image-to-3D,
 * multi-image-to-3D, image-to-image, rigging and animation tasks with JSON POSTs, then polls each
 * task's status endpoint with GETs until the task reaches a terminal state, times out or is
 * canceled. Start methods return a task id or null, and poll methods return an ok flag, an
 * upper-cased status and result URLs; the combined methods chain start, poll and
 * RM_RuntimeDownloader.DownloadGlbAsync to save GLB files locally. URLs, the API key, timeouts,
 * poll interval and the logging flag all come from the RM_MeshySettings passed into each networked
 * call. Most failures are logged and reported as null or as statuses such as NO_API_KEY, TIMEOUT
 * and CANCELED rather than thrown.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using RuntimeMeshy.MeshyTypes;

/// <summary>
/// The class has no fields, so calls share no state except the settings object each caller passes
/// in.
/// </summary>
public static class RM_MeshyClient
{
    /// <summary>
    /// Logs the status code, the result and the body of a finished request, only when settings is
    /// non-null and verboseApiLogging is set. The body is read only in that case, and "&lt;no
    /// body&gt;" is printed when no download handler is attached.
    /// </summary>
    private static void LogApi(RM_MeshySettings settings, string tag, UnityWebRequest req)
    {
        if (settings != null && settings.verboseApiLogging)
        {
            var body = req.downloadHandler != null ? req.downloadHandler.text : "<no body>";
            Debug.Log($"[MeshyClient][{tag}] code={req.responseCode} result={req.result} body={body}");
        }
    }

    /// <summary>
    /// ① 画像から3D生成（POST /image-to-3d）
    /// </summary>
    public static async UniTask<string> StartImageTo3DFromFileAsync(
        string imagePath,
        RM_MeshyCreateOptions options,
        RM_MeshySettings settings,
        CancellationToken ct)
    {
        // A null settings throws at once. Later problems (missing file, no key, HTTP failure or
        // parse failure) are logged and returned as null.
        if (settings == null) throw new ArgumentNullException(nameof(settings));

        // The image is inlined into the request as a data URI, so it must exist as a local file
        // before the read below.
        if (string.IsNullOrEmpty(imagePath) || !File.Exists(imagePath))
        {
            Debug.LogError($"[MeshyClient] 画像が見つかりません: {imagePath}");
            return null;
        }

        // The key is fetched once per call, and an empty key stops the call before any request is
        // built.
        string apiKey = settings.GetApiKey();
        if (string.IsNullOrEmpty(apiKey))
        {
            Debug.LogError("[MeshyClient] APIキーが設定されていません。");
            return null;
        }

        string url = settings.BuildCreateUrl();
        // The whole image is read and Base64-encoded in memory, so the image text in the JSON body
        // is about 4/3 of the file size. A 3 MB PNG gives about 4 MB of text.
        string imageRefForRequest = BuildDataUriFromFile(imagePath);
        // Each field falls back to the listed default when options is null, or when that option
        // value itself is null. With options null, for example, the request asks for a textured,
        // PBR, remeshed "standard" model with triangle topology and target_polycount 60000.
        string body = RM_MeshyJson.ToJson(new RM_MeshyCreateRequest
        {
            image_url = imageRefForRequest,
            prompt = options?.prompt ?? string.Empty,
            model_type = options?.model_type ?? "standard",
            should_texture = options?.should_texture ?? true,
            enable_pbr = options?.enable_pbr ?? true,
            should_remesh = options?.should_remesh ?? true,
            symmetry_mode = options?.symmetry_mode ?? "auto",
            topology = options?.topology ?? "triangle",
            target_polycount = options?.target_polycount ?? 60000,
            pose_mode = options?.pose_mode ?? string.Empty,
            ai_model = options?.ai_model ?? "latest",
            image_enhancement = options?.image_enhancement ?? true,
            remove_lighting = options?.remove_lighting ?? true,
            moderation = options?.moderation ?? false
        });

        // The using disposes the request on every return path below, including cancellation and
        // parse failure.
        using (var req = new UnityWebRequest(url, "POST"))
        {
            byte[] jsonBytes = Encoding.UTF8.GetBytes(body);
            req.uploadHandler = new UploadHandlerRaw(jsonBytes);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", $"Bearer {apiKey}");
            // UnityWebRequest.timeout is in seconds, so a create call gets up to 60 s before it
            // fails with a timeout error.
            req.timeout = 60;

            // Registering Abort on the token stops the transfer as soon as cancellation is
            // requested. The empty catch keeps an abort on an already finished request from
            // escaping the callback. This registration is disposed before the request's own using
            // ends, so the callback cannot run on a disposed request afterwards.
            using (ct.Register(() => { try { req.Abort(); } catch { } }))
            {
                // The operation is awaited by yielding once per Update frame, which lets the
                // helper check the token every frame. When the helper reports false, the method
                // returns null without reading any response.
                var op = req.SendWebRequest();
                while (!op.isDone)
                    if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
                        return null;
                // Logging happens before the success check, so failed responses are also visible
                // when verbose logging is on.
                LogApi(settings, "image-to-3d:create", req);

                // Any non-success result, such as a connection error, an HTTP error status, a data
                // processing error or an abort, ends the call here with null. Creates are not
                // retried.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"[MeshyClient] Create失敗: code={req.responseCode} error={req.error}");
                    return null;
                }
                try
                {
                    // GetAnyId decides which id field of the response is used. A body that parses
                    // but holds no id counts as a failure, the same as one that does not parse.
                    var resp = RM_MeshyJson.FromJson<RM_MeshyCreateResponse>(req.downloadHandler.text);
                    // Unlike LogApi, this line runs whenever the body parses, so the full create
                    // response reaches the console even with verbose logging off.
                    Debug.Log($"[MeshyClient] Createレスポンス: {req.downloadHandler.text}");
                    var id = resp?.GetAnyId();
                    if (string.IsNullOrEmpty(id))
                    {
                        Debug.LogError("[MeshyClient] CreateレスポンスにIDがありません。");
                        return null;
                    }
                    return id;
                }
                catch (Exception ex)
                {
                    // Only the exception message is logged, not the body that failed to parse.
                    Debug.LogError($"[MeshyClient] Createレスポンスの解析に失敗: {ex.Message}");
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// ② ステータスをポーリングしてGLB URLを取得（SUCCEEDED/FAILED/CANCELED/TIMEOUT）
    /// </summary>
    public static async UniTask<(bool ok, string status, string glbUrl)> PollUntilCompletedAsync(
        string id,
        RM_MeshySettings settings,
        IProgress<float> progress,
        CancellationToken ct)
    {
        // settings is dereferenced here without a null check, so callers must pass a non-null
        // object.
        string apiKey = settings.GetApiKey();
        if (string.IsNullOrEmpty(apiKey)) return (false, "NO_API_KEY", null);

        // realtimeSinceStartup is unscaled time, so the overall deadline keeps running while
        // Time.timeScale is 0.
        float t0 = Time.realtimeSinceStartup;
        // The bar is reset to 0 before the first request, so stale progress from an earlier task
        // is cleared.
        progress?.Report(0);

        while (true)
        {
            // Cancellation and the deadline are checked only at the top of each round. A round
            // that starts just before the deadline can still spend a 30 s request plus one poll
            // interval. With overallTimeoutSec 300 and pollIntervalSec 5, for example, the last
            // status may arrive about 335 s after the start.
            if (ct.IsCancellationRequested) return (false, "CANCELED", null);
            if (Time.realtimeSinceStartup - t0 > settings.overallTimeoutSec) return (false, "TIMEOUT", null);

            // The status URL is rebuilt every round from the id, which is passed through
            // unchecked.
            string url = settings.BuildStatusUrl(id);
            using (var req = UnityWebRequest.Get(url))
            {
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Authorization", $"Bearer {apiKey}");
                req.timeout = 30;

                using (ct.Register(() => { try { req.Abort(); } catch { } }))
                {
                    var op = req.SendWebRequest();
                    while (!op.isDone)
                        if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
                            return (false, "CANCELED", null);

                    LogApi(settings, "image-to-3d:status", req);
                    // A failed status request only logs a warning. The loop falls through to the
                    // delay and asks again, so transient network or server errors are retried
                    // until the overall deadline.
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning($"[MeshyClient] Status失敗: code={req.responseCode} error={req.error}");
                    }
                    else
                    {
                        RM_MeshyTaskStatusResponse stat = null;
                        // A body that fails to parse leaves stat null, which is handled like an
                        // HTTP failure: wait, then poll again.
                        try { stat = RM_MeshyJson.FromJson<RM_MeshyTaskStatusResponse>(req.downloadHandler.text); }
                        catch (Exception ex) { Debug.LogWarning("[MeshyClient] Status JSON解析失敗: " + ex.Message); }

                        if (stat != null)
                        {
                            // Status is upper-cased and null becomes empty, so "succeeded" and
                            // "SUCCEEDED" match alike. Any status not listed below, such as a
                            // pending or in-progress one, keeps the loop running.
                            var st = (stat.status ?? string.Empty).ToUpperInvariant();
                            // Progress may arrive as a 0–1 fraction or a 0–100 percentage. Values
                            // above 1 are divided by 100 and the result is clamped, so 45 becomes
                            // 0.45 and is reported as 0.315 after the 0.7 scale. A value of
                            // exactly 1 stays the fraction 1.0.
                            var p01 = Mathf.Clamp01(stat.progress > 1f ? stat.progress / 100f : stat.progress);
                            progress?.Report(p01 * 0.7f); // 70%まで生成系で使う

                            // Three spellings count as success. A success without a GLB URL is
                            // returned as not ok with status NO_GLB_URL, so this method never
                            // pairs ok with an empty URL.
                            if (st == "SUCCEEDED" || st == "SUCCESS" || st == "COMPLETED")
                            {
                                var glb = stat.GetGlbUrlOrNull();
                                if (!string.IsNullOrEmpty(glb))
                                {
                                    // Reporting 0.7 marks the generation stage as done and leaves
                                    // 0.7–1.0 for the download mapped in GenerateAndDownloadAsync.
                                    progress?.Report(1f * 0.7f);
                                    return (true, st, glb);
                                }
                                return (false, "NO_GLB_URL", null);
                            }
                            // Only FAILED and ERROR end the loop as failures. Any other status,
                            // including a service-side CANCELED, keeps polling until the deadline.
                            if (st == "FAILED" || st == "ERROR")
                            {
                                return (false, st, null);
                            }
                        }
                    }

                    // The loop waits pollIntervalSec between rounds, also after a failed or
                    // unparseable request. A cancel during the wait returns CANCELED instead of
                    // throwing.
                    if (!await UniTaskCancelHelpers.DelayOrCanceled(
                            TimeSpan.FromSeconds(settings.pollIntervalSec), ct))
                        return (false, "CANCELED", null);
                }
            }
        }
    }

    /// <summary>
    /// ③ 画像→3D生成の一括（開始→ポーリング→ダウンロード）
    /// </summary>
    public static async UniTask<string> GenerateAndDownloadAsync(
        string imagePath,
        RM_MeshyCreateOptions options,
        RM_MeshySettings settings,
        IProgress<float> progress,
        CancellationToken ct)
    {
        // 1) 開始
        string id = await StartImageTo3DFromFileAsync(imagePath, options, settings, ct);
        // Start failures have already been logged inside the start method, so this returns null
        // without another message.
        if (string.IsNullOrEmpty(id)) return null;

        // 2) ポーリング
        var (ok, status, glbUrl) = await PollUntilCompletedAsync(id, settings, progress, ct);
        // A non-ok result or an empty URL both count as failure, and the status (for example
        // TIMEOUT, FAILED or NO_GLB_URL) goes into the log.
        if (!ok || string.IsNullOrEmpty(glbUrl))
        {
            Debug.LogError("[MeshyClient] 生成失敗 status=" + status);
            return null;
        }

        // 3) ダウンロード
        var dlProgress = new Progress<float>(p =>
        {
            // 70% まで生成に使っていたので、残り30%を DL へ
            progress?.Report(0.7f + 0.3f * Mathf.Clamp01(p));
        });
        // The downloader's 0–1 progress is mapped onto 0.7–1.0 so the bar continues from where
        // polling stopped; a download at 0.5 reports 0.85. Progress<T> calls the callback through
        // the synchronization context captured when it was built, so reports can arrive a little
        // after the downloader sends them. The file is named "meshy_" plus the task id, and
        // whatever the downloader returns is passed through.
        string savedPath = await RM_RuntimeDownloader.DownloadGlbAsync(glbUrl, fileName: "meshy_" + id, progress: dlProgress, ct: ct);
        return savedPath;
    }

    /// <summary>
    /// 画像 → data URI
    /// </summary>
    public static string BuildDataUriFromFile(string imagePath)
    {
        // File.ReadAllBytes throws for a missing or unreadable path. This helper has no existence
        // check of its own, so callers that skip File.Exists get the exception.
        var bytes = File.ReadAllBytes(imagePath);
        // The MIME type comes from the extension only, never from the file content.
        var mime = GuessMime(Path.GetExtension(imagePath)); // "image/png" など
        return BuildDataUriFromBytes(bytes, mime);
    }

    /// <summary>
    /// Builds "data:&lt;mime&gt;;base64,&lt;payload&gt;". A null array is encoded as empty, giving
    /// a URI with no payload. Every 3 bytes become 4 Base64 characters, so a 300 000-byte image
    /// yields a 400 000-character payload.
    /// </summary>
    public static string BuildDataUriFromBytes(byte[] bytes, string mime = "image/png")
    {
        string b64 = Convert.ToBase64String(bytes ?? Array.Empty<byte>());
        return $"data:{mime};base64,{b64}";
    }

    public static string BuildDataUriFromTexture(Texture2D texture)
    {
        // EncodeToPNG needs a texture whose pixels are readable on the CPU. The result is labelled
        // image/png whatever the texture's source format was.
        if (texture == null) throw new ArgumentNullException(nameof(texture));
        return BuildDataUriFromBytes(texture.EncodeToPNG(), "image/png");
    }

    private static string GuessMime(string ext)
    {
        // A null or empty extension, as for a path without one, is labelled image/png.
        if (string.IsNullOrEmpty(ext)) return "image/png";
        // The leading dot is stripped and case is ignored, so ".JPG" becomes "jpg" and maps to
        // image/jpeg. An extension not listed, such as ".gif", is labelled image/png whatever the
        // file holds.
        ext = ext.TrimStart('.').ToLowerInvariant();
        switch (ext)
        {
            case "jpg":
            case "jpeg": return "image/jpeg";
            case "png": return "image/png";
            case "webp": return "image/webp";
            case "bmp": return "image/bmp";
            // This is the one non-image type, returned for .glb paths.
            case "glb": return "model/gltf-binary";
            default: return "image/png";
        }
    }

    /// <summary>
    /// ① 既存のローカルGLBを使ってリギング開始 → taskId を返す
    /// body に model_url / inputTaskId (Meshy 生成タスク) / glbPath (ローカルGLB、data URI) のいずれかを使用
    /// </summary>
    public static async UniTask<string> StartRiggingFromLocalGlbAsync(
        string glbPath,
        float heightMeters,
        RM_MeshySettings settings,
        CancellationToken ct,
        string inputTaskId = null,
        string modelUrl = null)
    {
        // The local file is required only when both inputTaskId and modelUrl are blank. With
        // either of them set, glbPath may be missing or null.
        if (string.IsNullOrWhiteSpace(inputTaskId) && string.IsNullOrWhiteSpace(modelUrl))
        {
            if (string.IsNullOrEmpty(glbPath) || !File.Exists(glbPath))
            {
                Debug.LogError($"[MeshyClient] GLBが見つかりません: {glbPath}");
                return null;
            }
        }

        // Like the other start methods, a missing key stops the call before any file is read or
        // request is sent.
        var apiKey = settings.GetApiKey();
        if (string.IsNullOrEmpty(apiKey))
        {
            Debug.LogError("[MeshyClient] APIキー未設定");
            return null;
        }

        // The create URL is resolved once and shared by both attempts below.
        var uri = settings.BuildCreateRiggingUrl();

        // Picks exactly one source for the rigging input, in a fixed order. With preferInputTask
        // true the order is inputTaskId, then modelUrl, then the local file; with false, modelUrl
        // comes before inputTaskId. When both ids are set, the first call sends input_task_id and
        // the retry sends model_url. The GLB file is read only when both are blank.
        RM_MeshyRiggingCreateRequest BuildBody(bool preferInputTask)
        {
            // height_meters is sent unchanged in every form of the body.
            var b = new RM_MeshyRiggingCreateRequest { height_meters = heightMeters };

            if (preferInputTask && !string.IsNullOrWhiteSpace(inputTaskId))
            {
                b.input_task_id = inputTaskId;
                return b;
            }

            if (!string.IsNullOrWhiteSpace(modelUrl))
            {
                b.model_url = modelUrl;
                return b;
            }

            if (!string.IsNullOrWhiteSpace(inputTaskId))
            {
                b.input_task_id = inputTaskId;
                return b;
            }

            // The whole GLB is read into memory and inlined as a data URI labelled
            // application/octet-stream, so a 10 MB model adds about 13.3 MB of text to the JSON.
            // This read relies on the existence check at the top of the method.
            var bytes = File.ReadAllBytes(glbPath);
            b.model_url = BuildDataUriFromBytes(bytes, "application/octet-stream");
            return b;
        }

        // Sends one create request and extracts a task id. It returns null on cancellation, on an
        // HTTP failure or for a body without an id, and it uses uri, apiKey, settings and ct from
        // the enclosing method.
        async UniTask<string> SendCreate(RM_MeshyRiggingCreateRequest body)
        {
            var json = RM_MeshyJson.ToJson(body);

            using (var req = new UnityWebRequest(uri, "POST"))
            {
                req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(json));
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Content-Type", "application/json");
                req.SetRequestHeader("Authorization", "Bearer " + apiKey);
                req.timeout = 60;

                using (ct.Register(() => { try { req.Abort(); } catch { } }))
                {
                    var op = req.SendWebRequest();
                    while (!op.isDone)
                        if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
                            return null;
                    // The tag "rigging:create" marks this response in the verbose log.
                    LogApi(settings, "rigging:create", req);

                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogError($"[MeshyClient] Rigging作成失敗: code={req.responseCode} error={req.error}");
                        return null;
                    }

                    try
                    {
                        // The first parse assumes a wrapped result shape. If that throws or yields
                        // no id, the second parse reads the same text as a rigging status object,
                        // so either shape is accepted.
                        var resp = RM_MeshyJson.FromJson<RM_MeshyStringResultResponse>(req.downloadHandler.text);
                        var anyId = resp?.GetAnyId();
                        if (!string.IsNullOrEmpty(anyId)) return anyId;
                    }
                    catch { /* 次へ */ }

                    try
                    {
                        // ラップされていない可能性にも対応
                        var alt = RM_MeshyJson.FromJson<RM_MeshyRiggingStatusResponse>(req.downloadHandler.text);
                        var altId = alt?.GetAnyId();
                        if (!string.IsNullOrEmpty(altId)) return altId;
                    }
                    catch { /* 下でログ */ }

                    // This is reached when neither shape produced an id, whether the parses threw
                    // or simply found nothing.
                    Debug.LogError("[MeshyClient] Rigging作成レスポンスにIDが見つかりませんでした。");
                    return null;
                }
            }
        }

        // The first attempt prefers the input task id whenever one is given.
        var firstId = await SendCreate(BuildBody(true));
        if (!string.IsNullOrEmpty(firstId)) return firstId;

        // A second attempt, now with model_url, is made only when both inputTaskId and modelUrl
        // were supplied. If only one source was given, or the local file was used, a failed first
        // attempt is final.
        if (!string.IsNullOrWhiteSpace(modelUrl) && !string.IsNullOrWhiteSpace(inputTaskId))
        {
            Debug.LogWarning("[MeshyClient] input_task_id での rigging 開始に失敗したため、model_url で再試行します。");
            return await SendCreate(BuildBody(false));
        }

        return null;
    }

    /// <summary>
    /// ② リギングの完了をポーリング → {ok,status,riggedUrl,basicAnimUrl}
    /// </summary>
    public static async UniTask<(bool ok, string status, string riggedUrl, string basicAnimUrl)>
        PollRiggingAsync(
            string rigTaskId,
            RM_MeshySettings settings,
            IProgress<float> progress,
            CancellationToken ct)
    {
        // A thin wrapper that drops the FBX URLs of the detailed result, for callers that
        // deconstruct a tuple.
        var r = await PollRiggingDetailedAsync(rigTaskId, settings, progress, ct);
        return (r.ok, r.status, r.riggedUrl, r.basicAnimUrl);
    }
    /// <summary>
    /// Mutable result of PollRiggingDetailedAsync. ok and status are set on every return; the four
    /// URL fields are filled only on success, and any of them can still be null when the status
    /// response lacks that asset.
    /// </summary>
    public class RiggingPollResult
    {
        public bool ok;
        public string status;
        public string riggedUrl;
        public string basicAnimUrl;
        public string riggedFbxUrl;
        public string walkingFbxUrl;
    }

    /// <summary>
    /// ② リギング完了待ち（詳細結果：riggedFbxUrl / walkingFbxUrl を含む）
    /// </summary>
    public static async UniTask<RiggingPollResult>
        PollRiggingDetailedAsync(
            string rigTaskId,
            RM_MeshySettings settings,
            IProgress<float> progress,
            CancellationToken ct)
    {
        // settings is dereferenced without a null check; a missing key returns status NO_API_KEY
        // before any request is sent.
        var apiKey = settings.GetApiKey();
        if (string.IsNullOrEmpty(apiKey))
            return new RiggingPollResult { ok = false, status = "NO_API_KEY" };

        var t0 = Time.realtimeSinceStartup;
        progress?.Report(0);

        while (true)
        {
            if (ct.IsCancellationRequested)
                return new RiggingPollResult { ok = false, status = "CANCELED" };
            // The same deadline rule as the generation poll applies: it is checked only at the
            // start of each round, on unscaled time.
            if (Time.realtimeSinceStartup - t0 > settings.overallTimeoutSec)
                return new RiggingPollResult { ok = false, status = "TIMEOUT" };

            string url = settings.BuildGetRiggingUrl(rigTaskId);
            using (var req = UnityWebRequest.Get(url))
            {
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Authorization", "Bearer " + apiKey);
                req.timeout = 30;

                using (ct.Register(() => { try { req.Abort(); } catch { } }))
                {
                    var op = req.SendWebRequest();
                    while (!op.isDone)
                        if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
                            return new RiggingPollResult { ok = false, status = "CANCELED" };
                    LogApi(settings, "rigging:status", req);

                    // A failed status request only logs a warning and the loop polls again after
                    // the delay.
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning($"[MeshyClient] Rigging status失敗: code={req.responseCode} error={req.error}");
                    }
                    else
                    {
                        RM_MeshyRiggingStatusResponse stat = null;
                        // A parse failure leaves stat null, so this round counts as a miss and
                        // polling continues.
                        try { stat = RM_MeshyJson.FromJson<RM_MeshyRiggingStatusResponse>(req.downloadHandler.text); }
                        catch (Exception ex) { Debug.LogWarning("[MeshyClient] Rigging JSON解析失敗: " + ex.Message); }

                        if (stat != null)
                        {
                            // Status matching ignores case, and a null status becomes empty and
                            // keeps the loop running.
                            var st = (stat.status ?? string.Empty).ToUpperInvariant();
                            // Percentages above 1 are scaled to fractions and clamped. Rigging
                            // fills 0–0.8 of the bar, so 50 reports 0.4; PollAnimationAsync then
                            // covers 0.8–1.0.
                            var p01 = Mathf.Clamp01(stat.progress > 1f ? stat.progress / 100f : stat.progress);
                            progress?.Report(p01 * 0.8f);

                            // Success returns ok even when no URL was found. Each getter on the
                            // status response yields a URL or null, and callers must check the
                            // ones they need.
                            if (st == "SUCCEEDED" || st == "SUCCESS" || st == "COMPLETED")
                            {
                                return new RiggingPollResult
                                {
                                    ok = true,
                                    status = st,
                                    riggedUrl = stat.GetRiggedUrlOrNull(),
                                    basicAnimUrl = stat.GetAnyBasicAnimUrl(),
                                    riggedFbxUrl = stat.GetRiggedFbxUrlOrNull(),
                                    walkingFbxUrl = stat.GetWalkingFbxUrlOrNull()
                                };
                            }
                            // Only FAILED and ERROR are terminal failures here; any other status
                            // keeps polling until the deadline.
                            if (st == "FAILED" || st == "ERROR")
                            {
                                return new RiggingPollResult { ok = false, status = st };
                            }
                        }
                    }

                    // The wait between rounds can also be cut short by cancellation, which returns
                    // CANCELED.
                    if (!await UniTaskCancelHelpers.DelayOrCanceled(
                            TimeSpan.FromSeconds(settings.pollIntervalSec), ct))
                        return new RiggingPollResult { ok = false, status = "CANCELED" };
                }
            }
        }
    }

    /// <summary>
    /// ③ アニメーション生成開始 → animTaskId
    /// </summary>
    public static async UniTask<string> StartAnimationAsync(
        string rigTaskId,
        int actionId,
        RM_MeshySettings settings,
        CancellationToken ct)
    {
        // rigTaskId and actionId are sent unchecked. The meaning of actionId is defined by the
        // service, not by this code.
        var apiKey = settings.GetApiKey();
        if (string.IsNullOrEmpty(apiKey))
        {
            Debug.LogError("[MeshyClient] APIキー未設定");
            return null;
        }

        var uri = settings.BuildCreateAnimationUrl();
        // The body carries only the rig task id and the action id.
        var body = RM_MeshyJson.ToJson(new RM_MeshyAnimationCreateRequest
        {
            rig_task_id = rigTaskId,
            action_id = actionId
        });

        using (var req = new UnityWebRequest(uri, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(body));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", "Bearer " + apiKey);
            // The create call gets a 60 s timeout, like the other creates.
            req.timeout = 60;

            using (ct.Register(() => { try { req.Abort(); } catch { } }))
            {
                var op = req.SendWebRequest();
                while (!op.isDone)
                    if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
                        return null;
                LogApi(settings, "animations:create", req);

                // An HTTP failure ends the call with null; there is no retry.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"[MeshyClient] Animation作成失敗: code={req.responseCode} error={req.error}");
                    return null;
                }

                try
                {
                    // The same two-shape id lookup as the rigging create, with the animation
                    // status shape as the fallback.
                    var resp = RM_MeshyJson.FromJson<RM_MeshyStringResultResponse>(req.downloadHandler.text);
                    var anyId = resp?.GetAnyId();
                    if (!string.IsNullOrEmpty(anyId)) return anyId;
                }
                catch { /* 次へ */ }

                try
                {
                    var alt = RM_MeshyJson.FromJson<RM_MeshyAnimationStatusResponse>(req.downloadHandler.text);
                    var altId = alt?.GetAnyId();
                    if (!string.IsNullOrEmpty(altId)) return altId;
                }
                catch { /* 失敗は下でログ */ }

                Debug.LogError("[MeshyClient] Animation作成レスポンスにIDが見つかりませんでした。");
                return null;
            }
        }
    }

    /// <summary>
    /// ④ アニメーションの完了待ち → {ok, status, animGlbUrl}
    /// </summary>
    public static async UniTask<(bool ok, string status, string animGlbUrl)>
        PollAnimationAsync(
            string animTaskId,
            RM_MeshySettings settings,
            IProgress<float> progress,
            CancellationToken ct)
    {
        var apiKey = settings.GetApiKey();
        if (string.IsNullOrEmpty(apiKey)) return (false, "NO_API_KEY", null);

        // Unlike the other pollers this one never reports 0 first, so the bar stays where rigging
        // left it until the first parsed status arrives.
        var t0 = Time.realtimeSinceStartup;

        while (true)
        {
            if (ct.IsCancellationRequested) return (false, "CANCELED", null);
            // The deadline counts from the start of this poll only, not from the rigging poll
            // before it.
            if (Time.realtimeSinceStartup - t0 > settings.overallTimeoutSec) return (false, "TIMEOUT", null);

            string url = settings.BuildGetAnimationUrl(animTaskId);
            using (var req = UnityWebRequest.Get(url))
            {
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Authorization", "Bearer " + apiKey);
                req.timeout = 30;

                using (ct.Register(() => { try { req.Abort(); } catch { } }))
                {
                    var op = req.SendWebRequest();
                    while (!op.isDone)
                        if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
                            return (false, "CANCELED", null);
                    LogApi(settings, "animations:status", req);

                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning($"[MeshyClient] Animation status失敗: code={req.responseCode} error={req.error}");
                    }
                    else
                    {
                        RM_MeshyAnimationStatusResponse stat = null;
                        try { stat = RM_MeshyJson.FromJson<RM_MeshyAnimationStatusResponse>(req.downloadHandler.text); }
                        catch (Exception ex) { Debug.LogWarning("[MeshyClient] Animation JSON解析失敗: " + ex.Message); }

                        if (stat != null)
                        {
                            var st = (stat.status ?? string.Empty).ToUpperInvariant();
                            var p = Mathf.Clamp01(stat.progress > 1f ? stat.progress / 100f : stat.progress);
                            // Animation progress is mapped onto 0.8–1.0, continuing after the
                            // rigging range, so 30 becomes 0.3 and is reported as 0.86.
                            progress?.Report(0.8f + p * 0.2f);

                            // Success is returned as ok even if GetAnimationUrlOrNull gives null.
                            // The combined methods check the URL themselves.
                            if (st == "SUCCEEDED" || st == "SUCCESS" || st == "COMPLETED")
                            {
                                var animUrl = stat.GetAnimationUrlOrNull();
                                return (true, st, animUrl);
                            }
                            if (st == "FAILED" || st == "ERROR")
                            {
                                return (false, st, null);
                            }
                        }
                    }

                    if (!await UniTaskCancelHelpers.DelayOrCanceled(
                            TimeSpan.FromSeconds(settings.pollIntervalSec), ct))
                        return (false, "CANCELED", null);
                }
            }
        }
    }

    /// <summary>
    /// （便利メソッド）ローカルGLB → リグ → （保存）→ 任意でアニメ作成まで
    /// 返り値は保存したGLBのローカルパス（doAnimate=false の場合はリグ済みGLB）
    /// </summary>
    public static async UniTask<string> RigAndMaybeAnimateLocalGlbAsync(
        string glbPath,
        RM_MeshySettings settings,
        bool doAnimate,
        int actionId,
        float heightMeters,
        IProgress<float> progress,
        CancellationToken ct)
    {
        // 1) リグ開始
        var genTaskId = TryExtractMeshyGenTaskIdFromPath(glbPath);
        // The generation task id comes only from a file name in meshy_gen_<id> form. When one is
        // found it is sent as input_task_id and the local file is neither checked nor read;
        // otherwise the GLB at glbPath is uploaded inline. Because modelUrl is null, a failed
        // attempt is not retried.
        var rigId = await StartRiggingFromLocalGlbAsync(glbPath, heightMeters, settings, ct, inputTaskId: genTaskId, modelUrl: null);
        // Failures inside the start method are already logged, so this returns null quietly.
        if (string.IsNullOrEmpty(rigId)) return null;

        // 2) リグ完了待ち
        var (ok, status, riggedUrl, basePreview) = await PollRiggingAsync(rigId, settings, progress, ct);
        // Only ok is checked here; the URLs are checked below.
        if (!ok)
        {
            Debug.LogError("[MeshyClient] リギング失敗 status=" + status);
            return null;
        }

        // ?? falls back to the basic animation URL only when the rigged URL is null. An empty
        // rigged URL is kept and is then rejected by the check below.
        string animUrl = riggedUrl ?? basePreview;
        if (string.IsNullOrEmpty(animUrl))
        {
            Debug.LogError("[MeshyClient] リギング結果URLが取得できませんでした");
            return null;
        }

        // 3) アニメを使う場合
        if (doAnimate)
        {
            // The animation is requested for the rig task id. When doAnimate is true only the
            // animation output is saved, not the rigged model.
            var animTaskId = await StartAnimationAsync(rigId, actionId, settings, ct);
            if (string.IsNullOrEmpty(animTaskId)) return null;

            var (okA, statusA, animOutputUrl) = await PollAnimationAsync(animTaskId, settings, progress, ct);
            if (!okA || string.IsNullOrEmpty(animOutputUrl))
            {
                Debug.LogError("[MeshyClient] アニメ生成失敗 status=" + statusA);
                return null;
            }
            // Overwriting animUrl means the download below fetches only the animation result.
            animUrl = animOutputUrl;
        }

        // 4) ダウンロード & 保存
        var dlProgress = new Progress<float>(p => progress?.Report(Mathf.Clamp01(p)));
        // Download progress is passed on as a clamped 0–1, not offset past the rigging and
        // animation ranges, so the bar restarts from 0 for the download. With doAnimate, actionId
        // 2 and rig id R the file name is "meshy_anim_2_R"; without it, "meshy_rigged_R".
        var savedPath = await RM_RuntimeDownloader.DownloadGlbAsync(animUrl, fileName: doAnimate ? $"meshy_anim_{actionId}_{rigId}" : "meshy_rigged_" + rigId, progress: dlProgress, ct: ct);
        return savedPath;
    }

    // meshy_gen_<genTaskId>.glb からの抽出
    private static string TryExtractMeshyGenTaskIdFromPath(string glbPath)
    {
        // A blank path yields no id, which makes rigging fall back to uploading the file.
        if (string.IsNullOrWhiteSpace(glbPath)) return null;
        // The directory and extension are dropped, so "C:/Models/meshy_gen_T42.glb" gives
        // "meshy_gen_T42" and then the id "T42". The prefix match ignores case, and
        // "meshy_gen_.glb" leaves an empty id, which returns null.
        var fname = System.IO.Path.GetFileNameWithoutExtension(glbPath);
        // meshy_gen_<id> 形式なら優先
        if (fname.StartsWith("meshy_gen_", StringComparison.OrdinalIgnoreCase))
        {
            var id = fname.Substring("meshy_gen_".Length);
            if (!string.IsNullOrWhiteSpace(id)) return id;
        }
        return null;
    }

    // ============================================================
    // Multi-Image-to-3D API（複数角度から同一キャラクターを3D化）
    // ============================================================

    /// <summary>
    /// multi-image-to-3d を開始して taskId を返す。
    /// imageUrls には data URI または公開URLを渡す。
    /// </summary>
    public static async UniTask<string> StartMultiImageTo3DAsync(
        string[] imageUrls,
        RM_MeshyCreateOptions options,
        RM_MeshySettings settings,
        CancellationToken ct)
    {
        // A null settings throws; every later problem is logged and returned as null.
        if (settings == null) throw new ArgumentNullException(nameof(settings));

        // The array only needs to be non-empty. Its elements are sent as given, with no check that
        // each one is a data URI or a URL.
        if (imageUrls == null || imageUrls.Length == 0)
        {
            Debug.LogError("[MeshyClient] multi-image-to-3d に渡す画像URLがありません。");
            return null;
        }

        var apiKey = settings.GetApiKey();
        if (string.IsNullOrEmpty(apiKey))
        {
            Debug.LogError("[MeshyClient] APIキーが設定されていません。");
            return null;
        }

        var url = settings.BuildCreateMultiImageUrl();
        // The same defaults as the single-image request, with image_urls in place of image_url.
        var payload = new RM_MeshyMultiImageTo3DRequest
        {
            image_urls = imageUrls,
            prompt = options?.prompt ?? string.Empty,
            model_type = options?.model_type ?? "standard",
            should_texture = options?.should_texture ?? true,
            enable_pbr = options?.enable_pbr ?? true,
            should_remesh = options?.should_remesh ?? true,
            symmetry_mode = options?.symmetry_mode ?? "auto",
            topology = options?.topology ?? "triangle",
            target_polycount = options?.target_polycount ?? 60000,
            pose_mode = options?.pose_mode ?? string.Empty,
            ai_model = options?.ai_model ?? "latest",
            image_enhancement = options?.image_enhancement ?? true,
            remove_lighting = options?.remove_lighting ?? true,
            moderation = options?.moderation ?? false
        };
        var body = RM_MeshyJson.ToJson(payload);

        using (var req = new UnityWebRequest(url, "POST"))
        {
            var jsonBytes = Encoding.UTF8.GetBytes(body);
            req.uploadHandler = new UploadHandlerRaw(jsonBytes);
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", $"Bearer {apiKey}");
            req.timeout = 60;

            using (ct.Register(() => { try { req.Abort(); } catch { } }))
            {
                var op = req.SendWebRequest();
                while (!op.isDone)
                    if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
                        return null;
                LogApi(settings, "multi-image-to-3d:create", req);

                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"[MeshyClient] Multi-image create失敗: code={req.responseCode} error={req.error}");
                    return null;
                }

                // Unlike the single-image create, the body is not logged here. A parse error falls
                // through silently to the generic missing-id error below.
                try
                {
                    var resp = RM_MeshyJson.FromJson<RM_MeshyCreateResponse>(req.downloadHandler.text);
                    var id = resp?.GetAnyId();
                    if (!string.IsNullOrEmpty(id))
                        return id;
                }
                catch { /* 下でログ */ }

                Debug.LogError("[MeshyClient] Multi-image createレスポンスにIDがありません。");
                return null;
            }
        }
    }

    /// <summary>
    /// multi-image-to-3d のタスク完了をポーリングして GLB URL を返す。
    /// </summary>
    public static UniTask<(bool ok, string status, string glbUrl)> PollMultiImageTo3DAsync(
        string id,
        RM_MeshySettings settings,
        IProgress<float> progress,
        CancellationToken ct)
    {
        // Delegates to the shared model-task poller with the multi-image URL builder bound to this
        // settings instance. Unlike PollUntilCompletedAsync, progress is reported unscaled and a
        // success without a GLB URL still returns ok.
        return PollModelTaskUntilCompletedAsync(
            id,
            settings.BuildGetMultiImageUrl,
            settings,
            progress,
            ct,
            "multi-image-to-3d:status");
    }

    /// <summary>
    /// 画像ファイルを参照画像として image-to-image を開始し、taskId を返す。
    /// </summary>
    public static async UniTask<string> StartImageToImageFromFileAsync(
        string imagePath,
        string prompt,
        bool generateMultiView,
        string aiModel,
        RM_MeshySettings settings,
        CancellationToken ct)
    {
        // BuildDataUriFromFile throws for a missing or unreadable file, and this wrapper neither
        // checks nor catches.
        var refUrl = BuildDataUriFromFile(imagePath);
        return await StartImageToImageAsync(new[] { refUrl }, prompt, generateMultiView, aiModel, settings, ct);
    }

    /// <summary>参照画像は Texture2D から作成して渡す。</summary>
    public static async UniTask<string> StartImageToImageFromTextureAsync(
        Texture2D texture,
        string prompt,
        bool generateMultiView,
        string aiModel,
        RM_MeshySettings settings,
        CancellationToken ct)
    {
        // A null texture throws ArgumentNullException, and the texture is PNG-encoded again on
        // every call.
        var refUrl = BuildDataUriFromTexture(texture);
        return await StartImageToImageAsync(new[] { refUrl }, prompt, generateMultiView, aiModel, settings, ct);
    }

    /// <summary>
    /// 汎用：参照画像URL（data URI / 公開URL）一覧から image-to-image を開始し、taskId を返す。
    /// </summary>
    public static async UniTask<string> StartImageToImageAsync(
        string[] referenceImageUrls,
        string prompt,
        bool generateMultiView,
        string aiModel,
        RM_MeshySettings settings,
        CancellationToken ct)
    {
        // A null settings throws; an empty reference list or a missing key is logged and returns
        // null.
        if (settings == null) throw new ArgumentNullException(nameof(settings));

        if (referenceImageUrls == null || referenceImageUrls.Length == 0)
        {
            Debug.LogError("[MeshyClient] image-to-image に渡す参照画像がありません。");
            return null;
        }

        var apiKey = settings.GetApiKey();
        if (string.IsNullOrEmpty(apiKey))
        {
            Debug.LogError("[MeshyClient] APIキーが設定されていません。");
            return null;
        }

        // A blank aiModel falls back to the literal model name written here, and a null prompt is
        // sent as empty text.
        var bodyJson = RM_MeshyJson.ToJson(new RM_MeshyImageToImageCreateRequest
        {
            ai_model = string.IsNullOrWhiteSpace(aiModel) ? "nano-banana-pro" : aiModel,
            prompt = prompt ?? string.Empty,
            reference_image_urls = referenceImageUrls,
            generate_multi_view = generateMultiView
        });
        var uri = settings.BuildCreateImageToImageUrl();

        using (var req = new UnityWebRequest(uri, "POST"))
        {
            req.uploadHandler = new UploadHandlerRaw(Encoding.UTF8.GetBytes(bodyJson));
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Content-Type", "application/json");
            req.SetRequestHeader("Authorization", $"Bearer {apiKey}");
            req.timeout = 60;

            using (ct.Register(() => { try { req.Abort(); } catch { } }))
            {
                var op = req.SendWebRequest();
                while (!op.isDone)
                    if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
                        return null;
                // The response is logged under the image-to-image tag before its result is
                // checked.
                LogApi(settings, "image-to-image:create", req);

                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogError($"[MeshyClient] image-to-image create失敗: code={req.responseCode} error={req.error}");
                    return null;
                }

                try
                {
                    // Only the wrapped result shape is tried here, unlike the rigging and
                    // animation creates, which also accept a status shape.
                    var resp = RM_MeshyJson.FromJson<RM_MeshyStringResultResponse>(req.downloadHandler.text);
                    var id = resp?.GetAnyId();
                    if (!string.IsNullOrEmpty(id))
                        return id;
                }
                catch { /* 下のログへ */ }

                Debug.LogError("[MeshyClient] image-to-image createレスポンスにIDがありません。");
                return null;
            }
        }
    }

    /// <summary>
    /// image-to-image のタスク完了をポーリングして image_urls を返す。
    /// </summary>
    public static async UniTask<(bool ok, string status, string[] imageUrls, string errorMessage)> PollImageToImageAsync(
        string id,
        RM_MeshySettings settings,
        IProgress<float> progress,
        CancellationToken ct)
    {
        var apiKey = settings.GetApiKey();
        // Failures return an empty array, never null, so callers can enumerate imageUrls without a
        // check. errorMessage is null for local outcomes (no key, timeout, cancel) and comes from
        // GetErrorMessageOrEmpty when the service answered.
        if (string.IsNullOrEmpty(apiKey)) return (false, "NO_API_KEY", Array.Empty<string>(), null);

        var t0 = Time.realtimeSinceStartup;
        progress?.Report(0);

        while (true)
        {
            if (ct.IsCancellationRequested) return (false, "CANCELED", Array.Empty<string>(), null);
            // The deadline is checked only when a round starts, on unscaled time, as in the other
            // pollers.
            if (Time.realtimeSinceStartup - t0 > settings.overallTimeoutSec) return (false, "TIMEOUT", Array.Empty<string>(), null);

            var url = settings.BuildGetImageToImageUrl(id);
            using (var req = UnityWebRequest.Get(url))
            {
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Authorization", $"Bearer {apiKey}");
                req.timeout = 30;

                using (ct.Register(() => { try { req.Abort(); } catch { } }))
                {
                    var op = req.SendWebRequest();
                    while (!op.isDone)
                        if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
                            return (false, "CANCELED", Array.Empty<string>(), null);

                    LogApi(settings, "image-to-image:status", req);
                    // A failed status request only logs a warning and the loop polls again after
                    // the delay.
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning($"[MeshyClient] image-to-image status失敗: code={req.responseCode} error={req.error}");
                    }
                    else
                    {
                        RM_MeshyImageToImageStatusResponse stat = null;
                        try { stat = RM_MeshyJson.FromJson<RM_MeshyImageToImageStatusResponse>(req.downloadHandler.text); }
                        catch (Exception ex) { Debug.LogWarning("[MeshyClient] image-to-image JSON解析失敗: " + ex.Message); }

                        if (stat != null)
                        {
                            var st = (stat.status ?? string.Empty).ToUpperInvariant();
                            var p01 = Mathf.Clamp01(stat.progress > 1f ? stat.progress / 100f : stat.progress);
                            // Progress is reported unscaled, so 60 becomes 0.6.
                            progress?.Report(p01);

                            // Success returns image_urls, or an empty array when the response has
                            // none, together with the response's error text.
                            if (st == "SUCCEEDED" || st == "SUCCESS" || st == "COMPLETED")
                                return (true, st, stat.image_urls ?? Array.Empty<string>(), stat.GetErrorMessageOrEmpty());

                            // Here a service-side CANCELED is also terminal, unlike the model-task
                            // pollers, which keep polling on it.
                            if (st == "FAILED" || st == "ERROR" || st == "CANCELED")
                                return (false, st, Array.Empty<string>(), stat.GetErrorMessageOrEmpty());
                        }
                    }

                    // A cancel during the wait returns CANCELED with an empty array.
                    if (!await UniTaskCancelHelpers.DelayOrCanceled(
                            TimeSpan.FromSeconds(settings.pollIntervalSec), ct))
                        return (false, "CANCELED", Array.Empty<string>(), null);
                }
            }
        }
    }

    /// <summary>
    /// 汎用の model-task ポーリング（GLB URL を返す）。
    /// ステータス取得URLは buildStatusUrl で差し替える。
    /// </summary>
    private static async UniTask<(bool ok, string status, string glbUrl)> PollModelTaskUntilCompletedAsync
    (
        string id,
        Func<string, string> buildStatusUrl,
        RM_MeshySettings settings,
        IProgress<float> progress,
        CancellationToken ct,
        string logTag
    )
    {
        // Shared model-task poller. It differs from PollUntilCompletedAsync only in the injected
        // URL builder, the log tag, unscaled progress, and returning ok on success even when the
        // GLB URL is null.
        var apiKey = settings.GetApiKey();
        if (string.IsNullOrEmpty(apiKey)) return (false, "NO_API_KEY", null);

        var t0 = Time.realtimeSinceStartup;
        // Resets the bar to 0 before the first request.
        progress?.Report(0);

        while (true)
        {
            if (ct.IsCancellationRequested) return (false, "CANCELED", null);
            if (Time.realtimeSinceStartup - t0 > settings.overallTimeoutSec) return (false, "TIMEOUT", null);

            // buildStatusUrl supplies the endpoint, so the same loop serves any model-task kind.
            var url = buildStatusUrl(id);
            using (var req = UnityWebRequest.Get(url))
            {
                req.downloadHandler = new DownloadHandlerBuffer();
                req.SetRequestHeader("Authorization", $"Bearer {apiKey}");
                req.timeout = 30;
                using (ct.Register(() => { try { req.Abort(); } catch { } }))
                {
                    var op = req.SendWebRequest();
                    while (!op.isDone)
                        if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
                            return (false, "CANCELED", null);

                    LogApi(settings, logTag, req);
                    // A failed request is only a warning; the round falls through to the delay and
                    // polls again.
                    if (req.result != UnityWebRequest.Result.Success)
                    {
                        Debug.LogWarning($"[MeshyClient] Status失敗: code={req.responseCode} error={req.error}");
                    }
                    else
                    {
                        RM_MeshyTaskStatusResponse stat = null;
                        try { stat = RM_MeshyJson.FromJson<RM_MeshyTaskStatusResponse>(req.downloadHandler.text); }
                        catch (Exception ex) { Debug.LogWarning("[MeshyClient] Status JSON解析失敗: " + ex.Message); }

                        if (stat != null)
                        {
                            var st = (stat.status ?? string.Empty).ToUpperInvariant();
                            // Values above 1 are treated as percentages, so 80 reports 0.8, while
                            // fractions pass through clamped.
                            var p01 = Mathf.Clamp01(stat.progress > 1f ? stat.progress / 100f : stat.progress);
                            progress?.Report(p01);

                            // ok is paired with whatever GetGlbUrlOrNull gives, possibly null, so
                            // callers must check the URL.
                            if (st == "SUCCEEDED" || st == "SUCCESS" || st == "COMPLETED")
                                return (true, st, stat.GetGlbUrlOrNull());
                            if (st == "FAILED" || st == "ERROR")
                                return (false, st, null);
                        }
                    }

                    // The wait between rounds also ends early on cancellation, returning CANCELED.
                    if (!await UniTaskCancelHelpers.DelayOrCanceled(
                            TimeSpan.FromSeconds(settings.pollIntervalSec), ct))
                        return (false, "CANCELED", null);
                }
            }
        }
    }

    /// <summary>
    /// 生成タスク id から model-task の詳細を取得し、GLB URL を返す。失敗時は null。
    /// rigging の入力URL取得に用いる。
    /// </summary>
    public static async UniTask<string> GetModelTaskAssetUrlAsync(string id, string taskType, RM_MeshySettings settings, CancellationToken ct)
    {
        // A blank id, a null settings or a missing key all return null without logging.
        if (string.IsNullOrWhiteSpace(id) || settings == null) return null;
        var apiKey = settings.GetApiKey();
        if (string.IsNullOrEmpty(apiKey))
        {
            return null;
        }
        // taskType chooses the endpoint. A case-insensitive "multi-image-to-3d" uses the
        // multi-image URL; any other value, including null, uses the image-to-3D status URL.
        var url = string.Equals(taskType, "multi-image-to-3d", StringComparison.OrdinalIgnoreCase)
            ? settings.BuildGetMultiImageUrl(id)
            : settings.BuildStatusUrl(id);
        // This is one request with no polling, so the result is whatever URL the status response
        // holds at that moment. For an unfinished task it may be null.
        using (var req = UnityWebRequest.Get(url))
        {
            req.downloadHandler = new DownloadHandlerBuffer();
            req.SetRequestHeader("Authorization", $"Bearer {apiKey}");
            req.timeout = 30;
            using (ct.Register(() => { try { req.Abort(); } catch { } }))
            {
                var op = req.SendWebRequest();
                while (!op.isDone)
                    if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
                        return null;
                LogApi(settings, "model-task:status-for-rigging", req);

                // An HTTP failure is logged as a warning and returns null.
                if (req.result != UnityWebRequest.Result.Success)
                {
                    Debug.LogWarning($"[MeshyClient] 生成タスクURL取得失敗: code={req.responseCode} error={req.error}");
                    return null;
                }
                try
                {
                    var stat = RM_MeshyJson.FromJson<RM_MeshyTaskStatusResponse>(req.downloadHandler.text);
                    // A body that parses to null also yields null through the ?. operator.
                    return stat?.GetGlbUrlOrNull();
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[MeshyClient] 生成タスクURL解析失敗: {ex.Message}");
                    return null;
                }
            }
        }
    }

    /// <summary>
    /// Local paths saved by RigAndMaybeAnimateLocalGlbDetailedAsync. Each stays null when its URL
    /// was missing or its step failed, and animationPath also stays null when doAnimate is false.
    /// </summary>
    public class RigAnimSavedPaths
    {
        // ローカルパス（保存済み）。無ければ null
        public string riggedPath;
        public string basicAnimPath;
        public string animationPath;
    }

    /// <summary>
    /// rigging → animation を順に実行し、取得できた各URLをローカル保存して返す。
    /// </summary>
    public static async UniTask<RigAnimSavedPaths> RigAndMaybeAnimateLocalGlbDetailedAsync(
        string glbPath,
        RM_MeshySettings settings,
        bool doAnimate,
        int actionId,
        float heightMeters,
        IProgress<float> progress,
        CancellationToken ct)
    {
        // The id is extracted the same way as in RigAndMaybeAnimateLocalGlbAsync, so a
        // meshy_gen_<id> file name sends the task id instead of uploading the file.
        var genTaskId = TryExtractMeshyGenTaskIdFromPath(glbPath);

        // 1) rigging
        var rigId = await StartRiggingFromLocalGlbAsync(glbPath, heightMeters, settings, ct, inputTaskId: genTaskId, modelUrl: null);
        if (string.IsNullOrEmpty(rigId)) return null;

        // 2) rigging 完了待ち
        var (ok, status, riggedUrl, basicUrl) = await PollRiggingAsync(rigId, settings, progress, ct);
        // null is returned only when rigging could not start or did not succeed. After this point
        // a result object comes back even if every download fails.
        if (!ok)
        {
            Debug.LogError("[MeshyClient] リギング失敗 status=" + status);
            return null;
        }

        // riggedModelUrl / basic animation を取得できたものから保存（失敗分は null のまま）
        var res = new RigAnimSavedPaths();
        // The rigged and basic downloads share this mapping onto 0–0.9, so the bar runs from 0 to
        // 0.9 once for each; a half-done download reports 0.45.
        var dlProgress = new Progress<float>(p => progress?.Report(Mathf.Clamp01(p * 0.9f)));

        // The downloads run one after the other, rigged model first, and each is skipped when its
        // URL is empty.
        if (!string.IsNullOrEmpty(riggedUrl))
        {
            res.riggedPath = await RM_RuntimeDownloader.DownloadGlbAsync(riggedUrl, fileName: $"meshy_rigged_{rigId}", progress: dlProgress, ct: ct);
        }
        if (!string.IsNullOrEmpty(basicUrl))
        {
            res.basicAnimPath = await RM_RuntimeDownloader.DownloadGlbAsync(basicUrl, fileName: $"meshy_basic_{rigId}", progress: dlProgress, ct: ct);
        }

        // 3) animation（任意）
        if (doAnimate)
        {
            // If the animation cannot start, animationPath stays null; the start method logs its
            // own error.
            var animTaskId = await StartAnimationAsync(rigId, actionId, settings, ct);
            if (!string.IsNullOrEmpty(animTaskId))
            {
                // PollAnimationAsync reports 0.8 + 0.2 × its progress, which is below the 0.9 the
                // previous downloads can reach.
                var (okA, statusA, animOutputUrl) = await PollAnimationAsync(animTaskId, settings, progress, ct);
                // An animation failure only logs a warning, and the rigging results saved above
                // are still returned.
                if (okA && !string.IsNullOrEmpty(animOutputUrl))
                {
                    // The final download covers 0.9–1.0, so a half-done animation download reports
                    // 0.95.
                    var dlA = new Progress<float>(p => progress?.Report(0.9f + 0.1f * Mathf.Clamp01(p)));
                    res.animationPath = await RM_RuntimeDownloader.DownloadGlbAsync(animOutputUrl, fileName: $"meshy_anim_{actionId}_{rigId}", progress: dlA, ct: ct);
                }
                else
                {
                    Debug.LogWarning("[MeshyClient] アニメ生成に失敗またはURLなし status=" + statusA);
                }
            }
        }

        // The returned object holds whichever paths were saved, with the missing ones left null.
        return res;
    }
}
