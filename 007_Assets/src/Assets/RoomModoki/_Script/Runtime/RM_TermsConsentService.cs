/*
 * Tracks which legal-terms version the user must accept and which version they have accepted, and
 * reports each consent to the backend. RefreshAsync replaces the required version with the one the
 * backend returns. AcceptRequiredVersion stores the current required version in PlayerPrefs and
 * then posts it in the background. The getters compare the stored version against the required
 * one. Updated is the shared signal: it fires when the required version changes, when consent is
 * recorded, and from EnsureAcceptedOrPrompt to ask a subscribed consent screen to open.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 利用規約・プライバシーポリシーへの同意状態。
/// 必要な版は Backend の /public/legal-terms が返す requiredVersion（受信前は同梱の版）で、
/// 同意した版は PlayerPrefs に残し、Backend の同意 API（サインイン中は /app、未サインインは /public）へ送る。
/// </summary>
public static class RM_TermsConsentService
{
    /// <summary>
    /// Stays empty until RefreshAsync succeeds; while it is blank, EffectiveRequiredVersion falls
    /// back to the bundled version.
    /// </summary>
    private static string _requiredVersion = string.Empty;

    /// <summary>必要な版・同意状態が変わった直後に発火する。</summary>
    public static event Action Updated;

    /// <summary>同意が必要な版。Backend から受け取る前は同梱の版。</summary>
    public static string EffectiveRequiredVersion =>
        string.IsNullOrWhiteSpace(_requiredVersion) ? RM_LegalLinks.ConsentVersion : _requiredVersion;

    private static string AcceptedVersion => PlayerPrefs.GetString(RM_LegalLinks.AcceptedVersionPrefsKey, string.Empty);

    /// <summary>必要な版（またはそれより新しい版）に同意済みか。</summary>
    public static bool HasAcceptedRequired
    {
        get
        {
            string accepted = AcceptedVersion;
            // Versions are compared ordinally as strings, so they must sort lexically in release
            // order: "v2" is at least "v1" and passes, but "v10" sorts before "v9".
            return !string.IsNullOrWhiteSpace(accepted)
                && string.CompareOrdinal(accepted, EffectiveRequiredVersion) >= 0;
        }
    }

    /// <summary>以前の版に同意していて、改定後の版への再同意が必要か。</summary>
    public static bool NeedsReconsent => !string.IsNullOrWhiteSpace(AcceptedVersion) && !HasAcceptedRequired;

    /// <summary>Backend から必要な版を受け取る。通信できないときは今の版のまま。</summary>
    public static async UniTask RefreshAsync(CancellationToken ct)
    {
        // Without a configured base URL, no request is made and the current required version
        // stays.
        RM_CloudStreamingApiConfig config = BuildApiConfig();
        if (config == null)
        {
            return;
        }

        RM_CloudStreamingApiResult result = await RM_CloudStreamingClient.GetJsonAsync(config, config.publicLegalTermsPath, ct);
        // A failed request, or a body with no requiredVersion, leaves the previous value in place
        // and only logs a warning.
        RM_CloudLegalTermsResponse terms = result.ok ? JsonUtility.FromJson<RM_CloudLegalTermsResponse>(result.rawBody) : null;
        if (terms == null || string.IsNullOrWhiteSpace(terms.requiredVersion))
        {
            Debug.LogWarning("[Legal] 規約の版を確認できませんでした: " + result.errorMessage);
            return;
        }

        string required = terms.requiredVersion.Trim();
        // Comparing after Trim stops an unchanged version from firing Updated again.
        if (required == _requiredVersion)
        {
            return;
        }

        _requiredVersion = required;
        Updated?.Invoke();
    }

    /// <summary>いま必要な版への同意を記録し、Backend へ送る。mode は "first" か "reconsent"。</summary>
    public static void AcceptRequiredVersion(string mode)
    {
        string version = EffectiveRequiredVersion;
        // The local save and Updated happen before the network send, so HasAcceptedRequired is
        // already true even if the post later fails; a failed post is only logged.
        PlayerPrefs.SetString(RM_LegalLinks.AcceptedVersionPrefsKey, version);
        PlayerPrefs.Save();
        RM_Telemetry.Track("legal.consent.accepted", ("version", version), ("mode", mode));
        Updated?.Invoke();
        // Runs fire-and-forget with CancellationToken.None, so the caller never sees the result
        // and cannot cancel the post.
        SendConsentAsync(version, CancellationToken.None).Forget();
    }

    private static async UniTask SendConsentAsync(string version, CancellationToken ct)
    {
        RM_CloudStreamingApiConfig config = BuildApiConfig();
        if (config == null)
        {
            return;
        }

        // The endpoint is chosen at send time, so a consent recorded before sign-in goes to the
        // public path and is sent to the app path later by SyncAfterSignIn.
        string path = RM_CognitoAuthSession.IsSignedIn ? config.appLegalConsentPath : config.publicLegalConsentPath;
        var request = new RM_CloudLegalConsentRequest { version = version, installId = RM_GuestUserAuth.UserId };
        RM_CloudStreamingApiResult result = await RM_CloudStreamingClient.PostJsonAsync(config, path, JsonUtility.ToJson(request), ct);
        if (!result.ok)
        {
            Debug.LogWarning("[Legal] 同意の送信に失敗しました: " + result.errorMessage);
        }
    }

    private static RM_CloudStreamingApiConfig BuildApiConfig()
    {
        RM_CloudStreamingSettings settings = RM_CloudStreamingSettings.Load();
        RM_CloudStreamingApiConfig config = settings != null ? settings.BuildApiConfig() : null;
        // Returns null when settings are missing or baseUrl is blank; every caller then skips its
        // network call.
        return config != null && !string.IsNullOrWhiteSpace(config.baseUrl) ? config : null;
    }

    /// <summary>
    /// ログインが要る操作の前に呼ぶ。必要な版に同意済みなら true。未同意なら同意画面（RM_LegalConsentGate）を
    /// 前面に出して false（その操作は止め、同意後の次の操作から進める）。
    /// </summary>
    public static bool EnsureAcceptedOrPrompt(string actionLabel)
    {
        if (HasAcceptedRequired)
        {
            return true;
        }

        RM_Telemetry.Track("legal.consent.required", ("action", actionLabel ?? string.Empty));
        // With no subscriber there is no consent screen to open, so a generic popup asks the user
        // to agree and try again.
        if (Updated == null)
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("利用規約への同意が必要です"),
                RM_Loc.T("利用規約とプライバシーポリシーに同意してから、もう一度お試しください。"));
            return false;
        }

        // 同意画面は Updated を受けて、未同意なら自分を開く。
        Updated.Invoke();
        // The action is refused even after the screen is asked to open; the caller has to try
        // again once consent is recorded.
        return false;
    }

    /// <summary>ログイン直後に呼ぶ。未ログインで記録した同意を、アカウントの同意として Backend へ送り直す。</summary>
    public static void SyncAfterSignIn()
    {
        string accepted = AcceptedVersion;
        // Nothing is sent when no consent has been stored on this device.
        if (!string.IsNullOrWhiteSpace(accepted))
        {
            SendConsentAsync(accepted, CancellationToken.None).Forget();
        }
    }
}
