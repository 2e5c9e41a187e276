/*
 * Shows a language list panel whose buttons map by position to RM_Locale.Selectable, with button N
 * selecting language N. It also colors and labels the button of the current language differently
 * from the others. Click handlers are added only once, from Awake or Open, whichever runs first.
 * While the component is enabled it listens to RM_Locale.Changed, so a language set from anywhere
 * repaints every button and the close label.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Panel listing the selectable UI languages; the button of the current language is highlighted.
/// </summary>
public sealed class RM_LanguagePanel : MonoBehaviour
{
    [Header("パネル")]
    [SerializeField] private GameObject root;
    [SerializeField] private Button closeButton;
    [SerializeField] private TMP_Text closeButtonLabel;

    [Header("言語ボタン")]
    [Tooltip("RM_Locale.Selectable と同じ並び順で入れる。")]
    [SerializeField] private Button[] languageButtons;
    [SerializeField] private TMP_Text[] languageButtonLabels;

    [Header("配色")]
    [SerializeField] private Color selectedColor = new Color32(0x35, 0x91, 0x81, 0xFF);
    [SerializeField] private Color idleColor = new Color32(0xE8, 0xEE, 0xED, 0xFF);
    [SerializeField] private Color selectedTextColor = Color.white;
    [SerializeField] private Color idleTextColor = new Color32(0x21, 0x24, 0x29, 0xFF);

    /// <summary>
    /// Set by the first EnsureListeners call, so later calls from Awake and Open add no second
    /// onClick handler to any button.
    /// </summary>
    private bool _listenersBound;

    private void Awake()
    {
        EnsureListeners();
    }

    private void OnEnable()
    {
        // Removing before adding leaves exactly one subscription even if this handler was still
        // attached.
        RM_Locale.Changed -= HandleLanguageChanged;
        RM_Locale.Changed += HandleLanguageChanged;
        // Changes made while disabled were not heard, so the buttons are repainted on every
        // enable.
        Refresh();
    }

    private void OnDisable()
    {
        RM_Locale.Changed -= HandleLanguageChanged;
    }

    private void OnDestroy()
    {
        RM_Locale.Changed -= HandleLanguageChanged;
    }

    public void Open()
    {
        // Open can run before Awake, for example while this GameObject is still inactive, so the
        // handlers are bound here too.
        EnsureListeners();
        if (root != null)
        {
            root.SetActive(true);
        }
        // Activating root need not re-enable this component, so Refresh is called directly instead
        // of relying on OnEnable.
        Refresh();
    }

    public void Close()
    {
        if (root != null)
        {
            root.SetActive(false);
        }
    }

    public void SelectLanguage(int index)
    {
        // Out-of-range indices do nothing; with three selectable languages, index 3 or -1 returns
        // without a change.
        if (index < 0 || index >= RM_Locale.Selectable.Length)
        {
            return;
        }
        RM_Locale.Set(RM_Locale.Selectable[index]);
    }

    private void EnsureListeners()
    {
        if (_listenersBound)
        {
            return;
        }
        _listenersBound = true;

        if (closeButton != null)
        {
            closeButton.onClick.AddListener(Close);
        }
        if (languageButtons == null)
        {
            return;
        }
        for (int i = 0; i < languageButtons.Length; i++)
        {
            // Each lambda needs its own copy of the index; capturing the shared loop variable
            // would pass the same value from every button.
            int index = i;
            if (languageButtons[i] == null)
            {
                continue;
            }
            languageButtons[i].onClick.AddListener(() => SelectLanguage(index));
        }
    }

    private void Refresh()
    {
        if (closeButtonLabel != null)
        {
            closeButtonLabel.text = RM_Loc.T("閉じる");
        }
        if (languageButtons == null)
        {
            return;
        }
        RM_Language current = RM_Locale.Current;
        for (int i = 0; i < languageButtons.Length; i++)
        {
            // Buttons beyond the Selectable length are left with whatever colors and text they
            // had.
            if (i >= RM_Locale.Selectable.Length)
            {
                break;
            }
            bool selected = RM_Locale.Selectable[i] == current;
            Button button = languageButtons[i];
            // Only an Image target graphic is recolored; a null button or another graphic type is
            // skipped.
            if (button != null && button.targetGraphic is Image image && image != null)
            {
                image.color = selected ? selectedColor : idleColor;
            }
            // The label array may be null or shorter than the button array, so each label is
            // checked separately from its button.
            if (languageButtonLabels != null && i < languageButtonLabels.Length && languageButtonLabels[i] != null)
            {
                languageButtonLabels[i].text = RM_Locale.DisplayName(RM_Locale.Selectable[i]);
                languageButtonLabels[i].color = selected ? selectedTextColor : idleTextColor;
            }
        }
    }

    private void HandleLanguageChanged(RM_Language language)
    {
        Refresh();
    }
}
