/*
 * Makes the upper part of a generated character's meshes follow only the head bone.
 * RigidifyHeadRegion first resolves one head transform, taking the humanoid Avatar's Head bone
 * when there is one and otherwise searching bone names. It then passes each SkinnedMeshRenderer to
 * RigidifyRenderer, which looks up that transform's index in the renderer's own bone list. It
 * picks the longest bounds axis of the mesh and gives every vertex at or above the cut on that
 * axis a single 1.0 weight on the head. The rewritten weights are assigned back to sharedMesh.
 */
using UnityEngine;

/// <summary>
/// 生成キャラクターの頭部が体から浮いてしまう不具合への実行時救済策。
/// メッシュの最長軸方向で heightRatio の位置より上にある頂点の weight を
/// 頭ボーンの単一 1.0 weight に固定化する（vertex weight ペイント）。
/// </summary>
public static class RM_RuntimeHeadWeightFixer
{
    /// <summary>
    /// Matched as case-insensitive substrings, so any bone whose name merely contains one of these,
    /// such as "Hair_Head01", is also rejected as a head candidate.
    /// </summary>
    static readonly System.Collections.Generic.HashSet<string> NonHeadNameTokens =
        new System.Collections.Generic.HashSet<string>(System.StringComparer.OrdinalIgnoreCase) {
            "headfront", "headtop", "headend", "head_end", "hair",
        };

    /// <summary>
    /// modelRoot 配下の全 SkinnedMeshRenderer を対象に、bounds の最小側から heightRatio の位置より上にある
    /// 頂点 weight を頭ボーン 1 本に固定化する。戻り値 = 補正した頂点数の合計。
    /// 多重呼び出しは安全（既に単一 1.0 weight の頂点は修正済み扱いで即スキップ）。
    /// character が split 生成かつ外見復元済みの場合はスキップする。
    /// </summary>
    public static int RigidifyHeadRegion(GameObject modelRoot, float heightRatio,
        RM_MeshySave.CreatedCharacter character = null)
    {
        if (modelRoot == null) { return 0; }
        // A split-generated character whose appearance has already been restored is left untouched
        // and reports zero changed vertices.
        if (character != null
            && character.generationMode == "split"
            && character.appearanceRestoredVersion > 0) { return 0; }
        Transform head = ResolveHeadTransform(modelRoot);
        if (head == null)
        {
            // 頭ボーン候補が無い場合は無害にスキップする。
            Debug.LogWarning("[RuntimeHeadWeightFixer] Head ボーンが見つからないためスキップします。");
            return 0;
        }
        int total = 0;
        // The true argument includes inactive children, so hidden renderers are rewritten as well.
        SkinnedMeshRenderer[] smrs = modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        for (int s = 0; s < smrs.Length; s++)
        {
            total += RigidifyRenderer(smrs[s], head, heightRatio);
        }
        return total;
    }

    /// <summary>
    /// Humanoid Avatar があればその Head ボーンを使う。無ければ名前に head を含むボーンから探し、
    /// HeadEnd・髪などの頭以外のボーンは除外する。
    /// </summary>
    public static Transform ResolveHeadTransform(GameObject modelRoot)
    {
        if (modelRoot == null)
        {
            return null;
        }
        Animator animator = modelRoot.GetComponentInChildren<Animator>(true);
        if (animator != null
            && animator.avatar != null
            && animator.avatar.isHuman)
        {
            Transform humanHead = animator.GetBoneTransform(HumanBodyBones.Head);
            if (humanHead != null)
            {
                return humanHead;
            }
        }

        Transform[] bones = modelRoot.GetComponentsInChildren<Transform>(true);
        Transform fallback = null;
        for (int i = 0; i < bones.Length; i++)
        {
            string name = bones[i].name;
            // Only the exact substrings "head" and "Head" pass this filter, so a name such as
            // "HEAD" is skipped here even though the later comparisons ignore case.
            if (!name.Contains("head") && !name.Contains("Head"))
            {
                continue;
            }
            if (ContainsNonHeadToken(name))
            {
                continue;
            }
            // An exact "Head" name returns at once; otherwise the first surviving candidate in
            // hierarchy order is kept, e.g. "Spine_Head01" when no bone is named exactly Head.
            if (string.Equals(name, "Head", System.StringComparison.OrdinalIgnoreCase))
            {
                return bones[i];
            }
            if (fallback == null)
            {
                fallback = bones[i];
            }
        }
        return fallback;
    }

    static bool ContainsNonHeadToken(string boneName)
    {
        foreach (string t in NonHeadNameTokens)
        {
            if (boneName.IndexOf(t, System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }
        return false;
    }

    static int RigidifyRenderer(SkinnedMeshRenderer smr, Transform head, float heightRatio)
    {
        Mesh mesh = smr.sharedMesh;
        if (mesh == null) { return 0; }
        int headBoneIndex = ResolveBoneIndex(smr, head);
        if (headBoneIndex < 0) { return 0; }

        BoneWeight[] weights = mesh.boneWeights;
        Vector3[] verts = mesh.vertices;
        // One BoneWeight per vertex is required; an unskinned mesh or a count mismatch yields 0
        // instead of indexing past either array.
        if (weights == null || verts == null || weights.Length != verts.Length || weights.Length == 0)
        {
            return 0;
        }

        Bounds b = mesh.bounds;
        Vector3 min = b.min;
        Vector3 size = b.size;
        // Ties prefer y, then z, then x. Example: size (0.5, 1.8, 0.4) with min.y 0 and
        // heightRatio 0.85 gives axis 1 and cut 1.53.
        int axis = 0;
        if (size.y >= size.x && size.y >= size.z) axis = 1;
        else if (size.z >= size.x && size.z >= size.y) axis = 2;
        // heightRatio is clamped to 0..1, so 0 selects every vertex and 1 only those on the top
        // face of the bounds.
        float cut = min[axis] + size[axis] * Mathf.Clamp01(heightRatio);

        // The other three slots keep their default zero weight, so the head bone is the only
        // influence.
        BoneWeight full = new BoneWeight();
        full.boneIndex0 = headBoneIndex;
        full.weight0 = 1f;

        int changed = 0;
        for (int v = 0; v < verts.Length; v++)
        {
            if (verts[v][axis] < cut) { continue; }
            BoneWeight cur = weights[v];
            // Vertices already bound fully to the head are not counted, so a repeated call returns
            // 0 for them.
            if (cur.boneIndex0 == headBoneIndex && cur.weight0 > 0.999f) { continue; }
            weights[v] = full;
            changed++;
        }
        // The mesh is reassigned only when at least one vertex changed.
        if (changed > 0) { mesh.boneWeights = weights; }
        return changed;
    }

    /// <summary>
    /// Compares references first, then falls back to a case-insensitive name match; -1 makes
    /// RigidifyRenderer skip this renderer.
    /// </summary>
    static int ResolveBoneIndex(SkinnedMeshRenderer smr, Transform head)
    {
        Transform[] mapped = smr.bones;
        if (mapped == null) { return -1; }
        for (int j = 0; j < mapped.Length; j++)
        {
            if (mapped[j] == head) { return j; }
        }
        // 参照が一致しない場合は名前一致にフォールバック
        for (int j = 0; j < mapped.Length; j++)
        {
            if (mapped[j] != null && string.Equals(mapped[j].name, head.name,
                System.StringComparison.OrdinalIgnoreCase))
            {
                return j;
            }
        }
        return -1;
    }
}
