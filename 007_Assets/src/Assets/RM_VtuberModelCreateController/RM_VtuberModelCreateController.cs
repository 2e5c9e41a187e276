/*
 * Builds and drives the runtime UI for a character's generated streaming videos and the
 * face-expression generation buttons. Each usage row's input field records which video is being
 * edited in a shared field, and the row-list rebuild is deferred by one frame and skipped while
 * any row is still being edited. Deleting a video is a two-step flow: the confirm dialog stores
 * the pending video and owner preset, then the confirm handler deletes the video. It writes
 * hidden-id records under every related character key and starts a fire-and-forget cloud sync.
 * Expression generation is guarded by a busy flag plus a set of per-prompt or per-expression lock
 * keys, and each guard is released in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;

using UnityEngine;
using UnityEngine.UI;
using TMPro;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Adds a one-line usage label and a 32px row holding a flexible text input and a fixed 56px
    /// save button. usageVideoId becomes the key that claims and releases the shared editing
    /// marker. onUsageCommitted receives the committed text from both end-of-edit and the save
    /// button.
    /// </summary>
    private void CreateStreamingVideoUsageRow(
        Transform parent,
        string usageText,
        string usageVideoId,
        Action<string> onUsageCommitted)
    {
        TMP_Text usageLabel = CreateRuntimeText(
            "UsageLabel",
            parent,
            RM_Loc.T("用途（どんなときに再生される？）"),
            11f,
            new Color32(37, 113, 101, 255),
            FontStyles.Bold);
        // No wrapping plus ellipsis keeps a long translated label inside the fixed 16px line
        // height set just below.
        usageLabel.textWrappingMode = TextWrappingModes.NoWrap;
        usageLabel.overflowMode = TextOverflowModes.Ellipsis;
        LayoutElement usageLabelLayout = usageLabel.GetComponent<LayoutElement>();
        usageLabelLayout.minHeight = 16f;
        usageLabelLayout.preferredHeight = 16f;
        usageLabelLayout.flexibleHeight = 0f;

        GameObject row = new GameObject(
            "UsageRow",
            typeof(RectTransform),
            typeof(LayoutElement),
            typeof(HorizontalLayoutGroup));
        row.transform.SetParent(parent, false);
        LayoutElement rowLayout = row.GetComponent<LayoutElement>();
        rowLayout.minHeight = 32f;
        rowLayout.preferredHeight = 32f;
        rowLayout.flexibleHeight = 0f;

        HorizontalLayoutGroup rowGroup = row.GetComponent<HorizontalLayoutGroup>();
        rowGroup.spacing = 6f;
        rowGroup.childAlignment = TextAnchor.MiddleLeft;
        // The group controls child sizes but never force-expands them, so widths come from each
        // child's LayoutElement. The input has flexibleWidth 1 and the button has a 56px minimum,
        // so the input takes whatever is left after the button and the 6px spacing.
        rowGroup.childControlWidth = true;
        rowGroup.childControlHeight = true;
        rowGroup.childForceExpandWidth = false;
        rowGroup.childForceExpandHeight = false;

        TMP_InputField usageInput = CreateRuntimeInputField(
            "UsageInput",
            StreamingVideoRowUsagePlaceholder,
            row.transform,
            32f,
            StreamingVideoUsageTextCharacterLimit,
            12f,
            10f,
            5f);
        usageInput.lineType = TMP_InputField.LineType.SingleLine;
        LayoutElement usageLayout = usageInput.GetComponent<LayoutElement>();
        // preferredWidth 0 with flexibleWidth 1 makes the input's width come entirely from the
        // leftover space, so long text cannot push the save button out of the row.
        usageLayout.minWidth = 0f;
        usageLayout.preferredWidth = 0f;
        usageLayout.flexibleWidth = 1f;
        // Setting the text without notification fills in the stored usage without firing change
        // listeners during row construction. A null usage shows as empty.
        usageInput.SetTextWithoutNotify(usageText ?? string.Empty);
        // A blank or missing id gives an empty key. Selecting such a row writes an empty marker,
        // which the rebuild logic treats as "nobody editing", so those rows never hold back a
        // rebuild.
        string editingKey = string.IsNullOrWhiteSpace(usageVideoId) ? string.Empty : usageVideoId.Trim();
        // Focusing the field marks this video as being edited.
        // FlushPendingStreamingGeneratedVideoRowsRebuildAsync checks this marker so the row list
        // is not destroyed under an active input.
        usageInput.onSelect.AddListener(_ => _editingStreamingVideoUsageId = editingKey);
        usageInput.onEndEdit.AddListener(committed =>
        {
            // The marker is cleared only if it still belongs to this row. If another row has
            // already claimed it, that row's editing state is kept.
            if (_editingStreamingVideoUsageId == editingKey)
            {
                _editingStreamingVideoUsageId = string.Empty;
            }

            onUsageCommitted?.Invoke(committed);
            // When another row is still being edited, the commit is saved but no rebuild is
            // requested, so that other input field survives. The pending flag is left as it was.
            if (!string.IsNullOrEmpty(_editingStreamingVideoUsageId))
            {
                return;
            }

            // Setting the flag before scheduling lets several commits in one frame share a single
            // rebuild. Each scheduled flush waits a frame, and only the first one to see the flag
            // clears it and rebuilds.
            _pendingStreamingGeneratedVideoRowsRebuild = true;
            FlushPendingStreamingGeneratedVideoRowsRebuildAsync().Forget();
        });

        Button usageSaveButton = CreateRuntimeSmallButton(
            "UsageSaveButton",
            RM_Loc.T("保存"),
            row.transform,
            new Color32(37, 113, 101, 255),
            UnityEngine.Color.white,
            null,
            56f,
            28f);
        LayoutElement saveLayout = usageSaveButton.GetComponent<LayoutElement>();
        saveLayout.minWidth = 56f;
        saveLayout.flexibleWidth = 0f;
        // The save button releases this row's editing marker and commits the current text
        // directly. Unlike the end-of-edit handler, it does not request a row rebuild itself.
        usageSaveButton.onClick.AddListener(() =>
        {
            usageInput.DeactivateInputField();
            if (_editingStreamingVideoUsageId == editingKey)
            {
                _editingStreamingVideoUsageId = string.Empty;
            }

            onUsageCommitted?.Invoke(usageInput.text);
        });
    }

    /// <summary>
    /// Runs a requested rebuild one frame later, cancelled when this component is destroyed. Both
    /// conditions are re-checked after the wait because the flag may have been consumed by another
    /// flush, or a row may have been selected in between. In that last case the flag stays set for
    /// a later flush.
    /// </summary>
    private async UniTaskVoid FlushPendingStreamingGeneratedVideoRowsRebuildAsync()
    {
        if (!_pendingStreamingGeneratedVideoRowsRebuild) return;
        await UniTask.NextFrame(cancellationToken: this.GetCancellationTokenOnDestroy());
        if (!_pendingStreamingGeneratedVideoRowsRebuild) return;
        if (!string.IsNullOrEmpty(_editingStreamingVideoUsageId)) return;
        _pendingStreamingGeneratedVideoRowsRebuild = false;
        RebuildStreamingGeneratedVideoRows();
    }

    private Texture2D ResolveCachedThumbnailTexture(string thumbnailPath)
    {
        // Blank paths and missing files return null without touching the cache.
        if (string.IsNullOrWhiteSpace(thumbnailPath) || !File.Exists(thumbnailPath)) return null;
        // Entries are keyed by the exact path string. A cached texture that Unity has since
        // destroyed compares equal to null and is reloaded, replacing the stale entry.
        if (_cachedThumbnailTextures.TryGetValue(thumbnailPath, out Texture2D cached) && cached != null)
            return cached;
        Texture2D tex = RM_RuntimeImageIO.LoadTextureFromFile(thumbnailPath);
        // Failed loads are not cached, so a null result is retried on the next call.
        if (tex != null) _cachedThumbnailTextures[thumbnailPath] = tex;
        return tex;
    }

    /// <summary>
    /// Destroys every texture the cache owns and empties it. Any caller still holding one of these
    /// textures afterwards has a destroyed object.
    /// </summary>
    private void ReleaseCachedThumbnailTextures()
    {
        foreach (KeyValuePair<string, Texture2D> kv in _cachedThumbnailTextures)
            if (kv.Value != null) Destroy(kv.Value);
        _cachedThumbnailTextures.Clear();
    }

    /// <summary>
    /// Opens the delete dialog only for a video with a non-blank id, and stores that id plus the
    /// trimmed owner preset id for ConfirmStreamingVideoDelete to consume. An empty owner id means
    /// the video belongs to the currently previewed preset.
    /// </summary>
    private void ShowStreamingVideoDeleteConfirm(RM_MeshySave.StreamingGeneratedVideo video, string ownerPresetId = null)
        {
            if (video == null || string.IsNullOrWhiteSpace(video.id))
            {
                SetStatus(RM_Loc.T("削除対象の動画が見つかりません。"), RM_Loc.T("削除不可"));
                return;
            }

            EnsureStreamingVideoDeleteConfirmWindow();
            _pendingStreamingVideoDeleteId = video.id;
            _pendingStreamingVideoDeleteOwnerPresetId = string.IsNullOrWhiteSpace(ownerPresetId)
                ? string.Empty
                : ownerPresetId.Trim();
            SetStreamingVideoDeleteConfirmMessage(RM_Loc.T("この生成動画を一覧から削除しますか？"));
            if (streamingVideoDeleteConfirmWindowRoot != null)
            {
                streamingVideoDeleteConfirmWindowRoot.SetActive(true);
            }
        }
        /// <summary>
        /// Performs the pending delete and clears the pending state on every path after the id
        /// check, whether or not the delete succeeds. Cloud sync starts only after a successful
        /// delete.
        /// </summary>
        private void ConfirmStreamingVideoDelete()
    {
        if (streamingVideoDeleteConfirmWindowRoot != null)
        {
            streamingVideoDeleteConfirmWindowRoot.SetActive(false);
        }

        if (string.IsNullOrWhiteSpace(_pendingStreamingVideoDeleteId))
        {
            SetStatus(RM_Loc.T("削除対象の動画が見つかりません。"), RM_Loc.T("削除不可"));
            return;
        }

        string videoId = _pendingStreamingVideoDeleteId;
        string ownerPresetId = _pendingStreamingVideoDeleteOwnerPresetId;
        string currentPresetId = _streamingPreviewUi != null ? _streamingPreviewUi.CurrentPresetId : string.Empty;
        // A case-insensitive comparison routes the delete. For example, owner "B" with current "A"
        // goes to RM_MeshySave directly, while an empty owner or "a" vs "A" goes through the
        // preview UI.
        bool deleteTargetsOtherOwnerPreset = !string.IsNullOrWhiteSpace(ownerPresetId)
            && !string.Equals(ownerPresetId, currentPresetId, StringComparison.OrdinalIgnoreCase);
        // The target is looked up before deleting, because afterwards it is gone and its backend
        // job id and provider task id could no longer be copied into the hidden-id records.
        var deleteTarget = deleteTargetsOtherOwnerPreset
            ? FindStreamingGeneratedVideoInRelatedPresets(videoId, ownerPresetId)
            : FindCurrentStreamingGeneratedVideo(videoId);
        bool deleted = deleteTargetsOtherOwnerPreset
            ? DeleteStreamingVideoFromOtherPreset(videoId, ownerPresetId)
            : _streamingPreviewUi != null && _streamingPreviewUi.DeleteGeneratedVideoForExternal(videoId);
        // The hidden-id records are written even when the delete returned false. This must run
        // before the pending owner preset id is cleared two lines below, because
        // MirrorDeletedStreamingVideoTombstone reads it.
        MirrorDeletedStreamingVideoTombstone(videoId, deleteTarget);
        _pendingStreamingVideoDeleteId = string.Empty;
        _pendingStreamingVideoDeleteOwnerPresetId = string.Empty;
        RefreshStreamingSettingsUi();
        if (!deleted)
        {
            SetStatus(RM_Loc.T("生成動画の削除に失敗しました。"), RM_Loc.T("削除失敗"));
            return;
        }

        SetStatus(RM_Loc.T("生成動画を削除しました。クラウドへ同期しています。"), RM_Loc.T("削除同期中"));
        SyncStreamingVideoDeletionToCloudAsync().Forget();
    }

    /// <summary>
    /// Searches the preset states of characters related to the preview character and returns the
    /// first video whose id matches the trimmed videoId, ignoring case. A blank ownerPresetId
    /// searches every preset, and states with a null video list are skipped.
    /// </summary>
    private RM_MeshySave.StreamingGeneratedVideo FindStreamingGeneratedVideoInRelatedPresets(string videoId, string ownerPresetId)
    {
        var character = ResolveStreamingPreviewCharacter();
        if (character == null || string.IsNullOrWhiteSpace(videoId)) return null;
        return RM_MeshySave.GetStreamingPresetStatesForRelatedCharacter(character)
            .Where(state => state?.generatedVideos != null
                && (string.IsNullOrWhiteSpace(ownerPresetId)
                    || string.Equals(state.presetId, ownerPresetId, StringComparison.OrdinalIgnoreCase)))
            .SelectMany(state => state.generatedVideos)
            .FirstOrDefault(video => video != null
                && string.Equals(video.id, videoId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Deletes through RM_MeshySave using the key built from the preview character. It returns
    /// false without attempting a delete when the character, the video id or the owner preset is
    /// missing.
    /// </summary>
    private bool DeleteStreamingVideoFromOtherPreset(string videoId, string ownerPresetId)
    {
        var character = ResolveStreamingPreviewCharacter();
        if (character == null || string.IsNullOrWhiteSpace(videoId) || string.IsNullOrWhiteSpace(ownerPresetId)) return false;
        string characterKey = RM_MeshySave.BuildCreatedCharacterKey(character);
        return RM_MeshySave.DeleteStreamingGeneratedVideo(characterKey, ownerPresetId, videoId);
    }

    /// <summary>
    /// Cancel path: drops the pending target so a later confirm cannot delete it, then hides the
    /// dialog.
    /// </summary>
    private void HideStreamingVideoDeleteConfirm()
    {
        _pendingStreamingVideoDeleteId = string.Empty;
        _pendingStreamingVideoDeleteOwnerPresetId = string.Empty;
        if (streamingVideoDeleteConfirmWindowRoot != null)
        {
            streamingVideoDeleteConfirmWindowRoot.SetActive(false);
        }
    }

    private static string ResolveStreamingVideoDisplayLabel(RM_MeshySave.StreamingGeneratedVideo video)
    {
        string label = video != null ? video.label : string.Empty;
        if (!string.IsNullOrWhiteSpace(label) && !label.StartsWith("streaming_video_", StringComparison.OrdinalIgnoreCase))
        {
            return label.Trim();
        }

        string createdAt = video != null ? video.createdAtIso : string.Empty;
        if (!string.IsNullOrWhiteSpace(createdAt) && DateTimeOffset.TryParse(createdAt, out DateTimeOffset createdAtValue))
        {
            return RM_Loc.T("動画 {0:MM/dd HH:mm}", createdAtValue.LocalDateTime);
        }

        return RM_Loc.T("生成動画");
    }

    /// <summary>
    /// Toggles looping playback for one video and shows the preview UI's returned state on the
    /// button. "停止" means looping has started, "停止中" means it will stop at the end of the current
    /// loop, and any other value is reported as unplayable.
    /// </summary>
    private async UniTaskVoid HandleStreamingVideoPlayClickedAsync(
        RM_MeshySave.StreamingGeneratedVideo video,
        Button playButton)
    {
        // A non-empty location implies video is non-null, so the later reads of
        // video.transparentBackground are reached only with a real video.
        string playableLocation = ResolvePlayableVideoLocation(video);
        if (_streamingPreviewUi == null || string.IsNullOrWhiteSpace(playableLocation))
        {
            SetStatus(RM_Loc.T("再生できる動画URLまたはローカルキャッシュがまだありません。"), RM_Loc.T("再生不可"));
            return;
        }

        SetButtonText(playButton, RM_Loc.T("準備中"));
        string result = await _streamingPreviewUi.ToggleGeneratedVideoLoopForExternalAsync(
            playableLocation,
            video.transparentBackground,
            RM_ChromaKeySettings.Resolve(video));

        SetButtonText(playButton, result);
        SetStatus(
            result == "停止" ? RM_Loc.T("生成動画をループ再生しています(1周ごとに1秒あけます)。")
            : result == "停止中" ? RM_Loc.T("現在のループ再生が最後まで到達したら停止します。")
            : RM_Loc.T("生成動画を再生できませんでした。"),
            result == "停止" ? RM_Loc.T("ループ再生中")
            : result == "停止中" ? RM_Loc.T("停止待ち")
            : RM_Loc.T("再生不可"));
    }

    /// <summary>
    /// Pushes the local preset state to the cloud after a delete. It overwrites the shared
    /// _currentCreatedCharacter with the preview character. Cancellation on destroy is only logged,
    /// while other failures are logged and shown in the status line.
    /// </summary>
    private async UniTaskVoid SyncStreamingVideoDeletionToCloudAsync()
    {
        try
        {
            _currentCreatedCharacter = ResolveStreamingPreviewCharacter();
            if (_currentCreatedCharacter == null)
            {
                SetStatus(RM_Loc.T("生成動画は削除しましたが、保存対象のキャラが見つからないためクラウド同期をスキップしました。"), RM_Loc.T("同期未実行"));
                return;
            }

            // The character is stored locally before any API check, so the deletion persists even
            // when the API is unavailable or the upload fails.
            RM_MeshySave.UpsertCreatedCharacter(_currentCreatedCharacter);
            RM_CloudStreamingApiConfig config = BuildSetupJobApiConfig();
            Debug.Log($"[VTuberModelCreate] 生成動画削除クラウド同期を開始します。aituberId={_currentCreatedCharacter.aituberId} previewKey={_streamingPreviewUi?.CurrentCharacterKey} exportKey={RM_MeshySave.BuildCreatedCharacterKey(_currentCreatedCharacter)} preset={_streamingPreviewUi?.CurrentPresetId}");
            if (!RM_CloudAituberCharacterService.CanUseAppApi(config))
            {
                SetStatus(RM_Loc.T("生成動画は削除しました。クラウド同期はAPI未接続のため未実行です。"), RM_Loc.T("ローカル削除"));
                return;
            }

            await RM_CloudAituberCharacterService.SaveCreatedCharacterPresetStatesOnlyAsync(
                config,
                _currentCreatedCharacter,
                this.GetCancellationTokenOnDestroy());
            // The character is stored locally again once the cloud save has returned without
            // throwing.
            RM_MeshySave.UpsertCreatedCharacter(_currentCreatedCharacter);
            SetStatus(RM_Loc.T("生成動画の削除をクラウドへ同期しました。"), RM_Loc.T("同期完了"));
            Debug.Log("[VTuberModelCreate] 生成動画削除クラウド同期が完了しました。");
        }
        catch (OperationCanceledException)
        {
            Debug.LogWarning("[VTuberModelCreate] 生成動画削除クラウド同期がキャンセルされました。");
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[VTuberModelCreate] 生成動画削除のクラウド同期に失敗しました: {ex.Message}");
            SetStatus(RM_Loc.T("生成動画は削除しましたが、クラウド同期に失敗しました: {0}", ex.Message), RM_Loc.T("同期失敗"));
        }
    }

    /// <summary>
    /// Matches by trimmed id, ignoring case, within the preview UI's current video list only. It
    /// returns null when the preview UI or id is missing.
    /// </summary>
    private RM_MeshySave.StreamingGeneratedVideo FindCurrentStreamingGeneratedVideo(string videoId)
    {
        if (_streamingPreviewUi == null || string.IsNullOrWhiteSpace(videoId)) return null;
        return _streamingPreviewUi.GetCurrentGeneratedVideos()
            .FirstOrDefault(video => video != null && string.Equals(video.id, videoId.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Writes the hidden-id records for a deleted video. It uses the pending owner preset if one is
    /// set, otherwise the current preset, and does nothing without a preset.
    /// </summary>
    private void MirrorDeletedStreamingVideoTombstone(string videoId, RM_MeshySave.StreamingGeneratedVideo deleteTarget)
    {
        if (string.IsNullOrWhiteSpace(videoId) || _streamingPreviewUi == null) return;
        string presetId = !string.IsNullOrWhiteSpace(_pendingStreamingVideoDeleteOwnerPresetId)
            ? _pendingStreamingVideoDeleteOwnerPresetId
            : _streamingPreviewUi.CurrentPresetId;
        if (string.IsNullOrWhiteSpace(presetId)) return;

        // Both the preview key and the created-character key are collected, because they can
        // differ. Blank ones are dropped, the rest are trimmed and de-duplicated ignoring case, so
        // "k" and "K" are processed once.
        var keys = new List<string>();
        keys.Add(_streamingPreviewUi.CurrentCharacterKey);
        var created = ResolveStreamingPreviewCharacter();
        string createdKey = created != null ? RM_MeshySave.BuildCreatedCharacterKey(created) : string.Empty;
        if (!string.IsNullOrWhiteSpace(createdKey)) keys.Add(createdKey);

        string backendJobId = deleteTarget != null ? deleteTarget.backendJobId : string.Empty;
        string providerTaskId = deleteTarget != null ? deleteTarget.providerTaskId : string.Empty;

        foreach (string key in keys
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // For each key, the video is removed from that preset. The video id, backend job id
            // and provider task id are then added to the hidden setup-job ids, and either job id
            // may be empty when no target was found.
            RM_MeshySave.DeleteStreamingGeneratedVideo(key, presetId, videoId);
            RM_MeshySave.AddHiddenStreamingSetupJobIds(
                key,
                presetId,
                new[] { videoId, backendJobId, providerTaskId });
        }

        Debug.Log($"[VTuberModelCreate] 生成動画削除 tombstone を保存しました。videoId={videoId} backendJobId={backendJobId} providerTaskId={providerTaskId} preset={presetId} keys={string.Join(",", keys.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase))}");
    }

    /// <summary>
    /// A playable remote URL wins over the local video path. Either one is returned trimmed, and an
    /// empty string means nothing is playable.
    /// </summary>
    private static string ResolvePlayableVideoLocation(RM_MeshySave.StreamingGeneratedVideo video)
    {
        if (video == null) return string.Empty;
        if (IsPlayableVideoLocation(video.remoteVideoUrl)) return video.remoteVideoUrl.Trim();
        if (!IsPlayableVideoLocation(video.videoPath)) return string.Empty;
        return video.videoPath.Trim();
    }

    private static bool IsPlayableVideoLocation(string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl)) return false;
        string trimmed = pathOrUrl.Trim();
        return IsHttpUrl(trimmed)
            || trimmed.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
            || File.Exists(trimmed);
    }

    private static bool IsHttpUrl(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return false;
        return Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Entry point for expression generation. It needs a face patch from the generation controller
    /// and rejects re-entry while a previous call is in progress. The finally block releases the
    /// busy flag even if the inner call throws.
    /// </summary>
    private async UniTask<bool> GenerateExpressionInternalAsync(bool regenerate)
    {
        RM_FacePatchController facePatch = generationController != null
            ? generationController.CurrentFacePatch
            : null;

        if (facePatch == null)
        {
            SetStatus(RM_Loc.T("表情生成には先に3Dモデルの生成または保存済みモデルの再開が必要です。"), RM_Loc.T("表情不可"));
            return false;
        }

        if (_expressionGenerationButtonBusy)
        {
            ShowGenerationBusyPopup(RM_Loc.T("現在、表情生成または口形差分生成の準備中です。完了を待ってからもう一度押してください。"));
            return false;
        }

        _expressionGenerationButtonBusy = true;
        try
        {
            return await GenerateExpressionInternalUnlockedAsync(facePatch, regenerate);
        }
        finally
        {
            _expressionGenerationButtonBusy = false;
        }
    }

    private async UniTask<bool> GenerateExpressionInternalUnlockedAsync(RM_FacePatchController facePatch, bool regenerate)
    {

        // Regeneration skips prompt handling and reports progress within the 42 to 82 range. It
        // hides the overlay afterwards only when no setup-job overlay has taken it over.
        if (regenerate)
        {
            SetStatus(RM_Loc.T("現在の表情を再生成しています。"), RM_Loc.T("再生成"));
            ShowGenerationOverlay(RM_Loc.T("選択中の表情を再生成しています。"));
            try
            {
                bool regenerated = await RunBoolOperationWithProgressAsync(
                    () => facePatch.RegenerateCurrentExpressionAsync(
                        this.GetCancellationTokenOnDestroy()),
                    42,
                    82,
                    RM_Loc.T("選択中の表情を再生成しています。"));
                SetStatus(regenerated ? RM_Loc.T("選択中の表情を再生成しました。") : RM_Loc.T("再生成対象の表情がありません。"),
                    regenerated ? RM_Loc.T("再生成完了") : RM_Loc.T("再生成不可"));
                if (regenerated)
                {
                    // After a successful regeneration, the selection moves to the lip-sync base
                    // key of the current expression, so a mouth-shape variant selects its base
                    // expression.
                    _selectedGeneratedExpressionKey = facePatch.ResolveLipSyncBaseExpressionKey(
                        facePatch.CurrentExpressionKey);
                    ShowExpressionModelPreview(_previewedCharacterRoot);
                    ShowGenerationSuccessPopup(RM_Loc.T("表情を再生成しました。"));
                }
                else
                {
                    ShowGenerationFailurePopup(
                        RM_Loc.T("表情再生成"),
                        BuildRetryFailureMessage(
                            RM_Loc.T("表情の再生成に失敗しました。少し時間を置いて、もう一度再生成してください。"),
                            ReadGenerationControllerStatus()));
                }
                RefreshExpressionListState();
                return regenerated;
            }
            finally
            {
                if (_setupJobOverlayKind == SetupJobOverlayKind.None)
                {
                    HideGenerationOverlay();
                }
            }
        }

        if (ShouldBlockExpressionGenerationWhileEditingPrompt())
        {
            SetInputState(RM_Loc.T("自由記述を編集中"));
            SetStatus(RM_Loc.T("自由記述の編集中です。表情生成ボタンを押すまで生成しません。"), RM_Loc.T("入力中"));
            return false;
        }

        // An empty prompt means "fill in missing mouth shapes": it uses the selected generated
        // expression, or else the current expression unless that is "neutral". With neither
        // available it falls through to the missing-input message.
        string prompt = expressionPromptInput != null ? expressionPromptInput.text?.Trim() : string.Empty;
        if (string.IsNullOrWhiteSpace(prompt))
        {
            string selectedOrCurrentExpressionKey = !string.IsNullOrWhiteSpace(_selectedGeneratedExpressionKey)
                ? _selectedGeneratedExpressionKey
                : !string.Equals(facePatch.CurrentExpressionKey, "neutral", StringComparison.OrdinalIgnoreCase)
                    ? facePatch.ResolveLipSyncBaseExpressionKey(facePatch.CurrentExpressionKey)
                    : string.Empty;
            if (!string.IsNullOrWhiteSpace(selectedOrCurrentExpressionKey))
            {
                await RefreshSetupJobsFromBackendAsync();
                return await TryGenerateSelectedExpressionMissingVariantsAsync(facePatch, selectedOrCurrentExpressionKey);
            }
        }
        if (string.IsNullOrWhiteSpace(prompt))
        {
            SetStatus(RM_Loc.T("表情生成にはテンプレート選択、または自由記述の入力が必要です。"), RM_Loc.T("入力不足"));
            return false;
        }

        bool selectedTemplatePrompt = IsCurrentPromptSelectedTemplate(prompt);
        // The selected template's label is used only when the prompt still matches that template.
        // An edited or free-form prompt gets a label built from its text and clears the template
        // selection.
        string preferredLabel = selectedTemplatePrompt && !string.IsNullOrWhiteSpace(_selectedExpressionTemplateLabel)
            ? _selectedExpressionTemplateLabel
            : BuildCustomExpressionLabel(prompt);
        if (!selectedTemplatePrompt)
        {
            ClearExpressionTemplateSelectionForCustomPrompt();
            SetInputState(RM_Loc.T("自由記述のカスタム表情を生成中"));
            Debug.Log($"[VTuberModelCreate] custom expression prompt={NormalizeExpressionPrompt(prompt)}");
        }

        SetStatus(RM_Loc.T("表情指定を画像編集用プロンプトへ調整しています。"), RM_Loc.T("プロンプト調整"));
        string requestPrompt = await BuildRefinedFaceExpressionEditPromptAsync(
            prompt,
            this.GetCancellationTokenOnDestroy());
        if (string.IsNullOrWhiteSpace(requestPrompt))
        {
            SetStatus(RM_Loc.T("表情生成用プロンプトを作成できませんでした。"), RM_Loc.T("プロンプト失敗"));
            return false;
        }

        // Cloud setup jobs are checked only after the prompt has been built, and expression
        // generation is refused when they are disabled.
        if (!useCloudSetupJobs)
        {
            SetStatus(RM_Loc.T("表情生成はサーバー管理です。Backend セットアップジョブを有効にしてください。"), RM_Loc.T("Backend未接続"));
            return false;
        }

        // Two duplicate guards apply. The refreshed backend job list catches a job already running
        // for the same request prompt, and the local key set catches a second click that arrives
        // while this prompt's enqueue is still in flight.
        await RefreshSetupJobsFromBackendAsync();
        if (HasActiveSetupExpressionJobForPrompt(requestPrompt))
        {
            ShowGenerationBusyPopup(
                RM_Loc.T("同じ表情の生成ジョブがすでに進行中です。完了後、生成済み表情一覧から対象を押して取り込んでください。"));
            RefreshExpressionListState();
            return false;
        }

        string generationKey = BuildExpressionGenerationLockKey("prompt", requestPrompt);
        if (!_activeExpressionGenerationKeys.Add(generationKey))
        {
            ShowGenerationBusyPopup(RM_Loc.T("同じ表情の生成準備中です。完了を待ってからもう一度押してください。"));
            return false;
        }

        try
        {
            bool enqueued = await TryEnqueueCloudExpressionJobAsync(facePatch, preferredLabel, prompt, requestPrompt);
            RefreshExpressionListState();
            return enqueued;
        }
        finally
        {
            _activeExpressionGenerationKeys.Remove(generationKey);
        }
    }

    /// <summary>
    /// Queues cloud jobs for the missing lip-sync mouth shapes of one base expression. It refreshes
    /// backend jobs and refuses if a job for that base is active, takes a "variants" lock key, and
    /// imports finished jobs before checking what is missing. It returns true only when jobs were
    /// enqueued.
    /// </summary>
    private async UniTask<bool> TryGenerateSelectedExpressionMissingVariantsAsync(
        RM_FacePatchController facePatch,
        string expressionKey)
    {
        if (facePatch == null || string.IsNullOrWhiteSpace(expressionKey))
        {
            SetStatus(RM_Loc.T("生成対象の表情が選択されていません。"), RM_Loc.T("表情未選択"));
            return false;
        }

        string baseExpressionKey = facePatch.ResolveLipSyncBaseExpressionKey(expressionKey);
        await RefreshSetupJobsFromBackendAsync();
        if (HasActiveSetupExpressionJobForBase(facePatch, baseExpressionKey))
        {
            ShowGenerationBusyPopup(
                RM_Loc.T("選択中の表情は現在、口形差分を生成中です。完了後、対象の表情または口形を押して取り込んでください。"));
            RefreshExpressionListState();
            return false;
        }

        string generationKey = BuildExpressionGenerationLockKey("variants", baseExpressionKey);
        if (!_activeExpressionGenerationKeys.Add(generationKey))
        {
            ShowGenerationBusyPopup(RM_Loc.T("選択中の表情は現在、口形差分生成の準備中です。完了を待ってください。"));
            return false;
        }

        try
        {
        // Importing first means variants that already finished on the backend count as present, so
        // they are not queued again.
        await TryImportSucceededExpressionJobsForBaseAsync(facePatch, baseExpressionKey);
        if (!facePatch.HasMissingLipSyncVariants(baseExpressionKey))
        {
            SetStatus(RM_Loc.T("選択中の表情には不足している口形差分がありません。"), RM_Loc.T("生成不要"));
            RefreshExpressionListState();
            return false;
        }

        if (!useCloudSetupJobs)
        {
            SetStatus(RM_Loc.T("口形差分はサーバー管理です。Backend セットアップジョブを有効にしてください。"), RM_Loc.T("Backend未接続"));
            return false;
        }

        TrackExpressionVariantChain(facePatch, baseExpressionKey, string.Empty);
        bool enqueued = await TryEnqueueMissingCloudLipSyncVariantJobsAsync(
            facePatch,
            baseExpressionKey,
            RM_Loc.T("選択中の表情で不足している閉じ/A/I/U/E/OをBackendキューへ連続追加します。"));
        RefreshExpressionListState();
        if (!enqueued)
        {
            SetStatus(RM_Loc.T("不足している口形差分をBackendキューに追加できませんでした。Backend状態を確認してください。"), RM_Loc.T("口形キュー失敗"));
        }
        else
        {
            RM_FaceExpressionEntry baseEntry = ResolveGeneratedExpressionEntry(facePatch, baseExpressionKey);
            // On success, the setup-job overlay shows the entry's label, or the raw key if no
            // entry is found.
            BeginSetupJobExpressionOverlay(baseExpressionKey, baseEntry != null ? baseEntry.label : baseExpressionKey);
        }
        return enqueued;
        }
        finally
        {
            _activeExpressionGenerationKeys.Remove(generationKey);
        }
    }

    /// <summary>
    /// Builds the face-edit prompt from the user instruction and appends quality guards. Both
    /// branches return this same prompt, and the LLM setting only decides whether the log line
    /// below is written.
    /// </summary>
    private async UniTask<string> BuildRefinedFaceExpressionEditPromptAsync(
        string userInstruction,
        CancellationToken ct)
    {
        string fallbackPrompt = AppendFaceExpressionQualityGuards(
            RM_FacePatchController.BuildFaceExpressionEditPrompt(userInstruction),
            userInstruction);
        RM_MeshySettings settings = generationController != null ? generationController.Settings : null;
        if (settings == null || !settings.refineFaceExpressionPromptWithLlm) return fallbackPrompt;

        Debug.Log("[VTuberModelCreate] LLM prompt refinement is disabled. Use fallback face expression prompt.");
        return fallbackPrompt;
    }

}
