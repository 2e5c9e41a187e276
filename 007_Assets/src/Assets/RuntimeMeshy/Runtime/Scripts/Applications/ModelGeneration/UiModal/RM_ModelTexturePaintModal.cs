/*
 * Implements the smudge brush dab and the end-of-stroke bookkeeping for painting textures on a
 * mesh. Each dab finds the triangles near the brush and rasterizes their texels in UV space. It
 * splats each texel's linear-light color into a small square grid on the plane facing the view
 * ray, blurs the grid and keeps its normalized colors in a SmudgeCarryState. On later dabs of the
 * stroke the carried grid is first scattered back onto surface texels, then blended toward the
 * freshly sampled colors, so paint drags along. Texel writes in this code go through
 * BlendLinearColorToTexel, which snapshots the tile first; EndPaintStroke compares those snapshots
 * with the final tiles to build one undo step.
 */
using System;
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

public sealed partial class RM_ModelTexturePaintModal : MonoBehaviour
{
    /// <summary>
    /// Performs one smudge dab. It samples the surface under the brush into the view grid and,
    /// unless this is the first dab of a pickup, deposits the carried colors before updating the
    /// carry. The candidate triangle list filled first is shared state that both
    /// GatherSurfaceColorsIntoViewGrid and ScatterViewGridColorsToSurface iterate, so it must be
    /// refreshed before either runs. Gather and scatter also use the same basis, so grid cells map
    /// back to the surface points they were picked up from.
    /// </summary>
    private void ApplySmudgeDabOnSurface(
        SmudgeCarryState carry,
        Vector3 centerWorld,
        Vector3 rayDir,
        float worldRadius,
        float opacityScale,
        bool paintBackface,
        bool mirroredX)
    {
        // The search sphere is 5% larger than the brush, so triangles that only touch the rim are
        // still gathered.
        CollectCandidateTrianglesInSphereDepthWindow(centerWorld, rayDir, worldRadius * 1.05f, paintBackface);
        if (_candidateTrianglesScratch.Count == 0)
        {
            // With nothing under the brush the carry is dropped, so the next dab that hits
            // geometry starts a fresh pickup instead of depositing old colors.
            carry.HasPickup = false;
            return;
        }

        BuildViewPlaneBasis(rayDir, mirroredX, out Vector3 gridRight, out Vector3 gridUp);

        // GatherSurfaceColorsIntoViewGrid only adds into these accumulators, so they must be
        // zeroed for every dab.
        Array.Clear(_smudgeSampleR, 0, _smudgeSampleR.Length);
        Array.Clear(_smudgeSampleG, 0, _smudgeSampleG.Length);
        Array.Clear(_smudgeSampleB, 0, _smudgeSampleB.Length);
        Array.Clear(_smudgeSampleW, 0, _smudgeSampleW.Length);

        float backDepth = ComputeMaxBackDepth(worldRadius, paintBackface);
        float frontDepth = ComputeMaxFrontDepth(worldRadius, paintBackface);
        float[] lut = GetSrgbToLinearLut();

        int gridDim = SmudgeGridDim;
        int splatCount = GatherSurfaceColorsIntoViewGrid(
            centerWorld, rayDir, gridRight, gridUp, worldRadius, backDepth, frontDepth, gridDim,
            _smudgeSampleR, _smudgeSampleG, _smudgeSampleB, _smudgeSampleW, lut);
        // No texel landed inside the grid square and depth window, for example when every
        // candidate was skipped for a wide UV span, so there is nothing to pick up.
        if (splatCount == 0)
        {
            carry.HasPickup = false;
            return;
        }

        // Color sums and weights are blurred with the same kernel. The result goes back into the
        // _smudgeSample arrays, with the _smudgeFill arrays as scratch. Because color and weight
        // are scaled alike, dividing one by the other below still gives a weighted average.
        RunSeparableGaussianOnWeightedGrid(gridDim, 0.85f, _smudgeSampleR, _smudgeSampleG, _smudgeSampleB, _smudgeSampleW,
            _smudgeFillR, _smudgeFillG, _smudgeFillB, _smudgeFillW);

        // The loops below visit the first DirtyUvGridResolution entries of the sample and carry
        // arrays, so those arrays must hold at least that many elements.
        int fillCount = DirtyUvGridResolution;

        // The first dab of a pickup, or a change of the backface setting, only records colors and
        // paints nothing. The backface check keeps colors gathered under one depth window from
        // being deposited under another.
        if (!carry.HasPickup || carry.PrevBackface != paintBackface)
        {
            for (int i = 0; i < fillCount; i++)
            {
                float wa = _smudgeSampleW[i];
                // Cells whose blurred weight is effectively zero received no samples, so they are
                // marked invalid instead of being divided by a near-zero weight.
                if (wa > 0.00001f)
                {
                    float invW = 1f / wa;
                    carry.CarryR[i] = _smudgeSampleR[i] * invW;
                    carry.CarryG[i] = _smudgeSampleG[i] * invW;
                    carry.CarryB[i] = _smudgeSampleB[i] * invW;
                    carry.CarryValid[i] = 1f;
                }
                else
                {
                    carry.CarryR[i] = 0f;
                    carry.CarryG[i] = 0f;
                    carry.CarryB[i] = 0f;
                    carry.CarryValid[i] = 0f;
                }
            }

            carry.HasPickup = true;
            carry.PrevBackface = paintBackface;
            return;
        }

        // Deposit strength grows with brush opacity: times opacityScale it is 0.18 at opacity 0,
        // 0.53 at 0.5 and 0.88 at 1.
        float scatterBlend = opacityScale * Mathf.Lerp(0.18f, 0.88f, _brushOpacity);
        if (scatterBlend > 0.001f)
        {
            // Deposit runs before pickup, so this dab lays down what earlier dabs carried, while
            // the pickup below uses samples read before this write. normalizeByWeight is false
            // because the carry holds plain colors with CarryValid acting as their weight.
            ScatterViewGridColorsToSurface(centerWorld, rayDir, gridRight, gridUp, worldRadius, worldRadius,
                paintBackface, scatterBlend, gridDim,
                carry.CarryR, carry.CarryG, carry.CarryB, carry.CarryValid,
                normalizeByWeight: false, lut);
        }

        // Pickup strength falls as opacity rises: 0.42 at opacity 0, 0.24 at 0.5, 0.06 at 1. An
        // opaque smudge therefore keeps its carried color longer.
        float pickupStrength = Mathf.Lerp(0.42f, 0.06f, _brushOpacity);
        for (int i = 0; i < fillCount; i++)
        {
            float wb = _smudgeSampleW[i];
            if (wb > 0.00001f)
            {
                float invW = 1f / wb;
                float r = _smudgeSampleR[i] * invW;
                float g = _smudgeSampleG[i] * invW;
                float b = _smudgeSampleB[i] * invW;
                // A carry cell with validity above 0.05 is mixed toward the new sample. A weaker
                // cell is overwritten outright, so a cell that had decayed restarts from what is
                // under the brush now.
                if (carry.CarryValid[i] > 0.05f)
                {
                    carry.CarryR[i] = Mathf.Lerp(carry.CarryR[i], r, pickupStrength);
                    carry.CarryG[i] = Mathf.Lerp(carry.CarryG[i], g, pickupStrength);
                    carry.CarryB[i] = Mathf.Lerp(carry.CarryB[i], b, pickupStrength);
                    // Any fresh sample lifts validity to at least 0.95, so a cell that had decayed
                    // to 0.3 becomes 0.95.
                    carry.CarryValid[i] = Mathf.Clamp01(Mathf.Max(carry.CarryValid[i], 0.95f));
                }
                else
                {
                    carry.CarryR[i] = r;
                    carry.CarryG[i] = g;
                    carry.CarryB[i] = b;
                    carry.CarryValid[i] = 1f;
                }
            }
            else
            {
                // Cells with no sample this dab lose 20% validity per dab (1, 0.8, 0.64, 0.512),
                // which fades their share of later deposits.
                carry.CarryValid[i] *= 0.8f;
            }
        }
    }

