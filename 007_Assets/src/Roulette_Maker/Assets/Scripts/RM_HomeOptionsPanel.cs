/*
 * Hosts the home options panel: display size and window mode with a timed confirmation, the OBS
 * output toggle and URL copy, the support ID, and the contact and legal links. EnsureInitialized
 * runs from Awake, OnEnable and Open, and binds the button listeners only once. A display change
 * is applied as soon as it is chosen, then counted down in Update. If it is not confirmed, it is
 * reverted by Close, by OnDisable (except while the application quits) or by the timeout. Only a
 * confirmed selection is persisted. OBS and support ID labels refresh on open and whenever the
 * static StateChanged or Updated events fire while the panel is enabled.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class RM_HomeOptionsPanel : MonoBehaviour
{
    /// <summary>
    /// Length of the countdown. It is measured against Time.realtimeSinceStartup, so a paused or
    /// scaled Time.timeScale does not stretch it.
    /// </summary>
    private const float DisplayConfirmationSeconds = 10f;

    [Header("パネル")]
    [SerializeField] private GameObject root;
    [SerializeField] private Button closeButton;

    [Header("画面サイズ")]
    [SerializeField] private TMP_Text currentDisplayText;
    [SerializeField] private Button[] resolutionButtons;
    [SerializeField] private TMP_Text[] resolutionButtonLabels;
    [SerializeField] private Button windowedButton;
    [SerializeField] private TMP_Text windowedButtonLabel;
    [SerializeField] private Button fullscreenButton;
    [SerializeField] private TMP_Text fullscreenButtonLabel;
    [Header("画面設定の確認")]
    [SerializeField] private GameObject displayConfirmationRoot;
    [SerializeField] private TMP_Text displayConfirmationMessageText;
    [SerializeField] private Button displayConfirmButton;
    [SerializeField] private Button displayCancelButton;

    [Header("配色")]
    [SerializeField] private Color selectedColor = new Color32(53, 145, 129, 255);
    [SerializeField] private Color idleColor = new Color32(232, 238, 237, 255);
    [SerializeField] private Color selectedTextColor = Color.white;
    [SerializeField] private Color idleTextColor = new Color32(33, 36, 41, 255);

    [Header("OBS連携")]
    [SerializeField] private Button obsToggleButton;
    [SerializeField] private TMP_Text obsToggleButtonLabel;
    [SerializeField] private TMP_Text obsStatusText;
    [SerializeField] private Button obsCopyUrlButton;
    [SerializeField] private Button chromaKeyGuideButton;
    [SerializeField] private RM_ObsChromaKeyGuidePanel chromaKeyGuidePanel;

    [Header("アカウント")]
    [SerializeField] private TMP_Text supportIdText;
    [SerializeField] private Button copySupportIdButton;
    [SerializeField] private Button contactButton;

    [Header("法務・ライセンス")]
    [SerializeField] private Button termsButton;
    [SerializeField] private Button privacyButton;
    [SerializeField] private Button tokushohoButton;
    [SerializeField] private Button licensesButton;
    [SerializeField] private RM_ThirdPartyNoticesPanel noticesPanel;

    /// <summary>
    /// Awake, OnEnable and Open all call EnsureInitialized, so without this flag each call would
    /// add another copy of every onClick listener.
    /// </summary>
    private bool _listenersBound;
    private bool _confirmationActive;
    private bool _isQuitting;
    private float _confirmationDeadline;
    /// <summary>
    /// The confirmed selection is what the UI shows as current. The previous selection is the
    /// snapshot that a revert applies. The pending selection is already applied but not yet
    /// confirmed or persisted.
    /// </summary>
    private RM_DisplaySettings.DisplaySelection _confirmedSelection;
    private RM_DisplaySettings.DisplaySelection _previousSelection;
    private RM_DisplaySettings.DisplaySelection _pendingSelection;

    private void Awake()
    {
        EnsureInitialized();
    }

    private void OnEnable()
    {
        EnsureInitialized();
        // Removing the handler before adding it keeps exactly one subscription across repeated
        // enables. Removing a handler that is not subscribed does nothing.
        RM_ObsStreamService.StateChanged -= HandleObsStateChanged;
        RM_ObsStreamService.StateChanged += HandleObsStateChanged;
        RM_SupportId.Updated -= HandleSupportIdUpdated;
        RM_SupportId.Updated += HandleSupportIdUpdated;
        RefreshDisplayUi();
        RefreshObsUi();
        RefreshSupportIdUi();
    }

    private void OnDisable()
    {
        RM_ObsStreamService.StateChanged -= HandleObsStateChanged;
        RM_SupportId.Updated -= HandleSupportIdUpdated;
        // Unity calls OnApplicationQuit before OnDisable on quit, so _isQuitting skips the revert
        // while the application is shutting down.
        if (_confirmationActive && !_isQuitting)
            RevertPendingDisplayChange();
    }

    private void OnDestroy()
    {
        RM_ObsStreamService.StateChanged -= HandleObsStateChanged;
        RM_SupportId.Updated -= HandleSupportIdUpdated;
    }

    private void OnApplicationQuit()
    {
        _isQuitting = true;
    }

    private void Update()
    {
        if (!_confirmationActive) return;
        // The remaining time is clamped at zero. Example: deadline 110.0 and now 106.3 gives 3.7,
        // which CeilToInt shows as 4. Once now reaches 110.0, seconds is 0 and the change is
        // reverted.
        float seconds = Mathf.Max(0f, _confirmationDeadline - Time.realtimeSinceStartup);
        UpdateConfirmationMessage(Mathf.CeilToInt(seconds));
        if (seconds <= 0f) RevertPendingDisplayChange();
    }

    /// <summary>
    /// Does nothing when root is unassigned. Otherwise it re-reads the persisted or current
    /// selection and redraws all three sections.
    /// </summary>
    public void Open()
    {
        if (root == null) return;
        root.SetActive(true);
        EnsureInitialized();
        _confirmedSelection = RM_DisplaySettings.GetPersistedOrCurrentSelection();
        RefreshDisplayUi();
        RefreshObsUi();
        RefreshSupportIdUi();
    }

    public void Close()
    {
        // Any unconfirmed display change is rolled back before the panel hides, so leaving the
        // panel never keeps an unpersisted mode.
        if (_confirmationActive) RevertPendingDisplayChange();
        if (root != null)
            root.SetActive(false);
    }

    private void EnsureInitialized()
    {
        if (!_listenersBound)
        {
            BindListeners();
            _listenersBound = true;
        }

        // The confirmed selection is reloaded from RM_DisplaySettings on every call, not only on
        // the first, and the confirmation overlay is hidden.
        _confirmedSelection = RM_DisplaySettings.GetPersistedOrCurrentSelection();
        if (displayConfirmationRoot != null)
            displayConfirmationRoot.SetActive(false);
    }

    private void BindListeners()
    {
        if (closeButton != null)
            closeButton.onClick.AddListener(Close);

        // Only buttons with a matching preset get a listener, and a null array counts as zero.
        // Example: 5 buttons and 3 presets binds buttons 0 to 2 only.
        int count = Mathf.Min(resolutionButtons?.Length ?? 0, RM_DisplaySettings.Presets.Length);
        for (int i = 0; i < count; i++)
        {
            // The for-loop variable is shared across iterations. Copying it gives each lambda its
            // own index instead of the final value of i.
            int capturedIndex = i;
            if (resolutionButtons[i] != null)
                resolutionButtons[i].onClick.AddListener(() => SelectResolution(capturedIndex));
        }

        if (windowedButton != null)
            windowedButton.onClick.AddListener(() => SelectDisplayMode(false));
        if (fullscreenButton != null)
            fullscreenButton.onClick.AddListener(() => SelectDisplayMode(true));
        if (displayConfirmButton != null)
            displayConfirmButton.onClick.AddListener(ConfirmPendingDisplayChange);
        if (displayCancelButton != null)
            displayCancelButton.onClick.AddListener(RevertPendingDisplayChange);

        if (obsToggleButton != null)
            obsToggleButton.onClick.AddListener(ToggleObsOutput);
        if (obsCopyUrlButton != null)
            obsCopyUrlButton.onClick.AddListener(CopyObsUrl);
        if (chromaKeyGuideButton != null)
            chromaKeyGuideButton.onClick.AddListener(OpenChromaKeyGuide);
        if (copySupportIdButton != null)
            copySupportIdButton.onClick.AddListener(CopySupportId);
        if (contactButton != null)
            contactButton.onClick.AddListener(OpenContactForm);

        if (termsButton != null) termsButton.onClick.AddListener(RM_LegalLinks.OpenTerms);
        if (privacyButton != null) privacyButton.onClick.AddListener(RM_LegalLinks.OpenPrivacy);
        if (tokushohoButton != null) tokushohoButton.onClick.AddListener(RM_LegalLinks.OpenTokushoho);
        if (licensesButton != null) licensesButton.onClick.AddListener(OpenThirdPartyNotices);
    }

    private void OpenChromaKeyGuide()
    {
        if (chromaKeyGuidePanel == null)
        {
            Debug.LogWarning("[OBS連携] クロマキー手順パネルが未接続です。");
            return;
        }

        chromaKeyGuidePanel.Open();
    }

    private void OpenThirdPartyNotices()
    {
        if (noticesPanel == null)
        {
            Debug.LogWarning("[Legal] ライセンス表記パネルが未接続です。");
            return;
        }
        noticesPanel.Open();
    }

    private void OpenContactForm()
    {
        RM_ContactLink.Open("options");
    }

    // -------------------------------------------------------- 契約者ID

    private void CopySupportId()
    {
        string supportId = RM_SupportId.Current;
        // With no ID, nothing is copied and no telemetry is sent.
        if (string.IsNullOrWhiteSpace(supportId)) return;

        GUIUtility.systemCopyBuffer = supportId;
        // The copied notice stays in the label until RefreshSupportIdUi next rewrites it.
        if (supportIdText != null) supportIdText.text = RM_Loc.T("{0}（コピーしました）", new object[] { supportId });
        RM_Telemetry.Track("support_id.copied");
    }

    private void RefreshSupportIdUi()
    {
        string supportId = RM_SupportId.Current;
        bool hasId = !string.IsNullOrWhiteSpace(supportId);

        if (supportIdText != null)
            supportIdText.text = hasId ? supportId : RM_Loc.T("ログインすると表示されます");
        // Copying is enabled only when an ID exists, matching the early return in CopySupportId.
        if (copySupportIdButton != null)
            copySupportIdButton.interactable = hasId;
    }

    private void HandleSupportIdUpdated(string supportId)
    {
        RefreshSupportIdUi();
    }

    private void SelectResolution(int presetIndex)
    {
        // While a change awaits confirmation, further choices are ignored. This holds even if the
        // click arrives despite the buttons being made non-interactable.
        if (_confirmationActive)
            return;
        if (presetIndex < 0 || presetIndex >= RM_DisplaySettings.Presets.Length)
            return;

        var preset = RM_DisplaySettings.Presets[presetIndex];
        // A resolution choice keeps the confirmed fullscreen flag, and a mode choice keeps the
        // confirmed width and height. Both start from the confirmed selection, never from the
        // pending one.
        BeginDisplayChange(new RM_DisplaySettings.DisplaySelection(
            preset.Width,
            preset.Height,
            _confirmedSelection.Fullscreen));
    }

    private void SelectDisplayMode(bool fullscreen)
    {
        if (_confirmationActive)
            return;
        BeginDisplayChange(new RM_DisplaySettings.DisplaySelection(
            _confirmedSelection.Width,
            _confirmedSelection.Height,
            fullscreen));
    }

    private void BeginDisplayChange(RM_DisplaySettings.DisplaySelection next)
    {
        // If the choice equals the confirmed selection under DisplaySelection's ==, nothing is
        // applied and no countdown starts.
        if (next == _confirmedSelection) return;

        // The previous selection must be captured before Apply, because a revert restores exactly
        // this value.
        _previousSelection = _confirmedSelection;
        _pendingSelection = next;
        _confirmationActive = true;
        _confirmationDeadline = Time.realtimeSinceStartup + DisplayConfirmationSeconds;

        // The new mode takes effect immediately so the user can judge it. It is written with
        // Persist only in ConfirmPendingDisplayChange.
        RM_DisplaySettings.Apply(next);
        SetDisplaySelectionInteractable(false);
        if (displayConfirmationRoot != null)
        {
            displayConfirmationRoot.SetActive(true);
            // Moving the overlay to last sibling draws it above the panel's other children.
            displayConfirmationRoot.transform.SetAsLastSibling();
        }
        UpdateConfirmationMessage(Mathf.CeilToInt(DisplayConfirmationSeconds));
    }

    private void ConfirmPendingDisplayChange()
    {
        // Both confirm and revert return early when no change is pending, so a timeout and a
        // button click in the same frame run only once.
        if (!_confirmationActive) return;
        _confirmationActive = false;
        _confirmedSelection = _pendingSelection;
        RM_DisplaySettings.Persist(_confirmedSelection);
        HideDisplayConfirmation();
        RefreshDisplayUi();
    }

    private void RevertPendingDisplayChange()
    {
        if (!_confirmationActive) return;
        _confirmationActive = false;
        // The revert reapplies the earlier selection but never persists anything. Whatever was
        // stored before stays stored.
        RM_DisplaySettings.Apply(_previousSelection);
        _confirmedSelection = _previousSelection;
        HideDisplayConfirmation();
        RefreshDisplayUi();
    }

    private void HideDisplayConfirmation()
    {
        if (displayConfirmationRoot != null)
            displayConfirmationRoot.SetActive(false);
        SetDisplaySelectionInteractable(true);
    }

    private void UpdateConfirmationMessage(int seconds)
    {
        if (displayConfirmationMessageText == null)
            return;
        // The message always describes the pending selection and the whole seconds left, starting
        // at 10.
        string mode = _pendingSelection.Fullscreen ? RM_Loc.T("フルスクリーン") : RM_Loc.T("ウィンドウ");
        displayConfirmationMessageText.text = RM_Loc.T(
            "{0}x{1} / {2} を使用しますか？\n{3}秒以内にOKを押さない場合は、自動でキャンセルして元の設定へ戻します。",
            new object[] { _pendingSelection.Width, _pendingSelection.Height, mode, seconds });
    }

    /// <summary>
    /// The UI shows the confirmed selection, not the pending one, so it only changes to the new
    /// size after OK.
    /// </summary>
    private void RefreshDisplayUi()
    {
        if (currentDisplayText != null)
        {
            string currentMode = _confirmedSelection.Fullscreen
                ? RM_Loc.T("フルスクリーン")
                : RM_Loc.T("ウィンドウ");
            currentDisplayText.text = RM_Loc.T("現在の選択: {0}x{1} / {2}",
                new object[] { _confirmedSelection.Width, _confirmedSelection.Height, currentMode });
        }

        var availablePresets = RM_DisplaySettings.GetAvailablePresets();

        int resolutionCount = resolutionButtons?.Length ?? 0;
        for (int i = 0; i < resolutionCount; i++)
        {
            var button = resolutionButtons[i];
            // Buttons beyond the preset list are skipped entirely and keep whatever state they
            // had.
            if (button == null || i >= RM_DisplaySettings.Presets.Length) continue;
            var preset = RM_DisplaySettings.Presets[i];
            bool isAvailable = false;
            for (int j = 0; j < availablePresets.Count; j++)
            {
                // A preset counts as available when some available entry has the same width and
                // height. Presets the display cannot offer hide their button.
                if (availablePresets[j].Width != preset.Width) continue;
                if (availablePresets[j].Height != preset.Height) continue;
                isAvailable = true;
                break;
            }
            button.gameObject.SetActive(isAvailable);

            bool isSelected = _confirmedSelection.Width == preset.Width
                && _confirmedSelection.Height == preset.Height;
            // When the label array is shorter than the button array, the button is tinted without
            // a label.
            var label = resolutionButtonLabels != null && i < resolutionButtonLabels.Length
                ? resolutionButtonLabels[i]
                : null;
            SetButtonVisual(button, label, isSelected);
        }

        if (windowedButtonLabel != null)
            windowedButtonLabel.text = RM_Loc.T("ウィンドウ");
        if (fullscreenButtonLabel != null)
            fullscreenButtonLabel.text = RM_Loc.T("フルスクリーン");

        SetButtonVisual(windowedButton, windowedButtonLabel, !_confirmedSelection.Fullscreen);
        SetButtonVisual(fullscreenButton, fullscreenButtonLabel, _confirmedSelection.Fullscreen);
        // Keeps the display buttons locked while a confirmation is showing, even when this refresh
        // comes from OnEnable or Open.
        SetDisplaySelectionInteractable(!_confirmationActive);
    }

    private void SetDisplaySelectionInteractable(bool interactable)
    {
        if (resolutionButtons != null)
        {
            foreach (var button in resolutionButtons)
            {
                if (button != null)
                    button.interactable = interactable;
            }
        }

        if (windowedButton != null)
            windowedButton.interactable = interactable;
        if (fullscreenButton != null)
            fullscreenButton.interactable = interactable;
    }

    private void SetButtonVisual(Button button, TMP_Text label, bool selected)
    {
        if (button != null)
        {
            // Only the button's target graphic and the label text are recolored. A null button or
            // label is simply skipped.
            var targetGraphic = button.targetGraphic;
            if (targetGraphic != null)
                targetGraphic.color = selected ? selectedColor : idleColor;
        }
        if (label != null)
            label.color = selected ? selectedTextColor : idleTextColor;
    }

    // -------------------------------------------------------- OBS連携

    private void ToggleObsOutput()
    {
        // The toggle flips based on IsRunning. The UI is refreshed straight away as well as
        // through StateChanged.
        RM_ObsStreamService.SetEnabled(!RM_ObsStreamService.IsRunning);
        RefreshObsUi();
    }

    private void CopyObsUrl()
    {
        // Copying needs both a running service and a non-blank URL.
        if (!RM_ObsStreamService.IsRunning || string.IsNullOrWhiteSpace(RM_ObsStreamService.CurrentUrl))
            return;

        GUIUtility.systemCopyBuffer = RM_ObsStreamService.CurrentUrl;
        if (obsStatusText != null)
            obsStatusText.text = RM_Loc.T("{0}（URLをコピーしました）", new object[] { RM_ObsStreamService.CurrentUrl });
    }

    private void HandleObsStateChanged()
    {
        RefreshObsUi();
    }

    private void RefreshObsUi()
    {
        bool running = RM_ObsStreamService.IsRunning;

        if (obsToggleButtonLabel != null)
            obsToggleButtonLabel.text = running ? RM_Loc.T("OBS出力: ON") : RM_Loc.T("OBS出力: OFF");
        SetButtonVisual(obsToggleButton, obsToggleButtonLabel, running);

        if (obsStatusText != null)
        {
            // Status priority is the URL while running, then the last error if any, then the
            // stopped text.
            if (running)
                obsStatusText.text = RM_ObsStreamService.CurrentUrl;
            else if (!string.IsNullOrWhiteSpace(RM_ObsStreamService.LastError))
                obsStatusText.text = RM_ObsStreamService.LastError;
            else
                obsStatusText.text = RM_Loc.T("停止中");
        }

        if (obsCopyUrlButton != null)
            obsCopyUrlButton.interactable = running;
    }
}
