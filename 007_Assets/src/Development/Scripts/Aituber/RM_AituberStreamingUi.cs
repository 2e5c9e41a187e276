/*
 * Builds and runs a chroma-keyed video overlay that is laid over the live model preview, and holds
 * the small UI, path and character-file helpers around it. EnsureVideoOverlayObjects creates the
 * overlay RawImage, VideoPlayer, RenderTexture and material. PrepareVideoOverlayFirstFrameAsync
 * then prepares the clip while muted and decodes a first frame, and
 * ApplyVideoOverlayVisibilityResult swaps the overlay and the preview. Near or at the clip end,
 * playback goes through StopChromaVideoOverlay. FadeOutVideoOverlayAsync fades the overlay out and
 * StopChromaVideoOverlayImmediate resets it. Every async step checks _videoOverlayPlaybackVersion,
 * and each immediate stop increments it, so stale prepares, fades and visibility results give up
 * instead of touching newer playback.
 */
using System;
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

public sealed partial class RM_AituberStreamingUi : MonoBehaviour
{
    /// <summary>
    /// Safe to call repeatedly: the overlay object is created once, the RenderTexture only when its
    /// size changes, and the material only while it is null, but the player is reconfigured on
    /// every call that gets past the shader check.
    /// </summary>
    private void EnsureVideoOverlayObjects()
    {
        if (livePreviewImage == null) return;

        // Uses the preview's parent so the overlay becomes a sibling covering the same area; with
        // no parent nothing is built.
        var parent = livePreviewImage.rectTransform.parent != null ? livePreviewImage.rectTransform.parent : livePreviewImage.transform.parent;
        if (parent == null) return;

        if (_videoOverlayImage == null)
        {
            // The VideoPlayer sits on the same GameObject as the RawImage so it can later be
            // fetched from _videoOverlayImage.
            var go = new GameObject("ChromaVideoOverlayImage", typeof(RectTransform), typeof(RawImage), typeof(AspectRatioFitter), typeof(VideoPlayer));
            go.transform.SetParent(parent, false);

            var rect = go.GetComponent<RectTransform>();
            // Stretches the rect over the whole parent; the AspectRatioFitter below then shrinks
            // it to the preview ratio.
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.pivot = new Vector2(0.5f, 0.5f);

            var fitter = go.GetComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // Example: a 1920x1080 preview gives 1.777…; a height of zero or less falls back to
            // 16:9.
            fitter.aspectRatio = previewTextureHeight > 0 ? (float)previewTextureWidth / previewTextureHeight : 16f / 9f;

            _videoOverlayImage = go.GetComponent<RawImage>();
            _videoOverlayImage.color = Color.white;
            // Starts inactive so nothing is visible until playback is ready.
            go.SetActive(false);
        }

        // Clamps to at least 16x9, so a zero-sized preview setting still yields a valid texture.
        int width = Mathf.Max(16, previewTextureWidth);
        int height = Mathf.Max(9, previewTextureHeight);
        if (_videoOverlayTexture == null || _videoOverlayTexture.width != width || _videoOverlayTexture.height != height)
        {
            // Releasing first detaches the old texture from the player and image before it is
            // destroyed.
            ReleaseVideoOverlayTextureOnly();
            _videoOverlayTexture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            _videoOverlayTexture.name = "AITuberStreamingChromaVideoRT";
            _videoOverlayTexture.antiAliasing = 1;
            _videoOverlayTexture.Create();
        }

        if (_videoOverlayMaterial == null)
        {
            // The assigned shader wins; Shader.Find is only the fallback and finds only shaders
            // included in the build.
            var shader = overlayChromaKeyShader != null ? overlayChromaKeyShader : Shader.Find("Hidden/AITuber/ChromaKeyFromCorner");
            if (shader == null)
            {
                Debug.LogWarning("[AITuberStreaming] Chroma key shader was not found: Hidden/AITuber/ChromaKeyFromCorner");
                // Returning here leaves the player and image unconfigured for this call; since the
                // material stays null, the next call tries again.
                return;
            }

            _videoOverlayMaterial = new Material(shader);
            _videoOverlayMaterial.name = "AITuberStreamingChromaVideoMaterial";
        }

        _videoOverlayPlayer = _videoOverlayImage.GetComponent<VideoPlayer>();
        _videoOverlayPlayer.playOnAwake = false;
        _videoOverlayPlayer.renderMode = VideoRenderMode.RenderTexture;
        _videoOverlayPlayer.targetTexture = _videoOverlayTexture;
        _videoOverlayPlayer.source = VideoSource.VideoClip;
        _videoOverlayPlayer.audioOutputMode = VideoAudioOutputMode.Direct;
        _videoOverlayPlayer.waitForFirstFrame = true;
        _videoOverlayPlayer.controlledAudioTrackCount = 1;
        _videoOverlayPlayer.EnableAudioTrack(0, true);
        _videoOverlayPlayer.SetDirectAudioMute(0, false);
        _videoOverlayPlayer.SetDirectAudioVolume(0, overlayAudioVolume);
        // Removing before adding keeps a single handler even though this method runs many times.
        _videoOverlayPlayer.loopPointReached -= HandleVideoOverlayFinished;
        _videoOverlayPlayer.loopPointReached += HandleVideoOverlayFinished;

        _videoOverlayImage.texture = _videoOverlayTexture;
        _videoOverlayImage.material = _videoOverlayMaterial;
        // Applies the current clip's chroma settings and audio volume to the new material, then
        // restores layer order.
        UpdateVideoOverlayMaterial();
        ApplyPreviewLayerOrder();
    }

