/*
 * Binds one model row: it sets the title and detail text, tints the background and relabels the
 * load button when the model is current, and wires the button to onLoad.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Prototype project model row.
/// </summary>
public sealed class RM_MeshyPrototypeModelListItem : MonoBehaviour
{
    [SerializeField] private Image background;
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text detailText;
    [SerializeField] private TMP_Text loadButtonLabel;
    [SerializeField] private Button loadButton;

    public void Bind(string title, string detail, bool isCurrent, bool isAvailable, Action onLoad)
    {
        if (titleText != null)
        {
            titleText.text = title;
        }

        if (detailText != null)
        {
            detailText.text = detail;
        }

        if (loadButtonLabel != null)
        {
            loadButtonLabel.text = isCurrent ? "Loaded" : "Load";
        }

        if (background != null)
        {
            background.color = isCurrent
                ? new Color(0.27f, 0.3f, 0.20f, 0.96f)
                : new Color(0.13f, 0.15f, 0.18f, 0.92f);
        }

        // The button is interactable only when the model is available and not already loaded.
        // Clearing listeners first leaves just the new onLoad on a reused row, and a null onLoad
        // makes the click a no-op.
        if (loadButton != null)
        {
            loadButton.onClick.RemoveAllListeners();
            loadButton.onClick.AddListener(() => onLoad?.Invoke());
            loadButton.interactable = isAvailable && !isCurrent;
        }
    }
}
