/*
 * Runs the in-game shop screen. It shows the point balance and nearest expiry, lists products as
 * cards built at runtime, and runs the purchase flow. Open shows the root, subscribes to wallet
 * balance updates and starts RefreshShopAsync, which reconciles pending orders, then loads the
 * wallet, then loads products, and rebuilds the cards under contentRoot. A purchase click goes
 * through an optional confirmation modal into PurchaseAsync. PurchaseAsync either shows a mock
 * popup or runs a real billing purchase. _purchasing and the _purchaseButtons list lock the
 * buttons while a real purchase is in flight.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// ショップ画面(インゲーム全画面 UI)のコントローラー。
///
/// 口座残高・最も近い有効期限の表示、商品カタログ一覧、購入フロー
/// (モック購入/実購入の分岐)を担当する。
/// </summary>
public sealed class RM_SteamShopController : MonoBehaviour
{
    [Header("Colors")]
    [SerializeField] private Color accentColor = new Color32(53, 145, 129, 255);
    [SerializeField] private Color strongTextColor = new Color32(33, 36, 41, 255);
    [SerializeField] private Color softTextColor = new Color32(92, 96, 104, 255);

    [Header("Root")]
    [SerializeField] private GameObject root;
    [SerializeField] private Button closeButton;

    [Header("Debug")]
    [Tooltip("Editor かつ Steam 未初期化でも購入ボタンを有効化し、課金なしのモック完了で UI フローを確認できるようにする。Editor 以外では無視される。")]
    [SerializeField] private bool allowEditorMockPurchase = true;

    [Header("Text")]
    [SerializeField] private TMP_Text balanceText;
    [SerializeField] private TMP_Text expiryText;
    [SerializeField] private TMP_Text statusText;

    [Header("Content")]
    [SerializeField] private RectTransform contentRoot;
    [SerializeField] private Sprite roundRectSprite;
    [SerializeField] private TMP_FontAsset font;

    [Header("法務リンク")]
    [SerializeField] private Button tokushohoLinkButton;
    [SerializeField] private Button termsLinkButton;

    /// <summary>
    /// Buttons from the most recent card rebuild. The list is cleared with the cards so that
    /// locking and unlocking only touch live buttons.
    /// </summary>
    private readonly List<Button> _purchaseButtons = new();

    private bool _isOpen;
    /// <summary>
    /// True from the start of a real purchase until its finally block. It rejects further clicks
    /// and re-entry into PurchaseAsync during that time.
    /// </summary>
    private bool _purchasing;

    public bool IsOpen => _isOpen;

    /// <summary>
    /// 認証なし(トークン空)でも購入フローを確認できるモックモードか。
    /// 配布ビルドでは常に false で、認証済みでないと購入ボタンは無効のまま。
    /// </summary>
    private bool IsMockPurchaseEnabled => Application.isEditor && allowEditorMockPurchase;

    /// <summary>購入ボタンを有効にするか。実サーバー購入が可能、または Editor のみのモック可。</summary>
    private bool IsPurchaseAvailable => RM_BillingService.CanPurchase || IsMockPurchaseEnabled;

    /// <summary>
    /// Listeners are attached once for the component's lifetime, and each button is optional.
    /// </summary>
    private void Awake()
    {
        if (closeButton != null)
        {
            closeButton.onClick.AddListener(Close);
        }

        if (tokushohoLinkButton != null)
        {
            tokushohoLinkButton.onClick.AddListener(RM_LegalLinks.OpenTokushoho);
        }

        if (termsLinkButton != null)
        {
            termsLinkButton.onClick.AddListener(RM_LegalLinks.OpenTerms);
        }
    }

    /// <summary>
    /// The wallet event is reached through the type, so it is static. Unsubscribing here stops it
    /// from calling into this destroyed component.
    /// </summary>
    private void OnDestroy()
    {
        RM_PointWallet.BalanceUpdated -= HandleBalanceUpdated;
        if (closeButton != null)
        {
            closeButton.onClick.RemoveListener(Close);
        }
    }

    /// <summary>ショップを開き、残高表示と商品カタログの取得を開始する。</summary>
    public void Open()
    {
        if (_isOpen)
        {
            return;
        }

        _isOpen = true;
        // Removing before adding keeps exactly one handler attached even after repeated Close/Open
        // cycles.
        RM_PointWallet.BalanceUpdated -= HandleBalanceUpdated;
        RM_PointWallet.BalanceUpdated += HandleBalanceUpdated;

        if (root != null)
        {
            root.SetActive(true);
        }

        // -1 marks the balance as unknown, and UpdateBalanceText renders any negative value as a
        // dash.
        UpdateBalanceText(RM_PointWallet.HasBalance ? RM_PointWallet.Balance : -1);
        // Blanks the expiry until a wallet response provides one.
        UpdateExpiryText(null);
        SetStatus(RM_Loc.T("ショップ情報を取得しています…"));
        // The token is tied to this GameObject's destruction, not to Close. A fetch started before
        // closing still runs to completion.
        RefreshShopAsync(this.GetCancellationTokenOnDestroy()).Forget();
    }

    /// <summary>ショップを閉じる。</summary>
    public void Close()
    {
        _isOpen = false;
        RM_PointWallet.BalanceUpdated -= HandleBalanceUpdated;

        if (root != null)
        {
            root.SetActive(false);
        }
    }

    /// <summary>
    /// 「購入ビルドか」と「今 Steam 購入を通せるか」を UI 文言に反映する。
    /// </summary>
    private void SetPurchaseAvailabilityStatus()
    {
        // Checks run from most to least specific, and the first match wins. For example, in the
        // Editor with mock allowed, the mock message shows even if Cognito is not configured.
        if (RM_BillingService.CanPurchase)
        {
            SetStatus(string.Empty);
            return;
        }

        if (IsMockPurchaseEnabled)
        {
            SetStatus(RM_Loc.T("未ログインのためモック購入モードです(Editor のみ。実際の課金・pt 付与は行われません)。"));
            return;
        }

        if (!RM_CognitoAuthSession.IsConfigured)
        {
            SetStatus(RM_Loc.T("ログイン設定がありません。CloudStreamingSettings の Cognito 設定を確認してください。"));
            return;
        }

        // This is a Steam build where the user is signed in but the Steam API is not running, so
        // only launching through the client is missing.
        if (RM_BillingService.IsSteamBuild && RM_CognitoAuthSession.IsSignedIn && !RM_SteamManager.IsInitialized)
        {
            SetStatus(RM_Loc.T("Steam クライアント経由で起動すると購入できます。"));
            return;
        }

        // This is the fallback for every remaining case, typically a configured but signed-out
        // session.
        SetStatus(RM_Loc.T("購入するにはログインしてください。"));
    }

    private async UniTaskVoid RefreshShopAsync(CancellationToken ct)
    {
        try
        {
            RM_CloudStreamingApiConfig apiConfig = BuildApiConfig();
            // Without a base URL no network call is made, and the list is emptied so that stale
            // cards cannot be clicked.
            if (apiConfig == null || string.IsNullOrWhiteSpace(apiConfig.baseUrl))
            {
                ClearContent();
                SetStatus(RM_Loc.T("Backend の接続設定がありません。CloudStreamingSettings の apiBaseUrl を確認してください。"));
                return;
            }

            // 未報告の注文があれば wallet 取得より先に照合する。
            await RM_BillingService.TryReconcilePendingOrdersAsync(apiConfig, ct);

            // A null or not-ok wallet is skipped silently. The balance and expiry keep their
            // current values, and the product fetch still runs.
            RM_WalletResponse wallet = await RM_BillingService.GetWalletAsync(apiConfig, ct);
            if (wallet != null && wallet.ok)
            {
                RM_PointWallet.ApplyPurchaseBalance(wallet.balance);
                UpdateExpiryText(wallet.soonestExpiryIso);
            }

            List<RM_BillingProduct> products = await RM_BillingService.GetProductsAsync(apiConfig, ct);
            // This is the last point after an await where destruction can have occurred, so it is
            // checked before the UI objects are touched.
            ct.ThrowIfCancellationRequested();

            RebuildProductCards(products);
            // Runs after the cards exist so that it replaces the "fetching" message with the final
            // availability text.
            SetPurchaseAvailabilityStatus();
        }
        catch (OperationCanceledException)
        {
            // 画面を閉じた
        }
        catch (Exception ex)
        {
            // Any other failure empties the list and shows the exception message in the status
            // line.
            Debug.LogWarning($"[SteamShop] ショップ情報の取得に失敗しました: {ex.Message}");
            ClearContent();
            SetStatus(RM_Loc.T("ショップ情報の取得に失敗しました: {0}", ex.Message));
        }
    }

    private void RebuildProductCards(List<RM_BillingProduct> products)
    {
        // Removes every child, including a previous empty-state panel. The button list is reset to
        // match.
        ClearContent();
        _purchaseButtons.Clear();

        if (products == null || products.Count == 0)
        {
            CreateEmptyState(RM_Loc.T("現在購入できる商品がありません。"));
            return;
        }

        // Availability is sampled once for all cards. Later changes only reach the buttons through
        // SetPurchaseButtonsInteractable.
        bool canPurchase = IsPurchaseAvailable;
        foreach (RM_BillingProduct product in products)
        {
            // Null entries are skipped, so a list of only nulls yields no cards and also no
            // empty-state panel.
            if (product == null)
            {
                continue;
            }

            CreateProductCard(product, canPurchase);
        }
    }

    private void CreateProductCard(RM_BillingProduct product, bool purchaseAvailable)
    {
        // The card is a horizontal row. It holds a text column that absorbs spare width
        // (flexibleWidth 1) and a purchase column fixed at 180 wide (flexibleWidth 0).
        GameObject cardObject = new GameObject("ProductCard_" + product.productId, typeof(RectTransform), typeof(Image), typeof(LayoutElement), typeof(HorizontalLayoutGroup));
        cardObject.transform.SetParent(contentRoot, false);

        Image cardImage = cardObject.GetComponent<Image>();
        cardImage.sprite = roundRectSprite;
        cardImage.type = Image.Type.Sliced;
        cardImage.color = new Color32(255, 255, 255, 238);

        LayoutElement cardLayout = cardObject.GetComponent<LayoutElement>();
        cardLayout.preferredHeight = 108f;

        HorizontalLayoutGroup cardRow = cardObject.GetComponent<HorizontalLayoutGroup>();
        cardRow.padding = new RectOffset(18, 18, 14, 14);
        cardRow.spacing = 14f;
        cardRow.childControlWidth = true;
        cardRow.childControlHeight = true;
        cardRow.childForceExpandWidth = false;
        cardRow.childForceExpandHeight = false;
        cardRow.childAlignment = TextAnchor.MiddleLeft;

        GameObject textColumn = CreateVerticalGroup("TextColumn", cardObject.transform, 4f, 1f);
        // Name and points shrink from 19 and 16 down to 10 to fit. The description keeps a fixed
        // size of 13 and truncates with the ellipsis that CreateText sets.
        ApplyTextAutoSizing(CreateText("Name", textColumn.transform, RM_Loc.T(product.name), 19f, strongTextColor, FontStyles.Bold, 26f), 19f, 10f);
        // N0 adds grouping with no decimals. In an English culture, 1500 points becomes "1,500
        // pt".
        ApplyTextAutoSizing(CreateText("Points", textColumn.transform, $"{product.points:N0} pt", 16f, accentColor, FontStyles.Bold, 22f), 16f, 10f);
        CreateText("Description", textColumn.transform, RM_Loc.T(product.description ?? string.Empty), 13f, softTextColor, FontStyles.Normal, 20f);

        GameObject priceColumn = CreateVerticalGroup("PurchaseColumn", cardObject.transform, 6f, 0f);
        LayoutElement priceColumnLayout = priceColumn.GetComponent<LayoutElement>();
        priceColumnLayout.minWidth = 180f;
        priceColumnLayout.preferredWidth = 180f;

        // Rich text keeps the tax-included suffix at 55% size, so 980 renders as "¥980" followed
        // by the smaller label.
        TMP_Text priceText = CreateText(
            "Price",
            priceColumn.transform,
            $"¥{product.priceJpy:N0}<size=55%> {RM_Loc.T("税込")}</size>",
            20f,
            strongTextColor,
            FontStyles.Bold,
            28f);
        // NoWrap keeps the price on one line inside the fixed 180-wide column.
        priceText.textWrappingMode = TextWrappingModes.NoWrap;
        priceText.alignment = TextAlignmentOptions.Center;

        Button purchaseButton = CreatePurchaseButton(priceColumn.transform, product, purchaseAvailable);
        _purchaseButtons.Add(purchaseButton);
    }

    private Button CreatePurchaseButton(Transform parent, RM_BillingProduct product, bool purchaseAvailable)
    {
        GameObject buttonObject = new GameObject("PurchaseButton", typeof(RectTransform), typeof(Image), typeof(Button), typeof(LayoutElement));
        buttonObject.transform.SetParent(parent, false);

        Image buttonImage = buttonObject.GetComponent<Image>();
        buttonImage.sprite = roundRectSprite;
        buttonImage.type = Image.Type.Sliced;
        buttonImage.color = accentColor;

        LayoutElement buttonLayout = buttonObject.GetComponent<LayoutElement>();
        buttonLayout.preferredHeight = 44f;

        // A preferred height of 0 leaves sizing to the stretch anchors set next, so the label
        // fills the whole button.
        TMP_Text buttonText = CreateText("Label", buttonObject.transform, RM_Loc.T("購入する"), 16f, Color.white, FontStyles.Bold, 0f);
        RectTransform labelRect = buttonText.rectTransform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = Vector2.zero;
        labelRect.offsetMax = Vector2.zero;
        buttonText.alignment = TextAlignmentOptions.Center;
        buttonText.textWrappingMode = TextWrappingModes.NoWrap;

        Button button = buttonObject.GetComponent<Button>();
        button.targetGraphic = buttonImage;
        // Starts from the availability sampled for the whole rebuild.
        button.interactable = purchaseAvailable;

        ColorBlock colors = button.colors;
        // Hover is 12% toward white and press is 10% toward black. The selected color reuses the
        // hover color, so a clicked button does not keep a distinct tint.
        colors.highlightedColor = Color.Lerp(accentColor, Color.white, 0.12f);
        colors.pressedColor = Color.Lerp(accentColor, Color.black, 0.1f);
        colors.selectedColor = colors.highlightedColor;
        button.colors = colors;

        // The product is captured per card, so each listener purchases its own product.
        RM_BillingProduct captured = product;
        button.onClick.AddListener(() => OnClickPurchase(captured));

        return button;
    }

    private void OnClickPurchase(RM_BillingProduct product)
    {
        // A click while a purchase is running is ignored outright.
        if (product == null || _purchasing)
        {
            return;
        }

        // When the modal is shown (true), the purchase starts only from the confirm callback, and
        // cancel does nothing. When it returns false, the purchase starts immediately with no
        // confirmation.
        if (Co_ModularPopupPresenter.ShowChoiceGlobal(
                RM_Loc.T("購入の確認"),
                RM_Loc.T("{0}({1:N0}pt)を ¥{2:N0}(税込) で購入しますか?", RM_Loc.T(product.name), product.points, product.priceJpy),
                null,
                RM_Loc.T("購入する"),
                () => PurchaseAsync(product).Forget(),
                RM_Loc.T("キャンセル"),
                null))
        {
            // 確認モーダルを表示した。
            return;
        }

        PurchaseAsync(product).Forget();
    }

    private async UniTaskVoid PurchaseAsync(RM_BillingProduct product)
    {
        // Checked again because the confirm callback can fire after another purchase has already
        // started.
        if (_purchasing)
        {
            return;
        }

        // This is the mock path. It sets no flag, locks no buttons and makes no billing call; it
        // only updates the status and shows an explanatory popup.
        if (!RM_BillingService.CanPurchase)
        {
            SetStatus(RM_Loc.T("モック購入モードです。実際の課金・pt 付与は行われません。"));
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("モック購入(テスト)"),
                RM_Loc.T("{0} の購入フローをシミュレートしました。実際の配布ビルドでは、ここからブラウザの決済ページ(Steam 版はオーバーレイ承認)へ進み、決済完了後に pt が付与されます。", RM_Loc.T(product.name)),
                null);
            return;
        }

        // The flag and button lock are set before the first await. The finally block undoes both
        // on every exit path.
        _purchasing = true;
        SetPurchaseButtonsInteractable(false);
        SetStatus(RM_Loc.T("ブラウザで決済を完了してください…(Steam 版は Steam オーバーレイで承認してください)"));

        RM_Telemetry.Track(
            "purchase.started",
            ("productId", product.productId),
            ("priceJpy", product.priceJpy),
            ("points", product.points));

        try
        {
            // The token cancels only on destruction. Closing the shop leaves the purchase
            // awaiting.
            RM_BillingPurchaseResult result = await RM_BillingService.PurchaseAsync(BuildApiConfig(), product.productId, this.GetCancellationTokenOnDestroy());
            if (result == null)
            {
                // With a null result, no status or telemetry follows. The "complete payment"
                // message stays, and finally still unlocks the buttons.
                return;
            }

            if (result.success)
            {
                SetStatus(string.Empty);
                // The balance comes straight from the purchase result, not from a wallet refresh.
                UpdateBalanceText(result.balance);
                RM_Telemetry.Track(
                    "purchase.succeeded",
                    ("productId", product.productId),
                    ("granted", result.granted),
                    ("balance", result.balance));
                Co_ModularPopupPresenter.ShowGlobal(
                    RM_Loc.T("購入が完了しました"),
                    RM_Loc.T("{0:N0}pt を購入しました。\n現在の残高: {1:N0}pt", result.granted, result.balance),
                    null);
            }
            else if (result.canceled)
            {
                RM_Telemetry.Track(
                    "purchase.canceled",
                    ("productId", product.productId),
                    ("reason", result.errorMessage ?? string.Empty));
                // A non-blank message from the result is shown as is. Otherwise the localized
                // default is used.
                SetStatus(string.IsNullOrWhiteSpace(result.errorMessage) ? RM_Loc.T("購入をキャンセルしました。") : result.errorMessage);
            }
            else
            {
                // Non-exception failures carry no error code, so a fixed "UNKNOWN" is reported.
                RM_Telemetry.TrackError(
                    "purchase.failed",
                    "UNKNOWN",
                    result.errorMessage ?? string.Empty,
                    ("productId", product.productId));
                SetStatus(RM_Loc.T("購入に失敗しました。"));
                Co_ModularPopupPresenter.ShowGlobal(RM_Loc.T("購入に失敗しました"), result.errorMessage, null);
            }
        }
        catch (OperationCanceledException)
        {
            // 画面を閉じた
        }
        catch (Exception ex)
        {
            // Only RM_ApiException supplies a code. Every other exception is reported as
            // "UNKNOWN".
            string errorCode = ex is RM_ApiException apiException ? apiException.ErrorCode : "UNKNOWN";
            Debug.LogWarning($"[SteamShop] 購入処理に失敗しました: code={errorCode} {ex.Message}");
            RM_Telemetry.TrackError("purchase.failed", errorCode, ex.Message, ("productId", product.productId));
            SetStatus(RM_Loc.T("購入処理でエラーが発生しました。({0})", errorCode));
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("購入に失敗しました"),
                RM_ApiError.FormatForUser(ex.Message, errorCode),
                null);
        }
        finally
        {
            _purchasing = false;
            SetPurchaseButtonsInteractable(true);
        }
    }

    private void SetPurchaseButtonsInteractable(bool interactable)
    {
        foreach (Button button in _purchaseButtons)
        {
            if (button != null)
            {
                // Unlocking re-evaluates availability. If CanPurchase turned false during the
                // purchase, the buttons stay disabled.
                button.interactable = interactable && IsPurchaseAvailable;
            }
        }
    }

    private void HandleBalanceUpdated(int balance)
    {
        UpdateBalanceText(balance);
    }

    private void UpdateBalanceText(int balance)
    {
        if (balanceText != null)
        {
            // Zero shows as "0 pt". Only negative values, such as the -1 used by Open, show the
            // dash.
            balanceText.text = balance >= 0 ? RM_Loc.T("現在の所持ポイント: {0:N0} pt", balance) : RM_Loc.T("現在の所持ポイント: —");
        }
    }

    /// <summary>wallet の <c>soonestExpiryIso</c> をローカル時刻に変換して表示する(無ければ空欄)。</summary>
    private void UpdateExpiryText(string soonestExpiryIso)
    {
        if (expiryText == null)
        {
            return;
        }

        // Blank or unparsable input clears the text. Parsed values are converted to local time
        // before formatting, so the shown day can differ from the day in the ISO string.
        if (!string.IsNullOrWhiteSpace(soonestExpiryIso)
            && DateTimeOffset.TryParse(soonestExpiryIso, out DateTimeOffset expiry))
        {
            expiryText.text = RM_Loc.T("最も近い有効期限: {0:yyyy/MM/dd}", expiry.ToLocalTime());
        }
        else
        {
            expiryText.text = string.Empty;
        }
    }

    private void SetStatus(string message)
    {
        if (statusText != null)
        {
            statusText.text = message ?? string.Empty;
        }
    }

    private void ClearContent()
    {
        if (contentRoot == null)
        {
            return;
        }

        // Iterates backward because detaching shifts the indices. SetParent(null) removes each
        // child at once, while Destroy only takes effect at frame end. Without the detach, cards
        // added in the same frame would still be laid out next to the dying ones.
        for (int index = contentRoot.childCount - 1; index >= 0; index--)
        {
            Transform child = contentRoot.GetChild(index);
            child.SetParent(null, false);
            Destroy(child.gameObject);
        }
    }

    private void CreateEmptyState(string message)
    {
        GameObject emptyObject = new GameObject("EmptyState", typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        emptyObject.transform.SetParent(contentRoot, false);

        Image emptyImage = emptyObject.GetComponent<Image>();
        emptyImage.sprite = roundRectSprite;
        emptyImage.type = Image.Type.Sliced;
        emptyImage.color = new Color32(255, 255, 255, 238);

        LayoutElement emptyLayout = emptyObject.GetComponent<LayoutElement>();
        emptyLayout.preferredHeight = 160f;

        TMP_Text label = CreateText("Message", emptyObject.transform, message, 15f, softTextColor, FontStyles.Normal, 0f);
        label.alignment = TextAlignmentOptions.Center;
        RectTransform labelRect = label.rectTransform;
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        // Insets the message 16 units from each side of the panel.
        labelRect.offsetMin = new Vector2(16f, 0f);
        labelRect.offsetMax = new Vector2(-16f, 0f);
    }

    private GameObject CreateVerticalGroup(string name, Transform parent, float spacing, float flexibleWidth)
    {
        GameObject groupObject = new GameObject(name, typeof(RectTransform), typeof(LayoutElement), typeof(VerticalLayoutGroup));
        groupObject.transform.SetParent(parent, false);

        LayoutElement groupLayout = groupObject.GetComponent<LayoutElement>();
        // Sets this group's share of leftover width in the parent row: 1 for the text column and 0
        // for the purchase column.
        groupLayout.flexibleWidth = flexibleWidth;

        VerticalLayoutGroup group = groupObject.GetComponent<VerticalLayoutGroup>();
        group.spacing = spacing;
        group.childControlWidth = true;
        group.childControlHeight = true;
        // Children are stretched to the column width but keep their preferred heights.
        group.childForceExpandWidth = true;
        group.childForceExpandHeight = false;

        return groupObject;
    }

    /// <summary>
    /// 指定サイズ(<paramref name="baseSize"/>)から最小サイズ(<paramref name="minSize"/>)まで自動で縮小させる。
    /// </summary>
    private static void ApplyTextAutoSizing(TMP_Text text, float baseSize, float minSize)
    {
        // Auto-sizing picks a size between fontSizeMin and fontSizeMax. Setting the max to the
        // base size means text only ever shrinks.
        text.fontSize = baseSize;
        text.enableAutoSizing = true;
        text.fontSizeMin = minSize;
        text.fontSizeMax = baseSize;
    }

    private TMP_Text CreateText(string name, Transform parent, string value, float size, Color color, FontStyles style, float preferredHeight)
    {
        GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LayoutElement));
        textObject.transform.SetParent(parent, false);

        TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
        text.text = value;
        // Falls back to the TMP default font when none is assigned.
        text.font = font != null ? font : TMP_Settings.defaultFontAsset;
        text.fontSize = size;
        text.color = color;
        text.fontStyle = style;
        text.textWrappingMode = TextWrappingModes.Normal;
        text.overflowMode = TextOverflowModes.Ellipsis;

        LayoutElement layout = textObject.GetComponent<LayoutElement>();
        // A value of 0 is passed when the caller positions the text by anchors instead.
        layout.preferredHeight = preferredHeight;
        return text;
    }

    private static RM_CloudStreamingApiConfig BuildApiConfig()
    {
        // Returns null when the settings cannot be loaded. RefreshShopAsync treats null as missing
        // configuration.
        RM_CloudStreamingSettings settings = RM_CloudStreamingSettings.Load();
        return settings != null ? settings.BuildApiConfig() : null;
    }
}
