using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
/// <summary>
/// Bridge for calling the generator exe (tarot_sd15_lora.exe).
/// After completion:
///   - Load PNG as Texture2D
///   - (Optional) copy png + json to Persistent
/// Now also picks up fail_*.json and exposes TarotImageError list.
/// </summary>
public static class TarotImageGeneratorBridge
{
    public sealed class TarotGenerationResult
    {
        public ExternalProcessRunner.ProcessResult Process;
        /// <summary>outputs within StreamingAssets directory</summary>
        public string OutputDir;
        /// <summary>Copy destination under Persistent (when enabled)</summary>
        public string PersistentOutputDir;
        public List<string> ImagePaths = new List<string>();
        public List<Texture2D> Textures = new List<Texture2D>();
        public List<string> CopiedImagePaths = new List<string>();
        public List<TarotImageMetadata> Metas = new List<TarotImageMetadata>();
        public List<TarotImageMetadata> CopiedMetas = new List<TarotImageMetadata>();

        /// <summary>fail_*.json paths found in source OutputDir</summary>
        public List<string> ErrorJsonPaths = new List<string>();
        /// <summary>fail_*.json paths copied under Persistent (if enabled)</summary>
        public List<string> CopiedErrorJsonPaths = new List<string>();
        public List<TarotImageError> Errors = new List<TarotImageError>();
        public List<TarotImageError> CopiedErrors = new List<TarotImageError>();
    }

    /// <summary>
    /// Example:
    /// arguments:
    ///   --mode t2i --frame ornate --palette crimson --title "THE FOOL" --numeral "0" --subject_mode lz_male --adjectives young --noun fool --tails lightning --size 768x1152
    /// </summary>
    /// <param name="copyOnlyHq">
    /// When true (and copyToPersistent is true), only copy files whose names start with "hq_".
    /// Ignored if copyToPersistent is false.
    /// </param>
    public static async Task<TarotGenerationResult> GenerateAsync(
        string exeRelativePath = "tarot_sd15_lora.exe",
        string arguments = "",
        bool loadTextures = true,
        int timeoutMs = 0,
        CancellationToken cancellation = default,
        bool copyToPersistent = false,
        string persistentSubDir = "TarotOutputs",
        bool deleteSourceAfterCopy = false,
        bool copyOnlyHq = false)
    {
        string exePath = ResolveFromStreamingAssets(exeRelativePath);
        string workDir = Path.GetDirectoryName(exePath);

        // exe always uses ./out_tarot_vocab/ relative to the exe
        string outDir = Path.Combine(workDir, "out_tarot_vocab");

        // Snapshot to detect new PNGs
        var before = SnapshotPng(outDir);

        // Start time, so that only files written during this run are picked up
        DateTime startStampUtc = DateTime.UtcNow;

        var proc = await ExternalProcessRunner.RunAsync(exePath, arguments, workingDirectory: workDir, timeoutMs: timeoutMs, cancellation: cancellation);

        // Extract new PNGs
        var after = SnapshotPng(outDir);
        // Ordered by last write time, oldest first.
        var newPngs = after
            .Where(f => f.CreateTime >= startStampUtc && !before.Any(b => b.Path == f.Path))
            .OrderBy(f => f.CreateTime)
            .Select(f => f.Path)
            .ToList();

        // Extract new fail JSONs
        var newFailJsonPaths = SnapshotJson(outDir, "fail_*.json")
            .Where(f => f.CreateTime >= startStampUtc)
            .OrderBy(f => f.CreateTime)
            .Select(f => f.Path)
            .ToList();

        var result = new TarotGenerationResult { ImagePaths = newPngs, Process = proc, OutputDir = outDir };

        if (loadTextures)
        {
            foreach (var p in newPngs)
            {
                // Textures that fail to load are dropped, so Textures may be shorter than
                // ImagePaths and their indices may not line up. The same holds for Metas.
                var tex = TryLoadTexture(p);
                if (tex != null) result.Textures.Add(tex);
            }
        }

        // Load metadata (success only)
        foreach (var p in newPngs)
        {
            // Metadata is the sidecar with the same name and a .json extension.
            var jsonPath = Path.ChangeExtension(p, ".json");
            var meta = TryLoadMetadata(jsonPath);
            if (meta != null) result.Metas.Add(meta);
        }

        // Load error metadata
        foreach (var jp in newFailJsonPaths)
        {
            var err = TryLoadError(jp);
            if (err != null)
            {
                // Only parsed fail JSONs are listed, so ErrorJsonPaths and Errors stay
                // index-aligned.
                result.ErrorJsonPaths.Add(jp);
                result.Errors.Add(err);
            }
        }

        // Copy to Persistent (runs on the calling thread).
        if (copyToPersistent && (newPngs.Count > 0 || newFailJsonPaths.Count > 0))
        {
            string destDir = Path.Combine(Application.persistentDataPath, persistentSubDir ?? "TarotOutputs");
            Directory.CreateDirectory(destDir);
            result.PersistentOutputDir = destDir;

            // Decide which PNGs to copy
            IEnumerable<string> pngsToCopy = newPngs;
            if (copyOnlyHq)
            {
                pngsToCopy = newPngs.Where(IsHqFile);
            }

            int copiedCount = 0;

            // Each file has its own try, so one failed copy does not stop the rest.
            foreach (var p in pngsToCopy)
            {
                try
                {
                    string dst = Path.Combine(destDir, Path.GetFileName(p));
                    // Overwrite lets a later run replace a file of the same name.
                    File.Copy(p, dst, overwrite: true);
                    result.CopiedImagePaths.Add(dst);
                    copiedCount++;

                    var jsonSrc = Path.ChangeExtension(p, ".json");
                    if (File.Exists(jsonSrc))
                    {
                        var jsonDst = Path.ChangeExtension(dst, ".json");
                        File.Copy(jsonSrc, jsonDst, overwrite: true);

                        // CopiedMetas is read back from the destination, not the source.
                        var destMeta = TryLoadMetadata(jsonDst);
                        if (destMeta != null) result.CopiedMetas.Add(destMeta);

                        if (deleteSourceAfterCopy) SafeDelete(jsonSrc);
                    }

                    // The source is deleted only after its copy succeeded, because an exception
                    // skips this line.
                    if (deleteSourceAfterCopy) SafeDelete(p);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[TarotBridge] Copy failed: " + p + " -> " + e.Message);
                }
            }

            // If copyOnlyHq is enabled AND we actually copied at least one hq_*,
            // remove the base_ files (and their JSON) from source so they won't remain under StreamingAssets.
            if (copyOnlyHq && deleteSourceAfterCopy && copiedCount > 0)
            {
                foreach (var p in newPngs)
                {
                    string name = Path.GetFileName(p);
                    if (name.StartsWith("base_", StringComparison.OrdinalIgnoreCase))
                    {
                        SafeDelete(p);
                        var jsonSrc = Path.ChangeExtension(p, ".json");
                        if (File.Exists(jsonSrc)) SafeDelete(jsonSrc);
                    }
                }
            }

            // Copy fail JSONs
            foreach (var jp in newFailJsonPaths)
            {
                try
                {
                    string dst = Path.Combine(destDir, Path.GetFileName(jp));
                    File.Copy(jp, dst, overwrite: true);
                    result.CopiedErrorJsonPaths.Add(dst);

                    var dstErr = TryLoadError(dst);
                    if (dstErr != null) result.CopiedErrors.Add(dstErr);

                    if (deleteSourceAfterCopy) SafeDelete(jp);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[TarotBridge] Copy fail-json failed: " + jp + " -> " + e.Message);
                }
            }
        }

        return result;
    }

