/*
 * Builds an in-memory legacy clip that replays an idle clip's motion as offsets from each bone's
 * average sampled pose, placed on top of rest poses recovered from skin bind poses.
 * CaptureRestPose records local poses under a root and replaces those of skinned bones with
 * bind-pose rest transforms. BuildBindPoseRelativeClip then turns those transforms into hierarchy
 * paths and samples the source through a temporary legacy Animation. It resets the bones to the
 * captured pose and writes rotation curves for every bone, plus position curves only where
 * positions move. The rest-pose dictionary chooses which bones get curves, is the base each key is
 * built on, and is what bones are reset to after sampling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Meshy が出力する待機モーションはジオメトリを通常の GLB として格納することが多く、
/// スキンのバインドポーズと clip のレスト姿勢が違う。直接再生すると待機姿勢が崩れる。
/// 本クラスは clip を「サンプルの平均姿勢からの差分」をバインドポーズに載せる形へ
/// 再サンプリングしたインメモリ clip を生成する。
/// </summary>
public static class RM_IdleClipRetargeter
{
    /// <summary>
    /// Local rotation and position of one transform, used both as a curve base and as the value
    /// written back after sampling.
    /// </summary>
    public struct RestPose
    {
        public Quaternion Rotation;
        public Vector3 Position;
    }

    const string SamplingClipName = "__idle_retarget_source";
    const float RotationVarianceThresholdDegrees = 0.05f;
    const float PositionVarianceThreshold = 0.00001f;
    const int MinSampleCount = 8;
    /// <summary>
    /// Caps the curve density: at a sampling rate of 30, 601 samples cover 20 seconds, and longer
    /// clips get wider spacing.
    /// </summary>
    const int MaxSampleCount = 601;
    const float MinSampleFrameRate = 30f;

    /// <summary>
    /// root 配下の各 transform の基準姿勢を記録し、スキンの骨はバインドポーズから求めた
    /// レスト姿勢で上書きする。スキンの骨が無ければ空を返す。
    /// </summary>
    public static System.Collections.Generic.Dictionary<Transform, RestPose> CaptureRestPose(Transform root)
    {
        var restPose = new System.Collections.Generic.Dictionary<Transform, RestPose>();
        if (root == null) return restPose;

        // Inactive children are included, so hidden parts of the model still get a base pose.
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t == null) continue;
            restPose[t] = new RestPose { Rotation = t.localRotation, Position = t.localPosition };
        }

        // Meshy のスキンの bindpose から各骨の「レスト時ワールド位置」を逆算する。
        // 待機モーションは骨の回転だけのことが多く、骨のレスト位置が Mixamo 型の骨格と
        // 食い違うと、位置差分がそのまま再生時に足し込まれて骨格が崩れ、スキンとして
        // 表示されなくなる。回転中心を保つには、骨が本来いるべきワールド位置で
        // レスト姿勢を上書きし、位置差分も親子鎖で読み直す必要がある。
        bool boneRestApplied = false;
        foreach (var renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh mesh = renderer != null ? renderer.sharedMesh : null;
            if (mesh == null) continue;
            var bindPoses = mesh.bindposes;
            var bones = renderer.bones;
            // Bind poses are matched to bones by index, so a renderer whose arrays differ in
            // length, or are empty, cannot be read and is skipped.
            if (bindPoses == null || bones == null || bindPoses.Length == 0 || bindPoses.Length != bones.Length) continue;

            Matrix4x4 rendererToWorld = renderer.transform.localToWorldMatrix;
            var restWorldMatrices = new Dictionary<Transform, Matrix4x4>();
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null) continue;
                // bind pose は「メッシュ空間 → 骨空間」の変換。逆行列でレスト時の骨空間行列、
                // レンダラーの行列を掛けてワールド行列になる。
                restWorldMatrices[bones[i]] = rendererToWorld * bindPoses[i].inverse;
            }
            // Parent lookups read this renderer's rest matrices first, so a chain of skinned bones
            // is resolved against rest poses rather than the current animated pose.
            foreach (var kv in restWorldMatrices)
            {
                Transform bone = kv.Key;
                Transform parent = bone.parent;
                Matrix4x4 parentWorld;
                if (parent == null) parentWorld = Matrix4x4.identity;
                else if (!restWorldMatrices.TryGetValue(parent, out parentWorld)) parentWorld = parent.localToWorldMatrix;
                // Removing the parent's world transform leaves the bone's local rest matrix;
                // column 3 holds its translation, which becomes the local position.
                Matrix4x4 localRest = parentWorld.inverse * kv.Value;
                // A bone shared by several renderers is overwritten by the last renderer that
                // lists it.
                restPose[bone] = new RestPose { Rotation = localRest.rotation, Position = localRest.GetColumn(3) };
                boneRestApplied = true;
            }
        }

        // スキンの骨が見つからない場合は補正できないため空を返す。
        if (!boneRestApplied) restPose.Clear();
        return restPose;
    }

    /// <summary>
    /// クリップをバインドポーズ相対へ再サンプリングした新しいクリップを返す。補正が不要・不可能な場合は null。
    /// </summary>
    public static AnimationClip BuildBindPoseRelativeClip(
        GameObject targetRoot,
        AnimationClip source,
        Dictionary<Transform, RestPose> restPose,
        out string diagnostics,
        float amplitude = 1.0f)
    {
        diagnostics = string.Empty;
        // 1.0 は素材どおり、0〜2 は動きを強調・抑制する表示調整。負の値は姿勢が反転するため不可。
        amplitude = Mathf.Clamp(amplitude, 0f, 2f);
        // Missing inputs or an empty rest pose return null without a diagnostics message; only
        // zero length and no motion explain themselves.
        if (targetRoot == null || source == null || restPose == null || restPose.Count == 0) return null;
        if (source.length <= 0f)
        {
            diagnostics = RM_Loc.T("idle クリップの長さが 0 のためリターゲットをスキップしました。");
            return null;
        }

        Transform root = targetRoot.transform;
        var bones = new List<Transform>();
        var paths = new List<string>();
        foreach (var kv in restPose)
        {
            Transform bone = kv.Key;
            if (bone == null) continue;
            // Bones that are not under targetRoot have no path a clip on that root could address,
            // so they get no curves; targetRoot itself maps to the empty path.
            string path = BuildRelativePath(root, bone);
            if (path == null) continue;
            bones.Add(bone);
            paths.Add(path);
        }
        if (bones.Count == 0) return null;

        // Samples span the clip at no less than 30 per second, plus one for the end. For example,
        // 2 s at 24 fps gives ceil(2 × 30) + 1 = 61, 0.1 s gives 4 and is raised to 8, and 30 s
        // gives 901 and is capped at 601.
        int sampleCount = Mathf.Clamp(Mathf.CeilToInt(source.length * Mathf.Max(source.frameRate, MinSampleFrameRate)) + 1, MinSampleCount, MaxSampleCount);
        var rotationSamples = new Quaternion[bones.Count][];
        var positionSamples = new Vector3[bones.Count][];
        for (int i = 0; i < bones.Count; i++)
        {
            rotationSamples[i] = new Quaternion[sampleCount];
            positionSamples[i] = new Vector3[sampleCount];
        }

        // Sampling leaves bones at the last sampled frame, so both paths reset them to the
        // captured rest pose, which is the bind-derived pose rather than whatever pose they had
        // before the call.
        if (!SampleSourceClip(targetRoot, source, bones, sampleCount, rotationSamples, positionSamples))
        {
            RestoreRestPose(restPose);
            return null;
        }
        RestoreRestPose(restPose);

        var clip = new AnimationClip
        {
            legacy = true,
            name = string.IsNullOrEmpty(source.name) ? "idle_bindrelative" : source.name + "_bindrelative",
            frameRate = Mathf.Max(source.frameRate, MinSampleFrameRate),
            wrapMode = WrapMode.Loop
        };

        // Spacing puts the first key at 0 and the last at source.length: 61 samples over 2 s gives
        // steps of 2/60 ≈ 0.033 s.
        float dt = source.length / (sampleCount - 1);
        int rotatedBones = 0;
        int movingBones = 0;
        int positionCurves = 0;
        float maximumRestDeltaDegrees = 0f;
        string maximumRestDeltaBone = string.Empty;
        for (int i = 0; i < bones.Count; i++)
        {
            RestPose rest = restPose[bones[i]];
            // The average over all samples serves as the neutral pose the motion is measured from,
            // so a sample equal to the average is keyed exactly at the rest rotation.
            Quaternion referenceRotation = AverageRotation(rotationSamples[i]);
            Vector3 referencePosition = AveragePosition(positionSamples[i]);
            // The largest gap between rest and averaged rotation is only reported in diagnostics
            // and does not change the curves.
            float restDelta = Quaternion.Angle(rest.Rotation, referenceRotation);
            if (restDelta > maximumRestDeltaDegrees)
            {
                maximumRestDeltaDegrees = restDelta;
                maximumRestDeltaBone = bones[i].name;
            }
            // Rotation curves are written for every bone, so rotatedBones always ends equal to
            // bones.Count.
            WriteRotationCurves(clip, paths[i], rest.Rotation, referenceRotation, rotationSamples[i], dt, amplitude);
            rotatedBones++;
            // A bone counts as moving if any sample differs from its average by more than 0.05
            // degrees; position curves need more than 0.00001 units of movement.
            if (HasRotationVariance(rotationSamples[i], referenceRotation)) movingBones++;
            if (HasPositionVariance(positionSamples[i], referencePosition))
            {
                WritePositionCurves(clip, paths[i], rest.Position, referencePosition, positionSamples[i], dt, amplitude);
                positionCurves++;
            }
        }

        // The unused clip is destroyed at once; Destroy is reserved for play mode, and
        // DestroyImmediate is used in the editor.
        if (movingBones == 0)
        {
            if (Application.isPlaying) UnityEngine.Object.Destroy(clip);
            else UnityEngine.Object.DestroyImmediate(clip);
            diagnostics = RM_Loc.T("idle クリップに動きが無かったためリターゲットをスキップしました。");
            return null;
        }
        // Smooths sign flips across all rotation curves after the per-key hemisphere choice in
        // WriteRotationCurves.
        clip.EnsureQuaternionContinuity();

        var sb = new System.Text.StringBuilder();
        sb.Append("Idle clip retargeted to bind pose: bones=").Append(bones.Count)
          .Append(" samples=").Append(sampleCount)
          .Append(" rotationCurves=").Append(rotatedBones)
          .Append(" movingBones=").Append(movingBones)
          .Append(" positionCurves=").Append(positionCurves)
          .Append(" amplitude=").Append(amplitude.ToString("F2"))
          .Append(" maxRestDelta=").Append(maximumRestDeltaDegrees.ToString("F1")).Append("deg");
        if (!string.IsNullOrEmpty(maximumRestDeltaBone)) sb.Append(" at ").Append(maximumRestDeltaBone);
        diagnostics = sb.ToString();
        return clip;
    }

    /// <summary>
    /// 一時的に legacy Animation で clip を等間隔にサンプリングし、骨ごとのローカル回転・位置を記録する。
    /// </summary>
    static bool SampleSourceClip(GameObject targetRoot, AnimationClip source, List<Transform> bones, int sampleCount, Quaternion[][] rotationSamples, Vector3[][] positionSamples)
    {
        // An existing Animation is reused and its enabled state remembered; otherwise one is added
        // just for sampling.
        Animation animation = targetRoot.GetComponent<Animation>();
        bool createdAnimation = animation == null;
        if (createdAnimation) animation = targetRoot.AddComponent<Animation>();
        bool wasEnabled = animation.enabled;

        try
        {
            // Legacy Animation only plays legacy clips, so the caller's clip is switched to legacy
            // and stays that way after this method.
            source.legacy = true;
            animation.AddClip(source, SamplingClipName);
            AnimationState state = animation[SamplingClipName];
            if (state == null) return false;

            animation.enabled = true;
            animation.Play(SamplingClipName);
            state.enabled = true;
            state.weight = 1f;
            // Speed 0 stops the state from advancing by itself; each sample sets time explicitly
            // and calls Sample to evaluate that exact frame.
            state.speed = 0f;

            // Same spacing as the keys written later, so sample index i lands at key time dt × i.
            float dt = source.length / (sampleCount - 1);
            for (int sample = 0; sample < sampleCount; sample++)
            {
                state.enabled = true;
                state.weight = 1f;
                state.time = dt * sample;
                animation.Sample();
                for (int i = 0; i < bones.Count; i++)
                {
                    Transform bone = bones[i];
                    if (bone == null) continue;
                    rotationSamples[i][sample] = bone.localRotation;
                    positionSamples[i][sample] = bone.localPosition;
                }
            }
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning("[IdleClipRetargeter] クリップのサンプリングに失敗しました: " + e.Message);
            return false;
        }
        finally
        {
            // The temporary clip is removed again, but an Animation component added here stays on
            // the object and is left enabled.
            animation.Stop();
            animation.RemoveClip(SamplingClipName);
            animation.enabled = createdAnimation || wasEnabled;
        }
    }

    /// <summary>サンプリングで動かした骨をレスト姿勢に戻す。</summary>
    static void RestoreRestPose(Dictionary<Transform, RestPose> restPose)
    {
        foreach (var kv in restPose)
        {
            if (kv.Key == null) continue;
            kv.Key.localRotation = kv.Value.Rotation;
            kv.Key.localPosition = kv.Value.Position;
        }
    }

    static void WriteRotationCurves(AnimationClip clip, string path, Quaternion restRotation, Quaternion referenceRotation, Quaternion[] samples, float dt, float amplitude)
    {
        var x = new AnimationCurve();
        var y = new AnimationCurve();
        var z = new AnimationCurve();
        var w = new AnimationCurve();
        // Each key is rest × (reference⁻¹ × sample), which replaces the clip's average rotation
        // with the rest rotation and keeps only the motion around it.
        Quaternion inverseReference = Quaternion.Inverse(referenceRotation);
        Quaternion previous = Quaternion.identity;
        // At amplitude 1 the slerp is skipped; 0.5 halves each offset angle, 2 doubles it, and 0
        // collapses every key to the rest rotation.
        bool hasAmplitude = !Mathf.Approximately(amplitude, 1f);
        for (int i = 0; i < samples.Length; i++)
        {
            Quaternion adjusted = inverseReference * samples[i];
            if (hasAmplitude) adjusted = Quaternion.SlerpUnclamped(Quaternion.identity, adjusted, amplitude);
            Quaternion value = restRotation * adjusted;
            // q と -q は同じ回転なので、常に直前のキーと同じ四元数の半球を選び、
            // キー間の補間が反対回りにならないようにする。
            if (i > 0 && Quaternion.Dot(previous, value) < 0f)
            {
                value = new Quaternion(-value.x, -value.y, -value.z, -value.w);
            }
            previous = value;
            float time = dt * i;
            x.AddKey(time, value.x);
            y.AddKey(time, value.y);
            z.AddKey(time, value.z);
            w.AddKey(time, value.w);
        }
        clip.SetCurve(path, typeof(Transform), "localRotation.x", x);
        clip.SetCurve(path, typeof(Transform), "localRotation.y", y);
        clip.SetCurve(path, typeof(Transform), "localRotation.z", z);
        clip.SetCurve(path, typeof(Transform), "localRotation.w", w);
    }

    static void WritePositionCurves(AnimationClip clip, string path, Vector3 restPosition, Vector3 referencePosition, Vector3[] samples, float dt, float amplitude)
    {
        var x = new AnimationCurve();
        var y = new AnimationCurve();
        var z = new AnimationCurve();
        for (int i = 0; i < samples.Length; i++)
        {
            // Example: sample (0, 1.02, 0), average (0, 1, 0) and amplitude 2 give a delta of (0,
            // 0.04, 0), which is added to the rest position.
            Vector3 delta = (samples[i] - referencePosition) * amplitude;
            Vector3 value = restPosition + delta;
            float time = dt * i;
            x.AddKey(time, value.x);
            y.AddKey(time, value.y);
            z.AddKey(time, value.z);
        }
        clip.SetCurve(path, typeof(Transform), "localPosition.x", x);
        clip.SetCurve(path, typeof(Transform), "localPosition.y", y);
        clip.SetCurve(path, typeof(Transform), "localPosition.z", z);
    }

    static bool HasRotationVariance(Quaternion[] samples, Quaternion reference)
    {
        for (int i = 0; i < samples.Length; i++)
        {
            if (Quaternion.Angle(reference, samples[i]) > RotationVarianceThresholdDegrees) return true;
        }
        return false;
    }

    static bool HasPositionVariance(Vector3[] samples, Vector3 reference)
    {
        for (int i = 0; i < samples.Length; i++)
        {
            // Comparing squared lengths avoids a square root while keeping the same 0.00001-unit
            // threshold.
            if ((samples[i] - reference).sqrMagnitude > PositionVarianceThreshold * PositionVarianceThreshold) return true;
        }
        return false;
    }

    /// <summary>
    /// 回転サンプルの代表値。四元数は q と -q が同じ回転なので、要素ごとの平均は
    /// 成分の符号に強く依存する。先頭サンプルと同じ半球へ全体を揃えてから平均する。
    /// </summary>
    static Quaternion AverageRotation(Quaternion[] samples)
    {
        // With no samples the identity rotation is returned.
        if (samples == null || samples.Length == 0) return Quaternion.identity;

        Quaternion reference = samples[0];

        float x = 0f, y = 0f, z = 0f, w = 0f;
        for (int i = 0; i < samples.Length; i++)
        {
            Quaternion q = samples[i];
            if (Quaternion.Dot(reference, q) < 0f)
            {
                q = new Quaternion(-q.x, -q.y, -q.z, -q.w);
            }
            x += q.x;
            y += q.y;
            z += q.z;
            w += q.w;
        }

        Vector4 average = new Vector4(x, y, z, w);
        // If the aligned sum is almost zero it cannot be normalized, so the first sample is
        // returned instead.
        if (average.sqrMagnitude < 1e-12f) return reference;
        average.Normalize();
        return new Quaternion(average.x, average.y, average.z, average.w);
    }

    static Vector3 AveragePosition(Vector3[] samples)
    {
        // With no samples, zero is returned instead of dividing by zero.
        if (samples == null || samples.Length == 0) return Vector3.zero;
        Vector3 sum = Vector3.zero;
        for (int i = 0; i < samples.Length; i++) sum += samples[i];
        return sum / samples.Length;
    }

    /// <summary>root を基準にした階層パス。target が root の配下に無ければ null。</summary>
    static string BuildRelativePath(Transform root, Transform target)
    {
        if (root == null || target == null) return null;
        if (target == root) return string.Empty;
        var sb = new System.Text.StringBuilder(target.name);
        Transform p = target.parent;
        while (p != null && p != root)
        {
            // Parent names are prepended while walking up, so root/Hips/Spine becomes
            // "Hips/Spine".
            sb.Insert(0, '/').Insert(0, p.name);
            p = p.parent;
        }
        // If the walk ran out of parents without reaching root, target lies outside root and gets
        // no path.
        return p == root ? sb.ToString() : null;
    }
}
