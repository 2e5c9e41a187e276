/*
 * Data shapes for buying points and reading the wallet, plus the purchase result type and the
 * error raised when points run short. The [Serializable] classes use public fields so
 * UnityEngine.JsonUtility can map JSON keys onto them by field name, so renaming a field silently
 * drops that key. A purchase moves through the product list, an order request and response, then
 * reconcile, status or finalize responses that report granted points and the new balance.
 * RM_InsufficientPointsException.TryCreate turns a failed HTTP 402 API result into a typed
 * exception that carries the required and held points.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// ポイント購入(商品一覧 → 注文作成 → 確定 → 残高)の DTO と、購入フロー用のエラー。
///
/// 決済プロバイダー別ではない共通契約。プロバイダー固有の差は
/// Backend 側で吸収し、本体からは provider の値としてしか見えない。
/// </summary>
[Serializable]
public sealed class RM_BillingProduct
{
    public string productId;
    public int itemId;
    public string name;
    public string description;
    public int priceJpy;
    public int points;
}

[Serializable]
public sealed class RM_BillingProductListResponse
{
    public bool ok;
    public List<RM_BillingProduct> products;
}

[Serializable]
public sealed class RM_WalletLot
{
    public string lotId;
    public string type;
    public int amount;
    public int remaining;
    public string orderId;
    /// <summary>
    /// Timestamps stay as ISO strings because JsonUtility cannot deserialize DateTime.
    /// </summary>
    public string grantedAtIso;
    public string expiresAtIso;
}

[Serializable]
public sealed class RM_WalletTxn
{
    public string txnId;
    public string kind;
    public int amount;
    public string orderId;
    public string jobRef;
    public string createdAtIso;
}

[Serializable]
public sealed class RM_WalletResponse
{
    public bool ok;
    public int balance;
    public List<RM_WalletLot> lots;
    public string soonestExpiryIso;
    public List<RM_WalletTxn> txns;
}

[Serializable]
public sealed class RM_BillingCreateOrderRequest
{
    public string productId;
    public string provider;
}

// Steam では checkoutUrl が空で返ることがあり、steamOrderId で購入を進める。
[Serializable]
public sealed class RM_BillingCreateOrderResponse
{
    public bool ok;
    public string orderId;
    public string provider;
    public string steamOrderId;
    public string checkoutUrl;
    public string error;
}

// 注文の確定処理の結果(確定件数と残高)。
[Serializable]
public sealed class RM_BillingReconcileResponse
{
    public bool ok;
    public int finalized;
    public int balance;
    public string error;
}

// 注文状態の確認の応答
[Serializable]
public sealed class RM_BillingOrderStatusResponse
{
    public bool ok;
    public string orderId;
    public string provider;
    public string status;
    public int granted;
    public int balance;
    public string error;
}

[Serializable]
public sealed class RM_BillingFinalizeResponse
{
    public bool ok;
    public int granted;
    public int balance;
    public string error;
}

/// <summary>ポイント購入処理の戻り値</summary>
public sealed class RM_BillingPurchaseResult
{
    public bool success;

    /// <summary>本人が購入を取り消した</summary>
    public bool canceled;

    public int granted;
    public int balance;
    /// <summary>
    /// Starts as an empty string rather than null, so a caller can show or test it without a null
    /// check.
    /// </summary>
    public string errorMessage = string.Empty;
}

/// <summary>
/// 残高不足(HTTP 402)。
/// 応答に必要量・残高が含まれていれば、ポップアップ側がサーバーに聞き直さずに済む。
/// </summary>
public sealed class RM_InsufficientPointsException : Exception
{
    public int Required { get; }
    public int Balance { get; }

    public RM_InsufficientPointsException(int required, int balance)
        : base(RM_Loc.T("ポイントが不足しています(必要{0}pt/残高{1}pt)", required, balance))
    {
        Required = required;
        Balance = balance;
    }

    /// <summary>
    /// Returns false for any status other than 402, and for a null result. On 402 it always
    /// produces an exception, reading required and balance from rawBody. If the body lacks those
    /// fields or cannot be parsed, both stay 0. Example: the body {"required":120,"balance":30}
    /// gives Required 120 and Balance 30, and the message shows both numbers.
    /// </summary>
    public static bool TryCreate(RM_CloudStreamingApiResult result, out RM_InsufficientPointsException exception)
    {
        exception = null;
        if (result == null || result.statusCode != 402)
        {
            return false;
        }

        var required = 0;
        var balance = 0;
        try
        {
            var body = UnityEngine.JsonUtility.FromJson<RM_InsufficientPointsErrorBody>(result.rawBody);
            if (body != null)
            {
                required = body.required;
                balance = body.balance;
            }
        }
        catch
        {
            // 本文が読めなくても不足の事実は分かっている。量だけ取れなかったことにする
        }

        exception = new RM_InsufficientPointsException(required, balance);
        return true;
    }
}

/// <summary>
/// Matches the JSON body of the 402 response. TryCreate reads only required and balance.
/// </summary>
[Serializable]
public sealed class RM_InsufficientPointsErrorBody
{
    public string error;
    public int required;
    public int balance;
}
