using System;

/// <summary>
/// アプリに同梱するお試しキャラ。同梱の表情画像はこのキャラの ID で作られているため、
/// 同梱キャラ（とその複製）の表情の持ち主は常にこの ID とする。
/// </summary>
public static class RM_PresetCharacterSeeder
{
    /// <summary>同梱お試しキャラの aituberId（表情の持ち主 ID）。</summary>
    public const string PresetAituberId = "bundled-trial-character";

    /// <summary>同梱お試しキャラの表情キャッシュの保存キー（facepatch_v6/&lt;key&gt;）。</summary>
    public const string PresetStorageKey = "bundled_trial_character";

    public static string ResolveExpressionOwnerId(RM_MeshySave.CreatedCharacter character)
    {
        return PresetAituberId;
    }

    /// <summary>同梱キャラの保存キーなら同梱キャラの ID に、それ以外はそのまま返す。</summary>
    public static string NormalizeExpressionOwnerId(string storageKey, string aituberId)
    {
        return string.Equals(storageKey, PresetStorageKey, StringComparison.OrdinalIgnoreCase) ? PresetAituberId : aituberId;
    }
}
