/*
 * Drives the streaming screen: it renders a loaded character through a preview camera into a
 * texture shown on a RawImage, runs a chroma-keyed video overlay, binds the background preset and
 * framing UI, and schedules short idle videos. Awake wires buttons, layout and the preset UI.
 * Start attaches webcam motion capture and may start a pending character load. Update then polls
 * keys, keeps the frame layout fitted, restores the live preview when no overlay is running, and
 * reframes the camera when tuning changes. A separate external-preview mode hides this scene's
 * canvases, audio listeners, event systems and local AI engines so the preview can be embedded
 * under another scene's canvas; the mode stays hidden until PrepareForExternalPreviewEmbedding or
 * RefreshExternalPreviewRender marks it ready.
 */
using System;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using UnityEngine.Video;

public sealed partial class RM_AituberStreamingUi : MonoBehaviour
{
    /// <summary>
    /// Fallback used by NormalizeRuntimeSceneDefaults when the serialized output scene name is
    /// blank or whitespace.
    /// </summary>
    private const string DefaultRuntimeOutputSceneName = "VTuberStreamingRuntime";
    [SerializeField] private bool forceRuntimeOutputLayout;
    /// <summary>
    /// The Range attribute only limits inspector edits to -10..10, using constants declared further
    /// down; values assigned from code are not clamped by it.
    /// </summary>
    [SerializeField] [Range(UpperBodyHorizontalBiasMin, UpperBodyHorizontalBiasMax)] private float upperBodyHorizontalBias;
    [SerializeField] private bool liveReframePreviewCameraInPlayMode;
    private const float GeneratedVideoLoopGapSeconds = 1f;
    private const float UpperBodyVerticalBiasMin = -1f;
    private const float UpperBodyVerticalBiasMax = 1f;
    private const float UpperBodyHorizontalBiasMin = -10f;
    private const float UpperBodyHorizontalBiasMax = 10f;
    private const float UpperBodyScaleMin = 0.25f;
    private const float UpperBodyScaleMax = 3f;
    private const float CharacterYawMin = -180f;
    private const float CharacterYawMax = 180f;
    private const float CharacterPitchMin = -45f;
    private const float CharacterPitchMax = 45f;
    /// <summary>
    /// The default pitch of -15 lies inside the -45..45 pitch range defined just above.
    /// </summary>
    private const float DefaultCharacterPitch = -15f;
    private const float ArmPoseOffsetMin = -60f;
    private const float ArmPoseOffsetMax = 60f;
    private const float HeadPoseOffsetMin = -30f;
    private const float HeadPoseOffsetMax = 30f;
    private const float ShortVideoDiagnosticIntervalSeconds = 5f;
    private const float ShortVideoActivityLogGapSeconds = 1f;
    private const int ShortVideoDiagnosticSampleCount = 3;
    private const int RecentExpressionFamilyLimit = 2;
    private const int CaptureSpriteLayer = 30;
    private const int MeshyIdle4ActionId = 244;
    private const int MeshyIdle9ActionId = 249;
    private const string ModelCreateSceneName = "VTuberModelCreate";
    private const float IdleCrossfadeNormalizedTime = 0f;


    [Header("Preview")]
    [SerializeField] private RawImage livePreviewImage;
    [SerializeField] private Camera previewCamera;
    private RenderTexture _previewTexture;
    [SerializeField] private Transform characterRoot;
    [SerializeField] private Light keyLight;
    public RenderTexture PreviewTexture => _previewTexture;
    private GameObject _loadedCharacter;
    private GameObject _materialSourceRoot;
    /// <summary>
    /// Filled on the first ReframePreviewCamera call that finds a loaded character and reused after
    /// that, so anything that changes the character's bounds must also clear the flag below.
    /// </summary>
    private CharacterFrameInfo _cachedCharacterFrameInfo;
    private bool _hasCachedCharacterFrameInfo;
    private RM_FacePatchController _currentFacePatch;
    public RM_MeshySave.CreatedCharacter CurrentCharacter => _currentCharacter;
    public string CurrentCharacterKey => _currentCharacterKey;
    public bool HasMotionAnimator => _animator != null;
    public GameObject CurrentLoadedCharacter => _loadedCharacter;

