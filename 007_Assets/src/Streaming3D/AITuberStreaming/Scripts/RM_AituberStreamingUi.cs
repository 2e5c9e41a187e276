/*
 * Fits the streaming preview frame to its canvas in the standalone output scene and decides, from
 * the loaded scenes, whether that standalone layout applies. It also exposes the entry points an
 * external controller uses to tune character framing, rotation and arm/head pose, save them per
 * background preset, manage generated video records and switch facial expressions. Tuning calls
 * clamp their input, store it in shared fields and push it to the camera, character root or pose
 * adjuster. The save call then copies those same fields into the current preset's state and into
 * every other preset of the character. Expression requests try cached variants first and otherwise
 * load in the background under a cancellation source.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;

public sealed partial class RM_AituberStreamingUi : MonoBehaviour
{
    /// <summary>
    /// Writes the fit diagnostics only when the parent or its size differs from the last logged
    /// pair, so repeated layout passes at a stable size produce a single log line.
    /// </summary>
    void LogPreviewFrameFitOnce(RectTransform previewFrame, RectTransform parent, bool isOnExternalMount)
    {
        if (parent == _lastLoggedPreviewFitParent && parent.rect.size == _lastLoggedPreviewFitParentSize)
        {
            return;
        }

        // Remembered before logging so the next call with the same parent and size returns early.
        _lastLoggedPreviewFitParent = parent;
        _lastLoggedPreviewFitParentSize = parent.rect.size;
        Debug.Log(
            $"[AITuberStreaming][PreviewFit] parent={parent.name} " +
            $"parentSize={parent.rect.size} frameSize={previewFrame.rect.size} onMount={isOnExternalMount}");
    }

    /// <summary>
    /// Runs only for the standalone output layout. It moves the preview frame directly under its
    /// canvas, sizes it to the canvas and can hide the other UI, so the output shows just the
    /// preview.
    /// </summary>
    void ApplyRuntimeOutputLayoutIfNeeded()
    {
        if (!ShouldUseRuntimeOutputLayout())
        {
            return;
        }

        RectTransform previewFrameRt = GetPreviewFrameRectTransform();
        // The canvas is searched from the frame itself when there is one, and the true argument
        // includes inactive parents.
        Canvas canvas = previewFrameRt != null
            ? previewFrameRt.GetComponentInParent<Canvas>(true)
            : GetComponentInParent<Canvas>(true);
        if (previewFrameRt == null || canvas == null)
        {
            return;
        }

        // False keeps the frame's local values instead of preserving its world position; the fit
        // step right after overwrites anchors and size anyway.
        previewFrameRt.SetParent(canvas.transform, false);
        ApplyRuntimeOutputFrameLayout();

        LayoutElement previewLayout = previewFrameRt.GetComponent<LayoutElement>();
        if (previewLayout != null)
        {
            // Without this, a layout group on the canvas could reposition the frame and undo the
            // anchors set by the fit.
            previewLayout.ignoreLayout = true;
        }

        if (hideSiblingUiInRuntimeOutput)
        {
            // Both the canvas root and this component's own children are swept, because the
            // preview frame may sit in either hierarchy.
            HideRuntimeOutputUiChildren(canvas.transform, previewFrameRt);
            HideRuntimeOutputUiChildren(transform, previewFrameRt);
        }
    }

    /// <summary>
    /// Uses the frame's current parent, falling back to the enclosing canvas when that parent is
    /// not a RectTransform.
    /// </summary>
    void ApplyRuntimeOutputFrameLayout()
    {
        RectTransform frame = GetPreviewFrameRectTransform();
        if (frame == null)
        {
            return;
        }

        RectTransform frameParent = frame.parent as RectTransform;
        if (frameParent == null)
        {
            Canvas canvas = frame.GetComponentInParent<Canvas>(true);
            frameParent = canvas != null ? canvas.transform as RectTransform : null;
        }

        ApplyPreviewFrameFitLayout(frame, frameParent);
    }

    /// <summary>
    /// Letterboxes the frame inside the parent at the preview texture's aspect, stretching along
    /// one axis and computing the size on the other.
    /// </summary>
    void ApplyPreviewFrameFitLayout(RectTransform previewFrame, RectTransform parent)
    {
        if (previewFrame == null || parent == null)
        {
            return;
        }

        float parentWidth = parent.rect.width;
        float parentHeight = parent.rect.height;
        // A parent of one pixel or less has usually not been laid out yet, and fitting then would
        // give a degenerate size, so the call waits for a real rect.
        if (parentWidth <= 1f || parentHeight <= 1f)
        {
            return;
        }

        AspectRatioFitter previewFitter = previewFrame.GetComponent<AspectRatioFitter>();
        if (previewFitter != null)
        {
            // Disabled so the fitter does not recompute the size after the explicit anchors and
            // sizeDelta set below.
            previewFitter.enabled = false;
        }

        // Falls back to 16:9 when the texture height is not positive, which also keeps the
        // division safe.
        float targetAspect = previewTextureHeight > 0
            ? (float)previewTextureWidth / (float)previewTextureHeight
            : 16f / 9f;
        float parentAspect = parentWidth / parentHeight;

        previewFrame.pivot = new Vector2(0.5f, 0.5f);
        previewFrame.anchoredPosition = Vector2.zero;
        previewFrame.localScale = Vector3.one;

        // Example: a 1920x1080 texture gives 1.778. A 2560x1080 parent has 2.370, so this branch
        // runs and width = 1080 * 1.778 = 1920 at full height. A 1080x1920 parent has 0.5625, so
        // the else branch gives height = 1080 / 1.778 = 607.5 at full width.
        if (parentAspect > targetAspect)
        {
            // キャンバスが横長。縦いっぱいにして、横幅をアスペクトから決める。
            float width = parentHeight * targetAspect;
            previewFrame.anchorMin = new Vector2(0.5f, 0f);
            previewFrame.anchorMax = new Vector2(0.5f, 1f);
            previewFrame.sizeDelta = new Vector2(width, 0f);
        }
        else
        {
            // キャンバスが縦長。横いっぱいにして、縦をアスペクトから決める。
            float height = parentWidth / targetAspect;
            previewFrame.anchorMin = new Vector2(0f, 0.5f);
            previewFrame.anchorMax = new Vector2(1f, 0.5f);
            previewFrame.sizeDelta = new Vector2(0f, height);
        }
    }

    /// <summary>
    /// Deactivates direct children of the parent only; nothing here reactivates them later.
    /// </summary>
    void HideRuntimeOutputUiChildren(Transform parent, RectTransform previewFrame)
    {
        if (parent == null || previewFrame == null)
        {
            return;
        }

        for (int i = 0; i < parent.childCount; i++)
        {
            Transform child = parent.GetChild(i);
            // Skips the frame, anything inside it, anything containing it, this component's object
            // and anything containing that, so neither the preview nor this controller is turned
            // off. Children without a RectTransform are non-UI objects and stay untouched.
            if (child == null ||
                child == previewFrame ||
                child == transform ||
                child.IsChildOf(previewFrame) ||
                previewFrame.IsChildOf(child) ||
                transform.IsChildOf(child) ||
                child.GetComponent<RectTransform>() == null)
            {
                continue;
            }

            child.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Order matters: the external-mount and additive checks win even over the Inspector force
    /// flag.
    /// </summary>
    bool ShouldUseRuntimeOutputLayout()
    {
        // 外部マウント（共通メニュー等に同居）中は一切の独立レイアウト強制を行わない
        if (_isExternalPreviewContext || IsLoadedAsAdditivePreview())
        {
            return false;
        }

        // Inspector での Force 指定があれば優先。
        if (forceRuntimeOutputLayout)
        {
            return true;
        }

        return IsRuntimeOutputScene();
    }

    /// <summary>
    /// An additive preview never loads the pending character on start, even when the flag is set;
    /// otherwise the flag alone or being in the output scene is enough.
    /// </summary>
    bool ShouldLoadPendingCharacterOnStart()
    {
        if (IsLoadedAsAdditivePreview())
        {
            return false;
        }
        return loadPendingCharacterOnStart || IsRuntimeOutputScene();
    }

    /// <summary>
    /// Compares the scene name case-sensitively against the configured name, trimmed, or the
    /// default name when the setting is blank. It also always compares against the default name, so
    /// the default scene matches whatever is configured.
    /// </summary>
    bool IsRuntimeOutputScene()
    {
        string sceneName = gameObject.scene.IsValid() ? gameObject.scene.name : string.Empty;
        string expectedSceneName = string.IsNullOrWhiteSpace(runtimeOutputSceneName)
            ? DefaultRuntimeOutputSceneName
            : runtimeOutputSceneName.Trim();

        return string.Equals(sceneName, expectedSceneName, StringComparison.Ordinal) ||
               string.Equals(sceneName, DefaultRuntimeOutputSceneName, StringComparison.Ordinal);
    }

    /// <summary>
    /// Treats the object as an additive preview when it is in the output scene and at least one
    /// other valid loaded scene exists whose name is not "Share". A lone output scene, or one
    /// loaded beside only "Share", counts as standalone.
    /// </summary>
    bool IsLoadedAsAdditivePreview()
    {
        if (!gameObject.scene.IsValid() || !IsRuntimeOutputScene())
        {
            return false;
        }

        for (int i = 0; i < SceneManager.sceneCount; i++)
        {
            Scene scene = SceneManager.GetSceneAt(i);
            // Matching by path skips this object's own scene.
            if (!scene.IsValid() || string.Equals(scene.path, gameObject.scene.path, StringComparison.Ordinal))
            {
                continue;
            }

            if (string.Equals(scene.name, "Share", StringComparison.Ordinal))
            {
                continue;
            }

            return true;
        }

        return false;
    }

    static float ClampUpperBodyVerticalBias(float value) => Mathf.Clamp(value, -1f, 1f);
    static float ClampUpperBodyHorizontalBias(float value) => Mathf.Clamp(value, UpperBodyHorizontalBiasMin, UpperBodyHorizontalBiasMax);
    /// <summary>
    /// Non-positive scale is replaced by 1 before clamping: 0 or -2 become 1, 5 becomes 3, and
    /// values under UpperBodyScaleMin rise to it.
    /// </summary>
    static float ClampUpperBodyScale(float value) => Mathf.Clamp(value > 0f ? value : 1f, UpperBodyScaleMin, 3f);
    static float ClampCharacterYaw(float value) => Mathf.Clamp(value, CharacterYawMin, CharacterYawMax);
    static float ClampCharacterPitch(float value) => Mathf.Clamp(value, CharacterPitchMin, CharacterPitchMax);
    /// <summary>
    /// Clamps each axis independently to the arm range; the head uses its own range below.
    /// </summary>
    static Vector3 ClampArmPoseOffset(Vector3 value)
    {
        return new Vector3(
            Mathf.Clamp(value.x, ArmPoseOffsetMin, ArmPoseOffsetMax),
            Mathf.Clamp(value.y, ArmPoseOffsetMin, ArmPoseOffsetMax),
            Mathf.Clamp(value.z, ArmPoseOffsetMin, ArmPoseOffsetMax));
    }

    static Vector3 ClampHeadPoseOffset(Vector3 value)
    {
        return new Vector3(
            Mathf.Clamp(value.x, HeadPoseOffsetMin, HeadPoseOffsetMax),
            Mathf.Clamp(value.y, HeadPoseOffsetMin, HeadPoseOffsetMax),
            Mathf.Clamp(value.z, HeadPoseOffsetMin, HeadPoseOffsetMax));
    }

    /// <summary>
    /// Applies pitch on x and yaw on y as offsets from the root rotation captured on the first
    /// call, so repeated calls replace rather than accumulate. Example: base (0, 180, 0) with pitch
    /// 5 and yaw 10 gives (5, 190, 0).
    /// </summary>
    void ApplyCharacterYaw()
    {
        if (characterRoot == null)
        {
            return;
        }

        if (!_characterRootBaseEulerAnglesCached)
        {
            _characterRootBaseEulerAngles = characterRoot.localEulerAngles;
            _characterRootBaseEulerAnglesCached = true;
        }

        characterRoot.localEulerAngles = _characterRootBaseEulerAngles + new Vector3(_characterPitch, _characterYaw, 0f);
    }

    /// <summary>
    /// Resolves presets lazily when none exist yet, then returns a new list on every call, skipping
    /// null presets.
    /// </summary>
    public IReadOnlyList<StreamingPresetOption> GetStreamingPresetOptions()
    {
        if (_resolvedPresets.Count == 0)
        {
            RebuildPresetOptions();
        }

        return _resolvedPresets
            .Where(x => x != null)
            .Select(x =>
            {
                // Only the first non-null Background layer is used; without one, the option gets
                // no sprite and white.
                var background = x.PreviewFrameLayers != null
                    ? x.PreviewFrameLayers.FirstOrDefault(l => l != null && l.Kind == RM_AituberStreamingPresetCatalog.PreviewLayerKind.Background)
                    : null;
                // Presets whose id starts with "gen_bg_", ignoring case, are flagged as original;
                // a blank id is never flagged.
                bool isOriginal = !string.IsNullOrWhiteSpace(x.Id) && x.Id.StartsWith("gen_bg_", StringComparison.OrdinalIgnoreCase);
                return new StreamingPresetOption(
                    x.Id,
                    x.Label,
                    background != null ? background.Sprite : null,
                    background != null ? background.Color : Color.white,
                    isOriginal);
            })
            .ToList();
    }

    /// <summary>外部コントローラー専用: 背景プリセットを切り替える。</summary>
    public void SelectStreamingPresetForExternal(string presetId)
    {
        // Every external selection is passed on as user-initiated.
        SelectStreamingPreset(presetId, userInitiated: true);
    }

    public void PreviewUpperBodyOffsetForExternal(float verticalBias, float horizontalBias)
    {
        // Keeps the current scale and changes only the two biases.
        PreviewUpperBodyFramingForExternal(verticalBias, horizontalBias, upperBodyScale);
    }

    /// <summary>
    /// Applies the framing live to the inputs and camera without writing it to the saved preset
    /// state, which SaveUpperBodyOffsetForExternal does.
    /// </summary>
    public void PreviewUpperBodyFramingForExternal(float verticalBias, float horizontalBias, float scale)
    {
        upperBodyVerticalBias = ClampUpperBodyVerticalBias(verticalBias);
        upperBodyHorizontalBias = ClampUpperBodyHorizontalBias(horizontalBias);
        upperBodyScale = ClampUpperBodyScale(scale);
        RefreshUpperBodyOffsetInputs();
        ReframePreviewCamera();
        StorePreviewTuningValues();
    }

    /// <summary>
    /// Yaw and pitch both go through ApplyCharacterYaw, which reapplies both, so changing one keeps
    /// the other.
    /// </summary>
    public void PreviewCharacterYawForExternal(float yaw)
    {
        _characterYaw = ClampCharacterYaw(yaw);
        ApplyCharacterYaw();
    }

    public void PreviewCharacterPitchForExternal(float pitch)
    {
        _characterPitch = ClampCharacterPitch(pitch);
        ApplyCharacterYaw();
    }

    /// <summary>
    /// Clamps and stores every offset before applying, so the values are kept even when no pose
    /// adjuster exists yet.
    /// </summary>
    public void PreviewArmPoseOffsetForExternal(Vector3 leftUpperArm, Vector3 leftLowerArm, Vector3 rightUpperArm, Vector3 rightLowerArm, Vector3 head)
    {
        _armPoseLeftUpperArm = ClampArmPoseOffset(leftUpperArm);
        _armPoseLeftLowerArm = ClampArmPoseOffset(leftLowerArm);
        _armPoseRightUpperArm = ClampArmPoseOffset(rightUpperArm);
        _armPoseRightLowerArm = ClampArmPoseOffset(rightLowerArm);
        _armPoseHead = ClampHeadPoseOffset(head);
        ApplyArmPoseOffsets();
    }

    void ApplyArmPoseOffsets()
    {
        // With no adjuster this does nothing; the stored offsets are applied on a later call.
        if (_armPoseAdjuster == null)
        {
            return;
        }

        _armPoseAdjuster.Configure(_armPoseLeftUpperArm, _armPoseLeftLowerArm, _armPoseRightUpperArm, _armPoseRightLowerArm, _armPoseHead);
    }

    /// <summary>
    /// Saves the live framing, rotation and pose for the current preset and copies them to all
    /// other presets of the character. With resetToDefault it first restores the preset defaults,
    /// zero yaw, default pitch and zero pose offsets.
    /// </summary>
    public void SaveUpperBodyOffsetForExternal(bool resetToDefault)
    {
        // Needs both a preset and a character key, since saved states are keyed by them.
        if (_currentPreset == null || string.IsNullOrWhiteSpace(_currentCharacterKey))
        {
            return;
        }

        RefreshCurrentPresetState(createIfMissing: true);
        if (_currentPresetState == null)
        {
            return;
        }

        _currentPresetState.presetLabel = _currentPreset.Label;
        // A reset clears the override flag, so the status text reports default values.
        _currentPresetState.hasUpperBodyOffsetOverride = !resetToDefault;

        if (resetToDefault)
        {
            // The current preset's defaults are clamped like user input.
            upperBodyVerticalBias = ClampUpperBodyVerticalBias(_currentPreset.DefaultUpperBodyVerticalBias);
            upperBodyHorizontalBias = ClampUpperBodyHorizontalBias(_currentPreset.DefaultUpperBodyHorizontalBias);
            upperBodyScale = ClampUpperBodyScale(_currentPreset.DefaultUpperBodyScale);
            _characterYaw = 0f;
            _characterPitch = DefaultCharacterPitch;
            _armPoseLeftUpperArm = Vector3.zero;
            _armPoseLeftLowerArm = Vector3.zero;
            _armPoseRightUpperArm = Vector3.zero;
            _armPoseRightLowerArm = Vector3.zero;
            _armPoseHead = Vector3.zero;
        }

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
        // Runs after the current state is saved; the helper skips the current preset, so it is not
        // written twice.
        ApplyCurrentFramingToAllPresets(resetToDefault);
        // Reloaded without creating, so the cached state reflects what was just saved.
        RefreshCurrentPresetState(createIfMissing: false);

        // Only a reset changed the live values here; otherwise they were already applied by the
        // preview calls.
        if (resetToDefault)
        {
            ReframePreviewCamera();
            ApplyCharacterYaw();
            ApplyArmPoseOffsets();
        }

        StorePreviewTuningValues();
        RefreshUpperBodyOffsetInputs();
        RefreshPresetSaveStatus();
        RebuildGeneratedVideoRows();
    }

    /// <summary>
    /// Writes the same framing into the stored state of every other resolved preset and saves them
    /// all in one batch. It reuses each preset's existing state, matched by id ignoring case, or
    /// creates a new one.
    /// </summary>
    void ApplyCurrentFramingToAllPresets(bool resetToDefault)
    {
        if (string.IsNullOrWhiteSpace(_currentCharacterKey) || _resolvedPresets.Count == 0)
        {
            return;
        }

        var existingStates = RM_MeshySave.GetStreamingPresetStatesForCharacter(_currentCharacterKey);
        var changedStates = new List<RM_MeshySave.StreamingPresetState>();
        string currentPresetId = _currentPreset != null ? _currentPreset.Id : string.Empty;

        foreach (var preset in _resolvedPresets)
        {
            if (preset == null || string.IsNullOrWhiteSpace(preset.Id) || string.Equals(preset.Id, currentPresetId, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var state = existingStates.FirstOrDefault(x => x != null && string.Equals(x.presetId, preset.Id, StringComparison.OrdinalIgnoreCase))
                   ?? new RM_MeshySave.StreamingPresetState
                   {
                       characterKey = _currentCharacterKey,
                       presetId = preset.Id
                   };

            state.presetLabel = preset.Label;
            state.hasUpperBodyOffsetOverride = !resetToDefault;
            // On reset each preset gets its own defaults rather than the current preset's, so each
            // background keeps its own default framing.
            state.upperBodyVerticalBias = resetToDefault ? preset.DefaultUpperBodyVerticalBias : upperBodyVerticalBias;
            state.upperBodyHorizontalBias = resetToDefault ? preset.DefaultUpperBodyHorizontalBias : upperBodyHorizontalBias;
            state.upperBodyScale = resetToDefault ? preset.DefaultUpperBodyScale : upperBodyScale;
            state.characterYaw = resetToDefault ? 0f : _characterYaw;
            state.characterPitch = resetToDefault ? DefaultCharacterPitch : _characterPitch;
            state.armPoseLeftUpperArm = resetToDefault ? Vector3.zero : _armPoseLeftUpperArm;
            state.armPoseLeftLowerArm = resetToDefault ? Vector3.zero : _armPoseLeftLowerArm;
            state.armPoseRightUpperArm = resetToDefault ? Vector3.zero : _armPoseRightUpperArm;
            state.armPoseRightLowerArm = resetToDefault ? Vector3.zero : _armPoseRightLowerArm;
            state.armPoseHead = resetToDefault ? Vector3.zero : _armPoseHead;
            changedStates.Add(state);
        }

        // Nothing is saved or logged when no other preset with an id exists.
        if (changedStates.Count == 0)
        {
            return;
        }

        RM_MeshySave.SaveStreamingPresetStatesBatch(changedStates);
        Debug.Log($"[AITuberStreaming] キャラ位置を全背景プリセットへ適用しました。key={_currentCharacterKey} presets={changedStates.Count} reset={resetToDefault}");
    }

    /// <summary>
    /// Discards unsaved preview edits by reapplying the current preset's framing, passing whether a
    /// character is loaded.
    /// </summary>
    public void ResetUpperBodyOffsetPreviewForExternal()
    {
        ApplyCurrentPresetFraming(_loadedCharacter != null);
        RefreshUpperBodyOffsetInputs();
        RefreshPresetSaveStatus();
    }

    public IReadOnlyList<RM_MeshySave.StreamingGeneratedVideo> GetCurrentGeneratedVideos()
    {
        // The cast binds before ??, so a missing state or list yields an empty array rather than
        // null.
        return (IReadOnlyList<RM_MeshySave.StreamingGeneratedVideo>)_currentPresetState?.generatedVideos ?? Array.Empty<RM_MeshySave.StreamingGeneratedVideo>();
    }

    public bool HasCurrentGeneratedVideos()
    {
        var videos = GetCurrentGeneratedVideos();
        // True only when at least one entry is non-null.
        return videos != null && videos.Any(x => x != null);
    }

    /// <summary>
    /// Shorthand for an idle-usage request: localized idle label, no custom text or dialogue, no
    /// lip sync, 5 seconds, no client id or source frame, and an opaque background.
    /// </summary>
    public RM_MeshySave.StreamingGeneratedVideo SaveVideoGenerationRequestForExternal(string motionPrompt)
    {
        return SaveVideoGenerationRequestForExternal(
            motionPrompt,
            "idle",
            RM_Loc.T("待機状態"),
            string.Empty,
            string.Empty,
            false,
            5,
            string.Empty,
            string.Empty,
            transparentBackground: false);
    }

    public RM_MeshySave.StreamingGeneratedVideo SaveVideoGenerationRequestForExternal(
        string motionPrompt,
        string usageId,
        string usageLabel,
        string usageCustomText,
        string dialogueText,
        bool lipSync,
        int durationSec,
        string clientVideoId,
        string sourceFramePath,
        bool transparentBackground = false)
    {
        // Returns null instead of saving when no preset or character is selected, so callers must
        // check the result.
        if (_currentPreset == null || string.IsNullOrWhiteSpace(_currentCharacterKey))
        {
            return null;
        }

        // Saved with status Pending under the current character and preset.
        var video = RM_MeshySave.AddStreamingGeneratedVideo(_currentCharacterKey, _currentPreset.Id, _currentPreset.Label, motionPrompt, null, status: "Pending",
            id: clientVideoId, usageId: usageId, usageLabel: usageLabel, usageCustomText: usageCustomText, dialogueText: dialogueText,
            lipSync: lipSync, durationSec: durationSec, sourceFramePath: sourceFramePath, transparentBackground: transparentBackground);
        // Refreshed with creation allowed, so the new record appears in the cached state before
        // the rows rebuild.
        RefreshCurrentPresetState(createIfMissing: true);
        RefreshPresetSaveStatus();
        RebuildGeneratedVideoRows();
        LogShortVideoAutoPlayback("video request saved. " + DescribeShortVideo(video) + " key=" + ShortVideoValue(_currentCharacterKey) + " preset=" + ShortVideoValue(_currentPreset?.Id));
        return video;
    }

    /// <summary>
    /// Writes the given video's fields under the current character and preset, then returns the
    /// record from the save layer rather than the argument.
    /// </summary>
    public RM_MeshySave.StreamingGeneratedVideo UpsertGeneratedVideoForExternal(RM_MeshySave.StreamingGeneratedVideo video)
    {
        if (_currentPreset == null || string.IsNullOrWhiteSpace(_currentCharacterKey) || video == null)
        {
            return null;
        }

        var saved = RM_MeshySave.UpsertStreamingGeneratedVideo(
            _currentCharacterKey,
            _currentPreset.Id,
            _currentPreset.Label,
            video.id,
            video.label,
            video.motionPrompt,
            video.usageId,
            video.usageLabel,
            video.usageCustomText,
            video.dialogueText,
            video.durationSec,
            video.videoPath,
            video.remoteVideoUrl,
            video.dialogueAudioPath,
            video.remoteDialogueAudioUrl,
            video.thumbnailPath,
            video.sourceFramePath,
            video.backendJobId,
            video.provider,
            video.providerTaskId,
            video.status,
            video.lipSync,
            stageLabel: video.stageLabel);
        RefreshCurrentPresetState(createIfMissing: true);
        RefreshPresetSaveStatus();
        RebuildGeneratedVideoRows();
        LogShortVideoAutoPlayback("video upserted. " + DescribeShortVideo(saved) + " key=" + ShortVideoValue(_currentCharacterKey) + " preset=" + ShortVideoValue(_currentPreset?.Id));
        return saved;
    }

    /// <summary>
    /// Returns false and logs a warning without touching storage when the preset, character key or
    /// video id is missing.
    /// </summary>
    public bool DeleteGeneratedVideoForExternal(string videoId)
    {
        if (_currentPreset == null || string.IsNullOrWhiteSpace(_currentCharacterKey) || string.IsNullOrWhiteSpace(videoId))
        {
            Debug.LogWarning($"[AITuberStreaming] DeleteGeneratedVideoForExternal skipped. key={_currentCharacterKey} preset={_currentPreset?.Id} videoId={videoId}");
            return false;
        }

        bool deleted = RM_MeshySave.DeleteStreamingGeneratedVideo(_currentCharacterKey, _currentPreset.Id, videoId);
        Debug.Log($"[AITuberStreaming] DeleteGeneratedVideoForExternal result={deleted} key={_currentCharacterKey} preset={_currentPreset.Id} videoId={videoId}");
        // State and rows refresh even when nothing was deleted.
        RefreshCurrentPresetState(createIfMissing: true);
        RefreshPresetSaveStatus();
        RebuildGeneratedVideoRows();
        return deleted;
    }

    /// <summary>
    /// Fills the three slots with the localized preset label, the saved-or-default framing text and
    /// the video count. For example, a saved override with 3 videos gives the label, the
    /// saved-position text and 3.
    /// </summary>
    public string BuildPresetStatusForExternal()
    {
        if (_currentPreset == null)
        {
            return RM_Loc.T("背景プリセット未選択");
        }

        // Null entries in the list are counted too.
        int generatedVideoCount = _currentPresetState?.generatedVideos?.Count ?? 0;
        string framingText = _currentPresetState != null && _currentPresetState.hasUpperBodyOffsetOverride
            ? RM_Loc.T("位置: 保存値")
            : RM_Loc.T("位置: 既定値");
        return RM_Loc.T("{0} / {1} / 動画 {2} 件", RM_Loc.T(_currentPreset.Label), framingText, generatedVideoCount);
    }

    /// <summary>
    /// Idle alone does not mark short-video activity; the thinking, speaking and chat calls do.
    /// </summary>
    public void NotifyStreamingBodyMotionIdle(string emotionKey = null)
    {
        bodyMotionController?.NotifyIdle(emotionKey);
    }

    public void NotifyStreamingBodyMotionThinking(string emotionKey = null)
    {
        MarkShortVideoActivity();
        bodyMotionController?.NotifyThinking(emotionKey);
    }

    public void NotifyStreamingBodyMotionSpeaking(string emotionKey)
    {
        MarkShortVideoActivity();
        bodyMotionController?.NotifySpeaking(emotionKey);
    }

    public void NotifyStreamingChatActivity()
    {
        MarkShortVideoActivity();
    }

    /// <summary>
    /// The texts and emotion key are not used here; only activity is marked.
    /// </summary>
    public void NotifyStreamingChatResponse(string userText, string assistantText, string emotionKey)
    {
        MarkShortVideoActivity();
    }

    /// <summary>
    /// Tries three cached options in order: the exact key, then its closed-mouth lip-sync key when
    /// that differs, then "neutral" only if the key's base family is the default lip-sync family.
    /// False means nothing was applied and the caller must load.
    /// </summary>
    public bool TryApplyExpressionKey(string expressionKey)
    {
        if (_currentFacePatch == null || string.IsNullOrWhiteSpace(expressionKey))
        {
            return false;
        }

        if (_currentFacePatch.TryApplyCachedExpressionImmediately(expressionKey))
        {
            return true;
        }

        string closedMouthExpressionKey = _currentFacePatch.GetLipSyncCloseExpressionKey(expressionKey);
        if (!string.Equals(closedMouthExpressionKey, expressionKey, StringComparison.OrdinalIgnoreCase) &&
            _currentFacePatch.TryApplyCachedExpressionImmediately(closedMouthExpressionKey))
        {
            return true;
        }

        return string.Equals(
                   _currentFacePatch.ResolveLipSyncBaseExpressionKey(expressionKey),
                   _currentFacePatch.DefaultLipSyncExpressionKey,
                   StringComparison.OrdinalIgnoreCase)
               && _currentFacePatch.TryApplyCachedExpressionImmediately("neutral");
    }

    /// <summary>予約済みの表情読込要求を取り消す。</summary>
    public void CancelPendingExpressionRequest()
    {
        // Clearing the key also stops the duplicate-load check in RequestExpressionKey from
        // matching a cancelled request.
        _expressionLazyLoadCts?.Cancel();
        _loadingExpressionKey = string.Empty;
    }

    /// <summary>
    /// 直近に適用した表情ファミリーを最大 2 件まで保持し、あふれた古いファミリーはメモリから外す。
    /// </summary>
    void RetainRecentExpression(RM_FacePatchController facePatch, string expressionKey)
    {
        // A different face patch starts a fresh list; the families tracked for the old patch are
        // dropped without eviction.
        if (facePatch != _retainedExpressionFacePatch)
        {
            _recentExpressionFamilies.Clear();
            _retainedExpressionFacePatch = facePatch;
        }

        string family = facePatch.ResolveLipSyncBaseExpressionKey(expressionKey);
        // The default family is never tracked, so it is never evicted.
        if (string.Equals(family, facePatch.DefaultLipSyncExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // Moving a family to the end keeps the list in recent-use order. With [A, B], applying A
        // gives [B, A]; applying C next gives [B, A, C], and B is evicted.
        _recentExpressionFamilies.RemoveAll(key => string.Equals(key, family, StringComparison.OrdinalIgnoreCase));
        _recentExpressionFamilies.Add(family);
        while (_recentExpressionFamilies.Count > 2)
        {
            string evicted = _recentExpressionFamilies[0];
            _recentExpressionFamilies.RemoveAt(0);
            facePatch.EvictExpressionFamilyFromMemory(evicted);
        }
    }

    /// <summary>
    /// Both events carry the requested key; Applied is raised synchronously in RequestExpressionKey
    /// when a cached variant is used.
    /// </summary>
    public event Action<string> ExpressionKeyApplied;
    public event Action<string> ExpressionKeyApplyFailed;

    /// <summary>
    /// 指定した表情を適用する。未ロードの差分は裏で読み込み、読み込みが完了次第切り替えます。
    /// </summary>
    public void RequestExpressionKey(string expressionKey)
    {
        if (_currentFacePatch == null || string.IsNullOrWhiteSpace(expressionKey))
        {
            return;
        }

        // 同じキーの読込が進行中なら、そのままにする。
        if (_expressionLazyLoadCts != null &&
            !_expressionLazyLoadCts.IsCancellationRequested &&
            string.Equals(_loadingExpressionKey, expressionKey, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // 先行して予約中の別キーを取り消す。
        CancelPendingExpressionRequest();

        // Runs after the cancel, so an earlier pending load does not later switch away from the
        // expression applied now.
        bool applied = TryApplyExpressionKey(expressionKey);
        if (applied)
        {
            RetainRecentExpression(_currentFacePatch, expressionKey);
            ExpressionKeyApplied?.Invoke(expressionKey);

            // 口パク差分が未ロードで、クラウドから取れるときは裏で読み込む。
            if (_cloudExpressions != null &&
                _currentFacePatch.HasMissingLipSyncVariants(_currentFacePatch.ResolveLipSyncBaseExpressionKey(expressionKey)))
            {
                // Even after a successful apply, missing lip-sync variants are fetched in the
                // background when a cloud source exists.
                LazyLoadAndApplyExpressionAsync(expressionKey).Forget();
            }

            return;
        }

        // 未キャッシュの表情は裏でロードしてから適用する。
        LazyLoadAndApplyExpressionAsync(expressionKey).Forget();
    }
}
