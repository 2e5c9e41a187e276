/*
 * Layers small procedural breathing and sway onto a humanoid character, on top of whatever pose
 * the Animator has already set for the frame. Configure takes a root object and an Animator.
 * Callers then send notifications that set a requested state (idle, thinking, speaking), timed
 * holds, a microphone flag and an emotion tone. Each LateUpdate turns these into an active state,
 * builds a target pose from sine waves, eases toward it and writes it onto the root transform and
 * onto the spine, chest, neck and head bones. Each bone remembers the delta it last applied, so a
 * later frame or a restore can remove that delta if nothing else has rotated the bone since.
 * RestoreCurrentPose returns everything to neutral before reconfiguring, on disable, when the
 * blend fades out and when a crossfade suspends the motion.
 */
using System;
using UnityEngine;

public sealed class RM_AituberStreamingBodyMotionController : MonoBehaviour
{
    /// <summary>
    /// Sine arguments are expressed in cycles (time times frequency) and multiplied by Tau to get
    /// radians.
    /// </summary>
    private const float Tau = 6.2831855f;

    [Header("Motion")]
    [SerializeField] private bool enableMotion = true;
    [SerializeField, Range(0f, 2f)] private float globalWeight = 1f;
    [SerializeField, Range(0.2f, 12f)] private float blendSpeed = 2f;
    [SerializeField, Range(0.05f, 2f)] private float stateTransitionSeconds = 0.75f;
    [SerializeField, Range(1f, 20f)] private float poseFollowSpeed = 8f;
    [SerializeField, Range(0f, 3f)] private float idleBreathFrequency = 0.35f;
    [SerializeField, Range(0f, 4f)] private float thinkingFrequency = 0.42f;
    /// <summary>
    /// Speaking stays active for this long after the most recent NotifySpeaking, so repeated calls
    /// keep extending it.
    /// </summary>
    [SerializeField, Range(0f, 8f)] private float speakingHoldSeconds = 0.6f;
    /// <summary>
    /// Measured in unscaled realtime, like the speaking hold, so both holds keep running out even
    /// when the time scale is zero.
    /// </summary>
    [SerializeField, Range(0f, 120f)] private float thinkingHoldSeconds = 60f;

    [Header("Body")]
    [SerializeField, Range(0f, 6f)] private float idleBodyYawDegrees = 0.35f;
    [SerializeField, Range(0f, 6f)] private float idleBodyRollDegrees = 0.22f;
    [SerializeField, Range(0f, 0.05f)] private float idleBodyBob = 0.0015f;
    [SerializeField, Range(0f, 6f)] private float thinkingBodyRollDegrees = 0.3f;

    [Header("Head")]
    [SerializeField, Range(0f, 8f)] private float idleHeadPitchDegrees = 0.35f;
    [SerializeField, Range(0f, 8f)] private float idleHeadYawDegrees = 0.28f;
    [SerializeField, Range(0f, 1f)] private float neckWeight = 0.55f;
    [SerializeField, Range(0f, 1f)] private float chestWeight = 0.22f;
    [SerializeField, Range(0f, 1f)] private float spineWeight = 0.12f;

    [Header("Diagnostics")]
    [SerializeField] private bool logDiagnostics;

    /// <summary>
    /// Captured together with the Animator in Configure; the bones below are looked up through that
    /// Animator.
    /// </summary>
    private GameObject _characterRoot;
    private Transform _rootTransform;
    private Animator _animator;
    private bool _microphoneActive;
    private BoneRuntime _head;
    private BoneRuntime _neck;
    private BoneRuntime _chest;
    private BoneRuntime _spine;
    /// <summary>
    /// Neutral root pose captured in Configure; root offsets are always written relative to this
    /// base and never accumulated.
    /// </summary>
    private Vector3 _rootBaseLocalPosition;
    private Quaternion _rootBaseLocalRotation = Quaternion.identity;
    private MotionState _requestedState = MotionState.Idle;
    private EmotionTone _emotionTone = EmotionTone.Natural;
    private float _thinkingUntilRealtime;
    private float _speakingUntilRealtime;
    /// <summary>
    /// Fade-in ramp between 0 and 1, moved toward 1 at blendSpeed per second.
    /// </summary>
    private float _stateBlend;
    /// <summary>
    /// Random time offset so that separate instances or reconfigurations do not sway in phase.
    /// </summary>
    private float _seed;
    private bool _hasRootBase;
    private MotionState _lastResolvedState = MotionState.Idle;
    /// <summary>
    /// Time.time until which the slower transition follow speed is used after a state change.
    /// </summary>
    private float _stateTransitionUntilTime;
    private MotionPose _currentPose;
    /// <summary>
    /// When false, the next frame takes the target pose directly instead of interpolating toward
    /// it.
    /// </summary>
    private bool _hasCurrentPose;
    private bool _crossfadeSuspended;
    private float _amplitudeScale = 1f;

