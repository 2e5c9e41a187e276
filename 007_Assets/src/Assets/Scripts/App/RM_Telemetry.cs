/*
 * Sends usage, milestone, warning and error events as JSON to the backend's telemetry path without
 * waiting for the result. Each public method only picks the level string and hands the name,
 * optional code and message, and key/value props to Send. Send drops the event when the name is
 * blank or the saved cloud settings yield no base URL. The body adds a per-process session ID, app
 * version, OS and UTC client time, and is posted fire-and-forget, so callers never block on it.
 */
using System;
using System.Threading;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// 利用状況とエラーのイベントを Backend の /app/telemetry へ送る。
/// 送信は待たずに投げっぱなしにし、失敗してもアプリの処理は止めない
/// （RM_CloudStreamingClient は /telemetry への失敗を再報告しない）。
/// </summary>
public static class RM_Telemetry
{
    public const string TelemetryPath = "/app/telemetry";

    /// <summary>
    /// Created once per process and formatted as 32 hex digits without hyphens, so every event from
    /// one run shares the same ID.
    /// </summary>
    private static readonly string SessionId = Guid.NewGuid().ToString("N");

    public static void Track(string eventName, params (string, object)[] props)
    {
        Send("info", eventName, string.Empty, string.Empty, props);
    }

    /// <summary>利用の節目（キャラの有効化など）を記録するイベント。</summary>
    public static void TrackEvent(string eventName, params (string, object)[] props)
    {
        Send("event", eventName, string.Empty, string.Empty, props);
    }

    public static void TrackWarning(string eventName, params (string, object)[] props)
    {
        Send("warning", eventName, string.Empty, string.Empty, props);
    }

    public static void TrackError(string eventName, string code, string message, params (string, object)[] props)
    {
        Send("error", eventName, code, message, props);
    }

    private static void Send(string level, string eventName, string code, string message, (string, object)[] props)
    {
        if (string.IsNullOrWhiteSpace(eventName))
        {
            return;
        }

        RM_CloudStreamingSettings settings = RM_CloudStreamingSettings.Load();
        RM_CloudStreamingApiConfig config = settings != null ? settings.BuildApiConfig() : null;
        // Until a base URL is configured, events are discarded silently.
        if (config == null || string.IsNullOrWhiteSpace(config.baseUrl))
        {
            return;
        }

        var properties = new JObject();
        if (props != null)
        {
            foreach ((string key, object value) in props)
            {
                if (!string.IsNullOrEmpty(key))
                {
                    // Props with a null or empty key are dropped, a repeated key keeps its last
                    // value, and a null value becomes JSON null.
                    properties[key] = value != null ? JToken.FromObject(value) : JValue.CreateNull();
                }
            }
        }

        var body = new JObject
        {
            ["event"] = eventName,
            ["level"] = level,
            ["code"] = code ?? string.Empty,
            ["message"] = message ?? string.Empty,
            ["sessionId"] = SessionId,
            ["appVersion"] = Application.version,
            ["os"] = SystemInfo.operatingSystem,
            ["clientTimeIso"] = DateTime.UtcNow.ToString("o"),
            ["props"] = properties,
        };
        // With no cancellation token and Forget(), the post runs in the background and its result
        // is discarded.
        RM_CloudStreamingClient.PostJsonAsync(config, TelemetryPath, body.ToString(Formatting.None), CancellationToken.None).Forget();
    }
}
