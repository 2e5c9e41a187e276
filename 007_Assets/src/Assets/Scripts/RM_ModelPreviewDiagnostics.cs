/*
 * Helpers for a model preview that shows a RenderTexture through a RawImage. Two helpers prepare
 * the RawImage: one sets the texture, a white tint and visibility, and the other adds or updates
 * an AspectRatioFitter. The other three only produce diagnostics. They read the texture back and
 * count how much of it differs from the clear colour, and they summarise the RawImage and how the
 * camera sees the model bounds. No state is kept between calls.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// モデルプレビュー（RenderTexture を RawImage に映す）の表示準備と診断ログ。
/// RawImage を RenderTexture 表示用にそろえ、描けているか（背景色以外の画素があるか）をログへ残す。
/// </summary>
public static class RM_ModelPreviewDiagnostics
{
    /// <summary>RawImage に RenderTexture をそのまま（白・全面 UV で）表示させる。</summary>
    public static void PrepareRawImageForPreview(RawImage image, RenderTexture texture)
    {
        if (image == null)
        {
            return;
        }

        image.texture = texture;
        // A white tint leaves texture colours unchanged. A null texture hides the image, but its
        // GameObject is still activated.
        image.color = Color.white;
        image.enabled = texture != null;
        image.gameObject.SetActive(true);
    }

    /// <summary>RawImage が親の枠に収まる範囲で指定アスペクト比を保つようにする。</summary>
    public static void EnsurePreviewAspectFitter(RawImage image, float aspectRatio)
    {
        if (image == null)
        {
            return;
        }

        // Reusing an existing fitter keeps repeated calls from stacking components. FitInParent
        // gives the image the largest rect of this ratio that fits inside its parent.
        AspectRatioFitter fitter = image.GetComponent<AspectRatioFitter>();
        if (fitter == null)
        {
            fitter = image.gameObject.AddComponent<AspectRatioFitter>();
        }
        fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        fitter.aspectRatio = aspectRatio;
    }

    /// <summary>RenderTexture の画素を読み、背景色と違う画素の割合と中央の色をログへ出す。</summary>
    public static void LogRenderTextureSample(string scope, string label, RenderTexture texture, Color background)
    {
        if (texture == null)
        {
            Debug.LogWarning($"[{scope}][PreviewRT:{label}] RenderTexture がありません。");
            return;
        }

        // The caller's active RenderTexture is swapped out only around ReadPixels and then put
        // back. The RGBA32 readback texture has no mipmaps and is destroyed as soon as its pixels
        // are copied out.
        RenderTexture previous = RenderTexture.active;
        Texture2D readback = new Texture2D(texture.width, texture.height, TextureFormat.RGBA32, false);
        RenderTexture.active = texture;
        readback.ReadPixels(new Rect(0, 0, texture.width, texture.height), 0, 0);
        RenderTexture.active = previous;
        Color32[] pixels = readback.GetPixels32();
        Object.Destroy(readback);

        // Colours are compared as 0–255 bytes, and alpha is ignored. A pixel counts as drawn if R,
        // G or B differs by more than 4: against a background of (0,0,0), the pixel (3,5,0) counts
        // because green differs by 5.
        Color32 bg = background;
        int drawn = 0;
        foreach (Color32 pixel in pixels)
        {
            if (Mathf.Abs(pixel.r - bg.r) > 4 || Mathf.Abs(pixel.g - bg.g) > 4 || Mathf.Abs(pixel.b - bg.b) > 4)
            {
                drawn++;
            }
        }

        // The index is row height/2 times width, plus column width/2. For a 256x128 texture that
        // is 64*256+128 = 16512.
        Color32 center = pixels.Length > 0 ? pixels[(texture.height / 2) * texture.width + texture.width / 2] : default;
        Debug.Log($"[{scope}][PreviewRT:{label}] size={texture.width}x{texture.height} drawn={drawn}/{pixels.Length} ({(pixels.Length > 0 ? drawn * 100f / pixels.Length : 0f):F1}%) center={center}");
    }

    /// <summary>RawImage の表示状態の要約（診断ログ用）。</summary>
    public static string DescribeRawImage(RawImage image)
    {
        if (image == null)
        {
            return "<null>";
        }

        Texture texture = image.texture;
        return $"{image.name}, enabled={image.enabled}, active={image.gameObject.activeInHierarchy}, color={image.color}, "
            + $"texture={(texture != null ? $"{texture.name} {texture.width}x{texture.height}" : "<null>")}";
    }

    /// <summary>カメラが対象の Bounds をどう写しているかの要約（診断ログ用）。</summary>
    public static string DescribeCamera(Camera camera, Bounds bounds, RenderTexture texture)
    {
        if (camera == null)
        {
            return "<null>";
        }

        // In the viewport result, x and y within 0..1 put the bounds centre on screen, and a
        // negative z puts it behind the camera.
        Vector3 viewportCenter = camera.WorldToViewportPoint(bounds.center);
        return $"{camera.name}, enabled={camera.enabled}, pos={camera.transform.position}, rot={camera.transform.eulerAngles}, "
            + $"ortho={camera.orthographic} size={camera.orthographicSize:F3} aspect={camera.aspect:F3} "
            + $"near={camera.nearClipPlane:F3} far={camera.farClipPlane:F1} mask=0x{camera.cullingMask:X8} "
            + $"target={(camera.targetTexture != null ? camera.targetTexture.name : "screen")} rtMatches={camera.targetTexture == texture} "
            + $"boundsViewport={viewportCenter}";
    }
}
