/*
 * Adds the texture-painting flow to the model generation phase: a paint button in the footer, plus
 * restore-initial-texture and reset-view buttons in the preview title rows.
 * EnsureModelTexturePaintOverlayButtons finds or creates these buttons and caches them in fields.
 * RefreshModelTexturePaintOverlayButtons sets their visibility and interactability from model
 * readiness and a set of busy flags, and records what it applied so
 * SyncModelTexturePaintButtonStatesIfChanged can skip redundant refreshes. The paint button opens
 * a modal whose result leads either to ApplySavedPaintedModelAsync or to
 * ExecuteRestoreInitialTextureAsync. Both follow the same order: save or restore, clear projected
 * caches, reload the character, wait for face warming, then update the preview and offer to
 * rebuild the Natural expression.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using RuntimeMeshy.ExportBridge;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 3Dモデル生成フェーズへ「テクスチャ加筆」導線を追加する partial クラス。
/// 加筆ボタンはホーム方向ボタンのあるフッターへ、初期テクスチャ復元ボタンとビューのリセットボタンはプレビューのタイトル行へ置く。
/// </summary>
public sealed partial class RM_VtuberModelCreateController
{
    /// <summary>
    /// Each button is looked up by its child name before anything is created, so repeated calls
    /// reuse existing objects instead of stacking duplicates. The legacy overlay row is removed
    /// first. The method ends with a refresh, so new buttons start in the correct enabled state.
    /// </summary>
    private void EnsureModelTexturePaintOverlayButtons()
    {
        // 以前は 3D プレビュー内にオーバーレイ行を作っていたが、「加筆」はホーム方向ボタンの並びへ移す。
        Transform previewCard = FindGenerationPhaseTransform("ModelPreviewCard");
        // The preview surface is searched only under the preview card, so legacy cleanup is
        // skipped when the card is missing.
        Transform previewSurface = previewCard != null ? FindDescendant(previewCard, "PreviewSurface") : null;
        if (previewSurface != null)
        {
            Transform legacyOverlay = previewSurface.Find(LegacyModelTexturePaintOverlayRowName);
            if (legacyOverlay != null)
            {
                // Deactivating before Destroy hides the row at once, because Unity's Destroy only
                // takes effect at the end of the frame.
                legacyOverlay.gameObject.SetActive(false);
                Destroy(legacyOverlay.gameObject);
            }
        }

        // 「加筆」ボタンはホーム方向ボタン（generationNextExpressionButton）の親パネル内へ（フォールバックで FooterButtonRow）。
        Transform footerPanel = generationNextExpressionButton != null
            ? generationNextExpressionButton.transform.parent
            : FindGenerationPhaseTransform("FooterButtonRow");
        // If neither the home button's parent nor FooterButtonRow is found, no paint button is
        // created and _openTexturePaintButton keeps whatever it held before.
        if (footerPanel != null)
        {
            Transform existingPaintButton = footerPanel.Find("OpenTexturePaintButton");
            if (existingPaintButton != null)
            {
                // An existing button gets a CanvasGroup added if it lacks one, because the refresh
                // dims the paint button through that group's alpha.
                _openTexturePaintButton = existingPaintButton.GetComponent<Button>();
                _openTexturePaintButtonCanvasGroup = existingPaintButton.GetComponent<CanvasGroup>();
                if (_openTexturePaintButtonCanvasGroup == null)
                {
                    _openTexturePaintButtonCanvasGroup = existingPaintButton.gameObject.AddComponent<CanvasGroup>();
                }
            }
            else
            {
                // The click handler starts the modal without awaiting it; reentry is blocked
                // inside OpenModelTexturePaintModalAsync by _texturePaintModalOpen.
                _openTexturePaintButton = CreateRuntimeFooterPaintButton(
                    "OpenTexturePaintButton",
                    RM_Loc.T("テクスチャ加筆（0pt）"),
                    footerPanel,
                    () => { OpenModelTexturePaintModalAsync().Forget(); },
                    248f,
                    62f,
                    out _openTexturePaintButtonCanvasGroup);
                // ホーム方向ボタンの手前に並べる
                if (generationNextExpressionButton != null && generationNextExpressionButton.transform.parent == footerPanel)
                {
                    // SetParent appended the new button last, so taking the home button's current
                    // index puts it just before that button. For example, with the home button at
                    // index 2, the paint button takes index 2 and the home button moves to 3.
                    _openTexturePaintButton.transform.SetSiblingIndex(generationNextExpressionButton.transform.GetSiblingIndex());
                }
            }
        }

        // The restore and reset buttons live in the preview card's title row; when that row is
        // absent, both fields keep their previous values.
        Transform titleRow = previewCard != null ? FindDescendant(previewCard, "TitleRow") : null;
        if (titleRow != null)
        {
            Transform existingRestore = titleRow.Find("RestoreInitialTextureButton");
            if (existingRestore != null)
            {
                _restoreInitialTextureButton = existingRestore.GetComponent<Button>();
            }
            else
            {
                _restoreInitialTextureButton = CreateRuntimeSmallButton(
                    "RestoreInitialTextureButton",
                    RM_Loc.T("初期テクスチャに戻す（0pt）"),
                    titleRow,
                    new Color32(252, 236, 234, 255),
                    new Color32(176, 52, 48, 255),
                    RequestRestoreInitialTextureFromPhase1,
                    196f,
                    FoldoutIndicatorWidth);
                // The minimum width is pinned to the requested 196 so the title-row layout cannot
                // squeeze the button narrower.
                LayoutElement restoreLayout = _restoreInitialTextureButton.GetComponent<LayoutElement>();
                if (restoreLayout != null)
                {
                    restoreLayout.minWidth = 196f;
                }

                Transform spacer = titleRow.Find("Spacer");
                if (spacer != null)
                {
                    // The restore button is moved to directly after Spacer in sibling order, so
                    // the spacer pushes it toward the far end of the row.
                    _restoreInitialTextureButton.transform.SetSiblingIndex(spacer.GetSiblingIndex() + 1);
                }
            }

            // The reset button is not repositioned and stays where CreateRuntimeSmallButton placed
            // it in the row.
            Transform existingReset = titleRow.Find("PreviewResetViewButton");
            if (existingReset != null)
            {
                _previewResetViewButton = existingReset.GetComponent<Button>();
            }
            else
            {
                _previewResetViewButton = CreateRuntimeSmallButton(
                    "PreviewResetViewButton",
                    RM_Loc.T("リセット"),
                    titleRow,
                    new Color32(242, 245, 248, 255),
                    new Color32(88, 98, 108, 255),
                    ResetModelPreviewView,
                    78f,
                    FoldoutIndicatorWidth);
                LayoutElement resetLayout = _previewResetViewButton.GetComponent<LayoutElement>();
                if (resetLayout != null)
                {
                    resetLayout.minWidth = 78f;
                }
            }
        }

        // The expression phase's preview card gets its own reset button wired to the same
        // ResetModelPreviewView handler; it shares canResetView in the refresh.
        Transform expressionCard = expressionPhaseRoot != null ? FindDescendant(expressionPhaseRoot.transform, "ExpressionPreviewCard") : null;
        Transform expressionTitleRow = expressionCard != null ? FindDescendant(expressionCard, "TitleRow") : null;
        if (expressionTitleRow != null)
        {
            Transform existingExpressionReset = expressionTitleRow.Find("ExpressionPreviewResetViewButton");
            if (existingExpressionReset != null)
            {
                _expressionPreviewResetViewButton = existingExpressionReset.GetComponent<Button>();
            }
            else
            {
                _expressionPreviewResetViewButton = CreateRuntimeSmallButton(
                    "ExpressionPreviewResetViewButton",
                    RM_Loc.T("リセット"),
                    expressionTitleRow,
                    new Color32(242, 245, 248, 255),
                    new Color32(88, 98, 108, 255),
                    ResetModelPreviewView,
                    78f,
                    FoldoutIndicatorWidth);
                LayoutElement resetLayout = _expressionPreviewResetViewButton.GetComponent<LayoutElement>();
                if (resetLayout != null)
                {
                    resetLayout.minWidth = 78f;
                }
            }
        }

        // Running the refresh right away gives newly created buttons their enabled and visible
        // state before the next sync.
        RefreshModelTexturePaintOverlayButtons();
    }

    /// <summary>テクスチャ加筆ボタンをフッターへテキスト付きで作成する。</summary>
    /// <param name="width">ボタンの表示幅（固定の最小幅として扱う）。</param>
    private Button CreateRuntimeFooterPaintButton(
        string name,
        string labelText,
        Transform parent,
        Action onClick,
        float width,
        float height,
        out CanvasGroup canvasGroup)
    {
        // This orange fill is tinted by the button's ColorBlock below, because the Image is the
        // button's targetGraphic.
        Color fillColor = new Color32(215, 98, 48, 255);
        Color labelColor = Color.white;

        // All components are added when the object is constructed, so the GetComponent calls below
        // never return null.
        GameObject buttonObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement), typeof(CanvasGroup));
        // Passing false keeps local position, scale and rotation, so the button lays out in the
        // parent's space rather than holding a world position.
        buttonObject.transform.SetParent(parent, false);

        // ホーム方向ボタン（generationNextExpressionButton）と同じ角丸スプライトを再利用
        Sprite roundRectSprite = null;
        // The rounded sprite is borrowed from the home button so both footer buttons match;
        // FindRuntimeRoundRectSprite is the fallback when that sprite is missing.
        if (generationNextExpressionButton != null)
        {
            Image homeExpressionImage = generationNextExpressionButton.GetComponent<Image>();
            if (homeExpressionImage != null)
            {
                roundRectSprite = homeExpressionImage.sprite;
            }
        }
        if (roundRectSprite == null)
        {
            roundRectSprite = FindRuntimeRoundRectSprite(parent);
        }

        Image buttonImage = buttonObject.GetComponent<Image>();
        buttonImage.sprite = roundRectSprite;
        // Sliced mode is used only with a sprite; without one the Image draws a plain rectangle in
        // the fill color.
        buttonImage.type = roundRectSprite != null ? Image.Type.Sliced : Image.Type.Simple;
        buttonImage.color = fillColor;

        LayoutElement buttonLayout = buttonObject.GetComponent<LayoutElement>();
        // Equal minimum and preferred widths with zero flexible width lock the button to the
        // requested width, 248 for the paint button, whatever room the footer has.
        buttonLayout.minWidth = width;
        buttonLayout.preferredWidth = width;
        buttonLayout.preferredHeight = height;
        buttonLayout.flexibleWidth = 0f;

        Sprite labelIconSprite = null;
        // The label icon is copied from generateImageButton's LabelIcon child; whether one is
        // found decides which label layout branch runs below.
        if (generateImageButton != null)
        {
            Transform generateLabelIconTransform = generateImageButton.transform.Find("LabelIcon");
            Image generateLabelIconImage = generateLabelIconTransform != null ? generateLabelIconTransform.GetComponent<Image>() : null;
            if (generateLabelIconImage != null)
            {
                labelIconSprite = generateLabelIconImage.sprite;
            }
        }

        if (labelIconSprite != null)
        {
            // 生成ボタンと同じレイアウト: アイコン → 文言（中央寄せ）
            HorizontalLayoutGroup footerLayout = buttonObject.AddComponent<HorizontalLayoutGroup>();
            // With 16 padding on each side, 8 spacing and a 20-wide icon, a 248-wide button leaves
            // 248 − 32 − 20 − 8 = 188 for the label.
            footerLayout.padding = new RectOffset(16, 16, 0, 0);
            footerLayout.spacing = 8f;
            footerLayout.childAlignment = TextAnchor.MiddleCenter;
            footerLayout.childControlWidth = true;
            footerLayout.childControlHeight = true;
            footerLayout.childForceExpandWidth = false;
            footerLayout.childForceExpandHeight = false;

            GameObject footerIconObject = new GameObject("LabelIcon", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            footerIconObject.transform.SetParent(buttonObject.transform, false);
            Image footerIconImage = footerIconObject.GetComponent<Image>();
            footerIconImage.sprite = labelIconSprite;
            footerIconImage.color = labelColor;
            footerIconImage.preserveAspect = true;
            // The icon and label are not raycast targets, so clicks reach the button's own Image.
            footerIconImage.raycastTarget = false;
            LayoutElement footerIconLayout = footerIconObject.GetComponent<LayoutElement>();
            footerIconLayout.minWidth = 20f;
            footerIconLayout.preferredWidth = 20f;
            footerIconLayout.preferredHeight = 20f;
            footerIconLayout.flexibleWidth = 0f;

            TMP_Text footerLabel = CreateRuntimeText("Label", buttonObject.transform, labelText, 16f, labelColor, FontStyles.Bold);
            footerLabel.alignment = TextAlignmentOptions.Center;
            footerLabel.textWrappingMode = TextWrappingModes.NoWrap;
            footerLabel.overflowMode = TextOverflowModes.Ellipsis;
            footerLabel.raycastTarget = false;
            LayoutElement footerLabelLayout = footerLabel.GetComponent<LayoutElement>();
            // A zero minimum width lets the horizontal layout shrink the label below its text
            // width; the ellipsis overflow then truncates long translations.
            footerLabelLayout.minWidth = 0f;
            // -1 leaves the preferred width unset, so the layout uses the text's own measured
            // width.
            footerLabelLayout.preferredWidth = -1f;
            footerLabelLayout.preferredHeight = height;
            footerLabelLayout.flexibleWidth = 0f;
        }
        else
        {
            // Without an icon, the label is stretched across the whole button by full anchors and
            // zero offsets, with no layout group involved.
            TMP_Text footerLabel = CreateRuntimeText("Label", buttonObject.transform, labelText, 16f, labelColor, FontStyles.Bold);
            RectTransform footerLabelRect = footerLabel.rectTransform;
            footerLabelRect.anchorMin = Vector2.zero;
            footerLabelRect.anchorMax = Vector2.one;
            footerLabelRect.offsetMin = Vector2.zero;
            footerLabelRect.offsetMax = Vector2.zero;
            footerLabel.alignment = TextAlignmentOptions.Center;
            footerLabel.textWrappingMode = TextWrappingModes.NoWrap;
            footerLabel.overflowMode = TextOverflowModes.Ellipsis;
            footerLabel.raycastTarget = false;
        }

        Button button = buttonObject.GetComponent<Button>();

        // The tint colors multiply the fill color: normal white leaves the orange unchanged, while
        // the disabled state drops alpha to 0.72.
        button.targetGraphic = buttonImage;
        ColorBlock colors = button.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(1f, 1f, 1f, 0.92f);
        colors.pressedColor = new Color(0.86f, 0.86f, 0.86f, 1f);
        colors.selectedColor = colors.highlightedColor;
        colors.disabledColor = new Color(1f, 1f, 1f, 0.72f);
        button.colors = colors;
        // The wrapper lambda null-checks onClick, so passing a null action does not throw on
        // click.
        button.onClick.AddListener(() => { onClick?.Invoke(); });
        // Auto-size is applied after the label exists, because it works on the button's label
        // children.
        RM_UiTextAutoSize.ApplyButtonLabels(button);

        // The out CanvasGroup is the one added at construction; the caller stores it for the alpha
        // dimming.
        canvasGroup = buttonObject.GetComponent<CanvasGroup>();
        return button;
    }

    /// <summary>
    /// Labels are re-resolved through RM_Loc.T with the same keys used at creation, so those keys
    /// must stay identical in both places. Passing true to GetComponentInChildren also reaches
    /// inactive children, so a hidden restore button still gets its text updated.
    /// </summary>
    private void RefreshModelTexturePaintLocale(RM_Language lang)
    {
        if (_openTexturePaintButton != null)
        {
            TMP_Text label = _openTexturePaintButton.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = RM_Loc.T("テクスチャ加筆（0pt）");
            }
        }

        if (_restoreInitialTextureButton != null)
        {
            TMP_Text label = _restoreInitialTextureButton.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = RM_Loc.T("初期テクスチャに戻す（0pt）");
            }
        }

        if (_previewResetViewButton != null)
        {
            TMP_Text label = _previewResetViewButton.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = RM_Loc.T("リセット");
            }
        }

        if (_expressionPreviewResetViewButton != null)
        {
            TMP_Text label = _expressionPreviewResetViewButton.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.text = RM_Loc.T("リセット");
            }
        }

        // The refresh runs after relabeling so button states are applied together with the new
        // texts.
        RefreshModelTexturePaintOverlayButtons();
    }

    private RM_MeshySave.CreatedCharacter ResolveEditableCharacterForPaint()
    {
        // The streaming preview character takes priority; _currentCreatedCharacter is the
        // fallback, and null results when both are missing.
        return ResolveStreamingPreviewCharacter() ?? _currentCreatedCharacter;
    }

    private bool IsModelTexturePaintBusy(bool forceBusy)
    {
        // Any single flag makes the flow busy. forceBusy lets a caller treat the flow as busy
        // regardless of the current flags.
        return forceBusy
               || _selectingInputView
               || _texturePaintModalOpen
               || _rigRetryInProgress
               || _generationOverlayVisible
               || _expressionCacheWarmingOverlayActive
               || (generationController != null && generationController.IsRunning);
    }

    /// <summary>HasCharacterReady・処理中状態・_previewedCharacterRoot が変わった時だけボタン状態を更新する。</summary>
    private void SyncModelTexturePaintButtonStatesIfChanged()
    {
        // These values are compared with the ones cached by the last refresh, so unchanged state
        // skips the refresh. Until a refresh has run once, the initialized flag forces one.
        bool modelReady = HasCharacterReady && _previewedCharacterRoot != null;
        bool busy = IsModelTexturePaintBusy(false);
        if (!_paintButtonsStateInitialized
            || modelReady != _lastSyncedPaintModelReady
            || busy != _lastSyncedPaintBusy
            || _previewedCharacterRoot != _lastSyncedPreviewCharacterRoot)
        {
            RefreshModelTexturePaintOverlayButtons();
        }
    }

    private void RefreshModelTexturePaintOverlayButtons(bool forceBusy = false)
    {
        bool modelReady = HasCharacterReady && _previewedCharacterRoot != null;
        bool busy = IsModelTexturePaintBusy(forceBusy);

        // The cache is written before the buttons are applied. A forced busy value is cached too,
        // so the next sync that computes busy as false sees a change and re-enables the buttons.
        _paintButtonsStateInitialized = true;
        _lastSyncedPaintModelReady = modelReady;
        _lastSyncedPaintBusy = busy;
        _lastSyncedPreviewCharacterRoot = _previewedCharacterRoot;

        // The editable character is resolved only when a model is ready; otherwise every
        // character-dependent button is treated as unavailable.
        RM_MeshySave.CreatedCharacter editableCharacter = modelReady ? ResolveEditableCharacterForPaint() : null;
        bool hasEditableCharacter = modelReady && editableCharacter != null;

        if (_openTexturePaintButton != null)
        {
            // The paint button is always shown. It is disabled by turning interactable off and
            // dimming to 0.45 alpha instead of being hidden.
            _openTexturePaintButton.gameObject.SetActive(true);
            bool canOpenPaint = hasEditableCharacter && !busy;
            _openTexturePaintButton.interactable = canOpenPaint;
            if (_openTexturePaintButtonCanvasGroup != null)
            {
                _openTexturePaintButtonCanvasGroup.alpha = canOpenPaint ? 1f : 0.45f;
            }
        }

        if (_restoreInitialTextureButton != null)
        {
            // The restore button is hidden entirely unless the character service reports
            // restorable data; being busy only disables it.
            bool showRestore = hasEditableCharacter && RM_CloudAituberCharacterService.CanRestoreInitialTexture(editableCharacter);
            _restoreInitialTextureButton.gameObject.SetActive(showRestore);
            _restoreInitialTextureButton.interactable = showRestore && !busy;
        }

        // View reset needs only a previewed root and no busy state; it does not depend on
        // HasCharacterReady.
        bool canResetView = _previewedCharacterRoot != null && !busy;
        if (_previewResetViewButton != null)
        {
            _previewResetViewButton.interactable = canResetView;
        }

        if (_expressionPreviewResetViewButton != null)
        {
            _expressionPreviewResetViewButton.interactable = canResetView;
        }
    }

    private async UniTaskVoid OpenModelTexturePaintModalAsync()
    {
        // An already open modal makes a second click return at once, so only one paint session
        // runs at a time.
        if (_texturePaintModalOpen || !HasCharacterReady)
        {
            return;
        }

        // The token is tied to this component's destruction, so the awaits below end with
        // OperationCanceledException if the controller is destroyed.
        CancellationToken ct = this.GetCancellationTokenOnDestroy();
        RM_MeshySave.CreatedCharacter character = ResolveEditableCharacterForPaint();
        if (character == null)
        {
            SetStatus(RM_Loc.T("加筆対象のキャラクターが見つかりません。"), RM_Loc.T("対象なし"));
            return;
        }

        // The flag is set before the first await, and the immediate refresh disables the buttons
        // through IsModelTexturePaintBusy while the modal is open.
        _texturePaintModalOpen = true;
        RefreshModelTexturePaintOverlayButtons();
        RM_ModelTexturePaintModal.PaintModalResult paintResult = null;
        try
        {
            // ローカルのモデル GLB が無ければクラウドから取得してからテクスチャを読み込む
            await RM_CloudAituberCharacterService.EnsureLocalFilesAsync(character, ct);
            // The modal opens only after the local model files have been ensured, so it can load
            // the texture from disk.
            paintResult = await RM_ModelTexturePaintModal.ShowAsync(character, ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns silently without a status message; the finally block still
            // clears the modal flag.
            return;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[VTuberModelCreate] テクスチャ加筆画面でエラーが発生しました: " + ex.Message);
            SetStatus(RM_Loc.T("テクスチャ加筆を開けませんでした: {0}", ex.Message), RM_Loc.T("加筆エラー"));
            return;
        }
        finally
        {
            // The finally block runs on success, cancel and error alike, so the buttons are never
            // left disabled by a stale modal flag.
            _texturePaintModalOpen = false;
            RefreshModelTexturePaintOverlayButtons();
        }

        // A null result or None means the modal was closed with no action.
        if (paintResult == null || paintResult.Action == RM_ModelTexturePaintModal.PaintModalAction.None)
        {
            return;
        }

        if (paintResult.Action == RM_ModelTexturePaintModal.PaintModalAction.RequestRestoreInitial)
        {
            // A restore requested from inside the modal runs directly, without the confirmation
            // dialog that the title-row button shows.
            await ExecuteRestoreInitialTextureAsync(character, ct);
            return;
        }

        if (paintResult.Action == RM_ModelTexturePaintModal.PaintModalAction.SavedPaint)
        {
            await ApplySavedPaintedModelAsync(character, paintResult, ct);
        }
    }

    /// <summary>加筆したテクスチャを保存してモデルへ反映し、顔にかかる加筆なら標準表情の作り直しを確認する。</summary>
    private async UniTask ApplySavedPaintedModelAsync(
        RM_MeshySave.CreatedCharacter character,
        RM_ModelTexturePaintModal.PaintModalResult paintResult,
        CancellationToken ct)
    {
        // The face patch is captured before the reload; CurrentFacePatch is read again afterwards,
        // because cache clearing and suppression must target the previous patch.
        RM_FacePatchController prevFacePatch = generationController != null ? generationController.CurrentFacePatch : null;
        // The combined grid is used only when there are zero or one per-material grids, or none at
        // all. For example, a Count of 1 passes the combined grid, while a Count of 3 passes null
        // and relies on the per-material grids alone.
        bool useCombinedGrid = paintResult.ModifiedUvGridsByMaterialName == null
                               || !(paintResult.ModifiedUvGridsByMaterialName.Count > 1);
        // Without a previous face patch, the edit is treated as not touching the face, so no
        // rebuild dialog follows.
        bool overlapsFace = prevFacePatch != null
                            && prevFacePatch.DoesModifiedUvGridOverlapFaceCaptureRegion(
                                paintResult.ModifiedUvGridsByMaterialName,
                                paintResult.UvGridSize,
                                useCombinedGrid ? paintResult.CombinedModifiedUvGrid : null);

        // The storage key falls back from the patch's key, to the character's facePatchStorageKey,
        // to aituberId; whitespace-only values count as missing.
        string storageKey = !string.IsNullOrWhiteSpace(prevFacePatch != null ? prevFacePatch.StorageKey : null)
            ? prevFacePatch.StorageKey
            : !string.IsNullOrWhiteSpace(character.facePatchStorageKey)
                ? character.facePatchStorageKey
                : character.aituberId;

        // The running state and overlay are set before the try, and the finally block below
        // reverses them on every exit path.
        SetGenerationButtonsRunning(true);
        ShowGenerationOverlay(RM_Loc.T("加筆したテクスチャを保存・反映しています。"));
        SetStatus(RM_Loc.T("加筆したテクスチャを保存・反映しています。"), RM_Loc.T("加筆保存中"));

        try
        {
            // The auth session is ensured only when a config exists; the save call still receives
            // a null config in that case.
            RM_CloudStreamingApiConfig apiConfig = BuildSetupJobApiConfig();
            if (apiConfig != null)
            {
                await RM_CognitoAuthSession.EnsureSessionAsync(apiConfig, ct);
            }

            RM_CloudAituberCharacterService.CharacterCloudSyncOutcome syncOutcome =
                await RM_CloudAituberCharacterService.SavePaintedCharacterModelAsync(
                    apiConfig,
                    character,
                    paintResult.PaintedLocalGlbPath,
                    paintResult.UpdateRiggedGlbInsteadOfGenerated,
                    ct);

            // Projected caches for the key are cleared after saving, so the reload cannot reuse
            // textures projected from the old paint.
            RM_FacePatchController.ClearAllProjectedTextureCachesForStorageKey(storageKey, true);
            // Default natural close stays suppressed for this character during the reload. It is
            // re-allowed only in the non-face branch below.
            SuppressDefaultNaturalCloseForScope(
                character != null ? character.aituberId : null,
                prevFacePatch);

            if (generationController != null)
            {
                await generationController.LoadCreatedCharacterAsync(character, ct);
            }

            // The saved record is re-read so later steps see the updated character; the passed
            // character is the fallback when none is found.
            _currentCreatedCharacter = FindCurrentCreatedCharacterFromSave() ?? character;

            // Face-patch warming must finish before the new CurrentFacePatch is used to ensure the
            // neutral image.
            await WaitForFacePatchWarmingToFinishAsync(ct);

            RM_FacePatchController currentFacePatch = generationController != null ? generationController.CurrentFacePatch : null;
            if (currentFacePatch != null)
            {
                await currentFacePatch.EnsureNeutralImageFileAsync(ct);
            }

            // A paint that does not touch the face keeps existing expressions, so natural close is
            // re-allowed and applied before the preview refresh.
            if (!overlapsFace)
            {
                AllowDefaultNaturalCloseForScope(
                    character != null ? character.aituberId : null,
                    currentFacePatch);
                await TryApplyDefaultNaturalCloseAsync();
                RefreshCurrentPhaseModelPreview();
            }
            else
            {
                if (currentFacePatch != null)
                {
                    // For a face edit, the neutral face is shown and the selected expression key
                    // is cleared, so no stale expression stays selected in the list.
                    await currentFacePatch.ShowExpressionAsync("neutral", ct);
                }

                _selectedGeneratedExpressionKey = string.Empty;
                RefreshExpressionListState();
                RefreshCurrentPhaseModelPreview();
            }

            // The device-only message appears only when the sync outcome is LocalOnly and the
            // character is not a bundled preset; presets get the normal message.
            bool localOnly = syncOutcome == RM_CloudAituberCharacterService.CharacterCloudSyncOutcome.LocalOnly
                             && !character.isBundledPreset;
            SetStatus(
                localOnly
                    ? RM_Loc.T("このPCのモデルへ反映しました（クラウド未接続のため端末内のみ保存）。")
                    : RM_Loc.T("テクスチャの加筆内容をモデルへ反映しました。"),
                RM_Loc.T("加筆完了"));
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[VTuberModelCreate] 加筆テクスチャの保存・反映に失敗しました: " + ex);
            SetStatus(RM_Loc.T("加筆テクスチャの反映に失敗しました: {0}", ex.Message), RM_Loc.T("加筆失敗"));
            return;
        }
        finally
        {
            // The warming overlay flag is cleared here as well, so a failed or canceled save
            // cannot leave the flow reporting busy.
            _expressionCacheWarmingOverlayActive = false;
            HideGenerationOverlay();
            SetGenerationButtonsRunning(false);
            RefreshGenerationButtons();
        }

        // The rebuild prompt is reached only after success, because every catch branch returns
        // before this point.
        if (overlapsFace)
        {
            Co_ModularPopupPresenter.ShowChoiceGlobal(
                RM_Loc.T("標準表情を作り直しますか？"),
                RM_Loc.T("顔まわりのテクスチャが加筆されました（以降に新しく作る表情には、この加筆後の顔が使われます）。\n標準表情（Natural）も新しい顔に合わせて 0pt で作り直しますか？\n\n・目や口元などを描き変えた場合は「作り直す（0pt）」を選ぶと、標準表情と口パク差分にも加筆が反映されます。\n・「そのままにする」を選んだ場合は加筆した素の顔を表示します（作成済みのカスタム表情は、表情フェーズで再生成するまで以前の顔のままです）。"),
                RM_Loc.T("表情の再生成確認"),
                RM_Loc.T("作り直す（0pt）"),
                () => { RebuildNaturalExpressionAfterTextureEditAsync().Forget(); },
                RM_Loc.T("そのままにする"),
                () =>
                {
                    // Keeping the painted face just refreshes the preview and reports completion;
                    // natural close is not re-allowed on this path.
                    RefreshCurrentPhaseModelPreview();
                    SetStatus(RM_Loc.T("加筆した顔をモデルへ反映しました。"), RM_Loc.T("加筆完了"));
                });
        }
    }

    /// <summary>初期テクスチャ復元ボタンから、確認ダイアログを表示して初期テクスチャへの復元を要求する。</summary>
    private void RequestRestoreInitialTextureFromPhase1()
    {
        RM_MeshySave.CreatedCharacter character = ResolveEditableCharacterForPaint();
        // The restore check is repeated here because the button's visibility may lag behind the
        // character's current state.
        if (character == null || !RM_CloudAituberCharacterService.CanRestoreInitialTexture(character))
        {
            return;
        }

        // The token is captured now and used later, when the user confirms; a null cancel action
        // simply closes the dialog.
        CancellationToken ct = this.GetCancellationTokenOnDestroy();
        Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("初期テクスチャに戻しますか？"),
            RM_Loc.T("これまでのテクスチャ加筆をすべて破棄し、3Dモデル生成直後の初期テクスチャへ戻します（0pt・ポイント消費なし）。"),
            RM_Loc.T("初期テクスチャ復元確認"),
            RM_Loc.T("初期テクスチャに戻す"),
            () => { ExecuteRestoreInitialTextureAsync(character, ct).Forget(); },
            RM_Loc.T("キャンセル"),
            null);
    }

    /// <summary>
    /// <see cref="RM_CloudAituberCharacterService.RestoreInitialCharacterTextureAsync"/> → 3D プレビュー再読み込み → 標準表情を表示する。
    /// </summary>
    private async UniTask ExecuteRestoreInitialTextureAsync(RM_MeshySave.CreatedCharacter character, CancellationToken ct)
    {
        RM_FacePatchController prevFacePatch = generationController != null ? generationController.CurrentFacePatch : null;
        // The same storage-key fallback as in the paint-save flow is used, so both flows clear the
        // same cache scope.
        string storageKey = !string.IsNullOrWhiteSpace(prevFacePatch != null ? prevFacePatch.StorageKey : null)
            ? prevFacePatch.StorageKey
            : !string.IsNullOrWhiteSpace(character.facePatchStorageKey)
                ? character.facePatchStorageKey
                : character.aituberId;

        SetGenerationButtonsRunning(true);
        ShowGenerationOverlay(RM_Loc.T("初期テクスチャへ戻しています。"));
        SetStatus(RM_Loc.T("初期テクスチャへ戻しています。"), RM_Loc.T("復元中"));

        // restored decides whether the follow-up rebuild prompt is shown after the finally block
        // has run.
        bool restored = false;
        try
        {
            RM_CloudStreamingApiConfig apiConfig = BuildSetupJobApiConfig();
            if (apiConfig != null)
            {
                await RM_CognitoAuthSession.EnsureSessionAsync(apiConfig, ct);
            }

            RM_CloudAituberCharacterService.RestoreInitialTextureResult restoreResult =
                await RM_CloudAituberCharacterService.RestoreInitialCharacterTextureAsync(apiConfig, character, ct);
            restored = restoreResult.Restored;
            // Returning inside the try still runs the finally block, so the overlay is hidden and
            // the buttons are restored even when no backup exists.
            if (!restored)
            {
                SetStatus(RM_Loc.T("初期テクスチャの退避データが見つかりませんでした。"), RM_Loc.T("復元不可"));
                return;
            }

            RM_FacePatchController.ClearAllProjectedTextureCachesForStorageKey(storageKey, true);
            SuppressDefaultNaturalCloseForScope(
                character != null ? character.aituberId : null,
                prevFacePatch);

            if (generationController != null)
            {
                await generationController.LoadCreatedCharacterAsync(character, ct);
            }

            _currentCreatedCharacter = FindCurrentCreatedCharacterFromSave() ?? character;

            await WaitForFacePatchWarmingToFinishAsync(ct);

            RM_FacePatchController currentFacePatch = generationController != null ? generationController.CurrentFacePatch : null;
            if (currentFacePatch != null)
            {
                await currentFacePatch.EnsureNeutralImageFileAsync(ct);
                // The neutral image file is ensured before it is shown, so the restored face
                // appears right after the reload.
                await currentFacePatch.ShowExpressionAsync("neutral", ct);
            }

            _selectedGeneratedExpressionKey = string.Empty;
            RefreshExpressionListState();
            RefreshCurrentPhaseModelPreview();

            // The device-only wording again requires a LocalOnly cloud outcome on a character that
            // is not a bundled preset.
            bool localOnly = restoreResult.CloudOutcome == RM_CloudAituberCharacterService.CharacterCloudSyncOutcome.LocalOnly
                             && !character.isBundledPreset;
            SetStatus(
                localOnly
                    ? RM_Loc.T("このPCのモデルを初期テクスチャへ戻しました（クラウド未接続のため端末内のみ保存）。")
                    : RM_Loc.T("初期テクスチャへ戻しました（0pt）。"),
                RM_Loc.T("復元完了"));
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[VTuberModelCreate] 初期テクスチャへの復元に失敗しました: " + ex);
            SetStatus(RM_Loc.T("初期テクスチャへの復元に失敗しました: {0}", ex.Message), RM_Loc.T("復元失敗"));
            return;
        }
        finally
        {
            _expressionCacheWarmingOverlayActive = false;
            HideGenerationOverlay();
            SetGenerationButtonsRunning(false);
            RefreshGenerationButtons();
        }

        if (restored)
        {
            Co_ModularPopupPresenter.ShowChoiceGlobal(
                RM_Loc.T("標準表情も作り直しますか？"),
                RM_Loc.T("初期テクスチャへ戻しました（以降に新しく作る表情には、この初期テクスチャの顔が使われます）。\n加筆中に顔の標準表情（Natural）を作り直していた場合は、元の顔に合わせて 0pt で標準表情を作り直すことができます。"),
                RM_Loc.T("表情の再生成確認"),
                RM_Loc.T("作り直す（0pt）"),
                () => { RebuildNaturalExpressionAfterTextureEditAsync().Forget(); },
                RM_Loc.T("そのままにする"),
                () =>
                {
                    // Keeping the current expressions re-allows default natural close for the
                    // current face patch and applies it without awaiting.
                    AllowDefaultNaturalCloseForScope(
                        character != null ? character.aituberId : null,
                        generationController != null ? generationController.CurrentFacePatch : null);
                    TryApplyDefaultNaturalCloseAsync().Forget();
                });
        }
    }
}
