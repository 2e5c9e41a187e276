/*
 * Drives one row of an expression list. Bind pushes title, detail, a highlight colour and click
 * handlers into the serialized UI references. EnsureTemplateLayout fills in any unset references
 * by finding children by name or by building new buttons at runtime. The six variant buttons (keys
 * close, a, i, u, e, o) share BindActionButton, which wires each one to onPreviewVariant with its
 * key and colours it by state. EnsureTemplateLayout has to run before Bind on a prefab row, since
 * Bind skips any reference that is still null; listeners are cleared before they are added, so
 * rebinding a reused row replaces its handlers.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

/// <summary>
/// Expression list row with mouth variant preview and action buttons.
/// This component works both with editor-built rows and prefab templates.
/// </summary>
public sealed class RM_MeshyPrototypeExpressionListItem : MonoBehaviour
{
    [SerializeField] private Image background;
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text detailText;
    [SerializeField] private TMP_Text closeButtonLabel;
    [SerializeField] private TMP_Text generateLipSyncButtonLabel;
    [SerializeField] private TMP_Text previewAButtonLabel;
    [SerializeField] private TMP_Text previewIButtonLabel;
    [SerializeField] private TMP_Text previewUButtonLabel;
    [SerializeField] private TMP_Text previewEButtonLabel;
    [SerializeField] private TMP_Text previewOButtonLabel;
    [SerializeField] private Button closeButton;
    [SerializeField] private Button generateLipSyncButton;
    [SerializeField] private Button previewAButton;
    [SerializeField] private Button previewIButton;
    [SerializeField] private Button previewUButton;
    [SerializeField] private Button previewEButton;
    [SerializeField] private Button previewOButton;
    [SerializeField] private Button deleteButton;
    [SerializeField] private GameObject previewVariantsRoot;

    /// <summary>
    /// If either Func delegate is null, it counts as false for every key, which leaves all variant
    /// buttons disabled. Each handler is wrapped in a lambda that null-checks its Action, so a null
    /// onGenerateLipSync, onDelete or onPreviewVariant makes the click do nothing.
    /// </summary>
    public void Bind(
        string title,
        string detail,
        bool isCurrentFamily,
        bool canDelete,
        bool showGenerateLipSyncButton,
        Action onGenerateLipSync,
        Action onDelete,
        Func<string, bool> canPreviewVariant,
        Func<string, bool> isCurrentVariant,
        Action<string> onPreviewVariant,
        bool showVariantButtons)
    {
        if (titleText != null)
        {
            titleText.text = title;
        }

        if (detailText != null)
        {
            detailText.text = detail;
        }

        if (background != null)
        {
            // The current-family row gets a greener, more opaque tint than the dark grey used for
            // every other row.
            background.color = isCurrentFamily
                ? new Color(0.24f, 0.34f, 0.30f, 0.96f)
                : new Color(0.13f, 0.15f, 0.18f, 0.92f);
        }

        // This is a preview for the variant key close, not an action that closes the row. Its
        // label comes from RM_Loc.T rather than a fixed letter.
        BindActionButton(
            closeButton,
            closeButtonLabel,
            RM_Loc.T("閉じ口"),
            canPreviewVariant != null && canPreviewVariant("close"),
            isCurrentVariant != null && isCurrentVariant("close"),
            () => onPreviewVariant?.Invoke("close"));

        // Each vowel button passes its lowercase key to both query delegates and to
        // onPreviewVariant. For example, if canPreviewVariant("a") is false, the A button is
        // non-interactable, gets no listener and uses the dim colour.
        BindActionButton(
            previewAButton,
            previewAButtonLabel,
            "A",
            canPreviewVariant != null && canPreviewVariant("a"),
            isCurrentVariant != null && isCurrentVariant("a"),
            () => onPreviewVariant?.Invoke("a"));

        BindActionButton(
            previewIButton,
            previewIButtonLabel,
            "I",
            canPreviewVariant != null && canPreviewVariant("i"),
            isCurrentVariant != null && isCurrentVariant("i"),
            () => onPreviewVariant?.Invoke("i"));

        BindActionButton(
            previewUButton,
            previewUButtonLabel,
            "U",
            canPreviewVariant != null && canPreviewVariant("u"),
            isCurrentVariant != null && isCurrentVariant("u"),
            () => onPreviewVariant?.Invoke("u"));

        BindActionButton(
            previewEButton,
            previewEButtonLabel,
            "E",
            canPreviewVariant != null && canPreviewVariant("e"),
            isCurrentVariant != null && isCurrentVariant("e"),
            () => onPreviewVariant?.Invoke("e"));

        BindActionButton(
            previewOButton,
            previewOButtonLabel,
            "O",
            canPreviewVariant != null && canPreviewVariant("o"),
            isCurrentVariant != null && isCurrentVariant("o"),
            () => onPreviewVariant?.Invoke("o"));

        if (generateLipSyncButton != null)
        {
            // Visibility is set first and the listeners are always cleared, so a hidden button
            // keeps no stale handler from an earlier Bind. Interactable is reset to true on every
            // call.
            generateLipSyncButton.gameObject.SetActive(showGenerateLipSyncButton);
            generateLipSyncButton.onClick.RemoveAllListeners();
            generateLipSyncButton.interactable = true;

            if (generateLipSyncButtonLabel != null)
            {
                generateLipSyncButtonLabel.text = RM_Loc.T("口差分を生成");
            }

            if (showGenerateLipSyncButton)
            {
                generateLipSyncButton.onClick.AddListener(() => onGenerateLipSync?.Invoke());
            }
        }

        if (deleteButton != null)
        {
            // Works the same way as the lip-sync button: the delete button is hidden when
            // canDelete is false, and its listeners are cleared either way.
            deleteButton.gameObject.SetActive(canDelete);
            deleteButton.onClick.RemoveAllListeners();
            if (canDelete)
            {
                deleteButton.onClick.AddListener(() => onDelete?.Invoke());
            }
        }

        if (previewVariantsRoot != null)
        {
            // This hides only the vowel row. A close button resolved under HeaderRow sits outside
            // this row and stays visible.
            previewVariantsRoot.SetActive(showVariantButtons);
        }
    }

    /// <summary>
    /// Ensures a Prefab-style row remains compatible even if the template was not updated.
    /// It creates missing child controls.
    /// </summary>
    public void EnsureTemplateLayout()
    {
        // Raises the preferred height to at least 132 and keeps a taller value: 100 becomes 132,
        // and 160 stays 160.
        if (TryGetComponent(out LayoutElement layoutElement))
        {
            layoutElement.preferredHeight = Mathf.Max(layoutElement.preferredHeight, 132f);
        }

        // The close button falls back to a HeaderRow child named ApplyButton. Each label is then
        // taken from the first TMP_Text under its button, inactive children included.
        if (closeButton == null)
        {
            closeButton = FindButtonByName("ApplyButton");
        }

        if (closeButtonLabel == null && closeButton != null)
        {
            closeButtonLabel = closeButton.GetComponentInChildren<TMP_Text>(true);
        }

        if (generateLipSyncButton == null)
        {
            generateLipSyncButton = FindButtonByName("GenerateLipSyncButton");
        }

        if (deleteButton == null)
        {
            deleteButton = FindButtonByName("DeleteButton");
        }

        // A lip-sync button is built under HeaderRow, 144 wide, only when none was found. Giving
        // it the delete button's sibling index pushes the delete button one slot later, so the new
        // button lands just before it. Without a HeaderRow, nothing is created.
        if (generateLipSyncButton == null)
        {
            Transform headerRow = transform.Find("HeaderRow");
            if (headerRow != null)
            {
                generateLipSyncButton = CreateTemplateButton(
                    "GenerateLipSyncButton",
                    headerRow,
                    RM_Loc.T("口差分を生成"),
                    144f);
                if (deleteButton != null)
                {
                    generateLipSyncButton.transform.SetSiblingIndex(deleteButton.transform.GetSiblingIndex());
                }
            }
        }

        if (generateLipSyncButtonLabel == null && generateLipSyncButton != null)
        {
            generateLipSyncButtonLabel = generateLipSyncButton.GetComponentInChildren<TMP_Text>(true);
        }

        // An existing PreviewVariantsRow child is reused before a new one is built, so repeated
        // calls do not add duplicate rows.
        if (previewVariantsRoot == null)
        {
            previewVariantsRoot = transform.Find("PreviewVariantsRow")?.gameObject;
        }

        if (previewVariantsRoot == null)
        {
            previewVariantsRoot = CreatePreviewVariantsRow();
        }

        // These calls must come after previewVariantsRoot is resolved, because EnsureVariantButton
        // searches and creates buttons under that row.
        EnsureVariantButton("PreviewAButton", ref previewAButton, ref previewAButtonLabel, "A");
        EnsureVariantButton("PreviewIButton", ref previewIButton, ref previewIButtonLabel, "I");
        EnsureVariantButton("PreviewUButton", ref previewUButton, ref previewUButtonLabel, "U");
        EnsureVariantButton("PreviewEButton", ref previewEButton, ref previewEButtonLabel, "E");
        EnsureVariantButton("PreviewOButton", ref previewOButton, ref previewOButtonLabel, "O");

        if (closeButtonLabel != null)
        {
            closeButtonLabel.text = RM_Loc.T("閉じ口");
        }
    }

    /// <summary>
    /// Resolves one vowel button in three steps: keep a serialized reference, else find a child
    /// named objectName under the variant row, else create a 72-wide button there. Its label text
    /// is then overwritten with text. If previewVariantsRoot is null, the button stays null.
    /// </summary>
    private void EnsureVariantButton(string objectName, ref Button button, ref TMP_Text label, string text)
    {
        if (button == null && previewVariantsRoot != null)
        {
            Transform existing = previewVariantsRoot.transform.Find(objectName);
            if (existing != null)
            {
                button = existing.GetComponent<Button>();
            }
        }

        if (button == null && previewVariantsRoot != null)
        {
            button = CreateTemplateButton(objectName, previewVariantsRoot.transform, text, 72f);
        }

        if (label == null && button != null)
        {
            label = button.GetComponentInChildren<TMP_Text>(true);
        }

        if (label != null)
        {
            label.text = text;
        }
    }

    /// <summary>
    /// Inserts the row as the second child (sibling index 1). It is a fixed 40-high horizontal
    /// layout with 6 spacing, aligned left, that sizes its children from their LayoutElements
    /// without stretching them wider.
    /// </summary>
    private GameObject CreatePreviewVariantsRow()
    {
        GameObject root = new GameObject(
            "PreviewVariantsRow",
            typeof(RectTransform),
            typeof(LayoutElement),
            typeof(HorizontalLayoutGroup));
        root.transform.SetParent(transform, false);
        root.transform.SetSiblingIndex(1);

        LayoutElement rowLayout = root.GetComponent<LayoutElement>();
        rowLayout.preferredHeight = 40f;
        rowLayout.flexibleHeight = 0f;

        HorizontalLayoutGroup layoutGroup = root.GetComponent<HorizontalLayoutGroup>();
        layoutGroup.spacing = 6f;
        layoutGroup.childControlWidth = true;
        layoutGroup.childControlHeight = true;
        layoutGroup.childForceExpandWidth = false;
        layoutGroup.childForceExpandHeight = true;
        layoutGroup.childAlignment = TextAnchor.MiddleLeft;
        return root;
    }

    /// <summary>
    /// Builds a button whose Image is also its target graphic, with a fixed height of 36 and the
    /// given width. A child Label is stretched across the button with 8 by 4 padding and uses the
    /// default TMP font at size 18, centred and unwrapped. The fill colour matches the available
    /// state in BindActionButton.
    /// </summary>
    private static Button CreateTemplateButton(string name, Transform parent, string label, float preferredWidth)
    {
        GameObject buttonObject = new GameObject(
            name,
            typeof(RectTransform),
            typeof(Image),
            typeof(Button),
            typeof(LayoutElement));
        buttonObject.transform.SetParent(parent, false);

        Image image = buttonObject.GetComponent<Image>();
        image.color = new Color(0.19f, 0.23f, 0.30f, 0.96f);

        LayoutElement layout = buttonObject.GetComponent<LayoutElement>();
        layout.preferredHeight = 36f;
        layout.preferredWidth = preferredWidth;
        layout.flexibleWidth = 0f;

        Button button = buttonObject.GetComponent<Button>();
        button.targetGraphic = image;

        GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.transform.SetParent(buttonObject.transform, false);

        RectTransform labelRect = labelObject.GetComponent<RectTransform>();
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(8f, 4f);
        labelRect.offsetMax = new Vector2(-8f, -4f);

        TextMeshProUGUI text = labelObject.GetComponent<TextMeshProUGUI>();
        text.font = TMP_Settings.defaultFontAsset;
        text.text = label;
        text.fontSize = 18f;
        text.color = Color.white;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;

        return button;
    }

    /// <summary>
    /// Searches only directly under HeaderRow and returns null if the child or its Button component
    /// is missing.
    /// </summary>
    private Button FindButtonByName(string objectName)
    {
        return transform.Find("HeaderRow/" + objectName)?.GetComponent<Button>();
    }

    /// <summary>
    /// A null button is skipped. Colour precedence is current, then available, then unavailable, so
    /// a current but unavailable variant keeps the highlight while staying non-interactable.
    /// </summary>
    private static void BindActionButton(
        Button button,
        TMP_Text label,
        string text,
        bool isAvailable,
        bool isCurrent,
        Action onClick)
    {
        if (button == null)
        {
            return;
        }

        if (label != null)
        {
            label.text = text;
        }

        // Listeners are cleared before the availability check, so a button that has become
        // unavailable loses its old handler.
        button.onClick.RemoveAllListeners();
        button.interactable = isAvailable;

        Image image = button.GetComponent<Image>();
        if (image != null)
        {
            image.color = isCurrent
                ? new Color(0.31f, 0.46f, 0.40f, 0.98f)
                : isAvailable
                    ? new Color(0.19f, 0.23f, 0.30f, 0.96f)
                    : new Color(0.12f, 0.13f, 0.16f, 0.75f);
        }

        if (isAvailable)
        {
            button.onClick.AddListener(() => onClick?.Invoke());
        }
    }
}
