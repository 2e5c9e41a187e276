/*
 * Pulls the shoulder, upper-arm and forearm bones on both sides back toward the local rotations
 * they had when CaptureRestPose ran, by a fraction per bone group each LateUpdate. Bones are found
 * by name only, and rest rotations are stored just for the bones that were found. ApplyNow does
 * nothing until that capture has happened. Each frame blends from the bone's current rotation, so
 * a bone that nothing else rotates keeps moving toward its rest pose.
 */
using UnityEngine;

public class RM_RuntimeArmPoseCorrector : MonoBehaviour
{
    /// <summary>
    /// Blend fractions per bone group: 0 leaves the bone alone and 1 snaps it to its rest rotation.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float shoulderBlend = 0.12f;
    [SerializeField, Range(0f, 1f)] private float upperArmBlend = 0.65f;
    [SerializeField, Range(0f, 1f)] private float lowerArmBlend = 0.1f;

    private Transform _leftShoulder;
    private Transform _leftUpperArm;
    private Transform _leftLowerArm;
    private Transform _rightShoulder;
    private Transform _rightUpperArm;
    private Transform _rightLowerArm;
    private Quaternion _leftShoulderRest;
    private Quaternion _leftUpperArmRest;
    private Quaternion _leftLowerArmRest;
    private Quaternion _rightShoulderRest;
    private Quaternion _rightUpperArmRest;
    private Quaternion _rightLowerArmRest;
    private bool _captured;

    public void Configure(float shoulderBlendValue, float upperArmBlendValue, float lowerArmBlendValue)
    {
        // Values set from code are clamped to the same 0–1 range that the inspector enforces.
        shoulderBlend = Mathf.Clamp01(shoulderBlendValue);
        upperArmBlend = Mathf.Clamp01(upperArmBlendValue);
        lowerArmBlend = Mathf.Clamp01(lowerArmBlendValue);
    }

    public void CaptureRestPose(Transform root)
    {
        if (root == null)
        {
            return;
        }

        _leftShoulder = FindBone(root, "LeftShoulder", "Shoulder_L");
        _leftUpperArm = FindBone(root, "LeftUpperArm", "LeftArm", "UpperArm_L", "Upper Arm_L");
        _leftLowerArm = FindBone(root, "LeftLowerArm", "LeftForeArm", "ForeArm_L", "Fore Arm_L");
        _rightShoulder = FindBone(root, "RightShoulder", "Shoulder_R");
        _rightUpperArm = FindBone(root, "RightUpperArm", "RightArm", "UpperArm_R", "Upper Arm_R");
        _rightLowerArm = FindBone(root, "RightLowerArm", "RightForeArm", "ForeArm_R", "Fore Arm_R");

        if (_leftShoulder != null) _leftShoulderRest = _leftShoulder.localRotation;
        if (_leftUpperArm != null) _leftUpperArmRest = _leftUpperArm.localRotation;
        if (_leftLowerArm != null) _leftLowerArmRest = _leftLowerArm.localRotation;
        if (_rightShoulder != null) _rightShoulderRest = _rightShoulder.localRotation;
        if (_rightUpperArm != null) _rightUpperArmRest = _rightUpperArm.localRotation;
        if (_rightLowerArm != null) _rightLowerArmRest = _rightLowerArm.localRotation;
        _captured = true;
    }

    public void ApplyNow()
    {
        if (!_captured)
        {
            return;
        }

        ApplyBlend(_leftShoulder, _leftShoulderRest, shoulderBlend);
        ApplyBlend(_rightShoulder, _rightShoulderRest, shoulderBlend);
        ApplyBlend(_leftUpperArm, _leftUpperArmRest, upperArmBlend);
        ApplyBlend(_rightUpperArm, _rightUpperArmRest, upperArmBlend);
        ApplyBlend(_leftLowerArm, _leftLowerArmRest, lowerArmBlend);
        ApplyBlend(_rightLowerArm, _rightLowerArmRest, lowerArmBlend);
    }

    private void LateUpdate()
    {
        ApplyNow();
    }

    private static void ApplyBlend(Transform bone, Quaternion restLocalRotation, float blend)
    {
        // A missing bone or a zero blend skips the write entirely.
        if (bone == null || blend <= 0f)
        {
            return;
        }

        // Slerp moves the bone the given fraction of the way from its current rotation to its rest
        // rotation: a bone 40° from rest with blend 0.65 ends 14° from rest.
        bone.localRotation = Quaternion.Slerp(bone.localRotation, restLocalRotation, blend);
    }

    private static Transform FindBone(Transform root, params string[] names)
    {
        if (root == null || names == null || names.Length == 0)
        {
            return null;
        }

        // The root comes first and inactive transforms are included. The first transform in
        // hierarchy order whose name matches any candidate case-insensitively is returned; if none
        // matches, the result is null.
        Transform[] transforms = root.GetComponentsInChildren<Transform>(true);
        foreach (Transform t in transforms)
        {
            foreach (string candidateName in names)
            {
                if (string.IsNullOrWhiteSpace(candidateName))
                {
                    continue;
                }

                if (string.Equals(t.name, candidateName, System.StringComparison.OrdinalIgnoreCase))
                {
                    return t;
                }
            }
        }

        return null;
    }
}
