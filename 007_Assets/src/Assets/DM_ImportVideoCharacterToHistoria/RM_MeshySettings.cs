/*
 * Holds the endpoints, credentials, model choices, local ports and timing values for Meshy,
 * Gemini, OpenAI image and local inference requests, as a ScriptableObject asset made from Unity's
 * Create menu. Every Build*Url method joins a base URL, with its trailing slashes removed, to a
 * path forced to start with a slash. Each method falls back to a built-in default path when the
 * serialized path field is blank. Getters trim the strings and substitute a built-in default for
 * null, empty or whitespace values, so clearing a field in the Inspector restores its default.
 * Nothing is cached, so each call reads the current field values.
 */
using System;
using UnityEngine;
using UnityEngine.Serialization;

[CreateAssetMenu(fileName = "RM_MeshySettings", menuName = "RuntimeMeshy/Meshy Settings")]
public class RM_MeshySettings : ScriptableObject
{
    /// <summary>
    /// Shared by all Meshy Build*Url methods, but unlike the path fields it has no fallback. A
    /// blank value leaves a URL that is only the path, such as "/openapi/v1/rigging".
    /// </summary>
    [Header("API Base")] public string baseUrl = "https://api.meshy.ai";

    [Header("Paths")]
    public string createPath = "/openapi/v1/image-to-3d";

    /// <summary>
    /// The matching Build method swaps each literal "{id}" for the job id. A template without
    /// "{id}" yields the same URL for every id.
    /// </summary>
    public string statusPathTemplate = "/openapi/v1/image-to-3d/{id}";

    [Header("Multi-Image to 3D Paths")]
    public string createMultiImagePath = "/openapi/v1/multi-image-to-3d";

    public string getMultiImagePathTemplate = "/openapi/v1/multi-image-to-3d/{id}";

    [Header("Image to Image Paths")]
    public string createImageToImagePath = "/openapi/v1/image-to-image";

    public string getImageToImagePathTemplate = "/openapi/v1/image-to-image/{id}";

    [Header("Rigging Paths")]
    public string createRiggingPath = "/openapi/v1/rigging";

    public string getRiggingPathTemplate = "/openapi/v1/rigging/{id}";

    [Header("Animation Paths")]
    public string createAnimationPath = "/openapi/v1/animations";

    public string getAnimationPathTemplate = "/openapi/v1/animations/{id}";

    [Header("Auth")]
    [Tooltip("空なら環境変数 MESHY_API_KEY を使用します。")]
    public string apiKey = "";

    [Header("Face Expressions (Gemini API / Nano Banana)")]
    [Tooltip("Gemini API 上の正式なモデル ID です。Nano Banana は gemini-2.5-flash-image を使います。")]
    [FormerlySerializedAs("vertexAiModelId")]
    public string geminiImageModelId = "gemini-2.5-flash-image";

    [Tooltip("UI やログ上の表示名です。")]
    [FormerlySerializedAs("vertexAiDisplayName")]
    public string geminiImageDisplayName = "Nano Banana";

    [Header("Face Expressions (OpenAI GPT Image)")]
    [Tooltip("表情生成に OpenAI Images API を使います。既定は gpt-image-2.6-sunburst です。")]
    public bool useOpenAiImageForFaceExpressions = true;

    [Tooltip("OpenAI Images API のベース URL です。通常は変更不要です。")]
    public string openAiApiBaseUrl = "https://api.openai.com";

    [Tooltip("OpenAI Images API の edit path です。")]
    public string openAiImageEditPath = "/v1/images/edits";

    [Tooltip("OpenAI Images API の generation path です。キャラ特徴テキストからの入力画像生成に使います。")]
    public string openAiImageGeneratePath = "/v1/images/generations";

    [Tooltip("表情生成に使う OpenAI 画像モデルです。")]
    public string openAiImageModel = "gpt-image-2.6-sunburst";

    [Tooltip("OpenAI 画像生成の品質です。low / medium / high / auto。")]
    public string openAiImageQuality = "medium";

    [Tooltip("OpenAI 画像生成の出力形式です。通常は png を使います。")]
    public string openAiImageOutputFormat = "png";

    [Tooltip("OpenAI Images API のタイムアウト秒です。")]
    public int openAiImageTimeoutSec = 180;

