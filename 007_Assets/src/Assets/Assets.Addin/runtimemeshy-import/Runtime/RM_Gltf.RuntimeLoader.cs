/*
 * Loads a glTF or GLB model from a local path or an http(s) URL into a new GameObject, with two
 * public entry points. The GltfAsset route works entirely through reflection. It sets the URL,
 * turns auto-load off, calls a Load overload that takes the preview material generator, and then
 * polls every frame until renderers with materials appear, an error or timeout occurs, or the
 * result stays empty. The direct route loads with a GltfImport, instantiates its main scene under
 * a fresh root, and hands the importer to an RM_GltfResourceOwner so it is disposed when that root
 * is destroyed. Except when GltfAsset is left to auto-load, materials come from
 * RuntimePreviewMaterialGenerator, which picks an unlit shader and maps base colour, texture and
 * double-sidedness onto it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using GLTFast;
using GLTFast.Materials;
using GLTFast.Schema;
using UnityEngine;
using Material = UnityEngine.Material;

/// <summary>
/// Owns the GltfImport instance that backs resources returned by glTFast's raw API.
/// </summary>
public sealed class RM_GltfResourceOwner : MonoBehaviour
{
    /// <summary>
    /// Set by LoadLocalGlbAsync only after instantiation succeeds and disposed in OnDestroy, so the
    /// imported resources live exactly as long as this component's GameObject.
    /// </summary>
    private GltfImport importer;

    public void Initialize(GltfImport value)
    {
        importer = value;
    }

    private void OnDestroy()
    {
        // The null-conditional call matters because the loader destroys roots whose owner was
        // never initialized on failure; the loader disposes that importer itself, so it is not
        // disposed twice.
        importer?.Dispose();
        importer = null;
    }
}

public static class RM_GltfRuntimeLoader
{
    /// <summary>
    /// Number of ready polls needed before a GltfAsset result is accepted; polls without a primary
    /// texture advance faster, as traced at the readiness check below.
    /// </summary>
    private const int StableReadyFrames = 5;
    /// <summary>
    /// Number of polls with IsDone and no children before GltfAsset is abandoned; the counter is
    /// never reset, so these polls need not be consecutive.
    /// </summary>
    private const int EmptyDoneAbortFrames = 60;

    private static bool _runtimeMaterialGeneratorLogged;

    /// <summary>
    /// Returns a new generator on every call, so each importer or GltfAsset load gets its own; the
    /// static flag limits the log message to the first call.
    /// </summary>
    private static IMaterialGenerator CreateRuntimeMaterialGenerator()
    {
        if (!_runtimeMaterialGeneratorLogged)
        {
            _runtimeMaterialGeneratorLogged = true;
            Debug.Log("[GltfLoader] Runtime preview material generator enabled (all platforms).");
        }
        return new RuntimePreviewMaterialGenerator();
    }

    public static GltfImport CreateGltfImport()
    {
        // MaterialGenerator はモバイルでも差し替える。ランタイムプレビュー専用 Unlit で Standard 依存を避ける。
        return new GltfImport(logger: null, materialGenerator: CreateRuntimeMaterialGenerator());
    }

    private static string BuildLocalFileUri(string path)
    {
        // GetFullPath resolves relative paths against the current directory, and AbsoluteUri
        // yields a file URI with characters such as spaces percent-escaped (a space becomes %20);
        // invalid paths throw here.
        return new Uri(Path.GetFullPath(path)).AbsoluteUri;
    }

    /// <summary>
    /// This is only a case-insensitive prefix test; the rest of the URL is not validated.
    /// </summary>
    private static bool IsHttpUrl(string value)
    {
        return value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ShouldLoadLocalFileFromBytes(string path)
    {
        // Load(byte[]) は GLTF-BUFFER の ArrayPool ParseJson が Android DllNotFound になるため未使用。
        // ローカル preview は HTTP or LoadFile と同じ manual MeshCollider 経路に揃える。
        return false;
    }

    /// <summary>
    /// Produces the root GameObject name. A URL whose path ends in /models/chair.glb and carries a
    /// query string yields chair, because AbsolutePath excludes the query. Blank results fall back
    /// to RuntimeGlb.
    /// </summary>
    private static string GetModelName(string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl))
        {
            return "RuntimeGlb";
        }

        try
        {
            if (IsHttpUrl(pathOrUrl) && Uri.TryCreate(pathOrUrl, UriKind.Absolute, out Uri httpUri))
            {
                string httpFileName = Path.GetFileNameWithoutExtension(httpUri.AbsolutePath);
                return string.IsNullOrWhiteSpace(httpFileName) ? "RuntimeGlb" : httpFileName;
            }
        }
        catch
        {
            // パース失敗時はファイル名にフォールバック
        }

        // Reached for local paths, and also for http text that Uri could not parse, in which case
        // the text after the last slash is used.
        string fileName = Path.GetFileNameWithoutExtension(pathOrUrl);
        if (!string.IsNullOrWhiteSpace(fileName))
        {
            return fileName;
        }

        return "RuntimeGlb";
    }

    /// <summary>
    /// Checks the main texture slots under URP, built-in and glTF-style names; HasProperty is
    /// tested before each GetTexture call.
    /// </summary>
    private static bool MaterialHasPrimaryTexture(Material material)
    {
        if (material == null)
        {
            return false;
        }

        if (material.HasProperty("_BaseMap") && material.GetTexture("_BaseMap") != null)
        {
            return true;
        }

        if (material.HasProperty("_MainTex") && material.GetTexture("_MainTex") != null)
        {
            return true;
        }

        if (material.HasProperty("_BaseColorTexture") && material.GetTexture("_BaseColorTexture") != null)
        {
            return true;
        }

        return false;
    }

    private static int CountRenderers(GameObject root)
    {
        // The true argument includes inactive renderers, so the count does not depend on
        // activation state during loading.
        return root == null ? 0 : root.GetComponentsInChildren<Renderer>(true).Length;
    }

    /// <summary>
    /// Returns true at the first non-null shared material; reading sharedMaterials avoids creating
    /// per-renderer material copies, which the materials property would do.
    /// </summary>
    private static bool HasAnyMaterial(GameObject root)
    {
        if (root == null)
        {
            return false;
        }

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            Material[] mats = renderer.sharedMaterials;
            if (mats == null || mats.Length == 0)
            {
                continue;
            }

            foreach (Material mat in mats)
            {
                if (mat != null)
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Walks the renderers the same way as HasAnyMaterial, but requires a bound main texture; the
    /// poll loop uses it only to decide how fast readiness counts up.
    /// </summary>
    private static bool HasAnyPrimaryTexture(GameObject root)
    {
        if (root == null)
        {
            return false;
        }

        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
            {
                continue;
            }

            Material[] mats = renderer.sharedMaterials;
            if (mats == null)
            {
                continue;
            }

            foreach (Material mat in mats)
            {
                if (MaterialHasPrimaryTexture(mat))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// GltfAsset is resolved only at runtime, so IsDone is read by reflection. A missing property,
    /// a non-bool value or false all return false, and the poll loop then never treats the load as
    /// done.
    /// </summary>
    private static bool TryGetIsDone(object component, Type componentType)
    {
        if (component == null || componentType == null)
        {
            return false;
        }

        PropertyInfo isDoneProperty = componentType.GetProperty("IsDone", BindingFlags.Public | BindingFlags.Instance);
        if (isDoneProperty == null || !isDoneProperty.CanRead)
        {
            return false;
        }

        object value = isDoneProperty.GetValue(component);
        return value is bool boolValue && boolValue;
    }

    /// <summary>
    /// Accepts any http(s) URL and any path without an extension; otherwise only .glb or .gltf in
    /// any letter case. For example, model.GLB and a bare name such as scan pass, while model.fbx
    /// fails.
    /// </summary>
    public static bool IsGltfLikePath(string pathOrUrl)
    {
        if (string.IsNullOrWhiteSpace(pathOrUrl))
        {
            return false;
        }

        if (IsHttpUrl(pathOrUrl))
        {
            return true;
        }

        string ext = Path.GetExtension(pathOrUrl);
        if (string.IsNullOrEmpty(ext))
        {
            return true;
        }

        return string.Equals(ext, ".glb", StringComparison.OrdinalIgnoreCase)
            || string.Equals(ext, ".gltf", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Tries the public LoadOnStartup property first, then a bool field named loadOnStartup of any
    /// visibility. It returns true only when a member was actually written, which tells callers
    /// whether auto-load is under their control.
    /// </summary>
    private static bool TrySetAutoLoad(object component, Type componentType, bool value)
    {
        if (component == null || componentType == null)
        {
            return false;
        }

        PropertyInfo loadOnStartupProperty = componentType.GetProperty("LoadOnStartup", BindingFlags.Public | BindingFlags.Instance);
        if (loadOnStartupProperty != null && loadOnStartupProperty.CanWrite && loadOnStartupProperty.PropertyType == typeof(bool))
        {
            try
            {
                loadOnStartupProperty.SetValue(component, value);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GltfLoader] GltfAsset.LoadOnStartup の設定に失敗: {ex.Message}");
            }
        }

        FieldInfo loadOnStartupField = componentType.GetField("loadOnStartup", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        if (loadOnStartupField != null && loadOnStartupField.FieldType == typeof(bool))
        {
            try
            {
                loadOnStartupField.SetValue(component, value);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GltfLoader] GltfAsset.loadOnStartup の設定に失敗: {ex.Message}");
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the first public instance Load with five parameters whose first is a string and
    /// whose fourth can hold the preview generator; the call site passes null for the other three.
    /// </summary>
    private static MethodInfo FindGltfAssetLoadMethod(Type componentType)
    {
        if (componentType == null)
        {
            return null;
        }

        MethodInfo[] methods = componentType.GetMethods(BindingFlags.Public | BindingFlags.Instance);
        foreach (MethodInfo method in methods)
        {
            if (!string.Equals(method.Name, "Load", StringComparison.Ordinal))
            {
                continue;
            }

            ParameterInfo[] parameters = method.GetParameters();
            if (parameters.Length != 5)
            {
                continue;
            }

            if (parameters[0].ParameterType != typeof(string))
            {
                continue;
            }

            if (!parameters[3].ParameterType.IsAssignableFrom(typeof(RuntimePreviewMaterialGenerator)))
            {
                continue;
            }

            return method;
        }

        return null;
    }

    /// <summary>
    /// Follows GltfAsset.Importer and reads its LoadingError flag, both via reflection. The result
    /// is true only when an importer exists and reports an error, so while no importer exists yet
    /// the loop keeps polling.
    /// </summary>
    private static bool TryGetLoadingError(object component, Type componentType)
    {
        if (component == null || componentType == null)
        {
            return false;
        }

        PropertyInfo importerProperty = componentType.GetProperty("Importer", BindingFlags.Public | BindingFlags.Instance);
        object importer = importerProperty != null && importerProperty.CanRead
            ? importerProperty.GetValue(component)
            : null;

        if (importer == null)
        {
            return false;
        }

        PropertyInfo loadingErrorProperty = importer.GetType().GetProperty("LoadingError", BindingFlags.Public | BindingFlags.Instance);
        return loadingErrorProperty != null
            && loadingErrorProperty.CanRead
            && loadingErrorProperty.GetValue(importer) is bool loadingError
            && loadingError;
    }

    /// <summary>
    /// ローカルGLB(またはraw URL)を GltfImport 直接APIで読み込む。
    /// GltfAsset 経路が環境差で作られない時のフォールバック。
    /// </summary>
    public static async UniTask<GameObject> LoadLocalGlbAsync(
        string glbPath,
        Transform parent,
        CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(glbPath))
        {
            Debug.LogError($"[GltfLoader] パス不正またはファイルなし: {glbPath}");
            return null;
        }
        bool isHttpUrl = IsHttpUrl(glbPath);
        // Local files must exist now; URLs are left for the importer to resolve.
        if (!isHttpUrl && !File.Exists(glbPath))
        {
            Debug.LogError($"[GltfLoader] パス不正またはファイルなし: {glbPath}");
            return null;
        }
        if (!IsGltfLikePath(glbPath))
        {
            Debug.LogError($"[GltfLoader] glTF/GLB ではないパスが渡されました: {glbPath}");
            return null;
        }

        if (ct.IsCancellationRequested)
        {
            return null;
        }

        // The importer is owned here until it is handed to the owner component; transferred
        // records that handover so that finally disposes it on every other exit.
        var import = CreateGltfImport();
        bool loaded = false;
        GameObject root = null;
        bool transferred = false;

        try
        {
            if (ShouldLoadLocalFileFromBytes(glbPath))
            {
                byte[] bytes = File.ReadAllBytes(glbPath);
                loaded = await import.Load(bytes, new Uri(BuildLocalFileUri(glbPath)), null, ct);
            }
            else
            {
                // HTTP URLs go through Load. Local files use LoadFile with their own file URI as
                // the base, so relative buffer and image references in a .gltf resolve beside the
                // file.
                loaded = isHttpUrl ? await import.Load(glbPath, null, ct) : await import.LoadFile(glbPath, new Uri(BuildLocalFileUri(glbPath)), null, ct);
            }

            // Load reports failure as false rather than by throwing; the importer is still
            // disposed in finally.
            if (!loaded)
            {
                Debug.LogError("[GltfLoader] GLBのロードに失敗しました。");
                return null;
            }

            if (ct.IsCancellationRequested)
            {
                return null;
            }
            // The root is created only after a successful load, so a failed load leaves no
            // GameObject behind; SetParent with false keeps the root's identity local transform
            // under the parent.
            root = new GameObject(GetModelName(glbPath));
            var owner = root.AddComponent<RM_GltfResourceOwner>();
            if (parent != null)
            {
                root.transform.SetParent(parent, false);
            }

            // The root == null test catches a root destroyed during the await, because Unity's ==
            // treats destroyed objects as null.
            bool instantiated = await import.InstantiateMainSceneAsync(root.transform, ct);
            if (!instantiated || ct.IsCancellationRequested || root == null)
            {
                return null;
            }

            RM_FaceProjectionSurface.MarkLegacyNeckConnections(root, glbPath);
            // Ownership passes here; from now on the importer is disposed only when root is
            // destroyed.
            owner.Initialize(import);
            transferred = true;
            return root;
        }
        catch (OperationCanceledException)
        {
            // Cancellation returns null like any other failure, and cleanup still runs in finally.
            return null;
        }
        catch (Exception ex)
        {
            Debug.LogError($"[GltfLoader] Load例外: {ex.Message}");
            return null;
        }
        finally
        {
            // On every exit without a handover, the partial root is scheduled for destruction and
            // the importer is disposed at once; the root's owner component was never initialized,
            // so its OnDestroy does not dispose the importer again.
            if (!transferred)
            {
                if (root != null)
                {
                    UnityEngine.Object.Destroy(root);
                }
                import.Dispose();
            }
        }
    }

    /// <summary>
    /// GltfAsset コンポーネント経由で読み込み、描画可能になるまで待機する。
    /// 失敗・空の結果の場合は LoadLocalGlbAsync にフォールバックする。
    /// </summary>
    public static async UniTask<GameObject> LoadLocalGlbViaGltfAssetAsync(
        string glbPath,
        Transform parent,
        CancellationToken ct,
        float timeoutSeconds = 120f)
    {
        if (string.IsNullOrWhiteSpace(glbPath))
        {
            Debug.LogError($"[GltfLoader] パス不正またはファイルなし: {glbPath}");
            return null;
        }
        bool isHttpUrl = IsHttpUrl(glbPath);
        if (!isHttpUrl && !File.Exists(glbPath))
        {
            Debug.LogError($"[GltfLoader] パス不正またはファイルなし: {glbPath}");
            return null;
        }
        if (!IsGltfLikePath(glbPath))
        {
            Debug.LogError($"[GltfLoader] glTF/GLB ではないパスが渡されました: {glbPath}");
            return null;
        }

        if (ShouldLoadLocalFileFromBytes(glbPath))
        {
            return await LoadLocalGlbAsync(glbPath, parent, ct);
        }

        string fileUrl;
        try
        {
            // GltfAsset takes a URL, so a local path is converted to a file URI; a path that
            // cannot be converted goes to the direct loader instead.
            fileUrl = isHttpUrl ? glbPath : BuildLocalFileUri(glbPath);
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[GltfLoader] file URI の生成に失敗。通常ローダにフォールバックします: {ex.Message}");
            return await LoadLocalGlbAsync(glbPath, parent, ct);
        }

        // The _GltfAsset suffix tells this root apart from the one LoadLocalGlbAsync names from
        // the same file.
        var go = new GameObject(GetModelName(glbPath) + "_GltfAsset");
        if (parent != null)
        {
            go.transform.SetParent(parent, false);
        }

        // The type is looked up by assembly-qualified name at runtime. If it is absent, the
        // temporary object is destroyed and the direct GltfImport route is used.
        Type gltfAssetType = Type.GetType("GLTFast.GltfAsset, glTFast");
        if (gltfAssetType == null)
        {
            Debug.LogWarning("[GltfLoader] GltfAsset が見つかりません（glTFastのバージョン差異）。通常ローダを使用します。");
            UnityEngine.Object.Destroy(go);
            return await LoadLocalGlbAsync(glbPath, parent, ct);
        }

        var component = go.AddComponent(gltfAssetType);
        PropertyInfo urlProperty = gltfAssetType.GetProperty("Url", BindingFlags.Public | BindingFlags.Instance);
        FieldInfo urlField = gltfAssetType.GetField("url", BindingFlags.Public | BindingFlags.Instance);

        // A writable Url property is preferred over a public url field; if neither exists, the URL
        // cannot be set and the direct loader takes over.
        if (urlProperty != null && urlProperty.CanWrite)
        {
            urlProperty.SetValue(component, fileUrl);
        }
        else if (urlField != null)
        {
            urlField.SetValue(component, fileUrl);
        }
        else
        {
            Debug.LogWarning("[GltfLoader] GltfAsset の URL 設定に失敗（プロパティ/フィールド不在）。通常ローダにフォールバック。");
            UnityEngine.Object.Destroy(go);
            return await LoadLocalGlbAsync(glbPath, parent, ct);
        }

        // Auto-load is switched off in the same frame as AddComponent, before the component's
        // Start can run, so a startup load does not run alongside the explicit Load below.
        bool autoLoadDisabled = TrySetAutoLoad(component, gltfAssetType, false);
        bool loadInvoked = false;
        // An explicit Load is tried only when auto-load was confirmed off, so two loads cannot run
        // on one component.
        MethodInfo loadMethod = autoLoadDisabled ? FindGltfAssetLoadMethod(gltfAssetType) : null;
        if (loadMethod != null)
        {
            object loadResult = null;
            try
            {
                // The arguments are the URL, two nulls, the preview generator in the fourth slot
                // matched by FindGltfAssetLoadMethod, and a final null.
                loadResult = loadMethod.Invoke(
                    component,
                    new object[] { fileUrl, null, null, CreateRuntimeMaterialGenerator(), null });
                // Set only when Invoke did not throw; a throwing overload falls through to the
                // parameterless Load attempt.
                loadInvoked = true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[GltfLoader] GltfAsset.Load(materialGenerator) 呼び出し例外: {ex.Message}");
            }

            // Awaiting the returned Task lets polling begin after the load finishes. Its
            // exceptions are swallowed because failure is detected afterwards through
            // LoadingError, IsDone and the empty-result check.
            if (loadResult is Task loadTask)
            {
                try
                {
                    await loadTask;
                }
                catch
                {
                }
            }
        }

        if (!loadInvoked)
        {
            // The parameterless Load receives no material generator from here.
            MethodInfo parameterlessLoad = autoLoadDisabled
                ? gltfAssetType.GetMethod("Load", BindingFlags.Public | BindingFlags.Instance, null, Type.EmptyTypes, null)
                : null;
            if (parameterlessLoad != null)
            {
                object loadResult = null;
                try
                {
                    loadResult = parameterlessLoad.Invoke(component, null);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[GltfLoader] GltfAsset.Load 呼び出し例外: {ex.Message}");
                }

                if (loadResult is Task loadTask)
                {
                    try
                    {
                        await loadTask;
                    }
                    catch
                    {
                    }
                }
            }
            else
            {
                // If auto-load was never turned off, it is still on; if it was turned off, it is
                // turned back on. In both cases the component loads itself, and the Yield lets a
                // frame pass before polling starts.
                if (!autoLoadDisabled || TrySetAutoLoad(component, gltfAssetType, true))
                {
                    Debug.LogWarning("[GltfLoader] GltfAsset の自動ロードにフォールバックします（マテリアル生成を差し替えられません）。");
                }
                await UniTask.Yield();
            }
        }

        // realtimeSinceStartup keeps the timeout on wall-clock time, regardless of Time.timeScale.
        float start = Time.realtimeSinceStartup;
        int readyFrames = 0;
        int emptyDoneFrames = 0;
        // Samples the hierarchy once per Update. The loop ends on cancellation, timeout, a
        // reported loading error, stable readiness, prolonged emptiness, or go being destroyed.
        while (go != null)
        {
            if (ct.IsCancellationRequested)
            {
                break;
            }
            if (Time.realtimeSinceStartup - start > timeoutSeconds)
            {
                break;
            }
            if (TryGetLoadingError(component, gltfAssetType))
            {
                Debug.LogWarning($"[GltfLoader] GltfAsset の読み込みに失敗しました: {glbPath}");
                break;
            }

            int childCount = go.transform.childCount;
            int rendererCount = CountRenderers(go);
            bool hasMaterial = HasAnyMaterial(go);
            bool hasPrimaryTexture = HasAnyPrimaryTexture(go);
            bool isDone = TryGetIsDone(component, gltfAssetType);

            // Any poll that is not ready resets readyFrames to 0. When ready polls have a texture,
            // the count goes 1, 2, 3, 4, 5 and breaks on the fifth. Without a texture, the first
            // ready poll jumps from 0 to 2, then 3, 4, 5, so four polls are enough.
            if (isDone && rendererCount > 0 && hasMaterial)
            {
                // Done后もまれに下地テクスチャ・マテリアル差し替えが遅れて反映される。
                // VTTAR の「一瞬見えて消える」を避けるため、OK確定を少し遅らせる。
                readyFrames = hasPrimaryTexture ? readyFrames + 1 : Mathf.Max(readyFrames, 1) + 1;
                if (readyFrames >= StableReadyFrames)
                {
                    break;
                }
            }
            else if (isDone && childCount > 0 && rendererCount == 0)
            {
                readyFrames = 0;
            }
            else if (isDone && childCount == 0)
            {
                readyFrames = 0;
                emptyDoneFrames += 1;
                if (emptyDoneFrames >= EmptyDoneAbortFrames)
                {
                    break;
                }
            }
            else
            {
                readyFrames = 0;
            }

            // SuppressCancellationThrow turns cancellation into a normal return, so the loop's own
            // check ends it on the next pass.
            await UniTask.Yield(PlayerLoopTiming.Update, ct).SuppressCancellationThrow();
        }

        // go is null here if it was destroyed during polling, for example together with its
        // parent.
        if (go == null)
        {
            return null;
        }

        // Any children or renderers are accepted, even after a timeout, cancellation or loading
        // error, so a partly loaded model is returned rather than discarded.
        if (CountRenderers(go) > 0 || go.transform.childCount > 0)
        {
            // GltfAsset 経路でも manual 生成と同じ名前規則で首の接続を登録する。
            RM_FaceProjectionSurface.MarkLegacyNeckConnections(go, glbPath);
            return go;
        }

        Debug.LogWarning($"[GltfLoader] GltfAsset 読み込み結果が空でした。通常ローダにフォールバックします。");
        UnityEngine.Object.Destroy(go);
        // Only an entirely empty hierarchy reaches this fallback; LoadLocalGlbAsync checks ct
        // first and returns null if it is already cancelled.
        return await LoadLocalGlbAsync(glbPath, parent, ct);
    }

    /// <summary>
    /// Builds preview materials on an unlit shader and carries over only base colour, one base
    /// texture and double-sidedness from each glTF material. Metallic, roughness, normal and
    /// occlusion data are not applied.
    /// </summary>
    private sealed class RuntimePreviewMaterialGenerator : MaterialGenerator
    {
        /// <summary>
        /// Two families of texture property IDs are cached because TrySetBaseColorTexture writes
        /// whichever naming the chosen shader exposes.
        /// </summary>
        private static readonly int BaseMapProperty = Shader.PropertyToID("_BaseMap");
        private static readonly int BaseMapScaleTransformProperty = Shader.PropertyToID("_BaseMap_ST");
        private static readonly int BaseMapRotationProperty = Shader.PropertyToID("_BaseMap_Rotation");
        private static readonly int BaseMapTexCoordProperty = Shader.PropertyToID("_BaseMap_texCoord");
        private static readonly int GltfBaseColorTextureProperty = Shader.PropertyToID("baseColorTexture");
        private static readonly int GltfBaseColorTextureScaleTransformProperty = Shader.PropertyToID("baseColorTexture_ST");
        private static readonly int GltfBaseColorTextureRotationProperty = Shader.PropertyToID("baseColorTexture_Rotation");
        private static readonly int GltfBaseColorTextureTexCoordProperty = Shader.PropertyToID("baseColorTexture_texCoord");
        private static readonly int GltfBaseColorFactorProperty = Shader.PropertyToID("baseColorFactor");
        private static readonly int RuntimeBaseColorProperty = Shader.PropertyToID("_BaseColor");
        private static readonly int RuntimeCullProperty = Shader.PropertyToID("_Cull");
        private static readonly int RuntimeCullModeProperty = Shader.PropertyToID("_CullMode");

        /// <summary>
        /// Produces plain white through ApplyColor; it can return null, because CreateMaterial does
        /// when no supported shader exists.
        /// </summary>
        protected override Material GenerateDefaultMaterial(bool pointsSupport = false)
        {
            Material material = CreateMaterial("glTF-Default-Material");
            ApplyColor(material, Color.white);
            return material;
        }

        public override Material GenerateMaterial(
            GLTFast.Schema.MaterialBase gltfMaterial,
            IGltfReadable gltf,
            bool pointsSupport = false)
        {
            Material material = CreateMaterial(
                string.IsNullOrWhiteSpace(gltfMaterial?.name)
                    ? "RuntimePreviewGltfMaterial"
                    : gltfMaterial.name);
            // A null material means no supported shader was found; it is returned as is, so this
            // generator can hand back null.
            if (material == null || gltfMaterial == null)
            {
                return material;
            }

            Color baseColor = Color.white;
            bool hasBaseColorTexture = false;

            // When the spec-gloss extension is present, its diffuse colour and texture take
            // precedence and metallic-roughness data is ignored.
            PbrSpecularGlossiness specGloss =
                gltfMaterial.Extensions?.KHR_materials_pbrSpecularGlossiness;
            if (specGloss != null)
            {
                baseColor = specGloss.DiffuseColor;
                hasBaseColorTexture = TrySetBaseColorTexture(specGloss.diffuseTexture, material, gltf);
            }

            PbrMetallicRoughnessBase pbrMetRough = gltfMaterial.PbrMetallicRoughness;
            if (pbrMetRough != null && specGloss == null)
            {
                baseColor = pbrMetRough.BaseColor;
                hasBaseColorTexture = TrySetBaseColorTexture(pbrMetRough.BaseColorTexture, material, gltf);
            }

            // The emissive texture is a last resort for the base map, so a model that carries only
            // an emissive texture still shows it.
            if (!hasBaseColorTexture && gltfMaterial.EmissiveTexture != null)
            {
                hasBaseColorTexture = TrySetBaseColorTexture(gltfMaterial.EmissiveTexture, material, gltf);
            }

            // Color.gamma converts the glTF factor, which is linear, into gamma space, so 0.5
            // becomes about 0.735. Alpha is forced to 1, which drops glTF transparency.
            Color linearColor = baseColor.gamma;
            linearColor.a = 1f;
            ApplyColor(material, linearColor);

            // Setting both cull property names to 0 (CullMode.Off) draws back faces under
            // whichever name the shader exposes.
            if (gltfMaterial.doubleSided)
            {
                SetFloatIfPresent(material, RuntimeCullProperty, 0f);
                SetFloatIfPresent(material, RuntimeCullModeProperty, 0f);
            }

            // Queue 2000 is Unity's Geometry queue, so previews draw as opaque regardless of the
            // glTF alpha mode.
            material.renderQueue = 2000;
            return material;
        }

        private static Material CreateMaterial(string materialName)
        {
            // Tries a shader from Resources, then one found by name, then three common unlit
            // shaders. Each candidate must be supported on the current device, and null is
            // returned only if none qualifies.
            Shader shader = Resources.Load<Shader>("RM_RuntimePreviewUnlit");
            if (shader == null || !shader.isSupported)
            {
                shader = Shader.Find("Origin/RuntimePreviewUnlit");
            }
            if (shader == null || !shader.isSupported)
            {
                shader = FindSupportedShader(
                    "glTF/Unlit",
                    "Universal Render Pipeline/Unlit",
                    "Unlit/Texture");
            }
            if (shader == null || !shader.isSupported)
            {
                return null;
            }

            return new Material(shader)
            {
                name = materialName,
                renderQueue = 2000
            };
        }

        /// <summary>
        /// The returned bool is passed through unchanged from the base class TrySetTexture; callers
        /// use it to decide whether to try the emissive texture.
        /// </summary>
        private bool TrySetBaseColorTexture(GLTFast.Schema.TextureInfoBase textureInfo, Material material, IGltfReadable gltf)
        {
            if (material == null)
            {
                return false;
            }

            // Prefer GLTFast Unlit property names; fallback to URP Lit names.
            if (material.HasProperty(GltfBaseColorTextureProperty))
            {
                return TrySetTexture(
                    textureInfo,
                    material,
                    gltf,
                    GltfBaseColorTextureProperty,
                    GltfBaseColorTextureScaleTransformProperty,
                    GltfBaseColorTextureRotationProperty,
                    GltfBaseColorTextureTexCoordProperty);
            }

            return TrySetTexture(
                textureInfo,
                material,
                gltf,
                BaseMapProperty,
                BaseMapScaleTransformProperty,
                BaseMapRotationProperty,
                BaseMapTexCoordProperty);
        }

        private static Shader FindSupportedShader(params string[] shaderNames)
        {
            if (shaderNames == null)
            {
                return null;
            }

            foreach (string shaderName in shaderNames)
            {
                if (string.IsNullOrWhiteSpace(shaderName))
                {
                    continue;
                }

                Shader shader = Shader.Find(shaderName);
                if (shader != null && shader.isSupported)
                {
                    return shader;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the colour to every known colour property the shader has, so the same call works
        /// across glTF-style, URP and built-in unlit shaders.
        /// </summary>
        private static void ApplyColor(Material material, Color color)
        {
            if (material == null)
            {
                return;
            }

            if (material.HasProperty(GltfBaseColorFactorProperty))
            {
                material.SetColor(GltfBaseColorFactorProperty, color);
            }
            if (material.HasProperty(RuntimeBaseColorProperty))
            {
                material.SetColor(RuntimeBaseColorProperty, color);
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
        }

        private static void SetFloatIfPresent(Material material, int property, float value)
        {
            if (material != null && material.HasProperty(property))
            {
                material.SetFloat(property, value);
            }
        }
    }
}
