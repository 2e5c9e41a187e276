/*
 * Builds the modal's UI sprites at runtime instead of loading art. Each Create method allocates a
 * square RGBA32 texture and computes every pixel from a distance to a shape, so edges get about
 * one pixel of anti-aliased alpha. It then uploads the pixels and wraps the texture in a centred
 * sprite at 100 pixels per unit. Textures and sprites are passed through RegisterUiTexture and
 * RegisterUiSprite. Icon outlines are built in unit UV space by EvaluateIconSdf, which joins the
 * distance helpers with Min for union and Max(a, -b) for cutting b out of a.
 */
using UnityEngine;

public sealed partial class RM_ModelTexturePaintModal : MonoBehaviour
{
    /// <summary>
    /// Draws the outline of a rounded rectangle: its alpha is the coverage of the full shape minus
    /// the coverage of the same shape shrunk by ringThickness pixels. The equal slice border lets
    /// the sprite stretch as a 9-sliced frame without thickening the ring.
    /// </summary>
    private Sprite CreateRoundedRingSprite(
        int size,
        float radius,
        float ringThickness,
        int sliceBorder)
    {
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        // The local is replaced by whatever RegisterUiTexture returns, so the pixels below go into
        // that returned texture.
        texture = RegisterUiTexture(texture);
        Color32[] pixels = new Color32[size * size];
        // Pixel centres sit on integer coordinates, so the centre is (size - 1) / 2; for size 64
        // that is 31.5, which puts pixels 0 and 63 equally far from it.
        Vector2 center = new Vector2((size - 1f) * 0.5f, (size - 1f) * 0.5f);
        // The 1.2 pixel inset keeps the half-pixel anti-aliasing ramp inside the texture; for size
        // 64 the half extent is 30.8.
        Vector2 halfSize = new Vector2(size * 0.5f - 1.2f, size * 0.5f - 1.2f);

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = SdRoundBox(new Vector2(x, y) - center, halfSize, radius);
                // This maps signed distance to coverage over one pixel: distance -0.5 or less
                // gives 1, +0.5 or more gives 0, and 0 (on the edge) gives 0.5.
                float outerAlpha = Mathf.Clamp01(0.5f - distance);
                float innerAlpha = Mathf.Clamp01(0.5f - (distance + ringThickness));
                // With ringThickness 2, distance -1 gives outer 1 and inner 0, so alpha is 1;
                // distance -3 gives inner 1, so alpha is 0. The visible band is therefore about
                // two pixels wide.
                float ringAlpha = Mathf.Clamp01(outerAlpha - innerAlpha);
                pixels[y * size + x] = new Color32(
                    255,
                    255,
                    255,
                    (byte)Mathf.RoundToInt(ringAlpha * 255f));
            }
        }

        texture.SetPixels32(pixels);
        // Apply(false, false) uploads the pixels without recomputing mipmaps and keeps the texture
        // readable on the CPU.
        texture.Apply(false, false);
        Vector4 border = new Vector4(sliceBorder, sliceBorder, sliceBorder, sliceBorder);
        // FullRect mesh is used with the border so the sprite can be sliced; a tight mesh would
        // not suit 9-slicing.
        return RegisterUiSprite(Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border));
    }

    /// <summary>
    /// Produces a rounded-rectangle shadow that is opaque inside the shape and fades to transparent
    /// over softness pixels outside it, using a smoothstep curve.
    /// </summary>
    private Sprite CreateSoftShadowSprite(
        int size,
        float radius,
        float softness,
        int sliceBorder)
    {
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture = RegisterUiTexture(texture);
        Color32[] pixels = new Color32[size * size];
        Vector2 center = new Vector2((size - 1f) * 0.5f, (size - 1f) * 0.5f);
        // The shape is inset by softness plus one pixel, so the whole falloff fits inside the
        // texture and the edges reach zero alpha.
        Vector2 halfSize = new Vector2(size * 0.5f - softness - 1f, size * 0.5f - softness - 1f);

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = SdRoundBox(new Vector2(x, y) - center, halfSize, radius);
                // Max(1, softness) keeps the divisor at least one, so softness 0 cannot divide by
                // zero. Negative distances (inside the shape) clamp to a normalized value of 1.
                // With softness 8 and distance 4, normalized is 0.5.
                float normalized = 1f - Mathf.Clamp01(distance / Mathf.Max(1f, softness));
                // This is smoothstep 3t² - 2t³. Normalized 0.5 stays 0.5, and 0.75 becomes
                // 0.84375, which softens both ends of the fade.
                float smooth = normalized * normalized * (3f - (2f * normalized));
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(smooth * 255f));
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, false);
        Vector4 border = new Vector4(sliceBorder, sliceBorder, sliceBorder, sliceBorder);
        return RegisterUiSprite(Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect, border));
    }

    private Sprite CreateCircleFillSprite(int size)
    {
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture = RegisterUiTexture(texture);
        Color32[] pixels = new Color32[size * size];
        Vector2 center = new Vector2((size - 1f) * 0.5f, (size - 1f) * 0.5f);
        // A radius of 0.46 × size leaves a margin for the anti-aliased edge; for size 32 the
        // radius is 14.72 pixels.
        float radius = size * 0.46f;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center) - radius;
                float alpha = Mathf.Clamp01(0.5f - distance);
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, false);
        return RegisterUiSprite(Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f));
    }

    /// <summary>
    /// Draws a slider knob: a soft drop shadow with a filled disc composited over it. The disc is
    /// white in the middle with a teal rim.
    /// </summary>
    private Sprite CreateSliderKnobSprite(int size)
    {
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture = RegisterUiTexture(texture);
        Color32[] pixels = new Color32[size * size];
        Vector2 center = new Vector2((size - 1f) * 0.5f, (size - 1f) * 0.5f);
        // Unity texture rows start at the bottom, so a negative y offset moves the shadow 2.2
        // pixels down.
        Vector2 shadowCenter = center + new Vector2(0f, -2.2f);
        float radius = size * 0.38f;
        Color32 tealPrimary = PaintTheme.TealPrimary;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                Vector2 p = new Vector2(x, y);
                float shadowDistance = Vector2.Distance(p, shadowCenter) - radius;
                // The shadow fades linearly over 5.5 pixels beyond the disc radius. It is squared
                // below and capped at 0.22 alpha, so it stays faint and falls off quickly.
                float shadow = 1f - Mathf.Clamp01(shadowDistance / 5.5f);
                // Every pixel starts as shadow colour, even where shadow alpha is zero, so the
                // disc is always blended on top of the shadow.
                Color pixel = new Color(0.06f, 0.12f, 0.11f, shadow * shadow * 0.22f);

                float distance = Vector2.Distance(p, center) - radius;
                float knob = Mathf.Clamp01(0.5f - distance);
                // The body is only composited where the disc has some coverage, which skips
                // AlphaOver for pixels outside it.
                if (knob > 0.0f)
                {
                    // Ring reaches 1 only more than about 4.4 pixels inside the edge. The Lerp
                    // therefore gives a teal band roughly 4 to 5 pixels wide around a white
                    // centre.
                    float ring = Mathf.Clamp01(0.5f - (distance + 4.4f));
                    Color body = Color.Lerp(tealPrimary, Color.white, ring);
                    pixel = AlphaOver(pixel, new Color(body.r, body.g, body.b, knob));
                }
                // The straight-alpha Color is converted implicitly to Color32 when it is stored.
                pixels[y * size + x] = pixel;
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, false);
        return RegisterUiSprite(Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f));
    }

    /// <summary>
    /// Draws a brush cursor as two thin concentric bands, a dark outer one and a white inner one,
    /// so the outline stays visible on both light and dark surfaces.
    /// </summary>
    private Sprite CreateDualRingCursorSprite(int size)
    {
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture = RegisterUiTexture(texture);
        Color32[] pixels = new Color32[size * size];
        Vector2 center = new Vector2((size - 1f) * 0.5f, (size - 1f) * 0.5f);
        // A 1.5 pixel margin inside 0.46 × size leaves room for the outer band and its soft edge;
        // the inner band is 1.8 pixels further in.
        float radius = size * 0.46f - 1.5f;
        float inner = radius - 1.8f;

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float distance = Vector2.Distance(new Vector2(x, y), center);
                Color pixel = Color.clear;

                // The dark band is fully opaque within 0.65 pixels of radius + 0.7 and fades to 0
                // at 1.65 pixels. For example, distance radius + 2.35 gives 1 - 1 = 0.
                float darkBand = 1f - Mathf.Clamp01(Mathf.Abs(distance - (radius + 0.7f)) - 0.65f);
                if (darkBand > 0.0f)
                {
                    pixel = AlphaOver(pixel, new Color(0.08f, 0.10f, 0.12f, darkBand * 0.80f));
                }

                // The white band is blended after the dark one, so it covers the dark band
                // wherever their soft edges overlap.
                float whiteBand = 1f - Mathf.Clamp01(Mathf.Abs(distance - (inner + 0.7f)) - 0.75f);
                if (whiteBand > 0.0f)
                {
                    pixel = AlphaOver(pixel, new Color(1f, 1f, 1f, whiteBand * 0.96f));
                }

                pixels[y * size + x] = pixel;
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, false);
        return RegisterUiSprite(Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f));
    }

    /// <summary>
    /// Rasterizes one of the vector icons as a white alpha mask, so the sprite can be tinted by the
    /// UI.
    /// </summary>
    private Sprite CreateVectorIconSprite(int size, PaintIconKind kind)
    {
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, false);
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Bilinear;
        texture = RegisterUiTexture(texture);
        Color32[] pixels = new Color32[size * size];
        // EvaluateIconSdf returns distances in UV units. Dividing by aa turns them into a ramp
        // about 1.25 pixels wide; for size 64, aa is about 0.0195.
        float aa = 1.25f / size;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                // The +0.5 samples each pixel at its centre, so UV runs from 0.5 / size to 1 - 0.5
                // / size.
                Vector2 uv = new Vector2((x + 0.5f) / size, (y + 0.5f) / size);
                float distance = EvaluateIconSdf(uv, kind);
                float alpha = Mathf.Clamp01(0.5f - (distance / aa));
                pixels[y * size + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
            }
        }

        texture.SetPixels32(pixels);
        texture.Apply(false, false);
        return RegisterUiSprite(Sprite.Create(texture, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), 100f));
    }

    /// <summary>
    /// Returns a signed distance in UV units, negative inside the icon. Segment and ring helpers
    /// give unsigned distances, so subtracting a width turns a centreline into a stroke of that
    /// half-width. Unknown kinds return 1, which the caller renders fully transparent.
    /// </summary>
    private static float EvaluateIconSdf(Vector2 p, PaintIconKind kind)
    {
        switch (kind)
        {
            case PaintIconKind.Brush:
                {
                    // The brush lies along the diagonal. The handle tapers from 0.046 to 0.032
                    // toward the top right, a short thick ferrule sits below it, and the bristles
                    // widen to 0.068 toward the bottom left.
                    float handle = SdUnevenCapsule(p, new Vector2(0.45f, 0.45f), new Vector2(0.81f, 0.81f), 0.046f, 0.032f);
                    float ferrule = SdSegment(p, new Vector2(0.39f, 0.39f), new Vector2(0.43f, 0.43f)) - 0.056f;
                    float bristles = SdUnevenCapsule(p, new Vector2(0.17f, 0.17f), new Vector2(0.34f, 0.34f), 0.012f, 0.068f);
                    return Mathf.Min(handle, Mathf.Min(ferrule, bristles));
                }
            case PaintIconKind.Eraser:
                {
                    Vector2 q = p - new Vector2(0.48f, 0.50f);
                    // These values are cos 45° and sin 45°, so the eraser body is a rounded box
                    // tilted by 45 degrees.
                    Vector2 rotated = new Vector2(q.x * 0.70710677f + q.y * 0.70710677f,
                        -q.x * 0.70710677f + q.y * 0.70710677f);
                    float body = SdRoundBox(rotated, new Vector2(0.26f, 0.14f), 0.045f);
                    float cutLine = Mathf.Abs(rotated.x + 0.04f) - 0.018f;
                    // CutLine is a band 0.036 wide across the tilted body. Max(body, -cutLine)
                    // removes that band, which splits the body into two parts.
                    float stroke = Mathf.Max(body, -cutLine);
                    float shelf = SdSegment(p, new Vector2(0.22f, 0.17f), new Vector2(0.78f, 0.17f)) - 0.026f;
                    return Mathf.Min(stroke, shelf);
                }
            case PaintIconKind.Blur:
                {
                    // The drop shape is a capsule that is thin at the top and has a round bottom
                    // 0.24 wide. Subtracting an arc stroke in its lower-left quarter cuts a
                    // highlight line into it.
                    float dropStem = SdUnevenCapsule(p, new Vector2(0.50f, 0.84f), new Vector2(0.50f, 0.37f), 0.016f, 0.24f);
                    float dropRing = SdRingSegment(p - new Vector2(0.50f, 0.37f), 0.145f, 3.403392f, 4.6251225f) - 0.024f;
                    return Mathf.Max(dropStem, -dropRing);
                }
            case PaintIconKind.Smudge:
                {
                    // The smudge icon carves a small arc into the end of a thick capsule, then
                    // adds two horizontal strokes and a curved accent stroke.
                    float tail = SdUnevenCapsule(p, new Vector2(0.78f, 0.80f), new Vector2(0.38f, 0.44f), 0.092f, 0.08f);
                    float finger = SdRingSegment(p - new Vector2(0.38f, 0.44f), 0.046f, 3.3161256f, 4.7996554f) - 0.015f;
                    float carved = Mathf.Max(tail, -finger);
                    float strokeA = SdSegment(p, new Vector2(0.20f, 0.28f), new Vector2(0.66f, 0.28f)) - 0.028f;
                    float strokeB = SdSegment(p, new Vector2(0.28f, 0.17f), new Vector2(0.78f, 0.17f)) - 0.024f;
                    float accent = SdRingSegment(p - new Vector2(0.25f, 0.36f), 0.08f, 2.0071287f, 4.71238898f) - 0.026f;
                    return Mathf.Min(carved, Mathf.Min(accent, Mathf.Min(strokeA, strokeB)));
                }
            case PaintIconKind.Eyedropper:
                {
                    // Taking Abs of the capsule distance minus 0.052 and subtracting 0.018 turns
                    // the solid barrel into a hollow outline.
                    float barrel = Mathf.Abs(SdSegment(p, new Vector2(0.21f, 0.21f), new Vector2(0.56f, 0.56f)) - 0.052f) - 0.018f;
                    float tip = SdSegment(p, new Vector2(0.16f, 0.16f), new Vector2(0.23f, 0.23f)) - 0.024f;
                    float bulb = SdSegment(p, new Vector2(0.46f, 0.64f), new Vector2(0.64f, 0.46f)) - 0.034f;
                    float grip = SdSegment(p, new Vector2(0.58f, 0.58f), new Vector2(0.77f, 0.77f)) - 0.082f;
                    return Mathf.Min(Mathf.Min(barrel, tip), Mathf.Min(bulb, grip));
                }
            case PaintIconKind.OrbitPan:
                {
                    // The pan icon is a cross of two strokes, with a chevron made of two short
                    // strokes at each of its four ends.
                    float vertical = SdSegment(p, new Vector2(0.50f, 0.16f), new Vector2(0.50f, 0.84f)) - 0.028f;
                    float horizontal = SdSegment(p, new Vector2(0.16f, 0.50f), new Vector2(0.84f, 0.50f)) - 0.028f;
                    float topA = SdSegment(p, new Vector2(0.50f, 0.85f), new Vector2(0.39f, 0.73f)) - 0.028f;
                    float topB = SdSegment(p, new Vector2(0.50f, 0.85f), new Vector2(0.61f, 0.73f)) - 0.028f;
                    float bottomA = SdSegment(p, new Vector2(0.50f, 0.15f), new Vector2(0.39f, 0.27f)) - 0.028f;
                    float bottomB = SdSegment(p, new Vector2(0.50f, 0.15f), new Vector2(0.61f, 0.27f)) - 0.028f;
                    float leftA = SdSegment(p, new Vector2(0.15f, 0.50f), new Vector2(0.27f, 0.61f)) - 0.028f;
                    float leftB = SdSegment(p, new Vector2(0.15f, 0.50f), new Vector2(0.27f, 0.39f)) - 0.028f;
                    float rightA = SdSegment(p, new Vector2(0.85f, 0.50f), new Vector2(0.73f, 0.61f)) - 0.028f;
                    float rightB = SdSegment(p, new Vector2(0.85f, 0.50f), new Vector2(0.73f, 0.39f)) - 0.028f;
                    float arrows = Mathf.Min(
                        Mathf.Min(Mathf.Min(topA, topB), Mathf.Min(bottomA, bottomB)),
                        Mathf.Min(Mathf.Min(leftA, leftB), Mathf.Min(rightA, rightB)));
                    return Mathf.Min(Mathf.Min(vertical, horizontal), arrows);
                }
            case PaintIconKind.Symmetry:
                {
                    float stem = SdSegment(p, new Vector2(0.50f, 0.14f), new Vector2(0.50f, 0.26f)) - 0.024f;
                    float rib = SdSegment(p, new Vector2(0.50f, 0.36f), new Vector2(0.50f, 0.47f)) - 0.024f;
                    float rib2 = SdSegment(p, new Vector2(0.50f, 0.56f), new Vector2(0.50f, 0.67f)) - 0.024f;
                    float rib3 = SdSegment(p, new Vector2(0.50f, 0.76f), new Vector2(0.50f, 0.87f)) - 0.024f;
                    // Four short vertical strokes along x = 0.5 form a dashed mirror axis.
                    float guide = Mathf.Min(Mathf.Min(stem, rib), Mathf.Min(rib2, rib3));
                    float left = SdTriangle(p, new Vector2(0.14f, 0.26f), new Vector2(0.40f, 0.50f), new Vector2(0.14f, 0.74f));
                    // The left triangle is filled. The right one becomes an outline: Abs(d + 0.02)
                    // - 0.024 draws a stroke centred 0.02 inside its edge.
                    float right = Mathf.Abs(SdTriangle(p, new Vector2(0.86f, 0.26f), new Vector2(0.60f, 0.50f), new Vector2(0.86f, 0.74f)) + 0.02f) - 0.024f;
                    return Mathf.Min(guide, Mathf.Min(left, right));
                }
            case PaintIconKind.Undo:
                {
                    Vector2 center = new Vector2(0.54f, 0.44f);
                    // The arc runs from about -35° to about 175° around the centre. The two
                    // strokes below meet at (0.26, 0.52) to form the arrowhead.
                    float arc = SdRingSegment(p - center, 0.24f, -0.61086524f, 3.05432619f) - 0.036f;
                    float head = SdSegment(p, new Vector2(0.26f, 0.52f), new Vector2(0.24f, 0.72f)) - 0.036f;
                    float barb = SdSegment(p, new Vector2(0.26f, 0.52f), new Vector2(0.45f, 0.55f)) - 0.036f;
                    return Mathf.Min(arc, Mathf.Min(head, barb));
                }
            case PaintIconKind.Redo:
                // Redo reuses the Undo shape mirrored left to right by sampling it at 1 - x.
                return EvaluateIconSdf(new Vector2(1f - p.x, p.y), PaintIconKind.Undo);
            case PaintIconKind.Reset:
                {
                    Vector2 center = new Vector2(0.5f, 0.5f);
                    // The arc spans about -125° to 155°, which leaves a gap at the upper left
                    // where the arrowhead strokes meet at (0.25, 0.61).
                    float arc = SdRingSegment(p - center, 0.27f, -2.1816616f, 2.7052603f) - 0.034f;
                    float head = SdSegment(p, new Vector2(0.25f, 0.61f), new Vector2(0.23f, 0.79f)) - 0.034f;
                    float barb = SdSegment(p, new Vector2(0.25f, 0.61f), new Vector2(0.43f, 0.63f)) - 0.034f;
                    return Mathf.Min(arc, Mathf.Min(head, barb));
                }
            case PaintIconKind.SaveCheck:
                {
                    // The two strokes of the check mark share the vertex (0.41, 0.29), so the
                    // joint has no seam.
                    float a = SdSegment(p, new Vector2(0.20f, 0.50f), new Vector2(0.41f, 0.29f)) - 0.045f;
                    float b = SdSegment(p, new Vector2(0.41f, 0.29f), new Vector2(0.81f, 0.72f)) - 0.045f;
                    return Mathf.Min(a, b);
                }
            case PaintIconKind.BackArrow:
                {
                    // The arrow points left: both head strokes start at x = 0.23, just past the
                    // shaft's start at 0.24.
                    float shaft = SdSegment(p, new Vector2(0.24f, 0.50f), new Vector2(0.78f, 0.50f)) - 0.038f;
                    float upper = SdSegment(p, new Vector2(0.23f, 0.50f), new Vector2(0.46f, 0.72f)) - 0.038f;
                    float lower = SdSegment(p, new Vector2(0.23f, 0.50f), new Vector2(0.46f, 0.28f)) - 0.038f;
                    return Mathf.Min(shaft, Mathf.Min(upper, lower));
                }
            case PaintIconKind.SwapColors:
                {
                    // One path runs across the top and down the right side. Arrowheads at (0.25,
                    // 0.72) and (0.72, 0.25) mark its two ends.
                    float upper = SdSegment(p, new Vector2(0.28f, 0.72f), new Vector2(0.72f, 0.72f)) - 0.032f;
                    float upperR = SdSegment(p, new Vector2(0.72f, 0.72f), new Vector2(0.72f, 0.28f)) - 0.032f;
                    float ah = SdSegment(p, new Vector2(0.25f, 0.72f), new Vector2(0.39f, 0.84f)) - 0.030f;
                    float al = SdSegment(p, new Vector2(0.25f, 0.72f), new Vector2(0.39f, 0.60f)) - 0.030f;
                    float bh = SdSegment(p, new Vector2(0.72f, 0.25f), new Vector2(0.60f, 0.39f)) - 0.030f;
                    float bl = SdSegment(p, new Vector2(0.72f, 0.25f), new Vector2(0.84f, 0.39f)) - 0.030f;
                    return Mathf.Min(Mathf.Min(upper, upperR), Mathf.Min(Mathf.Min(ah, al), Mathf.Min(bh, bl)));
                }
            case PaintIconKind.FaceFocus:
                {
                    // A circular outline of radius 0.14 sits above an arc centred lower down, and
                    // four L-shaped brackets frame the corners.
                    float nose = Mathf.Abs(Vector2.Distance(p, new Vector2(0.50f, 0.57f)) - 0.14f) - 0.026f;
                    float brow = SdRingSegment(p - new Vector2(0.50f, 0.20f), 0.22f, 0.43633232f, 2.7052603f) - 0.026f;
                    float tl0 = SdSegment(p, new Vector2(0.16f, 0.84f), new Vector2(0.30f, 0.84f)) - 0.024f;
                    float tl1 = SdSegment(p, new Vector2(0.16f, 0.84f), new Vector2(0.16f, 0.70f)) - 0.024f;
                    float tr0 = SdSegment(p, new Vector2(0.84f, 0.84f), new Vector2(0.70f, 0.84f)) - 0.024f;
                    float tr1 = SdSegment(p, new Vector2(0.84f, 0.84f), new Vector2(0.84f, 0.70f)) - 0.024f;
                    float bl0 = SdSegment(p, new Vector2(0.16f, 0.16f), new Vector2(0.30f, 0.16f)) - 0.024f;
                    float bl1 = SdSegment(p, new Vector2(0.16f, 0.16f), new Vector2(0.16f, 0.30f)) - 0.024f;
                    float br0 = SdSegment(p, new Vector2(0.84f, 0.16f), new Vector2(0.70f, 0.16f)) - 0.024f;
                    float br1 = SdSegment(p, new Vector2(0.84f, 0.16f), new Vector2(0.84f, 0.30f)) - 0.024f;
                    float corners = Mathf.Min(Mathf.Min(Mathf.Min(tl0, tl1), Mathf.Min(tr0, tr1)),
                        Mathf.Min(Mathf.Min(bl0, bl1), Mathf.Min(br0, br1)));
                    return Mathf.Min(Mathf.Min(nose, brow), corners);
                }
            default:
                // A distance of 1 is far outside any pixel ramp, so an unknown kind gives a fully
                // transparent icon.
                return 1f;
        }
    }

    /// <summary>
    /// Signed distance to a box centred at the origin with half extents b and rounded corners of
    /// radius r. For example, b = (10, 10), r = 3 and p = (12, 0) give q = (5, -7), so the distance
    /// is 5 + 0 - 3 = 2.
    /// </summary>
    private static float SdRoundBox(Vector2 p, Vector2 b, float r)
    {
        // Limiting the radius to the smaller half extent keeps q meaningful when r exceeds the
        // box; the shape then becomes a capsule or circle.
        float radius = Mathf.Min(r, Mathf.Min(b.x, b.y));
        Vector2 q = new Vector2(Mathf.Abs(p.x), Mathf.Abs(p.y)) - b + new Vector2(radius, radius);
        return Vector2.Max(q, Vector2.zero).magnitude + Mathf.Min(Mathf.Max(q.x, q.y), 0f) - radius;
    }

    /// <summary>
    /// Unsigned distance from p to segment ab. The method projects p onto the line, clamps the
    /// parameter to the segment, and measures to that point.
    /// </summary>
    private static float SdSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 pa = p - a;
        Vector2 ba = b - a;
        // The floor on squared length keeps a zero-length segment from dividing by zero; t then
        // becomes 0 and the distance is to a.
        float h = Mathf.Max(1e-6f, Vector2.Dot(ba, ba));
        float t = Mathf.Clamp01(Vector2.Dot(pa, ba) / h);
        return (pa - (ba * t)).magnitude;
    }

    /// <summary>
    /// Signed distance to two circles (radius ra at pa, rb at pb) joined by their outer tangent
    /// lines. The method moves pa to the origin and rotates so that pb lies on the +y axis.
    /// Mirroring x with Abs means only one side needs to be solved.
    /// </summary>
    private static float SdUnevenCapsule(Vector2 p, Vector2 pa, Vector2 pb, float ra, float rb)
    {
        p -= pa;
        pb -= pa;
        float h = Vector2.Dot(pb, pb);
        // When the two ends coincide there is no axis to rotate onto, so the shape is treated as a
        // circle of radius ra.
        if (h < 1e-6f)
        {
            return p.magnitude - ra;
        }
        Vector2 q = new Vector2(Vector2.Dot(p, new Vector2(pb.y, -pb.x)), Vector2.Dot(p, pb)) / Mathf.Sqrt(h);
        q.x = Mathf.Abs(q.x);
        float b = ra - rb;
        // C is a unit vector, since (h - b² + b²) / h = 1. The Max(0) keeps the Sqrt defined when
        // the radius difference is larger than the capsule length.
        Vector2 c = new Vector2(Mathf.Sqrt(Mathf.Max(0f, h - b * b)), b) / Mathf.Sqrt(h);
        // K picks the closest feature. Negative k means the start circle is closest, k beyond c.x
        // × length means the end circle is closest, and otherwise the tangent side is closest, at
        // distance m - ra.
        float k = c.x * q.y - c.y * q.x;
        float m = Vector2.Dot(c, q);
        float n = Vector2.Dot(q, q);
        if (k < 0f) return Mathf.Sqrt(Mathf.Max(0f, n)) - ra;
        if (k > c.x * Mathf.Sqrt(h)) return Mathf.Sqrt(Mathf.Max(0f, n + h - 2f * q.y * Mathf.Sqrt(h))) - rb;
        return m - ra;
    }

    /// <summary>
    /// Signed distance to a triangle, negative inside. Each pq is the vector from p to the nearest
    /// point on one edge. The winding sign makes the result independent of vertex order.
    /// </summary>
    private static float SdTriangle(Vector2 p, Vector2 p0, Vector2 p1, Vector2 p2)
    {
        Vector2 e0 = p1 - p0;
        Vector2 e1 = p2 - p1;
        Vector2 e2 = p0 - p2;
        Vector2 v0 = p - p0;
        Vector2 v1 = p - p1;
        Vector2 v2 = p - p2;
        Vector2 pq0 = v0 - (e0 * Mathf.Clamp01(Vector2.Dot(v0, e0) / Mathf.Max(1e-6f, Vector2.Dot(e0, e0))));
        Vector2 pq1 = v1 - (e1 * Mathf.Clamp01(Vector2.Dot(v1, e1) / Mathf.Max(1e-6f, Vector2.Dot(e1, e1))));
        Vector2 pq2 = v2 - (e2 * Mathf.Clamp01(Vector2.Dot(v2, e2) / Mathf.Max(1e-6f, Vector2.Dot(e2, e2))));
        float sign = Mathf.Sign((e0.x * e2.y) - (e0.y * e2.x));
        // Vector2.Min works per component. D.x becomes the smallest squared edge distance, and d.y
        // becomes the smallest side test, which is negative whenever p lies outside any edge.
        Vector2 d = Vector2.Min(
            Vector2.Min(
                new Vector2(Vector2.Dot(pq0, pq0), sign * ((v0.x * e0.y) - (v0.y * e0.x))),
                new Vector2(Vector2.Dot(pq1, pq1), sign * ((v1.x * e1.y) - (v1.y * e1.x)))),
            new Vector2(Vector2.Dot(pq2, pq2), sign * ((v2.x * e2.y) - (v2.y * e2.x))));
        // Mathf.Sign returns 1 for zero, so a point exactly on the edge has distance zero and
        // counts as inside.
        return -Mathf.Sqrt(Mathf.Max(0f, d.x)) * Mathf.Sign(d.y);
    }

    /// <summary>
    /// Unsigned distance to a circular arc of the given radius between two angles in radians.
    /// Inside the arc's angular span it measures to the circle; outside, it measures to the nearer
    /// endpoint.
    /// </summary>
    private static float SdRingSegment(Vector2 p, float radius, float startRad, float endRad)
    {
        float mid = 0.5f * (startRad + endRad);
        float halfArc = 0.5f * Mathf.Abs(endRad - startRad);
        float angle = Mathf.Atan2(p.y, p.x);
        // DeltaAngle wraps the difference into -180 to 180 degrees, so arcs that cross ±π still
        // work. For example, Undo's -0.61 to 3.05 gives mid 1.22 and halfArc 1.83.
        float delta = Mathf.Abs(Mathf.DeltaAngle(mid * Mathf.Rad2Deg, angle * Mathf.Rad2Deg) * Mathf.Deg2Rad);
        if (delta <= halfArc)
        {
            return Mathf.Abs(p.magnitude - radius);
        }
        Vector2 a = new Vector2(Mathf.Cos(startRad), Mathf.Sin(startRad)) * radius;
        Vector2 b = new Vector2(Mathf.Cos(endRad), Mathf.Sin(endRad)) * radius;
        return Mathf.Min(Vector2.Distance(p, a), Vector2.Distance(p, b));
    }

    /// <summary>
    /// Source-over compositing of straight-alpha colours. Colour is weighted by alpha, then divided
    /// by the combined alpha so the result is straight again. For example, dst black at 0.2 under
    /// src white at 0.5 gives alpha 0.6 and red 0.5 / 0.6 ≈ 0.83.
    /// </summary>
    private static Color AlphaOver(Color dst, Color src)
    {
        float outA = src.a + (dst.a * (1f - src.a));
        // A result that is almost fully transparent returns clear, which avoids dividing by a zero
        // or tiny alpha.
        if (outA <= 0.0001f)
        {
            return Color.clear;
        }
        return new Color(
            ((src.r * src.a) + ((dst.r * dst.a) * (1f - src.a))) / outA,
            ((src.g * src.a) + ((dst.g * dst.a) * (1f - src.a))) / outA,
            ((src.b * src.a) + ((dst.b * dst.a) * (1f - src.a))) / outA,
            outA);
    }
}
