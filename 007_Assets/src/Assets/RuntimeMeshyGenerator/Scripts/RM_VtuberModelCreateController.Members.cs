/*
 * Holds the shared state of the model creation controller: nested helper types, static tables and
 * timing constants, inspector-set scene and pose settings, and per-instance fields grouped by
 * screen area. Job IDs are tracked in case-sensitive sets, while expression keys and some video
 * IDs use case-insensitive ones. Several integer fields start at -1, below any valid index or
 * count. Fixed-size arrays hold one slot per input view or voice candidate, and each group's
 * arrays share the same indexes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>セットアップジョブの進捗オーバーレイが、いま何を待っているか。</summary>
    private enum SetupJobOverlayKind
    {
        /// <summary>
        /// As the first member, None has the value 0, which is also the default of any field of
        /// this enum type.
        /// </summary>
        None,
        Generation,
        Expression,
        Video,
        BackgroundImage,
        VoiceDesignPreview,
        VoiceChangerTrain
    }

    /// <summary>生成動画一覧の 1 行。別の背景の動画を共有表示するときは持ち主の背景とキャラを持つ。</summary>
    private struct StreamingVideoListEntry
    {
        public RM_MeshySave.StreamingGeneratedVideo video;
        public string ownerPresetId;
        public string ownerCharacterKey;
        public bool sharedFromOtherPreset;
    }

    /// <summary>プレビュー RawImage のドラッグ・ホイール・クリックをコントローラへ渡す。</summary>
    private sealed class ModelPreviewViewportHandler : MonoBehaviour, IDragHandler, IScrollHandler, IPointerClickHandler
    {
        /// <summary>
        /// Owner and TargetImage are plain public fields, so they are set after the component is
        /// added; every handler checks Owner for null and drops the event until then.
        /// </summary>
        public RM_VtuberModelCreateController Owner;
        /// <summary>
        /// TargetImage travels with each event, so one controller can tell which preview image was
        /// dragged, scrolled or clicked.
        /// </summary>
        public RawImage TargetImage;

        public void OnDrag(PointerEventData eventData)
        {
            if (Owner != null)
            {
                Owner.OnModelPreviewViewportDrag(TargetImage, eventData);
            }
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (Owner != null)
            {
                Owner.OnModelPreviewViewportScroll(TargetImage, eventData);
            }
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (Owner != null)
            {
                Owner.OnModelPreviewViewportClick(TargetImage, eventData);
            }
        }
    }

    // 腕 4 部位 × X/Y/Z と、最後の 3 本が頭。BuildArmPoseOffsets の並びと合わせる。
    private static readonly string[] ArmPoseSliderLabels =
    {
        "左上腕(X)", "左上腕(Y)", "左上腕(Z)",
        "左前腕(X)", "左前腕(Y)", "左前腕(Z)",
        "右上腕(X)", "右上腕(Y)", "右上腕(Z)",
        "右前腕(X)", "右前腕(Y)", "右前腕(Z)",
        "頭(X)", "頭(Y)", "頭(Z)"
    };

    // 声のイメージ設計のプリセット（先頭 4 件をチップとして並べる）。
    private static readonly (string label, string caption)[] VoiceDesignPresets =
    {
        ("明るい女性", "10代後半の女性、明るく元気で透明感のある声、はきはきした話し方"),
        ("落ち着いた女性", "20代前半の女性、落ち着いた優しい声、聞き取りやすく穏やかな話し方"),
        ("爽やかな男性", "20代の男性、爽やかで柔らかい声、親しみやすい話し方"),
        ("低音の男性", "30代の男性、低く響く渋い声、ゆったりと落ち着いた話し方")
    };

    // 取り込めなかった学習済みボイスのジョブ（シーンをまたいで再取り込みしない）。
    private static readonly HashSet<string> RejectedVoiceTrainJobIds = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>
    /// Generated input image polling: a 5 minute limit at 3 second intervals allows about 100
    /// polls.
    /// </summary>
    private static readonly TimeSpan GeneratedInputImageTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan GeneratedInputImagePollInterval = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Retexturing waits much longer: 20 minutes at 5 second intervals is about 240 polls.
    /// </summary>
    private static readonly TimeSpan ModelRetextureTimeout = TimeSpan.FromMinutes(20);
    private static readonly TimeSpan ModelRetexturePollInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Colors are written as Color32 bytes and converted implicitly to Color, with each channel
    /// divided by 255, so 238 becomes about 0.933.
    /// </summary>
    private static readonly Color FoldoutHeaderColor = new Color32(238, 243, 241, 255);
    private static readonly Color FoldoutTextColor = new Color32(37, 113, 101, 255);
    private static readonly Color InsufficientCostLabelColor = new Color32(200, 64, 64, 255);
    /// <summary>
    /// The step colors pair active and inactive values for background and title; the accent has
    /// only an active value, while badge and icon have only inactive ones.
    /// </summary>
    private static readonly Color StepActiveBackgroundColor = new Color32(230, 241, 238, 255);
    private static readonly Color StepInactiveBackgroundColor = new Color32(255, 255, 255, 255);
    private static readonly Color StepActiveTitleColor = new Color32(37, 113, 101, 255);
    private static readonly Color StepInactiveTitleColor = new Color32(92, 96, 104, 255);
    private static readonly Color StepActiveAccentColor = new Color32(53, 145, 129, 255);
    private static readonly Color StepInactiveBadgeColor = new Color32(210, 216, 218, 255);
    private static readonly Color StepInactiveIconColor = new Color32(170, 176, 180, 255);

    // ImageDropZone の中の飾り（入力欄を縮めたときに一緒に縮める）。
    private static readonly string[] InputImagePlaceholderArtNames = { "DropIcon", "DropFrame" };

    /// <summary>
    /// These serialized defaults apply only when the scene or prefab stores no value of its own.
    /// </summary>
    [Header("Scenes")]
    [SerializeField] private string homeSceneName = "VTuberHome";
    [SerializeField] private string streamingPreviewSceneName = "VTuberStreamingRuntime";

    [Header("Setup Jobs")]
    [SerializeField] private bool useCloudSetupJobs = true;
    [SerializeField] private float setupJobPollIntervalSec = 5f;

    [Header("Pose Adjustment")]
    [SerializeField] private List<Slider> armPoseSliders = new List<Slider>();
    [SerializeField] private List<TMP_Text> armPoseValueTexts = new List<TMP_Text>();

    /// <summary>表示中のフェーズ（Generation / Expression / Voice / Streaming / VideoGeneration / Other）。</summary>
    public string CurrentPhase { get; private set; } = "Generation";

    /// <summary>最後に表示したステータス文。</summary>
    public string LastStatus { get; private set; } = string.Empty;

    // セットアップジョブ
    private readonly Dictionary<string, RM_CloudAituberSetupJob> _setupJobs = new Dictionary<string, RM_CloudAituberSetupJob>(StringComparer.Ordinal);
    /// <summary>
    /// Job ID sets use ordinal comparison, so IDs that differ only in letter case are distinct
    /// jobs, and adding an ID that is already present leaves the set unchanged.
    /// </summary>
    private readonly HashSet<string> _ignoredSetupJobIds = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _importedSetupJobIds = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _reportedSetupJobFailureIds = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _videoRequestImportInFlightJobIds = new HashSet<string>(StringComparer.Ordinal);
    private string _setupJobScopeAituberId = string.Empty;
    private string _setupJobStatusMessage = string.Empty;
    private string _setupJobOverlayExpressionBaseKey = string.Empty;
    private string _setupJobOverlayExpressionLabel = string.Empty;
    private string _setupJobOverlayVideoJobId = string.Empty;
    private string _activeBackgroundImageJobId = string.Empty;

    // 表情
    private readonly HashSet<string> _activeExpressionGenerationKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Expression keys use OrdinalIgnoreCase, unlike the job ID sets, so "Smile" and "smile" count
    /// as one key.
    /// </summary>
    private readonly HashSet<string> _pendingExpressionVariantChainBaseKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _expressionVariantChainProcessingKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// These two sets hold aituber IDs, which are also matched without regard to case.
    /// </summary>
    private readonly HashSet<string> _appliedDefaultNaturalCloseAituberIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _autoQueuedDefaultExpressionAituberIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly List<GameObject> _generatedExpressionRows = new List<GameObject>();
    private string _selectedGeneratedExpressionKey = string.Empty;
    private string _selectedExpressionTemplateKey = string.Empty;
    private string _selectedExpressionTemplateLabel = string.Empty;
    private string _selectedExpressionTemplatePrompt = string.Empty;
    private string _lastPreviewedExpressionFamilyKey = string.Empty;
    private string _activeLipSyncGenerationProgressMessage = string.Empty;
    /// <summary>
    /// -1 can never equal a real count, so the first count reported, even 0 of 0, differs from the
    /// stored value.
    /// </summary>
    private int _expressionPreparationDisplayedCompleted = -1;
    private int _expressionPreparationDisplayedTotal = -1;

    // 生成・入力画像・プレビュー
    private string _activePopupOperation = string.Empty;
    private string _phaseBottomMessage = string.Empty;
    private string _lastGeneratedInputImageError = string.Empty;
    private string _lastGeneratedInputImageJobId = string.Empty;
    private string _selectedInputPreviewPath = string.Empty;
    /// <summary>
    /// The last progress percent also starts at -1, below any percentage from 0 to 100.
    /// </summary>
    private int _lastGenerationProgressPercent = -1;
    private float _modelPreviewZoom = 1f;
    private readonly Dictionary<TMP_Text, Color> _costLabelDefaultColors = new Dictionary<TMP_Text, Color>();
    // 入力ビュー（0: 正面, 1: 左, 2: 後ろ, 3: 右）
    private readonly string[] _inputViewPaths = new string[4];
    /// <summary>
    /// The seven input view arrays are parallel: one index picks the path, texture, image, title,
    /// hint and both buttons of a single view.
    /// </summary>
    private readonly Texture2D[] _inputViewTextures = new Texture2D[4];
    private readonly RawImage[] _inputViewImages = new RawImage[4];
    private readonly TMP_Text[] _inputViewTitles = new TMP_Text[4];
    private readonly TMP_Text[] _inputViewHints = new TMP_Text[4];
    private readonly Button[] _inputViewSelectButtons = new Button[4];
    private readonly Button[] _inputViewClearButtons = new Button[4];

    // 配信設定・動画生成
    private readonly List<UnityAction<float>> _armPoseSliderListeners = new List<UnityAction<float>>();
    private readonly List<GameObject> _streamingGeneratedVideoRows = new List<GameObject>();
    /// <summary>
    /// Thumbnail textures are cached by ordinal key, while the IDs of videos whose thumbnails were
    /// attempted are matched without regard to case.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _cachedThumbnailTextures = new Dictionary<string, Texture2D>(StringComparer.Ordinal);
    private readonly HashSet<string> _attemptedStreamingVideoThumbnailIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private string _pendingVideoRequestFramePath = string.Empty;
    private string _editingStreamingVideoUsageId = string.Empty;
    private string _pendingStreamingVideoDeleteId = string.Empty;
    private string _pendingStreamingVideoDeleteOwnerPresetId = string.Empty;
    private string _chromaCheckTargetCharacterKey = string.Empty;
    private bool _streamingVideoLipSyncEnabled;
    private bool _videoGenerationFormExpanded = true;
    private RM_ChromaKeySettings.Values _chromaCheckValues = new RM_ChromaKeySettings.Values();

    // 音声（候補は A/B/C の 3 つ）
    private readonly string[] _voiceCandidateUrls = new string[3];
    /// <summary>
    /// Index 0, 1 and 2 address the same candidate in each of these six arrays.
    /// </summary>
    private readonly AudioClip[] _voiceCandidateClips = new AudioClip[3];
    private readonly TMP_Text[] _voiceCandidateLabels = new TMP_Text[3];
    private readonly Button[] _voiceCandidatePlayButtons = new Button[3];
    private readonly Button[] _voiceCandidateSelectButtons = new Button[3];
    private readonly GameObject[] _voiceCandidateRows = new GameObject[3];
    /// <summary>
    /// These preset arrays are sized from RM_VoicePresetCatalog.Presets.Length when the controller
    /// is constructed, which gives each catalog preset one slot.
    /// </summary>
    private readonly AudioClip[] _voiceModelPresetClips = new AudioClip[RM_VoicePresetCatalog.Presets.Length];
    private readonly Button[] _voiceModelPresetPlayButtons = new Button[RM_VoicePresetCatalog.Presets.Length];
    private readonly Button[] _voiceModelPresetUseButtons = new Button[RM_VoicePresetCatalog.Presets.Length];
    private readonly List<Button> _voicePresetChipButtons = new List<Button>();
    private List<RM_AudioOutputDeviceManager.OutputDeviceInfo> _voiceOutputDevices = new List<RM_AudioOutputDeviceManager.OutputDeviceInfo>();
    private string _latestVoicePreviewJobId = string.Empty;
    private string _lastVoiceTestMouthShapeKey = string.Empty;
    /// <summary>
    /// -1 lies outside every array index, so it matches no candidate and no preset.
    /// </summary>
    private int _playingVoiceCandidateIndex = -1;
    private int _playingVoiceModelPresetIndex = -1;
    private bool _voiceServerEnabled;
    // サーバーのオプションを受け取るまでの表示用の消費ポイント。
    private int _voiceServerPreviewCost = 50;
    private int _voiceServerTrainCost = 500;
    /// <summary>
    /// Voice training job state is keyed by job ID with ordinal comparison; the failure dictionary
    /// keeps one error text per job.
    /// </summary>
    private readonly Dictionary<string, string> _voiceTrainImportFailedErrors = new Dictionary<string, string>(StringComparer.Ordinal);
    private readonly HashSet<string> _voiceTrainImportInFlightJobIds = new HashSet<string>(StringComparer.Ordinal);
    private readonly HashSet<string> _refundCheckedVoiceJobIds = new HashSet<string>(StringComparer.Ordinal);
}
