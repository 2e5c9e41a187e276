/*
 * Rebuilds the natural expression after a texture edit, manages a four-slot input image grid
 * (front plus three optional side views) built at runtime inside the drop zone, and inserts a
 * voice setup step and phase into the step rail. The grid's select and clear buttons go through
 * SelectInputViewAsync or ClearInputView, which hand a path to
 * generationController.AdoptInputView. ApplyInputViewSelectionState and RefreshInputViewGrid then
 * re-read the controller's paths and reload a tile's texture only when its path changed. The
 * _inputViewPaths and _inputViewTextures arrays cache per-slot state, _selectingInputView blocks
 * overlapping selections, and ReleaseInputViewTextures destroys the cached textures.
 */
using System;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Captures a new neutral face from the current face patch, then fully rebuilds the natural
    /// expression family; generation buttons stay locked until the finally block, cancellation is
    /// swallowed silently, and any other failure is logged and shown in the status line.
    /// </summary>
    private async UniTaskVoid RebuildNaturalExpressionAfterTextureEditAsync()
    {
        var ct = this.GetCancellationTokenOnDestroy();
        var facePatch = generationController != null ? generationController.CurrentFacePatch : null;
        // Returning here, before the buttons are locked, means a missing face patch changes no UI
        // state at all.
        if (facePatch == null) return;

        SetGenerationButtonsRunning(true);
        ShowGenerationOverlay(RM_Loc.T("標準表情を新しい顔に合わせて作り直しています。"));
        try
        {
            await facePatch.CaptureNeutralAndApplyAsync(ct, true, true);
            // Clearing the selected key before the list and preview refresh leaves no generated
            // expression selected once the neutral face has been recaptured.
            _selectedGeneratedExpressionKey = string.Empty;
            RefreshExpressionListState();
            RefreshCurrentPhaseModelPreview();

            var naturalKey = facePatch.DefaultLipSyncExpressionKey;
            // An empty or whitespace default lip-sync key leaves ok false, so closing the default
            // natural expression is only allowed after a regeneration that actually reported
            // success.
            var ok = false;
            if (!string.IsNullOrWhiteSpace(naturalKey))
                ok = await TryRegenerateExpressionFamilyAsync(naturalKey, RM_Loc.T("Natural"), forceFullRebuild: true);
            if (ok) AllowDefaultNaturalCloseForScope(ResolveCurrentAituberId(), facePatch);
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            Debug.LogWarning("[VTuberModelCreate] 加筆後の標準表情再生成に失敗しました: " + ex.Message);
            SetStatus(RM_Loc.T("標準表情の作り直しに失敗しました: {0}", ex.Message), RM_Loc.T("再生成失敗"));
        }
        finally
        {
            // セットアップジョブのオーバーレイ表示中は閉じない
            if (_setupJobOverlayKind == SetupJobOverlayKind.None) HideGenerationOverlay();
            SetGenerationButtonsRunning(false);
            RefreshGenerationButtons();
        }
    }

    /// <summary>
    /// Polls once per Update while the face patch reports cache warming, refreshing the warming
    /// overlay each pass; the loop ends when the patch disappears, warming finishes, or 600 seconds
    /// of real time pass.
    /// </summary>
    private async UniTask WaitForFacePatchWarmingToFinishAsync(CancellationToken ct)
    {
        // Yielding one frame first ensures at least one frame elapses before the warming flag is
        // read.
        await UniTask.NextFrame(ct);
        // realtimeSinceStartup ignores Time.timeScale, so the 600-second cap still holds while
        // game time is paused or scaled.
        var safetyDeadline = Time.realtimeSinceStartup + 600f;
        while (Time.realtimeSinceStartup < safetyDeadline)
        {
            var facePatch = generationController != null ? generationController.CurrentFacePatch : null;
            if (facePatch == null || !facePatch.IsWarmingExpressionCaches) break;
            UpdateExpressionCacheWarmingOverlay();
            await UniTask.Yield(PlayerLoopTiming.Update, ct);
        }
        // Reached only on normal exit; a cancellation thrown by the awaits propagates past this
        // line and leaves the flag as it was.
        _expressionCacheWarmingOverlayActive = false;
    }

    /// <summary>
    /// Index 0 is the front view, 1 is left and 2 is back; every other index, including 3, falls
    /// through to the right view.
    /// </summary>
    private static string InputViewTitle(int index)
    {
        switch (index)
        {
            case 0: return RM_Loc.T("正面（必須）");
            case 1: return RM_Loc.T("左（任意）");
            case 2: return RM_Loc.T("後ろ（任意）");
            default: return RM_Loc.T("右（任意）");
        }
    }

    /// <summary>
    /// Creates a child RectTransform with zero offsets so it fills exactly the anchor rectangle of
    /// the parent; SetParent with false keeps the local layout instead of world position.
    /// </summary>
    private static RectTransform InputViewBox(Transform parent, string name, Vector2 min, Vector2 max)
    {
        var go = new GameObject(name, typeof(RectTransform));
        var rect = go.GetComponent<RectTransform>();
        rect.SetParent(parent, false);
        rect.anchorMin = min;
        rect.anchorMax = max;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        return rect;
    }

    /// <summary>
    /// Borrows the font of inputStateText when it exists, otherwise the TMP default, and auto-sizes
    /// between 9 and the given size; raycastTarget is off so clicks pass through to the tile button
    /// underneath.
    /// </summary>
    private TMPro.TMP_Text InputViewLabel(Transform parent, string name, Vector2 min, Vector2 max, float size)
    {
        var text = InputViewBox(parent, name, min, max).gameObject.AddComponent<TMPro.TextMeshProUGUI>();
        text.font = inputStateText != null ? inputStateText.font : TMPro.TMP_Settings.defaultFontAsset;
        text.fontSize = size;
        text.enableAutoSizing = true;
        text.fontSizeMin = 9f;
        text.fontSizeMax = size;
        text.color = new Color32(0x25, 0x55, 0x4E, 0xFF);
        text.alignment = TMPro.TextAlignmentOptions.Center;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Builds the grid at most once; it returns early when the grid already exists or when the drop
    /// zone or controller is missing, so repeated calls are harmless.
    /// </summary>
    private void EnsureInputViewGrid()
    {
        if (_inputViewGrid != null)
            return;

        var card = FindGenerationPhaseTransform("InputImageCard");
        var dropZone = card != null ? FindDescendant(card, "ImageDropZone") : null;
        if (dropZone == null || generationController == null)
            return;

        var dropZoneLayout = dropZone.GetComponent<LayoutElement>();
        if (dropZoneLayout != null)
            dropZoneLayout.preferredHeight = InputImageDropZoneHeight;

        // The original drop zone children are hidden rather than destroyed, so the grid replaces
        // them visually.
        foreach (Transform child in dropZone)
            child.gameObject.SetActive(false);

        _inputViewGrid = InputViewBox(dropZone, "InputViewGrid", Vector2.zero, Vector2.one);
        for (var index = 0; index < 4; index++)
        {
            // The for-loop variable is a single shared variable, so the click lambdas capture this
            // per-iteration copy; capturing index directly would hand 4 to every tile.
            var view = index;
            var front = index == 0;
            // Worked layout: the front tile spans anchors (0,1/3)-(1,1), the top two thirds at
            // full width; tiles 1, 2 and 3 share the bottom third with x ranges 0-1/3, 1/3-2/3 and
            // 2/3-1, because row is really the horizontal start (index-1)/3.
            var row = front ? 0f : (index - 1) / 3f;
            var tile = InputViewBox(
                _inputViewGrid,
                "View" + index,
                new Vector2(row, front ? 1f / 3f : 0f),
                new Vector2(front ? 1f : (index / 3f), front ? 1f : 1f / 3f));
            tile.offsetMin = new Vector2(4f, 4f);
            tile.offsetMax = new Vector2(-4f, -4f);
            var tileBg = tile.gameObject.AddComponent<UnityEngine.UI.Image>();
            tileBg.color = new Color32(0xEA, 0xF5, 0xF1, 0xFF);
            var selectButton = tile.gameObject.AddComponent<UnityEngine.UI.Button>();
            selectButton.targetGraphic = tileBg;
            selectButton.onClick.AddListener(() => { SelectInputViewAsync(view).Forget(); });
            _inputViewSelectButtons[index] = selectButton;

            _inputViewTitles[index] = InputViewLabel(
                tile,
                "Title",
                new Vector2(0f, front ? 1f : 0f),
                new Vector2(1f, front ? 1f : 0f),
                front ? 16f : 14f);
            var titleRect = _inputViewTitles[index].rectTransform;
            // The front title sits in the top 28 pixels with a 30-pixel right inset that leaves
            // room for the clear button; side titles sit in the bottom 22 pixels.
            titleRect.offsetMin = new Vector2(6f, front ? -28f : 0f);
            titleRect.offsetMax = new Vector2(front ? -30f : -6f, front ? 0f : 22f);

            var preview = InputViewBox(tile, "Preview", Vector2.zero, Vector2.one);
            // Preview offsets mirror the title placement: the front preview stops 30 pixels below
            // the top, and side previews start 24 pixels above the bottom.
            preview.offsetMin = new Vector2(6f, front ? 6f : 24f);
            preview.offsetMax = new Vector2(-6f, front ? -30f : -6f);
            var rawImage = InputViewBox(preview, "Image", Vector2.zero, Vector2.one).gameObject.AddComponent<RawImage>();
            rawImage.raycastTarget = false;
            _inputViewImages[index] = rawImage;
            // FitInParent keeps the image proportions inside the preview box; the actual ratio is
            // set in RefreshInputViewGrid whenever a texture loads.
            rawImage.gameObject.AddComponent<AspectRatioFitter>().aspectMode =
                AspectRatioFitter.AspectMode.FitInParent;
            _inputViewHints[index] = InputViewLabel(preview, "Hint", Vector2.zero, Vector2.one, 13f);

            // Anchoring at the single point (1,1) with offsets -26 and -2 gives a 24-by-24 square
            // inset 2 pixels from the tile's top-right corner.
            var clear = InputViewBox(tile, "Clear", Vector2.one, Vector2.one);
            clear.offsetMin = new Vector2(-26f, -26f);
            clear.offsetMax = new Vector2(-2f, -2f);
            var clearBg = clear.gameObject.AddComponent<Image>();
            clearBg.color = new Color32(0xD5, 0xE8, 0xE1, 0xFF);
            var clearButton = clear.gameObject.AddComponent<Button>();
            clearButton.targetGraphic = clearBg;
            var clearLabel = InputViewLabel(clear, "Label", Vector2.zero, Vector2.one, VideoUsageTextLabelHeight);
            clearLabel.text = "×";
            clearButton.onClick.AddListener(() => { ClearInputView(view); });
            _inputViewClearButtons[index] = clearButton;
        }

        RefreshInputViewGrid();
    }

    /// <summary>
    /// Syncs each of the four tiles with the controller's selected paths; blocked, an active
    /// selection, or a running generation makes every button non-interactable.
    /// </summary>
    private void RefreshInputViewGrid(bool blocked = false)
    {
        if (_inputViewGrid == null || generationController == null)
            return;

        var paths = generationController.GetSelectedInputViewPaths();
        var interactable = !blocked && !_selectingInputView && !generationController.IsRunning;
        for (var index = 0; index < 4; index++)
        {
            // A null path is treated as empty, so switching between null and an empty string never
            // triggers a reload.
            var path = paths[index] ?? string.Empty;
            if (!string.Equals(_inputViewPaths[index], path, StringComparison.Ordinal))
            {
                // The old texture is destroyed before it is replaced, so each slot owns at most
                // one loaded texture at a time.
                if (_inputViewTextures[index] != null)
                    Destroy(_inputViewTextures[index]);
                _inputViewPaths[index] = path;
                _inputViewTextures[index] = string.IsNullOrEmpty(path)
                    ? null
                    : RM_RuntimeImageIO.LoadTextureFromFile(path);
                _inputViewImages[index].texture = _inputViewTextures[index];
                // Worked example: a 2048 x 1024 image gives an aspect ratio of 2.0; the float cast
                // keeps the division from truncating to an integer.
                if (_inputViewTextures[index] != null)
                    _inputViewImages[index].GetComponent<AspectRatioFitter>().aspectRatio =
                        _inputViewTextures[index].width / (float)_inputViewTextures[index].height;
            }

            _inputViewImages[index].enabled = _inputViewTextures[index] != null;
            _inputViewTitles[index].text = InputViewTitle(index);
            // An empty hint shows when the texture loaded, a select-image prompt when no path
            // exists, and a not-found message when a path exists but loading returned null.
            _inputViewHints[index].text = _inputViewTextures[index] != null ? string.Empty
                : string.IsNullOrEmpty(path) ? RM_Loc.T("画像を選択") : RM_Loc.T("画像が見つかりません。選び直してください。");
            _inputViewSelectButtons[index].interactable = interactable;
            // The clear button depends on the path rather than the texture, so a slot whose file
            // failed to load can still be cleared.
            _inputViewClearButtons[index].gameObject.SetActive(!string.IsNullOrEmpty(path));
            _inputViewClearButtons[index].interactable = interactable && !string.IsNullOrEmpty(path);
        }

        var card = FindGenerationPhaseTransform("InputImageCard");
        var helper = card != null ? FindDescendant(card, "Helper")?.GetComponent<TMPro.TMP_Text>() : null;
        if (helper != null)
        {
            // The helper text and its sizing are reapplied on every refresh, which also picks up
            // the current language.
            helper.text = RM_Loc.T("推奨：長辺2048px前後のPNG（dpi不問・超過時は自動縮小）。左・後ろ・右は全身ver2のみ対応（キャラ自身の向き）。");
            helper.textWrappingMode = TMPro.TextWrappingModes.Normal;
            helper.overflowMode = TMPro.TextOverflowModes.Overflow;
            helper.enableAutoSizing = true;
            helper.fontSizeMin = 9.5f;
            helper.fontSizeMax = 13.5f;
            SetRuntimePreferredHeight(helper.transform, 36f);
        }

        if (selectImageButton != null)
            SetButtonText(selectImageButton, RM_Loc.T("正面画像を選択"));
    }

    /// <summary>
    /// Opens a file dialog for one view, checks that the file decodes, optionally runs the cloud
    /// source image check, then copies the file into persistent storage and hands the copy to the
    /// controller.
    /// </summary>
    private async UniTaskVoid SelectInputViewAsync(int view)
    {
        // The _selectingInputView flag stops a second dialog from opening while one selection is
        // still in flight.
        if (_selectingInputView || generationController == null || generationController.IsRunning)
            return;

        _selectingInputView = true;
        SetGenerationButtonsRunning(true);
        Texture2D candidate = null;
        try
        {
            var paths = await RM_RuntimeUiSupport.OpenFilePanelAsync(
                InputViewTitle(view),
                string.Empty,
                new[] { new SFB.ExtensionFilter("Images", "png", "jpg", "jpeg", "webp", "bmp") },
                false);
            // Cancelling the dialog returns here; the finally block still clears the selection
            // flag and refreshes the buttons.
            if (paths == null || paths.Length == 0) return;

            // This texture is loaded only to prove the file can be decoded, and it is destroyed in
            // the finally block.
            candidate = RM_RuntimeImageIO.LoadTextureFromFile(paths[0]);
            if (candidate == null)
                throw new InvalidOperationException(RM_Loc.T("画像を読み込めませんでした。"));

            var cloudConfig = generationController.BuildCloudApiConfig();
            // The pre-check runs only when a cloud config exists and the generation API can be
            // used; otherwise the image is accepted without it.
            if (cloudConfig != null && RM_CloudAituberGenerationService.CanUseGenerationApi(cloudConfig))
            {
                RM_SourceImageRejectedException rejection = null;
                ShowSourceImageCheckOverlay();
                try
                {
                    await RM_CloudAituberGenerationService.CheckSourceImageAsync(
                        cloudConfig, paths[0], this.GetCancellationTokenOnDestroy(), Co_GenerationOverlay.SetProgressGlobal);
                }
                catch (RM_SourceImageRejectedException reject) { rejection = reject; }
                catch (OperationCanceledException) { return; }
                catch (Exception)
                {
                    Debug.LogWarning("[InputViews] 入力画像の事前チェックに接続できませんでした。生成受付時に再検査します。");
                }
                finally { HideGenerationOverlay(); }
                if (rejection != null)
                {
                    RM_SourceImageRejectedException.ShowPopup(rejection, InputViewTitle(view));
                    return;
                }
            }

            // Checking here keeps a destroyed controller from copying files after the awaits
            // above.
            this.GetCancellationTokenOnDestroy().ThrowIfCancellationRequested();
            var root = Path.Combine(Application.persistentDataPath, "meshy", "source_inputs");
            Directory.CreateDirectory(root);
            // A new GUID file name with the original extension gives each selection its own copy,
            // independent of where the source file lives.
            var persisted = Path.Combine(root, Guid.NewGuid().ToString("N") + Path.GetExtension(paths[0]));
            File.Copy(paths[0], persisted);
            if (!generationController.AdoptInputView(view, persisted))
            {
                // If the controller refuses the view, the copied file is deleted so no orphan is
                // left behind.
                File.Delete(persisted);
                return;
            }

            // 正面が新しい入力基準 → 旧キャラ参照は捨てる
            if (view == 0)
                RM_MeshySave.ClearGeneratedCharacterInput();
            ApplyInputViewSelectionState();
        }
        catch (OperationCanceledException) { }
        catch (Exception)
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("画像選択"),
                RM_Loc.T("画像を読み込めませんでした。"),
                null);
        }
        finally
        {
            if (candidate != null) Destroy(candidate);
            _selectingInputView = false;
            // Unity's overloaded equality makes a destroyed component compare equal to null, so
            // the refresh is skipped when this object was destroyed during an await.
            if (this != null) RefreshGenerationButtons();
        }
    }

    /// <summary>
    /// Clearing is done by adopting an empty path; nothing changes if a selection is in progress or
    /// the controller refuses.
    /// </summary>
    private void ClearInputView(int view)
    {
        if (_selectingInputView || generationController == null ||
            !generationController.AdoptInputView(view, string.Empty))
            return;
        if (view == 0)
            RM_MeshySave.ClearGeneratedCharacterInput();
        ApplyInputViewSelectionState();
        RefreshGenerationButtons();
    }

    private void ApplyInputViewSelectionState()
    {
        // The selection flag is re-read from the controller's checkpoint, and any generated
        // character is marked absent because the inputs changed.
        _hasSelectedInputImage = generationController.HasSelectedInputCheckpoint();
        _hasGeneratedCharacter = false;
        SetInputState(_hasSelectedInputImage ? RM_Loc.T("画像選択済み") : RM_Loc.T("正面画像を選択してください。"));
        // Progress shows 8 percent once a front image is selected and 0 otherwise.
        SetProgressPercent(_hasSelectedInputImage ? 8 : 0);
        SetStatus(RM_Loc.T("画像を生成または選択してから、3D生成を開始します。"), RM_Loc.T("画像選択"));
        RefreshInputViewGrid();
    }

    private void RefreshInputViewLocale(RM_Language language)
    {
        // Refreshing the grid re-reads the localized titles, hints and helper text.
        RefreshInputViewGrid();
    }

    private void ReleaseInputViewTextures()
    {
        foreach (var texture in _inputViewTextures)
            if (texture != null) Destroy(texture);
    }

    /// <summary>
    /// 生成済みキャラに対する「ボイス設定」フェーズへ進む。
    /// </summary>
    public void GoVoicePhase()
    {
        if (!CanOpenPostGenerationPhase(RM_Loc.T("ボイス設定"))) return;
        ShowVoicePhase();
    }

    /// <summary>
    /// 生成済みキャラに対するボイス設定フェーズを表示する。
    /// </summary>
    public void ShowVoicePhase()
    {
        // The gate is repeated here so that direct callers of ShowVoicePhase are checked too, not
        // only those coming through GoVoicePhase.
        if (!CanOpenPostGenerationPhase(RM_Loc.T("ボイス設定"))) return;

        EnsureVoicePhaseUi();
        // Only the last of the six phase roots is made active.
        SetPhaseRoots(false, false, false, false, false, true);

        CurrentPhase = "Voice";
        // The active text fields are switched to the voice phase widgets before the status,
        // progress, input and preview calls below.
        _activeStatusText = _voicePhaseStatusText;
        _activeStatusPillText = _voicePhaseStatusPillText;
        _activeProgressPercentText = _voicePhaseProgressPercentText;
        _activeInputStateText = _voicePhaseInputStateText;
        _activePreviewStateText = _voicePhasePreviewStateText;
        SetPhaseChrome(RM_Loc.T("ボイス設定"), RM_Loc.T("現在: 3 / 6"), RM_Loc.T("声の特徴から専用ボイチェンモデルを作成・調整します。"));
        SetStepActive(3);

        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        SyncVoiceUiFromCurrentCharacter();
        RefreshVoiceOutputDeviceDropdown();
        var voiceModelReady = HasTrainedVoiceModel(_currentCreatedCharacter);
        SetStatus(
            voiceModelReady
                ? RM_Loc.T("学習済みボイスモデルが設定されています。マイクテストやピッチ調整を行えます。")
                : RM_Loc.T("声の特徴を入力して試聴サンプル（3候補）を作り、気に入った声でボイチェンモデルを学習できます（任意）。"),
            voiceModelReady ? RM_Loc.T("学習済み") : RM_Loc.T("ボイス設定"));
        // Progress reads 65 percent when a trained voice model exists and 45 percent otherwise.
        SetProgressPercent(voiceModelReady ? 65 : 45);
        SetInputState(_currentCreatedCharacter != null ? BuildCreatedCharacterTitle(_currentCreatedCharacter) : RM_Loc.T("モデル未読込"));
        SetPreviewState(HasCharacterReady ? RM_Loc.T("左ドラッグ: 回転 ／ 右・中ドラッグ: 移動 ／ ホイール: 拡大縮小") : RM_Loc.T("先に3Dモデルを生成または再開してください。"));
        ShowVoiceModelPreview(_previewedCharacterRoot, true, true);
        EnsureVoiceModelLoadedForCharacterAsync(_currentCreatedCharacter).Forget();

        // Voice generation options are fetched only while _voiceOptionsFetched is false.
        if (!_voiceOptionsFetched)
            FetchVoiceGenerationOptionsAsync().Forget();

        RefreshSetupJobsFromBackendAsync().Forget();
        SyncVoiceSetupJobsState();
        UpdatePointCostLabelsAndGating();
    }

    /// <summary>
    /// 初回のみ、ステップ行へボイス設定ステップを挿入し、表情設定の「次へ」ボタンを差し替え、
    /// ボイス設定フェーズのUIを実行時に生成する。
    /// </summary>
    private void EnsureVoicePhaseUi()
    {
        // Returns when the voice root already exists or when the expression phase root or its step
        // background is missing.
        if (_voicePhaseRoot != null || expressionPhaseRoot == null || expressionStepBackground == null)
            return;

        InsertVoiceStepIntoStepRail();
        RewireExpressionNextPhaseButton();
        BuildVoicePhaseRoot();
        EnsureVoiceAudioPreviewSource();
    }

    /// <summary>
    /// Clones the expression step as the voice step, places it directly after the expression step,
    /// and renumbers the later steps 4, 5 and 6.
    /// </summary>
    private void InsertVoiceStepIntoStepRail()
    {
        var rail = expressionStepBackground.transform.parent;
        if (rail == null) return;

        var railLayout = rail.GetComponent<VerticalLayoutGroup>();
        if (railLayout != null)
        {
            railLayout.spacing = 8f;
            railLayout.padding = new RectOffset(18, 18, 14, 14);
        }

        // Reusing an existing Step3_Voice child keeps repeated calls from adding a second voice
        // step.
        var existing = rail.Find("Step3_Voice");
        GameObject voiceStep;
        if (existing != null)
        {
            voiceStep = existing.gameObject;
        }
        else
        {
            voiceStep = Instantiate(expressionStepBackground.gameObject, rail, false);
            voiceStep.name = "Step3_Voice";
            voiceStep.transform.SetSiblingIndex(expressionStepBackground.transform.GetSiblingIndex() + 1);
        }
        _voiceStepBackground = voiceStep.GetComponent<Image>();
        var voiceStepButton = voiceStep.GetComponent<Button>();
        if (voiceStepButton != null)
        {
            // Replacing the click event drops any listeners copied with the clone, so the step
            // opens only the voice phase.
            voiceStepButton.onClick = new Button.ButtonClickedEvent();
            voiceStepButton.onClick.AddListener(GoVoicePhase);
        }

        UpdateStepItemTexts(_voiceStepBackground, "3", RM_Loc.T("ボイス設定"), RM_Loc.T("声質と変換モデルを作る"));
        UpdateStepItemNumberOnly(streamingStepBackground, "4");
        UpdateStepItemNumberOnly(videoGenerationStepBackground, "5");
        UpdateStepItemNumberOnly(otherStepBackground, "6");

        // Every step is resized to 86 pixels tall, with 66 for the text column and 30 for the
        // detail, so the six steps fit the rail's new spacing; null entries are skipped.
        var railSteps = new[] { generationStepBackground, expressionStepBackground, _voiceStepBackground, streamingStepBackground, videoGenerationStepBackground, otherStepBackground };
        foreach (var step in railSteps)
        {
            if (step == null) continue;
            var layout = step.GetComponent<LayoutElement>();
            if (layout != null) layout.preferredHeight = 86f;
            var textColumn = FindDescendant(step.transform, "TextColumn");
            if (textColumn != null && textColumn.TryGetComponent<LayoutElement>(out var textLayout))
                textLayout.preferredHeight = 66f;
            var detail = FindDescendant(step.transform, "Detail");
            if (detail != null && detail.TryGetComponent<LayoutElement>(out var detailLayout))
                detailLayout.preferredHeight = 30f;
        }
    }

    private static void UpdateStepItemTexts(Image stepBg, string number, string title, string detail)
    {
        if (stepBg == null) return;
        UpdateStepItemNumberOnly(stepBg, number);
        var titleText = FindDescendant(stepBg.transform, "Title")?.GetComponent<TMPro.TMP_Text>();
        if (titleText != null) titleText.text = title;
        var detailText = FindDescendant(stepBg.transform, "Detail")?.GetComponent<TMPro.TMP_Text>();
        if (detailText != null) detailText.text = detail;
    }

    private static void UpdateStepItemNumberOnly(Image stepBg, string number)
    {
        if (stepBg == null) return;
        var numberTransform = FindDescendant(stepBg.transform, "Number");
        // The number text is searched under the Number child, including inactive objects.
        var numberText = numberTransform != null ? numberTransform.GetComponentInChildren<TMPro.TMP_Text>(true) : null;
        if (numberText != null) numberText.text = number;
    }

    private void RewireExpressionNextPhaseButton()
    {
        if (nextPhaseButton == null) return;
        // A new event replaces the button's existing listeners, so the expression phase's next
        // button now leads only to the voice phase.
        nextPhaseButton.onClick = new Button.ButtonClickedEvent();
        nextPhaseButton.onClick.AddListener(GoVoicePhase);
        SetButtonText(nextPhaseButton, RM_Loc.T("ボイス設定へ進む"));
    }
}
