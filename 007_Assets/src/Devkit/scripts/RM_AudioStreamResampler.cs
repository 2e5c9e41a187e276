/*
 * Linearly resamples a mono stream one chunk at a time. The fractional read position and the
 * chunk's last sample carry over between Process calls, so the next chunk continues seamlessly.
 * When downsampling, each output is the mean of the input samples within half a step on either
 * side, rather than one interpolated point.
 */
using System;

/// <summary>
/// 連続したモノラル音声をチャンクごとに別のサンプリングレートへ変換する。
/// チャンクの境目をまたいで位置と直前サンプルを引き継ぐので、細切れに渡しても連続した出力になる。
/// 線形補間。縮小時は1出力サンプル分の区間の平均を取り、折り返し雑音を抑える。
/// </summary>
public sealed class RM_AudioStreamResampler
{
    /// <summary>
    /// Input samples advanced per output sample; going from 48000 to 16000 gives 3.0.
    /// </summary>
    private readonly double _step;

    // 次の出力サンプルの入力上の位置。-1 は前チャンク末尾のサンプル(_previous)を指す
    private double _position;
    private float _previous;

    public RM_AudioStreamResampler(int inputSampleRate, int outputSampleRate)
    {
        InputSampleRate = inputSampleRate;
        _step = (double)inputSampleRate / outputSampleRate;
    }

    public int InputSampleRate { get; }

    public void Reset()
    {
        _position = 0.0;
        _previous = 0f;
    }

    /// <summary>input の先頭 count サンプルを変換して output へ書き、書いた数を返す。output は足りなければ作り直す</summary>
    public int Process(float[] input, int count, ref float[] output)
    {
        if (count <= 0)
        {
            return 0;
        }

        // An upper bound on this chunk's outputs, plus one spare. With _step 3, count 480 and
        // _position 0, it is ceil(480/3)+1 = 161.
        var capacity = (int)Math.Ceiling((count - _position) / _step) + 1;
        if (output == null || output.Length < capacity)
        {
            output = new float[capacity];
        }

        // When the rates are equal the chunk is copied straight through, and _position and
        // _previous stay untouched.
        if (_step == 1.0)
        {
            Array.Copy(input, output, count);
            return count;
        }

        var written = 0;
        var halfSpan = _step > 1.0 ? _step * 0.5 : 0.0;
        // The loop stops before index+1 would pass count-1, so interpolation never reads outside
        // the chunk; the remaining fraction waits for the next chunk.
        while (_position < count - 1)
        {
            output[written++] = halfSpan > 0.0
                ? Average(input, count, _position - halfSpan, _position + halfSpan)
                : Sample(input, _position);
            _position += _step;
        }

        // Rebases the position onto the next chunk, which always leaves it at -1 or above. For
        // example, 479.5 after a 480-sample chunk becomes -0.5, halfway between _previous and the
        // next chunk's first sample.
        _position -= count;
        _previous = input[count - 1];
        return written;
    }

    // 位置 -1 は前チャンク末尾
    private float At(float[] input, int index)
    {
        return index < 0 ? _previous : input[index];
    }

    private float Sample(float[] input, double position)
    {
        var index = (int)Math.Floor(position);
        var frac = (float)(position - index);
        return At(input, index) + (At(input, index + 1) - At(input, index)) * frac;
    }

    private float Average(float[] input, int count, double from, double to)
    {
        // Averages the whole-sample indices within [from, to], clipped to -1 (the carried sample)
        // and to the chunk's last index. If the span holds no whole index, it interpolates at its
        // start instead.
        var first = Math.Max(-1, (int)Math.Ceiling(from));
        var last = Math.Min(count - 1, (int)Math.Floor(to));
        if (last < first)
        {
            return Sample(input, Math.Max(-1.0, from));
        }

        var sum = 0f;
        for (var i = first; i <= last; i++)
        {
            sum += At(input, i);
        }

        return sum / (last - first + 1);
    }
}
