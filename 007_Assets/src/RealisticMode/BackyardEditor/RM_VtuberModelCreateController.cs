/*
 * Reacts to generation progress, status and running-state events, and renders a generated
 * character into an offscreen preview that the model and expression images both show. Progress and
 * status updates reach the percent text, status line and global overlay only while the main
 * percent label is active or the generation phase root is visible. When a run stops, the code
 * hides the overlay. It then reports a source-image rejection or a failure popup for any
 * unfinished popup operation, and refreshes the buttons. A single 1280x720 render texture is
 * created lazily and drawn by an orthographic camera that orbits the character's renderer bounds.
 * Drag, scroll and double-click on either preview image change the pan, orbit and zoom state, or
 * reset it, and each change re-renders at once.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    private void HandleGenerationProgressChanged(float normalizedProgress)
    {
        // Values outside 0..1 are clamped, then scaled and rounded: 0.456 becomes 45.6 and rounds
        // to 46, and 1.3 becomes 100. The percent is cached before the visibility check, so it is
        // kept even when the UI update below is skipped.
        _lastGenerationProgressPercent = Mathf.RoundToInt(Mathf.Clamp01(normalizedProgress) * 100f);
        // The update is skipped only when another percent label is active and the phase root
        // exists but is hidden. A null or active root, or the main label being active, lets it
        // through.
        if (_activeProgressPercentText != progressPercentText
            && generationPhaseRoot != null
            && !generationPhaseRoot.activeInHierarchy)
        {
            return;
        }
        int progressPercent = _lastGenerationProgressPercent;
        SetProgressPercent(progressPercent);
        if (_generationOverlayVisible)
        {
            // This flag is raised only while the overlay is visible. Progress that arrives while
            // the overlay is hidden leaves the flag as it was.
            _generationOverlayHasProgress = true;
            Co_GenerationOverlay.SetProgressGlobal(progressPercent, LastStatus);
        }
    }

    private void HandleGenerationStatusChanged(string message)
    {
        // Blank messages are dropped, so an empty status never overwrites the current text.
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }
        // This uses the same visibility gate as the progress handler, so status and percent stay
        // in step.
        if (_activeProgressPercentText != progressPercentText
            && generationPhaseRoot != null
            && !generationPhaseRoot.activeInHierarchy)
        {
            return;
        }

        SetStatus(message, RM_Loc.T("3D生成中"));
        SetPreviewState(message);
        if (_generationOverlayVisible)
        {
            Co_GenerationOverlay.SetProgressGlobal(message);
        }
    }

    private void HandleGenerationRunningChanged(bool isRunning)
    {
        if (isRunning)
        {
            // -1 lies outside the 0–100 range the progress handler can produce, so it marks "no
            // progress reported yet" for the new run.
            _lastGenerationProgressPercent = -1;
            SetGenerationButtonsRunning(true);
            // The overlay is shown only when the current setup job is a generation job.
            if (_setupJobOverlayKind == SetupJobOverlayKind.Generation)
            {
                ShowGenerationOverlay(RM_Loc.T("生成処理を実行しています。"));
            }
            return;
        }

        // The generation overlay is hidden before any popup below is shown.
        if (_setupJobOverlayKind == SetupJobOverlayKind.Generation)
        {
            HideGenerationOverlay();
        }

        // A paused run is not treated as a failure. The pending popup operation is dropped without
        // a popup, and the wallet refresh is skipped.
        if (generationController != null && generationController.LastGenerationPaused)
        {
            ClearPopupOperation();
            RefreshGenerationButtons();
            return;
        }

        // Fire-and-forget: the wallet cache reloads after every non-paused stop, whether it
        // succeeded or failed.
        RefreshPointWalletCacheAsync().Forget();

        // A popup operation that is still set but not marked completed when the run stops is
        // treated as failed.
        if (!string.IsNullOrWhiteSpace(_activePopupOperation) && !_activePopupOperationCompleted)
        {
            // The name is copied to a local so the value passed on does not depend on what
            // ClearPopupOperation does to the field.
            string operation = _activePopupOperation;
            var rejection = generationController != null ? generationController.LastSourceImageRejection : null;
            // A source-image rejection reported by the controller takes priority over the generic
            // failure popup.
            if (rejection != null)
            {
                ClearPopupOperation();
                ApplySourceImageRejection(rejection, operation);
                return;
            }

            string controllerStatus = ReadGenerationControllerStatus();
            // The saved-character load operation gets its own message. Every other operation gets
            // the generic generation message. Both append the controller's status text.
            ShowGenerationFailurePopup(
                operation,
                operation == "保存済みキャラ読込"
                    ? BuildModelLoadFailureMessage(RM_Loc.T("保存済みキャラの読み込みに失敗しました。保存ファイルを確認してから、もう一度開いてください。"), controllerStatus)
                    : BuildModelLoadFailureMessage(RM_Loc.T("生成を完了できませんでした。少し時間を置いて、もう一度生成してください。"), controllerStatus));
            ClearPopupOperation();
        }

        RefreshGenerationButtons();
    }

    private void SetupModelPreviewTarget()
    {
        // At least one preview image and the camera are required. Without them, only the
        // placeholder is shown and no texture is created.
        if ((modelPreviewImage == null && expressionPreviewImage == null) || modelPreviewCamera == null)
        {
            if (modelPreviewPlaceholder != null)
            {
                modelPreviewPlaceholder.SetActive(true);
            }
            return;
        }

        // Handlers are wired before the early return, so repeated calls rewire the images without
        // recreating the texture.
        EnsureModelPreviewViewportHandler(modelPreviewImage);
        EnsureModelPreviewViewportHandler(expressionPreviewImage);

        if (_modelPreviewTexture != null)
        {
            return;
        }

        // 1280x720 with a 24-bit depth buffer and 4x MSAA. 1.7777778 is 1280/720 (16:9), which is
        // also used for the aspect fitters and the camera.
        _modelPreviewTexture = new RenderTexture(1280, 720, 24, RenderTextureFormat.ARGB32)
        {
            name = "VTuberModelCreatePreviewRT",
            antiAliasing = 4
        };
        _modelPreviewTexture.Create();
        RM_ModelPreviewDiagnostics.EnsurePreviewAspectFitter(modelPreviewImage, 1.7777778f);
        RM_ModelPreviewDiagnostics.EnsurePreviewAspectFitter(expressionPreviewImage, 1.7777778f);
        if (modelPreviewImage != null)
        {
            modelPreviewImage.texture = _modelPreviewTexture;
            // The images stay disabled until a character preview is shown, so an empty texture is
            // never displayed.
            modelPreviewImage.enabled = false;
        }

        if (expressionPreviewImage != null)
        {
            expressionPreviewImage.texture = _modelPreviewTexture;
            expressionPreviewImage.enabled = false;
        }

        modelPreviewCamera.targetTexture = _modelPreviewTexture;
        // The camera stays off until a preview is shown. The render methods also call Render
        // explicitly.
        modelPreviewCamera.enabled = false;
        modelPreviewCamera.clearFlags = CameraClearFlags.SolidColor;
        modelPreviewCamera.backgroundColor = new Color32(247, 250, 250, 255);
        modelPreviewCamera.orthographic = true;
        modelPreviewCamera.aspect = 1.7777778f;
        // ~0 sets every bit of the mask, so every layer is drawn.
        modelPreviewCamera.cullingMask = ~0;
        RM_ModelPreviewCameraUtility.ConfigureForModelPreview(modelPreviewCamera, "VTuberModelCreate");
        EnsureModelPreviewLight();
        Debug.Log($"[VTuberModelCreate][PreviewRT] created={_modelPreviewTexture.IsCreated()} size={_modelPreviewTexture.width}x{_modelPreviewTexture.height} aa={_modelPreviewTexture.antiAliasing} format={_modelPreviewTexture.format} supported={SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGB32)}");

        // The placeholder covers the preview area until a model is shown.
        if (modelPreviewPlaceholder != null)
        {
            modelPreviewPlaceholder.SetActive(true);
        }
    }

    private void ReleaseModelPreviewTarget()
    {
        // The camera is detached first so it never targets a destroyed texture. Nulling the field
        // lets SetupModelPreviewTarget build a fresh one later.
        if (modelPreviewCamera != null)
        {
            modelPreviewCamera.targetTexture = null;
        }

        if (_modelPreviewTexture != null)
        {
            _modelPreviewTexture.Release();
            Destroy(_modelPreviewTexture);
            _modelPreviewTexture = null;
        }
    }

    private bool ShowSelectedInputPreview(string path)
    {
        // When the input view grid exists, it owns the display. Success then means the first view
        // slot has a texture.
        if (_inputViewGrid != null)
        {
            RefreshInputViewGrid(false);
            return _inputViewTextures[0] != null;
        }

        if (inputPreviewImage == null || string.IsNullOrWhiteSpace(path))
        {
            ClearSelectedInputPreview();
            return false;
        }

        // The old texture is released only after the new file has loaded. A failed load goes
        // through ClearSelectedInputPreview instead.
        var texture = RM_RuntimeImageIO.LoadTextureFromFile(path);
        if (texture == null)
        {
            ClearSelectedInputPreview();
            return false;
        }
        ReleaseSelectedInputPreviewTexture();
        _selectedInputPreviewTexture = texture;
        _selectedInputPreviewPath = path;

        inputPreviewImage.texture = texture;
        inputPreviewImage.enabled = true;

        var aspectFitter = inputPreviewImage.GetComponent<AspectRatioFitter>();
        // The height check avoids dividing by zero. A 1024x768 image gives an aspect ratio of
        // 1.333.
        if (aspectFitter != null && texture.height > 0)
        {
            aspectFitter.aspectRatio = texture.width / (float)texture.height;
        }

        if (inputPreviewPlaceholder != null)
        {
            inputPreviewPlaceholder.SetActive(false);
        }

        return true;
    }

    private void ClearSelectedInputPreview()
    {
        // This mirrors ShowSelectedInputPreview: the grid, when present, handles clearing.
        if (_inputViewGrid != null)
        {
            RefreshInputViewGrid(false);
            return;
        }

        ReleaseSelectedInputPreviewTexture();

        if (inputPreviewImage != null)
        {
            inputPreviewImage.texture = null;
            inputPreviewImage.enabled = false;
        }

        if (inputPreviewPlaceholder != null)
        {
            inputPreviewPlaceholder.SetActive(true);
        }
    }

    private void ReleaseSelectedInputPreviewTexture()
    {
        // The image is unassigned only if it still shows the owned texture, so a texture set
        // elsewhere is left alone.
        if (inputPreviewImage != null && inputPreviewImage.texture == _selectedInputPreviewTexture)
        {
            inputPreviewImage.texture = null;
        }

        if (_selectedInputPreviewTexture != null)
        {
            Destroy(_selectedInputPreviewTexture);
            _selectedInputPreviewTexture = null;
        }

        _selectedInputPreviewPath = string.Empty;
    }

    private void ShowGeneratedModelPreview(GameObject characterRoot)
    {
        if (characterRoot == null || modelPreviewCamera == null)
        {
            return;
        }

        // The render target is created lazily, so a preview can be shown even if setup has not run
        // yet.
        if (_modelPreviewTexture == null)
        {
            SetupModelPreviewTarget();
        }

        // IsCreated is also checked, because the texture object can exist while its GPU resource
        // does not.
        if (_modelPreviewTexture == null || !_modelPreviewTexture.IsCreated())
        {
            Debug.LogWarning("[VTuberModelCreate][Preview] RenderTexture が作成されていないため、モデルプレビューを表示できません。");
            if (modelPreviewPlaceholder != null)
            {
                modelPreviewPlaceholder.SetActive(true);
            }
            return;
        }

        if (modelPreviewPlaceholder != null)
        {
            modelPreviewPlaceholder.SetActive(false);
        }

        RM_ModelPreviewDiagnostics.PrepareRawImageForPreview(modelPreviewImage, _modelPreviewTexture);
        EnsureModelPreviewViewportHandler(modelPreviewImage);
        modelPreviewCamera.enabled = true;
        _previewedCharacterRoot = characterRoot;
        // These values are the view defaults shared with the expression preview. A yaw of 180
        // turns the back vector to +Z, which places the camera on the +Z side of the target,
        // looking along -Z.
        _modelPreviewYaw = 180f;
        _modelPreviewPitch = 0f;
        _modelPreviewPan = Vector3.zero;
        _modelPreviewZoom = 1f;
        _modelPreviewAutoRotate = false;
        _modelPreviewFocusFace = false;
        // Only the next three renders sample the texture pixels for the log.
        _modelPreviewPixelLogBudget = 3;
        RM_MeshyMaterialTransfer.ApplyRuntimePreviewVisibleLook(characterRoot, "VTuberModelCreate", true);
        RenderGeneratedModelPreview(characterRoot, false);
        LogModelPreviewDiagnostics(characterRoot, "show-generated");
        // The character is re-rendered for four more frames, because materials and bounds can
        // still settle after the first render.
        RenderGeneratedModelPreviewNextFramesAsync(characterRoot, false, 4).Forget();
    }

    private void ShowExpressionModelPreview(GameObject characterRoot, bool refreshPreviewMaterials = true, bool resetView = false)
    {
        if (characterRoot == null || expressionPreviewImage == null || modelPreviewCamera == null)
        {
            if (expressionPreviewImage != null)
            {
                expressionPreviewImage.enabled = false;
            }
            return;
        }

        if (_modelPreviewTexture == null)
        {
            SetupModelPreviewTarget();
        }

        if (_modelPreviewTexture == null || !_modelPreviewTexture.IsCreated())
        {
            Debug.LogWarning("[VTuberModelCreate][Preview] RenderTexture が作成されていないため、表情プレビューを表示できません。");
            expressionPreviewImage.enabled = false;
            return;
        }

        RM_ModelPreviewDiagnostics.PrepareRawImageForPreview(expressionPreviewImage, _modelPreviewTexture);
        EnsureModelPreviewViewportHandler(expressionPreviewImage);
        modelPreviewCamera.enabled = true;
        // This is computed before the focus flag is set below. Switching characters or coming from
        // the full-body view forces face framing. Otherwise the user's orbit and zoom are kept
        // unless resetView is passed.
        bool forceFaceFramingReset = _previewedCharacterRoot != characterRoot || !_modelPreviewFocusFace;
        _previewedCharacterRoot = characterRoot;
        _modelPreviewFocusFace = true;
        if (resetView || forceFaceFramingReset)
        {
            _modelPreviewYaw = 180f;
            _modelPreviewPitch = 0f;
            _modelPreviewPan = Vector3.zero;
            _modelPreviewZoom = 1f;
            _modelPreviewAutoRotate = false;
        }
        _modelPreviewPixelLogBudget = 3;
        if (refreshPreviewMaterials)
        {
            RM_MeshyMaterialTransfer.ApplyRuntimePreviewVisibleLook(characterRoot, "VTuberModelCreate", true);
        }
        RenderGeneratedModelPreview(characterRoot, true);
        LogModelPreviewDiagnostics(characterRoot, "show-expression");
        RenderGeneratedModelPreviewNextFramesAsync(characterRoot, true, 4).Forget();
    }

    private async UniTaskVoid RenderGeneratedModelPreviewNextFramesAsync(GameObject characterRoot, bool focusFace, int frames)
    {
        // At least one frame is always attempted, even when zero or a negative count is passed.
        int remaining = Mathf.Max(1, frames);
        while (remaining-- > 0)
        {
            // The loop waits until PostLateUpdate of each frame. It stops quietly when the
            // controller is destroyed, when the root is destroyed, or when another character has
            // become the preview.
            if (await UniTask.Yield(PlayerLoopTiming.PostLateUpdate, this.GetCancellationTokenOnDestroy()).SuppressCancellationThrow()
                || characterRoot == null
                || _previewedCharacterRoot != characterRoot)
            {
                return;
            }

            RenderGeneratedModelPreview(characterRoot, focusFace);
        }
    }

    private void RenderGeneratedModelPreview(GameObject characterRoot, bool focusFace)
    {
        if (characterRoot == null || modelPreviewCamera == null)
        {
            return;
        }

        // Each bounds axis is floored at 0.5 so that tiny or empty bounds still produce a usable
        // frame.
        Bounds bounds = CalculateRendererBounds(characterRoot);
        Vector3 center = bounds.center;
        float height = Mathf.Max(bounds.size.y, 0.5f);
        float width = Mathf.Max(bounds.size.x, 0.5f);
        float depth = Mathf.Max(bounds.size.z, 0.5f);
        Vector3 lookTarget = focusFace
            ? ResolveFacePreviewCenter(characterRoot, bounds)
            : center + Vector3.up * (height * 0.04f);
        // The pan is clamped to the larger of RigRetryPromptGraceSeconds and 1.25 times the bounds
        // diagonal, so the model cannot be dragged far out of view.
        float panLimit = Mathf.Max(RigRetryPromptGraceSeconds, bounds.size.magnitude * 1.25f);
        _modelPreviewPan = Vector3.ClampMagnitude(_modelPreviewPan, panLimit);
        Vector3 framingTarget = lookTarget + _modelPreviewPan;
        // The distance is at least 4 units. For depth 0.5 and height 1.7, the candidates are 1.25
        // and 2.125, so 4 is used. With an orthographic camera, distance affects only clipping,
        // not size.
        float distance = Mathf.Max(4f, Mathf.Max(depth * 2.5f, height * 1.25f));
        Quaternion orbitRotation = Quaternion.Euler(_modelPreviewPitch, _modelPreviewYaw, 0f);
        Vector3 orbitOffset = orbitRotation * Vector3.back;
        Vector3 orbitUp = orbitRotation * Vector3.up;
        // The camera sits on the orbit sphere, raised 2% of the height along the orbit's up axis.
        modelPreviewCamera.transform.position = framingTarget + orbitOffset * distance + orbitUp * (height * 0.02f);
        modelPreviewCamera.transform.rotation = Quaternion.LookRotation(-orbitOffset, orbitUp);
        EnsureModelPreviewLight();
        modelPreviewCamera.aspect = 1.7777778f;
        // Example: height 1.7, width 0.6, aspect 16/9. Full body gives max(0.986, 0.2025, 0.75) =
        // 0.986, and the face view gives max(0.289, 0.0776, 0.18) = 0.289.
        float targetHalfHeight = focusFace
            ? Mathf.Max(Mathf.Max(height * 0.17f, width / (modelPreviewCamera.aspect * 2f) * 0.46f), 0.18f)
            : Mathf.Max(Mathf.Max(height * 0.58f, width / (modelPreviewCamera.aspect * 2f) * 1.2f), 0.75f);
        // Zoom divides the half-height, so zoom 2 halves the visible area. The 0.01 floor guards
        // against division by zero.
        modelPreviewCamera.orthographicSize = targetHalfHeight / Mathf.Max(_modelPreviewZoom, 0.01f);
        modelPreviewCamera.nearClipPlane = 0.01f;
        modelPreviewCamera.farClipPlane = Mathf.Max(100f, distance + depth * 4f);
        modelPreviewCamera.rect = new Rect(0f, 0f, 1f, 1f);
        modelPreviewCamera.useOcclusionCulling = false;
        // The matrices are reset so the projection and culling follow the new size and aspect
        // instead of any previously set custom matrix.
        modelPreviewCamera.ResetProjectionMatrix();
        modelPreviewCamera.ResetCullingMatrix();
        // Render draws into the texture immediately, so input changes appear without waiting for
        // the next frame.
        modelPreviewCamera.Render();
        if (_modelPreviewPixelLogBudget > 0)
        {
            _modelPreviewPixelLogBudget--;
            RM_ModelPreviewDiagnostics.LogRenderTextureSample("VTuberModelCreate", focusFace ? "expression" : "generated", _modelPreviewTexture, modelPreviewCamera.backgroundColor);
        }
    }

    private void EnsureModelPreviewViewportHandler(RawImage previewImage)
    {
        if (previewImage == null)
        {
            return;
        }

        // raycastTarget must be on for the image to receive pointer events. The handler is added
        // once and rewired to this controller on every call.
        previewImage.raycastTarget = true;
        var handler = previewImage.GetComponent<ModelPreviewViewportHandler>();
        if (handler == null)
        {
            handler = previewImage.gameObject.AddComponent<ModelPreviewViewportHandler>();
        }

        handler.Owner = this;
        handler.TargetImage = previewImage;
    }

    private void OnModelPreviewViewportDrag(RawImage targetImage, PointerEventData eventData)
    {
        if (_previewedCharacterRoot == null || modelPreviewCamera == null || targetImage == null || !targetImage.enabled)
        {
            return;
        }

        var keyboard = UnityEngine.InputSystem.Keyboard.current;
        bool panByMiddle = eventData.button == PointerEventData.InputButton.Middle;
        bool panByRight = eventData.button == PointerEventData.InputButton.Right;
        bool panByShiftLeft = eventData.button == PointerEventData.InputButton.Left
            && keyboard != null
            && (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed);
        bool panBySpaceLeft = eventData.button == PointerEventData.InputButton.Left
            && keyboard != null
            && keyboard.spaceKey.isPressed;
        // Right or middle drag pans, and so does a left drag with Shift or Space held. A plain
        // left drag orbits.
        if (panByRight || panByMiddle || panByShiftLeft || panBySpaceLeft)
        {
            var rect = targetImage.rectTransform;
            var canvas = targetImage.GetComponentInParent<Canvas>();
            // Overlay canvases need a null camera for the rect conversion. Other render modes use
            // the canvas's world camera.
            Camera uiCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay
                ? canvas.worldCamera
                : null;
            Vector2 localPrevious = default;
            bool localPointerConverted =
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, eventData.position, uiCamera, out Vector2 localCurrent)
                && RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, eventData.position - eventData.delta, uiCamera, out localPrevious);
            if (localPointerConverted)
            {
                Vector2 localDelta = localCurrent - localPrevious;
                float previewHeightPixels = Mathf.Max(1f, rect.rect.height);
                // The orthographic view height maps onto the rect height. A size of 1 over a
                // 360-unit rect gives 2/360, about 0.0056 world units per UI unit.
                float worldUnitsPerLocalUiUnit = (modelPreviewCamera.orthographicSize * 2f) / previewHeightPixels;
                // The camera axes are negated because the pan shifts the camera's target. Moving
                // the camera the opposite way makes the model follow the pointer.
                Vector3 screenRight = -modelPreviewCamera.transform.right;
                Vector3 screenUp = -modelPreviewCamera.transform.up;
                _modelPreviewPan += (screenRight * localDelta.x + screenUp * localDelta.y) * worldUnitsPerLocalUiUnit;
            }
            else
            {
                // Fallback when the conversion fails: a fixed 0.25% of the orthographic size per
                // screen pixel of drag.
                float panWorldUnits = modelPreviewCamera.orthographicSize * 0.0025f;
                _modelPreviewPan += (-modelPreviewCamera.transform.right * eventData.delta.x
                    - modelPreviewCamera.transform.up * eventData.delta.y)
                    * panWorldUnits;
            }
            RenderGeneratedModelPreview(_previewedCharacterRoot, _modelPreviewFocusFace);
            return;
        }

        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        _modelPreviewAutoRotate = false;
        // Yaw moves 0.36° per pixel and wraps into [0, 360). Pitch moves 0.28° per pixel and is
        // clamped, and an upward drag lowers it.
        _modelPreviewYaw = Mathf.Repeat(_modelPreviewYaw + eventData.delta.x * 0.36f, 360f);
        _modelPreviewPitch = Mathf.Clamp(_modelPreviewPitch - eventData.delta.y * 0.28f, ModelPreviewPitchMin, ModelPreviewPitchMax);
        RenderGeneratedModelPreview(_previewedCharacterRoot, _modelPreviewFocusFace);
    }

    private void OnModelPreviewViewportScroll(RawImage targetImage, PointerEventData eventData)
    {
        if (_previewedCharacterRoot == null || modelPreviewCamera == null || targetImage == null || !targetImage.enabled)
        {
            return;
        }

        var inputModule = EventSystem.current != null ? EventSystem.current.currentInputModule : null;
        // The input module converts raw scroll values into ticks when one is available. Otherwise
        // the raw y value is used.
        float scrollTicks = inputModule != null
            ? inputModule.ConvertPointerEventScrollDeltaToTicks(eventData.scrollDelta).y
            : eventData.scrollDelta.y;
        scrollTicks = Mathf.Clamp(scrollTicks, -4f, 4f);
        if (Mathf.Abs(scrollTicks) < 0.001f)
        {
            return;
        }

        // Each tick multiplies the zoom by 1.14. One tick gives 1.14, and four ticks, the clamp
        // limit, give about 1.69.
        float zoomFactor = Mathf.Pow(1.14f, scrollTicks);
        float nextZoom = Mathf.Clamp(_modelPreviewZoom * zoomFactor, ModelPreviewZoomMin, 8f);
        // At a zoom limit the value stops changing, so the re-render and status message are
        // skipped.
        if (Mathf.Approximately(nextZoom, _modelPreviewZoom))
        {
            return;
        }

        _modelPreviewZoom = nextZoom;
        RenderGeneratedModelPreview(_previewedCharacterRoot, _modelPreviewFocusFace);
        SetPreviewState(RM_Loc.T("プレビュー拡大率 {0:0.0} 倍（ダブルクリックまたはリセットで初期位置）", _modelPreviewZoom));
    }

    private void OnModelPreviewViewportClick(RawImage targetImage, PointerEventData eventData)
    {
        if (_previewedCharacterRoot == null || targetImage == null || !targetImage.enabled)
        {
            return;
        }

        // A left double-click resets the view. Single clicks do nothing.
        if (eventData.button == PointerEventData.InputButton.Left && eventData.clickCount >= 2)
        {
            ResetModelPreviewView();
        }
    }

    private void EnsureModelPreviewLight()
    {
        if (modelPreviewCamera == null)
        {
            return;
        }

        // The light is created once as a child of the camera, so it follows the orbit. The
        // settings below are reapplied on each call.
        if (_modelPreviewLight == null)
        {
            var lightObject = new GameObject("ModelPreviewDirectionalLight");
            lightObject.transform.SetParent(modelPreviewCamera.transform, false);
            _modelPreviewLight = lightObject.AddComponent<Light>();
            _modelPreviewLight.type = LightType.Directional;
        }

        _modelPreviewLight.enabled = true;
        _modelPreviewLight.intensity = 1.4f;
        _modelPreviewLight.color = Color.white;
        _modelPreviewLight.transform.localPosition = Vector3.zero;
        // The light is tilted 25° downward relative to the camera's facing.
        _modelPreviewLight.transform.localRotation = Quaternion.Euler(25f, 0f, 0f);
    }

    private void LogModelPreviewDiagnostics(GameObject characterRoot, string phase)
    {
        // Inactive renderers are included, so the log can show renderers that exist but are
        // hidden.
        var renderers = characterRoot != null
            ? characterRoot.GetComponentsInChildren<Renderer>(true)
            : Array.Empty<Renderer>();
        int enabledActiveCount = renderers.Count(x => x != null && x.enabled && x.gameObject.activeInHierarchy);
        var bounds = characterRoot != null
            ? CalculateRendererBounds(characterRoot)
            : new Bounds(Vector3.zero, Vector3.zero);
        // firstRenderer is the first renderer found whatever its state. bodyRenderer is the first
        // one that is enabled and active.
        string firstRenderer = "<none>";
        if (renderers.Length > 0 && renderers[0] != null)
        {
            firstRenderer = DescribePreviewRenderer(renderers[0]);
        }

        var firstEnabledActive = renderers.FirstOrDefault(x => x != null && x.enabled && x.gameObject.activeInHierarchy);
        string bodyRenderer = firstEnabledActive != null ? DescribePreviewRenderer(firstEnabledActive) : "<none>";
        // The phase text picks which image to describe. Any phase containing "expression", in any
        // case, means the expression image.
        var previewImage = phase.IndexOf("expression", StringComparison.OrdinalIgnoreCase) >= 0
            ? expressionPreviewImage
            : modelPreviewImage;

        Debug.Log(
            $"[VTuberModelCreate][Preview:{phase}] root={(characterRoot != null ? characterRoot.name : "<null>")} " +
            $"active={(characterRoot != null && characterRoot.activeInHierarchy)} renderers={renderers.Length} enabledActive={enabledActiveCount} " +
            $"boundsCenter={bounds.center} boundsSize={bounds.size} rt={(_modelPreviewTexture != null ? _modelPreviewTexture.IsCreated().ToString() : "<null>")} " +
            $"image={RM_ModelPreviewDiagnostics.DescribeRawImage(previewImage)} " +
            $"placeholder={(modelPreviewPlaceholder != null ? $"active={modelPreviewPlaceholder.activeInHierarchy}, sibling={modelPreviewPlaceholder.transform.GetSiblingIndex()}/{(modelPreviewPlaceholder.transform.parent != null ? modelPreviewPlaceholder.transform.parent.childCount : 1)}" : "<null>")} " +
            $"camera={RM_ModelPreviewDiagnostics.DescribeCamera(modelPreviewCamera, bounds, _modelPreviewTexture)} " +
            $"firstRenderer={firstRenderer} bodyRenderer={bodyRenderer} ambient={RenderSettings.ambientLight} ambientMode={RenderSettings.ambientMode} ambientIntensity={RenderSettings.ambientIntensity:F2}");
    }

    private static string DescribePreviewRenderer(Renderer renderer)
    {
        if (renderer == null)
        {
            return "<null>";
        }

        // sharedMaterial is read so that describing a renderer does not create a material
        // instance.
        var material = renderer.sharedMaterial;
        return $"{renderer.name}, enabled={renderer.enabled}, forceOff={renderer.forceRenderingOff}, active={renderer.gameObject.activeInHierarchy}, layer={renderer.gameObject.layer}, mats={(renderer.sharedMaterials != null ? renderer.sharedMaterials.Length : 0)}, mat={(material != null ? material.name : "<null>")}, shader={(material != null && material.shader != null ? material.shader.name : "<null>")}, tex={GetPrimaryTextureName(material)}, color={GetPrimaryColorName(material)}, cull={GetCullName(material)}";
    }

    private static string GetPrimaryTextureName(Material material)
    {
        if (material == null)
        {
            return "<null>";
        }

        // The names are tried in order. The first property that holds a non-null texture is
        // reported as "property:textureName".
        string[] candidates = { "_BaseMap", "_MainTex", "baseColorTexture", "_BaseColorTexture" };
        foreach (var candidate in candidates)
        {
            if (material.HasProperty(candidate))
            {
                var texture = material.GetTexture(candidate);
                if (texture != null)
                {
                    return $"{candidate}:{texture.name}";
                }
            }
        }

        return "<none>";
    }

    private static string GetPrimaryColorName(Material material)
    {
        if (material == null)
        {
            return "<null>";
        }

        // The first existing color property is reported. If reading it throws, the next name is
        // tried.
        string[] candidates = { "_BaseColor", "_Color", "baseColorFactor" };
        foreach (var candidate in candidates)
        {
            if (!material.HasProperty(candidate))
            {
                continue;
            }

            try
            {
                var color = material.GetColor(candidate);
                return $"{candidate}:({color.r:F2},{color.g:F2},{color.b:F2},{color.a:F2})";
            }
            catch
            {
                continue;
            }
        }

        return "<none>";
    }

    private static string GetCullName(Material material)
    {
        if (material == null)
        {
            return "<null>";
        }

        // The cull value is printed as a whole number from the first property that exists and can
        // be read.
        string[] candidates = { "_Cull", "_CullMode" };
        foreach (var candidate in candidates)
        {
            if (!material.HasProperty(candidate))
            {
                continue;
            }

            try
            {
                return $"{candidate}:{material.GetFloat(candidate):F0}";
            }
            catch
            {
                continue;
            }
        }

        return "<none>";
    }
}
