/*
 * Splits a 16 kHz mono stream into utterances, using a voiced flag the caller supplies for each
 * chunk. Push starts an utterance on the first voiced chunk and raises SpeechStarted, then appends
 * audio to a ring that keeps only the most recent maxDurationSeconds. Once enough audio has
 * arrived, it raises SnapshotReady with partial copies at a fixed interval. The utterance ends
 * after endSilenceSeconds without a voiced chunk. A final snapshot is sent only if the speech is
 * long enough and voiced enough; otherwise the utterance ends with no event. All timing comes from
 * the now argument, and events are raised inside Push.
 */
using System;

/// <summary>
/// 16kHz モノラルの音声を発話区間ごとに溜める音声窓。
/// 有声フレームで発話を開始し、一定間隔で途中経過を、無音が続いたら確定の写しを配る。
/// 短すぎる発話・有声フレームの割合が低い発話はノイズとして捨てる。
/// </summary>
public sealed class RM_RealtimeSpeechWindow
{
    private const int SampleRate = 16000;

    private readonly double _partialIntervalSeconds;
    private readonly double _firstPartialSeconds;
    private readonly double _endSilenceSeconds;
    private readonly double _minDurationSeconds;
    private readonly float _minVoicedRatio;

    // 直近 maxDurationSeconds 分だけを保持するリング
    private readonly float[] _ring;
    private int _write;
    private int _count;

    private long _utteranceSamples;
    private long _voicedSamples;
    /// <summary>
    /// The utterance length at the end of the last voiced chunk. Trailing silence after that point
    /// does not count toward the minimum length or the voiced ratio.
    /// </summary>
    private long _samplesUntilLastVoiced;
    private double _startedAt;
    private double _lastVoicedAt;
    private double _lastPartialAt;
    private long _lastUtteranceId;
    private long _lastSequence;

    public event Action<long> SpeechStarted;
    public event Action<RM_SpeechSnapshot> SnapshotReady;

    public RM_RealtimeSpeechWindow(
        float maxDurationSeconds,
        float partialIntervalSeconds,
        float firstPartialSeconds,
        float endSilenceSeconds,
        float minDurationSeconds,
        float minVoicedRatio)
    {
        // Ring capacity in samples, never below one; 30 s gives 480000. Older audio is
        // overwritten, so snapshots of a long utterance hold only its tail.
        _ring = new float[Math.Max(1, (int)(maxDurationSeconds * SampleRate))];
        _partialIntervalSeconds = partialIntervalSeconds;
        _firstPartialSeconds = firstPartialSeconds;
        _endSilenceSeconds = endSilenceSeconds;
        _minDurationSeconds = minDurationSeconds;
        _minVoicedRatio = minVoicedRatio;
    }

    public bool IsActive { get; private set; }

    public long UtteranceId { get; private set; }

    /// <summary>発話中の音声窓の長さ(秒)。発話していなければ 0</summary>
    public double DurationSeconds => IsActive ? (double)_count / SampleRate : 0.0;

    /// <summary>発話途中の音声を捨てる。発話番号と通し番号は引き継ぐ</summary>
    public void Reset()
    {
        // No event is raised. The next voiced Push starts a fresh utterance with a new id.
        IsActive = false;
        _write = 0;
        _count = 0;
    }

    public void Push(float[] samples, int count, bool voiced, double now)
    {
        if (!IsActive)
        {
            if (!voiced)
            {
                return;
            }

            IsActive = true;
            UtteranceId = ++_lastUtteranceId;
            _write = 0;
            _count = 0;
            _utteranceSamples = 0;
            _voicedSamples = 0;
            _samplesUntilLastVoiced = 0;
            _startedAt = now;
            // Negative infinity means the first partial is limited only by length and voiced
            // ratio, not by the interval.
            _lastPartialAt = double.NegativeInfinity;
            SpeechStarted?.Invoke(UtteranceId);
        }

        Append(samples, count);
        _utteranceSamples += count;
        if (voiced)
        {
            _voicedSamples += count;
            _samplesUntilLastVoiced = _utteranceSamples;
            _lastVoicedAt = now;
        }

        // Checked on every Push. The unvoiced chunk that ends the utterance has already been
        // appended, so it is part of the final snapshot.
        if (now - _lastVoicedAt >= _endSilenceSeconds)
        {
            // 無音が続いたので発話終了。最低長と有声率を満たすものだけ確定として配る
            IsActive = false;
            // For example, a minimum of 0.5 s needs at least 8000 samples up to the last voiced
            // chunk.
            if (_samplesUntilLastVoiced >= _minDurationSeconds * SampleRate && IsVoicedEnough())
            {
                Emit(isFinal: true, now);
            }

            return;
        }

        // The first-partial threshold counts every appended sample, trailing silence included.
        if (_utteranceSamples >= _firstPartialSeconds * SampleRate &&
            now - _lastPartialAt >= _partialIntervalSeconds &&
            IsVoicedEnough())
        {
            _lastPartialAt = now;
            Emit(isFinal: false, now);
        }
    }

    private bool IsVoicedEnough()
    {
        // The ratio of voiced samples to samples up to the last voiced one; 6400 of 8000 gives
        // 0.8. With zero samples the result is false, which avoids dividing by zero.
        return _samplesUntilLastVoiced > 0 && (double)_voicedSamples / _samplesUntilLastVoiced >= _minVoicedRatio;
    }

    private void Append(float[] samples, int count)
    {
        for (var i = 0; i < count; i++)
        {
            _ring[_write] = samples[i];
            _write = (_write + 1) % _ring.Length;
        }

        // _count stops at capacity. Once the ring is full, _write points at the oldest sample.
        _count = Math.Min(_ring.Length, _count + count);
    }

    private void Emit(bool isFinal, double now)
    {
        // リングの古い順に並べ直して写しを作る
        var copy = new float[_count];
        // The oldest sample sits _count slots behind _write, and the copy splits in two when that
        // range wraps past the end of the ring. With length 10, _write 3 and _count 10: start 3,
        // seven samples from index 3, then three from index 0.
        var start = (_write - _count + _ring.Length) % _ring.Length;
        var firstPart = Math.Min(_count, _ring.Length - start);
        Array.Copy(_ring, start, copy, 0, firstPart);
        Array.Copy(_ring, 0, copy, firstPart, _count - firstPart);
        // The sequence number increases on every snapshot, whichever utterance it belongs to.
        SnapshotReady?.Invoke(new RM_SpeechSnapshot(UtteranceId, ++_lastSequence, isFinal, copy, _startedAt, now));
    }
}
