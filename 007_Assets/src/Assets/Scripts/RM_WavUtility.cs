/*
 * Converts an in-memory WAV byte array into a Unity AudioClip. TryCreateAudioClip rejects input
 * under 44 bytes, then builds a WavReader over the bytes. The reader parses the RIFF header into a
 * WavFormat and decodes the data chunk into interleaved floats. Those floats fill a non-streaming
 * clip. Every failure path returns false with a message in errorMessage, including exceptions
 * thrown anywhere in the conversion.
 */
using System;
using UnityEngine;

// WAV バイト列を AudioClip へ変換してメモリ上で再生するユーティリティ。
// 対応フォーマットは PCM 16bit / float 32bit。
public static class RM_WavUtility
{
    /// <summary>
    /// WAV バイト列から AudioClip を生成する。
    /// clipName は呼び出し側から渡し、用途ごとに名前を切り替えられるようにする。
    /// 戻り値 false のときは errorMessage にユーザー向けメッセージが入る。
    /// </summary>
    public static bool TryCreateAudioClip(byte[] wavBytes, string clipName, out AudioClip audioClip, out string errorMessage)
    {
        audioClip = null;
        errorMessage = string.Empty;

        // 44 bytes is the smallest canonical header: a 12-byte RIFF/WAVE preamble, a 24-byte fmt
        // chunk with its 8-byte chunk header, and an 8-byte data chunk header.
        if (wavBytes == null || wavBytes.Length < 44)
        {
            errorMessage = RM_Loc.T("WAV バイト列が短すぎます。");
            return false;
        }

        try
        {
            var reader = new WavReader(wavBytes);
            // errorMessage is filled by the reader, so a header failure returns its specific
            // message unchanged.
            if (!reader.TryReadHeader(out var format, out errorMessage))
            {
                return false;
            }

            var samples = reader.ReadSamples(format, out errorMessage);
            // A null result means an unsupported format, whose message ReadSamples has set. An
            // empty array means the data chunk held less than one full frame, and errorMessage is
            // then left empty.
            if (samples == null || samples.Length == 0)
            {
                return false;
            }

            // AudioClip.Create takes samples per channel, not the interleaved total. For example,
            // 48000 interleaved stereo values give 24000 frames.
            var lengthSamples = samples.Length / format.channels;
            audioClip = AudioClip.Create(
                string.IsNullOrWhiteSpace(clipName) ? "IrodoriTts" : clipName,
                lengthSamples,
                format.channels,
                format.sampleRate,
                false
            );
            // The samples are interleaved by channel, which is the layout SetData expects when
            // writing from offset 0.
            audioClip.SetData(samples, 0);
            return true;
        }
        catch (Exception error)
        {
            // Any exception, including one from AudioClip.Create or a BitConverter read past the
            // buffer, is reported as a failure instead of propagating.
            errorMessage = RM_Loc.T("WAV の AudioClip 化に失敗しました: {0}", error.Message);
            return false;
        }
    }

    /// <summary>
    /// An immutable snapshot of the fmt fields plus the byte range of the sample data.
    /// TryReadHeader produces it and ReadSamples consumes it.
    /// </summary>
    private readonly struct WavFormat
    {
        public readonly ushort audioFormat;
        public readonly int channels;
        public readonly int sampleRate;
        public readonly ushort bitsPerSample;
        /// <summary>
        /// dataOffset is the index in the whole byte array where samples begin. dataSize is the
        /// byte count that may be read from there.
        /// </summary>
        public readonly int dataOffset;
        public readonly int dataSize;

        public WavFormat(ushort audioFormat, int channels, int sampleRate, ushort bitsPerSample, int dataOffset, int dataSize)
        {
            this.audioFormat = audioFormat;
            this.channels = channels;
            this.sampleRate = sampleRate;
            this.bitsPerSample = bitsPerSample;
            this.dataOffset = dataOffset;
            this.dataSize = dataSize;
        }
    }

    private sealed class WavReader
    {
        private readonly byte[] _bytes;

        public WavReader(byte[] bytes)
        {
            _bytes = bytes;
        }

