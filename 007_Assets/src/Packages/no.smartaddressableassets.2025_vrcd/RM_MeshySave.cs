/*
 * Persists generation jobs, created characters, streaming preset states and their generated
 * videos, background presets, voice profiles, position history and several single-record
 * checkpoints through the user-data component. Each kind of data has its own save key in the
 * default save file. Every public call loads the whole list for its key, edits it in memory and
 * writes the whole list back, so a list held across another save call loses that save when it is
 * written. That is why UpsertCreatedCharacter saves before calling AddCreatedCharacter and reloads
 * afterwards. Readers of records that hold paths rewrite stale absolute paths to files found under
 * the current persistent data folder and save the corrected record. Created characters are matched
 * across many fields because their key comes from whichever path is filled first.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// Meshy のポーリング/ダウンロード状態を UserData に保存する。
/// ゲーム終了→再起動後も「生成中のジョブ」と「できたファイルのパス」を復元する。
/// </summary>
public static class RM_MeshySave
{
    // ===== Types =====
    [Serializable]
    public class PendingJob
    {
        /// <summary>
        /// One entry per job id. Upsert sets type and createdAtIso on the first call only, and
        /// overwrites status, note and updatedAtIso on later calls.
        /// </summary>
        public string type;      // "text-to-3d" or "rigging"
        public string id;        // job id
        public string status;    // last known status string
        public string note;      // optional text (message, error, etc.)
        /// <summary>
        /// Both timestamps are UTC strings in the round-trip "o" format. Upsert uses the same value
        /// for both when it creates a job.
        /// </summary>
        public string createdAtIso;
        public string updatedAtIso;
    }
    /// <summary>
    /// One saved character. gen, rigged and merged hold model locations, which can be local file
    /// paths or http(s) URLs. The first filled one, in the order rigged, merged, gen, decides
    /// BuildCreatedCharacterKey. The local-entry checks look only at rigFbxPath, rigged, merged and
    /// gen.
    /// </summary>
    [Serializable]
    public class CreatedCharacter
    {
        public string gen;
        public string rigged;
        public string merged;
        public string previousGeneratedGlbUrl;
        public string initialGeneratedGlbUrl;
        public string initialRiggedGlbUrl;
        public string initialLocalModelBackupPath;
        /// <summary>
        /// Set to true once disabled keys have been saved explicitly, so an empty
        /// disabledExpressionKeys list then means no key is disabled. UpsertCreatedCharacter copies
        /// the list only when this flag is set on the incoming object.
        /// </summary>
        public bool disabledExpressionKeysConfigured;
        public List<string> disabledExpressionKeys = new List<string>();
        public string sourceImagePath;
        public string thumbnailPath;
        public string rigFbxPath;
        public string walkingFbxPath;
        public string idleFbxPath;
        public string facePatchStorageKey;
        public string voicePresetId;
        public string voicePresetLabel;
        public string fishAudioReferenceId;
        public string voiceDesignCaption;
        public string voiceChangerModelPath;
        public string voiceChangerPreviewAudioPath;
        public bool voiceChangerEnabled;
        /// <summary>
        /// Defaults to true for newly constructed objects. UpsertCreatedCharacter and the voice
        /// changer update copy it together with the enabled flag and the two shift values.
        /// </summary>
        public bool voiceAutoPitchEnabled = true;
        /// <summary>
        /// UpdateCreatedCharacterVoiceChangerSettings stores this clamped to -24..24. It clamps the
        /// formant shift below to -2..2.
        /// </summary>
        public float voicePitchShiftSemitones;
        public float voiceFormantShiftSemitones;
        public string voiceChangerTrainedAtIso;
        public string characterSettings;
        public string aituberId;
        public string generationMode;
        /// <summary>
        /// UpsertCreatedCharacter copies this verbatim. The duplicate merge takes it, paired with
        /// generationMode, from the other entry when both share the same rigged path.
        /// </summary>
        public int appearanceRestoredVersion;
        public string bodyMode;
        public string rigStubMaterialName;
        /// <summary>
        /// Zero or below counts as unset. In that case UpsertCreatedCharacter keeps the stored
        /// fraction, and the duplicate merge takes the other entry's value.
        /// </summary>
        public float rigStubCutPlaneFraction;
        public bool rigValidationFailed;
        public bool rigRepairNeeded;
        /// <summary>
        /// When duplicates are merged, the larger attempt count is kept and the two failure flags
        /// above are combined with OR.
        /// </summary>
        public int rigValidationAttempts;
        public string expressionRegenerationMarkedAtIso;
        public string expressionRegenerationFamiliesJson;
        /// <summary>
        /// An upsert overwrites this from the incoming character. isBundledPreset below can only be
        /// switched on there. Bundled entries sort first, and DeleteCreatedCharacter refuses a
        /// character whose flag is set.
        /// </summary>
        public bool isCloudBacked;
        public bool isBundledPreset;
        public string cloudConfigUpdatedAtIso;
        public string label;
        /// <summary>
        /// Round-trip UTC string. Lists sort newest first by its parsed value, and the duplicate
        /// merge keeps the ordinally smaller trimmed string.
        /// </summary>
        public string createdAtIso;
    }
    /// <summary>
    /// One generated video under a streaming preset state, found by id using a trimmed,
    /// case-insensitive comparison. Deleting it adds its id, backendJobId and providerTaskId to the
    /// owning state's hidden list, so a later upsert carrying any of them is refused.
    /// </summary>
    [Serializable]
    public class StreamingGeneratedVideo
    {
        public string id;
        public string label;
        public string motionPrompt;
        public string usageId;
        public string usageLabel;
        public string usageCustomText;
        public string dialogueText;
        public bool lipSync;
        public bool transparentBackground;
        public bool chromaOverrideEnabled;
        /// <summary>
        /// Per-video chroma key values used when chromaOverrideEnabled is set.
        /// UpdateStreamingGeneratedVideoChromaOverride clamps each one to 0..1.
        /// </summary>
        public float chromaTolerance = 0.35f;
        public float chromaSoftness = 0.25f;
        public float chromaSpill = 0.45f;
        /// <summary>
        /// Length in seconds. Writers clamp it to 4..15 and read zero or below as 5. Shape
        /// normalization also turns a stored zero or negative value into 5.
        /// </summary>
        public int durationSec;
        public string videoPath;
        public string remoteVideoUrl;
        public string dialogueAudioPath;
        public string remoteDialogueAudioUrl;
        public string thumbnailPath;
        public string sourceFramePath;
        public string backendJobId;
        public string provider;
        public string providerTaskId;
        /// <summary>
        /// On upsert this is written through RM_StreamingVideoStatus.Resolve, which also returns
        /// stageLabel. Every loaded video is passed through
        /// RM_StreamingVideoStatus.NormalizeStored.
        /// </summary>
        public string status;
        public string stageLabel;
        public string createdAtIso;
        public string updatedAtIso;
    }
    /// <summary>
    /// State for one character key and preset id pair. The pair is unique, compared trimmed and
    /// without regard to case. Besides pose values, the state owns its generated videos and a
    /// tombstone list of ids that must not come back.
    /// </summary>
    [Serializable]
    public class StreamingPresetState
    {
        public string characterKey;
        public string presetId;
        public string presetLabel;
        public bool hasUpperBodyOffsetOverride;
        public float upperBodyVerticalBias;
        public float upperBodyHorizontalBias;
        /// <summary>
        /// Defaults to 1. Shape normalization resets zero or negative values to 1.
        /// </summary>
        public float upperBodyScale = 1f;
        public float characterYaw;
        public float characterPitch;
        public Vector3 armPoseLeftUpperArm;
        public Vector3 armPoseLeftLowerArm;
        public Vector3 armPoseRightUpperArm;
        public Vector3 armPoseRightLowerArm;
        public Vector3 armPoseHead;
        public string createdAtIso;
        public string updatedAtIso;
        public List<StreamingGeneratedVideo> generatedVideos = new List<StreamingGeneratedVideo>();
        /// <summary>
        /// Tombstones: video ids, backend job ids and provider task ids of deleted videos. Shape
        /// normalization trims them, drops blanks and removes duplicates ignoring case. Upserts
        /// check this list before recreating a video.
        /// </summary>
        public List<string> hiddenSetupJobIds = new List<string>();
    }
	    /// <summary>
	    /// Saved background image entry. Ids are GeneratedBackgroundPresetIdPrefix followed by a
	    /// millisecond UTC timestamp. Entries without an id or image path are filtered out on load,
	    /// and two entries are duplicates when their job ids or their image paths match.
	    /// </summary>
	    [Serializable]
	    public class GeneratedBackgroundPreset
	    {
	        public string id;
	        public string label;
	        public string imagePath;
	        public string prompt;
	        public string backendJobId;
	        public string createdAtIso;
	    }
	    /// <summary>
	    /// Snapshot of the upper-body offset, scale, yaw, pitch and arm and head pose values. The
	    /// history list is kept oldest first and holds at most StreamingPositionHistoryMaxEntries
	    /// entries.
	    /// </summary>
	    [Serializable]
	    public class StreamingPositionHistoryEntry
	    {
	        public string id;
	        public string name;
	        public float upperBodyVerticalBias;
	        public float upperBodyHorizontalBias;
	        public float upperBodyScale = 1f;
	        public float characterYaw;
	        public float characterPitch;
	        public Vector3 armPoseLeftUpperArm;
	        public Vector3 armPoseLeftLowerArm;
	        public Vector3 armPoseRightUpperArm;
	        public Vector3 armPoseRightLowerArm;
	        public Vector3 armPoseHead;
	        public string createdAtIso;
	    }
	    /// <summary>
	    /// Single record with the latest generated, rigged and textured model paths. GetLastPaths
	    /// rewrites these paths to current persistent-data locations when the stored files are
	    /// gone.
	    /// </summary>
	    [Serializable]
	    public class LastPaths {
        /// <summary>Text-to-3D の .glb 保存先</summary>
        public string genPath;
        /// <summary>Rigging 後の .glb</summary>
        public string riggedPath;
        /// <summary>Retexture 後の .glb</summary>
        public string texturedPath;
        public string updatedAtIso;
    }

    /// <summary>
    /// Single resumable record for a multi-stage generation run. Saving sets createdAtIso once and
    /// updatedAtIso every time. Reading resolves the local path fields but returns the URL,
    /// reference-array and asset-path fields as stored.
    /// </summary>
    [Serializable]
    public class OneClickCheckpoint
    {
        public string stage;
        public string imagePath;
        public string leftImagePath;
        public string backImagePath;
        public string rightImagePath;
        public string isolatedCharacterImageUrl;
        public string isolatedCharacterImagePath;
        public string[] referenceImageUrls;
        public string[] referenceImagePaths;
        public string generationTaskType;
        public string generationTaskId;
        public string genModelUrl;
        public string genGlbPath;
        public string rigTaskId;
        public string rigGlbPath;
        public string rigFbxUrl;
        public string walkingFbxUrl;
        public string rigFbxPath;
        public string walkingFbxPath;
        public string rigFbxAssetPath;
        public string walkingFbxAssetPath;
        public string basicUrl;
        public string lastError;
        public string createdAtIso;
        public string updatedAtIso;
    }

    /// <summary>
    /// Input image and prompt for one character generation. It is stored both as a single latest
    /// record and inside a history list. A history entry survives loading only if it has a local
    /// file that exists or a remote image URL.
    /// </summary>
    [Serializable]
    public class GeneratedCharacterInput
    {
        public string imagePath;
        public string featurePrompt;
        public string createdAtIso;
        public string id;
        public string backendJobId;
        public string remoteImageUrl;
    }

    /// <summary>
    /// Voice design entry. Profiles from AddVoiceProfile carry only a caption and label; profiles
    /// from AddVoiceSample also carry sample text, an audio path and the audio's duration.
    /// </summary>
    [Serializable]
    public class CreatedVoiceProfile
    {
        public string id;
        public string label;
        public string caption;
        public string sampleText;
        public string audioPath;
        public float durationSeconds;
        public string createdAtIso;
        public string updatedAtIso;
    }

    // 定数
    private const string RuntimeUserDataObjectName = "ShareUserData";
    /// <summary>
    /// Public so callers can recognise generated background ids by this prefix. New ids add a
    /// yyyyMMddHHmmssfff UTC timestamp, so the prefix is followed by 17 digits.
    /// </summary>
    public const string GeneratedBackgroundPresetIdPrefix = "gen_bg_";
    /// <summary>
    /// Maximum length of the position history. Adding a 31st entry drops the oldest one.
    /// </summary>
    private const int StreamingPositionHistoryMaxEntries = 30;
    /// <summary>
    /// Keys of hidden-video misses that have already been logged, so each scope and identifier
    /// combination is reported once per process. The set is static and never cleared.
    /// </summary>
    private static readonly HashSet<string> ReportedStreamingHiddenMissKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // ===== Public API: PendingJobs =====
    private static List<PendingJob> Load()
    {
        // GetUserData returns null only when creating the fallback component throws. In that case
        // this returns an empty list and nothing is saved.
        var userData = GetUserData();
        if (userData == null)
        {
            Debug.LogWarning("[MeshySave] SHA_UserData がシーンに存在しないため読込をスキップします");
            return new List<PendingJob>();
        }
        // ★ LoadObject<List<...>> はシリアライズされているためそのまま List で取得
        var list = userData.LoadObject<List<PendingJob>>(
            SHA_UserData.SaveKay.MeshyPendingJobs, SHA_UserData.SaveFile.Default);
        return list ?? new List<PendingJob>();
    }

    private static void Save(List<PendingJob> list)
    {
        // Writes the whole list under the pending-jobs key and replaces whatever was stored. There
        // is no per-item save.
        var userData = GetUserData();
        if (userData == null)
        {
            Debug.LogWarning("[MeshySave] SHA_UserData がシーンに存在しないため保存をスキップします");
            return;
        }

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyPendingJobs,
            list,
            SHA_UserData.SaveFile.Default);
    }

    public static void Upsert(string type, string id, string status, string note = "")
    {
        // Inserts or updates the job whose id matches exactly, with case-sensitive comparison.
        var list = Load();
        // One timestamp serves both createdAtIso and updatedAtIso of a new job. The "o" format
        // keeps UTC and sub-second precision.
        var now = DateTime.UtcNow.ToString("o");

        // ★ メモリ上で操作してから Save を呼ぶ
        var existing = list.FirstOrDefault(x => x.id == id);
        // A new job gets type and createdAtIso here only. Later calls that pass a different type
        // keep the original type.
        if (existing == null)
        {
            existing = new PendingJob
            {
                id = id,
                type = type,
                createdAtIso = now
            };
        }
        existing.status = status;
        // A null note is stored as an empty string, so passing null clears an earlier note.
        existing.note = note ?? string.Empty;
        existing.updatedAtIso = now;

        // This second scan tells whether the object was created just above. An existing entry is
        // already in the list and was changed in place, so it is not added again.
        if (!list.Any(x => x.id == id))
            list.Add(existing);

        Save(list);
    }

    public static void Remove(string id)
    {
        // Keeps every entry whose id differs, so duplicates of the id are removed together.
        // Nothing is written when no entry matched.
        var list = Load();
        var prev = list.Count;
        var next = list.Where(x => x.id != id).ToList();
        if (next.Count != prev)
        {
            Save(next);
        }
    }

    // 確認
    public static List<PendingJob> All()
    {
        // Returns a newly loaded list. Changing the returned list does not change storage.
        return Load();
    }

    // ===== Public API: CreatedCharacters =====
    public static void AddCreatedCharacter(
        string gen,
        string rigged,
        string merged,
        string label = null,
        string thumbnailPath = null,
        string sourceImagePath = null,
        string rigFbxPath = null,
        string walkingFbxPath = null,
        string idleFbxPath = null)
    {
        // Insert-or-merge for created characters keyed by their file paths. It is also the
        // insertion path that UpsertCreatedCharacter delegates to.
        var userData = GetUserData();
        if (userData == null)
        {
            Debug.LogWarning("[MeshySave] SHA_UserData がシーンに存在しないため CreatedCharacters 保存をスキップします");
            return;
        }

        // Loads the whole character list; a null result becomes an empty list.
        var list = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();

        var now = DateTime.UtcNow.ToString("o");
        // An entry matches when any non-blank incoming rigged, rig FBX, walking FBX or idle FBX
        // path equals its field exactly. The last three comparisons form one clause, because &&
        // binds tighter than ||: only when rigged is blank can equal gen plus equal merged match.
        // For example, two calls with the same gen, different merged and no rigged create two
        // entries.
        var existing = list.FirstOrDefault(x =>
            (!string.IsNullOrWhiteSpace(rigged) && string.Equals(x.rigged, rigged, StringComparison.Ordinal)) ||
            (!string.IsNullOrWhiteSpace(rigFbxPath) && string.Equals(x.rigFbxPath, rigFbxPath, StringComparison.Ordinal)) ||
            (!string.IsNullOrWhiteSpace(walkingFbxPath) && string.Equals(x.walkingFbxPath, walkingFbxPath, StringComparison.Ordinal)) ||
            (!string.IsNullOrWhiteSpace(idleFbxPath) && string.Equals(x.idleFbxPath, idleFbxPath, StringComparison.Ordinal)) ||
            string.IsNullOrWhiteSpace(rigged) &&
            string.Equals(x.gen, gen, StringComparison.Ordinal) &&
            string.Equals(x.merged, merged, StringComparison.Ordinal));

        // New entries go to the front. The label falls back to the first of rigged, merged and gen
        // that is not null, so an unlabelled rigged character shows its rigged path.
        if (existing == null)
        {
            list.Insert(0, new CreatedCharacter
            {
                gen = gen,
                rigged = rigged,
                merged = merged,
                sourceImagePath = sourceImagePath,
                label = string.IsNullOrEmpty(label) ? (rigged ?? merged ?? gen) : label,
                thumbnailPath = thumbnailPath,
                rigFbxPath = rigFbxPath,
                walkingFbxPath = walkingFbxPath,
                idleFbxPath = idleFbxPath,
                createdAtIso = now
            });
        }
        else
        {
            // Existing entries only gain values: an empty or null argument never clears a stored
            // field.
            if (!string.IsNullOrEmpty(gen)) existing.gen = gen;
            if (!string.IsNullOrEmpty(rigged)) existing.rigged = rigged;
            if (!string.IsNullOrEmpty(merged)) existing.merged = merged;
            if (!string.IsNullOrEmpty(sourceImagePath)) existing.sourceImagePath = sourceImagePath;
            if (!string.IsNullOrEmpty(label)) existing.label = label;
            if (!string.IsNullOrEmpty(thumbnailPath)) existing.thumbnailPath = thumbnailPath;
            if (!string.IsNullOrEmpty(rigFbxPath)) existing.rigFbxPath = rigFbxPath;
            if (!string.IsNullOrEmpty(walkingFbxPath)) existing.walkingFbxPath = walkingFbxPath;
            if (!string.IsNullOrEmpty(idleFbxPath)) existing.idleFbxPath = idleFbxPath;
        }

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyCreatedCharacters,
            list,
            SHA_UserData.SaveFile.Default);
    }

    public static bool DeleteCreatedCharacter(CreatedCharacter character)
    {
        // Returns false without saving when user data is missing, the argument is null, the
        // character is bundled, or no stored entry matched.
        var userData = GetUserData();
        if (userData == null || character == null)
        {
            return false;
        }

        // The decision uses the passed object's flag, not the flag on the stored entry.
        if (character.isBundledPreset)
        {
            Debug.LogWarning("[MeshySave] 同梱のお試しキャラは削除できません。");
            return false;
        }

        var list = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();

        // Removes every entry whose key equals the target's key. When the target has an aituberId,
        // it also removes every entry with that id, compared ignoring case, so all duplicates of
        // one character go together. Null entries are dropped as well.
        var targetKey = BuildCreatedCharacterKey(character);
        var aituberId = string.IsNullOrWhiteSpace(character.aituberId) ? null : character.aituberId.Trim();
        var previousCount = list.Count;
        list = list.Where(x =>
        {
            if (x == null)
            {
                return false;
            }

            if (string.Equals(BuildCreatedCharacterKey(x), targetKey, StringComparison.Ordinal))
            {
                return false;
            }

            return aituberId == null ||
                !string.Equals(x.aituberId, aituberId, StringComparison.OrdinalIgnoreCase);
        }).ToList();

        // The count did not change, so nothing is written.
        if (list.Count == previousCount)
        {
            return false;
        }

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyCreatedCharacters,
            list,
            SHA_UserData.SaveFile.Default);

        Debug.Log($"[MeshySave] 保存済みキャラを削除しました。key={targetKey} aituberId={aituberId ?? "-"} 残り={list.Count}");
        return true;
    }

    public static bool UpdateCreatedCharacterLabel(CreatedCharacter character, string label)
    {
        // Blank labels are rejected. The stored entry found by FindCreatedCharacter and the passed
        // object both receive the trimmed label, so the caller's copy stays in step with storage.
        var userData = GetUserData();
        if (userData == null || character == null || string.IsNullOrWhiteSpace(label))
        {
            return false;
        }

        var list = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();

        var existing = FindCreatedCharacter(list, character);
        if (existing == null)
        {
            return false;
        }

        existing.label = label.Trim();
        character.label = existing.label;

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyCreatedCharacters,
            list,
            SHA_UserData.SaveFile.Default);
        return true;
    }

    public static void UpsertCreatedCharacter(CreatedCharacter character)
    {
        // Merges a full character object into the saved list, creating the entry through
        // AddCreatedCharacter when no entry with the same aituberId exists.
        if (character == null)
        {
            return;
        }
        // An entry is refused when rigFbxPath, rigged, merged and gen are all blank or all http(s)
        // URLs. Whether the files exist is not checked here.
        if (!HasLocalStyleModelPath(character))
        {
            // ダウンロード前のクラウド実体はローカル保存リストへ入れません。
            Debug.LogWarning("[MeshySave] ローカル実体の無いキャラの保存をスキップしました(先に EnsureLocalFilesAsync が必要です)。 aituberId=" + (character.aituberId ?? "-"));
            return;
        }

        var userData = GetUserData();
        if (userData == null)
        {
            return;
        }

        var list = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();

        // Matching here uses aituberId alone, trimmed and compared ignoring case. Without an id,
        // the character goes through AddCreatedCharacter's path matching instead.
        var aituberId = string.IsNullOrWhiteSpace(character.aituberId) ? null : character.aituberId.Trim();
        CreatedCharacter existing = null;
        if (aituberId != null)
        {
            var matching = list.Where(x => x != null && string.Equals(x.aituberId, aituberId, StringComparison.OrdinalIgnoreCase)).ToList();
            if (matching.Count > 0)
            {
                // The first entry with the id is kept and later entries with the same id are
                // removed from the list, collapsing duplicates before the merge. As in
                // AddCreatedCharacter, only non-empty path and label values overwrite stored ones.
                existing = matching[0];
                for (int i = 1; i < matching.Count; i++)
                {
                    list.Remove(matching[i]);
                }

                if (!string.IsNullOrEmpty(character.gen)) { existing.gen = character.gen; }
                if (!string.IsNullOrEmpty(character.rigged)) { existing.rigged = character.rigged; }
                if (!string.IsNullOrEmpty(character.merged)) { existing.merged = character.merged; }
                if (!string.IsNullOrEmpty(character.sourceImagePath)) { existing.sourceImagePath = character.sourceImagePath; }
                if (!string.IsNullOrEmpty(character.thumbnailPath)) { existing.thumbnailPath = character.thumbnailPath; }
                if (!string.IsNullOrEmpty(character.rigFbxPath)) { existing.rigFbxPath = character.rigFbxPath; }
                if (!string.IsNullOrEmpty(character.walkingFbxPath)) { existing.walkingFbxPath = character.walkingFbxPath; }
                if (!string.IsNullOrEmpty(character.idleFbxPath)) { existing.idleFbxPath = character.idleFbxPath; }
                if (!string.IsNullOrEmpty(character.label)) { existing.label = character.label; }
            }
        }

        if (existing == null)
        {
            // AddCreatedCharacter は内部で GetUserData/Save を呼ぶため、現在値を先に保存して整合させる。
            userData.SaveObject(
                SHA_UserData.SaveKay.MeshyCreatedCharacters,
                list,
                SHA_UserData.SaveFile.Default);

            // Passing every path lets AddCreatedCharacter either insert a new entry at the front
            // or merge into an entry that shares a path.
            AddCreatedCharacter(
                character.gen,
                character.rigged,
                character.merged,
                character.label,
                character.thumbnailPath,
                character.sourceImagePath,
                character.rigFbxPath,
                character.walkingFbxPath,
                character.idleFbxPath);

            // AddCreatedCharacter のローカルリスト変更を反映。
            list = userData.LoadObject<List<CreatedCharacter>>(
                SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();
            // The lookup is repeated on the reloaded list, so the fields below are applied to an
            // object inside the list that is saved at the end. If the entry still cannot be found,
            // nothing more is saved.
            existing = FindCreatedCharacter(list, character);
            if (existing == null)
            {
                return;
            }
        }

        // The remaining fields follow mixed rules. Reference ids keep the stored value when the
        // incoming one is null. Generation and rig validation fields are copied as given, even
        // when empty or zero. bodyMode and the stub material keep the stored value when the
        // incoming one is empty. The cut fraction replaces the stored one only when it is above
        // zero.
        existing.aituberId = character.aituberId ?? existing.aituberId;
        existing.isCloudBacked = character.isCloudBacked;
        // Because of the compound OR, a stored bundled flag is never cleared by an upsert.
        existing.isBundledPreset |= character.isBundledPreset;
        existing.cloudConfigUpdatedAtIso = character.cloudConfigUpdatedAtIso ?? existing.cloudConfigUpdatedAtIso;
        existing.facePatchStorageKey = character.facePatchStorageKey ?? existing.facePatchStorageKey;
        existing.generationMode = character.generationMode;
        existing.appearanceRestoredVersion = character.appearanceRestoredVersion;
        existing.bodyMode = string.IsNullOrEmpty(character.bodyMode) ? existing.bodyMode : character.bodyMode;
        existing.rigStubMaterialName = string.IsNullOrEmpty(character.rigStubMaterialName) ? existing.rigStubMaterialName : character.rigStubMaterialName;
        existing.rigStubCutPlaneFraction = character.rigStubCutPlaneFraction > 0f ? character.rigStubCutPlaneFraction : existing.rigStubCutPlaneFraction;
        existing.rigValidationFailed = character.rigValidationFailed;
        existing.rigRepairNeeded = character.rigRepairNeeded;
        existing.rigValidationAttempts = character.rigValidationAttempts;
        existing.expressionRegenerationMarkedAtIso = character.expressionRegenerationMarkedAtIso;
        existing.expressionRegenerationFamiliesJson = character.expressionRegenerationFamiliesJson;
        existing.voicePresetId = character.voicePresetId ?? existing.voicePresetId;
        existing.voicePresetLabel = character.voicePresetLabel ?? existing.voicePresetLabel;
        existing.fishAudioReferenceId = character.fishAudioReferenceId ?? existing.fishAudioReferenceId;
        if (!string.IsNullOrEmpty(character.voiceDesignCaption))
            existing.voiceDesignCaption = character.voiceDesignCaption;
        if (!string.IsNullOrEmpty(character.voiceChangerModelPath))
            existing.voiceChangerModelPath = character.voiceChangerModelPath;
        if (!string.IsNullOrEmpty(character.voiceChangerPreviewAudioPath))
            existing.voiceChangerPreviewAudioPath = character.voiceChangerPreviewAudioPath;
        if (!string.IsNullOrEmpty(character.voiceChangerTrainedAtIso))
            existing.voiceChangerTrainedAtIso = character.voiceChangerTrainedAtIso;
        // Toggles and shifts are copied only when the incoming object names a trained model, or
        // when none is stored yet. An incoming object without a model therefore cannot reset the
        // tuning of an entry that already has one.
        if (!string.IsNullOrEmpty(character.voiceChangerModelPath) || string.IsNullOrEmpty(existing.voiceChangerModelPath))
        {
            existing.voiceChangerEnabled = character.voiceChangerEnabled;
            existing.voiceAutoPitchEnabled = character.voiceAutoPitchEnabled;
            existing.voicePitchShiftSemitones = character.voicePitchShiftSemitones;
            existing.voiceFormantShiftSemitones = character.voiceFormantShiftSemitones;
        }

        existing.characterSettings = character.characterSettings ?? existing.characterSettings;
        existing.previousGeneratedGlbUrl = character.previousGeneratedGlbUrl ?? existing.previousGeneratedGlbUrl;
        // For these three fields only null keeps the stored value; an empty string is a value and
        // clears it.
        if (character.initialGeneratedGlbUrl != null) { existing.initialGeneratedGlbUrl = character.initialGeneratedGlbUrl; }
        if (character.initialRiggedGlbUrl != null) { existing.initialRiggedGlbUrl = character.initialRiggedGlbUrl; }
        if (character.initialLocalModelBackupPath != null) { existing.initialLocalModelBackupPath = character.initialLocalModelBackupPath; }
        // Expression keys are copied, as a new list, only when the incoming object marks them as
        // configured. Otherwise the stored choice stays.
        if (character.disabledExpressionKeysConfigured)
        {
            existing.disabledExpressionKeysConfigured = true;
            existing.disabledExpressionKeys = character.disabledExpressionKeys != null
                ? new List<string>(character.disabledExpressionKeys)
                : new List<string>();
        }

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyCreatedCharacters,
            list,
            SHA_UserData.SaveFile.Default);
    }

    /// <summary>
    /// ロードできなかった .merged を「なし」に戻し保存する。
    /// </summary>
    public static void ClearCreatedCharacterMergedPath(CreatedCharacter character)
    {
        // The passed object is cleared first, even if user data or the stored entry cannot be
        // found. Storage is written only when the stored merged path was not already empty.
        if (character == null)
        {
            return;
        }
        character.merged = string.Empty;

        var userData = GetUserData();
        if (userData == null)
        {
            return;
        }

        var list = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();
        var existing = FindCreatedCharacter(list, character);
        if (existing != null)
        {
            if (!string.IsNullOrEmpty(existing.merged))
            {
                existing.merged = string.Empty;
                userData.SaveObject(
                    SHA_UserData.SaveKay.MeshyCreatedCharacters,
                    list,
                    SHA_UserData.SaveFile.Default);
            }
        }
    }

    /// <summary>
    /// ユーザーが明示的に無効化した表情キーを保存する。
    /// </summary>
    public static bool UpdateCreatedCharacterDisabledExpressions(
        CreatedCharacter character,
        IReadOnlyList<string> disabledKeys)
    {
        if (character == null)
        {
            return false;
        }

        var userData = GetUserData();
        if (userData == null)
        {
            return false;
        }

        var list = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();
        var existing = FindCreatedCharacter(list, character);

        // Blank keys are dropped, the rest are trimmed, and duplicates are removed ignoring case,
        // keeping the first occurrence. For example [" Smile", "smile", "", "Angry"] becomes
        // ["Smile", "Angry"].
        var normalized = disabledKeys == null
            ? new List<string>()
            : disabledKeys
                .Where(k => !string.IsNullOrWhiteSpace(k))
                .Select(k => k.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();

        // The caller's object is updated even when no stored entry matches, and the method still
        // returns true then. Storage is written only when a stored entry matched.
        character.disabledExpressionKeysConfigured = true;
        character.disabledExpressionKeys = new List<string>(normalized);

        if (existing != null)
        {
            existing.disabledExpressionKeysConfigured = true;
            existing.disabledExpressionKeys = new List<string>(normalized);

            userData.SaveObject(
                SHA_UserData.SaveKay.MeshyCreatedCharacters,
                list,
                SHA_UserData.SaveFile.Default);
        }

        return true;
    }

    public static bool UpdateCreatedCharacterSettings(CreatedCharacter character, string characterSettings)
    {
        if (character == null)
        {
            return false;
        }

        var userData = GetUserData();
        if (userData == null)
        {
            return false;
        }

        var list = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();

        // Unlike the label update, a character that is not found is inserted at the front, so this
        // call can add a new stored entry.
        var existing = FindCreatedCharacter(list, character);
        if (existing == null)
        {
            existing = character;
            list.Insert(0, existing);
        }

        // Null settings become an empty string, on both the stored entry and the passed object.
        var normalized = characterSettings ?? string.Empty;
        existing.characterSettings = normalized;
        character.characterSettings = normalized;

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyCreatedCharacters,
            list,
            SHA_UserData.SaveFile.Default);
        return true;
    }

    public static bool UpdateCreatedCharacterVoiceSelection(
        CreatedCharacter character,
        string voicePresetId,
        string voicePresetLabel,
        string fishAudioReferenceId)
    {
        // At least one of the preset id and the reference id must be non-blank. The other may be
        // blank and is then stored as an empty string.
        if (character == null || (string.IsNullOrWhiteSpace(voicePresetId) && string.IsNullOrWhiteSpace(fishAudioReferenceId)))
        {
            return false;
        }

        var userData = GetUserData();
        if (userData == null)
        {
            return false;
        }

        var list = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();
        var existing = FindCreatedCharacter(list, character);
        // As with settings, a missing entry is inserted at the front before the selection is
        // applied.
        if (existing == null)
        {
            existing = character;
            list.Insert(0, existing);
        }

        // The stored entry and the caller's object get the same values. When they are the same
        // instance, the second call rewrites identical values.
        ApplyVoiceSelection(existing, voicePresetId, voicePresetLabel, fishAudioReferenceId);
        ApplyVoiceSelection(character, voicePresetId, voicePresetLabel, fishAudioReferenceId);

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyCreatedCharacters,
            list,
            SHA_UserData.SaveFile.Default);
        return true;
    }

    public static bool UpdateCreatedCharacterVoiceSelection(
        string gen,
        string rigged,
        string merged,
        string voicePresetId,
        string voicePresetLabel,
        string fishAudioReferenceId)
    {
        // Path-based overload. It never inserts, and returns false when no stored entry shares a
        // rigged, merged or gen path.
        if (string.IsNullOrWhiteSpace(voicePresetId) && string.IsNullOrWhiteSpace(fishAudioReferenceId))
        {
            return false;
        }

        var userData = GetUserData();
        if (userData == null)
        {
            return false;
        }

        var list = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();
        var existing = FindCreatedCharacterByPaths(list, gen, rigged, merged);
        if (existing == null)
        {
            return false;
        }

        ApplyVoiceSelection(existing, voicePresetId, voicePresetLabel, fishAudioReferenceId);
        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyCreatedCharacters,
            list,
            SHA_UserData.SaveFile.Default);
        return true;
    }

    private static void ApplyVoiceSelection(
        CreatedCharacter character,
        string voicePresetId,
        string voicePresetLabel,
        string fishAudioReferenceId)
    {
        // All three fields are replaced together, with nulls stored as empty. Choosing a preset
        // therefore clears a previous reference id unless that id is passed again.
        if (character == null)
        {
            return;
        }

        character.voicePresetId = voicePresetId ?? string.Empty;
        character.voicePresetLabel = voicePresetLabel ?? string.Empty;
        character.fishAudioReferenceId = fishAudioReferenceId ?? string.Empty;
    }

    public static bool UpdateCreatedCharacterVoiceChangerSettings(
        CreatedCharacter character,
        string voiceDesignCaption,
        string voiceChangerModelPath,
        string voiceChangerPreviewAudioPath,
        bool voiceChangerEnabled,
        float voicePitchShiftSemitones,
        float voiceFormantShiftSemitones,
        string voiceChangerTrainedAtIso,
        bool voiceAutoPitchEnabled = true)
    {
        // Shared by the caller's object and the stored entry so both get identical values. A null
        // caption keeps the stored caption, but an empty one clears it. Blank model, preview and
        // trained-at values keep stored ones, while the flags and shifts always overwrite.
        void Apply(CreatedCharacter target)
        {
            if (target == null)
            {
                return;
            }

            if (voiceDesignCaption != null)
                target.voiceDesignCaption = voiceDesignCaption;
            if (!string.IsNullOrWhiteSpace(voiceChangerModelPath))
                target.voiceChangerModelPath = voiceChangerModelPath;
            if (!string.IsNullOrWhiteSpace(voiceChangerPreviewAudioPath))
                target.voiceChangerPreviewAudioPath = voiceChangerPreviewAudioPath;
            if (!string.IsNullOrWhiteSpace(voiceChangerTrainedAtIso))
                target.voiceChangerTrainedAtIso = voiceChangerTrainedAtIso;
            target.voiceChangerEnabled = voiceChangerEnabled;
            target.voiceAutoPitchEnabled = voiceAutoPitchEnabled;
            // Clamp examples: a pitch of 30 is stored as 24, and a formant of -3.5 is stored as
            // -2.
            target.voicePitchShiftSemitones = Mathf.Clamp(voicePitchShiftSemitones, -24f, 24f);
            target.voiceFormantShiftSemitones = Mathf.Clamp(voiceFormantShiftSemitones, -2f, 2f);
        }

        if (character == null)
        {
            return false;
        }

        // The caller's object is changed before user data is fetched, so it changes even when
        // false is returned. A missing stored entry still returns true, without saving.
        Apply(character);

        var userData = GetUserData();
        if (userData == null)
        {
            return false;
        }

        var list = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();
        var existing = FindCreatedCharacter(list, character);
        if (existing != null)
        {
            Apply(existing);
            userData.SaveObject(
                SHA_UserData.SaveKay.MeshyCreatedCharacters,
                list,
                SHA_UserData.SaveFile.Default);
        }
        return true;
    }

    public static bool UpdateCreatedCharacterFacePatchStorageKey(
        string gen,
        string rigged,
        string merged,
        string facePatchStorageKey)
    {
        // Blank keys are ignored. The target is found by path, and only its key field is replaced.
        if (string.IsNullOrWhiteSpace(facePatchStorageKey))
        {
            return false;
        }

        var userData = GetUserData();
        if (userData == null)
        {
            return false;
        }

        var list = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();
        var existing = FindCreatedCharacterByPaths(list, gen, rigged, merged);
        if (existing == null)
        {
            return false;
        }

        existing.facePatchStorageKey = facePatchStorageKey;
        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyCreatedCharacters,
            list,
            SHA_UserData.SaveFile.Default);
        return true;
    }

    private static CreatedCharacter FindCreatedCharacterByPaths(
        IReadOnlyList<CreatedCharacter> list,
        string gen,
        string rigged,
        string merged)
    {
        // For each entry in list order, checks the non-blank rigged, merged and gen values against
        // the entry's fields. The first entry matching any of them wins, so an earlier entry
        // matching only gen beats a later entry matching rigged.
        if (list == null || list.Count == 0)
        {
            return null;
        }

        return list.FirstOrDefault(x =>
            !string.IsNullOrWhiteSpace(rigged) && string.Equals(x.rigged, rigged, StringComparison.Ordinal) ||
            !string.IsNullOrWhiteSpace(merged) && string.Equals(x.merged, merged, StringComparison.Ordinal) ||
            !string.IsNullOrWhiteSpace(gen) && string.Equals(x.gen, gen, StringComparison.Ordinal));
    }

    private static CreatedCharacter FindCreatedCharacter(IReadOnlyList<CreatedCharacter> list, CreatedCharacter character)
    {
        // For each entry the checks run in this order: same derived key, same aituberId, then an
        // exactly equal rigged, merged, gen, rig FBX or walking FBX path. The first entry that
        // passes any check is returned, so list order decides between candidates.
        if (list == null || character == null)
        {
            return null;
        }

        // The key is "character_" plus a hash and is never blank, so the key check always runs.
        // Because the hash normalizes case and slashes, it also matches first-filled paths that
        // differ only in case or slash direction.
        var characterKey = BuildCreatedCharacterKey(character);
        return list.FirstOrDefault(x =>
        {
            if (x == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(characterKey) &&
                string.Equals(BuildCreatedCharacterKey(x), characterKey, StringComparison.Ordinal))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(character.aituberId) &&
                string.Equals(x.aituberId, character.aituberId, StringComparison.Ordinal))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(character.rigged) &&
                string.Equals(x.rigged, character.rigged, StringComparison.Ordinal))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(character.merged) &&
                string.Equals(x.merged, character.merged, StringComparison.Ordinal))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(character.gen) &&
                string.Equals(x.gen, character.gen, StringComparison.Ordinal))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(character.rigFbxPath) &&
                string.Equals(x.rigFbxPath, character.rigFbxPath, StringComparison.Ordinal))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(character.walkingFbxPath) &&
                string.Equals(x.walkingFbxPath, character.walkingFbxPath, StringComparison.Ordinal);
        });
    }

    public static List<CreatedCharacter> GetCreatedCharacters()
    {
        var userData = GetUserData();
        if (userData == null)
        {
            return new List<CreatedCharacter>();
        }

        // Reading also repairs paths, and any corrections are saved back before the sorted list is
        // returned.
        var list = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();
        // fbxCandidates is filled by the first item that needs an FBX search and reused for the
        // rest of the list, so the folder is listed at most once per call.
        var changed = false;
        List<FileInfo> fbxCandidates = null;
        bool fbxCandidatesLoaded = false;
        foreach (var item in list)
        {
            // The non-short-circuit |= keeps normalizing later items after one has already
            // changed.
            changed |= NormalizeCreatedCharacterPaths(
                item,
                Application.persistentDataPath,
                ref fbxCandidates,
                ref fbxCandidatesLoaded);
        }

        // Corrected paths are written back only when something changed, so plain reads do not
        // rewrite the save.
        if (changed)
        {
            userData.SaveObject(
                SHA_UserData.SaveKay.MeshyCreatedCharacters,
                list,
                SHA_UserData.SaveFile.Default);
        }
        // For two or more entries the result is a new sorted list, and the saved order stays as it
        // was.
        return SortCreatedCharactersNewestFirst(list);
    }

    public static async UniTask<List<CreatedCharacter>> GetCreatedCharactersAsync(CancellationToken ct)
    {
        // Same result as GetCreatedCharacters, but the file-system work runs on the thread pool.
        // Changes are merged into a list reloaded afterwards.
        var userData = GetUserData();
        if (userData == null)
        {
            return new List<CreatedCharacter>();
        }

        var loaded = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();
        // An empty list is returned at once; it is the object LoadObject returned.
        if (loaded.Count == 0)
        {
            return loaded;
        }

        // The persistent data path is read here, on the calling thread, so the worker receives a
        // plain string.
        var persistentDataPath = Application.persistentDataPath;
        // The worker edits clones, so the loaded objects keep their values from before
        // normalization for the merge below.
        var normalized = CloneCreatedCharacters(loaded);
        var changed = false;
        Exception workerException = null;
        try
        {
            // File existence checks and the FBX folder listing run on the thread pool.
            changed = await UniTask.RunOnThreadPool(
                () => NormalizeCreatedCharacterListPaths(normalized, persistentDataPath),
                cancellationToken: ct);
        }
        catch (Exception ex)
        {
            // The worker's exception, including cancellation, is held so the code can return to
            // the main thread before rethrowing it.
            workerException = ex;
        }

        // CancellationToken.None makes the switch itself uncancellable, so the rethrow and the
        // reads after it run on the main thread.
        await UniTask.SwitchToMainThread(CancellationToken.None);
        if (workerException != null)
        {
            // ExceptionDispatchInfo rethrows the original exception with its original stack trace.
            ExceptionDispatchInfo.Capture(workerException).Throw();
        }

        ct.ThrowIfCancellationRequested();
        // The list is loaded again because other code may have saved it while the worker ran.
        // Fixes are merged into this latest copy rather than replacing it with the clones.
        var latest = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();
        // A stored path is replaced only when it still equals its value before normalization.
        // MergeNormalizedCharacterPaths reports any such replacement as a change.
        if (changed && MergeNormalizedCharacterPaths(loaded, normalized, latest))
        {
            userData.SaveObject(
                SHA_UserData.SaveKay.MeshyCreatedCharacters,
                latest,
                SHA_UserData.SaveFile.Default);
        }

        return SortCreatedCharactersNewestFirst(latest);
    }

    private static List<CreatedCharacter> SortCreatedCharactersNewestFirst(List<CreatedCharacter> list)
    {
        // Bundled presets come first, because true sorts above false in descending order; then
        // newer createdAtIso values. Missing or unparsable dates become DateTime.MinValue and fall
        // to the end of their group. For example, a bundled entry from last year comes before a
        // user entry from today.
        if (list == null || list.Count <= 1)
        {
            return list ?? new List<CreatedCharacter>();
        }

        return list
            .OrderByDescending(x => x != null && x.isBundledPreset)
            .ThenByDescending(x => ParseCreatedAtForSort(x != null ? x.createdAtIso : null))
            .ToList();
    }

    private static DateTime ParseCreatedAtForSort(string createdAtIso)
    {
        // RoundtripKind keeps the offset or Z suffix, and ToUniversalTime makes entries written
        // with different offsets comparable.
        if (!string.IsNullOrWhiteSpace(createdAtIso) &&
            DateTime.TryParse(
                createdAtIso,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind,
                out var parsed))
        {
            return parsed.ToUniversalTime();
        }

        return DateTime.MinValue;
    }

    private static List<CreatedCharacter> CloneCreatedCharacters(IReadOnlyList<CreatedCharacter> source)
    {
        // Clones keep source order, so index i of the result pairs with index i of the source,
        // which MergeNormalizedCharacterPaths relies on. Null items become null clones.
        var clones = new List<CreatedCharacter>(source != null ? source.Count : 0);
        if (source == null)
        {
            return clones;
        }

        foreach (var item in source)
        {
            clones.Add(CloneCreatedCharacter(item));
        }

        return clones;
    }

    public static CreatedCharacter CloneCreatedCharacter(CreatedCharacter source)
    {
        // Field-by-field copy with a new disabledExpressionKeys list, so changes to the clone's
        // list do not reach the source. A field added to CreatedCharacter has to be added here
        // too, or clones will not carry it.
        if (source == null)
        {
            return null;
        }

        return new CreatedCharacter
        {
            gen = source.gen,
            rigged = source.rigged,
            merged = source.merged,
            previousGeneratedGlbUrl = source.previousGeneratedGlbUrl,
            initialGeneratedGlbUrl = source.initialGeneratedGlbUrl,
            initialRiggedGlbUrl = source.initialRiggedGlbUrl,
            initialLocalModelBackupPath = source.initialLocalModelBackupPath,
            disabledExpressionKeysConfigured = source.disabledExpressionKeysConfigured,
            disabledExpressionKeys = source.disabledExpressionKeys != null
                ? new List<string>(source.disabledExpressionKeys)
                : new List<string>(),
            sourceImagePath = source.sourceImagePath,
            thumbnailPath = source.thumbnailPath,
            rigFbxPath = source.rigFbxPath,
            walkingFbxPath = source.walkingFbxPath,
            idleFbxPath = source.idleFbxPath,
            facePatchStorageKey = source.facePatchStorageKey,
            voicePresetId = source.voicePresetId,
            voicePresetLabel = source.voicePresetLabel,
            fishAudioReferenceId = source.fishAudioReferenceId,
            voiceDesignCaption = source.voiceDesignCaption,
            voiceChangerModelPath = source.voiceChangerModelPath,
            voiceChangerPreviewAudioPath = source.voiceChangerPreviewAudioPath,
            voiceChangerEnabled = source.voiceChangerEnabled,
            voiceAutoPitchEnabled = source.voiceAutoPitchEnabled,
            voicePitchShiftSemitones = source.voicePitchShiftSemitones,
            voiceFormantShiftSemitones = source.voiceFormantShiftSemitones,
            voiceChangerTrainedAtIso = source.voiceChangerTrainedAtIso,
            characterSettings = source.characterSettings,
            aituberId = source.aituberId,
            generationMode = source.generationMode,
            appearanceRestoredVersion = source.appearanceRestoredVersion,
            bodyMode = source.bodyMode,
            rigStubMaterialName = source.rigStubMaterialName,
            rigStubCutPlaneFraction = source.rigStubCutPlaneFraction,
            rigValidationFailed = source.rigValidationFailed,
            rigRepairNeeded = source.rigRepairNeeded,
            rigValidationAttempts = source.rigValidationAttempts,
            expressionRegenerationMarkedAtIso = source.expressionRegenerationMarkedAtIso,
            expressionRegenerationFamiliesJson = source.expressionRegenerationFamiliesJson,
            isCloudBacked = source.isCloudBacked,
            isBundledPreset = source.isBundledPreset,
            cloudConfigUpdatedAtIso = source.cloudConfigUpdatedAtIso,
            label = source.label,
            createdAtIso = source.createdAtIso
        };
    }

    private static bool MergeNormalizedCharacterPaths(
        IReadOnlyList<CreatedCharacter> loaded,
        IReadOnlyList<CreatedCharacter> normalized,
        IReadOnlyList<CreatedCharacter> latest)
    {
        // Three-way merge by index: loaded holds values before normalization, normalized holds the
        // worker's results, and latest is the freshly loaded list. The target is found in latest
        // with FindCreatedCharacter using the pre-normalization entry, so entries reordered or
        // added meanwhile are still matched.
        if (loaded == null || normalized == null || latest == null)
        {
            return false;
        }

        var changed = false;
        var count = Math.Min(loaded.Count, normalized.Count);
        for (var index = 0; index < count; index++)
        {
            var before = loaded[index];
            var after = normalized[index];
            if (before == null || after == null)
            {
                continue;
            }

            var target = FindCreatedCharacter(latest, before);
            if (target == null)
            {
                continue;
            }

            // Merges exactly the ten path fields that NormalizeCreatedCharacterPaths can rewrite,
            // including the FBX paths inferred from the rig id.
            changed |= MergeNormalizedPath(ref target.gen, before.gen, after.gen);
            changed |= MergeNormalizedPath(ref target.rigged, before.rigged, after.rigged);
            changed |= MergeNormalizedPath(ref target.merged, before.merged, after.merged);
            changed |= MergeNormalizedPath(ref target.sourceImagePath, before.sourceImagePath, after.sourceImagePath);
            changed |= MergeNormalizedPath(ref target.thumbnailPath, before.thumbnailPath, after.thumbnailPath);
            changed |= MergeNormalizedPath(ref target.rigFbxPath, before.rigFbxPath, after.rigFbxPath);
            changed |= MergeNormalizedPath(ref target.walkingFbxPath, before.walkingFbxPath, after.walkingFbxPath);
            changed |= MergeNormalizedPath(ref target.idleFbxPath, before.idleFbxPath, after.idleFbxPath);
            changed |= MergeNormalizedPath(ref target.voiceChangerModelPath, before.voiceChangerModelPath, after.voiceChangerModelPath);
            changed |= MergeNormalizedPath(ref target.voiceChangerPreviewAudioPath, before.voiceChangerPreviewAudioPath, after.voiceChangerPreviewAudioPath);
        }

        return changed;
    }

    private static bool MergeNormalizedPath(ref string target, string before, string after)
    {
        // Skips when normalization changed nothing or when the stored value changed since loading.
        // For example, with before "/old/a.glb" and after "/new/a.glb", a target still at
        // "/old/a.glb" takes the new path and returns true. A target since set to "/x.glb" is left
        // alone.
        if (string.Equals(before, after, StringComparison.Ordinal) ||
            !string.Equals(target, before, StringComparison.Ordinal))
        {
            return false;
        }

        target = after;
        return true;
    }

    private static bool NormalizeCreatedCharacterListPaths(IReadOnlyList<CreatedCharacter> characters, string persistentDataPath)
    {
        // Runs on the worker thread. It reads files but does not touch user data, and it shares
        // one FBX listing across the whole list.
        var changed = false;
        List<FileInfo> fbxCandidates = null;
        bool fbxCandidatesLoaded = false;
        foreach (var item in characters)
        {
            changed |= NormalizeCreatedCharacterPaths(item, persistentDataPath, ref fbxCandidates, ref fbxCandidatesLoaded);
        }
        return changed;
    }

    public static void SetPendingCreatedCharacter(CreatedCharacter character)
    {
        var userData = GetUserData();
        if (userData == null)
        {
            Debug.LogWarning("[MeshySave] SHA_UserData がシーンに存在しないため PendingCreatedCharacter 保存をスキップします");
            return;
        }

        // Passing null deletes the pending record instead of saving null.
        if (character == null)
        {
            userData.DeleteSaveData(
                SHA_UserData.SaveKay.MeshyPendingCreatedCharacter,
                SHA_UserData.SaveFile.Default);
            return;
        }

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyPendingCreatedCharacter,
            character,
            SHA_UserData.SaveFile.Default);
    }

    public static CreatedCharacter GetPendingCreatedCharacter()
    {
        var userData = GetUserData();
        if (userData == null)
        {
            return null;
        }

        // Null when nothing is stored. A loaded record has its paths resolved and is saved back
        // when any path changed.
        var loaded = userData.LoadObject<CreatedCharacter>(
            SHA_UserData.SaveKay.MeshyPendingCreatedCharacter, SHA_UserData.SaveFile.Default);
        if (NormalizeCreatedCharacterPaths(loaded))
        {
            userData.SaveObject(
                SHA_UserData.SaveKay.MeshyPendingCreatedCharacter,
                loaded,
                SHA_UserData.SaveFile.Default);
        }

        return loaded;
    }

    public static void ClearPendingCreatedCharacter()
    {
        var userData = GetUserData();
        if (userData == null)
        {
            return;
        }

        userData.DeleteSaveData(
            SHA_UserData.SaveKay.MeshyPendingCreatedCharacter,
            SHA_UserData.SaveFile.Default);
    }

    public static bool EnsureUserDataReady()
    {
        // GetUserData creates the component when it is missing, so this is false only when that
        // creation throws.
        return GetUserData() != null;
    }

    public static string BuildCreatedCharacterKey(CreatedCharacter character)
    {
        if (character == null)
        {
            // A null character gets a fixed key that no stored entry can produce, because real
            // keys end in hex digits.
            return "character_none";
        }

        // The first non-blank source wins, trimmed, so the key follows rigged once rigged exists.
        // A character keyed by gen before rigging gets a different key afterwards.
        var source = FirstNonEmpty(
            character.rigged,
            character.merged,
            character.gen,
            character.rigFbxPath,
            character.walkingFbxPath,
            character.idleFbxPath,
            character.label);
        if (string.IsNullOrWhiteSpace(source))
        {
            source = "unnamed";
        }

        // StableHash lowercases the source and turns backslashes into slashes first. C:\M\A.glb
        // and c:/m/a.glb therefore give the same key.
        return "character_" + StableHash(source);
    }

    public static StreamingPresetState GetStreamingPresetState(
        string characterKey,
        string presetId,
        string presetLabel = null,
        bool createIfMissing = false)
    {
        // Blank keys return null without loading anything.
        if (string.IsNullOrWhiteSpace(characterKey) || string.IsNullOrWhiteSpace(presetId))
        {
            return null;
        }

        var list = LoadStreamingPresetStates();
        // Both keys are trimmed and compared ignoring case.
        var state = FindStreamingPresetState(list, characterKey, presetId);
        // With createIfMissing, the new state goes to the front and is saved at once, and its
        // label defaults to the preset id. Without it, a missing state gives null.
        if (state == null && createIfMissing)
        {
            var now = DateTime.UtcNow.ToString("o");
            state = new StreamingPresetState
            {
                characterKey = characterKey.Trim(),
                presetId = presetId.Trim(),
                presetLabel = string.IsNullOrWhiteSpace(presetLabel) ? presetId.Trim() : presetLabel.Trim(),
                createdAtIso = now,
                updatedAtIso = now
            };
            list.Insert(0, state);
            SaveStreamingPresetStates(list);
        }

        // Shape normalization accepts null, so the not-found case passes through and returns null.
        EnsureStreamingPresetStateShape(state);
        return state;
    }

    public static List<StreamingPresetState> GetStreamingPresetStatesForCharacter(string characterKey)
    {
        if (string.IsNullOrWhiteSpace(characterKey))
        {
            return new List<StreamingPresetState>();
        }

        // Only the argument is trimmed. Stored keys are compared as stored, ignoring case.
        var trimmedCharacterKey = characterKey.Trim();
        return LoadStreamingPresetStates()
            .Where(state => state != null &&
                string.Equals(state.characterKey, trimmedCharacterKey, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    public static List<StreamingPresetState> GetStreamingPresetStatesForRelatedCharacter(
        CreatedCharacter character,
        string presetId = null)
    {
        if (character == null)
        {
            return new List<StreamingPresetState>();
        }

        var list = LoadStreamingPresetStates();
        if (list.Count == 0)
        {
            return new List<StreamingPresetState>();
        }

        // The related keys are this character's key plus the key of every saved character that
        // shares any non-blank id or path with it. Building them loads, and may re-save, the
        // created character list.
        HashSet<string> relatedKeys = BuildRelatedCreatedCharacterKeys(character);
        // A blank preset id selects all presets.
        string trimmedPresetId = string.IsNullOrWhiteSpace(presetId) ? string.Empty : presetId.Trim();
        string aituberId = string.IsNullOrWhiteSpace(character.aituberId) ? string.Empty : character.aituberId.Trim();

        // A state qualifies when its trimmed character key is a related key, or when the aituberId
        // appears as a substring in one of its videos' paths or URLs.
        return list
            .Where(state => state != null)
            .Where(state => string.IsNullOrWhiteSpace(trimmedPresetId) ||
                string.Equals(state.presetId, trimmedPresetId, StringComparison.OrdinalIgnoreCase))
            .Where(state =>
                (!string.IsNullOrWhiteSpace(state.characterKey) && relatedKeys.Contains(state.characterKey.Trim())) ||
                StateContainsAituberId(state, aituberId))
            .ToList();
    }

    public static void SaveStreamingPresetState(StreamingPresetState state)
    {
        // States missing either key are ignored without a message.
        if (state == null ||
            string.IsNullOrWhiteSpace(state.characterKey) ||
            string.IsNullOrWhiteSpace(state.presetId))
        {
            return;
        }

        var list = LoadStreamingPresetStates();
        var existing = FindStreamingPresetState(list, state.characterKey, state.presetId);
        // updatedAtIso is set on the passed object, and createdAtIso is filled only when blank.
        state.updatedAtIso = DateTime.UtcNow.ToString("o");
        if (string.IsNullOrWhiteSpace(state.createdAtIso))
        {
            state.createdAtIso = state.updatedAtIso;
        }

        EnsureStreamingPresetStateShape(state);
        // A new state goes to the front. An existing one is replaced by the passed object at the
        // same index, so an update does not change the stored order.
        if (existing == null)
        {
            list.Insert(0, state);
        }
        else
        {
            var index = list.IndexOf(existing);
            list[index] = state;
        }

        SaveStreamingPresetStates(list);
    }

    public static void SaveStreamingPresetStatesBatch(IEnumerable<StreamingPresetState> states)
    {
        if (states == null)
        {
            return;
        }

        // All states share one load, one timestamp and one save, instead of a full write per
        // state.
        var list = LoadStreamingPresetStates();
        var now = DateTime.UtcNow.ToString("o");
        var changed = false;
        foreach (var state in states)
        {
            if (state == null ||
                string.IsNullOrWhiteSpace(state.characterKey) ||
                string.IsNullOrWhiteSpace(state.presetId))
            {
                continue;
            }

            state.updatedAtIso = now;
            if (string.IsNullOrWhiteSpace(state.createdAtIso))
            {
                state.createdAtIso = now;
            }

            EnsureStreamingPresetStateShape(state);
            // The lookup runs against the list as it grows, so when two states in one batch share
            // keys, the later one ends up stored.
            var existing = FindStreamingPresetState(list, state.characterKey, state.presetId);
            if (existing == null)
            {
                list.Insert(0, state);
            }
            else if (!ReferenceEquals(existing, state))
            {
                // A different object with the same keys replaces the loaded one at its index.
                var index = list.IndexOf(existing);
                list[index] = state;
            }

            // Set for every valid state, even when the same object was already in the list,
            // because its timestamps were changed.
            changed = true;
        }

        if (changed)
        {
            SaveStreamingPresetStates(list);
        }
    }

    public static StreamingGeneratedVideo AddStreamingGeneratedVideo(
        string characterKey,
        string presetId,
        string presetLabel,
        string motionPrompt,
        string videoPath,
        string thumbnailPath = null,
        string label = null,
        string status = "NotGenerated",
        string id = null,
        string usageId = null,
        string usageLabel = null,
        string usageCustomText = null,
        string dialogueText = null,
        bool lipSync = false,
        int durationSec = 5,
        string remoteVideoUrl = null,
        string dialogueAudioPath = null,
        string remoteDialogueAudioUrl = null,
        string sourceFramePath = null,
        string backendJobId = null,
        string provider = null,
        string providerTaskId = null,
        bool transparentBackground = false)
    {
        // Creates and saves the preset state when it is missing, so adding a video to a new preset
        // also stores that preset.
        var state = GetStreamingPresetState(characterKey, presetId, presetLabel, true);
        if (state == null)
        {
            return null;
        }

        var now = DateTime.UtcNow.ToString("o");
        // Every text field is trimmed and null becomes empty. The default id is streaming_video_
        // plus a millisecond UTC timestamp. The default label passes the current video count plus
        // one to the localization format.
        var video = new StreamingGeneratedVideo
        {
            id = string.IsNullOrWhiteSpace(id) ? $"streaming_video_{DateTime.UtcNow:yyyyMMddHHmmssfff}" : id.Trim(),
            label = string.IsNullOrWhiteSpace(label) ? RM_Loc.T("動画 {0:00}", state.generatedVideos.Count + 1) : label.Trim(),
            motionPrompt = string.IsNullOrWhiteSpace(motionPrompt) ? string.Empty : motionPrompt.Trim(),
            usageId = string.IsNullOrWhiteSpace(usageId) ? string.Empty : usageId.Trim(),
            usageLabel = string.IsNullOrWhiteSpace(usageLabel) ? string.Empty : usageLabel.Trim(),
            usageCustomText = string.IsNullOrWhiteSpace(usageCustomText) ? string.Empty : usageCustomText.Trim(),
            dialogueText = string.IsNullOrWhiteSpace(dialogueText) ? string.Empty : dialogueText.Trim(),
            lipSync = lipSync,
            transparentBackground = transparentBackground,
            durationSec = Mathf.Clamp(durationSec <= 0 ? 5 : durationSec, 4, 15),
            videoPath = string.IsNullOrWhiteSpace(videoPath) ? string.Empty : videoPath.Trim(),
            remoteVideoUrl = string.IsNullOrWhiteSpace(remoteVideoUrl) ? string.Empty : remoteVideoUrl.Trim(),
            dialogueAudioPath = string.IsNullOrWhiteSpace(dialogueAudioPath) ? string.Empty : dialogueAudioPath.Trim(),
            remoteDialogueAudioUrl = string.IsNullOrWhiteSpace(remoteDialogueAudioUrl) ? string.Empty : remoteDialogueAudioUrl.Trim(),
            thumbnailPath = string.IsNullOrWhiteSpace(thumbnailPath) ? string.Empty : thumbnailPath.Trim(),
            sourceFramePath = string.IsNullOrWhiteSpace(sourceFramePath) ? string.Empty : sourceFramePath.Trim(),
            backendJobId = string.IsNullOrWhiteSpace(backendJobId) ? string.Empty : backendJobId.Trim(),
            provider = string.IsNullOrWhiteSpace(provider) ? string.Empty : provider.Trim(),
            providerTaskId = string.IsNullOrWhiteSpace(providerTaskId) ? string.Empty : providerTaskId.Trim(),
            status = string.IsNullOrWhiteSpace(status) ? "NotGenerated" : status.Trim(),
            stageLabel = string.Empty,
            createdAtIso = now,
            updatedAtIso = now
        };

        // Newest videos go first. Tracing the duration clamp above: 0 becomes 5, 3 becomes 4, and
        // 20 becomes 15.
        state.generatedVideos.Insert(0, video);
        SaveStreamingPresetState(state);
        return video;
    }

    public static StreamingGeneratedVideo UpsertStreamingGeneratedVideo(
        string characterKey,
        string presetId,
        string presetLabel,
        string videoId,
        string label,
        string motionPrompt,
        string usageId,
        string usageLabel,
        string usageCustomText,
        string dialogueText,
        int durationSec,
        string videoPath,
        string remoteVideoUrl,
        string dialogueAudioPath,
        string remoteDialogueAudioUrl,
        string thumbnailPath,
        string sourceFramePath,
        string backendJobId,
        string provider,
        string providerTaskId,
        string status,
        bool? lipSync = null,
        bool? transparentBackground = null,
        string stageLabel = null)
    {
        // Without a video id this becomes a plain add with a generated id, and null optional flags
        // become false.
        if (string.IsNullOrWhiteSpace(videoId))
        {
            return AddStreamingGeneratedVideo(
                characterKey,
                presetId,
                presetLabel,
                motionPrompt,
                videoPath,
                thumbnailPath,
                label,
                status,
                null,
                usageId,
                usageLabel,
                usageCustomText,
                dialogueText,
                lipSync == true,
                durationSec,
                remoteVideoUrl,
                dialogueAudioPath,
                remoteDialogueAudioUrl,
                sourceFramePath,
                backendJobId,
                provider,
                providerTaskId,
                transparentBackground == true);
        }

        // This check runs across all presets before the state is loaded or created. A deleted job
        // that is reported again therefore does not even create an empty preset state.
        if (IsStreamingSetupJobHidden(characterKey, presetId, videoId, backendJobId, providerTaskId))
        {
            Debug.Log(
                $"[MeshySave] hidden 済み生成動画の復活を抑止しました。characterKey={characterKey} presetId={presetId} videoId={videoId} backendJobId={backendJobId} providerTaskId={providerTaskId}");
            return null;
        }

        var state = GetStreamingPresetState(characterKey, presetId, presetLabel, true);
        if (state == null)
        {
            return null;
        }

        EnsureStreamingPresetStateShape(state);
        // Second check, on the state just obtained, which matches identifiers tombstoned in this
        // state without writing a log line.
        if (IsStreamingSetupJobHidden(state, videoId, backendJobId, providerTaskId))
        {
            return null;
        }

        // Matched by trimmed id ignoring case. A new video is inserted at the front with only id
        // and createdAtIso, and the merge below fills the rest.
        var video = state.generatedVideos.FirstOrDefault(x =>
            x != null && string.Equals(x.id, videoId.Trim(), StringComparison.OrdinalIgnoreCase));
        if (video == null)
        {
            video = new StreamingGeneratedVideo
            {
                id = videoId.Trim(),
                createdAtIso = DateTime.UtcNow.ToString("o")
            };
            state.generatedVideos.Insert(0, video);
        }

        // Text field rule: blank input keeps the stored value, and a null stored value becomes
        // empty. The default label uses the count after insertion, so a newly added third video is
        // numbered 3.
        video.label = string.IsNullOrWhiteSpace(label) ? (string.IsNullOrWhiteSpace(video.label) ? RM_Loc.T("動画 {0:00}", state.generatedVideos.Count) : video.label) : label.Trim();
        video.motionPrompt = string.IsNullOrWhiteSpace(motionPrompt) ? (video.motionPrompt ?? string.Empty) : motionPrompt.Trim();
        video.usageId = string.IsNullOrWhiteSpace(usageId) ? (video.usageId ?? string.Empty) : usageId.Trim();
        video.usageLabel = string.IsNullOrWhiteSpace(usageLabel) ? (video.usageLabel ?? string.Empty) : usageLabel.Trim();
        video.usageCustomText = string.IsNullOrWhiteSpace(usageCustomText) ? (video.usageCustomText ?? string.Empty) : usageCustomText.Trim();
        video.dialogueText = string.IsNullOrWhiteSpace(dialogueText) ? (video.dialogueText ?? string.Empty) : dialogueText.Trim();
        // For the nullable flags, null keeps the stored value.
        if (lipSync.HasValue)
        {
            video.lipSync = lipSync.Value;
        }
        if (transparentBackground.HasValue)
        {
            video.transparentBackground = transparentBackground.Value;
        }
        // Positive input wins; otherwise the stored value is used, or 5 if that is not positive;
        // the result is then clamped to 4..15. For example, input 0 with stored 12 keeps 12, and
        // input 0 with stored 0 gives 5.
        video.durationSec = Mathf.Clamp(
            durationSec <= 0
                ? (video.durationSec <= 0 ? 5 : video.durationSec)
                : durationSec,
            4,
            15);
        video.videoPath = string.IsNullOrWhiteSpace(videoPath) ? (video.videoPath ?? string.Empty) : videoPath.Trim();
        video.remoteVideoUrl = string.IsNullOrWhiteSpace(remoteVideoUrl) ? (video.remoteVideoUrl ?? string.Empty) : remoteVideoUrl.Trim();
        video.dialogueAudioPath = string.IsNullOrWhiteSpace(dialogueAudioPath) ? (video.dialogueAudioPath ?? string.Empty) : dialogueAudioPath.Trim();
        video.remoteDialogueAudioUrl = string.IsNullOrWhiteSpace(remoteDialogueAudioUrl) ? (video.remoteDialogueAudioUrl ?? string.Empty) : remoteDialogueAudioUrl.Trim();
        video.thumbnailPath = string.IsNullOrWhiteSpace(thumbnailPath) ? (video.thumbnailPath ?? string.Empty) : thumbnailPath.Trim();
        video.sourceFramePath = string.IsNullOrWhiteSpace(sourceFramePath) ? (video.sourceFramePath ?? string.Empty) : sourceFramePath.Trim();
        video.backendJobId = string.IsNullOrWhiteSpace(backendJobId) ? (video.backendJobId ?? string.Empty) : backendJobId.Trim();
        video.provider = string.IsNullOrWhiteSpace(provider) ? (video.provider ?? string.Empty) : provider.Trim();
        video.providerTaskId = string.IsNullOrWhiteSpace(providerTaskId) ? (video.providerTaskId ?? string.Empty) : providerTaskId.Trim();
        // A blank status keeps any stored status, defaulting to NotGenerated, and leaves
        // stageLabel untouched. A given status is resolved together with the stage label.
        if (string.IsNullOrWhiteSpace(status))
        {
            video.status ??= "NotGenerated";
        }
        else
        {
            video.status = RM_StreamingVideoStatus.Resolve(status, stageLabel, out string resolvedStage);
            video.stageLabel = resolvedStage;
        }
        video.updatedAtIso = DateTime.UtcNow.ToString("o");

        SaveStreamingPresetState(state);
        return video;
    }

    public static bool HasStreamingGeneratedVideo(string characterKey, string presetId, string videoId)
    {
        if (string.IsNullOrWhiteSpace(characterKey) ||
            string.IsNullOrWhiteSpace(presetId) ||
            string.IsNullOrWhiteSpace(videoId))
        {
            return false;
        }

        // Reads without creating a state.
        var state = GetStreamingPresetState(characterKey, presetId);
        if (state?.generatedVideos == null)
        {
            return false;
        }

        var trimmedVideoId = videoId.Trim();
        return state.generatedVideos.Any(x =>
            x != null && string.Equals(x.id, trimmedVideoId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// 生成動画へ任意の用途テキストを反映する。
    /// </summary>
    public static bool UpdateStreamingGeneratedVideoUsageText(
        string characterKey,
        string presetId,
        string videoId,
        string usageText)
    {
        // Blank text clears the custom usage. The log line is written only when a stored video was
        // changed.
        string normalized = string.IsNullOrWhiteSpace(usageText) ? string.Empty : usageText.Trim();
        bool saved = TryMutateStreamingGeneratedVideo(
            characterKey,
            presetId,
            videoId,
            video =>
            {
                video.usageCustomText = normalized;
            });
        if (saved)
        {
            Debug.Log($"[MeshySave] 生成動画の用途を更新しました。characterKey={characterKey?.Trim()} presetId={presetId?.Trim()} videoId={videoId?.Trim()} usage={normalized}");
        }
        return saved;
    }

    public static bool UpdateStreamingGeneratedVideoChromaOverride(
        string characterKey,
        string videoId,
        bool overrideEnabled,
        RM_ChromaKeySettings.Values values)
    {
        // Keyed by character and video id only, so the matching video changes in every preset of
        // that character.
        if (string.IsNullOrWhiteSpace(characterKey) || string.IsNullOrWhiteSpace(videoId))
        {
            return false;
        }

        // A null values object falls back to a default-constructed one.
        RM_ChromaKeySettings.Values resolved = values ?? new RM_ChromaKeySettings.Values();
        string trimmedVideoId = videoId.Trim();
        string now = DateTime.UtcNow.ToString("o");
        var changedStates = new List<StreamingPresetState>();
        foreach (var state in GetStreamingPresetStatesForCharacter(characterKey))
        {
            if (state?.generatedVideos == null)
            {
                continue;
            }

            bool changed = false;
            foreach (var video in state.generatedVideos)
            {
                if (video == null || !string.Equals(video.id, trimmedVideoId, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                video.chromaOverrideEnabled = overrideEnabled;
                // Each value is clamped into 0..1, so 1.4 is stored as 1 and -0.2 as 0.
                video.chromaTolerance = Mathf.Clamp01(resolved.tolerance);
                video.chromaSoftness = Mathf.Clamp01(resolved.softness);
                video.chromaSpill = Mathf.Clamp01(resolved.spill);
                video.updatedAtIso = now;
                changed = true;
            }

            if (changed)
            {
                changedStates.Add(state);
            }
        }

        if (changedStates.Count == 0)
        {
            return false;
        }

        // Only states with a changed video are passed to the batch save, which also restamps their
        // updatedAtIso.
        SaveStreamingPresetStatesBatch(changedStates);
        Debug.Log($"[MeshySave] 生成動画のクロマキー設定を更新しました。characterKey={characterKey.Trim()} videoId={trimmedVideoId} override={overrideEnabled} presets={changedStates.Count}");
        return true;
    }

    public static RM_ChromaKeySettings.Values LoadChromaKeySettings()
    {
        var userData = GetUserData();
        // Missing user data and a missing stored value both give default values.
        if (userData == null)
        {
            return new RM_ChromaKeySettings.Values();
        }

        return userData.LoadObject<RM_ChromaKeySettings.Values>(
                   SHA_UserData.SaveKay.MeshyChromaKeySettings,
                   SHA_UserData.SaveFile.Default) ?? new RM_ChromaKeySettings.Values();
    }

    public static void SaveChromaKeySettings(RM_ChromaKeySettings.Values values)
    {
        var userData = GetUserData();
        if (userData == null)
        {
            return;
        }

        // Null is saved as default values.
        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyChromaKeySettings,
            values ?? new RM_ChromaKeySettings.Values(),
            SHA_UserData.SaveFile.Default);
    }

    public static bool UpdateStreamingGeneratedVideoThumbnailPath(
        string characterKey,
        string presetId,
        string videoId,
        string thumbnailPath)
    {
        // A blank path clears the stored thumbnail.
        string normalized = string.IsNullOrWhiteSpace(thumbnailPath) ? string.Empty : thumbnailPath.Trim();
        return TryMutateStreamingGeneratedVideo(
            characterKey,
            presetId,
            videoId,
            video => video.thumbnailPath = normalized);
    }

    private static bool TryMutateStreamingGeneratedVideo(
        string characterKey,
        string presetId,
        string videoId,
        Action<StreamingGeneratedVideo> mutate)
    {
        // Shared path for single-field edits. It never creates a state, returns false when the
        // state or the video is missing, stamps updatedAtIso after the change and saves the whole
        // state.
        if (string.IsNullOrWhiteSpace(characterKey) ||
            string.IsNullOrWhiteSpace(presetId) ||
            string.IsNullOrWhiteSpace(videoId) ||
            mutate == null)
        {
            return false;
        }

        var state = GetStreamingPresetState(characterKey, presetId);
        if (state == null)
        {
            return false;
        }

        EnsureStreamingPresetStateShape(state);
        var trimmedVideoId = videoId.Trim();
        var video = state.generatedVideos.FirstOrDefault(x =>
            x != null && string.Equals(x.id, trimmedVideoId, StringComparison.OrdinalIgnoreCase));
        if (video == null)
        {
            return false;
        }

        mutate(video);
        video.updatedAtIso = DateTime.UtcNow.ToString("o");
        SaveStreamingPresetState(state);
        return true;
    }

    public static bool DeleteStreamingGeneratedVideo(string characterKey, string presetId, string videoId)
    {
        if (string.IsNullOrWhiteSpace(characterKey) ||
            string.IsNullOrWhiteSpace(presetId) ||
            string.IsNullOrWhiteSpace(videoId))
        {
            return false;
        }

        // A missing state is created so the tombstone can be stored even for a video that was
        // never saved locally.
        var state = GetStreamingPresetState(characterKey, presetId);
        if (state == null)
        {
            state = GetStreamingPresetState(characterKey, presetId, null, true);
            if (state == null)
            {
                return false;
            }
        }

        var trimmedVideoId = videoId.Trim();
        state.generatedVideos ??= new List<StreamingGeneratedVideo>();
        var video = state.generatedVideos.FirstOrDefault(x =>
            x != null && string.Equals(x.id, trimmedVideoId, StringComparison.OrdinalIgnoreCase));
        // The video id is tombstoned, and so are its backend and provider task ids when the video
        // is known. A later upsert using any of them is refused.
        AddHiddenStreamingSetupJobIds(
            state,
            trimmedVideoId,
            video?.backendJobId,
            video?.providerTaskId);
        // Only videos with this id are removed; null entries stay. The method returns true even
        // when no video matched.
        state.generatedVideos = state.generatedVideos
            .Where(x => x == null || !string.Equals(x.id, trimmedVideoId, StringComparison.OrdinalIgnoreCase))
            .ToList();
        SaveStreamingPresetState(state);
        return true;
    }

    public static bool IsStreamingSetupJobHidden(string characterKey, string presetId, params string[] identifiers)
    {
        if (string.IsNullOrWhiteSpace(characterKey) || string.IsNullOrWhiteSpace(presetId))
        {
            return false;
        }

        // Blank identifiers are dropped and the rest are trimmed and deduplicated. With none left,
        // nothing can match.
        var normalizedIdentifiers = NormalizeHiddenIdentifiers(identifiers);
        if (normalizedIdentifiers.Count == 0)
        {
            return false;
        }

        var list = LoadStreamingPresetStates();
        // The exact character and preset scope is searched first.
        if (TryMatchHiddenIdentifier(FindStreamingPresetState(list, characterKey, presetId), normalizedIdentifiers, out string exactMatch))
        {
            Debug.Log($"[MeshySave] hidden 生成動画を検出しました。scope=exact characterKey={characterKey.Trim()} presetId={presetId.Trim()} matchedId={exactMatch}");
            return true;
        }

        // Then every other state is searched, so a tombstone recorded under a different character
        // key or preset still blocks revival. The match runs again below only to get the matched
        // id for the log.
        var globalMatch = list.FirstOrDefault(candidate =>
            candidate != null &&
            !IsSameStreamingPresetStateScope(candidate, characterKey, presetId) &&
            TryMatchHiddenIdentifier(candidate, normalizedIdentifiers, out _));
        if (globalMatch != null && TryMatchHiddenIdentifier(globalMatch, normalizedIdentifiers, out string matched))
        {
            Debug.LogWarning($"[MeshySave] hidden 生成動画を別スコープから検出しました。requestedCharacterKey={characterKey.Trim()} requestedPresetId={presetId.Trim()} matchedCharacterKey={globalMatch.characterKey} matchedPresetId={globalMatch.presetId} matchedId={matched}");
            return true;
        }

        // A miss is logged once per trimmed scope and identifier combination for as long as the
        // process runs.
        var reportKey = $"{characterKey.Trim()}|{presetId.Trim()}|{string.Join(",", normalizedIdentifiers)}";
        if (ReportedStreamingHiddenMissKeys.Add(reportKey))
        {
            Debug.Log($"[MeshySave] hidden 生成動画は未検出です。characterKey={characterKey.Trim()} presetId={presetId.Trim()} identifiers={string.Join(",", normalizedIdentifiers)} states={list.Count}");
        }
        return false;
    }

    public static void AddHiddenStreamingSetupJobIds(
        string characterKey,
        string presetId,
        params string[] identifiers)
    {
        // At least one non-blank identifier is required. The state is created if missing, and
        // saved with the new ids; duplicates are ignored regardless of case.
        if (string.IsNullOrWhiteSpace(characterKey) ||
            string.IsNullOrWhiteSpace(presetId) ||
            identifiers == null ||
            identifiers.All(string.IsNullOrWhiteSpace))
        {
            return;
        }

        var state = GetStreamingPresetState(characterKey, presetId, null, true);
        if (state == null)
        {
            return;
        }

        AddHiddenStreamingSetupJobIds(state, identifiers);
        SaveStreamingPresetState(state);
        var normalizedIdentifiers = NormalizeHiddenIdentifiers(identifiers);
        Debug.Log(
            $"[MeshySave] 生成動画 tombstone を保存しました。characterKey={characterKey.Trim()} presetId={presetId.Trim()} identifiers={string.Join(",", normalizedIdentifiers)} hiddenCount={state.hiddenSetupJobIds?.Count ?? 0}");
    }

    public static void SetLastPaths(string genPath, string riggedPath, string texturedPath = null)
    {
        var userData = GetUserData();
        if (userData == null)
        {
            Debug.LogWarning("[MeshySave] SHA_UserData がシーンに存在しないため LastPaths 保存をスキップします");
            return;
        }

        // All three paths are replaced together, so a null texturedPath clears the stored one.
        var lp = new LastPaths
        {
            genPath = genPath,
            riggedPath = riggedPath,
            texturedPath = texturedPath,
            updatedAtIso = DateTime.UtcNow.ToString("o")
        };

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyLastPaths,
            lp,
            SHA_UserData.SaveFile.Default);
    }

    public static LastPaths GetLastPaths()
    {
        var userData = GetUserData();
        if (userData == null)
        {
            return null;
        }

        // Null when nothing is stored. Resolved paths are saved back before returning.
        var loaded = userData.LoadObject<LastPaths>(
            SHA_UserData.SaveKay.MeshyLastPaths, SHA_UserData.SaveFile.Default);
        if (NormalizeLastPaths(loaded))
        {
            userData.SaveObject(
                SHA_UserData.SaveKay.MeshyLastPaths,
                loaded,
                SHA_UserData.SaveFile.Default);
        }

        return loaded;
    }

    public static void SaveOneClickCheckpoint(OneClickCheckpoint checkpoint)
    {
        var userData = GetUserData();
        if (userData == null)
        {
            Debug.LogWarning("[MeshySave] SHA_UserData がシーンに存在しないため OneClick checkpoint 保存をスキップします");
            return;
        }

        // Null deletes the stored checkpoint.
        if (checkpoint == null)
        {
            userData.DeleteSaveData(
                SHA_UserData.SaveKay.MeshyOneClickCheckpoint,
                SHA_UserData.SaveFile.Default);
            return;
        }

        // createdAtIso is kept across repeated saves of the same checkpoint object, while
        // updatedAtIso changes each time.
        checkpoint.createdAtIso = string.IsNullOrWhiteSpace(checkpoint.createdAtIso)
            ? DateTime.UtcNow.ToString("o")
            : checkpoint.createdAtIso;
        checkpoint.updatedAtIso = DateTime.UtcNow.ToString("o");

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyOneClickCheckpoint,
            checkpoint,
            SHA_UserData.SaveFile.Default);
    }

    public static OneClickCheckpoint GetOneClickCheckpoint()
    {
        var userData = GetUserData();
        if (userData == null)
        {
            return null;
        }

        var loaded = userData.LoadObject<OneClickCheckpoint>(
            SHA_UserData.SaveKay.MeshyOneClickCheckpoint, SHA_UserData.SaveFile.Default);
        // Only the local path fields are resolved. URLs, reference image arrays and asset paths
        // are returned as stored.
        if (NormalizeCheckpointPaths(loaded))
        {
            userData.SaveObject(
                SHA_UserData.SaveKay.MeshyOneClickCheckpoint,
                loaded,
                SHA_UserData.SaveFile.Default);
        }

        return loaded;
    }

    public static void ClearOneClickCheckpoint()
    {
        var userData = GetUserData();
        if (userData == null)
        {
            return;
        }

        userData.DeleteSaveData(
            SHA_UserData.SaveKay.MeshyOneClickCheckpoint,
            SHA_UserData.SaveFile.Default);
    }

	    public static void SaveGeneratedCharacterInput(string imagePath, string featurePrompt)
	    {
	        var userData = GetUserData();
	        if (userData == null)
	        {
	            Debug.LogWarning("[MeshySave] SHA_UserData が解決できないため生成入力画像の保存をスキップします");
	            return;
	        }

	        // A blank path deletes the stored input rather than saving an empty one.
	        if (string.IsNullOrWhiteSpace(imagePath))
	        {
	            userData.DeleteSaveData(
	                SHA_UserData.SaveKay.MeshyGeneratedCharacterInput,
	                SHA_UserData.SaveFile.Default);
	            return;
	        }

	        // The record is rebuilt on every save, so an id, job id or remote URL from an earlier
	        // save is not kept.
	        var input = new GeneratedCharacterInput
	        {
	            imagePath = imagePath,
	            featurePrompt = featurePrompt ?? string.Empty,
	            createdAtIso = DateTime.UtcNow.ToString("o")
	        };

	        userData.SaveObject(
	            SHA_UserData.SaveKay.MeshyGeneratedCharacterInput,
	            input,
	            SHA_UserData.SaveFile.Default);

	    }

	    public static GeneratedCharacterInput GetGeneratedCharacterInput()
	    {
	        var userData = GetUserData();
	        if (userData == null)
	        {
	            return null;
	        }

	        var input = userData.LoadObject<GeneratedCharacterInput>(
	            SHA_UserData.SaveKay.MeshyGeneratedCharacterInput,
	            SHA_UserData.SaveFile.Default);
	        // A record without an image path is treated as absent.
	        if (input == null || string.IsNullOrWhiteSpace(input.imagePath))
	        {
	            return null;
	        }

	        // A resolved path is saved before the existence check. If the file is still missing,
	        // the record is deleted and null is returned.
	        if (ReplaceIfResolved(ref input.imagePath))
	        {
	            userData.SaveObject(
	                SHA_UserData.SaveKay.MeshyGeneratedCharacterInput,
	                input,
	                SHA_UserData.SaveFile.Default);
	        }

	        if (!File.Exists(input.imagePath))
	        {
	            userData.DeleteSaveData(
	                SHA_UserData.SaveKay.MeshyGeneratedCharacterInput,
	                SHA_UserData.SaveFile.Default);
	            return null;
	        }

	        return input;
	    }

	    public static void ClearGeneratedCharacterInput()
	    {
	        var userData = GetUserData();
	        if (userData == null)
	        {
	            return;
	        }

	        userData.DeleteSaveData(
	            SHA_UserData.SaveKay.MeshyGeneratedCharacterInput,
	            SHA_UserData.SaveFile.Default);
	    }

	    public static List<GeneratedCharacterInput> LoadGeneratedCharacterInputHistory()
	    {
	        var userData = GetUserData();
	        if (userData == null)
	        {
	            return new List<GeneratedCharacterInput>();
	        }

	        var loaded = userData.LoadObject<List<GeneratedCharacterInput>>(
	            SHA_UserData.SaveKay.MeshyGeneratedCharacterInputs,
	            SHA_UserData.SaveFile.Default) ?? new List<GeneratedCharacterInput>();

	        bool changed = false;
	        // One-time migration: with an empty history, the single latest input becomes its first
	        // entry. GetGeneratedCharacterInput may itself delete that single record when its file
	        // is gone.
	        if (loaded.Count == 0)
	        {
	            var latest = GetGeneratedCharacterInput();
	            if (latest != null && !string.IsNullOrWhiteSpace(latest.imagePath))
	            {
	                // Missing ids are derived from createdAtIso, so the same record always gets
	                // the same id.
	                latest.id = string.IsNullOrWhiteSpace(latest.id)
	                    ? BuildGeneratedInputId(latest.createdAtIso)
	                    : latest.id;
	                loaded.Add(latest);
	                changed = true;
	            }
	        }

	        var list = new List<GeneratedCharacterInput>();
	        // Entries are copied into a new list. Nulls and entries with neither an existing local
	        // file nor a remote URL are dropped. Any drop, id fill or path fix triggers one save
	        // at the end.
	        foreach (var item in loaded)
	        {
	            if (item == null)
	            {
	                changed = true;
	                continue;
	            }

	            if (string.IsNullOrWhiteSpace(item.id))
	            {
	                item.id = BuildGeneratedInputId(item.createdAtIso);
	                changed = true;
	            }

	            if (ReplaceIfResolved(ref item.imagePath))
	            {
	                changed = true;
	            }

	            // hasLocal requires the file to exist now. An entry whose image moved to a path
	            // that cannot be resolved, and which has no URL, is removed from storage.
	            bool hasLocal = !string.IsNullOrWhiteSpace(item.imagePath) && File.Exists(item.imagePath);
	            bool hasRemote = !string.IsNullOrWhiteSpace(item.remoteImageUrl);
	            if (!hasLocal && !hasRemote)
	            {
	                // Neither a local 2D image nor a backend image URL — nothing usable
                changed = true;
                continue;
            }

            list.Add(item);
        }

        if (changed)
        {
            SaveGeneratedCharacterInputHistory(list);
        }

        return list;
	    }

	    public static GeneratedCharacterInput AddGeneratedCharacterInputHistory(
	        string imagePath,
	        string featurePrompt,
	        string backendJobId = null,
	        string remoteImageUrl = null)
	    {
	        string trimmedPath = string.IsNullOrWhiteSpace(imagePath) ? string.Empty : imagePath.Trim();
	        string trimmedJobId = string.IsNullOrWhiteSpace(backendJobId) ? string.Empty : backendJobId.Trim();
	        string trimmedRemoteUrl = string.IsNullOrWhiteSpace(remoteImageUrl) ? string.Empty : remoteImageUrl.Trim();
	        // Either a local path or a remote URL is required.
	        if (string.IsNullOrWhiteSpace(trimmedPath) && string.IsNullOrWhiteSpace(trimmedRemoteUrl))
	        {
	            return null;
	        }

	        // Loading also prunes and saves the history, so the duplicate check sees only usable
	        // entries.
	        var list = LoadGeneratedCharacterInputHistory();
	        // An entry matches by backend job id or by image path, both trimmed and compared
	        // ignoring case. A matching entry is updated with the non-blank new values and keeps
	        // its position.
	        var existing = list.FirstOrDefault(x =>
	            x != null &&
	            ((!string.IsNullOrWhiteSpace(trimmedJobId) && string.Equals(x.backendJobId, trimmedJobId, StringComparison.OrdinalIgnoreCase)) ||
	             (!string.IsNullOrWhiteSpace(trimmedPath) && string.Equals(x.imagePath, trimmedPath, StringComparison.OrdinalIgnoreCase))));
	        if (existing != null)
	        {
	            if (!string.IsNullOrWhiteSpace(trimmedPath))
	            {
	                existing.imagePath = trimmedPath;
	            }
	            if (!string.IsNullOrWhiteSpace(trimmedRemoteUrl))
	            {
	                existing.remoteImageUrl = trimmedRemoteUrl;
	            }
	            if (!string.IsNullOrWhiteSpace(trimmedJobId))
	            {
	                existing.backendJobId = trimmedJobId;
	            }
	            if (!string.IsNullOrWhiteSpace(featurePrompt))
	            {
	                existing.featurePrompt = featurePrompt.Trim();
	            }
	            SaveGeneratedCharacterInputHistory(list);
	            return existing;
	        }

	        string createdAt = DateTime.UtcNow.ToString("o");
	        var input = new GeneratedCharacterInput
	        {
	            id = BuildGeneratedInputId(createdAt),
	            imagePath = trimmedPath,
	            featurePrompt = string.IsNullOrWhiteSpace(featurePrompt) ? string.Empty : featurePrompt.Trim(),
	            backendJobId = trimmedJobId,
	            remoteImageUrl = trimmedRemoteUrl,
	            createdAtIso = createdAt
	        };
	        // New entries go to the front, with an id hashed from their creation time.
	        list.Insert(0, input);
	        SaveGeneratedCharacterInputHistory(list);
	        return input;
	    }

	    public static bool HasGeneratedCharacterInputForJob(string backendJobId)
	    {
	        if (string.IsNullOrWhiteSpace(backendJobId))
	        {
	            return false;
	        }

	        // Goes through the full history load, which can save a pruned list.
	        var trimmed = backendJobId.Trim();
	        return LoadGeneratedCharacterInputHistory().Any(x =>
	            x != null && string.Equals(x.backendJobId, trimmed, StringComparison.OrdinalIgnoreCase));
	    }

	    private static void SaveGeneratedCharacterInputHistory(List<GeneratedCharacterInput> list)
	    {
	        var userData = GetUserData();
	        if (userData == null)
	        {
	            return;
	        }

	        userData.SaveObject(
	            SHA_UserData.SaveKay.MeshyGeneratedCharacterInputs,
	            list ?? new List<GeneratedCharacterInput>(),
	            SHA_UserData.SaveFile.Default);
	    }

	    private static string BuildGeneratedInputId(string createdAtIso)
	    {
	        // With a creation time the id is stable: gen_input_ plus the 16-digit hex hash of that
	        // string. Without one, it falls back to the current millisecond timestamp, which
	        // differs from call to call.
	        string seed = string.IsNullOrWhiteSpace(createdAtIso)
	            ? DateTime.UtcNow.ToString("yyyyMMddHHmmssfff")
	            : StableHash(createdAtIso);
	        return "gen_input_" + seed;
	    }

	    public static CreatedVoiceProfile AddVoiceProfile(string caption, string label = null)
	    {
	        var userData = GetUserData();
	        if (userData == null)
	        {
	            Debug.LogWarning("[MeshySave] SHA_UserData がシーンに存在しないため VoiceProfile 保存をスキップします");
	            return null;
	        }

	        var trimmedCaption = string.IsNullOrWhiteSpace(caption) ? string.Empty : caption.Trim();
	        if (string.IsNullOrWhiteSpace(trimmedCaption))
	        {
	            return null;
	        }

	        var list = userData.LoadObject<List<CreatedVoiceProfile>>(
	            SHA_UserData.SaveKay.MeshyVoiceProfiles, SHA_UserData.SaveFile.Default) ?? new List<CreatedVoiceProfile>();
	        var now = DateTime.UtcNow.ToString("o");
	        // Profiles are unique by caption ignoring case. Repeating a caption updates the label
	        // when one is given, restamps updatedAtIso and returns the existing profile.
	        var existing = list.FirstOrDefault(x => string.Equals(x.caption, trimmedCaption, StringComparison.OrdinalIgnoreCase));
	        if (existing != null)
	        {
	            existing.label = string.IsNullOrWhiteSpace(label) ? existing.label : label.Trim();
	            existing.updatedAtIso = now;
	            userData.SaveObject(
	                SHA_UserData.SaveKay.MeshyVoiceProfiles,
	                list,
	                SHA_UserData.SaveFile.Default);
	            return existing;
	        }

	        // The id is voice_ plus a millisecond UTC timestamp. The default label is numbered by
	        // list size plus one.
	        var profile = new CreatedVoiceProfile
	        {
	            id = "voice_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"),
	            label = string.IsNullOrWhiteSpace(label) ? BuildVoiceProfileLabel(list.Count + 1) : label.Trim(),
	            caption = trimmedCaption,
	            createdAtIso = now,
	            updatedAtIso = now
	        };
	        list.Insert(0, profile);

	        userData.SaveObject(
	            SHA_UserData.SaveKay.MeshyVoiceProfiles,
	            list,
	            SHA_UserData.SaveFile.Default);
	        return profile;
	    }

    public static CreatedVoiceProfile AddVoiceSample(string caption, string sampleText, string audioPath, float durationSeconds, string label = null)
    {
        var userData = GetUserData();
        if (userData == null)
        {
            Debug.LogWarning("[MeshySave] SHA_UserData がシーンに存在しないため VoiceSample 保存をスキップします");
            return null;
        }

        var trimmedCaption = string.IsNullOrWhiteSpace(caption) ? string.Empty : caption.Trim();
        var trimmedSampleText = string.IsNullOrWhiteSpace(sampleText) ? string.Empty : sampleText.Trim();
        // Caption, sample text and audio path are all required. Unlike AddVoiceProfile, a repeated
        // caption still adds a new profile.
        if (string.IsNullOrWhiteSpace(trimmedCaption) || string.IsNullOrWhiteSpace(trimmedSampleText) || string.IsNullOrWhiteSpace(audioPath))
        {
            return null;
        }

        var list = userData.LoadObject<List<CreatedVoiceProfile>>(
            SHA_UserData.SaveKay.MeshyVoiceProfiles, SHA_UserData.SaveFile.Default) ?? new List<CreatedVoiceProfile>();
        var now = DateTime.UtcNow.ToString("o");
        // The audio path is stored as given. TryDeleteGeneratedVoiceAudio later treats a relative
        // path as relative to the persistent data folder.
        var profile = new CreatedVoiceProfile
        {
            id = "voice_" + DateTime.UtcNow.ToString("yyyyMMddHHmmssfff"),
            label = string.IsNullOrWhiteSpace(label) ? BuildVoiceProfileLabel(list.Count + 1) : label.Trim(),
            caption = trimmedCaption,
            sampleText = trimmedSampleText,
            audioPath = audioPath,
            durationSeconds = durationSeconds,
            createdAtIso = now,
            updatedAtIso = now
        };
        list.Insert(0, profile);

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyVoiceProfiles,
            list,
            SHA_UserData.SaveFile.Default);
        return profile;
    }

    public static List<CreatedVoiceProfile> GetVoiceProfiles()
    {
        var userData = GetUserData();
        if (userData == null)
        {
            return new List<CreatedVoiceProfile>();
        }

        return userData.LoadObject<List<CreatedVoiceProfile>>(
                   SHA_UserData.SaveKay.MeshyVoiceProfiles, SHA_UserData.SaveFile.Default) ?? new List<CreatedVoiceProfile>();
    }

    /// <summary>
    /// 保存済みの生成音声プロフィールを削除し、その音声ファイルも削除する。
    /// </summary>
    public static bool DeleteVoiceProfile(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return false;
        }

        var userData = GetUserData();
        if (userData == null)
        {
            return false;
        }

        var list = userData.LoadObject<List<CreatedVoiceProfile>>(
            SHA_UserData.SaveKay.MeshyVoiceProfiles, SHA_UserData.SaveFile.Default) ?? new List<CreatedVoiceProfile>();
        // Audio paths are collected before removal, because RemoveAll discards the entries that
        // hold them. Ids match ignoring case.
        var audioPaths = list
            .Where(x => string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase))
            .Select(x => x.audioPath)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        int removedCount = list.RemoveAll(x => string.Equals(x.id, id, StringComparison.OrdinalIgnoreCase));
        if (removedCount == 0)
        {
            return false;
        }

        // The list is saved before the files are deleted, so a failed delete only leaves the audio
        // file behind, with a logged warning.
        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyVoiceProfiles,
            list,
            SHA_UserData.SaveFile.Default);

        foreach (var audioPath in audioPaths)
        {
            TryDeleteGeneratedVoiceAudio(audioPath);
        }
        return true;
    }

    private static void TryDeleteGeneratedVoiceAudio(string audioPath)
    {
        try
        {
            // Rooted paths are used as they are; other paths are joined to the persistent data
            // folder. Any exception is logged instead of thrown.
            string audioFullPath = Path.IsPathRooted(audioPath)
                ? audioPath
                : Path.Combine(Application.persistentDataPath, audioPath);
            if (!string.IsNullOrWhiteSpace(audioFullPath) && File.Exists(audioFullPath))
            {
                File.Delete(audioFullPath);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[MeshySave] 生成済み声ファイルの削除に失敗: {audioPath} / {ex.Message}");
        }
    }

    private static string BuildVoiceProfileLabel(int number)
    {
        // Numbers below 1 become 1 and are padded to two digits: 0 and 1 give VoiceDesign 01, 7
        // gives 07, and 123 stays 123.
        return $"VoiceDesign {Mathf.Max(1, number):00}";
    }

    public static List<GeneratedBackgroundPreset> LoadGeneratedBackgroundPresets()
    {
        var userData = GetUserData();
        if (userData == null)
        {
            return new List<GeneratedBackgroundPreset>();
        }

        var loaded = userData.LoadObject<List<GeneratedBackgroundPreset>>(
            SHA_UserData.SaveKay.MeshyGeneratedBackgroundPresets,
            SHA_UserData.SaveFile.Default) ?? new List<GeneratedBackgroundPreset>();
        // Entries lacking an id or image path are filtered from the returned list only. Storage
        // keeps them until a later save writes a filtered list.
        return loaded.Where(x => x != null &&
            !string.IsNullOrWhiteSpace(x.id) &&
            !string.IsNullOrWhiteSpace(x.imagePath))
            .ToList();
    }

    public static GeneratedBackgroundPreset AddGeneratedBackgroundPreset(
        string label,
        string imagePath,
        string prompt,
        string backendJobId)
    {
        var userData = GetUserData();
        // A blank image path is refused along with missing user data.
        if (userData == null || string.IsNullOrWhiteSpace(imagePath))
        {
            Debug.LogWarning("[MeshySave] SHA_UserData が無いか imagePath が空のため生成背景プリセットを保存できません");
            return null;
        }

	        var list = LoadGeneratedBackgroundPresets();
	        // 同じ背景が既にプリセットに登録されているなら重複追加せず既存エントリを返す。
	        var duplicate = FindDuplicateGeneratedBackgroundPreset(list, imagePath, backendJobId);
	        if (duplicate != null)
	        {
	            if (!string.IsNullOrWhiteSpace(label)) duplicate.label = label.Trim();
	            if (!string.IsNullOrWhiteSpace(prompt)) duplicate.prompt = prompt.Trim();
	            if (string.IsNullOrWhiteSpace(duplicate.backendJobId) && !string.IsNullOrWhiteSpace(backendJobId))
	            {
	                duplicate.backendJobId = backendJobId.Trim();
	            }
	            userData.SaveObject(
	                SHA_UserData.SaveKay.MeshyGeneratedBackgroundPresets,
	                list,
	                SHA_UserData.SaveFile.Default);
	            Debug.Log($"[MeshySave] 同じ生成背景が既に登録済みのため再利用します。id={duplicate.id} jobId={duplicate.backendJobId}");
	            return duplicate;
	        }
	        // The default label passes the entry count plus one to the localization format.
	        GeneratedBackgroundPreset preset = new GeneratedBackgroundPreset
	        {
	            id = $"{GeneratedBackgroundPresetIdPrefix}{DateTime.UtcNow:yyyyMMddHHmmssfff}",
	            label = string.IsNullOrWhiteSpace(label) ? RM_Loc.T("生成背景 {0}", list.Count + 1) : label.Trim(),
	            imagePath = imagePath.Trim(),
	            prompt = string.IsNullOrWhiteSpace(prompt) ? string.Empty : prompt.Trim(),
	            backendJobId = string.IsNullOrWhiteSpace(backendJobId) ? string.Empty : backendJobId.Trim(),
	            createdAtIso = DateTime.UtcNow.ToString("o"),
	        };

        // Unlike most lists here, background presets are appended, so the list stays oldest first
        // and the duplicate repair keeps the earliest entry.
        list.Add(preset);
        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyGeneratedBackgroundPresets,
            list,
            SHA_UserData.SaveFile.Default);
        return preset;
    }

    /// <summary>
    /// 指定したパス／ジョブIDと一致する生成背景プリセットを
    /// リスト内から見つける（保存前 dedup 用）。ジョブIDが一致すれば確定重複。
    /// パスだけの場合は同一ファイルの再登録を想定する。
    /// </summary>
    private static GeneratedBackgroundPreset FindDuplicateGeneratedBackgroundPreset(
        List<GeneratedBackgroundPreset> list,
        string imagePath,
        string backendJobId)
    {
        // Job ids and paths are trimmed and compared ignoring case, and blank values never match.
        // For example, job "ab12" matches a stored " AB12 " even when the image paths differ.
        if (list == null) return null;
        string trimmedJobId = string.IsNullOrWhiteSpace(backendJobId) ? string.Empty : backendJobId.Trim();
        string trimmedImagePath = string.IsNullOrWhiteSpace(imagePath) ? string.Empty : imagePath.Trim();
	        return list.FirstOrDefault(x =>
	            x != null &&
	            ((trimmedJobId.Length > 0 && !string.IsNullOrWhiteSpace(x.backendJobId) &&
	              string.Equals(x.backendJobId.Trim(), trimmedJobId, StringComparison.OrdinalIgnoreCase))
	             ||
	             (trimmedImagePath.Length > 0 && !string.IsNullOrWhiteSpace(x.imagePath) &&
	              string.Equals(x.imagePath.Trim(), trimmedImagePath, StringComparison.OrdinalIgnoreCase))));
	    }

    /// <summary>
    /// 保存済みキャラクターリストから、ローカル実体パスを持たないエントリと
    /// aituberId が重複するエントリを取り除く。
    /// 戻り値: 取り除いたエントリ数
    /// </summary>
    public static int RepairLocalCreatedCharacterList()
    {
        var userData = GetUserData();
        if (userData == null)
        {
            return 0;
        }

        // Two passes: the first drops entries without a local-looking model path, and the second
        // keeps one entry per aituberId. The return value counts both kinds of removal.
        var list = userData.LoadObject<List<CreatedCharacter>>(
            SHA_UserData.SaveKay.MeshyCreatedCharacters, SHA_UserData.SaveFile.Default) ?? new List<CreatedCharacter>();
        if (list.Count == 0)
        {
            return 0;
        }

        // First pass: nulls and entries whose four model fields are all blank or URLs are dropped
        // and counted.
        var localValidList = new List<CreatedCharacter>();
        var removedNonLocalCount = 0;
        foreach (var item in list)
        {
            if (item == null)
            {
                removedNonLocalCount += 1;
                continue;
            }

            if (!HasLocalStyleModelPath(item))
            {
                removedNonLocalCount += 1;
                continue;
            }

            localValidList.Add(item);
        }

        // With at most one survivor there is nothing to deduplicate. The filtered list is saved
        // only if something was dropped.
        if (localValidList.Count <= 1)
        {
            if (removedNonLocalCount > 0)
            {
                userData.SaveObject(
                    SHA_UserData.SaveKay.MeshyCreatedCharacters,
                    localValidList,
                    SHA_UserData.SaveFile.Default);
                Debug.Log($"[MeshySave] クラウド由来のみの保存済みキャラを {removedNonLocalCount} 件取り除きました。残り={localValidList.Count}");
            }
            return removedNonLocalCount;
        }

        // Second pass: one entry per aituberId, trimmed and compared ignoring case. Entries
        // without an id are all kept.
        var deduped = new List<CreatedCharacter>();
        var seenByAituber = new Dictionary<string, CreatedCharacter>(StringComparer.OrdinalIgnoreCase);
        var duplicateCount = 0;
        foreach (var item in localValidList)
        {
            if (item == null)
            {
                duplicateCount += 1;
                continue;
            }

            var aituberId = string.IsNullOrWhiteSpace(item.aituberId) ? null : item.aituberId.Trim();
            if (aituberId == null || !seenByAituber.TryGetValue(aituberId, out var existing))
            {
                deduped.Add(item);
                if (aituberId != null)
                {
                    seenByAituber[aituberId] = item;
                }
                continue;
            }

            // Winner rules: an entry with a model file on disk beats one without. When both or
            // neither have one, the entry with the smaller createdAtIso string wins, so the
            // earlier generation stays.
            var existingHasLocal = HasLocalModelPath(existing);
            var incomingHasLocal = HasLocalModelPath(item);
            var winner = existing;
            var pruned = item;
            if (!existingHasLocal && incomingHasLocal)
            {
                // クラウド専用候補の方が後から追加された場合でも、実体を優先する。
                winner = item;
                pruned = existing;
            }
            else if (existingHasLocal == incomingHasLocal && string.CompareOrdinal(
                NormalizeSortableIso(item.createdAtIso), NormalizeSortableIso(existing.createdAtIso)) < 0)
            {
                // 同じキャラは生成が古い側を残す。
                winner = item;
                pruned = existing;
            }

            // The loser's missing values are merged into the winner before the loser is dropped.
            MergeCreatedCharacterInto(winner, pruned);
            // When the later entry wins, it takes the earlier entry's slot, so output order
            // follows first appearance. For example, A (no file, older) followed by B (file
            // exists) with the same id gives B in A's position, with A's earlier createdAtIso.
            if (!ReferenceEquals(winner, existing))
            {
                var existingIndex = deduped.IndexOf(existing);
                if (existingIndex >= 0)
                {
                    deduped[existingIndex] = winner;
                }
                seenByAituber[aituberId] = winner;
            }
            duplicateCount += 1;
        }

        // Nothing is saved when neither pass removed anything.
        var totalRemoved = duplicateCount + removedNonLocalCount;
        if (totalRemoved <= 0)
        {
            return 0;
        }

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyCreatedCharacters,
            deduped,
            SHA_UserData.SaveFile.Default);
        Debug.Log($"[MeshySave] 保存済みキャラを整理しました。クラウド由来のみ={removedNonLocalCount}件 重複={duplicateCount}件 残り={deduped.Count}");
        return totalRemoved;
    }

    private static bool HasLocalStyleModelPath(CreatedCharacter character)
    {
        if (character == null)
        {
            return false;
        }

        return IsLocalStylePath(character.rigFbxPath) ||
               IsLocalStylePath(character.rigged) ||
               IsLocalStylePath(character.merged) ||
               IsLocalStylePath(character.gen);
    }

    private static bool IsLocalStylePath(string path)
    {
        return !string.IsNullOrWhiteSpace(path) &&
               !path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
               !path.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    private static bool HasLocalModelPath(CreatedCharacter character)
    {
        // Same four fields as the form check, but the file must also exist.
        if (character == null)
        {
            return false;
        }

        return IsLocalExistingPath(character.rigFbxPath) ||
               IsLocalExistingPath(character.rigged) ||
               IsLocalExistingPath(character.merged) ||
               IsLocalExistingPath(character.gen);
    }

    private static bool IsLocalExistingPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)
            || path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        return File.Exists(path);
    }

    private static void MergeCreatedCharacterInto(CreatedCharacter winner, CreatedCharacter loser)
    {
        // Fills the winner's blank text fields from the loser and never overwrites non-blank ones.
        if (winner == null || loser == null)
        {
            return;
        }

        winner.aituberId = FirstNonEmptyValue(winner.aituberId, loser.aituberId);
        winner.facePatchStorageKey = FirstNonEmptyValue(winner.facePatchStorageKey, loser.facePatchStorageKey);
        winner.voicePresetId = FirstNonEmptyValue(winner.voicePresetId, loser.voicePresetId);
        winner.voicePresetLabel = FirstNonEmptyValue(winner.voicePresetLabel, loser.voicePresetLabel);
        winner.fishAudioReferenceId = FirstNonEmptyValue(winner.fishAudioReferenceId, loser.fishAudioReferenceId);
        winner.characterSettings = FirstNonEmptyValue(winner.characterSettings, loser.characterSettings);
        winner.bodyMode = FirstNonEmptyValue(winner.bodyMode, loser.bodyMode);
        // generationMode and appearanceRestoredVersion move as a pair, and only when both entries
        // have the same rigged path, so they are never taken from a different model.
        if (string.IsNullOrEmpty(winner.generationMode) &&
            string.Equals(winner.rigged, loser.rigged, StringComparison.Ordinal))
        {
            winner.generationMode = loser.generationMode;
            winner.appearanceRestoredVersion = loser.appearanceRestoredVersion;
        }
        winner.rigStubMaterialName = FirstNonEmptyValue(winner.rigStubMaterialName, loser.rigStubMaterialName);
        if (winner.rigStubCutPlaneFraction <= 0f)
        {
            winner.rigStubCutPlaneFraction = loser.rigStubCutPlaneFraction;
        }
        // Failure flags and isCloudBacked are combined with OR, and the attempt count takes the
        // maximum.
        winner.rigValidationFailed = winner.rigValidationFailed || loser.rigValidationFailed;
        winner.rigRepairNeeded = winner.rigRepairNeeded || loser.rigRepairNeeded;
        winner.rigValidationAttempts = Math.Max(winner.rigValidationAttempts, loser.rigValidationAttempts);
        winner.expressionRegenerationMarkedAtIso = FirstNonEmptyValue(winner.expressionRegenerationMarkedAtIso, loser.expressionRegenerationMarkedAtIso);
        winner.expressionRegenerationFamiliesJson = FirstNonEmptyValue(winner.expressionRegenerationFamiliesJson, loser.expressionRegenerationFamiliesJson);
        winner.cloudConfigUpdatedAtIso = FirstNonEmptyValue(winner.cloudConfigUpdatedAtIso, loser.cloudConfigUpdatedAtIso);
        winner.isCloudBacked = winner.isCloudBacked || loser.isCloudBacked;

        var winnerCreated = NormalizeSortableIso(winner.createdAtIso);
        var loserCreated = NormalizeSortableIso(loser.createdAtIso);
        // The earlier non-blank creation time, compared as ordinal strings, is kept. This orders
        // correctly for round-trip UTC strings written in the same format.
        if (!string.IsNullOrEmpty(loserCreated) &&
            (string.IsNullOrEmpty(winnerCreated) || string.CompareOrdinal(loserCreated, winnerCreated) < 0))
        {
            winner.createdAtIso = loser.createdAtIso;
        }
    }

    private static string FirstNonEmptyValue(string primary, string fallback)
    {
        // A whitespace-only primary counts as empty.
        return !string.IsNullOrWhiteSpace(primary) ? primary : fallback;
    }

    private static string NormalizeSortableIso(string value)
    {
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }

    /// <summary>
    /// 同じ JobId もしくは同じ画像パスを参照する生成背景プリセットが複数ある場合、
    /// 最初に現れたものだけ残して残りを削除する。
    /// 戻り値: 重複して削除された件数
    /// </summary>
    public static int RepairDuplicateGeneratedBackgroundPresets()
    {
        var userData = GetUserData();
        if (userData == null)
        {
            return 0;
        }

        // Works on the filtered list, so saving the cleaned list also discards entries without an
        // id or image path.
        var loaded = LoadGeneratedBackgroundPresets();
        if (loaded.Count <= 1)
        {
            return 0;
        }

        var cleaned = new List<GeneratedBackgroundPreset>();
        // One dictionary holds both job: and img: keys, so an item duplicates a kept item when it
        // shares either its job id or its image path, ignoring case. The first item in list order
        // is kept.
        var keptByKey = new Dictionary<string, GeneratedBackgroundPreset>(StringComparer.OrdinalIgnoreCase);
        var droppedToKept = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in loaded)
        {
            if (item == null || string.IsNullOrWhiteSpace(item.id))
            {
                continue;
            }

            // Example: A(job 1, img x), B(job 2, img x) and C(job 1, img y). B matches through
            // img:x and C through job:1, so both map to A.
            var jobKey = string.IsNullOrWhiteSpace(item.backendJobId) ? null : "job:" + item.backendJobId.Trim();
            var pathKey = string.IsNullOrWhiteSpace(item.imagePath) ? null : "img:" + item.imagePath.Trim();
            GeneratedBackgroundPreset existing = null;
	            if (jobKey != null)
	            {
	                keptByKey.TryGetValue(jobKey, out existing);
	            }
	            if (existing == null && pathKey != null)
	            {
	                keptByKey.TryGetValue(pathKey, out existing);
	            }
	            if (existing != null)
	            {
	                // 既に採用済みの代表ID: 後から現れた重複を消す
	                droppedToKept[item.id.Trim()] = existing.id;
	            }
	            else
	            {
	                // Only kept items register their keys. In the example above, C's img:y is
	                // never registered, so a later D with image y is kept.
	                if (jobKey != null) keptByKey[jobKey] = item;
	                if (pathKey != null) keptByKey[pathKey] = item;
	                cleaned.Add(item);
	            }
	        }

        if (droppedToKept.Count == 0)
        {
            return 0;
        }

        // The cleaned list is saved before streaming states are moved to the kept ids.
        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyGeneratedBackgroundPresets,
            cleaned,
            SHA_UserData.SaveFile.Default);

        // 削除された背景プリセットを参照する配信プリセット状態は、代表背景IDへ付け替える。
        MergeStreamingPresetStatesForMergedBackgrounds(droppedToKept);

        Debug.Log($"[MeshySave] 重複していた生成背景プリセットを整理しました。removed={droppedToKept.Count} remain={cleaned.Count} ids={string.Join(",", droppedToKept.Keys)}");
        return droppedToKept.Count;
    }

    private static void MergeStreamingPresetStatesForMergedBackgrounds(Dictionary<string, string> droppedToKept)
    {
        if (droppedToKept == null || droppedToKept.Count == 0)
        {
            return;
        }

        var list = LoadStreamingPresetStates();
        if (list.Count == 0)
        {
            return;
        }

        // States are split into those whose preset id is a dropped background id and the rest.
        // Null states go into neither list and so disappear from storage.
        var remaining = new List<StreamingPresetState>();
        var moved = new List<StreamingPresetState>();
        foreach (var state in list)
        {
            if (state == null)
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(state.presetId) && droppedToKept.ContainsKey(state.presetId.Trim()))
            {
                moved.Add(state);
            }
            else
            {
                remaining.Add(state);
            }
        }

        if (moved.Count == 0)
        {
            return;
        }

        foreach (var state in moved)
        {
            EnsureStreamingPresetStateShape(state);
            var keptPresetId = droppedToKept[state.presetId.Trim()];
            // If the character already has a state under the kept id, the moved state's videos and
            // tombstones are folded into it and the moved state is discarded. Otherwise the moved
            // state is renamed to the kept id.
            var target = FindStreamingPresetState(remaining, state.characterKey, keptPresetId);
            if (target == null)
            {
                state.presetId = keptPresetId;
                remaining.Add(state);
                continue;
            }

            EnsureStreamingPresetStateShape(target);
            // Videos are added by id ignoring case, so a video already in the target keeps the
            // target's copy. Tombstones are added using List.Contains, which compares
            // case-sensitively.
            foreach (var video in state.generatedVideos)
            {
                if (video != null &&
                    !string.IsNullOrWhiteSpace(video.id) &&
                    !target.generatedVideos.Any(x => x != null && string.Equals(x.id, video.id, StringComparison.OrdinalIgnoreCase)))
                {
                    target.generatedVideos.Add(video);
                }
            }

            foreach (var hiddenId in state.hiddenSetupJobIds)
            {
                if (!string.IsNullOrWhiteSpace(hiddenId) && !target.hiddenSetupJobIds.Contains(hiddenId))
                {
                    target.hiddenSetupJobIds.Add(hiddenId);
                }
            }
        }

        SaveStreamingPresetStates(remaining);
    }

    /// <summary>
    /// 生成背景プリセットを削除し、その画像ファイルも削除する。
    /// </summary>
    public static bool DeleteGeneratedBackgroundPreset(string presetId)
    {
        var userData = GetUserData();
        if (userData == null || string.IsNullOrWhiteSpace(presetId))
        {
            return false;
        }

        // The id is trimmed and compared ignoring case.
        var list = LoadGeneratedBackgroundPresets();
        var preset = list.FirstOrDefault(x => string.Equals(x.id, presetId.Trim(), StringComparison.OrdinalIgnoreCase));
        if (list.RemoveAll(x => string.Equals(x.id, presetId.Trim(), StringComparison.OrdinalIgnoreCase)) <= 0)
        {
            return false;
        }

        // The list is saved before the image file is deleted. A failed file delete is only logged,
        // and the call still returns true.
        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyGeneratedBackgroundPresets,
            list,
            SHA_UserData.SaveFile.Default);

        if (preset != null && !string.IsNullOrWhiteSpace(preset.imagePath))
        {
            try
            {
                if (File.Exists(preset.imagePath))
                {
                    File.Delete(preset.imagePath);
                }
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[MeshySave] 生成背景画像ファイルの削除に失敗: {preset.imagePath} / {ex.Message}");
            }
        }
        return true;
    }

    public static List<StreamingPositionHistoryEntry> LoadStreamingPositionHistory()
    {
        var userData = GetUserData();
        if (userData == null)
        {
            return new List<StreamingPositionHistoryEntry>();
        }

        // Entries without an id are left out of the result.
        return (userData.LoadObject<List<StreamingPositionHistoryEntry>>(
                SHA_UserData.SaveKay.MeshyStreamingPositionHistory,
                SHA_UserData.SaveFile.Default) ?? new List<StreamingPositionHistoryEntry>())
            .Where(x => x != null && !string.IsNullOrWhiteSpace(x.id))
            .ToList();
    }

    public static StreamingPositionHistoryEntry AddStreamingPositionHistoryEntry(StreamingPositionHistoryEntry values)
    {
        var userData = GetUserData();
        if (userData == null || values == null)
        {
            Debug.LogWarning("[MeshySave] SHA_UserData が無いため位置履歴を保存できません");
            return null;
        }

        var list = LoadStreamingPositionHistory();
        // A new entry is built from the given values, so the caller's object itself is not stored.
        // Its id is pos_history_ plus a millisecond timestamp, and a non-positive scale becomes 1.
        var entry = new StreamingPositionHistoryEntry
        {
            id = $"pos_history_{DateTime.UtcNow:yyyyMMddHHmmssfff}",
            name = string.IsNullOrWhiteSpace(values.name) ? RM_Loc.T("位置 {0}", list.Count + 1) : values.name.Trim(),
            upperBodyVerticalBias = values.upperBodyVerticalBias,
            upperBodyHorizontalBias = values.upperBodyHorizontalBias,
            upperBodyScale = values.upperBodyScale > 0f ? values.upperBodyScale : 1f,
            characterYaw = values.characterYaw,
            characterPitch = values.characterPitch,
            armPoseLeftUpperArm = values.armPoseLeftUpperArm,
            armPoseLeftLowerArm = values.armPoseLeftLowerArm,
            armPoseRightUpperArm = values.armPoseRightUpperArm,
            armPoseRightLowerArm = values.armPoseRightLowerArm,
            armPoseHead = values.armPoseHead,
            createdAtIso = DateTime.UtcNow.ToString("o")
        };
        // Entries are appended, oldest first. For example, with 30 stored the new entry makes 31,
        // and RemoveRange drops the first, leaving 30.
        list.Add(entry);
        if (list.Count > StreamingPositionHistoryMaxEntries)
        {
            list.RemoveRange(0, list.Count - StreamingPositionHistoryMaxEntries);
        }

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyStreamingPositionHistory,
            list,
            SHA_UserData.SaveFile.Default);
        return entry;
    }

    public static StreamingPositionHistoryEntry AddStreamingPositionHistoryEntryIfChanged(StreamingPositionHistoryEntry values)
    {
        if (values == null)
        {
            return null;
        }

        var list = LoadStreamingPositionHistory();
        // Only the last, newest entry is compared. Name and id are ignored, so a change of name
        // alone does not add an entry.
        var last = list.LastOrDefault();
        if (last != null && StreamingPositionHistoryValuesEqual(last, values))
        {
            return null;
        }

        return AddStreamingPositionHistoryEntry(values);
    }

    private static bool StreamingPositionHistoryValuesEqual(StreamingPositionHistoryEntry a, StreamingPositionHistoryEntry b)
    {
        // Values count as equal when each float differs by less than 0.0001 and each vector lies
        // less than 0.0001 away in distance.
        return Mathf.Abs(a.upperBodyVerticalBias - b.upperBodyVerticalBias) < 0.0001f
            && Mathf.Abs(a.upperBodyHorizontalBias - b.upperBodyHorizontalBias) < 0.0001f
            && Mathf.Abs(a.upperBodyScale - b.upperBodyScale) < 0.0001f
            && Mathf.Abs(a.characterYaw - b.characterYaw) < 0.0001f
            && Mathf.Abs(a.characterPitch - b.characterPitch) < 0.0001f
            && Vector3.Distance(a.armPoseLeftUpperArm, b.armPoseLeftUpperArm) < 0.0001f
            && Vector3.Distance(a.armPoseLeftLowerArm, b.armPoseLeftLowerArm) < 0.0001f
            && Vector3.Distance(a.armPoseRightUpperArm, b.armPoseRightUpperArm) < 0.0001f
            && Vector3.Distance(a.armPoseRightLowerArm, b.armPoseRightLowerArm) < 0.0001f
            && Vector3.Distance(a.armPoseHead, b.armPoseHead) < 0.0001f;
    }

    public static bool DeleteStreamingPositionHistoryEntry(string entryId)
    {
        var userData = GetUserData();
        if (userData == null || string.IsNullOrWhiteSpace(entryId))
        {
            return false;
        }

        var list = LoadStreamingPositionHistory();
        // The id is trimmed and compared ignoring case, and every matching entry is removed.
        int removed = list.RemoveAll(x => string.Equals(x.id, entryId.Trim(), StringComparison.OrdinalIgnoreCase));
        if (removed <= 0)
        {
            return false;
        }

        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyStreamingPositionHistory,
            list,
            SHA_UserData.SaveFile.Default);
        return true;
    }

    public static string LoadLastStreamingPresetSelection(string characterKey)
    {
        var userData = GetUserData();
        if (userData == null || string.IsNullOrWhiteSpace(characterKey))
        {
            return string.Empty;
        }

        var selections = userData.LoadObject<List<LastStreamingPresetSelection>>(
            SHA_UserData.SaveKay.MeshyStreamingLastPresetSelections,
            SHA_UserData.SaveFile.Default) ?? new List<LastStreamingPresetSelection>();
        // Empty when there is no user data or no selection; the character key is matched ignoring
        // case.
        var selection = selections.FirstOrDefault(x =>
            x != null && string.Equals(x.characterKey, characterKey.Trim(), StringComparison.OrdinalIgnoreCase));
        return selection == null ? string.Empty : selection.presetId ?? string.Empty;
    }

    public static void SaveLastStreamingPresetSelection(string characterKey, string presetId)
    {
        var userData = GetUserData();
        if (userData == null || string.IsNullOrWhiteSpace(characterKey) || string.IsNullOrWhiteSpace(presetId))
        {
            return;
        }

        var trimmedKey = characterKey.Trim();
        var selections = userData.LoadObject<List<LastStreamingPresetSelection>>(
            SHA_UserData.SaveKay.MeshyStreamingLastPresetSelections,
            SHA_UserData.SaveFile.Default) ?? new List<LastStreamingPresetSelection>();
        // Earlier selections for the key, and null entries, are removed before appending, so each
        // character has at most one saved selection.
        selections.RemoveAll(x =>
            x == null || string.Equals(x.characterKey, trimmedKey, StringComparison.OrdinalIgnoreCase));
        selections.Add(new LastStreamingPresetSelection
        {
            characterKey = trimmedKey,
            presetId = presetId.Trim()
        });
        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyStreamingLastPresetSelections,
            selections,
            SHA_UserData.SaveFile.Default);
    }

    /// <summary>
    /// One saved preset choice per character key. Both fields default to empty rather than null.
    /// </summary>
    [Serializable]
    public class LastStreamingPresetSelection
    {
        public string characterKey = string.Empty;
        public string presetId = string.Empty;
    }

    private static List<StreamingPresetState> LoadStreamingPresetStates()
    {
        var userData = GetUserData();
        if (userData == null)
        {
            return new List<StreamingPresetState>();
        }

        // Every loaded state is shape-normalized, so callers can rely on non-null lists and filled
        // video fields.
        var list = userData.LoadObject<List<StreamingPresetState>>(
            SHA_UserData.SaveKay.MeshyStreamingPresetStates,
            SHA_UserData.SaveFile.Default) ?? new List<StreamingPresetState>();
        foreach (var state in list)
        {
            EnsureStreamingPresetStateShape(state);
        }
        return list;
    }

    private static void SaveStreamingPresetStates(List<StreamingPresetState> list)
    {
        var userData = GetUserData();
        if (userData == null)
        {
            Debug.LogWarning("[MeshySave] SHA_UserData がシーンに存在しないため StreamingPresetState 保存をスキップします");
            return;
        }

        // A null list is saved as an empty list.
        userData.SaveObject(
            SHA_UserData.SaveKay.MeshyStreamingPresetStates,
            list ?? new List<StreamingPresetState>(),
            SHA_UserData.SaveFile.Default);
    }

    private static StreamingPresetState FindStreamingPresetState(
        List<StreamingPresetState> list,
        string characterKey,
        string presetId)
    {
        if (list == null || string.IsNullOrWhiteSpace(characterKey) || string.IsNullOrWhiteSpace(presetId))
        {
            return null;
        }

        // Returns the first match. Only the arguments are trimmed; stored keys are compared as
        // stored.
        var trimmedCharacterKey = characterKey.Trim();
        var trimmedPresetId = presetId.Trim();
        return list.FirstOrDefault(x =>
            x != null &&
            string.Equals(x.characterKey, trimmedCharacterKey, StringComparison.OrdinalIgnoreCase) &&
            string.Equals(x.presetId, trimmedPresetId, StringComparison.OrdinalIgnoreCase));
    }

    private static void EnsureStreamingPresetStateShape(StreamingPresetState state)
    {
        if (state == null)
        {
            return;
        }

        // Null lists become empty. Tombstones are trimmed, blanks are removed, and duplicates are
        // dropped ignoring case.
        state.generatedVideos ??= new List<StreamingGeneratedVideo>();
        state.hiddenSetupJobIds = state.hiddenSetupJobIds?
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Select(x => x.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? new List<string>();
        if (state.upperBodyScale <= 0f)
        {
            state.upperBodyScale = 1f;
        }

        // Video text fields that can be null after loading become empty, zero or negative
        // durations become 5, and status is passed to RM_StreamingVideoStatus.NormalizeStored.
        // Chroma values are not touched.
        foreach (var video in state.generatedVideos)
        {
            if (video == null)
            {
                continue;
            }

            video.usageId ??= string.Empty;
            video.usageLabel ??= string.Empty;
            video.usageCustomText ??= string.Empty;
            video.dialogueText ??= string.Empty;
            if (video.durationSec <= 0)
            {
                video.durationSec = 5;
            }
            video.videoPath ??= string.Empty;
            video.remoteVideoUrl ??= string.Empty;
            video.dialogueAudioPath ??= string.Empty;
            video.remoteDialogueAudioUrl ??= string.Empty;
            video.thumbnailPath ??= string.Empty;
            video.sourceFramePath ??= string.Empty;
            video.backendJobId ??= string.Empty;
            video.provider ??= string.Empty;
            video.providerTaskId ??= string.Empty;
            RM_StreamingVideoStatus.NormalizeStored(video);
        }
    }

    private static void AddHiddenStreamingSetupJobIds(StreamingPresetState state, params string[] identifiers)
    {
        if (state == null || identifiers == null)
        {
            return;
        }

        // Adds trimmed, non-blank ids not already present, ignoring case. It only changes the
        // state; the caller saves.
        state.hiddenSetupJobIds ??= new List<string>();
        foreach (var identifier in identifiers)
        {
            if (string.IsNullOrWhiteSpace(identifier))
            {
                continue;
            }

            var trimmedIdentifier = identifier.Trim();
            if (!state.hiddenSetupJobIds.Any(x => string.Equals(x, trimmedIdentifier, StringComparison.OrdinalIgnoreCase)))
            {
                state.hiddenSetupJobIds.Add(trimmedIdentifier);
            }
        }
    }

    private static bool IsStreamingSetupJobHidden(StreamingPresetState state, params string[] identifiers)
    {
        // Checks this state alone, without loading or logging.
        return TryMatchHiddenIdentifier(state, NormalizeHiddenIdentifiers(identifiers), out _);
    }

    private static List<string> NormalizeHiddenIdentifiers(params string[] identifiers)
    {
        // Example: [" a1 ", "A1", null, "b"] becomes ["a1", "b"].
        if (identifiers == null)
        {
            return new List<string>();
        }

        return identifiers
            .Where(identifier => !string.IsNullOrWhiteSpace(identifier))
            .Select(identifier => identifier.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    private static bool TryMatchHiddenIdentifier(
        StreamingPresetState state,
        List<string> identifiers,
        out string matchedIdentifier)
    {
        // Identifiers are tried in order and the first one found in the tombstones is reported. An
        // empty tombstone list never matches.
        matchedIdentifier = string.Empty;
        if (state == null || state.hiddenSetupJobIds == null || state.hiddenSetupJobIds.Count == 0 || identifiers == null || identifiers.Count == 0)
        {
            return false;
        }

        foreach (var identifier in identifiers)
        {
            if (state.hiddenSetupJobIds.Any(x => string.Equals(x, identifier, StringComparison.OrdinalIgnoreCase)))
            {
                matchedIdentifier = identifier;
                return true;
            }
        }

        return false;
    }

    private static bool IsSameStreamingPresetStateScope(StreamingPresetState state, string characterKey, string presetId)
    {
        // True only when both trimmed arguments equal the state's stored keys, ignoring case.
        if (state == null || string.IsNullOrWhiteSpace(characterKey) || string.IsNullOrWhiteSpace(presetId))
        {
            return false;
        }

        return string.Equals(state.characterKey, characterKey.Trim(), StringComparison.OrdinalIgnoreCase) &&
               string.Equals(state.presetId, presetId.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static HashSet<string> BuildRelatedCreatedCharacterKeys(CreatedCharacter character)
    {
        // The passed character's own key is always included, even if it is not in the saved list.
        var keys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (character == null)
        {
            return keys;
        }

        var primaryKey = BuildCreatedCharacterKey(character);
        if (!string.IsNullOrWhiteSpace(primaryKey))
        {
            keys.Add(primaryKey);
        }

        // Going through GetCreatedCharacters normalizes the whole character list and may save it
        // as a side effect.
        foreach (var candidate in GetCreatedCharacters())
        {
            if (!IsLikelySameCreatedCharacter(character, candidate))
            {
                continue;
            }

            var key = BuildCreatedCharacterKey(candidate);
            if (!string.IsNullOrWhiteSpace(key))
            {
                keys.Add(key);
            }
        }

        return keys;
    }

    private static bool IsLikelySameCreatedCharacter(CreatedCharacter a, CreatedCharacter b)
    {
        if (a == null || b == null)
        {
            return false;
        }

        // Any one shared non-blank field, compared trimmed and case-sensitively, counts as the
        // same character. facePatchStorageKey is included here, unlike in FindCreatedCharacter.
        return StringEqualsNonEmpty(a.aituberId, b.aituberId) ||
            StringEqualsNonEmpty(a.facePatchStorageKey, b.facePatchStorageKey) ||
            StringEqualsNonEmpty(a.rigged, b.rigged) ||
            StringEqualsNonEmpty(a.merged, b.merged) ||
            StringEqualsNonEmpty(a.gen, b.gen) ||
            StringEqualsNonEmpty(a.rigFbxPath, b.rigFbxPath) ||
            StringEqualsNonEmpty(a.walkingFbxPath, b.walkingFbxPath) ||
            StringEqualsNonEmpty(a.idleFbxPath, b.idleFbxPath);
    }

    private static bool StateContainsAituberId(StreamingPresetState state, string aituberId)
    {
        if (state?.generatedVideos == null || string.IsNullOrWhiteSpace(aituberId))
        {
            return false;
        }

        // Substring match ignoring case across the video's local and remote paths.
        var normalizedAituberId = aituberId.Trim();
        return state.generatedVideos.Any(video =>
            video != null && (
                ContainsAituberId(video.remoteVideoUrl, normalizedAituberId) ||
                ContainsAituberId(video.videoPath, normalizedAituberId) ||
                ContainsAituberId(video.thumbnailPath, normalizedAituberId) ||
                ContainsAituberId(video.sourceFramePath, normalizedAituberId) ||
                ContainsAituberId(video.remoteDialogueAudioUrl, normalizedAituberId)));
    }

    private static bool ContainsAituberId(string value, string aituberId)
    {
        return !string.IsNullOrWhiteSpace(value) &&
            !string.IsNullOrWhiteSpace(aituberId) &&
            value.IndexOf(aituberId.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static bool StringEqualsNonEmpty(string a, string b)
    {
        // Blank values never match, even each other.
        return !string.IsNullOrWhiteSpace(a) &&
            !string.IsNullOrWhiteSpace(b) &&
            string.Equals(a.Trim(), b.Trim(), StringComparison.Ordinal);
    }

    private static string FirstNonEmpty(params string[] values)
    {
        if (values == null)
        {
            return string.Empty;
        }

        // Returns the first non-blank value, trimmed, or an empty string.
        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }
        }

        return string.Empty;
    }

    private static string StableHash(string value)
    {
        unchecked
        {
            // Each character of the normalized string is XORed into a 64-bit value, which is then
            // multiplied by a fixed constant, wrapping around under unchecked. The result is 16
            // lowercase hex digits.
            ulong hash = 14695981039346656037UL;
            // Trims, turns backslashes into slashes and lowercases invariantly, so keys do not
            // depend on separator or case differences.
            var normalized = (value ?? string.Empty).Trim().Replace('\\', '/').ToLowerInvariant();
            for (int i = 0; i < normalized.Length; i++)
            {
                hash ^= normalized[i];
                hash *= 1099511628211UL;
            }
            return hash.ToString("x16");
        }
    }

    private static SHA_UserData GetUserData()
    {
        // The existing singleton instance is used first.
        var userData = OdinSingletonMonoBehaviour<SHA_UserData>.Instance;
        if (userData != null)
        {
            return userData;
        }

        try
        {
            // When there is none, a GameObject named by RuntimeUserDataObjectName is created with
            // the component. Null is returned only if that creation throws.
            var go = new GameObject(RuntimeUserDataObjectName);
            userData = go.AddComponent<SHA_UserData>();
            Debug.Log("[MeshySave] SHA_UserData が見つからないためランタイム生成しました。");
            return userData;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[MeshySave] SHA_UserData のランタイム生成に失敗: " + ex.Message);
            return null;
        }
    }

    // ===== File path resolution helpers (persistentDataPath migration) =====
    private static bool NormalizeCreatedCharacterPaths(CreatedCharacter character)
    {
        // Single-character form with its own FBX cache, used for the pending record.
        List<FileInfo> fbxCandidates = null;
        bool fbxCandidatesLoaded = false;
        return NormalizeCreatedCharacterPaths(character, Application.persistentDataPath, ref fbxCandidates, ref fbxCandidatesLoaded);
    }

    private static bool NormalizeCreatedCharacterPaths(
        CreatedCharacter character,
        string persistentDataPath,
        ref List<FileInfo> fbxCandidates,
        ref bool fbxCandidatesLoaded)
    {
        var changed = false;
        if (character == null)
        {
            return false;
        }

        // The non-short-circuit | makes every field resolve even after one has changed; || would
        // skip the rest. changed is always false and only starts the chain.
        return changed
            | ReplaceIfResolved(ref character.gen, persistentDataPath)
            | ReplaceIfResolved(ref character.rigged, persistentDataPath)
            | ReplaceIfResolved(ref character.merged, persistentDataPath)
            | ReplaceIfResolved(ref character.sourceImagePath, persistentDataPath)
            | ReplaceIfResolved(ref character.thumbnailPath, persistentDataPath)
            | ReplaceIfResolved(ref character.rigFbxPath, persistentDataPath)
            | ReplaceIfResolved(ref character.walkingFbxPath, persistentDataPath)
            | ReplaceIfResolved(ref character.idleFbxPath, persistentDataPath)
            | ReplaceIfResolved(ref character.voiceChangerModelPath, persistentDataPath)
            | ReplaceIfResolved(ref character.voiceChangerPreviewAudioPath, persistentDataPath)
            | TryInferCreatedCharacterFbxPaths(character, persistentDataPath, ref fbxCandidates, ref fbxCandidatesLoaded);
    }

    private static bool TryInferCreatedCharacterFbxPaths(
        CreatedCharacter character,
        string persistentDataPath,
        ref List<FileInfo> fbxCandidates,
        ref bool fbxCandidatesLoaded)
    {
        if (character == null)
        {
            return false;
        }

        // Inference needs a rig id taken from the rigged file name. Without one, the FBX fields
        // are left as they are.
        string rigId = ExtractRigId(character.rigged);
        if (string.IsNullOrWhiteSpace(rigId))
        {
            return false;
        }

        bool changed = false;
        // Each FBX field is replaced only when blank or pointing at a missing file. The
        // replacement is the newest FBX whose name starts with the matching prefix plus the rig
        // id, so rig id r7 would also accept a name continuing with r70.
        if (string.IsNullOrWhiteSpace(character.rigFbxPath) || !File.Exists(character.rigFbxPath))
        {
            string rigFbx = FindPersistentFbxByStem("meshy_rigged_" + rigId, persistentDataPath, ref fbxCandidates, ref fbxCandidatesLoaded);
            if (!string.IsNullOrWhiteSpace(rigFbx))
            {
                character.rigFbxPath = rigFbx;
                changed = true;
            }
        }

        if (string.IsNullOrWhiteSpace(character.walkingFbxPath) || !File.Exists(character.walkingFbxPath))
        {
            string walkingFbx = FindPersistentFbxByStem("meshy_walk_" + rigId, persistentDataPath, ref fbxCandidates, ref fbxCandidatesLoaded);
            if (!string.IsNullOrWhiteSpace(walkingFbx))
            {
                character.walkingFbxPath = walkingFbx;
                changed = true;
            }
        }

        if (string.IsNullOrWhiteSpace(character.idleFbxPath) || !File.Exists(character.idleFbxPath))
        {
            string idleFbx = FindPersistentFbxByStem("meshy_idle_" + rigId, persistentDataPath, ref fbxCandidates, ref fbxCandidatesLoaded);
            if (!string.IsNullOrWhiteSpace(idleFbx))
            {
                character.idleFbxPath = idleFbx;
                changed = true;
            }
        }

        return changed;
    }

    private static string FindPersistentFbxByStem(
        string fileStem,
        string persistentDataPath,
        ref List<FileInfo> fbxCandidates,
        ref bool fbxCandidatesLoaded)
    {
        if (string.IsNullOrWhiteSpace(fileStem))
        {
            return string.Empty;
        }

        // The folder is listed once per cache, on first need. The ref flag prevents listing it
        // again even when the listing came back empty.
        if (!fbxCandidatesLoaded)
        {
            fbxCandidates = LoadPersistentFbxCandidates(persistentDataPath);
            fbxCandidatesLoaded = true;
        }
        // Candidates are newest first, so the most recently written match wins.
        return fbxCandidates?
            .FirstOrDefault(file => file.Name.StartsWith(fileStem, StringComparison.OrdinalIgnoreCase))?
            .FullName ?? string.Empty;
    }

    private static List<FileInfo> LoadPersistentFbxCandidates(string persistentDataPath)
    {
        try
        {
            // Only the top level of the fbx folder named here is listed, without recursion. IO
            // errors are logged and give an empty list.
            string fbxDirectory = Path.Combine(persistentDataPath, "meshy", "fbx");
            if (!Directory.Exists(fbxDirectory))
            {
                return new List<FileInfo>();
            }

            return Directory.EnumerateFiles(fbxDirectory, "*.fbx", SearchOption.TopDirectoryOnly)
                .Select(path => new FileInfo(path))
                .OrderByDescending(file => file.LastWriteTimeUtc)
                .ToList();
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[MeshySave] FBX path inference failed: {ex.Message}");
            return new List<FileInfo>();
        }
    }

    private static string ExtractRigId(string riggedPath)
    {
        if (string.IsNullOrWhiteSpace(riggedPath))
        {
            return string.Empty;
        }

        // A stem beginning with the rig prefix yields the rest of the stem, for example r7 for the
        // prefix followed by r7 and .glb. Any other name yields empty, which turns inference off.
        string stem = Path.GetFileNameWithoutExtension(riggedPath);
        if (!stem.StartsWith("meshy_rigged_", StringComparison.OrdinalIgnoreCase))
        {
            return string.Empty;
        }

        return stem.Substring("meshy_rigged_".Length);
    }

    private static bool NormalizeLastPaths(LastPaths lastPaths)
    {
        var changed = false;
        if (lastPaths == null)
        {
            return false;
        }

        // Resolves all three paths, using | so each one is checked.
        return changed
            | ReplaceIfResolved(ref lastPaths.genPath)
            | ReplaceIfResolved(ref lastPaths.riggedPath)
            | ReplaceIfResolved(ref lastPaths.texturedPath);
    }

    private static bool NormalizeCheckpointPaths(OneClickCheckpoint checkpoint)
    {
        var changed = false;
        if (checkpoint == null)
        {
            return false;
        }

        // Only the nine local path fields listed here are resolved, each one even after an earlier
        // one has changed.
        return changed
            | ReplaceIfResolved(ref checkpoint.imagePath)
            | ReplaceIfResolved(ref checkpoint.leftImagePath)
            | ReplaceIfResolved(ref checkpoint.backImagePath)
            | ReplaceIfResolved(ref checkpoint.rightImagePath)
            | ReplaceIfResolved(ref checkpoint.isolatedCharacterImagePath)
            | ReplaceIfResolved(ref checkpoint.genGlbPath)
            | ReplaceIfResolved(ref checkpoint.rigGlbPath)
            | ReplaceIfResolved(ref checkpoint.rigFbxPath)
            | ReplaceIfResolved(ref checkpoint.walkingFbxPath);
    }

    private static bool ReplaceIfResolved(ref string path)
    {
        return ReplaceIfResolved(ref path, Application.persistentDataPath);
    }

    private static bool ReplaceIfResolved(ref string path, string persistentDataPath)
    {
        // Writes back only when the resolved path differs by ordinal comparison, and reports that
        // as a change so the caller knows to save.
        string resolved = ResolveCurrentPersistentPath(path, persistentDataPath);
        if (string.Equals(resolved, path, StringComparison.Ordinal))
        {
            return false;
        }

        path = resolved;
        return true;
    }

    /// <summary>
    /// 古い保存パスのファイルが存在しない場合、同じファイル名を現在の persistentDataPath 以下で探し、
    /// 実在する新パスに書き換える。<br></br>
    /// `meshy/`／`meshy/fbx`／`meshy/thumbnails`／`meshy/character_sheets`／
    /// persistentDataPath 直下を順に探し、最初に見つかった存在路を採用する。
    /// </summary>
    private static string ResolveCurrentPersistentPath(string path)
    {
        return ResolveCurrentPersistentPath(path, Application.persistentDataPath);
    }

    private static string ResolveCurrentPersistentPath(string path, string persistentDataPath)
    {
        // Blank paths, and paths whose file exists, come back unchanged, so only missing files
        // trigger the search.
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        if (File.Exists(path))
        {
            return path;
        }

        try
        {
            // Only the file name is reused. A renamed file, or one moved outside the listed
            // folders, is not found, and the stale path is kept.
            string fileName = Path.GetFileName(path);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                return path;
            }

            string[] candidateDirectories = new[]
            {
                "meshy",
                Path.Combine("meshy", "fbx"),
                Path.Combine("meshy", "thumbnails"),
                Path.Combine("meshy", "character_sheets")
            };

            foreach (string directory in candidateDirectories)
            {
                string candidate = Path.Combine(persistentDataPath, directory, fileName);
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }

            string root = Path.Combine(persistentDataPath, fileName);
            if (File.Exists(root))
            {
                return root;
            }
        }
        catch (Exception ex)
        {
            // Failures, such as invalid path characters, are logged and the original path is
            // returned.
            Debug.LogWarning($"[MeshySave] 保存パス補正に失敗: {ex.Message}");
        }

        return path;
    }
}
