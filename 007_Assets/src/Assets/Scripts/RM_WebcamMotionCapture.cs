/*
 * Poses the loaded character live from a webcam using a pose estimator fed with camera frames.
 * Configure subscribes to character loads and builds the control panel. StartCapture launches an
 * asynchronous startup that checks the model file and device, builds a retargeter for the current
 * character, asks for camera permission, and waits for the camera to deliver frames and the
 * estimator to become ready. Once running, Update takes the newest pose, watches camera and
 * estimator health, and submits rotated RGBA frames at most about 15 times per second. LateUpdate
 * hands the current pose to the retargeter. _requestVersion is bumped by every start and stop, so
 * an in-flight startup that resumes after a stop, or after a newer start, abandons itself.
 */
using System;
using System.IO;
using Cysharp.Threading.Tasks;
using UnityEngine;

/// <summary>Live WEBCAM posing of the character through a local MediaPipe-compatible pose estimator.</summary>
[DefaultExecutionOrder(10000)]
public sealed class RM_WebcamMotionCapture : MonoBehaviour
{
    RM_AituberStreamingUi _streaming;
    RM_WebcamMotionPanel _panel;
    WebCamTexture _camera;
    RM_WebcamPoseEstimator _estimator;
    RM_WebcamPoseRetargeter _retargeter;
    RM_WebcamPoseFrame _frame;
    Color32[] _cameraPixels;
    byte[] _rgba;
    string _status = "カメラ停止中";
    /// <summary>
    /// A generation counter: each StartCapture and StopCapture increments it, and async startup
    /// code compares its captured value to detect that it has been superseded.
    /// </summary>
    int _requestVersion;
    double _nextFrameAt;
    double _lastCameraFrameAt;
    /// <summary>
    /// Timestamp of the last frame the estimator accepted, in milliseconds. It is reset to -1 on
    /// start, so the first submission may use any non-negative time.
    /// </summary>
    long _lastTimestamp;
    bool _starting;
    bool _running;

    public bool IsRunning => _running;
    public bool IsStarting => _starting;
    /// <summary>
    /// StopCapture disposes the estimator but keeps the reference until Update sees Stopped. During
    /// that gap this is true, and CanStart blocks a restart.
    /// </summary>
    public bool IsStopping => _estimator != null && !_running && !_starting && !_estimator.Stopped;
    public RM_WebcamPoseFrame CurrentPose => _frame;
    public string Status => RM_Loc.T(_status);
    public bool CanStart => !_starting && !_running && !IsStopping && _streaming != null && !_streaming.IsExternalPreviewMode && _streaming.CurrentLoadedCharacter != null;

    public void Configure(RM_AituberStreamingUi streaming)
    {
        _streaming = streaming;
        _streaming.CharacterLoaded += OnCharacterLoaded;
        if (!_streaming.IsExternalPreviewMode)
        {
            var frame = _streaming.GetPreviewFrameTransform();
            var canvas = frame != null ? frame.GetComponentInParent<Canvas>(true) : null;
            if (canvas != null)
            {
                _panel = RM_WebcamMotionPanel.Create(canvas, this);
            }
        }
    }

    /// <summary>
    /// A retargeter is built for one specific character, so any newly loaded character stops
    /// capture and discards it.
    /// </summary>
    void OnCharacterLoaded(GameObject character, RM_FacePatchController facePatch)
    {
        ReleaseCharacter();
    }

    public void ReleaseCharacter()
    {
        StopCapture();
        _retargeter?.Dispose();
        _retargeter = null;
    }

    public void StartCapture(string deviceName)
    {
        if (!CanStart)
        {
            return;
        }
        // The pre-incremented version identifies this startup. A later stop or start makes it
        // stale.
        StartCaptureAsync(deviceName, ++_requestVersion).Forget();
    }

