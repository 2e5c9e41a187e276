/*
 * Encodes an RGBA buffer into a baseline JPEG byte array in managed code. EncodeRgba scales the
 * two quantization tables by quality, writes every header segment, then walks the image in 16x16
 * MCUs. LoadMcu converts pixels to level-shifted YCbCr. EncodeBlock runs ForwardDct, quantization
 * and Huffman coding on four 8x8 luma blocks and two averaged chroma blocks, and BitWriter packs
 * the bits with byte stuffing. DC values are coded as differences from the previous block of the
 * same component, so blocks must be encoded in exactly this order. Each call allocates its own
 * buffers and writer, and the static tables are only read after they are built.
 */
using System;
using System.IO;

/// <summary>
/// OBS 配信用のベースライン JPEG エンコーダ (JFIF, YCbCr 4:2:0, IJG 量子化テーブル, Annex K 標準ハフマン)。
/// ワーカースレッドから呼ばれるため Unity API は使わない。
/// </summary>
public static class RM_BaselineJpegEncoder
{
    /// <summary>
    /// Maps each position in coefficient transmission order to its row-major index in the 8x8
    /// block. It is used both when emitting AC coefficients and when writing the quantization
    /// tables.
    /// </summary>
    static readonly byte[] ZigZag =
    {
        0, 1, 8, 16, 9, 2, 3, 10, 17, 24, 32, 25, 18, 11, 4, 5,
        12, 19, 26, 33, 40, 48, 41, 34, 27, 20, 13, 6, 7, 14, 21, 28,
        35, 42, 49, 56, 57, 50, 43, 36, 29, 22, 15, 23, 30, 37, 44, 51,
        58, 59, 52, 45, 38, 31, 39, 46, 53, 60, 61, 54, 47, 55, 62, 63,
    };

    /// <summary>
    /// Row-major base table that ScaleQuantTable scales on each call; quality 50 keeps it
    /// unchanged.
    /// </summary>
    static readonly byte[] LumaQuant =
    {
        16, 11, 10, 16, 24, 40, 51, 61,
        12, 12, 14, 19, 26, 58, 60, 55,
        14, 13, 16, 24, 40, 57, 69, 56,
        14, 17, 22, 29, 51, 87, 80, 62,
        18, 22, 37, 56, 68, 109, 103, 77,
        24, 35, 55, 64, 81, 104, 113, 92,
        49, 64, 78, 87, 103, 121, 120, 101,
        72, 92, 95, 98, 112, 100, 103, 99,
    };

    static readonly byte[] ChromaQuant =
    {
        17, 18, 24, 47, 99, 99, 99, 99,
        18, 21, 26, 66, 99, 99, 99, 99,
        24, 26, 56, 99, 99, 99, 99, 99,
        47, 66, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
        99, 99, 99, 99, 99, 99, 99, 99,
    };

    /// <summary>
    /// Symbols are the bit sizes 0 to 11. WriteCoefficient passes runBits 0 for DC, so the size
    /// alone is the DC symbol.
    /// </summary>
    static readonly byte[] DcSymbols = { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 };

    static readonly HuffmanTable DcLuma = new HuffmanTable(
        new byte[] { 0, 1, 5, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0, 0, 0 }, DcSymbols);

    static readonly HuffmanTable DcChroma = new HuffmanTable(
        new byte[] { 0, 3, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0, 0, 0, 0, 0 }, DcSymbols);

    static readonly HuffmanTable AcLuma = new HuffmanTable(
        new byte[] { 0, 2, 1, 3, 3, 2, 4, 3, 5, 5, 4, 4, 0, 0, 1, 0x7d },
        new byte[]
        {
            0x01, 0x02, 0x03, 0x00, 0x04, 0x11, 0x05, 0x12, 0x21, 0x31, 0x41, 0x06, 0x13, 0x51, 0x61, 0x07,
            0x22, 0x71, 0x14, 0x32, 0x81, 0x91, 0xa1, 0x08, 0x23, 0x42, 0xb1, 0xc1, 0x15, 0x52, 0xd1, 0xf0,
            0x24, 0x33, 0x62, 0x72, 0x82, 0x09, 0x0a, 0x16, 0x17, 0x18, 0x19, 0x1a, 0x25, 0x26, 0x27, 0x28,
            0x29, 0x2a, 0x34, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48, 0x49,
            0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68, 0x69,
            0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x83, 0x84, 0x85, 0x86, 0x87, 0x88, 0x89,
            0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5, 0xa6, 0xa7,
            0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3, 0xc4, 0xc5,
            0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda, 0xe1, 0xe2,
            0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf1, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
            0xf9, 0xfa,
        });

