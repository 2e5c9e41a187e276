/*
 * Shows the notices held by RM_NoticeService as cards built at runtime under contentRoot, one per
 * entry. While the component is enabled it listens to RM_NoticeService.Updated. Opening the panel,
 * or an update arriving while root is active, rebuilds every card from RM_NoticeService.Entries
 * and then marks all notices read. Each rebuild destroys the previous cards and creates a date,
 * title, body and optional link button per entry, then sets the status line and refresh button
 * from the service's fetching and error state. The refresh button only asks the service to fetch
 * again; the cards change when its Updated event fires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// お知らせ一覧パネル。
/// 表示するテキストは RM_NoticeService が受け取った内容の翻訳済み文字列。
/// </summary>
public sealed class RM_HomeNoticePanel : MonoBehaviour
{
    [Header("パネル")]
    [SerializeField] private GameObject root;
    [SerializeField] private Button closeButton;
    [SerializeField] private Button refreshButton;
    [SerializeField] private TMP_Text statusText;

    [Header("一覧")]
    [SerializeField] private RectTransform contentRoot;

    [Header("見た目")]
    [SerializeField] private Sprite roundRectSprite;
    [SerializeField] private TMP_FontAsset font;
    [SerializeField] private Color accentColor = new Color32(53, 145, 129, 255);
    [SerializeField] private Color strongTextColor = new Color32(33, 36, 41, 255);
    [SerializeField] private Color softTextColor = new Color32(92, 96, 104, 255);
    [SerializeField] private Color cardColor = new Color32(255, 255, 255, 255);

    private const float CardPaddingX = 20f;
    private const float CardPaddingY = 16f;
    private const float OpenPostButtonWidth = 180f;

    /// <summary>
    /// Set on the first EnsureListeners call, so the button listeners are added once even though
    /// both Awake and Open call it.
    /// </summary>
    private bool _listenersBound;

    private void Awake()
    {
        EnsureListeners();
    }

    private void OnEnable()
    {
        // Removing first keeps the handler subscribed at most once, however many times OnEnable
        // runs.
        RM_NoticeService.Updated -= HandleNoticesUpdated;
        RM_NoticeService.Updated += HandleNoticesUpdated;
    }

    private void OnDisable()
    {
        RM_NoticeService.Updated -= HandleNoticesUpdated;
    }

    private void OnDestroy()
    {
        // Repeats the removal, because a handler left on the static event would keep pointing at
        // this destroyed panel.
        RM_NoticeService.Updated -= HandleNoticesUpdated;
    }

    public void Open()
    {
        // Binds the button listeners here as well, in case Open is reached before Awake; the flag
        // keeps them from being added twice.
        EnsureListeners();
        if (root != null)
        {
            root.SetActive(true);
        }
        Rebuild();

        // 開いた時点で「新着」表示は消す。内容そのものは一覧にそのまま残す。
        RM_NoticeService.MarkAllRead();
    }

    public void Close()
    {
        if (root != null)
        {
            root.SetActive(false);
        }
    }

    public void RequestRefresh()
    {
        // Passes a token tied to this object's destruction, so the fetch is cancelled along with
        // the panel. The task is not awaited; the list changes only when the service raises
        // Updated and HandleNoticesUpdated rebuilds.
        RM_NoticeService.RefreshAsync(this.GetCancellationTokenOnDestroy(), true).Forget();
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
        if (refreshButton != null)
        {
            refreshButton.onClick.AddListener(RequestRefresh);
        }
    }

    private void HandleNoticesUpdated()
    {
        // Ignores updates while the panel is hidden, so notices are not marked read unseen; the
        // next Open rebuilds anyway.
        if (root == null || !root.activeInHierarchy)
        {
            return;
        }
        Rebuild();
        RM_NoticeService.MarkAllRead();
    }

    private void Rebuild()
    {
        if (contentRoot == null)
        {
            return;
        }
        // Walks the children backwards and destroys each one. Unity's Destroy takes effect at the
        // end of the frame, so old cards stay in the hierarchy alongside the new ones until then.
        for (int i = contentRoot.childCount - 1; i >= 0; i--)
        {
            Destroy(contentRoot.GetChild(i).gameObject);
        }

        IReadOnlyList<RM_NoticeEntry> notices = RM_NoticeService.Entries;
        string language = RM_NoticeService.LanguageCode;
        // The index i only names each card. A null entry is skipped in CreateCard but still uses
        // up its index.
        for (int i = 0; i < notices.Count; i++)
        {
            CreateCard(notices[i], language, i);
        }

        // UpdateStatus gets the raw count, with null entries included.
        UpdateStatus(notices.Count);
        if (refreshButton != null)
        {
            // Refresh is disabled while a fetch runs and is re-enabled only by a later Rebuild.
            refreshButton.interactable = !RM_NoticeService.IsFetching;
        }
    }

    private void UpdateStatus(int count)
    {
        if (statusText == null)
        {
            return;
        }
        // Fetching overrides every other state. Otherwise the message depends on whether any
        // notices exist and whether LastError is set. For example, 3 entries with an error show
        // the text saying previously received content is displayed, while 0 entries and no error
        // say there are no notices yet.
        if (RM_NoticeService.IsFetching)
        {
            statusText.text = RM_Loc.T("最新のお知らせを確認しています…");
            return;
        }
        if (count > 0)
        {
            statusText.text = string.IsNullOrEmpty(RM_NoticeService.LastError)
                ? RM_Loc.T("最新のお知らせは X (@TordeNex) でお知らせしています。")
                : RM_Loc.T("通信できなかったため、前回受信した内容を表示しています。");
            return;
        }
        statusText.text = string.IsNullOrEmpty(RM_NoticeService.LastError)
            ? RM_Loc.T("お知らせはまだありません。")
            : RM_Loc.T("お知らせを受信できませんでした。時間をおいて「更新」をお試しください。");
    }

    private void CreateCard(RM_NoticeEntry entry, string language, int index)
    {
        if (entry == null)
        {
            return;
        }

        // Each card stacks its parts vertically with 20/16 padding and 8 spacing. Children fill
        // the width but keep their own heights, so a missing part leaves no gap.
        GameObject card = new GameObject($"NoticeCard_{index}", typeof(RectTransform), typeof(Image), typeof(VerticalLayoutGroup));
        card.transform.SetParent(contentRoot, false);
        Image bg = card.GetComponent<Image>();
        bg.sprite = roundRectSprite;
        bg.type = Image.Type.Sliced;
        bg.color = cardColor;

        VerticalLayoutGroup layout = card.GetComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset((int)CardPaddingX, (int)CardPaddingX, (int)CardPaddingY, (int)CardPaddingY);
        layout.spacing = 8f;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        // 作成日（受信時刻でなく投稿日）
        string dateText = FormatDate(entry.postedAt);
        if (!string.IsNullOrEmpty(dateText))
        {
            CreateText("Date", card.transform, dateText, 14f, softTextColor, FontStyles.Normal);
        }

        // タイトル。空の内容をレイアウトに残さない。
        string title = entry.ResolveTitle(language);
        if (!string.IsNullOrWhiteSpace(title))
        {
            CreateText("Title", card.transform, title, CardPaddingX, strongTextColor, FontStyles.Bold);
        }

        // 本文
        string body = entry.ResolveBody(language);
        if (!string.IsNullOrWhiteSpace(body))
        {
            TMP_Text bodyText = CreateText("Body", card.transform, body, CardPaddingY, strongTextColor, FontStyles.Normal);
            bodyText.lineSpacing = 4f;
        }

        // 任意リンク: 投稿がURLを持つ時だけボタン。無ければ何も作らない。
        if (!IsOpenableUrl(entry.url))
        {
            return;
        }

        // A right-aligned row, 40 high, holds the single button so it sits at the card's right
        // edge instead of stretching.
        GameObject row = new GameObject("ActionRow", typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        row.transform.SetParent(card.transform, false);
        LayoutElement rowLayout = row.GetComponent<LayoutElement>();
        rowLayout.preferredHeight = 40f;

        HorizontalLayoutGroup rowGroup = row.GetComponent<HorizontalLayoutGroup>();
        rowGroup.spacing = 10f;
        rowGroup.childControlWidth = true;
        rowGroup.childControlHeight = true;
        rowGroup.childForceExpandWidth = false;
        rowGroup.childForceExpandHeight = false;
        rowGroup.childAlignment = TextAnchor.MiddleRight;

        // Copies the URL into a local variable so the click handler opens the value read when the
        // card was built.
        string destination = entry.url;
        CreateButton("OpenPostButton", RM_Loc.T("Xで見る"), row.transform, accentColor, Color.white,
            () => Application.OpenURL(destination));
    }

    private TMP_Text CreateText(string name, Transform parent, string value, float fontSize, Color color, FontStyles style)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        TextMeshProUGUI text = go.GetComponent<TextMeshProUGUI>();
        // Falls back to TextMesh Pro's default font asset when no font is assigned.
        text.font = font != null ? font : TMP_Settings.defaultFontAsset;
        text.fontSize = fontSize;
        text.color = color;
        text.fontStyle = style;
        text.alignment = TextAlignmentOptions.TopLeft;
        // Wrapping is on, so long titles and bodies grow the card's height through the layout
        // group.
        text.textWrappingMode = TextWrappingModes.Normal;
        text.text = value;
        return text;
    }

    private void CreateButton(string name, string label, Transform parent, Color background, Color textColor, Action onClick)
    {
        GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        go.transform.SetParent(parent, false);
        Image bg = go.GetComponent<Image>();
        bg.sprite = roundRectSprite;
        bg.type = Image.Type.Sliced;
        bg.color = background;

        LayoutElement layoutElement = go.GetComponent<LayoutElement>();
        layoutElement.minWidth = OpenPostButtonWidth;
        layoutElement.preferredWidth = OpenPostButtonWidth;
        layoutElement.preferredHeight = 36f;
        layoutElement.flexibleWidth = 0f;

        TMP_Text text = CreateText("Label", go.transform, label, CardPaddingY, textColor, FontStyles.Bold);
        RectTransform labelRect = text.rectTransform;
        // Full anchors with zero offsets make the label fill the whole button rect; the label is
        // centred and does not wrap.
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = Vector2.zero;
        labelRect.offsetMax = Vector2.zero;
        text.alignment = TextAlignmentOptions.Center;
        text.textWrappingMode = TextWrappingModes.NoWrap;
        RM_UiTextAutoSize.Apply(text, 0.6f, 8f);

        Button button = go.GetComponent<Button>();
        button.targetGraphic = bg;
        // Wraps the action so that a null onClick does nothing when clicked.
        button.onClick.AddListener(() => onClick?.Invoke());
    }

    private static string FormatDate(string postedAt)
    {
        if (string.IsNullOrWhiteSpace(postedAt))
        {
            return string.Empty;
        }
        // Parses with invariant culture. On success, only year, month and day go into the
        // localized format, so the time of day is dropped. Text that does not parse is shown
        // unchanged rather than hidden.
        if (DateTime.TryParse(postedAt, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime value))
        {
            return RM_Loc.T("{0}年{1}月{2}日", value.Year, value.Month, value.Day);
        }
        return postedAt;
    }

    /// <summary>
    /// http / https の絶対URLだけを開けるものとして扱う。
    /// </summary>
    private static bool IsOpenableUrl(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return false;
        }
        // Trims before parsing so surrounding spaces do not reject a URL. Relative paths fail the
        // absolute check.
        if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out Uri uri))
        {
            return false;
        }
        // Only http and https pass. Schemes such as file or mailto return false, so the card gets
        // no button.
        return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
    }
}
