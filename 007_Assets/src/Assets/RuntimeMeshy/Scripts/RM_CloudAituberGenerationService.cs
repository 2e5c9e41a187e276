/*
 * Runs cloud character generation from the client side. Local image files are shrunk when needed,
 * encoded as base64 data URIs and posted to the backend, which creates a job; the job is then
 * polled until it succeeds, fails, is canceled or needs the user. The usual order is
 * CheckSourceImageAsync (optional), then CreateGenerationJobAsync, then
 * WaitForCompletedCharacterAsync, which calls GetGenerationJobAsync each round and opens review,
 * support or placement popups on attention statuses. The class keeps no mutable state: every call
 * takes the API config and a cancellation token. Backend error text is localized and stripped of
 * vendor names before users see it, and progress labels and estimates are computed from job
 * fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using RuntimeMeshy.Assets;
using RuntimeMeshy.MeshyTypes;
using UnityEngine;
using UnityEngine.Networking;
using Stopwatch = System.Diagnostics.Stopwatch;

/// <summary>
/// Backend 経由で AI チャット用画像から立ち絵生成、単体キャラ画像生成、
/// 3種類の3Dモデル生成までをまとめて実行するクライアント。
/// </summary>
public static class RM_CloudAituberGenerationService
{
    /// <summary>
    /// Wait between polls after a transient gateway error. With MaxTransientPollFailureCount at 40,
    /// about 40 × 6 s = 240 s of back-to-back gateway failures are absorbed before the exception
    /// reaches the caller.
    /// </summary>
    private static readonly TimeSpan TransientPollRetryDelay = TimeSpan.FromSeconds(6.0);
    /// <summary>
    /// Once the progress signature has stayed the same this long, one telemetry warning is sent for
    /// that unchanged stretch.
    /// </summary>
    private static readonly TimeSpan ProgressStallNoticeAfter = TimeSpan.FromMinutes(5.0);
    private const int MaxTransientPollFailureCount = 40;
    /// <summary>
    /// Images whose longest edge is above this size are downscaled before upload; smaller ones are
    /// sent byte for byte.
    /// </summary>
    private const int MaxSourceImageEdgePixels = 2048;
    /// <summary>
    /// JPEG quality used only when a downscaled image has no transparency and is re-encoded as
    /// JPEG.
    /// </summary>
    private const int ShrunkSourceImageJpegQuality = 90;
    /// <summary>
    /// Timeout passed to every post that carries image data: the precheck and job creation,
    /// including their single retry.
    /// </summary>
    private const int ImageUploadTimeoutSec = 180;
    public const string SourceImageCheckPath = "/app/source-image-check";
    /// <summary>
    /// Seconds to wait before the single automatic retry when the backend reports its image-check
    /// provider as unavailable.
    /// </summary>
    private const int SourceImageCheckRetryDelaySec = 40;

    /// <summary>
    /// JSON body for the precheck. JsonUtility serializes it, so the attribute and the public field
    /// are required.
    /// </summary>
    [Serializable]
    private sealed class RM_CloudSourceImageCheckRequest
    {
        public string sourceImageDataUri = string.Empty;
    }

    /// <summary>
    /// Never throws for a null config, a failed request or an unparsable body; in each case it
    /// returns default options. CreateGenerationJobAsync reads sourceViewsEnabled from the result,
    /// so a failed fetch counts the same as a server that reports the default flags.
    /// </summary>
    public static async UniTask<RM_CloudGenerationOptions> GetGenerationOptionsAsync(
        RM_CloudStreamingApiConfig apiConfig,
        CancellationToken ct)
    {
        if (apiConfig == null)
        {
            return new RM_CloudGenerationOptions();
        }

        // Applied before the request so editor admin credentials, when they apply, are part of
        // this call.
        RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        RM_CloudStreamingApiResult result = await RM_CloudStreamingClient.GetJsonAsync(
            apiConfig,
            "/app/aituber-generation-options",
            ct);
        if (!result.ok)
        {
            return new RM_CloudGenerationOptions();
        }

        return JsonUtility.FromJson<RM_CloudGenerationOptions>(result.rawBody) ?? new RM_CloudGenerationOptions();
    }

    /// <summary>
    /// Applies the editor admin override first, so the answer reflects the config as it will be
    /// sent.
    /// </summary>
    public static bool CanUseGenerationApi(RM_CloudStreamingApiConfig apiConfig)
    {
        RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        return RM_CloudAituberCharacterService.CanUseAppApi(apiConfig);
    }

    /// <summary>
    /// Uses the server's errorMessage, passed through server-message localization with itself as
    /// fallback, or else "summary: code=N". For example, a 500 with an empty message and summary
    /// "X" gives "X: code=500". IsTransientCloudPollingError searches that "code=" text, so
    /// changing this format changes which polling errors are retried. Only a 401 is wrapped in a
    /// longer recovery hint.
    /// </summary>
    private static string BuildGenerationApiErrorMessage(
        RM_CloudStreamingApiResult result,
        string fallbackSummary)
    {
        string raw = string.IsNullOrWhiteSpace(result.errorMessage)
            ? $"{fallbackSummary}: code={result.statusCode}"
            : RM_Loc.TServerMessage(result.errorMessage, result.errorMessage);

        if (result.statusCode != 401)
        {
            return raw;
        }

        // 401 の具体的な理由は Backend の mode と Unity 側 token の組み合わせで
        // 大きく変わるため、開発者へ最も近い復旧手順をメッセージへ添えます。
        return RM_Loc.T(
            "クラウド認証に失敗しました（401）。Backend が guest モードで起動しているか確認してください。bearerToken を設定している場合は有効なトークンへ更新してください。入力画像は保存済みなので選び直し不要です。\n詳細: {0}",
            raw);
    }

    /// <summary>
    /// Posts once. Only when the failure body carries the SOURCE_IMAGE_CHECK_UNAVAILABLE error code
    /// does it wait SourceImageCheckRetryDelaySec and post the same JSON one more time. The second
    /// result is returned as it is, success or not. Any other failure goes back untouched so the
    /// caller can classify it.
    /// </summary>
    private static async UniTask<RM_CloudStreamingApiResult> PostWithSourceImageCheckRetryAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string path,
        string json,
        string phase,
        Action<string> onRetryWaiting,
        CancellationToken ct)
    {
        RM_CloudStreamingApiResult result = await RM_CloudStreamingClient.PostJsonAsync(
            apiConfig, path, json, ct, ImageUploadTimeoutSec);
        if (result.ok
            || RM_ApiError.ExtractErrorCode(result.rawBody) != "SOURCE_IMAGE_CHECK_UNAVAILABLE")
        {
            return result;
        }

        // 画像審査プロバイダの一時障害はユーザーの入力ではないため、
        // 待機後に1回だけ自動再試行します。入力画像のやり直しは不要です。
        RM_Telemetry.TrackWarning("app.job.image_check_retry_wait", ("phase", phase), ("delaySec", SourceImageCheckRetryDelaySec));
        // Tells the UI about the wait before it starts, so a delay of about 40 seconds doesn't
        // look like a hang.
        onRetryWaiting?.Invoke(RM_Loc.T(
            "画像の確認サービスが一時的に応答していないため、1分ほど待ってから自動でもう一度確認します。"));
        // A realtime delay is not affected by Time.timeScale. Canceling ct during the wait ends
        // the call with a cancellation exception and no retry.
        await UniTask.Delay(TimeSpan.FromSeconds(SourceImageCheckRetryDelaySec), DelayType.Realtime, PlayerLoopTiming.Update, ct);
        return await RM_CloudStreamingClient.PostJsonAsync(
            apiConfig, path, json, ct, ImageUploadTimeoutSec);
    }

    /// <summary>
    /// The config check runs before the file check, so a missing session is reported even when the
    /// path is also bad. Returns normally only when the backend accepts the image.
    /// </summary>
    public static async UniTask CheckSourceImageAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string sourceImagePath,
        CancellationToken ct,
        Action<string> onRetryWaiting = null)
    {
        RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        if (!CanUseGenerationApi(apiConfig))
        {
            throw new InvalidOperationException(RM_Loc.T("キャラ生成用 Cloud API session がありません。"));
        }
        if (string.IsNullOrWhiteSpace(sourceImagePath) || !File.Exists(sourceImagePath))
        {
            throw new FileNotFoundException(RM_Loc.T("入力画像が見つかりません。"), sourceImagePath);
        }

        // The data URI may hold a downscaled re-encoding rather than the file's own bytes (see
        // ShrinkForUploadIfNeeded).
        RM_CloudSourceImageCheckRequest request = new RM_CloudSourceImageCheckRequest
        {
            sourceImageDataUri = BuildDataUriFromFile(sourceImagePath),
        };
        RM_CloudStreamingApiResult result = await PostWithSourceImageCheckRetryAsync(
            apiConfig, SourceImageCheckPath, JsonUtility.ToJson(request), "precheck", onRetryWaiting, ct);
        if (result.ok)
        {
            return;
        }

        // Content rejection gets its own exception type so callers can tell "choose another image"
        // apart from transport or server failures.
        if (RM_SourceImageRejectedException.TryCreate(result, out RM_SourceImageRejectedException rejected))
        {
            throw rejected;
        }
        throw RM_ApiError.ToException(result, RM_Loc.T("入力画像の事前チェックに失敗しました"));
    }

    /// <summary>
    /// Validates the inputs, builds one request, posts it with the image-check retry and returns
    /// the accepted job. Failures are mapped to typed exceptions where a TryCreate matches. The
    /// point wallet is charged locally only after the backend returns a job with an id.
    /// </summary>
    public static async UniTask<RM_CloudAituberGenerationJob> CreateGenerationJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string sourceImagePath,
        string label,
        string isolatedCharacterPrompt,
        string characterSheetPrompt,
        string characterSheetAiModel,
        bool generateIsolatedCharacterImage,
        bool generateCharacterSheet,
        bool useMultiImageTo3D,
        bool requireCharacterSheetFor3D,
        float rigHeightMeters,
        RM_MeshyCreateOptions modelOptions,
        string bodyMode,
        CancellationToken ct,
        string generationMode = "standard",
        int expectedPointCost = 0,
        string[] sourceViewPaths = null,
        Action<string> onRetryWaiting = null)
    {
        // Runs before any config or network work, so extra view images in a mode other than
        // "split" fail at once.
        ValidateSourceViewMode(generationMode, sourceViewPaths);
        RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        if (!CanUseGenerationApi(apiConfig))
        {
            throw new InvalidOperationException(RM_Loc.T("キャラ生成用 Cloud API session がありません。"));
        }
        if (string.IsNullOrWhiteSpace(sourceImagePath) || !File.Exists(sourceImagePath))
        {
            throw new FileNotFoundException(RM_Loc.T("入力画像が見つかりません。"), sourceImagePath);
        }

        // Defaults are filled in here: a blank label becomes the file name without its extension,
        // null prompts become empty strings, a blank sheet model gets a fixed default, and
        // bodyMode is reduced to exactly "bust" or "full".
        RM_CloudAituberGenerationJobRequest request = new RM_CloudAituberGenerationJobRequest
        {
            label = string.IsNullOrWhiteSpace(label) ? Path.GetFileNameWithoutExtension(sourceImagePath) : label,
            sourceImageDataUri = BuildDataUriFromFile(sourceImagePath),
            sourceViews = BuildSourceViews(sourceViewPaths),
            sourceFileName = Path.GetFileName(sourceImagePath),
            sourceContentType = GuessMime(Path.GetExtension(sourceImagePath)),
            isolatedCharacterPrompt = isolatedCharacterPrompt ?? string.Empty,
            characterSheetPrompt = characterSheetPrompt ?? string.Empty,
            characterSheetAiModel = string.IsNullOrWhiteSpace(characterSheetAiModel)
                ? "nano-banana-pro"
                : characterSheetAiModel,
            generateIsolatedCharacterImage = generateIsolatedCharacterImage,
            generateCharacterSheet = generateCharacterSheet,
            useMultiImageTo3D = useMultiImageTo3D,
            requireCharacterSheetFor3D = requireCharacterSheetFor3D,
            rigHeightMeters = rigHeightMeters,
            modelOptions = ToCloudOptions(modelOptions),
            generationMode = generationMode,
            expectedPointCost = expectedPointCost,
            bodyMode = RM_AituberBodyMode.IsBust(bodyMode)
                ? "bust"
                : "full",
        };

        // The server options are fetched only when extra views are present. A failed fetch yields
        // default options, so extra views are refused unless the default sets sourceViewsEnabled.
        if (request.sourceViews.Length > 0
            && !(await GetGenerationOptionsAsync(apiConfig, ct)).sourceViewsEnabled)
        {
            throw new InvalidOperationException(RM_Loc.T(
                "現在の接続先では複数方向の画像を使用できません。更新後にもう一度お試しください。"));
        }

        // The same serialized body, with every data URI, is sent again on the single image-check
        // retry.
        RM_CloudStreamingApiResult result = await PostWithSourceImageCheckRetryAsync(apiConfig, apiConfig.appAituberGenerationJobsPath, JsonUtility.ToJson(request), "create", onRetryWaiting, ct);
        if (!result.ok)
        {
            // Checks run in order (points, rejected image, unsupported chest blend), and the first
            // match is thrown. Any other failure becomes a generic message that carries the 401
            // hint when relevant.
            if (RM_InsufficientPointsException.TryCreate(result, out RM_InsufficientPointsException pointException))
            {
                throw pointException;
            }
            if (RM_SourceImageRejectedException.TryCreate(result, out RM_SourceImageRejectedException rejectedException))
            {
                throw rejectedException;
            }
            if (RM_ChestBlendUnsupportedCharacterException.TryCreate(result, out RM_ChestBlendUnsupportedCharacterException chestException))
            {
                throw chestException;
            }
            throw new InvalidOperationException(BuildGenerationApiErrorMessage(result, RM_Loc.T("キャラ生成ジョブの作成に失敗しました")));
        }

        RM_CloudAituberGenerationJobResponse response = JsonUtility.FromJson<RM_CloudAituberGenerationJobResponse>(result.rawBody)
            ?? new RM_CloudAituberGenerationJobResponse();
        // A missing jobId is fatal because every later poll, cancel and resume is addressed by it.
        if (response.job == null || string.IsNullOrWhiteSpace(response.job.jobId))
        {
            throw new InvalidOperationException(RM_Loc.T("キャラ生成ジョブ作成レスポンスに jobId がありません。"));
        }

        // Charges pointCost in the local wallet only after the job is confirmed, so failed
        // creations never touch the balance.
        RM_PointWallet.ApplyJobAccepted(response.job.pointCost);
        return response.job;
    }

    /// <summary>
    /// The comparison with "split" is ordinal and case-sensitive. In every other mode index 0 is
    /// the front image, and any non-blank entry at index 1 or above throws. For example, {"a.png",
    /// "", "b.png"} in "standard" throws because of index 2. A null array passes.
    /// </summary>
    public static void ValidateSourceViewMode(string generationMode, string[] paths)
    {
        if (string.Equals(generationMode, "split", StringComparison.Ordinal))
        {
            return;
        }

        for (int index = 1; paths != null && index < paths.Length; index++)
        {
            if (!string.IsNullOrWhiteSpace(paths[index]))
            {
                throw new InvalidOperationException(RM_Loc.T(
                    "全身ver1・ver3とバストアップは正面画像のみ対応しています。左・後ろ・右の画像を削除してください。"));
            }
        }
    }

    /// <summary>
    /// Index 0 is skipped because the front image travels separately as sourceImageDataUri. Indexes
    /// 1–3 map to left, back and right, and entries past index 3 are ignored. Blank entries are
    /// skipped, but a non-blank path to a missing file throws. For example, {f, l, "", r} gives the
    /// views left and right.
    /// </summary>
    private static RM_GenerationSourceView[] BuildSourceViews(string[] paths)
    {
        List<RM_GenerationSourceView> views = new();
        string[] names = { "front", "left", "back", "right" };
        if (paths == null)
        {
            return views.ToArray();
        }

        for (int index = 1; index < Math.Min(paths.Length, names.Length); index++)
        {
            if (string.IsNullOrWhiteSpace(paths[index]))
            {
                continue;
            }
            if (!File.Exists(paths[index]))
            {
                throw new FileNotFoundException(RM_Loc.T("入力画像が見つかりません。"));
            }
            views.Add(new RM_GenerationSourceView
            {
                view = names[index],
                imageDataUri = BuildDataUriFromFile(paths[index]),
            });
        }
        return views.ToArray();
    }

    /// <summary>
    /// Polls until one of these outcomes: (character, false) on success; (null, false) when the
    /// model stage is ready with a recent submit time; (null, true) when the user pauses from a
    /// popup. It throws on Failed, Canceled or an unexpected status. onProgress gets a null job
    /// during transient retries and on exit.
    /// </summary>
    public static async UniTask<(RM_MeshySave.CreatedCharacter character, bool usedFallback)> WaitForCompletedCharacterAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string jobId,
        Action<RM_CloudAituberGenerationJob, TimeSpan> onProgress,
        CancellationToken ct)
    {
        // The stopwatch is restarted whenever the progress signature changes, so the elapsed time
        // given to onProgress is time since the last visible change, not total wait time.
        Stopwatch stopwatch = Stopwatch.StartNew();
        string lastProgressSignature = string.Empty;
        bool progressStallNoticeSent = false;
        int consecutiveTransientFailures = 0;

        while (true)
        {
            RM_CloudAituberGenerationJob job;
            try
            {
                job = await GetGenerationJobAsync(apiConfig, jobId, ct);
                // Reset after each successful fetch, so the retry limit counts consecutive
                // failures only.
                consecutiveTransientFailures = 0;
            }
            catch (InvalidOperationException e) when (IsTransientCloudPollingError(e) && consecutiveTransientFailures < MaxTransientPollFailureCount)
            {
                // The filter lets failures 1 through 40 retry. On the 41st in a row the count is
                // already 40, the filter fails and the exception propagates. Non-transient errors
                // propagate on the first occurrence.
                consecutiveTransientFailures++;
                // A null job tells the progress callback that the state is unknown while the fetch
                // is being retried.
                onProgress?.Invoke(null, stopwatch.Elapsed);
                await UniTask.Delay(TransientPollRetryDelay, DelayType.Realtime, PlayerLoopTiming.Update, ct);
                continue;
            }
            onProgress?.Invoke(job, stopwatch.Elapsed);

            if (job != null)
            {
                // Status, stage, vendor progress and queue position together make up the
                // signature, so a change in any of them counts as progress.
                string signature = BuildProgressSignature(job);
                if (!string.Equals(signature, lastProgressSignature, StringComparison.Ordinal))
                {
                    lastProgressSignature = signature;
                    stopwatch.Restart();
                    progressStallNoticeSent = false;
                }
                else if (!progressStallNoticeSent && stopwatch.Elapsed >= ProgressStallNoticeAfter)
                {
                    // Sent once per unchanged stretch. The flag is cleared only when the signature
                    // changes again.
                    progressStallNoticeSent = true;
                    RM_Telemetry.TrackWarning(
                        "app.job.progress_unchanged_warning",
                        ("jobId", RM_SupportBundle.HashIdentifier(job.jobId)),
                        ("stage", string.IsNullOrWhiteSpace(job.stage) ? job.stageLabel : job.stage),
                        ("secondsWaiting", (int)stopwatch.Elapsed.TotalSeconds)
                    );
                }
            }
            if (job == null)
            {
                continue;
            }

            // A ready model stage whose submit timestamp is within the last 24 hours ends the wait
            // with a null character and usedFallback false, so callers must handle a null
            // character in that case.
            if (job.modelGenerationReady
                && job.meshySubmittedAtMilliseconds >= DateTimeOffset.UtcNow.AddDays(-1.0).ToUnixTimeMilliseconds())
            {
                onProgress?.Invoke(null, stopwatch.Elapsed);
                return (null, false);
            }

            // Attention statuses hold the job for the user. A popup opens, and after it closes
            // polling goes on unless the popup reports a pause.
            if (RM_AituberSupportState.IsAttentionStatus(job.status))
            {
                // 利用者の対応待ち: 確認・配置・サポートのポップアップを出し、「一時保存して閉じる」なら中断扱いで返す。
                bool pausedByUser = false;
                // The review popup's return value is not used, so review never pauses the wait;
                // only support and placement can.
                if (job.status == "AwaitingReview")
                {
                    await RM_GenerationReviewPopup.ShowAsync(apiConfig, job, ct);
                }
                else if (job.status == "AwaitingSupport")
                {
                    pausedByUser = await RM_GenerationSupportPopup.ShowAsync(apiConfig, job, ct);
                }
                else
                {
                    pausedByUser = await RM_GenerationPlacementPopup.ShowAsync(apiConfig, job, ct);
                }

                if (pausedByUser)
                {
                    return (null, true);
                }

                // The server's poll interval is clamped, so 0 s becomes 1 s and 120 s becomes 30
                // s.
                await UniTask.Delay(TimeSpan.FromSeconds(Math.Clamp(job.pollAfterSec, 1.0, 30.0)), DelayType.Realtime, PlayerLoopTiming.Update, ct);
                continue;
            }

            // On success the debug images are saved and the summary is logged before the character
            // is built. A failed download or conversion here throws out of the wait instead of
            // returning.
            if (job.status == "Succeeded" && job.result != null)
            {
                await SaveMeshyInputDebugImagesAsync(job, ct);
                string meshyInputSummary = BuildMeshyInputSummary(job);
                Debug.Log($"{meshyInputSummary}");
                RM_Telemetry.TrackEvent(RM_AppActivatedCharacter.EventName, ("characterId", job.result.characterId) ,("placementState", RM_AppActivatedCharacter.Pending) ,("outcome", RM_AppActivatedCharacter.OutcomeCreated), ("sourceKind", "cloud_generation"));
                RM_MeshySave.CreatedCharacter character = await job.ToCreatedCharacterAsync(ct, requireGenerationAssets: true);
                stopwatch.Stop();
                onProgress?.Invoke(null, stopwatch.Elapsed);
                return (character, false);
            }

            // The server's failure text is cleaned of vendor names. The generic message is used
            // only when lastError or its message is null.
            if (job.status == "Failed")
            {
                throw new InvalidOperationException(SanitizeUserFacingCloudError(job.lastError?.message) ?? RM_Loc.T("キャラ生成ジョブに失敗しました。"));
            }
            if (job.status == "Canceled")
            {
                // Passing ct makes the backend cancellation look like the caller's own
                // cancellation to handlers that check the token.
                throw new OperationCanceledException("Cloud generation job was canceled.", ct);
            }
            // Any status other than Queued or Running reaching this point is an error, including
            // Succeeded with a null result.
            if (job.status != "Queued" && job.status != "Running")
            {
                throw new InvalidOperationException(RM_Loc.T("キャラ生成ジョブが完了しましたが、result がありません。"));
            }

            // Same clamp as above: poll again after 1 to 30 seconds, as the server asks.
            await UniTask.Delay(TimeSpan.FromSeconds(Math.Clamp(job.pollAfterSec, 1.0, 30.0)), DelayType.Realtime, PlayerLoopTiming.Update, ct);
        }
    }

    /// <summary>
    /// Decides retryability from the exception text alone: "code=0", 502, 503 and 504 in the
    /// "code=N" form that BuildGenerationApiErrorMessage writes, or the standard gateway reason
    /// phrases. When the server sent its own errorMessage, no "code=" suffix is present, and only
    /// those phrases can match.
    /// </summary>
    private static bool IsTransientCloudPollingError(Exception e)
    {
        string message = e?.Message ?? string.Empty;
        return message.Contains("code=0", StringComparison.OrdinalIgnoreCase)
               || message.Contains("code=502", StringComparison.OrdinalIgnoreCase)
               || message.Contains("code=503", StringComparison.OrdinalIgnoreCase)
               || message.Contains("code=504", StringComparison.OrdinalIgnoreCase)
               || message.Contains("502 Bad Gateway", StringComparison.OrdinalIgnoreCase)
               || message.Contains("503 Service Unavailable", StringComparison.OrdinalIgnoreCase)
               || message.Contains("504 Gateway Timeout", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A case-insensitive search for the image-generation safety markers; null or empty text never
    /// matches.
    /// </summary>
    public static bool IsModerationBlockedMessage(string message)
    {
        return !string.IsNullOrEmpty(message)
               && System.Text.RegularExpressions.Regex.IsMatch(
                   message,
                   "moderation_blocked|rejected by the safety system",
                   System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Requires the 3D vendor's name to appear before the content-policy marker. Singleline lets
    /// ".*" cross line breaks, and "\b" keeps code=20080 from matching code=2008.
    /// </summary>
    public static bool IsModelContentRejectedMessage(string message)
    {
        return !string.IsNullOrEmpty(message)
               && System.Text.RegularExpressions.Regex.IsMatch(
                   message,
                   "Tripo.*(code=2008\\b|violation of content policy|content moderation violation)",
                   System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Singleline);
    }

    /// <summary>
    /// The order matters. The 503, moderation and 3D-rejection checks run first because they need
    /// the raw vendor names, which the final replacement removes. Blank input comes back unchanged,
    /// and other text comes back with vendor and model names swapped for generic labels.
    /// </summary>
    public static string SanitizeUserFacingCloudError(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return message;
        }

        // Also matches text that was already scrubbed once, since the generic service label is one
        // of the alternatives.
        if (System.Text.RegularExpressions.Regex.IsMatch(
            message,
            @"(?:OpenAI|画像生成サービス)\s+(?:Responses|Images) API failed:\s*code=503\b",
            System.Text.RegularExpressions.RegexOptions.IgnoreCase))
        {
            return RM_Loc.T(
                "生成サービスが一時的に混雑しています。少し時間を置いて、もう一度生成してください。（503）");
        }

        if (IsModerationBlockedMessage(message))
        {
            return RM_Loc.T(
                "画像生成AIの安全判定により、この画像からは生成できませんでした。別の画像でお試しください。");
        }

        if (IsModelContentRejectedMessage(message))
        {
            return RM_Loc.T(
                "3D生成サービスの内容審査により、この画像からは生成できませんでした。別の画像でお試しください。");
        }

        // Model identifiers are replaced before company names, and the longer sheet-model name
        // before its shorter prefix, so no suffix is left dangling after a partial replace.
        return System.Text.RegularExpressions.Regex.Replace(
                message
                    .Replace("OPENAI_GPT_IMAGE", "画像生成", StringComparison.OrdinalIgnoreCase)
                    .Replace("nano-banana-pro", "画像生成AI", StringComparison.OrdinalIgnoreCase)
                    .Replace("nano-banana", "画像生成AI", StringComparison.OrdinalIgnoreCase),
                @"gpt-image(?:-[0-9a-z.]+)*",
                "画像生成AI",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase)
            .Replace("OpenAI", "画像生成サービス", StringComparison.OrdinalIgnoreCase)
            .Replace("Gemini", "画像生成サービス", StringComparison.OrdinalIgnoreCase)
            .Replace("Meshy", "生成サービス", StringComparison.OrdinalIgnoreCase)
            .Replace("Tripo", "生成サービス", StringComparison.OrdinalIgnoreCase)
            .Replace("Google Cloud Vision", "画像照合サービス", StringComparison.OrdinalIgnoreCase)
            .Replace("Google Vision", "画像照合サービス", StringComparison.OrdinalIgnoreCase)
            .Replace("TinEye", "画像照合サービス", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// 品質確認待ちまたは再作成できる失敗を、保留した検査結果で再開します。
    /// 入力画像を新しく生成工程へ渡しません。
    /// </summary>
    public static async UniTask<RM_CloudAituberGenerationJob> ResumeSupportedGenerationAsync(
        RM_CloudStreamingApiConfig config,
        RM_CloudAituberGenerationJob job,
        CancellationToken ct)
    {
        // Built once, so every retry sends the same revision and the same actionId.
        string body = JsonUtility.ToJson(new RM_GenerationSupportAction
        {
            revision = job.supportRevision,
            actionId = Guid.NewGuid().ToString(),
            action = "resume",
        });
        // Up to three attempts. A 410 means the resume window has closed. Success or 409 refetches
        // and returns the job. Other 4xx codes except 429 stop the loop. Status 0, 429 and 5xx
        // retry after 1 s and then 2 s, and the method throws after the third attempt.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var result = await RM_CloudStreamingClient.PostJsonAsync(
                config,
                "/app/aituber-generation-jobs/" + Uri.EscapeDataString(job.jobId) + "/support",
                body,
                ct,
                0);
            if (result.statusCode == 410)
            {
                throw new InvalidOperationException(RM_Loc.T("全身ver2の再開受付期間は終了しました。"));
            }
            // A 409 is handled like success: in both cases the job's current state is fetched and
            // returned instead of the stale copy passed in.
            if (result.ok || result.statusCode == 409)
            {
                return await GetGenerationJobAsync(config, job.jobId, ct);
            }
            if (result.statusCode > 0 && result.statusCode != 429 && result.statusCode < 500)
            {
                break;
            }
            if (attempt < 2)
            {
                // 1000 × (1 << attempt) gives 1000 ms and then 2000 ms. With ignoreTimeScale
                // false, this delay follows Time.timeScale, unlike the realtime delays used while
                // polling.
                await UniTask.Delay(1000 * (1 << attempt), false, PlayerLoopTiming.Update, ct);
            }
        }
        throw new InvalidOperationException(RM_Loc.T("再開を確認できませんでした。保存済みの工程は残っています。通信を確認して、もう一度再開してください。"));
    }

    /// <summary>
    /// ユーザー配置を中断した後、保存済みの工程と姿勢で生成を再開します。
    /// 入力画像の送信や channel 監査はやり直しません。
    /// </summary>
    public static async UniTask<RM_CloudAituberGenerationJob> ResumeInterruptedGenerationAsync(
        RM_CloudStreamingApiConfig config,
        RM_CloudAituberGenerationJob job,
        CancellationToken ct)
    {
        // The revision comes from job.manualPlacement, so the job passed in must carry placement
        // data. The body is built once, so retries repeat the same actionId.
        string body = JsonUtility.ToJson(new RM_ManualPlacementAction
        {
            revision = job.manualPlacement.revision,
            actionId = Guid.NewGuid().ToString(),
            action = "resume",
        });
        // Same retry rules as the support resume, against the placement endpoint.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            var result = await RM_CloudStreamingClient.PostJsonAsync(
                config,
                "/app/aituber-generation-jobs/" + Uri.EscapeDataString(job.jobId) + "/placement",
                body,
                ct,
                0);
            if (result.statusCode == 410)
            {
                throw new InvalidOperationException(RM_Loc.T("全身ver2の再開受付期間は終了しました。"));
            }
            if (result.ok || result.statusCode == 409)
            {
                return await GetGenerationJobAsync(config, job.jobId, ct);
            }
            if (result.statusCode > 0 && result.statusCode != 429 && result.statusCode < 500)
            {
                break;
            }
            if (attempt < 2)
            {
                await UniTask.Delay(1000 * (1 << attempt), false, PlayerLoopTiming.Update, ct);
            }
        }
        throw new InvalidOperationException(RM_Loc.T("再開を確認できませんでした。保存済みの工程は残っています。通信を確認して、もう一度再開してください。"));
    }

    /// <summary>
    /// Fills {jobId} in the configured template with the trimmed, URL-escaped id and fetches the
    /// job. After retries are used up, it throws with the text that WaitForCompletedCharacterAsync
    /// parses for transient codes.
    /// </summary>
    public static async UniTask<RM_CloudAituberGenerationJob> GetGenerationJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string jobId,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new ArgumentException(RM_Loc.T("jobId が空です。"), nameof(jobId));
        }

        string path = (apiConfig?.appAituberGenerationJobPathTemplate ?? string.Empty)
            .Replace("{jobId}", UnityWebRequest.EscapeURL(jobId.Trim()));
        RM_CloudStreamingApiResult result = null;
        // Breaks on success or on a non-retryable 4xx. Status 0, 429 and 5xx are retried twice,
        // after 1 s and then 2 s of scaled time.
        for (int attempt = 0; attempt < 3; attempt++)
        {
            result = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, path, ct);
            if (result.ok || ( result.statusCode > 0 && result.statusCode != 429 && result.statusCode < 500))
            {
                break;
            }
            if (attempt < 2)
            {
                await UniTask.Delay(1000 * (1 << attempt), false, PlayerLoopTiming.Update, ct);
            }
        }
        // result holds the last attempt here; the loop always runs at least once, so it is set.
        if (!result.ok)
        {
            throw new InvalidOperationException(BuildGenerationApiErrorMessage(result, RM_Loc.T("キャラ生成ジョブの取得に失敗しました")));
        }

        RM_CloudAituberGenerationJobResponse response = JsonUtility.FromJson<RM_CloudAituberGenerationJobResponse>(result.rawBody)
            ?? new RM_CloudAituberGenerationJobResponse();
        if (response.job == null)
        {
            throw new InvalidOperationException(RM_Loc.T("キャラ生成ジョブレスポンスに job がありません。"));
        }

        return response.job;
    }

    /// <summary>
    /// 未開始の生成ジョブを Backend 側でもキャンセルします。
    /// 既に処理中（もしくは終端状態）の場合は false を返し、待機は継続します。
    /// </summary>
    public static async UniTask<bool> CancelQueuedGenerationJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string jobId,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new ArgumentException(RM_Loc.T("jobId が空です。"), nameof(jobId));
        }

        string basePath = (apiConfig?.appAituberGenerationJobPathTemplate ?? string.Empty)
            .Replace("{jobId}", UnityWebRequest.EscapeURL(jobId.Trim()));
        // The cancel endpoint sits under the same job path that GetGenerationJobAsync fetches.
        string path = basePath + "/cancel";
        RM_CloudStreamingApiResult result = await RM_CloudStreamingClient.PostJsonAsync(
            apiConfig,
            path,
            "{}",
            ct,
            0);
        if (result.ok)
        {
            return true;
        }
        if (result.statusCode == 409)
        {
            return false;
        }
        throw new InvalidOperationException(BuildGenerationApiErrorMessage(result, RM_Loc.T("キャラ生成ジョブのキャンセルに失敗しました")));
    }


    /// <summary>
    /// Unlike the single-job calls, a failure here reports the raw server message or a code,
    /// without the 401 recovery hint.
    /// </summary>
    public static async UniTask<RM_CloudAituberGenerationJobListResponse> ListGenerationJobsAsync(
        RM_CloudStreamingApiConfig apiConfig,
        CancellationToken ct)
    {
        RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        if (!CanUseGenerationApi(apiConfig))
        {
            throw new InvalidOperationException(RM_Loc.T("キャラ生成用 Cloud API session がありません。"));
        }

        RM_CloudStreamingApiResult result = await RM_CloudStreamingClient.GetJsonAsync(
            apiConfig,
            apiConfig.appAituberGenerationJobsPath,
            ct);
        if (!result.ok)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(result.errorMessage)
                ? RM_Loc.T("キャラ生成ジョブ一覧の取得に失敗しました: code={0}", result.statusCode)
                : result.errorMessage);
        }

        return JsonUtility.FromJson<RM_CloudAituberGenerationJobListResponse>(result.rawBody)
               ?? new RM_CloudAituberGenerationJobListResponse();
    }

    /// <summary>
    /// Status is trimmed and compared case-insensitively here, while WaitForCompletedCharacterAsync
    /// compares exact strings.
    /// </summary>
    public static bool IsActiveGenerationJob(RM_CloudAituberGenerationJob job)
    {
        if (job == null) return false;
        string status = (job.status ?? string.Empty).Trim();
        return string.Equals(status, "Queued", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "Running", StringComparison.OrdinalIgnoreCase);
    }


    /// <summary>
    /// Same normalization as IsActiveGenerationJob; null or unknown statuses count as non-terminal.
    /// </summary>
    public static bool IsTerminalGenerationJob(RM_CloudAituberGenerationJob job)
    {
        if (job == null) return false;
        string status = (job.status ?? string.Empty).Trim();
        return string.Equals(status, "Succeeded", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "Failed", StringComparison.OrdinalIgnoreCase)
               || string.Equals(status, "Canceled", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A queue position wins over every stage text. Otherwise the label is "stage index/total" with
    /// the label and an optional percent. In split mode the percent is overall progress, supplied
    /// by the caller or estimated; in other modes it is the vendor's progress within the stage. For
    /// example, a vendorProgress of 0.456 shows 46%.
    /// </summary>
    public static string FormatProgressLabel(RM_CloudAituberGenerationJob job, float? displayedOverallProgress = null)
    {
        if (job == null) return RM_Loc.T("工程確認中");
        string queueLabel = FormatQueueWaitingLabel(job);
        if (!string.IsNullOrEmpty(queueLabel))
        {
            return queueLabel;
        }
        // The total is at least 1, and the index is clamped into 0..total, so stageIndex 7 with
        // totalStages 5 shows 5/5.
        int index = Mathf.Clamp(job.stageIndex, 0, Mathf.Max(1, job.totalStages));
        int total = Mathf.Max(1, job.totalStages);
        string label = string.IsNullOrWhiteSpace(job.stageLabel) ? job.status : RM_Loc.TServerLabel(job.stageLabel);
        // A job waiting on support gets a fixed label in place of whatever stage label the server
        // sent.
        if (job.status == "AwaitingSupport") label = RM_Loc.T("一時保存済み・問い合わせ待ち");
        if (job.request?.generationMode == "split"
            && DateTimeOffset.TryParse(job.stageStartedAtIso, out DateTimeOffset stageStartedAt))
        {
            TimeSpan elapsed = DateTimeOffset.UtcNow - stageStartedAt;
            if (elapsed.TotalSeconds >= 0)
            {
                // Whole minutes are truncated and seconds are the remainder, so 125 s shows as 2
                // min 5 s. A start time in the future adds nothing.
                label += RM_Loc.T("（経過 {0}分{1}秒）", (int)elapsed.TotalMinutes, elapsed.Seconds);
            }
        }
        if (!string.IsNullOrWhiteSpace(job.vendorStatus))
        {
            if (job.request?.generationMode == "split")
            {
                int overallPercent = Mathf.RoundToInt(Mathf.Clamp01(displayedOverallProgress ?? EstimateOverallProgress(job)) * 100f);
                return RM_Loc.T("工程 {0}/{1}: {2} {3}%", index, total, label, overallPercent);
            }
            int percent = Mathf.RoundToInt(Mathf.Clamp01(job.vendorProgress) * 100f);
            return RM_Loc.T("工程 {0}/{1}: {2} {3}%", index, total, label, percent);
        }
        return RM_Loc.T("工程 {0}/{1}: {2}", index, total, label);
    }

    /// <summary>
    /// The joined fields count as progress for stall detection. vendorProgress is formatted to
    /// three decimals, so changes below about 0.0005 don't reset the stall timer.
    /// </summary>
    private static string BuildProgressSignature(RM_CloudAituberGenerationJob job)
    {
        if (job == null) return string.Empty;
        return string.Join(
            "|",
            job.status ?? string.Empty,
            job.stage ?? string.Empty,
            job.stageIndex.ToString(),
            job.vendorStatus ?? string.Empty,
            job.vendorProgress.ToString("F3"),
            job.queuePosition.ToString());
    }

    /// <summary>
    /// queuePosition 1 means next in line and gives the "starting soon" text; 4 means three ahead.
    /// Zero or below gives an empty string, which FormatProgressLabel reads as not queued.
    /// </summary>
    public static string FormatQueueWaitingLabel(RM_CloudAituberGenerationJob job)
    {
        if (job == null || job.queuePosition <= 0) return string.Empty;
        int waiting = job.queuePosition - 1;
        return waiting <= 0
            ? RM_Loc.T("順番待ち中: まもなく開始します")
            : RM_Loc.T("順番待ち中: 実行まで{0}人待ちです", waiting);
    }

    /// <summary>
    /// Succeeded always gives 1. Otherwise the server's overall value (progressVersion ≥ 1 and
    /// finite) is capped at 0.99 so only success reaches 100%. Failing that, stageIndex is treated
    /// as 1-based: stage 3 of 4 at vendor 0.5 gives (2 + 0.5) / 4 = 0.625.
    /// </summary>
    public static float EstimateOverallProgress(RM_CloudAituberGenerationJob job)
    {
        if (job != null && string.Equals(job.status, "Succeeded", StringComparison.OrdinalIgnoreCase))
        {
            return 1f;
        }
        if (job != null
            && job.progressVersion >= 1
            && !float.IsNaN(job.overallProgress)
            && !float.IsInfinity(job.overallProgress))
        {
            return Mathf.Clamp(job.overallProgress, 0f, 0.99f);
        }
        if (job == null || job.totalStages <= 0) return 0f;
        float completedByStage = Mathf.Max(0, job.stageIndex - 1);
        float currentInsideStage = Mathf.Clamp01(job.vendorProgress);
        return Mathf.Clamp01((completedByStage + currentInsideStage) / job.totalStages);
    }

    /// <summary>
    /// One log line with the job's source, isolated and sheet URLs; missing parts print as
    /// &lt;null&gt; so the line always has the same shape.
    /// </summary>
    private static string BuildMeshyInputSummary(RM_CloudAituberGenerationJob job)
    {
        if (job == null)
        {
            return "[CloudAituberGeneration][MeshyInputs] job=<null>";
        }

        StringBuilder sb = new StringBuilder();
        sb.Append("[CloudAituberGeneration][MeshyInputs] ");
        sb.Append("job=").Append(job.jobId ?? "<null>");
        sb.Append(" source=").Append(job.assets?.sourceImage?.url ?? "<null>");
        sb.Append(" isolated=").Append(job.assets?.isolatedImage?.url ?? "<null>");
        sb.Append(" modelTaskType=").Append(job.tasks?.modelTaskType ?? "<null>");
        sb.Append(" characterSheetAssets=");
        AppendAssetUrls(sb, job.assets?.characterSheetImages);
        sb.Append(" meshyCharacterSheetUrls=");
        AppendStrings(sb, job.meshyUrls?.characterSheetImageUrls);
        return sb.ToString();
    }

    /// <summary>
    /// Downloads the padded sheet images of a finished job into a per-job folder and writes a
    /// manifest beside them. It returns early when there are no sheet images and creates no folder.
    /// </summary>
    private static async UniTask SaveMeshyInputDebugImagesAsync(RM_CloudAituberGenerationJob job, CancellationToken ct)
    {
        if (job?.assets?.characterSheetImages == null || job.assets.characterSheetImages.Count == 0)
        {
            return;
        }

        // The job id becomes a folder name, so characters that are invalid in file names are
        // replaced first.
        string safeJobId = string.IsNullOrWhiteSpace(job.jobId) ? "unknown_job" : SanitizeFileName(job.jobId);
        string relativeDirectory = Path.Combine("meshy", "cloud_generation_inputs", safeJobId);
        string directory = RM_RuntimeImageIO.EnsureDirectory(relativeDirectory);
        StringBuilder manifest = new StringBuilder();
        manifest.AppendLine("jobId=" + (job.jobId ?? string.Empty));
        manifest.AppendLine("modelTaskType=" + (job.tasks?.modelTaskType ?? string.Empty));
        manifest.AppendLine(RM_Loc.T("Meshyに渡した正方形パディング済み画像:"));

        for (int i = 0; i < job.assets.characterSheetImages.Count; i++)
        {
            // The index is written even for blank URLs so manifest numbers match list positions.
            string url = job.assets.characterSheetImages[i]?.url;
            manifest.Append(i).Append(": ").AppendLine(url ?? string.Empty);
            if (string.IsNullOrWhiteSpace(url))
            {
                continue;
            }

            // Files are named sheet_00…, zero-padded so they sort in list order.
            string localPath = await RM_RuntimeImageIO.DownloadImageFileAsync(
                url,
                directory,
                $"sheet_{i:00}_meshy_square",
                ct);
            // A blank path from the download is left out of the manifest, but the loop goes on to
            // the next image.
            if (!string.IsNullOrWhiteSpace(localPath))
            {
                manifest.Append("  local=").AppendLine(localPath);
            }
        }

        // Written once after all downloads, overwriting any manifest from an earlier run of the
        // same job.
        File.WriteAllText(Path.Combine(directory, "manifest.txt"), manifest.ToString(), Encoding.UTF8);
        Debug.Log($"[CloudAituberGeneration][MeshyInputs] savedLocalDirectory={directory}");
    }

    /// <summary>
    /// Maps every invalid file-name character to "_" and trims. Blank input becomes "empty".
    /// </summary>
    private static string SanitizeFileName(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "empty";
        foreach (char c in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(c, '_');
        }
        return value.Trim();
    }

    /// <summary>
    /// Writes a bracketed, comma-separated URL list; null entries print as &lt;null&gt;, and a null
    /// or empty list prints as [].
    /// </summary>
    private static void AppendAssetUrls(StringBuilder builder, List<RM_CloudAssetRef> assets)
    {
        if (builder == null) return;
        if (assets == null || assets.Count == 0)
        {
            builder.Append("[]");
            return;
        }

        builder.Append("[");
        for (int i = 0; i < assets.Count; i++)
        {
            if (i > 0) builder.Append(", ");
            builder.Append(assets[i]?.url ?? "<null>");
        }
        builder.Append("]");
    }

    /// <summary>
    /// Like AppendAssetUrls for plain strings, but blank entries print as &lt;empty&gt; so their
    /// positions stay visible.
    /// </summary>
    private static void AppendStrings(StringBuilder builder, List<string> values)
    {
        if (builder == null) return;
        if (values == null || values.Count == 0)
        {
            builder.Append("[]");
            return;
        }

        builder.Append("[");
        for (int i = 0; i < values.Count; i++)
        {
            if (i > 0) builder.Append(", ");
            builder.Append(string.IsNullOrWhiteSpace(values[i]) ? "<empty>" : values[i]);
        }
        builder.Append("]");
    }

    /// <summary>
    /// Null options become defaults. Blank strings get fixed fallbacks (model type "standard",
    /// symmetry "auto", topology "triangle", AI model "latest"), and a polycount of zero or less
    /// becomes 60000. Booleans are copied as they are.
    /// </summary>
    private static RM_CloudAituberGenerationModelOptions ToCloudOptions(RM_MeshyCreateOptions options)
    {
        if (options == null) options = new RM_MeshyCreateOptions();
        return new RM_CloudAituberGenerationModelOptions
        {
            prompt = options.prompt ?? string.Empty,
            should_texture = options.should_texture,
            enable_pbr = options.enable_pbr,
            should_remesh = options.should_remesh,
            model_type = string.IsNullOrWhiteSpace(options.model_type) ? "standard" : options.model_type,
            symmetry_mode = string.IsNullOrWhiteSpace(options.symmetry_mode) ? "auto" : options.symmetry_mode,
            topology = string.IsNullOrWhiteSpace(options.topology) ? "triangle" : options.topology,
            target_polycount = options.target_polycount <= 0 ? 60000 : options.target_polycount,
            pose_mode = options.pose_mode ?? string.Empty,
            ai_model = string.IsNullOrWhiteSpace(options.ai_model) ? "latest" : options.ai_model,
            image_enhancement = options.image_enhancement,
            remove_lighting = options.remove_lighting,
            moderation = options.moderation,
        };
    }

    /// <summary>
    /// The MIME type comes from the extension, then is passed by ref so it changes with the bytes
    /// if the image is re-encoded.
    /// </summary>
    private static string BuildDataUriFromFile(string path)
    {
        byte[] originalBytes = File.ReadAllBytes(path);
        string mime = GuessMime(Path.GetExtension(path));
        byte[] uploadBytes = ShrinkForUploadIfNeeded(originalBytes, ref mime);
        return "data:" + mime + ";base64," + Convert.ToBase64String(uploadBytes);
    }

    /// <summary>
    /// Returns the original bytes, with mime unchanged, when decoding fails, the image is already
    /// small enough, encoding fails, the re-encode is not smaller, or anything throws. Both
    /// textures are destroyed in every case.
    /// </summary>
    private static byte[] ShrinkForUploadIfNeeded(byte[] original, ref string mime)
    {
        Texture2D source = null;
        Texture2D shrunk = null;
        try
        {
            source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!source.LoadImage(original))
            {
                return original;
            }

            int longest = Mathf.Max(source.width, source.height);
            if (longest <= MaxSourceImageEdgePixels)
            {
                return original;
            }

            // For example, 4096×3072 gives scale 0.5 and 2048×1536. The minimum of 1 keeps very
            // thin images from rounding to zero.
            float scale = (float)MaxSourceImageEdgePixels / longest;
            int newWidth = Mathf.Max(1, Mathf.RoundToInt(source.width * scale));
            int newHeight = Mathf.Max(1, Mathf.RoundToInt(source.height * scale));
            shrunk = ResizeTexture(source, newWidth, newHeight);

            // Any pixel with alpha below 255 forces PNG so transparency survives; fully opaque
            // images go to JPEG.
            bool hasAlpha = HasTransparency(shrunk);
            byte[] encoded = hasAlpha
                ? shrunk.EncodeToPNG()
                : shrunk.EncodeToJPG(ShrunkSourceImageJpegQuality);
            if (encoded == null || encoded.Length == 0)
            {
                return original;
            }
            // Re-encoding can grow a file that was already well compressed, so the larger result
            // is dropped.
            if (encoded.Length >= original.Length)
            {
                Debug.Log(
                    $"[CloudAituberGeneration] 縮小するとかえって大きくなるため元のまま送ります: {original.Length / 1024}KB -> {encoded.Length / 1024}KB");
                return original;
            }

            // mime is changed only when the encoded bytes are returned, so it always matches the
            // payload.
            mime = hasAlpha ? "image/png" : "image/jpeg";
            Debug.Log(
                $"[CloudAituberGeneration] 入力画像を縮小しました: {source.width}x{source.height} -> {newWidth}x{newHeight} / {original.Length / 1024}KB -> {encoded.Length / 1024}KB / {mime}");
            return encoded;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CloudAituberGeneration] 入力画像の縮小に失敗しました。元のまま送ります: " + e.Message);
            return original;
        }
        finally
        {
            DestroyTexture(shrunk);
            DestroyTexture(source);
        }
    }

    /// <summary>
    /// Destroy cannot be used outside play mode, so edit-mode callers get DestroyImmediate. Null is
    /// ignored.
    /// </summary>
    private static void DestroyTexture(Texture2D texture)
    {
        if (texture == null) return;
        if (Application.isPlaying)
        {
            UnityEngine.Object.Destroy(texture);
            return;
        }
        UnityEngine.Object.DestroyImmediate(texture);
    }

    /// <summary>
    /// Resizes on the GPU: a bilinear blit into a temporary sRGB render target, then ReadPixels
    /// into a new texture that the caller owns and must destroy. The source's filterMode is changed
    /// as a side effect. The active render target is restored and the temporary released even if
    /// reading fails.
    /// </summary>
    private static Texture2D ResizeTexture(Texture2D source, int width, int height)
    {
        RenderTexture rt = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.sRGB);
        RenderTexture previous = RenderTexture.active;
        try
        {
            source.filterMode = FilterMode.Bilinear;
            Graphics.Blit(source, rt);
            RenderTexture.active = rt;
            Texture2D result = new Texture2D(width, height, TextureFormat.RGBA32, false);
            result.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            result.Apply();
            return result;
        }
        finally
        {
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(rt);
        }
    }

    /// <summary>
    /// Scans every pixel and stops at the first one whose alpha is below 255.
    /// </summary>
    private static bool HasTransparency(Texture2D texture)
    {
        Color32[] pixels = texture.GetPixels32();
        for (int i = 0; i < pixels.Length; i++)
        {
            if (pixels[i].a < 255)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// The leading dot is stripped and case is ignored, so ".JPG" gives image/jpeg. Empty or
    /// unknown extensions fall back to image/png.
    /// </summary>
    private static string GuessMime(string ext)
    {
        if (string.IsNullOrWhiteSpace(ext)) return "image/png";
        switch (ext.TrimStart('.').ToLowerInvariant())
        {
            case "jpg":
            case "jpeg": return "image/jpeg";
            case "webp": return "image/webp";
            case "bmp": return "image/bmp";
            default: return "image/png";
        }
    }
}
