/*
 * Builds a Unity humanoid Avatar at runtime from an arbitrary transform hierarchy by matching
 * normalized transform names against per-bone name lists. Bones are resolved in a fixed
 * parent-before-child order, so each bone can prefer candidates lying under its already-resolved
 * parent bones. The whole hierarchy is captured as the reference skeleton, optionally with the
 * arms briefly straightened along the shoulder axis and then restored. The result is handed to
 * AvatarBuilder, and the build throws when the avatar is not a valid human. Helpers attach the
 * avatar to an Animator and format arm poses relative to the chest for logging.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class RM_RuntimeAnimationBinder
{
    /// <summary>
    /// Used only to list unresolved bones in the failure message; UpperChest and the toes are not
    /// in it, so their absence is never reported there.
    /// </summary>
    private static readonly HumanBodyBones[] CoreHumanBones =
    {
        HumanBodyBones.Hips,
        HumanBodyBones.Spine,
        HumanBodyBones.Chest,
        HumanBodyBones.Neck,
        HumanBodyBones.Head,
        HumanBodyBones.LeftUpperLeg,
        HumanBodyBones.LeftLowerLeg,
        HumanBodyBones.LeftFoot,
        HumanBodyBones.RightUpperLeg,
        HumanBodyBones.RightLowerLeg,
        HumanBodyBones.RightFoot,
        HumanBodyBones.LeftShoulder,
        HumanBodyBones.LeftUpperArm,
        HumanBodyBones.LeftLowerArm,
        HumanBodyBones.LeftHand,
        HumanBodyBones.RightShoulder,
        HumanBodyBones.RightUpperArm,
        HumanBodyBones.RightLowerArm,
        HumanBodyBones.RightHand
    };

    /// <summary>
    /// Immutable settings. The two include flags drop bones from the mapping, and the six floats
    /// are copied unchanged into the HumanDescription.
    /// </summary>
    public readonly struct BuildOptions
    {
        public static BuildOptions Default => new BuildOptions(
            includeShoulders: true,
            includeUpperChest: true,
            upperArmTwist: 0.5f,
            lowerArmTwist: 0.5f,
            upperLegTwist: 0.5f,
            lowerLegTwist: 0.5f,
            armStretch: 0.05f,
            legStretch: 0.05f);

        /// <summary>
        /// Differs from Default only in excluding shoulders, so upper arms are then searched under
        /// UpperChest and then Chest instead of a shoulder bone.
        /// </summary>
        public static BuildOptions MeshyRuntime => new BuildOptions(
            includeShoulders: false,
            includeUpperChest: true,
            upperArmTwist: 0.5f,
            lowerArmTwist: 0.5f,
            upperLegTwist: 0.5f,
            lowerLegTwist: 0.5f,
            armStretch: 0.05f,
            legStretch: 0.05f);

        public BuildOptions(
            bool includeShoulders,
            bool includeUpperChest,
            float upperArmTwist,
            float lowerArmTwist,
            float upperLegTwist,
            float lowerLegTwist,
            float armStretch,
            float legStretch)
        {
            IncludeShoulders = includeShoulders;
            IncludeUpperChest = includeUpperChest;
            UpperArmTwist = upperArmTwist;
            LowerArmTwist = lowerArmTwist;
            UpperLegTwist = upperLegTwist;
            LowerLegTwist = lowerLegTwist;
            ArmStretch = armStretch;
            LegStretch = legStretch;
        }

        public bool IncludeShoulders { get; }
        public bool IncludeUpperChest { get; }
        public float UpperArmTwist { get; }
        public float LowerArmTwist { get; }
        public float UpperLegTwist { get; }
        public float LowerLegTwist { get; }
        public float ArmStretch { get; }
        public float LegStretch { get; }
    }

    /// <summary>
    /// Build a humanoid Avatar from an imported character hierarchy.
    /// This function names-matches the key bones and delegates to AvatarBuilder.
    /// </summary>
    public static Avatar BuildHumanoidAvatar(GameObject root)
    {
        // Uses Default options, which map shoulders and UpperChest and straighten the arms before
        // capturing the reference pose.
        return BuildHumanoidAvatar(root, BuildOptions.Default, normalizeArmReferencePose: true);
    }

    public static Avatar BuildHumanoidAvatar(
        GameObject root,
        BuildOptions options,
        bool normalizeArmReferencePose = true)
    {
        // The inactive flag below makes disabled children part of both the name search and the
        // captured skeleton.
        if (root == null) throw new ArgumentNullException("root");

        // We'll inspect all transforms under root and try to map them.
        var transforms = root.GetComponentsInChildren<Transform>(true);

        // helper: find all transforms whose normalized name equals any candidate
        List<Transform> FindByNames(IEnumerable<string> candidates)
        {
            // Candidate names are normalized once per call. Each transform is added at most once,
            // in the hierarchy order returned by GetComponentsInChildren.
            var norm = candidates.Select(Normalize).ToArray();
            var hits = new List<Transform>();
            foreach (var t in transforms)
            {
                var lower = Normalize(t.name);
                foreach (var n in norm)
                {
                    if (lower == n)
                    {
                        hits.Add(t);
                        break;
                    }
                }
            }
            return hits;
        }

        // Common name variants seen in Meshy / FBX / Mixamo rigs.
        var nameMap = new Dictionary<HumanBodyBones, string[]>
    {
        { HumanBodyBones.Hips,        new[] { "Hips", "Pelvis", "Root_Hip", "mixamorig:Hips" } },
        { HumanBodyBones.Spine,       new[] { "Spine02", "Spine2", "LowerSpine", "Spine", "mixamorig:Spine" } },
        { HumanBodyBones.Chest,       new[] { "Chest", "Spine01", "Spine1", "MidSpine", "mixamorig:Spine1" } },
        { HumanBodyBones.UpperChest,  new[] { "UpperChest", "Upper Chest", "Spine03", "Spine3", "Spine", "mixamorig:Spine2" } },
        { HumanBodyBones.Neck,        new[] { "Neck", "Neck1", "mixamorig:Neck" } },
        { HumanBodyBones.Head,        new[] { "Head", "mixamorig:Head" } },

        // Left leg
        { HumanBodyBones.LeftUpperLeg,new[] { "LeftUpperLeg", "L_Thigh", "LeftUpLeg", "UpperLeg_L", "Upper Leg_L", "Thigh_L", "LeftThigh", "mixamorig:LeftUpLeg" } },
        { HumanBodyBones.LeftLowerLeg,new[] { "LeftLowerLeg", "L_Calf", "LeftLeg", "LowerLeg_L", "Lower Leg_L", "Calf_L", "Shin_L", "mixamorig:LeftLeg" } },
        { HumanBodyBones.LeftFoot,    new[] { "LeftFoot", "L_Foot", "Foot_L", "FootL", "mixamorig:LeftFoot" } },
        { HumanBodyBones.LeftToes,    new[] { "LeftToes", "LeftToeBase", "ToeBase_L", "Toes_L", "mixamorig:LeftToeBase" } },

        // Right leg
        { HumanBodyBones.RightUpperLeg,new[] { "RightUpperLeg", "R_Thigh", "RightUpLeg", "UpperLeg_R", "Upper Leg_R", "Thigh_R", "RightThigh", "mixamorig:RightUpLeg" } },
        { HumanBodyBones.RightLowerLeg,new[] { "RightLowerLeg", "R_Calf", "RightLeg", "LowerLeg_R", "Lower Leg_R", "Calf_R", "Shin_R", "mixamorig:RightLeg" } },
        { HumanBodyBones.RightFoot,    new[] { "RightFoot", "R_Foot", "Foot_R", "FootR", "mixamorig:RightFoot" } },
        { HumanBodyBones.RightToes,    new[] { "RightToes", "RightToeBase", "ToeBase_R", "Toes_R", "mixamorig:RightToeBase" } },

        // Left arm
        { HumanBodyBones.LeftShoulder,new[] { "LeftShoulder", "Shoulder_L", "ShoulderL", "Clavicle_L", "mixamorig:LeftShoulder" } },
        { HumanBodyBones.LeftUpperArm,new[] { "LeftUpperArm", "L_UpperArm", "LeftArm", "UpperArm_L", "Upper Arm_L", "Arm_L", "mixamorig:LeftArm" } },
        { HumanBodyBones.LeftLowerArm,new[] { "LeftLowerArm", "L_Forearm", "LeftForeArm", "ForeArm_L", "Fore Arm_L", "LowerArm_L", "Lower Arm_L", "Forearm_L", "mixamorig:LeftForeArm" } },
        { HumanBodyBones.LeftHand,    new[] { "LeftHand", "L_Hand", "Hand_L", "HandL", "mixamorig:LeftHand" } },

        // Right arm
        { HumanBodyBones.RightShoulder,new[] { "RightShoulder", "Shoulder_R", "ShoulderR", "Clavicle_R", "mixamorig:RightShoulder" } },
        { HumanBodyBones.RightUpperArm,new[] { "RightUpperArm", "R_UpperArm", "RightArm", "UpperArm_R", "Upper Arm_R", "Arm_R", "mixamorig:RightArm" } },
        { HumanBodyBones.RightLowerArm,new[] { "RightLowerArm", "R_Forearm", "RightForeArm", "ForeArm_R", "Fore Arm_R", "LowerArm_R", "Lower Arm_R", "Forearm_R", "mixamorig:RightForeArm" } },
        { HumanBodyBones.RightHand,    new[] { "RightHand", "R_Hand", "Hand_R", "HandR", "mixamorig:RightHand" } },
    };

        // The order matters: every bone follows the bones that GetPreferredParentBones lists for
        // it, so those parents are already in humanBones when it is resolved.
        var allHumanBones = new[]{
        HumanBodyBones.Hips, HumanBodyBones.Spine, HumanBodyBones.Chest, HumanBodyBones.UpperChest, HumanBodyBones.Neck, HumanBodyBones.Head,
        HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftFoot, HumanBodyBones.LeftToes,
        HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg, HumanBodyBones.RightFoot, HumanBodyBones.RightToes,
        HumanBodyBones.LeftShoulder, HumanBodyBones.LeftUpperArm, HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftHand,
        HumanBodyBones.RightShoulder, HumanBodyBones.RightUpperArm, HumanBodyBones.RightLowerArm, HumanBodyBones.RightHand
    };

        var humanBones = new Dictionary<HumanBodyBones, Transform>();
        var target = new List<HumanBone>();
        // Holds only the names of matched bones and is read only when building the missing list on
        // failure.
        var resolvedBones = new Dictionary<HumanBodyBones, string>();

        foreach (var hb in allHumanBones)
        {
            // A bone excluded here is also absent from humanBones, so bones that list it as a
            // preferred parent fall through to their next entry.
            if (!options.IncludeShoulders && (hb == HumanBodyBones.LeftShoulder || hb == HumanBodyBones.RightShoulder))
                continue;
            if (!options.IncludeUpperChest && hb == HumanBodyBones.UpperChest)
                continue;
            if (!nameMap.TryGetValue(hb, out var keys))
                continue;

            // Transforms already claimed by an earlier bone are never offered again. For example,
            // a transform named "Spine" that is taken by Spine cannot also become UpperChest
            // through UpperChest's own "Spine" entry.
            var t = ResolveBoneTransform(hb, FindByNames(keys), humanBones);
            if (t == null) continue;

            humanBones[hb] = t;
            resolvedBones[hb] = t.name;
            // Every mapped bone gets Unity's default muscle limits; no per-bone limits are set.
            target.Add(new HumanBone
            {
                humanName = hb.ToString(),
                boneName = t.name,
                limit = new HumanLimit { useDefaultValues = true }
            });
        }

        // Capture the reference skeleton. The arm normalization step is optional.
        var skeleton =
            CaptureReferenceSkeleton(transforms, humanBones, normalizeArmReferencePose);

        // HumanDescription options.
        var desc = new HumanDescription
        {
            human = target.ToArray(),
            skeleton = skeleton.ToArray(),
            upperArmTwist = options.UpperArmTwist,
            lowerArmTwist = options.LowerArmTwist,
            upperLegTwist = options.UpperLegTwist,
            lowerLegTwist = options.LowerLegTwist,
            armStretch = options.ArmStretch,
            legStretch = options.LegStretch,
            feetSpacing = 0.0f
        };

        // The skeleton holds every transform under root, including root itself, while human holds
        // only the matched bones.
        var avatar = AvatarBuilder.BuildHumanAvatar(root, desc);

        // On failure, missing lists the CoreHumanBones entries without a match, and resolved lists
        // each matched bone with its path from root. Both are passed to RM_Loc.T for the exception
        // text.
        if (!avatar.isValid || !avatar.isHuman)
        {
            var missing = CoreHumanBones.Where(bone => !resolvedBones.ContainsKey(bone)).Select(bone => bone.ToString()).ToArray();
            var resolved = string.Join(", ", humanBones.Select(kv => string.Format("{0}={1}", kv.Key, GetTransformPath(kv.Value, root.transform))));
            throw new Exception(RM_Loc.T(
                "Humanoid Avatar の構築に失敗しました。missing=[{0}] resolved=[{1}]",
                string.Join(", ", missing),
                resolved));
        }

        Debug.Log($"[AnimationBinder] Human bone map: options(includeShoulders={options.IncludeShoulders}, includeUpperChest={options.IncludeUpperChest}, armReferenceTpose={normalizeArmReferencePose}) {string.Join(", ", humanBones.Select(kv => string.Format("{0}={1}", kv.Key, GetTransformPath(kv.Value, root.transform))))}");

        return avatar;
    }

    private static List<SkeletonBone> CaptureReferenceSkeleton(
        Transform[] transforms,
        Dictionary<HumanBodyBones, Transform> bones,
        bool normalizeArms)
    {
        // Local rotations are saved in the same order as transforms, so the finally block can
        // restore each one by index.
        var originalRotations = transforms.Select(t => t.localRotation).ToArray();

        void AlignArm(
            HumanBodyBones upperId,
            HumanBodyBones lowerId,
            HumanBodyBones handId,
            Vector3 direction)
        {
            // Straightening is skipped unless all three bones of the arm were resolved.
            if (!bones.TryGetValue(upperId, out var upper) ||
                !bones.TryGetValue(lowerId, out var lower) ||
                !bones.TryGetValue(handId, out var hand))
            {
                return;
            }

            // IsChildOf also accepts deeper descendants and a transform itself. This only ensures
            // that rotating upper carries lower, and lower carries hand.
            if (!lower.IsChildOf(upper) || !hand.IsChildOf(lower))
            {
                return;
            }

            var upperToLower = lower.position - upper.position;
            var lowerToHand = hand.position - lower.position;
            // Segments shorter than 1e-4 units (squared length below 1e-8) have no usable
            // direction for FromToRotation.
            if (upperToLower.sqrMagnitude < 1e-8f || lowerToHand.sqrMagnitude < 1e-8f)
            {
                return;
            }

            // This rotates upper in world space so the upper-to-lower segment points along
            // direction; lower and hand move with it.
            upper.rotation = Quaternion.FromToRotation(upperToLower, direction) * upper.rotation;
            // The forearm vector is measured again here rather than reusing lowerToHand, because
            // the rotation above moved both lower and hand.
            lower.rotation = Quaternion.FromToRotation(hand.position - lower.position, direction) * lower.rotation;
        }

        try
        {
            // Arm straightening needs both upper arms plus Hips and Neck; if any of these is
            // missing, the pose is captured as it stands.
            if (normalizeArms &&
                bones.TryGetValue(HumanBodyBones.LeftUpperArm, out var lUppr) &&
                bones.TryGetValue(HumanBodyBones.RightUpperArm, out var rUppr) &&
                bones.TryGetValue(HumanBodyBones.Hips, out var hips) &&
                bones.TryGetValue(HumanBodyBones.Neck, out var neck))
            {
                // A zero vector normalizes to zero, which then fails the 0.9 check below, as does
                // a shoulder line running along the spine, whose projection is zero.
                var spineUp = (neck.position - hips.position).normalized;
                // The left-minus-right upper arm positions, flattened onto the plane perpendicular
                // to the spine, give a unit axis pointing from the right shoulder toward the left.
                var shoulderAxis = Vector3.ProjectOnPlane(lUppr.position - rUppr.position, spineUp).normalized;

                // Only apply when both the spine axis and the shoulder axis are well defined.
                if (spineUp.sqrMagnitude > 0.9f && shoulderAxis.sqrMagnitude > 0.9f)
                {
                    // Straighten each arm along the shoulder axis.
                    AlignArm(
                        HumanBodyBones.LeftUpperArm,
                        HumanBodyBones.LeftLowerArm,
                        HumanBodyBones.LeftHand,
                        shoulderAxis);

                    // The right arm points along the negated axis, so both arms extend outward
                    // from the body.
                    AlignArm(
                        HumanBodyBones.RightUpperArm,
                        HumanBodyBones.RightLowerArm,
                        HumanBodyBones.RightHand,
                        -shoulderAxis);
                }
            }

            // ToList forces the snapshot now, while the straightened rotations are still applied;
            // a lazy query would run after the finally block and see the restored pose.
            return transforms.Select(t => new SkeletonBone
            {
                name = t.name,
                position = t.localPosition,
                rotation = t.localRotation,
                scale = t.localScale
            }).ToList();
        }
        finally
        {
            // The captured skeleton keeps the straightened arm pose, while the live hierarchy gets
            // back its original local rotations, even if capture throws. Only rotations were
            // changed, so restoring them restores the full pose.
            for (var i = 0; i < transforms.Length; i++)
            {
                transforms[i].localRotation = originalRotations[i];
            }
        }
    }

    /// <summary>
    /// Build and set the humanoid avatar on an Animator, adding the Animator if missing,
    /// and assign the controller when one is given.
    /// </summary>
    public static void AttachAnimator(
        GameObject root,
        RuntimeAnimatorController controller,
        bool applyRootMotion = true)
    {
        AttachAnimator(root, controller, applyRootMotion, BuildOptions.Default);
    }

    public static void AttachAnimator(
        GameObject root,
        RuntimeAnimatorController controller,
        bool applyRootMotion,
        BuildOptions options)
    {
        if (root == null)
            throw new ArgumentNullException("root");

        // An existing Animator is reused and its avatar is replaced.
        var animator = root.GetComponent<Animator>();
        if (animator == null)
        {
            animator = root.AddComponent<Animator>();
        }

        // The arm reference pose is always straightened on this path, whatever the options are.
        var avatar = BuildHumanoidAvatar(root, options, normalizeArmReferencePose: true);
        animator.avatar = avatar;
        animator.applyRootMotion = applyRootMotion;

        // With a null controller, any controller already on the Animator is left as it is.
        if (controller != null)
        {
            animator.runtimeAnimatorController = controller;
        }
    }

    // Debug aid: logs the current arm bone poses.
    public static void LogArmDiagnostics(Animator animator)
    {
        if (animator == null)
        {
            Debug.LogWarning("[AnimationBinder] Arm diagnostics skipped: animator is null.");
            return;
        }

        Debug.Log(FormatArmDiagnostics(animator, "snapshot"));
    }

    public static string FormatArmDiagnostics(Animator animator, string label)
    {
        if (animator == null)
            return $"[AnimationBinder] Arm diagnostics {label}: animator=<null>";

        var root = animator.transform;
        var hips = animator.GetBoneTransform(HumanBodyBones.Hips);
        // The reference frame falls back through UpperChest, Chest, Spine and Hips, and finally
        // the Animator's own transform.
        var chest = animator.GetBoneTransform(HumanBodyBones.UpperChest) ??
                    animator.GetBoneTransform(HumanBodyBones.Chest) ??
                    animator.GetBoneTransform(HumanBodyBones.Spine) ??
                    hips ?? root;
        var left = FormatArmSide(animator, chest, root, true);
        var right = FormatArmSide(animator, chest, root, false);
        return $"[AnimationBinder] Arm diagnostics {label}: chest={GetTransformPath(chest, root)} | {left} | {right}";
    }

    // --- helpers ---

    private static string Normalize(string name)
    {
        // Spaces, underscores and hyphens are removed before lowercasing, then dots and colons are
        // removed. For example, "mixamorig:LeftUpLeg" becomes "mixamorigleftupleg" and then
        // "leftupleg" after prefix stripping, and "Upper Leg_L" and "UpperLeg_L" both become
        // "upperlegl".
        var cleaned = new string(name.Where(ch => ch != ' ' && ch != '_' && ch != '-').ToArray()).ToLowerInvariant();
        cleaned = cleaned.Replace(".", string.Empty).Replace(":", string.Empty);
        // Longer prefixes come before their shorter forms, so "bip001pelvis" loses "bip001"
        // instead of only "bip". At most one prefix is removed.
        foreach (var prefix in new[] { "mixamorig", "mixamo", "bip001", "bip01", "bip" })
        {
            // A name equal to a prefix is kept whole rather than reduced to an empty string.
            if (cleaned.StartsWith(prefix, StringComparison.Ordinal) && cleaned.Length > prefix.Length)
                return cleaned.Substring(prefix.Length);
        }
        return cleaned;
    }

    private static Transform ResolveBoneTransform(
        HumanBodyBones bone,
        List<Transform> candidates,
        Dictionary<HumanBodyBones, Transform> resolved)
    {
        // With no name matches, the bone is left unmapped.
        if (candidates == null || candidates.Count == 0) return null;

        // Drops transforms already assigned to another bone, so no transform serves two human
        // bones.
        candidates = candidates
            .Where(candidate => candidate != null && !resolved.Values.Contains(candidate))
            .ToList();
        if (candidates.Count == 0) return null;

        // Parents are tried in preference order, and the first one that has any candidate beneath
        // it decides the choice. Among the candidates under that parent, the one with the fewest
        // levels below it wins. For example, a "LeftHand" one level under the resolved
        // LeftLowerArm beats one three levels under it.
        foreach (var parent in GetPreferredParents(bone, resolved))
        {
            var directDescendants = candidates
                .Where(candidate => candidate != null && candidate != parent && candidate.IsChildOf(parent))
                .OrderBy(candidate => GetDepth(candidate) - GetDepth(parent))
                .ToList();
            if (directDescendants.Count > 0)
            {
                return directDescendants[0];
            }
        }

        // With no candidate under a preferred parent, the shallowest candidate wins; ties keep
        // hierarchy order because OrderBy is stable.
        return candidates.OrderBy(GetDepth).FirstOrDefault();
    }

    private static IEnumerable<Transform> GetPreferredParents(HumanBodyBones bone, Dictionary<HumanBodyBones, Transform> resolved)
    {
        // Lazily yields the resolved transforms of the preferred parent bones in order, skipping
        // any that were excluded or not found.
        foreach (var parentBone in GetPreferredParentBones(bone))
        {
            if (resolved.TryGetValue(parentBone, out var parentTransform) && parentTransform != null)
            {
                yield return parentTransform;
            }
        }
    }

    private static IEnumerable<HumanBodyBones> GetPreferredParentBones(HumanBodyBones bone)
    {
        // Hips and any bone not listed here yield nothing, so these bones are picked by depth
        // alone.
        switch (bone)
        {
            case HumanBodyBones.Spine:
                yield return HumanBodyBones.Hips; break;
            case HumanBodyBones.Chest:
                yield return HumanBodyBones.Spine;
                yield return HumanBodyBones.Hips; break;
            case HumanBodyBones.UpperChest:
                yield return HumanBodyBones.Chest;
                yield return HumanBodyBones.Spine; break;
            case HumanBodyBones.Neck:
                yield return HumanBodyBones.UpperChest;
                yield return HumanBodyBones.Chest;
                yield return HumanBodyBones.Spine; break;
            case HumanBodyBones.Head:
                yield return HumanBodyBones.Neck;
                yield return HumanBodyBones.UpperChest;
                yield return HumanBodyBones.Chest; break;
            case HumanBodyBones.LeftUpperLeg:
            case HumanBodyBones.RightUpperLeg:
                yield return HumanBodyBones.Hips; break;
            case HumanBodyBones.LeftLowerLeg:
                yield return HumanBodyBones.LeftUpperLeg; break;
            case HumanBodyBones.RightLowerLeg:
                yield return HumanBodyBones.RightUpperLeg; break;
            case HumanBodyBones.LeftFoot:
                yield return HumanBodyBones.LeftLowerLeg; break;
            case HumanBodyBones.RightFoot:
                yield return HumanBodyBones.RightLowerLeg; break;
            case HumanBodyBones.LeftToes:
                yield return HumanBodyBones.LeftFoot; break;
            case HumanBodyBones.RightToes:
                yield return HumanBodyBones.RightFoot; break;
            case HumanBodyBones.LeftShoulder:
            case HumanBodyBones.RightShoulder:
                yield return HumanBodyBones.UpperChest;
                yield return HumanBodyBones.Chest;
                yield return HumanBodyBones.Spine; break;
            case HumanBodyBones.LeftUpperArm:
                yield return HumanBodyBones.LeftShoulder;
                yield return HumanBodyBones.UpperChest;
                yield return HumanBodyBones.Chest; break;
            case HumanBodyBones.RightUpperArm:
                yield return HumanBodyBones.RightShoulder;
                yield return HumanBodyBones.UpperChest;
                yield return HumanBodyBones.Chest; break;
            case HumanBodyBones.LeftLowerArm:
                yield return HumanBodyBones.LeftUpperArm; break;
            case HumanBodyBones.RightLowerArm:
                yield return HumanBodyBones.RightUpperArm; break;
            case HumanBodyBones.LeftHand:
                yield return HumanBodyBones.LeftLowerArm; break;
            case HumanBodyBones.RightHand:
                yield return HumanBodyBones.RightLowerArm; break;
        }
    }

    /// <summary>
    /// Counts the transform itself plus all its ancestors, so a scene-root object has depth 1.
    /// Callers only compare or subtract depths, so the offset does not matter.
    /// </summary>
    private static int GetDepth(Transform t)
    {
        var d = 0;
        while (t != null) { d++; t = t.parent; }
        return d;
    }

    /// <summary>
    /// Walks up from target to stopAt, including stopAt, or to the scene root when stopAt is not an
    /// ancestor. For example, Hips under Armature under Char gives "Char/Armature/Hips".
    /// </summary>
    private static string GetTransformPath(Transform target, Transform stopAt)
    {
        if (target == null) return "<null>";
        var parts = new List<string>();
        var current = target;
        while (current != null)
        {
            parts.Add(current.name);
            if (current == stopAt) break;
            current = current.parent;
        }
        parts.Reverse();
        return string.Join("/", parts);
    }

    private static string FormatArmSide(Animator animator, Transform chest, Transform root, bool isLeft)
    {
        var shoulderBone = isLeft ? HumanBodyBones.LeftShoulder : HumanBodyBones.RightShoulder;
        var upperArmBone = isLeft ? HumanBodyBones.LeftUpperArm : HumanBodyBones.RightUpperArm;
        var lowerArmBone = isLeft ? HumanBodyBones.LeftLowerArm : HumanBodyBones.RightLowerArm;
        var handBone = isLeft ? HumanBodyBones.LeftHand : HumanBodyBones.RightHand;
        var side = isLeft ? "L" : "R";

        var shoulder = animator.GetBoneTransform(shoulderBone);
        var upperArm = animator.GetBoneTransform(upperArmBone);
        var lowerArm = animator.GetBoneTransform(lowerArmBone);
        var hand = animator.GetBoneTransform(handBone);

        // The upper arm's direction is taken toward the lower arm, and the lower arm's toward the
        // hand.
        return $"{side}[shoulder={FormatBonePose(shoulder, chest, root)}; upper={FormatLimbPose(upperArm, lowerArm, chest, root)}; lower={FormatLimbPose(lowerArm, hand, chest, root)}]";
    }

    private static string FormatBonePose(Transform bone, Transform chest, Transform root)
    {
        if (bone == null) return "<null>";
        // The position is given in the chest's local space, so chest scale affects it. Rotation is
        // the bone's own local Euler angles, mapped by NormalizeEuler.
        var localPos = chest.InverseTransformPoint(bone.position);
        var euler = bone.localEulerAngles;
        return $"{GetTransformPath(bone, root)} pos=({localPos.x:F2},{localPos.y:F2},{localPos.z:F2}) rot=({NormalizeEuler(euler.x):F1},{NormalizeEuler(euler.y):F1},{NormalizeEuler(euler.z):F1})";
    }

    private static string FormatLimbPose(Transform bone, Transform child, Transform chest, Transform root)
    {
        if (bone == null) return "<null>";
        var localPos = chest.InverseTransformPoint(bone.position);
        var euler = bone.localEulerAngles;
        var dirText = "dir=<none>";
        if (child != null)
        {
            // Unit direction to the child expressed in chest space; a child at the same position
            // yields all zeros.
            var d = (child.position - bone.position).normalized;
            var dc = chest.InverseTransformDirection(d);
            dirText = $"dir=({dc.x:F2},{dc.y:F2},{dc.z:F2})";
        }

        return $"{GetTransformPath(bone, root)} pos=({localPos.x:F2},{localPos.y:F2},{localPos.z:F2}) rot=({NormalizeEuler(euler.x):F1},{NormalizeEuler(euler.y):F1},{NormalizeEuler(euler.z):F1}) {dirText}";
    }

    private static float NormalizeEuler(float angle)
    {
        // C# % keeps the sign of the dividend, so inputs from -360 to 360 reach the range checks
        // below. The result lies within -180 to 180; for example, 270 gives -90, and -200 gives
        // 160.
        angle %= 360f;
        if (angle > 180f) angle -= 360f;
        if (angle < -180f) angle += 360f;
        return angle;
    }
}
