/*
 * Holds the inspector settings and runtime state for the streaming character view, and works out
 * how to frame a loaded character for an upper-body shot. Framing prefers humanoid bone positions
 * through TryBuildHumanoidFrameInfo and its Resolve helpers. BuildRendererFrameInfo fills the same
 * CharacterFrameInfo from renderer bounds alone. FindPreferredRigRoot,
 * FindExistingHumanoidAnimator and DisableOtherAnimators pick one humanoid Animator on an imported
 * model and switch off the others. TryRenderObsFrameWithVideoOverlay hands the preview camera, the
 * preview image and the video overlay to an RM_ObsFrameComposer, and does so only while this
 * object sits in the runtime output scene.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Cysharp.Threading.Tasks;
using GLTFast;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;
using Debug = UnityEngine.Debug;
using TMPro;

public sealed partial class RM_AituberStreamingUi : MonoBehaviour
{
    [Header("Scene")]
    [SerializeField] private string homeSceneName = "VTuberHome";
    [SerializeField] private bool loadPendingCharacterOnStart = true;
    [SerializeField] private bool clearPendingCharacterAfterLoad = true;
    [SerializeField] private string runtimeOutputSceneName = "VTuberStreamingRuntime";
    [Tooltip("Runtime 出力レイアウト適用時に PreviewFrame 以外の兄弟 UI を非表示にする。旧シーンの残骸整理用。新 VTuber 配信シーンではステータス UI を残すため無効にする。")]
    [SerializeField] private bool hideSiblingUiInRuntimeOutput = true;
    [SerializeField] private int previewTextureWidth = 1600;
    [SerializeField] private int previewTextureHeight = 900;
    [Tooltip("配信プレビューカメラを平行投影にする。作成画面のモデル/表情プレビュー（平行投影）と同じ平たい見え方になり、近距離の透視投影で顔の側面や肩が小さく写って横に潰れて見える現象を防ぐ。")]
    [SerializeField] private bool previewCameraOrthographic = true;
    [Tooltip("メッシュ上部(顔・頭まわり)のスキンウェイトを Head ボーン100%に張り替え、肩/腕/脊髄へのウェイト漏れで顔がアニメーションに引っ張られて変形(ぶよぶよ)するのを防ぐ。")]
    [SerializeField] private bool stabilizeHeadWeights = true;
    [SerializeField, Range(0.6f, 0.95f)] private float stabilizeHeadHeightRatio = 0.78f;
    [Tooltip("動画生成の参照フレームをオフスクリーン合成でキャプチャする解像度。配信出力の 1920x1080 に合わせる。")]
    [SerializeField] private int captureFrameWidth = 1920;
    [SerializeField] private int captureFrameHeight = 1080;
    [SerializeField] private Color transparentPreviewBackground = new Color(0f, 0f, 0f, 0f);
    [SerializeField] private Color captureGreenBackground = new Color(0f, 1f, 0f, 1f);
    /// <summary>
    /// Share of the foot-to-head bone height used for the chest line when no chest bone sits lower;
    /// with 0.42 and a height of 1.4, the line is 0.588 above the feet.
    /// </summary>
    [SerializeField, Range(0.25f, 0.7f)] private float chestLineHeightRatio = 0.42f;
    [SerializeField, Range(0.9f, 1.35f)] private float upperBodyFramePadding = 1.0f;
    /// <summary>
    /// Extra room above the head bone, as a share of bone height: 0.01 on a height of 1.4 adds
    /// 0.014 before the result is compared with the renderer top.
    /// </summary>
    [SerializeField, Range(0f, 0.16f)] private float headTopExtraHeightRatio = 0.01f;
    [SerializeField, Range(-1f, 1f)] private float upperBodyVerticalBias = -0.06f;
    [SerializeField, Range(0.25f, 3f)] private float upperBodyScale = 1f;
    private bool _videoOverlayUseChromaKeyForCurrentClip = true;
    [SerializeField] private bool overlayUseChromaKey = true;
    [SerializeField] private KeyCode overlayPlayKey = KeyCode.A;
    [SerializeField, Range(0f, 2f)] private float overlayEndFadeSeconds = 0.5f;
    [SerializeField, Range(0f, 1f)] private float overlayAudioVolume = 1f;
    [Header("Short Video Auto Playback")]
    [SerializeField] private bool enableShortVideoAutoPlayback = true;
    [SerializeField] private float idleShortVideoMinSeconds = 12f;
    [SerializeField] private float idleShortVideoMaxSeconds = 24f;
    [SerializeField, Range(0f, 1f)] private float idleShortVideoPlayChance = 1f;
    [SerializeField] private float shortVideoMinimumGapSeconds = 8f;
    [SerializeField] private bool logShortVideoAutoPlayback = true;
    [SerializeField] private string fallbackPresetCatalogResourcePath = "AITuberStreamingPresetCatalog";
    [SerializeField] private string initialPresetId = "green_screen";
    [Header("Model")]
    [SerializeField] private bool safeLoad = true;
    [SerializeField] private float targetCharacterHeight = 1.55f;
    [SerializeField] private float modelYaw = 180f;
    [SerializeField] private Vector3 modelLocalOffset = Vector3.zero;
    [SerializeField] private bool transferGeneratedMaterials = true;
    [SerializeField] private bool applyFlatUnlitLook = true;
    [SerializeField] private bool createFacePatchForLipSync = true;
    [SerializeField] private string animatorSpeedParameter = "SpeedMultiplyer";
    [SerializeField] private bool useRuntimeArmPoseCorrector = true;
    [SerializeField, Range(0f, 1f)] private float shoulderCorrectionBlend = 0.2f;
    [SerializeField, Range(0f, 1f)] private float upperArmCorrectionBlend = 0.521f;
    [SerializeField] private bool autoPreviewMotion = true;
    [SerializeField] private float idleSeconds = 2f;
    [SerializeField] private float motionSeconds = 3f;
    [Tooltip("idle FBX を Legacy Animation で再生する時の速度。既定は 0.5（Idle_9 をゆっくり再生する標準状態）。")]
    [SerializeField, Range(0.25f, 2f)] private float idleMotionSpeed = 0.5f;
    [Tooltip("idle クリップをキャラ本来のバインドポーズ基準へ焼き直してから再生する。肩のラインが段差になる不具合の対策。切ると従来どおり絶対回転をそのまま適用する。")]
    [SerializeField] private bool retargetIdleClipToBindPose = true;
    [SerializeField, Range(0f, 1f)] private float bustIdleMotionScale = 0.5f;
    [SerializeField] private bool logMotionDiagnostics = true;
    [Header("Body Motion")]
    [SerializeField] private bool enableStreamingBodyMotion = true;
    [SerializeField] private float uiHideHintVisibleSeconds = 3f;
    [SerializeField] private float uiHideHintFadeSeconds = 0.8f;
    [SerializeField] private bool autoAddVtuberDrivers = true;
    private readonly List<RM_AituberStreamingPresetCatalog.StreamingPreset> _resolvedPresets = new List<RM_AituberStreamingPresetCatalog.StreamingPreset>();
    private readonly List<Button> _presetButtons = new List<Button>();
    private string _currentCharacterKey = string.Empty;
    private float _characterPitch = -15f;
    private string _loopingGeneratedVideoLocation = string.Empty;
    private string _lastVideoOverlayError = string.Empty;
    private string _pendingDeleteGeneratedVideoId = string.Empty;
    private readonly List<GameObject> _hiddenStreamingUiObjects = new List<GameObject>();
    /// <summary>
    /// Both start at -999 so they read as long before any real timestamp.
    /// </summary>
    private float _uiHideHintShownAt = -999f;
    private float _lastShortVideoStartedAt = -999f;
    private string _lastShortVideoId = string.Empty;
    private float _lastShortVideoDiagnosticAt = -999f;
    /// <summary>
    /// Ids compare case-insensitively, so ids that differ only in case count as one entry; the
    /// background sprite cache below uses the same rule.
    /// </summary>
    private readonly HashSet<string> _idleShortVideoIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _recentExpressionFamilies = new List<string>();
    private string _loadingExpressionKey = string.Empty;
    private static readonly TimeSpan StreamingWarmingWaitTimeout = TimeSpan.FromSeconds(120.0);
    private readonly Dictionary<string, Sprite> _generatedBackgroundSpriteCache = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
    private readonly List<Texture2D> _generatedBackgroundTextures = new List<Texture2D>();
    private static readonly string[] PriorityLazyLoadMouthKeys = { "close", "a" };
    private static readonly string[] RestLazyLoadMouthKeys = { "i", "u", "e", "o" };
    public static readonly Color GreenScreenBackgroundColor = new Color(0f, 1f, 0f, 1f);
    /// <summary>
    /// World-space framing result: Center is the midpoint to frame around, ChestY the chest line,
    /// TopY the highest point to keep, FullHeight the character height and UpperBodyHalfWidth the
    /// horizontal half extent; IsValid is false only on a default value.
    /// </summary>
    private struct CharacterFrameInfo
    {
        public bool IsValid;
        public Vector3 Center;
        public float ChestY;
        public float TopY;
        public float FullHeight;
        public float UpperBodyHalfWidth;
    }
    /// <summary>
    /// Returns false with a default info unless the animator has a valid human avatar and a Head
    /// bone; BuildRendererFrameInfo produces the same fields without bones.
    /// </summary>
    private bool TryBuildHumanoidFrameInfo(Animator animator, Bounds bounds, out CharacterFrameInfo info)
    {
        info = default;
        if (animator == null || animator.avatar == null || !animator.avatar.isValid || !animator.avatar.isHuman)
        {
            return false;
        }
        var head = animator.GetBoneTransform(HumanBodyBones.Head);
        if (head == null)
        {
            return false;
        }
        float footY = ResolveLowestFootY(animator, bounds.min.y);
        float headY = head.position.y;
        // Height from the lowest foot to the head bone, floored at 0.2 so a collapsed or inverted
        // rig still gives positive sizes.
        float boneHeight = Mathf.Max(0.2f, headY - footY);
        // With feet at 0 and the head at 1.4, this gives max(bounds top, 1.414).
        float topY = Mathf.Max(bounds.max.y, headY + boneHeight * headTopExtraHeightRatio);
        float chestY = ResolveChestY(animator, footY, boneHeight);
        float halfWidth = ResolveUpperBodyHalfWidth(animator, bounds, boneHeight);
        Vector3 center = ResolveUpperBodyCenter(animator, bounds);
        info = new CharacterFrameInfo
        {
            IsValid = true,
            Center = center,
            ChestY = Mathf.Min(chestY, topY - 0.2f),
            TopY = topY,
            FullHeight = Mathf.Max(boneHeight, bounds.size.y),
            UpperBodyHalfWidth = halfWidth
        };
        return true;
    }
    /// <summary>
    /// Lowest of the toe and foot bones; when none of the four bones exist, the bounds bottom
    /// passed in is returned.
    /// </summary>
    private float ResolveLowestFootY(Animator animator, float fallback)
    {
        var lowestY = float.PositiveInfinity;
        var footBones = new[] { HumanBodyBones.LeftToes, HumanBodyBones.RightToes, HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot };
        foreach (var boneType in footBones)
        {
            var bone = animator.GetBoneTransform(boneType);
            if (bone != null)
            {
                lowestY = Mathf.Min(lowestY, bone.position.y);
            }
        }
        return float.IsPositiveInfinity(lowestY) ? fallback : lowestY;
    }
    /// <summary>
    /// Takes the lower of the chest-type bone (Chest, then UpperChest, then Spine) and the ratio
    /// line, so the ratio caps how high the chest line can sit: feet at 0, height 1.4 and a chest
    /// bone at 1.1 give min(1.1, 0.588) = 0.588.
    /// </summary>
    private float ResolveChestY(Animator animator, float footY, float boneHeight)
    {
        var chest = animator.GetBoneTransform(HumanBodyBones.Chest)
            ?? animator.GetBoneTransform(HumanBodyBones.UpperChest) ?? animator.GetBoneTransform(HumanBodyBones.Spine);
        float fallback = footY + boneHeight * chestLineHeightRatio;
        return chest != null ? Mathf.Min(chest.position.y, fallback) : fallback;
    }
    /// <summary>
    /// Shoulder distance times 0.72, clamped to 22–55% of bone height: 0.3 m shoulders on a 1.4 rig
    /// give 0.216, which is raised to the 0.308 minimum. Without both shoulder-side bones, 55% of
    /// the bounds half-width is clamped the same way.
    /// </summary>
    private float ResolveUpperBodyHalfWidth(Animator animator, Bounds bounds, float boneHeight)
    {
        var leftShoulder = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm) ?? animator.GetBoneTransform(HumanBodyBones.LeftShoulder);
        var rightShoulder = animator.GetBoneTransform(HumanBodyBones.RightUpperArm) ?? animator.GetBoneTransform(HumanBodyBones.RightShoulder);
        if (leftShoulder != null && rightShoulder != null)
        {
            var shoulderWidth = Vector3.Distance(leftShoulder.position, rightShoulder.position);
            return Mathf.Clamp(shoulderWidth * 0.72f, boneHeight * 0.22f, boneHeight * 0.55f);
        }
        return Mathf.Clamp(bounds.extents.x * 0.55f, boneHeight * 0.22f, boneHeight * 0.55f);
    }
    /// <summary>
    /// The height is halfway between the chest and the head. The x and z values come from the
    /// renderer bounds, so the shot follows the mesh and not the spine.
    /// </summary>
    private static Vector3 ResolveUpperBodyCenter(Animator animator, Bounds bounds)
    {
        var head = animator.GetBoneTransform(HumanBodyBones.Head);
        var chest = animator.GetBoneTransform(HumanBodyBones.Chest)
            ?? animator.GetBoneTransform(HumanBodyBones.UpperChest) ?? animator.GetBoneTransform(HumanBodyBones.Spine);
        if (head != null && chest != null)
        {
            var center = Vector3.Lerp(chest.position, head.position, 0.5f);
            center.x = bounds.center.x;
            center.z = bounds.center.z;
            return center;
        }
        return bounds.center;
    }
    /// <summary>
    /// Version without bones: the chest line sits at chestLineHeightRatio of the bounds height
    /// above its bottom, and the width is clamped against the bounds height.
    /// </summary>
    private CharacterFrameInfo BuildRendererFrameInfo(Transform targetRoot)
    {
        var bounds = CalculateRendererBounds(targetRoot);
        float fullHeight = Mathf.Max(0.2f, bounds.size.y);
        float topY = bounds.max.y;
        float chestY = bounds.min.y + fullHeight * chestLineHeightRatio;
        return new CharacterFrameInfo
        {
            IsValid = true,
            Center = bounds.center,
            ChestY = Mathf.Min(chestY, topY - 0.2f),
            TopY = topY,
            FullHeight = fullHeight,
            UpperBodyHalfWidth = Mathf.Clamp(bounds.extents.x * 0.55f, fullHeight * 0.22f, fullHeight * 0.55f)
        };
    }
    /// <summary>
    /// Picks the skeleton root. It tries, in order, a transform named Armature in any letter case,
    /// then the first transform with a SkinnedMeshRenderer below it, then the first child, then
    /// root itself. Inactive objects are searched too.
    /// </summary>
    private static Transform FindPreferredRigRoot(Transform root)
    {
        if (root == null)
        {
            return null;
        }
        var transforms = root.GetComponentsInChildren<Transform>(true);
        foreach (var candidate in transforms)
        {
            if (string.Equals(candidate.name, "Armature", StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }
        // The list from GetComponentsInChildren also holds root's own Transform, so this pass can
        // return root when its subtree contains a skinned mesh.
        foreach (var candidate in transforms)
        {
            if (candidate.GetComponentInChildren<SkinnedMeshRenderer>(true) != null)
            {
                return candidate;
            }
        }
        return root.childCount > 0 ? root.GetChild(0) : root;
    }
    /// <summary>
    /// Tries, in order, the search root's own Animator, the rig root's Animator, the nearest one on
    /// the rig root or its parents, and the first one anywhere below the search root, inactive
    /// objects included. It returns the first with a valid human avatar, or null if there is none.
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
            searchRoot.GetComponentInChildren<Animator>(true)
        };
        foreach (var candidate in candidates)
        {
            if (candidate != null && candidate.avatar != null && candidate.avatar.isValid && candidate.avatar.isHuman)
            {
                return candidate;
            }
        }
        return null;
    }
    /// <summary>
    /// Disables every Animator under root, inactive objects included, except one on animatorRoot
    /// itself; a null animatorRoot disables them all.
    /// </summary>
    private static void DisableOtherAnimators(GameObject root, GameObject animatorRoot)
    {
        if (root == null)
        {
            return;
        }
        var animators = root.GetComponentsInChildren<Animator>(true);
        foreach (var animator in animators)
        {
            if (animator != null && animatorRoot != null && animator.gameObject == animatorRoot)
            {
                continue;
            }
            if (animator != null)
            {
                animator.enabled = false;
            }
        }
    }
    /// <summary>
    /// Parameter names must match exactly, letter case included; a null animator or a blank name
    /// gives false.
    /// </summary>
    private static bool AnimatorHasParameter(Animator animator, string parameterName)
    {
        if (animator == null || string.IsNullOrWhiteSpace(parameterName))
        {
            return false;
        }
        return animator.parameters.Any(parameter =>
            string.Equals(parameter.name, parameterName, StringComparison.Ordinal));
    }
    /// <summary>
    /// True only while the component is active and enabled, in a valid scene whose name exactly
    /// matches runtimeOutputSceneName, and not in external preview mode.
    /// </summary>
    public bool CanProvideObsFrame => isActiveAndEnabled && gameObject.scene.IsValid() && !IsExternalPreviewMode &&
                                        string.Equals(gameObject.scene.name, runtimeOutputSceneName, StringComparison.Ordinal);
    public bool TryRenderObsFrameWithVideoOverlay(RenderTexture destination)
    {
        if (!CanProvideObsFrame || destination == null)
        {
            return false;
        }
        // The composer is added on the first call and reused by later calls on the same object.
        var composer = GetComponent<RM_ObsFrameComposer>();
        if (composer == null)
        {
            composer = gameObject.AddComponent<RM_ObsFrameComposer>();
        }
        // Passes the preview texture size, not captureFrameWidth/Height, and the transparent
        // background, not the green capture colour.
        return composer.TryRender(
            destination,
            previewCamera,
            _loadedCharacter != null,
            previewTextureWidth,
            previewTextureHeight,
            transparentPreviewBackground,
            ResolvePreviewFrameLayers(),
            livePreviewImage,
            _videoOverlayImage,
            _videoOverlayTexture,
            _videoOverlayMaterial);
    }
    /// <summary>
    /// Read-only description of one preset choice. Null id and label become empty strings, and the
    /// two-argument form means no thumbnail, a white tint and not generated.
    /// </summary>
    public readonly struct StreamingPresetOption
    {
        public readonly string id;
        public readonly string label;
        public readonly Sprite thumbnail;
        public readonly Color thumbnailColor;
        public readonly bool isGenerated;
        public StreamingPresetOption(string id, string label) : this(id, label, null, Color.white, false)
        {
        }
        public StreamingPresetOption(string id, string label, Sprite thumbnail, Color thumbnailColor, bool isGenerated)
        {
            this.id = id ?? string.Empty;
            this.label = label ?? string.Empty;
            this.thumbnail = thumbnail;
            this.thumbnailColor = thumbnailColor;
            this.isGenerated = isGenerated;
        }
    }
}
