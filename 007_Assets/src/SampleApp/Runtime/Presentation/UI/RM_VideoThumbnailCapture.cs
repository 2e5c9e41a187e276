/*
 * Captures one frame from a local video file and saves it as a PNG, using a hidden VideoPlayer
 * that renders only to its own texture. CaptureThumbnailAsync runs three waits in turn: prepare,
 * seek, then a fresh frame. Each wait goes through WaitForConditionAsync, which polls flags set by
 * the player's events. The frame is copied through a temporary RenderTexture into a readable
 * Texture2D and encoded. Failures return an empty string, and the finally block releases whatever
 * was created.
 */
using System;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Video;

/// <summary>
/// 動画ファイルの冒頭付近（１秒付近）フレームを Texture2D へ描画して PNG 化する共通ヘルパー。
/// 取得には VideoPlayer のみ使用する。
/// 戻り値は失敗時に空文字列（呼び出し側がフォールバック画像などを差し込む）。
/// </summary>
public static class RM_VideoThumbnailCapture
{
    /// <summary>VideoPlayer の prepare・seek・frameReady 各待機の上限時間（秒）。</summary>
    private const float OperationTimeoutSec = 15f;

    /// <summary>既定のシーク位置（秒）。動画の総尺が短い場合は中央を使う。</summary>
    public const float DefaultThumbnailSeconds = 1f;

    /// <summary>
    /// サムネイル画像のファイル名末尾に付与するサフィックス。
    /// </summary>
    public const string ThumbnailFileSuffix = "_thumb";

    /// <summary>
    /// 動画の冒頭付近フレーム（targetSeconds 付近、総尺より短ければ中央）を指定ディレクトリへ PNG で書き出す。
    /// </summary>
    public static async UniTask<string> CaptureThumbnailAsync(
        string videoPath,
        string outputDirectory,
        string fileBaseName,
        CancellationToken ct,
        float targetSeconds = DefaultThumbnailSeconds)
    {
        // Bad arguments or a missing file return early, before any Unity object is created.
        if (string.IsNullOrWhiteSpace(videoPath)
            || !File.Exists(videoPath)
            || string.IsNullOrWhiteSpace(outputDirectory)
            || string.IsNullOrWhiteSpace(fileBaseName))
        {
            return string.Empty;
        }

        // These are declared outside the try so the finally block can free whatever exists when a
        // failure or cancellation happens; nulls are skipped there.
        GameObject host = null;
        RenderTexture renderTexture = null;
        Texture2D frame = null;
        try
        {
            host = new GameObject("VideoThumbnailCapture")
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            var player = host.AddComponent<VideoPlayer>();
            player.playOnAwake = false;
            player.isLooping = false;
            player.audioOutputMode = VideoAudioOutputMode.None;
            player.renderMode = VideoRenderMode.APIOnly;
            player.source = VideoSource.Url;
            player.url = "file://" + videoPath;
            player.skipOnDrop = false;
            // Without sendFrameReadyEvents the frameReady event would not fire, and the frame wait
            // would always time out.
            player.sendFrameReadyEvents = true;

            // Event callbacks set these flags. Because every wait also stops when error is set, a
            // player error ends any wait early.
            bool prepared = false;
            bool seeked = false;
            bool frameReady = false;
            string error = null;
            player.prepareCompleted += _ => prepared = true;
            player.seekCompleted += _ => seeked = true;
            player.frameReady += (_, __) => frameReady = true;
            player.errorReceived += (_, message) => error = message;

            player.Prepare();
            // Loading fails on timeout, on an error, or when the player reports no texture or a
            // non-positive length.
            if (!await WaitForConditionAsync(() => prepared || error != null, ct) || error != null || player.texture == null || player.length <= 0d)
            {
                Debug.LogWarning($"[VideoThumbnailCapture] 動画の読み込みに失敗しました。path={videoPath} error={error}");
                return string.Empty;
            }

            // Example with the default 1 s target: a 5 s clip seeks to 1 s, while a 1.1 s clip is
            // not longer than 1.2 s, so it seeks to 0.55 s.
            double seekTime = player.length > targetSeconds + 0.2 ? targetSeconds : player.length * 0.5;
            player.time = seekTime;
            player.Play();
            // A seek timeout only logs a warning, and capture goes on with whatever frame comes
            // next.
            if (!await WaitForConditionAsync(() => seeked || error != null, ct))
            {
                Debug.LogWarning($"[VideoThumbnailCapture] シーク完了通知が来ませんでした。冒頭寄りのフレームで続行します。path={videoPath} seekTime={seekTime}");
            }
            if (error != null)
            {
                Debug.LogWarning($"[VideoThumbnailCapture] シークに失敗しました。path={videoPath} seekTime={seekTime} error={error}");
                return string.Empty;
            }

            // Clearing the flag means a frame delivered before this point is ignored, and only a
            // later frame ends the wait.
            frameReady = false;
            if (!await WaitForConditionAsync(() => frameReady || error != null, ct) || error != null)
            {
                Debug.LogWarning($"[VideoThumbnailCapture] フレームの描画待ちに失敗しました。path={videoPath} error={error}");
                return string.Empty;
            }
            player.Pause();

            Texture texture = player.texture;
            if (texture == null)
            {
                Debug.LogWarning($"[VideoThumbnailCapture] 描画済みテクスチャを取得できませんでした。path={videoPath}");
                return string.Empty;
            }
            int width = texture.width;
            int height = texture.height;
            // ReadPixels copies from the active RenderTexture, so the player texture is first
            // blitted into an ARGB32 temporary one. The previous active target is restored
            // afterwards.
            renderTexture = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(texture, renderTexture);
            frame = new Texture2D(width, height, TextureFormat.RGBA32, false);
            var previous = RenderTexture.active;
            RenderTexture.active = renderTexture;
            frame.ReadPixels(new Rect(0f, 0f, width, height), 0, 0);
            frame.Apply();
            RenderTexture.active = previous;

            Directory.CreateDirectory(outputDirectory);
            // If a file with the same name already exists, WriteAllBytes overwrites it.
            string saved = Path.Combine(outputDirectory, fileBaseName + ".png");
            File.WriteAllBytes(saved, frame.EncodeToPNG());
            return saved;
        }
        catch (OperationCanceledException)
        {
            // Cancellation, thrown from the Yield inside WaitForConditionAsync, returns empty
            // without logging.
            return string.Empty;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[VideoThumbnailCapture] サムネイルのキャプチャに失敗しました。path={videoPath} error={ex.Message}");
            return string.Empty;
        }
        finally
        {
            DestroyObject(frame);
            if (renderTexture != null)
            {
                RenderTexture.ReleaseTemporary(renderTexture);
            }
            DestroyObject(host);
        }
    }

