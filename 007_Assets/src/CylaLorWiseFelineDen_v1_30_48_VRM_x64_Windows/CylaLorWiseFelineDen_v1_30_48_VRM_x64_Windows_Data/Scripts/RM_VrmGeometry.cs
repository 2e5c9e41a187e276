/*
 * Turns an imported humanoid rig into a separate, flattened skeleton with baked skinned meshes,
 * and returns it under a new "VRM" root. FindBones resolves humanoid keys to transforms by
 * matching alias names. Normalize then uses that map in a fixed order: freeze animation, rescale
 * extreme heights, pull weight onto the head in the back-of-neck region, and straighten the arms
 * along ±X. It then copies every needed bone with identity rotation and bakes each mesh in world
 * space against those copies. Every mesh and object it creates goes into the caller's owned list.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

public static class RM_VrmGeometry
{
    /// <summary>
    /// Maps each humanoid key to candidate transform names, tried left to right. The first alias
    /// that matches any transform wins.
    /// </summary>
    static readonly Dictionary<string, string[]> Aliases = new Dictionary<string, string[]>
    {
        {"hips",new[]{"Hips","pelvis"}},
        {"spine",new[]{"Spine02","Spine"}},
        {"chest",new[]{"Spine01","Spine1"}},
        {"upperChest",new[]{"Spine2"}},
        {"neck",new[]{"neck"}},
        {"head",new[]{"Head"}},
        {"leftShoulder",new[]{"LeftShoulder"}},
        {"rightShoulder",new[]{"RightShoulder"}},
        {"leftUpperArm",new[]{"LeftArm","LeftUpperArm"}},
        {"rightUpperArm",new[]{"RightArm","RightUpperArm"}},
        {"leftLowerArm",new[]{"LeftForeArm","LeftLowerArm"}},
        {"rightLowerArm",new[]{"RightForeArm","RightLowerArm"}},
        {"leftHand",new[]{"LeftHand"}},
        {"rightHand",new[]{"RightHand"}},
        {"leftIndexProximal",new[]{"LeftHandIndex1","LeftIndexProximal"}},
        {"rightIndexProximal",new[]{"RightHandIndex1","RightIndexProximal"}},
        {"leftIndexIntermediate",new[]{"LeftHandIndex2","LeftIndexIntermediate"}},
        {"rightIndexIntermediate",new[]{"RightHandIndex2","RightIndexIntermediate"}},
        {"leftIndexDistal",new[]{"LeftHandIndex3","LeftIndexDistal"}},
        {"rightIndexDistal",new[]{"RightHandIndex3","RightIndexDistal"}},
        {"leftUpperLeg",new[]{"LeftUpLeg","LeftUpperLeg"}},
        {"rightUpperLeg",new[]{"RightUpLeg","RightUpperLeg"}},
        {"leftLowerLeg",new[]{"LeftLeg","LeftLowerLeg"}},
        {"rightLowerLeg",new[]{"RightLeg","RightLowerLeg"}},
        {"leftFoot",new[]{"LeftFoot"}},
        {"rightFoot",new[]{"RightFoot"}},
        {"leftToes",new[]{"LeftToeBase","LeftToes"}},
        {"rightToes",new[]{"RightToeBase","RightToes"}}
    };

    /// <summary>
    /// Keys that FindBones must resolve. Any missing key throws, so later code can index these keys
    /// without checks.
    /// </summary>
    public static readonly string[] Required = {
        "hips","spine","head","leftUpperArm","leftLowerArm","leftHand",
        "rightUpperArm","rightLowerArm","rightHand","leftUpperLeg","leftLowerLeg",
        "leftFoot","rightUpperLeg","rightLowerLeg","rightFoot"
    };

    public static Dictionary<string, Transform> FindBones(GameObject source)
    {
        var all = source.GetComponentsInChildren<Transform>(true);
        var found = new Dictionary<string, Transform>();
        foreach (var pair in Aliases)
        {
            foreach (var alias in pair.Value)
            {
                // Only the part after the last ':' is compared, ignoring case, so "mixamorig:Hips"
                // matches "Hips". When several transforms match, the first in hierarchy order is
                // taken.
                var ms = all.FirstOrDefault(t => string.Equals(t.name.Split(':').Last(), alias, System.StringComparison.OrdinalIgnoreCase));
                if (ms != null) { found[pair.Key] = ms; break; }
            }
        }

        // When spine resolved to "Spine02", a transform named exactly "Spine" below it becomes
        // upperChest. This name test is case-sensitive, unlike the alias match.
        if (found.TryGetValue("spine", out var spine) &&
            spine.name.Split(':').Last() == "Spine02")
        {
            var actualChest = all.FirstOrDefault(t =>
                t.name.Split(':').Last() == "Spine" && t.IsChildOf(spine));
            if (actualChest != null)
                found["upperChest"] = actualChest;
        }
        foreach (var req in Required)
            if (!found.ContainsKey(req))
                throw new System.InvalidOperationException(RM_Loc.T("VRM必須ボーンがありません: ") + req);
        // Two keys resolving to the same transform make the map ambiguous, so distinct values must
        // equal the entry count.
        if (found.Values.Distinct().Count() != found.Count)
            throw new System.InvalidOperationException(RM_Loc.T("VRMのボーン割り当てが重複しています。"));
        return found;
    }

    public static GameObject Normalize(
        GameObject source,
        RM_MeshySave.CreatedCharacter character, List<Object> owned)
    {
        var human = FindBones(source);
        // Animators and legacy Animations are disabled so that nothing rewrites the pose that the
        // later steps measure and bake.
        foreach (var animator in source.GetComponentsInChildren<Animator>(true))
            animator.enabled = false;
        foreach (var animation in source.GetComponentsInChildren<Animation>(true))
        {
            animation.Stop();
            animation.enabled = false;
        }
        // Only enabled renderers that have a mesh are exported. Disabled or empty ones are dropped
        // silently.
        var renderers = source.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Where(r => r.enabled && r.sharedMesh != null).ToArray();
        if (renderers.Length == 0)
            throw new System.InvalidOperationException(RM_Loc.T("VRMへ変換できるスキンメッシュがありません。"));

        // 身長が極端な場合だけ1.5mに合わせます。
        float height = human["head"].position.y -
            Mathf.Min(human["leftFoot"].position.y, human["rightFoot"].position.y);
        if (height <= 0.01f) throw new System.InvalidOperationException(RM_Loc.T("骨の上下方向を確認できません。"));
        // Heights from 0.5 to 5 keep scale 1. A 10-unit model gets 1.5/10 = 0.15 and a 0.3-unit
        // model gets 5, so both end up 1.5 tall.
        float targetScale = height > 5f || height < 0.5f ? 1.5f / height : 1f;
        source.transform.localScale *= targetScale;
        RM_RuntimeHeadWeightFixer.RigidifyHeadRegion(source, 0.78f, character);
        // RepairHair replaces each head-skinned renderer's sharedMesh. The export loop below reads
        // boneWeights from that replacement, so this call must come first.
        RepairHair(renderers, human, owned);

        foreach (var side in new[] { "left", "right" })
        {
            var direction = side == "left" ? Vector3.left : Vector3.right;
            // The upper arm is aligned first because rotating it moves the forearm and hand. The
            // forearm direction is then measured from the already-moved positions.
            Align(human[side + "UpperArm"], human[side + "LowerArm"], direction);
            Align(human[side + "LowerArm"], human[side + "Hand"], direction);
        }

        var exportRoot = new GameObject("VRM");
        owned.Add(exportRoot);
        // The export set is every non-null skinning bone plus every humanoid bone, with duplicates
        // removed.
        var bones = renderers.SelectMany(r => r.bones)
            .Where(b => b != null).Concat(human.Values).Distinct().ToList();
        // 骨の親もルートまで書き出し対象に含めます。
        foreach (var bone in bones.ToArray())
            for (var parent = bone.parent;
                parent != null && parent != source.transform; parent = parent.parent)
                if (!bones.Contains(parent)) bones.Add(parent);
        // Each copy is named by its list index, and humanoid copies are then renamed "vrm_" plus
        // their key.
        var mapped = bones.ToDictionary(b => b,
            b => new GameObject("bone_" + bones.IndexOf(b)).transform);
        foreach (var pair in human)
            mapped[pair.Value].name = "vrm_" + pair.Key;
        // Copies mirror the original parent links. A bone whose parent is outside the set hangs
        // directly under exportRoot.
        foreach (var bone in bones)
            mapped[bone].SetParent(
                bone.parent != null && mapped.TryGetValue(bone.parent, out var parent)
                    ? parent : exportRoot.transform, false);
        // Shallow bones are placed first, so setting a parent's world position never shifts a
        // child that was already placed. Every copy gets world identity rotation.
        foreach (var bone in bones.OrderBy(Depth))
        {
            mapped[bone].position = bone.position;
            mapped[bone].rotation = Quaternion.identity;
        }
        foreach (var renderer in renderers)
        {
            if (!renderer.sharedMesh.isReadable)
                throw new System.InvalidOperationException(RM_Loc.T("メッシュを読み取れないためVRMを作れません。"));
            var baked = new Mesh { name = "VRM_" + renderer.sharedMesh.name };
            owned.Add(baked);
            // The baked mesh holds the current pose relative to the renderer. It is moved into
            // world space so that it matches the world-placed bone copies.
            renderer.BakeMesh(baked);
            var vertices = baked.vertices;
            for (var i = 0; i < vertices.Length; i++)
                vertices[i] = renderer.transform.TransformPoint(vertices[i]);
            baked.vertices = vertices;
            var normals = baked.normals;
            // Normals use the inverse-transpose so they stay perpendicular under non-uniform
            // scale, and are renormalized afterwards.
            var normalMatrix = renderer.transform.localToWorldMatrix.inverse.transpose;
            for (var i = 0; i < normals.Length; i++)
                normals[i] = normalMatrix.MultiplyVector(normals[i]).normalized;
            baked.normals = normals;

            // ウェイトが0の骨番号は0にそろえます。
            var weights = renderer.sharedMesh.boneWeights;
            for (var i = 0; i < weights.Length; i++)
            {
                var weight = weights[i];
                // A slot with zero weight has its bone index set to 0, so unused slots all point
                // at the first bone.
                if (weight.weight0 == 0f) weight.boneIndex0 = 0;
                if (weight.weight1 == 0f) weight.boneIndex1 = 0;
                if (weight.weight2 == 0f) weight.boneIndex2 = 0;
                if (weight.weight3 == 0f) weight.boneIndex3 = 0;
                weights[i] = weight;
            }
            baked.boneWeights = weights;
            // A null bone maps to exportRoot instead of being removed, so the array keeps its
            // length and the weight indices still line up.
            var exportBones = renderer.bones.Select(b => b != null ? mapped[b] : exportRoot.transform).ToArray();
            // Bind poses are the inverses of the copies' current world matrices, which makes the
            // baked world-space pose the rest pose.
            baked.bindposes = exportBones.Select(b => b.worldToLocalMatrix).ToArray();
            baked.RecalculateBounds();
            baked.RecalculateTangents();

            var part = new GameObject("mesh_" + renderer.name);
            part.transform.SetParent(exportRoot.transform, false);
            var copy = part.AddComponent<SkinnedMeshRenderer>();
            copy.sharedMesh = baked;
            copy.bones = exportBones;
            copy.rootBone = mapped[human["hips"]];
            // Materials are shared with the source renderer, not duplicated.
            copy.sharedMaterials = renderer.sharedMaterials;
            copy.updateWhenOffscreen = true;
        }
        return exportRoot;
    }

    /// <summary>
    /// Counts ancestors up to the scene root, so a root transform has depth 0.
    /// </summary>
    static int Depth(Transform t)
    {
        var depth = 0;
        while (t.parent != null) { depth++; t = t.parent; }
        return depth;
    }

    /// <summary>
    /// Pre-multiplying applies the world-space rotation that turns the bone-to-child vector onto
    /// direction, which carries the child along. A separation below 1e-5 (squared 1e-10) throws.
    /// </summary>
    static void Align(Transform bone, Transform child, Vector3 direction)
    {
        var current = child.position - bone.position;
        if (current.sqrMagnitude < 0.0000000001f)
            throw new System.InvalidOperationException(RM_Loc.T("腕の長さが不正です。"));
        bone.rotation = Quaternion.FromToRotation(current.normalized, direction) * bone.rotation;
    }

    /// <summary>
    /// InverseLerp clamps to 0..1 before SmoothStep. With low 0.07, high 0.12 and value 0.095 the
    /// input is 0.5 and the result is 0.5.
    /// </summary>
    static float Smooth(float low, float high, float value)
    {
        return Mathf.SmoothStep(0, 1, Mathf.InverseLerp(low, high, value));
    }

    static void RepairHair(
        SkinnedMeshRenderer[] renderers,
        Dictionary<string, Transform> human,
        List<Object> owned)
    {
        // Without a neck bone no repair happens.
        if (!human.TryGetValue("neck", out var neckBone)) return;
        var headEndBone = human["head"].GetComponentsInChildren<Transform>()
            .FirstOrDefault(t => t.name.ToLowerInvariant().Contains("head_end"));
        // The head_end-to-neck height is clamped to 0.18..0.45 and divided by 0.34. So 0.34 gives
        // 1, 0.5 gives about 1.32, and 0.1 gives about 0.53. With no head_end found, the scale is
        // 1.
        var scale = headEndBone != null
            ? Mathf.Clamp(headEndBone.position.y - neckBone.position.y, 0.18f, 0.45f) / 0.34f
            : 1f;

        foreach (var renderer in renderers)
        {
            var headIndex = System.Array.IndexOf(renderer.bones, human["head"]);
            // Renderers not skinned to the head bone are left untouched.
            if (headIndex < 0) continue;
            var baked = new Mesh();
            owned.Add(baked);
            renderer.BakeMesh(baked);
            var vertices = baked.vertices;
            // Weights are edited on a copy of the mesh, and that copy then replaces sharedMesh, so
            // the original mesh object keeps its weights.
            var copy = Object.Instantiate(renderer.sharedMesh);
            owned.Add(copy);
            var weights = copy.boneWeights;
            if (weights.Length != vertices.Length)
                throw new System.InvalidOperationException(RM_Loc.T("スキンウェイトと頂点数が一致しません。"));

            for (var i = 0; i < vertices.Length; i++)
            {
                var p = renderer.transform.TransformPoint(vertices[i]);
                // back is how far the vertex lies toward -Z from the neck, and width is its
                // sideways distance from the neck.
                var back = neckBone.position.z - p.z;
                var width = Mathf.Abs(p.x - neckBone.position.x);
                var low = 0.07f * scale;
                var high = 0.12f * scale;
                // The lower band ramps in with back from 0.07 to 0.12 and with height from 0.25 to
                // 0.12 below the neck. Both bands fade out as width goes from 0.3 to 0.4, all
                // multiplied by scale.
                var lower = Smooth(low, high, back) *
                    Smooth(neckBone.position.y - 0.25f * scale,
                           neckBone.position.y - 0.12f * scale, p.y) *
                    (1 - Smooth(0.3f * scale, 0.4f * scale, width));
                // The upper band needs back from 0.14 to 0.2 and height from 0.5 to 0.4 below the
                // neck. The larger of the two band values is used.
                var upper = Smooth(low * 2, 0.2f * scale, back) *
                    Smooth(neckBone.position.y - 0.5f * scale,
                           neckBone.position.y - 0.4f * scale, p.y) *
                    (1 - Smooth(0.3f * scale, 0.4f * scale, width));
                var repair = Mathf.Max(lower, upper);
                if (repair < 0.00001f) continue;

                var w = weights[i];
                var merged = new Dictionary<int, float>();
                var indices = new[] { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                var values = new[] { w.weight0, w.weight1, w.weight2, w.weight3 };
                var moved = 0f;
                for (var b = 0; b < 4; b++)
                {
                    // Each non-head slot gives up the fraction repair of its weight, and that
                    // amount moves to the head. Repeated indices accumulate in one entry.
                    var amount = indices[b] == headIndex ? 0 : values[b] * repair;
                    moved += amount;
                    merged[indices[b]] = (merged.TryGetValue(indices[b], out var old) ? old : 0) +
                        values[b] - amount;
                }
                merged[headIndex] = (merged.TryGetValue(headIndex, out var current) ? current : 0) + moved;
                // Up to five entries (four slots plus the head) are cut to the four largest and
                // renormalized. For example, neck 0.6 and spine 0.4 with repair 0.5 become head
                // 0.5, neck 0.3 and spine 0.2.
                var five = merged.OrderByDescending(x => x.Value).Take(4).ToArray();
                var sum = five.Sum(x => x.Value);
                if (sum <= 0) throw new System.InvalidOperationException(RM_Loc.T("スキンウェイトが空です。"));
                System.Array.Clear(indices, 0, 4);
                System.Array.Clear(values, 0, 4);
                for (var s = 0; s < five.Length; s++)
                {
                    indices[s] = five[s].Key;
                    values[s] = five[s].Value / sum;
                }
                weights[i] = new BoneWeight
                {
                    boneIndex0 = indices[0], boneIndex1 = indices[1],
                    boneIndex2 = indices[2], boneIndex3 = indices[3],
                    weight0 = values[0], weight1 = values[1],
                    weight2 = values[2], weight3 = values[3]
                };
            }
            copy.boneWeights = weights;
            renderer.sharedMesh = copy;
            // The temporary baked mesh was only needed for vertex positions.
            Object.Destroy(baked);
        }
    }
}
