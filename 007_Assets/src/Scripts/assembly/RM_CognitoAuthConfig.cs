using System.Security.Cryptography;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Cognito ドメインの Managed Login を Unity ランタイムから使うためのローカル設定。
/// ドメインとクライアント ID は単一アプリのアカウントを横断するための識別情報です。
/// </summary>
public sealed class RM_CognitoAuthConfig
{
    /// <summary>Cognito ドメイン。<c>https://</c> を付けない例: <c>your-app.auth.us-east-1.amazoncognito.com</c></summary>
    public string domain = string.Empty;

    /// <summary>ユーザープールのアプリクライアント ID（パブリッククライアントのみ可）。</summary>
    public string clientId = string.Empty;

    /// <summary>
    /// 認可 URL に渡す OIDC スコープ。Cognito への送信値は <c>openid profile email</c>。
    /// </summary>
    public string scopes = "openid profile email";

    /// <summary>ブラウザから戻る先として登録したループバックの待受ポート。</summary>
    public int[] loopbackPorts = new[] { 51789, 51790, 51791 };

    /// <summary>フェデレーション時に Cognito に渡す IDP 名。未使用なら空。</summary>
    public string identityProvider = string.Empty;

    /// <summary>認可完了を待つ最大秒数。</summary>
    public int timeoutSec = 60;

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(domain)
        && !string.IsNullOrWhiteSpace(clientId)
        && loopbackPorts != null
        && loopbackPorts.Length > 0;

    public int FirstLoopbackPort =>
        loopbackPorts != null && loopbackPorts.Length > 0
            ? loopbackPorts[0]
            : 51789;
}
