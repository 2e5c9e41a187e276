// Stand-in for UnityEngine.Texture, Texture2D, TextureFormat, ImageConversion and Font (Unity engine): a texture holds
// the RGBA pixels that LoadImage decodes (PNG/JPG, through StbImageSharp); a font is a plain asset.
using System;
using StbImageSharp;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGBA32 = 4,
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        internal byte[] rgba;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height, new byte[width * height * 4]);
        }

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
                var image = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
                tex.Resize(image.Width, image.Height, image.Data);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    public class Font : Object
    {
    }
}