    static readonly HuffmanTable AcChroma = new HuffmanTable(
        new byte[] { 0, 2, 1, 2, 4, 4, 3, 4, 7, 5, 4, 4, 0, 1, 2, 0x77 },
        new byte[]
        {
            0x00, 0x01, 0x02, 0x03, 0x11, 0x04, 0x05, 0x21, 0x31, 0x06, 0x12, 0x41, 0x51, 0x07, 0x61, 0x71,
            0x13, 0x22, 0x32, 0x81, 0x08, 0x14, 0x42, 0x91, 0xa1, 0xb1, 0xc1, 0x09, 0x23, 0x33, 0x52, 0xf0,
            0x15, 0x62, 0x72, 0xd1, 0x0a, 0x16, 0x24, 0x34, 0xe1, 0x25, 0xf1, 0x17, 0x18, 0x19, 0x1a, 0x26,
            0x27, 0x28, 0x29, 0x2a, 0x35, 0x36, 0x37, 0x38, 0x39, 0x3a, 0x43, 0x44, 0x45, 0x46, 0x47, 0x48,
            0x49, 0x4a, 0x53, 0x54, 0x55, 0x56, 0x57, 0x58, 0x59, 0x5a, 0x63, 0x64, 0x65, 0x66, 0x67, 0x68,
            0x69, 0x6a, 0x73, 0x74, 0x75, 0x76, 0x77, 0x78, 0x79, 0x7a, 0x82, 0x83, 0x84, 0x85, 0x86, 0x87,
            0x88, 0x89, 0x8a, 0x92, 0x93, 0x94, 0x95, 0x96, 0x97, 0x98, 0x99, 0x9a, 0xa2, 0xa3, 0xa4, 0xa5,
            0xa6, 0xa7, 0xa8, 0xa9, 0xaa, 0xb2, 0xb3, 0xb4, 0xb5, 0xb6, 0xb7, 0xb8, 0xb9, 0xba, 0xc2, 0xc3,
            0xc4, 0xc5, 0xc6, 0xc7, 0xc8, 0xc9, 0xca, 0xd2, 0xd3, 0xd4, 0xd5, 0xd6, 0xd7, 0xd8, 0xd9, 0xda,
            0xe2, 0xe3, 0xe4, 0xe5, 0xe6, 0xe7, 0xe8, 0xe9, 0xea, 0xf2, 0xf3, 0xf4, 0xf5, 0xf6, 0xf7, 0xf8,
            0xf9, 0xfa,
        });

    // SOI + APP0 (JFIF 1.01, 縦横比 1:1, サムネイルなし)
    static readonly byte[] JfifHeader =
    {
        0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x10, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0x00,
        0x01, 0x01, 0x00, 0x00, 0x01, 0x00, 0x01, 0x00, 0x00,
    };

    // SOF0 の成分: Y は 2x2 でテーブル 0、Cb/Cr は 1x1 でテーブル 1 (4:2:0)
    static readonly byte[] FrameComponents = { 1, 0x22, 0, 2, 0x11, 1, 3, 0x11, 1 };

    // SOS: Y はテーブル 0、Cb/Cr はテーブル 1、スペクトル 0..63
    static readonly byte[] ScanHeader =
    {
        0xFF, 0xDA, 0x00, 0x0C, 0x03, 0x01, 0x00, 0x02, 0x11, 0x03, 0x11, 0x00, 0x3F, 0x00,
    };

    // 正規直交 8 点 DCT の係数 (行 u, 列 x)
    static readonly float[] Cosines = BuildCosines();

    /// <summary>
    /// Builds canonical Huffman codes from a count list (how many codes of each length 1..16) and
    /// the symbols in code order. Codes within one length are consecutive, and moving to the next
    /// length shifts the counter left one bit. For example, counts with one length-2 code and two
    /// length-3 codes give 00, then 010 and 011. Codes and Lengths are indexed by symbol value, so
    /// a symbol absent from the list keeps length 0.
    /// </summary>
    sealed class HuffmanTable
    {
        public readonly byte[] Counts;
        public readonly byte[] Symbols;
        public readonly int[] Codes = new int[256];
        public readonly int[] Lengths = new int[256];

        public HuffmanTable(byte[] counts, byte[] symbols)
        {
            Counts = counts;
            Symbols = symbols;
            int code = 0;
            int next = 0;
            for (int length = 1; length <= 16; length++)
            {
                for (int index = 0; index < counts[length - 1]; index++)
                {
                    Codes[symbols[next]] = code++;
                    Lengths[symbols[next]] = length;
                    next++;
                }
                code <<= 1;
            }
        }
    }

