/// <summary>
/// 発話区間の音声(16kHz モノラル)の一時点の写し。発話中は途中経過(IsFinal=false)、
/// 発話終了時に確定(IsFinal=true)として文字起こしへ渡す。
/// </summary>
public sealed class RM_SpeechSnapshot
{
    /// <summary>
    /// Stores the given samples array as is, without copying. Every property is read-only after
    /// construction.
    /// </summary>
    public RM_SpeechSnapshot(long utteranceId, long sequence, bool isFinal, float[] samples, double startedAt, double capturedAt)
    {
        UtteranceId = utteranceId;
        Sequence = sequence;
        IsFinal = isFinal;
        Samples = samples;
        StartedAt = startedAt;
        CapturedAt = capturedAt;
    }

    /// <summary>発話ごとに増える番号</summary>
    public long UtteranceId { get; }

    /// <summary>送出順の通し番号。発話をまたいで増え続ける</summary>
    public long Sequence { get; }

    /// <summary>
    /// True for the snapshot sent when the utterance ends, and false for partials taken while it
    /// continues.
    /// </summary>
    public bool IsFinal { get; }

    /// <summary>16kHz モノラルの音声(直近の音声窓)</summary>
    public float[] Samples { get; }

    /// <summary>発話が始まった時刻(realtimeSinceStartup)</summary>
    public double StartedAt { get; }

    /// <summary>この写しを取った時刻(realtimeSinceStartup)</summary>
    public double CapturedAt { get; }
}
