// Stand-in for the MediaPipe Unity plugin's pose landmarker (Mediapipe, Mediapipe.Tasks.*): an image over the caller's
// pixel memory and a VIDEO-mode PoseLandmarker that finds no pose in any frame. The real task runs a neural network
// from its model file (pose_landmarker_full.task) in native code, which cannot run here; so DetectForVideo answers what
// MediaPipe answers for a frame with no person in it: a result whose pose lists are empty.
using System;
using System.Collections.Generic;
using System.IO;
using Mediapipe.Tasks.Components.Containers;
using Mediapipe.Tasks.Core;
using Mediapipe.Tasks.Vision.Core;

namespace Mediapipe
{
    public class ImageFrame
    {
        /// <summary>Frees the pixel memory an image was made over, once the image no longer needs it.</summary>
        public delegate void Deleter(IntPtr pointer);
    }

    public static class ImageFormat
    {
        public static class Types
        {
            public enum Format { Srgba = 2 }
        }
    }

    /// <summary>An image over pixel memory the caller owns; disposing it hands the memory back through the deleter.</summary>
    public sealed class Image : IDisposable
    {
        private readonly IntPtr pixelData;
        private ImageFrame.Deleter deleter;

        public Image(ImageFormat.Types.Format format, int width, int height, int widthStep, IntPtr pixelData, ImageFrame.Deleter deleter)
        {
            this.pixelData = pixelData;
            this.deleter = deleter;
        }

        public void Dispose()
        {
            deleter?.Invoke(pixelData);
            deleter = null;
        }
    }
}

namespace Mediapipe.Tasks.Core
{
    public sealed class BaseOptions
    {
        public enum Delegate { CPU = 0 }

        public BaseOptions(Delegate delegateCase, string modelAssetPath, byte[] modelAssetBuffer)
        {
            ModelAssetPath = modelAssetPath;
        }

        internal string ModelAssetPath { get; }
    }
}

namespace Mediapipe.Tasks.Vision.Core
{
    public enum RunningMode { VIDEO = 2 }
}

namespace Mediapipe.Tasks.Components.Containers
{
    /// <summary>A landmark in image coordinates (0..1 across the image), with the model's visibility and presence.</summary>
    public struct NormalizedLandmark
    {
        public float x, y;
        public float? visibility, presence;
    }

    public struct NormalizedLandmarks
    {
        public List<NormalizedLandmark> landmarks;
    }

    /// <summary>A landmark in metres around the centre of the hips.</summary>
    public struct Landmark
    {
        public float x, y, z;
        public float? visibility, presence;
    }

    public struct Landmarks
    {
        public List<Landmark> landmarks;
    }
}

namespace Mediapipe.Tasks.Vision.PoseLandmarker
{
    public sealed class PoseLandmarkerOptions
    {
        public PoseLandmarkerOptions(BaseOptions baseOptions, RunningMode runningMode, int numPoses, float minPoseDetectionConfidence,
            float minPosePresenceConfidence, float minTrackingConfidence, bool outputSegmentationMasks)
        {
            BaseOptions = baseOptions;
        }

        internal BaseOptions BaseOptions { get; }
    }

    /// <summary>One result a frame: for each pose found, its landmarks in the image and in the world.</summary>
    public struct PoseLandmarkerResult
    {
        public List<NormalizedLandmarks> poseLandmarks;
        public List<Landmarks> poseWorldLandmarks;
    }

    public sealed class PoseLandmarker : IDisposable
    {
        private PoseLandmarker() { }

        /// <summary>Makes the task from its model file; as MediaPipe does, fails when the file is missing.</summary>
        public static PoseLandmarker CreateFromOptions(PoseLandmarkerOptions options)
        {
            if (!File.Exists(options.BaseOptions.ModelAssetPath)) throw new FileNotFoundException("The model file is missing.", options.BaseOptions.ModelAssetPath);
            return new PoseLandmarker();
        }

        /// <summary>Finds no pose (see the top of this file): both pose lists are empty.</summary>
        public PoseLandmarkerResult DetectForVideo(Image image, long timestampMillisec) =>
            new PoseLandmarkerResult { poseLandmarks = new List<NormalizedLandmarks>(), poseWorldLandmarks = new List<Landmarks>() };

        public void Dispose() { }
    }
}
