/*
 * Converts an idle clip into a legacy clip of per-bone curves by passing each sampled frame
 * through humanoid muscle space. It first makes a detached copy of the target hierarchy posed at
 * the bind-derived rest pose from RM_IdleClipRetargeter, and builds humanoid avatars for the
 * source and for that copy. Each frame is sampled on owner's object, read as a human pose from
 * sourceRoot, centred on averages, scaled by amplitude, and written to the copy. The local pose of
 * every skinned bone on the copy is then keyed. Source transforms are snapshotted first and
 * restored in finally, where handlers are disposed and the avatars and copy destroyed; every
 * failure surfaces as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// 待機モーションを Humanoid の姿勢（筋肉値）経由でモデルのバインドポーズ骨格へ移し替え、
/// 骨単位の legacy clip へ変換する。
/// </summary>
public static class RM_IdleHumanoidBinding
{
    public static AnimationClip Retarget(
        AnimationClip source,
        Animation owner,
        GameObject sourceRoot,
        GameObject targetRoot,
        float amplitude = 1f)
    {
        if (source == null || owner == null || sourceRoot == null || targetRoot == null || source.length <= 0f)
        {
            throw new InvalidOperationException("待機モーションの姿勢を読み取れません。");
        }
        amplitude = Mathf.Clamp(amplitude, 0f, 2f);
        // An empty result means no skinned renderer had usable bind poses, so there is no base to
        // retarget onto.
        var restPose = RM_IdleClipRetargeter.CaptureRestPose(targetRoot.transform);
        if (restPose.Count == 0)
        {
            throw new InvalidOperationException("待機モーションの基準となる骨を確認できません。");
        }

        // The snapshot is needed because sampling moves these transforms; poses are read from
        // sourceRoot, so the clip sampled on owner's object has to drive them.
        var sourceTransforms = sourceRoot.GetComponentsInChildren<Transform>(true);
        Vector3[] sourcePositions = sourceTransforms.Select(t => t.localPosition).ToArray();
        Quaternion[] sourceRotations = sourceTransforms.Select(t => t.localRotation).ToArray();
        Vector3[] sourceScales = sourceTransforms.Select(t => t.localScale).ToArray();

        // ターゲット骨格をバインドポーズのレスト姿勢で複製し、姿勢の書き込み先にする。
        GameObject poseTarget = new GameObject("IdlePoseTarget");
        Avatar sourceAvatar = null;
        Avatar targetAvatar = null;
        HumanPoseHandler sourceHandler = null;
        HumanPoseHandler targetHandler = null;
        AnimationClip result = null;
        try
        {
            // Relies on parents being listed before their children, so each copy's parent already
            // exists in the map when it is created.
            var poseTargetByBone = new Dictionary<Transform, Transform> { [targetRoot.transform] = poseTarget.transform };
            foreach (Transform bone in targetRoot.GetComponentsInChildren<Transform>(true))
            {
                if (bone == targetRoot.transform) continue;
                Transform copy = new GameObject(bone.name).transform;
                copy.SetParent(poseTargetByBone[bone.parent], false);
                // Transforms without a captured rest pose keep their current local values.
                copy.localPosition = restPose.TryGetValue(bone, out var rest) ? rest.Position : bone.localPosition;
                copy.localRotation = restPose.TryGetValue(bone, out rest) ? rest.Rotation : bone.localRotation;
                copy.localScale = bone.localScale;
                poseTargetByBone[bone] = copy;
            }

            sourceAvatar = RM_RuntimeAnimationBinder.BuildHumanoidAvatar(
                sourceRoot,
                RM_RuntimeAnimationBinder.BuildOptions.MeshyRuntime,
                true);
            targetAvatar = RM_RuntimeAnimationBinder.BuildHumanoidAvatar(
                poseTarget,
                RM_RuntimeAnimationBinder.BuildOptions.MeshyRuntime,
                true);
            sourceHandler = new HumanPoseHandler(sourceAvatar, sourceRoot.transform);
            targetHandler = new HumanPoseHandler(targetAvatar, poseTarget.transform);

            var bindPose = new HumanPose();
            // The copy's human pose at rest gives the base body position and rotation that sampled
            // motion is placed on.
            targetHandler.GetHumanPose(ref bindPose);
            // Same count as the bone-space retargeter: at least 30 samples per second plus one,
            // clamped to 8–601, so 2 s at 24 fps gives 61.
            int sampleCount = Mathf.Clamp(Mathf.CeilToInt(source.length * Mathf.Max(30f, source.frameRate)) + 1, 8, 601);
            var poses = new HumanPose[sampleCount];
            var meanMuscles = new float[HumanTrait.MuscleCount];
            var meanBody = Vector3.zero;
            var quaternionSum = Vector4.zero;
            for (int sample = 0; sample < sampleCount; sample++)
            {
                source.SampleAnimation(owner.gameObject, source.length * sample / (sampleCount - 1));
                var pose = new HumanPose();
                sourceHandler.GetHumanPose(ref pose);
                poses[sample] = pose;
                // Means are accumulated as sample / count, so after the loop they are complete
                // averages without a final division.
                for (int muscle = 0; muscle < meanMuscles.Length; muscle++) meanMuscles[muscle] += pose.muscles[muscle] / sampleCount;
                meanBody += pose.bodyPosition / sampleCount;
                // 四元数はサンプル間で同じ回転を q / -q で往復させず、
                // 先頭サンプルと同じ半球に揃えて平均する。
                Quaternion body = pose.bodyRotation;
                if (sample > 0 && Quaternion.Dot(poses[0].bodyRotation, body) < 0f) body = new Quaternion(-body.x, -body.y, -body.z, -body.w);
                quaternionSum += new Vector4(body.x, body.y, body.z, body.w) / sampleCount;
            }
            // The summed quaternion is shorter than one, so it is normalized before use as the
            // mean body rotation.
            Quaternion meanBodyRotation = new Quaternion(quaternionSum.x, quaternionSum.y, quaternionSum.z, quaternionSum.w).normalized;

            // Only bones referenced by skinned renderers get curves, each once even when several
            // renderers share it.
            Transform[] bones = targetRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(r => r.bones).Where(b => b != null).Distinct().ToArray();
            // Seven channels per bone: rotation x, y, z, w, then position x, y, z, in the order of
            // the property names below.
            var curves = new AnimationCurve[bones.Length, 7];
            for (int bone = 0; bone < bones.Length; bone++)
                for (int channel = 0; channel < 7; channel++) curves[bone, channel] = new AnimationCurve();

            var previousBoneQuaternions = new Quaternion[bones.Length];
            for (int sample = 0; sample < sampleCount; sample++)
            {
                var pose = poses[sample];
                // 体の位置・回転・筋肉値は平均からの振れを振れ幅倍し、ターゲットの基準姿勢に載せる。
                pose.bodyPosition = bindPose.bodyPosition + (pose.bodyPosition - meanBody) * amplitude;
                pose.bodyRotation = bindPose.bodyRotation * Quaternion.SlerpUnclamped(Quaternion.identity, Quaternion.Inverse(meanBodyRotation) * pose.bodyRotation, amplitude);
                // Muscles stay centred on the source's mean, not on the target's rest muscles;
                // only their deviation is scaled.
                for (int muscle = 0; muscle < meanMuscles.Length; muscle++) pose.muscles[muscle] = meanMuscles[muscle] + (pose.muscles[muscle] - meanMuscles[muscle]) * amplitude;

                // Writing the pose moves the copy's transforms, which are then read as the new
                // keys.
                targetHandler.SetHumanPose(ref pose);
                float time = source.length * sample / (sampleCount - 1);
                for (int bone = 0; bone < bones.Length; bone++)
                {
                    // Values come from the copy, but curves are keyed under the original bone's
                    // path; the copy has the same names and hierarchy.
                    Transform current = poseTargetByBone[bones[bone]];
                    Quaternion quaternion = current.localRotation;
                    Vector3 position = current.localPosition;
                    if (sample > 0 && Quaternion.Dot(previousBoneQuaternions[bone], quaternion) < 0f)
                        quaternion = new Quaternion(-quaternion.x, -quaternion.y, -quaternion.z, -quaternion.w);
                    previousBoneQuaternions[bone] = quaternion;
                    float[] values = { quaternion.x, quaternion.y, quaternion.z, quaternion.w, position.x, position.y, position.z };
                    for (int channel = 0; channel < 7; channel++)
                    {
                        // Any non-finite value aborts the whole conversion instead of producing a
                        // broken curve.
                        if (!float.IsFinite(values[channel])) throw new InvalidOperationException("待機姿勢の変換結果が不正です。");
                        curves[bone, channel].AddKey(new Keyframe(time, values[channel]));
                    }
                }
            }

            result = new AnimationClip
            {
                name = source.name + "_humanoid_pose",
                legacy = true,
                frameRate = Mathf.Max(30f, source.frameRate),
                wrapMode = WrapMode.Loop
            };
            string[] properties = { "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w", "localPosition.x", "localPosition.y", "localPosition.z" };
            for (int bone = 0; bone < bones.Length; bone++)
            {
                var segments = new List<string>();
                Transform current = bones[bone];
                for (; current != targetRoot.transform && current != null; current = current.parent)
                    segments.Add(current.name);
                // Reaching null means the bone is not under targetRoot, so no path relative to it
                // exists.
                if (current == null) throw new InvalidOperationException("待機姿勢の対象がモデルの外にあります。");
                segments.Reverse();
                string path = string.Join("/", segments);
                for (int channel = 0; channel < 7; channel++) result.SetCurve(path, typeof(Transform), properties[channel], curves[bone, channel]);
            }
            result.EnsureQuaternionContinuity();
            Debug.Log($"[IdleHumanoidBinding] 姿勢を保持して変換: bones={bones.Length} samples={sampleCount} amplitude={amplitude:F2}");
        }
        catch
        {
            // Any clip already built is passed to RM_IdleBoneBinding.DestroyClip before the
            // exception is rethrown.
            RM_IdleBoneBinding.DestroyClip(result);
            throw;
        }
        finally
        {
            // Puts source transforms back to their pre-call pose whether or not conversion
            // succeeded.
            for (int bone = 0; bone < sourceTransforms.Length; bone++)
            {
                if (sourceTransforms[bone] != null)
                {
                    sourceTransforms[bone].localPosition = sourcePositions[bone];
                    sourceTransforms[bone].localRotation = sourceRotations[bone];
                    sourceTransforms[bone].localScale = sourceScales[bone];
                }
            }
            sourceHandler?.Dispose();
            targetHandler?.Dispose();
            Destroy(sourceAvatar);
            Destroy(targetAvatar);
            Destroy(poseTarget);
        }
        return result;
    }

    /// <summary>
    /// Skips null; Destroy is used in play mode and DestroyImmediate in the editor.
    /// </summary>
    static void Destroy(UnityEngine.Object value)
    {
        if (value == null) return;
        if (UnityEngine.Application.isPlaying) UnityEngine.Object.Destroy(value);
        else UnityEngine.Object.DestroyImmediate(value);
    }
}
