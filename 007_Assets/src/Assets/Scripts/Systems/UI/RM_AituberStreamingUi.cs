/*
 * Plays generated videos over the streaming preview, either once or as a repeating loop, and keeps
 * a play, stop or stopping button label in step with that state. A loop runs on its own
 * cancellation source, which is stored in `_generatedVideoLoopCts`; the stop-after-current-loop
 * flag and the last measured prepare time are shared between the public entry points and the
 * background loop. The same partial class runs a confirm-then-delete flow for saved generated
 * videos, sizing its window to fit the message. It also orders and rebuilds the preview frame's
 * image layers from the current preset, binds scene preset buttons to presets by index, and finds
 * UI references by object name. Small helpers parse and format floats and create text and buttons
 * at runtime.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

public sealed partial class RM_AituberStreamingUi : MonoBehaviour
{
    /// <summary>
    /// Translates the label through RM_Loc.T and writes it into the button's first TMP_Text child;
    /// this lookup ignores inactive children, and a missing button or text leaves the label
    /// unchanged.
    /// </summary>
    private static void SetButtonLabel(Button button, string label)
    {
        if (button == null)
        {
            return;
        }

        var tmpText = button.GetComponentInChildren<TMP_Text>();
        if (tmpText != null)
        {
            tmpText.text = RM_Loc.T(label);
        }
    }

    /// <summary>
    /// Repeats playback until the token is cancelled, a stop-after-current-loop request is seen, or
    /// a restart fails; the first playback is started by the caller before this runs.
    /// </summary>
    private async UniTaskVoid RunGeneratedVideoLoopAsync(string videoPath, bool transparentBackground, RM_ChromaKeySettings.Values chromaValues, System.Threading.CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // 読み込み・fade in・再生終了まで待つ。
                await UniTask.WaitUntil(() => !_isVideoOverlayPlaying && !_isVideoOverlayPreparing && !_isVideoOverlayFadingOut, cancellationToken: ct);

                // 途中停止が要求されていた場合はここで終了する。
                if (_videoOverlayStopAfterCurrentLoop)
                {
                    SetSideStatus(string.Empty);
                    SetVideoGenerationStatus(RM_Loc.T("ループ再生を停止しました。"));
                    break;
                }

                // Pads the gap between plays to about one second, counting the previous prepare
                // time: a prepare that took 0.3 s leaves a 0.7 s wait, and one that took 1.4 s
                // leaves none. Realtime delay keeps the gap independent of Time.timeScale.
                var remainingWait = Mathf.Max(0f, 1f - _lastGeneratedVideoPrepareSeconds);
                if (remainingWait > 0f)
                {
                    await UniTask.Delay(TimeSpan.FromSeconds(remainingWait), DelayType.Realtime, cancellationToken: ct);
                }

                // A stop request can arrive during the delay, so the flag is read again; this exit
                // skips the status messages set on the earlier exit.
                if (_videoOverlayStopAfterCurrentLoop)
                {
                    break;
                }

                // The prepare time of this restart feeds the padding of the next iteration.
                var prepareStartedAt = Time.realtimeSinceStartup;
                var restarted = await PlayGeneratedVideoOverlayAsync(videoPath, true, transparentBackground, chromaValues);
                _lastGeneratedVideoPrepareSeconds = Time.realtimeSinceStartup - prepareStartedAt;
                if (!restarted)
                {
                    Debug.LogWarning("[AITuberStreaming] generated video loop stopped: restart failed. path=" + videoPath);
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
            // キャンセル時は正常終了として扱う。
        }
        catch (Exception exception)
        {
            // Any other exception is only logged and ends the loop; the finally block still runs.
            Debug.LogWarning("[AITuberStreaming] generated video loop failed: " + exception.Message);
        }
        finally
        {
            // Clears the shared loop state only if this loop still owns the current token source;
            // a newer loop replaces `_generatedVideoLoopCts`, and the old loop's cleanup must not
            // cancel it or wipe its location.
            if (_generatedVideoLoopCts != null && _generatedVideoLoopCts.Token == ct)
            {
                CancelGeneratedVideoLoop();
                _loopingGeneratedVideoLocation = string.Empty;
                _videoOverlayStopAfterCurrentLoop = false;
            }
        }
    }

    /// <summary>
    /// 生成済み動画を1回再生するための公開入口。
    /// </summary>
    public void PlayGeneratedVideoForExternal(string videoPath, bool transparentBackground = false, RM_ChromaKeySettings.Values chromaValues = null)
    {
        // Fire-and-forget wrapper; the success result is discarded.
        PlayGeneratedVideoForExternalVoidAsync(videoPath, transparentBackground, chromaValues).Forget();
    }

    private async UniTaskVoid PlayGeneratedVideoForExternalVoidAsync(string videoPath, bool transparentBackground, RM_ChromaKeySettings.Values chromaValues)
    {
        await PlayGeneratedVideoForExternalAsync(videoPath, transparentBackground, chromaValues);
    }

    public UniTask<bool> PlayGeneratedVideoForExternalAsync(string videoPath, bool transparentBackground = false, RM_ChromaKeySettings.Values chromaValues = null)
    {
        // Stops any running loop before playing once, passing false where the loop paths pass
        // true.
        CancelGeneratedVideoLoop();
        return PlayGeneratedVideoOverlayAsync(videoPath, false, transparentBackground, chromaValues);
    }

    public void PlayGeneratedVideoLoopForExternal(string videoPath, bool transparentBackground = false, RM_ChromaKeySettings.Values chromaValues = null)
    {
        PlayGeneratedVideoLoopForExternalVoidAsync(videoPath, transparentBackground, chromaValues).Forget();
    }

    private async UniTaskVoid PlayGeneratedVideoLoopForExternalVoidAsync(string videoPath, bool transparentBackground, RM_ChromaKeySettings.Values chromaValues)
    {
        await PlayGeneratedVideoLoopForExternalAsync(videoPath, transparentBackground, chromaValues);
    }

    /// <summary>
    /// Returns true when the first playback started, even if a stop during that playback means the
    /// loop never begins.
    /// </summary>
    public async UniTask<bool> PlayGeneratedVideoLoopForExternalAsync(string videoPath, bool transparentBackground = false, RM_ChromaKeySettings.Values chromaValues = null)
    {
        CancelGeneratedVideoLoop();
        // Resets state left over from an earlier loop so that a stale stop request or prepare time
        // does not affect this one.
        _videoOverlayStopAfterCurrentLoop = false;
        _lastGeneratedVideoPrepareSeconds = 0f;

        // Linked to the destroy token, so destroying the component also cancels the loop.
        var cts = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(this.GetCancellationTokenOnDestroy());
        _generatedVideoLoopCts = cts;

        var firstPrepareStartedAt = Time.realtimeSinceStartup;
        var startedSuccessfully = await PlayGeneratedVideoOverlayAsync(videoPath, true, transparentBackground, chromaValues);
        _lastGeneratedVideoPrepareSeconds = Time.realtimeSinceStartup - firstPrepareStartedAt;
        if (!startedSuccessfully)
        {
            // A failed first playback cancels the new source, so nothing is left marked as
            // looping.
            CancelGeneratedVideoLoop();
            return false;
        }

        // 1回目の再生中にユーザー操作で停止した場合は、ループ処理を起動しない。
        if (_generatedVideoLoopCts != cts)
        {
            return true;
        }

        // The loop receives this source's token, which its finally block compares to the field to
        // confirm ownership.
        RunGeneratedVideoLoopAsync(videoPath, transparentBackground, chromaValues, cts.Token).Forget();
        return true;
    }


    /// <summary>
    /// Returns the raw label for the button after the click: the stopping label while a stop is
    /// pending, the stop label once a loop is running, or the play label.
    /// </summary>
    public async UniTask<string> ToggleGeneratedVideoLoopForExternalAsync(string videoPath, bool transparentBackground = false, RM_ChromaKeySettings.Values chromaValues = null)
    {
        if (IsGeneratedVideoLooping(videoPath))
        {
            // When the stop request fails, the play label is returned.
            return RequestStopGeneratedVideoLoop() ? "停止中" : "再生";
        }

        // A second click while a stop is already pending only repeats the notice; a new loop is
        // not started.
        if (IsCurrentLoopVideoLocation(videoPath) && _videoOverlayStopAfterCurrentLoop)
        {
            SetVideoGenerationStatus(RM_Loc.T("現在のループ再生が最後まで到達したら停止します。"));
            return "停止中";
        }

        var started = await PlayGeneratedVideoLoopForExternalAsync(videoPath, transparentBackground, chromaValues);
        return started ? "停止" : "再生";
    }

    /// <summary>
    /// Returns the same raw labels as the toggle. Stop or stopping is returned only for the video
    /// whose location matches the current loop, and play is returned for every other path.
    /// </summary>
    public string ResolveGeneratedVideoPlayButtonLabelForExternal(string videoPath)
    {
        if (IsCurrentLoopVideoLocation(videoPath))
        {
            return _videoOverlayStopAfterCurrentLoop ? "停止中" : "停止";
        }

        return "再生";
    }

    /// <summary>
    /// Stores the id until the user confirms. When no confirm window is assigned, the deletion runs
    /// at once with no prompt.
    /// </summary>
    private void ShowGeneratedVideoDeleteConfirmWindow(RM_MeshySave.StreamingGeneratedVideo video)
    {
        if (video == null)
        {
            return;
        }

        _pendingDeleteGeneratedVideoId = video.id;
        SetGeneratedVideoDeleteConfirmMessage(RM_Loc.T("この生成動画を一覧から削除しますか？"));

        if (generatedVideoDeleteConfirmWindowRoot != null)
        {
            generatedVideoDeleteConfirmWindowRoot.SetActive(true);
        }
        else
        {
            ConfirmDeleteGeneratedVideo();
        }
    }

    private void HideGeneratedVideoDeleteConfirmWindow()
    {
        // The pending id is cleared, so a later confirmation call without a new request has
        // nothing to delete.
        _pendingDeleteGeneratedVideoId = string.Empty;
        if (generatedVideoDeleteConfirmWindowRoot != null)
        {
            generatedVideoDeleteConfirmWindowRoot.SetActive(false);
        }
    }

    /// <summary>
    /// The window is hidden in every case, whether or not a deletion follows.
    /// </summary>
    private void ConfirmDeleteGeneratedVideo()
    {
        if (generatedVideoDeleteConfirmWindowRoot != null)
        {
            generatedVideoDeleteConfirmWindowRoot.SetActive(false);
        }

        // Without a preset, a character key or a pending id there is nothing to delete; the id is
        // still cleared.
        if (_currentPreset == null || string.IsNullOrWhiteSpace(_currentCharacterKey) || string.IsNullOrWhiteSpace(_pendingDeleteGeneratedVideoId))
        {
            _pendingDeleteGeneratedVideoId = string.Empty;
            return;
        }

        var deleted = RM_MeshySave.DeleteStreamingGeneratedVideo(_currentCharacterKey, _currentPreset.Id, _pendingDeleteGeneratedVideoId);
        // The id is cleared before the refresh calls, so they never see a stale pending deletion.
        _pendingDeleteGeneratedVideoId = string.Empty;

        // The preset state, save status and list rows are refreshed even when the deletion fails,
        // so the UI matches what was saved.
        RefreshCurrentPresetState(true);
        RefreshPresetSaveStatus();
        RebuildGeneratedVideoRows();
        SetVideoGenerationStatus(deleted ? RM_Loc.T("生成動画を削除しました。") : RM_Loc.T("生成動画の削除に失敗しました。"));
    }

    private void SetGeneratedVideoDeleteConfirmMessage(string message)
    {
        if (generatedVideoDeleteConfirmMessageText == null)
        {
            return;
        }

        // A blank message falls back to the default question; any other message is trimmed before
        // being shown and measured.
        var resolved = string.IsNullOrWhiteSpace(message) ? RM_Loc.T("この生成動画を一覧から削除しますか？") : message.Trim();
        generatedVideoDeleteConfirmMessageText.text = resolved;
        AdjustGeneratedVideoDeleteConfirmWindowSize(resolved);
    }

    /// <summary>
    /// Sizes the confirm window to its message. The text's parent is treated as the window rect,
    /// and the canvas width caps the window.
    /// </summary>
    private void AdjustGeneratedVideoDeleteConfirmWindowSize(string message)
    {
        if (generatedVideoDeleteConfirmMessageText == null)
        {
            return;
        }

        var windowRect = generatedVideoDeleteConfirmMessageText.transform.parent as RectTransform;
        if (windowRect == null)
        {
            return;
        }

        var canvasRect = generatedVideoDeleteConfirmWindowRoot != null
            ? generatedVideoDeleteConfirmWindowRoot.GetComponentInParent<Canvas>()?.transform as RectTransform
            : transform.root as RectTransform;

        // Falls back to 760 when no canvas is found or its width is not yet laid out.
        var availableWidth = canvasRect != null && canvasRect.rect.width > 0f
            ? canvasRect.rect.width
            : 760f;

        const float outerHorizontalMargin = 48f;
        const float windowMinWidth = 360f;
        const float windowMaxWidth = 680f;
        const float titleWidth = 44f;

        // With a 1920-wide canvas, 1920 − 48 is clamped to 680, and the text may then be up to 680
        // − 44 = 636 wide.
        var maxWindowWidth = Mathf.Clamp(availableWidth - outerHorizontalMargin, windowMinWidth, windowMaxWidth);
        var minWindowWidth = Mathf.Min(360f, maxWindowWidth);
        var horizontalPadding = titleWidth;
        var maxTextWidth = Mathf.Max(220f, maxWindowWidth - horizontalPadding);

        // First measurement, at the widest allowed text, finds the message's natural width.
        var preferred = generatedVideoDeleteConfirmMessageText.GetPreferredValues(message, maxTextWidth, 500f);
        // A natural width of 300 gives 300 + 44 + 12 = 356, which is clamped up to 360.
        var windowWidth = Mathf.Clamp(preferred.x + horizontalPadding + 12f, minWindowWidth, maxWindowWidth);
        var textWidth = Mathf.Max(220f, windowWidth - horizontalPadding);
        // Second measurement, at the chosen width, gives the wrapped height.
        var messagePreferred = generatedVideoDeleteConfirmMessageText.GetPreferredValues(message, textWidth, 500f);
        const float titleAreaHeight = 47f;
        const float buttonAreaHeight = 53f;
        const float messageSafetyPadding = 8f;

        // A 30-high message gives 38, raised to 40. The window is then 47 + 53 + 40 = 140, which
        // the clamp raises to 150.
        var messageHeight = Mathf.Clamp(messagePreferred.y + messageSafetyPadding, 40f, 120f);
        var windowHeight = Mathf.Clamp(titleAreaHeight + buttonAreaHeight + messageHeight, 150f, 240f);

        var messageLayout = generatedVideoDeleteConfirmMessageText.GetComponent<LayoutElement>();
        if (messageLayout != null)
        {
            messageLayout.preferredHeight = messageHeight;
        }

        windowRect.sizeDelta = new Vector2(windowWidth, windowHeight);
        // Forces the layout to rebuild now, so the new size applies in this frame rather than
        // after the next layout pass.
        LayoutRebuilder.ForceRebuildLayoutImmediate(windowRect);
    }

    /// <summary>
    /// Writes the message unchanged; callers translate it first.
    /// </summary>
    private void SetVideoGenerationStatus(string message)
    {
        if (videoGenerationStatusText != null)
        {
            videoGenerationStatusText.text = message;
        }
    }

    /// <summary>
    /// Sets draw order by sibling index, where later siblings render on top. Visible layers take
    /// indices 0, 1, 2 and so on in list order. For example, a list of background, live preview and
    /// video overlay gives 0, 1 and 2, which leaves the overlay on top.
    /// </summary>
    private void ApplyPreviewLayerOrder()
    {
        var previewFrame = GetPreviewFrameRectTransform();
        if (previewFrame == null)
        {
            return;
        }

        var layers = ResolvePreviewFrameLayers();
        var orderIndex = 0;
        var hasLivePreviewLayer = false;
        var hasVideoOverlayLayer = false;

        foreach (var layer in layers)
        {
            // Hidden or null layers get no index; their objects keep whatever position they had.
            if (layer == null || !layer.Visible)
            {
                continue;
            }

            switch (layer.Kind)
            {
                case RM_AituberStreamingPresetCatalog.PreviewLayerKind.Background:
                case RM_AituberStreamingPresetCatalog.PreviewLayerKind.Accessory:
                    var presetImage = EnsurePresetImageLayer(previewFrame, layer);
                    if (presetImage != null)
                    {
                        presetImage.SetSiblingIndex(orderIndex++);
                    }
                    break;

                case RM_AituberStreamingPresetCatalog.PreviewLayerKind.LivePreview:
                    if (livePreviewImage != null)
                    {
                        livePreviewImage.transform.SetSiblingIndex(orderIndex++);
                        hasLivePreviewLayer = true;
                    }
                    break;

                case RM_AituberStreamingPresetCatalog.PreviewLayerKind.VideoOverlay:
                    if (_videoOverlayImage != null)
                    {
                        _videoOverlayImage.transform.SetSiblingIndex(orderIndex++);
                        hasVideoOverlayLayer = true;
                    }
                    break;
            }
        }

        // If the preset does not list the live preview, it is placed after all listed layers, and
        // the video overlay is placed after that, so the overlay stays above the live preview.
        if (!hasLivePreviewLayer && livePreviewImage != null)
        {
            livePreviewImage.transform.SetSiblingIndex(orderIndex++);
        }

        if (!hasVideoOverlayLayer && _videoOverlayImage != null)
        {
            _videoOverlayImage.transform.SetSiblingIndex(orderIndex);
        }
    }

    /// <summary>
    /// Falls back to a live preview plus a video overlay when the preset defines no layers. A new
    /// array is built on each call.
    /// </summary>
    private IReadOnlyList<RM_AituberStreamingPresetCatalog.PreviewFrameLayer> ResolvePreviewFrameLayers()
    {
        if (_currentPreset != null && _currentPreset.PreviewFrameLayers != null && _currentPreset.PreviewFrameLayers.Count > 0)
        {
            return _currentPreset.PreviewFrameLayers;
        }

        return new[]
        {
            RM_AituberStreamingPresetCatalog.PreviewFrameLayer.CreateLivePreview(),
            RM_AituberStreamingPresetCatalog.PreviewFrameLayer.CreateVideoOverlay()
        };
    }

    /// <summary>
    /// Reuses an active child with the exact layer name, or creates one, then applies the layer's
    /// anchors, offsets, sprite and colour on every call.
    /// </summary>
    private RectTransform EnsurePresetImageLayer(RectTransform previewFrame, RM_AituberStreamingPresetCatalog.PreviewFrameLayer layer)
    {
        if (previewFrame == null || layer == null)
        {
            return null;
        }

        var objectName = BuildPresetLayerObjectName(layer);
        RectTransform layerRect = null;

        for (var i = 0; i < previewFrame.childCount; i++)
        {
            var child = previewFrame.GetChild(i);
            // Inactive children are skipped because ClearUnusedPresetImageLayers deactivates
            // layers before its deferred Destroy; without this check, a layer still waiting to be
            // destroyed could be reused.
            if (!child.gameObject.activeSelf)
            {
                continue;
            }

            if (string.Equals(child.name, objectName, StringComparison.Ordinal))
            {
                layerRect = child as RectTransform;
                break;
            }
        }

        if (layerRect == null)
        {
            var layerObject = new GameObject(objectName, typeof(RectTransform), typeof(Image));
            layerObject.transform.SetParent(previewFrame, false);
            layerRect = layerObject.GetComponent<RectTransform>();
        }

        layerRect.anchorMin = layer.AnchorMin;
        layerRect.anchorMax = layer.AnchorMax;
        layerRect.offsetMin = layer.OffsetMin;
        layerRect.offsetMax = layer.OffsetMax;
        // A centred pivot keeps the anchor and offset values independent of any pivot left from
        // earlier use.
        layerRect.pivot = new Vector2(0.5f, 0.5f);

        var image = layerRect.GetComponent<Image>();
        image.sprite = layer.Sprite;
        image.color = layer.Color;
        image.preserveAspect = layer.PreserveAspect;
        // Raycasts are off, so decorative layers do not block clicks on the preview.
        image.raycastTarget = false;
        return layerRect;
    }

    /// <summary>
    /// Destroys layer objects that the current preset does not use. Names include the preset id, so
    /// switching presets removes the previous preset's layers.
    /// </summary>
    private void ClearUnusedPresetImageLayers()
    {
        var previewFrame = GetPreviewFrameRectTransform();
        if (previewFrame == null)
        {
            return;
        }

        var activeLayerNames = new HashSet<string>(StringComparer.Ordinal);
        var activeLayers = ResolvePreviewFrameLayers();
        foreach (var layer in activeLayers)
        {
            if (layer == null)
            {
                continue;
            }

            // The live preview and the overlay are existing objects, not generated layers, so they
            // are never added to the kept set.
            if (layer.Kind == RM_AituberStreamingPresetCatalog.PreviewLayerKind.LivePreview ||
                layer.Kind == RM_AituberStreamingPresetCatalog.PreviewLayerKind.VideoOverlay)
            {
                continue;
            }

            // Hidden layers are still added to the kept set, so their objects survive while the
            // preset stays selected.
            activeLayerNames.Add(BuildPresetLayerObjectName(layer));
        }

        // Iterates backwards while destroying children.
        for (var i = previewFrame.childCount - 1; i >= 0; i--)
        {
            var child = previewFrame.GetChild(i);
            // Only objects carrying the generated prefix are touched; other children of the frame
            // are left alone.
            if (!child.name.StartsWith("PresetLayer_", StringComparison.Ordinal))
            {
                continue;
            }

            if (activeLayerNames.Contains(child.name))
            {
                continue;
            }

            // Deactivating first hides the object at once and makes the lookup in
            // EnsurePresetImageLayer skip it, because Destroy only takes effect at the end of the
            // frame.
            child.gameObject.SetActive(false);
            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Builds "PresetLayer_" followed by the sanitized preset id (or "preset" when none is
    /// selected), "_" and the sanitized layer id; the prefix must match the one
    /// ClearUnusedPresetImageLayers checks.
    /// </summary>
    private string BuildPresetLayerObjectName(RM_AituberStreamingPresetCatalog.PreviewFrameLayer layer)
    {
        var presetId = _currentPreset != null ? _currentPreset.Id : "preset";
        var safePresetId = SanitizeObjectName(presetId);
        var safeLayerId = SanitizeObjectName(layer.Id);
        return "PresetLayer_" + safePresetId + "_" + safeLayerId;
    }

    /// <summary>
    /// A blank value becomes "layer". Otherwise the trimmed value is mapped character by character
    /// through CharAsObjectName.
    /// </summary>
    private static string SanitizeObjectName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "layer";
        }

        var trimmed = value.Trim();
        return new string(trimmed.Select(CharAsObjectName).ToArray());
    }

    /// <summary>
    /// An empty or missing field counts as success and yields the fallback. Parsing tries the
    /// invariant culture first: "1.5" parses everywhere, while "1,5" fails there because
    /// NumberStyles.Float does not allow thousands separators, and then succeeds under a
    /// comma-decimal current culture. If both attempts fail, the result is false.
    /// </summary>
    private static bool TryParseInputFloat(TMP_InputField input, float fallback, out float value)
    {
        var raw = input != null ? input.text : string.Empty;
        if (string.IsNullOrWhiteSpace(raw))
        {
            value = fallback;
            return true;
        }

        if (float.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
        {
            return true;
        }

        return float.TryParse(raw.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Writes at most three decimals with no trailing zeros in the invariant culture: 2.0 gives "2"
    /// and 0.12345 gives "0.123". The output is read back by the invariant pass of
    /// TryParseInputFloat.
    /// </summary>
    private static string FormatFloat(float value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Layer order puts the solid background at the bottom, the live preview above it and the video
    /// overlay on top. The id "green_screen" is also the preset's layer-name prefix part.
    /// </summary>
    public static RM_AituberStreamingPresetCatalog.StreamingPreset CreateGreenScreenPreset()
    {
        var preset = new RM_AituberStreamingPresetCatalog.StreamingPreset();
        preset.Configure(
            "green_screen",
            RM_Loc.T("グリーンバック"),
            0f,
            0f,
            new[]
            {
                RM_AituberStreamingPresetCatalog.PreviewFrameLayer.CreateBackground("background", RM_Loc.T("背景"), null, GreenScreenBackgroundColor),
                RM_AituberStreamingPresetCatalog.PreviewFrameLayer.CreateLivePreview(),
                RM_AituberStreamingPresetCatalog.PreviewFrameLayer.CreateVideoOverlay()
            },
            1f);
        return preset;
    }

    /// <summary>
    /// Holds a single built-in preset.
    /// </summary>
    private static List<RM_AituberStreamingPresetCatalog.StreamingPreset> CreateBuiltInStreamingPresets()
    {
        var presets = new List<RM_AituberStreamingPresetCatalog.StreamingPreset>();
        presets.Add(CreateGreenScreenPreset());
        return presets;
    }

    /// <summary>
    /// Binds pre-placed scene buttons, including inactive ones, to presets by index; no buttons are
    /// created. Buttons beyond the preset count are hidden.
    /// </summary>
    private void RebuildPresetButtons()
    {
        foreach (var button in _presetButtons)
        {
            if (button != null)
            {
                // Clears the runtime listeners from the previous build, so repeated rebuilds do
                // not stack click handlers.
                button.onClick.RemoveAllListeners();
            }
        }

        _presetButtons.Clear();
        if (presetButtonRoot == null)
        {
            return;
        }

        var buttons = presetButtonRoot.GetComponentsInChildren<Button>(true);
        var count = Mathf.Min(buttons.Length, _resolvedPresets.Count);
        for (var i = 0; i < buttons.Length; i++)
        {
            var button = buttons[i];
            if (button == null)
            {
                continue;
            }

            var shouldShow = i < count;
            button.gameObject.SetActive(shouldShow);
            if (!shouldShow)
            {
                continue;
            }

            var preset = _resolvedPresets[i];
            var tmpText = button.GetComponentInChildren<TMP_Text>(true);
            if (tmpText != null)
            {
                tmpText.text = RM_Loc.T(preset.Label);
            }

            // The id is copied into a local variable so that each closure keeps its own preset's
            // id.
            var capturedId = preset.Id;
            button.onClick.AddListener(() => SelectStreamingPreset(capturedId, true));
            _presetButtons.Add(button);
        }

        // Presets without a matching button get no button; only this warning reports it.
        if (buttons.Length < _resolvedPresets.Count)
        {
            Debug.LogWarning($"[AITuberStreaming] 背景プリセットボタンが不足しています。シーン内ボタン={buttons.Length}, プリセット={_resolvedPresets.Count}");
        }
    }

    /// <summary>
    /// Fills only the references still unassigned, so references set in the Inspector take
    /// precedence over name lookups.
    /// </summary>
    private void ResolvePositionChangeConfirmWindowReferences(Transform searchRoot)
    {
        if (positionChangeConfirmWindowRoot == null)
        {
            var existingWindow = FindDescendantByName<RectTransform>(searchRoot, "PositionChangeConfirmWindow");
            if (existingWindow != null)
            {
                positionChangeConfirmWindowRoot = existingWindow.gameObject;
            }
        }

        if (positionChangeConfirmButton == null)
        {
            positionChangeConfirmButton = FindDescendantByName<Button>(searchRoot, "PositionChangeConfirmButton");
        }

        if (positionChangeCancelButton == null)
        {
            positionChangeCancelButton = FindDescendantByName<Button>(searchRoot, "PositionChangeCancelButton");
        }

        if (positionChangeConfirmMessageText == null)
        {
            positionChangeConfirmMessageText = FindDescendantByName<TMP_Text>(searchRoot, "PositionChangeConfirmMessage");
        }
    }

    private void ResolveVideoGenerationWindowReferences(Transform searchRoot)
    {
        if (videoMotionPromptInput == null)
        {
            videoMotionPromptInput = FindDescendantByName<TMP_InputField>(searchRoot, "VideoMotionPromptInput");
        }

        if (searchRoot != null)
        {
            // Unlike the lookups, this runs on every call, over the whole search root.
            RM_TmpInputPasteHelper.AttachToAllInHierarchy(searchRoot.gameObject, null);
        }

        if (videoGenerationStatusText == null)
        {
            videoGenerationStatusText = FindDescendantByName<TMP_Text>(searchRoot, "VideoGenerationStatusText");
        }

        if (generatedVideoListRoot == null)
        {
            var listRoot = FindDescendantByName<RectTransform>(searchRoot, "GeneratedVideoListRoot");
            if (listRoot != null)
            {
                generatedVideoListRoot = listRoot;
            }
        }
    }

    private void ResolveGeneratedVideoDeleteConfirmWindowReferences(Transform searchRoot)
    {
        if (generatedVideoDeleteConfirmWindowRoot == null)
        {
            var existingWindow = FindDescendantByName<RectTransform>(searchRoot, "GeneratedVideoDeleteConfirmWindow");
            if (existingWindow != null)
            {
                generatedVideoDeleteConfirmWindowRoot = existingWindow.gameObject;
            }
        }

        if (generatedVideoDeleteConfirmButton == null)
        {
            generatedVideoDeleteConfirmButton = FindDescendantByName<Button>(searchRoot, "GeneratedVideoDeleteConfirmButton");
        }

        if (generatedVideoDeleteCancelButton == null)
        {
            generatedVideoDeleteCancelButton = FindDescendantByName<Button>(searchRoot, "GeneratedVideoDeleteCancelButton");
        }

        if (generatedVideoDeleteConfirmMessageText == null)
        {
            generatedVideoDeleteConfirmMessageText = FindDescendantByName<TMP_Text>(searchRoot, "GeneratedVideoDeleteConfirmMessage");
        }
    }

    /// <summary>
    /// Searches the root and all descendants, including inactive ones, and returns the first
    /// case-sensitive exact name match in hierarchy order. A missing root, a blank name or no match
    /// returns null.
    /// </summary>
    private static T FindDescendantByName<T>(Transform root, string objectName) where T : Component
    {
        if (root == null || string.IsNullOrWhiteSpace(objectName))
        {
            return null;
        }

        var components = root.GetComponentsInChildren<T>(true);
        for (var i = 0; i < components.Length; i++)
        {
            var component = components[i];
            if (component != null && string.Equals(component.name, objectName, StringComparison.Ordinal))
            {
                return component;
            }
        }

        return null;
    }

    /// <summary>
    /// Takes the font from the first existing status or name text, so runtime UI matches the scene;
    /// the TMP default font is the last fallback.
    /// </summary>
    private TMP_FontAsset ResolveRuntimeUiFont()
    {
        if (sideStatusText != null && sideStatusText.font != null)
        {
            return sideStatusText.font;
        }

        if (statusText != null && statusText.font != null)
        {
            return statusText.font;
        }

        if (characterNameText != null && characterNameText.font != null)
        {
            return characterNameText.font;
        }

        return TMP_Settings.defaultFontAsset;
    }

    private static TMP_Text CreateRuntimeText(string name, Transform parent, string textValue, float fontSize, Color color, FontStyles style, TMP_FontAsset font)
    {
        // The LayoutElement lets parent layout groups size the text.
        var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        go.transform.SetParent(parent, false);

        var text = go.GetComponent<TMP_Text>();
        text.text = textValue;
        text.font = font != null ? font : TMP_Settings.defaultFontAsset;
        text.fontSize = fontSize;
        text.color = color;
        text.fontStyle = style;
        text.alignment = TextAlignmentOptions.Left;
        text.textWrappingMode = TextWrappingModes.Normal;
        return text;
    }

    /// <summary>
    /// Sets min and preferred width to the same value with zero flexible width, so layout groups
    /// keep the button at a fixed width.
    /// </summary>
    private static Button CreateRuntimeButton(string name, Transform parent, string labelText, TMP_FontAsset font, Color backgroundColor, Color textColor, float width, float height)
    {
        var buttonObject = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        buttonObject.transform.SetParent(parent, false);

        var image = buttonObject.GetComponent<Image>();
        image.color = backgroundColor;

        var layout = buttonObject.GetComponent<LayoutElement>();
        layout.minWidth = width;
        layout.preferredWidth = width;
        layout.preferredHeight = height;
        layout.flexibleWidth = 0f;

        // The label stretches over the whole button and shows an ellipsis instead of wrapping when
        // the text is too long.
        var label = CreateRuntimeText("Label", buttonObject.transform, labelText, 12f, textColor, FontStyles.Bold, font);
        var labelRect = label.rectTransform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = Vector2.zero;
        labelRect.offsetMax = Vector2.zero;
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.overflowMode = TextOverflowModes.Ellipsis;

        var button = buttonObject.GetComponent<Button>();
        // Setting the image as the target graphic gives the button its colour transitions.
        button.targetGraphic = image;
        return button;
    }

    /// <summary>
    /// Adds a LayoutElement if the object has none, then sets its preferred height.
    /// </summary>
    private static void SetRuntimePreferredHeight(GameObject go, float preferredHeight)
    {
        var layout = go.GetComponent<LayoutElement>();
        if (layout == null)
        {
            layout = go.AddComponent<LayoutElement>();
        }

        layout.preferredHeight = preferredHeight;
    }

    /// <summary>
    /// Removes children from last to first. Play mode uses the deferred Destroy; edit mode needs
    /// DestroyImmediate, because Destroy is not allowed outside play mode.
    /// </summary>
    private static void ClearChildren(Transform parent)
    {
        if (parent == null)
        {
            return;
        }

        for (var i = parent.childCount - 1; i >= 0; i--)
        {
            var child = parent.GetChild(i).gameObject;
            if (Application.isPlaying)
            {
                Destroy(child);
            }
            else
            {
                DestroyImmediate(child);
            }
        }
    }

    /// <summary>
    /// Fire-and-forget wrapper that passes the `clearPendingCharacterAfterLoad` field to the core
    /// load.
    /// </summary>
    private async UniTaskVoid LoadPendingCharacterAsync()
    {
        await LoadPendingCharacterCoreAsync(clearPendingCharacterAfterLoad);
    }
}
