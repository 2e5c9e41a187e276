/*
 * Shows a modal of third-party notices whose body is built once from a Resources text asset, while
 * its title, lead and close label are re-set on every language change. Open binds the close
 * listener, builds the body on its first successful call, activates root, refreshes the labels and
 * scrolls to the top. Close only deactivates root. SplitSections turns the raw text into
 * heading/body pairs, and CreateBodyText adds each one as a text child under contentRoot. The
 * locale subscription lasts only while the component is enabled.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 第三者ライセンス表記を表示する「ライセンス表記」モーダル。
/// Resources の文書を「## 見出し」ごとに見出しと本文の段落へ組み立てて表示する。
/// タイトル・リード文・閉じるボタンの表示は言語切り替えに合わせて更新する。
/// </summary>
public sealed class RM_ThirdPartyNoticesPanel : MonoBehaviour
{
    /// <summary>
    /// One chapter of the document. Heading is null for text before the first heading, and Body is
    /// empty when a heading is directly followed by another.
    /// </summary>
    private struct Section
    {
        public string Heading;
        public string Body;
    }

    public const string NoticesResourcePath = "Legal/RM_ThirdPartyNotices";
    /// <summary>
    /// Matched ordinally at the very start of a line, including the space, so "##Title" or an
    /// indented "  ## Title" stays body text.
    /// </summary>
    private const string SectionPrefix = "## ";

    [Header("パネル")]
    [SerializeField] private GameObject root;
    [SerializeField] private UnityEngine.UI.Button closeButton;
    [SerializeField] private TMPro.TMP_Text closeButtonLabel;
    [SerializeField] private TMPro.TMP_Text titleText;
    [SerializeField] private TMPro.TMP_Text leadText;

    [Header("本文")]
    [SerializeField] private RectTransform contentRoot;
    [SerializeField] private ScrollRect scrollRect;
    [SerializeField] private TMP_FontAsset font;

    [Header("配色")]
    [SerializeField] private Color headingColor = new Color32(0x21, 0x24, 0x29, 255);
    [SerializeField] private Color bodyColor = new Color32(0x5C, 0x60, 0x68, 255);

    /// <summary>
    /// Awake and Open both call EnsureListeners, and this flag keeps Close from being added to
    /// onClick more than once.
    /// </summary>
    private bool _listenersBound;
    /// <summary>
    /// Set before loading, so a missing asset shows its error text once and is not retried on later
    /// opens.
    /// </summary>
    private bool _contentBuilt;

    private void Awake()
    {
        EnsureListeners();
    }

    private void OnEnable()
    {
        // Removing first keeps a single subscription however often OnEnable runs.
        RM_Locale.Changed -= HandleLanguageChanged;
        RM_Locale.Changed += HandleLanguageChanged;
        RefreshChrome();
    }

    private void OnDisable()
    {
        RM_Locale.Changed -= HandleLanguageChanged;
    }

    private void OnDestroy()
    {
        RM_Locale.Changed -= HandleLanguageChanged;
    }

    /// <summary>パネルを開く。初回のみ本文を組み立て、冒頭までスクロールを戻す。</summary>
    public void Open()
    {
        EnsureListeners();
        EnsureContentBuilt();
        if (root != null)
        {
            root.SetActive(true);
        }
        RefreshChrome();
        if (scrollRect != null)
        {
            // In a ScrollRect, 1 is the top edge. The position is reset on every Open, not only
            // the first.
            scrollRect.verticalNormalizedPosition = 1f; // 冒頭から読む。
        }
        RM_Telemetry.Track("legal.notices.opened");
    }

    public void Close()
    {
        if (root != null)
        {
            root.SetActive(false);
        }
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
    }

    /// <summary>Resources の文書から見出しと本文の段落をその場で組み立てる。</summary>
    private void EnsureContentBuilt()
    {
        // While contentRoot is null the flag stays false, so a later Open builds the body once
        // contentRoot is assigned.
        if (_contentBuilt || contentRoot == null)
        {
            return;
        }

        _contentBuilt = true;
        TextAsset notices = Resources.Load<TextAsset>(NoticesResourcePath);
        if (notices == null)
        {
            CreateBodyText("NoticesMissing", RM_Loc.T("ライセンス表記の読み込みに失敗しました。"), bodyColor, 15f, FontStyles.Normal);
            Debug.LogError("[Legal] ライセンス表記が見つかりません: Resources/" + NoticesResourcePath);
            return;
        }

        foreach (Section section in SplitSections(notices.text))
        {
            if (!string.IsNullOrEmpty(section.Heading))
            {
                CreateBodyText("Heading", section.Heading, headingColor, 19f, FontStyles.Bold);
            }

            if (!string.IsNullOrEmpty(section.Body))
            {
                CreateBodyText("Body", section.Body, bodyColor, 14f, FontStyles.Normal);
            }
        }
    }

    private static IEnumerable<Section> SplitSections(string text)
    {
        // 「## 見出し」ごとに章へ分ける。
        string[] lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
        Section current = new Section();
        StringBuilder body = new StringBuilder();
        foreach (string line in lines)
        {
            if (line.StartsWith(SectionPrefix, System.StringComparison.Ordinal))
            {
                // Trimming '\n' drops blank lines around a body but keeps inner blank lines as
                // paragraph gaps. For example, "## A\n\nx\n\n## B" yields A with body "x", then B
                // with an empty body.
                current.Body = body.ToString().Trim('\n');
                // Skips the empty leading section when the text starts with a heading. A heading
                // without a body is still yielded.
                if (!string.IsNullOrEmpty(current.Heading) || !string.IsNullOrEmpty(current.Body))
                {
                    yield return current;
                }
                // For "##   MIT  ", the substring "  MIT  " trims to "MIT".
                current = new Section { Heading = line.Substring(SectionPrefix.Length).Trim() };
                body.Clear();
                continue;
            }

            body.Append(line).Append('\n');
        }

        // The last section has no following heading to flush it, so it is flushed here.
        current.Body = body.ToString().Trim('\n');
        if (!string.IsNullOrEmpty(current.Heading) || !string.IsNullOrEmpty(current.Body))
        {
            yield return current;
        }
    }

    private void CreateBodyText(string objectName, string content, Color color, float fontSize, FontStyles style)
    {
        GameObject go = new GameObject(objectName, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        go.transform.SetParent(contentRoot, false);
        TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
        text.text = content;
        text.color = color;
        text.fontStyle = style;
        text.textWrappingMode = TextWrappingModes.Normal;
        // With rich text off, angle brackets in license text are shown literally.
        text.richText = false;
        text.raycastTarget = false;
        if (font != null)
        {
            text.font = font;
        }
        text.enableAutoSizing = false;
        text.fontSize = fontSize;
        LayoutElement le = go.GetComponent<LayoutElement>();
        le.minHeight = 0f;
        // A preferredHeight of -1 leaves the height to the text's own preferred size, so long
        // bodies can grow. A flexibleWidth of 1 lets them take the row's spare width.
        le.preferredHeight = -1f;
        le.flexibleWidth = 1f;
    }

    private void RefreshChrome()
    {
        // Only these labels follow the language. Section text built by EnsureContentBuilt is not
        // rebuilt on change.
        if (titleText != null) titleText.text = RM_Loc.T("ライセンス表記");
        if (leadText != null) leadText.text = RM_Loc.T("本ソフトウェアは、以下の第三者ソフトウェア・フォント・AIモデルを利用しています。");
        if (closeButtonLabel != null) closeButtonLabel.text = RM_Loc.T("閉じる");
    }

    private void HandleLanguageChanged(RM_Language language)
    {
        RefreshChrome();
    }
}