    /// <summary>
    /// Packs bit fields most significant bit first into the stream and keeps fewer than eight
    /// pending bits in _buffer between calls.
    /// </summary>
    sealed class BitWriter
    {
        readonly MemoryStream _stream;
        int _buffer;
        int _count;

        public BitWriter(MemoryStream stream)
        {
            _stream = stream;
        }

        public void Write(int bits, int length)
        {
            // Masks bits to length first, so the negative values passed by WriteCoefficient
            // contribute only their low bits.
            _buffer = (_buffer << length) | (bits & ((1 << length) - 1));
            _count += length;
            while (_count >= 8)
            {
                _count -= 8;
                byte value = (byte)(_buffer >> _count);
                _stream.WriteByte(value);
                // A 0xFF byte inside entropy-coded data is followed by a stuffed 0x00 so decoders
                // do not read it as a marker.
                if (value == 0xFF) _stream.WriteByte(0x00);
            }
            // Clears the bits already written, so the buffer holds only the pending count.
            _buffer &= (1 << _count) - 1;
        }

        // 最後のバイトの残りビットは 1 で埋める
        public void Flush()
        {
            // Write masks 0xFF to the needed length; with 3 bits pending, 5 one bits are added.
            if (_count > 0) Write(0xFF, 8 - _count);
        }
    }

    /// <summary>
    /// RGBA (1 画素 4 バイト, 上の行から) を JPEG にする。rgba が null なら黒一色。
    /// flipY は下の行から並んだ読み戻し用。isStopping が true を返したら null を返す。
    /// </summary>
    public static byte[] EncodeRgba(byte[] rgba, int width, int height, int quality, bool flipY, Func<bool> isStopping)
    {
        byte[] lumaTable = ScaleQuantTable(LumaQuant, quality);
        byte[] chromaTable = ScaleQuantTable(ChromaQuant, quality);
        // The initial capacity is only a size guess; MemoryStream grows as needed.
        MemoryStream stream = new MemoryStream(1024 + width * height / 4);
        WriteHeaders(stream, width, height, lumaTable, chromaTable);

        BitWriter writer = new BitWriter(stream);
        float[] y = new float[256];
        float[] cb = new float[256];
        float[] cr = new float[256];
        float[] block = new float[64];
        float[] temp = new float[64];
        // DC predictors start at 0 and carry across all MCUs, one per component, because no
        // restart markers are written.
        int previousY = 0;
        int previousCb = 0;
        int previousCr = 0;
        for (int top = 0; top < height; top += 16)
        {
            // Cancellation is checked once per MCU row, that is every 16 pixel rows; a stop
            // discards all output so far.
            if (isStopping != null && isStopping()) return null;
            // Width and height need not be multiples of 16, because LoadMcu repeats edge pixels to
            // fill partial MCUs.
            for (int left = 0; left < width; left += 16)
            {
                LoadMcu(rgba, width, height, flipY, left, top, y, cb, cr);
                for (int index = 0; index < 4; index++)
                {
                    // Luma blocks go top-left, top-right, bottom-left, bottom-right. Index 3 gives
                    // offset 128 + 8 = 136, which is row 8, column 8 of the 16-wide plane.
                    int offset = (index >> 1) * 128 + (index & 1) * 8;
                    for (int row = 0; row < 8; row++)
                        Array.Copy(y, offset + row * 16, block, row * 8, 8);
                    previousY = EncodeBlock(writer, block, temp, lumaTable, previousY, DcLuma, AcLuma);
                }
                // Cb and then Cr follow the four luma blocks, in the component order the frame and
                // scan headers declare.
                Subsample(cb, block);
                previousCb = EncodeBlock(writer, block, temp, chromaTable, previousCb, DcChroma, AcChroma);
                Subsample(cr, block);
                previousCr = EncodeBlock(writer, block, temp, chromaTable, previousCr, DcChroma, AcChroma);
            }
        }
        // Flush pads the last byte so the end-of-image marker that follows starts byte-aligned and
        // is written without stuffing.
        writer.Flush();
        stream.WriteByte(0xFF);
        stream.WriteByte(0xD9);
        return stream.ToArray();
    }

