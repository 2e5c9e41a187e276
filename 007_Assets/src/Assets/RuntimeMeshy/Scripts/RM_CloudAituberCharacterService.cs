/*
 * Moves created characters between the local save and the backend's per-user AItuber configs.
 * Listing turns each cloud config into a character whose file fields still hold URLs; merging
 * prefers local entries with the same id; EnsureLocalFilesAsync later downloads those URLs into a
 * per-character folder. Full saves build a one-avatar bundle, upload local files and upsert it.
 * The partial savers fetch the current config first, so fields they do not touch survive. Painting
 * and restore swap the local model paths, keep a first-time backup, and push model files when a
 * cloud config exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// クラウドに保存したキャラ（/app/aitubers の設定）とローカルの保存キャラをつなぐ。
/// 一覧の取得とローカルとの統合、保存・改名・非表示、ローカルに無いファイルの取得を受け持つ。
/// キャラ 1 体は設定の bundle.avatars[0] に入る。
/// </summary>
public static class RM_CloudAituberCharacterService
{
    /// <summary>クラウドから取得したファイルの置き場所（persistentDataPath 配下）。</summary>
    public const string CloudCharactersDirectory = "meshy/cloud_characters";

    /// <summary>/app API を呼べる接続設定か（Backend の URL と、利用者を示すトークンかユーザー ID）。</summary>
    public static bool CanUseAppApi(RM_CloudStreamingApiConfig config)
    {
        // Needs a base URL plus either a bearer token or an app user id; for example, baseUrl set,
        // an empty token and appUserId "u1" give true.
        return config != null
            && !string.IsNullOrWhiteSpace(config.baseUrl)
            && (!string.IsNullOrWhiteSpace(config.bearerToken) || !string.IsNullOrWhiteSpace(config.appUserId));
    }

    /// <summary>Editor で利用者が未設定のときだけ、端末のゲスト ID で /app API を使えるようにする。</summary>
    public static void ApplyEditorAdminUserApiIfNeeded(RM_CloudStreamingApiConfig config)
    {
        // Also does nothing outside the Editor, when the config already works, or when there is no
        // base URL.
        if (config == null || !Application.isEditor || CanUseAppApi(config) || string.IsNullOrWhiteSpace(config.baseUrl))
        {
            return;
        }

        config.appUserId = RM_GuestUserAuth.UserId;
    }

    /// <summary>クラウドの保存キャラ一覧（非表示にしたものを除く）。ファイルは URL のまま。</summary>
    public static async UniTask<List<RM_MeshySave.CreatedCharacter>> ListCreatedCharactersAsync(RM_CloudStreamingApiConfig config, CancellationToken ct)
    {
        // Without usable credentials, this returns an empty list and does not call the backend.
        if (!CanUseAppApi(config))
        {
            return new List<RM_MeshySave.CreatedCharacter>();
        }

        RM_CloudUserAituberConfigListResponse response = await RM_CloudStreamingClient.ListAppAitubersAsync(config, ct);
        // Entries without an id are dropped, and a config with no bundle counts as visible.
        return response.aitubers
            .Where(aituber => aituber != null && !string.IsNullOrWhiteSpace(aituber.aituberId)
                && (aituber.bundle == null || !aituber.bundle.hiddenFromLibrary))
            .Select(ToCreatedCharacter)
            .ToList();
    }

    /// <summary>ローカルの保存キャラに、ローカルに無いクラウドのキャラを足す（同じ aituberId はローカルを使う）。</summary>
    public static List<RM_MeshySave.CreatedCharacter> MergeWithLocalCreatedCharacters(List<RM_MeshySave.CreatedCharacter> cloud)
    {
        // Starts from the full local list, so local data wins whenever ids match.
        List<RM_MeshySave.CreatedCharacter> merged = RM_MeshySave.GetCreatedCharacters();
        foreach (RM_MeshySave.CreatedCharacter cloudCharacter in cloud ?? new List<RM_MeshySave.CreatedCharacter>())
        {
            // Ids are matched case-insensitively, so a local "ABC" and a cloud "abc" are the same
            // character.
            RM_MeshySave.CreatedCharacter local = merged.FirstOrDefault(c => c != null && !string.IsNullOrWhiteSpace(c.aituberId)
                && string.Equals(c.aituberId, cloudCharacter.aituberId, StringComparison.OrdinalIgnoreCase));
            if (local == null)
            {
                merged.Add(cloudCharacter);
                continue;
            }

            // A local match only gains the cloud flag and the cloud timestamp;
            // EnsureLocalFilesAsync later uses that timestamp to decide whether to re-download.
            local.isCloudBacked = true;
            local.cloudConfigUpdatedAtIso = cloudCharacter.cloudConfigUpdatedAtIso;
        }

        // Bundled presets come first, then newest creation time; missing or unparsable times
        // become DateTime.MinValue and sort last.
        return merged
            .OrderByDescending(c => c != null && c.isBundledPreset)
            .ThenByDescending(c => ParseIso(c != null ? c.createdAtIso : null))
            .ToList();
    }

    /// <summary>URL のままのファイルを取得してローカル保存キャラにする。取得済みのファイルは、クラウドの設定のほうが新しいときだけ取り直す。</summary>
    public static async UniTask<RM_MeshySave.CreatedCharacter> EnsureLocalFilesAsync(RM_MeshySave.CreatedCharacter character, CancellationToken ct)
    {
        if (character == null)
        {
            return null;
        }

        // Each character gets its own folder, named from its sanitized id or "character" when the
        // id is blank, so same-named files from different characters stay apart.
        string directory = RM_RuntimeImageIO.EnsureDirectory(Path.Combine(
            CloudCharactersDirectory,
            RM_RuntimeImageIO.SanitizeFileStem(string.IsNullOrWhiteSpace(character.aituberId) ? "character" : character.aituberId)));
        // クラウドの設定が取得済みのファイルより新しい（再リギングやテクスチャ変更の後）なら、取り直す。
        DateTime cloudUpdatedAt = ParseIso(character.cloudConfigUpdatedAtIso);
        // Fields are fetched one by one; local paths pass through unchanged, and a URL that fails
        // to download stays a URL so a later call can retry it.
        character.gen = await FetchAsync(character.gen, directory, "generated", cloudUpdatedAt, ct);
        character.rigged = await FetchAsync(character.rigged, directory, "rigged", cloudUpdatedAt, ct);
        character.merged = await FetchAsync(character.merged, directory, "merged", cloudUpdatedAt, ct);
        character.rigFbxPath = await FetchAsync(character.rigFbxPath, directory, "rigged_fbx", cloudUpdatedAt, ct);
        character.walkingFbxPath = await FetchAsync(character.walkingFbxPath, directory, "walking", cloudUpdatedAt, ct);
        character.idleFbxPath = await FetchAsync(character.idleFbxPath, directory, "idle", cloudUpdatedAt, ct);
        character.sourceImagePath = await FetchAsync(character.sourceImagePath, directory, "source", cloudUpdatedAt, ct);
        character.thumbnailPath = await FetchAsync(character.thumbnailPath, directory, "thumbnail", cloudUpdatedAt, ct);
        character.voiceChangerModelPath = await FetchAsync(character.voiceChangerModelPath, directory, "voice_model", cloudUpdatedAt, ct);
        character.voiceChangerPreviewAudioPath = await FetchAsync(character.voiceChangerPreviewAudioPath, directory, "voice_preview", cloudUpdatedAt, ct);
        // The character is saved even when some fields are still URLs.
        RM_MeshySave.UpsertCreatedCharacter(character);
        return character;
    }

    /// <summary>ローカルのファイルをアップロードして、キャラ設定をクラウドへ保存する。</summary>
    public static async UniTask SaveCreatedCharacterAsync(RM_CloudStreamingApiConfig config, RM_MeshySave.CreatedCharacter character, CancellationToken ct)
    {
        if (character == null || !CanUseAppApi(config))
        {
            return;
        }

        // A character without an id gets a new GUID in "N" format (32 hex digits, no dashes)
        // before upload, so the uploaded files and the config share one key.
        if (string.IsNullOrWhiteSpace(character.aituberId))
        {
            character.aituberId = Guid.NewGuid().ToString("N");
        }

        // The bundle holds one avatar built from this character, the same shape ToCreatedCharacter
        // reads back through the first non-null avatar.
        var bundle = new RM_CloudStreamingBundle { exportedAtIso = DateTime.UtcNow.ToString("o") };
        bundle.avatars.Add(ToAvatar(character));
        RM_CloudAssetUploadBatchResult upload = await RM_CloudAssetUploader.PrepareAndUploadBundleAssetsAsync(config, bundle, character.aituberId, ct);
        // An upload failure throws before the upsert, so this save writes no config.
        if (!upload.ok)
        {
            throw new InvalidOperationException(RM_Loc.T("キャラのファイルをアップロードできませんでした: {0}", upload.errorMessage));
        }

        RM_CloudUserAituberConfigResponse saved = await UpsertAsync(config, character.aituberId, character.label, bundle, ct);
        character.isCloudBacked = true;
        // Keeps the previous timestamp when the response carries no config.
        character.cloudConfigUpdatedAtIso = saved.config != null ? saved.config.updatedAtIso : character.cloudConfigUpdatedAtIso;
        RM_MeshySave.UpsertCreatedCharacter(character);
    }

    /// <summary>クラウドのキャラ名を変える。</summary>
    public static async UniTask RenameAituberAsync(RM_CloudStreamingApiConfig config, RM_MeshySave.CreatedCharacter character, string label, CancellationToken ct)
    {
        // Returns early when the character has no id, the API cannot be used, or the backend
        // reports the config missing; other lookup failures throw from GetConfigAsync.
        RM_CloudUserAituberConfig cloud = await GetConfigAsync(config, character, ct);
        if (cloud == null)
        {
            return;
        }

        // Every avatar label is set to the new name, so avatar and config labels match.
        foreach (RM_CloudAvatarAsset avatar in cloud.bundle.avatars)
        {
            avatar.label = label;
        }
        await UpsertAsync(config, cloud.aituberId, label, cloud.bundle, ct);
    }

    /// <summary>クラウドのキャラを一覧から隠す（削除の代わり。ファイルはクラウドに残る）。</summary>
    public static async UniTask SetAituberHiddenAsync(RM_CloudStreamingApiConfig config, RM_MeshySave.CreatedCharacter character, bool hidden, CancellationToken ct)
    {
        RM_CloudUserAituberConfig cloud = await GetConfigAsync(config, character, ct);
        if (cloud == null)
        {
            return;
        }

        // Hiding only sets a flag that ListCreatedCharactersAsync filters on; passing false makes
        // the character listed again.
        cloud.bundle.hiddenFromLibrary = hidden;
        await UpsertAsync(config, cloud.aituberId, cloud.label, cloud.bundle, ct);
    }

    /// <summary>
    /// 初期テクスチャへ戻せるか。生成直後の GLB（クラウドの initial_generated / initial_rigged）か、
    /// 端末内に退避した生成直後のモデルが残っているときだけ true。
    /// </summary>
    public static bool CanRestoreInitialTexture(RM_MeshySave.CreatedCharacter character)
    {
        if (character == null)
        {
            return false;
        }

        // Any one of the three sources is enough, and a backup counts whether it is a file or a
        // folder.
        string backup = character.initialLocalModelBackupPath;
        return !string.IsNullOrWhiteSpace(character.initialGeneratedGlbUrl)
            || !string.IsNullOrWhiteSpace(character.initialRiggedGlbUrl)
            || (!string.IsNullOrWhiteSpace(backup) && (File.Exists(backup) || Directory.Exists(backup)));
    }

    /// <summary>クラウドのキャラ設定を、ファイルが URL のままの保存キャラにする。</summary>
    public static RM_MeshySave.CreatedCharacter ToCreatedCharacter(RM_CloudUserAituberConfig config)
    {
        // Takes the first non-null avatar, or an empty one when the bundle or list is missing, so
        // the mapping below never dereferences a null avatar.
        RM_CloudAvatarAsset avatar = config.bundle?.avatars?.FirstOrDefault(a => a != null) ?? new RM_CloudAvatarAsset();
        // The config label wins unless it is blank; creation time comes from the avatar unless it
        // is blank. Rig validation counts as failed only when at least one attempt was recorded
        // and ok is false.
        return new RM_MeshySave.CreatedCharacter
        {
            aituberId = config.aituberId,
            label = string.IsNullOrWhiteSpace(config.label) ? avatar.label : config.label,
            createdAtIso = string.IsNullOrWhiteSpace(avatar.createdAtIso) ? config.createdAtIso : avatar.createdAtIso,
            cloudConfigUpdatedAtIso = config.updatedAtIso,
            isCloudBacked = true,
            gen = Url(avatar.generatedGlb),
            rigged = Url(avatar.riggedGlb),
            merged = Url(avatar.mergedGlb),
            previousGeneratedGlbUrl = Url(avatar.previousGeneratedGlb),
            initialGeneratedGlbUrl = Url(avatar.initialGeneratedGlb),
            initialRiggedGlbUrl = Url(avatar.initialRiggedGlb),
            rigFbxPath = Url(avatar.riggedFbx),
            walkingFbxPath = Url(avatar.walkingFbx),
            idleFbxPath = Url(avatar.idleFbx),
            sourceImagePath = Url(avatar.sourceImage),
            thumbnailPath = Url(avatar.thumbnail),
            voiceChangerModelPath = Url(avatar.voiceChangerModel),
            voiceChangerPreviewAudioPath = Url(avatar.voiceChangerPreviewAudio),
            voicePresetId = avatar.voicePresetId,
            voicePresetLabel = avatar.voicePresetLabel,
            fishAudioReferenceId = avatar.fishAudioReferenceId,
            voiceDesignCaption = avatar.voiceDesignCaption,
            voiceChangerEnabled = avatar.voiceChangerEnabled,
            voiceAutoPitchEnabled = avatar.voiceAutoPitchEnabled,
            voicePitchShiftSemitones = avatar.voicePitchShiftSemitones,
            voiceFormantShiftSemitones = avatar.voiceFormantShiftSemitones,
            voiceChangerTrainedAtIso = avatar.voiceChangerTrainedAtIso,
            facePatchStorageKey = avatar.facePatchStorageKey,
            characterSettings = avatar.characterSettings,
            disabledExpressionKeysConfigured = avatar.disabledExpressionKeysConfigured,
            disabledExpressionKeys = new List<string>(avatar.disabledExpressionKeys ?? new List<string>()),
            bodyMode = avatar.bodyMode,
            generationMode = avatar.generationMode,
            appearanceRestoredVersion = avatar.appearanceRestoredVersion,
            rigStubMaterialName = avatar.rigStub?.materialName,
            rigStubCutPlaneFraction = avatar.rigStub != null ? avatar.rigStub.cutPlaneFraction : 0f,
            rigValidationFailed = avatar.rigValidation != null && avatar.rigValidation.attempts > 0 && !avatar.rigValidation.ok,
            rigValidationAttempts = avatar.rigValidation != null ? avatar.rigValidation.attempts : 0,
        };
    }

    /// <summary>
    /// avatarId and aituberId both take the character id; file fields become asset refs through
    /// AssetRef, and the expression-key list is copied rather than shared.
    /// </summary>
    private static RM_CloudAvatarAsset ToAvatar(RM_MeshySave.CreatedCharacter character)
    {
        return new RM_CloudAvatarAsset
        {
            avatarId = character.aituberId,
            aituberId = character.aituberId,
            localCharacterKey = RM_MeshySave.BuildCreatedCharacterKey(character),
            label = character.label,
            createdAtIso = character.createdAtIso,
            voicePresetId = character.voicePresetId,
            voicePresetLabel = character.voicePresetLabel,
            fishAudioReferenceId = character.fishAudioReferenceId,
            voiceDesignCaption = character.voiceDesignCaption,
            voiceChangerEnabled = character.voiceChangerEnabled,
            voiceAutoPitchEnabled = character.voiceAutoPitchEnabled,
            voicePitchShiftSemitones = character.voicePitchShiftSemitones,
            voiceFormantShiftSemitones = character.voiceFormantShiftSemitones,
            voiceChangerTrainedAtIso = character.voiceChangerTrainedAtIso,
            facePatchStorageKey = character.facePatchStorageKey,
            characterSettings = character.characterSettings,
            disabledExpressionKeysConfigured = character.disabledExpressionKeysConfigured,
            disabledExpressionKeys = new List<string>(character.disabledExpressionKeys ?? new List<string>()),
            bodyMode = character.bodyMode,
            generationMode = character.generationMode,
            appearanceRestoredVersion = character.appearanceRestoredVersion,
            generatedGlb = AssetRef(character.gen, "generated"),
            riggedGlb = AssetRef(character.rigged, "rigged"),
            mergedGlb = AssetRef(character.merged, "merged"),
            previousGeneratedGlb = AssetRef(character.previousGeneratedGlbUrl, "previous_generated"),
            initialGeneratedGlb = AssetRef(character.initialGeneratedGlbUrl, "initial_generated"),
            initialRiggedGlb = AssetRef(character.initialRiggedGlbUrl, "initial_rigged"),
            riggedFbx = AssetRef(character.rigFbxPath, "rigged_fbx"),
            walkingFbx = AssetRef(character.walkingFbxPath, "walking"),
            idleFbx = AssetRef(character.idleFbxPath, "idle"),
            sourceImage = AssetRef(character.sourceImagePath, "source"),
            thumbnail = AssetRef(character.thumbnailPath, "thumbnail"),
            voiceChangerModel = AssetRef(character.voiceChangerModelPath, "voice_model"),
            voiceChangerPreviewAudio = AssetRef(character.voiceChangerPreviewAudioPath, "voice_preview"),
        };
    }

    /// <summary>ローカルのファイルはアップロード対象として、URL はそのまま参照として持つ。</summary>
    private static RM_CloudAssetRef AssetRef(string pathOrUrl, string name)
    {
        // A blank value becomes an empty ref, meaning no file.
        if (string.IsNullOrWhiteSpace(pathOrUrl))
        {
            return new RM_CloudAssetRef();
        }

        // A remote value is kept only as a URL reference, with no local path to upload.
        if (IsRemote(pathOrUrl))
        {
            return new RM_CloudAssetRef { url = pathOrUrl };
        }

        // A missing local file still yields a ref, with existsLocally false and no localPath; for
        // example, "dir/a.glb" with name "rigged" gives suggestedKey "rigged.glb" and fileName
        // "a.glb".
        bool exists = File.Exists(pathOrUrl);
        return new RM_CloudAssetRef
        {
            localPath = exists ? pathOrUrl : null,
            suggestedKey = name + Path.GetExtension(pathOrUrl),
            fileName = Path.GetFileName(pathOrUrl),
            existsLocally = exists,
        };
    }

    private static async UniTask<RM_CloudUserAituberConfig> GetConfigAsync(RM_CloudStreamingApiConfig config, RM_MeshySave.CreatedCharacter character, CancellationToken ct)
    {
        if (character == null || string.IsNullOrWhiteSpace(character.aituberId) || !CanUseAppApi(config))
        {
            return null;
        }

        RM_CloudStreamingClient.RM_CloudAituberConfigLookupResult lookup =
            await RM_CloudStreamingClient.TryGetAppAituberConfigAsync(config, character.aituberId, ct);
        // A missing config means there is nothing to update; any other failure, including an ok
        // response without a config, throws with the lookup's message.
        if (lookup.notFound)
        {
            return null;
        }
        if (!lookup.ok || lookup.response?.config == null)
        {
            throw new InvalidOperationException(lookup.errorMessage);
        }

        RM_CloudUserAituberConfig cloud = lookup.response.config;
        // A config with no bundle gets an empty one, so callers can use cloud.bundle directly.
        cloud.bundle = cloud.bundle ?? new RM_CloudStreamingBundle();
        return cloud;
    }

    private static UniTask<RM_CloudUserAituberConfigResponse> UpsertAsync(
        RM_CloudStreamingApiConfig config,
        string aituberId,
        string label,
        RM_CloudStreamingBundle bundle,
        CancellationToken ct)
    {
        // The id and label go into both the config and the profile part of the request.
        return RM_CloudStreamingClient.UpsertAppAituberConfigAsync(config, aituberId, new RM_CloudUserAituberConfigUpsertRequest
        {
            aituberId = aituberId,
            label = label,
            bundle = bundle,
            profile = new RM_CloudAituberProfileUpsertRequest { aituberId = aituberId, label = label },
        }, ct);
    }

    private static async UniTask<string> FetchAsync(string pathOrUrl, string directory, string stem, DateTime notOlderThan, CancellationToken ct)
    {
        // Blank values and local paths are returned unchanged.
        if (!IsRemote(pathOrUrl))
        {
            return pathOrUrl;
        }

        // The extension comes from the URL path, without its query; for example, ".../m.glb?sig=x"
        // gives ".glb". The cached file name falls back to ".bin" when the path has no extension.
        string extension = Path.GetExtension(new Uri(pathOrUrl).AbsolutePath);
        string existing = Path.Combine(directory, stem + (string.IsNullOrWhiteSpace(extension) ? ".bin" : extension));
        // A cached file is reused only if it was written at or after notOlderThan; with
        // DateTime.MinValue, any existing file is reused.
        if (File.Exists(existing) && File.GetLastWriteTimeUtc(existing) >= notOlderThan)
        {
            return existing;
        }

        // 取得できなかったファイルは URL のまま残し、次の機会に取り直す。
        return await RM_RuntimeImageIO.DownloadFileAsync(pathOrUrl, directory, stem, extension, ct) ?? pathOrUrl;
    }

    private static string Url(RM_CloudAssetRef asset)
    {
        // Only url is read, so a ref that holds just a local path maps to null.
        return asset != null && !string.IsNullOrWhiteSpace(asset.url) ? asset.url : null;
    }

    private static bool IsRemote(string pathOrUrl)
    {
        // Only http and https prefixes count as remote, matched without regard to case.
        return !string.IsNullOrWhiteSpace(pathOrUrl)
            && (pathOrUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || pathOrUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
    }

    private static DateTime ParseIso(string iso)
    {
        // RoundtripKind keeps the UTC or offset marker of the text; blank or invalid input gives
        // DateTime.MinValue.
        return DateTime.TryParse(iso, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime parsed) ? parsed : DateTime.MinValue;
    }

    // ---- モデル作成画面から呼ぶ部分保存・テクスチャ加筆・初期テクスチャ復元 ----

    /// <summary>端末内の変更がクラウドへ届いたか。</summary>
    public enum CharacterCloudSyncOutcome
    {
        /// <summary>
        /// LocalOnly means the change is kept on the device only; Synced means the files were
        /// uploaded and the config was upserted.
        /// </summary>
        LocalOnly,
        Synced,
    }

    public struct RestoreInitialTextureResult
    {
        /// <summary>
        /// default(RestoreInitialTextureResult) stands for nothing restored, with CloudOutcome
        /// LocalOnly as the first enum value.
        /// </summary>
        public bool Restored;
        public CharacterCloudSyncOutcome CloudOutcome;
    }

    /// <summary>生成直後のモデルを端末内に退避する場所（persistentDataPath 配下）。</summary>
    private const string InitialModelsDirectory = "meshy/initial_models";

    /// <summary>背景ごとの配信状態（位置・生成動画・非表示にしたジョブ）だけをクラウドの設定へ書き戻す。</summary>
    public static async UniTask SaveCreatedCharacterPresetStatesOnlyAsync(RM_CloudStreamingApiConfig config, RM_MeshySave.CreatedCharacter character, CancellationToken ct)
    {
        RM_CloudUserAituberConfig cloud = await GetConfigAsync(config, character, ct);
        if (cloud == null)
        {
            return;
        }

        // Preset states are tagged with the first avatar's id, or the config id when there is no
        // avatar.
        string avatarId = cloud.bundle.avatars.FirstOrDefault(a => a != null)?.avatarId ?? cloud.aituberId;
        // Replaces the whole cloud presetStates list with the local states, so cloud entries that
        // are missing locally are dropped.
        cloud.bundle.presetStates = RM_MeshySave.GetStreamingPresetStatesForRelatedCharacter(character)
            .Select(state => ToPresetState(state, avatarId))
            .ToList();
        // Goes through the uploader because generated-video refs can point at local files.
        await UploadAndUpsertAsync(config, cloud, ct);
    }

    /// <summary>配信で使わない表情キーをクラウドの設定へ書き戻す。</summary>
    public static async UniTask SaveDisabledExpressionKeysAsync(RM_CloudStreamingApiConfig config, RM_MeshySave.CreatedCharacter character, IReadOnlyList<string> keys, CancellationToken ct)
    {
        RM_CloudUserAituberConfig cloud = await GetConfigAsync(config, character, ct);
        if (cloud == null)
        {
            return;
        }

        // Every non-null avatar gets its own copy of the same list, and Configured is set true
        // even when keys is null or empty.
        foreach (RM_CloudAvatarAsset avatar in cloud.bundle.avatars.Where(a => a != null))
        {
            avatar.disabledExpressionKeysConfigured = true;
            avatar.disabledExpressionKeys = new List<string>(keys ?? Array.Empty<string>());
        }
        await UpsertAsync(config, cloud.aituberId, cloud.label, cloud.bundle, ct);
    }

    /// <summary>ボイスチェンジャーの設定をクラウドへ書き戻す。プリセットの声は配布元の URL をそのまま参照にする。</summary>
    public static async UniTask SaveVoiceChangerSettingsAsync(
        RM_CloudStreamingApiConfig config,
        RM_MeshySave.CreatedCharacter character,
        CancellationToken ct,
        string modelUrl = null,
        string previewUrl = null)
    {
        RM_CloudUserAituberConfig cloud = await GetConfigAsync(config, character, ct);
        if (cloud == null)
        {
            return;
        }

        // Voice fields are copied from the local character; the model and preview refs change only
        // when a URL is passed, and nothing is uploaded here.
        foreach (RM_CloudAvatarAsset avatar in cloud.bundle.avatars.Where(a => a != null))
        {
            avatar.voicePresetId = character.voicePresetId;
            avatar.voicePresetLabel = character.voicePresetLabel;
            avatar.voiceDesignCaption = character.voiceDesignCaption;
            avatar.voiceChangerEnabled = character.voiceChangerEnabled;
            avatar.voiceAutoPitchEnabled = character.voiceAutoPitchEnabled;
            avatar.voicePitchShiftSemitones = character.voicePitchShiftSemitones;
            avatar.voiceFormantShiftSemitones = character.voiceFormantShiftSemitones;
            avatar.voiceChangerTrainedAtIso = character.voiceChangerTrainedAtIso;
            if (!string.IsNullOrWhiteSpace(modelUrl))
            {
                avatar.voiceChangerModel = new RM_CloudAssetRef { url = modelUrl };
            }
            if (!string.IsNullOrWhiteSpace(previewUrl))
            {
                avatar.voiceChangerPreviewAudio = new RM_CloudAssetRef { url = previewUrl };
            }
        }
        await UpsertAsync(config, cloud.aituberId, cloud.label, cloud.bundle, ct);
    }

    /// <summary>
    /// 加筆した GLB をキャラのモデル（生成 GLB か、リグ付き GLB）にする。初回は加筆前のモデルを退避し、
    /// クラウドのキャラなら新しいモデルをアップロードする（初期モデルの参照は残す）。
    /// </summary>
    public static async UniTask<CharacterCloudSyncOutcome> SavePaintedCharacterModelAsync(
        RM_CloudStreamingApiConfig config,
        RM_MeshySave.CreatedCharacter character,
        string paintedLocalGlbPath,
        bool updateRiggedGlb,
        CancellationToken ct)
    {
        // Throws before any local state changes when the painted file is missing.
        if (character == null || string.IsNullOrWhiteSpace(paintedLocalGlbPath) || !File.Exists(paintedLocalGlbPath))
        {
            throw new InvalidOperationException(RM_Loc.T("加筆したモデルファイルが見つかりません。"));
        }

        // The backup runs before the path swap, so it copies the unpainted model; it does nothing
        // while an earlier backup still exists.
        BackupInitialLocalModel(character);
        // Only one of the two model paths changes; the other keeps its current file.
        if (updateRiggedGlb)
        {
            character.rigged = paintedLocalGlbPath;
        }
        else
        {
            character.gen = paintedLocalGlbPath;
        }
        // 結合済みモデルは加筆前のテクスチャのままなので使わない。
        RM_MeshySave.ClearCreatedCharacterMergedPath(character);
        RM_MeshySave.UpsertCreatedCharacter(character);
        // Local state is already saved at this point, so if the cloud step fails the painted model
        // stays in use and LocalOnly is returned.
        return await SaveModelFilesAsync(config, character, ct);
    }

    /// <summary>生成直後のモデル（端末内の退避、無ければクラウドの初期モデル）へ戻す。</summary>
    public static async UniTask<RestoreInitialTextureResult> RestoreInitialCharacterTextureAsync(
        RM_CloudStreamingApiConfig config,
        RM_MeshySave.CreatedCharacter character,
        CancellationToken ct)
    {
        // Returning default reports Restored false and changes nothing.
        if (!CanRestoreInitialTexture(character))
        {
            return default;
        }

        string backup = character.initialLocalModelBackupPath;
        string generated;
        string rigged;
        // Only a backup folder is read here; otherwise, including when the backup is a single
        // file, the initial URLs are downloaded.
        if (!string.IsNullOrWhiteSpace(backup) && Directory.Exists(backup))
        {
            // Files are found by stem with any extension, matching the names
            // BackupInitialLocalModel writes.
            generated = Directory.GetFiles(backup, "generated.*").FirstOrDefault();
            rigged = Directory.GetFiles(backup, "rigged.*").FirstOrDefault();
        }
        else
        {
            string directory = RM_RuntimeImageIO.EnsureDirectory(Path.Combine(
                CloudCharactersDirectory,
                RM_RuntimeImageIO.SanitizeFileStem(string.IsNullOrWhiteSpace(character.aituberId) ? "character" : character.aituberId)));
            // DateTime.MinValue lets an earlier download be reused; a failed download returns the
            // URL, which then fails the File.Exists check below.
            generated = await FetchAsync(character.initialGeneratedGlbUrl, directory, "initial_generated", DateTime.MinValue, ct);
            rigged = await FetchAsync(character.initialRiggedGlbUrl, directory, "initial_rigged", DateTime.MinValue, ct);
        }

        bool hasGenerated = !string.IsNullOrWhiteSpace(generated) && File.Exists(generated);
        bool hasRigged = !string.IsNullOrWhiteSpace(rigged) && File.Exists(rigged);
        // Nothing changes when neither model is present locally.
        if (!hasGenerated && !hasRigged)
        {
            return default;
        }

        if (hasGenerated)
        {
            character.gen = generated;
        }
        if (hasRigged)
        {
            character.rigged = rigged;
        }
        // The merged model is cleared because it was built from the replaced files.
        RM_MeshySave.ClearCreatedCharacterMergedPath(character);
        RM_MeshySave.UpsertCreatedCharacter(character);
        return new RestoreInitialTextureResult
        {
            Restored = true,
            CloudOutcome = await SaveModelFilesAsync(config, character, ct),
        };
    }

    /// <summary>初めてモデルを書き換える前に、生成 GLB とリグ付き GLB を端末内へ複製しておく。</summary>
    private static void BackupInitialLocalModel(RM_MeshySave.CreatedCharacter character)
    {
        // While the recorded backup still exists, later paints leave it untouched, so it keeps the
        // first models.
        string existing = character.initialLocalModelBackupPath;
        if (!string.IsNullOrWhiteSpace(existing) && (File.Exists(existing) || Directory.Exists(existing)))
        {
            return;
        }

        // Falls back to the local character key when the character has no id.
        string stem = RM_RuntimeImageIO.SanitizeFileStem(string.IsNullOrWhiteSpace(character.aituberId)
            ? RM_MeshySave.BuildCreatedCharacterKey(character)
            : character.aituberId);
        string directory = RM_RuntimeImageIO.EnsureDirectory(Path.Combine(InitialModelsDirectory, stem));
        bool copied = false;
        // Only existing local files are copied, and an existing copy is overwritten; URL values
        // fail File.Exists and are skipped.
        foreach ((string source, string name) in new[] { (character.gen, "generated"), (character.rigged, "rigged") })
        {
            if (string.IsNullOrWhiteSpace(source) || !File.Exists(source))
            {
                continue;
            }

            File.Copy(source, Path.Combine(directory, name + Path.GetExtension(source)), true);
            copied = true;
        }
        // The path is recorded only when at least one file was copied, so a later call tries again
        // if nothing was available.
        if (copied)
        {
            character.initialLocalModelBackupPath = directory;
        }
    }

    /// <summary>
    /// 端末内のモデルをクラウドのキャラへアップロードする。クラウドに無いキャラや同梱キャラ、通信できないときは端末内だけになる。
    /// </summary>
    private static async UniTask<CharacterCloudSyncOutcome> SaveModelFilesAsync(RM_CloudStreamingApiConfig config, RM_MeshySave.CreatedCharacter character, CancellationToken ct)
    {
        // This path does not upload bundled presets.
        if (character.isBundledPreset)
        {
            return CharacterCloudSyncOutcome.LocalOnly;
        }

        try
        {
            RM_CloudUserAituberConfig cloud = await GetConfigAsync(config, character, ct);
            if (cloud == null)
            {
                return CharacterCloudSyncOutcome.LocalOnly;
            }

            // The initial refs are filled from the current refs only while they are empty, so the
            // first cloud models remain the restore point through later paints.
            foreach (RM_CloudAvatarAsset avatar in cloud.bundle.avatars.Where(a => a != null))
            {
                // 最初のモデルは初期テクスチャへ戻すときのために残す。
                avatar.initialGeneratedGlb = string.IsNullOrWhiteSpace(Url(avatar.initialGeneratedGlb)) ? avatar.generatedGlb : avatar.initialGeneratedGlb;
                avatar.initialRiggedGlb = string.IsNullOrWhiteSpace(Url(avatar.initialRiggedGlb)) ? avatar.riggedGlb : avatar.initialRiggedGlb;
                // The current refs are rebuilt from local values; local files become upload
                // entries for UploadAndUpsertAsync, and URLs stay as references.
                avatar.generatedGlb = AssetRef(character.gen, "generated");
                avatar.riggedGlb = AssetRef(character.rigged, "rigged");
                avatar.mergedGlb = AssetRef(character.merged, "merged");
            }
            await UploadAndUpsertAsync(config, cloud, ct);

            // Initial URLs are copied back to the character so CanRestoreInitialTexture can find
            // them; a null url keeps the character's existing value.
            RM_CloudAvatarAsset saved = cloud.bundle.avatars.FirstOrDefault(a => a != null);
            character.initialGeneratedGlbUrl = Url(saved?.initialGeneratedGlb) ?? character.initialGeneratedGlbUrl;
            character.initialRiggedGlbUrl = Url(saved?.initialRiggedGlb) ?? character.initialRiggedGlbUrl;
            character.isCloudBacked = true;
            RM_MeshySave.UpsertCreatedCharacter(character);
            return CharacterCloudSyncOutcome.Synced;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            // Any failure other than cancellation is logged and reported as LocalOnly;
            // cancellation still propagates to the caller.
            Debug.LogWarning("[CloudCharacter] モデルのクラウド保存をスキップしました: " + ex.Message);
            return CharacterCloudSyncOutcome.LocalOnly;
        }
    }

    private static async UniTask UploadAndUpsertAsync(RM_CloudStreamingApiConfig config, RM_CloudUserAituberConfig cloud, CancellationToken ct)
    {
        // An upload failure throws before the upsert, so no config is written.
        RM_CloudAssetUploadBatchResult upload = await RM_CloudAssetUploader.PrepareAndUploadBundleAssetsAsync(config, cloud.bundle, cloud.aituberId, ct);
        if (!upload.ok)
        {
            throw new InvalidOperationException(RM_Loc.T("キャラのファイルをアップロードできませんでした: {0}", upload.errorMessage));
        }

        await UpsertAsync(config, cloud.aituberId, cloud.label, cloud.bundle, ct);
    }

    /// <summary>
    /// Maps one local preset state; lists are copied and null videos are skipped.
    /// </summary>
    private static RM_CloudStreamingPresetState ToPresetState(RM_MeshySave.StreamingPresetState state, string avatarId)
    {
        // Video and dialogue refs prefer remote URLs over local paths, and each key includes the
        // video id so different videos never share a key; for example, id "v1" with local
        // "clip.mp4" gives suggestedKey "video_v1.mp4".
        return new RM_CloudStreamingPresetState
        {
            avatarId = avatarId,
            localCharacterKey = state.characterKey,
            presetId = state.presetId,
            presetLabel = state.presetLabel,
            hasUpperBodyOffsetOverride = state.hasUpperBodyOffsetOverride,
            upperBodyVerticalBias = state.upperBodyVerticalBias,
            upperBodyHorizontalBias = state.upperBodyHorizontalBias,
            upperBodyScale = state.upperBodyScale,
            characterYaw = state.characterYaw,
            characterPitch = state.characterPitch,
            armPoseLeftUpperArm = state.armPoseLeftUpperArm,
            armPoseLeftLowerArm = state.armPoseLeftLowerArm,
            armPoseRightUpperArm = state.armPoseRightUpperArm,
            armPoseRightLowerArm = state.armPoseRightLowerArm,
            armPoseHead = state.armPoseHead,
            createdAtIso = state.createdAtIso,
            updatedAtIso = state.updatedAtIso,
            hiddenSetupJobIds = new List<string>(state.hiddenSetupJobIds ?? new List<string>()),
            generatedVideos = (state.generatedVideos ?? new List<RM_MeshySave.StreamingGeneratedVideo>())
                .Where(video => video != null)
                .Select(video => new RM_CloudGeneratedVideo
                {
                    videoId = video.id,
                    label = video.label,
                    motionPrompt = video.motionPrompt,
                    usageId = video.usageId,
                    usageLabel = video.usageLabel,
                    usageCustomText = video.usageCustomText,
                    dialogueText = video.dialogueText,
                    durationSec = video.durationSec,
                    chromaOverrideEnabled = video.chromaOverrideEnabled,
                    chromaTolerance = video.chromaTolerance,
                    chromaSoftness = video.chromaSoftness,
                    chromaSpill = video.chromaSpill,
                    backendJobId = video.backendJobId,
                    provider = video.provider,
                    providerTaskId = video.providerTaskId,
                    status = video.status,
                    createdAtIso = video.createdAtIso,
                    updatedAtIso = video.updatedAtIso,
                    video = AssetRef(string.IsNullOrWhiteSpace(video.remoteVideoUrl) ? video.videoPath : video.remoteVideoUrl, "video_" + video.id),
                    thumbnail = AssetRef(video.thumbnailPath, "video_thumbnail_" + video.id),
                    sourceFrame = AssetRef(video.sourceFramePath, "video_source_" + video.id),
                    dialogueAudio = AssetRef(string.IsNullOrWhiteSpace(video.remoteDialogueAudioUrl) ? video.dialogueAudioPath : video.remoteDialogueAudioUrl, "video_dialogue_" + video.id),
                })
                .ToList(),
        };
    }
}
