/*
 * Builds and runs the voice-setup stage of the model-creation screen. It provides the footer strip
 * with status text and save/next buttons, layout factories (rows, boxes, pills, cloned dropdown
 * and slider rows) and a render-texture preview of the character. Each frame,
 * UpdateVoicePhaseRuntime clears the "playing" markers once the shared preview AudioSource stops;
 * during a mic test it also re-renders the preview on mouth-shape changes and refreshes the
 * volume/RTF line. Preview-voice and training requests submit cloud setup jobs behind busy flags,
 * register them and start polling. TryImportCompletedVoicePreviewJobAsync later copies a finished
 * preview job's URLs into the candidate slots that training reads.
 */
using System;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// モデル取込後の「ボイス設定」フェーズ。
/// 声の特徴を入力して試聴サンプル音声（候補A〜C）を合成して選び、マイク入力をリアルタイム変換してモデルの口パクと
/// 合わせて確認するマイクテスト、ボイチェンモデル（RVC v2）の学習（クラウド課金）まで一通り行う。
/// </summary>
public sealed partial class RM_VtuberModelCreateController
{
    // ================= UI 構築 =================

    private void BuildVoiceActionStrip(Transform parent, Sprite roundRect, Color panelColor, Color accentColor, Color accentDarkColor, Color softTextColor)
    {
        // The strip stacks the status row above the footer row. Children get full width but keep
        // their own preferred heights, because force-expand height is off.
        var strip = new GameObject("VoiceActionStrip", typeof(RectTransform), typeof(Image), typeof(LayoutElement), typeof(VerticalLayoutGroup));
        strip.transform.SetParent(parent, false);
        var stripBg = strip.GetComponent<Image>();
        stripBg.sprite = roundRect;
        // Sliced drawing needs a sprite. With no sprite the Image falls back to Simple and draws a
        // flat rectangle in panelColor.
        stripBg.type = roundRect != null ? Image.Type.Sliced : Image.Type.Simple;
        stripBg.color = panelColor;
        strip.GetComponent<LayoutElement>().preferredHeight = 112f;
        var stripLayout = strip.GetComponent<VerticalLayoutGroup>();
        stripLayout.padding = new RectOffset(18, 18, 12, 12);
        stripLayout.spacing = 10f;
        stripLayout.childControlWidth = true;
        stripLayout.childControlHeight = true;
        stripLayout.childForceExpandWidth = true;
        stripLayout.childForceExpandHeight = false;

        var statusRow = CreateVoiceHorizontalRow("StatusRow", strip.transform, 10f, 26f);
        // The pill background keeps the accent RGB but takes its alpha from
        // ModelPreviewZoomWheelStep. CreateVoicePill returns the label, so the field can be
        // retitled later.
        _voicePhaseStatusPillText = CreateVoicePill("VoicePhaseStatusPill", statusRow.transform, roundRect, RM_Loc.T("ボイス設定"), new Color(accentColor.r, accentColor.g, accentColor.b, ModelPreviewZoomWheelStep), accentDarkColor, 116f);
        _voicePhaseStatusText = CreateRuntimeText("VoicePhaseStatusText", statusRow.transform, RM_Loc.T("声の特徴を入力してサンプル音声を生成できます。"), 14f, softTextColor);
        // The status message takes all remaining row width and stays on one line, ending in an
        // ellipsis, so a long message never grows the row or squeezes the pill.
        _voicePhaseStatusText.GetComponent<LayoutElement>().flexibleWidth = 1f;
        _voicePhaseStatusText.textWrappingMode = TextWrappingModes.NoWrap;
        _voicePhaseStatusText.overflowMode = TextOverflowModes.Ellipsis;
        // The progress-percent and input-state texts live in fields but start inactive, so they
        // take no space in the row until something activates them.
        _voicePhaseProgressPercentText = CreateRuntimeText("VoiceProgressHidden", statusRow.transform, "0%", 12f, softTextColor);
        _voicePhaseProgressPercentText.gameObject.SetActive(false);
        _voicePhaseInputStateText = CreateRuntimeText("VoiceInputHidden", statusRow.transform, string.Empty, 12f, softTextColor);
        _voicePhaseInputStateText.gameObject.SetActive(false);

        var footerRow = CreateVoiceHorizontalRow("FooterButtonRow", strip.transform, 12f, 54f);
        // The save handler is started fire-and-forget with Forget, so the click returns at once
        // and exceptions go to UniTask's unobserved-exception handling. Flexible width 1 lets this
        // button absorb spare width while the next-phase button keeps its preferred size.
        _voiceSaveSettingsButton = CreateRuntimeSmallButton("SaveVoiceSettingsButton", RM_Loc.T("ボイス設定を保存"), footerRow.transform, accentColor, Color.white, () => { SaveVoiceSettingsManualAsync().Forget(); }, InputImageDropZoneHeightWithHistory, 54f);
        _voiceSaveSettingsButton.GetComponent<LayoutElement>().flexibleWidth = 1f;
        _voiceNextStreamingButton = CreateRuntimeSmallButton("VoiceNextStreamingButton", RM_Loc.T("配信設定へ進む"), footerRow.transform, new Color32(0xEE, 0xF3, 0xF1, 0xFF), accentDarkColor, GoStreamingPhase, InputImageDropZoneHeightWithHistory, 54f);
    }