    public void SetAmplitudeScale(float scale)
    {
        // Multiplies every offset in BuildPose; at 0 the pose becomes neutral while LateUpdate
        // keeps running.
        _amplitudeScale = Mathf.Clamp(scale, 0f, 2f);
    }

    public void Configure(GameObject characterRoot, Animator animator)
    {
        // Runs while the old bone and root references are still held, so the previous character
        // has its offsets removed before those references are replaced.
        RestoreCurrentPose();
        _characterRoot = characterRoot;
        _rootTransform = characterRoot != null ? characterRoot.transform : null;
        _animator = animator;
        _microphoneActive = false;
        _requestedState = MotionState.Idle;
        _emotionTone = EmotionTone.Natural;
        _thinkingUntilRealtime = 0f;
        _speakingUntilRealtime = 0f;
        _stateBlend = 0f;
        _seed = UnityEngine.Random.Range(0f, 1000f);
        _lastResolvedState = MotionState.Idle;
        _stateTransitionUntilTime = 0f;
        _currentPose = MotionPose.Zero;
        _hasCurrentPose = false;

        // Whatever local pose the root has at this moment becomes its neutral base.
        if (_rootTransform != null)
        {
            _rootBaseLocalPosition = _rootTransform.localPosition;
            _rootBaseLocalRotation = _rootTransform.localRotation;
            _hasRootBase = true;
        }
        else
        {
            _hasRootBase = false;
        }

        ResolveHumanoidBones();
        // Setting enabled to false on an active component triggers OnDisable, which restores
        // again; a second restore is harmless because the bone tracking is already cleared.
        enabled = enableMotion && _rootTransform != null;

        if (logDiagnostics)
        {
            Debug.Log(
                $"[AITuberBodyMotion] configured root={(_characterRoot != null ? _characterRoot.name : "none")} " +
                $"animator={(_animator != null ? _animator.name : "none")} " +
                $"head={(_head.transform != null ? _head.transform.name : "none")}");
        }
    }

    /// <summary>
    /// Requested state, tone and hold timers are left unchanged here; only Configure resets them.
    /// </summary>
    public void ClearCharacter()
    {
        RestoreCurrentPose();
        _characterRoot = null;
        _rootTransform = null;
        _animator = null;
        _microphoneActive = false;
        _head = default;
        _neck = default;
        _chest = default;
        _spine = default;
        _hasRootBase = false;
        _currentPose = MotionPose.Zero;
        _hasCurrentPose = false;
        enabled = false;
    }

    /// <summary>
    /// A null or blank key keeps the current tone. Any thinking or speaking timer is ignored at
    /// once, because ResolveActiveState only honours a timer whose state matches the requested
    /// state.
    /// </summary>
    public void NotifyIdle(string emotionKey = null)
    {
        _requestedState = MotionState.Idle;
        if (!string.IsNullOrWhiteSpace(emotionKey))
        {
            _emotionTone = ResolveEmotionTone(emotionKey);
        }
    }

    public void NotifyThinking(string emotionKey = null)
    {
        _requestedState = MotionState.Thinking;
        _thinkingUntilRealtime = Time.realtimeSinceStartup + thinkingHoldSeconds;
        if (!string.IsNullOrWhiteSpace(emotionKey))
        {
            _emotionTone = ResolveEmotionTone(emotionKey);
        }
    }

    /// <summary>
    /// Unlike the other notifications, this always resolves the tone, so a null or blank key resets
    /// it to Natural.
    /// </summary>
    public void NotifySpeaking(string emotionKey)
    {
        _requestedState = MotionState.Speaking;
        _speakingUntilRealtime = Time.realtimeSinceStartup + speakingHoldSeconds;
        _emotionTone = ResolveEmotionTone(emotionKey);
    }

    /// <summary>
    /// While true, the active state is Speaking regardless of the requested state or any timers.
    /// </summary>
    public void NotifyMicrophoneActive(bool isActive)
    {
        _microphoneActive = isActive;
    }

