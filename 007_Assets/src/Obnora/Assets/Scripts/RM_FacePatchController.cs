/*
 * Builds the materials that draw a runtime face patch and a face-shell decal, switching each into
 * alpha-blended transparent mode for both URP-style and Standard-style shaders. It also feeds a
 * temporary projector camera's matrices into the shell material. The rest declares the serialized
 * tuning for capture, texture projection, shell regions and patch rendering, plus expression
 * caches and small serializable records for expression libraries, sources and projection frames.
 * Shader choice runs through ResolvePatchShader, and both builders then call
 * ConfigureMaterialForTransparency. The projector update does nothing until _faceShellMaterial and
 * patchRoot are assigned, and OnDestroy releases cached textures, the neutral mesh snapshot and
 * the readable projection texture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// パッチ描画用 Material を生成する。<br/>
    /// シェーダー優先順: ResolvePatchShader → 元の SkinnedMeshRenderer の Material → Sprites/Default 系。
    /// </summary>
    private Material BuildPatchMaterial()
    {
        // Tries the pipeline-specific shader list first, so the renderer's own shaders are
        // consulted only when none of those names resolve.
        var shader = ResolvePatchShader();

        // フォールバック：元の SkinnedMeshRenderer の Material からシェーダーを借りる
        if (shader == null && sourceRenderer != null)
        {
            // Picks the shader of the first material slot that has both a material and a shader;
            // if every slot is empty, shader stays null and the last fallback runs.
            shader = sourceRenderer.sharedMaterials
                .Where(mat => mat != null && mat.shader != null)
                .Select(mat => mat.shader)
                .FirstOrDefault();
        }
        if (shader is null)
        {
            // Tries the same built-in transparent and unlit names in a fixed order, taking the
            // first one that resolves.
            shader = Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent") ?? Shader.Find("Unlit/Texture");
        }

        // White tint leaves the patch texture's colours unchanged.
        var material = new Material(shader)
        {
            name  = "RuntimeFacePatchMaterial",
            color = Color.white,
        };
        // Runs after construction because it overwrites queue, blend, culling and colour
        // properties on whatever shader was picked.
        ConfigureMaterialForTransparency(material);
        // Logs the render pipeline asset's type name, or "<built-in>" when no pipeline asset is
        // active.
        AppendDebugLog(
            $"BuildPatchMaterial shader={(shader != null ? shader.name : "<null>")} activeRP={(GraphicsSettings.currentRenderPipeline != null ? GraphicsSettings.currentRenderPipeline.GetType().Name : "<built-in>")}");
        return material;
    }

    private Material BuildFaceShellMaterial()
    {
        // Uses the dedicated decal shader when it resolves and otherwise falls back to the same
        // shader choice as the patch material.
        var shader = Shader.Find("Hidden/RuntimeFaceDecal") ?? ResolvePatchShader();
        var material = new Material(shader)
        {
            name = "RuntimeFaceShellMaterial",
            color = Color.white,
        };
        ConfigureMaterialForTransparency(material);
        if (material.HasProperty("_Color"))
        {
            material.SetColor("_Color", Color.white);
        }
        // These are only starting values; UpdateFaceShellProjectorMaterial writes offset and
        // cutoff again on each call, so inspector changes reach the material through that update.
        if (material.HasProperty("_NormalOffset"))
        {
            material.SetFloat("_NormalOffset", faceDecalNormalOffset);
        }
        if (material.HasProperty("_NormalCutoff"))
        {
            material.SetFloat("_NormalCutoff", faceDecalNormalDotCutoff);
        }
        AppendDebugLog($"BuildFaceShellMaterial shader={(shader != null ? shader.name : "<null>")}");
        return material;
    }

    /// <summary>
    /// Sets both URP-style properties and Standard keywords because the shader type is not known
    /// here; each HasProperty guard touches only properties the shader declares.
    /// </summary>
    private static void ConfigureMaterialForTransparency(Material material)
    {
        if (material == null)
        {
            return;
        }

        // The Transparent queue (3000) draws the patch after opaque geometry, so the face
        // underneath is already in the colour buffer to blend over.
        material.renderQueue = (int)RenderQueue.Transparent;
        material.SetOverrideTag("RenderType", "Transparent");

        // URP Lit
        if (material.HasProperty("_Surface")) material.SetFloat("_Surface", 1f); // 1 = Transparent
        if (material.HasProperty("_Blend")) material.SetFloat("_Blend", 0f);     // Alpha
        if (material.HasProperty("_AlphaClip")) material.SetFloat("_AlphaClip", 0f);
        // With depth writes off, the patch does not hide later transparent draws that sit behind
        // it.
        if (material.HasProperty("_ZWrite")) material.SetFloat("_ZWrite", 0f);
        // Standard alpha blend: out = src × srcAlpha + dst × (1 − srcAlpha). For example, a texel
        // with alpha 0.25 gives 25% patch colour and 75% of the face beneath.
        if (material.HasProperty("_SrcBlend")) material.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
        if (material.HasProperty("_DstBlend")) material.SetFloat("_DstBlend", (float)BlendMode.OneMinusSrcAlpha);
        // Culling is off so the patch stays visible whichever way its triangles wind relative to
        // the camera.
        if (material.HasProperty("_Cull")) material.SetFloat("_Cull", (float)CullMode.Off);
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", Color.white);
        if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);

        // Standard
        material.DisableKeyword("_ALPHATEST_ON");
        material.EnableKeyword("_ALPHABLEND_ON");
        material.DisableKeyword("_ALPHAPREMULTIPLY_ON");

        // URP surface-type keywords are switched only for shaders that expose _Surface, matching
        // the property set above.
        if (material.HasProperty("_Surface"))
        {
            material.DisableKeyword("_SURFACE_TYPE_OPAQUE");
            material.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
        }
    }

    /// <summary>
    /// Detects URP by a case-insensitive "Universal" in the pipeline asset's type name, and treats
    /// no pipeline asset as built-in. Returns null if no listed shader name is found.
    /// </summary>
    private static Shader ResolvePatchShader()
    {
        var renderPipeline = GraphicsSettings.currentRenderPipeline;
        var isUrp = renderPipeline != null
                    && renderPipeline.GetType().Name.IndexOf("Universal", StringComparison.OrdinalIgnoreCase) >= 0;

        if (isUrp)
        {
            // URP はブレンド変数名が Lit と異なるため、先に 2D/Unlit を試みる
            return Shader.Find("Universal Render Pipeline/2D/Sprite-Unlit-Default")
                   ?? Shader.Find("Universal Render Pipeline/Unlit")
                   ?? Shader.Find("Sprites/Default");
        }

        // Built-in RP
        return Shader.Find("Sprites/Default")
               ?? Shader.Find("Unlit/Transparent")
               ?? Shader.Find("Unlit/Texture");
    }

    /// <summary>
    /// Builds a disabled camera only to read its matrices; ConfigureCaptureCamera places it, and
    /// the camera never renders.
    /// </summary>
    private void UpdateFaceShellProjectorMaterial(bool emitDebugLog)
    {
        if (_faceShellMaterial == null || patchRoot == null)
        {
            return;
        }

        var projCamObj = new GameObject("RuntimeFaceDecalProjectorCamera");
        var projCam = projCamObj.AddComponent<Camera>();
        projCam.enabled = false;
        ConfigureCaptureCamera(projCam);
        // The renderIntoTexture flag applies the platform's render-texture clip-space conventions,
        // such as depth range and vertical flip, so shader-side projection matches what the GPU
        // uses.
        var gpuProj = GL.GetGPUProjectionMatrix(projCam.projectionMatrix, true);
        // Projection times world-to-camera maps a world position straight to decal clip space in
        // one matrix.
        var decalVP = gpuProj * projCam.worldToCameraMatrix;
        _faceShellMaterial.SetMatrix("_DecalVP", decalVP);
        _faceShellMaterial.SetMatrix("_DecalWorldToView", projCam.worldToCameraMatrix);
        _faceShellMaterial.SetVector("_DecalForward", patchRoot.forward);
        _faceShellMaterial.SetFloat("_DecalNear", projCam.nearClipPlane);
        _faceShellMaterial.SetFloat("_DecalFar", projCam.farClipPlane);
        _faceShellMaterial.SetFloat("_NormalOffset", faceDecalNormalOffset);
        _faceShellMaterial.SetFloat("_NormalCutoff", faceDecalNormalDotCutoff);

        if (emitDebugLog)
        {
            AppendDebugLog(
                $"UpdateFaceShellProjectorMaterial pos={FormatVector(projCam.transform.position)} rot={FormatEuler(projCam.transform.rotation.eulerAngles)} orthoSize={projCam.orthographicSize:F4}");
        }

        // Destroy is deferred to the end of the frame, and every value has already been copied
        // into the material, so removing the camera leaves the material settings intact.
        Destroy(projCamObj);
    }

    private void OnDestroy()
    {
        ClearAllCachedTextures();
        ClearNeutralBakedMeshSnapshot();
        if (_originalProjectionTextureReadable != null)
        {
            Destroy(_originalProjectionTextureReadable);
            _originalProjectionTextureReadable = null;
        }
    }

    /// <summary>
    /// Local-space axes and size (in metres) that orient and scale the patch relative to its root.
    /// </summary>
    [SerializeField] private Vector3 patchForwardLocal = Vector3.forward;
    [SerializeField] private Vector3 patchUpLocal = Vector3.up;
    [SerializeField] private Vector2 patchSize = new Vector2(0.18f, 0.22f);

    private float _headWeightCoverage = -1f;
    private string _headFrameDecision = string.Empty;
    private Matrix4x4 _meshToHeadLocal = Matrix4x4.identity;

    /// <summary>
    /// Capture resolution is stored in ProjectionFrameData, so it can be compared when saved
    /// projection data is loaded.
    /// </summary>
    [Header("Capture")]
    [SerializeField] private int captureResolution = 1024;
    [SerializeField] private string meshyImageModel = "gpt-image-2.6-sunburst";
    [SerializeField] private bool flattenNeutralOnWhiteForImageToImage = true;

    [Header("Application")]
    [SerializeField] private RM_FaceExpressionApplyMode expressionApplyMode = RM_FaceExpressionApplyMode.ProjectToTexture;
    [SerializeField] private bool warmCachedExpressionTexturesOnInitialize = true;
    [SerializeField] private bool alignExpressionToNeutral = true;
    [SerializeField] private bool matchExpressionColorToNeutral = true;
    /// <summary>
    /// Ranges bound the inspector sliders only; values set from code are not clamped by these
    /// attributes.
    /// </summary>
    [SerializeField, Range(0f, 0.5f)] private float expressionDiffThreshold = 0.075f;
    [SerializeField, Range(0f, 0.5f)] private float projectionAlphaThreshold = 0.03f;
    [SerializeField, Range(0, 8)] private int projectionSeamPaddingRadius = 4;
    [SerializeField] private bool limitProjectionToFaceMask = true;
    [SerializeField] private Vector2 projectionFaceMaskCenter = new(0.5f, 0.58f);
    [SerializeField] private Vector2 projectionFaceMaskRadius = new(0.24f, 0.26f);
    [SerializeField, Range(0f, 1f)] private float projectionTriangleHeadWeightThreshold = 0.35f;
    [SerializeField, Range(1, 4)] private int projectionMaxSurfaceHits = 3;
    [SerializeField, Range(0.001f, 0.15f)] private float projectionSurfaceDepthWindow = 0.05f;
    [SerializeField, Range(0f, 1f)] private float projectionFaceRegionWidthScale = 0.42f;
    [SerializeField, Range(0f, 1f)] private float projectionFaceRegionHeightUpScale = 0.46f;
    [SerializeField, Range(0f, 1f)] private float projectionFaceRegionHeightDownScale = 0.34f;
    [SerializeField, Range(0f, 1f)] private float projectionFaceRegionFrontScale = 0.52f;
    [SerializeField, Range(0f, 1f)] private float projectionFaceRegionBackScale = 0.18f;
    [SerializeField, Range(-1f, 1f)] private float projectionFaceNormalDotThreshold = 0.18f;
    [SerializeField, Range(32, 128)] private int alignmentPreviewResolution = 96;
    [SerializeField, Range(0.01f, 0.08f)] private float alignmentScaleSearchRange = 0.035f;
    [SerializeField, Range(8, 128)] private int alignmentTranslationSearchPx = 64;

    [SerializeField, Range(0.6f, 1f)] private float sourceHeadVerticalFraction = 0.82f;
    [SerializeField, Range(0.4f, 1f)] private float sourceHeadBottomWidthFraction = 0.74f;
    [SerializeField, Range(0.4f, 1f)] private float shellRegionWidthScale = 0.48f;
    [SerializeField, Range(0.2f, 1.2f)] private float shellRegionHeightDownScale = 0.48f;
    [SerializeField, Range(0.4f, 1.6f)] private float shellRegionHeightUpScale = 0.72f;
    [SerializeField, Range(0.8f, 2f)] private float shellRegionScreenMaskScale = 0.92f;
    [SerializeField] private bool shellUseCoreFaceMask = true;
    [SerializeField] private Vector2 shellSourceMaskCenter = new(0.5f, 0.47f);
    [SerializeField] private Vector2 shellSourceMaskRadius = new(0.19f, 0.18f);
    [SerializeField, Range(0f, 0.01f)] private float faceDecalNormalOffset = 0.0006f;
    [SerializeField, Range(-1f, 1f)] private float faceDecalNormalDotCutoff = 0.12f;
    [SerializeField, Range(0.5f, 1.2f)] private float shellUvScaleX = 1f;
    [SerializeField, Range(0.5f, 1.2f)] private float shellUvScaleY = 1f;
    [SerializeField] private Vector2 shellUvCenter = new(0.5f, 0.5f);
    [SerializeField, Range(0, 24)] private int shellDeltaDilateRadius = 6;    // 変化領域を広げるパディング px
    [SerializeField, Range(0f, 0.03f)] private float faceShellForwardOffset = 0.004f;  // 後方互換用
    [SerializeField, Range(0f, 1f)] private float shellRegionFrontDepthScale = 0.36f;  // 後方互換用
    [SerializeField, Range(0f, 1f)] private float shellRegionBackDepthScale = 0.22f;   // 後方互換用
    [SerializeField, Range(0.05f, 0.95f)] private float shellSurfaceDepthPercentile = 0.55f; // 後方互換用
    [SerializeField, Range(0f, 0.05f)] private float shellSurfaceDepthTolerance = 0.008f;    // 後方互換用

    [Header("Patch Rendering")]
    // true: 中性（黒）pixel はアルファ 0 で key out し、表情テクスチャは flat color を使わず全面適用（複数口形状表示のため）。
    // false: 従来挙動（中性顔テクスチャのアルファをマスクとして使用）。
    [SerializeField] private bool keyBlackWithNeutralAlpha = true;
    // true: カメラと face decal projector を毎フレーム整合させて描画。
    // false: capture 時のまま固定。
    [SerializeField] private bool enableViewAdaptivePose = true;
    [SerializeField] private bool flipPatchTextureX = true;
    [SerializeField] private bool flipPatchTextureY = true;
    // スクリーン横方向の微調整（強度との積でワールド横シフト量が決まる）
    [SerializeField, Range(0f, 0.12f)] private float adaptiveLateralOffsetMax = 0.03f;
    [SerializeField, Range(0f, 1f)] private float adaptiveLateralBlend = 0.75f;
    [SerializeField, Range(0f, 1f)] private float hideBeyondSideDot = 0.08f;
    // faceShell の法線方向オフセット（後方互換用）
    [SerializeField, Range(0f, 0.05f)] private float faceShellNormalOffset = 0.0015f;

    /// <summary>
    /// Keys compare case-insensitively, so "Smile" and "smile" share one cached texture.
    /// </summary>
    private readonly Dictionary<string, Texture2D> _textureCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Texture2D> _projectedTextureCache = new(StringComparer.OrdinalIgnoreCase);
    private string _storageDirectory = string.Empty;
    private string _debugLogPath = string.Empty;
    /// <summary>
    /// Starts on the neutral expression, and the last non-neutral key starts empty.
    /// </summary>
    private string _currentExpressionKey = "neutral";
    private string _lastNonNeutralExpressionKey = string.Empty;
    public string SourceAituberId { get; private set; } = string.Empty;
    public bool AllowProjectionBake { get; set; } = true;
    /// <summary>
    /// -1 lies outside every material slot index.
    /// </summary>
    private int _projectionMaterialIndex = -1;
    private Vector2 _projectionUvScale = Vector2.one;
    private Vector2 _projectionUvOffset = Vector2.zero;
    private bool _faceShellDirty = true;   // shell プレビュー更新フラグ

    private bool _validateExistingCache = true;       // false にするとキャッシュを信頼し Meshy を呼ばない（オフライン再生など）
    /// <summary>
    /// Case-insensitive like the texture caches, so key lookups agree across both.
    /// </summary>
    private readonly HashSet<string> _cloudExpressionKeys = new(StringComparer.OrdinalIgnoreCase);  // Meshy クラウドに保存済みの expression key 集合

    /// <summary>
    /// Gives a pose-accurate copy of the skinned mesh for the lifetime of a using block. Dispose
    /// destroys the mesh only when UsedBakedMesh is true, so the renderer's shared mesh returned by
    /// the fallback path is never destroyed.
    /// </summary>
    private readonly struct RM_TempBakedMeshScope : IDisposable
    {
        private readonly Mesh _mesh;
        public RM_TempBakedMeshScope(SkinnedMeshRenderer renderer)
        {
            UsedBakedMesh = false;
            _mesh = null;
            if (renderer == null)
            {
                return;
            }

            try
            {
                _mesh = new Mesh { name = "RuntimeFacePatch_Baked" };
                // Bakes the current skinned pose with the renderer's scale applied.
                renderer.BakeMesh(_mesh, true);
                // A bake that yields zero vertices counts as not baked, so callers can tell they
                // did not get usable posed geometry.
                UsedBakedMesh = _mesh.vertexCount > 0;
            }
            catch
            {
                // On any exception the scope hands back the renderer's shared mesh, which is the
                // unposed source asset.
                _mesh = renderer.sharedMesh;
                UsedBakedMesh = false;
            }
        }

        public Mesh Mesh => _mesh;
        public bool UsedBakedMesh { get; }
        public void Dispose()
        {
            if (_mesh != null && UsedBakedMesh)
            {
                Destroy(_mesh);
            }
        }
    }

    /// <summary>
    /// Carries a resolved expression entry together with the lip-sync base and mouth shape keys;
    /// the source expression defaults to "neutral" when nothing overrides it.
    /// </summary>
    private sealed class ResolvedExpressionRequest
    {
        public RM_FaceExpressionEntry entry;
        public string lipSyncBaseExpressionKey;
        public string mouthShapeKey;
        public string sourceExpressionKey = "neutral";
    }

    /// <summary>
    /// Serializable shape of the expression library: user-added entries plus lists of removed and
    /// disabled keys kept apart from the entries.
    /// </summary>
    [Serializable]
    private sealed class ExpressionLibraryData
    {
        public List<RM_FaceExpressionEntry> customExpressions = new();
        public List<string> deletedExpressionKeys = new();
        public List<string> disabledExpressionKeys = new();
    }

    /// <summary>
    /// Records which source id and job id produced an expression, with the import time as an
    /// ISO-format string.
    /// </summary>
    [Serializable]
    private sealed class ExpressionSourceRecord
    {
        public string expressionKey;
        public string aituberId;
        public string jobId;
        public string importedAtIso;
    }

    [Serializable]
    private sealed class ExpressionSourceData
    {
        public List<ExpressionSourceRecord> records = new();
    }

    /// <summary>
    /// Snapshot of the patch frame and capture settings, saved so a projection can be checked
    /// against the frame and resolution it was made with.
    /// </summary>
    [Serializable]
    private sealed class ProjectionFrameData
    {
        public string version;
        public int captureResolution;
        public bool facingFlipped;
        public Vector3 patchCenterLocal;
        public Vector3 patchForwardLocal;
        public Vector3 patchUpLocal;
        public Vector2 patchSize;
        public float patchFrontZ;
        public float patchBackZ;
        public bool bindPoseFrame;
        public string source;
    }

    /// <summary>
    /// Set only inside this class; starts empty.
    /// </summary>
    public string StorageKey { get; private set; } = string.Empty;
}
