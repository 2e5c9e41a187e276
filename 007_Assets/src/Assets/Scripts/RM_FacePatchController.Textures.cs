/*
 * Manages expression textures for the face controller: the PNG cache on disk, the in-memory
 * caches, and applying an expression through one of three paths. Those paths are a face-shell
 * decal, a projection baked into the body texture's UV layout, or a flat patch renderer. Loaded
 * and baked textures live in _textureCache and _projectedTextureCache; whichever texture is
 * currently shown is tracked in _appliedProjectionTexture, _appliedFaceShellTexture or
 * _patchTextureAssigned. Async loaders capture StorageKey before awaiting and drop their result if
 * the component was destroyed or the key changed meanwhile. The pixel helpers (bilinear sampling,
 * brush splatting, the non-face UV mask and seam padding) serve the projection bake, while the
 * static tables supply built-in presets, mouth shapes and descriptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 表情テクスチャのキャッシュ（メモリとディスク）、表情の適用、画素の標本化、
/// 表情画像を体テクスチャの UV へ焼き込む投影ベイクの補助と、ビルトイン表情・口形の表。
/// </summary>
public sealed partial class RM_FacePatchController : MonoBehaviour
{
    // ベースカラーのテクスチャ名（URP / 組み込み / glTFast）。見つかった順に使う。
    private static readonly string[] MainTexturePropertyNames = { "_BaseMap", "_MainTex", "baseColorTexture", "_BaseColorTexture" };

    /// <summary>
    /// Runs once before the type is first used. The description table uses a case-insensitive
    /// comparer, so "Smile" and "smile" find the same entry.
    /// </summary>
    static RM_FacePatchController()
    {
        // ラベルは日本語の原文で持ち、表示側で RM_Loc.T を通す（作成画面のテンプレートと同じ文言）。
        DefaultPresets = new[]
        {
            BuildPreset("smile", "笑顔", "自然でやさしい笑顔。口角を少し上げ、目元も柔らかくする。 English: a natural gentle smile; raise the mouth corners slightly and soften the eyes."),
            BuildPreset("blink", "まばたき", "自然な閉じ目。口元はニュートラルのままにする。 English: naturally closed eyes; keep the mouth neutral."),
            BuildPreset("angry", "怒り", "眉を少し寄せ、視線を強めた控えめな怒り表情。 English: a restrained angry face; draw the eyebrows slightly together and sharpen the gaze."),
            BuildPreset("sad", "悲しい", "目元を弱くし、口角を少し下げた悲しい表情。 English: a sad face; soften and lower the eyes and turn the mouth corners slightly down."),
            BuildPreset("surprised", "驚き", "目を少し見開き、口を小さく開いた驚き表情。 English: a surprised face; widen the eyes a little and open the mouth slightly."),
            BuildPreset("mouth_open", "口開き", "発話中に見える自然な小さめの口開き。目元はニュートラル。 English: a natural small open mouth as while speaking; keep the eyes neutral."),
        };

        // 先頭の close が他の口形の元画像になる（VRM のアトラスも同じ列順）。
        DefaultLipSyncMouthShapes = new[]
        {
            new RM_FaceLipSyncMouthShape { key = "close", label = "閉じ" },
            new RM_FaceLipSyncMouthShape { key = "a", label = "あ" },
            new RM_FaceLipSyncMouthShape { key = "i", label = "い" },
            new RM_FaceLipSyncMouthShape { key = "u", label = "う" },
            new RM_FaceLipSyncMouthShape { key = "e", label = "え" },
            new RM_FaceLipSyncMouthShape { key = "o", label = "お" },
        };

        // ローカル LLM に渡す表情一覧の説明（40 文字まで）。
        BuiltInExpressionDescriptions = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [DefaultLipSyncBaseExpressionKey] = "普段の落ち着いた顔。強い感情がないとき",
            ["smile"] = "嬉しい・楽しい・感謝しているとき",
            ["blink"] = "目を閉じる。照れる・眠い・しみじみするとき",
            ["angry"] = "怒っている・不満を伝えるとき",
            ["sad"] = "悲しい・寂しい・落ち込んでいるとき",
            ["surprised"] = "驚いた・意外なことを聞いたとき",
            ["mouth_open"] = "口を開ける。叫ぶ・元気よく呼びかけるとき",
        };
    }

    private static RM_FaceExpressionPreset BuildPreset(string key, string label, string instruction)
    {
        // The key and label pass through unchanged; only the instruction is wrapped into the full
        // edit prompt by BuildFaceExpressionEditPrompt.
        return new RM_FaceExpressionPreset
        {
            key = key,
            label = label,
            prompt = BuildFaceExpressionEditPrompt(instruction),
        };
    }

    // ------------------------------------------------------------------
    // Files
    // ------------------------------------------------------------------
    private void SafeSaveTexture(Texture2D texture, string key)
    {
        // Writes into the cache path for the key; a failure is only logged because the bool result
        // is ignored.
        WriteTexturePng(texture, GetTextureCachePath(key), "SafeSaveTexture key=" + key);
    }

    private void SaveDiagnosticTexture(Texture2D texture, string fileStem)
    {
        // Diagnostic images are written only while saveDiagnosticTextures is on.
        if (saveDiagnosticTextures)
        {
            WriteTexturePng(texture, GetDiagnosticTexturePath(fileStem), "SaveDiagnosticTexture stem=" + fileStem);
        }
    }

    // 失敗しても例外にせず、警告して false を返す。
    private bool WriteTexturePng(Texture2D texture, string path, string label)
    {
        // A null texture or blank path returns false without any log entry.
        if (texture == null || string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            // An existing file at the path is overwritten.
            File.WriteAllBytes(path, texture.EncodeToPNG());
            AppendDebugLog(label + " saved size=" + texture.width + "x" + texture.height + " path=" + path);
            return true;
        }
        catch (Exception ex)
        {
            AppendDebugLog(label + " failed path=" + path + " error=" + ex.Message);
            Debug.LogWarning("[FacePatch] 画像を保存できませんでした path=" + path + " error=" + ex.Message);
            return false;
        }
    }

    private async UniTask<byte[]> ReadFileBytesAsync(string path, CancellationToken ct, string label)
    {
        byte[] bytes = await RM_RuntimeImageIO.ReadFileBytesAsync(path, ct);
        // A null result is logged as 0 bytes and still returned as null.
        AppendDebugLog(label + " read bytes=" + (bytes != null ? bytes.Length : 0) + " path=" + path);
        return bytes;
    }

    private bool CachedTextureFileHasMeaningfulVisiblePixels(string path, string key)
    {
        byte[] bytes;
        try
        {
            bytes = File.ReadAllBytes(path);
        }
        catch (Exception ex)
        {
            // 読めないだけのファイルは空と決めつけず残す。
            AppendDebugLog("CachedTextureFileHasMeaningfulVisiblePixels read failed key=" + key + " error=" + ex.Message);
            return true;
        }

        // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
        try
        {
            int visiblePixels = 0;
            int coloredPixels = 0;
            // If decoding fails the pixel test is skipped, so the rejection log shows visible=0
            // colored=0.
            bool meaningful = texture.LoadImage(bytes) && HasMeaningfulVisiblePixels(texture, out visiblePixels, out coloredPixels);
            if (!meaningful)
            {
                AppendDebugLog("CachedTextureFileHasMeaningfulVisiblePixels rejected key=" + key + " visible=" + visiblePixels + " colored=" + coloredPixels + " path=" + path);
            }

            return meaningful;
        }
        finally
        {
            // The throwaway texture is destroyed whether the check returns or throws.
            Destroy(texture);
        }
    }

    // 表情画像を neutral の撮影解像度（正方形）にそろえる。差し替えたときは元を破棄して新しいものを返す。
    private Texture2D NormalizeExpressionTextureResolution(Texture2D texture, string key)
    {
        int size = captureResolution;
        // A size of 0 or 1 is left alone because the sampling below divides by size - 1.
        if (texture == null || size <= 1 || (texture.width == size && texture.height == size))
        {
            return texture;
        }

        Color32[] source = texture.GetPixels32();
        Color32[] pixels = new Color32[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Dividing by size - 1 maps the first and last column to u = 0 and u = 1, the edge
                // texel centres SamplePixelsBilinear expects. With captureResolution 512, a
                // 1024x768 image becomes 512x512 and is stretched rather than cropped.
                pixels[y * size + x] = SamplePixelsBilinear(source, texture.width, texture.height, x / (size - 1f), y / (size - 1f));
            }
        }

        Texture2D resized = new Texture2D(size, size, TextureFormat.RGBA32, false, false) { name = texture.name };
        resized.SetPixels32(pixels);
        resized.Apply(false, false);
        AppendDebugLog("NormalizeExpressionTextureResolution key=" + key + " " + texture.width + "x" + texture.height + " -> " + size + "x" + size);
        // The input is destroyed, so callers must switch to the returned texture.
        Destroy(texture);
        return resized;
    }

    // ------------------------------------------------------------------
    // Caches
    // ------------------------------------------------------------------
    private void ClearAllCachedTextures()
    {
        // The body material is pointed back at its original texture before the projected textures
        // it might reference are destroyed.
        RestoreOriginalProjectionTexture();
        foreach (Texture2D texture in _textureCache.Values.Concat(_projectedTextureCache.Values))
        {
            if (texture != null)
            {
                Destroy(texture);
            }
        }

        _textureCache.Clear();
        _projectedTextureCache.Clear();
        _appliedProjectionTexture = null;
        if (_appliedFaceShellTexture != null)
        {
            Destroy(_appliedFaceShellTexture);
            _appliedFaceShellTexture = null;
        }

        // The patch material is only touched when a texture was assigned to it.
        if (_patchTextureAssigned && patchRenderer != null)
        {
            SetMaterialMainTexture(patchRenderer.material, null);
        }

        _patchTextureAssigned = false;
        // Clearing the mask key forces the next bake to rebuild the non-face UV mask.
        _nonFaceUvMaskCache = null;
        _nonFaceUvMaskCacheKey = null;
    }

    private async UniTask<Texture2D> TryLoadProjectedTextureAsync(string key, CancellationToken ct)
    {
        string path = GetProjectedTextureCachePath(key);
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }

        // Captured before the await so a storage switch during the read can be detected.
        string storageKey = StorageKey;
        byte[] bytes = await ReadFileBytesAsync(path, ct, "TryLoadProjectedTexture key=" + key);
        // The comparison with null is Unity's check for a destroyed component; either case
        // discards the bytes.
        if (this == null || !string.Equals(storageKey, StorageKey, StringComparison.Ordinal))
        {
            return null;
        }

        return CacheProjectedTexture(key, bytes, path);
    }

    // 投影済み PNG は今の体テクスチャと同じ大きさのときだけ使う。壊れたもの・古いものは消す。
    private Texture2D CacheProjectedTexture(string key, byte[] bytes, string path)
    {
        // The body texture's readable copy is needed for the size comparison, so without it
        // nothing is cached.
        if (bytes == null || bytes.Length == 0 || _originalProjectionTextureReadable == null)
        {
            return null;
        }

        Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
        // A PNG that fails to decode or differs in size from the current body texture is treated
        // as stale, and its cache entry is discarded.
        if (!texture.LoadImage(bytes) ||
            texture.width != _originalProjectionTextureReadable.width ||
            texture.height != _originalProjectionTextureReadable.height)
        {
            AppendDebugLog("CacheProjectedTexture discarded key=" + key + " size=" + texture.width + "x" + texture.height + " path=" + path);
            Destroy(texture);
            DiscardProjectedTextureCache(key);
            return null;
        }

        ConfigureProjectedRuntimeTexture(texture);
        // Any older texture under the same key is released before the new one takes its slot.
        ReleaseProjectedTexture(key);
        _projectedTextureCache[key] = texture;
        return texture;
    }

    private bool TryBakeAndSaveProjectedTexture(string key, Texture2D expressionTexture)
    {
        // Baking needs projection mode without the face-shell overlay and with baking allowed.
        if (expressionTexture == null || !UsesTextureProjection || UsesFaceShellOverlay || !AllowProjectionBake)
        {
            return false;
        }

        Texture2D projected = BakeExpressionToProjectionTexture(key, expressionTexture);
        if (projected == null)
        {
            return false;
        }

        ReleaseProjectedTexture(key);
        // The baked texture is cached in memory before saving, so a failed PNG write still returns
        // true and the expression can be shown.
        _projectedTextureCache[key] = projected;
        WriteTexturePng(projected, GetProjectedTextureCachePath(key), "SaveProjectedTexture key=" + key);
        return true;
    }

    // 保存済みの表情画像ごとに、投影モードでは投影済み PNG を用意し、パッチモードではメモリへ読み込む。
    private async UniTask WarmCachedExpressionTexturesAsync(CancellationToken ct)
    {
        // A second call while a warm-up is running returns at once instead of running in parallel.
        if (_isWarmingExpressionCaches)
        {
            return;
        }

        string storageKey = StorageKey;
        _isWarmingExpressionCaches = true;
        _isWarmingForegroundActive = true;
        ExpressionCachePreparationTotal = 0;
        ExpressionCachePreparationCompleted = 0;
        try
        {
            // Only entries with a non-blank key and an existing cached PNG are warmed, with keys
            // deduplicated case-insensitively.
            string[] keys = EnumerateExpressionEntriesForCacheInvalidation()
                .Select(entry => entry.key)
                .Where(key => !string.IsNullOrWhiteSpace(key) && File.Exists(GetTextureCachePath(key)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            bool projects = UsesTextureProjection && !UsesFaceShellOverlay;
            // Checked before any capture, so true means a neutral image was already saved on disk.
            bool reusedNeutral = File.Exists(GetTextureCachePath("neutral"));
            if (NeutralTexture == null && await CaptureNeutralTextureAsync(ct) == null)
            {
                // 撮れなかった neutral は、表情を表示するときに撮り直す。
                _pendingNeutralCapture = true;
            }

            // 保存済みの neutral を使うときは、投影フレームが neutral と合っているか確かめてから焼く。
            bool canBake = projects && AllowProjectionBake && NeutralTexture != null;
            if (canBake && _needsProjectionFrameRecovery)
            {
                // Recovery is attempted only once; a freshly captured neutral needs no frame
                // check.
                canBake = !reusedNeutral || await EnsureProjectionFrameMatchesNeutralAsync(ct);
                _needsProjectionFrameRecovery = false;
            }

            // The neutral step counts as the first finished unit: with 3 keys the total is 4,
            // progress starts at 1 and ends at 4.
            ExpressionCachePreparationTotal = keys.Length + 1;
            ExpressionCachePreparationCompleted = 1;
            foreach (string key in keys)
            {
                ct.ThrowIfCancellationRequested();
                // Stops without finishing if the component was destroyed or the storage key
                // changed during an earlier await.
                if (this == null || !string.Equals(storageKey, StorageKey, StringComparison.Ordinal))
                {
                    return;
                }

                bool wasInMemory = _textureCache.ContainsKey(key);
                // Patch mode loads every key into memory. Projection mode only loads keys that
                // still lack a projected PNG, and only when baking is possible.
                if (!projects || (canBake && !File.Exists(GetProjectedTextureCachePath(key))))
                {
                    Texture2D source = wasInMemory ? _textureCache[key] : await TryLoadCachedTextureAsync(key, ct);
                    // A source that was loaded only so it could be baked is evicted afterwards,
                    // unless it was already in memory or is the expression currently shown.
                    if (projects && source != null && TryBakeAndSaveProjectedTexture(key, source) &&
                        !wasInMemory && !string.Equals(key, _currentExpressionKey, StringComparison.OrdinalIgnoreCase))
                    {
                        EvictCachedTextureFromMemory(key);
                    }
                }

                ExpressionCachePreparationCompleted++;
                // Yielding once per key spreads the work over frames and also observes
                // cancellation.
                await UniTask.Yield(ct);
            }

            AppendDebugLog("WarmCachedExpressionTextures done keys=" + keys.Length + " projected=" + projects + " baked=" + canBake);
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppendDebugLog("WarmCachedExpressionTextures failed error=" + ex.Message);
            Debug.LogWarning("[FacePatch] 表情キャッシュの準備に失敗しました: " + ex.Message + " debugLog=" + _debugLogPath);
        }
        finally
        {
            _isWarmingExpressionCaches = false;
            _isWarmingForegroundActive = false;
        }
    }

    // ------------------------------------------------------------------
    // Apply
    // ------------------------------------------------------------------
    private bool ApplyExpressionTexture(Texture2D texture, string key)
    {
        if (texture == null || string.IsNullOrWhiteSpace(key))
        {
            return false;
        }

        // The face-shell overlay takes priority. Projection is used next unless it runs as a patch
        // overlay, and otherwise the flat patch is used.
        if (UsesFaceShellOverlay)
        {
            return ApplyFaceShellTexture(texture, key);
        }

        if (UsesTextureProjection && !UsesProjectedPatchOverlay)
        {
            // The lookup order is memory, then the projected PNG on disk, then a fresh bake from
            // the given texture.
            if (!_projectedTextureCache.TryGetValue(key, out Texture2D projected) || projected == null)
            {
                string path = GetProjectedTextureCachePath(key);
                // This disk read is synchronous, unlike the async loaders.
                projected = File.Exists(path) ? CacheProjectedTexture(key, File.ReadAllBytes(path), path) : null;
                if (projected == null && TryBakeAndSaveProjectedTexture(key, texture))
                {
                    projected = _projectedTextureCache[key];
                }
            }

            // When no projected texture is available the method returns false and does not hide
            // the shell or change patch visibility.
            if (!ApplyProjectedTexture(projected, key))
            {
                AppendDebugLog("ApplyExpressionTexture projection unavailable key=" + key);
                return false;
            }

            SetFaceShellVisible(false);
            UpdatePatchVisibility();
            return true;
        }

        // The patch path puts the original body texture back, so a previously projected expression
        // does not stay visible underneath.
        RestoreOriginalProjectionTexture();
        SetFaceShellVisible(false);
        ApplyTexture(texture);
        UpdatePatchVisibility();
        return true;
    }

    private bool ApplyProjectedTexture(Texture2D projectedTexture, string key)
    {
        if (projectedTexture == null || _projectionMaterial == null)
        {
            return false;
        }

        // A different texture already stored under the key is released first. The same instance is
        // kept, because releasing it would destroy the texture being applied.
        if (_projectedTextureCache.TryGetValue(key, out Texture2D cached) && cached != projectedTexture)
        {
            ReleaseProjectedTexture(key);
        }

        _projectedTextureCache[key] = projectedTexture;
        // The shell texture is destroyed because the projection replaces the shell display.
        if (_appliedFaceShellTexture != null)
        {
            Destroy(_appliedFaceShellTexture);
            _appliedFaceShellTexture = null;
        }

        SetMaterialMainTexture(_projectionMaterial, projectedTexture);
        _appliedProjectionTexture = projectedTexture;
        AppendDebugLog("ApplyProjectedTexture key=" + key + " material=" + _projectionMaterial.name + " size=" + projectedTexture.width + "x" + projectedTexture.height);
        return true;
    }

    // 顔パッチ（頭の前に置く板）に画像を貼る。
    private void ApplyTexture(Texture2D texture)
    {
        if (patchRenderer == null)
        {
            return;
        }

        // Reading .material gives this renderer its own material instance, so the change does not
        // reach other renderers sharing the asset.
        Material material = patchRenderer.material;
        SetMaterialMainTexture(material, texture);
        ApplyTextureTransform(material);
        _patchTextureAssigned = texture != null;
    }

    // 顔シェル（デカール投影）には顔の中心部だけ、差分表示なら neutral から変わった画素だけを残して貼る。
    private bool ApplyFaceShellTexture(Texture2D texture, string key)
    {
        // Working on a readable clone leaves the cached expression texture untouched; the clone
        // becomes owned by _appliedFaceShellTexture.
        Texture2D shellTexture = CloneReadableTexture(texture);
        if (shellTexture == null || _faceShellMaterial == null || faceShellRenderer == null)
        {
            if (shellTexture != null)
            {
                Destroy(shellTexture);
            }

            return false;
        }

        Color32[] pixels = shellTexture.GetPixels32();
        Texture2D neutral = shellUseDeltaOverlay ? NeutralTexture : null;
        Color32[] neutralPixels = neutral != null ? neutral.GetPixels32() : null;
        int width = shellTexture.width;
        int height = shellTexture.height;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Sampling at texel centres: for width 256, x = 0 gives u ≈ 0.00195.
                float u = (x + 0.5f) / width;
                float v = (y + 0.5f) / height;
                int index = y * width + x;
                // A pixel survives only inside the core ellipse, and in delta mode only where it
                // differs meaningfully from the neutral pixel at the same u, v.
                bool keep = IsInsideShellSourceCoreMask(u, v) &&
                    (neutralPixels == null || HasMeaningfulDelta(pixels[index], SamplePixelsBilinear(neutralPixels, neutral.width, neutral.height, u, v)));
                if (!keep)
                {
                    // Rejected pixels become fully transparent so the shell shows nothing there.
                    pixels[index] = new Color32(0, 0, 0, 0);
                }
            }
        }

        shellTexture.SetPixels32(pixels);
        shellTexture.Apply(false, false);
        RestoreOriginalProjectionTexture();
        // The previous shell texture is destroyed only after the new one is ready, and then
        // replaced.
        if (_appliedFaceShellTexture != null)
        {
            Destroy(_appliedFaceShellTexture);
        }

        _appliedFaceShellTexture = shellTexture;
        SetMaterialMainTexture(_faceShellMaterial, shellTexture);
        if (_faceShellDirty)
        {
            // The shell mesh is rebuilt only when flagged dirty.
            RebuildFaceShellMesh(key, null, 0, 0);
        }

        UpdateFaceShellProjectorMaterial(true);
        SetFaceShellVisible(true);
        return true;
    }

    // ------------------------------------------------------------------
    // Materials and pixels
    // ------------------------------------------------------------------
    private static Texture2D CloneReadableTexture(Texture source)
    {
        if (source == null || source.width <= 0 || source.height <= 0)
        {
            return null;
        }

        // The active render texture is saved here and restored in finally, so callers see no
        // change to global render state.
        RenderTexture previous = RenderTexture.active;
        RenderTexture temporary = null;
        try
        {
            RenderTexture readSource = source as RenderTexture;
            if (readSource == null)
            {
                // Texture types other than RenderTexture and Texture2D are not copied.
                if (!(source is Texture2D texture2D))
                {
                    return null;
                }

                // 読み取り不可・圧縮のテクスチャも GPU で一度描き写してから読む。
                temporary = RenderTexture.GetTemporary(source.width, source.height, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
                Graphics.Blit(texture2D, temporary);
                readSource = temporary;
            }

            RenderTexture.active = readSource;
            Texture2D clone = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false)
            {
                name = source.name + "_Readable",
                filterMode = source.filterMode,
                wrapMode = source.wrapMode,
            };
            // ReadPixels copies from RenderTexture.active, which is why readSource was made active
            // first.
            clone.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0);
            clone.Apply(false, false);
            return clone;
        }
        finally
        {
            RenderTexture.active = previous;
            if (temporary != null)
            {
                RenderTexture.ReleaseTemporary(temporary);
            }
        }
    }

    // テクスチャが入っている最初のプロパティ。どれも空なら宣言されている最初のもの。
    private static string FindMainTextureProperty(Material material)
    {
        if (material == null)
        {
            return null;
        }

        string declared = null;
        // For example, if _MainTex is empty and baseColorTexture is set, baseColorTexture is
        // returned; if none holds a texture, the first declared name such as _BaseMap is returned.
        foreach (string property in MainTexturePropertyNames)
        {
            if (!material.HasProperty(property))
            {
                continue;
            }

            if (material.GetTexture(property) != null)
            {
                return property;
            }

            declared ??= property;
        }

        return declared;
    }

    private static Texture GetMaterialMainTexture(Material material)
    {
        string property = FindMainTextureProperty(material);
        return property != null ? material.GetTexture(property) : null;
    }

    private static Vector2 GetMaterialMainTextureScale(Material material)
    {
        string property = FindMainTextureProperty(material);
        // Without a known property, the scale defaults to (1, 1) and the offset below to (0, 0).
        return property != null ? material.GetTextureScale(property) : Vector2.one;
    }

    private static Vector2 GetMaterialMainTextureOffset(Material material)
    {
        string property = FindMainTextureProperty(material);
        return property != null ? material.GetTextureOffset(property) : Vector2.zero;
    }

    private static void SetMaterialMainTexture(Material material, Texture texture)
    {
        if (material == null)
        {
            return;
        }

        // Every declared name is set, not just the first, so shaders exposing several aliases all
        // show the same texture.
        foreach (string property in MainTexturePropertyNames)
        {
            if (material.HasProperty(property))
            {
                material.SetTexture(property, texture);
            }
        }
    }

    // u, v は 0..1 で、端の画素の中心が 0 と 1。色は不透明度で重み付けし、透明な黒がにじまないようにする。
    private static Color32 SamplePixelsBilinear(Color32[] pixels, int width, int height, float u, float v)
    {
        if (pixels == null || width <= 0 || height <= 0 || pixels.Length < width * height)
        {
            return default;
        }

        // u = 1 lands on the last texel index; the edge neighbour is clamped below.
        float x = Mathf.Clamp01(u) * (width - 1);
        float y = Mathf.Clamp01(v) * (height - 1);
        int x0 = (int)x;
        int y0 = (int)y;
        int x1 = Mathf.Min(x0 + 1, width - 1);
        int y1 = Mathf.Min(y0 + 1, height - 1);
        float tx = x - x0;
        float ty = y - y0;
        float r = 0f, g = 0f, b = 0f, a = 0f;
        // Colours are weighted by alpha, so a half-and-half mix of opaque red and transparent
        // black stays pure red with alpha near 128 instead of turning dark.
        void Add(Color32 pixel, float weight)
        {
            float alphaWeight = weight * pixel.a;
            r += pixel.r * alphaWeight;
            g += pixel.g * alphaWeight;
            b += pixel.b * alphaWeight;
            a += alphaWeight;
        }

        Add(pixels[y0 * width + x0], (1f - tx) * (1f - ty));
        Add(pixels[y0 * width + x1], tx * (1f - ty));
        Add(pixels[y1 * width + x0], (1f - tx) * ty);
        Add(pixels[y1 * width + x1], tx * ty);
        // If every contributing texel is transparent, transparent black is returned rather than
        // dividing by zero.
        if (a <= 0f)
        {
            return new Color32(0, 0, 0, 0);
        }

        return new Color32(
            (byte)Mathf.Clamp(Mathf.RoundToInt(r / a), 0, 255),
            (byte)Mathf.Clamp(Mathf.RoundToInt(g / a), 0, 255),
            (byte)Mathf.Clamp(Mathf.RoundToInt(b / a), 0, 255),
            (byte)Mathf.Clamp(Mathf.RoundToInt(a), 0, 255));
    }

    // 0..1 の外は「マスク外」。
    private static bool SampleMaskNearest(bool[] mask, int width, int height, float u, float v)
    {
        if (mask == null || width <= 0 || height <= 0 || mask.Length < width * height ||
            u < 0f || u > 1f || v < 0f || v > 1f)
        {
            return false;
        }

        // 整列の探索で何百万回も呼ばれるので、範囲内の u, v を四捨五入するだけにする。
        return mask[(int)(v * (height - 1) + 0.5f) * width + (int)(u * (width - 1) + 0.5f)];
    }

    // メッシュの UV を、マテリアルのタイリング・オフセットとラップを通した体テクスチャ上の 0..1 へ。
    private Vector2 TransformProjectionUv(Vector2 uv)
    {
        return new Vector2(
            WrapProjectionCoordinate(uv.x * _projectionUvScale.x + _projectionUvOffset.x),
            WrapProjectionCoordinate(uv.y * _projectionUvScale.y + _projectionUvOffset.y));
    }

    private float WrapProjectionCoordinate(float value)
    {
        if (value >= 0f && value <= 1f)
        {
            return value;
        }

        // Any mode other than Clamp wraps by the fractional part, so 1.25 becomes 0.25, while
        // Clamp turns it into 1.
        return _projectionWrapMode == TextureWrapMode.Clamp ? Mathf.Clamp01(value) : value - Mathf.Floor(value);
    }

    private void ConfigureProjectedRuntimeTexture(Texture2D texture)
    {
        if (texture == null)
        {
            return;
        }

        texture.wrapMode = _projectionWrapMode;
        // The filter mode copies the original body texture's when known, and bilinear otherwise.
        texture.filterMode = _originalProjectionTexture != null ? _originalProjectionTexture.filterMode : FilterMode.Bilinear;
        texture.name = (_originalProjectionTexture != null ? _originalProjectionTexture.name : "FaceProjection") + "_Expression";
    }

    // 表情画像の 1 画素を体テクスチャへ書く。中心の texel は常に上書きし、ブラシ半径の周りは
    // まだ書かれていない texel だけを埋める。新たに選ばれた texel の数を返す。
    private int SplatProjectedPixel(Color32[] basePixels, int width, int height, bool[] targetSelected, Vector2 uv, Color32 color)
    {
        if (basePixels == null || targetSelected == null || width <= 0 || height <= 0)
        {
            return 0;
        }

        Vector2 texel = TransformProjectionUv(uv);
        // For width 1024, u = 0.25 gives 255.75, which rounds to texel 256.
        int centerX = Mathf.Clamp(Mathf.RoundToInt(texel.x * (width - 1)), 0, width - 1);
        int centerY = Mathf.Clamp(Mathf.RoundToInt(texel.y * (height - 1)), 0, height - 1);
        // A radius of 0 writes only the centre texel.
        int radius = Mathf.Max(0, projectionBrushRadius);
        float alpha = color.a / 255f;
        int selected = 0;
        for (int dy = -radius; dy <= radius; dy++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            {
                int x = centerX + dx;
                int y = centerY + dy;
                bool center = dx == 0 && dy == 0;
                // The brush is a disc; radius 2 covers 13 texels.
                if (x < 0 || y < 0 || x >= width || y >= height || dx * dx + dy * dy > radius * radius)
                {
                    continue;
                }

                int index = y * width + x;
                // Neighbour texels already claimed by earlier splats keep their colour, so the
                // brush only fills gaps.
                if (!center && targetSelected[index])
                {
                    continue;
                }

                Color32 target = basePixels[index];
                // Opaque replace copies the colour as is; otherwise the colour blends toward the
                // source by its alpha. Both keep the body texel's alpha.
                basePixels[index] = projectionUseOpaqueReplace
                    ? new Color32(color.r, color.g, color.b, target.a)
                    : new Color32(
                        (byte)Mathf.RoundToInt(Mathf.Lerp(target.r, color.r, alpha)),
                        (byte)Mathf.RoundToInt(Mathf.Lerp(target.g, color.g, alpha)),
                        (byte)Mathf.RoundToInt(Mathf.Lerp(target.b, color.b, alpha)),
                        target.a);
                if (!targetSelected[index])
                {
                    targetSelected[index] = true;
                    selected++;
                }
            }
        }

        return selected;
    }

    // 投影しなかった（顔以外の）三角形が UV 上で覆う texel。texel の中心が三角形から半 texel 以内なら含める。
    private bool[] GetOrBuildNonAllowedTriangleUvMask(Mesh sharedMesh, int[] triangles, bool[] allowedTriangles, int width, int height)
    {
        Vector2[] uvs = sharedMesh != null ? sharedMesh.uv : null;
        if (uvs == null || triangles == null || width <= 0 || height <= 0)
        {
            return null;
        }

        int allowedHash = 17;
        for (int i = 0; allowedTriangles != null && i < allowedTriangles.Length; i++)
        {
            // The hash mixes the indices of allowed triangles: [true, false, true] gives 17·31+1 =
            // 528, then 528·31 = 16368, then 16368·31+3 = 507411.
            allowedHash = unchecked(allowedHash * 31 + (allowedTriangles[i] ? i + 1 : 0));
        }

        // A change of mesh, triangle count, size, UV scale, offset, wrap mode or allowed set
        // changes the key and rebuilds the mask.
        string cacheKey = string.Join("|", sharedMesh.GetInstanceID(), triangles.Length, width, height,
            FormatVector2(_projectionUvScale), FormatVector2(_projectionUvOffset), _projectionWrapMode, allowedHash);
        if (_nonFaceUvMaskCache != null && string.Equals(cacheKey, _nonFaceUvMaskCacheKey, StringComparison.Ordinal))
        {
            return _nonFaceUvMaskCache;
        }

        bool[] mask = new bool[width * height];
        // No wrapping here; UVs past 0..1 are folded into range by the modular row and column
        // below.
        Vector2 ToTexel(Vector2 uv) => new Vector2(
            (uv.x * _projectionUvScale.x + _projectionUvOffset.x) * (width - 1),
            (uv.y * _projectionUvScale.y + _projectionUvOffset.y) * (height - 1));
        bool repeat = _projectionWrapMode != TextureWrapMode.Clamp;
        for (int t = 0; t + 2 < triangles.Length; t += 3)
        {
            int triangleIndex = t / 3;
            int i0 = triangles[t];
            int i1 = triangles[t + 1];
            int i2 = triangles[t + 2];
            // Allowed (face) triangles and triangles with out-of-range vertex indices are skipped.
            if ((allowedTriangles != null && triangleIndex < allowedTriangles.Length && allowedTriangles[triangleIndex]) ||
                i0 < 0 || i1 < 0 || i2 < 0 || i0 >= uvs.Length || i1 >= uvs.Length || i2 >= uvs.Length)
            {
                continue;
            }

            Vector2 a = ToTexel(uvs[i0]);
            Vector2 b = ToTexel(uvs[i1]);
            Vector2 c = ToTexel(uvs[i2]);
            // The bounding box is widened by half a texel to match the distance test.
            int minX = Mathf.FloorToInt(Mathf.Min(a.x, Mathf.Min(b.x, c.x)) - 0.5f);
            int maxX = Mathf.CeilToInt(Mathf.Max(a.x, Mathf.Max(b.x, c.x)) + 0.5f);
            int minY = Mathf.FloorToInt(Mathf.Min(a.y, Mathf.Min(b.y, c.y)) - 0.5f);
            int maxY = Mathf.CeilToInt(Mathf.Max(a.y, Mathf.Max(b.y, c.y)) + 0.5f);
            for (int y = minY; y <= maxY; y++)
            {
                // In repeat mode negative rows wrap: y = -1 with height 512 becomes row 511.
                int row = repeat ? ((y % height) + height) % height : y;
                for (int x = minX; x <= maxX; x++)
                {
                    int column = repeat ? ((x % width) + width) % width : x;
                    // 0.25 is the square of the half-texel distance.
                    if (row < 0 || column < 0 || row >= height || column >= width ||
                        DistanceSqPointToTriangle2D(new Vector2(x, y), a, b, c) > 0.25f)
                    {
                        continue;
                    }

                    mask[row * width + column] = true;
                }
            }
        }

        _nonFaceUvMaskCache = mask;
        _nonFaceUvMaskCacheKey = cacheKey;
        AppendDebugLog("GetOrBuildNonAllowedTriangleUvMask built size=" + width + "x" + height + " triangles=" + triangles.Length / 3);
        return mask;
    }

    // UV の島の縁の外側へ、投影した色を数 texel 広げる（縮小表示やバイリニアで元の色がにじまないように）。
    // 顔以外の三角形の texel と、見えていたのに投影しなかった texel には広げない。
    private int PadProjectedTextureSeams(Color32[] basePixels, int width, int height, bool[] projected, bool[] candidate, bool[] nonAllowed)
    {
        int radius = projectionSeamPaddingRadius;
        if (basePixels == null || projected == null || radius <= 0 || width <= 0 || height <= 0 || projected.Length < width * height)
        {
            return 0;
        }

        // The bounding box of projected texels limits the scan; each pass widens it by one texel.
        int minX = width, minY = height, maxX = -1, maxY = -1;
        for (int i = 0; i < width * height; i++)
        {
            if (projected[i])
            {
                minX = Mathf.Min(minX, i % width);
                maxX = Mathf.Max(maxX, i % width);
                minY = Mathf.Min(minY, i / width);
                maxY = Mathf.Max(maxY, i / width);
            }
        }

        // Texels filled in one pass count as sources for the next, so colour spreads outward one
        // texel per pass.
        bool[] filled = (bool[])projected.Clone();
        List<(int index, Color32 color)> ring = new List<(int index, Color32 color)>();
        int padded = 0;
        // If nothing was projected, maxX stays -1 and no pass runs.
        for (int pass = 0; pass < radius && maxX >= minX; pass++)
        {
            ring.Clear();
            for (int y = Mathf.Max(0, minY - pass - 1); y <= Mathf.Min(height - 1, maxY + pass + 1); y++)
            {
                for (int x = Mathf.Max(0, minX - pass - 1); x <= Mathf.Min(width - 1, maxX + pass + 1); x++)
                {
                    int index = y * width + x;
                    // Texels already filled are skipped, as are visible candidates that were not
                    // projected and non-face texels.
                    if (filled[index] || (candidate != null && candidate[index]) || (nonAllowed != null && nonAllowed[index]))
                    {
                        continue;
                    }

                    // Each new texel takes the average colour of its filled 3x3 neighbours.
                    int r = 0, g = 0, b = 0, count = 0;
                    for (int ny = Mathf.Max(0, y - 1); ny <= Mathf.Min(height - 1, y + 1); ny++)
                    {
                        for (int nx = Mathf.Max(0, x - 1); nx <= Mathf.Min(width - 1, x + 1); nx++)
                        {
                            Color32 neighbour = basePixels[ny * width + nx];
                            if (filled[ny * width + nx])
                            {
                                r += neighbour.r;
                                g += neighbour.g;
                                b += neighbour.b;
                                count++;
                            }
                        }
                    }

                    if (count > 0)
                    {
                        // The body texture's alpha is kept.
                        ring.Add((index, new Color32((byte)(r / count), (byte)(g / count), (byte)(b / count), basePixels[index].a)));
                    }
                }
            }

            // Writes are applied after the scan so texels in the same ring do not feed each other
            // within a pass.
            foreach ((int index, Color32 color) in ring)
            {
                basePixels[index] = color;
                filled[index] = true;
            }

            padded += ring.Count;
        }

        return padded;
    }

    // 顔シェルに使う三角形か（パッチの枠内で、撮影画面の中央寄りにある）。
    private bool IsTriangleInsideShellRegion(Vector3 world0, Vector3 world1, Vector3 world2, Vector3 viewport0, Vector3 viewport1, Vector3 viewport2)
    {
        // Only the triangle's centroid is tested, first against the scaled patch box in
        // patch-local space.
        Vector3 local = GetPatchLocalCoordinates((world0 + world1 + world2) / 3f);
        if (Mathf.Abs(local.x) > patchSize.x * shellRegionWidthScale ||
            local.y > patchSize.y * shellRegionHeightUpScale ||
            local.y < -patchSize.y * shellRegionHeightDownScale)
        {
            return false;
        }

        // The centroid must also fall in an ellipse around the viewport centre; with a mask scale
        // of 1, a centroid at (0.75, 0.5) gives dx = 0.5 and passes.
        float dx = ((viewport0.x + viewport1.x + viewport2.x) / 3f - 0.5f) / (0.5f * shellRegionScreenMaskScale);
        float dy = ((viewport0.y + viewport1.y + viewport2.y) / 3f - 0.5f) / (0.5f * shellRegionScreenMaskScale);
        return dx * dx + dy * dy <= 1f;
    }

    private bool IsInsideShellSourceCoreMask(float u, float v)
    {
        if (!shellUseCoreFaceMask)
        {
            return true;
        }

        // The radius floor of 0.001 keeps a zero radius from dividing by zero.
        float dx = (u - shellSourceMaskCenter.x) / Mathf.Max(0.001f, shellSourceMaskRadius.x);
        float dy = (v - shellSourceMaskCenter.y) / Mathf.Max(0.001f, shellSourceMaskRadius.y);
        return dx * dx + dy * dy <= 1f;
    }
}
