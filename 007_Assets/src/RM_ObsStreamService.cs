/*
 * Static service that switches OBS output on and off. Start tries to open a loopback MJPEG server
 * on a port from FirstPort to LastPort, starts a JPEG worker and starts a background thread that
 * forwards frames; Stop shuts down all three. Render code passes pixels to SubmitFrame, the worker
 * encodes them, and PublishLoop checks the worker about every 33 ms and hands each new frame array
 * to the server. StateChanged fires after every start, failed start and stop, so UI can read
 * IsRunning, CurrentUrl and LastError again.
 */
using System;
using System.Threading;

/// <summary>
/// OBS 連携の出力。ON にするとループバックの MJPEG サーバーと JPEG 変換ワーカーを起動し、
/// ワーカーの最新フレーム（配信画面のフレームが届くまでは黒）をサーバーへ流す。
/// </summary>
public static class RM_ObsStreamService
{
    public const int FirstPort = 58100;
    public const int LastPort = 58109;
    public const int FrameWidth = 1280;
    public const int FrameHeight = 720;
    public const int JpegQuality = 80;
    private const int PublishIntervalMilliseconds = 33;

    private static RM_ObsMjpegServer _server;
    private static RM_ObsJpegWorker _worker;
    private static Thread _publishThread;

    /// <summary>起動・停止・起動失敗のたびに発火する。</summary>
    public static event Action StateChanged;

    public static bool IsRunning => _server != null && _server.IsRunning;

    /// <summary>OBS のブラウザソースに入れる URL。停止中は空文字。</summary>
    public static string CurrentUrl { get; private set; } = string.Empty;

    public static string LastError { get; private set; } = string.Empty;

    public static void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            Start();
        }
        else
        {
            Stop();
        }
    }

    private static void Start()
    {
        if (IsRunning)
        {
            return;
        }

        var server = new RM_ObsMjpegServer();
        // On failure none of the fields are set and IsRunning stays false; only LastError is
        // replaced before listeners are told.
        if (!server.TryStart(FirstPort, LastPort, out int port, out string error))
        {
            LastError = error;
            StateChanged?.Invoke();
            return;
        }

        _server = server;
        _worker = new RM_ObsJpegWorker(FrameWidth, FrameHeight, JpegQuality);
        _worker.Start();
        // The lambda captures the local server rather than _server, so the loop holds its own
        // reference and ends when that server stops running, even after Stop clears the fields.
        _publishThread = new Thread(() => PublishLoop(server, _worker)) { IsBackground = true, Name = "OBS映像送出" };
        _publishThread.Start();
        CurrentUrl = "http://127.0.0.1:" + port + "/";
        LastError = string.Empty;
        StateChanged?.Invoke();
    }

    private static void Stop()
    {
        if (_server == null)
        {
            return;
        }

        _server.Stop();
        _worker.Stop();
        // Waits at most 500 ms; the loop checks IsRunning every 33 ms, so this covers several
        // intervals.
        _publishThread.Join(500);
        _server = null;
        _worker = null;
        _publishThread = null;
        CurrentUrl = string.Empty;
        StateChanged?.Invoke();
    }

    private static void PublishLoop(RM_ObsMjpegServer server, RM_ObsJpegWorker worker)
    {
        byte[] published = null;
        while (server.IsRunning)
        {
            byte[] frame = worker.LatestCompositeFrame ?? worker.BlackFrame;
            // Compares array references, so each frame object is sent once. BlackFrame is used
            // only while no composite frame exists.
            if (frame != null && frame != published)
            {
                server.PublishFrame(frame);
                published = frame;
            }
            Thread.Sleep(PublishIntervalMilliseconds);
        }
    }

    /// <summary>
    /// 配信画面が合成したフレーム（FrameWidth x FrameHeight、下の行から）を JPEG 変換へ渡す。
    /// 停止中や変換の空きがない時は捨てて false。
    /// </summary>
    public static bool SubmitFrame(UnityEngine.Color32[] pixels)
    {
        // Reads _worker once into a local, so a Stop that clears the field during the call does
        // not change the worker used here.
        RM_ObsJpegWorker worker = _worker;
        if (worker == null || !worker.TryAcquireBuffer(out byte[] buffer))
        {
            return false;
        }

        // Copies each Color32 into four consecutive bytes in r, g, b, a order, keeping the
        // bottom-first row order.
        for (int index = 0; index < pixels.Length; index++)
        {
            buffer[index * 4] = pixels[index].r;
            buffer[index * 4 + 1] = pixels[index].g;
            buffer[index * 4 + 2] = pixels[index].b;
            buffer[index * 4 + 3] = pixels[index].a;
        }
        return worker.SubmitBuffer(buffer, true);
    }
}
