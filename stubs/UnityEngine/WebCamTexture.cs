// Stand-in for UnityEngine.WebCamTexture and WebCamDevice (Unity
// engine): the machine's one camera exists when the setting STANDIN_WEBCAM_IMAGE names an image file (PNG/JPG), and
// while playing it delivers that image's pixels as its frames, at the frame rate asked for, as game time passes.
using System;
using System.IO;

namespace UnityEngine
{
    public struct WebCamDevice
    {
        public string name { get; internal set; }
    }

    public class WebCamTexture : Texture
    {
        private const string StandInDeviceName = "StandIn Webcam";

        private readonly string deviceName;
        private readonly float requestedFPS;
        private Color32[] image;
        private float startedAt;
        private int checkedFrame = -1, updatedFrame = -1;
        private long deliveredFrames;
        private int imageWidth, imageHeight;

        /// <summary>One device when STANDIN_WEBCAM_IMAGE is set, none otherwise.</summary>
        public static WebCamDevice[] devices =>
            string.IsNullOrEmpty(ImagePath) ? Array.Empty<WebCamDevice>() : new[] { new WebCamDevice { name = StandInDeviceName } };

        private static string ImagePath => Environment.GetEnvironmentVariable("STANDIN_WEBCAM_IMAGE");

        public WebCamTexture(string deviceName, int requestedWidth, int requestedHeight, int requestedFPS)
        {
            this.deviceName = deviceName;
            this.requestedFPS = requestedFPS;
            base.width = base.height = 16;
        }

        public bool isPlaying { get; private set; }

        /// <summary>The picture comes upright and unmirrored.</summary>
        public int videoRotationAngle => 0;
        public bool videoVerticallyMirrored => false;

        /// <summary>True in a frame in which a new camera frame arrived: the first one 1/fps after Play, then one each
        /// 1/fps. Until the first frame the size is 16x16, as Unity's is; a camera whose image cannot be read delivers
        /// none.</summary>
        public bool didUpdateThisFrame
        {
            get
            {
                Advance();
                return updatedFrame == Time.frameCount;
            }
        }

        public new int width
        {
            get
            {
                Advance();
                return base.width;
            }
        }

        public new int height
        {
            get
            {
                Advance();
                return base.height;
            }
        }

        /// <summary>Opens the device: the stand-in camera reads its image file.</summary>
        public void Play()
        {
            if (isPlaying) return;
            isPlaying = true;
            startedAt = Time.unscaledTime;
            checkedFrame = Time.frameCount;
            deliveredFrames = 0;
            var path = ImagePath;
            if (deviceName != StandInDeviceName || !File.Exists(path)) return;
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!texture.LoadImage(File.ReadAllBytes(path))) return;
            image = texture.GetPixels32();
            imageWidth = texture.width;
            imageHeight = texture.height;
        }

        public void Stop()
        {
            isPlaying = false;
            image = null;
            base.width = base.height = 16;
        }

        /// <summary>Copies the current frame into colors (rows from the bottom, as a texture holds them).</summary>
        public Color32[] GetPixels32(Color32[] colors)
        {
            Advance();
            if (deliveredFrames > 0 && image != null) Array.Copy(image, colors, image.Length);
            return colors;
        }

        /// <summary>Delivers the frames that are due by this frame's time.</summary>
        private void Advance()
        {
            if (!isPlaying || image == null || checkedFrame == Time.frameCount) return;
            checkedFrame = Time.frameCount;
            var due = (long)Math.Floor((Time.unscaledTime - startedAt) * requestedFPS + 1e-4);
            if (due <= deliveredFrames) return;
            deliveredFrames = due;
            updatedFrame = Time.frameCount;
            base.width = imageWidth;
            base.height = imageHeight;
        }
    }
}
