using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
#if UNITY_EDITOR
using UnityEditor;
#endif
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    void RefreshVoiceCandidateRowsUi()
    {
        RefreshVoiceModelPresetButtons();
        string[] labels = { "A", "B", "C" };
        for (int i = 0; i < 3; i++)
        {
            bool hasUrl = !string.IsNullOrWhiteSpace(_voiceCandidateUrls[i]);
            bool isSelected = hasUrl && _selectedVoiceCandidateIndex == i;
            bool isPlaying = _playingVoiceCandidateIndex == i && _voicePreviewAudioSource != null && _voicePreviewAudioSource.isPlaying;

            if (_voiceCandidateLabels[i] != null)
            {
                _voiceCandidateLabels[i].text = hasUrl
                    ? (isSelected ? RM_Loc.T("候補 {0}（選択中）", labels[i]) : RM_Loc.T("候補 {0}", labels[i]))
                    : RM_Loc.T("候補 {0}: 未生成", labels[i]);
            }
            if (_voiceCandidatePlayButtons[i] != null)
            {
                _voiceCandidatePlayButtons[i].interactable = hasUrl;
                SetButtonText(_voiceCandidatePlayButtons[i], isPlaying ? RM_Loc.T("停止") : RM_Loc.T("試聴"));
            }
            if (_voiceCandidateSelectButtons[i] != null)
            {
                _voiceCandidateSelectButtons[i].interactable = hasUrl;
                SetButtonText(_voiceCandidateSelectButtons[i], isSelected ? RM_Loc.T("選択中") : RM_Loc.T("この声を選ぶ"));
                Image bg = _voiceCandidateSelectButtons[i].GetComponent<Image>();
                if (bg != null)
                {
                    bg.color = isSelected ? new Color32(53, 145, 129, 255) : new Color32(230, 241, 238, 255);
                }
                TMP_Text tt = _voiceCandidateSelectButtons[i].transform.Find("Label")?.GetComponent<TMP_Text>();
                if (tt != null)
                {
                    tt.color = isSelected ? Color.white : new Color32(37, 113, 101, 255);
                }
            }
        }
    }

    void SyncVoiceUiFromCurrentCharacter()
    {
        if (_voicePhaseRoot == null)
        {
            return;
        }
        _suppressVoiceUiEvents = true;
        try
        {
            RM_MeshySave.CreatedCharacter character = _currentCreatedCharacter;
            if (_voiceCaptionInput != null)
            {
                _voiceCaptionInput.SetTextWithoutNotify(character?.voiceDesignCaption ?? string.Empty);
            }
            // 自動ピッチ合わせ（モデルに学習された声質を維持）はデフォルトON。未設定はON扱い。
            bool autoPitchEnabled = character == null || character.voiceAutoPitchEnabled;
            float pitch = character != null ? Mathf.Clamp(character.voicePitchShiftSemitones, -24f, 24f) : 0f;
            if (_voicePitchSlider != null)
            {
                _voicePitchSlider.SetValueWithoutNotify(pitch);
            }
            if (_voicePitchValueText != null)
            {
                _voicePitchValueText.text = FormatSignedSemitones(pitch);
            }
            if (_voiceTestChanger != null)
            {
                _voiceTestChanger.SetAutoPitchStrength(autoPitchEnabled ? 1f : 0f);
                _voiceTestChanger.SetPitchShiftSemitones(pitch);
                _voiceTestChanger.SetFormantShiftSemitones(0f);
            }
        }
        finally
        {
            _suppressVoiceUiEvents = false;
        }
        RefreshVoiceLiveControlsUi();
    }

    void RefreshVoiceOutputDeviceDropdown()
    {
        if (_voiceOutputDeviceDropdown == null)
        {
            return;
        }
        _voiceOutputDevices = RM_AudioOutputDeviceManager.GetOutputDevices();
        string preferredId = RM_AudioOutputDeviceManager.ResolvePreferredOutputDeviceId(_voiceOutputDevices);
        _suppressVoiceUiEvents = true;
        try
        {
            _voiceOutputDeviceDropdown.ClearOptions();
            List<TMP_Dropdown.OptionData> options = new List<TMP_Dropdown.OptionData>(_voiceOutputDevices.Count);
            int selected = 0;
            for (int i = 0; i < _voiceOutputDevices.Count; i++)
            {
                RM_AudioOutputDeviceManager.OutputDeviceInfo device = _voiceOutputDevices[i];
                string displayName = string.IsNullOrEmpty(device.Id)
                    ? device.Name
                    : (device.IsVirtualCableHint ? device.Name + " [OBS推奨]" : device.Name);
                options.Add(new TMP_Dropdown.OptionData(displayName));
                if (string.Equals(device.Id, preferredId, StringComparison.Ordinal))
                {
                    selected = i;
                }
            }
            _voiceOutputDeviceDropdown.AddOptions(options);
            _voiceOutputDeviceDropdown.SetValueWithoutNotify(selected);
            _voiceOutputDeviceDropdown.RefreshShownValue();
        }
        finally
        {
            _suppressVoiceUiEvents = false;
        }
    }

    void HandleVoiceOutputDeviceChanged(int index)
    {
        if (_suppressVoiceUiEvents || index < 0 || index >= _voiceOutputDevices.Count)
        {
            return;
        }
        RM_AudioOutputDeviceManager.OutputDeviceInfo device = _voiceOutputDevices[index];
        RM_AudioOutputDeviceManager.SavePreferredOutputDevice(device.Id, device.Name);
        if (_voiceTestChanger != null)
        {
            _voiceTestChanger.SetOutputDevice(device.Id, device.Name);
        }
    }

    void ToggleDefaultVoiceChangerEnabled()
    {
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        if (_currentCreatedCharacter == null)
        {
            return;
        }
        if (!HasTrainedVoiceModel(_currentCreatedCharacter))
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("ボイスモデルが未作成です"),
                RM_Loc.T("先に「プリセットから選ぶ」で声を選ぶか、「自分で声を作る」でボイスモデルを作成してください。"),
                null);
            return;
        }
        _currentCreatedCharacter.voiceChangerEnabled = !_currentCreatedCharacter.voiceChangerEnabled;
        RM_MeshySave.UpsertCreatedCharacter(_currentCreatedCharacter);
        RefreshVoiceLiveControlsUi();
        // 他のパートと同様、サーバーには保存ボタンでまとめて保存する。
    }

    void ToggleVoiceMonitorEnabled()
    {
        bool next = !RM_AudioOutputDeviceManager.GetSavedMonitorEnabled();
        RM_AudioOutputDeviceManager.SaveMonitorEnabled(next);
        if (_voiceTestChanger != null)
        {
            _voiceTestChanger.SetMonitorEnabled(next);
        }
        RefreshVoiceLiveControlsUi();
    }

    void ToggleVoiceMicTest()
    {
        if (_voiceMicTestActive)
        {
            StopVoiceMicTest();
            return;
        }
        StartVoiceMicTestAsync().Forget();
    }

    async UniTaskVoid StartVoiceMicTestAsync()
    {
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        if (!HasTrainedVoiceModel(_currentCreatedCharacter))
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("ボイスモデルが未作成です"),
                RM_Loc.T("マイクテストを行うには、先に専用ボイチェンモデルを作成してください。"),
                null);
            return;
        }
        EnsureVoiceTestComponents();
        bool loaded = await EnsureVoiceModelLoadedForCharacterAsync(_currentCreatedCharacter);
        if (!loaded || _voiceTestChanger == null || !_voiceTestChanger.IsModelLoaded)
        {
            Co_ModularPopupPresenter.ShowGlobal(RM_Loc.T("ボイスモデルの読み込みに失敗しました"), _voiceTestChanger != null && !string.IsNullOrWhiteSpace(_voiceTestChanger.LastErrorMessage)
                ? _voiceTestChanger.LastErrorMessage
                : RM_Loc.T("モデルファイルを確認できませんでした。"), null);
            return;
        }

        // 試聴済みの音声とマイクが同時に流れないよう、マイクテスト開始時に試聴は必ず止める。
        StopVoiceCandidateAudioPlayback();
        RM_FacePatchController testPatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (_voiceMicTestDriver != null)
        {
            _voiceMicTestDriver.SetFacePatch(testPatch);
            if (testPatch != null)
            {
                _voiceMicTestDriver.SetBaseExpressionKey(testPatch.DefaultLipSyncExpressionKey);
            }
            _voiceMicTestDriver.enabled = true;
            _voiceMicTestDriver.SetMicEnabled(true);
        }

        string preferredId = RM_AudioOutputDeviceManager.ResolvePreferredOutputDeviceId(_voiceOutputDevices);
        string deviceName = _voiceOutputDevices.FirstOrDefault(d => string.Equals(d.Id, preferredId, StringComparison.Ordinal)).Name ?? string.Empty;
        _voiceTestChanger.SetOutputDevice(preferredId, deviceName);
        _voiceTestChanger.SetMonitorEnabled(RM_AudioOutputDeviceManager.GetSavedMonitorEnabled());
        _voiceTestChanger.SetAutoPitchStrength(_currentCreatedCharacter.voiceAutoPitchEnabled ? 1f : 0f);
        _voiceTestChanger.SetPitchShiftSemitones(_currentCreatedCharacter.voicePitchShiftSemitones);
        _voiceTestChanger.SetFormantShiftSemitones(0f);
        _voiceTestChanger.AttachMicrophoneDriver(_voiceMicTestDriver);
        if (!_voiceTestChanger.SetConversionEnabled(true))
        {
            StopVoiceMicTest();
            Co_ModularPopupPresenter.ShowGlobal(RM_Loc.T("音声出力を開始できませんでした"), _voiceTestChanger.LastErrorMessage, null);
            return;
        }
        _voiceMicTestActive = true;
        RefreshVoiceLiveControlsUi();
        RefreshVoiceMicTestTelemetryText();
    }

    void StopVoiceMicTest()
    {
        _voiceMicTestActive = false;
        if (_voiceTestChanger != null)
        {
            _voiceTestChanger.SetConversionEnabled(false);
            _voiceTestChanger.StopAudioOutput();
        }
        if (_voiceMicTestDriver != null)
        {
            _voiceMicTestDriver.SetMicEnabled(false);
            _voiceMicTestDriver.enabled = false;
        }
        RefreshVoiceLiveControlsUi();
        RefreshVoiceMicTestTelemetryText();
    }

    void EnsureVoiceTestComponents()
    {
        if (_voiceMicTestDriver == null)
        {
            GameObject micRuntime = new GameObject("VoicePhaseMicTestRuntime");
            micRuntime.transform.SetParent(transform, false);
            _voiceMicTestDriver = micRuntime.AddComponent<RM_MicrophoneLipSyncDriver>();
            _voiceMicTestDriver.SetMicEnabled(false);
            _voiceMicTestDriver.enabled = false;
            _voiceTestChanger = RM_BeatriceVoiceChanger.GetOrCreate(micRuntime);
        }
    }

    async UniTask<bool> EnsureVoiceModelLoadedForCharacterAsync(RM_MeshySave.CreatedCharacter character)
    {
        if (!HasTrainedVoiceModel(character))
        {
            return false;
        }
        EnsureVoiceTestComponents();
        string cacheKey = FirstNonEmptyVoice(character.aituberId, RM_MeshySave.BuildCreatedCharacterKey(character), "character");
        bool loaded = await _voiceTestChanger.LoadModelFromPathOrUrlAsync(
            character.voiceChangerModelPath,
            cacheKey,
            this.GetCancellationTokenOnDestroy());
        if (loaded && Uri.TryCreate(character.voiceChangerModelPath, UriKind.Absolute, out Uri uri) &&
            (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
        {
            string localZipPath = RM_BeatriceVoiceChanger.TryResolveCachedLocalZipPath(character.voiceChangerModelPath, cacheKey);
            if (!string.IsNullOrEmpty(localZipPath))
            {
                character.voiceChangerModelPath = localZipPath;
                RM_MeshySave.UpsertCreatedCharacter(character);
            }
        }
        RefreshVoiceLiveControlsUi();
        return loaded;
    }

    void HandleVoicePitchSliderChanged(float value)
    {
        if (_suppressVoiceUiEvents)
        {
            return;
        }
        float snapped = Mathf.Round(value * 2f) * 0.5f;
        if (_voicePitchValueText != null)
        {
            _voicePitchValueText.text = FormatSignedSemitones(snapped);
        }
        if (_voiceTestChanger != null)
        {
            _voiceTestChanger.SetPitchShiftSemitones(snapped);
        }
        if (_currentCreatedCharacter != null)
        {
            _currentCreatedCharacter.voicePitchShiftSemitones = snapped;
        }
    }

    /// <summary>
    /// 自動ピッチ合わせのON/OFFを切り替える。既定ON。
    /// </summary>
    void ToggleVoiceAutoPitchEnabled()
    {
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        bool nextAutoPitch = !(_currentCreatedCharacter == null || _currentCreatedCharacter.voiceAutoPitchEnabled);
        // 自動ピッチ合わせをONに戻すときは、調整は0に戻す。
        float nextPitch = nextAutoPitch ? 0f : (_currentCreatedCharacter != null ? _currentCreatedCharacter.voicePitchShiftSemitones : 0f);
        ApplyVoiceTuningPreset(nextAutoPitch, nextPitch);
    }

    void ApplyVoiceTuningPreset(bool autoPitch, float pitchSemitones)
    {
        float clampedPitch = Mathf.Clamp(pitchSemitones, -24f, 24f);
        if (_voicePitchSlider != null)
        {
            _voicePitchSlider.value = clampedPitch;
        }
        if (_voiceTestChanger != null)
        {
            _voiceTestChanger.SetAutoPitchStrength(autoPitch ? 1f : 0f);
            _voiceTestChanger.SetPitchShiftSemitones(clampedPitch);
            _voiceTestChanger.SetFormantShiftSemitones(0f);
        }
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        if (_currentCreatedCharacter != null)
        {
            _currentCreatedCharacter.voiceAutoPitchEnabled = autoPitch;
            _currentCreatedCharacter.voicePitchShiftSemitones = clampedPitch;
            _currentCreatedCharacter.voiceFormantShiftSemitones = 0f;
            RM_MeshySave.UpsertCreatedCharacter(_currentCreatedCharacter);
        }
        RefreshVoiceLiveControlsUi();
    }

    void ResetVoiceTuningToDefault()
    {
        // デフォルトは「自動ピッチ合わせ（学習済み声質維持）」＋微調整0。
        ApplyVoiceTuningPreset(true, 0f);
    }

    async UniTaskVoid SaveVoiceSettingsManualAsync()
    {
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        if (_currentCreatedCharacter == null)
        {
            return;
        }
        if (_voiceCaptionInput != null)
        {
            _currentCreatedCharacter.voiceDesignCaption = _voiceCaptionInput.text ?? string.Empty;
        }
        await RM_CloudAituberCharacterService.SaveVoiceChangerSettingsAsync(
            BuildSetupJobApiConfig(), _currentCreatedCharacter, this.GetCancellationTokenOnDestroy(), null, null);
        SetStatus(RM_Loc.T("ボイス設定を保存しました。"), RM_Loc.T("保存完了"));
    }

    void RefreshVoiceLiveControlsUi()
    {
        if (_voicePhaseRoot == null)
        {
            return;
        }
        bool hasModel = HasTrainedVoiceModel(_currentCreatedCharacter);
        if (_voiceModelStateText != null)
        {
            _voiceModelStateText.text = hasModel
                ? RM_Loc.T("モデル状態: 学習済み（リアルタイム変換可能）")
                : RM_Loc.T("モデル状態: 未作成（上のタブから声を選ぶか、作成できます）");
        }
        bool defaultOn = hasModel && _currentCreatedCharacter != null && _currentCreatedCharacter.voiceChangerEnabled;
        ApplyVoiceToggleVisual(_voiceDefaultEnabledButton, defaultOn ? RM_Loc.T("配信時にボイチェンを使う: ON") : RM_Loc.T("配信時にボイチェンを使う: OFF"), defaultOn, hasModel);

        bool monitorOn = RM_AudioOutputDeviceManager.GetSavedMonitorEnabled();
        ApplyVoiceToggleVisual(_voiceMonitorToggleButton, monitorOn ? RM_Loc.T("自分の声を聞く: ON") : RM_Loc.T("自分の声を聞く: OFF"), monitorOn, true);
        ApplyVoiceToggleVisual(_voiceMicTestButton, _voiceMicTestActive ? RM_Loc.T("マイクテスト: ON") : RM_Loc.T("マイクテスト: OFF"), _voiceMicTestActive, hasModel, new Color32(215, 103, 83, 255));
        bool autoPitch = _currentCreatedCharacter == null || _currentCreatedCharacter.voiceAutoPitchEnabled;
        ApplyVoiceToggleVisual(_voiceAutoPitchToggleButton, autoPitch ? RM_Loc.T("自動ピッチ合わせ: ON") : RM_Loc.T("自動ピッチ合わせ: OFF"), autoPitch, hasModel);
        if (_voicePitchLabelText != null)
        {
            _voicePitchLabelText.text = autoPitch
                ? RM_Loc.T("自動ピッチ微調整（半音）")
                : RM_Loc.T("ピッチ調整（半音）");
        }

        bool hasCandidate = _setupJobs.Values.Any(j => j != null && string.Equals(j.kind, "VoiceDesignPreview", StringComparison.OrdinalIgnoreCase) && IsActiveSetupJob(j));
        bool training = _setupJobs.Values.Any(j => j != null && string.Equals(j.kind, "VoiceChangerTrain", StringComparison.OrdinalIgnoreCase) && IsActiveSetupJob(j));
        RefreshVoiceHeaderPill(hasCandidate, training);
    }

    static void ApplyVoiceToggleVisual(Button button, string label, bool isOn, bool interactable = true, Color? activeBg = null)
    {
        if (button == null)
        {
            return;
        }
        button.interactable = interactable;
        SetButtonText(button, label);
        Image img = button.GetComponent<Image>();
        if (img != null)
        {
            img.color = isOn
                ? (activeBg ?? new Color32(53, 145, 129, 255))
                : new Color32(232, 236, 239, 255);
        }
        TMP_Text tt = button.transform.Find("Label")?.GetComponent<TMP_Text>();
        if (tt != null)
        {
            tt.color = isOn ? Color.white : new Color32(33, 36, 41, 255);
        }
    }

    void UpdateVoicePointCostLabelsAndGating()
    {
        if (_voicePhaseRoot == null)
        {
            return;
        }
        ApplyCostLabel(_voiceGeneratePreviewButton, RM_Loc.T("サンプル音声を3つ作る"), _voiceServerPreviewCost, false);
        ApplyCostLabel(_voiceStartTrainButton, RM_Loc.T("選んだ声でボイチェンモデルを作る"), _voiceServerTrainCost, false);

        bool previewBusy = _voicePreviewRequestBusy || _setupJobs.Values.Any(j => j != null && string.Equals(j.kind, "VoiceDesignPreview", StringComparison.OrdinalIgnoreCase) && IsActiveSetupJob(j));
        bool trainBusy = _voiceTrainRequestBusy || _setupJobs.Values.Any(j => j != null && string.Equals(j.kind, "VoiceChangerTrain", StringComparison.OrdinalIgnoreCase) && IsActiveSetupJob(j));
        bool hasCandidate = !string.IsNullOrWhiteSpace(_latestVoicePreviewJobId) && _selectedVoiceCandidateIndex >= 0 && _selectedVoiceCandidateIndex < _voiceCandidateUrls.Length && !string.IsNullOrWhiteSpace(_voiceCandidateUrls[_selectedVoiceCandidateIndex]);
        bool intentActive = !_voiceOptionsFetched || _voiceServerEnabled;
        if (_voiceGeneratePreviewButton != null)
        {
            _voiceGeneratePreviewButton.interactable = intentActive && !previewBusy && HasEnoughPoints(_voiceServerPreviewCost);
        }
        if (_voiceStartTrainButton != null)
        {
            _voiceStartTrainButton.interactable = intentActive && hasCandidate && !trainBusy && HasEnoughPoints(_voiceServerTrainCost);
        }
    }

    void HandleVoicePhaseCharacterReady(GameObject characterRoot)
    {
        if (_voicePhaseRoot != null && _voicePhaseRoot.activeInHierarchy)
        {
            ShowVoiceModelPreview(characterRoot, true, true);
        }
        SyncVoiceUiFromCurrentCharacter();
    }

    void ResetVoiceJobStateForScopeChange()
    {
        StopVoiceCandidateAudioPlayback();
        StopVoiceMicTest();
        ReleaseVoiceCandidateAudioClips();
        for (int i = 0; i < _voiceCandidateUrls.Length; i++)
        {
            _voiceCandidateUrls[i] = string.Empty;
        }
        _latestVoicePreviewJobId = string.Empty;
        _selectedVoiceCandidateIndex = 0;
        _voiceTrainImportInFlightJobIds.Clear();
        _voiceTrainImportFailedErrors.Clear();
        _refundCheckedVoiceJobIds.Clear();
        if (_setupJobOverlayKind == SetupJobOverlayKind.VoiceDesignPreview ||
            _setupJobOverlayKind == SetupJobOverlayKind.VoiceChangerTrain)
        {
            EndSetupJobOverlay();
        }
        if (_voiceTestChanger != null)
        {
            _voiceTestChanger.UnloadModel();
        }
        RefreshVoiceCandidateRowsUi();
        RefreshVoiceLiveControlsUi();
    }

    void RefreshVoicePhaseLocale(RM_Language lang)
    {
        if (_voicePhaseRoot == null)
        {
            return;
        }
        UpdateStepItemTexts(_voiceStepBackground, "3", RM_Loc.T("ボイス設定"), RM_Loc.T("声質と変換モデルを作る"));
        if (nextPhaseButton != null)
        {
            SetButtonText(nextPhaseButton, RM_Loc.T("ボイス設定へ進む"));
        }
        if (_voiceCardTitleText != null)
        {
            _voiceCardTitleText.text = RM_Loc.T("AIボイスチェンジャー設定");
        }
        if (_voiceDesignSectionTitleText != null)
        {
            _voiceDesignSectionTitleText.text = RM_Loc.T("1. 声のイメージ設計（試聴生成）");
        }
        if (_voiceDesignHelperText != null)
        {
            _voiceDesignHelperText.text = RM_Loc.T("作りたい声の雰囲気を入力するかプリセットを選び、3つのサンプル音声を生成します。");
        }
        for (int i = 0; i < _voicePresetChipButtons.Count && i < VoiceDesignPresets.Length; i++)
        {
            SetButtonText(_voicePresetChipButtons[i], RM_Loc.T(VoiceDesignPresets[i].Item1));
        }
        if (_voiceCandidatesTitleText != null)
        {
            _voiceCandidatesTitleText.text = RM_Loc.T("2. サンプル試聴・ボイチェンモデル作成");
        }
        if (_voiceLiveSectionTitleText != null)
        {
            _voiceLiveSectionTitleText.text = RM_Loc.T("マイクテスト・調整（0pt）");
        }
        SetVoiceModeTab(_voiceModeTabIsCustom, false);
        if (_voiceOutputDeviceLabelText != null)
        {
            _voiceOutputDeviceLabelText.text = RM_Loc.T("変換音声の出力先（OBSへ流す場合は仮想ケーブルを選択）");
        }
        if (_voiceRefreshOutputDevicesButton != null)
        {
            SetButtonText(_voiceRefreshOutputDevicesButton, RM_Loc.T("再検索"));
        }
        if (_voiceTuningPresetLabelText != null)
        {
            _voiceTuningPresetLabelText.text = RM_Loc.T("声の高さの合わせ方（自動ピッチ合わせ推奨）");
        }
        if (_voicePresetNeutralButton != null)
        {
            SetButtonText(_voicePresetNeutralButton, RM_Loc.T("自動合わせ (推奨)"));
        }
        if (_voicePresetMaleToFemaleButton != null)
        {
            SetButtonText(_voicePresetMaleToFemaleButton, RM_Loc.T("男声→女声 (+15)"));
        }
        if (_voicePresetFemaleToMaleButton != null)
        {
            SetButtonText(_voicePresetFemaleToMaleButton, RM_Loc.T("女声→男声 (-14)"));
        }
        if (_voiceResetTuningButton != null)
        {
            SetButtonText(_voiceResetTuningButton, RM_Loc.T("自動ピッチ合わせに戻す"));
        }
        if (_voiceSaveSettingsButton != null)
        {
            SetButtonText(_voiceSaveSettingsButton, RM_Loc.T("ボイス設定を保存"));
        }
        if (_voiceNextStreamingButton != null)
        {
            SetButtonText(_voiceNextStreamingButton, RM_Loc.T("配信設定へ進む"));
        }
        RefreshVoiceOutputDeviceDropdown();
        RefreshVoiceCandidateRowsUi();
        RefreshVoiceLiveControlsUi();
        RefreshVoiceMicTestTelemetryText();
        UpdatePointCostLabelsAndGating();
    }

    void ReleaseVoiceCandidateAudioClips()
    {
        for (int i = 0; i < _voiceModelPresetClips.Length; i++)
        {
            if (_voiceModelPresetClips[i] != null)
            {
                UnityEngine.Object.Destroy(_voiceModelPresetClips[i]);
                _voiceModelPresetClips[i] = null;
            }
        }
        for (int i = 0; i < _voiceCandidateClips.Length; i++)
        {
            if (_voiceCandidateClips[i] != null)
            {
                UnityEngine.Object.Destroy(_voiceCandidateClips[i]);
                _voiceCandidateClips[i] = null;
            }
        }
    }

    void CleanupVoicePhaseUi()
    {
        StopVoiceCandidateAudioPlayback();
        StopVoiceMicTest();
        ReleaseVoiceCandidateAudioClips();
    }

    static bool HasTrainedVoiceModel(RM_MeshySave.CreatedCharacter character)
    {
        return character != null && !string.IsNullOrWhiteSpace(character.voiceChangerModelPath);
    }

    static string FormatSignedSemitones(float value)
    {
        if (value > 0.01f)
        {
            return $"+{value:F1}";
        }
        return $"{value:F1}";
    }

    static string FirstNonEmptyVoice(params string[] values)
    {
        if (values == null) return string.Empty;
        foreach (string v in values)
        {
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        }
        return string.Empty;
    }
}