        public bool TryReadHeader(out WavFormat format, out string errorMessage)
        {
            format = default;
            errorMessage = string.Empty;

            // RIFF files carry the four-byte size at offset 4 between the two tags, so only
            // offsets 0 and 8 are compared.
            if (ReadAscii(0, 4) != "RIFF" || ReadAscii(8, 4) != "WAVE")
            {
                errorMessage = RM_Loc.T("RIFF/WAVE ヘッダではありません。");
                return false;
            }

            var offset = 12;
            var hasFormat = false;
            var hasData = false;
            ushort audioFormat = 0;
            ushort channels = 0;
            var sampleRate = 0;
            ushort bitsPerSample = 0;
            var dataOffset = 0;
            var dataSize = 0;

            // The loop walks chunks in file order and skips unknown ones such as LIST. It stops
            // when fewer than 8 bytes remain for a chunk header.
            while (offset + 8 <= _bytes.Length)
            {
                var chunkId = ReadAscii(offset, 4);
                var chunkSize = BitConverter.ToInt32(_bytes, offset + 4);
                var valueOffset = offset + 8;
                var available = _bytes.Length - valueOffset;

                // A chunk that claims more bytes than remain is rejected, except for data, which
                // is truncated to the bytes actually present.
                if (chunkSize < 0 || chunkSize > available)
                {
                    // data chunk が末尾で size を更新していないケースがあるので、残りを読む。
                    if (chunkId == "data" && available > 0)
                    {
                        dataOffset = valueOffset;
                        dataSize = available;
                        hasData = true;
                        break;
                    }

                    errorMessage = RM_Loc.T("WAV chunk の長さが不正です: chunk={0}, offset={1}, size={2}, available={3}", chunkId, offset, chunkSize, available);
                    return false;
                }

                if (chunkId == "fmt ")
                {
                    // Only the first 16 bytes of fmt are read: format tag, channels, sample rate,
                    // then bitsPerSample at byte 14. Byte rate and block align at bytes 8 to 13
                    // are skipped.
                    if (chunkSize < 16)
                    {
                        errorMessage = RM_Loc.T("fmt chunk が短すぎます。");
                        return false;
                    }

                    audioFormat = BitConverter.ToUInt16(_bytes, valueOffset);
                    channels = BitConverter.ToUInt16(_bytes, valueOffset + 2);
                    sampleRate = BitConverter.ToInt32(_bytes, valueOffset + 4);
                    bitsPerSample = BitConverter.ToUInt16(_bytes, valueOffset + 14);
                    hasFormat = true;
                }
                else if (chunkId == "data")
                {
                    dataOffset = valueOffset;
                    dataSize = chunkSize;
                    hasData = true;
                    // If data appears before fmt, scanning continues so a later fmt chunk can
                    // still be found.
                    if (hasFormat)
                    {
                        break;
                    }
                }

                // RIFF chunks are padded to even length. A 17-byte chunk therefore advances the
                // offset by 8 + 18 bytes.
                offset = valueOffset + chunkSize + (chunkSize % 2);
            }

            if (!hasFormat)
            {
                errorMessage = RM_Loc.T("fmt chunk が見つかりません。");
                return false;
            }

            if (!hasData)
            {
                errorMessage = RM_Loc.T("data chunk が見つかりません。");
                return false;
            }

            if (channels <= 0 || sampleRate <= 0)
            {
                errorMessage = RM_Loc.T("WAV フォーマット値が不正です。");
                return false;
            }

            // Format tag 1 is integer PCM and 3 is IEEE float. Each is accepted only at one bit
            // depth below.
            if (audioFormat != 1 && audioFormat != 3)
            {
                errorMessage = RM_Loc.T("未対応の WAV format です: {0}", audioFormat);
                return false;
            }

            if (audioFormat == 1 && bitsPerSample != 16)
            {
                errorMessage = RM_Loc.T("PCM は 16bit のみ対応しています: {0}", bitsPerSample);
                return false;
            }

            if (audioFormat == 3 && bitsPerSample != 32)
            {
                errorMessage = RM_Loc.T("IEEE float は 32bit のみ対応しています: {0}", bitsPerSample);
                return false;
            }

            format = new WavFormat(audioFormat, channels, sampleRate, bitsPerSample, dataOffset, dataSize);
            return true;
        }

        public float[] ReadSamples(WavFormat format, out string errorMessage)
        {
            errorMessage = string.Empty;

            if (format.audioFormat == 1)
            {
                var bytesPerSample = format.bitsPerSample / 8;
                var sampleCount = format.dataSize / bytesPerSample;
                // Trailing samples that do not complete a frame are dropped. For example, 10 bytes
                // of 16-bit stereo give 5 samples, trimmed to 4.
                sampleCount -= sampleCount % format.channels;
                var samples = new float[sampleCount];
                var readOffset = format.dataOffset;
                for (var i = 0; i < sampleCount; i++)
                {
                    var value = BitConverter.ToInt16(_bytes, readOffset);
                    // Dividing by 32768 maps -32768 to exactly -1 and 32767 to just under 1.
                    samples[i] = Mathf.Clamp(value / 32768f, -1f, 1f);
                    readOffset += bytesPerSample;
                }
                return samples;
            }

            if (format.audioFormat == 3)
            {
                // Float data is copied unscaled, so values outside -1..1 pass through as stored.
                var sampleCount = format.dataSize / 4;
                sampleCount -= sampleCount % format.channels;
                var samples = new float[sampleCount];
                var readOffset = format.dataOffset;
                for (var i = 0; i < sampleCount; i++)
                {
                    samples[i] = BitConverter.ToSingle(_bytes, readOffset);
                    readOffset += 4;
                }
                return samples;
            }

            errorMessage = RM_Loc.T("未対応の WAV format です: {0}", format.audioFormat);
            return null;
        }

        /// <summary>
        /// Reads a fixed-length tag such as a chunk ID as ASCII text for comparison.
        /// </summary>
        private string ReadAscii(int offset, int length)
        {
            return System.Text.Encoding.ASCII.GetString(_bytes, offset, length);
        }
    }
}
