/*
 * Prepares the triangle lookups the paint code relies on and runs the per-frame viewport, camera
 * and keyboard loop for the texture paint modal. BuildSpatialGrid buckets world-space triangles
 * into a fixed 3D grid, and BuildOccupiedMasksForAllSlots rasterises each triangle's UVs into a
 * per-slot bit mask of texels that some triangle covers. IsTexelOccupied and WrapTexelCoord read
 * those masks and texel coordinates. Update sizes the viewport render texture every frame, and
 * once the model is loaded it also handles shortcuts, places the orbit camera and symmetry guide,
 * and uploads dirty textures to the GPU. The remaining methods change camera, tool, background and
 * symmetry state and keep the matching UI in step.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.EventSystems;
using UnityEngine.Rendering;
using TMPro;
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;

public sealed partial class RM_ModelTexturePaintModal : MonoBehaviour
{
    /// <summary>
    /// Divides the padded world bounds of all triangles into 20×20×20 cells and lists, per cell,
    /// the index of every triangle whose axis-aligned box overlaps it; must run before
    /// WorldToCellClamped is used by lookups, since it sets _spatialMin and _spatialCellSize.
    /// </summary>
    private void BuildSpatialGrid()
    {
        const int SpatialGridDimension = 20;
        const int SpatialGridTotalCells = SpatialGridDimension * SpatialGridDimension * SpatialGridDimension;
        // Buckets are created lazily below, so a cell no triangle touches stays null and callers
        // must treat null as empty.
        _spatialBuckets = new List<int>[SpatialGridTotalCells];
        // With no triangles every bucket stays null, and unit cells at the origin keep the cell
        // maths free of division by zero.
        if (_spatialTriangles.Length == 0)
        {
            _spatialMin = Vector3.zero;
            _spatialCellSize = Vector3.one;
            return;
        }
        Vector3 minWorld = _spatialTriangles[0].W0;
        Vector3 maxWorld = _spatialTriangles[0].W0;
        for (int ti = 0; ti < _spatialTriangles.Length; ti++)
        {
            ref SpatialTriangle tri = ref _spatialTriangles[ti];
            minWorld = Vector3.Min(minWorld, Vector3.Min(tri.W0, Vector3.Min(tri.W1, tri.W2)));
            maxWorld = Vector3.Max(maxWorld, Vector3.Max(tri.W0, Vector3.Max(tri.W1, tri.W2)));
        }
        // Padding of 0.02 on each side keeps vertices on the bounds from landing exactly on the
        // grid's outer face.
        Vector3 margin = Vector3.one * 0.02f;
        _spatialMin = minWorld - margin;
        Vector3 gridExtent = (maxWorld + margin) - _spatialMin;
        // The 0.001 floor keeps a flat model (zero extent on one axis) from giving a zero cell
        // size; e.g. an x extent of 2.04 gives cells 0.102 wide.
        _spatialCellSize = new Vector3(
            Mathf.Max(0.001f, gridExtent.x / SpatialGridDimension),
            Mathf.Max(0.001f, gridExtent.y / SpatialGridDimension),
            Mathf.Max(0.001f, gridExtent.z / SpatialGridDimension));
        for (int ti = 0; ti < _spatialTriangles.Length; ti++)
        {
            ref SpatialTriangle tri = ref _spatialTriangles[ti];
            Vector3 triMin = Vector3.Min(tri.W0, Vector3.Min(tri.W1, tri.W2));
            Vector3 triMax = Vector3.Max(tri.W0, Vector3.Max(tri.W1, tri.W2));
            // Both box corners are clamped into the grid, so a triangle is added once to each cell
            // in the inclusive range between them, never twice to the same cell.
            WorldToCellClamped(triMin, out int cx0, out int cy0, out int cz0);
            WorldToCellClamped(triMax, out int cx1, out int cy1, out int cz1);
            for (int cz = cz0; cz <= cz1; cz++)
            {
                for (int cy = cy0; cy <= cy1; cy++)
                {
                    for (int cx = cx0; cx <= cx1; cx++)
                    {
                        // Cells are laid out x fastest, then y, then z; cell (3,1,2) is
                        // (2*20+1)*20+3 = 823.
                        int cellIndex = (cz * SpatialGridDimension + cy) * SpatialGridDimension + cx;
                        (_spatialBuckets[cellIndex] ??= new List<int>(16)).Add(ti);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Maps a world point to grid cell indices, clamping each to 0..19 so points outside the bounds
    /// fall into the nearest edge cell; G must match the dimension used in BuildSpatialGrid.
    /// </summary>
    private void WorldToCellClamped(Vector3 world, out int cx, out int cy, out int cz)
    {
        const int G = 20;
        cx = Mathf.Clamp(Mathf.FloorToInt((world.x - _spatialMin.x) / _spatialCellSize.x), 0, G - 1);
        cy = Mathf.Clamp(Mathf.FloorToInt((world.y - _spatialMin.y) / _spatialCellSize.y), 0, G - 1);
        cz = Mathf.Clamp(Mathf.FloorToInt((world.z - _spatialMin.z) / _spatialCellSize.z), 0, G - 1);
    }

    /// <summary>
    /// Marks, per slot, every texel whose centre lies inside a triangle's UV footprint, packing 32
    /// texels per uint (index &gt;&gt; 5 picks the word, index &amp; PreviewLayer the bit).
    /// </summary>
    private void BuildOccupiedMasksForAllSlots()
    {
        foreach (EditableTextureSlot slot in _editableSlots)
        {
            int texelCount = slot.Width * slot.Height;
            // Any previous mask is replaced, so occupancy is rebuilt from scratch each call.
            slot.OccupiedBitMask = new uint[(texelCount + PreviewLayer) >> 5];
        }
        for (int ti = 0; ti < _spatialTriangles.Length; ti++)
        {
            ref SpatialTriangle tri = ref _spatialTriangles[ti];
            EditableTextureSlot slot = tri.Slot;
            if (slot?.OccupiedBitMask == null)
            {
                continue;
            }
            float uvU0 = Mathf.Min(tri.Tuv0.x, Mathf.Min(tri.Tuv1.x, tri.Tuv2.x));
            float uvU1 = Mathf.Max(tri.Tuv0.x, Mathf.Max(tri.Tuv1.x, tri.Tuv2.x));
            float uvV0 = Mathf.Min(tri.Tuv0.y, Mathf.Min(tri.Tuv1.y, tri.Tuv2.y));
            float uvV1 = Mathf.Max(tri.Tuv0.y, Mathf.Max(tri.Tuv1.y, tri.Tuv2.y));
            // Triangles spanning more than 0.45 of the texture in U or V are skipped and mark
            // nothing.
            if (uvU1 - uvU0 > 0.45f || uvV1 - uvV0 > 0.45f)
            {
                continue;
            }
            int texW = slot.Width;
            int texH = slot.Height;
            // Subtracting 0.5 puts texel centres on integer coordinates, so the integer loop
            // variables below are tested at texel centres; e.g. u = 0.5 on a 4-wide texture
            // becomes 1.5.
            Vector2 p0 = new Vector2(tri.Tuv0.x * texW - 0.5f, tri.Tuv0.y * texH - 0.5f);
            Vector2 p1 = new Vector2(tri.Tuv1.x * texW - 0.5f, tri.Tuv1.y * texH - 0.5f);
            Vector2 p2 = new Vector2(tri.Tuv2.x * texW - 0.5f, tri.Tuv2.y * texH - 0.5f);
            // Twice the signed UV area; it is the shared denominator of the barycentric weights.
            float denom = (p1.y - p2.y) * (p0.x - p2.x) + (p2.x - p1.x) * (p0.y - p2.y);
            // A degenerate (zero-area) triangle has no usable weights, so only the texel nearest
            // its centroid is marked.
            if (Mathf.Abs(denom) < 1e-6f)
            {
                Vector2 centroid = (p0 + p1 + p2) * (1f / 3f);
                int wrappedX = WrapTexelCoord(Mathf.RoundToInt(centroid.x), texW, slot.WrapMode);
                int wrappedY = WrapTexelCoord(Mathf.RoundToInt(centroid.y), texH, slot.WrapMode);
                int texelIndex = wrappedY * texW + wrappedX;
                slot.OccupiedBitMask[texelIndex >> 5] |= 1u << (texelIndex & PreviewLayer);
                continue;
            }
            float invDenom = 1f / denom;
            int minTexelX = Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x)));
            int maxTexelX = Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x)));
            int minTexelY = Mathf.FloorToInt(Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y)));
            int maxTexelY = Mathf.CeilToInt(Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y)));
            // In Clamp mode the bounding box is pulled inside the texture; in other modes it is
            // left as is and each coordinate is wrapped inside the loop.
            if (slot.WrapMode == TextureWrapMode.Clamp)
            {
                minTexelX = Mathf.Clamp(minTexelX, 0, texW - 1);
                maxTexelX = Mathf.Clamp(maxTexelX, 0, texW - 1);
                minTexelY = Mathf.Clamp(minTexelY, 0, texH - 1);
                maxTexelY = Mathf.Clamp(maxTexelY, 0, texH - 1);
            }
            bool markedAny = false;
            for (int texelY = minTexelY; texelY <= maxTexelY; texelY++)
            {
                int rowOffset = WrapTexelCoord(texelY, texH, slot.WrapMode) * texW;
                for (int texelX = minTexelX; texelX <= maxTexelX; texelX++)
                {
                    // Barycentric weights with a small negative tolerance, so texel centres lying
                    // exactly on a shared edge are marked by both neighbouring triangles.
                    float weight0 = ((p1.y - p2.y) * (texelX - p2.x) + (p2.x - p1.x) * (texelY - p2.y)) * invDenom;
                    if (weight0 < -0.0001f)
                    {
                        continue;
                    }
                    float weight1 = ((p2.y - p0.y) * (texelX - p2.x) + (p0.x - p2.x) * (texelY - p2.y)) * invDenom;
                    if (weight1 < -0.0001f)
                    {
                        continue;
                    }
                    if (1f - weight0 - weight1 < -0.0001f)
                    {
                        continue;
                    }
                    int wrappedX = WrapTexelCoord(texelX, texW, slot.WrapMode);
                    int texelIndex = rowOffset + wrappedX;
                    slot.OccupiedBitMask[texelIndex >> 5] |= 1u << (texelIndex & PreviewLayer);
                    markedAny = true;
                }
            }
            // A thin triangle can fall between texel centres and mark nothing; its centroid texel
            // is then marked so each triangle that reaches the rasteriser leaves at least one bit.
            if (!markedAny)
            {
                Vector2 centroid = (p0 + p1 + p2) * (1f / 3f);
                int wrappedX = WrapTexelCoord(Mathf.RoundToInt(centroid.x), texW, slot.WrapMode);
                int wrappedY = WrapTexelCoord(Mathf.RoundToInt(centroid.y), texH, slot.WrapMode);
                int texelIndex = wrappedY * texW + wrappedX;
                slot.OccupiedBitMask[texelIndex >> 5] |= 1u << (texelIndex & PreviewLayer);
            }
        }
    }

    /// <summary>
    /// Returns whether the mask bit for (px, py) is set, or false when the slot has no mask; px and
    /// py must already be inside the texture, as the index is not range-checked here.
    /// </summary>
    private static bool IsTexelOccupied(EditableTextureSlot slot, int px, int py)
    {
        uint[] mask = slot.OccupiedBitMask;
        if (mask == null)
        {
            return false;
        }
        int texelIndex = py * slot.Width + px;
        return (mask[texelIndex >> 5] & (1u << (texelIndex & PreviewLayer))) != 0u;
    }

    /// <summary>
    /// Clamp mode clamps to 0..size-1; any other mode wraps as a repeat, fixing the negative
    /// remainder C# gives, e.g. -1 with size 256 gives -1 % 256 = -1, then 255.
    /// </summary>
    private static int WrapTexelCoord(int coord, int size, TextureWrapMode wrapMode)
    {
        if (wrapMode == TextureWrapMode.Clamp)
        {
            return Mathf.Clamp(coord, 0, size - 1);
        }
        int wrapped = coord % size;
        return wrapped < 0 ? wrapped + size : wrapped;
    }

    /// <summary>
    /// Picks the editable slot a material paints into: the only slot if there is one, then a
    /// case-insensitive match on normalised material name, then the first slot matching the primary
    /// texture's width and height, then the first slot, or null when the list is empty.
    /// </summary>
    private EditableTextureSlot ResolveEditableSlotForMaterial(Material mat)
    {
        if (_editableSlots.Count == 1)
        {
            return _editableSlots[0];
        }
        string normName = RM_GlbTextureReplacer.NormalizeRuntimeMaterialName(mat != null ? mat.name : string.Empty);
        if (!string.IsNullOrEmpty(normName))
        {
            EditableTextureSlot found = _editableSlots.FirstOrDefault(s => s.NormalizedMaterialNames.Any(n => string.Equals(n, normName, StringComparison.OrdinalIgnoreCase)));
            if (found != null)
            {
                return found;
            }
        }
        Texture tex = GetMaterialPrimaryTexture(mat);
        if (tex != null)
        {
            EditableTextureSlot byDims = _editableSlots.FirstOrDefault(s => s.Width == tex.width && s.Height == tex.height);
            if (byDims != null)
            {
                return byDims;
            }
        }
        return _editableSlots.Count > 0 ? _editableSlots[0] : null;
    }

    private void Update()
    {
        // Runs before the loaded check so the viewport stays correctly sized while the model is
        // still loading.
        SyncViewportRenderTextureToSurface();
        if (!_loaded)
        {
            return;
        }
        HandleKeyboardShortcuts();
        UpdateCameraTransform();
        UpdateSymmetryGuideLine();
        // During a stroke large texture uploads may be throttled; once no stroke is active every
        // dirty texture is uploaded this frame.
        FlushDirtyTexturesToGpu(forceImmediate: !_strokeActive);
    }

    /// <summary>
    /// Resizes the camera's render texture to the preview surface's physical pixel size, capped at
    /// 1920 on the longer side, rounded to multiples of 8 and at least 512×384.
    /// </summary>
    private void SyncViewportRenderTextureToSurface()
    {
        if (_previewSurface == null || _previewCamera == null || _viewportRawImage == null)
        {
            return;
        }
        Rect rect = _previewSurface.rect;
        if (rect.width <= 16f || rect.height <= 16f)
        {
            return;
        }
        Canvas canvas = _previewSurface.GetComponentInParent<Canvas>();
        // The canvas scale is clamped to 0.5–2 before converting the rect to physical pixels.
        float scaleFactor = canvas != null ? Mathf.Clamp(canvas.scaleFactor, 0.5f, 2f) : 1f;
        float physicalWidth = rect.width * scaleFactor;
        float physicalHeight = rect.height * scaleFactor;
        const int MaxViewportRenderTextureDimension = 1920;
        const int MinViewportRenderTextureWidth = 512;
        const int MinViewportRenderTextureHeight = 384;
        const int ViewportRenderTextureRoundTo = 8;
        const int ViewportRtSizeHysteresisPx = 8;
        // Example: a 3000×1000 rect at scale 1 gives a factor of 0.64 and a 1920×640 target; a
        // 1000×600 rect keeps factor 1 and a 1000×600 target.
        float shrinkFactor = Mathf.Min(1f, MaxViewportRenderTextureDimension / Mathf.Max(physicalWidth, physicalHeight));
        int targetWidth = Mathf.Clamp(Mathf.RoundToInt(physicalWidth * shrinkFactor / ViewportRenderTextureRoundTo) * ViewportRenderTextureRoundTo, MinViewportRenderTextureWidth, MaxViewportRenderTextureDimension);
        int targetHeight = Mathf.Clamp(Mathf.RoundToInt(physicalHeight * shrinkFactor / ViewportRenderTextureRoundTo) * ViewportRenderTextureRoundTo, MinViewportRenderTextureHeight, MaxViewportRenderTextureDimension);
        // Changes of up to 8 px per axis keep the current texture, so small layout jitter does not
        // reallocate it each frame.
        if (_renderTexture != null && Mathf.Abs(_renderTexture.width - targetWidth) <= ViewportRtSizeHysteresisPx && Mathf.Abs(_renderTexture.height - targetHeight) <= ViewportRtSizeHysteresisPx)
        {
            return;
        }
        RenderTexture newRenderTexture = new RenderTexture(targetWidth, targetHeight, 24, RenderTextureFormat.ARGB32)
        {
            name = "PaintViewportRT",
            antiAliasing = 2,
        };
        newRenderTexture.Create();
        // The new texture is assigned to the camera and raw image before the old one is released,
        // so neither ever refers to a destroyed texture.
        _previewCamera.targetTexture = newRenderTexture;
        _viewportRawImage.texture = newRenderTexture;
        if (_renderTexture != null)
        {
            _renderTexture.Release();
            Destroy(_renderTexture);
        }
        _renderTexture = newRenderTexture;
    }

    /// <summary>
    /// True when the hex colour field or whatever TMP input field the event system has selected is
    /// focused, so typing there does not trigger shortcuts.
    /// </summary>
    private bool IsAnyInputFieldFocused()
    {
        if (_hexInputField != null && _hexInputField.isFocused)
        {
            return true;
        }
        GameObject selected = EventSystem.current != null ? EventSystem.current.currentSelectedGameObject : null;
        return selected != null && selected.TryGetComponent<TMP_InputField>(out TMP_InputField inputField) && inputField.isFocused;
    }

    private void HandleKeyboardShortcuts()
    {
        const int BrushSizeKeyStepUiPx = 3;
        const int BrushSizeUiMinPx = 2;
        const int BrushSizeUiMaxPx = 80;
        // Shortcuts are ignored while saving, mid-stroke, or while the confirm overlay is shown.
        if (_saving || _strokeActive || (_confirmOverlay != null && _confirmOverlay.activeSelf))
        {
            return;
        }
        if (IsAnyInputFieldFocused())
        {
            return;
        }
        Keyboard kb = Keyboard.current;
        if (kb == null)
        {
            return;
        }
        // Command and Ctrl both count as the modifier, so the same bindings work on macOS and
        // Windows.
        bool commandHeld = kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed || kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed;
        bool shiftHeld = kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed;
        // Modifier+Z undoes and Modifier+Shift+Z redoes; Modifier+Y also redoes.
        if (commandHeld && kb.zKey.wasPressedThisFrame)
        {
            if (shiftHeld)
            {
                PerformRedo();
            }
            else
            {
                PerformUndo();
            }
            return;
        }
        if (commandHeld && kb.yKey.wasPressedThisFrame)
        {
            PerformRedo();
            return;
        }
        // Any other key pressed with the modifier held is ignored, so the single-letter tool keys
        // below only fire on their own.
        if (commandHeld)
        {
            return;
        }
        if (kb.bKey.wasPressedThisFrame)
        {
            SelectTool(PaintTool.Brush);
            return;
        }
        if (kb.eKey.wasPressedThisFrame)
        {
            SelectTool(PaintTool.Eraser);
            return;
        }
        if (kb.dKey.wasPressedThisFrame)
        {
            SelectTool(PaintTool.Blur);
            return;
        }
        if (kb.sKey.wasPressedThisFrame)
        {
            SelectTool(PaintTool.Smudge);
            return;
        }
        if (kb.iKey.wasPressedThisFrame)
        {
            SelectTool(PaintTool.Eyedropper);
            return;
        }
        if (kb.hKey.wasPressedThisFrame)
        {
            SelectTool(PaintTool.OrbitPan);
            return;
        }
        if (kb.mKey.wasPressedThisFrame)
        {
            ToggleSymmetry();
            return;
        }
        if (kb.xKey.wasPressedThisFrame)
        {
            SwapCurrentAndPreviousColor();
            return;
        }
        if (kb.fKey.wasPressedThisFrame)
        {
            FocusFaceView();
            return;
        }
        // Brackets step the brush radius by 3 UI pixels within 2–80; SetValueWithoutNotify updates
        // the slider without firing its change callback, so labels and preview are refreshed
        // explicitly.
        if (kb.leftBracketKey.wasPressedThisFrame)
        {
            _brushRadiusUiPx = Mathf.Clamp(_brushRadiusUiPx - BrushSizeKeyStepUiPx, BrushSizeUiMinPx, BrushSizeUiMaxPx);
            _sizeSlider.SetValueWithoutNotify(_brushRadiusUiPx);
            UpdateBrushSliderLabels();
            RefreshBrushPreviewTexture();
            return;
        }
        if (kb.rightBracketKey.wasPressedThisFrame)
        {
            _brushRadiusUiPx = Mathf.Clamp(_brushRadiusUiPx + BrushSizeKeyStepUiPx, BrushSizeUiMinPx, BrushSizeUiMaxPx);
            _sizeSlider.SetValueWithoutNotify(_brushRadiusUiPx);
            UpdateBrushSliderLabels();
            RefreshBrushPreviewTexture();
        }
    }

    /// <summary>
    /// Places the orbit camera on a sphere around the bounds centre plus pan, facing it, at a
    /// distance of 2.2 times the bounds diagonal but never under 3; e.g. a diagonal of 2 gives 4.4.
    /// </summary>
    private void UpdateCameraTransform()
    {
        const float CameraFrameMarginFactor = 2.2f;
        const float MinCameraDistance = 3f;
        const float VerticalFrameExtentMarginFactor = 1.08f;
        Vector3 lookAt = _modelBounds.center + _pan;
        float distance = Mathf.Max(MinCameraDistance, _modelBounds.size.magnitude * CameraFrameMarginFactor);
        _previewCamera.transform.position = lookAt + Quaternion.Euler(_pitch, _yaw, 0f) * Vector3.forward * distance;
        _previewCamera.transform.LookAt(lookAt);
        // Fits the larger of the half-height and aspect-corrected half-width with 8% margin,
        // divided by zoom; e.g. extents (0.5, 1), aspect 1.6, zoom 2 gives max(1, 0.3125)*1.08/2 =
        // 0.54.
        _previewCamera.orthographicSize =
            Mathf.Max(
                _modelBounds.extents.y,
                _modelBounds.extents.x / Mathf.Max(0.5f, _previewCamera.aspect)) * VerticalFrameExtentMarginFactor / _zoom;
    }

    /// <summary>
    /// Draws the mirror plane as a 2 px UI line through the symmetry centre, reaching 10% of the
    /// bounds half-height beyond the top and bottom of the model.
    /// </summary>
    private void UpdateSymmetryGuideLine()
    {
        const float GuideLineEdgeMarginFactor = 0.1f;
        const float MinVisibleGuideLineScreenLengthSqPx = 4f;
        const float NearFrontOnCameraViewDotThreshold = 0.94f;
        if (_symmetryGuideLineRect == null)
        {
            return;
        }
        // With yaw near ±90 degrees (|sin yaw| above 0.94) the line is hidden, as it is when
        // symmetry or the guide is off or nothing is loaded.
        bool modelNearlyFacingCamera = Mathf.Abs(Mathf.Sin(_yaw * Mathf.Deg2Rad)) > NearFrontOnCameraViewDotThreshold;
        if (!(_loaded && _symmetryEnabled && _showSymmetryGuideLine && !modelNearlyFacingCamera))
        {
            if (_symmetryGuideLineRect.gameObject.activeSelf)
            {
                _symmetryGuideLineRect.gameObject.SetActive(false);
            }
            return;
        }
        float lineExtentY = _modelBounds.extents.y * GuideLineEdgeMarginFactor;
        Vector3 topWorld = new Vector3(_symmetryCenterX, _modelBounds.max.y + lineExtentY, _symmetryCenterZ);
        Vector3 bottomWorld = new Vector3(_symmetryCenterX, _modelBounds.min.y - lineExtentY, _symmetryCenterZ);
        Vector3 topViewport = _previewCamera.WorldToViewportPoint(topWorld);
        Vector3 bottomViewport = _previewCamera.WorldToViewportPoint(bottomWorld);
        // A positive viewport z is needed for both ends; a point behind the camera would project
        // to a misleading position.
        if (topViewport.z <= 0f || bottomViewport.z <= 0f)
        {
            _symmetryGuideLineRect.gameObject.SetActive(false);
            return;
        }
        Vector2 surfaceSizePx = _previewSurface.rect.size;
        Vector2 guideScreenDelta = new Vector2((topViewport.x - bottomViewport.x) * surfaceSizePx.x, (topViewport.y - bottomViewport.y) * surfaceSizePx.y);
        // Lines shorter than 2 surface pixels are hidden.
        if (guideScreenDelta.sqrMagnitude < MinVisibleGuideLineScreenLengthSqPx)
        {
            _symmetryGuideLineRect.gameObject.SetActive(false);
            return;
        }
        // Position is the midpoint's offset from the surface centre in surface pixels, because
        // viewport 0.5 maps to 0.
        _symmetryGuideLineRect.anchoredPosition = new Vector2(((topViewport.x + bottomViewport.x) * 0.5f - 0.5f) * surfaceSizePx.x, ((topViewport.y + bottomViewport.y) * 0.5f - 0.5f) * surfaceSizePx.y);
        _symmetryGuideLineRect.sizeDelta = new Vector2(2f, guideScreenDelta.magnitude);
        // The rect's length runs along its local y axis, so 90 degrees is subtracted from the
        // screen angle to point it along the line.
        _symmetryGuideLineRect.localRotation = Quaternion.Euler(0f, 0f, (Mathf.Atan2(guideScreenDelta.y, guideScreenDelta.x) * Mathf.Rad2Deg) - 90f);
        if (!_symmetryGuideLineRect.gameObject.activeSelf)
        {
            _symmetryGuideLineRect.gameObject.SetActive(true);
        }
    }

    /// <summary>
    /// Uploads CPU-side pixel changes for each dirty slot; textures over 4096×4096 texels are
    /// uploaded at most once per 0.032 s unless forceImmediate is set.
    /// </summary>
    private void FlushDirtyTexturesToGpu(bool forceImmediate)
    {
        const int MinDimensionForGpuApplyThrottle = 4096;
        const float MinSecondsBetweenLargeTextureGpuApplies = 0.032f;
        float now = Time.unscaledTime;
        foreach (EditableTextureSlot slot in _editableSlots)
        {
            if (!slot.GpuDirty || slot.LiveTexture == null)
            {
                continue;
            }
            bool hugeTexture = slot.Width * slot.Height > (MinDimensionForGpuApplyThrottle * MinDimensionForGpuApplyThrottle);
            if (!forceImmediate && hugeTexture && (now - slot.LastGpuApplyTime < MinSecondsBetweenLargeTextureGpuApplies))
            {
                continue;
            }
            // Apply(false, false) skips mipmap regeneration and keeps the texture readable, so
            // painting can continue on its pixel data.
            slot.LiveTexture.Apply(false, false);
            slot.GpuDirty = false;
            slot.LastGpuApplyTime = now;
        }
    }

    /// <summary>
    /// Frames the front of the model at 3.4× zoom, panned up by 62% of the bounds half-height.
    /// </summary>
    private void FocusFaceView()
    {
        const float FaceViewZoomFactor = 3.4f;
        const float FaceViewPanToExtentYFactor = 0.62f;
        _yaw = 0f;
        _pitch = 0f;
        _zoom = FaceViewZoomFactor;
        _pan = new Vector3(0f, _modelBounds.extents.y * FaceViewPanToExtentYFactor, 0f);
        RefreshZoomLabel();
    }

    private void ResetCameraView()
    {
        _yaw = 0f;
        _pitch = 0f;
        _zoom = 1f;
        _pan = Vector3.zero;
        RefreshZoomLabel();
    }

    /// <summary>
    /// Multiplies zoom by factor and clamps it to 0.35–18; e.g. 16 × 1.25 = 20 is stored as 18.
    /// </summary>
    private void ApplyZoom(float factor)
    {
        const float MinZoom = 0.35f;
        const float MaxZoom = 18f;
        _zoom = Mathf.Clamp(_zoom * factor, MinZoom, MaxZoom);
        RefreshZoomLabel();
    }

    private void RefreshZoomLabel()
    {
        if (_zoomPercentLabel != null)
        {
            // Shown as a rounded percentage, e.g. zoom 3.4 displays 340%.
            _zoomPercentLabel.text = $"{Mathf.RoundToInt(_zoom * 100f)}%";
        }
    }

    /// <summary>
    /// Applies a background tone to the camera and highlights the matching tone button; button
    /// index i must equal the tone's enum value, and any tone not matched falls back to the light
    /// colour.
    /// </summary>
    private void ApplyViewportBackgroundTone(ViewportBgTone tone, bool savePref)
    {
        _viewportBgTone = tone;
        if (savePref)
        {
            // Only persisted when savePref is set, so a tone can be applied without overwriting
            // the stored preference.
            PlayerPrefs.SetInt(PrefKeyViewportBgTone, (int)tone);
            PlayerPrefs.Save();
        }
        if (_previewCamera != null)
        {
            _previewCamera.backgroundColor = tone switch
            {
                ViewportBgTone.MidGray => PaintTheme.ViewportBgMidGray,
                ViewportBgTone.Dark => PaintTheme.ViewportBgDark,
                _ => PaintTheme.ViewportBgLight,
            };
        }
        for (int i = 0; i < _bgToneButtonBgs.Length; i++)
        {
            bool active = i == (int)tone;
            if (_bgToneButtonBgs[i] != null)
            {
                _bgToneButtonBgs[i].color = active ? PaintTheme.TealPrimary : PaintTheme.SubSurfaceBg;
            }
            if (_bgToneButtonLabels[i] != null)
            {
                _bgToneButtonLabels[i].color = active ? Color.white : (Color)PaintTheme.TextPrimary;
            }
        }
    }

    /// <summary>
    /// Sets the active tool and restyles every tool button; all tool UI arrays are indexed by the
    /// PaintTool value and must be at least as long as _toolButtons.
    /// </summary>
    private void SelectTool(PaintTool tool)
    {
        _currentTool = tool;
        for (int i = 0; i < _toolButtons.Length; i++)
        {
            bool active = i == (int)tool;
            if (_toolButtonBgs[i] != null)
            {
                _toolButtonBgs[i].color = active ? PaintTheme.TealSoftBg : PaintTheme.SubSurfaceBg;
            }
            if (_toolButtonIcons[i] != null)
            {
                _toolButtonIcons[i].color = active ? PaintTheme.TealDark : PaintTheme.TextSecondary;
            }
            if (_toolButtonLabels[i] != null)
            {
                _toolButtonLabels[i].color = active ? PaintTheme.TealDark : PaintTheme.TextPrimary;
            }
            if (_toolActiveBars[i] != null)
            {
                _toolActiveBars[i].SetActive(active);
            }
            if (_toolKeycapBgs[i] != null)
            {
                _toolKeycapBgs[i].color = active ? PaintTheme.TealSoftBorder : new Color32(224, 232, 230, 255);
            }
            if (_toolKeycapLabels[i] != null)
            {
                _toolKeycapLabels[i].color = active ? PaintTheme.TealDark : PaintTheme.TextSecondary;
            }
        }
        if (_inspectorToolPillLabel != null)
        {
            _inspectorToolPillLabel.text = tool switch
            {
                PaintTool.Eraser => $"{RM_Loc.T("消しゴム")} [E]",
                PaintTool.Blur => $"{RM_Loc.T("ぼかし")} [D]",
                PaintTool.Smudge => $"{RM_Loc.T("指先")} [S]",
                PaintTool.Eyedropper => $"{RM_Loc.T("スポイト")} [I]",
                PaintTool.OrbitPan => $"{RM_Loc.T("視点操作")} [H]",
                _ => $"{RM_Loc.T("ブラシ")} [B]",
            };
        }
        if (_opacityRowTitleLabel != null)
        {
            // Blur and Smudge use the opacity row as a strength control, so its title changes for
            // those two tools.
            _opacityRowTitleLabel.text = (tool == PaintTool.Blur || tool == PaintTool.Smudge)
                ? RM_Loc.T("強さ")
                : RM_Loc.T("濃さ（不透明度）");
        }
        if (_inspectorToolPillBg != null)
        {
            _inspectorToolPillBg.color = tool == PaintTool.Eraser ? PaintTheme.CoralSoftBg : PaintTheme.TealSoftBg;
            if (_inspectorToolPillLabel != null)
            {
                _inspectorToolPillLabel.color = tool == PaintTool.Eraser ? PaintTheme.CoralDarkText : PaintTheme.TealDark;
            }
        }
        RefreshBrushPreviewTexture();
        // The hint notice is only updated once a model is loaded.
        if (_loaded)
        {
            UpdateDefaultHintNotice();
        }
    }

    /// <summary>
    /// Flips mirror painting, stores the choice in PlayerPrefs at once, and shows a notice only
    /// when a model is loaded.
    /// </summary>
    private void ToggleSymmetry()
    {
        _symmetryEnabled = !_symmetryEnabled;
        PlayerPrefs.SetInt(PrefKeySymmetry, _symmetryEnabled ? 1 : 0);
        PlayerPrefs.Save();
        RefreshSymmetryVisuals();
        if (_loaded)
        {
            _noticeText.text = _symmetryEnabled
                ? RM_Loc.T("左右対称（ミラー）ペイントを ON にしました。両目・頬・衣装を同時に塗れます。")
                : RM_Loc.T("左右対称（ミラー）ペイントを OFF にしました。");
        }
    }

    /// <summary>
    /// Flips guide line visibility and stores it; UpdateSymmetryGuideLine reads the flag on the
    /// next frame.
    /// </summary>
    private void ToggleSymmetryGuideLine()
    {
        _showSymmetryGuideLine = !_showSymmetryGuideLine;
        PlayerPrefs.SetInt(PrefKeySymmetryGuide, _showSymmetryGuideLine ? 1 : 0);
        PlayerPrefs.Save();
        RefreshSymmetryVisuals();
    }
}
