/*
 * Marks generated files as AI-made in a machine-readable way and reports success as a bool instead
 * of throwing. For a GLB file it rewrites the JSON chunk with provenance fields under asset.extras
 * and copies every later byte unchanged. For PNG data it inserts an iTXt chunk holding an XMP
 * packet right after IHDR and leaves all other chunks as they were. The file-level methods read
 * the whole file, build the tagged bytes in memory and overwrite the file only when tagging
 * succeeds.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// 生成AIで作ったファイルであることを、機械で読める形で書き込む（はじめにお読みください.txt の約束）。
/// 3Dモデルは glTF の asset.extras、画像は XMP（IPTC の DigitalSourceType = trainedAlgorithmicMedia）。
/// </summary>
public static class RM_AiProvenance
{
    /// <summary>
    /// The same IPTC term goes into the GLB extras and into the XMP DigitalSourceType attribute, so
    /// both formats carry one value.
    /// </summary>
    public const string DigitalSourceType = "http://cv.iptc.org/newscodes/digitalsourcetype/trainedAlgorithmicMedia";
    private const string Generator = "VTuber Original Character Maker";
    private const string XmpKeyword = "XML:com.adobe.xmp";

    /// <summary>GLB の asset.extras に AI 生成の表示を書き込む。GLB でなければ何もしない。</summary>
    public static bool TryMarkGlbFile(string path, string generatedBy, string vendor)
    {
        // Any read, parse or write error is caught, logged as a warning and returned as false.
        try
        {
            byte[] glb = File.ReadAllBytes(path);
            // Needs at least 20 bytes, which is the 12-byte GLB header plus the 8-byte header of
            // the first chunk. It also checks the header magic at offset 0 and that the first
            // chunk's type at offset 16 is the JSON chunk.
            if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67 || BitConverter.ToUInt32(glb, 16) != 0x4E4F534A)
            {
                return false;
            }

            int jsonLength = (int)BitConverter.ToUInt32(glb, 12);
            // Trailing space or NUL padding from the old chunk is trimmed before parsing.
            JObject doc = JObject.Parse(Encoding.UTF8.GetString(glb, 20, jsonLength).TrimEnd(' ', '\0'));
            // Existing asset and extras objects are reused, so their other keys survive; only
            // these four extras keys are overwritten.
            JObject asset = doc["asset"] as JObject ?? new JObject { ["version"] = "2.0" };
            JObject extras = asset["extras"] as JObject ?? new JObject();
            extras["digitalSourceType"] = DigitalSourceType;
            extras["generatedBy"] = generatedBy ?? string.Empty;
            extras["vendor"] = vendor ?? string.Empty;
            extras["generator"] = Generator;
            asset["extras"] = extras;
            doc["asset"] = asset;

            byte[] json = Encoding.UTF8.GetBytes(doc.ToString(Formatting.None));
            // The chunk length is rounded up to a multiple of 4; for example 101 bytes becomes
            // 104, padded with 3 spaces.
            int paddedJson = (json.Length + 3) & ~3;
            // Everything after the old JSON chunk (any binary chunk) is copied verbatim.
            int rest = glb.Length - (20 + jsonLength);
            using (var output = new MemoryStream())
            using (var writer = new BinaryWriter(output))
            {
                writer.Write(0x46546C67u);
                writer.Write(2u);
                // The new total length is 12 + 8 + padded JSON + copied rest.
                writer.Write((uint)(12 + 8 + paddedJson + rest));
                writer.Write((uint)paddedJson);
                writer.Write(0x4E4F534Au);
                writer.Write(json);
                for (int i = json.Length; i < paddedJson; i++) writer.Write((byte)' ');
                writer.Write(glb, 20 + jsonLength, rest);
                File.WriteAllBytes(path, output.ToArray());
            }
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[AiProvenance] GLB へ AI 生成の表示を書き込めませんでした: " + ex.Message);
            return false;
        }
    }

    public static bool TryMarkPngFile(string path)
    {
        try
        {
            // The file is only overwritten when the bytes were recognised and tagged.
            if (!TryMarkPngBytes(File.ReadAllBytes(path), out byte[] tagged))
            {
                return false;
            }
            File.WriteAllBytes(path, tagged);
            return true;
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[AiProvenance] 画像へ AI 生成の表示を書き込めませんでした: " + ex.Message);
            return false;
        }
    }

    /// <summary>PNG の IHDR の直後に XMP（iTXt）を入れる。PNG でなければ false。</summary>
    public static bool TryMarkPngBytes(byte[] png, out byte[] tagged)
    {
        // On failure the caller gets the input array back unchanged.
        tagged = png;
        if (png == null || png.Length < 33 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G' || Encoding.ASCII.GetString(png, 12, 4) != "IHDR")
        {
            return false;
        }

        string xmp = "<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"><rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\">"
            + "<rdf:Description xmlns:Iptc4xmpExt=\"http://iptc.org/std/Iptc4xmpExt/2008-02-29/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\""
            + " Iptc4xmpExt:DigitalSourceType=\"" + DigitalSourceType + "\" xmp:CreatorTool=\"" + Generator + "\"/></rdf:RDF></x:xmpmeta>";
        // The keyword is followed by a NUL separator, compression flag 0, compression method 0 and
        // NUL terminators for an empty language tag and an empty translated keyword.
        byte[] data = Encoding.UTF8.GetBytes(XmpKeyword + "\0\0\0\0\0" + xmp);
        byte[] type = Encoding.ASCII.GetBytes("iTXt");
        // 8 signature bytes, plus 12 bytes of IHDR length, type and CRC, plus 13 IHDR data bytes,
        // gives 33.
        int insertAt = 8 + 12 + 13;
        using (var output = new MemoryStream())
        {
            output.Write(png, 0, insertAt);
            WriteBigEndian(output, (uint)data.Length);
            output.Write(type, 0, 4);
            output.Write(data, 0, data.Length);
            // The chunk CRC covers the type and then the data, and is written big-endian like the
            // length.
            WriteBigEndian(output, Crc32(type, data));
            output.Write(png, insertAt, png.Length - insertAt);
            tagged = output.ToArray();
        }
        return true;
    }

    private static void WriteBigEndian(Stream stream, uint value)
    {
        stream.WriteByte((byte)(value >> 24));
        stream.WriteByte((byte)(value >> 16));
        stream.WriteByte((byte)(value >> 8));
        stream.WriteByte((byte)value);
    }

    private static uint Crc32(byte[] type, byte[] data)
    {
        uint crc = 0xFFFFFFFFu;
        foreach (byte[] part in new[] { type, data })
        {
            foreach (byte b in part)
            {
                crc ^= b;
                // Bitwise CRC-32 step, one bit per iteration.
                for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
        }
        return ~crc;
    }
}