    /// <summary>
    /// Children are centred and not force-expanded, so each keeps its own preferred or flexible
    /// width. The row's height comes only from preferredHeight.
    /// </summary>
    private static GameObject CreateVoiceHorizontalRow(string name, Transform parent, float spacing, float preferredHeight)
    {
        var row = new GameObject(name, typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        row.transform.SetParent(parent, false);
        row.GetComponent<LayoutElement>().preferredHeight = preferredHeight;
        var layout = row.GetComponent<HorizontalLayoutGroup>();
        layout.spacing = spacing;
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        return row;
    }

    /// <summary>
    /// The box has no LayoutElement, so a parent layout sizes it from the VerticalLayoutGroup's
    /// preferred size, which is its content plus 12 px top and bottom padding.
    /// </summary>
    private static GameObject CreateVoiceSectionBox(string name, Transform parent, Sprite roundRect, Color bgColor)
    {
        var box = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
        box.transform.SetParent(parent, false);
        var bg = box.GetComponent<Image>();
        bg.sprite = roundRect;
        bg.type = roundRect != null ? Image.Type.Sliced : Image.Type.Simple;
        bg.color = bgColor;
        var layout = box.GetComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(14, 14, 12, 12);
        layout.spacing = 8f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;
        return box;
    }

    /// <summary>
    /// The pill is fixed at the given width and 26 px high, and flexibleWidth 0 stops it stretching
    /// in a horizontal row.
    /// </summary>
    private TMP_Text CreateVoicePill(string name, Transform parent, Sprite roundRect, string textValue, Color bgColor, Color textColor, float width)
    {
        var pill = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        pill.transform.SetParent(parent, false);
        var bg = pill.GetComponent<Image>();
        bg.sprite = roundRect;
        bg.type = roundRect != null ? Image.Type.Sliced : Image.Type.Simple;
        bg.color = bgColor;
        var layout = pill.GetComponent<LayoutElement>();
        layout.preferredWidth = width;
        layout.preferredHeight = 26f;
        layout.flexibleWidth = 0f;
        var label = CreateRuntimeText("Label", pill.transform, textValue, 12.5f, textColor, FontStyles.Bold);
        var labelRect = label.rectTransform;
        // The label is stretched over the whole pill with an 8 px inset on the left and right,
        // then centred and clipped with an ellipsis.
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(8f, 0f);
        labelRect.offsetMax = new Vector2(-8f, 0f);
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;
        return label;
    }

    /// <summary>配信設定の動画長 Dropdown を複製（無ければ TMP_DefaultControls で新規生成）し、選択肢を空にして返す。</summary>
    private TMP_Dropdown CreateRuntimeDropdownClone(string name, Transform parent)
    {
        // Cloning keeps the streaming dropdown's look. The fresh DropdownEvent drops any listeners
        // copied from the source, so changing the clone does not drive the video-length setting.
        if (streamingVideoDurationDropdown != null)
        {
            var clone = UnityEngine.Object.Instantiate(streamingVideoDurationDropdown.gameObject, parent, false);
            clone.name = name;
            var dd = clone.GetComponent<TMP_Dropdown>();
            dd.onValueChanged = new TMP_Dropdown.DropdownEvent();
            dd.ClearOptions();
            return dd;
        }

        // Fallback when no dropdown exists to copy: a default TMP dropdown whose texts all get
        // statusText's font (or the TMP default font) at size 13.
        var go = TMP_DefaultControls.CreateDropdown(default);
        go.name = name;
        go.transform.SetParent(parent, false);
        var font = statusText != null && statusText.font != null ? statusText.font : TMP_Settings.defaultFontAsset;
        foreach (var text in go.GetComponentsInChildren<TMP_Text>(true))
        {
            text.font = font;
            text.fontSize = 13f;
        }

        return go.GetComponent<TMP_Dropdown>();
    }

    /// <summary>配信設定の Pitch Slider の1行ぶんを複製し、ラベル/Value と値域だけ差し替えて返す。</summary>
    private Slider CreateRuntimeSliderRowClone(string name, Transform parent, string label, float minValue, float maxValue, out TMP_Text labelTextOut, out TMP_Text valueTextOut)
    {
        // The outs are cleared first so every return leaves them defined. Callers must handle a
        // null slider when the pitch slider or its row is absent.
        labelTextOut = null;
        valueTextOut = null;
        if (streamingPitchSlider == null || streamingPitchSlider.transform.parent == null)
        {
            return null;
        }

        // The whole parent row is copied (label, value text and slider), and it is activated in
        // case the source row was hidden.
        var sourceRow = streamingPitchSlider.transform.parent.gameObject;
        var row = UnityEngine.Object.Instantiate(sourceRow, parent, false);
        row.name = name;
        row.SetActive(true);

        // The label and value texts are found by the child names "Label" and "Value". A row
        // without them leaves the matching out parameter null.
        labelTextOut = FindDescendant(row.transform, "Label")?.GetComponent<TMP_Text>();
        if (labelTextOut != null)
        {
            labelTextOut.text = label;
        }

        valueTextOut = FindDescendant(row.transform, "Value")?.GetComponent<TMP_Text>();
        if (valueTextOut != null)
        {
            valueTextOut.text = "0.0";
        }

        var slider = row.GetComponentInChildren<Slider>(true);
        if (slider != null)
        {
            // Replacing the event drops the cloned pitch handlers. SetValueWithoutNotify places
            // the handle without firing. The Slider clamps 0 into the new range, so with minValue
            // 0.5 the start value becomes 0.5.
            slider.onValueChanged = new Slider.SliderEvent();
            slider.wholeNumbers = false;
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.SetValueWithoutNotify(0f);
        }

        return slider;
    }

    // ================= 試聴用 AudioSource / モデルプレビュー =================

    private void EnsureVoiceAudioPreviewSource()
    {
        // Reuses an AudioSource already on this GameObject before adding one. Candidate and
        // model-preset playback share this source, which is why both checks in
        // UpdateVoicePhaseRuntime test the same isPlaying.
        if (_voicePreviewAudioSource != null)
        {
            return;
        }

        _voicePreviewAudioSource = gameObject.GetComponent<AudioSource>();
        if (_voicePreviewAudioSource == null)
        {
            _voicePreviewAudioSource = gameObject.AddComponent<AudioSource>();
        }

        _voicePreviewAudioSource.playOnAwake = false;
        _voicePreviewAudioSource.loop = false;
        _voicePreviewAudioSource.spatialBlend = 0f;
    }

    private void ShowVoiceModelPreview(GameObject characterRoot, bool refreshPreviewMaterials = true, bool resetView = false)
    {
        // If the character, the target RawImage or the preview camera is missing, the image is
        // hidden rather than left showing a stale frame.
        if (characterRoot == null || _voicePreviewImage == null || modelPreviewCamera == null)
        {
            if (_voicePreviewImage != null)
            {
                _voicePreviewImage.enabled = false;
            }

            return;
        }

        // The render target is created lazily. If it still is not created afterwards, the preview
        // stays hidden.
        if (_modelPreviewTexture == null)
        {
            SetupModelPreviewTarget();
        }

        if (_modelPreviewTexture == null || !_modelPreviewTexture.IsCreated())
        {
            _voicePreviewImage.enabled = false;
            return;
        }

        RM_ModelPreviewDiagnostics.PrepareRawImageForPreview(_voicePreviewImage, _modelPreviewTexture);
        EnsureModelPreviewViewportHandler(_voicePreviewImage);
        modelPreviewCamera.enabled = true;

        // Switching to another character, or face focus being off, turns face focus on and resets
        // the orbit to yaw 180, pitch 0, no pan, zoom 1 with auto-rotate off. resetView forces the
        // same reset for the current character.
        bool previewCharacterChanged = _previewedCharacterRoot != characterRoot;
        bool forceFaceFocus = !_modelPreviewFocusFace || previewCharacterChanged;
        _previewedCharacterRoot = characterRoot;

        if (forceFaceFocus)
        {
            _modelPreviewFocusFace = true;
        }

        if (resetView || forceFaceFocus)
        {
            _modelPreviewYaw = 180f;
            _modelPreviewPitch = 0f;
            _modelPreviewPan = Vector3.zero;
            _modelPreviewZoom = 1f;
            _modelPreviewAutoRotate = false;
        }

        if (refreshPreviewMaterials)
        {
            // Material adjustment runs only when asked, so callers re-showing the same model can
            // skip it.
            RM_MeshyMaterialTransfer.ApplyRuntimePreviewVisibleLook(characterRoot, "VTuberModelCreate");
        }

        // Renders immediately, then again across the next four frames through a fire-and-forget
        // task.
        RenderGeneratedModelPreview(characterRoot, true);
        RenderGeneratedModelPreviewNextFramesAsync(characterRoot, true, 4).Forget();
    }

    // ================= Update() からの毎フレーム更新 =================

    /// <summary>サンプル音声再生の終了待ちと、マイクテスト中の口パク追従・テレメトリ表示更新を毎フレーム行う。</summary>
    private void UpdateVoicePhaseRuntime()
    {
        // An index of -1 means nothing is playing. When the shared source is gone or has finished,
        // the marker is cleared and the rows are refreshed so the play indicator resets.
        if (_playingVoiceCandidateIndex >= 0)
        {
            if (_voicePreviewAudioSource == null || !_voicePreviewAudioSource.isPlaying)
            {
                _playingVoiceCandidateIndex = -1;
                RefreshVoiceCandidateRowsUi();
            }
        }

        if (_playingVoiceModelPresetIndex >= 0)
        {
            if (_voicePreviewAudioSource == null || !_voicePreviewAudioSource.isPlaying)
            {
                _playingVoiceModelPresetIndex = -1;
                RefreshVoiceModelPresetButtons();
            }
        }

        // Everything below runs only while a mic test is on and the voice stage is visible in the
        // hierarchy.
        if (!_voiceMicTestActive || _voicePhaseRoot == null || !_voicePhaseRoot.activeInHierarchy)
        {
            return;
        }

        if (_voiceMicTestDriver != null && _previewedCharacterRoot != null)
        {
            string mouthShape = _voiceMicTestDriver.CurrentMouthShapeKey;
            // The preview is re-rendered only when the mouth-shape key changes (ordinal
            // comparison). A key that stays the same across frames costs no extra render.
            if (!string.Equals(mouthShape, _lastVoiceTestMouthShapeKey, StringComparison.Ordinal))
            {
                _lastVoiceTestMouthShapeKey = mouthShape;
                RenderGeneratedModelPreview(_previewedCharacterRoot, _modelPreviewFocusFace);
            }
        }

        // The throttle uses unscaled time, so it still ticks when timeScale is 0. The text
        // refreshes at most about every 0.15 s.
        if (Time.unscaledTime >= _nextVoiceTestUiRefreshTime)
        {
            _nextVoiceTestUiRefreshTime = Time.unscaledTime + 0.15f;
            RefreshVoiceMicTestTelemetryText();
        }
    }

    private void RefreshVoiceMicTestTelemetryText()
    {
        if (_voiceMicTestInfoText == null)
        {
            return;
        }

        if (!_voiceMicTestActive || _voiceMicTestDriver == null)
        {
            _voiceMicTestInfoText.text = RM_Loc.T("マイクテストをONにすると、自分の声をリアルタイム変換して右のモデルの口パクと合わせて確認できます。");
            return;
        }

        float db = _voiceMicTestDriver.CurrentVolumeDb;
        // A level of -900 dB or below is shown as silence. Other levels are rounded to whole dB,
        // so -23.6 becomes "-24 dB".
        string dbText = db <= -900f ? "-∞ dB" : $"{db:F0} dB";
        // RTF reads 0 when no voice changer exists and is shown with two decimals.
        float rtf = _voiceTestChanger != null ? _voiceTestChanger.LastRtf : 0f;
        _voiceMicTestInfoText.text = RM_Loc.T("マイクテスト中: 入力音量 {0} ／ 推論負荷 RTF {1:F2}", dbText, rtf);
    }

    // ================= サーバー側生成オプションの取得 =================

    private async UniTaskVoid FetchVoiceGenerationOptionsAsync()
    {
        // Without a configured base URL the fetch is skipped, and the defaults for enabled state
        // and costs stay as they are.
        RM_CloudStreamingApiConfig apiConfig = BuildSetupJobApiConfig();
        if (apiConfig == null || string.IsNullOrWhiteSpace(apiConfig.baseUrl))
        {
            return;
        }

        try
        {
            var options = await RM_CloudAituberGenerationService.GetGenerationOptionsAsync(
                apiConfig,
                this.GetCancellationTokenOnDestroy());
            if (options == null)
            {
                return;
            }

            // Marking the options as fetched lets GenerateVoicePreviewsAsync refuse only after a
            // real server answer. Costs are replaced only when positive, so a 0 from the server
            // keeps the previous values.
            _voiceOptionsFetched = true;
            _voiceServerEnabled = options.voiceChangerEnabled;
            if (options.voicePreviewPointCost > 0)
            {
                _voiceServerPreviewCost = options.voicePreviewPointCost;
            }

            if (options.voiceTrainPointCost > 0)
            {
                _voiceServerTrainCost = options.voiceTrainPointCost;
            }

            UpdatePointCostLabelsAndGating();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            // Any other failure is just logged, and the UI keeps its earlier cost and availability
            // values.
            Debug.LogWarning($"[VoicePhase] 生成オプションの取得をスキップしました: {exception.Message}");
        }
    }

    // ================= UI イベントハンドラ =================

    private void ApplyVoicePresetChip(int index)
    {
        // Out-of-range indexes and a missing input field are ignored.
        if (index < 0 || index >= VoiceDesignPresets.Length || _voiceCaptionInput == null)
        {
            return;
        }

        // The caption is set through .text, not SetTextWithoutNotify, so the input field's change
        // event fires for this assignment.
        _voiceCaptionInput.text = RM_Loc.T(VoiceDesignPresets[index].caption);
    }

    private void HandleVoiceCaptionChanged(string value)
    {
        // The import code raises this flag while it restores a caption, so restored text is not
        // written back here.
        if (_suppressVoiceUiEvents)
        {
            return;
        }

        if (_currentCreatedCharacter != null)
        {
            // A null value is stored as an empty string.
            _currentCreatedCharacter.voiceDesignCaption = value ?? string.Empty;
        }
    }

    // ================= 試聴ボイスの生成（クラウド・セットアップジョブ） =================

    private async UniTaskVoid GenerateVoicePreviewsAsync()
    {
        // The busy flag blocks repeat clicks while the job request is awaited. It is cleared in
        // finally on every path.
        if (_voicePreviewRequestBusy)
        {
            return;
        }

        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("試聴ボイスの生成")))
        {
            return;
        }

