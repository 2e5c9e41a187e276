/*
 * Runs the lifecycle and phase switching of the character creation screen. Awake subscribes to
 * generation-controller, slider and locale events and fills in missing UI, and OnDestroy undoes
 * those subscriptions and frees held resources. Start calls Initialize, which opens the generation
 * phase and starts background fetches. Each Show*Phase method swaps the visible root, repoints the
 * _active* text fields that SetStatus and similar helpers write to, and updates the step chrome;
 * the post-generation phases first pass CanOpenPostGenerationPhase. The feature-text input image
 * goes through a polled backend job, a download, AdoptInputImage, local save and history, and then
 * a suitability precheck that can clear the input again.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// The Ensure* fallbacks run before the slider listeners are added, so any slider they place
    /// into these fields is bound as well. Every controller, slider and locale subscription made
    /// here has a matching removal in OnDestroy.
    /// </summary>
    private void Awake()
    {
        if (generationController != null)
        {
            // Four controller events drive this screen: a finished character, running state,
            // progress and status text; all four are removed again in OnDestroy.
            generationController.CharacterReady += HandleCharacterReady;
            generationController.RunningChanged += HandleGenerationRunningChanged;
            generationController.ProgressChanged += HandleGenerationProgressChanged;
            generationController.StatusChanged += HandleGenerationStatusChanged;
        }
        EnsureStreamingScaleSliderFallback();
        EnsureStreamingYawSliderFallback();
        EnsurePitchSliderOutsidePoseSection();
        // ポーズ調整スライダー行（ピッチ・サイズ・奥行・縦位置・横位置）を PoseAdjustmentSection の子として補完する。
        EnsurePoseAdjustmentSectionFallback();
        EnsureBackgroundGenerationSection();
        EnsurePositionHistoryButton();
        // GeneratedBackgroundSection へ移したあとに、PaintSection にだけ残った旧「背景生成の削除」行を非表示にする
        RemoveLegacyGeneratedBackgroundDeleteRow();
        if (streamingVerticalOffsetSlider != null)
        {
            streamingVerticalOffsetSlider.onValueChanged.AddListener(HandleStreamingVerticalOffsetChanged);
        }
        if (streamingHorizontalOffsetSlider != null)
        {
            streamingHorizontalOffsetSlider.onValueChanged.AddListener(HandleStreamingHorizontalOffsetChanged);
        }
        if (streamingScaleSlider != null)
        {
            streamingScaleSlider.onValueChanged.AddListener(HandleStreamingScaleChanged);
        }
        if (streamingYawSlider != null)
        {
            streamingYawSlider.onValueChanged.AddListener(HandleStreamingYawChanged);
        }
        BindPoseAdjustmentSection();
        // Both repairs rewrite saved lists before the history rows below are built, so those rows
        // read the repaired data.
        RM_MeshySave.RepairDuplicateGeneratedBackgroundPresets();
        RM_MeshySave.RepairLocalCreatedCharacterList();
        RepairVideoGenerationUi();
        EnsureCharacterFeaturePromptInput();
        EnsureGeneratedInputHistoryRow();
        EnsureInputViewGrid();
        // The retexture button is hidden unconditionally at startup, whatever state the controller
        // is in.
        if (retextureModelButton != null)
        {
            retextureModelButton.gameObject.SetActive(false);
        }
        // Three locale callbacks re-translate UI that is built in code; they are removed in
        // OnDestroy because RM_Locale is static and would otherwise keep calling into a destroyed
        // controller.
        RM_Locale.Changed += RefreshInputViewLocale;
        RM_Locale.Changed += RefreshModelTexturePaintLocale;
        RM_Locale.Changed += RefreshVoicePhaseLocale;
        // 音声フェーズUIは生成フェーズから分離したので、生成画面初期化時点で必須 Button/TMP を必ず補完する。
        EnsureVoicePhaseUi();
        EnsureSavedModelHistoryRow();
        EnsureModelTexturePaintOverlayButtons();
        BindStreamingVideoDeleteConfirm();
        // Paired with ReleaseModelPreviewTarget in OnDestroy.
        SetupModelPreviewTarget();
        ObserveCurrentFacePatch();
        ApplyTextAutoSizeToCanvas();
    }

    private void Start()
    {
        // Runs once after Awake has bound events and built the rows. Initialize is public and can
        // also be called directly.
        Initialize();
    }

    private void Update()
    {
        // These per-frame checks run even while no preview model exists; only the auto-rotation
        // below depends on the preview root.
        UpdateExpressionCacheWarmingOverlay();
        // 生成中オーバーレイが消えていれば再表示する。
        // すでに表示済みならアクティブのままなので実質ノーオペレーション。
        EnsureRunningGenerationOverlay();
        SyncModelTexturePaintButtonStatesIfChanged();
        UpdateVoicePhaseRuntime();
        // The rig retry prompt is tried each frame only while a candidate exists and the
        // prompt-shown flag is still false.
        if (_rigRetryCandidate != null && !_rigRetryPromptShown)
        {
            TryShowRigRetryPrompt();
        }
        if (!_modelPreviewAutoRotate || _previewedCharacterRoot == null)
        {
            return;
        }
        // The yaw grows at 35 units per second whatever the frame rate. At 60 fps each frame adds
        // about 0.58. The preview is re-rendered every frame while auto-rotation is on.
        _modelPreviewYaw += Time.deltaTime * 35f;
        RenderGeneratedModelPreview(_previewedCharacterRoot, _modelPreviewFocusFace);
    }

    /// <summary>
    /// Detects the rising and falling edges of the face patch's expression-cache warming by
    /// comparing against _expressionCacheWarmingOverlayActive. A missing controller or face patch
    /// counts as not warming.
    /// </summary>
    private void UpdateExpressionCacheWarmingOverlay()
    {
        var facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        bool active = facePatch != null && facePatch.IsWarmingExpressionCaches;
        // With no change in state, only the progress text is refreshed while warming; nothing else
        // runs, so the paint buttons are updated only on transitions.
        if (active == _expressionCacheWarmingOverlayActive)
        {
            if (active)
            {
                UpdateExpressionPreparationOverlay(facePatch);
            }
            return;
        }

        _expressionCacheWarmingOverlayActive = active;
        if (active)
        {
            // Resetting the shown total to -1 makes the next overlay update treat the count as
            // new, so the first frame of warming always redraws.
            _expressionPreparationDisplayedTotal = -1;
            UpdateExpressionPreparationOverlay(facePatch);
        }
        else
        {
            // When warming ends, the overlay is handed back by priority: a running rig retry keeps
            // its own message; with no setup job and no pending success popup the overlay is
            // hidden; otherwise the setup job overlay state is rebuilt.
            if (_rigRetryInProgress)
            {
                ShowGenerationOverlay(RM_Loc.T(RigRetryOverlayText));
            }
            else if (_setupJobOverlayKind == SetupJobOverlayKind.None && !_pendingCharacterReadySuccessPopup)
            {
                HideGenerationOverlay();
            }
            else
            {
                UpdateSetupJobOverlayState();
            }
            // Started only on the falling edge, so it fires once per warming cycle and is not
            // awaited.
            TryApplyDefaultNaturalCloseAsync().Forget();
        }

        RefreshModelTexturePaintOverlayButtons(false);
    }

    private void OnDestroy()
    {
        if (generationController != null)
        {
            generationController.CharacterReady -= HandleCharacterReady;
            generationController.RunningChanged -= HandleGenerationRunningChanged;
            generationController.ProgressChanged -= HandleGenerationProgressChanged;
            generationController.StatusChanged -= HandleGenerationStatusChanged;
        }
        if (streamingVerticalOffsetSlider != null)
        {
            streamingVerticalOffsetSlider.onValueChanged.RemoveListener(HandleStreamingVerticalOffsetChanged);
        }
        if (streamingHorizontalOffsetSlider != null)
        {
            streamingHorizontalOffsetSlider.onValueChanged.RemoveListener(HandleStreamingHorizontalOffsetChanged);
        }
        if (streamingScaleSlider != null)
        {
            streamingScaleSlider.onValueChanged.RemoveListener(HandleStreamingScaleChanged);
        }
        if (streamingYawSlider != null)
        {
            streamingYawSlider.onValueChanged.RemoveListener(HandleStreamingYawChanged);
        }
        UnbindPoseAdjustmentSection();
        RM_PointWallet.BalanceUpdated -= HandlePointBalanceUpdated;
        if (streamingVideoDurationDropdown != null)
        {
            streamingVideoDurationDropdown.onValueChanged.RemoveListener(HandleVideoDurationChanged);
        }
        UnbindStreamingVideoDeleteConfirm();
        // The setup job overlay is ended only if one is active, which avoids tearing down an
        // overlay that was never started.
        if (_setupJobOverlayKind != SetupJobOverlayKind.None)
        {
            EndSetupJobOverlay();
        }
        // Passing null detaches the face-patch observer that ObserveCurrentFacePatch attached in
        // Awake.
        ObserveFacePatch(null);
        if (_chromaCheckerTexture != null)
        {
            // The checker texture held by this field is destroyed explicitly, and the field is set
            // to null so a second cleanup does not touch a destroyed object.
            UnityEngine.Object.Destroy(_chromaCheckerTexture);
            _chromaCheckerTexture = null;
        }
        // 音声追加フェーズの常設 Panel は本スクリプトの子孫ではないため、コントローラ破棄前に不要化する
        CleanupVoicePhaseUi();
        ReleaseSelectedInputPreviewTexture();
        ReleaseInputViewTextures();
        RM_Locale.Changed -= RefreshInputViewLocale;
        RM_Locale.Changed -= RefreshModelTexturePaintLocale;
        RM_Locale.Changed -= RefreshVoicePhaseLocale;
        ReleaseModelPreviewTarget();
        ReleaseCachedThumbnailTextures();
    }

    /// <summary>
    /// ShowGenerationPhase runs synchronously first. The four async calls are fire-and-forget and
    /// not awaited, so they can finish in any order and may update the UI after the first phase is
    /// already on screen.
    /// </summary>
    public void Initialize()
    {
        InitializeStreamingVideoDurationOptions();
        ShowGenerationPhase();
        SetExpressionDefaults();
        TryLoadPendingCreatedCharacterAsync().Forget();
        RefreshSetupJobsFromBackendAsync().Forget();
        FetchVoiceGenerationOptionsAsync().Forget();
        RefreshPointWalletCacheAsync().Forget();
        InitializePointShopUi();
    }

    /// <summary>
    /// SetPhaseRoots takes one flag per root. In these methods Generation sets the first flag,
    /// Expression the second, Streaming the third, VideoGeneration the fourth and Other the fifth;
    /// none of them sets the sixth.
    /// </summary>
    public void ShowGenerationPhase()
    {
        SetPhaseRoots(true, false, false, false, false, false);
        CurrentPhase = "Generation";
        // The _active* fields must be repointed before the SetStatus and SetProgressPercent calls
        // below, because those helpers write to whichever widgets these fields hold.
        _activeStatusText = statusText;
        _activeStatusPillText = statusPillText;
        _activeProgressPercentText = progressPercentText;
        _activeInputStateText = inputStateText;
        _activePreviewStateText = previewStateText;
        SetPhaseChrome(RM_Loc.T("3D生成"), RM_Loc.T("現在: 1 / 6"), RM_Loc.T("3D生成フェーズを表示しています。"));
        SetStepActive(1);
        SetStatus(RM_Loc.T("画像を生成または選択してから、3D生成を開始します。"), RM_Loc.T("生成待ち"));
        // The restore must run before the checkpoint check because it may adopt the saved image.
        // That adoption is what makes hasSelectedInput true on a fresh start.
        bool restoredGeneratedInput = TryRestoreGeneratedCharacterInput();
        bool hasSelectedInput = generationController != null && generationController.HasSelectedInputCheckpoint();
        string selectedInputPath = hasSelectedInput ? generationController.GetSelectedInputImagePath() : string.Empty;
        // The progress reads 8% once an input image is selected and 0% otherwise, the same 8 that
        // GenerateInputImageAsync sets after adopting an image.
        SetProgressPercent(hasSelectedInput ? 8 : 0);
        // The file name is shown only when the selected path is not blank; a selected checkpoint
        // with an empty path still shows the "not selected" label.
        SetInputState(hasSelectedInput && !string.IsNullOrWhiteSpace(selectedInputPath) ? Path.GetFileName(selectedInputPath) : RM_Loc.T("未選択"));
        if (hasSelectedInput)
        {
            ShowSelectedInputPreview(selectedInputPath);
            // The "restored" message replaces the default status only when the restore call
            // reported success and an input is selected.
            if (restoredGeneratedInput)
            {
                SetStatus(RM_Loc.T("前回キャラ特徴から生成した入力画像を復元しました。「3D生成を開始」ボタンで続きから再開できます。"), RM_Loc.T("画像復元"));
            }
        }
        else
        {
            ClearSelectedInputPreview();
        }
        if (HasCharacterReady && _previewedCharacterRoot != null)
        {
            ShowGeneratedModelPreview(_previewedCharacterRoot);
            SetPreviewState(RM_Loc.T("左ドラッグ: 回転 ／ 右・中ドラッグ: 移動 ／ ホイール: 拡大縮小"));
        }
        else
        {
            SetPreviewState(RM_Loc.T("生成モデルはここに表示します。"));
        }
        EnsureGeneratedInputHistoryRow();
        EnsureSavedModelHistoryRow();
        RebuildGeneratedInputHistoryRow();
        RebuildSavedModelHistoryRow();
        // The cloud refresh of saved models is requested only once per controller; later visits to
        // this phase reuse the rows rebuilt from local data.
        if (!_savedModelCloudRefreshRequested)
        {
            _savedModelCloudRefreshRequested = true;
            RefreshSavedModelHistoryFromCloudAsync().Forget();
        }
        RefreshGenerationButtons();
        UpdatePointCostLabelsAndGating();
    }

    /// <summary>起動時に保存された「生成の入力画像」（キャラ特徴から生成した画像パス + 特徴テキスト）を復元する</summary>
    private bool TryRestoreGeneratedCharacterInput()
    {
        if (generationController == null || generationController.IsRunning || HasCharacterReady)
        {
            return false;
        }
        var saved = RM_MeshySave.GetGeneratedCharacterInput();
        if (saved == null)
        {
            return false;
        }
        EnsureCharacterFeaturePromptInput();
        // The saved feature text is copied only into an empty prompt field, so text the user has
        // typed is kept. SetTextWithoutNotify avoids firing change listeners.
        if (characterFeaturePromptInput != null
            && string.IsNullOrWhiteSpace(characterFeaturePromptInput.text)
            && !string.IsNullOrWhiteSpace(saved.featurePrompt))
        {
            characterFeaturePromptInput.SetTextWithoutNotify(saved.featurePrompt);
        }
        // 複数入力ビューが構成済みなら、保存済み特徴画像パスで上書きしない
        bool hasExplicitMultiViewInput = generationController.HasSelectedInputCheckpoint()
            || generationController.GetSelectedInputViewPaths().Skip(1).Any(p => !string.IsNullOrWhiteSpace(p));
        if (hasExplicitMultiViewInput)
        {
            // With explicit input, nothing is adopted. The method reports success only when the
            // currently selected path matches the saved path exactly, using an ordinal comparison.
            return string.Equals(generationController.GetSelectedInputImagePath(), saved.imagePath, StringComparison.Ordinal);
        }
        // If adoption fails, _hasSelectedInputImage is left unchanged and the caller shows the
        // default status.
        if (!generationController.AdoptInputImage(saved.imagePath))
        {
            return false;
        }
        _hasSelectedInputImage = true;
        Debug.Log("[VTuberModelCreate] 保存済みの生成入力画像を復元しました: " + saved.imagePath);
        return true;
    }

    public void ShowExpressionPhase()
    {
        if (!CanOpenPostGenerationPhase(RM_Loc.T("表情生成")))
        {
            return;
        }
        SetPhaseRoots(false, true, false, false, false, false);
        CurrentPhase = "Expression";
        _activeStatusText = expressionStatusText;
        _activeStatusPillText = expressionStatusPillText;
        _activeProgressPercentText = expressionProgressPercentText;
        _activeInputStateText = expressionInputStateText;
        _activePreviewStateText = expressionPreviewStateText;
        SetPhaseChrome(RM_Loc.T("表情生成"), RM_Loc.T("現在: 2 / 6"), RM_Loc.T("表情テンプレート選択と生成を操作します。"));
        SetStepActive(2);
        SetStatus(RM_Loc.T("テンプレートまたは自由記述から表情差分を作成します。"), RM_Loc.T("表情待ち"));
        SetProgressPercent(25);
        SetInputState(RM_Loc.T("テンプレート未選択"));
        // The preview hint depends only on HasCharacterReady, while the guard above also lets a
        // resolved saved character through, so a saved character can open this phase with the
        // "generate first" hint.
        SetPreviewState(HasCharacterReady ? RM_Loc.T("左ドラッグ: 回転 ／ 右・中ドラッグ: 移動 ／ ホイール: 拡大縮小") : RM_Loc.T("先に3Dモデルを生成または再開してください。"));
        SetSelectedTemplate(string.IsNullOrWhiteSpace(_selectedExpressionTemplateLabel) ? RM_Loc.T("未選択") : RM_Loc.T(_selectedExpressionTemplateLabel));
        RefreshExpressionListState();
        ShowExpressionModelPreview(_previewedCharacterRoot, true, true);
        UpdatePointCostLabelsAndGating();
    }

    public void ShowStreamingPhase()
    {
        if (!CanOpenPostGenerationPhase(RM_Loc.T("配信設定")))
        {
            return;
        }
        SetPhaseRoots(false, false, true, false, false, false);
        CurrentPhase = "Streaming";
        _activeStatusText = streamingStatusText;
        _activeStatusPillText = streamingStatusPillText;
        _activeProgressPercentText = streamingProgressPercentText;
        _activeInputStateText = streamingInputStateText;
        _activePreviewStateText = streamingPreviewStateText;
        SetPhaseChrome(RM_Loc.T("配信設定"), RM_Loc.T("現在: 4 / 6"), RM_Loc.T("アバターの位置とポーズを操作します。"));
        SetStepActive(4);
        // The character is resolved again on every visit, so a model loaded or saved since the
        // last visit is picked up.
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        SetStatus(StreamingPreviewReady ? RM_Loc.T("読み込み済みの配信プレビューを表示します。") : RM_Loc.T("配信プレビューを準備しています。"), RM_Loc.T("配信設定"));
        // Progress is 88% when the streaming preview is already loaded and 65% while it is still
        // being prepared. Other uses 92/70 and VideoGeneration uses 90/70 for the same two cases.
        SetProgressPercent(StreamingPreviewReady ? 88 : 65);
        SetInputState(_currentCreatedCharacter != null ? BuildCreatedCharacterTitle(_currentCreatedCharacter) : RM_Loc.T("モデル未読込"));
        SetPreviewState(RM_Loc.T("配信専用シーンを追加ロードし、実際の配信画面をプレビューします。背景はグリーンバックが既定です。"));
        EnsureStreamingPreviewLoadedForVisiblePhase();
        UpdatePointCostLabelsAndGating();
    }

    public void ShowOtherPhase()
    {
        if (!CanOpenPostGenerationPhase(RM_Loc.T("その他")))
        {
            return;
        }
        SetPhaseRoots(false, false, false, false, true, false);
        CurrentPhase = "Other";
        _activeStatusText = otherPhaseStatusText;
        _activeStatusPillText = otherPhaseStatusPillText;
        _activeProgressPercentText = otherPhaseProgressPercentText;
        _activeInputStateText = otherPhaseInputStateText;
        _activePreviewStateText = otherPhasePreviewStateText;
        SetPhaseChrome(RM_Loc.T("その他"), RM_Loc.T("現在: 6 / 6"), RM_Loc.T("背景などの任意設定を操作します。"));
        SetStepActive(6);
        // Other shares the streaming preview. It makes sure the background section exists and
        // refreshes the streaming settings UI, which Streaming itself does not do here.
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        SetStatus(RM_Loc.T("背景を変えたいときだけ操作してください。既定はグリーンバックです。"), RM_Loc.T("その他"));
        SetProgressPercent(StreamingPreviewReady ? 92 : 70);
        SetInputState(_currentCreatedCharacter != null ? BuildCreatedCharacterTitle(_currentCreatedCharacter) : RM_Loc.T("モデル未読込"));
        SetPreviewState(RM_Loc.T("選んだ背景がそのまま配信画面になります。"));
        EnsureBackgroundGenerationSection();
        EnsureStreamingPreviewLoadedForVisiblePhase();
        RefreshStreamingSettingsUi();
        UpdatePointCostLabelsAndGating();
    }

    public void ShowVideoGenerationPhase()
    {
        if (!CanOpenPostGenerationPhase(RM_Loc.T("動画生成")))
        {
            return;
        }
        SetPhaseRoots(false, false, false, true, false, false);
        CurrentPhase = "VideoGeneration";
        _activeStatusText = videoGenerationPhaseStatusText;
        _activeStatusPillText = videoGenerationPhaseStatusPillText;
        _activeProgressPercentText = videoGenerationPhaseProgressPercentText;
        _activeInputStateText = videoGenerationPhaseInputStateText;
        _activePreviewStateText = videoGenerationPhasePreviewStateText;
        SetPhaseChrome(RM_Loc.T("動画生成"), RM_Loc.T("現在: 5 / 6"), RM_Loc.T("動画生成リクエストを保存します。"));
        SetStepActive(5);
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        SetStatus(RM_Loc.T("動画生成リクエストを入力できます。"), RM_Loc.T("動画生成"));
        SetProgressPercent(StreamingPreviewReady ? 90 : 70);
        SetInputState(_currentCreatedCharacter != null ? BuildCreatedCharacterTitle(_currentCreatedCharacter) : RM_Loc.T("モデル未読込"));
        SetPreviewState(RM_Loc.T("配信設定と同じ PreviewFrame を表示します。"));
        // Video UI repair runs on every visit as well as in Awake, before the shared preview is
        // loaded.
        RepairVideoGenerationUi();
        EnsureStreamingPreviewLoadedForVisiblePhase();
        UpdatePointCostLabelsAndGating();
    }

    /// <summary>
    /// Passes when a generated character is ready or a saved character can be resolved for the
    /// preview. Otherwise it writes the refusal into the current phase's widgets and leaves the
    /// visible root as it was.
    /// </summary>
    private bool CanOpenPostGenerationPhase(string phaseLabel)
    {
        if (HasCharacterReady || ResolveStreamingPreviewCharacter() != null)
        {
            return true;
        }
        SetStatus(RM_Loc.T("3D生成が完了するまで「{0}」には進めません。", phaseLabel), RM_Loc.T("3D未完了"));
        SetPreviewState(RM_Loc.T("先に3D生成フェーズでモデル生成を完了してください。"));
        RefreshGenerationButtons();
        return false;
    }

    public void GoHome()
    {
        TryLoadScene(homeSceneName);
    }

    public void SaveAndClose()
    {
        SaveAndCloseAsync().Forget();
    }

    private async UniTaskVoid SaveAndCloseAsync()
    {
        // Resolving the character first means a saved character that is only shown in the preview
        // also gets saved.
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        if (_currentCreatedCharacter == null)
        {
            SetStatus(RM_Loc.T("保存するキャラがまだないため、そのままホームへ戻ります。"), RM_Loc.T("保存なし"));
            TryLoadScene(homeSceneName);
            return;
        }
        // The local record is written before any cloud call, so a cloud failure still leaves a
        // local save behind.
        RM_MeshySave.UpsertCreatedCharacter(_currentCreatedCharacter);
        var apiConfig = generationController != null ? generationController.BuildCloudApiConfig() : null;
        // If the app API cannot be used, the cloud step is skipped without a message and only the
        // local save counts.
        if (RM_CloudAituberCharacterService.CanUseAppApi(apiConfig))
        {
            try
            {
                SetStatus(RM_Loc.T("キャラクター情報をクラウドへ保存しています。"), RM_Loc.T("保存中"));
                // The cloud save is tied to this object's lifetime. After it returns, the
                // character is upserted locally again so the local record matches the object as it
                // stands after the call.
                await RM_CloudAituberCharacterService.SaveCreatedCharacterAsync(apiConfig, _currentCreatedCharacter, this.GetCancellationTokenOnDestroy());
                RM_MeshySave.UpsertCreatedCharacter(_currentCreatedCharacter);
            }
            catch (OperationCanceledException)
            {
                // Cancellation means the controller is being destroyed, so no status is set and no
                // scene is loaded.
                return;
            }
            catch (Exception ex)
            {
                // Any other cloud error is only logged. The flow goes on to the "saved" status and
                // the home scene.
                Debug.LogWarning("[VTuberModelCreate] クラウド保存に失敗しました。ローカル保存だけ完了扱いにします: " + ex.Message);
            }
        }
        SetStatus(RM_Loc.T("キャラクター情報を保存しました。"), RM_Loc.T("保存完了"));
        TryLoadScene(homeSceneName);
    }

    public void GenerateInputImage()
    {
        // Signing in is required before any generation request; if the gate refuses, nothing else
        // runs.
        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("入力画像の生成")))
        {
            return;
        }
        GenerateInputImageAsync().Forget();
    }

    private async UniTaskVoid GenerateInputImageAsync()
    {
        if (generationController == null)
        {
            SetStatus(RM_Loc.T("3D生成コントローラが未割当です。"), RM_Loc.T("接続不可"));
            return;
        }
        if (generationController.IsRunning)
        {
            SetStatus(RM_Loc.T("3D生成の実行中は入力画像を生成できません。"), RM_Loc.T("生成中"));
            return;
        }
        EnsureCharacterFeaturePromptInput();
        // The feature text is trimmed, and a null text stays null; both null and whitespace-only
        // text lead to the prompt focus branch below.
        string featureText = characterFeaturePromptInput != null ? characterFeaturePromptInput.text?.Trim() : string.Empty;
        if (string.IsNullOrWhiteSpace(featureText))
        {
            SetStatus(RM_Loc.T("手持ちの画像が無い場合は、キャラの特徴を自由入力してから「特徴から画像生成」を押してください。"), RM_Loc.T("特徴未入力"));
            SetInputState(RM_Loc.T("キャラ特徴が未入力"));
            FocusCharacterFeaturePromptInput();
            return;
        }
        // The backend check comes before any UI enters the running state, so a missing connection
        // leaves the buttons untouched and shows a popup instead.
        var apiConfig = BuildSetupJobApiConfig();
        if (!RM_CloudAituberSetupJobService.CanUseSetupJobApi(apiConfig))
        {
            SetStatus(RM_Loc.T("Backend へ接続できないため入力画像を生成できません。"), RM_Loc.T("接続なし"));
            SetInputState(RM_Loc.T("接続なし"));
            Co_ModularPopupPresenter.ShowGlobal(RM_Loc.T("入力画像を生成できません"), RM_Loc.T("Backend との接続を確認してから、もう一度お試しください。"));
            return;
        }
        CancellationToken cancellationToken = this.GetCancellationTokenOnDestroy();
        SetStatus(RM_Loc.T("キャラ特徴から入力画像を生成しています。"), RM_Loc.T("画像生成中"));
        SetInputState(RM_Loc.T("入力画像を生成中"));
        // Running buttons, popup operation and overlay are entered together. Every exit below has
        // to undo them, which the cancel branch and the path after the try block do.
        SetGenerationButtonsRunning(true);
        BeginPopupOperation(RM_Loc.T("入力画像生成"));
        ShowGenerationOverlay(RM_Loc.T("キャラ特徴から入力画像を生成しています。"));
        string generatedPath = string.Empty;
        string errorMessage = string.Empty;
        try
        {
            generatedPath = await RunGeneratedInputImageRequestAsync(apiConfig, featureText, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            HideGenerationOverlay();
            ClearPopupOperation();
            RefreshGenerationButtons();
            return;
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
            Debug.LogException(ex);
        }
        HideGenerationOverlay();
        ClearPopupOperation();
        if (string.IsNullOrWhiteSpace(generatedPath))
        {
            // The detail prefers the caught exception's message and otherwise uses the error that
            // the request method recorded. When neither is set, for example when polling stopped
            // on cancellation, nothing is logged.
            string detail = string.IsNullOrWhiteSpace(errorMessage) ? _lastGeneratedInputImageError : errorMessage;
            if (!string.IsNullOrWhiteSpace(detail))
            {
                Debug.LogWarning("[VTuberModelCreate] 入力画像生成の失敗詳細: " + detail);
            }
            SetStatus(RM_Loc.T("入力画像の生成に失敗しました。時間をおいて再試行してください。"), RM_Loc.T("生成失敗"));
            SetInputState(RM_Loc.T("生成失敗"));
            RefreshGenerationButtons();
            return;
        }
        // If the controller refuses the image, the downloaded file is not saved as input and is
        // not added to history.
        if (!generationController.AdoptInputImage(generatedPath))
        {
            SetStatus(RM_Loc.T("生成した画像を入力画像として採用できませんでした。"), RM_Loc.T("生成失敗"));
            SetInputState(RM_Loc.T("採用失敗"));
            RefreshGenerationButtons();
            return;
        }
        // Saving the input makes TryRestoreGeneratedCharacterInput restore this image next time.
        // The history entry records the job id taken from the finished request.
        RM_MeshySave.SaveGeneratedCharacterInput(generatedPath, featureText);
        RM_MeshySave.AddGeneratedCharacterInputHistory(generatedPath, featureText, _lastGeneratedInputImageJobId);
        RebuildGeneratedInputHistoryRow();
        _hasSelectedInputImage = true;
        // A new input image invalidates any previously generated character.
        _hasGeneratedCharacter = false;
        SetProgressPercent(8);
        SetInputState(Path.GetFileName(generatedPath));
        if (ShowSelectedInputPreview(generatedPath))
        {
            SetStatus(RM_Loc.T("キャラ特徴から入力画像を生成しました。保存済みなので「3D生成を開始」ボタンで開始できます。"), RM_Loc.T("画像生成完了"));
        }
        else
        {
            SetStatus(RM_Loc.T("画像は生成しましたが、プレビュー画像の読み込みに失敗しました。"), RM_Loc.T("プレビュー不可"));
        }
        // The precheck result is not checked here. A rejection updates the UI through
        // ApplySourceImageRejection, and the preview hint and button refresh below still run
        // afterwards.
        await PrecheckSelectedInputImageAsync("入力画像生成");
        SetPreviewState(RM_Loc.T("3D生成開始後、読み込まれたモデルをここに表示します。"));
        RefreshGenerationButtons();
    }

    /// <summary>
    /// 自由入力のキャラ特徴から Backend で入力画像を生成し、ローカルへ保存する。
    /// 3D化・画像変換は行わない。
    /// </summary>
    private async UniTask<string> RunGeneratedInputImageRequestAsync(RM_CloudStreamingApiConfig apiConfig, string featureText, CancellationToken ct)
    {
        // The error and job id are cleared first, so the caller never reads values left over from
        // an earlier request.
        _lastGeneratedInputImageError = string.Empty;
        _lastGeneratedInputImageJobId = string.Empty;
        // The feature text is normalised before it is sent, so extra whitespace does not reach the
        // backend.
        var job = await RM_CloudAituberSetupJobService.CreateCharacterInputImageJobAsync(apiConfig, ResolveCurrentAituberId(), NormalizeCharacterFeatureText(featureText), ct);
        if (job == null || string.IsNullOrWhiteSpace(job.jobId))
        {
            _lastGeneratedInputImageError = RM_Loc.T("ジョブの作成に失敗しました。");
            return string.Empty;
        }
        _lastGeneratedInputImageJobId = job.jobId;
        // The deadline is checked before each wait. A run can therefore last up to the timeout
        // plus one poll interval plus the time of the last request.
        DateTime deadline = DateTime.UtcNow + GeneratedInputImageTimeout;
        var latest = job;
        // Status strings are compared case-insensitively. The loop stops on success, on Failed or
        // Canceled, at the deadline, or when the delay helper returns false.
        while (!string.Equals(latest.status, "Succeeded", StringComparison.OrdinalIgnoreCase))
        {
            if (string.Equals(latest.status, "Failed", StringComparison.OrdinalIgnoreCase)
                || string.Equals(latest.status, "Canceled", StringComparison.OrdinalIgnoreCase))
            {
                _lastGeneratedInputImageError = RM_Loc.T("ジョブが {0} で終了しました: {1}", latest.status, latest.message);
                return string.Empty;
            }
            if (DateTime.UtcNow > deadline)
            {
                _lastGeneratedInputImageError = RM_Loc.T("生成がタイムアウトしました。");
                return string.Empty;
            }
            if (!await UniTaskCancelHelpers.DelayOrCanceled(GeneratedInputImagePollInterval, ct))
            {
                // This exit sets no error text, so the caller reports a plain failure with nothing
                // in the log.
                return string.Empty;
            }
            var polled = await RM_CloudAituberSetupJobService.GetSetupJobAsync(apiConfig, job.jobId, ct);
            // A null poll result keeps the previous snapshot and its status, so the loop keeps
            // polling until the deadline instead of failing at once.
            latest = polled ?? latest;
            ShowGenerationOverlay(RM_CloudAituberSetupJobService.FormatProgressLabel(latest));
        }
        // A successful job without a result image URL is treated as a failure and recorded as
        // such.
        if (latest.resultImage == null || string.IsNullOrWhiteSpace(latest.resultImage.url))
        {
            _lastGeneratedInputImageError = RM_Loc.T("ジョブは成功しましたが画像URLがありません。");
            return string.Empty;
        }
        string outputDir = RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", GeneratedInputImageSubDirectory));
        // The file name is "character_input_" followed by the UTC time down to the second; the
        // extension is left to the download helper.
        string baseName = "character_input_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        string localPath = await RM_RuntimeImageIO.DownloadImageFileAsync(latest.resultImage.url, outputDir, baseName, ct);
        if (string.IsNullOrWhiteSpace(localPath))
        {
            _lastGeneratedInputImageError = RM_Loc.T("生成画像のダウンロードに失敗しました。");
            return string.Empty;
        }
        return localPath;
    }

    /// <summary>
    /// Trims the text and collapses every run of whitespace, including newlines, into one space.
    /// For example, "  red  hair\n blue eyes " becomes "red hair blue eyes". Null or blank input
    /// returns an empty string.
    /// </summary>
    private static string NormalizeCharacterFeatureText(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }
        return Regex.Replace(value.Trim(), @"\s+", " ");
    }

    private void FocusCharacterFeaturePromptInput()
    {
        if (characterFeaturePromptInput == null)
        {
            return;
        }
        // Select and then ActivateInputField puts the caret into the field, so the user can type
        // the missing features right away.
        characterFeaturePromptInput.Select();
        characterFeaturePromptInput.ActivateInputField();
    }

    public void SelectInputImage()
    {
        // View 0 is the main input image; the other views are handled by the same method with
        // higher indexes.
        SelectInputViewAsync(0).Forget();
    }

    /// <summary>入力画像の採用直後に入力適性チェックを実行する。NG なら理由を表示する</summary>
    private async UniTask<bool> PrecheckSelectedInputImageAsync(string operationName)
    {
        if (generationController == null || !generationController.HasSelectedInputCheckpoint())
        {
            return true;
        }
        ShowSourceImageCheckOverlay();
        RM_SourceImageRejectedException rejection;
        try
        {
            rejection = await generationController.PrecheckSelectedInputImageAsync(this.GetCancellationTokenOnDestroy());
        }
        finally
        {
            // 呼出し元が続けて生成オーバーレイを出すため、入力画像チェック表示は常に戻す
            if (_setupJobOverlayKind == SetupJobOverlayKind.None)
            {
                HideGenerationOverlay();
            }
        }
        if (rejection == null)
        {
            return true;
        }
        ApplySourceImageRejection(rejection, operationName);
        return false;
    }

    /// <summary>
    /// The popup is always shown. What happens to the input depends on whether the rejected image
    /// is already published.
    /// </summary>
    private void ApplySourceImageRejection(RM_SourceImageRejectedException rejection, string operationName)
    {
        RM_SourceImageRejectedException.ShowPopup(rejection, operationName);
        if (!rejection.IsAlreadyPublished)
        {
            // 入力画像は保持し、ボタン状態だけ戻す
            RefreshGenerationButtons();
            return;
        }
        // For a published image, the saved input is forgotten, the flags are cleared, the preview
        // is cleared and progress returns to 0, so TryRestoreGeneratedCharacterInput will not
        // bring the image back.
        RM_MeshySave.ClearGeneratedCharacterInput();
        _hasSelectedInputImage = false;
        _hasGeneratedCharacter = false;
        SetInputState(RM_Loc.T("未選択"));
        ClearSelectedInputPreview();
        SetProgressPercent(0);
        RefreshGenerationButtons();
    }

    public void StartGeneration()
    {
        // A call with no controller or while a generation is running is ignored without any
        // status.
        if (generationController == null || generationController.IsRunning)
        {
            return;
        }
        // 中断した生成のチェックポイントがあるなら、
        // モデル選択をやり直させず同じ生成を再開する
        if (generationController.HasCloudGenerationCheckpoint())
        {
            ResumeGeneration();
            return;
        }
        // Without a checkpoint, a fresh generation starts with the mode selection step.
        SelectGenerationModeAsync().Forget();
    }
}
