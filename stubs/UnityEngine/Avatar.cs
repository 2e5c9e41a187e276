// Stand-in for Unity's humanoid avatars (Unity engine): the human bones and their names, the human description that
// AvatarBuilder turns into an Avatar (human when every required bone is mapped to a transform under the root), and a
// plain HumanPoseHandler whose muscles are rotations away from the avatar's reference pose (see there).
using System;
using System.Linq;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate,
        LeftIndexDistal, LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal,
        LeftRingIntermediate, LeftRingDistal, LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate,
        RightIndexDistal, RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal,
        RightRingIntermediate, RightRingDistal, RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public static class HumanTrait
    {
        public static int BoneCount => (int)HumanBodyBones.LastBone;

        /// <summary>The bones' names in HumanBodyBones order, as Unity spells them ("Hips", "Left Thumb Proximal").</summary>
        public static string[] BoneName { get; } = Enumerable.Range(0, BoneCount).Select(i => (HumanBodyBones)i)
            .Select(b => b >= HumanBodyBones.LeftThumbProximal && b <= HumanBodyBones.RightLittleDistal
                ? Regex.Replace(b.ToString(), "(?<!^)([A-Z])", " $1")
                : b.ToString())
            .ToArray();

        /// <summary>The stand-in's muscles: three for every bone but the hips (Unity has 95; see HumanPoseHandler).</summary>
        public static int MuscleCount => 3 * (BoneCount - 1);

        /// <summary>Hips, spine, head and both arms and legs down to the hands and feet.</summary>
        public static bool RequiredBone(int i) => i <= (int)HumanBodyBones.Spine || i == (int)HumanBodyBones.Head
            || (i >= (int)HumanBodyBones.LeftUpperArm && i <= (int)HumanBodyBones.RightHand);
    }

    public struct HumanLimit
    {
        public bool useDefaultValues;
    }

    public struct HumanBone
    {
        public string boneName;
        public string humanName;
        public HumanLimit limit;
    }

    public struct SkeletonBone
    {
        public string name;
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 scale;
    }

    public struct HumanDescription
    {
        public HumanBone[] human;
        public SkeletonBone[] skeleton;
        public float upperArmTwist;
        public float lowerArmTwist;
        public float upperLegTwist;
        public float lowerLegTwist;
        public float armStretch;
        public float legStretch;
        public float feetSpacing;
    }

    public class Avatar : Object
    {
        /// <summary>Each human bone's reference rotation in the root's frame, by HumanBodyBones (from the skeleton).</summary>
        internal Quaternion[] reference;

        public bool isValid { get; internal set; }
        public bool isHuman { get; internal set; }
        public HumanDescription humanDescription { get; internal set; }

        /// <summary>The transform under the root named as the description maps that bone, or null.</summary>
        internal Transform Find(Transform root, int bone)
        {
            var boneName = humanDescription.human?.FirstOrDefault(h => h.humanName == HumanTrait.BoneName[bone]).boneName;
            return boneName == null ? null : root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == boneName);
        }
    }

    public static class AvatarBuilder
    {
        public static Avatar BuildHumanAvatar(GameObject go, HumanDescription humanDescription)
        {
            var avatar = new Avatar { name = go.name, humanDescription = humanDescription };
            var bones = Enumerable.Range(0, HumanTrait.BoneCount).Select(i => avatar.Find(go.transform, i)).ToArray();
            avatar.isValid = avatar.isHuman = Enumerable.Range(0, bones.Length).All(i => !HumanTrait.RequiredBone(i) || bones[i] != null);
            if (!avatar.isValid) return avatar;
            avatar.reference = bones.Select(bone =>
            {
                var rotation = Quaternion.identity;
                for (var t = bone; t != null && t != go.transform; t = t.parent)
                {
                    var entry = humanDescription.skeleton?.FirstOrDefault(s => s.name == t.name);
                    rotation = (entry?.name != null ? entry.Value.rotation : t.localRotation) * rotation;
                }
                return rotation;
            }).ToArray();
            return avatar;
        }
    }

    public struct HumanPose
    {
        public Vector3 bodyPosition;
        public Quaternion bodyRotation;
        public float[] muscles;
    }

    /// <summary>A plain muscle space, not Unity's: the body is the hips' position in the root's frame and their turn
    /// away from the avatar's reference rotation; muscles 3(i-1) to 3(i-1)+2 are the x, y, z of bone i's turn
    /// (HumanBodyBones order, hips left out) as a rotation vector in half turns, both turns taken in the root's frame.
    /// A pose read and written back leaves every human bone as it was; a pose read on one avatar and written on another
    /// turns each bone by the same amount from that avatar's own reference pose. Unmapped bones read 0 and are left alone.</summary>
    public class HumanPoseHandler : IDisposable
    {
        private readonly Avatar avatar;
        private readonly Transform root;
        private readonly Transform[] bones;
        private readonly int[] parentsFirst;

        public HumanPoseHandler(Avatar avatar, Transform root)
        {
            this.avatar = avatar;
            this.root = root;
            bones = Enumerable.Range(0, HumanTrait.BoneCount).Select(i => avatar.Find(root, i)).ToArray();
            var hierarchy = root.GetComponentsInChildren<Transform>(true).ToList();
            parentsFirst = Enumerable.Range(0, bones.Length).Where(i => bones[i] != null)
                .OrderBy(i => hierarchy.IndexOf(bones[i])).ToArray();
        }

        public void GetHumanPose(ref HumanPose humanPose)
        {
            if (humanPose.muscles?.Length != HumanTrait.MuscleCount) humanPose.muscles = new float[HumanTrait.MuscleCount];
            humanPose.bodyPosition = root.InverseTransformPoint(bones[0].position);
            humanPose.bodyRotation = Turn(0);
            for (var i = 1; i < bones.Length; i++)
            {
                var q = bones[i] != null ? Turn(i) : Quaternion.identity;
                if (q.w < 0f) q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
                var sin = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z);
                var scale = sin < 1e-7f ? 0f : 2f * Mathf.Atan2(sin, q.w) / Mathf.PI / sin;
                humanPose.muscles[3 * i - 3] = q.x * scale;
                humanPose.muscles[3 * i - 2] = q.y * scale;
                humanPose.muscles[3 * i - 1] = q.z * scale;
            }
        }

        public void SetHumanPose(ref HumanPose humanPose)
        {
            foreach (var i in parentsFirst)
            {
                var turn = humanPose.bodyRotation;
                if (i > 0)
                {
                    var v = new Vector3(humanPose.muscles[3 * i - 3], humanPose.muscles[3 * i - 2], humanPose.muscles[3 * i - 1]);
                    var half = v.magnitude * Mathf.PI / 2f;
                    var axis = v.magnitude < 1e-7f ? Vector3.zero : v / v.magnitude * Mathf.Sin(half);
                    turn = new Quaternion(axis.x, axis.y, axis.z, Mathf.Cos(half));
                }
                bones[i].rotation = root.rotation * turn * avatar.reference[i];
            }
            bones[0].position = root.TransformPoint(humanPose.bodyPosition);
        }

        /// <summary>How far bone i is turned from its reference rotation, in the root's frame.</summary>
        private Quaternion Turn(int i) => Quaternion.Inverse(root.rotation) * bones[i].rotation * Quaternion.Inverse(avatar.reference[i]);

        public void Dispose() { }
    }
}
