/*
 * Builds and drives a reusable modal panel: it shows or hides a root object and fills a scrollable
 * content area at runtime with choice cards, list tiles or management cards, a loading spinner, or
 * an empty-state message. Every Show method goes through Open, which clears the previous content
 * and bumps a generation counter. Callers keep the generation that ShowLoading or
 * ShowListIncrementallyAsync returns and pass it back, for example when a thumbnail finishes
 * loading, so that work meant for replaced or hidden content is dropped. The content root switches
 * between a grid layout and a vertical layout, and the new layout group is added one frame after
 * the old one is destroyed. The back button runs the caller's callback when one was given and
 * hides the window otherwise.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Hosts every Show entry point plus the helpers that build cards, thumbnails, text and buttons as
/// child objects of contentRoot.
/// </summary>
public sealed class RM_AituberModalWindow : MonoBehaviour
{
    [Header("Root")]
    [SerializeField] GameObject root;
    [SerializeField] Button closeButton;
    [SerializeField] Button backButton;

    [Header("Text")]
    [SerializeField] TMPro.TMP_Text titleText;
    [SerializeField] TMPro.TMP_Text bodyText;
    [SerializeField] TMPro.TMP_Text statusText;

    [Header("Content")]
    [SerializeField] RectTransform contentRoot;
    [SerializeField] Sprite roundRectSprite;
    [SerializeField] TMPro.TMP_FontAsset font;

    [Header("Colors")]
    [SerializeField] Color accentColor = new Color32(53, 145, 129, 255);
    [SerializeField] Color strongTextColor = new Color32(33, 36, 41, 255);
    [SerializeField] Color softTextColor = new Color32(92, 96, 104, 255);

    /// <summary>
    /// Side length of a grid cell and the preferred height of a tile card; the placeholder icon
    /// padding below is applied inside this size.
    /// </summary>
    const float ListCellSize = 150f;
    const float ListCellSpacing = 10f;
    const float PlaceholderIconPadding = 32f;
    const float ManageCardMinHeight = 124f;
    const float ManageCardPaddingX = 14f;
    const float ManageCardPaddingY = 12f;
    const float ManageCardThumbnailMaxSize = 128f;
    const float ManageCardActionWidth = 138f;
    const float ManageCardActionSpacing = 6f;
    const float ManageCardInfoSpacing = 4f;
    const float ManageCardButtonHeight = 34f;
    const float ManageCardCopyButtonWidth = 112f;
    const float ManageCardTitleFontSize = 19f;
    const float ManageCardDetailFontSize = 13f;
    const float ManageCardIdFontSize = 12f;
    const float ScrollbarWidth = 8f;

    /// <summary>
    /// Callback for the back button in the current view; null means back simply hides the window.
    /// </summary>
    Action _onBack;
    /// <summary>
    /// Set only while a loading card is shown, so Update spins it; cleared whenever content is
    /// invalidated.
    /// </summary>
    RectTransform _spinnerTransform;
    /// <summary>
    /// Incremented by every Hide and every Open, so a captured value stops matching once the
    /// content it belonged to is replaced or hidden.
    /// </summary>
    int _contentGeneration;
    /// <summary>
    /// Incremented on each layout request so that only the most recent deferred swap applies its
    /// change.
    /// </summary>
    int _layoutSwapVersion;
    /// <summary>
    /// Grid already passed to Destroy; GetComponent still returns it until the end of that frame,
    /// so the layout code treats it as missing.
    /// </summary>
    GridLayoutGroup _pendingDestroyGrid;

    /// <summary>
    /// Buttons are wired once for the object's lifetime, and OnDestroy removes the same listeners.
    /// </summary>
    void Awake()
    {
        if (closeButton != null)
            closeButton.onClick.AddListener(Hide);
        if (backButton != null)
            backButton.onClick.AddListener(HandleBack);
        EnsureVerticalScrollbar();
    }

    /// <summary>
    /// Adds a vertical scrollbar only when the content sits inside a ScrollRect that has none, so a
    /// scrollbar set up in the scene is kept as it is.
    /// </summary>
    void EnsureVerticalScrollbar()
    {
        if (contentRoot == null)
            return;
        ScrollRect scrollRect = contentRoot.GetComponentInParent<ScrollRect>();
        if (scrollRect == null || scrollRect.verticalScrollbar != null)
            return;

        GameObject scrollbarObject = new GameObject(
            "VerticalScrollbar",
            typeof(RectTransform),
            typeof(Image),
            typeof(Scrollbar));
        scrollbarObject.transform.SetParent(scrollRect.transform, false);
        RectTransform scrollbarRect = (RectTransform)scrollbarObject.transform;
        scrollbarRect.anchorMin = new Vector2(1f, 0f);
        scrollbarRect.anchorMax = Vector2.one;
        scrollbarRect.pivot = new Vector2(1f, 0.5f);
        // Offsets give a bar 8 units wide, placed 4 units in from the right edge and inset 12
        // units at the top and bottom.
        scrollbarRect.offsetMin = new Vector2(-12f, 12f);
        scrollbarRect.offsetMax = new Vector2(-4f, -12f);

        Image trackImage = scrollbarObject.GetComponent<Image>();
        trackImage.sprite = roundRectSprite;
        trackImage.type = Image.Type.Sliced;
        // Track and handle reuse the accent color at low alpha (0.12) and higher alpha (0.55), so
        // the handle stands out against the track.
        trackImage.color = new Color(accentColor.r, accentColor.g, accentColor.b, 0.12f);

        GameObject slidingAreaObject = new GameObject(
            "Sliding Area",
            typeof(RectTransform));
        slidingAreaObject.transform.SetParent(scrollbarObject.transform, false);
        RectTransform slidingAreaRect = (RectTransform)slidingAreaObject.transform;
        slidingAreaRect.anchorMin = Vector2.zero;
        slidingAreaRect.anchorMax = Vector2.one;
        slidingAreaRect.offsetMin = Vector2.zero;
        slidingAreaRect.offsetMax = Vector2.zero;

        GameObject handleObject = new GameObject(
            "Handle",
            typeof(RectTransform),
            typeof(Image));
        handleObject.transform.SetParent(slidingAreaObject.transform, false);
        RectTransform handleRect = (RectTransform)handleObject.transform;
        handleRect.anchorMin = Vector2.zero;
        handleRect.anchorMax = Vector2.one;
        handleRect.offsetMin = Vector2.zero;
        handleRect.offsetMax = Vector2.zero;

        Image handleImage = handleObject.GetComponent<Image>();
        handleImage.sprite = roundRectSprite;
        handleImage.type = Image.Type.Sliced;
        handleImage.color = new Color(accentColor.r, accentColor.g, accentColor.b, 0.55f);

        Scrollbar scrollbar = scrollbarObject.GetComponent<Scrollbar>();
        scrollbar.handleRect = handleRect;
        scrollbar.targetGraphic = handleImage;
        scrollbar.direction = Scrollbar.Direction.BottomToTop;

        scrollRect.verticalScrollbar = scrollbar;
        // AutoHideAndExpandViewport hides the bar and widens the viewport when the content fits
        // without scrolling.
        scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
    }

    /// <summary>
    /// Turns the spinner clockwise at 180 degrees per second; unscaled time keeps it moving when
    /// the time scale is zero.
    /// </summary>
    void Update()
    {
        const float SpinnerDegreesPerSecond = 180f;
        if (_spinnerTransform != null)
            _spinnerTransform.Rotate(0f, 0f, -SpinnerDegreesPerSecond * Time.unscaledDeltaTime);
    }

    void OnDestroy()
    {
        if (closeButton != null)
            closeButton.onClick.RemoveListener(Hide);
        if (backButton != null)
            backButton.onClick.RemoveListener(HandleBack);
    }

    /// <summary>
    /// Dropping _onBack and invalidating the content makes any pending incremental build, layout
    /// swap or thumbnail update see a stale generation; the buttons are re-enabled in case a
    /// loading view disabled them.
    /// </summary>
    public void Hide()
    {
        _onBack = null;
        InvalidateContent();
        SetChromeInteractable(true);
        if (root != null)
            root.SetActive(false);
    }

    /// <summary>
    /// Shows one clickable card per action with the back button hidden; a null or empty list
    /// produces the empty-state card instead.
    /// </summary>
    public void ShowChoice(
        string title,
        string body,
        IReadOnlyList<ModalAction> actions)
    {
        Open(title, body, null);
        SetBackVisible(false);

        if (actions == null || actions.Count == 0)
        {
            CreateEmptyState(RM_Loc.T("表示できる選択肢がありません。"));
            return;
        }

        foreach (ModalAction action in actions)
            CreateActionCard(action);
    }

    /// <summary>
    /// Shows items as grid tiles, or as full-width management cards if any item has a management
    /// callback, in which case every item in the list gets the vertical layout. Null or empty items
    /// show emptyMessage, or a default text when that is blank.
    /// </summary>
    public void ShowList(
        string title,
        string body,
        IReadOnlyList<ListItem> items,
        string emptyMessage,
        Action onBack)
    {
        Open(title, body, onBack);
        SetBackVisible(onBack != null);

        if (items == null || items.Count == 0)
        {
            CreateEmptyState(string.IsNullOrWhiteSpace(emptyMessage)
                ? RM_Loc.T("表示できる項目がありません。")
                : emptyMessage);
            return;
        }

        SetContentGridLayout(!UsesManageCards(items));
        foreach (ListItem item in items)
            CreateListItem(item);
    }

    /// <summary>
    /// True as soon as one non-null item reports UseManageCard; null entries are skipped.
    /// </summary>
    static bool UsesManageCards(IReadOnlyList<ListItem> items)
    {
        if (items == null)
            return false;

        foreach (ListItem item in items)
        {
            if (item != null && item.UseManageCard)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Builds the list over several frames and returns the generation it built into, or -1 if the
    /// content was replaced, the window hidden or ct cancelled between items. For example, with 10
    /// items and itemsPerFrame 4, items 0-3 are created, a frame passes, then 4-7, another frame,
    /// then 8-9, and there is no wait after the last batch. Values below 1 become 1. A cancellation
    /// that arrives during the frame wait comes out of the await as an exception instead of -1.
    /// </summary>
    public async UniTask<int> ShowListIncrementallyAsync(
        string title,
        string body,
        IReadOnlyList<ListItem> items,
        string emptyMessage,
        Action onBack,
        int itemsPerFrame,
        System.Threading.CancellationToken ct)
    {
        Open(title, body, onBack);
        SetBackVisible(onBack != null);
        // Captured after Open has bumped the counter, so this value identifies the content this
        // call builds.
        int generation = _contentGeneration;

        if (items == null || items.Count == 0)
        {
            CreateEmptyState(string.IsNullOrWhiteSpace(emptyMessage)
                ? RM_Loc.T("表示できる項目がありません。")
                : emptyMessage);
            // The empty case still returns a valid generation, not -1, because the view is
            // complete.
            return generation;
        }

        SetContentGridLayout(!UsesManageCards(items));
        int batchSize = Mathf.Max(1, itemsPerFrame);
        for (int i = 0; i < items.Count; i++)
        {
            // Checked before each item, so a newer Show call or Hide between frames stops this
            // loop from adding items to someone else's content.
            if (!IsContentGenerationCurrent(generation) || ct.IsCancellationRequested)
                return -1;

            CreateListItem(items[i]);
            if ((i + 1) % batchSize == 0 && i + 1 < items.Count)
            {
                await UniTask.NextFrame(PlayerLoopTiming.Update, ct);
                // Rechecked after the wait because the window may have been reopened or hidden
                // during that frame.
                if (!IsContentGenerationCurrent(generation))
                    return -1;
            }
        }
        return generation;
    }

    /// <summary>
    /// Disables close and back while loading, since Open re-enables them first and this call turns
    /// them off again; the next Open or Hide restores them. Returns the generation the caller must
    /// pass back to see whether the loading view is still the one on screen.
    /// </summary>
    public int ShowLoading(string title, string body, string status = null)
    {
        Open(title, body, null);
        SetBackVisible(false);
        SetChromeInteractable(false);
        if (statusText != null)
            statusText.text = string.IsNullOrWhiteSpace(status) ? RM_Loc.T("ロード中...") : status;
        CreateLoadingState();
        return _contentGeneration;
    }

    /// <summary>
    /// Maps each shown item, by reference, to its icon Image so a thumbnail loaded later can be
    /// placed in the right card; cleared together with the content.
    /// </summary>
    readonly Dictionary<ListItem, Image> _listItemThumbnails = new Dictionary<ListItem, Image>();

    /// <summary>
    /// Swaps in a loaded sprite for an item already on screen. It returns false for a null item or
    /// sprite, a stale generation, a hidden window, an item not shown in this content, or an image
    /// that has been destroyed.
    /// </summary>
    public bool TrySetListItemThumbnail(ListItem item, Sprite sprite, int generation)
    {
        if (item == null || sprite == null || !IsContentGenerationCurrent(generation))
            return false;
        if (!_listItemThumbnails.TryGetValue(item, out Image target) || target == null)
            return false;

        // White tint and zero offsets remove the placeholder coloring and padding so the sprite
        // fills its frame unchanged.
        target.sprite = sprite;
        target.color = Color.white;
        RectTransform rect = target.rectTransform;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        return true;
    }

    /// <summary>
    /// Also requires the root to be active, so a generation counts as stale while the window is
    /// hidden, and always when root is unassigned.
    /// </summary>
    public bool IsContentGenerationCurrent(int generation)
    {
        return generation == _contentGeneration
            && root != null
            && root.activeInHierarchy;
    }

    /// <summary>
    /// Shows only text with no content cards; a blank status clears the status line.
    /// </summary>
    public void ShowMessage(
        string title,
        string body,
        string status,
        Action onBack)
    {
        Open(title, body, onBack);
        SetBackVisible(onBack != null);
        if (statusText != null)
            statusText.text = string.IsNullOrWhiteSpace(status) ? string.Empty : status;
    }

    /// <summary>
    /// Every Show method starts here. The order matters: the back callback and buttons are reset
    /// and the root activated before ClearContent bumps the generation, and the content is set back
    /// to a vertical layout so callers that want a grid must ask for it afterwards.
    /// </summary>
    void Open(string title, string body, Action onBack)
    {
        _onBack = onBack;
        SetChromeInteractable(true);
        if (root != null)
            root.SetActive(true);
        ClearContent();
        SetContentGridLayout(false);

        if (titleText != null)
            titleText.text = title;
        if (bodyText != null)
            bodyText.text = body;
        if (statusText != null)
            statusText.text = string.Empty;
    }

    /// <summary>
    /// Switches contentRoot between grid and vertical layout. An existing usable component is only
    /// enabled or reconfigured; otherwise the old group is destroyed and a deferred swap adds the
    /// new one. Example: from grid view, Open asks for vertical, which destroys the grid and
    /// schedules a vertical add; ShowList then asks for grid, sees the grid as pending destroy,
    /// schedules a grid add and bumps the version, so next frame only the grid is added.
    /// </summary>
    void SetContentGridLayout(bool useGrid)
    {
        if (contentRoot == null)
            return;

        // Both values are captured now so the deferred swap can tell whether a newer request or
        // new content arrived during the frame it waits.
        int version = ++_layoutSwapVersion;
        int generation = _contentGeneration;
        VerticalLayoutGroup verticalLayout = contentRoot.GetComponent<VerticalLayoutGroup>();
        GridLayoutGroup gridLayout = contentRoot.GetComponent<GridLayoutGroup>();

        if (useGrid)
        {
            // Grid already present and not being destroyed: reuse it and just turn the vertical
            // group off.
            if (gridLayout != null && gridLayout != _pendingDestroyGrid)
            {
                ConfigureGridLayout(gridLayout);
                gridLayout.enabled = true;
                if (verticalLayout != null)
                    verticalLayout.enabled = false;
                return;
            }

            if (verticalLayout != null)
                Destroy(verticalLayout);
            SwapContentLayoutAsync(true, generation, version).Forget();
            return;
        }

        if (gridLayout != null && gridLayout != _pendingDestroyGrid)
        {
            // Remember the grid, because GetComponent keeps returning it for the rest of this
            // frame even though it is going away.
            _pendingDestroyGrid = gridLayout;
            Destroy(gridLayout);
            SwapContentLayoutAsync(false, generation, version).Forget();
            return;
        }

        // No vertical group at all, which happens after a grid was destroyed; one is added on the
        // next frame.
        if (verticalLayout == null)
        {
            SwapContentLayoutAsync(false, generation, version).Forget();
            return;
        }

        verticalLayout.enabled = true;
    }

    /// <summary>
    /// Adds the requested layout group one frame later, after Destroy has actually removed the
    /// previous component. The change is skipped if another layout request or new content came in
    /// meanwhile, and destroying this component cancels the wait quietly.
    /// </summary>
    async UniTaskVoid SwapContentLayoutAsync(bool useGrid, int generation, int version)
    {
        try
        {
            await UniTask.NextFrame(PlayerLoopTiming.Update, this.GetCancellationTokenOnDestroy());
            if (version != _layoutSwapVersion
                || generation != _contentGeneration
                || contentRoot == null)
            {
                return;
            }

            if (useGrid)
            {
                GridLayoutGroup gridLayout = contentRoot.gameObject.AddComponent<GridLayoutGroup>();
                // AddComponent can return null when the object still carries a conflicting layout
                // component, so the failure is logged and the content is left without that layout.
                if (gridLayout == null)
                {
                    Debug.LogWarning("RM_AituberModalWindow: Content への GridLayoutGroup 追加に失敗しました。");
                    return;
                }
                ConfigureGridLayout(gridLayout);
            }
            else
            {
                VerticalLayoutGroup verticalLayout = contentRoot.gameObject.AddComponent<VerticalLayoutGroup>();
                if (verticalLayout == null)
                {
                    Debug.LogWarning("RM_AituberModalWindow: Content への VerticalLayoutGroup 追加に失敗しました。");
                    return;
                }
                ConfigureVerticalLayout(verticalLayout);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    /// <summary>
    /// 150 by 150 cells with 10 units of spacing, centered at the top; the grid sizes cards by cell
    /// and ignores their preferred height.
    /// </summary>
    static void ConfigureGridLayout(GridLayoutGroup gridLayout)
    {
        gridLayout.cellSize = new Vector2(ListCellSize, ListCellSize);
        gridLayout.spacing = new Vector2(ListCellSpacing, ListCellSpacing);
        gridLayout.childAlignment = TextAnchor.UpperCenter;
    }

    /// <summary>
    /// Children stretch to the full width and keep their own preferred heights.
    /// </summary>
    static void ConfigureVerticalLayout(VerticalLayoutGroup verticalLayout)
    {
        verticalLayout.spacing = ListCellSpacing;
        verticalLayout.childControlWidth = true;
        verticalLayout.childControlHeight = true;
        verticalLayout.childForceExpandWidth = true;
        verticalLayout.childForceExpandHeight = false;
    }

    /// <summary>
    /// Runs the view's back callback if there is one, leaving the window open so the callback can
    /// show another view; otherwise it closes.
    /// </summary>
    void HandleBack()
    {
        if (_onBack != null)
        {
            _onBack();
            return;
        }
        Hide();
    }

    /// <summary>
    /// Deactivates the whole back button object instead of only disabling it, so it disappears from
    /// views with nowhere to go back to.
    /// </summary>
    void SetBackVisible(bool visible)
    {
        if (backButton != null)
            backButton.gameObject.SetActive(visible);
    }

    void SetChromeInteractable(bool interactable)
    {
        if (closeButton != null)
            closeButton.interactable = interactable;
        if (backButton != null)
            backButton.interactable = interactable;
    }

    /// <summary>
    /// Called by both Hide and ClearContent; bumping the generation, dropping the spinner and
    /// forgetting thumbnail targets keep later callbacks from touching objects that are about to be
    /// destroyed.
    /// </summary>
    void InvalidateContent()
    {
        _contentGeneration++;
        _spinnerTransform = null;
        _listItemThumbnails.Clear();
    }

    /// <summary>
    /// Children are detached before Destroy because destruction only happens at the end of the
    /// frame; detached, they no longer count in contentRoot's layout or child count while new
    /// content is built this frame.
    /// </summary>
    void ClearContent()
    {
        InvalidateContent();
        if (contentRoot == null)
            return;

        // Walks backwards because detaching a child moves the indices of the ones after it.
        for (int i = contentRoot.childCount - 1; i >= 0; i--)
        {
            Transform child = contentRoot.GetChild(i);
            child.SetParent(null, false);
            Destroy(child.gameObject);
        }
    }

    /// <summary>
    /// Builds a card with a ring of segments and a loading label, and stores the ring so Update can
    /// rotate it.
    /// </summary>
    void CreateLoadingState()
    {
        const float LoadingCardHeight = 180f;
        const float SegmentRadius = 19f;
        const int SegmentCount = 8;
        // 8 segments give 45 degrees between neighbors.
        const float SegmentDegrees = 360f / SegmentCount;

        GameObject card = CreateCard("LoadingState", LoadingCardHeight);
        VerticalLayoutGroup layout = card.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(18, 18, 24, 24);
        layout.spacing = 12f;
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        GameObject spinner = new GameObject(
            "Spinner",
            typeof(RectTransform),
            typeof(LayoutElement));
        spinner.transform.SetParent(card.transform, false);
        LayoutElement spinnerLayout = spinner.GetComponent<LayoutElement>();
        spinnerLayout.preferredWidth = 56f;
        spinnerLayout.preferredHeight = 56f;
        spinnerLayout.flexibleWidth = 0f;
        _spinnerTransform = spinner.GetComponent<RectTransform>();

        for (int i = 0; i < SegmentCount; i++)
        {
            GameObject segment = new GameObject(
                string.Format("Segment{0}", i),
                typeof(RectTransform),
                typeof(Image));
            segment.transform.SetParent(spinner.transform, false);
            RectTransform segmentRect = segment.GetComponent<RectTransform>();
            segmentRect.anchorMin = segmentRect.anchorMax = new Vector2(0.5f, 0.5f);
            segmentRect.sizeDelta = new Vector2(6f, 16f);
            float angle = i * SegmentDegrees;
            // Rotates a point 19 units above the center by the segment angle, so segments sit
            // evenly on a circle; the matching local rotation points each one outward.
            segmentRect.anchoredPosition = Quaternion.Euler(0f, 0f, angle) * new Vector3(0f, SegmentRadius, 0f);
            segmentRect.localRotation = Quaternion.Euler(0f, 0f, angle);

            Image segmentImage = segment.GetComponent<Image>();
            segmentImage.sprite = roundRectSprite;
            // Sliced mode needs a sprite; without one the segment falls back to a plain rectangle.
            segmentImage.type = roundRectSprite != null ? Image.Type.Sliced : Image.Type.Simple;
            segmentImage.color = new Color(
                accentColor.r,
                accentColor.g,
                accentColor.b,
                Mathf.Lerp(0.25f, 1f, (i + 1f) / SegmentCount));
            segmentImage.raycastTarget = false;
        }

        TMPro.TMP_Text loadingText = CreateText(
            "LoadingText",
            card.transform,
            RM_Loc.T("ロード中..."),
            17f,
            strongTextColor,
            TMPro.FontStyles.Bold,
            28f);
        loadingText.alignment = TMPro.TextAlignmentOptions.Center;
    }

    /// <summary>
    /// Card 104 units high with a 72-unit icon and a title and detail column; a null action still
    /// produces a card with a fallback title, and clicking it then does nothing.
    /// </summary>
    void CreateActionCard(ModalAction action)
    {
        GameObject card = CreateCard("ActionCard", 104f);
        HorizontalLayoutGroup layout = card.AddComponent<HorizontalLayoutGroup>();
        layout.padding = new RectOffset(16, 16, 14, 14);
        layout.spacing = ManageCardPaddingX;
        layout.childAlignment = TextAnchor.MiddleLeft;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;

        CreateThumbnail(card.transform, action?.icon, accentColor, 72f);
        GameObject textColumn = CreateVerticalGroup("TextColumn", card.transform, 4f, 76f, 1f);
        CreateText("Title", textColumn.transform, action?.title ?? RM_Loc.T("未設定"), 20f, strongTextColor, TMPro.FontStyles.Bold, 28f);
        CreateText("Detail", textColumn.transform, action?.detail ?? string.Empty, 15f, softTextColor, TMPro.FontStyles.Normal, 42f);

        Button button = card.AddComponent<Button>();
        button.targetGraphic = card.GetComponent<Image>();
        // The lambda tolerates a null action or a null onClick, so a click never throws for a card
        // without a handler.
        button.onClick.AddListener(() => { action?.onClick?.Invoke(); });
    }

    /// <summary>
    /// Items with management callbacks become full cards; all others become square grid tiles whose
    /// icon fills the tile.
    /// </summary>
    void CreateListItem(ListItem item)
    {
        if (item != null && item.UseManageCard)
        {
            CreateManageCard(item);
            return;
        }

        // A null item yields a disabled placeholder tile instead of being skipped.
        bool isAvailable = item != null && item.isAvailable;
        bool usesPlaceholder = item == null || item.thumbnail == null || item.thumbnailIsPlaceholder;
        GameObject card = CreateCard("CharacterItem", ListCellSize);
        // Placeholders are tinted with the accent color when available and grey when not; real
        // thumbnails are drawn untinted in white.
        Color thumbnailColor = usesPlaceholder
            ? (isAvailable ? accentColor : new Color32(154, 160, 168, 255))
            : Color.white;
        // The 32-unit inset leaves an 86-unit placeholder icon inside the 150-unit tile, while a
        // real thumbnail uses the whole tile.
        float thumbnailPadding = usesPlaceholder ? PlaceholderIconPadding : 0f;
        Image thumbnailImage = CreateThumbnail(
            card.transform,
            item?.thumbnail,
            thumbnailColor,
            ListCellSize,
            thumbnailPadding,
            true);
        if (item != null && thumbnailImage != null)
            _listItemThumbnails[item] = thumbnailImage;
        Button button = card.AddComponent<Button>();
        button.targetGraphic = card.GetComponent<Image>();
        // Unavailable tiles are shown but cannot be clicked.
        button.interactable = isAvailable;
        button.onClick.AddListener(() => { item?.onClick?.Invoke(); });
    }

    /// <summary>
    /// Builds a row card with thumbnail, info column and action buttons, sizing the card from
    /// measured line heights and the number of buttons.
    /// </summary>
    void CreateManageCard(ListItem item)
    {
        bool isAvailable = item.isAvailable;
        bool usesPlaceholder = item.thumbnail == null || item.thumbnailIsPlaceholder;
        // Buttons are at least 34 units high and grow if the label box for 16-point text in this
        // font needs more room.
        float buttonHeight = Mathf.Max(
            ManageCardButtonHeight,
            RM_UiTextAutoSize.ResolveButtonLabelBoxHeight(font, 16f));
        bool hasDetail = !string.IsNullOrWhiteSpace(item.detail);
        float titleHeight = Mathf.Ceil(RM_UiTextAutoSize.ResolveLineHeight(font, ManageCardTitleFontSize));
        float detailHeight = Mathf.Ceil(RM_UiTextAutoSize.ResolveLineHeight(font, ManageCardDetailFontSize));
        // The id row must be as tall as a button when it holds the copy button, and only one id
        // line tall otherwise.
        float idRowHeight = item.onCopyId != null
            ? buttonHeight
            : Mathf.Ceil(RM_UiTextAutoSize.ResolveLineHeight(font, ManageCardIdFontSize));
        float infoHeight = titleHeight + ManageCardInfoSpacing + idRowHeight
            + (hasDetail ? detailHeight + ManageCardInfoSpacing : 0f);
        int actionCount = CountManageActions(item);
        // Example: with all four actions and 34-unit buttons, 4 x 34 + 3 x 6 = 154. That exceeds
        // the 100 minimum and, when the info column is shorter, sets the card height to 154, the
        // card's preferred height to 154 + 2 x 12 = 178, and caps the thumbnail at 128.
        float actionHeight = actionCount > 0
            ? actionCount * buttonHeight + (actionCount - 1) * ManageCardActionSpacing
            : 0f;
        float cardHeight = Mathf.Max(
            100f,
            Mathf.Max(actionHeight, infoHeight));
        float thumbnailSize = Mathf.Min(cardHeight, ManageCardThumbnailMaxSize);

        GameObject card = CreateCard("CharacterManageCard", cardHeight + ManageCardPaddingY * 2f);
        HorizontalLayoutGroup cardLayout = card.AddComponent<HorizontalLayoutGroup>();
        cardLayout.padding = new RectOffset(
            Mathf.RoundToInt(ManageCardPaddingX),
            Mathf.RoundToInt(ManageCardPaddingX),
            Mathf.RoundToInt(ManageCardPaddingY),
            Mathf.RoundToInt(ManageCardPaddingY));
        cardLayout.spacing = ManageCardPaddingX;
        cardLayout.childAlignment = TextAnchor.MiddleLeft;
        cardLayout.childControlWidth = true;
        cardLayout.childControlHeight = true;
        cardLayout.childForceExpandWidth = false;
        cardLayout.childForceExpandHeight = false;

        Color thumbnailColor = usesPlaceholder
            ? (isAvailable ? accentColor : new Color32(154, 160, 168, 255))
            : Color.white;
        float iconPadding = usesPlaceholder ? 16f : 0f;
        Image thumbnail = CreateThumbnail(
            card.transform,
            item.thumbnail,
            thumbnailColor,
            thumbnailSize,
            iconPadding,
            false);
        // Stored so a thumbnail that loads later can replace the placeholder in this card too.
        if (thumbnail != null)
            _listItemThumbnails[item] = thumbnail;

        GameObject info = CreateVerticalGroup("Info", card.transform, 4f, infoHeight, 1f);
        LayoutElement infoLayout = info.GetComponent<LayoutElement>();
        // A zero minimum width lets the info column shrink beside the fixed thumbnail and action
        // column, with the no-wrap lines cut off by ellipsis.
        infoLayout.minWidth = 0f;
        string titleValue = string.IsNullOrWhiteSpace(item.title)
            ? RM_Loc.T("名前未設定")
            : item.title;
        if (!string.IsNullOrWhiteSpace(item.badgeText))
            titleValue += "  [" + item.badgeText + "]";
        TMPro.TMP_Text titleText = CreateText(
            "Title",
            info.transform,
            titleValue,
            ManageCardTitleFontSize,
            strongTextColor,
            TMPro.FontStyles.Bold,
            titleHeight);
        titleText.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        if (hasDetail)
        {
            TMPro.TMP_Text detailText = CreateText(
                "Detail",
                info.transform,
                item.detail,
                ManageCardDetailFontSize,
                softTextColor,
                TMPro.FontStyles.Normal,
                detailHeight);
            detailText.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        }
        GameObject idRow = new GameObject("IdRow", typeof(RectTransform), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        idRow.transform.SetParent(info.transform, false);
        idRow.GetComponent<LayoutElement>().preferredHeight = idRowHeight;
        HorizontalLayoutGroup idRowLayout = idRow.GetComponent<HorizontalLayoutGroup>();
        idRowLayout.spacing = 8f;
        idRowLayout.childAlignment = TextAnchor.MiddleLeft;
        idRowLayout.childControlWidth = true;
        idRowLayout.childControlHeight = true;
        idRowLayout.childForceExpandWidth = false;
        idRowLayout.childForceExpandHeight = false;
        TMPro.TMP_Text idText = CreateText(
            "ModelId",
            idRow.transform,
            RM_Loc.T("モデルID: {0}", string.IsNullOrWhiteSpace(item.idText)
                ? "-"
                : item.idText),
            ManageCardIdFontSize,
            softTextColor,
            TMPro.FontStyles.Normal,
            idRowHeight);
        idText.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        // The id text takes up all spare width, pushing the copy button to the right end of the
        // row.
        idText.GetComponent<LayoutElement>().flexibleWidth = 1f;
        if (item.onCopyId != null)
        {
            CreateManageButton(
                "CopyIdButton",
                RM_Loc.T("IDをコピー"),
                idRow.transform,
                new Color32(238, 243, 241, 255),
                accentColor,
                ManageCardCopyButtonWidth,
                buttonHeight,
                item.onCopyId,
                true);
        }

        // Items whose only management callback is copy-id get no action column; onCopyId is
        // excluded from the count because its button lives in the id row.
        if (actionCount <= 0)
            return;

        GameObject actions = CreateVerticalGroup(
            "Actions",
            card.transform,
            ManageCardActionSpacing,
            actionHeight,
            0f);
        // Fixed 138-unit column so every action button has the same width.
        LayoutElement actionsLayout = actions.GetComponent<LayoutElement>();
        actionsLayout.minWidth = ManageCardActionWidth;
        actionsLayout.preferredWidth = ManageCardActionWidth;
        // Buttons are added in the same order and under the same conditions that
        // CountManageActions counts, so actionHeight matches what is built.
        if (item.onSelect != null)
        {
            // When unavailable, the select button stays visible but disabled and shows the item's
            // own reason or a default text.
            CreateManageButton(
                "SelectButton",
                isAvailable
                    ? RM_Loc.T("選択")
                    : string.IsNullOrWhiteSpace(item.unavailableLabel)
                        ? RM_Loc.T("選択できません")
                        : item.unavailableLabel,
                actions.transform,
                accentColor,
                Color.white,
                ManageCardActionWidth,
                buttonHeight,
                item.onSelect,
                isAvailable);
        }
        if (item.onRename != null)
        {
            CreateManageButton(
                "RenameButton",
                RM_Loc.T("名前をつける"),
                actions.transform,
                new Color32(238, 243, 241, 255),
                accentColor,
                ManageCardActionWidth,
                buttonHeight,
                item.onRename,
                true);
        }
        if (item.onExport != null)
        {
            CreateManageButton(
                "ExportButton",
                RM_Loc.T("書き出す"),
                actions.transform,
                new Color32(238, 243, 241, 255),
                accentColor,
                ManageCardActionWidth,
                buttonHeight,
                item.onExport,
                true);
        }
        if (item.onDelete != null)
        {
            // Delete uses a translucent red background with red text, setting it apart from the
            // light buttons above it.
            CreateManageButton(
                "DeleteButton",
                RM_Loc.T("削除"),
                actions.transform,
                new Color(0.84f, 0.40f, 0.33f, 0.13f),
                new Color32(215, 103, 83, 255),
                ManageCardActionWidth,
                buttonHeight,
                item.onDelete,
                true);
        }
    }

    /// <summary>
    /// Counts the callbacks that get buttons in the action column; copy-id is left out because its
    /// button sits in the id row.
    /// </summary>
    static int CountManageActions(ListItem item)
    {
        int count = 0;
        if (item.onSelect != null)
            count++;
        if (item.onRename != null)
            count++;
        if (item.onExport != null)
            count++;
        if (item.onDelete != null)
            count++;
        return count;
    }

    /// <summary>
    /// Creates a fixed-size rounded button with a centered single-line label; height is raised so
    /// the 16-point label fits even if the caller passed less.
    /// </summary>
    void CreateManageButton(
        string name,
        string label,
        Transform parent,
        Color background,
        Color textColor,
        float width,
        float height,
        Action onClick,
        bool interactable)
    {
        height = Mathf.Max(
            height,
            RM_UiTextAutoSize.ResolveButtonLabelBoxHeight(font, 16f));
        GameObject buttonObject = new GameObject(
            name,
            typeof(RectTransform),
            typeof(Image),
            typeof(Button),
            typeof(LayoutElement));
        buttonObject.transform.SetParent(parent, false);
        LayoutElement layout = buttonObject.GetComponent<LayoutElement>();
        layout.minWidth = width;
        layout.preferredWidth = width;
        layout.minHeight = height;
        layout.preferredHeight = height;
        layout.flexibleWidth = 0f;

        Image image = buttonObject.GetComponent<Image>();
        image.sprite = roundRectSprite;
        image.type = Image.Type.Sliced;
        image.color = background;

        TMPro.TMP_Text labelText = CreateText(
            "Label",
            buttonObject.transform,
            label,
            16f,
            textColor,
            TMPro.FontStyles.Bold,
            height);
        labelText.alignment = TMPro.TextAlignmentOptions.Center;
        labelText.textWrappingMode = TMPro.TextWrappingModes.NoWrap;
        // The label ignores raycasts so clicks land on the button image, which is the button's
        // target graphic.
        labelText.raycastTarget = false;
        RectTransform labelRect = labelText.rectTransform;
        // Label stretched over the whole button so centering happens within the button's bounds.
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = Vector2.zero;
        labelRect.offsetMax = Vector2.zero;

        Button button = buttonObject.GetComponent<Button>();
        button.targetGraphic = image;
        button.interactable = interactable;
        // Wrapped in a lambda that checks for null, so a missing callback makes a click do nothing
        // instead of throwing.
        button.onClick.AddListener(() => { onClick?.Invoke(); });
        RM_UiTextAutoSize.ApplyButtonLabels(button);
    }

    /// <summary>
    /// Single 180-unit card with the message centered; used whenever a list has nothing to show.
    /// </summary>
    void CreateEmptyState(string message)
    {
        GameObject card = CreateCard("EmptyState", 180f);
        VerticalLayoutGroup layout = card.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(18, 18, 28, 28);
        layout.spacing = 8f;
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = true;
        layout.childForceExpandHeight = false;

        TMPro.TMP_Text empty = CreateText("Message", card.transform, message, 17f, softTextColor, TMPro.FontStyles.Normal, 74f);
        empty.alignment = TMPro.TextAlignmentOptions.Center;
    }

    /// <summary>
    /// Every content card is parented directly to contentRoot, so the active layout group there
    /// positions it; preferredHeight applies only in vertical mode, because the grid uses its cell
    /// size.
    /// </summary>
    GameObject CreateCard(string name, float preferredHeight)
    {
        GameObject card = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        card.transform.SetParent(contentRoot, false);

        Image image = card.GetComponent<Image>();
        image.sprite = roundRectSprite;
        image.type = Image.Type.Sliced;
        // Nearly opaque white (alpha 238 of 255) so the backdrop shows through slightly.
        image.color = new Color32(255, 255, 255, 238);

        LayoutElement layout = card.GetComponent<LayoutElement>();
        layout.preferredHeight = preferredHeight;
        return card;
    }

    /// <summary>
    /// Returns the inner icon Image, not the frame, because that is what later thumbnail updates
    /// change. The frame shows the tint at 0.14 alpha as a backdrop, and the icon is inset by
    /// iconPadding on every side.
    /// </summary>
    Image CreateThumbnail(Transform parent, Sprite sprite, Color color, float size,
        float iconPadding = 16f, bool fillParent = false)
    {
        GameObject frame = new GameObject("ThumbnailFrame", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        frame.transform.SetParent(parent, false);
        // Stretching to the parent is needed for grid tiles, whose card has no layout group;
        // inside a layout group the LayoutElement sizes control the frame instead.
        if (fillParent)
        {
            RectTransform frameRect = frame.GetComponent<RectTransform>();
            frameRect.anchorMin = Vector2.zero;
            frameRect.anchorMax = Vector2.one;
            frameRect.offsetMin = Vector2.zero;
            frameRect.offsetMax = Vector2.zero;
        }

        Image frameImage = frame.GetComponent<Image>();
        frameImage.sprite = roundRectSprite;
        frameImage.type = Image.Type.Sliced;
        frameImage.color = new Color(color.r, color.g, color.b, 0.14f);

        LayoutElement frameLayout = frame.GetComponent<LayoutElement>();
        frameLayout.minWidth = size;
        frameLayout.preferredWidth = size;
        frameLayout.preferredHeight = size;
        frameLayout.flexibleWidth = 0f;

        GameObject icon = new GameObject("Icon", typeof(RectTransform), typeof(Image));
        icon.transform.SetParent(frame.transform, false);
        RectTransform iconRect = icon.GetComponent<RectTransform>();
        iconRect.anchorMin = Vector2.zero;
        iconRect.anchorMax = Vector2.one;
        iconRect.offsetMin = new Vector2(iconPadding, iconPadding);
        iconRect.offsetMax = new Vector2(-iconPadding, -iconPadding);

        Image iconImage = icon.GetComponent<Image>();
        iconImage.sprite = sprite;
        iconImage.color = color;
        // preserveAspect keeps non-square thumbnails from being stretched to the square frame.
        iconImage.preserveAspect = true;
        iconImage.raycastTarget = false;
        return iconImage;
    }

    /// <summary>
    /// Column whose minimum height equals its preferred height, so the parent layout cannot squeeze
    /// it below the height computed for its contents.
    /// </summary>
    GameObject CreateVerticalGroup(string name, Transform parent, float spacing, float preferredHeight, float flexibleWidth)
    {
        GameObject group = new GameObject(name, typeof(RectTransform), typeof(LayoutElement), typeof(VerticalLayoutGroup));
        group.transform.SetParent(parent, false);

        LayoutElement layout = group.GetComponent<LayoutElement>();
        layout.preferredHeight = preferredHeight;
        layout.minHeight = preferredHeight;
        layout.flexibleWidth = flexibleWidth;

        VerticalLayoutGroup verticalLayout = group.GetComponent<VerticalLayoutGroup>();
        verticalLayout.spacing = spacing;
        verticalLayout.childControlWidth = true;
        verticalLayout.childControlHeight = true;
        verticalLayout.childForceExpandWidth = true;
        verticalLayout.childForceExpandHeight = false;
        return group;
    }

    /// <summary>
    /// Creates a TextMeshPro label with wrapping and ellipsis on by default; callers that need one
    /// line switch wrapping off afterwards. Falls back to TMP's default font when no font asset is
    /// assigned.
    /// </summary>
    TMPro.TMP_Text CreateText(string name, Transform parent, string value, float size, Color color, TMPro.FontStyles style, float preferredHeight)
    {
        GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TMPro.TextMeshProUGUI), typeof(LayoutElement));
        textObject.transform.SetParent(parent, false);

        TMPro.TextMeshProUGUI text = textObject.GetComponent<TMPro.TextMeshProUGUI>();
        text.text = value;
        text.font = font != null ? font : TMPro.TMP_Settings.defaultFontAsset;
        text.fontSize = size;
        text.color = color;
        text.fontStyle = style;
        text.textWrappingMode = TMPro.TextWrappingModes.Normal;
        text.overflowMode = TMPro.TextOverflowModes.Ellipsis;
        RM_UiTextAutoSize.EnsureLineFits(text, preferredHeight);
        return text;
    }

    /// <summary>
    /// Data for one choice card; every field may be left null.
    /// </summary>
    public sealed class ModalAction
    {
        public string title;
        public string detail;
        public Sprite icon;
        public Action onClick;
    }

    /// <summary>
    /// Data for one list entry; onClick is used only by grid tiles, while the five management
    /// callbacks decide whether the entry becomes a management card and which buttons it gets.
    /// isAvailable defaults to true.
    /// </summary>
    public sealed class ListItem
    {
        public string title;
        public string detail;
        public Sprite thumbnail;
        public bool thumbnailIsPlaceholder;
        public bool isAvailable = true;
        public string unavailableLabel;
        public Action onClick;
        public string idText;
        public string badgeText;
        public Action onSelect;
        public Action onRename;
        public Action onCopyId;
        public Action onExport;
        public Action onDelete;
        /// <summary>
        /// True when any of the five management callbacks is set, including copy-id, which adds no
        /// action-column button.
        /// </summary>
        public bool UseManageCard
        {
            get
            {
                return onSelect != null
                    || onRename != null
                    || onCopyId != null
                    || onExport != null
                    || onDelete != null;
            }
        }
    }
}
