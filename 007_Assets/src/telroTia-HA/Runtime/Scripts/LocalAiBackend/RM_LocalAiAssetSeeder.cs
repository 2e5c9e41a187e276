/*
 * Copies bundled local-AI binaries and models from StreamingAssets into
 * RM_LocalAiSettings.RootDir. A tab-separated seed manifest drives the copy by listing each file's
 * relative path and byte size. LoadManifest parses the manifest once under a lock and caches the
 * result, including a null result, until InvalidateCache is called. TrySeedItemAsync selects the
 * entries for one SeedItem, skips destinations that already have the listed size, and copies the
 * rest on a worker thread through .part files. While copying, it reports progress to
 * RM_LocalAiModelDownloader, then runs non-Windows post-processing and checks the sizes again. A
 * version stamp is written only once the four core items all match, and NeedsReseed compares that
 * stamp with the manifest version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;

public static class RM_LocalAiAssetSeeder
{
    /// <summary>
    /// The lock guards _cachedManifest and _manifestLoaded together, so concurrent first calls
    /// parse the file only once.
    /// </summary>
    private static readonly object _lock = new object();
    private static SeedManifest _cachedManifest;
    /// <summary>
    /// This flag separates "not read yet" from "read but missing or invalid", so a missing manifest
    /// is not read again on every call.
    /// </summary>
    private static bool _manifestLoaded;

    public sealed class ManifestEntry
    {
        public string RelativePath;
        /// <summary>
        /// The byte size is the only check that a copied file is complete. Contents are not
        /// compared.
        /// </summary>
        public long Size;
    }

    private sealed class SeedManifest
    {
        public string Version = string.Empty;
        public readonly List<ManifestEntry> Entries = new List<ManifestEntry>();
    }

    public enum SeedItem
    {
        LlmBinary,
        SttBinary,
        LlmModel,
        SttModel,
        SttVadModel
    }

    public enum SeedResult
    {
        /// <summary>
        /// NotCovered means there is no manifest, or it lists nothing for the item. Failed means a
        /// copy or the check after it went wrong.
        /// </summary>
        NotCovered,
        Seeded,
        Failed
    }

    public static bool IsAvailable => LoadManifest() != null;

    public static string BundleVersion => LoadManifest()?.Version;

    public static bool NeedsReseed
    {
        get
        {
            SeedManifest manifest = LoadManifest();
            if (manifest == null)
            {
                return false;
            }

            // A missing stamp reads as an empty string. The manifest version is never empty, so a
            // missing stamp always means a reseed is needed.
            return ReadStampVersion() != manifest.Version;
        }
    }

    private static SeedManifest LoadManifest()
    {
        lock (_lock)
        {
            if (_manifestLoaded)
            {
                return _cachedManifest;
            }

            _manifestLoaded = true;
            _cachedManifest = TryReadManifest(RM_LocalAiSettings.SeedManifestPath);
            return _cachedManifest;
        }
    }

    public static void InvalidateCache()
    {
        lock (_lock)
        {
            // The next call to LoadManifest reads the file again.
            _manifestLoaded = false;
            _cachedManifest = null;
        }
    }

    private static SeedManifest TryReadManifest(string path)
    {
        try
        {
            if (!File.Exists(path))
            {
                return null;
            }

            string[] lines = File.ReadAllLines(path);
            // The first line must match the header exactly, including its tab and version number.
            // Otherwise the manifest is treated as absent.
            if (lines.Length == 0 || !string.Equals(lines[0], "LocalAISeedManifest\t1", StringComparison.Ordinal))
            {
                UnityEngine.Debug.LogWarning("[LocalAI] シードマニフェストのヘッダが不正です: " + path);
                return null;
            }

            var manifest = new SeedManifest();
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];
                if (string.IsNullOrWhiteSpace(line))
                {
                    continue;
                }

                // Only two line forms count: a version line, and a file line such as file,
                // models/x.bin, 1048576 separated by tabs. Any other line is ignored.
                string[] cols = line.Split('\t');
                if (cols.Length == 2 && cols[0] == "version")
                {
                    manifest.Version = cols[1];
                }
                else if (cols.Length == 3 && cols[0] == "file")
                {
                    string rel = cols[1];
                    // Paths that start with a slash or contain .. are left out of the entries.
                    if (rel.StartsWith("/", StringComparison.Ordinal) || rel.Contains(".."))
                    {
                        UnityEngine.Debug.LogWarning("[LocalAI] シードマニフェストの不正パスを除外: " + rel);
                        continue;
                    }

                    long size;
                    // An entry whose size does not parse is dropped without a warning.
                    if (long.TryParse(cols[2], out size))
                    {
                        manifest.Entries.Add(new ManifestEntry
                        {
                            RelativePath = rel,
                            Size = size
                        });
                    }
                }
            }

            // A manifest counts only if it has both a version and at least one file entry.
            if (string.IsNullOrEmpty(manifest.Version) || manifest.Entries.Count == 0)
            {
                UnityEngine.Debug.LogWarning("[LocalAI] シードマニフェストの内容が空です: " + path);
                return null;
            }

            return manifest;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[LocalAI] シードマニフェスト読込失敗: " + path + " : " + e.Message);
            return null;
        }
    }

    private static string ReadStampVersion()
    {
        try
        {
            string stamp = RM_LocalAiSettings.SeedStampPath;
            if (!File.Exists(stamp))
            {
                return string.Empty;
            }

            // The first version line in the stamp wins. Read errors and a missing stamp both give
            // an empty string.
            foreach (string line in File.ReadAllLines(stamp))
            {
                string[] cols = line.Split('\t');
                if (cols.Length == 2 && cols[0] == "version")
                {
                    return cols[1];
                }
            }
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[LocalAI] シードスタンプ読込失敗: " + e.Message);
        }

        return string.Empty;
    }

    private static void TryWriteStampIfComplete(SeedManifest manifest, RM_LocalAiSettings settings)
    {
        // A stamp is written only when LlmBinary, SttBinary, LlmModel and SttModel all match, so
        // seeding one item alone does not mark the bundle as applied.
        if (!AllPlatformEntriesMatch(manifest, settings))
        {
            return;
        }

        try
        {
            Directory.CreateDirectory(RM_LocalAiSettings.RootDir);
            string stampPath = RM_LocalAiSettings.SeedStampPath;
            var sb = new StringBuilder();
            sb.Append("version\t").Append(manifest.Version).Append('\n');
            // The time is written in the round-trip "o" format, in UTC.
            sb.Append("applied_utc\t").Append(DateTime.UtcNow.ToString("o")).Append('\n');
            File.WriteAllText(stampPath, sb.ToString());
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[LocalAI] シードスタンプ書込失敗: " + e.Message);
        }
    }

    public static async Task<SeedResult> TrySeedItemAsync(SeedItem item, RM_LocalAiSettings settings, bool force, CancellationToken ct)
    {
        SeedManifest manifest = LoadManifest();
        if (manifest == null)
        {
            return SeedResult.NotCovered;
        }

        List<ManifestEntry> entries = EntriesForItem(manifest, item, settings);
        if (entries.Count == 0)
        {
            return SeedResult.NotCovered;
        }

        // The finally block clears this seeding flag on every path, including the early Seeded
        // return and cancellation.
        RM_LocalAiModelDownloader.SetCurrentItemSeeding(true);
        try
        {
            // When every destination already has the right size, nothing is copied, but the stamp
            // is still tried, since other items may now be complete.
            if (!force && AllMatch(entries))
            {
                TryWriteStampIfComplete(manifest, settings);
                return SeedResult.Seeded;
            }

            // The total counts only files that will be copied. For entries of 100 and 300 bytes
            // where the first already matches, totalBytes is 300.
            long totalBytes = 0;
            foreach (ManifestEntry e in entries)
            {
                if (force || !MatchesDestination(e))
                {
                    totalBytes += e.Size;
                }
            }

            long copiedBytes = 0;
            foreach (ManifestEntry entry in entries)
            {
                ct.ThrowIfCancellationRequested();
                if (!force && MatchesDestination(entry))
                {
                    continue;
                }

                string source = SourcePathOf(entry);
                if (!File.Exists(source))
                {
                    UnityEngine.Debug.LogWarning("[LocalAI] シード側ファイルが見つかりません: " + source);
                    return SeedResult.Failed;
                }

                // The running total is captured before the lambda runs, so each file's progress
                // starts from the bytes copied before it.
                long entryBase = copiedBytes;
                await Task.Run(() => CopyFileWithProgress(source, DestinationPathOf(entry), totalBytes, entryBase, ct), ct);
                // This adds the manifest size, not the bytes actually read. The check after
                // copying catches any difference.
                copiedBytes += entry.Size;
            }

            // Post-processing runs before the size check, so any changes it makes to files are
            // included in that check.
            ApplyPlatformPostProcess(item);

            if (!AllMatch(entries))
            {
                UnityEngine.Debug.LogWarning("[LocalAI] シード配置後の検証に失敗しました: " + item);
                return SeedResult.Failed;
            }

            TryWriteStampIfComplete(manifest, settings);
            UnityEngine.Debug.Log("[LocalAI] 同梱シードから配置完了: " + item + "（" + entries.Count + " ファイル）");
            return SeedResult.Seeded;
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown to the caller, while every other exception becomes Failed.
            throw;
        }
        catch (Exception e)
        {
            UnityEngine.Debug.LogWarning("[LocalAI] シード配置に失敗: " + item + " : " + e.Message);
            return SeedResult.Failed;
        }
        finally
        {
            RM_LocalAiModelDownloader.SetCurrentItemSeeding(false);
        }
    }

    private static bool AllPlatformEntriesMatch(SeedManifest manifest, RM_LocalAiSettings settings)
    {
        // SttVadModel is left out, so its files never block the stamp.
        var items = new[]
        {
            SeedItem.LlmBinary,
            SeedItem.SttBinary,
            SeedItem.LlmModel,
            SeedItem.SttModel
        };

        foreach (SeedItem item in items)
        {
            List<ManifestEntry> entries = EntriesForItem(manifest, item, settings);
            if (entries.Count == 0)
            {
                // An item with no manifest entries counts as incomplete, so a manifest without,
                // for example, STT binaries for this platform never gets stamped.
                return false;
            }

            if (!AllMatch(entries))
            {
                return false;
            }
        }

        return true;
    }

    private static List<ManifestEntry> EntriesForItem(SeedManifest manifest, SeedItem item, RM_LocalAiSettings settings)
    {
        var list = new List<ManifestEntry>();
        string bucketPrefix;
        string fileName = null;

        switch (item)
        {
            case SeedItem.LlmBinary:
                // Binaries are matched by directory prefix for the current platform, while each
                // model is matched by one exact path such as models/ plus the configured file
                // name.
                bucketPrefix = "bin/llm/" + RM_LocalAiSettings.CurrentPlatformSubdir + "/";
                break;
            case SeedItem.SttBinary:
                bucketPrefix = "bin/stt/" + RM_LocalAiSettings.CurrentPlatformSubdir + "/";
                break;
            case SeedItem.LlmModel:
                bucketPrefix = null;
                fileName = "models/" + settings.llmModelFileName;
                break;
            case SeedItem.SttModel:
                bucketPrefix = null;
                fileName = "models/" + settings.sttModelFileName;
                break;
            case SeedItem.SttVadModel:
                bucketPrefix = null;
                fileName = "models/" + settings.sttVadModelFileName;
                break;
            default:
                return list;
        }

        foreach (ManifestEntry entry in manifest.Entries)
        {
            if (bucketPrefix != null
                && entry.RelativePath.StartsWith(bucketPrefix, StringComparison.Ordinal))
            {
                list.Add(entry);
            }
            else if (fileName != null && string.Equals(entry.RelativePath, fileName, StringComparison.Ordinal))
            {
                list.Add(entry);
            }
        }

        return list;
    }

    private static string SourcePathOf(ManifestEntry entry)
    {
        // Manifest paths always use forward slashes and are converted to the local separator here.
        string rel = entry.RelativePath.Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(RM_LocalAiSettings.StreamingAssetsLocalAIDir, rel);
    }

    private static string DestinationPathOf(ManifestEntry entry)
    {
        string rel = entry.RelativePath.Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(RM_LocalAiSettings.RootDir, rel);
    }

    private static bool MatchesDestination(ManifestEntry entry)
    {
        string dest = DestinationPathOf(entry);
        if (!File.Exists(dest))
        {
            return false;
        }

        var info = new FileInfo(dest);
        // The size alone decides whether a file matches. A file of the same length with different
        // contents counts as seeded.
        return info.Length == entry.Size;
    }

    private static bool AllMatch(List<ManifestEntry> entries)
    {
        foreach (ManifestEntry entry in entries)
        {
            if (!MatchesDestination(entry))
            {
                return false;
            }
        }

        return true;
    }

    private static void CopyFileWithProgress(string source, string dest, long totalBytes, long entryBaseBytes, CancellationToken ct)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        // Data goes into a .part file first, and dest is touched only after the copy has fully
        // finished. A cancelled copy leaves the .part behind, and FileMode.Create truncates it on
        // the next attempt.
        string partPath = dest + ".part";
        long entryCopied = 0;

        using (var src = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read, 1024 * 256))
        using (var dst = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, 1024 * 256))
        {
            byte[] buffer = new byte[1024 * 256];
            while (true)
            {
                ct.ThrowIfCancellationRequested();
                int read = src.Read(buffer, 0, buffer.Length);
                if (read <= 0)
                {
                    break;
                }

                dst.Write(buffer, 0, read);
                entryCopied += read;
                if (totalBytes > 0)
                {
                    // Progress covers the whole item, not one file. With a total of 400, a base of
                    // 100 and 200 bytes copied so far, the value is 0.75. It is reported from the
                    // worker thread.
                    float p = (float)((double)(entryBaseBytes + entryCopied) / totalBytes);
                    RM_LocalAiModelDownloader.ReportSeedCopyProgress(p);
                }
            }
        }

        // File.Move throws when the target already exists, so any old file is deleted first.
        if (File.Exists(dest))
        {
            File.Delete(dest);
        }

        File.Move(partPath, dest);
    }

    private static void ApplyPlatformPostProcess(SeedItem item)
    {
        // Windows needs no post-processing. On other platforms, only the two binary items are
        // processed, and model files are left as copied.
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            return;
        }

        switch (item)
        {
            case SeedItem.LlmBinary:
                RM_LocalAiModelDownloader.PostProcessMacLlmBinary();
                break;
            case SeedItem.SttBinary:
                RM_LocalAiModelDownloader.PostProcessMacSttTree(RM_LocalAiSettings.SttBinaryDir);
                break;
        }
    }
}
