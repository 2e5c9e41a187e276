/*
 * Implements the client side of the billing API: product listing, wallet lookup, reconciliation of
 * stuck orders, and purchasing. PurchaseAsync creates an order on the server and hands it to one
 * of two completion paths. The Stripe path opens the checkout page and polls the order until it is
 * finalized, cancelled or times out. The Steam path waits for a matching authorization event and
 * then posts finalize. Each balance the server returns after a grant is pushed into
 * RM_PointWallet. Abandoned or rejected orders are cancelled on the server with a best-effort
 * request that ignores the caller's token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 課金 API との通信を担う、アプリ（クライアント）側のサービス。
/// 商品一覧の取得、残高照会、購入フロー（注文作成→プロバイダ別の完了待ち→確定）、
/// 未確定注文の照合をまとめる。
///
/// 残高は常にサーバ側が正で、<see cref="RM_PointWallet"/> には課金 API から受け取った残高を反映するだけ。
/// </summary>
public static class RM_BillingService
{
    /// <summary>---- API パス ----</summary>
    private const string ProductsPath = "/app/billing/products";
    /// <summary>
    /// Order-specific endpoints append "/{escaped orderId}", optionally followed by "/finalize" or
    /// "/cancel"; reconciliation appends "/reconcile".
    /// </summary>
    private const string WalletPath = "/app/wallet";
    private const string OrdersPath = "/app/billing/orders";

    /// <summary>
    /// Steam マイクロトランザクションの認可（<see cref="RM_SteamManager.OnMicroTxnAuthorization"/>）を
    /// 待つ上限。ユーザーが Steam 上で決済操作を終えないまま経過した場合は、キャンセルとして扱う。
    /// </summary>
    private static readonly TimeSpan MicroTxnAuthorizationTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Stripe Checkout（OS ブラウザ）で決済が完了するのを待つ上限。超過した場合は注文のキャンセルを試み、
    /// キャンセル扱いの結果を返す。
    /// </summary>
    private static readonly TimeSpan CheckoutCompletionTimeout = TimeSpan.FromMinutes(15);

    /// <summary>Stripe 注文の完了をサーバへ確認する間隔。</summary>
    private static readonly TimeSpan CheckoutPollInterval = TimeSpan.FromSeconds(3);

    /// <summary>Steam 向けビルドかどうか。常に false。</summary>
    public static bool IsSteamBuild => false;

    /// <summary>
    /// 購入できるか（ログイン済みかどうか）。
    /// </summary>
    public static bool CanPurchase => RM_CognitoAuthSession.IsSignedIn;

    /// <summary>
    /// The provider sent with every new order. The completion path is chosen later from the
    /// provider echoed in the server's response, not from this value.
    /// </summary>
    private static string ResolvePreferredProvider()
    {
        return "stripe";
    }

    /// <summary>
    /// 商品一覧を取得する。<c>GET /app/billing/products</c>。
    /// </summary>
    public static async UniTask<List<RM_BillingProduct>> GetProductsAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        // Unlike the reconcile and purchase paths, the returned sign-in flag is not inspected
        // here, so a failed request surfaces through result.ok below.
        await RM_CognitoAuthSession.EnsureSessionAsync(apiConfig, ct);

        var result = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, ProductsPath, ct);
        if (!result.ok)
        {
            // A non-blank server error message is preferred. Otherwise a localized message
            // carrying the HTTP status code is used.
            throw new InvalidOperationException(
                string.IsNullOrWhiteSpace(result.errorMessage)
                    ? RM_Loc.T("課金商品一覧の取得に失敗しました: code={0}", result.statusCode)
                    : result.errorMessage);
        }

        var response = JsonUtility.FromJson<RM_BillingProductListResponse>(result.rawBody);
        // A body that parses to null, or a response without a products array, yields an empty
        // list, so callers never receive null.
        return response?.products ?? new List<RM_BillingProduct>();
    }

    /// <summary>
    /// サーバ側で決済済み・付与待ちのまま止まっている注文を確定する
    /// （<c>POST /app/billing/orders/reconcile</c> の単発呼び出し）。
    /// 戻り値は照合が成功したかどうか（失敗は例外にせず false を返す）。
    /// </summary>
    public static async UniTask<bool> TryReconcilePendingOrdersAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        // Every failure except cancellation is turned into false, so this can run as a background
        // check without try/catch at the call site.
        try
        {
            bool signedIn = await RM_CognitoAuthSession.EnsureSessionAsync(apiConfig, ct);
            if (!signedIn)
            {
                return false;
            }

            var result = await RM_CloudStreamingClient.PostJsonAsync(
                apiConfig, OrdersPath + "/reconcile", "{}", ct);
            if (!result.ok)
            {
                return false;
            }

            var response = JsonUtility.FromJson<RM_BillingReconcileResponse>(result.rawBody);
            if (response == null || !response.ok)
            {
                return false;
            }

            // The wallet is updated only when at least one order was finalized. A successful call
            // with zero finalized orders leaves the cached balance untouched and still returns
            // true.
            if (response.finalized > 0)
            {
                Debug.Log($"[Billing] 未確定だった決済済み注文を {response.finalized} 件確定しました。");
                RM_PointWallet.ApplyPurchaseBalance(response.balance);
            }

            return true;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown rather than reported as false, so the caller can tell
            // "stopped" apart from "reconciliation failed".
            throw;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Billing] 未確定注文の照合に失敗しました: {e.Message}");
            return false;
        }
    }

    /// <summary>
    /// 残高を取得する。<c>GET /app/wallet</c>。
    /// </summary>
    public static async UniTask<RM_WalletResponse> GetWalletAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        await RM_CognitoAuthSession.EnsureSessionAsync(apiConfig, ct);

        var result = await RM_CloudStreamingClient.GetJsonAsync(apiConfig, WalletPath, ct);
        if (!result.ok)
        {
            // RM_ApiError.ToException builds the exception from the failed result, with the
            // localized text as the fallback message.
            throw RM_ApiError.ToException(result, RM_Loc.T("ポイント残高の取得に失敗しました: code={0}", result.statusCode));
        }

        // An unparseable or null body yields a default RM_WalletResponse rather than null.
        return JsonUtility.FromJson<RM_WalletResponse>(result.rawBody) ?? new RM_WalletResponse();
    }

    /// <summary>
    /// 購入を実行する。
    /// 注文作成（<c>POST /app/billing/orders</c>）→ プロバイダ別の完了待ち（Stripe / Steam）→
    /// 確定（Steam のみ <c>POST .../finalize</c>）。途中でユーザーが決済を取りやめた場合は
    /// <see cref="RM_BillingPurchaseResult.canceled"/> を返す。
    /// </summary>
    public static async UniTask<RM_BillingPurchaseResult> PurchaseAsync(
        RM_CloudStreamingApiConfig apiConfig, string productId, CancellationToken ct)
    {
        // Input is validated before any network work, so a blank id never creates a server order.
        if (string.IsNullOrWhiteSpace(productId))
        {
            throw new ArgumentException(RM_Loc.T("productId が空です。"), nameof(productId));
        }

        bool signedIn = await RM_CognitoAuthSession.EnsureSessionAsync(apiConfig, ct);
        if (!signedIn)
        {
            throw new InvalidOperationException(RM_Loc.T("ログインしていないため購入できません。先にアカウントへログインしてください。"));
        }

        string provider = ResolvePreferredProvider();
        // The id is trimmed, so " gem_100 " and "gem_100" request the same product.
        var request = new RM_BillingCreateOrderRequest { productId = productId.Trim(), provider = provider };
        var createResult = await RM_CloudStreamingClient.PostJsonAsync(
            apiConfig, OrdersPath, JsonUtility.ToJson(request), ct);

        if (!createResult.ok)
        {
            throw RM_ApiError.ToException(createResult, RM_Loc.T("課金注文の作成に失敗しました: code={0}", createResult.statusCode));
        }

        var order = JsonUtility.FromJson<RM_BillingCreateOrderResponse>(createResult.rawBody);
        if (order == null || !order.ok || string.IsNullOrWhiteSpace(order.orderId))
        {
            throw new InvalidOperationException(RM_Loc.T("課金注文の作成レスポンスに orderId がありません。"));
        }

        // The comparison is case-insensitive, so "Stripe" also takes the Stripe path. Any other
        // value, including a null provider, falls through to the Steam path.
        return string.Equals(order.provider, "stripe", StringComparison.OrdinalIgnoreCase)
            ? await CompleteStripePurchaseAsync(apiConfig, order, ct)
            : await CompleteSteamPurchaseAsync(apiConfig, order, ct);
    }

    /// <summary>
    /// Stripe Checkout 方式の決済完了待ち。OS の既定ブラウザで決済ページを開き、注文状態を
    /// ポーリングして確定（Finalized）またはキャンセル（Cancelled）を検出する。クライアント側から finalize は呼ばない。
    /// 期限内に確定しなければ注文のキャンセルを試み、<see cref="RM_BillingPurchaseResult.canceled"/> を返す。
    /// 待機中に中断された場合は null を返す。
    /// </summary>
    private static async UniTask<RM_BillingPurchaseResult> CompleteStripePurchaseAsync(
        RM_CloudStreamingApiConfig apiConfig, RM_BillingCreateOrderResponse order, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(order.checkoutUrl))
        {
            throw new InvalidOperationException(RM_Loc.T("決済ページの URL を取得できませんでした。時間をおいて再試行してください。"));
        }

        // The browser is opened without waiting for it. Completion is detected only through server
        // polling, because the app receives no callback from the checkout page.
        Application.OpenURL(order.checkoutUrl);

        // The deadline uses UTC wall-clock time. With a 15-minute limit and a 3-second interval,
        // the loop makes at most about 300 status requests.
        DateTime deadlineUtc = DateTime.UtcNow + CheckoutCompletionTimeout;
        while (DateTime.UtcNow < deadlineUtc)
        {
            // The delay comes before the first status check, giving the user time to reach the
            // checkout page. A false result means ct was cancelled during the wait, and the method
            // returns null instead of a result object.
            bool ok = await UniTaskCancelHelpers.DelayOrCanceled(CheckoutPollInterval, ct);
            if (!ok)
            {
                return null;
            }

            // A null status means a transient failure. The loop keeps polling until the deadline
            // rather than abandoning a payment that may still complete.
            var status = await TryGetOrderStatusAsync(apiConfig, order.orderId, ct);
            if (status == null)
            {
                continue;
            }

            // Status strings are compared ordinally and case-sensitively. Any value other than
            // these two, such as a pending state, keeps the loop running.
            if (string.Equals(status.status, "Finalized", StringComparison.Ordinal))
            {
                // The server-reported balance is applied before returning, so the wallet is
                // current when the caller shows the success result.
                RM_PointWallet.ApplyPurchaseBalance(status.balance);
                return new RM_BillingPurchaseResult
                {
                    success = true,
                    granted = status.granted,
                    balance = status.balance
                };
            }

            // A cancellation seen on the server needs no cancel request from the client.
            if (string.Equals(status.status, "Cancelled", StringComparison.Ordinal))
            {
                return new RM_BillingPurchaseResult
                {
                    canceled = true,
                    errorMessage = RM_Loc.T("購入がキャンセルされました。")
                };
            }
        }

        // Reached only when the deadline passes without a final status. The server order is
        // cancelled, and the message tells the user to recheck the balance later, since the
        // payment may still have gone through.
        await CancelOrderQuietlyAsync(apiConfig, order.orderId);
        return new RM_BillingPurchaseResult
        {
            canceled = true,
            errorMessage = RM_Loc.T("決済の完了を確認できませんでした。購入済みの場合は、しばらくしてから残高を確認してください。")
        };
    }

    /// <summary>
    /// Steam マイクロトランザクション方式の決済完了待ち
    /// （<see cref="RM_SteamManager.OnMicroTxnAuthorization"/> を待ち、認可されたら finalize を呼ぶ）。
    /// </summary>
    private static async UniTask<RM_BillingPurchaseResult> CompleteSteamPurchaseAsync(
        RM_CloudStreamingApiConfig apiConfig, RM_BillingCreateOrderResponse order, CancellationToken ct)
    {
        // The TryParse result is ignored. A missing or non-numeric steamOrderId leaves the value
        // at 0, and the wait then matches only callbacks that report order id 0.
        ulong.TryParse(order.steamOrderId, out ulong steamOrderIdValue);

        bool authorized;
        try
        {
            authorized = await WaitForMicroTxnAuthorizationAsync(steamOrderIdValue, ct);
        }
        catch (OperationCanceledException)
        {
            // 認可待ちの中断（タイムアウト・呼び出し側のキャンセル）ではサーバ側の注文をキャンセルする。
            // 呼び出し側からキャンセルされた場合は例外をそのまま伝える
            await CancelOrderQuietlyAsync(apiConfig, order.orderId);
            // A timeout cancels only the linked token, so ct stays uncancelled. This check
            // separates a timeout, reported as a canceled result, from caller cancellation, which
            // is rethrown after the server order is cancelled.
            if (ct.IsCancellationRequested)
            {
                throw;
            }

            return new RM_BillingPurchaseResult
            {
                canceled = true,
                errorMessage = RM_Loc.T("Steam での承認待ちがタイムアウトしました。もう一度購入してください。")
            };
        }

        // False means the authorization event arrived with authorized = false, meaning the user
        // declined in Steam.
        if (!authorized)
        {
            await CancelOrderQuietlyAsync(apiConfig, order.orderId);
            return new RM_BillingPurchaseResult
            {
                canceled = true,
                errorMessage = RM_Loc.T("購入がキャンセルされました。")
            };
        }

        // Finalization runs only after authorization. The order id is URL-escaped because it
        // becomes a path segment.
        var finalizeResult = await RM_CloudStreamingClient.PostJsonAsync(
            apiConfig, OrdersPath + "/" + UnityEngine.Networking.UnityWebRequest.EscapeURL(order.orderId) + "/finalize", "{}", ct);

        // A failed finalize throws rather than returning canceled. The message includes the
        // orderId, because the payment was authorized and the order still exists on the server.
        if (!finalizeResult.ok)
        {
            throw RM_ApiError.ToException(finalizeResult, RM_Loc.T("購入の確定に失敗しました(orderId={0})。時間をおいて再試行してください: code={1}", order.orderId, finalizeResult.statusCode));
        }

        var response = JsonUtility.FromJson<RM_BillingFinalizeResponse>(finalizeResult.rawBody);
        if (response == null || !response.ok)
        {
            throw new InvalidOperationException(RM_Loc.T("購入確定レスポンスの解析に失敗しました(orderId={0})。", order.orderId));
        }

        // The wallet is updated only after the server confirms the grant with ok = true.
        RM_PointWallet.ApplyPurchaseBalance(response.balance);

        return new RM_BillingPurchaseResult
        {
            success = true,
            granted = response.granted,
            balance = response.balance
        };
    }

    /// <summary>
    /// 注文の現在状態を取得する（<c>GET /app/billing/orders/{orderId}</c>）。通信異常・レスポンス解析失敗は null
    /// （呼び出し側のポーリングは次の機会にリトライする。一時的なネットワーク断で決済を打ち切らないため例外にしない）。
    /// </summary>
    private static async UniTask<RM_BillingOrderStatusResponse> TryGetOrderStatusAsync(
        RM_CloudStreamingApiConfig apiConfig, string orderId, CancellationToken ct)
    {
        // Never throws for network or parse errors, so a brief outage during the Stripe polling
        // loop does not end the purchase.
        try
        {
            var result = await RM_CloudStreamingClient.GetJsonAsync(
                apiConfig, OrdersPath + "/" + UnityEngine.Networking.UnityWebRequest.EscapeURL(orderId), ct);
            if (!result.ok)
            {
                // Non-success HTTP responses are treated the same as transport errors: null,
                // retried on the next poll.
                return null;
            }

            return JsonUtility.FromJson<RM_BillingOrderStatusResponse>(result.rawBody);
        }
        catch (OperationCanceledException)
        {
            // Cancellation during this request escapes CompleteStripePurchaseAsync as an
            // exception. Cancellation during the delay instead makes that method return null.
            throw;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Billing] 注文状態の取得に失敗しました(再試行します): {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Steam マイクロトランザクションの認可コールバック
    /// （<see cref="RM_SteamManager.OnMicroTxnAuthorization"/>）を待つ。認可されたら true、拒否されたら false。
    /// 時間上限を超えた場合や中断された場合は <see cref="OperationCanceledException"/> を送出する。
    /// </summary>
    private static async UniTask<bool> WaitForMicroTxnAuthorizationAsync(ulong steamOrderId, CancellationToken ct)
    {
        // Completed exactly once, by the event handler or by cancellation. TrySet* calls after the
        // first are no-ops.
        var completion = new UniTaskCompletionSource<bool>();

        // Authorization events for other orders are ignored. A repeated event for the same order
        // cannot change an outcome that is already set.
        void Handler(ulong orderId, bool authorized)
        {
            if (orderId == steamOrderId)
            {
                completion.TrySetResult(authorized);
            }
        }

        // The handler is subscribed before waiting and always unsubscribed in finally, so no
        // handler is left on the static event after any outcome.
        RM_SteamManager.OnMicroTxnAuthorization += Handler;
        try
        {
            // The linked source fires on caller cancellation or on the timeout below, whichever
            // comes first.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The timeout is counted in scaled frame delta time on the Update loop, so it advances
            // only while the player loop runs.
            using var timeoutTimer = timeoutCts.CancelAfterSlim(MicroTxnAuthorizationTimeout, DelayType.DeltaTime, PlayerLoopTiming.Update);
            // When the linked token fires, the awaited task faults with OperationCanceledException
            // instead of completing. The using declarations dispose the registration, timer and
            // source in reverse order as the try block exits.
            using var registration = timeoutCts.Token.Register(() => completion.TrySetCanceled(timeoutCts.Token));

            return await completion.Task;
        }
        finally
        {
            // Runs whether the wait returned, was cancelled or timed out.
            RM_SteamManager.OnMicroTxnAuthorization -= Handler;
        }
    }

    /// <summary>
    /// Best-effort cancel. It does nothing when the config or orderId is missing, and it logs
    /// rather than throws on any failure, so callers can use it in catch blocks and cleanup paths.
    /// </summary>
    private static async UniTask CancelOrderQuietlyAsync(RM_CloudStreamingApiConfig apiConfig, string orderId)
    {
        if (apiConfig == null || string.IsNullOrWhiteSpace(orderId))
        {
            return;
        }

        try
        {
            // キャンセルは中断中でもサーバへ届かせたい処理のため、呼び出し元のキャンセルでは中断しない
            await RM_CloudStreamingClient.PostJsonAsync(
                apiConfig, OrdersPath + "/" + UnityEngine.Networking.UnityWebRequest.EscapeURL(orderId) + "/cancel", "{}", CancellationToken.None);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[Billing] 注文キャンセルに失敗しました(orderId={orderId}): {e.Message}");
        }
    }
}
