/*
 * Plays video clips and generated videos in an overlay over the live preview, and picks short
 * generated videos to play on their own while idle or after a chat reply. The play methods share a
 * playback version counter and a set of preparing, playing and fading flags, and the stop method
 * also advances that counter. The short-video path runs through timing, chance and block checks,
 * then a candidate list built from the stored preset states, then the generated-video play method.
 * That list is filtered for a playable location and a ready status, and each attempt reschedules
 * the next idle check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

/// <summary>
/// Prepare, play, stop, and fade generated chroma-key videos.
/// </summary>
public sealed partial class RM_AituberStreamingUi
{
    /// <summary>
    /// Plays the assigned overlay clip. Each call bumps the shared playback version and passes the
    /// new value to the prepare and visibility steps, so those steps hold a value that any later
    /// play or stop call will have moved past.
    /// </summary>
    private async UniTaskVoid PlayChromaVideoOverlayAsync()
    {
        if (overlayVideoClip == null)
        {
            Debug.LogWarning("[AITuberStreaming] Overlay video clip is not assigned.");
            return;
        }

        EnsureVideoOverlayObjects();
        if (_videoOverlayImage == null || _videoOverlayPlayer == null || _videoOverlayTexture == null)
        {
            Debug.LogWarning("[AITuberStreaming] Video overlay objects could not be prepared.");
            return;
        }

        var version = ++_videoOverlayPlaybackVersion;
        var wasPlaying = _isVideoOverlayPlaying;
        _isVideoOverlayPreparing = true;
        // The camera and preview states are saved only on a fresh start; if a clip is already
        // playing they were already forced on, so saving again would record true and lose the
        // states to return to.
        if (!wasPlaying)
        {
            _previewCameraWasEnabled =
                previewCamera != null && previewCamera.enabled;
            _livePreviewImageWasEnabled =
                livePreviewImage != null && livePreviewImage.enabled;
        }
        if (previewCamera != null)
        {
            previewCamera.enabled = true;
        }
        if (livePreviewImage != null)
        {
            livePreviewImage.enabled = true;
        }
        _videoOverlayImage.gameObject.SetActive(true);
        ApplyPreviewLayerOrder();
        ResumeIdleAfterCrossfade();
        _videoOverlayUseChromaKeyForCurrentClip = overlayUseChromaKey;
        _videoOverlayChromaValuesForCurrentClip = null;
        _videoOverlayLoopCurrentClip = overlayLoop;
        // During preparation the overlay stays fully transparent and the live preview fully
        // visible, so nothing blank shows until the first frame is ready.
        SetRawImageAlpha(_videoOverlayImage, 0f);
        SetRawImageAlpha(livePreviewImage, 1f);

        _videoOverlayPlayer.source = VideoSource.VideoClip;
        _videoOverlayPlayer.url = string.Empty;
        _videoOverlayPlayer.clip = overlayVideoClip;
        _videoOverlayPlayer.isLooping = _videoOverlayLoopCurrentClip;
        // On failure only the preparing flag is cleared; the playing flag keeps its old value.
        if (!await PrepareVideoOverlayFirstFrameAsync(version))
        {
            _isVideoOverlayPreparing = false;
            return;
        }

        _isVideoOverlayPreparing = false;
        _isVideoOverlayPlaying = true;
        SetSideStatus(RM_Loc.T("クロマキー動画を再生中"));
        // A fresh start goes through the shared visibility step, while a clip that replaces one
        // already on screen swaps the alphas directly and shows at once.
        if (!wasPlaying)
        {
            ApplyVideoOverlayVisibilityResult(true, version);
            _videoOverlayPlayer.Play();
        }
        else
        {
            SetRawImageAlpha(_videoOverlayImage, 1f);
            SetRawImageAlpha(livePreviewImage, 0f);
            _videoOverlayPlayer.Play();
        }
    }

    /// <summary>
    /// Plays a generated video from a URL or local path and returns whether playback started.
    /// Failures set a status message and return false, and callers use that result to reschedule.
    /// </summary>
    private async UniTask<bool> PlayGeneratedVideoOverlayAsync(
        string videoPath,
        bool loop = false,
        bool transparentBackground = false,
        RM_ChromaKeySettings.Values chromaValues = null)
    {
        if (!IsPlayableVideoLocation(videoPath))
        {
            Debug.LogWarning("[AITuberStreaming] generated video play rejected. input=" + videoPath);
            SetVideoGenerationStatus(RM_Loc.T("再生できる動画URLまたはローカルキャッシュがありません。"));
            return false;
        }

        EnsureVideoOverlayObjects();
        if (_videoOverlayImage == null || _videoOverlayPlayer == null || _videoOverlayTexture == null)
        {
            Debug.LogWarning(
                "[AITuberStreaming] generated video play failed: overlay objects missing. " +
                "image=" + (_videoOverlayImage != null) +
                " player=" + (_videoOverlayPlayer != null) +
                " texture=" + (_videoOverlayTexture != null));
            SetVideoGenerationStatus(RM_Loc.T("動画再生用のプレビューを準備できませんでした。"));
            return false;
        }

        var version = ++_videoOverlayPlaybackVersion;
        var wasPlaying = _isVideoOverlayPlaying;
        _isVideoOverlayPreparing = true;
        if (!wasPlaying)
        {
            _previewCameraWasEnabled =
                previewCamera != null && previewCamera.enabled;
            _livePreviewImageWasEnabled =
                livePreviewImage != null && livePreviewImage.enabled;
        }
        if (previewCamera != null)
        {
            previewCamera.enabled = true;
        }
        if (livePreviewImage != null)
        {
            livePreviewImage.enabled = true;
        }
        _videoOverlayImage.gameObject.SetActive(true);
        ApplyPreviewLayerOrder();
        ResumeIdleAfterCrossfade();
        // The chroma setting and values come from the arguments for this clip, and the
        // stop-after-loop flag is cleared, before the material is updated.
        _videoOverlayUseChromaKeyForCurrentClip = transparentBackground;
        _videoOverlayChromaValuesForCurrentClip = chromaValues;
        _videoOverlayLoopCurrentClip = false;
        _videoOverlayStopAfterCurrentLoop = false;
        // The player never loops by itself here. A loop request is stored as the normalized
        // location key instead, and an empty key means no looping.
        _loopingGeneratedVideoLocation = loop ? NormalizeVideoLocationKey(videoPath) : string.Empty;
        UpdateVideoOverlayMaterial();
        SetRawImageAlpha(_videoOverlayImage, 0f);
        SetRawImageAlpha(livePreviewImage, 1f);

        // The clip is cleared before switching the source to URL so the player is not left holding
        // the previous clip.
        _videoOverlayPlayer.clip = null;
        _videoOverlayPlayer.source = VideoSource.Url;
        _videoOverlayPlayer.url = PathToVideoPlayerUrl(videoPath);
        _videoOverlayPlayer.isLooping = false;

        // Cleared first so the error reported after a failed prepare belongs to this attempt only;
        // when nothing was recorded, a localized no-details text is shown.
        _lastVideoOverlayError = string.Empty;
        Debug.Log("[AITuberStreaming] generated video prepare start. input=" + videoPath + " url=" + _videoOverlayPlayer.url);

        if (!await PrepareVideoOverlayFirstFrameAsync(version))
        {
            _isVideoOverlayPreparing = false;
            var errorDetail = string.IsNullOrWhiteSpace(_lastVideoOverlayError)
                ? RM_Loc.T("詳細なし")
                : _lastVideoOverlayError;
            Debug.LogWarning(
                "[AITuberStreaming] generated video prepare failed. url=" + _videoOverlayPlayer.url +
                " error=" + errorDetail);
            SetVideoGenerationStatus(RM_Loc.T("動画の準備に失敗しました: {0}", errorDetail));
            return false;
        }

        _isVideoOverlayPreparing = false;
        _isVideoOverlayPlaying = true;
        Co_GenerationOverlay.HideGlobal();
        SetSideStatus(loop ? RM_Loc.T("生成動画をループ再生中") : RM_Loc.T("生成動画を再生中"));
        SetVideoGenerationStatus(loop ? RM_Loc.T("生成動画をループ再生しています。") : RM_Loc.T("生成動画をプレビューで再生しています。"));
        // As in the clip path, a fresh start goes through the visibility step, while replacing a
        // playing video swaps alphas at once. Play is called in both cases.
        if (!wasPlaying)
        {
            ApplyVideoOverlayVisibilityResult(true, version);
        }
        else
        {
            SetRawImageAlpha(_videoOverlayImage, 1f);
            SetRawImageAlpha(livePreviewImage, 0f);
        }

        _videoOverlayPlayer.Play();
        Debug.Log("[AITuberStreaming] generated video playback started. loop=" + loop + " url=" + _videoOverlayPlayer.url);
        return true;
    }

    /// <summary>
    /// Stops the overlay. The playing flag is cleared and the version bumped first. A fade is used
    /// only when something was playing, the application is in play mode and the fade time is above
    /// zero; otherwise the overlay stops at once.
    /// </summary>
    [ContextMenu("Stop Chroma Video Overlay")]
    public void StopChromaVideoOverlay()
    {
        var wasPlaying = _isVideoOverlayPlaying;
        _isVideoOverlayPlaying = false;
        var version = ++_videoOverlayPlaybackVersion;
        if (wasPlaying && Application.isPlaying && overlayEndFadeSeconds > 0f)
        {
            FadeOutVideoOverlayAsync(version).Forget();
            return;
        }

        StopChromaVideoOverlayImmediate(wasPlaying);
    }

    /// <summary>
    /// Checks in order whether an idle short video should start now. The checks are the block
    /// reasons, the first schedule, the wait for the scheduled time, the minimum gap, a random
    /// chance, and then a candidate choice. Each skip after the first check reschedules, so the
    /// next attempt is a fresh random delay away.
    /// </summary>
    private void UpdateShortVideoAutoPlayback()
    {
        var blockReason = ResolveShortVideoBlockReason();
        if (!string.IsNullOrWhiteSpace(blockReason))
        {
            LogShortVideoAutoPlaybackThrottled(blockReason);
            return;
        }

        // A value of zero or less means no time has been scheduled yet, so the first pass only
        // sets the schedule and plays nothing.
        if (_nextIdleShortVideoAt <= 0f)
        {
            ScheduleNextIdleShortVideo("initial");
            return;
        }

        if (Time.realtimeSinceStartup < _nextIdleShortVideoAt)
        {
            var remaining = _nextIdleShortVideoAt - Time.realtimeSinceStartup;
            LogShortVideoAutoPlaybackThrottled(
                "waiting: next idle check in " +
                remaining.ToString("0.0", CultureInfo.InvariantCulture) + "s. key=" +
                ShortVideoValue(_currentCharacterKey) + " preset=" +
                ShortVideoValue(_currentPreset?.Id));
            return;
        }

        if (!CanStartShortVideoNow())
        {
            // Example: with a 30 s gap, last start at 100 and now at 110, the remaining time is 30
            // - 10 = 20 s. The outer clamp keeps it from going below zero.
            var remaining = Mathf.Max(
                0f,
                shortVideoMinimumGapSeconds - (
                    Time.realtimeSinceStartup - _lastShortVideoStartedAt));
            LogShortVideoAutoPlayback(
                "idle skipped: minimum gap remains " +
                remaining.ToString("0.0", CultureInfo.InvariantCulture) + "s.");
            ScheduleNextIdleShortVideo("minimum-gap");
            return;
        }

        // Random.value lies in 0 to 1, so a chance of 1 never skips, and a chance of 0.4 plays in
        // about 40% of checks.
        if (UnityEngine.Random.value > idleShortVideoPlayChance)
        {
            LogShortVideoAutoPlayback("idle skipped by chance");
            ScheduleNextIdleShortVideo("chance");
            return;
        }

        var video = SelectIdleShortVideo();
        if (video == null)
        {
            ScheduleNextIdleShortVideo("no-matching-video");
            return;
        }

        PlayShortVideoCandidateAsync(video, "idle").Forget();
    }

    /// <summary>
    /// Plays the video chosen for a chat reply. A request version that no longer matches the
    /// current response request, disabled auto playback, external preview mode, an active overlay
    /// or an unmet minimum gap ends the call with no log and no reschedule.
    /// </summary>
    private async UniTaskVoid PlayChatResponseShortVideoWhenReadyAsync(
        string videoId,
        string spokenText,
        int version)
    {
        var video = ResolvePreferredShortVideo(videoId);
        if (video == null)
        {
            LogShortVideoAutoPlayback(
                "chat response skipped: llm picked video is not playable. id=" +
                ShortVideoValue(videoId) + " spoken=" + ShortVideoValue(spokenText));
            return;
        }

        if (version != _responseShortVideoRequestVersion ||
            !enableShortVideoAutoPlayback ||
            IsExternalPreviewMode ||
            IsVideoOverlayActiveOrTransitioning() ||
            !CanStartShortVideoNow())
        {
            return;
        }

        await PlayShortVideoCandidateAsync(video, "chat-response");
    }

    /// <summary>
    /// Starts one short video for any reason. The start time and id are recorded and the next idle
    /// time is scheduled before playback is tried. A failed attempt therefore still counts toward
    /// the minimum gap, and the idle delay runs from the attempt.
    /// </summary>
    private async UniTask PlayShortVideoCandidateAsync(
        RM_MeshySave.StreamingGeneratedVideo video,
        string reason)
    {
        var videoPath = ResolvePlayableVideoLocation(video);
        if (video == null || string.IsNullOrWhiteSpace(videoPath))
        {
            LogShortVideoAutoPlayback("play skipped: resolved path is empty. video=" + DescribeShortVideo(video));
            ScheduleNextIdleShortVideo("empty-playable-location");
            return;
        }

        _lastShortVideoStartedAt = Time.realtimeSinceStartup;
        _lastShortVideoId = video.id ?? string.Empty;
        // Rescheduling here keeps the idle timer from firing while this video is being prepared.
        ScheduleNextIdleShortVideo("play-start");
        LogShortVideoAutoPlayback(
            "play reason=" + reason +
            " id=" + video.id +
            " usageId=" + video.usageId +
            " usageLabel=" + video.usageLabel +
            " path=" + videoPath);
        if (!await PlayGeneratedVideoOverlayAsync(
                videoPath,
                false,
                video.transparentBackground,
                RM_ChromaKeySettings.Resolve(video)))
        {
            LogShortVideoAutoPlayback(
                "play failed: overlay did not start. id=" + ShortVideoValue(video.id) +
                " path=" + ShortVideoValue(videoPath) +
                " lastError=" + ShortVideoValue(_lastVideoOverlayError));
            ScheduleNextIdleShortVideo("play-failed");
            return;
        }

        LogShortVideoAutoPlayback(
            "play accepted: overlay started. id=" + ShortVideoValue(video.id) +
            " path=" + ShortVideoValue(videoPath));
    }

    /// <summary>
    /// True once at least the minimum gap has passed since the last start; a negative gap setting
    /// counts as zero. Example: gap 30, last start 100, now 125 gives 25 &lt; 30, so false.
    /// </summary>
    private bool CanStartShortVideoNow()
    {
        return Time.realtimeSinceStartup - _lastShortVideoStartedAt >=
               Mathf.Max(0f, shortVideoMinimumGapSeconds);
    }

    /// <summary>
    /// Any activity moves the next idle time. The one-second check only controls logging, so calls
    /// at 10.0, 10.4 and 11.6 all reschedule, but only the ones at 10.0 and 11.6 log, given a gap
    /// of at least a second before 10.0.
    /// </summary>
    private void MarkShortVideoActivity()
    {
        var now = Time.realtimeSinceStartup;
        var postponeNextIdle = now - _lastShortVideoActivityTime >= 1.0f;
        _lastShortVideoActivityTime = now;
        ScheduleNextIdleShortVideo("activity", postponeNextIdle);
    }

    /// <summary>
    /// Picks a random delay between the min and max settings. The min is raised to at least 1 s and
    /// the max to at least the min, so min 0.5 and max 0 give a delay of exactly 1 s.
    /// </summary>
    private void ScheduleNextIdleShortVideo(string reason, bool log = true)
    {
        var min = Mathf.Max(1f, idleShortVideoMinSeconds);
        var max = Mathf.Max(min, idleShortVideoMaxSeconds);
        var delay = UnityEngine.Random.Range(min, max);
        _nextIdleShortVideoAt = Time.realtimeSinceStartup + delay;
        if (!log)
        {
            return;
        }

        LogShortVideoAutoPlayback(
            "scheduled next idle. reason=" + reason +
            " delay=" + delay.ToString("0.0", CultureInfo.InvariantCulture) +
            "s target=" + _nextIdleShortVideoAt.ToString(
                "0.00",
                CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// Returns a random playable video whose id is in the idle classification set, or null when
    /// there is no classification or no match.
    /// </summary>
    private RM_MeshySave.StreamingGeneratedVideo SelectIdleShortVideo()
    {
        if (!_hasIdleShortVideoClassification)
        {
            LogShortVideoAutoPlayback(
                "idle skipped: llm idle classification not available. key=" +
                ShortVideoValue(_currentCharacterKey) + " preset=" + ShortVideoValue(_currentPreset?.Id));
            return null;
        }

        var playable = GetPlayableGeneratedVideos();
        var candidates = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
            playable,
            video => video != null &&
                     !string.IsNullOrWhiteSpace(video.id) &&
                     _idleShortVideoIds.Contains(video.id)));
        if (candidates.Count == 0)
        {
            LogShortVideoAutoPlayback(
                "idle skipped: no video classified for idle. playable=" + playable.Count +
                " idleIds=" + (_idleShortVideoIds.Count > 0
                    ? string.Join(",", _idleShortVideoIds)
                    : "none"));
            return null;
        }

        // Avoids replaying the last video when there is a choice. Example: with candidates A, B
        // and C and last id B (any case), the pick is between A and C. If every candidate has the
        // last id, the full list is kept.
        if (candidates.Count > 1 && !string.IsNullOrWhiteSpace(_lastShortVideoId))
        {
            var withoutLast = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
                candidates,
                video => !string.Equals(
                    video.id,
                    _lastShortVideoId,
                    StringComparison.OrdinalIgnoreCase)));
            if (withoutLast.Count > 0)
            {
                candidates = withoutLast;
            }
        }

        // The integer Random.Range excludes its upper bound, so the index is always within the
        // list.
        var selected = candidates[UnityEngine.Random.Range(0, candidates.Count)];
        LogShortVideoAutoPlayback(
            "selected idle candidate. candidates=" + candidates.Count +
            " selected=" + DescribeShortVideo(selected) +
            " usage=" + ShortVideoValue(ResolveShortVideoUsageText(selected)));
        return selected;
    }

    /// <summary>
    /// Lists id and usage text for playable videos without logging the scan. Entries with a blank
    /// id or usage text shorter than two characters are left out.
    /// </summary>
    public List<(string Id, string UsageText)> GetShortVideoUsageCatalog()
    {
        var entries = new List<(string Id, string UsageText)>();
        foreach (var video in GetPlayableGeneratedVideos(false))
        {
            if (video == null || string.IsNullOrWhiteSpace(video.id))
            {
                continue;
            }
            var usage = ResolveShortVideoUsageText(video);
            if (usage.Length >= 2)
            {
                entries.Add((video.id, usage));
            }
        }
        return entries;
    }

    /// <summary>
    /// Finds the first playable video whose id matches, ignoring case; a blank id or no match gives
    /// null.
    /// </summary>
    private RM_MeshySave.StreamingGeneratedVideo ResolvePreferredShortVideo(string videoId)
    {
        if (string.IsNullOrWhiteSpace(videoId))
        {
            return null;
        }

        foreach (var video in GetPlayableGeneratedVideos(false))
        {
            if (video == null ||
                !string.Equals(video.id, videoId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            LogShortVideoAutoPlayback(
                "selected by llm. id=" + video.id +
                " usage=" + ShortVideoValue(ResolveShortVideoUsageText(video)));
            return video;
        }

        LogShortVideoAutoPlayback(
            "llm picked a video that is not playable. id=" + ShortVideoValue(videoId));
        return null;
    }

    /// <summary>
    /// Builds the candidate list. It starts from the current preset's videos; when those are empty
    /// and a character key is set, it uses the videos of all of the character's preset states
    /// instead. It then adds transparent-background videos from the other presets, filters by
    /// playability, and logs a summary when asked.
    /// </summary>
    private List<RM_MeshySave.StreamingGeneratedVideo> GetPlayableGeneratedVideos(bool logScan = true)
    {
        var videos = GetCurrentGeneratedVideos();
        var source = "current-preset:" + ShortVideoValue(_currentPreset?.Id);
        if (videos == null || videos.Count == 0)
        {
            if (!string.IsNullOrWhiteSpace(_currentCharacterKey))
            {
            var states = _currentCharacter != null
                    ? RM_MeshySave.GetStreamingPresetStatesForRelatedCharacter(_currentCharacter)
                    : RM_MeshySave.GetStreamingPresetStatesForCharacter(_currentCharacterKey);
                videos = System.Linq.Enumerable.ToList(System.Linq.Enumerable.SelectMany(
                    System.Linq.Enumerable.Where(
                        states,
                        state => state?.generatedVideos != null),
                    state => state.generatedVideos));
                source = "character-fallback:states=" + states.Count +
                         " aituberId=" + ShortVideoValue(_currentCharacter?.aituberId);
            }
        }

        var filtered = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(
            videos ?? new List<RM_MeshySave.StreamingGeneratedVideo>(),
            x => x != null));

        if (!string.IsNullOrWhiteSpace(_currentCharacterKey))
        {
            var currentPresetId = _currentPreset != null ? _currentPreset.Id : string.Empty;
            var allStates = _currentCharacter != null
                ? RM_MeshySave.GetStreamingPresetStatesForRelatedCharacter(_currentCharacter)
                : RM_MeshySave.GetStreamingPresetStatesForCharacter(_currentCharacterKey);
            // Only transparent-background videos from presets other than the current one are
            // added, and only if no video with that id is already in the list. Example: current A
            // and B plus another preset with transparent C, opaque D and transparent A gives A, B
            // and C.
            foreach (var state in allStates)
            {
                if (state?.generatedVideos == null ||
                    string.Equals(state.presetId, currentPresetId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                foreach (var video in state.generatedVideos)
                {
                    if (video != null &&
                        video.transparentBackground &&
                        !System.Linq.Enumerable.Any(
                            filtered,
                            x => string.Equals(x.id, video.id, StringComparison.OrdinalIgnoreCase)))
                    {
                        filtered.Add(video);
                    }
                }
            }
        }

        videos = filtered;

        var playable = new List<RM_MeshySave.StreamingGeneratedVideo>();
        var rejected = new List<string>();
        foreach (var video in videos)
        {
            var rejectReason = ResolveShortVideoCandidateRejectionReason(video);
            if (string.IsNullOrWhiteSpace(rejectReason))
            {
                playable.Add(video);
                continue;
            }

            // At most three rejection descriptions are kept for the log sample, while the rejected
            // count in the log still covers every rejected video.
            if (rejected.Count < 3)
            {
                rejected.Add(rejectReason + ": " + DescribeShortVideo(video));
            }
        }

        if (logScan)
        {
            var rejectedSummary = rejected.Count > 0 ? string.Join(" | ", rejected) : "none";
            LogShortVideoAutoPlayback(
                "candidate scan. source=" + source +
                " total=" + videos.Count +
                " playable=" + playable.Count +
                " rejected=" + (videos.Count - playable.Count) +
                " key=" + ShortVideoValue(_currentCharacterKey) +
                " preset=" + ShortVideoValue(_currentPreset?.Id) +
                " rejectedSample=" + rejectedSummary);
        }
        return playable;
    }

    /// <summary>
    /// Custom usage text wins when it has at least two characters after trimming. Otherwise the
    /// motion prompt and dialogue are joined by a space: motion "wave" and dialogue "hello" give
    /// "wave hello", and an empty motion gives "hello".
    /// </summary>
    private static string ResolveShortVideoUsageText(RM_MeshySave.StreamingGeneratedVideo video)
    {
        if (video == null)
        {
            return string.Empty;
        }
        var custom = (video.usageCustomText ?? string.Empty).Trim();
        if (custom.Length >= 2)
        {
            return custom;
        }
        var motion = (video.motionPrompt ?? string.Empty).Trim();
        var dialogue = (video.dialogueText ?? string.Empty).Trim();
        if (!string.IsNullOrEmpty(dialogue))
        {
            return (motion + " " + dialogue).Trim();
        }
        return motion;
    }

    /// <summary>
    /// Ready means not null and a status that the status helper accepts as playable.
    /// </summary>
    private static bool IsGeneratedVideoReady(RM_MeshySave.StreamingGeneratedVideo video)
    {
        return video != null && RM_StreamingVideoStatus.IsPlayable(video.status);
    }
    /// <summary>
    /// Returns the first reason that blocks idle playback, checked in this order, or an empty
    /// string when playback may proceed.
    /// </summary>
    private string ResolveShortVideoBlockReason()
    {
        if (!enableShortVideoAutoPlayback)
        {
            return "blocked: auto playback disabled.";
        }
        if (IsExternalPreviewMode)
        {
            return
                "blocked: external preview mode. externalContext=" + _isExternalPreviewContext +
                " additivePreview=" + IsLoadedAsAdditivePreview();
        }
        if (_isCharacterLoading)
        {
            return "blocked: character is loading.";
        }
        if (IsVideoOverlayActiveOrTransitioning())
        {
            return
                "blocked: overlay active. preparing=" + _isVideoOverlayPreparing +
                " playing=" + _isVideoOverlayPlaying +
                " fading=" + _isVideoOverlayFadingOut;
        }
        return string.Empty;
    }

    /// <summary>
    /// Location is checked before status, so a video that has neither a playable location nor a
    /// ready status reports the location. An empty string means the video is playable.
    /// </summary>
    private static string ResolveShortVideoCandidateRejectionReason(
        RM_MeshySave.StreamingGeneratedVideo video)
    {
        if (video == null)
        {
            return "null-video";
        }
        if (string.IsNullOrWhiteSpace(ResolvePlayableVideoLocation(video)))
        {
            return "no-playable-location remote=" + ShortVideoValue(video.remoteVideoUrl) +
                   " local=" + ShortVideoValue(video.videoPath);
        }
        if (!IsGeneratedVideoReady(video))
        {
            return "status-not-ready status=" + ShortVideoValue(video.status);
        }
        return string.Empty;
    }

    /// <summary>
    /// Writes only when auto-playback logging is on.
    /// </summary>
    private void LogShortVideoAutoPlayback(string message)
    {
        if (logShortVideoAutoPlayback)
        {
            Debug.Log("[AITuberStreaming][ShortVideo] " + message);
        }
    }

    /// <summary>
    /// Returns early when logging is off or the message is blank, or when less than five seconds
    /// have passed since the stored diagnostic time; otherwise it updates that time.
    /// </summary>
    private void LogShortVideoAutoPlaybackThrottled(string message)
    {
        if (!logShortVideoAutoPlayback || string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        var now = Time.realtimeSinceStartup;
        if (now - _lastShortVideoDiagnosticAt < 5f)
        {
            return;
        }

        _lastShortVideoDiagnosticAt = now;
    }

    /// <summary>
    /// Builds a one-line summary of a video's id, status, usage and both locations for logs, with
    /// each field shortened.
    /// </summary>
    private static string DescribeShortVideo(RM_MeshySave.StreamingGeneratedVideo video)
    {
        if (video == null)
        {
            return "null";
        }
        return
            "id=" + ShortVideoValue(video.id) +
            ", status=" + ShortVideoValue(video.status) +
            ", usageId=" + ShortVideoValue(video.usageId) +
            ", usageLabel=" + ShortVideoValue(video.usageLabel) +
            ", remote=" + ShortVideoValue(video.remoteVideoUrl) +
            ", local=" + ShortVideoValue(video.videoPath);
    }

    /// <summary>
    /// Blank values become "(empty)". Trimmed text longer than 96 characters is cut to 96 with
    /// "..." added, so a 120-character value becomes 99 characters.
    /// </summary>
    private static string ShortVideoValue(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "(empty)";
        }
        var text = value.Trim();
        return text.Length <= 96 ? text : text.Substring(0, 96) + "...";
    }
}
