/*
 * Runs a MediaPipe pose landmarker in video mode on the CPU, tracking one pose, on its own
 * background thread. The caller hands over one frame at a time with Submit and collects results
 * with TakeLatest. All shared fields are read and written under _gate, and the worker sleeps on
 * _wake until a frame or a stop request arrives. Only one frame is in flight at once, because
 * Submit refuses while busy. Dispose only requests a stop; the worker exits at its next wake-up,
 * and Stopped becomes true only after the detector is released.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Mediapipe;
using Mediapipe.Tasks.Components.Containers;
using Mediapipe.Tasks.Core;
using Mediapipe.Tasks.Vision.Core;
using Mediapipe.Tasks.Vision.PoseLandmarker;
using UnityEngine;

public sealed class RM_WebcamPoseEstimator : IDisposable
{
    [AOT.MonoPInvokeCallback(typeof(ImageFrame.Deleter))]
    private static void NoOpDeleter(IntPtr pointer) { }

    /// <summary>
    /// Turns false as soon as a stop is requested, even while the worker thread is still running.
    /// </summary>
    public bool Ready { get { lock (_gate) return _ready && !_stopping; } }
    public bool Stopped { get { lock (_gate) return _stopped; } }
    public bool CanSubmit
    {
        get { lock (_gate) return _ready && !_busy && !_stopping; }
    }
    public string Error { get { lock (_gate) return _error; } }

    private readonly object _gate = new object();
    private readonly AutoResetEvent _wake = new AutoResetEvent(false);
    // The pixel buffer is a pinned managed array, so the deleter must not free it.
    private static readonly ImageFrame.Deleter KeepPinnedBuffer = NoOpDeleter;
    private readonly Thread _thread;
    private readonly string _modelPath;
    private byte[] _pixels;
    private int _width, _height;
    private long _timestampMs;
    private bool _busy, _stopping, _ready, _stopped;
    private RM_WebcamPoseFrame _latest;
    private string _error;

    public RM_WebcamPoseEstimator(string modelPath)
    {
        _modelPath = modelPath;
        _thread = new Thread(Run) { IsBackground = true, Name = "AIT_WebcamPose" };
        _thread.Start();
    }

    /// <summary>
    /// The array must hold width * height * 4 RGBA bytes. It is kept by reference rather than
    /// copied, and it is zeroed once detection finishes, so the caller should pass a buffer it can
    /// give up.
    /// </summary>
    public bool Submit(byte[] pixels, int width, int height, long timestampMs)
    {
        lock (_gate)
        {
            if (!_ready || _busy || _stopping) return false;
            _pixels = pixels; _width = width; _height = height;
            _timestampMs = timestampMs; _busy = true;
            _wake.Set();
            return true;
        }
    }

    /// <summary>
    /// Each result is handed out once; later calls return null until the worker stores a new frame.
    /// </summary>
    public RM_WebcamPoseFrame TakeLatest()
    {
        lock (_gate) { var frame = _latest; _latest = null; return frame; }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_stopping || _stopped) return;
            // Drops any waiting result so that nothing is taken after a stop, then wakes the
            // worker so it can notice the request.
            _stopping = true; _latest = null; _wake.Set();
        }
    }

    private void Run()
    {
        try
        {
            var options = new PoseLandmarkerOptions(
                new BaseOptions(BaseOptions.Delegate.CPU, _modelPath, null),
                RunningMode.VIDEO, 1, 0.5f, 0.5f, 0.5f, false);
            using (var detector = PoseLandmarker.CreateFromOptions(options))
            {
                // Ready is set only after the model has loaded, so earlier Submit calls are
                // rejected.
                lock (_gate) _ready = true;
                while (true)
                {
                    // The AutoResetEvent releases one wait per signal, and several Set calls made
                    // before the wait merge into a single wake-up.
                    _wake.WaitOne();
                    byte[] pixels; int width, height; long timestamp;
                    lock (_gate)
                    {
                        if (_stopping) break;
                        pixels = _pixels; width = _width; height = _height;
                        timestamp = _timestampMs;
                    }
                    // A wake-up with no submitted frame is skipped without touching the busy flag.
                    if (pixels == null) continue;
                    // The array is pinned so the native image can point at managed memory without
                    // it moving; the no-op deleter leaves freeing to pin.Free.
                    var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
                    try
                    {
                        using (var image = new Image(
                            ImageFormat.Types.Format.Srgba, width, height, width * 4,
                            pin.AddrOfPinnedObject(), KeepPinnedBuffer))
                        {
                            var frame = ConvertResult(
                                detector.DetectForVideo(image, timestamp),
                                timestamp, (float)width / height);
                            // A result that finishes after a stop request is discarded.
                            lock (_gate) if (!_stopping) _latest = frame;
                        }
                    }
                    finally
                    {
                        pin.Free();
                        // The buffer is zeroed and busy is cleared whether detection succeeded or
                        // threw, so the next Submit can be accepted.
                        Array.Clear(pixels, 0, pixels.Length);
                        lock (_gate) { _pixels = null; _busy = false; }
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // Only the exception type name is kept and shown through Error; the worker then ends.
            lock (_gate) _error = exception.GetType().Name;
        }
        finally
        {
            lock (_gate)
            {
                // Runs on both normal exit and error: it clears any pending buffer and marks the
                // estimator stopped. Dispose checks _stopped under the same lock, so it never
                // signals the event after it has been disposed here.
                if (_pixels != null) Array.Clear(_pixels, 0, _pixels.Length);
                _pixels = null; _busy = false; _ready = false; _stopped = true;
                _wake.Dispose();
            }
        }
    }

    private static RM_WebcamPoseFrame ConvertResult(
        PoseLandmarkerResult result, long timestamp, float aspect)
    {
        // Converts milliseconds to seconds. When no pose is found, the frame keeps all confidences
        // at 0, so every landmark reads as not visible.
        var frame = new RM_WebcamPoseFrame(timestamp / 1000.0, aspect);
        if (result.poseLandmarks == null || result.poseLandmarks.Count == 0 ||
            result.poseWorldLandmarks == null || result.poseWorldLandmarks.Count == 0)
        {
            return frame;
        }
        var normalized = result.poseLandmarks[0].landmarks;
        var world = result.poseWorldLandmarks[0].landmarks;
        if (normalized.Count != RM_WebcamPoseFrame.LandmarkCount ||
            world.Count != RM_WebcamPoseFrame.LandmarkCount) return frame;
        for (int i = 0; i < RM_WebcamPoseFrame.LandmarkCount; i++)
        {
            var image = normalized[i];
            var actual = world[i];
            // Flips y so that 0 lies at the bottom of the image.
            frame.Screen[i] = new Vector2(image.x, 1f - image.y);
            frame.World[i] = RM_WebcamPoseFrame.ToCharacterSpace(
                actual.x, actual.y, actual.z);
            bool valid =
                float.IsFinite(actual.x) && float.IsFinite(actual.y) &&
                float.IsFinite(actual.z) && float.IsFinite(image.x) &&
                float.IsFinite(image.y);
            // Confidence is the lowest of the four visibility and presence scores, and a missing
            // score counts as 0.
            float confidence = Math.Min(
                Math.Min(image.visibility ?? 0f, image.presence ?? 0f),
                Math.Min(actual.visibility ?? 0f, actual.presence ?? 0f));
            // Confidence is forced to 0 when any coordinate is not finite or the screen point
            // falls outside 0 to 1; for example, image.x = 1.02 zeroes it.
            frame.Confidence[i] = valid && float.IsFinite(confidence) &&
                image.x >= 0f && image.x <= 1f &&
                image.y >= 0f && image.y <= 1f ? confidence : 0f;
        }
        return frame;
    }
}
