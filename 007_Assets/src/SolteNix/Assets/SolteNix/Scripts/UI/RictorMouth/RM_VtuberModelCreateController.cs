/*
 * Drives the generation overlay, the result popups and the step indicators of the model creation
 * screen, and finds the current character in the save data. A setup job takes over the overlay
 * through one of the Begin methods, which records its kind plus the expression key or job id it
 * tracks. UpdateSetupJobOverlayState then polls _setupJobs for that kind and shows progress, or
 * calls EndSetupJobOverlay to reset the tracking fields and hide the overlay.
 * EnsureRunningGenerationOverlay re-shows a hidden overlay while work is still running. Success
 * and failure popups go through a shared presenter, and a pending character-ready popup is flushed
 * exactly once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Recolors one step indicator: its background, plus the children named "Number", "Icon" and
    /// "Title" found under it. A missing child, or one without the expected Image or TMP_Text
    /// component, is skipped, so a step without an icon still gets styled. A null background
    /// returns before anything changes.
    /// </summary>
    private static void ApplyStepActiveStyle(Image background, bool active)
    {
        if (background == null)
        {
            return;
        }

        background.color = active ? StepActiveBackgroundColor : StepInactiveBackgroundColor;

        Transform stepRoot = background.transform;

        Transform numberTransform = FindDescendant(stepRoot, "Number");
        Image numberImage = numberTransform != null ? numberTransform.GetComponent<Image>() : null;
        if (numberImage != null)
        {
            numberImage.color = active ? StepActiveAccentColor : StepInactiveBadgeColor;
        }

        Transform iconTransform = FindDescendant(stepRoot, "Icon");
        Image iconImage = iconTransform != null ? iconTransform.GetComponent<Image>() : null;
        if (iconImage != null)
        {
            iconImage.color = active ? StepActiveAccentColor : StepInactiveIconColor;
        }

        Transform titleTransform = FindDescendant(stepRoot, "Title");
        TMP_Text titleText = titleTransform != null ? titleTransform.GetComponent<TMP_Text>() : null;
        if (titleText != null)
        {
            titleText.color = active ? StepActiveTitleColor : StepInactiveTitleColor;
        }
    }

    /// <summary>
    /// Returns true only when the name parses to a Co_SceneManager.SceneName member and the scene
    /// manager singleton exists, and the change itself is left to ChangeScene. A blank name sets a
    /// status message. An unregistered name only logs a warning. An exception thrown by ChangeScene
    /// is caught, logged and shown in the status line.
    /// </summary>
    private bool TryLoadScene(string sceneName)
    {
        if (string.IsNullOrWhiteSpace(sceneName))
        {
            SetStatus(RM_Loc.T("遷移先シーン名が未設定です。"), RM_Loc.T("遷移不可"));
            return false;
        }

        try
        {
            if (TryResolveSceneName(sceneName, out Co_SceneManager.SceneName coSceneName) && Co_SceneManager.Instance != null)
            {
                Co_SceneManager.Instance.ChangeScene(coSceneName);
            }
            else
            {
                Debug.LogWarning($"[VTuberModelCreate] Co_SceneManager is missing or scene is not registered: {sceneName}");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[VTuberModelCreate] Failed to load scene '{sceneName}': {ex.Message}");
            SetStatus(
                RM_Loc.T("シーン「{0}」へ遷移できません。Build Settings への追加を確認してください。", sceneName),
                RM_Loc.T("遷移不可"));
            return false;
        }
    }

    /// <summary>
    /// Brings back an overlay that was hidden while work is still going. When a setup job owns the
    /// overlay, the method re-polls that job only if the generation controller is idle, expression
    /// cache warming is not active and the overlay is hidden. It returns in every case, so the
    /// plain generation overlay never replaces a job-owned one.
    /// </summary>
    private void EnsureRunningGenerationOverlay()
    {
        if (_setupJobOverlayKind != SetupJobOverlayKind.None)
        {
            if (generationController == null || !generationController.IsRunning)
            {
                if (_expressionCacheWarmingOverlayActive == false &&
                    Co_GenerationOverlay.Instance != null && !Co_GenerationOverlay.Instance.IsShowing)
                {
                    UpdateSetupJobOverlayState();
                }
            }
            return;
        }

        if (generationController == null || !generationController.IsRunning ||
            Co_GenerationOverlay.Instance == null || Co_GenerationOverlay.Instance.IsShowing)
        {
            return;
        }

        string detail = string.IsNullOrWhiteSpace(generationController.LastStatus)
            ? RM_Loc.T("生成処理を実行しています。")
            : generationController.LastStatus;

        // A negative stored percent means no progress is known yet. For example, -1 shows an
        // overlay without a bar, while 40 shows 40%.
        if (_lastGenerationProgressPercent >= 0)
        {
            ShowGenerationOverlay(detail, _lastGenerationProgressPercent);
            return;
        }

        ShowGenerationOverlay(detail);
    }

    /// <summary>
    /// Pushes to the overlay only when something changed. needsShow forces a full ShowGlobal when
    /// the overlay isn't marked visible, when warming mode is off, or when HideGenerationOverlay
    /// has reset the displayed total to -1. Otherwise identical counts return early.
    /// </summary>
    private void UpdateExpressionPreparationOverlay(RM_FacePatchController facePatch)
    {
        int total = facePatch.ExpressionCachePreparationTotal;
        int completed = facePatch.ExpressionCachePreparationCompleted;
        bool needsShow = !_generationOverlayVisible || !_expressionCacheWarmingOverlayActive ||
                         _expressionPreparationDisplayedTotal < 0;
        if (!needsShow && total == _expressionPreparationDisplayedTotal &&
            completed == _expressionPreparationDisplayedCompleted)
        {
            return;
        }
        _generationOverlayVisible = true;
        _generationOverlayHasProgress = total > 0;
        // A total of zero means there is nothing to count yet, so a message without counts is
        // shown and the progress bar is left indeterminate.
        string prepareDetail = total > 0
            ? RM_Loc.T("表情の投影キャッシュを準備しています。 {0} / {1} 件", completed, total)
            : RM_Loc.T("表情の貼り付け基準を確認しています。");
        if (needsShow)
        {
            Co_GenerationOverlay.ShowGlobal(RM_Loc.T("準備中"), prepareDetail);
        }
        if (total > 0)
        {
            // The 100f factor makes the division floating point, and flooring shows 100 only once
            // completed equals total. Example: 5 of 12 gives floor(41.67) = 41%.
            Co_GenerationOverlay.SetProgressGlobal(Mathf.FloorToInt(100f * completed / total), prepareDetail);
        }
        else
        {
            Co_GenerationOverlay.SetProgressGlobal(prepareDetail);
        }

        // Remembering what was displayed makes the next call with the same counts a no-op.
        _expressionPreparationDisplayedCompleted = completed;
        _expressionPreparationDisplayedTotal = total;
    }

    private void ShowSourceImageCheckOverlay()
    {
        // The flags are set before showing so that EnsureRunningGenerationOverlay and
        // SetSetupJobOverlayProgress treat the overlay as already visible. The cancel action is
        // cleared so none from an earlier overlay stays attached to the image check.
        _generationOverlayVisible = true;
        _generationOverlayHasProgress = false;
        Co_GenerationOverlay.ClearCancelActionGlobal();
        Co_GenerationOverlay.ShowGlobal(RM_Loc.T("画像を確認中"), RM_Loc.T("画像がインターネット上で公開済みでないかを確認しています。"));
    }

    /// <summary>
    /// The two ShowGenerationOverlay overloads differ only in whether a percent is shown and
    /// flagged. Both refresh the paint overlay buttons with false after showing.
    /// </summary>
    private void ShowGenerationOverlay(string detail)
    {
        _generationOverlayVisible = true;
        _generationOverlayHasProgress = false;
        Co_GenerationOverlay.ShowGlobal(detail);
        RefreshModelTexturePaintOverlayButtons(false);
    }

    private void ShowGenerationOverlay(string detail, int percent)
    {
        _generationOverlayVisible = true;
        _generationOverlayHasProgress = true;
        Co_GenerationOverlay.ShowGlobal(detail, percent);
        RefreshModelTexturePaintOverlayButtons(false);
    }

    /// <summary>
    /// Resetting the displayed expression counts to -1 makes the next
    /// UpdateExpressionPreparationOverlay do a full show instead of skipping as unchanged.
    /// </summary>
    private void HideGenerationOverlay()
    {
        _expressionPreparationDisplayedCompleted = -1;
        _expressionPreparationDisplayedTotal = -1;
        _generationOverlayVisible = false;
        _generationOverlayHasProgress = false;
        Co_GenerationOverlay.HideGlobal();
        RefreshModelTexturePaintOverlayButtons(false);
    }

    /// <summary>
    /// The expression kind tracks a base expression key and a label. Every other kind tracks a job
    /// id in _setupJobOverlayVideoJobId, which the video, background image and both voice kinds
    /// share. A null key is stored as empty, and UpdateExpressionSetupJobOverlayState then returns
    /// without changing anything.
    /// </summary>
    private void BeginSetupJobExpressionOverlay(string baseExpressionKey, string label)
    {
        _setupJobOverlayKind = SetupJobOverlayKind.Expression;
        _setupJobOverlayExpressionBaseKey = baseExpressionKey ?? string.Empty;
        _setupJobOverlayExpressionLabel = string.IsNullOrWhiteSpace(label) ? RM_Loc.T("表情") : label.Trim();
        _setupJobOverlayVideoJobId = string.Empty;
        ShowGenerationOverlay(RM_Loc.T("「{0}」の表情を生成しています…", _setupJobOverlayExpressionLabel));
    }

    private void BeginSetupJobVideoOverlay(string jobId, string label)
    {
        _setupJobOverlayKind = SetupJobOverlayKind.Video;
        _setupJobOverlayExpressionBaseKey = string.Empty;
        _setupJobOverlayExpressionLabel = string.Empty;
        // Clearing the expression fields keeps a leftover base key from the expression kind out of
        // this job's state.
        _setupJobOverlayVideoJobId = jobId ?? string.Empty;
        string displayLabel = string.IsNullOrWhiteSpace(label) ? RM_Loc.T("動画") : label.Trim();
        ShowGenerationOverlay(RM_Loc.T("「{0}」の動画を生成しています…", displayLabel));
    }

    private void BeginSetupJobBackgroundImageOverlay(string jobId)
    {
        _setupJobOverlayKind = SetupJobOverlayKind.BackgroundImage;
        _setupJobOverlayExpressionBaseKey = string.Empty;
        _setupJobOverlayExpressionLabel = string.Empty;
        _setupJobOverlayVideoJobId = jobId ?? string.Empty;
        // The background image and both voice kinds clear the overlay's cancel action before
        // showing. The expression and video kinds leave it as it is.
        Co_GenerationOverlay.ClearCancelActionGlobal();
        ShowGenerationOverlay(RM_Loc.T("背景画像を生成しています…"));
    }

    private void BeginSetupJobVoicePreviewOverlay(string jobId)
    {
        _setupJobOverlayKind = SetupJobOverlayKind.VoiceDesignPreview;
        _setupJobOverlayExpressionBaseKey = string.Empty;
        _setupJobOverlayExpressionLabel = string.Empty;
        _setupJobOverlayVideoJobId = jobId ?? string.Empty;
        Co_GenerationOverlay.ClearCancelActionGlobal();
        ShowGenerationOverlay(RM_Loc.T("試聴サンプル音声（3候補）を生成しています…"));
    }

    /// <summary>
    /// Calls ShowGlobal directly to get a separate title. It sets the same visibility flags and
    /// refreshes the buttons just as ShowGenerationOverlay does.
    /// </summary>
    private void BeginSetupJobVoiceTrainOverlay(string jobId)
    {
        _setupJobOverlayKind = SetupJobOverlayKind.VoiceChangerTrain;
        _setupJobOverlayExpressionBaseKey = string.Empty;
        _setupJobOverlayExpressionLabel = string.Empty;
        _setupJobOverlayVideoJobId = jobId ?? string.Empty;
        Co_GenerationOverlay.ClearCancelActionGlobal();
        _generationOverlayVisible = true;
        _generationOverlayHasProgress = false;
        Co_GenerationOverlay.ShowGlobal(RM_Loc.T("学習中"), RM_Loc.T("専用ボイチェンモデルを学習しています…（所要約45〜55分）\n※アプリを閉じてもクラウド上で学習は継続します。"));
        RefreshModelTexturePaintOverlayButtons(false);
    }

    /// <summary>
    /// After this the kind is None, so EnsureRunningGenerationOverlay stops treating the overlay as
    /// job-owned and falls back to the generation controller's state.
    /// </summary>
    private void EndSetupJobOverlay()
    {
        _setupJobOverlayKind = SetupJobOverlayKind.None;
        _setupJobOverlayExpressionBaseKey = string.Empty;
        _setupJobOverlayExpressionLabel = string.Empty;
        _setupJobOverlayVideoJobId = string.Empty;
        HideGenerationOverlay();
    }

    /// <summary>
    /// Dispatches on the current kind. With None nothing happens.
    /// </summary>
    private void UpdateSetupJobOverlayState()
    {
        if (_setupJobOverlayKind == SetupJobOverlayKind.Expression)
        {
            UpdateExpressionSetupJobOverlayState();
            return;
        }
        if (_setupJobOverlayKind == SetupJobOverlayKind.Video)
        {
            UpdateVideoSetupJobOverlayState();
            return;
        }
        if (_setupJobOverlayKind == SetupJobOverlayKind.BackgroundImage)
        {
            UpdateBackgroundImageSetupJobOverlayState();
            return;
        }
        if (_setupJobOverlayKind == SetupJobOverlayKind.VoiceDesignPreview)
        {
            UpdateVoicePreviewSetupJobOverlayState();
            return;
        }
        if (_setupJobOverlayKind == SetupJobOverlayKind.VoiceChangerTrain)
        {
            UpdateVoiceTrainSetupJobOverlayState();
        }
    }

    /// <summary>
    /// A blank id, an id missing from _setupJobs, a null entry or an ignored id ends the overlay
    /// and clears the active background job id. While the job is active only the progress is
    /// refreshed. Once it leaves the active state, the active id is cleared if it matches, ignoring
    /// case, and the status decides whether to end quietly or report a failure.
    /// </summary>
    private void UpdateBackgroundImageSetupJobOverlayState()
    {
        string jobId = _setupJobOverlayVideoJobId;
        if (string.IsNullOrWhiteSpace(jobId) ||
            !_setupJobs.TryGetValue(jobId, out RM_CloudAituberSetupJob job) ||
            job == null ||
            _ignoredSetupJobIds.Contains(jobId))
        {
            _activeBackgroundImageJobId = string.Empty;
            EndSetupJobOverlay();
            return;
        }

        if (IsActiveSetupJob(job))
        {
            SetSetupJobOverlayProgress(job, RM_Loc.T("背景画像を生成しています…"));
            return;
        }

        if (string.Equals(_activeBackgroundImageJobId, jobId, StringComparison.OrdinalIgnoreCase))
        {
            _activeBackgroundImageJobId = string.Empty;
        }

        if (string.Equals(job.status, "Succeeded", StringComparison.OrdinalIgnoreCase))
        {
            EndSetupJobOverlay();
            return;
        }

        if (string.Equals(job.status, "Failed", StringComparison.OrdinalIgnoreCase))
        {
            EndSetupJobOverlay();
            // The job id is added to the reported failures so that this failure is recorded as
            // already shown to the user.
            _reportedSetupJobFailureIds.Add(job.jobId);
            ShowGenerationFailurePopup(
                RM_Loc.T("背景画像生成"),
                BuildRetryFailureMessage(RM_Loc.T("背景画像の生成に失敗しました。少し時間を置いて、もう一度生成してください。"), job.error));
        }
    }

    /// <summary>
    /// Follows a chain made of the base expression plus one lip-sync variant per mouth shape. The
    /// checks run in a fixed order: an active job shows progress; no missing variants means
    /// success; a failed job gives a failure popup; a base key no longer in the pending chain gives
    /// a generic failure; anything else shows a waiting message. With no face patch or no base key
    /// the overlay is left untouched.
    /// </summary>
    private void UpdateExpressionSetupJobOverlayState()
    {
        RM_FacePatchController facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (facePatch == null ||
            string.IsNullOrWhiteSpace(_setupJobOverlayExpressionBaseKey))
        {
            return;
        }

        // The key is normalized first so that every job lookup and variant check below uses the
        // same base key.
        string normalizedBaseKey = facePatch.ResolveLipSyncBaseExpressionKey(_setupJobOverlayExpressionBaseKey);
        string label = _setupJobOverlayExpressionLabel;
        RM_CloudAituberSetupJob activeSetupJob = FindActiveSetupExpressionJobForBase(facePatch, normalizedBaseKey);
        if (activeSetupJob != null)
        {
            SetExpressionChainOverlayProgress(facePatch, normalizedBaseKey, label, activeSetupJob);
            return;
        }

        if (!facePatch.HasMissingLipSyncVariants(normalizedBaseKey))
        {
            EndSetupJobOverlay();
            if (string.Equals(normalizedBaseKey, facePatch.DefaultLipSyncExpressionKey, StringComparison.OrdinalIgnoreCase))
            {
                // Finishing the default expression also starts applying the natural closed mouth.
                // That runs fire-and-forget through Forget, so this polling method doesn't wait
                // for it.
                TryApplyDefaultNaturalCloseAsync().Forget();
            }
            // While a character-ready popup is pending, the status line is skipped and the popup
            // flushed just below reports completion instead.
            if (!_pendingCharacterReadySuccessPopup)
            {
                string finishedName = string.IsNullOrWhiteSpace(label) ? normalizedBaseKey : label;
                SetStatus(
                    RM_Loc.T("「{0}」の表情と口形差分の生成が完了しました。", finishedName),
                    RM_Loc.T("表情完了"));
            }
            FlushPendingCharacterReadyPopup(RM_Loc.T("3Dモデルと標準表情ができました。"));
            return;
        }

        RM_CloudAituberSetupJob failedSetupJob = FindFailedSetupExpressionJobForBase(facePatch, normalizedBaseKey);
        if (failedSetupJob != null)
        {
            EndSetupJobOverlay();
            if (!string.IsNullOrWhiteSpace(failedSetupJob.jobId))
            {
                _reportedSetupJobFailureIds.Add(failedSetupJob.jobId);
            }
            // Flushing before the failure popup still delivers the pending model-ready popup, with
            // a message that leaves out the expression. The user then sees that popup first and
            // the failure second.
            FlushPendingCharacterReadyPopup(RM_Loc.T("3Dモデルを生成しました。"));
            ShowGenerationFailurePopup(
                RM_Loc.T("表情生成"),
                BuildRetryFailureMessage(RM_Loc.T("表情の生成に失敗しました。少し時間を置いて、もう一度生成してください。"), failedSetupJob.error));
            return;
        }

        if (!_pendingExpressionVariantChainBaseKeys.Contains(normalizedBaseKey))
        {
            EndSetupJobOverlay();
            FlushPendingCharacterReadyPopup(RM_Loc.T("3Dモデルを生成しました。"));
            ShowGenerationFailurePopup(
                RM_Loc.T("表情生成"),
                RM_Loc.T("表情の生成を完了できませんでした。対象の表情を選び直して、もう一度生成してください。"));
            return;
        }

        Co_GenerationOverlay.SetProgressGlobal(
            RM_Loc.T("「{0}」の口形生成の完了を待っています…", label));
    }

    /// <summary>
    /// Progress counts the base expression as one step plus one step per mouth shape, with the
    /// active job's fraction added on top. Example: 5 shapes give 6 steps; 2 done and an active job
    /// at 0.5 give 2.5/6 = 0.4167, shown as 42% and "3/6". The server stage label, when present, is
    /// placed on the line above.
    /// </summary>
    private void SetExpressionChainOverlayProgress(
        RM_FacePatchController facePatch,
        string normalizedBaseKey,
        string label,
        RM_CloudAituberSetupJob activeJob)
    {
        List<string> chainShapeKeys = ResolveExpressionChainMouthShapeKeys(facePatch, normalizedBaseKey);
        int totalSteps = 1 + chainShapeKeys.Count;
        int completedSteps = CountCompletedExpressionChainSteps(facePatch, normalizedBaseKey, chainShapeKeys);
        float activeProgress = activeJob != null ? Mathf.Clamp01(activeJob.progress) : 0f;
        int percent = Mathf.RoundToInt(Mathf.Clamp01((completedSteps + activeProgress) / totalSteps) * 100f);
        // Min keeps the step number from passing the total when every step already counts as
        // complete while a job still reports active.
        int currentStep = Mathf.Min(completedSteps + 1, totalSteps);
        string detail = $"{currentStep}/{totalSteps} {BuildActiveExpressionChainStepDescription(activeJob, normalizedBaseKey, label)}";
        if (!string.IsNullOrWhiteSpace(activeJob?.stageLabel))
        {
            detail = RM_Loc.TServerLabel(activeJob.stageLabel) + "\n" + detail;
        }
        Co_GenerationOverlay.SetProgressGlobal(percent, detail);
    }

    /// <summary>
    /// Takes the mouth shapes from the request's expressionChainMouthShapes, trimmed, with blanks
    /// dropped and duplicates removed ignoring case. For example, [" a", "A", "", "i"] becomes
    /// ["a", "i"]. When the request yields none, every non-blank shape key of the face patch is
    /// used as is.
    /// </summary>
    private List<string> ResolveExpressionChainMouthShapeKeys(RM_FacePatchController facePatch, string normalizedBaseKey)
    {
        var keys = new List<string>();
        RM_CloudAituberSetupJob setupJob = FindSetupExpressionJob(normalizedBaseKey);
        if (setupJob?.request?.expressionChainMouthShapes != null)
        {
            foreach (string key in setupJob.request.expressionChainMouthShapes)
            {
                string trimmed = key != null ? key.Trim() : string.Empty;
                if (!string.IsNullOrWhiteSpace(trimmed) && !keys.Any(x => string.Equals(x, trimmed, StringComparison.OrdinalIgnoreCase)))
                {
                    keys.Add(trimmed);
                }
            }
        }

        if (keys.Count > 0 || facePatch == null)
        {
            return keys;
        }

        foreach (RM_FaceLipSyncMouthShape shape in facePatch.LipSyncMouthShapes)
        {
            if (shape != null && !string.IsNullOrWhiteSpace(shape.key))
            {
                keys.Add(shape.key);
            }
        }
        return keys;
    }

    /// <summary>
    /// A step counts as complete when a succeeded job exists for its key or when the face patch
    /// already holds the result: the cache for the base, the variant for each shape. Without a face
    /// patch only the base job can count, so the result is at most 1.
    /// </summary>
    private int CountCompletedExpressionChainSteps(
        RM_FacePatchController facePatch,
        string normalizedBaseKey,
        List<string> chainShapeKeys)
    {
        int count = 0;

        if (FindSucceededSetupExpressionJob(normalizedBaseKey) != null ||
            (facePatch != null && facePatch.HasExpressionCache(normalizedBaseKey)))
        {
            count++;
        }

        if (facePatch == null)
        {
            return count;
        }

        foreach (string shapeKey in chainShapeKeys)
        {
            string variantKey = facePatch.GetLipSyncVariantExpressionKey(normalizedBaseKey, shapeKey);
            if (FindSucceededSetupExpressionJob(variantKey) != null ||
                facePatch.HasLipSyncVariant(normalizedBaseKey, shapeKey))
            {
                count++;
            }
        }
        return count;
    }

    /// <summary>
    /// The base expression's own job gets the base wording. Otherwise the mouth shape comes from
    /// the request or, failing that, from the text after the last "__" in the job's expression key.
    /// For example, "smile__a" gives "a", shown through BuildMouthShapeButtonLabel. A key ending in
    /// "__" gives no shape and falls back to the generic label text.
    /// </summary>
    private static string BuildActiveExpressionChainStepDescription(
        RM_CloudAituberSetupJob activeJob,
        string normalizedBaseKey,
        string label)
    {
        string jobKey = activeJob?.request != null ? activeJob.request.expressionKey : string.Empty;
        if (string.Equals(jobKey, normalizedBaseKey, StringComparison.OrdinalIgnoreCase))
        {
            return RM_Loc.T("「{0}」の表情を生成しています…", label);
        }

        string gestureShapeKey = activeJob?.request != null ? activeJob.request.expressionMouthShapeKey : string.Empty;
        if (string.IsNullOrWhiteSpace(gestureShapeKey) && !string.IsNullOrWhiteSpace(jobKey))
        {
            int sep = jobKey.LastIndexOf("__", StringComparison.Ordinal);
            if (sep >= 0 && sep + 2 < jobKey.Length)
            {
                gestureShapeKey = jobKey.Substring(sep + 2);
            }
        }
        if (!string.IsNullOrWhiteSpace(gestureShapeKey))
        {
            return RM_Loc.T("口形「{0}」を生成しています…", BuildMouthShapeButtonLabel(gestureShapeKey));
        }
        return RM_Loc.T("「{0}」の口形を生成しています…", label);
    }

    /// <summary>
    /// Works like the background image check, but takes the display label from the job itself and
    /// keeps no separate active job id.
    /// </summary>
    private void UpdateVideoSetupJobOverlayState()
    {
        string jobId = _setupJobOverlayVideoJobId;
        if (string.IsNullOrWhiteSpace(jobId) ||
            !_setupJobs.TryGetValue(jobId, out RM_CloudAituberSetupJob job) ||
            job == null ||
            _ignoredSetupJobIds.Contains(jobId))
        {
            EndSetupJobOverlay();
            return;
        }

        if (IsActiveSetupJob(job))
        {
            string label = string.IsNullOrWhiteSpace(job.label) ? RM_Loc.T("動画") : job.label;
            SetSetupJobOverlayProgress(job, RM_Loc.T("「{0}」の動画を生成しています…", label));
            return;
        }

        if (string.Equals(job.status, "Succeeded", StringComparison.OrdinalIgnoreCase))
        {
            EndSetupJobOverlay();
            return;
        }

        if (string.Equals(job.status, "Failed", StringComparison.OrdinalIgnoreCase))
        {
            EndSetupJobOverlay();
            _reportedSetupJobFailureIds.Add(job.jobId);
            ShowGenerationFailurePopup(
                RM_Loc.T("動画生成"),
                BuildRetryFailureMessage(RM_Loc.T("動画の生成に失敗しました。少し時間を置いて、もう一度生成してください。"), job.error));
        }
    }

    /// <summary>
    /// Shows the overlay, with the default or custom title, when it is hidden or this controller
    /// thinks it is hidden. If it is already up, it re-shows only to change to a custom title. A
    /// positive progress is turned into a percent (0.374 gives 37). Zero or a negative value leaves
    /// an indeterminate bar. The progress text is updated even when no overlay instance exists.
    /// </summary>
    private void SetSetupJobOverlayProgress(RM_CloudAituberSetupJob job, string detail, string customTitle = null)
    {
        if (job != null && !string.IsNullOrWhiteSpace(job.stageLabel))
        {
            detail = RM_Loc.TServerLabel(job.stageLabel) + "\n" + detail;
        }
        string title = string.IsNullOrWhiteSpace(customTitle) ? RM_Loc.T("生成中") : customTitle;
        if (Co_GenerationOverlay.Instance != null)
        {
            if (!Co_GenerationOverlay.Instance.IsShowing || !_generationOverlayVisible)
            {
                _generationOverlayVisible = true;
                Co_GenerationOverlay.ClearCancelActionGlobal();
                Co_GenerationOverlay.ShowGlobal(title, detail);
            }
            else if (!string.IsNullOrWhiteSpace(customTitle))
            {
                Co_GenerationOverlay.ShowGlobal(title, detail);
            }
        }
        if (job != null && job.progress > 0f)
        {
            _generationOverlayHasProgress = true;
            Co_GenerationOverlay.SetProgressGlobal(Mathf.RoundToInt(Mathf.Clamp01(job.progress) * 100f), detail);
        }
        else
        {
            _generationOverlayHasProgress = false;
            Co_GenerationOverlay.SetProgressGlobal(detail);
        }
    }

    private RM_CloudAituberSetupJob FindActiveSetupExpressionJobForBase(RM_FacePatchController facePatch, string baseExpressionKey)
    {
        return FindSetupExpressionJobForBaseByStatus(facePatch, baseExpressionKey, IsActiveSetupJob);
    }

    private RM_CloudAituberSetupJob FindFailedSetupExpressionJobForBase(RM_FacePatchController facePatch, string baseExpressionKey)
    {
        return FindSetupExpressionJobForBaseByStatus(
            facePatch,
            baseExpressionKey,
            job => job != null && string.Equals(job.status, "Failed", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Checks the base expression's job first, then each mouth-shape variant in the face patch's
    /// order, and returns the first job the predicate accepts. The predicate can receive null when
    /// no job is stored for a key, which the failed-status lambda checks for explicitly.
    /// </summary>
    private RM_CloudAituberSetupJob FindSetupExpressionJobForBaseByStatus(
        RM_FacePatchController facePatch,
        string baseExpressionKey,
        Func<RM_CloudAituberSetupJob, bool> predicate)
    {
        if (facePatch == null || string.IsNullOrWhiteSpace(baseExpressionKey) || predicate == null)
        {
            return null;
        }

        string normalizedBaseKey = facePatch.ResolveLipSyncBaseExpressionKey(baseExpressionKey);
        RM_CloudAituberSetupJob baseJob = FindSetupExpressionJob(normalizedBaseKey);
        if (predicate(baseJob))
        {
            return baseJob;
        }

        foreach (RM_FaceLipSyncMouthShape shape in facePatch.LipSyncMouthShapes)
        {
            if (shape == null || string.IsNullOrWhiteSpace(shape.key))
            {
                continue;
            }

            string variantKey = facePatch.GetLipSyncVariantExpressionKey(normalizedBaseKey, shape.key);
            RM_CloudAituberSetupJob variantJob = FindSetupExpressionJob(variantKey);
            if (predicate(variantJob))
            {
                return variantJob;
            }
        }

        return null;
    }

    /// <summary>
    /// Marks which popup operation is in progress and resets its completed flag, so a result left
    /// over from an earlier operation isn't read as this one's.
    /// </summary>
    private void BeginPopupOperation(string operationName)
    {
        _activePopupOperation = operationName;
        _activePopupOperationCompleted = false;
    }

    private void ClearPopupOperation()
    {
        _activePopupOperation = string.Empty;
        _activePopupOperationCompleted = false;
    }

    /// <summary>
    /// Used when the handoff stops early. It hides the overlay and delivers the pending success
    /// popup with the model-only message, and does nothing if no popup is pending.
    /// </summary>
    private void AbortPendingCharacterReadyHandoff()
    {
        if (!_pendingCharacterReadySuccessPopup)
        {
            return;
        }

        HideGenerationOverlay();
        FlushPendingCharacterReadyPopup(RM_Loc.T("3Dモデルを生成しました。"));
    }

    private void FlushPendingCharacterReadyPopup(string message)
    {
        if (!_pendingCharacterReadySuccessPopup)
        {
            return;
        }

        // The flag is cleared before showing, so repeated flush calls from different paths show
        // the popup only once.
        _pendingCharacterReadySuccessPopup = false;
        ShowGenerationSuccessPopup(message);
    }

    private static void ShowGenerationSuccessPopup(string message)
    {
        Co_ModularPopupPresenter.ShowGlobal(
            RM_Loc.T("生成が完了しました"),
            message,
            null);
    }

    private static void ShowGenerationFailurePopup(string operationName, string message)
    {
        // The operation name is compared in its untranslated form before being localized for the
        // popup, and only the matched operation skips the added refund notice.
        if (operationName != "保存済みキャラ読込")
        {
            message = message + "\n\n" + RM_Loc.T("生成失敗が確定した場合、消費ポイントは自動返却されます。通常はすぐに、障害時は約90分かかる場合があります（復旧状況により前後します）。戻らない場合はお問い合わせください。");
        }
        Co_ModularPopupPresenter.ShowGlobal(
            RM_Loc.T("生成に失敗しました"),
            message,
            string.IsNullOrWhiteSpace(operationName) ? null : RM_Loc.T(operationName));
    }

    private void ShowGenerationBusyPopup(string message)
    {
        SetStatus(
            RM_Loc.T("現在生成中です。完了を待ってからもう一度操作してください。"),
            RM_Loc.T("生成中"));
        Co_ModularPopupPresenter.ShowGlobal(
            RM_Loc.T("現在生成中です"),
            string.IsNullOrWhiteSpace(message) ? RM_Loc.T("同じ生成処理がすでに進行中です。完了後、対象の表情または口形を押して取り込んでください。") : message,
            null);
    }

    /// <summary>
    /// Sanitizes the cloud error through the generation service, then caps it at 160 characters. A
    /// 200-character error becomes its first 160 characters plus "...", 163 in total. A blank
    /// detail yields an empty string, and callers then drop the extra line.
    /// </summary>
    private static string BuildPopupDetail(string detail)
    {
        if (string.IsNullOrWhiteSpace(detail))
        {
            return string.Empty;
        }

        string trimmed = RM_CloudAituberGenerationService.SanitizeUserFacingCloudError(detail);
        const int maxLength = 160;
        return trimmed.Length <= maxLength ? trimmed : trimmed.Substring(0, maxLength) + "...";
    }

    private string ReadGenerationControllerStatus()
    {
        return generationController != null ? generationController.LastStatus : string.Empty;
    }

    private static string BuildRetryFailureMessage(string message, string detail)
    {
        string tailDetail = BuildPopupDetail(detail);
        return string.IsNullOrWhiteSpace(tailDetail) ? message : message + "\n" + tailDetail;
    }

    /// <summary>
    /// When the controller reports that the last character load needs support, the sanitized detail
    /// replaces the retry wording entirely. If that detail is empty, the retry message is used.
    /// </summary>
    private string BuildModelLoadFailureMessage(string retryMessage, string detail)
    {
        if (generationController != null && generationController.LastCharacterLoadNeedsSupport)
        {
            string supportMessage = BuildPopupDetail(detail);
            if (!string.IsNullOrWhiteSpace(supportMessage))
            {
                return supportMessage;
            }
        }

        return BuildRetryFailureMessage(retryMessage, detail);
    }

    /// <summary>
    /// Maps the six known mouth-shape keys to localized one-character labels. Any other key is
    /// shown unchanged.
    /// </summary>
    private static string BuildMouthShapeButtonLabel(string mouthShapeKey)
    {
        return mouthShapeKey switch
        {
            "close" => RM_Loc.T("閉"),
            "a" => RM_Loc.T("あ"),
            "i" => RM_Loc.T("い"),
            "u" => RM_Loc.T("う"),
            "e" => RM_Loc.T("え"),
            "o" => RM_Loc.T("お"),
            _ => mouthShapeKey
        };
    }

    /// <summary>
    /// Reads the percent back from the shown text, preferring the active text over the default one.
    /// Every non-digit is stripped, so "42%" gives 42. Values above 100 clamp to 100, and a digit
    /// run too long for an int fails to parse and gives 0.
    /// </summary>
    private int ReadActiveProgressPercent()
    {
        TMP_Text activeText = _activeProgressPercentText != null
            ? _activeProgressPercentText
            : progressPercentText;
        if (activeText == null || string.IsNullOrWhiteSpace(activeText.text))
        {
            return 0;
        }

        string digits = new string(activeText.text.Where(char.IsDigit).ToArray());
        return int.TryParse(digits, out int parsed) ? Mathf.Clamp(parsed, 0, 100) : 0;
    }

    /// <summary>
    /// Enum.TryParse here is case-sensitive, and it also accepts numeric strings even when they
    /// don't match a defined member.
    /// </summary>
    private static bool TryResolveSceneName(string sceneName, out Co_SceneManager.SceneName coSceneName)
    {
        return Enum.TryParse(sceneName, out coSceneName);
    }

    /// <summary>
    /// Matches a saved character by rigged, merged or generated path, with ordinal comparison and
    /// blank paths ignored, and the first entry matching any of them wins. With no match, or no
    /// generation controller, the cached _currentCreatedCharacter is returned.
    /// </summary>
    private RM_MeshySave.CreatedCharacter FindCurrentCreatedCharacterFromSave()
    {
        if (generationController == null)
        {
            return _currentCreatedCharacter;
        }

        string gen = generationController.CurrentGeneratedModelPath;
        string rigged = generationController.CurrentRiggedModelPath;
        string merged = generationController.CurrentMergedModelPath;

        return RM_MeshySave.GetCreatedCharacters()
            .FirstOrDefault(x =>
                (!string.IsNullOrWhiteSpace(rigged) && string.Equals(x.rigged, rigged, StringComparison.Ordinal))
                || (!string.IsNullOrWhiteSpace(merged) && string.Equals(x.merged, merged, StringComparison.Ordinal))
                || (!string.IsNullOrWhiteSpace(gen) && string.Equals(x.gen, gen, StringComparison.Ordinal)))
            ?? _currentCreatedCharacter;
    }

    /// <summary>
    /// Picks a source in order: the saved match, then the pending character, then the cached field.
    /// It then looks up the stored entry again by built key or by any non-blank path. The result is
    /// written back to _currentCreatedCharacter, so calling this also updates that cache.
    /// </summary>
    private RM_MeshySave.CreatedCharacter ResolveStreamingPreviewCharacter()
    {
        RM_MeshySave.CreatedCharacter persistedCurrent = FindCurrentCreatedCharacterFromSave();
        RM_MeshySave.CreatedCharacter pendingCharacter = RM_MeshySave.GetPendingCreatedCharacter();
        RM_MeshySave.CreatedCharacter source = persistedCurrent
            ?? pendingCharacter
            ?? _currentCreatedCharacter;
        if (source == null)
        {
            return null;
        }

        string sourceKey = RM_MeshySave.BuildCreatedCharacterKey(source);
        RM_MeshySave.CreatedCharacter resolved = RM_MeshySave.GetCreatedCharacters()
            .FirstOrDefault(x =>
                string.Equals(RM_MeshySave.BuildCreatedCharacterKey(x), sourceKey, StringComparison.Ordinal)
                || (!string.IsNullOrWhiteSpace(source.rigged) && string.Equals(x.rigged, source.rigged, StringComparison.Ordinal))
                || (!string.IsNullOrWhiteSpace(source.merged) && string.Equals(x.merged, source.merged, StringComparison.Ordinal))
                || (!string.IsNullOrWhiteSpace(source.gen) && string.Equals(x.gen, source.gen, StringComparison.Ordinal)))
            ?? source;

        _currentCreatedCharacter = resolved;
        return resolved;
    }

    /// <summary>
    /// Uses the label when set, otherwise the resolved path's file name without extension; for
    /// example, ".../hero_rigged.glb" gives "hero_rigged". With no usable path, the fixed
    /// placeholder title is returned.
    /// </summary>
    private static string BuildCreatedCharacterTitle(RM_MeshySave.CreatedCharacter character)
    {
        if (!string.IsNullOrWhiteSpace(character?.label))
        {
            return character.label;
        }

        string path = ResolveCreatedCharacterPath(character);
        return string.IsNullOrWhiteSpace(path) ? "Unnamed Model" : Path.GetFileNameWithoutExtension(path);
    }
}
