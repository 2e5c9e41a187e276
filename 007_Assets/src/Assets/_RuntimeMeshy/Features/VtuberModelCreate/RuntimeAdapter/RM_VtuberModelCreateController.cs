/*
 * Drives lip-sync mouth-shape variant generation through backend setup jobs, resumes a saved
 * character or a cloud generation checkpoint at startup, and reacts when a character model becomes
 * ready. HandleCharacterReady starts EnsureDefaultExpressionFamilyQueuedAsync, which calls
 * TryEnqueueMissingCloudLipSyncVariantJobsAsync, which uses
 * ResolveLipSyncVariantSourceImagePathAsync to pick the source image for the one job it sends.
 * TryLoadPendingCreatedCharacterAsync hands off to TryResumePendingCloudGenerationAsync when no
 * saved character is pending. Several sets are shared across calls:
 * _activeExpressionGenerationKeys locks an expression while it is being enqueued,
 * _autoQueuedDefaultExpressionAituberIds limits automatic queuing to one per scope, and
 * _appliedDefaultNaturalCloseAituberIds limits the automatic close-mouth apply.
 * _activePopupOperation and _pendingCharacterReadySuccessPopup carry popup state from the load
 * paths into HandleCharacterReady.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;






public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{

    /// <summary>
    /// Imports each key from BuildPendingExpressionImportKeys in order and shows overlay progress.
    /// It returns true if at least one import reported success. An empty key list returns false at
    /// once, without touching the overlay. The percent is i*100/count rounded, so 4 keys show 0,
    /// 25, 50 and 75 with labels 1/4 to 4/4; it never reaches 100 here.
    /// </summary>
    async Cysharp.Threading.Tasks.UniTask<bool> ImportPendingExpressionJobsWithProgressAsync(
        RM_FacePatchController facePatch,
        string baseExpressionKey)
    {
        List<string> keys = BuildPendingExpressionImportKeys(facePatch, baseExpressionKey);
        if (keys.Count <= 0)
        {
            return false;
        }

        // The overlay's visibility is captured before the loop so the finally block can restore
        // it. The overlay is hidden only if it was not showing before; otherwise the setup-job
        // overlay state is refreshed instead.
        bool overlayWasVisible = _generationOverlayVisible;
        bool importedAny = false;

        try
        {
            for (int i = 0; i < keys.Count; i++)
            {
                string progressText = RM_Loc.T("表情と口形を取り込んでいます… {0}/{1}", i + 1, keys.Count);
                ShowGenerationOverlay(
                    progressText,
                    Mathf.RoundToInt(i * 100f / keys.Count));
                SetStatus(progressText, RM_Loc.T("口形取込"));
                // Waits one Update frame so the new progress text can render before the import
                // runs. The token is tied to this component's destruction, so destroying it
                // cancels here, and the finally block still runs.
                await Cysharp.Threading.Tasks.UniTask.Yield(
                    Cysharp.Threading.Tasks.PlayerLoopTiming.Update,
                    this.GetCancellationTokenOnDestroy());

                // The import is awaited before combining with the earlier result, so every key is
                // imported. A short-circuiting `importedAny || await ...` would skip the imports
                // after the first success.
                bool hasImportedBefore = importedAny;
                // applyAfterImport is false, so importing does not switch the shown expression
                // partway through the batch.
                bool importedOne = await TryImportSucceededExpressionJobByKeyAsync(
                    facePatch,
                    keys[i],
                    applyAfterImport: false);
                importedAny = hasImportedBefore || importedOne;
            }
        }
        finally
        {
            if (!overlayWasVisible)
            {
                HideGenerationOverlay();
            }
            else
            {
                UpdateSetupJobOverlayState();
            }
        }

        return importedAny;
    }


    /// <summary>
    /// Parses with DateTimeOffset.TryParse and converts to UTC, so "10:00+09:00" yields 01:00 UTC.
    /// Null, blank or unparsable input returns DateTime.MinValue, which sorts before every real
    /// timestamp.
    /// </summary>
    private static DateTime ParseIsoTimestamp(string iso)
    {
        if (!DateTimeOffset.TryParse(iso, out DateTimeOffset value))
        {
            return DateTime.MinValue;
        }

        return value.UtcDateTime;
    }


    /// <summary>
    /// Returns the first value that is not null or whitespace, trimmed; ("", "  ", " a ") gives
    /// "a". A null array, or one whose items are all blank, gives an empty string.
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
    /// Does nothing for a null job or a blank jobId. Otherwise the id goes into both the ignored
    /// and the imported id collections and is removed from _setupJobs. The log uses ?. because
    /// job.request may be null.
    /// </summary>
    void IgnoreSetupExpressionJob(RM_CloudAituberSetupJob job, string reason)
    {
        if (job == null || string.IsNullOrWhiteSpace(job.jobId))
        {
            return;
        }

        _ignoredSetupJobIds.Add(job.jobId);
        _importedSetupJobIds.Add(job.jobId);
        _setupJobs.Remove(job.jobId);
        Debug.LogWarning(
            "[VTuberModelCreate] ignored setup expression job. jobId=" + job.jobId +
            " expression=" + job.request?.expressionKey +
            " reason=" + reason);
    }

    /// <summary>
    /// Scans the mouth shapes of the normalized base expression and sends at most one backend job.
    /// The first shape that still needs generating is the lead; the keys of the later ones ride
    /// along as the chain. Example: with 5 shapes, 1 already cached, 1 with an active job and 3
    /// missing, one job is created for the first missing shape, with the other two as its chain.
    /// That gives queuedCount 1 and backendHandledCount 2. Returns true when anything was queued or
    /// is already being handled by the backend.
    /// </summary>
    async Cysharp.Threading.Tasks.UniTask<bool> TryEnqueueMissingCloudLipSyncVariantJobsAsync(
        RM_FacePatchController facePatch,
        string baseExpressionKey,
        string queuedStatusMessage,
        bool regenerateCached = false)
    {
        // When cloud setup jobs are off, the face patch is missing or the base key is blank, the
        // method returns false without changing the status.
        if (!useCloudSetupJobs ||
            facePatch == null ||
            string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return false;
        }

        RM_CloudStreamingApiConfig apiConfig = BuildSetupJobApiConfig();
        if (!RM_CloudAituberSetupJobService.CanUseSetupJobApi(apiConfig))
        {
            return false;
        }

        // The normalized base key is used for every variant lookup and request below, so callers
        // may pass an unnormalized key.
        string normalizedBaseKey = facePatch.ResolveLipSyncBaseExpressionKey(baseExpressionKey);
        float timeoutSec = ResolveSetupJobPreparationTimeoutSec(apiConfig);
        int queuedCount = 0;
        int backendHandledCount = 0;
        string leadMouthShapeKey = string.Empty;
        string leadExpressionKey = string.Empty;
        string leadLabel = string.Empty;
        string leadPrompt = string.Empty;
        string leadSourceExpressionKey = string.Empty;
        List<string> chainMouthShapeKeys = new List<string>();

        foreach (RM_FaceLipSyncMouthShape shape in facePatch.LipSyncMouthShapes)
        {
            if (shape == null || string.IsNullOrWhiteSpace(shape.key))
            {
                continue;
            }

            string mouthShapeKey = shape.key;
            // regenerateCached forces a shape to be considered even when its variant already
            // exists in the face patch.
            if (!regenerateCached && facePatch.HasLipSyncVariant(normalizedBaseKey, mouthShapeKey))
            {
                continue;
            }

            if (!facePatch.TryBuildLipSyncVariantRequest(
                    normalizedBaseKey,
                    mouthShapeKey,
                    out string expressionKey,
                    out string label,
                    out string prompt,
                    out string sourceExpressionKey))
            {
                continue;
            }

            // A succeeded job counts as handled only if importing it works or its expression is
            // already cached. Otherwise the shape falls through and can be queued again.
            RM_CloudAituberSetupJob existingJob = FindSucceededSetupExpressionJob(expressionKey);
            if (IsSucceededSetupJob(existingJob) &&
                (await TryImportCompletedExpressionImageJobAsync(existingJob, true, applyAfterImport: true) ||
                 facePatch.HasExpressionCache(expressionKey)))
            {
                backendHandledCount++;
                continue;
            }

            // A shape whose expression already has an active job is counted as handled, and no
            // duplicate request is sent.
            RM_CloudAituberSetupJob pendingJob = FindSetupExpressionJob(expressionKey);
            if (IsActiveSetupJob(pendingJob))
            {
                backendHandledCount++;
                continue;
            }

            // Only the first missing shape keeps its expression key, label, prompt and source. For
            // the later shapes only the mouth-shape key is kept, in the chain; the other values
            // from TryBuildLipSyncVariantRequest are dropped.
            if (string.IsNullOrWhiteSpace(leadMouthShapeKey))
            {
                leadMouthShapeKey = mouthShapeKey;
                leadExpressionKey = expressionKey;
                leadLabel = label;
                leadPrompt = prompt;
                leadSourceExpressionKey = sourceExpressionKey;
            }
            else
            {
                chainMouthShapeKeys.Add(mouthShapeKey);
            }
        }

        if (!string.IsNullOrWhiteSpace(leadMouthShapeKey))
        {
            // This lock key stops two concurrent calls from enqueueing the same lead expression.
            // If another call already holds it, this call counts the shape as handled without
            // queuing anything. The finally block releases the key on every path, including the
            // early returns in the catch blocks.
            string leadGenerationKey = BuildExpressionGenerationLockKey("expression-key", leadExpressionKey);
            if (!_activeExpressionGenerationKeys.Add(leadGenerationKey))
            {
                backendHandledCount++;
            }
            else
            {
                try
                {
                    string sourcePath = await ResolveLipSyncVariantSourceImagePathAsync(
                        facePatch,
                        apiConfig,
                        normalizedBaseKey,
                        leadExpressionKey,
                        leadMouthShapeKey,
                        leadSourceExpressionKey);
                    // A missing source image is only logged; nothing is queued and no status is
                    // set. Whether the method then returns true depends on the shapes already
                    // counted as handled.
                    if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
                    {
                        Debug.LogWarning(
                            "[VTuberModelCreate] lip sync source image missing. expression=" + leadExpressionKey +
                            " mouth=" + leadMouthShapeKey +
                            " source=" + leadSourceExpressionKey +
                            " path=" + sourcePath);
                    }
                    else
                    {
                        try
                        {
                            SetStatus(
                                RM_Loc.T("口形差分「{0}」をBackendキューへ追加しています。", leadLabel),
                                RM_Loc.T("口形キュー準備"));
                            Debug.Log(
                                "[VTuberModelCreate] enqueue lip sync variant expression=" + leadExpressionKey +
                                " mouth=" + leadMouthShapeKey +
                                " sourceFile=" + Path.GetFileName(sourcePath) +
                                " chain=" + string.Join("/", chainMouthShapeKeys));
                            // The creation request runs under the setup-preparation timeout. It
                            // carries the lead's data, a region built from the same source path,
                            // the normalized base key, the lead mouth shape and the chain keys as
                            // an array.
                            RM_CloudAituberSetupJob job = await RunSetupPreparationWithTimeoutAsync(
                                token => RM_CloudAituberSetupJobService.CreateExpressionImageJobAsync(
                                    apiConfig,
                                    ResolveCurrentAituberId(),
                                    leadExpressionKey,
                                    leadLabel,
                                    leadPrompt,
                                    sourcePath,
                                    facePatch.CreateExpressionImageRegion(sourcePath),
                                    token,
                                    normalizedBaseKey,
                                    leadMouthShapeKey,
                                    chainMouthShapeKeys.ToArray()),
                                RM_Loc.T("Backend口形生成キュー追加"),
                                timeoutSec);
                            // The job is registered before the counters change, so the poller
                            // started at the end can already see it.
                            RegisterSetupJob(job);
                            Debug.Log(
                                "[VTuberModelCreate] queued lip sync variant expression=" + leadExpressionKey +
                                " job=" + job.jobId +
                                " pointCost=" + job.pointCost);
                            queuedCount += 1;
                            backendHandledCount += 1;
                        }
                        catch (RM_InsufficientPointsException pointEx)
                        {
                            // ポイント不足は失敗扱いにしない。
                            Debug.LogWarning(
                                "[VTuberModelCreate] Cloud lip sync variant job enqueue rejected (insufficient points): " +
                                pointEx.Message);
                            SetStatus(
                                RM_Loc.T("ポイントが不足しています。チャージ後にもう一度お試しください。"),
                                RM_Loc.T("ポイント不足"));
                            RM_PointWallet.ShowInsufficientPointsGuide(pointEx);
                            // Returns false no matter how many shapes were counted as handled
                            // before, so this call starts no polling and sets no final status.
                            return false;
                        }
                        catch (Exception ex)
                        {
                            Debug.LogWarning("[VTuberModelCreate] Cloud lip sync variant job enqueue failed: " + ex.Message);
                            // An outdated-service exception shows its own message; any other
                            // failure shows the generic deployment hint.
                            SetStatus(
                                ex is RM_ExpressionServiceOutdatedException
                                    ? ex.Message
                                    : RM_Loc.T("Backend 口形生成キューの追加に失敗しました。Backend のデプロイ状態を確認してください。"),
                                RM_Loc.T("口形キュー失敗"));
                            return false;
                        }
                    }
                }
                finally
                {
                    _activeExpressionGenerationKeys.Remove(leadGenerationKey);
                }
            }
        }

        // With nothing queued and nothing already in progress, the method returns false and leaves
        // the status untouched.
        if (queuedCount <= 0 && backendHandledCount <= 0)
        {
            return false;
        }

        // The caller's message is used only when a job was queued and the message is not blank;
        // otherwise the default text is shown. When nothing was queued but jobs are in progress,
        // the in-progress text is shown instead.
        string statusMessage = queuedCount > 0
            ? (string.IsNullOrWhiteSpace(queuedStatusMessage)
                ? RM_Loc.T("不足している口形差分をBackendキューに追加しました。")
                : queuedStatusMessage)
            : RM_Loc.T("不足している口形差分はBackendで生成中です。完了後、対象の口形を押すと取り込みます。");
        SetStatus(statusMessage, queuedCount > 0 ? RM_Loc.T("口形キュー") : RM_Loc.T("口形生成中"));
        SetPreviewState(RM_Loc.T("口形差分は画面下の進捗に表示され、完了後に生成済み表情一覧から対象を押すと取り込みます。"));
        // Polling starts on every true return, including when no new job was queued this time.
        StartSetupJobPolling();
        return true;
    }


    /// <summary>
    /// Handles three kinds of source. "neutral", matched case-insensitively, prepares the neutral
    /// face image file. The base expression's close variant must exist as a lip-sync variant. Any
    /// other expression must be in the expression cache. In the last two cases one import of a
    /// succeeded job is tried first. Returns an empty string when the source is not ready, which
    /// the caller treats as a missing image.
    /// </summary>
    async Cysharp.Threading.Tasks.UniTask<string> ResolveLipSyncVariantSourceImagePathAsync(
        RM_FacePatchController facePatch,
        RM_CloudStreamingApiConfig apiConfig,
        string normalizedBaseKey,
        string expressionKey,
        string mouthShapeKey,
        string sourceExpressionKey)
    {
        if (string.Equals(sourceExpressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            SetStatus(
                RM_Loc.T("口形差分の元になるNeutral顔画像を準備しています。"),
                RM_Loc.T("口形準備"));
            Debug.Log(
                "[VTuberModelCreate] preparing lip sync source expression=" + expressionKey +
                " mouth=" + mouthShapeKey +
                " source=" + sourceExpressionKey);
            return await ResolveNeutralSourceImageFileForSetupJobAsync(
                facePatch,
                apiConfig,
                RM_Loc.T("Neutral顔画像の保存"));
        }

        // The close key is built from the normalized base key and compared case-insensitively, so
        // "Close" and "close" spellings of the key match.
        string closeKey = facePatch.GetLipSyncVariantExpressionKey(normalizedBaseKey, "close");
        bool sourceIsCloseVariant = string.Equals(sourceExpressionKey, closeKey, StringComparison.OrdinalIgnoreCase);
        if (sourceIsCloseVariant && !facePatch.HasLipSyncVariant(normalizedBaseKey, "close"))
        {
            await TryImportSucceededExpressionJobByKeyAsync(
                facePatch,
                closeKey,
                applyAfterImport: false);
            if (!facePatch.HasLipSyncVariant(normalizedBaseKey, "close"))
            {
                Debug.LogWarning(
                    "[VTuberModelCreate] lip sync close source is not ready. expression=" + expressionKey +
                    " source=" + sourceExpressionKey);
                return string.Empty;
            }
        }

        // The cache check applies only to sources that are not the close variant. A close variant
        // that already exists goes straight to the path lookup.
        if (!sourceIsCloseVariant && !facePatch.HasExpressionCache(sourceExpressionKey))
        {
            await TryImportSucceededExpressionJobByKeyAsync(
                facePatch,
                sourceExpressionKey,
                applyAfterImport: false);
            if (!facePatch.HasExpressionCache(sourceExpressionKey))
            {
                Debug.LogWarning(
                    "[VTuberModelCreate] lip sync source expression is not ready. expression=" + expressionKey +
                    " source=" + sourceExpressionKey);
                return string.Empty;
            }
        }

        return facePatch.GetCachedExpressionImageFilePath(sourceExpressionKey);
    }


    /// <summary>
    /// Waits one frame, then loads the pending saved character if there is one. Without a
    /// generation controller it only hides the overlay. Without a pending character it starts the
    /// cloud checkpoint resume and returns.
    /// </summary>
    async Cysharp.Threading.Tasks.UniTaskVoid TryLoadPendingCreatedCharacterAsync()
    {
        // 他コンポーネントの初期化を1フレーム待つ。
        await Cysharp.Threading.Tasks.UniTask.Yield();

        if (generationController == null)
        {
            HideGenerationOverlay();
            return;
        }

        RM_MeshySave.CreatedCharacter pendingCharacter = RM_MeshySave.GetPendingCreatedCharacter();
        if (pendingCharacter == null)
        {
            TryResumePendingCloudGenerationAsync().Forget();
            return;
        }

        // The current character is set before the file check, so it stays set even when the model
        // file turns out to be missing.
        _currentCreatedCharacter = pendingCharacter;
        string displayName = BuildCreatedCharacterTitle(pendingCharacter);
        string filePath = ResolveCreatedCharacterPath(pendingCharacter);
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
        {
            // The pending entry is cleared on the missing-file path here and before loading below,
            // so the load is attempted from the pending entry only once.
            RM_MeshySave.ClearPendingCreatedCharacter();
            HideGenerationOverlay();
            SetStatus(RM_Loc.T("保存済みキャラ「{0}」のモデルファイルが見つかりません。", displayName), RM_Loc.T("再開不可"));
            ShowGenerationFailurePopup(
                "保存済みキャラ読込",
                RM_Loc.T("保存済みキャラのモデルファイルが見つかりません。保存ファイルを確認してから、もう一度開いてください。"));
            RefreshGenerationButtons();
            return;
        }

        RM_MeshySave.ClearPendingCreatedCharacter();
        // These flags are reset before loading so that results from an earlier character cannot
        // leak into this one.
        _savedCharacterLoadDone = false;
        _rigRetryPromptShown = false;
        Debug.Log(
            "[VTuberModelCreate] 保存済みキャラ読込 開始 entry=pending aituberId=" +
            (string.IsNullOrWhiteSpace(pendingCharacter.aituberId) ? "-" : pendingCharacter.aituberId) +
            " path=" + filePath);
        ShowGenerationPhase();
        SetStatus(RM_Loc.T("保存済みキャラ「{0}」を読み込み中です。", displayName), RM_Loc.T("再開中"));
        SetProgressPercent(15);
        SetInputState(RM_Loc.T("保存済みキャラ"));
        SetPreviewState(RM_Loc.T("保存済みモデルを読み込み、プレビューへ反映します。"));
        SetGenerationButtonsRunning(true);
        BeginPopupOperation("保存済みキャラ読込");
        ShowGenerationOverlay(RM_Loc.T("保存済みキャラを読み込んでいます。"));

        // Loading is cancelled when this component is destroyed.
        bool loaded = await generationController.LoadCreatedCharacterAsync(
            pendingCharacter,
            this.GetCancellationTokenOnDestroy());

        SetStatus(
            loaded
                ? RM_Loc.T("保存済みキャラ「{0}」を読み込みました。", displayName)
                : RM_Loc.T("保存済みキャラ「{0}」の読み込みに失敗しました。", displayName),
            loaded ? RM_Loc.T("再開完了") : RM_Loc.T("再開失敗"));

        // On success the rig-repair candidate is set only if none is waiting already. The prompt
        // is held back until the grace period ends: at 12.5 s since startup with a 2 s grace, the
        // earliest time is 14.5 s.
        if (loaded)
        {
            HideGenerationOverlay();
            RefreshSetupJobsFromBackendAsync().Forget();
            _savedCharacterLoadDone = true;
            // 修復が必要なキャラは、読み込み報告の後でポップアップを出す。
            if (_rigRetryCandidate == null && RM_RigRetryPrompt.NeedsRepair(pendingCharacter))
            {
                _rigRetryCandidate = pendingCharacter;
            }

            RestoreExpressionRegenerationEntries(pendingCharacter);

            _rigRetryPromptNotBefore = Time.realtimeSinceStartup + RigRetryPromptGraceSeconds;
        }
        else if (!string.IsNullOrWhiteSpace(_activePopupOperation))
        {
            HideGenerationOverlay();
            SetGenerationButtonsRunning(false);
            ShowGenerationFailurePopup(
                "保存済みキャラ読込",
                BuildModelLoadFailureMessage(
                    RM_Loc.T("保存済みキャラの読み込みに失敗しました。保存ファイルを確認してから、もう一度開いてください。"),
                    ReadGenerationControllerStatus()));
            ClearPopupOperation();
        }

        RefreshGenerationButtons();
    }


    /// <summary>
    /// Does nothing without a face patch or when the character carries no regeneration mark.
    /// Families with a blank prompt are dropped, the label falls back to the key, and both
    /// timestamps share one round-trip ("o") UTC string. The list is refreshed only when the face
    /// patch reports that at least one entry was added.
    /// </summary>
    void RestoreExpressionRegenerationEntries(RM_MeshySave.CreatedCharacter character)
    {
        RM_FacePatchController facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (facePatch == null || !RM_ExpressionRegenerationMark.IsMarked(character))
        {
            return;
        }

        string now = DateTime.UtcNow.ToString("o");
        int added = facePatch.AddMissingCustomExpressionEntries(
            RM_ExpressionRegenerationMark.ReadFamilies(character)
                .Where(family => !string.IsNullOrWhiteSpace(family.prompt))
                .Select(family => new RM_FaceExpressionEntry
                {
                    key = family.key,
                    label = string.IsNullOrWhiteSpace(family.label) ? family.key : family.label,
                    prompt = family.prompt,
                    createdAtIso = now,
                    updatedAtIso = now
                }));
        if (added > 0)
        {
            Debug.Log($"[ExpressionRegeneration] 印のカスタム表情を一覧へ戻しました aituberId={character.aituberId} added={added}");
            RefreshExpressionListState();
        }
    }


    /// <summary>
    /// Waits one frame and returns with the overlay hidden unless a cloud generation checkpoint
    /// exists. The input state shows the checkpoint job id, or a generic label when the id is
    /// blank. The run is started through the same OnClick_Run entry as a manual start.
    /// </summary>
    async Cysharp.Threading.Tasks.UniTaskVoid TryResumePendingCloudGenerationAsync()
    {
        // 保存済みキャラ読込と同じく1フレーム待ってから再開する。
        await Cysharp.Threading.Tasks.UniTask.Yield();
        if (generationController == null || !generationController.HasCloudGenerationCheckpoint())
        {
            HideGenerationOverlay();
            return;
        }

        string jobId = generationController.GetCloudGenerationCheckpointJobId();
        ShowGenerationPhase();
        SetStatus(RM_Loc.T("保存済みの3D生成ジョブを再開します。"), RM_Loc.T("再開"));
        SetProgressPercent(10);
        SetInputState(string.IsNullOrWhiteSpace(jobId) ? RM_Loc.T("クラウド生成ジョブ") : jobId);
        SetPreviewState(RM_Loc.T("Backend に残っている3D生成ジョブをポーリングし、完了後に保存済みキャラとして取り込みます。"));
        // This operation name goes through RM_Loc.T, so in HandleCharacterReady it does not equal
        // the raw "保存済みキャラ読込" string and the success popup is deferred there.
        BeginPopupOperation(RM_Loc.T("3Dモデル生成"));
        ShowGenerationOverlay(RM_Loc.T("保存済みの3D生成ジョブを再開しています。"));
        SetGenerationButtonsRunning(true);
        generationController.OnClick_Run();
    }


    /// <summary>
    /// Sets each phase root's active state on its own and skips null roots, so the flags do not
    /// have to be exclusive. voice defaults to false, so any call that leaves the voice phase stops
    /// the mic test and candidate playback first.
    /// </summary>
    void SetPhaseRoots(
        bool generation,
        bool expression,
        bool streaming,
        bool videoGeneration,
        bool other,
        bool voice = false)
    {
        // フェーズ切替でマイクテスト／お試し再生を止める（どの経路でも同じ）。
        if (!voice)
        {
            StopVoiceMicTest();
            StopVoiceCandidateAudioPlayback();
        }

        if (generationPhaseRoot != null)
        {
            generationPhaseRoot.SetActive(generation);
        }

        if (expressionPhaseRoot != null)
        {
            expressionPhaseRoot.SetActive(expression);
        }

        if (_voicePhaseRoot != null)
        {
            _voicePhaseRoot.SetActive(voice);
        }

        if (streamingPhaseRoot != null)
        {
            streamingPhaseRoot.SetActive(streaming);
        }

        if (videoGenerationPhaseRoot != null)
        {
            videoGenerationPhaseRoot.SetActive(videoGeneration);
        }

        if (otherPhaseRoot != null)
        {
            otherPhaseRoot.SetActive(other);
        }
    }


    /// <summary>
    /// A null root clears _hasGeneratedCharacter but still updates the status, the save lookup and
    /// the previews. When a root arrives while a popup operation is active, the operation is marked
    /// completed and cleared. For any operation other than the saved-character load, the success
    /// popup is deferred until default expression queuing settles.
    /// </summary>
    void HandleCharacterReady(GameObject characterRoot)
    {
        _hasGeneratedCharacter = characterRoot != null;
        RefreshRetextureRevertState();
        if (characterRoot != null && !string.IsNullOrWhiteSpace(_activePopupOperation))
        {
            // The operation name is copied first because ClearPopupOperation follows within this
            // block.
            string completedOperation = _activePopupOperation;
            _activePopupOperationCompleted = true;
            if (completedOperation != "保存済みキャラ読込")
            {
                _pendingCharacterReadySuccessPopup = true;
            }
            ClearPopupOperation();
        }

        _hasSelectedInputImage = false;
        _currentCreatedCharacter = FindCurrentCreatedCharacterFromSave();
        RebuildSavedModelHistoryRow();
        RefreshSetupJobsFromBackendAsync().Forget();

        SetStatus(RM_Loc.T("3Dモデルを読み込み、表情生成の準備が完了しました。"), RM_Loc.T("3D完了"));
        // 25 percent marks that the model is ready; the earlier stages set 10 and 15.
        SetProgressPercent(25);
        SetPreviewState(characterRoot != null
            ? RM_Loc.T("左ドラッグ: 回転 ／ 右・中ドラッグ: 移動 ／ ホイール: 拡大縮小")
            : RM_Loc.T("読み込み済みモデルを確認できます。"));

        ShowGeneratedModelPreview(characterRoot);

        // 表情生成フェーズを開いたままのときは、そこでも出す。
        if (expressionPhaseRoot != null && expressionPhaseRoot.activeInHierarchy)
        {
            // The expression preview is refreshed only when that phase is open at this moment;
            // other phases get their own previews below.
            ShowExpressionModelPreview(characterRoot, true, true);
        }

        HandleVoicePhaseCharacterReady(characterRoot);

        if ((streamingPhaseRoot != null && streamingPhaseRoot.activeInHierarchy) ||
            (videoGenerationPhaseRoot != null && videoGenerationPhaseRoot.activeInHierarchy) ||
            (otherPhaseRoot != null && otherPhaseRoot.activeInHierarchy))
        {
            LoadStreamingPreviewAsync(true).Forget();
        }

        RefreshExpressionListState();
        ObserveCurrentFacePatch();
        // モデル完了と標準口形の準備が終わってから成功ポップアップを出す。
        if (_pendingCharacterReadySuccessPopup)
        {
            // The overlay and the automatic default-expression queuing both run only when a
            // success popup is pending. That happens after a generation finishes, not after a
            // saved-character load.
            ShowGenerationOverlay(RM_Loc.T("口パクに使う標準表情を生成しています。"));
        }
        if (_pendingCharacterReadySuccessPopup)
        {
            EnsureDefaultExpressionFamilyQueuedAsync().Forget();
        }
        // 口パクの土台（口閉じ）を自動で着ける。
        TryApplyDefaultNaturalCloseAsync().Forget();
        RefreshSetupJobsFromBackendAsync().Forget();
        RefreshGenerationButtons();
    }


    /// <summary>
    /// 標準表情の口形差分がまだ無ければ、キャラごとに1回だけ Backend キューへ自動投入する。
    /// 投入できなかった場合は保留中の完了ポップアップを出して締める。
    /// </summary>
    async Cysharp.Threading.Tasks.UniTaskVoid EnsureDefaultExpressionFamilyQueuedAsync()
    {
        // Every early exit calls AbortPendingCharacterReadyHandoff, so the deferred popup state is
        // always settled even when nothing is queued.
        RM_FacePatchController facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (!useCloudSetupJobs || facePatch == null)
        {
            AbortPendingCharacterReadyHandoff();
            return;
        }

        string baseExpressionKey = facePatch.DefaultLipSyncExpressionKey;
        if (string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            AbortPendingCharacterReadyHandoff();
            return;
        }

        // 口形差分が1つでもあれば何もしない。
        if (facePatch.LipSyncMouthShapes.Any(shape =>
                shape != null &&
                !string.IsNullOrWhiteSpace(shape.key) &&
                facePatch.HasLipSyncVariant(baseExpressionKey, shape.key)))
        {
            AbortPendingCharacterReadyHandoff();
            return;
        }

        // 1キャラ1回。投入済みを覚えて、重複投入を防ぐ。
        string aituberId = ResolveCurrentAituberId();
        // The scope is the aituber id, or the base key when the id is blank. It is recorded before
        // enqueueing, so a failed attempt is not repeated automatically for the same scope.
        if (!_autoQueuedDefaultExpressionAituberIds.Add(string.IsNullOrWhiteSpace(aituberId) ? baseExpressionKey : aituberId))
        {
            AbortPendingCharacterReadyHandoff();
            return;
        }

        try
        {
            // 投入済みのジョブと重複させないよう、先に最新状態を取得する。
            await RefreshSetupJobsFromBackendAsync();
            TrackExpressionVariantChain(facePatch, baseExpressionKey, string.Empty);
            if (await TryEnqueueMissingCloudLipSyncVariantJobsAsync(
                    facePatch,
                    baseExpressionKey,
                    RM_Loc.T("口パクに使う標準表情を生成しています。完了すると自動で取り込みます。")))
            {
                // On success the method returns without flushing the popup; the expression overlay
                // started here takes over the pending handoff.
                BeginSetupJobExpressionOverlay(baseExpressionKey, "Natural");
                return;
            }

            // The enqueue returned false, so the overlay is hidden and the deferred popup is
            // flushed with the generation-complete text.
            HideGenerationOverlay();
            FlushPendingCharacterReadyPopup(RM_Loc.T("3Dモデルを生成しました。"));
            SetStatus(
                RM_Loc.T("標準表情の自動生成を開始できませんでした。表情フェーズの「表情を生成」からやり直せます。"),
                RM_Loc.T("標準表情"));
        }
        catch (OperationCanceledException)
        {
            // 破棄時は黙って抜ける。
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[VTuberModelCreate] 標準表情の自動投入に失敗しました: " + ex.Message);
            HideGenerationOverlay();
            FlushPendingCharacterReadyPopup(RM_Loc.T("3Dモデルを生成しました。"));
            SetStatus(
                RM_Loc.T("標準表情の自動生成を開始できませんでした。表情フェーズの「表情を生成」からやり直せます。"),
                RM_Loc.T("標準表情"));
        }
    }


    /// <summary>
    /// Applies the base expression's close variant once per scope, and only when that variant
    /// exists. The scope is the aituber id, falling back to the base key. A blank or neutral
    /// current expression allows the apply. Any other current expression marks the scope, so a
    /// user's choice is never overwritten later.
    /// </summary>
    async Cysharp.Threading.Tasks.UniTask TryApplyDefaultNaturalCloseAsync()
    {
        RM_FacePatchController facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (facePatch == null)
        {
            return;
        }

        string baseExpressionKey = facePatch.DefaultLipSyncExpressionKey;
        if (string.IsNullOrWhiteSpace(baseExpressionKey) || !facePatch.HasLipSyncVariant(baseExpressionKey, "close"))
        {
            return;
        }

        // キャラ単位で 1 回だけ。本人が選んだ表情は上書きしない。
        string scopeKey = ResolveCurrentAituberId();
        if (string.IsNullOrWhiteSpace(scopeKey))
        {
            scopeKey = baseExpressionKey;
        }
        if (_appliedDefaultNaturalCloseAituberIds.Contains(scopeKey))
        {
            return;
        }

        string currentKey = facePatch.CurrentExpressionKey;
        if (!string.IsNullOrWhiteSpace(currentKey) && !string.Equals(currentKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            _appliedDefaultNaturalCloseAituberIds.Add(scopeKey);
            return;
        }

        string closeKey = facePatch.GetLipSyncCloseExpressionKey(baseExpressionKey);
        bool applied;
        // Cancellation is rethrown. Other errors are logged, and the scope stays unmarked so a
        // later call can try again; a false result also leaves it unmarked.
        try
        {
            applied = await facePatch.ShowExpressionAsync(closeKey, this.GetCancellationTokenOnDestroy());
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Debug.LogWarning(
                "[VTuberModelCreate] default natural close apply failed. key=" + closeKey + " error=" + ex.Message);
            return;
        }

        if (!applied)
        {
            return;
        }

        _appliedDefaultNaturalCloseAituberIds.Add(scopeKey);
        // The selection records the base key, not the close key, so the list highlights the base
        // expression family.
        _selectedGeneratedExpressionKey = baseExpressionKey;
        RefreshCurrentPhaseModelPreview();
        RefreshExpressionListState();
        Debug.Log("[VTuberModelCreate] applied default natural close. key=" + closeKey);
    }


    /// <summary>
    /// 対象キャラでは標準の口閉じ表情を自動で適用しないようにする。
    /// </summary>
    void SuppressDefaultNaturalCloseForScope(string aituberId, RM_FacePatchController facePatch)
    {
        // Adds up to three keys: the given id, the current id and the base key.
        // TryApplyDefaultNaturalCloseAsync checks the current id or the base-key fallback, so this
        // blocks the apply whichever scope is active.
        if (!string.IsNullOrWhiteSpace(aituberId))
        {
            _appliedDefaultNaturalCloseAituberIds.Add(aituberId);
        }

        string current = ResolveCurrentAituberId();
        if (!string.IsNullOrWhiteSpace(current))
        {
            _appliedDefaultNaturalCloseAituberIds.Add(current);
        }

        string baseKey = facePatch != null ? facePatch.DefaultLipSyncExpressionKey : null;
        if (!string.IsNullOrWhiteSpace(baseKey))
        {
            _appliedDefaultNaturalCloseAituberIds.Add(baseKey);
        }
    }


    /// <summary>
    /// Removes the same three keys that SuppressDefaultNaturalCloseForScope adds, so
    /// TryApplyDefaultNaturalCloseAsync can run again for this scope.
    /// </summary>
    void AllowDefaultNaturalCloseForScope(string aituberId, RM_FacePatchController facePatch)
    {
        if (!string.IsNullOrWhiteSpace(aituberId))
        {
            _appliedDefaultNaturalCloseAituberIds.Remove(aituberId);
        }

        string current = ResolveCurrentAituberId();
        if (!string.IsNullOrWhiteSpace(current))
        {
            _appliedDefaultNaturalCloseAituberIds.Remove(current);
        }

        string baseKey = facePatch != null ? facePatch.DefaultLipSyncExpressionKey : null;
        if (!string.IsNullOrWhiteSpace(baseKey))
        {
            _appliedDefaultNaturalCloseAituberIds.Remove(baseKey);
        }
    }


    /// <summary>
    /// Does nothing when no character is previewed. The expression phase is checked first, then
    /// voice. Any other phase gets the general preview, rendered now and again over the next 4
    /// frames.
    /// </summary>
    void RefreshCurrentPhaseModelPreview()
    {
        if (_previewedCharacterRoot == null)
        {
            return;
        }

        if (expressionPhaseRoot != null && expressionPhaseRoot.activeInHierarchy)
        {
            ShowExpressionModelPreview(_previewedCharacterRoot, true, false);
            return;
        }

        if (_voicePhaseRoot != null && _voicePhaseRoot.activeInHierarchy)
        {
            ShowVoiceModelPreview(_previewedCharacterRoot, true, false);
            return;
        }

        RM_MeshyMaterialTransfer.ApplyRuntimePreviewVisibleLook(
            _previewedCharacterRoot,
            "VTuberModelCreate",
            true);
        RenderGeneratedModelPreview(_previewedCharacterRoot, _modelPreviewFocusFace);
        RenderGeneratedModelPreviewNextFramesAsync(_previewedCharacterRoot, _modelPreviewFocusFace, 4).Forget();
    }


    void ObserveCurrentFacePatch()
    {
        ObserveFacePatch(generationController != null ? generationController.CurrentFacePatch : null);
    }


    /// <summary>
    /// Keeps at most one progress subscription. Passing the same face patch again is a no-op, which
    /// avoids a double subscription. The old face patch is unsubscribed before the switch, and null
    /// just clears the subscription.
    /// </summary>
    void ObserveFacePatch(RM_FacePatchController facePatch)
    {
        if (_observedFacePatch == facePatch)
        {
            return;
        }

        if (_observedFacePatch != null)
        {
            _observedFacePatch.LipSyncVariantGenerationProgressChanged -= HandleLipSyncVariantGenerationProgressChanged;
        }

        _observedFacePatch = facePatch;
        if (_observedFacePatch != null)
        {
            _observedFacePatch.LipSyncVariantGenerationProgressChanged += HandleLipSyncVariantGenerationProgressChanged;
        }
    }


    /// <summary>
    /// Ignores reports where current or total is zero or negative. The label falls back to the
    /// mouth-shape key, so current 2, total 5 and label "A" give "2/5「A」…". The message is kept in
    /// a field and pushed to the status and preview lines. The overlay text is updated only while
    /// the overlay is visible.
    /// </summary>
    void HandleLipSyncVariantGenerationProgressChanged(int current, int total, string mouthShapeKey, string mouthShapeLabel)
    {
        if (current <= 0 || total <= 0)
        {
            return;
        }

        string label = string.IsNullOrWhiteSpace(mouthShapeLabel) ? mouthShapeKey : mouthShapeLabel;
        _activeLipSyncGenerationProgressMessage = RM_Loc.T("{0}/{1}「{2}」の口を生成しています…", current, total, label);
        SetStatus(_activeLipSyncGenerationProgressMessage, RM_Loc.T("口形生成中"));
        SetPreviewState(_activeLipSyncGenerationProgressMessage);
        if (_generationOverlayVisible)
        {
            Co_GenerationOverlay.SetProgressGlobal(_activeLipSyncGenerationProgressMessage);
        }
    }
}