    [Header("Face Patch / Lip Sync")]
    [SerializeField] private RM_MeshySettings facePatchSettings;
    [SerializeField] private bool logLipSyncDiagnostics;
    /// <summary>
    /// Static copy of the inspector flag. Awake writes it, so when several instances exist, the
    /// last one to wake decides the value.
    /// </summary>
    private static bool _logLipSyncDiagnostics;

    public event Action<GameObject, RM_FacePatchController> CharacterLoaded;
    public RM_FacePatchController CurrentFacePatch => ResolveCurrentFacePatch();
    /// <summary>
    /// True either after this component was explicitly put into external-preview mode or when its
    /// scene was loaded as an additive preview.
    /// </summary>
    public bool IsExternalPreviewMode => _isExternalPreviewContext || IsLoadedAsAdditivePreview();
    public bool IsVideoPlaybackBlockingSpeech => IsVideoOverlayActiveOrTransitioning();
    public string CurrentPresetId => _currentPreset == null ? string.Empty : _currentPreset.Id;
    public string CurrentPresetLabel => _currentPreset == null ? string.Empty : _currentPreset.Label;

    public bool CurrentPresetIsGeneratedBackground
    {
        get
        {
            // Only a non-blank id with the gen_bg_ prefix counts, compared case-insensitively. For
            // example, GEN_BG_sky is true, while bg_gen_sky and an empty id are false.
            string presetId = CurrentPresetId;
            return !string.IsNullOrWhiteSpace(presetId) && presetId.StartsWith("gen_bg_", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// OnDestroy increments this counter before it releases the owned idle clip.
    /// </summary>
    private int _motionVersion;
    private AnimationClip _ownedIdleClip;
    private Animation _idlePlayAnimation;
    private Animator _animator;
    [Header("Motion")]
    [SerializeField] private bool allowRuntimeHumanoidFallback;
    [SerializeField] private RuntimeAnimatorController defaultAnimatorController;
    [SerializeField] private float defaultSpeedValue;
    [SerializeField] [Range(0f, 1f)] private float lowerArmCorrectionBlend = 1f;
    [SerializeField] private RM_AituberStreamingBodyMotionController bodyMotionController;
    /// <summary>
    /// These _last values are the tuning snapshot written by StorePreviewTuningValues. Update
    /// reframes the camera only when live reframing is on or when HasPreviewTuningChanged reports a
    /// difference from this snapshot.
    /// </summary>
    private float _lastChestLineHeightRatio = PreviewFrameConfig.UpperBodyFramePadding;
    private float _lastUpperBodyFramePadding = PreviewFrameConfig.UpperBodyFramePadding;
    private float _lastHeadTopExtraHeightRatio = PreviewFrameConfig.HeadTopExtraHeightRatio;
    private float _lastUpperBodyVerticalBias;
    private float _lastUpperBodyHorizontalBias;
    private float _lastUpperBodyScale = 1f;
    private RawImage _videoOverlayImage;
    private VideoPlayer _videoOverlayPlayer;
    private RenderTexture _videoOverlayTexture;
    private Material _videoOverlayMaterial;
    [Header("Video Overlay")]
    [SerializeField] private VideoClip overlayVideoClip;
    [SerializeField] private bool overlayLoop;
    private bool _previewCameraWasEnabled;
    private bool _livePreviewImageWasEnabled;
    /// <summary>
    /// Overlay lifecycle flags. While the overlay is active or transitioning, Update does not force
    /// the live preview visible, and IsVideoPlaybackBlockingSpeech reports true.
    /// </summary>
    private bool _isVideoOverlayPreparing;
    private bool _isVideoOverlayPlaying;
    private bool _isVideoOverlayFadingOut;
    /// <summary>
    /// When this is non-null, the current clip keeps its own chroma values, and
    /// HandleChromaKeyGlobalChanged ignores global setting changes.
    /// </summary>
    private RM_ChromaKeySettings.Values _videoOverlayChromaValuesForCurrentClip;
    private bool _videoOverlayLoopCurrentClip;
    private bool _videoOverlayStopAfterCurrentLoop;
    private CancellationTokenSource _generatedVideoLoopCts;
    private float _lastGeneratedVideoPrepareSeconds = -999f;
    private int _videoOverlayPlaybackVersion;
    [SerializeField] private Shader overlayChromaKeyShader;
    [Header("Streaming Presets")]
    [SerializeField] private RM_AituberStreamingPresetCatalog presetCatalog;
    [SerializeField] private TMP_Dropdown presetDropdown;
    [SerializeField] private Button backgroundPresetToggleButton;
    [SerializeField] private GameObject backgroundPresetContentRoot;
    [SerializeField] private Transform presetButtonRoot;
    [SerializeField] private TMP_Text presetSaveStatusText;
    [SerializeField] private Slider upperBodyVerticalSlider;
    [SerializeField] private Slider upperBodyHorizontalSlider;
    [SerializeField] private Slider upperBodyScaleSlider;
    [SerializeField] private TMP_Text upperBodyVerticalValueText;
    [SerializeField] private TMP_Text upperBodyHorizontalValueText;
    [SerializeField] private TMP_Text upperBodyScaleValueText;
    [SerializeField] private Button applyUpperBodyOffsetButton;
    [SerializeField] private Button resetUpperBodyOffsetButton;
    [SerializeField] private GameObject positionChangeConfirmWindowRoot;
    [SerializeField] private Button positionChangeConfirmButton;
    [SerializeField] private Button positionChangeCancelButton;
    [SerializeField] private TMP_Text positionChangeConfirmMessageText;
    [SerializeField] private Button videoGenerationToggleButton;
    [SerializeField] private GameObject videoGenerationContentRoot;
    [SerializeField] private Button openVideoGenerationButton;
    [SerializeField] private TMP_InputField videoMotionPromptInput;
    [SerializeField] private TMP_Text videoGenerationStatusText;
    [SerializeField] private Transform generatedVideoListRoot;
    [SerializeField] private GameObject generatedVideoDeleteConfirmWindowRoot;
    [SerializeField] private Button generatedVideoDeleteConfirmButton;
    [SerializeField] private Button generatedVideoDeleteCancelButton;
    [SerializeField] private TMP_Text generatedVideoDeleteConfirmMessageText;
    private RM_AituberStreamingPresetCatalog.StreamingPreset _currentPreset;
    private RM_MeshySave.CreatedCharacter _currentCharacter;
    private RM_MeshySave.StreamingPresetState _currentPresetState;
    private bool _suppressPresetUiEvents;
    private float _pendingUpperBodyVerticalBias;
    private float _pendingUpperBodyHorizontalBias;
    private float _pendingUpperBodyScale = 1f;
    private bool _pendingUpperBodyOffsetReset;
    private float _characterYaw;
    private float _pendingCharacterYaw;
    private Vector3 _armPoseLeftUpperArm;
    private Vector3 _armPoseLeftLowerArm;
    private Vector3 _armPoseRightUpperArm;
    private Vector3 _armPoseRightLowerArm;
    private Vector3 _armPoseHead;
    private RM_RuntimeArmPoseAdjuster _armPoseAdjuster;
    public float CurrentUpperBodyVerticalBias => upperBodyVerticalBias;
    public float CurrentUpperBodyHorizontalBias => upperBodyHorizontalBias;
    public float CurrentUpperBodyScale => upperBodyScale;
    public float CurrentCharacterYaw => _characterYaw;
    public float CurrentCharacterPitch => _characterPitch;
    public Vector3 CurrentArmPoseLeftUpperArm => _armPoseLeftUpperArm;
    public Vector3 CurrentArmPoseLeftLowerArm => _armPoseLeftLowerArm;
    public Vector3 CurrentArmPoseRightUpperArm => _armPoseRightUpperArm;
    public Vector3 CurrentArmPoseRightLowerArm => _armPoseRightLowerArm;
    public Vector3 CurrentArmPoseHead => _armPoseHead;
    private Vector3 _characterRootBaseEulerAngles;
    private bool _characterRootBaseEulerAnglesCached;
    /// <summary>
    /// Update applies the external fit layout and re-shows the live preview only when both this
    /// flag and the ready flag below are set.
    /// </summary>
    private bool _isExternalPreviewContext;
    private bool _externalPreviewReadyToRender;
    /// <summary>
    /// Parent of the preview frame, captured in PrepareForExternalPreviewEmbedding. The fit layout
    /// treats a frame under this parent as embedded.
    /// </summary>
    private RectTransform _externalPreviewMount;
    private RectTransform _lastLoggedPreviewFitParent;
    private Vector2 _lastLoggedPreviewFitParentSize;
    private bool _isCharacterLoading;
    private bool _isStreamingUiHidden;
    private float _lastShortVideoActivityTime;
    private float _nextIdleShortVideoAt;
    private int _responseShortVideoRequestVersion;
    private bool _hasIdleShortVideoClassification;
    private CancellationTokenSource _expressionLazyLoadCts;
    private RM_CloudExpressionCatalog _cloudExpressions;
    private RM_FacePatchController _retainedExpressionFacePatch;
    private bool _idleFrozenForCrossfade;
    /// <summary>
    /// The order of these steps matters. The drivers exist before anything references them, and an
    /// additive preview is switched into hidden loading mode before any layout runs. Preset options
    /// are rebuilt before one is selected, and the tuning snapshot is taken last.
    /// </summary>
    void Awake()
    {
        _logLipSyncDiagnostics = logLipSyncDiagnostics;
        NormalizeRuntimeSceneDefaults();
        NormalizeShortVideoAutoPlaybackDefaults();
        EnsureVtuberDrivers();

        if (backButton != null)
            backButton.onClick.AddListener(GoHome);
        if (hideUiButton != null)
            hideUiButton.onClick.AddListener(HideStreamingUi);

        // Entering loading mode here turns off scene canvases, audio listeners, event systems and
        // preview rendering before the first frame is drawn.
        if (IsLoadedAsAdditivePreview())
            BeginExternalPreviewLoading();

        ApplyRuntimeOutputLayoutIfNeeded();
        NormalizePreviewLayout();
        SetupPreviewTexture();
        EnsureStreamingPresetUiReferences();
        BindStreamingPresetUi();
        RebuildPresetOptions();
        SelectStreamingPreset(ResolveInitialPresetId(), false);
        // Taking the snapshot after preset selection means the first Update sees no change unless
        // live reframing is enabled.
        StorePreviewTuningValues();
    }

    private void NormalizeRuntimeSceneDefaults()
    {
        if (string.IsNullOrWhiteSpace(runtimeOutputSceneName))
            runtimeOutputSceneName = DefaultRuntimeOutputSceneName;
    }

    private void NormalizeShortVideoAutoPlaybackDefaults()
    {
        // Auto-playback logging is forced on regardless of the inspector value.
        logShortVideoAutoPlayback = true;
        // Only the exact combination of 30, 60 and 0.45 is replaced, with 12, 24 and 1. Any other
        // combination keeps its values and only passes through the clamps below.
        if (Mathf.Approximately(idleShortVideoMinSeconds, 30f) && Mathf.Approximately(idleShortVideoMaxSeconds, 60f) && Mathf.Approximately(idleShortVideoPlayChance, 0.45f))
        {
            idleShortVideoMinSeconds = 12f;
            idleShortVideoMaxSeconds = 24f;
            idleShortVideoPlayChance = 1f;
        }

        // The maximum is clamped after the minimum so it can never fall below it. For example, min
        // 0.5, max 0.8, chance 1.3 and gap -2 become 1, 1, 1 and 0.
        idleShortVideoMinSeconds = Mathf.Max(1f, idleShortVideoMinSeconds);
        idleShortVideoMaxSeconds = Mathf.Max(idleShortVideoMinSeconds, idleShortVideoMaxSeconds);
        idleShortVideoPlayChance = Mathf.Clamp01(idleShortVideoPlayChance);
        shortVideoMinimumGapSeconds = Mathf.Max(0f, shortVideoMinimumGapSeconds);
    }


    [Header("UI")]
    [SerializeField] private TMP_Text statusText;
    [SerializeField] private TMP_Text characterNameText;
    [SerializeField] private TMP_Text sideStatusText;
    [SerializeField] private Button backButton;

    [Header("UI Visibility")]
    [Tooltip("配信 UI（PreviewFrame 以外）を全非表示にするボタン。Esc キーで復帰する。")]
    [SerializeField] private Button hideUiButton;
    [Tooltip("UI 非表示直後に数秒表示する操作ヒント（Esc で戻せる旨）。CanvasGroup でフェードする。")]
    [SerializeField] private CanvasGroup uiHideHintGroup;

    [Header("VTuber Drivers")]
    [SerializeField] private RM_MicrophoneLipSyncDriver microphoneLipSyncDriver;
    [SerializeField] private RM_VtuberContextDriver vtuberContextDriver;

    private void EnsureVtuberDrivers()
    {
        // When auto-adding is off, the inspector references are used as they are, and the context
        // driver is not linked to this component or the body motion controller.
        if (!autoAddVtuberDrivers)
            return;

        var audioSource = GetComponent<AudioSource>();
        if (audioSource == null)
            audioSource = gameObject.AddComponent<AudioSource>();
        // The AudioSource is reused if one exists, otherwise it is added. In both cases it is set
        // not to play on its own at startup.
        audioSource.playOnAwake = false;

        // Each driver comes from the inspector reference first, then from a component on this
        // GameObject, and is added only if neither exists.
        if (microphoneLipSyncDriver == null)
        {
            microphoneLipSyncDriver = GetComponent<RM_MicrophoneLipSyncDriver>();
            if (microphoneLipSyncDriver == null)
                microphoneLipSyncDriver = gameObject.AddComponent<RM_MicrophoneLipSyncDriver>();
        }

        if (vtuberContextDriver == null)
        {
            vtuberContextDriver = GetComponent<RM_VtuberContextDriver>();
            if (vtuberContextDriver == null)
                vtuberContextDriver = gameObject.AddComponent<RM_VtuberContextDriver>();
        }

        if (vtuberContextDriver != null)
        {
            vtuberContextDriver.SetStreamingUi(this);
            vtuberContextDriver.SetBodyMotion(bodyMotionController);
        }
    }

    private void Update()
    {
        // Both key checks run only in play mode. The restore key is checked only while the
        // streaming UI is hidden.
        if (Application.isPlaying && IsOverlayPlayKeyDown())
            PlayChromaVideoOverlay();

        if (Application.isPlaying && _isStreamingUiHidden && IsUiRestoreKeyDown())
            ShowStreamingUi();

        // The crossfade and hint fade advance every frame, even when no character is loaded,
        // because they sit before the early return below.
        UpdateVideoOverlayEndCrossfade();
        UpdateUiHideHintFade();

        if (_videoOverlayImage != null && _videoOverlayImage.gameObject.activeSelf)
            UpdateVideoOverlayMaterial();

        // 外部プレビューマウントに埋め込まれた時は操作パネル(親)サイズから fit 寸法を割り出す。
        // コルーチンの代わりに Update で動的に追従(後から描画が立ち上がるケースにも耐える)。
        if (_isExternalPreviewContext && _externalPreviewReadyToRender)
        {
            ApplyExternalPreviewFrameLayout();
        }
        else if (ShouldUseRuntimeOutputLayout())
        {
            ApplyRuntimeOutputFrameLayout();
        }

        // The live preview is forced visible only when no character is loading and no overlay is
        // active or transitioning. In external mode it must also be marked ready.
        if (!_isCharacterLoading && !IsVideoOverlayActiveOrTransitioning())
        {
            // 外部プレビューでは描画準備が整うまでライブプレビューを表示しない。
            if (!_isExternalPreviewContext || _externalPreviewReadyToRender)
                EnsureLivePreviewVisibleForRuntimeTuning();
        }

        // Without a loaded character in play mode, a throttled blocked message is logged and the
        // method stops. Auto-playback and reframing therefore always require a character.
        if (!Application.isPlaying || _loadedCharacter == null)
        {
            if (Application.isPlaying)
            {
                LogShortVideoAutoPlaybackThrottled(
                    $"blocked: loadedCharacter is null. loading={_isCharacterLoading} characterKey={ShortVideoValue(_currentCharacterKey)} preset={ShortVideoValue(_currentPreset?.Id)}");
            }
            return;
        }

        UpdateShortVideoAutoPlayback();

        // Reframing happens every frame when live reframing is enabled; otherwise it happens only
        // after a tuning change, and the snapshot is refreshed right after.
        if (!liveReframePreviewCameraInPlayMode && !HasPreviewTuningChanged())
            return;

        ReframePreviewCamera();
        StorePreviewTuningValues();
    }

    private void OnValidate()
    {
        // Inspector edits reframe immediately, but only during play with a loaded character; in
        // edit mode this does nothing.
        if (!Application.isPlaying || _loadedCharacter == null)
            return;

        ReframePreviewCamera();
        StorePreviewTuningValues();
    }

    void Start()
    {
        // カメラ追従を同じオブジェクトに付けて Configure する（パネルもここで作られる）。
        var webcamMotionCapture = GetComponent<RM_WebcamMotionCapture>();
        if (webcamMotionCapture == null)
            webcamMotionCapture = gameObject.AddComponent<RM_WebcamMotionCapture>();
        webcamMotionCapture.Configure(this);

        if (ShouldLoadPendingCharacterOnStart())
        {
            Debug.Log($"[AITuberStreaming] Start pending character load. scene={gameObject.scene.name}");
            // The load is started with Forget and not awaited, so Start returns before the
            // character is ready.
            LoadPendingCharacterAsync().Forget();
        }
    }

    private void OnEnable()
    {
        // Subscribing to a static event here and unsubscribing in OnDisable keeps a disabled or
        // destroyed component from receiving the notification.
        RM_ChromaKeySettings.GlobalChanged += HandleChromaKeyGlobalChanged;
        ApplyButtonTextStyleToCanvas();
    }

    // パネルインスタンスは非アクティブで実体化されボタン配下のラベルを拾えないため、
    // 有効化された時点で Canvas 全体を走査して値→サイズ/色を適用する。
    private void ApplyButtonTextStyleToCanvas()
    {
        // The search includes inactive parents, so a canvas is found even while parts of the
        // hierarchy are disabled.
        var canvas = GetComponentInParent<Canvas>(true);
        if (canvas != null)
            RM_UiTextAutoSize.ApplyButtonLabelsRecursively(canvas.gameObject);
    }

    private void OnDisable()
    {
        RM_ChromaKeySettings.GlobalChanged -= HandleChromaKeyGlobalChanged;
    }

    private void HandleChromaKeyGlobalChanged()
    {
        // ビデオ再生オーバーレイ All 上書き中はグローバルとは独立にその値を保つ（UI 編集も無視する経路と同じ）。
        if (_videoOverlayChromaValuesForCurrentClip != null)
            return;
        UpdateVideoOverlayMaterial();
    }

    void OnDestroy()
    {
        // The counter is incremented first, before any resource is released.
        _motionVersion++;
        ClearOwnedIdleClip();

        if (_expressionLazyLoadCts != null)
        {
            // The lazy expression load is cancelled before its source is disposed and cleared, so
            // its token is signalled before the source goes away.
            _expressionLazyLoadCts.Cancel();
            _expressionLazyLoadCts.Dispose();
            _expressionLazyLoadCts = null;
        }

        if (backButton != null)
            backButton.onClick.RemoveListener(GoHome);
        if (hideUiButton != null)
            hideUiButton.onClick.RemoveListener(HideStreamingUi);

        UnbindStreamingPresetUi();
        if (bodyMotionController != null)
            bodyMotionController.ClearCharacter();

        // The overlay is stopped before the preview and overlay textures are released.
        StopChromaVideoOverlayImmediate(false);
        ReleasePreviewTexture();
        ReleaseVideoOverlayResources();
        // A static shutdown call, made on every destroy of this component.
        RM_LocalAiProcessManager.ShutdownAll();
    }

    [ContextMenu("Reframe Preview Camera")]
    public void ReframePreviewCamera()
    {
        if (_loadedCharacter == null)
            return;

        // Layout is normalized on every call, but the character frame info is computed only once
        // per cache fill.
        NormalizePreviewLayout();

        if (!_hasCachedCharacterFrameInfo)
        {
            _cachedCharacterFrameInfo = BuildCharacterFrameInfo(_loadedCharacter);
            _hasCachedCharacterFrameInfo = true;
        }

        FrameCameraToCharacter(_cachedCharacterFrameInfo);
    }

    [ContextMenu("Restore Live Preview Camera")]
    public void RestoreLivePreviewCamera()
    {
        // Stopping the overlay immediately comes first; otherwise an active overlay would keep the
        // live preview from being shown and reframed here.
        StopChromaVideoOverlayImmediate(true);
        EnsureLivePreviewVisibleForRuntimeTuning();
        ReframePreviewCamera();
    }

    public RectTransform GetPreviewFrameTransform()
    {
        return GetPreviewFrameRectTransform();
    }

    public void SetSceneCanvasVisible(bool visible)
    {
        // With a valid scene, every canvas under every root object of this component's scene is
        // collected, including inactive ones. Otherwise only canvases under this object are
        // collected.
        var canvases = gameObject.scene.IsValid()
            ? gameObject.scene.GetRootGameObjects().SelectMany(x => x.GetComponentsInChildren<Canvas>(true)).ToArray()
            : GetComponentsInChildren<Canvas>(true);

        foreach (var canvas in canvases)
        {
            if (canvas != null)
                canvas.enabled = visible;
        }
    }

    public void SetSceneAudioListenersEnabled(bool enabled)
    {
        var listeners = gameObject.scene.IsValid()
            ? gameObject.scene.GetRootGameObjects().SelectMany(x => x.GetComponentsInChildren<AudioListener>(true)).ToArray()
            : GetComponentsInChildren<AudioListener>(true);

        foreach (var listener in listeners)
        {
            if (listener != null)
                listener.enabled = enabled;
        }
    }

    public void SetSceneEventSystemsEnabled(bool enabled)
    {
        var systems = gameObject.scene.IsValid()
            ? gameObject.scene.GetRootGameObjects().SelectMany(x => x.GetComponentsInChildren<UnityEngine.EventSystems.EventSystem>(true)).ToArray()
            : GetComponentsInChildren<UnityEngine.EventSystems.EventSystem>(true);

        foreach (var system in systems)
        {
            if (system != null)
                system.enabled = enabled;
        }
    }

    /// <summary>
    /// 外部プレビュー用に、プレビューカメラとライブプレビュー画像の描画を切り替える。
    /// </summary>
    private void SetExternalPreviewRenderingEnabled(bool enabled)
    {
        // Only the camera and the RawImage component are toggled. Their GameObjects keep their
        // active state.
        if (previewCamera != null)
            previewCamera.enabled = enabled;
        if (livePreviewImage != null)
            livePreviewImage.enabled = enabled;
    }

    public void BeginExternalPreviewLoading()
    {
        // The webcam capture releases the character before the hidden state is set up, so it stops
        // acting on a character that is about to be hidden.
        var webcamMotionCapture = GetComponent<RM_WebcamMotionCapture>();
        if (webcamMotionCapture != null)
            webcamMotionCapture.ReleaseCharacter();
        _isExternalPreviewContext = true;
        // Clearing the ready flag stops Update from re-showing the live preview until embedding or
        // a refresh sets it again.
        _externalPreviewReadyToRender = false;
        SetSceneCanvasVisible(false);
        SetSceneAudioListenersEnabled(false);
        SetSceneEventSystemsEnabled(false);
        SetExternalPreviewRenderingEnabled(false);
        SuppressLocalAiEngineAutoPrepare();
        SuppressMicrophoneLipSync();
        if (_loadedCharacter != null)
            SetRenderersEnabled(_loadedCharacter, false);
    }

    private void SuppressMicrophoneLipSync()
    {
        // Unlike EnsureVtuberDrivers, this creates the driver even when auto-adding is off, so the
        // microphone can always be switched off.
        if (microphoneLipSyncDriver == null)
        {
            microphoneLipSyncDriver = GetComponent<RM_MicrophoneLipSyncDriver>();
            if (microphoneLipSyncDriver == null)
                microphoneLipSyncDriver = gameObject.AddComponent<RM_MicrophoneLipSyncDriver>();
        }
        microphoneLipSyncDriver.SetMicEnabled(false);
    }

    // 外部プレビュー中は同じオブジェクト上のローカル AI エンジン（Whisper / llama）を無効化する。
    private void SuppressLocalAiEngineAutoPrepare()
    {
        // Only speech and language components on this same GameObject are disabled; components
        // elsewhere are left running.
        var whisper = GetComponent<RM_WhisperServerSpeechToText>();
        if (whisper != null)
            whisper.enabled = false;

        var llama = GetComponent<RM_LlamaServerLanguageModel>();
        if (llama != null)
            llama.enabled = false;
    }

    public void PrepareForExternalPreviewEmbedding()
    {
        _isExternalPreviewContext = true;
        SetSceneCanvasVisible(false);
        SetSceneAudioListenersEnabled(false);
        SetSceneEventSystemsEnabled(false);

        // The frame's parent is captured as the mount before the fit is applied, so the fit layout
        // recognizes it on this call and in later Updates.
        RectTransform previewFrame = GetPreviewFrameRectTransform();
        _externalPreviewMount = previewFrame != null ? previewFrame.parent as RectTransform : null;
        NormalizePreviewLayout();

        ApplyExternalPreviewFrameLayout();
        _externalPreviewReadyToRender = true;

        EnsureLivePreviewVisibleForRuntimeTuning();

        // The runtime output layout is applied only when the frame is not under a canvas from
        // another scene. This keeps an embedded frame from being resized by this scene's own
        // layout rules.
        if (!IsPreviewFrameAttachedToExternalCanvas())
            ApplyRuntimeOutputLayoutIfNeeded();

        if (_loadedCharacter != null)
            SetRenderersEnabled(_loadedCharacter, true);
    }

    public void RefreshExternalPreviewRender()
    {
        if (_loadedCharacter != null)
            SetRenderersEnabled(_loadedCharacter, true);

        _externalPreviewReadyToRender = true;
        ApplyExternalPreviewFrameLayout();
        EnsureLivePreviewVisibleForRuntimeTuning();
        // The explicit Render draws a frame right away rather than on the camera's next scheduled
        // render. It is skipped while the camera is disabled.
        if (previewCamera != null && previewCamera.enabled)
            previewCamera.Render();
    }

    public async UniTask<bool> InitializeFromPendingCharacterForExternalPreviewAsync()
    {
        // Entering loading mode first keeps everything hidden during the load. The result of the
        // core load is returned unchanged.
        BeginExternalPreviewLoading();
        return await LoadPendingCharacterCoreAsync(true);
    }

    private bool IsPreviewFrameAttachedToExternalCanvas()
    {
        RectTransform previewFrame = GetPreviewFrameRectTransform();
        if (previewFrame == null)
            return false;

        Canvas parentCanvas = previewFrame.GetComponentInParent<Canvas>(true);
        if (parentCanvas == null || !gameObject.scene.IsValid() || !parentCanvas.gameObject.scene.IsValid())
            return false;

        // The result is true only when the preview frame's nearest canvas, including inactive
        // ones, belongs to a different valid scene. For example, a frame reparented under another
        // loaded scene's canvas is true, while one under its own scene's canvas is false.
        return !string.Equals(parentCanvas.gameObject.scene.path, gameObject.scene.path, StringComparison.Ordinal);
    }

    /// <summary>
    /// Update calls this every frame while embedded and ready, so the fit follows parent size
    /// changes even when rendering starts late.
    /// </summary>
    private void ApplyExternalPreviewFrameLayout()
    {
        RectTransform previewFrame = GetPreviewFrameRectTransform();
        if (previewFrame == null)
            return;

        // 親が外部マウント、または別シーンの Canvas 配下にある時だけ fit 寸法を適用する。
        var directParent = previewFrame.parent as RectTransform;
        // A frame whose parent is not a RectTransform is left untouched.
        if (directParent == null)
            return;
        bool parentIsExternalCanvasMount =
            _externalPreviewMount != null && directParent == _externalPreviewMount;
        if (!parentIsExternalCanvasMount &&
            !IsPreviewFrameAttachedToExternalCanvas())
            return;

        ApplyPreviewFrameFitLayout(previewFrame, directParent);
        LogPreviewFrameFitOnce(previewFrame, directParent, parentIsExternalCanvasMount);
    }
}
