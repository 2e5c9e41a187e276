/*
 * Builds the runtime UI for this controller: small buttons, text labels, horizontally scrolling
 * thumbnail strips, and the sizing of the streaming-video delete-confirm window.
 * EnsureGeneratedInputHistoryRow and EnsureSavedModelHistoryRow look up a card under the
 * generation-phase hierarchy by exact name. If the card already holds a strip, they re-link the
 * cached label and content fields and return. Otherwise they create a label and a strip, shrink
 * the card's main surface to make room, and rebuild the row. RebuildGeneratedInputHistoryRow
 * clears the strip, reloads the saved input history, sorts it and adds one clickable thumbnail
 * tile per entry. Created widgets take their font from the status texts and their rounded sprite
 * from the nearest ancestor Image.
 */
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed partial class RM_VtuberModelCreateController : MonoBehaviour
{
    /// <summary>
    /// Sizes the parent of the message text, treated as the window body, to fit the message. For
    /// example, on a 1920-wide canvas maxWidth = Clamp(1872, 360, 680) = 680 and the text may wrap
    /// at 636. If the text prefers 300 wide, the window is Clamp(356, 360, 680) = 360 wide.
    /// </summary>
    private void AdjustStreamingVideoDeleteConfirmWindowSize(string message)
    {
        if (streamingVideoDeleteConfirmMessageText == null)
            return;

        var messageRect = streamingVideoDeleteConfirmMessageText.transform.parent as RectTransform;
        if (messageRect == null)
            return;

        // Measures against the canvas above the window root, or against this object's root when
        // the window root is missing. 760 is used when no rect or a zero width is found, which
        // gives maxWidth 680.
        var parentCanvasRect = streamingVideoDeleteConfirmWindowRoot != null
            ? streamingVideoDeleteConfirmWindowRoot.GetComponentInParent<Canvas>()?.transform as RectTransform
            : transform.root as RectTransform;
        var screenMaxWidth = parentCanvasRect != null && parentCanvasRect.rect.width > 0f
            ? parentCanvasRect.rect.width
            : 760f;
        var maxWidth = Mathf.Clamp(screenMaxWidth - 48f, 360f, 680f);
        var minWidth = Mathf.Min(360f, maxWidth);
        const float horizontalPadding = 44f;
        var messageMaxWidth = Mathf.Max(220f, maxWidth - horizontalPadding);
        // The text is measured twice. The first pass at the widest allowed width picks the window
        // width. The second pass at the final, possibly narrower text width gets the height,
        // because narrower wrapping can add lines.
        var preferredSize = streamingVideoDeleteConfirmMessageText.GetPreferredValues(message, messageMaxWidth, 500f);
        var windowWidth = Mathf.Clamp(preferredSize.x + horizontalPadding + 12f, minWidth, maxWidth);
        var textWidth = Mathf.Max(220f, windowWidth - horizontalPadding);
        // Text height keeps an 8-unit margin and stays in 40–120. The window adds 100 and clamps
        // to 150–240, so a 60-high text gives a 160-high window.
        var textHeight = Mathf.Clamp(streamingVideoDeleteConfirmMessageText.GetPreferredValues(message, textWidth, 500f).y + 8f, 40f, 120f);
        var messageLayout = streamingVideoDeleteConfirmMessageText.GetComponent<LayoutElement>();
        if (messageLayout != null)
            messageLayout.preferredHeight = textHeight;
        messageRect.sizeDelta = new Vector2(windowWidth, Mathf.Clamp(textHeight + 100f, 150f, 240f));
        // Forces the layout to apply the new size right away instead of on a later layout pass.
        LayoutRebuilder.ForceRebuildLayoutImmediate(messageRect);
    }

    /// <summary>
    /// Each listener is removed before it is added, so calling this more than once leaves a single
    /// handler per button. The window also starts hidden.
    /// </summary>
    private void BindStreamingVideoDeleteConfirm()
    {
        if (streamingVideoDeleteConfirmButton != null)
        {
            streamingVideoDeleteConfirmButton.onClick.RemoveListener(ConfirmStreamingVideoDelete);
            streamingVideoDeleteConfirmButton.onClick.AddListener(ConfirmStreamingVideoDelete);
        }

        if (streamingVideoDeleteCancelButton != null)
        {
            streamingVideoDeleteCancelButton.onClick.RemoveListener(HideStreamingVideoDeleteConfirm);
            streamingVideoDeleteCancelButton.onClick.AddListener(HideStreamingVideoDeleteConfirm);
        }

        if (streamingVideoDeleteConfirmWindowRoot != null)
            streamingVideoDeleteConfirmWindowRoot.SetActive(false);
    }

    /// <summary>
    /// Mirrors BindStreamingVideoDeleteConfirm and removes only the two handlers it added.
    /// </summary>
    private void UnbindStreamingVideoDeleteConfirm()
    {
        if (streamingVideoDeleteConfirmButton != null)
            streamingVideoDeleteConfirmButton.onClick.RemoveListener(ConfirmStreamingVideoDelete);
        if (streamingVideoDeleteCancelButton != null)
            streamingVideoDeleteCancelButton.onClick.RemoveListener(HideStreamingVideoDeleteConfirm);
    }

    private Button CreateRuntimeSmallButton(
        string name,
        string label,
        Transform parent,
        Color backgroundColor,
        Color textColor,
        Action onClick,
        float width = 88f,
        float height = 36f)
    {
        // Height is raised to at least what ResolveButtonLabelBoxHeight returns for the runtime
        // font at size 16, even when the caller passes a smaller height.
        height = Mathf.Max(height, RM_UiTextAutoSize.ResolveButtonLabelBoxHeight(ResolveRuntimeFont(), 16f));
        var buttonObject = new GameObject(
            name,
            typeof(RectTransform),
            typeof(Image),
            typeof(Button),
            typeof(LayoutElement));
        buttonObject.transform.SetParent(parent, false);

        var layout = buttonObject.GetComponent<LayoutElement>();
        layout.preferredWidth = width;
        layout.preferredHeight = height;

        var rect = buttonObject.GetComponent<RectTransform>();
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

        var background = buttonObject.GetComponent<Image>();
        // Borrows the sprite of the first Image on the parent or its ancestors. Sliced mode is
        // used only when such a sprite exists.
        background.sprite = FindRuntimeRoundRectSprite(parent);
        background.type = background.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        background.color = backgroundColor;
        // The 13-point bold label is stretched over the whole button and centred. It does not take
        // raycasts, so clicks reach the button's background graphic.
        var label2 = CreateRuntimeText("Label", buttonObject.transform, label, 13f, textColor, FontStyles.Bold);
        var labelRect = label2.rectTransform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = Vector2.zero;
        labelRect.offsetMax = Vector2.zero;
        label2.alignment = TextAlignmentOptions.Center;
        label2.raycastTarget = false;

        var button = buttonObject.GetComponent<Button>();
        button.targetGraphic = background;
        // Wrapping the callback lets a null onClick be passed and simply do nothing on click.
        button.onClick.AddListener(() => { onClick?.Invoke(); });
        RM_UiTextAutoSize.ApplyButtonLabels(button);
        return button;
    }

    /// <summary>
    /// Returns null when the save-offset button is missing or its target graphic is not an Image.
    /// </summary>
    private Image ResolveFoldoutHeaderStyleSource()
    {
        if (streamingSaveOffsetButton == null)
            return null;
        return streamingSaveOffsetButton.targetGraphic as Image;
    }

    /// <summary>
    /// Prefers statusText's font when it is non-null. Otherwise it returns expressionStatusText's
    /// font, which may itself be null. CreateRuntimeText then keeps the TextMeshPro default font.
    /// </summary>
    private TMP_FontAsset ResolveRuntimeFont()
    {
        if (statusText != null && statusText.font != null)
            return statusText.font;
        if (expressionStatusText != null)
            return expressionStatusText.font;
        return null;
    }

    private TMP_Text CreateRuntimeText(string name, Transform parent, string text, float fontSize, Color color, FontStyles style = FontStyles.Normal)
    {
        var textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        textObject.transform.SetParent(parent, false);
        var label = textObject.GetComponent<TMP_Text>();
        var font = ResolveRuntimeFont();
        if (font != null)
            label.font = font;
        label.fontSize = fontSize;
        label.color = color;
        label.fontStyle = style;
        label.text = text;
        label.raycastTarget = false;
        // Preferred height is the font size plus 7, rounded up: 13 gives 20, 10 gives 17, 14 gives
        // 21.
        textObject.GetComponent<LayoutElement>().preferredHeight = Mathf.Ceil(fontSize + 7f);
        return label;
    }

    /// <summary>
    /// GetComponentInParent checks the context object itself first, then its ancestors, inactive
    /// ones included. It returns null when there is no context or no Image is found.
    /// </summary>
    private Sprite FindRuntimeRoundRectSprite(Transform context = null)
    {
        var image = context != null
            ? context.GetComponentInParent<Image>(true)
            : null;
        return image != null
            ? image.sprite
            : null;
    }

    /// <summary>
    /// Every character that is not a letter or digit becomes '_', so "ab-1 c" becomes "ab_1_c".
    /// Null, empty or whitespace input yields "Item".
    /// </summary>
    private static string SanitizeRuntimeObjectName(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "Item";
        var safe = new string(value.Select(ch => char.IsLetterOrDigit(ch) ? ch : '_').ToArray());
        return string.IsNullOrWhiteSpace(safe) ? "Item" : safe;
    }

    /// <summary>
    /// Null or whitespace input, and text already within maxLength, are returned unchanged.
    /// Otherwise the result is exactly maxLength long: "abcdefghijkl" with 10 becomes "abcdefg...".
    /// Max(0, …) keeps the substring length non-negative when maxLength is below 3.
    /// </summary>
    private static string TruncateRuntimeText(string value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLength)
            return value;
        return value.Substring(0, Mathf.Max(0, maxLength - 3)) + "...";
    }

    /// <summary>
    /// Localizes the text through RM_Loc.T and writes it to the first TextMeshPro label under the
    /// button, inactive ones included. It does nothing for a null button or one without a label.
    /// </summary>
    private static void SetButtonText(Button button, string text)
    {
        var label = button != null ? button.GetComponentInChildren<TMP_Text>(true) : null;
        if (label != null)
            label.text = RM_Loc.T(text);
    }

    /// <summary>
    /// Repeat calls find the strip by name and only re-link the cached fields, without rebuilding.
    /// A full build happens only the first time.
    /// </summary>
    private void EnsureGeneratedInputHistoryRow()
    {
        var inputCard = FindGenerationPhaseTransform("InputImageCard");
        if (inputCard == null)
            return;

        var existing = FindDescendant(inputCard, GeneratedInputHistoryContentName);
        if (existing != null)
        {
            _generatedInputHistoryContent = existing;
            var labelObj = FindDescendant(inputCard, GeneratedInputHistoryLabelName);
            _generatedInputHistoryLabel = labelObj != null ? labelObj.GetComponent<TMP_Text>() : null;
            return;
        }

        var inputButtons = FindDescendant(inputCard, "InputButtons");
        // The label goes just before "InputButtons" when that object is a direct child of the
        // card. Otherwise it goes at the end. The index is read before the label is added.
        var historyInsertIndex = inputButtons != null && inputButtons.parent == inputCard
            ? inputButtons.GetSiblingIndex()
            : inputCard.childCount;

        _generatedInputHistoryLabel = CreateRuntimeText(
            GeneratedInputHistoryLabelName,
            inputCard,
            RM_Loc.T("生成した画像"),
            14f,
            new Color32(37, 113, 101, 255),
            FontStyles.Bold);
        _generatedInputHistoryLabel.textWrappingMode = TextWrappingModes.NoWrap;
        _generatedInputHistoryLabel.overflowMode = TextOverflowModes.Ellipsis;
        SetRuntimePreferredHeight(_generatedInputHistoryLabel.transform, 20f);
        // Example: a card with 4 children and InputButtons at index 2. The label is appended at
        // index 4, then moved to 2, which pushes InputButtons to 3. Without InputButtons the
        // captured index 4 is already the last slot.
        _generatedInputHistoryLabel.transform.SetSiblingIndex(
            Mathf.Clamp(historyInsertIndex, 0, Mathf.Max(0, inputCard.childCount - 1)));

        // Placing the strip right after the label gives the order label, strip, InputButtons.
        _generatedInputHistoryContent = CreateRuntimeHorizontalThumbnailStrip(
            GeneratedInputHistoryScrollName,
            GeneratedInputHistoryContentName,
            inputCard,
            _generatedInputHistoryLabel.transform.GetSiblingIndex() + 1);

        // Makes room for the new row by shrinking the drop zone to
        // InputImageDropZoneHeightWithHistory.
        ShrinkHistoryHostSurface(inputCard, "ImageDropZone", InputImageDropZoneHeightWithHistory);
        RebuildGeneratedInputHistoryRow();
    }

    /// <summary>
    /// Follows the same find-or-create pattern as the input row, but the label and strip are always
    /// appended at the bottom of the preview card.
    /// </summary>
    private void EnsureSavedModelHistoryRow()
    {
        var previewCard = FindGenerationPhaseTransform("ModelPreviewCard");
        if (previewCard == null)
            return;

        var existing = FindDescendant(previewCard, SavedModelHistoryContentName);
        if (existing != null)
        {
            _savedModelHistoryContent = existing;
            var labelObj = FindDescendant(previewCard, SavedModelHistoryLabelName);
            _savedModelHistoryLabel = labelObj != null ? labelObj.GetComponent<TMP_Text>() : null;
            return;
        }

        _savedModelHistoryLabel = CreateRuntimeText(
            SavedModelHistoryLabelName,
            previewCard,
            RM_Loc.T("作成済みの3Dモデル"),
            14f,
            new Color32(37, 113, 101, 255),
            FontStyles.Bold);
        _savedModelHistoryLabel.textWrappingMode = TextWrappingModes.NoWrap;
        _savedModelHistoryLabel.overflowMode = TextOverflowModes.Ellipsis;
        SetRuntimePreferredHeight(_savedModelHistoryLabel.transform, 20f);

        // childCount is read after the label is added, so the strip lands in the last slot, below
        // the label.
        _savedModelHistoryContent = CreateRuntimeHorizontalThumbnailStrip(
            SavedModelHistoryScrollName,
            SavedModelHistoryContentName,
            previewCard,
            previewCard.childCount);

        // Shrinks the preview surface so the card keeps room for the new row.
        ShrinkHistoryHostSurface(previewCard, "PreviewSurface", ModelPreviewSurfaceHeightWithHistory);
        RebuildSavedModelHistoryRow();
    }

    /// <summary>
    /// Always sets the new preferred height and clears minHeight. Children are rescaled only when
    /// the surface actually shrinks from a positive height. For example, 300 shrinking to 200
    /// scales point-anchored children by about 0.667.
    /// </summary>
    private static void ShrinkHistoryHostSurface(Transform card, string surfaceName, float preferredHeight)
    {
        var surface = FindDescendant(card, surfaceName);
        var layout = surface != null ? surface.GetComponent<LayoutElement>() : null;
        if (layout == null)
            return;

        var previousHeight = layout.preferredHeight;
        layout.preferredHeight = preferredHeight;
        layout.minHeight = 0f;

        if (previousHeight <= preferredHeight || previousHeight <= 0f)
            return;

        var scale = preferredHeight / previousHeight;
        ScaleAbsolutePlacedChildren(surface, scale);
    }

    /// <summary>
    /// Returns a UV rect that crops the texture's centre to the box's aspect ratio. A 200x100
    /// texture in a 72x72 box gives a crop width of 0.5 and a Rect of (0.25, 0, 0.5, 1). A 100x200
    /// texture gives (0, 0.25, 1, 0.5). Any non-positive size returns the full rect.
    /// </summary>
    private static Rect BuildCenterCropUvRect(int textureWidth, int textureHeight, float boxWidth, float boxHeight)
    {
        if (textureWidth <= 0 || textureHeight <= 0 || boxWidth <= 0f || boxHeight <= 0f)
            return new Rect(0f, 0f, 1f, 1f);

        var textureAspect = (float)textureWidth / textureHeight;
        var boxAspect = boxWidth / boxHeight;
        if (textureAspect > boxAspect)
        {
            var cropWidth = boxAspect / textureAspect;
            return new Rect((1f - cropWidth) * 0.5f, 0f, cropWidth, 1f);
        }

        var cropHeight = textureAspect / boxAspect;
        return new Rect(0f, (1f - cropHeight) * 0.5f, 1f, cropHeight);
    }

    /// <summary>
    /// Only descendants anchored to a single point on both axes are scaled, since stretched ones
    /// already follow the parent's size. Inactive children are included. The root and TextMeshPro
    /// objects are skipped, so text keeps its size and position.
    /// </summary>
    private static void ScaleAbsolutePlacedChildren(Transform root, float scale)
    {
        foreach (var rect in root.GetComponentsInChildren<RectTransform>(true))
        {
            if (rect == null || rect == root)
                continue;
            if (!Mathf.Approximately(rect.anchorMin.x, rect.anchorMax.x)
                || !Mathf.Approximately(rect.anchorMin.y, rect.anchorMax.y))
                continue;
            if (rect.GetComponent<TMP_Text>() != null)
                continue;

            // Both size and anchored offset are multiplied, so an element keeps its relative place
            // inside the shrunken surface.
            rect.sizeDelta *= scale;
            rect.anchoredPosition *= scale;
        }
    }

    /// <summary>
    /// Searches under generationPhaseRoot, or under this object when that is unset, inactive
    /// objects included. It returns the first exact ordinal name match, or null.
    /// </summary>
    private Transform FindGenerationPhaseTransform(string objectName)
    {
        return (generationPhaseRoot != null ? generationPhaseRoot.transform : transform)
            .GetComponentsInChildren<Transform>(true)
            .FirstOrDefault(x => string.Equals(x.name, objectName, StringComparison.Ordinal));
    }

    /// <summary>
    /// Builds a hierarchy of scroll object, then viewport, then content, and returns the content
    /// transform so callers can add tiles to it. The scroll object's height is fixed at
    /// HistoryStripHeight, and it expands in width.
    /// </summary>
    private Transform CreateRuntimeHorizontalThumbnailStrip(
        string scrollName,
        string contentName,
        Transform parent,
        int siblingIndex)
    {
        var scroll = new GameObject(
            scrollName,
            typeof(RectTransform),
            typeof(Image),
            typeof(ScrollRect),
            typeof(LayoutElement));
        scroll.transform.SetParent(parent, false);
        // The clamp keeps the index within the parent's children, now counting the new scroll
        // object, so an index equal to the old child count places it last.
        scroll.transform.SetSiblingIndex(Mathf.Clamp(siblingIndex, 0, Mathf.Max(0, parent.childCount - 1)));

        var scrollLayout = scroll.GetComponent<LayoutElement>();
        scrollLayout.minHeight = HistoryStripHeight;
        scrollLayout.preferredHeight = HistoryStripHeight;
        scrollLayout.flexibleHeight = 0f;
        scrollLayout.flexibleWidth = 1f;

        var scrollImage = scroll.GetComponent<Image>();
        scrollImage.sprite = FindRuntimeRoundRectSprite(parent);
        scrollImage.type = scrollImage.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        scrollImage.color = new Color32(247, 250, 250, 255);
        scrollImage.raycastTarget = true;

        var viewport = new GameObject(
            StreamingPresetViewportName,
            typeof(RectTransform),
            typeof(Image),
            typeof(RectMask2D));
        viewport.transform.SetParent(scroll.transform, false);
        var viewportRect = viewport.GetComponent<RectTransform>();
        viewportRect.anchorMin = Vector2.zero;
        viewportRect.anchorMax = Vector2.one;
        // The 12-unit bottom inset leaves a band under the masked area, where the horizontal
        // scrollbar created below can sit.
        viewportRect.offsetMin = new Vector2(0f, 12f);
        viewportRect.offsetMax = Vector2.zero;
        var viewportImage = viewport.GetComponent<Image>();
        // The viewport image is nearly transparent but still takes raycasts. Drags on the empty
        // parts of the strip then reach the ScrollRect.
        viewportImage.color = new Color(1f, 1f, 1f, 0.01f);
        viewportImage.raycastTarget = true;

        var content = new GameObject(
            contentName,
            typeof(RectTransform),
            typeof(HorizontalLayoutGroup),
            typeof(ContentSizeFitter));
        content.transform.SetParent(viewport.transform, false);
        var contentRect = content.GetComponent<RectTransform>();
        // The content is anchored and pivoted at the left edge and stretches vertically. Extra
        // width therefore grows to the right, where scrolling reveals it.
        contentRect.anchorMin = new Vector2(0f, 0f);
        contentRect.anchorMax = new Vector2(0f, 1f);
        contentRect.pivot = new Vector2(0f, 0.5f);
        contentRect.anchoredPosition = Vector2.zero;
        contentRect.sizeDelta = Vector2.zero;

        var horizontal = content.GetComponent<HorizontalLayoutGroup>();
        horizontal.padding = new RectOffset(8, 8, 8, 8);
        horizontal.spacing = 8f;
        horizontal.childAlignment = TextAnchor.MiddleLeft;
        horizontal.childControlWidth = true;
        horizontal.childControlHeight = true;
        horizontal.childForceExpandWidth = false;
        horizontal.childForceExpandHeight = false;

        var fitter = content.GetComponent<ContentSizeFitter>();
        // Content width follows its tiles: three 72-wide tiles give 8 + 3×72 + 2×8 + 8 = 248.
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.Unconstrained;

        var scrollRect = scroll.GetComponent<ScrollRect>();
        scrollRect.viewport = viewportRect;
        scrollRect.content = contentRect;
        scrollRect.horizontal = true;
        scrollRect.vertical = false;
        // Clamped movement stops scrolling at the ends without elastic overshoot.
        scrollRect.movementType = ScrollRect.MovementType.Clamped;
        scrollRect.scrollSensitivity = 24f;
        scrollRect.horizontalScrollbar = CreateRuntimeHorizontalScrollbar(scroll.transform);
        scrollRect.horizontalScrollbarVisibility = ScrollRect.ScrollbarVisibility.Permanent;
        scrollRect.horizontalScrollbarSpacing = 2f;

        return content.transform;
    }

    /// <summary>
    /// Creates one 72x72 tile holding a thumbnail of height HistoryThumbnailImageHeight above a
    /// 16-high caption. The tile is a button and is parented under the strip content.
    /// </summary>
    private void CreateHistoryThumbnailItem(
        Transform parent,
        string thumbnailPath,
        string caption,
        string tooltip,
        Action onClick)
    {
        var itemObject = new GameObject(
            "HistoryItem",
            typeof(RectTransform),
            typeof(Image),
            typeof(Button),
            typeof(LayoutElement),
            typeof(VerticalLayoutGroup));
        itemObject.transform.SetParent(parent, false);

        var itemLayout = itemObject.GetComponent<LayoutElement>();
        itemLayout.minWidth = 72f;
        itemLayout.preferredWidth = 72f;
        itemLayout.flexibleWidth = 0f;
        itemLayout.minHeight = 72f;
        itemLayout.preferredHeight = 72f;
        itemLayout.flexibleHeight = 0f;

        var background = itemObject.GetComponent<Image>();
        background.sprite = FindRuntimeRoundRectSprite(parent);
        background.type = background.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
        background.color = new Color32(226, 231, 232, 255);

        var vertical = itemObject.GetComponent<VerticalLayoutGroup>();
        vertical.padding = new RectOffset(0, 0, 0, 0);
        vertical.spacing = 0f;
        vertical.childControlWidth = true;
        vertical.childControlHeight = true;
        vertical.childForceExpandWidth = true;
        vertical.childForceExpandHeight = false;

        var thumbnailObject = new GameObject(
            "Thumbnail",
            typeof(RectTransform),
            typeof(RawImage),
            typeof(LayoutElement));
        thumbnailObject.transform.SetParent(itemObject.transform, false);
        var thumbnailLayout = thumbnailObject.GetComponent<LayoutElement>();
        thumbnailLayout.minHeight = HistoryThumbnailImageHeight;
        thumbnailLayout.preferredHeight = HistoryThumbnailImageHeight;
        thumbnailLayout.flexibleHeight = 0f;

        var thumbnail = thumbnailObject.GetComponent<RawImage>();
        thumbnail.raycastTarget = false;
        // When ResolveCachedThumbnailTexture returns a texture, it is center-cropped to the
        // 72-wide thumbnail box so it fills the box without stretching. When it returns null, the
        // tile shows a grey area with a centred placeholder label.
        var texture = ResolveCachedThumbnailTexture(thumbnailPath);
        if (texture != null)
        {
            thumbnail.texture = texture;
            thumbnail.color = Color.white;
            thumbnail.uvRect = BuildCenterCropUvRect(
                texture.width,
                texture.height,
                72f,
                HistoryThumbnailImageHeight);
        }
        else
        {
            thumbnail.color = new Color32(210, 216, 218, 255);
            var missingLabel = CreateRuntimeText("ThumbnailPlaceholder", thumbnailObject.transform, RM_Loc.T("画像なし"), 10f, new Color32(120, 128, 132, 255), FontStyles.Normal);
            var missingRect = missingLabel.rectTransform;
            missingRect.anchorMin = Vector2.zero;
            missingRect.anchorMax = Vector2.one;
            missingRect.offsetMin = Vector2.zero;
            missingRect.offsetMax = Vector2.zero;
            missingLabel.alignment = TextAlignmentOptions.Center;
        }

        // The caption is cut to at most 10 characters, and a null caption becomes empty.
        var captionLabel = CreateRuntimeText("Caption", itemObject.transform, TruncateRuntimeText(caption ?? string.Empty, 10), 10f, new Color32(92, 96, 104, 255), FontStyles.Normal);
        captionLabel.alignment = TextAlignmentOptions.Center;
        captionLabel.textWrappingMode = TextWrappingModes.NoWrap;
        captionLabel.overflowMode = TextOverflowModes.Ellipsis;
        SetRuntimePreferredHeight(captionLabel.transform, 16f);

        var itemButton = itemObject.GetComponent<Button>();
        itemButton.targetGraphic = background;
        var colors = itemButton.colors;
        // Hover is the background blended 35% toward white. Pressed is blended 8% toward black.
        // Selected reuses the hover colour.
        colors.highlightedColor = Color.Lerp(background.color, Color.white, 0.35f);
        colors.pressedColor = Color.Lerp(background.color, Color.black, 0.08f);
        colors.selectedColor = colors.highlightedColor;
        itemButton.colors = colors;
        // Clears any existing listeners, then adds the callback only when one was given, so a null
        // onClick leaves a tile that does nothing on click.
        itemButton.onClick.RemoveAllListeners();
        if (onClick != null)
            itemButton.onClick.AddListener(() => { onClick(); });
        // The tooltip is used only to name the object, as "HistoryItem_" plus the sanitized text.
        // Without a tooltip the name stays "HistoryItem".
        if (!string.IsNullOrWhiteSpace(tooltip))
            itemObject.name = "HistoryItem_" + SanitizeRuntimeObjectName(tooltip);
    }

    /// <summary>
    /// Does nothing until the strip exists, so EnsureGeneratedInputHistoryRow must have created or
    /// found it first.
    /// </summary>
    private void RebuildGeneratedInputHistoryRow()
    {
        if (_generatedInputHistoryContent == null)
            return;
        for (var i = _generatedInputHistoryContent.childCount - 1; i >= 0; i--)
        {
            var child = _generatedInputHistoryContent.GetChild(i);
            // Destroy takes effect only at the end of the frame. Deactivating first removes the
            // old tiles from layout at once, so they are not laid out beside the new ones.
            child.gameObject.SetActive(false);
            Destroy(child.gameObject);
        }

        // Null entries are dropped, and the rest are ordered by their parsed createdAtIso key,
        // largest first.
        var entries = RM_MeshySave.LoadGeneratedCharacterInputHistory()
            .Where(x => x != null)
            .OrderByDescending(x => ParseHistorySortKey(x.createdAtIso))
            .ToList();

        if (_generatedInputHistoryLabel != null)
        {
            // The label shows the entry count, or a separate message when the history is empty.
            _generatedInputHistoryLabel.text = entries.Count > 0
                ? RM_Loc.T("生成した画像（{0}件・押すと選び直せます）", entries.Count)
                : RM_Loc.T("生成した画像（まだありません）");
        }

        foreach (var entry in entries)
        {
            // Copies the entry so each tile's click handler keeps its own entry.
            var captured = entry;
            var caption = BuildHistoryDateCaption(entry.createdAtIso);
            // The entry id is passed as the tooltip, so it only names the tile. Clicking the tile
            // hands its entry to AdoptGeneratedInputHistoryEntry.
            CreateHistoryThumbnailItem(
                _generatedInputHistoryContent,
                entry.imagePath,
                caption,
                entry.id,
                () => AdoptGeneratedInputHistoryEntry(captured));
        }
    }
}
