/*
 * Shows a popup that plays a green-screen video over a checkerboard and lets the user tune the
 * tolerance, softness and spill chroma-key values while watching the result. Opening it with a
 * video edits that video's own override; opening it with null edits the global settings, using the
 * first playable transparent-background video as a sample. The open, slider, toggle and save
 * methods share the mode flag, the working values and the target video in fields, and
 * RefreshChromaKeyCheckPopupUi redraws every widget from those fields. The popup hierarchy is
 * built once, kept hidden and reused. Saving either persists the video's override and starts a
 * background cloud sync, or saves the global values.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// VTuber モデル作成画面。
/// </summary>
public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// The mode is fixed from the argument before any fallback search. A video found by that search
    /// is therefore still edited in global mode and is shown only as a sample.
    /// </summary>
    private void OpenChromaKeyCheckPopup(RM_MeshySave.StreamingGeneratedVideo video, string ownerCharacterKey)
    {
        _chromaCheckPerVideoMode = video != null;
        if (video == null)
        {
            // Picks the first list entry whose video has a transparent background and resolves to
            // a playable location.
            var entry = CollectStreamingVideoListEntries().FirstOrDefault(
                x => x.video != null && x.video.transparentBackground
                     && RM_AituberStreamingUi.IsPlayableVideoLocation(ResolvePlayableVideoLocation(x.video)));
            video = entry.video;
            ownerCharacterKey = entry.ownerCharacterKey;
        }
        // Null here means the caller passed no video and the search found none either.
        if (video == null)
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("確認できる動画がありません"),
                RM_Loc.T("グリーンバックで生成した動画がまだありません。動画を1本生成してから、抜け具合を確認してください。"),
                RM_Loc.T("クロマキー"));
            return;
        }

        // A video passed in by the caller has not been checked for playability yet, so the
        // location is resolved and tested again here.
        var location = ResolvePlayableVideoLocation(video);
        if (!RM_AituberStreamingUi.IsPlayableVideoLocation(location))
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("動画を再生できません"),
                RM_Loc.T("動画ファイルの取り込みが終わっていません。生成が完了してからもう一度お試しください。"),
                RM_Loc.T("クロマキー"));
            return;
        }

        // Building fails without a canvas, and in that case the popup stays null and opening stops
        // silently.
        BuildChromaKeyCheckPopupIfNeeded();
        if (_chromaCheckPopup == null)
            return;

        _chromaCheckTargetVideo = video;
        _chromaCheckTargetCharacterKey = ownerCharacterKey ?? string.Empty;
        // The override flag only matters per video. In global mode it is always false, and the
        // hint logic below treats global mode like an active override.
        _chromaCheckOverrideEnabled = _chromaCheckPerVideoMode && video.chromaOverrideEnabled;
        // Global mode starts from the saved global values. Per-video mode starts from whatever
        // RM_ChromaKeySettings.Resolve returns for this video.
        _chromaCheckValues = _chromaCheckPerVideoMode
            ? RM_ChromaKeySettings.Resolve(video)
            : RM_ChromaKeySettings.GetGlobal();
        _chromaCheckPopup.SetActive(true);
        // Moves the popup to the top of its siblings so it draws above anything added to the
        // canvas after it was built.
        _chromaCheckPopup.transform.SetAsLastSibling();
        // Runs before playback so the sliders, labels and override button match the values that
        // Play receives.
        RefreshChromaKeyCheckPopupUi();
        if (_chromaCheckView != null)
            _chromaCheckView.Play(location, _chromaCheckValues, useChromaKey: true);
    }

    /// <summary>
    /// Leaves the mode flag and the working values as they are, because the next open sets them
    /// again.
    /// </summary>
    private void CloseChromaKeyCheckPopup()
    {
        if (_chromaCheckView != null)
            _chromaCheckView.Stop();
        if (_chromaCheckPopup != null)
            _chromaCheckPopup.SetActive(false);
        _chromaCheckTargetVideo = null;
    }

    /// <summary>
    /// Both branches rebuild the video rows and close the popup afterwards. In per-video mode the
    /// current values are written even when the override is off, and after
    /// ToggleChromaKeyOverrideEnabled those are a copy of the global values.
    /// </summary>
    private void SaveChromaKeyCheckSettings()
    {
        if (_chromaCheckPerVideoMode && _chromaCheckTargetVideo != null)
        {
            // Updates the in-memory video object before persisting, so the rebuilt rows read the
            // new values.
            _chromaCheckTargetVideo.chromaOverrideEnabled = _chromaCheckOverrideEnabled;
            _chromaCheckTargetVideo.chromaTolerance = _chromaCheckValues.tolerance;
            _chromaCheckTargetVideo.chromaSoftness = _chromaCheckValues.softness;
            _chromaCheckTargetVideo.chromaSpill = _chromaCheckValues.spill;
            RM_MeshySave.UpdateStreamingGeneratedVideoChromaOverride(
                _chromaCheckTargetCharacterKey,
                _chromaCheckTargetVideo.id,
                _chromaCheckOverrideEnabled,
                _chromaCheckValues);
            // Not awaited, so the status message appears before the sync finishes, and sync
            // failures are only logged.
            SyncChromaKeyOverrideToCloudAsync().Forget();
            SetStatus(_chromaCheckOverrideEnabled
                ? RM_Loc.T("この動画のクロマキー設定を保存しました。")
                : RM_Loc.T("この動画は全体設定を使う設定にしました。"), RM_Loc.T("クロマキー"));
        }
        else
        {
            // Also refreshes the main screen's chroma slider labels, because they show the global
            // values.
            RM_ChromaKeySettings.SaveGlobal(_chromaCheckValues);
            RefreshChromaKeySliderLabels();
            SetStatus(RM_Loc.T("クロマキーの全体設定を保存しました。"), RM_Loc.T("クロマキー"));
        }
        RebuildStreamingGeneratedVideoRows();
        CloseChromaKeyCheckPopup();
    }

    /// <summary>
    /// Turning the override off resets the working values to the global ones so the preview shows
    /// what the video will really use. Turning it on keeps the current values as the starting
    /// point.
    /// </summary>
    private void ToggleChromaKeyOverrideEnabled()
    {
        _chromaCheckOverrideEnabled = !_chromaCheckOverrideEnabled;
        if (!_chromaCheckOverrideEnabled)
            _chromaCheckValues = RM_ChromaKeySettings.GetGlobal();
        RefreshChromaKeyCheckPopupUi();
        // Pushes the new values to the running preview without restarting the video.
        _chromaCheckView?.ApplyValues(_chromaCheckValues);
    }

    private void ToggleChromaKeyCheckAdvancedSection()
    {
        _chromaCheckAdvancedExpanded = !_chromaCheckAdvancedExpanded;
        RefreshChromaKeyCheckPopupUi();
    }

    /// <summary>
    /// While RefreshChromaKeyCheckPopupUi is writing slider positions the suppress flag is set, so
    /// any change event raised then is ignored instead of being treated as a user edit.
    /// </summary>
    private void HandleChromaCheckToleranceChanged(float value)
    {
        if (_suppressChromaSliderEvents)
            return;
        _chromaCheckValues.tolerance = value;
        OnChromaCheckValueChanged();
    }

    private void HandleChromaCheckSoftnessChanged(float value)
    {
        if (_suppressChromaSliderEvents)
            return;
        _chromaCheckValues.softness = value;
        OnChromaCheckValueChanged();
    }

    private void HandleChromaCheckSpillChanged(float value)
    {
        if (_suppressChromaSliderEvents)
            return;
        _chromaCheckValues.spill = value;
        OnChromaCheckValueChanged();
    }

    /// <summary>
    /// In per-video mode any slider edit switches the override on automatically. Without this, the
    /// edited values would be saved with the override still off.
    /// </summary>
    private void OnChromaCheckValueChanged()
    {
        if (_chromaCheckPerVideoMode)
            _chromaCheckOverrideEnabled = true;
        _chromaCheckView?.ApplyValues(_chromaCheckValues);
        RefreshChromaKeyCheckPopupUi();
    }

    /// <summary>
    /// Every widget is null-checked, so this is safe to call whether or not all parts of the popup
    /// were created.
    /// </summary>
    private void RefreshChromaKeyCheckPopupUi()
    {
        if (_chromaCheckTitleText != null)
            _chromaCheckTitleText.text = _chromaCheckPerVideoMode
                ? RM_Loc.T("この動画のクロマキー")
                : RM_Loc.T("クロマキーの確認");

        if (_chromaCheckTargetText != null)
        {
            var label = _chromaCheckTargetVideo != null ? ResolveStreamingVideoDisplayLabel(_chromaCheckTargetVideo) : string.Empty;
            _chromaCheckTargetText.text = _chromaCheckPerVideoMode
                ? RM_Loc.T("対象: {0}", label)
                : RM_Loc.T("見本: {0}（変更はすべての動画に効きます）", label);
        }

        // Shows tuning advice while edits take effect, meaning the override is on or the popup is
        // in global mode. Otherwise it explains that the video currently follows the global
        // settings.
        if (_chromaCheckHintText != null)
            _chromaCheckHintText.text = _chromaCheckOverrideEnabled || !_chromaCheckPerVideoMode
                ? RM_Loc.T("市松模様が見えている部分が抜けた場所です。緑が残るなら許容値を上げ、キャラが欠けるなら下げてください。")
                : RM_Loc.T("いまは全体設定を使っています。スライダーを動かすとこの動画だけの設定に切り替わります。");

        if (_chromaCheckOverrideButton != null)
        {
            // The override button exists in both modes but is only shown per video.
            _chromaCheckOverrideButton.gameObject.SetActive(_chromaCheckPerVideoMode);
            SetButtonText(
                _chromaCheckOverrideButton,
                _chromaCheckOverrideEnabled
                    ? RM_Loc.T("この動画だけの設定: ON")
                    : RM_Loc.T("この動画だけの設定: OFF"));

            // The ON and OFF states swap the same two colours between the button background and
            // its label, so the state can be read at a glance.
            var image = _chromaCheckOverrideButton.targetGraphic as Image;
            if (image != null)
                image.color = _chromaCheckOverrideEnabled
                    ? new Color32(0x25, 0x71, 0x65, 0xff)
                    : new Color32(0xee, 0xf3, 0xf1, 0xff);

            var text = _chromaCheckOverrideButton.GetComponentInChildren<TMP_Text>(true);
            if (text != null)
                text.color = _chromaCheckOverrideEnabled
                    ? Color.white
                    : (Color)new Color32(0x25, 0x71, 0x65, 0xff);
        }

        // The try/finally clears the suppress flag even if a setter throws. Otherwise the slider
        // handlers would stay silenced for the rest of the session.
        _suppressChromaSliderEvents = true;
        try
        {
            if (_chromaCheckToleranceSlider != null)
                _chromaCheckToleranceSlider.SetValueWithoutNotify(_chromaCheckValues.tolerance);
            if (_chromaCheckSoftnessSlider != null)
                _chromaCheckSoftnessSlider.SetValueWithoutNotify(_chromaCheckValues.softness);
            if (_chromaCheckSpillSlider != null)
                _chromaCheckSpillSlider.SetValueWithoutNotify(_chromaCheckValues.spill);
        }
        finally
        {
            _suppressChromaSliderEvents = false;
        }
        if (_chromaCheckToleranceValueText != null)
            _chromaCheckToleranceValueText.text = RM_ChromaKeySettings.FormatPercent(_chromaCheckValues.tolerance);
        if (_chromaCheckSoftnessValueText != null)
            _chromaCheckSoftnessValueText.text = RM_ChromaKeySettings.FormatPercent(_chromaCheckValues.softness);
        if (_chromaCheckSpillValueText != null)
            _chromaCheckSpillValueText.text = RM_ChromaKeySettings.FormatPercent(_chromaCheckValues.spill);
        // Shows the softness and spill rows only while the advanced section is expanded. The
        // indicator text switches between minus and plus to match.
        if (_chromaCheckAdvancedContentRoot != null)
            _chromaCheckAdvancedContentRoot.SetActive(_chromaCheckAdvancedExpanded);
        if (_chromaCheckAdvancedToggleIndicator != null)
            _chromaCheckAdvancedToggleIndicator.text = _chromaCheckAdvancedExpanded ? "−" : "＋";
    }

    /// <summary>
    /// Builds the popup only once. It returns early without caching anything if no canvas is found,
    /// so the next open tries again.
    /// </summary>
    private void BuildChromaKeyCheckPopupIfNeeded()
    {
        if (_chromaCheckPopup != null)
            return;

        var canvas = ResolveRuntimePopupCanvas();
        if (canvas == null)
        {
            Debug.LogWarning("[VTuberModelCreate] Canvas が見つからないため、クロマキー確認画面を作れません。");
            return;
        }

        // The root stretches over the whole canvas as a dimmed backdrop, and its Button closes the
        // popup when the backdrop is clicked.
        var popupRoot = new GameObject(
            ChromaKeyCheckPopupName,
            typeof(RectTransform),
            typeof(Image),
            typeof(Button));
        popupRoot.transform.SetParent(canvas.transform, false);
        popupRoot.transform.SetAsLastSibling();

        var popupRect = (RectTransform)popupRoot.transform;
        popupRect.anchorMin = Vector2.zero;
        popupRect.anchorMax = Vector2.one;
        popupRect.offsetMin = Vector2.zero;
        popupRect.offsetMax = Vector2.zero;
        popupRoot.GetComponent<Image>().color = new Color32(0x08, 0x0b, 0x0c, 0xa8);
        popupRoot.GetComponent<Button>().onClick.AddListener(CloseChromaKeyCheckPopup);

        var panel = new GameObject(
            "Panel",
            typeof(RectTransform),
            typeof(Image),
            typeof(VerticalLayoutGroup));
        panel.transform.SetParent(popupRoot.transform, false);
        var panelRect = (RectTransform)panel.transform;
        panelRect.anchorMin = new Vector2(0.5f, 0.5f);
        panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        panelRect.pivot = new Vector2(0.5f, 0.5f);
        panelRect.sizeDelta = new Vector2(900f, 980f);
        panelRect.anchoredPosition = Vector2.zero;
        BlockPopupBackdropClicks(panel);
        var panelImage = panel.GetComponent<Image>();
        panelImage.sprite = FindRuntimeRoundRectSprite(streamingGeneratedVideoListRoot);
        // Uses Sliced only when a rounded sprite was found. Otherwise the panel is a plain Simple
        // image in the given colour.
        panelImage.type = panelImage.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        panelImage.color = new Color32(0xf7, 0xfa, 0xf9, 0xff);
        var layout = panel.GetComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(20, 20, 18, 18);
        layout.spacing = 10f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        _chromaCheckTitleText = CreateRuntimeText(
            "Title",
            panel.transform,
            RM_Loc.T("クロマキーの確認"),
            18f,
            new Color32(0x21, 0x24, 0x29, 0xff),
            FontStyles.Bold);
        _chromaCheckTitleText.textWrappingMode = TextWrappingModes.NoWrap;
        _chromaCheckTargetText = CreateRuntimeText(
            "Target",
            panel.transform,
            string.Empty,
            12f,
            new Color32(0x6e, 0x76, 0x7e, 0xff));
        _chromaCheckTargetText.textWrappingMode = TextWrappingModes.NoWrap;
        _chromaCheckTargetText.overflowMode = TextOverflowModes.Ellipsis;

        // The stage prefers 520 px, never shrinks below 300 px, and takes any spare panel height.
        // The checker is added before the video, so it draws behind it and shows through wherever
        // pixels are keyed out.
        var stage = new GameObject(
            "CheckStage",
            typeof(RectTransform),
            typeof(LayoutElement));
        stage.transform.SetParent(panel.transform, false);
        var stageLayout = stage.GetComponent<LayoutElement>();
        stageLayout.preferredHeight = 520f;
        stageLayout.minHeight = 300f;
        stageLayout.flexibleHeight = 1f;

        var checker = new GameObject("Checker", typeof(RectTransform), typeof(RawImage));
        checker.transform.SetParent(stage.transform, false);
        var checkerRect = (RectTransform)checker.transform;
        checkerRect.anchorMin = Vector2.zero;
        checkerRect.anchorMax = Vector2.one;
        checkerRect.offsetMin = Vector2.zero;
        checkerRect.offsetMax = Vector2.zero;
        var checkerImage = checker.GetComponent<RawImage>();
        checkerImage.texture = EnsureChromaCheckerTexture();
        checkerImage.raycastTarget = false;
        // With Repeat wrap, a uvRect of 32 by 18 tiles the 2×2 texture 32 times across and 18
        // times down. That gives 64 by 36 squares, the same 16:9 ratio as the video area.
        checkerImage.uvRect = new Rect(0f, 0f, 32f, 18f);

        var video = new GameObject(
            "CheckVideo",
            typeof(RectTransform),
            typeof(RawImage),
            typeof(AspectRatioFitter));
        video.transform.SetParent(stage.transform, false);
        var videoRect = (RectTransform)video.transform;
        videoRect.anchorMin = Vector2.zero;
        videoRect.anchorMax = Vector2.one;
        videoRect.offsetMin = Vector2.zero;
        videoRect.offsetMax = Vector2.zero;
        var aspect = video.GetComponent<AspectRatioFitter>();
        // FitInParent letterboxes the video inside the stage. For example, on a stage 860 wide
        // (900 panel minus 20 + 20 padding) and 520 tall, 520 × 16/9 ≈ 924 is wider than 860, so
        // the video fills the full width at 860 × 483.75.
        aspect.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        aspect.aspectRatio = 16f / 9f;
        var rawImage = video.GetComponent<RawImage>();
        rawImage.raycastTarget = false;
        // Stored in a field so that Play, Stop and ApplyValues in the other methods reach this
        // view.
        _chromaCheckView = RM_ChromaKeyCheckView.Attach(rawImage);

        _chromaCheckHintText = CreateRuntimeText(
            "Hint",
            panel.transform,
            string.Empty,
            12f,
            new Color32(0x5c, 0x60, 0x68, 0xff));
        _chromaCheckHintText.textWrappingMode = TextWrappingModes.Normal;
        SetRuntimePreferredHeight(_chromaCheckHintText.transform, 34f);

        _chromaCheckOverrideButton = CreateRuntimeSmallButton(
            "ChromaKeyOverrideButton",
            RM_Loc.T("この動画だけの設定: OFF"),
            panel.transform,
            new Color32(0xee, 0xf3, 0xf1, 0xff),
            new Color32(0x25, 0x71, 0x65, 0xff),
            ToggleChromaKeyOverrideEnabled,
            InputImageDropZoneHeightWithHistory,
            38f);

        // The build runs before Open assigns _chromaCheckValues, so these starting slider values
        // come from whatever the field held before. The refresh during Open then corrects them.
        _chromaCheckToleranceSlider = CreateChromaSliderRow(
            "ChromaCheckToleranceRow",
            panel.transform,
            RM_Loc.T("許容値"),
            _chromaCheckValues.tolerance,
            HandleChromaCheckToleranceChanged,
            out _chromaCheckToleranceValueText);

        // The header goes at the current end of the panel's children. The advanced content group
        // is then inserted directly after it by sibling index.
        var advancedHeader = CreateRuntimeFoldoutHeader(
            "ChromaKeyCheckAdvancedHeader",
            RM_Loc.T("詳しい設定"),
            panel.transform,
            panel.transform.childCount);
        var advancedHeaderRect = advancedHeader.transform;
        SetLayoutHeight(advancedHeaderRect, ChromaKeySectionHeaderHeight, 0f);

        _chromaCheckAdvancedContentRoot = CreateRuntimeVerticalGroup(
            "ChromaKeyCheckAdvancedContent",
            panel.transform,
            advancedHeaderRect.GetSiblingIndex() + 1,
            6f,
            new RectOffset(0, 0, 0, 0));

        _chromaCheckSoftnessSlider = CreateChromaSliderRow(
            "ChromaCheckSoftnessRow",
            _chromaCheckAdvancedContentRoot.transform,
            RM_Loc.T("ふちの馴染み"),
            _chromaCheckValues.softness,
            HandleChromaCheckSoftnessChanged,
            out _chromaCheckSoftnessValueText);

        _chromaCheckSpillSlider = CreateChromaSliderRow(
            "ChromaCheckSpillRow",
            _chromaCheckAdvancedContentRoot.transform,
            RM_Loc.T("緑かぶり除去"),
            _chromaCheckValues.spill,
            HandleChromaCheckSpillChanged,
            out _chromaCheckSpillValueText);

        ConfigureFoldoutButton(advancedHeaderRect, ref _chromaCheckAdvancedToggleButton, ToggleChromaKeyCheckAdvancedSection);
        // Looks up the indicator child by name. If it is missing, the plus and minus marker is
        // simply never updated.
        var advancedTitle = advancedHeaderRect.Find("Indicator");
        _chromaCheckAdvancedToggleIndicator = advancedTitle != null
            ? advancedTitle.GetComponent<TMP_Text>()
            : null;

        // The footer row holds the save and close buttons, centred, and each button fills its
        // share of the row's width.
        var footer = new GameObject(
            "Footer",
            typeof(RectTransform),
            typeof(LayoutElement),
            typeof(HorizontalLayoutGroup));
        footer.transform.SetParent(panel.transform, false);
        var footerLayout = footer.GetComponent<LayoutElement>();
        footerLayout.preferredHeight = 42f;
        var footerRow = footer.GetComponent<HorizontalLayoutGroup>();
        footerRow.spacing = 8f;
        footerRow.childAlignment = TextAnchor.MiddleCenter;
        footerRow.childControlWidth = true;
        footerRow.childControlHeight = true;
        footerRow.childForceExpandWidth = true;
        footerRow.childForceExpandHeight = false;
        CreateRuntimeSmallButton(
            "SaveButton",
            RM_Loc.T("保存して閉じる"),
            footer.transform,
            new Color32(0x25, 0x71, 0x65, 0xff),
            Color.white,
            SaveChromaKeyCheckSettings,
            200f,
            40f);
        CreateRuntimeSmallButton(
            "CloseButton",
            RM_Loc.T("閉じる"),
            footer.transform,
            new Color32(0xee, 0xf3, 0xf1, 0xff),
            new Color32(0x25, 0x71, 0x65, 0xff),
            CloseChromaKeyCheckPopup,
            PoseAdjustmentScrollMinHeight,
            40f);

        // The popup is hidden and cached only after every part is built. OpenChromaKeyCheckPopup
        // activates it.
        popupRoot.SetActive(false);
        _chromaCheckPopup = popupRoot;
    }

    /// <summary>
    /// Created lazily and cached, so every build reuses one texture. Point filtering keeps the
    /// square edges sharp, and Repeat wrap lets the uvRect tile it.
    /// </summary>
    private Texture2D EnsureChromaCheckerTexture()
    {
        if (_chromaCheckerTexture != null)
            return _chromaCheckerTexture;

        _chromaCheckerTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
        {
            name = "ChromaKeyCheckerTexture",
            filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Repeat,
        };
        var light = new Color32(0xe4, 0xe8, 0xea, 0xff);
        var dark = new Color32(0xc6, 0xcd, 0xd1, 0xff);
        // Pixels are laid out light, dark, dark, light, so opposite corners match and the tiles
        // form a checkerboard.
        _chromaCheckerTexture.SetPixels32(new[] { light, dark, dark, light });
        _chromaCheckerTexture.Apply(false, false);
        return _chromaCheckerTexture;
    }

    /// <summary>
    /// Errors are caught and logged here because the caller discards this task with Forget. The
    /// cancellation token fires when this component is destroyed.
    /// </summary>
    private async UniTaskVoid SyncChromaKeyOverrideToCloudAsync()
    {
        try
        {
            _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
            if (_currentCreatedCharacter == null)
                return;

            // Saves the resolved character locally before checking the API, so it is stored
            // locally even when cloud sync is unavailable.
            RM_MeshySave.UpsertCreatedCharacter(_currentCreatedCharacter);

            var apiConfig = BuildSetupJobApiConfig();
            if (!RM_CloudAituberCharacterService.CanUseAppApi(apiConfig))
            {
                Debug.Log("[VTuberModelCreate] クロマキー設定はローカルへ保存しました。API未接続のためクラウド同期は未実行です。");
                return;
            }

            // Uploads only the character's preset states, which is where the per-video chroma
            // override travels.
            await RM_CloudAituberCharacterService.SaveCreatedCharacterPresetStatesOnlyAsync(
                apiConfig,
                _currentCreatedCharacter,
                this.GetCancellationTokenOnDestroy());
            // Runs only after the upload completes without an exception. A cancellation or failure
            // skips it and goes to the catch blocks instead.
            RM_MeshySave.UpsertCreatedCharacter(_currentCreatedCharacter);
            Debug.Log("[VTuberModelCreate] クロマキー設定をクラウドへ同期しました。");
        }
        catch (OperationCanceledException)
        {
            Debug.LogWarning("[VTuberModelCreate] クロマキー設定のクラウド同期がキャンセルされました。");
        }
        catch (Exception ex)
        {
            Debug.LogWarning(
                $"[VTuberModelCreate] クロマキー設定のクラウド同期に失敗しました: {ex.Message}");
        }
    }
}
