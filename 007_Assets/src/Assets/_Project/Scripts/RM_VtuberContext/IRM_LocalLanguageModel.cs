/*
 * Defines the contract for a local language model engine and the two result types it returns. Both
 * result types can only be built through their Success and Failure factories, because every setter
 * is private. A Failure result leaves IsSuccess false and keeps every payload field at its empty
 * default, so consumers never see null strings or lists.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;

/// <summary>
/// ローカル LLM エンジンの契約。発話テキストから表情キーと動画を選び、無言時に流してよい動画を分類する。
/// </summary>
public interface IRM_LocalLanguageModel
{
    /// <summary>推論可能（サーバーが動作中）なら true。</summary>
    bool IsReady { get; }

    /// <summary>準備（アセット取得・サーバー起動）の完了を待つ。準備できなければ false。</summary>
    UniTask<bool> WaitForReadyAsync(CancellationToken ct = default);

    /// <summary>最新の発話（と直近の発話の要約）から、適用する表情キーと再生する動画 ID を推論する。</summary>
    UniTask<RM_LocalLlmResult> InferVtuberContextAsync(string userText, string historySummary, CancellationToken ct = default);

    /// <summary>「ID: 用途」の一覧から、無言時に流してよい動画の ID を選ぶ。</summary>
    UniTask<RM_LocalLlmIdleVideoResult> ClassifyIdleVideosAsync(IReadOnlyList<(string id, string usage)> videos, CancellationToken ct = default);
}

/// <summary>表情・動画推論の結果。</summary>
public sealed class RM_LocalLlmResult
{
    /// <summary>
    /// False unless the result was built by Success.
    /// </summary>
    public bool IsSuccess { get; private set; }
    public string ExpressionKey { get; private set; } = string.Empty;
    public string Emotion { get; private set; } = string.Empty;
    public string Reason { get; private set; } = string.Empty;
    /// <summary>再生する動画の ID。選ばなかった時は空文字。</summary>
    public string VideoId { get; private set; } = string.Empty;
    public string ErrorMessage { get; private set; } = string.Empty;

    /// <summary>
    /// Null arguments are stored as empty strings, so consumers can compare values or use
    /// string.IsNullOrEmpty without null checks.
    /// </summary>
    public static RM_LocalLlmResult Success(string expressionKey, string emotion, string reason, string videoId)
    {
        return new RM_LocalLlmResult
        {
            IsSuccess = true,
            ExpressionKey = expressionKey ?? string.Empty,
            Emotion = emotion ?? string.Empty,
            Reason = reason ?? string.Empty,
            VideoId = videoId ?? string.Empty
        };
    }

    /// <summary>
    /// Only ErrorMessage is filled in; ExpressionKey, Emotion, Reason and VideoId stay empty.
    /// </summary>
    public static RM_LocalLlmResult Failure(string errorMessage)
    {
        return new RM_LocalLlmResult { ErrorMessage = errorMessage ?? string.Empty };
    }
}

/// <summary>無言時動画の分類結果。</summary>
public sealed class RM_LocalLlmIdleVideoResult
{
    public bool IsSuccess { get; private set; }
    /// <summary>無言時に流してよい動画の ID（分類に渡した順）。</summary>
    public IReadOnlyList<string> IdleVideoIds { get; private set; } = Array.Empty<string>();
    public string ErrorMessage { get; private set; } = string.Empty;

    /// <summary>
    /// A null list becomes an empty array, so IdleVideoIds is never null.
    /// </summary>
    public static RM_LocalLlmIdleVideoResult Success(IReadOnlyList<string> idleVideoIds)
    {
        return new RM_LocalLlmIdleVideoResult { IsSuccess = true, IdleVideoIds = idleVideoIds ?? Array.Empty<string>() };
    }

    /// <summary>
    /// Leaves IdleVideoIds as the empty array and IsSuccess false.
    /// </summary>
    public static RM_LocalLlmIdleVideoResult Failure(string errorMessage)
    {
        return new RM_LocalLlmIdleVideoResult { ErrorMessage = errorMessage ?? string.Empty };
    }
}
