/*
 * Aligns and recolours an expression face texture so that it matches a neutral face texture, and
 * loads and checks that neutral image from disk. Alignment builds content masks and small
 * luminance previews of both images and searches for the scale and translation with the lowest
 * masked luminance error. It then resamples the expression in place with the winning transform,
 * trying a wider and coarser search when the normal one scores poorly. Colour matching samples
 * pixels that are visible in both images and fits a robust per-channel gain and offset. It
 * rewrites the expression pixels only when the shift is noticeable and the fit lowers the error.
 * The recolouring and alignment methods return without changes while NeutralTexture is null;
 * EnsureNeutralTextureLoadedForMask can supply that texture from neutral.png in the storage
 * directory.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Recolours the expression texture in place towards the neutral one. Each sampled expression
    /// pixel is paired with the neutral pixel at the same relative position, and TryFitRobustAffine
    /// fits target = gain * source + offset for each RGB channel. The method gives up, logging why,
    /// on too few samples, a failed fit, a negligible shift or no error reduction.
    /// </summary>
    private void MatchExpressionColorToNeutral(Texture2D texture, string expressionKey)
    {
        var neutral = NeutralTexture;
        if (texture == null || neutral == null)
        {
            return;
        }

        if (texture.width <= 0 || texture.height <= 0 || neutral.width <= 0 || neutral.height <= 0)
        {
            return;
        }

        var expressionPixels = texture.GetPixels32();
        var neutralPixels = neutral.GetPixels32();
        // These length checks guard the flat index y * width + x used below; a mismatch returns
        // without changing anything.
        if (expressionPixels == null || expressionPixels.Length != texture.width * texture.height)
        {
            return;
        }

        if (neutralPixels == null || neutralPixels.Length != neutral.width * neutral.height)
        {
            return;
        }

        // 3 チャンネル分のサンプル列を、既定容量を持たせながら段階的に拡張する。
        var sourceSamples = new List<float>[3];
        var targetSamples = new List<float>[3];
        for (var channel = 0; channel < 3; channel++)
        {
            sourceSamples[channel] = new List<float>(ColorMatchSampleCapacity);
            targetSamples[channel] = new List<float>(ColorMatchSampleCapacity);
        }

        // projectionAlphaThreshold is multiplied by 255 so it can be compared with the byte alpha
        // of Color32; pixels at or below it in either image are not sampled.
        var alphaThreshold = projectionAlphaThreshold * 255f;
        // Only every fourth row and column is sampled, about one pixel in sixteen, so a 512x512
        // texture yields at most 128 * 128 = 16384 pairs.
        for (var y = 0; y < texture.height; y += 4)
        {
            // Rows are mapped by relative position through pixel centres, so textures of different
            // sizes can be paired: with a 512-high expression and a 256-high neutral, y = 100
            // gives floor(100.5 / 512 * 256) = 50. The clamp keeps the index inside the neutral
            // image.
            var neutralY = Mathf.Clamp(Mathf.FloorToInt((y + 0.5f) / texture.height * neutral.height), 0, neutral.height - 1);
            for (var x = 0; x < texture.width; x += 4)
            {
                var neutralX = Mathf.Clamp(Mathf.FloorToInt((x + 0.5f) / texture.width * neutral.width), 0, neutral.width - 1);
                var neutralPixel = neutralPixels[neutralY * neutral.width + neutralX];
                // Transparent and near-white neutral pixels are rejected first, so only face
                // pixels of the neutral image become targets.
                if (neutralPixel.a <= alphaThreshold || IsNearlyWhiteBackground(neutralPixel))
                {
                    continue;
                }

                var expressionPixel = expressionPixels[y * texture.width + x];
                if (expressionPixel.a <= alphaThreshold)
                {
                    continue;
                }

                // The three source lists and the three target lists always grow together, so index
                // i in every list refers to the same pixel pair and all six lists have equal
                // counts.
                sourceSamples[0].Add(expressionPixel.r);
                sourceSamples[1].Add(expressionPixel.g);
                sourceSamples[2].Add(expressionPixel.b);
                targetSamples[0].Add(neutralPixel.r);
                targetSamples[1].Add(neutralPixel.g);
                targetSamples[2].Add(neutralPixel.b);
            }
        }

        // Only channel 0 is counted because every channel holds the same number of samples.
        if (sourceSamples[0].Count < ColorMatchMinimumSamples)
        {
            AppendDebugLog(
                "MatchExpressionColorToNeutral skipped key=" + expressionKey +
                ": samples=" + sourceSamples[0].Count);
            return;
        }

        var gains = new float[3];
        var offsets = new float[3];
        var totalErrorBefore = 0f;
        var totalErrorAfter = 0f;
        for (var channel = 0; channel < 3; channel++)
        {
            // A failed fit on any one channel abandons the whole colour match, so the channels are
            // never adjusted partly.
            if (!TryFitRobustAffine(sourceSamples[channel], targetSamples[channel], out gains[channel], out offsets[channel], out var channelErrorBefore, out var channelErrorAfter))
            {
                AppendDebugLog("MatchExpressionColorToNeutral skipped key=" + expressionKey + ": fit failed channel=" + channel);
                return;
            }

            // Dividing each channel's error by 3 makes the totals the mean over R, G and B.
            totalErrorBefore += channelErrorBefore / 3f;
            totalErrorAfter += channelErrorAfter / 3f;
        }

        var maxShift = 0f;
        for (var channel = 0; channel < 3; channel++)
        {
            // The shift is measured at mid-grey 128, and the largest shift of the three channels
            // decides. A gain of 1.05 with an offset of -2 moves 128 to 132.4, a shift of 4.4;
            // that is at most 6, so it counts as negligible.
            maxShift = Mathf.Max(maxShift, Mathf.Abs(gains[channel] * 128f + offsets[channel] - 128f));
        }

        if (maxShift <= 6f)
        {
            AppendDebugLog(
                "MatchExpressionColorToNeutral skipped key=" + expressionKey +
                ": shift=" + maxShift.ToString("F2") +
                " is negligible (gain=" + gains[0].ToString("F3") + "," + gains[1].ToString("F3") + "," + gains[2].ToString("F3") + ")");
            return;
        }

        // errorAfter uses clamped predictions over all samples, including those rejected as
        // outliers during the fit, so the correction is applied only when it helps on the full
        // sample set.
        if (totalErrorAfter >= totalErrorBefore)
        {
            AppendDebugLog(
                "MatchExpressionColorToNeutral skipped key=" + expressionKey +
                ": errorBefore=" + totalErrorBefore.ToString("F2") +
                " errorAfter=" + totalErrorAfter.ToString("F2") +
                " (no improvement)");
            return;
        }

        // The correction reaches every pixel with non-zero alpha, including partly transparent
        // pixels that were below the sampling threshold; only fully transparent pixels keep their
        // values.
        for (var index = 0; index < expressionPixels.Length; index++)
        {
            var pixel = expressionPixels[index];
            if (pixel.a <= 0)
            {
                continue;
            }

            pixel.r = (byte)Mathf.Clamp(Mathf.RoundToInt(gains[0] * pixel.r + offsets[0]), 0, 255);
            pixel.g = (byte)Mathf.Clamp(Mathf.RoundToInt(gains[1] * pixel.g + offsets[1]), 0, 255);
            pixel.b = (byte)Mathf.Clamp(Mathf.RoundToInt(gains[2] * pixel.b + offsets[2]), 0, 255);
            expressionPixels[index] = pixel;
        }

        texture.SetPixels32(expressionPixels);
        // Apply(false, false) uploads the pixels without regenerating mipmaps and keeps the
        // texture readable for later passes.
        texture.Apply(false, false);

        AppendDebugLog(
            "MatchExpressionColorToNeutral applied key=" + expressionKey +
            " samples=" + sourceSamples[0].Count +
            " gain=(" + gains[0].ToString("F3") + "," + gains[1].ToString("F3") + "," + gains[2].ToString("F3") + ")" +
            " offset=(" + offsets[0].ToString("F2") + "," + offsets[1].ToString("F2") + "," + offsets[2].ToString("F2") + ")" +
            " errorBefore=" + totalErrorBefore.ToString("F2") +
            " errorAfter=" + totalErrorAfter.ToString("F2") +
            " shift=" + maxShift.ToString("F2"));
    }

    /// <summary>
    /// Fits y = gain * x + offset by least squares, rejecting outliers between passes. Pass 0 uses
    /// every sample, passes 1 and 2 use only the samples whose residual stayed within the
    /// threshold, and the fit of the last pass is returned. It fails when the inputs differ in
    /// length, too few samples remain, the x values are nearly constant, the result is NaN, or the
    /// gain falls outside 0.4 to ColorMatchMaximumGain; the outputs then keep the defaults or the
    /// previous pass's fit.
    /// </summary>
    private static bool TryFitRobustAffine(List<float> source, List<float> target, out float gain, out float offset, out float errorBefore, out float errorAfter)
    {
        gain = 1f;
        offset = 0f;
        errorBefore = 0f;
        errorAfter = 0f;
        if (source == null || target == null || source.Count != target.Count || source.Count < ColorMatchMinimumSamples)
        {
            return false;
        }

        var count = source.Count;
        var keep = new bool[count];
        for (var index = 0; index < count; index++)
        {
            keep[index] = true;
        }

        for (var index = 0; index < count; index++)
        {
            // errorBefore is the mean absolute difference with no correction, that is gain 1 and
            // offset 0.
            errorBefore += Mathf.Abs(target[index] - source[index]);
        }
        errorBefore /= count;

        for (var pass = 0; pass < 3; pass++)
        {
            double sumX = 0d;
            double sumY = 0d;
            double sumXX = 0d;
            double sumXY = 0d;
            var kept = 0;
            for (var index = 0; index < count; index++)
            {
                if (!keep[index])
                {
                    continue;
                }

                var x = (double)source[index];
                var y = (double)target[index];
                sumX += x;
                sumY += y;
                sumXX += x * x;
                sumXY += x * y;
                kept++;
            }

            if (kept < ColorMatchMinimumSamples)
            {
                return false;
            }

            // Closed-form slope: gain = (n*Σxy - Σx*Σy) / (n*Σx² - (Σx)²). For the samples (0,10),
            // (100,110) and (200,210), n = 3, Σx = 300, Σy = 330, Σx² = 50000 and Σxy = 53000,
            // giving gain = 60000 / 60000 = 1 and offset = (330 - 300) / 3 = 10. A zero
            // denominator means every kept x value is equal.
            var denominator = kept * sumXX - sumX * sumX;
            if (Math.Abs(denominator) < 1e-6)
            {
                return false;
            }

            var newGain = (float)((kept * sumXY - sumX * sumY) / denominator);
            var newOffset = (float)((sumY - newGain * sumX) / kept);
            if (float.IsNaN(newGain) || float.IsNaN(newOffset))
            {
                return false;
            }

            if (newGain < 0.4f || newGain > ColorMatchMaximumGain)
            {
                return false;
            }

            gain = newGain;
            offset = newOffset;
            // The last pass stops right after storing its fit, so the final fit uses the sample
            // set chosen at the end of pass 1.
            if (pass == 2)
            {
                break;
            }

            // The median comes only from the residuals of kept samples, so samples already
            // rejected do not inflate the next threshold.
            var residuals = new List<float>(kept);
            for (var index = 0; index < count; index++)
            {
                if (keep[index])
                {
                    residuals.Add(Mathf.Abs(target[index] - (gain * source[index] + offset)));
                }
            }

            residuals.Sort();
            // This is the upper median of the sorted residuals: with 5 residuals it is element 2,
            // and with 4 it is also element 2.
            var median = residuals[residuals.Count / 2];
            // The cutoff never drops below 2, so a near-perfect fit with a median residual of 0
            // still keeps samples within 2 levels.
            var threshold = Mathf.Max(2f, median * ColorMatchMaximumGain);
            for (var index = 0; index < count; index++)
            {
                // Every sample is tested again against the new fit, not only those kept so far, so
                // a sample rejected in one pass can return in the next.
                keep[index] = Mathf.Abs(target[index] - (gain * source[index] + offset)) <= threshold;
            }
        }

        for (var index = 0; index < count; index++)
        {
            // Predictions are clamped to 0..255 here, as MatchExpressionColorToNeutral clamps the
            // bytes it writes, so errorAfter measures values that can actually be stored.
            errorAfter += Mathf.Abs(target[index] - Mathf.Clamp(gain * source[index] + offset, 0f, 255f));
        }
        errorAfter /= count;
        return true;
    }

    /// <summary>
    /// Loads neutral.png from _storageDirectory into _textureCache under "neutral". It runs only
    /// when at least one of keyBlackWithNeutralAlpha, alignExpressionToNeutral or
    /// matchExpressionColorToNeutral is set, NeutralTexture is null and a directory is given. A
    /// missing file, a decode failure or a blank image leaves the cache unchanged, exceptions are
    /// swallowed, and the file on disk is never removed.
    /// </summary>
    private void EnsureNeutralTextureLoadedForMask()
    {
        if ((!keyBlackWithNeutralAlpha && !alignExpressionToNeutral && !matchExpressionColorToNeutral) || NeutralTexture != null || string.IsNullOrWhiteSpace(_storageDirectory))
        {
            return;
        }

        var path = Path.Combine(_storageDirectory, "neutral.png");
        if (!File.Exists(path))
        {
            return;
        }

        try
        {
            var bytes = File.ReadAllBytes(path);
            // The 2x2 size is only a placeholder that LoadImage replaces with the file's size and
            // pixels; passing false keeps the texture readable for the pixel checks that follow.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false, false);
            if (!texture.LoadImage(bytes, false))
            {
                Destroy(texture);
                return;
            }

            // 保存済み neutral の透過ピクセルも RGB=0 を保証する(loading 側は保存時にも
            // 正規化済みだが、不正な出自のファイルが来てもアルファブレンドに黒縁が入らないようにする)。
            CleanupTransparentPixels(texture);

            // 保存時にも検証しているが、過去に保存された blank な neutral.png が
            // 残っている可能性があるため、読み込み時にも同じ考え方で検証する。
            if (!HasMeaningfulVisiblePixels(texture, out var visible, out var colored))
            {
                AppendDebugLog(
                    "EnsureNeutralTextureLoadedForMask rejected blank neutral" +
                    " visible=" + visible +
                    " colored=" + colored +
                    " path=" + path);
                Destroy(texture);
                Debug.LogWarning("[FacePatch] blank 判定のため neutral キャッシュをスキップしました(ファイルは保持)");
                return;
            }

            _textureCache["neutral"] = texture;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Finds the scale and translation that best map target onto reference. Both images are reduced
    /// to square luminance previews with content masks, and a starting guess matches the sizes and
    /// centres of the masks' bounding boxes. A grid search around that guess, optionally refined in
    /// three finer levels, minimises ScoreAlignment. The translation is returned in target-texture
    /// pixels, and identityScore is the score with no transform, for the caller to compare against.
    /// </summary>
    private bool TryMeasureAlignment(Texture2D reference, Texture2D target, bool refine, out float bestScale, out float bestDxFull, out float bestDyFull, out float bestScore, out float identityScore)
    {
        bestScale = 1f;
        bestDxFull = 0f;
        bestDyFull = 0f;
        bestScore = float.PositiveInfinity;
        identityScore = float.PositiveInfinity;
        if (reference == null || target == null)
        {
            return false;
        }

        if (reference.width <= 0 || reference.height <= 0 || target.width <= 0 || target.height <= 0)
        {
            return false;
        }

        var referencePixels = reference.GetPixels32();
        var targetPixels = target.GetPixels32();
        if (referencePixels == null || targetPixels == null)
        {
            return false;
        }

        var referenceMask = BuildSourceContentMask(referencePixels, reference.width, reference.height);
        var targetMask = BuildSourceContentMask(targetPixels, target.width, target.height);
        if (!TryGetMaskBounds(referenceMask, reference.width, reference.height, out var referenceBounds) ||
            !TryGetMaskBounds(targetMask, target.width, target.height, out var targetBounds))
        {
            return false;
        }

        // The preview size stays between 32 and 128 whatever alignmentPreviewResolution holds,
        // which bounds the cost of each score.
        var previewSize = Mathf.Clamp(alignmentPreviewResolution, 32, 128);
        BuildAlignmentPreview(reference, referenceMask, previewSize, out var referencePreview, out var referencePreviewMask);
        BuildAlignmentPreview(target, targetMask, previewSize, out var targetPreview, out var targetPreviewMask);
        if (referencePreview == null || targetPreview == null || referencePreviewMask == null || targetPreviewMask == null)
        {
            return false;
        }

        // Bounds are converted from texture pixels to preview pixels on each axis, so the two
        // images' bounds can be compared on the same grid.
        var referencePreviewBounds = ScaleRect(
            referenceBounds,
            (float)previewSize / Mathf.Max(1, reference.width),
            (float)previewSize / Mathf.Max(1, reference.height));
        var targetPreviewBounds = ScaleRect(
            targetBounds,
            (float)previewSize / Mathf.Max(1, target.width),
            (float)previewSize / Mathf.Max(1, target.height));

        var widthRatio = targetPreviewBounds.width > 0.001f ? referencePreviewBounds.width / targetPreviewBounds.width : 1f;
        var heightRatio = targetPreviewBounds.height > 0.001f ? referencePreviewBounds.height / targetPreviewBounds.height : 1f;
        var minScale = 1f - alignmentScaleSearchRange;
        var maxScale = 1f + alignmentScaleSearchRange;
        // The starting scale is the mean of the width and height ratios of the content bounds,
        // kept within 1 ± alignmentScaleSearchRange; ratios of 1.1 and 1.0 with a range of 0.03
        // give 1.05, clamped to 1.03.
        var initialScale = Mathf.Clamp((widthRatio + heightRatio) * 0.5f, minScale, maxScale);

        var previewCenter = new Vector2((previewSize - 1) * 0.5f, (previewSize - 1) * 0.5f);
        // Scaling is about the preview centre, as in ScoreAlignment, so the starting translation
        // moves the centre of the scaled target bounds onto the centre of the reference bounds.
        var scaledTargetCenter = previewCenter + (targetPreviewBounds.center - previewCenter) * initialScale;
        var initialDx = referencePreviewBounds.center.x - scaledTargetCenter.x;
        var initialDy = referencePreviewBounds.center.y - scaledTargetCenter.y;
        // The search radius is alignmentTranslationSearchPx converted from target pixels to
        // preview pixels, never below 2: 24 px on a 512-wide target with a 64 preview gives
        // round(24 * 0.125) = 3, a 7x7 grid.
        var searchRadius = Mathf.Max(2, Mathf.RoundToInt(alignmentTranslationSearchPx * ((float)previewSize / Mathf.Max(1, target.width))));

        identityScore = ScoreAlignment(referencePreview, referencePreviewMask, targetPreview, targetPreviewMask, previewSize, 1f, 0f, 0f);

        var bestDx = 0f;
        var bestDy = 0f;
        // Nine scales in steps of 0.01 around the starting scale each get a full translation grid.
        // The clamp can make several steps try the same scale, and because only a strictly lower
        // score replaces the best, the first of equal scores wins.
        for (var scaleStep = -4; scaleStep <= 4; scaleStep++)
        {
            var candidateScale = Mathf.Clamp(initialScale + scaleStep * 0.01f, minScale, maxScale);
            for (var offsetY = -searchRadius; offsetY <= searchRadius; offsetY++)
            {
                for (var offsetX = -searchRadius; offsetX <= searchRadius; offsetX++)
                {
                    var score = ScoreAlignment(referencePreview, referencePreviewMask, targetPreview, targetPreviewMask, previewSize, candidateScale, initialDx + offsetX, initialDy + offsetY);
                    if (score < bestScore)
                    {
                        bestScore = score;
                        bestScale = candidateScale;
                        bestDx = initialDx + offsetX;
                        bestDy = initialDy + offsetY;
                    }
                }
            }
        }

        // An infinite best score means every candidate scored infinity, for example when the
        // reference preview mask has no set cells.
        if (!float.IsFinite(bestScore))
        {
            return false;
        }

        // Step sizes shrink at each level, and each level tries 5 scales by 5x5 translations.
        // Candidates are offset from the current best, which can move while a level is still being
        // scanned.
        if (refine)
        {
            var translationSteps = new[] { 0.5f, 0.2f, 0.08f };
            var scaleSteps = new[] { 0.004f, 0.0016f, 0.0006f };
            for (var level = 0; level < translationSteps.Length; level++)
            {
                var translationStep = translationSteps[level];
                var scaleStepSize = scaleSteps[level];
                for (var scaleStep = -2; scaleStep <= 2; scaleStep++)
                {
                    var candidateScale = Mathf.Clamp(bestScale + scaleStep * scaleStepSize, minScale, maxScale);
                    for (var offsetY = -2; offsetY <= 2; offsetY++)
                    {
                        for (var offsetX = -2; offsetX <= 2; offsetX++)
                        {
                            var candidateDx = bestDx + offsetX * translationStep;
                            var candidateDy = bestDy + offsetY * translationStep;
                            var score = ScoreAlignment(referencePreview, referencePreviewMask, targetPreview, targetPreviewMask, previewSize, candidateScale, candidateDx, candidateDy);
                            if (score < bestScore)
                            {
                                bestScore = score;
                                bestScale = candidateScale;
                                bestDx = candidateDx;
                                bestDy = candidateDy;
                            }
                        }
                    }
                }
            }
        }

        // Preview offsets are scaled by (target size - 1) / (preview size - 1) to match the
        // centre-based mapping; a dx of 2 on a 64 preview of a 512-wide target becomes 2 * 511 /
        // 63 ≈ 16.2 pixels.
        bestDxFull = bestDx * ((target.width - 1f) / Mathf.Max(1f, previewSize - 1f));
        bestDyFull = bestDy * ((target.height - 1f) / Mathf.Max(1f, previewSize - 1f));
        return true;
    }

    /// <summary>
    /// Measures how the expression texture aligns with NeutralTexture and, when it is worthwhile,
    /// warps the expression in place. Diagnostic copies are saved before and after, so every
    /// outcome, a skip included, leaves an aligned image to inspect.
    /// </summary>
    private void AlignExpressionToNeutral(Texture2D texture, string expressionKey)
    {
        if (texture == null || NeutralTexture == null)
        {
            return;
        }

        if (texture.width <= 0 || texture.height <= 0 || NeutralTexture.width <= 0 || NeutralTexture.height <= 0)
        {
            return;
        }

        SaveDiagnosticTexture(CloneReadableTexture(texture), "debug_alignment_input_" + expressionKey);
        if (!TryMeasureAlignment(NeutralTexture, texture, false, out var scale, out var dx, out var dy, out var bestScore, out var identityScore))
        {
            AppendDebugLog("AlignExpressionToNeutral skipped key=" + expressionKey + ": alignment measurement unavailable.");
            SaveDiagnosticTexture(CloneReadableTexture(texture), "debug_aligned_" + expressionKey);
            return;
        }

        // The wide search runs only when the normal score is above 0.12. Its result is taken only
        // if it scores below 0.15 and below 80% of the normal score: a normal score of 0.2 needs a
        // wide score under 0.15, and a normal score of 0.15 needs one under 0.12.
        if (bestScore > 0.12f &&
            TryMeasureWideExpressionAlignment(NeutralTexture, texture, out var wideScale, out var wideDx, out var wideDy, out var wideScore) &&
            wideScore < 0.15f &&
            wideScore < bestScore * 0.8f)
        {
            AppendDebugLog(
                "AlignExpressionToNeutral wide key=" + expressionKey +
                " score=" + bestScore.ToString("F4") + "->" + wideScore.ToString("F4") +
                " scale=" + wideScale.ToString("F4") +
                " dx=" + wideDx.ToString("F2") +
                " dy=" + wideDy.ToString("F2"));
            scale = wideScale;
            dx = wideDx;
            dy = wideDy;
            bestScore = wideScore;
        }

        // No warp happens when the transform is within 0.003 of unit scale and 1 pixel of zero
        // shift, or when it beats the identity score by no more than 0.003. identityScore always
        // comes from the normal measurement, even when the wide result was taken.
        var needsWarp = Mathf.Abs(scale - 1f) > 0.003f || Mathf.Abs(dx) > 1f || Mathf.Abs(dy) > 1f;
        var improved = bestScore + 0.003f < identityScore;
        AppendDebugLog(
            "AlignExpressionToNeutral key=" + expressionKey +
            " identityScore=" + identityScore.ToString("F4") +
            " bestScore=" + bestScore.ToString("F4") +
            " scale=" + scale.ToString("F4") +
            " dx=" + dx.ToString("F2") +
            " dy=" + dy.ToString("F2") +
            " improved=" + improved +
            " needsWarp=" + needsWarp);
        if (!needsWarp || !improved)
        {
            SaveDiagnosticTexture(CloneReadableTexture(texture), "debug_aligned_" + expressionKey);
            return;
        }

        var warped = WarpTexture(texture, scale, dx, dy);
        if (warped == null)
        {
            return;
        }

        // Copying the warped pixels back keeps the caller's texture object. WarpTexture builds a
        // texture of the same size, so the arrays match, and the temporary is destroyed
        // afterwards.
        texture.SetPixels32(warped.GetPixels32());
        texture.Apply(false, false);
        SaveDiagnosticTexture(CloneReadableTexture(texture), "debug_aligned_" + expressionKey);
        Destroy(warped);
    }

    /// <summary>
    /// Searches a much wider range than TryMeasureAlignment: 21 scales from 0.65 to 1.65 in steps
    /// of 0.05 and offsets of ±8 cells on a fixed 32x32 preview, 6069 scores in all. The best
    /// coarse result is carried to the normal preview size and refined in four levels. dx and dy
    /// come back in target pixels, and the returned score is the refined score at that preview
    /// size.
    /// </summary>
    private bool TryMeasureWideExpressionAlignment(Texture2D reference, Texture2D target, out float scale, out float dx, out float dy, out float score)
    {
        scale = 1f;
        dx = dy = 0f;
        score = float.PositiveInfinity;
        var referenceMask = BuildSourceContentMask(reference.GetPixels32(), reference.width, reference.height);
        var targetMask = BuildSourceContentMask(target.GetPixels32(), target.width, target.height);
        if (!TryGetMaskBounds(referenceMask, reference.width, reference.height, out var referenceBounds) ||
            !TryGetMaskBounds(targetMask, target.width, target.height, out var targetBounds))
        {
            return false;
        }

        const int coarseSize = 32;
        BuildAlignmentPreview(reference, referenceMask, coarseSize, out var referencePreview, out var referencePreviewMask);
        BuildAlignmentPreview(target, targetMask, coarseSize, out var targetPreview, out var targetPreviewMask);

        // Bounds centres are brought from texture pixels onto the 32 grid; 15.5 is the centre of
        // cells 0..31, the same centre ScoreAlignment uses for size 32.
        var referenceCenter = referenceBounds.center * (32f / reference.width);
        var targetCenter = targetBounds.center * (32f / target.width);
        var previewCenter = Vector2.one * 15.5f;
        for (var scaleIndex = 0; scaleIndex <= 20; scaleIndex++)
        {
            var candidateScale = 0.65f + scaleIndex * 0.05f;
            // baseOffset is the translation that puts the scaled target centre on the reference
            // centre at this scale, so each offset grid is centred on a plausible match.
            var baseOffset = referenceCenter - (previewCenter + (targetCenter - previewCenter) * candidateScale);
            for (var offsetY = -8; offsetY <= 8; offsetY++)
            {
                for (var offsetX = -8; offsetX <= 8; offsetX++)
                {
                    var candidateScore = ScoreAlignment(referencePreview, referencePreviewMask, targetPreview, targetPreviewMask, coarseSize, candidateScale, baseOffset.x + offsetX, baseOffset.y + offsetY);
                    if (candidateScore < score)
                    {
                        score = candidateScore;
                        scale = candidateScale;
                        dx = baseOffset.x + offsetX;
                        dy = baseOffset.y + offsetY;
                    }
                }
            }
        }

        var previewSize = Mathf.Clamp(alignmentPreviewResolution, 32, 128);
        // Coarse offsets are in 32-grid cells and are rescaled by (previewSize - 1) / 31 before
        // refining; with a 64 preview, a dx of 3 becomes 3 * 63 / 31 ≈ 6.1.
        dx *= (previewSize - 1f) / 31f;
        dy *= (previewSize - 1f) / 31f;
        BuildAlignmentPreview(reference, referenceMask, previewSize, out referencePreview, out referencePreviewMask);
        BuildAlignmentPreview(target, targetMask, previewSize, out targetPreview, out targetPreviewMask);
        // The score is computed again on the finer previews, so refinement accepts only candidates
        // that beat the carried-over result at that resolution.
        score = ScoreAlignment(referencePreview, referencePreviewMask, targetPreview, targetPreviewMask, previewSize, scale, dx, dy);

        var translationSteps = new[] { 1f, 0.4f, 0.15f, 0.05f };
        var scaleSteps = new[] { 0.015f, 0.005f, 0.0015f, 0.0005f };
        // Each level tries 5 scales by 5x5 translations around the best result of the previous
        // level, which stays fixed in baseScale, baseDx and baseDy while the level runs; scale is
        // not clamped here.
        for (var level = 0; level < translationSteps.Length; level++)
        {
            var baseScale = scale;
            var baseDx = dx;
            var baseDy = dy;
            for (var scaleStep = -2; scaleStep <= 2; scaleStep++)
            {
                for (var offsetY = -2; offsetY <= 2; offsetY++)
                {
                    for (var offsetX = -2; offsetX <= 2; offsetX++)
                    {
                        var candidateScale = baseScale + scaleStep * scaleSteps[level];
                        var candidateDx = baseDx + offsetX * translationSteps[level];
                        var candidateDy = baseDy + offsetY * translationSteps[level];
                        var candidateScore = ScoreAlignment(referencePreview, referencePreviewMask, targetPreview, targetPreviewMask, previewSize, candidateScale, candidateDx, candidateDy);
                        if (candidateScore < score)
                        {
                            score = candidateScore;
                            scale = candidateScale;
                            dx = candidateDx;
                            dy = candidateDy;
                        }
                    }
                }
            }
        }

        // Final offsets are converted from preview pixels to target pixels, as in
        // TryMeasureAlignment.
        dx *= (target.width - 1f) / (previewSize - 1f);
        dy *= (target.height - 1f) / (previewSize - 1f);
        return float.IsFinite(score);
    }

    /// <summary>
    /// Resamples the texture onto a previewSize square. Each cell takes the colour from
    /// SamplePixelsBilinear at its centre, converted to luminance with the weights 0.299, 0.587 and
    /// 0.114, plus the mask value from SampleMaskNearest. With a null texture, a non-positive size
    /// or a pixel-count mismatch both outputs stay null, and ScoreAlignment then returns infinity.
    /// </summary>
    private static void BuildAlignmentPreview(Texture2D texture, bool[] sourceMask, int previewSize, out float[] luminance, out bool[] mask)
    {
        luminance = null;
        mask = null;
        if (texture == null || previewSize <= 0)
        {
            return;
        }

        var pixels = texture.GetPixels32();
        if (pixels == null || pixels.Length != texture.width * texture.height)
        {
            return;
        }

        luminance = new float[previewSize * previewSize];
        mask = new bool[previewSize * previewSize];
        for (var y = 0; y < previewSize; y++)
        {
            // Sampling at cell centres, (i + 0.5) / size, spreads samples evenly over the source;
            // with size 32, cell 0 samples at u ≈ 0.0156.
            var v = (y + 0.5f) / Mathf.Max(1f, previewSize);
            for (var x = 0; x < previewSize; x++)
            {
                var u = (x + 0.5f) / Mathf.Max(1f, previewSize);
                var index = y * previewSize + x;
                var color = SamplePixelsBilinear(pixels, texture.width, texture.height, u, v);
                luminance[index] = color.r * 0.299f + color.g * 0.587f + color.b * 0.114f;
                mask[index] = SampleMaskNearest(sourceMask, texture.width, texture.height, u, v);
            }
        }
    }

    /// <summary>
    /// Computes the bounding box of the true mask cells. minX and minY start at the image size and
    /// maxX and maxY at -1, so an all-false mask leaves max below min and the method returns false.
    /// </summary>
    private static bool TryGetMaskBounds(bool[] mask, int width, int height, out Rect bounds)
    {
        bounds = default(Rect);
        if (mask == null || mask.Length != width * height || width <= 0 || height <= 0)
        {
            return false;
        }

        var minX = width;
        var minY = height;
        var maxX = -1;
        var maxY = -1;
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                if (!mask[y * width + x])
                {
                    continue;
                }

                if (x < minX)
                {
                    minX = x;
                }

                if (y < minY)
                {
                    minY = y;
                }

                if (x > maxX)
                {
                    maxX = x;
                }

                if (y > maxY)
                {
                    maxY = y;
                }
            }
        }

        if (maxX < minX || maxY < minY)
        {
            return false;
        }

        // The max edges are exclusive: cells from x = 10 to 20 give a rect from 10 to 21, width
        // 11.
        bounds = Rect.MinMaxRect(minX, minY, maxX + 1, maxY + 1);
        return true;
    }

    /// <summary>
    /// Scales position and size separately per axis; used to move pixel bounds into preview
    /// coordinates.
    /// </summary>
    private static Rect ScaleRect(Rect rect, float sx, float sy)
    {
        return new Rect(rect.x * sx, rect.y * sy, rect.width * sx, rect.height * sy);
    }

    /// <summary>
    /// Scores how well the expression preview, scaled about the centre by scale and shifted by dx,
    /// dy, covers the neutral preview; lower is better. Each neutral-mask cell is mapped back into
    /// the expression preview: a miss adds 0.45 and a hit adds the absolute luminance difference.
    /// The sum is averaged over the neutral cells and (1 - coverage) * 0.5 is added, so missed
    /// cells cost more than 0.45 each.
    /// </summary>
    private static float ScoreAlignment(float[] neutralPreview, bool[] neutralMask, float[] expressionPreview, bool[] expressionMask, int size, float scale, float dx, float dy)
    {
        if (neutralPreview == null || expressionPreview == null || neutralMask == null || expressionMask == null)
        {
            return float.PositiveInfinity;
        }

        var center = (size - 1) * 0.5f;
        var totalError = 0f;
        var neutralCount = 0;
        var overlapCount = 0;
        for (var y = 0; y < size; y++)
        {
            for (var x = 0; x < size; x++)
            {
                var index = y * size + x;
                if (!neutralMask[index])
                {
                    continue;
                }

                neutralCount++;
                // This inverts the forward map x = center + (sourceX - center) * scale + dx: with
                // size 64, scale 1.1, dx 2 and x = 40, it gives 31.5 + (40 - 31.5 - 2) / 1.1 ≈
                // 37.4. The Max guard keeps a zero scale from dividing by zero.
                var sourceX = center + (x - center - dx) / Mathf.Max(0.0001f, scale);
                var sourceY = center + (y - center - dy) / Mathf.Max(0.0001f, scale);
                var u = sourceX / Mathf.Max(1f, size - 1f);
                var v = sourceY / Mathf.Max(1f, size - 1f);
                if (!SampleMaskNearest(expressionMask, size, size, u, v))
                {
                    totalError += 0.45f;
                    continue;
                }

                overlapCount++;
                var expressionValue = SampleFloatBilinear(expressionPreview, size, size, u, v);
                totalError += Mathf.Abs(neutralPreview[index] - expressionValue);
            }
        }

        // With no neutral cells, infinity is returned, so such a candidate can never become the
        // best.
        if (neutralCount <= 0)
        {
            return float.PositiveInfinity;
        }

        var coverage = (float)overlapCount / neutralCount;
        // Example: 100 neutral cells, 80 of them covered with a mean difference of 0.05 and 20
        // missed, give (80 * 0.05 + 20 * 0.45) / 100 + 0.2 * 0.5 = 0.13 + 0.1 = 0.23.
        return totalError / neutralCount + (1f - coverage) * 0.5f;
    }

    /// <summary>
    /// Builds a new RGBA32 texture of the same size in which each output pixel samples the source
    /// through the same centre-based inverse transform as ScoreAlignment, here in full-resolution
    /// pixels. Positions that fall outside the source become transparent black.
    /// AlignExpressionToNeutral destroys the returned texture after copying it.
    /// </summary>
    private Texture2D WarpTexture(Texture2D source, float scale, float dx, float dy)
    {
        if (source == null)
        {
            return null;
        }

        var sourcePixels = source.GetPixels32();
        if (sourcePixels == null || sourcePixels.Length != source.width * source.height)
        {
            return null;
        }

        var result = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false, false);
        var resultPixels = new Color32[sourcePixels.Length];
        var centerX = (source.width - 1) * 0.5f;
        var centerY = (source.height - 1) * 0.5f;
        for (var y = 0; y < source.height; y++)
        {
            for (var x = 0; x < source.width; x++)
            {
                var sourceX = centerX + (x - centerX - dx) / Mathf.Max(0.0001f, scale);
                var sourceY = centerY + (y - centerY - dy) / Mathf.Max(0.0001f, scale);
                var u = sourceX / Mathf.Max(1f, source.width - 1f);
                var v = sourceY / Mathf.Max(1f, source.height - 1f);
                var index = y * source.width + x;
                // Only positions strictly outside 0..1 are cleared; positions on the edge are
                // sampled normally.
                if (u < 0f || u > 1f || v < 0f || v > 1f)
                {
                    resultPixels[index] = new Color32(0, 0, 0, 0);
                }
                else
                {
                    resultPixels[index] = SamplePixelsBilinear(sourcePixels, source.width, source.height, u, v);
                }
            }
        }

        result.SetPixels32(resultPixels);
        result.Apply(false, false);
        return result;
    }

    /// <summary>
    /// Bilinearly samples a float grid at normalised u, v, where 0 and 1 hit the centres of the
    /// first and last cells. u and v are clamped first, and x1 and y1 are clamped to the last cell,
    /// so the last row and column blend with themselves rather than reading past the array. An
    /// empty grid returns 0.
    /// </summary>
    private static float SampleFloatBilinear(float[] pixels, int width, int height, float u, float v)
    {
        if (pixels == null || pixels.Length == 0 || width <= 0 || height <= 0)
        {
            return 0f;
        }

        u = Mathf.Clamp01(u);
        v = Mathf.Clamp01(v);
        var x = u * (width - 1);
        var y = v * (height - 1);
        var x0 = Mathf.Clamp(Mathf.FloorToInt(x), 0, width - 1);
        var x1 = Mathf.Clamp(x0 + 1, 0, width - 1);
        var y0 = Mathf.Clamp(Mathf.FloorToInt(y), 0, height - 1);
        var y1 = Mathf.Clamp(y0 + 1, 0, height - 1);
        var tx = x - x0;
        var ty = y - y0;
        var bottom = Mathf.Lerp(pixels[y0 * width + x0], pixels[y0 * width + x1], tx);
        var top = Mathf.Lerp(pixels[y1 * width + x0], pixels[y1 * width + x1], tx);
        return Mathf.Lerp(bottom, top, ty);
    }

    /// <summary>
    /// Lowers each pixel's alpha to that of the mask pixel at the same relative position, so the
    /// result is never more opaque than the mask; RGB stays unchanged. Sizes may differ: rows map
    /// by rounding over the end-to-end range, so with a 512-high texture and a 256-high mask, y =
    /// 511 reads mask row 255 and y = 0 reads row 0.
    /// </summary>
    private static void ApplyNeutralAlphaMask(Texture2D texture, Texture2D maskTexture)
    {
        if (texture == null || maskTexture == null)
        {
            return;
        }

        var pixels = texture.GetPixels32();
        var maskPixels = maskTexture.GetPixels32();
        if (pixels == null || pixels.Length == 0 || maskPixels == null || maskPixels.Length == 0)
        {
            return;
        }

        var width = texture.width;
        var height = texture.height;
        var maskWidth = maskTexture.width;
        var maskHeight = maskTexture.height;
        for (var y = 0; y < height; y++)
        {
            var maskY = Mathf.Clamp(Mathf.RoundToInt((maskHeight - 1) * ((float)y / Mathf.Max(1, height - 1))), 0, maskHeight - 1);
            for (var x = 0; x < width; x++)
            {
                var index = y * width + x;
                var maskX = Mathf.Clamp(Mathf.RoundToInt((maskWidth - 1) * ((float)x / Mathf.Max(1, width - 1))), 0, maskWidth - 1);
                var maskAlpha = maskPixels[maskY * maskWidth + maskX].a;
                var pixel = pixels[index];
                pixel.a = (byte)Mathf.Min(pixel.a, maskAlpha);
                pixels[index] = pixel;
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, false);
    }

    /// <summary>
    /// Sets RGB to zero for every fully transparent pixel. The texture is written and uploaded only
    /// when at least one pixel changed, so an image with nothing to change costs no Apply.
    /// </summary>
    private static void CleanupTransparentPixels(Texture2D texture)
    {
        if (texture == null)
        {
            return;
        }

        var pixels = texture.GetPixels32();
        if (pixels == null || pixels.Length == 0)
        {
            return;
        }

        var changed = false;
        for (var index = 0; index < pixels.Length; index++)
        {
            if (pixels[index].a != 0)
            {
                continue;
            }

            if (pixels[index].r != 0 || pixels[index].g != 0 || pixels[index].b != 0)
            {
                pixels[index] = new Color32(0, 0, 0, 0);
                changed = true;
            }
        }

        if (!changed)
        {
            return;
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, false);
    }

    /// <summary>
    /// Treats an image as blank unless enough pixels are visible (alpha above 8) and enough of
    /// those have a channel above 8. The visible minimum is the larger of 32 and one pixel in 2048,
    /// and the coloured minimum is the larger of 8 and a quarter of that. A 512x512 image needs 128
    /// visible and 32 coloured pixels, a 64x64 image 32 and 8. If the pixels cannot be read, the
    /// image counts as meaningful rather than blank.
    /// </summary>
    private static bool HasMeaningfulVisiblePixels(Texture2D texture, out int visiblePixels, out int coloredPixels)
    {
        visiblePixels = 0;
        coloredPixels = 0;
        if (texture == null)
        {
            return false;
        }

        Color32[] pixels;
        try
        {
            pixels = texture.GetPixels32();
        }
        catch
        {
            return true;
        }

        if (pixels == null || pixels.Length == 0)
        {
            return false;
        }

        for (var index = 0; index < pixels.Length; index++)
        {
            var pixel = pixels[index];
            if (pixel.a <= 8)
            {
                continue;
            }

            visiblePixels++;
            if (pixel.r > 8 || pixel.g > 8 || pixel.b > 8)
            {
                coloredPixels++;
            }
        }

        var minimumVisible = Mathf.Max(32, pixels.Length / 2048);
        if (visiblePixels >= minimumVisible)
        {
            return coloredPixels >= Mathf.Max(8, minimumVisible / 4);
        }

        return false;
    }
}
