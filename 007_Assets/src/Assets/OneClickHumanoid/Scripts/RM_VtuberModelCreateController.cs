/*
 * Manages buttons that show a point cost, and the lifecycle of cloud setup jobs for the character
 * currently being previewed. RefreshSetupJobsFromBackendAsync merges overlapping refresh requests
 * into one run of the core pass. The core pass resolves the current aituber id, which can reset
 * the job scope and clear every per-scope collection. It then lists jobs from the backend and
 * builds the expression catalog. In-scope jobs are registered and passed to
 * TryImportCompletedSetupJobAsync, which dispatches on the job kind. Expression image results feed
 * a lip-sync variant chain keyed by base expression. Checks after each await drop results when the
 * face patch or the character changed in the meantime.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using GLTFast;
using Debug = UnityEngine.Debug;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Sets the "Label" child text to the base label plus a cost suffix. For example, "Create" with
    /// cost 1200 becomes "Create (1,200pt)" with the current culture's grouping. A cost of zero or
    /// less shows only the base label. Returns silently when the button or a TMP_Text on a "Label"
    /// child is missing.
    /// </summary>
    private void ApplyCostLabel(Button button, string baseLabel, int cost, bool fitWidthToLabel = false)
    {
        if (button == null)
        {
            return;
        }

        Transform labelTransform = button.transform.Find("Label");
        TMP_Text label = labelTransform != null ? labelTransform.GetComponent<TMP_Text>() : null;
        if (label == null)
        {
            return;
        }

        // Caches the first colour seen for each label, so a later call with enough points restores
        // that colour and not the insufficient-cost colour set by an earlier call.
        if (!_costLabelDefaultColors.ContainsKey(label))
        {
            _costLabelDefaultColors[label] = label.color;
        }

        label.text = cost > 0 ? $"{baseLabel} ({cost:N0}pt)" : baseLabel;
        label.color = HasEnoughPoints(cost) ? _costLabelDefaultColors[label] : InsufficientCostLabelColor;

        if (fitWidthToLabel)
        {
            FitButtonWidthToLabel(button, label);
        }
    }

    /// <summary>
    /// Only ever widens a button's LayoutElement and never shrinks it. Buttons without a
    /// LayoutElement, or with a flexible width, are left to the layout system.
    /// </summary>
    private static void FitButtonWidthToLabel(Button button, TMP_Text label)
    {
        LayoutElement layout = button.GetComponent<LayoutElement>();
        if (layout == null || layout.flexibleWidth > 0f)
        {
            return;
        }

        // The default padding of 36 applies only when there is no HorizontalLayoutGroup. With a
        // group, the padding is its left plus right padding, plus the icon's preferred width and
        // the spacing when a "LabelIcon" child has a LayoutElement. For example, 12 + 12 + 20 + 6
        // = 50.
        float padding = 36f;
        HorizontalLayoutGroup group = button.GetComponent<HorizontalLayoutGroup>();
        if (group != null)
        {
            padding = group.padding.left + group.padding.right;
            Transform iconTransform = button.transform.Find("LabelIcon");
            LayoutElement iconLayout = iconTransform != null ? iconTransform.GetComponent<LayoutElement>() : null;
            if (iconLayout != null)
            {
                padding += Mathf.Max(0f, iconLayout.preferredWidth) + group.spacing;
            }
        }

        // Forces a mesh update so preferredWidth reflects the text ApplyCostLabel just assigned.
        label.ForceMeshUpdate();
        // The width is capped at PoseAdjustmentScrollPreferredHeight. For example, a text width of
        // 140 plus a padding of 50 gives 190. If the current preferred width is 189.8, then 190 <=
        // 190.3 and nothing changes. The 0.5 tolerance skips sub-pixel growth and the layout
        // rebuild it would trigger.
        float targetWidth = Mathf.Min(label.preferredWidth + padding, PoseAdjustmentScrollPreferredHeight);
        if (targetWidth <= layout.preferredWidth + 0.5f)
        {
            return;
        }

        layout.minWidth = targetWidth;
        layout.preferredWidth = targetWidth;
        // The parent is marked for rebuild so that sibling buttons in the same layout reposition
        // after this one widens.
        LayoutRebuilder.MarkLayoutForRebuild(button.transform.parent as RectTransform);
    }

    /// <summary>
    /// Picks the id in priority order: a fixed id for bundled presets, then the character's own
    /// aituberId, then the created-character key. It falls back to "aituber_setup" when there is no
    /// character or the key is blank. The method also overwrites _currentCreatedCharacter and calls
    /// EnsureSetupJobScope, so merely resolving the id can wipe all job state when the character
    /// changed.
    /// </summary>
    private string ResolveCurrentAituberId()
    {
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        string baseId;
        if (_currentCreatedCharacter != null && _currentCreatedCharacter.isBundledPreset)
        {
            baseId = "aituber_gen_20260805043514813_ox64o19v";
        }
        else if (_currentCreatedCharacter != null && !string.IsNullOrWhiteSpace(_currentCreatedCharacter.aituberId))
        {
            baseId = _currentCreatedCharacter.aituberId;
        }
        else
        {
            string fallbackKey = _currentCreatedCharacter != null ? RM_MeshySave.BuildCreatedCharacterKey(_currentCreatedCharacter) : string.Empty;
            baseId = string.IsNullOrWhiteSpace(fallbackKey) ? "aituber_setup" : fallbackKey;
        }
        EnsureSetupJobScope(baseId);
        return baseId;
    }

    /// <summary>
    /// Passes the job's own aituberId to FirstNonEmpty ahead of the one in its request. A null job
    /// yields an empty string.
    /// </summary>
    private static string ResolveSetupJobAituberId(RM_CloudAituberSetupJob job)
    {
        if (job == null)
        {
            return string.Empty;
        }
        return FirstNonEmpty(job.aituberId, job.request != null ? job.request.aituberId : string.Empty);
    }

    /// <summary>
    /// A job matches only when both the normalized scope and the job id are non-blank and equal
    /// ignoring case. While the scope is empty, every job is rejected.
    /// </summary>
    private bool MatchesSetupJobScope(RM_CloudAituberSetupJob job)
    {
        if (job == null)
        {
            return false;
        }
        string scope = RM_CloudAituberSetupJobService.NormalizeAituberId(_setupJobScopeAituberId);
        if (string.IsNullOrWhiteSpace(scope))
        {
            return false;
        }
        string jobId = RM_CloudAituberSetupJobService.NormalizeAituberId(ResolveSetupJobAituberId(job));
        return !string.IsNullOrWhiteSpace(jobId) && string.Equals(jobId, scope, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Compares normalized ids case-insensitively. The same character only refreshes the stored
    /// trimmed spelling and keeps every collection. A different id clears tracked jobs, import
    /// records, chain keys, in-flight imports, reported failures and voice state, so the previous
    /// character's results cannot be applied. _ignoredSetupJobIds is not cleared and persists
    /// across scope changes.
    /// </summary>
    private void EnsureSetupJobScope(string aituberId)
    {
        string normalized = string.IsNullOrWhiteSpace(aituberId) ? string.Empty : aituberId.Trim();
        if (string.Equals(
                RM_CloudAituberSetupJobService.NormalizeAituberId(_setupJobScopeAituberId),
                RM_CloudAituberSetupJobService.NormalizeAituberId(normalized),
                StringComparison.OrdinalIgnoreCase))
        {
            _setupJobScopeAituberId = normalized;
            return;
        }

        // The count is captured before Clear so the log reports how many jobs were discarded.
        int discardedJobs = _setupJobs.Count;
        _setupJobs.Clear();
        _importedSetupJobIds.Clear();
        _pendingExpressionVariantChainBaseKeys.Clear();
        _expressionVariantChainProcessingKeys.Clear();
        _activeExpressionGenerationKeys.Clear();
        _videoRequestImportInFlightJobIds.Clear();
        _reportedSetupJobFailureIds.Clear();
        ResetVoiceJobStateForScopeChange();
        string previous = _setupJobScopeAituberId;
        _setupJobScopeAituberId = normalized;
        Debug.Log($"[VTuberModelCreate] setup job scope changed. previous={(string.IsNullOrWhiteSpace(previous) ? "-" : previous)} current={(string.IsNullOrWhiteSpace(normalized) ? "-" : normalized)} discardedJobs={discardedJobs}");
    }

    /// <summary>
    /// Null jobs, blank ids, ignored ids and out-of-scope jobs are dropped, and out-of-scope ones
    /// are logged. Keying by jobId means a re-listed job replaces its earlier entry, so the latest
    /// status wins.
    /// </summary>
    private void RegisterSetupJob(RM_CloudAituberSetupJob job)
    {
        if (job == null || string.IsNullOrWhiteSpace(job.jobId) || _ignoredSetupJobIds.Contains(job.jobId))
        {
            return;
        }

        if (!MatchesSetupJobScope(job))
        {
            string jobAituber = ResolveSetupJobAituberId(job);
            Debug.LogWarning(
                "[VTuberModelCreate] setup job out of scope. jobId=" + job.jobId +
                " kind=" + job.kind +
                " expression=" + (job.request?.expressionKey) +
                " jobAituberId=" + (string.IsNullOrWhiteSpace(jobAituber) ? "-" : jobAituber) +
                " scope=" + (string.IsNullOrWhiteSpace(_setupJobScopeAituberId) ? "-" : _setupJobScopeAituberId));
            return;
        }

        _setupJobs[job.jobId] = job;
        UpdateSetupJobFooter();
    }

    private void StartSetupJobPolling()
    {
        // _setupJobPolling is set synchronously at the start of PollSetupJobsAsync, before its
        // first await. A second call made right after therefore sees true and starts no second
        // loop. This includes the call the core refresh makes from inside the running loop.
        if (_setupJobPolling)
        {
            return;
        }

        PollSetupJobsAsync().Forget();
    }

    /// <summary>
    /// Each cycle refreshes first, then stops once no registered job is active; otherwise it waits
    /// at least one second. The this != null check uses Unity's destroyed-object comparison, and
    /// the delay is cancelled on destroy. Cancellation is swallowed. The finally block clears the
    /// flag and refreshes the wallet cache whenever polling ends.
    /// </summary>
    private async UniTaskVoid PollSetupJobsAsync()
    {
        _setupJobPolling = true;
        try
        {
            while (this != null)
            {
                await RefreshSetupJobsFromBackendAsync();
                if (!_setupJobs.Values.Any(IsActiveSetupJob))
                {
                    break;
                }
                await UniTask.Delay(TimeSpan.FromSeconds(Mathf.Max(1f, setupJobPollIntervalSec)), false, PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _setupJobPolling = false;
            RefreshPointWalletCacheAsync().Forget();
        }
    }

    /// <summary>
    /// When a refresh is already running, the call only sets _setupJobRefreshRequested and returns
    /// at once, without waiting for fresh data. The running refresh then repeats the core pass
    /// until a pass ends with no new request. The core pass also sets this flag itself when the
    /// character or face patch changed mid-request.
    /// </summary>
    private async UniTask RefreshSetupJobsFromBackendAsync()
    {
        if (_isRefreshingSetupJobs)
        {
            _setupJobRefreshRequested = true;
            return;
        }

        _isRefreshingSetupJobs = true;
        try
        {
            do
            {
                _setupJobRefreshRequested = false;
                await RefreshSetupJobsFromBackendCoreAsync();
            }
            while (_setupJobRefreshRequested && this != null);
        }
        finally
        {
            _isRefreshingSetupJobs = false;
        }
    }

    private async UniTask RefreshSetupJobsFromBackendCoreAsync()
    {
        RM_CloudStreamingApiConfig config = BuildSetupJobApiConfig();
        // When the setup job API cannot be used, only the footer is redrawn and no job state
        // changes.
        if (!RM_CloudAituberSetupJobService.CanUseSetupJobApi(config))
        {
            UpdateSetupJobFooter();
            return;
        }

        try
        {
            RM_MeshySave.CreatedCharacter currentCharacter = ResolveStreamingPreviewCharacter();
            // ResolveCurrentAituberId never returns a blank id, so the check below is hit only
            // when there is no preview character. In that case EnsureSetupJobScope("") empties the
            // scope and clears all tracked jobs.
            string currentAituberId = currentCharacter != null ? ResolveCurrentAituberId() : string.Empty;
            EnsureSetupJobScope(currentAituberId);
            if (string.IsNullOrWhiteSpace(currentAituberId))
            {
                UpdateSetupJobFooter();
                return;
            }
            // The face patch is captured before the network await so a switch during the request
            // can be detected afterwards.
            RM_FacePatchController requestedFacePatch = generationController != null ? generationController.CurrentFacePatch : null;
            RM_CloudAituberSetupJobListResponse response = await RM_CloudAituberSetupJobService.ListSetupJobsAsync(config, currentAituberId, this.GetCancellationTokenOnDestroy());
            // If the face patch changed or the id now resolves differently, the response is
            // discarded and a re-run is requested. The re-run then uses the new scope, which
            // ResolveCurrentAituberId has already applied here.
            if (requestedFacePatch != (generationController != null ? generationController.CurrentFacePatch : null) ||
                !string.Equals(
                    RM_CloudAituberSetupJobService.NormalizeAituberId(currentAituberId),
                    RM_CloudAituberSetupJobService.NormalizeAituberId(ResolveCurrentAituberId()),
                    StringComparison.OrdinalIgnoreCase))
            {
                _setupJobRefreshRequested = true;
                return;
            }
            if (response?.jobs != null)
            {
                // The catalog receives every non-ignored job in the response, not only in-scope
                // ones. RestoreMetadata returns the restored count, which is logged only when
                // positive.
                RM_CloudExpressionCatalog catalog = new RM_CloudExpressionCatalog(
                    requestedFacePatch,
                    currentAituberId,
                    response.jobs.Where(job =>
                        job != null &&
                        !_ignoredSetupJobIds.Contains(job.jobId)));
                int restoredCatalogCount = catalog.RestoreMetadata();
                if (restoredCatalogCount > 0)
                {
                    Debug.Log($"[CloudExpression] catalog_restored count={restoredCatalogCount}");
                }

                // Jobs are imported one at a time, so the face patch is rechecked on every
                // iteration. On a change the pass aborts with a re-run request, leaving the
                // remaining jobs for the next pass.
                foreach (RM_CloudAituberSetupJob job in response.jobs.Where(x => x != null && MatchesSetupJobScope(x)))
                {
                    if (requestedFacePatch != (generationController?.CurrentFacePatch))
                    {
                        _setupJobRefreshRequested = true;
                        return;
                    }
                    // Hidden video request jobs are skipped before registration, so they never
                    // count as active and never keep polling alive.
                    if (ShouldSkipHiddenVideoRequestJob(job))
                    {
                        continue;
                    }
                    RegisterSetupJob(job);
                    SyncVideoRequestJobState(job);
                    await TryImportCompletedSetupJobAsync(job);
                }
            }

            // Pending chains are advanced only after all listed jobs are processed, so variants
            // imported in this pass are already visible when missing variants are counted. Polling
            // restarts only if an active job remains.
            await TryContinuePendingExpressionVariantChainsAsync();
            RefreshExpressionListState();
            SyncVoiceSetupJobsState();
            UpdateSetupJobFooter();
            UpdateSetupJobOverlayState();
            if (_setupJobs.Values.Any(IsActiveSetupJob))
            {
                StartSetupJobPolling();
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[VTuberModelCreate] setup job refresh failed: " + e.Message);
            UpdateSetupJobFooter();
        }
    }

    /// <summary>
    /// Acts only on non-ignored jobs with status "Succeeded", comparing the kind
    /// case-insensitively. VoiceSample and unknown kinds are ignored. ExpressionImage jobs are not
    /// imported directly here. They go through chain continuation, which imports them only when
    /// their base expression key is a tracked pending chain.
    /// </summary>
    private async UniTask TryImportCompletedSetupJobAsync(RM_CloudAituberSetupJob job)
    {
        if (job == null || _ignoredSetupJobIds.Contains(job.jobId) || !string.Equals(job.status, "Succeeded", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (string.Equals(job.kind, "VoiceSample", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        if (string.Equals(job.kind, "VoiceDesignPreview", StringComparison.OrdinalIgnoreCase))
        {
            await TryImportCompletedVoicePreviewJobAsync(job);
            return;
        }
        if (string.Equals(job.kind, "VoiceChangerTrain", StringComparison.OrdinalIgnoreCase))
        {
            await TryImportCompletedVoiceTrainJobAsync(job);
            return;
        }
        if (string.Equals(job.kind, "VideoRequest", StringComparison.OrdinalIgnoreCase))
        {
            await TryImportCompletedVideoRequestJobAsync(job);
            return;
        }
        if (string.Equals(job.kind, "BackgroundImage", StringComparison.OrdinalIgnoreCase))
        {
            await TryImportCompletedBackgroundImageJobAsync(job);
            return;
        }
        if (string.Equals(job.kind, "CharacterInputImage", StringComparison.OrdinalIgnoreCase))
        {
            await TryImportCompletedCharacterInputImageJobAsync(job);
            return;
        }
        if (!string.Equals(job.kind, "ExpressionImage", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        await TryContinueTrackedExpressionVariantChainAsync(job);
        RefreshExpressionListState();
    }

    /// <summary>
    /// Returns true only when a new import succeeded. An already-imported job is skipped unless
    /// forceReimportIfCacheMissing is true and the cache lacks its key. For example, an imported
    /// job with force=true and the cache present is skipped; with the cache missing, it is
    /// downloaded again.
    /// </summary>
    private async UniTask<bool> TryImportCompletedExpressionImageJobAsync(RM_CloudAituberSetupJob job, bool forceReimportIfCacheMissing, bool applyAfterImport = true)
    {
        if (job == null ||
            !string.Equals(job.kind, "ExpressionImage", StringComparison.OrdinalIgnoreCase) ||
            !string.Equals(job.status, "Succeeded", StringComparison.OrdinalIgnoreCase) ||
            job.resultImage == null ||
            string.IsNullOrWhiteSpace(job.resultImage.url))
        {
            return false;
        }

        RM_FacePatchController facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (facePatch == null)
        {
            return false;
        }
        string expressionKey = job.request != null ? job.request.expressionKey : string.Empty;
        // Results from rejected sources or for deleted expressions are never re-imported, even
        // though the backend still lists them as succeeded.
        if (facePatch.IsRejectedExpressionSource(job.jobId, job.createdAtIso) ||
            facePatch.IsExpressionDeleted(expressionKey))
        {
            return false;
        }
        if (!MatchesSetupJobScope(job))
        {
            string jobAituber = ResolveSetupJobAituberId(job);
            Debug.LogWarning(
                "[VTuberModelCreate] setup expression import blocked (different character). expression=" + expressionKey +
                " job=" + job.jobId +
                " jobAituberId=" + (string.IsNullOrWhiteSpace(jobAituber) ? "-" : jobAituber) +
                " scope=" + (string.IsNullOrWhiteSpace(_setupJobScopeAituberId) ? "-" : _setupJobScopeAituberId));
            return false;
        }
        if (_importedSetupJobIds.Contains(job.jobId) &&
            (!forceReimportIfCacheMissing || facePatch.HasExpressionCache(expressionKey)))
        {
            return false;
        }

        string localPath;
        try
        {
            // Saves under meshy/setup_jobs/<sanitized aituber id>, using the expression key as the
            // file stem, or the jobId when the key is blank. Cancellation is rethrown so the
            // refresh stops. Other errors are logged and return false, so the job is retried on a
            // later poll.
            localPath = await RM_RuntimeImageIO.DownloadImageFileAsync(
                job.resultImage.url,
                RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "setup_jobs", RM_RuntimeImageIO.SanitizeFileStem(ResolveSetupJobAituberId(job)))),
                string.IsNullOrWhiteSpace(expressionKey) ? job.jobId : expressionKey,
                this.GetCancellationTokenOnDestroy());
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[VTuberModelCreate] setup expression result download failed. expression=" + expressionKey + " job=" + job.jobId + " url=" + job.resultImage.url + " error=" + e.Message);
            return false;
        }
        if (string.IsNullOrWhiteSpace(localPath))
        {
            Debug.LogWarning("[VTuberModelCreate] setup expression result download returned empty path. expression=" + expressionKey + " job=" + job.jobId + " url=" + job.resultImage.url);
            return false;
        }

        // The download awaited, so the face patch and scope are checked again before writing into
        // the face patch.
        if (facePatch == null ||
            facePatch != generationController?.CurrentFacePatch ||
            !MatchesSetupJobScope(job))
        {
            return false;
        }

        bool imported = await facePatch.ImportGeneratedExpressionImageAsync(
                expressionKey,
                job.request != null ? job.request.expressionLabel : job.label,
                job.request != null ? job.request.expressionPrompt : string.Empty,
                localPath,
                this.GetCancellationTokenOnDestroy(),
                applyAfterImport,
            ResolveSetupJobAituberId(job),
            job.jobId);
        if (!imported)
        {
            Debug.LogWarning("[VTuberModelCreate] setup expression result import failed. expression=" + expressionKey + " job=" + job.jobId + " localPath=" + localPath);
            return false;
        }

        // The job id is recorded only after a successful import, so a failed download or import is
        // attempted again on the next refresh.
        _importedSetupJobIds.Add(job.jobId);
        Debug.Log($"[VTuberModelCreate] setup expression result imported. expression={expressionKey} job={job.jobId} cache={facePatch.HasExpressionCache(expressionKey)} path={facePatch.GetCachedExpressionImageFilePath(expressionKey)}");
        // When applying, the selection moves to the lip-sync base of the imported key and the
        // preview is re-shown.
        if (applyAfterImport)
        {
            _selectedGeneratedExpressionKey = facePatch.ResolveLipSyncBaseExpressionKey(expressionKey);
            ShowExpressionModelPreview(_previewedCharacterRoot, true, false);
            SetStatus(RM_Loc.T("Backend生成済みの表情を取り込みました。"), RM_Loc.T("表情適用"));
        }
        RefreshExpressionListState();
        // For a silent import, a result matching the close variant of the default lip-sync
        // expression also triggers the default natural-close application.
        if (!applyAfterImport && string.Equals(expressionKey, facePatch.GetLipSyncCloseExpressionKey(facePatch.DefaultLipSyncExpressionKey), StringComparison.OrdinalIgnoreCase))
        {
            await TryApplyDefaultNaturalCloseAsync();
        }
        return true;
    }

    /// <summary>
    /// Stores the normalized base key so later completed jobs for any of its variants can be routed
    /// to the chain. firstJobId is used only in the log.
    /// </summary>
    private void TrackExpressionVariantChain(RM_FacePatchController facePatch, string baseExpressionKey, string firstJobId)
    {
        if (facePatch == null || string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return;
        }

        string normalizedBaseKey = facePatch.ResolveLipSyncBaseExpressionKey(baseExpressionKey);
        if (string.IsNullOrWhiteSpace(normalizedBaseKey))
        {
            return;
        }

        _pendingExpressionVariantChainBaseKeys.Add(normalizedBaseKey);
        Debug.Log("[VTuberModelCreate] track expression variant chain base=" + normalizedBaseKey + " firstJob=" + firstJobId);
    }

    /// <summary>
    /// The out value is empty on null or blank input. The method returns true only for a non-blank
    /// base key that is in the pending chain set.
    /// </summary>
    private bool TryResolveTrackedExpressionVariantChainBaseKey(RM_FacePatchController facePatch, string expressionKey, out string baseExpressionKey)
    {
        baseExpressionKey = string.Empty;
        if (facePatch == null || string.IsNullOrWhiteSpace(expressionKey))
        {
            return false;
        }

        baseExpressionKey = facePatch.ResolveLipSyncBaseExpressionKey(expressionKey);
        return !string.IsNullOrWhiteSpace(baseExpressionKey) &&
               _pendingExpressionVariantChainBaseKeys.Contains(baseExpressionKey);
    }

    /// <summary>
    /// Continues the chain for one completed expression job. Rejected sources and untracked bases
    /// stop here. If _expressionVariantChainProcessingKeys.Add returns false, another continuation
    /// for the same base is running and this one is skipped. The finally block releases the key
    /// even when an exception propagates.
    /// </summary>
    private async UniTask TryContinueTrackedExpressionVariantChainAsync(RM_CloudAituberSetupJob job)
    {
        RM_FacePatchController facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        string expressionKey = job?.request != null ? job.request.expressionKey : string.Empty;
        if (facePatch != null &&
            job != null &&
            facePatch.IsRejectedExpressionSource(job.jobId, job.createdAtIso))
        {
            return;
        }
        if (!TryResolveTrackedExpressionVariantChainBaseKey(facePatch, expressionKey, out string baseExpressionKey))
        {
            return;
        }
        if (!_expressionVariantChainProcessingKeys.Add(baseExpressionKey))
        {
            return;
        }
        try
        {
            // The job is re-imported silently when its cache is missing. A false return still lets
            // the chain advance when the cache already holds the key, for example because the job
            // was imported earlier.
            if (!await TryImportCompletedExpressionImageJobAsync(job, true, false) &&
                !facePatch.HasExpressionCache(expressionKey))
            {
                Debug.LogWarning("[VTuberModelCreate] tracked expression chain import skipped because cache is missing. base=" + baseExpressionKey + " expression=" + expressionKey + " job=" + job.jobId);
                SetStatus(RM_Loc.T("完了した口形画像の取り込みに失敗しました。Console の setup expression result ログを確認してください。"), RM_Loc.T("口形取込失敗"));
                return;
            }

            await TryAdvancePendingExpressionVariantChainCoreAsync(facePatch, baseExpressionKey);
        }
        finally
        {
            _expressionVariantChainProcessingKeys.Remove(baseExpressionKey);
        }
    }

    private async UniTask TryContinuePendingExpressionVariantChainsAsync()
    {
        RM_FacePatchController facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (facePatch == null || _pendingExpressionVariantChainBaseKeys.Count <= 0)
        {
            return;
        }

        // The keys are copied because advancing a chain can remove its key from the pending set
        // during iteration.
        string[] pendingKeys = _pendingExpressionVariantChainBaseKeys.ToArray();
        foreach (string pendingKey in pendingKeys)
        {
            string baseExpressionKey = facePatch.ResolveLipSyncBaseExpressionKey(pendingKey);
            if (string.IsNullOrWhiteSpace(baseExpressionKey) ||
                _expressionVariantChainProcessingKeys.Contains(baseExpressionKey))
            {
                continue;
            }

            if (!_expressionVariantChainProcessingKeys.Add(baseExpressionKey))
            {
                continue;
            }
            try
            {
                await TryAdvancePendingExpressionVariantChainCoreAsync(facePatch, baseExpressionKey);
            }
            finally
            {
                _expressionVariantChainProcessingKeys.Remove(baseExpressionKey);
            }
        }
    }

    /// <summary>
    /// Imports finished variant jobs first. The base is removed from the pending set only when no
    /// lip-sync variant is missing, which also flushes the ready popup. An active job for the base
    /// means waiting. A succeeded close job whose cache is still missing stops enqueueing until it
    /// is re-imported. Otherwise the missing variants are enqueued.
    /// </summary>
    private async UniTask TryAdvancePendingExpressionVariantChainCoreAsync(RM_FacePatchController facePatch, string baseExpressionKey)
    {
        if (facePatch == null || string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return;
        }

        string normalizedBaseKey = facePatch.ResolveLipSyncBaseExpressionKey(baseExpressionKey);
        if (string.IsNullOrWhiteSpace(normalizedBaseKey) ||
            !_pendingExpressionVariantChainBaseKeys.Contains(normalizedBaseKey))
        {
            return;
        }

        if (await ImportPendingExpressionJobsWithProgressAsync(facePatch, normalizedBaseKey))
        {
            Debug.Log("[VTuberModelCreate] imported completed expression variants while advancing chain. base=" + normalizedBaseKey);
            RefreshExpressionListState();
        }

        if (!facePatch.HasMissingLipSyncVariants(normalizedBaseKey))
        {
            _pendingExpressionVariantChainBaseKeys.Remove(normalizedBaseKey);
            FlushPendingCharacterReadyPopup(RM_Loc.T("3Dモデルと標準表情ができました。"));
            SetStatus(RM_Loc.T("表情と閉じ/A/I/U/E/Oの連続生成が完了しました。"), RM_Loc.T("口形完了"));
            SetPreviewState(RM_Loc.T("生成済み表情一覧から対象の表情または口形を押すとプレビューできます。"));
            RefreshExpressionListState();
            return;
        }

        if (HasActiveSetupExpressionJobForBase(facePatch, normalizedBaseKey))
        {
            RefreshExpressionListState();
            return;
        }

        bool hasClose = facePatch.HasLipSyncVariant(normalizedBaseKey, "close");
        bool closeJobSucceeded = IsLipSyncVariantSucceeded(facePatch, normalizedBaseKey, "close");
        if (!hasClose && closeJobSucceeded)
        {
            Debug.LogWarning("[VTuberModelCreate] close lip sync job succeeded but cache is still missing. base=" + normalizedBaseKey);
            SetStatus(RM_Loc.T("閉じ口形の生成は完了していますが、ローカル取り込みに失敗しています。プレビューまたは閉じボタンで再取り込みを試してください。"), RM_Loc.T("口形取込待ち"));
            RefreshExpressionListState();
            return;
        }

        // The status message depends on whether the close variant already exists. When nothing was
        // started and nothing is running, the base stays pending, so the next refresh tries again.
        bool startedNext = await TryEnqueueMissingCloudLipSyncVariantJobsAsync(
            facePatch,
            normalizedBaseKey,
            hasClose ? RM_Loc.T("閉じ口形の生成が完了したため、A/I/U/E/Oの連続生成を進めています。") : RM_Loc.T("表情生成が完了したため、閉じ/A/I/U/E/Oの連続生成を進めています。"));
        RefreshExpressionListState();
        if (!startedNext && !HasActiveSetupExpressionJobForBase(facePatch, normalizedBaseKey))
        {
            SetStatus(RM_Loc.T("口形差分の連続生成を進められませんでした。対象の表情を表示してから生成ボタンを押してください。"), RM_Loc.T("口形待ち"));
        }
    }

    /// <summary>
    /// Skips jobs already imported. _videoRequestImportInFlightJobIds.Add returning false means an
    /// import for this job is already running. The id is removed in finally, so a failed import can
    /// be retried on a later refresh.
    /// </summary>
    private async UniTask TryImportCompletedVideoRequestJobAsync(RM_CloudAituberSetupJob job)
    {
        if (job == null || string.IsNullOrWhiteSpace(job.jobId))
        {
            return;
        }
        if (_importedSetupJobIds.Contains(job.jobId) || !_videoRequestImportInFlightJobIds.Add(job.jobId))
        {
            return;
        }

        try
        {
            await TryImportCompletedVideoRequestJobCoreAsync(job);
        }
        finally
        {
            _videoRequestImportInFlightJobIds.Remove(job.jobId);
        }
    }
}