    [Header("Face Expression Prompt LLM")]
    [Tooltip("任意指定の表情文を、画像編集API向けプロンプトへ Gemini チャットで整えてから表情生成へ渡します。Gemini API key が未設定なら従来の固定プロンプトへフォールバックします。")]
    public bool refineFaceExpressionPromptWithLlm = true;

    [Header("Local Inference (VTuber tool)")]
    [Tooltip("ローカル STT/LLM プロセスのホストです。既定は localhost です。")]
    public string localInferenceHost = "http://localhost";

    /// <summary>
    /// Ports and timeouts are stored as entered; this class never range-checks them, so zero or
    /// negative values pass through unchanged.
    /// </summary>
    [Tooltip("ローカル STT サーバーのポートです。")]
    public int localSttPort = 8081;

    [Tooltip("ローカル LLM サーバーのポートです。")]
    public int localLlmPort = 8082;

    [Tooltip("ローカル推論サーバーのタイムアウト秒です。")]
    public int localInferenceTimeoutSec = 30;

    /// <summary>
    /// Seconds; like the overall timeout below, nothing here clamps it.
    /// </summary>
    [Header("Polling")] public float pollIntervalSec = 3.0f;

    [Header("Timeout")] public float overallTimeoutSec = 600f;

    [Header("Logging")]
    [Tooltip("APIレスポンス本文をDebug.Logへ出力します（ポーリングも含む）")]
    public bool verboseApiLogging = true;

    public string GetApiKey()
    {
        // Only null or empty falls through to the MESHY_API_KEY environment variable, so a key of
        // spaces is returned as is, unlike the whitespace checks in the other getters. With
        // neither set, the result is an empty string, never null.
        if (!string.IsNullOrEmpty(apiKey)) return apiKey;
        return Environment.GetEnvironmentVariable("MESHY_API_KEY") ?? string.Empty;
    }

    public string GetGeminiImageModelId()
    {
        if (!string.IsNullOrWhiteSpace(geminiImageModelId)) return geminiImageModelId.Trim();
        return "gemini-2.5-flash-image";
    }

    public string GetGeminiImageDisplayName()
    {
        if (!string.IsNullOrWhiteSpace(geminiImageDisplayName)) return geminiImageDisplayName.Trim();
        return "Nano Banana";
    }

    public string GetFaceExpressionImageModelId()
    {
        return useOpenAiImageForFaceExpressions ? GetOpenAiImageModel() : GetGeminiImageModelId();
    }

    public string GetFaceExpressionImageDisplayName()
    {
        // The OpenAI branch returns the trimmed model ID, because only the Gemini side has a
        // separate display-name field.
        return useOpenAiImageForFaceExpressions ? GetOpenAiImageModel() : GetGeminiImageDisplayName();
    }

    public string GetOpenAiImageModel()
    {
        if (!string.IsNullOrWhiteSpace(openAiImageModel)) return openAiImageModel.Trim();
        return "gpt-image-2.6-sunburst";
    }

    public string GetOpenAiImageQuality()
    {
        if (!string.IsNullOrWhiteSpace(openAiImageQuality)) return openAiImageQuality.Trim();
        return "medium";
    }

    public string GetOpenAiImageOutputFormat()
    {
        if (!string.IsNullOrWhiteSpace(openAiImageOutputFormat)) return openAiImageOutputFormat.Trim();
        return "png";
    }

    public string BuildGeminiGenerateContentUrl()
    {
        // The trimmed model ID is inserted into the path without escaping, and no key or query
        // string is added here.
        return $"https://generativelanguage.googleapis.com/v1beta/models/{GetGeminiImageModelId()}:generateContent";
    }

    public string BuildOpenAiImageEditUrl()
    {
        // openAiApiBaseUrl has no default, so a blank base leaves only the path. The path falls
        // back when blank and gains a leading slash if it lacks one.
        return TrimEndSlash(openAiApiBaseUrl) +
               EnsureLeadingSlash(string.IsNullOrWhiteSpace(openAiImageEditPath)
                   ? "/v1/images/edits"
                   : openAiImageEditPath);
    }

    public string BuildOpenAiImageGenerateUrl()
    {
        return TrimEndSlash(openAiApiBaseUrl) +
               EnsureLeadingSlash(string.IsNullOrWhiteSpace(openAiImageGeneratePath)
                   ? "/v1/images/generations"
                   : openAiImageGeneratePath);
    }

