/*
 * Runs a startup update check with Velopack. Velopack's own hooks run before any scene loads.
 * RunStartupUpdateGateAsync reads the update source from an environment variable and returns
 * quietly if it is unset, if this is not an installed build, or if the check fails. When a newer
 * release exists, it asks the user with a choice popup, shows a progress overlay while
 * downloading, then applies the update and restarts. Download or apply errors are logged and shown
 * in a popup rather than thrown, but cancellation is rethrown.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using Velopack;

/// <summary>
/// 起動時の更新ゲート（Velopack）。インストール版なら配信元に新しい版があるかを確かめ、
/// あれば本人に確認してからダウンロードし、適用して再起動する。新しい版が無ければそのまま進む。
/// 配信元（URL かフォルダ）は環境変数 ORIGIN_APP_UPDATE_URL で指定する。
/// </summary>
public static class RM_AppUpdateService
{
    private const string UpdateSourceEnvVar = "ORIGIN_APP_UPDATE_URL";

    /// <summary>Velopack のフック（インストール・更新直後の起動など）を、どのシーンよりも先に処理する。</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void RunVelopackHooks()
    {
        VelopackApp.Build().Run();
    }

    public static async UniTask RunStartupUpdateGateAsync(CancellationToken ct)
    {
        string source = Environment.GetEnvironmentVariable(UpdateSourceEnvVar);
        if (string.IsNullOrWhiteSpace(source))
        {
            Debug.Log("[AppUpdate] 更新の配信元が未設定のため、更新の確認を省きます。");
            return;
        }

        // Whitespace around the configured value is trimmed before it is used as the source.
        UpdateManager manager = new UpdateManager(source.Trim());
        if (!manager.IsInstalled)
        {
            Debug.Log("[AppUpdate] インストール版ではないため、更新の確認を省きます。");
            return;
        }

        UpdateInfo update;
        try
        {
            update = await manager.CheckForUpdatesAsync();
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[AppUpdate] 更新を確認できませんでした: {error.Message}");
            return;
        }

        // CheckForUpdatesAsync is called without the token, so cancellation is only checked after
        // it returns.
        ct.ThrowIfCancellationRequested();
        if (update == null)
        {
            Debug.Log("[AppUpdate] 最新版です。");
            return;
        }

        string version = update.TargetFullRelease.Version.ToString();
        // If the user declines, or the prompt cannot be shown, the current version keeps running.
        if (!await AskToUpdateAsync(version, ct))
        {
            return;
        }

        Co_GenerationOverlay.ShowGlobal(RM_Loc.T("アップデート"), RM_Loc.T("新しい版 {0} をダウンロードしています…", version));
        try
        {
            await manager.DownloadUpdatesAsync(update, null, ct);
            // Applies the downloaded release and restarts the app.
            manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
        }
        catch (OperationCanceledException)
        {
            // Rethrows cancellation to the caller; the overlay is still hidden in finally.
            throw;
        }
        catch (Exception error)
        {
            Debug.LogWarning($"[AppUpdate] 更新に失敗しました: {error.Message}");
            Co_ModularPopupPresenter.ShowGlobal(
                RM_Loc.T("アップデートできませんでした"),
                RM_Loc.T("通信を確認して、アプリを起動し直してください。"));
        }
        finally
        {
            Co_GenerationOverlay.HideGlobal();
        }
    }

    /// <summary>新しい版を入れるか本人に聞く。ポップアップを出せなければ今回は見送る。</summary>
    private static async UniTask<bool> AskToUpdateAsync(string version, CancellationToken ct)
    {
        bool? accepted = null;
        // When the popup cannot be shown, the method returns false at once instead of waiting for
        // an answer that will never come.
        if (!Co_ModularPopupPresenter.ShowChoiceGlobal(
                RM_Loc.T("アップデートがあります"),
                RM_Loc.T("新しい版 {0} があります。今すぐ更新してアプリを再起動しますか？", version),
                null,
                RM_Loc.T("更新する"),
                () => accepted = true,
                RM_Loc.T("あとで"),
                () => accepted = false))
        {
            return false;
        }

        // Polls until one of the two button callbacks sets accepted. Cancelling ct ends the wait
        // with an exception.
        await UniTask.WaitUntil(() => accepted.HasValue, cancellationToken: ct);
        return accepted.Value;
    }
}
