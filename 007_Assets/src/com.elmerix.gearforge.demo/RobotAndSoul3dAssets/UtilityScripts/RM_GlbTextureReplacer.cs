/*
 * Reads GLB 2.0 containers, lists the images that materials use as their main color texture, and
 * rewrites chosen images while leaving the rest of the JSON and binary data as it was. TryParseGlb
 * splits a file into the parsed JSON document, the BIN chunk bytes and any bytes after BIN.
 * TryExtractImageSlots uses that split to group materials by the image they sample. ReplaceImages
 * either overwrites an image's own bufferView region and shifts the offsets of later views, or
 * appends the new bytes to BIN under a new bufferView. It then repacks the header, JSON and BIN
 * with 4-byte padding. TryTransferPrimaryBaseColorTexture runs extraction on two files and then
 * ReplaceImagesToFile, copying images across by shared material names, or directly when each side
 * has exactly one textured image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// GLB 2.0 のテクスチャ画像のみを差し替える。メッシュ・マテリアル・アニメーション等の JSON 定義は温存する。
/// 差し替え画像は、他から参照されていない画像専用の bufferView ならその領域を置き換え、
/// それ以外は BIN の末尾へ新しい bufferView として追加し、GLB を再パックして返す。
/// </summary>
public static class RM_GlbTextureReplacer
{
    private const uint GlbMagic = 0x46546C67; // "glTF"
    private const uint GlbVersion2 = 2;
    private const uint JsonChunkType = 0x4E4F534A; // "JSON"
    private const uint BinChunkType = 0x004E4942; // "BIN\0"

    /// <summary>
    /// One image as seen from the materials that sample it: ImageBytes is a copy of the encoded
    /// image taken out of BIN or a data URI, and MaterialIndices and MaterialNames grow in step,
    /// one entry per referencing material.
    /// </summary>
    public sealed class GlbImageSlot
    {
        public int ImageIndex;
        public string ImageName;
        public string MimeType;
        public byte[] ImageBytes;

        /// <summary>この画像を参照しているのが補助素材のみかどうか。</summary>
        public bool AllMaterialsAuxiliary;
        public List<int> MaterialIndices = new List<int>();
        public List<string> MaterialNames = new List<string>();
    }

    public readonly struct ReplacedImagePayload
    {
        public readonly byte[] Bytes;
        public readonly string MimeType;

        /// <summary>
        /// A null, empty or whitespace MIME type falls back to image/png, so callers may pass only
        /// the bytes.
        /// </summary>
        public ReplacedImagePayload(byte[] bytes, string mimeType = "image/png")
        {
            Bytes = bytes;
            MimeType = string.IsNullOrWhiteSpace(mimeType) ? "image/png" : mimeType;
        }
    }

    /// <summary>
    /// TrailingChunks is written back byte for byte after the new BIN chunk by ReplaceImages; it
    /// stays empty when the file ends right after BIN.
    /// </summary>
    private sealed class ParsedGlb
    {
        public JObject Document;
        public byte[] BinBytes;
        public byte[] TrailingChunks;
    }

    /// <summary>GLB 内のベースカラーテクスチャ画像をスロットとして列挙する（補助素材のみが参照する画像には印を付ける）。</summary>
    public static bool TryExtractImageSlots(string glbPath, out List<GlbImageSlot> slots, out string error, string ignoreMaterialName = null)
    {
        slots = null;
        error = null;
        // Missing files are reported through error and a false result rather than an exception,
        // and read or parse exceptions below are caught and turned into their message.
        if (string.IsNullOrWhiteSpace(glbPath) || !File.Exists(glbPath))
        {
            error = RM_Loc.T("GLBファイルが見つかりません。");
            return false;
        }

        try
        {
            byte[] bytes = File.ReadAllBytes(glbPath);
            return TryExtractImageSlots(bytes, out slots, out error, ignoreMaterialName);
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Unlike the path overload, this overload hands back an empty list rather than null when it
    /// fails, but exceptions from JSON parsing or base64 decoding are not caught here.
    /// </summary>
    public static bool TryExtractImageSlots(byte[] glbBytes, out List<GlbImageSlot> slots, out string error, string ignoreMaterialName = null)
    {
        slots = new List<GlbImageSlot>();
        error = null;

        if (!TryParseGlb(glbBytes, out ParsedGlb parsed, out error))
            return false;

        JObject doc = parsed.Document;

        JArray materials = doc["materials"] as JArray;
        JArray textures = doc["textures"] as JArray;
        JArray images = doc["images"] as JArray;
        JArray bufferViews = doc["bufferViews"] as JArray;
        if (images == null || images.Count == 0)
        {
            error = RM_Loc.T("GLB内にテクスチャ画像がありません。");
            return false;
        }

        // Materials whose names are in this set are treated as auxiliary below, alongside names
        // that IsAuxiliary accepts.
        HashSet<string> legacyNeckMeshNames = RM_FaceProjectionSurface.FindLegacyNeckConnectionNames(doc);

        // Keyed by image index so that several materials sampling one image collapse into a single
        // slot, while the slots list keeps first-seen order.
        Dictionary<int, GlbImageSlot> bySource = new Dictionary<int, GlbImageSlot>();

        // マテリアル別にベースカラーテクスチャを解決し、同じソース画像を参照するマテリアルを集約する。
        if (materials != null && textures != null)
        {
            for (int mi = 0; mi < materials.Count; mi++)
            {
                if (!(materials[mi] is JObject matObj))
                    continue;

                string matName = (string)matObj["name"] ?? string.Empty;
                // Ordinal prefix match, so an ignore name of "DUMMY_RIG_STUB" also skips a
                // material called "DUMMY_RIG_STUB.001".
                if (!string.IsNullOrWhiteSpace(ignoreMaterialName) && matName.StartsWith(ignoreMaterialName, StringComparison.Ordinal))
                    continue;

                int textureIndex = ResolvePrimaryTextureIndex(matObj);
                if (textureIndex < 0 || textureIndex >= textures.Count)
                    continue;

                JObject texObj = textures[textureIndex] as JObject;
                // A texture without a numeric source, or with one outside the images array, yields
                // no slot for this material.
                int sourceImageIndex = texObj?["source"]?.Value<int?>() ?? -1;
                if (sourceImageIndex < 0 || sourceImageIndex >= images.Count)
                    continue;

                bool isAux = RM_FaceProjectionSurface.IsAuxiliary(matName)
                             || (!string.IsNullOrEmpty(matName) && legacyNeckMeshNames.Contains(matName));

                if (!bySource.TryGetValue(sourceImageIndex, out GlbImageSlot slot))
                {
                    // When the bytes cannot be read, no slot is stored, so a later material using
                    // the same image tries the extraction again.
                    if (!TryExtractSingleImageBytes(images[sourceImageIndex] as JObject, bufferViews, parsed.BinBytes, out byte[] bytes, out string mimeType))
                        continue;

                    slot = new GlbImageSlot
                    {
                        ImageIndex = sourceImageIndex,
                        ImageName = (string)images[sourceImageIndex]?["name"] ?? $"Image_{sourceImageIndex}",
                        MimeType = mimeType,
                        ImageBytes = bytes,
                        AllMaterialsAuxiliary = true,
                    };
                    bySource[sourceImageIndex] = slot;
                    slots.Add(slot);
                }

                slot.MaterialIndices.Add(mi);
                slot.MaterialNames.Add(matName);
                if (!isAux)
                    slot.AllMaterialsAuxiliary = false;
            }
        }

        // 上記でスロットが取れない場合のフォールバック: images 配列の全エントリをスロット化する。
        if (slots.Count == 0)
        {
            // Fallback slots have no material names and are marked non-auxiliary, so
            // TryTransferPrimaryBaseColorTexture can use them only in its one-to-one case, never
            // through name matching.
            for (int i = 0; i < images.Count; i++)
            {
                if (!TryExtractSingleImageBytes(images[i] as JObject, bufferViews, parsed.BinBytes, out byte[] bytes, out string mimeType))
                    continue;

                slots.Add(new GlbImageSlot
                {
                    ImageIndex = i,
                    ImageName = (string)images[i]?["name"] ?? $"Image_{i}",
                    MimeType = mimeType,
                    ImageBytes = bytes,
                    AllMaterialsAuxiliary = false,
                });
            }
        }

        if (slots.Count == 0)
        {
            error = RM_Loc.T("編集可能なベースカラーテクスチャを取得できませんでした。");
            return false;
        }

        return true;
    }

    /// <summary>
    /// sourceGlbBytes の JSON にある images のうち、指定した index のものを replacements で差し替え、
    /// 新しい GLB 全体を返す。BIN バッファとその他のチャンク（末尾の独自チャンク等）は維持する。
    /// </summary>
    public static byte[] ReplaceImages(byte[] sourceGlbBytes, IReadOnlyDictionary<int, ReplacedImagePayload> replacements)
    {
        // Unlike the Try methods, this one reports bad input by throwing, so callers need their
        // own try/catch.
        if (replacements == null || replacements.Count == 0)
            throw new ArgumentException("差し替えるテクスチャが指定されていません。", nameof(replacements));

        if (!TryParseGlb(sourceGlbBytes, out ParsedGlb parsed, out string parseError))
            throw new InvalidDataException(parseError ?? "GLBの解析に失敗しました。");

        JObject doc = parsed.Document;
        JArray images = doc["images"] as JArray;
        if (images == null || images.Count == 0)
            throw new InvalidDataException("GLB内に images 配列がありません。");

        JArray bufferViews = doc["bufferViews"] as JArray;
        if (bufferViews == null)
        {
            // Created when missing so that appended images always have a bufferViews array to
            // join.
            bufferViews = new JArray();
            doc["bufferViews"] = bufferViews;
        }
        JArray buffers = doc["buffers"] as JArray;
        if (buffers == null || buffers.Count == 0)
        {
            // A single empty buffer is created when none exists, because appended views point at
            // buffer 0 and its byteLength is rewritten at the end.
            buffers = new JArray(new JObject { ["byteLength"] = 0 });
            doc["buffers"] = buffers;
        }

        // Each rewrite stage below replaces oldBin with a fresh array, so the parsed bytes
        // themselves are never modified.
        byte[] oldBin = parsed.BinBytes ?? Array.Empty<byte>();

        // 他の bufferView（アクセサ・Draco・差し替え対象外の画像）から参照されていない画像の bufferView だけ
        // 元の領域を新しいバイト列で上書きする。Draco 等を参照している bufferView を上書きすると
        // ジオメトリが壊れるため、それ以外は末尾へ新規バッファビューとして追加するだけにする。
        HashSet<int> nonImageReferencedViews = CollectNonImageReferencedBufferViews(doc, replacements.Keys);
        // Records each view's original offset and length, because all offset arithmetic below
        // works in the coordinates of the unmodified BIN.
        var inPlacePatches = new List<(int BufferViewIndex, int ImageIndex, int OrigOffset, int OrigLength, ReplacedImagePayload Payload)>();
        var appendedImages = new List<(int ImageIndex, ReplacedImagePayload Payload)>();

        foreach (KeyValuePair<int, ReplacedImagePayload> kv in replacements)
        {
            int imageIndex = kv.Key;
            ReplacedImagePayload payload = kv.Value;
            if (imageIndex < 0 || imageIndex >= images.Count || !(images[imageIndex] is JObject imgObj))
                throw new InvalidDataException($"指定された image index ({imageIndex}) がGLB内に存在しません。");
            if (payload.Bytes == null || payload.Bytes.Length == 0)
                throw new InvalidDataException($"image index ({imageIndex}) の置換データが空です。");

            int bvIdx = imgObj["bufferView"]?.Value<int?>() ?? -1;
            if (bvIdx >= 0 && bvIdx < bufferViews.Count && !nonImageReferencedViews.Contains(bvIdx) && bufferViews[bvIdx] is JObject bvObj)
            {
                int offset = bvObj["byteOffset"]?.Value<int?>() ?? 0;
                int length = bvObj["byteLength"]?.Value<int?>() ?? 0;
                // The in-place path needs the view to lie inside BIN, overlap no other view and
                // not already be claimed by an earlier replacement; when two replaced images share
                // one view, only the first patches it and the second is appended.
                if (offset >= 0 && length >= 0 && offset + length <= oldBin.Length && !OverlapsAnyOtherBufferView(bufferViews, bvIdx, offset, length)
                    && inPlacePatches.All(x => x.BufferViewIndex != bvIdx))
                {
                    // 画像 bufferView（他から参照されない実質プライベートバッファ）を上書きするパッチ
                    inPlacePatches.Add((bvIdx, imageIndex, offset, length, payload));
                    continue;
                }
            }

            // bufferView 構成を把握できない・共有している・他と重なる場合は、元の領域には触らず
            // 末尾へ新規バッファビューとして追加する。
            appendedImages.Add((imageIndex, payload));
        }

        // 後続の bufferView の位置がずれないよう、パッチ位置の昇順に元バイト列へ差し替えつつコピーし直す。
        if (inPlacePatches.Count > 0)
        {
            // Offsets are captured before any edits; non-object entries get -1 so the shifting
            // loop below leaves them alone.
            var oldBvOffsets = new int[bufferViews.Count];
            for (int i = 0; i < bufferViews.Count; i++)
            {
                oldBvOffsets[i] = bufferViews[i] is JObject bo ? (bo["byteOffset"]?.Value<int?>() ?? 0) : -1;
            }

            // Ascending order lets a single forward cursor copy the untouched spans between
            // patches exactly once.
            inPlacePatches.Sort((a, b) => a.OrigOffset.CompareTo(b.OrigOffset));
            using (var writer = new MemoryStream(oldBin.Length + (1 << 16)))
            {
                int cursor = 0;
                var actualPos = new List<(int EndOrig, int Delta)>();
                foreach (var patch in inPlacePatches)
                {
                    if (patch.OrigOffset > cursor)
                        writer.Write(oldBin, cursor, patch.OrigOffset - cursor);

                    int origEnd = patch.OrigOffset + patch.OrigLength;
                    // The patched region runs up to the nearest view starting at or after the old
                    // image's end, or to the end of BIN, so any padding gap after the old image is
                    // replaced as well.
                    int nextBvStart = oldBin.Length;
                    for (int i = 0; i < oldBvOffsets.Length; i++)
                    {
                        int off = oldBvOffsets[i];
                        if (off >= origEnd && off < nextBvStart)
                            nextBvStart = off;
                    }

                    int gapLen = nextBvStart - patch.OrigOffset;
                    int payloadLen = patch.Payload.Bytes.Length;
                    // Pads so that the shift newLen - gapLen is a multiple of 4, keeping every
                    // later view on its original 4-byte alignment; with gapLen 1000 and a
                    // 1501-byte payload, residue is 1, pad 3 and the shift +504, while a 990-byte
                    // payload gives residue 2, pad 2 and shift -8; the double modulo keeps
                    // negative differences in 0..3.
                    int residue = ((payloadLen - gapLen) % 4 + 4) % 4;
                    int pad = (4 - residue) % 4;
                    int newLen = payloadLen + pad;

                    writer.Write(patch.Payload.Bytes, 0, payloadLen);
                    for (int p = 0; p < pad; p++)
                        writer.WriteByte(0);

                    // The shift takes effect at nextBvStart in original coordinates, which is
                    // where the cursor resumes.
                    actualPos.Add((nextBvStart, newLen - gapLen));
                    cursor = nextBvStart;
                }

                // Copies the untouched tail after the last patch, or nothing when the last patch
                // ran to the end of BIN.
                if (cursor < oldBin.Length)
                    writer.Write(oldBin, cursor, oldBin.Length - cursor);

                // Each view moves by the summed shifts of all patches ending at or before its
                // original start; a view at 5000 after patches ending at 1000 (+504) and 3000 (-8)
                // moves to 5496.
                for (int i = 0; i < bufferViews.Count; i++)
                {
                    int bvOrigOffset = oldBvOffsets[i];
                    if (bufferViews[i] is JObject bv && bvOrigOffset >= 0)
                    {
                        int accDelta = 0;
                        for (int ai = 0; ai < actualPos.Count; ai++)
                        {
                            // A patched view starts before its own EndOrig, so only earlier
                            // patches move it.
                            if (bvOrigOffset >= actualPos[ai].EndOrig)
                                accDelta += actualPos[ai].Delta;
                        }
                        if (accDelta != 0)
                            bv["byteOffset"] = bvOrigOffset + accDelta;
                    }
                }

                // byteLength becomes the unpadded payload size, leaving the pad bytes outside the
                // view, and removing uri makes readers take the image from the bufferView.
                foreach (var patch in inPlacePatches)
                {
                    ((JObject)bufferViews[patch.BufferViewIndex])["byteLength"] = patch.Payload.Bytes.Length;
                    JObject img = (JObject)images[patch.ImageIndex];
                    img["mimeType"] = patch.Payload.MimeType;
                    img.Remove("uri");
                }

                oldBin = writer.ToArray();
            }
        }

        // Appending runs after the in-place stage, so new offsets are measured against the already
        // rewritten BIN.
        if (appendedImages.Count > 0)
        {
            using (var stream = new MemoryStream(oldBin.Length + (1 << 16)))
            {
                stream.Write(oldBin, 0, oldBin.Length);

                foreach (var (imageIndex, payload) in appendedImages)
                {
                    // Aligns each appended image to 4 bytes; a stream of 1506 bytes gets 2 zero
                    // bytes and the image starts at 1508.
                    int pad = (4 - (int)(stream.Length % 4)) % 4;
                    for (int i = 0; i < pad; i++)
                        stream.WriteByte(0);

                    int offset = (int)stream.Length;
                    stream.Write(payload.Bytes, 0, payload.Bytes.Length);

                    // The new index is the count before Add; the image's old bufferView is left in
                    // place because other data may still point at it.
                    int newViewIndex = bufferViews.Count;
                    bufferViews.Add(new JObject
                    {
                        ["buffer"] = 0,
                        ["byteOffset"] = offset,
                        ["byteLength"] = payload.Bytes.Length,
                    });

                    JObject img = (JObject)images[imageIndex];
                    img["bufferView"] = newViewIndex;
                    img["mimeType"] = payload.MimeType;
                    img.Remove("uri");
                }

                oldBin = stream.ToArray();
            }
        }

        // The chunk length includes padding up to a multiple of 4, but buffer 0's byteLength keeps
        // the unpadded size.
        int binPadding = (4 - (oldBin.Length % 4)) % 4;
        int newBinLength = oldBin.Length + binPadding;
        // Only buffer 0 is updated, as the one backed by the BIN chunk.
        if (buffers[0] is JObject buffer0)
            buffer0["byteLength"] = oldBin.Length; // アラインメント用のヌルバイトは byteLength に含めない

        // The document is reserialized without indentation, so formatting of the source JSON is
        // not preserved.
        byte[] jsonUtf8 = Encoding.UTF8.GetBytes(doc.ToString(Newtonsoft.Json.Formatting.None));
        int jsonPadding = (4 - (jsonUtf8.Length % 4)) % 4;
        int newJsonLength = jsonUtf8.Length + jsonPadding;

        int trailingLength = parsed.TrailingChunks?.Length ?? 0;
        // The 12-byte file header plus two 8-byte chunk headers; JSON of 1001 bytes padded to 1004
        // and BIN of 2050 padded to 2052 with no trailing chunks give 3084.
        int totalLength = 12 + 8 + newJsonLength + 8 + newBinLength + trailingLength;

        using (var output = new MemoryStream(totalLength))
        using (var writer = new BinaryWriter(output))
        {
            // BinaryWriter writes little-endian integers, the byte order GLB headers use.
            writer.Write(GlbMagic);
            writer.Write(GlbVersion2);
            writer.Write((uint)totalLength);

            writer.Write((uint)newJsonLength);
            writer.Write(JsonChunkType);
            writer.Write(jsonUtf8);
            // The JSON chunk is padded with spaces, while the BIN chunk below is padded with zero
            // bytes.
            for (int i = 0; i < jsonPadding; i++)
                writer.Write((byte)0x20);

            writer.Write((uint)newBinLength);
            writer.Write(BinChunkType);
            writer.Write(oldBin);
            for (int i = 0; i < binPadding; i++)
                writer.Write((byte)0x00);

            // Trailing chunks are copied unchanged and not validated.
            if (trailingLength > 0)
                writer.Write(parsed.TrailingChunks);

            return output.ToArray();
        }
    }

    /// <summary>
    /// 置換対象の画像を参照していない（元々テクスチャ用途でない）bufferView のインデックス集合を返す。
    /// Accessors・Mesh Primitives（Draco 拡張）・差し替え対象以外の画像が参照する bufferView を数える。
    /// </summary>
    private static HashSet<int> CollectNonImageReferencedBufferViews(JObject doc, IEnumerable<int> replacedImageIndices)
    {
        // Collects the views that must not be overwritten in place because data other than a
        // replaced image reads them.
        var result = new HashSet<int>();
        var replaced = new HashSet<int>(replacedImageIndices);

        JArray accessors = doc["accessors"] as JArray;
        if (accessors != null)
        {
            foreach (JToken token in accessors)
            {
                if (token is not JObject acc)
                    continue;

                int bv = acc["bufferView"]?.Value<int?>() ?? -1;
                if (bv >= 0)
                    result.Add(bv);

                // Sparse accessors keep their indices and values in separate views, and both must
                // be protected.
                int sparseIndices = acc["sparse"]?["indices"]?["bufferView"]?.Value<int?>() ?? -1;
                if (sparseIndices >= 0)
                    result.Add(sparseIndices);

                int sparseValues = acc["sparse"]?["values"]?["bufferView"]?.Value<int?>() ?? -1;
                if (sparseValues >= 0)
                    result.Add(sparseValues);
            }
        }

        JArray meshes = doc["meshes"] as JArray;
        if (meshes != null)
        {
            foreach (JToken meshToken in meshes)
            {
                JArray primitives = meshToken?["primitives"] as JArray;
                if (primitives == null)
                    continue;
                foreach (JToken prim in primitives)
                {
                    int draco = prim?["extensions"]?["KHR_draco_mesh_compression"]?["bufferView"]?.Value<int?>() ?? -1;
                    if (draco >= 0)
                        result.Add(draco);
                }
            }
        }

        JArray images = doc["images"] as JArray;
        if (images != null)
        {
            for (int i = 0; i < images.Count; i++)
            {
                // Views used only by images being replaced stay out of the set, so those views
                // remain eligible for in-place patching.
                if (replaced.Contains(i))
                    continue;
                int bv = images[i]?["bufferView"]?.Value<int?>() ?? -1;
                if (bv >= 0)
                    result.Add(bv);
            }
        }

        return result;
    }

    /// <summary>
    /// Half-open ranges: a self view over [100,200) overlaps [150,250) but not [200,300), so
    /// adjacent views do not block patching; missing offsets or lengths count as 0.
    /// </summary>
    private static bool OverlapsAnyOtherBufferView(JArray bufferViews, int selfBvIdx, int origOffset, int origLength)
    {
        int selfEnd = origOffset + origLength;
        for (int i = 0; i < bufferViews.Count; i++)
        {
            if (i == selfBvIdx)
                continue;
            if (!(bufferViews[i] is JObject bv))
                continue;
            int off = bv["byteOffset"]?.Value<int?>() ?? 0;
            int len = bv["byteLength"]?.Value<int?>() ?? 0;
            int end = off + len;
            if (off < selfEnd && end > origOffset)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The source is read fully before writing, so source and destination may be the same path;
    /// exceptions from reading, replacing or writing propagate to the caller.
    /// </summary>
    public static void ReplaceImagesToFile(string sourceGlbPath, string destinationGlbPath, IReadOnlyDictionary<int, ReplacedImagePayload> replacements)
    {
        byte[] source = File.ReadAllBytes(sourceGlbPath);
        byte[] replaced = ReplaceImages(source, replacements);

        string dir = Path.GetDirectoryName(destinationGlbPath);
        if (!string.IsNullOrWhiteSpace(dir))
            Directory.CreateDirectory(dir);

        File.WriteAllBytes(destinationGlbPath, replaced);
    }

    /// <summary>
    /// リグ処理前の生成済み GLB からリグ済み GLB へベースカラー相当のテクスチャを渡す。
    /// 成否に関わらず例外は投げず、呼び出し元が従来パスへフォールバックできるようにする。
    /// </summary>
    public static bool TryTransferPrimaryBaseColorTexture(string targetRiggedGlbPath, string sourceGeneratedGlbPath, string destinationGlbPath, string rigStubMaterialName = null)
    {
        // The stub name serves as an ignore prefix on both files, so stub materials add no slots
        // and do not affect matching.
        string stubName = string.IsNullOrWhiteSpace(rigStubMaterialName) ? "DUMMY_RIG_STUB" : rigStubMaterialName;
        try
        {
            if (string.IsNullOrWhiteSpace(targetRiggedGlbPath) || !File.Exists(targetRiggedGlbPath)
                || string.IsNullOrWhiteSpace(sourceGeneratedGlbPath) || !File.Exists(sourceGeneratedGlbPath))
                return false;

            // Error messages are discarded; a false result is enough for the caller to fall back.
            if (!TryExtractImageSlots(sourceGeneratedGlbPath, out List<GlbImageSlot> sourceSlots, out string _, stubName)
                || !TryExtractImageSlots(targetRiggedGlbPath, out List<GlbImageSlot> targetSlots, out string _, stubName))
                return false;

            // Source slots also need non-empty bytes because they supply the payload, while target
            // slots only need to be non-auxiliary.
            var texturedSources = sourceSlots.Where(s => !s.AllMaterialsAuxiliary && s.ImageBytes != null && s.ImageBytes.Length > 0).ToList();
            var texturedTargets = targetSlots.Where(s => !s.AllMaterialsAuxiliary).ToList();
            if (texturedSources.Count == 0 || texturedTargets.Count == 0)
                return false;

            var replacements = new Dictionary<int, ReplacedImagePayload>();
            // With exactly one textured image on each side, names are ignored and the single
            // source replaces the single target.
            if (texturedSources.Count == 1 && texturedTargets.Count == 1)
            {
                replacements[texturedTargets[0].ImageIndex] = new ReplacedImagePayload(texturedSources[0].ImageBytes, texturedSources[0].MimeType);
            }
            else
            {
                foreach (GlbImageSlot dst in texturedTargets)
                {
                    // Picks the first source that shares any non-empty material name with the
                    // target, ignoring case; unmatched targets keep their image, and several
                    // targets may receive the same source bytes.
                    GlbImageSlot match = texturedSources.FirstOrDefault(src => src.MaterialNames.Any(sn => !string.IsNullOrEmpty(sn)
                        && dst.MaterialNames.Any(dn => string.Equals(sn, dn, StringComparison.OrdinalIgnoreCase))));
                    if (match != null)
                        replacements[dst.ImageIndex] = new ReplacedImagePayload(match.ImageBytes, match.MimeType);
                }
            }

            if (replacements.Count == 0)
                return false;

            ReplaceImagesToFile(targetRiggedGlbPath, destinationGlbPath, replacements);
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, including InvalidDataException from ReplaceImages or I/O errors, is
            // logged as a warning and reported as false.
            Debug.LogWarning($"[GlbTextureReplacer] rigged GLB へのベースカラー移植をスキップしました: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Strips runtime suffixes in a fixed order: every trailing " (Instance)", then "_FlatUnlit"
    /// once, then "_RuntimePreviewVisible" once, then a "Neck_Connection_Skin (...)" wrapper;
    /// "X_RuntimePreviewVisible_FlatUnlit (Instance)" becomes "X", but
    /// "X_FlatUnlit_RuntimePreviewVisible" becomes "X_FlatUnlit", and "Neck_Connection_Skin (Head)"
    /// becomes "Head".
    /// </summary>
    public static string NormalizeRuntimeMaterialName(string runtimeMaterialName)
    {
        if (string.IsNullOrWhiteSpace(runtimeMaterialName))
            return string.Empty;
        string normalized = runtimeMaterialName.Trim();
        while (normalized.EndsWith(" (Instance)", StringComparison.Ordinal))
            normalized = normalized.Substring(0, normalized.Length - " (Instance)".Length).TrimEnd();
        if (normalized.EndsWith("_FlatUnlit", StringComparison.Ordinal))
            normalized = normalized.Substring(0, normalized.Length - "_FlatUnlit".Length);
        if (normalized.EndsWith("_RuntimePreviewVisible", StringComparison.Ordinal))
            normalized = normalized.Substring(0, normalized.Length - "_RuntimePreviewVisible".Length);
        if (normalized.StartsWith("Neck_Connection_Skin (", StringComparison.Ordinal) && normalized.EndsWith(")", StringComparison.Ordinal))
        {
            int sourceNameStart = "Neck_Connection_Skin (".Length;
            normalized = normalized.Substring(sourceNameStart, normalized.Length - sourceNameStart - 1);
        }
        return normalized;
    }

    /// <summary>マテリアルから画像プレビュー用テクスチャインデックスを決める（スペキュラグロスの diffuse → baseColor → emissive の順）。</summary>
    private static int ResolvePrimaryTextureIndex(JObject matObj)
    {
        int idx = matObj["extensions"]?["KHR_materials_pbrSpecularGlossiness"]?["diffuseTexture"]?["index"]?.Value<int?>() ?? -1;
        if (idx >= 0)
            return idx;

        idx = matObj["pbrMetallicRoughness"]?["baseColorTexture"]?["index"]?.Value<int?>() ?? -1;
        if (idx >= 0)
            return idx;

        idx = matObj["emissiveTexture"]?["index"]?.Value<int?>() ?? -1;
        if (idx >= 0)
            return idx;

        return -1;
    }

    /// <summary>
    /// Reads an embedded bufferView first and a data URI second; any other URI yields false, and
    /// the out MIME type starts as image/png.
    /// </summary>
    private static bool TryExtractSingleImageBytes(JObject imgObj, JArray bufferViews, byte[] binBytes, out byte[] bytes, out string mimeType)
    {
        bytes = null;
        mimeType = "image/png";
        if (imgObj == null)
            return false;

        string declaredMime = (string)imgObj["mimeType"];
        if (!string.IsNullOrWhiteSpace(declaredMime))
            mimeType = declaredMime;

        int bufferViewIndex = imgObj["bufferView"]?.Value<int?>() ?? -1;
        if (bufferViewIndex >= 0 && bufferViews != null && bufferViewIndex < bufferViews.Count && bufferViews[bufferViewIndex] is JObject bvObj && binBytes != null)
        {
            int offset = bvObj["byteOffset"]?.Value<int?>() ?? 0;
            int length = bvObj["byteLength"]?.Value<int?>() ?? 0;
            // Zero-length or out-of-range views are rejected instead of yielding an empty image.
            if (offset < 0 || length <= 0 || offset + length > binBytes.Length)
                return false;

            bytes = new byte[length];
            Buffer.BlockCopy(binBytes, offset, bytes, 0, length);
            // Signature bytes take priority over the declared mimeType.
            mimeType = SniffMimeType(bytes, mimeType);
            return true;
        }

        string uri = (string)imgObj["uri"];
        if (!string.IsNullOrWhiteSpace(uri) && uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
        {
            int commaIndex = uri.IndexOf(',');
            // Requires at least one character between "data:" and the comma.
            if (commaIndex > 5)
            {
                string header = uri.Substring(5, commaIndex - 5);
                int semicolon = header.IndexOf(';');
                // For "data:image/jpeg;base64,..." the header is "image/jpeg;base64", giving
                // "image/jpeg"; without a semicolon, the declared or default type is kept.
                if (semicolon > 0)
                    mimeType = header.Substring(0, semicolon);

                string base64 = uri.Substring(commaIndex + 1);
                // An invalid base64 string throws FormatException, which this method does not
                // catch.
                bytes = Convert.FromBase64String(base64);
                mimeType = SniffMimeType(bytes, mimeType);
                return bytes.Length > 0;
            }
        }

        return false;
    }

    /// <summary>
    /// Checks the leading signature bytes for PNG (four bytes) or JPEG (three bytes); anything
    /// else, including input shorter than four bytes, returns the fallback or image/png.
    /// </summary>
    private static string SniffMimeType(byte[] bytes, string fallback)
    {
        if (bytes != null && bytes.Length >= 4)
        {
            if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
                return "image/png";
            if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                return "image/jpeg";
        }

        return string.IsNullOrWhiteSpace(fallback) ? "image/png" : fallback;
    }

    private static bool TryParseGlb(byte[] glb, out ParsedGlb parsed, out string error)
    {
        parsed = null;
        error = null;

        // 20 bytes is the 12-byte file header plus the JSON chunk header.
        if (glb == null || glb.Length < 20)
        {
            error = RM_Loc.T("GLBファイルのサイズが不正です。");
            return false;
        }

        uint magic = BitConverter.ToUInt32(glb, 0);
        uint version = BitConverter.ToUInt32(glb, 4);
        uint totalLength = BitConverter.ToUInt32(glb, 8);
        // A declared length below the array length is accepted, and bytes past totalLength are
        // ignored.
        if (magic != GlbMagic || version != GlbVersion2 || totalLength > glb.Length)
        {
            error = RM_Loc.T("GLB 2.0 ヘッダーが不正です。");
            return false;
        }

        int offset = 12;
        // checked throws OverflowException for lengths of 2^31 or more; that exception, like
        // JObject.Parse errors, reaches the caller.
        int jsonChunkLength = checked((int)BitConverter.ToUInt32(glb, offset));
        uint jsonType = BitConverter.ToUInt32(glb, offset + 4);
        if (jsonType != JsonChunkType || jsonChunkLength < 2 || 20 + jsonChunkLength > totalLength)
        {
            error = RM_Loc.T("GLB JSON チャンクが不正です。");
            return false;
        }

        string jsonText = Encoding.UTF8.GetString(glb, offset + 8, jsonChunkLength);
        JObject doc = JObject.Parse(jsonText);

        int nextChunkOffset = offset + 8 + jsonChunkLength;
        byte[] binBytes = Array.Empty<byte>();
        byte[] trailing = Array.Empty<byte>();

        // BIN is optional; with no room for another chunk header, BinBytes and TrailingChunks stay
        // empty.
        if (nextChunkOffset + 8 <= totalLength)
        {
            int binChunkLength = checked((int)BitConverter.ToUInt32(glb, nextChunkOffset));
            uint binType = BitConverter.ToUInt32(glb, nextChunkOffset + 4);
            if (binChunkLength < 0 || nextChunkOffset + 8 + binChunkLength > totalLength)
            {
                error = RM_Loc.T("GLB バイナリチャンク長が不正です。");
                return false;
            }

            if (binType == BinChunkType)
            {
                binBytes = new byte[binChunkLength];
                Buffer.BlockCopy(glb, nextChunkOffset + 8, binBytes, 0, binChunkLength);

                int afterBin = nextChunkOffset + 8 + binChunkLength;
                // Whatever follows BIN up to totalLength is kept as raw trailing chunk bytes.
                if (afterBin < totalLength)
                {
                    trailing = new byte[totalLength - afterBin];
                    Buffer.BlockCopy(glb, afterBin, trailing, 0, trailing.Length);
                }
            }
            else
            {
                // BIN が先頭でない場合でも末尾チャンク用データは保持する
                trailing = new byte[totalLength - nextChunkOffset];
                Buffer.BlockCopy(glb, nextChunkOffset, trailing, 0, trailing.Length);
            }
        }

        parsed = new ParsedGlb
        {
            Document = doc,
            BinBytes = binBytes,
            TrailingChunks = trailing,
        };
        return true;
    }
}
