/*
 * Caches one support id string for the session: EnsureAsync fills it while it is blank, Clear
 * empties it, and both go through Set, which raises Updated only on a real change.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// サポート（契約者）ID。サインイン完了時に Backend の /app/me から受け取り、
/// オプション画面の表示と問い合わせ URL に使う。サインアウトで消す。
/// </summary>
public static class RM_SupportId
{
    private static string _current = string.Empty;

    /// <summary>ID が変わった直後に発火する。引数は新しい ID（消したときは空文字）。</summary>
    public static event Action<string> Updated;

    public static string Current => _current;

    /// <summary>まだ ID が無ければ Backend から受け取る。通信の失敗はサインインを妨げないよう警告だけにする。</summary>
    public static async UniTask EnsureAsync(RM_CloudStreamingApiConfig config, CancellationToken ct)
    {
        // Once an id is held, later calls make no request; a missing config or base URL also skips
        // the request.
        if (!string.IsNullOrWhiteSpace(_current) || config == null || string.IsNullOrWhiteSpace(config.baseUrl))
        {
            return;
        }

        try
        {
            RM_CloudAppMeResponse me = await RM_CloudStreamingClient.GetAppMeAsync(config, ct);
            Set(me?.user?.supportId);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[SupportId] サポートIDを取得できませんでした: " + ex.Message);
        }
    }

    public static void Clear()
    {
        Set(string.Empty);
    }

    private static void Set(string supportId)
    {
        // Null and surrounding whitespace are normalised first, so a response with no user or id
        // stores the empty string, and clearing an already empty id raises nothing.
        string next = (supportId ?? string.Empty).Trim();
        if (next == _current)
        {
            return;
        }

        _current = next;
        Updated?.Invoke(next);
    }
}
