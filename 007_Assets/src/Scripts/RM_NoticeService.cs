/*
 * Keeps the home screen's notice list in a static cache filled from the backend, throttles
 * refetching, and tracks which notice ids the player has read in PlayerPrefs. RefreshAsync
 * replaces the cache only after a successful response, so an error leaves the earlier list in
 * place. HasUnread compares the cache against the stored ids, and MarkAllRead overwrites them with
 * the current ids. Listeners learn of each change through Updated, which a real fetch raises once
 * as it starts and once as it ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// ホーム画面のお知らせ。Backend の /public/notices から受け取り、既読にした ID を PlayerPrefs に残す。
/// 受信に失敗したときは前回受信した内容をそのまま持つ。
/// </summary>
public static class RM_NoticeService
{
    public const string NoticesPath = "/public/notices";
    private const string ReadIdsPrefsKey = "RM_NoticeService.ReadIds";
    private const float AutoRefreshIntervalSeconds = 600f;

    private static readonly List<RM_NoticeEntry> _entries = new List<RM_NoticeEntry>();
    /// <summary>
    /// Negative until the first successful fetch, which lets the first RefreshAsync run even when
    /// not forced.
    /// </summary>
    private static float _lastFetchedAt = -1f;

    /// <summary>受信の開始・完了と、未読を既読にしたときに発火する。</summary>
    public static event Action Updated;

    public static IReadOnlyList<RM_NoticeEntry> Entries => _entries;

    /// <summary>表示に使う言語コード（ja / en / zh-Hans）。</summary>
    public static string LanguageCode => RM_Locale.CsvColumn(RM_Locale.Current);

    public static bool IsFetching { get; private set; }

    public static string LastError { get; private set; } = string.Empty;

    public static bool HasUnread
    {
        get
        {
            HashSet<string> read = LoadReadIds();
            // A null id is treated as the empty string, matching how MarkAllRead stores it.
            return _entries.Exists(entry => !read.Contains(entry.id ?? string.Empty));
        }
    }

    public static void MarkAllRead()
    {
        bool hadUnread = HasUnread;
        var ids = new List<string>();
        foreach (RM_NoticeEntry entry in _entries)
        {
            ids.Add(entry.id ?? string.Empty);
        }
        // Ids are joined with newlines and split back on newlines in LoadReadIds; storing only the
        // current ids drops those of notices no longer served.
        PlayerPrefs.SetString(ReadIdsPrefsKey, string.Join("\n", ids));
        PlayerPrefs.Save();
        if (hadUnread)
        {
            // 既読になったことをホームの「新着」バッジへ伝える。
            Updated?.Invoke();
        }
    }

    /// <summary>お知らせを受信する。force でなければ前回の受信から一定時間は受信し直さない。</summary>
    public static async UniTask RefreshAsync(CancellationToken ct, bool force)
    {
        // Example: a fetch done at 100 s blocks unforced calls until 700 s of real time; a fetch
        // already running blocks even forced calls.
        if (IsFetching || !force && _lastFetchedAt >= 0f && Time.realtimeSinceStartup - _lastFetchedAt < AutoRefreshIntervalSeconds)
        {
            return;
        }

        RM_CloudStreamingSettings settings = RM_CloudStreamingSettings.Load();
        RM_CloudStreamingApiConfig config = settings != null ? settings.BuildApiConfig() : null;
        if (config == null || string.IsNullOrWhiteSpace(config.baseUrl))
        {
            LastError = RM_Loc.T("Cloud streaming API base URL が未設定です。");
            Updated?.Invoke();
            return;
        }

        IsFetching = true;
        Updated?.Invoke();
        try
        {
            RM_CloudStreamingApiResult result = await RM_CloudStreamingClient.GetJsonAsync(config, NoticesPath, ct);
            if (!result.ok)
            {
                LastError = result.errorMessage;
                return;
            }

            // A missing "notices" key yields null and empties the list rather than failing; null
            // entries are filtered out.
            List<RM_NoticeEntry> received = JObject.Parse(result.rawBody)["notices"]?.ToObject<List<RM_NoticeEntry>>();
            _entries.Clear();
            if (received != null)
            {
                _entries.AddRange(received.FindAll(entry => entry != null));
            }
            LastError = string.Empty;
            _lastFetchedAt = Time.realtimeSinceStartup;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            LastError = ex.Message;
        }
        finally
        {
            IsFetching = false;
            Updated?.Invoke();
        }
    }

    private static HashSet<string> LoadReadIds()
    {
        return new HashSet<string>(PlayerPrefs.GetString(ReadIdsPrefsKey, string.Empty).Split('\n'));
    }
}