    public void NotifyExpression(string emotionKey)
    {
        if (!string.IsNullOrWhiteSpace(emotionKey))
        {
            _emotionTone = ResolveEmotionTone(emotionKey);
        }
    }

    private void OnDisable()
    {
        RestoreCurrentPose();
    }

    /// <summary>
    /// LateUpdate runs after the Animator has written this frame's pose, so these offsets sit on
    /// top of the animation.
    /// </summary>
    private void LateUpdate()
    {
        if (_crossfadeSuspended || !enableMotion || _rootTransform == null)
        {
            return;
        }

        MotionState actualState = ResolveActiveState();
        // The ramp always aims for 1 when globalWeight is positive. For example, at blendSpeed 2
        // it goes from 0 to 1 in 0.5 seconds.
        float targetBlend = globalWeight > 0f ? 1f : 0f;
        _stateBlend = Mathf.MoveTowards(
            _stateBlend,
            targetBlend,
            Mathf.Max(0.1f, blendSpeed) * Time.deltaTime);
        // Because globalWeight can reach 2, the final blend can double the offsets.
        float blend = Mathf.Clamp01(_stateBlend) * Mathf.Max(0f, globalWeight);
        // When the blend is near zero, everything is restored and the pose is dropped, so the next
        // visible frame starts directly from its target.
        if (blend <= 0.0001f)
        {
            RestoreCurrentPose();
            _currentPose = MotionPose.Zero;
            _hasCurrentPose = false;
            return;
        }

        if (actualState != _lastResolvedState)
        {
            _lastResolvedState = actualState;
            _stateTransitionUntilTime = Time.time + Mathf.Max(0.05f, stateTransitionSeconds);
        }

        MotionPose targetPose = BuildPose(actualState, Time.time + _seed, blend);
        // During a transition, the follow speed is 1/stateTransitionSeconds; the default 0.75
        // gives about 1.33 per second, against 8 per second otherwise, so new states settle
        // gently.
        float followSpeed = Time.time < _stateTransitionUntilTime
            ? 1f / Mathf.Max(0.05f, stateTransitionSeconds)
            : Mathf.Max(1f, poseFollowSpeed);
        // Exponential smoothing that does not depend on frame rate. At speed 8 and 60 fps, alpha =
        // 1 - e^(-8/60) ≈ 0.125 of the remaining gap per frame.
        float followAlpha = 1f - Mathf.Exp(-followSpeed * Time.deltaTime);
        _currentPose = _hasCurrentPose ? MotionPose.Lerp(_currentPose, targetPose, followAlpha) : targetPose;
        _hasCurrentPose = true;

        ApplyRootPose(_currentPose);
        // Each bone's delta is applied to its own localRotation, so with the hierarchy the offsets
        // add up from the spine up to the head.
        ApplyBonePose(ref _spine, _currentPose.SpineEuler);
        ApplyBonePose(ref _chest, _currentPose.ChestEuler);
        ApplyBonePose(ref _neck, _currentPose.NeckEuler);
        ApplyBonePose(ref _head, _currentPose.HeadEuler);
    }

    /// <summary>
    /// The pose is restored at once, and LateUpdate returns early until ResumeAfterCrossfade is
    /// called.
    /// </summary>
    public void SuspendForCrossfade()
    {
        if (_crossfadeSuspended)
        {
            return;
        }
        _crossfadeSuspended = true;
        RestoreCurrentPose();
    }

    public void ResumeAfterCrossfade()
    {
        if (!_crossfadeSuspended)
        {
            return;
        }
        _crossfadeSuspended = false;
        // A zero pose that counts as current makes the motion ease in from neutral through Lerp
        // instead of snapping to the target.
        _currentPose = MotionPose.Zero;
        _hasCurrentPose = true;
    }

    public bool IsSuspendedForCrossfade => _crossfadeSuspended;

    /// <summary>
    /// Precedence is microphone, then unexpired speaking, then unexpired thinking, then idle. For
    /// example, NotifyThinking at realtime 10 with a 60 s hold gives Thinking until 70, then Idle
    /// without any further call.
    /// </summary>
    private MotionState ResolveActiveState()
    {
        float now = Time.realtimeSinceStartup;
        if (_microphoneActive ||
            (_requestedState == MotionState.Speaking && now <= _speakingUntilRealtime))
        {
            return MotionState.Speaking;
        }

        if (_requestedState == MotionState.Thinking && now <= _thinkingUntilRealtime)
        {
            return MotionState.Thinking;
        }

        return MotionState.Idle;
    }