    /// <summary>
    /// Rasterizes each candidate triangle's texels in its texture and splats their colors into the
    /// view grid, returning how many samples landed. The -0.5 offset puts texel centers on integer
    /// coordinates. Each inside texel's world position comes from the same barycentric weights that
    /// tested it, so its color is projected from where it sits on the mesh.
    /// </summary>
    private int GatherSurfaceColorsIntoViewGrid(
        Vector3 centerWorld,
        Vector3 rayDir,
        Vector3 basisRight,
        Vector3 basisUp,
        float gridWorldRadius,
        float maxBackDepth,
        float maxFrontDepth,
        int gridDim,
        float[] accumR,
        float[] accumG,
        float[] accumB,
        float[] accumW,
        float[] srgbToLinLut)
    {
        int totalSplats = 0;
        // Keeps a zero radius from producing an infinite scale.
        float invR = 1f / Mathf.Max(0.00001f, gridWorldRadius);

        for (int ci = 0; ci < _candidateTrianglesScratch.Count; ci++)
        {
            ref SpatialTriangle tri = ref _spatialTriangles[_candidateTrianglesScratch[ci]];
            EditableTextureSlot slot = tri.Slot;
            int width = slot.Width;
            int height = slot.Height;

            float uvSmallEdge = Mathf.Max(tri.Tuv0.x, Mathf.Max(tri.Tuv1.x, tri.Tuv2.x))
                                - Mathf.Min(tri.Tuv0.x, Mathf.Min(tri.Tuv1.x, tri.Tuv2.x));
            float uvSmallEdgeY = Mathf.Max(tri.Tuv0.y, Mathf.Max(tri.Tuv1.y, tri.Tuv2.y))
                                 - Mathf.Min(tri.Tuv0.y, Mathf.Min(tri.Tuv1.y, tri.Tuv2.y));
            // Triangles whose UVs span more than 0.45 of the texture in u or v are skipped, so
            // their bounding box never covers a large part of the texture.
            if (uvSmallEdge > 0.45f || uvSmallEdgeY > 0.45f)
            {
                continue;
            }

            // The raw buffer is read in place as Color32 in rows of Width texels, matching the py
            // * width + px indexing below.
            NativeArray<Color32> pixels = slot.LiveTexture.GetRawTextureData<Color32>();

            Vector2 pixA = new Vector2(tri.Tuv0.x * width - 0.5f, tri.Tuv0.y * height - 0.5f);
            Vector2 pixB = new Vector2(tri.Tuv1.x * width - 0.5f, tri.Tuv1.y * height - 0.5f);
            Vector2 pixC = new Vector2(tri.Tuv2.x * width - 0.5f, tri.Tuv2.y * height - 0.5f);

            // det is twice the signed texel-space area of the triangle and the denominator of the
            // barycentric formulas below.
            float det = (pixB.y - pixC.y) * (pixA.x - pixC.x) + (pixC.x - pixB.x) * (pixA.y - pixC.y);
            float absDet = Mathf.Abs(det);

            // Below 0.15, an area under 0.075 square texels, the barycentric division is
            // unreliable. Only the texel nearest the centroid is sampled, at the centroid's world
            // position.
            if (absDet < 0.15f)
            {
                Vector3 centerPosC = (tri.W0 + tri.W1 + tri.W2) * (1f / 3f);
                Vector2 cPxC = (pixA + pixB + pixC) * (1f / 3f);
                int cpx = WrapTexelCoord(Mathf.RoundToInt(cPxC.x), width, slot.WrapMode);
                int cpy = WrapTexelCoord(Mathf.RoundToInt(cPxC.y), height, slot.WrapMode);
                Color32 px = pixels[cpy * width + cpx];
                if (TrySplatSampleToViewGrid(centerPosC, px, centerWorld, rayDir, basisRight, basisUp,
                        invR, maxBackDepth, maxFrontDepth, gridDim, accumR, accumG, accumB, accumW, srgbToLinLut))
                {
                    totalSplats++;
                }

                continue;
            }

            float invDet = 1f / det;
            int minPx = Mathf.FloorToInt(Mathf.Min(pixA.x, Mathf.Min(pixB.x, pixC.x)));
            int maxPx = Mathf.CeilToInt(Mathf.Max(pixA.x, Mathf.Max(pixB.x, pixC.x)));
            int minPy = Mathf.FloorToInt(Mathf.Min(pixA.y, Mathf.Min(pixB.y, pixC.y)));
            int maxPy = Mathf.CeilToInt(Mathf.Max(pixA.y, Mathf.Max(pixB.y, pixC.y)));

            // Clamp mode keeps the bounding box on the texture. Other modes leave it unbounded and
            // wrap each texel through WrapTexelCoord.
            if (slot.WrapMode == TextureWrapMode.Clamp)
            {
                minPx = Mathf.Clamp(minPx, 0, width - 1);
                maxPx = Mathf.Clamp(maxPx, 0, width - 1);
                minPy = Mathf.Clamp(minPy, 0, height - 1);
                maxPy = Mathf.Clamp(maxPy, 0, height - 1);
            }

            int insideSplatsC = 0;
            for (int py = minPy; py <= maxPy; py++)
            {
                for (int px = minPx; px <= maxPx; px++)
                {
                    float w0 = ((pixB.y - pixC.y) * (px - pixC.x) + (pixC.x - pixB.x) * (py - pixC.y)) * invDet;
                    // Each weight is tested as soon as it is known so rejected texels skip the
                    // rest. The -0.0005 tolerance keeps texels lying exactly on an edge from being
                    // lost to rounding.
                    if (w0 < -0.0005f) continue;
                    float w1 = ((pixC.y - pixA.y) * (px - pixC.x) + (pixA.x - pixC.x) * (py - pixC.y)) * invDet;
                    if (w1 < -0.0005f) continue;
                    float w2 = 1f - w0 - w1;
                    if (w2 < -0.0005f) continue;

                    insideSplatsC++;
                    int wpx = WrapTexelCoord(px, width, slot.WrapMode);
                    int wpy = WrapTexelCoord(py, height, slot.WrapMode);
                    Color32 col = pixels[wpy * width + wpx];

                    Vector3 centerPosC = tri.W0 * w0 + tri.W1 * w1 + tri.W2 * w2;
                    if (TrySplatSampleToViewGrid(centerPosC, col, centerWorld, rayDir, basisRight, basisUp,
                            invR, maxBackDepth, maxFrontDepth, gridDim, accumR, accumG, accumB, accumW, srgbToLinLut))
                    {
                        totalSplats++;
                    }
                }
            }

            // A triangle under 3 square texels can fall between texel centers and cover none, so
            // its centroid texel is sampled instead. Larger triangles with no hits add nothing.
            if (insideSplatsC == 0 && absDet < 6f)
            {
                Vector3 centerPosP = (tri.W0 + tri.W1 + tri.W2) * (1f / 3f);
                Vector2 cPxP = (pixA + pixB + pixC) * (1f / 3f);
                int cpx = WrapTexelCoord(Mathf.RoundToInt(cPxP.x), width, slot.WrapMode);
                int cpy = WrapTexelCoord(Mathf.RoundToInt(cPxP.y), height, slot.WrapMode);
                Color32 px = pixels[cpy * width + cpx];
                if (TrySplatSampleToViewGrid(centerPosP, px, centerWorld, rayDir, basisRight, basisUp,
                        invR, maxBackDepth, maxFrontDepth, gridDim, accumR, accumG, accumB, accumW, srgbToLinLut))
                {
                    totalSplats++;
                }
            }
        }

        return totalSplats;
    }

