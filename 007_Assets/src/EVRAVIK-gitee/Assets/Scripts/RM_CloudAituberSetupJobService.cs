/*
 * Builds cloud setup jobs for an AITuber (expression images, voice samples, voice design previews,
 * voice changer training, videos, background and character input images, retexture and revert),
 * submits them, and reads their state back. Each Create*Job method fills an
 * RM_CloudAituberSetupJobRequest with a kind string and empty strings in place of null, turns
 * local files into base64 data URIs, and then calls CreateSetupJobAsync. CreateSetupJobAsync posts
 * the JSON, turns failures into typed or generic exceptions, and charges the point wallet once a
 * job with a jobId is accepted. ListSetupJobsAsync and GetSetupJobAsync poll jobs, and the Format
 * methods turn a job into a display string.
 */
using System;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>Backend rejected a stale region request as unsupported.</summary>
public sealed class RM_ExpressionServiceOutdatedException : InvalidOperationException
{
    /// <summary>
    /// The message is passed through RM_Loc.T, so callers can show it to the user as it is.
    /// </summary>
    public RM_ExpressionServiceOutdatedException()
        : base(RM_Loc.T("表情生成サービスを更新中です。時間をおいてもう一度お試しください。"))
    {
    }
}

/// <summary>
/// /app/aituber/setup/jobs を通じた入力画像生成・背景生成・ボイス生成などのセットアップジョブを扱う。
/// </summary>
public static class RM_CloudAituberSetupJobService
{
    /// <summary>AITuber id を URL の unreserved 文字へ正規化し、上限 96 文字に丸めて返す。</summary>
    public static string NormalizeAituberId(string value)
    {
        // Null, empty or whitespace-only input returns an empty string rather than null, so
        // callers never need a null check on the result.
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var builder = new System.Text.StringBuilder(value.Length);

        // 文字単位で unreserved (英数字・-_) は残し、それ以外は _ へ置換する。
        var text = value.Trim();
        // Example: "  My Id!! " is trimmed to "My Id!!"; the space and the first '!' each become
        // '_', and the second '!' is dropped as a repeat, giving "My_Id_" before the final trim.
        for (var i = 0; i < text.Length; i++)
        {
            var ch = text[i];
            var isUnreserved =
                (ch >= 'A' && ch <= 'Z')
                || (ch >= 'a' && ch <= 'z')
                || (ch >= '0' && ch <= '9')
                || ch == '_'
                || ch == '-';
            var mapped = isUnreserved ? ch : '_';
            // This only checks the last character already appended, so a literal '_' in the input
            // also collapses: "a__b" and "a_!b" both become "a_b".
            if (mapped == '_' && builder.Length > 0 && builder[builder.Length - 1] == '_')
            {
                continue; // 連続 _ を1つへ畳む。
            }
            builder.Append(mapped);
        }

        // Leading and trailing underscores are removed, so input made only of disallowed
        // characters, such as "!!!", comes back as an empty string.
        string normalized = builder.ToString().Trim('_');

        const int aituberIdLimit = 96;
        // The cut happens after the trim, so a 100-character result keeps its first 96 characters
        // and may end in '_'.
        return normalized.Length <= aituberIdLimit
            ? normalized
            : normalized.Substring(0, aituberIdLimit);
    }

    /// <summary>
    /// 必要なら管理者ユーザー API 設定を適用したうえで、セットアップジョブ API が使えるかを返す。
    /// </summary>
    public static bool CanUseSetupJobApi(RM_CloudStreamingApiConfig apiConfig)
    {
        // The admin user settings are applied to the config before the check, so the answer
        // reflects the adjusted config.
        RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        return RM_CloudAituberCharacterService.CanUseAppApi(apiConfig);
    }

