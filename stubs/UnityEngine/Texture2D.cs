// Stand-in for UnityEngine.Texture, Texture2D, TextureFormat, ImageConversion, Sprite, Font and GraphicsFormat (Unity
// engine): a texture holds the RGBA pixels that LoadImage decodes (PNG/JPG, through StbImageSharp) and EncodeToPNG
// writes (through StbImageWriteSharp), reads them one by one or blended, and hands out its pixel memory itself as a
// NativeArray; a sprite keeps its texture, rect, pivot and border (its bounds follow from them); a font is a plain asset.
using System;
using System.IO;
using StbImageSharp;
using StbImageWriteSharp;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        internal byte[] rgba;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            Resize(width, height, new byte[width * height * 4]);
        }

        /// <summary>The pixels, row by row from the bottom.</summary>
        public Color32[] GetPixels32()
        {
            var pixels = new Color32[width * height];
            for (var i = 0; i < pixels.Length; i++) pixels[i] = new Color32(rgba[i * 4], rgba[i * 4 + 1], rgba[i * 4 + 2], rgba[i * 4 + 3]);
            return pixels;
        }

        /// <summary>The pixel at (x, y), from the bottom left; outside the texture, as its wrap mode says.</summary>
        public Color GetPixel(int x, int y)
        {
            x = wrapMode == TextureWrapMode.Repeat ? (x % width + width) % width : Math.Clamp(x, 0, width - 1);
            y = wrapMode == TextureWrapMode.Repeat ? (y % height + height) % height : Math.Clamp(y, 0, height - 1);
            var i = (y * width + x) * 4;
            return new Color32(rgba[i], rgba[i + 1], rgba[i + 2], rgba[i + 3]);
        }

        /// <summary>The colour at UV (u, v) (0..1 across the texture), blended from the four nearest pixel centres.</summary>
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * width - 0.5f, y = v * height - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            return Color.Lerp(Color.Lerp(GetPixel(x0, y0), GetPixel(x0 + 1, y0), fx), Color.Lerp(GetPixel(x0, y0 + 1), GetPixel(x0 + 1, y0 + 1), fx), fy);
        }

        public void SetPixels(Color[] colors) => SetPixels32(Array.ConvertAll(colors, c => (Color32)c));

        public void SetPixels32(Color32[] colors)
        {
            for (var i = 0; i < colors.Length; i++)
            {
                rgba[i * 4] = colors[i].r;
                rgba[i * 4 + 1] = colors[i].g;
                rgba[i * 4 + 2] = colors[i].b;
                rgba[i * 4 + 3] = colors[i].a;
            }
        }

        /// <summary>The pixel memory itself (RGBA bytes, rows from the bottom) seen as elements of T: writes change the
        /// texture.</summary>
        public NativeArray<T> GetRawTextureData<T>() where T : struct => new NativeArray<T>(rgba);

        /// <summary>How the GPU would hold the pixels: 8-bit RGBA.</summary>
        public GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_SRGB;

        /// <summary>Copies pixels of the active RenderTexture (rows from the bottom) into the texture at (x, y); with none
        /// active it reads the screen, on which nothing is drawn (the texture keeps its pixels).</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var from = RenderTexture.active;
            if (from == null) return;
            for (var y = 0; y < (int)source.height; y++)
            {
                for (var x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (sx >= from.width || sy >= from.height || dx >= width || dy >= height) continue;
                    Array.Copy(from.rgba, (sy * from.width + sx) * 4, rgba, (dy * width + dx) * 4, 4);
                }
            }
        }

        /// <summary>Uploads to the GPU in the engine: nothing to do here.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        internal void Resize(int w, int h, byte[] pixels)
        {
            width = w;
            height = h;
            rgba = pixels;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG or JPG into the texture (rows from the bottom, as Unity keeps them).</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            if (data == null || data.Length == 0) return false;
            try
            {
                StbImage.stbi_set_flip_vertically_on_load(1);
                var image = ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.Resize(image.Width, image.Height, image.Data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
            finally
            {
                StbImage.stbi_set_flip_vertically_on_load(0);
            }
        }

        /// <summary>Encodes the pixels as a PNG (top row first).</summary>
        public static byte[] EncodeToPNG(this Texture2D tex) => Png(tex.rgba, tex.width, tex.height);

        /// <summary>Encodes raw 8-bit RGBA pixels (rows from the bottom, as a texture holds them) as a PNG; safe off the
        /// main thread.</summary>
        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0) =>
            Png(array, (int)width, (int)height);

        private static byte[] Png(byte[] rgba, int width, int height)
        {
            using var stream = new MemoryStream();
            new ImageWriter().WritePng(TopDown(rgba, width, height), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }

        /// <summary>Encodes the pixels as a JPG of that quality (top row first, no alpha).</summary>
        public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
        {
            using var stream = new MemoryStream();
            new ImageWriter().WriteJpg(TopDown(tex.rgba, tex.width, tex.height), tex.width, tex.height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream, quality);
            return stream.ToArray();
        }

        private static byte[] TopDown(byte[] rgba, int width, int height)
        {
            var rowBytes = width * 4;
            var topDown = new byte[rowBytes * height];
            for (var y = 0; y < height; y++) Array.Copy(rgba, y * rowBytes, topDown, (height - 1 - y) * rowBytes, rowBytes);
            return topDown;
        }
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }

    public class Sprite : Object
    {
        private Vector2 pivot;
        private float pixelsPerUnit;

        /// <summary>Left, bottom, right, top edges that a sliced image keeps unstretched, in pixels.</summary>
        public Vector4 border { get; private set; }

        /// <summary>The texture it shows a part of.</summary>
        public Texture2D texture { get; private set; }

        /// <summary>The part of the texture it shows, in pixels.</summary>
        public Rect rect { get; private set; }

        /// <summary>Its extent in its own space: rect size over pixels per unit, placed by the pivot.</summary>
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f);
                return new Bounds(new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f), size);
            }
        }

        /// <summary>The pivot is a part of the rect (0.5, 0.5 is its centre).</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0,
            SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default) =>
            new Sprite { texture = texture, border = border, rect = rect, pivot = pivot, pixelsPerUnit = pixelsPerUnit };
    }

    public class Font : Object
    {
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat { R8G8B8A8_SRGB = 4 }

    public static class GraphicsFormatUtility
    {
        /// <summary>The bytes of one mip level: four a pixel.</summary>
        public static uint ComputeMipmapSize(int width, int height, GraphicsFormat format) => (uint)(width * height * 4);
    }
}
