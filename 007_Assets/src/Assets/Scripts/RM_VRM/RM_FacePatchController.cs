/*
 * Manages lip-sync mouth-shape variants and the persisted expression library for the face patch.
 * Variant and base textures are looked up in memory first and then loaded from disk: projected
 * textures are tried first when projection is on without the face-shell overlay, and plain
 * textures are the fallback. Preloading finds expression families on disk by their "close" variant
 * files, and TryApplyCachedExpressionImmediately applies only what is already in memory.
 * Generation is guarded by the shared _isGeneratingExpression flag. Library edits (deletions,
 * streaming-disabled keys, restored cloud entries) change _expressionLibrary after
 * EnsureExpressionLibraryLoaded and persist through SaveExpressionLibrary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Checks four sources in a fixed order: projected memory cache, projected disk file, plain
    /// memory cache, then plain disk file. It returns true at the first non-null texture, and
    /// returns false only after all four miss.
    /// </summary>
    private async UniTask<bool> TryLoadLipSyncVariantToCacheAsync(string baseExpressionKey, string mouthShapeKey, CancellationToken ct)
    {
        // The one combined key is used for every lookup and for both file paths in the warning, so
        // base and mouth shape must already match how the variant files were named.
        var expressionKey = BuildLipSyncVariantKey(baseExpressionKey, mouthShapeKey);
        // The dictionary can hold a null value, so a null entry counts as a miss and the code
        // falls through to the disk load instead of reporting success.
        if (UsesTextureProjection && !UsesFaceShellOverlay && _projectedTextureCache.TryGetValue(expressionKey, out var cachedProjected) && cachedProjected != null)
        {
            LogLipSyncDiagnostic("[AITuberLipSync] projected cache already in memory key=" + expressionKey + " storage=" + _storageDirectory);
            return true;
        }

        // If the projected file is also missing, control falls through to the plain texture
        // sources, so a variant stored only as a plain texture still counts as loaded.
        if (UsesTextureProjection && !UsesFaceShellOverlay)
        {
            var loadedProjected = await TryLoadProjectedTextureAsync(expressionKey, ct);
            if (loadedProjected != null)
            {
                LogLipSyncDiagnostic($"[AITuberLipSync] projected cache loaded key={expressionKey} size={loadedProjected.width}x{loadedProjected.height} path={GetProjectedTextureCachePath(expressionKey)}");
                return true;
            }
        }

        if (_textureCache.TryGetValue(expressionKey, out var cached) && cached != null)
        {
            LogLipSyncDiagnostic("[AITuberLipSync] cache already in memory key=" + expressionKey + " storage=" + _storageDirectory);
            return true;
        }

        var loaded = await TryLoadCachedTextureAsync(expressionKey, ct);
        if (loaded != null)
        {
            LogLipSyncDiagnostic($"[AITuberLipSync] cache loaded key={expressionKey} size={loaded.width}x{loaded.height} path={GetTextureCachePath(expressionKey)}");
            return true;
        }

        // Both the plain and projected paths are logged because either could have satisfied the
        // request, depending on the projection mode.
        LogLipSyncWarning("[AITuberLipSync] cache missing key=" + expressionKey + " path=" + GetTextureCachePath(expressionKey) + " projectedPath=" + GetProjectedTextureCachePath(expressionKey));

        return false;
    }

    /// <summary>
    /// Returns how many families loaded, not how many were found. The default base key is always
    /// the first family tried, even when no file for it exists on disk.
    /// </summary>
    public async UniTask<int> PreloadAllCachedLipSyncVariantsAsync(CancellationToken ct)
    {
        var familyKeys = new List<string> { DefaultLipSyncBaseExpressionKey };
        if (!string.IsNullOrWhiteSpace(_storageDirectory) && Directory.Exists(_storageDirectory))
        {
            // A family is recognised only by its "close" variant file. For a file named
            // <family><separator>close.png, the family is the stem with the separator-plus-"close"
            // suffix cut off the end.
            var suffix = LipSyncVariantSeparator + "close";
            foreach (var file in Directory.GetFiles(_storageDirectory, "*" + suffix + ".png"))
            {
                var stem = Path.GetFileNameWithoutExtension(file);
                // Projected-texture files sit in the same folder and would otherwise be counted as
                // extra families. The EndsWith re-check with OrdinalIgnoreCase drops any stem the
                // file pattern matched that does not really end with the suffix.
                if (string.IsNullOrWhiteSpace(stem) || IsProjectedTextureFileStem(stem) || !stem.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Example: for a stem of 12 characters and a suffix of 6, Substring(0, 6) keeps
                // the first 6 characters, and the result is trimmed.
                var familyKey = stem.Substring(0, stem.Length - suffix.Length).Trim();
                // A case-insensitive duplicate check, so a file whose family equals the default
                // key in other casing does not load that family twice.
                if (!string.IsNullOrWhiteSpace(familyKey) && !familyKeys.Any(x => string.Equals(x, familyKey, StringComparison.OrdinalIgnoreCase)))
                {
                    familyKeys.Add(familyKey);
                }
            }
        }

        var loadedFamilies = 0;
        foreach (var familyKey in familyKeys)
        {
            // Cancellation is checked between families. Inside a family it only acts through the
            // token passed down.
            ct.ThrowIfCancellationRequested();
            if (await PreloadExpressionFamilyAsync(familyKey, ct))
            {
                loadedFamilies++;
            }
        }

        AppendDebugLog($"PreloadAllCachedLipSyncVariants families={familyKeys.Count} loaded={loadedFamilies} storage={_storageDirectory}");
        return loadedFamilies;
    }

    /// <summary>
    /// A family with any missing variant is refused entirely, so it is never half loaded. The base
    /// texture is preloaded first, but only the variant load decides the return value, so a missing
    /// base texture does not make this return false.
    /// </summary>
    public async UniTask<bool> PreloadExpressionFamilyAsync(string baseExpressionKey, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey)) return false;

        baseExpressionKey = ResolveExpressionFamilyKey(baseExpressionKey);
        if (HasMissingLipSyncVariants(baseExpressionKey))
        {
            return false;
        }

        await PreloadBaseExpressionTextureAsync(baseExpressionKey, ct);
        return await LoadLipSyncVariantsFromCacheAsync(baseExpressionKey, ct);
    }

    /// <summary>
    /// Uses the same four-source order as TryLoadLipSyncVariantToCacheAsync, applied to the family
    /// key itself. It returns nothing and does not log a miss, so callers cannot tell whether the
    /// base texture arrived.
    /// </summary>
    private async UniTask PreloadBaseExpressionTextureAsync(string familyKey, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(familyKey)) return;

        if (UsesTextureProjection && !UsesFaceShellOverlay)
        {
            if (_projectedTextureCache.TryGetValue(familyKey, out var cachedProjected) && cachedProjected != null)
            {
                return;
            }

            var loadedProjected = await TryLoadProjectedTextureAsync(familyKey, ct);
            if (loadedProjected != null)
            {
                LogLipSyncDiagnostic("[AITuberLipSync] base expression projected cache loaded key=" + familyKey + " storage=" + _storageDirectory);
                return;
            }
        }

        if (_textureCache.TryGetValue(familyKey, out var cached) && cached != null)
        {
            return;
        }

        var loaded = await TryLoadCachedTextureAsync(familyKey, ct);
        if (loaded != null)
        {
            LogLipSyncDiagnostic($"[AITuberLipSync] base expression cache loaded key={familyKey} size={loaded.width}x{loaded.height} storage={_storageDirectory}");
        }
    }

    /// <summary>
    /// Detects a large near-white rectangle in a patch texture. First it counts opaque pixels
    /// (alpha at least 200) and near-white pixels (RGB each at least 253), both overall and per 8x8
    /// block. If the white share is below BlankPatchArtifactRatio it stops. Otherwise it runs a
    /// largest-rectangle-in-histogram scan over the blocks that are at least 95% white.
    /// pureWhiteRatio is set whenever at least one pixel is opaque, even when the result is false.
    /// </summary>
    private static bool HasBlankPatchArtifact(Texture2D texture, out float pureWhiteRatio)
    {
        pureWhiteRatio = 0f;
        if (texture == null) return false;

        // GetPixels32 needs a CPU-readable texture. Its flat array is row-major, so a pixel sits
        // at y * width + x.
        var pixels = texture.GetPixels32();
        var blockSize = 8;
        // Ceiling division so partial edge blocks are kept. Example: a width of 100 gives (100 +
        // 7) / 8 = 13 blocks, and the last block is 4 pixels wide.
        var blocksX = (texture.width + blockSize - 1) / blockSize;
        var blocksY = (texture.height + blockSize - 1) / blockSize;
        var blankCounts = new int[blocksX * blocksY];
        var opaquePixels = 0;
        var blankPixels = 0;

        for (var y = 0; y < texture.height; y++)
        {
            for (var x = 0; x < texture.width; x++)
            {
                var pixel = pixels[y * texture.width + x];
                // Semi-transparent pixels count as neither opaque nor blank, so transparent
                // margins do not dilute the white ratio.
                if (pixel.a < 200) continue;

                opaquePixels++;
                if (pixel.r >= 253 && pixel.g >= 253 && pixel.b >= 253)
                {
                    blankPixels++;
                    blankCounts[(y / blockSize) * blocksX + (x / blockSize)]++;
                }
            }
        }

        // A fully transparent texture returns false with a ratio of 0, which also avoids dividing
        // by zero.
        if (opaquePixels <= 0) return false;
        pureWhiteRatio = (float)blankPixels / opaquePixels;
        if (pureWhiteRatio < RM_FacePatchController.BlankPatchArtifactRatio) return false;

        var heights = new int[blocksX];
        var rectangleStarts = new int[blocksX];
        var rectangleHeights = new int[blocksX];
        // Example: a 256x256 texture gives 30.72 pixels, so a qualifying rectangle needs at least
        // 4 blocks (32 pixels) in each direction.
        var minRectangleWidth = texture.width * 0.12f;
        var minRectangleHeight = texture.height * 0.12f;

        for (var by = 0; by < blocksY; by++)
        {
            // Height of the current block row, clamped at the bottom edge. Example: with a height
            // of 100 and by = 12, it is min(8, 100 - 96) = 4 rows.
            var rows = Mathf.Min(blockSize, texture.height - by * blockSize);
            for (var bx = 0; bx < blocksX; bx++)
            {
                var blockArea = Mathf.Min(blockSize, texture.width - bx * blockSize) * rows;
                // heights[bx] is the number of consecutive filled block rows ending at this row,
                // and it resets to 0 at a non-filled block. Example: a full 64-pixel block needs
                // ceil(60.8) = 61 white pixels to count as filled.
                heights[bx] = blankCounts[by * blocksX + bx] >= Mathf.CeilToInt(blockArea * 0.95f)
                    ? heights[bx] + 1
                    : 0;
            }

            // The stack holds strictly increasing heights with their leftmost start columns. The
            // sentinel pass below always empties it, so each row starts from an empty stack.
            var stackSize = 0;
            for (var bx = 0; bx <= blocksX; bx++)
            {
                // The extra pass at bx == blocksX uses height 0 as a sentinel, which pops every
                // remaining bar so rectangles reaching the right edge are still tested.
                var currentHeight = bx < blocksX ? heights[bx] : 0;
                var start = bx;
                while (stackSize > 0 && rectangleHeights[stackSize - 1] > currentHeight)
                {
                    stackSize--;
                    // The popped bar's start is carried over, so the lower bar pushed next extends
                    // left across the columns the taller bars covered.
                    start = rectangleStarts[stackSize];
                    // Width in pixels, clamped for a partial last block. Example: start = 2 and bx
                    // = 6 on a 100-pixel texture give min(100, 48) - 16 = 32.
                    var width = Mathf.Min(texture.width, bx * blockSize) - start * blockSize;
                    // Bottom edge minus top edge in pixels. Example: by = 5 and a height of 3
                    // blocks give min(H, 48) - 24 = 24 when H is at least 48.
                    var height = Mathf.Min(texture.height, (by + 1) * blockSize) - ((by + 1 - rectangleHeights[stackSize]) * blockSize);
                    // All three tests must pass: at least 12% of each dimension, and an area at
                    // least the ratio's share of the opaque pixels.
                    if (width >= minRectangleWidth && height >= minRectangleHeight && (float)width * height >= opaquePixels * BlankPatchArtifactRatio)
                    {
                        return true;
                    }
                }

                // A bar equal in height to the top of the stack is not pushed, because the
                // existing entry already starts further left and covers it.
                if (currentHeight > 0 && (stackSize == 0 || rectangleHeights[stackSize - 1] < currentHeight))
                {
                    rectangleStarts[stackSize] = start;
                    rectangleHeights[stackSize] = currentHeight;
                    stackSize++;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// True for "neutral" and for any key that parses as a lip-sync variant key, whatever its
    /// casing.
    /// </summary>
    private static bool IsProtectedCacheKey(string key)
    {
        return string.Equals(key, "neutral", StringComparison.OrdinalIgnoreCase) ||
               TryParseLipSyncVariantKey(key, out _, out _);
    }

    /// <summary>
    /// An empty current key or "neutral" falls back to the default base key. Any other key is
    /// reduced to its family key.
    /// </summary>
    public string GetPreferredLipSyncBaseExpressionKey()
    {
        var current = CurrentExpressionKey;
        if (string.IsNullOrWhiteSpace(current) || string.Equals(current, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            return DefaultLipSyncBaseExpressionKey;
        }

        return ResolveExpressionFamilyKey(current);
    }

    public string ResolveLipSyncBaseExpressionKey(string expressionKey)
    {
        return ResolveExpressionFamilyKey(expressionKey);
    }

    /// <summary>
    /// Works synchronously and never reads from disk: it only applies textures already held in
    /// memory, and returns false on a miss. Cache validation runs first when _validateExistingCache
    /// is set. The capture cache is revalidated only when it is marked dirty.
    /// </summary>
    public bool TryApplyCachedExpressionImmediately(string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return false;
        }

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
            AppendDebugLog("TryApplyCachedExpressionImmediately skipped cache validation key=" + expressionKey);
        }

        // Neutral requires NeutralTexture to be non-null, even in the projection-only branch that
        // does not apply it.
        if (string.Equals(expressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            if (NeutralTexture == null)
            {
                return false;
            }

            // Patch-overlay mode restores the original projection texture and also puts the
            // neutral texture on the patch. Plain projection mode only restores and hides the
            // shell, and the remaining mode only applies the texture.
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
            return true;
        }

        if (!string.Equals(expressionKey, "neutral", StringComparison.OrdinalIgnoreCase))
        {
            // Stored before any cache lookup, so even a failed apply changes the key
            // RegenerateCurrentExpressionAsync falls back to.
            _lastNonNeutralExpressionKey = expressionKey;
        }

        if (UsesTextureProjection && !UsesFaceShellOverlay && _projectedTextureCache.TryGetValue(expressionKey, out var cachedProjectedTexture) && cachedProjectedTexture != null)
        {
            if (ApplyProjectedTexture(cachedProjectedTexture, expressionKey))
            {
                SetFaceShellVisible(false);
                UpdatePatchVisibility();
                _currentExpressionKey = expressionKey;
                LogLipSyncDiagnostic("[AITuberLipSync] immediate projected apply success key=" + expressionKey);
                return true;
            }

            // A failed projected apply is only logged. Control continues to the plain-texture path
            // instead of returning.
            LogLipSyncWarning("[AITuberLipSync] immediate projected apply failed key=" + expressionKey + " path=" + GetProjectedTextureCachePath(expressionKey));
        }

        // A miss or a failed apply leaves _currentExpressionKey unchanged.
        if (!_textureCache.TryGetValue(expressionKey, out var cachedTexture) || cachedTexture == null)
        {
            LogLipSyncWarning("[AITuberLipSync] immediate apply failed: texture not in memory key=" + expressionKey + " path=" + GetTextureCachePath(expressionKey));
            return false;
        }

        if (!ApplyExpressionTexture(cachedTexture, expressionKey))
        {
            return false;
        }

        _currentExpressionKey = expressionKey;
        LogLipSyncDiagnostic("[AITuberLipSync] immediate apply success key=" + expressionKey);
        return true;
    }

    /// <summary>
    /// Single-flight: while _isGeneratingExpression is set, another call returns false at once
    /// rather than waiting. The finally block clears the flag after success, exception or
    /// cancellation alike.
    /// </summary>
    public async UniTask<bool> GenerateLipSyncVariantsAsync(string baseExpressionKey, CancellationToken ct, bool forceRegenerate = false)
    {
        if (string.IsNullOrWhiteSpace(baseExpressionKey)) return false;

        baseExpressionKey = ResolveExpressionFamilyKey(baseExpressionKey);

        if (_isGeneratingExpression)
        {
            Debug.LogWarning("[FacePatch] GenerateLipSyncVariantsAsync skipped key=" + baseExpressionKey + ": expression generation already in progress.");
            return false;
        }

        _isGeneratingExpression = true;
        try
        {
            return await GenerateLipSyncVariantsInternalAsync(baseExpressionKey, forceRegenerate, ct);
        }
        finally
        {
            _isGeneratingExpression = false;
        }
    }

    /// <summary>
    /// Refuses "neutral", the default base key and built-in keys. It switches to neutral first if
    /// the shown expression belongs to this family, then deletes the base texture and every variant
    /// texture from memory and disk. It returns true even when no custom library entry existed.
    /// </summary>
    public async UniTask<bool> DeleteExpressionAsync(string expressionKey, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(expressionKey)) return false;

        var baseExpressionKey = ResolveExpressionFamilyKey(expressionKey);
        if (string.IsNullOrWhiteSpace(baseExpressionKey) ||
            string.Equals(baseExpressionKey, "neutral", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(baseExpressionKey, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase) ||
            IsBuiltInExpressionKey(baseExpressionKey))
        {
            return false;
        }

        if (IsCurrentExpressionInBase(baseExpressionKey) || string.Equals(CurrentExpressionKey, baseExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            await ShowExpressionAsync("neutral", ct);
        }

        RemoveCachedTexture(baseExpressionKey, deleteOnDisk: true);
        foreach (var variantKey in EnumerateLipSyncVariantKeys(baseExpressionKey))
        {
            RemoveCachedTexture(variantKey, deleteOnDisk: true);
        }

        // The family is added to deletedExpressionKeys only when a custom entry was actually
        // removed. IsExpressionDeleted reads that list, so the sync and restore methods later skip
        // the family.
        if (RemoveCustomExpressionEntry(baseExpressionKey))
        {
            _expressionLibrary.deletedExpressionKeys ??= new List<string>();
            if (!_expressionLibrary.deletedExpressionKeys.Contains(baseExpressionKey))
                _expressionLibrary.deletedExpressionKeys.Add(baseExpressionKey);
            _expressionLibrary.disabledExpressionKeys?.RemoveAll(k => string.Equals(k, baseExpressionKey, StringComparison.OrdinalIgnoreCase));
            // Cloud keys are compared by their resolved family, so the cloud entries for the
            // family's variant keys are removed too.
            _cloudExpressionKeys.RemoveWhere(key => string.Equals(ResolveExpressionFamilyKey(key), baseExpressionKey, StringComparison.OrdinalIgnoreCase));
            SaveExpressionLibrary();
        }

        // TryGetLipSyncBaseExpressionKey also catches the case where the last non-neutral key was
        // a variant of the deleted family.
        if (string.Equals(_lastNonNeutralExpressionKey, baseExpressionKey, StringComparison.OrdinalIgnoreCase) ||
            (TryGetLipSyncBaseExpressionKey(_lastNonNeutralExpressionKey, out var lastNonNeutralBase) &&
             string.Equals(lastNonNeutralBase, baseExpressionKey, StringComparison.OrdinalIgnoreCase)))
        {
            _lastNonNeutralExpressionKey = string.Empty;
        }

        return true;
    }

    /// <summary>
    /// Newest first by parsed updatedAtIso. ToArray returns a fresh array, so the caller cannot
    /// reorder the library list, although the entries themselves are shared.
    /// </summary>
    public IReadOnlyList<RM_FaceExpressionEntry> GetCustomExpressions()
    {
        EnsureExpressionLibraryLoaded();
        return _expressionLibrary.customExpressions
            .OrderByDescending(x => ParseIsoTimestamp(x.updatedAtIso))
            .ToArray();
    }

    public bool IsExpressionDeleted(string expressionKey)
    {
        EnsureExpressionLibraryLoaded();
        var family = ResolveExpressionFamilyKey(expressionKey);
        // A missing deletedExpressionKeys list yields false through GetValueOrDefault.
        return (_expressionLibrary.deletedExpressionKeys?.Any(key => string.Equals(key, family, StringComparison.OrdinalIgnoreCase))).GetValueOrDefault();
    }

    /// <summary>
    /// "neutral", the default key and blank keys are never reported as disabled. Otherwise a key is
    /// disabled if its family is in the list or its custom entry has the disabledInStreaming flag
    /// set.
    /// </summary>
    public bool IsExpressionDisabledInStreaming(string expressionKey)
    {
        var family = ResolveExpressionFamilyKey(expressionKey);
        if (string.IsNullOrWhiteSpace(family) ||
            string.Equals(family, "neutral", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(family, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        EnsureExpressionLibraryLoaded();
        var disabled = _expressionLibrary.disabledExpressionKeys ?? new List<string>();
        if (disabled.Any(k => string.Equals(k, family, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        return _expressionLibrary.customExpressions?
            .FirstOrDefault(x => x != null && string.Equals(x.key, family, StringComparison.OrdinalIgnoreCase))?.disabledInStreaming == true;
    }

    public bool SetExpressionDisabledInStreaming(string expressionKey, bool disabled)
    {
        var family = ResolveExpressionFamilyKey(expressionKey);
        if (string.IsNullOrWhiteSpace(family) ||
            string.Equals(family, "neutral", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(family, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        EnsureExpressionLibraryLoaded();
        _expressionLibrary.disabledExpressionKeys ??= new List<string>();
        // Removes blanks and every copy of the family before adding it back once, so the list
        // holds the family at most once. Every matching custom entry flag is then mirrored.
        _expressionLibrary.disabledExpressionKeys.RemoveAll(k =>
            string.IsNullOrWhiteSpace(k) || string.Equals(k, family, StringComparison.OrdinalIgnoreCase));
        if (disabled)
        {
            _expressionLibrary.disabledExpressionKeys.Add(family);
        }

        if (_expressionLibrary.customExpressions != null)
        {
            foreach (var entry in _expressionLibrary.customExpressions)
            {
                if (entry != null && string.Equals(entry.key, family, StringComparison.OrdinalIgnoreCase))
                {
                    entry.disabledInStreaming = disabled;
                }
            }
        }

        SaveExpressionLibrary();
        return true;
    }

    /// <summary>
    /// Merges the list and the flagged custom entries into family keys. Results are deduplicated
    /// without regard to case, with list order first, and "neutral", the default key and deleted
    /// families are dropped.
    /// </summary>
    public List<string> GetDisabledExpressionKeys()
    {
        EnsureExpressionLibraryLoaded();
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var result = new List<string>();
        void AddKey(string rawKey)
        {
            var family = ResolveExpressionFamilyKey(rawKey);
            if (string.IsNullOrWhiteSpace(family) ||
                string.Equals(family, "neutral", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(family, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase) ||
                IsExpressionDeleted(family))
            {
                return;
            }

            if (keys.Add(family)) result.Add(family);
        }

        foreach (var key in _expressionLibrary.disabledExpressionKeys ?? new List<string>())
        {
            AddKey(key);
        }

        foreach (var entry in _expressionLibrary.customExpressions ?? new List<RM_FaceExpressionEntry>())
        {
            if (entry != null && entry.disabledInStreaming)
            {
                AddKey(entry.key);
            }
        }

        return result;
    }

    /// <summary>
    /// Replaces the disabled list rather than merging into it. An empty input clears every disabled
    /// key, while a null input changes nothing.
    /// </summary>
    public void SyncDisabledExpressionKeysFromCharacter(IEnumerable<string> disabledKeys)
    {
        if (disabledKeys == null) return;

        EnsureExpressionLibraryLoaded();
        var normalizedKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var disabled = new List<string>();
        foreach (var rawKey in disabledKeys)
        {
            var key = ResolveExpressionFamilyKey(rawKey);
            if (string.IsNullOrWhiteSpace(key) ||
                string.Equals(key, "neutral", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(key, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase) ||
                IsExpressionDeleted(key)) continue;

            if (normalizedKeys.Add(key)) disabled.Add(key);
        }

        _expressionLibrary.disabledExpressionKeys = disabled;
        if (_expressionLibrary.customExpressions != null)
        {
            foreach (var entry in _expressionLibrary.customExpressions)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.key)) continue;
                // Each entry flag is set to exactly match the new set, so entries that are absent
                // from it become enabled.
                entry.disabledInStreaming = normalizedKeys.Contains(entry.key);
            }
        }

        SaveExpressionLibrary();
    }

    /// <summary>
    /// Skips null, blank, built-in, deleted and already-present keys, and the existing-key test
    /// ignores case. Entries are added as the same objects passed in, and the library is saved only
    /// when at least one was added.
    /// </summary>
    public int AddMissingCustomExpressionEntries(IEnumerable<RM_FaceExpressionEntry> entries)
    {
        EnsureExpressionLibraryLoaded();
        var added = 0;
        foreach (var entry in entries ?? Enumerable.Empty<RM_FaceExpressionEntry>())
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.key)) continue;
            if (IsBuiltInExpressionKey(entry.key) || IsExpressionDeleted(entry.key)) continue;
            if (_expressionLibrary.customExpressions.Any(existing => string.Equals(existing.key, entry.key, StringComparison.OrdinalIgnoreCase))) continue;

            _expressionLibrary.customExpressions.Add(entry);
            added++;
        }

        if (added > 0)
        {
            SaveExpressionLibrary();
        }

        return added;
    }

    public int RestoreCloudExpressionMetadata(IEnumerable<RM_FaceExpressionEntry> entries, IEnumerable<string> availableKeys)
    {
        EnsureExpressionLibraryLoaded();
        // The cloud key set is rebuilt from availableKeys on every call, minus deleted keys, even
        // when no entries are added below.
        _cloudExpressionKeys.Clear();
        foreach (var key in availableKeys)
        {
            if (!IsExpressionDeleted(key)) _cloudExpressionKeys.Add(key);
        }

        var added = 0;
        foreach (var entry in entries)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.key)) continue;
            if (IsBuiltInExpressionKey(entry.key) || IsExpressionDeleted(entry.key)) continue;
            if (string.Equals(entry.key, DefaultLipSyncBaseExpressionKey, StringComparison.OrdinalIgnoreCase)) continue;
            if (string.Equals(entry.key, "neutral", StringComparison.OrdinalIgnoreCase)) continue;
            if (_expressionLibrary.customExpressions.Any(existing => string.Equals(existing.key, entry.key, StringComparison.OrdinalIgnoreCase))) continue;

            _expressionLibrary.customExpressions.Add(entry);
            added++;
        }

        if (added > 0) SaveExpressionLibrary();
        return added;
    }

    /// <summary>
    /// A key counts as available if its base texture or its "close" variant is cached locally, or
    /// if either key is in the cloud set.
    /// </summary>
    private bool IsExpressionAvailable(string key) => HasExpressionCache(key) || HasExpressionCache(GetLipSyncCloseExpressionKey(key)) || _cloudExpressionKeys.Contains(key) || _cloudExpressionKeys.Contains(GetLipSyncCloseExpressionKey(key));

    /// <summary>
    /// Lists the default key first with a localized label, then presets, then custom entries. It
    /// skips variant keys (those containing the separator), unavailable keys, duplicates and,
    /// unless requested, streaming-disabled keys. Custom entries are also checked against deleted
    /// keys.
    /// </summary>
    public IReadOnlyList<(string key, string label)> GetAvailableExpressionPaletteEntries(bool includeDisabledInStreaming = false)
    {
        var result = new List<(string key, string label)> { (DefaultLipSyncBaseExpressionKey, RM_Loc.T("標準")) };
        if (DefaultPresets != null)
        {
            foreach (var preset in DefaultPresets)
            {
                if (preset == null || string.IsNullOrWhiteSpace(preset.key) || preset.key.Contains(LipSyncVariantSeparator, StringComparison.OrdinalIgnoreCase)) continue;
                if (!includeDisabledInStreaming && IsExpressionDisabledInStreaming(preset.key)) continue;
                if (!IsExpressionAvailable(preset.key)) continue;
                if (!result.Any(x => string.Equals(x.key, preset.key, StringComparison.OrdinalIgnoreCase))) result.Add((preset.key, preset.label));
            }
        }

        EnsureExpressionLibraryLoaded();
        if (_expressionLibrary?.customExpressions != null)
        {
            foreach (var entry in _expressionLibrary.customExpressions)
            {
                if (entry == null || string.IsNullOrWhiteSpace(entry.key) || entry.key.Contains(LipSyncVariantSeparator, StringComparison.OrdinalIgnoreCase)) continue;
                if (IsExpressionDeleted(entry.key)) continue;
                if (!includeDisabledInStreaming && IsExpressionDisabledInStreaming(entry.key)) continue;
                if (!IsExpressionAvailable(entry.key)) continue;
                if (!result.Any(x => string.Equals(x.key, entry.key, StringComparison.OrdinalIgnoreCase))) result.Add((entry.key, entry.label));
            }
        }

        return result;
    }

    /// <summary>
    /// Uses the same entries as the palette, without disabled keys, and adds a description to each.
    /// </summary>
    public IReadOnlyList<(string key, string label, string description)> GetAvailableExpressionCatalogEntries()
    {
        var result = new List<(string key, string label, string description)>();
        foreach (var entry in GetAvailableExpressionPaletteEntries())
        {
            var key = entry.key;
            var label = entry.label;
            result.Add((key, label, ResolveExpressionDescription(key, label)));
        }

        return result;
    }

    /// <summary>
    /// The description comes from the first of these that exists: the built-in description, the
    /// trimmed prompt of the custom entry, the trimmed label, or an empty string.
    /// </summary>
    private string ResolveExpressionDescription(string expressionKey, string label)
    {
        if (!string.IsNullOrWhiteSpace(expressionKey) && BuiltInExpressionDescriptions.TryGetValue(expressionKey, out var builtInDescription))
        {
            return builtInDescription;
        }

        EnsureExpressionLibraryLoaded();
        var custom = _expressionLibrary?.customExpressions?
            .FirstOrDefault(x => x != null && string.Equals(x.key, expressionKey, StringComparison.OrdinalIgnoreCase));
        if (custom != null && !string.IsNullOrWhiteSpace(custom.prompt))
        {
            return custom.prompt.Trim();
        }

        return string.IsNullOrWhiteSpace(label) ? string.Empty : label.Trim();
    }

    /// <summary>
    /// While neutral is shown and a last non-neutral key is known, that key is regenerated instead
    /// of neutral. It makes the same ShowExpressionInternalAsync call with true that
    /// RegenerateExpressionAsync makes.
    /// </summary>
    public async UniTask<bool> RegenerateCurrentExpressionAsync(CancellationToken ct)
    {
        var target = CurrentExpressionKey;
        if (string.Equals(target, "neutral", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(_lastNonNeutralExpressionKey))
        {
            target = _lastNonNeutralExpressionKey;
        }
        AppendDebugLog("RegenerateCurrentExpressionAsync target=" + target + " current=" + CurrentExpressionKey + " lastNonNeutral=" + _lastNonNeutralExpressionKey);

        return await ShowExpressionInternalAsync(target, true, ct);
    }

    /// <summary>
    /// Passes the key through unchanged, with no fallback from neutral.
    /// </summary>
    public async UniTask<bool> RegenerateExpressionAsync(string expressionKey, CancellationToken ct)
    {
        return await ShowExpressionInternalAsync(expressionKey, true, ct);
    }
}