        // The character and its id are resolved fresh on each request, so a model switched since
        // the last call is used.
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        string aituberId = ResolveCurrentAituberId();
        if (_currentCreatedCharacter == null || string.IsNullOrWhiteSpace(aituberId))
        {
            SetStatus(RM_Loc.T("先に3Dモデルを生成または読み込んでください。"), RM_Loc.T("未読込"));
            return;
        }

        string caption = _voiceCaptionInput != null ? _voiceCaptionInput.text.Trim() : string.Empty;
        if (string.IsNullOrWhiteSpace(caption))
        {
            Co_ModularPopupPresenter.ShowGlobal(RM_Loc.T("声の特徴が未入力です"), RM_Loc.T("作りたい声の特徴を入力するか、上のプリセットボタンから選んでください。"));
            return;
        }

        // This only blocks when the options fetch succeeded and reported voice disabled. If the
        // fetch never succeeded, the request is still attempted.
        if (_voiceOptionsFetched && !_voiceServerEnabled)
        {
            Co_ModularPopupPresenter.ShowGlobal(RM_Loc.T("準備中"), RM_Loc.T("現在クラウド音声生成サーバーはメンテナンスまたは準備中です。時間をおいてお試しください。"));
            return;
        }

        RM_CloudStreamingApiConfig apiConfig = BuildSetupJobApiConfig();
        // The busy flag is raised and the cost buttons re-gated before audio and the mic test
        // stop, so the gating reflects the pending request.
        _voicePreviewRequestBusy = true;
        UpdatePointCostLabelsAndGating();
        StopVoiceCandidateAudioPlayback();
        StopVoiceMicTest();
        Co_GenerationOverlay.ClearCancelActionGlobal();
        ShowGenerationOverlay(RM_Loc.T("試聴サンプル音声（3候補）の生成を開始しています…"));
        try
        {
            SetStatus(RM_Loc.T("試聴サンプル音声（3候補）の生成を開始しています…"), RM_Loc.T("試聴生成中"));

            // Asks for three candidates spoken with the default sample text. The request is
            // cancelled if this component is destroyed.
            var job = await RM_CloudAituberSetupJobService.CreateVoiceDesignPreviewJobAsync(
                apiConfig,
                aituberId,
                caption,
                DefaultVoicePreviewSampleText,
                3,
                this.GetCancellationTokenOnDestroy());

            // The caption is stored on the character and saved only after the job was accepted. A
            // failed submission leaves the saved caption unchanged.
            _currentCreatedCharacter.voiceDesignCaption = caption;
            RM_MeshySave.UpsertCreatedCharacter(_currentCreatedCharacter);

            // After registration the job drives its own overlay, and polling later hands its
            // result to TryImportCompletedVoicePreviewJobAsync.
            RegisterSetupJob(job);
            BeginSetupJobVoicePreviewOverlay(job.jobId);
            SyncVoiceSetupJobsState();
            StartSetupJobPolling();
        }
        catch (RM_InsufficientPointsException insufficientPoints)
        {
            // The generic overlay is hidden only when no setup-job overlay took over, so a job's
            // progress overlay is never removed here.
            if (_setupJobOverlayKind == SetupJobOverlayKind.None)
            {
                HideGenerationOverlay();
            }

            RM_PointWallet.ShowInsufficientPointsGuide(insufficientPoints);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception exception)
        {
            if (_setupJobOverlayKind == SetupJobOverlayKind.None)
            {
                HideGenerationOverlay();
            }

            Debug.LogWarning($"[VoicePhase] 試聴ボイス生成ジョブの投入に失敗しました: {exception.Message}");
            Co_ModularPopupPresenter.ShowGlobal(RM_Loc.T("試聴ボイス生成を開始できませんでした"), exception.Message);
        }
        finally
        {
            // finally runs after success, cancellation and errors alike, releasing the busy flag
            // and re-gating the buttons.
            _voicePreviewRequestBusy = false;
            if (_setupJobOverlayKind == SetupJobOverlayKind.None)
            {
                HideGenerationOverlay();
            }

            UpdatePointCostLabelsAndGating();
        }
    }

    // ================= ボイスモデルの学習（クラウド・セットアップジョブ。課金あり） =================

    private async UniTaskVoid PromptAndStartVoiceTrainingAsync()
    {
        if (_voiceTrainRequestBusy)
        {
            return;
        }

        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("ボイチェンモデルの学習")))
        {
            return;
        }

        // Training needs a finished preview job and a selected index inside the URL array whose
        // slot holds a non-empty URL.
        if (string.IsNullOrWhiteSpace(_latestVoicePreviewJobId) || _selectedVoiceCandidateIndex < 0 || _selectedVoiceCandidateIndex >= _voiceCandidateUrls.Length || string.IsNullOrWhiteSpace(_voiceCandidateUrls[_selectedVoiceCandidateIndex]))
        {
            Co_ModularPopupPresenter.ShowGlobal(RM_Loc.T("サンプル音声を先に選択してください"), RM_Loc.T("先に「サンプル音声を3つ作る」で試聴サンプルを生成し、候補 A〜C のいずれかを選んでください。"));
            return;
        }

        // The candidate index becomes a letter, so 0 gives "A" and 2 gives "C".
        string candidateLabel = ((char)('A' + _selectedVoiceCandidateIndex)).ToString();
        bool confirmed = false;
        bool decided = false;
        bool choiceShown = Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("ボイチェンモデルを作成しますか？"),
            RM_Loc.T("候補 {0} の声をもとに高音質ボイチェンモデル（RVC v2）を学習します（消費: {1}pt、所要約15〜25分）。\n学習中は完了まで画面操作がロックされます（アプリを閉じてもクラウド上で学習は継続され、万一失敗した場合はポイントは自動返却されます）。", candidateLabel, _voiceServerTrainCost),
            null,
            RM_Loc.T("学習を開始する"),
            () => { confirmed = true; decided = true; },
            RM_Loc.T("キャンセル"),
            () => { decided = true; });
        // If the choice dialog was not shown, the code proceeds as if the user had confirmed.
        if (!choiceShown)
        {
            confirmed = true;
            decided = true;
        }

        // Waits one Update at a time until a button callback sets decided. On destroy,
        // SuppressCancellationThrow returns true and the method quits quietly.
        while (!decided)
        {
            if (await UniTask.Yield(PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy()).SuppressCancellationThrow())
            {
                return;
            }
        }

        if (!confirmed)
        {
            return;
        }

        // The character is resolved again after the dialog, because the user may have waited long
        // enough for the selection to change.
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        string aituberId = ResolveCurrentAituberId();
        if (_currentCreatedCharacter == null || string.IsNullOrWhiteSpace(aituberId))
        {
            return;
        }

        RM_CloudStreamingApiConfig apiConfig = BuildSetupJobApiConfig();
        // Uses the typed caption when it is non-blank, otherwise the caption saved on the
        // character, otherwise empty.
        string caption = _voiceCaptionInput != null && !string.IsNullOrWhiteSpace(_voiceCaptionInput.text)
            ? _voiceCaptionInput.text.Trim()
            : _currentCreatedCharacter.voiceDesignCaption ?? string.Empty;

        _voiceTrainRequestBusy = true;
        UpdatePointCostLabelsAndGating();
        StopVoiceCandidateAudioPlayback();
        StopVoiceMicTest();
        Co_GenerationOverlay.ClearCancelActionGlobal();
        // The overlay is shown directly here, so the visibility flag is set by hand to keep
        // HideGenerationOverlay in step.
        Co_GenerationOverlay.ShowGlobal(RM_Loc.T("学習中"), RM_Loc.T("専用ボイチェンモデルの学習を開始しています…"));
        _generationOverlayVisible = true;
        try
        {
            // The job references the latest preview job and the chosen candidate index. The
            // character label falls back to the aituber id.
            var job = await RM_CloudAituberSetupJobService.CreateVoiceChangerTrainJobAsync(
                apiConfig,
                aituberId,
                _latestVoicePreviewJobId,
                _selectedVoiceCandidateIndex,
                caption,
                _currentCreatedCharacter.label ?? aituberId,
                this.GetCancellationTokenOnDestroy());

            RegisterSetupJob(job);
            BeginSetupJobVoiceTrainOverlay(job.jobId);
            SyncVoiceSetupJobsState();
            StartSetupJobPolling();
            SetStatus(RM_Loc.T("ボイチェンモデルのクラウド学習を開始しました（完了すると自動で取り込みます）。"), RM_Loc.T("学習中"));
            // Returning from try still runs finally, which clears the busy flag. The overlay stays
            // up only because the job overlay is now active.
            return;
        }
        catch (RM_InsufficientPointsException insufficientPoints)
        {
            if (_setupJobOverlayKind == SetupJobOverlayKind.None)
            {
                HideGenerationOverlay();
            }

            RM_PointWallet.ShowInsufficientPointsGuide(insufficientPoints);
            return;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception exception)
        {
            if (_setupJobOverlayKind == SetupJobOverlayKind.None)
            {
                HideGenerationOverlay();
            }

            Debug.LogWarning($"[VoicePhase] ボイスモデル学習ジョブの投入に失敗しました: {exception.Message}");
            Co_ModularPopupPresenter.ShowGlobal(RM_Loc.T("ボイスモデル学習を開始できませんでした"), exception.Message);
        }
        finally
        {
            _voiceTrainRequestBusy = false;
            if (_setupJobOverlayKind == SetupJobOverlayKind.None)
            {
                HideGenerationOverlay();
            }

            UpdatePointCostLabelsAndGating();
        }
    }

    // ================= 完了ジョブの結果取り込み（ポーリング成功時から呼ばれる） =================

    /// <summary>音声プロンプトの完了ジョブに付いた試聴ボイス（候補A〜C）をプレイヤーへ取り込む。</summary>
    private async UniTask TryImportCompletedVoicePreviewJobAsync(RM_CloudAituberSetupJob job)
    {
        // Jobs that are null, outside the current scope, or have no preview results are skipped.
        if (job == null
            || !MatchesSetupJobScope(job)
            || job.resultVoicePreviews == null
            || job.resultVoicePreviews.Count == 0)
        {
            return;
        }

        // A job is ignored when a different latest preview job is known and its createdAtIso sorts
        // after this job's. This ordinal comparison orders same-format ISO timestamps by time. If
        // the latest job is not in _setupJobs, the incoming job wins.
        if (!string.IsNullOrWhiteSpace(_latestVoicePreviewJobId)
            && !string.Equals(_latestVoicePreviewJobId, job.jobId, StringComparison.Ordinal)
            && _setupJobs.TryGetValue(_latestVoicePreviewJobId, out var latestJob)
            && string.CompareOrdinal(latestJob.createdAtIso ?? string.Empty, job.createdAtIso ?? string.Empty) > 0)
        {
            return;
        }

        // Re-importing the same job keeps the loaded clips, URLs and selection. Only a different
        // job resets them.
        bool newerJob = !string.Equals(_latestVoicePreviewJobId, job.jobId, StringComparison.Ordinal);
        _latestVoicePreviewJobId = job.jobId;
        if (newerJob)
        {
            // The old clips are released before their URLs are overwritten, so no clip is left
            // loaded once its URL has been replaced.
            ReleaseVoiceCandidateAudioClips();

            // Slots beyond the result count, null entries and null URLs become empty. For example,
            // two results across three slots leave the third slot empty.
            for (int i = 0; i < _voiceCandidateUrls.Length; i++)
            {
                _voiceCandidateUrls[i] = i < job.resultVoicePreviews.Count && job.resultVoicePreviews[i] != null
                    ? job.resultVoicePreviews[i].url ?? string.Empty
                    : string.Empty;
            }

            // The selection is clamped into the result range. With two results a previous index of
            // 2 becomes 1 and -1 becomes 0.
            _selectedVoiceCandidateIndex = Mathf.Clamp(_selectedVoiceCandidateIndex, 0, Mathf.Max(0, job.resultVoicePreviews.Count - 1));

            // 声の特徴欄が未入力なら、ジョブのリクエストに保存された特徴を復元する
            if (_voiceCaptionInput != null
                && string.IsNullOrWhiteSpace(_voiceCaptionInput.text)
                && !string.IsNullOrWhiteSpace(job.request?.voiceDesignCaption))
            {
                // The flag stays up around the restore, so HandleVoiceCaptionChanged ignores
                // anything raised while the text is set.
                _suppressVoiceUiEvents = true;
                _voiceCaptionInput.SetTextWithoutNotify(job.request.voiceDesignCaption);
                _suppressVoiceUiEvents = false;
            }
        }

        // The job is recorded as imported even when it matched the current job and nothing was
        // replaced.
        _importedSetupJobIds.Add(job.jobId);
        RefreshVoiceCandidateRowsUi();
        UpdatePointCostLabelsAndGating();
        // No asynchronous work remains, so the returned task completes at once.
        await UniTask.CompletedTask;
    }
}
