/*
 * Captures a neutral render of the face model with a temporary offscreen camera and checks that
 * the stored projection frame still lines up with it. It can save debug overlays of pixel
 * selections. The neutral capture comes from memory, from the disk cache, or from a fresh render
 * that is rejected when blank or when a white-plate artifact is detected. Probe renders always use
 * the original projection texture, and their alignment against the neutral image gives a pixel
 * residual. When that residual is too large, the code tries a computed frame, then iterative
 * corrections to patchSize and patchCenterLocal, and reverts when nothing helps. All paths share
 * the _isCapturingNeutral flag, patchRenderer.enabled and RenderTexture.active, and restore them
 * in finally blocks.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Renders the camera into rt and reads a captureResolution-square region from its lower-left
    /// corner into a new RGBA32 texture, which is then handed to SaveDiagnosticTexture. rt should
    /// be at least that size, because ReadPixels reads from whatever render target is active.
    /// </summary>
    private void SaveProjectionCameraRender(
        Camera camera,
        RenderTexture rt,
        string fileStem)
    {
        if (camera == null || rt == null || string.IsNullOrWhiteSpace(fileStem))
        {
            return;
        }

        // The caller's active render target is saved before the switch to rt and restored after
        // ReadPixels, so later rendering is not sent to the capture target.
        var previousRenderTexture = RenderTexture.active;
        RenderCaptureCamera(camera);
        RenderTexture.active = rt;
        var texture = new Texture2D(captureResolution, captureResolution, TextureFormat.RGBA32, false);
        texture.ReadPixels(new Rect(0, 0, captureResolution, captureResolution), 0, 0);
        texture.Apply();
        RenderTexture.active = previousRenderTexture;
        SaveDiagnosticTexture(texture, fileStem);
    }

    /// <summary>
    /// Writes up to six diagnostic images for one expression key. Each overlay or mask is built
    /// only when its texture and selection array are both present. Every temporary texture is
    /// destroyed right after saving, so repeated calls do not accumulate texture objects.
    /// </summary>
    private void SaveProjectionDebugImages(
        string expressionKey,
        Texture2D expressionTexture,
        bool[] sourceSelected,
        bool[] sourceDeltaSelected,
        Texture2D baseTexture,
        bool[] targetSelected,
        bool[] targetCandidateSelected = null)
    {
        if (string.IsNullOrWhiteSpace(expressionKey))
        {
            return;
        }

        // Checked after the key so that a blank key exits even when diagnostics are enabled.
        // Nothing is allocated when saving is switched off.
        if (!saveDiagnosticTextures)
        {
            return;
        }

        // Source selections are tinted onto the expression texture, and target selections onto the
        // base texture. Each group uses its own marker colour and blend strength so the saved
        // images can be told apart.
        if (expressionTexture != null && sourceSelected != null)
        {
            var sourceOverlay = BuildSelectionOverlayTexture(
                expressionTexture,
                sourceSelected,
                new Color32(80, 255, 80, 255),
                0.75f);
            SaveDiagnosticTexture(sourceOverlay, "debug_source_selection_" + expressionKey);
            if (sourceOverlay != null)
            {
                Destroy(sourceOverlay);
            }
        }

        if (expressionTexture != null && sourceDeltaSelected != null)
        {
            var sourceDeltaOverlay = BuildSelectionOverlayTexture(
                expressionTexture,
                sourceDeltaSelected,
                new Color32(255, 180, 60, 255),
                0.82f);
            SaveDiagnosticTexture(sourceDeltaOverlay, "debug_source_delta_" + expressionKey);
            if (sourceDeltaOverlay != null)
            {
                Destroy(sourceDeltaOverlay);
            }
        }

        if (baseTexture != null && targetSelected != null)
        {
            var targetOverlay = BuildSelectionOverlayTexture(
                baseTexture,
                targetSelected,
                new Color32(255, 70, 180, 255),
                0.82f);
            SaveDiagnosticTexture(targetOverlay, "debug_target_selection_" + expressionKey);
            // The mask uses the base texture's dimensions. If targetSelected does not hold exactly
            // width*height entries, BuildSelectionMaskTexture returns null and null is passed to
            // SaveDiagnosticTexture.
            var targetMask = BuildSelectionMaskTexture(
                baseTexture.width,
                baseTexture.height,
                targetSelected,
                new Color32(255, 255, 255, 255));
            SaveDiagnosticTexture(targetMask, "debug_target_mask_" + expressionKey);
            if (targetOverlay != null)
            {
                Destroy(targetOverlay);
            }
            if (targetMask != null)
            {
                Destroy(targetMask);
            }
        }

        // targetCandidateSelected defaults to null, so this pair of images is written only when a
        // caller supplies candidate selections.
        if (baseTexture != null && targetCandidateSelected != null)
        {
            var targetCandidateOverlay = BuildSelectionOverlayTexture(
                baseTexture,
                targetCandidateSelected,
                new Color32(80, 180, 255, 255),
                0.72f);
            SaveDiagnosticTexture(targetCandidateOverlay, "debug_target_candidate_selection_" + expressionKey);
            var targetCandidateMask = BuildSelectionMaskTexture(
                baseTexture.width,
                baseTexture.height,
                targetCandidateSelected,
                new Color32(255, 255, 255, 255));
            SaveDiagnosticTexture(targetCandidateMask, "debug_target_candidate_mask_" + expressionKey);
            if (targetCandidateOverlay != null)
            {
                Destroy(targetCandidateOverlay);
            }
            if (targetCandidateMask != null)
            {
                Destroy(targetCandidateMask);
            }
        }
    }

    /// <summary>
    /// Returns a readable copy of source in which selected pixels are pulled toward markerColor,
    /// and the caller owns and must destroy that copy. Index i in selected matches index i of
    /// GetPixels32, which runs row by row from the bottom-left. When the lengths differ, the
    /// untinted copy is returned instead of null.
    /// </summary>
    private static Texture2D BuildSelectionOverlayTexture(
        Texture2D source,
        bool[] selected,
        Color32 markerColor,
        float markerBlend)
    {
        if (source == null || selected == null)
        {
            return null;
        }

        var readable = CloneReadableTexture(source);
        if (readable == null)
        {
            return null;
        }

        var pixels = readable.GetPixels32();
        if (pixels == null || pixels.Length != selected.Length)
        {
            return readable;
        }

        for (var index = 0; index < pixels.Length; index++)
        {
            if (!selected[index])
            {
                continue;
            }

            var color = pixels[index];
            // Each channel is linearly blended and rounded. With source r=100, marker r=255 and
            // blend 0.75 the result is 100+155*0.75=216.25, which becomes 216.
            color.r = (byte)Mathf.RoundToInt(Mathf.Lerp(color.r, markerColor.r, markerBlend));
            color.g = (byte)Mathf.RoundToInt(Mathf.Lerp(color.g, markerColor.g, markerBlend));
            color.b = (byte)Mathf.RoundToInt(Mathf.Lerp(color.b, markerColor.b, markerBlend));
            // Alpha is forced opaque so that selected pixels on a transparent background still
            // show in the saved image.
            color.a = 255;
            pixels[index] = color;
        }

        readable.SetPixels32(pixels);
        // Apply(false, false) skips mipmap generation and keeps the texture CPU-readable.
        readable.Apply(false, false);
        return readable;
    }

    private static Texture2D BuildSelectionMaskTexture(
        int width,
        int height,
        bool[] selected,
        Color32 selectedColor)
    {
        // A mask needs one flag per pixel. For example, width 4 and height 3 require exactly 12
        // entries, otherwise the method returns null.
        if (width <= 0 || height <= 0 || selected == null || selected.Length != width * height)
        {
            return null;
        }

        var texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
        var pixels = new Color32[selected.Length];
        for (var index = 0; index < pixels.Length; index++)
        {
            // Unselected pixels are opaque black rather than transparent, so the saved mask is a
            // plain two-colour image.
            pixels[index] = selected[index] ? selectedColor : new Color32(0, 0, 0, 255);
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, false);
        return texture;
    }
    /// <summary>
    /// Returns the neutral face image, trying in order the in-memory NeutralTexture, the disk cache
    /// and then a fresh render. A persisted projection frame is applied first so the patch pose
    /// matches whichever image is returned. A cache hit still records the baked-mesh snapshot, so
    /// the mesh state stays paired with the neutral image. Returns null when renderers are missing
    /// or the render is rejected.
    /// </summary>
    private async UniTask<Texture2D> CaptureNeutralTextureAsync(CancellationToken ct)
    {
        if (_validateExistingCache && _captureCacheDirty)
        {
            EnsureCaptureCacheValidity();
        }

        if (ManagesProjectionFrame && TryApplyPersistedProjectionFrame())
        {
            RefreshPatchPose();
        }

        if (NeutralTexture != null)
        {
            return NeutralTexture;
        }

        var cached = await TryLoadCachedTextureAsync("neutral", ct);
        if (cached != null)
        {
            CaptureNeutralBakedMeshSnapshot();
            return cached;
        }

        if (patchRenderer == null || modelRoot == null)
        {
            return null;
        }

        // The patch and the face shell are hidden, and the original projection texture is
        // restored, so the capture shows only the underlying model.
        _isCapturingNeutral = true;
        patchRenderer.enabled = false;
        RestoreProjectionTextureForCapture();
        SetFaceShellVisible(false);
        var cameraGo = new GameObject("RuntimeFaceCaptureCamera");
        var camera = cameraGo.AddComponent<Camera>();
        // The camera stays disabled so it renders only when RenderCaptureCamera is called
        // explicitly, never as part of the normal frame. The transparent black clear leaves empty
        // areas at alpha 0 for CleanupTransparentPixels.
        camera.enabled = false;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        camera.allowHDR = false;
        camera.allowMSAA = true;

        ConfigureCaptureCamera(camera);
        AppendDebugLog(
            "CaptureNeutral cameraPos=" + FormatVector(camera.transform.position) +
            " cameraRot=" + FormatEuler(camera.transform.rotation.eulerAngles) +
            " orthoSize=" + camera.orthographicSize.ToString("F4"));
        AppendDebugLog("CaptureNeutral patchRoot=" + DescribeTransform(patchRoot));

        var rt = new RenderTexture(captureResolution, captureResolution, 24, RenderTextureFormat.ARGB32);
        rt.antiAliasing = 2;
        camera.targetTexture = rt;

        // Everything after the camera and render texture are created sits in try/finally, so
        // cancellation during the yield still destroys them and re-enables the patch.
        try
        {
            // Waiting until the end of the frame lets pose changes from this frame take effect.
            // The hiding steps are repeated afterwards because that state could have changed while
            // awaiting.
            await UniTask.Yield(PlayerLoopTiming.LastPostLateUpdate, ct);
            RestoreProjectionTextureForCapture();
            SetFaceShellVisible(false);
            patchRenderer.enabled = false;
            var previousRenderTexture = RenderTexture.active;
            RenderCaptureCamera(camera);
            RenderTexture.active = rt;

            var texture = new Texture2D(captureResolution, captureResolution, TextureFormat.RGBA32, false);
            texture.ReadPixels(new Rect(0, 0, captureResolution, captureResolution), 0, 0);
            texture.Apply();
            RenderTexture.active = previousRenderTexture;
            CleanupTransparentPixels(texture);
            float pureWhiteRatio;
            // A capture that contains a pure-white plate is discarded together with any neutral
            // file already cached, so a bad image is not reused on the next run.
            if (HasBlankPatchArtifact(texture, out pureWhiteRatio))
            {
                AppendDebugLog("CaptureNeutral rejected blank patch artifact pureWhite=" + pureWhiteRatio.ToString("P1"));
                Debug.LogWarning(
                    $"[FacePatch] 撮影に真っ白の板が写り込んだため破棄しました(純白 {pureWhiteRatio:P1})。" +
                    $"debugLog={_debugLogPath}");
                Destroy(texture);
                RemoveCachedTexture("neutral", true);
                return null;
            }

            int texW, texH;
            // A capture with too few meaningful visible pixels is also discarded and its cache
            // removed. The two counts from the check are logged as "visible" and "colored".
            if (!HasMeaningfulVisiblePixels(texture, out texW, out texH))
            {
                AppendDebugLog("CaptureNeutral rejected blank render visible=" + texW.ToString() + " colored=" + texH.ToString() + " camera=" + RM_ModelPreviewCameraUtility.DescribeRenderer(camera));
                Debug.LogWarning("[FacePatch] Neutral capture was blank; cache will not be saved. renderer=" +
                                 RM_ModelPreviewCameraUtility.DescribeRenderer(camera) +
                                 " debugLog=" + _debugLogPath);
                Destroy(texture);
                RemoveCachedTexture("neutral", true);
                return null;
            }
            // On success the texture is stored in memory, paired with a baked-mesh snapshot and
            // saved to disk. When this controller manages the frame, the frame used for the
            // capture is persisted too.
            _textureCache["neutral"] = texture;
            CaptureNeutralBakedMeshSnapshot();
            SafeSaveTexture(texture, "neutral");
            if (ManagesProjectionFrame)
            {
                SavePersistedProjectionFrame("neutral-capture");
            }

            return texture;
        }
        finally
        {
            _isCapturingNeutral = false;
            // The patch renderer is switched back on unconditionally here, whereas the probe below
            // restores its previous state.
            patchRenderer.enabled = true;
            camera.targetTexture = null;
            Destroy(rt);
            Destroy(cameraGo);
        }
    }

    /// <summary>
    /// Renders the current patch framing synchronously and returns a texture the caller must
    /// destroy. Returns null when prerequisites are missing, when the render is blank or when an
    /// exception occurs. It does not wait for end of frame, so callers yield first.
    /// </summary>
    private Texture2D RenderProjectionFrameProbe()
    {
        if (patchRoot == null || modelRoot == null || captureResolution <= 0)
        {
            return null;
        }

        // The renderer's prior enabled state is remembered and restored in finally, so probing
        // leaves visibility as it was.
        var rendererWasEnabled = patchRenderer != null && patchRenderer.enabled;
        var cameraGo = new GameObject("RuntimeFaceFrameProbeCamera");
        var camera = cameraGo.AddComponent<Camera>();
        camera.enabled = false;
        camera.clearFlags = CameraClearFlags.SolidColor;
        camera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        camera.allowHDR = false;
        camera.allowMSAA = true;
        ConfigureCaptureCamera(camera);

        var renderTexture = new RenderTexture(captureResolution, captureResolution, 24, RenderTextureFormat.ARGB32);
        renderTexture.antiAliasing = 2;
        camera.targetTexture = renderTexture;
        _isCapturingNeutral = true;
        if (patchRenderer != null)
        {
            patchRenderer.enabled = false;
        }

        Texture2D texture = null;
        try
        {
            var previousRenderTexture = RenderTexture.active;
            RenderCaptureCamera(camera);
            RenderTexture.active = renderTexture;
            texture = new Texture2D(captureResolution, captureResolution, TextureFormat.RGBA32, false);
            texture.ReadPixels(new Rect(0, 0, captureResolution, captureResolution), 0, 0);
            texture.Apply();
            RenderTexture.active = previousRenderTexture;
            CleanupTransparentPixels(texture);

            int visibleWidth;
            int visibleHeight;
            if (!HasMeaningfulVisiblePixels(texture, out visibleWidth, out visibleHeight))
            {
                AppendDebugLog($"RenderProjectionFrameProbe rejected blank render visible={visibleWidth} colored={visibleHeight}");
                Destroy(texture);
                return null;
            }

            return texture;
        }
        catch (Exception ex)
        {
            // Exceptions are logged and turned into null after the partial texture is destroyed,
            // so a failed probe does not abort the alignment logic that calls it.
            AppendDebugLog("RenderProjectionFrameProbe failed error=" + ex.Message);
            if (texture != null)
            {
                Destroy(texture);
            }

            return null;
        }
        finally
        {
            _isCapturingNeutral = false;
            if (patchRenderer != null)
            {
                patchRenderer.enabled = rendererWasEnabled;
            }

            camera.targetTexture = null;
            Destroy(renderTexture);
            Destroy(cameraGo);
        }
    }

    /// <summary>
    /// Swaps the projection material's main texture to the original one for the duration of the
    /// probe, so the measurement reflects the unmodified projection. The finally block puts back
    /// whatever texture was assigned, even if the probe throws.
    /// </summary>
    private Texture2D RenderUnmodifiedProjectionFrameProbe()
    {
        if (_projectionMaterial == null || _originalProjectionTexture == null)
        {
            return null;
        }

        var currentMainTexture = _projectionMaterial.mainTexture;
        try
        {
            SetMaterialMainTexture(_projectionMaterial, _originalProjectionTexture);
            return RenderProjectionFrameProbe();
        }
        finally
        {
            SetMaterialMainTexture(_projectionMaterial, currentMainTexture);
        }
    }

    /// <summary>
    /// Returns false only when a mismatch is confirmed and neither the computed frame nor recovery
    /// fixes it. It returns true when the check does not apply, when no neutral image exists, or
    /// when the residual cannot be measured (NaN).
    /// </summary>
    private async UniTask<bool> EnsureProjectionFrameMatchesNeutralAsync(CancellationToken ct)
    {
        if (!UsesTextureProjection || UsesFaceShellOverlay)
        {
            return true;
        }

        var neutral = NeutralTexture;
        if (neutral == null)
        {
            return true;
        }

        var currentResidual = await MeasureProjectionFrameResidualAsync(neutral, ct);
        if (float.IsNaN(currentResidual))
        {
            return true;
        }

        if (currentResidual <= ProjectionFrameMatchTolerancePx)
        {
            AppendDebugLog($"EnsureProjectionFrameMatchesNeutral ok residual={currentResidual:F2}px");
            return true;
        }

        if (_computedProjectionFrame == null)
        {
            AppendDebugLog($"EnsureProjectionFrameMatchesNeutral mismatch residual={currentResidual:F2}px but no computed candidate.");
            return false;
        }

        // The persisted frame is snapshotted before the computed candidate is applied, so it can
        // be restored if the candidate does not help.
        var persistedFrame = BuildProjectionFrameData();
        ApplyProjectionFrameData(_computedProjectionFrame);
        RefreshPatchPose();
        var candidateResidual = await MeasureProjectionFrameResidualAsync(neutral, ct);
        AppendDebugLog($"EnsureProjectionFrameMatchesNeutral persisted={currentResidual:F2}px computed={candidateResidual:F2}px");
        // The computed frame is kept only if it is within tolerance and strictly better than the
        // persisted one. A NaN measurement fails the first test.
        if (!float.IsNaN(candidateResidual) &&
            candidateResidual <= ProjectionFrameMatchTolerancePx &&
            candidateResidual < currentResidual)
        {
            Debug.Log($"[FacePatch] 記録フレームが neutral.png と合わないため、計算し直したフレームへ切り替えました residual={currentResidual:F1}px→{candidateResidual:F1}px storage={_storageDirectory}");
            // Projected caches were baked against the old frame, so they are discarded. The new
            // frame and cache signature are written only when this controller owns the frame.
            DiscardProjectedTextureCaches("projection-frame-switched-to-computed");
            if (ManagesProjectionFrame)
            {
                SavePersistedProjectionFrame("projection-frame-switched-to-computed");
                WriteCaptureCacheSignature();
            }

            return true;
        }

        // The persisted frame is restored before recovery, because recovery corrects relative to
        // the frame in effect.
        ApplyProjectionFrameData(persistedFrame);
        RefreshPatchPose();

        await RecoverProjectionFrameAsync(ct);

        var recoveredResidual = await MeasureProjectionFrameResidualAsync(neutral, ct);
        if (!float.IsNaN(recoveredResidual) && recoveredResidual <= ProjectionFrameMatchTolerancePx)
        {
            AppendDebugLog($"EnsureProjectionFrameMatchesNeutral recovered residual={recoveredResidual:F2}px");
            return true;
        }

        Debug.LogWarning(
            $"[FacePatch] 投影フレームが neutral.png と一致しないため、投影キャッシュのベイクを見送りました persisted={currentResidual:F1}px computed={candidateResidual:F1}px storage={_storageDirectory}");
        return false;
    }

    /// <summary>
    /// Measures how far the current projection framing is from the neutral capture, in pixels.
    /// Returns NaN when the yield helper reports false, the probe fails or alignment cannot be
    /// measured. The probe texture is always destroyed.
    /// </summary>
    private async UniTask<float> MeasureProjectionFrameResidualAsync(Texture2D neutral, CancellationToken ct)
    {
        // The end-of-frame yield lets a just-applied RefreshPatchPose take effect before the probe
        // renders.
        if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.LastPostLateUpdate, ct))
        {
            return float.NaN;
        }

        var referenceNow = RenderUnmodifiedProjectionFrameProbe();
        if (referenceNow == null)
        {
            return float.NaN;
        }

        try
        {
            float transformedScale, transformedDx, transformedDy, transformedScore, transformedIdentityScore;
            if (!TryMeasureAlignment(neutral, referenceNow, refine: true,
                    out transformedScale, out transformedDx, out transformedDy, out transformedScore, out transformedIdentityScore))
            {
                return float.NaN;
            }

            return MeasureFrameResidualPixels(transformedScale, transformedDx, transformedDy);
        }
        finally
        {
            Destroy(referenceNow);
        }
    }

    /// <summary>
    /// Tries to correct patchSize and patchCenterLocal so the projection framing matches the
    /// neutral image, and reverts unless the result is clearly better. Cancellation is rethrown,
    /// while any other exception is logged and swallowed. _needsProjectionFrameRecovery is cleared
    /// on every exit path.
    /// </summary>
    private async UniTask RecoverProjectionFrameAsync(CancellationToken ct)
    {
        if (!ManagesProjectionFrame)
        {
            _needsProjectionFrameRecovery = false;
            return;
        }

        try
        {
            var neutral = NeutralTexture;
            if (neutral == null)
            {
                AppendDebugLog("RecoverProjectionFrame skipped: neutral texture unavailable.");
                return;
            }

            if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.LastPostLateUpdate, ct))
            {
                return;
            }

            var referenceNow = RenderUnmodifiedProjectionFrameProbe();
            if (referenceNow == null)
            {
                // The current frame is still persisted when the probe or measurement is
                // unavailable, so a saved frame exists even if no correction was attempted.
                SavePersistedProjectionFrame("recovery-probe-unavailable");
                return;
            }

            float measuredScale = 1f;
            float measuredDx = 0f;
            float measuredDy = 0f;
            try
            {
                float measuredScore, measuredIdentityScore;
                if (!TryMeasureAlignment(neutral, referenceNow, refine: true,
                        out measuredScale, out measuredDx, out measuredDy, out measuredScore, out measuredIdentityScore))
                {
                    AppendDebugLog("RecoverProjectionFrame skipped: alignment measurement unavailable.");
                    SavePersistedProjectionFrame("recovery-measurement-unavailable");
                    return;
                }

                AppendDebugLog(
                    $"RecoverProjectionFrame measured scale={measuredScale:F4} dx={measuredDx:F2} dy={measuredDy:F2} score={measuredScore:F4} identityScore={measuredIdentityScore:F4}");
            }
            finally
            {
                Destroy(referenceNow);
            }

            var residualBefore = MeasureFrameResidualPixels(measuredScale, measuredDx, measuredDy);
            // Below a fixed 3 px the frame is accepted without correction. This threshold is
            // separate from ProjectionFrameMatchTolerancePx.
            if (residualBefore <= 3f)
            {
                AppendDebugLog($"RecoverProjectionFrame frame already matches neutral residual={residualBefore:F2}px");
                SavePersistedProjectionFrame("recovery-frame-matched");
                return;
            }

            var snapshot = BuildProjectionFrameData();
            var candidateResidual = float.PositiveInfinity;
            var correctedScale = measuredScale;
            var correctedDx = measuredDx;
            var correctedDy = measuredDy;
            var previousResidual = residualBefore;
            // Up to three correction rounds are run. Each round applies the latest measured scale
            // and offset on top of the previous correction, re-renders and re-measures. It stops
            // early when within tolerance, when the residual stops improving, or when applying or
            // probing fails.
            for (var attempt = 0; attempt < 3; attempt++)
            {
                var applied = TryApplyMeasuredFrameCorrection(correctedScale, correctedDx, correctedDy);
                if (!applied)
                {
                    break;
                }

                RefreshPatchPose();
                if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.LastPostLateUpdate, ct))
                {
                    // If cancelled mid-loop, the pre-correction frame is restored before returning
                    // so no partial correction remains in effect.
                    ApplyProjectionFrameData(snapshot);
                    RefreshPatchPose();
                    return;
                }

                // The residual is reset to infinity each round. A failed measurement then breaks
                // the loop through the "not improving" test and leads to a revert.
                candidateResidual = float.PositiveInfinity;
                var verifyTexture = RenderUnmodifiedProjectionFrameProbe();
                if (verifyTexture == null)
                {
                    break;
                }

                try
                {
                    float verifiedScale, verifiedDx, verifiedDy, verifyScore, verifyIdentityScore;
                    if (TryMeasureAlignment(neutral, verifyTexture, refine: true,
                            out verifiedScale, out verifiedDx, out verifiedDy, out verifyScore, out verifyIdentityScore))
                    {
                        candidateResidual = MeasureFrameResidualPixels(verifiedScale, verifiedDx, verifiedDy);
                        correctedScale = verifiedScale;
                        correctedDx = verifiedDx;
                        correctedDy = verifiedDy;
                        AppendDebugLog($"RecoverProjectionFrame verify attempt={attempt + 1} scale={verifiedScale:F4} dx={verifiedDx:F2} dy={verifiedDy:F2}");
                    }
                }
                finally
                {
                    Destroy(verifyTexture);
                }

                if (candidateResidual <= ProjectionFrameMatchTolerancePx ||
                    candidateResidual >= previousResidual)
                {
                    break;
                }

                previousResidual = candidateResidual;
            }

            // Acceptance needs both tolerance and at least a halving. For example, a residual
            // going from 12 px to 5 px is accepted only if the tolerance is at least 5 px, since 5
            // < 6.
            var accepted = candidateResidual <= ProjectionFrameMatchTolerancePx &&
                           candidateResidual < residualBefore * 0.5f;
            AppendDebugLog(
                $"RecoverProjectionFrame residualBefore={residualBefore:F2}px residualAfter={candidateResidual:F2}px accepted={accepted}");
            if (!accepted)
            {
                ApplyProjectionFrameData(snapshot);
                RefreshPatchPose();
                AppendDebugLog("RecoverProjectionFrame reverted: correction did not reduce the mismatch.");
                SavePersistedProjectionFrame("recovery-reverted");
                return;
            }

            // After an accepted correction, the projected caches are invalidated and the new frame
            // and cache signature are stored so that the caches are rebuilt against it.
            DiscardProjectedTextureCaches("projection-frame-recovered");
            SavePersistedProjectionFrame("projection-frame-recovered");
            WriteCaptureCacheSignature();
            Debug.Log($"[FacePatch] neutral.png の構図に合わせて投影フレームを復元しました scale={measuredScale:F4} dx={measuredDx:F1} dy={measuredDy:F1} residual={residualBefore:F1}px→{candidateResidual:F1}px storage={_storageDirectory}");
            _statusSink?.Invoke(RM_Loc.T("表情の貼り付け基準を補正しました。投影キャッシュを作り直します。"));
        }
        catch (System.OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            AppendDebugLog("RecoverProjectionFrame failed error=" + ex.Message);
        }
        finally
        {
            _needsProjectionFrameRecovery = false;
        }
    }

    /// <summary>
    /// Turns an image-space alignment (scale and pixel offset) into changes to patchSize and
    /// patchCenterLocal. Returns false, changing nothing, on non-finite or degenerate input.
    /// </summary>
    private bool TryApplyMeasuredFrameCorrection(float scale, float dx, float dy)
    {
        if (patchRoot == null || modelRoot == null)
        {
            return false;
        }

        if (!float.IsFinite(scale) || scale <= 0.0001f || !float.IsFinite(dx) || !float.IsFinite(dy))
        {
            return false;
        }

        // The center is half the capture width in pixels. For example, captureResolution 512 gives
        // 255.5, and a resolution of 1 or less is rejected.
        var center = (captureResolution - 1) * 0.5f;
        if (center <= 0f)
        {
            return false;
        }

        // The world-space span is derived as 0.62 times the larger patch dimension. Dividing by
        // scale gives the span after resizing.
        var currentOrthographicSpan = Mathf.Max(patchSize.x, patchSize.y) * 0.62f;
        if (currentOrthographicSpan <= 0f)
        {
            return false;
        }

        var correctedOrthographicSpan = currentOrthographicSpan / scale;
        var patchUp = patchRoot.up;
        // The right axis comes from the patch's up vector and its reversed forward. A near-zero
        // result means the axes are degenerate and no offset direction exists.
        var patchRight = Vector3.Cross(patchUp, -patchRoot.forward).normalized;
        if (patchRight.sqrMagnitude < 0.0001f)
        {
            return false;
        }

        // Pixel offsets become world distances, negated so the frame moves against the measured
        // shift. For example, dx=10, span 0.1 and center 255.5 move about 0.0039 units along
        // -right.
        var worldDelta = -patchRight * (dx * correctedOrthographicSpan / center)
            + -patchUp * (dy * correctedOrthographicSpan / center);

        Vector3 localDelta;
        // The delta is converted into the space where patchCenterLocal lives. That space is the
        // head-bone bind frame when it is active, otherwise modelRoot local space.
        if (_bindPoseFrameActive && headBone != null)
        {
            var headToLocal = (headBone.localToWorldMatrix * _meshToHeadLocal).inverse;
            localDelta = headToLocal.MultiplyVector(worldDelta);
        }
        else
        {
            localDelta = modelRoot.InverseTransformVector(worldDelta);
        }

        if (!float.IsFinite(localDelta.x) || !float.IsFinite(localDelta.y) || !float.IsFinite(localDelta.z))
        {
            return false;
        }

        // The patch shrinks when the measured scale is above 1. For example, a size of 0.2 with
        // scale 1.05 becomes about 0.1905.
        var correctedPatchSize = patchSize / scale;
        if (correctedPatchSize.x <= 0f || correctedPatchSize.y <= 0f)
        {
            return false;
        }

        patchSize = correctedPatchSize;
        patchCenterLocal += localDelta;
        AppendDebugLog(
            $"TryApplyMeasuredFrameCorrection scale={scale:F4} dx={dx:F2} dy={dy:F2} ortho={currentOrthographicSpan:F5}->{correctedOrthographicSpan:F5} deltaLocal={FormatVector(localDelta)} size={FormatVector2(patchSize)} center={FormatVector(patchCenterLocal)}");
        return true;
    }

    /// <summary>
    /// Combines the scale error and the offset into one pixel figure: the scale deviation is
    /// weighted by half the capture resolution, and the offset length is added. For example,
    /// resolution 512, scale 1.02 and offset (3, 4) give 0.02*256+5=10.12 px. Non-finite input
    /// gives +Infinity, so it never passes a tolerance test.
    /// </summary>
    private float MeasureFrameResidualPixels(float scale, float dx, float dy)
    {
        if (!float.IsFinite(scale) || !float.IsFinite(dx) || !float.IsFinite(dy))
        {
            return float.PositiveInfinity;
        }

        return Mathf.Abs(scale - 1f) * (captureResolution * 0.5f)
            + Mathf.Sqrt(dx * dx + dy * dy);
    }
}
