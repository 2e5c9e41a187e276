/*
 * Handles the streaming-preset (background) panel: picking a preset, loading the per-character
 * saved state for it, and applying that state's framing and pose to the avatar preview. Sliders
 * edit the live framing fields, and an apply step copies them into pending fields and, after an
 * optional confirmation window, writes them back through RM_MeshySave. The same saved state feeds
 * the status line and the generated-video list, whose rows start, stop or delete looping playback.
 * _currentPreset, _currentPresetState and _currentCharacterKey are shared by nearly every method,
 * so the state must be refreshed before anything that reads it. _suppressPresetUiEvents marks UI
 * values set by code so the slider handlers skip them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class RM_AituberStreamingUi : MonoBehaviour
{
    /// <summary>
    /// Resolves the id to a preset, makes it current, then runs the refresh chain.
    /// RefreshCurrentPresetState must come before framing, the save status and the video list,
    /// because all three read _currentPresetState. A state is created only when a character key
    /// exists.
    /// </summary>
    private void SelectStreamingPreset(string presetId, bool userInitiated)
    {
        // With an empty catalog nothing changes, and any previously selected preset stays current.
        if (_resolvedPresets.Count == 0)
        {
            return;
        }

        RM_AituberStreamingPresetCatalog.StreamingPreset currentPreset = ResolveStreamingPreset(presetId);
        if (currentPreset == null)
        {
            return;
        }

        _currentPreset = currentPreset;
        // Stores the resolved id, not the requested one, so an unknown id leaves initialPresetId
        // pointing at the fallback first preset.
        initialPresetId = _currentPreset.Id;
        // Only user choices are persisted as the last selection, so selections made from code
        // never overwrite what the user picked.
        if (userInitiated && !string.IsNullOrWhiteSpace(_currentCharacterKey))
        {
            RM_MeshySave.SaveLastStreamingPresetSelection(_currentCharacterKey, _currentPreset.Id);
        }
        SyncPresetSelectionControls();
        ClearUnusedPresetImageLayers();
        ApplyPreviewLayerOrder();
        RefreshCurrentPresetState(!string.IsNullOrWhiteSpace(_currentCharacterKey));
        // Framing values are always applied, but the camera is reframed only for a user pick with
        // a character loaded.
        ApplyCurrentPresetFraming(userInitiated && _loadedCharacter != null);
        RefreshUpperBodyOffsetInputs();
        RefreshPresetSaveStatus();
        RebuildGeneratedVideoRows();
    }

    /// <summary>
    /// Matches on the trimmed id, ignoring case and skipping null entries; for example " Studio "
    /// finds "studio". A blank or unmatched id falls back to the first entry, and null is returned
    /// only when the list is empty.
    /// </summary>
    private RM_AituberStreamingPresetCatalog.StreamingPreset ResolveStreamingPreset(string presetId)
    {
        if (!string.IsNullOrWhiteSpace(presetId))
        {
            RM_AituberStreamingPresetCatalog.StreamingPreset matched = _resolvedPresets.FirstOrDefault(
                x => x != null && string.Equals(x.Id, presetId.Trim(), StringComparison.OrdinalIgnoreCase));
            if (matched != null)
            {
                return matched;
            }
        }

        return _resolvedPresets.Count > 0 ? _resolvedPresets[0] : null;
    }

    /// <summary>
    /// Shows the current preset in the dropdown and the button strip. It assumes button i belongs
    /// to preset i in _resolvedPresets.
    /// </summary>
    private void SyncPresetSelectionControls()
    {
        if (_currentPreset == null)
        {
            return;
        }

        // If the id is not found the index is -1, so the dropdown is left alone and every button
        // gets the unselected colours.
        int currentIndex = _resolvedPresets.FindIndex(x =>
            x != null && string.Equals(x.Id, _currentPreset.Id, StringComparison.OrdinalIgnoreCase));
        if (presetDropdown != null && currentIndex >= 0)
        {
            // The flag is raised while the value is set from code, so listeners that check it
            // treat the change as not user-made.
            _suppressPresetUiEvents = true;
            presetDropdown.value = currentIndex;
            presetDropdown.RefreshShownValue();
            _suppressPresetUiEvents = false;
        }

        for (int i = 0; i < _presetButtons.Count; i++)
        {
            Button button = _presetButtons[i];
            if (button == null)
            {
                continue;
            }

            Image image = button.targetGraphic as Image;
            if (image != null)
            {
                // The selected button gets the accent fill with a white label; the others get a
                // light fill with a dark green label.
                image.color = i == currentIndex
                    ? new Color32(215, 103, 83, 255)
                    : new Color32(238, 243, 241, 255);
            }

            // includeInactive is true, so a label on an inactive child is still recolored.
            TMP_Text label = button.GetComponentInChildren<TMP_Text>(true);
            if (label != null)
            {
                label.color = i == currentIndex ? Color.white : (Color)new Color32(37, 113, 101, 255);
            }
        }
    }

    /// <summary>
    /// Clears the state whenever no preset or no character is loaded, so later readers only need a
    /// null check. Otherwise it fetches the state by character key and preset id, passing
    /// createIfMissing through.
    /// </summary>
    private void RefreshCurrentPresetState(bool createIfMissing)
    {
        if (_currentPreset == null || string.IsNullOrWhiteSpace(_currentCharacterKey))
        {
            _currentPresetState = null;
            return;
        }

        _currentPresetState = RM_MeshySave.GetStreamingPresetState(
            _currentCharacterKey,
            _currentPreset.Id,
            _currentPreset.Label,
            createIfMissing);
    }

    /// <summary>
    /// Starts from the preset defaults (yaw 0, pitch DefaultCharacterPitch, zero pose offsets). It
    /// replaces all ten values with the saved ones only when the override flag is set, clamps each,
    /// then pushes them to the rig and preview. Reframing is optional, but StorePreviewTuningValues
    /// always runs last.
    /// </summary>
    private void ApplyCurrentPresetFraming(bool reframe)
    {
        if (_currentPreset == null)
        {
            return;
        }

        float verticalBias = _currentPreset.DefaultUpperBodyVerticalBias;
        float horizontalBias = _currentPreset.DefaultUpperBodyHorizontalBias;
        float scale = _currentPreset.DefaultUpperBodyScale;
        float characterYaw = 0f;
        float characterPitch = DefaultCharacterPitch;
        Vector3 armPoseLeftUpperArm = Vector3.zero;
        Vector3 armPoseLeftLowerArm = Vector3.zero;
        Vector3 armPoseRightUpperArm = Vector3.zero;
        Vector3 armPoseRightLowerArm = Vector3.zero;
        Vector3 armPoseHead = Vector3.zero;
        // The override flag is the single switch, so saved values are never mixed with defaults
        // value by value.
        if (_currentPresetState != null && _currentPresetState.hasUpperBodyOffsetOverride)
        {
            verticalBias = _currentPresetState.upperBodyVerticalBias;
            horizontalBias = _currentPresetState.upperBodyHorizontalBias;
            scale = _currentPresetState.upperBodyScale;
            characterYaw = _currentPresetState.characterYaw;
            characterPitch = _currentPresetState.characterPitch;
            armPoseLeftUpperArm = _currentPresetState.armPoseLeftUpperArm;
            armPoseLeftLowerArm = _currentPresetState.armPoseLeftLowerArm;
            armPoseRightUpperArm = _currentPresetState.armPoseRightUpperArm;
            armPoseRightLowerArm = _currentPresetState.armPoseRightLowerArm;
            armPoseHead = _currentPresetState.armPoseHead;
        }

        // Every value is clamped here, so a saved value outside the allowed range still yields a
        // valid pose.
        upperBodyVerticalBias = ClampUpperBodyVerticalBias(verticalBias);
        upperBodyHorizontalBias = ClampUpperBodyHorizontalBias(horizontalBias);
        upperBodyScale = ClampUpperBodyScale(scale);
        _characterYaw = ClampCharacterYaw(characterYaw);
        _characterPitch = ClampCharacterPitch(characterPitch);
        _armPoseLeftUpperArm = ClampArmPoseOffset(armPoseLeftUpperArm);
        _armPoseLeftLowerArm = ClampArmPoseOffset(armPoseLeftLowerArm);
        _armPoseRightUpperArm = ClampArmPoseOffset(armPoseRightUpperArm);
        _armPoseRightLowerArm = ClampArmPoseOffset(armPoseRightLowerArm);
        _armPoseHead = ClampHeadPoseOffset(armPoseHead);
        ApplyArmPoseOffsets();
        ApplyCharacterYaw();

        if (reframe)
        {
            ReframePreviewCamera();
        }

        StorePreviewTuningValues();
    }

    /// <summary>
    /// Snapshots the live framing values into the pending fields. Pitch and pose offsets are not
    /// snapshotted; the confirm step reads them from the live fields. Three outcomes follow:
    /// already saved shows a status only, existing videos ask for confirmation first, and otherwise
    /// the values are saved at once.
    /// </summary>
    private void HandleApplyUpperBodyOffsetClicked()
    {
        if (_currentPreset == null)
        {
            SetSideStatus(RM_Loc.T("背景プリセット未選択"));
            return;
        }

        _pendingUpperBodyVerticalBias = ClampUpperBodyVerticalBias(upperBodyVerticalBias);
        _pendingUpperBodyHorizontalBias = ClampUpperBodyHorizontalBias(upperBodyHorizontalBias);
        _pendingUpperBodyScale = ClampUpperBodyScale(upperBodyScale);
        _pendingCharacterYaw = ClampCharacterYaw(_characterYaw);
        _pendingUpperBodyOffsetReset = false;
        // Compares the live values with the saved baseline. Since the pending values are the
        // clamped live ones, a match means there is nothing new to write.
        if (IsCurrentOffsetSaved())
        {
            SetSideStatus(RM_Loc.T("キャラ位置は保存済み"));
            return;
        }

        // A preset that already has videos goes through the confirmation window, whose message
        // warns that changing position or scale breaks consistency with earlier videos.
        if (HasCurrentGeneratedVideos())
        {
            ShowPositionChangeConfirmWindow();
            return;
        }

        ConfirmPendingUpperBodyOffset();
    }

    /// <summary>
    /// Restoring the preview is left to ResetUpperBodyOffsetPreviewForExternal; nothing is written
    /// to the save here.
    /// </summary>
    private void HandleResetUpperBodyOffsetClicked()
    {
        if (_currentPreset == null)
        {
            SetSideStatus(RM_Loc.T("背景プリセット未選択"));
            return;
        }
        _pendingUpperBodyOffsetReset = false;
        ResetUpperBodyOffsetPreviewForExternal();
        SetSideStatus(RM_Loc.T("保存済み位置へ戻しました"));
    }

    /// <summary>
    /// Slider changes update only the live fields, text and camera; they reach the save only
    /// through the apply button. Changes made from code while the suppress flag is set are ignored.
    /// </summary>
    private void HandleUpperBodyVerticalSliderChanged(float value)
    {
        if (_suppressPresetUiEvents)
        {
            return;
        }

        upperBodyVerticalBias = ClampUpperBodyVerticalBias(value);
        RefreshUpperBodyOffsetValueTexts();
        ReframePreviewCamera();
        StorePreviewTuningValues();
    }

    /// <summary>
    /// Same flow as the vertical slider, for horizontal bias.
    /// </summary>
    private void HandleUpperBodyHorizontalSliderChanged(float value)
    {
        if (_suppressPresetUiEvents)
        {
            return;
        }

        upperBodyHorizontalBias = ClampUpperBodyHorizontalBias(value);
        RefreshUpperBodyOffsetValueTexts();
        ReframePreviewCamera();
        StorePreviewTuningValues();
    }

    /// <summary>
    /// Same flow as the vertical slider, for scale.
    /// </summary>
    private void HandleUpperBodyScaleSliderChanged(float value)
    {
        if (_suppressPresetUiEvents)
        {
            return;
        }

        upperBodyScale = ClampUpperBodyScale(value);
        RefreshUpperBodyOffsetValueTexts();
        ReframePreviewCamera();
        StorePreviewTuningValues();
    }

    /// <summary>
    /// The message depends on whether a reset is pending.
    /// </summary>
    private void ShowPositionChangeConfirmWindow()
    {
        if (positionChangeConfirmMessageText != null)
        {
            positionChangeConfirmMessageText.text = _pendingUpperBodyOffsetReset
                ? RM_Loc.T("保存済みのアバター位置へ戻しますか？")
                : RM_Loc.T("アバターの位置や拡大率を変更するとこれまで作成した動画と整合性がとれなくなります。\n変更しますか？");
        }
        // Without a configured window root there is nothing to show, so the change is confirmed
        // immediately instead of being dropped.
        if (positionChangeConfirmWindowRoot != null)
        {
            positionChangeConfirmWindowRoot.SetActive(true);
            return;
        }
        ConfirmPendingUpperBodyOffset();
    }

    /// <summary>
    /// Acts as cancel: the saved framing is reapplied over the live edits and the sliders are
    /// resynced. The camera is reframed only if a character is loaded.
    /// </summary>
    private void HidePositionChangeConfirmWindow()
    {
        if (positionChangeConfirmWindowRoot != null)
        {
            positionChangeConfirmWindowRoot.SetActive(false);
        }

        ApplyCurrentPresetFraming(_loadedCharacter != null);
        RefreshUpperBodyOffsetInputs();
        _pendingUpperBodyOffsetReset = false;
    }

    /// <summary>
    /// Copies the pending values into the live fields and applies yaw. When a preset and a
    /// character key exist, it writes all framing and pose values into the state and saves it. The
    /// override flag is stored as the inverse of the reset flag, so a confirmed reset saves the
    /// values but marks the preset defaults to be used.
    /// </summary>
    private void ConfirmPendingUpperBodyOffset()
    {
        if (positionChangeConfirmWindowRoot != null)
        {
            positionChangeConfirmWindowRoot.SetActive(false);
        }

        upperBodyVerticalBias = _pendingUpperBodyVerticalBias;
        upperBodyHorizontalBias = _pendingUpperBodyHorizontalBias;
        upperBodyScale = ClampUpperBodyScale(_pendingUpperBodyScale);
        _characterYaw = _pendingCharacterYaw;
        ApplyCharacterYaw();
        if (_currentPreset != null && !string.IsNullOrWhiteSpace(_currentCharacterKey))
        {
            // createIfMissing is true so the first save for a preset gets a state to write into.
            RefreshCurrentPresetState(true);
            if (_currentPresetState != null)
            {
                _currentPresetState.presetLabel = _currentPreset.Label;
                _currentPresetState.hasUpperBodyOffsetOverride = !_pendingUpperBodyOffsetReset;
                _currentPresetState.upperBodyVerticalBias = upperBodyVerticalBias;
                _currentPresetState.upperBodyHorizontalBias = upperBodyHorizontalBias;
                _currentPresetState.upperBodyScale = upperBodyScale;
                _currentPresetState.characterYaw = _characterYaw;
                _currentPresetState.characterPitch = _characterPitch;
                _currentPresetState.armPoseLeftUpperArm = _armPoseLeftUpperArm;
                _currentPresetState.armPoseLeftLowerArm = _armPoseLeftLowerArm;
                _currentPresetState.armPoseRightUpperArm = _armPoseRightUpperArm;
                _currentPresetState.armPoseRightLowerArm = _armPoseRightLowerArm;
                _currentPresetState.armPoseHead = _armPoseHead;
                RM_MeshySave.SaveStreamingPresetState(_currentPresetState);
                // Reloads without creating, so _currentPresetState reflects what the store holds
                // after saving.
                RefreshCurrentPresetState(false);
            }
        }

        StorePreviewTuningValues();
        RefreshUpperBodyOffsetInputs();
        RefreshPresetSaveStatus();
        // The reset flag is read here for the message and only cleared afterwards, so this order
        // must stay.
        SetSideStatus(_pendingUpperBodyOffsetReset
            ? RM_Loc.T("キャラ位置をリセット済み")
            : RM_Loc.T("キャラ位置を保存済み"));
        _pendingUpperBodyOffsetReset = false;
    }

    /// <summary>
    /// The slider ranges are set before the values, because a Unity Slider clamps an assigned value
    /// to its current min and max. The suppress flag keeps the change handlers from reframing and
    /// storing while syncing.
    /// </summary>
    private void RefreshUpperBodyOffsetInputs()
    {
        ConfigureUpperBodySliders();
        _suppressPresetUiEvents = true;
        if (upperBodyVerticalSlider != null)
        {
            upperBodyVerticalSlider.value = ClampUpperBodyVerticalBias(upperBodyVerticalBias);
        }

        if (upperBodyHorizontalSlider != null)
        {
            upperBodyHorizontalSlider.value = ClampUpperBodyHorizontalBias(upperBodyHorizontalBias);
        }

        if (upperBodyScaleSlider != null)
        {
            upperBodyScaleSlider.value = ClampUpperBodyScale(upperBodyScale);
        }
        _suppressPresetUiEvents = false;
        RefreshUpperBodyOffsetValueTexts();
    }

    /// <summary>
    /// Vertical uses a fixed -1 to 1 range, horizontal uses the named bounds, and scale runs from
    /// UpperBodyScaleMin up to 3. All allow fractional values.
    /// </summary>
    private void ConfigureUpperBodySliders()
    {
        if (upperBodyVerticalSlider != null)
        {
            upperBodyVerticalSlider.minValue = -1f;
            upperBodyVerticalSlider.maxValue = 1f;
            upperBodyVerticalSlider.wholeNumbers = false;
        }

        if (upperBodyHorizontalSlider != null)
        {
            upperBodyHorizontalSlider.minValue = UpperBodyHorizontalBiasMin;
            upperBodyHorizontalSlider.maxValue = UpperBodyHorizontalBiasMax;
            upperBodyHorizontalSlider.wholeNumbers = false;
        }

        if (upperBodyScaleSlider != null)
        {
            upperBodyScaleSlider.minValue = UpperBodyScaleMin;
            upperBodyScaleSlider.maxValue = 3f;
            upperBodyScaleSlider.wholeNumbers = false;
        }
    }

    /// <summary>
    /// Shows the live field values, which may differ from the saved ones until apply is pressed.
    /// </summary>
    private void RefreshUpperBodyOffsetValueTexts()
    {
        if (upperBodyVerticalValueText != null)
        {
            upperBodyVerticalValueText.text = FormatFloat(upperBodyVerticalBias);
        }

        if (upperBodyHorizontalValueText != null)
        {
            upperBodyHorizontalValueText.text = FormatFloat(upperBodyHorizontalBias);
        }

        if (upperBodyScaleValueText != null)
        {
            upperBodyScaleValueText.text = FormatFloat(upperBodyScale);
        }
    }

    /// <summary>
    /// Builds the same baseline as ApplyCurrentPresetFraming and requires all ten values to match
    /// within Mathf.Approximately. For example, with no override, a default scale of 1.2 and every
    /// other value at its default, a live scale of 1.2 gives true; turning yaw to 5 gives false.
    /// </summary>
    private bool IsCurrentOffsetSaved()
    {
        if (_currentPreset == null)
        {
            return false;
        }
        float savedV = _currentPreset.DefaultUpperBodyVerticalBias;
        float savedH = _currentPreset.DefaultUpperBodyHorizontalBias;
        float savedS = _currentPreset.DefaultUpperBodyScale;
        float savedYaw = 0f;
        float savedPitch = DefaultCharacterPitch;
        Vector3 savedLeftUpperArm = Vector3.zero;
        Vector3 savedLeftLowerArm = Vector3.zero;
        Vector3 savedRightUpperArm = Vector3.zero;
        Vector3 savedRightLowerArm = Vector3.zero;
        Vector3 savedHead = Vector3.zero;
        if (_currentPresetState != null && _currentPresetState.hasUpperBodyOffsetOverride)
        {
            savedV = _currentPresetState.upperBodyVerticalBias;
            savedH = _currentPresetState.upperBodyHorizontalBias;
            savedS = _currentPresetState.upperBodyScale;
            savedYaw = _currentPresetState.characterYaw;
            savedPitch = _currentPresetState.characterPitch;
            savedLeftUpperArm = _currentPresetState.armPoseLeftUpperArm;
            savedLeftLowerArm = _currentPresetState.armPoseLeftLowerArm;
            savedRightUpperArm = _currentPresetState.armPoseRightUpperArm;
            savedRightLowerArm = _currentPresetState.armPoseRightLowerArm;
            savedHead = _currentPresetState.armPoseHead;
        }
        return Mathf.Approximately(upperBodyVerticalBias, savedV)
            && Mathf.Approximately(upperBodyHorizontalBias, savedH)
            && Mathf.Approximately(upperBodyScale, savedS)
            && Mathf.Approximately(_characterYaw, savedYaw)
            && Mathf.Approximately(_characterPitch, savedPitch)
            && ApproximatelyVector3(_armPoseLeftUpperArm, savedLeftUpperArm)
            && ApproximatelyVector3(_armPoseLeftLowerArm, savedLeftLowerArm)
            && ApproximatelyVector3(_armPoseRightUpperArm, savedRightUpperArm)
            && ApproximatelyVector3(_armPoseRightLowerArm, savedRightLowerArm)
            && ApproximatelyVector3(_armPoseHead, savedHead);
    }

    /// <summary>
    /// Component-wise Mathf.Approximately; every axis must match.
    /// </summary>
    private static bool ApproximatelyVector3(Vector3 a, Vector3 b)
    {
        return Mathf.Approximately(a.x, b.x)
            && Mathf.Approximately(a.y, b.y)
            && Mathf.Approximately(a.z, b.z);
    }

    /// <summary>
    /// Fills a line with the localized preset label, whether the position comes from saved or
    /// default values, and the video count. The count is 0 when there is no state or no video list.
    /// </summary>
    private void RefreshPresetSaveStatus()
    {
        if (presetSaveStatusText == null)
        {
            return;
        }

        if (_currentPreset == null)
        {
            presetSaveStatusText.text = RM_Loc.T("背景プリセット未選択");
            return;
        }

        int videoCount = _currentPresetState?.generatedVideos?.Count ?? 0;
        string saveLabel = _currentPresetState != null && _currentPresetState.hasUpperBodyOffsetOverride
            ? RM_Loc.T("位置: 保存値")
            : RM_Loc.T("位置: 既定値");
        presetSaveStatusText.text = RM_Loc.T("{0} / {1} / 動画 {2} 件", RM_Loc.T(_currentPreset.Label), saveLabel, videoCount);
    }

    /// <summary>
    /// Needs a non-blank motion prompt plus a loaded preset and character before it records a new
    /// video entry under the current preset. The entry carries the prompt and fixed argument
    /// values, including "Pending" and "idle".
    /// </summary>
    private void HandleSaveVideoGenerationRequest()
    {
        string motionPrompt = videoMotionPromptInput != null ? videoMotionPromptInput.text : string.Empty;
        if (string.IsNullOrWhiteSpace(motionPrompt))
        {
            if (videoGenerationStatusText != null)
            {
                videoGenerationStatusText.text = RM_Loc.T("動きの内容を入力してください。");
            }
            return;
        }

        if (_currentPreset == null || string.IsNullOrWhiteSpace(_currentCharacterKey))
        {
            if (videoGenerationStatusText != null)
            {
                videoGenerationStatusText.text = RM_Loc.T("配信キャラと背景プリセットを読み込んでから保存してください。");
            }
            return;
        }

        RM_MeshySave.StreamingGeneratedVideo saved = RM_MeshySave.AddStreamingGeneratedVideo(
            _currentCharacterKey,
            _currentPreset.Id,
            _currentPreset.Label,
            motionPrompt,
            string.Empty,
            null,
            null,
            "Pending",
            null,
            "idle",
            RM_Loc.T("待機状態"),
            null,
            null,
            false,
            5,
            null,
            null,
            null,
            null,
            null,
            null,
            null,
            false);
        // Reloads the state, creating it if needed, so the new entry is in generatedVideos before
        // the status and the list read it.
        RefreshCurrentPresetState(true);
        RefreshPresetSaveStatus();
        RebuildGeneratedVideoRows();
        // The prompt input is cleared whether or not the save returned an entry; only the status
        // message tells the two apart.
        if (videoMotionPromptInput != null)
        {
            videoMotionPromptInput.text = string.Empty;
        }

        if (videoGenerationStatusText != null)
        {
            videoGenerationStatusText.text = saved != null
                ? RM_Loc.T("動画生成リクエストを背景別セーブへ保存しました。")
                : RM_Loc.T("動画生成リクエストの保存に失敗しました。");
        }
    }

    /// <summary>
    /// Destroys the existing rows and rebuilds from the current state. A missing or empty list gets
    /// a single placeholder text instead of rows.
    /// </summary>
    private void RebuildGeneratedVideoRows()
    {
        if (generatedVideoListRoot == null)
        {
            return;
        }

        ClearChildren(generatedVideoListRoot);
        IReadOnlyList<RM_MeshySave.StreamingGeneratedVideo> videos = _currentPresetState?.generatedVideos;
        if (videos == null || videos.Count == 0)
        {
            CreateRuntimeText(
                "EmptyVideoListText",
                generatedVideoListRoot,
                RM_Loc.T("この背景で作成した動画はまだありません。"),
                13f,
                new Color32(92, 96, 104, 255),
                FontStyles.Normal,
                ResolveRuntimeUiFont());
            return;
        }

        foreach (RM_MeshySave.StreamingGeneratedVideo video in videos)
        {
            CreateGeneratedVideoRow(video);
        }
    }

    /// <summary>
    /// Builds one row under the list root: a bold title (no wrap, ellipsis), a wrapped metadata and
    /// prompt text, and a command row of play and delete buttons. The button listeners capture this
    /// row's video and play button, so each row acts only on its own entry.
    /// </summary>
    private void CreateGeneratedVideoRow(RM_MeshySave.StreamingGeneratedVideo video)
    {
        if (video == null || generatedVideoListRoot == null)
        {
            return;
        }

        TMP_FontAsset font = ResolveRuntimeUiFont();
        GameObject rowObject = new GameObject("GeneratedVideoRow", typeof(RectTransform), typeof(Image), typeof(LayoutElement), typeof(VerticalLayoutGroup));
        rowObject.transform.SetParent(generatedVideoListRoot, false);
        rowObject.GetComponent<Image>().color = new Color32(255, 255, 255, 255);
        LayoutElement rowLayout = rowObject.GetComponent<LayoutElement>();
        rowLayout.preferredHeight = 86f;
        rowLayout.flexibleWidth = 1f;
        VerticalLayoutGroup rowLayoutGroup = rowObject.GetComponent<VerticalLayoutGroup>();
        rowLayoutGroup.padding = new RectOffset(10, 10, 8, 8);
        rowLayoutGroup.spacing = 5f;
        rowLayoutGroup.childControlWidth = true;
        rowLayoutGroup.childControlHeight = true;
        rowLayoutGroup.childForceExpandWidth = true;
        rowLayoutGroup.childForceExpandHeight = false;

        TMP_Text titleText = CreateRuntimeText(
            "GeneratedVideoTitle",
            rowObject.transform,
            ResolveGeneratedVideoDisplayLabel(video) + " [" + RM_StreamingVideoStatus.ToDisplayLabel(video) + "]",
            12f,
            new Color32(33, 36, 41, 255),
            FontStyles.Bold,
            font);
        titleText.textWrappingMode = TextWrappingModes.NoWrap;
        titleText.overflowMode = TextOverflowModes.Ellipsis;
        SetRuntimePreferredHeight(titleText.gameObject, 18f);

        string motionPrompt = string.IsNullOrWhiteSpace(video.motionPrompt)
            ? RM_Loc.T("(動画内容未入力)")
            : video.motionPrompt;
        // The usage part is left empty when there is no usage label, so the metadata then starts
        // with the duration.
        string usageLabel = string.IsNullOrWhiteSpace(video.usageLabel)
            ? string.Empty
            : RM_Loc.T("用途: {0}", video.usageLabel);
        if (!string.IsNullOrWhiteSpace(video.usageCustomText))
        {
            usageLabel += " / " + video.usageCustomText;
        }
        string dialogueLabel = string.IsNullOrWhiteSpace(video.dialogueText)
            ? RM_Loc.T("セリフなし")
            : RM_Loc.T("セリフあり");
        // A duration of zero or less is displayed as 5 seconds. For example, durationSec 8 with
        // dialogue text present shows the 8-second label and "with dialogue".
        string durationLabel = video.durationSec > 0
            ? RM_Loc.T("{0}秒", video.durationSec)
            : RM_Loc.T("5秒");
        string metadataLabel = string.IsNullOrWhiteSpace(usageLabel)
            ? durationLabel + " / " + dialogueLabel
            : usageLabel + " / " + durationLabel + " / " + dialogueLabel;
        TMP_Text promptText = CreateRuntimeText(
            "GeneratedVideoPrompt",
            rowObject.transform,
            RM_Loc.T("{0}\n内容: {1}", metadataLabel, motionPrompt),
            11f,
            new Color32(92, 96, 104, 255),
            FontStyles.Normal,
            font);
        promptText.textWrappingMode = TextWrappingModes.Normal;
        SetRuntimePreferredHeight(promptText.gameObject, 34f);

        GameObject commandObject = new GameObject("GeneratedVideoCommandRow", typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        commandObject.transform.SetParent(rowObject.transform, false);
        SetRuntimePreferredHeight(commandObject, 26f);
        HorizontalLayoutGroup commandLayout = commandObject.GetComponent<HorizontalLayoutGroup>();
        commandLayout.spacing = 8f;
        commandLayout.childAlignment = TextAnchor.MiddleRight;
        commandLayout.childControlWidth = false;
        commandLayout.childControlHeight = true;
        commandLayout.childForceExpandWidth = false;
        commandLayout.childForceExpandHeight = false;

        // The spacer's flexible width takes up the free space, pushing the two fixed-width buttons
        // to the right edge.
        GameObject spacerObject = new GameObject("Spacer", typeof(RectTransform), typeof(LayoutElement));
        spacerObject.transform.SetParent(commandObject.transform, false);
        spacerObject.GetComponent<LayoutElement>().flexibleWidth = 1f;

        Button playButton = CreateRuntimeButton(
            "GeneratedVideoPlayButton",
            commandObject.transform,
            BuildGeneratedVideoPlayButtonLabel(video),
            font,
            new Color32(238, 243, 241, 255),
            new Color32(37, 113, 101, 255),
            76f,
            24f);
        Button deleteButton = CreateRuntimeButton(
            "GeneratedVideoDeleteButton",
            commandObject.transform,
            RM_Loc.T("削除"),
            font,
            new Color32(215, 103, 83, 255),
            Color.white,
            58f,
            24f);
        playButton.onClick.AddListener(() =>
        {
            // Forget starts the async handler without awaiting it, so the click returns at once.
            HandlePlayGeneratedVideoClickedAsync(video, playButton).Forget();
        });
        deleteButton.onClick.AddListener(() =>
        {
            ShowGeneratedVideoDeleteConfirmWindow(video);
        });
    }

    /// <summary>
    /// A non-blank label is used, trimmed, unless it starts with the "streaming_video_" prefix,
    /// which is matched ignoring case. Such labels fall back to a local-time "MM/dd HH:mm" label
    /// parsed from createdAtIso, and then to a generic name. For example, "streaming_video_ab12"
    /// with a parsable timestamp shows the time label.
    /// </summary>
    private static string ResolveGeneratedVideoDisplayLabel(RM_MeshySave.StreamingGeneratedVideo video)
    {
        string label = video != null ? video.label : string.Empty;
        if (!string.IsNullOrWhiteSpace(label) && !label.StartsWith("streaming_video_", StringComparison.OrdinalIgnoreCase))
        {
            return label.Trim();
        }

        string createdAtIso = video != null ? video.createdAtIso : string.Empty;
        if (!string.IsNullOrWhiteSpace(createdAtIso)
            && DateTimeOffset.TryParse(createdAtIso, out DateTimeOffset createdAt))
        {
            return RM_Loc.T("動画 {0:MM/dd HH:mm}", createdAt.LocalDateTime);
        }

        return RM_Loc.T("生成動画");
    }

    /// <summary>
    /// The label follows the resolved playable location, so it reflects whether a URL or cache
    /// exists.
    /// </summary>
    private string BuildGeneratedVideoPlayButtonLabel(RM_MeshySave.StreamingGeneratedVideo video)
    {
        return ResolveGeneratedVideoPlayButtonLabelForExternal(ResolvePlayableVideoLocation(video));
    }

    /// <summary>
    /// Reports a missing location. A loop already running for this video gets a graceful stop
    /// request, and a stop already pending shows a stopping label. Otherwise the video starts
    /// looping with its transparency flag and chroma-key settings, and the button label follows the
    /// result.
    /// </summary>
    private async UniTaskVoid HandlePlayGeneratedVideoClickedAsync(RM_MeshySave.StreamingGeneratedVideo video, Button playButton)
    {
        string videoPath = ResolvePlayableVideoLocation(video);
        if (string.IsNullOrWhiteSpace(videoPath))
        {
            SetVideoGenerationStatus(RM_Loc.T("動画URLまたはローカルキャッシュが未設定です。"));
            return;
        }

        if (IsGeneratedVideoLooping(videoPath))
        {
            RequestStopGeneratedVideoLoop(playButton);
            return;
        }
        if (IsCurrentLoopVideoLocation(videoPath) && _videoOverlayStopAfterCurrentLoop)
        {
            SetButtonLabel(playButton, "停止中");
            SetVideoGenerationStatus(RM_Loc.T("現在のループ再生が最後まで到達したら停止します。"));
            return;
        }

        SetButtonLabel(playButton, RM_Loc.T("準備中"));
        bool started = await PlayGeneratedVideoLoopForExternalAsync(
            videoPath,
            video != null && video.transparentBackground,
            RM_ChromaKeySettings.Resolve(video));
        SetButtonLabel(playButton, started ? "停止" : "再生");
    }

    /// <summary>
    /// A loop counts as active while its token source exists and has not been cancelled.
    /// </summary>
    private bool IsGeneratedVideoLoopActive => _generatedVideoLoopCts != null && !_generatedVideoLoopCts.IsCancellationRequested;

    /// <summary>
    /// True only while this video is looping and no stop has been requested.
    /// </summary>
    private bool IsGeneratedVideoLooping(string videoPath)
    {
        return IsGeneratedVideoLoopActive && !_videoOverlayStopAfterCurrentLoop && IsCurrentLoopVideoLocation(videoPath);
    }

    /// <summary>
    /// Compares the normalized key, ignoring case, with the stored location of the running loop.
    /// </summary>
    private bool IsCurrentLoopVideoLocation(string videoPath)
    {
        return IsGeneratedVideoLoopActive
            && !string.IsNullOrWhiteSpace(videoPath)
            && string.Equals(_loopingGeneratedVideoLocation, NormalizeVideoLocationKey(videoPath), StringComparison.OrdinalIgnoreCase);
    }

    private void RequestStopGeneratedVideoLoop(Button loopButton)
    {
        bool stopped = RequestStopGeneratedVideoLoop();
        SetButtonLabel(loopButton, stopped ? "停止中" : "再生");
    }

    /// <summary>
    /// Only sets the stop-after-loop flag; it does not cancel. It returns false when no loop is
    /// active or a stop is already pending, so repeated clicks post no new messages.
    /// </summary>
    private bool RequestStopGeneratedVideoLoop()
    {
        if (!IsGeneratedVideoLoopActive || _videoOverlayStopAfterCurrentLoop)
        {
            return false;
        }
        _videoOverlayStopAfterCurrentLoop = true;
        SetSideStatus(RM_Loc.T("ループ再生の停止待ち"));
        SetVideoGenerationStatus(RM_Loc.T("現在のループ再生が最後まで到達したら停止します。"));
        return true;
    }

    /// <summary>
    /// Stops immediately. The field is cleared before cancelling, so IsGeneratedVideoLoopActive
    /// turns false at once and a second call returns early. An already-disposed source is tolerated
    /// on Cancel, and the source is then disposed.
    /// </summary>
    private void CancelGeneratedVideoLoop()
    {
        CancellationTokenSource cts = _generatedVideoLoopCts;
        _generatedVideoLoopCts = null;
        if (cts == null)
        {
            return;
        }

        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }

        cts.Dispose();
    }
}
