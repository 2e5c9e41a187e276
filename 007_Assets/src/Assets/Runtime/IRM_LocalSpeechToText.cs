/*
 * Defines the local speech-to-text contract and its result type. Callers wait for readiness, then
 * pass PCM sample buffers and get back either the recognized text with its language or an error
 * message. RM_LocalSttResult can only be built through Success or Failure, and both turn null
 * strings into empty ones, so readers never see null.
 */
using System.Threading;
using Cysharp.Threading.Tasks;

/// <summary>
/// ローカル STT エンジンの契約。<see cref="RM_VtuberContextDriver"/> が発話単位の音声を渡して文字起こしする。
/// </summary>
public interface IRM_LocalSpeechToText
{
    /// <summary>推論可能（サーバーが動作中）なら true。</summary>
    bool IsReady { get; }

    /// <summary>準備（アセット取得・サーバー起動）の完了を待つ。準備できなければ false。</summary>
    UniTask<bool> WaitForReadyAsync(CancellationToken ct = default);

    /// <summary>PCM サンプル（-1..1）を文字起こしする。</summary>
    UniTask<RM_LocalSttResult> TranscribeAsync(float[] samples, int sampleRate, int channels, CancellationToken ct = default);
}

/// <summary>STT の結果。成功時は認識テキストと言語、失敗時は理由を持つ。</summary>
public sealed class RM_LocalSttResult
{
    /// <summary>
    /// A result from Failure keeps IsSuccess false, with Text and Language left empty.
    /// </summary>
    public bool IsSuccess { get; private set; }
    public string Text { get; private set; } = string.Empty;
    public string Language { get; private set; } = string.Empty;
    public string ErrorMessage { get; private set; } = string.Empty;

    public static RM_LocalSttResult Success(string text, string language)
    {
        return new RM_LocalSttResult { IsSuccess = true, Text = text ?? string.Empty, Language = language ?? string.Empty };
    }

    public static RM_LocalSttResult Failure(string errorMessage)
    {
        return new RM_LocalSttResult { ErrorMessage = errorMessage ?? string.Empty };
    }
}
