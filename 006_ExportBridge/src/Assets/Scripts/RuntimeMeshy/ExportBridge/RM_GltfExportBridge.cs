/*
 * Saves a GameObject tree as a binary glTF file with glTFast, keeping the export calls in one
 * helper. It builds the exporter, adds the root as one scene, creates the output folder and awaits
 * the save.
 */
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using GLTFast.Export;

namespace RuntimeMeshy.ExportBridge
{
    /// <summary>
    /// glTFast.Export を 1 箇所にカプセル化したヘルパー。
    /// 他スクリプトから glTFast.Export.* を直接参照しない。
    /// </summary>
    public static class RM_GltfExportBridge
    {
        /// <summary>GameObject ツリーを GLB ファイルとして保存する。</summary>
        public static async Task<bool> SaveGlbAsync(GameObject root, string outPath)
        {
            var settings = new ExportSettings { Format = GltfFormat.Binary };
            // Setting this to false also exports inactive objects under the root.
            var goSettings = new GameObjectExportSettings { OnlyActiveInHierarchy = false };
            var export = new GameObjectExport(settings, goSettings);
            // A null root logs an error and returns false before anything is added or written.
            if (root == null)
            {
                Debug.LogError("[ExportBridge] root が null です");
                return false;
            }
            export.AddScene(new[] { root });
            var dir = Path.GetDirectoryName(outPath);
            // A bare file name has an empty directory part, so no folder is created then.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            // The awaited bool is the save result, and the exporter is disposed afterwards.
            return await export.SaveToFileAndDispose(outPath);
        }
    }
}
