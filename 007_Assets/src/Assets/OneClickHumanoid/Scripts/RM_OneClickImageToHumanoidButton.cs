/*
 * Turns a picked image into a posed, face-patched character in the scene. A run saves the chosen
 * image, plus optional left, back and right views, in a persisted one-click checkpoint. It then
 * creates or resumes a backend generation job, waits on its progress, and stores the finished
 * character. Its generated and rigged model files go to LoadAndFinalizeCharacterAsync, which loads
 * them, moves textures across, renames bones and sets up previews. The checkpoint is rewritten
 * after each meaningful step so an interrupted run can continue, and it is cleared once a load
 * finishes. _isRunning blocks overlapping runs, loads and input changes, and _previewVersion lets
 * stale animation loops notice that a newer model replaced theirs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using MeshyTypes = RuntimeMeshy.MeshyTypes;
using SFB;
using TMPro;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.UI;

/// <summary>
/// Image → Meshy i2i → Image-to-3D → Rigging → (任意) Export & Merge
/// UI Button(Run) で動く最新版（独自シリアライズ無し／UIボタンから起動）
/// </summary>
public class RM_OneClickImageToHumanoidButton : MonoBehaviour
{
    /// <summary>
    /// Stage names are written into the saved checkpoint and compared back as strings. Renaming a
    /// value would leave checkpoints already saved under the old text unmatched, and
    /// LoadResumableCheckpoint and NormalizeCheckpointForResume use them to decide where a run
    /// resumes.
    /// </summary>
    private const string StageInputSelected = "INPUT_SELECTED";
    private const string StageCharacterSheetReady = "CHARACTER_SHEET_READY";
    private const string StageBaseModelQueued = "BASE_MODEL_QUEUED";
    private const string StageBaseModelReady = "BASE_MODEL_READY";
    private const string StageRiggingQueued = "RIGGING_QUEUED";
    private const string StageRiggedReady = "RIGGED_READY";
    /// <summary>
    /// Relative folder handed to RM_RuntimeImageIO.EnsureDirectory. Isolated character images and
    /// turnaround sheets are written here, together with their opaque and square-padded copies.
    /// </summary>
    private const string CharacterSheetsSubDirectory = "meshy/character_sheets";
    /// <summary>
    /// Shader.Find name tried first by FindPreviewUnlitShader, after the RM_RuntimePreviewUnlit
    /// resource. When it is missing or unsupported the search falls through to the generic unlit
    /// candidates.
    /// </summary>
    private const string RuntimePreviewUnlitShaderName = "Origin/RuntimePreviewUnlit";
    /// <summary>
    /// Denominator of the "工程 n/7" status text. SetLocalGenerationStageProgress clamps every stage
    /// index into 1..7, so stage 7 is the model load inside LoadAndFinalizeCharacterAsync.
    /// </summary>
    private const int LocalGenerationTotalStages = 7;
    /// <summary>
    /// Used by BuildCurrentGenOptions whenever the inspector prompt is blank or whitespace, so a
    /// cleared prompt field still sends a full generation prompt.
    /// </summary>
    private const string DefaultCleanAnimeModelPrompt =
        "Create a clean anime-style full-body 3D character model from the reference images. " +
        "Preserve the original character identity, silhouette, proportions, outfit layout, hair colors, eye colors, accessory colors, and all visible design motifs. " +
        "Keep the albedo texture clean, bright, saturated, and faithful to the reference. " +
        "Do not add dirt, grime, gray stains, weathering, muddy gradients, smoky shading, transparent clothing, see-through sleeves, unwanted holes, or extra dark occlusion. " +
        "Keep black clothing solid opaque black and white clothing clean white. " +
        "Use flat stylized game-character materials rather than realistic dirty PBR materials. " +
        "Keep the body in a neutral A-pose with arms hanging alongside the torso, not reaching forward.";

    #region UI/DI

    /// <summary>
    /// Both OnClick_Run and OnClick_ResumeExpressions stop with a status message when this is
    /// unassigned. It is also handed to the face patch and to the direct image, model and rigging
    /// task calls.
    /// </summary>
    [Header("Settings")]
    [SerializeField] private RM_MeshySettings settings;

    /// <summary>
    /// Every UI reference below may stay unassigned. SetProgress and SetStatus skip null text
    /// fields, and missing buttons are null-checked wherever their interactable state is toggled.
    /// </summary>
    [Header("UI(Optional)")]
    [SerializeField] private TextMeshProUGUI progressText;
    [SerializeField] private TextMeshProUGUI statusText;
    /// <summary>
    /// Wired to OnClick_Run in Awake. Its Canvas is a fallback host for the runtime expression
    /// panel, and its RectTransform is the template for the generated resume button.
    /// </summary>
    [SerializeField] private Button runButton;
    /// <summary>
    /// When this is left empty and allowRuntimeFallbackUi is on, Awake builds a substitute button
    /// below runButton and keeps it in _runtimeResumeButton.
    /// </summary>
    [SerializeField] private Button resumeExpressionsButton;
    /// <summary>
    /// Container for the per-expression buttons. When null, EnsureRuntimeExpressionPanel creates a
    /// panel under the first Canvas it can find, and existing children are destroyed on every
    /// rebuild.
    /// </summary>
    [SerializeField] private RectTransform expressionUiRoot;

    [Header("Spawn")]
    [SerializeField] private Transform spawnParent;     // optional parent for instantiated model
    /// <summary>
    /// Handed to the bone renamer and used for the preview animation; when it is null,
    /// TryAttachPreviewAnimator only logs a warning and the model stays static. Its clip count
    /// picks the preview mode: one clip plays through a PlayableGraph, more than one runs the
    /// controller with arm correction.
    /// </summary>
    [SerializeField] private RuntimeAnimatorController animatorController; // AnimatorController
    /// <summary>
    /// When on, the arm bone diagnostics string is logged right after an animator is attached.
    /// </summary>
    [SerializeField] private bool logPoseDiagnostics = false;

    /// <summary>
    /// Character height sent to the backend job creation and to rigging start calls.
    /// </summary>
    [SerializeField] private float rigHeightMeters = 1.7f;
    /// <summary>
    /// Checked with RM_AituberBodyMode.IsBust. A bust body mode disables the direct-source shortcut
    /// in RunCloudGenerationPipelineAsync, even for pre-padded input files.
    /// </summary>
    public string BodyMode { get; set; } = "full";
    public string GenerationMode { get; set; } = "standard";

    /// <summary>
    /// Forwarded unchanged to CreateGenerationJobAsync; nothing in this component computes or
    /// checks it.
    /// </summary>
    public int ExpectedGenerationPointCost { get; set; } = 0;

    [Header("Export/Merge")]
    [SerializeField] private bool exportMergedGlb = false;

    [Header("3D Generation Options")]
    [SerializeField] private string prompt = "";
    [SerializeField] private bool shouldTexture = true;
    /// <summary>
    /// A blank value falls back to "standard" in BuildCurrentGenOptions.
    /// </summary>
    [SerializeField] private string modelType = "standard";
    [SerializeField] private int targetPolycount = 60000;

    [Header("Character Sheet (Meshy Image-to-Image)")]
    [SerializeField] private bool generateCharacterSheet = true;
    [SerializeField] private bool generateIsolatedCharacterImage = true;
    [SerializeField] private bool requireCharacterSheetFor3D = true;
    [SerializeField] private bool useMultiImageTo3D = true;
    [SerializeField] private bool saveIntermediateImages = true;
    /// <summary>
    /// Controls alpha flattening of downloaded isolated and turnaround images through
    /// TrySaveOpaqueCharacterSheet. When that save fails, the unflattened download is kept.
    /// </summary>
    [SerializeField] private bool flattenCharacterSheetAlpha = true;
    /// <summary>
    /// Square-pads the image before single-image upload and each turnaround image after download.
    /// If padding fails, the unpadded path is used.
    /// </summary>
    [SerializeField] private bool padMeshyInputImagesToSquare = true;
    /// <summary>
    /// Backdrop colour composited under transparent pixels when sheets are flattened.
    /// </summary>
    [SerializeField] private Color characterSheetOpaqueBackground = Color.white;
    /// <summary>
    /// Padding colour for CreateSquarePaddedTexture. Its alpha is ignored because the padded
    /// texture is forced fully opaque.
    /// </summary>
    [SerializeField] private Color meshyInputPaddingBackground = Color.white;
    /// <summary>
    /// Model name passed both to the backend job and to the direct image-to-image calls.
    /// </summary>
    [SerializeField] private string characterSheetAiModel = "nano-banana-pro";
    /// <summary>
    /// Sent to the backend as the isolation prompt unless the direct-source shortcut applies; in
    /// that case an empty string is sent. It is also the prompt of the direct isolation request.
    /// </summary>
    [TextArea(3, 6)]
    [SerializeField]
    private string isolatedCharacterPrompt =
        "Extract only the main full-body character from the reference image for use as a 3D modeling source. " +
        "Preserve the exact same character identity, anime style, face, hairstyle, outfit, accessories, colors, proportions, and visible design details. " +
        "Remove the stage, room, props, icons, UI symbols, lighting effects, text, scenery, speakers, microphone stands, background decorations, and all non-character elements. " +
        "Keep handheld character accessories only if they are clearly part of the character design. " +
        "If the reference character is in a dynamic pose, re-pose it into a neutral standing pose with arms hanging straight down alongside the body before extraction. " +
        "Place the complete character centered on a plain opaque white or very light gray studio background, with no transparency, no shadow outside the character silhouette, no gradient, and no invented elements. " +
        "Keep the full body visible from head to feet with clean readable edges.";
    /// <summary>
    /// Used for the direct turnaround image-to-image request and sent to the backend job. It is
    /// replaced by an empty string when the input is already a square-padded upload image.
    /// </summary>
    [TextArea(3, 6)]
    [SerializeField]
    private string characterSheetPrompt =
        "Create three separate clean orthographic full-body character reference views for multi-image 3D modeling: front, side, and back. " +
        "Each generated image must contain exactly one complete character view, not a collage, grid, turnaround sheet, contact sheet, or multiple characters in one image. " +
        "Use a strict neutral 3D modeling A-pose: arms straight and held about 35 degrees away from the torso, elbows relaxed but not bent, wrists neutral, fingers together and extended, palms facing slightly downward, closed mouth, neutral expression, symmetrical face. " +
        "Keep clear visible gaps between arms, sleeves, torso, skirt, hair, ribbons, and hanging accessories. " +
        "Preserve the exact same character identity, proportions, outfit layout, fabric colors, hairstyle, accessories, line art style, and silhouette from the reference image. " +
        "Preserve white clothing as clean white fabric with only very light pastel cel-shading; never turn white clothing gray, black, metallic, smoky, dirty, glossy, leather-like, or shadow-stained. " +
        "Preserve black clothing only where the reference actually has black or dark material. " +
        "Use flat, even studio lighting and a pure white opaque background. " +
        "No black background, no dark spill, no gradient, no transparent background, no cropped neighbor views, and no side bands.";

    /// <summary>
    /// Only consulted in Awake, and only when resumeExpressionsButton is unassigned.
    /// </summary>
    [SerializeField] private bool allowRuntimeFallbackUi = true;
    /// <summary>
    /// True selects LoadLocalGlbViaGltfAssetAsync with a 120 second timeout, false selects
    /// LoadLocalGlbAsync. The same choice applies to the rigged GLB and to the generated GLB.
    /// </summary>
    [SerializeField] private bool safeLoad = true; // GLB読み込み時に安全モードで保護
    /// <summary>
    /// Ignored for characters whose appearanceRestoredVersion is above zero, so a restored look is
    /// never overwritten by generated textures.
    /// </summary>
    [SerializeField] private bool transferGeneratedMaterials = true; // generated側(image→3D)のテクスチャ付きマテリアルをrigged側へ移す
    /// <summary>
    /// When no material could be switched to the preview shader,
    /// RM_MeshyMaterialTransfer.ApplyFlatUnlitLook is tried instead.
    /// </summary>
    [SerializeField] private bool useGltfUnlitPreviewShader = true; // glTF material をプレビュー用 Unlit shader へ寄せる
    /// <summary>
    /// Assigned as localPosition at the very end of a successful load, so it overrides whatever
    /// placement the loader produced.
    /// </summary>
    [SerializeField] private Vector3 spawnedCharacterLocalOffset = new Vector3(100f, 0f, 0f); // スポーン位置

    [Header("FBX Persistence")]
    [SerializeField] private bool autoDownloadRiggedFbx = true;
    [SerializeField] private bool autoDownloadWalkingFbx = true;

    [Header("Humanoid Apply")]
    [SerializeField] private bool renameBones = true;
    /// <summary>
    /// Only takes effect when pauseAnimatorForExpressionTesting is off; with pausing on, no preview
    /// animator is attached at all.
    /// </summary>
    [SerializeField] private bool applyAnimatorAfterRename = true;
    [SerializeField] private bool applyRootMotion = true;
    /// <summary>
    /// Animators are paused only when createFacePatch is also on, but this flag alone still stops
    /// the preview animator from being attached.
    /// </summary>
    [SerializeField] private bool pauseAnimatorForExpressionTesting = true;
    /// <summary>
    /// Rotates the upper arms toward a fixed A-pose after materials are set and before the face
    /// patch is built.
    /// </summary>
    [SerializeField] private bool forceAPoseForPreview = true;

    [Header("Animation Preview")]
    [SerializeField] private bool useRuntimeArmPoseCorrector = true;
    [SerializeField, Range(0f, 1f)] private float shoulderCorrectionBlend = 0.12f;
    [SerializeField, Range(0f, 1f)] private float upperArmCorrectionBlend = 0.65f;
    [SerializeField, Range(0f, 1f)] private float lowerArmCorrectionBlend = 0.10f;
    /// <summary>
    /// Float parameter written by SetAnimatorSpeed. It is silently ignored when the animator has no
    /// parameter of exactly this name.
    /// </summary>
    [SerializeField] private string animatorSpeedParameter = "SpeedMultiplyer";
    /// <summary>
    /// Starts StartPreviewLoop only for controllers with more than one clip, and only when the
    /// animator has a parameter literally named SpeedMultiplyer.
    /// </summary>
    [SerializeField] private bool autoPreviewMotion = true;
    /// <summary>
    /// Lengths of the idle half (speed 0) and the walk half (walkSpeedValue) of each preview loop
    /// cycle.
    /// </summary>
    [SerializeField] private float idleSeconds = 2f;
    [SerializeField] private float walkSeconds = 3f;
    [SerializeField] private float walkSpeedValue = 1f;
    /// <summary>
    /// Makes Update wrap the single-clip playable back toward the start once its time reaches the
    /// clip duration.
    /// </summary>
    [SerializeField] private bool loopSingleClipPreview = true;
    /// <summary>
    /// Allows TrySyncCreatedCharacterToCloudAsync to upload. Bundled presets are never uploaded,
    /// whatever this says.
    /// </summary>
    [SerializeField] private bool syncCreatedCharactersToCloud = true;
    /// <summary>
    /// Mirrors the last text given to SetStatus, for callers that read it instead of subscribing to
    /// StatusChanged.
    /// </summary>
    public string LastStatus { get; private set; } = string.Empty;
    /// <summary>
    /// Set when the image check rejects the source and cleared at the start of OnClick_Run; callers
    /// read it after a run to learn why it stopped.
    /// </summary>
    public RM_SourceImageRejectedException LastSourceImageRejection { get; private set; }
    /// <summary>
    /// Set by AbortLoad. It is true only for aborts a retry cannot fix: a rig with no renderable
    /// mesh, or textures still missing after the post-rename transfer.
    /// </summary>
    public bool LastCharacterLoadNeedsSupport { get; private set; }
    /// <summary>
    /// Set when the backend wait ends in a pause instead of a result. SetRunning(true) resets it
    /// for the next run.
    /// </summary>
    public bool LastGenerationPaused { get; private set; }

    [Header("Face Patch")]
    [SerializeField] private bool createFacePatch = true;
    /// <summary>
    /// Neutral capture also needs the per-call flag of LoadAndFinalizeCharacterAsync, so loads of
    /// saved characters skip it.
    /// </summary>
    [SerializeField] private bool autoCaptureNeutralFace = true;
    /// <summary>
    /// Lip-sync variants also need a checkpoint and the per-call flag, so only runs that carry a
    /// checkpoint produce them.
    /// </summary>
    [SerializeField] private bool autoGenerateLipSyncVariantsOnComplete = true;
    [SerializeField] private bool buildExpressionButtons = true;
    #endregion

    #region Events
    /// <summary>
    /// Raised once per successful load, after the offset is applied and before the checkpoint is
    /// cleared. Handler exceptions are logged and do not fail the load.
    /// </summary>
    public event Action<GameObject> CharacterReady;
    public GameObject SpawnedCharacter => _spawned;
    public RM_FacePatchController CurrentFacePatch => _facePatch;
    /// <summary>
    /// Set before loading starts, so these paths name the requested files even when that load later
    /// aborts.
    /// </summary>
    public string CurrentRiggedModelPath => _currentRigGlbPath;
    public string CurrentGeneratedModelPath => _currentGenGlbPath;
    public string CurrentMergedModelPath => _currentMergedGlbPath;
    public Animator CurrentAnimator => _previewAnimator;
    public RM_MeshySettings Settings => settings;
    /// <summary>
    /// RunningChanged is raised only when _isRunning actually changes, from SetRunning.
    /// </summary>
    public bool IsRunning => _isRunning;
    public event Action<bool> RunningChanged;
    public event Action<float> ProgressChanged;
    public event Action<string> StatusChanged;

    /// <summary>
    /// Prefers the inspector asset and otherwise loads the shared settings asset. Returns null when
    /// neither exists, which makes PrecheckSelectedInputImageAsync skip its check.
    /// </summary>
    public RM_CloudStreamingApiConfig BuildCloudApiConfig()
    {
        var asset = cloudStreamingSettings != null ? cloudStreamingSettings : RM_CloudStreamingSettings.Load();
        return asset != null ? asset.BuildApiConfig() : null;
    }

    /// <summary>
    /// A backend job checkpoint counts as a selected input even when its image file is gone,
    /// because the job was already created. Reading through LoadResumableCheckpoint also deletes a
    /// later-stage checkpoint whose image file has disappeared.
    /// </summary>
    public bool HasSelectedInputCheckpoint()
    {
        var ck = LoadResumableCheckpoint();
        return IsCloudGenerationCheckpoint(ck) || (ck != null && !string.IsNullOrWhiteSpace(ck.imagePath) && File.Exists(ck.imagePath));
    }

    /// <summary>
    /// Returns an empty string, not null, when no usable checkpoint exists.
    /// </summary>
    public string GetSelectedInputImagePath()
    {
        var ck = LoadResumableCheckpoint();
        return ck != null ? ck.imagePath : string.Empty;
    }

    /// <summary>
    /// Reads the raw checkpoint rather than LoadResumableCheckpoint, so nothing is cleared or
    /// normalized here. The array always has four slots, with null for missing views.
    /// </summary>
    public string[] GetSelectedInputViewPaths()
    {
        // Index order: [front, left, back, right].
        var ck = RM_MeshySave.GetOneClickCheckpoint();
        return new[]
        {
            ck != null ? ck.imagePath : null,
            ck != null ? ck.leftImagePath : null,
            ck != null ? ck.backImagePath : null,
            ck != null ? ck.rightImagePath : null,
        };
    }

    /// <summary>
    /// Replaces one view of the selection: 0 front, 1 left, 2 back, 3 right. A null or empty path
    /// clears that view. The rebuilt checkpoint keeps only the four image paths and starts again at
    /// INPUT_SELECTED, so any job id or intermediate result in the old checkpoint is dropped.
    /// </summary>
    public bool AdoptInputView(int view, string path)
    {
        // Refuses while a run is active, for view numbers outside 0..3, and for a non-empty path
        // that does not exist; the file check is skipped for an empty path.
        if (_isRunning || view < 0 || view > 3 || (!string.IsNullOrEmpty(path) && !File.Exists(path)))
        {
            return false;
        }

        var current = RM_MeshySave.GetOneClickCheckpoint();
        var checkpoint = new RM_MeshySave.OneClickCheckpoint
        {
            stage = StageInputSelected,
            imagePath = current?.imagePath,
            leftImagePath = current?.leftImagePath,
            backImagePath = current?.backImagePath,
            rightImagePath = current?.rightImagePath,
        };
        // Example: AdoptInputView(2, path) keeps front, left and right from the current checkpoint
        // and replaces only backImagePath.
        switch (view)
        {
            case 0: checkpoint.imagePath = path; break;
            case 1: checkpoint.leftImagePath = path; break;
            case 2: checkpoint.backImagePath = path; break;
            case 3: checkpoint.rightImagePath = path; break;
        }

        SaveCheckpoint(checkpoint);
        return true;
    }

    public bool HasCloudGenerationCheckpoint()
    {
        return IsCloudGenerationCheckpoint(LoadResumableCheckpoint());
    }

    public string GetCloudGenerationCheckpointJobId()
    {
        var ck = LoadResumableCheckpoint();
        return IsCloudGenerationCheckpoint(ck) ? ck.generationTaskId : string.Empty;
    }
    #endregion

    #region Unity Lifecycle
    /// <summary>
    /// Listeners are wired once here. A fallback resume button is created only when no resume
    /// button was assigned and runtime fallback UI is allowed.
    /// </summary>
    public void Awake()
    {
        if (runButton != null)
            runButton.onClick.AddListener(OnClick_Run);
        if (resumeExpressionsButton != null)
            resumeExpressionsButton.onClick.AddListener(OnClick_ResumeExpressions);
        else if (allowRuntimeFallbackUi)
            EnsureRuntimeResumeButton();
    }

    /// <summary>
    /// Advances the single-clip preview graph by hand. StartSingleClipPreview puts the graph in
    /// manual time mode, so without this call the clip would never move.
    /// </summary>
    void Update()
    {
        if (!_singleClipPreviewGraph.IsValid())
        {
            return;
        }

        _singleClipPreviewGraph.Evaluate(Time.deltaTime);

        if (loopSingleClipPreview && !_singleClipPreviewPlayable.IsNull())
        {
            var duration = _singleClipPreviewPlayable.GetDuration();
            // Wraps the overshoot instead of resetting to zero: with duration 1.20 s and time 1.25
            // s, play continues at 0.05 s. Evaluate(0) then applies the wrapped pose without
            // advancing time.
            if (duration > 0 && _singleClipPreviewPlayable.GetTime() >= duration)
            {
                _singleClipPreviewPlayable.SetTime(_singleClipPreviewPlayable.GetTime() % duration);
                _singleClipPreviewGraph.Evaluate(0f);
            }
        }
    }
    #endregion

    /// <summary>
    /// Loads a saved character without generating. Returns false at once while another run is
    /// active, when the record is null, or when its rigged file is missing; otherwise success is
    /// judged by whether a model ended up spawned.
    /// </summary>
    public async UniTask<bool> LoadCreatedCharacterAsync(
        RM_MeshySave.CreatedCharacter createdCharacter,
        CancellationToken externalCt = default)
    {
        if (_isRunning)
            return false;

        LastCharacterLoadNeedsSupport = false;

        if (createdCharacter == null)
        {
            SetStatus(RM_Loc.T("ロード対象のモデルがありません"));
            return false;
        }

        var riggedPath = createdCharacter.rigged;
        if (string.IsNullOrWhiteSpace(riggedPath) || !File.Exists(riggedPath))
        {
            SetStatus(RM_Loc.T("選択した rigged モデルが見つかりません"));
            return false;
        }

        SetRunning(true);
        var hostButton = GetComponent<Button>();
        // Remembered states default to true when a button is absent. The finally block writes them
        // back, so the load leaves the buttons as it found them.
        var prevHostInteractable = hostButton == null || hostButton.interactable;
        var prevRunInteractable = runButton == null || runButton.interactable;
        // One remembered state covers both the assigned resume button and the runtime-built one,
        // and it is restored to whichever exists.
        var prevResumeInteractable = resumeExpressionsButton != null
            ? resumeExpressionsButton.interactable
            : (_runtimeResumeButton == null || _runtimeResumeButton.interactable);
        if (hostButton != null) hostButton.interactable = false;
        if (runButton != null) runButton.interactable = false;
        if (resumeExpressionsButton != null) resumeExpressionsButton.interactable = false;
        if (_runtimeResumeButton != null) _runtimeResumeButton.interactable = false;

        // Cancels when this component is destroyed or when the caller's token fires; the linked
        // source is disposed when the method returns.
        using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(this.GetCancellationTokenOnDestroy(), externalCt);
        var ct = linkedCts.Token;

        try
        {
            SetStatus(RM_Loc.T("保存済みモデルをロード..."));
            // No checkpoint and no basic animation URL are passed, so nothing is written to a
            // checkpoint and no thumbnail is made from an input image. Cloud sync, neutral capture
            // and lip-sync generation are all switched off.
            await LoadAndFinalizeCharacterAsync(
                ExtractIdFromPath(createdCharacter.gen),
                createdCharacter.gen,
                ExtractIdFromPath(createdCharacter.rigged),
                createdCharacter.rigged,
                null,
                null,
                ct,
                createdCharacter,
                syncToCloud: false,
                autoCaptureFacePatchNow: false,
                autoGenerateLipSyncVariantsNow: false);
            // LoadAndFinalizeCharacterAsync reports load failures and aborts through status text
            // rather than exceptions, and clears _spawned on abort. Checking _spawned is how this
            // method learns the outcome.
            return _spawned != null;
        }
        catch (OperationCanceledException)
        {
            SetStatus(RM_Loc.T("キャンセル"));
            return false;
        }
        catch (Exception ex)
        {
            SetStatus(RM_Loc.T("ロード失敗: {0}", ex.Message));
            UnityEngine.Debug.LogException(ex);
            return false;
        }
        finally
        {
            SetRunning(false);
            // Clears the stage fields that SetLocalGenerationStageProgress filled during the load.
            ClearLocalGenerationStage();
            if (hostButton != null) hostButton.interactable = prevHostInteractable;
            if (runButton != null) runButton.interactable = prevRunInteractable;
            if (resumeExpressionsButton != null) resumeExpressionsButton.interactable = prevResumeInteractable;
            if (_runtimeResumeButton != null) _runtimeResumeButton.interactable = prevResumeInteractable;
        }
    }

    #region Run / Resume / Pipeline

    /// <summary>
    /// Entry point for the Run button. Because it is async void, every exception is caught here. It
    /// reuses a resumable checkpoint when one exists, otherwise asks for an image, then hands off
    /// to the backend pipeline.
    /// </summary>
    public async void OnClick_Run()
    {
        if (_isRunning) return;

        SetRunning(true);
        var hostButton = GetComponent<Button>();
        // Only the host button's previous state is remembered; runButton is set back to
        // interactable in finally whatever its earlier state.
        var prevInteractable = hostButton == null || hostButton.interactable;

        if (hostButton != null) hostButton.interactable = false;
        if (runButton != null) runButton.interactable = false;

        // Only destruction of this component cancels a run.
        var ct = this.GetCancellationTokenOnDestroy();
        RM_MeshySave.OneClickCheckpoint checkpoint = null;
        // Results of the previous run are reset so callers never read a stale rejection, support
        // flag or pause flag.
        LastSourceImageRejection = null;
        LastCharacterLoadNeedsSupport = false;
        LastGenerationPaused = false;

        try
        {
            ClearLocalGenerationStage();
            if (settings == null)
            {
                SetStatus(RM_Loc.T("画像生成の設定が未割当です"));
                return;
            }

            RM_RuntimeUiSupport.LogRuntimeCodecSupport("OneClick");
            // May return a backend job checkpoint, an INPUT_SELECTED checkpoint, or a later-stage
            // one normalized to the files that still exist. A later-stage checkpoint whose image
            // is missing is cleared instead.
            checkpoint = LoadResumableCheckpoint();
            if (checkpoint != null)
            {
                SetStatus(RM_Loc.T("中断データを検出。続きから再開..."));
            }

            // Options are rebuilt from the inspector on every run, so changes made between runs
            // apply to the next job.
            MeshyTypes.RM_MeshyCreateOptions genOptions = BuildCurrentGenOptions();
            if (checkpoint == null)
            {
                // clearExisting is false, but the picked file is saved as a new checkpoint over
                // the old one. Null means the dialog was cancelled.
                checkpoint = await SelectInputImageCheckpointAsync(clearExisting: false);
                if (checkpoint == null)
                {
                    return; // user cancelled
                }
            }

            await RunCloudGenerationPipelineAsync(checkpoint, genOptions, ct);
        }
        catch (OperationCanceledException)
        {
            SetStatus(RM_Loc.T("キャンセル"));
        }
        catch (RM_InsufficientPointsException ex)
        {
            SetStatus(RM_Loc.T("ポイントが不足しています"));
            RM_PointWallet.ShowInsufficientPointsGuide(ex);
        }
        catch (RM_ChestBlendUnsupportedCharacterException ex)
        {
            // This rejection is shown as a global popup as well as status text, and the checkpoint
            // is left unchanged.
            RM_Telemetry.TrackWarning("app.job.rejected_chest_blend_character");
            SetStatus(RM_ChestBlendUnsupportedCharacterException.BuildTitle());
            Co_ModularPopupPresenter.ShowGlobal(
                RM_ChestBlendUnsupportedCharacterException.BuildTitle(),
                ex.Message,
                null);
        }
        catch (RM_SourceImageRejectedException ex)
        {
            // Stored for callers before branching. Only an already-published match clears the
            // checkpoint, so the next run asks for a new image; when the check is unavailable the
            // selection is kept for a retry.
            LastSourceImageRejection = ex;
            if (ex.IsAlreadyPublished)
            {
                RM_MeshySave.ClearOneClickCheckpoint();
                RM_Telemetry.TrackWarning("app.job.rejected_published_image",
                    ("matchedDomains", ex.MatchedDomains.Count));
            }
            else
            {
                RM_Telemetry.TrackWarning("app.job.rejected_image_check_unavailable");
            }
            SetStatus(RM_SourceImageRejectedException.BuildTitle(ex.ErrorCode));
        }
        catch (Exception ex)
        {
            // Any other failure is written to the checkpoint's lastError and saved, so the next
            // attempt still has it. The checkpoint is null if the failure came before one was
            // loaded or picked.
            if (checkpoint != null)
            {
                checkpoint.lastError = ex.Message;
                SaveCheckpoint(checkpoint);
            }
            SetStatus(RM_Loc.T("エラー: {0}", ex.Message));
            UnityEngine.Debug.LogException(ex);
        }
        finally
        {
            ClearLocalGenerationStage();
            SetRunning(false);
            if (hostButton != null) hostButton.interactable = prevInteractable;
            if (runButton != null) runButton.interactable = true;
        }
    }

    /// <summary>
    /// Runs only the source image check ahead of a run. Returns the rejection when the image is
    /// refused, and null otherwise: no selected file, no usable API config, cancellation, or any
    /// other error, which is only logged.
    /// </summary>
    public async UniTask<RM_SourceImageRejectedException> PrecheckSelectedInputImageAsync(CancellationToken ct)
    {
        var path = GetSelectedInputImagePath();
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }

        var apiConfig = BuildCloudApiConfig();
        if (apiConfig == null || !RM_CloudAituberGenerationService.CanUseGenerationApi(apiConfig))
        {
            return null;
        }

        try
        {
            await RM_CloudAituberGenerationService.CheckSourceImageAsync(apiConfig, path, ct, ShowSourceImageCheckRetryWaiting);
            return null;
        }
        catch (RM_SourceImageRejectedException ex)
        {
            LastSourceImageRejection = ex;
            // Same handling as the rejection branch of OnClick_Run, with an extra telemetry field
            // that marks the precheck phase.
            if (ex.IsAlreadyPublished)
            {
                RM_MeshySave.ClearOneClickCheckpoint();
                RM_Telemetry.TrackWarning("app.job.rejected_published_image",
                    ("matchedDomains", ex.MatchedDomains.Count),
                    ("phase", "precheck"));
            }
            else
            {
                RM_Telemetry.TrackWarning("app.job.rejected_image_check_unavailable",
                    ("phase", "precheck"));
            }
            SetStatus(RM_SourceImageRejectedException.BuildTitle(ex.ErrorCode));
            return ex;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning($"[OneClick] 入力画像の事前チェックを実行できませんでした: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Retry-wait messages go both to this component's status and to the global generation overlay.
    /// </summary>
    private void ShowSourceImageCheckRetryWaiting(string message)
    {
        SetStatus(message);
        Co_GenerationOverlay.SetProgressGlobal(message);
    }

    /// <summary>
    /// Synchronous variant of SelectInputImageOnlyAsync. Both refuse while running and return true
    /// only when a file was picked.
    /// </summary>
    public bool SelectInputImageOnly(bool clearExisting = true)
    {
        if (_isRunning)
        {
            SetStatus(RM_Loc.T("生成中は画像を変更できません"));
            return false;
        }

        return SelectInputImageCheckpoint(clearExisting) != null;
    }

    public async UniTask<bool> SelectInputImageOnlyAsync(bool clearExisting = true)
    {
        if (_isRunning)
        {
            SetStatus(RM_Loc.T("生成中は画像を変更できません"));
            return false;
        }

        return await SelectInputImageCheckpointAsync(clearExisting) != null;
    }

    /// <summary>
    /// Adopts a known file without a dialog. Side views are carried over only when the existing
    /// checkpoint is still at INPUT_SELECTED, so a new front image after a job has started drops
    /// the old side views.
    /// </summary>
    public bool AdoptInputImage(string imagePath, bool clearExisting = true)
    {
        if (_isRunning)
        {
            SetStatus(RM_Loc.T("生成中は画像を変更できません"));
            return false;
        }

        if (string.IsNullOrWhiteSpace(imagePath) || !File.Exists(imagePath))
        {
            SetStatus(RM_Loc.T("入力画像ファイルが見つかりません"));
            return false;
        }

        // Read before the optional clear, so the side views can still be carried over when
        // clearExisting is true.
        var existingCheckpoint = RM_MeshySave.GetOneClickCheckpoint();
        if (clearExisting)
        {
            RM_MeshySave.ClearOneClickCheckpoint();
        }

        var checkpoint = new RM_MeshySave.OneClickCheckpoint
        {
            stage = StageInputSelected,
            imagePath = imagePath,
            leftImagePath = (existingCheckpoint?.stage == StageInputSelected) ? existingCheckpoint.leftImagePath : null,
            backImagePath = (existingCheckpoint?.stage == StageInputSelected) ? existingCheckpoint.backImagePath : null,
            rightImagePath = (existingCheckpoint?.stage == StageInputSelected) ? existingCheckpoint.rightImagePath : null,
            lastError = string.Empty,
        };

        SaveCheckpoint(checkpoint);
        SetStatus(RM_Loc.T("画像選択済み: {0}", Path.GetFileName(imagePath)));
        return true;
    }

    /// <summary>
    /// Reopens a finished model for expression work without generating. A checkpoint at
    /// RIGGED_READY whose rigged file exists takes priority and is finalized with neutral capture
    /// and lip-sync on. Otherwise the last saved paths are loaded without a checkpoint and with
    /// both off.
    /// </summary>
    public async void OnClick_ResumeExpressions()
    {
        if (_isRunning) return;

        SetRunning(true);
        var hostButton = GetComponent<Button>();
        var prevHostInteractable = hostButton == null || hostButton.interactable;
        var prevRunInteractable = runButton == null || runButton.interactable;
        var prevResumeInteractable = resumeExpressionsButton != null
            ? resumeExpressionsButton.interactable
            : (_runtimeResumeButton == null || _runtimeResumeButton.interactable);

        if (hostButton != null) hostButton.interactable = false;
        if (runButton != null) runButton.interactable = false;
        if (resumeExpressionsButton != null) resumeExpressionsButton.interactable = false;
        if (_runtimeResumeButton != null) _runtimeResumeButton.interactable = false;

        var ct = this.GetCancellationTokenOnDestroy();

        try
        {
            if (settings == null)
            {
                SetStatus(RM_Loc.T("画像生成の設定が未割当です"));
                return;
            }

            RM_RuntimeUiSupport.LogRuntimeCodecSupport("FaceResume");

            var checkpoint = LoadResumableCheckpoint();
            // This stage match ignores case, while LoadResumableCheckpoint checks INPUT_SELECTED
            // with an ordinal comparison.
            if (checkpoint != null &&
                string.Equals(checkpoint.stage, StageRiggedReady, StringComparison.OrdinalIgnoreCase) &&
                File.Exists(checkpoint.rigGlbPath))
            {
                SetStatus(RM_Loc.T("保存済みモデルから表情確認を再開..."));
                // The trailing positional flags are syncToCloud, autoCaptureFacePatchNow and
                // autoGenerateLipSyncVariantsNow, all true on this path.
                await LoadAndFinalizeCharacterAsync(
                    checkpoint.generationTaskId,
                    checkpoint.genGlbPath,
                    checkpoint.rigTaskId,
                    checkpoint.rigGlbPath,
                    checkpoint.basicUrl,
                    checkpoint,
                    ct,
                    null,
                    true,
                    true,
                    true);
                return;
            }

            // Fallback when no usable checkpoint exists: the paths recorded by SetLastPaths during
            // the most recent load.
            var lastPaths = RM_MeshySave.GetLastPaths();
            if (lastPaths == null || string.IsNullOrWhiteSpace(lastPaths.riggedPath) || !File.Exists(lastPaths.riggedPath))
            {
                SetStatus(RM_Loc.T("再開できる表情テスト用モデルがありません"));
                return;
            }

            SetStatus(RM_Loc.T("最後のモデルで表情確認を再開..."));
            // Task ids are recovered from file name stems. Cloud sync is on, but neutral capture
            // and lip-sync are off.
            await LoadAndFinalizeCharacterAsync(
                ExtractIdFromPath(lastPaths.genPath),
                lastPaths.genPath,
                ExtractIdFromPath(lastPaths.riggedPath),
                lastPaths.riggedPath,
                null,
                null,
                ct,
                null,
                true,
                false,
                false);
        }
        catch (OperationCanceledException)
        {
            SetStatus(RM_Loc.T("キャンセル"));
        }
        catch (Exception ex)
        {
            SetStatus(RM_Loc.T("再開エラー: {0}", ex.Message));
            UnityEngine.Debug.LogException(ex);
        }
        finally
        {
            SetRunning(false);
            if (hostButton != null) hostButton.interactable = prevHostInteractable;
            if (runButton != null) runButton.interactable = prevRunInteractable;
            if (resumeExpressionsButton != null) resumeExpressionsButton.interactable = prevResumeInteractable;
            if (_runtimeResumeButton != null) _runtimeResumeButton.interactable = prevResumeInteractable;
        }
    }

    /// <summary>
    /// Returns the saved checkpoint only if a run can continue from it, and the order of checks
    /// matters. Backend job and INPUT_SELECTED checkpoints are returned without checking files. Any
    /// other stage needs its source image on disk, or the checkpoint is cleared. Checkpoints that
    /// pass have their stage normalized to the files that still exist.
    /// </summary>
    private RM_MeshySave.OneClickCheckpoint LoadResumableCheckpoint()
    {
        var ck = RM_MeshySave.GetOneClickCheckpoint();
        if (ck == null)
            return null;
        if (string.IsNullOrWhiteSpace(ck.stage))
            return null;
        if (IsCloudGenerationCheckpoint(ck))
            return ck;
        if (string.Equals(ck.stage, StageInputSelected, StringComparison.Ordinal))
            return ck;

        if (string.IsNullOrWhiteSpace(ck.imagePath) || !File.Exists(ck.imagePath))
        {
            RM_MeshySave.ClearOneClickCheckpoint();
            return null;
        }

        NormalizeCheckpointForResume(ck);
        return ck;
    }

    /// <summary>
    /// Synchronous file picker variant. Only the first chosen path is used, and the new checkpoint
    /// has no side views.
    /// </summary>
    private RM_MeshySave.OneClickCheckpoint SelectInputImageCheckpoint(bool clearExisting)
    {
        if (clearExisting)
            RM_MeshySave.ClearOneClickCheckpoint();

        // Single selection filtered to png, jpg, jpeg, webp and bmp; a cancelled dialog yields
        // null or an empty array.
        var paths = RM_RuntimeUiSupport.OpenFilePanel(
            "Select Character Image",
            string.Empty,
            new[] { new ExtensionFilter("Images", "png", "jpg", "jpeg", "webp", "bmp") },
            false);

        if (paths == null || paths.Length == 0)
        {
            SetStatus(RM_Loc.T("キャンセル"));
            return null;
        }

        var checkpoint = new RM_MeshySave.OneClickCheckpoint
        {
            stage = StageInputSelected,
            imagePath = paths[0],
            lastError = string.Empty,
        };
        SaveCheckpoint(checkpoint);
        SetStatus(RM_Loc.T("画像選択済み: {0}", Path.GetFileName(paths[0])));
        return checkpoint;
    }

    /// <summary>
    /// Same as SelectInputImageCheckpoint, but awaits the platform dialog; OnClick_Run uses this
    /// form.
    /// </summary>
    private async UniTask<RM_MeshySave.OneClickCheckpoint> SelectInputImageCheckpointAsync(bool clearExisting)
    {
        if (clearExisting)
            RM_MeshySave.ClearOneClickCheckpoint();

        var paths = await RM_RuntimeUiSupport.OpenFilePanelAsync(
            "Select Character Image",
            string.Empty,
            new[] { new ExtensionFilter("Images", "png", "jpg", "jpeg", "webp", "bmp") },
            false);

        if (paths == null || paths.Length == 0)
        {
            SetStatus(RM_Loc.T("キャンセル"));
            return null;
        }

        var checkpoint = new RM_MeshySave.OneClickCheckpoint
        {
            stage = StageInputSelected,
            imagePath = paths[0],
            lastError = string.Empty,
        };
        SaveCheckpoint(checkpoint);
        SetStatus(RM_Loc.T("画像選択済み: {0}", Path.GetFileName(paths[0])));
        return checkpoint;
    }

    /// <summary>
    /// Stamps the checkpoint with the current UTC time in round-trip ISO 8601 form before saving; a
    /// null checkpoint is ignored.
    /// </summary>
    private void SaveCheckpoint(RM_MeshySave.OneClickCheckpoint checkpoint)
    {
        if (checkpoint == null) return;
        checkpoint.updatedAtIso = DateTime.UtcNow.ToString("o");
        RM_MeshySave.SaveOneClickCheckpoint(checkpoint);
    }

    /// <summary>
    /// The event fires only on an actual change, so repeated calls raise no duplicate
    /// notifications. Handler exceptions are logged.
    /// </summary>
    private void SetRunning(bool value)
    {
        if (_isRunning == value) return;
        _isRunning = value;
        if (value)
            LastGenerationPaused = false;
        try { RunningChanged?.Invoke(value); } catch (Exception ex) { UnityEngine.Debug.LogException(ex); }
    }

    /// <summary>
    /// PBR, image enhancement and lighting removal are always off, and pose_mode is empty, whatever
    /// the inspector says.
    /// </summary>
    private MeshyTypes.RM_MeshyCreateOptions BuildCurrentGenOptions()
    {
        // 毎回 Inspector 値を使って Options を構築（上書きされない）
        return new MeshyTypes.RM_MeshyCreateOptions
        {
            prompt = string.IsNullOrWhiteSpace(prompt) ? DefaultCleanAnimeModelPrompt : prompt,
            should_texture = shouldTexture,
            enable_pbr = false,
            image_enhancement = false,
            remove_lighting = false,
            pose_mode = string.Empty,
            model_type = string.IsNullOrWhiteSpace(modelType) ? "standard" : modelType,
            target_polycount = targetPolycount
        };
    }

    /// <summary>
    /// The id is the file name without extension: a path ending in meshy_rigged_abc.glb gives
    /// meshy_rigged_abc, not abc. Null or blank paths give null.
    /// </summary>
    private static string ExtractIdFromPath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        return Path.GetFileNameWithoutExtension(path);
    }

    /// <summary>
    /// Only TIMEOUT and CANCELED count as possibly still running, after trimming and upper-casing.
    /// " timeout " matches, while FAILED or CANCELLED spelled with two Ls does not.
    /// </summary>
    private static bool IsResumablePendingStatus(string status)
    {
        if (string.IsNullOrWhiteSpace(status))
        {
            return false;
        }

        var normalized = status.Trim().ToUpperInvariant();
        return normalized == "TIMEOUT" || normalized == "CANCELED";
    }

    /// <summary>
    /// Rewinds the stage to match missing files. A rig task id without its rigged file rewinds to
    /// RIGGING_QUEUED and stops there. Otherwise a generation task id without its generated file
    /// rewinds to BASE_MODEL_QUEUED, and if neither applies the saved stage is kept.
    /// </summary>
    private static void NormalizeCheckpointForResume(RM_MeshySave.OneClickCheckpoint checkpoint)
    {
        if (checkpoint == null)
        {
            return;
        }

        if (!string.IsNullOrWhiteSpace(checkpoint.rigTaskId))
        {
            if (string.IsNullOrWhiteSpace(checkpoint.rigGlbPath) || !File.Exists(checkpoint.rigGlbPath))
            {
                checkpoint.stage = StageRiggingQueued;
                return;
            }
        }

        if (!string.IsNullOrWhiteSpace(checkpoint.generationTaskId))
        {
            if (string.IsNullOrWhiteSpace(checkpoint.genGlbPath) || !File.Exists(checkpoint.genGlbPath))
            {
                checkpoint.stage = StageBaseModelQueued;
            }
        }
    }

    private UniTask RunPipelineFromCheckpointAsync(
        RM_MeshySave.OneClickCheckpoint checkpoint,
        MeshyTypes.RM_MeshyCreateOptions genOptions,
        CancellationToken ct)
    {
        throw new NotSupportedException(RM_Loc.T("旧 Meshy 直接生成経路は無効化されています。3D生成は Backend 生成 API 経由で実行してください。"));
    }

    /// <summary>
    /// Backend path of a run. It checks settings and the bearer token, resumes or creates the job,
    /// and waits with progress and queue-cancel support. It then stores the finished character and
    /// loads it.
    /// </summary>
    private async UniTask RunCloudGenerationPipelineAsync(
        RM_MeshySave.OneClickCheckpoint checkpoint,
        MeshyTypes.RM_MeshyCreateOptions genOptions,
        CancellationToken ct)
    {
        // A missing settings asset or an unusable API config throws, and OnClick_Run records the
        // message on the checkpoint as lastError.
        var settingsAsset = cloudStreamingSettings != null
            ? cloudStreamingSettings
            : RM_CloudStreamingSettings.Load();
        if (settingsAsset == null)
        {
            throw new InvalidOperationException(RM_Loc.T("CloudStreamingSettings が見つからないため、3D生成を開始できません。Resources/CloudStreamingSettings.asset の Backend 設定を確認してください。"));
        }

        var apiConfig = settingsAsset.BuildApiConfig();
        if (!RM_CloudAituberGenerationService.CanUseGenerationApi(apiConfig))
        {
            throw new InvalidOperationException(RM_Loc.T("Backend 生成APIの接続設定がありません。CloudStreamingSettings の apiBaseUrl を確認してください(ゲスト認証では bearer token は不要です)。"));
        }

        // A missing token is allowed; only a token known to be expired stops the run, with its
        // expiry time in the message. The saved input stays in place.
        var tokenExpiresAt = default(DateTime);
        var tokenState = string.IsNullOrWhiteSpace(apiConfig.bearerToken)
            ? RM_CloudStreamingClient.BearerTokenState.Missing
            : RM_CloudStreamingClient.InspectBearerToken(apiConfig.bearerToken, out tokenExpiresAt);
        if (tokenState == RM_CloudStreamingClient.BearerTokenState.Expired)
        {
            throw new InvalidOperationException(RM_Loc.T("クラウド認証トークンが期限切れです（失効 {0:yyyy-MM-dd HH:mm} UTC）。CloudStreamingSettings の bearerToken を新しいトークンへ更新してから、もう一度3D生成を開始してください。入力画像は保存済みなので選び直し不要です。", tokenExpiresAt));
        }

        RM_CloudAituberGenerationJob job;
        // Resuming re-reads the job. A job waiting on support is resumed when the server allows
        // it, and a job waiting on adjustment is resumed only if its manual placement was
        // interrupted. Any other status goes straight to the wait below.
        if (IsCloudGenerationCheckpoint(checkpoint))
        {
            SetStatus(RM_Loc.T("保存済みクラウド生成ジョブを再開中..."));
            job = await RM_CloudAituberGenerationService.GetGenerationJobAsync(apiConfig, checkpoint.generationTaskId, ct);
            if (job.status == "AwaitingSupport" && job.supportCanResume)
            {
                job = await RM_CloudAituberGenerationService.ResumeSupportedGenerationAsync(apiConfig, job, ct);
            }

            if (job.status == "AwaitingAdjustment")
            {
                if (job.manualPlacement?.IsInterrupted ?? false)
                {
                    job = await RM_CloudAituberGenerationService.ResumeInterruptedGenerationAsync(apiConfig, job, ct);
                }
            }
        }
        else
        {
            SetStatus(RM_Loc.T("クラウド生成ジョブを作成中..."));
            SetProgress(0f);

            // Inputs already square-padded for upload (file stem containing _meshy_square) skip
            // isolation and turnaround generation, except in bust mode.
            bool useDirectMeshySource = !RM_AituberBodyMode.IsBust(BodyMode) && ShouldUseDirectMeshySource(checkpoint.imagePath);
            if (useDirectMeshySource)
            {
                SetStatus(RM_Loc.T("整形済みの入力画像をそのまま3D生成へ渡します..."));
            }

            // All four view paths are sent in front, left, back, right order, and unset views are
            // passed as null.
            job = await RM_CloudAituberGenerationService.CreateGenerationJobAsync(
                apiConfig,
                checkpoint.imagePath,
                Path.GetFileNameWithoutExtension(checkpoint.imagePath),
                useDirectMeshySource ? string.Empty : isolatedCharacterPrompt,
                useDirectMeshySource ? string.Empty : characterSheetPrompt,
                characterSheetAiModel,
                !useDirectMeshySource && generateIsolatedCharacterImage,
                !useDirectMeshySource && generateCharacterSheet,
                !useDirectMeshySource && useMultiImageTo3D,
                !useDirectMeshySource && requireCharacterSheetFor3D,
                rigHeightMeters,
                genOptions,
                BodyMode,
                ct,
                GenerationMode,
                ExpectedGenerationPointCost,
                sourceViewPaths: new[] { checkpoint.imagePath, checkpoint.leftImagePath, checkpoint.backImagePath, checkpoint.rightImagePath },
                onRetryWaiting: ShowSourceImageCheckRetryWaiting);
            // Saved right after creation, so a later run resumes this job through
            // IsCloudGenerationCheckpoint instead of creating another one.
            SaveCloudGenerationCheckpoint(checkpoint, job);
        }

        // The backend estimate is scaled to 96% because the local load stage starts at 0.96. For
        // example, an estimate of 0.50 displays 48%.
        float displayedCloudProgress = 0.96f * RM_CloudAituberGenerationService.EstimateOverallProgress(job);
        SetProgress(displayedCloudProgress);
        var completed = await RM_CloudAituberGenerationService.WaitForCompletedCharacterAsync(
            apiConfig,
            job.jobId,
            (progressJob, stalledFor) =>
            {
                // Mathf.Max keeps the bar from moving backwards when a later estimate comes in
                // lower.
                displayedCloudProgress = Mathf.Max(displayedCloudProgress, 0.96f * RM_CloudAituberGenerationService.EstimateOverallProgress(progressJob));
                SetStatus(RM_CloudAituberGenerationService.FormatProgressLabel(progressJob, displayedCloudProgress));
                SetProgress(displayedCloudProgress);
                // Refreshed on every progress tick, so the queue cancel action is shown only while
                // the job is still queued.
                UpdateQueueWaitingCancelAffordance(apiConfig, progressJob, ct);
            },
            ct);
        // The queue cancel action is removed once the wait ends, whatever the outcome.
        Co_GenerationOverlay.ClearCancelActionGlobal();
        // Item2 means the wait stopped with the job paused. The checkpoint keeps its job id, so a
        // later run resumes the same job.
        if (completed.Item2)
        {
            LastGenerationPaused = true;
            checkpoint.lastError = string.Empty;
            SaveCheckpoint(checkpoint);
            SetStatus(RM_Loc.T("一時保存しました。ホームの「生成途中から再開」から続けられます。"));
            return;
        }

        var created = completed.Item1;
        if (created == null)
        {
            throw new InvalidOperationException(RM_Loc.T("クラウド生成結果の取得に失敗しました。"));
        }

        // Stored before loading, so the character stays on record even if the load below aborts.
        RM_MeshySave.UpsertCreatedCharacter(created);
        await LoadAndFinalizeCharacterAsync(
            ExtractIdFromPath(created.gen),
            created.gen,
            ExtractIdFromPath(created.rigged),
            created.rigged,
            basicUrl: null,
            checkpoint,
            ct,
            created,
            syncToCloud: false,
            autoCaptureFacePatchNow: true,
            autoGenerateLipSyncVariantsNow: true);
        // Clears the checkpoint once loading returns; the finished character was already stored by
        // UpsertCreatedCharacter.
        RM_MeshySave.ClearOneClickCheckpoint();
    }

    /// <summary>
    /// Marks the checkpoint as a backend job. The task type string is what
    /// IsCloudGenerationCheckpoint matches to take the resume branch.
    /// </summary>
    private void SaveCloudGenerationCheckpoint(
        RM_MeshySave.OneClickCheckpoint checkpoint,
        RM_CloudAituberGenerationJob job)
    {
        if (checkpoint == null || job == null) return;
        checkpoint.stage = "CLOUD_GENERATION_QUEUED";
        checkpoint.generationTaskType = "backend-aituber-generation";
        checkpoint.generationTaskId = job.jobId;
        checkpoint.lastError = string.Empty;
        SaveCheckpoint(checkpoint);
    }

    /// <summary>
    /// The task type comparison ignores case, and an empty job id never counts.
    /// </summary>
    private static bool IsCloudGenerationCheckpoint(RM_MeshySave.OneClickCheckpoint checkpoint)
    {
        return checkpoint != null
            && string.Equals(checkpoint.generationTaskType, "backend-aituber-generation", StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrWhiteSpace(checkpoint.generationTaskId);
    }

    /// <summary>
    /// Makes turnaround reference images through image-to-image. It prepares the source image,
    /// starts and polls the sheet task, and may download, flatten and pad each result. URLs, paths
    /// and stage are then stored on the checkpoint. Failures go through FailCharacterSheet, which
    /// throws when a sheet is required and otherwise yields null.
    /// </summary>
    private async UniTask<string[]> TryGenerateCharacterSheetAsync(
        RM_MeshySave.OneClickCheckpoint checkpoint,
        CancellationToken ct)
    {
        var dir = RM_RuntimeImageIO.EnsureDirectory(CharacterSheetsSubDirectory);
        var sourceImagePath = await PrepareCharacterSheetSourceImageAsync(checkpoint, dir, ct);
        if (string.IsNullOrWhiteSpace(sourceImagePath) || !File.Exists(sourceImagePath))
        {
            return FailCharacterSheet(checkpoint, RM_Loc.T("キャラ単体画像の準備に失敗しました。"));
        }

        // Stage 2 covers overall progress 0.08 to 0.15; halfway through polling, the bar shows
        // 0.08 + 0.07 × 0.5 = 0.115.
        SetLocalGenerationStageProgress(2, RM_Loc.T("ターンアラウンド生成中"), 0f, 0.08f);
        var sheetTaskId = await RM_MeshyClient.StartImageToImageFromFileAsync(sourceImagePath, characterSheetPrompt, true, characterSheetAiModel, settings, ct);
        if (string.IsNullOrEmpty(sheetTaskId))
        {
            return FailCharacterSheet(checkpoint, RM_Loc.T("ターンアラウンド生成タスクの開始に失敗しました。"));
        }

        var p2 = new Progress<float>(p =>
            SetLocalGenerationStageProgress(2, RM_Loc.T("ターンアラウンド生成中"), Mathf.Clamp01(p), 0.08f + 0.07f * Mathf.Clamp01(p)));
        var (ok, message, imageUrls, status) = await RM_MeshyClient.PollImageToImageAsync(sheetTaskId, settings, p2, ct);
        if (!ok || imageUrls == null || imageUrls.Length == 0)
        {
            var detail = string.IsNullOrWhiteSpace(status) ? message : status;
            return FailCharacterSheet(checkpoint, RM_Loc.T("ターンアラウンド生成に失敗しました: {0}", detail));
        }

        SetLocalGenerationStageProgress(2, RM_Loc.T("ターンアラウンド生成中"), 1f, 0.15f);

        // Local copies are made when intermediates are kept, or when flattening or padding is on
        // and multi-image upload will read those files.
        var saveLocalCopies = saveIntermediateImages
            || ((flattenCharacterSheetAlpha || padMeshyInputImagesToSquare) && useMultiImageTo3D);
        if (saveLocalCopies)
        {
            var savedPaths = new string[imageUrls.Length];
            for (int i = 0; i < imageUrls.Length; i++)
            {
                // The timestamp is taken per image, and the index suffix keeps names distinct when
                // several images are saved within the same second.
                var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
                var downloadedPath = await RM_RuntimeImageIO.DownloadImageFileAsync(imageUrls[i], dir, $"sheet_{timestamp}_{i}", ct);
                var savedPath = downloadedPath;
                if (!string.IsNullOrWhiteSpace(downloadedPath) && flattenCharacterSheetAlpha)
                {
                    var opaquePath = TrySaveOpaqueCharacterSheet(downloadedPath, dir, $"sheet_{timestamp}_{i}_opaque");
                    savedPath = string.IsNullOrWhiteSpace(opaquePath) ? downloadedPath : opaquePath;
                }

                if (!string.IsNullOrWhiteSpace(savedPath) && padMeshyInputImagesToSquare)
                {
                    var paddedPath = TrySaveSquarePaddedMeshyInput(savedPath, dir, $"sheet_{timestamp}_{i}_meshy_square");
                    savedPath = string.IsNullOrWhiteSpace(paddedPath) ? savedPath : paddedPath;
                }

                savedPaths[i] = savedPath;
            }

            // Failed downloads leave gaps that are filtered out here, so the path list can be
            // shorter than the URL list.
            checkpoint.referenceImagePaths = Array.FindAll(savedPaths, path => !string.IsNullOrWhiteSpace(path));
            // When a sheet is required, fewer than two usable local images fails the step even if
            // more URLs came back.
            if (requireCharacterSheetFor3D && useMultiImageTo3D && checkpoint.referenceImagePaths.Length < 2)
            {
                return FailCharacterSheet(checkpoint, RM_Loc.T("ターンアラウンド画像の保存が {0} 枚のみでした。", checkpoint.referenceImagePaths.Length));
            }
        }
        else
        {
            checkpoint.referenceImagePaths = null;
        }

        // Multi-image input needs at least two views, whether or not local copies were made.
        if (useMultiImageTo3D && imageUrls.Length < 2)
        {
            return FailCharacterSheet(checkpoint, RM_Loc.T("ターンアラウンドが {0} 枚のみでした。", imageUrls.Length));
        }

        SetLocalGenerationStageProgress(2, RM_Loc.T("ターンアラウンド生成完了 ({0}枚)", imageUrls.Length), 1f, 0.15f);
        checkpoint.referenceImageUrls = imageUrls;
        checkpoint.stage = StageCharacterSheetReady;
        checkpoint.lastError = string.Empty;
        SaveCheckpoint(checkpoint);
        return imageUrls;
    }

    /// <summary>
    /// Returns the image for the turnaround step: the original when isolation is off, a cached
    /// isolated image whose file still exists, or a newly generated one. Any failure calls
    /// FailCharacterSheet and returns null, unless that call throws first.
    /// </summary>
    private async UniTask<string> PrepareCharacterSheetSourceImageAsync(
        RM_MeshySave.OneClickCheckpoint checkpoint,
        string directory,
        CancellationToken ct)
    {
        if (!generateIsolatedCharacterImage)
        {
            return checkpoint.imagePath;
        }

        if (!string.IsNullOrWhiteSpace(checkpoint.isolatedCharacterImagePath) && File.Exists(checkpoint.isolatedCharacterImagePath))
        {
            return checkpoint.isolatedCharacterImagePath;
        }

        // Stage 1 covers overall progress 0.02 to 0.07.
        SetLocalGenerationStageProgress(1, RM_Loc.T("キャラ単体画像生成中"), 0f, 0.02f);
        var isolatedTaskId = await RM_MeshyClient.StartImageToImageFromFileAsync(checkpoint.imagePath, isolatedCharacterPrompt, false, characterSheetAiModel, settings, ct);
        if (string.IsNullOrWhiteSpace(isolatedTaskId))
        {
            FailCharacterSheet(checkpoint, RM_Loc.T("キャラ単体画像生成タスクの開始に失敗しました。"));
            return null;
        }

        var p1 = new Progress<float>(p =>
            SetLocalGenerationStageProgress(1, RM_Loc.T("キャラ単体画像生成中"), Mathf.Clamp01(p), 0.02f + 0.05f * Mathf.Clamp01(p)));
        var (ok, message, imageUrls, status) = await RM_MeshyClient.PollImageToImageAsync(isolatedTaskId, settings, p1, ct);
        if (!ok || imageUrls == null || imageUrls.Length == 0)
        {
            var detail = string.IsNullOrWhiteSpace(status) ? message : status;
            FailCharacterSheet(checkpoint, RM_Loc.T("キャラ単体画像生成に失敗しました: {0}", detail));
            return null;
        }

        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        // Only the first returned image is used.
        var downloadedPath = await RM_RuntimeImageIO.DownloadImageFileAsync(imageUrls[0], directory, $"isolated_{timestamp}", ct);
        if (string.IsNullOrWhiteSpace(downloadedPath) || !File.Exists(downloadedPath))
        {
            FailCharacterSheet(checkpoint, RM_Loc.T("キャラ単体画像の保存に失敗しました。"));
            return null;
        }

        var selectedPath = downloadedPath;
        if (flattenCharacterSheetAlpha)
        {
            var opaquePath = TrySaveOpaqueCharacterSheet(downloadedPath, directory, $"isolated_{timestamp}_opaque");
            selectedPath = string.IsNullOrWhiteSpace(opaquePath) ? downloadedPath : opaquePath;
        }

        // Cached on the checkpoint so a retry reuses the isolated image instead of generating it
        // again.
        checkpoint.isolatedCharacterImageUrl = imageUrls[0];
        checkpoint.isolatedCharacterImagePath = selectedPath;
        checkpoint.lastError = string.Empty;
        SaveCheckpoint(checkpoint);
        SetLocalGenerationStageProgress(1, RM_Loc.T("キャラ単体画像生成完了"), 1f, 0.07f);
        return selectedPath;
    }

    /// <summary>
    /// Clears sheet results and records the error. When a sheet is required it throws and leaves
    /// the checkpoint at INPUT_SELECTED. Otherwise it marks CHARACTER_SHEET_READY with no
    /// references, so GetReferenceImageInputs returns null and base model generation falls back to
    /// the single original image.
    /// </summary>
    private string[] FailCharacterSheet(RM_MeshySave.OneClickCheckpoint checkpoint, string message)
    {
        checkpoint.referenceImageUrls = null;
        checkpoint.referenceImagePaths = null;
        checkpoint.stage = StageInputSelected;
        checkpoint.lastError = message;
        SaveCheckpoint(checkpoint);
        SetStatus(RM_Loc.T("キャラシ生成失敗: {0}", message));
        if (requireCharacterSheetFor3D)
        {
            throw new InvalidOperationException(RM_Loc.T("キャラシ生成失敗: {0}", message));
        }

        // Reference image generation can fail due to strict image policies or HTTP issues.
        // In that case continue with the original character image as a single-reference 3D source.
        checkpoint.stage = StageCharacterSheetReady;
        SaveCheckpoint(checkpoint);
        SetStatus(RM_Loc.T("キャラシ生成をスキップ。元画像で続行: {0}", message));
        return null;
    }

    /// <summary>
    /// Gets the generated base model file. An existing file returns at once; a queued task is
    /// polled again; otherwise multi-image generation runs when references exist, then single-image
    /// generation. Every stop records its reason and returns (null, null), and a pending TIMEOUT or
    /// CANCELED keeps BASE_MODEL_QUEUED so the next run polls again.
    /// </summary>
    private async UniTask<(string assetUrl, string localPath)> ResolveBaseModelAsync(
        RM_MeshySave.OneClickCheckpoint checkpoint,
        MeshyTypes.RM_MeshyCreateOptions genOptions,
        CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(checkpoint.genGlbPath) && File.Exists(checkpoint.genGlbPath))
        {
            checkpoint.stage = StageBaseModelReady;
            checkpoint.lastError = string.Empty;
            SaveCheckpoint(checkpoint);
            return (checkpoint.generationTaskId, checkpoint.genGlbPath);
        }

        // Local reference files become data URIs; without them the stored URLs are used.
        var referenceImageUrls = GetReferenceImageInputs(checkpoint);
        var genId = checkpoint.generationTaskId;
        string assetUrl = null;

        if (checkpoint.stage == StageBaseModelQueued && !string.IsNullOrWhiteSpace(checkpoint.generationTaskId))
        {
            // A failed resumed multi-image task, or one with no recorded type, falls through and
            // starts a new generation. A failed task of another recorded type stops here.
            var (ok, message, downloadUrl) = await PollBaseModelTaskAsync(checkpoint, ct);
            if (ok && !string.IsNullOrWhiteSpace(downloadUrl))
            {
                assetUrl = downloadUrl;
                genId = checkpoint.generationTaskId;
            }
            else if (IsResumablePendingStatus(message))
            {
                checkpoint.lastError = message;
                checkpoint.stage = StageBaseModelQueued;
                SaveCheckpoint(checkpoint);
                RM_MeshySave.Upsert(checkpoint.generationTaskType, checkpoint.generationTaskId, message ?? "PENDING", "");
                SetStatus(RM_Loc.T("3D生成は継続中の可能性があります: {0}。再度ボタンで再開できます", message));
                return (null, null);
            }
            else if (!string.IsNullOrWhiteSpace(checkpoint.generationTaskType) &&
                     !string.Equals(checkpoint.generationTaskType, "multi-image-to-3d", StringComparison.OrdinalIgnoreCase))
            {
                checkpoint.lastError = message;
                SaveCheckpoint(checkpoint);
                SetStatus(RM_Loc.T("生成失敗: {0}", message));
                return (null, null);
            }
        }

        // Skipped when resume polling already produced a download URL.
        if (string.IsNullOrEmpty(assetUrl) && useMultiImageTo3D && referenceImageUrls != null && referenceImageUrls.Length > 0)
        {
            SetLocalGenerationStageProgress(3, RM_Loc.T("3Dモデル生成中(Multi Image)"), 0f, 0.15f);
            genId = await RM_MeshyClient.StartMultiImageTo3DAsync(referenceImageUrls, genOptions, settings, ct);
            if (!string.IsNullOrEmpty(genId))
            {
                checkpoint.generationTaskType = "multi-image-to-3d";
                checkpoint.generationTaskId = genId;
                checkpoint.stage = StageBaseModelQueued;
                checkpoint.lastError = string.Empty;
                SaveCheckpoint(checkpoint);
                // Each started task is also recorded as QUEUED by task id. That record is updated
                // with the final status on failure and removed once a result arrives.
                RM_MeshySave.Upsert("multi-image-to-3d", genId, "QUEUED", Path.GetFileName(checkpoint.imagePath));
                var p2 = new Progress<float>(p => SetLocalGenerationStageProgress(3, RM_Loc.T("3Dモデル生成中(Multi Image)"), Mathf.Clamp01(p), 0.15f + 0.4f * Mathf.Clamp01(p)));
                var (ok, message, downloadUrl) = await RM_MeshyClient.PollMultiImageTo3DAsync(genId, settings, p2, ct);
                if (ok && !string.IsNullOrEmpty(downloadUrl))
                {
                    RM_MeshySave.Remove(genId);
                    assetUrl = downloadUrl;
                }
                else if (IsResumablePendingStatus(message))
                {
                    checkpoint.lastError = message;
                    checkpoint.stage = StageBaseModelQueued;
                    SaveCheckpoint(checkpoint);
                    RM_MeshySave.Upsert("multi-image-to-3d", genId, message ?? "PENDING", "");
                    SetStatus(RM_Loc.T("3D生成は継続中の可能性があります: {0}。再度ボタンで再開できます", message));
                    return (null, null);
                }
                else
                {
                    RM_MeshySave.Upsert("multi-image-to-3d", genId, message ?? "FAILED", "");
                    checkpoint.lastError = message;
                    // Clearing the task id and type keeps the next resume from polling this failed
                    // task again.
                    checkpoint.generationTaskId = null;
                    checkpoint.generationTaskType = null;
                    SaveCheckpoint(checkpoint);
                    SetStatus(RM_Loc.T("Multi Image 3D失敗: {0}", message));
                    return (null, null);
                }
            }
        }

        // Also the fallback when there are no references or the multi-image start returned no id.
        if (string.IsNullOrEmpty(assetUrl))
        {
            SetLocalGenerationStageProgress(3, RM_Loc.T("3Dモデル生成中"), 0f, 0.15f);
            genId = await RM_MeshyClient.StartImageTo3DFromFileAsync(PrepareSingleImageTo3DInputPath(checkpoint.imagePath), genOptions, settings, ct);
            if (!string.IsNullOrEmpty(genId))
            {
                checkpoint.generationTaskType = "image-to-3d";
                checkpoint.generationTaskId = genId;
                checkpoint.stage = StageBaseModelQueued;
                checkpoint.lastError = string.Empty;
                SaveCheckpoint(checkpoint);
                RM_MeshySave.Upsert("image-to-3d", genId, "QUEUED", Path.GetFileName(checkpoint.imagePath));
            }
            if (string.IsNullOrEmpty(genId))
            {
                SetStatus(RM_Loc.T("3D生成開始に失敗"));
                return (null, null);
            }

            // Polling progress is stretched so 0.7 fills the stage. At p = 0.35 the phase shows
            // 50% and overall 0.15 + 0.4 × 0.5 = 0.35; from 0.7 upward the phase shows full.
            var p2 = new Progress<float>(p => SetLocalGenerationStageProgress(3, RM_Loc.T("3Dモデル生成中"), Mathf.Clamp01(p / 0.7f), 0.15f + 0.4f * Mathf.Clamp01(p / 0.7f)));
            var (ok, message, downloadUrl) = await RM_MeshyClient.PollUntilCompletedAsync(genId, settings, p2, ct);
            if (!ok || string.IsNullOrEmpty(downloadUrl))
            {
                if (IsResumablePendingStatus(message))
                {
                    checkpoint.lastError = message;
                    checkpoint.stage = StageBaseModelQueued;
                    SaveCheckpoint(checkpoint);
                    RM_MeshySave.Upsert("image-to-3d", genId, message ?? "PENDING", "");
                    SetStatus(RM_Loc.T("3D生成は継続中の可能性があります: {0}。再度ボタンで再開できます", message));
                    return (null, null);
                }
                RM_MeshySave.Upsert("image-to-3d", genId, message ?? "FAILED", "");
                checkpoint.lastError = message;
                SaveCheckpoint(checkpoint);
                SetStatus(RM_Loc.T("生成失敗: {0}", message));
                return (null, null);
            }

            RM_MeshySave.Remove(genId);
            assetUrl = downloadUrl;
        }

        // Stage 4 maps download progress onto overall 0.55 to 0.76.
        SetLocalGenerationStageProgress(4, RM_Loc.T("生成結果ダウンロード中"), 0f, 0.55f);
        var downloadProgress = new Progress<float>(v => SetLocalGenerationStageProgress(4, RM_Loc.T("生成結果ダウンロード中"), Mathf.Clamp01(v), 0.55f + 0.21f * Mathf.Clamp01(v)));
        var genGlbPath = await RM_RuntimeDownloader.DownloadGlbAsync(assetUrl, $"meshy_gen_{genId}", downloadProgress, ct);
        if (string.IsNullOrEmpty(genGlbPath))
        {
            checkpoint.lastError = RM_Loc.T("生成GLBのDL失敗");
            SaveCheckpoint(checkpoint);
            SetStatus(RM_Loc.T("生成GLBのDL失敗"));
            return (null, null);
        }

        // All results are saved together with BASE_MODEL_READY, so the stage is never marked ready
        // without its file path.
        checkpoint.generationTaskId = genId;
        checkpoint.genModelUrl = assetUrl;
        checkpoint.genGlbPath = genGlbPath;
        checkpoint.stage = StageBaseModelReady;
        checkpoint.lastError = string.Empty;
        SaveCheckpoint(checkpoint);

        return (genId, genGlbPath);
    }

    /// <summary>
    /// Picks the poller by the saved task type; anything that is not multi-image is polled as a
    /// single-image task.
    /// </summary>
    private async UniTask<(bool ok, string message, string downloadUrl)> PollBaseModelTaskAsync(
        RM_MeshySave.OneClickCheckpoint checkpoint,
        CancellationToken ct)
    {
        var p = new Progress<float>(v => SetLocalGenerationStageProgress(3, RM_Loc.T("3Dモデル生成再開中"), Mathf.Clamp01(v), 0.15f + 0.4f * Mathf.Clamp01(v)));
        if (string.Equals(checkpoint.generationTaskType, "multi-image-to-3d", StringComparison.OrdinalIgnoreCase))
        {
            return await RM_MeshyClient.PollMultiImageTo3DAsync(checkpoint.generationTaskId, settings, p, ct);
        }

        var (ok, message, downloadUrl) = await RM_MeshyClient.PollUntilCompletedAsync(checkpoint.generationTaskId, settings, p, ct);
        return (ok, message, downloadUrl);
    }

    /// <summary>
    /// Prefers local files that still exist, encoded as data URIs in order. Otherwise falls back to
    /// the saved URL list, which may be null.
    /// </summary>
    private string[] GetReferenceImageInputs(RM_MeshySave.OneClickCheckpoint checkpoint)
    {
        if (checkpoint?.referenceImagePaths != null && checkpoint.referenceImagePaths.Length > 0)
        {
            var localRefs = Array.FindAll(checkpoint.referenceImagePaths, path => !string.IsNullOrWhiteSpace(path) && File.Exists(path));
            if (localRefs.Length > 0)
            {
                var array = new string[localRefs.Length];
                for (int i = 0; i < localRefs.Length; i++)
                {
                    array[i] = RM_MeshyClient.BuildDataUriFromFile(localRefs[i]);
                }

                return array;
            }
        }

        return checkpoint?.referenceImageUrls;
    }

    /// <summary>
    /// Composites alpha over the sheet backdrop colour and saves a PNG. Returns null when loading
    /// or saving fails, so callers keep the original path; both textures are destroyed in every
    /// case.
    /// </summary>
    private string TrySaveOpaqueCharacterSheet(string sourcePath, string directory, string fileStem)
    {
        var source = RM_RuntimeImageIO.LoadTextureFromFile(sourcePath);
        if (source == null)
        {
            return null;
        }

        Texture2D opaque = null;
        try
        {
            opaque = RM_RuntimeImageIO.CompositeAlphaOverColor(source, characterSheetOpaqueBackground);
            return RM_RuntimeImageIO.SaveTexturePng(opaque, directory, fileStem);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning($"[OneClickImageToHumanoid] failed to flatten character sheet alpha: path={sourcePath} error={ex.Message}");
            return null;
        }
        finally
        {
            UnityEngine.Object.Destroy(source);
            if (opaque != null)
            {
                UnityEngine.Object.Destroy(opaque);
            }
        }
    }

    /// <summary>
    /// Writes a padded copy under meshy/upload_inputs named &lt;stem&gt;_&lt;time&gt;_meshy_square,
    /// which is the marker ShouldUseDirectMeshySource looks for. With padding off or failed, the
    /// original path is returned.
    /// </summary>
    private string PrepareSingleImageTo3DInputPath(string sourcePath)
    {
        if (!padMeshyInputImagesToSquare)
        {
            return sourcePath;
        }

        var directory = RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "upload_inputs"));
        var timestamp = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss");
        var stem = string.IsNullOrWhiteSpace(sourcePath) ? "input" : Path.GetFileNameWithoutExtension(sourcePath);
        var paddedPath = TrySaveSquarePaddedMeshyInput(sourcePath, directory, $"{stem}_{timestamp}_meshy_square");
        return string.IsNullOrWhiteSpace(paddedPath) ? sourcePath : paddedPath;
    }

    /// <summary>
    /// Returns null for a missing file, an unreadable image or a failed save; the temporary
    /// textures are destroyed either way.
    /// </summary>
    private string TrySaveSquarePaddedMeshyInput(string sourcePath, string directory, string fileStem)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }

        var source = RM_RuntimeImageIO.LoadTextureFromFile(sourcePath);
        if (source == null)
        {
            return null;
        }

        Texture2D padded = null;
        try
        {
            padded = CreateSquarePaddedTexture(source, meshyInputPaddingBackground);
            var paddedPath = RM_RuntimeImageIO.SaveTexturePng(padded, directory, fileStem);
            UnityEngine.Debug.Log(
                $"[OneClickImageToHumanoid] Meshy input padded: {source.width}x{source.height} -> {padded.width}x{padded.height} path={paddedPath}");
            return paddedPath;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning($"[OneClickImageToHumanoid] failed to square-pad Meshy input: path={sourcePath} error={ex.Message}");
            return null;
        }
        finally
        {
            UnityEngine.Object.Destroy(source);
            if (padded != null)
            {
                UnityEngine.Object.Destroy(padded);
            }
        }
    }

    /// <summary>
    /// Centres the image on an opaque square whose side is the longer edge, blending each pixel
    /// over the background by its alpha. A 600×800 input gives an 800 square with offsetX 100 and
    /// offsetY 0. A pixel with red 200 and alpha 128 over white becomes 200×0.502 + 255×0.498 ≈
    /// 227.
    /// </summary>
    private static Texture2D CreateSquarePaddedTexture(Texture2D source, Color backgroundColor)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));

        // The floor of 1 keeps a zero-size source from producing a zero-size texture.
        var size = Mathf.Max(source.width, source.height, 1);
        var padded = new Texture2D(size, size, TextureFormat.RGBA32, false, false);
        var bg32 = (Color32)backgroundColor;
        // The background is forced opaque so padding never adds transparency.
        bg32.a = 255;

        var clearPixels = new Color32[size * size];
        for (int i = 0; i < clearPixels.Length; i++)
        {
            clearPixels[i] = bg32;
        }

        var sourcePixels = source.GetPixels32();
        // Integer division puts an odd leftover pixel on the far side: width 601 in a 602 square
        // gives offset 0.
        int offsetX = (size - source.width) / 2;
        int offsetY = (size - source.height) / 2;
        for (int y = 0; y < source.height; y++)
        {
            for (int x = 0; x < source.width; x++)
            {
                var sourcePixel = sourcePixels[y * source.width + x];
                float alpha = sourcePixel.a / 255f;
                float inv = 1f - alpha;
                clearPixels[(y + offsetY) * size + (x + offsetX)] = new Color32(
                    (byte)Mathf.RoundToInt(sourcePixel.r * alpha + bg32.r * inv),
                    (byte)Mathf.RoundToInt(sourcePixel.g * alpha + bg32.g * inv),
                    (byte)Mathf.RoundToInt(sourcePixel.b * alpha + bg32.b * inv),
                    255);
            }
        }

        padded.SetPixels32(clearPixels);
        padded.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return padded;
    }

    /// <summary>
    /// Saves a square thumbnail from the top of the source image, composited on white, under
    /// meshy/thumbnails. It is named after idBase, or the current time when idBase is blank;
    /// returns null on any failure.
    /// </summary>
    private string TryCreateCharacterThumbnail(string sourcePath, string idBase)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return null;
        }

        var source = RM_RuntimeImageIO.LoadTextureFromFile(sourcePath);
        if (source == null)
        {
            return null;
        }

        Texture2D cropped = null;
        Texture2D opaque = null;
        try
        {
            cropped = CreateUpperSquareThumbnailTexture(source, 512);
            opaque = RM_RuntimeImageIO.CompositeAlphaOverColor(cropped, Color.white);
            var directory = RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "thumbnails"));
            var fileStem = string.IsNullOrWhiteSpace(idBase)
                ? $"thumb_{DateTime.UtcNow:yyyyMMdd_HHmmss}"
                : "thumb_" + idBase;
            return RM_RuntimeImageIO.SaveTexturePng(opaque, directory, fileStem);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning($"[OneClickImageToHumanoid] failed to create character thumbnail: path={sourcePath} error={ex.Message}");
            return null;
        }
        finally
        {
            UnityEngine.Object.Destroy(source);
            if (cropped != null)
            {
                UnityEngine.Object.Destroy(cropped);
            }
            if (opaque != null)
            {
                UnityEngine.Object.Destroy(opaque);
            }
        }
    }

    /// <summary>
    /// Crops the top square of the source and resamples it bilinearly to at most maxSize; offsetY =
    /// height − side because Unity texture rows count from the bottom. Example: 600×1000 gives side
    /// 600, offsetX 0, offsetY 400 and a 512 output.
    /// </summary>
    private static Texture2D CreateUpperSquareThumbnailTexture(Texture2D source, int maxSize)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));

        var side = Mathf.Max(1, Mathf.Min(source.width, source.height));
        var offsetX = Mathf.Max(0, (source.width - side) / 2);
        var offsetY = Mathf.Max(0, source.height - side);
        var size = Mathf.Clamp(Mathf.Min(side, maxSize), 1, maxSize);
        var thumbnail = new Texture2D(size, size, TextureFormat.RGBA32, false, false);
        var pixels = new Color[size * size];
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // Samples at pixel centres: output pixel 0 of 512 reads source x ≈ (0.5 / 512) ×
                // 600 ≈ 0.59 within the crop.
                float sourceX = offsetX + (x + 0.5f) / size * side;
                float sourceY = offsetY + (y + 0.5f) / size * side;
                float u = Mathf.Clamp01(sourceX / source.width);
                float v = Mathf.Clamp01(sourceY / source.height);
                pixels[y * size + x] = source.GetPixelBilinear(u, v);
            }
        }

        thumbnail.SetPixels(pixels);
        thumbnail.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return thumbnail;
    }

    /// <summary>
    /// Gets the rigged GLB for a generated model, following the same pattern as
    /// ResolveBaseModelAsync. An existing file returns after making sure the FBX files are local; a
    /// queued rig task is polled again; otherwise rigging is started and polled. Every stop records
    /// its reason and returns nulls.
    /// </summary>
    private async UniTask<(string rigId, string basicUrl, string rigGlbPath)> ResolveRiggedModelAsync(
        RM_MeshySave.OneClickCheckpoint checkpoint,
        string genGlbPath,
        CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(checkpoint.rigGlbPath) && File.Exists(checkpoint.rigGlbPath))
        {
            await PersistRiggingFbxArtifactsAsync(checkpoint, checkpoint.rigTaskId, ct);
            checkpoint.stage = StageRiggedReady;
            checkpoint.lastError = string.Empty;
            SaveCheckpoint(checkpoint);
            return (checkpoint.rigTaskId, checkpoint.basicUrl, checkpoint.rigGlbPath);
        }

        string rigId = checkpoint.rigTaskId;
        string basicUrl = checkpoint.basicUrl;
        string riggedUrl = null;

        if (checkpoint.stage == StageRiggingQueued && !string.IsNullOrWhiteSpace(checkpoint.rigTaskId))
        {
            SetLocalGenerationStageProgress(5, RM_Loc.T("Rigging再開中"), 0f, 0.76f);
            // Rigging progress is stretched so 0.8 fills the stage, and the overall bar runs from
            // 0.76 to 0.90.
            var p3 = new Progress<float>(p => SetLocalGenerationStageProgress(5, RM_Loc.T("Rigging再開中"), Mathf.Clamp01(p / 0.8f), 0.76f + 0.14f * Mathf.Clamp01(p / 0.8f)));
            var poll = await RM_MeshyClient.PollRiggingDetailedAsync(checkpoint.rigTaskId, settings, p3, ct);
            if (!poll.ok || string.IsNullOrEmpty(poll.riggedUrl))
            {
                if (IsResumablePendingStatus(poll.status))
                {
                    checkpoint.lastError = poll.status;
                    checkpoint.stage = StageRiggingQueued;
                    SaveCheckpoint(checkpoint);
                    RM_MeshySave.Upsert("rigging", checkpoint.rigTaskId, poll.status ?? "PENDING", "");
                    SetStatus(RM_Loc.T("Riggingは継続中の可能性があります: {0}。再度ボタンで再開できます", poll.status));
                    return (null, null, null);
                }

                checkpoint.lastError = poll.status;
                SaveCheckpoint(checkpoint);
                RM_MeshySave.Upsert("rigging", checkpoint.rigTaskId, poll.status ?? "FAILED", "");
                SetStatus(RM_Loc.T("Rigging失敗: {0}", poll.status));
                return (null, null, null);
            }

            rigId = checkpoint.rigTaskId;
            riggedUrl = poll.riggedUrl;
            basicUrl = poll.basicAnimUrl;
            checkpoint.rigFbxUrl = poll.riggedFbxUrl;
            checkpoint.walkingFbxUrl = poll.walkingFbxUrl;
            // Drops the saved status record for this task id once its result is in hand.
            RM_MeshySave.Remove(rigId);
        }

        if (string.IsNullOrEmpty(riggedUrl))
        {
            SetLocalGenerationStageProgress(5, RM_Loc.T("Rigging中"), 0f, 0.76f);
            // Rigging is given the generated model URL. If the checkpoint lacks it, the URL is
            // fetched from the generation task and saved before rigging starts.
            var modelUrl = checkpoint.genModelUrl;
            if (string.IsNullOrWhiteSpace(modelUrl))
            {
                modelUrl = await RM_MeshyClient.GetModelTaskAssetUrlAsync(
                    checkpoint.generationTaskId,
                    checkpoint.generationTaskType,
                    settings,
                    ct);
                if (!string.IsNullOrWhiteSpace(modelUrl))
                {
                    checkpoint.genModelUrl = modelUrl;
                    SaveCheckpoint(checkpoint);
                }
            }

            // A null or empty id means rigging did not start; that case is reported just below.
            rigId = await RM_MeshyClient.StartRiggingFromLocalGlbAsync(
                genGlbPath,
                rigHeightMeters,
                settings,
                ct,
                checkpoint.generationTaskId,
                modelUrl);
            if (!string.IsNullOrEmpty(rigId))
            {
                checkpoint.rigTaskId = rigId;
                checkpoint.stage = StageRiggingQueued;
                checkpoint.lastError = string.Empty;
                SaveCheckpoint(checkpoint);
                RM_MeshySave.Upsert("rigging", rigId, "QUEUED", Path.GetFileName(genGlbPath));
            }
            if (string.IsNullOrEmpty(rigId))
            {
                checkpoint.lastError = RM_Loc.T("Rigging開始に失敗");
                SaveCheckpoint(checkpoint);
                SetStatus(RM_Loc.T("Rigging開始に失敗"));
                return (null, null, null);
            }

            var p3 = new Progress<float>(p => SetLocalGenerationStageProgress(5, RM_Loc.T("Rigging中"), Mathf.Clamp01(p / 0.8f), 0.76f + 0.14f * Mathf.Clamp01(p / 0.8f)));
            var poll = await RM_MeshyClient.PollRiggingDetailedAsync(rigId, settings, p3, ct);
            if (!poll.ok || string.IsNullOrEmpty(poll.riggedUrl))
            {
                if (IsResumablePendingStatus(poll.status))
                {
                    checkpoint.lastError = poll.status;
                    checkpoint.stage = StageRiggingQueued;
                    SaveCheckpoint(checkpoint);
                    RM_MeshySave.Upsert("rigging", rigId, poll.status ?? "PENDING", "");
                    SetStatus(RM_Loc.T("Riggingは継続中の可能性があります: {0}。再度ボタンで再開できます", poll.status));
                    return (null, null, null);
                }

                checkpoint.lastError = poll.status;
                SaveCheckpoint(checkpoint);
                RM_MeshySave.Upsert("rigging", rigId, poll.status ?? "FAILED", "");
                SetStatus(RM_Loc.T("Rigging失敗: {0}", poll.status));
                return (null, null, null);
            }

            RM_MeshySave.Remove(rigId);
            riggedUrl = poll.riggedUrl;
            basicUrl = poll.basicAnimUrl;
            checkpoint.rigFbxUrl = poll.riggedFbxUrl;
            checkpoint.walkingFbxUrl = poll.walkingFbxUrl;
        }

        // Stage 6 maps download progress onto 0.90 to 0.96, meeting the 0.96 at which model
        // loading begins.
        SetLocalGenerationStageProgress(6, RM_Loc.T("Riggedモデルダウンロード中"), 0f, 0.9f);
        var p4 = new Progress<float>(v => SetLocalGenerationStageProgress(6, RM_Loc.T("Riggedモデルダウンロード中"), Mathf.Clamp01(v), 0.9f + 0.06f * Mathf.Clamp01(v)));
        var rigGlbPath = await RM_RuntimeDownloader.DownloadGlbAsync(riggedUrl, $"meshy_rigged_{rigId}", p4, ct);
        if (string.IsNullOrEmpty(rigGlbPath))
        {
            checkpoint.lastError = RM_Loc.T("Rigged GLB のDL失敗");
            SaveCheckpoint(checkpoint);
            SetStatus(RM_Loc.T("Rigged GLB のDL失敗"));
            return (null, null, null);
        }

        checkpoint.rigTaskId = rigId;
        checkpoint.basicUrl = basicUrl;
        checkpoint.rigGlbPath = rigGlbPath;
        // FBX downloads happen before RIGGED_READY is saved, so a resume at that stage already has
        // the local FBX paths.
        await PersistRiggingFbxArtifactsAsync(checkpoint, rigId, ct);
        checkpoint.stage = StageRiggedReady;
        checkpoint.lastError = string.Empty;
        SaveCheckpoint(checkpoint);

        return (rigId, basicUrl, rigGlbPath);
    }

    /// <summary>
    /// Replaces any spawned model with the one these paths describe and prepares it for use. It
    /// loads the rigged model, and the generated model when textures or a merge need it, then
    /// transfers materials and stores the character record. Bones are renamed, preview shading,
    /// pose and the face patch are set up, and CharacterReady is raised. Unrecoverable problems go
    /// through AbortLoad, which reports through status and returns instead of throwing.
    /// </summary>
    private async UniTask LoadAndFinalizeCharacterAsync(
        string genId,
        string genGlbPath,
        string rigId,
        string rigGlbPath,
        string basicUrl,
        RM_MeshySave.OneClickCheckpoint checkpoint,
        CancellationToken ct,
        RM_MeshySave.CreatedCharacter sourceCharacter = null,
        bool syncToCloud = true,
        bool autoCaptureFacePatchNow = true,
        bool autoGenerateLipSyncVariantsNow = true)
    {
        // A character whose appearance was restored keeps its own materials: texture transfer is
        // skipped and its recorded FBX path is ignored, so the rigged GLB is what loads.
        var appearanceRestored = (sourceCharacter?.appearanceRestoredVersion ?? 0) > 0;
        var shouldTransferGeneratedMaterials = transferGeneratedMaterials && !appearanceRestored;
        LastCharacterLoadNeedsSupport = false;

        // 既存のスポーンを破棄
        if (_spawned != null)
        {
            // The previous model and its hidden generated source are destroyed first, so only one
            // character is shown at a time.
            Destroy(_spawned);
            _spawned = null;
        }
        if (_generatedSource != null)
        {
            Destroy(_generatedSource);
            _generatedSource = null;
        }
        _facePatch = null;
        _previewAnimator = null;
        // Bumping the version makes any preview loop or animator monitor for the old model stop at
        // its next check.
        _previewVersion++;
        _currentGenGlbPath = genGlbPath;
        _currentRigGlbPath = rigGlbPath;
        _currentMergedGlbPath = null;
        SetLocalGenerationStageProgress(7, RM_Loc.T("モデル読み込み中"), 0f, 0.96f);
        var loadStageWatch = Stopwatch.StartNew();
        UnityEngine.Debug.Log(
            $"[OneClick][LoadStage] begin rigged={DescribeModelSource(rigGlbPath)} gen={DescribeModelSource(genGlbPath)} safeLoad={safeLoad}");

        GameObject go = null;
        // The saved character's FBX path wins over the checkpoint's, and the rigged path itself is
        // used when it already names an FBX.
        var runtimeFbxPath = appearanceRestored ? null : FirstNonEmpty(
            sourceCharacter?.rigFbxPath,
            checkpoint?.rigFbxPath);
        if (string.IsNullOrWhiteSpace(runtimeFbxPath) && RM_RuntimeFbxLoader.IsFbxPath(rigGlbPath))
        {
            runtimeFbxPath = rigGlbPath;
        }

        if (!string.IsNullOrWhiteSpace(runtimeFbxPath) && File.Exists(runtimeFbxPath))
        {
            SetLocalGenerationStageProgress(7, RM_Loc.T("Runtime FBX 読み込み中"), 0.10f, 0.965f);
            UnityEngine.Debug.Log(
                $"[OneClick][LoadStage] runtime-fbx start src={DescribeModelSource(runtimeFbxPath)} elapsedMs={loadStageWatch.ElapsedMilliseconds}");
            // The stub cut plane fraction defaults to 0 when no saved character supplies one.
            go = await RM_RuntimeFbxLoader.LoadHumanoidFbxAsync(
                runtimeFbxPath,
                spawnParent,
                ct,
                sourceCharacter?.rigStubCutPlaneFraction ?? 0f);
            UnityEngine.Debug.Log(
                $"[OneClick][LoadStage] runtime-fbx done loaded={go != null} elapsedMs={loadStageWatch.ElapsedMilliseconds}");

            // An FBX that loads but fails LooksLikeRiggedModel is destroyed, so the GLB path below
            // is tried.
            if (go != null && !LooksLikeRiggedModel(go.transform))
            {
                UnityEngine.Debug.LogWarning(
                    $"[OneClick] Runtime FBX '{runtimeFbxPath}' に骨階層が見つかりません。GLB 読み込みへフォールバックします。");
                UnityEngine.Object.Destroy(go);
                go = null;
            }
        }

        if (go == null && RM_GltfRuntimeLoader.IsGltfLikePath(rigGlbPath))
        {
            UnityEngine.Debug.Log(
                $"[OneClick][LoadStage] rigged-glb start src={DescribeModelSource(rigGlbPath)} elapsedMs={loadStageWatch.ElapsedMilliseconds}");
            // Reached only when no FBX model survived and the rigged path looks like glTF.
            go = safeLoad
                ? await RM_GltfRuntimeLoader.LoadLocalGlbViaGltfAssetAsync(rigGlbPath, spawnParent, ct, timeoutSeconds: 120f)
                : await RM_GltfRuntimeLoader.LoadLocalGlbAsync(rigGlbPath, spawnParent, ct);
            UnityEngine.Debug.Log(
                $"[OneClick][LoadStage] rigged-glb done loaded={go != null} elapsedMs={loadStageWatch.ElapsedMilliseconds}");
        }

        // When no model loaded at all, the error is recorded on the checkpoint and the method
        // returns with _spawned still null.
        if (go == null)
        {
            UnityEngine.Debug.LogError("[OneClick] rigged モデルを読み込めませんでした。" +
                               $"fbx={(string.IsNullOrWhiteSpace(runtimeFbxPath) ? "<none>" : runtimeFbxPath)} " +
                               $"rigged={rigGlbPath ?? "<none>"}");
            if (checkpoint != null)
            {
                checkpoint.lastError = RM_Loc.T("rigged GLB の読み込み失敗");
                SaveCheckpoint(checkpoint);
            }
            SetStatus(RM_Loc.T("読み込み失敗"));
            return;
        }
        _spawned = go;
        LogMaterialSnapshot(go, "rigged-loaded");

        // generated側(image→3D)を必要とする参照として保持する。
        // 1) generated側のテクスチャを移す transferGeneratedMaterials が ON、
        // 2) または Export & Merge が ON。
        // 見た目は Runtime FBX/rigged 側を基準にし、generated 側の textured material を上から移す。
        var needsGenSource = shouldTransferGeneratedMaterials || exportMergedGlb;

        GameObject genGo = null;
        // Counted once up front; AbortLoad reports it in telemetry for every abort.
        int riggedMeshCount = RM_MeshyMaterialTransfer.CountRenderableMeshes(go);
        // A rig with no renderable mesh cannot be fixed by retrying, so this abort sets the
        // support flag.
        if (riggedMeshCount == 0)
        {
            AbortLoad(
                "rigged-mesh-missing",
                true,
                "rigged 側に描画できるメッシュがありません（骨だけのリグ結果）。" +
                $"fbx={(string.IsNullOrWhiteSpace(runtimeFbxPath) ? "<none>" : runtimeFbxPath)} " +
                $"rigged={rigGlbPath ?? "<none>"}",
                RM_Loc.T("このキャラのモデルデータ（体の部分）が壊れているため開けません。作り直しは不要です。お問い合わせフォームからご連絡ください。"));
            return;
        }

        // IsLoadableModelPath requires a glTF-like path that is either an http(s) URL or an
        // existing file.
        if (needsGenSource && IsLoadableModelPath(genGlbPath))
        {
            SetLocalGenerationStageProgress(7, RM_Loc.T("生成元モデル読み込み/転送中"), 0.35f, 0.975f);
            UnityEngine.Debug.Log(
                $"[OneClick][LoadStage] gen-glb start src={DescribeModelSource(genGlbPath)} elapsedMs={loadStageWatch.ElapsedMilliseconds}");
            genGo = safeLoad
                ? await RM_GltfRuntimeLoader.LoadLocalGlbViaGltfAssetAsync(genGlbPath, spawnParent, ct, timeoutSeconds: 120f)
                : await RM_GltfRuntimeLoader.LoadLocalGlbAsync(genGlbPath, spawnParent, ct);
            UnityEngine.Debug.Log(
                $"[OneClick][LoadStage] gen-glb done loaded={genGo != null} elapsedMs={loadStageWatch.ElapsedMilliseconds}");
            if (genGo != null)
            {
                genGo.name = "gen_source_DO_NOT_DESTROY"; // ガード付き命名で誤爆防止
                genGo.SetActive(false);                     // 非表示にし、次回ロード時に破棄する
                _generatedSource = genGo;
                genGo.hideFlags |= HideFlags.HideInHierarchy; // Hierarchy から隠す
                LogMaterialSnapshot(genGo, "gen-loaded");
            }
        }
        else if (needsGenSource)
        {
            // With no loadable generated path, the load carries on and the rigged model keeps its
            // own materials.
            UnityEngine.Debug.LogWarning($"[OneClick][TextureTransfer] generated GLB を読み込めないため見た目転送をスキップします。genGlbPath={genGlbPath ?? "<null>"}");
        }

        // generated側からマテリアルを移す処理は材質名(0-materialなど)でマッチングする。
        // 材質が何もないgenerated GLBを転送元にすると「該当なし（Renderer数: N）」で
        // 何も起きず、rigged側がペーストアップ用テクスチャなしのままプレビューされる。
        // 転送対象が無いGLBで処理を続けても見た目が崩れるだけなので失敗として扱う。
        int generatedTexturedCount = 0;
        int initialTransferMapped = 0;
        // A generated path that looked loadable but failed to load aborts when textures were meant
        // to be transferred. A retry may work, so no support flag is set.
        if (genGo == null && needsGenSource && shouldTransferGeneratedMaterials && IsLoadableModelPath(genGlbPath))
        {
            AbortLoad(
                "generated-source-unloadable",
                false,
                "生成元GLBを読み込めませんでした。テクスチャ転送できないため生成を中断します。" +
                $"genGlbPath={genGlbPath ?? "<null>"}",
                RM_Loc.T("生成元モデルを読み込めませんでした。もう一度お試しください。"));
            return;
        }

        if (genGo != null && shouldTransferGeneratedMaterials)
        {
            generatedTexturedCount = RM_MeshyMaterialTransfer.CountTexturedTransferMaterials(genGo);
            // A generated model with no textured material would leave the rigged model untextured,
            // so the load aborts.
            if (generatedTexturedCount == 0)
            {
                AbortLoad(
                    "generated-texture-missing",
                    false,
                    "generated側にテクスチャ付き材質が見つかりません。" +
                    "生成元GLBのマテリアル生成に失敗した可能性があります(ビルドにシェーダが含まれていない等)。" +
                    $"genGlbPath={genGlbPath ?? "<null>"}",
                    RM_Loc.T("モデルのテクスチャを取得できませんでした。もう一度お試しください。"),
                    generatedTexturedCount);
                return;
            }

            {
                // TransferNode0ToChar1 is tried first, and the general Transfer runs only if it
                // mapped nothing. Zero mapped renderers, or no textured materials afterwards, only
                // log warnings here, because another transfer is tried after bone renaming.
                initialTransferMapped = RM_MeshyMaterialTransfer.TransferNode0ToChar1(genGo, go);
                if (initialTransferMapped == 0)
                    initialTransferMapped = RM_MeshyMaterialTransfer.Transfer(genGo, go);
                SetStatus(RM_Loc.T("テクスチャ転送 完了（{0} レンダラー）", $"{initialTransferMapped}"));
                UnityEngine.Debug.Log(
                    $"[OneClick][LoadStage] material-transfer done mapped={initialTransferMapped} elapsedMs={loadStageWatch.ElapsedMilliseconds}");
                LogMaterialSnapshot(go, "rigged-after-transfer");
                var riggedTexturedAfterTransfer = RM_MeshyMaterialTransfer.CountTexturedTransferMaterials(go);
                if (initialTransferMapped == 0)
                {
                    UnityEngine.Debug.LogWarning("[OneClick][TextureTransfer] generated側からrigged側へ対応するRendererを見つけられませんでした。");
                }
                if (riggedTexturedAfterTransfer == 0)
                {
                    UnityEngine.Debug.LogWarning(
                        "[OneClick][TextureTransfer] generated側にはテクスチャ付き材質がありますが、" +
                        $"rigged側へ転送後もテクスチャが見つかりません。sourceTextured={generatedTexturedCount} mapped={initialTransferMapped}");
                }
            }
        }
        else if (!shouldTransferGeneratedMaterials)
        {
            // With transfer off, a generated model that was loaded only for merging is destroyed
            // here.
            SetStatus(RM_Loc.T("テクスチャ転送スキップ（rigged原本を表示）"));
            if (genGo != null)
            {
                Destroy(genGo);
            }
        }

        // Export & Merge（任意）
        string mergedPath = null;
        // The output sits beside the rigged file: x/meshy_rigged_abc.glb exports to
        // x/meshy_rigged_abc_merged.glb. A failed export only changes the status and leaves
        // mergedPath null.
        if (exportMergedGlb)
        {
            SetStatus(RM_Loc.T("GLBへ書き出し..."));
            var dir = Path.GetDirectoryName(rigGlbPath);
            var stem = Path.GetFileNameWithoutExtension(rigGlbPath);
            var outPath = Path.Combine(dir, $"{stem}_merged.glb");

            var ok = await ExportGlbAsync(go, outPath, ct);
            if (ok)
            {
                mergedPath = outPath;
            }
            else
            {
                SetStatus(RM_Loc.T("書き出し失敗（ExportBridgeが見つからない可能性）"));
            }
        }

        // 最終保存（Gen, Rigged の 2 スロット + merged）
        RM_MeshySave.SetLastPaths(genGlbPath, rigGlbPath, mergedPath);

        // A thumbnail is made only when a checkpoint, and with it an input image, is passed. Saved
        // characters keep their recorded thumbnail through FirstNonEmpty below.
        var thumbnailPath = checkpoint != null
            ? TryCreateCharacterThumbnail(checkpoint.imagePath, rigId ?? ExtractIdFromPath(rigGlbPath))
            : null;
        // The record is rebuilt from the paths just loaded. Wherever FirstNonEmpty or
        // null-coalescing chooses, values from sourceCharacter win over this load's data, and the
        // disabled expression list is copied rather than shared.
        var createdCharacter = new RM_MeshySave.CreatedCharacter
        {
            gen = genGlbPath,
            rigged = rigGlbPath,
            merged = mergedPath,
            label = FirstNonEmpty(sourceCharacter?.label, Path.GetFileNameWithoutExtension(rigGlbPath)),
            thumbnailPath = FirstNonEmpty(sourceCharacter?.thumbnailPath, thumbnailPath),
            sourceImagePath = FirstNonEmpty(sourceCharacter?.sourceImagePath, checkpoint?.imagePath),
            rigFbxPath = appearanceRestored ? null : FirstNonEmpty(sourceCharacter?.rigFbxPath, checkpoint?.rigFbxPath),
            walkingFbxPath = FirstNonEmpty(sourceCharacter?.walkingFbxPath, checkpoint?.walkingFbxPath),
            aituberId = sourceCharacter?.aituberId,
            isBundledPreset = sourceCharacter?.isBundledPreset == true,
            facePatchStorageKey = sourceCharacter?.facePatchStorageKey,
            generationMode = sourceCharacter?.generationMode,
            appearanceRestoredVersion = sourceCharacter?.appearanceRestoredVersion ?? 0,
            bodyMode = sourceCharacter?.bodyMode,
            rigStubMaterialName = sourceCharacter?.rigStubMaterialName,
            rigStubCutPlaneFraction = sourceCharacter?.rigStubCutPlaneFraction ?? 0f,
            isCloudBacked = sourceCharacter?.isCloudBacked == true,
            cloudConfigUpdatedAtIso = sourceCharacter?.cloudConfigUpdatedAtIso,
            previousGeneratedGlbUrl = sourceCharacter?.previousGeneratedGlbUrl,
            initialGeneratedGlbUrl = sourceCharacter?.initialGeneratedGlbUrl,
            initialRiggedGlbUrl = sourceCharacter?.initialRiggedGlbUrl,
            initialLocalModelBackupPath = sourceCharacter?.initialLocalModelBackupPath,
            disabledExpressionKeysConfigured = sourceCharacter?.disabledExpressionKeysConfigured == true,
            disabledExpressionKeys = sourceCharacter?.disabledExpressionKeys != null
                ? new List<string>(sourceCharacter.disabledExpressionKeys)
                : null,
            rigValidationFailed = sourceCharacter?.rigValidationFailed == true,
            rigRepairNeeded = sourceCharacter?.rigRepairNeeded == true,
            rigValidationAttempts = sourceCharacter?.rigValidationAttempts ?? 0,
            expressionRegenerationMarkedAtIso = sourceCharacter?.expressionRegenerationMarkedAtIso,
            expressionRegenerationFamiliesJson = sourceCharacter?.expressionRegenerationFamiliesJson,
            createdAtIso = FirstNonEmpty(sourceCharacter?.createdAtIso, DateTime.UtcNow.ToString("o")),
        };
        // Voice settings exist only on a saved record, so a new generation starts with none.
        if (sourceCharacter != null)
        {
            createdCharacter.voicePresetId = sourceCharacter.voicePresetId;
            createdCharacter.voicePresetLabel = sourceCharacter.voicePresetLabel;
            createdCharacter.fishAudioReferenceId = sourceCharacter.fishAudioReferenceId;
            createdCharacter.voiceDesignCaption = sourceCharacter.voiceDesignCaption;
            createdCharacter.voiceChangerModelPath = sourceCharacter.voiceChangerModelPath;
            createdCharacter.voiceChangerPreviewAudioPath = sourceCharacter.voiceChangerPreviewAudioPath;
            createdCharacter.voiceChangerEnabled = sourceCharacter.voiceChangerEnabled;
            createdCharacter.voiceAutoPitchEnabled = sourceCharacter.voiceAutoPitchEnabled;
            createdCharacter.voicePitchShiftSemitones = sourceCharacter.voicePitchShiftSemitones;
            createdCharacter.voiceFormantShiftSemitones = sourceCharacter.voiceFormantShiftSemitones;
            createdCharacter.voiceChangerTrainedAtIso = sourceCharacter.voiceChangerTrainedAtIso;
        }
        // Stored before cloud sync and face patch work, so the local record exists even if either
        // of those fails.
        RM_MeshySave.UpsertCreatedCharacter(createdCharacter);
        // Cancellation during sync is rethrown; any other sync failure only changes the status.
        if (syncToCloud)
        {
            await TrySyncCreatedCharacterToCloudAsync(createdCharacter, ct);
        }

        _currentMergedGlbPath = mergedPath;

        // The rig root is chosen once and shared by the renamer, the A-pose, and the animator
        // attach step.
        var target = FindPreferredRigRoot(go.transform);
        // Captured before renaming because renaming can leave material slots null.
        // RestoreMissingRendererMaterials puts back only renderers left with no material at all.
        var rendererMaterialSnapshot = CaptureRendererMaterialSnapshot(go);
        if (renameBones)
        {
            var namer = go.AddComponent<RM_HumanoidBoneRenamer>();
            namer.SetRoot(target);
            namer.Configure(addHumanoidComponents: false, animatorController: animatorController, applyRootMotion: applyRootMotion);
            namer.RenameBones(target);
        }
        var repairedMissingRendererMaterials = RestoreMissingRendererMaterials(rendererMaterialSnapshot);
        if (repairedMissingRendererMaterials > 0)
        {
            UnityEngine.Debug.LogWarning(
                $"[OneClick][MaterialRestore] ボーンリネーム後に null になった material slot を復元しました。renderers={repairedMissingRendererMaterials}");
        }
        LogMaterialSnapshot(go, "rigged-after-bone-rename");

        // Second transfer attempt when no textured material is left on the rigged model after
        // renaming. If the retry still finds none, the load aborts with the support flag set.
        if (genGo != null &&
            shouldTransferGeneratedMaterials &&
            RM_MeshyMaterialTransfer.CountTexturedTransferMaterials(go) == 0)
        {
            // bone rename で再構成された可能性があるため、必要なら最後にもう一度移す。
            // まず 0-material の対応を試し、renderer順が崩れていても compact 比較を使う。
            var remapped = RM_MeshyMaterialTransfer.TransferNode0ToChar1(genGo, go);
            if (remapped == 0)
            {
                remapped = RM_MeshyMaterialTransfer.Transfer(genGo, go);
            }

            LogMaterialSnapshot(go, "rigged-after-bone-rename-transfer");
            var riggedTexturedAfterRetry = RM_MeshyMaterialTransfer.CountTexturedTransferMaterials(go);
            if (generatedTexturedCount > 0 && riggedTexturedAfterRetry == 0)
            {
                AbortLoad(
                    "texture-transfer-failed",
                    true,
                    $"ボーンリネーム後の再転送でもテクスチャ付き材質を復元できませんでした。" +
                    $"sourceTextured={generatedTexturedCount} initialMapped={initialTransferMapped} remapped={remapped}",
                    RM_Loc.T("モデルのテクスチャを適用できませんでした。作り直しは不要です。お問い合わせフォームからご連絡ください。"),
                    generatedTexturedCount,
                    remapped);
                return;
            }
        }

        if (useGltfUnlitPreviewShader)
        {
            // ApplyGltfUnlitPreviewMaterials counts only materials it replaced. When that is zero,
            // because no shader was found or nothing needed converting, the flat unlit look is
            // tried.
            var unlitCount = ApplyGltfUnlitPreviewMaterials(go);
            if (unlitCount > 0)
            {
                SetStatus(RM_Loc.T("Unlitプレビュー適用（{0} マテリアル）", $"{unlitCount}"));
                LogMaterialSnapshot(go, "rigged-after-unlit");
            }
            else
            {
                var flatUnlitCount = RM_MeshyMaterialTransfer.ApplyFlatUnlitLook(go, disableShadows: true);
                if (flatUnlitCount > 0)
                {
                    SetStatus(RM_Loc.T("Flat Unlitプレビュー適用（{0} マテリアル）", $"{flatUnlitCount}"));
                    LogMaterialSnapshot(go, "rigged-after-flat-unlit");
                }
                else
                {
                    UnityEngine.Debug.LogWarning("[OneClick] プレビュー用 Unlit/Flat Unlit 変換対象がありませんでした。");
                }
            }
        }
        // Runs before the A-pose, so no animator left running can overwrite the pose afterwards.
        if (createFacePatch && pauseAnimatorForExpressionTesting)
        {
            PauseAnimatorsForExpressionTesting(go);
        }

        // Falls back to the model root when no rig root was found.
        if (forceAPoseForPreview)
        {
            ApplyPreviewAPose(target != null ? target : go.transform);
        }

        if (createFacePatch)
        {
            SetLocalGenerationStageProgress(7, RM_Loc.T("face patch 構築中"), 0.75f, 0.99f);
            UnityEngine.Debug.Log($"[OneClick][LoadStage] face-patch start elapsedMs={loadStageWatch.ElapsedMilliseconds}");
            // An existing face patch component on the model is reused instead of adding a second
            // one.
            _facePatch = go.GetComponent<RM_FacePatchController>();
            if (_facePatch == null)
            {
                _facePatch = go.AddComponent<RM_FacePatchController>();
            }

            _facePatch.SetStatusSink(SetStatus);
            // Key priority: saved key, character id, rig task id, rigged file stem, then the
            // object name. The first non-blank value is used.
            var facePatchStorageKey = FirstNonEmpty(
                sourceCharacter?.facePatchStorageKey,
                createdCharacter.aituberId,
                rigId,
                ExtractIdFromPath(rigGlbPath),
                Path.GetFileNameWithoutExtension(rigGlbPath),
                go.name);
            // Bundled presets resolve their owner through the preset seeder; other characters use
            // their character id.
            var facePatchOwnerId = createdCharacter.isBundledPreset
                ? RM_PresetCharacterSeeder.ResolveExpressionOwnerId(createdCharacter)
                : FirstNonEmpty(createdCharacter.aituberId, sourceCharacter?.aituberId);
            _facePatch.ExpressionRegenerationCutoffIso = FirstNonEmpty(
                sourceCharacter?.expressionRegenerationMarkedAtIso,
                createdCharacter?.expressionRegenerationMarkedAtIso);
            var initialized = _facePatch.Initialize(
                go,
                go.transform,
                settings,
                facePatchStorageKey,
                true,
                warmExistingExpressionCache: true,
                sourceAituberId: facePatchOwnerId,
                RM_AituberBodyMode.IsBust(sourceCharacter?.bodyMode ?? createdCharacter?.bodyMode));
            if (initialized)
            {
                // Disabled expressions are synced only from a record where they were explicitly
                // configured; otherwise the face patch keeps its own state.
                var disabledExpressionSource = sourceCharacter != null && sourceCharacter.disabledExpressionKeysConfigured
                    ? sourceCharacter
                    : createdCharacter != null && createdCharacter.disabledExpressionKeysConfigured
                        ? createdCharacter
                        : null;
                if (disabledExpressionSource != null)
                {
                    _facePatch.SyncDisabledExpressionKeysFromCharacter(disabledExpressionSource.disabledExpressionKeys);
                }

                // Saves the face patch's StorageKey onto the stored record matched by these paths.
                RM_MeshySave.UpdateCreatedCharacterFacePatchStorageKey(genGlbPath, rigGlbPath, mergedPath, _facePatch.StorageKey);
                if (!string.IsNullOrWhiteSpace(_facePatch.DebugLogPath))
                {
                    UnityEngine.Debug.Log("[OneClick] Face patch debug log: " + _facePatch.DebugLogPath);
                }
                SetStatus(RM_Loc.T("face patch 準備完了"));
                // Neutral capture needs both the inspector switch and this call's flag.
                if (autoCaptureNeutralFace && autoCaptureFacePatchNow)
                {
                    await _facePatch.CaptureNeutralAndApplyAsync(ct);
                }

                // Lip-sync variants also need a checkpoint, so loading a saved character never
                // generates them.
                if (checkpoint != null && autoGenerateLipSyncVariantsOnComplete && autoGenerateLipSyncVariantsNow)
                {
                    SetStatus(RM_Loc.T("Natural の口差分を生成..."));
                    await _facePatch.GenerateLipSyncVariantsAsync(_facePatch.DefaultLipSyncExpressionKey, ct);
                }

                // One button per expression preset, plus Neutral and Regen Current.
                if (buildExpressionButtons)
                {
                    BuildRuntimeExpressionButtons(_facePatch);
                }
            }
            else
            {
                // A failed initialization drops the reference, so CurrentFacePatch reports none.
                _facePatch = null;
                SetStatus(RM_Loc.T("face patch 自動配置に失敗"));
            }
        }

        // When animators are paused for expression testing, no preview animator is attached at
        // all.
        if (applyAnimatorAfterRename && !pauseAnimatorForExpressionTesting)
        {
            TryAttachPreviewAnimator(go, target);
        }

        // basic animation の URL をテキストとして保管しておく。
        if (!string.IsNullOrEmpty(basicUrl) && saveIntermediateImages)
        {
            // Saves the basic animation URL as <rig id>.txt under meshy/basic_anim_urls, only when
            // a URL exists and intermediates are kept.
            var saveDir = RM_RuntimeImageIO.EnsureDirectory(Path.Combine("meshy", "basic_anim_urls"));
            File.WriteAllText(Path.Combine(saveDir, RM_RuntimeImageIO.SanitizeFileStem(rigId) + ".txt"), basicUrl);
        }

        // The offset is applied last, after posing and face patch setup.
        ApplySpawnedCharacterLocalOffset(go);
        SetLocalGenerationStageProgress(7, RM_Loc.T("完了"), 1f, 1f);
        UnityEngine.Debug.Log($"[OneClick][LoadStage] complete elapsedMs={loadStageWatch.ElapsedMilliseconds}");
        SetStatus(RM_Loc.T("完了"));

        // ゲーム側へ通知 ---------------
        try { CharacterReady?.Invoke(go); }
        catch (Exception ex) { UnityEngine.Debug.LogException(ex); }

        // The checkpoint is cleared only when this load came from a generation or a checkpoint
        // resume.
        if (checkpoint != null)
        {
            RM_MeshySave.ClearOneClickCheckpoint();
        }

        // Local function shared by every abort. It logs, sends telemetry and records whether
        // support is needed. It destroys both loaded models, clears _spawned, and writes the user
        // message to the checkpoint without clearing it. A value of -1 marks counts that were not
        // measured.
        void AbortLoad(string reason, bool needsSupport, string logMessage, string userMessage, int sourceTextured = -1, int mapped = -1)
        {
            UnityEngine.Debug.LogError("[OneClick][TextureTransfer] " + logMessage);
            RM_Telemetry.TrackWarning("app.character.load_aborted",
                ("reason", reason),
                ("needsSupport", needsSupport),
                ("savedCharacter", sourceCharacter != null),
                ("cloudBacked", sourceCharacter != null && sourceCharacter.isCloudBacked),
                ("bodyMode", sourceCharacter?.bodyMode ?? string.Empty),
                ("aituberId", sourceCharacter?.aituberId ?? string.Empty),
                ("riggedMeshes", riggedMeshCount),
                ("sourceTextured", sourceTextured),
                ("mapped", mapped));
            LastCharacterLoadNeedsSupport = needsSupport;

            if (genGo != null)
            {
                Destroy(genGo);
                genGo = null;
            }

            if (go != null)
            {
                Destroy(go);
            }
            _spawned = null;

            if (checkpoint != null)
            {
                checkpoint.lastError = userMessage;
                SaveCheckpoint(checkpoint);
            }

            SetStatus(userMessage);
        }
    }

    /// <summary>
    /// Uploads a created character when syncing is enabled and the app API is configured. Bundled
    /// presets, missing settings and unusable config return quietly without a status change.
    /// </summary>
    private async UniTask TrySyncCreatedCharacterToCloudAsync(
        RM_MeshySave.CreatedCharacter character,
        CancellationToken ct)
    {
        if (!syncCreatedCharactersToCloud || character == null || character.isBundledPreset)
        {
            return;
        }

        var settingsAsset = cloudStreamingSettings != null
            ? cloudStreamingSettings
            : RM_CloudStreamingSettings.Load();
        if (settingsAsset == null)
        {
            return;
        }

        var apiConfig = settingsAsset.BuildApiConfig();
        if (!RM_CloudAituberCharacterService.CanUseAppApi(apiConfig))
        {
            return;
        }

        try
        {
            SetStatus(RM_Loc.T("クラウド保存中..."));
            await RM_CloudAituberCharacterService.SaveCreatedCharacterAsync(apiConfig, character, ct);
            SetStatus(RM_Loc.T("クラウド保存 完了"));
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning($"[OneClick] クラウド保存に失敗しました: {ex.Message}");
            SetStatus(RM_Loc.T("ローカル保存 完了（クラウド保存は失敗）"));
        }
    }

    /// <summary>
    /// Sets local rather than world position, so the final spot depends on spawnParent.
    /// </summary>
    private void ApplySpawnedCharacterLocalOffset(GameObject characterRoot)
    {
        if (characterRoot == null)
        {
            return;
        }

        characterRoot.transform.localPosition = spawnedCharacterLocalOffset;
    }

    /// <summary>
    /// Rebuilds the expression panel from scratch. Existing children are destroyed, then Neutral,
    /// one button per preset and Regen Current are added; placement nudge buttons are added only
    /// when the face patch is not using texture projection.
    /// </summary>
    private void BuildRuntimeExpressionButtons(RM_FacePatchController facePatch)
    {
        var panel = expressionUiRoot != null ? expressionUiRoot : EnsureRuntimeExpressionPanel();
        if (panel == null)
            return;

        for (int i = panel.childCount - 1; i >= 0; i--)
        {
            Destroy(panel.GetChild(i).gameObject);
        }

        CreateRuntimeButton(panel, "Neutral", () => facePatch.ShowExpressionAsync("neutral", this.GetCancellationTokenOnDestroy()).Forget());
        foreach (var preset in facePatch.Presets)
        {
            var key = preset.key;
            // key is copied on each iteration, so every button's lambda keeps its own preset key.
            CreateRuntimeButton(panel, preset.label, () => facePatch.ShowExpressionAsync(key, this.GetCancellationTokenOnDestroy()).Forget());
        }
        CreateRuntimeButton(panel, "Regen Current", () => facePatch.RegenerateCurrentExpressionAsync(this.GetCancellationTokenOnDestroy()).Forget());

        // Texture projection mode is the stable path. Mesh-based fallback nudges can create
        // duplicated overlay meshes that fight with the body/head shell, so keep them hidden.
        if (!facePatch.UsesTextureProjection)
        {
            CreateRuntimeButton(panel, "Face Left", facePatch.NudgeLeft);
            CreateRuntimeButton(panel, "Face Right", facePatch.NudgeRight);
            CreateRuntimeButton(panel, "Face Up", facePatch.NudgeUp);
            CreateRuntimeButton(panel, "Face Down", facePatch.NudgeDown);
            CreateRuntimeButton(panel, "Face Near", facePatch.NudgeNear);
            CreateRuntimeButton(panel, "Face Far", facePatch.NudgeFar);
            CreateRuntimeButton(panel, "Face Bigger", facePatch.ScaleUp);
            CreateRuntimeButton(panel, "Face Smaller", facePatch.ScaleDown);
            CreateRuntimeButton(panel, "Flip Face", facePatch.FlipFacing);
        }
    }

    /// <summary>
    /// Creates the fallback panel once and caches it. The Canvas comes from statusText, then
    /// runButton, then the first Canvas in the scene; with none found, no panel and no buttons are
    /// made.
    /// </summary>
    private RectTransform EnsureRuntimeExpressionPanel()
    {
        if (_runtimeExpressionPanel != null)
            return _runtimeExpressionPanel;

        Canvas canvas = null;
        if (statusText != null)
        {
            canvas = statusText.GetComponentInParent<Canvas>();
        }
        if (canvas == null && runButton != null)
        {
            canvas = runButton.GetComponentInParent<Canvas>();
        }
        if (canvas == null)
        {
            canvas = FindFirstObjectByType<Canvas>();
        }
        if (canvas == null)
            return null;

        var panelGo = new GameObject("RuntimeFaceExpressionPanel", typeof(RectTransform), typeof(Image), typeof(GridLayoutGroup));
        panelGo.transform.SetParent(canvas.transform, false);
        var rt = panelGo.GetComponent<RectTransform>();
        // Anchored at the bottom centre, 24 px up. Six fixed columns need 6×140 + 5×8 + 24 padding
        // = 904 px, which fits the 980 px width, and five rows fit the 256 px height.
        rt.anchorMin = new Vector2(0.5f, 0f);
        rt.anchorMax = new Vector2(0.5f, 0f);
        rt.pivot = new Vector2(0.5f, 0f);
        rt.anchoredPosition = new Vector2(0f, 24f);
        rt.sizeDelta = new Vector2(980f, 256f);

        var image = panelGo.GetComponent<Image>();
        image.color = new Color(0.08f, 0.09f, 0.12f, 0.82f);

        var grid = panelGo.GetComponent<GridLayoutGroup>();
        grid.cellSize = new Vector2(140f, 38f);
        grid.spacing = new Vector2(8f, 8f);
        grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
        grid.constraintCount = 6;
        grid.padding = new RectOffset(12, 12, 12, 12);

        _runtimeExpressionPanel = rt;
        return _runtimeExpressionPanel;
    }

    /// <summary>
    /// Builds the fallback resume button once, as a sibling of runButton or of the host button. It
    /// sits one button height plus 18 px below that button and is at least 260 px wide. Returns
    /// null without a source button, RectTransform or Canvas.
    /// </summary>
    private Button EnsureRuntimeResumeButton()
    {
        if (_runtimeResumeButton != null)
            return _runtimeResumeButton;

        var source = runButton != null ? runButton : GetComponent<Button>();
        if (source == null)
            return null;

        var sourceRect = source.GetComponent<RectTransform>();
        var canvas = source.GetComponentInParent<Canvas>();
        if (sourceRect == null || canvas == null)
            return null;

        var buttonGo = new GameObject("ResumeExpressionsButton", typeof(RectTransform), typeof(Image), typeof(Button));
        buttonGo.transform.SetParent(sourceRect.parent != null ? sourceRect.parent : canvas.transform, false);

        var rt = buttonGo.GetComponent<RectTransform>();
        rt.anchorMin = sourceRect.anchorMin;
        rt.anchorMax = sourceRect.anchorMax;
        rt.pivot = sourceRect.pivot;
        rt.sizeDelta = new Vector2(
            Mathf.Max(sourceRect.sizeDelta.x, 260f),
            sourceRect.sizeDelta.y);
        rt.anchoredPosition = sourceRect.anchoredPosition + new Vector2(0f, -(sourceRect.sizeDelta.y + 18f));

        var image = buttonGo.GetComponent<Image>();
        image.color = new Color(0.18f, 0.22f, 0.28f, 0.96f);

        var button = buttonGo.GetComponent<Button>();
        button.onClick.AddListener(OnClick_ResumeExpressions);

        var labelGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelGo.transform.SetParent(buttonGo.transform, false);
        var labelRect = labelGo.GetComponent<RectTransform>();
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(10f, 6f);
        labelRect.offsetMax = new Vector2(-10f, -6f);

        var label = labelGo.GetComponent<TextMeshProUGUI>();
        label.font = TMP_Settings.defaultFontAsset;
        label.text = "Resume Expressions";
        label.fontSize = 22f;
        label.color = Color.white;
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.NoWrap;

        _runtimeResumeButton = button;
        return _runtimeResumeButton;
    }

    /// <summary>
    /// Creates a labelled button under parent; the click wrapper tolerates a null action.
    /// </summary>
    private void CreateRuntimeButton(RectTransform parent, string label, Action onClick)
    {
        var buttonGo = new GameObject(label + "Button", typeof(RectTransform), typeof(Image), typeof(Button));
        buttonGo.transform.SetParent(parent, false);
        var image = buttonGo.GetComponent<Image>();
        image.color = new Color(0.19f, 0.23f, 0.3f, 0.96f);

        var button = buttonGo.GetComponent<Button>();
        button.onClick.AddListener(() => onClick?.Invoke());

        var labelGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelGo.transform.SetParent(buttonGo.transform, false);
        var labelRect = labelGo.GetComponent<RectTransform>();
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(8f, 4f);
        labelRect.offsetMax = new Vector2(-8f, -4f);

        var tmp = labelGo.GetComponent<TextMeshProUGUI>();
        tmp.font = TMP_Settings.defaultFontAsset;
        tmp.text = label;
        tmp.fontSize = 20f;
        tmp.color = Color.white;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.textWrappingMode = TextWrappingModes.NoWrap;
    }

    /// <summary>
    /// Offers a queue cancel action only while the job reports a positive queue position; position
    /// 0 or a missing job removes it.
    /// </summary>
    private void UpdateQueueWaitingCancelAffordance(
        RM_CloudStreamingApiConfig apiConfig,
        RM_CloudAituberGenerationJob progressJob,
        CancellationToken ct)
    {
        if (progressJob == null || progressJob.queuePosition <= 0)
        {
            Co_GenerationOverlay.ClearCancelActionGlobal();
            return;
        }

        // The job id is copied so the action cancels the job seen on this tick.
        var jobId = progressJob.jobId;
        Co_GenerationOverlay.SetCancelActionGlobal(
            RM_Loc.T("順番待ちをやめる"),
            () => CancelQueuedGenerationJobAsync(apiConfig, jobId, ct).Forget());
    }

    /// <summary>
    /// Runs detached from the wait. A false result means the job already left the queue, and
    /// generation continues. Cancellation is ignored, and other errors only change the status.
    /// </summary>
    private async UniTaskVoid CancelQueuedGenerationJobAsync(
        RM_CloudStreamingApiConfig apiConfig,
        string jobId,
        CancellationToken ct)
    {
        try
        {
            if (!await RM_CloudAituberGenerationService.CancelQueuedGenerationJobAsync(apiConfig, jobId, ct))
            {
                SetStatus(RM_Loc.T("既に生成が始まったためキャンセルできませんでした。そのまま続行します。"));
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning(
                $"[OneClickImageToHumanoid] 順番待ちのキャンセルに失敗しました。 jobId={jobId} error={ex.Message}");
            SetStatus(RM_Loc.T("キャンセルに失敗しました。通信状態を確認してください。"));
        }
    }

    /// <summary>
    /// Clamps to 0..1 before display and notification, so 0.483 shows as 48%.
    /// </summary>
    private void SetProgress(float v)
    {
        float normalized = Mathf.Clamp01(v);
        if (progressText != null) progressText.text = RM_Loc.T("進行度 {0:F0}%", normalized * 100f);
        try { ProgressChanged?.Invoke(normalized); }
        catch (Exception ex) { UnityEngine.Debug.LogException(ex); }
    }

    /// <summary>
    /// Fills the stage fields read by BuildLocalGenerationStageStatus, then updates the status and
    /// the overall bar. The stage index is clamped to 1..7, and a blank label becomes the localized
    /// "processing" text.
    /// </summary>
    private void SetLocalGenerationStageProgress(int stageIndex, string label, float stageProgress, float overallProgress)
    {
        _localGenerationStageIndex = Mathf.Clamp(stageIndex, 1, LocalGenerationTotalStages);
        _localGenerationStageTotal = LocalGenerationTotalStages;
        _localGenerationStageLabel = string.IsNullOrWhiteSpace(label) ? RM_Loc.T("処理中") : label;
        _localGenerationStageProgress = Mathf.Clamp01(stageProgress);
        SetStatus(BuildLocalGenerationStageStatus());
        SetProgress(overallProgress);
    }

    /// <summary>
    /// Example: stage 3 at phase 0.42 renders as 工程 3/7: &lt;label&gt; / フェーズ 42%.
    /// </summary>
    private string BuildLocalGenerationStageStatus()
    {
        if (_localGenerationStageIndex <= 0 || _localGenerationStageTotal <= 0)
        {
            return string.IsNullOrWhiteSpace(_localGenerationStageLabel) ? RM_Loc.T("生成中") : _localGenerationStageLabel;
        }

        int stagePercent = Mathf.RoundToInt(Mathf.Clamp01(_localGenerationStageProgress) * 100f);
        return RM_Loc.T(
            "工程 {0}/{1}: {2} / フェーズ {3}%",
            $"{_localGenerationStageIndex}",
            $"{_localGenerationStageTotal}",
            _localGenerationStageLabel,
            $"{stagePercent}");
    }

    /// <summary>
    /// Zeroes the stage fields after a run or a load.
    /// </summary>
    private void ClearLocalGenerationStage()
    {
        _localGenerationStageIndex = 0;
        _localGenerationStageTotal = 0;
        _localGenerationStageLabel = string.Empty;
        _localGenerationStageProgress = 0f;
    }

    /// <summary>
    /// Updates LastStatus, the optional text field and StatusChanged, in that order; handler
    /// exceptions are logged.
    /// </summary>
    private void SetStatus(string s)
    {
        LastStatus = s;
        if (statusText != null) statusText.text = s;
        try { StatusChanged?.Invoke(s); }
        catch (Exception ex) { UnityEngine.Debug.LogException(ex); }
    }

    /// <summary>
    /// Downloads the rigged and walking FBX files when enabled and their URLs are known, reusing
    /// local files that exist. The checkpoint is saved only if a recorded path changed.
    /// </summary>
    private async UniTask PersistRiggingFbxArtifactsAsync(
        RM_MeshySave.OneClickCheckpoint checkpoint,
        string rigId,
        CancellationToken ct)
    {
        if (checkpoint == null || string.IsNullOrWhiteSpace(rigId))
        {
            return;
        }

        var changed = false;

        if (autoDownloadRiggedFbx && !string.IsNullOrWhiteSpace(checkpoint.rigFbxUrl))
        {
            var localDownloadedPath = await EnsureDownloadedFbxAsync(
                checkpoint.rigFbxPath,
                checkpoint.rigFbxUrl,
                $"meshy_rigged_{rigId}",
                ct);
            if (!string.IsNullOrWhiteSpace(localDownloadedPath) && !string.Equals(localDownloadedPath, checkpoint.rigFbxPath, StringComparison.Ordinal))
            {
                checkpoint.rigFbxPath = localDownloadedPath;
                changed = true;
            }
        }

        if (autoDownloadWalkingFbx && !string.IsNullOrWhiteSpace(checkpoint.walkingFbxUrl))
        {
            var localDownloadedPath = await EnsureDownloadedFbxAsync(
                checkpoint.walkingFbxPath,
                checkpoint.walkingFbxUrl,
                $"meshy_walk_{rigId}",
                ct);
            if (!string.IsNullOrWhiteSpace(localDownloadedPath) && !string.Equals(localDownloadedPath, checkpoint.walkingFbxPath, StringComparison.Ordinal))
            {
                checkpoint.walkingFbxPath = localDownloadedPath;
                changed = true;
            }
        }

        if (changed)
        {
            SaveCheckpoint(checkpoint);
        }
    }

    /// <summary>
    /// An existing file at the recorded path is returned unchanged; otherwise the URL is downloaded
    /// into meshy/fbx with the given stem and an .fbx extension.
    /// </summary>
    private static async UniTask<string> EnsureDownloadedFbxAsync(string existingPath, string url, string fileStem, CancellationToken ct)
    {
        if (!string.IsNullOrWhiteSpace(existingPath) && File.Exists(existingPath))
        {
            return existingPath;
        }

        return await RM_RuntimeDownloader.DownloadFileAsync(
            url,
            Path.Combine("meshy", "fbx"),
            fileStem,
            extension: ".fbx",
            progress: null,
            ct: ct);
    }

    /// <summary>
    /// Requires at least one skinned mesh, more than one transform, and some transform named
    /// Armature, Hips or Pelvis, ignoring case.
    /// </summary>
    private static bool LooksLikeRiggedModel(Transform root)
    {
        if (root == null)
        {
            return false;
        }

        if (root.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 0)
        {
            return false;
        }

        var allTransforms = root.GetComponentsInChildren<Transform>(true);
        if (allTransforms.Length <= 1)
        {
            return false;
        }

        foreach (var tr in allTransforms)
        {
            if (string.Equals(tr.name, "Armature", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(tr.name, "Hips", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(tr.name, "Pelvis", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsHttpUrl(string value)
    {
        return !string.IsNullOrWhiteSpace(value) &&
               (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                value.StartsWith("https://", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Log helper: an existing 5,242,880 byte file prints as local:&lt;path&gt; (5.0MB). URLs and
    /// missing files are tagged instead, and errors reading the size are caught.
    /// </summary>
    private static string DescribeModelSource(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return "<none>";
        if (IsHttpUrl(path))
            return $"url:{path}";
        try
        {
            if (!File.Exists(path))
                return $"missing:{path}";
            var info = new FileInfo(path);
            return $"local:{path} ({(info.Length / 1024f / 1024f):0.0}MB)";
        }
        catch (Exception ex)
        {
            return $"local:{path} (サイズ取得失敗: {ex.Message})";
        }
    }

    /// <summary>
    /// A blank value is never loadable, and a glTF-like name also needs an http(s) prefix or an
    /// existing file.
    /// </summary>
    private static bool IsLoadableModelPath(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return false;
        return RM_GltfRuntimeLoader.IsGltfLikePath(value) &&
               (IsHttpUrl(value) || File.Exists(value));
    }

    /// <summary>
    /// Returns the first non-blank value, trimmed, or an empty string: (null, "  ", " abc ") gives
    /// abc.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        if (values == null)
            return string.Empty;

        foreach (var value in values)
        {
            if (!string.IsNullOrWhiteSpace(value))
                return value.Trim();
        }

        return string.Empty;
    }

    /// <summary>
    /// Case-insensitive marker match on the file stem, so hero_Meshy_Square.png matches.
    /// </summary>
    private static bool ShouldUseDirectMeshySource(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        var stem = Path.GetFileNameWithoutExtension(path);
        return stem.ToLowerInvariant().Contains("_meshy_square");
    }

    /// <summary>
    /// Moves every material on every renderer onto the preview unlit shader. Materials already
    /// using it keep their instance and only get culling turned off. Others are replaced by new
    /// instances that copy colour, main texture, glTF texture settings, blend settings and alpha
    /// keywords. The count covers only replaced materials.
    /// </summary>
    private static int ApplyGltfUnlitPreviewMaterials(GameObject root)
    {
        if (root == null)
        {
            return 0;
        }

        var unlitShader = FindPreviewUnlitShader();
        if (unlitShader == null)
        {
            UnityEngine.Debug.LogWarning("[OneClick] プレビュー用 Unlit shader が見つからないため、Unlit プレビューをスキップします。");
            return 0;
        }

        var count = 0;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null)
            {
                continue;
            }

            var materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0)
            {
                continue;
            }

            var converted = false;
            var updatedMaterials = new Material[materials.Length];
            for (var i = 0; i < materials.Length; i++)
            {
                var source = materials[i];
                if (source == null)
                {
                    updatedMaterials[i] = null;
                    continue;
                }

                // The shader match is by name, so any shader with the same name counts as already
                // converted.
                if (source.shader != null &&
                    string.Equals(source.shader.name, unlitShader.name, StringComparison.Ordinal))
                {
                    SetFloatIfPresent(source, "_Cull", 0f);
                    SetFloatIfPresent(source, "_CullMode", 0f);
                    updatedMaterials[i] = source;
                    continue;
                }

                // The render queue is copied so transparent materials keep their draw order.
                var preview = new Material(unlitShader)
                {
                    name = string.IsNullOrWhiteSpace(source.name) ? "glTF_UnlitPreview" : source.name + "_UnlitPreview",
                    renderQueue = source.renderQueue,
                };
                CopyPreviewBaseColor(source, preview);
                CopyPreviewMainTexture(source, preview);
                CopyIfPresent(source, preview, "baseColorFactor");
                CopyIfPresent(source, preview, "baseColorTexture");
                CopyIfPresent(source, preview, "baseColorTexture_ST");
                CopyIfPresent(source, preview, "baseColorTexture_Rotation");
                CopyIfPresent(source, preview, "baseColorTexture_texCoord");
                CopyIfPresent(source, preview, "alphaCutoff");
                CopyIfPresent(source, preview, "_Mode");
                CopyIfPresent(source, preview, "_SrcBlend");
                CopyIfPresent(source, preview, "_DstBlend");
                CopyIfPresent(source, preview, "_ZWrite");
                CopyIfPresent(source, preview, "_CullMode");
                CopyKeywordIfEnabled(source, preview, "_TEXTURE_TRANSFORM");
                CopyKeywordIfEnabled(source, preview, "_ALPHATEST_ON");
                CopyKeywordIfEnabled(source, preview, "_ALPHABLEND_ON");
                CopyKeywordIfEnabled(source, preview, "_ALPHAPREMULTIPLY_ON");
                // A value of 0 is Unity's CullMode.Off, so single-sided surfaces render from both
                // sides.
                SetFloatIfPresent(preview, "_Cull", 0f);
                SetFloatIfPresent(preview, "_CullMode", 0f);
                updatedMaterials[i] = preview;
                converted = true;
                count++;
            }

            if (converted)
            {
                // sharedMaterials is reassigned only when something changed, leaving unconverted
                // renderers alone.
                renderer.sharedMaterials = updatedMaterials;
            }
        }

        return count;
    }

    /// <summary>
    /// Search order: the RM_RuntimePreviewUnlit resource, then the named shaders in list order.
    /// Each must be supported on the current platform.
    /// </summary>
    private static Shader FindPreviewUnlitShader()
    {
        var resourcesShader = Resources.Load<Shader>("RM_RuntimePreviewUnlit");
        if (resourcesShader != null && resourcesShader.isSupported)
        {
            return resourcesShader;
        }

        var candidates = new[]
        {
            RuntimePreviewUnlitShaderName,
            "glTF/Unlit",
            "Universal Render Pipeline/Unlit",
            "Unlit/Texture",
            "Unlit/Color",
            "Universal Render Pipeline/Lit",
        };

        foreach (var candidate in candidates)
        {
            var shader = Shader.Find(candidate);
            if (shader != null && shader.isSupported)
            {
                return shader;
            }
        }

        return null;
    }

    /// <summary>
    /// The colour comes from the first readable source property in TryGetColor order, white if
    /// none. It is written to every destination colour slot that exists.
    /// </summary>
    private static void CopyPreviewBaseColor(Material source, Material destination)
    {
        if (source == null || destination == null)
        {
            return;
        }

        var color = Color.white;
        if (!TryGetColor(source, out color))
        {
            color = Color.white;
        }

        SetColorIfPresent(destination, "_BaseColor", color);
        SetColorIfPresent(destination, "_Color", color);
        SetColorIfPresent(destination, "baseColorFactor", color);
    }

    /// <summary>
    /// The texture and its scale and offset come from the same source property. A failed read falls
    /// back to scale 1 and offset 0.
    /// </summary>
    private static void CopyPreviewMainTexture(Material source, Material destination)
    {
        if (source == null || destination == null)
        {
            return;
        }

        var texture = TryGetTexture(source, out var propertyName);
        if (texture == null)
        {
            return;
        }

        SetTextureIfPresent(destination, "_BaseMap", texture);
        SetTextureIfPresent(destination, "_MainTex", texture);
        SetTextureIfPresent(destination, "baseColorTexture", texture);

        var scale = Vector2.one;
        var offset = Vector2.zero;
        try
        {
            if (!string.IsNullOrWhiteSpace(propertyName) && source.HasProperty(propertyName))
            {
                scale = source.GetTextureScale(propertyName);
                offset = source.GetTextureOffset(propertyName);
            }
        }
        catch
        {
            scale = Vector2.one;
            offset = Vector2.zero;
        }

        SetTextureScaleOffsetIfPresent(destination, "_BaseMap", scale, offset);
        SetTextureScaleOffsetIfPresent(destination, "_MainTex", scale, offset);
        SetTextureScaleOffsetIfPresent(destination, "baseColorTexture", scale, offset);
    }

    /// <summary>
    /// Tries baseColorFactor, _BaseColor, _Color, then baseColor; returns white and false when none
    /// is readable.
    /// </summary>
    private static bool TryGetColor(Material material, out Color color)
    {
        var candidates = new[] { "baseColorFactor", "_BaseColor", "_Color", "baseColor" };
        foreach (var candidate in candidates)
        {
            if (TryGetColor(material, candidate, out color))
            {
                return true;
            }
        }

        color = Color.white;
        return false;
    }

    private static bool TryGetColor(Material material, string property, out Color color)
    {
        color = Color.white;
        if (material == null || string.IsNullOrWhiteSpace(property) || !material.HasProperty(property))
        {
            return false;
        }

        try
        {
            color = material.GetColor(property);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns the first non-null texture among the candidates and the property it came from;
    /// propertyName is empty when none is found.
    /// </summary>
    private static Texture TryGetTexture(Material material, out string propertyName)
    {
        var candidates = new[] { "baseColorTexture", "_BaseMap", "_MainTex", "_BaseColorTexture" };
        foreach (var candidate in candidates)
        {
            propertyName = candidate;
            if (material == null || !material.HasProperty(candidate))
            {
                continue;
            }

            try
            {
                var tex = material.GetTexture(candidate);
                if (tex != null)
                {
                    return tex;
                }
            }
            catch
            {
                // ignore
            }
        }

        propertyName = string.Empty;
        return null;
    }

    private static void SetColorIfPresent(Material material, string propertyName, Color color)
    {
        if (material == null || string.IsNullOrWhiteSpace(propertyName) || !material.HasProperty(propertyName))
        {
            return;
        }

        material.SetColor(propertyName, color);
    }

    private static void SetTextureIfPresent(Material material, string propertyName, Texture texture)
    {
        if (material == null || texture == null || string.IsNullOrWhiteSpace(propertyName) || !material.HasProperty(propertyName))
        {
            return;
        }

        material.SetTexture(propertyName, texture);
    }

    private static void SetFloatIfPresent(Material material, string propertyName, float value)
    {
        if (material == null || string.IsNullOrWhiteSpace(propertyName) || !material.HasProperty(propertyName))
        {
            return;
        }

        material.SetFloat(propertyName, value);
    }

    private static void SetTextureScaleOffsetIfPresent(Material material, string propertyName, Vector2 scale, Vector2 offset)
    {
        if (material == null || string.IsNullOrWhiteSpace(propertyName) || !material.HasProperty(propertyName))
        {
            return;
        }

        material.SetTextureScale(propertyName, scale);
        material.SetTextureOffset(propertyName, offset);
    }

    /// <summary>
    /// Copies one named property only when both materials declare it. The source shader's declared
    /// type picks the getter and setter, and textures also bring their scale and offset; other
    /// property types are left alone.
    /// </summary>
    private static void CopyIfPresent(Material source, Material destination, string propertyName)
    {
        if (source == null || destination == null)
        {
            return;
        }

        if (!source.HasProperty(propertyName) || !destination.HasProperty(propertyName))
        {
            return;
        }

        var shader = source.shader;
        if (shader == null)
        {
            return;
        }

        var propertyCount = shader.GetPropertyCount();
        for (var i = 0; i < propertyCount; i++)
        {
            if (!string.Equals(shader.GetPropertyName(i), propertyName, StringComparison.Ordinal))
            {
                continue;
            }

            switch (shader.GetPropertyType(i))
            {
                case UnityEngine.Rendering.ShaderPropertyType.Color:
                    destination.SetColor(propertyName, source.GetColor(propertyName));
                    return;
                case UnityEngine.Rendering.ShaderPropertyType.Vector:
                    destination.SetVector(propertyName, source.GetVector(propertyName));
                    return;
                case UnityEngine.Rendering.ShaderPropertyType.Float:
                case UnityEngine.Rendering.ShaderPropertyType.Range:
                    destination.SetFloat(propertyName, source.GetFloat(propertyName));
                    return;
                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                    destination.SetTexture(propertyName, source.GetTexture(propertyName));
                    destination.SetTextureScale(propertyName, source.GetTextureScale(propertyName));
                    destination.SetTextureOffset(propertyName, source.GetTextureOffset(propertyName));
                    return;
            }
        }
    }

    /// <summary>
    /// Mirrors the source keyword state, so a keyword off in the source is also switched off in the
    /// destination.
    /// </summary>
    private static void CopyKeywordIfEnabled(Material source, Material destination, string keyword)
    {
        if (source == null || destination == null || string.IsNullOrWhiteSpace(keyword))
        {
            return;
        }

        if (source.IsKeywordEnabled(keyword))
        {
            destination.EnableKeyword(keyword);
        }
        else
        {
            destination.DisableKeyword(keyword);
        }
    }

    /// <summary>
    /// Stores a copy of each material array, so later changes to a renderer's slots do not alter
    /// the snapshot. Renderers without any material are left out.
    /// </summary>
    private static Dictionary<Renderer, Material[]> CaptureRendererMaterialSnapshot(GameObject root)
    {
        var snapshot = new Dictionary<Renderer, Material[]>();
        if (root == null)
        {
            return snapshot;
        }

        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            if (renderer == null)
            {
                continue;
            }

            var materials = renderer.sharedMaterials;
            if (HasAnyMaterial(materials))
            {
                snapshot[renderer] = materials.ToArray();
            }
        }

        return snapshot;
    }

    /// <summary>
    /// Restores only renderers whose slots are now all null or empty; partly filled renderers are
    /// left as they are. Returns how many were restored.
    /// </summary>
    private static int RestoreMissingRendererMaterials(Dictionary<Renderer, Material[]> snapshot)
    {
        if (snapshot == null || snapshot.Count == 0)
        {
            return 0;
        }

        var repaired = 0;
        foreach (var pair in snapshot)
        {
            var renderer = pair.Key;
            var expectedMaterials = pair.Value;
            if (renderer == null || !HasAnyMaterial(expectedMaterials))
            {
                continue;
            }

            var currentMaterials = renderer.sharedMaterials;
            if (HasAnyMaterial(currentMaterials))
            {
                continue;
            }

            renderer.sharedMaterials = expectedMaterials.ToArray();
            repaired++;
        }

        return repaired;
    }

    private static bool HasAnyMaterial(Material[] materials)
    {
        if (materials == null || materials.Length == 0)
        {
            return false;
        }

        foreach (var material in materials)
        {
            if (material != null)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Debug dump of at most 12 renderers, listing each slot's material, shader, primary texture
    /// and colour; the remaining renderers are only counted.
    /// </summary>
    private static void LogMaterialSnapshot(GameObject root, string phase)
    {
        if (root == null)
        {
            UnityEngine.Debug.Log($"[OneClick][MaterialSnapshot:{phase}] root=null");
            return;
        }

        var renderers = root.GetComponentsInChildren<Renderer>(true);
        var sb = new StringBuilder();
        sb.AppendLine($"[OneClick][MaterialSnapshot:{phase}] root={root.name} renderers={renderers.Length}");

        var max = Mathf.Min(renderers.Length, 12);
        for (var i = 0; i < max; i++)
        {
            var renderer = renderers[i];
            if (renderer == null)
            {
                continue;
            }

            var path = GetTransformPath(renderer.transform, root.transform);
            var materials = renderer.sharedMaterials ?? Array.Empty<Material>();
            sb.Append("  ");
            sb.Append(path);
            sb.Append(" :: ");
            sb.Append(renderer.GetType().Name);
            sb.Append(" :: mats=");
            sb.Append(materials.Length);
            for (var j = 0; j < materials.Length; j++)
            {
                var mat = materials[j];
                var shader = mat != null && mat.shader != null ? mat.shader.name : "<null>";
                var tex = GetPrimaryTextureName(mat);
                var color = GetPrimaryColorDescription(mat);
                sb.Append(" | [");
                sb.Append(j);
                sb.Append("] ");
                sb.Append(mat != null ? mat.name : "<null>");
                sb.Append(" / ");
                sb.Append(shader);
                sb.Append(" / tex=");
                sb.Append(tex);
                sb.Append(" / color=");
                sb.Append(color);
            }

            sb.AppendLine();
        }

        if (renderers.Length > max)
        {
            sb.Append("  ... ");
            sb.Append(renderers.Length - max);
            sb.AppendLine(" more renderer(s)");
        }

        UnityEngine.Debug.Log(sb.ToString());
    }

    /// <summary>
    /// Returns the name of the first texture found among base colour, metallic-roughness, normal,
    /// occlusion, then emissive slots; used only for logging.
    /// </summary>
    private static string GetPrimaryTextureName(Material material)
    {
        if (material == null)
        {
            return "<null>";
        }

        Texture tex = null;
        if (material.HasProperty("_BaseMap"))
        {
            tex = material.GetTexture("_BaseMap");
        }
        if (tex == null && material.HasProperty("_MainTex"))
        {
            tex = material.GetTexture("_MainTex");
        }
        if (tex == null && material.HasProperty("_BaseColorTexture"))
        {
            tex = material.GetTexture("_BaseColorTexture");
        }
        if (tex == null && material.HasProperty("baseColorTexture"))
        {
            tex = material.GetTexture("baseColorTexture");
        }
        if (tex == null && material.HasProperty("metallicRoughnessTexture"))
        {
            tex = material.GetTexture("metallicRoughnessTexture");
        }
        if (tex == null && material.HasProperty("normalTexture"))
        {
            tex = material.GetTexture("normalTexture");
        }
        if (tex == null && material.HasProperty("occlusionTexture"))
        {
            tex = material.GetTexture("occlusionTexture");
        }
        if (tex == null && material.HasProperty("emissiveTexture"))
        {
            tex = material.GetTexture("emissiveTexture");
        }

        return tex != null ? tex.name : "<none>";
    }

    /// <summary>
    /// This logging order starts at _BaseColor, while TryGetColor tries the glTF baseColorFactor
    /// first.
    /// </summary>
    private static string GetPrimaryColorDescription(Material material)
    {
        if (material == null)
        {
            return "<null>";
        }

        if (TryGetMaterialColor(material, "_BaseColor", out var baseColor))
        {
            return FormatColor(baseColor);
        }
        if (TryGetMaterialColor(material, "_Color", out var color))
        {
            return FormatColor(color);
        }
        if (TryGetMaterialColor(material, "baseColorFactor", out var gltfBase))
        {
            return FormatColor(gltfBase);
        }
        if (TryGetMaterialColor(material, "baseColor", out var gltfColor))
        {
            return FormatColor(gltfColor);
        }

        return "<none>";
    }

    private static bool TryGetMaterialColor(Material material, string propertyName, out Color color)
    {
        color = Color.white;
        if (material == null || string.IsNullOrWhiteSpace(propertyName) || !material.HasProperty(propertyName))
        {
            return false;
        }

        try
        {
            color = material.GetColor(propertyName);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string FormatColor(Color color)
    {
        return $"({color.r:F2},{color.g:F2},{color.b:F2},{color.a:F2})";
    }

    /// <summary>
    /// Builds the path from current up to, but not including, stopAtExclusive: root/Armature/Hips
    /// with stop root gives Armature/Hips. If current is the stop itself, its own name is returned.
    /// </summary>
    private static string GetTransformPath(Transform current, Transform stopAtExclusive)
    {
        if (current == null)
        {
            return "<null>";
        }

        var stack = new List<string>();
        var t = current;
        while (t != null && t != stopAtExclusive)
        {
            stack.Add(t.name);
            t = t.parent;
        }

        stack.Reverse();
        return stack.Count > 0 ? string.Join("/", stack) : current.name;
    }

    /// <summary>
    /// Freezes the model for expression work. It stops the single-clip graph and invalidates
    /// preview loops. Every Animator under root is disabled with its controller cleared and speed
    /// zeroed, and every legacy Animation is stopped.
    /// </summary>
    private void PauseAnimatorsForExpressionTesting(GameObject root)
    {
        if (root == null)
        {
            return;
        }

        // Expression testing only needs a stable mesh/material to work against.
        // Stop the single-clip preview and disable every animator on the loaded model.
        // Otherwise the animation can mutate eye materials while the user is
        // generating expressions, which competes directly with the face patch workflow.
        StopSingleClipPreview();
        _previewAnimator = null;
        _previewVersion++;

        var animators = root.GetComponentsInChildren<Animator>(true);
        foreach (var animator in animators)
        {
            if (animator == null)
            {
                continue;
            }

            animator.applyRootMotion = false;
            animator.speed = 0f;
            animator.runtimeAnimatorController = null;
            animator.enabled = false;
        }

        var legacyAnimations = root.GetComponentsInChildren<Animation>(true);
        foreach (var animation in legacyAnimations)
        {
            if (animation == null)
            {
                continue;
            }

            animation.Stop();
            animation.enabled = false;
        }

        if (animators.Length > 0 || legacyAnimations.Length > 0)
        {
            SetStatus(RM_Loc.T("表情確認用にアニメーション停止"));
        }
    }

    /// <summary>
    /// Both previews only write the speed parameter, so they do nothing while no preview animator
    /// is attached.
    /// </summary>
    public void PreviewIdle()
    {
        SetAnimatorSpeed(0f);
    }

    public void PreviewWalk()
    {
        SetAnimatorSpeed(walkSpeedValue);
    }

    /// <summary>
    /// Attaches preview animation to the rig root. The arm corrector captures the current pose
    /// first. An existing valid humanoid animator is reused when found, otherwise the runtime
    /// binder builds one. A single-clip controller plays through a PlayableGraph, multi-clip
    /// controllers run normally, and errors are logged, leaving the model static.
    /// </summary>
    private void TryAttachPreviewAnimator(GameObject root, Transform rigRoot)
    {
        StopSingleClipPreview();
        _previewAnimator = null;
        _previewVersion++;

        if (root == null)
        {
            return;
        }

        if (animatorController == null)
        {
            UnityEngine.Debug.LogWarning("[OneClick] Animator controller が未設定です。");
            return;
        }

        try
        {
            var animatorRoot = rigRoot != null ? rigRoot.gameObject : root;
            var poseRoot = rigRoot != null ? rigRoot : root.transform;
            // The corrector captures its rest pose now, before any animation runs, so it corrects
            // toward the loaded pose, including a forced A-pose.
            var poseCorrector = PrepareArmPoseCorrector(animatorRoot, poseRoot);
            // Continuous correction needs more than one clip; single-clip previews keep the
            // corrector disabled.
            var useContinuousCorrection = ShouldUseContinuousArmPoseCorrection(animatorController);
            var reuseExistingHumanoidAnimator = ShouldReuseExistingHumanoidAnimator(animatorController);
            if (poseCorrector != null)
            {
                poseCorrector.enabled = useContinuousCorrection;
            }

            if (!reuseExistingHumanoidAnimator)
            {
                DisableOtherAnimatorsForRuntimeBinding(root, animatorRoot);
                UnityEngine.Debug.Log(
                    $"[OneClick] Forcing runtime-built avatar for controller {animatorController.name} (clips={animatorController.animationClips.Length}).");
            }

            // Falls back to the runtime binder when no valid humanoid animator is found.
            var attachedUsingExistingAvatar = reuseExistingHumanoidAnimator
                && TryAttachUsingExistingHumanoidAnimator(root.transform, rigRoot);
            if (!attachedUsingExistingAvatar)
            {
                RM_RuntimeAnimationBinder.AttachAnimator(
                    animatorRoot,
                    animatorController,
                    applyRootMotion: false,
                    RM_RuntimeAnimationBinder.BuildOptions.MeshyRuntime);
                _previewAnimator = animatorRoot.GetComponent<Animator>();
            }

            if (_previewAnimator == null)
            {
                UnityEngine.Debug.LogWarning("[OneClick] Animator 適用後にコンポーネントが見つかりません。");
                return;
            }

            // Exactly one clip takes the Playables route; otherwise the controller itself is
            // restarted.
            var previewClip = GetSinglePreviewClip(animatorController);
            if (previewClip != null)
            {
                StartSingleClipPreview(_previewAnimator, previewClip);
            }
            else
            {
                ForceStartAnimatorPlayback(_previewAnimator);
                _previewAnimator.Update(0f);
            }

            if (useContinuousCorrection)
            {
                poseCorrector?.ApplyNow();
            }
            else if (poseCorrector != null)
            {
                UnityEngine.Debug.Log($"[OneClick] Runtime arm pose correction disabled for controller {animatorController.name} (clips={animatorController.animationClips.Length}).");
            }

            if (logPoseDiagnostics)
            {
                UnityEngine.Debug.Log(RM_RuntimeAnimationBinder.FormatArmDiagnostics(_previewAnimator, "prototype_after_attach"));
            }
            LogAnimatorStateSnapshot(_previewAnimator, "after_attach");

            // The version is captured now, so the monitor stops once another load, pause or attach
            // bumps it.
            MonitorAnimatorPlaybackAsync(_previewAnimator, _previewVersion).Forget();

            if (autoPreviewMotion && ShouldUsePreviewLoop(animatorController, _previewAnimator))
            {
                StartPreviewLoop().Forget();
            }
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[OneClick] Animator 適用に失敗: " + ex.Message);
        }
    }

    /// <summary>
    /// Alternates speed 0 for idleSeconds and walkSpeedValue for walkSeconds. It stops when the
    /// component is destroyed, the animator is cleared, or the version changes.
    /// </summary>
    private async UniTaskVoid StartPreviewLoop()
    {
        var myVersion = _previewVersion;
        var ct = this.GetCancellationTokenOnDestroy();
        while (!ct.IsCancellationRequested && _previewAnimator != null && myVersion == _previewVersion)
        {
            SetAnimatorSpeed(0f);
            await UniTask.Delay(TimeSpan.FromSeconds(idleSeconds), cancellationToken: ct);
            if (ct.IsCancellationRequested || _previewAnimator == null || myVersion != _previewVersion)
            {
                break;
            }

            SetAnimatorSpeed(walkSpeedValue);
            await UniTask.Delay(TimeSpan.FromSeconds(walkSeconds), cancellationToken: ct);
        }
    }

    /// <summary>
    /// Does nothing without an animator, a parameter name, or a matching parameter.
    /// </summary>
    private void SetAnimatorSpeed(float value)
    {
        if (_previewAnimator == null || string.IsNullOrWhiteSpace(animatorSpeedParameter))
        {
            return;
        }

        if (!AnimatorHasParameter(_previewAnimator, animatorSpeedParameter))
        {
            return;
        }

        _previewAnimator.SetFloat(animatorSpeedParameter, value);
    }

    /// <summary>
    /// Reuses or adds the corrector on the animator's object, configures the three blends, and
    /// captures the rest pose. Returns null when disabled or when an input is missing.
    /// </summary>
    private RM_RuntimeArmPoseCorrector PrepareArmPoseCorrector(GameObject owner, Transform poseRoot)
    {
        if (!useRuntimeArmPoseCorrector || owner == null || poseRoot == null)
        {
            return null;
        }

        var corrector = owner.GetComponent<RM_RuntimeArmPoseCorrector>();
        if (corrector == null)
        {
            corrector = owner.AddComponent<RM_RuntimeArmPoseCorrector>();
        }

        corrector.Configure(
            shoulderCorrectionBlend,
            upperArmCorrectionBlend,
            lowerArmCorrectionBlend);
        corrector.CaptureRestPose(poseRoot);
        return corrector;
    }

    /// <summary>
    /// True only for controllers with more than one clip.
    /// </summary>
    private static bool ShouldUseContinuousArmPoseCorrection(RuntimeAnimatorController controller)
    {
        if (controller == null)
        {
            return false;
        }

        var clips = controller.animationClips;
        return clips != null && clips.Length > 1;
    }

    /// <summary>
    /// Returns the clip only when the controller has exactly one.
    /// </summary>
    private static AnimationClip GetSinglePreviewClip(RuntimeAnimatorController controller)
    {
        if (controller == null)
        {
            return null;
        }

        var clips = controller.animationClips;
        return clips != null && clips.Length == 1 ? clips[0] : null;
    }

    /// <summary>
    /// Needs more than one clip and a parameter literally named SpeedMultiplyer.
    /// </summary>
    private static bool ShouldUsePreviewLoop(RuntimeAnimatorController controller, Animator animator)
    {
        if (controller == null || animator == null)
        {
            return false;
        }

        var clips = controller.animationClips;
        return clips != null
               && clips.Length > 1
               && AnimatorHasParameter(animator, "SpeedMultiplyer");
    }

    private static bool ShouldReuseExistingHumanoidAnimator(RuntimeAnimatorController controller)
    {
        return controller != null;
    }

    /// <summary>
    /// Disables every Animator except the one on animatorRoot, so only one animator drives the rig.
    /// </summary>
    private static void DisableOtherAnimatorsForRuntimeBinding(GameObject root, GameObject animatorRoot)
    {
        if (root == null)
        {
            return;
        }

        foreach (var animator in root.GetComponentsInChildren<Animator>(true))
        {
            if (animator == null)
            {
                continue;
            }

            if (animatorRoot != null && animator.gameObject == animatorRoot)
            {
                continue;
            }

            animator.enabled = false;
        }
    }

    /// <summary>
    /// Enables and resets the animator, makes it always animate and rebinds it, then restarts layer
    /// 0 from normalized time 0. Play errors are logged.
    /// </summary>
    private static void ForceStartAnimatorPlayback(Animator animator)
    {
        if (animator == null)
        {
            return;
        }

        animator.enabled = true;
        animator.speed = 1f;
        animator.updateMode = AnimatorUpdateMode.Normal;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        animator.Rebind();

        if (animator.runtimeAnimatorController == null)
        {
            return;
        }

        try
        {
            animator.Play(0, 0, 0f);
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogWarning("[OneClick] Animator.Play failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Plays one clip without the controller. The controller is removed and the animator rebound,
    /// then a PlayableGraph in manual time mode feeds the clip to it. Update advances and loops the
    /// graph; foot and playable IK are off, and the duration is set to the clip length so looping
    /// knows where to wrap.
    /// </summary>
    private void StartSingleClipPreview(Animator animator, AnimationClip clip)
    {
        if (animator == null || clip == null)
        {
            return;
        }

        StopSingleClipPreview();

        animator.enabled = true;
        animator.speed = 1f;
        animator.updateMode = AnimatorUpdateMode.Normal;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        animator.runtimeAnimatorController = null;
        animator.Rebind();

        _singleClipPreviewGraph = PlayableGraph.Create("RuntimeMeshySingleClipPreview");
        _singleClipPreviewGraph.SetTimeUpdateMode(DirectorUpdateMode.Manual);

        var output = AnimationPlayableOutput.Create(_singleClipPreviewGraph, "Animation", animator);
        _singleClipPreviewPlayable = AnimationClipPlayable.Create(_singleClipPreviewGraph, clip);
        _singleClipPreviewPlayable.SetApplyFootIK(false);
        _singleClipPreviewPlayable.SetApplyPlayableIK(false);
        _singleClipPreviewPlayable.SetDuration(clip.length);
        _singleClipPreviewPlayable.SetTime(0d);
        _singleClipPreviewPlayable.SetSpeed(1d);
        _singleClipPreviewPlayable.Play();
        output.SetSourcePlayable(_singleClipPreviewPlayable);
        _singleClipPreviewGraph.Play();

        // Applies the first frame now instead of waiting for Update.
        animator.Update(0f);

        UnityEngine.Debug.Log($"[OneClick] Playing single clip via Playables: clip={clip.name}, length={clip.length:F3}");
        LogSingleClipDiagnostics(clip);
    }

    /// <summary>
    /// Stops and destroys the graph when it is valid, ignoring errors. After Destroy, IsValid is
    /// false, so Update stops evaluating it.
    /// </summary>
    private void StopSingleClipPreview()
    {
        if (_singleClipPreviewGraph.IsValid())
        {
            try
            {
                _singleClipPreviewGraph.Stop();
            }
            catch
            {
                // ignore
            }

            try
            {
                _singleClipPreviewGraph.Destroy();
            }
            catch
            {
                // ignore
            }
        }
    }

    /// <summary>
    /// Logs animator state 0.25, 1.00 and 5.00 seconds after attach, from delays of 0.25, 0.75 and
    /// 4.0 s. Stops early if the version changes.
    /// </summary>
    private async UniTaskVoid MonitorAnimatorPlaybackAsync(Animator animator, int version)
    {
        if (animator == null)
        {
            return;
        }

        var ct = this.GetCancellationTokenOnDestroy();
        await UniTask.Delay(TimeSpan.FromSeconds(0.25), cancellationToken: ct);
        if (ct.IsCancellationRequested || animator == null || version != _previewVersion)
        {
            return;
        }

        LogAnimatorStateSnapshot(animator, "after_0.25s");

        await UniTask.Delay(TimeSpan.FromSeconds(0.75), cancellationToken: ct);
        if (ct.IsCancellationRequested || animator == null || version != _previewVersion)
        {
            return;
        }

        LogAnimatorStateSnapshot(animator, "after_1.00s");

        await UniTask.Delay(TimeSpan.FromSeconds(4.0), cancellationToken: ct);
        if (ct.IsCancellationRequested || animator == null || version != _previewVersion)
        {
            return;
        }

        LogAnimatorStateSnapshot(animator, "after_5.00s");
    }

    /// <summary>
    /// Also logs bone state and single-clip graph state. Because this method is static, the graph's
    /// owner is found with FindOwnerInstance.
    /// </summary>
    private static void LogAnimatorStateSnapshot(Animator animator, string label)
    {
        if (animator == null)
        {
            return;
        }

        var info = animator.GetCurrentAnimatorStateInfo(0);
        var clipName = animator.runtimeAnimatorController != null
            ? string.Join(", ", animator.runtimeAnimatorController.animationClips.Select(clip => clip != null ? clip.name : "<null>"))
            : "<none>";
        UnityEngine.Debug.Log(
            $"[OneClick] Animator state {label}: enabled={animator.enabled}, speed={animator.speed:F2}, updateMode={animator.updateMode}, stateHash={info.fullPathHash}, normalizedTime={info.normalizedTime:F3}, length={info.length:F3}, loop={info.loop}, clips=[{clipName}]");
        LogHumanoidBoneSnapshot(animator, label);

        var instance = FindOwnerInstance(animator);
        if (instance != null)
        {
            instance.LogSingleClipPreviewState(label);
        }
    }

    /// <summary>
    /// Scans all instances, inactive ones included, for the one whose preview animator is this
    /// animator.
    /// </summary>
    private static RM_OneClickImageToHumanoidButton FindOwnerInstance(Animator animator)
    {
        if (animator == null)
        {
            return null;
        }

        return FindObjectsByType<RM_OneClickImageToHumanoidButton>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .FirstOrDefault(instance => instance != null && instance._previewAnimator == animator);
    }

    private void LogSingleClipPreviewState(string label)
    {
        if (!_singleClipPreviewGraph.IsValid() || _singleClipPreviewPlayable.IsNull())
        {
            return;
        }

        UnityEngine.Debug.Log(
            $"[OneClick] Single clip preview {label}: graphPlaying={_singleClipPreviewGraph.IsPlaying()}, timeUpdateMode={_singleClipPreviewGraph.GetTimeUpdateMode()}, clipTime={_singleClipPreviewPlayable.GetTime():F3}, duration={_singleClipPreviewPlayable.GetDuration():F3}, speed={_singleClipPreviewPlayable.GetSpeed():F3}");
    }

    private static void LogSingleClipDiagnostics(AnimationClip clip)
    {
        if (clip == null)
        {
            return;
        }

        UnityEngine.Debug.Log(
            $"[OneClick] Single clip diagnostics: name={clip.name}, humanMotion={clip.humanMotion}, legacy={clip.legacy}, empty={clip.empty}, length={clip.length:F3}, frameRate={clip.frameRate:F3}, wrapMode={clip.wrapMode}");
    }

    /// <summary>
    /// Logs key humanoid bone transforms and whether the first skinned mesh is bound to them.
    /// Skipped unless the avatar is valid and human.
    /// </summary>
    private static void LogHumanoidBoneSnapshot(Animator animator, string label)
    {
        static string FormatBone(Transform bone)
        {
            if (bone == null)
            {
                return "<null>";
            }

            var euler = bone.localRotation.eulerAngles;
            return $"{bone.name} localRot=({euler.x:F1},{euler.y:F1},{euler.z:F1}) localPos=({bone.localPosition.x:F3},{bone.localPosition.y:F3},{bone.localPosition.z:F3})";
        }

        static string FormatPath(Transform bone, Transform stopAtExclusive)
        {
            if (bone == null)
            {
                return "<null>";
            }

            var stack = new List<string>();
            var current = bone;
            while (current != null && current != stopAtExclusive)
            {
                stack.Add(current.name);
                current = current.parent;
            }

            stack.Reverse();
            return stack.Count > 0 ? string.Join("/", stack) : bone.name;
        }

        if (animator == null || animator.avatar == null || !animator.avatar.isValid || !animator.avatar.isHuman)
        {
            return;
        }

        var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
        var head = animator.GetBoneTransform(HumanBodyBones.Head);
        var leftUpperArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
        var rightUpperArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
        var leftLowerArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
        var rightLowerArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);

        UnityEngine.Debug.Log(
            $"[OneClick] Bone snapshot {label}: hips={FormatBone(hips)} head={FormatBone(head)} lua={FormatBone(leftUpperArm)} rua={FormatBone(rightUpperArm)} lla={FormatBone(leftLowerArm)} rla={FormatBone(rightLowerArm)}");

        var renderer = animator.GetComponentInChildren<SkinnedMeshRenderer>(true);

        // Reads the renderer found below; it is only called after the null check on that renderer
        // passes.
        bool ContainsBone(Transform target)
        {
            if (target == null || renderer.bones == null)
            {
                return false;
            }

            foreach (var candidate in renderer.bones)
            {
                if (candidate == target)
                {
                    return true;
                }
            }

            return false;
        }

        if (renderer == null)
        {
            return;
        }

        UnityEngine.Debug.Log(
            $"[OneClick] SkinnedMesh binding {label}: renderer={FormatPath(renderer.transform, animator.transform.parent)} rootBone={FormatPath(renderer.rootBone, animator.transform.parent)} contains(lua={ContainsBone(leftUpperArm)}, rua={ContainsBone(rightUpperArm)}, lla={ContainsBone(leftLowerArm)}, rla={ContainsBone(rightLowerArm)}, head={ContainsBone(head)}) bones={renderer.bones?.Length ?? 0}");
    }

    /// <summary>
    /// Puts the configured controller on an existing valid humanoid animator and starts it. Returns
    /// false when none is found.
    /// </summary>
    private bool TryAttachUsingExistingHumanoidAnimator(Transform searchRoot, Transform rigRoot)
    {
        var animator = FindExistingHumanoidAnimator(searchRoot, rigRoot);
        if (animator == null)
        {
            return false;
        }

        animator.runtimeAnimatorController = animatorController;
        animator.applyRootMotion = false;
        ForceStartAnimatorPlayback(animator);
        animator.Update(0f);
        _previewAnimator = animator;

        var clipNames = animator.runtimeAnimatorController != null
            ? string.Join(", ", animator.runtimeAnimatorController.animationClips.Select(clip => clip != null ? clip.name : "<null>"))
            : "<none>";
        UnityEngine.Debug.Log(
            $"[OneClick] Using existing humanoid animator: root={animator.gameObject.name}, enabled={animator.enabled}, speed={animator.speed:F2}, human={animator.avatar != null && animator.avatar.isHuman}, valid={animator.avatar != null && animator.avatar.isValid}, clips=[{clipNames}]");
        return true;
    }

    /// <summary>
    /// Candidates in order: searchRoot's own animator, the rig root's, the nearest one above the
    /// rig root, then the first below searchRoot. The first with a valid human avatar wins.
    /// </summary>
    private static Animator FindExistingHumanoidAnimator(Transform searchRoot, Transform rigRoot)
    {
        if (searchRoot == null)
        {
            return null;
        }

        var candidates = new[]
        {
            searchRoot.GetComponent<Animator>(),
            rigRoot != null ? rigRoot.GetComponent<Animator>() : null,
            rigRoot != null ? rigRoot.GetComponentInParent<Animator>() : null,
            searchRoot.GetComponentInChildren<Animator>(true),
        };

        foreach (var animator in candidates)
        {
            if (animator != null && animator.avatar != null && animator.avatar.isValid && animator.avatar.isHuman)
            {
                return animator;
            }
        }

        return null;
    }

    /// <summary>
    /// Ordinal name match over the animator's parameters.
    /// </summary>
    private static bool AnimatorHasParameter(Animator animator, string parameterName)
    {
        if (animator == null || string.IsNullOrWhiteSpace(parameterName))
        {
            return false;
        }

        foreach (var parameter in animator.parameters)
        {
            if (string.Equals(parameter.name, parameterName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rotates both upper arms so each upper-to-lower arm direction points out and down from the
    /// spine. Down is the hips-to-neck (or head) direction negated, and out is the shoulder axis
    /// flattened onto the plane across the spine. All six bones must exist, and near-zero spine or
    /// shoulder vectors leave the pose unchanged.
    /// </summary>
    private static void ApplyPreviewAPose(Transform root)
    {
        if (root == null)
        {
            return;
        }

        var hips = FindBone(root, "Hips");
        var neck = FindBone(root, "Neck") ?? FindBone(root, "Head");
        var leftUpperArm = FindBone(root, "LeftUpperArm");
        var rightUpperArm = FindBone(root, "RightUpperArm");
        var leftLowerArm = FindBone(root, "LeftLowerArm");
        var rightLowerArm = FindBone(root, "RightLowerArm");

        if (hips == null || neck == null || leftUpperArm == null || rightUpperArm == null || leftLowerArm == null || rightLowerArm == null)
        {
            return;
        }

        var spineDir = (neck.position - hips.position);
        if (spineDir.sqrMagnitude < 0.000001f)
        {
            return;
        }
        spineDir.Normalize();

        // Projection removes any part of the shoulder axis that runs along the spine, so a tilted
        // torso still gives a sideways direction at right angles to it.
        var spineRight = Vector3.ProjectOnPlane(rightUpperArm.position - leftUpperArm.position, spineDir);
        if (spineRight.sqrMagnitude < 0.000001f)
        {
            return;
        }
        spineRight.Normalize();

        // A-pose: ダウン寄り（-spineDir）を強めて垂らし、外向きは控えめ
        var leftDesired = (-spineRight * 0.82f + (-spineDir) * 0.57f).normalized;
        var rightDesired = ( spineRight * 0.82f + (-spineDir) * 0.57f).normalized;

        // The left arm uses the negated right axis. Both directions mix 0.82 outward with 0.57
        // downward before normalizing.
        AlignUpperArmToAPose(leftUpperArm, leftLowerArm, leftDesired);
        AlignUpperArmToAPose(rightUpperArm, rightLowerArm, rightDesired);
    }

    /// <summary>
    /// Rotates the upper arm in world space by the shortest rotation from its current direction to
    /// the desired one. Skipped when the two bones nearly coincide.
    /// </summary>
    private static void AlignUpperArmToAPose(Transform upperArm, Transform lowerArm, Vector3 desiredDir)
    {
        var currentDir = (lowerArm.position - upperArm.position);
        if (currentDir.sqrMagnitude < 0.0001f)
        {
            return;
        }

        var delta = Quaternion.FromToRotation(currentDir.normalized, desiredDir.normalized);
        upperArm.rotation = delta * upperArm.rotation;
    }

    /// <summary>
    /// Returns the first name match in GetComponentsInChildren order, root and inactive objects
    /// included, ignoring case.
    /// </summary>
    private static Transform FindBone(Transform root, string boneName)
    {
        if (root == null || string.IsNullOrWhiteSpace(boneName))
        {
            return null;
        }

        foreach (var tr in root.GetComponentsInChildren<Transform>(true))
        {
            if (string.Equals(tr.name, boneName, StringComparison.OrdinalIgnoreCase))
            {
                return tr;
            }
        }

        return null;
    }

    /// <summary>
    /// Prefers a direct child named Armature, then any transform named Armature, then a transform
    /// with a skinned mesh below it, and finally the first child or the root itself.
    /// </summary>
    private Transform FindPreferredRigRoot(Transform root)
    {
        if (root == null)
        {
            return null;
        }

        for (var i = 0; i < root.childCount; i++)
        {
            var child = root.GetChild(i);
            if (string.Equals(child.name, "Armature", StringComparison.OrdinalIgnoreCase))
            {
                return child;
            }
        }

        var all = root.GetComponentsInChildren<Transform>(true);
        foreach (var tr in all)
        {
            if (string.Equals(tr.name, "Armature", StringComparison.OrdinalIgnoreCase))
            {
                return tr;
            }
        }

        foreach (var tr in all)
        {
            if (tr.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
            {
                return tr;
            }
        }

        return root.childCount > 0 ? root.GetChild(0) : root;
    }

    // ====== Export GLB ブリッジ（ExportBridge を動的検出して呼ぶ） ======
    private async UniTask<bool> ExportGlbAsync(GameObject root, string outPath, CancellationToken ct)
    {
        try
        {
            // Looked up by assembly-qualified name at runtime, so the export assembly is optional.
            // A missing type or method returns false with an error log.
            var bridgeType = Type.GetType("RuntimeMeshy.ExportBridge.RM_GltfExportBridge, RuntimeMeshy.ExportBridge");
            if (bridgeType != null)
            {
                var m = bridgeType.GetMethod("SaveGlbAsync", BindingFlags.Public | BindingFlags.Static);
                if (m != null)
                {
                    // Expects a static SaveGlbAsync(GameObject, string) that returns Task<bool>. A
                    // different signature throws and is caught below.
                    var task = (Task<bool>)m.Invoke(null, new object[] { root, outPath });
                    return await task;
                }
            }

            UnityEngine.Debug.LogError("[OneClick] ExportBridge が見つかりません。");
            return false;
        }
        catch (Exception ex)
        {
            UnityEngine.Debug.LogError("[OneClick] Export 例外: " + ex.Message);
            return false;
        }
    }

    #endregion

    /// <summary>
    /// Settings used for the cloud job, image check and save calls. When this is empty, the shared
    /// asset is loaded on each use.
    /// </summary>
    [Header("Cloud App Save")]
    [SerializeField] private RM_CloudStreamingSettings cloudStreamingSettings;

    [SerializeField] private bool regenerateExpressionsOnButtonClick = false;

    #region Runtime State
    /// <summary>
    /// The character currently shown; replaced by each load and cleared by AbortLoad.
    /// </summary>
    private GameObject _spawned;
    /// <summary>
    /// Hidden generated model kept for material transfer; destroyed at the start of the next load.
    /// </summary>
    private GameObject _generatedSource;
    /// <summary>
    /// Set and cleared only through SetRunning.
    /// </summary>
    private bool _isRunning;

    // Face patch
    private RM_FacePatchController _facePatch;
    private RectTransform _runtimeExpressionPanel;
    private Button _runtimeResumeButton;

    // モデルの実体パス（保存スロット用）
    private string _currentGenGlbPath;
    private string _currentRigGlbPath;
    private string _currentMergedGlbPath;

    private Animator _previewAnimator;
    /// <summary>
    /// Incremented on every load, pause and animator attach. Async loops compare it with their
    /// captured value and stop when it differs.
    /// </summary>
    private int _previewVersion;

    // Local generation stage progress. The status text shows
    // "工程 3/7" and "フェーズ 42%".
    private int _localGenerationStageIndex;
    /// <summary>
    /// Stage fields read by BuildLocalGenerationStageStatus; a zero index means no stage is active.
    /// </summary>
    private int _localGenerationStageTotal;
    private string _localGenerationStageLabel = string.Empty;
    private float _localGenerationStageProgress;

    // Single-clip preview playback
    private PlayableGraph _singleClipPreviewGraph;
    /// <summary>
    /// Meaningful only while a single-clip preview runs; Update checks the graph's IsValid before
    /// evaluating.
    /// </summary>
    private AnimationClipPlayable _singleClipPreviewPlayable;
    #endregion
}
