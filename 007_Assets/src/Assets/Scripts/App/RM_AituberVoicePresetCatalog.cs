/*
 * A ScriptableObject asset listing voice presets, each tied to a Fish Audio reference id, with
 * lookup by stable id. StableId falls back from the explicit id to the reference id, and Label
 * falls back from the display name to StableId; both are trimmed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[CreateAssetMenu(fileName = "AITuberVoicePresetCatalog", menuName = "RuntimeMeshy/AITuber Voice Preset Catalog")]
public sealed class RM_AituberVoicePresetCatalog : ScriptableObject
{
    [SerializeField] private List<VoicePreset> presets = new List<VoicePreset>();

    public IReadOnlyList<VoicePreset> Presets => presets;

    /// <summary>
    /// Trims the query and compares it case-insensitively with the StableId of each non-null
    /// preset, returning the first match. A blank id gives null, and presets with neither id set
    /// never match because their StableId is empty.
    /// </summary>
    public VoicePreset FindById(string id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return null;
        }
        return presets.FirstOrDefault(x => x != null && string.Equals(x.StableId, id.Trim(), StringComparison.OrdinalIgnoreCase));
    }

    [Serializable]
    public sealed class VoicePreset
    {
        [Tooltip("ゲーム内保存に使う安定IDです。空の場合は Fish Audio Reference Id を使います。")]
        public string id;
        public string displayName;
        [Tooltip("Fish Audio の voice model ID / reference_id です。")]
        public string fishAudioReferenceId;
        [TextArea(2, 4)] public string description;
        [Tooltip("ユーザーが選択前に聞くためのローカルサンプルボイスです。")]
        public AudioClip sampleClip;
        [Range(-20f, 20f)] public float volume;
        [Range(0.5f, 2.0f)] public float speed = 1.0f;

        public string StableId
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(id))
                {
                    return id.Trim();
                }
                if (!string.IsNullOrWhiteSpace(fishAudioReferenceId))
                {
                    return fishAudioReferenceId.Trim();
                }
                return string.Empty;
            }
        }

        public string Label
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(displayName))
                {
                    return displayName.Trim();
                }
                return StableId;
            }
        }

        /// <summary>
        /// Trimmed reference id, or empty when it is unset.
        /// </summary>
        public string FishReferenceId => fishAudioReferenceId?.Trim() ?? string.Empty;
    }
}
