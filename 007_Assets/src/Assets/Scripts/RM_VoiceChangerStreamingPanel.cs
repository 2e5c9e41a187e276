/*
 * Builds and runs a voice-changer control panel on the streaming canvas, placed just below a
 * status panel and reused if one already sits under the canvas by name. EnsureOnCanvas finds or
 * creates the panel and calls Initialize, which attaches a voice changer to the microphone driver,
 * builds the widget rows, subscribes to character-loaded and locale events, and starts a forced
 * model sync. SyncCharacterVoiceModelAsync loads the current character's voice model and applies
 * its saved pitch, output device and monitor settings, enabling conversion only when the character
 * asks for it. Update polls every 0.25 s for a change of character identity and refreshes the
 * status badge. Button and slider handlers push settings to the voice changer and write them back
 * to the character record, with slider saves debounced by 0.5 s; _suppressUiEvents keeps
 * code-driven widget updates from re-entering the handlers.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The panel is built entirely in code: every widget field is assigned by BuildUi, which runs only
/// through EnsureOnCanvas and Initialize.
/// </summary>
public sealed class RM_VoiceChangerStreamingPanel : MonoBehaviour
{
    /// <summary>
    /// ActiveOnColor marks conversion on, auto pitch on and the slider fill; MonitorOnColor marks
    /// monitoring on; InactiveOffColor marks off states.
    /// </summary>
    private static readonly Color PanelBgColor = new Color32(24, 45, 48, 244);
    private static readonly Color ActiveOnColor = new Color32(53, 145, 129, 255);
    private static readonly Color MonitorOnColor = new Color32(215, 103, 83, 255);
    private static readonly Color InactiveOffColor = new Color32(108, 114, 122, 255);
    private static readonly Color SoftTextColor = new Color32(190, 219, 217, 255);

    private RM_AituberStreamingUi _streamingUi;
    private RM_MicrophoneLipSyncDriver _micDriver;
    private RM_BeatriceVoiceChanger _voiceChanger;

    private TMP_Text _titleText;
    private TMP_Text _statusBadgeText;
    private Button _enableToggleButton;
    private Image _enableToggleImage;
    private TMP_Text _enableToggleLabel;
    private Button _monitorToggleButton;
    private Image _monitorToggleImage;
    private TMP_Text _monitorToggleLabel;
    private TMP_Dropdown _outputDeviceDropdown;
    private Button _refreshDevicesButton;
    private TMP_Text _refreshDevicesLabel;

    private Button _presetAutoPitchButton;
    private Image _presetAutoPitchImage;
    private TMP_Text _presetAutoPitchLabel;
    private Button _presetMaleToFemaleButton;
    private TMP_Text _presetMaleToFemaleLabel;
    private Button _presetFemaleToMaleButton;
    private TMP_Text _presetFemaleToMaleLabel;
    private TMP_Text _pitchLabelText;
    private TMP_Text _pitchValueText;
    private Slider _pitchSlider;

    /// <summary>
    /// True while code sets the dropdown or slider itself, so HandleOutputDeviceSelected and
    /// HandlePitchChanged ignore those changes instead of saving them.
    /// </summary>
    private bool _suppressUiEvents;
    /// <summary>
    /// True from the start of a model load until its result is applied or fails; RefreshUiState
    /// uses it to disable the enable toggle and show loading text.
    /// </summary>
    private bool _isLoadingModel;

    /// <summary>
    /// Linked to the destroy token and replaced on each load; cancelling it makes an older load
    /// return after its await without applying settings.
    /// </summary>
    private CancellationTokenSource _loadCts;
    /// <summary>
    /// Identity string from BuildCharacterIdentity that the last sync was started for. It is
    /// recorded before the load runs, so a failed load is not retried by Update until the identity
    /// changes or a forced sync arrives.
    /// </summary>
    private string _loadedCharacterIdentity = string.Empty;
    /// <summary>
    /// Output devices from the last refresh, in the same order as the dropdown options, so a
    /// dropdown index maps directly to an entry here.
    /// </summary>
    private List<RM_AudioOutputDeviceManager.OutputDeviceInfo> _devices =
        new List<RM_AudioOutputDeviceManager.OutputDeviceInfo>();
    /// <summary>
    /// Unscaled time before which Update skips the identity poll and badge refresh.
    /// </summary>
    private float _nextStatusRefreshTime;

    // ピッチスライダーの小刻み変更による/Characters書き込みコストを削減する。
    private bool _pitchDirtyForSave;
    /// <summary>
    /// Unscaled time after which Update flushes the pending pitch save; each slider move pushes it
    /// 0.5 s further out.
    /// </summary>
    private float _pitchSaveAfterTime;

    /// <summary>
    /// Returns null when there is no status panel, external preview mode is on, or no parent canvas
    /// exists. Otherwise it reuses a direct canvas child named VoiceChangerStreamingPanel that
    /// carries this component, or builds a new panel styled with the status panel's sprite.
    /// </summary>
    public static RM_VoiceChangerStreamingPanel EnsureOnCanvas(
        RM_VTuberStreamingStatusPanel statusPanel,
        RM_AituberStreamingUi streamingUi,
        RM_MicrophoneLipSyncDriver micDriver,
        TMP_Dropdown templateDropdown,
        TMP_FontAsset fallbackFont)
    {
        if (statusPanel == null) return null;
        // StreamingScene 取り込み(PreviewSelectedAsStreamingCharacter) 時は CreateScene 用の
        // ボイチェン UI 自体を生成しない : ここでモデルを読むと CreateScene の Mic を経由して
        // Scene 間で重複変換が起きる原因になり得るため明示的にスキップする。
        if (streamingUi != null && streamingUi.IsExternalPreviewMode) return null;

        // Passing true lets an inactive parent canvas be found as well.
        Canvas canvas = statusPanel.GetComponentInParent<Canvas>(true);
        if (canvas == null) return null;

        // Transform.Find by plain name only looks at direct children, so a panel nested deeper
        // under the canvas is not reused.
        Transform existing = canvas.transform.Find("VoiceChangerStreamingPanel");
        if (existing != null)
        {
            RM_VoiceChangerStreamingPanel found;
            if (existing.TryGetComponent(out found)) return found;
        }

        Image baseImage = statusPanel.GetComponent<Image>();
        Sprite roundRect = baseImage != null ? baseImage.sprite : null;
        TMP_FontAsset font = fallbackFont != null ? fallbackFont : TMP_Settings.defaultFontAsset;

        GameObject go = new GameObject(
            "VoiceChangerStreamingPanel",
            typeof(RectTransform),
            typeof(Image),
            typeof(LayoutElement),
            typeof(VerticalLayoutGroup),
            typeof(RM_VoiceChangerStreamingPanel));
        go.transform.SetParent(canvas.transform, false);
        // The next sibling index keeps the panel drawn right after the status panel in the canvas
        // hierarchy.
        go.transform.SetSiblingIndex(statusPanel.transform.GetSiblingIndex() + 1);

        RectTransform statusRt = statusPanel.GetComponent<RectTransform>();
        // The top edge sits 12 units below the status panel's bottom: with anchoredPosition.y =
        // -20 and height 360, topY = -20 - 360 - 12 = -392. Without a RectTransform, fixed
        // fallbacks are used (y -404, x 28, width 340); width is taken from the status panel only
        // when it is wider than 100.
        float topY = statusRt != null ? statusRt.anchoredPosition.y - statusRt.sizeDelta.y - 12f : -404f;
        float width = statusRt != null && statusRt.sizeDelta.x > 100f ? statusRt.sizeDelta.x : 340f;

        RectTransform rt = go.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(0f, 1f);
        rt.pivot = new Vector2(0f, 1f);
        rt.anchoredPosition = new Vector2(statusRt != null ? statusRt.anchoredPosition.x : 28f, topY);
        rt.sizeDelta = new Vector2(width, 248f);
        // ignoreLayout keeps any layout group on the canvas from moving or resizing the panel away
        // from the position computed above.
        go.GetComponent<LayoutElement>().ignoreLayout = true;

        Image img = go.GetComponent<Image>();
        img.sprite = roundRect;
        img.type = roundRect != null ? Image.Type.Sliced : Image.Type.Simple;
        img.color = PanelBgColor;

        // Rows stretch to the panel width, but height is not force-expanded, so each row keeps the
        // preferred height from its LayoutElement.
        VerticalLayoutGroup layout = go.GetComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(16, 16, 12, 12);
        layout.spacing = 8f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        RM_VoiceChangerStreamingPanel panel = go.GetComponent<RM_VoiceChangerStreamingPanel>();
        panel.Initialize(streamingUi, micDriver, templateDropdown, roundRect, font);
        return panel;
    }

    /// <summary>
    /// The order matters: the voice changer must exist before BuildUi's closing RefreshUiState
    /// reads it, and the dropdown must be built before RefreshOutputDeviceDropdown fills _devices,
    /// which the sync then uses to resolve the output device.
    /// </summary>
    private void Initialize(
        RM_AituberStreamingUi streamingUi,
        RM_MicrophoneLipSyncDriver micDriver,
        TMP_Dropdown templateDropdown,
        Sprite roundRect,
        TMP_FontAsset font)
    {
        _streamingUi = streamingUi;
        _micDriver = micDriver;

        // The voice changer is obtained on the microphone driver's object if there is one, else on
        // the streaming UI's object, else on the panel itself.
        GameObject anchor = _micDriver != null
            ? _micDriver.gameObject
            : _streamingUi != null
                ? _streamingUi.gameObject
                : gameObject;

        _voiceChanger = RM_BeatriceVoiceChanger.GetOrCreate(anchor);
        // The driver is attached here and again on each sync, so a voice changer obtained from an
        // existing object is always fed by this driver.
        if (_micDriver != null) _voiceChanger.AttachMicrophoneDriver(_micDriver);

        BuildUi(templateDropdown, roundRect, font);

        if (_streamingUi != null) _streamingUi.CharacterLoaded += HandleCharacterLoaded;
        RM_Locale.Changed += HandleLocaleChanged;

        RefreshOutputDeviceDropdown();
        // forceReload is needed because _loadedCharacterIdentity starts empty and a missing
        // character also yields an empty identity; without it the no-model path that unloads and
        // refreshes the UI would be skipped.
        SyncCharacterVoiceModelAsync(forceReload: true).Forget();
    }

    /// <summary>
    /// Stacks six children under the panel's vertical layout: header, toggle row, output device
    /// row, preset row, pitch header and the slider. It ends with RefreshUiState, which replaces
    /// the placeholder labels and colours given at creation.
    /// </summary>
    private void BuildUi(TMP_Dropdown templateDropdown, Sprite roundRect, TMP_FontAsset font)
    {
        GameObject headerRow = CreateRow("HeaderRow", transform, spacing: 8f, height: 22f);
        _titleText = CreateLabel(
            name: "Title",
            parent: headerRow.transform,
            text: RM_Loc.T("ボイスチェンジャー"),
            size: 14f,
            font: font,
            color: Color.white,
            style: FontStyles.Bold);
        // A flexible width lets the title take the space the 128-wide status badge leaves.
        _titleText.GetComponent<LayoutElement>().flexibleWidth = 1f;

        _statusBadgeText = CreateLabel(
            name: "StatusBadge",
            parent: headerRow.transform,
            text: RM_Loc.T("未読込"),
            size: 11.5f,
            font: font,
            color: SoftTextColor,
            style: FontStyles.Normal);
        _statusBadgeText.alignment = TextAlignmentOptions.MidlineRight;
        _statusBadgeText.GetComponent<LayoutElement>().preferredWidth = 128f;

        GameObject toggleRow = CreateRow("ToggleRow", transform, spacing: 8f, height: 38f);
        _enableToggleButton = CreatePillButton(
            "VoiceChangerToggleButton",
            RM_Loc.T("ボイチェン: OFF"),
            toggleRow.transform, roundRect, font, InactiveOffColor,
            out _enableToggleImage, out _enableToggleLabel);
        // The two toggles both have flexible width 1, so they split the row equally.
        _enableToggleButton.GetComponent<LayoutElement>().flexibleWidth = 1f;
        _enableToggleButton.onClick.AddListener(ToggleVoiceChangerEnabled);

        _monitorToggleButton = CreatePillButton(
            "VoiceMonitorToggleButton",
            RM_Loc.T("自分用試聴: OFF"),
            toggleRow.transform, roundRect, font, InactiveOffColor,
            out _monitorToggleImage, out _monitorToggleLabel);
        _monitorToggleButton.GetComponent<LayoutElement>().flexibleWidth = 1f;
        _monitorToggleButton.onClick.AddListener(ToggleMonitorEnabled);

        GameObject outputRow = CreateRow("OutputDeviceRow", transform, spacing: 6f, height: 36f);
        _outputDeviceDropdown = CloneOrCreateDropdown(
            "VoiceOutputDropdown", outputRow.transform, templateDropdown, font);

        if (_outputDeviceDropdown != null)
        {
            LayoutElement dropLayout = _outputDeviceDropdown.GetComponent<LayoutElement>();
            if (dropLayout == null) dropLayout = _outputDeviceDropdown.gameObject.AddComponent<LayoutElement>();
            dropLayout.flexibleWidth = 1f;
            dropLayout.preferredHeight = 36f;

            // A fresh event drops any listeners that came with the dropdown, so only
            // HandleOutputDeviceSelected reacts to selections.
            _outputDeviceDropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
            _outputDeviceDropdown.onValueChanged.AddListener(HandleOutputDeviceSelected);
        }

        _refreshDevicesButton = CreatePillButton(
            "RefreshOutputDevicesButton",
            RM_Loc.T("更新"),
            outputRow.transform, roundRect, font, new Color(1f, 1f, 1f, 0.16f),
            out _, out _refreshDevicesLabel);
        LayoutElement refreshLayout = _refreshDevicesButton.GetComponent<LayoutElement>();
        // Fixed 62-unit width with no flex, so the dropdown absorbs the rest of the row.
        refreshLayout.preferredWidth = 62f;
        refreshLayout.flexibleWidth = 0f;
        _refreshDevicesButton.onClick.AddListener(RefreshOutputDeviceDropdown);

        GameObject presetRow = CreateRow("TuningPresetRow", transform, spacing: 6f, height: 30f);

        // The ON label and colour are placeholders until RefreshUiState at the end of BuildUi sets
        // the real state.
        _presetAutoPitchButton = CreatePillButton(
            "PresetAutoPitchButton",
            RM_Loc.T("自動ピッチ: ON"),
            presetRow.transform, roundRect, font, ActiveOnColor,
            out _presetAutoPitchImage, out _presetAutoPitchLabel);
        // A weight of 1.15 against 1 and 1 gives this button slightly more width than each of the
        // two preset buttons.
        _presetAutoPitchButton.GetComponent<LayoutElement>().flexibleWidth = 1.15f;
        _presetAutoPitchButton.onClick.AddListener(ToggleAutoPitchEnabled);

        _presetMaleToFemaleButton = CreatePillButton(
            "PresetM2FButton",
            RM_Loc.T("男→女 (+15)"),
            presetRow.transform, roundRect, font, new Color(1f, 1f, 1f, 0.14f),
            out _, out _presetMaleToFemaleLabel);
        _presetMaleToFemaleButton.GetComponent<LayoutElement>().flexibleWidth = 1f;
        // The gender presets switch auto pitch off and set a fixed shift: +15 semitones here, -14
        // on the other button.
        _presetMaleToFemaleButton.onClick.AddListener(() => ApplyQuickPreset(autoPitch: false, pitchSemitones: +15f));

        _presetFemaleToMaleButton = CreatePillButton(
            "PresetF2MButton",
            RM_Loc.T("女→男 (-14)"),
            presetRow.transform, roundRect, font, new Color(1f, 1f, 1f, 0.14f),
            out _, out _presetFemaleToMaleLabel);
        _presetFemaleToMaleButton.GetComponent<LayoutElement>().flexibleWidth = 1f;
        _presetFemaleToMaleButton.onClick.AddListener(() => ApplyQuickPreset(autoPitch: false, pitchSemitones: -14f));

        GameObject pitchRow = CreateRow("PitchHeaderRow", transform, spacing: 6f, height: 18f);
        _pitchLabelText = CreateLabel(
            name: "PitchLabel",
            parent: pitchRow.transform,
            text: RM_Loc.T("自動ピッチ微調整（半音）"),
            size: 12f,
            font: font,
            color: SoftTextColor,
            style: FontStyles.Normal);
        _pitchLabelText.GetComponent<LayoutElement>().flexibleWidth = 1f;

        // "0.0" matches the slider's starting value, which CreateCompactSlider sets to 0 without
        // notification.
        _pitchValueText = CreateLabel(
            name: "PitchValue",
            parent: pitchRow.transform,
            text: "0.0",
            size: 12f,
            font: font,
            color: Color.white,
            style: FontStyles.Bold);
        _pitchValueText.alignment = TextAlignmentOptions.MidlineRight;
        _pitchValueText.GetComponent<LayoutElement>().preferredWidth = 54f;

        // ピッチ : 半音単位で ±24 まで。
        _pitchSlider = CreateCompactSlider("PitchSlider", transform, roundRect, -24f, +24f);
        // Drag changes reach HandlePitchChanged; code-driven updates use SetValueWithoutNotify and
        // bypass it.
        _pitchSlider.onValueChanged.AddListener(HandlePitchChanged);

        RefreshUiState();
    }

    /// <summary>
    /// Hides any open dropdown list and flushes a debounced pitch save, since Update stops running
    /// while the panel is disabled and would otherwise never write it.
    /// </summary>
    private void OnDisable()
    {
        if (_outputDeviceDropdown != null) _outputDeviceDropdown.Hide();
        FlushPendingPitchSaveIfNeeded();
    }

    /// <summary>
    /// Unsubscribes both events, cancels an in-flight model load and writes any pending pitch
    /// change before the panel goes away.
    /// </summary>
    private void OnDestroy()
    {
        if (_streamingUi != null) _streamingUi.CharacterLoaded -= HandleCharacterLoaded;
        RM_Locale.Changed -= HandleLocaleChanged;
        CancelPendingLoad();
        FlushPendingPitchSaveIfNeeded();
    }

    /// <summary>
    /// Each frame it checks external preview mode, flushes the debounced pitch save when due, and
    /// every 0.25 s polls the character identity and refreshes the badge.
    /// </summary>
    private void Update()
    {
        // 外部プレビュー(StreamingScene 側)要求中はこちらの ボイチェンモデル読込 / ピッチ保存のトリガを止める。
        if (_streamingUi != null && _streamingUi.IsExternalPreviewMode)
        {
            // Deactivating stops Update and runs OnDisable, so any pending pitch save is flushed;
            // nothing here turns the panel back on.
            gameObject.SetActive(false);
            return;
        }
        // With _pitchSaveAfterTime = 12.3 and the clock at 12.31, the pending save is written now;
        // any slider move before then would have moved the deadline further out.
        if (_pitchDirtyForSave && Time.unscaledTime >= _pitchSaveAfterTime)
        {
            FlushPendingPitchSaveIfNeeded();
        }

        if (Time.unscaledTime < _nextStatusRefreshTime) return;
        // Polling at 0.25 s: a frame at 10.00 sets the next check to 10.25, and frames before that
        // return here.
        _nextStatusRefreshTime = Time.unscaledTime + 0.25f;

        // キャラ識別情報が変わったときだけモデルを同期する。
        string currentIdentity = BuildCharacterIdentity(_streamingUi != null ? _streamingUi.CurrentCharacter : null);
        if (!string.Equals(currentIdentity, _loadedCharacterIdentity, StringComparison.Ordinal))
        {
            // forceReload false makes the sync compare identities again itself before doing any
            // work.
            SyncCharacterVoiceModelAsync(forceReload: false).Forget();
        }

        RefreshStatusBadgeOnly();
    }

    /// <summary>
    /// A loaded-character event always forces a reload, even when the identity string has not
    /// changed.
    /// </summary>
    private void HandleCharacterLoaded(GameObject _, RM_FacePatchController __)
    {
        SyncCharacterVoiceModelAsync(forceReload: true).Forget();
    }

    /// <summary>
    /// Re-translates the fixed labels directly; the state-dependent labels are rewritten by
    /// RefreshUiState, and the dropdown options are rebuilt.
    /// </summary>
    private void HandleLocaleChanged(RM_Language _)
    {
        if (_titleText != null) _titleText.text = RM_Loc.T("ボイスチェンジャー");
        if (_refreshDevicesLabel != null) _refreshDevicesLabel.text = RM_Loc.T("更新");
        if (_presetMaleToFemaleLabel != null) _presetMaleToFemaleLabel.text = RM_Loc.T("男→女 (+15)");
        if (_presetFemaleToMaleLabel != null) _presetFemaleToMaleLabel.text = RM_Loc.T("女→男 (-14)");
        RefreshOutputDeviceDropdown();
        RefreshUiState();
    }

    /// <summary>
    /// Records the new identity, cancels any earlier load, and either unloads the model when the
    /// character has no model path or loads it and applies pitch, device, monitor and enable
    /// settings. Without forceReload it returns when the identity is unchanged. Errors are caught
    /// inside, because a UniTaskVoid has no caller to receive them.
    /// </summary>
    private async UniTaskVoid SyncCharacterVoiceModelAsync(bool forceReload)
    {
        // 外部プレビューモード中は ボイチェンモデルのロードをスキップ : StreamingScene の
        // ボイチェンが動いている中に CreateScene 側でも変換を有効化すると Mic が 2 処理を通り重複変換になる。
        if (_streamingUi != null && _streamingUi.IsExternalPreviewMode) return;

        RM_MeshySave.CreatedCharacter character = _streamingUi != null
            ? _streamingUi.CurrentCharacter
            : null;
        string characterIdentity = BuildCharacterIdentity(character);

        if (!forceReload && string.Equals(_loadedCharacterIdentity, characterIdentity, StringComparison.Ordinal))
        {
            return;
        }
        // Recorded before anything can fail, so even a failed or skipped load counts as synced for
        // Update's identity poll.
        _loadedCharacterIdentity = characterIdentity;

        // Cancelling first makes any earlier load still awaiting see its token cancelled and
        // return without applying stale settings.
        CancelPendingLoad();
        if (_voiceChanger == null) return;

        if (_micDriver != null) _voiceChanger.AttachMicrophoneDriver(_micDriver);

        // ボイス未作成: 変換を止めてモデルを外す。
        if (character == null ||
            string.IsNullOrWhiteSpace(character.voiceChangerModelPath))
        {
            // No character or a blank model path means no voice: loading is cleared, conversion
            // stopped and the model unloaded.
            _isLoadingModel = false;
            _voiceChanger.SetConversionEnabled(false);
            _voiceChanger.UnloadModel();
            RefreshUiState();
            return;
        }

        _isLoadingModel = true;
        RefreshUiState();

        // Linking to the destroy token means destroying the panel also cancels the load.
        _loadCts = CancellationTokenSource.CreateLinkedTokenSource(this.GetCancellationTokenOnDestroy());
        CancellationToken ct = _loadCts.Token;

        try
        {
            // The model key is the character's aituberId when set, otherwise the key built by
            // BuildCreatedCharacterKey.
            string key = !string.IsNullOrWhiteSpace(character.aituberId)
                ? character.aituberId
                : RM_MeshySave.BuildCreatedCharacterKey(character);

            bool loaded = await _voiceChanger.LoadModelFromPathOrUrlAsync(
                character.voiceChangerModelPath,
                key,
                ct);

            // A newer sync or destruction cancelled this load; the newer sync owns _isLoadingModel
            // and the UI from here on.
            if (ct.IsCancellationRequested) return;

            _isLoadingModel = false;

            // Pitch and device settings are applied even when the load reported failure; only
            // conversion depends on the result.
            bool autoPitch = character.voiceAutoPitchEnabled;
            // Saved pitch is clamped to the slider's range: 30 becomes 24 and -30 becomes -24.
            float pitch = Mathf.Clamp(character.voicePitchShiftSemitones, -24f, +24f);
            // Auto pitch strength is set as on or off only, 1 or 0.
            _voiceChanger.SetAutoPitchStrength(autoPitch ? 1f : 0f);
            _voiceChanger.SetPitchShiftSemitones(pitch);
            _voiceChanger.SetFormantShiftSemitones(0f);

            // The preferred device id is resolved against the current _devices list, and its
            // display name is looked up by ordinal id match; a null name becomes empty.
            string resolvedOutputDeviceId = RM_AudioOutputDeviceManager.ResolvePreferredOutputDeviceId(_devices);
            string resolvedOutputDeviceName = _devices.FirstOrDefault(d =>
                string.Equals(d.Id, resolvedOutputDeviceId, StringComparison.Ordinal)).Name
                ?? string.Empty;

            _voiceChanger.SetOutputDevice(resolvedOutputDeviceId, resolvedOutputDeviceName);
            _voiceChanger.SetMonitorEnabled(RM_AudioOutputDeviceManager.GetSavedMonitorEnabled());

            // Conversion is turned on only when the load succeeded and the character's saved flag
            // is set; otherwise it is turned off.
            bool shouldEnable = loaded && character.voiceChangerEnabled;
            if (shouldEnable)
            {
                _voiceChanger.SetConversionEnabled(true);
            }
            else
            {
                _voiceChanger.SetConversionEnabled(false);
            }

            // The slider moves without notification, so the value text is updated by hand to
            // match.
            _suppressUiEvents = true;
            if (_pitchSlider != null) _pitchSlider.SetValueWithoutNotify(pitch);
            if (_pitchValueText != null) _pitchValueText.text = FormatSemitone(pitch);
            _suppressUiEvents = false;

            RefreshUiState();
        }
        catch (OperationCanceledException)
        {
            // ignored
        }
        catch (Exception ex)
        {
            // Clears the loading state so the UI shows no model; the identity stays recorded, so
            // no retry happens until it changes or a character load forces one.
            _isLoadingModel = false;
            Debug.LogWarning($"[VoiceChangerStreaming] モデルの読み込みに失敗しました: {ex.Message}");
            RefreshUiState();
        }
    }

    /// <summary>
    /// Does nothing without a loaded model. Before flipping conversion it reapplies the preferred
    /// output device and saved monitor flag, then saves the resulting state to the current
    /// character.
    /// </summary>
    private void ToggleVoiceChangerEnabled()
    {
        if (_voiceChanger == null || !_voiceChanger.IsModelLoaded) return;

        bool nextEnabled = !_voiceChanger.IsConversionEnabled;

        string resolvedOutputDeviceId = RM_AudioOutputDeviceManager.ResolvePreferredOutputDeviceId(_devices);
        string resolvedOutputDeviceName = _devices.FirstOrDefault(d =>
            string.Equals(d.Id, resolvedOutputDeviceId, StringComparison.Ordinal)).Name
            ?? string.Empty;

        _voiceChanger.SetOutputDevice(resolvedOutputDeviceId, resolvedOutputDeviceName);
        _voiceChanger.SetMonitorEnabled(RM_AudioOutputDeviceManager.GetSavedMonitorEnabled());
        _voiceChanger.SetConversionEnabled(nextEnabled);

        RM_MeshySave.CreatedCharacter character = _streamingUi != null ? _streamingUi.CurrentCharacter : null;
        if (character != null)
        {
            // The state is read back from the voice changer rather than taken from nextEnabled, so
            // the saved flag matches what actually took effect.
            character.voiceChangerEnabled = _voiceChanger.IsConversionEnabled;
            RM_MeshySave.UpsertCreatedCharacter(character);
        }

        RefreshUiState();
    }

    /// <summary>
    /// The saved monitor setting is the source of truth: it is flipped and saved first, then pushed
    /// to the voice changer if there is one.
    /// </summary>
    private void ToggleMonitorEnabled()
    {
        bool nextMonitorEnabled = !RM_AudioOutputDeviceManager.GetSavedMonitorEnabled();
        RM_AudioOutputDeviceManager.SaveMonitorEnabled(nextMonitorEnabled);

        if (_voiceChanger != null) _voiceChanger.SetMonitorEnabled(nextMonitorEnabled);
        RefreshUiState();
    }

    /// <summary>
    /// Rebuilds the dropdown from the device manager's current list and selects the preferred
    /// device without firing the selection handler. Index 0 is kept when no id matches; with
    /// devices A, B, C and preferred id B, the selection is index 1.
    /// </summary>
    private void RefreshOutputDeviceDropdown()
    {
        if (_outputDeviceDropdown == null) return;

        _devices = RM_AudioOutputDeviceManager.GetOutputDevices();
        string resolvedId = RM_AudioOutputDeviceManager.ResolvePreferredOutputDeviceId(_devices);

        _suppressUiEvents = true;
        try
        {
            _outputDeviceDropdown.ClearOptions();

            List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>(_devices.Count);
            int selectedIndex = 0;
            for (int i = 0; i < _devices.Count; i++)
            {
                RM_AudioOutputDeviceManager.OutputDeviceInfo device = _devices[i];
                // Entries with an id flagged as a virtual cable get an " [OBS]" suffix; entries
                // with an empty id show their plain name.
                string displayName = string.IsNullOrEmpty(device.Id)
                    ? device.Name
                    : device.IsVirtualCableHint
                        ? $"{device.Name} [OBS]"
                        : device.Name;
                options.Add(new TMP_Dropdown.OptionData(displayName));

                if (string.Equals(device.Id, resolvedId, StringComparison.Ordinal))
                {
                    selectedIndex = i;
                }
            }

            _outputDeviceDropdown.AddOptions(options);
            // SetValueWithoutNotify plus the suppress flag keep the automatic selection from being
            // saved as a user choice.
            _outputDeviceDropdown.SetValueWithoutNotify(selectedIndex);
            _outputDeviceDropdown.RefreshShownValue();
        }
        finally
        {
            // The finally block clears the flag even if rebuilding the options throws, so later
            // user selections are not ignored.
            _suppressUiEvents = false;
        }
    }

    /// <summary>
    /// Options were added in _devices order, so the index selects the matching device; out-of-range
    /// indexes are ignored. The choice is saved as the preference before being applied.
    /// </summary>
    private void HandleOutputDeviceSelected(int index)
    {
        if (_suppressUiEvents) return;
        if (index < 0 || index >= _devices.Count) return;

        RM_AudioOutputDeviceManager.OutputDeviceInfo device = _devices[index];
        RM_AudioOutputDeviceManager.SavePreferredOutputDevice(device.Id, device.Name);

        if (_voiceChanger != null)
        {
            _voiceChanger.SetOutputDevice(device.Id, device.Name);
        }
    }

    /// <summary>
    /// The current state comes from the character when present, otherwise from a voice changer
    /// strength above 0.5. Turning auto pitch on resets the shift to 0; turning it off keeps the
    /// character's saved shift, or 0 without a character.
    /// </summary>
    private void ToggleAutoPitchEnabled()
    {
        RM_MeshySave.CreatedCharacter character = _streamingUi != null ? _streamingUi.CurrentCharacter : null;
        bool nextAutoPitch = !(character != null ? character.voiceAutoPitchEnabled : _voiceChanger != null && _voiceChanger.AutoPitchStrength > 0.5f);
        float pitch = nextAutoPitch ? 0f : (character != null ? character.voicePitchShiftSemitones : 0f);
        ApplyQuickPreset(nextAutoPitch, pitch);
    }

    /// <summary>
    /// Clamps the shift to ±24, moves the slider without notification, applies auto pitch, shift
    /// and a zero formant to the voice changer, and saves the character at once rather than through
    /// the debounce.
    /// </summary>
    private void ApplyQuickPreset(bool autoPitch, float pitchSemitones)
    {
        float clampedPitch = Mathf.Clamp(pitchSemitones, -24f, +24f);

        _suppressUiEvents = true;
        if (_pitchSlider != null) _pitchSlider.SetValueWithoutNotify(clampedPitch);
        if (_pitchValueText != null) _pitchValueText.text = FormatSemitone(clampedPitch);
        _suppressUiEvents = false;

        if (_voiceChanger != null)
        {
            _voiceChanger.SetAutoPitchStrength(autoPitch ? 1f : 0f);
            _voiceChanger.SetPitchShiftSemitones(clampedPitch);
            _voiceChanger.SetFormantShiftSemitones(0f);
        }

        RM_MeshySave.CreatedCharacter character = _streamingUi != null ? _streamingUi.CurrentCharacter : null;
        if (character != null)
        {
            character.voiceAutoPitchEnabled = autoPitch;
            character.voicePitchShiftSemitones = clampedPitch;
            character.voiceFormantShiftSemitones = 0f;
            RM_MeshySave.UpsertCreatedCharacter(character);
        }

        RefreshUiState();
    }

    /// <summary>
    /// Each drag step updates the value text and the voice changer immediately, but only marks the
    /// character for a save later in Update.
    /// </summary>
    private void HandlePitchChanged(float rawValue)
    {
        if (_suppressUiEvents) return;

        // スライダー分解能 (0.5 セミトーン) にスナップ
        float snapped = Mathf.Round(rawValue * 2f) * 0.5f;

        if (_pitchValueText != null) _pitchValueText.text = FormatSemitone(snapped);

        if (_voiceChanger != null)
        {
            _voiceChanger.SetPitchShiftSemitones(snapped);
        }

        // 連続ドラッグ中に Characters/*.json を書き込まない : 短期デバウンスで保存する。
        RM_MeshySave.CreatedCharacter character = _streamingUi != null ? _streamingUi.CurrentCharacter : null;
        // Without a current character nothing is marked dirty, so the shift affects the voice
        // changer only and is never saved.
        if (character != null)
        {
            character.voicePitchShiftSemitones = snapped;
            _pitchDirtyForSave = true;
            _pitchSaveAfterTime = Time.unscaledTime + 0.5f;
        }
    }

    /// <summary>
    /// The flag is cleared first, then whichever character is current at flush time is written.
    /// </summary>
    private void FlushPendingPitchSaveIfNeeded()
    {
        if (!_pitchDirtyForSave) return;
        _pitchDirtyForSave = false;
        RM_MeshySave.CreatedCharacter character = _streamingUi != null ? _streamingUi.CurrentCharacter : null;
        if (character != null) RM_MeshySave.UpsertCreatedCharacter(character);
    }

    /// <summary>
    /// Derives every button, label, colour and interactable flag from the voice changer's state,
    /// the saved monitor flag and the current character's auto pitch flag.
    /// </summary>
    private void RefreshUiState()
    {
        bool modelLoaded = _voiceChanger != null && _voiceChanger.IsModelLoaded;
        bool convEnabled = modelLoaded && _voiceChanger.IsConversionEnabled;
        bool monitorEnabled = RM_AudioOutputDeviceManager.GetSavedMonitorEnabled();

        if (_enableToggleButton != null)
        {
            // モデル読込中は ON にできないようにして多重準備を避ける。
            _enableToggleButton.interactable = modelLoaded && !_isLoadingModel;
        }

        if (_enableToggleLabel != null)
        {
            // Label priority: loading text first, then no-voice text when no model is loaded, then
            // ON or OFF.
            _enableToggleLabel.text = _isLoadingModel
                ? RM_Loc.T("モデル読込中…")
                : !modelLoaded
                    ? RM_Loc.T("ボイス未作成")
                    : convEnabled ? RM_Loc.T("ボイチェン: ON") : RM_Loc.T("ボイチェン: OFF");
        }
        if (_enableToggleImage != null)
        {
            _enableToggleImage.color = convEnabled ? ActiveOnColor : InactiveOffColor;
        }

        if (_monitorToggleLabel != null)
        {
            _monitorToggleLabel.text = monitorEnabled ? RM_Loc.T("自分用試聴: ON") : RM_Loc.T("自分用試聴: OFF");
        }
        if (_monitorToggleImage != null)
        {
            _monitorToggleImage.color = monitorEnabled ? MonitorOnColor : InactiveOffColor;
        }

        RM_MeshySave.CreatedCharacter character = _streamingUi != null ? _streamingUi.CurrentCharacter : null;
        // Auto pitch state is read from the character when one exists, otherwise from a voice
        // changer strength above 0.5, the same rule as ToggleAutoPitchEnabled.
        bool autoPitchOn = character != null ? character.voiceAutoPitchEnabled : _voiceChanger != null && _voiceChanger.AutoPitchStrength > 0.5f;

        if (_presetAutoPitchButton != null)
        {
            _presetAutoPitchButton.interactable = modelLoaded;
        }
        if (_presetAutoPitchLabel != null)
        {
            _presetAutoPitchLabel.text = autoPitchOn ? RM_Loc.T("自動ピッチ: ON") : RM_Loc.T("自動ピッチ: OFF");
        }
        if (_presetAutoPitchImage != null)
        {
            // The auto pitch button is highlighted only when a model is loaded and auto pitch is
            // on.
            _presetAutoPitchImage.color = modelLoaded && autoPitchOn
                ? ActiveOnColor
                : new Color(1f, 1f, 1f, 0.14f);
        }

        if (_pitchLabelText != null)
        {
            // With auto pitch on, the slider label presents the shift as fine adjustment on top of
            // automatic pitch.
            _pitchLabelText.text = autoPitchOn
                ? RM_Loc.T("自動ピッチ微調整（半音）")
                : RM_Loc.T("ピッチ調整（半音）");
        }
        if (_pitchSlider != null)
        {
            // The slider and both presets can be used only while a model is loaded.
            _pitchSlider.interactable = modelLoaded;
        }

        if (_presetMaleToFemaleButton != null) _presetMaleToFemaleButton.interactable = modelLoaded;
        if (_presetFemaleToMaleButton != null) _presetFemaleToMaleButton.interactable = modelLoaded;

        RefreshStatusBadgeOnly();
    }

    /// <summary>
    /// Badge priority: loading, then no model, then live conversion with its real-time factor, then
    /// standby. An RTF of 0.4567 shows as "ON (RTF 0.46)".
    /// </summary>
    private void RefreshStatusBadgeOnly()
    {
        if (_statusBadgeText == null) return;

        if (_isLoadingModel)
        {
            _statusBadgeText.text = RM_Loc.T("読込中…");
            return;
        }
        if (_voiceChanger == null || !_voiceChanger.IsModelLoaded)
        {
            _statusBadgeText.text = RM_Loc.T("作成画面で追加可");
            return;
        }
        if (_voiceChanger.IsActiveAndConverting)
        {
            _statusBadgeText.text = $"ON (RTF {_voiceChanger.LastRtf:F2})";
            return;
        }
        _statusBadgeText.text = RM_Loc.T("待機中");
    }

    /// <summary>
    /// Cancels then disposes the current source, ignoring exceptions; nulling the field makes
    /// repeat calls do nothing.
    /// </summary>
    private void CancelPendingLoad()
    {
        if (_loadCts != null)
        {
            try { _loadCts.Cancel(); _loadCts.Dispose(); }
            catch
            {
                // ignored
            }
            _loadCts = null;
        }
    }

    /// <summary>
    /// Joins aituberId, the created-character key and the model path with '|', so a change to any
    /// of them, such as a new model path alone, triggers a reload from Update. A null character
    /// gives an empty string.
    /// </summary>
    private static string BuildCharacterIdentity(RM_MeshySave.CreatedCharacter c)
    {
        if (c == null) return string.Empty;
        return $"{c.aituberId}|{RM_MeshySave.BuildCreatedCharacterKey(c)}|{c.voiceChangerModelPath}";
    }

    /// <summary>
    /// One decimal place with a plus sign only above 0.01: 2 gives "+2.0", 0 gives "0.0", -1.5
    /// gives "-1.5".
    /// </summary>
    private static string FormatSemitone(float v)
    {
        if (v > 0.01f) return $"+{v:F1}";
        return $"{v:F1}";
    }

    /// <summary>
    /// The row's preferred height is what the panel's vertical layout uses; children keep their own
    /// preferred or flexible widths because width is not force-expanded.
    /// </summary>
    private static GameObject CreateRow(string name, Transform parent, float spacing, float height)
    {
        GameObject row = new GameObject(name, typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        row.transform.SetParent(parent, false);
        row.GetComponent<LayoutElement>().preferredHeight = height;
        HorizontalLayoutGroup layout = row.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = spacing;
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        return row;
    }

    /// <summary>
    /// Auto-sizing shrinks text from the given size down to 9 before the single line is cut with an
    /// ellipsis; raycastTarget is off so labels do not block clicks.
    /// </summary>
    private static TMP_Text CreateLabel(
        string name, Transform parent, string text,
        float size, TMP_FontAsset font, Color color, FontStyles style)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI tmp = go.GetComponent<TextMeshProUGUI>();
        tmp.font = font;
        tmp.fontSize = size;
        tmp.enableAutoSizing = true;
        tmp.fontSizeMin = 9f;
        tmp.fontSizeMax = size;
        tmp.fontStyle = style;
        tmp.color = color;
        tmp.text = text;
        tmp.alignment = TextAlignmentOptions.MidlineLeft;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
        tmp.overflowMode = TextOverflowModes.Ellipsis;
        tmp.raycastTarget = false;
        return tmp;
    }

    /// <summary>
    /// The background image is also the button's target graphic for tint transitions. The label
    /// fills the button with a 6 by 2 inset and shrinks from 12.5 down to 9 before truncating.
    /// </summary>
    private static Button CreatePillButton(
        string name, string labelText, Transform parent, Sprite roundRect,
        TMP_FontAsset font, Color bgColor,
        out Image bgOut, out TMP_Text labelOut)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        go.GetComponent<LayoutElement>().preferredHeight = 36f;

        bgOut = go.GetComponent<Image>();
        bgOut.sprite = roundRect;
        bgOut.type = roundRect != null ? Image.Type.Sliced : Image.Type.Simple;
        bgOut.color = bgColor;

        GameObject labelGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelGo.transform.SetParent(go.transform, false);
        RectTransform rt = labelGo.GetComponent<RectTransform>();
        rt.anchorMin = Vector2.zero;
        rt.anchorMax = Vector2.one;
        rt.offsetMin = new Vector2(6f, 2f);
        rt.offsetMax = new Vector2(-6f, -2f);
        labelOut = labelGo.GetComponent<TextMeshProUGUI>();
        labelOut.font = font;
        labelOut.fontSize = 12.5f;
        labelOut.enableAutoSizing = true;
        labelOut.fontSizeMin = 9f;
        labelOut.fontSizeMax = 12.5f;
        labelOut.fontStyle = FontStyles.Bold;
        labelOut.color = Color.white;
        labelOut.alignment = TextAlignmentOptions.Center;
        labelOut.textWrappingMode = TextWrappingModes.NoWrap;
        labelOut.overflowMode = TextOverflowModes.Ellipsis;
        labelOut.text = labelText;
        labelOut.raycastTarget = false;

        Button button = go.GetComponent<Button>();
        button.targetGraphic = bgOut;
        return button;
    }

    /// <summary>
    /// With a template, it clones it under the parent, renames it, replaces its event, clears its
    /// options and makes it interactable. Without one it builds a default TMP dropdown from empty
    /// resources and sets every text, including inactive ones, to the given font at size 12.
    /// </summary>
    private static TMP_Dropdown CloneOrCreateDropdown(string name, Transform parent, TMP_Dropdown templateDropdown, TMP_FontAsset font)
    {
        if (templateDropdown != null)
        {
            GameObject clone = UnityEngine.Object.Instantiate(templateDropdown.gameObject, parent, false);
            clone.name = name;
            TMP_Dropdown newDropdown = clone.GetComponent<TMP_Dropdown>();
            newDropdown.onValueChanged = new TMP_Dropdown.DropdownEvent();
            newDropdown.ClearOptions();
            newDropdown.interactable = true;
            return newDropdown;
        }

        TMP_DefaultControls.Resources resources = new TMP_DefaultControls.Resources();
        GameObject go = TMP_DefaultControls.CreateDropdown(resources);
        go.name = name;
        go.transform.SetParent(parent, false);
        TMP_Text[] texts = go.GetComponentsInChildren<TMP_Text>(true);
        for (int i = 0; i < texts.Length; i++)
        {
            texts[i].font = font;
            texts[i].fontSize = 12f;
        }
        return go.GetComponent<TMP_Dropdown>();
    }

    /// <summary>
    /// Builds a background track, fill area with fill, and handle area with handle. All three share
    /// the same 6-unit horizontal inset so fill and handle line up with the track. Fractional
    /// values are allowed; half-semitone snapping happens in HandlePitchChanged.
    /// </summary>
    private static Slider CreateCompactSlider(string name, Transform parent, Sprite roundRect, float min, float max)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Slider), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        go.GetComponent<LayoutElement>().preferredHeight = 22f;

        GameObject bg = new GameObject("Background", typeof(RectTransform), typeof(Image));
        bg.transform.SetParent(go.transform, false);
        RectTransform bgRt = bg.GetComponent<RectTransform>();
        bgRt.anchorMin = new Vector2(0f, 0.5f);
        bgRt.anchorMax = new Vector2(1f, 0.5f);
        bgRt.offsetMin = new Vector2(6f, -3f);
        bgRt.offsetMax = new Vector2(-6f, +3f);
        Image bgImg = bg.GetComponent<Image>();
        bgImg.sprite = roundRect;
        bgImg.type = roundRect != null ? Image.Type.Sliced : Image.Type.Simple;
        bgImg.color = new Color(1f, 1f, 1f, 0.22f);

        GameObject fillArea = new GameObject("Fill Area", typeof(RectTransform));
        fillArea.transform.SetParent(go.transform, false);
        RectTransform fillAreaRt = fillArea.GetComponent<RectTransform>();
        fillAreaRt.anchorMin = new Vector2(0f, 0.5f);
        fillAreaRt.anchorMax = new Vector2(1f, 0.5f);
        fillAreaRt.offsetMin = new Vector2(6f, -3f);
        fillAreaRt.offsetMax = new Vector2(-6f, +3f);

        GameObject fill = new GameObject("Fill", typeof(RectTransform), typeof(Image));
        fill.transform.SetParent(fillArea.transform, false);
        RectTransform fillRt = fill.GetComponent<RectTransform>();
        fillRt.anchorMin = Vector2.zero;
        fillRt.anchorMax = Vector2.one;
        fillRt.offsetMin = Vector2.zero;
        fillRt.offsetMax = Vector2.zero;
        Image fillImg = fill.GetComponent<Image>();
        fillImg.sprite = roundRect;
        fillImg.type = roundRect != null ? Image.Type.Sliced : Image.Type.Simple;
        fillImg.color = ActiveOnColor;

        GameObject handleArea = new GameObject("Handle Slide Area", typeof(RectTransform));
        handleArea.transform.SetParent(go.transform, false);
        RectTransform handleAreaRt = handleArea.GetComponent<RectTransform>();
        handleAreaRt.anchorMin = Vector2.zero;
        handleAreaRt.anchorMax = Vector2.one;
        handleAreaRt.offsetMin = new Vector2(6f, 0f);
        handleAreaRt.offsetMax = new Vector2(-6f, 0f);

        GameObject handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
        handle.transform.SetParent(handleArea.transform, false);
        RectTransform handleRt = handle.GetComponent<RectTransform>();
        handleRt.sizeDelta = new Vector2(14f, 18f);
        Image handleImg = handle.GetComponent<Image>();
        handleImg.sprite = roundRect;
        handleImg.type = roundRect != null ? Image.Type.Sliced : Image.Type.Simple;
        handleImg.color = Color.white;

        Slider slider = go.GetComponent<Slider>();
        slider.fillRect = fillRt;
        slider.handleRect = handleRt;
        slider.targetGraphic = handleImg;
        slider.direction = Slider.Direction.LeftToRight;
        slider.minValue = min;
        slider.maxValue = max;
        slider.wholeNumbers = false;
        // The starting value is set without notification so no pitch change is applied or saved
        // while the panel is being built.
        slider.SetValueWithoutNotify(0f);
        return slider;
    }
}