    /// <summary>表情画像生成ジョブを送信し、受領した <see cref="RM_CloudAituberSetupJob"/> を返す。</summary>
    public static async UniTask<RM_CloudAituberSetupJob> CreateExpressionImageJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string expressionKey,
        string expressionLabel,
        string expressionPrompt,
        string sourceImagePath,
        RM_ExpressionImageRegion expressionImageRegion,
        CancellationToken ct,
        string expressionChainBaseKey = "",
        string expressionMouthShapeKey = "",
        string[] expressionChainMouthShapes = null)
    {
        // A null region is rejected before any network call is made.
        if (expressionImageRegion == null) throw new ArgumentNullException(nameof(expressionImageRegion));
        // Check capabilities before accepting the new contract.
        var capabilities = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, "/health", ct);
        // If /health fails, no job is posted and the backend's error message is passed on.
        if (!capabilities.ok)
        {
            throw new InvalidOperationException("Backend /health の取得に失敗しました: " + capabilities.errorMessage);
        }
        // If the body or the field is missing, the version reads as null, and that only matches
        // when the region's own version is null too; any other mismatch raises the outdated
        // exception.
        var payload = JsonUtility.FromJson<ExpressionCapabilities>(capabilities.rawBody);
        if (payload?.expressionImageRegionVersion != expressionImageRegion.version)
        {
            throw new RM_ExpressionServiceOutdatedException();
        }

        // The label falls back to a localized default when blank, but expressionLabel keeps the
        // caller's value, which may be empty. The source image is read here, so a missing file
        // throws FileNotFoundException before anything is posted.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = string.IsNullOrWhiteSpace(expressionLabel) ? RM_Loc.T("表情画像生成") : expressionLabel,
            kind = "ExpressionImage",
            expressionKey = expressionKey ?? string.Empty,
            expressionLabel = expressionLabel ?? string.Empty,
            expressionPrompt = expressionPrompt ?? string.Empty,
            expressionChainBaseKey = expressionChainBaseKey ?? string.Empty,
            expressionMouthShapeKey = expressionMouthShapeKey ?? string.Empty,
            expressionChainMouthShapes = expressionChainMouthShapes ?? System.Array.Empty<string>(),
            expressionImageRegion = expressionImageRegion,
            sourceImageDataUri = BuildDataUriFromFile(sourceImagePath),
            sourceFileName = Path.GetFileName(sourceImagePath),
            sourceContentType = GuessMime(Path.GetExtension(sourceImagePath)),
        };
        // The region is non-null at this point, so CreateSetupJobAsync sends this request to the
        // face-region-v1 path.
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    /// <summary>サンプルボイス生成ジョブを送信し、受領した <see cref="RM_CloudAituberSetupJob"/> を返す。</summary>
    public static async UniTask<RM_CloudAituberSetupJob> CreateVoiceSampleJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string label,
        string referenceId,
        string text,
        float speed,
        float volume,
        CancellationToken ct)
    {
        // Speed and volume are forwarded unchanged, with no clamping.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = string.IsNullOrWhiteSpace(label) ? RM_Loc.T("サンプルボイス生成") : label,
            kind = "VoiceSample",
            voiceReferenceId = referenceId ?? string.Empty,
            voiceText = text ?? string.Empty,
            voiceSpeed = speed,
            voiceVolume = volume,
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    /// <summary>音声デザイン試聴ジョブを送信し、受領した <see cref="RM_CloudAituberSetupJob"/> を返す。</summary>
    public static async UniTask<RM_CloudAituberSetupJob> CreateVoiceDesignPreviewJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string voiceDesignCaption,
        string previewText,
        int candidateCount,
        CancellationToken ct)
    {
        // A count of zero or less means 3, and anything else is clamped to 1..3. For example, 2
        // stays 2, 5 becomes 3 and -1 becomes 3.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = RM_Loc.T("試聴ボイス生成"),
            kind = "VoiceDesignPreview",
            voiceDesignCaption = voiceDesignCaption ?? string.Empty,
            voicePreviewText = previewText ?? string.Empty,
            voicePreviewCandidateCount = Mathf.Clamp(candidateCount <= 0 ? 3 : candidateCount, 1, 3),
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    /// <summary>選択した参照WAVから voice changer モデル学習ジョブを送信し、受領ジョブを返す。</summary>
    public static async UniTask<RM_CloudAituberSetupJob> CreateVoiceChangerTrainJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string referenceSetupJobId,
        int referenceCandidateIndex,
        string voiceDesignCaption,
        string modelDisplayName,
        CancellationToken ct)
    {
        // A negative candidate index is sent as 0, so -2 selects the first candidate of the
        // referenced setup job.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = RM_Loc.T("ボイスモデル学習"),
            kind = "VoiceChangerTrain",
            voiceReferenceSetupJobId = referenceSetupJobId ?? string.Empty,
            voiceReferenceCandidateIndex = Mathf.Max(0, referenceCandidateIndex),
            voiceDesignCaption = voiceDesignCaption ?? string.Empty,
            voiceModelDisplayName = modelDisplayName ?? string.Empty,
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    /// <summary>動画生成ジョブを送信する。最終フレーム未指定時は先頭フレームを流用する。</summary>
    public static async UniTask<RM_CloudAituberSetupJob> CreateVideoRequestJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string label,
        string clientVideoId,
        string videoPrompt,
        string usageId,
        string usageLabel,
        string usageCustomText,
        string dialogueText,
        bool lipSync,
        string voiceReferenceId,
        float voiceSpeed,
        float voiceVolume,
        int durationSec,
        string firstFramePath,
        string lastFramePath,
        string presetId,
        string presetLabel,
        CancellationToken ct,
        bool transparentBackground = false)
    {
        // A blank last frame reuses the first frame. The first frame file must exist in every
        // case, or BuildDataUriFromFile throws.
        var lastPath = string.IsNullOrWhiteSpace(lastFramePath) ? firstFramePath : lastFramePath;
        // Both frame data URIs are built while this initializer runs, so each frame file is read
        // and encoded in full before the request is sent.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = string.IsNullOrWhiteSpace(label) ? RM_Loc.T("動画生成") : label,
            kind = "VideoRequest",
            clientVideoId = clientVideoId ?? string.Empty,
            videoPrompt = videoPrompt ?? string.Empty,
            videoUsageId = usageId ?? string.Empty,
            videoUsageLabel = usageLabel ?? string.Empty,
            videoUsageCustomText = usageCustomText ?? string.Empty,
            videoDialogueText = dialogueText ?? string.Empty,
            videoLipSync = lipSync,
            videoVoiceReferenceId = voiceReferenceId ?? string.Empty,
            videoVoiceSpeed = voiceSpeed,
            videoVoiceVolume = voiceVolume,
            videoDurationSec = durationSec,
            videoFirstFrameDataUri = BuildDataUriFromFile(firstFramePath),
            videoLastFrameDataUri = string.Equals(firstFramePath, lastPath, StringComparison.Ordinal)
                ? BuildDataUriFromFile(firstFramePath)
                : BuildDataUriFromFile(lastPath),
            streamingPresetId = presetId ?? string.Empty,
            streamingPresetLabel = presetLabel ?? string.Empty,
            videoTransparentBackground = transparentBackground,
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    /// <summary>背景画像生成ジョブを送信し、受領した <see cref="RM_CloudAituberSetupJob"/> を返す。</summary>
    public static async UniTask<RM_CloudAituberSetupJob> CreateBackgroundImageJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string backgroundPrompt,
        CancellationToken ct,
        string referenceImagePath = null,
        string referenceMaskPath = null)
    {
        // Reference image and mask are optional: a blank path sends an empty string, but a
        // non-blank path to a missing file throws.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = RM_Loc.T("背景画像生成"),
            kind = "BackgroundImage",
            backgroundPrompt = backgroundPrompt ?? string.Empty,
            backgroundReferenceImageDataUri = string.IsNullOrWhiteSpace(referenceImagePath) ? string.Empty : BuildDataUriFromFile(referenceImagePath),
            backgroundReferenceMaskDataUri = string.IsNullOrWhiteSpace(referenceMaskPath) ? string.Empty : BuildDataUriFromFile(referenceMaskPath),
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    /// <summary>特徴プロンプトからキャラクターの入力画像生成ジョブを送信する。</summary>
    public static async UniTask<RM_CloudAituberSetupJob> CreateCharacterInputImageJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        string characterFeaturePrompt,
        CancellationToken ct)
    {
        // Only the feature prompt travels with this kind; no image is attached.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = RM_Loc.T("入力画像生成"),
            kind = "CharacterInputImage",
            characterFeaturePrompt = characterFeaturePrompt ?? string.Empty,
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    /// <summary>モデルのテクスチャ書き直しジョブを送信する。</summary>
    public static async UniTask<RM_CloudAituberSetupJob> CreateModelRetextureJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        CancellationToken ct)
    {
        // This request carries only the id, label and kind; the revert job below differs only in
        // kind and label.
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = RM_Loc.T("テクスチャ書き直し"),
            kind = "ModelRetexture",
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    /// <summary>テクスチャを元に戻すジョブを送信する。</summary>
    public static async UniTask<RM_CloudAituberSetupJob> CreateModelRetextureRevertJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        CancellationToken ct)
    {
        var request = new RM_CloudAituberSetupJobRequest
        {
            aituberId = aituberId ?? string.Empty,
            label = RM_Loc.T("テクスチャを元に戻す"),
            kind = "ModelRetextureRevert",
        };
        return await CreateSetupJobAsync(apiConfig, request, ct);
    }

    /// <summary>セットアップジョブを送信し、受領した <see cref="RM_CloudAituberSetupJob"/> を返す。</summary>
    public static async UniTask<RM_CloudAituberSetupJob> CreateSetupJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        RM_CloudAituberSetupJobRequest request,
        CancellationToken ct)
    {
        // Config adjustment and the availability check run before any network work; a failed check
        // throws without contacting the backend.
        RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        if (!CanUseSetupJobApi(apiConfig))
        {
            throw new InvalidOperationException(RM_Loc.T("AITuber setup job API session がありません。"));
        }

        var path = apiConfig.appAituberSetupJobsPath;
        // Only ExpressionImage requests with a region use the suffixed path. TrimEnd avoids a
        // double slash, so ".../jobs/" becomes ".../jobs/face-region-v1".
        if (request?.kind == "ExpressionImage" && request.expressionImageRegion != null)
        {
            path = path.TrimEnd('/') + "/face-region-v1";
        }
        // A null request is serialized as an empty request object rather than the literal null.
        var result = await RM_CloudStreamingClient.PostJsonAsync(
            apiConfig,
            path,
            JsonUtility.ToJson(request ?? new RM_CloudAituberSetupJobRequest()),
            ct,
            0);
        // An insufficient balance is recognised first so callers can catch it separately from
        // ordinary creation failures.
        if (!result.ok)
        {
            // 残高不足は通常のジョブ失敗へ潰さず、型付き例外として投げる。
            if (RM_InsufficientPointsException.TryCreate(result, out var insufficientPoints))
            {
                // The warning records the job kind, the required points and the balance before the
                // typed exception is rethrown unchanged.
                RM_Telemetry.TrackWarning("job.rejected_insufficient_points", ("kind", request?.kind ?? string.Empty), ("required", insufficientPoints.Required), ("balance", insufficientPoints.Balance));
                throw insufficientPoints;
            }
            // Every other failure is logged with the error code taken from the response body and
            // the HTTP status.
            RM_Telemetry.TrackError("job.create_failed", RM_ApiError.ExtractErrorCode(result.rawBody), result.errorMessage ?? string.Empty, ("kind", request?.kind ?? string.Empty), ("status", (int)result.statusCode));
            // A 401 appends a localized hint about backend authentication settings; other statuses
            // add nothing.
            string scopeHint = result.statusCode == 401
                ? RM_Loc.T(" /app/* API の認証に失敗しました。Backend が guest モードで起動しているか確認してください。bearerToken を設定している場合は有効なトークンへ更新し、dev-token モードでは ORIGIN_CLOUD_APP_USER_ID も Backend 側と揃えてください。")
                : string.Empty;
            // The backend's own message wins when present; otherwise the message shows the status
            // code. The 401 hint is appended in both cases.
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.errorMessage)
                    ? RM_Loc.T("セットアップジョブ作成に失敗しました: code={0}{1}", result.statusCode, scopeHint)
                    : result.errorMessage + scopeHint);
        }

        // An unparsable or null body becomes an empty response, which then fails the jobId check
        // below.
        var response = JsonUtility.FromJson<RM_CloudAituberSetupJobResponse>(result.rawBody)
                       ?? new RM_CloudAituberSetupJobResponse();
        // A job is only treated as accepted when it carries a jobId, so the telemetry and wallet
        // steps below never run for an empty job.
        if (response.job == null || string.IsNullOrWhiteSpace(response.job.jobId))
        {
            throw new InvalidOperationException(RM_Loc.T("セットアップジョブ作成レスポンスに jobId がありません。"));
        }

        RM_Telemetry.Track("job.created", ("kind", response.job.kind ?? string.Empty), ("jobId", response.job.jobId));
        // Points are deducted locally only after the backend accepted the job, using the cost the
        // backend reported.
        RM_PointWallet.ApplyJobAccepted(response.job.pointCost);
        return response.job;
    }

    /// <summary>セットアップジョブ一覧を取得する。aituberId を指定するとその AITuber のジョブに絞り込む。</summary>
    public static async UniTask<RM_CloudAituberSetupJobListResponse> ListSetupJobsAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        CancellationToken ct)
    {
        // Unlike CreateSetupJobAsync, listing does not call CanUseSetupJobApi and goes straight to
        // the request.
        RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        var path = apiConfig.appAituberSetupJobsPath;
        if (!string.IsNullOrWhiteSpace(aituberId))
        {
            // The id is trimmed and URL-escaped, and a blank id lists jobs without a filter. The
            // query is joined with '?', so the configured path must not already carry a query
            // string.
            path += "?aituberId=" + UnityWebRequest.EscapeURL(aituberId.Trim());
        }

        var result = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, path, ct);
        if (!result.ok)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.errorMessage)
                    ? RM_Loc.T("セットアップジョブ一覧の取得に失敗しました: code={0}", result.statusCode)
                    : result.errorMessage);
        }

        // A null parse result becomes an empty list response, so callers never receive null.
        return JsonUtility.FromJson<RM_CloudAituberSetupJobListResponse>(result.rawBody)
               ?? new RM_CloudAituberSetupJobListResponse();
    }

    /// <summary>単一のセットアップジョブ状態を取得する。</summary>
    public static async UniTask<RM_CloudAituberSetupJob> GetSetupJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string jobId,
        CancellationToken ct)
    {
        // A blank id is rejected before any config change or request.
        if (string.IsNullOrWhiteSpace(jobId))
        {
            throw new ArgumentException(RM_Loc.T("jobId が空です。"), nameof(jobId));
        }

        RM_CloudAituberCharacterService.ApplyEditorAdminUserApiIfNeeded(apiConfig);
        // The "{jobId}" placeholder in the template is replaced with the trimmed, escaped id. A
        // null config or template yields an empty path.
        var path = (apiConfig?.appAituberSetupJobPathTemplate ?? string.Empty)
            .Replace("{jobId}", UnityWebRequest.EscapeURL(jobId.Trim()));
        var result = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, path, ct);
        if (!result.ok)
        {
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.errorMessage)
                    ? RM_Loc.T("セットアップジョブ取得に失敗しました: code={0}", result.statusCode)
                    : result.errorMessage);
        }

        var response = JsonUtility.FromJson<RM_CloudAituberSetupJobResponse>(result.rawBody)
                       ?? new RM_CloudAituberSetupJobResponse();
        // This can return null when the body has no job; unlike creation, no jobId check is made.
        return response.job;
    }

    /// <summary>ジョブの進捗を人間向けの経過表示文字列に整形する。</summary>
    public static string FormatProgressLabel(RM_CloudAituberSetupJob job)
    {
        // A null job is shown as a localized checking message rather than throwing.
        if (job == null)
        {
            return RM_Loc.T("セットアップジョブ確認中");
        }

        // A queued job shows its waiting text in place of stage progress.
        var queueLabel = FormatQueueWaitingLabel(job);
        if (!string.IsNullOrEmpty(queueLabel))
        {
            return job.label + ": " + queueLabel;
        }

        // Example: stageIndex -1, totalStages 4 and progress 0.456 give "label: stage 0/4 46%". A
        // totalStages of 0 counts as 1, and progress above 1 shows as 100.
        var current = Math.Max(0, job.stageIndex);
        var total = Math.Max(1, job.totalStages);
        var percent = Mathf.RoundToInt(Mathf.Clamp01(job.progress) * 100f);
        // Server stage labels go through RM_Loc.TServerLabel; when there is none, the raw status
        // string is shown.
        var stage = string.IsNullOrWhiteSpace(job.stageLabel)
            ? job.status
            : RM_Loc.TServerLabel(job.stageLabel);
        return string.Format("{0}: {1} {2}/{3} {4}%", job.label, stage, current, total, percent);
    }

    /// <summary>ジョブが順番待ち中なら「自分の前にN人」の文字列、そうでなければ空文字を返す。</summary>
    public static string FormatQueueWaitingLabel(RM_CloudAituberSetupJob job)
    {
        // A position of zero or less means the job is not waiting, so no queue text is produced.
        if (job == null || job.queuePosition <= 0)
        {
            return string.Empty;
        }

        // Position 1 means the job is next and gives the starting-soon text; position 4 gives 3
        // people ahead.
        var ahead = job.queuePosition - 1;
        if (ahead <= 0)
        {
            return RM_Loc.T("順番待ち中: まもなく開始します");
        }

        return RM_Loc.T("順番待ち中: 実行まで{0}人待ちです", ahead);
    }

    /// <summary>入力ファイルをMIMEタイプ付きの data URI に変換する。ファイルが無ければ例外を送出する。</summary>
    private static string BuildDataUriFromFile(string path)
    {
        // A blank or missing path throws FileNotFoundException carrying the path, which stops
        // every job creator that attaches files.
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            throw new FileNotFoundException(RM_Loc.T("入力ファイルが見つかりません。"), path);
        }

        // The whole file is loaded into memory, and the base64 text is about four thirds of its
        // size.
        var bytes = File.ReadAllBytes(path);
        // Example: "face.JPG" produces "data:image/jpeg;base64,..." with the MIME type taken from
        // the same extension lookup as sourceContentType.
        return "data:" + GuessMime(Path.GetExtension(path)) + ";base64," + Convert.ToBase64String(bytes);
    }

    /// <summary>拡張子からMIMEタイプを推定する。不明な場合・未知の値は image/png にフォールバックする。</summary>
    private static string GuessMime(string ext)
    {
        // A file with no extension is labelled image/png.
        if (string.IsNullOrWhiteSpace(ext))
        {
            return "image/png";
        }

        // The check ignores case and a leading dot, so ".WAV" maps to audio/wav, while ".gif" and
        // any other unlisted extension fall to image/png.
        switch (ext.TrimStart('.').ToLowerInvariant())
        {
            case "jpg":
            case "jpeg":
                return "image/jpeg";
            case "webp":
                return "image/webp";
            case "wav":
                return "audio/wav";
            default:
                return "image/png";
        }
    }

    /// <summary>/health 応答のうち表情画像領域の契約バージョン。</summary>
    [Serializable]
    private sealed class ExpressionCapabilities
    {
        /// <summary>
        /// JsonUtility fills this field only when the /health JSON key has exactly this name;
        /// otherwise it stays null and the version check fails.
        /// </summary>
        public string expressionImageRegionVersion;
    }
}
