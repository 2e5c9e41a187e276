/*
 * Sets up a camera that renders a model preview by turning off HDR, MSAA and occlusion culling,
 * then logs a one-line summary of the camera. The summary covers the target size, projection,
 * clear flags, culling mask and active render pipeline, and DescribeRenderer can also be called on
 * its own.
 */
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// モデルのプレビュー用カメラ（RenderTexture へ描く）に、描画パイプラインを問わず要る設定をそろえる。
/// HDR と MSAA を切って RenderTexture の色と透過をそのまま読めるようにし、設定内容をログへ残す。
/// </summary>
public static class RM_ModelPreviewCameraUtility
{
    public static void ConfigureForModelPreview(Camera camera, string scope)
    {
        // A null camera is skipped quietly, and nothing is logged.
        if (camera == null)
        {
            return;
        }

        camera.allowHDR = false;
        camera.allowMSAA = false;
        camera.useOcclusionCulling = false;
        Debug.Log($"[ModelPreviewCamera] {scope}: {DescribeRenderer(camera)}");
    }

    /// <summary>カメラと描画先・パイプラインの要約（診断ログ用）。</summary>
    public static string DescribeRenderer(Camera camera)
    {
        if (camera == null)
        {
            return "camera=none";
        }

        RenderTexture target = camera.targetTexture;
        // The target falls back to "screen" when no RenderTexture is assigned. The mask is printed
        // as eight hex digits, and the pipeline shows "built-in" when no render pipeline asset is
        // active.
        return $"camera={camera.name} target={(target != null ? target.width + "x" + target.height : "screen")}"
            + $" ortho={camera.orthographic} clear={camera.clearFlags} mask=0x{camera.cullingMask:X8}"
            + $" pipeline={(GraphicsSettings.currentRenderPipeline != null ? GraphicsSettings.currentRenderPipeline.name : "built-in")}";
    }
}