    /// <summary>
    /// Create URLs take no id; the blank-path fallback equals the field's initial value.
    /// </summary>
    public string BuildCreateUrl() =>
        TrimEndSlash(baseUrl) +
        EnsureLeadingSlash(string.IsNullOrWhiteSpace(createPath) ? "/openapi/v1/image-to-3d" : createPath);

    public string BuildStatusUrl(string id)
    {
        var tpl = string.IsNullOrWhiteSpace(statusPathTemplate)
            ? "/openapi/v1/image-to-3d/{id}"
            : statusPathTemplate;
        // The id is not URL-escaped. With the default template, id "abc" gives
        // "/openapi/v1/image-to-3d/abc". A null id removes the placeholder because string.Replace
        // treats null as empty, leaving a path that ends in a slash.
        string path = tpl.Replace("{id}", id);
        return TrimEndSlash(baseUrl) + EnsureLeadingSlash(path);
    }

    public string BuildCreateMultiImageUrl() =>
        TrimEndSlash(baseUrl) +
        EnsureLeadingSlash(string.IsNullOrWhiteSpace(createMultiImagePath)
            ? "/openapi/v1/multi-image-to-3d"
            : createMultiImagePath);

    public string BuildGetMultiImageUrl(string id)
    {
        var tpl = string.IsNullOrWhiteSpace(getMultiImagePathTemplate)
            ? "/openapi/v1/multi-image-to-3d/{id}"
            : getMultiImagePathTemplate;
        string path = tpl.Replace("{id}", id);
        return TrimEndSlash(baseUrl) + EnsureLeadingSlash(path);
    }

    public string BuildCreateImageToImageUrl() =>
        TrimEndSlash(baseUrl) +
        EnsureLeadingSlash(string.IsNullOrWhiteSpace(createImageToImagePath)
            ? "/openapi/v1/image-to-image"
            : createImageToImagePath);

    public string BuildGetImageToImageUrl(string id)
    {
        var tpl = string.IsNullOrWhiteSpace(getImageToImagePathTemplate)
            ? "/openapi/v1/image-to-image/{id}"
            : getImageToImagePathTemplate;
        string path = tpl.Replace("{id}", id);
        return TrimEndSlash(baseUrl) + EnsureLeadingSlash(path);
    }

    public string BuildCreateRiggingUrl() =>
        TrimEndSlash(baseUrl) +
        EnsureLeadingSlash(string.IsNullOrWhiteSpace(createRiggingPath)
            ? "/openapi/v1/rigging"
            : createRiggingPath);

    public string BuildGetRiggingUrl(string id)
    {
        var tpl = string.IsNullOrWhiteSpace(getRiggingPathTemplate)
            ? "/openapi/v1/rigging/{id}"
            : getRiggingPathTemplate;
        string path = tpl.Replace("{id}", id);
        return TrimEndSlash(baseUrl) + EnsureLeadingSlash(path);
    }

    public string BuildCreateAnimationUrl() =>
        TrimEndSlash(baseUrl) +
        EnsureLeadingSlash(string.IsNullOrWhiteSpace(createAnimationPath)
            ? "/openapi/v1/animations"
            : createAnimationPath);

    public string BuildGetAnimationUrl(string id)
    {
        var tpl = string.IsNullOrWhiteSpace(getAnimationPathTemplate)
            ? "/openapi/v1/animations/{id}"
            : getAnimationPathTemplate;
        string path = tpl.Replace("{id}", id);
        return TrimEndSlash(baseUrl) + EnsureLeadingSlash(path);
    }

    /// <summary>
    /// Strips every trailing slash, so a base "X//" becomes "X". Null or empty is returned
    /// unchanged, and a null base then concatenates as nothing.
    /// </summary>
    static string TrimEndSlash(string s) => string.IsNullOrEmpty(s) ? s : s.TrimEnd('/');

    static string EnsureLeadingSlash(string s)
    {
        // Reached for example by a template of just "{id}" with an empty id, which yields "/".
        if (string.IsNullOrEmpty(s)) return "/";
        // At most one slash is added and existing ones are kept, so "//x" stays doubled. For
        // normal input, base "X/" plus path "openapi/v1/rigging" gives "X/openapi/v1/rigging" with
        // one separator.
        return s.StartsWith("/") ? s : "/" + s;
    }
}
