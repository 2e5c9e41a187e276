// Stand-in for UnityEngine.RenderTexture and Graphics.Blit (Unity engine): a render target that holds RGBA pixels (a
// camera's Render clears it); Blit copies a texture into it, resampled bilinearly to its size, which is all the code
// draws into one.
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

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth) => this.format = format;

        public RenderTextureFormat format { get; set; }

        public static RenderTexture active { get; set; }

        /// <summary>Samples per pixel when drawn: kept, no multisampling is done.</summary>
        public int antiAliasing { get; set; } = 1;

        /// <summary>Makes the GPU surface in the engine: the pixels are there from the start.</summary>
        public bool Create() => true;

        /// <summary>True: the pixels are there from the start.</summary>
        public bool IsCreated() => true;

        /// <summary>Frees the GPU surface in the engine: the pixels stay until the texture is destroyed.</summary>
        public void Release() { }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) =>
            new RenderTexture(width, height, depthBuffer, format);

        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        public static void Blit(Texture source, RenderTexture dest) => Blit(source, dest, Vector2.one, Vector2.zero);

        /// <summary>Copies the part of the source at uv * scale + offset (edges clamped) over the whole destination.</summary>
        public static void Blit(Texture source, RenderTexture dest, Vector2 scale, Vector2 offset)
        {
            var from = source is RenderTexture target ? target.rgba : ((Texture2D)source).rgba;
            for (var y = 0; y < dest.height; y++)
            {
                var v = Math.Clamp(((y + 0.5f) / dest.height * scale.y + offset.y) * source.height - 0.5f, 0f, source.height - 1);
                int y0 = (int)v, y1 = Math.Min(y0 + 1, source.height - 1);
                for (var x = 0; x < dest.width; x++)
                {
                    var u = Math.Clamp(((x + 0.5f) / dest.width * scale.x + offset.x) * source.width - 0.5f, 0f, source.width - 1);
                    int x0 = (int)u, x1 = Math.Min(x0 + 1, source.width - 1);
                    for (var c = 0; c < 4; c++)
                    {
                        float top = Lerp(from[(y0 * source.width + x0) * 4 + c], from[(y0 * source.width + x1) * 4 + c], u - x0);
                        float bottom = Lerp(from[(y1 * source.width + x0) * 4 + c], from[(y1 * source.width + x1) * 4 + c], u - x0);
                        dest.rgba[(y * dest.width + x) * 4 + c] = (byte)Math.Round(Lerp(top, bottom, v - y0));
                    }
                }
            }
        }

        private static float Lerp(float a, float b, float t) => a + (b - a) * t;
    }
}