    async UniTaskVoid StartCaptureAsync(string deviceName, int version)
    {
        _starting = true;
        try
        {
            var modelPath = Path.Combine(Application.streamingAssetsPath, "MotionCapture", "pose_landmarker_full.task");
            if (!File.Exists(modelPath))
            {
                _status = "姿勢推定モデルが見つかりません";
            }
            else if (string.IsNullOrWhiteSpace(deviceName))
            {
                _status = "カメラが見つかりません";
            }
            else
            {
                _retargeter?.Dispose();
                _retargeter = new RM_WebcamPoseRetargeter(_streaming.CurrentLoadedCharacter, _streaming.GetComponent<RM_AituberStreamingBodyMotionController>());
                if (!_retargeter.IsValid)
                {
                    _status = "このモデルのボーンでは追従できません";
                }
                else
                {
                    _status = "カメラの使用許可を確認しています";
                    await Application.RequestUserAuthorization(UserAuthorization.WebCam);
                    // The await may resume after StopCapture or after the component is destroyed;
                    // Unity's overloaded null check covers destruction.
                    if (version != _requestVersion || this == null)
                    {
                        return;
                    }
                    if (!Application.HasUserAuthorization(UserAuthorization.WebCam))
                    {
                        _status = "カメラが許可されていません。OSの設定を確認してください";
                    }
                    else
                    {
                        _camera = new WebCamTexture(deviceName, 640, 480, 30);
                        _camera.Play();
                        _status = "カメラを起動しています";
                        var cameraDeadline = Time.realtimeSinceStartupAsDouble + 10;
                        // Waits until the texture reports a width above 16 and a frame arrived
                        // this frame, giving up after 10 seconds with the timeout status.
                        while (_camera != null && (_camera.width <= 16 || !_camera.didUpdateThisFrame))
                        {
                            if (Time.realtimeSinceStartupAsDouble > cameraDeadline)
                            {
                                throw new TimeoutException();
                            }
                            await UniTask.Yield();
                            if (version != _requestVersion || this == null)
                            {
                                return;
                            }
                        }
                        _status = "姿勢推定を準備しています";
                        _estimator = new RM_WebcamPoseEstimator(modelPath);
                        var estimatorDeadline = Time.realtimeSinceStartupAsDouble + 30;
                        // Fails the start if the estimator reports an error or stops, or if it is
                        // not ready within 30 seconds.
                        while (!_estimator.Ready)
                        {
                            if (_estimator.Error != null || _estimator.Stopped || Time.realtimeSinceStartupAsDouble > estimatorDeadline)
                            {
                                throw new InvalidOperationException();
                            }
                            await UniTask.Yield();
                            if (version != _requestVersion || this == null)
                            {
                                return;
                            }
                        }
                        _retargeter.Begin();
                        _running = true;
                        _frame = null;
                        _lastTimestamp = -1;
                        // Starting both timers at now gives the 5-second camera watchdog in Update
                        // a fresh baseline.
                        _nextFrameAt = _lastCameraFrameAt = Time.realtimeSinceStartupAsDouble;
                        _status = "身体をカメラに向けてください";
                        Debug.Log("[AIT_WebcamPose] started");
                    }
                }
            }
        }
        catch (Exception error)
        {
            // A stale startup's failure is ignored, so it cannot stop or overwrite the status of a
            // newer capture.
            if (version == _requestVersion && this != null)
            {
                StopCapture();
                _status = error is TimeoutException ? "カメラの映像を取得できません。接続・使用中のアプリを確認してください" : "カメラ追従を開始できませんでした";
                Debug.LogWarning("[AIT_WebcamPose] start_failed type=" + error.GetType().Name);
            }
        }
        finally
        {
            // Only the current request clears _starting. StopCapture has already cleared it for a
            // superseded one, and a newer start must keep its own flag.
            if (version == _requestVersion)
            {
                _starting = false;
            }
        }
    }

    public void StopCapture()
    {
        var wasActive = _starting || _running;
        // Incrementing here makes any startup still awaiting permission, camera frames or the
        // estimator return at its next version check.
        _requestVersion++;
        _starting = _running = false;
        _frame = null;
        _estimator?.Dispose();
        if (_camera != null)
        {
            _camera.Stop();
            Destroy(_camera);
            _camera = null;
        }
        if (_cameraPixels != null)
        {
            Array.Clear(_cameraPixels, 0, _cameraPixels.Length);
        }
        _cameraPixels = null;
        _status = "カメラ停止中";
        if (wasActive)
        {
            Debug.Log("[AIT_WebcamPose] stopped");
        }
    }

