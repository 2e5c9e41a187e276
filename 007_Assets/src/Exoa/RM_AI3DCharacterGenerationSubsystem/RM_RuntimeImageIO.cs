/*
 * Helpers that download images and files, save and load PNGs, read file bytes off the main thread,
 * and flatten transparent textures onto a solid color. Each of the three download methods follows
 * the same pattern. A blank URL returns null, and cancellation is registered to abort the request.
 * The method then yields once per Update until the request finishes, returning null on
 * cancellation or failure and logging a warning instead of throwing. Every file name built here
 * passes through SanitizeFileStem, which falls back to "image".
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Runtime image helpers used by RuntimeMeshy-facing code.
/// </summary>
public static class RM_RuntimeImageIO
{
    /// <summary>
    /// The directory is rooted under Application.persistentDataPath and created if missing; an
    /// existing one is left as it is.
    /// </summary>
    public static string EnsureDirectory(string subDirectory)
    {
        string path = Path.Combine(Application.persistentDataPath, subDirectory);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>
    /// Requests a readable texture (nonReadable: false), so the result can be fed to
    /// CompositeAlphaOverColor, which reads its pixels.
    /// </summary>
    public static async UniTask<Texture2D> DownloadTextureAsync(string url, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }
        using UnityWebRequest req = UnityWebRequestTexture.GetTexture(url, nonReadable: false);
        req.timeout = 60;
        using CancellationTokenRegistration ctr = ct.Register(() => {
            try { req.Abort(); } catch { }
        });
        UnityWebRequestAsyncOperation op = req.SendWebRequest();
        while (!op.isDone)
        {
            // When the helper reports false, the method returns null rather than throwing, so
            // callers must treat null as possibly meaning cancelled.
            if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
            {
                return null;
            }
        }
        if (req.result != UnityWebRequest.Result.Success)
        {
            Debug.LogWarning($"[RuntimeImageIO] texture download failed: code={req.responseCode} error={req.error} url={url}");
            return null;
        }
        try
        {
            // A response that downloaded but cannot be decoded as an image also yields null.
            return DownloadHandlerTexture.GetContent(req);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[RuntimeImageIO] texture decode failed: {e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Streams the body straight to disk and always names the file with ".png", whatever format the
    /// server returns; the saved path is returned on success.
    /// </summary>
    public static async UniTask<string> DownloadImageFileAsync(string url, string directory, string fileStem, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, SanitizeFileStem(fileStem) + ".png");
        using UnityWebRequest req = UnityWebRequest.Get(url);
        req.downloadHandler = new DownloadHandlerFile(path) { removeFileOnAbort = true };
        req.timeout = 60;
        using CancellationTokenRegistration ctr = ct.Register(() => {
            try { req.Abort(); } catch { }
        });
        UnityWebRequestAsyncOperation op = req.SendWebRequest();
        while (!op.isDone)
        {
            if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
            {
                return null;
            }
        }
        if (req.result != UnityWebRequest.Result.Success)
        {
            // Removes any partial file left by a failed request; errors from the delete itself are
            // ignored so the warning still logs.
            try { if (File.Exists(path)) { File.Delete(path); } } catch { }
            Debug.LogWarning($"[RuntimeImageIO] image download failed: code={req.responseCode} error={req.error} url={url}");
            return null;
        }
        Debug.Log($"[RuntimeImageIO] image download saved path={path} url={url}");
        return path;
    }

    public static async UniTask<string> DownloadFileAsync(
        string url,
        string directory,
        string fileStem,
        string extension,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }
        Directory.CreateDirectory(directory);
        // Normalizes the extension: null or blank becomes ".bin", "glb" becomes ".glb", and " .fbx
        // " becomes ".fbx".
        string safeExtension = string.IsNullOrWhiteSpace(extension) ? ".bin" : extension.Trim();
        if (!safeExtension.StartsWith(".", StringComparison.Ordinal))
        {
            safeExtension = "." + safeExtension;
        }
        string path = Path.Combine(directory, SanitizeFileStem(fileStem) + safeExtension);
        using UnityWebRequest req = UnityWebRequest.Get(url);
        req.downloadHandler = new DownloadHandlerFile(path) { removeFileOnAbort = true };
        // Uses a 180-second timeout where the image downloads use 60, allowing for larger files.
        req.timeout = 180;
        using CancellationTokenRegistration ctr = ct.Register(() => {
            try { req.Abort(); } catch { }
        });
        UnityWebRequestAsyncOperation op = req.SendWebRequest();
        while (!op.isDone)
        {
            if (!await UniTaskCancelHelpers.YieldOrCanceled(PlayerLoopTiming.Update, ct))
            {
                return null;
            }
        }
        if (req.result != UnityWebRequest.Result.Success)
        {
            try { if (File.Exists(path)) { File.Delete(path); } } catch { }
            Debug.LogWarning($"[RuntimeImageIO] file download failed: code={req.responseCode} error={req.error} url={url}");
            return null;
        }
        return path;
    }

    /// <summary>
    /// Unlike the loaders, a null texture throws; an existing file at the same path is overwritten.
    /// </summary>
    public static string SaveTexturePng(Texture2D texture, string directory, string fileStem)
    {
        if (texture == null)
        {
            throw new ArgumentNullException(nameof(texture));
        }
        Directory.CreateDirectory(directory);
        byte[] bytes = texture.EncodeToPNG();
        string path = Path.Combine(directory, SanitizeFileStem(fileStem) + ".png");
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// ファイルの File.ReadAllBytes をスレッドプールで行い、その後メインスレッドへ戻ってから結果を返す。
    /// ファイル不在は null、読み込み失敗は警告ログして null、キャンセルは OperationCanceledException を
    /// そのまま伝播する。
    /// </summary>
    public static async UniTask<byte[]> ReadFileBytesAsync(string path, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
        {
            return null;
        }

        byte[] bytes = null;
        Exception workerException = null;
        try
        {
            // Any exception from the worker, including cancellation, is stored rather than thrown
            // so the main-thread switch below always happens first.
            bytes = await UniTask.RunOnThreadPool(() => File.ReadAllBytes(path), cancellationToken: ct);
        }
        catch (Exception e)
        {
            // 例外は一度保持し、メインスレッド復帰後に処理する。
            workerException = e;
        }
        await UniTask.SwitchToMainThread();

        if (workerException is OperationCanceledException)
        {
            // Rethrows cancellation with its original stack trace once back on the main thread;
            // every other failure, such as the file vanishing after the exists check, is logged
            // and returns null.
            ExceptionDispatchInfo.Capture(workerException).Throw();
        }
        if (workerException != null)
        {
            Debug.LogWarning($"[RuntimeImageIO] failed to read image file: path={path} error={workerException.Message}");
            return null;
        }
        return bytes;
    }

    public static Texture2D LoadTextureFromBytes(byte[] bytes)
    {
        if (bytes == null || bytes.Length == 0)
        {
            return null;
        }

        Texture2D texture = null;
        try
        {
            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            // On failure the texture is destroyed so no empty texture object is left behind.
            texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: false, linear: false);
            if (!texture.LoadImage(bytes, markNonReadable: false))
            {
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            return texture;
        }
        catch (Exception e)
        {
            if (texture != null)
            {
                UnityEngine.Object.Destroy(texture);
            }
            Debug.LogWarning($"[RuntimeImageIO] failed to decode image bytes: {e.Message}");
            return null;
        }
    }

    public static Texture2D LoadTextureFromFile(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }
        if (!File.Exists(path))
        {
            Debug.LogWarning($"[RuntimeImageIO] image file not found: path={path}");
            return null;
        }

        try
        {
            // Reads synchronously on the calling thread; ReadFileBytesAsync followed by
            // LoadTextureFromBytes is the non-blocking route.
            return LoadTextureFromBytes(File.ReadAllBytes(path));
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[RuntimeImageIO] failed to load image file: path={path} error={e.Message}");
            return null;
        }
    }

    /// <summary>
    /// Requires a readable source texture. Returns a new opaque texture of the same size that the
    /// caller owns.
    /// </summary>
    public static Texture2D CompositeAlphaOverColor(Texture2D source, Color backgroundColor)
    {
        if (source == null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        Texture2D output = new(source.width, source.height, TextureFormat.RGBA32, false, false);
        Color32[] input = source.GetPixels32();
        Color32[] result = new Color32[input.Length];
        Color32 bg = backgroundColor;
        for (int i = 0; i < input.Length; i++)
        {
            Color32 pixel = input[i];
            // Treats colors as not premultiplied. Example: r=200, a=128 over black gives 200×0.502
            // ≈ 100.4, rounded to 100, and every output alpha is 255.
            float alpha = pixel.a / 255f;
            float inv = 1f - alpha;
            result[i] = new Color32(
                (byte)Mathf.RoundToInt(pixel.r * alpha + bg.r * inv),
                (byte)Mathf.RoundToInt(pixel.g * alpha + bg.g * inv),
                (byte)Mathf.RoundToInt(pixel.b * alpha + bg.b * inv),
                255);
        }
        output.SetPixels32(result);
        // Uploads without mipmaps and keeps the texture readable for later pixel access.
        output.Apply(updateMipmaps: false, makeNoLongerReadable: false);
        return output;
    }

    public static string SanitizeFileStem(string fileStem)
    {
        if (string.IsNullOrWhiteSpace(fileStem))
        {
            return "image";
        }
        string value = fileStem;
        // The invalid character set depends on the platform; "a/b" becomes "ab", and a stem made
        // only of invalid characters becomes "image".
        foreach (char invalid in Path.GetInvalidFileNameChars())
        {
            value = value.Replace(invalid.ToString(), string.Empty);
        }
        return string.IsNullOrWhiteSpace(value) ? "image" : value;
    }
}
