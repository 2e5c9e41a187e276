/*
 * Shows and hides the guide by toggling its root object. Each Open fills the title and body with
 * localized text that includes the current OBS URL and frame size from RM_ObsStreamService, or a
 * placeholder when output is off. Any unassigned UI reference is skipped.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// OBS でキャラクターの背景を抜く（クロマキー）手順を示すパネル。オプション画面から開く。
/// </summary>
public sealed class RM_ObsChromaKeyGuidePanel : MonoBehaviour
{
    [Header("パネル")]
    [SerializeField] private GameObject root;
    [SerializeField] private Button closeButton;
    [SerializeField] private TMP_Text titleText;
    [SerializeField] private TMP_Text bodyText;

    private void Awake()
    {
        if (closeButton != null)
            closeButton.onClick.AddListener(Close);
    }

    public void Open()
    {
        if (root != null)
            root.SetActive(true);

        // The URL is read only when the panel opens, so the text does not change if output is
        // switched while the panel is showing.
        string url = RM_ObsStreamService.IsRunning
            ? RM_ObsStreamService.CurrentUrl
            : RM_Loc.T("（OBS出力をONにすると表示されます）");
        if (titleText != null)
            titleText.text = RM_Loc.T("OBSで背景を透過する（クロマキー）");
        if (bodyText != null)
            bodyText.text = RM_Loc.T(
                "1. オプションの「OBS出力」をONにします。\n2. OBSのソースに「ブラウザ」を追加し、URLに {0} を入力します（幅{1}・高さ{2}）。\n3. 追加したソースの「フィルタ」に「クロマキー」を追加し、キーの色を「緑」にします。",
                new object[] { url, RM_ObsStreamService.FrameWidth, RM_ObsStreamService.FrameHeight });
    }

    public void Close()
    {
        if (root != null)
            root.SetActive(false);
    }
}
