/*
 * Links the running Steam client to the signed-in backend account by sending a Steam Web API
 * ticket. TryLinkAsync checks the backend config and RM_SteamManager state, gets a hex ticket from
 * RequestTicketHexAsync, and posts it as JSON to the link path. On an ok response that carries a
 * steamId, it stores that ID in LinkedSteamId. The ticket arrives through the
 * RM_SteamManager.OnWebApiAuthTicket event, and RequestTicketHexAsync turns that callback into an
 * awaitable with a 30-second timeout. Failures return false with a warning, and cancellation of
 * the caller's token is rethrown from the ticket wait.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 起動中の Steam クライアントを Backend の Cognito アカウントに紐づける。
///
/// Backend へ渡すのは Steam Web API 用の認証チケット(hex)で、照合はサーバー側で行う。
/// 紐づけに失敗しても例外にはしない。
/// </summary>
public static class RM_SteamAuthSession
{
    private const string LinkSteamPath = "/app/auth/link-steam";
    private const string TicketIdentity = "aituber";
    private const float TicketTimeoutSec = 30.0f;

    /// <summary>この実行が Steam で認証されており、紐づける対象が手元にあるか</summary>
    public static bool CanLink => RM_SteamManager.IsInitialized;

    /// <summary>
    /// Steam クライアントに WebAPI 認証チケットを発行させて Backend に渡し、
    /// Cognito アカウントと紐づける。
    ///
    /// 取得・紐づけできなかった場合は例外にせず false を返す。
    /// </summary>
    /// <returns>サーバーが受理して紐づけが済んだ場合のみ true</returns>
    public static async UniTask<bool> TryLinkAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        if (apiConfig == null || string.IsNullOrWhiteSpace(apiConfig.baseUrl))
        {
            // Backend への接続設定がこの環境に無い場合は紐づけない
            return false;
        }

        if (!RM_SteamManager.IsInitialized)
        {
            // Steam クライアントが無い環境ではチケットを発行できないため、例外にせず戻る
            return false;
        }

        var ticketHex = await RequestTicketHexAsync(ct);
        if (string.IsNullOrWhiteSpace(ticketHex))
        {
            return false;
        }

        var request = new RM_SteamLinkRequest { ticket = ticketHex };
        var result = await RM_CloudStreamingClient.PostJsonAsync(
            apiConfig,
            LinkSteamPath,
            JsonUtility.ToJson(request),
            ct);
        if (!result.ok)
        {
            Debug.LogWarning($"[SteamAuthSession] Steam アカウント連携に失敗しました。 code={result.statusCode} {result.errorMessage}");
            return false;
        }

        RM_SteamLinkResponse response;
        try
        {
            response = JsonUtility.FromJson<RM_SteamLinkResponse>(result.rawBody);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[SteamAuthSession] Steam 連携レスポンスの解析に失敗しました: " + ex.Message);
            return false;
        }

        // Even after HTTP success, the body must say ok and carry a non-blank steamId. Otherwise
        // LinkedSteamId keeps its earlier value.
        if (response == null || !response.ok || string.IsNullOrWhiteSpace(response.steamId))
        {
            Debug.LogWarning("[SteamAuthSession] Steam 連携レスポンスに steamId がありません。");
            return false;
        }

        LinkedSteamId = response.steamId.Trim();
        Debug.Log("[SteamAuthSession] Steam アカウントを連携しました。 steamId=" + LinkedSteamId);
        return true;
    }

    /// <summary>
    /// WebAPI 認証チケットの発行を要求し、発行されたチケットを hex で受け取る。
    ///
    /// 結果は RM_SteamManager.OnWebApiAuthTicket で届く。
    /// 受け取れなければ null を返す。タイムアウトでは例外を送出しない。
    /// </summary>
    private static async UniTask<string> RequestTicketHexAsync(CancellationToken ct)
    {
        var completion = new UniTaskCompletionSource<string>();

        void Handler(bool ok, string ticketHex)
        {
            // TrySetResult completes only once, so later events, including one that arrives after
            // a timeout, are ignored. ok=false becomes null.
            completion.TrySetResult(ok ? ticketHex : null);
        }

        // The handler is attached before the request so that a result raised during
        // RequestWebApiAuthTicket itself is not missed. It is removed in finally on every path.
        RM_SteamManager.OnWebApiAuthTicket += Handler;
        try
        {
            if (!RM_SteamManager.RequestWebApiAuthTicket(TicketIdentity))
            {
                // チケットの発行を始められない環境では紐づけない
                return null;
            }

            // The linked source cancels on either the caller's token or the 30-second timer. Its
            // registration cancels the pending completion so that the await below ends.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            using var timeoutRegistration = timeoutCts.CancelAfterSlim(TimeSpan.FromSeconds(TicketTimeoutSec));
            using var registration = timeoutCts.Token.Register(() =>
                completion.TrySetCanceled(timeoutCts.Token));

            try
            {
                return await completion.Task;
            }
            catch (OperationCanceledException)
            {
                // Tells the two causes apart: if the caller cancelled, the exception is rethrown;
                // otherwise the timeout fired and null is returned.
                ct.ThrowIfCancellationRequested();
                Debug.LogWarning("[SteamAuthSession] WebAPI 認証チケットの取得がタイムアウトしました。");
                return null;
            }
        }
        finally
        {
            RM_SteamManager.OnWebApiAuthTicket -= Handler;
        }
    }

    /// <summary>
    /// Starts empty and is set only after a successful link; nothing in this class clears it.
    /// </summary>
    public static string LinkedSteamId { get; private set; } = string.Empty;
}
