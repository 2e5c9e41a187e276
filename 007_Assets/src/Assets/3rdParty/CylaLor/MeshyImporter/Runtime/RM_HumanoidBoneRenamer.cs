/*
 * Renames a rig's bones to Humanoid names. It builds a Humanoid avatar from the rig and copies
 * each mapped bone's human name onto the first transform whose name matches that bone. It can then
 * attach an Animator through RM_RuntimeAnimationBinder. SetRoot and Configure set the root and
 * options that RenameBones uses when it is called with a null target.
 */
using UnityEngine;

/// <summary>
/// リグの骨名を Unity の Humanoid 名（Hips, LeftUpperArm など）へ付け替える。
/// 対応付けは RM_RuntimeAnimationBinder の名前表（Mixamo / Meshy / FBX の別名）で行い、
/// 指定があれば付け替えたリグへ Animator と Humanoid アバターも付ける。
/// </summary>
public sealed class RM_HumanoidBoneRenamer : MonoBehaviour
{
    [SerializeField] private Transform root;
    [SerializeField] private bool addHumanoidComponents;
    [SerializeField] private RuntimeAnimatorController animatorController;
    [SerializeField] private bool applyRootMotion;

    public void SetRoot(Transform target)
    {
        root = target;
    }

    public void Configure(bool addHumanoidComponents, RuntimeAnimatorController animatorController, bool applyRootMotion)
    {
        this.addHumanoidComponents = addHumanoidComponents;
        this.animatorController = animatorController;
        this.applyRootMotion = applyRootMotion;
    }

    /// <summary>対応の分かった骨の名前を Humanoid 名へ変え、付け替えた数を返す。</summary>
    public int RenameBones(Transform target)
    {
        // A non-null argument takes precedence over the serialized root. With neither set, nothing
        // is renamed and 0 is returned.
        Transform rigRoot = target != null ? target : root;
        if (rigRoot == null)
        {
            return 0;
        }

        Avatar avatar = RM_RuntimeAnimationBinder.BuildHumanoidAvatar(rigRoot.gameObject);
        // Passing true includes inactive children, so disabled bones are renamed too.
        Transform[] transforms = rigRoot.GetComponentsInChildren<Transform>(true);
        int renamed = 0;
        foreach (HumanBone bone in avatar.humanDescription.human)
        {
            foreach (Transform candidate in transforms)
            {
                // Bones that already carry their human name are skipped and not counted. The break
                // below renames only the first matching transform for each bone.
                if (candidate.name != bone.boneName || candidate.name == bone.humanName)
                {
                    continue;
                }

                candidate.name = bone.humanName;
                renamed++;
                break;
            }
        }

        if (addHumanoidComponents)
        {
            RM_RuntimeAnimationBinder.AttachAnimator(rigRoot.gameObject, animatorController, applyRootMotion);
        }

        Debug.Log($"[HumanoidBoneRenamer] 骨名を Humanoid 名へ付け替えました: {renamed} 本 root={rigRoot.name}");
        return renamed;
    }
}
