/*
 * Lets the user pick how a 3D model is generated, rewrite or restore a finished model's texture,
 * retry a failed rig, and choose or regenerate expressions. Generation runs
 * SelectGenerationModeAsync, which loads cloud options and shows choice cards, then
 * StartSelectedGeneration, BeginGenerationWithBodyMode and finally
 * generationController.OnClick_Run. Texture rewrite, texture revert and rig retry each create a
 * cloud setup job and poll it until it succeeds, fails or times out. After success,
 * ReloadCharacterAndRebuildNaturalAsync reloads the character and rebuilds its Natural expression.
 * The paths share the _canRevertRetexture, _rigRetryInProgress and _setupJobOverlayKind flags and
 * the generation overlay, so each path must restore buttons and the overlay in its finally block.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// 生成方法を選ぶカードを開く（生成ボタン）。
    private async UniTaskVoid SelectGenerationModeAsync()
    {
        // Sign-in is checked first. A missing generationController makes the method return with no
        // status message.
        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("3D生成")) || generationController == null)
        {
            return;
        }
        // Generation needs a selected input checkpoint. Without one, only a status hint is shown
        // and nothing is fetched.
        if (!generationController.HasSelectedInputCheckpoint())
        {
            SetStatus(RM_Loc.T("先に画像を選択してください。"), RM_Loc.T("画像未選択"));
            return;
        }
        // The flag stops a second click from starting a parallel options fetch while the first
        // await is pending. It is cleared in finally, so a failed or cancelled fetch never leaves
        // the button locked.
        if (_loadingGenerationOptions)
        {
            return;
        }
        _loadingGenerationOptions = true;
        try
        {
            // 選択カードの有効状態はクラウドの設定から反映する（未対応でも選択肢に残して案内を出す）。
            RM_CloudGenerationOptions opts = await RM_CloudAituberGenerationService.GetGenerationOptionsAsync(
                generationController.BuildCloudApiConfig(),
                this.GetCancellationTokenOnDestroy());
            // The titles, descriptions, actions, enabled flags and cost labels below are matched
            // by index, and all five arrays hold four entries in the same order. Reordering one
            // array without the others would attach the wrong action or price to a card.
            string[] titles =
            {
                RM_Loc.T("全身 ver3（推奨）"),
                RM_Loc.T("全身 ver2（非推奨）"),
                RM_Loc.T("全身 ver1（非推奨）"),
                RM_Loc.T("バストアップ")
            };
            // ポイントは本番値。取得できなかった場合だけフォールバック値を出す。
            int chestBlendPointCost = opts.chestBlendPointCost > 0
                ? opts.chestBlendPointCost
                : 800;
            // Both cloud costs fall back when the value is zero or negative. For example, if
            // opts.splitPointCost is 0, the card shows "2500pt" and 2500 is passed as the expected
            // cost.
            int splitPointCost = opts.splitPointCost > 0
                ? opts.splitPointCost
                : 2500;
            // Only the three full-body modes have availability flags. Bust-up has no flag and is
            // always offered.
            string[] descriptions = BuildGenerationModeDescriptions(
                opts.chestBlendEnabled,
                opts.splitEnabled,
                opts.standardFullEnabled);
            // The two standard cards use a fixed 800 for both the action and the label, so they
            // ignore cloud cost values. Disabled cards stay visible with the unavailability note
            // instead of being removed.
            bool shown = Co_ModularPopupPresenter.ShowChoiceCardsGlobal(
                RM_Loc.T("生成方法を選んでください"),
                titles,
                descriptions,
                new Action[]
                {
                    () => StartSelectedGeneration("chest-blend", "full",
                        chestBlendPointCost),
                    () => StartSelectedGeneration("split", "full",
                        splitPointCost),
                    () => StartSelectedGeneration("standard", "full",
                        800),
                    () => StartSelectedGeneration("standard", "bust",
                        800)
                },
                new[]
                {
                    opts.chestBlendEnabled,
                    opts.splitEnabled,
                    opts.standardFullEnabled,
                    true
                },
                RM_Loc.T("キャンセル"),
                () => SetStatus(RM_Loc.T("生成をキャンセルしました。"), RM_Loc.T("キャンセル")),
                new[]
                {
                    $"{chestBlendPointCost}pt",
                    $"{splitPointCost}pt",
                    "800pt",
                    "800pt"
                });
            // When the card popup cannot be shown, the user gets a status message instead of a
            // silent no-op.
            if (!shown)
            {
                SetStatus(
                    RM_Loc.T("生成方法の確認を表示できませんでした。"),
                    RM_Loc.T("確認不可"));
            }
        }
        catch (OperationCanceledException)
        {
            // 画面遷移等によるキャンセル。
        }
        catch (Exception)
        {
            // Cancellation is swallowed above, so only other failures, such as a failed options
            // request, reach this retry message.
            SetStatus(RM_Loc.T("生成方法を取得できませんでした。もう一度お試しください。"), RM_Loc.T("通信エラー"));
        }
        finally
        {
            // Reset here so that every exit path, including the early cancel catch, allows the
            // next click.
            _loadingGenerationOptions = false;
        }
    }

    /// <summary>生成方法カードの説明を組み立てて返す。
    /// 未対応の生成方法には現在の接続先では利用できない旨を足す。</summary>
    private static string[] BuildGenerationModeDescriptions(
        bool chestBlendEnabled, bool splitEnabled, bool standardFullEnabled = true)
    {
        // The note starts with a newline so it appears on its own line after the description text.
        string unavailableNote = "\n" + RM_Loc.T("現在の接続先では利用できません。");
        // Entry order matches the titles array. The fourth (bust-up) entry never gets the
        // unavailability note, because its card is always enabled.
        return new[]
        {
            RM_Loc.T("正面の画像1枚から、頭から足先までをひとつの3Dモデルとして生成し、胸元から上と身体を別々に塗り分けて仕上げます。目・髪など顔まわりの塗りが細かくなり、全身を映す配信にも向いています。\n生成に使うのは正面の画像だけです。左・後ろ・右の画像は使いません（入力されている場合は削除してください）。\n完成までおおよそ15分かかります。\n\n*VRM 1.0出力に対応") +
                (chestBlendEnabled ? string.Empty : unavailableNote),
            RM_Loc.T("※現在、生成の約3割がエラーで完成まで進みません（その場合はポイント返却か、問い合わせでの対応になります）。") + "\n" +
                RM_Loc.T("頭部・毛先までの髪と身体を別々に生成して、全身モデルに組み合わせます。顔まわりを大きく映したり、身体全体を動かしたい場合の両方に対応しています。\n生成途中で、プレビューを見ながら頭の大きさ・位置を手動調整するタイミングがあります。\nver1より工程が多く、完成にはおおよそ50分程度かかります。\n\n*VRM 1.0出力に対応") +
                (splitEnabled ? string.Empty : unavailableNote),
            RM_Loc.T("頭から足先までを、ひとつのモデルとしてまとめて生成します。全身を映す配信や、身体全体を動かしたい場合に向いています。\n全身画像から作るため、顔に使える画像の範囲が小さく、目・髪・輪郭などの細部は粗くなることがあります。") +
                (standardFullEnabled ? string.Empty : unavailableNote),
            RM_Loc.T("顔を大きく描いた画像から、頭・胸元を中心とした上半身モデルを生成します。目・髪・輪郭などの顔の造形を重視し、顔まわりを大きく映す配信に向いています。\n下半身と手は生成しません。全身を映したい場合は「全身 ver3」を選んでください。\n\n*VRM 1.0出力に対応")
        };
    }

    /// 生成方法カードで選ばれた方式・体の範囲・消費ポイントを入力コントローラへ反映して生成を始める。
    private void StartSelectedGeneration(string mode, string bodyMode, int pointCost)
    {
        // A card action may fire after the controller is gone, so a null controller simply ends
        // the call.
        if (generationController == null)
        {
            return;
        }
        try
        {
            // The validation signals a mismatch between the mode and the selected view images by
            // throwing InvalidOperationException. Its message is shown to the user as-is. Other
            // exception types are not caught here.
            RM_CloudAituberGenerationService.ValidateSourceViewMode(
                mode,
                generationController.GetSelectedInputViewPaths());
        }
        catch (InvalidOperationException ex)
        {
            // 通信前に止め、不要な3D生成コストと通信失敗を待たせない。
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("入力画像を確認してください"),
                ex.Message,
                null);
            // Returning here leaves GenerationMode and ExpectedGenerationPointCost unchanged from
            // any earlier choice.
            return;
        }
        // Mode and cost are written before BeginGenerationWithBodyMode, so both are set on the
        // controller by the time OnClick_Run is called.
        generationController.GenerationMode = mode;
        // 確認ポップアップ用のポイント表示を、選んだ生成方法の消費ポイントとそろえる。
        generationController.ExpectedGenerationPointCost = pointCost;
        BeginGenerationWithBodyMode(bodyMode);
    }

    /// 選んだ体の範囲で3D生成を開始する。
    private void BeginGenerationWithBodyMode(string bodyMode)
    {
        if (generationController == null)
        {
            return;
        }

        // BodyMode is set before the run, and the same value decides the status wording. A bust
        // value gives the bust-up message; anything else gives the full-body message.
        generationController.BodyMode = bodyMode;
        SetStatus(
            RM_AituberBodyMode.IsBust(bodyMode) ? RM_Loc.T("バストアップで3D生成を開始します。") : RM_Loc.T("全身で3D生成を開始します。"),
            RM_Loc.T("3D生成中"));
        // A new generation starts at 10 percent, while a resume starts at 50.
        SetProgressPercent(10);
        BeginPopupOperation(RM_Loc.T("3Dモデル生成"));
        ShowGenerationOverlay(RM_Loc.T("3Dモデルを生成しています。"));
        SetInputState(RM_Loc.T("生成中"));
        SetPreviewState(RM_Loc.T("生成完了後、読み込まれた3Dモデルをプレビューへ反映します。"));
        // Buttons switch to the running state before OnClick_Run. This method does not wait for
        // generation to finish.
        SetGenerationButtonsRunning(true);
        // This is the same call that ResumeGeneration uses. This path differs only in the mode,
        // body and cost it sets first.
        generationController.OnClick_Run();
    }

    /// 従来の「生成し直す」導線。いまはテクスチャ書き直しへ統合されている。
    public void RetryGeneration()
    {
        // Retry has no separate behaviour. It goes through every RetextureModel gate and dialog.
        RetextureModel();
    }

    /// 生成済みモデルのテクスチャだけを書き直す（ポイント消費）。3D生成はやり直さない。
    public void RetextureModel()
    {
        // The gates run in order: sign-in, a generated character, a cloud id, then 200 points. The
        // first one that fails sets its own status and stops.
        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("テクスチャの書き直し")))
        {
            return;
        }
        // Both flags must be true, so a loaded model that was not generated in this session cannot
        // be rewritten here.
        if (!HasCharacterReady || !_hasGeneratedCharacter)
        {
            SetStatus(RM_Loc.T("先に3Dモデルを生成してください。"), RM_Loc.T("書き直し不可"));
            return;
        }
        string aituberId = ResolveCurrentAituberId();
        if (string.IsNullOrWhiteSpace(aituberId))
        {
            SetStatus(RM_Loc.T("クラウド管理のキャラではないため書き直せません。"), RM_Loc.T("書き直し不可"));
            return;
        }
        // 200 is the cost used in both confirmation texts. The check happens before the revert
        // branch below, so it applies to both dialogs.
        if (!HasEnoughPoints(200))
        {
            SetStatus(RM_Loc.T("ポイントが足りません。"), RM_Loc.T("pt不足"));
            return;
        }

        // While a one-time revert is available, this entry point opens the revert confirmation
        // instead of starting another paid rewrite.
        if (_canRevertRetexture)
        {
            ShowRevertRetextureConfirm(aituberId);
            return;
        }
        // The {0} placeholder is filled with 200. The job starts only from the confirm callback,
        // and the async task is not awaited.
        bool shown = Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("テクスチャを書き直しますか？"),
            RM_Loc.T("3Dモデルの形はそのままで、塗りだけを描き直します（{0}pt）。\n顔の色が変わるため、標準表情（Natural）も自動で作り直します。\n\n作成済みのカスタム表情は書き直し前の塗りを元にしているため、色が合わなくなることがあります。その場合は表情フェーズで作り直してください。", 200),
            RM_Loc.T("書き直し確認"),
            RM_Loc.T("書き直す"),
            () => RetextureModelAsync(aituberId).Forget(),
            RM_Loc.T("キャンセル"),
            () => SetStatus(RM_Loc.T("テクスチャの書き直しをキャンセルしました。"), RM_Loc.T("キャンセル")));
        // The status reports whether the dialog actually appeared, so a failed popup does not look
        // like a pending confirmation.
        SetStatus(
            shown ? RM_Loc.T("書き直しの確認を表示しました。") : RM_Loc.T("確認ポップアップを表示できませんでした。"),
            shown ? RM_Loc.T("確認待ち") : RM_Loc.T("確認不可"));
    }

    /// 現在のキャラの保存データに直前のGLB URLが残っているかを見て「元に戻す」ボタンを出し分ける。
    private void RefreshRetextureRevertState()
    {
        // The result stays false when there is no cloud id, the saved list is null, no entry
        // matches, or the previous GLB URL is blank.
        bool hasPrevious = false;
        string aituberId = ResolveCurrentAituberId();
        if (!string.IsNullOrWhiteSpace(aituberId))
        {
            // Ids are matched case-insensitively, and null entries are skipped. A null list from
            // GetCreatedCharacters yields null, not an exception.
            RM_MeshySave.CreatedCharacter character = RM_MeshySave.GetCreatedCharacters()
                ?.FirstOrDefault(candidate => candidate != null &&
                                              string.Equals(candidate.aituberId, aituberId, StringComparison.OrdinalIgnoreCase));
            hasPrevious = character != null && !string.IsNullOrWhiteSpace(character.previousGeneratedGlbUrl);
        }
        // When the flag is unchanged, the method returns before refreshing labels and buttons, so
        // repeated calls cost little.
        if (_canRevertRetexture == hasPrevious)
        {
            return;
        }
        // The flag is updated before the refreshes so that the cost labels and button gating read
        // the new value.
        _canRevertRetexture = hasPrevious;
        UpdatePointCostLabelsAndGating();
        RefreshGenerationButtons();
    }

    /// 1回だけ元に戻せる（ポイントは消費しない）。
    private void ShowRevertRetextureConfirm(string aituberId)
    {
        // Like the rewrite dialog, this shows the 200-point cost, but here only as the price of a
        // later rewrite. The revert itself starts only from the confirm callback.
        bool shown = Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("元のテクスチャに戻しますか？"),
            RM_Loc.T("書き直す前の塗りに戻します（ポイントは消費しません）。\n顔の色が戻るため、標準表情（Natural）も作り直します。\n\n戻せるのは1回だけです。戻したあとにもう一度書き直すには、あらためて{0}pt かかります。",
                200),
            RM_Loc.T("戻す確認"),
            RM_Loc.T("元に戻す"),
            () => RevertRetextureAsync(aituberId).Forget(),
            RM_Loc.T("キャンセル"),
            () => SetStatus(RM_Loc.T("元に戻す操作をキャンセルしました。"), RM_Loc.T("キャンセル")));
        SetStatus(
            shown ? RM_Loc.T("戻す確認を表示しました。") : RM_Loc.T("確認ポップアップを表示できませんでした。"),
            shown ? RM_Loc.T("確認待ち") : RM_Loc.T("確認不可"));
    }

    /// リギングに失敗したキャラの読み込みが終わったら「やり直しますか？」を出す。
    /// 生成や表情キャッシュの準備、ポップアップ操作などが進行中の間は出さない。
    private void TryShowRigRetryPrompt()
    {
        // The prompt appears at most once. It needs a failed-rig candidate and a finished
        // saved-character load.
        if (_rigRetryPromptShown || _rigRetryCandidate == null || !_savedCharacterLoadDone)
        {
            return;
        }
        // A missing controller or face patch counts as "not warming" and does not block the
        // prompt.
        var facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        bool warmingCaches = facePatch != null && facePatch.IsWarmingExpressionCaches;
        // Any busy state, or a time earlier than _rigRetryPromptNotBefore, makes the method return
        // without setting _rigRetryPromptShown, so a later call can try again.
        if (Time.realtimeSinceStartup < _rigRetryPromptNotBefore ||
            warmingCaches ||
            _texturePaintModalOpen ||
            _generationOverlayVisible ||
            _expressionCacheWarmingOverlayActive ||
            _rigRetryInProgress ||
            _setupJobOverlayKind != SetupJobOverlayKind.None ||
            !string.IsNullOrWhiteSpace(_activePopupOperation))
        {
            return;
        }

        // The id is copied into a local so the callback retries the character that was shown, even
        // if _rigRetryCandidate changes before the user answers.
        string retryAituberId = _rigRetryCandidate.aituberId;
        // The shown flag takes Show's return value. If the popup could not open, the flag stays
        // false and the prompt can be tried again.
        _rigRetryPromptShown = RM_RigRetryPrompt.Show(_rigRetryCandidate,
            () => RetryFailedRigAsync(retryAituberId).Forget());
    }

    /// <summary>
    /// Sends a MeshyRerig setup job for aituberId, polls it to completion, then reloads the
    /// character and reports whether its rig still fails validation.
    /// </summary>
    private async UniTaskVoid RetryFailedRigAsync(string aituberId)
    {
        // The token is tied to this component's destruction, so leaving the screen cancels both
        // the waits and the requests.
        CancellationToken ct = this.GetCancellationTokenOnDestroy();
        // Setting this flag blocks TryShowRigRetryPrompt while the retry runs. The finally block
        // clears it.
        _rigRetryInProgress = true;
        SetGenerationButtonsRunning(true);
        ShowGenerationOverlay(RM_Loc.T(RigRetryOverlayText));
        SetStatus(RM_Loc.T(RigRetryOverlayText), RM_Loc.T("リギングやり直し中"));

        try
        {
            // The session is refreshed only when a config exists. CanUseSetupJobApi then decides,
            // for null as well, whether the job API can be used.
            RM_CloudStreamingApiConfig apiConfig = BuildSetupJobApiConfig();
            if (apiConfig != null)
            {
                await RM_CognitoAuthSession.EnsureSessionAsync(apiConfig, ct);
            }
            if (!RM_CloudAituberSetupJobService.CanUseSetupJobApi(apiConfig))
            {
                SetStatus(RM_Loc.T("クラウド接続が未設定のためやり直せません。"), RM_Loc.T("接続不可"));
                return;
            }

            // idleActionId -1 and retryFailedRig true go with kind "MeshyRerig" in this request.
            RM_CloudAituberSetupJobRequest request = new RM_CloudAituberSetupJobRequest
            {
                aituberId = aituberId,
                label = RM_Loc.T("リギングやり直し"),
                kind = "MeshyRerig",
                idleActionId = -1,
                retryFailedRig = true
            };
            // A null job or a blank jobId counts as failure, because later polling needs the id.
            RM_CloudAituberSetupJob job = await RM_CloudAituberSetupJobService.CreateSetupJobAsync(apiConfig, request, ct);
            if (job == null || string.IsNullOrWhiteSpace(job.jobId))
            {
                SetStatus(RM_Loc.T("リギングのやり直しに失敗しました。時間をおいて再度お試しください。"), RM_Loc.T("リギングやり直し"));
                return;
            }

            // The rig retry uses the same timeout and poll interval as the texture rewrite.
            DateTime deadline = DateTime.UtcNow + ModelRetextureTimeout;
            RM_CloudAituberSetupJob latest = job;
            // Status names are compared without regard to case. Failed or Canceled ends the loop,
            // and any other status keeps it polling until the deadline.
            while (!string.Equals(latest.status, "Succeeded", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(latest.status, "Failed", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(latest.status, "Canceled", StringComparison.OrdinalIgnoreCase))
                {
                    SetStatus(RM_Loc.T("リギングのやり直しに失敗しました。時間をおいて再度お試しください。"), RM_Loc.T("リギングやり直し"));
                    return;
                }
                // The deadline is checked before each wait, so the final poll can land up to one
                // interval after the timeout.
                if (DateTime.UtcNow > deadline)
                {
                    SetStatus(RM_Loc.T("リギングのやり直しに失敗しました。時間をおいて再度お試しください。"), RM_Loc.T("リギングやり直し"));
                    return;
                }

                // The delay runs on the Update loop with scaled time and stops early when the
                // token is cancelled.
                await UniTask.Delay(ModelRetexturePollInterval, ignoreTimeScale: false, PlayerLoopTiming.Update, ct);
                RM_CloudAituberSetupJob polled = await RM_CloudAituberSetupJobService.GetSetupJobAsync(apiConfig, job.jobId, ct);
                // A null poll result keeps the previous status, so a missed poll just leads to
                // another try.
                latest = polled ?? latest;
            }

            // A null result means the helper could not find the refreshed character and has
            // already set the failure status.
            RM_MeshySave.CreatedCharacter refreshed = await ReloadCharacterAndRebuildNaturalAsync(apiConfig, aituberId, ct);
            if (refreshed == null)
            {
                return;
            }

            // The reloaded record replaces the cached current character so later checks see the
            // new rig state.
            _currentCreatedCharacter = refreshed;
            // rigValidationFailed on the reloaded data picks between a full-success message and a
            // "still broken" message.
            SetStatus(
                refreshed.rigValidationFailed
                    ? RM_Loc.T("リギングをやり直しましたが、まだ骨の並びに問題があります。次回開いたときに再度お試しいただけます。")
                    : RM_Loc.T("リギングのやり直しが完了しました。"),
                RM_Loc.T("リギングやり直し"));
        }
        catch (OperationCanceledException)
        {
            // 画面遷移等によるキャンセル。
        }
        catch (Exception ex)
        {
            // The log keeps only the exception message; the user sees the generic retry text.
            Debug.LogWarning($"[VTuberModelCreate] リギングのやり直しに失敗しました: {ex.Message}");
            SetStatus(RM_Loc.T("リギングのやり直しに失敗しました。時間をおいて再度お試しください。"), RM_Loc.T("リギングやり直し"));
        }
        finally
        {
            // Cleared first so that the prompt gating no longer sees a retry in progress.
            _rigRetryInProgress = false;
            // The overlay is hidden only when no setup-job overlay is using it. Hiding it
            // otherwise would remove that job's progress display.
            if (_setupJobOverlayKind == SetupJobOverlayKind.None)
            {
                HideGenerationOverlay();
            }
            // Buttons leave the running state, then get re-gated by the current character state.
            SetGenerationButtonsRunning(false);
            RefreshGenerationButtons();
        }
    }

    /// ポイントを消費せずに元のテクスチャへ戻す。戻しが終わったら再読込して表示と退避の状態を更新する。
    private async UniTaskVoid RevertRetextureAsync(string aituberId)
    {
        // This uses the same destroy-bound token and the same overlay pattern as the rig retry.
        CancellationToken ct = this.GetCancellationTokenOnDestroy();
        SetGenerationButtonsRunning(true);
        ShowGenerationOverlay(RM_Loc.T("元のテクスチャに戻しています。"));
        SetStatus(RM_Loc.T("元のテクスチャに戻しています。"), RM_Loc.T("復元中"));
        try
        {
            RM_CloudStreamingApiConfig apiConfig = BuildSetupJobApiConfig();
            if (apiConfig != null)
            {
                await RM_CognitoAuthSession.EnsureSessionAsync(apiConfig, ct);
            }
            if (!RM_CloudAituberSetupJobService.CanUseSetupJobApi(apiConfig))
            {
                SetStatus(RM_Loc.T("クラウド接続が未設定のため戻せません。"), RM_Loc.T("接続不可"));
                return;
            }

            // Unlike the rewrite, the revert job is created without any point handling here.
            RM_CloudAituberSetupJob job = await RM_CloudAituberSetupJobService
                .CreateModelRetextureRevertJobAsync(apiConfig, aituberId, ct);
            if (job == null || string.IsNullOrWhiteSpace(job.jobId))
            {
                SetStatus(RM_Loc.T("復元ジョブを作成できませんでした。"), RM_Loc.T("復元失敗"));
                return;
            }

            DateTime deadline = DateTime.UtcNow + ModelRetextureTimeout;
            RM_CloudAituberSetupJob latest = job;
            while (!string.Equals(latest.status, "Succeeded", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(latest.status, "Failed", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(latest.status, "Canceled", StringComparison.OrdinalIgnoreCase))
                {
                    // Terminal failures show the job's status and message, for example "Failed"
                    // with the server text.
                    SetStatus(RM_Loc.T("復元が {0} で終了しました: {1}", latest.status, latest.message), RM_Loc.T("復元失敗"));
                    return;
                }
                if (DateTime.UtcNow > deadline)
                {
                    SetStatus(RM_Loc.T("復元がタイムアウトしました。"), RM_Loc.T("復元失敗"));
                    return;
                }

                await UniTask.Delay(ModelRetexturePollInterval, ignoreTimeScale: false, PlayerLoopTiming.Update, ct);
                RM_CloudAituberSetupJob polled = await RM_CloudAituberSetupJobService.GetSetupJobAsync(apiConfig, job.jobId, ct);
                latest = polled ?? latest;
            }

            // The returned character is not checked, so the revert flag below is cleared whenever
            // the job itself succeeds.
            await ReloadCharacterAndRebuildNaturalAsync(apiConfig, aituberId, ct);
            // Revert is one-time. Clearing the flag sends the next RetextureModel call back to the
            // paid rewrite dialog.
            _canRevertRetexture = false;
            UpdatePointCostLabelsAndGating();
            SetStatus(RM_Loc.T("元のテクスチャに戻しました。"), RM_Loc.T("復元完了"));
        }
        catch (OperationCanceledException)
        {
            // 画面遷移等によるキャンセル。
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[VTuberModelCreate] テクスチャの復元に失敗しました: {ex.Message}");
            SetStatus(RM_Loc.T("テクスチャの復元に失敗しました: {0}", ex.Message), RM_Loc.T("復元失敗"));
        }
        finally
        {
            if (_setupJobOverlayKind == SetupJobOverlayKind.None)
            {
                HideGenerationOverlay();
            }
            SetGenerationButtonsRunning(false);
            RefreshGenerationButtons();
        }
    }

    /// 復元・書き直し後の共通パス: キャラを読み直してキャッシュを掃除し、標準表情を作り直して適用する。
    private async UniTask<RM_MeshySave.CreatedCharacter> ReloadCharacterAndRebuildNaturalAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string aituberId,
        CancellationToken ct)
    {
        // The character list is fetched again from the cloud instead of using the local save, so
        // the new GLB URLs are picked up.
        SetStatus(RM_Loc.T("モデルを読み込み直しています。"), RM_Loc.T("読み込み中"));
        var refreshedList = await RM_CloudAituberCharacterService.ListCreatedCharactersAsync(apiConfig, ct);
        // The match is case-insensitive with null entries skipped. A null list or no match leads
        // to the failure status and a null return.
        RM_MeshySave.CreatedCharacter refreshed = refreshedList?.FirstOrDefault(candidate =>
            candidate != null &&
            string.Equals(candidate.aituberId, aituberId, StringComparison.OrdinalIgnoreCase));
        if (refreshed == null)
        {
            SetStatus(RM_Loc.T("更新後のキャラ情報を取得できませんでした。"), RM_Loc.T("読み込み失敗"));
            return null;
        }

        // Local files are ensured before the upsert and load, so the loader reads the new model
        // and not a stale one.
        await RM_CloudAituberCharacterService.EnsureLocalFilesAsync(refreshed, ct);
        RM_MeshySave.UpsertCreatedCharacter(refreshed);
        RM_FacePatchController current = generationController != null ? generationController.CurrentFacePatch : null;
        // The cache key is chosen in this order: the current face patch's StorageKey, then
        // refreshed.facePatchStorageKey, then aituberId. For example, with no face patch and a
        // blank stored key, caches under the aituber id are cleared. The neutral capture is
        // cleared too, so it is retaken from the new texture.
        RM_FacePatchController.ClearAllProjectedTextureCachesForStorageKey(
            !string.IsNullOrWhiteSpace(current != null ? current.StorageKey : null)
                ? current.StorageKey
                : !string.IsNullOrWhiteSpace(refreshed.facePatchStorageKey)
                    ? refreshed.facePatchStorageKey
                    : refreshed.aituberId,
            clearNeutralCapture: true);
        // Default Natural close is suppressed before the reload and allowed again only after
        // Natural regenerates. If regeneration fails, this method leaves it suppressed.
        SuppressDefaultNaturalCloseForScope(aituberId, current);
        if (generationController != null)
        {
            // Loading replaces the controller's face patch, which is why it is read again after
            // the load.
            await generationController.LoadCreatedCharacterAsync(refreshed, ct);
        }
        // Capture waits for cache warming, so the neutral capture does not run against half-built
        // caches.
        await WaitForFacePatchWarmingToFinishAsync(ct);

        // 標準表情（Natural）を、いま読み直したモデルの新しい塗りから作り直して適用する。
        RM_FacePatchController facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (facePatch != null)
        {
            // forceRebake and skipDiff make the neutral capture come from the reloaded texture
            // instead of reused data.
            await facePatch.CaptureNeutralAndApplyAsync(ct, forceRebake: true, skipDiff: true);
            RefreshCurrentPhaseModelPreview();
            // A blank default key skips Natural regeneration, but the neutral capture and preview
            // refresh above still run.
            string naturalKey = facePatch.DefaultLipSyncExpressionKey;
            if (!string.IsNullOrWhiteSpace(naturalKey))
            {
                SetStatus(RM_Loc.T("標準表情を作り直しています。"), RM_Loc.T("標準表情"));
                // forceFullRebuild makes the whole Natural family rebuild against the new colours.
                bool regenerated = await TryRegenerateExpressionFamilyAsync(naturalKey, RM_Loc.T("Natural"), forceFullRebuild: true);
                if (regenerated)
                {
                    AllowDefaultNaturalCloseForScope(aituberId, facePatch);
                }
            }
        }

        // The record is returned even if regeneration failed, because the reload itself succeeded.
        return refreshed;
    }

    /// クラウド側でGLBのテクスチャを描き直し、完了後にモデルを読み直す（ポイント消費）。
    private async UniTaskVoid RetextureModelAsync(string aituberId)
    {
        // This flow mirrors the revert one, except it handles point errors and shows a progress
        // label on every poll.
        CancellationToken ct = this.GetCancellationTokenOnDestroy();
        SetGenerationButtonsRunning(true);
        ShowGenerationOverlay(RM_Loc.T("テクスチャを書き直しています。"));
        SetStatus(RM_Loc.T("テクスチャの書き直しを開始します。"), RM_Loc.T("書き直し中"));
        try
        {
            RM_CloudStreamingApiConfig apiConfig = BuildSetupJobApiConfig();
            if (apiConfig != null)
            {
                await RM_CognitoAuthSession.EnsureSessionAsync(apiConfig, ct);
            }
            if (!RM_CloudAituberSetupJobService.CanUseSetupJobApi(apiConfig))
            {
                SetStatus(RM_Loc.T("クラウド接続が未設定のため書き直せません。"), RM_Loc.T("接続不可"));
                return;
            }

            // The cloud job performs the texture rewrite. This method only creates it and polls
            // it.
            RM_CloudAituberSetupJob job = await RM_CloudAituberSetupJobService
                .CreateModelRetextureJobAsync(apiConfig, aituberId, ct);
            // A null job or a blank jobId stops the flow before any polling.
            if (job == null || string.IsNullOrWhiteSpace(job.jobId))
            {
                SetStatus(RM_Loc.T("書き直しジョブを作成できませんでした。"), RM_Loc.T("書き直し失敗"));
                return;
            }

            DateTime deadline = DateTime.UtcNow + ModelRetextureTimeout;
            RM_CloudAituberSetupJob latest = job;
            while (!string.Equals(latest.status, "Succeeded", StringComparison.OrdinalIgnoreCase))
            {
                if (string.Equals(latest.status, "Failed", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(latest.status, "Canceled", StringComparison.OrdinalIgnoreCase))
                {
                    SetStatus(RM_Loc.T("書き直しが {0} で終了しました: {1}", latest.status, latest.message), RM_Loc.T("書き直し失敗"));
                    return;
                }
                if (DateTime.UtcNow > deadline)
                {
                    SetStatus(RM_Loc.T("書き直しがタイムアウトしました。"), RM_Loc.T("書き直し失敗"));
                    return;
                }

                await UniTask.Delay(ModelRetexturePollInterval, ignoreTimeScale: false, PlayerLoopTiming.Update, ct);
                RM_CloudAituberSetupJob polled = await RM_CloudAituberSetupJobService.GetSetupJobAsync(apiConfig, job.jobId, ct);
                latest = polled ?? latest;
                // The overlay text is rebuilt after each poll from FormatProgressLabel, using the
                // newest status or the kept previous one.
                ShowGenerationOverlay(RM_Loc.T("テクスチャを書き直しています。({0})", RM_CloudAituberSetupJobService.FormatProgressLabel(latest)));
            }

            await ReloadCharacterAndRebuildNaturalAsync(apiConfig, aituberId, ct);
            // Once the rewrite succeeds, the next RetextureModel call offers the free one-time
            // revert.
            _canRevertRetexture = true;
            UpdatePointCostLabelsAndGating();
            SetStatus(RM_Loc.T("テクスチャを書き直しました。気に入らなければ「元のテクスチャに戻す」で戻せます。"), RM_Loc.T("書き直し完了"));
        }
        catch (RM_InsufficientPointsException ex)
        {
            // The points exception is caught before the general handler so the user sees the
            // points-specific message.
            SetStatus(RM_Loc.T("ポイントが足りません: {0}", ex.Message), RM_Loc.T("pt不足"));
        }
        catch (OperationCanceledException)
        {
            // 画面遷移等によるキャンセル。
        }
        catch (Exception ex)
        {
            // Other failures are logged as warnings and shown with their exception message.
            Debug.LogWarning($"[VTuberModelCreate] テクスチャの書き直しに失敗しました: {ex.Message}");
            SetStatus(RM_Loc.T("テクスチャの書き直しに失敗しました: {0}", ex.Message), RM_Loc.T("書き直し失敗"));
        }
        finally
        {
            // The shared overlay stays up when a setup-job overlay is using it.
            if (_setupJobOverlayKind == SetupJobOverlayKind.None)
            {
                HideGenerationOverlay();
            }
            SetGenerationButtonsRunning(false);
            RefreshGenerationButtons();
        }
    }

    /// 中断した生成を、保存済みチェックポイントから再開する（生成中表示）。
    public void ResumeGeneration()
    {
        // A running generation is checked before sign-in, so a second click does nothing at all.
        if (generationController != null && generationController.IsRunning)
        {
            return; // 生成中の重複実行を防ぐ
        }

        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("3D生成の再開")))
        {
            return;
        }

        // A null controller and a missing checkpoint both get the same message, followed by a
        // button refresh.
        if (generationController == null || !generationController.HasSelectedInputCheckpoint())
        {
            SetStatus(RM_Loc.T("再開できる途中データがありません。先に画像を選択してください。"), RM_Loc.T("再開不可"));
            RefreshGenerationButtons();
            return;
        }

        SetStatus(RM_Loc.T("保存済みチェックポイントから3D生成を再開します。"), RM_Loc.T("再開"));
        // A resume starts the bar at 50, unlike the 10 used for a fresh start. The rest reuses the
        // saved mode and body settings.
        SetProgressPercent(50);
        BeginPopupOperation(RM_Loc.T("3Dモデル生成"));
        ShowGenerationOverlay(RM_Loc.T("保存済みチェックポイントから3D生成を再開しています。"));
        SetGenerationButtonsRunning(true);
        // Unlike BeginGenerationWithBodyMode, this path sets no input or preview state before
        // running.
        generationController.OnClick_Run();
    }

    /// <summary>
    /// Opens the expression phase only once a character is ready. Otherwise it shows a hint and
    /// re-gates the buttons.
    /// </summary>
    public void GoExpressionPhase()
    {
        if (!HasCharacterReady)
        {
            SetStatus(RM_Loc.T("先に3Dモデルを生成、または保存済みモデルを読み込んでください。"), RM_Loc.T("表情不可"));
            RefreshGenerationButtons();
            return;
        }

        ShowExpressionPhase();
    }

    public void SelectExpressionTemplate(string label, string prompt)
    {
        // The key is resolved from the untranslated label. Only the display text is passed through
        // RM_Loc.T.
        _selectedExpressionTemplateKey = ResolveExpressionTemplateKey(label);
        _selectedExpressionTemplateLabel = label;
        // A null prompt is stored as empty, but the input field below receives the prompt exactly
        // as passed.
        _selectedExpressionTemplatePrompt = prompt ?? string.Empty;
        string displayLabel = RM_Loc.T(label);
        SetSelectedTemplate(displayLabel);
        SetInputState(RM_Loc.T("{0} テンプレートを選択中", displayLabel));

        if (expressionPromptInput != null)
        {
            expressionPromptInput.text = prompt;
        }

        SetStatus(RM_Loc.T("{0} の表情テンプレートを選択しました。", displayLabel), RM_Loc.T("テンプレ選択"));
        // Choosing a template moves the progress bar to 32.
        SetProgressPercent(32);
    }

    public void SelectSmileTemplate()
    {
        // The label stays untranslated so ResolveExpressionTemplateKey sees the source string.
        // Only the prompt is localized here.
        SelectExpressionTemplate(
            "笑顔",
            RM_Loc.T("自然でやさしい笑顔。口角を少し上げ、目元も柔らかくする。"));
    }

    public void SelectBlinkTemplate()
    {
        SelectExpressionTemplate(
            "まばたき",
            RM_Loc.T("自然な閉じ目。口元はニュートラルのままにする。"));
    }

    public void SelectAngryTemplate()
    {
        SelectExpressionTemplate(
            "怒り",
            RM_Loc.T("眉を少し寄せ、視線を強めた控えめな怒り表情。"));
    }

    public void SelectSadTemplate()
    {
        SelectExpressionTemplate(
            "悲しい",
            RM_Loc.T("目元を弱くし、口角を少し下げた悲しい表情。"));
    }

    public void SelectSurprisedTemplate()
    {
        SelectExpressionTemplate(
            "驚き",
            RM_Loc.T("目を少し見開き、口を小さく開いた驚き表情。"));
    }

    public void SelectMouthOpenTemplate()
    {
        SelectExpressionTemplate(
            "口開き",
            RM_Loc.T("発話中に見える自然な小さめの口開き。目元はニュートラル。"));
    }

    /// <summary>
    /// Sign-in is checked before the expression task starts, and the task's result is discarded.
    /// </summary>
    public void GenerateExpression()
    {
        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("表情の生成")))
        {
            return;
        }
        GenerateExpressionAsync().Forget();
    }

    private UniTask<bool> GenerateExpressionAsync()
    {
        // false selects the plain generate path of the shared internal method.
        return GenerateExpressionInternalAsync(false);
    }

    public void RegenerateExpression()
    {
        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("表情の再生成")))
        {
            return;
        }
        RegenerateExpressionAsync().Forget();
    }

    private UniTask<bool> RegenerateExpressionAsync()
    {
        // No face patch means there is nothing to regenerate, so the task completes with false.
        RM_FacePatchController facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (facePatch == null)
        {
            SetStatus(RM_Loc.T("再生成する表情がありません。"), RM_Loc.T("再生成不可"));
            return UniTask.FromResult(false);
        }

        // The key comes from the selected generated expression, or else from the lip-sync base of
        // the current expression. For example, a blank selection and a current "neutral" resolve
        // to the default lip-sync key.
        string key = !string.IsNullOrWhiteSpace(_selectedGeneratedExpressionKey)
            ? _selectedGeneratedExpressionKey
            : facePatch.ResolveLipSyncBaseExpressionKey(facePatch.CurrentExpressionKey);
        if (string.IsNullOrWhiteSpace(key) || string.Equals(key, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            key = facePatch.DefaultLipSyncExpressionKey;
        }

        RM_FaceExpressionEntry entry = ResolveGeneratedExpressionEntry(facePatch, key);
        // When the entry is missing or its label is blank, the key itself is used as the dialog
        // label.
        string label = entry != null && !string.IsNullOrWhiteSpace(entry.label) ? entry.label : key;
        // The result is whether the confirmation dialog was shown, wrapped in an already-completed
        // task.
        return UniTask.FromResult(ShowRegenerateExpressionConfirm(key, label));
    }

    public void DeleteSelectedExpression()
    {
        // The delete task is started without awaiting, so its outcome is handled inside
        // DeleteSelectedExpressionAsync.
        DeleteSelectedExpressionAsync().Forget();
    }
}
