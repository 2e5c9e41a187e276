/*
 * Decides which materials and vertices of a loaded avatar are auxiliary surfaces to leave out of
 * face capture and projection. Rig stubs, context fragments and seam neck copies are recognised by
 * name prefix. Legacy neck connections depend on a static name set that MarkLegacyNeckConnections
 * rebuilds from each GLB's JSON chunk, so it must run after a GLB is loaded and before the
 * IsAuxiliary checks are relied on. The per-material tests feed BuildCaptureVertexMask, which
 * keeps only vertices used by non-auxiliary submeshes, and TryGetSplitNeckFloor, which finds the
 * highest neck-connection vertex in the face mesh's space.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;

/// <summary>
/// 顔パッチを投影する面の判定。リグ用の仮ジオメトリ（DUMMY_RIG_STUB*）や、旧形式の分割生成モデルで
/// 頭と体をつなぐ首の接続面は、投影・テクスチャ差し替えの対象から外す補助面として扱う。
/// 首の接続面は GLB のメッシュ名（neck と connect を含む）で見分け、読み込んだ GLB ごとに名前を登録する。
/// 顔の撮影・投影では、さらに生成時の参考用の断片（CONTEXT_FRAGMENT*）と、頭と体を縫い合わせた
/// 首の継ぎ目（体の肌マテリアルの写し「Neck_Connection_Skin (元の名前)」）も補助面とする。
/// </summary>
public static class RM_FaceProjectionSurface
{
    private const string RigStubPrefix = "DUMMY_RIG_STUB";
    private const string ContextFragmentPrefix = "CONTEXT_FRAGMENT";
    private const string SeamNeckConnectionPrefix = "Neck_Connection_Skin";

    /// <summary>
    /// Shared by all callers and replaced wholesale by each MarkLegacyNeckConnections call; it
    /// holds both mesh names and material names, compared case-sensitively.
    /// </summary>
    private static readonly HashSet<string> LegacyNeckConnectionNames = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>投影に使わない補助面のマテリアルか。</summary>
    public static bool IsAuxiliary(string materialName)
    {
        // Only the rig stub prefix and registered legacy names are checked on the raw string;
        // context fragments and seam copies are recognised only by the Material overload.
        return !string.IsNullOrEmpty(materialName)
            && (materialName.StartsWith(RigStubPrefix, StringComparison.Ordinal) || IsLegacyNeckConnection(materialName));
    }

    /// <summary>顔の撮影・投影に使わない補助面のマテリアルか（実行時の名前の接尾辞は除いて見る）。</summary>
    public static bool IsAuxiliary(Material material)
    {
        // The name is normalised before the string overload, so a runtime suffix on a stub or
        // legacy name still matches; IsContextFragment normalises on its own, and the seam test
        // uses the raw name because its prefix sits at the start.
        return material != null
            && (IsAuxiliary(RM_GlbTextureReplacer.NormalizeRuntimeMaterialName(material.name))
                || IsContextFragment(material.name)
                || IsSeamNeckConnection(material.name));
    }

    /// <summary>マテリアルがすべて補助面のレンダラーか。</summary>
    public static bool IsAuxiliaryOnly(SkinnedMeshRenderer renderer)
    {
        Material[] materials = renderer != null ? renderer.sharedMaterials : null;
        // A renderer whose slots are all null is not auxiliary-only, since Any needs at least one
        // material; null slots beside auxiliary ones are ignored.
        return materials != null && materials.Any(material => material != null) && materials.All(material => material == null || IsAuxiliary(material));
    }

    /// <summary>生成時の参考用に付いてくる断片（顔でも塗る対象でもない面）のマテリアル名か。</summary>
    public static bool IsContextFragment(string materialName)
    {
        return !string.IsNullOrEmpty(materialName)
            && RM_GlbTextureReplacer.NormalizeRuntimeMaterialName(materialName).StartsWith(ContextFragmentPrefix, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>登録済みの旧形式の首の接続面（メッシュ名・マテリアル名）か。</summary>
    public static bool IsLegacyNeckConnection(string name)
    {
        // Tries the raw name first, then the normalised one, so both a GLB mesh name and a
        // material name with a runtime suffix can match.
        return !string.IsNullOrEmpty(name)
            && (LegacyNeckConnectionNames.Contains(name) || LegacyNeckConnectionNames.Contains(RM_GlbTextureReplacer.NormalizeRuntimeMaterialName(name)));
    }

    /// <summary>モデルに、頭と体を縫い合わせた首の継ぎ目があるか。</summary>
    public static bool HasSeamNeckConnection(Transform root)
    {
        return root != null && root.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .Any(renderer => renderer.sharedMaterials.Any(material => material != null && IsSeamNeckConnection(material.name)));
    }

    /// <summary>
    /// 撮影に使う頂点（補助面だけが使う頂点を除く）。補助面のサブメッシュがなければ null（全頂点を使う）。
    /// </summary>
    public static bool[] BuildCaptureVertexMask(SkinnedMeshRenderer renderer)
    {
        Mesh mesh = renderer != null ? renderer.sharedMesh : null;
        Material[] materials = renderer != null ? renderer.sharedMaterials : null;
        if (mesh == null || !mesh.isReadable || materials == null)
        {
            return null;
        }

        // Submeshes beyond the material array, and materials beyond the submesh count, are
        // ignored.
        int subMeshCount = Math.Min(mesh.subMeshCount, materials.Length);
        if (!materials.Take(subMeshCount).Any(IsAuxiliary))
        {
            return null;
        }

        // Only normal submeshes set entries, so a shared vertex stays true: if submesh 0 (normal)
        // uses vertices 0-2 and submesh 1 (auxiliary) uses 2-4, the mask is true for 0, 1 and 2
        // and false for 3 and 4; unreferenced vertices stay false.
        bool[] mask = new bool[mesh.vertexCount];
        for (int subMesh = 0; subMesh < subMeshCount; subMesh++)
        {
            if (IsAuxiliary(materials[subMesh]))
            {
                continue;
            }

            foreach (int index in mesh.GetTriangles(subMesh))
            {
                mask[index] = true;
            }
        }

        return mask;
    }

    /// <summary>
    /// 分割生成モデルの首の接続面（旧形式の接続メッシュか縫い合わせた継ぎ目）の上端を、顔メッシュの
    /// bind 空間の高さで返す。この高さより下の頂点は首として顔の計測から外す。接続面がなければ false。
    /// </summary>
    public static bool TryGetSplitNeckFloor(Transform root, Transform head, Matrix4x4 meshToHead, out float y)
    {
        y = float.NegativeInfinity;
        if (root == null || head == null)
        {
            return false;
        }

        // The inverse maps head-bone space into the face mesh's bind space, so neck vertices end
        // up in the same space as the face vertices they will cut.
        Matrix4x4 headToFaceMesh = meshToHead.inverse;
        foreach (SkinnedMeshRenderer renderer in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            Mesh mesh = renderer.sharedMesh;
            Material[] materials = renderer.sharedMaterials;
            if (mesh == null || !mesh.isReadable || materials == null)
            {
                continue;
            }

            // 頭ボーンの bindpose があれば bind 空間どうしで、なければ今の姿勢のワールド経由で頭の空間へ移す。
            int headIndex = renderer.bones != null ? Array.IndexOf(renderer.bones, head) : -1;
            Matrix4x4[] bindposes = mesh.bindposes;
            // The bindpose takes mesh space straight into head space; the fallback uses the
            // current pose, so its result depends on how the avatar is posed at call time.
            Matrix4x4 toFaceMesh = headToFaceMesh * (headIndex >= 0 && bindposes != null && headIndex < bindposes.Length
                ? bindposes[headIndex]
                : head.worldToLocalMatrix * renderer.transform.localToWorldMatrix);
            Vector3[] vertices = null;
            for (int subMesh = 0; subMesh < mesh.subMeshCount && subMesh < materials.Length; subMesh++)
            {
                string name = materials[subMesh] != null ? materials[subMesh].name : null;
                if (!IsLegacyNeckConnection(name) && !IsSeamNeckConnection(name))
                {
                    continue;
                }

                // Vertices are copied from the mesh at most once per renderer, and only when a
                // neck submesh is present.
                vertices ??= mesh.vertices;
                foreach (int index in mesh.GetTriangles(subMesh))
                {
                    // The maximum is kept across every neck submesh of every renderer, so several
                    // connection surfaces yield their common top.
                    y = Mathf.Max(y, toFaceMesh.MultiplyPoint3x4(vertices[index]).y);
                }
            }
        }

        // y stays negative infinity when no neck-connection submesh contributed a triangle.
        return !float.IsNegativeInfinity(y);
    }

    private static bool IsSeamNeckConnection(string materialName)
    {
        return !string.IsNullOrEmpty(materialName) && materialName.StartsWith(SeamNeckConnectionPrefix, StringComparison.Ordinal);
    }

    /// <summary>GLB の JSON から、旧形式の首の接続メッシュの名前と、そのメッシュが使うマテリアルの名前を集める。</summary>
    public static HashSet<string> FindLegacyNeckConnectionNames(JObject gltf)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        JArray materials = gltf?["materials"] as JArray;
        foreach (JObject mesh in (gltf?["meshes"] as JArray ?? new JArray()).OfType<JObject>())
        {
            string meshName = (string)mesh["name"] ?? string.Empty;
            // Both substrings must appear, in any case and order; for example "Neck_Connector"
            // matches but "NeckBase" does not.
            if (meshName.IndexOf("neck", StringComparison.OrdinalIgnoreCase) < 0
                || meshName.IndexOf("connect", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            names.Add(meshName);
            foreach (JObject primitive in (mesh["primitives"] as JArray ?? new JArray()).OfType<JObject>())
            {
                // Primitives without a material index, or with one outside the materials array,
                // add nothing, and unnamed materials are skipped too.
                int index = (int?)primitive["material"] ?? -1;
                string materialName = materials != null && index >= 0 && index < materials.Count ? (string)materials[index]?["name"] : null;
                if (!string.IsNullOrEmpty(materialName))
                {
                    names.Add(materialName);
                }
            }
        }

        return names;
    }

    /// <summary>読み込んだ GLB の首の接続面を登録し、以後は補助面として扱う。</summary>
    public static void MarkLegacyNeckConnections(GameObject root, string glbPath)
    {
        // Cleared first, so a missing file, a failed read or a GLB without legacy neck meshes
        // leaves no names from an earlier model.
        LegacyNeckConnectionNames.Clear();
        if (root == null || string.IsNullOrWhiteSpace(glbPath) || !File.Exists(glbPath))
        {
            return;
        }

        try
        {
            // If ReadGlbJson returns null for a non-GLB file, FindLegacyNeckConnectionNames
            // returns an empty set because it tolerates a null object.
            foreach (string name in FindLegacyNeckConnectionNames(ReadGlbJson(File.ReadAllBytes(glbPath))))
            {
                LegacyNeckConnectionNames.Add(name);
            }
        }
        catch (Exception ex)
        {
            // Read or parse failures happen before any name is added, so the set stays empty and
            // only a warning is logged.
            Debug.LogWarning("[FaceProjectionSurface] GLB の首の接続面を確認できませんでした: " + ex.Message);
        }
    }

    /// <summary>GLB の先頭チャンク（JSON）を読む。GLB でなければ null。</summary>
    private static JObject ReadGlbJson(byte[] glb)
    {
        // Requires the 12-byte header plus the first chunk's 8-byte header, and checks the fixed
        // values at offsets 0 and 16 before reading further; BitConverter reads in the machine's
        // byte order.
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67 || BitConverter.ToUInt32(glb, 16) != 0x4E4F534A)
        {
            return null;
        }

        // The chunk length at offset 12 is clamped to the bytes after offset 20, so a truncated
        // file parses what is present instead of reading past the array.
        int length = (int)BitConverter.ToUInt32(glb, 12);
        return JObject.Parse(Encoding.UTF8.GetString(glb, 20, Math.Min(length, glb.Length - 20)));
    }
}