    private MotionPose BuildPose(MotionState state, float t, float weight)
    {
        // Speaking is treated as Idle for frequency, emotion multiplier and emotion adjustments;
        // the only difference left for speaking is that the body bob is removed.
        MotionState motionState = state == MotionState.Speaking ? MotionState.Idle : state;
        float emotionMultiplier = ResolveEmotionMultiplier(motionState);
        float frequency = motionState == MotionState.Thinking ? thinkingFrequency : idleBreathFrequency;
        // Wave and drift share one frequency; drift is shifted by 0.27 of a cycle, so yaw and roll
        // do not peak together.
        float wave = Mathf.Sin(t * frequency * Tau);
        float drift = Mathf.Sin((t * frequency + 0.27f) * Tau);

        float bodyYaw = idleBodyYawDegrees * wave;
        float bodyRoll = idleBodyRollDegrees * drift;
        // Always follows the idle breath frequency and stays between 0 and idleBodyBob, so the
        // root rises above its base but never drops below it.
        float bodyBob = idleBodyBob * (0.5f + 0.5f * Mathf.Sin((t * idleBreathFrequency + 0.45f) * Tau));
        float headPitch = idleHeadPitchDegrees * wave;
        float headYaw = idleHeadYawDegrees * drift;
        float headRoll = idleBodyRollDegrees * 0.45f * drift;

        // Thinking damps the body yaw, swaps in its own roll amplitude, stops the bob and narrows
        // the head motion.
        if (state == MotionState.Thinking)
        {
            bodyYaw *= 0.55f;
            bodyRoll = thinkingBodyRollDegrees * drift;
            bodyBob = 0f;
            headPitch = idleHeadPitchDegrees * 0.6f * wave;
            headYaw = idleHeadYawDegrees * 0.75f * drift;
            headRoll = idleBodyRollDegrees * 0.2f * drift;
        }

        if (state == MotionState.Speaking)
        {
            bodyBob = 0f;
        }

        ApplyEmotion(
            ref bodyYaw,
            ref bodyRoll,
            ref bodyBob,
            ref headPitch,
            ref headYaw,
            ref headRoll,
            motionState);

        if (state == MotionState.Speaking)
        {
            bodyBob = 0f;
        }

        // For example, a Happy tone in idle at full blend with amplitude 1 gives 1 × 1.08 × 1 =
        // 1.08.
        float effectiveWeight = weight * emotionMultiplier * _amplitudeScale;
        // The root only yaws (Y) and rolls (Z); it never pitches.
        Vector3 rootEuler = new Vector3(0f, bodyYaw * effectiveWeight, bodyRoll * effectiveWeight);
        Vector3 rootOffset = new Vector3(0f, bodyBob * effectiveWeight, 0f);
        Vector3 headEuler = new Vector3(headPitch * effectiveWeight, headYaw * effectiveWeight, headRoll * effectiveWeight);
        // The neck repeats the head rotation scaled by neckWeight; because the neck is the head's
        // parent, the total head turn is larger than headEuler alone.
        Vector3 neckEuler = headEuler * neckWeight;
        // With defaults and a body yaw of 0.35°, the chest yaw is 0.35 × 0.35 × 0.22 ≈ 0.027°
        // before effectiveWeight.
        Vector3 chestEuler = new Vector3(headPitch * 0.18f, bodyYaw * 0.35f, bodyRoll * 0.5f) * chestWeight * effectiveWeight;
        Vector3 spineEuler = new Vector3(0f, bodyYaw * 0.25f, bodyRoll * 0.35f) * spineWeight * effectiveWeight;

        return new MotionPose(rootEuler, rootOffset, headEuler, neckEuler, chestEuler, spineEuler);
    }

    /// <summary>
    /// Adjusts raw amplitudes before weighting. Natural has no case and leaves them unchanged. The
    /// additive head pitch changes for Sad and Surprised are still scaled by effectiveWeight later.
    /// </summary>
    private void ApplyEmotion(
        ref float bodyYaw,
        ref float bodyRoll,
        ref float bodyBob,
        ref float headPitch,
        ref float headYaw,
        ref float headRoll,
        MotionState state)
    {
        switch (_emotionTone)
        {
            case EmotionTone.Happy:
                if (state != MotionState.Speaking)
                {
                    bodyBob *= 1.2f;
                }
                headPitch *= 1.15f;
                headYaw *= 1.2f;
                break;
            case EmotionTone.Surprised:
                if (state == MotionState.Speaking)
                {
                    headPitch += 1.8f;
                    bodyRoll *= 1.15f;
                }
                break;
            case EmotionTone.Sad:
                bodyYaw *= 0.55f;
                bodyRoll *= 0.55f;
                bodyBob *= 0.45f;
                headPitch -= 1f;
                headYaw *= 0.5f;
                break;
            case EmotionTone.Think:
                bodyRoll *= state == MotionState.Speaking ? 0.85f : 0.7f;
                headYaw *= 0.8f;
                break;
        }
    }

