/*
 * Drives a streaming preview: it switches the shown character, lazily loads expression images for
 * lip sync, tracks short-video activity and idle-video ids, and captures stills of the preview.
 * Expression loading runs in one slot: each request cancels the previous one through the shared
 * _expressionLazyLoadCts, loads the priority mouth shapes, applies the expression and then loads
 * the remaining shapes, and switching characters cancels it as well. Each capture points a camera
 * at a temporary render texture and restores previewCamera and RenderTexture.active in a finally
 * block. The preview-frame capture first composites the frame's layers offscreen and falls back to
 * reading the screen when that fails or comes out blank.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using Newtonsoft.Json;

public sealed partial class RM_AituberStreamingUi : MonoBehaviour
{
    /// <summary>
    /// Loads and applies one expression in stages and reports the outcome through
    /// ExpressionKeyApplied or ExpressionKeyApplyFailed. The face patch and catalog are copied into
    /// locals at the start, so every later check against _currentFacePatch can tell whether the
    /// character changed while an await was pending. If it changed, the method returns quietly
    /// without firing either event.
    /// </summary>
    private async Cysharp.Threading.Tasks.UniTaskVoid LazyLoadAndApplyExpressionAsync(string expressionKey)
    {
        // Only one lazy load may be in flight: the older call is cancelled here, and its own
        // finally block later sees that it no longer owns the field and leaves the shared state
        // alone.
        if (_expressionLazyLoadCts != null)
        {
            _expressionLazyLoadCts.Cancel();
            _expressionLazyLoadCts.Dispose();
        }

        // Linking to the destroy token also stops the load when this component is destroyed.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(
            this.GetCancellationTokenOnDestroy());
        _expressionLazyLoadCts = cts;
        // A newer request for the same key reads this value in the older call's finally block to
        // skip eviction of the family it still needs.
        _loadingExpressionKey = expressionKey;
        var ct = cts.Token;
        var facePatch = _currentFacePatch;
        var catalog = _cloudExpressions;
        // Mouth-shape variants are stored per base family, so the requested key is reduced to its
        // family before any loading.
        var familyKey = facePatch.ResolveLipSyncBaseExpressionKey(expressionKey);

        try
        {
            // The catalog is used only while it still belongs to the snapshotted face patch. A
            // character switch sets _cloudExpressions to null, so later loads skip the cloud
            // import.
            if (catalog != null && catalog.MatchesFacePatch(facePatch))
                await catalog.ImportMouthShapesAsync(familyKey, PriorityLazyLoadMouthKeys, ct);
            // The first batch holds only the priority mouth shapes, so the face can change
            // quickly. The remaining shapes load after the expression is shown.
            var firstBatchCount = await facePatch.LoadSpecificLipSyncVariantsAsync(familyKey, PriorityLazyLoadMouthKeys, ct);
            ct.ThrowIfCancellationRequested();

            if (facePatch == null || facePatch != _currentFacePatch)
                return;

            // The fast path needs at least one loaded variant, and either the closed-mouth variant
            // or the "a" variant must already apply from cache. The || stops at the first variant
            // that works.
            var useCached =
                (firstBatchCount > 0 &&
                 (facePatch.TryApplyCachedExpressionImmediately(facePatch.GetLipSyncCloseExpressionKey(familyKey)) ||
                  facePatch.TryApplyCachedExpressionImmediately(facePatch.GetLipSyncVariantExpressionKey(familyKey, "a"))));
            // Fallback path: import the whole family from the catalog and show it, but only if its
            // cache exists after the import.
            if (!useCached && catalog != null && catalog.MatchesFacePatch(facePatch))
            {
                await catalog.ImportAsync(familyKey, ct);
                ct.ThrowIfCancellationRequested();
                if (facePatch == null || facePatch != _currentFacePatch)
                    return;
                if (facePatch.HasExpressionCache(familyKey))
                    useCached = await facePatch.ShowExpressionAsync(familyKey, ct);
            }

            ct.ThrowIfCancellationRequested();
            if (facePatch == null || facePatch != _currentFacePatch)
                return;

            // Reaching here without useCached means neither path could show the expression, so
            // failure is reported once and the remaining shapes are not loaded.
            if (!useCached)
            {
                LogLipSyncWarning($"[AITuberLipSync] 遅延ロードで表情を適用できませんでした key={expressionKey}");
                ExpressionKeyApplyFailed?.Invoke(expressionKey);
                return;
            }

            // The family is recorded as recent before the event fires. The finally block reads
            // that record and will not evict a recent family on a later cancel.
            RetainRecentExpression(facePatch, expressionKey);
            ExpressionKeyApplied?.Invoke(expressionKey);

            // The rest of the mouth shapes load only after success. A cancel during this stage
            // goes to the finally block, which may evict the family.
            if (catalog != null && catalog.MatchesFacePatch(facePatch))
                await catalog.ImportMouthShapesAsync(familyKey, RestLazyLoadMouthKeys, ct);
            await facePatch.LoadSpecificLipSyncVariantsAsync(familyKey, RestLazyLoadMouthKeys, ct);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Only the exception type is logged. The failure event fires only if the same face
            // patch is still active, so a stale load cannot report against a newer character.
            Debug.LogWarning("[CloudExpression] import_failed type=" + ex.GetType().Name);
            if (facePatch != null && facePatch == _currentFacePatch)
                ExpressionKeyApplyFailed?.Invoke(expressionKey);
        }
        finally
        {
            // After a cancel, the half-loaded family is freed from memory unless it is still
            // needed: recently used, the default lip-sync family, the family now on the face, or
            // the key a newer request is loading.
            if (ct.IsCancellationRequested
                && facePatch != null
                && facePatch == _currentFacePatch
                && !_recentExpressionFamilies.Contains(familyKey)
                && !string.Equals(familyKey, facePatch.DefaultLipSyncExpressionKey, StringComparison.Ordinal)
                && !string.Equals(familyKey, facePatch.ResolveLipSyncBaseExpressionKey(facePatch.CurrentExpressionKey), StringComparison.Ordinal)
                && !string.Equals(_loadingExpressionKey, expressionKey, StringComparison.Ordinal))
            {
                facePatch.EvictExpressionFamilyFromMemory(familyKey);
            }
            // Shared fields are cleared only by the call that still owns them. A superseded call
            // leaves the newer call's token source and key untouched.
            if (_expressionLazyLoadCts == cts)
            {
                _expressionLazyLoadCts = null;
                _loadingExpressionKey = string.Empty;
            }
            cts.Dispose();
        }
    }

    /// <summary>
    /// Counts as activity for the short-video logic without requesting a video.
    /// </summary>
    public void NotifyConversationActivity()
    {
        MarkShortVideoActivity();
    }

    /// <summary>
    /// Activity is marked even when playback is disabled or the id is blank; only the playback
    /// request is skipped.
    /// </summary>
    public void NotifyLlmSelectedVideo(string videoId, string spokenText = null)
    {
        MarkShortVideoActivity();
        if (!enableShortVideoAutoPlayback || string.IsNullOrWhiteSpace(videoId))
        {
            return;
        }

        // Each accepted call takes the next version number and passes it to the player, so
        // overlapping requests stay ordered by version.
        var requestVersion = ++_responseShortVideoRequestVersion;
        PlayChatResponseShortVideoWhenReadyAsync(
            videoId,
            spokenText ?? string.Empty,
            requestVersion).Forget();
    }

    /// <summary>
    /// A null argument marks the ids as unclassified. An empty sequence marks them as classified
    /// with no idle videos. Ids are trimmed and blank ones are dropped.
    /// </summary>
    public void SetIdleShortVideoIds(IEnumerable<string> videoIds)
    {
        _idleShortVideoIds.Clear();
        _hasIdleShortVideoClassification = videoIds != null;
        if (videoIds != null)
        {
            foreach (var videoId in videoIds)
            {
                if (!string.IsNullOrWhiteSpace(videoId))
                {
                    _idleShortVideoIds.Add(videoId.Trim());
                }
            }
        }

        LogShortVideoAutoPlayback($"idle classification updated by llm. classified={_hasIdleShortVideoClassification} ids={(_idleShortVideoIds.Count > 0 ? string.Join(",", _idleShortVideoIds) : "none")}");
    }

    /// <summary>
    /// Returns the live field, not a copy, so a later SetIdleShortVideoIds call clears and refills
    /// what callers hold.
    /// </summary>
    public IReadOnlyCollection<string> IdleShortVideoIds => _idleShortVideoIds;

    /// <summary>
    /// Returns false for a null character or a missing model file, and true once LoadCharacterAsync
    /// has finished. Whether a model actually loaded shows in _loadedCharacter.
    /// </summary>
    public async UniTask<bool> LoadCreatedCharacterForExternalAsync(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null)
        {
            SetStatus(RM_Loc.T("配信プレビューに読み込むキャラがありません。"));
            SetSideStatus(RM_Loc.T("モデル未選択"));
            return false;
        }

        // 新しいキャラに切り替えるときは、画像表情のクラウド読み込みも止める。
        _expressionLazyLoadCts?.Cancel();
        // Setting the catalog to null makes any still-running lazy load skip further cloud
        // imports.
        _cloudExpressions = null;
        _currentCharacter = character;
        _currentCharacterKey = RM_MeshySave.BuildCreatedCharacterKey(character);
        var savedPresetId = RM_MeshySave.LoadLastStreamingPresetSelection(_currentCharacterKey);
        // The preset saved for this character is reselected only when it differs from the current
        // one, which avoids a redundant switch.
        if (!string.IsNullOrWhiteSpace(savedPresetId) &&
            (_currentPreset == null ||
             !string.Equals(_currentPreset.Id, savedPresetId, StringComparison.Ordinal)))
        {
            SelectStreamingPreset(savedPresetId, false);
        }
        RefreshCurrentPresetState(true);
        ApplyCurrentPresetFraming(false);
        RefreshPresetSaveStatus();
        RebuildGeneratedVideoRows();
        LogShortVideoAutoPlayback($"character assigned. key={ShortVideoValue(_currentCharacterKey)} preset={ShortVideoValue(_currentPreset?.Id)} currentPresetVideos={GetCurrentGeneratedVideos().Count}");

        var title = BuildCharacterTitle(character);
        SetCharacterName(title);
        SetStatus(RM_Loc.T("配信キャラ「{0}」を読み込んでいます。", title));
        SetSideStatus(RM_Loc.T("モデルロード中"));

        var characterPath = ResolveCharacterPath(character);
        // By this point the current character, key and preset have already been switched, so a
        // missing file leaves them pointing at the new character.
        if (string.IsNullOrWhiteSpace(characterPath) || !File.Exists(characterPath))
        {
            SetStatus(RM_Loc.T("モデルファイルが見つかりません: {0}", characterPath));
            SetSideStatus(RM_Loc.T("モデルなし"));
            return false;
        }

        await LoadCharacterAsync(character, characterPath);
        // Framing is applied again now that a model may exist. The argument reports whether
        // loading produced one.
        ApplyCurrentPresetFraming(_loadedCharacter != null);
        RefreshExternalPreviewRender();

        SetStatus(RM_Loc.T("配信キャラ「{0}」をロードしました。", title));
        OfferRigRetryIfNeeded(character);
        SetSideStatus(_animator != null ? RM_Loc.T("既定モーション再生中") : RM_Loc.T("モデル表示中 / モーション未適用"));
        Debug.Log("[AITuberStreaming] External character loaded. key=" + _currentCharacterKey +
                  " rigFbx=" + ResolveRuntimeFbxPath(character) +
                  " animator=" + (_animator != null ? _animator.name : "none") +
                  " controller=" + (defaultAnimatorController != null ? defaultAnimatorController.name : "none"));
        LogShortVideoAutoPlayback($"character load completed. loaded={_loadedCharacter != null} animator={_animator != null} key={ShortVideoValue(_currentCharacterKey)} preset={ShortVideoValue(_currentPreset?.Id)} nextIdleAt={_nextIdleShortVideoAt.ToString("0.00", CultureInfo.InvariantCulture)}");
        // The identity-shot upload is not awaited, so the method returns while it may still be
        // running.
        RM_CharacterIdentityShot.EnsureUploadedAsync(this, character).Forget();
        return true;
    }

    /// <summary>
    /// Renders the character head-on at half the capture frame size and returns PNG bytes. It
    /// returns null when there is no camera or character, or when rendering fails. For example, a
    /// 1920x1080 capture frame gives a 960x540 shot. The clamps keep each side between 16 and 1920
    /// wide and 9 and 1080 high.
    /// </summary>
    public byte[] CaptureIdentityShotPng()
    {
        if (previewCamera == null || _loadedCharacter == null)
            return null;
        var width = Mathf.Clamp(captureFrameWidth / 2, 16, 1920);
        var height = Mathf.Clamp(captureFrameHeight / 2, 9, 1080);
        var previousTarget = previewCamera.targetTexture;
        var previousActiveTarget = RenderTexture.active;
        var previousClearFlags = previewCamera.clearFlags;
        var previousBackground = previewCamera.backgroundColor;
        var previousYaw = _characterYaw;
        var previousPitch = _characterPitch;
        RenderTexture rt = null;
        Texture2D texture = null;
        byte[] png = null;
        try
        {
            rt = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32) { name = "AITuberIdentityShotRT", antiAliasing = 4 };
            rt.Create();
            // Yaw and pitch are zeroed so the shot faces the camera. The finally block restores
            // the user's rotation and applies it again.
            _characterYaw = 0f;
            _characterPitch = 0f;
            ApplyCharacterYaw();
            previewCamera.targetTexture = rt;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            // The solid transparent background leaves only the character opaque in the PNG.
            previewCamera.backgroundColor = transparentPreviewBackground;
            WithIdleAtCrossfadePose(() => previewCamera.Render());
            RenderTexture.active = rt;
            texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            texture.Apply(false, false);
            png = texture.EncodeToPNG();
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[AITuberStreaming] Identity shot capture failed: {ex.Message}");
        }
        finally
        {
            previewCamera.targetTexture = previousTarget;
            previewCamera.clearFlags = previousClearFlags;
            previewCamera.backgroundColor = previousBackground;
            RenderTexture.active = previousActiveTarget;
            _characterYaw = previousYaw;
            _characterPitch = previousPitch;
            ApplyCharacterYaw();
            if (rt != null)
            {
                rt.Release();
                Destroy(rt);
            }
            if (texture != null)
                Destroy(texture);
            // Restoring the camera fields alone is not the last step: the transparent preview
            // background setup is applied again afterwards.
            ConfigurePreviewCameraTransparentBackground();
        }
        return png;
    }

    [ContextMenu("Capture Preview Camera Green PNG")]
    public void CapturePreviewCameraGreenPng()
    {
        var filePath = CaptureGreenScreenCharacterFramePng();
        if (!string.IsNullOrWhiteSpace(filePath))
        {
            Debug.Log("[AITuberStreaming] Green background capture saved: " + filePath);
        }
    }

    /// <summary>
    /// Renders the character over captureGreenBackground at full capture size and writes a PNG
    /// under persistentDataPath. It returns the file path, or an empty string when there is no
    /// camera or the capture fails.
    /// </summary>
    public string CaptureGreenScreenCharacterFramePng()
    {
        if (previewCamera == null)
        {
            Debug.LogWarning("[AITuberStreaming] Preview camera is not assigned.");
            return string.Empty;
        }

        var width = Mathf.Max(16, captureFrameWidth);
        var height = Mathf.Max(9, captureFrameHeight);
        var previousTarget = previewCamera.targetTexture;
        var previousActiveTarget = RenderTexture.active;
        var previousClearFlags = previewCamera.clearFlags;
        var previousBackground = previewCamera.backgroundColor;
        RenderTexture captureTexture = null;
        Texture2D captureImage = null;
        var filePath = string.Empty;
        try
        {
            captureTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "AITuberStreamingGreenCaptureRT",
                antiAliasing = 4
            };
            captureTexture.Create();
            previewCamera.targetTexture = captureTexture;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            previewCamera.backgroundColor = captureGreenBackground;
            WithIdleAtCrossfadePose(() => previewCamera.Render());
            RenderTexture.active = captureTexture;

            captureImage = new Texture2D(width, height, TextureFormat.RGBA32, false);
            captureImage.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            captureImage.Apply(false, false);

            var outputDirectory = Path.Combine(Application.persistentDataPath, "meshy", "streaming_captures");
            Directory.CreateDirectory(outputDirectory);
            // The timestamp has one-second resolution, so two captures in the same second get the
            // same name and the later write replaces the file.
            var fileName = $"streaming_green_{DateTime.Now:yyyyMMdd_HHmmss}.png";
            var outputPath = Path.Combine(outputDirectory, fileName);
            File.WriteAllBytes(outputPath, captureImage.EncodeToPNG());
            filePath = outputPath;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[AITuberStreaming] Green background capture failed: {ex.Message}");
        }
        finally
        {
            previewCamera.targetTexture = previousTarget;
            previewCamera.clearFlags = previousClearFlags;
            previewCamera.backgroundColor = previousBackground;
            RenderTexture.active = previousActiveTarget;
            if (captureTexture != null)
            {
                captureTexture.Release();
                Destroy(captureTexture);
            }
            if (captureImage != null)
            {
                Destroy(captureImage);
            }
            ConfigurePreviewCameraTransparentBackground();
        }

        return filePath;
    }

    [ContextMenu("Capture Preview Frame PNG")]
    public void CapturePreviewFramePng()
    {
        CapturePreviewFramePngForContextMenuAsync().Forget();
    }

    async UniTaskVoid CapturePreviewFramePngForContextMenuAsync()
    {
        await CapturePreviewFramePngAsync();
    }

    /// <summary>
    /// Tries the offscreen composite first. It uses the screen readback only when the composite
    /// returns no path or the file is absent, for example because the composite came out blank.
    /// </summary>
    public async UniTask<string> CapturePreviewFramePngAsync()
    {
        var filePath = CapturePreviewFrameCompositePng();
        if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
            return filePath;
        return await CapturePreviewFrameFromScreenAsync();
    }

    /// <summary>
    /// Rebuilds the preview frame offscreen: each visible layer becomes a SpriteRenderer under a
    /// temporary root, and an orthographic camera renders them to a texture. Every temporary object
    /// and asset is destroyed in the finally block, and an empty result lets the caller fall back.
    /// </summary>
    string CapturePreviewFrameCompositePng()
    {
        var width = Mathf.Max(16, captureFrameWidth);
        var height = Mathf.Max(9, captureFrameHeight);
        var previousActiveTarget = RenderTexture.active;
        var previousCameraTarget = previewCamera != null ? previewCamera.targetTexture : null;
        var previousClearFlags = previewCamera != null ? previewCamera.clearFlags : CameraClearFlags.SolidColor;
        var previousBackground = previewCamera != null ? previewCamera.backgroundColor : Color.clear;
        RenderTexture captureTexture = null;
        GameObject captureRoot = null;
        Texture2D captureImage = null;
        // Textures and sprites made for the live-preview layer are collected here, so the finally
        // block can destroy them whatever path the method takes.
        var ownedAssets = new List<UnityEngine.Object>();
        try
        {
            captureTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "AITuberStreamingFrameCompositeRT",
                antiAliasing = 1
            };
            captureTexture.Create();

            captureRoot = new GameObject("PreviewFrameCaptureRoot");
            // The root is placed far below the scene, and the capture camera is its child. Sprite
            // positions therefore stay in the root's local pixel space.
            captureRoot.transform.position = new Vector3(0f, -10000f, 0f);
            var captureCamera = new GameObject("CaptureCamera").AddComponent<Camera>();
            captureCamera.transform.SetParent(captureRoot.transform, false);
            // With the camera at half width and half height and orthographicSize at half the
            // height, one world unit equals one output pixel. For 1920x1080 the camera sits at
            // (960, 540) and sees x 0..1920 and y 0..1080.
            captureCamera.transform.localPosition = new Vector3(width * 0.5f, height * 0.5f, -100f);
            captureCamera.clearFlags = CameraClearFlags.SolidColor;
            captureCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            captureCamera.orthographic = true;
            captureCamera.orthographicSize = height * 0.5f;
            captureCamera.nearClipPlane = 0.1f;
            captureCamera.farClipPlane = 300f;
            // This camera renders only layer 30, so the capture sprites appear only when
            // CaptureSpriteLayer is that layer.
            captureCamera.cullingMask = 1 << 30;
            captureCamera.targetTexture = captureTexture;

            // The frame keeps the preview texture's aspect inside the output, with 16:9 used when
            // the preview height is not positive.
            var previewAspect = previewTextureHeight > 0
                ? previewTextureWidth / (float)previewTextureHeight
                : 16f / 9f;
            var captureFrameRect = FitRectInside(new Rect(0f, 0f, width, height), previewAspect);
            // The sorting order increases only for layers that are actually drawn, so later layers
            // in the list render over earlier ones.
            var layerIndex = 0;
            foreach (var layer in ResolvePreviewFrameLayers())
            {
                if (layer == null || !layer.Visible)
                    continue;
                switch (layer.Kind)
                {
                    case RM_AituberStreamingPresetCatalog.PreviewLayerKind.Image:
                        if (layer.Sprite == null)
                            continue;
                        var layerRect = CalculateLayerCaptureRect(layer, captureFrameRect);
                        CreateCaptureSpriteRenderer(captureRoot.transform, layer.Sprite, layer.Color, layerRect, layerIndex++);
                        break;
                    case RM_AituberStreamingPresetCatalog.PreviewLayerKind.LivePreview:
                        // The live character render is made at the frame rect's own size, rounded
                        // and at least 16x9, so it maps one to one onto that rect.
                        var liveSprite = CreateLivePreviewCaptureSprite(
                            Mathf.Max(16, Mathf.RoundToInt(captureFrameRect.width)),
                            Mathf.Max(9, Mathf.RoundToInt(captureFrameRect.height)),
                            ownedAssets);
                        if (liveSprite != null)
                            CreateCaptureSpriteRenderer(captureRoot.transform, liveSprite, Color.white, captureFrameRect, layerIndex++);
                        break;
                }
            }

            captureCamera.Render();
            RenderTexture.active = captureTexture;
            captureImage = new Texture2D(width, height, TextureFormat.RGBA32, false);
            captureImage.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            captureImage.Apply(false, false);
            // RenderTexture.active is restored right after the readback, and the finally block
            // restores it again on every path.
            RenderTexture.active = previousActiveTarget;
            if (IsBlankCapture(captureImage))
            {
                Debug.LogWarning("[AITuberStreaming] オフスクリーン合成キャプチャが空だったため、スクリーンキャプチャへフォールバックします。");
                return string.Empty;
            }

            var outputDirectory = Path.Combine(Application.persistentDataPath, "meshy", "streaming_captures");
            Directory.CreateDirectory(outputDirectory);
            var fileName = $"streaming_preview_frame_{DateTime.Now:yyyyMMdd_HHmmss}.png";
            var filePath = Path.Combine(outputDirectory, fileName);
            File.WriteAllBytes(filePath, captureImage.EncodeToPNG());
            Debug.Log($"[AITuberStreaming] Preview frame composite capture saved: {filePath} ({width}x{height})");
            return filePath;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[AITuberStreaming] Preview frame composite capture failed: {ex.Message}\n{ex.StackTrace}");
            return string.Empty;
        }
        finally
        {
            RenderTexture.active = previousActiveTarget;
            if (previewCamera != null)
            {
                previewCamera.targetTexture = previousCameraTarget;
                previewCamera.clearFlags = previousClearFlags;
                previewCamera.backgroundColor = previousBackground;
            }
            if (captureTexture != null)
            {
                captureTexture.Release();
                Destroy(captureTexture);
            }
            if (captureImage != null)
                Destroy(captureImage);
            if (captureRoot != null)
                Destroy(captureRoot);
            foreach (var asset in ownedAssets)
            {
                if (asset != null)
                    Destroy(asset);
            }
        }
    }

    /// <summary>
    /// Mirrors anchor and offset layout inside the frame rect. For example, with frame
    /// (420,0,1080,1080), anchors (0,0)-(1,0.5) and offsets (10,10)/(-10,-10), the result is x 430,
    /// y 10, width 1060, height 520. With PreserveAspect the rect is then shrunk to the sprite's
    /// aspect.
    /// </summary>
    static Rect CalculateLayerCaptureRect(
        RM_AituberStreamingPresetCatalog.PreviewFrameLayer layer,
        Rect frameRect)
    {
        var rect = new Rect(
            frameRect.x + layer.AnchorMin.x * frameRect.width + layer.OffsetMin.x,
            frameRect.y + layer.AnchorMin.y * frameRect.height + layer.OffsetMin.y,
            (layer.AnchorMax.x - layer.AnchorMin.x) * frameRect.width + (layer.OffsetMax.x - layer.OffsetMin.x),
            (layer.AnchorMax.y - layer.AnchorMin.y) * frameRect.height + (layer.OffsetMax.y - layer.OffsetMin.y));
        if (layer.PreserveAspect && layer.Sprite != null)
        {
            var spriteRect = layer.Sprite.rect;
            var aspect = spriteRect.height > 0f ? spriteRect.width / spriteRect.height : 1f;
            rect = FitRectInside(rect, aspect);
        }
        return rect;
    }

    /// <summary>
    /// Scales the sprite so its bounds fill the rect, then shifts it by the scaled bounds center so
    /// the sprite is centered even when its pivot is not. A 100x50 sprite placed in a 200x100 rect
    /// gets a scale of (2,2).
    /// </summary>
    static SpriteRenderer CreateCaptureSpriteRenderer(
        Transform parent,
        Sprite sprite,
        Color color,
        Rect rect,
        int sortingOrder)
    {
        var spriteObject = new GameObject("CaptureSprite", typeof(SpriteRenderer));
        spriteObject.transform.SetParent(parent, false);
        spriteObject.layer = CaptureSpriteLayer;
        var renderer = spriteObject.GetComponent<SpriteRenderer>();
        renderer.sprite = sprite;
        renderer.color = color;
        renderer.sortingOrder = sortingOrder;
        var bounds = sprite.bounds.size;
        var scale = new Vector3(
            bounds.x > 0f ? rect.width / bounds.x : 1f,
            bounds.y > 0f ? rect.height / bounds.y : 1f,
            1f);
        spriteObject.transform.localScale = scale;
        var boundsCenter = sprite.bounds.center;
        spriteObject.transform.localPosition = new Vector3(
            rect.center.x - boundsCenter.x * scale.x,
            rect.center.y - boundsCenter.y * scale.y,
            0f);
        return renderer;
    }

    /// <summary>
    /// Renders previewCamera into a temporary texture and wraps the readback in a sprite at 1 pixel
    /// per unit, so the sprite's bounds equal width×height. previewCamera is left pointing at a
    /// released texture, so the caller must restore its target, clear flags and background. The
    /// texture and sprite go to ownedAssets for the caller to destroy.
    /// </summary>
    Sprite CreateLivePreviewCaptureSprite(int width, int height,
        List<UnityEngine.Object> ownedAssets)
    {
        if (previewCamera == null)
            return null;
        RenderTexture liveCaptureTexture = null;
        try
        {
            liveCaptureTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "AITuberStreamingFrameCharacterRT",
                antiAliasing = ResolvePreviewAntiAliasing()
            };
            liveCaptureTexture.Create();
            previewCamera.targetTexture = liveCaptureTexture;
            previewCamera.clearFlags = CameraClearFlags.SolidColor;
            previewCamera.backgroundColor = transparentPreviewBackground;
            previewCamera.Render();
            var previousActiveTarget = RenderTexture.active;
            RenderTexture.active = liveCaptureTexture;
            var characterTexture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            characterTexture.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            characterTexture.Apply(false, false);
            RenderTexture.active = previousActiveTarget;
            var sprite = Sprite.Create(
                characterTexture,
                new Rect(0f, 0f, width, height),
                new Vector2(0.5f, 0.5f),
                1f);
            sprite.name = "AITuberStreamingFrameCharacterSprite";
            if (ownedAssets != null)
            {
                ownedAssets.Add(sprite);
                ownedAssets.Add(characterTexture);
            }
            return sprite;
        }
        finally
        {
            if (liveCaptureTexture != null)
            {
                liveCaptureTexture.Release();
                Destroy(liveCaptureTexture);
            }
        }
    }

    /// <summary>
    /// Returns the largest rect of the given aspect centered inside the container, or the container
    /// unchanged when a size or the aspect is not positive. For example, 1920x1080 with aspect 1
    /// gives (420,0,1080,1080), and with aspect 2 gives (0,60,1920,960).
    /// </summary>
    static Rect FitRectInside(Rect container, float contentAspect)
    {
        if (container.width <= 0f || container.height <= 0f || contentAspect <= 0f)
            return container;
        var containerAspect = container.width / container.height;
        if (Mathf.Approximately(containerAspect, contentAspect))
            return container;
        if (containerAspect > contentAspect)
        {
            var width = container.height * contentAspect;
            return new Rect(
                container.x + (container.width - width) * 0.5f,
                container.y,
                width,
                container.height);
        }
        var height = container.width / contentAspect;
        return new Rect(
            container.x,
            container.y + (container.height - height) * 0.5f,
            container.width,
            height);
    }

    /// <summary>
    /// Treats the capture as blank when the center and the four points 8 pixels in from each corner
    /// all have alpha at or below 0.01. Content that misses all five points therefore still counts
    /// as blank.
    /// </summary>
    static bool IsBlankCapture(Texture2D texture)
    {
        if (texture == null)
            return true;
        var width = texture.width;
        var height = texture.height;
        var samples = new[]
        {
            new Vector2Int(width / 2, height / 2),
            new Vector2Int(8, 8),
            new Vector2Int(width - 9, 8),
            new Vector2Int(8, height - 9),
            new Vector2Int(width - 9, height - 9)
        };
        foreach (var sample in samples)
        {
            if (texture.GetPixel(sample.x, sample.y).a > 0.01f)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Reads the preview frame's area straight from the screen. It waits for the end of the frame
    /// so ReadPixels sees the finished image, and returns an empty string if the component is
    /// destroyed meanwhile.
    /// </summary>
    async UniTask<string> CapturePreviewFrameFromScreenAsync()
    {
        var previewFrame = GetPreviewFrameRectTransform();
        if (previewFrame == null)
        {
            Debug.LogWarning("[AITuberStreaming] PreviewFrame が見つからないため、プレビュー枠キャプチャをスキップします。");
            return string.Empty;
        }

        try
        {
            await UniTask.WaitForEndOfFrame(this, this.GetCancellationTokenOnDestroy());
        }
        catch (OperationCanceledException)
        {
            return string.Empty;
        }

        var rect = CalculateScreenRect(previewFrame);
        // The screen rect is rounded outward and clamped to the screen, keeping at least one
        // pixel. For example, xMin -3.4 becomes 0, and xMax 500.2 becomes 501 on a wider screen.
        var x = Mathf.Clamp(Mathf.FloorToInt(rect.xMin), 0, Mathf.Max(0, Screen.width - 1));
        var y = Mathf.Clamp(Mathf.FloorToInt(rect.yMin), 0, Mathf.Max(0, Screen.height - 1));
        var right = Mathf.Clamp(Mathf.CeilToInt(rect.xMax), x + 1, Screen.width);
        var top = Mathf.Clamp(Mathf.CeilToInt(rect.yMax), y + 1, Screen.height);
        var width = right - x;
        var height = top - y;
        // A one-pixel-wide or one-pixel-high result usually means the frame lies off-screen or has
        // collapsed, so it is rejected.
        if (width <= 1 || height <= 1)
        {
            Debug.LogWarning($"[AITuberStreaming] PreviewFrame の画面矩形が不正です: {rect}");
            return string.Empty;
        }

        Texture2D frameImage = null;
        try
        {
            frameImage = new Texture2D(width, height, TextureFormat.RGBA32, false);
            frameImage.ReadPixels(new Rect(x, y, width, height), 0, 0);
            frameImage.Apply(false, false);

            var outputDirectory = Path.Combine(Application.persistentDataPath, "meshy", "streaming_captures");
            Directory.CreateDirectory(outputDirectory);
            var fileName = $"streaming_preview_frame_{DateTime.Now:yyyyMMdd_HHmmss}.png";
            var filePath = Path.Combine(outputDirectory, fileName);
            File.WriteAllBytes(filePath, frameImage.EncodeToPNG());
            Debug.Log("[AITuberStreaming] Preview frame capture saved: " + filePath);
            return filePath;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[AITuberStreaming] Preview frame capture failed: " + ex.Message);
            return string.Empty;
        }
        finally
        {
            if (frameImage != null)
            {
                Destroy(frameImage);
            }
        }
    }

    /// <summary>
    /// Starts the overlay playback without waiting for it to finish.
    /// </summary>
    [ContextMenu("Play Chroma Video Overlay")]
    public void PlayChromaVideoOverlay()
    {
        PlayChromaVideoOverlayAsync().Forget();
    }
}
