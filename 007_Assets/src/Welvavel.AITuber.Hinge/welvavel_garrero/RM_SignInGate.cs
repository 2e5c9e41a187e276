/*
 * Gates features behind terms consent and sign-in, and runs the sign-in sequence that a popup
 * button starts. EnsureSignedIn checks consent first, then sign-in state. When the user is not
 * signed in, it records telemetry and shows a popup whose login button calls StartSignInAsync.
 * That method signs in through RM_CognitoAuthSession, links Steam when possible, refreshes the
 * point wallet, issues the support ID and syncs consent, in that order, and shows a popup on
 * failure. A static flag stops a second sign-in from starting while one runs.
 */
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// ログインを要求する機能(画像生成・アバター購入)の入口で使うゲート。
///
/// 購入・生成はログイン後に限定し、
/// 未ログインなら理由とログインボタンを示すポップアップを出してその機能を止める。
///
/// ログイン操作は本人が押す UI からだけ進める。裏でサイレントに認証し直さない。
/// </summary>
public static class RM_SignInGate
{
    /// <summary>
    /// Set for the whole run of StartSignInAsync and reset in its finally block. While it is true,
    /// another call returns false at once with no popup.
    /// </summary>
    private static bool _signInRunning;

    public static bool IsSignedIn => RM_CognitoAuthSession.IsSignedIn;

    /// <summary>
    /// 操作を続けてよければ true。未ログインならポップアップを出して false
    /// (呼び出し側はそのまま戻ればよく、生成開始・残高確認は走らない)。
    /// </summary>
    public static bool EnsureSignedIn(string actionLabel)
    {
        // 同意 → ログインの順で進める。未同意なら同意ダイアログを
        // 前面に出してここで止め、ログイン誘導は同意完了後の次回操作に回す
        if (!RM_TermsConsentService.EnsureAcceptedOrPrompt(actionLabel))
        {
            return false;
        }

        if (IsSignedIn)
        {
            return true;
        }

        RM_Telemetry.Track("signin.required", ("action", actionLabel ?? string.Empty));
        ShowSignInRequiredPopup(actionLabel);
        return false;
    }

    private static void ShowSignInRequiredPopup(string actionLabel)
    {
        var action = string.IsNullOrWhiteSpace(actionLabel)
            ? RM_Loc.T("この操作にはログインが必要です。")
            : RM_Loc.T("{0}にはログインが必要です。", actionLabel);
        // Without Cognito settings, only an informational popup is shown, with no login button,
        // because sign-in could not start.
        if (!RM_CognitoAuthSession.IsConfigured)
        {
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("ログインが必要です"),
                RM_Loc.T("{0}\nこの環境にはログイン設定がありません。CloudStreamingSettings の Cognito 設定を確認してください。", action));
            return;
        }

        // The login button starts sign-in with no cancellation token and discards the result, so
        // failures surface only through the popups inside StartSignInAsync. A false return here
        // means the popup could not be shown, which is only logged.
        if (!Co_ModularPopupPresenter.ShowChoiceGlobal(
                RM_Loc.T("ログインが必要です"),
                RM_Loc.T("{0}\nポイントの残高と購入履歴はアカウントに紐づいています。", action),
                null,
                RM_Loc.T("ログイン"),
                () => StartSignInAsync(default).Forget(),
                RM_Loc.T("キャンセル")))
        {
            Debug.LogWarning("[SignInGate] ポップアップを表示できませんでした: " + action);
        }
    }

    /// <summary>
    /// Cognito でログインし、紐づける Steam があれば紐づけてから残高を引く。
    /// </summary>
    public static async UniTask<bool> StartSignInAsync(CancellationToken ct = default)
    {
        if (_signInRunning)
        {
            return false;
        }

        _signInRunning = true;
        try
        {
            var apiConfig = BuildApiConfig();
            if (apiConfig == null || string.IsNullOrWhiteSpace(apiConfig.baseUrl))
            {
                Co_ModularPopupPresenter.ShowGlobal(
                    RM_Loc.T("ログインできません"),
                    RM_Loc.T("Backend の接続設定がありません。CloudStreamingSettings の apiBaseUrl を確認してください。"));
                return false;
            }

            RM_Telemetry.Track("signin.started");
            if (!await RM_CognitoAuthSession.SignInAsync(apiConfig, ct))
            {
                RM_Telemetry.TrackError("signin.failed", "SIGNIN_NOT_COMPLETED", RM_Loc.T("ログインを完了できませんでした。"));

                Co_ModularPopupPresenter.ShowGlobal(
                    RM_Loc.T("ログインできませんでした"),
                    RM_Loc.T("ログインを完了できませんでした。もう一度お試しください。"));
                return false;
            }

            // このマシンで起動中の Steam クライアントの ID も紐づける。
            // Steam が起動していない PC では何もしない。
            if (RM_SteamAuthSession.CanLink)
            {
                // The link result is not checked, so a failed link still lets the sequence
                // continue to the wallet refresh.
                await RM_SteamAuthSession.TryLinkAsync(apiConfig, ct);
            }

            // These steps run after sign-in has succeeded. An exception from any of them reaches
            // the general catch below, which reports it as a sign-in failure and returns false.
            await RM_PointWallet.RefreshAsync(apiConfig, ct);

            // サポート ID はサインイン完了時に発行・表示する
            await RM_SupportId.EnsureAsync(apiConfig, ct);

            RM_TermsConsentService.SyncAfterSignIn();

            // steamLinked records CanLink, that is whether linking was attempted, not whether
            // TryLinkAsync returned true.
            RM_Telemetry.Track("signin.succeeded", ("steamLinked", RM_SteamAuthSession.CanLink));
            return true;
        }
        catch (System.OperationCanceledException)
        {
            // 本人がブラウザを閉じた場合などはエラー表示せずに戻る
            return false;
        }
        catch (System.Exception ex)
        {
            Debug.LogWarning("[SignInGate] ログイン処理に失敗しました: " + ex.Message);
            // The error code comes from RM_ApiException when the exception is of that type. Any
            // other exception is recorded as "UNKNOWN".
            RM_Telemetry.TrackError("signin.failed", ex is RM_ApiException apiException ? apiException.ErrorCode : "UNKNOWN", ex.Message);

            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("ログインできませんでした"),
                RM_Loc.T("ログイン処理でエラーが発生しました。"));
            return false;
        }
        finally
        {
            _signInRunning = false;
        }
    }

    /// <summary>
    /// サインアウト後に呼ぶ。前ユーザーの残高を画面に残させない。
    /// </summary>
    public static void HandleSignedOut()
    {
        // Only clears local per-user state. It does not end the session itself, so call it after
        // sign-out has happened.
        RM_Telemetry.Track("signin.signed_out");
        RM_PointWallet.ClearForSignOut();
        RM_SupportId.Clear();
        RM_CharacterIdentityShot.Clear();
    }

    private static RM_CloudStreamingApiConfig BuildApiConfig()
    {
        var settings = RM_CloudStreamingSettings.Load();
        return settings == null ? null : settings.BuildApiConfig();
    }
}
