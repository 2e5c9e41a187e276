/*
 * Shows a named facial expression on a model by finding a texture and applying it, and keeps the
 * on-disk caches under _storageDirectory in step with the current capture setup.
 * ShowExpressionInternalAsync checks the caches first, then tries projected textures (memory, then
 * disk), then plain textures (memory, then disk), and only then calls
 * EnsureExpressionTextureAvailableInternalAsync. That method follows an expression's source chain
 * back to neutral, but when nothing is cached it posts a status message asking the user to
 * generate the image and returns null. The nudge, scale and flip methods change the patch pose and
 * call MarkCaptureCacheDirty, so the next show or lip-sync call compares the capture signature
 * again. The projection frame is stored as JSON beside the cached PNGs, and
 * EnsureCaptureCacheValidity decides whether the neutral PNG, the frame record and the projected
 * textures can be kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Returns true only after a texture has been applied and _currentExpressionKey updated. Every
    /// failure path leaves the previous key in place.
    /// </summary>
    private async UniTask<bool> ShowExpressionInternalAsync(string expressionKey, bool forceRegenerate, CancellationToken ct)
    {
        Debug.Log(
            "[FacePatch] ShowExpression request key=" + expressionKey +
            " forceRegenerate=" + forceRegenerate +
            " current=" + CurrentExpressionKey +
            " applyMode=" + expressionApplyMode +
            " renderer=" + DescribeRenderer(sourceRenderer) +
            " projectionMaterial=" + (_projectionMaterial != null ? _projectionMaterial.name : "<null>") +
            " projectionTexture=" + (_originalProjectionTexture != null ? _originalProjectionTexture.name : "<null>") +
            " debugLog=" + _debugLogPath);
        // A blank key is rejected before any state changes, including
        // _lastNonNeutralExpressionKey.
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return false;
        }

        // The comparison ignores case, so "Neutral" counts as neutral here and in the branch
        // below.
        if (!string.Equals(expressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            _lastNonNeutralExpressionKey = expressionKey;
        }

        // When validation is on, the capture signature is checked again only after a pose change
        // set _captureCacheDirty. The expression cache check runs on every call.
        if (_validateExistingCache)
        {
            if (_captureCacheDirty)
            {
                EnsureCaptureCacheValidity();
            }

            EnsureExpressionCacheValidity();
        }
        else
        {
            AppendDebugLog("ShowExpressionInternalAsync skipped cache validation key=" + expressionKey);
        }

        // 起動直後に neutral の撮影が失敗していたら、表情を投影する直前にもう一度撮る
        if (_pendingNeutralCapture && NeutralTexture == null && AllowProjectionBake)
        {
            // A failed retry does not stop the show request. It only counts toward a budget of
            // three failed retries, after which _pendingNeutralCapture is cleared and later calls
            // stop retrying.
            AppendDebugLog("ShowExpressionInternalAsync retrying deferred neutral capture key=" + expressionKey + " failures=" + _deferredNeutralCaptureFailures);
            Texture2D retriedNeutral = await CaptureNeutralWithRetryAsync(ct, 2f);
            if (retriedNeutral == null)
            {
                _deferredNeutralCaptureFailures++;
                // Example: the first and second failures leave the flag set; the third reaches 3
                // and gives up.
                if (_deferredNeutralCaptureFailures >= 3)
                {
                    _pendingNeutralCapture = false;
                    AppendDebugLog("ShowExpressionInternalAsync giving up deferred neutral capture after " + _deferredNeutralCaptureFailures + " tries. 表情の色合わせは無効のまま進みます。");
                    Debug.LogWarning("[FacePatch] neutral を撮り直せませんでした。表情の色が合わない場合があります。debugLog=" + _debugLogPath);
                }
            }
        }

        // Neutral never goes through the expression caches below. It is either captured fresh or
        // reapplied from NeutralTexture.
        if (string.Equals(expressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            if (forceRegenerate)
            {
                // Removes the neutral texture from the memory cache, the projected cache and, when
                // the file exists, from disk.
                RemoveCachedTexture("neutral", deleteOnDisk: true);
            }

            if (NeutralTexture == null)
            {
                // With no neutral texture, the result of the capture-and-apply step is returned as
                // is, and _currentExpressionKey is not set on this path.
                return await CaptureNeutralAndApplyAsync(ct, false, false);
            }

            // The branch depends on the apply mode. Patch overlay puts back the original
            // projection texture and applies neutral to the patch. Plain texture projection only
            // puts back the original texture. Any other mode applies neutral directly. In every
            // case the face shell is hidden where projection is used.
            if (UsesProjectedPatchOverlay)
            {
                RestoreOriginalProjectionTexture();
                SetFaceShellVisible(false);
                ApplyTexture(NeutralTexture);
                UpdatePatchVisibility();
            }
            else if (UsesTextureProjection)
            {
                RestoreOriginalProjectionTexture();
                SetFaceShellVisible(false);
                UpdatePatchVisibility();
            }
            else
            {
                ApplyTexture(NeutralTexture);
            }
            _currentExpressionKey = "neutral";
            Debug.Log("[FacePatch] ShowExpression applied neutral.");
            return true;
        }

        // For other keys, forced regeneration clears this key's memory, projected and disk copies
        // before any lookup, so the lookups below cannot find stale entries.
        if (forceRegenerate)
        {
            RemoveCachedTexture(expressionKey, deleteOnDisk: true);
        }

        // Projected caches are used only for plain texture projection without the face-shell
        // overlay. A failed apply here logs a warning and falls through to the plain caches
        // instead of returning false.
        if (UsesTextureProjection && !UsesFaceShellOverlay && !forceRegenerate)
        {
            if (_projectedTextureCache.TryGetValue(expressionKey, out Texture2D memoryProjectedTexture) &&
                memoryProjectedTexture != null)
            {
                if (ApplyProjectedTexture(memoryProjectedTexture, expressionKey))
                {
                    SetFaceShellVisible(false);
                    UpdatePatchVisibility();
                    _currentExpressionKey = expressionKey;
                    Debug.Log("[FacePatch] ShowExpression used projected in-memory cache key=" + expressionKey + ".");
                    return true;
                }

                Debug.LogWarning("[FacePatch] ShowExpression projected in-memory cache apply failed key=" + expressionKey + ". debugLog=" + _debugLogPath);
            }

            // A disk hit is applied the same way as a memory hit. A failed apply also falls
            // through.
            Texture2D projectedLoaded = await TryLoadProjectedTextureAsync(expressionKey, ct);
            if (projectedLoaded != null)
            {
                if (ApplyProjectedTexture(projectedLoaded, expressionKey))
                {
                    SetFaceShellVisible(false);
                    UpdatePatchVisibility();
                    _currentExpressionKey = expressionKey;
                    Debug.Log("[FacePatch] ShowExpression used projected cache key=" + expressionKey + ".");
                    return true;
                }

                Debug.LogWarning("[FacePatch] ShowExpression projected disk cache apply failed key=" + expressionKey + ". debugLog=" + _debugLogPath);
            }
        }

        // Unlike the projected path, a failed apply of a plain cached texture ends the request
        // with false.
        if (_textureCache.TryGetValue(expressionKey, out Texture2D cachedTexture) && cachedTexture != null)
        {
            if (!ApplyExpressionTexture(cachedTexture, expressionKey))
            {
                return false;
            }
            _currentExpressionKey = expressionKey;
            Debug.Log("[FacePatch] ShowExpression used in-memory cache key=" + expressionKey + ".");
            return true;
        }

        // The disk loader validates the image and adds it to _textureCache, so the next call finds
        // it in memory.
        Texture2D diskLoaded = await TryLoadCachedTextureAsync(expressionKey, ct);
        if (diskLoaded != null)
        {
            if (!ApplyExpressionTexture(diskLoaded, expressionKey))
            {
                return false;
            }
            _currentExpressionKey = expressionKey;
            Debug.Log("[FacePatch] ShowExpression used disk cache key=" + expressionKey + ".");
            return true;
        }

        // A second request during generation is refused rather than queued, so the caller must
        // retry later.
        if (_isGeneratingExpression)
        {
            Debug.LogWarning("[FacePatch] ShowExpression skipped key=" + expressionKey + ": expression generation already in progress.");
            return false;
        }

        // The flag is cleared in finally, so cancellation or an exception cannot leave later
        // requests blocked.
        _isGeneratingExpression = true;
        try
        {
            // This call checks the caches again and otherwise resolves the source chain. A null
            // result, for example an unknown key or an image that has not been generated, makes
            // this request return false.
            Texture2D generatedTexture = await EnsureExpressionTextureAvailableInternalAsync(expressionKey, forceRegenerate, ct);
            if (generatedTexture == null)
            {
                return false;
            }

            // The entry is used only for the label in messages. When no entry resolves, the raw
            // key is shown instead.
            RM_FaceExpressionEntry entry = ResolveExpressionEntry(expressionKey);

            if (!ApplyExpressionTexture(generatedTexture, expressionKey))
            {
                _statusSink?.Invoke(RM_Loc.T("表情転写失敗: {0}", entry != null ? entry.label : expressionKey));
                return false;
            }
            _currentExpressionKey = expressionKey;

            _statusSink?.Invoke(RM_Loc.T("表情切替: {0}", entry != null ? entry.label : expressionKey));
            Debug.Log("[FacePatch] ShowExpression generated and applied key=" + expressionKey + " label=" + (entry != null ? entry.label : expressionKey) + ".");
            return true;
        }
        finally
        {
            _isGeneratingExpression = false;
        }
    }

    /// <summary>
    /// Makes sure a texture exists for each default mouth shape combined with the base expression,
    /// and stops at the first shape that has none. In texture-projection mode without the face
    /// shell, each variant is also passed through ApplyExpressionTexture, and a failure there
    /// aborts the run as well.
    /// </summary>
    private async UniTask<bool> GenerateLipSyncVariantsInternalAsync(string baseExpressionKey, bool forceRegenerate, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return false;
        }

        // Same validation as the show path, but nothing is logged when validation is off.
        if (_validateExistingCache)
        {
            if (_captureCacheDirty)
            {
                EnsureCaptureCacheValidity();
            }

            EnsureExpressionCacheValidity();
            AppendDebugLog("GenerateLipSyncVariantsInternalAsync cache signature prepared base=" + baseExpressionKey);
        }

        // Shapes that are null or have a blank key are filtered out first, so total counts only
        // usable shapes. Example: five defaults with one blank key report progress 1/4 through
        // 4/4.
        RM_FaceLipSyncMouthShape[] mouthShapes = DefaultLipSyncMouthShapes
            .Where(shape => shape != null && !string.IsNullOrWhiteSpace(shape.key))
            .ToArray();
        int total = mouthShapes.Length;
        for (int i = 0; i < mouthShapes.Length; i++)
        {
            RM_FaceLipSyncMouthShape mouthShape = mouthShapes[i];
            // Progress is reported before the await for that shape, using a 1-based index with the
            // normalized key and the display label.
            LipSyncVariantGenerationProgressChanged?.Invoke(i + 1, total, NormalizeLipSyncMouthShapeKey(mouthShape.key), ResolveLipSyncMouthShapeDisplayLabel(mouthShape.key));
            // The variant key combines the base and the mouth shape. Forced regeneration is
            // applied to each variant, not to the base.
            string variantKey = BuildLipSyncVariantKey(baseExpressionKey, mouthShape.key);
            Texture2D variantTexture = await EnsureExpressionTextureAvailableInternalAsync(variantKey, forceRegenerate, ct);

            if (variantTexture == null)
            {
                return false;
            }

            if (UsesTextureProjection && !UsesFaceShellOverlay && !ApplyExpressionTexture(variantTexture, variantKey))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns a usable texture for the key, or null. The lookup order is neutral capture, then the
    /// memory cache, then the disk cache, then the source chain. It never generates a new
    /// non-neutral image.
    /// </summary>
    private async UniTask<Texture2D> EnsureExpressionTextureAvailableInternalAsync(string expressionKey, bool forceRegenerate, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return null;
        }

        if (string.Equals(expressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            if (forceRegenerate)
            {
                RemoveCachedTexture("neutral", deleteOnDisk: true);
            }

            // The capture runs only when NeutralTexture is null, and a failed capture returns
            // null.
            if (NeutralTexture == null && !await CaptureNeutralAndApplyAsync(ct, false, false))
            {
                return null;
            }

            return NeutralTexture;
        }

        // Forced regeneration skips the memory lookup on purpose after removing the entry.
        if (forceRegenerate)
        {
            RemoveCachedTexture(expressionKey, deleteOnDisk: true);
        }
        else if (_textureCache.TryGetValue(expressionKey, out Texture2D cachedTexture) && cachedTexture != null)
        {
            return cachedTexture;
        }

        // After a forced removal the file has normally been deleted, so this misses unless the
        // delete failed silently.
        Texture2D diskLoaded = await TryLoadCachedTextureAsync(expressionKey, ct);
        if (diskLoaded != null)
        {
            return diskLoaded;
        }

        // A key with no resolvable request or entry is treated as unknown.
        ResolvedExpressionRequest request = ResolveExpressionRequest(expressionKey);
        if (request == null || request.entry == null)
        {
            Debug.LogWarning("[FacePatch] Unknown expression key: " + expressionKey);
            return null;
        }

        // Neutral is needed before any source can be resolved, because a source-less request falls
        // back to it.
        if (NeutralTexture == null && !await CaptureNeutralAndApplyAsync(ct, false, false))
        {
            return null;
        }

        // A blank source means neutral. Any other source is resolved by calling this method again
        // without forcing. Example: a variant whose source is "smile" first looks up "smile"
        // through the caches.
        string sourceExpressionKey = string.IsNullOrWhiteSpace(request.sourceExpressionKey) ? "neutral" : request.sourceExpressionKey;
        Texture2D baseTexture = string.Equals(sourceExpressionKey, "neutral", StringComparison.OrdinalIgnoreCase)
            ? NeutralTexture
            : await EnsureExpressionTextureAvailableInternalAsync(sourceExpressionKey, false, ct);
        if (baseTexture == null)
        {
            _statusSink?.Invoke(RM_Loc.T("表情生成失敗: {0}", request.entry.label));
            return null;
        }

        // Reached even when the base texture exists, so a cache miss for a known expression always
        // ends with a user-facing prompt and a null result.
        AppendDebugLog("expression cache miss expression=" + expressionKey + " source=" + sourceExpressionKey + ": client-side generation is removed. Use the backend ExpressionImage job.");
        _statusSink?.Invoke(RM_Loc.T("{0} の表情画像がありません。作成画面の「表情を生成」から生成してください", request.entry.label));
        return null;
    }

    /// <summary>
    /// Each pose edit follows the same order: change the field, mark the caches dirty, then rebuild
    /// the pose so the patch reflects the new value at once.
    /// </summary>
    public void FlipFacing()
    {
        facingFlipped = !facingFlipped;
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void NudgeUp()
    {
        // The step is 5% of the patch height with a 0.004 minimum. Example: a height of 0.2 gives
        // 0.01, and a height of 0.05 gives 0.0025, which is raised to 0.004.
        patchCenterLocal += patchUpLocal.normalized * Mathf.Max(0.004f, patchSize.y * 0.05f);
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void NudgeDown()
    {
        patchCenterLocal -= patchUpLocal.normalized * Mathf.Max(0.004f, patchSize.y * 0.05f);
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void NudgeLeft()
    {
        // Horizontal moves use the patch width and the right vector from the up and forward axes
        // rather than the world x axis.
        patchCenterLocal -= GetPatchRightLocal() * Mathf.Max(0.004f, patchSize.x * 0.05f);
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void NudgeRight()
    {
        patchCenterLocal += GetPatchRightLocal() * Mathf.Max(0.004f, patchSize.x * 0.05f);
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void NudgeNear()
    {
        // Depth steps are 3% of the height with a 0.003 minimum. Example: a height of 0.2 gives
        // 0.006.
        patchFrontZ += Mathf.Max(0.003f, patchSize.y * 0.03f);
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void NudgeFar()
    {
        // Moving far never takes patchFrontZ below 0.002. Example: 0.004 minus 0.003 gives 0.001,
        // which is clamped to 0.002.
        patchFrontZ = Mathf.Max(0.002f, patchFrontZ - Mathf.Max(0.003f, patchSize.y * 0.03f));
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void ScaleUp()
    {
        // Scaling multiplies both axes. ScaleUp followed by ScaleDown leaves a factor of 1.06 ×
        // 0.94 = 0.9964, not exactly 1.
        patchSize *= 1.06f;
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    public void ScaleDown()
    {
        patchSize *= 0.94f;
        MarkCaptureCacheDirty();
        RefreshPatchPose();
    }

    private Vector3 GetPatchRightLocal()
    {
        // The cross product of up and forward has near-zero length when the axes are parallel or
        // zero. A squared length below 1e-4, which is a length below 0.01, falls back to world
        // right.
        Vector3 right = Vector3.Cross(patchUpLocal, patchForwardLocal);
        if (right.sqrMagnitude < 1e-4f)
        {
            return Vector3.right;
        }

        return right.normalized;
    }

    /// <summary>
    /// Loads one cached PNG for the key, checks it, stores it in _textureCache and returns it.
    /// Missing storage, a missing file, an empty read or a failed decode each return null without
    /// touching the cache.
    /// </summary>
    private async UniTask<Texture2D> TryLoadCachedTextureAsync(string key, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return null;
        }

        // This builds the same path as GetTextureCachePath, from the sanitized key plus ".png".
        string path = Path.Combine(_storageDirectory, RM_RuntimeImageIO.SanitizeFileStem(key) + ".png");
        if (!File.Exists(path))
        {
            return null;
        }

        byte[] bytes = await ReadFileBytesAsync(path, ct, "TryLoadCachedTexture key=" + key);
        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }

        // The 2×2 size is a placeholder that LoadImage replaces with the image's own size. The
        // texture has no mipmaps, and a failed decode destroys it.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
        if (!texture.LoadImage(bytes))
        {
            Destroy(texture);
            return null;
        }

        // When normalization returns a different texture, the flag below saves that result back to
        // disk, so the stored file matches what is kept in memory.
        Texture2D normalizedTexture = NormalizeExpressionTextureResolution(texture, key);
        bool textureWasReplaced = normalizedTexture != texture;
        texture = normalizedTexture;

        // Neutral gets transparent-pixel cleanup and a check for a captured white board. A
        // rejected neutral is deleted from memory and disk, so the next request captures it again.
        if (string.Equals(key, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            CleanupTransparentPixels(texture);
            if (HasBlankPatchArtifact(texture, out float pureWhiteRatio))
            {
                AppendDebugLog("TryLoadCachedTexture rejected blank patch artifact key=" + key + " pureWhite=" + pureWhiteRatio.ToString("P1") + " path=" + path);
                Debug.LogWarning("[FacePatch] 保存済み neutral に真っ白の板が写り込んでいたため破棄しました(純白 " + pureWhiteRatio.ToString("P1") + ")。撮り直します。debugLog=" + _debugLogPath);
                Destroy(texture);
                RemoveCachedTexture(key, deleteOnDisk: true);
                return null;
            }
        }
        else
        {
            // Other expressions are processed only after the neutral texture has been loaded for
            // masking.
            EnsureNeutralTextureLoadedForMask();
            ProcessExpressionTexture(key, texture);
        }

        // Blank images are rejected for every key. Protected keys keep their file on disk, and any
        // other key is removed from disk as well.
        if (!HasMeaningfulVisiblePixels(texture, out int visibleCount, out int coloredCount))
        {
            AppendDebugLog("TryLoadCachedTexture rejected blank key=" + key + " visible=" + visibleCount + " colored=" + coloredCount + " path=" + path);
            Destroy(texture);
            if (IsProtectedCacheKey(key))
            {
                Debug.LogWarning("[FacePatch] blank 判定のためキャッシュをスキップしました(ファイルは保持): " + key);
            }
            else
            {
                RemoveCachedTexture(key, deleteOnDisk: true);
            }
            return null;
        }

        // Only textures that passed every check reach the cache.
        _textureCache[key] = texture;
        if (textureWasReplaced)
        {
            SafeSaveTexture(texture, key);
        }

        return texture;
    }

    /// <summary>
    /// Destroys and forgets the in-memory projected texture for the key. When that texture is the
    /// one currently applied, the projection texture is put back first, so the material is not left
    /// pointing at a destroyed texture.
    /// </summary>
    private void ReleaseProjectedTexture(string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return;
        }

        if (_projectedTextureCache.TryGetValue(expressionKey, out Texture2D texture) && texture != null)
        {
            if (_appliedProjectionTexture == texture)
            {
                RestoreProjectionTextureForCapture();
                _appliedProjectionTexture = null;
            }
            Destroy(texture);
        }

        _projectedTextureCache.Remove(expressionKey);
    }

    private void DiscardProjectedTextureCache(string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return;
        }

        // Memory is released before the disk copy is deleted, and delete errors are ignored.
        ReleaseProjectedTexture(expressionKey);

        string path = GetProjectedTextureCachePath(expressionKey);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clears the key from the plain memory cache and the projected memory cache, and, when asked,
    /// from disk.
    /// </summary>
    private void RemoveCachedTexture(string key, bool deleteOnDisk)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        if (_textureCache.TryGetValue(key, out Texture2D texture) && texture != null)
        {
            Destroy(texture);
        }

        _textureCache.Remove(key);
        ReleaseProjectedTexture(key);

        if (!deleteOnDisk)
        {
            return;
        }

        // The method returns early when no plain PNG exists, so the projected PNG is only deleted
        // here when the plain one was present.
        string path = GetTextureCachePath(key);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
        }
        catch
        {
        }

        string projectedPath = GetProjectedTextureCachePath(key);
        if (!string.IsNullOrWhiteSpace(projectedPath) && File.Exists(projectedPath))
        {
            try
            {
                File.Delete(projectedPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Returns an empty string instead of a path when storage or the key is missing, and callers
    /// test for that before using it.
    /// </summary>
    private string GetTextureCachePath(string key)
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory) || string.IsNullOrWhiteSpace(key))
        {
            return string.Empty;
        }

        return Path.Combine(_storageDirectory, RM_RuntimeImageIO.SanitizeFileStem(key) + ".png");
    }

    private string GetCaptureSignaturePath()
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return string.Empty;
        }

        // The capture signature is stored as plain text beside the cached images.
        return Path.Combine(_storageDirectory, "capture_pose_signature.txt");
    }

    private string GetExpressionSignaturePath()
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return string.Empty;
        }

        // The expression pipeline signature file sits in the same directory.
        return Path.Combine(_storageDirectory, "expression_pipeline_signature.txt");
    }

    /// <summary>
    /// 指定キーのモデルについて、端末側の neutral、投影フレーム記録、キャプチャ署名、投影テクスチャを削除し、削除件数を返す。
    /// </summary>
    public static int DiscardLocalCachesForStorageKey(string storageKey)
    {
        // The method is static, so it rebuilds the model's storage root from persistentDataPath
        // and the sanitized storage key instead of using _storageDirectory.
        if (string.IsNullOrWhiteSpace(storageKey))
        {
            return 0;
        }

        string root = System.IO.Path.Combine(
            UnityEngine.Application.persistentDataPath,
            "meshy",
            "facepatch_v6",
            RM_RuntimeImageIO.SanitizeFileStem(storageKey));
        if (!System.IO.Directory.Exists(root))
        {
            return 0;
        }

        var deleted = 0;
        try
        {
            // Only neutral, the frame record, the capture signature and projected PNGs are listed.
            // Other expression PNGs and the expression signature are left in place.
            var candidates = new List<string>
            {
                System.IO.Path.Combine(root, "neutral.png"),
                System.IO.Path.Combine(root, ProjectionFrameFileName),
                System.IO.Path.Combine(root, "capture_pose_signature.txt"),
            };
            // Every file that matches the pattern is taken here, without the stem check that
            // DiscardProjectedTextureCaches applies.
            candidates.AddRange(System.IO.Directory.GetFiles(root, "projected_v*.png"));
            // One try block wraps the whole loop, so the first failed delete stops the loop, and
            // the count of files deleted so far is returned.
            foreach (var path in candidates)
            {
                if (System.IO.File.Exists(path))
                {
                    System.IO.File.Delete(path);
                    deleted++;
                }
            }

            UnityEngine.Debug.Log("[FacePatch] ローカル投影キャッシュを破棄しました。key=" + storageKey + " deleted=" + deleted);
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[FacePatch] ローカル投影キャッシュの破棄に失敗しました。key=" + storageKey + " error=" + e.Message);
        }

        return deleted;
    }

    /// <summary>
    /// Path of the persisted projection frame record, or an empty string when there is no storage.
    /// </summary>
    private string GetProjectionFramePath()
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return string.Empty;
        }

        return Path.Combine(_storageDirectory, ProjectionFrameFileName);
    }

    private bool HasPersistedProjectionFrame()
    {
        string path = GetProjectionFramePath();
        return !string.IsNullOrWhiteSpace(path) && File.Exists(path);
    }

    private ProjectionFrameData BuildProjectionFrameData()
    {
        // The version records whether the bind-pose basis was active, and source is set only for
        // the geometry head frame. Both are read back by ApplyProjectionFrameData.
        return new ProjectionFrameData
        {
            version = _bindPoseFrameActive ? ProjectionFrameVersionBindPose : ProjectionFrameVersion,
            captureResolution = captureResolution,
            facingFlipped = facingFlipped,
            patchCenterLocal = patchCenterLocal,
            patchForwardLocal = patchForwardLocal,
            patchUpLocal = patchUpLocal,
            patchSize = patchSize,
            patchFrontZ = patchFrontZ,
            patchBackZ = patchBackZ,
            bindPoseFrame = _bindPoseFrameActive,
            source = _geometryHeadFrameActive ? GeometryHeadFrameSource : string.Empty,
        };
    }

    /// <summary>
    /// Copies a frame record into the live pose fields and normalizes the direction vectors. It
    /// does not rebuild the pose, so callers call RefreshPatchPose when needed.
    /// </summary>
    private void ApplyProjectionFrameData(ProjectionFrameData data)
    {
        if (data == null)
        {
            return;
        }

        captureResolution = data.captureResolution;
        facingFlipped = data.facingFlipped;
        patchCenterLocal = data.patchCenterLocal;
        patchForwardLocal = data.patchForwardLocal.normalized;
        patchUpLocal = data.patchUpLocal.normalized;
        patchSize = data.patchSize;
        patchFrontZ = data.patchFrontZ;
        patchBackZ = data.patchBackZ;
        _geometryHeadFrameActive = string.Equals(data.source, GeometryHeadFrameSource, StringComparison.Ordinal);
        // A bind-pose record takes effect only if the head bindpose can be found again, and
        // otherwise the pose stays fixed to the model root.
        _bindPoseFrameActive = data.bindPoseFrame && TryPrepareBindPoseFrameBasis();
        if (data.bindPoseFrame && !_bindPoseFrameActive)
        {
            AppendDebugLog("ApplyProjectionFrameData: bindPoseFrame record but basis unavailable; falling back to modelRoot-fixed pose.");
        }
    }

    private static bool IsUsableProjectionFrameData(ProjectionFrameData data)
    {
        // A record is usable only with a known version, a positive resolution, a positive patch
        // size, and direction vectors whose length is over 0.01.
        return data != null &&
               (string.Equals(data.version, ProjectionFrameVersion, StringComparison.Ordinal) ||
                string.Equals(data.version, ProjectionFrameVersionBindPose, StringComparison.Ordinal)) &&
               data.captureResolution > 0 &&
               data.patchSize.x > 0f &&
               data.patchSize.y > 0f &&
               data.patchForwardLocal.sqrMagnitude > 1e-4f &&
               data.patchUpLocal.sqrMagnitude > 1e-4f;
    }

    /// <summary>
    /// bindPoseFrame レコードを適用するため、head ボーンの bindpose から基準を用意する。
    /// </summary>
    private bool TryPrepareBindPoseFrameBasis()
    {
        // Takes the bindpose matrix at the head bone's index in the renderer's bone array. A
        // missing renderer, mesh or head bone, a head bone not in the array, or too few bindposes
        // returns false.
        if (sourceRenderer == null || sourceRenderer.sharedMesh == null || headBone == null)
        {
            return false;
        }

        try
        {
            int headIndex = System.Array.IndexOf(sourceRenderer.bones, headBone);
            if (headIndex < 0)
            {
                return false;
            }

            Matrix4x4[] bindposes = sourceRenderer.sharedMesh.bindposes;
            if (bindposes == null || headIndex >= bindposes.Length)
            {
                return false;
            }

            _meshToHeadLocal = bindposes[headIndex];
            return true;
        }
        catch (Exception ex)
        {
            AppendDebugLog("TryPrepareBindPoseFrameBasis failed error=" + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Reads, checks and applies the stored frame. A read error or an unusable record returns false
    /// and leaves the current pose fields unchanged.
    /// </summary>
    private bool TryApplyPersistedProjectionFrame()
    {
        string path = GetProjectionFramePath();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return false;
        }

        ProjectionFrameData data;
        try
        {
            data = JsonUtility.FromJson<ProjectionFrameData>(File.ReadAllText(path));
        }
        catch (Exception ex)
        {
            AppendDebugLog("TryApplyPersistedProjectionFrame read failed error=" + ex.Message);
            return false;
        }

        if (!IsUsableProjectionFrameData(data))
        {
            AppendDebugLog("TryApplyPersistedProjectionFrame skipped: unusable record version=" + (data != null ? data.version : "<null>") + " expected=projection_frame_v1");
            return false;
        }

        ApplyProjectionFrameData(data);
        AppendDebugLog(
            "TryApplyPersistedProjectionFrame applied center=" + FormatVector(patchCenterLocal) +
            " forward=" + FormatVector(patchForwardLocal) +
            " up=" + FormatVector(patchUpLocal) +
            " size=" + FormatVector2(patchSize) +
            " frontZ=" + patchFrontZ.ToString("F5") +
            " backZ=" + patchBackZ.ToString("F5") +
            " res=" + captureResolution +
            " flip=" + facingFlipped);
        return true;
    }

    /// <summary>
    /// Deletes the frame record if it exists, and logs a failure instead of throwing it.
    /// </summary>
    private void DiscardPersistedProjectionFrame(string reason)
    {
        string path = GetProjectionFramePath();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return;
        }

        try
        {
            File.Delete(path);
            AppendDebugLog("DiscardPersistedProjectionFrame reason=" + reason + " path=" + path);
        }
        catch (Exception ex)
        {
            AppendDebugLog("DiscardPersistedProjectionFrame failed reason=" + reason + " error=" + ex.Message);
        }
    }

    /// <summary>
    /// Writes the current pose as indented JSON. Write failures are only logged, so callers cannot
    /// tell whether the record was saved.
    /// </summary>
    private void SavePersistedProjectionFrame(string reason)
    {
        string path = GetProjectionFramePath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            File.WriteAllText(path, JsonUtility.ToJson(BuildProjectionFrameData(), true));
            AppendDebugLog(
                "SavePersistedProjectionFrame reason=" + reason +
                " center=" + FormatVector(patchCenterLocal) +
                " size=" + FormatVector2(patchSize) +
                " frontZ=" + patchFrontZ.ToString("F5") +
                " res=" + captureResolution);
        }
        catch (Exception ex)
        {
            AppendDebugLog("SavePersistedProjectionFrame failed reason=" + reason + " error=" + ex.Message);
        }
    }

    /// <summary>
    /// Puts back the original projection texture, destroys every in-memory projected texture, and
    /// deletes matching files whose stems pass IsProjectedTextureFileStem. It returns how many
    /// files were deleted.
    /// </summary>
    private int DiscardProjectedTextureCaches(string reason)
    {
        RestoreOriginalProjectionTexture();
        foreach (Texture2D texture in _projectedTextureCache.Values)
        {
            if (texture != null)
            {
                Destroy(texture);
            }
        }

        // Both the dictionary and _appliedProjectionTexture are cleared, so nothing still refers
        // to the destroyed textures.
        _projectedTextureCache.Clear();
        _appliedProjectionTexture = null;

        int deleted = 0;
        if (!string.IsNullOrWhiteSpace(_storageDirectory) && Directory.Exists(_storageDirectory))
        {
            try
            {
                string[] paths = Directory.GetFiles(_storageDirectory, "projected_v*.png");
                foreach (string path in paths)
                {
                    if (!IsProjectedTextureFileStem(Path.GetFileNameWithoutExtension(path)))
                    {
                        continue;
                    }
                    // A failed delete of one file is logged and the loop moves on to the next
                    // file.
                    try
                    {
                        File.Delete(path);
                        deleted++;
                    }
                    catch (Exception ex)
                    {
                        AppendDebugLog("DiscardProjectedTextureCaches delete failed path=" + path + " error=" + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                AppendDebugLog("DiscardProjectedTextureCaches enumerate failed error=" + ex.Message);
            }
        }

        AppendDebugLog("DiscardProjectedTextureCaches reason=" + reason + " deleted=" + deleted + " storage=" + _storageDirectory);
        if (deleted > 0)
        {
            Debug.Log("[FacePatch] 投影フレームが変わったため投影キャッシュを破棄しました reason=" + reason + " deleted=" + deleted + " storage=" + _storageDirectory);
        }

        return deleted;
    }

    /// <summary>
    /// Both flags are set together. The capture flag is read the next time a show or lip-sync call
    /// runs with validation on.
    /// </summary>
    private void MarkCaptureCacheDirty()
    {
        _captureCacheDirty = true;
        _faceShellDirty = true;
    }

    /// <summary>
    /// Compares the stored capture signature with the current one and decides what cached data to
    /// keep. Server-managed expression PNGs are never deleted here; only neutral, the frame record
    /// and projected textures can be discarded.
    /// </summary>
    private void EnsureCaptureCacheValidity()
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return;
        }

        string currentSignature = BuildCaptureCacheSignature(null);
        string signaturePath = GetCaptureSignaturePath();
        string storedSignature = string.Empty;

        try
        {
            if (!string.IsNullOrWhiteSpace(signaturePath) && File.Exists(signaturePath))
            {
                storedSignature = File.ReadAllText(signaturePath);
            }
        }
        catch (Exception ex)
        {
            AppendDebugLog("EnsureCaptureCacheValidity read failed error=" + ex.Message);
        }

        // The stored text is normalized before the comparison. When it matches but the raw text
        // differs, the file is rewritten in the current form below.
        bool signatureMatches = string.Equals(
            NormalizeStoredRendererSignature(storedSignature, true),
            currentSignature,
            StringComparison.Ordinal);

        // A missing frame record counts as a change only when this component manages the
        // projection frame.
        bool missingProjectionFrameRecord = ManagesProjectionFrame && !HasPersistedProjectionFrame();
        // The legacy checks ask whether the stored signature was built for an older face renderer
        // while the frame record and the neutral PNG still exist on disk. In that case the neutral
        // capture is kept.
        bool matchesLegacyUntexturedRenderer =
            !signatureMatches &&
            _legacyUntexturedFaceRenderer != null &&
            !missingProjectionFrameRecord &&
            HasPersistedProjectionFrame() &&
            File.Exists(GetTextureCachePath("neutral")) &&
            string.Equals(
                NormalizeStoredRendererSignature(storedSignature, true),
                BuildCaptureCacheSignature(_legacyUntexturedFaceRenderer),
                StringComparison.Ordinal);
        bool matchesLegacyUnweightedRenderer =
            !signatureMatches &&
            _legacyUnweightedFaceRenderer != null &&
            !missingProjectionFrameRecord &&
            HasPersistedProjectionFrame() &&
            File.Exists(GetTextureCachePath("neutral")) &&
            string.Equals(
                NormalizeStoredRendererSignature(storedSignature, true),
                BuildCaptureCacheSignature(_legacyUnweightedFaceRenderer),
                StringComparison.Ordinal);
        if (signatureMatches && !missingProjectionFrameRecord)
        {
            if (!string.Equals(storedSignature, currentSignature, StringComparison.Ordinal))
            {
                WriteCaptureCacheSignature();
            }

            _captureCacheDirty = false;
            AppendDebugLog("EnsureCaptureCacheValidity matched existing signature.");
            return;
        }

        // When the signature matches, the only possible reason left is a missing frame record.
        string reason = !signatureMatches ? "capture-signature-changed" : "projection-frame-record-missing";
        AppendDebugLog("EnsureCaptureCacheValidity detected change reason=" + reason + ". Preserving server-managed expression cache files.");
        // The dirty flag is cleared on every path, while the face shell is marked for rebuilding.
        _captureCacheDirty = false;
        _faceShellDirty = true;

        // When a legacy renderer matches, only the projected textures are dropped, and the neutral
        // texture and the frame record are kept.
        if (matchesLegacyUntexturedRenderer || matchesLegacyUnweightedRenderer)
        {
            DiscardProjectedTextureCaches("projection-target-recovered");
            AppendDebugLog("EnsureCaptureCacheValidity recovered projection target; preserving neutral and capture frame for image verification.");
        }
        else if (!signatureMatches)
        {
            // A real signature change drops neutral, the frame record and the projected textures,
            // then reverts to the computed frame when there is one. A missing record alone runs
            // none of these steps.
            RemoveCachedTexture("neutral", true);
            DiscardPersistedProjectionFrame(reason);
            DiscardProjectedTextureCaches(reason);
            if (_computedProjectionFrame != null)
            {
                ApplyProjectionFrameData(_computedProjectionFrame);
                RefreshPatchPose();
                AppendDebugLog("EnsureCaptureCacheValidity reverted to computed frame center=" + FormatVector(patchCenterLocal) + " size=" + FormatVector2(patchSize));
            }
        }

        // The recovery flag is set on every changed path when the frame is managed here.
        if (ManagesProjectionFrame)
        {
            _needsProjectionFrameRecovery = true;
        }
        // The current signature is written after every change, so the next check matches unless
        // the pose or renderer changes again.
        WriteCaptureCacheSignature();
    }

    /// <summary>
    /// Writes the current signature. Missing storage skips the write, and write errors are only
    /// logged.
    /// </summary>
    private void WriteCaptureCacheSignature()
    {
        string signaturePath = GetCaptureSignaturePath();
        if (string.IsNullOrWhiteSpace(signaturePath))
        {
            return;
        }

        try
        {
            File.WriteAllText(signaturePath, BuildCaptureCacheSignature(null));
        }
        catch (Exception ex)
        {
            AppendDebugLog("WriteCaptureCacheSignature failed error=" + ex.Message);
        }
    }
}