    /// <summary>
    /// A global gain per tone, applied through effectiveWeight on top of the per-component changes
    /// in ApplyEmotion.
    /// </summary>
    private float ResolveEmotionMultiplier(MotionState state)
    {
        switch (_emotionTone)
        {
            case EmotionTone.Happy:
                return state == MotionState.Speaking ? 1.18f : 1.08f;
            case EmotionTone.Surprised:
                return state == MotionState.Speaking ? 1.28f : 1.12f;
            case EmotionTone.Sad:
                return 0.72f;
            case EmotionTone.Think:
                return state == MotionState.Thinking ? 1.05f : 0.92f;
            default:
                return 1f;
        }
    }

    private void ApplyRootPose(MotionPose pose)
    {
        if (_rootTransform == null || !_hasRootBase)
        {
            return;
        }

        // Absolute assignment from the captured base, so root offsets never accumulate from frame
        // to frame.
        _rootTransform.localPosition = _rootBaseLocalPosition + pose.RootOffset;
        _rootTransform.localRotation = _rootBaseLocalRotation * Quaternion.Euler(pose.RootEuler);
    }

    /// <summary>
    /// The delta is composed onto the bone's current rotation. If that rotation is still within
    /// 0.05° of what was written last frame, nothing else has touched the bone, so last frame's
    /// delta is removed first to stop offsets stacking. If the Animator wrote a new pose, the delta
    /// goes straight on top of it.
    /// </summary>
    private void ApplyBonePose(ref BoneRuntime bone, Vector3 euler)
    {
        if (bone.transform == null)
        {
            return;
        }

        Quaternion currentRotation = bone.transform.localRotation;
        if (bone.hasLastDelta && Quaternion.Angle(currentRotation, bone.lastResult) <= 0.05f)
        {
            currentRotation *= Quaternion.Inverse(bone.lastDelta);
        }

        Quaternion delta = Quaternion.Euler(euler);
        Quaternion result = currentRotation * delta;

        bone.transform.localRotation = result;
        bone.lastDelta = delta;
        bone.lastResult = result;
        bone.hasLastDelta = true;
    }

    /// <summary>
    /// Head-to-spine order reverses the order used when applying. The root goes back to its
    /// captured base, and the pose is cleared so the next LateUpdate starts from its target.
    /// </summary>
    private void RestoreCurrentPose()
    {
        RestoreBonePose(ref _head);
        RestoreBonePose(ref _neck);
        RestoreBonePose(ref _chest);
        RestoreBonePose(ref _spine);

        if (_rootTransform != null && _hasRootBase)
        {
            _rootTransform.localPosition = _rootBaseLocalPosition;
            _rootTransform.localRotation = _rootBaseLocalRotation;
        }

        _currentPose = MotionPose.Zero;
        _hasCurrentPose = false;
    }

    /// <summary>
    /// Undoes the delta only if the bone still holds the last written result; otherwise the current
    /// rotation is kept. The tracking is cleared either way.
    /// </summary>
    private static void RestoreBonePose(ref BoneRuntime bone)
    {
        if (bone.transform != null && bone.hasLastDelta &&
            Quaternion.Angle(bone.transform.localRotation, bone.lastResult) <= 0.05f)
        {
            bone.transform.localRotation = bone.transform.localRotation * Quaternion.Inverse(bone.lastDelta);
        }

        bone.lastDelta = Quaternion.identity;
        bone.lastResult = Quaternion.identity;
        bone.hasLastDelta = false;
    }

    /// <summary>
    /// Fresh BoneRuntime values drop any delta tracking left from the previous character.
    /// </summary>
    private void ResolveHumanoidBones()
    {
        _head = new BoneRuntime { transform = ResolveHumanoidBone(HumanBodyBones.Head) };
        _neck = new BoneRuntime { transform = ResolveHumanoidBone(HumanBodyBones.Neck) };
        _chest = new BoneRuntime { transform = ResolveHumanoidBone(HumanBodyBones.Chest) };
        _spine = new BoneRuntime { transform = ResolveHumanoidBone(HumanBodyBones.Spine) };
    }

