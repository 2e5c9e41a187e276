/*
 * Handles the voice phase of the character creation screen: it imports the model ZIP of a finished
 * cloud voice-changer training job into the current created character, shows voice preview and
 * training jobs in the overlay, the progress box and the header pill, and plays or applies preset
 * voices. SyncVoiceSetupJobsState runs over the polled _setupJobs map, picks the newest relevant
 * jobs and opens an overlay when no other overlay is shown. The Update*OverlayState methods close
 * that overlay according to job status. _voiceTrainImportInFlightJobIds links the import to the
 * train overlay, which stays at 99% until the import finishes, and _voiceTrainImportFailedErrors
 * carries import errors to that overlay, where _reportedSetupJobFailureIds shows each one once.
 * Candidate and preset previews share one AudioSource, and their playing indices use -1 for
 * "none".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using TMPro;
using Unity.AI.Navigation;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Downloads, extracts and adopts the trained model of a voice training job, then loads it into
    /// the test changer and refreshes the voice UI. Callers can invoke it repeatedly from polling,
    /// because the guards below make repeated calls for a job return without work.
    /// </summary>
    private async UniTask TryImportCompletedVoiceTrainJobAsync(RM_CloudAituberSetupJob job)
    {
        if (job == null || !MatchesSetupJobScope(job)) return;
        if (job.resultVoiceModel == null || string.IsNullOrWhiteSpace(job.resultVoiceModel.url)) return;
        if (RejectedVoiceTrainJobIds.Contains(job.jobId)) return;
        // HashSet.Add returns false when the id is already present, so a second call for a job
        // whose import is still running returns here. Only one import per job runs at a time, and
        // the finally block releases the id.
        if (_importedSetupJobIds.Contains(job.jobId) || !_voiceTrainImportInFlightJobIds.Add(job.jobId)) return;
        // Clears the error from an earlier failed attempt, so the train overlay does not report a
        // stale failure while this retry runs.
        _voiceTrainImportFailedErrors.Remove(job.jobId);

        // オーバーレイがこの学習ジョブを表示しているなら、展開中の表示を添える。
        if (_setupJobOverlayKind == SetupJobOverlayKind.VoiceChangerTrain
            && string.Equals(_setupJobOverlayVideoJobId, job.jobId, StringComparison.OrdinalIgnoreCase))
        {
            Co_GenerationOverlay.ShowGlobal(
                RM_Loc.T("学習中"),
                RM_Loc.T("学習済みボイスモデルをダウンロード・展開しています…"));
            Co_GenerationOverlay.SetProgressGlobal(99, RM_Loc.T("学習済みボイスモデルをダウンロード・展開しています…"));
        }

        try
        {
            // Returning here still runs the finally block, and the job is not marked imported, so
            // a later poll tries again once a character exists.
            _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
            if (_currentCreatedCharacter == null) return;
            // The cache id falls back from the aituber id to the saved character key and then to
            // the literal "character". Each later cache path, extraction and prune call uses this
            // one id.
            string cacheId = FirstNonEmptyVoice(
                _currentCreatedCharacter.aituberId,
                RM_MeshySave.BuildCreatedCharacterKey(_currentCreatedCharacter),
                "character");
            // ダウンロード済みの ZIP キャッシュが十分なサイズならそちらを優先、なければダウンロード。
            string downloadedZip = RM_BeatriceVoiceChanger.BuildJobModelZipPath(cacheId, job.jobId);
            // A cached file of 1024 bytes or less counts as unusable. For example, a 300-byte
            // leftover is deleted and downloaded again, while a file of several MB is reused
            // without any network call.
            bool zipCacheReady = File.Exists(downloadedZip) && new FileInfo(downloadedZip).Length > 1024L;
            if (!zipCacheReady)
            {
                RM_BeatriceVoiceChanger.TryDeleteFile(downloadedZip);
                // Downloads into the same directory and base name as the cache path, so the next
                // import of this job finds it through the size check above.
                downloadedZip = await RM_RuntimeDownloader.DownloadFileAsync(
                    job.resultVoiceModel.url,
                    Path.GetDirectoryName(downloadedZip),
                    Path.GetFileNameWithoutExtension(downloadedZip),
                    ".zip",
                    null,
                    this.GetCancellationTokenOnDestroy());
            }
            // A download failure records an error but does not reject the job, so a later poll
            // retries the download.
            if (string.IsNullOrWhiteSpace(downloadedZip) || !File.Exists(downloadedZip))
            {
                Debug.LogWarning("[VoicePhase] 学習済みモデル ZIP のダウンロードに失敗しました: jobId=" + job.jobId);
                _voiceTrainImportFailedErrors[job.jobId] = RM_Loc.T("モデルファイルを確認できませんでした。");
                if (_voicePhaseRoot != null && _voicePhaseRoot.activeInHierarchy)
                {
                    SetStatus(
                        RM_Loc.T("モデルファイルを確認できませんでした。"),
                        RM_Loc.T("ボイスモデルの読み込みに失敗しました"));
                }
                return;
            }

            // ZIP の展開と必須ファイルの検証。
            string extractedDir = await RM_BeatriceVoiceChanger.EnsureParaphernaliaExtractedAsync(
                downloadedZip,
                cacheId,
                this.GetCancellationTokenOnDestroy());
            // Unlike a download failure, an extraction or validation failure deletes the ZIP and
            // adds the job to RejectedVoiceTrainJobIds, so the early guard skips it from then on.
            if (string.IsNullOrWhiteSpace(extractedDir))
            {
                Debug.LogWarning("[VoicePhase] 学習済みモデル ZIP の展開・必須ファイル検証に失敗しました: zip=" + downloadedZip);
                RM_BeatriceVoiceChanger.TryDeleteFile(downloadedZip);
                // 展開検証に失敗した job は再ポーリング時に再試行しないようにする
                RejectedVoiceTrainJobIds.Add(job.jobId);
                _voiceTrainImportFailedErrors[job.jobId] = RM_Loc.T("ボイスモデルを展開できませんでした。");
                if (_voicePhaseRoot != null && _voicePhaseRoot.activeInHierarchy)
                {
                    SetStatus(
                        RM_Loc.T("ボイスモデルを展開できませんでした。"),
                        RM_Loc.T("ボイスモデルの読み込みに失敗しました"));
                }
                return;
            }

            // The training time falls back from completion time to update time and then to the
            // current UTC time in round-trip "o" format. The adoption checks below compare this
            // value with the character's stored time.
            string trainedAtIso = FirstNonEmptyVoice(job.completedAtIso, job.updatedAtIso, DateTime.UtcNow.ToString("o"));
            string consumedPrefsKey = "RM_VoiceTrainAutoEnabled_" + job.jobId;
            // The per-job PlayerPrefs flag is 0 until the first import of this job that resets the
            // voice settings. That import sets it to 1.
            bool firstConsumeOfThisJob = PlayerPrefs.GetInt(consumedPrefsKey, 0) == 0;
            bool noModelYet = string.IsNullOrWhiteSpace(_currentCreatedCharacter.voiceChangerModelPath);
            // 完了時刻が既存の値と同じか新しい、あるいは空なら、このジョブのモデルで上書きする。
            // 古い job が後から取り込まれても、より新しい採用済みモデルを置き換えない。
            bool setFirstTimeModel = noModelYet
                || string.IsNullOrWhiteSpace(_currentCreatedCharacter.voiceChangerTrainedAtIso)
                || string.CompareOrdinal(trainedAtIso, _currentCreatedCharacter.voiceChangerTrainedAtIso) >= 0;
            // Ordinal comparison of ISO strings follows chronological order only when both use the
            // same fixed-width format. The strict > here differs from the >= used for adoption:
            // re-importing a job with the same time adopts its path but does not count as newer.
            bool newerThanCurrentStamped = string.IsNullOrWhiteSpace(_currentCreatedCharacter.voiceChangerTrainedAtIso)
                || string.CompareOrdinal(trainedAtIso, _currentCreatedCharacter.voiceChangerTrainedAtIso) > 0;
            // Read before the path is overwritten below, so it describes the character as it was
            // before this import.
            bool wasModelNeverConsumedBefore = string.IsNullOrWhiteSpace(_currentCreatedCharacter.voiceChangerModelPath);

            // Adopting stores the local ZIP path rather than the remote URL, so later loads can
            // use the cache.
            if (setFirstTimeModel)
            {
                _currentCreatedCharacter.voiceChangerModelPath = downloadedZip;
                _currentCreatedCharacter.voiceChangerTrainedAtIso = trainedAtIso;
                if (!string.IsNullOrWhiteSpace(job.request?.voiceDesignCaption))
                {
                    _currentCreatedCharacter.voiceDesignCaption = job.request.voiceDesignCaption;
                }

                // When none of the three holds, the job has already been consumed, a model exists,
                // and its time is not newer. In that case the user's enable, pitch and formant
                // settings are kept.
                bool firstUnconsumedOrFreshNewer = firstConsumeOfThisJob || wasModelNeverConsumedBefore || newerThanCurrentStamped;
                // 次のいずれかなら、ボイチェンを有効化しピッチ・フォルマントを初期値に戻す:
                // (a) このジョブを初めて受け取った、
                // (b) まだモデルが一度も取り込まれていない、
                // (c) 現在のモデルより新しい完了分である。
                if (firstUnconsumedOrFreshNewer)
                {
                    _currentCreatedCharacter.voiceChangerEnabled = true;
                    _currentCreatedCharacter.voiceAutoPitchEnabled = true;
                    _currentCreatedCharacter.voicePitchShiftSemitones = 0f;
                    _currentCreatedCharacter.voiceFormantShiftSemitones = 0f;
                    // Marks the job as consumed. Later imports of the same job with an equal
                    // timestamp then skip the reset, unless no model path exists.
                    PlayerPrefs.SetInt(consumedPrefsKey, 1);
                    PlayerPrefs.Save();
                    RM_MeshySave.UpsertCreatedCharacter(_currentCreatedCharacter);
                    // サーバー側にも設定をベストエフォートで同期する
                    RM_CloudAituberCharacterService.SaveVoiceChangerSettingsAsync(
                        BuildSetupJobApiConfig(),
                        _currentCreatedCharacter,
                        this.GetCancellationTokenOnDestroy()).Forget();
                }
                else
                {
                    // 機能フラグは切り替えず、パスだけ保存して反映する。
                    RM_MeshySave.UpsertCreatedCharacter(_currentCreatedCharacter);
                }
            }
            else
            {
                // 古い job の場合でも、採用中のモデルがこの job の http(s) URL ならローカルキャッシュへ差し替える。
                if (Uri.TryCreate(_currentCreatedCharacter.voiceChangerModelPath, UriKind.Absolute, out Uri existingUri)
                    && (existingUri.Scheme == Uri.UriSchemeHttp || existingUri.Scheme == Uri.UriSchemeHttps)
                    && string.Equals(_currentCreatedCharacter.voiceChangerModelPath, job.resultVoiceModel.url, StringComparison.Ordinal))
                {
                    // The path of an older job replaces the current path only when that path is
                    // exactly this job's http(s) result URL. The stored training time stays
                    // unchanged.
                    _currentCreatedCharacter.voiceChangerModelPath = downloadedZip;
                    RM_MeshySave.UpsertCreatedCharacter(_currentCreatedCharacter);
                }
            }

            // The job is marked imported before the test changer loads. If that load throws, the
            // catch block reports an error, but later polls no longer retry this job.
            _importedSetupJobIds.Add(job.jobId);
            if (_voiceTestChanger != null)
            {
                // Loads this job's downloaded ZIP into the mic-test changer when it exists, using
                // the same cache id as the extraction step.
                await _voiceTestChanger.LoadModelFromPathOrUrlAsync(downloadedZip, cacheId, this.GetCancellationTokenOnDestroy());
            }

            // 採用したモデルがこの job の ZIP なら、古い学習ジョブのキャッシュを削除してストレージ肥大を防ぐ。
            if (string.Equals(_currentCreatedCharacter.voiceChangerModelPath, downloadedZip, StringComparison.OrdinalIgnoreCase))
            {
                // Pruning runs only when the adopted path is this job's ZIP (compared
                // case-insensitively). It keeps this ZIP and its extracted folder and removes
                // other training caches under the cache id.
                RM_BeatriceVoiceChanger.PruneVoiceModelCache(cacheId, downloadedZip, extractedDir);
            }
            SyncVoiceUiFromCurrentCharacter();

            if (_voicePhaseRoot != null && _voicePhaseRoot.activeInHierarchy)
            {
                SetStatus(
                    RM_Loc.T("ボイスモデルの学習が完了しました！マイクテストで変換後の声を確認できます。"),
                    RM_Loc.T("学習完了"));
            }
        }
        catch (OperationCanceledException)
        {
            // shutdown.
        }
        catch (Exception e)
        {
            // Other exceptions store the same generic message used for a download failure. The
            // train overlay update then shows it once in a failure popup.
            Debug.LogWarning("[VoicePhase] 学習済みモデルの取り込み中に例外が発生しました (jobId=" + job.jobId + "): " + e.Message);
            _voiceTrainImportFailedErrors[job.jobId] = RM_Loc.T("モデルファイルを確認できませんでした。");
            if (_voicePhaseRoot != null && _voicePhaseRoot.activeInHierarchy)
            {
                SetStatus(
                    RM_Loc.T("モデルファイルを確認できませんでした。"),
                    RM_Loc.T("ボイスモデルの読み込みに失敗しました"));
            }
        }
        finally
        {
            // Runs on every exit path, including the early returns and cancellation, so the train
            // overlay does not stay stuck on "downloading" for this job.
            _voiceTrainImportInFlightJobIds.Remove(job.jobId);
        }
    }

    // ---- ボイス生成ジョブの UI 反映 ----

    private void SyncVoiceSetupJobsState()
    {
        // Chooses the newest running preview job that is not ignored. The order uses createdAtIso
        // as a string, so it matches time order only when the timestamps share one format.
        RM_CloudAituberSetupJob previewJob = _setupJobs.Values
            .Where(j => j != null
                        && !_ignoredSetupJobIds.Contains(j.jobId)
                        && string.Equals(j.kind, "VoiceDesignPreview", StringComparison.OrdinalIgnoreCase)
                        && IsActiveSetupJob(j))
            .OrderByDescending(j => j.createdAtIso)
            .FirstOrDefault();
        // Unlike the preview query, this one does not filter by status. trainJob can therefore be
        // a finished job, which lets the flags below see a succeeded or failed training run.
        RM_CloudAituberSetupJob trainJob = _setupJobs.Values
            .Where(j => j != null
                        && !_ignoredSetupJobIds.Contains(j.jobId)
                        && string.Equals(j.kind, "VoiceChangerTrain", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(j => j.createdAtIso)
            .FirstOrDefault();

        // 失敗したボイス関連ジョブを検知したら、ジョブごとに 1 回だけポイント返却を確認する。
        foreach (RM_CloudAituberSetupJob failedVoiceJob in _setupJobs.Values
                     .Where(j => j != null
                                 && (string.Equals(j.kind, "VoiceDesignPreview", StringComparison.OrdinalIgnoreCase)
                                     || string.Equals(j.kind, "VoiceChangerTrain", StringComparison.OrdinalIgnoreCase))
                                 && string.Equals(j.status, "Failed", StringComparison.OrdinalIgnoreCase)))
        {
            // The HashSet makes each failed voice job trigger at most one refund call while this
            // controller lives. The call is fire-and-forget and is not awaited.
            if (_refundCheckedVoiceJobIds.Add(failedVoiceJob.jobId))
            {
                RM_PointWallet.RefundNoted(BuildSetupJobApiConfig(), this.GetCancellationTokenOnDestroy()).Forget();
            }
        }

        // These three flags decide which overlay opens and what the progress box shows. Each is
        // false when no train job exists.
        bool wantTrainOverlay = trainJob != null && IsActiveSetupJob(trainJob);
        bool trainImportPending = trainJob != null && _voiceTrainImportInFlightJobIds.Contains(trainJob.jobId);
        bool trainRecentlyFailed = trainJob != null && string.Equals(trainJob.status, "Failed", StringComparison.OrdinalIgnoreCase);

        // 他のオーバーレイや生成処理が動いていなければ、ボイス系ジョブのオーバーレイを出す。
        if (_setupJobOverlayKind == SetupJobOverlayKind.None)
        {
            // A voice overlay opens only when no other overlay is active and the generation
            // controller is not running.
            if (generationController == null || !generationController.IsRunning)
            {
                // Training takes priority over preview. trainImportPending keeps or reopens the
                // train overlay after the job has succeeded but before its import finishes. Both
                // flags require trainJob, so trainJob.jobId is safe to read.
                if (wantTrainOverlay || trainImportPending)
                {
                    StopVoiceCandidateAudioPlayback();
                    StopVoiceMicTest();
                    BeginSetupJobVoiceTrainOverlay(trainJob.jobId);
                }
                else if (previewJob != null)
                {
                    StopVoiceCandidateAudioPlayback();
                    StopVoiceMicTest();
                    BeginSetupJobVoicePreviewOverlay(previewJob.jobId);
                }
            }
        }

        // The overlay logic above runs even without the voice phase UI, but the progress box,
        // header pill and cost labels need it.
        if (_voicePhaseRoot == null) return;

        // A failed training run counts as busy, so the box stays visible to show the failure
        // message.
        bool voiceBusy = previewJob != null || wantTrainOverlay || trainRecentlyFailed;
        if (_voiceTrainProgressBox != null)
        {
            _voiceTrainProgressBox.SetActive(voiceBusy);
            // Preview progress is shown only while no training is active. For example, a reported
            // progress of 0.02 is clamped and raised to a fill of 0.06, and 1.4 is clamped to a
            // full bar.
            if (previewJob != null && !wantTrainOverlay)
            {
                // 0 % のままだと動いているのか判断できないため、最低 6% を表示する。
                float pct = Mathf.Clamp01(previewJob.progress);
                if (_voiceTrainProgressFill != null) _voiceTrainProgressFill.fillAmount = Mathf.Max(0.06f, pct);
                if (_voiceTrainProgressText != null) _voiceTrainProgressText.text = RM_CloudAituberSetupJobService.FormatProgressLabel(previewJob);
            }
            else if (wantTrainOverlay)
            {
                float pct = Mathf.Clamp01(trainJob.progress);
                // Training uses a lower floor of 4%. A progress of 0.5 shows a half-filled bar,
                // and 0 shows 0.04.
                if (_voiceTrainProgressFill != null) _voiceTrainProgressFill.fillAmount = Mathf.Max(0.04f, pct);
                if (_voiceTrainProgressText != null)
                {
                    _voiceTrainProgressText.text = RM_CloudAituberSetupJobService.FormatProgressLabel(trainJob)
                        + "\n" + RM_Loc.T("※アプリを閉じてもクラウド上で学習は継続します。");
                }
            }
            else if (trainRecentlyFailed)
            {
                // The failure view is reached only when no preview and no active training exist.
                // It empties the bar and shows the job's error, or a generic retry hint when the
                // error is blank.
                if (_voiceTrainProgressFill != null) _voiceTrainProgressFill.fillAmount = 0f;
                if (_voiceTrainProgressText != null)
                {
                    _voiceTrainProgressText.text = RM_Loc.T(
                        "前回のボイスモデル学習が失敗しました（消費ポイントは返却済みです）: {0}",
                        string.IsNullOrWhiteSpace(trainJob.error) ? RM_Loc.T("時間をおいて再度お試しください。") : trainJob.error);
                }
            }
        }

        RefreshVoiceHeaderPill(previewJob != null, wantTrainOverlay);
        UpdateVoicePointCostLabelsAndGating();
    }

    /// <summary>
    /// Checks the preview job that the overlay is currently showing. The overlay closes when that
    /// job is missing, unknown or ignored, when it succeeds, and when it fails or is canceled. Any
    /// other non-active status leaves the overlay as it is.
    /// </summary>
    private void UpdateVoicePreviewSetupJobOverlayState()
    {
        string jobId = _setupJobOverlayVideoJobId;
        if (string.IsNullOrWhiteSpace(jobId) || !_setupJobs.TryGetValue(jobId, out RM_CloudAituberSetupJob job) || job == null || _ignoredSetupJobIds.Contains(jobId))
        {
            EndSetupJobOverlay();
            return;
        }
        if (IsActiveSetupJob(job))
        {
            SetSetupJobOverlayProgress(job, RM_Loc.T("試聴サンプル音声（3候補）を生成しています…"), null);
            return;
        }
        if (string.Equals(job.status, "Succeeded", StringComparison.OrdinalIgnoreCase))
        {
            EndSetupJobOverlay();
            return;
        }
        if (string.Equals(job.status, "Failed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(job.status, "Canceled", StringComparison.OrdinalIgnoreCase))
        {
            EndSetupJobOverlay();
            // Only "Failed" shows a popup, and _reportedSetupJobFailureIds limits that popup to
            // once per job. "Canceled" closes the overlay silently.
            if (string.Equals(job.status, "Failed", StringComparison.OrdinalIgnoreCase) && _reportedSetupJobFailureIds.Add(job.jobId))
            {
                ShowGenerationFailurePopup(
                    RM_Loc.T("試聴ボイスの生成"),
                    BuildRetryFailureMessage(
                        RM_Loc.T("試聴サンプル音声の生成に失敗しました。少し時間を置いて、もう一度お試しください。"),
                        job.error));
            }
        }
    }

    /// <summary>
    /// Works like the preview version, but a succeeded job keeps the overlay open while its model
    /// import runs. After that it reports any import error.
    /// </summary>
    private void UpdateVoiceTrainSetupJobOverlayState()
    {
        string jobId = _setupJobOverlayVideoJobId;
        if (string.IsNullOrWhiteSpace(jobId) || !_setupJobs.TryGetValue(jobId, out RM_CloudAituberSetupJob job) || job == null || _ignoredSetupJobIds.Contains(jobId))
        {
            EndSetupJobOverlay();
            return;
        }
        if (IsActiveSetupJob(job))
        {
            SetSetupJobOverlayProgress(job, RM_Loc.T("専用ボイチェンモデル（RVC v2）を学習しています…（所要約15〜25分）\n※アプリを閉じてもクラウド上で学習は継続します。"), RM_Loc.T("学習中"));
            return;
        }
        if (string.Equals(job.status, "Succeeded", StringComparison.OrdinalIgnoreCase))
        {
            // While the import is running, the overlay is shown again at 99% on each call. The
            // Instance check stops it from creating an overlay when none exists.
            if (_voiceTrainImportInFlightJobIds.Contains(job.jobId))
            {
                if (Co_GenerationOverlay.Instance != null)
                {
                    Co_GenerationOverlay.ShowGlobal(
                        RM_Loc.T("学習中"),
                        RM_Loc.T("学習済みボイスモデルをダウンロード・展開しています…"));
                    Co_GenerationOverlay.SetProgressGlobal(99, RM_Loc.T("学習済みボイスモデルをダウンロード・展開しています…"));
                }
                return;
            }

            EndSetupJobOverlay();
            // The import error is reported through the same set used for job failures. That set
            // allows a single popup per job id, whether the cause is a failed job or a failed
            // import.
            if (_voiceTrainImportFailedErrors.TryGetValue(job.jobId, out string importError)
                && _reportedSetupJobFailureIds.Add(job.jobId))
            {
                ShowGenerationFailurePopup(RM_Loc.T("ボイスモデルの読み込みに失敗しました"), importError);
            }
            return;
        }
        if (string.Equals(job.status, "Failed", StringComparison.OrdinalIgnoreCase)
            || string.Equals(job.status, "Canceled", StringComparison.OrdinalIgnoreCase))
        {
            EndSetupJobOverlay();
            if (string.Equals(job.status, "Failed", StringComparison.OrdinalIgnoreCase) && _reportedSetupJobFailureIds.Add(job.jobId))
            {
                ShowGenerationFailurePopup(
                    RM_Loc.T("ボイチェンモデルの学習"),
                    BuildRetryFailureMessage(
                        RM_Loc.T("ボイチェンモデルの学習に失敗しました（消費ポイントは自動返却されます）。"),
                        job.error));
            }
        }
    }

    /// <summary>
    /// Switches to the custom tab once, when a preview or training job becomes active and the user
    /// is on the preset tab. remember is false, so this automatic switch does not change the saved
    /// tab preference. The once-flag resets only when both jobs stop.
    /// </summary>
    private void RefreshVoiceHeaderPill(bool previewActive, bool trainActive)
    {
        // ジョブが動き始めたら、ユーザーが既に切り替えていない限り「自分で声を作る」へ一度だけ切り替える。
        if ((previewActive || trainActive) && !_voiceModeTabIsCustom && !_voiceModeTabAutoSwitchedForJob)
        {
            _voiceModeTabAutoSwitchedForJob = true;
            SetVoiceModeTab(custom: true, remember: false);
        }
        else if (!previewActive && !trainActive)
        {
            _voiceModeTabAutoSwitchedForJob = false;
        }

        if (_voiceCardStatusPillText == null) return;
        // The pill shows the first state that applies, in this order: training, preview
        // generation, a trained model, a first candidate URL, and otherwise not created.
        if (trainActive) { _voiceCardStatusPillText.text = RM_Loc.T("学習中"); return; }
        if (previewActive) { _voiceCardStatusPillText.text = RM_Loc.T("試聴生成中"); return; }
        if (HasTrainedVoiceModel(_currentCreatedCharacter)) { _voiceCardStatusPillText.text = RM_Loc.T("学習済み"); return; }
        if (!string.IsNullOrWhiteSpace(_voiceCandidateUrls[0])) { _voiceCardStatusPillText.text = RM_Loc.T("試聴完了"); return; }
        _voiceCardStatusPillText.text = RM_Loc.T("未作成");
    }

    // ---- 試聴候補のプレビュー再生（コスト無し・通信量は wav だけ） ----

    private async UniTaskVoid PlayOrStopVoiceCandidateAsync(int index)
    {
        // Pressing the candidate that is already playing stops it. Pressing any other candidate
        // selects it, loads it if needed, and replaces whatever is playing.
        if (index < 0 || index >= _voiceCandidateUrls.Length) return;
        EnsureVoiceAudioPreviewSource();
        if (_playingVoiceCandidateIndex == index && _voicePreviewAudioSource != null && _voicePreviewAudioSource.isPlaying)
        {
            StopVoiceCandidateAudioPlayback();
            return;
        }
        string units = _voiceCandidateUrls[index];
        if (string.IsNullOrWhiteSpace(units)) return;
        // The candidate is selected before its audio loads, so selection and cost gating update
        // even when playback fails.
        SelectVoiceCandidate(index);
        try
        {
            // Each candidate's clip is downloaded once and cached by index. Later presses replay
            // it without a network request.
            if (_voiceCandidateClips[index] == null)
            {
                string uriString;
                if (!Uri.TryCreate(units, UriKind.Absolute, out Uri uri))
                {
                    uriString = new Uri(Path.GetFullPath(units)).AbsoluteUri;
                }
                else
                {
                    uriString = (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFile)
                        ? units
                        : new Uri(Path.GetFullPath(units)).AbsoluteUri;
                }
                using (UnityEngine.Networking.UnityWebRequest req = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(uriString, AudioType.WAV))
                {
                    await req.SendWebRequest().ToUniTask(cancellationToken: this.GetCancellationTokenOnDestroy());
                    if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                    {
                        // A failed request throws, so it reaches the same catch block and status
                        // message as any other load error.
                        throw new InvalidOperationException(req.error);
                    }
                    _voiceCandidateClips[index] = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(req);
                }
            }
            if (_voiceCandidateClips[index] != null && _voicePreviewAudioSource != null)
            {
                _voicePreviewAudioSource.Stop();
                _voicePreviewAudioSource.clip = _voiceCandidateClips[index];
                _voicePreviewAudioSource.Play();
                // Only one of the two playing indices is set at a time, so the candidate rows and
                // preset buttons do not both show "stop".
                _playingVoiceCandidateIndex = index;
                _playingVoiceModelPresetIndex = -1;
                RefreshVoiceCandidateRowsUi();
            }
        }
        catch (OperationCanceledException)
        {
            // シーン破棄時は何もしない
        }
        catch (Exception e)
        {
            Debug.LogWarning("[VoicePhase] 試聴音声の再生に失敗しました: " + e.Message);
            SetStatus(RM_Loc.T("試聴音声の読み込みに失敗しました。もう一度試聴サンプルを生成してください。"), RM_Loc.T("再生失敗"));
        }
    }

    /// <summary>
    /// Shows the preset section or the design and candidate sections. Only a user-driven switch
    /// (remember true) saves the choice and stops preview audio.
    /// </summary>
    private void SetVoiceModeTab(bool custom, bool remember = true)
    {
        _voiceModeTabIsCustom = custom;
        if (remember)
        {
            PlayerPrefs.SetInt(VoiceModeTabPrefKey, custom ? 1 : 0);
            PlayerPrefs.Save();
        }
        if (_voiceModelPresetSection != null) _voiceModelPresetSection.SetActive(!custom);
        if (_voiceDesignSection != null) _voiceDesignSection.SetActive(custom);
        if (_voiceCandidatesSection != null) _voiceCandidatesSection.SetActive(custom);
        ApplyVoiceToggleVisual(_voiceModeTabPresetButton, RM_Loc.T("プリセットから選ぶ"), !custom);
        ApplyVoiceToggleVisual(_voiceModeTabCustomButton, RM_Loc.T("自分で声を作る"), custom);
        if (remember) StopVoiceCandidateAudioPlayback();
    }

    // ---- 学習済みモデルのプリセット使用 ----

    private async UniTaskVoid PlayOrStopVoiceModelPresetAsync(int index)
    {
        // Uses the same toggle and per-index clip cache as the candidate preview, but selects no
        // candidate.
        if (index < 0 || index >= RM_VoicePresetCatalog.Presets.Length) return;
        EnsureVoiceAudioPreviewSource();
        if (_playingVoiceModelPresetIndex == index && _voicePreviewAudioSource != null && _voicePreviewAudioSource.isPlaying)
        {
            StopVoiceCandidateAudioPlayback();
            return;
        }
        try
        {
            if (_voiceModelPresetClips[index] == null)
            {
                using (UnityEngine.Networking.UnityWebRequest req = UnityEngine.Networking.UnityWebRequestMultimedia.GetAudioClip(RM_VoicePresetCatalog.Presets[index].PreviewUrl, AudioType.WAV))
                {
                    await req.SendWebRequest().ToUniTask(cancellationToken: this.GetCancellationTokenOnDestroy());
                    if (req.result != UnityEngine.Networking.UnityWebRequest.Result.Success)
                    {
                        throw new InvalidOperationException(req.error);
                    }
                    _voiceModelPresetClips[index] = UnityEngine.Networking.DownloadHandlerAudioClip.GetContent(req);
                }
            }
            if (_voiceModelPresetClips[index] != null && _voicePreviewAudioSource != null)
            {
                _voicePreviewAudioSource.Stop();
                _voicePreviewAudioSource.clip = _voiceModelPresetClips[index];
                _voicePreviewAudioSource.Play();
                _playingVoiceCandidateIndex = -1;
                _playingVoiceModelPresetIndex = index;
                RefreshVoiceCandidateRowsUi();
            }
        }
        catch (OperationCanceledException)
        {
            // シーン破棄時は何もしない
        }
        catch (Exception e)
        {
            Debug.LogWarning("[VoicePhase] プリセットの試聴音声の再生に失敗しました: " + e.Message);
            SetStatus(RM_Loc.T("試聴音声の読み込みに失敗しました。通信状況を確認して、もう一度お試しください。"), RM_Loc.T("再生失敗"));
        }
    }

    private async UniTaskVoid ApplyVoiceModelPresetAsync(int index)
    {
        // _voiceModelPresetApplyInFlight is set before the first await and cleared in the finally
        // block, so a second press during download returns here and the use buttons stay disabled.
        if (index < 0 || index >= RM_VoicePresetCatalog.Presets.Length || _voiceModelPresetApplyInFlight) return;
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        RM_MeshySave.CreatedCharacter character = _currentCreatedCharacter;
        if (character == null)
        {
            SetStatus(RM_Loc.T("先にキャラクターを作成してください。"), RM_Loc.T("キャラ未作成"));
            return;
        }
        RM_VoicePresetCatalog.Preset preset = RM_VoicePresetCatalog.Presets[index];
        _voiceModelPresetApplyInFlight = true;
        RefreshVoiceModelPresetButtons();
        try
        {
            // The mic test stops before the changer loads a different model.
            if (_voiceMicTestActive) StopVoiceMicTest();
            SetStatus(RM_Loc.T("「{0}」をダウンロードしています...（初回のみ約70MB）", RM_Loc.T(preset.label)), RM_Loc.T("ダウンロード中"));
            EnsureVoiceTestComponents();
            string cacheKey = FirstNonEmptyVoice(character.aituberId, RM_MeshySave.BuildCreatedCharacterKey(character), "character");
            bool loaded = await _voiceTestChanger.LoadModelFromPathOrUrlAsync(preset.ModelUrl, cacheKey, this.GetCancellationTokenOnDestroy());
            if (!loaded)
            {
                SetStatus(RM_Loc.T("プリセットの声を読み込めませんでした。通信状況を確認して、もう一度お試しください。"), RM_Loc.T("読み込み失敗"));
                return;
            }
            // Prefers the cached local ZIP for the saved path and falls back to the preset URL
            // when no cache is found.
            string resolvedLocalPath = RM_BeatriceVoiceChanger.TryResolveCachedLocalZipPath(preset.ModelUrl, cacheKey);
            character.voiceChangerModelPath = string.IsNullOrEmpty(resolvedLocalPath) ? preset.ModelUrl : resolvedLocalPath;
            character.voiceChangerPreviewAudioPath = preset.PreviewUrl;
            // Stamps the current time as the training time. The training import above compares
            // against this stamp, so a training job that finished earlier than this choice does
            // not replace the preset.
            character.voiceChangerTrainedAtIso = DateTime.UtcNow.ToString("o");
            character.voiceChangerEnabled = true;   // 選んだ時点で有効にする
            character.voiceAutoPitchEnabled = true;
            character.voicePitchShiftSemitones = 0f;
            character.voiceFormantShiftSemitones = 0f;
            RM_MeshySave.UpsertCreatedCharacter(character);
            // Unlike the fire-and-forget sync in the training import, this server save is awaited.
            // If it fails, the catch block shows an error, but the local save above has already
            // happened.
            await RM_CloudAituberCharacterService.SaveVoiceChangerSettingsAsync(BuildSetupJobApiConfig(), character,
                this.GetCancellationTokenOnDestroy(),
                preset.ModelUrl,
                preset.PreviewUrl);
            SyncVoiceUiFromCurrentCharacter();
            RefreshVoiceLiveControlsUi();
            SetStatus(RM_Loc.T("「{0}」を設定しました。下のマイクテストで確認できます。", RM_Loc.T(preset.label)), RM_Loc.T("設定完了"));
        }
        catch (OperationCanceledException)
        {
            // シーン破棄時は何もしない
        }
        catch (Exception e)
        {
            Debug.LogWarning("[VoicePhase] プリセットの声の設定に失敗しました: " + e.Message);
            SetStatus(RM_Loc.T("プリセットの声を設定できませんでした。もう一度お試しください。"), RM_Loc.T("設定失敗"));
        }
        finally
        {
            _voiceModelPresetApplyInFlight = false;
            RefreshVoiceModelPresetButtons();
        }
    }

    private void RefreshVoiceModelPresetButtons()
    {
        bool playing = _voicePreviewAudioSource != null && _voicePreviewAudioSource.isPlaying;
        // The loop is bounded by the use-button array and indexes the play-button array with the
        // same index, so the play array must be at least as long as the use array.
        for (int i = 0; i < _voiceModelPresetUseButtons.Length; i++)
        {
            if (_voiceModelPresetUseButtons[i] != null) _voiceModelPresetUseButtons[i].interactable = !_voiceModelPresetApplyInFlight;
            if (_voiceModelPresetPlayButtons[i] != null)
            {
                TMP_Text t = _voiceModelPresetPlayButtons[i].GetComponentInChildren<TMP_Text>(true);
                // A play button reads "stop" only when audio is playing and that preset is the one
                // recorded as playing. A candidate playing does not change these labels.
                if (t != null) t.text = playing && _playingVoiceModelPresetIndex == i ? RM_Loc.T("停止") : RM_Loc.T("試聴");
            }
        }
    }

    private void StopVoiceCandidateAudioPlayback()
    {
        // Both indices reset even when nothing is playing, so calling this is harmless when the
        // preview is idle.
        _playingVoiceModelPresetIndex = -1;
        if (_voicePreviewAudioSource != null && _voicePreviewAudioSource.isPlaying) _voicePreviewAudioSource.Stop();
        _playingVoiceCandidateIndex = -1;
        RefreshVoiceCandidateRowsUi();
    }

    private void SelectVoiceCandidate(int index)
    {
        // Clamps to the three candidate slots. For example, 5 becomes 2 and -1 becomes 0.
        _selectedVoiceCandidateIndex = Mathf.Clamp(index, 0, 2);
        RefreshVoiceCandidateRowsUi();
        UpdateVoicePointCostLabelsAndGating();
    }
}
