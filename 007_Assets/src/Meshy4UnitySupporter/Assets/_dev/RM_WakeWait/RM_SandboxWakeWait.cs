/*
 * Lets API calls to the development server wait out its warm-up instead of failing.
 * ShouldWaitAndRetry decides whether a failed result is worth waiting for. WaitUntilReadyAsync
 * either starts one background poll of GET /health or joins the poll already running, through the
 * shared s_wait completion source. RunAsync shows RM_SandboxWakeBanner while it polls and hides it
 * when it stops. The banner builds its own overlay canvas, stays alive across scene loads and
 * rewrites its elapsed-time text once per second.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Networking;

// =========================================================================
// 開発環境ウェイクウェイト
//
// 背景: 開発（サンドボックス）サーバーは最初のリクエストで worker が起動するため
// 待たされることがある。API はウォームアップ中に 503 を返し
// body.error = "SANDBOX_STARTING" になるので、開発 URL 向け（RM_CloudStreamingSettings.
// IsSandboxEnvironment）の呼び出しだけバナーを出しつつ内部で待って再試行する。
// 本番では本クラスは何もしない。
// =========================================================================

/// <summary>
/// 開発サーバーのウォーム待ち専用バナー。
/// キャンバスは自前で生成する。
/// </summary>
public sealed class RM_SandboxWakeBanner : MonoBehaviour
{
    /// <summary>
    /// The single banner that every Show call reuses; it is created on first use and cleared again
    /// in OnDestroy.
    /// </summary>
    private static RM_SandboxWakeBanner s_instance;
    private TMPro.TMP_Text label;
    private float shownAt;
    /// <summary>
    /// -1 can never equal a floor of a non-negative elapsed time, so the first Refresh after Show
    /// always writes the text.
    /// </summary>
    private int shownSeconds = -1;

    /// <summary>バナーを表示して経過時間の表示を始める（既に表示中ならキャンバスを使い回す）。</summary>
    public static void Show()
    {
        if (s_instance == null)
        {
            // The object is built lazily and marked DontDestroyOnLoad, so one banner survives
            // scene changes and is never rebuilt per wait.
            var go = new GameObject("SandboxWakeBanner", typeof(RectTransform));
            DontDestroyOnLoad(go);
            s_instance = go.AddComponent<RM_SandboxWakeBanner>();
            s_instance.Build();
        }
        // Resetting both fields restarts the counter at 0:00 on every Show, even when the banner
        // is already visible.
        s_instance.shownAt = Time.realtimeSinceStartup;
        s_instance.shownSeconds = -1;
        s_instance.gameObject.SetActive(true);
        s_instance.Refresh();
    }

    /// <summary>バナーを非表示にする。</summary>
    public static void Hide()
    {
        if (s_instance != null)
        {
            s_instance.gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        // Update only runs while the object is active, so a hidden banner stops refreshing on its
        // own.
        Refresh();
    }

    private void Refresh()
    {
        // Whole seconds since Show; for example 125.7 s gives 125, which the format below shows as
        // 2:05.
        int elapsed = Mathf.FloorToInt(Time.realtimeSinceStartup - shownAt);
        // The text is rewritten only when the second changes, and it is skipped before Build has
        // created the label.
        if (elapsed == shownSeconds || label == null)
        {
            return;
        }
        shownSeconds = elapsed;
        label.text = RM_Loc.T(
            "開発サーバーを起動しています（約2分）… 経過 {0}:{1:00}",
            elapsed / 60,
            elapsed % 60);
    }

    private void Build()
    {
        var canvas = gameObject.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // A very high sorting order puts this overlay above canvases that use a lower order.
        canvas.sortingOrder = 32000;
        var scaler = gameObject.AddComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1600f, 900f);

        // 画面上部中央の帯（幅 25%〜75%、上端から 52px 分）
        var stripGo = new GameObject("Strip", typeof(RectTransform));
        var strip = stripGo.GetComponent<RectTransform>();
        strip.SetParent(transform, false);
        // The anchors span 25%–75% of the width at the top edge, and the offsets leave an 8-unit
        // gap above the strip and make it 44 units tall.
        strip.anchorMin = new Vector2(0.25f, 1f);
        strip.anchorMax = new Vector2(0.75f, 1f);
        strip.pivot = new Vector2(0.5f, 1f);
        strip.offsetMin = new Vector2(0f, -52f);
        strip.offsetMax = new Vector2(0f, -8f);
        var stripImage = stripGo.AddComponent<UnityEngine.UI.Image>();
        stripImage.color = new Color(0.85f, 0.38f, 0.16f, 0.92f);
        // Neither the strip nor the label catches raycasts, so the banner never blocks clicks on
        // the UI beneath it.
        stripImage.raycastTarget = false;

        var labelGo = new GameObject("Label", typeof(RectTransform));
        var rect = labelGo.GetComponent<RectTransform>();
        rect.SetParent(strip, false);
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(12f, 4f);
        rect.offsetMax = new Vector2(-12f, -4f);
        label = labelGo.AddComponent<TMPro.TextMeshProUGUI>();
        // If the resource is not found, the TMP default font is used.
        label.font = Resources.Load<TMPro.TMP_FontAsset>("Fonts & Materials/irohamaru-Medium SDF")
                     ?? TMPro.TMP_Settings.defaultFontAsset;
        label.fontSize = 22f;
        label.color = Color.white;
        label.alignment = TMPro.TextAlignmentOptions.Center;
        label.raycastTarget = false;
        // Rich text is off so the localized message is shown literally.
        label.richText = false;
        // Auto-sizing shrinks the text from 22 down to 16 when a long translation would not fit
        // the strip.
        label.enableAutoSizing = true;
        label.fontSizeMin = 16f;
        label.fontSizeMax = 22f;
    }

    private void OnDestroy()
    {
        // The static reference is cleared only if it still points at this instance.
        if (s_instance == this)
        {
            s_instance = null;
        }
    }
}

/// <summary>サンドボックスウォーム待ち判定と待機の共有実装。</summary>
public static class RM_SandboxWakeWaiter
{
    /// <summary>API が返す warming 中の error コード。</summary>
    public const string StartingErrorCode = "SANDBOX_STARTING";

    /// <summary>
    /// The poll waits 5 s between health checks and gives up after 360 s in total. Each health
    /// request times out after 10 s, so one round can take up to about 15 s.
    /// </summary>
    private const float PollIntervalSeconds = 5f;
    private const float MaxWaitSeconds = 360f;
    private const int HealthTimeoutSeconds = 10;

    /// <summary>
    /// Non-null exactly while a RunAsync poll is in progress. Every waiter shares it, and
    /// ShouldWaitAndRetry reads it.
    /// </summary>
    private static UniTaskCompletionSource<bool> s_wait;

    /// <summary>
    /// 応答が「ウォーム途中（待てば治る）」なら true。
    /// 署名などのハード的な 401 は対象外（待っても回復しない）。
    /// 開発環境でない、または既に成功している場合も false。
    /// </summary>
    public static bool ShouldWaitAndRetry(RM_CloudStreamingApiResult result, string method)
    {
        // Outside the sandbox, with no result, or on success, the answer is always false.
        if (!RM_CloudStreamingSettings.IsSandboxEnvironment || result == null || result.ok)
        {
            return false;
        }
        // The explicit warm-up marker in a 503 body counts for any HTTP method.
        if (result.statusCode == 503 && RM_ApiError.ExtractErrorCode(result.rawBody) == StartingErrorCode)
        {
            return true;
        }
        // Generic gateway-style failures (0 for no response, 502, 503, 504) count only for GET and
        // only while a wait is already running. A GET failing with 502 during an active wait
        // returns true; the same failure with no wait running, or on a POST, returns false. A 401
        // always falls through to false.
        bool isGet = string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase);
        bool starting = result.statusCode == 0 || result.statusCode == 502
            || result.statusCode == 503 || result.statusCode == 504;
        return s_wait != null && isGet && starting;
    }

    /// <summary>
    /// ウォームアップが終わるまで待つ（GET /health が 200 を返したら true、
    /// 上限時間を超えると false）。baseUrl が空の場合は即 false。
    /// 同時に発生した複数の呼び出しは単一の待機を共有する。
    /// </summary>
    public static async UniTask<bool> WaitUntilReadyAsync(string baseUrl, System.Threading.CancellationToken ct)
    {
        // A blank URL returns false at once, without starting a poll or showing the banner.
        if (string.IsNullOrWhiteSpace(baseUrl))
        {
            return false;
        }
        // The first caller creates the source and starts the poll; later callers find s_wait set
        // and await the same task.
        if (s_wait == null)
        {
            var source = new UniTaskCompletionSource<bool>();
            s_wait = source;
            // Whitespace and trailing slashes are trimmed so that appending "/health" never
            // produces a double slash.
            RunAsync(source, baseUrl.Trim().TrimEnd('/')).Forget();
        }
        try
        {
            // Cancelling a caller's token only abandons that caller's await. The shared poll keeps
            // running for the other callers.
            return await s_wait.Task.AttachExternalCancellation(ct);
        }
        catch (OperationCanceledException)
        {
            // A cancelled caller is reported as not ready rather than throwing.
            return false;
        }
    }

    private static async UniTaskVoid RunAsync(UniTaskCompletionSource<bool> source, string baseUrl)
    {
        bool ready = false;
        // Real time is used so the timeout is not affected by Time.timeScale.
        float startedAt = Time.realtimeSinceStartup;
        // Only application exit cancels the poll; caller tokens are never passed in here.
        var exitToken = Application.exitCancellationToken;
        RM_SandboxWakeBanner.Show();
        try
        {
            while (Time.realtimeSinceStartup - startedAt < MaxWaitSeconds)
            {
                if (await IsHealthyAsync(baseUrl, exitToken))
                {
                    ready = true;
                    // Returning from inside try still runs the finally block, which hides the
                    // banner and resolves the waiters.
                    return;
                }
                await UniTask.Delay(TimeSpan.FromSeconds(PollIntervalSeconds), DelayType.Realtime, PlayerLoopTiming.Update, exitToken);
            }
        }
        catch (OperationCanceledException)
        {
            // アプリ終了時は待機を打ち切る。
        }
        finally
        {
            // s_wait is cleared before the source is resolved. A later failure then starts a fresh
            // wait instead of joining a finished one, and ShouldWaitAndRetry stops accepting
            // generic gateway errors.
            s_wait = null;
            RM_SandboxWakeBanner.Hide();
            long waitMs = (long)((Time.realtimeSinceStartup - startedAt) * 1000f);
            if (ready)
            {
                RM_Telemetry.Track("sandbox.wake_waited", ("ready", true), ("waitMs", waitMs));
            }
            else
            {
                RM_Telemetry.TrackWarning("sandbox.wake_waited", ("ready", false), ("waitMs", waitMs));
            }
            // Every awaiting caller gets true once health succeeded, or false after the timeout or
            // an app exit.
            source.TrySetResult(ready);
        }
    }

    // GET /health が 200 を返せば起動済みとみなす。
    private static async UniTask<bool> IsHealthyAsync(string baseUrl, System.Threading.CancellationToken ct)
    {
        // The using block disposes the request even when cancellation throws out of the loop
        // below.
        using (var req = UnityWebRequest.Get(baseUrl + "/health"))
        {
            req.timeout = HealthTimeoutSeconds;
            var op = req.SendWebRequest();
            // Completion is checked once per Update frame.
            while (!op.isDone)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, ct);
            }
            // Both a successful transport result and exactly 200 are required; any other 2xx
            // counts as not ready.
            return req.result == UnityWebRequest.Result.Success && req.responseCode == 200;
        }
    }
}
