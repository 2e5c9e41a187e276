/*
 * Handles deletion of a generated face expression behind a confirmation popup, sets the orbit
 * parameters of the model preview, and builds missing UI at runtime by cloning existing slider
 * rows. The preview fields (_modelPreviewYaw, pitch, pan, zoom, auto-rotate, face focus) are
 * shared state that RenderGeneratedModelPreview reads after each preview method writes them. The
 * fallback builders depend on each other's output. The yaw row is cloned from the scale row when
 * one exists. The pitch row and the pose-adjustment section are placed relative to the yaw row.
 * Cloned sliders are left without runtime listeners, and BindPoseAdjustmentSection attaches the
 * handlers afterwards.
 */
using System;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Reduces the current expression to its lip-sync base key, then stops with a status message
    /// when there is no face patch, the key is blank, or the entry is built-in. Otherwise it asks
    /// for confirmation. It returns true when the popup is shown, which only means the deletion is
    /// pending. If no popup could be shown, it returns the result of an immediate deletion.
    /// </summary>
    private async UniTask<bool> DeleteSelectedExpressionAsync()
    {
        RM_FacePatchController currentFacePatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (currentFacePatch == null)
        {
            SetStatus(RM_Loc.T("削除する生成済み表情がありません。"), RM_Loc.T("削除不可"));
            return false;
        }

        // The current key may name a mouth-shape variant. Resolving it to the base key targets the
        // whole family, which the confirmation text describes as the expression plus its
        // closed/A/I/U/E/O mouth shapes.
        string baseKey = currentFacePatch.ResolveLipSyncBaseExpressionKey(currentFacePatch.CurrentExpressionKey);
        if (string.IsNullOrWhiteSpace(baseKey))
        {
            SetStatus(RM_Loc.T("削除する生成済み表情がありません。"), RM_Loc.T("削除不可"));
            return false;
        }

        // A null entry does not block deletion. Only a found entry flagged isBuiltIn does.
        RM_FaceExpressionEntry entry = ResolveGeneratedExpressionEntry(currentFacePatch, baseKey);
        if (entry != null && entry.isBuiltIn)
        {
            SetStatus(RM_Loc.T("標準表情は削除できません。"), RM_Loc.T("削除不可"));
            return false;
        }

        // With no entry, or an entry with a blank label, the base key is shown instead: for
        // example, a null entry and baseKey "smile" give the label "smile".
        string label = entry != null && !string.IsNullOrWhiteSpace(entry.label) ? entry.label : baseKey;
        bool choiceShown = Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("表情を削除しますか？"),
            RM_Loc.T("「{0}」と閉じ/A/I/U/E/Oの口形差分を削除します。この操作は取り消せません。", label),
            RM_Loc.T("削除確認"),
            RM_Loc.T("削除する"),
            () =>
            {
                // The popup callback cannot await, so the returned bool is dropped. Status,
                // progress and the list refresh are all handled inside the confirmed method.
                DeleteSelectedExpressionConfirmedAsync(baseKey).Forget();
            },
            RM_Loc.T("キャンセル"),
            () => SetStatus(RM_Loc.T("表情の削除をキャンセルしました。"), RM_Loc.T("キャンセル")));
        // When ShowChoiceGlobal reports that no popup appeared, the deletion runs at once without
        // asking, and its result becomes this method's result.
        if (!choiceShown)
        {
            return await DeleteSelectedExpressionConfirmedAsync(baseKey);
        }

        SetStatus(RM_Loc.T("表情削除の確認を表示しました。"), RM_Loc.T("確認待ち"));
        return true;
    }

    /// <summary>
    /// Reads the face patch again instead of reusing the caller's reference. The popup may be
    /// answered later, and this way the patch that is current at that moment is used.
    /// </summary>
    private async UniTask<bool> DeleteSelectedExpressionConfirmedAsync(string baseKey)
    {
        RM_FacePatchController currentFacePatch = generationController != null ? generationController.CurrentFacePatch : null;
        if (currentFacePatch == null || string.IsNullOrWhiteSpace(baseKey))
        {
            SetStatus(RM_Loc.T("削除する生成済み表情がありません。"), RM_Loc.T("削除不可"));
            return false;
        }

        // The deletion is cancelled if this component is destroyed while it is in progress.
        bool deleted = await currentFacePatch.DeleteExpressionAsync(baseKey, this.GetCancellationTokenOnDestroy());
        // The remembered selection is cleared only after a successful delete and only when it
        // matches the base key, ignoring case. In every other case it stays as it was.
        if (deleted && string.Equals(_selectedGeneratedExpressionKey, baseKey, StringComparison.OrdinalIgnoreCase))
        {
            _selectedGeneratedExpressionKey = string.Empty;
        }

        SetStatus(deleted ? RM_Loc.T("選択中の生成済み表情を削除しました。") : RM_Loc.T("削除できませんでした。"), deleted ? RM_Loc.T("削除完了") : RM_Loc.T("削除不可"));
        // The progress value differs by outcome: one value after a successful delete and another
        // after a failed one.
        SetProgressPercent(deleted ? 34 : 35);
        if (deleted)
        {
            // The preview is rebuilt only when something was deleted, but the expression list
            // state is refreshed in both cases.
            ShowExpressionModelPreview(_previewedCharacterRoot, true, false);
        }
        RefreshExpressionListState();
        return deleted;
    }
    /// <summary>
    /// Puts the camera at yaw 180 and pitch 0, with no pan, zoom 1, auto-rotate off and face focus
    /// off. It renders even when no character root exists, and the status text depends on whether a
    /// root is present.
    /// </summary>
    public void ShowPreviewFront()
    {
        _modelPreviewYaw = 180f;
        _modelPreviewPitch = 0f;
        _modelPreviewPan = Vector3.zero;
        _modelPreviewZoom = 1f;
        _modelPreviewAutoRotate = false;
        _modelPreviewFocusFace = false;
        RenderGeneratedModelPreview(_previewedCharacterRoot, false);
        SetPreviewState(_previewedCharacterRoot != null ? RM_Loc.T("正面プレビューを表示中。") : RM_Loc.T("生成後に正面プレビューを表示できます。"));
    }

    /// <summary>
    /// Same reset as ShowPreviewFront, except that the yaw comes from ModelPreviewSideYaw.
    /// </summary>
    public void ShowPreviewSide()
    {
        _modelPreviewYaw = ModelPreviewSideYaw;
        _modelPreviewPitch = 0f;
        _modelPreviewPan = Vector3.zero;
        _modelPreviewZoom = 1f;
        _modelPreviewAutoRotate = false;
        _modelPreviewFocusFace = false;
        RenderGeneratedModelPreview(_previewedCharacterRoot, false);
        SetPreviewState(_previewedCharacterRoot != null ? RM_Loc.T("横プレビューを表示中。") : RM_Loc.T("生成後に横プレビューを表示できます。"));
    }

    /// <summary>
    /// Only flips the auto-rotate flag and keeps the current face-focus setting. Without a
    /// previewed character, nothing is rendered and only the status text explains why.
    /// </summary>
    public void TogglePreviewRotate()
    {
        _modelPreviewAutoRotate = !_modelPreviewAutoRotate;
        if (_previewedCharacterRoot != null)
        {
            RenderGeneratedModelPreview(_previewedCharacterRoot, _modelPreviewFocusFace);
        }

        SetPreviewState(_previewedCharacterRoot != null
            ? (_modelPreviewAutoRotate ? RM_Loc.T("回転プレビュー中。") : RM_Loc.T("回転プレビューを停止しました。"))
            : RM_Loc.T("生成後に回転プレビューを使用できます。"));
    }

    /// <summary>
    /// Unlike ShowPreviewFront, this keeps _modelPreviewFocusFace unchanged and renders only when a
    /// character root exists.
    /// </summary>
    public void ResetModelPreviewView()
    {
        _modelPreviewYaw = 180f;
        _modelPreviewPitch = 0f;
        _modelPreviewPan = Vector3.zero;
        _modelPreviewZoom = 1f;
        _modelPreviewAutoRotate = false;
        if (_previewedCharacterRoot != null)
        {
            RenderGeneratedModelPreview(_previewedCharacterRoot, _modelPreviewFocusFace);
        }

        SetPreviewState(_previewedCharacterRoot != null ? RM_Loc.T("プレビュー視点を初期位置に戻しました。") : RM_Loc.T("生成後にプレビュー操作を使用できます。"));
    }
    /// <summary>
    /// Used only when no scale slider is assigned. It clones the whole row that contains the
    /// horizontal-offset slider, so it needs that slider's parent row and the row's own parent. The
    /// clone is placed directly after the source row.
    /// </summary>
    private void EnsureStreamingScaleSliderFallback()
    {
        if (streamingScaleSlider != null || streamingHorizontalOffsetSlider == null)
        {
            return;
        }

        Transform sourceRow = streamingHorizontalOffsetSlider.transform.parent;
        if (sourceRow == null || sourceRow.parent == null)
        {
            return;
        }

        GameObject cloned = Instantiate(sourceRow.gameObject, sourceRow.parent);
        cloned.name = "SliderRow_拡大";
        cloned.transform.SetSiblingIndex(sourceRow.GetSiblingIndex() + 1);

        streamingScaleSlider = cloned.GetComponentInChildren<Slider>(true);
        if (streamingScaleSlider != null)
        {
            streamingScaleSlider.name = "StreamingScaleSlider";
            // The clone is left unbound here. RemoveAllListeners drops only listeners added in
            // code; persistent listeners set in the inspector are not affected.
            streamingScaleSlider.onValueChanged.RemoveAllListeners();
            // The range runs from StreamingScaleMin to 3, with a neutral start value of 1 that
            // matches the value text "1" set below.
            streamingScaleSlider.minValue = StreamingScaleMin;
            streamingScaleSlider.maxValue = 3f;
            streamingScaleSlider.wholeNumbers = false;
            streamingScaleSlider.value = 1f;
        }

        // Texts are matched by order in the clone: the first TMP_Text becomes the label and the
        // second becomes the value display. A template with its texts in a different order would
        // swap these roles.
        TMP_Text[] texts = cloned.GetComponentsInChildren<TMP_Text>(true);
        if (texts.Length > 0)
        {
            texts[0].text = RM_Loc.T("拡大");
        }
        if (texts.Length > 1)
        {
            streamingScaleValueText = texts[1];
            streamingScaleValueText.name = "StreamingScaleValueText";
            streamingScaleValueText.text = "1";
        }
    }

    /// <summary>
    /// The template row is the scale row if one exists, otherwise the horizontal-offset row.
    /// Calling this after the scale fallback therefore puts the yaw row right after the scale row.
    /// </summary>
    private void EnsureStreamingYawSliderFallback()
    {
        if (streamingYawSlider != null)
        {
            return;
        }

        Slider sourceSlider = streamingScaleSlider != null ? streamingScaleSlider : streamingHorizontalOffsetSlider;
        if (sourceSlider == null)
        {
            return;
        }

        Transform sourceRow = sourceSlider.transform.parent;
        if (sourceRow == null || sourceRow.parent == null)
        {
            return;
        }

        GameObject cloned = Instantiate(sourceRow.gameObject, sourceRow.parent);
        cloned.name = "SliderRow_kaiten";
        cloned.transform.SetSiblingIndex(sourceRow.GetSiblingIndex() + 1);

        streamingYawSlider = cloned.GetComponentInChildren<Slider>(true);
        if (streamingYawSlider != null)
        {
            streamingYawSlider.name = "StreamingYawSlider";
            streamingYawSlider.onValueChanged.RemoveAllListeners();
            streamingYawSlider.minValue = StreamingYawMin;
            streamingYawSlider.maxValue = 180f;
            streamingYawSlider.wholeNumbers = false;
            // The yaw range is StreamingYawMin to 180, and the slider starts at 0 to match the
            // value text "0".
            streamingYawSlider.value = 0f;
        }

        TMP_Text[] texts = cloned.GetComponentsInChildren<TMP_Text>(true);
        if (texts.Length > 0)
        {
            texts[0].text = RM_Loc.T("回転");
        }
        if (texts.Length > 1)
        {
            streamingYawValueText = texts[1];
            streamingYawValueText.name = "StreamingYawValueText";
            streamingYawValueText.text = "0";
        }
    }

    /// <summary>
    /// Keeps the pitch row directly after the yaw row, under the same parent. There are three
    /// cases. A pitch row already under that parent is only reordered. A pitch row elsewhere is
    /// moved there. With no pitch slider at all, a new row is cloned from the yaw row. Without a
    /// yaw slider and its row, nothing happens.
    /// </summary>
    private void EnsurePitchSliderOutsidePoseSection()
    {
        if (streamingYawSlider == null || streamingYawSlider.transform.parent == null)
        {
            return;
        }

        Transform yawRow = streamingYawSlider.transform.parent;
        Transform sectionParent = yawRow.parent;
        if (sectionParent == null)
        {
            return;
        }

        if (streamingPitchSlider != null && streamingPitchSlider.transform.parent != null)
        {
            Transform pitchRow = streamingPitchSlider.transform.parent;
            if (pitchRow.parent == sectionParent)
            {
                pitchRow.SetSiblingIndex(yawRow.GetSiblingIndex() + 1);
                return;
            }

            // worldPositionStays is false, so the row keeps its local layout values and the
            // parent's layout places it.
            pitchRow.SetParent(sectionParent, false);
            pitchRow.SetSiblingIndex(yawRow.GetSiblingIndex() + 1);
            EnsurePoseRowLayoutHeights(streamingPitchSlider);
            return;
        }

        // CreatePoseSliderRowFromTemplate appends the clone as the last child, which is why it is
        // moved next to the yaw row afterwards.
        streamingPitchSlider = CreatePoseSliderRowFromTemplate(yawRow, sectionParent, "SliderRow_kaitenX", RM_Loc.T("回転(X)"), StreamingPitchMin, StreamingPitchMax, out streamingPitchValueText);
        if (streamingPitchSlider != null && streamingPitchSlider.transform.parent != null)
        {
            streamingPitchSlider.transform.parent.SetSiblingIndex(yawRow.GetSiblingIndex() + 1);
            EnsurePoseRowLayoutHeights(streamingPitchSlider);
        }
    }

    /// <summary>
    /// An existing section is reused only if it has a ScrollRect, a toggle with an "Arrow" child,
    /// and one slider per entry in ArmPoseSliderLabels. If any check fails, the section is
    /// destroyed and rebuilt. Unity's Destroy takes effect at the end of the frame, so the old
    /// objects briefly remain in the hierarchy.
    /// </summary>
    private void EnsurePoseAdjustmentSectionFallback()
    {
        if (poseAdjustmentSectionRoot != null)
        {
            bool hasScrollRect = poseAdjustmentSectionRoot.GetComponentInChildren<ScrollRect>(true) != null;
            bool hasStandardToggle = poseAdjustmentToggleButton != null && poseAdjustmentToggleButton.transform.Find("Arrow") != null;
            bool hasArmSliders = armPoseSliders.Count == ArmPoseSliderLabels.Length;
            if (hasScrollRect && hasStandardToggle && hasArmSliders)
            {
                return;
            }

            Destroy(poseAdjustmentSectionRoot);
            poseAdjustmentSectionRoot = null;
            // A toggle that already has an Arrow child is kept. Only a toggle without one is
            // destroyed and recreated below.
            if (poseAdjustmentToggleButton != null && !hasStandardToggle)
            {
                Destroy(poseAdjustmentToggleButton.gameObject);
                poseAdjustmentToggleButton = null;
            }

            armPoseSliders.Clear();
            armPoseValueTexts.Clear();
        }

        // The anchor is chosen in priority order: yaw, then scale, then horizontal offset. Its row
        // is both the insertion point and the template for every pose row.
        Slider anchorSlider = streamingYawSlider != null ? streamingYawSlider :
            streamingScaleSlider != null ? streamingScaleSlider : streamingHorizontalOffsetSlider;
        if (anchorSlider == null)
        {
            return;
        }

        Transform anchorRow = anchorSlider.transform.parent;
        if (anchorRow == null || anchorRow.parent == null)
        {
            return;
        }

        Transform presetRoot = anchorRow.parent;
        // The toggle button is placed right after the anchor row, and the section goes after the
        // toggle.
        int insertIndex = anchorRow.GetSiblingIndex() + 1;

        // When no label is assigned, the child named "PresetLabel" is looked up by name and then
        // relabelled.
        if (streamingPresetLabelText == null)
        {
            Transform presetLabel = presetRoot.Find("PresetLabel");
            if (presetLabel != null)
            {
                streamingPresetLabelText = presetLabel.GetComponent<TMP_Text>();
            }
        }
        if (streamingPresetLabelText != null)
        {
            streamingPresetLabelText.text = RM_Loc.T("背景プリセット");
        }

        // The toggle is made from a copy of the save-offset button with its icon removed. Its
        // first text becomes the left-aligned caption, and a copy of that text becomes the "Arrow"
        // child. That child is what the reuse check above looks for on a later call.
        if (poseAdjustmentToggleButton == null && streamingSaveOffsetButton != null)
        {
            GameObject toggleObject = Instantiate(streamingSaveOffsetButton.gameObject, presetRoot);
            toggleObject.name = "PoseAdjustmentToggleButton";
            toggleObject.transform.SetSiblingIndex(insertIndex);

            Transform icon = toggleObject.transform.Find("LabelIcon");
            if (icon != null)
            {
                Destroy(icon.gameObject);
            }

            TMP_Text[] labels = toggleObject.GetComponentsInChildren<TMP_Text>(true);
            if (labels.Length > 0 && labels[0] != null)
            {
                TMP_Text primary = labels[0];
                primary.text = RM_Loc.T("ポーズ微調整");
                primary.alignment = TextAlignmentOptions.Left;
                LayoutElement primaryLayout = primary.GetComponent<LayoutElement>();
                if (primaryLayout != null)
                {
                    primaryLayout.flexibleWidth = 1f;
                }

                // The arrow copy inherits the caption's text and layout. It then gets right
                // alignment, the foldout font size and a fixed preferred width with no flexible
                // width, so it stays narrow at the right edge.
                GameObject arrowObject = Instantiate(primary.gameObject, toggleObject.transform);
                arrowObject.name = "Arrow";
                TMP_Text arrow = arrowObject.GetComponent<TMP_Text>();
                arrow.alignment = TextAlignmentOptions.Right;
                arrow.fontSize = FoldoutIndicatorFontSize;
                LayoutElement arrowLayout = arrowObject.GetComponent<LayoutElement>();
                if (arrowLayout != null)
                {
                    arrowLayout.minWidth = 0f;
                    arrowLayout.preferredWidth = FoldoutIndicatorWidth;
                    arrowLayout.flexibleWidth = 0f;
                }
            }

            poseAdjustmentToggleButton = toggleObject.GetComponent<Button>();
            if (poseAdjustmentToggleButton != null)
            {
                poseAdjustmentToggleButton.onClick.RemoveAllListeners();
            }

            // insertIndex is increased only when a toggle was created here, so the section lands
            // after that new toggle.
            insertIndex++;
        }

        // The built hierarchy is: section (LayoutElement) > Scroll (ScrollRect) > viewport (clear
        // Image plus RectMask2D) > Content (VerticalLayoutGroup plus ContentSizeFitter).
        GameObject sectionObject = new GameObject("PoseAdjustmentSection", typeof(RectTransform), typeof(LayoutElement));
        sectionObject.transform.SetParent(presetRoot, false);
        sectionObject.transform.SetSiblingIndex(insertIndex);

        LayoutElement sectionLayout = sectionObject.GetComponent<LayoutElement>();
        sectionLayout.preferredHeight = PoseAdjustmentScrollPreferredHeight;
        sectionLayout.minHeight = PoseAdjustmentScrollMinHeight;
        sectionLayout.flexibleHeight = 1f;
        sectionLayout.flexibleWidth = 1f;

        poseAdjustmentSectionRoot = sectionObject;

        GameObject scrollObject = new GameObject("Scroll", typeof(RectTransform), typeof(ScrollRect));
        scrollObject.transform.SetParent(sectionObject.transform, false);
        RectTransform scrollRect = scrollObject.GetComponent<RectTransform>();
        StretchRectToParent(scrollRect);

        GameObject viewportObject = new GameObject(StreamingPresetViewportName, typeof(RectTransform), typeof(Image), typeof(RectMask2D));
        viewportObject.transform.SetParent(scrollObject.transform, false);
        RectTransform viewportRect = viewportObject.GetComponent<RectTransform>();
        StretchRectToParent(viewportRect);
        // The right edge is pulled in by 14 units, leaving a strip for the vertical scrollbar.
        viewportRect.offsetMax = new Vector2(-14f, 0f);

        Image viewportImage = viewportObject.GetComponent<Image>();
        // The image is fully transparent but still a raycast target. This lets drags on empty
        // space inside the viewport reach the ScrollRect.
        viewportImage.color = new Color(0f, 0f, 0f, 0f);
        viewportImage.raycastTarget = true;

        GameObject contentObject = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        contentObject.transform.SetParent(viewportObject.transform, false);
        RectTransform contentRect = contentObject.GetComponent<RectTransform>();
        // Content is anchored and pivoted at the top edge. As the size fitter grows it to its
        // preferred height, it extends downward from the top of the viewport.
        contentRect.anchorMin = new Vector2(0f, 1f);
        contentRect.anchorMax = new Vector2(1f, 1f);
        contentRect.pivot = new Vector2(0.5f, 1f);
        contentRect.anchoredPosition = Vector2.zero;

        VerticalLayoutGroup contentLayout = contentObject.GetComponent<VerticalLayoutGroup>();
        contentLayout.spacing = 11f;
        contentLayout.childControlWidth = true;
        contentLayout.childControlHeight = true;
        contentLayout.childForceExpandWidth = true;
        contentLayout.childForceExpandHeight = false;

        ContentSizeFitter contentFitter = contentObject.GetComponent<ContentSizeFitter>();
        contentFitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        ScrollRect scroll = scrollObject.GetComponent<ScrollRect>();
        scroll.viewport = viewportRect;
        scroll.content = contentRect;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 24f;
        scroll.verticalScrollbar = CreateRuntimeVerticalScrollbar(scrollObject.transform);
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        scroll.verticalScrollbarSpacing = 2f;

        _poseAdjustmentContentRect = contentRect;

        armPoseSliders.Clear();
        armPoseValueTexts.Clear();
        // The last three labels use the head range and all earlier ones use the arm range. For
        // example, with 10 labels, indices 7 to 9 are head rows, and the rows are named
        // SliderRow_arm_00 through SliderRow_arm_09.
        for (int i = 0; i < ArmPoseSliderLabels.Length; i++)
        {
            bool isHeadSlider = i >= ArmPoseSliderLabels.Length - 3;
            float rowMin = isHeadSlider ? HeadPoseOffsetMin : ArmPoseOffsetMin;
            float rowMax = isHeadSlider ? HeadPoseOffsetMax : ArmPoseOffsetMax;
            Slider row = CreatePoseSliderRowFromTemplate(anchorRow, contentObject.transform, $"SliderRow_arm_{i:00}", ArmPoseSliderLabels[i], rowMin, rowMax, out TMP_Text rowValueText);
            // A null slider is still added, which keeps both lists index-aligned with
            // ArmPoseSliderLabels and keeps the count check at the top satisfied.
            armPoseSliders.Add(row);
            armPoseValueTexts.Add(rowValueText);
        }
        for (int i = 0; i < armPoseSliders.Count; i++)
        {
            EnsurePoseRowLayoutHeights(armPoseSliders[i]);
        }

        // The section starts collapsed, and the toggle label is then updated to match that state.
        sectionObject.SetActive(false);
        UpdatePoseAdjustmentToggleLabel();
    }

    /// <summary>
    /// Fills in only heights that are zero or negative. Heights already set on the row, or on its
    /// "LabelRow" child (default 20), are kept.
    /// </summary>
    private static void EnsurePoseRowLayoutHeights(Slider slider)
    {
        if (slider == null)
        {
            return;
        }

        Transform row = slider.transform.parent;
        if (row == null)
        {
            return;
        }

        LayoutElement rowLayout = row.GetComponent<LayoutElement>();
        if (rowLayout != null && rowLayout.preferredHeight <= 0f)
        {
            rowLayout.preferredHeight = StreamingPresetPickerRowHeight;
        }

        Transform labelRow = row.Find("LabelRow");
        LayoutElement labelRowLayout = labelRow != null ? labelRow.GetComponent<LayoutElement>() : null;
        if (labelRowLayout != null && labelRowLayout.preferredHeight <= 0f)
        {
            labelRowLayout.preferredHeight = 20f;
        }
    }

    private static void StretchRectToParent(RectTransform rect)
    {
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Prefers the canvas above this component and falls back to the first canvas found in the
    /// scene. Text auto-sizing, button labels and paste helpers are then applied to that canvas's
    /// whole hierarchy.
    /// </summary>
    private void ApplyTextAutoSizeToCanvas()
    {
        Canvas canvas = GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            canvas = UnityEngine.Object.FindFirstObjectByType<Canvas>();
        }

        if (canvas == null)
        {
            return;
        }

        RM_UiTextAutoSize.ApplyRecursively(canvas.gameObject, 0.5f, 8f);
        RM_UiTextAutoSize.ApplyButtonLabelsRecursively(canvas.gameObject);
        ConfigurePasteHelpers(canvas.gameObject);
    }

    /// <summary>
    /// Attaches paste handling to every input in the hierarchy. It then gives each of the listed
    /// fields a paste button in the label directly before it, using the round-rect sprite found
    /// under this transform.
    /// </summary>
    private void ConfigurePasteHelpers(GameObject rootCanvasObject)
    {
        if (rootCanvasObject != null)
        {
            RM_TmpInputPasteHelper.AttachToAllInHierarchy(rootCanvasObject, (_, outcome) => HandleInputPasteOutcome(outcome));
        }

        Sprite roundRect = FindRuntimeRoundRectSprite(transform);
        AttachPasteButtonToPreviousSiblingLabel(characterFeaturePromptInput, roundRect);
        AttachPasteButtonToPreviousSiblingLabel(expressionPromptInput, roundRect);
        AttachPasteButtonToPreviousSiblingLabel(streamingVideoUsageTextInput, roundRect);
        AttachPasteButtonToPreviousSiblingLabel(streamingVideoPromptInput, roundRect);
        AttachPasteButtonToPreviousSiblingLabel(_backgroundPromptInput, roundRect);
    }

    /// <summary>
    /// A header button is added only when the sibling immediately before the field is a TMP_Text. A
    /// field that is the first child never gets one.
    /// </summary>
    private void AttachPasteButtonToPreviousSiblingLabel(TMP_InputField field, Sprite roundRect)
    {
        if (field == null)
        {
            return;
        }

        RM_TmpInputPasteHelper.Attach(field, HandleInputPasteOutcome);
        Transform parent = field.transform.parent;
        if (parent == null)
        {
            return;
        }

        int fieldIndex = field.transform.GetSiblingIndex();
        if (fieldIndex <= 0)
        {
            return;
        }

        RectTransform previous = parent.GetChild(fieldIndex - 1) as RectTransform;
        if (previous != null && previous.GetComponent<TMP_Text>() != null)
        {
            RM_TmpInputPasteHelper.AttachHeaderPasteButton(field, previous, roundRect, HandleInputPasteOutcome);
        }
    }

    /// <summary>
    /// Statuses other than the three handled here produce no status message.
    /// </summary>
    private void HandleInputPasteOutcome(RM_TmpInputPasteHelper.PasteOutcome outcome)
    {
        switch (outcome.Status)
        {
            case RM_TmpInputPasteHelper.PasteStatus.Pasted:
                SetStatus(RM_Loc.T("クリップボードから貼り付けました。"), RM_Loc.T("貼り付け"));
                break;
            case RM_TmpInputPasteHelper.PasteStatus.Truncated:
                SetStatus(RM_Loc.T("文字数上限（{0}文字）のため末尾を省略して貼り付けました。", outcome.CharacterLimit), RM_Loc.T("文字数上限"));
                break;
            case RM_TmpInputPasteHelper.PasteStatus.EmptyClipboard:
                SetStatus(RM_Loc.T("クリップボードにテキストがありません。"), RM_Loc.T("貼り付け不可"));
                break;
        }
    }

    /// <summary>
    /// The clone is appended as the last child of parent, with its range set and its value reset to
    /// 0. The label and value are first looked up as LabelRow/Label and LabelRow/Value, and any
    /// missing one falls back to text order. Both the returned slider and valueText may be null.
    /// </summary>
    private Slider CreatePoseSliderRowFromTemplate(Transform templateRow, Transform parent, string rowName, string label, float minValue, float maxValue, out TMP_Text valueText)
    {
        GameObject cloned = Instantiate(templateRow.gameObject, parent);
        cloned.name = rowName;

        Slider slider = cloned.GetComponentInChildren<Slider>(true);
        if (slider != null)
        {
            slider.onValueChanged.RemoveAllListeners();
            slider.minValue = minValue;
            slider.maxValue = maxValue;
            slider.wholeNumbers = false;
            slider.value = 0f;
        }

        TMP_Text labelText = FindPoseRowText(cloned.transform, "Label");
        valueText = FindPoseRowText(cloned.transform, "Value");
        if (labelText == null || valueText == null)
        {
            TMP_Text[] texts = cloned.GetComponentsInChildren<TMP_Text>(true);
            if (labelText == null && texts.Length > 0) labelText = texts[0];
            if (valueText == null && texts.Length > 1) valueText = texts[1];
        }

        if (labelText != null)
        {
            // The text search includes inactive objects, so a text hidden in the template is
            // forced active and enabled before it is given its caption.
            labelText.gameObject.SetActive(true);
            labelText.enabled = true;
            labelText.text = label;
        }
        if (valueText != null)
        {
            valueText.gameObject.SetActive(true);
            valueText.enabled = true;
            valueText.text = "0";
        }

        return slider;
    }

    private static TMP_Text FindPoseRowText(Transform row, string childName)
    {
        Transform labelRow = row.Find("LabelRow");
        Transform target = labelRow != null ? labelRow.Find(childName) : null;
        return target != null ? target.GetComponent<TMP_Text>() : null;
    }

    /// <summary>
    /// Attaches the pitch handler, one listener per pose slider and the toggle click handler.
    /// _armPoseSliderListeners stays index-aligned with armPoseSliders, holding null for missing
    /// sliders.
    /// </summary>
    private void BindPoseAdjustmentSection()
    {
        if (streamingPitchSlider != null)
        {
            streamingPitchSlider.onValueChanged.AddListener(HandleStreamingPitchChanged);
        }

        _armPoseSliderListeners.Clear();
        for (int i = 0; i < armPoseSliders.Count; i++)
        {
            Slider slider = armPoseSliders[i];
            if (slider == null)
            {
                _armPoseSliderListeners.Add(null);
                continue;
            }

            // Copies the loop index into a local so each lambda captures its own value. A lambda
            // capturing i directly would see the final count when it runs.
            int index = i;
            UnityEngine.Events.UnityAction<float> listener = value => HandleArmPoseSliderChanged(index, value);
            _armPoseSliderListeners.Add(listener);
            slider.onValueChanged.AddListener(listener);
        }

        if (poseAdjustmentToggleButton != null)
        {
            poseAdjustmentToggleButton.onClick.AddListener(HandlePoseAdjustmentToggleClicked);
            UpdatePoseAdjustmentToggleLabel();
        }
    }
}
