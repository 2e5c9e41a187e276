/*
 * Builds a localized contact page URL that carries the support ID, app version, OS, GPU name and
 * build flavor as escaped query parameters, opens it in the system browser, and records a
 * telemetry event. When a generation job is passed in, the link is tagged as a bug report and
 * carries the job's IDs and its failing stage and code.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public static class RM_ContactLink
{
    private const string SiteBaseUrl = "https://contact.example/";
    private const string ContactAnchor = "#contact";

    private static string BuildFlavor => "web";

public static string BuildUrl(RM_CloudAituberGenerationJob generation = null)
{
        var query = new List<string>(5);
        var supportId = RM_SupportId.Current;
        if (!string.IsNullOrWhiteSpace(supportId))
            query.Add($"sid={Uri.EscapeDataString(supportId)}");
        query.Add($"ver={Uri.EscapeDataString(Application.version)}");
        query.Add($"os={Uri.EscapeDataString(SystemInfo.operatingSystem)}");
        query.Add($"gpu={Uri.EscapeDataString(SystemInfo.graphicsDeviceName)}");
        query.Add($"build={BuildFlavor}");
        if (generation != null)
        {
            query.Add("type=bug");
            Add("mid", generation.aituberId);
            Add("jid", generation.jobId);
            // For jobs awaiting support, stage comes from supportFailure. Otherwise it comes from
            // the manual placement failure, falling back to the job's own stage, because ?? binds
            // tighter than ?:. The code parameter has no such fallback.
            Add("stage", generation.status == "AwaitingSupport" ? generation.supportFailure?.stage : generation.manualPlacement?.failure?.stage ?? generation.stage);
            Add("code", generation.status == "AwaitingSupport" ? generation.supportFailure?.code : generation.manualPlacement?.failure?.code);
        }
        // Example: with the English locale the result is the base plus
        // "en/?sid=…&ver=…&…#contact". Other languages get no path prefix.
        return $"{SiteBaseUrl}{LanguagePathPrefix()}?{string.Join("&", query)}{ContactAnchor}";

        // Blank values are skipped, so empty parameters never appear in the query.
        void Add(string key, string value)
        {
            if (!string.IsNullOrWhiteSpace(value))
                query.Add($"{key}={Uri.EscapeDataString(value)}");
        }
    }

    public static void Open(string source)
    {
        Open(source, null);
    }

    public static void OpenForGeneration(RM_CloudAituberGenerationJob job)
    {
        // The telemetry source label depends on whether the job is awaiting support.
        Open(job.status == "AwaitingSupport" ? "generation_processing" : "generation_connection", job);
    }

    private static void Open(string source, RM_CloudAituberGenerationJob generation)
    {
        var supportId = RM_SupportId.Current;
        Application.OpenURL(BuildUrl(generation));
        // Telemetry records only whether a support ID exists, never its value.
        RM_Telemetry.Track("contact.opened", ("from", string.IsNullOrWhiteSpace(source) ? "unknown" : source), ("hasSupportId", !string.IsNullOrWhiteSpace(supportId)), ("lang", RM_Locale.Current.ToString()));
    }

    private static string LanguagePathPrefix()
    {
        switch (RM_Locale.Current)
        {
            case RM_Language.English:
                return "en/";
            case RM_Language.ChineseSimplified:
                return "zh/";
            default:
                return string.Empty;
        }
    }
}