    /// <summary>
    /// Projects one world-space color sample onto the brush-facing grid and adds it bilinearly into
    /// four cells. Returns false when the point lies outside the depth window or outside the square
    /// of half-width gridWorldRadius. Colors are accumulated premultiplied by the bilinear weights,
    /// with the weights summed into accumW, so a cell's average color is its color sum divided by
    /// its weight.
    /// </summary>
    private static bool TrySplatSampleToViewGrid(
        Vector3 worldPos,
        Color32 col,
        Vector3 centerWorld,
        Vector3 rayDir,
        Vector3 basisRight,
        Vector3 basisUp,
        float invRadius,
        float maxBackDepth,
        float maxFrontDepth,
        int gridDim,
        float[] accumR,
        float[] accumG,
        float[] accumB,
        float[] accumW,
        float[] srgbToLinLut)
    {
        Vector3 toP = worldPos - centerWorld;
        float along = Vector3.Dot(toP, rayDir);
        // A positive distance along the ray lies behind the brush center and is tested against the
        // back limit; a negative one is tested against the front limit.
        float depthLimit = along >= 0f ? maxBackDepth : maxFrontDepth;
        if (Mathf.Abs(along) >= depthLimit)
        {
            return false;
        }

        float a = Vector3.Dot(toP, basisRight) * invRadius;
        float b = Vector3.Dot(toP, basisUp) * invRadius;
        if (a < -1f || a > 1f || b < -1f || b > 1f)
        {
            return false;
        }

        // Maps -1..1 to 0..gridDim-1. For a grid of 9, a = 0.3 gives gx = 0.65 * 8 = 5.2, so cells
        // 5 and 6 get weights 0.8 and 0.2.
        float gx = (a * 0.5f + 0.5f) * (gridDim - 1);
        float gy = (b * 0.5f + 0.5f) * (gridDim - 1);
        int ix0 = Mathf.Clamp(Mathf.FloorToInt(gx), 0, gridDim - 1);
        int iy0 = Mathf.Clamp(Mathf.FloorToInt(gy), 0, gridDim - 1);
        // At a = 1 both ix0 and ix1 point at the last cell with wx = 0, so the full weight stays
        // in bounds.
        int ix1 = Mathf.Min(ix0 + 1, gridDim - 1);
        int iy1 = Mathf.Min(iy0 + 1, gridDim - 1);
        float wx = Mathf.Clamp01(gx - ix0);
        float wy = Mathf.Clamp01(gy - iy0);

        // The lookup turns sRGB bytes into linear light, so averaging and blurring happen in
        // linear space.
        float lr = srgbToLinLut[col.r];
        float lg = srgbToLinLut[col.g];
        float lb = srgbToLinLut[col.b];

        // The four weights sum to 1, so each accepted sample adds exactly 1 to the grid's total
        // weight.
        float bw00 = (1f - wx) * (1f - wy);
        float bw10 = wx * (1f - wy);
        float bw01 = (1f - wx) * wy;
        float bw11 = wx * wy;

        int i00 = iy0 * gridDim + ix0;
        int i10 = iy0 * gridDim + ix1;
        int i01 = iy1 * gridDim + ix0;
        int i11 = iy1 * gridDim + ix1;

        accumR[i00] += lr * bw00;
        accumG[i00] += lg * bw00;
        accumB[i00] += lb * bw00;
        accumW[i00] += bw00;

        accumR[i10] += lr * bw10;
        accumG[i10] += lg * bw10;
        accumB[i10] += lb * bw10;
        accumW[i10] += bw10;

        accumR[i01] += lr * bw01;
        accumG[i01] += lg * bw01;
        accumB[i01] += lb * bw01;
        accumW[i01] += bw01;

        accumR[i11] += lr * bw11;
        accumG[i11] += lg * bw11;
        accumB[i11] += lb * bw11;
        accumW[i11] += bw11;

        return true;
    }

