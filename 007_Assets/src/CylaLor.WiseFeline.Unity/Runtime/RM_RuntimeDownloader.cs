/*
 * Downloads a URL into a subfolder of Unity's persistent data path and returns the saved path, or
 * null on failure or cancellation. The GLB entry point only fixes the subfolder and extension and
 * forwards to the general method. That method picks a free file name once, then makes up to retry
 * + 1 GET attempts that stream to that path. It reports progress each Update tick and waits with
 * growing delays between failures.
 */
using System;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;
using PlayerLoopTiming = Cysharp.Threading.Tasks.PlayerLoopTiming;

public static class RM_RuntimeDownloader
{
    public static async UniTask<string> DownloadGlbAsync(
        string url,
        string fileName,
        IProgress<float> progress,
        CancellationToken ct,
        int retry = 2,
        (string key, string value)[] extraHeaders = null)
    {
        return await DownloadFileAsync(url, "meshy", fileName, ".glb", progress, ct, retry, extraHeaders);
    }

    /// <summary>
    /// 任意ファイルのダウンロード（GLB以外、例: .fbx）。
    /// persistentDataPath/subDirectory 配下に保存する。
    /// </summary>
    public static async UniTask<string> DownloadFileAsync(
        string url,
        string subDirectory,
        string fileName,
        string extension,
        IProgress<float> progress,
        CancellationToken ct,
        int retry = 2,
        (string key, string value)[] extraHeaders = null)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;

        string dir = Path.Combine(Application.persistentDataPath, subDirectory);
        try
        {
            Directory.CreateDirectory(dir);
        }
        catch (Exception e)
        {
            Debug.LogError($"[Downloader] ディレクトリ作成失敗: {e.Message}");
            return null;
        }

        // Only the base name of fileName is kept, and the extension argument replaces its own, so
        // "sofa.fbx" with ".glb" is saved as "sofa.glb".
        string baseName = Path.GetFileNameWithoutExtension(fileName);

        // The path is chosen once before any attempt, so every retry writes to the same file, and
        // an existing file is never overwritten.
        string uniquePath = GetUniqueFilePath(dir, baseName, extension);

        progress?.Report(0f);

        int attempt = 0;
        // attempt runs from 0 to retry inclusive, so the default retry of 2 gives three requests.
        while (attempt <= retry)
        {
            if (ct.IsCancellationRequested) return null;

            using (var req = UnityWebRequest.Get(url))
            {
                var handler = new DownloadHandlerFile(uniquePath) { removeFileOnAbort = true };
                req.downloadHandler = handler;
                req.timeout = 180;
                if (extraHeaders != null)
                {
                    foreach (var h in extraHeaders)
                    {
                        if (!string.IsNullOrEmpty(h.key)) req.SetRequestHeader(h.key, h.value);
                    }
                }

                // The registration aborts the in-flight request as soon as the token is cancelled,
                // and it is disposed when this attempt ends.
                using (ct.Register(() => { try { req.Abort(); } catch { } }))
                {
                    var op = req.SendWebRequest();
                    while (!op.isDone)
                    {
                        progress?.Report(req.downloadProgress);
                        if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
                        {
                            try { req.Abort(); } catch { }
                            return null;
                        }
                    }

                    progress?.Report(1f);

                    // A transport-level success is not enough; the HTTP status must also be 2xx.
                    bool ok = req.result == UnityWebRequest.Result.Success
                              && (req.responseCode >= 200 && req.responseCode < 300);
                    if (ok)
                    {
                        return uniquePath;
                    }

                    Debug.LogWarning($"[Downloader] ダウンロード失敗 (attempt={attempt}, code={req.responseCode}, error={req.error}, url={url})");
                    // 失敗時はゴミファイルを削除
                    try { if (File.Exists(uniquePath)) File.Delete(uniquePath); } catch { }

                    if (attempt < retry)
                    {
                        // The delay is 2^attempt seconds capped at 10: attempt 0 waits 1s, 1 waits
                        // 2s, 3 waits 8s, and 4 onward waits 10s. No wait follows the last
                        // attempt.
                        if (!await UniTaskCancelHelpers.DelayOrCanceled(TimeSpan.FromSeconds(Math.Min(10, 1 << attempt)), ct))
                            return null;
                    }
                }
            }
            attempt++;
        }

        return null;
    }

    public static string GetUniqueFilePath(string directory, string baseName, string extension)
    {
        // Characters that are illegal in file names are stripped, and a name left blank becomes
        // "model".
        foreach (char c in Path.GetInvalidFileNameChars()) baseName = baseName.Replace(c.ToString(), string.Empty);
        if (string.IsNullOrWhiteSpace(baseName)) baseName = "model";

        string candidate = Path.Combine(directory, baseName + extension);
        if (!File.Exists(candidate)) return candidate;

        // On a clash, numbered suffixes are tried from 1 upward: if "chair.glb" and "chair
        // (1).glb" exist, "chair (2).glb" is returned.
        int counter = 1;
        while (true)
        {
            string p = Path.Combine(directory, $"{baseName} ({counter}){extension}");
            if (!File.Exists(p)) return p;
            counter++;
        }
    }
}
