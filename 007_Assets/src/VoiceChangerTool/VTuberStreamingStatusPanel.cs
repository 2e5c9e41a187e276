/*
 * Runs a status strip for a streaming screen with several parts: a microphone toggle, a level
 * gauge, a device dropdown, speech-to-text and language-model status lines, a model download line,
 * the latest transcript, the current expression, and a generated palette of expression buttons.
 * Awake builds the first state of every element. OnEnable and OnDisable add and remove the same
 * event handlers on the context driver, the streaming UI and the locale. Update polls the drivers
 * on a throttled interval. Expression choices go out through the streaming UI and come back as
 * applied or failed events, which rewrite the expression line.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Streaming 面の下部初期表示: マイク・認識・エンジン状態に加え、簡易表情ピッカーを出す。
/// </summary>
public sealed class RM_VTuberStreamingStatusPanel : MonoBehaviour
{
    /// <summary>
    /// Any of these drivers may be left unassigned; every use below checks for null and falls back
    /// to a neutral display such as OFF, a dash or a not-connected status.
    /// </summary>
    [Header("Drivers")]
    [SerializeField] private RM_AituberStreamingUi streamingUi;
    [SerializeField] private RM_MicrophoneLipSyncDriver microphoneLipSyncDriver;
    [SerializeField] private RM_VtuberContextDriver vtuberContextDriver;

    [Header("Engines (Optional)")]
    [Tooltip("実エンジン構成時の詳細ステータス表示用。モック構成時は空のまま（簡易表示へフォールバック）")]
    [SerializeField] private RM_WhisperServerSpeechToText whisperSpeechToText;
    [SerializeField] private RM_LlamaServerLanguageModel llamaLanguageModel;

    [Header("UI")]
    [SerializeField] private TMP_Text microphoneToggleLabel;
    [SerializeField] private Image microphoneToggleBackground;
    [SerializeField] private Image microphoneLevelFill;
    [SerializeField] private TMP_Dropdown microphoneDeviceDropdown;
    [SerializeField] private TMP_Text sttStatusText;
    [SerializeField] private TMP_Text llmStatusText;
    [SerializeField] private TMP_Text modelDownloadStatusText;
    [SerializeField] private TMP_Text transcribedText;
    [SerializeField] private TMP_Text expressionText;

    [Header("Expression Palette")]
    [SerializeField] private Transform expressionPaletteRoot;
    [SerializeField] private Sprite expressionPaletteButtonSprite;
    [SerializeField] private TMP_FontAsset expressionPaletteFont;
    /// <summary>
    /// The off color is shared: it also paints the automatic-expression toggle when that switch is
    /// off.
    /// </summary>
    [SerializeField] private Color microphoneOnColor = new Color32(215, 103, 83, 255);
    [SerializeField] private Color microphoneOffColor = new Color32(108, 114, 122, 255);
    /// <summary>
    /// Width and spacing feed both each button's LayoutElement and the palette width computed in
    /// RebuildExpressionPalette, so they should stay in step with any layout group on the palette
    /// root.
    /// </summary>
    [SerializeField] private float expressionButtonWidth = 104f;
    [SerializeField] private float expressionButtonHeight = 44f;
    [SerializeField] private float expressionButtonSpacing = 8f;
    [SerializeField] private Color expressionButtonBackgroundColor;
    [SerializeField] private Color expressionButtonTextColor;
    [SerializeField] private string naturalExpressionLabel = "標準";
    [Header("Behavior")]
    [SerializeField] [Range(0.02f, 1f)] private float refreshIntervalSeconds = 0.1f;
    /// <summary>
    /// Used only by Awake, and only when no expression key has been recorded yet.
    /// </summary>
    [SerializeField] private string defaultExpressionKey = "natural";

    /// <summary>
    /// Engine errors and transcripts longer than this are cut to 34 characters plus an ellipsis.
    /// </summary>
    private const int SingleLineMaxChars = 34;
    /// <summary>
    /// The toggle is wider than an expression button; this constant sets its LayoutElement and is
    /// also added into the palette width sum.
    /// </summary>
    private const float AutoExpressionToggleButtonWidth = 136f;
    private static readonly Color AutoExpressionOnColor = new Color32(53, 145, 129, 255);
    /// <summary>
    /// Starts at zero, so the first Update after startup refreshes at once.
    /// </summary>
    private float _nextRefreshTime;
    /// <summary>
    /// The last key shown as applied; a locale change redraws this key. A failed apply does not
    /// change it.
    /// </summary>
    private string _currentExpressionKey = string.Empty;
    /// <summary>
    /// A snapshot of the devices that backs the dropdown options by index.
    /// HasMicrophoneDeviceListChanged compares the live list against it.
    /// </summary>
    private string[] _microphoneDeviceNames = Array.Empty<string>();
    /// <summary>
    /// The device name the dropdown currently shows, or empty. SyncMicrophoneDropdownSelection
    /// reselects only when the driver's chosen device differs from it.
    /// </summary>
    private string _shownMicrophoneDeviceName = string.Empty;
    /// <summary>
    /// These two references are set only while the palette holds a toggle button; with no context
    /// driver they stay null and label refreshes skip them.
    /// </summary>
    private Image _autoExpressionToggleImage;
    private TMP_Text _autoExpressionToggleLabel;
    /// <summary>
    /// Created once in Awake under the level gauge's parent; it stays null when no gauge is
    /// assigned.
    /// </summary>
    private TMP_Text _microphoneProblemText;

    /// <summary>
    /// Everything is drawn once here so the panel is filled before the first throttled Update. The
    /// palette is built last, so the toggle label it creates is then refreshed by OnEnable.
    /// </summary>
    private void Awake()
    {
        SetExpressionDisplay(string.IsNullOrWhiteSpace(_currentExpressionKey) ? defaultExpressionKey : _currentExpressionKey);
        RefreshMicrophoneDeviceDropdown();
        RefreshMicrophoneToggleLabel();
        CreateMicrophoneProblemText();
        RefreshEngineStatusTexts();
        RefreshModelDownloadStatusText();
        RefreshTranscribedText();
        RebuildExpressionPalette();
    }

    /// <summary>
    /// Prefers the microphone label's font so the canvas pieces match the existing text, else the
    /// palette font.
    /// </summary>
    private void Start()
    {
        TMP_FontAsset sharedFont = microphoneToggleLabel != null && microphoneToggleLabel.font != null
            ? microphoneToggleLabel.font
            : expressionPaletteFont;
        RM_VoiceChangerStreamingPanel.EnsureOnCanvas(
            this,
            streamingUi,
            microphoneLipSyncDriver,
            microphoneDeviceDropdown,
            sharedFont);
    }

    /// <summary>
    /// Each handler added here is removed in OnDisable, so a disabled panel gets no events. The
    /// toggle label is refreshed in case the switch changed while the panel was disabled.
    /// </summary>
    private void OnEnable()
    {
        if (vtuberContextDriver != null)
        {
            vtuberContextDriver.OnExpressionKeyChanged += HandleContextExpressionKeyChanged;
            vtuberContextDriver.OnAutoExpressionSwitchChanged += HandleAutoExpressionSwitchChanged;
        }
        if (streamingUi != null)
        {
            streamingUi.CharacterLoaded += HandleCharacterLoaded;
            streamingUi.ExpressionKeyApplied += HandleExpressionKeyApplied;
            streamingUi.ExpressionKeyApplyFailed += HandleExpressionKeyApplyFailed;
        }
        RM_Locale.Changed += HandleLocaleChanged;
        RefreshAutoExpressionToggleLabel();
    }

    private void OnDisable()
    {
        if (vtuberContextDriver != null)
        {
            vtuberContextDriver.OnExpressionKeyChanged -= HandleContextExpressionKeyChanged;
            vtuberContextDriver.OnAutoExpressionSwitchChanged -= HandleAutoExpressionSwitchChanged;
        }
        if (streamingUi != null)
        {
            streamingUi.CharacterLoaded -= HandleCharacterLoaded;
            streamingUi.ExpressionKeyApplied -= HandleExpressionKeyApplied;
            streamingUi.ExpressionKeyApplyFailed -= HandleExpressionKeyApplyFailed;
        }
        RM_Locale.Changed -= HandleLocaleChanged;
    }

    /// <summary>
    /// The passed value is ignored; the label re-reads the driver's current state instead.
    /// </summary>
    private void HandleAutoExpressionSwitchChanged(bool _)
    {
        RefreshAutoExpressionToggleLabel();
    }

    /// <summary>
    /// The palette is rebuilt because the toggle label is fixed when it is created. The microphone
    /// label and expression line are redrawn in the new language from the stored key.
    /// </summary>
    private void HandleLocaleChanged(RM_Language _)
    {
        RebuildExpressionPalette();
        RefreshAutoExpressionToggleLabel();
        RefreshMicrophoneToggleLabel();
        SetExpressionDisplay(_currentExpressionKey);
    }

    /// <summary>
    /// The display follows confirmed results from the streaming UI, not the requests the panel
    /// sends.
    /// </summary>
    private void HandleExpressionKeyApplied(string expressionKey)
    {
        SetExpressionDisplay(expressionKey);
    }

    /// <summary>
    /// The failure text does not replace the stored key, so a later redraw shows the last applied
    /// expression again.
    /// </summary>
    private void HandleExpressionKeyApplyFailed(string expressionKey)
    {
        SetExpressionDisplayFailed(expressionKey);
    }

    /// <summary>
    /// A new character may offer a different set of expressions, so the buttons are regenerated.
    /// </summary>
    private void HandleCharacterLoaded(GameObject character, RM_FacePatchController facePatch)
    {
        RebuildExpressionPalette();
    }

    /// <summary>
    /// Polling uses unscaled time, so the panel keeps refreshing when the time scale is paused or
    /// changed.
    /// </summary>
    private void Update()
    {
        if (Time.unscaledTime < _nextRefreshTime)
        {
            return;
        }
        // At the default 0.1 seconds this gives about ten refreshes a second.
        _nextRefreshTime = Time.unscaledTime + Mathf.Max(0.02f, refreshIntervalSeconds);

        RefreshMicrophoneLevel();
        RefreshMicrophoneToggleLabel();
        RefreshMicrophoneProblemText();
        // A changed device list rebuilds the options. Otherwise only the selection is kept in step
        // with the driver's chosen device.
        if (HasMicrophoneDeviceListChanged())
        {
            RefreshMicrophoneDeviceDropdown();
        }
        else
        {
            SyncMicrophoneDropdownSelection();
        }
        RefreshEngineStatusTexts();
        RefreshModelDownloadStatusText();
        RefreshTranscribedText();
    }

    /// <summary>
    /// Flips the driver state, then redraws the microphone widgets at once instead of waiting for
    /// the next tick.
    /// </summary>
    public void ToggleMicrophone()
    {
        if (microphoneLipSyncDriver == null)
        {
            return;
        }

        microphoneLipSyncDriver.SetMicEnabled(!microphoneLipSyncDriver.IsMicEnabled);
        RefreshMicrophoneToggleLabel();
        RefreshMicrophoneLevel();
        RefreshMicrophoneProblemText();
    }

    /// <summary>
    /// Blank keys are ignored. Without a streaming UI there is nothing to confirm the request, so
    /// the key is shown directly.
    /// </summary>
    public void ApplyExpressionKey(string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return;
        }

        if (streamingUi == null)
        {
            SetExpressionDisplay(expressionKey);
            return;
        }

        // The expression line changes only when ExpressionKeyApplied or ExpressionKeyApplyFailed
        // comes back.
        streamingUi.RequestExpressionKey(expressionKey);
    }

    public void ToggleAutoExpressionSwitch()
    {
        if (vtuberContextDriver == null)
        {
            return;
        }

        vtuberContextDriver.ToggleAutoExpressionSwitch();
        RefreshAutoExpressionToggleLabel();
    }

    private void RefreshAutoExpressionToggleLabel()
    {
        // A missing context driver reads as ON, matching the toggle's initial color.
        bool enabled = vtuberContextDriver == null || vtuberContextDriver.AutoExpressionSwitchEnabled;
        if (_autoExpressionToggleLabel != null)
        {
            _autoExpressionToggleLabel.text = enabled ? RM_Loc.T("自動表情: ON") : RM_Loc.T("自動表情: OFF");
            _autoExpressionToggleLabel.color = Color.white;
        }
        if (_autoExpressionToggleImage != null)
        {
            _autoExpressionToggleImage.color = enabled ? AutoExpressionOnColor : microphoneOffColor;
        }
    }

    /// <summary>
    /// The palette is built only when both a root and a streaming UI exist, since the entries come
    /// from the streaming UI's face patch.
    /// </summary>
    private void RebuildExpressionPalette()
    {
        if (expressionPaletteRoot == null || streamingUi == null)
        {
            return;
        }

        // Cleared first so no refresh writes to a toggle that is being destroyed.
        _autoExpressionToggleImage = null;
        _autoExpressionToggleLabel = null;
        // Unity's Destroy takes effect at the end of the frame, which is why the width below is
        // computed from the entry count rather than the child count.
        foreach (Transform child in expressionPaletteRoot)
        {
            if (child != null)
            {
                Destroy(child.gameObject);
            }
        }

        // The toggle comes first so it sits at the left of a horizontal layout.
        bool showAutoExpressionToggle = vtuberContextDriver != null;
        if (showAutoExpressionToggle)
        {
            CreateAutoExpressionToggleButton(expressionPaletteRoot);
            RefreshAutoExpressionToggleLabel();
        }

        var entries = BuildAvailableExpressionPaletteEntries();
        foreach (var entry in entries)
        {
            // Each button's listener applies the key of its own entry.
            string capturedKey = entry.Key;
            Button button = CreateExpressionButton(entry.Key, entry.Label, expressionPaletteRoot);
            button.onClick.AddListener(() => ApplyExpressionKey(capturedKey));
        }

        // The root is widened to fit every button on one row, so a scroll view around it can
        // scroll. For example, with no layout group, three entries and the toggle, the width is 20
        // + 3×104 + 136 + 3×8 = 492.
        var paletteRect = expressionPaletteRoot as RectTransform;
        if (paletteRect != null)
        {
            var layoutGroup = expressionPaletteRoot.GetComponent<HorizontalLayoutGroup>();
            float spacing = layoutGroup != null ? layoutGroup.spacing : expressionButtonSpacing;
            int horizontalPadding = layoutGroup != null
                ? layoutGroup.padding.left + layoutGroup.padding.right
                : 20;
            // The entries list is used here, not the root's children, because destroyed children
            // remain until the frame ends.
            int expressionButtonCount = entries.Count;
            int buttonCount = expressionButtonCount + (showAutoExpressionToggle ? 1 : 0);
            float expressionButtonsWidth = expressionButtonCount * expressionButtonWidth;
            float toggleWidth = showAutoExpressionToggle ? AutoExpressionToggleButtonWidth : 0f;
            // Spacing appears only between buttons, so a single button adds none and an empty row
            // gives zero spacing.
            float requiredWidth = horizontalPadding + expressionButtonsWidth + toggleWidth + (Mathf.Max(0, buttonCount - 1) * spacing);
            paletteRect.sizeDelta = new Vector2(requiredWidth, paletteRect.sizeDelta.y);
        }
    }

    private void CreateAutoExpressionToggleButton(Transform parent)
    {
        // Built with the same structure as an expression button, but with a fixed white label, its
        // own width, and a click that flips the automatic switch.
        var toggleObj = new GameObject("AutoExpressionToggleButton", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        toggleObj.transform.SetParent(parent, false);

        var image = toggleObj.GetComponent<Image>();
        image.sprite = expressionPaletteButtonSprite;
        // Sliced only when a sprite is given; with no sprite the image is a plain colored
        // rectangle.
        image.type = expressionPaletteButtonSprite != null ? Image.Type.Sliced : Image.Type.Simple;
        image.color = AutoExpressionOnColor;
        _autoExpressionToggleImage = image;

        var layout = toggleObj.GetComponent<LayoutElement>();
        layout.minWidth = AutoExpressionToggleButtonWidth;
        layout.preferredWidth = AutoExpressionToggleButtonWidth;
        layout.preferredHeight = expressionButtonHeight;
        // Zero flexible width keeps the layout group from stretching the button past its preferred
        // size.
        layout.flexibleWidth = 0f;

        var label = CreateExpressionButtonText(RM_Loc.T("自動表情: ON"), toggleObj.transform);
        label.color = Color.white;
        _autoExpressionToggleLabel = label;

        var button = toggleObj.GetComponent<Button>();
        button.targetGraphic = image;
        button.onClick.AddListener(ToggleAutoExpressionSwitch);
    }

    private System.Collections.Generic.IReadOnlyList<(string Key, string Label)> BuildAvailableExpressionPaletteEntries()
    {
        // With a loaded face patch its entries are used. Otherwise one natural entry is offered,
        // so the palette is never empty.
        var facePatch = streamingUi != null ? streamingUi.CurrentFacePatch : null;
        if (facePatch != null)
        {
            return facePatch.GetAvailableExpressionPaletteEntries(false);
        }

        var fallback = new System.Collections.Generic.List<(string Key, string Label)>();
        fallback.Add(("natural", naturalExpressionLabel));
        return fallback;
    }

    private Button CreateExpressionButton(string key, string label, Transform parent)
    {
        // The key goes into the object name so each generated button can be told apart in the
        // hierarchy.
        var buttonObj = new GameObject(
            $"ExpressionButton_{key}",
            typeof(RectTransform),
            typeof(Image),
            typeof(Button),
            typeof(LayoutElement));
        buttonObj.transform.SetParent(parent, false);

        var image = buttonObj.GetComponent<Image>();
        image.sprite = expressionPaletteButtonSprite;
        image.type = expressionPaletteButtonSprite != null ? Image.Type.Sliced : Image.Type.Simple;
        image.color = expressionButtonBackgroundColor;

        var layout = buttonObj.GetComponent<LayoutElement>();
        layout.minWidth = expressionButtonWidth;
        layout.preferredWidth = expressionButtonWidth;
        layout.preferredHeight = expressionButtonHeight;
        layout.flexibleWidth = 0f;

        var labelText = CreateExpressionButtonText(label, buttonObj.transform);
        labelText.color = expressionButtonTextColor;

        var button = buttonObj.GetComponent<Button>();
        button.targetGraphic = image;
        return button;
    }

    /// <summary>
    /// Builds a label that stretches over its parent button. Anchors span zero to one and offsets
    /// are zero.
    /// </summary>
    private TMP_Text CreateExpressionButtonText(string textValue, Transform parent)
    {
        var textObj = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        textObj.transform.SetParent(parent, false);

        var label = textObj.GetComponent<TMP_Text>();
        label.text = textValue;
        // Falls back to the TextMeshPro default font when no palette font is set.
        label.font = expressionPaletteFont != null ? expressionPaletteFont : TMP_Settings.defaultFontAsset;
        label.fontSize = 14f;
        label.fontStyle = FontStyles.Bold;
        label.alignment = TextAlignmentOptions.Center;
        // No wrapping plus ellipsis overflow keeps a long label on one line inside the fixed
        // button width.
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;

        var labelRect = textObj.GetComponent<RectTransform>();
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = Vector2.zero;
        labelRect.offsetMax = Vector2.zero;
        return label;
    }

    private void HandleContextExpressionKeyChanged(string expressionKey)
    {
        SetExpressionDisplay(expressionKey);
    }

    /// <summary>
    /// A null key is stored as empty and shown as a dash.
    /// </summary>
    private void SetExpressionDisplay(string expressionKey)
    {
        _currentExpressionKey = expressionKey ?? string.Empty;
        if (expressionText != null)
        {
            string keyLabel = string.IsNullOrWhiteSpace(_currentExpressionKey) ? "-" : _currentExpressionKey;
            expressionText.text = RM_Loc.T("表情: {0}", keyLabel);
        }
    }

    private void SetExpressionDisplayFailed(string expressionKey)
    {
        if (expressionText != null)
        {
            expressionText.text = RM_Loc.T("表情: {0} (未適用)", expressionKey);
        }
    }

    private void RefreshMicrophoneLevel()
    {
        if (microphoneLevelFill == null)
        {
            return;
        }

        // A missing driver shows an empty gauge. The level is clamped to 0..1 because fillAmount
        // is a fraction.
        float level = microphoneLipSyncDriver != null ? microphoneLipSyncDriver.CurrentVolumeLevel : 0f;
        microphoneLevelFill.fillAmount = Mathf.Clamp01(level);
    }

    /// <summary>レベルゲージの下にマイクが動かない場合のヒント文を 1 つ用意する。既存レイアウトを崩さないよう動的生成。</summary>
    private void CreateMicrophoneProblemText()
    {
        // The hint lives under the gauge's parent; the guard keeps it from being created twice.
        Transform panel = microphoneLevelFill != null ? microphoneLevelFill.transform.parent : null;
        if (_microphoneProblemText != null || panel == null)
        {
            return;
        }

        var problemObj = new GameObject("MicrophoneProblemText", typeof(RectTransform), typeof(TextMeshProUGUI));
        problemObj.transform.SetParent(panel, false);

        var problemRect = problemObj.GetComponent<RectTransform>();
        problemRect.anchorMin = Vector2.zero;
        problemRect.anchorMax = Vector2.one;
        // It stretches over the parent with a 6-by-2 inset, so it overlays the gauge area instead
        // of changing the layout.
        problemRect.offsetMin = new Vector2(6f, 2f);
        problemRect.offsetMax = new Vector2(-6f, -2f);

        var problemLabel = problemObj.GetComponent<TMP_Text>();
        problemLabel.font = microphoneToggleLabel != null && microphoneToggleLabel.font != null
            ? microphoneToggleLabel.font
            : TMP_Settings.defaultFontAsset;
        problemLabel.fontSize = 12f;
        problemLabel.enableAutoSizing = true;
        problemLabel.fontSizeMin = 7f;
        problemLabel.fontSizeMax = 12f;
        problemLabel.alignment = TextAlignmentOptions.Center;
        problemLabel.color = Color.white;
        // Not a raycast target, so clicks pass through to the controls beneath it.
        problemLabel.raycastTarget = false;
        problemLabel.textWrappingMode = TextWrappingModes.Normal;
        problemLabel.overflowMode = TextOverflowModes.Ellipsis;

        _microphoneProblemText = problemLabel;
        // Hidden at first; RefreshMicrophoneProblemText shows it only while the driver reports a
        // problem.
        problemObj.SetActive(false);
    }

    private void RefreshMicrophoneProblemText()
    {
        if (_microphoneProblemText == null)
        {
            return;
        }

        // A missing driver counts as no problem, so the hint stays hidden.
        RM_MicrophoneLipSyncDriver.InputProblem problem = microphoneLipSyncDriver != null
            ? microphoneLipSyncDriver.CurrentInputProblem
            : RM_MicrophoneLipSyncDriver.InputProblem.None;
        bool show = problem != RM_MicrophoneLipSyncDriver.InputProblem.None;
        // SetActive is called only on a real change, not on every tick.
        if (_microphoneProblemText.gameObject.activeSelf != show)
        {
            _microphoneProblemText.gameObject.SetActive(show);
        }
        if (!show)
        {
            return;
        }

        // Only OpenFailed gets the cannot-open headline; every other problem value is reported as
        // no sound arriving.
        string headline = problem == RM_MicrophoneLipSyncDriver.InputProblem.OpenFailed
            ? RM_Loc.T("マイクを開けませんでした")
            : RM_Loc.T("マイクの音が届いていません");
        // Rich text puts the headline in bold and the settings hint at 85 percent size on a second
        // line.
        SetTextIfChanged(_microphoneProblemText,
            $"<b>{headline}</b>\n<size=85%>{DescribeMicrophoneSettingsPlace()}</size>");
    }

    /// <summary>現在の OS で、マイク許可を確認できる設定画面の場所を示す文言。macOS / Windows 以外は OS 名のみ。</summary>
    private static string DescribeMicrophoneSettingsPlace()
    {
        // Editor and player builds of each desktop platform share one message; other platforms get
        // a generic hint.
        switch (Application.platform)
        {
            case RuntimePlatform.OSXEditor:
            case RuntimePlatform.OSXPlayer:
                return RM_Loc.T("システム設定 > プライバシー > マイク を確認");
            case RuntimePlatform.WindowsEditor:
            case RuntimePlatform.WindowsPlayer:
                return RM_Loc.T("設定 > プライバシー > マイク を確認");
            default:
                return RM_Loc.T("OS のマイク設定を確認");
        }
    }

    private void RefreshMicrophoneToggleLabel()
    {
        // A missing driver reads as OFF.
        bool enabled = microphoneLipSyncDriver != null && microphoneLipSyncDriver.IsMicEnabled;
        if (microphoneToggleLabel != null)
        {
            microphoneToggleLabel.text = enabled ? RM_Loc.T("マイク: ON") : RM_Loc.T("マイク: OFF");
        }

        if (microphoneToggleBackground != null)
        {
            microphoneToggleBackground.color = enabled ? microphoneOnColor : microphoneOffColor;
        }
    }

    /// <summary>
    /// The comparison is by position and ordinal, so reordering devices or changing a name's case
    /// also counts as a change.
    /// </summary>
    private bool HasMicrophoneDeviceListChanged()
    {
        string[] currentDevices = Microphone.devices;
        // A count change is caught first and skips the loop.
        if (currentDevices.Length != _microphoneDeviceNames.Length)
        {
            return true;
        }
        for (int i = 0; i < currentDevices.Length; i++)
        {
            if (!string.Equals(currentDevices[i], _microphoneDeviceNames[i], StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    private void RefreshMicrophoneDeviceDropdown()
    {
        if (microphoneDeviceDropdown == null)
        {
            return;
        }

        // The snapshot is taken here, so the next change check compares against this exact list.
        _microphoneDeviceNames = Microphone.devices;
        // The listener is removed while options are rebuilt and added back at the end, so changes
        // made during the rebuild are not sent to the driver as a user choice.
        microphoneDeviceDropdown.onValueChanged.RemoveListener(HandleMicrophoneDeviceChanged);
        microphoneDeviceDropdown.ClearOptions();

        // With no devices, a single placeholder option is shown and the dropdown is locked. The
        // stored shown name becomes empty, because index 0 is out of range for an empty list.
        if (_microphoneDeviceNames.Length == 0)
        {
            microphoneDeviceDropdown.AddOptions(new System.Collections.Generic.List<TMP_Dropdown.OptionData>
            {
                new TMP_Dropdown.OptionData(RM_Loc.T("マイクが見つかりません")),
            });
            microphoneDeviceDropdown.interactable = false;
            ApplyMicrophoneDropdownSelection(0);
        }
        else
        {
            // Option indices line up with the snapshot, which HandleMicrophoneDeviceChanged relies
            // on.
            microphoneDeviceDropdown.AddOptions(_microphoneDeviceNames.Select(d => new TMP_Dropdown.OptionData(d)).ToList());
            microphoneDeviceDropdown.interactable = true;
            ApplyMicrophoneDropdownSelection(IndexOfSelectedMicrophoneDevice());
        }

        microphoneDeviceDropdown.onValueChanged.AddListener(HandleMicrophoneDeviceChanged);
    }

    /// <summary>
    /// Finds the driver's chosen device in the snapshot by exact ordinal match.
    /// </summary>
    private int IndexOfSelectedMicrophoneDevice()
    {
        string selectedDevice = microphoneLipSyncDriver != null ? microphoneLipSyncDriver.SelectedDeviceName : string.Empty;
        for (int i = 0; i < _microphoneDeviceNames.Length; i++)
        {
            if (string.Equals(_microphoneDeviceNames[i], selectedDevice, StringComparison.Ordinal))
            {
                return i;
            }
        }
        // An unknown or empty selection falls back to the first device.
        return 0;
    }

    /// <summary>
    /// Sets the value without notifying, so showing the driver's choice does not echo back as a new
    /// preference. The shown name is kept in step with the index.
    /// </summary>
    private void ApplyMicrophoneDropdownSelection(int index)
    {
        microphoneDeviceDropdown.SetValueWithoutNotify(index);
        microphoneDeviceDropdown.RefreshShownValue();
        _shownMicrophoneDeviceName = index >= 0 && index < _microphoneDeviceNames.Length
            ? _microphoneDeviceNames[index]
            : string.Empty;
    }

    /// <summary>
    /// The driver's selection is followed only when devices exist and a dropdown and driver are
    /// assigned.
    /// </summary>
    private void SyncMicrophoneDropdownSelection()
    {
        if (microphoneDeviceDropdown == null || microphoneLipSyncDriver == null || _microphoneDeviceNames.Length == 0)
        {
            return;
        }

        string selectedDevice = microphoneLipSyncDriver.SelectedDeviceName;
        // An empty selection leaves the current display alone; a name already shown needs no
        // change.
        if (string.IsNullOrEmpty(selectedDevice) || string.Equals(selectedDevice, _shownMicrophoneDeviceName, StringComparison.Ordinal))
        {
            return;
        }
        ApplyMicrophoneDropdownSelection(IndexOfSelectedMicrophoneDevice());
    }

    /// <summary>
    /// Out-of-range indices, such as the placeholder when no devices exist, are ignored.
    /// </summary>
    private void HandleMicrophoneDeviceChanged(int index)
    {
        if (microphoneLipSyncDriver == null || index < 0 || index >= _microphoneDeviceNames.Length)
        {
            return;
        }

        // The shown name is recorded before the driver is told, so the next sync does not treat
        // the user's own choice as a difference.
        _shownMicrophoneDeviceName = _microphoneDeviceNames[index];
        microphoneLipSyncDriver.SetPreferredDeviceName(_microphoneDeviceNames[index]);
    }

    /// <summary>
    /// Both lines go through SetTextIfChanged, so unchanged status strings are not rewritten on
    /// each tick.
    /// </summary>
    private void RefreshEngineStatusTexts()
    {
        SetTextIfChanged(sttStatusText, "STT: " + DescribeSttEngineStatus());
        SetTextIfChanged(llmStatusText, "LLM: " + DescribeLlmEngineStatus());
    }

    /// <summary>
    /// With a real engine assigned, a not-prepared state plus missing downloaded assets shows a
    /// setup hint. Any other state shows the engine's own status or error.
    /// </summary>
    private string DescribeSttEngineStatus()
    {
        if (whisperSpeechToText != null)
        {
            if (whisperSpeechToText.State == RM_WhisperServerSpeechToText.EngineState.NotPrepared && !IsSttAssetReady())
            {
                return RM_Loc.T("要セットアップ（Toolsメニューから）");
            }
            return DescribeRealEngine(
                whisperSpeechToText.StatusText,
                whisperSpeechToText.State == RM_WhisperServerSpeechToText.EngineState.Error,
                whisperSpeechToText.LastError);
        }

        // Without a real engine, the context driver's flags decide between not connected, waiting
        // and running.
        bool hasEngine = vtuberContextDriver != null && vtuberContextDriver.HasSpeechToText;
        bool ready = vtuberContextDriver != null && vtuberContextDriver.IsSpeechToTextReady;
        string engineName = vtuberContextDriver != null ? vtuberContextDriver.SpeechToTextEngineName : string.Empty;
        return DescribeEngineStatus(hasEngine, ready, engineName);
    }

    /// <summary>
    /// Mirrors the speech-to-text logic for the language model and its assets.
    /// </summary>
    private string DescribeLlmEngineStatus()
    {
        if (llamaLanguageModel != null)
        {
            if (llamaLanguageModel.State == RM_LlamaServerLanguageModel.EngineState.NotPrepared && !IsLlmAssetReady())
            {
                return RM_Loc.T("要セットアップ（Toolsメニューから）");
            }
            return DescribeRealEngine(
                llamaLanguageModel.StatusText,
                llamaLanguageModel.State == RM_LlamaServerLanguageModel.EngineState.Error,
                llamaLanguageModel.LastError);
        }

        bool hasEngine = vtuberContextDriver != null && vtuberContextDriver.HasLanguageModel;
        bool ready = vtuberContextDriver != null && vtuberContextDriver.IsLanguageModelReady;
        string engineName = vtuberContextDriver != null ? vtuberContextDriver.LanguageModelEngineName : string.Empty;
        return DescribeEngineStatus(hasEngine, ready, engineName);
    }

    /// <summary>
    /// An error state with no message falls through to the plain status text. Empty status text
    /// shows as unknown.
    /// </summary>
    private static string DescribeRealEngine(string statusText, bool isError, string lastError)
    {
        // Long messages are cut; for example, a 50-character error shows its first 34 characters
        // and an ellipsis.
        if (isError && !string.IsNullOrEmpty(lastError))
        {
            return RM_Loc.T("エラー（{0}）", Truncate(lastError, SingleLineMaxChars));
        }
        return string.IsNullOrEmpty(statusText) ? RM_Loc.T("不明") : statusText;
    }

    private void RefreshModelDownloadStatusText()
    {
        if (modelDownloadStatusText == null)
        {
            return;
        }

        // Reads the downloader's shared static state; no downloader instance is referenced.
        RM_LocalAiModelDownloader.ProgressState progress = RM_LocalAiModelDownloader.State;
        if (progress.IsDownloading)
        {
            string itemLabel = string.IsNullOrEmpty(progress.CurrentItemLabel) ? RM_Loc.T("準備中") : progress.CurrentItemLabel;
            // The item index is zero-based, so index 0 of 3 items shows as " 1/3". With no item
            // count, the counter is left out.
            string countText = progress.ItemCount > 0 ? $" {progress.CurrentItemIndex + 1}/{progress.ItemCount}" : string.Empty;
            if (progress.IsSeeding)
            {
                // アプリ同梱物からの取り出しはダウンロードではない点を区別して表示する。
                SetTextIfChanged(modelDownloadStatusText,
                    RM_Loc.T("モデル: 同梱物からコピー中 {0}%（{1}{2}）",
                        Mathf.RoundToInt(progress.OverallProgress01 * 100f), itemLabel, countText));
            }
            else
            {
                SetTextIfChanged(modelDownloadStatusText,
                    RM_Loc.T("モデルDL: {0}%（{1}{2}）",
                        Mathf.RoundToInt(progress.OverallProgress01 * 100f), itemLabel, countText));
            }
            return;
        }

        // When idle, the line shows ready only when both language-model and speech-to-text assets
        // are downloaded.
        SetTextIfChanged(modelDownloadStatusText,
            IsLlmAssetReady() && IsSttAssetReady()
                ? RM_Loc.T("モデル: 準備完了")
                : RM_Loc.T("モデル: 要セットアップ（Toolsメニューから）"));
    }

    private void RefreshTranscribedText()
    {
        if (transcribedText == null)
        {
            return;
        }

        string recognized;
        // A missing driver shows a dash. While processing with no text yet, a processing marker
        // appears instead of an empty result.
        if (vtuberContextDriver == null)
        {
            recognized = "-";
        }
        else if (vtuberContextDriver.IsProcessing && string.IsNullOrWhiteSpace(vtuberContextDriver.LastTranscribedText))
        {
            recognized = RM_Loc.T("処理中…");
        }
        else
        {
            string raw = vtuberContextDriver.LastTranscribedText;
            // Text is trimmed, then truncated. A partial transcript gets a trailing " …", so a
            // 40-character partial becomes 34 characters, an ellipsis and the marker.
            recognized = string.IsNullOrWhiteSpace(raw)
                ? "-"
                : Truncate(raw.Trim(), SingleLineMaxChars) + (vtuberContextDriver.LastTranscriptIsPartial ? " …" : string.Empty);
        }
        SetTextIfChanged(transcribedText, RM_Loc.T("認識: {0}", recognized));
    }

    /// <summary>
    /// A missing shared settings object counts as not downloaded.
    /// </summary>
    private static bool IsSttAssetReady()
    {
        var settings = RM_LocalAiSettings.Shared;
        return settings != null && settings.IsSttDownloaded();
    }

    private static bool IsLlmAssetReady()
    {
        var settings = RM_LocalAiSettings.Shared;
        return settings != null && settings.IsLlmDownloaded();
    }

    /// <summary>
    /// Assigns only when the value differs, so polling does not reassign identical strings; a null
    /// target is ignored.
    /// </summary>
    private static void SetTextIfChanged(TMP_Text target, string value)
    {
        if (target != null && target.text != value)
        {
            target.text = value;
        }
    }

    /// <summary>
    /// A null input returns empty. A string at or under the limit is returned as is, and longer
    /// ones are cut to maxLength characters plus "…".
    /// </summary>
    private static string Truncate(string text, int maxLength)
    {
        if (string.IsNullOrEmpty(text) || text.Length <= maxLength)
        {
            return text ?? string.Empty;
        }
        return text.Substring(0, maxLength) + "…";
    }

    private static string DescribeEngineStatus(bool hasEngine, bool ready, string engineName)
    {
        if (!hasEngine)
        {
            return RM_Loc.T("未接続");
        }
        if (!ready)
        {
            return RM_Loc.T("待機中");
        }
        // The mock check is a case-sensitive substring test on the engine name.
        return engineName.Contains("Mock") ? RM_Loc.T("モック動作中") : RM_Loc.T("動作中");
    }
}
