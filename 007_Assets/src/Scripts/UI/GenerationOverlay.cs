/*
 * Provides a single full-screen progress overlay with a title, an optional percentage, a detail
 * line and an optional cancel button. Static *Global wrappers forward to the one live instance and
 * do nothing when there is none. Each Show overload makes the overlay visible and input-blocking,
 * sets the title, and then hands off to one of the two SetProgress overloads. Hide resets every
 * field, including the cancel callback, so each showing must register its own cancel action.
 */
using Cysharp.Threading.Tasks;
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class Co_GenerationOverlay : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to run Awake. It is cleared only when that same instance is
    /// destroyed.
    /// </summary>
    public static Co_GenerationOverlay Instance { get; private set; }

    [SerializeField] private Canvas overlayCanvas;
    [SerializeField] private CanvasGroup overlayGroup;
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text progressText;
    [SerializeField] private TMP_Text detailText;
    [SerializeField] private Button cancelButton;
    [SerializeField] private TMP_Text cancelButtonLabel;
    private const string DefaultTitle = "生成中";
    /// <summary>
    /// A one-shot cancel callback. Null means the cancel button is hidden and not clickable.
    /// </summary>
    private Action _cancelAction;

    /// <summary>
    /// Any Show overload sets this to true and HideImmediate sets it to false. SetProgress calls
    /// leave it unchanged.
    /// </summary>
    public bool IsShowing { get; private set; }

    private void Awake()
    {
        // A duplicate destroys itself before adding its listener. Its OnDestroy then removes a
        // listener that was never added and leaves Instance untouched.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        if (cancelButton != null)
            cancelButton.onClick.AddListener(HandleCancelClicked);
        // Starting hidden means the overlay and cancel button are hidden however the scene was
        // authored.
        HideImmediate();
    }

    private void OnDestroy()
    {
        if (cancelButton != null)
            cancelButton.onClick.RemoveListener(HandleCancelClicked);
        // The identity check stops a destroyed duplicate from clearing the live singleton.
        if (Instance == this)
            Instance = null;
    }

    public static void SetCancelActionGlobal(string label, Action onCancel)
    {
        if (Instance == null)
            return;

        Instance.SetCancelAction(label, onCancel);
    }

    public static void ClearCancelActionGlobal()
    {
        if (Instance == null)
            return;

        Instance.SetCancelAction(null, null);
    }

    private void SetCancelAction(string label, Action onCancel)
    {
        _cancelAction = onCancel;
        // A null or blank label keeps the previous text. For example, ClearCancelActionGlobal
        // passes null and the old label stays, hidden with the button.
        if (cancelButtonLabel != null && !string.IsNullOrWhiteSpace(label))
            cancelButtonLabel.text = label;
        if (cancelButton != null)
        {
            cancelButton.gameObject.SetActive(onCancel != null);
            cancelButton.interactable = onCancel != null;
        }
    }

    private void HandleCancelClicked()
    {
        // The callback is cleared before it is invoked. This makes a second click a no-op, and
        // lets the callback register a new cancel action without that action being wiped
        // afterwards.
        var action = _cancelAction;
        if (action == null)
            return;

        SetCancelAction(null, null);
        action();
    }

    public static void ShowGlobal(string detail)
    {
        if (Instance == null)
            return;

        Instance.Show(detail);
    }

    public static void ShowGlobal(string title, string detail)
    {
        if (Instance == null)
            return;

        Instance.Show(title, detail);
    }

    public static void ShowGlobal(string detail, int percent)
    {
        if (Instance == null)
            return;

        Instance.Show(detail, percent);
    }

    public static void SetProgressGlobal(string detail)
    {
        if (Instance == null)
            return;

        Instance.SetProgress(detail);
    }

    public static void SetProgressGlobal(int percent, string detail = null)
    {
        if (Instance == null)
            return;

        Instance.SetProgress(percent, detail);
    }

    public static void HideGlobal()
    {
        if (Instance == null)
            return;

        Instance.Hide();
    }

    /// <summary>
    /// Uses the default title and hides the percentage through the string-only SetProgress.
    /// </summary>
    public void Show(string detail)
    {
        IsShowing = true;

        if (overlayCanvas != null)
            overlayCanvas.enabled = true;
        if (overlayGroup != null)
        {
            overlayGroup.alpha = 1f;
            overlayGroup.interactable = true;
            overlayGroup.blocksRaycasts = true;
        }
        if (titleText != null)
            titleText.text = DefaultTitle;
        SetProgress(detail);
    }

    /// <summary>
    /// タイトルと進捗文言を表示する（パーセント表示なし）。
    /// </summary>
    public void Show(string title, string detail)
    {
        IsShowing = true;

        if (overlayCanvas != null)
            overlayCanvas.enabled = true;
        if (overlayGroup != null)
        {
            overlayGroup.alpha = 1f;
            overlayGroup.interactable = true;
            overlayGroup.blocksRaycasts = true;
        }
        if (titleText != null)
            titleText.text = string.IsNullOrWhiteSpace(title) ? DefaultTitle : title;
        SetProgress(detail);
    }

    /// <summary>
    /// 進捗文言とパーセントを併記して表示する。
    /// </summary>
    public void Show(string detail, int percent)
    {
        IsShowing = true;

        if (overlayCanvas != null)
            overlayCanvas.enabled = true;
        if (overlayGroup != null)
        {
            overlayGroup.alpha = 1f;
            overlayGroup.interactable = true;
            overlayGroup.blocksRaycasts = true;
        }
        if (titleText != null)
            titleText.text = DefaultTitle;
        SetProgress(percent, detail);
    }

    /// <summary>進捗文言だけを更新する（パーセント表示は行わない）。</summary>
    public void SetProgress(string detail)
    {
        // Hides the percentage so that only the detail line shows.
        if (progressText != null)
        {
            progressText.text = string.Empty;
            progressText.gameObject.SetActive(false);
        }
        // A null or blank detail leaves the previous detail text in place.
        if (detailText != null && !string.IsNullOrWhiteSpace(detail))
            detailText.text = detail;
    }

    /// <summary>進捗文言の更新と、パーセント表示の更新。</summary>
    public void SetProgress(int percent, string detail = null)
    {
        // Out-of-range values are pinned, so 150 shows "100%" and -5 shows "0%".
        int clamped = UnityEngine.Mathf.Clamp(percent, 0, 100);
        if (progressText != null)
        {
            progressText.gameObject.SetActive(true);
            progressText.text = $"{clamped}%";
        }
        if (detailText != null && !string.IsNullOrWhiteSpace(detail))
            detailText.text = detail;
    }

    public void Hide()
    {
        HideImmediate();
    }

    /// <summary>
    /// Clears the cancel callback and hides its button, then resets the title, percentage and
    /// detail. overlayCanvas stays enabled; the group's zero alpha and disabled raycasts do the
    /// hiding.
    /// </summary>
    private void HideImmediate()
    {
        IsShowing = false;
        SetCancelAction(null, null);
        if (overlayGroup != null)
        {
            overlayGroup.alpha = 0f;
            overlayGroup.interactable = false;
            overlayGroup.blocksRaycasts = false;
        }
        if (titleText != null)
            titleText.text = DefaultTitle;
        if (progressText != null)
        {
            progressText.text = string.Empty;
            progressText.gameObject.SetActive(false);
        }
        if (detailText != null)
            detailText.text = string.Empty;
    }    
}
