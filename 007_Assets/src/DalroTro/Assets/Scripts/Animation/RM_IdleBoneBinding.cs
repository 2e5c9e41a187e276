/*
 * Converts an idle motion clip into a legacy clip that drives another model's bones directly,
 * matching bones by name. It samples the source clip on its owner at an even time step and records
 * each matched bone's local rotation and position into seven curves. Those curves are then bound
 * under the target model's hierarchy paths. The owner's bone pose is saved first and restored
 * whether or not conversion succeeds. DestroyClip releases clips made here, and Rebind uses it to
 * discard a half-built clip when an error occurs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// 待機モーションを骨の名前でモデルの骨格へ付け替え、モデルの骨を直接動かす骨単位の legacy clip へ変換する。
/// 骨の姿勢（回転・位置）はモーションの元の値をそのまま使う（Humanoid の姿勢を保つ変換は RM_IdleHumanoidBinding）。
/// </summary>
public static class RM_IdleBoneBinding
{
    /// <summary>
    /// Throws InvalidOperationException if any argument is null or the clip has no length. It also
    /// throws if no bone under owner shares a name with a bone under targetRoot.
    /// </summary>
    public static AnimationClip Rebind(AnimationClip source, Animation owner, Transform targetRoot)
    {
        if (source == null || owner == null || targetRoot == null || source.length <= 0f)
        {
            throw new InvalidOperationException("待機モーションを読み取れません。");
        }

        var targetByName = new Dictionary<string, Transform>();
        // Inactive children are included, and for duplicate names the first one found wins. The
        // root itself is left out because its path would be empty.
        foreach (Transform bone in targetRoot.GetComponentsInChildren<Transform>(true))
        {
            if (bone != targetRoot && !targetByName.ContainsKey(bone.name)) targetByName.Add(bone.name, bone);
        }
        Transform[] sourceBones = owner.GetComponentsInChildren<Transform>(true)
            .Where(bone => bone != owner.transform && targetByName.ContainsKey(bone.name))
            .ToArray();
        if (sourceBones.Length == 0)
        {
            throw new InvalidOperationException("待機モーションとモデルに共通の骨がありません。");
        }

        // SampleAnimation moves the owner's real transforms, so this snapshot is what the finally
        // block restores.
        Vector3[] savedPositions = sourceBones.Select(bone => bone.localPosition).ToArray();
        Quaternion[] savedRotations = sourceBones.Select(bone => bone.localRotation).ToArray();
        AnimationClip result = null;
        try
        {
            // Takes at least 30 samples per second of clip, plus one to include both ends, clamped
            // to 8..601. A 2 s clip at 24 fps gives ceil(2*30)+1 = 61 samples; a 0.1 s clip would
            // give 4 and is raised to 8.
            int sampleCount = Mathf.Clamp(Mathf.CeilToInt(source.length * Mathf.Max(30f, source.frameRate)) + 1, 8, 601);
            // Each bone gets seven curves: rotation x, y, z, w, then position x, y, z, in the same
            // order as the properties array below.
            var curves = new AnimationCurve[sourceBones.Length, 7];
            for (int bone = 0; bone < sourceBones.Length; bone++)
                for (int channel = 0; channel < 7; channel++) curves[bone, channel] = new AnimationCurve();

            var previous = new Quaternion[sourceBones.Length];
            for (int sample = 0; sample < sampleCount; sample++)
            {
                // Times are spread evenly from 0 to exactly source.length, because the divisor is
                // sampleCount-1.
                float time = source.length * sample / (sampleCount - 1);
                source.SampleAnimation(owner.gameObject, time);
                for (int bone = 0; bone < sourceBones.Length; bone++)
                {
                    Quaternion quaternion = sourceBones[bone].localRotation;
                    // q and -q are the same rotation. Flipping the sign to keep the dot product
                    // with the previous sample non-negative stops interpolation between keys from
                    // turning the long way round.
                    if (sample > 0 && Quaternion.Dot(previous[bone], quaternion) < 0f)
                        quaternion = new Quaternion(-quaternion.x, -quaternion.y, -quaternion.z, -quaternion.w);
                    previous[bone] = quaternion;
                    Vector3 position = sourceBones[bone].localPosition;
                    float[] values = { quaternion.x, quaternion.y, quaternion.z, quaternion.w, position.x, position.y, position.z };
                    for (int channel = 0; channel < 7; channel++) curves[bone, channel].AddKey(new Keyframe(time, values[channel]));
                }
            }

            // Legacy and Loop let an Animation component play the clip directly and repeat it.
            result = new AnimationClip
            {
                name = source.name + "_bones",
                legacy = true,
                frameRate = Mathf.Max(30f, source.frameRate),
                wrapMode = WrapMode.Loop
            };
            string[] properties = { "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w", "localPosition.x", "localPosition.y", "localPosition.z" };
            for (int bone = 0; bone < sourceBones.Length; bone++)
            {
                var segments = new List<string>();
                // Builds the path from below targetRoot down to the matched target bone, such as
                // Hips/Spine/Chest, which is the form SetCurve binds against.
                for (Transform current = targetByName[sourceBones[bone].name]; current != targetRoot; current = current.parent)
                    segments.Add(current.name);
                segments.Reverse();
                string path = string.Join("/", segments);
                for (int channel = 0; channel < 7; channel++) result.SetCurve(path, typeof(Transform), properties[channel], curves[bone, channel]);
            }
            result.EnsureQuaternionContinuity();
            Debug.Log($"[IdleBoneBinding] 骨名で付け替え: bones={sourceBones.Length} samples={sampleCount}");
            return result;
        }
        catch
        {
            // Destroys the partly built clip before rethrowing. result is still null, and nothing
            // is destroyed, if the failure came before the clip was created.
            DestroyClip(result);
            throw;
        }
        finally
        {
            for (int bone = 0; bone < sourceBones.Length; bone++)
            {
                sourceBones[bone].localPosition = savedPositions[bone];
                sourceBones[bone].localRotation = savedRotations[bone];
            }
        }
    }

    /// <summary>作った clip を片付ける（null は何もしない）。</summary>
    public static void DestroyClip(AnimationClip clip)
    {
        if (clip == null)
        {
            return;
        }

        // Destroy is the deferred form used in play mode. DestroyImmediate is used in the editor
        // outside play mode, where Destroy is not allowed.
        if (Application.isPlaying)
        {
            UnityEngine.Object.Destroy(clip);
        }
        else
        {
            UnityEngine.Object.DestroyImmediate(clip);
        }
    }
}
