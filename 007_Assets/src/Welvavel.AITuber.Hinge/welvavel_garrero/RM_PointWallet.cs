/*
 * Keeps a client-side copy of the player's point balance for display: RefreshAsync reads the
 * server wallet when signed in, purchase results and accepted jobs adjust it locally, and sign-out
 * clears it. Every change goes through Set, which stores the value, records whether it is known
 * and raises BalanceUpdated.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 画面に出すポイント残高。正はサーバ側の残高（/app/wallet）で、ここはサインイン中に受け取った値と、
/// 購入・ジョブ受付で分かった増減を映すだけ。残高が変わるたびに BalanceUpdated を出す（-1 は不明）。
/// </summary>
public static class RM_PointWallet
{
    private static int _balance;

    public static event Action<int> BalanceUpdated;

    public static bool HasBalance { get; private set; }

    public static int Balance => _balance;

    /// <summary>サインイン中ならサーバの残高を受け取り直す。</summary>
    public static async UniTask RefreshAsync(RM_CloudStreamingApiConfig config, CancellationToken ct)
    {
        // Returns without touching the balance when no base URL is set or nobody is signed in, so
        // the held value stays as it was.
        if (config == null || string.IsNullOrWhiteSpace(config.baseUrl) || !RM_CognitoAuthSession.IsSignedIn)
        {
            return;
        }

        try
        {
            RM_WalletResponse wallet = await RM_BillingService.GetWalletAsync(config, ct);
            if (wallet.ok)
            {
                ApplyPurchaseBalance(wallet.balance);
            }
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            Debug.LogWarning("[PointWallet] 残高を取得できませんでした: " + ex.Message);
        }
    }

    /// <summary>課金 API が返した残高をそのまま反映する。</summary>
    public static void ApplyPurchaseBalance(int balance)
    {
        // Negative balances from the API are clamped to 0.
        Set(Math.Max(0, balance), true);
    }

    /// <summary>サーバがジョブを受け付けた（ポイントを消費した）ことを残高へ反映する。</summary>
    public static void ApplyJobAccepted(int pointCost)
    {
        // Ignored while the balance is unknown; otherwise clamped at 0, so a balance of 50 and a
        // cost of 80 shows 0.
        if (HasBalance && pointCost > 0)
        {
            Set(Math.Max(0, _balance - pointCost), true);
        }
    }

    /// <summary>失敗したジョブのポイントはサーバ側で戻るため、残高を受け取り直す。</summary>
    public static UniTask RefundNoted(RM_CloudStreamingApiConfig config, CancellationToken ct)
    {
        return RefreshAsync(config, ct);
    }

    public static void ClearForSignOut()
    {
        Set(0, false);
    }

    /// <summary>ポイント不足で断られたときの案内。購入画面があれば開けるようにする。</summary>
    public static void ShowInsufficientPointsGuide(RM_InsufficientPointsException ex)
    {
        // Looks up a shop controller so the buy choice can open it; when none is found the choice
        // is given a null action.
        RM_SteamShopController shop = UnityEngine.Object.FindObjectOfType<RM_SteamShopController>();
        Co_ModularPopupPresenter.ShowChoiceGlobal(
            RM_Loc.T("ポイントが不足しています"),
            RM_Loc.T("この操作には {0}pt 必要です（残高 {1}pt）。ポイントを購入してからもう一度お試しください。", ex.Required, ex.Balance),
            null,
            RM_Loc.T("ポイントを購入"),
            shop != null ? shop.Open : (Action)null,
            RM_Loc.T("閉じる"));
    }

    private static void Set(int balance, bool known)
    {
        _balance = balance;
        HasBalance = known;
        BalanceUpdated?.Invoke(known ? balance : -1);
    }
}
