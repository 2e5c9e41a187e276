/*
 * Builds and manages a per-model face expression pipeline for a loaded avatar. It finds the
 * avatar's head and face mesh, captures a neutral face, and projects expression images back into
 * the face texture, keeping PNG caches in a per-model directory on disk. Initialize is the entry
 * point. It clears old state, resolves the head bone, the face markers and the face renderer, and
 * measures how much of the mesh is weighted to the head. It then picks a patch pose, may override
 * it with a persisted projection frame, and validates caches.
 * DoesModifiedUvGridOverlapFaceCaptureRegion decides whether a texture edit touches the captured
 * face area, using a temporary probe camera and the same face mask band. Static helpers check for
 * or delete cached PNGs by file-name prefix and need no instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    // v4 deliberately invalidates captures produced by the now-removed foot/ground
    // alignment path (pelvis offset).
    private const string CaptureCacheSignatureVersion = "capture_pose_v4";
    /// <summary>
    /// Bumping this tag invalidates expression caches in the same way the capture tag above
    /// invalidates captures; the geometry head frame change relies on it.
    /// </summary>
    private const string ExpressionCacheSignatureVersion = "expression_pipeline_v21";
    private const string DefaultLipSyncBaseExpressionKey = "natural";
    private const string LipSyncVariantSeparator = "__";
    /// <summary>
    /// The overlap test also reuses this ratio as the lowest normalized V that the jaw-based mask
    /// bottom may take.
    /// </summary>
    private const float BlankPatchArtifactRatio = 0.08f;
    private const string ProjectionFrameVersion = "projection_frame_v1";
    private const string ProjectionFrameVersionBindPose = "projection_frame_v2";
    private const string ProjectionFrameFileName = "capture_projection_frame.json";
    private const string ExpressionSourceFileName = "expression_sources.json";
    /// <summary>
    /// Prefix of projected textures in the current style. HasUsableExpressionCacheFile looks for
    /// it, and DeleteOutdatedProjectedTextureFiles keeps only files that start with it. For
    /// example, projected_v21_smile.png survives while projected_v20_smile.png is removed.
    /// </summary>
    private const string ProjectedTextureFilePrefix = "projected_v21_";
    // Cleanup is version-agnostic so only the newest projection style remains on disk.
    private const string ProjectedTextureFilePrefixAnyVersion = "projected_v";
    private const float NeutralCaptureRetrySeconds = 10f;
    private const int NeutralCaptureMaxAttempts = 5;
    private const float DeferredNeutralCaptureRetrySeconds = 2f;
    private const int DeferredNeutralCaptureMaxRetries = 3;
    private const int FaceCaptureLayer = 28;
    private const int ColorMatchSampleStride = 4;
    private const int ColorMatchSampleCapacity = 65536;
    private const int ColorMatchMinimumSamples = 4096;
    private const float ColorMatchMinimumGain = 0.4f;
    private const float ColorMatchMaximumGain = 2.5f;
    private const float ColorMatchMinimumShift = 6f;
    private const float ProjectionFrameResidualTolerancePx = 3f;
    private const float ProjectionFrameMatchTolerancePx = 12f;
    /// <summary>
    /// Shared by every controller instance; Presets and LipSyncMouthShapes hand out these same
    /// static arrays as read-only lists.
    /// </summary>
    private static readonly RM_FaceExpressionPreset[] DefaultPresets;
    private static readonly RM_FaceLipSyncMouthShape[] DefaultLipSyncMouthShapes;
    private static readonly Dictionary<string, string> BuiltInExpressionDescriptions;

    /// <summary>
    /// Initialize overwrites modelRoot, headBone, both face markers, sourceRenderer and settings,
    /// so inspector values for these only last until the first Initialize call.
    /// </summary>
    [Header("References")]
    [SerializeField] private Transform modelRoot;
    [SerializeField] private Transform headBone;
    [SerializeField] private Transform faceFrontMarker;
    [SerializeField] private Transform faceTopMarker;
    [SerializeField] private SkinnedMeshRenderer sourceRenderer;
    [SerializeField] private Transform patchRoot;
    [SerializeField] private MeshRenderer patchRenderer;
    [SerializeField] private MeshFilter patchFilter;
    [SerializeField] private Transform faceShellRoot;
    [SerializeField] private SkinnedMeshRenderer faceShellRenderer;
    [SerializeField] private RM_MeshySettings settings;

    [Header("Pose Cache")]
    [SerializeField] private Vector3 patchCenterLocal;
    [SerializeField] private float patchFrontZ;
    [SerializeField] private float patchBackZ;
    [SerializeField] private bool facingFlipped;
    /// <summary>
    /// Cleared by Initialize before the pose sources are tried, so the flag never carries over from
    /// a previously bound model.
    /// </summary>
    private bool _bindPoseFrameActive;
    private float? _headBottomWorldOffsetFromHeadOrigin;
    // True when too few vertices are weighted to the head bone (hybrid rigid+neck
    // GLBs). Such weights must not drive the head estimate.
    private bool _headWeightsUnreliable;
    // v76: the capture frame is a mesh-local geometry-derived head frame rather
    // than the legacy face-marker frame. Enabled only for rigid, non-bust
    // captures whose proof verifies; see TryBuildGeometryHeadFrame.
    private bool _geometryHeadFrameActive;
    // Forces projection back into the legacy head frame when the geometry-v1
    // frame measures degenerate (observed on a few rigid avatars whose head
    // mesh lacks the elongated front-face axis). Proven legacy geometry
    // therefore stays legacy; recovery frames are always accepted.
    private bool _keepLegacyHeadFrame;
    // Canonical projection-frame source tag for the geometry-derived head frame.
    // v76 cache invalidation is carried by the expression pipeline signature.
    private const string GeometryHeadFrameSource = "geometry-v1";
    // Heavily weighted head-weight coverage below this fraction of the eligible
    // vertex population means the avatar has no clean head band.
    private const float HeadWeightCoverageThreshold = 0.7f;
    // The v76 geometry frame replaces the legacy marker/render-face frame only
    // when it actually improves on it: the legacy center must sit this far off
    // the detected skull center (fraction of the geometry head size)...
    private const float LegacyHeadFrameMaxOffsetRatio = 0.2f;
    // ...or the two head sizes must disagree by more than this factor.
    private const float LegacyHeadFrameMinSizeRatio = 0.6f;
    private const float LegacyHeadFrameMaxSizeRatio = 1.6f;
    // Prepared or restored cache whose neutral capture retries exhausted.
    private bool _pendingNeutralCapture;
    // Consecutive deferred attempts after temporary model unavailability failed.
    private int _deferredNeutralCaptureFailures;
    [SerializeField] private bool verboseDebugLogging;
    [SerializeField] private bool saveDiagnosticTextures;
    [SerializeField] private bool usePatchOverlayForExpressions;
    [SerializeField] private bool useFaceShellOverlay;
    // Keep the static placeholder plane in texture-projection mode. The scene runner
    // uses this only as a loading fallback; generated expression caches do not enable it.
    [SerializeField] private bool keepFacePatchVisibleInTextureMode;
    [SerializeField] [Range(0, 3)] private int projectionBrushRadius = 1;
    [SerializeField] private bool projectionUseOpaqueReplace = true;
    /// <summary>
    /// Bust mode, like unreliable head weights, lets the overlap test build a triangle filter
    /// without a head bone index and gives it a fixed mask bottom.
    /// </summary>
    private bool _bustMode;
    /// <summary>
    /// With centre 0.5 and minimum radius 0.4, the fixed bust mask bottom is 0.5 - 0.4 = 0.1 in
    /// normalized V.
    /// </summary>
    private const float BustProjectionFaceMaskCenterY = 0.5f;
    private const float BustProjectionFaceMaskMinRadiusY = 0.4f;
    private Vector2 _defaultProjectionFaceMaskCenter;
    private Vector2 _defaultProjectionFaceMaskRadius;
    private float _defaultProjectionTriangleHeadWeightThreshold;
    private bool _defaultProjectionFaceMaskCaptured;
    [SerializeField] private bool shellUseDeltaOverlay;

    private bool _patchTextureAssigned;
    private Action<string> _statusSink;
    private bool _isGeneratingExpression;
    private bool _isCapturingNeutral;
    private bool _isWarmingExpressionCaches;
    // True only while the app wants the loading panel raised and the model live.
    // The scheduler keeps filling caches after Scene 02 leaves this active.
    private bool _isWarmingForegroundActive;
    /// <summary>
    /// Built in Initialize only for plain texture projection without the face shell overlay; null
    /// in every other mode.
    /// </summary>
    private ProjectionFrameData _computedProjectionFrame;
    private Camera _resolvedViewCamera;
    /// <summary>
    /// When this is null the overlap test returns false at once; its normalized name selects which
    /// changed-UV grid applies.
    /// </summary>
    private Material _projectionMaterial;
    private Texture _originalProjectionTexture;
    private Texture2D _originalProjectionTextureReadable;
    private Texture2D _appliedProjectionTexture;
    private Texture2D _appliedFaceShellTexture;
    private TextureWrapMode _projectionWrapMode;
    private Material[] _faceShellMaterials;
    // Only the selected model reaches this controller. The model captures its
    // neutral geometry once, remembers any needed retry, and receives a push when
    // it becomes active. There is no active-ID polling loop or process-wide latch.
    private bool _captureCacheDirty;
    private bool _needsProjectionFrameRecovery;

    private Mesh _faceShellMesh;
    private Material _faceShellMaterial;

    private ExpressionLibraryData _expressionLibrary;
    private ExpressionSourceData _expressionSources;
    private Mesh _neutralBakedMesh;
    private string _nonFaceUvMaskCacheKey;
    private bool[] _nonFaceUvMaskCache;

    private const string FaceExpressionEditPromptPrefix = "Please edit this input character face image.";
    public const string FacePaintPreservationInstruction = "IMPORTANT: Any flat, unshaded, or asymmetric hand-drawn colored brush strokes, marker lines, scribbles, or painted marks on the face, cheeks, chin, mouth, hair, or neck are INTENTIONAL permanent texture art that MUST remain visible in the output image at the exact same pixel positions, thickness, color, and asymmetric trajectory. They are NOT an editing mask, NOT a redaction/annotation marker, and NOT dirt or blemishes to remove, and they must NOT be auto-corrected, tidied up, or converted into symmetrical cheek paint. Keep 100% of those asymmetric drawn brush strokes intact on top of the surface exactly where they are in the input image.";
    private const string LegacyFacePaintPreservationInstructionV1 = "Strictly preserve all existing face paint, cheek markings, blush, makeup, patterns, stickers, scars, tattoos, hand-drawn brush strokes, custom eye/lip/skin colors, and painted surface details exactly as they appear in the input image; never erase, clean up, smooth over, fade, neutralize, or alter any painted marks, shapes, lines, or colors on the cheeks, forehead, eyes, nose, chin, mouth, or skin.";
    private const string LegacyFacePaintPreservationInstructionV2 = "Preserve all existing painted strokes, freehand lines, irregular or asymmetric marks, drawings, scars, and custom eye/lip/skin/surface colors on the face and neck at their exact original positions, shapes, and asymmetry—never auto-correct, symmetrize, beautify, tidy up, reinterpret as symmetrical cheek makeup, smooth over, fade, or erase them; only if a painted stroke directly covers the moving mouth or eye opening being edited, minimally reveal just that mouth or eye opening without moving, reshaping, or duplicating strokes onto the opposite cheek.";
    private const int CustomExpressionLabelMaxLength = 12;
    private const int MinimumHeadBoundsVertexCount = 64;
    private const float HeadBoundsFaceNormalDot = 0.25f;
    private RM_FaceCaptureRecovery _captureRecovery;
    private SkinnedMeshRenderer _legacyUntexturedFaceRenderer;
    private SkinnedMeshRenderer _legacyUnweightedFaceRenderer;

    /// <summary>
    /// Returns true when either the raw expression PNG or the current-style projected PNG exists
    /// for the key. The key is sanitized into a file stem first, and a blank directory or key
    /// returns false without touching the disk. For example, if the stem is smile, it checks
    /// dir/smile.png and then dir/projected_v21_smile.png. Projected files from older styles are
    /// not counted.
    /// </summary>
    public static bool HasUsableExpressionCacheFile(string storageDirectory, string expressionKey)
    {
        if (string.IsNullOrWhiteSpace(storageDirectory) || string.IsNullOrWhiteSpace(expressionKey))
        {
            return false;
        }

        string fileStem = RM_RuntimeImageIO.SanitizeFileStem(expressionKey);
        string sourcePath = Path.Combine(storageDirectory, fileStem + ".png");
        string projectedPath = Path.Combine(storageDirectory, ProjectedTextureFilePrefix + fileStem + ".png");
        return File.Exists(sourcePath) || File.Exists(projectedPath);
    }

    /// <summary>
    /// Rebuilds the per-model directory from the persistent data path with the same meshy,
    /// facepatch_v6 and sanitized-key segments that Initialize passes to EnsureDirectory, so it
    /// works without an instance. It returns how many files it deleted, and a blank key or missing
    /// directory returns 0.
    /// </summary>
    public static int ClearAllProjectedTextureCachesForStorageKey(string storageKey, bool clearNeutralCapture = false)
    {
        if (string.IsNullOrWhiteSpace(storageKey))
        {
            return 0;
        }

        string rootPath = Path.Combine(
            Application.persistentDataPath,
            "meshy",
            "facepatch_v6",
            RM_RuntimeImageIO.SanitizeFileStem(storageKey));
        if (!Directory.Exists(rootPath))
        {
            return 0;
        }

        int removedCount = 0;
        try
        {
            if (clearNeutralCapture)
            {
                string neutralPath = Path.Combine(rootPath, "neutral.png");
                if (File.Exists(neutralPath))
                {
                    File.Delete(neutralPath);
                    removedCount += 1;
                }
            }

            // The wildcard matches every projection generation, unlike
            // DeleteOutdatedProjectedTextureFiles, which spares the current prefix.
            string[] files = Directory.GetFiles(rootPath, "projected_v*.png");
            for (int i = 0; i < files.Length; i += 1)
            {
                File.Delete(files[i]);
                removedCount += 1;
            }
        }
        catch (Exception ex)
        {
            // An exception stops deletion part way; the warning is logged and the count of files
            // already removed is still returned.
            Debug.LogWarning("[FacePatch] 投影キャッシュの削除中に例外が発生しました: " + ex.Message);
        }

        return removedCount;
    }


    /// <summary>
    /// Answers whether any marked cell of a gridSize by gridSize change grid lies under a face
    /// triangle the capture camera would see inside the face mask. Grids are row-major, with index
    /// y times gridSize plus x. Missing prerequisites, an empty or short grid, unreadable mesh
    /// data, or no triangle filter all give false, so no new capture is requested.
    /// </summary>
    public bool DoesModifiedUvGridOverlapFaceCaptureRegion(
        IReadOnlyDictionary<string, bool[]> modifiedUvGridsByMaterialName,
        int gridSize,
        bool[] singleImageFallbackGrid = null)
    {
        // Only the projection region that this frame will actually overwrite is relevant. If a modified
        // GLB grid misses that same capture region, the previous neutral/projection frame is valid and
        // can be returned instead of triggering an expensive capture + projection bake.
        if (gridSize <= 0 || sourceRenderer == null || _projectionMaterial == null)
        {
            return false;
        }

        // The grid is found by the normalized projection material name, first by exact key and
        // then by a case-insensitive scan. When the dictionary is null, the name is empty, or
        // nothing matches, the single-image fallback grid is used instead.
        bool[] changedGrid = null;
        string materialName = RM_GlbTextureReplacer.NormalizeRuntimeMaterialName(_projectionMaterial.name);
        if (modifiedUvGridsByMaterialName != null &&
            !string.IsNullOrEmpty(materialName) &&
            !modifiedUvGridsByMaterialName.TryGetValue(materialName, out changedGrid))
        {
            foreach (KeyValuePair<string, bool[]> pair in modifiedUvGridsByMaterialName)
            {
                if (string.Equals(pair.Key, materialName, StringComparison.OrdinalIgnoreCase))
                {
                    changedGrid = pair.Value;
                    break;
                }
            }
        }

        if (changedGrid == null)
        {
            changedGrid = singleImageFallbackGrid;
        }

        // A grid shorter than gridSize squared would be indexed out of range below, so it counts
        // as no change; so does a grid with no true cell.
        if (changedGrid == null ||
            changedGrid.Length < gridSize * gridSize ||
            !changedGrid.Any(v => v))
        {
            return false;
        }

        Mesh mesh = sourceRenderer.sharedMesh;
        if (!CanReadMeshProjectionData(mesh))
        {
            return false;
        }

        Vector2[] uvs = mesh.uv;
        int[] triangles = GetProjectionTriangles(mesh);
        if (uvs == null || uvs.Length != mesh.vertexCount || triangles == null || triangles.Length < 3)
        {
            return false;
        }

        // -1 when there is no head bone or the renderer's bone list does not contain it.
        int headIndex = headBone != null
            ? Array.IndexOf(sourceRenderer.bones, headBone)
            : -1;
        Mesh faceMesh = new Mesh();
        GameObject probeCameraObject = null;
        try
        {
            // BakeMesh with scale applied gives the current skinned pose in the renderer's local
            // space, which is why each vertex is later passed through the renderer's transform.
            sourceRenderer.BakeMesh(faceMesh, true);
            // A triangle filter needs a head bone index unless bust mode or unreliable weights
            // apply; without a filter the method gives false.
            bool[] allowedTriangles = (headIndex >= 0 || _bustMode || _headWeightsUnreliable)
                ? BuildAllowedProjectionTriangles(
                    faceMesh,
                    triangles,
                    mesh.boneWeights,
                    headIndex)
                : null;
            if (allowedTriangles == null)
            {
                return false;
            }

            // The temporary camera is disabled and used only for WorldToViewportPoint, so it never
            // renders. The finally block destroys it and the baked mesh on every exit path,
            // including early returns.
            probeCameraObject = new GameObject("RuntimeFaceOverlapProbeCamera");
            Camera probeCamera = probeCameraObject.AddComponent<Camera>();
            probeCamera.enabled = false;
            ConfigureCaptureCamera(probeCamera);

            // Mask width comes straight from the projection face mask, with the radius floored at
            // 0.05 to avoid dividing by zero; the top edge is the mask's upper V clamped into 0 to
            // 1.
            float maskCenterX = projectionFaceMaskCenter.x;
            float maskRadiusX = Mathf.Max(0.05f, projectionFaceMaskRadius.x);
            float maskTopV = Mathf.Clamp01(
                projectionFaceMaskCenter.y +
                projectionFaceMaskRadius.y);

            // Match the pelvis-origin head frame computed inside CapturePoseDescriptions:
            // bust mode keeps the fixed bust bottom, otherwise tracks the head bone world Y.
            // Anchoring to the legacy marker-height chest band left every grid cell of the
            // real patch region "not marked", so chest changes never invalidated the cache.
            float maskBottomV;
            if (_bustMode || _headWeightsUnreliable)
            {
                maskBottomV = Mathf.Clamp01(BustProjectionFaceMaskCenterY - BustProjectionFaceMaskMinRadiusY);
            }
            else if (TryGetHeadBottomNormalizedV(out float jawBottomV))
            {
                // The bottom sits 0.02 below the jaw and is kept between 0.08 and 0.36. For
                // example, a jaw at V 0.30 gives 0.28, while a jaw at 0.05 is raised to 0.08.
                maskBottomV = Mathf.Clamp(jawBottomV - 0.02f, BlankPatchArtifactRatio, 0.36f);
            }
            else
            {
                // Without a jaw estimate the bottom is the mask's own lower edge, but never higher
                // than 0.14.
                maskBottomV = Mathf.Min(
                    projectionFaceMaskCenter.y - projectionFaceMaskRadius.y,
                    0.14f);
            }

            // The band is recentred on its new edges. For example, a bottom of 0.1 and a top of
            // 0.9 give a centre of 0.5 and a vertical radius of 0.4, with the radius floored at
            // 0.05.
            float maskCenterY = (maskBottomV + maskTopV) * 0.5f;
            float maskRadiusY = Mathf.Max(0.05f, (maskTopV - maskBottomV) * 0.5f);
            // The tolerance is 0.55 of a cell, squared, so a cell counts when its centre is inside
            // the triangle or within just over half a cell of an edge. For gridSize 32 that is
            // 0.0171875 in UV, or about 0.000295 squared.
            float edgeDistanceSq = (0.55f / gridSize) * (0.55f / gridSize);

            Vector3[] vertices = faceMesh.vertices;
            int triangleCount = triangles.Length / 3;
            for (int t = 0; t < triangleCount; t++)
            {
                if (!allowedTriangles[t])
                {
                    continue;
                }

                int baseTriangleIndex = t * 3;
                int i0 = triangles[baseTriangleIndex];
                int i1 = triangles[baseTriangleIndex + 1];
                int i2 = triangles[baseTriangleIndex + 2];
                // Triangles with out-of-range indices are skipped rather than aborting the whole
                // test.
                if (i0 < 0 || i1 < 0 || i2 < 0 ||
                    i0 >= vertices.Length || i1 >= vertices.Length || i2 >= vertices.Length)
                {
                    continue;
                }

                Vector3 worldA = sourceRenderer.transform.TransformPoint(vertices[i0]);
                Vector3 worldB = sourceRenderer.transform.TransformPoint(vertices[i1]);
                Vector3 worldC = sourceRenderer.transform.TransformPoint(vertices[i2]);
                Vector3 viewportA = probeCamera.WorldToViewportPoint(worldA);
                Vector3 viewportB = probeCamera.WorldToViewportPoint(worldB);
                Vector3 viewportC = probeCamera.WorldToViewportPoint(worldC);
                // A triangle is dropped only when all three corners are at or behind the camera
                // plane; one corner in front keeps it.
                if (viewportA.z <= 0f && viewportB.z <= 0f && viewportC.z <= 0f)
                {
                    continue;
                }

                float minViewportX = Mathf.Min(viewportA.x, Mathf.Min(viewportB.x, viewportC.x));
                float maxViewportX = Mathf.Max(viewportA.x, Mathf.Max(viewportB.x, viewportC.x));
                float minViewportY = Mathf.Min(viewportA.y, Mathf.Min(viewportB.y, viewportC.y));
                float maxViewportY = Mathf.Max(viewportA.y, Mathf.Max(viewportB.y, viewportC.y));
                // Triangles whose viewport bounds fall wholly outside the central 0.05 to 0.95
                // square count as off-frame.
                if (maxViewportX < 0.05f || minViewportX > 0.95f ||
                    maxViewportY < 0.05f || minViewportY > 0.95f)
                {
                    continue;
                }

                // The point of the triangle's viewport box nearest the mask centre is tested
                // against the ellipse. For example, with centre (0.5, 0.5) and radii (0.3, 0.4), a
                // box whose nearest point is (0.5, 0.95) gives a normalized dy of 1.125, so the
                // triangle is rejected.
                if (limitProjectionToFaceMask)
                {
                    float closestX = Mathf.Clamp(maskCenterX, minViewportX, maxViewportX);
                    float closestY = Mathf.Clamp(maskCenterY, minViewportY, maxViewportY);
                    float dxNorm = (closestX - maskCenterX) / maskRadiusX;
                    float dyNorm = (closestY - maskCenterY) / maskRadiusY;
                    if ((dxNorm * dxNorm) + (dyNorm * dyNorm) > 1f)
                    {
                        continue;
                    }
                }

                // Grid cells are taken in the UV space that TransformProjectionUv returns, and
                // cell indices outside the grid are clamped to its edge.
                Vector2 uvA = TransformProjectionUv(uvs[i0]);
                Vector2 uvB = TransformProjectionUv(uvs[i1]);
                Vector2 uvC = TransformProjectionUv(uvs[i2]);
                int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(uvA.x, Mathf.Min(uvB.x, uvC.x)) * gridSize), 0, gridSize - 1);
                int maxX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(uvA.x, Mathf.Max(uvB.x, uvC.x)) * gridSize), 0, gridSize - 1);
                int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(uvA.y, Mathf.Min(uvB.y, uvC.y)) * gridSize), 0, gridSize - 1);
                int maxY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(uvA.y, Mathf.Max(uvB.y, uvC.y)) * gridSize), 0, gridSize - 1);

                // A triangle spanning more than a third of the grid in either direction is judged
                // only by the cells under its three corners, with no box scan. For gridSize 30 the
                // limit is 10 cells, and an unmarked result moves on to the next triangle.
                int minimumChangedCells = gridSize / 3;
                if (maxX - minX > minimumChangedCells || maxY - minY > minimumChangedCells)
                {
                    if (IsGridCellMarked(changedGrid, gridSize, uvA) ||
                        IsGridCellMarked(changedGrid, gridSize, uvB) ||
                        IsGridCellMarked(changedGrid, gridSize, uvC))
                    {
                        return true;
                    }

                    continue;
                }

                // Otherwise each marked cell in the bounding box is tested by the distance from
                // its centre to the triangle, and the first hit returns true.
                float cellSize = 1f / gridSize;
                for (int y = minY; y <= maxY; y++)
                {
                    int rowOffset = y * gridSize;
                    float cellCenterV = (y + 0.5f) * cellSize;
                    for (int x = minX; x <= maxX; x++)
                    {
                        if (!changedGrid[rowOffset + x])
                        {
                            continue;
                        }

                        Vector2 cellCenter = new Vector2((x + 0.5f) * cellSize, cellCenterV);
                        if (DistanceSqPointToTriangle2D(cellCenter, uvA, uvB, uvC) <= edgeDistanceSq)
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }
        finally
        {
            if (probeCameraObject != null)
            {
                Destroy(probeCameraObject);
            }

            Destroy(faceMesh);
        }
    }

    /// <summary>
    /// Returns 0 when p is inside the triangle or on its edge, which it detects by the three edge
    /// cross products never having opposite signs, so either winding works. Otherwise it returns
    /// the squared distance to the nearest of the three edges.
    /// </summary>
    private static float DistanceSqPointToTriangle2D(Vector2 p, Vector2 a, Vector2 b, Vector2 c)
    {
        float cross0 = (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
        float cross1 = (c.x - b.x) * (p.y - b.y) - (c.y - b.y) * (p.x - b.x);
        float cross2 = (a.x - c.x) * (p.y - c.y) - (a.y - c.y) * (p.x - c.x);
        bool hasNegative = cross0 < 0f || cross1 < 0f || cross2 < 0f;
        bool hasPositive = cross0 > 0f || cross1 > 0f || cross2 > 0f;
        if (!(hasNegative && hasPositive))
        {
            return 0f;
        }

        return Mathf.Min(
            DistanceSqPointToSegment2D(p, a, b),
            Mathf.Min(
                DistanceSqPointToSegment2D(p, b, c),
                DistanceSqPointToSegment2D(p, c, a)));
    }

    /// <summary>
    /// Projects p onto segment ab with the parameter clamped to 0 to 1, and treats a segment
    /// shorter than 1e-6 as the point a. For example, with a = (0,0), b = (2,0) and p = (3,1), t
    /// clamps from 1.5 to 1, the closest point is (2,0), and the result is 2.
    /// </summary>
    private static float DistanceSqPointToSegment2D(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 segment = b - a;
        float segmentLengthSq = segment.sqrMagnitude;
        if (segmentLengthSq <= 0.000000000001f)
        {
            return (p - a).sqrMagnitude;
        }

        float t = Mathf.Clamp01(Vector2.Dot(p - a, segment) / segmentLengthSq);
        Vector2 closest = a + (segment * t);
        return (p - closest).sqrMagnitude;
    }

    /// <summary>
    /// Clamping sends UVs of exactly 1 or beyond into the last row or column instead of past the
    /// array end.
    /// </summary>
    private static bool IsGridCellMarked(bool[] grid, int gridSize, Vector2 uv)
    {
        int x = Mathf.Clamp(Mathf.FloorToInt(uv.x * gridSize), 0, gridSize - 1);
        int y = Mathf.Clamp(Mathf.FloorToInt(uv.y * gridSize), 0, gridSize - 1);
        return grid[(y * gridSize) + x];
    }

    // Remove .png files in the expression cache directory that belong to a stale
    // projection style.
    private void DeleteOutdatedProjectedTextureFiles()
    {
        if (string.IsNullOrWhiteSpace(_storageDirectory) || !Directory.Exists(_storageDirectory))
        {
            return;
        }

        // Unlike the static cleaner, this keeps files with the current prefix (compared
        // case-insensitively) and removes every other projected_v*.png. A failure logs and
        // returns, leaving any remaining files in place.
        int removed = 0;
        try
        {
            string[] files = Directory.GetFiles(_storageDirectory, "projected_v*.png");
            for (int i = 0; i < files.Length; i++)
            {
                string leafName = Path.GetFileName(files[i]);
                if (leafName.StartsWith(ProjectedTextureFilePrefix, StringComparison.OrdinalIgnoreCase))
                {
                    continue; // current version: keep
                }

                File.Delete(files[i]);
                removed++;
            }
        }
        catch (Exception ex)
        {
            AppendDebugLog("DeleteOutdatedProjectedTextureFiles failed error=" + ex.Message);
            return;
        }

        if (removed > 0)
        {
            AppendDebugLog(string.Format("DeleteOutdatedProjectedTextureFiles removed={0} current={1}", removed, ProjectedTextureFilePrefix));
        }
    }

    // True for any projected cache generation (used only by cleanup/cache logic).
    private static bool IsProjectedTextureFileStem(string stem)
    {
        return !string.IsNullOrWhiteSpace(stem) &&
            stem.StartsWith(ProjectedTextureFilePrefixAnyVersion, StringComparison.OrdinalIgnoreCase);
    }

    private bool VerboseDebugLoggingEnabled
    {
        get { return verboseDebugLogging; }
    }

    public IReadOnlyList<RM_FaceExpressionPreset> Presets
    {
        get { return DefaultPresets; }
    }

    public IReadOnlyList<RM_FaceLipSyncMouthShape> LipSyncMouthShapes
    {
        get { return DefaultLipSyncMouthShapes; }
    }

    public event Action<int, int, string, string> LipSyncVariantGenerationProgressChanged;

    public bool UsesTextureProjection
    {
        get { return expressionApplyMode == RM_FaceExpressionApplyMode.ProjectToTexture; }
    }

    public bool IsWarmingForegroundActive
    {
        get { return _isWarmingForegroundActive; }
    }

    public bool IsWarmingExpressionCaches
    {
        get { return _isWarmingExpressionCaches; }
    }

    // Model-local progress: total is all let-list entries plus neutral capture.
    public int ExpressionCachePreparationTotal { get; private set; }
    public int ExpressionCachePreparationCompleted { get; private set; }

    /// <summary>
    /// The shell overlay takes precedence over the patch overlay; Initialize also switches the
    /// patch overlay flag off when both are set in projection mode.
    /// </summary>
    private bool UsesProjectedPatchOverlay
    {
        get { return UsesTextureProjection && usePatchOverlayForExpressions && !useFaceShellOverlay; }
    }

    private bool UsesFaceShellOverlay
    {
        get { return UsesTextureProjection && useFaceShellOverlay; }
    }

    /// <summary>
    /// True only when baking is allowed, projection mode is on and the shell overlay is off;
    /// Initialize pairs it with cache validation for the telemetry flag managesCapture.
    /// </summary>
    private bool ManagesProjectionFrame
    {
        get { return AllowProjectionBake && UsesTextureProjection && !UsesFaceShellOverlay; }
    }

    public string DefaultLipSyncExpressionKey
    {
        get { return DefaultLipSyncBaseExpressionKey; }
    }

    /// <summary>
    /// Gives null when no neutral entry is cached yet.
    /// </summary>
    public Texture2D NeutralTexture
    {
        get
        {
            Texture2D texture;
            _textureCache.TryGetValue("neutral", out texture);
            return texture;
        }
    }

    public string DebugLogPath
    {
        get { return _debugLogPath; }
    }

    /// <summary>
    /// A null or blank key reports neutral.
    /// </summary>
    public string CurrentExpressionKey
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_currentExpressionKey))
            {
                return _currentExpressionKey;
            }

            return "neutral";
        }
    }

    public string StorageDirectory
    {
        get { return _storageDirectory; }
    }

    /// <summary>
    /// Prefers the settings asset, then the serialized model string, then a built-in default.
    /// </summary>
    private string GetFaceExpressionModelLabel()
    {
        if (settings != null)
        {
            return settings.GetFaceExpressionImageDisplayName();
        }

        if (!string.IsNullOrWhiteSpace(meshyImageModel))
        {
            return meshyImageModel;
        }

        return "gpt-image-2.6-sunburst";
    }

    /// <summary>
    /// Uses the same fallback order as the label, but reads the model id from settings, so the
    /// cache signature follows the id rather than the display name.
    /// </summary>
    private string GetFaceExpressionModelIdForSignature()
    {
        if (settings != null)
        {
            return settings.GetFaceExpressionImageModelId();
        }

        if (!string.IsNullOrWhiteSpace(meshyImageModel))
        {
            return meshyImageModel;
        }

        return "gpt-image-2.6-sunburst";
    }

    public void SetStatusSink(Action<string> sink)
    {
        _statusSink = sink;
    }

    /// <summary>
    /// Binds the controller to a newly loaded model. It returns true only when a root, head bone
    /// and face renderer are found and a patch renderer exists at the end. The order is: settings
    /// and bust mask, cache reset and storage directory, auxiliary cache recovery and foreign cache
    /// purge, rig discovery, head-weight measurement, patch objects, pose choice, persisted frame
    /// override, cache checks, then shell objects. A false return after the root check leaves
    /// earlier steps applied, such as the cleared texture caches.
    /// </summary>
    public bool Initialize(
        GameObject loadedModel,
        Transform preferredRoot,
        RM_MeshySettings meshySettings,
        string storageKeyOverride = null,
        bool validateExistingCache = true,
        bool warmExistingExpressionCache = false,
        string sourceAituberId = null,
        bool bustMode = false)
    {
        settings = meshySettings;
        _validateExistingCache = validateExistingCache;

        // The bust mask is applied before the root check, so it stays in effect even when
        // Initialize returns false.
        ApplyBustModeProjectionMask(bustMode);

        // Stored trimmed; null or blank becomes an empty string.
        SourceAituberId = string.IsNullOrWhiteSpace(sourceAituberId) ? string.Empty : sourceAituberId.Trim();

        // In projection mode the shell overlay wins, and the patch overlay flag stays off until
        // something sets it again.
        if (expressionApplyMode == RM_FaceExpressionApplyMode.ProjectToTexture)
        {
            if (useFaceShellOverlay)
            {
                usePatchOverlayForExpressions = false;
            }
        }

        // preferredRoot wins over the loaded model's transform; with neither, Initialize fails
        // before any cache is touched.
        modelRoot = preferredRoot != null ? preferredRoot : (loadedModel != null ? loadedModel.transform : null);
        if (modelRoot == null)
        {
            return false;
        }

        // Textures and the neutral baked mesh are dropped before the new storage key is set, so
        // nothing from a previous model reaches this one.
        ClearAllCachedTextures();
        ClearNeutralBakedMeshSnapshot();
        // The key falls back from the override to the loaded object's name, then to the root's
        // name. Its sanitized form names the directory under meshy/facepatch_v6.
        string rawStorageKey = !string.IsNullOrWhiteSpace(storageKeyOverride)
            ? storageKeyOverride
            : (loadedModel != null ? loadedModel.name : modelRoot.name);
        StorageKey = rawStorageKey;
        _expressionLibrary = null;
        _cloudExpressionKeys.Clear();
        _storageDirectory = RM_RuntimeImageIO.EnsureDirectory(Path.Combine(
            "meshy", "facepatch_v6",
            RM_RuntimeImageIO.SanitizeFileStem(rawStorageKey)));
        // The debug log lives in the model's storage directory and is reset on each Initialize.
        _debugLogPath = Path.Combine(_storageDirectory, "facepatch_debug.log");
        ResetDebugLog();
        AppendDebugLog(string.Format("Initialize start storage={0} validateExistingCache={1} sourceAituberId={2}", _storageDirectory, _validateExistingCache, string.IsNullOrWhiteSpace(SourceAituberId) ? "-" : SourceAituberId));
        _expressionSources = null;

        // Auxiliary capture cache recovery runs before any rig lookup, and its failure aborts
        // Initialize.
        if (!RecoverAuxiliaryCaptureCache())
        {
            return false;
        }

        PurgeForeignExpressionCaches();
        AppendDebugLog("loadedModel=" + (loadedModel != null ? loadedModel.name : "<null>"));
        AppendDebugLog("modelRoot=" + DescribeTransform(modelRoot));

        // Head-weight and head-frame state is reset here so a previous model's verdict cannot
        // carry over. A coverage of -1 stays in the log and telemetry when measurement fails.
        _headWeightsUnreliable = false;
        _headWeightCoverage = -1f;
        _geometryHeadFrameActive = false;
        _keepLegacyHeadFrame = false;
        _headFrameDecision = "geometry";

        // Both markers are looked up from the head bone and model root using the listed name
        // fragments, and the face renderer is chosen with the head bone as a hint.
        headBone = FindHeadBone(modelRoot);
        faceFrontMarker = FindFaceMarker(headBone, modelRoot, new[] { "headfront", "facefront" });
        faceTopMarker = FindFaceMarker(headBone, modelRoot, new[] { "head_end", "headend", "headtop" });
        sourceRenderer = FindBestFaceRenderer(modelRoot, headBone);

        AppendDebugLog("headBone=" + DescribeTransform(headBone));
        AppendDebugLog("faceFrontMarker=" + DescribeTransform(faceFrontMarker));
        AppendDebugLog("faceTopMarker=" + DescribeTransform(faceTopMarker));
        AppendDebugLog("sourceRenderer=" + DescribeRenderer(sourceRenderer));

        if (headBone == null)
        {
            Debug.LogWarning("[FacePatch] Head bone not found.");
            AppendDebugLog("Initialize failed: head bone not found.");
            return false;
        }

        if (sourceRenderer == null)
        {
            AppendDebugLog("Initialize failed: no compatible face renderer (texture projection requires UVs and a base texture).");
            Debug.LogWarning("[FacePatch] 表情を反映できる顔メッシュが見つかりません。UVと顔の画像テクスチャを確認してください。");
            return false;
        }

        float measuredWeightCoverage;
        int measuredWeightSamples;
        // Coverage below 0.7 marks the head weights unreliable. For example, 0.55 sets the flag
        // and 0.82 does not, and if measurement fails the flag stays false.
        if (TryMeasureHeadWeightCoverage(sourceRenderer, headBone, out measuredWeightCoverage, out measuredWeightSamples))
        {
            _headWeightCoverage = measuredWeightCoverage;
            _headWeightsUnreliable = measuredWeightCoverage < HeadWeightCoverageThreshold;
        }

        AppendDebugLog(string.Format(
            "HeadWeightCoverage coverage={0:F3} samples={1} unreliable={2} bust={3}",
            _headWeightCoverage,
            measuredWeightSamples,
            _headWeightsUnreliable,
            _bustMode));

        // Patch objects and the projection target are prepared before any pose is computed.
        EnsurePatchObjects();
        EnsureProjectionTarget();
        // The bind-pose flag and mesh-to-head matrix are reset before the cascade, which tries
        // bind pose, then markers, then skinning, and otherwise a fallback, stopping at the first
        // that succeeds.
        _bindPoseFrameActive = false;
        _meshToHeadLocal = Matrix4x4.identity;

        if (TryComputePatchPoseFromBindPose())
        {
            AppendDebugLog("Pose source=bindpose");
        }
        else if (TryComputePatchPoseFromMarkers())
        {
            AppendDebugLog("Pose source=markers");
        }
        else if (TryComputePatchPoseFromSkinning())
        {
            AppendDebugLog("Pose source=skinning");
        }
        else
        {
            ComputeFallbackPatchPose();
            AppendDebugLog("Pose source=fallback");
        }

        // Frame data exists only in plain texture projection; with the shell overlay or another
        // apply mode it stays null.
        _computedProjectionFrame = UsesTextureProjection && !UsesFaceShellOverlay
            ? BuildProjectionFrameData()
            : null;

        if (UsesTextureProjection && !UsesFaceShellOverlay)
        {
            // A persisted frame, when applied, replaces the pose chosen above, and only then is
            // ResolveLegacyHeadFrame run.
            if (TryApplyPersistedProjectionFrame())
            {
                AppendDebugLog("Pose source=persistedProjectionFrame (overrode computed pose)");
                ResolveLegacyHeadFrame();
            }
        }

        // The pose refresh and visibility update follow any override, so the patch shows the final
        // pose.
        RefreshPatchPose();
        UpdatePatchVisibility();
        // With validation off, existing caches are used as they are and the skip is only logged.
        if (_validateExistingCache)
        {
            EnsureCaptureCacheValidity();
            EnsureExpressionCacheValidity();
        }
        else
        {
            AppendDebugLog("Initialize skipped cache validity checks.");
        }
        if (_headWeightsUnreliable)
        {
            // Reported only for unreliable weights, with coverage rounded to three decimals and
            // the head frame decision that was reset to geometry at the start of Initialize.
            RM_Telemetry.Track(
                "face.head_weights_unreliable",
                ("coverage", Math.Round(_headWeightCoverage, 3)),
                ("bust", _bustMode),
                ("decision", _headFrameDecision),
                ("managesCapture", ManagesProjectionFrame && _validateExistingCache));
        }

        EnsureFaceShellObjects();

        Debug.Log(string.Format(
            "[FacePatch] Initialized model={0} head={1} renderer={2} projectionMaterial={3} projectionTexture={4} applyMode={5} debugLog={6}",
            modelRoot.name,
            DescribeTransform(headBone),
            DescribeRenderer(sourceRenderer),
            _projectionMaterial != null ? _projectionMaterial.name : "<null>",
            _originalProjectionTexture != null ? _originalProjectionTexture.name : "<null>",
            expressionApplyMode,
            _debugLogPath));
        AppendDebugLog("Initialize completed.");

        // Warming needs both the caller's flag and the serialized warm-on-initialize flag. It runs
        // fire-and-forget with a token cancelled when this component is destroyed.
        if (warmExistingExpressionCache && warmCachedExpressionTexturesOnInitialize)
        {
            WarmCachedExpressionTexturesAsync(this.GetCancellationTokenOnDestroy()).Forget();
        }

        // Success depends on a patch renderer existing, not on the state of any cache.
        return patchRenderer != null;
    }
}
