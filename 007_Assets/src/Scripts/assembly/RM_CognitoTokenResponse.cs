using System;

/// <summary>
/// Cognito <c>/oauth2/token</c> の応答。Newtonsoft.Json 既定で名前一致としてパースされます。
/// </summary>
[Serializable]
public sealed class RM_CognitoTokenResponse
{
    /// <summary>API とユーザー情報取得に使うアクセストークン。</summary>
    public string access_token;

    /// <summary>ユーザー識別（メール等）を含む ID トークン。</summary>
    public string id_token;

    /// <summary>アクセストークン更新用。再ログイン短縮に使う想定。</summary>
    public string refresh_token;

    public string token_type;

    public int expires_in;

    public string error;

    public string error_description;
}

/// <summary>
/// ID トークンのペイロード部分を読むときの、共通クレームの部分集合。
/// </summary>
[Serializable]
public sealed class RM_CognitoTokenClaims
{
    public string sub;

    public string email;

    /// <summary>トークン失効の Unix 時秒 (UTC)。</summary>
    public long exp;
}

[Serializable]
public sealed class RM_SteamLinkRequest
{
    public string ticket;
}

[Serializable]
public sealed class RM_SteamLinkResponse
{
    public bool ok;

    public string userId;

    public string steamId;

    public string error;
}
