/*
 * A Unity asset that stores a list of streaming presets and the id of the preset to fall back on.
 * Each preset holds default upper-body bias and scale values and an ordered list of preview frame
 * layers. Presets and layers are serialized classes that can be edited in the Inspector or filled
 * from code through their factory and Configure methods. Callers fetch a preset by id with
 * ResolvePreset. It matches trimmed ids without regard to case and falls back first to the default
 * id, then to the first preset, and finally to null when the list is empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(menuName = "RuntimeMeshy/AITuber Streaming Preset Catalog", fileName = "RM_AituberStreamingPresetCatalog")]
public sealed class RM_AituberStreamingPresetCatalog : ScriptableObject
{
    /// <summary>
    /// These constants feed only the Range attributes below, so they limit the Inspector sliders;
    /// Configure stores bias values without clamping them.
    /// </summary>
    private const float DefaultUpperBodyVerticalBiasMin = -1f;
    private const float DefaultUpperBodyVerticalBiasMax = 1f;
    private const float DefaultUpperBodyHorizontalBiasMin = -10f;
    private const float DefaultUpperBodyHorizontalBiasMax = 10f;
    public enum PreviewLayerKind
    {
        Background,
        Accessory,
        LivePreview,
        VideoOverlay,
        // CreateImage で作る画像レイヤー（アクセサリ）の別名。
        Image = Accessory
    }

    [Serializable]
    public sealed class PreviewFrameLayer
    {
        [SerializeField] private string id = "layer";
        [SerializeField] private PreviewLayerKind kind = PreviewLayerKind.Accessory;
        [SerializeField] private string label = "Layer";
        [SerializeField] private Sprite sprite;
        [SerializeField] private Color color = Color.white;
        [SerializeField] private bool visible = true;
        [SerializeField] private bool preserveAspect = true;
        [SerializeField] private Vector2 anchorMin = Vector2.zero;
        [SerializeField] private Vector2 anchorMax = Vector2.one;
        [SerializeField] private Vector2 offsetMin = Vector2.zero;
        [SerializeField] private Vector2 offsetMax = Vector2.zero;

        /// <summary>
        /// A blank id falls back to the kind name, so two unnamed layers of the same kind report
        /// the same Id.
        /// </summary>
        public string Id => !string.IsNullOrWhiteSpace(id) ? id.Trim() : kind.ToString();
        public PreviewLayerKind Kind => kind;
        /// <summary>
        /// Label falls back to Id, which in turn falls back to the kind name, so Label is never
        /// blank.
        /// </summary>
        public string Label => !string.IsNullOrWhiteSpace(label) ? label.Trim() : Id;
        public Sprite Sprite => sprite;
        public Color Color => color;
        public bool Visible => visible;
        public bool PreserveAspect => preserveAspect;
        public Vector2 AnchorMin => anchorMin;
        public Vector2 AnchorMax => anchorMax;
        public Vector2 OffsetMin => offsetMin;
        public Vector2 OffsetMax => offsetMax;

        /// <summary>
        /// Visibility, anchors (0 to 1) and offsets (zero) keep their field defaults, so the layer
        /// spans the whole frame and is visible. Id and label are stored untrimmed; the getters
        /// trim them when read.
        /// </summary>
        public static PreviewFrameLayer CreateImage(string layerId, string layerLabel, Sprite layerSprite, Color layerColor, bool keepAspect)
        {
            return new PreviewFrameLayer
            {
                id = layerId,
                label = layerLabel,
                kind = PreviewLayerKind.Accessory,
                sprite = layerSprite,
                color = layerColor,
                preserveAspect = keepAspect
            };
        }

        /// <summary>
        /// Unlike CreateImage, preserveAspect is forced to false, so the sprite stretches to the
        /// frame.
        /// </summary>
        public static PreviewFrameLayer CreateBackground(string layerId, string layerLabel, Sprite layerSprite, Color layerColor)
        {
            return new PreviewFrameLayer
            {
                id = layerId,
                label = layerLabel,
                kind = PreviewLayerKind.Background,
                sprite = layerSprite,
                color = layerColor,
                preserveAspect = false
            };
        }

        /// <summary>
        /// Every call produces a layer with the same fixed Id and no sprite.
        /// </summary>
        public static PreviewFrameLayer CreateLivePreview()
        {
            return new PreviewFrameLayer
            {
                id = "live-preview",
                label = "LivePreviewImage",
                kind = PreviewLayerKind.LivePreview,
                color = Color.white,
                preserveAspect = true
            };
        }

        public static PreviewFrameLayer CreateVideoOverlay()
        {
            return new PreviewFrameLayer
            {
                id = "video-overlay",
                label = "VideoOverlay",
                kind = PreviewLayerKind.VideoOverlay,
                color = Color.white,
                preserveAspect = true
            };
        }
    }

    [Serializable]
    public sealed class StreamingPreset
    {
        [SerializeField] private string id = "preset";
        [SerializeField] private string label = "背景プリセット";
        [SerializeField] [Range(DefaultUpperBodyVerticalBiasMin, DefaultUpperBodyVerticalBiasMax)] private float defaultUpperBodyVerticalBias = -0.06f;
        [SerializeField] [Range(DefaultUpperBodyHorizontalBiasMin, DefaultUpperBodyHorizontalBiasMax)] private float defaultUpperBodyHorizontalBias = 0f;
        [SerializeField] [Range(0.25f, 3f)] private float defaultUpperBodyScale = 1f;
        [SerializeField] private List<PreviewFrameLayer> previewFrameLayers = new List<PreviewFrameLayer>();

        /// <summary>
        /// A blank id falls back to the raw, untrimmed label. Because Id never reads Label, the
        /// mutual fallback cannot recurse, but if both are blank then both getters return blank.
        /// </summary>
        public string Id => !string.IsNullOrWhiteSpace(id) ? id.Trim() : label;
        public string Label => !string.IsNullOrWhiteSpace(label) ? label.Trim() : Id;
        public float DefaultUpperBodyVerticalBias => defaultUpperBodyVerticalBias;
        public float DefaultUpperBodyHorizontalBias => defaultUpperBodyHorizontalBias;
        /// <summary>
        /// A serialized scale of zero or less reads as 1.
        /// </summary>
        public float DefaultUpperBodyScale => defaultUpperBodyScale > 0f ? defaultUpperBodyScale : 1f;
        public IReadOnlyList<PreviewFrameLayer> PreviewFrameLayers => previewFrameLayers;

        /// <summary>
        /// A blank presetId becomes "preset", and the label then falls back to the trimmed id. The
        /// layers are copied into a new list, so later changes to the caller's collection do not
        /// reach this preset, but the layer objects themselves are shared. Scale -2 is stored as 1.
        /// </summary>
        public void Configure(string presetId, string presetLabel, float verticalBias, float horizontalBias, IEnumerable<PreviewFrameLayer> layers, float scale = 1f)
        {
            id = string.IsNullOrWhiteSpace(presetId) ? "preset" : presetId.Trim();
            label = string.IsNullOrWhiteSpace(presetLabel) ? id : presetLabel.Trim();
            defaultUpperBodyVerticalBias = verticalBias;
            defaultUpperBodyHorizontalBias = horizontalBias;
            defaultUpperBodyScale = scale > 0f ? scale : 1f;
            previewFrameLayers = layers != null ? new List<PreviewFrameLayer>(layers) : new List<PreviewFrameLayer>();
        }
    }

    /// <summary>
    /// If no preset carries this id, ResolvePreset falls through to the first preset.
    /// </summary>
    [SerializeField] private string defaultPresetId = "town";
    [SerializeField] private List<StreamingPreset> presets = new List<StreamingPreset>();

    public IReadOnlyList<StreamingPreset> Presets => presets;
    public string DefaultPresetId
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(defaultPresetId))
            {
                return defaultPresetId.Trim();
            }

            // The first preset's Id may itself be blank, and an empty list gives string.Empty.
            return presets.Count > 0 ? presets[0].Id : string.Empty;
        }
    }

    public StreamingPreset ResolvePreset(string presetId)
    {
        if (!string.IsNullOrWhiteSpace(presetId))
        {
            string normalized = presetId.Trim();
            // Find returns the first match, so among duplicate ids the earlier one wins; null
            // entries are skipped.
            var selected = presets.Find(x => x != null && string.Equals(x.Id, normalized, StringComparison.OrdinalIgnoreCase));
            if (selected != null)
            {
                return selected;
            }
        }

        // For example, " Beach " is not found and the default "town" is found, so the town preset
        // is returned. If neither id matches, presets[0] is returned even when that entry is null.
        if (!string.IsNullOrWhiteSpace(DefaultPresetId))
        {
            var defaults = presets.Find(x => x != null && string.Equals(x.Id, DefaultPresetId, StringComparison.OrdinalIgnoreCase));
            if (defaults != null)
            {
                return defaults;
            }
        }

        return presets.Count > 0 ? presets[0] : null;
    }

    /// <summary>
    /// A blank default becomes empty, so DefaultPresetId then reports the first preset's Id. The
    /// presets are copied into a new list, while the preset objects are shared.
    /// </summary>
    public void Configure(string nextDefaultPresetId, IEnumerable<StreamingPreset> nextPresets)
    {
        defaultPresetId = string.IsNullOrWhiteSpace(nextDefaultPresetId) ? string.Empty : nextDefaultPresetId.Trim();
        presets = nextPresets != null ? new List<StreamingPreset>(nextPresets) : new List<StreamingPreset>();
    }
}
