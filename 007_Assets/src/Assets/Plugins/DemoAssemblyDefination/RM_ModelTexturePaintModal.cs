/*
 * Turns pointer input over a rendered model into brush strokes written into editable textures.
 * ApplyPaintAtPointerEvent reads stylus pressure and splits the screen segment since the previous
 * event into evenly spaced samples. Each sample raycasts into the model: blur and smudge apply
 * image-sampled dabs, while paint and eraser sweep a capsule between consecutive hits, collect
 * nearby triangles from a spatial grid indexed 20 cells per axis, and rasterize each triangle's UV
 * footprint into texels. Per-stroke weights live in 128×128 tiles beside a snapshot of each tile
 * taken on first touch, so colour is always blended from that snapshot. The previous-pointer and
 * previous-hit fields carry state from one call to the next within a stroke.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Unity.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed partial class RM_ModelTexturePaintModal : MonoBehaviour
{
    /// <summary>
    /// Handles one pointer event. It converts pressure into size and opacity scales, stamps samples
    /// along the path from the last event, and then stores this event's position and scales for the
    /// next call.
    /// </summary>
    private void ApplyPaintAtPointerEvent(PointerEventData e, bool isFirstPoint)
    {
        Vector2 pointerScreenPoint = e.position;

        float pressureNorm;
        bool pressureValid;
        // When the input is not a stylus, both pressure scales below stay at 1, so mouse strokes
        // are never pressure-scaled.
        bool usingStylus = TryReadStylusInput(e, out pressureNorm, out pressureValid);

        // Pressure scaling
        float sizeScale = (usingStylus && _pressureAffectsSize)
            ? Mathf.Lerp(0.15f, 1.0f, pressureNorm)
            : 1.0f;
        // Opacity can fall lower than size (0.05 against 0.15). For example, pressure 0.5 gives an
        // opacity scale of 0.525 and a size scale of 0.575.
        float opacityScale = (usingStylus && _pressureAffectsOpacity)
            ? Mathf.Lerp(0.05f, 1.0f, pressureNorm)
            : 1.0f;

        // Blur and smudge read existing texture colour. A stylus eraser stroke overrides them and
        // is treated as a plain eraser.
        bool isImageSampled = !_strokeUsingStylusEraser &&
                             (_currentTool == PaintTool.Blur || _currentTool == PaintTool.Smudge);

        // With no usable previous position there is no segment to interpolate, so a single sample
        // is stamped at the pointer.
        if (isFirstPoint || !_hasPrevPointerScreenPos)
        {
            ApplyPaintSampleAtScreenPoint(pointerScreenPoint, sizeScale, opacityScale, isFirstPoint: true);
        }
        else
        {
            // Spacing comes from the smaller of the two ends' size scales, so a shrinking stroke
            // still overlaps. For example, radius 40 UI px with scales 0.5 and 1 gives 20 px.
            float brushRequestedPixels = Mathf.Max(2f, _brushRadiusUiPx * Mathf.Min(_prevPointerSizeScale, sizeScale));
            // Image-sampled tools use tighter spacing (24% of the brush instead of 30%). With the
            // 20 px example, paint steps every 6 px.
            float stepSizePixels = isImageSampled
                ? Mathf.Max(2f, brushRequestedPixels * 0.24f)
                : Mathf.Max(2.5f, brushRequestedPixels * 0.30f);
            float totalDistPixels = Vector2.Distance(_prevPointerScreenPos, pointerScreenPoint);
            // Example: 50 px travelled at a 6 px step gives ceil(8.33) = 9 samples. The count is
            // at least 1 and at most 24, or SmudgeGridDim for blur and smudge, so a very fast drag
            // is spread out instead of multiplying the work.
            int stepCount = Mathf.Clamp(Mathf.CeilToInt(totalDistPixels / stepSizePixels), 1, isImageSampled ? SmudgeGridDim : 24);

            // Steps start at 1, so the previous pointer position is not stamped again. The last
            // step, where t = 1, lands exactly on the current pointer.
            for (int step = 1; step <= stepCount; step++)
            {
                float t = (float)step / stepCount;
                Vector2 interpScreenPt = Vector2.Lerp(_prevPointerScreenPos, pointerScreenPoint, t);
                float interpSizeScale = Mathf.Lerp(_prevPointerSizeScale, sizeScale, t);
                float interpOpacityScale = Mathf.Lerp(_prevPointerOpacityScale, opacityScale, t);
                ApplyPaintSampleAtScreenPoint(interpScreenPt, interpSizeScale, interpOpacityScale, isFirstPoint: false);
            }
        }

        // These values become the start of the next event's segment and must be written after the
        // loop, which still reads the old ones.
        _prevPointerScreenPos = pointerScreenPoint;
        _prevPointerSizeScale = sizeScale;
        _prevPointerOpacityScale = opacityScale;
        _hasPrevPointerScreenPos = true;
    }

    /// <summary>
    /// Stamps one brush sample. It maps the screen point to a model hit and converts the UI radius
    /// to world units. It then dispatches to blur, smudge or the capsule painter, and repeats the
    /// work mirrored across X when symmetry is on.
    /// </summary>
    private void ApplyPaintSampleAtScreenPoint(Vector2 screenPos, float sizeScale, float opacityScale, bool isFirstPoint)
    {
        Ray ray;
        // A miss clears hit continuity and both smudge pickups, so the next hit neither joins a
        // capsule to a stale point nor drags old colour across the gap.
        if (!TryScreenPointToViewport(screenPos, out _, out ray))
        {
            _hasPrevStrokeHit = false;
            _primarySmudgeCarry.HasPickup = false;
            _mirrorSmudgeCarry.HasPickup = false;
            return;
        }

        RaycastHit hit;
        PaintColliderSurface surface;
        bool paintBackface;
        if (!TryRaycastPaintSurface(ray, out hit, out surface, out paintBackface))
        {
            _hasPrevStrokeHit = false;
            _primarySmudgeCarry.HasPickup = false;
            _mirrorSmudgeCarry.HasPickup = false;
            return;
        }

        // This is the preview surface height in UI pixels, floored at 1 to avoid dividing by zero.
        float unitsPerPixel = Mathf.Max(1f, _previewSurface.rect.height);
        // An orthographic camera's size is half the view height in world units, so 2·size/height
        // gives world units per UI pixel. Example: radius 20 px, scale 1, orthographic size 1 and
        // height 400 give 0.1 world units. The result is floored at 0.0005.
        float worldRadius = Mathf.Max(
            0.0005f,
            _brushRadiusUiPx * sizeScale * (2f * _previewCamera.orthographicSize / unitsPerPixel));

        // Downstream depth and lateral splits use dot products with this direction, which are only
        // distances when it has unit length.
        Vector3 rayDir = ray.direction.normalized;

        // Image-sampling tools
        if (!_strokeUsingStylusEraser && _currentTool == PaintTool.Blur)
        {
            // The hit is recorded even for blur, so a later paint sample in the same stroke can
            // connect its capsule from here.
            _prevStrokeHitWorld = hit.point;
            _prevStrokeWorldRadius = worldRadius;
            _prevStrokeOpacityScale = opacityScale;
            _prevStrokeHitBackface = paintBackface;
            _hasPrevStrokeHit = true;

            ApplyBlurDabOnSurface(hit.point, rayDir, worldRadius, opacityScale, paintBackface, mirroredX: false);
            if (_symmetryEnabled)
            {
                ApplyBlurDabOnSurface(MirrorPointX(hit.point), MirrorDirectionX(rayDir), worldRadius, opacityScale, paintBackface, mirroredX: true);
            }
            return;
        }

        if (!_strokeUsingStylusEraser && _currentTool == PaintTool.Smudge)
        {
            _prevStrokeHitWorld = hit.point;
            _prevStrokeWorldRadius = worldRadius;
            _prevStrokeOpacityScale = opacityScale;
            _prevStrokeHitBackface = paintBackface;
            _hasPrevStrokeHit = true;

            // Each side has its own carry object, so the mirrored dab picks up and deposits colour
            // independently of the primary one.
            ApplySmudgeDabOnSurface(_primarySmudgeCarry, hit.point, rayDir, worldRadius, opacityScale, paintBackface, mirroredX: false);
            if (_symmetryEnabled)
            {
                ApplySmudgeDabOnSurface(_mirrorSmudgeCarry, MirrorPointX(hit.point), MirrorDirectionX(rayDir), worldRadius, opacityScale, paintBackface, mirroredX: true);
            }
            return;
        }

        // By default the capsule collapses to a sphere at the current hit. It is extended back to
        // the previous hit only if the test below passes.
        Vector3 segA = hit.point;
        float axisRadius = worldRadius;
        float axisOpacity = opacityScale;

        // Connect to the previous hit when it lies close enough on the same side
        if (!isFirstPoint && _hasPrevStrokeHit && _prevStrokeHitBackface == paintBackface)
        {
            // The previous hit is joined only when it lies on the same face side and close to this
            // one. Lateral distance is measured across the ray, and depth along it. Example: a
            // radius of 0.1 allows up to 0.32 laterally.
            float expectedRadius = Mathf.Max(_prevStrokeWorldRadius, worldRadius);
            Vector3 deltaSurface = hit.point - _prevStrokeHitWorld;
            float alongRayDist = Vector3.Dot(deltaSurface, rayDir);
            Vector3 lateralDir = deltaSurface - rayDir * alongRayDist;
            float lateralDist = lateralDir.magnitude;

            float maxAllowedLateralDist = expectedRadius * 3.2f;
            // The depth allowance is 25% above the back-depth window. This admits gentle slopes
            // but rejects a jump to another surface behind or in front.
            float maxAllowedRayDepth = ComputeMaxBackDepth(expectedRadius, paintBackface) * 1.25f;

            if (lateralDist <= maxAllowedLateralDist && Mathf.Abs(alongRayDist) <= maxAllowedRayDepth)
            {
                segA = _prevStrokeHitWorld;
                axisRadius = _prevStrokeWorldRadius;
                axisOpacity = _prevStrokeOpacityScale;
            }
        }

        // These are stored after the connection test, which still needed the previous values.
        _prevStrokeHitWorld = hit.point;
        _prevStrokeWorldRadius = worldRadius;
        _prevStrokeOpacityScale = opacityScale;
        _prevStrokeHitBackface = paintBackface;
        _hasPrevStrokeHit = true;

        // A stylus eraser erases whatever tool is selected.
        bool isEraserMode = _strokeUsingStylusEraser || _currentTool == PaintTool.Eraser;

        // The capsule runs from the joined start point to the current hit. Radius and opacity are
        // interpolated between the two ends' values.
        PaintCapsuleOnSurface(
            segA, hit.point, rayDir,
            axisRadius, worldRadius,
            axisOpacity, opacityScale,
            paintBackface, isEraserMode);

        // The weight is at least 1, so the exact hit texel is always marked, even at near-zero
        // opacity. Example: opacity 0.002 gives round(0.51) = 1.
        byte centerWeightByte = (byte)Mathf.Clamp(Mathf.RoundToInt(opacityScale * 255f), 1, 255);
        // This stamp guarantees the texel under the hit UV is covered when triangle rasterization
        // lands no texel centre there.
        ApplySingleHitCenterTexel(surface, hit.textureCoord, centerWeightByte, isEraserMode);

        if (_symmetryEnabled)
        {
            // The mirrored capsule reuses the unmirrored radii and opacities. Only the positions
            // and ray direction are reflected across X.
            Vector3 mirroredSegA = MirrorPointX(segA);
            Vector3 mirroredHitPoint = MirrorPointX(hit.point);
            Vector3 mirroredRayDir = MirrorDirectionX(rayDir);

            PaintCapsuleOnSurface(
                mirroredSegA, mirroredHitPoint, mirroredRayDir,
                axisRadius, worldRadius,
                axisOpacity, opacityScale,
                paintBackface, isEraserMode);

            // A separate raycast finds the mirrored hit's UV for the centre-texel stamp, since UVs
            // cannot be mirrored directly.
            Ray mirroredRay = new Ray(MirrorPointX(ray.origin), mirroredRayDir);
            RaycastHit mirroredHit;
            PaintColliderSurface mirroredSurface;
            bool mirrorBackface;
            if (TryRaycastPaintSurface(mirroredRay, out mirroredHit, out mirroredSurface, out mirrorBackface))
            {
                // The mirrored centre texel is stamped only if the ray lands near the reflected
                // point, so a different surface in the way is not marked. Example: a radius of
                // 0.01 gives a threshold of max(0.025, 0.03) = 0.03.
                if (Vector3.Distance(mirroredHit.point, mirroredHitPoint) <= Mathf.Max(worldRadius * 2.5f, 0.03f))
                {
                    ApplySingleHitCenterTexel(mirroredSurface, mirroredHit.textureCoord, centerWeightByte, isEraserMode);
                }
            }
        }
    }

    /// <summary>
    /// Converts a raycast texture coordinate into the slot's texel space and stamps a small
    /// bilinear footprint there.
    /// </summary>
    private void ApplySingleHitCenterTexel(PaintColliderSurface surface, Vector2 hitTexCoord, byte centerWeight, bool isEraser)
    {
        EditableTextureSlot slot = surface.Slot;
        Vector2 transformedUV = TransformUv(hitTexCoord, surface.UvScale, surface.UvOffset, surface.WrapMode);
        // Subtracting 0.5 makes integer coordinates fall on texel centres. Example: u = 0.5 with
        // width 256 gives 127.5, halfway between texels 127 and 128.
        Vector2 centerPx = new Vector2(transformedUV.x * slot.Width - 0.5f, transformedUV.y * slot.Height - 0.5f);
        StampTinyTriangleBilinearTexels(slot, centerPx, centerWeight, isEraser);
    }

    /// <summary>
    /// Sets how far behind the hit point, along the ray, the brush may reach. It takes the larger
    /// of a radius-based reach and a thickness tied to the model's Y extent, then caps it by the Z
    /// extent. Example: radius 0.05 on a front face with unit extents gives min(max(0.12, 0.02),
    /// 0.3) = 0.12. Back-face values are smaller throughout.
    /// </summary>
    private float ComputeMaxBackDepth(float radius, bool hitBackface)
    {
        float normalThickness = _modelBounds.extents.y * (hitBackface ? 0.010f : 0.020f);
        float coverage = hitBackface ? 1.6f : 2.4f;
        float depthCap = Mathf.Max(0.015f, _modelBounds.extents.z * (hitBackface ? 0.18f : 0.30f));
        return Mathf.Min(Mathf.Max(radius * coverage, normalThickness), depthCap);
    }

    /// <summary>
    /// This is the matching window toward the camera, kept narrower than the back window. With the
    /// same example it gives min(max(0.09, 0.014), 0.22) = 0.09.
    /// </summary>
    private float ComputeMaxFrontDepth(float radius, bool hitBackface)
    {
        float normalThickness = _modelBounds.extents.y * (hitBackface ? 0.008f : 0.014f);
        float coverage = hitBackface ? 1.3f : 1.8f;
        float depthCap = Mathf.Max(0.012f, _modelBounds.extents.z * (hitBackface ? 0.14f : 0.22f));
        return Mathf.Min(Mathf.Max(radius * coverage, normalThickness), depthCap);
    }

    /// <summary>
    /// Paints a tapered capsule from segA to segB into every candidate triangle. The broad phase
    /// takes the grid cells overlapping a box around the segment, padded by the radius and the
    /// depth window. Each triangle is then filtered by facing and its own bounding box before
    /// rasterization.
    /// </summary>
    private void PaintCapsuleOnSurface(
        Vector3 segA, Vector3 segB, Vector3 rayDir,
        float radiusA, float radiusB,
        float opacityScaleA, float opacityScaleB,
        bool paintBackface, bool isEraser)
    {
        // With no spatial index or no triangles there is nothing to paint.
        if (_spatialBuckets == null || _spatialTriangles.Length == 0) return;

        float maxR = Mathf.Max(radiusA, radiusB);
        float maxBackDepth = ComputeMaxBackDepth(maxR, paintBackface);
        float maxFrontDepth = ComputeMaxFrontDepth(maxR, paintBackface);

        // The back offset points away from the camera and the front offset toward it. Taking min
        // and max with zero extends the box only in the directions the offsets point.
        Vector3 backOffset = rayDir * maxBackDepth;
        Vector3 frontOffset = -rayDir * maxFrontDepth;
        Vector3 rayOffsetMin = Vector3.Min(Vector3.zero, Vector3.Min(backOffset, frontOffset));
        Vector3 rayOffsetMax = Vector3.Max(Vector3.zero, Vector3.Max(backOffset, frontOffset));

        Vector3 broadBoundsMin = Vector3.Min(segA, segB) - Vector3.one * maxR + rayOffsetMin;
        Vector3 broadBoundsMax = Vector3.Max(segA, segB) + Vector3.one * maxR + rayOffsetMax;

        int minX, minY, minZ;
        WorldToCellClamped(broadBoundsMin, out minX, out minY, out minZ);
        int maxX, maxY, maxZ;
        WorldToCellClamped(broadBoundsMax, out maxX, out maxY, out maxZ);

        // A triangle can be listed in several buckets, so this set ensures each triangle is
        // rasterized once per capsule.
        _visitedTrianglesScratch.Clear();

        for (int z = minZ; z <= maxZ; z++)
        {
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // The flat index is x-fastest with 20 cells per row and layer. It relies on
                    // WorldToCellClamped keeping the coordinates in range.
                    List<int> bucket = _spatialBuckets[(z * 20 + y) * 20 + x];
                    if (bucket == null) continue;

                    for (int i = 0; i < bucket.Count; i++)
                    {
                        int triIndex = bucket[i];
                        if (!_visitedTrianglesScratch.Add(triIndex)) continue;

                        ref SpatialTriangle tri = ref _spatialTriangles[triIndex];

                        // Triangles with a degenerate normal skip the facing test. Otherwise front
                        // painting drops triangles facing away beyond the −0.18 tolerance, and
                        // back painting drops those facing the camera beyond +0.18.
                        if (tri.GeometricNormal.sqrMagnitude > 0.0001f)
                        {
                            float dotNL = Vector3.Dot(tri.GeometricNormal, -rayDir);
                            if (!paintBackface) { if (dotNL < -0.18f) continue; }
                            else { if (dotNL > 0.18f) continue; }
                        }

                        // This exact bounding-box test removes triangles whose cells overlap the
                        // box while the triangles themselves do not.
                        Vector3 triMin = Vector3.Min(tri.W0, Vector3.Min(tri.W1, tri.W2));
                        Vector3 triMax = Vector3.Max(tri.W0, Vector3.Max(tri.W1, tri.W2));

                        if (triMax.x < broadBoundsMin.x || triMin.x > broadBoundsMax.x ||
                            triMax.y < broadBoundsMin.y || triMin.y > broadBoundsMax.y ||
                            triMax.z < broadBoundsMin.z || triMin.z > broadBoundsMax.z)
                            continue;

                        RasterizeTriangleBrush(ref tri, segA, segB, rayDir, radiusA, radiusB, opacityScaleA, opacityScaleB, paintBackface, isEraser);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Walks the triangle's UV bounding box in texel space and computes barycentrics per texel.
    /// Each accepted texel maps back to a world point, is weighted by the brush, and is written. A
    /// margin band around the edges fills only unoccupied texels, and degenerate or fully missed
    /// triangles fall back to a centroid stamp.
    /// </summary>
    private void RasterizeTriangleBrush(
        ref SpatialTriangle tri,
        Vector3 segA, Vector3 segB, Vector3 rayDir,
        float radiusA, float radiusB,
        float opacityScaleA, float opacityScaleB,
        bool paintBackface, bool isEraser)
    {
        EditableTextureSlot slot = tri.Slot;
        int w = slot.Width;
        int h = slot.Height;

        float spanU = Mathf.Max(tri.Tuv0.x, Mathf.Max(tri.Tuv1.x, tri.Tuv2.x)) - Mathf.Min(tri.Tuv0.x, Mathf.Min(tri.Tuv1.x, tri.Tuv2.x));
        float spanV = Mathf.Max(tri.Tuv0.y, Mathf.Max(tri.Tuv1.y, tri.Tuv2.y)) - Mathf.Min(tri.Tuv0.y, Mathf.Min(tri.Tuv1.y, tri.Tuv2.y));
        // Triangles spanning more than 0.45 of the texture in U or V are skipped entirely.
        if (spanU > 0.45f || spanV > 0.45f) return;

        // These vertices are in texel-centre coordinates, matching ApplySingleHitCenterTexel.
        Vector2 p0 = new Vector2(tri.Tuv0.x * w - 0.5f, tri.Tuv0.y * h - 0.5f);
        Vector2 p1 = new Vector2(tri.Tuv1.x * w - 0.5f, tri.Tuv1.y * h - 0.5f);
        Vector2 p2 = new Vector2(tri.Tuv2.x * w - 0.5f, tri.Tuv2.y * h - 0.5f);

        // This is twice the triangle's signed area in texels. Its sign follows UV winding, which
        // multiplying by invDen cancels.
        float denom = (p1.y - p2.y) * (p0.x - p2.x) + (p2.x - p1.x) * (p0.y - p2.y);
        float absDen = Mathf.Abs(denom);

        // Below 0.15 (an area under 0.075 texel²), barycentrics are unstable, so a single stamp at
        // the centroid is used instead.
        if (absDen < 0.15f)
        {
            Vector3 centerWorld = (tri.W0 + tri.W1 + tri.W2) * (1f / 3f);
            byte weight = EvaluatePointBrushWeight(centerWorld, segA, segB, rayDir, radiusA, radiusB, opacityScaleA, opacityScaleB, paintBackface);
            if (weight > 0)
            {
                StampTinyTriangleBilinearTexels(slot, (p0 + p1 + p2) * (1f / 3f), weight, isEraser);
            }
            return;
        }

        // Conservative edge margin in texels around the triangle
        float conservativeMark = 2.5f;
        // The factor 1/denom turns the edge functions below into barycentric coordinates.
        float invDen = 1f / denom;
        // A barycentric value equals the distance from the opposite edge divided by the triangle's
        // height there, and that height is |denom| / edge length. So this converts a 2.5-texel
        // distance outside the edge into a barycentric tolerance.
        float normMark0 = conservativeMark * Mathf.Sqrt((p2.x - p1.x) * (p2.x - p1.x) + (p2.y - p1.y) * (p2.y - p1.y)) / absDen;
        float normMark1 = conservativeMark * Mathf.Sqrt((p0.x - p2.x) * (p0.x - p2.x) + (p0.y - p2.y) * (p0.y - p2.y)) / absDen;
        float normMark2 = conservativeMark * Mathf.Sqrt((p1.x - p0.x) * (p1.x - p0.x) + (p1.y - p0.y) * (p1.y - p0.y)) / absDen;

        // The loop box is padded by the same 2.5 texels so margin texels are visited.
        int minXpx = Mathf.FloorToInt(Mathf.Min(p0.x, Mathf.Min(p1.x, p2.x)) - conservativeMark);
        int maxXpx = Mathf.CeilToInt(Mathf.Max(p0.x, Mathf.Max(p1.x, p2.x)) + conservativeMark);
        int minYpx = Mathf.FloorToInt(Mathf.Min(p0.y, Mathf.Min(p1.y, p2.y)) - conservativeMark);
        int maxYpx = Mathf.CeilToInt(Mathf.Max(p0.y, Mathf.Max(p1.y, p2.y)) + conservativeMark);

        // Only clamp mode limits the box. Other modes keep out-of-range coordinates, which core
        // texels wrap below.
        if (slot.WrapMode == TextureWrapMode.Clamp)
        {
            minXpx = Mathf.Clamp(minXpx, 0, w - 1);
            maxXpx = Mathf.Clamp(maxXpx, 0, w - 1);
            minYpx = Mathf.Clamp(minYpx, 0, h - 1);
            maxYpx = Mathf.Clamp(maxYpx, 0, h - 1);
        }

        bool wroteCore = false;

        for (int y = minYpx; y <= maxYpx; y++)
        {
            float fy = (float)y;
            for (int x = minXpx; x <= maxXpx; x++)
            {
                float fx = (float)x;

                // Texels beyond the margin of any edge are rejected, testing one barycentric at a
                // time before computing the next.
                float lam0 = ((p1.y - p2.y) * (fx - p2.x) + (p2.x - p1.x) * (fy - p2.y)) * invDen;
                if (lam0 < -normMark0) continue;

                float lam1 = ((p2.y - p0.y) * (fx - p2.x) + (p0.x - p2.x) * (fy - p2.y)) * invDen;
                if (lam1 < -normMark1) continue;

                float lam2 = 1f - lam0 - lam1;
                if (lam2 < -normMark2) continue;

                int wrappedX, wrappedY;
                // Texels inside the triangle, with a tiny epsilon, are core texels and are
                // wrapped. Margin texels must lie inside the texture and are skipped when
                // IsTexelOccupied reports them, so bleed only fills space not claimed by another
                // triangle.
                if (lam0 >= -0.0005f && lam1 >= -0.0005f && lam2 >= -0.0005f)
                {
                    wroteCore = true;
                    wrappedX = WrapTexelCoord(x, w, slot.WrapMode);
                    wrappedY = WrapTexelCoord(y, h, slot.WrapMode);
                }
                else
                {
                    if (x < 0 || x >= w || y < 0 || y >= h) continue;
                    if (IsTexelOccupied(slot, x, y)) continue;
                    wrappedX = x;
                    wrappedY = y;
                }

                // Negative barycentrics are clamped and the rest renormalised, so margin texels
                // take their world position from a point on the triangle rather than extrapolating
                // past it.
                float safeLam0 = Mathf.Max(0f, lam0);
                float safeLam1 = Mathf.Max(0f, lam1);
                float safeLam2 = Mathf.Max(0f, lam2);
                float lamSum = safeLam0 + safeLam1 + safeLam2;
                if (lamSum <= 1e-5f) continue;

                float invLamSum = 1f / lamSum;
                Vector3 sampleWorld = tri.W0 * (safeLam0 * invLamSum) +
                                      tri.W1 * (safeLam1 * invLamSum) +
                                      tri.W2 * (safeLam2 * invLamSum);

                // Texels outside the brush radius or depth window get weight 0 and are left
                // untouched.
                byte effWeight = EvaluatePointBrushWeight(sampleWorld, segA, segB, rayDir, radiusA, radiusB, opacityScaleA, opacityScaleB, paintBackface);
                if (effWeight == 0) continue;

                ApplyBrushWeightToTexel(slot, wrappedX, wrappedY, effWeight, isEraser);
            }
        }

        // Edge-thin fallback stamp if no core pixel was hit
        if (!wroteCore && absDen < 6f)
        {
            // This fallback runs when no core texel was written and the triangle is under 3 texel²
            // (|denom| < 6). It stamps the centroid so slivers between texel centres still receive
            // paint.
            Vector3 fallbackWorld = (tri.W0 + tri.W1 + tri.W2) * (1f / 3f);
            byte fallbackWeight = EvaluatePointBrushWeight(fallbackWorld, segA, segB, rayDir, radiusA, radiusB, opacityScaleA, opacityScaleB, paintBackface);
            if (fallbackWeight > 0)
            {
                StampTinyTriangleBilinearTexels(slot, (p0 + p1 + p2) * (1f / 3f), fallbackWeight, isEraser);
            }
        }
    }

    /// <summary>
    /// Writes the nearest texel to centerPx, wrapped, and then the 2×2 block around it, unwrapped,
    /// which is limited to in-range texels not reported occupied. Example: (10.3, 5.7) rounds to
    /// (10, 6), and the block covers x 10–11 and y 5–6.
    /// </summary>
    private void StampTinyTriangleBilinearTexels(EditableTextureSlot slot, Vector2 centerPx, byte weightByte, bool isEraser)
    {
        int w = slot.Width;
        int h = slot.Height;

        int centerX = WrapTexelCoord(Mathf.RoundToInt(centerPx.x), w, slot.WrapMode);
        int centerY = WrapTexelCoord(Mathf.RoundToInt(centerPx.y), h, slot.WrapMode);
        ApplyBrushWeightToTexel(slot, centerX, centerY, weightByte, isEraser);

        int x0 = Mathf.FloorToInt(centerPx.x);
        int y0 = Mathf.FloorToInt(centerPx.y);

        for (int dy = 0; dy <= 1; dy++)
        {
            int ty = y0 + dy;
            if (ty < 0 || ty >= h) continue;
            for (int dx = 0; dx <= 1; dx++)
            {
                int tx = x0 + dx;
                if (tx < 0 || tx >= w) continue;
                if (IsTexelOccupied(slot, tx, ty)) continue;
                ApplyBrushWeightToTexel(slot, tx, ty, weightByte, isEraser);
            }
        }
    }

    /// <summary>
    /// Returns a 0–255 brush weight for a world point, or 0 when the point lies outside the capsule
    /// radius or the depth window. The lateral falloff follows hardness, the depth edge is tapered,
    /// and opacity is interpolated along the segment.
    /// </summary>
    private byte EvaluatePointBrushWeight(
        Vector3 worldPos,
        Vector3 segA, Vector3 segB,
        Vector3 rayDir,
        float radiusA, float radiusB,
        float opacityScaleA, float opacityScaleB,
        bool paintBackface)
    {
        float segT, lateralDistSq, alongRay;
        // Lateral distance is measured across the ray, so the capsule acts as a disc swept along
        // the segment as seen from the camera. Depth is measured along the ray.
        ProjectPointOnSegment(worldPos, segA, segB, rayDir, out segT, out lateralDistSq, out alongRay);

        // The radius is floored at 1e-5 so the later division by it cannot blow up.
        float radiusAlongAxis = Mathf.Max(1e-5f, Mathf.Lerp(radiusA, radiusB, segT));
        float radiusSq = radiusAlongAxis * radiusAlongAxis;

        if (lateralDistSq >= radiusSq) return 0;

        // Depth window along the ray, deeper behind the hit than in front of it
        bool frontSide = alongRay >= 0f;
        // Positive alongRay means the point lies beyond the axis, away from the camera, so the
        // larger back window applies. Points toward the camera use the front window.
        float depthLimit = frontSide
            ? ComputeMaxBackDepth(radiusAlongAxis, paintBackface)
            : ComputeMaxFrontDepth(radiusAlongAxis, paintBackface);
        float absAlongRay = Mathf.Abs(alongRay);
        if (absAlongRay >= depthLimit) return 0;

        // Radial falloff shaped by hardness
        float normDist = Mathf.Sqrt(lateralDistSq) / radiusAlongAxis;
        // Example: hardness 0.5 at 72% of the radius gives a falloff of 0.5, as traced in
        // ComputeBrushFalloff.
        float falloff = ComputeBrushFalloff(normDist, _brushHardness);

        // Smooth depth taper
        float normDepth = absAlongRay / Mathf.Max(0.0001f, depthLimit);
        // Over the last 30% of the depth window the weight eases to 0 with a smoothstep. Example:
        // normDepth 0.85 gives t = 0.5, so the falloff is halved.
        if (normDepth > 0.7f)
        {
            float t = (normDepth - 0.7f) / 0.3f;
            float taper = t * t * (3f - 2f * t);
            falloff *= (1f - taper);
        }

        float effOpacity = Mathf.Lerp(opacityScaleA, opacityScaleB, segT);
        // Example: a falloff of 1 and an interpolated opacity of 0.4 give a weight of 102.
        return (byte)Mathf.Clamp(Mathf.RoundToInt(falloff * effOpacity * 255f), 0, 255);
    }

    /// <summary>
    /// Returns 1 inside a plateau and then eases to 0 at the rim with a smoothstep. The plateau is
    /// at most 88% of the radius, so even full hardness keeps a soft edge. Example: hardness 0.5
    /// gives a plateau of 0.44, and a distance of 0.72 gives local 0.5, so the result is 0.5.
    /// </summary>
    private static float ComputeBrushFalloff(float normalizedDist, float hardness)
    {
        if (normalizedDist >= 1f) return 0f;

        float plateauRadiusFrac = Mathf.Clamp01(hardness) * 0.88f;
        if (normalizedDist <= plateauRadiusFrac) return 1f;

        float localDist = (normalizedDist - plateauRadiusFrac) / Mathf.Max(0.001f, 1f - plateauRadiusFrac);
        float smoothstep = localDist * localDist * (3f - 2f * localDist);
        return 1f - smoothstep;
    }

    /// <summary>
    /// Finds the closest point on segment a–b to p after removing the ray component, i.e. as seen
    /// along the ray. It returns the clamped segment parameter, the squared lateral distance and
    /// the signed depth along the ray.
    /// </summary>
    private static void ProjectPointOnSegment(
        Vector3 p, Vector3 a, Vector3 b, Vector3 rayDir,
        out float segT, out float lateralDistSq, out float alongRay)
    {
        Vector3 ab = b - a;
        Vector3 abLateral = ab - rayDir * Vector3.Dot(ab, rayDir);
        Vector3 ap = p - a;
        Vector3 apLateral = ap - rayDir * Vector3.Dot(ap, rayDir);

        float denom = abLateral.sqrMagnitude;
        // When the segment is nearly parallel to the ray, its lateral projection vanishes, so a
        // full 3D projection is used instead. A zero-length segment gives segT = 1, the b end.
        if (denom > 1e-10f)
        {
            segT = Mathf.Clamp01(Vector3.Dot(apLateral, abLateral) / denom);
        }
        else
        {
            float abLen = ab.sqrMagnitude;
            segT = abLen > 1e-10f ? Mathf.Clamp01(Vector3.Dot(ap, ab) / abLen) : 1f;
        }

        // Depth and lateral distance are measured from the chosen closest point, not from a.
        Vector3 closestOnSeg = a + ab * segT;
        Vector3 deltaRel = p - closestOnSeg;
        alongRay = Vector3.Dot(deltaRel, rayDir);
        Vector3 deltaLateral = deltaRel - rayDir * alongRay;
        lateralDistSq = deltaLateral.sqrMagnitude;
    }

    /// <summary>
    /// Records a stroke weight for one texel and recolours it. The first touch of a 128×128 tile
    /// allocates its weight array and snapshots its colours. A texel changes only when the new
    /// weight exceeds the stored one, so overlapping dabs in a stroke take the strongest weight
    /// instead of adding up.
    /// </summary>
    private void ApplyBrushWeightToTexel(EditableTextureSlot slot, int px, int py, byte weightByte, bool isEraser)
    {
        int tileX = px / 128;
        int tileY = py / 128;
        int tileKey = tileY * slot.TilesX + tileX;

        int localX = px - tileX * 128;
        int localY = py - tileY * 128;
        int localIdx = localY * 128 + localX;

        byte[] tileWeights;
        // The snapshot is captured before any write to this tile in the stroke, so every blend
        // below starts from pre-stroke colour.
        if (!slot.ActiveStrokeWeights.TryGetValue(tileKey, out tileWeights))
        {
            tileWeights = new byte[16384];
            slot.ActiveStrokeWeights[tileKey] = tileWeights;
            slot.ActiveStrokeBeforeTiles[tileKey] = CaptureTile(slot, tileX, tileY);
        }

        // A lower or equal weight leaves the texel as it is, and a higher weight re-blends it from
        // the snapshot.
        if (weightByte <= tileWeights[localIdx]) return;
        tileWeights[localIdx] = weightByte;

        Color32 beforeCol = slot.ActiveStrokeBeforeTiles[tileKey][localIdx];
        int idx = py * slot.Width + px;
        // Erasing blends toward the slot's initial pixels, and painting blends toward the brush
        // colour.
        Color32 targetCol = isEraser ? slot.InitialPixels[idx] : _brushColor;

        // Example: weight 128 and brush opacity 1 give about 0.502, so a red channel going from 0
        // to 255 becomes 128. Alpha always keeps the snapshot value.
        float blendAmt = (weightByte / 255f) * _brushOpacity;
        Color32 finalCol = new Color32(
            (byte)Mathf.RoundToInt(Mathf.Lerp(beforeCol.r, targetCol.r, blendAmt)),
            (byte)Mathf.RoundToInt(Mathf.Lerp(beforeCol.g, targetCol.g, blendAmt)),
            (byte)Mathf.RoundToInt(Mathf.Lerp(beforeCol.b, targetCol.b, blendAmt)),
            beforeCol.a);

        // The pixel is written in place in the texture's raw data, and GpuDirty marks the slot for
        // upload.
        NativeArray<Color32> live = slot.LiveTexture.GetRawTextureData<Color32>();
        live[idx] = finalCol;
        slot.GpuDirty = true;
    }

    /// <summary>
    /// Lazily builds a 256-entry byte-to-linear table and caches it in a static field for later
    /// calls.
    /// </summary>
    private static float[] GetSrgbToLinearLut()
    {
        if (s_srgbToLinearLut != null) return s_srgbToLinearLut;

        float[] lut = new float[256];
        for (int i = 0; i < 256; i++) lut[i] = Mathf.GammaToLinearSpace(i / 255f);
        s_srgbToLinearLut = lut;
        return lut;
    }

    /// <summary>
    /// Clamps to 0–1, converts to gamma space and rounds to a byte.
    /// </summary>
    private static byte LinearToSrgbByte(float linear)
    {
        return (byte)Mathf.Clamp(Mathf.RoundToInt(Mathf.LinearToGammaSpace(Mathf.Clamp01(linear)) * 255f), 0, 255);
    }

    /// <summary>
    /// Snapshots a texel's tile for the current stroke if it has none yet. Unlike
    /// ApplyBrushWeightToTexel, it creates no weight array.
    /// </summary>
    private void EnsureBeforeTileCaptured(EditableTextureSlot slot, int px, int py)
    {
        int tileX = px / 128;
        int tileY = py / 128;
        int tileKey = tileY * slot.TilesX + tileX;
        if (!slot.ActiveStrokeBeforeTiles.ContainsKey(tileKey))
            slot.ActiveStrokeBeforeTiles[tileKey] = CaptureTile(slot, tileX, tileY);
    }

    /// <summary>
    /// Builds an orthonormal right and up pair perpendicular to the ray, aligned with the camera
    /// where possible. Mirrored dabs reflect the reference axes across X first.
    /// </summary>
    private void BuildViewPlaneBasis(Vector3 rayDir, bool mirroredX, out Vector3 basisRight, out Vector3 basisUp)
    {
        Vector3 refRight = _previewCamera != null ? _previewCamera.transform.right : Vector3.right;
        Vector3 refUp = _previewCamera != null ? _previewCamera.transform.up : Vector3.up;

        if (mirroredX)
        {
            refRight = MirrorDirectionX(refRight);
            refUp = MirrorDirectionX(refUp);
        }

        // The camera right vector is projected onto the plane perpendicular to the ray. If it is
        // parallel to the ray, cross products with camera up, then world up, then world right are
        // tried in turn.
        Vector3 tangentRight = refRight - rayDir * Vector3.Dot(refRight, rayDir);
        if (tangentRight.sqrMagnitude < 1e-6f)
        {
            tangentRight = Vector3.Cross(refUp, rayDir);
            if (tangentRight.sqrMagnitude < 1e-6f)
            {
                tangentRight = Vector3.Cross(Vector3.up, rayDir);
                if (tangentRight.sqrMagnitude < 1e-6f)
                {
                    tangentRight = Vector3.Cross(Vector3.right, rayDir);
                }
            }
        }
        basisRight = tangentRight.normalized;

        Vector3 tangentUp = refUp - rayDir * Vector3.Dot(refUp, rayDir);
        // Removing the right component keeps up exactly perpendicular to right. If nothing is
        // left, up is rebuilt from the cross product.
        tangentUp -= basisRight * Vector3.Dot(tangentUp, basisRight);
        if (tangentUp.sqrMagnitude < 1e-6f)
        {
            tangentUp = Vector3.Cross(rayDir, basisRight);
        }
        basisUp = tangentUp.normalized;
    }

    /// <summary>
    /// Fills _candidateTrianglesScratch with triangles near a single point. It uses the same grid
    /// walk, facing filter and bounding-box test as PaintCapsuleOnSurface, but collects the
    /// triangles instead of painting them.
    /// </summary>
    private void CollectCandidateTrianglesInSphereDepthWindow(Vector3 centerWorld, Vector3 rayDir, float lateralRadius, bool paintBackface)
    {
        // The list is cleared first, so callers see an empty list on every early return.
        _candidateTrianglesScratch.Clear();
        if (_spatialBuckets == null || _spatialTriangles.Length == 0) return;

        float depthBack = ComputeMaxBackDepth(lateralRadius, paintBackface);
        float depthFront = ComputeMaxFrontDepth(lateralRadius, paintBackface);

        Vector3 backOffset = rayDir * depthBack;
        Vector3 frontOffset = -rayDir * depthFront;
        Vector3 depthRangeMin = Vector3.Min(Vector3.zero, Vector3.Min(backOffset, frontOffset));
        Vector3 depthRangeMax = Vector3.Max(Vector3.zero, Vector3.Max(backOffset, frontOffset));

        Vector3 boundsMin = centerWorld - Vector3.one * lateralRadius + depthRangeMin;
        Vector3 boundsMax = centerWorld + Vector3.one * lateralRadius + depthRangeMax;

        int minX, minY, minZ;
        WorldToCellClamped(boundsMin, out minX, out minY, out minZ);
        int maxX, maxY, maxZ;
        WorldToCellClamped(boundsMax, out maxX, out maxY, out maxZ);

        _visitedTrianglesScratch.Clear();

        for (int z = minZ; z <= maxZ; z++)
        {
            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    List<int> bucket = _spatialBuckets[(z * 20 + y) * 20 + x];
                    if (bucket == null) continue;

                    for (int i = 0; i < bucket.Count; i++)
                    {
                        int triIndex = bucket[i];
                        if (!_visitedTrianglesScratch.Add(triIndex)) continue;

                        ref SpatialTriangle tri = ref _spatialTriangles[triIndex];

                        if (tri.GeometricNormal.sqrMagnitude > 0.0001f)
                        {
                            float dotNL = Vector3.Dot(tri.GeometricNormal, -rayDir);
                            if (!paintBackface) { if (dotNL < -0.18f) continue; }
                            else { if (dotNL > 0.18f) continue; }
                        }

                        Vector3 triMin = Vector3.Min(tri.W0, Vector3.Min(tri.W1, tri.W2));
                        Vector3 triMax = Vector3.Max(tri.W0, Vector3.Max(tri.W1, tri.W2));

                        if (triMax.x < boundsMin.x || triMin.x > boundsMax.x ||
                            triMax.y < boundsMin.y || triMin.y > boundsMax.y ||
                            triMax.z < boundsMin.z || triMin.z > boundsMax.z)
                            continue;

                        _candidateTrianglesScratch.Add(triIndex);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Blurs the surface around a hit. It gathers surface colours into a view-aligned grid, applies
    /// a separable Gaussian to the weighted channels, and scatters the result back, normalised by
    /// weight and blended by pressure and brush opacity.
    /// </summary>
    private void ApplyBlurDabOnSurface(Vector3 centerWorld, Vector3 rayDir, float worldRadius, float opacityScale, bool paintBackface, bool mirroredX)
    {
        // The gather region is 18% wider than the brush, so the blur has real neighbours at the
        // brush edge.
        float lateralRadius = worldRadius * 1.18f;
        CollectCandidateTrianglesInSphereDepthWindow(centerWorld, rayDir, lateralRadius, paintBackface);
        if (_candidateTrianglesScratch.Count == 0) return;

        Vector3 basisRight, basisUp;
        BuildViewPlaneBasis(rayDir, mirroredX, out basisRight, out basisUp);

        // The accumulators are reused across dabs and must start at zero, because the gather adds
        // into them.
        Array.Clear(_blurAccumR, 0, _blurAccumR.Length);
        Array.Clear(_blurAccumG, 0, _blurAccumG.Length);
        Array.Clear(_blurAccumB, 0, _blurAccumB.Length);
        Array.Clear(_blurAccumW, 0, _blurAccumW.Length);

        float depthBack = ComputeMaxBackDepth(lateralRadius, paintBackface);
        float depthFront = ComputeMaxFrontDepth(lateralRadius, paintBackface);

        float[] lut = GetSrgbToLinearLut();
        // The sRGB table is passed so colours are averaged in linear space.
        int accumulatedSamples = GatherSurfaceColorsIntoViewGrid(
            centerWorld, rayDir, basisRight, basisUp, lateralRadius, depthBack, depthFront,
            BlurGridDim, _blurAccumR, _blurAccumG, _blurAccumB, _blurAccumW, lut);

        if (accumulatedSamples == 0) return;

        // Softer brushes get a wider kernel. Hardness 0 gives sigma 2.6, and hardness 1 gives
        // lerp(2.6, 1.15, 0.65) ≈ 1.66.
        float diffuseSigma = Mathf.Lerp(2.6f, 1.15f, _brushHardness * 0.65f);
        RunSeparableGaussianOnWeightedGrid(
            BlurGridDim, diffuseSigma,
            _blurAccumR, _blurAccumG, _blurAccumB, _blurAccumW,
            _blurTempR, _blurTempG, _blurTempB, _blurTempW);

        // Example: a pressure scale of 1 with brush opacity 0.5 gives a blend weight of 0.40.
        // Weights at or below 0.001 stop the dab before any texel is written.
        float actualBlendWeight = opacityScale * Mathf.Lerp(0.12f, 0.68f, _brushOpacity);
        if (actualBlendWeight <= 0.001f) return;

        // The scatter receives both the brush radius and the wider gather radius, along with the
        // blurred grid.
        ScatterViewGridColorsToSurface(
            centerWorld, rayDir, basisRight, basisUp,
            worldRadius, lateralRadius, paintBackface,
            actualBlendWeight, BlurGridDim,
            _blurAccumR, _blurAccumG, _blurAccumB, _blurAccumW,
            normalizeByWeight: true, lut);
    }
}
