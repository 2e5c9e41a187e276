/*
 * Adds fixed Euler offsets to the arm and head bones every LateUpdate without letting them pile up
 * from frame to frame. CaptureBones must run first to locate the bones. Configure sets the
 * offsets, which default to zero and so leave the bones untouched. For each bone, a record keeps
 * the rotation it started from and the rotation it wrote, so that each frame reapplies the offset
 * to that source rotation.
 */
using UnityEngine;

public class RM_RuntimeArmPoseAdjuster : MonoBehaviour
{
    private Transform _leftUpperArm;
    private Transform _leftLowerArm;
    private Transform _rightUpperArm;
    private Transform _rightLowerArm;
    private Transform _head;
    private Vector3 _leftUpperArmOffset;
    private Vector3 _leftLowerArmOffset;
    private Vector3 _rightUpperArmOffset;
    private Vector3 _rightLowerArmOffset;
    private Vector3 _headOffset;
    private bool _captured;

    /// <summary>
    /// Per-bone memory of the last write: SourceRotation is the rotation before the offset and
    /// WrittenRotation the value assigned.
    /// </summary>
    private struct AppliedState
    {
        public bool Valid;
        public Quaternion SourceRotation;
        public Quaternion WrittenRotation;
    }

    private AppliedState _leftUpperArmState;
    private AppliedState _leftLowerArmState;
    private AppliedState _rightUpperArmState;
    private AppliedState _rightLowerArmState;
    private AppliedState _headState;

    public void CaptureBones(Transform root)
    {
        if (root == null)
        {
            return;
        }

        Animator animator = root.GetComponentInChildren<Animator>(true);
        _leftUpperArm = ResolveBone(animator, root, HumanBodyBones.LeftUpperArm, "LeftUpperArm", "LeftArm", "UpperArm_L", "Upper Arm_L");
        _leftLowerArm = ResolveBone(animator, root, HumanBodyBones.LeftLowerArm, "LeftLowerArm", "LeftForeArm", "ForeArm_L", "Fore Arm_L");
        _rightUpperArm = ResolveBone(animator, root, HumanBodyBones.RightUpperArm, "RightUpperArm", "RightArm", "UpperArm_R", "Upper Arm_R");
        _rightLowerArm = ResolveBone(animator, root, HumanBodyBones.RightLowerArm, "RightLowerArm", "RightForeArm", "ForeArm_R", "Fore Arm_R");
        _head = ResolveBone(animator, root, HumanBodyBones.Head, "Head");
        _captured = true;
    }

    public void Configure(Vector3 leftUpperArm, Vector3 leftLowerArm, Vector3 rightUpperArm, Vector3 rightLowerArm, Vector3 head)
    {
        _leftUpperArmOffset = leftUpperArm;
        _leftLowerArmOffset = leftLowerArm;
        _rightUpperArmOffset = rightUpperArm;
        _rightLowerArmOffset = rightLowerArm;
        _headOffset = head;
    }

    /// <summary>
    /// Does nothing until CaptureBones has run; a bone that was not found is skipped inside
    /// ApplyOffset.
    /// </summary>
    public void ApplyNow()
    {
        if (!_captured)
        {
            return;
        }

        ApplyOffset(ref _leftUpperArmState, _leftUpperArm, _leftUpperArmOffset);
        ApplyOffset(ref _leftLowerArmState, _leftLowerArm, _leftLowerArmOffset);
        ApplyOffset(ref _rightUpperArmState, _rightUpperArm, _rightUpperArmOffset);
        ApplyOffset(ref _rightLowerArmState, _rightLowerArm, _rightLowerArmOffset);
        ApplyOffset(ref _headState, _head, _headOffset);
    }

    private void LateUpdate()
    {
        ApplyNow();
    }

    private static void ApplyOffset(ref AppliedState state, Transform bone, Vector3 eulerOffset)
    {
        // A missing bone or a zero offset invalidates the record, so a later non-zero offset
        // starts from the bone's rotation at that time.
        if (bone == null || eulerOffset == Vector3.zero)
        {
            state.Valid = false;
            return;
        }

        Quaternion current = bone.localRotation;
        // If the bone still holds exactly what was written last time, nothing has rotated it
        // since, so the stored source is reused; otherwise the current rotation becomes the new
        // source. With offset (0,0,30) and source R, frame 1 writes R*30°, and frame 2 sees that
        // value and writes R*30° again, not R*60°.
        Quaternion source = state.Valid && IsSameRotation(current, state.WrittenRotation)
            ? state.SourceRotation
            : current;
        Quaternion next = source * Quaternion.Euler(eulerOffset);
        bone.localRotation = next;
        state.SourceRotation = source;
        state.WrittenRotation = next;
        state.Valid = true;
    }

    private static bool IsSameRotation(Quaternion a, Quaternion b)
    {
        // Using the absolute dot product treats q and -q, which are the same rotation, as equal;
        // the threshold allows only float noise.
        return Mathf.Abs(Quaternion.Dot(a, b)) > 0.9999999f;
    }

    private static Transform ResolveBone(Animator animator, Transform root, HumanBodyBones bone, params string[] fallbackNames)
    {
        // The humanoid mapping is used only for a valid human avatar; if it has no transform for
        // this bone, the name search takes over.
        if (animator != null && animator.avatar != null && animator.avatar.isValid && animator.avatar.isHuman)
        {
            Transform humanBone = animator.GetBoneTransform(bone);
            if (humanBone != null)
            {
                return humanBone;
            }
        }

        return FindBone(root, fallbackNames);
    }

    private static Transform FindBone(Transform root, params string[] names)
    {
        if (root == null || names == null || names.Length == 0)
        {
            return null;
        }

        // Inactive transforms are included, with the root first. The first transform that matches
        // any name case-insensitively wins, so hierarchy order, not the order of the names,
        // settles multiple matches.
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