    /// <summary>
    /// Application.isPlaying に応じて Destroy / DestroyImmediate を切り替える。
    /// </summary>
    private static void DestroyObject(UnityEngine.Object target)
    {
        if (target == null)
        {
            return;
        }
        // Destroy is deferred and meant for play mode; outside play mode DestroyImmediate is used
        // instead.
        if (Application.isPlaying)
        {
            UnityEngine.Object.Destroy(target);
        }
        else
        {
            UnityEngine.Object.DestroyImmediate(target);
        }
    }

    /// <summary>
    /// 旧形式のサムネイル画像（末尾が "_middle.png" または "_last_frame.png"、大文字小文字は区別しない）かを判定する。
    /// </summary>
    public static bool IsLegacyThumbnailPath(string thumbnailPath)
    {
        if (string.IsNullOrWhiteSpace(thumbnailPath))
        {
            return false;
        }
        return thumbnailPath.EndsWith("_middle.png", StringComparison.OrdinalIgnoreCase)
            || thumbnailPath.EndsWith("_last_frame.png", StringComparison.OrdinalIgnoreCase);
    }

    private static async UniTask<bool> WaitForConditionAsync(Func<bool> condition, CancellationToken ct)
    {
        // Real time is used, so Time.timeScale does not affect the 15 s limit. The condition is
        // checked before the first yield, so one that is already true returns at once.
        float start = Time.realtimeSinceStartup;
        while (!condition())
        {
            if (Time.realtimeSinceStartup - start > OperationTimeoutSec)
            {
                return false;
            }
            await UniTask.Yield(PlayerLoopTiming.Update, ct);
        }
        return true;
    }
}
