/*
 * Composes a streaming preview frame on the CPU and feeds it to the OBS output at up to 30 frames
 * per second. While RM_ObsStreamService.IsRunning, LateUpdate lazily creates a RenderTexture of
 * the service's frame size, asks the RM_AituberStreamingUi on the same GameObject to render into
 * it, reads the result back and passes the pixels to SubmitFrame. TryRender clears a Color buffer
 * to the background, fits a frame rectangle to the preview aspect, blends each visible layer in
 * list order, then uploads the buffer to a Texture2D and blits it to the destination. The render
 * texture, composite and per-size readback textures are reused across frames and destroyed in
 * OnDestroy.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// 配信画面のプレビュー枠（背景・アクセサリ画像、ライブプレビュー、動画オーバーレイ）をプリセットのレイヤー順に
/// 1 枚へ合成する。配信画面（RM_AituberStreamingUi と同じオブジェクト）に置かれ、OBS 出力が動いている間は
/// 配信画面に OBS 用フレームを描かせ、その画素を RM_ObsStreamService の JPEG 変換へ渡す。
/// </summary>
public sealed class RM_ObsFrameComposer : MonoBehaviour
{
    /// <summary>
    /// Target gap between submitted frames (30 per second). It is measured in unscaled time, so
    /// Time.timeScale does not slow or stop the output.
    /// </summary>
    private const float FrameIntervalSeconds = 1f / 30f;

    /// <summary>
    /// Holds one CPU readback texture per source size. ReadPixels reuses it on every frame, so
    /// reading the live preview, the video overlay and the OBS frame does not allocate new textures
    /// each time.
    /// </summary>
    private readonly Dictionary<Vector2Int, Texture2D> _readbackTextures = new Dictionary<Vector2Int, Texture2D>();
    private RenderTexture _obsFrame;
    /// <summary>
    /// TryRender always reallocates _composite and _pixels together, so _pixels.Length equals width
    /// × height. _pixels is indexed y * width + x with row 0 at the bottom, as Texture2D pixel
    /// arrays are.
    /// </summary>
    private Texture2D _composite;
    private Color[] _pixels;
    /// <summary>
    /// LateUpdate skips until unscaled time reaches this value. It starts at 0, so the first
    /// running frame renders immediately.
    /// </summary>
    private float _nextFrameAt;

    private void LateUpdate()
    {
        if (!RM_ObsStreamService.IsRunning || Time.unscaledTime < _nextFrameAt)
        {
            return;
        }

        // The next slot is set before the component check, so a missing RM_AituberStreamingUi
        // still costs only one GetComponent per interval. The slot counts from the current time
        // rather than the previous slot, so a late frame pushes later frames back instead of
        // catching up.
        _nextFrameAt = Time.unscaledTime + FrameIntervalSeconds;
        var streamingUi = GetComponent<RM_AituberStreamingUi>();
        if (streamingUi == null)
        {
            return;
        }

        if (_obsFrame == null)
        {
            _obsFrame = new RenderTexture(RM_ObsStreamService.FrameWidth, RM_ObsStreamService.FrameHeight, 0, RenderTextureFormat.ARGB32)
            {
                name = "AITuberObsFrameRT"
            };
            _obsFrame.Create();
        }

        // A frame is read back and submitted only when the streaming UI reports that it rendered;
        // otherwise this slot sends nothing.
        if (streamingUi.TryRenderObsFrameWithVideoOverlay(_obsFrame))
        {
            RM_ObsStreamService.SubmitFrame(ReadPixels(_obsFrame));
        }
    }

    private void OnDestroy()
    {
        if (_obsFrame != null)
        {
            _obsFrame.Release();
            Destroy(_obsFrame);
        }
        if (_composite != null)
        {
            Destroy(_composite);
        }
        foreach (var texture in _readbackTextures.Values)
        {
            Destroy(texture);
        }
    }

    /// <summary>
    /// destination へプレビュー枠を合成する。枠はプレビューの縦横比で destination の中央に収め、
    /// 枠の外と何も描かれない所は background のまま残す。
    /// </summary>
    public bool TryRender(
        RenderTexture destination,
        Camera previewCamera,
        bool hasCharacter,
        int previewWidth,
        int previewHeight,
        Color background,
        IReadOnlyList<RM_AituberStreamingPresetCatalog.PreviewFrameLayer> layers,
        RawImage livePreviewImage,
        RawImage videoOverlayImage,
        RenderTexture videoOverlayTexture,
        Material videoOverlayMaterial)
    {
        int width = destination.width;
        int height = destination.height;
        // Buffers are reallocated only when the destination size changes. Otherwise the same
        // texture and array are reused on every call.
        if (_composite == null || _composite.width != width || _composite.height != height)
        {
            if (_composite != null)
            {
                Destroy(_composite);
            }
            _composite = new Texture2D(width, height, TextureFormat.RGBA32, false);
            _pixels = new Color[width * height];
        }

        // Every call starts from a flat background, so nothing from the previous frame survives.
        // Any pixel that no layer covers keeps the background colour.
        for (int i = 0; i < _pixels.Length; i++)
        {
            _pixels[i] = background;
        }

        // The frame keeps the preview's aspect, falling back to 16:9 when previewHeight is 0 or
        // less. Example: a 1280×720 destination and a 1000×1000 preview give aspect 1, so
        // FitRectInside returns (280, 0, 720, 720).
        Rect frameRect = FitRectInside(new Rect(0f, 0f, width, height), previewHeight > 0 ? previewWidth / (float)previewHeight : 16f / 9f);
        // Layers are blended in list order, so later entries draw over earlier ones.
        foreach (var layer in layers)
        {
            if (layer == null || !layer.Visible)
            {
                continue;
            }

            switch (layer.Kind)
            {
                case RM_AituberStreamingPresetCatalog.PreviewLayerKind.Background:
                case RM_AituberStreamingPresetCatalog.PreviewLayerKind.Accessory:
                    DrawImageLayer(layer, frameRect, width, height);
                    break;
                case RM_AituberStreamingPresetCatalog.PreviewLayerKind.LivePreview:
                    if (hasCharacter && livePreviewImage != null && livePreviewImage.isActiveAndEnabled && livePreviewImage.texture is RenderTexture liveTexture)
                    {
                        // The camera renders right now only when it targets the texture being
                        // read. This way the readback holds this frame's view rather than the last
                        // one the camera drew.
                        if (previewCamera != null && previewCamera.enabled && previewCamera.targetTexture == liveTexture)
                        {
                            previewCamera.Render();
                        }
                        var live = ReadPixels(liveTexture);
                        Draw(live, liveTexture.width, liveTexture.height, new Rect(0f, 0f, liveTexture.width, liveTexture.height), frameRect, livePreviewImage.color, width, height);
                    }
                    break;
                case RM_AituberStreamingPresetCatalog.PreviewLayerKind.VideoOverlay:
                    if (videoOverlayImage != null && videoOverlayImage.isActiveAndEnabled && videoOverlayTexture != null)
                    {
                        var video = ReadPixels(videoOverlayTexture);
                        // The chroma key works on the read-back copy, so the overlay's render
                        // texture itself is left unchanged.
                        ApplyChromaKey(video, videoOverlayTexture.width, videoOverlayTexture.height, videoOverlayMaterial);
                        Draw(video, videoOverlayTexture.width, videoOverlayTexture.height, new Rect(0f, 0f, videoOverlayTexture.width, videoOverlayTexture.height), frameRect, videoOverlayImage.color, width, height);
                    }
                    break;
            }
        }

        // Each Color is converted to Color32, which allocates a new array on every call. Apply
        // then uploads the pixels without mipmaps.
        _composite.SetPixels32(System.Array.ConvertAll(_pixels, pixel => (Color32)pixel));
        _composite.Apply(false, false);
        Graphics.Blit(_composite, destination);
        return true;
    }

    // 画像レイヤー: スプライトがあればその画像、なければ色の矩形（uGUI の Image と同じ見た目）。
    private void DrawImageLayer(RM_AituberStreamingPresetCatalog.PreviewFrameLayer layer, Rect frameRect, int width, int height)
    {
        // The rectangle is placed like a RectTransform: anchors are fractions of the frame
        // rectangle, and offsets are added in destination pixels. Example: with frame (280, 0,
        // 720, 720), AnchorMin (0, 0), AnchorMax (1, 0.2) and zero offsets, the layer covers (280,
        // 0, 720, 144), with y counted up from the bottom.
        var rect = new Rect(
            frameRect.x + layer.AnchorMin.x * frameRect.width + layer.OffsetMin.x,
            frameRect.y + layer.AnchorMin.y * frameRect.height + layer.OffsetMin.y,
            (layer.AnchorMax.x - layer.AnchorMin.x) * frameRect.width + (layer.OffsetMax.x - layer.OffsetMin.x),
            (layer.AnchorMax.y - layer.AnchorMin.y) * frameRect.height + (layer.OffsetMax.y - layer.OffsetMin.y));
        if (layer.Sprite == null)
        {
            // Without a sprite, one white source pixel is stretched over the rectangle, so the
            // layer draws as a flat rectangle in layer.Color.
            Draw(null, 1, 1, new Rect(0f, 0f, 1f, 1f), rect, layer.Color, width, height);
            return;
        }

        Rect spriteRect = layer.Sprite.rect;
        if (layer.PreserveAspect && spriteRect.height > 0f)
        {
            // With PreserveAspect, the rectangle is shrunk to the sprite's own aspect and centred,
            // instead of stretching the sprite.
            rect = FitRectInside(rect, spriteRect.width / spriteRect.height);
        }
        Texture2D texture = layer.Sprite.texture;
        // sprite.rect selects only the sprite's region of its texture, so a sprite packed in an
        // atlas samples just its own pixels.
        Draw(texture.GetPixels32(), texture.width, texture.height, spriteRect, rect, layer.Color, width, height);
    }

    // source（下の行から並ぶ画素、null なら白一色）の sourceRect を destRect へ引き伸ばし、tint を掛けてアルファ合成する。
    private void Draw(Color32[] source, int sourceWidth, int sourceHeight, Rect sourceRect, Rect destRect, Color tint, int width, int height)
    {
        if (destRect.width <= 0f || destRect.height <= 0f)
        {
            return;
        }

        // Floor and ceil widen the covered range to whole pixels, and the range is clipped to the
        // destination. A rectangle that is partly off-screen draws only its visible part.
        int xMin = Mathf.Max(0, Mathf.FloorToInt(destRect.xMin));
        int xMax = Mathf.Min(width, Mathf.CeilToInt(destRect.xMax));
        int yMin = Mathf.Max(0, Mathf.FloorToInt(destRect.yMin));
        int yMax = Mathf.Min(height, Mathf.CeilToInt(destRect.yMax));
        for (int y = yMin; y < yMax; y++)
        {
            // Samples the nearest source pixel at each destination pixel centre. Example: with
            // destRect.y 0, height 144 and a 72-pixel-high source, row 10 reads (10.5 / 144) × 72
            // = 5.25 and truncates to row 5. The clamp keeps edge rounding inside the source.
            int sy = Mathf.Clamp((int)(sourceRect.y + (y + 0.5f - destRect.y) / destRect.height * sourceRect.height), 0, sourceHeight - 1);
            for (int x = xMin; x < xMax; x++)
            {
                int sx = Mathf.Clamp((int)(sourceRect.x + (x + 0.5f - destRect.x) / destRect.width * sourceRect.width), 0, sourceWidth - 1);
                Color color = source != null ? (Color)source[sy * sourceWidth + sx] : Color.white;
                // Source alpha and tint alpha multiply. When the result is zero, the destination
                // pixel is left untouched.
                float a = color.a * tint.a;
                if (a <= 0f)
                {
                    continue;
                }

                int index = y * width + x;
                Color under = _pixels[index];
                // Straight-alpha "over" blending: the pixel below contributes under.a × (1 − a),
                // and the colours are divided by the combined alpha. Painting a = 0.5 over an
                // opaque pixel gives underWeight 0.5 and alpha 1, an even mix. Alpha is never
                // below a, so the division is never by zero.
                float underWeight = under.a * (1f - a);
                float alpha = a + underWeight;
                _pixels[index] = new Color(
                    (color.r * tint.r * a + under.r * underWeight) / alpha,
                    (color.g * tint.g * a + under.g * underWeight) / alpha,
                    (color.b * tint.b * a + under.b * underWeight) / alpha,
                    alpha);
            }
        }
    }

    // 動画オーバーレイのマテリアル（Hidden/AITuber/ChromaKeyFromCorner）と同じく、左上隅の色をキー色として抜き、キー色のかぶりを抑える。
    private static void ApplyChromaKey(Color32[] pixels, int width, int height, Material material)
    {
        // Nothing is keyed unless the material exists and its _UseChromaKey value is at least 0.5.
        if (material == null || material.GetFloat("_UseChromaKey") < 0.5f || pixels.Length == 0)
        {
            return;
        }

        float tolerance = material.GetFloat("_KeyTolerance");
        // Softness is kept above zero because it divides the alpha ramp below.
        float softness = Mathf.Max(0.0001f, material.GetFloat("_KeySoftness"));
        float spill = material.GetFloat("_SpillSuppression");
        // Rows run from the bottom, so index (height − 1) × width is the first pixel of the top
        // row, the top-left corner.
        Color32 key = pixels[(height - 1) * width];
        // Spill suppression acts on the key's strongest channel; ties go to green, then red. A key
        // of (0, 255, 0) gives channel 1.
        int keyChannel = key.g >= key.r && key.g >= key.b ? 1 : key.r >= key.b ? 0 : 2;
        for (int i = 0; i < pixels.Length; i++)
        {
            Color32 pixel = pixels[i];
            float dr = (pixel.r - key.r) / 255f;
            float dg = (pixel.g - key.g) / 255f;
            float db = (pixel.b - key.b) / 255f;
            float distance = Mathf.Sqrt(dr * dr + dg * dg + db * db);
            // Alpha is 0 within tolerance of the key, then rises linearly to the full original
            // alpha over the next softness units of RGB distance (range 0 to √3). With tolerance
            // 0.3 and softness 0.1, a distance of 0.35 keeps half the alpha.
            pixel.a = (byte)(pixel.a * Mathf.Clamp01((distance - tolerance) / softness));
            int r = pixel.r, g = pixel.g, b = pixel.b;
            // Spill is reduced only where the key's channel exceeds both others, by pulling it
            // toward the larger of them. With g = 200, max(r, b) = 100 and spill 0.5, g becomes
            // 150.
            if (keyChannel == 0 && r > Mathf.Max(g, b))
            {
                r = (int)Mathf.Lerp(r, Mathf.Max(g, b), spill);
            }
            else if (keyChannel == 1 && g > Mathf.Max(r, b))
            {
                g = (int)Mathf.Lerp(g, Mathf.Max(r, b), spill);
            }
            else if (keyChannel == 2 && b > Mathf.Max(r, g))
            {
                b = (int)Mathf.Lerp(b, Mathf.Max(r, g), spill);
            }
            pixels[i] = new Color32((byte)r, (byte)g, (byte)b, pixel.a);
        }
    }

    private Color32[] ReadPixels(RenderTexture source)
    {
        var size = new Vector2Int(source.width, source.height);
        if (!_readbackTextures.TryGetValue(size, out var readback))
        {
            readback = new Texture2D(size.x, size.y, TextureFormat.RGBA32, false);
            _readbackTextures[size] = readback;
        }

        // The active render target is saved and restored, so reading back does not change where
        // later GPU reads and blits go.
        var previousActive = RenderTexture.active;
        RenderTexture.active = source;
        readback.ReadPixels(new Rect(0f, 0f, size.x, size.y), 0, 0);
        readback.Apply(false, false);
        RenderTexture.active = previousActive;
        // GetPixels32 returns a fresh array, so callers can modify it (as the chroma key does)
        // without touching the cached texture.
        return readback.GetPixels32();
    }

    /// <summary>
    /// Returns the largest rectangle of the given aspect centred inside the container. If the
    /// container has no positive size or the aspect is not positive, the container comes back
    /// unchanged.
    /// </summary>
    private static Rect FitRectInside(Rect container, float contentAspect)
    {
        if (container.width <= 0f || container.height <= 0f || contentAspect <= 0f)
        {
            return container;
        }

        if (container.width / container.height > contentAspect)
        {
            float fittedWidth = container.height * contentAspect;
            return new Rect(container.x + (container.width - fittedWidth) * 0.5f, container.y, fittedWidth, container.height);
        }

        float fittedHeight = container.width / contentAspect;
        return new Rect(container.x, container.y + (container.height - fittedHeight) * 0.5f, container.width, fittedHeight);
    }
}
