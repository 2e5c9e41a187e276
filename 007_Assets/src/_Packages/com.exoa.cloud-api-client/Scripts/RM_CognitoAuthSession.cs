/*
 * Keeps one process-wide Cognito session in static fields and runs the browser sign-in: a PKCE
 * authorization-code flow whose redirect is caught by a small HTTP responder on localhost.
 * SignInAsync opens loopback listeners, opens the authorize page, waits for the callback, then
 * posts the code to the token endpoint; EnsureSessionAsync reuses a valid access token or redeems
 * the stored refresh token through the same token request. Every successful token request goes
 * through PostTokenRequestAsync, which stores the tokens, the expiry and the user claims that
 * ApplyToConfig then copies into the API settings. SignOut clears the fields and the stored
 * refresh token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Cognito の認可コードフロー(PKCE)で取得したトークンの保持とリフレッシュ。
/// </summary>
public static class RM_CognitoAuthSession
{
    /// <summary>
    /// Key under which RM_SecureTokenStore saves, loads and deletes the refresh token.
    /// </summary>
    private const string RefreshTokenFileName = "cognito_refresh_token";
    private const string CallbackPath = "/callback";
    /// <summary>
    /// Safety margin: a token counts as expired 120 s early, so one that expires in 3600 s is
    /// treated as valid for only 3480 s.
    /// </summary>
    private const double RefreshMarginSec = 120d;
    /// <summary>
    /// Bounds how long SignInAsync waits for the browser to come back before it gives up and stops
    /// the listeners.
    /// </summary>
    private static readonly TimeSpan AuthorizationTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan SignOutResponseTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Token fields are never null after a write; empty means "absent", and PostTokenRequestAsync
    /// trims every value before storing it.
    /// </summary>
    private static string _accessToken = string.Empty;
    private static string _idToken = string.Empty;
    private static string _refreshToken = string.Empty;
    private static string _userId = string.Empty;
    private static string _email = string.Empty;
    /// <summary>
    /// default(DateTime) means the token response carried no usable expires_in, and
    /// HasValidAccessToken then treats the access token as never expiring.
    /// </summary>
    private static DateTime _expiresAtUtc;
    /// <summary>
    /// Set on the first restore attempt and never reset, so the stored refresh token is read from
    /// disk at most once per run.
    /// </summary>
    private static bool _restoredFromDisk;
    /// <summary>
    /// Written by each token request and read by RefreshAsync right afterwards to decide whether
    /// the refresh token should be dropped.
    /// </summary>
    private static bool _lastTokenRequestRejected;
    private static RM_CognitoAuthConfig _config;

    public static RM_CognitoAuthConfig Config => _config;

    public static bool IsConfigured => _config != null && _config.IsConfigured;

    /// <summary>
    /// RM_CloudStreamingApiConfigAsset から Cognito 設定を差し込む。
    /// Inspector で入力した値を有効にする経路。
    /// domain / clientId が未設定の場合は何もしない（現在の設定を残す）。
    /// </summary>
    public static void ApplyConfig(RM_CognitoAuthConfig config)
    {
        // An incomplete config is ignored, so a blank asset cannot wipe out a config applied
        // earlier.
        if (config == null || !config.IsConfigured)
        {
            return;
        }

        _config = config;
    }

    public static string UserId => _userId ?? string.Empty;

    public static string Email => _email ?? string.Empty;

    /// <summary>アクセストークンが有効期限内であれば true。</summary>
    public static bool HasValidAccessToken
    {
        get
        {
            // Example: expiry at 12:00:00 UTC, now 11:58:30; now plus 120 s is 12:00:30, which is
            // past the expiry, so this returns false and callers refresh.
            return !string.IsNullOrWhiteSpace(_accessToken)
                && (_expiresAtUtc == default || _expiresAtUtc > DateTime.UtcNow.AddSeconds(RefreshMarginSec));
        }
    }

    /// <summary>リフレッシュトークンが保持されており、セッションを復元できそうなら true。</summary>
    public static bool HasRefreshToken
    {
        get
        {
            // Reading this property can load the refresh token from disk, so the first IsSignedIn
            // check also restores a saved session.
            RestoreFromDiskOnce();
            return !string.IsNullOrWhiteSpace(_refreshToken);
        }
    }

    /// <summary>「まだログイン/会員登録をしていない」状態を UI から判断するための公開プロパティ。</summary>
    public static bool IsSignedIn => HasValidAccessToken || HasRefreshToken;

    /// <summary>ログイン状態が変わったときに通知する。</summary>
    public static event Action OnAuthStateChanged;

    /// <summary>
    /// セッションのアクセストークンを API 設定へ適用する。
    /// </summary>
    public static void ApplyToConfig(RM_CloudStreamingApiConfig config)
    {
        // With no access token the API config is left untouched rather than being given an empty
        // bearer token.
        if (config == null || string.IsNullOrWhiteSpace(_accessToken))
        {
            return;
        }

        config.bearerToken = _accessToken;
        // The user id is copied only when a token supplied one, so an existing appUserId survives
        // tokens without a sub claim.
        if (!string.IsNullOrWhiteSpace(_userId))
        {
            config.appUserId = _userId;
        }
    }

    /// <summary>
    /// ログイン済みの場合にアクセストークンを最新化して true を返す。
    /// 失敗時はログインが必要なため false。
    /// </summary>
    public static UniTask<bool> EnsureSessionAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        return EnsureSessionAsync(_config, apiConfig, ct);
    }

    public static async UniTask<bool> EnsureSessionAsync(
        RM_CognitoAuthConfig authConfig,
        RM_CloudStreamingApiConfig apiConfig,
        CancellationToken ct)
    {
        // Checks the config passed in, not the stored one, so callers can supply their own
        // settings.
        if (authConfig == null || !authConfig.IsConfigured)
        {
            return false;
        }

        // Must run before the refresh-token check below, or a session saved by an earlier run
        // would never be used.
        RestoreFromDiskOnce();

        // Fast path: no network call while the access token is still outside the 120 s margin.
        if (HasValidAccessToken)
        {
            ApplyToConfig(apiConfig);
            return true;
        }

        // Nothing to refresh with means the user has to sign in through the browser.
        if (string.IsNullOrWhiteSpace(_refreshToken))
        {
            return false;
        }

        // Cancellation from ct propagates out of here as an exception, because
        // PostTokenRequestAsync rethrows it.
        var ok = await RefreshAsync(authConfig, ct);
        if (ok)
        {
            ApplyToConfig(apiConfig);
        }

        return ok;
    }

    /// <summary>
    /// ブラウザで Cognito のループバックログインを行い、取得したトークンを API 設定へ適用する。
    /// </summary>
    public static UniTask<bool> SignInAsync(RM_CloudStreamingApiConfig apiConfig, CancellationToken ct)
    {
        return SignInAsync(_config, apiConfig, ct);
    }

    public static async UniTask<bool> SignInAsync(
        RM_CognitoAuthConfig authConfig,
        RM_CloudStreamingApiConfig apiConfig,
        CancellationToken ct)
    {
        if (authConfig == null || !authConfig.IsConfigured)
        {
            Debug.LogWarning("[CognitoAuth] Cognito のドメイン/クライアントIDが未設定のためログインできません。CloudStreamingSettings を確認してください。");
            return false;
        }

        // 64 random bytes give an 86-character base64url verifier, within the 43 to 128 characters
        // PKCE allows; the challenge is its SHA-256 and state is 32 random bytes used to match the
        // callback.
        var codeVerifier = CreateCodeVerifier();
        var codeChallenge = CreateCodeChallenge(codeVerifier);
        var state = CreateRandomUrlSafeString(32);

        int port;
        List<TcpListener> listeners;
        try
        {
            // Listening starts before the browser opens, so the redirect cannot arrive at a port
            // nobody is listening on.
            listeners = StartLoopbackListeners(authConfig.loopbackPorts, out port);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CognitoAuth] ループバック受信の開始に失敗しました: " + e.Message);
            return false;
        }

        try
        {
            // Must be the same string in the authorize request and in the token exchange, because
            // the token endpoint compares them.
            var redirectUri = BuildRedirectUri(port);
            var authorizeUrl = BuildAuthorizeUrl(authConfig, redirectUri, codeChallenge, state);
            Application.OpenURL(authorizeUrl);

            // An empty code covers timeout, cancellation, a provider error and a state mismatch
            // alike.
            var authorizationCode = await WaitForAuthorizationCodeAsync(listeners, state, ct);
            if (string.IsNullOrWhiteSpace(authorizationCode))
            {
                return false;
            }

            // OnAuthStateChanged fires only after a successful exchange, so listeners never see a
            // half-finished sign-in.
            if (!await ExchangeCodeAsync(authConfig, authorizationCode, codeVerifier, redirectUri, ct))
            {
                return false;
            }

            ApplyToConfig(apiConfig);
            Debug.Log("[CognitoAuth] ログインしました。 userId=" + _userId);
            OnAuthStateChanged?.Invoke();
            return true;
        }
        finally
        {
            // Runs on every exit path, including exceptions thrown by the exchange, so the ports
            // are always freed.
            StopListeners(listeners);
        }
    }

    /// <summary>
    /// セッション情報と、保存済みのリフレッシュトークンを破棄する。
    /// openBrowser を true にすると、ブラウザでも Cognito からサインアウトし、
    /// 終了時にログアウト用ページを返して閉じられるように画面を用意する。
    /// </summary>
    public static void SignOut(bool openBrowser)
    {
        SignOut(_config, openBrowser);
    }

    public static void SignOut(RM_CognitoAuthConfig authConfig, bool openBrowser)
    {
        // Local state is cleared first, so the app is signed out even if opening the browser below
        // fails.
        _accessToken = string.Empty;
        _idToken = string.Empty;
        _refreshToken = string.Empty;
        _userId = string.Empty;
        _email = string.Empty;
        _expiresAtUtc = default(DateTime);
        // _restoredFromDisk stays true, so nothing reloads this token later in the same run.
        RM_SecureTokenStore.Delete(RefreshTokenFileName);

        // Without openBrowser only the local session ends; the provider's browser session stays
        // signed in.
        if (openBrowser && authConfig != null && authConfig.IsConfigured)
        {
            List<TcpListener> signOutListeners = null;
            try
            {
                // Only the first loopback port is opened, because the logout_uri below points at
                // that port.
                signOutListeners = StartLoopbackListeners(new[] { authConfig.FirstLoopbackPort }, out _);
            }
            catch (Exception e)
            {
                Debug.Log("[CognitoAuth] ログアウト後の応答用リスナーを開けませんでした: " + e.Message);
            }

            var query = new StringBuilder();
            query.Append("client_id=").Append(UnityWebRequest.EscapeURL(authConfig.clientId));
            // If the listener could not be opened the logout page is still opened; the browser
            // then just finds nothing answering at the return address.
            query.Append("&logout_uri=").Append(UnityWebRequest.EscapeURL(BuildRedirectUri(authConfig.FirstLoopbackPort)));
            Application.OpenURL($"{authConfig.domain}/logout?{query}");

            if (signOutListeners != null)
            {
                // Runs in the background so SignOut stays synchronous; that task stops the
                // listeners itself.
                ServeSignOutPageAsync(signOutListeners).Forget();
            }
        }
        Debug.Log("[CognitoAuth] ログアウトしました。");
        OnAuthStateChanged?.Invoke();
    }

    /// <summary>ブラウザのログアウト後に戻ってくるアクセスを受け、ログアウト完了を伝えるページを返して閉じられるようにする。</summary>
    private static async UniTaskVoid ServeSignOutPageAsync(List<TcpListener> listeners)
    {
        // The timer stops the listeners after 30 s, which makes the pending accepts fail and ends
        // the wait.
        using var timeoutCts = new CancellationTokenSource();
        using var timeoutRegistration = timeoutCts.CancelAfterSlim(SignOutResponseTimeout);
        // Stopping the listeners is what makes a pending accept finish after the timeout.
        using var cancellationRegistration = timeoutCts.Token.Register(() => StopListeners(listeners));
        try
        {
            try
            {
                var pendingAccepts = new List<Task<TcpClient>>();
                foreach (var listener in listeners)
                {
                    pendingAccepts.Add(listener.AcceptTcpClientAsync());
                }

                // Whichever listener is connected to first is answered; the request itself is not
                // read and its path is not checked.
                var completed = await Task.WhenAny(pendingAccepts);
                using var client = await completed;
                await WriteResponseAsync(client, 200, "text/html; charset=utf-8", BuildSignOutHtml());
            }
            finally
            {
                // Stops all listeners right after one response, so at most one page is served per
                // sign-out.
                StopListeners(listeners);
            }
        }
        catch (Exception)
        {
            // 終了応答までの待機に失敗しても、ブラウザのページを閉じてもらえばよい。
        }
    }

    private static void RestoreFromDiskOnce()
    {
        // Runs at most once per process.
        if (_restoredFromDisk)
        {
            return;
        }

        // The flag is set before loading, so an empty or failed load is not retried on later
        // calls.
        _restoredFromDisk = true;
        if (string.IsNullOrWhiteSpace(_refreshToken))
        {
            _refreshToken = RM_SecureTokenStore.Load(RefreshTokenFileName);
        }
    }

    /// <summary>
    /// 候補ポート群でループバック受信を開始する。
    /// 各ポートはIPv4とIPv6の両ループバックアドレスで待ち受け、使用したポートを返す。
    /// どの候補も使用できない場合は例外。
    /// </summary>
    private static List<TcpListener> StartLoopbackListeners(int[] candidatePorts, out int boundPort)
    {
        // Collects one message per failed port so the final exception lists them all.
        var errors = new List<string>();
        foreach (var candidatePort in candidatePorts)
        {
            var portListeners = new List<TcpListener>();
            try
            {
                // IPv4 と IPv6 は別々のリスナーで待ち受ける（DualMode は使わない）。
                var v4Listener = new TcpListener(IPAddress.Loopback, candidatePort);
                v4Listener.Start();
                portListeners.Add(v4Listener);
            }
            catch (Exception e)
            {
                errors.Add($"{candidatePort}(IPv4): {e.Message}");
                StopListeners(portListeners);
                continue;
            }

            try
            {
                var v6Listener = new TcpListener(IPAddress.IPv6Loopback, candidatePort);
                // Keeps the IPv6 socket from also claiming the IPv4 side of the port, which the
                // IPv4 listener above already holds.
                v6Listener.Server.DualMode = false;
                v6Listener.Start();
                portListeners.Add(v6Listener);
            }
            catch (Exception e)
            {
                // IPv6 が無効な環境ではIPv4受信だけで継続する。
                Debug.Log($"[CognitoAuth] IPv6 ループバックの待ち受けは省略します(port={candidatePort}): {e.Message}");
            }

            // The first candidate whose IPv4 bind works is used; its IPv6 listener may be missing
            // from the list.
            boundPort = candidatePort;
            return portListeners;
        }

        // Also reached when candidatePorts is empty, with an empty error list.
        throw new InvalidOperationException(RM_Loc.T("候補ポートを全て使用できませんでした: {0}", string.Join(" / ", errors)));
    }

    private static void StopListeners(List<TcpListener> listeners)
    {
        if (listeners == null)
        {
            return;
        }

        // Each listener is stopped in its own try, so one failure does not leave the rest running.
        foreach (var listener in listeners)
        {
            try
            {
                listener.Stop();
            }
            catch
            {
                // 終了処理でのエラーは無視する。
            }
        }
    }

    private static string BuildRedirectUri(int port)
    {
        return $"http://localhost:{port}{CallbackPath}";
    }

    private static string BuildAuthorizeUrl(
        RM_CognitoAuthConfig authConfig,
        string redirectUri,
        string codeChallenge,
        string state)
    {
        var query = new StringBuilder();
        query.Append("response_type=code");
        query.Append("&client_id=").Append(UnityWebRequest.EscapeURL(authConfig.clientId));
        query.Append("&redirect_uri=").Append(UnityWebRequest.EscapeURL(redirectUri));
        query.Append("&scope=").Append(UnityWebRequest.EscapeURL(authConfig.scopes));
        query.Append("&state=").Append(UnityWebRequest.EscapeURL(state));
        query.Append("&code_challenge_method=S256");
        query.Append("&code_challenge=").Append(UnityWebRequest.EscapeURL(codeChallenge));
        // The identity_provider parameter is sent only when configured.
        if (!string.IsNullOrWhiteSpace(authConfig.identityProvider))
        {
            query.Append("&identity_provider=").Append(UnityWebRequest.EscapeURL(authConfig.identityProvider));
        }

        return $"{authConfig.domain}/oauth2/authorize?{query}";
    }

    private static async UniTask<string> WaitForAuthorizationCodeAsync(
        List<TcpListener> listeners,
        string expectedState,
        CancellationToken ct)
    {
        // Linked to ct, so this token fires on the caller's cancellation or after
        // AuthorizationTimeout, whichever comes first.
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        using var timeoutRegistration = timeoutCts.CancelAfterSlim(AuthorizationTimeout);
        // Stopping the listeners makes the awaited accept fail, and the catch blocks below turn
        // that into an empty result instead of an exception.
        using var cancellationRegistration = timeoutCts.Token.Register(() => StopListeners(listeners));
        try
        {
            // 全リスナーで待ち受け、完了した Accept だけ再発行する（他のリスナーの待機中接続を捨てない）。
            var pending = new Dictionary<TcpListener, Task<TcpClient>>();
            foreach (var listener in listeners)
            {
                // One outstanding accept per listener, keyed by listener so the one that finished
                // can be found again.
                pending[listener] = listener.AcceptTcpClientAsync();
            }

            while (true)
            {
                // Finds which listener's accept finished by comparing task references, since
                // WhenAny returns only the task.
                var completed = await Task.WhenAny(pending.Values);
                TcpListener completedKey = null;
                foreach (var pair in pending)
                {
                    if (ReferenceEquals(pair.Value, completed))
                    {
                        completedKey = pair.Key;
                        break;
                    }
                }

                if (completedKey != null)
                {
                    // A new accept is issued before the client is handled, so a second connection
                    // on the same listener, such as a favicon request, is not lost.
                    pending[completedKey] = completedKey.AcceptTcpClientAsync();
                }

                // The finished task is awaited again to get its client or rethrow its failure.
                var client = await completed;
                using (client)
                {
                    // Only the first line of the request is read; headers and body are ignored.
                    var requestLine = await ReadRequestLineAsync(client);
                    var path = ExtractRequestPath(requestLine);

                    // callback 以外の要求(favicon.ico など)には 404 を返して待ち続ける。
                    if (!path.StartsWith(CallbackPath, StringComparison.Ordinal))
                    {
                        // An empty or non-callback path gets a 404 and the loop keeps waiting for
                        // the real redirect.
                        await WriteResponseAsync(client, 404, "text/plain; charset=utf-8", "Not Found");
                        continue;
                    }

                    var query = ParseQuery(path);
                    query.TryGetValue("error", out var callbackError);
                    query.TryGetValue("code", out var code);
                    query.TryGetValue("state", out var returnedState);

                    // A provider error is checked before state and ends the wait at once.
                    if (!string.IsNullOrEmpty(callbackError))
                    {
                        query.TryGetValue("error_description", out var description);
                        Debug.LogWarning($"[CognitoAuth] 認可エラーが返りました。 error={callbackError} description={description}");
                        await WriteResponseAsync(client, 400, "text/html; charset=utf-8", BuildResultHtml(false));
                        return string.Empty;
                    }

                    // A mismatched or missing state is rejected, so a callback that does not
                    // belong to this attempt yields no code.
                    if (!string.Equals(returnedState, expectedState, StringComparison.Ordinal))
                    {
                        Debug.LogWarning("[CognitoAuth] state が一致しないため認可応答を破棄しました。");
                        await WriteResponseAsync(client, 400, "text/html; charset=utf-8", BuildResultHtml(false));
                        return string.Empty;
                    }

                    await WriteResponseAsync(client, 200, "text/html; charset=utf-8", BuildResultHtml(true));
                    // A callback with a matching state but no code still gets the success page,
                    // yet returns an empty code, so SignInAsync returns false.
                    return code ?? string.Empty;
                }
            }
        }
        catch (ObjectDisposedException)
        {
            // リスナー側でタイムアウトして停止された。
            Debug.LogWarning("[CognitoAuth] ブラウザでのログインがタイムアウトしました。");
            return string.Empty;
        }
        catch (SocketException)
        {
            Debug.LogWarning("[CognitoAuth] ログイン待機が中断されました。");
            return string.Empty;
        }
        catch (InvalidOperationException)
        {
            // タイムアウト等でリスナーが停止された場合
            return string.Empty;
        }
    }

    private static async UniTask<string> ReadRequestLineAsync(TcpClient client)
    {
        // A single read of up to 4096 bytes; only the start of the request is needed, and a
        // request line split across reads is cut short.
        var buffer = new byte[4096];
        var read = await client.GetStream().ReadAsync(buffer, 0, buffer.Length);
        if (read <= 0)
        {
            return string.Empty;
        }

        var text = Encoding.UTF8.GetString(buffer, 0, read);
        var crIndex = text.IndexOf('\r');
        // Example: "GET /callback?code=x HTTP/1.1\r\nHost: ..." becomes "GET /callback?code=x
        // HTTP/1.1"; with no CR, or a CR at index 0, the whole text is returned.
        return crIndex > 0 ? text.Substring(0, crIndex) : text;
    }

    private static string ExtractRequestPath(string requestLine)
    {
        // Example: "GET /callback?code=x HTTP/1.1" splits to three tokens and tokens[1] is
        // "/callback?code=x"; fewer than two tokens gives an empty path.
        var tokens = (requestLine ?? string.Empty).Split(' ');
        if (tokens.Length < 2)
        {
            return string.Empty;
        }

        return tokens[1];
    }

    private static Dictionary<string, string> ParseQuery(string path)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        var queryIndex = path.IndexOf('?');
        // Example: "/callback?" has the '?' as its last character, so an empty dictionary comes
        // back.
        if (queryIndex < 0 || queryIndex >= path.Length - 1)
        {
            return result;
        }

        var queryString = path.Substring(queryIndex + 1);
        foreach (var pair in queryString.Split('&'))
        {
            if (string.IsNullOrEmpty(pair))
            {
                continue;
            }

            // Splits at the first '=' only, so "a=b=c" maps a to "b=c"; a repeated key keeps its
            // last value, and a key with no '=' maps to an empty string.
            var parts = pair.Split(new[] { '=' }, 2);
            var key = UnityWebRequest.UnEscapeURL(parts[0]);
            result[key] = parts.Length > 1 ? UnityWebRequest.UnEscapeURL(parts[1]) : string.Empty;
        }

        return result;
    }

    private static async UniTask WriteResponseAsync(
        TcpClient client,
        int statusCode,
        string contentType,
        string body)
    {
        // Content-Length is the UTF-8 byte count, not the character count, because the Japanese
        // page text takes several bytes per character.
        var bodyBytes = Encoding.UTF8.GetBytes(body);
        // Any code other than 200 is labelled "Error"; Connection: close tells the browser not to
        // reuse the socket, which is disposed right after.
        var header =
            $"HTTP/1.1 {statusCode} {(statusCode == 200 ? "OK" : "Error")}\r\n" +
            $"Content-Type: {contentType}\r\n" +
            $"Content-Length: {bodyBytes.Length}\r\n" +
            "Connection: close\r\n\r\n";
        var headerBytes = Encoding.UTF8.GetBytes(header);

        var stream = client.GetStream();
        await stream.WriteAsync(headerBytes, 0, headerBytes.Length);
        await stream.WriteAsync(bodyBytes, 0, bodyBytes.Length);
        await stream.FlushAsync();
    }

    private static string BuildResultHtml(bool success)
    {
        // The pages are shown in the browser after the redirect, so the user knows to return to
        // the app.
        var title = success ? RM_Loc.T("ログインが完了しました") : RM_Loc.T("ログインできませんでした");
        var message = success
            ? RM_Loc.T("アプリに戻って操作を続けてください。このページは閉じて構いません。")
            : RM_Loc.T("アプリに戻って、もう一度ログインをやり直してください。");
        return BuildPageHtml(title, message);
    }

    private static string BuildSignOutHtml()
    {
        // ログアウト用ページは「ログアウト」が目的のため、標準ログインページとは件名を変える。
        var title = RM_Loc.T("ログアウトしました");
        var message = RM_Loc.T("アプリに戻って操作を続けてください。このページは閉じて構いません。");
        return BuildPageHtml(title, message);
    }

    /// <summary>
    /// Both result pages and the sign-out page use this layout; title and message are inserted as
    /// given.
    /// </summary>
    private static string BuildPageHtml(string title, string message)
    {
        return
            "<!doctype html><html lang=\"ja\"><head><meta charset=\"utf-8\">" +
            "<meta name=\"viewport\" content=\"width=device-width, initial-scale=1\">" +
            $"<title>{title}</title>" +
            "<style>body{margin:0;min-height:100vh;display:flex;align-items:center;justify-content:center;" +
            "background:#0f1115;color:#f4f6fb;font-family:system-ui,-apple-system,'Hiragino Sans','Noto Sans JP',sans-serif}" +
            "main{max-width:30rem;padding:2.5rem 2rem;text-align:center}h1{font-size:1.375rem;margin:0 0 1rem}" +
            "p{line-height:1.8;color:#b9c0cf;margin:0}</style></head>" +
            "<body><main>" +
            $"<h1>{title}</h1>" +
            $"<p>{message}</p>" +
            "</main></body></html>";
    }

    private static async UniTask<bool> ExchangeCodeAsync(
        RM_CognitoAuthConfig authConfig,
        string code,
        string codeVerifier,
        string redirectUri,
        CancellationToken ct)
    {
        // PKCE exchange: the verifier sent here must hash to the challenge sent in the authorize
        // URL.
        var form = new WWWForm();
        form.AddField("grant_type", "authorization_code");
        form.AddField("client_id", authConfig.clientId);
        form.AddField("code", code);
        form.AddField("redirect_uri", redirectUri);
        form.AddField("code_verifier", codeVerifier);

        // The response's refresh token is stored and saved to disk only on this path.
        return await PostTokenRequestAsync(authConfig, form, keepExistingRefreshToken: false, ct);
    }

    private static async UniTask<bool> RefreshAsync(RM_CognitoAuthConfig authConfig, CancellationToken ct)
    {
        var form = new WWWForm();
        form.AddField("grant_type", "refresh_token");
        form.AddField("client_id", authConfig.clientId);
        form.AddField("refresh_token", _refreshToken);

        // keepExistingRefreshToken is true, so a refresh token returned by a refresh is ignored
        // and the stored one is kept.
        var ok = await PostTokenRequestAsync(authConfig, form, keepExistingRefreshToken: true, ct);
        // Only a rejection (a 4xx protocol error) drops the refresh token; network failures and
        // 5xx responses keep it so a later call can retry.
        if (!ok && _lastTokenRequestRejected)
        {
            Debug.LogWarning("[CognitoAuth] トークン更新に失敗したため再ログインが必要です。");
            _refreshToken = string.Empty;
            RM_SecureTokenStore.Delete(RefreshTokenFileName);
            OnAuthStateChanged?.Invoke();
        }

        return ok;
    }

    private static async UniTask<bool> PostTokenRequestAsync(
        RM_CognitoAuthConfig authConfig,
        WWWForm form,
        bool keepExistingRefreshToken,
        CancellationToken ct)
    {
        var url = authConfig.domain + "/oauth2/token";
        // Reset first, so a parse failure or a success never leaves a stale rejection flag from an
        // earlier call.
        _lastTokenRequestRejected = false;
        using var request = UnityWebRequest.Post(url, form);
        request.timeout = authConfig.timeoutSec;
        try
        {
            await request.SendWebRequest().WithCancellation(ct);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown unchanged instead of being reported as a failed token
            // request.
            throw;
        }
        catch (Exception e)
        {
            // Example: a 400 invalid_grant sets the flag; a 503 or a connection error leaves it
            // false.
            _lastTokenRequestRejected = request.result == UnityWebRequest.Result.ProtocolError && request.responseCode < 500;
            Debug.LogWarning("[CognitoAuth] トークンエンドポイントの呼び出しに失敗しました: " + e.Message);
            return false;
        }

        if (request.result != UnityWebRequest.Result.Success)
        {
            _lastTokenRequestRejected = request.result == UnityWebRequest.Result.ProtocolError && request.responseCode < 500;
            Debug.LogWarning($"[CognitoAuth] トークン取得に失敗しました。 code={request.responseCode} body={Truncate(request.downloadHandler?.text, 200)}");
            return false;
        }

        RM_CognitoTokenResponse response;
        try
        {
            response = JsonUtility.FromJson<RM_CognitoTokenResponse>(request.downloadHandler.text);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CognitoAuth] トークン応答の解析に失敗しました: " + e.Message);
            return false;
        }

        if (response == null || string.IsNullOrWhiteSpace(response.access_token))
        {
            Debug.LogWarning("[CognitoAuth] トークン応答に access_token がありません。");
            return false;
        }

        // Tokens are stored only after the response is checked to contain an access token, so a
        // bad reply leaves the previous session unchanged.
        _accessToken = response.access_token.Trim();
        _idToken = (response.id_token ?? string.Empty).Trim();
        // An empty refresh_token in the response never overwrites the one already held.
        if (!keepExistingRefreshToken && !string.IsNullOrWhiteSpace(response.refresh_token))
        {
            _refreshToken = response.refresh_token.Trim();
            RM_SecureTokenStore.Save(RefreshTokenFileName, _refreshToken);
        }

        // Example: expires_in 3600 sets the expiry one hour from now; 0 or a missing value gives
        // default, which HasValidAccessToken treats as no expiry.
        _expiresAtUtc = response.expires_in > 0
            ? DateTime.UtcNow.AddSeconds(response.expires_in)
            : default(DateTime);

        ReadUserClaims();
        return true;
    }

    private static void ReadUserClaims()
    {
        // The user id comes from the access token's sub, falling back to the ID token's sub.
        var accessClaims = DecodeJwtPayload(_accessToken);
        _userId = accessClaims?.sub ?? string.Empty;

        // If the ID token is missing or cannot be decoded, _email keeps its previous value.
        var idClaims = DecodeJwtPayload(_idToken);
        if (idClaims != null)
        {
            if (string.IsNullOrWhiteSpace(_userId))
            {
                _userId = idClaims.sub ?? string.Empty;
            }

            _email = idClaims.email ?? string.Empty;
        }
    }

    /// <summary>JWT のペイロード(中央セグメント)をデコードし、sub / email を取得する。</summary>
    private static RM_CognitoTokenClaims DecodeJwtPayload(string token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        try
        {
            var parts = token.Split('.');
            // A JWT has exactly three dot-separated parts; anything else gives null rather than an
            // exception.
            if (parts.Length != 3)
            {
                return null;
            }

            // Converts base64url back to standard base64 so Convert.FromBase64String accepts it.
            var padded = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores the '=' padding removed by base64url: length 22 has remainder 2 and becomes
            // 24 with "==", while remainder 0 needs none.
            switch (padded.Length % 4)
            {
                case 2:
                    padded += "==";
                    break;
                case 3:
                    padded += "=";
                    break;
            }

            // Any decode or JSON failure is caught below, logged, and returns null.
            var bytes = Convert.FromBase64String(padded);
            var json = Encoding.UTF8.GetString(bytes);
            return JsonUtility.FromJson<RM_CognitoTokenClaims>(json);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CognitoAuth] トークンの解析に失敗しました: " + e.Message);
            return null;
        }
    }

    private static string CreateCodeVerifier()
    {
        // 64 random bytes encode to 86 base64url characters.
        return CreateRandomUrlSafeString(64);
    }

    private static string CreateCodeChallenge(string codeVerifier)
    {
        using (var sha = SHA256.Create())
        {
            // ASCII is enough because the verifier holds only base64url characters; the 32-byte
            // hash encodes to 43 characters.
            var bytes = sha.ComputeHash(Encoding.ASCII.GetBytes(codeVerifier));
            return ToBase64Url(bytes);
        }
    }

    private static string CreateRandomUrlSafeString(int byteLength)
    {
        var bytes = new byte[byteLength];
        // Uses the cryptographic generator, since the verifier and state must not be guessable.
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }

        return ToBase64Url(bytes);
    }

    private static string ToBase64Url(byte[] bytes)
    {
        // Standard base64 without '=' padding, with '+' and '/' changed to '-' and '_' so the
        // value can sit in a URL unescaped.
        return Convert.ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    private static string Truncate(string value, int maxLength)
    {
        var text = value ?? string.Empty;
        // Example: a 250-character body becomes its first 200 characters followed by "..."; null
        // becomes an empty string.
        return text.Length <= maxLength ? text : text.Substring(0, maxLength) + "...";
    }
}
