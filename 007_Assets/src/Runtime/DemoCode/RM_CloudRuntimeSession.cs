/*
 * Holds one static portal session and copies its values into an RM_CloudStreamingApiConfig.
 * ApplySessionJson replaces the whole session from JSON. RefreshFromPortal only overlays the API
 * base URL taken from the page URL's originApiBaseUrl query parameter, creating an empty session
 * if none exists. ApplyToConfig refreshes first and then overwrites config fields only where the
 * session has nonblank values. It falls back to the guest user id when needed, and finally hands
 * the config to RM_CognitoAuthSession.ApplyToConfig, which runs last and can override what came
 * before.
 */
using System;
using UnityEngine;

public static class RM_CloudRuntimeSession
{
    private static PortalSession _session;

    public static string ApiBaseUrl => _session?.apiBaseUrl ?? string.Empty;

    public static string AccessToken => _session?.accessToken ?? string.Empty;

    /// <summary>
    /// The ?? operator skips only null, so an empty userId hides devUserId rather than falling
    /// through to it.
    /// </summary>
    public static string UserId => _session?.userId ?? _session?.devUserId ?? string.Empty;

    public static bool HasAccessToken => !string.IsNullOrWhiteSpace(AccessToken);

    public static void RefreshFromPortal()
    {
        ApplyQueryFallback();
    }

    public static void ApplyToConfig(RM_CloudStreamingApiConfig config)
    {
        if (config == null) return;

        RefreshFromPortal();

        if (!string.IsNullOrWhiteSpace(ApiBaseUrl))
        {
            // Trailing slashes are removed, so a base ending in "/api/" is stored ending in
            // "/api".
            config.baseUrl = ApiBaseUrl.Trim().TrimEnd('/');
        }

        if (!string.IsNullOrWhiteSpace(AccessToken))
        {
            config.bearerToken = NormalizeBearerToken(AccessToken);
            // A token switches the upload path and the stream start and stop templates to the
            // app-scoped routes.
            config.prepareAssetUploadPath = config.appPrepareAssetUploadPath;
            config.startStreamPathTemplate = "/app/streams/{streamId}/start";
            config.stopStreamPathTemplate = "/app/streams/{streamId}/stop";
        }

        if (!string.IsNullOrWhiteSpace(UserId))
        {
            config.appUserId = UserId.Trim();
        }

        // Without a token, builds outside the editor always use the guest id, while the editor
        // uses it only if appUserId is still blank.
        if (string.IsNullOrWhiteSpace(AccessToken) && (!Application.isEditor || string.IsNullOrWhiteSpace(config.appUserId)))
        {
            config.appUserId = RM_GuestUserAuth.UserId;
        }

        RM_CognitoAuthSession.ApplyToConfig(config);
    }

    public static void ApplySessionJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return;

        try
        {
            PortalSession parsed =
                JsonUtility.FromJson<PortalSession>(json);

            // A null parse result or an exception leaves the previous session in place.
            if (parsed != null)
            {
                _session = parsed;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[CloudRuntimeSession] Portal session JSON の解析に失敗しました: " + e.Message);
        }
    }

    private static void ApplyQueryFallback()
    {
        string absoluteUrl = Application.absoluteURL;
        if (string.IsNullOrWhiteSpace(absoluteUrl)) return;

        try
        {
            Uri uri = new Uri(absoluteUrl);
            string originApiBaseUrl = GetQueryValue(uri.Query, "originApiBaseUrl");

            if (string.IsNullOrWhiteSpace(originApiBaseUrl)) return;

            if (_session == null)
            {
                _session = new PortalSession();
            }

            // GetQueryValue returns the value still escaped, so it is unescaped here.
            _session.apiBaseUrl = Uri.UnescapeDataString(originApiBaseUrl);
        }
        catch
        {
            // URL 解析失敗はポータル側のデフォルト設定を尊重する。
        }
    }

    private static string GetQueryValue(string query, string key)
    {
        if (string.IsNullOrWhiteSpace(query) || string.IsNullOrWhiteSpace(key)) return string.Empty;

        string q = query.StartsWith("?", StringComparison.Ordinal)
            ? query.Substring(1)
            : query;

        string[] pairs = q.Split('&');

        for (int i = 0; i < pairs.Length; i++)
        {
            string pair = pairs[i];
            if (string.IsNullOrWhiteSpace(pair)) continue;

            // Splits into at most two parts, so any '=' inside the value is kept, and the first
            // matching key is returned.
            string[] kv = pair.Split(new[] { '=' }, 2);
            string rawKey = kv[0];
            string rawValue = kv.Length > 1 ? kv[1] : string.Empty;

            if (string.Equals(Uri.UnescapeDataString(rawKey), key, StringComparison.Ordinal))
            {
                return rawValue;
            }
        }

        return string.Empty;
    }

    private static string NormalizeBearerToken(string token)
    {
        string normalized = token?.Trim() ?? string.Empty;

        const string bearerPrefix = "Bearer ";
        // The prefix match ignores case but needs exactly one space after "Bearer"; for example "
        // Bearer \"abc\" " is trimmed, loses its prefix to become "\"abc\"", then loses its quotes
        // to give "abc".
        if (normalized.StartsWith(bearerPrefix, StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized.Substring(bearerPrefix.Length).Trim();
        }

        if (normalized.Length >= 2 &&
            ((normalized[0] == '"' && normalized[normalized.Length - 1] == '"') ||
             (normalized[0] == '\'' && normalized[normalized.Length - 1] == '\'')))
        {
            normalized = normalized.Substring(1, normalized.Length - 2).Trim();
        }

        return normalized;
    }

    [Serializable]
    private sealed class PortalSession
    {
        public string apiBaseUrl;
        public string accessToken;
        public string idToken;
        public string refreshToken;
        public string userId;
        public string authMode;
        public string devUserId;
        public double expiresAt;
    }
}
