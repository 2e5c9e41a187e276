/*
 * Holds the file, folder and notification helpers the demo scenes share. File opening goes through
 * StandaloneFileBrowser with no extension filter; the ExtensionFilter list is applied afterwards
 * by FilterSelectedPaths. A missing or broken native dialog library becomes an error log, a
 * RM_NativeRuntimeCheck notice and an empty result instead of an exception. Folder picking is
 * handed to RM_WindowsFolderPicker, and other helpers open a folder in Windows Explorer and warn
 * when no KTX2 or Draco decoder type is loaded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Cysharp.Threading.Tasks;
using SFB;
using UnityEngine;

/// <summary>
/// SampleHub / 各 DemoScene 共通のダイアログ / 通知ヘルパ。
/// SampleHub の実装をベースに、依存解決失敗メッセージを内蔵する。
/// </summary>
public static class RM_RuntimeUiSupport
{
    /// <summary>
    /// Runs the dialog synchronously and completes with the same array OpenFilePanel returns.
    /// </summary>
    public static async UniTask<string[]> OpenFilePanelAsync(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
    {
        return OpenFilePanel(title, directory, extensions, multiselect);
    }

    /// <summary>
    /// R-5: NativeFileBrowser はネイティブライブラリ（Assets/Plugins）が無いとプラットフォーム側で失敗する。
    /// 失敗（DllNotFound 等）はエラーログと導入通知へ集約し、空の結果を返す。
    /// </summary>
    public static string[] OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
    {
        // A directory that is blank or does not exist becomes an empty string, so the dialog opens
        // at its default location.
        string normalizedDirectory = NormalizeDirectory(directory);
        try
        {
            // The dialog is given an empty extension string, so it lists all files; extension
            // filtering happens afterwards in FilterSelectedPaths.
            string[] paths = StandaloneFileBrowser.OpenFilePanel(title, normalizedDirectory, string.Empty, multiselect);
            return FilterSelectedPaths(paths, extensions, title);
        }
        catch (Exception e) when (e is DllNotFoundException
            || e is BadImageFormatException
            || e is EntryPointNotFoundException
            || e is NotSupportedException
            || e.GetType().Name == "TargetInvocationException")
        {
            Debug.LogError($"[RuntimeMeshy] Native file dialog is not available on this platform/build: {e.Message}");
            RM_NativeRuntimeCheck.NotifyIfMissing(notifyUi: true);
            return Array.Empty<string>();
        }
    }

    /// <summary>
    /// R-5: 公式 SampleHub と同等の導入警告。KTX2 / Draco のデコーダ型が
    /// 読み込まれていなければ、それぞれ警告を出す。
    /// </summary>
    public static void LogRuntimeCodecSupport(string scope)
    {
        // Each decoder has several candidate type names, and finding any one of them counts as
        // present.
        if (!HasAnyLoadedType("KtxUnity.KtxTexture", "KtxUnity.TextureBase", "KtxUnity.BasisUniversalTexture"))
        {
            Debug.LogWarning($"[{scope}] KTX2(BasisU) decoder was not detected. KHR_texture_basisu textures may render white.");
        }

        if (!HasAnyLoadedType("Draco.DracoDecoder", "Draco.DracoMeshLoader", "GLTFast.Draco.NativeLib"))
        {
            Debug.LogWarning($"[{scope}] Draco decoder was not detected. Draco-compressed meshes may fail to load.");
        }
    }

    private static bool HasAnyLoadedType(params string[] fullTypeNames)
    {
        // Every assembly loaded in the current AppDomain is scanned, so the result depends on what
        // has been loaded when this is called.
        foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            if (assembly == null) continue;
            foreach (string fullTypeName in fullTypeNames)
            {
                if (string.IsNullOrWhiteSpace(fullTypeName)) continue;
                // Passing false for throwOnError makes a missing type return null instead of
                // throwing.
                if (assembly.GetType(fullTypeName, false) != null) return true;
            }
        }
        return false;
    }

    public static string OpenFolderPanel(string title, string directory)
    {
        string normalizedDirectory = NormalizeDirectory(directory);
        return RM_WindowsFolderPicker.Pick(title, normalizedDirectory);
    }

    /// <summary>指定フォルダを Windows エクスプローラで開く。</summary>
    public static bool RevealInFileBrowser(string directory)
    {
        if (string.IsNullOrWhiteSpace(directory))
        {
            return false;
        }
        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo();
            psi.FileName = "explorer.exe";
            // Slashes become backslashes, the trailing backslash is dropped and the path is quoted
            // so spaces stay in one argument; "C:/My Data/" becomes "C:\My Data" in quotes.
            psi.Arguments = "\"" + directory.Replace("/", "\\").TrimEnd('\\') + "\"";
            psi.UseShellExecute = true;
            // The process handle is disposed at once; Explorer is not waited on.
            using (System.Diagnostics.Process.Start(psi)) { }
            // True only means the process started, not that the folder exists.
            return true;
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[RuntimeMeshy] フォルダを開けませんでした ({directory}): {e.Message}");
            return false;
        }
    }

    private static string NormalizeDirectory(string directory)
    {
        if (!string.IsNullOrWhiteSpace(directory) && Directory.Exists(directory))
        {
            return directory;
        }

        return string.Empty;
    }

    private static string[] FilterSelectedPaths(string[] paths, ExtensionFilter[] extensions, string title)
    {
        if (paths == null || paths.Length == 0)
        {
            return Array.Empty<string>();
        }

        HashSet<string> allowedExtensions = BuildAllowedExtensions(extensions);
        // When no usable extension remains (null list, empty lists or only "*"), every non-blank
        // path is returned unfiltered.
        if (allowedExtensions.Count == 0)
        {
            return paths.Where(path => !string.IsNullOrWhiteSpace(path)).ToArray();
        }

        List<string> filteredPaths = new List<string>();
        foreach (string path in paths)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }

            // Paths without an extension are dropped once a filter is in effect.
            string extension = Path.GetExtension(path);
            if (string.IsNullOrWhiteSpace(extension))
            {
                continue;
            }

            // The comparison drops the dot and lowercases the extension; for example "Model.GLB"
            // gives ".GLB", which becomes "glb" and matches.
            if (allowedExtensions.Contains(extension.TrimStart('.').ToLowerInvariant()))
            {
                filteredPaths.Add(path);
            }
        }

        // The warning appears only when every selected path was rejected; partial matches return
        // silently.
        if (filteredPaths.Count == 0)
        {
            Debug.LogWarning($"[RuntimeMeshy] {title}: selected file extension is not supported. Allowed: {string.Join(", ", allowedExtensions)}");
        }

        return filteredPaths.ToArray();
    }

    private static HashSet<string> BuildAllowedExtensions(ExtensionFilter[] extensions)
    {
        // The set ignores case, and the entries are also lowercased when added.
        HashSet<string> allowedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (extensions == null)
        {
            return allowedExtensions;
        }

        foreach (ExtensionFilter filter in extensions)
        {
            if (filter.Extensions == null)
            {
                continue;
            }

            foreach (string extension in filter.Extensions)
            {
                // "*" is skipped, so a filter containing only "*" leaves the selection unfiltered.
                if (string.IsNullOrWhiteSpace(extension) || extension == "*")
                {
                    continue;
                }

                // Entries are normalized the same way as the selected extensions: " .FBX" becomes
                // "fbx".
                allowedExtensions.Add(extension.Trim().TrimStart('.').ToLowerInvariant());
            }
        }

        return allowedExtensions;
    }
}
