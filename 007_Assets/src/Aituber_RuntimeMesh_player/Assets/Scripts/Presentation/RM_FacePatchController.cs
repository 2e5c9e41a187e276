using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// Captures the character's neutral face, manages generated expression textures
/// and their lip-sync variants, and applies them to the head.
/// </summary>
public sealed partial class RM_FacePatchController : MonoBehaviour
{
    // ------------------------------------------------------------------
    // Public API
    // ------------------------------------------------------------------
    public async UniTask<bool> ShowExpressionAsync(string expressionKey, System.Threading.CancellationToken ct)
    {
        return await ShowExpressionInternalAsync(expressionKey, false, ct);
    }

    public void ConfigureVrmExportProjection()
    {
        expressionApplyMode = RM_FaceExpressionApplyMode.ProjectToTexture;
        useFaceShellOverlay = false;
        usePatchOverlayForExpressions = false;
    }

    public Material VrmProjectionMaterial => _projectionMaterial;

    public Texture2D BakeSavedVrmExpression(string key)
    {
        if (key == "neutral")
        {
            return CloneReadableTexture(_originalProjectionTextureReadable);
        }

        string filePath = GetTextureCachePath(key);
        if (!File.Exists(filePath))
        {
            return null;
        }

        Texture2D sourceTexture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
        try
        {
            if (!sourceTexture.LoadImage(File.ReadAllBytes(filePath)))
            {
                return null;
            }
            return BakeExpressionToProjectionTexture(key, sourceTexture);
        }
        finally
        {
            Destroy(sourceTexture);
        }
    }

