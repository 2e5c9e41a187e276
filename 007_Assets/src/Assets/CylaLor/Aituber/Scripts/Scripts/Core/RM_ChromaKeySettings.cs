/*
 * Keeps the global chroma-key values in a lazily loaded, normalized cache backed by RM_MeshySave,
 * lets a generated video override them, and maps them onto shader properties. Values are stored in
 * 0..1, and Normalize clamps them on each load, save, override and material write. GetGlobal loads
 * once and then returns clones so callers cannot change the cache. SaveGlobal writes and raises
 * GlobalChanged only when the normalized values differ from the cache, and InvalidateCache forces
 * the next GetGlobal to reload.
 */
using System;
using UnityEngine;

/// <summary>
/// 生成動画のクロマキー値と確認映像の再生値を管理する。
/// </summary>
public static class RM_ChromaKeySettings
{
    public const float DefaultTolerance = 0.35f;
    public const float DefaultSoftness = 0.25f;
    public const float DefaultSpill = 0.45f;

    // 設定値は0〜1の範囲で持ち、シェーダー値は以下の範囲に割り当てる。
    private const float ShaderToleranceMin = 0.02f;
    private const float ShaderToleranceMax = 0.40f;
    private const float ShaderSoftnessMin = 0.005f;
    private const float ShaderSoftnessMax = 0.25f;

    /// <summary>
    /// Null until the first GetGlobal or SaveGlobal, and again after InvalidateCache.
    /// </summary>
    private static Values _cachedGlobal;

    /// <summary>
    /// グローバル設定が保存し直されたときに通知する。
    /// </summary>
    public static event Action GlobalChanged;

    [Serializable]
    public class Values
    {
        public float tolerance = DefaultTolerance;
        public float softness = DefaultSoftness;
        public float spill = DefaultSpill;

        public Values Clone()
        {
            return new Values
            {
                tolerance = tolerance,
                softness = softness,
                spill = spill
            };
        }

        /// <summary>
        /// Mathf.Approximately lets tiny float differences count as equal; a null other is never
        /// equal.
        /// </summary>
        public bool ApproximatelyEquals(Values other)
        {
            return other != null
                && Mathf.Approximately(tolerance, other.tolerance)
                && Mathf.Approximately(softness, other.softness)
                && Mathf.Approximately(spill, other.spill);
        }
    }

    public static Values GetGlobal()
    {
        if (_cachedGlobal == null)
        {
            _cachedGlobal = Normalize(RM_MeshySave.LoadChromaKeySettings());
        }

        return _cachedGlobal.Clone();
    }

    public static void SaveGlobal(Values values)
    {
        Values normalized = Normalize(values);
        // When the cache has not been loaded yet, the values are always saved and the event fires,
        // even if they match what is stored.
        if (_cachedGlobal != null && _cachedGlobal.ApproximatelyEquals(normalized))
        {
            return;
        }

        _cachedGlobal = normalized;
        RM_MeshySave.SaveChromaKeySettings(normalized);
        // Raised after the cache and storage are updated, so handlers that call GetGlobal see the
        // new values.
        GlobalChanged?.Invoke();
    }

    public static void ResetGlobal()
    {
        // A fresh Values carries the defaults 0.35, 0.25 and 0.45.
        SaveGlobal(new Values());
    }

    /// <summary>
    /// 次回取得時に保存先から再読込させる。
    /// </summary>
    public static void InvalidateCache()
    {
        _cachedGlobal = null;
    }

    /// <summary>
    /// 生成動画の値を取得する。上書き値を持つ場合はそちらを優先する。
    /// </summary>
    public static Values Resolve(RM_MeshySave.StreamingGeneratedVideo video)
    {
        if (video == null || !video.chromaOverrideEnabled)
        {
            return GetGlobal();
        }

        // Override values are clamped but not cached; each call builds a new object.
        return Normalize(new Values
        {
            tolerance = video.chromaTolerance,
            softness = video.chromaSoftness,
            spill = video.chromaSpill
        });
    }

    public static void ApplyToMaterial(Material material, Values values, bool useChromaKey)
    {
        if (material == null)
        {
            return;
        }

        Values normalized = Normalize(values);
        // Example: tolerance 0.5 gives 0.02 + 0.5 × 0.38 = 0.21, and softness 0.25 gives 0.005 +
        // 0.25 × 0.245 ≈ 0.066; spill is passed through unscaled.
        material.SetFloat("_KeyTolerance", Mathf.Lerp(ShaderToleranceMin, ShaderToleranceMax, normalized.tolerance));
        material.SetFloat("_KeySoftness", Mathf.Lerp(ShaderSoftnessMin, ShaderSoftnessMax, normalized.softness));
        material.SetFloat("_SpillSuppression", normalized.spill);
        material.SetFloat("_UseChromaKey", useChromaKey ? 1f : 0f);
    }

    public static string FormatPercent(float normalized)
    {
        // Example: 0.456 becomes 45.6, rounds to 46 and shows "46%"; 1.2 is clamped first and
        // shows "100%".
        return Mathf.RoundToInt(Mathf.Clamp01(normalized) * 100f).ToString() + "%";
    }

    /// <summary>
    /// Always returns a new object, so the result never aliases the input; null yields the
    /// defaults.
    /// </summary>
    private static Values Normalize(Values values)
    {
        if (values == null)
        {
            return new Values();
        }

        return new Values
        {
            tolerance = Mathf.Clamp01(values.tolerance),
            softness = Mathf.Clamp01(values.softness),
            spill = Mathf.Clamp01(values.spill)
        };
    }
}