    /// <summary>
    /// Scales row u by sqrt(1/8) for u = 0 and by 1/2 otherwise, so each row is orthonormal and
    /// ForwardDct needs no further normalization.
    /// </summary>
    static float[] BuildCosines()
    {
        float[] cosines = new float[64];
        for (int u = 0; u < 8; u++)
        {
            double scale = u == 0 ? Math.Sqrt(0.125) : 0.5;
            for (int x = 0; x < 8; x++)
                cosines[u * 8 + x] = (float)(scale * Math.Cos((2 * x + 1) * u * Math.PI / 16));
        }
        return cosines;
    }

    // IJG と同じ品質スケーリング (50 で標準テーブル)
    static byte[] ScaleQuantTable(byte[] baseTable, int quality)
    {
        // Quality is clamped to 1..100 first, which also prevents a division by zero below.
        quality = Math.Max(1, Math.Min(100, quality));
        // Quality 80 gives scale 40, so a base entry of 16 becomes (640+50)/100 = 6. Quality 25
        // gives scale 200 and an entry of 32. Results are clamped to 1..255 so each entry fits one
        // byte.
        int scale = quality < 50 ? 5000 / quality : 200 - quality * 2;
        byte[] table = new byte[64];
        for (int index = 0; index < 64; index++)
            table[index] = (byte)Math.Max(1, Math.Min(255, (baseTable[index] * scale + 50) / 100));
        return table;
    }

    static void WriteHeaders(MemoryStream stream, int width, int height, byte[] lumaTable, byte[] chromaTable)
    {
        stream.Write(JfifHeader, 0, JfifHeader.Length);

        // Segment lengths count their own two bytes. DQT is 2 plus two tables of one id byte and
        // 64 entries. SOF0 is 17: 2 plus precision, height, width and count, plus three 3-byte
        // components. DHT is 2 plus, for each table, one class/id byte, 16 counts and its symbols.
        WriteSegmentStart(stream, 0xDB, 2 + 2 * 65);
        WriteQuantTable(stream, 0, lumaTable);
        WriteQuantTable(stream, 1, chromaTable);

        WriteSegmentStart(stream, 0xC0, 17);
        stream.WriteByte(8);
        // SOF0 stores height before width.
        WriteWord(stream, height);
        WriteWord(stream, width);
        stream.WriteByte(3);
        stream.Write(FrameComponents, 0, FrameComponents.Length);

        WriteSegmentStart(stream, 0xC4, 2 + 4 * 17 + 2 * DcSymbols.Length + AcLuma.Symbols.Length + AcChroma.Symbols.Length);
        // In the class/id byte, the high nibble is 0 for DC or 1 for AC, and the low nibble is the
        // table id that the frame and scan headers refer to.
        WriteHuffmanTable(stream, 0x00, DcLuma);
        WriteHuffmanTable(stream, 0x10, AcLuma);
        WriteHuffmanTable(stream, 0x01, DcChroma);
        WriteHuffmanTable(stream, 0x11, AcChroma);

        stream.Write(ScanHeader, 0, ScanHeader.Length);
    }

    static void WriteSegmentStart(MemoryStream stream, byte marker, int length)
    {
        stream.WriteByte(0xFF);
        stream.WriteByte(marker);
        WriteWord(stream, length);
    }

