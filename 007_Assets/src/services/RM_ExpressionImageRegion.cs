/*
 * Turns face landmarks, or a normalized rectangle, into a pixel rectangle inside the source image
 * and keeps the source size beside it. FromFaceCore trims outlying landmarks by percentile, pads
 * the box and clamps it to the image. Both factory methods reject regions under 16 pixels on a
 * side. ReadPngSize takes a PNG's width and height from its header without decoding the image.
 */
using System;
using System.IO;
using UnityEngine;

/// <summary>
/// 実際に推論した顔画像と口が描かれる範囲を固定し、表情画像を別々の
/// サーバーへ生成させても口リグが別々の位置へ当たらないようにする。
/// </summary>
[Serializable]
public sealed class RM_ExpressionImageRegion
{
    public const string CurrentVersion = "face-region-v1";

    public int sourceWidth;
    public int sourceHeight;
    public int x;
    public int y;
    public int width;
    public int height;
    public string version = CurrentVersion;

    public static RM_ExpressionImageRegion FromFaceCore(System.Collections.Generic.IReadOnlyList<Vector2> topLeftNormalizedPoints, int imageWidth, int imageHeight)
    {
        // Requires at least 32 landmarks and an image of at least 16 pixels on each side.
        if (topLeftNormalizedPoints == null || topLeftNormalizedPoints.Count < 32 || imageWidth < 16 || imageHeight < 16)
            throw new InvalidOperationException(RM_Loc.T("表情生成用の顔の範囲を確認できませんでした。キャラを読み込み直してください。"));

        // 輪郭と眉下の広い枠だと表示上の顔より大きくなる。実検出点のロバスト範囲だけを
        // 顔本体と見なし、根元・後頭部・眉間の飛び値は境界線だけの誤検出としてトリミングする。
        var xs = new System.Collections.Generic.List<float>(topLeftNormalizedPoints.Count);
        var ys = new System.Collections.Generic.List<float>(topLeftNormalizedPoints.Count);
        foreach (var p in topLeftNormalizedPoints)
        {
            // Non-finite coordinates are rejected before sorting, because NaN would leave the sort
            // order meaningless.
            if (!float.IsFinite(p.x) || !float.IsFinite(p.y))
                throw new InvalidOperationException("Invalid face coordinates.");
            xs.Add(p.x);
            ys.Add(p.y);
        }
        xs.Sort();
        ys.Sort();
        // The 8th and 92nd percentiles ignore the outermost 8% of points on each side. With 68
        // points, t = 0.08 gives index 5.36, which lies 36% of the way from values[5] to
        // values[6].
        var left = Percentile(xs, 0.08f);
        var right = Percentile(xs, 0.92f);
        var top = Percentile(ys, 0.08f);
        var bottom = Percentile(ys, 0.92f);
        var faceWidth = right - left;
        var faceHeight = bottom - top;
        // Rejects a box with no extent or with its center outside the normalized 0..1 range.
        if (faceWidth <= 0f || faceHeight <= 0f ||
            (left + right) * 0.5f < 0f || (left + right) * 0.5f > 1f ||
            (top + bottom) * 0.5f < 0f || (top + bottom) * 0.5f > 1f)
        {
            throw new InvalidOperationException(RM_Loc.T("保存済みの顔画像と撮影範囲が一致しません。キャラを読み込み直してください。"));
        }

        // Pads 12% of the face width on both sides, 6% of the height above and 40% below. Example:
        // left 0.3, right 0.7, top 0.2, bottom 0.6 on a 1000x1000 image give about x 252–748 and y
        // 176–760.
        var x = Mathf.Clamp(Mathf.FloorToInt((left - faceWidth * 0.12f) * imageWidth), 0, imageWidth);
        var y = Mathf.Clamp(Mathf.FloorToInt((top - faceHeight * 0.06f) * imageHeight), 0, imageHeight);
        var xMax = Mathf.Clamp(Mathf.CeilToInt((right + faceWidth * 0.12f) * imageWidth), 0, imageWidth);
        var yMax = Mathf.Clamp(Mathf.CeilToInt((bottom + faceHeight * 0.40f) * imageHeight), 0, imageHeight);
        // The size check runs after clamping, so a box mostly outside the image fails here.
        if (xMax - x < 16 || yMax - y < 16)
            throw new InvalidOperationException("Face region is too small.");

        return new RM_ExpressionImageRegion
        {
            sourceWidth = imageWidth,
            sourceHeight = imageHeight,
            x = x,
            y = y,
            width = xMax - x,
            height = yMax - y,
        };
    }

    public static RM_ExpressionImageRegion FromTopLeftNormalizedRect(float left, float top, float right, float bottom, int imageWidth, int imageHeight)
    {
        if (imageWidth < 16 || imageHeight < 16 || !float.IsFinite(left) || !float.IsFinite(top) || !float.IsFinite(right) || !float.IsFinite(bottom))
            throw new InvalidOperationException(RM_Loc.T("表情生成用の顔の範囲を確認できませんでした。キャラを読み込み直してください。"));
        // No padding is added. Coordinates run from the top-left, and floor/ceil make the box
        // cover every touched pixel.
        var x = Mathf.Clamp(Mathf.FloorToInt(left * imageWidth), 0, imageWidth);
        var y = Mathf.Clamp(Mathf.FloorToInt(top * imageHeight), 0, imageHeight);
        var xMax = Mathf.Clamp(Mathf.CeilToInt(right * imageWidth), 0, imageWidth);
        var yMax = Mathf.Clamp(Mathf.CeilToInt(bottom * imageHeight), 0, imageHeight);
        if (xMax - x < 16 || yMax - y < 16)
            throw new InvalidOperationException("Face region is too small.");
        return new RM_ExpressionImageRegion
        {
            sourceWidth = imageWidth,
            sourceHeight = imageHeight,
            x = x,
            y = y,
            width = xMax - x,
            height = yMax - y,
        };
    }

    private static float Percentile(System.Collections.Generic.List<float> values, float t)
    {
        // Interpolates linearly between neighbouring sorted values; t = 0 gives the minimum and t
        // = 1 the maximum.
        var exactIndex = t * (values.Count - 1);
        var index = Mathf.FloorToInt(exactIndex);
        return Mathf.Lerp(values[index], values[Mathf.Min(index + 1, values.Count - 1)], exactIndex - index);
    }

    public static Vector2Int ReadPngSize(string path)
    {
        using (var stream = File.OpenRead(path))
        {
            var header = new byte[24];
            // Reads a big-endian 32-bit integer, as PNG stores it.
            int ReadInt(int start) => (header[start] << 24) | (header[start + 1] << 16) | (header[start + 2] << 8) | header[start + 3];
            if (stream.Read(header, 0, header.Length) != header.Length)
                throw new InvalidDataException("Invalid face PNG.");
            // Checks the standard eight-byte PNG signature.
            if (header[0] != 137 || header[1] != 80 || header[2] != 78 || header[3] != 71 ||
                header[4] != 13 || header[5] != 10 || header[6] != 26 || header[7] != 10)
                throw new InvalidDataException("Face source must be PNG.");
            // The first chunk must be IHDR, whose width and height sit at bytes 16–19 and 20–23.
            if (header[12] != 'I' || header[13] != 'H' || header[14] != 'D' || header[15] != 'R')
                throw new InvalidDataException("Missing PNG dimensions.");
            return new Vector2Int(ReadInt(16), ReadInt(20));
        }
    }
}