    /// <summary>
    /// Applies a separable Gaussian blur to the four grid channels. A horizontal pass writes into
    /// the tmp arrays and a vertical pass writes back into r, g, b and w, so all eight arrays need
    /// gridDim * gridDim elements. The kernel is not normalized and taps past the grid edge are
    /// skipped, not clamped. Each cell's colors and weight are scaled by the same factor, which
    /// cancels when color is divided by weight.
    /// </summary>
    private static void RunSeparableGaussianOnWeightedGrid(
        int gridDim,
        float sigma,
        float[] r,
        float[] g,
        float[] b,
        float[] w,
        float[] tmpR,
        float[] tmpG,
        float[] tmpB,
        float[] tmpW)
    {
        // The radius is capped at 6 so the 13-entry stack kernel (2 * 6 + 1) always fits. Sigma
        // 0.85 gives ceil(1.87) = 2, five taps weighted about 0.063, 0.50, 1, 0.50, 0.063.
        int kernelRadius = Mathf.Clamp(Mathf.CeilToInt(sigma * 2.2f), 1, 6);
        Span<float> kernel = stackalloc float[13];
        float twoSigmaSq = 2f * sigma * sigma;
        // Keeps a tiny sigma from dividing by zero.
        float invTwoSigmaSq = 1f / Mathf.Max(0.001f, twoSigmaSq);
        for (int k = -kernelRadius; k <= kernelRadius; k++)
        {
            kernel[k + kernelRadius] = Mathf.Exp(-(k * k) * invTwoSigmaSq);
        }

        for (int y = 0; y < gridDim; y++)
        {
            int rowSrc = y * gridDim;
            for (int x = 0; x < gridDim; x++)
            {
                float sr = 0f;
                float sg = 0f;
                float sb = 0f;
                float sw = 0f;

                for (int k = -kernelRadius; k <= kernelRadius; k++)
                {
                    int sampleX = x + k;
                    if (sampleX < 0 || sampleX >= gridDim)
                    {
                        continue;
                    }

                    float kw = kernel[k + kernelRadius];
                    int idx = rowSrc + sampleX;
                    sr += r[idx] * kw;
                    sg += g[idx] * kw;
                    sb += b[idx] * kw;
                    sw += w[idx] * kw;
                }

                int dstIdx = rowSrc + x;
                tmpR[dstIdx] = sr;
                tmpG[dstIdx] = sg;
                tmpB[dstIdx] = sb;
                tmpW[dstIdx] = sw;
            }
        }

        // The vertical pass reads only the horizontal results, which completes the 2D blur.
        for (int y = 0; y < gridDim; y++)
        {
            int rowDst = y * gridDim;
            for (int x = 0; x < gridDim; x++)
            {
                float sr = 0f;
                float sg = 0f;
                float sb = 0f;
                float sw = 0f;

                for (int k = -kernelRadius; k <= kernelRadius; k++)
                {
                    int sampleY = y + k;
                    if (sampleY < 0 || sampleY >= gridDim)
                    {
                        continue;
                    }

                    float kw = kernel[k + kernelRadius];
                    int idx = sampleY * gridDim + x;
                    sr += tmpR[idx] * kw;
                    sg += tmpG[idx] * kw;
                    sb += tmpB[idx] * kw;
                    sw += tmpW[idx] * kw;
                }

                int dstIdx = rowDst + x;
                r[dstIdx] = sr;
                g[dstIdx] = sg;
                b[dstIdx] = sb;
                w[dstIdx] = sw;
            }
        }
    }

