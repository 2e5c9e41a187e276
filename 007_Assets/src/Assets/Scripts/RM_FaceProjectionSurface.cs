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
/// </summary>
public static class RM_FaceProjectionSurface
{
    private const string RigStubPrefix = "DUMMY_RIG_STUB";

    private static readonly HashSet<string> LegacyNeckConnectionNames = new HashSet<string>(StringComparer.Ordinal);

    /// <summary>投影に使わない補助面のマテリアルか。</summary>
    public static bool IsAuxiliary(string materialName)
    {
        return !string.IsNullOrEmpty(materialName)
            && (materialName.StartsWith(RigStubPrefix, StringComparison.Ordinal) || LegacyNeckConnectionNames.Contains(materialName));
    }

    /// <summary>GLB の JSON から、旧形式の首の接続メッシュの名前と、そのメッシュが使うマテリアルの名前を集める。</summary>
    public static HashSet<string> FindLegacyNeckConnectionNames(JObject gltf)
    {
        var names = new HashSet<string>(StringComparer.Ordinal);
        JArray materials = gltf?["materials"] as JArray;
        foreach (JObject mesh in (gltf?["meshes"] as JArray ?? new JArray()).OfType<JObject>())
        {
            string meshName = (string)mesh["name"] ?? string.Empty;
            if (meshName.IndexOf("neck", StringComparison.OrdinalIgnoreCase) < 0
                || meshName.IndexOf("connect", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            names.Add(meshName);
            foreach (JObject primitive in (mesh["primitives"] as JArray ?? new JArray()).OfType<JObject>())
            {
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
        if (root == null || string.IsNullOrWhiteSpace(glbPath) || !File.Exists(glbPath))
        {
            return;
        }

        try
        {
            foreach (string name in FindLegacyNeckConnectionNames(ReadGlbJson(File.ReadAllBytes(glbPath))))
            {
                LegacyNeckConnectionNames.Add(name);
            }
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[FaceProjectionSurface] GLB の首の接続面を確認できませんでした: " + ex.Message);
        }
    }

    /// <summary>GLB の先頭チャンク（JSON）を読む。GLB でなければ null。</summary>
    private static JObject ReadGlbJson(byte[] glb)
    {
        if (glb.Length < 20 || BitConverter.ToUInt32(glb, 0) != 0x46546C67 || BitConverter.ToUInt32(glb, 16) != 0x4E4F534A)
        {
            return null;
        }

        int length = (int)BitConverter.ToUInt32(glb, 12);
        return JObject.Parse(Encoding.UTF8.GetString(glb, 20, Math.Min(length, glb.Length - 20)));
    }
}
