/*
 * Imports finished cloud setup jobs into local save data and the streaming preview. For
 * video-request jobs, it resolves the character, preset and video id, then drops jobs whose ids
 * are marked hidden. Next it downloads the video, thumbnail, source frame and dialogue audio where
 * no local copy exists, upserts the saved record, updates the preview and may autoplay.
 * SyncVideoRequestJobState mirrors pending and failed video jobs into the same saved list without
 * downloading. Expression helpers search the shared _setupJobs dictionary, filtered by
 * _ignoredSetupJobIds and scope, and prepare a Neutral source image under a timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Returns early unless the job carries a non-blank result video URL. After that the steps run
    /// in a fixed order: resolve character, preset and video id; check hidden ids; fetch or reuse
    /// each asset; upsert the record; update the UI; then try autoplay.
    /// </summary>
    private async UniTask TryImportCompletedVideoRequestJobCoreAsync(RM_CloudAituberSetupJob job)
    {
        if (job == null || job.resultVideo == null || job.resultVideo.video == null || string.IsNullOrWhiteSpace(job.resultVideo.video.url))
        {
            return;
        }

        // The field is overwritten here even when a later check returns early, so a skipped job
        // still changes the current character.
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        if (_currentCreatedCharacter == null)
        {
            return;
        }

        string characterKey = RM_MeshySave.BuildCreatedCharacterKey(_currentCreatedCharacter);
        string presetId = job.request != null ? job.request.streamingPresetId : string.Empty;
        string presetLabel = job.request != null ? job.request.streamingPresetLabel : string.Empty;
        // A request without a preset id falls back to whichever preset the preview UI has open,
        // together with its label. Such a job is therefore filed under the preset shown at import
        // time.
        if (string.IsNullOrWhiteSpace(presetId) && _streamingPreviewUi != null)
        {
            presetId = _streamingPreviewUi.CurrentPresetId;
            presetLabel = _streamingPreviewUi.CurrentPresetLabel;
        }

        // With no preset id the record has nowhere to be stored, so nothing is imported.
        if (string.IsNullOrWhiteSpace(presetId))
        {
            return;
        }

        // FirstNonEmpty picks the id in this order: the result's own id, then the client id sent
        // with the request, then the job id. This id names the saved record and every downloaded
        // file.
        string videoId = FirstNonEmpty(
            job.resultVideo.videoId,
            job.request?.clientVideoId,
            job.jobId);
        // A job whose ids are marked hidden is dropped. It is also recorded as ignored and
        // imported so that later polls skip it.
        if (IsHiddenVideoRequestJob(job, characterKey, presetId, videoId))
        {
            IgnoreSetupVideoRequestJob(job, "deleted generated video");
            return;
        }

        RM_MeshySave.StreamingGeneratedVideo existingVideo = FindSavedStreamingGeneratedVideo(characterKey, presetId, videoId);
        string remoteVideoUrl = job.resultVideo.video.url;
        // alreadyImported is true only when the saved record's video path still exists on disk. A
        // deleted cache file counts as not imported, which triggers a fresh download and allows
        // autoplay again.
        string localVideoPath = ResolveExistingLocalFile(existingVideo?.videoPath);
        bool alreadyImported = !string.IsNullOrWhiteSpace(localVideoPath);
        if (string.IsNullOrWhiteSpace(localVideoPath))
        {
            // Saves to meshy/streaming_videos as <videoId>.mp4 with two retries. The download is
            // cancelled if this component is destroyed.
            localVideoPath = await RM_RuntimeDownloader.DownloadFileAsync(
                remoteVideoUrl,
                Path.Combine("meshy", "streaming_videos"),
                videoId,
                ".mp4",
                null,
                destroyCancellationToken,
                retry: 2);

            // An empty result leaves localVideoPath blank. The record still stores remoteVideoUrl,
            // and thumbnail capture below is skipped.
            if (string.IsNullOrWhiteSpace(localVideoPath))
            {
                Debug.LogWarning("[VTuberModelCreate] 生成動画のローカルキャッシュに失敗したため、S3/Backend URL を直接参照します: " + remoteVideoUrl);
            }
        }

        string thumbnailPath = ResolveExistingLocalFile(existingVideo?.thumbnailPath);
        // The thumbnail is recaptured when none exists, when the video was not previously
        // imported, or when the stored path is one IsLegacyThumbnailPath flags.
        bool thumbnailNeedsRefresh =
            string.IsNullOrWhiteSpace(thumbnailPath)
            || !alreadyImported
            || RM_VideoThumbnailCapture.IsLegacyThumbnailPath(thumbnailPath);
        // Capture needs a local video file. If capture returns blank, the previous thumbnail path
        // is kept.
        if (!string.IsNullOrWhiteSpace(localVideoPath) && thumbnailNeedsRefresh)
        {
            string capturedThumbnailPath = await RM_VideoThumbnailCapture.CaptureThumbnailAsync(
                localVideoPath,
                RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "streaming_videos")),
                videoId + "_thumb",
                destroyCancellationToken);
            if (!string.IsNullOrWhiteSpace(capturedThumbnailPath))
            {
                thumbnailPath = capturedThumbnailPath;
            }
        }

        // The server-provided thumbnail is a fallback used only when no local thumbnail was found
        // or captured. A null download result becomes an empty string.
        if (string.IsNullOrWhiteSpace(thumbnailPath)
            && job.resultVideo.thumbnail != null
            && !string.IsNullOrWhiteSpace(job.resultVideo.thumbnail.url))
        {
            thumbnailPath = await RM_RuntimeImageIO.DownloadImageFileAsync(
                job.resultVideo.thumbnail.url,
                RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "streaming_videos")),
                videoId + "_last_frame",
                destroyCancellationToken) ?? string.Empty;
        }

        // A frame path pending from the current request takes precedence over the one already
        // saved. The server copy is downloaded only when neither exists on disk.
        string sourceFramePath = FirstNonEmpty(
            _pendingVideoRequestFramePath,
            ResolveExistingLocalFile(existingVideo?.sourceFramePath));
        if (string.IsNullOrWhiteSpace(sourceFramePath)
            && job.resultVideo.sourceFrame != null
            && !string.IsNullOrWhiteSpace(job.resultVideo.sourceFrame.url))
        {
            sourceFramePath = await RM_RuntimeImageIO.DownloadImageFileAsync(
                job.resultVideo.sourceFrame.url,
                RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "streaming_videos")),
                videoId + "_source_frame",
                destroyCancellationToken) ?? string.Empty;
        }

        // Dialogue audio follows the same reuse-or-download pattern as the video, saved as
        // <videoId>_dialogue.wav.
        string dialogueAudioPath = ResolveExistingLocalFile(existingVideo?.dialogueAudioPath);
        if (string.IsNullOrWhiteSpace(dialogueAudioPath)
            && job.resultVideo.dialogueAudio != null
            && !string.IsNullOrWhiteSpace(job.resultVideo.dialogueAudio.url))
        {
            dialogueAudioPath = await RM_RuntimeDownloader.DownloadFileAsync(
                job.resultVideo.dialogueAudio.url,
                Path.Combine("meshy", "streaming_videos"),
                videoId + "_dialogue",
                ".wav",
                null,
                destroyCancellationToken,
                retry: 2) ?? string.Empty;
        }

        // A non-positive duration is stored as 5, and a blank backend job id falls back to the job
        // id. lipSync and transparentBackground are copied from an existing record so that
        // re-importing keeps its values; only a new record takes them from the request.
        RM_MeshySave.StreamingGeneratedVideo saved = RM_MeshySave.UpsertStreamingGeneratedVideo(
            characterKey,
            presetId,
            string.IsNullOrWhiteSpace(presetLabel) ? presetId : presetLabel,
            videoId,
            string.IsNullOrWhiteSpace(job.resultVideo.label) ? RM_Loc.T("動画生成") : job.resultVideo.label,
            job.resultVideo.motionPrompt,
            job.resultVideo.usageId,
            job.resultVideo.usageLabel,
            ResolveImportedVideoUsageText(job, existingVideo != null),
            job.resultVideo.dialogueText,
            job.resultVideo.durationSec <= 0 ? 5 : job.resultVideo.durationSec,
            localVideoPath,
            remoteVideoUrl,
            dialogueAudioPath,
            job.resultVideo.dialogueAudio != null ? job.resultVideo.dialogueAudio.url : string.Empty,
            thumbnailPath,
            sourceFramePath,
            string.IsNullOrWhiteSpace(job.resultVideo.backendJobId) ? job.jobId : job.resultVideo.backendJobId,
            job.resultVideo.provider,
            job.resultVideo.providerTaskId,
            "Succeeded",
            lipSync: existingVideo != null
                ? existingVideo.lipSync
                : job.request != null && job.request.videoLipSync,
            transparentBackground: existingVideo != null
                ? existingVideo.transparentBackground
                : job.request != null && job.request.videoTransparentBackground);

        // Marks the job as imported.
        _importedSetupJobIds.Add(job.jobId);
        if (_streamingPreviewUi != null)
        {
            // The preview list is updated only when it shows the same preset, compared
            // case-insensitively. Otherwise the video reaches the preview only through saved data.
            if (string.Equals(_streamingPreviewUi.CurrentPresetId, presetId, StringComparison.OrdinalIgnoreCase))
            {
                _streamingPreviewUi.UpsertGeneratedVideoForExternal(saved);
            }

            RefreshStreamingSettingsUi();

            // Keep the video overlay spinner from surviving after the imported video is loaded.
            if (_setupJobOverlayKind == SetupJobOverlayKind.Video
                && (string.IsNullOrWhiteSpace(_setupJobOverlayVideoJobId)
                    || string.Equals(_setupJobOverlayVideoJobId, job.jobId, StringComparison.Ordinal)))
            {
                EndSetupJobOverlay();
            }
        }

        string playableLocation = FirstNonEmpty(remoteVideoUrl, localVideoPath);
        // Autoplay is awaited before the status text is set. Its skip and failure paths only log,
        // so the success messages below are shown in every case.
        await TryAutoPlayImportedVideoAsync(job, saved, playableLocation, alreadyImported);

        SetStatus(RM_Loc.T("Backend生成済みの動画を取り込みました。"), RM_Loc.T("動画完了"));
        SetPreviewState(RM_Loc.T("生成動画をこの場で再生できます。"));
    }

    /// <summary>
    /// Hand the imported video to the streaming preview UI so a freshly-imported
    /// material is shown immediately. Skipped during re-import sweeps (when the
    /// record already had a cached local file before this call) to avoid yanking
    /// the preview away during startup.
    ///
    /// Autoplay only happens while the user is on the Video Generation step.
    /// </summary>
    private async UniTask TryAutoPlayImportedVideoAsync(
        RM_CloudAituberSetupJob job,
        RM_MeshySave.StreamingGeneratedVideo saved,
        string playableLocation,
        bool alreadyImported)
    {
        // Stands in for the job id in log lines when the job is null.
        string jobId = job != null ? job.jobId : "-";
        if (alreadyImported)
        {
            Debug.Log("[VTuberModelCreate] video autoplay skipped: already imported in a previous session. job=" + jobId);
            return;
        }
        // The phase string is compared case-insensitively. Any other step, including an empty
        // phase, suppresses autoplay.
        if (!string.Equals(CurrentPhase, "VideoGeneration", StringComparison.OrdinalIgnoreCase))
        {
            Debug.Log("[VTuberModelCreate] video autoplay skipped: phase is " + CurrentPhase + ", not VideoGeneration. job=" + jobId);
            return;
        }
        if (_streamingPreviewUi == null)
        {
            Debug.LogWarning("[VTuberModelCreate] video autoplay skipped: streaming preview is not loaded. job=" + jobId);
            return;
        }
        if (string.IsNullOrWhiteSpace(playableLocation))
        {
            Debug.LogWarning("[VTuberModelCreate] video autoplay skipped: no playable location. job=" + jobId);
            return;
        }

        Debug.Log("[VTuberModelCreate] video autoplay start. job=" + jobId + " location=" + playableLocation);
        // Transparency and chroma-key settings come from the saved record, not the job. As a
        // result, values preserved from an earlier import win.
        bool started = await _streamingPreviewUi.PlayGeneratedVideoLoopForExternalAsync(
            playableLocation,
            saved != null && saved.transparentBackground,
            RM_ChromaKeySettings.Resolve(saved));

        // When playback does not start, the settings UI is left unrefreshed.
        if (!started)
        {
            Debug.LogWarning("[VTuberModelCreate] video autoplay failed to start. job=" + jobId + " location=" + playableLocation);
            return;
        }

        RefreshStreamingSettingsUi();
    }

    /// <summary>
    /// Returns null for a blank id. Otherwise it returns the first saved video in the preset whose
    /// id equals the trimmed videoId, ignoring case.
    /// </summary>
    private static RM_MeshySave.StreamingGeneratedVideo FindSavedStreamingGeneratedVideo(string characterKey, string presetId, string videoId)
    {
        if (string.IsNullOrWhiteSpace(videoId))
        {
            return null;
        }

        RM_MeshySave.StreamingPresetState state = RM_MeshySave.GetStreamingPresetState(characterKey, presetId);
        return state?.generatedVideos?.FirstOrDefault(x => x != null && string.Equals(x.id, videoId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Returns an empty string both for a blank path and for a path no longer on disk, so callers
    /// treat a deleted cache file like one never downloaded.
    /// </summary>
    private static string ResolveExistingLocalFile(string path)
    {
        return string.IsNullOrWhiteSpace(path) || !File.Exists(path)
            ? string.Empty
            : path;
    }

    /// <summary>
    /// Yields custom usage text only for a record that does not exist yet. The precedence is the
    /// job's initial text, then the result's text, then the request's text; existing records get an
    /// empty string.
    /// </summary>
    private static string ResolveImportedVideoUsageText(RM_CloudAituberSetupJob job, bool alreadySaved)
    {
        if (alreadySaved || job == null)
        {
            return string.Empty;
        }

        return FirstNonEmpty(
            job.initialVideoUsageCustomText,
            job.resultVideo?.usageCustomText,
            job.request?.videoUsageCustomText);
    }

    /// <summary>
    /// Mirrors a VideoRequest job in any status into the saved list without downloading anything.
    /// All local paths are passed empty, and the status and stage label come from
    /// RM_StreamingVideoStatus. Character, preset and video id are resolved exactly as in the
    /// import path.
    /// </summary>
    private void SyncVideoRequestJobState(RM_CloudAituberSetupJob job)
    {
        if (job == null || !string.Equals(job.kind, "VideoRequest", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        RM_MeshySave.CreatedCharacter character = ResolveStreamingPreviewCharacter();
        if (character == null)
        {
            return;
        }

        string presetId = job.request != null ? job.request.streamingPresetId : string.Empty;
        string presetLabel = job.request != null ? job.request.streamingPresetLabel : string.Empty;
        if (string.IsNullOrWhiteSpace(presetId) && _streamingPreviewUi != null)
        {
            presetId = _streamingPreviewUi.CurrentPresetId;
            presetLabel = _streamingPreviewUi.CurrentPresetLabel;
        }
        if (string.IsNullOrWhiteSpace(presetId))
        {
            return;
        }

        string characterKey = RM_MeshySave.BuildCreatedCharacterKey(character);
        string videoId = FirstNonEmpty(
            job.resultVideo?.videoId,
            job.request?.clientVideoId,
            job.jobId);
        if (IsHiddenVideoRequestJob(job, characterKey, presetId, videoId))
        {
            IgnoreSetupVideoRequestJob(job, "deleted generated video");
            return;
        }

        // Failed jobs are logged with every id involved. The hidden check above has already
        // passed, so a failure that appears in the list is not a deleted one.
        if (string.Equals(job.status, "Failed", StringComparison.OrdinalIgnoreCase))
        {
            Debug.Log(
                "[VTuberModelCreate] 失敗動画ジョブをローカル一覧へ反映します。hidden未検出 characterKey=" + characterKey +
                " previewKey=" + _streamingPreviewUi?.CurrentCharacterKey +
                " presetId=" + presetId + " currentPreset=" + _streamingPreviewUi?.CurrentPresetId +
                " jobId=" + job.jobId + " videoId=" + videoId +
                " clientVideoId=" + job.request?.clientVideoId +
                " vendorTaskId=" + job.vendorTaskId +
                " providerTaskId=" + job.resultVideo?.providerTaskId);
        }
        // existing is read before the upsert so that ResolveImportedVideoUsageText supplies custom
        // text only when this call creates the record.
        string status = RM_StreamingVideoStatus.FromJob(job);
        bool existing = RM_MeshySave.HasStreamingGeneratedVideo(characterKey, presetId, videoId);
        // Duration precedence: a positive result duration, else the request's duration, else 5
        // when there is no request. For example, no result and a request of 8 gives 8. lipSync is
        // not passed, and transparentBackground is null when there is no request.
        RM_MeshySave.StreamingGeneratedVideo saved = RM_MeshySave.UpsertStreamingGeneratedVideo(
            characterKey,
            presetId,
            string.IsNullOrWhiteSpace(presetLabel) ? presetId : presetLabel,
            videoId,
            FirstNonEmpty(job.resultVideo?.label, job.label, RM_Loc.T("動画生成")),
            FirstNonEmpty(job.resultVideo?.motionPrompt, job.request?.videoPrompt, string.Empty),
            FirstNonEmpty(job.resultVideo?.usageId, job.request?.videoUsageId, string.Empty),
            FirstNonEmpty(job.resultVideo?.usageLabel, job.request?.videoUsageLabel, string.Empty),
            ResolveImportedVideoUsageText(job, existing),
            FirstNonEmpty(job.resultVideo?.dialogueText, job.request?.videoDialogueText, string.Empty),
            job.resultVideo != null && job.resultVideo.durationSec > 0
                ? job.resultVideo.durationSec
                : job.request != null ? job.request.videoDurationSec : 5,
            string.Empty,
            job.resultVideo?.video != null ? job.resultVideo.video.url : string.Empty,
            string.Empty,
            job.resultVideo?.dialogueAudio != null ? job.resultVideo.dialogueAudio.url : string.Empty,
            string.Empty,
            string.Empty,
            job.jobId,
            job.resultVideo != null ? job.resultVideo.provider : string.Empty,
            FirstNonEmpty(job.resultVideo?.providerTaskId, job.vendorTaskId, string.Empty),
            status,
            stageLabel: RM_StreamingVideoStatus.StageLabelFromJob(job),
            transparentBackground: job.request != null ? job.request.videoTransparentBackground : (bool?)null);
        // As in the import path, only a preview showing the same preset gets the record pushed
        // into its list.
        if (saved != null && _streamingPreviewUi != null && string.Equals(_streamingPreviewUi.CurrentPresetId, presetId, StringComparison.OrdinalIgnoreCase))
        {
            _streamingPreviewUi.UpsertGeneratedVideoForExternal(saved);
            RefreshStreamingSettingsUi();
        }

        // HashSet.Add returns false for an id already present, so the failure message appears once
        // per job id across repeated polls. Jobs with a blank id never report.
        if (string.Equals(job.status, "Failed", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(job.jobId)
            && _reportedSetupJobFailureIds.Add(job.jobId))
        {
            SetStatus(RM_Loc.T("動画生成に失敗しました。少し時間を置いて、もう一度生成してください。"), RM_Loc.T("動画失敗"));
        }
    }

    /// <summary>
    /// Returns true only for a VideoRequest job that is already ignored or whose ids are marked
    /// hidden; in the hidden case it also records the job as ignored. When the character or preset
    /// cannot be resolved it returns false, so the job is processed normally.
    /// </summary>
    private bool ShouldSkipHiddenVideoRequestJob(RM_CloudAituberSetupJob job)
    {
        if (job == null || !string.Equals(job.kind, "VideoRequest", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.IsNullOrWhiteSpace(job.jobId) && _ignoredSetupJobIds.Contains(job.jobId))
        {
            return true;
        }

        RM_MeshySave.CreatedCharacter character = ResolveStreamingPreviewCharacter();
        if (character == null)
        {
            return false;
        }

        string presetId = job.request != null ? job.request.streamingPresetId : string.Empty;
        if (string.IsNullOrWhiteSpace(presetId) && _streamingPreviewUi != null)
        {
            presetId = _streamingPreviewUi.CurrentPresetId;
        }
        if (string.IsNullOrWhiteSpace(presetId))
        {
            return false;
        }

        string characterKey = RM_MeshySave.BuildCreatedCharacterKey(character);
        string videoId = FirstNonEmpty(
            job.resultVideo?.videoId,
            job.request?.clientVideoId,
            job.jobId);
        if (!IsHiddenVideoRequestJob(job, characterKey, presetId, videoId))
        {
            return false;
        }

        IgnoreSetupVideoRequestJob(job, "deleted generated video");
        return true;
    }

    /// <summary>
    /// Passes every id the job carries, whether from the job, request, result or vendor, so the
    /// save data can compare them against its hidden entries.
    /// </summary>
    private static bool IsHiddenVideoRequestJob(RM_CloudAituberSetupJob job, string characterKey, string presetId, string videoId)
    {
        if (job == null)
        {
            return false;
        }

        return RM_MeshySave.IsStreamingSetupJobHidden(
            characterKey,
            presetId,
            job.jobId,
            videoId,
            job.request?.clientVideoId,
            job.resultVideo?.videoId,
            job.resultVideo?.backendJobId,
            job.vendorTaskId,
            job.resultVideo?.providerTaskId);
    }

    /// <summary>
    /// Needs a job id. The id goes into both the ignored and imported sets, and the job is removed
    /// from _setupJobs, which is keyed by job id.
    /// </summary>
    private void IgnoreSetupVideoRequestJob(RM_CloudAituberSetupJob job, string reason)
    {
        if (job == null || string.IsNullOrWhiteSpace(job.jobId))
        {
            return;
        }

        _ignoredSetupJobIds.Add(job.jobId);
        _importedSetupJobIds.Add(job.jobId);
        _setupJobs.Remove(job.jobId);
        Debug.LogWarning("[VTuberModelCreate] ignored setup video job. jobId=" + job.jobId + " reason=" + reason);
    }

    /// <summary>
    /// Only Queued and Running count as active. Succeeded, Failed and any other status do not.
    /// </summary>
    private static bool IsActiveSetupJob(RM_CloudAituberSetupJob job)
    {
        if (job == null)
        {
            return false;
        }

        return string.Equals(job.status, "Queued", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(job.status, "Running", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both prompts pass through NormalizeExpressionPrompt before an ordinal comparison. A prompt
    /// that normalizes to blank never matches.
    /// </summary>
    private bool HasActiveSetupExpressionJobForPrompt(string expressionPrompt)
    {
        string normalizedPrompt = NormalizeExpressionPrompt(expressionPrompt);
        if (string.IsNullOrWhiteSpace(normalizedPrompt))
        {
            return false;
        }

        return _setupJobs.Values.Any(job =>
            job != null &&
            !_ignoredSetupJobIds.Contains(job.jobId) &&
            MatchesSetupJobScope(job) &&
            string.Equals(job.kind, "ExpressionImage", StringComparison.OrdinalIgnoreCase) &&
            IsActiveSetupJob(job) &&
            string.Equals(NormalizeExpressionPrompt(job.request?.expressionPrompt), normalizedPrompt, StringComparison.Ordinal));
    }

    /// <summary>
    /// The base key is first mapped to its canonical lip-sync base. That key is checked, then every
    /// mouth-shape variant of it. Each key is judged only by its newest job from
    /// FindSetupExpressionJob.
    /// </summary>
    private bool HasActiveSetupExpressionJobForBase(RM_FacePatchController facePatch, string baseExpressionKey)
    {
        if (facePatch == null || string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return false;
        }

        string canonicalBaseKey = facePatch.ResolveLipSyncBaseExpressionKey(baseExpressionKey);
        if (IsActiveSetupJob(FindSetupExpressionJob(canonicalBaseKey)))
        {
            return true;
        }

        foreach (RM_FaceLipSyncMouthShape shape in facePatch.LipSyncMouthShapes)
        {
            if (shape != null && !string.IsNullOrWhiteSpace(shape.key))
            {
                string variantKey = facePatch.GetLipSyncVariantExpressionKey(canonicalBaseKey, shape.key);
                if (IsActiveSetupJob(FindSetupExpressionJob(variantKey)))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Builds "scope:normalizedValue", trimming the scope and replacing a blank scope with
    /// "expression". For example, scope " face " gives "face:" followed by the normalized value.
    /// </summary>
    private static string BuildExpressionGenerationLockKey(string scope, string value)
    {
        return (string.IsNullOrWhiteSpace(scope) ? "expression" : scope.Trim()) + ":" + NormalizeExpressionPrompt(value);
    }

    /// <summary>
    /// Returns the newest ExpressionImage job for the key in any status. Jobs are ordered by
    /// completed time, then updated time, then created time. Ignored jobs, jobs outside the current
    /// scope, and jobs the face patch rejects are excluded. Because the check is != true, a missing
    /// controller or face patch rejects nothing.
    /// </summary>
    private RM_CloudAituberSetupJob FindSetupExpressionJob(string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return null;
        }

        return _setupJobs.Values
            .Where(job =>
                job != null &&
                !_ignoredSetupJobIds.Contains(job.jobId) &&
                generationController?.CurrentFacePatch?.IsRejectedExpressionSource(job.jobId, job.createdAtIso) != true &&
                MatchesSetupJobScope(job) &&
                string.Equals(job.kind, "ExpressionImage", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(job.request?.expressionKey, expressionKey, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(job => ParseIsoTimestamp(FirstNonEmpty(job.completedAtIso, job.updatedAtIso, job.createdAtIso)))
            .FirstOrDefault();
    }

    /// <summary>
    /// Same filter and ordering as FindSetupExpressionJob, restricted to Succeeded jobs.
    /// </summary>
    private RM_CloudAituberSetupJob FindSucceededSetupExpressionJob(string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return null;
        }

        return _setupJobs.Values
            .Where(job =>
                job != null &&
                !_ignoredSetupJobIds.Contains(job.jobId) &&
                generationController?.CurrentFacePatch?.IsRejectedExpressionSource(job.jobId, job.createdAtIso) != true &&
                MatchesSetupJobScope(job) &&
                string.Equals(job.kind, "ExpressionImage", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(job.status, "Succeeded", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(job.request?.expressionKey, expressionKey, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(job => ParseIsoTimestamp(FirstNonEmpty(job.completedAtIso, job.updatedAtIso, job.createdAtIso)))
            .FirstOrDefault();
    }

    private static bool IsSucceededSetupJob(RM_CloudAituberSetupJob job)
    {
        return job != null &&
               string.Equals(job.status, "Succeeded", StringComparison.OrdinalIgnoreCase);
    }

    private static float ResolveSetupJobPreparationTimeoutSec(RM_CloudStreamingApiConfig apiConfig)
    {
        // The result is never below 20 seconds. A config timeout of 30 gives 35, 10 gives 20 (15
        // is raised to the floor), and a null config gives 20.
        return Mathf.Max(20f, apiConfig != null ? apiConfig.timeoutSec + 5f : 20f);
    }

    /// <summary>
    /// The timeout token is linked to the destroy token and fires after at least 5 seconds. A
    /// cancellation while the component is still alive becomes a TimeoutException. Cancellation
    /// caused by destroy propagates unchanged.
    /// </summary>
    private async UniTask<T> RunSetupPreparationWithTimeoutAsync<T>(
        Func<CancellationToken, UniTask<T>> action,
        string operationLabel,
        float timeoutSec)
    {
        var destroyToken = destroyCancellationToken;
        using (CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(destroyToken))
        using (timeoutCts.CancelAfterSlim(TimeSpan.FromSeconds(Mathf.Max(5f, timeoutSec))))
        {
            try
            {
                return await action(timeoutCts.Token);
            }
            catch (OperationCanceledException) when (!destroyToken.IsCancellationRequested)
            {
                throw new TimeoutException(RM_Loc.T("{0}がタイムアウトしました。", operationLabel));
            }
        }
    }

    /// <summary>
    /// Returns a readable local image path, or an empty string after setting a status message. A
    /// timeout while capturing is not caught here and propagates to the caller as TimeoutException.
    /// </summary>
    private async UniTask<string> ResolveNeutralSourceImageFileForSetupJobAsync(
        RM_FacePatchController facePatch,
        RM_CloudStreamingApiConfig apiConfig,
        string operationLabel)
    {
        if (facePatch == null)
        {
            SetStatus(RM_Loc.T("Neutral顔画像の生成対象が見つかりません。"), RM_Loc.T("Neutral画像なし"));
            return string.Empty;
        }

        // Reuse a cached Neutral image when one exists; otherwise capture it below.
        string cachedNeutralPath = TryResolveExistingNeutralSourceImagePath(facePatch);
        if (!string.IsNullOrWhiteSpace(cachedNeutralPath))
        {
            Debug.Log("[VTuberModelCreate] using existing neutral source image. operation=" + operationLabel + " path=" + cachedNeutralPath);
            return cachedNeutralPath;
        }

        float timeoutSec = ResolveSetupJobPreparationTimeoutSec(apiConfig);
        // The captured path is accepted only if IsReadableLocalImagePath confirms it is an
        // existing local file.
        string capturedNeutralPath = await RunSetupPreparationWithTimeoutAsync(
            token => facePatch.EnsureNeutralImageFileAsync(token),
            operationLabel,
            timeoutSec);
        if (IsReadableLocalImagePath(capturedNeutralPath))
        {
            Debug.Log("[VTuberModelCreate] captured neutral source image. operation=" + operationLabel + " path=" + capturedNeutralPath);
            return capturedNeutralPath;
        }

        SetStatus(RM_Loc.T("Neutral顔画像を準備できませんでした。3Dモデルのプレビュー表示後にもう一度生成してください。"), RM_Loc.T("Neutral画像なし"));
        return string.Empty;
    }

    /// <summary>
    /// Uses the face patch's cached "neutral" image only when it is a readable local file;
    /// otherwise it returns an empty string.
    /// </summary>
    private string TryResolveExistingNeutralSourceImagePath(RM_FacePatchController facePatch)
    {
        string cachedPath = facePatch != null ? facePatch.GetCachedExpressionImageFilePath("neutral") : string.Empty;
        if (IsReadableLocalImagePath(cachedPath))
        {
            return cachedPath;
        }

        return string.Empty;
    }

    /// <summary>
    /// Rejects http, https and data URIs even if such text could name a file. The path is trimmed
    /// before File.Exists is checked.
    /// </summary>
    private static bool IsReadableLocalImagePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        string normalized = path.Trim();
        if (normalized.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("https://", StringComparison.OrdinalIgnoreCase) ||
            normalized.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        return File.Exists(normalized);
    }

    /// <summary>
    /// Returns false when the key is already cached or no Succeeded job exists for it. Otherwise it
    /// returns the result of importing that newest job and forwards applyAfterImport.
    /// </summary>
    private async UniTask<bool> TryImportSucceededExpressionJobByKeyAsync(RM_FacePatchController facePatch, string expressionKey, bool applyAfterImport = true)
    {
        if (facePatch == null || string.IsNullOrWhiteSpace(expressionKey) || facePatch.HasExpressionCache(expressionKey))
        {
            return false;
        }

        RM_CloudAituberSetupJob job = FindSucceededSetupExpressionJob(expressionKey);
        if (!IsSucceededSetupJob(job))
        {
            return false;
        }

        return await TryImportCompletedExpressionImageJobAsync(job, true, applyAfterImport);
    }

    /// <summary>
    /// A null face patch or blank base key does nothing. Otherwise the whole import is delegated to
    /// ImportPendingExpressionJobsWithProgressAsync.
    /// </summary>
    private async UniTask TryImportSucceededExpressionJobsForBaseAsync(RM_FacePatchController facePatch, string baseExpressionKey)
    {
        if (facePatch == null || string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return;
        }

        await ImportPendingExpressionJobsWithProgressAsync(facePatch, baseExpressionKey);
    }

    /// <summary>
    /// Lists keys that have a Succeeded job but no cache yet. The base key comes first, then
    /// variants in LipSyncMouthShapes order, with duplicates skipped. Unlike
    /// HasActiveSetupExpressionJobForBase, the base key is used as given, without canonicalizing.
    /// The local function reads facePatch but is only called after the null check.
    /// </summary>
    private List<string> BuildPendingExpressionImportKeys(RM_FacePatchController facePatch, string baseExpressionKey)
    {
        List<string> keys = new List<string>();

        void AddIfImportable(string key)
        {
            if (string.IsNullOrWhiteSpace(key) ||
                keys.Contains(key) ||
                facePatch.HasExpressionCache(key) ||
                !IsSucceededSetupJob(FindSucceededSetupExpressionJob(key)))
            {
                return;
            }

            keys.Add(key);
        }

        if (facePatch == null || string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return keys;
        }

        AddIfImportable(baseExpressionKey);
        foreach (RM_FaceLipSyncMouthShape shape in facePatch.LipSyncMouthShapes)
        {
            if (shape != null && !string.IsNullOrWhiteSpace(shape.key))
            {
                AddIfImportable(facePatch.GetLipSyncVariantExpressionKey(baseExpressionKey, shape.key));
            }
        }

        return keys;
    }
}
