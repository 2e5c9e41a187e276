/*
 * Holds one pose estimate of 33 landmarks: world positions, normalized screen points and a
 * confidence per landmark, with a timestamp in seconds and the image aspect ratio. A separate
 * helper copies webcam pixels into an RGBA byte buffer, flipping the row order and rotating by a
 * multiple of 90 degrees.
 */
using UnityEngine;

public sealed class RM_WebcamPoseFrame
{
    public const int LandmarkCount = 33;
    public readonly double Timestamp;
    public readonly float Aspect;
    public readonly Vector3[] World = new Vector3[LandmarkCount];
    public readonly Vector2[] Screen = new Vector2[LandmarkCount];
    public readonly float[] Confidence = new float[LandmarkCount];

    public RM_WebcamPoseFrame(double timestamp, float aspect)
    {
        Timestamp = timestamp;
        Aspect = aspect;
    }

    /// <summary>
    /// A landmark counts as visible only at confidence 0.6 or above; landmarks zeroed during
    /// conversion never qualify.
    /// </summary>
    public bool IsVisible(int index) { return Confidence[index] >= 0.6f; }
    /// <summary>
    /// A frame is fresh when its age is zero or more and under 0.5 s; a timestamp ahead of now
    /// counts as stale.
    /// </summary>
    public bool IsFresh(double now) { return now - Timestamp >= 0 && now - Timestamp < 0.5; }

    public static Vector3 ToCharacterSpace(float x, float y, float z)
    {
        return new Vector3(-x, -y, -z);
    }
}

public static class RM_WebcamPixelRotation
{
    public static void Copy(
        Color32[] source, byte[] destination, int width, int height,
        int clockwiseDegrees, bool verticallyMirrored)
    {
        // Normalises any angle to 0 to 359, so -90 becomes 270; a value that is not 90, 180 or 270
        // falls through and leaves the pixels unrotated.
        int quadrant = ((clockwiseDegrees % 360) + 360) % 360;
        // The destination must hold width * height * 4 bytes; for 90 and 270 the output rows are
        // height pixels wide.
        int outWidth = quadrant == 90 || quadrant == 270 ? height : width;
        for (int y = 0; y < height; y++)
        {
            // Unless the source is marked mirrored, output row 0 reads the last source row, which
            // flips the image vertically.
            int sourceY = verticallyMirrored ? y : height - 1 - y;
            for (int x = 0; x < width; x++)
            {
                int outputX = x, outputY = y;
                switch (quadrant)
                {
                    // For example, with width 4 and height 2, pixel (0, 0) lands at (1, 0) in an
                    // output 2 pixels wide.
                    case 90: outputX = height - 1 - y; outputY = x; break;
                    case 180: outputX = width - 1 - x; outputY = height - 1 - y; break;
                    case 270: outputX = y; outputY = width - 1 - x; break;
                }
                var color = source[sourceY * width + x];
                int index = (outputY * outWidth + outputX) * 4;
                destination[index] = color.r;
                destination[index + 1] = color.g;
                destination[index + 2] = color.b;
                // Alpha is always written as fully opaque, whatever the source alpha was.
                destination[index + 3] = 255;
            }
        }
    }
}