    /// <summary>
    /// Rasterize the blurred view-plane grid back onto the triangles the brush covers,
    /// splatting each grid cell's color onto whichever texel it lands on. <paramref name="normalizeByWeight"/>
    /// treats each cell as a normalized color weighted by <paramref name="gridW"/>; otherwise colors are
    /// weighted by the grid coverage and faded where that coverage is low.
    /// </summary>
    private void ScatterViewGridColorsToSurface(
        Vector3 centerWorld,
        Vector3 rayDir,
        Vector3 basisRight,
        Vector3 basisUp,
        float brushWorldRadius,
        float gridWorldRadius,
        bool paintBackface,
        float maxBlendStrength,
        int gridDim,
        float[] gridR,
        float[] gridG,
        float[] gridB,
        float[] gridW,
        bool normalizeByWeight,
        float[] lut)
    {
        // Depth limits and the radial cutoff use the brush radius, while gridInvR maps positions
        // into the grid, so the two radii may differ.
        float maxBackDepth = ComputeMaxBackDepth(brushWorldRadius, paintBackface);
        float maxFrontDepth = ComputeMaxFrontDepth(brushWorldRadius, paintBackface);
        float invR = 1f / Mathf.Max(0.00001f, brushWorldRadius);
        float gridInvR = 1f / Mathf.Max(0.00001f, gridWorldRadius);

        for (int ci = 0; ci < _candidateTrianglesScratch.Count; ci++)
        {
            ref SpatialTriangle tri = ref _spatialTriangles[_candidateTrianglesScratch[ci]];
            EditableTextureSlot slot = tri.Slot;
            int width = slot.Width;
            int height = slot.Height;

            float uvSpanX = Mathf.Max(tri.Tuv0.x, Mathf.Max(tri.Tuv1.x, tri.Tuv2.x))
                          - Mathf.Min(tri.Tuv0.x, Mathf.Min(tri.Tuv1.x, tri.Tuv2.x));
            float uvSpanY = Mathf.Max(tri.Tuv0.y, Mathf.Max(tri.Tuv1.y, tri.Tuv2.y))
                          - Mathf.Min(tri.Tuv0.y, Mathf.Min(tri.Tuv1.y, tri.Tuv2.y));
            // Uses the same UV-span rule as the gather, so only triangles that could be sampled
            // are written.
            if (uvSpanX > 0.45f || uvSpanY > 0.45f)
            {
                continue;
            }

            Vector2 pixA = new Vector2(tri.Tuv0.x * width - 0.5f, tri.Tuv0.y * height - 0.5f);
            Vector2 pixB = new Vector2(tri.Tuv1.x * width - 0.5f, tri.Tuv1.y * height - 0.5f);
            Vector2 pixC = new Vector2(tri.Tuv2.x * width - 0.5f, tri.Tuv2.y * height - 0.5f);

            float det = (pixB.y - pixC.y) * (pixA.x - pixC.x) + (pixC.x - pixB.x) * (pixA.y - pixC.y);
            float absDet = Mathf.Abs(det);

            // A triangle too small for barycentric rasterization gets one blend around its
            // centroid texel.
            if (absDet < 0.15f)
            {
                Vector3 centerPos = (tri.W0 + tri.W1 + tri.W2) * (1f / 3f);
                if (TrySampleViewGridForPoint(centerPos, centerWorld, rayDir, basisRight, basisUp, invR,
                        gridInvR, maxBackDepth, maxFrontDepth, maxBlendStrength, gridDim, gridR, gridG, gridB, gridW,
                        normalizeByWeight, out float inLinR, out float inLinG, out float inLinB, out float inA))
                {
                    Vector2 centerPx = (pixA + pixB + pixC) * (1f / 3f);
                    BlendTinyTriangleBilinearTexelsLinear(slot, centerPx, inLinR, inLinG, inLinB, inA, lut);
                }

                continue;
            }

            float invDet = 1f / det;
            // Side lengths are in texels. absDet equals a side's length times the height to the
            // opposite vertex, so pxUnits * side / absDet is the barycentric value 2.5 texels
            // beyond that edge. A texel with e0 >= -npa lies at most 2.5 texels outside edge BC.
            float sideA = Mathf.Sqrt((pixC.x - pixB.x) * (pixC.x - pixB.x) + (pixC.y - pixB.y) * (pixC.y - pixB.y));
            float sideB = Mathf.Sqrt((pixA.x - pixC.x) * (pixA.x - pixC.x) + (pixA.y - pixC.y) * (pixA.y - pixC.y));
            float sideC = Mathf.Sqrt((pixB.x - pixA.x) * (pixB.x - pixA.x) + (pixB.y - pixA.y) * (pixB.y - pixA.y));
            const float pxUnits = 2.5f;
            float npa = pxUnits * sideA / absDet;
            float npb = pxUnits * sideB / absDet;
            float npc = pxUnits * sideC / absDet;

            // The bounding box is grown by 2.5 texels so the loop reaches that band outside the
            // edges.
            int minPxTex = Mathf.FloorToInt(Mathf.Min(pixA.x, Mathf.Min(pixB.x, pixC.x)) - pxUnits);
            int maxPxTex = Mathf.CeilToInt(Mathf.Max(pixA.x, Mathf.Max(pixB.x, pixC.x)) + pxUnits);
            int minPyTex = Mathf.FloorToInt(Mathf.Min(pixA.y, Mathf.Min(pixB.y, pixC.y)) - pxUnits);
            int maxPyTex = Mathf.CeilToInt(Mathf.Max(pixA.y, Mathf.Max(pixB.y, pixC.y)) + pxUnits);

            if (slot.WrapMode == TextureWrapMode.Clamp)
            {
                minPxTex = Mathf.Clamp(minPxTex, 0, width - 1);
                maxPxTex = Mathf.Clamp(maxPxTex, 0, width - 1);
                minPyTex = Mathf.Clamp(minPyTex, 0, height - 1);
                maxPyTex = Mathf.Clamp(maxPyTex, 0, height - 1);
            }

            bool hitAtLeastOneP = false;
            for (int py = minPyTex; py <= maxPyTex; py++)
            {
                for (int px = minPxTex; px <= maxPxTex; px++)
                {
                    float e0 = ((pixB.y - pixC.y) * (px - pixC.x) + (pixC.x - pixB.x) * (py - pixC.y)) * invDet;
                    if (e0 < -npa) continue;
                    float e1 = ((pixC.y - pixA.y) * (px - pixC.x) + (pixA.x - pixC.x) * (py - pixC.y)) * invDet;
                    if (e1 < -npb) continue;
                    float e2 = 1f - e0 - e1;
                    if (e2 < -npc) continue;

                    // Same inside test and tolerance as the gather. Only these texels count as a
                    // hit and use wrapped coordinates.
                    bool insideP = e0 >= -0.0005f && e1 >= -0.0005f && e2 >= -0.0005f;
                    int odx;
                    int ody;
                    if (insideP)
                    {
                        hitAtLeastOneP = true;
                        odx = WrapTexelCoord(px, width, slot.WrapMode);
                        ody = WrapTexelCoord(py, height, slot.WrapMode);
                    }
                    else
                    {
                        // Band texels outside the triangle are written only when in bounds without
                        // wrapping and not reported by IsTexelOccupied. This fills empty texels
                        // around UV islands and leaves texels that belong to a triangle alone.
                        if (px < 0 || px >= width || py < 0 || py >= height || IsTexelOccupied(slot, px, py))
                        {
                            continue;
                        }

                        odx = px;
                        ody = py;
                    }

                    // Band texels have a negative weight. Clamping to zero and renormalizing gives
                    // a nearby point on the triangle: e = (1.2, -0.2, 0) becomes (1, 0, 0), vertex
                    // A.
                    float orw0 = Mathf.Max(0f, e0);
                    float orw1 = Mathf.Max(0f, e1);
                    float orw2 = Mathf.Max(0f, e2);
                    float orcw = orw0 + orw1 + orw2;
                    if (orcw <= 0.00001f)
                    {
                        continue;
                    }

                    float oinvc = 1f / orcw;
                    Vector3 centerPos = tri.W0 * (orw0 * oinvc) + tri.W1 * (orw1 * oinvc) + tri.W2 * (orw2 * oinvc);
                    if (TrySampleViewGridForPoint(centerPos, centerWorld, rayDir, basisRight, basisUp, invR,
                            gridInvR, maxBackDepth, maxFrontDepth, maxBlendStrength, gridDim, gridR, gridG, gridB, gridW,
                            normalizeByWeight, out float inLinR, out float inLinG, out float inLinB, out float inAlpha))
                    {
                        BlendLinearColorToTexel(slot, odx, ody, inLinR, inLinG, inLinB, inAlpha, lut);
                    }
                }
            }

            // A small triangle with no inside texel still receives one blend at its centroid, as
            // in the gather.
            if (!hitAtLeastOneP && absDet < 6f)
            {
                Vector3 centerPos = (tri.W0 + tri.W1 + tri.W2) * (1f / 3f);
                if (TrySampleViewGridForPoint(centerPos, centerWorld, rayDir, basisRight, basisUp, invR,
                        gridInvR, maxBackDepth, maxFrontDepth, maxBlendStrength, gridDim, gridR, gridG, gridB, gridW,
                        normalizeByWeight, out float inLinR, out float inLinG, out float inLinB, out float inAlpha))
                {
                    Vector2 centerPx = (pixA + pixB + pixC) * (1f / 3f);
                    BlendTinyTriangleBilinearTexelsLinear(slot, centerPx, inLinR, inLinG, inLinB, inAlpha, lut);
                }
            }
        }
    }

