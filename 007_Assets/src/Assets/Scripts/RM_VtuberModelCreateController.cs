/*
 * Builds the voice-changer page of the model creation screen at runtime and inserts it into the
 * same row that holds the expression page. BuildVoicePhaseRoot creates a vertical root and a
 * horizontal workspace inside it. The workspace holds a fixed-width control card whose scroll area
 * stacks mode tabs, the preset voice list, the voice-design inputs, the A/B/C candidates with
 * training progress, and the live mic and pitch controls. BuildVoicePreviewCard then copies the
 * expression page's preview card into the workspace, and an action strip is added below. The
 * method stores the created widgets in fields so handlers elsewhere can read and update them. It
 * finishes hidden and calls the refresh methods so the UI matches current state.
 */
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.IO.Compression;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Must run after expressionPhaseRoot is assigned, because its transform is read before any
    /// null check. The arrays _voiceModelPresetPlayButtons and _voiceModelPresetUseButtons must
    /// hold at least RM_VoicePresetCatalog.Presets.Length slots, and the candidate arrays at least
    /// three, or the indexed stores below throw.
    /// </summary>
    private void BuildVoicePhaseRoot()
    {
        // The page is added beside the expression page, so it needs that page's parent. With no
        // parent the method returns before creating anything, and _voicePhaseRoot keeps whatever
        // value it had.
        Transform workspaceRow = expressionPhaseRoot.transform.parent;
        if (workspaceRow == null)
        {
            return;
        }

        // The sprite may be null. Every Image below then falls back to Image.Type.Simple instead
        // of Sliced, except the progress fill, which always uses Filled.
        Sprite roundSprite = FindRuntimeRoundRectSprite(expressionPhaseRoot.transform);
        Color white = new Color32(255, 255, 255, 255);
        Color pageBackdrop = new Color32(244, 248, 247, 255);
        Color accentGreen = new Color32(53, 145, 129, 255);
        Color accentDarkGreen = new Color32(37, 113, 101, 255);
        Color ink = new Color32(33, 36, 41, 255);
        Color subText = new Color32(92, 96, 104, 255);

        // The page sits right after the expression page in the workspace row.
        GameObject root = new GameObject(
            "VoicePhaseRoot",
            typeof(RectTransform),
            typeof(LayoutElement),
            typeof(VerticalLayoutGroup));
        root.transform.SetParent(workspaceRow, false);
        // Layout groups order children by sibling index, so the index after the expression page
        // places the voice page directly after it in the row.
        root.transform.SetSiblingIndex(expressionPhaseRoot.transform.GetSiblingIndex() + 1);

        LayoutElement rootLayout = root.GetComponent<LayoutElement>();
        // Flexible width and height of 1 let the page take the space left in the workspace row.
        rootLayout.flexibleWidth = 1f;
        rootLayout.flexibleHeight = 1f;

        VerticalLayoutGroup rootGroup = root.GetComponent<VerticalLayoutGroup>();
        rootGroup.spacing = 16f;
        rootGroup.childControlWidth = true;
        rootGroup.childControlHeight = true;
        rootGroup.childForceExpandWidth = true;
        // Force-expand height is off, so the workspace and action strip keep their preferred
        // heights instead of sharing the page height.
        rootGroup.childForceExpandHeight = false;

        // Stored before the children are built, so the page root is recorded even though its
        // contents are created later in this method.
        _voicePhaseRoot = root;

        // Workspace: left voice flow + right model preview.
        GameObject workspace = new GameObject(
            "VoiceWorkspace",
            typeof(RectTransform),
            typeof(LayoutElement),
            typeof(HorizontalLayoutGroup));
        workspace.transform.SetParent(root.transform, false);
        // The workspace height comes from the shared VideoGenerationWorkspaceHeight constant, so
        // it matches the other workspace pages that use it.
        workspace.GetComponent<LayoutElement>().preferredHeight = VideoGenerationWorkspaceHeight;

        HorizontalLayoutGroup workspaceGroup = workspace.GetComponent<HorizontalLayoutGroup>();
        workspaceGroup.spacing = 20f;
        workspaceGroup.childControlWidth = true;
        workspaceGroup.childControlHeight = true;
        // Width is not force-expanded, so the control card keeps its fixed 540 width and the
        // cloned preview card gets the rest through its own LayoutElement.
        workspaceGroup.childForceExpandWidth = false;
        workspaceGroup.childForceExpandHeight = true;

        // Left product panel.
        GameObject controlCard = new GameObject(
            "VoiceControlCard",
            typeof(RectTransform),
            typeof(Image),
            typeof(LayoutElement),
            typeof(VerticalLayoutGroup));
        controlCard.transform.SetParent(workspace.transform, false);

        Image controlImage = controlCard.GetComponent<Image>();
        controlImage.sprite = roundSprite;
        controlImage.type = roundSprite != null ? Image.Type.Sliced : Image.Type.Simple;
        controlImage.color = white;

        LayoutElement controlLayout = controlCard.GetComponent<LayoutElement>();
        // Equal min and preferred width with zero flexible width pin the card at 540 units
        // whatever the window width.
        controlLayout.minWidth = 540f;
        controlLayout.preferredWidth = 540f;
        controlLayout.flexibleWidth = 0f;

        VerticalLayoutGroup controlGroup = controlCard.GetComponent<VerticalLayoutGroup>();
        controlGroup.padding = new RectOffset(18, 18, 16, 16);
        controlGroup.spacing = 10f;
        controlGroup.childControlWidth = true;
        controlGroup.childControlHeight = true;
        controlGroup.childForceExpandWidth = true;
        controlGroup.childForceExpandHeight = false;

        GameObject controlHeader = CreateVoiceHorizontalRow("HeaderRow", controlCard.transform, 8f, 32f);
        // The title's flexible width of 1 takes the spare header width, which pushes the status
        // pill to the right edge.
        _voiceCardTitleText = CreateRuntimeText("Title", controlHeader.transform, RM_Loc.T("AIボイスチェンジャー設定"), InputCardHelperHeight, ink, FontStyles.Bold);
        _voiceCardTitleText.GetComponent<LayoutElement>().flexibleWidth = 1f;
        _voiceCardStatusPillText = CreateVoicePill(
            "StatusPill",
            controlHeader.transform,
            roundSprite,
            RM_Loc.T("未作成"),
            new Color(accentGreen.r, accentGreen.g, accentGreen.b, ModelPreviewZoomWheelStep),
            accentDarkGreen,
            StreamingVideoThumbnailWidth);

        // Scrollable setup area.
        Transform voiceSettingsContent = CreateRuntimeScrollListContent(
            "VoiceSettingsScroll",
            "VoiceSettingsContent",
            controlCard.transform,
            600f);

        // The content transform sits two levels below the scroll object, so the code walks up
        // twice to reach the scroll object's LayoutElement. The null check lets the build continue
        // when that object has none.
        LayoutElement voiceSettingsScrollLayout = voiceSettingsContent.parent.parent.GetComponent<LayoutElement>();
        if (voiceSettingsScrollLayout != null)
        {
            // A flexible height of 1 makes the scroll area absorb the card height left over after
            // the header.
            voiceSettingsScrollLayout.flexibleHeight = 1f;
            voiceSettingsScrollLayout.preferredHeight = 600f;
        }

        VerticalLayoutGroup voiceSettingsGroup = voiceSettingsContent.GetComponent<VerticalLayoutGroup>();
        if (voiceSettingsGroup != null)
        {
            voiceSettingsGroup.spacing = 10f;
            // Right padding of 10 keeps the rows clear of the scrollbar side, and the 8 units of
            // bottom padding leave room after the last section.
            voiceSettingsGroup.padding = new RectOffset(2, 10, 2, 8);
        }

        // Mode switcher: pick a fixed model voice, or custom voice-design flow.
        GameObject modeTabs = CreateVoiceHorizontalRow("VoiceModeTabRow", voiceSettingsContent, 8f, 40f);
        // The first argument picks the tab: false is the preset tab here and true is the custom
        // tab below. Clicks pass true as the second argument, while the restore call near the end
        // passes false.
        _voiceModeTabPresetButton = CreateRuntimeSmallButton(
            "PresetTabButton",
            RM_Loc.T("プリセットから選ぶ"),
            modeTabs.transform,
            accentGreen,
            Color.white,
            () => SetVoiceModeTab(false, true),
            PoseAdjustmentScrollMinHeight,
            40f);
        _voiceModeTabPresetButton.GetComponent<LayoutElement>().flexibleWidth = 1f;

        _voiceModeTabCustomButton = CreateRuntimeSmallButton(
            "CustomTabButton",
            RM_Loc.T("自分で声を作る"),
            modeTabs.transform,
            new Color32(232, 236, 239, 255),
            ink,
            () => SetVoiceModeTab(true, true),
            PoseAdjustmentScrollMinHeight,
            40f);
        _voiceModeTabCustomButton.GetComponent<LayoutElement>().flexibleWidth = 1f;

        // Preset panel: fixed model voices with individual playback and usage buttons.
        GameObject presetSection = CreateVoiceSectionBox("VoiceModelPresetSection", voiceSettingsContent, roundSprite, pageBackdrop);
        _voiceModelPresetSection = presetSection;
        SetRuntimePreferredHeight(
            CreateRuntimeText("PresetSectionTitle", presetSection.transform, RM_Loc.T("プリセットの声から選ぶ"), 15f, ink, FontStyles.Bold).transform,
            InputCardHelperHeight);
        TMP_Text presetHelper = CreateRuntimeText(
            "PresetSectionHelper",
            presetSection.transform,
            RM_Loc.T("学習済みの声をすぐに使えます（ポイント消費なし。選んだ声を初回だけ約70MBダウンロードします）。"),
            12.5f,
            subText,
            FontStyles.Normal);
        presetHelper.textWrappingMode = TextWrappingModes.Normal;
        SetRuntimePreferredHeight(presetHelper.transform, FoldoutIndicatorWidth);

        // Builds one row per catalog preset. The two button arrays are filled at the same index,
        // so slot i always belongs to Presets[i].
        for (int presetIndex = 0; presetIndex < RM_VoicePresetCatalog.Presets.Length; presetIndex++)
        {
            // A for-loop closure captures the one shared loop variable, so without this copy every
            // button would see the final index. The copy gives each row's lambdas their own index.
            int capturedPreset = presetIndex;
            RM_VoicePresetCatalog.Preset preset = RM_VoicePresetCatalog.Presets[presetIndex];
            GameObject rowObject = CreateVoiceHorizontalRow("ModelPresetRow_" + preset.id, presetSection.transform, 8f, 36f);

            TMP_Text presetLabel = CreateRuntimeText("PresetLabel", rowObject.transform, RM_Loc.T(preset.label), 13.5f, ink, FontStyles.Bold);
            presetLabel.GetComponent<LayoutElement>().flexibleWidth = 1f;

            // The play handler is started with Forget, so the click does not wait for playback.
            // Exceptions from that task go to UniTask's unhandled-exception handling rather than
            // to this caller.
            _voiceModelPresetPlayButtons[presetIndex] = CreateRuntimeSmallButton(
                "PlayButton",
                RM_Loc.T("試聴"),
                rowObject.transform,
                new Color32(232, 238, 240, 255),
                ink,
                () => PlayOrStopVoiceModelPresetAsync(capturedPreset).Forget(),
                ModelPreviewPitchMax,
                FoldoutIndicatorWidth);
            // Applying a preset is also fire-and-forget, so a second click can start before the
            // first application finishes.
            _voiceModelPresetUseButtons[presetIndex] = CreateRuntimeSmallButton(
                "UseButton",
                RM_Loc.T("この声を使う"),
                rowObject.transform,
                new Color32(230, 241, 238, 255),
                accentDarkGreen,
                () => ApplyVoiceModelPresetAsync(capturedPreset).Forget(),
                118f,
                FoldoutIndicatorWidth);
        }

        // Voice-design panel: type a voice image or choose a preset, then generate three samples.
        GameObject designSection = CreateVoiceSectionBox("VoiceDesignSection", voiceSettingsContent, roundSprite, pageBackdrop);
        _voiceDesignSection = designSection;
        _voiceDesignSectionTitleText = CreateRuntimeText("Section1Title", designSection.transform, RM_Loc.T("1. 声のイメージ設計（試聴生成）"), 15f, ink, FontStyles.Bold);
        SetRuntimePreferredHeight(_voiceDesignSectionTitleText.transform, InputCardHelperHeight);
        _voiceDesignHelperText = CreateRuntimeText(
            "Section1Helper",
            designSection.transform,
            RM_Loc.T("作りたい声の雰囲気を入力するかプリセットを選び、3つのサンプル音声を生成します。"),
            12.5f,
            subText,
            FontStyles.Normal);
        _voiceDesignHelperText.textWrappingMode = TextWrappingModes.Normal;
        SetRuntimePreferredHeight(_voiceDesignHelperText.transform, FoldoutIndicatorWidth);

        // The list is cleared before the chips are added, so a rebuild does not leave earlier
        // chips in it, and its order matches VoiceDesignPresets indices.
        _voicePresetChipButtons.Clear();
        // Lays the chips out as a 2x2 grid with index = row * 2 + col. For example, row 1, col 0
        // gives index 2. With three presets, the second row holds one chip, and any preset past
        // the fourth gets no chip.
        for (int row = 0; row < 2; row++)
        {
            GameObject chipRow = CreateVoiceHorizontalRow($"PresetRow_{row}", designSection.transform, 8f, FoldoutIndicatorWidth);
            for (int col = 0; col < 2; col++)
            {
                int index = row * 2 + col;
                // The break only leaves the column loop, so the row loop still creates the
                // remaining row objects, even when they end up empty.
                if (index >= VoiceDesignPresets.Length)
                {
                    break;
                }

                int captured = index;
                Button chip = CreateRuntimeSmallButton(
                    $"PresetChip_{index}",
                    RM_Loc.T(VoiceDesignPresets[index].label),
                    chipRow.transform,
                    new Color32(230, 241, 238, 255),
                    accentDarkGreen,
                    () => ApplyVoicePresetChip(captured),
                    120f,
                    FoldoutIndicatorWidth);
                // Each chip has a flexible width of 1, so the chips in a row share its width
                // equally.
                chip.GetComponent<LayoutElement>().flexibleWidth = 1f;
                _voicePresetChipButtons.Add(chip);
            }
        }

        // The caption input is multi-line and its placeholder gives an example of a voice
        // description. Its text is what a user fills in directly or through a preset chip.
        _voiceCaptionInput = CreateRuntimeInputField(
            "VoiceCaptionInput",
            RM_Loc.T("例: 20代前半の女性、落ち着いた優しい声、聞き取りやすく穏やかな話し方"),
            designSection.transform,
            68f,
            300,
            13.5f,
            14f,
            10f);
        // MultiLineNewline makes Enter insert a line break instead of submitting, so a long
        // description can span several lines.
        _voiceCaptionInput.lineType = TMP_InputField.LineType.MultiLineNewline;
        // HandleVoiceCaptionChanged runs on every edit, including programmatic text changes,
        // because onValueChanged fires for both.
        _voiceCaptionInput.onValueChanged.AddListener(HandleVoiceCaptionChanged);

        _voiceGeneratePreviewButton = CreateRuntimeSmallButton(
            "GenerateVoicePreviewButton",
            RM_Loc.T("サンプル音声を3つ作る"),
            designSection.transform,
            accentGreen,
            Color.white,
            () => GenerateVoicePreviewsAsync().Forget(),
            InputImageDropZoneHeightWithHistory,
            42f);
        _voiceGeneratePreviewButton.GetComponent<LayoutElement>().flexibleWidth = 1f;

        // Sample panel: audition each candidate and create the voice model from the chosen one.
        GameObject candidatesSection = CreateVoiceSectionBox("VoiceCandidatesSection", voiceSettingsContent, roundSprite, pageBackdrop);
        _voiceCandidatesSection = candidatesSection;
        _voiceCandidatesTitleText = CreateRuntimeText("Section2Title", candidatesSection.transform, RM_Loc.T("2. サンプル試聴・ボイチェンモデル作成"), 15f, ink, FontStyles.Bold);
        SetRuntimePreferredHeight(_voiceCandidatesTitleText.transform, InputCardHelperHeight);

        // The three labels line up with the fixed loop count of 3. Adding a candidate means
        // changing this array, the loop bound and every candidate array together.
        string[] labels = { "A", "B", "C" };
        for (int index = 0; index < 3; index++)
        {
            int capturedIndex = index;
            GameObject candidateRow = CreateVoiceHorizontalRow($"CandidateRow_{index}", candidatesSection.transform, 8f, 38f);
            _voiceCandidateRows[index] = candidateRow;

            // RM_Loc.T receives the label as a format argument, so candidate 1 shows "候補 B: 未生成"
            // after translation. The later refresh is what replaces this placeholder text.
            TMP_Text label = CreateRuntimeText(
                "CandidateLabel",
                candidateRow.transform,
                RM_Loc.T("候補 {0}: 未生成", labels[index]),
                13.5f,
                ink,
                FontStyles.Bold);
            label.GetComponent<LayoutElement>().flexibleWidth = 1f;
            _voiceCandidateLabels[index] = label;

            Button playButton = CreateRuntimeSmallButton(
                "PlayButton",
                RM_Loc.T("試聴"),
                candidateRow.transform,
                new Color32(232, 238, 240, 255),
                ink,
                () => PlayOrStopVoiceCandidateAsync(capturedIndex).Forget(),
                96f,
                36f);
            // The play and select buttons share the captured candidate index, so both act on the
            // same slot as the row's label.
            _voiceCandidatePlayButtons[index] = playButton;

            Button selectButton = CreateRuntimeSmallButton(
                "SelectButton",
                RM_Loc.T("選択"),
                candidateRow.transform,
                new Color32(230, 241, 238, 255),
                accentDarkGreen,
                () => SelectVoiceCandidate(capturedIndex),
                102f,
                36f);
            _voiceCandidateSelectButtons[index] = selectButton;
        }

        // Training starts through a prompt method that is fire-and-forget, so the click returns at
        // once.
        _voiceStartTrainButton = CreateRuntimeSmallButton(
            "StartVoiceTrainButton",
            RM_Loc.T("選んだ声でボイチェンモデルを作る"),
            candidatesSection.transform,
            accentDarkGreen,
            Color.white,
            () => PromptAndStartVoiceTrainingAsync().Forget(),
            260f,
            ChromaKeySectionHeaderHeight);
        _voiceStartTrainButton.GetComponent<LayoutElement>().flexibleWidth = 1f;

        // Training progress box inside the sample panel, hidden until training starts.
        _voiceTrainProgressBox = new GameObject(
            "VoiceTrainProgressBox",
            typeof(RectTransform),
            typeof(LayoutElement),
            typeof(VerticalLayoutGroup));
        _voiceTrainProgressBox.transform.SetParent(candidatesSection.transform, false);

        VerticalLayoutGroup progressGroup = _voiceTrainProgressBox.GetComponent<VerticalLayoutGroup>();
        progressGroup.spacing = 4f;
        progressGroup.childControlWidth = true;
        progressGroup.childControlHeight = true;
        progressGroup.childForceExpandWidth = true;
        progressGroup.childForceExpandHeight = false;

        GameObject progressBarBackground = new GameObject(
            "ProgressBarBg",
            typeof(RectTransform),
            typeof(Image),
            typeof(LayoutElement));
        progressBarBackground.transform.SetParent(_voiceTrainProgressBox.transform, false);
        progressBarBackground.GetComponent<LayoutElement>().preferredHeight = 12f;
        Image progressBg = progressBarBackground.GetComponent<Image>();
        progressBg.sprite = roundSprite;
        progressBg.type = roundSprite != null ? Image.Type.Sliced : Image.Type.Simple;
        progressBg.color = new Color32(220, 228, 227, 255);

        // The fill is stretched to cover the whole bar background by its anchors and zero offsets.
        // Progress is shown through fillAmount rather than by resizing the fill.
        GameObject progressBarFill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
        progressBarFill.transform.SetParent(progressBarBackground.transform, false);
        RectTransform fillRect = progressBarFill.GetComponent<RectTransform>();
        fillRect.anchorMin = Vector2.zero;
        fillRect.anchorMax = Vector2.one;
        fillRect.offsetMin = Vector2.zero;
        fillRect.offsetMax = Vector2.zero;
        _voiceTrainProgressFill = progressBarFill.GetComponent<Image>();
        _voiceTrainProgressFill.sprite = roundSprite;
        // Filled type with a horizontal method and origin 0 fills from the left. For example,
        // fillAmount 0.25 paints the left quarter of the bar, and the starting value of 0 paints
        // nothing.
        _voiceTrainProgressFill.type = Image.Type.Filled;
        _voiceTrainProgressFill.fillMethod = Image.FillMethod.Horizontal;
        _voiceTrainProgressFill.fillOrigin = 0;
        _voiceTrainProgressFill.fillAmount = 0f;
        _voiceTrainProgressFill.color = accentGreen;
        _voiceTrainProgressText = CreateRuntimeText(
            "ProgressText",
            _voiceTrainProgressBox.transform,
            string.Empty,
            12.5f,
            accentDarkGreen,
            FontStyles.Normal);
        _voiceTrainProgressText.textWrappingMode = TextWrappingModes.Normal;
        SetRuntimePreferredHeight(_voiceTrainProgressText.transform, FoldoutIndicatorWidth);
        // Deactivated after its children exist, so their components are still set up and can be
        // updated before the box is shown.
        _voiceTrainProgressBox.SetActive(false);

        // Restore the last selected tab.
        SetVoiceModeTab(PlayerPrefs.GetInt(VoiceModeTabPrefKey, 0) == 1, false);

        // The live test section is built after the tab restore, and the same section box helper
        // styles it.
        GameObject liveSection = CreateVoiceSectionBox("VoiceLiveTestSection", voiceSettingsContent, roundSprite, pageBackdrop);
        _voiceLiveSectionTitleText = CreateRuntimeText("Section3Title", liveSection.transform, RM_Loc.T("マイクテスト・調整（0pt）"), 15f, ink, FontStyles.Bold);
        SetRuntimePreferredHeight(_voiceLiveSectionTitleText.transform, InputCardHelperHeight);

        _voiceModelStateText = CreateRuntimeText("ModelStateText", liveSection.transform, RM_Loc.T("モデル状態: 未作成"), 13f, subText, FontStyles.Normal);
        _voiceModelStateText.textWrappingMode = TextWrappingModes.Normal;
        SetRuntimePreferredHeight(_voiceModelStateText.transform, 24f);

        // The button label starts at OFF. The live-controls refresh at the end of the method is
        // what brings it in line with the stored setting.
        _voiceDefaultEnabledButton = CreateRuntimeSmallButton("DefaultVoiceEnabledButton", RM_Loc.T("配信時にボイチェンを使う: OFF"), liveSection.transform, new Color32(232, 236, 239, 255), ink, ToggleDefaultVoiceChangerEnabled, 240f, 38f);
        _voiceDefaultEnabledButton.GetComponent<LayoutElement>().flexibleWidth = 1f;

        _voiceOutputDeviceLabelText = CreateRuntimeText("OutputDeviceLabel", liveSection.transform, RM_Loc.T("変換音声の出力先（OBSへ流す場合は仮想ケーブルを選択）"), 12.5f, subText, FontStyles.Bold);
        SetRuntimePreferredHeight(_voiceOutputDeviceLabelText.transform, 20f);

        GameObject outputDeviceRow = CreateVoiceHorizontalRow("OutputDeviceRow", liveSection.transform, 8f, 38f);
        // The dropdown clone may be null. In that case no dropdown is shown, but the refresh
        // button is still created in the same row.
        _voiceOutputDeviceDropdown = CreateRuntimeDropdownClone("VoiceOutputDeviceDropdown", outputDeviceRow.transform);
        if (_voiceOutputDeviceDropdown != null)
        {
            // The clone's existing LayoutElement is reused when it has one, so a duplicate
            // component is not added.
            LayoutElement dropdownLayout = _voiceOutputDeviceDropdown.TryGetComponent(out LayoutElement existingDropdownLayout) ?
                existingDropdownLayout : _voiceOutputDeviceDropdown.gameObject.AddComponent<LayoutElement>();
            dropdownLayout.flexibleWidth = 1f;
            dropdownLayout.preferredHeight = 38f;
            // Assigning a new event drops any listeners the clone carried over, so a change calls
            // only HandleVoiceOutputDeviceChanged.
            _voiceOutputDeviceDropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
            _voiceOutputDeviceDropdown.onValueChanged.AddListener(HandleVoiceOutputDeviceChanged);
        }

        // The refresh button calls RefreshVoiceOutputDeviceDropdown directly to search for output
        // devices again.
        _voiceRefreshOutputDevicesButton = CreateRuntimeSmallButton(
            "RefreshOutputDevicesButton",
            RM_Loc.T("再検索"),
            outputDeviceRow.transform,
            new Color32(230, 241, 238, 255),
            accentDarkGreen,
            RefreshVoiceOutputDeviceDropdown,
            86f,
            38f);

        // The monitor and mic-test toggles share one row at equal flexible width, so they split
        // its width evenly.
        GameObject monitorRow = CreateVoiceHorizontalRow("MonitorAndTestRow", liveSection.transform, 8f, 40f);
        _voiceMonitorToggleButton = CreateRuntimeSmallButton("VoiceMonitorToggleButton", RM_Loc.T("自分の声を聞く: OFF"), monitorRow.transform, new Color32(232, 236, 239, 255), ink, ToggleVoiceMonitorEnabled, 180f, 40f);
        _voiceMonitorToggleButton.GetComponent<LayoutElement>().flexibleWidth = 1f;

        _voiceMicTestButton = CreateRuntimeSmallButton("VoiceMicTestButton", RM_Loc.T("マイクテスト: OFF"), monitorRow.transform, new Color32(232, 236, 239, 255), ink, ToggleVoiceMicTest, 180f, 40f);
        _voiceMicTestButton.GetComponent<LayoutElement>().flexibleWidth = 1f;

        _voiceMicTestInfoText = CreateRuntimeText(
            "MicTestInfoText",
            liveSection.transform,
            RM_Loc.T("マイクテストをONにすると、自分の声をリアルタイム変換して右のモデルの口パクと合わせて確認できます。"),
            12f,
            subText,
            FontStyles.Normal);
        _voiceMicTestInfoText.textWrappingMode = TextWrappingModes.Normal;
        SetRuntimePreferredHeight(_voiceMicTestInfoText.transform, 32f);

        _voiceTuningPresetLabelText = CreateRuntimeText("VoiceTuningPresetLabel", liveSection.transform, RM_Loc.T("声の高さの合わせ方（自動ピッチ合わせ推奨）"), 12.5f, subText, FontStyles.Bold);
        SetRuntimePreferredHeight(_voiceTuningPresetLabelText.transform, 20f);

        // The auto-pitch toggle starts with the ON label and accent colors. The refresh at the end
        // can relabel it from stored state.
        _voiceAutoPitchToggleButton = CreateRuntimeSmallButton(
            "VoiceAutoPitchToggleButton",
            RM_Loc.T("自動ピッチ合わせ: ON"),
            liveSection.transform,
            accentGreen,
            Color.white,
            ToggleVoiceAutoPitchEnabled,
            240f,
            36f);
        _voiceAutoPitchToggleButton.GetComponent<LayoutElement>().flexibleWidth = 1f;

        GameObject tuningPresetRow = CreateVoiceHorizontalRow("VoiceTuningPresetRow", liveSection.transform, 8f, 36f);
        // The recommended preset passes true with an offset of 0 to turn auto pitch on. The two
        // gender presets pass false with fixed offsets of +15 and -14, which lie inside the
        // slider's -24 to 24 range.
        _voicePresetNeutralButton = CreateRuntimeSmallButton(
            "PresetAutoRecommendedButton",
            RM_Loc.T("自動合わせ (推奨)"),
            tuningPresetRow.transform,
            new Color32(230, 241, 238, 255),
            accentDarkGreen,
            () => ApplyVoiceTuningPreset(true, 0f),
            150f,
            36f);
        // Flex weights of 1.15, 1 and 1 split the spare row width in that ratio. For example, 63
        // units of spare width gives about 23, 20 and 20.
        _voicePresetNeutralButton.GetComponent<LayoutElement>().flexibleWidth = 1.15f;
        _voicePresetMaleToFemaleButton = CreateRuntimeSmallButton(
            "PresetMaleToFemaleButton",
            RM_Loc.T("男声→女声 (+15)"),
            tuningPresetRow.transform,
            new Color(accentGreen.r, accentGreen.g, accentGreen.b, ModelPreviewZoomWheelStep),
            accentDarkGreen,
            () => ApplyVoiceTuningPreset(false, 15f),
            140f,
            36f);
        _voicePresetMaleToFemaleButton.GetComponent<LayoutElement>().flexibleWidth = 1f;
        _voicePresetFemaleToMaleButton = CreateRuntimeSmallButton(
            "PresetFemaleToMaleButton",
            RM_Loc.T("女声→男声 (-14)"),
            tuningPresetRow.transform,
            new Color(accentGreen.r, accentGreen.g, accentGreen.b, ModelPreviewZoomWheelStep),
            accentDarkGreen,
            () => ApplyVoiceTuningPreset(false, -14f),
            140f,
            36f);
        _voicePresetFemaleToMaleButton.GetComponent<LayoutElement>().flexibleWidth = 1f;

        // The slider covers -24 to 24, labeled in semitones, and the out parameters return its
        // label and value texts for later updates.
        _voicePitchSlider = CreateRuntimeSliderRowClone(
            "VoicePitchSliderRow",
            liveSection.transform,
            RM_Loc.T("自動ピッチ微調整（半音）"),
            -24f,
            24f,
            out _voicePitchLabelText,
            out _voicePitchValueText);
        if (_voicePitchSlider != null)
        {
            // Replacing the event removes any listener copied with the cloned row, so only
            // HandleVoicePitchSliderChanged reacts to the slider.
            _voicePitchSlider.onValueChanged = new Slider.SliderEvent();
            _voicePitchSlider.onValueChanged.AddListener(HandleVoicePitchSliderChanged);
        }

        // The reset button calls ResetVoiceTuningToDefault, which is labeled as a return to auto
        // pitch matching.
        _voiceResetTuningButton = CreateRuntimeSmallButton(
            "ResetVoiceTuningButton",
            RM_Loc.T("自動ピッチ合わせに戻す"),
            liveSection.transform,
            new Color32(238, 243, 241, 255),
            accentDarkGreen,
            ResetVoiceTuningToDefault,
            180f,
            FoldoutIndicatorWidth);
        _voiceResetTuningButton.GetComponent<LayoutElement>().flexibleWidth = 1f;

        // The preview card is added to the workspace after the control card, so the horizontal
        // layout places it on the right.
        BuildVoicePreviewCard(workspace.transform);
        // The action strip goes under the root after the workspace, so it sits below the whole
        // workspace.
        BuildVoiceActionStrip(root.transform, roundSprite, white, accentGreen, accentDarkGreen, subText);
        // The page is built hidden and must be activated elsewhere when the voice phase is shown.
        root.SetActive(false);
        // The refreshes run last because they read the candidate and live-control fields, which
        // are only all assigned at this point.
        RefreshVoiceCandidateRowsUi();
        RefreshVoiceLiveControlsUi();
    }

    /// <summary>
    /// Duplicates the shared preview card so the voice page uses the same RawImage preview.
    /// </summary>
    private void BuildVoicePreviewCard(Transform workspaceParent)
    {
        // Without an expression root or an ExpressionPreviewCard descendant, the method returns
        // without a preview. _voicePreviewImage and _voicePhasePreviewStateText then keep their
        // earlier values.
        Transform sourceCard = expressionPhaseRoot != null
            ? FindDescendant(expressionPhaseRoot.transform, "ExpressionPreviewCard")
            : null;
        if (sourceCard == null)
        {
            return;
        }

        // Passing false for world position keeps the card's local layout values under the new
        // parent.
        GameObject clone = Instantiate(sourceCard.gameObject, workspaceParent, false);
        clone.name = "VoicePreviewCard";

        // Only the title text changes to the lip-sync check heading. The rest of the cloned card
        // keeps the source card's look.
        TMP_Text title = FindDescendant(clone.transform, "Title")?.GetComponent<TMP_Text>();
        if (title != null)
        {
            title.text = RM_Loc.T("モデル・口パク確認");
        }

        _voicePhasePreviewStateText = FindDescendant(clone.transform, "ExpressionPreviewState")?.GetComponent<TMP_Text>();
        // The true argument includes inactive children, so the first RawImage is found even when
        // part of the card is hidden. With no RawImage the field becomes null.
        _voicePreviewImage = clone.GetComponentsInChildren<RawImage>(true).FirstOrDefault();

        Button frontButton = FindDescendant(clone.transform, "PreviewFrontButton")?.GetComponent<Button>();
        if (frontButton != null)
        {
            // The new click event drops listeners carried over from the source card, so this
            // button calls only ShowPreviewFront. The side and rotate buttons below follow the
            // same pattern.
            frontButton.onClick = new Button.ButtonClickedEvent();
            frontButton.onClick.AddListener(ShowPreviewFront);
        }

        Button sideButton = FindDescendant(clone.transform, "PreviewSideButton")?.GetComponent<Button>();
        if (sideButton != null)
        {
            sideButton.onClick = new Button.ButtonClickedEvent();
            sideButton.onClick.AddListener(ShowPreviewSide);
        }

        // The rotate button is rewired to TogglePreviewRotate. A missing button is skipped, like
        // the front and side buttons.
        Button rotateButton = FindDescendant(clone.transform, "PreviewRotateButton")?.GetComponent<Button>();
        if (rotateButton != null)
        {
            rotateButton.onClick = new Button.ButtonClickedEvent();
            rotateButton.onClick.AddListener(TogglePreviewRotate);
        }
    }
}
