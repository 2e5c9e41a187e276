// Stand-in for UnityEngine.RenderTexture and Graphics.Blit (Unity engine): a render target that holds RGBA pixels;
// Blit copies a texture into it, resampled bilinearly to its size, which is all the code draws into one.
using System;

namespace UnityEngine
{
    public enum RenderTextureFormat { ARGB32 = 0 }

    public enum RenderTextureReadWrite { Default = 0, Linear = 1, sRGB = 2 }

    public class RenderTexture : Texture
    {
        internal byte[] rgba;

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
            rgba = new byte[width * height * 4];
        }

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite) =>
            new RenderTexture(width, height, depthBuffer);

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        public static void Blit(Texture2D source, RenderTexture dest)
        {
            for (var y = 0; y < dest.height; y++)
            {
                var v = Math.Max(0f, (y + 0.5f) * source.height / dest.height - 0.5f);
                int y0 = Math.Min((int)v, source.height - 1), y1 = Math.Min(y0 + 1, source.height - 1);
                for (var x = 0; x < dest.width; x++)
                {
                    var u = Math.Max(0f, (x + 0.5f) * source.width / dest.width - 0.5f);
                    int x0 = Math.Min((int)u, source.width - 1), x1 = Math.Min(x0 + 1, source.width - 1);
                    for (var c = 0; c < 4; c++)
                    {
                        float top = Lerp(source.rgba[(y0 * source.width + x0) * 4 + c], source.rgba[(y0 * source.width + x1) * 4 + c], u - (int)u);
                        float bottom = Lerp(source.rgba[(y1 * source.width + x0) * 4 + c], source.rgba[(y1 * source.width + x1) * 4 + c], u - (int)u);
                        dest.rgba[(y * dest.width + x) * 4 + c] = (byte)Math.Round(Lerp(top, bottom, v - (int)v));
                    }
                }
            }
        }

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;
    }
}
