/*
 * Maps every video status string the client may hold to one canonical name: backend codes,
 * client-only states, localized legacy labels and free-form legacy text. Resolve tries an exact
 * case-insensitive code match, then the legacy label table, then keyword and non-ASCII guesses. If
 * none of these match, it returns the raw text. Display labels, playability and success checks all
 * go through Resolve. FromJob is a narrower path for live backend jobs that only accepts exact
 * codes.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// 配信動画の生成状態をクライアント共通のコードに集約する。
///
/// 正規(英語)コード <c>Queued / Running / Succeeded / Failed / Canceled</c> に加え、
/// クライアント独自の状態 <c>Pending / QueueFailed / Checking / NotGenerated</c>、
/// 日本語などで永続化された旧文言(<c>"未生成"/"待機中"/"生成中"/"完了"/"失敗"/"確認中"</c> など)や
/// 正規化前の英字を一箇所で正規化し、表示文言・再生可否判定はここでしか行わない。
/// </summary>
public static class RM_StreamingVideoStatus
{
    /// <summary>正規化後の状態名。Backend の動画ジョブ状態に 1:1 で対応する。</summary>
    public const string Queued = "Queued";
    /// <summary>正規化後の状態名。</summary>
    public const string Running = "Running";
    /// <summary>正規化後の状態名。</summary>
    public const string Succeeded = "Succeeded";
    /// <summary>正規化後の状態名。</summary>
    public const string Failed = "Failed";
    /// <summary>正規化後の状態名。</summary>
    public const string Canceled = "Canceled";

    /// <summary>クライアント側の状態。生成待ち。</summary>
    public const string Pending = "Pending";
    /// <summary>クライアント側の状態。Backend へのジョブ追加要求に失敗した。</summary>
    public const string QueueFailed = "QueueFailed";
    /// <summary>クライアント側の状態。Backend の状態確認中(旧文言 "確認中" の正規名)。</summary>
    public const string Checking = "Checking";
    /// <summary>クライアント側の状態。動画未生成(旧文言 "未生成" の正規名)。</summary>
    public const string NotGenerated = "NotGenerated";

    /// <summary>
    /// All entries are distinct, so TryMatchCode finds at most one match. It returns the canonical
    /// casing, for example "succeeded" becomes "Succeeded".
    /// </summary>
    private static readonly string[] Codes =
    {
        Queued, Running, Succeeded, Failed, Canceled, Pending, QueueFailed, Checking, NotGenerated,
    };

    /// <summary>日本語の旧保存値(および他言語訳)から正規名への対応表(大文字小文字を区別しない)。</summary>
    private static readonly Dictionary<string, string> LegacyLabels = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
    {
        { "待機中", Queued },
        { "Standing by", Queued },
        { "待机中", Queued },
        { "生成中", Running },
        { "Generating", Running },
        { "完了", Succeeded },
        { "Done", Succeeded },
        { "完成", Succeeded },
        { "失敗", Failed },
        { "失败", Failed },
        { "生成待ち", Pending },
        { "Waiting to generate", Pending },
        { "等待生成", Pending },
        { "キュー失敗", QueueFailed },
        { "Queue failed", QueueFailed },
        { "队列失败", QueueFailed },
        { "確認中", Checking },
        { "确认中", Checking },
        { "未生成", NotGenerated },
        { "Not generated", NotGenerated },
    };

    /// <summary>
    /// These are substring keywords matched case-insensitively, so "Upload error" counts as failed.
    /// </summary>
    private static readonly string[] LegacyFailedWords = { "失敗", "失败", "fail", "error" };
    private static readonly string[] LegacyQueuedWords = { "queued" };
    private static readonly string[] LegacyRunningWords = { "processing", "running" };

    /// <summary>Backend の動画ジョブから状態名を解決する(空なら「確認中」)。</summary>
    public static string FromJob(RM_CloudAituberSetupJob job)
    {
        // A missing job or blank status is reported as Checking, not as an empty status.
        if (job == null || string.IsNullOrWhiteSpace(job.status))
        {
            return Checking;
        }

        string raw = job.status.Trim();
        // The legacy table and keyword guesses are not used here. An unmatched status comes back
        // trimmed but otherwise unchanged.
        return TryMatchCode(raw, out string code) ? code : raw;
    }

    /// <summary>
    /// ジョブの進捗表示ラベルを返す。生成中でなければ空文字を返す。
    /// </summary>
    public static string StageLabelFromJob(RM_CloudAituberSetupJob job)
    {
        // A stage label is returned only for jobs that resolve to Running.
        if (job == null || !string.Equals(FromJob(job), Running, StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(job.stageLabel))
        {
            return string.Empty;
        }

        return job.stageLabel.Trim();
    }

    /// <summary>
    /// 保存済みの状態文言(日本語の旧値を含む)を正規名へ解決する。
    /// 進捗表示ラベルは生成中のときだけ返し、生成中と推定された旧保存の非ASCII文言は
    /// 表示ラベルが空ならそれを表示ラベルへ振り替える。
    /// </summary>
    /// <returns>正規名。認識できない文言は原文のまま返す。</returns>
    public static string Resolve(string status, string stageLabel, out string resolvedStageLabel)
    {
        // Cleared first so that every return path leaves it empty unless the result is Running.
        resolvedStageLabel = string.Empty;
        string value = string.IsNullOrWhiteSpace(status) ? string.Empty : status.Trim();
        string label = string.IsNullOrWhiteSpace(stageLabel) ? string.Empty : stageLabel.Trim();
        // An empty result means "no status". IsPlayable treats it as playable, and ToDisplayLabel
        // shows it as not generated.
        if (value.Length == 0)
        {
            return string.Empty;
        }

        if (!TryMatchCode(value, out string result)
            && !LegacyLabels.TryGetValue(value, out result))
        {
            // Trace: "Processing video" matches neither a code nor the table, contains no failure
            // or queue word, and contains "processing", so it resolves to Running. It is ASCII, so
            // it does not become the label.
            result = ResolveUnknownLegacyStatus(value);

            // 旧保存の進捗段階名(例: "ステップ2/4... (音声の生成中)")は、
            // 正規名に解決した上で表示ラベルへ振り替える。
            if (string.Equals(result, Running, StringComparison.Ordinal) && label.Length == 0
                && HasNonAscii(value))
            {
                // Only fills an empty label. A stored label always wins over the status text.
                label = value;
            }
        }

        // 生成中以外では表示ラベルを出さない。
        if (string.Equals(result, Running, StringComparison.Ordinal))
        {
            resolvedStageLabel = label;
        }

        return result;
    }

    /// <summary>保存値を正規化する(旧文言・英字を正規名へ振り替え、表示の取り違えを防ぐ)。</summary>
    public static void NormalizeStored(RM_MeshySave.StreamingGeneratedVideo video)
    {
        if (video == null)
        {
            return;
        }

        // Writes back both fields. For example, status "生成中" with label "x" becomes Running with
        // label "x", while "完了" with label "x" becomes Succeeded with an empty label.
        video.status = Resolve(video.status, video.stageLabel, out string resolvedStageLabel);
        video.stageLabel = resolvedStageLabel;
    }

    /// <summary>再生できる状態か。未登録・完了・未生成は再生可。それ以外は再生不可。</summary>
    public static bool IsPlayable(string status)
    {
        // Example: "完了" resolves to Succeeded and is playable, while "Queued" or unrecognized
        // ASCII text such as "Uploading" is not.
        string value = Resolve(status, null, out _);
        return value.Length == 0 || string.Equals(value, Succeeded, StringComparison.Ordinal)
            || string.Equals(value, NotGenerated, StringComparison.Ordinal);
    }

    /// <summary>完了済みか(完了判定を独自の英字文字列比較で重複させないための集約点)。</summary>
    public static bool IsSucceeded(string status)
    {
        return string.Equals(Resolve(status, null, out _), Succeeded, StringComparison.Ordinal);
    }

    /// <summary>状態の表示文言。</summary>
    public static string ToDisplayLabel(RM_MeshySave.StreamingGeneratedVideo video)
    {
        string status = Resolve(video != null ? video.status : null, video != null ? video.stageLabel : null,
            out string stageLabel);

        switch (status)
        {
            case NotGenerated:
            // Matches the empty string Resolve returns for a blank status.
            case "":
                return RM_Loc.T("未生成");
            case Pending:
                return RM_Loc.T("生成待ち");
            case Queued:
                return RM_Loc.T("待機中");
            case Running:
                // The running stage label goes through the server-label translator instead of the
                // fixed-key lookup.
                return stageLabel.Length > 0 ? RM_Loc.TServerLabel(stageLabel) : RM_Loc.T("生成中");
            case Succeeded:
                return RM_Loc.T("完了");
            case Failed:
                return RM_Loc.T("失敗");
            case QueueFailed:
                return RM_Loc.T("キュー失敗");
            case Checking:
                return RM_Loc.T("確認中");
            case Canceled:
                return RM_Loc.T("キャンセル済み");
            default:
                // Unrecognized statuses are shown exactly as stored.
                return status;
        }
    }

    private static bool TryMatchCode(string value, out string code)
    {
        foreach (string candidate in Codes)
        {
            if (string.Equals(value, candidate, StringComparison.OrdinalIgnoreCase))
            {
                code = candidate;
                return true;
            }
        }

        code = null;
        return false;
    }

    /// <summary>LegacyLabels に無い旧保存値の推定。失敗語 > 待機語 > 生成語 > 非ASCII の順に判定する。</summary>
    private static string ResolveUnknownLegacyStatus(string raw)
    {
        // Failure words are checked first, so "queued (error)" resolves to Failed, not Queued.
        if (ContainsAny(raw, LegacyFailedWords))
        {
            return Failed;
        }

        if (ContainsAny(raw, LegacyQueuedWords))
        {
            return Queued;
        }

        if (ContainsAny(raw, LegacyRunningWords) || HasNonAscii(raw))
        {
            return Running;
        }

        // ASCII text with no known keyword is returned unchanged.
        return raw;
    }

    private static bool ContainsAny(string value, string[] words)
    {
        foreach (string word in words)
        {
            if (value.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasNonAscii(string value)
    {
        foreach (char c in value)
        {
            // Any character above 127 counts as non-ASCII. As a result, Japanese or Chinese text
            // with no known keyword is guessed as Running.
            if (c > 127)
            {
                return true;
            }
        }

        return false;
    }
}