    /// <summary>
    /// Reads the blurred grid at a surface point and returns the linear color to blend and its
    /// alpha. Returns false when the point is outside the depth window, outside the round brush
    /// footprint, or too weakly weighted. Unlike the square gather, the footprint here is a circle
    /// of brush radius in the view plane, shaped by ComputeBrushFalloff with the current hardness.
    /// </summary>
    private bool TrySampleViewGridForPoint(
        Vector3 worldPos,
        Vector3 centerWorld,
        Vector3 rayDir,
        Vector3 basisRight,
        Vector3 basisUp,
        float invBrushR,
        float gridInvR,
        float maxBackDepth,
        float maxFrontDepth,
        float maxBlendStrength,
        int gridDim,
        float[] gridR,
        float[] gridG,
        float[] gridB,
        float[] gridW,
        bool normalizeByWeight,
        out float outLinR,
        out float outLinG,
        out float outLinB,
        out float outAlpha)
    {
        // Outputs are zeroed first so every false return leaves them defined.
        outLinR = outLinG = outLinB = outAlpha = 0f;

        Vector3 toP = worldPos - centerWorld;
        float dy = Vector3.Dot(toP, rayDir);
        float depthLimit = dy >= 0f ? maxBackDepth : maxFrontDepth;
        float dAbs = Mathf.Abs(dy);
        if (dAbs >= depthLimit)
        {
            return false;
        }

        float u = Vector3.Dot(toP, basisRight);
        float v = Vector3.Dot(toP, basisUp);
        float radialWorldPerp = Mathf.Sqrt(u * u + v * v);
        float r = radialWorldPerp * invBrushR;
        if (r >= 1f)
        {
            return false;
        }

        float weight = ComputeBrushFalloff(r, _brushHardness);
        float normalizedDepth = dAbs / Mathf.Max(0.0001f, depthLimit);
        // Past 70% of the depth limit the weight fades by a smoothstep to zero at the limit. At
        // 0.85 of the limit t1 = 0.5 and the weight halves.
        if (normalizedDepth > 0.7f)
        {
            float t1 = (normalizedDepth - 0.7f) / 0.3f;
            weight *= 1f - (t1 * t1 * (3f - 2f * t1));
        }

        if (weight <= 0.001f)
        {
            return false;
        }

        float guRaw = u * gridInvR;
        float gvRaw = v * gridInvR;
        // Grid coordinates are clamped to 0..1, so a point beyond the grid radius reads the edge
        // cells instead of being rejected.
        float gx = Mathf.Clamp01(guRaw * 0.5f + 0.5f) * (gridDim - 1);
        float gy = Mathf.Clamp01(gvRaw * 0.5f + 0.5f) * (gridDim - 1);

        int ix0 = Mathf.Clamp(Mathf.FloorToInt(gx), 0, gridDim - 1);
        int iy0 = Mathf.Clamp(Mathf.FloorToInt(gy), 0, gridDim - 1);
        int ix1 = Mathf.Min(ix0 + 1, gridDim - 1);
        int iy1 = Mathf.Min(iy0 + 1, gridDim - 1);
        float wx = Mathf.Clamp01(gx - ix0);
        float wy = Mathf.Clamp01(gy - iy0);

        float bw00 = (1f - wx) * (1f - wy);
        float bw10 = wx * (1f - wy);
        float bw01 = (1f - wx) * wy;
        float bw11 = wx * wy;

        int i00 = iy0 * gridDim + ix0;
        int i10 = iy0 * gridDim + ix1;
        int i01 = iy1 * gridDim + ix0;
        int i11 = iy1 * gridDim + ix1;

        // In this mode the grid holds weighted color sums, as the gather and blur leave them.
        // Dividing by the interpolated coverage recovers an average color, and alpha depends only
        // on falloff and strength.
        if (normalizeByWeight)
        {
            float coverage = gridW[i00] * bw00
                           + gridW[i10] * bw10
                           + gridW[i01] * bw01
                           + gridW[i11] * bw11;
            if (coverage <= 0.00001f)
            {
                return false;
            }

            float invCov = 1f / coverage;
            outLinR = (gridR[i00] * bw00 + gridR[i10] * bw10 + gridR[i01] * bw01 + gridR[i11] * bw11) * invCov;
            outLinG = (gridG[i00] * bw00 + gridG[i10] * bw10 + gridG[i01] * bw01 + gridG[i11] * bw11) * invCov;
            outLinB = (gridB[i00] * bw00 + gridB[i10] * bw10 + gridB[i01] * bw01 + gridB[i11] * bw11) * invCov;
            outAlpha = Mathf.Clamp01(weight * maxBlendStrength);
            return outAlpha > 0.002f;
        }

        // In this mode the grid holds plain colors with gridW as per-cell validity, as the smudge
        // carry passes them. Colors are averaged with validity times bilinear weight, and alpha is
        // scaled by that total too, so half-valid cells blend at half strength. A total at or
        // below 0.05 counts as empty.
        float s00 = gridW[i00] * bw00;
        float s10 = gridW[i10] * bw10;
        float s01 = gridW[i01] * bw01;
        float s11 = gridW[i11] * bw11;
        float totalW = s00 + s10 + s01 + s11;
        if (totalW <= 0.05f)
        {
            return false;
        }

        float invTotal = 1f / totalW;
        outLinR = (gridR[i00] * s00 + gridR[i10] * s10 + gridR[i01] * s01 + gridR[i11] * s11) * invTotal;
        outLinG = (gridG[i00] * s00 + gridG[i10] * s10 + gridG[i01] * s01 + gridG[i11] * s11) * invTotal;
        outLinB = (gridB[i00] * s00 + gridB[i10] * s10 + gridB[i01] * s01 + gridB[i11] * s11) * invTotal;
        outAlpha = Mathf.Clamp01(weight * maxBlendStrength * Mathf.Clamp01(totalW));
        return outAlpha > 0.002f;
    }

