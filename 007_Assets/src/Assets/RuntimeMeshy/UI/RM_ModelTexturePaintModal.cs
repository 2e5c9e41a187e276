/*
 * Opens a modal texture-painting session over a character's GLB and returns the painted result
 * once the session finishes. ShowAsync creates a host object, builds the UI, then loads the model:
 * it picks the generated or rigged GLB, decodes each editable image slot into a live RGBA32
 * texture plus a copy of its initial pixels, and loads the model into an off-screen workspace.
 * Copied materials are pointed at those live textures, and each painted submesh gets a mesh
 * collider and world-space triangles with transformed UVs for the spatial grid. Load errors other
 * than cancellation are shown in the notice text rather than thrown. Brush toggles, background
 * tone and color history persist through PlayerPrefs across sessions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Texture painter for a character GLB. Loads the generated (or rigged) GLB, extracts
/// every editable image slot's original bytes, paints into one live Texture2D per slot
/// projected through the mesh's own UVs, and hands the painted result back to the caller.
/// </summary>
public sealed partial class RM_ModelTexturePaintModal : MonoBehaviour
{
    /// <summary>
    /// Runs the whole session. It awaits loading, then polls `_finished` every Update until it is
    /// set and returns `_result`. Cancelling `ct` during the wait throws
    /// OperationCanceledException. When loading fails without cancellation, the wait still
    /// continues, so the session ends only through `_finished` or the token. The finally block
    /// destroys the host object on every exit path, and the modal component goes with it.
    /// </summary>
    public static async UniTask<PaintModalResult> ShowAsync(RM_MeshySave.CreatedCharacter character, CancellationToken ct)
    {
        var root = new GameObject("ModelTexturePaintModal", typeof(RectTransform));
        var modal = root.AddComponent<RM_ModelTexturePaintModal>();
        // Both fields are set before BuildUi and loading run, because the load step reads the
        // character and passes the token to the GLB loader.
        modal._character = character;
        modal._ct = ct;
        try
        {
            modal.BuildUi();
            await modal.LoadModelAndTexturesAsync();
            await UniTask.WaitUntil(() => modal._finished, PlayerLoopTiming.Update, ct);
            return modal._result;
        }
        finally
        {
            // Uses Unity's overloaded null check, so an object that was already destroyed is
            // skipped.
            if (root != null)
                Destroy(root);
        }
    }

    /// <summary>
    /// Assigned to every workspace transform and to each paint collider object.
    /// </summary>
    private const int PreviewLayer = 31;
    private const int DirtyUvGridResolution = 1024;
    /// <summary>
    /// Textures are split into square tiles of this size; a 1000 px wide slot gets
    /// CeilToInt(1000/128) = 8 tile columns.
    /// </summary>
    private const int TileSize = 128;
    private const int MaxUndoSteps = 20;
    private const int SpatialGridDim = 20;
    private const int BlurGridDim = 36;
    private const int SmudgeGridDim = 32;

    // Hue ring and SV square geometry, normalized to the color wheel size.
    private const float HueRingOuterNorm = 0.478f;
    private const float HueRingInnerNorm = 0.366f;
    private const float SvSquareHalfNorm = 0.246f;
    private const int BrushPreviewWidth = 288;
    private const int BrushPreviewHeight = 72;
    private const int HueRingTexSize = 256;
    private const int SvSquareTexSize = 128;
    private const int ColorHistoryCount = 8;

    // User preference keys (per application, not per character).
    private const string PrefKeyPressureSize = "RM_TexturePaint_PressureSize";
    private const string PrefKeyPressureOpacity = "RM_TexturePaint_PressureOpacity";
    private const string PrefKeySymmetry = "RM_TexturePaint_Symmetry";
    private const string PrefKeySymmetryGuide = "RM_TexturePaint_SymmetryGuide";
    private const string PrefKeyViewportBgTone = "RM_TexturePaint_ViewportBgTone";
    private const string PrefKeyColorHistory = "RM_TexturePaint_ColorHistory";

    private RM_MeshySave.CreatedCharacter _character;
    private string _sourceGlbPath;
    private bool _updateRiggedGlb;
    private CancellationToken _ct;

    private GameObject _sceneRoot;
    private GameObject _loadedModelRoot;
    private Camera _previewCamera;
    private RenderTexture _renderTexture;
    private Bounds _modelBounds;
    private float _yaw;
    private float _pitch;
    private Vector3 _pan;

    // Spatial triangle grid used to find triangles near a stamp position.
    private List<int>[] _spatialBuckets;
    private Vector3 _spatialMin;
    private PaintTool _currentTool = PaintTool.Paint;
    private bool _symmetryEnabled;
    private ViewportBgTone _viewportBgTone = ViewportBgTone.Gray;
    private bool _syncingColorUi;
    private static float[] s_srgbToLinearLut;

    // Paint session state
    private bool _loaded;
    private bool _saving;
    private bool _finished;
    private bool _strokeActive;
    private bool _strokeUsingStylusEraser;
    private bool _hasPrevPointerScreenPos;
    private Vector2 _prevPointerScreenPos;
    private bool _hasPrevStrokeHit;
    private bool _prevStrokeHitBackface;
    private Vector3 _prevStrokeHitWorld;
    private float _prevStrokeWorldRadius = 1f;
    private RectTransform _previewSurface;
    private RectTransform _brushCursorRect;
    private Image _brushCursorImage;
    private TMP_Text _noticeText;
    private Button _undoButton;
    private Button _redoButton;
    private TMP_Text _undoLabel;
    private TMP_Text _redoLabel;

    // Brush settings
    private TMP_Text _sizeValueLabel;
    private TMP_Text _opacityValueLabel;
    private TMP_Text _hardnessValueLabel;
    private Slider _sizeSlider;
    private Slider _opacitySlider;
    private Slider _hardnessSlider;
    private Button _pressureSizeToggleButton;
    private TMP_Text _pressureSizeToggleLabel;
    private Button _pressureOpacityToggleButton;
    private TMP_Text _pressureOpacityToggleLabel;
    private Image _colorSwatchImage;

    // Color section: HSV wheel, HEX input and brush preview.
    private RawImage _brushPreviewRawImage;
    private Image _prevColorSwatchImage;
    private TMP_Text _hsvSummaryLabel;
    private TMP_InputField _hexInputField;
    private RectTransform _colorWheelRect;
    private RectTransform _hueCursorRect;
    private RectTransform _svCursorRect;
    private Texture2D _hueRingTexture;
    private Texture2D _svSquareTexture;
    private Texture2D _brushPreviewTexture;
    private byte[] _brushPreviewScratchWeights;

    // Header
    private TMP_Text _textureSpecLabel;

    private Image _undoIconImage;
    private Image _redoIconImage;
    private Image _resetIconImage;
    private Image _restoreInitialBgImage;
    private TMP_Text _restoreInitialLabel;
    private Image _saveBgImage;
    private Image _saveIconImage;
    private TMP_Text _saveLabel;
    private TMP_Text _opacityRowTitleLabel;
    private Button _symmetryToggleButton;
    private Image _symmetryButtonBg;
    private Image _symmetryButtonIcon;
    private TMP_Text _symmetryButtonLabel;
    private Image _symmetryStatePillBg;
    private TMP_Text _symmetryStatePillLabel;
    private GameObject _symmetryActiveBar;
    private Image _leftCurrentColorSwatchImage;
    private Image _leftPrevColorSwatchImage;
    private RawImage _viewportRawImage;
    private RectTransform _symmetryGuideLineRect;
    private GameObject _symmetryGuideCapsule;
    private Image _symmetryGuideToggleBg;
    private TMP_Text _symmetryGuideToggleLabel;
    private TMP_Text _zoomPercentLabel;
    private Image _inspectorToolPillBg;
    private TMP_Text _inspectorToolPillLabel;
    private TMP_FontAsset _uiFont;
    private readonly List<Mesh> _ownedColliderMeshes = new List<Mesh>();
    private readonly List<Material> _ownedMaterials = new List<Material>();
    // Only image slots that resolve to an editable material appear here; every other
    // texture on the model is left untouched.
    private readonly List<EditableTextureSlot> _editableSlots = new List<EditableTextureSlot>();

    private Button _resetSessionButton;

    private Button _restoreInitialButton;
    private Button _cancelButton;
    private Button _saveButton;
    private GameObject _confirmOverlay;
    private TMP_Text _confirmTitleText;
    private TMP_Text _confirmBodyText;
    private TMP_Text _confirmAcceptLabel;
    private Action _confirmAcceptAction;

    // Any undo step or modified tile counts as an unsaved change.
    private bool HasUnsavedChanges => _undoStack.Count > 0 || _editableSlots.Any(s => s.HasAnyModifiedTiles);

    // Loads the persisted preference toggles and the color history.
    private void LoadUserPaintPreferences()
    {
        // Missing keys take these defaults: both pressure toggles on, symmetry off and the guide
        // line on.
        _pressureAffectsSize = PlayerPrefs.GetInt(PrefKeyPressureSize, 1) != 0;
        _pressureAffectsOpacity = PlayerPrefs.GetInt(PrefKeyPressureOpacity, 1) != 0;
        _symmetryEnabled = PlayerPrefs.GetInt(PrefKeySymmetry, 0) != 0;
        _showSymmetryGuideLine = PlayerPrefs.GetInt(PrefKeySymmetryGuide, 1) != 0;
        // Clamping maps any stored value outside 0..2 onto a valid enum member instead of an
        // undefined one.
        _viewportBgTone = (ViewportBgTone)Mathf.Clamp(PlayerPrefs.GetInt(PrefKeyViewportBgTone, 0), 0, 2);

        _colorHistory.Clear();
        // History is stored as hex entries joined by ';'. Entries that fail to parse are dropped,
        // and reading stops once eight colors are kept.
        var serialized = PlayerPrefs.GetString(PrefKeyColorHistory, string.Empty);
        if (!string.IsNullOrWhiteSpace(serialized))
        {
            var parts = serialized.Split(';');
            for (var i = 0; i < parts.Length && _colorHistory.Count < ColorHistoryCount; i += 1)
            {
                if (TryParseHexColor(parts[i], out var parsed))
                    _colorHistory.Add(parsed);
            }
        }

        // Pads the list with seed colors whose RGB is not already present, up to eight. For
        // example, three stored colors leave room for five seeds.
        for (var i = 0; i < DefaultSeedHistory.Length && _colorHistory.Count < ColorHistoryCount; i += 1)
        {
            var seed = DefaultSeedHistory[i];
            if (_colorHistory.Any(c => SameRgb(c, seed)))
                continue;
            _colorHistory.Add(seed);
        }

        // The newest history color becomes both the brush color and the last committed paint
        // color, and the second one becomes the previous color. With an empty list these fields
        // keep their initial values.
        if (_colorHistory.Count > 0)
        {
            _brushColor = _colorHistory[0];
            _lastCommittedPaintColor = _brushColor;
        }
        if (_colorHistory.Count > 1)
            _previousBrushColor = _colorHistory[1];
    }

    // Persists the color history every time it changes.
    private void SaveColorHistory()
    {
        var parts = new string[_colorHistory.Count];
        for (var i = 0; i < _colorHistory.Count; i += 1)
        {
            var color = _colorHistory[i];
            // Writes uppercase RRGGBB and drops alpha; for example, (255,128,0) becomes "FF8000".
            parts[i] = string.Format("{0:X2}{1:X2}{2:X2}", color.r, color.g, color.b);
        }
        // The ';' separator matches the Split in LoadUserPaintPreferences. PlayerPrefs.Save writes
        // to disk immediately, not only at quit.
        PlayerPrefs.SetString(PrefKeyColorHistory, string.Join(";", parts));
        PlayerPrefs.Save();
    }

    // Moves the color to the front of the history (removing duplicates) and caps the list.
    private void RecordColorIntoHistory(Color32 color)
    {
        // Alpha is forced to 255, and entries match on RGB only, so a color differing only in
        // alpha counts as a duplicate.
        var opaque = new Color32(color.r, color.g, color.b, 255);
        // Walks backwards so that RemoveAt does not shift entries that have not been checked yet.
        for (var i = _colorHistory.Count - 1; i >= 0; i -= 1)
        {
            if (SameRgb(_colorHistory[i], opaque))
                _colorHistory.RemoveAt(i);
        }
        _colorHistory.Insert(0, opaque);
        // A full list of eight plus a new color reaches nine, and the oldest is dropped. A color
        // already at index 5 is removed and then reinserted at 0, so the count stays eight.
        while (_colorHistory.Count > ColorHistoryCount)
            _colorHistory.RemoveAt(_colorHistory.Count - 1);

        SaveColorHistory();
        RefreshColorHistoryChips();
        UpdateSwatchSelectionHighlights();
    }

    private void RefreshColorHistoryChips()
    {
        for (var i = 0; i < ColorHistoryCount; i += 1)
        {
            // Chips that were never created are skipped. Slots past the end of the history are
            // shown with the background color as empty chips.
            if (_historyChipImages[i] == null)
                continue;
            _historyChipImages[i].color = i < _colorHistory.Count
                ? _colorHistory[i]
                : PaintTheme.SubSurfaceBg;
        }
    }

    private void ShowInlineConfirm(string title, string body, string acceptLabel, Action onAccept)
    {
        _confirmTitleText.text = title;
        _confirmBodyText.text = body;
        _confirmAcceptLabel.text = acceptLabel;
        // Replaces any action still pending from an earlier confirm. Only one confirm can be open
        // at a time.
        _confirmAcceptAction = onAccept;
        _confirmOverlay.SetActive(true);
    }

    /// <summary>
    /// Builds the whole paint session. It validates the source GLB, extracts and decodes image
    /// slots, loads the model, builds colliders and the spatial index, and computes bounds and the
    /// symmetry axis. `_loaded` becomes true only when every step succeeds. Any failure other than
    /// cancellation is logged and its message is shown, so `_loaded` stays false and painting stays
    /// disabled.
    /// </summary>
    private async UniTask LoadModelAndTexturesAsync()
    {
        try
        {
            if (_character == null)
                throw new InvalidOperationException(RM_Loc.T("編集対象のキャラクターが見つかりません。"));

            // The generated GLB is usable only when its path is non-blank, the file exists and the
            // path looks like glTF.
            var generatedTextureGlb = !string.IsNullOrWhiteSpace(_character.gen)
                && File.Exists(_character.gen)
                && RM_GltfRuntimeLoader.IsGltfLikePath(_character.gen);
            // Use the rigged GLB when the appearance was restored or the generated GLB is unavailable.
            _updateRiggedGlb = _character.appearanceRestoredVersion > 0 || !generatedTextureGlb;
            _sourceGlbPath = _updateRiggedGlb ? _character.rigged : _character.gen;
            if (string.IsNullOrWhiteSpace(_sourceGlbPath)
                || !File.Exists(_sourceGlbPath)
                || !RM_GltfRuntimeLoader.IsGltfLikePath(_sourceGlbPath))
            {
                throw new InvalidOperationException(RM_Loc.T("編集対象のGLBファイルがこの端末に見つかりません。一度キャラを開き直してからお試しください。"));
            }

            // An empty stub material name falls back to a fixed default. Extraction, stripping and
            // collider building all use the same name.
            var stubName = string.IsNullOrWhiteSpace(_character.rigStubMaterialName)
                ? "DUMMY_RIG_STUB"
                : _character.rigStubMaterialName;
            if (!RM_GlbTextureReplacer.TryExtractImageSlots(
                _sourceGlbPath, out var glbSlots, out var extractError, stubName))
            {
                // Uses the extractor's own error text when it provides one, otherwise a generic
                // localized message.
                throw new InvalidOperationException(extractError
                    ?? RM_Loc.T("モデルのテクスチャを読み込めませんでした。"));
            }

            _sceneRoot = new GameObject("PaintSceneWorkspace");
            // Off-screen far away so neither the preview camera nor the cursor ray
            // can accidentally hit unrelated scene geometry.
            _sceneRoot.transform.position = new Vector3(250f, 250f, 250f);
            var loaded = await RM_GltfRuntimeLoader.LoadLocalGlbAsync(
                _sourceGlbPath,
                _sceneRoot.transform,
                _ct);
            _loadedModelRoot = loaded;
            // Re-checks the token after the await, so a cancelled load stops before any scene
            // setup.
            _ct.ThrowIfCancellationRequested();
            if (_loadedModelRoot == null)
                throw new InvalidOperationException(RM_Loc.T("3Dモデルを表示できませんでした。"));

            // Runs before colliders and bounds are built, so both see the stripped geometry.
            RM_RuntimeFbxLoader.StripRigStubGeometry(
                _loadedModelRoot,
                _character.rigStubCutPlaneFraction,
                stubName);

            // The preview is static: stop any animation.
            foreach (var animator in _loadedModelRoot.GetComponentsInChildren<Animator>(true))
                animator.enabled = false;
            foreach (var legacyAnimation in _loadedModelRoot.GetComponentsInChildren<Animation>(true))
            {
                legacyAnimation.Stop();
                legacyAnimation.enabled = false;
            }
            RM_MeshyMaterialTransfer.ApplyFlatUnlitLook(_loadedModelRoot, true);

            // Covers the loaded model and the workspace root, since the model was loaded under
            // `_sceneRoot`.
            foreach (var t in _sceneRoot.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = PreviewLayer;

            foreach (var glbSlot in glbSlots)
            {
                // Slots used only by context fragments are not editable.
                if (glbSlot.MaterialNames.Count > 0
                    && glbSlot.MaterialNames.All(RM_FaceProjectionSurface.IsContextFragment))
                    continue;

                // A slot with no material names is kept; only slots whose names are all context
                // fragments are skipped. Slots without image bytes are skipped too.
                var imageBytes = glbSlot.ImageBytes;
                if (imageBytes == null || imageBytes.Length == 0)
                    continue;

                // LoadImage resizes this 2×2 placeholder to the decoded image size. If decoding
                // fails, `continue` still runs the finally block, which destroys the temporary
                // texture.
                var decode = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                Texture2D liveTexture;
                Color32[] initialPixels;
                int width;
                int height;
                try
                {
                    if (!ImageConversion.LoadImage(decode, imageBytes, false))
                        continue;
                    width = decode.width;
                    height = decode.height;
                    initialPixels = decode.GetPixels32();
                }
                finally
                {
                    Destroy(decode);
                }

                // The live texture gets the same size as the decoded image and starts as an exact
                // copy of its pixels. The wrap mode set here is later replaced with the material's
                // own texture wrap mode.
                liveTexture = new Texture2D(width, height, TextureFormat.RGBA32, false)
                {
                    name = $"PaintLiveTex_{glbSlot.ImageIndex}",
                };
                ((Texture)liveTexture).wrapMode = TextureWrapMode.Repeat;
                ((Texture)liveTexture).filterMode = FilterMode.Bilinear;
                liveTexture.SetPixels32(initialPixels);
                liveTexture.Apply(false, false);

                // Every slot records "image/png" whatever the source format was. Material names
                // are filtered of blanks, normalized and de-duplicated case-insensitively. Tile
                // counts round up, so 2048 px gives 16 tiles and 1000 px gives 8.
                var slot = new EditableTextureSlot
                {
                    ImageIndex = glbSlot.ImageIndex,
                    MimeType = "image/png",
                    NormalizedMaterialNames = glbSlot.MaterialNames
                        .Where(n => !string.IsNullOrWhiteSpace(n))
                        .Select(RM_GlbTextureReplacer.NormalizeRuntimeMaterialName)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToList(),
                    LiveTexture = liveTexture,
                    InitialPixels = initialPixels,
                    Width = width,
                    Height = height,
                    TilesX = Mathf.CeilToInt(width / (float)TileSize),
                    TilesY = Mathf.CeilToInt(height / (float)TileSize),
                };
                _editableSlots.Add(slot);
            }

            // Fails the load when no slot survived the filters and decoding, since there would be
            // nothing to paint.
            if (_editableSlots.Count == 0)
                throw new InvalidOperationException(RM_Loc.T("編集可能なテクスチャが見つかりませんでした。"));

            // Colliders must exist before the physics sync below, and bounds are measured after
            // the renderers receive their new materials.
            BuildPaintSurfacesAndSpatialIndex(stubName);
            // Colliders were created after transform writes; sync them to physics before
            // the first stroke can be raycast.
            Physics.SyncTransforms();

            // Only enabled renderers count. The first one sets the bounds and each later one is
            // encapsulated into them.
            var renderers = _loadedModelRoot.GetComponentsInChildren<Renderer>(true);
            var hasBounds = false;
            foreach (var r in renderers)
            {
                if (r == null || !r.enabled) continue;
                if (!hasBounds) { _modelBounds = r.bounds; hasBounds = true; }
                else _modelBounds.Encapsulate(r.bounds);
            }
            if (!hasBounds)
                throw new InvalidOperationException(RM_Loc.T("描画対象のメッシュが見つかりません。"));

            // Needs `_modelBounds` for its fallback and range check, so it must come after the
            // bounds pass.
            ResolveSymmetryAxis();
            UpdateHeaderTextureSpecBadge();

            _loaded = true;
            RefreshInteractiveStates();
            UpdateDefaultHintNotice();
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so ShowAsync unwinds and destroys the modal instead of
            // showing an error.
            throw;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[ModelTexturePaint] 読み込み失敗: " + ex);
            // Re-enables Cancel because ShowAsync keeps waiting on `_finished`, and that button
            // gives the user a way out.
            _noticeText.text = ex.Message;
            if (_cancelButton != null)
                _cancelButton.interactable = true;
        }
    }

    /// <summary>
    /// Places the mirror axis at the average position of the central skeleton bones
    /// (head, neck, spine, hips, ...) found inside the model bounds; falls back to the
    /// bounds center when none are found.
    /// </summary>
    private void ResolveSymmetryAxis()
    {
        _symmetryCenterX = _modelBounds.center.x;
        _symmetryCenterZ = _modelBounds.center.z;
        if (_loadedModelRoot == null) return;
        // Names match exactly, case-insensitively, against the transform name; partial names do
        // not match.
        var names = new HashSet<string>(new[]
        {
            "head", "neck", "upperchest", "chest", "spine", "hips",
            "mixamorig:head", "mixamorig:neck", "mixamorig:spine", "mixamorig:hips",
            "j_bip_c_head", "j_bip_c_neck", "j_bip_c_spine", "j_bip_c_hips",
        }, StringComparer.OrdinalIgnoreCase);
        var sumX = 0f;
        var sumZ = 0f;
        var count = 0;
        foreach (var t in _loadedModelRoot.GetComponentsInChildren<Transform>(true))
        {
            if (t == null || string.IsNullOrEmpty(t.name) || !names.Contains(t.name)) continue;
            var p = t.position;
            // Only the x range is checked against the bounds; z is not filtered. For example, hips
            // at x=250.1 and neck at x=249.9 give an axis at x=250.0.
            if (p.x < _modelBounds.min.x || p.x > _modelBounds.max.x) continue;
            sumX += p.x;
            sumZ += p.z;
            count += 1;
        }
        if (count > 0)
        {
            _symmetryCenterX = sumX / count;
            _symmetryCenterZ = sumZ / count;
        }
    }

    private void UpdateHeaderTextureSpecBadge()
    {
        if (_textureSpecLabel == null || _editableSlots.Count == 0)
            return;
        // Width and height maxima are taken independently. Slots of 2048×1024 and 1024×2048 are
        // therefore shown as 2048×2048 with a count of two.
        var maxWidth = _editableSlots.Max(s => s.Width);
        var maxHeight = _editableSlots.Max(s => s.Height);
        _textureSpecLabel.text = _editableSlots.Count > 1
            ? RM_Loc.T("テクスチャ {0}×{1} px（{2}枚）", maxWidth, maxHeight, _editableSlots.Count)
            : RM_Loc.T("テクスチャ {0}×{1} px", maxWidth, maxHeight);
    }

    /// <summary>
    /// For each renderer, it clones materials as double-sided copies and swaps each editable
    /// submesh's texture for the slot's live texture. It then builds a mesh collider per submesh,
    /// tagged with its slot and UV transform, and appends that submesh's world-space triangles to
    /// one shared list. Each collider's triangles occupy a contiguous range in that list.
    /// </summary>
    private void BuildPaintSurfacesAndSpatialIndex(string stubMaterialName)
    {
        var collidersRoot = new GameObject("PaintColliders");
        collidersRoot.layer = PreviewLayer;
        collidersRoot.transform.SetParent(_sceneRoot.transform, false);
        var allTriangles = new List<SpatialTriangle>(capacity: 32768);

        foreach (var r in _loadedModelRoot.GetComponentsInChildren<Renderer>(true))
        {
            if (r == null) continue;
            Mesh mesh = null;
            var collidersAreLocalToOwnRoot = false;
            // Skinned meshes are baked in their current pose into a new owned mesh, because
            // colliders need static geometry. If the bake yields no UVs, they are copied from the
            // shared mesh when it is readable.
            if (r is SkinnedMeshRenderer skinned)
            {
                if (skinned.sharedMesh == null) continue;
                mesh = new Mesh { name = skinned.sharedMesh.name + "_PaintBaked" };
                skinned.BakeMesh(mesh, true);
                if (mesh.uv == null || mesh.uv.Length == 0)
                {
                    if (skinned.sharedMesh.isReadable)
                        mesh.uv = skinned.sharedMesh.uv;
                }
                // The baked mesh already includes the renderer's scale, so its colliders later get
                // unit scale instead of lossyScale.
                collidersAreLocalToOwnRoot = true;
                _ownedColliderMeshes.Add(mesh);
            }
            else if (r.TryGetComponent(out MeshFilter meshFilter) && meshFilter.sharedMesh != null)
            {
                // Static meshes are used directly and are not added to the owned list, since the
                // modal did not create them.
                mesh = meshFilter.sharedMesh;
            }
            if (mesh == null || !mesh.isReadable || mesh.vertexCount == 0)
                continue;
            var vertices = mesh.vertices;
            var uv = mesh.uv;
            // Triangle UV lookup indexes `uv` by vertex index, so a UV array of any other length
            // is rejected.
            if (uv == null || uv.Length != vertices.Length)
                continue;
            // Null material entries stay null in the copy array, and their submeshes are skipped
            // below.
            var materials = r.sharedMaterials ?? Array.Empty<Material>();
            var paintMaterials = new Material[materials.Length];
            for (var m = 0; m < materials.Length; m += 1)
            {
                if (materials[m] == null) continue;
                var runtimeMaterial = new Material(materials[m]);
                SetMaterialDoubleSided(runtimeMaterial);
                _ownedMaterials.Add(runtimeMaterial);
                paintMaterials[m] = runtimeMaterial;
            }
            var subMeshCount = mesh.subMeshCount;
            for (var subIndex = 0; subIndex < subMeshCount; subIndex += 1)
            {
                // A submesh past the end of the material array uses the last copied material.
                var meshMaterial = subIndex < paintMaterials.Length
                    ? paintMaterials[subIndex]
                    : (paintMaterials.Length > 0 ? paintMaterials[paintMaterials.Length - 1] : null);
                if (meshMaterial == null) continue;
                var materialName = meshMaterial.name ?? string.Empty;
                // Context fragments and the rig stub material are never painted.
                if (RM_FaceProjectionSurface.IsContextFragment(materialName))
                    continue;
                if (!string.IsNullOrWhiteSpace(stubMaterialName)
                    && materialName.StartsWith(stubMaterialName, StringComparison.OrdinalIgnoreCase))
                    continue;
                var slot = ResolveEditableSlotForMaterial(meshMaterial);
                if (slot == null)
                    continue;

                // Scale and offset are read from the material before its texture is swapped. They
                // are passed to SetMaterialPrimaryTexture, and the collider and triangle UVs use
                // the same transform.
                var uvScale = GetMaterialUvScale(meshMaterial);
                var uvOffset = GetMaterialUvOffset(meshMaterial);
                var originalTexture = GetMaterialPrimaryTexture(meshMaterial);
                var wrapMode = originalTexture != null
                    ? originalTexture.wrapMode
                    : TextureWrapMode.Repeat;
                // When several materials share a slot, the slot keeps the wrap mode of the last
                // one processed.
                slot.WrapMode = wrapMode;
                ((Texture)slot.LiveTexture).wrapMode = wrapMode;

                SetMaterialPrimaryTexture(meshMaterial, slot.LiveTexture, uvScale, uvOffset);
                // This check comes after the texture swap, so a submesh without triangles still
                // renders the live texture but gets no collider.
                var indices = mesh.GetTriangles(subIndex);
                if (indices == null || indices.Length < 3)
                    continue;

                // Meshes with more than 65535 vertices need 32-bit indices, because 16-bit indices
                // cannot address them. Each submesh collider receives the full vertex array.
                var submeshMesh = new Mesh
                {
                    name = $"{r.name}_Sub{subIndex}_Collider",
                    indexFormat = vertices.Length > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16,
                };
                submeshMesh.vertices = vertices;
                submeshMesh.uv = uv;
                submeshMesh.triangles = indices;
                submeshMesh.RecalculateBounds();
                _ownedColliderMeshes.Add(submeshMesh);

                var collider = new GameObject($"Col_{r.name}_{subIndex}") { layer = PreviewLayer };
                collider.transform.SetParent(collidersRoot.transform, false);
                // The collider copies the renderer's world pose but is parented under the
                // colliders root, not under the renderer.
                collider.transform.position = r.transform.position;
                collider.transform.rotation = r.transform.rotation;
                collider.transform.localScale = collidersAreLocalToOwnRoot ? Vector3.one : r.transform.lossyScale;
                var meshCollider = collider.AddComponent<MeshCollider>();
                meshCollider.sharedMesh = submeshMesh;
                // Non-convex keeps the exact surface, so raycast hits carry accurate triangle
                // positions.
                meshCollider.convex = false;

                // Records where this collider's triangles start in the shared list, so a hit can
                // be mapped to its range.
                var triStart = allTriangles.Count;
                var triangleCount = indices.Length / 3;
                var paintHost = collider.AddComponent<PaintColliderSurface>();
                paintHost.Slot = slot;
                paintHost.UvScale = uvScale;
                paintHost.UvOffset = uvOffset;
                paintHost.WrapMode = wrapMode;
                paintHost.SpatialTriangleStartIndex = triStart;
                paintHost.SpatialTriangleCount = triangleCount;

                var colliderTransform = collider.transform;
                for (var i = 0; i < indices.Length; i += 3)
                {
                    var i0 = indices[i];
                    var i1 = indices[i + 1];
                    var i2 = indices[i + 2];
                    // Vertices are transformed with the collider's transform, so the triangles
                    // line up with what raycasts hit. A degenerate triangle, whose cross-product
                    // squared length is at most 1e-16, gets a zero normal instead of NaN.
                    var w0 = colliderTransform.TransformPoint(vertices[i0]);
                    var w1 = colliderTransform.TransformPoint(vertices[i1]);
                    var w2 = colliderTransform.TransformPoint(vertices[i2]);
                    var n = Vector3.Cross(w1 - w0, w2 - w0);
                    var normal = n.sqrMagnitude > 1e-16f ? n.normalized : Vector3.zero;
                    TransformTriangleUvs(uv[i0], uv[i1], uv[i2], uvScale, uvOffset, wrapMode,
                        out var tuv0, out var tuv1, out var tuv2);
                    allTriangles.Add(new SpatialTriangle
                    {
                        Slot = slot,
                        W0 = w0,
                        W1 = w1,
                        W2 = w2,
                        GeometricNormal = normal,
                        Tuv0 = tuv0,
                        Tuv1 = tuv1,
                        Tuv2 = tuv2,
                    });
                }
            }
            // Assigned after all submeshes are handled, so the renderer uses the double-sided
            // copies even for submeshes that were not painted.
            r.sharedMaterials = paintMaterials;
        }

        // The grid and occupied masks are built from the finished triangle array, so they must run
        // after it.
        _spatialTriangles = allTriangles.ToArray();
        BuildSpatialGrid();
        BuildOccupiedMasksForAllSlots();
    }

}