    /// <summary>
    /// Returns true only when preparation succeeded, the first frame was decoded (or 0.75 s
    /// elapsed), and the playback version is unchanged and the object is not destroyed; on success
    /// the player is left paused on its first frame with audio unmuted.
    /// </summary>
    private async UniTask<bool> PrepareVideoOverlayFirstFrameAsync(int version)
    {
        if (_videoOverlayPlayer == null || _videoOverlayTexture == null) return false;

        // Cancelling this token makes UniTask.Yield throw; the finally blocks below still remove
        // the event handlers.
        var ct = this.GetCancellationTokenOnDestroy();
        // Clear old frames first so the image does not briefly show the previous
        // video while the new clip is still performing its first decode.
        ClearVideoOverlayTexture();

        bool prepared = false;
        bool failed = false;
        // These local handlers only flip captured flags, which the wait loops below poll once per
        // Update.
        void HandlePrepared(VideoPlayer _) => prepared = true;
        void HandleError(VideoPlayer _, string message)
        {
            failed = true;
            // A null error message is stored as an empty string.
            _lastVideoOverlayError = message ?? string.Empty;
        }

        // Prepare while muted; Play is only called once preparation has finished.
        _videoOverlayPlayer.prepareCompleted -= HandlePrepared;
        _videoOverlayPlayer.prepareCompleted += HandlePrepared;
        _videoOverlayPlayer.errorReceived -= HandleError;
        _videoOverlayPlayer.errorReceived += HandleError;

        // Stopping and muting before Prepare means no stale frame or audio leaks from the previous
        // clip; any exception from seeking to frame 0 is ignored.
        _videoOverlayPlayer.Stop();
        _videoOverlayPlayer.SetDirectAudioMute(0, true);
        try { _videoOverlayPlayer.frame = 0; } catch (Exception) { }

        const float prepareTimeoutSeconds = 10f;
        _videoOverlayPlayer.Prepare();
        // realtimeSinceStartup ignores Time.timeScale, so the 10 s limit holds even when the game
        // is paused.
        float prepareDeadline = Time.realtimeSinceStartup + prepareTimeoutSeconds;
        try
        {
            // Exits on completion, error, timeout, a newer playback version, or destruction.
            while (!prepared
                && !failed
                && Time.realtimeSinceStartup < prepareDeadline
                && version == _videoOverlayPlaybackVersion
                && !ct.IsCancellationRequested)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, ct);
            }
        }
        finally
        {
            // Only the prepare handler is removed here; the error handler must stay attached
            // through the first-frame phase.
            _videoOverlayPlayer.prepareCompleted -= HandlePrepared;
        }

        // A timeout counts only when neither event arrived, and it is recorded as an error like
        // any other failure.
        if (!prepared
            && !failed
            && Time.realtimeSinceStartup >= prepareDeadline)
        {
            failed = true;
            _lastVideoOverlayError = "VideoPlayer Prepare timeout";
            Debug.LogWarning($"[AITuberStreaming] VideoPlayer prepare timeout. url={_videoOverlayPlayer.url}");
        }

        // On any early exit the error handler is removed here, because the later finally block is
        // never reached.
        if (ct.IsCancellationRequested || version != _videoOverlayPlaybackVersion || failed || !prepared)
        {
            _videoOverlayPlayer.errorReceived -= HandleError;
            return false;
        }

        // Decode one frame into _videoOverlayTexture before showing the RawImage.
        bool frameReady = false;
        // Frame-ready events are enabled only for this wait and switched off again in the finally
        // block.
        _videoOverlayPlayer.sendFrameReadyEvents = true;
        void HandleFrameReady(VideoPlayer player, long frame)
        {
            frameReady = true;
        }

        _videoOverlayPlayer.frameReady -= HandleFrameReady;
        _videoOverlayPlayer.frameReady += HandleFrameReady;
        try { _videoOverlayPlayer.frame = 0; } catch (Exception) { }
        // Plays while still muted, so the first decoded frame reaches the texture without sound.
        _videoOverlayPlayer.Play();

        // A missing first frame after 0.75 s is only a warning, not a failure; playback still
        // proceeds.
        float deadline = Time.realtimeSinceStartup + 0.75f;
        try
        {
            while (!frameReady
                && !failed
                && Time.realtimeSinceStartup < deadline
                && version == _videoOverlayPlaybackVersion
                && !ct.IsCancellationRequested)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, ct);
            }
        }
        finally
        {
            _videoOverlayPlayer.frameReady -= HandleFrameReady;
            _videoOverlayPlayer.sendFrameReadyEvents = false;
            _videoOverlayPlayer.errorReceived -= HandleError;
        }

        // Pausing holds the decoded first frame; unmuting and restoring the volume here lets the
        // next Play be audible.
        _videoOverlayPlayer.Pause();
        _videoOverlayPlayer.SetDirectAudioMute(0, false);
        _videoOverlayPlayer.SetDirectAudioVolume(0, overlayAudioVolume);
        if (failed)
        {
            return false;
        }

        if (!frameReady)
        {
            Debug.LogWarning($"[AITuberStreaming] VideoPlayer first frame event was not received before playback. url={_videoOverlayPlayer.url}");
        }

        // Rechecked because the version or lifetime can change during the second wait.
        return !ct.IsCancellationRequested && version == _videoOverlayPlaybackVersion;
    }

    /// <summary>
    /// Temporarily makes the overlay texture the active render target, clears colour and depth to
    /// transparent, and restores the previous target even if clearing throws.
    /// </summary>
    private void ClearVideoOverlayTexture()
    {
        if (_videoOverlayTexture == null) return;
        var previous = RenderTexture.active;
        try
        {
            RenderTexture.active = _videoOverlayTexture;
            GL.Clear(true, true, Color.clear);
        }
        finally
        {
            RenderTexture.active = previous;
        }
    }

    /// <summary>
    /// Starts the stop early so the fade ends at the clip end. Example: length 12 s, time 10.6 s,
    /// fade 1.5 s gives 1.4 s remaining, so the stop begins. It is skipped for a looping clip
    /// unless that clip is flagged to stop after its current loop.
    /// </summary>
    private void UpdateVideoOverlayEndCrossfade()
    {
        if (!Application.isPlaying || !_isVideoOverlayPlaying || _isVideoOverlayFadingOut || overlayEndFadeSeconds <= 0f) return;
        if (_videoOverlayLoopCurrentClip && !_videoOverlayStopAfterCurrentLoop) return;
        if (_videoOverlayPlayer == null || !_videoOverlayPlayer.isPlaying) return;

        double length = _videoOverlayPlayer.length;
        // An unknown or zero length cannot give a remaining time.
        if (length <= 0d) return;

        double remaining = length - _videoOverlayPlayer.time;
        if (remaining <= overlayEndFadeSeconds)
        {
            StopChromaVideoOverlay();
        }
    }

    /// <summary>
    /// Covers the clip end when the early crossfade did not fire, for example when the fade time is
    /// zero; loops that should continue are ignored.
    /// </summary>
    private void HandleVideoOverlayFinished(VideoPlayer player)
    {
        if (_isVideoOverlayFadingOut) return;
        if (_videoOverlayStopAfterCurrentLoop || !_videoOverlayLoopCurrentClip)
        {
            StopChromaVideoOverlay();
        }
    }

    private void UpdateVideoOverlayMaterial()
    {
        if (_videoOverlayMaterial == null) return;
        // Per-clip chroma values override the global settings, and the per-clip flag decides
        // whether keying is applied at all.
        RM_ChromaKeySettings.ApplyToMaterial(_videoOverlayMaterial, _videoOverlayChromaValuesForCurrentClip ?? RM_ChromaKeySettings.GetGlobal(), _videoOverlayUseChromaKeyForCurrentClip);
        if (_videoOverlayPlayer != null)
        {
            _videoOverlayPlayer.SetDirectAudioVolume(0, overlayAudioVolume);
        }
    }

    /// <summary>
    /// Results from an older playback version are dropped. On true the overlay becomes opaque and
    /// the preview camera and image are disabled; on false the overlay is stopped and hidden and
    /// the preview is restored.
    /// </summary>
    private void ApplyVideoOverlayVisibilityResult(bool showVideo, int version)
    {
        if (version != _videoOverlayPlaybackVersion) return;

        if (showVideo)
        {
            SetRawImageAlpha(_videoOverlayImage, 1f);
            SetRawImageAlpha(livePreviewImage, 0f);
            if (previewCamera != null) previewCamera.enabled = false;
            if (livePreviewImage != null) livePreviewImage.enabled = false;
        }
        else
        {
            if (_videoOverlayPlayer != null) _videoOverlayPlayer.Stop();
            if (_videoOverlayImage != null)
            {
                _videoOverlayImage.gameObject.SetActive(false);
            }

            // Restores the saved enabled state in play mode; outside play mode the preview is
            // always re-enabled.
            if (previewCamera != null) previewCamera.enabled = _previewCameraWasEnabled || !Application.isPlaying;
            if (livePreviewImage != null)
            {
                livePreviewImage.enabled = _livePreviewImageWasEnabled || !Application.isPlaying;
                SetRawImageAlpha(livePreviewImage, 1f);
            }
            SetRawImageAlpha(_videoOverlayImage, 0f);
            // The status depends on whether an animator is present: default motion playing, or
            // model displayed.
            SetSideStatus(_animator != null ? RM_Loc.T("既定モーション再生中") : RM_Loc.T("モデル表示中"));
        }
    }

    /// <summary>
    /// Example: a 0.5 s fade gives alpha 0.5 after 0.25 s of unscaled time. If the version changes
    /// mid-fade, the idle pose resumes and the overlay is left to whoever changed the version; a
    /// fade of 0 stops at once.
    /// </summary>
    private async UniTaskVoid FadeOutVideoOverlayAsync(int version)
    {
        _isVideoOverlayFadingOut = true;
        FreezeIdleAtCrossfadePose();
        // The preview is re-enabled before the fade so the model shows through as the overlay
        // becomes transparent.
        RestorePreviewBehindVideoOverlay();

        float duration = Mathf.Max(0f, overlayEndFadeSeconds);
        float elapsed = 0f;
        while (elapsed < duration)
        {
            if (version != _videoOverlayPlaybackVersion)
            {
                _isVideoOverlayFadingOut = false;
                ResumeIdleAfterCrossfade();
                return;
            }

            // Alpha is set before the yield, so the first frame is still fully opaque.
            float alpha = 1f - Mathf.Clamp01(elapsed / duration);
            SetRawImageAlpha(_videoOverlayImage, alpha);
            await UniTask.Yield(PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
            elapsed += Time.unscaledDeltaTime;
        }

        if (version == _videoOverlayPlaybackVersion)
        {
            // The final stop increments the version, so this coroutine's own later check cannot
            // repeat it.
            StopChromaVideoOverlayImmediate(true);
        }

        _isVideoOverlayFadingOut = false;
    }

    private void RestorePreviewBehindVideoOverlay()
    {
        if (previewCamera != null) previewCamera.enabled = _previewCameraWasEnabled || !Application.isPlaying;
        if (livePreviewImage != null)
        {
            livePreviewImage.enabled = _livePreviewImageWasEnabled || !Application.isPlaying;
            SetRawImageAlpha(livePreviewImage, 1f);
        }
    }

    /// <summary>
    /// Resets every overlay flag and increments the playback version, which makes any in-flight
    /// prepare, fade or visibility result stale. The loop-stop flag and the loop location are kept
    /// while a generated video loop is active.
    /// </summary>
    private void StopChromaVideoOverlayImmediate(bool restorePreview)
    {
        if (restorePreview && !_idleFrozenForCrossfade)
        {
            // Samples the crossfade pose only if a fade has not already frozen it, so
            // ResumeIdleAfterCrossfade has a pose to resume from.
            SampleIdleAtCrossfadePose();
        }
        ResumeIdleAfterCrossfade();
        _isVideoOverlayPreparing = false;
        _isVideoOverlayPlaying = false;
        _isVideoOverlayFadingOut = false;
        _videoOverlayLoopCurrentClip = false;
        if (!IsGeneratedVideoLoopActive)
        {
            _videoOverlayStopAfterCurrentLoop = false;
            _loopingGeneratedVideoLocation = string.Empty;
        }
        _videoOverlayPlaybackVersion++;

        if (_videoOverlayPlayer != null)
        {
            _videoOverlayPlayer.loopPointReached -= HandleVideoOverlayFinished;
            _videoOverlayPlayer.Stop();
        }
        if (_videoOverlayImage != null)
        {
            SetRawImageAlpha(_videoOverlayImage, 0f);
            _videoOverlayImage.gameObject.SetActive(false);
        }

        // Example: with restorePreview false, the camera is simply enabled; with true in play
        // mode, it returns to its saved state.
        if (previewCamera != null) previewCamera.enabled = !restorePreview || _previewCameraWasEnabled || !Application.isPlaying;
        if (livePreviewImage != null)
        {
            livePreviewImage.enabled = !restorePreview || _livePreviewImageWasEnabled || !Application.isPlaying;
            SetRawImageAlpha(livePreviewImage, 1f);
        }

        if (restorePreview)
        {
            SetSideStatus(_animator != null ? RM_Loc.T("既定モーション再生中") : RM_Loc.T("モデル表示中"));
        }
    }

    private bool IsVideoOverlayActive()
    {
        // Preparing, playing and fading out all count as active.
        return _isVideoOverlayPreparing || _isVideoOverlayPlaying || _isVideoOverlayFadingOut;
    }

    private bool IsVideoOverlayActiveOrTransitioning()
    {
        return IsVideoOverlayActive();
    }

    /// <summary>
    /// Forces the preview visible and hides the overlay without touching the player or the version
    /// counter.
    /// </summary>
    private void EnsureLivePreviewVisibleForRuntimeTuning()
    {
        if (previewCamera != null && !previewCamera.enabled) previewCamera.enabled = true;
        if (livePreviewImage != null)
        {
            if (!livePreviewImage.enabled) livePreviewImage.enabled = true;
            // Alpha below 0.999 is treated as not fully opaque.
            if (livePreviewImage.color.a < 0.999f) SetRawImageAlpha(livePreviewImage, 1f);
        }
        if (_videoOverlayImage != null && _videoOverlayImage.gameObject.activeSelf)
        {
            SetRawImageAlpha(_videoOverlayImage, 0f);
            _videoOverlayImage.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Clamps alpha to 0..1 and leaves the rest of the colour as it is; a null image is ignored.
    /// </summary>
    private static void SetRawImageAlpha(RawImage image, float alpha)
    {
        if (image == null) return;
        var color = image.color;
        color.a = Mathf.Clamp01(alpha);
        image.color = color;
    }

    public static string PathToVideoPlayerUrl(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return string.Empty;
        if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return Uri.TryCreate(path.Trim(), UriKind.Absolute, out var uri)
                ? uri.AbsoluteUri
                : path.Trim();
        }
        if (path.StartsWith("file://", StringComparison.OrdinalIgnoreCase)) return path;
        return "file://" + path;
    }

    private static string NormalizeVideoLocationKey(string path)
    {
        return string.IsNullOrWhiteSpace(path) ? string.Empty : PathToVideoPlayerUrl(path).Trim();
    }

    /// <summary>
    /// A playable remote URL is preferred over the local path; each is trimmed, and empty means
    /// neither qualifies.
    /// </summary>
    private static string ResolvePlayableVideoLocation(RM_MeshySave.StreamingGeneratedVideo video)
    {
        if (video == null) return string.Empty;
        if (IsPlayableVideoLocation(video.remoteVideoUrl)) return video.remoteVideoUrl.Trim();
        return IsPlayableVideoLocation(video.videoPath) ? video.videoPath.Trim() : string.Empty;
    }

    public static bool IsPlayableVideoLocation(string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl)) return false;
        string value = pathOrUrl.Trim();
        return IsHttpUrl(value)
            || value.StartsWith("file://", StringComparison.OrdinalIgnoreCase)
            || File.Exists(value);
    }

    // ====================================================================
    // キー入力
    // ====================================================================

    private bool IsOverlayPlayKeyDown()
    {
        try { return Input.GetKeyDown(overlayPlayKey); }
        catch (InvalidOperationException)
        {
            // New Input System 有効プロジェクトでは旧 Input.GetKeyDown が例外を出す。
            return false;
        }
    }

    private static bool IsUiRestoreKeyDown()
    {
        // Reading the legacy input manager can throw in a New Input System-only
        // project, so ignore it.
        try { return Input.GetKeyDown(KeyCode.Escape); }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>
    /// Hides each active direct child of the canvas except this object's ancestors, anything
    /// related to the preview frame, the hint group, and children without a RectTransform. Only the
    /// objects it actually deactivated are recorded, so ShowStreamingUi re-enables exactly those.
    /// </summary>
    public void HideStreamingUi()
    {
        if (_isStreamingUiHidden || IsExternalPreviewMode) return;

        var previewFrame = GetPreviewFrameRectTransform();
        // The canvas is searched including inactive parents, starting from the preview frame when
        // there is one.
        var canvas = previewFrame != null
            ? previewFrame.GetComponentInParent<Canvas>(true)
            : GetComponentInParent<Canvas>(true);
        if (canvas == null) return;

        var hintGroup = uiHideHintGroup != null ? uiHideHintGroup.transform : null;
        _hiddenStreamingUiObjects.Clear();

        for (int i = 0; i < canvas.transform.childCount; i++)
        {
            var child = canvas.transform.GetChild(i);
            if (child == null) continue;
            if (child == transform) continue;
            // Keeps the preview visible whether the child is the frame, lies inside it, or
            // contains it.
            if (previewFrame != null && (child == previewFrame || child.IsChildOf(previewFrame) || previewFrame.IsChildOf(child))) continue;
            // Skipping the branch that contains this component keeps this script's own object
            // active.
            if (transform.IsChildOf(child)) continue;

            bool isHintObject = hintGroup != null && (child == hintGroup || hintGroup.IsChildOf(child));
            if (isHintObject) continue;

            var childRectTransform = child.GetComponent<RectTransform>();
            if (childRectTransform == null) continue;

            // Already inactive children are not recorded, so showing the UI again will not
            // activate them.
            if (child.gameObject.activeSelf)
            {
                child.gameObject.SetActive(false);
                _hiddenStreamingUiObjects.Add(child.gameObject);
            }
        }

        _isStreamingUiHidden = true;
        ShowUiHideHint();
    }

    public void ShowStreamingUi()
    {
        if (!_isStreamingUiHidden) return;

        // Unity's null check skips objects destroyed while the UI was hidden.
        foreach (var obj in _hiddenStreamingUiObjects)
        {
            if (obj != null) obj.SetActive(true);
        }
        _hiddenStreamingUiObjects.Clear();
        _isStreamingUiHidden = false;
        HideUiHideHintImmediate();
    }

    private void ShowUiHideHint()
    {
        if (uiHideHintGroup == null) return;
        uiHideHintGroup.gameObject.SetActive(true);
        uiHideHintGroup.alpha = 1f;
        // Unscaled time keeps the hint fade running while timeScale is 0.
        _uiHideHintShownAt = Time.unscaledTime;
    }

    private void HideUiHideHintImmediate()
    {
        if (uiHideHintGroup == null) return;
        uiHideHintGroup.alpha = 0f;
        uiHideHintGroup.gameObject.SetActive(false);
    }

    /// <summary>
    /// Example: visible 2 s and fade 1 s, so at 2.5 s alpha is 0.5 and at 3 s the hint is hidden.
    /// The 0.01 s floor avoids dividing by zero.
    /// </summary>
    private void UpdateUiHideHintFade()
    {
        if (uiHideHintGroup == null || !uiHideHintGroup.gameObject.activeSelf) return;

        float elapsed = Time.unscaledTime - _uiHideHintShownAt;
        float visible = Mathf.Max(0f, uiHideHintVisibleSeconds);
        if (elapsed <= visible)
        {
            uiHideHintGroup.alpha = 1f;
            return;
        }

        float fade = Mathf.Max(0.01f, uiHideHintFadeSeconds);
        float t = (elapsed - visible) / fade;
        if (t >= 1f)
        {
            HideUiHideHintImmediate();
            return;
        }

        uiHideHintGroup.alpha = 1f - t;
    }

    private void ReleaseVideoOverlayResources()
    {
        ReleaseVideoOverlayTextureOnly();
        if (_videoOverlayMaterial != null)
        {
            Destroy(_videoOverlayMaterial);
            _videoOverlayMaterial = null;
        }
    }

    /// <summary>
    /// The player and image are detached before Release and Destroy, so neither keeps a destroyed
    /// texture.
    /// </summary>
    private void ReleaseVideoOverlayTextureOnly()
    {
        if (_videoOverlayPlayer != null)
        {
            _videoOverlayPlayer.targetTexture = null;
        }
        if (_videoOverlayImage != null)
        {
            _videoOverlayImage.texture = null;
        }
        if (_videoOverlayTexture != null)
        {
            _videoOverlayTexture.Release();
            Destroy(_videoOverlayTexture);
            _videoOverlayTexture = null;
        }
    }

    private void GoHome()
    {
        if (string.IsNullOrWhiteSpace(homeSceneName)) return;
        // Share（ポップアップ・サウンド）を残すため、アプリのシーン切り替えを通す。
        if (Enum.TryParse(homeSceneName, out Co_SceneManager.SceneName sceneName) && Co_SceneManager.Instance != null)
        {
            Co_SceneManager.Instance.ChangeScene(sceneName);
            return;
        }
        UnityEngine.SceneManagement.SceneManager.LoadScene(homeSceneName);
    }

    private void SetStatus(string message)
    {
        if (statusText != null) statusText.text = message;
    }

    private void SetCharacterName(string characterName)
    {
        if (characterNameText != null)
        {
            // A blank name shows the localized "not selected" label.
            characterNameText.text = string.IsNullOrWhiteSpace(characterName) ? RM_Loc.T("未選択") : characterName;
        }
    }

    private void SetSideStatus(string message)
    {
        if (sideStatusText != null) sideStatusText.text = message;
    }

    private static string BuildCharacterTitle(RM_MeshySave.CreatedCharacter character)
    {
        // Order: label, then the resolved model file name without extension, then "Unnamed Model".
        if (!string.IsNullOrWhiteSpace(character?.label)) return character.label;
        string path = ResolveCharacterPath(character);
        return string.IsNullOrWhiteSpace(path) ? "Unnamed Model" : Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>
    /// Returns the first non-blank value trimmed; a null array or all-blank values give an empty
    /// string.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        if (values == null) return string.Empty;
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value)) return value.Trim();
        }
        return string.Empty;
    }
    /// <summary>
    /// Invalid file-name characters depend on the platform, so slashes are removed explicitly as
    /// well. Example: "a/b\c" becomes "abc", and input that ends up empty becomes "item".
    /// </summary>
    private static string SafePathSegment(string value)
    {
        string clean = string.IsNullOrWhiteSpace(value) ? "item" : value.Trim();
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            clean = clean.Replace(invalid.ToString(), string.Empty);
        }
        clean = clean.Replace("/", string.Empty).Replace("\\", string.Empty);
        return string.IsNullOrWhiteSpace(clean) ? "item" : clean;
    }

    private static bool IsHttpUrl(string value)
    {
        // Only absolute http and https URLs pass; other schemes such as ftp are rejected.
        return !string.IsNullOrWhiteSpace(value)
            && Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
    }

    /// <summary>
    /// Prefers rigged, then merged, then gen, choosing the first that exists on disk; if none exist
    /// it returns the first non-blank one in the same order, even though that file is missing.
    /// </summary>
    private static string ResolveCharacterPath(RM_MeshySave.CreatedCharacter character)
    {
        if (!string.IsNullOrWhiteSpace(character?.rigged) && File.Exists(character.rigged)) return character.rigged;
        if (!string.IsNullOrWhiteSpace(character?.merged) && File.Exists(character.merged)) return character.merged;
        if (!string.IsNullOrWhiteSpace(character?.gen) && File.Exists(character.gen)) return character.gen;
        return !string.IsNullOrWhiteSpace(character?.rigged) ? character.rigged
            : (!string.IsNullOrWhiteSpace(character?.merged) ? character.merged : character?.gen ?? string.Empty);
    }

    private static string ResolveRuntimeFbxPath(RM_MeshySave.CreatedCharacter character)
    {
        // A positive appearanceRestoredVersion disables the runtime FBX entirely; otherwise
        // rigFbxPath is returned only if the file exists.
        if ((character?.appearanceRestoredVersion ?? 0) > 0) return string.Empty;
        if (!string.IsNullOrWhiteSpace(character?.rigFbxPath) && File.Exists(character.rigFbxPath)) return character.rigFbxPath;
        return string.Empty;
    }

    private static string ResolveIdleFbxPath(RM_MeshySave.CreatedCharacter character)
    {
        if (!string.IsNullOrWhiteSpace(character?.idleFbxPath) && File.Exists(character.idleFbxPath)) return character.idleFbxPath;
        return string.Empty;
    }

    /// <summary>
    /// Includes inactive renderers; with none, it returns a 1-unit box at the root's position, or
    /// at the origin for a null root.
    /// </summary>
    private static Bounds CalculateRendererBounds(Transform root)
    {
        var renderers = root != null ? root.GetComponentsInChildren<Renderer>(true) : Array.Empty<Renderer>();
        if (renderers.Length == 0) return new Bounds(root != null ? root.position : Vector3.zero, Vector3.one);
        var bounds = renderers[0].bounds;
        for (int i = 1; i < renderers.Length; i++) bounds.Encapsulate(renderers[i].bounds);
        return bounds;
    }

    /// <summary>
    /// A humanoid animator gives humanoid framing using the renderer bounds as fallback input; with
    /// no animator, or when humanoid framing fails, renderer bounds alone are used. A null root
    /// gives default.
    /// </summary>
    private CharacterFrameInfo BuildCharacterFrameInfo(GameObject targetRoot)
    {
        if (targetRoot == null) return default;

        var fallbackBounds = CalculateRendererBounds(targetRoot.transform);
        var rigRoot = FindPreferredRigRoot(targetRoot.transform);
        Animator humanoidAnimator = FindExistingHumanoidAnimator(targetRoot.transform, rigRoot);
        if (humanoidAnimator == null) return BuildRendererFrameInfo(targetRoot.transform);

        if (TryBuildHumanoidFrameInfo(humanoidAnimator, fallbackBounds, out var humanoidFrame))
        {
            return humanoidFrame;
        }

        return BuildRendererFrameInfo(targetRoot.transform);
    }

}
