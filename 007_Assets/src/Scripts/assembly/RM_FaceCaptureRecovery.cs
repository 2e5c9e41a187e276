/*
 * Moves auxiliary capture files (every PNG plus four fixed signature and source files) out of a
 * character folder into a fresh backup subfolder, and records a cutoff time after which older
 * expression jobs are refused. Progress is kept in a JSON record in the same folder. Quarantine
 * copies the files, saves their names as pending, and deletes each original only if it still
 * matches its copy. If the process stops partway, constructing the class again loads the record
 * and finishes the pending deletions. IsRejected and RejectsJobsBefore then answer from the stored
 * job IDs and cutoff.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// 補助画像だけを別フォルダへ退避する境界付きの復旧。現在のキャラの口リグや
/// ユーザーが作った表情は、ユーザー/IOを壊すコマンドで横断的に削除しない。
/// </summary>
internal sealed class RM_FaceCaptureRecovery
{
    internal const string FileName = "auxiliary_capture_recovery.json";

    [Serializable]
    private sealed class State
    {
        /// <summary>
        /// Cutoff in round-trip ISO form. backupDirectory is a bare folder name under the
        /// directory. pendingFiles lists files that were copied but whose originals are not yet
        /// removed.
        /// </summary>
        public string rejectedBeforeIso;
        public string backupDirectory;
        public List<string> rejectedJobIds = new List<string>();
        public List<string> pendingFiles = new List<string>();
    }

    [Serializable]
    private sealed class Sources
    {
        public List<Source> records = new List<Source>();
    }

    [Serializable]
    private sealed class Source
    {
        public string jobId;
    }

    private readonly string directory;
    private State state;

    /// <summary>
    /// True once a record existed on disk or Quarantine has run.
    /// </summary>
    public bool WasRecovered => state != null;
    public string RejectedBeforeIso => state?.rejectedBeforeIso;

    public bool RejectsJobsBefore(string cutoffIso)
    {
        // True only when the stored cutoff is at or after the given one. If either value fails to
        // parse, the result is false.
        return state != null
            && DateTimeOffset.TryParse(cutoffIso, out var cutoff)
            && DateTimeOffset.TryParse(state.rejectedBeforeIso, out var rejectedBefore)
            && rejectedBefore >= cutoff;
    }

    public RM_FaceCaptureRecovery(string directory)
    {
        this.directory = directory;
        // A missing record leaves state null. A record that deserializes to null throws instead of
        // being read as empty.
        var path = Path.Combine(directory, FileName);
        // 既存 JSON が壊れている場合は補助キャッシュを読まず、静かに空として扱わない。
        if (File.Exists(path))
            state = JsonUtility.FromJson<State>(File.ReadAllText(path))
                ?? throw new IOException("顔画像の復旧記録を読み込めません。");
        // Resumes a quarantine that was interrupted after its copies were saved.
        FinishPendingFiles();
    }

    public bool IsRejected(string jobId, string createdAtIso = null)
    {
        if (state == null)
            return false;
        // A listed job ID is rejected outright. Otherwise a job created at or before the cutoff is
        // rejected, and without a parsable createdAtIso only the ID check applies.
        if (!string.IsNullOrWhiteSpace(jobId) && state.rejectedJobIds.Contains(jobId))
            return true;
        return DateTimeOffset.TryParse(createdAtIso, out var created)
            && DateTimeOffset.TryParse(state.rejectedBeforeIso, out var rejectedBefore)
            && created <= rejectedBefore;
    }

    public static string SignatureField(string signature, string key)
    {
        // Example: "a=1|pose=front" with key "pose" gives "front". The "key=" prefix keeps
        // "poseX=1" from matching, and a missing field gives null.
        return (signature ?? string.Empty).Split('|').FirstOrDefault(s => s.StartsWith(key + "=", StringComparison.Ordinal))?.Substring(key.Length + 1);
    }

    public static string ReadSignature(string directory, string fileName)
    {
        var path = Path.Combine(directory, fileName);
        // An absent file reads as an empty string rather than throwing.
        return File.Exists(path) ? File.ReadAllText(path) : string.Empty;
    }

    /// <summary>
    /// 補助 PNG を検証済み退避フォルダへ移し、元の場所からは削除する。
    /// </summary>
    public void Quarantine(string rejectedBeforeIso = null)
    {
        // The first call creates the state. Later calls keep adding to the same rejected-ID list
        // but replace the cutoff and the backup folder.
        if (state == null)
            state = new State();
        // 呼び出し側が渡す遮断上限は、その FaceCore 結果を確定させた時点と
        // 厳密に同じ UTC の値を保つ。再計算した現在時刻を保存するとシリアライズ
        // 上は新しい歴史があるように見え、その声紋ジョブを遅延応答で
        // 取り込めてしまう。未提供の安全側フォールバック（kill/クラッシュ等）
        // のみ現在時刻を使う。
        var rejectedBefore = DateTimeOffset.TryParse(rejectedBeforeIso, out var supplied)
            ? supplied
            : DateTimeOffset.UtcNow;
        state.rejectedBeforeIso = rejectedBefore.ToString("o");
        var source = Path.Combine(directory, "expression_sources.json");
        if (File.Exists(source))
        {
            // Job IDs whose embedded time is after the cutoff stay allowed. Every other ID is
            // rejected, including one whose time cannot be parsed.
            foreach (var record in JsonUtility.FromJson<Sources>(File.ReadAllText(source))?.records ?? new List<Source>())
                if (!string.IsNullOrWhiteSpace(record?.jobId) && !state.rejectedJobIds.Contains(record.jobId) && !IsCreatedAfter(record.jobId, rejectedBefore))
                    state.rejectedJobIds.Add(record.jobId);
        }
        // A new folder on each call; the "N" format has no separators, so it stays a single path
        // segment.
        state.backupDirectory = "auxiliary_capture_backup_" + Guid.NewGuid().ToString("N");
        var backup = Path.Combine(directory, state.backupDirectory);
        Directory.CreateDirectory(backup);
        var names = new HashSet<string>(new[] { "capture_projection_frame.json", "capture_pose_signature.txt", "expression_pipeline_signature.txt", "expression_sources.json" });
        var files = Directory.GetFiles(directory).Where(path => names.Contains(Path.GetFileName(path)) || string.Equals(Path.GetExtension(path), ".png", StringComparison.OrdinalIgnoreCase)).ToArray();
        foreach (var path in files)
            File.Copy(path, Path.Combine(backup, Path.GetFileName(path)), false);
        // The pending list is saved before any original is deleted, so an interruption leaves a
        // record the constructor can finish.
        state.pendingFiles = files.Select(Path.GetFileName).ToList();
        Save();
        FinishPendingFiles();
    }

    private static bool IsCreatedAfter(string jobId, DateTimeOffset cutoff)
    {
        // Reads the second "_" segment as a UTC timestamp down to milliseconds. IDs with fewer
        // segments, or another format, count as not created after the cutoff.
        var parts = jobId.Split('_');
        return parts.Length >= 2
            && DateTimeOffset.TryParseExact(parts[1], "yyyyMMddHHmmssfff", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out var created)
            && created > cutoff;
    }

    private void FinishPendingFiles()
    {
        if (state == null || state.pendingFiles.Count == 0)
            return;
        foreach (var fileName in state.pendingFiles)
        {
            // 相対パス指定で既存ファイルを巻き込ませない。
            if (fileName != Path.GetFileName(fileName) || state.backupDirectory != Path.GetFileName(state.backupDirectory))
                throw new IOException("顔画像の復旧記録のパスが不正です。");
            var original = Path.Combine(directory, fileName);
            var copy = Path.Combine(directory, state.backupDirectory, fileName);
            // A missing copy stops the run before this original is touched; the pending list stays
            // on disk for a retry.
            if (!File.Exists(copy))
                throw new IOException("顔画像の退避コピーを確認できません。");
            // An original that is already gone counts as done.
            if (File.Exists(original))
            {
                // Deletes only a byte-for-byte match, so a file rewritten after copying is kept.
                if (!File.ReadAllBytes(original).SequenceEqual(File.ReadAllBytes(copy)))
                    throw new IOException("顔画像の退避中に内容が更新されました。元画像を保持しています。");
                File.Delete(original);
            }
        }
        // Cleared only after every pending file has been handled.
        state.pendingFiles.Clear();
        Save();
    }

    private void Save()
    {
        var path = Path.Combine(directory, FileName);
        var temporary = path + ".tmp";
        // Written to a .tmp file first, then swapped in, so the record is replaced as a whole.
        File.WriteAllText(temporary, JsonUtility.ToJson(state, true));
        if (File.Exists(path))
            File.Replace(temporary, path, null);
        else
            File.Move(temporary, path);
    }
}
