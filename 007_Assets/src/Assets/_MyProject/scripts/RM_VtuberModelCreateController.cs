/*
 * Builds and runs a runtime popup that saves, lists, applies and deletes snapshots of the
 * streaming preview's character placement: upper-body offsets and scale, yaw, pitch, and arm and
 * head pose offsets. EnsurePositionHistoryButton puts an opening button into the streaming
 * settings card after the offset button row. The popup is built once under a parent canvas and is
 * then only shown or hidden. Opening it, saving and deleting each rebuild the list from
 * RM_MeshySave, in reverse of stored order. Applying an entry feeds its values to
 * _streamingPreviewUi as preview values, and RecordPositionHistoryForOffsetSave lets the
 * offset-save flow append an auto-named snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Can be called repeatedly. It reuses a button that already has the history name and creates
    /// one only when none is found, then reparents, repositions, relayouts and rewires it each
    /// time. It does nothing when the settings card cannot be resolved.
    /// </summary>
    private void EnsurePositionHistoryButton()
    {
        Transform settingsCard = ResolveStreamingSettingsCard();
        if (settingsCard == null)
        {
            return;
        }

        Transform offsetRow = FindDescendant(settingsCard, StreamingOffsetButtonsRowName);
        // Looking the button up by name first keeps repeated calls from adding duplicate buttons
        // to the card.
        Transform historyButtonTransform = FindDescendant(settingsCard, StreamingPositionHistoryButtonName);
        if (historyButtonTransform == null)
        {
            Button historyButton = CreateRuntimeSmallButton(
                StreamingPositionHistoryButtonName,
                RM_Loc.T("位置の保存履歴"),
                settingsCard,
                new Color32(238, 243, 241, 255),
                new Color32(37, 113, 101, 255),
                OpenPositionHistoryPopup,
                200f,
                46f);
            historyButtonTransform = historyButton.transform;
        }

        // A button found by name may sit below the card rather than directly in it. Making it a
        // direct child is what makes the sibling index below meaningful next to the offset row.
        if (historyButtonTransform.parent != settingsCard)
        {
            historyButtonTransform.SetParent(settingsCard, false);
        }
        if (offsetRow != null && offsetRow.parent == settingsCard)
        {
            // Places the button directly after the offset row. For example, a row at sibling index
            // 3 puts the button at index 4. This happens only when the row is itself a direct
            // child of the card.
            historyButtonTransform.SetSiblingIndex(offsetRow.GetSiblingIndex() + 1);
        }

        LayoutElement historyLayout = historyButtonTransform.GetComponent<LayoutElement>();
        if (historyLayout == null)
        {
            historyLayout = historyButtonTransform.gameObject.AddComponent<LayoutElement>();
        }
        // A value of -1 leaves min and preferred width unset on the LayoutElement, so
        // flexibleWidth 1 decides the width and the button stretches across the card. Only the
        // height is fixed at 46.
        historyLayout.minWidth = -1f;
        historyLayout.preferredWidth = -1f;
        historyLayout.flexibleWidth = 1f;
        historyLayout.preferredHeight = 46f;

        _positionHistoryButton = historyButtonTransform.GetComponent<Button>();
        if (_positionHistoryButton != null)
        {
            // Clearing before adding keeps repeated calls from stacking duplicate runtime click
            // listeners, so one click opens the popup once.
            _positionHistoryButton.onClick.RemoveAllListeners();
            _positionHistoryButton.onClick.AddListener(OpenPositionHistoryPopup);
        }
    }

    /// <summary>
    /// Requires the preview UI, because saving and applying read and write its values. The list is
    /// rebuilt on every open so that entries added elsewhere, such as by the offset save, show up.
    /// </summary>
    private void OpenPositionHistoryPopup()
    {
        if (_streamingPreviewUi == null)
        {
            SetStatus(
                RM_Loc.T("配信プレビューを読み込んでから位置履歴を利用してください。"),
                RM_Loc.T("未接続"));
            return;
        }

        BuildPositionHistoryPopupIfNeeded();
        // Building leaves the popup null when no canvas was found, so there is nothing to show.
        if (_positionHistoryPopup == null)
        {
            return;
        }

        _positionHistoryPopup.SetActive(true);
        RebuildPositionHistoryList();
    }

    /// <summary>
    /// Hides the popup rather than destroying it, so the built hierarchy and any text typed into
    /// the name field survive until the next open.
    /// </summary>
    private void ClosePositionHistoryPopup()
    {
        if (_positionHistoryPopup != null)
        {
            _positionHistoryPopup.SetActive(false);
        }
    }

    /// <summary>
    /// Builds the whole popup hierarchy once: a full-screen dimming backdrop that closes the popup
    /// on click, and a centred panel holding the title, a note, the save row, the scrolling list
    /// and a close button. _positionHistoryPopup is assigned only at the very end, so an early
    /// return leaves it null and a later open tries again.
    /// </summary>
    private void BuildPositionHistoryPopupIfNeeded()
    {
        if (_positionHistoryPopup != null)
        {
            return;
        }

        Canvas canvas = ResolveRuntimePopupCanvas();
        if (canvas == null)
        {
            return;
        }

        GameObject root = new GameObject(
            "PositionHistoryPopup",
            typeof(RectTransform),
            typeof(Image),
            typeof(Button));
        root.transform.SetParent(canvas.transform, false);
        // Being the last sibling makes the popup draw above the canvas's other children.
        root.transform.SetAsLastSibling();
        RectTransform rootRect = (RectTransform)root.transform;
        // Stretched anchors with zero offsets make the backdrop cover the whole canvas, so it
        // catches clicks anywhere outside the panel.
        rootRect.anchorMin = Vector2.zero;
        rootRect.anchorMax = Vector2.one;
        rootRect.offsetMin = Vector2.zero;
        rootRect.offsetMax = Vector2.zero;
        root.GetComponent<Image>().color = new Color32(8, 11, 12, 142);
        root.GetComponent<Button>().onClick.AddListener(ClosePositionHistoryPopup);

        GameObject panel = new GameObject(
            "Panel",
            typeof(RectTransform),
            typeof(Image),
            typeof(VerticalLayoutGroup));
        panel.transform.SetParent(root.transform, false);
        RectTransform panelRect = (RectTransform)panel.transform;
        panelRect.anchorMin = new Vector2(0.5f, 0.5f);
        panelRect.anchorMax = new Vector2(0.5f, 0.5f);
        panelRect.pivot = new Vector2(0.5f, 0.5f);
        panelRect.sizeDelta = new Vector2(VideoGenerationPreviewSurfaceHeight, 600f);
        panelRect.anchoredPosition = Vector2.zero;
        Image panelImage = panel.GetComponent<Image>();
        panelImage.sprite = FindRuntimeRoundRectSprite(streamingPresetButtonRoot);
        // Sliced drawing is used only when a rounded sprite was found; without one, Simple draws a
        // plain tinted rectangle. The same choice repeats for every image built here.
        panelImage.type = panelImage.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        panelImage.color = new Color32(247, 250, 249, 255);
        // The panel's Image is a raycast target. Without a click handler of its own, a click on
        // the panel would pass up to the backdrop's Button and close the popup. The inert button
        // added here absorbs such clicks instead.
        BlockPopupBackdropClicks(panel);

        VerticalLayoutGroup panelLayout = panel.GetComponent<VerticalLayoutGroup>();
        panelLayout.padding = new RectOffset(18, 18, 16, 16);
        panelLayout.spacing = 10f;
        panelLayout.childControlWidth = true;
        panelLayout.childControlHeight = true;
        panelLayout.childForceExpandWidth = true;
        panelLayout.childForceExpandHeight = false;

        TMP_Text title = CreateRuntimeText("Title", panel.transform, RM_Loc.T("位置の保存履歴"), VideoUsageTextLabelHeight, new Color32(33, 36, 41, 255), FontStyles.Bold);
        title.textWrappingMode = TextWrappingModes.NoWrap;

        TMP_Text note = CreateRuntimeText(
            "Note",
            panel.transform,
            RM_Loc.T("現在のキャラ位置(ポーズ微調整含む)を名前を付けて保存し、どの背景でも呼び出せます。適用後に「位置保存」で背景ごとに確定できます。"),
            12f,
            new Color32(110, 118, 126, 255));
        note.textWrappingMode = TextWrappingModes.Normal;

        GameObject saveRow = new GameObject(
            "SaveRow",
            typeof(RectTransform),
            typeof(LayoutElement),
            typeof(HorizontalLayoutGroup));
        saveRow.transform.SetParent(panel.transform, false);
        saveRow.GetComponent<LayoutElement>().preferredHeight = 40f;
        HorizontalLayoutGroup saveRowLayout = saveRow.GetComponent<HorizontalLayoutGroup>();
        saveRowLayout.spacing = 8f;
        saveRowLayout.childControlWidth = true;
        saveRowLayout.childControlHeight = true;
        saveRowLayout.childForceExpandWidth = false;
        saveRowLayout.childForceExpandHeight = false;

        // In the save row, the name input takes the flexible width and the save button keeps a
        // fixed width of 150.
        _positionHistoryNameInput = CreatePositionHistoryNameInput(saveRow.transform);
        CreateRuntimeSmallButton(
            "SaveButton",
            RM_Loc.T("現在の位置を保存"),
            saveRow.transform,
            new Color32(37, 113, 101, 255),
            Color.white,
            SaveCurrentPositionToHistory,
            150f,
            40f);

        GameObject scrollObject = new GameObject(
            "HistoryListScroll",
            typeof(RectTransform),
            typeof(Image),
            typeof(LayoutElement),
            typeof(ScrollRect));
        scrollObject.transform.SetParent(panel.transform, false);
        LayoutElement scrollLayout = scrollObject.GetComponent<LayoutElement>();
        // A minimum of 200 together with flexibleHeight 1 lets the list take whatever panel height
        // the fixed-height rows leave over.
        scrollLayout.minHeight = 200f;
        scrollLayout.flexibleHeight = 1f;
        Image scrollImage = scrollObject.GetComponent<Image>();
        scrollImage.sprite = FindRuntimeRoundRectSprite(panel.transform);
        scrollImage.type = scrollImage.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        scrollImage.color = new Color32(246, 248, 248, 255);

        GameObject viewport = new GameObject(
            StreamingPresetViewportName,
            typeof(RectTransform),
            typeof(Image),
            typeof(RectMask2D));
        viewport.transform.SetParent(scrollObject.transform, false);
        RectTransform viewportRect = viewport.GetComponent<RectTransform>();
        viewportRect.anchorMin = Vector2.zero;
        viewportRect.anchorMax = Vector2.one;
        viewportRect.offsetMin = new Vector2(8f, 8f);
        // The 24-unit right inset leaves room for the vertical scrollbar created below; the other
        // sides are inset by 8.
        viewportRect.offsetMax = new Vector2(-24f, -8f);
        // This Image is almost fully transparent but still a raycast target, so a drag on an empty
        // part of the viewport still scrolls the list. RectMask2D clips rows to the viewport.
        viewport.GetComponent<Image>().color = new Color(1f, 1f, 1f, 0.01f);

        GameObject content = new GameObject(
            "Content",
            typeof(RectTransform),
            typeof(VerticalLayoutGroup),
            typeof(ContentSizeFitter));
        content.transform.SetParent(viewport.transform, false);
        RectTransform contentRect = content.GetComponent<RectTransform>();
        // Anchoring to the top edge with a top pivot, plus the ContentSizeFitter's preferred
        // height, makes the content grow downward as rows are added. That growth is what gives the
        // ScrollRect something to scroll.
        contentRect.anchorMin = new Vector2(0f, 1f);
        contentRect.anchorMax = new Vector2(1f, 1f);
        contentRect.pivot = new Vector2(0.5f, 1f);
        contentRect.anchoredPosition = Vector2.zero;
        contentRect.sizeDelta = Vector2.zero;
        VerticalLayoutGroup contentLayout = content.GetComponent<VerticalLayoutGroup>();
        contentLayout.spacing = 6f;
        contentLayout.childControlWidth = true;
        contentLayout.childControlHeight = true;
        contentLayout.childForceExpandWidth = true;
        contentLayout.childForceExpandHeight = false;
        content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        ScrollRect scrollRect = scrollObject.GetComponent<ScrollRect>();
        scrollRect.viewport = viewportRect;
        scrollRect.content = contentRect;
        scrollRect.horizontal = false;
        scrollRect.vertical = true;
        // Clamped stops the list from being dragged past its first or last row.
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.verticalScrollbar = CreateRuntimeVerticalScrollbar(scrollObject.transform);
        scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        scrollRect.verticalScrollbarSpacing = 2f;
        // The content transform becomes the list root, which RebuildPositionHistoryList clears and
        // fills.
        _positionHistoryListRoot = content.transform;

        LayoutElement closeLayout = CreateRuntimeSmallButton(
            "CloseButton",
            RM_Loc.T("閉じる"),
            panel.transform,
            new Color32(238, 243, 241, 255),
            new Color32(37, 113, 101, 255),
            ClosePositionHistoryPopup,
            200f,
            40f).GetComponent<LayoutElement>();
        // GetComponent returns null if the created button carries no LayoutElement, so the stretch
        // is only applied when one exists.
        if (closeLayout != null)
        {
            closeLayout.flexibleWidth = 1f;
        }

        // The popup starts hidden; OpenPositionHistoryPopup activates it after building.
        root.SetActive(false);
        _positionHistoryPopup = root;
    }

    /// <summary>
    /// Builds a TMP_InputField from plain objects: a background image and a text area inset by 10
    /// horizontally and 4 vertically. The text area holds a placeholder and a text child, both
    /// stretched to fill it. The text area is the field's viewport, and its RectMask2D clips long
    /// names. Line breaks are disabled.
    /// </summary>
    private TMP_InputField CreatePositionHistoryNameInput(Transform parent)
    {
        GameObject inputObject = new GameObject(
            "PositionHistoryNameInput",
            typeof(RectTransform),
            typeof(Image),
            typeof(TMP_InputField),
            typeof(LayoutElement));
        inputObject.transform.SetParent(parent, false);
        LayoutElement inputLayout = inputObject.GetComponent<LayoutElement>();
        inputLayout.preferredHeight = 40f;
        inputLayout.flexibleWidth = 1f;
        Image inputImage = inputObject.GetComponent<Image>();
        inputImage.sprite = FindRuntimeRoundRectSprite(parent);
        inputImage.type = inputImage.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        inputImage.color = new Color32(248, 250, 250, 255);

        GameObject textArea = new GameObject("TextArea", typeof(RectTransform), typeof(RectMask2D));
        textArea.transform.SetParent(inputObject.transform, false);
        RectTransform textAreaRect = textArea.GetComponent<RectTransform>();
        textAreaRect.anchorMin = Vector2.zero;
        textAreaRect.anchorMax = Vector2.one;
        textAreaRect.offsetMin = new Vector2(10f, 4f);
        textAreaRect.offsetMax = new Vector2(-10f, -4f);

        TMP_Text placeholderText = CreateRuntimeText(
            "Placeholder",
            textArea.transform,
            RM_Loc.T("例: 正面デフォルト"),
            14f,
            new Color32(150, 158, 165, 255));
        StretchRuntimeTextToParent(placeholderText);

        TMP_Text inputText = CreateRuntimeText(
            "Text",
            textArea.transform,
            string.Empty,
            14f,
            new Color32(33, 36, 41, 255));
        StretchRuntimeTextToParent(inputText);

        TMP_InputField input = inputObject.GetComponent<TMP_InputField>();
        input.textViewport = textAreaRect;
        input.textComponent = inputText;
        input.placeholder = placeholderText;
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.contentType = TMP_InputField.ContentType.Standard;
        return input;
    }

    /// <summary>
    /// Clears every row and recreates the list from storage. Destroy is deferred to the end of the
    /// frame, so childCount stays the same while the loop runs.
    /// </summary>
    private void RebuildPositionHistoryList()
    {
        if (_positionHistoryListRoot == null)
        {
            return;
        }

        for (int i = _positionHistoryListRoot.childCount - 1; i >= 0; i--)
        {
            UnityEngine.Object.Destroy(_positionHistoryListRoot.GetChild(i).gameObject);
        }

        // An empty history shows a single hint line instead of rows.
        List<RM_MeshySave.StreamingPositionHistoryEntry> entries = RM_MeshySave.LoadStreamingPositionHistory();
        if (entries.Count == 0)
        {
            CreateRuntimeText(
                "Empty",
                _positionHistoryListRoot,
                RM_Loc.T("保存済みの位置履歴はまだありません。"),
                12f,
                new Color32(110, 118, 126, 255));
            return;
        }

        // AsEnumerable selects LINQ's Reverse, which yields a reversed sequence. List<T>.Reverse
        // would instead reorder the loaded list in place and return nothing. For example, stored
        // A, B, C is shown as C, B, A.
        foreach (RM_MeshySave.StreamingPositionHistoryEntry entry in entries.AsEnumerable().Reverse())
        {
            BuildPositionHistoryRow(entry);
        }
    }

    /// <summary>
    /// Each row holds a label column on the left (bold name, then date) and fixed 64-wide Apply and
    /// Delete buttons. The lambdas capture this row's entry, so each button acts only on its own
    /// entry.
    /// </summary>
    private void BuildPositionHistoryRow(RM_MeshySave.StreamingPositionHistoryEntry entry)
    {
        GameObject row = new GameObject(
            "PositionHistoryRow",
            typeof(RectTransform),
            typeof(Image),
            typeof(LayoutElement),
            typeof(HorizontalLayoutGroup));
        row.transform.SetParent(_positionHistoryListRoot, false);
        row.GetComponent<LayoutElement>().preferredHeight = 46f;
        Image rowImage = row.GetComponent<Image>();
        rowImage.sprite = FindRuntimeRoundRectSprite(_positionHistoryListRoot);
        rowImage.type = rowImage.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        rowImage.color = Color.white;

        HorizontalLayoutGroup rowLayout = row.GetComponent<HorizontalLayoutGroup>();
        rowLayout.padding = new RectOffset(12, 8, 0, 0);
        rowLayout.spacing = 8f;
        rowLayout.childAlignment = TextAnchor.MiddleLeft;
        rowLayout.childControlWidth = true;
        rowLayout.childControlHeight = true;
        rowLayout.childForceExpandWidth = false;
        rowLayout.childForceExpandHeight = false;

        GameObject labels = new GameObject(
            "Labels",
            typeof(RectTransform),
            typeof(LayoutElement),
            typeof(VerticalLayoutGroup));
        labels.transform.SetParent(row.transform, false);
        // flexibleWidth 1 gives the label column all the width the two fixed buttons leave free.
        labels.GetComponent<LayoutElement>().flexibleWidth = 1f;
        VerticalLayoutGroup labelLayout = labels.GetComponent<VerticalLayoutGroup>();
        labelLayout.childAlignment = TextAnchor.MiddleLeft;
        labelLayout.childControlWidth = true;
        labelLayout.childControlHeight = true;
        labelLayout.childForceExpandWidth = true;
        labelLayout.childForceExpandHeight = false;

        TMP_Text nameText = CreateRuntimeText(
            "Name",
            labels.transform,
            entry.name,
            14f,
            new Color32(33, 36, 41, 255),
            FontStyles.Bold);
        nameText.textWrappingMode = TextWrappingModes.NoWrap;
        // Keeps long names on a single line and truncates them with an ellipsis, so the row height
        // stays at 46.
        nameText.overflowMode = TextOverflowModes.Ellipsis;

        CreateRuntimeText(
            "Date",
            labels.transform,
            FormatPositionHistoryDate(entry.createdAtIso),
            11f,
            new Color32(110, 118, 126, 255));

        CreateRuntimeSmallButton(
            "ApplyButton",
            RM_Loc.T("適用"),
            row.transform,
            new Color32(37, 113, 101, 255),
            Color.white,
            () =>
            {
                // Applying also closes the popup so the user can see the repositioned character at
                // once.
                ApplyPositionHistoryEntry(entry);
                ClosePositionHistoryPopup();
            },
            64f,
            32f);

        CreateRuntimeSmallButton(
            "DeleteButton",
            RM_Loc.T("削除"),
            row.transform,
            new Color32(215, 103, 83, 255),
            Color.white,
            () => ConfirmDeletePositionHistoryEntry(entry),
            64f,
            32f);
    }

    /// <summary>
    /// Parses the stored ISO text with the invariant culture. RoundtripKind keeps a trailing Z or
    /// offset as UTC or Local. Text without zone information parses as Unspecified, which
    /// ToLocalTime treats as UTC. The "M/d H:mm" pattern gives month, day, hour and minutes without
    /// leading zeros. Null or unparseable text yields an empty string, so the row shows no date.
    /// </summary>
    private static string FormatPositionHistoryDate(string iso)
    {
        DateTime parsed;
        if (!DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out parsed))
        {
            return string.Empty;
        }

        return parsed.ToLocalTime().ToString("M/d H:mm");
    }

    private void SaveCurrentPositionToHistory()
    {
        if (_streamingPreviewUi == null)
        {
            SetStatus(
                RM_Loc.T("配信プレビューを読み込んでから位置を保存してください。"),
                RM_Loc.T("未接続"));
            return;
        }

        // The name is the trimmed input and may be empty; the status message uses the name on the
        // returned entry, not this local one.
        string name = _positionHistoryNameInput != null && _positionHistoryNameInput.text != null
            ? _positionHistoryNameInput.text.Trim()
            : string.Empty;
        RM_MeshySave.StreamingPositionHistoryEntry saved =
            RM_MeshySave.AddStreamingPositionHistoryEntry(BuildCurrentPositionHistoryEntry(name));
        // A null result from storage means the save failed. The typed name is cleared only on
        // success, so after a failure it stays in the field for a retry.
        if (saved == null)
        {
            SetStatus(
                RM_Loc.T("位置履歴の保存に失敗しました。"),
                RM_Loc.T("保存失敗"));
            return;
        }

        if (_positionHistoryNameInput != null)
        {
            _positionHistoryNameInput.text = string.Empty;
        }
        RebuildPositionHistoryList();
        SetStatus(
            RM_Loc.T("位置履歴「{0}」を保存しました。", saved.name),
            RM_Loc.T("履歴保存"));
    }

    /// <summary>
    /// Snapshots the preview's current values into a new entry. It dereferences _streamingPreviewUi
    /// without a check, so callers must verify it first, as both callers here do.
    /// </summary>
    private RM_MeshySave.StreamingPositionHistoryEntry BuildCurrentPositionHistoryEntry(string name)
    {
        return new RM_MeshySave.StreamingPositionHistoryEntry
        {
            name = name,
            upperBodyVerticalBias = _streamingPreviewUi.CurrentUpperBodyVerticalBias,
            upperBodyHorizontalBias = _streamingPreviewUi.CurrentUpperBodyHorizontalBias,
            upperBodyScale = _streamingPreviewUi.CurrentUpperBodyScale,
            characterYaw = _streamingPreviewUi.CurrentCharacterYaw,
            characterPitch = _streamingPreviewUi.CurrentCharacterPitch,
            armPoseLeftUpperArm = _streamingPreviewUi.CurrentArmPoseLeftUpperArm,
            armPoseLeftLowerArm = _streamingPreviewUi.CurrentArmPoseLeftLowerArm,
            armPoseRightUpperArm = _streamingPreviewUi.CurrentArmPoseRightUpperArm,
            armPoseRightLowerArm = _streamingPreviewUi.CurrentArmPoseRightLowerArm,
            armPoseHead = _streamingPreviewUi.CurrentArmPoseHead
        };
    }

    /// <summary>
    /// Used by the offset-save flow to add an auto-named snapshot: the current preset label, or a
    /// fallback text, plus the local time as "M/d H:mm". It returns false when there is no preview
    /// or storage returns null, and true only when storage returns an entry.
    /// </summary>
    private bool RecordPositionHistoryForOffsetSave()
    {
        if (_streamingPreviewUi == null)
        {
            return false;
        }

        string label = CurrentStreamingPresetLabel;
        // A null, empty or whitespace-only label falls back to the fixed text. Any other label is
        // trimmed before the time is appended after a space.
        string name = (string.IsNullOrWhiteSpace(label) ? RM_Loc.T("背景") : label.Trim()) + " " +
                      DateTime.Now.ToString("M/d H:mm", CultureInfo.InvariantCulture);
        RM_MeshySave.StreamingPositionHistoryEntry entry = BuildCurrentPositionHistoryEntry(name);
        return RM_MeshySave.AddStreamingPositionHistoryEntryIfChanged(entry) != null;
    }

    /// <summary>
    /// Pushes the stored values into the preview through its external preview methods. The vertical
    /// and horizontal biases are passed to both the offset call and the framing call, and the
    /// framing call also gets the scale. Nothing is persisted here; the status tells the user to
    /// press the position save button to confirm.
    /// </summary>
    private void ApplyPositionHistoryEntry(RM_MeshySave.StreamingPositionHistoryEntry entry)
    {
        if (_streamingPreviewUi == null || entry == null)
        {
            return;
        }

        _streamingPreviewUi.PreviewUpperBodyOffsetForExternal(entry.upperBodyVerticalBias, entry.upperBodyHorizontalBias);
        _streamingPreviewUi.PreviewUpperBodyFramingForExternal(entry.upperBodyVerticalBias, entry.upperBodyHorizontalBias, entry.upperBodyScale);
        _streamingPreviewUi.PreviewCharacterYawForExternal(entry.characterYaw);
        _streamingPreviewUi.PreviewCharacterPitchForExternal(entry.characterPitch);
        _streamingPreviewUi.PreviewArmPoseOffsetForExternal(
            entry.armPoseLeftUpperArm,
            entry.armPoseLeftLowerArm,
            entry.armPoseRightUpperArm,
            entry.armPoseRightLowerArm,
            entry.armPoseHead);
        RefreshStreamingSettingsUi();
        SetStatus(
            RM_Loc.T("位置履歴「{0}」を適用しました。確定するには「位置保存」を押してください(すべての背景に適用されます)。", entry.name),
            RM_Loc.T("履歴適用"));
    }

    /// <summary>
    /// Deletion happens only in the confirm callback of the shared choice popup. It removes the
    /// entry by id, rebuilds the list and reports the entry's name. Cancelling changes nothing.
    /// </summary>
    private void ConfirmDeletePositionHistoryEntry(RM_MeshySave.StreamingPositionHistoryEntry entry)
    {
        if (entry == null)
        {
            return;
        }

        Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("位置履歴「{0}」を削除しますか？", entry.name),
            RM_Loc.T("この操作は取り消せません。"),
            RM_Loc.T("位置の保存履歴"),
            RM_Loc.T("削除する"),
            () =>
            {
                RM_MeshySave.DeleteStreamingPositionHistoryEntry(entry.id);
                RebuildPositionHistoryList();
                SetStatus(
                    RM_Loc.T("位置履歴「{0}」を削除しました。", entry.name),
                    RM_Loc.T("履歴削除"));
            },
            RM_Loc.T("キャンセル"));
    }

    /// <summary>
    /// Destroys a row named GeneratedBackgroundDeleteRowName if one is found under either of two
    /// roots: the parent of the preset button root and the settings card. Either root may be null
    /// and is then skipped. Each FindDescendant call yields a single transform, so at most one row
    /// is removed per root.
    /// </summary>
    private void RemoveLegacyGeneratedBackgroundDeleteRow()
    {
        Transform[] searchRoots =
        {
            streamingPresetButtonRoot != null ? streamingPresetButtonRoot.parent : null,
            ResolveStreamingSettingsCard()
        };
        foreach (Transform searchRoot in searchRoots)
        {
            if (searchRoot == null)
            {
                continue;
            }

            Transform oldDeleteRow = FindDescendant(searchRoot, GeneratedBackgroundDeleteRowName);
            if (oldDeleteRow != null)
            {
                UnityEngine.Object.Destroy(oldDeleteRow.gameObject);
            }
        }
    }

    /// <summary>
    /// Turns the panel into a silent click sink. A transition of None means no tint on press,
    /// navigation None keeps keyboard and gamepad selection from landing on it, and with no
    /// listeners a click does nothing.
    /// </summary>
    private static void BlockPopupBackdropClicks(GameObject panel)
    {
        if (panel == null)
        {
            return;
        }

        Button backdropButton = panel.GetComponent<Button>();
        if (backdropButton == null)
        {
            backdropButton = panel.AddComponent<Button>();
        }
        backdropButton.transition = Selectable.Transition.None;
        backdropButton.navigation = new Navigation { mode = Navigation.Mode.None };
        backdropButton.onClick.RemoveAllListeners();
    }

    /// <summary>
    /// Prefers the canvas above this controller, counting inactive ones, then the canvas above
    /// streamingPresetButtonRoot. A null result stops the popup from being built.
    /// </summary>
    private Canvas ResolveRuntimePopupCanvas()
    {
        Canvas canvas = GetComponentInParent<Canvas>(true);
        if (canvas != null)
        {
            return canvas;
        }

        if (streamingPresetButtonRoot != null)
        {
            return streamingPresetButtonRoot.GetComponentInParent<Canvas>(true);
        }

        return null;
    }

    /// <summary>
    /// Takes the grandparent of the offset save button, that is, the card holding the button's row,
    /// when that chain exists. Otherwise it searches streamingPhaseRoot, inactive children
    /// included, for the first transform named exactly "StreamingSettingsCard" by ordinal match,
    /// and returns null if neither route finds one.
    /// </summary>
    private Transform ResolveStreamingSettingsCard()
    {
        if (streamingSaveOffsetButton != null &&
            streamingSaveOffsetButton.transform.parent != null &&
            streamingSaveOffsetButton.transform.parent.parent != null)
        {
            return streamingSaveOffsetButton.transform.parent.parent;
        }

        if (streamingPhaseRoot == null)
        {
            return null;
        }

        return streamingPhaseRoot
            .GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(x => string.Equals(x.name, "StreamingSettingsCard", StringComparison.Ordinal));
    }

}
