/*
 * Swaps the streaming screen's background preset row for a compact picker (thumbnail, name and a
 * choose button), and builds a modal popup that lists every preset returned by the streaming
 * preview UI. Clicking a row selects that preset through the preview UI and closes the popup.
 * Generated rows can be deleted after a confirmation. A separate button imports a PNG or JPEG from
 * disk: the image is centre-cropped to 16:9, resized, saved as a PNG, registered in RM_MeshySave
 * and added to the preview UI. The popup is built once and its list is rebuilt each time it opens,
 * so additions and deletions show up.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using SFB;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Syncs the compact picker row with the preview UI's current preset id, matched
    /// case-insensitively. The label text is set even when the preview UI or the row root is
    /// missing, but the name and thumbnail are only updated after EnsureStreamingPresetPickerRow
    /// has confirmed the row's children exist.
    /// </summary>
    private void RefreshStreamingPresetPickerDisplay()
    {
        if (streamingPresetLabelText != null)
        {
            streamingPresetLabelText.text = RM_Loc.T("背景プリセット");
        }

        if (_streamingPreviewUi == null || streamingPresetButtonRoot == null)
        {
            return;
        }

        // This may destroy the old list children and create the thumbnail, label and button on
        // first use. It also refreshes the cached _presetPickerThumbnailImage and
        // _presetPickerNameLabel references that are used below.
        if (!EnsureStreamingPresetPickerRow())
        {
            return;
        }

        var options = _streamingPreviewUi.GetStreamingPresetOptions();
        var selectedOption = options.FirstOrDefault(item =>
            string.Equals(item.id, _streamingPreviewUi.CurrentPresetId, StringComparison.OrdinalIgnoreCase));
        // A blank id counts as no match, so an unknown or empty CurrentPresetId shows the
        // "unselected" label and the neutral thumbnail.
        var hasOption = !string.IsNullOrWhiteSpace(selectedOption.id);

        if (_presetPickerNameLabel != null)
        {
            _presetPickerNameLabel.text = hasOption && !string.IsNullOrWhiteSpace(selectedOption.label)
                ? RM_Loc.T(selectedOption.label)
                : RM_Loc.T("背景未選択");
        }

        if (_presetPickerThumbnailImage != null)
        {
            var sprite = hasOption ? selectedOption.thumbnail : null;
            _presetPickerThumbnailImage.type = Image.Type.Simple;
            _presetPickerThumbnailImage.sprite = sprite;
            _presetPickerThumbnailImage.preserveAspect = sprite != null;
            // A sprite is drawn untinted (white). An option with no sprite shows its flat
            // thumbnailColor. With no match, the same light grey used for unselected popup rows is
            // shown.
            _presetPickerThumbnailImage.color = hasOption
                ? (sprite != null ? Color.white : selectedOption.thumbnailColor)
                : (Color)new Color32(238, 243, 241, 255);
        }
    }

    // 配信画面の「背景プリセット」行をサムネ＋名称＋選択ボタンの構成に差し替える。
    // 古いプリセットボタンとスクロールは取り除き、足りない子だけを作る。
    private bool EnsureStreamingPresetPickerRow()
    {
        if (streamingPresetButtonRoot == null)
        {
            return false;
        }

        // The row used to be a scrolling button list, so its ScrollRect is disabled at once and
        // then destroyed so it stops driving layout.
        var listScroll = streamingPresetButtonRoot.GetComponent<ScrollRect>();
        if (listScroll != null)
        {
            listScroll.enabled = false;
            Destroy(listScroll);
        }

        var viewport = FindDirectChild(streamingPresetButtonRoot, StreamingPresetViewportName);
        if (viewport != null)
        {
            Destroy(viewport.gameObject);
        }

        // Iterates backwards so removing children does not shift the indices still to be visited.
        // Only children whose names start with the old per-preset prefix are removed.
        for (var i = streamingPresetButtonRoot.childCount - 1; i >= 0; i--)
        {
            var child = streamingPresetButtonRoot.GetChild(i);
            if (child != null && child.name.StartsWith("StreamingPreset_", StringComparison.Ordinal))
            {
                Destroy(child.gameObject);
            }
        }

        // Reuses existing layout components instead of adding duplicates, so calling this on every
        // refresh leaves one LayoutElement and one HorizontalLayoutGroup on the root.
        var rootLayout = streamingPresetButtonRoot.GetComponent<LayoutElement>();
        if (rootLayout == null)
        {
            rootLayout = streamingPresetButtonRoot.gameObject.AddComponent<LayoutElement>();
        }
        rootLayout.preferredHeight = StreamingPresetPickerRowHeight;

        var rootHorizontal = streamingPresetButtonRoot.GetComponent<HorizontalLayoutGroup>();
        if (rootHorizontal == null)
        {
            rootHorizontal = streamingPresetButtonRoot.gameObject.AddComponent<HorizontalLayoutGroup>();
        }
        rootHorizontal.spacing = 8f;
        rootHorizontal.childAlignment = TextAnchor.MiddleCenter;
        // The root controls child sizes but does not force expansion. The thumbnail and button
        // keep their preferred widths, and the label's flexibleWidth of 1 takes the remaining
        // space.
        rootHorizontal.childControlWidth = true;
        rootHorizontal.childControlHeight = true;
        rootHorizontal.childForceExpandWidth = false;
        rootHorizontal.childForceExpandHeight = false;

        // Each child is looked up by name first and only created when missing, so repeated calls
        // reuse the same three objects.
        var thumbnail = FindDirectChild(streamingPresetButtonRoot, StreamingPresetPickerThumbnailName);
        if (thumbnail == null)
        {
            var go = new GameObject(StreamingPresetPickerThumbnailName,
                typeof(RectTransform), typeof(Image), typeof(LayoutElement));
            go.transform.SetParent(streamingPresetButtonRoot, false);
            var layout = go.GetComponent<LayoutElement>();
            layout.preferredWidth = 88f;
            layout.preferredHeight = 50f;
            thumbnail = go.transform;
        }

        var nameLabel = FindDirectChild(streamingPresetButtonRoot, StreamingPresetPickerNameLabelName);
        if (nameLabel == null)
        {
            var text = CreateRuntimeText(
                StreamingPresetPickerNameLabelName,
                streamingPresetButtonRoot,
                string.Empty,
                14f,
                new Color32(33, 36, 41, 255),
                FontStyles.Bold);
            // The name stays on one line and long names end in an ellipsis rather than pushing the
            // button out of the row.
            text.alignment = TextAlignmentOptions.Left;
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            text.GetComponent<LayoutElement>().flexibleWidth = 1f;
            SetRuntimePreferredHeight(text.transform, HeadPoseOffsetMax);
            nameLabel = text.transform;
        }

        var pickerButton = FindDirectChild(streamingPresetButtonRoot, StreamingPresetPickerButtonName);
        if (pickerButton == null)
        {
            var button = CreateRuntimeSmallButton(
                StreamingPresetPickerButtonName,
                RM_Loc.T("背景を選ぶ"),
                streamingPresetButtonRoot,
                new Color32(37, 113, 101, 255),
                Color.white,
                OpenStreamingPresetPickerPopup,
                124f,
                46f);
            pickerButton = button.transform;
        }

        // Whatever listeners the button already had are cleared and a single open handler is
        // added. A reused button therefore never opens the popup more than once per click.
        var pickerButtonComponent = pickerButton.GetComponent<Button>();
        if (pickerButtonComponent != null)
        {
            pickerButtonComponent.onClick.RemoveAllListeners();
            pickerButtonComponent.onClick.AddListener(OpenStreamingPresetPickerPopup);
        }

        // These cached references are what RefreshStreamingPresetPickerDisplay writes to; they are
        // only valid after this method returns true.
        _presetPickerThumbnailImage = thumbnail.GetComponent<Image>();
        _presetPickerNameLabel = nameLabel.GetComponent<TMP_Text>();
        return true;
    }

    // プリセット選択ポップアップを開く。
    private void OpenStreamingPresetPickerPopup()
    {
        // If no canvas can be resolved, nothing is built and _presetPickerPopup stays null, so the
        // method returns and a later click tries the build again.
        BuildStreamingPresetPickerPopupIfNeeded();
        if (_presetPickerPopup == null)
        {
            return;
        }

        _presetPickerPopup.SetActive(true);
        // The list is rebuilt after activation so each opening reflects presets added or removed
        // since the last time.
        RebuildStreamingPresetPickerList();
    }

    private void CloseStreamingPresetPickerPopup()
    {
        if (_presetPickerPopup != null)
        {
            _presetPickerPopup.SetActive(false);
        }
    }

    // ポップアップ本体を初回だけ作る（以降は中の一覧だけ作り直す）。
    private void BuildStreamingPresetPickerPopupIfNeeded()
    {
        // The popup object is the build-once marker. Once it exists, only
        // RebuildStreamingPresetPickerList changes its contents.
        if (_presetPickerPopup != null)
        {
            return;
        }

        var canvas = ResolveRuntimePopupCanvas();
        if (canvas == null)
        {
            return;
        }

        // 全画面の半透明ボックス（外側クリックで閉じる用）
        var popup = new GameObject(StreamingPresetPickerPopupName,
            typeof(RectTransform), typeof(Image), typeof(Button));
        // Making the popup the canvas's last child draws it above the canvas's existing siblings.
        popup.transform.SetParent(canvas.transform, false);
        popup.transform.SetAsLastSibling();

        // Zero offsets on full-stretch anchors make the dim backdrop cover the whole canvas, and
        // its Button closes the popup on any click that lands on it.
        var popupRect = (RectTransform)popup.transform;
        popupRect.anchorMin = Vector2.zero;
        popupRect.anchorMax = Vector2.one;
        popupRect.offsetMin = Vector2.zero;
        popupRect.offsetMax = Vector2.zero;

        var popupImage = popup.GetComponent<Image>();
        popupImage.color = new Color32(8, 11, 12, 142);
        popup.GetComponent<Button>().onClick.AddListener(CloseStreamingPresetPickerPopup);

        // 本体パネル
        var panel = new GameObject("Panel",
            typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
        panel.transform.SetParent(popup.transform, false);

        var panelRect = (RectTransform)panel.transform;
        panelRect.anchorMin = new Vector2(0.5f, 0.5f);
        panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        panelRect.pivot = new Vector2(0.5f, 0.5f);
        // A fixed 640 by 620 panel is centred on the canvas regardless of screen size.
        panelRect.sizeDelta = new Vector2(640f, 620f);
        panelRect.anchoredPosition = Vector2.zero;

        var panelImage = panel.GetComponent<Image>();
        panelImage.sprite = FindRuntimeRoundRectSprite(streamingPresetButtonRoot);
        // Sliced mode is only used when a rounded sprite was found, because slicing needs a
        // sprite; otherwise the panel is a plain tinted rectangle.
        panelImage.type = panelImage.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        panelImage.color = new Color32(247, 250, 249, 255);
        BlockPopupBackdropClicks(panel);

        var panelLayout = panel.GetComponent<VerticalLayoutGroup>();
        panelLayout.padding = new RectOffset(18, 18, 16, 16);
        panelLayout.spacing = 10f;
        // Children get the panel's full inner width, but keep their own preferred heights. This
        // lets the scroll area's flexibleHeight take the remaining vertical space.
        panelLayout.childControlWidth = true;
        panelLayout.childControlHeight = true;
        panelLayout.childForceExpandWidth = true;
        panelLayout.childForceExpandHeight = false;

        var title = CreateRuntimeText("Title", panel.transform, RM_Loc.T("背景を選ぶ"), 18f,
            new Color32(33, 36, 41, 255), FontStyles.Bold);
        title.textWrappingMode = TextWrappingModes.NoWrap;

        var note = CreateRuntimeText("Note", panel.transform,
            RM_Loc.T("使いたい背景の行を押すとすぐ適用されます。AI生成・読み込みで追加した背景は行の「削除」から登録を消せます。"),
            12f,
            new Color32(110, 118, 126, 255),
            FontStyles.Normal);
        note.textWrappingMode = TextWrappingModes.Normal;

        // パソコンの画像を背景として読み込むボタン
        CreateRuntimeSmallButton(
            StreamingPresetPickerImportButtonName,
            RM_Loc.T("パソコンの画像を読み込む"),
            panel.transform,
            new Color32(37, 113, 101, 255),
            Color.white,
            OnImportLocalBackgroundImageClicked,
            240f,
            42f);

        // 背景一覧（スクロール）
        var scrollRoot = new GameObject(StreamingPresetPickerListScrollName,
            typeof(RectTransform), typeof(Image), typeof(LayoutElement), typeof(ScrollRect));
        scrollRoot.transform.SetParent(panel.transform, false);

        // A minimum height of 240 keeps the list usable, and flexibleHeight of 1 lets it absorb
        // the rest of the 620-pixel panel after the title, note and buttons.
        var scrollLayout = scrollRoot.GetComponent<LayoutElement>();
        scrollLayout.minHeight = 240f;
        scrollLayout.flexibleHeight = 1f;

        var scrollImage = scrollRoot.GetComponent<Image>();
        scrollImage.sprite = FindRuntimeRoundRectSprite(panel.transform);
        scrollImage.type = scrollImage.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        scrollImage.color = new Color32(246, 248, 248, 255);

        var viewport = new GameObject(StreamingPresetViewportName,
            typeof(RectTransform), typeof(Image), typeof(RectMask2D));
        viewport.transform.SetParent(scrollRoot.transform, false);
        var viewportRect = viewport.GetComponent<RectTransform>();
        viewportRect.anchorMin = Vector2.zero;
        viewportRect.anchorMax = Vector2.one;
        viewportRect.offsetMin = new Vector2(8f, 8f);
        // The viewport is inset 8 pixels on three sides and 24 on the right, which leaves room for
        // the permanent vertical scrollbar beside the rows.
        viewportRect.offsetMax = new Vector2(-24f, -8f);
        var viewportImage = viewport.GetComponent<Image>();
        // A nearly transparent Image gives the viewport a graphic that receives pointer drags for
        // scrolling without visibly covering the list.
        viewportImage.color = new Color(1f, 1f, 1f, 0.01f);

        var content = new GameObject("Content",
            typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        content.transform.SetParent(viewport.transform, false);
        var contentRect = content.GetComponent<RectTransform>();
        // Content is anchored to the top edge and stretches horizontally, with a top pivot, so it
        // grows downward from the top of the viewport.
        contentRect.anchorMin = new Vector2(0f, 1f);
        contentRect.anchorMax = new Vector2(1f, 1f);
        contentRect.pivot = new Vector2(0.5f, 1f);
        contentRect.anchoredPosition = Vector2.zero;
        contentRect.sizeDelta = Vector2.zero;

        var contentLayout = content.GetComponent<VerticalLayoutGroup>();
        contentLayout.spacing = 8f;
        contentLayout.childControlWidth = true;
        contentLayout.childControlHeight = true;
        contentLayout.childForceExpandWidth = true;
        contentLayout.childForceExpandHeight = false;

        var fitter = content.GetComponent<ContentSizeFitter>();
        // The fitter sets the content height to the rows' total preferred height, which gives the
        // ScrollRect its scroll range.
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        var scrollRect = scrollRoot.GetComponent<ScrollRect>();
        scrollRect.viewport = viewportRect;
        scrollRect.content = contentRect;
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        // Clamped movement stops scrolling at the ends without elastic overshoot.
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.verticalScrollbar = CreateRuntimeVerticalScrollbar(scrollRoot.transform);
        scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        scrollRect.verticalScrollbarSpacing = 2f;

        // Rows are added under this transform; RebuildStreamingPresetPickerList returns early
        // while it is null.
        _presetPickerListRoot = content.transform;

        // 閉じるボタン
        CreateRuntimeSmallButton("CloseButton", RM_Loc.T("閉じる"), panel.transform,
            new Color32(238, 243, 241, 255), new Color32(33, 36, 41, 255),
            CloseStreamingPresetPickerPopup, 120f, 40f);

        // The field is assigned only after the whole hierarchy exists, and the popup starts hidden
        // until OpenStreamingPresetPickerPopup activates it.
        _presetPickerPopup = popup;
        popup.SetActive(false);
    }

    // 一覧を作り直す（開くたびに呼ぶ。生成背景の追加・削除も反映するため）。
    private void RebuildStreamingPresetPickerList()
    {
        // Both the list root, which is set when the popup is built, and the preview UI are
        // required. Without them the list is left as it is.
        if (_presetPickerListRoot == null || _streamingPreviewUi == null)
        {
            return;
        }

        // Every existing row is removed before the options are listed again, backwards so indices
        // stay valid.
        for (var i = _presetPickerListRoot.childCount - 1; i >= 0; i--)
        {
            var child = _presetPickerListRoot.GetChild(i);
            if (child != null)
            {
                Destroy(child.gameObject);
            }
        }

        // A null current id becomes empty, so no option with a real id is marked selected.
        var currentPresetId = _streamingPreviewUi.CurrentPresetId ?? string.Empty;
        foreach (var option in _streamingPreviewUi.GetStreamingPresetOptions())
        {
            BuildStreamingPresetPickerRow(option,
                string.Equals(option.id, currentPresetId, StringComparison.OrdinalIgnoreCase));
        }

        var scrollRect = _presetPickerListRoot.GetComponentInParent<ScrollRect>();
        if (scrollRect != null)
        {
            // A value of 1 is the top of a vertical ScrollRect. Stopping movement discards inertia
            // left over from the previous viewing.
            scrollRect.verticalNormalizedPosition = 1f;
            scrollRect.StopMovement();
        }
    }

    /// <summary>
    /// Builds one clickable row for a preset. The whole row is the Button and its background Image
    /// is the target graphic, so the selection colour and the click area cover the full row.
    /// </summary>
    private void BuildStreamingPresetPickerRow(RM_AituberStreamingUi.StreamingPresetOption option, bool selected)
    {
        // The id goes through SanitizeRuntimeObjectName before it becomes part of the GameObject
        // name.
        var go = new GameObject(StreamingPresetPickerRowNamePrefix + SanitizeRuntimeObjectName(option.id),
            typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        go.transform.SetParent(_presetPickerListRoot, false);

        var rootLayout = go.GetComponent<LayoutElement>();
        rootLayout.preferredHeight = 84f;

        var rootImage = go.GetComponent<Image>();
        rootImage.sprite = FindRuntimeRoundRectSprite(_presetPickerListRoot);
        rootImage.type = rootImage.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        // The selected row uses the accent colour with white text. Other rows use the light grey
        // also used by the compact picker's empty thumbnail.
        rootImage.color = selected ? new Color32(215, 103, 83, 255) : new Color32(238, 243, 241, 255);

        var rootHorizontal = go.GetComponent<HorizontalLayoutGroup>();
        rootHorizontal.padding = new RectOffset(8, 8, 8, 8);
        rootHorizontal.spacing = 10f;
        rootHorizontal.childAlignment = TextAnchor.MiddleCenter;
        rootHorizontal.childControlWidth = true;
        rootHorizontal.childControlHeight = true;
        rootHorizontal.childForceExpandWidth = false;
        rootHorizontal.childForceExpandHeight = false;

        // サムネ 112×63
        var thumbnailGo = new GameObject("Thumbnail",
            typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        thumbnailGo.transform.SetParent(go.transform, false);

        var thumbnailLayout = thumbnailGo.GetComponent<LayoutElement>();
        thumbnailLayout.preferredWidth = 112f;
        thumbnailLayout.preferredHeight = 63f;

        var thumbnailImage = thumbnailGo.GetComponent<Image>();
        thumbnailImage.type = Image.Type.Simple;
        thumbnailImage.sprite = option.thumbnail;
        // The aspect ratio is preserved only for real sprites. Without a sprite, the 112 by 63 box
        // is filled with the option's flat colour.
        thumbnailImage.preserveAspect = option.thumbnail != null;
        thumbnailImage.color = option.thumbnail != null ? Color.white : option.thumbnailColor;

        // 名称
        var nameLabel = CreateRuntimeText(
            "Name",
            go.transform,
            string.IsNullOrWhiteSpace(option.label) ? option.id : RM_Loc.T(option.label),
            14f,
            selected ? Color.white : (Color)new Color32(33, 36, 41, 255),
            FontStyles.Bold);
        // When the label is blank the raw id is shown as it is, without localisation. A non-blank
        // label goes through RM_Loc.T.
        nameLabel.alignment = TextAlignmentOptions.Left;
        nameLabel.textWrappingMode = TextWrappingModes.Normal;
        nameLabel.overflowMode = TextOverflowModes.Ellipsis;
        nameLabel.GetComponent<LayoutElement>().flexibleWidth = 1f;
        SetRuntimePreferredHeight(nameLabel.transform, 63f);

        // AI生成・読み込みで増えた背景だけ出る「削除」ボタン（組込み背景には出ない）
        if (option.isGenerated)
        {
            // Id and label are copied into locals so the delete closure captures just these two
            // values.
            var presetId = option.id;
            var presetLabel = option.label;
            CreateRuntimeSmallButton(
                "DeleteButton",
                RM_Loc.T("削除"),
                go.transform,
                new Color(0.84313726f, 0.40392157f, 0.3254902f, 0.13f),
                new Color32(215, 103, 83, 255),
                () => ConfirmDeleteGeneratedBackground(presetId, presetLabel),
                64f,
                36f);
        }

        var selectId = option.id;
        var button = go.GetComponent<Button>();
        button.targetGraphic = rootImage;
        // Selecting goes through the preview UI, then the settings UI is refreshed and the popup
        // is closed.
        button.onClick.AddListener(() =>
        {
            if (_streamingPreviewUi != null)
            {
                _streamingPreviewUi.SelectStreamingPresetForExternal(selectId);
            }
            RefreshStreamingSettingsUi();
            CloseStreamingPresetPickerPopup();
        });
    }

    /// <summary>
    /// Asks for confirmation before removing a generated preset. A blank id returns without showing
    /// any dialog.
    /// </summary>
    private void ConfirmDeleteGeneratedBackground(string presetId, string presetLabel)
    {
        if (string.IsNullOrWhiteSpace(presetId))
        {
            return;
        }

        // The callback given with the delete label does all the removal steps; the cancel choice
        // has a null callback, so cancelling changes nothing.
        Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("背景「{0}」を削除しますか？", presetLabel),
            RM_Loc.T("この背景プリセットの登録と画像ファイルを削除します。この背景で作成した動画は残ります。"),
            RM_Loc.T("生成背景の削除"),
            RM_Loc.T("削除する"),
            () =>
            {
                // 保存領域から削除してから、ランタイムの表示リストにも反映する。
                RM_MeshySave.DeleteGeneratedBackgroundPreset(presetId);
                if (_streamingPreviewUi != null)
                {
                    // Storage is cleared first, then the runtime list, and only then are the
                    // settings UI and this popup's list rebuilt, so the rebuilt rows no longer
                    // include the deleted preset.
                    _streamingPreviewUi.RemoveGeneratedBackgroundPresetForExternal(presetId);
                }
                RefreshStreamingSettingsUi();
                RebuildStreamingPresetPickerList();
                SetStatus(RM_Loc.T("生成背景「{0}」を削除しました。", presetLabel), RM_Loc.T("背景削除"));
            },
            RM_Loc.T("キャンセル"),
            null);
    }

    private void OnImportLocalBackgroundImageClicked()
    {
        // Forget runs the async import without awaiting it, so the button handler returns at once.
        ImportLocalBackgroundImageAsync().Forget();
    }
    private async UniTaskVoid ImportLocalBackgroundImageAsync()
    {
        // This flag rejects a second click while a file dialog or import is already running.
        if (_localBackgroundImportRunning)
        {
            return;
        }

        if (_streamingPreviewUi == null)
        {
            SetStatus(RM_Loc.T("配信プレビューを読み込んでから背景を追加してください。"), RM_Loc.T("未接続"));
            return;
        }

        // Set only after the preview check, and cleared in finally, so every exit from the try,
        // including an exception, re-enables importing.
        _localBackgroundImportRunning = true;
        try
        {
            var selectedPaths = await RM_RuntimeUiSupport.OpenFilePanelAsync(
                RM_Loc.T("背景にする画像を選ぶ"),
                string.Empty,
                new[]
                {
                    new ExtensionFilter("Images", "png", "jpg", "jpeg")
                },
                false);

            // A dialog closed without a choice arrives here as null, empty or blank, and is
            // reported as a cancel rather than a failure.
            if (selectedPaths == null || selectedPaths.Length == 0 || string.IsNullOrWhiteSpace(selectedPaths[0]))
            {
                SetStatus(RM_Loc.T("背景画像の読み込みをキャンセルしました。"), RM_Loc.T("キャンセル"));
                return;
            }

            var sourcePath = selectedPaths[0];
            if (!System.IO.File.Exists(sourcePath))
            {
                SetStatus(RM_Loc.T("選んだ画像が見つかりませんでした。"), RM_Loc.T("読み込み失敗"));
                return;
            }

            // The normaliser returns an empty string on any failure. The extra existence check
            // also covers a path that was returned but was never written.
            var storedPath = NormalizeImportedBackgroundImage(sourcePath);
            if (string.IsNullOrWhiteSpace(storedPath) || !System.IO.File.Exists(storedPath))
            {
                SetStatus(RM_Loc.T("画像を読み込めませんでした。PNG または JPEG の画像を選んでください。"), RM_Loc.T("読み込み失敗"));
                return;
            }

            // The saved preset gets empty strings for its last two values; only the label and
            // stored image path are supplied.
            var label = BuildImportedBackgroundLabel(sourcePath);
            var preset = RM_MeshySave.AddGeneratedBackgroundPreset(
                label,
                storedPath,
                string.Empty,
                string.Empty);
            if (preset == null)
            {
                SetStatus(RM_Loc.T("背景プリセットの保存に失敗しました。"), RM_Loc.T("読み込み失敗"));
                return;
            }

            // Storage is written before the runtime list. If the preview UI refuses the preset,
            // the saved entry is deleted again so storage does not keep a preset the UI never
            // showed.
            if (!_streamingPreviewUi.AddGeneratedBackgroundPresetForExternal(
                    preset.id,
                    preset.label,
                    preset.imagePath))
            {
                RM_MeshySave.DeleteGeneratedBackgroundPreset(preset.id);
                SetStatus(RM_Loc.T("背景プリセットへの追加に失敗しました。"), RM_Loc.T("読み込み失敗"));
                return;
            }

            // The list is rebuilt before closing so the new row is already present the next time
            // the popup opens.
            RefreshStreamingSettingsUi();
            RebuildStreamingPresetPickerList();
            CloseStreamingPresetPickerPopup();
            SetStatus(RM_Loc.T("背景「{0}」を追加しました。", preset.label), RM_Loc.T("背景追加"));
        }
        catch (Exception ex)
        {
            // Any exception from the dialog, file access or saving is logged as a warning and
            // turned into a status message, so the fire-and-forget task does not throw.
            Debug.LogWarning("[VTuberModelCreate] 背景画像の読み込みに失敗しました: " + ex.Message);
            SetStatus(RM_Loc.T("画像の読み込み中にエラーが発生しました。"), RM_Loc.T("読み込み失敗"));
        }
        finally
        {
            _localBackgroundImportRunning = false;
        }
    }

    /// <summary>
    /// Decodes an image file, centre-crops it to 16:9 on the GPU, scales it to
    /// ImportedBackgroundWidth by ImportedBackgroundHeight, and writes a PNG named by the current
    /// time to the generated backgrounds directory. It returns the path, or an empty string on
    /// failure. All temporary textures are released in finally.
    /// </summary>
    private static string NormalizeImportedBackgroundImage(string sourcePath)
    {
        Texture2D original = null;
        Texture2D normalized = null;
        RenderTexture temporaryTexture = null;
        var activeTextureChanged = false;
        RenderTexture previousActiveTexture = null;

        try
        {
            // The 2 by 2 size is a placeholder; LoadImage replaces it with the decoded image's
            // size.
            original = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            var bytes = System.IO.File.ReadAllBytes(sourcePath);
            // A false result from LoadImage means the bytes are not a supported image, and it is
            // treated the same as a zero-sized result.
            if (!ImageConversion.LoadImage(original, bytes) || original.width <= 0 || original.height <= 0)
            {
                return string.Empty;
            }

            const float targetAspect = 16f / 9f;
            var sourceAspect = original.width / (float)original.height;
            var uvScale = new Vector2(1f, 1f);
            // A wider image keeps its full height and samples a narrower band of its width. For
            // example, 2000 by 1000 has aspect 2.0, so uvScale.x is 1.7778 / 2 = 0.8889. A
            // narrower image samples part of its height. For example, 1000 by 1000 gives uvScale.y
            // = 1 / 1.7778 = 0.5625.
            if (sourceAspect > targetAspect)
            {
                uvScale.x = targetAspect / sourceAspect;
            }
            else if (sourceAspect < targetAspect)
            {
                uvScale.y = sourceAspect / targetAspect;
            }

            // The offset centres the sampled band. For the square example, the y offset is (1 -
            // 0.5625) / 2 = 0.21875, which trims equal strips from top and bottom.
            var uvOffset = new Vector2((1f - uvScale.x) * 0.5f, (1f - uvScale.y) * 0.5f);
            temporaryTexture = RenderTexture.GetTemporary(
                ImportedBackgroundWidth,
                ImportedBackgroundHeight,
                0,
                RenderTextureFormat.ARGB32);
            // Blit samples only the scaled and offset UV window of the original and stretches it
            // across the target, which performs the crop and the resize in one step.
            Graphics.Blit(original, temporaryTexture, uvScale, uvOffset);

            // ReadPixels reads from whatever RenderTexture is active, so the previous active
            // texture is saved first and the flag records that it must be restored.
            previousActiveTexture = RenderTexture.active;
            activeTextureChanged = true;
            RenderTexture.active = temporaryTexture;
            normalized = new Texture2D(
                ImportedBackgroundWidth,
                ImportedBackgroundHeight,
                TextureFormat.RGBA32,
                false);
            normalized.ReadPixels(new Rect(0, 0, ImportedBackgroundWidth, ImportedBackgroundHeight), 0, 0);
            normalized.Apply(false, false);
            // The active texture is restored as soon as the read is done. The flag is then cleared
            // so finally does not restore it a second time.
            RenderTexture.active = previousActiveTexture;
            activeTextureChanged = false;

            var directory = RM_RuntimeImageIO.EnsureDirectory(System.IO.Path.Combine("meshy", "generated_backgrounds"));
            // The file name contains the date and time down to milliseconds.
            var outputPath = System.IO.Path.Combine(
                directory,
                string.Format("imported_{0:yyyyMMdd_HHmmssfff}.png", DateTime.Now));
            System.IO.File.WriteAllBytes(outputPath, normalized.EncodeToPNG());
            return outputPath;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[VTuberModelCreate] 背景画像の正規化に失敗しました: " + ex.Message);
            return string.Empty;
        }
        finally
        {
            // This restore only runs when an exception left the temporary texture active between
            // the switch and the normal restore.
            if (activeTextureChanged)
            {
                RenderTexture.active = previousActiveTexture;
            }

            // Temporary render textures come from a pool and are handed back here on both the
            // success and failure paths.
            if (temporaryTexture != null)
            {
                RenderTexture.ReleaseTemporary(temporaryTexture);
            }

            // Both CPU textures are destroyed after the PNG bytes have been written, so only the
            // file on disk outlives this call.
            if (original != null)
            {
                Destroy(original);
            }

            if (normalized != null)
            {
                Destroy(normalized);
            }
        }
    }
}
