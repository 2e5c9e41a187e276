using System;

/// <summary>
/// Steam の認証チケットでサーバーセッションを発行する API の DTO 定義。
/// </summary>
[Serializable]
public sealed class RM_SteamSessionRequest
{
    public string ticket;
}

[Serializable]
public sealed class RM_SteamSessionResponse
{
    public bool ok;
    public string sessionToken;
    public string userId;
    public string expiresAtIso;
    public string error;
}
