/*
 * Builds and repairs parts of a Unity uGUI creation screen at runtime. It looks up controls by
 * name under the screen's hierarchy and creates any that are missing: labels, multiline TMP input
 * fields, a two-button lip-sync toggle row and a background-prompt section. Each new control gets
 * a LayoutElement so the parent layout groups size it. The Ensure methods first look for a named
 * child and rebind to it, building new objects only when nothing is found, so calling them again
 * reuses what already exists. Shared state lives in cached fields such as the input references and
 * the lip-sync flag, and the button visuals are recomputed from that flag after every change. The
 * file also picks a created character's file path and maps expression labels to template keys.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Tries merged, then rigged, then gen, and skips null or whitespace values for the first two.
    /// For example, merged "  " with rigged "a.glb" returns "a.glb". gen is returned as it is, even
    /// if blank. A null character, or a null gen, yields an empty string.
    /// </summary>
    private static string ResolveCreatedCharacterPath(RM_MeshySave.CreatedCharacter character)
    {
        if (!string.IsNullOrWhiteSpace(character?.merged))
        {
            return character.merged;
        }

        if (!string.IsNullOrWhiteSpace(character?.rigged))
        {
            return character.rigged;
        }

        return character?.gen ?? string.Empty;
    }

    /// <summary>
    /// The match is exact, so any other label, including null, falls to the discard arm and returns
    /// an empty string.
    /// </summary>
    private static string ResolveExpressionTemplateKey(string label)
    {
        return label switch
        {
            "笑顔" => "smile",
            "まばたき" => "blink",
            "怒り" => "angry",
            "悲しい" => "sad",
            "驚き" => "surprised",
            "口開き" => "mouth_open",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Runs the repair steps in a fixed order. Foldout state is applied only after the foldout and
    /// chroma-key sections have been ensured, and the scroll layout is refreshed after that.
    /// </summary>
    private void RepairVideoGenerationUi()
    {
        NormalizeVideoGenerationPreviewLayout();
        EnsureVideoGenerationSettingsBodyRoot();
        RepairDropdownTemplate(streamingVideoDurationDropdown);
        EnsureStreamingGeneratedVideoListScrollView();
        EnsureVideoUsageGuideText();
        EnsureStreamingVideoUsageTextInput();
        EnsureStreamingVideoLipSyncButtons();
        EnsureVideoGenerationFoldoutSections();
        EnsureChromaKeySettingsSection();
        ApplyVideoGenerationFoldoutState();
        RefreshStreamingGeneratedVideoScrollLayout(false);
        EnsureStreamingVideoDeleteConfirmWindow();
    }

    /// <summary>
    /// Lookup has three stages: the cached field, then a named child anywhere under the search
    /// root, then a new label and input built inside InputImageCard. Every path that ends with an
    /// input passes it through UpgradeCharacterFeaturePromptInput.
    /// </summary>
    private void EnsureCharacterFeaturePromptInput()
    {
        if (characterFeaturePromptInput != null)
        {
            UpgradeCharacterFeaturePromptInput(characterFeaturePromptInput);
            return;
        }

        // Falls back to this component's own transform when generationPhaseRoot is unassigned.
        var searchRoot = generationPhaseRoot != null ? generationPhaseRoot.transform : transform;
        // Passing true includes inactive objects, so an input on a hidden panel is still found.
        // The name comparison is ordinal and case-sensitive.
        characterFeaturePromptInput = searchRoot
            .GetComponentsInChildren<TMP_InputField>(true)
            .FirstOrDefault(x => string.Equals(x.name, CharacterFeaturePromptInputName, StringComparison.Ordinal));
        if (characterFeaturePromptInput != null)
        {
            UpgradeCharacterFeaturePromptInput(characterFeaturePromptInput);
            return;
        }

        // Without the card the field stays null, so a later call will try the whole lookup again.
        var card = FindDescendant(searchRoot, "InputImageCard");
        if (card == null)
        {
            Debug.LogWarning("[VTuberModelCreate] InputImageCard が見つからないため、キャラ特徴入力欄を作成できません。");
            return;
        }

        ShrinkInputImageCardForFeaturePrompt(card);

        var inputButtons = FindDescendant(card, "InputButtons");
        // The label takes the slot InputButtons currently occupies, and the input goes one slot
        // below it. Both end up directly above the buttons. If InputButtons is absent, childCount
        // places them at the end.
        var insertIndex = inputButtons != null ? inputButtons.GetSiblingIndex() : card.childCount;
        var label = CreateRuntimeText(
            CharacterFeaturePromptLabelName,
            card,
            RM_Loc.T(@"画像が無い場合: キャラの特徴を自由入力"),
            14f,
            new Color32(37, 113, 101, 255),
            FontStyles.Bold);
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        SetRuntimePreferredHeight(label.transform, 20f);
        label.transform.SetSiblingIndex(insertIndex);

        characterFeaturePromptInput = CreateRuntimeInputField(
            CharacterFeaturePromptInputName,
            CharacterFeaturePromptPlaceholder,
            card,
            72f,
            CharacterFeaturePromptCharacterLimit);
        characterFeaturePromptInput.transform.SetSiblingIndex(insertIndex + 1);
        UpgradeCharacterFeaturePromptInput(characterFeaturePromptInput);

        // Relabels the generate button, since generation can now start from typed features as well
        // as an image.
        SetButtonText(generateImageButton, RM_Loc.T("特徴から画像生成"));

        // Forces the card's layout to be rebuilt now, so the new children are sized this frame
        // instead of on the next layout pass.
        var inputRect = card as RectTransform;
        if (inputRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(inputRect);
        }
    }

    /// <summary>
    /// Makes room for the prompt: it tightens spacing, swaps the helper for a one-line ellipsized
    /// text, fixes the InputState height, and shrinks the drop zone.
    /// </summary>
    private void ShrinkInputImageCardForFeaturePrompt(Transform card)
    {
        var cardLayout = card.GetComponent<VerticalLayoutGroup>();
        if (cardLayout != null)
        {
            cardLayout.spacing = 10f;
        }

        var helper = FindDescendant(card, "Helper");
        var helperText = helper != null ? helper.GetComponent<TMP_Text>() : null;
        if (helperText != null)
        {
            helperText.text = RM_Loc.T("正面に近い全身または上半身の画像を推奨。");
            helperText.textWrappingMode = TextWrappingModes.NoWrap;
            helperText.overflowMode = TextOverflowModes.Ellipsis;
            SetRuntimePreferredHeight(helper, InputCardHelperHeight);
        }

        SetRuntimePreferredHeight(FindDescendant(card, "InputState"), 20f);

        var dropZone = FindDescendant(card, "ImageDropZone");
        var dropZoneLayout = dropZone != null ? dropZone.GetComponent<LayoutElement>() : null;
        if (dropZoneLayout == null)
        {
            return;
        }

        // Art is rescaled only when the drop zone actually shrinks. If it was 200 high and
        // InputImageDropZoneHeight were 120, the art is scaled by 0.6. An unset height (-1) or a
        // second call, where the previous value already equals the target, skips scaling, so the
        // art is never shrunk twice.
        var previousHeight = dropZoneLayout.preferredHeight;
        dropZoneLayout.preferredHeight = InputImageDropZoneHeight;
        if (previousHeight <= InputImageDropZoneHeight)
        {
            return;
        }

        ScaleInputImagePlaceholderArt(dropZone, InputImageDropZoneHeight / previousHeight);
    }

    /// <summary>
    /// Scaling both size and anchored position keeps each art piece's placement relative to its
    /// anchor. Names that are missing or not RectTransforms are skipped.
    /// </summary>
    private static void ScaleInputImagePlaceholderArt(Transform dropZone, float scale)
    {
        foreach (var artName in InputImagePlaceholderArtNames)
        {
            if (FindDescendant(dropZone, artName) is not RectTransform art)
            {
                continue;
            }

            art.sizeDelta *= scale;
            art.anchoredPosition *= scale;
        }

        // The text labels are not scaled. They are moved to fixed y offsets and given smaller
        // fixed font sizes instead.
        if (FindDescendant(dropZone, "DropLabel") is RectTransform label)
        {
            label.anchoredPosition = new Vector2(label.anchoredPosition.x, FoldoutIndicatorFontSize);
            var labelText = label.GetComponent<TMP_Text>();
            if (labelText != null)
            {
                labelText.fontSize = 16f;
            }
        }

        if (FindDescendant(dropZone, "DropDetail") is RectTransform detail)
        {
            detail.anchoredPosition = new Vector2(detail.anchoredPosition.x, 10f);
            var detailText = detail.GetComponent<TMP_Text>();
            if (detailText != null)
            {
                detailText.fontSize = 12f;
            }
        }
    }

    /// <summary>
    /// A null target is ignored. A LayoutElement is added when missing, so parent layout groups
    /// honour the height.
    /// </summary>
    private static void SetRuntimePreferredHeight(Transform target, float preferredHeight)
    {
        if (target == null)
        {
            return;
        }

        var layoutElement = target.GetComponent<LayoutElement>();
        if (layoutElement == null)
        {
            layoutElement = target.gameObject.AddComponent<LayoutElement>();
        }

        layoutElement.preferredHeight = preferredHeight;
    }

    /// <summary>
    /// Builds a complete TMP input: a background Image, a masked text area inset by the padding,
    /// and stretched text and placeholder children. The result is multiline, with Enter inserting a
    /// newline.
    /// </summary>
    private TMP_InputField CreateRuntimeInputField(
        string name,
        string placeholderText,
        Transform parent,
        float preferredHeight,
        int characterLimit,
        float fontSize = 15f,
        float horizontalPadding = 14f,
        float verticalPadding = 10f)
    {
        var inputObject = new GameObject(
            name,
            typeof(RectTransform));
        // 子要素を作る前に非アクティブ化して TMP 標準の OnEnable 初期化を後回しにする。
        inputObject.SetActive(false);
        inputObject.transform.SetParent(parent, false);
        var image = inputObject.AddComponent<Image>();
        var input = inputObject.AddComponent<TMP_InputField>();
        var layoutElement = inputObject.AddComponent<LayoutElement>();
        // Sliced drawing is used only when a rounded sprite was found; otherwise the Image falls
        // back to Simple.
        image.sprite = FindRuntimeRoundRectSprite(parent);
        image.type = image.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        image.color = new Color32(244, 248, 247, 255);
        layoutElement.preferredHeight = preferredHeight;
        layoutElement.flexibleWidth = 1f;

        var textArea = new GameObject(
            "Text Area",
            typeof(RectTransform),
            typeof(RectMask2D));
        textArea.transform.SetParent(inputObject.transform, false);

        var area = textArea.GetComponent<RectTransform>();
        area.anchorMin = Vector2.zero;
        area.anchorMax = Vector2.one;
        // With the default padding, text is inset 14 units from the left and right edges and 10
        // from the top and bottom. RectMask2D clips anything outside that area.
        area.offsetMin = new Vector2(horizontalPadding, verticalPadding);
        area.offsetMax = new Vector2(-horizontalPadding, -verticalPadding);

        var text = CreateRuntimeText(
            "Text",
            textArea.transform,
            string.Empty,
            fontSize,
            new Color32(33, 36, 41, 255));
        StretchRuntimeInputFieldText(text, TextAlignmentOptions.TopLeft);

        var placeholder = CreateRuntimeText(
            "Placeholder",
            textArea.transform,
            placeholderText,
            fontSize,
            new Color32(150, 158, 166, 255));
        StretchRuntimeInputFieldText(placeholder, TextAlignmentOptions.TopLeft);

        input.targetGraphic = image;
        input.textComponent = text;
        input.placeholder = placeholder;
        input.lineType = TMP_InputField.LineType.MultiLineNewline;
        input.characterLimit = characterLimit;
        input.onFocusSelectAll = false;
        // Keeps typed text when the field is hidden and shown again. richText off means tags typed
        // by the user appear literally.
        input.resetOnDeActivation = false;
        input.richText = false;
        input.textViewport = area;
        input.scrollSensitivity = FoldoutIndicatorFontSize;
        // Reactivated only after textComponent, placeholder and viewport are wired, and the paste
        // helper is attached to the fully set-up field.
        inputObject.SetActive(true);
        RM_TmpInputPasteHelper.Attach(input, HandleInputPasteOutcome);
        return input;
    }

    /// <summary>
    /// A positive limit below CharacterFeaturePromptCharacterLimit is raised to it. A limit of 0,
    /// which TMP treats as unlimited, is left as is, as is any larger limit.
    /// </summary>
    private void UpgradeCharacterFeaturePromptInput(TMP_InputField input)
    {
        if (input == null)
        {
            return;
        }

        if (input.characterLimit > 0 && input.characterLimit < CharacterFeaturePromptCharacterLimit)
        {
            input.characterLimit = CharacterFeaturePromptCharacterLimit;
        }

        var sprite = FindRuntimeRoundRectSprite(input.transform);
        AttachPasteButtonToPreviousSiblingLabel(input, sprite);
    }

    /// <summary>
    /// Fills the parent with zero offsets, so the text area's padding alone sets the margins. Any
    /// LayoutElement on the text is destroyed, which Unity defers to the end of the frame.
    /// </summary>
    private static void StretchRuntimeInputFieldText(TMP_Text text, TextAlignmentOptions alignment)
    {
        var rect = text.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        text.alignment = alignment;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.raycastTarget = false;
        var layout = text.GetComponent<LayoutElement>();
        if (layout != null)
        {
            Destroy(layout);
        }
    }

    /// <summary>
    /// An existing guide is reused and only rebound to localization. A new one is appended at the
    /// end of the settings card.
    /// </summary>
    private void EnsureVideoUsageGuideText()
    {
        var card = FindVideoGenerationRect("VideoGenerationSettingsCard");
        if (card == null)
        {
            return;
        }

        var existing = FindDescendant(card, VideoUsageGuideTextName);
        if (existing != null)
        {
            BindVideoUsageGuideText(existing.GetComponent<TMP_Text>());
            return;
        }

        var guide = CreateRuntimeText(
            VideoUsageGuideTextName,
            card,
            VideoUsageGuideMessage,
            12f,
            new Color32(92, 96, 104, 255),
            FontStyles.Normal);
        BindVideoUsageGuideText(guide);
        guide.textWrappingMode = TextWrappingModes.Normal;
        // In a LayoutElement, -1 means unset, so the guide's height follows the wrapped text's own
        // preferred height.
        SetRuntimePreferredHeight(guide.transform, -1f);
    }

    /// <summary>
    /// Runs for both reused and new guides, so the localization component and its source message
    /// are present either way.
    /// </summary>
    private static void BindVideoUsageGuideText(TMP_Text target)
    {
        if (target == null)
        {
            return;
        }

        var localized = target.GetComponent<RM_LocalizedText>();
        if (localized == null)
        {
            localized = target.gameObject.AddComponent<RM_LocalizedText>();
        }

        // The source is set to VideoUsageGuideMessage on every call.
        localized.SetSource(VideoUsageGuideMessage);
    }

    /// <summary>
    /// When the input already exists, the field is filled only if it is still null, so an assigned
    /// reference is never replaced. The label is created only together with a new input and is
    /// added first, so it sits above it.
    /// </summary>
    private void EnsureStreamingVideoUsageTextInput()
    {
        var card = FindVideoGenerationRect("VideoGenerationSettingsCard");
        if (card == null)
        {
            return;
        }

        var existing = FindDescendant(card, StreamingVideoUsageTextInputName);
        if (existing != null)
        {
            if (streamingVideoUsageTextInput == null)
            {
                streamingVideoUsageTextInput = existing.GetComponent<TMP_InputField>();
            }

            return;
        }

        var label = CreateRuntimeText(
            VideoUsageTextLabelName,
            card,
            RM_Loc.T("どんなときに再生される？(用途)"),
            15f,
            new Color32(33, 36, 41, 255),
            FontStyles.Bold);
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        SetRuntimePreferredHeight(label.transform, VideoUsageTextLabelHeight);

        streamingVideoUsageTextInput = CreateRuntimeInputField(
            StreamingVideoUsageTextInputName,
            VideoUsageTextPlaceholder,
            card,
            VideoUsageTextInputHeight,
            StreamingVideoUsageTextCharacterLimit);
    }

    /// <summary>
    /// A row that has no On button is treated as an older layout and replaced with a fresh one. The
    /// buttons are then looked up, given exactly one script listener each, and redrawn from the
    /// current flag.
    /// </summary>
    private void EnsureStreamingVideoLipSyncButtons()
    {
        var card = FindVideoGenerationRect("VideoGenerationSettingsCard");
        if (card == null)
        {
            return;
        }

        var existingRow = FindDescendant(card, StreamingVideoLipSyncRowName);
        if (existingRow != null && existingRow.Find(StreamingVideoLipSyncOnButtonName) == null)
        {
            // Destroy is deferred until the end of the frame, so the renamed object no longer
            // matches the row name in lookups made before then.
            existingRow.name = "StreamingVideoLipSyncRow_legacy";
            Destroy(existingRow.gameObject);
            existingRow = null;
        }

        var row = existingRow != null ? existingRow : CreateStreamingVideoLipSyncRow(card);
        _streamingVideoLipSyncOnButton = FindStreamingVideoLipSyncButton(row, StreamingVideoLipSyncOnButtonName);
        _streamingVideoLipSyncOffButton = FindStreamingVideoLipSyncButton(row, StreamingVideoLipSyncOffButtonName);

        RewireStreamingVideoLipSyncButton(_streamingVideoLipSyncOnButton, true);
        RewireStreamingVideoLipSyncButton(_streamingVideoLipSyncOffButton, false);
        RefreshStreamingVideoLipSyncButtons();
    }

    /// <summary>
    /// childControlWidth is false, so each button keeps the width passed here (64 and 72), while
    /// the row controls heights. Their click callbacks are later cleared and replaced by
    /// RewireStreamingVideoLipSyncButton.
    /// </summary>
    private Transform CreateStreamingVideoLipSyncRow(RectTransform settingsCard)
    {
        var rowObject = new GameObject(
            StreamingVideoLipSyncRowName,
            typeof(RectTransform),
            typeof(LayoutElement),
            typeof(HorizontalLayoutGroup));
        rowObject.transform.SetParent(settingsCard, false);
        var layout = rowObject.GetComponent<LayoutElement>();
        layout.preferredHeight = 32f;
        var row = rowObject.GetComponent<HorizontalLayoutGroup>();
        row.spacing = 8f;
        row.childAlignment = TextAnchor.MiddleLeft;
        row.childControlWidth = false;
        row.childControlHeight = true;
        row.childForceExpandWidth = false;
        row.childForceExpandHeight = false;

        var label = CreateRuntimeText(
            "Label",
            rowObject.transform,
            RM_Loc.T("口パク"),
            15f,
            new Color32(33, 36, 41, 255),
            FontStyles.Bold);
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        SetRuntimePreferredHeight(label.transform, 24f);

        CreateRuntimeSmallButton(
            StreamingVideoLipSyncOnButtonName,
            RM_Loc.T("する"),
            rowObject.transform,
            new Color32(238, 243, 241, 255),
            new Color32(33, 36, 41, 255),
            () => SetStreamingVideoLipSync(true),
            64f,
            HeadPoseOffsetMax);
        CreateRuntimeSmallButton(
            StreamingVideoLipSyncOffButtonName,
            RM_Loc.T("しない"),
            rowObject.transform,
            new Color32(238, 243, 241, 255),
            new Color32(33, 36, 41, 255),
            () => SetStreamingVideoLipSync(false),
            72f,
            HeadPoseOffsetMax);
        return rowObject.transform;
    }

    /// <summary>
    /// Transform.Find only searches direct children of the row. A null row or a missing child
    /// yields null.
    /// </summary>
    private static Button FindStreamingVideoLipSyncButton(Transform row, string buttonName)
    {
        var child = row != null ? row.Find(buttonName) : null;
        return child != null ? child.GetComponent<Button>() : null;
    }

    private void RewireStreamingVideoLipSyncButton(Button button, bool enabled)
    {
        if (button == null)
        {
            return;
        }

        // RemoveAllListeners clears listeners added from script, so repeated Ensure calls leave
        // only one such handler on each button.
        button.onClick.RemoveAllListeners();
        button.onClick.AddListener(() => SetStreamingVideoLipSync(enabled));
    }

    /// <summary>
    /// The flag is the only state that matters. The buttons are redrawn from it, so exactly one of
    /// them looks selected.
    /// </summary>
    private void SetStreamingVideoLipSync(bool enabled)
    {
        _streamingVideoLipSyncEnabled = enabled;
        RefreshStreamingVideoLipSyncButtons();
    }

    private void RefreshStreamingVideoLipSyncButtons()
    {
        ApplyLipSyncButtonVisual(_streamingVideoLipSyncOnButton, _streamingVideoLipSyncEnabled);
        ApplyLipSyncButtonVisual(_streamingVideoLipSyncOffButton, !_streamingVideoLipSyncEnabled);
    }

    /// <summary>
    /// Selected buttons get a teal fill and white text, unselected ones a light fill and dark text.
    /// The cast to Color gives both ternary branches the same type.
    /// </summary>
    private static void ApplyLipSyncButtonVisual(Button button, bool selected)
    {
        if (button == null)
        {
            return;
        }

        if (button.targetGraphic is Image image)
        {
            image.color = selected
                ? new Color32(37, 113, 101, 255)
                : new Color32(238, 243, 241, 255);
        }

        var text = button.GetComponentInChildren<TMP_Text>(true);
        if (text != null)
        {
            text.color = selected ? Color.white : (Color)new Color32(33, 36, 41, 255);
        }
    }

    /// <summary>
    /// Places the background section directly after the preset button row inside its parent panel,
    /// and creates the section the first time.
    /// </summary>
    private void EnsureBackgroundGenerationSection()
    {
        if (streamingPresetButtonRoot == null || streamingPresetButtonRoot.parent == null)
        {
            return;
        }

        var statePanel = streamingPresetButtonRoot.parent;
        var presetRow = streamingPresetButtonRoot.parent == statePanel ? streamingPresetButtonRoot : null;

        // The section may be found deeper in the panel. It is only repositioned when it is a
        // direct child of the panel.
        var section = FindDescendant(statePanel, BackgroundGenerationSectionName);
        if (section == null)
        {
            var insertIndex = (presetRow != null && presetRow.parent == statePanel)
                ? presetRow.GetSiblingIndex() + 1
                : statePanel.childCount;
            section = CreateBackgroundGenerationSection(statePanel, insertIndex);
        }
        else if (section.parent == statePanel)
        {
            if (presetRow != null && presetRow.parent == statePanel)
            {
                var targetIndex = presetRow.GetSiblingIndex();
                var currentIndex = section.GetSiblingIndex();
                // When the section sits before the row, moving it to the row's index puts it just
                // after the row, because removing it shifts the row up one. For example, section 2
                // with row 5 moves to 5 and the row becomes 4. Section 7 with row 5 moves to 6.
                var desiredIndex = currentIndex < targetIndex ? targetIndex : targetIndex + 1;
                if (currentIndex != desiredIndex)
                {
                    section.SetSiblingIndex(desiredIndex);
                }
            }
            else
            {
                // With no usable preset row, the section is kept as the panel's last child.
                section.SetSiblingIndex(statePanel.childCount - 1);
            }
        }

        // References are refreshed on every call. If a child is missing, its field is set to null.
        var prompt = FindDescendant(section, BackgroundPromptInputName);
        _backgroundPromptInput = prompt != null ? prompt.GetComponent<TMP_InputField>() : null;
        var generateButtonTransform = FindDescendant(section, GenerateBackgroundButtonName);
        _generateBackgroundButton = generateButtonTransform != null
            ? generateButtonTransform.GetComponent<Button>()
            : null;
        if (_generateBackgroundButton != null)
        {
            // The listener is replaced, not added to. Forget starts the UniTask without awaiting
            // it, so the click returns at once.
            _generateBackgroundButton.onClick.RemoveAllListeners();
            _generateBackgroundButton.onClick.AddListener(() => GenerateBackgroundImageAsync().Forget());
        }
    }

    private Transform CreateBackgroundGenerationSection(Transform card, int siblingIndex)
    {
        var sectionObject = new GameObject(
            BackgroundGenerationSectionName,
            typeof(RectTransform),
            typeof(VerticalLayoutGroup));
        sectionObject.transform.SetParent(card, false);
        // After SetParent the section is the last child. Clamping keeps the requested index
        // between 0 and that last slot, so an index equal to the old childCount simply leaves it
        // at the end.
        sectionObject.transform.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, Mathf.Max(0, card.childCount - 1)));

        var layout = sectionObject.GetComponent<VerticalLayoutGroup>();
        layout.spacing = 6f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        var label = CreateRuntimeText(
            "BackgroundGenerationLabel",
            sectionObject.transform,
            RM_Loc.T(@"背景をAI生成"),
            15f,
            new Color32(33, 36, 41, 255),
            FontStyles.Bold);
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        SetRuntimePreferredHeight(label.transform, 24f);

        var promptObject = new GameObject(
            BackgroundPromptInputName,
            typeof(RectTransform),
            typeof(Image),
            typeof(TMP_InputField),
            typeof(LayoutElement));
        promptObject.transform.SetParent(sectionObject.transform, false);
        promptObject.GetComponent<LayoutElement>().preferredHeight = 36f;
        var promptImage = promptObject.GetComponent<Image>();
        promptImage.sprite = FindRuntimeRoundRectSprite(card);
        promptImage.type = promptImage.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        promptImage.color = new Color32(248, 250, 250, 255);

        var textArea = new GameObject(
            "TextArea",
            typeof(RectTransform),
            typeof(RectMask2D));
        textArea.transform.SetParent(promptObject.transform, false);
        var area = textArea.GetComponent<RectTransform>();
        area.anchorMin = Vector2.zero;
        area.anchorMax = Vector2.one;
        area.offsetMin = new Vector2(10f, 4f);
        area.offsetMax = new Vector2(StreamingHorizontalBiasMin, -4f);

        var placeholder = CreateRuntimeText(
            "Placeholder",
            textArea.transform,
            RM_Loc.T(@"例: 夕暮れの海辺、桜が舞う和室、近未来の都市"),
            14f,
            new Color32(150, 158, 165, 255));
        StretchRuntimeTextToParent(placeholder);
        var text = CreateRuntimeText(
            "Text",
            textArea.transform,
            string.Empty,
            14f,
            new Color32(33, 36, 41, 255));
        StretchRuntimeTextToParent(text);

        var input = promptObject.GetComponent<TMP_InputField>();
        input.textViewport = area;
        input.textComponent = text;
        input.placeholder = placeholder;
        // Unlike the inputs built by CreateRuntimeInputField, the background prompt is
        // single-line, so Enter does not add a newline.
        input.lineType = TMP_InputField.LineType.SingleLine;
        input.contentType = TMP_InputField.ContentType.Standard;

        var button = CreateRuntimeSmallButton(
            GenerateBackgroundButtonName,
            RM_Loc.T(@"背景を生成"),
            sectionObject.transform,
            new Color32(37, 113, 101, 255),
            Color.white,
            () => GenerateBackgroundImageAsync().Forget(),
            150f,
            40f);
        // flexibleWidth lets the generate button take the section's spare width.
        var buttonLayout = button.GetComponent<LayoutElement>();
        if (buttonLayout != null)
        {
            buttonLayout.flexibleWidth = 1f;
        }

        return sectionObject.transform;
    }

    /// <summary>
    /// Used for the single-line prompt. Text is vertically centred, left aligned, unwrapped and cut
    /// with an ellipsis when too long.
    /// </summary>
    private static void StretchRuntimeTextToParent(TMP_Text text)
    {
        if (text == null)
        {
            return;
        }

        var rect = text.rectTransform;
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        text.overflowMode = TextOverflowModes.Ellipsis;
    }
}