    void Update()
    {
        // Drops the disposed estimator and the RGBA buffer only after the estimator reports
        // Stopped, which ends the IsStopping state.
        if (_estimator != null && _estimator.Stopped && !_running && !_starting)
        {
            _estimator = null;
            _rgba = null;
        }
        if (!_running)
        {
            return;
        }
        if (_streaming == null || _streaming.IsExternalPreviewMode || _streaming.CurrentLoadedCharacter == null)
        {
            StopCapture();
            return;
        }
        if (_estimator.Error != null || _estimator.Stopped)
        {
            StopCapture();
            _status = "姿勢推定が停止しました。もう一度開始してください";
            return;
        }
        var now = Time.realtimeSinceStartupAsDouble;
        var latest = _estimator.TakeLatest();
        if (latest != null)
        {
            _frame = latest;
        }
        // The pose counts as visible only if it is fresh and landmark indices 11 and 12 are both
        // visible.
        var visible = _frame != null && _frame.IsFresh(now) && _frame.IsVisible(11) && _frame.IsVisible(12);
        _status = visible ? "身体の動きに追従中" : "身体が見つかりません。位置を調整してください";
        if (_camera != null && _camera.didUpdateThisFrame)
        {
            _lastCameraFrameAt = now;
        }
        // The capture is stopped if the camera stops playing or delivers no new frame for more
        // than 5 seconds.
        if (_camera == null || !_camera.isPlaying || now - _lastCameraFrameAt > 5)
        {
            StopCapture();
            _status = "カメラとの接続が切れました";
            return;
        }
        // A frame is submitted only when the camera produced a new image, the 1/15-second interval
        // has passed, and the estimator can accept input.
        if (!_camera.didUpdateThisFrame || now < _nextFrameAt || !_estimator.CanSubmit)
        {
            return;
        }
        try
        {
            var width = _camera.width;
            var height = _camera.height;
            if (width <= 16 || height <= 16)
            {
                return;
            }
            // An overflowing width times height throws, and the catch below stops capture.
            var count = checked(width * height);
            if (_cameraPixels == null || _cameraPixels.Length != count)
            {
                _cameraPixels = new Color32[count];
            }
            if (_rgba == null || _rgba.Length != count * 4)
            {
                _rgba = new byte[count * 4];
            }
            _camera.GetPixels32(_cameraPixels);
            var rotation = _camera.videoRotationAngle;
            RM_WebcamPixelRotation.Copy(_cameraPixels, _rgba, width, height, rotation, _camera.videoVerticallyMirrored);
            // The pixel buffer is cleared as soon as it has been copied into _rgba.
            Array.Clear(_cameraPixels, 0, _cameraPixels.Length);
            // A 90 or 270 degree rotation swaps the submitted dimensions. For example, a 640x480
            // camera image is submitted as 480x640.
            var rotated = rotation == 90 || rotation == 270;
            // Timestamps strictly increase. If the last accepted one was 12000 and now gives 11999
            // or 12000, 12001 is used.
            var timestamp = Math.Max(_lastTimestamp + 1, (long)(now * 1000));
            if (_estimator.Submit(_rgba, rotated ? height : width, rotated ? width : height, timestamp))
            {
                _lastTimestamp = timestamp;
            }
            // The next submission time advances even when Submit returns false, so a rejected
            // frame is not retried before the next interval.
            _nextFrameAt = now + 1.0 / 15.0;
        }
        catch (Exception error)
        {
            StopCapture();
            _status = "カメラ画像の取得に失敗しました";
            Debug.LogWarning("[AIT_WebcamPose] capture_failed type=" + error.GetType().Name);
        }
    }

    void LateUpdate()
    {
        // Runs every frame, even when capture is not running, passing the running flag along with
        // the current pose and timing.
        _retargeter?.Apply(_frame, _running, Time.realtimeSinceStartupAsDouble, Time.unscaledDeltaTime);
    }

    void OnDisable()
    {
        StopCapture();
        _retargeter?.Dispose();
    }

    void OnDestroy()
    {
        StopCapture();
        _retargeter?.Dispose();
        // Unsubscribing avoids the streaming UI calling back into this destroyed component on a
        // later character load.
        if (_streaming != null)
        {
            _streaming.CharacterLoaded -= OnCharacterLoaded;
        }
        if (_panel != null)
        {
            Destroy(_panel.gameObject);
        }
    }
}
