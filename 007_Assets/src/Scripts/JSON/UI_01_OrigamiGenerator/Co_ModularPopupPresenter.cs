/*
 * Builds modal popups on a canvas by instantiating a popup prefab and restyling it. It offers four
 * kinds: a message with one OK button, a confirm/cancel choice, two options plus cancel, and a
 * scrolling list of option cards that each carry their own action button. The component that runs
 * Awake first becomes a static instance, and the static *Global entry points forward to it; they
 * do nothing or return false when no instance exists. A successful Show path fills or hides the
 * popup's texts, sets up the prefab's button list, applies a flat color and font scheme, then
 * opens the popup. Every button callback closes the popup before it invokes the caller's action.
 */
using System;
using Ricimi;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class Co_ModularPopupPresenter : MonoBehaviour
{
    /// <summary>
    /// Shared palette for the flat style. The backdrop alpha of 142 leaves the scene behind the
    /// popup partly visible; the rest are opaque.
    /// </summary>
    private static readonly Color32 BackdropColor = new Color32(8, 11, 12, 142);
    private static readonly Color32 PanelColor = new Color32(247, 250, 249, 255);
    private static readonly Color32 TitleColor = new Color32(22, 43, 40, 255);
    private static readonly Color32 SubtitleColor = new Color32(45, 123, 111, 255);
    private static readonly Color32 MessageColor = new Color32(62, 73, 76, 255);
    private static readonly Color32 ButtonColor = new Color32(47, 142, 131, 255);
    private static readonly Color32 ButtonHighlightedColor = new Color32(56, 158, 146, 255);
    private static readonly Color32 ButtonPressedColor = new Color32(38, 112, 104, 255);

    [SerializeField]
    private Canvas targetCanvas;

    [SerializeField]
    private GameObject popupPrefab;

    [SerializeField]
    private TMP_FontAsset popupFont;

    /// <summary>
    /// Static handle that the *Global methods go through. It is set in Awake and cleared in
    /// OnDestroy only by the component that owns it.
    /// </summary>
    public static Co_ModularPopupPresenter Instance { get; private set; }

    private void Awake()
    {
        // A second presenter removes only its own component, not its GameObject, so the first
        // registered instance stays authoritative.
        if (Instance != null && Instance != this)
        {
            Destroy(this);
            return;
        }

        Instance = this;

        // Falls back to the nearest Canvas up the hierarchy, so the presenter works without an
        // inspector reference when it sits under a canvas.
        if (targetCanvas == null)
        {
            targetCanvas = GetComponentInParent<Canvas>();
        }

        // Loads a fallback font from Resources when none is assigned. If the load also fails,
        // ApplyFont does nothing and the prefab's fonts remain.
        if (popupFont == null)
        {
            popupFont = Resources.Load<TMP_FontAsset>("Fonts & Materials/irohamaru-Medium SDF");
        }
    }

    private void OnDestroy()
    {
        // Compares against this so that a destroyed duplicate cannot clear the real instance.
        if (Instance == this)
        {
            Instance = null;
        }
    }

    /// <summary>
    /// Silently does nothing when no presenter exists, unlike the choice variants, which report
    /// that case by returning false.
    /// </summary>
    public static void ShowGlobal(string title, string message, string subtitle = null)
    {
        if (Instance == null)
        {
            return;
        }

        Instance.Show(title, message, subtitle);
    }

    /// <summary>
    /// Returns false only when no instance exists. Once the call is forwarded it returns true, even
    /// though ShowChoice itself may still bail out with a warning.
    /// </summary>
    public static bool ShowChoiceGlobal(
        string title,
        string message,
        string subtitle,
        string primaryLabel,
        Action onPrimary,
        string cancelLabel,
        Action onCancel = null)
    {
        if (Instance == null)
        {
            return false;
        }

        Instance.ShowChoice(title, message, subtitle, primaryLabel, onPrimary, cancelLabel, onCancel);
        return true;
    }

    public static bool ShowTwoChoiceGlobal(
        string title,
        string message,
        string subtitle,
        string firstLabel,
        Action onFirst,
        string secondLabel,
        Action onSecond,
        string cancelLabel,
        Action onCancel = null)
    {
        if (Instance == null)
        {
            return false;
        }

        Instance.ShowTwoChoice(title, message, subtitle, firstLabel, onFirst, secondLabel, onSecond, cancelLabel, onCancel);
        return true;
    }

    /// <summary>
    /// Thin guard over ShowChoiceCardsGlobal that accepts exactly three labels. A null label array
    /// or any other count returns false before the other arrays are checked.
    /// </summary>
    public static bool ShowThreeChoiceCardsGlobal(
        string title,
        string[] labels,
        string[] descriptions,
        Action[] actions,
        bool[] enabled,
        string cancelLabel,
        Action onCancel = null,
        string[] prices = null)
    {
        return labels == null || labels.Length != 3
            ? false
            : ShowChoiceCardsGlobal(title, labels, descriptions, actions, enabled, cancelLabel, onCancel, prices);
    }

    /// <summary>
    /// Validates before anything is instantiated. labels, descriptions, actions and enabled must
    /// all be non-null with the same non-zero length, and prices is either null or that same
    /// length. For example, three labels with two descriptions returns false.
    /// </summary>
    public static bool ShowChoiceCardsGlobal(
        string title,
        string[] labels,
        string[] descriptions,
        Action[] actions,
        bool[] enabled,
        string cancelLabel,
        Action onCancel = null,
        string[] prices = null)
    {
        if (Instance == null || Instance.targetCanvas == null || Instance.popupPrefab == null)
        {
            return false;
        }

        int actionCount = labels != null ? labels.Length : 0;
        if (actionCount == 0 || descriptions == null ||
            descriptions.Length != actionCount || actions == null ||
            actions.Length != actionCount || enabled == null || enabled.Length != actionCount)
        {
            return false;
        }

        if (prices != null && prices.Length != actionCount)
        {
            return false;
        }

        return Instance.ShowChoiceCards(title, labels, descriptions, actions, enabled, cancelLabel, onCancel, prices);
    }

    /// <summary>
    /// Card layout: Buttons[0] becomes the cancel button in the bottom button group, and Buttons[i
    /// + 1] is moved into row i's action slot. This is why the prefab's list is grown to
    /// actionCount + 1 first. The subtitle is fixed to a localized string rather than taken from a
    /// parameter.
    /// </summary>
    private bool ShowChoiceCards(
        string title,
        string[] labels,
        string[] descriptions,
        Action[] actions,
        bool[] enabled,
        string cancelLabel,
        Action onCancel,
        string[] prices)
    {
        // Horizontal space reserved on the right of the content for the 10-unit scrollbar. The
        // same value is reused below as the minimum auto-size font size.
        const float choiceCardScrollbarGutter = 18f;
        int actionCount = labels.Length;
        GameObject popupObject = Instantiate(popupPrefab, targetCanvas.transform, false);
        popupObject.name = "GenerationModePopup";
        popupObject.SetActive(true);
        ModularPopup popup = popupObject.GetComponent<ModularPopup>();
        // Without a ButtonGroup there is nowhere to place the viewport or the cancel button, so
        // the instance is destroyed and false is returned.
        if (popup == null || popup.ButtonGroup == null)
        {
            Destroy(popupObject);
            return false;
        }

        SetText(popup.Title, title);
        SetText(popup.Subtitle, RM_Loc.T("生成範囲・調整方法を比べて選べます"));
        SetText(popup.Message, null);
        SetText(popup.Caption, null);
        if (popup.Image != null)
        {
            popup.Image.gameObject.SetActive(false);
        }

        EnsureButtonCount(popup, actionCount + 1);
        // Runs before the padding and spacing overrides below, because ApplyFlatStyle writes its
        // own padding (48/44) and spacing, and those values would otherwise win.
        ApplyFlatStyle(popupObject, popup);

        RectTransform popupRect = (RectTransform)popupObject.transform;
        Rect canvasRect = ((RectTransform)targetCanvas.transform).rect;
        // Caps the popup at 1540 units and keeps 32 on each side of the canvas. A 1920-wide canvas
        // gives 1540, and a 1280-wide canvas gives 1216.
        float width = Mathf.Min(1540f, canvasRect.width - 64f);
        popupRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        LayoutElement popupLayout = popupObject.GetComponent<LayoutElement>();
        if (popupLayout != null)
        {
            popupLayout.minWidth = 0f;
            popupLayout.preferredWidth = width;
        }
        VerticalLayoutGroup popupVertical = popupObject.GetComponent<VerticalLayoutGroup>();
        if (popupVertical != null)
        {
            popupVertical.padding = new RectOffset(32, 32, 28, 28);
            popupVertical.spacing = 16f;
        }

        // The viewport takes the ButtonGroup's sibling index, which pushes the button group one
        // slot down. The scrolling cards therefore sit between the texts and the cancel row in the
        // popup's vertical layout.
        GameObject viewport = new GameObject("ModeViewport", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect), typeof(LayoutElement));
        viewport.transform.SetParent(popupObject.transform, false);
        viewport.transform.SetSiblingIndex(popup.ButtonGroup.transform.GetSiblingIndex());
        viewport.GetComponent<Image>().color = PanelColor;

        GameObject content = new GameObject("ModeDescriptions", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
        content.transform.SetParent(viewport.transform, false);
        RectTransform contentRect = (RectTransform)content.transform;
        // Top-stretch anchoring with a top-left pivot keeps the content pinned to the viewport
        // top. The negative width leaves the gutter free for the scrollbar anchored at the right
        // edge.
        contentRect.anchorMin = new Vector2(0f, 1f);
        contentRect.anchorMax = Vector2.one;
        contentRect.pivot = new Vector2(0f, 1f);
        contentRect.sizeDelta = new Vector2(-choiceCardScrollbarGutter, 0f);
        contentRect.anchoredPosition = Vector2.zero;
        VerticalLayoutGroup contentVertical = content.GetComponent<VerticalLayoutGroup>();
        contentVertical.spacing = 14f;
        contentVertical.childControlWidth = contentVertical.childControlHeight = true;
        contentVertical.childForceExpandWidth = true;
        contentVertical.childForceExpandHeight = false;
        // The content's height follows its rows, so the ScrollRect can scroll once the rows exceed
        // the viewport height.
        content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        ScrollRect scroll = viewport.GetComponent<ScrollRect>();
        scroll.viewport = (RectTransform)viewport.transform;
        scroll.content = contentRect;
        scroll.horizontal = false;
        scroll.vertical = true;
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 36f;
        scroll.verticalScrollbar = CreateChoiceCardScrollbar(viewport.transform);
        scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;

        // The action column takes 30% of the inner width, capped at 350. textWidth then subtracts
        // popup padding 64, the gutter, row spacing 20 and card padding 40. At width 1540 this
        // gives actionWidth 350 and textWidth 1048; at width 1216 it gives 340.2 and 733.8.
        float actionWidth = Mathf.Min(350f, (width - 64f - choiceCardScrollbarGutter) * 0.30f);
        float textWidth = width - 64f - choiceCardScrollbarGutter - actionWidth - 20f - 40f;
        const float rowSpacing = 20f;
        // Starts with the gaps between rows; each row's height is added in the loop. The total
        // sizes the viewport afterwards.
        float contentHeight = contentVertical.spacing * (actionCount - 1);
        bool selected = false;
        // Shared handler for every card button and the cancel button. The selected flag lets only
        // the first click act; it disables all buttons, closes the popup, then invokes the chosen
        // action, which may be null.
        Action<Action> choose = action =>
        {
            if (selected) return;
            selected = true;
            foreach (Button modeButton in popup.Buttons) modeButton.interactable = false;
            popup.Close();
            action?.Invoke();
        };

        for (int i = 0; i < actionCount; i++)
        {
            GameObject row = new GameObject($"ModeRow{i}", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            row.transform.SetParent(content.transform, false);
            HorizontalLayoutGroup rowGroup = row.GetComponent<HorizontalLayoutGroup>();
            rowGroup.spacing = rowSpacing;
            rowGroup.childAlignment = TextAnchor.MiddleCenter;
            rowGroup.childControlWidth = rowGroup.childControlHeight = true;
            rowGroup.childForceExpandWidth = rowGroup.childForceExpandHeight = false;
            GameObject description = new GameObject("Description", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            description.transform.SetParent(row.transform, false);
            description.GetComponent<Image>().color = new Color32(232, 242, 239, 255);
            description.GetComponent<LayoutElement>().flexibleWidth = 1f;
            VerticalLayoutGroup descriptionText = description.GetComponent<VerticalLayoutGroup>();
            descriptionText.padding = new RectOffset(20, 20, 16, 16);
            descriptionText.spacing = 10f;
            descriptionText.childControlWidth = descriptionText.childControlHeight = true;
            descriptionText.childForceExpandHeight = false;
            TextMeshProUGUI titleText = AddChoiceCardText(description.transform, "Title", labels[i], 26f, FontStyles.Bold, SubtitleColor);
            TextMeshProUGUI body = AddChoiceCardText(description.transform, "Text", descriptions[i], 21f, FontStyles.Normal, MessageColor);
            // Measures the wrapped title and body at textWidth. 42 covers the card's 16+16
            // vertical padding plus the 10 spacing, and each row is at least 110 high. Row and
            // card get the same preferred height so the layout matches the measured total.
            float rowHeight = Mathf.Max(110f, 42f + titleText.GetPreferredValues(labels[i], textWidth, 0f).y + body.GetPreferredValues(descriptions[i], textWidth, 0f).y);
            row.GetComponent<LayoutElement>().preferredHeight = rowHeight;
            description.GetComponent<LayoutElement>().preferredHeight = rowHeight;
            contentHeight += rowHeight;

            GameObject actionSlot = new GameObject("Action", typeof(RectTransform), typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            actionSlot.transform.SetParent(row.transform, false);
            actionSlot.GetComponent<LayoutElement>().minWidth = actionWidth;
            HorizontalLayoutGroup actionGroup = actionSlot.GetComponent<HorizontalLayoutGroup>();
            actionGroup.spacing = 14f;
            actionGroup.childAlignment = TextAnchor.MiddleCenter;
            actionGroup.childControlWidth = actionGroup.childControlHeight = true;
            actionGroup.childForceExpandWidth = actionGroup.childForceExpandHeight = false;

            // Reuses the prefab button at i + 1 and reparents it into this row, leaving index 0
            // for cancel.
            Button button = popup.Buttons[i + 1];
            button.transform.SetParent(actionSlot.transform, false);
            button.name = "GenerateMode" + i;
            // Every card button gets the same localized caption. enabled[i] decides whether it can
            // be clicked.
            ConfigureModeButton(button, RM_Loc.T("生成する"), enabled[i]);
            LayoutElement buttonLayout = button.GetComponent<LayoutElement>();
            // The button's preferred width plus the 104-wide price and the 14 spacing (118 in
            // total) fills the action column.
            buttonLayout.preferredWidth = actionWidth - 118f;
            buttonLayout.flexibleWidth = 1f;
            // Copies the action into a per-iteration local so that each listener invokes its own
            // row's action.
            Action action = actions[i];
            button.onClick.AddListener(() => choose(action));

            // A missing prices array shows an empty price. Auto-sizing shrinks long prices from 25
            // down to 18 to fit the 104 width.
            TextMeshProUGUI price = AddChoiceCardText(actionSlot.transform, "Price", prices?[i] ?? "", 25f, FontStyles.Bold, TitleColor);
            price.alignment = TextAlignmentOptions.Center;
            price.enableAutoSizing = true;
            price.fontSizeMin = choiceCardScrollbarGutter;
            price.fontSizeMax = 25f;
            price.gameObject.AddComponent<LayoutElement>().preferredWidth = 104f;
        }

        LayoutElement viewportLayout = viewport.GetComponent<LayoutElement>();
        // The viewport shows all rows when they fit. Otherwise it is capped at the canvas height
        // minus 280, but never below 180. On a 1080-high canvas, three 110-high rows give 358,
        // which is under the 800 cap.
        viewportLayout.preferredHeight = Mathf.Min(contentHeight, Mathf.Max(180f, canvasRect.height - 280f));
        viewportLayout.minHeight = viewportLayout.preferredHeight;

        popup.ButtonGroup.SetActive(true);
        var buttonGroup = popup.ButtonGroup.GetComponent<HorizontalLayoutGroup>();
        if (buttonGroup != null)
        {
            buttonGroup.childControlWidth = buttonGroup.childControlHeight = true;
            buttonGroup.childForceExpandWidth = true;
        }

        Button cancelButton = popup.Buttons[0];
        // Styled after ApplyFlatStyle so that the lighter normal color and the dark label override
        // the shared button style.
        ConfigureModeButton(cancelButton, cancelLabel, true);
        cancelButton.GetComponent<LayoutElement>().flexibleWidth = 1f;
        ColorBlock cancelColors = cancelButton.colors;
        cancelColors.normalColor = new Color32(207, 221, 217, 255);
        cancelButton.colors = cancelColors;
        TextMeshProUGUI cancelText = cancelButton.GetComponentInChildren<TextMeshProUGUI>(true);
        if (cancelText != null) cancelText.color = TitleColor;
        cancelButton.onClick.AddListener(() => choose(onCancel));

        // Hides any prefab buttons beyond those used, so extra slots do not show in the button
        // group.
        for (int i = actionCount + 1; i < popup.Buttons.Count; i++)
        {
            popup.Buttons[i].gameObject.SetActive(false);
        }

        // Forces layout now so the measured heights and widths apply before Open shows the popup.
        LayoutRebuilder.ForceRebuildLayoutImmediate(popupRect);
        popup.Open();
        return true;
    }

    /// <summary>
    /// Builds a 10-wide scrollbar that stretches along the viewport's right edge. Its handle uses
    /// the button color, and it fills upward to match vertical scrolling.
    /// </summary>
    private static Scrollbar CreateChoiceCardScrollbar(Transform viewport)
    {
        GameObject scrollbarObject = new GameObject("ModeScrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
        scrollbarObject.transform.SetParent(viewport, false);
        RectTransform scrollbarRect = (RectTransform)scrollbarObject.transform;
        scrollbarRect.anchorMin = new Vector2(1f, 0f);
        scrollbarRect.anchorMax = Vector2.one;
        scrollbarRect.pivot = new Vector2(1f, 0.5f);
        scrollbarRect.sizeDelta = new Vector2(10f, 0f);
        scrollbarRect.anchoredPosition = Vector2.zero;
        Image trackImage = scrollbarObject.GetComponent<Image>();
        trackImage.color = new Color32(225, 234, 231, 255);

        GameObject slidingArea = new GameObject("Sliding Area", typeof(RectTransform));
        slidingArea.transform.SetParent(scrollbarObject.transform, false);
        RectTransform slidingAreaRect = (RectTransform)slidingArea.transform;
        slidingAreaRect.anchorMin = Vector2.zero;
        slidingAreaRect.anchorMax = Vector2.one;
        slidingAreaRect.offsetMin = slidingAreaRect.offsetMax = Vector2.zero;

        GameObject handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
        handle.transform.SetParent(slidingArea.transform, false);
        RectTransform handleRect = (RectTransform)handle.transform;
        handleRect.offsetMin = handleRect.offsetMax = Vector2.zero;
        Image handleImage = handle.GetComponent<Image>();
        handleImage.color = ButtonColor;

        Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
        scrollbar.handleRect = handleRect;
        scrollbar.targetGraphic = handleImage;
        scrollbar.direction = Scrollbar.Direction.BottomToTop;
        // Navigation is off, so keyboard or controller focus moves between buttons without
        // stopping on the scrollbar.
        scrollbar.navigation = new Navigation { mode = Navigation.Mode.None };
        return scrollbar;
    }

    /// <summary>
    /// Shows the button, sets whether it is interactable, gives it a fixed 64 height with no
    /// minimum width, and auto-sizes its label between 18 and 24.
    /// </summary>
    private static void ConfigureModeButton(Button button, string text, bool enabled)
    {
        const float choiceCardScrollbarGutter = 18f;
        button.gameObject.SetActive(true);
        button.interactable = enabled;
        LayoutElement layout = button.TryGetComponent(out LayoutElement existingLayout) ? existingLayout : button.gameObject.AddComponent<LayoutElement>();
        layout.minWidth = 0f;
        layout.minHeight = layout.preferredHeight = 64f;

        TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        SetText(label, text);
        if (label != null)
        {
            label.enableAutoSizing = true;
            label.fontSizeMin = choiceCardScrollbarGutter;
            label.fontSizeMax = 24f;
        }

        // Assigns a fresh event rather than calling RemoveAllListeners, so any listeners
        // serialized on the prefab are dropped as well. Callers add their listener after this
        // call.
        button.onClick = new Button.ButtonClickedEvent();
    }

    /// <summary>
    /// Creates a top-left wrapping text in the popup font. raycastTarget is off so the text does
    /// not intercept clicks or scroll drags meant for the cards.
    /// </summary>
    private TextMeshProUGUI AddChoiceCardText(
        Transform parent,
        string name,
        string text,
        float fontSize,
        FontStyles style,
        Color32 color)
    {
        GameObject obj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        obj.transform.SetParent(parent, false);
        TextMeshProUGUI label = obj.GetComponent<TextMeshProUGUI>();
        ApplyFont(label);
        label.text = text;
        label.fontSize = fontSize;
        label.fontStyle = style;
        label.color = color;
        label.alignment = TextAlignmentOptions.TopLeft;
        label.textWrappingMode = TextWrappingModes.Normal;
        label.raycastTarget = false;
        return label;
    }

    /// <summary>
    /// Shows two options plus cancel in a layout at least 860 wide, with the buttons ordered
    /// cancel, second, first. Missing setup only logs a warning.
    /// </summary>
    public void ShowTwoChoice(
        string title,
        string message,
        string subtitle,
        string firstLabel,
        Action onFirst,
        string secondLabel,
        Action onSecond,
        string cancelLabel,
        Action onCancel = null)
    {
        if (targetCanvas == null || popupPrefab == null)
        {
            Debug.LogWarning("[ModularPopupPresenter] targetCanvas or popupPrefab is missing.");
            return;
        }

        GameObject popupObject = Instantiate(popupPrefab, targetCanvas.transform, false);
        popupObject.SetActive(true);
        // Applies the helper's label auto-sizing to the prefab's buttons immediately after
        // instantiation, before the texts and styles are set.
        RM_UiTextAutoSize.ApplyButtonLabelsRecursively(popupObject);
        ModularPopup popup = popupObject.GetComponent<ModularPopup>();
        if (popup == null)
        {
            Debug.LogWarning("[ModularPopupPresenter] popupPrefab does not have ModularPopup.");
            Destroy(popupObject);
            return;
        }

        SetText(popup.Title, title);
        SetText(popup.Subtitle, subtitle);
        SetText(popup.Message, message);
        SetText(popup.Caption, null);
        if (popup.Image != null)
        {
            popup.Image.gameObject.SetActive(false);
        }

        // Three buttons are needed: first, second and cancel. Extra ones are cloned from the last
        // prefab button.
        EnsureButtonCount(popup, 3);
        SetupTwoChoiceButtons(popup, firstLabel, onFirst, secondLabel, onSecond, cancelLabel, onCancel);
        ApplyFlatStyle(popupObject, popup);
        // Widening and reordering run after styling. The padding override comes last so that it
        // replaces the values ApplyFlatStyle wrote.
        WidenPopup(popupObject, popup, 860f);
        ArrangeTwoChoiceButtonOrder(popup);
        VerticalLayoutGroup vertical = popupObject.GetComponent<VerticalLayoutGroup>();
        if (vertical != null)
        {
            vertical.padding = new RectOffset(48, 48, 40, 40);
        }

        popup.Open();
    }

    /// <summary>
    /// Shows a message with a single OK button that only closes the popup.
    /// </summary>
    public void Show(string title, string message, string subtitle = null)
    {
        if (targetCanvas == null || popupPrefab == null)
        {
            Debug.LogWarning("[ModularPopupPresenter] targetCanvas or popupPrefab is missing.");
            return;
        }

        GameObject popupObject = Instantiate(popupPrefab, targetCanvas.transform, false);
        popupObject.SetActive(true);
        RM_UiTextAutoSize.ApplyButtonLabelsRecursively(popupObject);

        ModularPopup popup = popupObject.GetComponent<ModularPopup>();
        if (popup == null)
        {
            Debug.LogWarning("[ModularPopupPresenter] popupPrefab does not have ModularPopup.");
            Destroy(popupObject);
            return;
        }

        SetText(popup.Title, title);
        SetText(popup.Subtitle, subtitle);
        SetText(popup.Message, message);
        SetText(popup.Caption, null);

        if (popup.Image != null)
        {
            popup.Image.gameObject.SetActive(false);
        }

        SetupOkButton(popup);
        ApplyFlatStyle(popupObject, popup);
        popup.Open();
    }

    /// <summary>
    /// Shows a confirm/cancel popup. Buttons[0] is the primary action and Buttons[1] is cancel; any
    /// other buttons are hidden.
    /// </summary>
    public void ShowChoice(
        string title,
        string message,
        string subtitle,
        string primaryLabel,
        Action onPrimary,
        string cancelLabel,
        Action onCancel = null)
    {
        if (targetCanvas == null || popupPrefab == null)
        {
            Debug.LogWarning("[ModularPopupPresenter] targetCanvas or popupPrefab is missing.");
            return;
        }

        GameObject popupObject = Instantiate(popupPrefab, targetCanvas.transform, false);
        popupObject.SetActive(true);
        RM_UiTextAutoSize.ApplyButtonLabelsRecursively(popupObject);
        ModularPopup popup = popupObject.GetComponent<ModularPopup>();
        if (popup == null)
        {
            Debug.LogWarning("[ModularPopupPresenter] popupPrefab does not have ModularPopup.");
            Destroy(popupObject);
            return;
        }

        SetText(popup.Title, title);
        SetText(popup.Subtitle, subtitle);
        SetText(popup.Message, message);
        SetText(popup.Caption, null);
        if (popup.Image != null)
        {
            popup.Image.gameObject.SetActive(false);
        }

        SetupChoiceButtons(popup, primaryLabel, onPrimary, cancelLabel, onCancel);
        ApplyFlatStyle(popupObject, popup);
        popup.Open();
    }

    /// <summary>
    /// Null or whitespace text hides the label's GameObject and leaves its previous text untouched.
    /// Otherwise the label is shown with the new text.
    /// </summary>
    private static void SetText(TextMeshProUGUI label, string text)
    {
        if (label == null)
        {
            return;
        }

        bool hasText = !string.IsNullOrWhiteSpace(text);
        label.gameObject.SetActive(hasText);
        if (hasText)
        {
            label.text = text;
        }
    }

    private static void SetupOkButton(ModularPopup popup)
    {
        if (popup.ButtonGroup != null)
        {
            popup.ButtonGroup.SetActive(true);
        }

        // Only index 0 stays visible; null entries in the list are skipped.
        for (int i = 0; i < popup.Buttons.Count; i++)
        {
            Button button = popup.Buttons[i];
            if (button == null)
            {
                continue;
            }

            bool active = i == 0;
            button.gameObject.SetActive(active);
            if (!active)
            {
                continue;
            }

            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
            {
                label.text = "OK";
            }

            // Clears runtime listeners before adding Close, so a reused button does not keep
            // earlier handlers.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(popup.Close);
        }
    }

    private static void SetupChoiceButtons(
        ModularPopup popup,
        string primaryLabel,
        Action onPrimary,
        string cancelLabel,
        Action onCancel)
    {
        if (popup.ButtonGroup != null)
        {
            popup.ButtonGroup.SetActive(true);
        }

        for (int i = 0; i < popup.Buttons.Count; i++)
        {
            Button button = popup.Buttons[i];
            if (button == null)
            {
                continue;
            }

            bool primary = i == 0;
            bool cancel = i == 1;
            bool active = primary || cancel;
            button.gameObject.SetActive(active);
            if (!active)
            {
                continue;
            }

            TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
            {
                // Blank labels fall back to "OK" for the primary button and to the localized
                // cancel text for the other.
                label.text = primary
                    ? string.IsNullOrWhiteSpace(primaryLabel) ? "OK" : primaryLabel
                    : string.IsNullOrWhiteSpace(cancelLabel) ? RM_Loc.T("キャンセル") : cancelLabel;
            }

            button.onClick.RemoveAllListeners();
            // primary is captured per iteration, so each listener knows which callback it belongs
            // to. The popup closes before the callback runs.
            button.onClick.AddListener(() =>
            {
                popup.Close();
                if (primary)
                {
                    onPrimary?.Invoke();
                }
                else
                {
                    onCancel?.Invoke();
                }
            });
        }
    }

    /// <summary>
    /// Only ever grows the popup: the rect is widened when it is narrower than width, and
    /// preferredWidth is raised only when it is set and smaller. Every button gets a minimum width
    /// of at least 220.
    /// </summary>
    private static void WidenPopup(GameObject popupObject, ModularPopup popup, float width)
    {
        RectTransform rectTransform = popupObject.GetComponent<RectTransform>();
        if (rectTransform != null && rectTransform.rect.width < width)
        {
            rectTransform.sizeDelta = new Vector2(width, rectTransform.sizeDelta.y);
        }

        LayoutElement layout = popupObject.GetComponent<LayoutElement>();
        if (layout != null && layout.preferredWidth > 0f && layout.preferredWidth < width)
        {
            layout.preferredWidth = width;
        }

        foreach (Button button in popup.Buttons)
        {
            if (button == null)
            {
                continue;
            }

            LayoutElement buttonLayout = button.TryGetComponent(out LayoutElement existingButtonLayout)
                ? existingButtonLayout : button.gameObject.AddComponent<LayoutElement>();
            buttonLayout.minWidth = Mathf.Max(buttonLayout.minWidth, 220f);
        }

        if (popup.Message != null)
        {
            popup.Message.enableWordWrapping = true;
        }
    }

    private static void ArrangeTwoChoiceButtonOrder(ModularPopup popup)
    {
        if (popup.Buttons == null || popup.Buttons.Count < 3)
        {
            return;
        }

        Button primary = popup.Buttons[0];
        Button secondary = popup.Buttons[1];
        Button cancel = popup.Buttons[2];
        if (primary == null || secondary == null || cancel == null)
        {
            return;
        }

        // Places the buttons as cancel, secondary, primary among their siblings, which reads left
        // to right in a horizontal group. This assumes all three share one parent.
        cancel.transform.SetAsFirstSibling();
        secondary.transform.SetSiblingIndex(cancel.transform.GetSiblingIndex() + 1);
        primary.transform.SetSiblingIndex(secondary.transform.GetSiblingIndex() + 1);
    }

    /// <summary>
    /// Grows the list by cloning its last button next to it until count is reached. It stops early
    /// when the list is empty or its last entry is null, and it never removes buttons.
    /// </summary>
    private static void EnsureButtonCount(ModularPopup popup, int count)
    {
        if (popup.Buttons == null)
        {
            return;
        }

        while (popup.Buttons.Count < count)
        {
            Button template = popup.Buttons.Count > 0 ? popup.Buttons[popup.Buttons.Count - 1] : null;
            if (template == null)
            {
                return;
            }

            Button clone = Instantiate(template, template.transform.parent, false);
            clone.name = template.name + "_Extra";
            clone.transform.SetSiblingIndex(template.transform.GetSiblingIndex() + 1);
            popup.Buttons.Add(clone);
        }
    }

    private static void SetupTwoChoiceButtons(
        ModularPopup popup,
        string firstLabel,
        Action onFirst,
        string secondLabel,
        Action onSecond,
        string cancelLabel,
        Action onCancel)
    {
        if (popup.ButtonGroup != null)
        {
            popup.ButtonGroup.SetActive(true);
        }

        for (int i = 0; i < popup.Buttons.Count; i++)
        {
            Button button = popup.Buttons[i];
            if (button == null)
            {
                continue;
            }

            bool active = i < 3;
            button.gameObject.SetActive(active);
            if (!active)
            {
                continue;
            }

            // Indices 0, 1 and 2 map to first, second and cancel. A blank label becomes "OK" for
            // the first two and the localized cancel text for the third.
            string label = i == 0 ? firstLabel : i == 1 ? secondLabel : cancelLabel;
            Action action = i == 0 ? onFirst : i == 1 ? onSecond : onCancel;
            TextMeshProUGUI labelText = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (labelText != null)
            {
                labelText.text = string.IsNullOrWhiteSpace(label) ? i == 2 ? RM_Loc.T("キャンセル") : "OK" : label;
            }

            button.onClick.RemoveAllListeners();
            // Each listener captures its own action; the popup closes before the action runs.
            button.onClick.AddListener(() =>
            {
                popup.Close();
                action?.Invoke();
            });
        }
    }

    /// <summary>
    /// Overrides the prefab's look: backdrop color, padding and spacing, popup font on every text,
    /// fixed title, subtitle and message styles, and panel color on non-button images. Every button
    /// also gets the shared button style.
    /// </summary>
    private void ApplyFlatStyle(GameObject popupObject, ModularPopup popup)
    {
        popup.backgroundColor = BackdropColor;

        VerticalLayoutGroup vertical = popupObject.GetComponent<VerticalLayoutGroup>();
        if (vertical != null)
        {
            vertical.padding = new RectOffset(48, 48, 44, 44);
            vertical.spacing = 24f;
            vertical.childForceExpandHeight = false;
        }

        TextMeshProUGUI[] texts = popupObject.GetComponentsInChildren<TextMeshProUGUI>(true);
        foreach (TextMeshProUGUI text in texts)
        {
            ApplyFont(text);
        }

        ApplyLabelStyle(popup.Title, TitleColor, 30, FontStyles.Bold);
        ApplyLabelStyle(popup.Subtitle, SubtitleColor, 17, FontStyles.Bold);
        ApplyLabelStyle(popup.Message, MessageColor, 20, FontStyles.Normal);

        Image[] images = popupObject.GetComponentsInChildren<Image>(true);
        foreach (Image image in images)
        {
            if (image == null || image == popup.Image)
            {
                continue;
            }

            // Images inside buttons and nearly transparent images (alpha 0.01 or less) keep their
            // look, so only visible panel surfaces are recolored. The popup's own Image is skipped
            // above.
            bool insideButton = image.GetComponentInParent<Button>(true) != null;
            if (!insideButton && image.color.a > 0.01f)
            {
                image.color = PanelColor;
                image.type = Image.Type.Sliced;
            }
        }

        foreach (Button button in popup.Buttons)
        {
            ApplyButtonStyle(button);
        }
    }

    private void ApplyLabelStyle(TextMeshProUGUI label, Color32 color, float fontSize, FontStyles fontStyle)
    {
        if (label == null)
        {
            return;
        }

        ApplyFont(label);
        label.color = color;
        label.fontSize = fontSize;
        label.fontStyle = fontStyle;
        label.alignment = TextAlignmentOptions.Center;
    }

    /// <summary>
    /// Sets both font and material from the same asset, so the text is not rendered with a material
    /// from another font atlas. It does nothing when either is null.
    /// </summary>
    private void ApplyFont(TextMeshProUGUI label)
    {
        if (label == null || popupFont == null)
        {
            return;
        }

        label.font = popupFont;
        label.fontSharedMaterial = popupFont.material;
    }

    /// <summary>
    /// Uses color tinting on a white target image so that the normal, highlighted, pressed and
    /// disabled colors show unaltered. Gradient effects are turned off so they do not recolor the
    /// button.
    /// </summary>
    private void ApplyButtonStyle(Button button)
    {
        const float choiceCardScrollbarGutter = 18f;
        if (button == null)
        {
            return;
        }

        button.transition = Selectable.Transition.ColorTint;
        ColorBlock colors = button.colors;
        colors.normalColor = ButtonColor;
        colors.highlightedColor = ButtonHighlightedColor;
        colors.pressedColor = ButtonPressedColor;
        colors.selectedColor = ButtonHighlightedColor;
        colors.disabledColor = new Color32(160, 175, 172, 255);
        colors.colorMultiplier = 1f;
        colors.fadeDuration = 0.08f;
        button.colors = colors;

        Ricimi.Gradient[] gradients = button.GetComponentsInChildren<Ricimi.Gradient>(true);
        foreach (Ricimi.Gradient gradient in gradients)
        {
            gradient.Color1 = Color.white;
            gradient.Color2 = Color.white;
            gradient.enabled = false;
        }

        Image buttonImage = button.targetGraphic as Image;
        if (buttonImage == null)
        {
            buttonImage = button.GetComponent<Image>();
        }

        if (buttonImage != null)
        {
            buttonImage.color = Color.white;
            buttonImage.type = Image.Type.Sliced;
            buttonImage.SetVerticesDirty();
        }

        Image[] images = button.GetComponentsInChildren<Image>(true);
        foreach (Image image in images)
        {
            if (image == null)
            {
                continue;
            }

            // The target graphic stays white for tinting, while every other image inside the
            // button takes the base button color.
            image.color = image == buttonImage ? Color.white : ButtonColor;
            image.SetVerticesDirty();
        }

        TextMeshProUGUI label = button.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null)
        {
            ApplyFont(label);
            label.color = Color.white;
            // Sets an 18 bold white label. ConfigureModeButton, called later on card popups,
            // re-enables auto-sizing over this size.
            label.fontSize = choiceCardScrollbarGutter;
            label.fontStyle = FontStyles.Bold;
        }
    }
}