    static void WriteWord(MemoryStream stream, int value)
    {
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    static void WriteQuantTable(MemoryStream stream, byte id, byte[] table)
    {
        stream.WriteByte(id);
        for (int index = 0; index < 64; index++)
            stream.WriteByte(table[ZigZag[index]]);
    }

    static void WriteHuffmanTable(MemoryStream stream, byte classAndId, HuffmanTable table)
    {
        stream.WriteByte(classAndId);
        stream.Write(table.Counts, 0, table.Counts.Length);
        stream.Write(table.Symbols, 0, table.Symbols.Length);
    }

    // 16x16 の MCU を YCbCr (-128 シフト済み) に変換する。画像外は端の画素を繰り返す
    static void LoadMcu(byte[] rgba, int width, int height, bool flipY, int left, int top,
        float[] y, float[] cb, float[] cr)
    {
        for (int row = 0; row < 16; row++)
        {
            // Rows past the bottom are clamped before flipping, so with flipY the padding still
            // repeats the image's bottom row.
            int sourceRow = Math.Min(top + row, height - 1);
            if (flipY) sourceRow = height - 1 - sourceRow;
            for (int column = 0; column < 16; column++)
            {
                float r = 0f;
                float g = 0f;
                float b = 0f;
                // A null rgba leaves r, g and b at 0, giving Y = -128 and zero chroma, which is
                // black.
                if (rgba != null)
                {
                    int offset = (sourceRow * width + Math.Min(left + column, width - 1)) * 4;
                    r = rgba[offset];
                    g = rgba[offset + 1];
                    b = rgba[offset + 2];
                }
                int index = row * 16 + column;
                // Y is shifted by -128 to center it on zero. The chroma formulas are already
                // centered, so they need no shift.
                y[index] = 0.299f * r + 0.587f * g + 0.114f * b - 128f;
                cb[index] = -0.168736f * r - 0.331264f * g + 0.5f * b;
                cr[index] = 0.5f * r - 0.418688f * g - 0.081312f * b;
            }
        }
    }

    // 2x2 画素の平均で 8x8 の色差ブロックを作る
    static void Subsample(float[] plane, float[] block)
    {
        for (int row = 0; row < 8; row++)
        {
            for (int column = 0; column < 8; column++)
            {
                // index is the top-left sample of a 2x2 group; row 1, column 2 averages samples
                // 36, 37, 52 and 53.
                int index = row * 32 + column * 2;
                block[row * 8 + column] = 0.25f * (plane[index] + plane[index + 1] + plane[index + 16] + plane[index + 17]);
            }
        }
    }

    static int EncodeBlock(BitWriter writer, float[] block, float[] temp, byte[] table, int previousDc,
        HuffmanTable dcTable, HuffmanTable acTable)
    {
        // ForwardDct overwrites block with coefficients and uses temp as scratch space.
        ForwardDct(block, temp);
        int dc = Quantize(block, table, 0);
        // The DC term is coded as the difference from the previous block of the same component,
        // and the caller keeps the returned dc for the next block.
        WriteCoefficient(writer, dcTable, 0, dc - previousDc);
        int run = 0;
        for (int index = 1; index < 64; index++)
        {
            int value = Quantize(block, table, ZigZag[index]);
            if (value == 0)
            {
                run++;
                continue;
            }
            // A run longer than 15 zeros does not fit the 4-bit run field, so symbol 0xF0 is
            // written once for every 16 zeros. For example, 20 zeros then a value write one 0xF0
            // and then run 4.
            for (; run > 15; run -= 16)
                writer.Write(acTable.Codes[0xF0], acTable.Lengths[0xF0]);
            WriteCoefficient(writer, acTable, run << 4, value);
            run = 0;
        }
        // Trailing zeros are not written out; symbol 0x00 ends the block instead. A block whose
        // last coefficient is non-zero gets no end symbol.
        if (run > 0) writer.Write(acTable.Codes[0x00], acTable.Lengths[0x00]);
        return dc;
    }

    /// <summary>
    /// Separable 2D transform. Each row goes into temp, then each column of temp goes back into
    /// block, so block ends with the coefficients in row-major order.
    /// </summary>
    static void ForwardDct(float[] block, float[] temp)
    {
        for (int row = 0; row < 8; row++)
        {
            for (int u = 0; u < 8; u++)
            {
                float sum = 0f;
                for (int x = 0; x < 8; x++) sum += Cosines[u * 8 + x] * block[row * 8 + x];
                temp[row * 8 + u] = sum;
            }
        }
        for (int column = 0; column < 8; column++)
        {
            for (int v = 0; v < 8; v++)
            {
                float sum = 0f;
                for (int y = 0; y < 8; y++) sum += Cosines[v * 8 + y] * temp[y * 8 + column];
                block[v * 8 + column] = sum;
            }
        }
    }

    static int Quantize(float[] block, byte[] table, int index)
    {
        float value = block[index] / table[index];
        // Rounds half away from zero: 7.5 gives 8, -7.5 gives -8 and 2.4 gives 2.
        return (int)(value < 0f ? value - 0.5f : value + 0.5f);
    }

    // ハフマン符号 (ラン長 | ビット数) に続けて値の下位ビットを書く。負の値は 1 を引いて表す
    static void WriteCoefficient(BitWriter writer, HuffmanTable table, int runBits, int value)
    {
        // size is the bit count of the magnitude: 5 gives 3 and 0 gives 0, which sends the Huffman
        // code alone.
        int magnitude = value < 0 ? -value : value;
        int size = 0;
        while ((magnitude >> size) != 0) size++;
        int symbol = runBits | size;
        writer.Write(table.Codes[symbol], table.Lengths[symbol]);
        // A negative value is sent as value - 1 in size bits. For -3 the size is 2 and -4 masked
        // to two bits is 00, while +3 is sent as 11.
        if (size > 0) writer.Write(value < 0 ? value - 1 : value, size);
    }
}