    private static string ResolveFromStreamingAssets(string relativePath)
    {
        return Path.Combine(Application.streamingAssetsPath, relativePath);
    }

    private static Texture2D TryLoadTexture(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var bytes = File.ReadAllBytes(path);
            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the PNG.
            // markNonReadable false keeps the pixel data readable from scripts.
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false);
            if (tex.LoadImage(bytes, markNonReadable: false))
            {
                tex.name = Path.GetFileName(path);
                return tex;
            }
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TarotBridge] Failed to load texture: " + path + " -> " + e.Message);
        }
        return null;
    }

    private static TarotImageMetadata TryLoadMetadata(string jsonPath)
    {
        try
        {
            if (string.IsNullOrEmpty(jsonPath) || !File.Exists(jsonPath)) return null;
            var json = File.ReadAllText(jsonPath, System.Text.Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json)) return null;
            return JsonUtility.FromJson<TarotImageMetadata>(json);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TarotBridge] Meta load failed: " + jsonPath + " -> " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Only deserialize if JSON looks like our fail-schema:
    /// must contain "status" as a key, AND must contain "error",
    /// which prevents other json files from being misread as all-default TarotImageError.
    /// </summary>
    private static TarotImageError TryLoadError(string jsonPath)
    {
        try
        {
            if (string.IsNullOrEmpty(jsonPath) || !File.Exists(jsonPath)) return null;
            var json = File.ReadAllText(jsonPath, System.Text.Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(json)) return null;

            // Cheap sanity check on the fail JSON shape
            if (!json.Contains("\"status\":") || !json.Contains("\"error\"")) return null;

            return JsonUtility.FromJson<TarotImageError>(json);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TarotBridge] Error meta load failed: " + jsonPath + " -> " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// CreateTime holds the last write time in UTC, not the creation time.
    /// </summary>
    private struct FileItem
    {
        public string Path;
        public DateTime CreateTime;
    }

    private static List<FileItem> SnapshotPng(string dir)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return new List<FileItem>();
            var files = Directory.GetFiles(dir, "*.png", SearchOption.TopDirectoryOnly);
            // Any failure returns an empty list, so a failed snapshot after the run reports no new
            // files.
            return files.Select(p => new FileItem { Path = p, CreateTime = File.GetLastWriteTimeUtc(p) }).ToList();
        }
        catch
        {
            return new List<FileItem>();
        }
    }

    private static bool IsHqFile(string path)
    {
        try
        {
            string name = Path.GetFileName(path);
            return name.StartsWith("hq_", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    private static List<FileItem> SnapshotJson(string dir, string pattern)
    {
        try
        {
            if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return new List<FileItem>();
            var files = Directory.GetFiles(dir, pattern, SearchOption.TopDirectoryOnly);
            return files.Select(p => new FileItem { Path = p, CreateTime = File.GetLastWriteTimeUtc(p) }).ToList();
        }
        catch
        {
            return new List<FileItem>();
        }
    }

    private static void SafeDelete(string path)
    {
        try
        {
            // Errors are logged and never thrown, so cleanup cannot abort the copy loop.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[TarotBridge] Delete failed: " + path + " -> " + e.Message);
        }
    }
}
