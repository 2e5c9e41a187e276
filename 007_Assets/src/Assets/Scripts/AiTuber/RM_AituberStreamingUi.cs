/*
 * Inspects and prepares a loaded character for a live preview: it logs animator, clip, bone and
 * skin-weight details, forces animator playback, scales and centres the model, aims a preview
 * camera at the upper body, and builds the render texture shown in a UI image. The skin
 * diagnostics share one pipeline: pick a set of vertices (all of them, a height band, or a sphere
 * around a bone), sum their four bone weights per bone index in a dictionary, then print the
 * heaviest bones as shares of the total. SetupPreviewTexture releases the previous texture before
 * creating a new one, so only one texture is attached to the camera and image at a time.
 * StorePreviewTuningValues records the snapshot that HasPreviewTuningChanged compares against.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

public sealed partial class RM_AituberStreamingUi : MonoBehaviour
{
    /// <summary>
    /// Writes one log line about the animator's controller, clips, avatar and a fixed list of
    /// humanoid bones, then one skin line per renderer. It does nothing unless the diagnostics flag
    /// is on and an animator is given. The arm corrector is only reported as present or absent.
    /// </summary>
    private void LogMotionDiagnostics(
        GameObject targetRoot,
        Animator animator,
        RM_RuntimeArmPoseCorrector armCorrector,
        bool continuousArmCorrection)
    {
        if (!logMotionDiagnostics || animator == null)
        {
            return;
        }

        RuntimeAnimatorController controller = animator.runtimeAnimatorController;
        // A missing controller gives an empty array, so the log shows clips=0 and the names
        // "(none)" instead of failing on null.
        AnimationClip[] clips = controller != null ? controller.animationClips : Array.Empty<AnimationClip>();
        string clipNames = clips.Length == 0
            ? "(none)"
            : string.Join(", ", clips.Select(clip => clip == null
                ? "null"
                : $"{clip.name}(len={clip.length:0.###}, human={clip.humanMotion}, loop={clip.isLooping})"));

        // Without a target root the bounds shrink to a zero-size box at the animator's position,
        // so the centre still shows where the animator stands.
        Bounds bounds = targetRoot != null
            ? CalculateRendererBounds(targetRoot.transform)
            : new Bounds(animator.transform.position, Vector3.zero);
        // Bones the avatar does not map come back as empty strings and are filtered out. A rig
        // without UpperChest, for example, simply has no entry for it.
        string bones = string.Join(", ", new[]
        {
            FormatHumanBone(animator, HumanBodyBones.Hips),
            FormatHumanBone(animator, HumanBodyBones.Chest),
            FormatHumanBone(animator, HumanBodyBones.UpperChest),
            FormatHumanBone(animator, HumanBodyBones.Head),
            FormatHumanBone(animator, HumanBodyBones.LeftUpperArm),
            FormatHumanBone(animator, HumanBodyBones.LeftLowerArm),
            FormatHumanBone(animator, HumanBodyBones.RightUpperArm),
            FormatHumanBone(animator, HumanBodyBones.RightLowerArm),
            FormatHumanBone(animator, HumanBodyBones.LeftUpperLeg),
            FormatHumanBone(animator, HumanBodyBones.RightUpperLeg)}.Where(text => !string.IsNullOrEmpty(text)));

        Debug.Log(
            "[AITuberStreaming][MotionDiag]"
            + $" controller={controller?.name ?? "null"}"
            + $" clips={clips.Length} [{clipNames}]"
            + $" avatarHuman={animator.avatar != null && animator.avatar.isHuman}"
            + $" avatarValid={animator.avatar != null && animator.avatar.isValid}"
            + $" humanScale={animator.humanScale:0.###}"
            + $" applyRootMotion={animator.applyRootMotion}"
            + $" speedParam={animatorSpeedParameter}"
            + $" hasSpeedParam={AnimatorHasParameter(animator, animatorSpeedParameter)}"
            + $" armCorrector={armCorrector != null}"
            + $" continuousArmCorrection={continuousArmCorrection}"
            + $" boundsCenter={bounds.center}"
            + $" boundsSize={bounds.size}"
            + $" bones=[{bones}]");

        // Runs after the motion line and returns on its own when targetRoot is null.
        LogSkinnedMeshDiagnostics(targetRoot, animator);
    }

    /// <summary>
    /// Produces text such as "Hips=name@(x, y, z)" from the bone's world position, or an empty
    /// string when the bone is unmapped.
    /// </summary>
    private static string FormatHumanBone(Animator animator, HumanBodyBones bone)
    {
        Transform bodyBone = animator.GetBoneTransform(bone);
        return bodyBone == null ? string.Empty : $"{bone}={bodyBone.name}@{bodyBone.position}";
    }

    private static void LogSkinnedMeshDiagnostics(GameObject targetRoot, Animator animator)
    {
        if (targetRoot == null || animator == null)
        {
            return;
        }

        // The true argument also collects renderers on inactive children, so hidden meshes are
        // reported too.
        SkinnedMeshRenderer[] renderers = targetRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        if (renderers == null || renderers.Length == 0)
        {
            Debug.Log("[AITuberStreaming][SkinDiag] SkinnedMeshRenderer が見つかりません。");
            return;
        }

        Transform hips = animator.GetBoneTransform(HumanBodyBones.Hips);
        Transform leftUpperLeg = animator.GetBoneTransform(HumanBodyBones.LeftUpperLeg);
        Transform rightUpperLeg = animator.GetBoneTransform(HumanBodyBones.RightUpperLeg);
        // When there is no Hips bone, the root's height stands in, so the hip band is still
        // centred on something.
        float hipY = hips != null ? hips.position.y : targetRoot.transform.position.y;
        float legY = ResolveAverageY(leftUpperLeg, rightUpperLeg, hipY);

        foreach (SkinnedMeshRenderer renderer in renderers)
        {
            if (renderer == null || renderer.sharedMesh == null)
            {
                continue;
            }

            Mesh mesh = renderer.sharedMesh;
            // Passing -1 as maxVertices scans every vertex. Only the top 8 bones are printed.
            string topSummary = BuildTopBoneWeightSummary(mesh, renderer.bones, -1, 8);
            string hipSummary = BuildHipBandWeightSummary(renderer, mesh, hipY, legY);
            // The radii are in world units: 0.22 around the hips and 0.18 around each upper leg.
            string hipNear = BuildBoneProximityWeightSummary(renderer, mesh, hips, 0.22f);
            string leftLegNear = BuildBoneProximityWeightSummary(renderer, mesh, leftUpperLeg, 0.18f);
            string rightLegNear = BuildBoneProximityWeightSummary(renderer, mesh, rightUpperLeg, 0.18f);

            Debug.Log(
                "[AITuberStreaming][SkinDiag]"
                + $" renderer={renderer.name}"
                + $" mesh={mesh.name}"
                + $" vertices={mesh.vertexCount}"
                + $" bones={renderer.bones?.Length ?? 0}"
                + $" rootBone={renderer.rootBone?.name ?? "null"}"
                + $" boundsCenter={renderer.bounds.center}"
                + $" boundsSize={renderer.bounds.size}"
                + $" topWeights=[{topSummary}]"
                + $" hipBand=[{hipSummary}]"
                + $" nearHips=[{hipNear}]"
                + $" nearLeftUpperLeg=[{leftLegNear}]"
                + $" nearRightUpperLeg=[{rightLegNear}]");
        }
    }

    /// <summary>
    /// Averages the heights of both bones when both exist, else uses whichever one exists, else the
    /// fallback. For example, thighs at 0.80 and 0.84 give 0.82, and a rig with only the left thigh
    /// at 0.80 gives 0.80.
    /// </summary>
    private static float ResolveAverageY(Transform a, Transform b, float fallback)
    {
        if (a != null && b != null)
        {
            return (a.position.y + b.position.y) * 0.5f;
        }

        if (a != null)
        {
            return a.position.y;
        }

        if (b != null)
        {
            return b.position.y;
        }

        return fallback;
    }

    /// <summary>
    /// Sums the weights of vertices whose posed world height lies between a little below the lower
    /// of hipY and legY and a little above the higher. For example, hipY 0.95 and legY 0.85 give a
    /// band from 0.77 to 1.07.
    /// </summary>
    private static string BuildHipBandWeightSummary(SkinnedMeshRenderer renderer, Mesh mesh, float hipY, float legY)
    {
        if (renderer == null || mesh == null || mesh.vertexCount <= 0)
        {
            return "none";
        }

        BoneWeight[] weights = mesh.boneWeights;
        // The same index reads both the weight array and the baked vertex array, so the two must
        // match the vertex count one to one. Otherwise a marker string is returned instead of
        // totals.
        if (weights == null || weights.Length != mesh.vertexCount)
        {
            return "boneWeightsUnavailable";
        }

        // A temporary mesh receives the baked pose. The finally block destroys it on every path,
        // including the early return and a caught exception.
        Mesh baked = new Mesh { name = mesh.name + "_HipBandDiagnostic" };
        try
        {
            // BakeMesh takes a snapshot of the current skinned pose, so the band test uses
            // animated vertex positions rather than the bind pose.
            renderer.BakeMesh(baked);
            Vector3[] vertices = baked.vertices;
            if (vertices == null || vertices.Length != mesh.vertexCount)
            {
                return "bakedVerticesUnavailable";
            }

            float bandMin = Mathf.Min(hipY, legY) - 0.08f;
            float bandMax = Mathf.Max(hipY, legY) + 0.12f;
            Dictionary<int, float> totals = new();
            int sampled = 0;
            for (int index = 0; index < vertices.Length; index++)
            {
                // Each baked vertex is taken through the renderer's transform so its height can be
                // compared with the bone heights, which are world positions.
                Vector3 worldPosition = renderer.transform.TransformPoint(vertices[index]);
                if (worldPosition.y < bandMin || worldPosition.y > bandMax)
                {
                    continue;
                }

                sampled++;
                AddBoneWeight(totals, weights[index].boneIndex0, weights[index].weight0);
                AddBoneWeight(totals, weights[index].boneIndex1, weights[index].weight1);
                AddBoneWeight(totals, weights[index].boneIndex2, weights[index].weight2);
                AddBoneWeight(totals, weights[index].boneIndex3, weights[index].weight3);
            }

            // The band limits are still reported when nothing falls inside, so a mistuned band can
            // be seen in the log.
            if (sampled == 0)
            {
                return $"sampled=0 y={bandMin:0.###}-{bandMax:0.###}";
            }

            return $"sampled={sampled} y={bandMin:0.###}-{bandMax:0.###} weights={FormatBoneWeightTotals(totals, renderer.bones, 8)}";
        }
        catch (Exception exception)
        {
            // Any exception becomes part of the summary text, so one failing renderer does not
            // stop the loop over the others.
            return "failed=" + exception.Message;
        }
        finally
        {
            UnityEngine.Object.Destroy(baked);
        }
    }

    /// <summary>
    /// Reads the mesh's stored weights without baking, so the result does not depend on the current
    /// pose. A maxVertices of zero or less means all vertices; a positive value limits the scan to
    /// the first vertices.
    /// </summary>
    private static string BuildTopBoneWeightSummary(Mesh mesh, Transform[] bones, int maxVertices, int maxBones)
    {
        if (mesh == null)
        {
            return "none";
        }

        BoneWeight[] weights = mesh.boneWeights;
        if (weights == null || weights.Length == 0)
        {
            return "boneWeightsUnavailable";
        }

        // For example, maxVertices 100 on a 5000-vertex mesh scans 100 vertices, and -1 scans all
        // 5000.
        int end = maxVertices > 0 ? Mathf.Min(maxVertices, weights.Length) : weights.Length;
        Dictionary<int, float> totals = new();
        for (int index = 0; index < end; index++)
        {
            AddBoneWeight(totals, weights[index].boneIndex0, weights[index].weight0);
            AddBoneWeight(totals, weights[index].boneIndex1, weights[index].weight1);
            AddBoneWeight(totals, weights[index].boneIndex2, weights[index].weight2);
            AddBoneWeight(totals, weights[index].boneIndex3, weights[index].weight3);
        }

        // The bones array is used only to turn indices into names.
        return FormatBoneWeightTotals(totals, bones, maxBones);
    }

    /// <summary>
    /// Same bake-and-sum steps as the hip band, but it selects vertices within a sphere around the
    /// live world position of centerBone.
    /// </summary>
    private static string BuildBoneProximityWeightSummary(SkinnedMeshRenderer renderer, Mesh mesh, Transform centerBone, float radius)
    {
        if (renderer == null || mesh == null || centerBone == null || mesh.vertexCount <= 0)
        {
            return "none";
        }

        BoneWeight[] weights = mesh.boneWeights;
        if (weights == null || weights.Length != mesh.vertexCount)
        {
            return "boneWeightsUnavailable";
        }

        Mesh baked = new Mesh { name = mesh.name + "_BoneProximityDiagnostic" };
        try
        {
            renderer.BakeMesh(baked);
            Vector3[] vertices = baked.vertices;
            if (vertices == null || vertices.Length != mesh.vertexCount)
            {
                return "bakedVerticesUnavailable";
            }

            // Comparing squared lengths avoids a square root per vertex. For example, a radius of
            // 0.18 is compared as 0.0324.
            float radiusSq = radius * radius;
            Dictionary<int, float> totals = new();
            int sampled = 0;
            for (int index = 0; index < vertices.Length; index++)
            {
                Vector3 worldPosition = renderer.transform.TransformPoint(vertices[index]);
                if ((worldPosition - centerBone.position).sqrMagnitude > radiusSq)
                {
                    continue;
                }

                sampled++;
                AddBoneWeight(totals, weights[index].boneIndex0, weights[index].weight0);
                AddBoneWeight(totals, weights[index].boneIndex1, weights[index].weight1);
                AddBoneWeight(totals, weights[index].boneIndex2, weights[index].weight2);
                AddBoneWeight(totals, weights[index].boneIndex3, weights[index].weight3);
            }

            if (sampled == 0)
            {
                return $"sampled=0 center={centerBone.name} radius={radius:0.###}";
            }

            return $"sampled={sampled} center={centerBone.name} radius={radius:0.###} weights={FormatBoneWeightTotals(totals, renderer.bones, 8)}";
        }
        catch (Exception exception)
        {
            return "failed=" + exception.Message;
        }
        finally
        {
            UnityEngine.Object.Destroy(baked);
        }
    }

    /// <summary>
    /// Skips negative indices and zero weights, so unused influence slots add no entries.
    /// TryGetValue leaves current at 0 for a new key. For example, adding 0.6 and then 0.3 to index
    /// 5 stores 0.9.
    /// </summary>
    private static void AddBoneWeight(Dictionary<int, float> totals, int boneIndex, float weight)
    {
        if (boneIndex < 0 || weight <= 0f)
        {
            return;
        }

        totals.TryGetValue(boneIndex, out float current);
        totals[boneIndex] = current + weight;
    }

    /// <summary>
    /// Each share is divided by the sum of all totals, not just the ones printed. For example,
    /// totals {3: 3.0, 7: 1.0} print as 0.75 and 0.25. maxBones is raised to at least 1, and an
    /// index outside the bones array prints as bone[i].
    /// </summary>
    private static string FormatBoneWeightTotals(Dictionary<int, float> totals, Transform[] bones, int maxBones)
    {
        if (totals == null || totals.Count == 0)
        {
            return "none";
        }

        float sum = totals.Values.Sum();
        // Guards the division below against a zero sum.
        if (sum <= 0f)
        {
            return "none";
        }

        return string.Join(
            ", ",
            totals.OrderByDescending(kv => kv.Value)
                .Take(Mathf.Max(1, maxBones))
                .Select(kv =>
                {
                    string boneName = bones != null && kv.Key >= 0 && kv.Key < bones.Length && bones[kv.Key] != null
                        ? bones[kv.Key].name
                        : $"bone[{kv.Key}]";
                    return $"{boneName}:{kv.Value / sum:0.##}";
                }));
    }

    /// <summary>
    /// Re-enables the animator at normal speed, with the normal update mode, and sets AlwaysAnimate
    /// so it keeps animating even when no camera sees its renderers. Rebind then resets the
    /// bindings before playback.
    /// </summary>
    private static void ForceStartAnimatorPlayback(Animator animator)
    {
        if (animator == null)
        {
            return;
        }

        animator.enabled = true;
        animator.speed = 1.0f;
        animator.updateMode = AnimatorUpdateMode.Normal;
        animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
        animator.Rebind();

        // Play is only attempted when a controller exists. A failure there is logged as a warning
        // instead of being thrown.
        if (animator.runtimeAnimatorController == null)
        {
            return;
        }

        try
        {
            animator.Play(0, 0, 0.0f);
        }
        catch (Exception exception)
        {
            Debug.LogWarning("[AITuberStreaming] Animator.Play failed: " + exception.Message);
        }
    }

    /// <summary>
    /// Passes the height ratio and the current character to the head weight fixer, then logs how
    /// many vertices it reports as made rigid.
    /// </summary>
    private void ApplyHeadWeightStabilization(GameObject character)
    {
        if (!stabilizeHeadWeights || character == null)
        {
            return;
        }
        int rigidVertices = RM_RuntimeHeadWeightFixer.RigidifyHeadRegion(character, stabilizeHeadHeightRatio, _currentCharacter);
        Debug.Log($"[AITuberStreaming] 頭部ウェイト剛体化を適用しました: rigidVertices={rigidVertices} ratio={stabilizeHeadHeightRatio}");
    }

    /// <summary>
    /// Scales the model uniformly so its renderer bounds match targetCharacterHeight. It then moves
    /// the model so the bounds are centred in x and z and its lowest point sits at height zero,
    /// plus modelLocalOffset, and finally sets a yaw-only rotation. For example, bounds 1.6 tall
    /// with a target of 1.2 give a scale of 0.75.
    /// </summary>
    private void FitLoadedModel(Transform visualRoot)
    {
        Bounds visualBounds = CalculateRendererBounds(visualRoot);
        // Near-zero height is skipped, which avoids a division that would produce a huge scale.
        if (visualBounds.size.y <= 0.001f)
        {
            return;
        }

        float scaleRatio = targetCharacterHeight / visualBounds.size.y;
        visualRoot.localScale = Vector3.one * scaleRatio;

        // The bounds are measured again because the scaling changed them.
        visualBounds = CalculateRendererBounds(visualRoot);
        // Offsets are expressed in characterRoot's local space when it is set, otherwise in this
        // object's.
        Vector3 localCenter = characterRoot != null
            ? characterRoot.InverseTransformPoint(visualBounds.center)
            : transform.InverseTransformPoint(visualBounds.center);
        Vector3 localBottomCenter = characterRoot != null
            ? characterRoot.InverseTransformPoint(new Vector3(visualBounds.center.x, visualBounds.min.y, visualBounds.center.z))
            : transform.InverseTransformPoint(new Vector3(visualBounds.center.x, visualBounds.min.y, visualBounds.center.z));

        // Negating the centre x and z and the bottom y moves the model's footprint onto the
        // reference origin, with its feet at height zero.
        visualRoot.localPosition = new Vector3(-localCenter.x, -localBottomCenter.y, -localCenter.z) + modelLocalOffset;
        visualRoot.localRotation = Quaternion.Euler(0.0f, modelYaw, 0.0f);
    }

    /// <summary>
    /// Places the camera so the region from the chest line to the top of the head fills the view,
    /// adjusted by the padding, bias and scale fields.
    /// </summary>
    private void FrameCameraToCharacter(CharacterFrameInfo frameInfo)
    {
        if (previewCamera == null || _loadedCharacter == null)
        {
            return;
        }

        // When the frame info is invalid, it is rebuilt from renderer bounds.
        if (!frameInfo.IsValid)
        {
            frameInfo = BuildRendererFrameInfo(_loadedCharacter.transform);
        }

        // The aspect comes from the texture size and defaults to 16:9 when the height is zero.
        float previewAspect = previewTextureHeight > 0
            ? (float)previewTextureWidth / previewTextureHeight
            : 16f / 9f;
        previewCamera.aspect = previewAspect;

        float chestY = frameInfo.ChestY;
        // For example, TopY 1.6 and ChestY 1.2 give an upper body height of 0.4. UpperBodyScaleMin
        // sets its lower limit.
        float upperBodyHeight = Mathf.Max(UpperBodyScaleMin, frameInfo.TopY - chestY);
        float scale = ClampUpperBodyScale(upperBodyScale);
        // With height 0.4 and padding 1.2, the vertical half is 0.24. The horizontal half is then
        // at least 0.45 times that, which is 0.108.
        float desiredWorldVerticalHalf = upperBodyHeight * 0.5f * upperBodyFramePadding;
        float desiredWorldHorizontalHalf = Mathf.Max(
            frameInfo.UpperBodyHalfWidth * upperBodyFramePadding,
            desiredWorldVerticalHalf * 0.45f);

        // A larger scale asks for a smaller visible region, so the character looks bigger. For
        // example, scale 2 turns 0.24 into 0.12.
        float requiredVerticalHalf = desiredWorldVerticalHalf / scale;
        float requiredHorizontalHalf = desiredWorldHorizontalHalf / scale;

        Vector3 targetPoint = frameInfo.Center;
        // The target's height is the midpoint of chest and top, shifted by the vertical bias times
        // the height. Its x is shifted by the horizontal bias times the horizontal half.
        targetPoint.y = (frameInfo.TopY + chestY) * 0.5f + (upperBodyHeight * upperBodyVerticalBias);
        targetPoint.x += desiredWorldHorizontalHalf * upperBodyHorizontalBias;
        float requiredDistance;

        // An orthographic size is a vertical half-extent, so the horizontal need is divided by the
        // aspect. The distance then only keeps the camera in front of the model.
        if (previewCamera.orthographic)
        {
            previewCamera.orthographicSize = Mathf.Max(
                new[] { 0.01f, requiredVerticalHalf, requiredHorizontalHalf / Mathf.Max(0.01f, previewAspect) });
            requiredDistance = Mathf.Max(0.8f, frameInfo.FullHeight * 2.0f);
        }
        else
        {
            // Distance equals half-extent divided by the tangent of half the field of view.
            // Multiplying that tangent by the aspect gives the horizontal one. For example, a 30
            // degree FOV gives a tangent of about 0.268, so a half-extent of 0.24 needs about
            // 0.90, and the 0.8 floor allows it.
            float halfVerticalFovTangent = Mathf.Tan((previewCamera.fieldOfView * Mathf.Deg2Rad) * 0.5f);
            float distanceByVertical = requiredVerticalHalf / Mathf.Max(0.01f, halfVerticalFovTangent);
            float distanceByHorizontal = requiredHorizontalHalf / Mathf.Max(0.01f, halfVerticalFovTangent * previewAspect);
            requiredDistance = Mathf.Max(0.8f, distanceByVertical, distanceByHorizontal);
        }

        // The camera sits on the -Z side of the target and looks toward +Z.
        previewCamera.transform.position = targetPoint + new Vector3(0f, 0f, -requiredDistance);
        previewCamera.transform.rotation = Quaternion.LookRotation(targetPoint - previewCamera.transform.position, Vector3.up);
        previewCamera.nearClipPlane = 0.01f;
        // The far plane is at least 50 and grows with distance and model height.
        previewCamera.farClipPlane = Mathf.Max(50f, requiredDistance + frameInfo.FullHeight * 4f);

        if (keyLight != null)
        {
            // The key light keeps a fixed offset above, to the left of and in front of the target,
            // and points at it.
            keyLight.transform.position = targetPoint + new Vector3(-1.8f, 2.8f, -2.4f);
            keyLight.transform.rotation = Quaternion.LookRotation(targetPoint - keyLight.transform.position, Vector3.up);
        }
    }

    /// <summary>
    /// Returns true if any framing field differs from the last stored snapshot, using Approximately
    /// to ignore float noise.
    /// </summary>
    private bool HasPreviewTuningChanged()
    {
        return !Mathf.Approximately(_lastChestLineHeightRatio, chestLineHeightRatio)
            || !Mathf.Approximately(_lastUpperBodyFramePadding, upperBodyFramePadding)
            || !Mathf.Approximately(_lastHeadTopExtraHeightRatio, headTopExtraHeightRatio)
            || !Mathf.Approximately(_lastUpperBodyVerticalBias, upperBodyVerticalBias)
            || !Mathf.Approximately(_lastUpperBodyHorizontalBias, upperBodyHorizontalBias)
            || !Mathf.Approximately(_lastUpperBodyScale, upperBodyScale);
    }

    private void StorePreviewTuningValues()
    {
        _lastChestLineHeightRatio = chestLineHeightRatio;
        _lastUpperBodyFramePadding = upperBodyFramePadding;
        _lastHeadTopExtraHeightRatio = headTopExtraHeightRatio;
        _lastUpperBodyVerticalBias = upperBodyVerticalBias;
        _lastUpperBodyHorizontalBias = upperBodyHorizontalBias;
        _lastUpperBodyScale = upperBodyScale;
    }

    /// <summary>
    /// Builds a texture of at least 16x9 with a 24-bit depth buffer. ARGB32 keeps the alpha
    /// channel, so the transparent clear survives into the UI image.
    /// </summary>
    private void SetupPreviewTexture()
    {
        if (previewCamera == null || livePreviewImage == null)
        {
            return;
        }

        ReleasePreviewTexture();

        _previewTexture = new RenderTexture(
            Mathf.Max(16, previewTextureWidth),
            Mathf.Max(9, previewTextureHeight),
            24,
            RenderTextureFormat.ARGB32)
        {
            name = "AITuberStreamingPreviewRT",
            antiAliasing = ResolvePreviewAntiAliasing()
        };
        // Create allocates the texture now, so the IsCreated value in the log reflects a real
        // allocation.
        _previewTexture.Create();

        // Force a transparent clear color so only the 3D character occludes the front layer.
        ConfigurePreviewCameraTransparentBackground();

        previewCamera.orthographic = previewCameraOrthographic;
        RM_ModelPreviewCameraUtility.ConfigureForModelPreview(previewCamera, "AITuberStreaming");

        previewCamera.targetTexture = _previewTexture;
        livePreviewImage.texture = _previewTexture;
        Debug.Log($"[AITuberStreaming][PreviewRT] created={_previewTexture.IsCreated()} size={_previewTexture.width}x{_previewTexture.height} aa={_previewTexture.antiAliasing} format={_previewTexture.format} renderer={RM_ModelPreviewCameraUtility.DescribeRenderer(previewCamera)}");
    }

    /// <summary>
    /// Always returns 4 samples.
    /// </summary>
    private static int ResolvePreviewAntiAliasing()
    {
        return 4;
    }

    private void ConfigurePreviewCameraTransparentBackground()
    {
        if (previewCamera == null)
        {
            return;
        }

        previewCamera.clearFlags = CameraClearFlags.SolidColor;
        previewCamera.backgroundColor = transparentPreviewBackground;
    }

    /// <summary>
    /// Stretches the preview image across its parent and keeps the texture's aspect with a
    /// FitInParent fitter, adding one if missing. It turns off the parent frame's own fitter and
    /// lets the frame take flexible height in its vertical group.
    /// </summary>
    private void NormalizePreviewLayout()
    {
        if (livePreviewImage == null)
        {
            return;
        }

        RectTransform previewRect = livePreviewImage.rectTransform;
        previewRect.anchorMin = Vector2.zero;
        previewRect.anchorMax = Vector2.one;
        previewRect.offsetMin = Vector2.zero;
        previewRect.offsetMax = Vector2.zero;
        previewRect.pivot = new Vector2(0.5f, 0.5f);

        AspectRatioFitter fitter = livePreviewImage.GetComponent<AspectRatioFitter>();
        if (fitter == null)
        {
            fitter = livePreviewImage.gameObject.AddComponent<AspectRatioFitter>();
        }

        fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
        // This uses the same aspect rule as the camera, so the image and the rendered frame stay
        // in proportion.
        fitter.aspectRatio = previewTextureHeight > 0
            ? (float)previewTextureWidth / previewTextureHeight
            : 16f / 9f;
        livePreviewImage.uvRect = new Rect(0f, 0f, 1f, 1f);

        Transform previewFrame = previewRect.parent;
        if (previewFrame == null)
        {
            return;
        }

        AspectRatioFitter frameFitter = previewFrame.GetComponent<AspectRatioFitter>();
        if (frameFitter != null)
        {
            frameFitter.enabled = false;
        }

        LayoutElement layoutElement = previewFrame.GetComponent<LayoutElement>();
        if (layoutElement != null)
        {
            layoutElement.preferredHeight = 0f;
            layoutElement.flexibleHeight = 1f;
            layoutElement.minHeight = 0f;
        }

        VerticalLayoutGroup parentVertical = previewFrame.parent != null
            ? previewFrame.parent.GetComponent<VerticalLayoutGroup>()
            : null;
        if (parentVertical != null)
        {
            // With childControlHeight on and forceExpand off, the frame's height comes from its
            // flexibleHeight of 1 rather than from forced expansion.
            parentVertical.childForceExpandHeight = false;
            parentVertical.childControlHeight = true;
        }
    }

    /// <summary>
    /// Returns the image's parent only when it is a RectTransform, otherwise null.
    /// </summary>
    private RectTransform GetPreviewFrameRectTransform()
    {
        if (livePreviewImage == null || livePreviewImage.rectTransform == null)
        {
            return null;
        }

        return livePreviewImage.rectTransform.parent as RectTransform;
    }

    /// <summary>
    /// Returns the screen-space box around the four world corners. Taking the min and max over all
    /// corners also covers rotated rects. A null input gives Rect.zero.
    /// </summary>
    private Rect CalculateScreenRect(RectTransform rectTransform)
    {
        if (rectTransform == null)
        {
            return Rect.zero;
        }

        Camera camera = ResolveCanvasCamera(rectTransform);
        Vector3[] corners = new Vector3[4];
        rectTransform.GetWorldCorners(corners);

        Vector2 min = new Vector2(float.PositiveInfinity, float.PositiveInfinity);
        Vector2 max = new Vector2(float.NegativeInfinity, float.NegativeInfinity);
        for (int index = 0; index < corners.Length; index++)
        {
            Vector2 screenPoint = RectTransformUtility.WorldToScreenPoint(camera, corners[index]);
            min = Vector2.Min(min, screenPoint);
            max = Vector2.Max(max, screenPoint);
        }

        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    /// <summary>
    /// Overlay canvases, or no canvas at all, give a null camera, so screen conversion uses the
    /// world corners directly as pixels.
    /// </summary>
    private static Camera ResolveCanvasCamera(Component component)
    {
        Canvas canvas = component != null ? component.GetComponentInParent<Canvas>() : null;
        if (canvas == null || canvas.renderMode == RenderMode.ScreenSpaceOverlay)
        {
            return null;
        }

        return canvas.worldCamera;
    }

    /// <summary>
    /// Detaches the texture from the camera and the image before destroying it, so neither keeps a
    /// reference to it. Clearing the field makes repeated calls skip the texture.
    /// </summary>
    private void ReleasePreviewTexture()
    {
        if (previewCamera != null)
        {
            previewCamera.targetTexture = null;
        }

        if (livePreviewImage != null)
        {
            livePreviewImage.texture = null;
        }

        if (_previewTexture != null)
        {
            _previewTexture.Release();
            UnityEngine.Object.Destroy(_previewTexture);
            _previewTexture = null;
        }
    }
}