    /// <summary>
    /// Writes a color for a triangle too small to rasterize. The texel nearest the center always
    /// gets it; the other texels of the 2x2 block around the center get it when in bounds and not
    /// reported by IsTexelOccupied. The block texels are not wrapped, so near a texture edge only
    /// the in-bounds ones are touched.
    /// </summary>
    private void BlendTinyTriangleBilinearTexelsLinear(
        EditableTextureSlot slot,
        Vector2 centerPx,
        float targetLinR,
        float targetLinG,
        float targetLinB,
        float alpha,
        float[] lut)
    {
        int width = slot.Width;
        int height = slot.Height;
        int cpx = WrapTexelCoord(Mathf.RoundToInt(centerPx.x), width, slot.WrapMode);
        int cpy = WrapTexelCoord(Mathf.RoundToInt(centerPx.y), height, slot.WrapMode);
        BlendLinearColorToTexel(slot, cpx, cpy, targetLinR, targetLinG, targetLinB, alpha, lut);

        int fx = Mathf.FloorToInt(centerPx.x);
        int fy = Mathf.FloorToInt(centerPx.y);
        for (int sy = 0; sy <= 1; sy++)
        {
            int py = fy + sy;
            if (py < 0 || py >= height)
            {
                continue;
            }

            for (int sx = 0; sx <= 1; sx++)
            {
                int px = fx + sx;
                if (px < 0 || px >= width)
                {
                    continue;
                }

                // The nearest texel was already blended above, so it is skipped here to avoid
                // blending it twice.
                if (px == cpx && py == cpy)
                {
                    continue;
                }

                if (IsTexelOccupied(slot, px, py))
                {
                    continue;
                }

                BlendLinearColorToTexel(slot, px, py, targetLinR, targetLinG, targetLinB, alpha, lut);
            }
        }
    }

