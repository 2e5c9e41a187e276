/*
 * Indexes finished cloud expression-image jobs for one face patch and one aituber, then restores
 * expression metadata and imports images into that face patch on demand. The constructor drops
 * unusable jobs and sorts the rest newest first, using JobTime and then jobId descending to break
 * ties. It then keeps the first job seen for each expression key, so each key maps to its newest
 * usable job. RestoreMetadata folds those jobs into one entry per lip-sync family. ImportAsync
 * downloads a job's result image into a per-aituber folder and hands the file to the face patch,
 * and ImportMouthShapesAsync runs it for each mouth variant in turn. RestoreMetadata and both
 * import methods recheck MatchesFacePatch, so they do nothing once the face patch or its storage
 * key no longer matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>
/// 表情の生成と読み込みが共有するクラウド側のカタログ。
/// クラウド保存ジョブを唯一の生成済み表情の送達元として扱う。
/// </summary>
public sealed class RM_CloudExpressionCatalog
{
    private readonly RM_FacePatchController _facePatch;
    /// <summary>
    /// Captured once here; MatchesFacePatch compares the face patch's current StorageKey against
    /// it, so changing that key later disables the catalog.
    /// </summary>
    private readonly string _storageKey;
    private readonly string _aituberId;
    /// <summary>
    /// Case-insensitive, so keys that differ only in case such as "Smile" and "smile" share one
    /// slot and only the newest job survives.
    /// </summary>
    private readonly Dictionary<string, RM_CloudAituberSetupJob> _jobs =
        new Dictionary<string, RM_CloudAituberSetupJob>(StringComparer.OrdinalIgnoreCase);

    public RM_CloudExpressionCatalog(
        RM_FacePatchController facePatch,
        string aituberId,
        IEnumerable<RM_CloudAituberSetupJob> jobs)
    {
        _facePatch = facePatch;
        _storageKey = facePatch != null ? facePatch.StorageKey : null;
        _aituberId = RM_CloudAituberSetupJobService.NormalizeAituberId(aituberId);
        // Returning before the loop leaves the catalog empty, and it also keeps IsUsableJob from
        // dereferencing a null _facePatch.
        if (!MatchesFacePatch(facePatch)) return;

        foreach (RM_CloudAituberSetupJob job in (jobs ?? Enumerable.Empty<RM_CloudAituberSetupJob>())
                     .Where(IsUsableJob)
                     .OrderByDescending(JobTime)
                     .ThenByDescending(x => x.jobId, StringComparer.Ordinal))
        {
            string key = job.request.expressionKey;
            // Because the sequence is newest first, the first job per key wins; with "smile" jobs
            // completed at 10:00 and 11:00, the 11:00 job is kept.
            if (!_jobs.ContainsKey(key)) _jobs.Add(key, job);
        }
    }

    public bool MatchesFacePatch(RM_FacePatchController facePatch)
    {
        // A face patch with a blank SourceAituberId is accepted, but a blank catalog aituber id
        // always fails.
        return facePatch != null &&
               facePatch == _facePatch &&
               string.Equals(facePatch.StorageKey, _storageKey, StringComparison.Ordinal) &&
               !string.IsNullOrWhiteSpace(_aituberId) &&
               (string.IsNullOrWhiteSpace(facePatch.SourceAituberId) ||
                string.Equals(_aituberId,
                    RM_CloudAituberSetupJobService.NormalizeAituberId(facePatch.SourceAituberId),
                    StringComparison.OrdinalIgnoreCase));
    }

    private bool IsUsableJob(RM_CloudAituberSetupJob job)
    {
        string key = job?.request?.expressionKey;
        // The job's own aituberId takes precedence, and the request's aituberId is used only when
        // that is blank.
        string jobAituberId = string.IsNullOrWhiteSpace(job?.aituberId)
            ? job?.request?.aituberId
            : job.aituberId;
        return job != null &&
               !string.IsNullOrWhiteSpace(job.jobId) &&
               IsSafeExpressionKey(key) &&
               string.Equals(job.kind, "ExpressionImage", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(job.status, "Succeeded", StringComparison.OrdinalIgnoreCase) &&
               !string.IsNullOrWhiteSpace(job.resultImage?.url) &&
               string.Equals(_aituberId,
                   RM_CloudAituberSetupJobService.NormalizeAituberId(jobAituberId),
                   StringComparison.OrdinalIgnoreCase) &&
               !_facePatch.IsRejectedExpressionSource(job.jobId, job.createdAtIso) &&
               !_facePatch.IsExpressionDeleted(key);
    }

    private static bool IsSafeExpressionKey(string key)
    {
        // Rejects blank keys, "." and "..", and any key containing a slash, backslash, colon or
        // NUL character.
        return !string.IsNullOrWhiteSpace(key) &&
               key != "." && key != ".." &&
               key.IndexOfAny(new[] { '/', '\\', ':', '\0' }) < 0;
    }

    private static DateTimeOffset JobTime(RM_CloudAituberSetupJob job)
    {
        // Uses the first timestamp that parses, trying completed, then updated, then created; if
        // none parse, MinValue sorts the job last.
        foreach (string raw in new[] { job.completedAtIso, job.updatedAtIso, job.createdAtIso })
        {
            if (DateTimeOffset.TryParse(raw, out DateTimeOffset value)) return value;
        }
        return DateTimeOffset.MinValue;
    }

    /// <summary>
    /// 新しいジョブを唯一の生成元として扱い、同じ表情の古いジョブを除外する。
    /// </summary>
    public int RestoreMetadata()
    {
        if (!MatchesFacePatch(_facePatch)) return 0;

        List<RM_FaceExpressionEntry> newestOnly = new List<RM_FaceExpressionEntry>();
        // Jobs whose keys resolve to the same lip-sync base key form one family, and the metadata
        // gets one entry per family.
        foreach (var family in _jobs.Values.GroupBy(job =>
                     _facePatch.ResolveLipSyncBaseExpressionKey(job.request.expressionKey),
                     StringComparer.OrdinalIgnoreCase))
        {
            // The job whose own key equals the family key is preferred; a family containing only
            // variants uses its first job.
            RM_CloudAituberSetupJob selected =
                family.FirstOrDefault(job => string.Equals(job.request.expressionKey, family.Key, StringComparison.OrdinalIgnoreCase)) ??
                family.First();
            bool selectedBase = string.Equals(selected.request.expressionKey, family.Key, StringComparison.OrdinalIgnoreCase);
            string label = string.IsNullOrWhiteSpace(selected.request.expressionLabel)
                ? family.Key
                : selected.request.expressionLabel;
            newestOnly.Add(new RM_FaceExpressionEntry
            {
                key = family.Key,
                label = label,
                prompt = selectedBase && !string.IsNullOrWhiteSpace(selected.request.expressionPrompt)
                    ? selected.request.expressionPrompt
                    : label,
                createdAtIso = selected.createdAtIso,
                updatedAtIso = selected.updatedAtIso,
            });
        }

        // All indexed keys, variants included, are passed along with the family entries.
        return _facePatch.RestoreCloudExpressionMetadata(newestOnly, _jobs.Keys);
    }

    public RM_CloudAituberSetupJob FindJob(string key)
    {
        return !string.IsNullOrWhiteSpace(key) && _jobs.TryGetValue(key, out var job) ? job : null;
    }

    /// <summary>
    /// 指定した表情をクラウドから取り込む。キャッシュ済みならネットワークへ戻らない。
    /// </summary>
    public async UniTask<bool> ImportAsync(string key, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        var job = FindJob(key);
        if (!MatchesFacePatch(_facePatch) || job == null || !IsUsableJob(job)) return false;
        // A cached expression counts as success without any network access.
        if (_facePatch.HasExpressionCache(key)) return true;

        string cached = await RM_RuntimeImageIO.DownloadImageFileAsync(
            job.resultImage.url,
            RM_RuntimeImageIO.EnsureDirectory(Path.Combine(
                "meshy",
                "setup_jobs",
                RM_RuntimeImageIO.SanitizeFileStem(_aituberId))),
            job.jobId,
            ct);
        ct.ThrowIfCancellationRequested();
        // Repeated after the await because the face patch may have changed, or the job may have
        // been rejected or deleted, while the download ran.
        if (!MatchesFacePatch(_facePatch) || !IsUsableJob(job) || string.IsNullOrWhiteSpace(cached)) return false;

        return await _facePatch.ImportGeneratedExpressionImageAsync(
            key,
            job.request.expressionLabel,
            job.request.expressionPrompt,
            cached,
            ct,
            applyAfterImport: false,
            sourceAituberId: _aituberId,
            sourceJobId: job.jobId);
    }

    /// <summary>
    /// 基本表情ごとの口形キーを、取得中画像の反映を挟まずに順序通り取り込む。
    /// </summary>
    public async UniTask ImportMouthShapesAsync(
        string familyKey,
        IEnumerable<string> mouthShapes,
        CancellationToken ct)
    {
        foreach (string mouth in mouthShapes)
        {
            ct.ThrowIfCancellationRequested();
            if (!MatchesFacePatch(_facePatch)) return;
            // The result is ignored, so one failed variant does not stop the remaining mouth
            // shapes.
            await ImportAsync(_facePatch.GetLipSyncVariantExpressionKey(familyKey, mouth), ct);
            // Waits for the next Update between imports; cancellation during this wait throws.
            await UniTask.Yield(PlayerLoopTiming.Update, ct);
        }
    }
}
