/*
 * Drives the streaming-settings and video-generation side of the model creation screen. A foldout
 * of pose sliders sends pitch and arm or head offsets to a preview UI component that lives in a
 * separately loaded scene. LoadStreamingPreviewAsync loads that scene additively and finds the
 * component. It then initializes the character there and reparents the component's preview frame
 * into whichever mount belongs to the visible phase. Offsets are saved or reset through that same
 * component, and a confirmation is asked first when generated videos already exist. Video requests
 * run in order: validate, capture a green-screen frame into _pendingVideoRequestFramePath, save
 * locally, then optionally enqueue to the cloud. The loading flags and the preview UI reference
 * are shared by all these paths.
 */
using System;
using System.Collections;
using System.IO;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController
{
    /// <summary>
    /// Removes the listeners registered for the pose section. Arm slider delegates are kept per
    /// index in _armPoseSliderListeners because only the same delegate instance can be removed. The
    /// loop stops at the shorter of the two lists, so mismatched lengths cannot index out of range.
    /// </summary>
    private void UnbindPoseAdjustmentSection()
    {
        if (streamingPitchSlider != null)
        {
            streamingPitchSlider.onValueChanged.RemoveListener(HandleStreamingPitchChanged);
        }
        for (int i = 0; i < armPoseSliders.Count && i < _armPoseSliderListeners.Count; i++)
        {
            if (armPoseSliders[i] != null && _armPoseSliderListeners[i] != null)
            {
                armPoseSliders[i].onValueChanged.RemoveListener(_armPoseSliderListeners[i]);
            }
        }
        // Cleared after removal so these delegates are not removed again, or mixed with new ones,
        // on a later bind.
        _armPoseSliderListeners.Clear();

        if (poseAdjustmentToggleButton != null)
        {
            poseAdjustmentToggleButton.onClick.RemoveListener(HandlePoseAdjustmentToggleClicked);
        }
    }

    /// <summary>
    /// Opening the section hides the auxiliary button and closing shows it again. On open, canvases
    /// are updated before normalizing so sizes are current, and updated again after the rebuild.
    /// The parent is rebuilt in both directions so surrounding layout reflows to the section's new
    /// height.
    /// </summary>
    private void HandlePoseAdjustmentToggleClicked()
    {
        if (poseAdjustmentSectionRoot == null)
        {
            return;
        }
        // Read before toggling; it is null when the parent is not a RectTransform, and the rebuild
        // below then targets the content rect instead.
        RectTransform parentRect = poseAdjustmentSectionRoot.transform.parent as RectTransform;
        bool willOpen = !poseAdjustmentSectionRoot.activeSelf;
        poseAdjustmentSectionRoot.SetActive(willOpen);
        SetPoseAdjustmentAuxUiVisible(!willOpen);
        UpdatePoseAdjustmentToggleLabel();
        if (willOpen)
        {
            RectTransform contentRect = ResolvePoseAdjustmentContentRect();
            if (contentRect != null)
            {
                Canvas.ForceUpdateCanvases();
                NormalizePoseAdjustmentLayout(contentRect);
                LayoutRebuilder.ForceRebuildLayoutImmediate(parentRect != null ? parentRect : contentRect);
                Canvas.ForceUpdateCanvases();
            }
        }
        if (parentRect != null)
        {
            LayoutRebuilder.ForceRebuildLayoutImmediate(parentRect);
        }
    }

    /// <summary>
    /// A found content rect is cached, but a null result is not, so the lookup repeats until a
    /// ScrollRect appears. Passing true includes inactive children in the search.
    /// </summary>
    private RectTransform ResolvePoseAdjustmentContentRect()
    {
        if (_poseAdjustmentContentRect != null)
        {
            return _poseAdjustmentContentRect;
        }
        ScrollRect scrollRect = poseAdjustmentSectionRoot != null ? poseAdjustmentSectionRoot.GetComponentInChildren<ScrollRect>(true) : null;
        _poseAdjustmentContentRect = scrollRect != null ? scrollRect.content : null;
        return _poseAdjustmentContentRect;
    }

    /// <summary>
    /// Turns the scroll area into a vertical-only list with a permanent scrollbar, stretches the
    /// content to the viewport width, and re-enables the layout groups on every slider row.
    /// </summary>
    private void NormalizePoseAdjustmentLayout(RectTransform content)
    {
        ScrollRect scrollRect = content.GetComponentInParent<ScrollRect>();
        if (scrollRect != null)
        {
            scrollRect.horizontal = false;
            scrollRect.vertical = true;
            if (scrollRect.verticalScrollbar == null)
            {
                // A scroll view without an assigned scrollbar gets one built at runtime under the
                // ScrollRect itself.
                scrollRect.verticalScrollbar = CreateRuntimeVerticalScrollbar(scrollRect.transform);
            }
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
            scrollRect.verticalScrollbarSpacing = 2f;
            if (scrollRect.viewport != null)
            {
                // Insets the viewport's right edge by 14 units to make room for the permanent
                // scrollbar; the vertical offset is kept as it was.
                scrollRect.viewport.offsetMax = new Vector2(-14f, scrollRect.viewport.offsetMax.y);
            }
        }
        // With anchors spanning the top edge and the pivot at the top, the content grows downward
        // as the fitter sets its height. Zeroing only the horizontal offsets makes the width equal
        // the viewport while keeping the vertical position.
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.offsetMin = new Vector2(0f, content.offsetMin.y);
        content.offsetMax = new Vector2(0f, content.offsetMax.y);
        VerticalLayoutGroup contentLayout = content.GetComponent<VerticalLayoutGroup>();
        if (contentLayout != null)
        {
            contentLayout.enabled = true;
            contentLayout.childAlignment = TextAnchor.UpperLeft;
            contentLayout.childControlWidth = true;
            contentLayout.childControlHeight = true;
            contentLayout.childForceExpandWidth = true;
            contentLayout.childForceExpandHeight = false;
        }
        // Width stays unconstrained because the anchors already stretch it; height follows the
        // preferred size so the scroll range matches the rows.
        ContentSizeFitter contentFitter = content.GetComponent<ContentSizeFitter>();
        if (contentFitter != null)
        {
            contentFitter.horizontalFit = ContentSizeFitter.FitMode.Unconstrained;
            contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
        }
        foreach (Slider slider in EnumeratePoseSliders())
        {
            if (slider == null)
            {
                continue;
            }
            // A slider's parent is treated as its row. The row, and an optional child named
            // "LabelRow", get child size control turned on so the label and slider fill the row
            // width.
            Transform sliderRow = slider.transform.parent;
            if (sliderRow == null)
            {
                continue;
            }
            HorizontalOrVerticalLayoutGroup rowLayout = sliderRow.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (rowLayout != null)
            {
                rowLayout.enabled = true;
                rowLayout.childControlWidth = true;
                rowLayout.childControlHeight = true;
            }
            Transform labelRow = sliderRow.Find("LabelRow");
            HorizontalOrVerticalLayoutGroup labelRowLayout = labelRow != null ? labelRow.GetComponent<HorizontalOrVerticalLayoutGroup>() : null;
            if (labelRowLayout != null)
            {
                labelRowLayout.enabled = true;
                labelRowLayout.childControlWidth = true;
                labelRowLayout.childControlHeight = true;
            }
        }
    }

    /// <summary>
    /// Yields the pitch slider first when it is assigned, then every arm slider entry including
    /// null ones; the caller skips nulls.
    /// </summary>
    private System.Collections.Generic.IEnumerable<Slider> EnumeratePoseSliders()
    {
        if (streamingPitchSlider != null)
        {
            yield return streamingPitchSlider;
        }
        for (int index = 0; index < armPoseSliders.Count; index++)
        {
            yield return armPoseSliders[index];
        }
    }

    /// <summary>
    /// Only the load-preview button is toggled here, and it is shown exactly while the pose section
    /// is closed.
    /// </summary>
    private void SetPoseAdjustmentAuxUiVisible(bool visible)
    {
        if (streamingLoadPreviewButton != null)
        {
            streamingLoadPreviewButton.gameObject.SetActive(visible);
        }
    }

    /// <summary>
    /// The indicator is a TMP text on a child named "Arrow". It shows a minus sign when open and a
    /// full-width plus when closed, and it returns silently if either the child or the text is
    /// missing. Font size and preferred width are reapplied from the constants on every call.
    /// </summary>
    private void UpdatePoseAdjustmentToggleLabel()
    {
        if (poseAdjustmentToggleButton == null)
        {
            return;
        }

        Transform arrow = poseAdjustmentToggleButton.transform.Find("Arrow");
        TMP_Text toggleLabel = arrow != null ? arrow.GetComponent<TMP_Text>() : null;
        if (toggleLabel == null)
        {
            return;
        }

        bool isOpen = poseAdjustmentSectionRoot != null && poseAdjustmentSectionRoot.activeSelf;
        toggleLabel.text = isOpen ? "−" : "＋";
        toggleLabel.fontSize = FoldoutIndicatorFontSize;
        LayoutElement arrowLayout = toggleLabel.GetComponent<LayoutElement>();
        if (arrowLayout != null)
        {
            arrowLayout.preferredWidth = FoldoutIndicatorWidth;
        }
    }

    /// <summary>
    /// Skipped while _suppressStreamingOffsetEvents is set or no preview UI is loaded. The value
    /// only previews the pitch; persisting it goes through SaveStreamingOffset.
    /// </summary>
    private void HandleStreamingPitchChanged(float value)
    {
        if (_suppressStreamingOffsetEvents || _streamingPreviewUi == null)
        {
            return;
        }
        _streamingPreviewUi.PreviewCharacterPitchForExternal(value);
        RefreshStreamingOffsetValueTexts();
    }

    /// <summary>
    /// Whichever arm slider moved, all five offsets are rebuilt from the full slider list and sent
    /// together, so the preview always receives a consistent set.
    /// </summary>
    private void HandleArmPoseSliderChanged(int index, float value)
    {
        if (_suppressStreamingOffsetEvents || _streamingPreviewUi == null)
        {
            return;
        }
        BuildArmPoseOffsets(out Vector3 leftUpper, out Vector3 leftLower, out Vector3 rightUpper, out Vector3 rightLower, out Vector3 head);
        _streamingPreviewUi.PreviewArmPoseOffsetForExternal(leftUpper, leftLower, rightUpper, rightLower, head);
        RefreshStreamingOffsetValueTexts();
    }

    /// <summary>
    /// Reads fifteen sliders as consecutive x,y,z triples: 0–2 left upper, 3–5 left lower, 6–8
    /// right upper, 9–11 right lower, 12–14 head. Missing or null sliders read as 0. For example,
    /// with only seven sliders, rightUpper becomes (s6, 0, 0), and rightLower and head are both
    /// zero.
    /// </summary>
    private void BuildArmPoseOffsets(out Vector3 leftUpper, out Vector3 leftLower, out Vector3 rightUpper, out Vector3 rightLower, out Vector3 head)
    {
        float SliderValue(int i)
        {
            return i < armPoseSliders.Count && armPoseSliders[i] != null ? armPoseSliders[i].value : 0f;
        }

        leftUpper = new Vector3(SliderValue(0), SliderValue(1), SliderValue(2));
        leftLower = new Vector3(SliderValue(3), SliderValue(4), SliderValue(5));
        rightUpper = new Vector3(SliderValue(6), SliderValue(7), SliderValue(8));
        rightLower = new Vector3(SliderValue(9), SliderValue(10), SliderValue(11));
        head = new Vector3(SliderValue(12), SliderValue(13), SliderValue(14));
    }

    public void GoStreamingPhase()
    {
        // Stored even when null, so a failed check leaves no previous character behind for later
        // steps.
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        if (_currentCreatedCharacter == null)
        {
            SetStatus(RM_Loc.T("配信設定には先に3Dモデルの生成、または保存済みモデルの再開が必要です。"), RM_Loc.T("配信不可"));
            return;
        }
        ShowStreamingPhase();
    }

    public void GoOtherPhase()
    {
        // Unlike the streaming and video phases, the other phase is gated by
        // CanOpenPostGenerationPhase rather than by resolving the preview character.
        if (!CanOpenPostGenerationPhase(RM_Loc.T("その他")))
        {
            return;
        }

        ShowOtherPhase();
    }

    public void GoVideoGenerationPhase()
    {
        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        if (_currentCreatedCharacter == null)
        {
            SetStatus(RM_Loc.T("動画生成には先に3Dモデルの生成、または保存済みモデルの再開が必要です。"), RM_Loc.T("動画不可"));
            return;
        }
        ShowVideoGenerationPhase();
    }

    public void ReloadStreamingPreview()
    {
        // Forces a full character reload in the background; the boolean result is discarded.
        LoadStreamingPreviewAsync(true).Forget();
    }

    /// <summary>
    /// Returns true only when the preview ends up embedded and refreshed. A call during a running
    /// load only re-shows the overlay and returns false. After a started load, a non-forced call
    /// with StreamingPreviewReady just re-embeds and refreshes. Every other call performs the full
    /// load.
    /// </summary>
    public async UniTask<bool> LoadStreamingPreviewAsync(bool forceReloadCharacter)
    {
        if (_streamingPreviewLoading)
        {
            SetStatus(RM_Loc.T("配信プレビューを読み込み中です。"), RM_Loc.T("ロード中"));
            ShowGenerationOverlay(RM_Loc.T("配信プレビューを読み込んでいます。"));
            return false;
        }

        if (_streamingPreviewLoadStarted && !forceReloadCharacter && StreamingPreviewReady)
        {
            EmbedStreamingPreviewFrame();
            RefreshStreamingSettingsUi();
            _streamingPreviewUi.ReframePreviewCamera();
            _streamingPreviewUi.RefreshExternalPreviewRender();
            return true;
        }

        _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
        if (_currentCreatedCharacter == null)
        {
            SetStatus(RM_Loc.T("配信プレビューに表示するキャラがありません。先に3D生成または保存済みキャラの再開を行ってください。"), RM_Loc.T("配信不可"));
            ShowGenerationFailurePopup(RM_Loc.T("配信プレビュー読込"), RM_Loc.T("先に3D生成または保存済みキャラの再開を行ってから、もう一度読み込んでください。"));
            return false;
        }

        // _streamingPreviewLoadStarted is set before any await and is not reset here on failure.
        // _streamingPreviewLoading is cleared in the finally block, so every exit, including early
        // returns and exceptions, releases the guard and hides the overlay.
        _streamingPreviewLoadStarted = true;
        _streamingPreviewLoading = true;
        SetStatus(RM_Loc.T("配信専用シーンを追加ロードしています。"), RM_Loc.T("ロード中"));
        SetProgressPercent(68);
        ShowGenerationOverlay(RM_Loc.T("配信プレビューを読み込んでいます。"));
        HideStreamingPreviewDuringLoad();
        try
        {
            // Resolved again inside the try block; a null here ends the load with its own message
            // and popup.
            RM_MeshySave.CreatedCharacter characterForStreaming = ResolveStreamingPreviewCharacter();
            if (characterForStreaming == null)
            {
                SetStatus(RM_Loc.T("配信プレビューに渡す保存済みキャラ情報を解決できません。"), RM_Loc.T("配信不可"));
                ShowGenerationFailurePopup(RM_Loc.T("配信プレビュー読込"), RM_Loc.T("保存済みキャラ情報を確認してから、もう一度読み込んでください。"));
                return false;
            }

            // The scene is loaded or reloaded only when forced or when no preview UI has been
            // found yet. The pending character is registered just before the scene load.
            if (forceReloadCharacter || _streamingPreviewUi == null)
            {
                RM_MeshySave.SetPendingCreatedCharacter(characterForStreaming);
                await EnsureStreamingPreviewSceneLoadedAsync(forceReloadCharacter);
            }
            if (_streamingPreviewUi == null)
            {
                SetStatus(RM_Loc.T("配信プレビューの初期化に失敗しました。配信専用シーンの設定を確認してください。"), RM_Loc.T("接続不可"));
                ShowGenerationFailurePopup(RM_Loc.T("配信プレビュー読込"), RM_Loc.T("配信専用シーンの設定を確認してから、もう一度読み込んでください。"));
                return false;
            }

            string characterKey = RM_MeshySave.BuildCreatedCharacterKey(characterForStreaming);
            // The character in the scene is reused only when not forced, it has a motion animator,
            // and its key matches the resolved character's key by ordinal comparison. Otherwise it
            // is re-initialized from the pending character.
            bool streamingCharacterReady = !forceReloadCharacter &&
                                           _streamingPreviewUi.CurrentCharacter != null &&
                                           _streamingPreviewUi.HasMotionAnimator &&
                                           string.Equals(_streamingPreviewUi.CurrentCharacterKey, characterKey, StringComparison.Ordinal);
            if (!streamingCharacterReady)
            {
                RM_MeshySave.SetPendingCreatedCharacter(characterForStreaming);
                bool loaded = await _streamingPreviewUi.InitializeFromPendingCharacterForExternalPreviewAsync();
                if (!loaded)
                {
                    SetStatus(RM_Loc.T("配信専用シーンの通常初期化でキャラを読み込めませんでした。"), RM_Loc.T("ロード失敗"));
                    ShowGenerationFailurePopup(RM_Loc.T("配信プレビュー読込"), RM_Loc.T("一時的に読み込めませんでした。少し時間を置いて再度読み込んでください。"));
                    return false;
                }
            }

            EmbedStreamingPreviewFrame();
            RefreshStreamingSettingsUi();
            _streamingPreviewUi.ReframePreviewCamera();
            _streamingPreviewUi.RefreshExternalPreviewRender();
            // Status text and progress depend on which phase is visible: 90 percent under video
            // generation and 88 otherwise.
            bool videoPhaseActive = videoGenerationPhaseRoot != null && videoGenerationPhaseRoot.activeInHierarchy;
            SetStatus(videoPhaseActive ? RM_Loc.T("配信プレビューを表示しました。動画生成リクエストを保存できます。") : RM_Loc.T("配信プレビューを表示しました。背景と位置を調整できます。"), videoPhaseActive ? RM_Loc.T("動画生成") : RM_Loc.T("配信設定"));
            SetProgressPercent(videoPhaseActive ? 90 : 88);
            SetPreviewState(RM_Loc.T("表示中のプレビューは配信専用シーンの PreviewFrame です。"));
            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, such as from the destroy-bound token used when awaiting scene loads,
            // is reported in the status line without a popup.
            SetStatus(RM_Loc.T("配信プレビューのロードをキャンセルしました。"), RM_Loc.T("キャンセル"));
            return false;
        }
        catch (Exception ex)
        {
            // Other failures are logged, and the message is shown both in the status line and,
            // shaped by BuildPopupDetail, in the popup.
            Debug.LogException(ex);
            SetStatus(RM_Loc.T("配信プレビューのロードに失敗しました: {0}", new object[] { ex.Message }), RM_Loc.T("ロード失敗"));
            ShowGenerationFailurePopup(RM_Loc.T("配信プレビュー読込"), RM_Loc.T("配信プレビューの読み込みに失敗しました。少し時間を置いて再度読み込んでください。\n{0}", new object[] { BuildPopupDetail(ex.Message) }));
            return false;
        }
        finally
        {
            _streamingPreviewLoading = false;
            HideGenerationOverlay();
        }
    }

    /// <summary>
    /// Without generated videos the offset is saved at once. Otherwise a choice popup decides:
    /// confirming saves, while cancelling refreshes the settings UI and reports the cancellation.
    /// If ShowChoiceGlobal returns false, nothing is saved and the status says confirmation is
    /// needed.
    /// </summary>
    public void SaveStreamingOffset()
    {
        if (_streamingPreviewUi == null)
        {
            SetStatus(RM_Loc.T("配信プレビューを読み込んでから位置を保存してください。"), RM_Loc.T("未接続"));
            return;
        }

        if (!_streamingPreviewUi.HasCurrentGeneratedVideos())
        {
            SaveStreamingOffsetImmediately();
            return;
        }

        if (!Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("キャラ位置を保存しますか？"),
            StreamingOffsetVideoWarningMessage,
            RM_Loc.T("動画との整合性確認"),
            RM_Loc.T("変更する"),
            () => SaveStreamingOffsetImmediately(),
            RM_Loc.T("キャンセル"),
            () =>
            {
                RefreshStreamingSettingsUi();
                SetStatus(RM_Loc.T("キャラ位置の保存をキャンセルしました。"), RM_Loc.T("キャンセル"));
            }))
        {
            SetStatus(RM_Loc.T("生成済み動画があるため、位置保存には確認が必要です。"), RM_Loc.T("確認待ち"));
            return;
        }

        SetStatus(RM_Loc.T("生成済み動画との整合性確認を表示しました。"), RM_Loc.T("確認待ち"));
    }

    /// <summary>
    /// Returns true whenever a preview UI exists. The status wording reflects whether
    /// RecordPositionHistoryForOffsetSave reported that a history entry was written.
    /// </summary>
    private bool SaveStreamingOffsetImmediately()
    {
        if (_streamingPreviewUi == null)
        {
            SetStatus(RM_Loc.T("配信プレビューを読み込んでから位置を保存してください。"), RM_Loc.T("未接続"));
            return false;
        }

        _streamingPreviewUi.SaveUpperBodyOffsetForExternal(false);
        bool savedHistory = RecordPositionHistoryForOffsetSave();
        RefreshStreamingSettingsUi();
        SetStatus(savedHistory ? RM_Loc.T("キャラ位置をすべての背景へ適用し、履歴にも記録しました。") : RM_Loc.T("キャラ位置をすべての背景へ適用しました。"), RM_Loc.T("保存完了"));
        return true;
    }

    public void ResetStreamingOffsetPreview()
    {
        if (_streamingPreviewUi == null)
        {
            SetStatus(RM_Loc.T("配信プレビューを読み込んでから位置をリセットしてください。"), RM_Loc.T("未接続"));
            return;
        }

        // The settings UI is refreshed afterwards so the sliders and texts match the restored
        // position.
        _streamingPreviewUi.ResetUpperBodyOffsetPreviewForExternal();
        RefreshStreamingSettingsUi();
        SetStatus(RM_Loc.T("保存済みのキャラ位置へ戻しました。"), RM_Loc.T("リセット"));
    }

    public void SaveStreamingVideoRequestWithCapture()
    {
        // Sign-in is checked before the async flow starts; if it fails, nothing is captured or
        // saved.
        if (!RM_SignInGate.EnsureSignedIn(RM_Loc.T("動画の生成")))
        {
            return;
        }
        SaveStreamingVideoRequestWithCaptureAsync().Forget();
    }

    /// <summary>
    /// Validation and capture run before the overlay appears, so their failures show no overlay.
    /// EndSetupJobOverlay is skipped only when the save succeeded and _setupJobOverlayKind is not
    /// None afterwards.
    /// </summary>
    public async UniTask<bool> SaveStreamingVideoRequestWithCaptureAsync()
    {
        if (!ValidateStreamingVideoRequestInputs())
        {
            return false;
        }

        if (!CaptureStreamingVideoRequestFrame())
        {
            return false;
        }

        ShowGenerationOverlay(RM_Loc.T("動画生成リクエストを送信しています。"));
        bool saved = await SaveStreamingVideoRequestAsync();
        if (!saved || _setupJobOverlayKind == SetupJobOverlayKind.None)
        {
            EndSetupJobOverlay();
        }
        return saved;
    }

    /// <summary>
    /// Called from both the capture flow and the save step, so it runs twice per request. A missing
    /// preview also starts a load through EnsureStreamingPreviewLoadedForVisiblePhase before the
    /// popup appears. A prompt of only whitespace counts as empty.
    /// </summary>
    private bool ValidateStreamingVideoRequestInputs()
    {
        if (_streamingPreviewUi == null)
        {
            SetStatus(RM_Loc.T("配信プレビューを読み込んでから動画生成を開始してください。"), RM_Loc.T("未接続"));
            EnsureStreamingPreviewLoadedForVisiblePhase();
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("動画生成を開始できません"),
                RM_Loc.T("配信プレビューの読み込みが完了していません。読み込みが終わってから、もう一度動画生成ボタンを押してください。"),
                RM_Loc.T("動画生成"));
            return false;
        }

        string prompt = streamingVideoPromptInput != null ? streamingVideoPromptInput.text : string.Empty;
        if (string.IsNullOrWhiteSpace(prompt))
        {
            SetStatus(RM_Loc.T("動画生成の内容を入力してください。"), RM_Loc.T("入力不足"));
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("動画生成を開始できません"),
                RM_Loc.T("動画生成の内容（プロンプト）を入力してから、もう一度動画生成ボタンを押してください。"),
                RM_Loc.T("動画生成"));
            return false;
        }

        SetStatus(RM_Loc.T("動画生成リクエストの入力内容を確認しました。"), RM_Loc.T("入力OK"));
        return true;
    }

    /// <summary>
    /// A capture path is accepted only if it is non-blank and the file exists. It is stored in
    /// _pendingVideoRequestFramePath for the save step to pick up.
    /// </summary>
    private bool CaptureStreamingVideoRequestFrame()
    {
        if (_streamingPreviewUi == null)
        {
            SetStatus(RM_Loc.T("配信プレビューを読み込んでからスクショを取得してください。"), RM_Loc.T("未接続"));
            return false;
        }

        SetStatus(RM_Loc.T("グリーンバックで開始・終了フレーム用のスクショを撮っています。"), RM_Loc.T("スクショ中"));
        string capturePath = _streamingPreviewUi.CaptureGreenScreenCharacterFramePng();
        if (string.IsNullOrWhiteSpace(capturePath) || !System.IO.File.Exists(capturePath))
        {
            SetStatus(RM_Loc.T("グリーンバックのスクショ取得に失敗しました。"), RM_Loc.T("スクショ失敗"));
            return false;
        }

        _pendingVideoRequestFramePath = capturePath;
        SetStatus(RM_Loc.T("配信プレビューのスクショを取得しました。"), RM_Loc.T("スクショ完了"));
        return true;
    }

    private async UniTask<bool> SaveStreamingVideoRequestAsync()
    {
        if (!ValidateStreamingVideoRequestInputs())
        {
            return false;
        }

        // The usage category is fixed to "custom" with a localized label, and the reference path
        // is empty. Lip sync and duration come from the screen's current state.
        string prompt = streamingVideoPromptInput != null ? streamingVideoPromptInput.text.Trim() : string.Empty;
        string usageCategory = "custom";
        string usageCategoryLabel = RM_Loc.T("それ以外");
        string usageText = streamingVideoUsageTextInput != null ? streamingVideoUsageTextInput.text.Trim() : string.Empty;
        string referenceFilePath = string.Empty;
        bool lipSync = _streamingVideoLipSyncEnabled;
        int durationSec = ResolveStreamingVideoDurationSec();
        string framePath = _pendingVideoRequestFramePath;
        // If the stored frame is blank or its file is gone, a new frame is captured before saving.
        if (string.IsNullOrWhiteSpace(framePath) || !System.IO.File.Exists(framePath))
        {
            if (!CaptureStreamingVideoRequestFrame())
            {
                return false;
            }
            framePath = _pendingVideoRequestFramePath;
        }

        // The id is built from UTC time down to milliseconds as 17 digits, so two requests made in
        // the same millisecond would share an id.
        string sourceId = "streaming_video_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");
        RM_MeshySave.StreamingGeneratedVideo saved = _streamingPreviewUi.SaveVideoGenerationRequestForExternal(
            prompt, usageCategory, usageCategoryLabel, usageText, referenceFilePath,
            lipSync, durationSec,
            sourceId, framePath, transparentBackground: true);
        if (saved == null)
        {
            SetStatus(RM_Loc.T("動画生成リクエストのローカル保存に失敗しました。"), RM_Loc.T("保存失敗"));
            return false;
        }

        // The cloud enqueue runs only when useCloudSetupJobs is set. A failed or skipped enqueue
        // still returns true, because the local save succeeded; the status then asks the user to
        // check the backend connection.
        bool queued = false;
        if (useCloudSetupJobs)
        {
            queued = await EnqueueCloudVideoRequestAsync(saved, framePath);
            if (queued)
            {
                BeginSetupJobVideoOverlay(saved.backendJobId, saved.label);
            }
        }

        // The inputs and the pending frame are cleared after any successful local save, whatever
        // the cloud result, so the next request captures a fresh frame.
        if (streamingVideoPromptInput != null)
        {
            streamingVideoPromptInput.text = string.Empty;
        }
        if (streamingVideoUsageTextInput != null)
        {
            streamingVideoUsageTextInput.text = string.Empty;
        }
        _pendingVideoRequestFramePath = string.Empty;

        RefreshStreamingSettingsUi();
        SetStatus(queued ? RM_Loc.T("動画生成をBackendキューに追加しました。完了後はここで再生できます。") : RM_Loc.T("動画生成リクエストをローカルに保存しました。Backend接続を確認してください。"), queued ? RM_Loc.T("生成中") : RM_Loc.T("保存完了"));
        return true;
    }

    /// <summary>
    /// A blank scene name throws, and LoadStreamingPreviewAsync's catch reports it. The Scene
    /// handle is fetched again after each unload or load, because the struct obtained earlier does
    /// not reflect the new state.
    /// </summary>
    private async UniTask EnsureStreamingPreviewSceneLoadedAsync(bool forceReloadScene)
    {
        if (string.IsNullOrWhiteSpace(streamingPreviewSceneName))
        {
            throw new InvalidOperationException(RM_Loc.T("配信プレビュー用シーン名が未設定です。"));
        }

        Scene previewScene = SceneManager.GetSceneByName(streamingPreviewSceneName);
        // Unloading happens only on a forced reload of a scene that is already loaded. The
        // references to the old UI and frame are cleared first.
        if (forceReloadScene && previewScene.IsValid() && previewScene.isLoaded)
        {
            _streamingPreviewUi = null;
            _embeddedStreamingPreviewFrame = null;
            AsyncOperation unloadOperation = SceneManager.UnloadSceneAsync(previewScene);
            if (unloadOperation != null)
            {
                await unloadOperation.ToUniTask(cancellationToken: this.GetCancellationTokenOnDestroy());
            }
            previewScene = SceneManager.GetSceneByName(streamingPreviewSceneName);
        }
        if (!previewScene.IsValid() || !previewScene.isLoaded)
        {
            AsyncOperation loadOperation = SceneManager.LoadSceneAsync(streamingPreviewSceneName, LoadSceneMode.Additive);
            // LoadSceneAsync gives null when the scene cannot be loaded, for example when it is
            // not in the build settings; this is turned into an exception.
            if (loadOperation == null)
            {
                throw new InvalidOperationException(RM_Loc.T("シーン「{0}」をロードできません。Build Settings を確認してください。", new object[] { streamingPreviewSceneName }));
            }
            await loadOperation.ToUniTask(cancellationToken: this.GetCancellationTokenOnDestroy());
            previewScene = SceneManager.GetSceneByName(streamingPreviewSceneName);
        }

        _streamingPreviewScene = previewScene;
        // Takes the first RM_AituberStreamingUi found among the root objects, inactive ones
        // included, and puts it into its loading state. If none is found, _streamingPreviewUi
        // keeps its prior value, which is null after a forced reload, and the caller reports the
        // failure.
        GameObject[] roots = previewScene.GetRootGameObjects();
        for (int rootIndex = 0; rootIndex < roots.Length; rootIndex++)
        {
            _streamingPreviewUi = roots[rootIndex].GetComponentInChildren<RM_AituberStreamingUi>(true);
            if (_streamingPreviewUi != null)
            {
                _streamingPreviewUi.BeginExternalPreviewLoading();
                break;
            }
        }
    }

    /// <summary>
    /// Hides the frame embedded from an earlier load and puts the preview UI into its loading state
    /// before the new load starts.
    /// </summary>
    private void HideStreamingPreviewDuringLoad()
    {
        if (_embeddedStreamingPreviewFrame != null)
        {
            _embeddedStreamingPreviewFrame.gameObject.SetActive(false);
        }
        if (_streamingPreviewUi != null)
        {
            _streamingPreviewUi.BeginExternalPreviewLoading();
        }
    }

    /// <summary>
    /// Reparents the preview scene's frame into the mount of the visible phase with
    /// worldPositionStays false, then stretches it to fill the mount with zero offsets and unit
    /// scale. The reference is kept so HideStreamingPreviewDuringLoad can hide the frame during the
    /// next load.
    /// </summary>
    private void EmbedStreamingPreviewFrame()
    {
        RectTransform mount = ResolveActiveStreamingPreviewMount();
        if (_streamingPreviewUi == null || mount == null)
        {
            return;
        }

        RectTransform previewFrame = _streamingPreviewUi.GetPreviewFrameTransform();
        if (previewFrame == null)
        {
            return;
        }

        _embeddedStreamingPreviewFrame = previewFrame;
        previewFrame.SetParent(mount, false);
        previewFrame.anchorMin = Vector2.zero;
        previewFrame.anchorMax = Vector2.one;
        previewFrame.offsetMin = Vector2.zero;
        previewFrame.offsetMax = Vector2.zero;
        previewFrame.localScale = Vector3.one;
        previewFrame.gameObject.SetActive(true);
        _streamingPreviewUi.PrepareForExternalPreviewEmbedding();
        _streamingPreviewUi.RefreshExternalPreviewRender();
    }

    private void EmbedLoadedStreamingPreviewFrame()
    {
        if (_streamingPreviewUi == null)
        {
            return;
        }
        EmbedStreamingPreviewFrame();
    }

    /// <summary>
    /// A ready preview is embedded and refreshed, a running load only re-shows the overlay, and
    /// anything else starts a non-forced load in the background.
    /// </summary>
    private void EnsureStreamingPreviewLoadedForVisiblePhase()
    {
        if (StreamingPreviewReady)
        {
            EmbedStreamingPreviewFrame();
            _streamingPreviewUi.RefreshExternalPreviewRender();
            return;
        }
        if (_streamingPreviewLoading)
        {
            SetStatus(RM_Loc.T("配信プレビューを読み込み中です。"), RM_Loc.T("ロード中"));
            ShowGenerationOverlay(RM_Loc.T("配信プレビューを読み込んでいます。"));
            return;
        }

        LoadStreamingPreviewAsync(false).Forget();
    }

    /// <summary>
    /// Priority goes to the video generation mount when that phase is active, then the other-phase
    /// mount, then the streaming mount. If the streaming mount is null, EmbedStreamingPreviewFrame
    /// does nothing.
    /// </summary>
    private RectTransform ResolveActiveStreamingPreviewMount()
    {
        if (videoGenerationPhaseRoot != null && videoGenerationPhaseRoot.activeInHierarchy && videoGenerationPreviewMount != null)
        {
            return videoGenerationPreviewMount;
        }
        if (otherPhaseRoot != null && otherPhaseRoot.activeInHierarchy && otherPreviewMount != null)
        {
            return otherPreviewMount;
        }
        return streamingPreviewMount;
    }
}