    /// <summary>
    /// Blend in linear-light space and only convert back to sRGB immediately before the pixel write,
    /// so the smudge doesn't pick up spurious tints from sRGB↔linear round trips.
    /// </summary>
    private void BlendLinearColorToTexel(
        EditableTextureSlot slot,
        int px,
        int py,
        float targetLinR,
        float targetLinG,
        float targetLinB,
        float alpha,
        float[] lut)
    {
        // px and py are used without bounds checks, so callers must pass in-range, already wrapped
        // coordinates.
        NativeArray<Color32> pixels = slot.LiveTexture.GetRawTextureData<Color32>();
        int flatIdx = py * slot.Width + px;
        Color32 dst = pixels[flatIdx];

        float dstLinR = lut[dst.r];
        float dstLinG = lut[dst.g];
        float dstLinB = lut[dst.b];

        byte nr = LinearToSrgbByte(Mathf.Lerp(dstLinR, targetLinR, alpha));
        byte ng = LinearToSrgbByte(Mathf.Lerp(dstLinG, targetLinG, alpha));
        byte nb = LinearToSrgbByte(Mathf.Lerp(dstLinB, targetLinB, alpha));

        // When the blend rounds back to the same bytes nothing is written, so no undo tile is
        // captured and the slot is not flagged.
        if (nr == dst.r && ng == dst.g && nb == dst.b)
        {
            return;
        }

        // The tile must be snapshotted before its first write in the stroke so EndPaintStroke can
        // compare it with the final pixels and restore it on undo.
        EnsureBeforeTileCaptured(slot, px, py);
        // Only RGB changes; the texel's alpha byte is kept.
        pixels[flatIdx] = new Color32(nr, ng, nb, dst.a);
        slot.GpuDirty = true;
    }

    /// <summary>
    /// Finishes a stroke. It clears stroke state and both smudge carries, turns each slot's
    /// captured before-tiles into an undo diff and flushes textures to the GPU. Only when pixels
    /// actually changed does it push the undo step and update the color history.
    /// </summary>
    private void EndPaintStroke()
    {
        // Given the last clause, this is true only when the tool is Brush and the stroke was not
        // made with the stylus eraser.
        bool completedNormalBrushStroke =
            !_strokeUsingStylusEraser &&
            _currentTool != PaintTool.Eraser &&
            _currentTool == PaintTool.Brush;
        _strokeActive = false;
        _strokeUsingStylusEraser = false;
        _hasPrevStrokeHit = false;
        _primarySmudgeCarry.Reset();
        _mirrorSmudgeCarry.Reset();

        UndoStep step = new UndoStep();
        for (int si = 0; si < _editableSlots.Count; si++)
        {
            EditableTextureSlot slot = _editableSlots[si];
            // A slot that no write touched during the stroke captured no tiles.
            if (slot.ActiveStrokeBeforeTiles.Count == 0)
            {
                continue;
            }

            var afterTiles = new Dictionary<int, Color32[]>(slot.ActiveStrokeBeforeTiles.Count);
            bool strokeChangedSlot = false;
            foreach (KeyValuePair<int, Color32[]> kvp in slot.ActiveStrokeBeforeTiles)
            {
                int tileIndex = kvp.Key;
                // Tile indices are row-major (index = ty * TilesX + tx), so with TilesX 8, index
                // 19 is tile (3, 2).
                int tx = tileIndex % slot.TilesX;
                int ty = tileIndex / slot.TilesX;
                Color32[] afterSnapshot = CaptureTile(slot, tx, ty);
                afterTiles[tileIndex] = afterSnapshot;

                // Comparison stops at the first differing tile, but every touched tile still gets
                // an after snapshot, so the diff is complete.
                if (!strokeChangedSlot && !AreTilesIdentical(kvp.Value, afterSnapshot))
                {
                    strokeChangedSlot = true;
                }
            }

            if (strokeChangedSlot)
            {
                // BeforeTiles is copied because ActiveStrokeBeforeTiles is cleared just below.
                step.SlotDiffs.Add(new SlotTileDiff
                {
                    Slot = slot,
                    BeforeTiles = new Dictionary<int, Color32[]>(slot.ActiveStrokeBeforeTiles),
                    AfterTiles = afterTiles
                });
                slot.HasAnyModifiedTiles = true;
            }

            // Per-slot stroke state is cleared whether or not the stroke changed any pixels.
            slot.ActiveStrokeWeights.Clear();
            slot.ActiveStrokeBeforeTiles.Clear();
        }

        FlushDirtyTexturesToGpu(true);

        // A stroke that left every touched tile identical adds no undo step and leaves the redo
        // stack intact.
        if (step.SlotDiffs.Count > 0)
        {
            if (completedNormalBrushStroke)
            {
                // The committed color moves to previous only when RGB differs, so repeated strokes
                // in one color keep the earlier previous color.
                if (!SameRgb(_brushColor, _lastCommittedPaintColor))
                {
                    _previousBrushColor = _lastCommittedPaintColor;
                    _lastCommittedPaintColor = _brushColor;
                    UpdateColorPreviewUi();
                }

                RecordColorIntoHistory(_brushColor);
            }

            _undoStack.Add(step);
            // Undo history keeps at most 20 steps, dropping the oldest.
            if (_undoStack.Count > 20)
            {
                _undoStack.RemoveAt(0);
            }

            // A new edit invalidates any redo steps.
            _redoStack.Clear();
            RefreshInteractiveStates();
        }
    }
}