    public async UniTask<bool> ShowOrCreateCustomExpressionAsync(
        string prompt,
        System.Threading.CancellationToken ct,
        string preferredLabel = null,
        bool forceRegenerate = false)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return false;
        }

        var entry = FindCustomExpressionByPrompt(prompt);
        if (entry == null)
        {
            entry = UpsertCustomExpressionEntry(preferredLabel, prompt);
        }

        if (_isGeneratingExpression)
        {
            Debug.LogWarning($"[FacePatch] ShowOrCreateCustomExpressionAsync skipped key={entry.key}: expression generation already in progress.");
            return false;
        }

        _isGeneratingExpression = true;
        try
        {
            if (!await GenerateLipSyncVariantsInternalAsync(entry.key, forceRegenerate, ct))
            {
                return false;
            }

            return await ShowExpressionInternalAsync(GetLipSyncCloseExpressionKey(entry.key), false, ct);
        }
        finally
        {
            _isGeneratingExpression = false;
        }
    }

    public async UniTask<bool> CreateNewCustomExpressionAsync(
        string prompt,
        System.Threading.CancellationToken ct,
        string preferredLabel = null)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return false;
        }

        RM_FaceExpressionEntry entry = CreateCustomExpressionEntry(preferredLabel, prompt);
        if (_isGeneratingExpression)
        {
            Debug.LogWarning($"[FacePatch] CreateNewCustomExpressionAsync skipped key={entry.key}: expression generation already in progress.");
            return false;
        }

        _isGeneratingExpression = true;
        try
        {
            if (!await GenerateLipSyncVariantsInternalAsync(entry.key, true, ct))
            {
                return false;
            }

            return await ShowExpressionInternalAsync(GetLipSyncCloseExpressionKey(entry.key), false, ct);
        }
        finally
        {
            _isGeneratingExpression = false;
        }
    }

    public RM_FaceExpressionEntry CreatePendingCustomExpressionEntry(string preferredLabel, string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            return null;
        }

        return CreateCustomExpressionEntry(preferredLabel, prompt);
    }

    public static bool IsFaceExpressionEditPrompt(string prompt)
    {
        return NormalizePrompt(prompt).StartsWith(FaceExpressionEditPromptPrefix, System.StringComparison.Ordinal);
    }

    public static string EnsureFacePaintPreservationPrompt(string prompt)
    {
        string result = NormalizePrompt(prompt);
        if (string.IsNullOrWhiteSpace(result))
        {
            return string.Empty;
        }

        result = result.Replace(LegacyFacePaintPreservationInstructionV1, FacePaintPreservationInstruction, System.StringComparison.Ordinal);
        result = result.Replace(LegacyFacePaintPreservationInstructionV2, FacePaintPreservationInstruction, System.StringComparison.Ordinal);

        result = result.Replace(
            "Keep eyelids, eye-line edges, and the skin around both eyes clean, smooth, and artifact-free.",
            "When modifying the eyes or mouth for the expression, keep redrawn eyelid and mouth lines clean, smooth, and free of new AI artifacts while keeping all pre-existing painted strokes and asymmetric marks on the face and skin untouched.",
            System.StringComparison.Ordinal);

        result = result.Replace(
            "Do not add cracks, broken eyelid lines, broken line fragments, dotted eyelashes, speckles, rough hatching, scars, extra wrinkles, dirt, texture noise, skin-colored holes, or jagged artifacts around the eyes.",
            "Do not introduce new cracks, broken eyelid lines, broken line fragments, dotted eyelashes, unintended speckles, rough hatching, new dirt, skin-colored holes, or jagged rendering artifacts around the eyes, while keeping all existing painted strokes, freehand lines, and asymmetric marks from the input image untouched without auto-correcting or symmetrizing them.",
            System.StringComparison.Ordinal);

        result = result.Replace(
            "Do not add cracks, broken line fragments, dots, speckles, rough hatching, dirty texture noise, scars, extra wrinkles, jagged artifacts, skin-colored holes, or extra eyelashes around the eyelids or eye corners.",
            "Do not introduce new cracks, broken line fragments, unintended dots or speckles, rough hatching, new dirty texture noise, extra wrinkles, jagged artifacts, skin-colored holes, or extra eyelashes around the eyelids or eye corners, while keeping all existing painted strokes, freehand lines, and asymmetric marks from the input image untouched without auto-correcting or symmetrizing them.",
            System.StringComparison.Ordinal);

        if (!result.Contains("NOT an editing mask", System.StringComparison.OrdinalIgnoreCase))
        {
            result = result.TrimEnd() + " IMPORTANT: Any flat, unshaded, or asymmetric hand-drawn colored brush strokes, marker lines, scribbles, or painted marks on the face, cheeks, chin, mouth, hair, or neck are INTENTIONAL permanent texture art that MUST remain visible in the output image at the exact same pixel positions, thickness, color, and asymmetric trajectory. They are NOT an editing mask, NOT a redaction/annotation marker, and NOT dirt or blemishes to remove, and they must NOT be auto-corrected, tidied up, or converted into symmetrical cheek paint. Keep 100% of those asymmetric drawn brush strokes intact on top of the surface exactly where they are in the input image.";
        }

        return NormalizePrompt(result);
    }

    public static string BuildFaceExpressionEditPrompt(string expressionInstruction)
    {
        string instruction = NormalizePrompt(expressionInstruction);
        if (string.IsNullOrWhiteSpace(instruction))
        {
            return string.Empty;
        }

        return
            "Please edit this input character face image. " +
            "Keep the same character identity and anime-style 3D rendering exactly the same. " +
            "Keep the face position, face size, head angle, camera angle, framing, left-right orientation, and background exactly the same. " +
            "Keep the hairstyle, hair length, hair volume, hair accessories, outfit, clothing design, neck, choker, body pose, colors, and lighting exactly the same. " +
            "Do not change the face shape, head silhouette, hair, outfit, accessories, body, pose, camera, or composition. " +
            "IMPORTANT: Any flat, unshaded, or asymmetric hand-drawn colored brush strokes, marker lines, scribbles, or painted marks on the face, cheeks, chin, mouth, hair, or neck are INTENTIONAL permanent texture art that MUST remain visible in the output image at the exact same pixel positions, thickness, color, and asymmetric trajectory. They are NOT an editing mask, NOT a redaction/annotation marker, and NOT dirt or blemishes to remove, and they must NOT be auto-corrected, tidied up, or converted into symmetrical cheek paint. Keep 100% of those asymmetric drawn brush strokes intact on top of the surface exactly where they are in the input image. " +
            "Change only the facial expression areas that are necessary for the requested emotion. " +
            "Do not edit eyelids or eye-line details unless the requested expression explicitly needs it. " +
            "When modifying the eyes or mouth for the expression, keep redrawn eyelid and mouth lines clean, smooth, and free of new AI artifacts while keeping all pre-existing painted strokes and asymmetric marks on the face and skin untouched. " +
            "If closed smiling eyes are needed, draw each eye as one simple single continuous smooth crescent eyelid line with clean symmetrical ends. " +
            "Do not introduce new cracks, broken eyelid lines, broken line fragments, dotted eyelashes, unintended speckles, rough hatching, new dirt, skin-colored holes, or jagged rendering artifacts around the eyes, while keeping all existing painted strokes, freehand lines, and asymmetric marks from the input image untouched without auto-correcting or symmetrizing them. " +
            "Apply only this custom facial expression instruction, without adding any other template expression elements: \"" +
            instruction +
            "\". Do not mirror the image.";
    }

    public async UniTask<string> EnsureNeutralImageFileAsync(System.Threading.CancellationToken ct)
    {
        if (NeutralTexture != null && !HasMeaningfulVisiblePixels(NeutralTexture, out int neutralVisiblePixels, out int neutralColoredPixels))
        {
            AppendDebugLog(string.Format(
                "EnsureNeutralImageFile rejected blank neutral visible={0} colored={1}",
                neutralVisiblePixels,
                neutralColoredPixels));
            RemoveCachedTexture("neutral", true);
        }

        if (NeutralTexture == null)
        {
            bool ok = await CaptureNeutralAndApplyAsync(ct, false, false);
            if (!ok)
            {
                return string.Empty;
            }
        }

        string path = GetTextureCachePath("neutral");
        if (NeutralTexture != null && !string.IsNullOrWhiteSpace(path) && !File.Exists(path))
        {
            SafeSaveTexture(NeutralTexture, "neutral");
        }

        return path;
    }

    public RM_ExpressionImageRegion CreateExpressionImageRegion(string sourceImagePath)
    {
        if (sourceRenderer == null || sourceRenderer.sharedMesh == null || headBone == null || !TryPrepareBindPoseFrameBasis())
            throw new System.InvalidOperationException(RM_Loc.T("表情生成用の顔を確認できませんでした。キャラを読み込み直してください。"));
        var size = RM_ExpressionImageRegion.ReadPngSize(sourceImagePath);
        var neutralSize = RM_ExpressionImageRegion.ReadPngSize(GetTextureCachePath("neutral"));
        if (size != neutralSize)
            throw new System.InvalidOperationException(RM_Loc.T("表情の元画像とNeutral画像のサイズが一致しません。"));
        if (_headWeightsUnreliable)
        {
            var fallback = CreateHeadFrameFallbackExpressionImageRegion(size);
            AppendDebugLog($"ExpressionImageRegion version={fallback.version} fallback=projection-mask coverage={_headWeightCoverage:F3} source={size.x}x{size.y} rect=({fallback.x},{fallback.y},{fallback.width},{fallback.height})");
            return fallback;
        }
        Mesh mesh = sourceRenderer.sharedMesh;
        Vector3[] vertices = mesh.vertices, normals = mesh.normals;
        BoneWeight[] weights = mesh.boneWeights;
        int headIndex = System.Array.IndexOf(sourceRenderer.bones, headBone);
        if (headIndex < 0 || weights.Length != vertices.Length || normals.Length != vertices.Length)
            throw new System.InvalidOperationException("Face mesh has no usable head weights or normals.");
        GetPatchFrameWorldBasis(out Vector3 origin, out Vector3 front, out Vector3 up);
        Vector3 viewFront = facingFlipped ? -front : front;
        Quaternion viewRotation = Quaternion.LookRotation(-viewFront, up);
        Vector3 viewRight = viewRotation * Vector3.right;
        Vector3 viewUp = viewRotation * Vector3.up;
        Matrix4x4 meshToWorld = headBone.localToWorldMatrix * _meshToHeadLocal;
        Matrix4x4 normalMatrix = meshToWorld.inverse.transpose;
        bool[] captureMask = RM_FaceProjectionSurface.BuildCaptureVertexMask(sourceRenderer);
        float neckFloorY = float.NegativeInfinity;
        bool hasNeckFloorFace = !_bustMode &&
            RM_FaceProjectionSurface.TryGetSplitNeckFloor(
                modelRoot,
                headBone,
                _meshToHeadLocal,
                out neckFloorY);
        if (hasNeckFloorFace)
        {
            neckFloorY = Mathf.Min(
                neckFloorY,
                _meshToHeadLocal.inverse.MultiplyPoint3x4(Vector3.zero).y);
        }
        List<Vector2> core = new List<Vector2>();
        float size_ = GetCaptureViewWorldSize();
        for (int i = 0; i < vertices.Length; i++)
        {
            if (!(captureMask == null || captureMask[i])) continue;
            if (hasNeckFloorFace && vertices[i].y < neckFloorY) continue;
            if (GetWeightForBone(weights[i], headIndex) < 0.5f) continue;
            if (Vector3.Dot(normalMatrix.MultiplyVector(normals[i]).normalized, viewFront
                ) < HeadBoundsFaceNormalDot)
                continue;
            Vector3 offset = meshToWorld.MultiplyPoint3x4(vertices[i]) - origin;
            core.Add(new Vector2(
                .5f + Vector3.Dot(offset, viewRight) / size_,
                .5f - Vector3.Dot(offset, viewUp) / size_));
        }
        RM_ExpressionImageRegion region;
        try { region = RM_ExpressionImageRegion.FromFaceCore(core, size.x, size.y); }
        catch (System.InvalidOperationException e)
        {
            AppendDebugLog($"ExpressionImageRegion failed core={core.Count} coverage={_headWeightCoverage:F3} error={e.Message}");
            RM_Telemetry.TrackWarning("expression.region_unavailable", ("core", core.Count), ("coverage", System.Math.Round(_headWeightCoverage, 3)), ("bust", _bustMode));
            throw;
        }
        AppendDebugLog($"ExpressionImageRegion version={region.version} core={core.Count} source={size.x}x{size.y} rect=({region.x},{region.y},{region.width},{region.height})");
        return region;
    }

    private RM_ExpressionImageRegion CreateHeadFrameFallbackExpressionImageRegion(Vector2Int size)
    {
        Vector2 center = new Vector2(
            _defaultProjectionFaceMaskCaptured ? _defaultProjectionFaceMaskCenter.x : projectionFaceMaskCenter.x,
            0.5f);
        Vector2 radius = _defaultProjectionFaceMaskCaptured ? _defaultProjectionFaceMaskRadius : projectionFaceMaskRadius;
        Vector2 effective = new Vector2(radius.x, Mathf.Max(radius.y, 0.4f));
        return RM_ExpressionImageRegion.FromTopLeftNormalizedRect(
            center.x - effective.x,
            1f - (center.y + effective.y),
            center.x + effective.x,
            1f - (center.y - effective.y),
            size.x,
            size.y);
    }

    public async UniTask<bool> ImportGeneratedExpressionImageAsync(
        string expressionKey,
        string label,
        string prompt,
        string imagePath,
        System.Threading.CancellationToken ct,
        bool applyAfterImport = true,
        string sourceAituberId = null,
        string sourceJobId = null)
    {
        if (string.IsNullOrWhiteSpace(expressionKey) ||
            string.IsNullOrWhiteSpace(imagePath) ||
            !File.Exists(imagePath))
        {
            Debug.LogWarning($"[FacePatch] ImportGeneratedExpressionImage skipped key={expressionKey} path={imagePath} exists={(!string.IsNullOrWhiteSpace(imagePath) ? File.Exists(imagePath).ToString() : "false")}");
            return false;
        }

        if (IsRejectedExpressionSource(sourceJobId, null) || IsExpressionDeleted(expressionKey))
        {
            AppendDebugLog($"ImportGeneratedExpressionImage skipped key={expressionKey} reason=auxiliary-capture-source");
            return false;
        }

        EnsureExpressionLibraryLoaded();
        if (!TryParseLipSyncVariantKey(expressionKey, out _, out _) &&
            !IsBuiltInExpressionKey(expressionKey) &&
            !_expressionLibrary.customExpressions.Any(x => string.Equals(x.key, expressionKey, System.StringComparison.OrdinalIgnoreCase)))
        {
            string now = System.DateTime.UtcNow.ToString("o");
            bool keepDisabled = _expressionLibrary.disabledExpressionKeys != null
                && _expressionLibrary.disabledExpressionKeys.Any(k => string.Equals(k, expressionKey, System.StringComparison.OrdinalIgnoreCase));
            _expressionLibrary.customExpressions.Insert(0, new RM_FaceExpressionEntry
            {
                key = expressionKey,
                label = string.IsNullOrWhiteSpace(label) ? expressionKey : label.Trim(),
                prompt = prompt ?? string.Empty,
                isBuiltIn = false,
                disabledInStreaming = keepDisabled,
                createdAtIso = now,
                updatedAtIso = now
            });
            SaveExpressionLibrary();
        }

        string importStorageKey = StorageKey; // capture before async await
        byte[] bytes = await ReadFileBytesAsync(imagePath, ct, $"ImportGeneratedExpressionImage key={expressionKey}");
        ct.ThrowIfCancellationRequested();

        // Abort if this component was destroyed, the storage context changed,
        // or the expression was deleted while awaiting.
        if (this == null || !string.Equals(importStorageKey, StorageKey, StringComparison.Ordinal) || IsExpressionDeleted(expressionKey))
        {
            return false;
        }

        if (bytes == null || bytes.Length == 0)
        {
            Debug.LogWarning($"[FacePatch] ImportGeneratedExpressionImage read empty key={expressionKey} path={imagePath}");
            return false;
        }

        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false)
        {
            name = "CloudExpression_" + expressionKey
        };
        if (!texture.LoadImage(bytes, markNonReadable: false))
        {
            Destroy(texture);
            Debug.LogWarning($"[FacePatch] ImportGeneratedExpressionImage decode failed key={expressionKey} bytes={bytes.Length} path={imagePath}");
            return false;
        }

        EnsureNeutralTextureLoadedForMask();
        ProcessExpressionTexture(expressionKey, texture);
        _textureCache[expressionKey] = texture;
        SafeSaveTexture(texture, expressionKey);
        DiscardProjectedTextureCache(expressionKey);
        TryBakeAndSaveProjectedTexture(expressionKey, texture);
        RecordExpressionSource(expressionKey, sourceAituberId, sourceJobId);

        Debug.Log($"[FacePatch] ImportGeneratedExpressionImage cached key={expressionKey} size={texture.width}x{texture.height} bytes={bytes.Length} path={imagePath} cachePath={GetTextureCachePath(expressionKey)} applyAfterImport={applyAfterImport}");

        if (!applyAfterImport)
        {
            if (string.Equals(_currentExpressionKey, expressionKey, StringComparison.OrdinalIgnoreCase))
            {
                ApplyExpressionTexture(texture, expressionKey);
            }
            return true;
        }

        if (!ApplyExpressionTexture(texture, expressionKey))
        {
            return false;
        }

        _currentExpressionKey = expressionKey;
        _lastNonNeutralExpressionKey = expressionKey;
        return true;
    }

    public string GetLipSyncCloseExpressionKey(string baseExpressionKey)
    {
        return BuildLipSyncVariantKey(ResolveExpressionFamilyKey(baseExpressionKey), "close");
    }

    public string GetLipSyncVariantExpressionKey(string baseExpressionKey, string mouthShapeKey)
    {
        return BuildLipSyncVariantKey(ResolveExpressionFamilyKey(baseExpressionKey), mouthShapeKey);
    }

    public bool TryBuildLipSyncVariantRequest(
        string baseExpressionKey,
        string mouthShapeKey,
        out string expressionKey,
        out string label,
        out string prompt,
        out string sourceExpressionKey)
    {
        expressionKey = string.Empty;
        label = string.Empty;
        prompt = string.Empty;
        sourceExpressionKey = string.Empty;

        RM_FaceExpressionEntry entry = BuildLipSyncVariantEntry(baseExpressionKey, mouthShapeKey);
        if (entry == null || string.IsNullOrWhiteSpace(entry.key))
        {
            return false;
        }

        expressionKey = entry.key;
        label = entry.label;
        prompt = entry.prompt;
        string normalizedMouthShapeKey = NormalizeLipSyncMouthShapeKey(mouthShapeKey);
        bool baseExpression = string.Equals(ResolveExpressionFamilyKey(baseExpressionKey), DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase);
        sourceExpressionKey = string.Equals(normalizedMouthShapeKey, "close", StringComparison.OrdinalIgnoreCase)
            ? (baseExpression ? "neutral" : ResolveExpressionFamilyKey(baseExpressionKey))
            : GetLipSyncCloseExpressionKey(baseExpressionKey);
        return true;
    }

    public string GetCachedExpressionImageFilePath(string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return string.Empty;
        }

        string filePath = GetTextureCachePath(expressionKey);
        if (!string.IsNullOrWhiteSpace(filePath) && File.Exists(filePath))
        {
            if (CachedTextureFileHasMeaningfulVisiblePixels(filePath, expressionKey))
            {
                return filePath;
            }

            // A blank file is rejected; protected keys keep it on disk,
            // all others have it removed.
            if (IsProtectedCacheKey(expressionKey))
            {
                AppendDebugLog($"GetCachedExpressionImageFilePath rejected blank (kept on disk) key={expressionKey} path={filePath}");
                return string.Empty;
            }

            RemoveCachedTexture(expressionKey, true);
            return string.Empty;
        }

        if (_textureCache.TryGetValue(expressionKey, out Texture2D cachedTexture) && cachedTexture != null)
        {
            SafeSaveTexture(cachedTexture, expressionKey);
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return string.Empty;
            }
            return filePath;
        }

        return string.Empty;
    }

    public bool IsCurrentExpressionInBase(string baseExpressionKey)
    {
        if (!TryGetLipSyncBaseExpressionKey(CurrentExpressionKey, out string currentBase))
        {
            return string.Equals(CurrentExpressionKey, baseExpressionKey, StringComparison.OrdinalIgnoreCase);
        }

        return string.Equals(currentBase, baseExpressionKey, StringComparison.OrdinalIgnoreCase);
    }

    public bool IsCurrentLipSyncVariant(string baseExpressionKey, string mouthShapeKey)
    {
        return string.Equals(
            CurrentExpressionKey,
            GetLipSyncVariantExpressionKey(baseExpressionKey, mouthShapeKey),
            StringComparison.OrdinalIgnoreCase);
    }

    public bool HasAllLipSyncVariants(string baseExpressionKey)
    {
        return !HasMissingLipSyncVariants(baseExpressionKey);
    }

    public bool HasMissingLipSyncVariants(string baseExpressionKey)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return true;
        }

        baseExpressionKey = ResolveExpressionFamilyKey(baseExpressionKey);
        return DefaultLipSyncMouthShapes.Any(shape =>
            !HasCachedExpressionTexture(BuildLipSyncVariantKey(baseExpressionKey, shape.key)));
    }

    public bool HasLipSyncVariant(string baseExpressionKey, string mouthShapeKey)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey) || string.IsNullOrWhiteSpace(mouthShapeKey))
        {
            return false;
        }

        return HasCachedExpressionTexture(GetLipSyncVariantExpressionKey(baseExpressionKey, mouthShapeKey));
    }

    public bool HasExpressionCache(string expressionKey)
    {
        return !string.IsNullOrWhiteSpace(expressionKey) && HasCachedExpressionTexture(expressionKey);
    }

    public void ClearExpressionFamilyCache(string baseExpressionKey, bool includeBaseExpression = true)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return;
        }

        string familyKey = ResolveExpressionFamilyKey(baseExpressionKey);
        if (string.IsNullOrWhiteSpace(familyKey) || string.Equals(familyKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (includeBaseExpression)
        {
            RemoveCachedTexture(familyKey, true);
        }

        foreach (string variantKey in EnumerateLipSyncVariantKeys(familyKey))
        {
            RemoveCachedTexture(variantKey, true);
        }

        if (IsCurrentExpressionInBase(familyKey) ||
            string.Equals(CurrentExpressionKey, familyKey, StringComparison.OrdinalIgnoreCase))
        {
            _currentExpressionKey = "neutral";
        }

        if (string.Equals(_lastNonNeutralExpressionKey, familyKey, StringComparison.OrdinalIgnoreCase) ||
            (TryGetLipSyncBaseExpressionKey(_lastNonNeutralExpressionKey, out string lastBase) &&
             string.Equals(lastBase, familyKey, StringComparison.OrdinalIgnoreCase)))
        {
            _lastNonNeutralExpressionKey = string.Empty;
        }
    }

    /// <summary>
    /// Drop the in-memory texture / projected-texture references for an
    /// expression family and its variants, WITHOUT deleting the disk PNG /
    /// projected cache. Returns the number of textures released (for diagnostics).
    /// </summary>
    public int EvictExpressionFamilyFromMemory(string baseExpressionKey)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return 0;
        }

        string familyKey = ResolveExpressionFamilyKey(baseExpressionKey);
        if (string.IsNullOrWhiteSpace(familyKey) || string.Equals(familyKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            return 0;
        }

        int evicted = EvictCachedTextureFromMemory(familyKey);
        foreach (string variantKey in EnumerateLipSyncVariantKeys(familyKey))
        {
            evicted += EvictCachedTextureFromMemory(variantKey);
        }

        if (evicted > 0)
        {
            AppendDebugLog($"EvictExpressionFamilyFromMemory base={familyKey} evicted={evicted}");
        }

        return evicted;
    }

    /// <summary>
    /// Destroy one key's Texture2D refs and drop them from the caches WITHOUT
    /// touching disk. A projected texture that is still bound as an applied
    /// texture is left alone so the live material never gets a destroyed handle.
    /// Returns the number of Texture2D objects destroyed.
    /// </summary>
    private int EvictCachedTextureFromMemory(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
        {
            return 0;
        }

        int released = 0;

        if (_textureCache.TryGetValue(key, out Texture2D sourceTexture))
        {
            if (sourceTexture != null)
            {
                Destroy(sourceTexture);
                released++;
            }
        }
        _textureCache.Remove(key);

        if (_projectedTextureCache.TryGetValue(key, out Texture2D projectedTexture))
        {
            if (projectedTexture != null)
            {
                // Never destroy the texture the live projection material currently shows.
                if (ReferenceEquals(projectedTexture, _appliedProjectionTexture)
                    || ReferenceEquals(projectedTexture, _appliedFaceShellTexture))
                {
                    return released;
                }
                Destroy(projectedTexture);
                released++;
            }
        }
        _projectedTextureCache.Remove(key);

        return released;
    }

    public async UniTask<bool> LoadLipSyncVariantsFromCacheAsync(string baseExpressionKey, System.Threading.CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey))
        {
            return false;
        }

        baseExpressionKey = ResolveExpressionFamilyKey(baseExpressionKey);
        bool loadedAll = true;
        foreach (RM_FaceLipSyncMouthShape mouthShape in DefaultLipSyncMouthShapes)
        {
            if (mouthShape == null || string.IsNullOrWhiteSpace(mouthShape.key))
            {
                continue;
            }

            if (!await TryLoadLipSyncVariantToCacheAsync(baseExpressionKey, mouthShape.key, ct))
            {
                loadedAll = false;
            }
        }

        LogLipSyncDiagnostic($"[AITuberLipSync] preload result base={baseExpressionKey} loadedAll={loadedAll} storage={_storageDirectory}");
        return loadedAll;
    }

    /// <summary>
    /// Loads ONLY the specified mouth-shape variants of a family from disk into
    /// the cache. Returns the number loaded.
    /// </summary>
    public async UniTask<int> LoadSpecificLipSyncVariantsAsync(
        string baseExpressionKey,
        IReadOnlyList<string> mouthShapeKeys,
        System.Threading.CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey) || mouthShapeKeys == null)
        {
            return 0;
        }

        baseExpressionKey = ResolveExpressionFamilyKey(baseExpressionKey);
        int loaded = 0;
        foreach (string mouthShapeKey in mouthShapeKeys)
        {
            if (string.IsNullOrWhiteSpace(mouthShapeKey))
            {
                continue;
            }

            ct.ThrowIfCancellationRequested();
            if (await TryLoadLipSyncVariantToCacheAsync(baseExpressionKey, mouthShapeKey, ct))
            {
                loaded++;
            }
        }

        LogLipSyncDiagnostic($"[AITuberLipSync] specific preload result base={baseExpressionKey} loaded={loaded} storage={_storageDirectory}");
        return loaded;
    }
}
