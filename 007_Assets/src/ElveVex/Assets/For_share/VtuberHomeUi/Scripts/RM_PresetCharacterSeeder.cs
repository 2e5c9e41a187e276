/*
 * Installs the bundled trial character and fixes the owner id used for its expressions.
 * EnsureSeededAsync copies the bundled model and thumbnail from StreamingAssets into persistent
 * data on the thread pool. It then returns to the main thread and upserts a saved-character entry
 * flagged as the bundled preset. The two owner-id helpers map expression lookups to the fixed
 * preset id: one does so for any character, the other only when the storage key matches the
 * preset's.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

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

    /// <summary>
    /// Returns the preset id whatever character is passed, including null.
    /// </summary>
    public static string ResolveExpressionOwnerId(RM_MeshySave.CreatedCharacter character)
    {
        return PresetAituberId;
    }

    /// <summary>同梱キャラの保存キーなら同梱キャラの ID に、それ以外はそのまま返す。</summary>
    public static string NormalizeExpressionOwnerId(string storageKey, string aituberId)
    {
        // The comparison ignores case. A null storageKey never matches, so aituberId comes back
        // unchanged.
        return string.Equals(storageKey, PresetStorageKey, StringComparison.OrdinalIgnoreCase) ? PresetAituberId : aituberId;
    }

    /// <summary>EnsureSeededAsync の結果。</summary>
    public enum SeedResult
    {
        /// <summary>同梱キャラはファイルごと保存済みキャラ一覧に揃っていた。</summary>
        AlreadySeeded,
        /// <summary>同梱キャラのファイルを展開して一覧へ加えた。</summary>
        Seeded,
        /// <summary>同梱ファイルか保存先（SHA_UserData）が無く、展開できなかった。</summary>
        Unavailable,
    }

    /// <summary>同梱ファイルの置き場所: StreamingAssets/PresetCharacters/&lt;保存キー&gt;/。</summary>
    private const string BundledFolderName = "PresetCharacters";
    private const string ModelFileName = "model.glb";
    private const string ThumbnailFileName = "thumbnail.png";
    private const string PresetLabel = "お試しキャラ";

    /// <summary>
    /// 同梱お試しキャラ（リグ付き GLB とサムネイル）を persistentDataPath/meshy/preset_characters/&lt;保存キー&gt;/ へ展開し、
    /// 保存済みキャラ一覧へ加える。一覧にあってファイルも残っていれば何もしない。
    /// </summary>
    public static async UniTask<SeedResult> EnsureSeededAsync(CancellationToken ct)
    {
        string source = Path.Combine(Application.streamingAssetsPath, BundledFolderName, PresetStorageKey);
        string target = Path.Combine(Application.persistentDataPath, "meshy", "preset_characters", PresetStorageKey);
        string model = Path.Combine(target, ModelFileName);
        string thumbnail = Path.Combine(target, ThumbnailFileName);
        // Returns Unavailable when user data cannot be prepared or the bundled model is missing. A
        // missing bundled thumbnail alone does not stop seeding.
        if (!RM_MeshySave.EnsureUserDataReady() || !File.Exists(Path.Combine(source, ModelFileName)))
        {
            return SeedResult.Unavailable;
        }

        // Both conditions must hold. A listed preset whose model file is gone is copied again, and
        // an existing file with no listed preset gets an entry.
        if (File.Exists(model) && RM_MeshySave.GetCreatedCharacters().Any(x => x != null && x.isBundledPreset))
        {
            return SeedResult.AlreadySeeded;
        }

        await UniTask.RunOnThreadPool(() =>
        {
            Directory.CreateDirectory(target);
            foreach (string name in new[] { ModelFileName, ThumbnailFileName })
            {
                string file = Path.Combine(source, name);
                if (File.Exists(file))
                {
                    // Overwrites any file already in the target folder.
                    File.Copy(file, Path.Combine(target, name), true);
                }
            }

            return true;
        }, cancellationToken: ct);
        // Returns to the main thread before the save-list update and logging that follow.
        await UniTask.SwitchToMainThread(ct);

        // thumbnailPath is null when no thumbnail was bundled.
        RM_MeshySave.UpsertCreatedCharacter(new RM_MeshySave.CreatedCharacter
        {
            rigged = model,
            thumbnailPath = File.Exists(thumbnail) ? thumbnail : null,
            facePatchStorageKey = PresetStorageKey,
            isBundledPreset = true,
            label = PresetLabel,
        });
        Debug.Log($"[PresetSeeder] お試しキャラを展開しました: {target}");
        return SeedResult.Seeded;
    }
}