    /// <summary>
    /// Returns null for a missing Animator, for an avatar that is missing, invalid or non-human, or
    /// for any exception. A null bone is then skipped by ApplyBonePose and RestoreBonePose.
    /// </summary>
    private Transform ResolveHumanoidBone(HumanBodyBones bone)
    {
        if (_animator == null)
        {
            return null;
        }

        try
        {
            if (_animator.avatar == null || !_animator.avatar.isValid || !_animator.avatar.isHuman)
            {
                return null;
            }

            return _animator.GetBoneTransform(bone);
        }
        catch (Exception ex)
        {
            if (logDiagnostics)
            {
                Debug.LogWarning($"[AITuberBodyMotion] bone resolve failed bone={bone}: {ex.Message}");
            }
            return null;
        }
    }

    /// <summary>
    /// Exact neutral words are checked first, then substring groups in a fixed order, so the first
    /// group that matches wins. For example, "happy but sad" becomes Happy, "thinking" becomes
    /// Think, and any unmatched key falls back to Natural.
    /// </summary>
    private static EmotionTone ResolveEmotionTone(string emotionKey)
    {
        string key = (emotionKey ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(key) ||
            key == "natural" ||
            key == "neutral" ||
            key == "normal")
        {
            return EmotionTone.Natural;
        }

        if (key.Contains("happy") ||
            key.Contains("smile") ||
            key.Contains("joy") ||
            key.Contains("laugh"))
        {
            return EmotionTone.Happy;
        }

        if (key.Contains("surprise") ||
            key.Contains("surprised") ||
            key.Contains("wow"))
        {
            return EmotionTone.Surprised;
        }

        if (key.Contains("sad") ||
            key.Contains("trouble") ||
            key.Contains("sorry"))
        {
            return EmotionTone.Sad;
        }

        if (key.Contains("think") ||
            key.Contains("ponder") ||
            key.Contains("consider"))
        {
            return EmotionTone.Think;
        }

        return EmotionTone.Natural;
    }

    private enum MotionState
    {
        Idle,
        Thinking,
        Speaking
    }

    private enum EmotionTone
    {
        Natural,
        Happy,
        Surprised,
        Sad,
        Think
    }

    /// <summary>
    /// Rotation offsets in degrees for each joint plus a local position offset for the root, all
    /// added on top of the base pose.
    /// </summary>
    private readonly struct MotionPose
    {
        public readonly Vector3 RootEuler;
        public readonly Vector3 RootOffset;
        public readonly Vector3 HeadEuler;
        public readonly Vector3 NeckEuler;
        public readonly Vector3 ChestEuler;
        public readonly Vector3 SpineEuler;

        public static MotionPose Zero => new MotionPose(
            Vector3.zero,
            Vector3.zero,
            Vector3.zero,
            Vector3.zero,
            Vector3.zero,
            Vector3.zero);

        public MotionPose(
            Vector3 rootEuler,
            Vector3 rootOffset,
            Vector3 headEuler,
            Vector3 neckEuler,
            Vector3 chestEuler,
            Vector3 spineEuler)
        {
            RootEuler = rootEuler;
            RootOffset = rootOffset;
            HeadEuler = headEuler;
            NeckEuler = neckEuler;
            ChestEuler = chestEuler;
            SpineEuler = spineEuler;
        }

        /// <summary>
        /// Interpolates each component on its own, with t clamped to 0..1.
        /// </summary>
        public static MotionPose Lerp(MotionPose from, MotionPose to, float t)
        {
            t = Mathf.Clamp01(t);
            return new MotionPose(
                Vector3.Lerp(from.RootEuler, to.RootEuler, t),
                Vector3.Lerp(from.RootOffset, to.RootOffset, t),
                Vector3.Lerp(from.HeadEuler, to.HeadEuler, t),
                Vector3.Lerp(from.NeckEuler, to.NeckEuler, t),
                Vector3.Lerp(from.ChestEuler, to.ChestEuler, t),
                Vector3.Lerp(from.SpineEuler, to.SpineEuler, t));
        }
    }

    /// <summary>
    /// Tracks the last delta and the rotation it produced, so the delta can be removed only while
    /// the bone still holds that result.
    /// </summary>
    private struct BoneRuntime
    {
        public Transform transform;
        public Quaternion lastDelta;
        public Quaternion lastResult;
        public bool hasLastDelta;
    }
}
