/*
 * Loads FBX files at runtime through TriLib, which is reached only by reflection, so nothing here
 * references TriLib types at compile time. The three public loaders share one path: check the
 * file, look up the TriLib AssetLoader type, yield once, create a wrapper GameObject, then build
 * and configure a loader options object. They then call LoadModelFromFileNoThread through an
 * invoker that fills each parameter by type and name, and post-process what TriLib built under the
 * wrapper. The appearance and rig loaders return a root GameObject, the animation loader returns
 * clips (optionally retargeted onto another hierarchy), and any failure is logged, reported to
 * telemetry and turned into null or an empty array. The rig path also validates the Animator,
 * disables animators, resets bones to rest pose and strips placeholder geometry marked by material
 * name or lying below a height cut.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using UnityEngine;

public static class RM_RuntimeFbxLoader
{
    /// <summary>
    /// Fully qualified TriLib type names, resolved by scanning loaded assemblies; if a name does
    /// not match, the lookups return null and the loaders give up.
    /// </summary>
    private const string TriLibAssetLoaderTypeName = "TriLibCore.AssetLoader";
    private const string TriLibAssetLoaderOptionsTypeName = "TriLibCore.AssetLoaderOptions";
    private const string TriLibAssetLoaderContextTypeName = "TriLibCore.AssetLoaderContext";
    /// <summary>
    /// Default prefix of material names that mark placeholder geometry; it is matched with
    /// StartsWith, so numbered duplicates such as "DUMMY_RIG_STUB.1" also count.
    /// </summary>
    public const string RigStubMaterialName = "DUMMY_RIG_STUB";
    /// <summary>
    /// Each read rescans every loaded assembly, so cache the result rather than polling it every
    /// frame.
    /// </summary>
    public static bool IsAvailable => FindType(TriLibAssetLoaderTypeName) != null;

    /// <summary>拡張子が .fbx か（見た目モデル用。Humanoid Rig より先にこちらで判定する）。</summary>
    public static bool IsFbxPath(string path)
    {
        // Null or whitespace gives false; the extension comparison ignores case, so "Car.FBX" is
        // accepted.
        return !string.IsNullOrWhiteSpace(path) &&
               string.Equals(Path.GetExtension(path), ".fbx", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Appearance-only load, with animations off and materials and textures on. Returns the model
    /// root, or null for a missing file, missing TriLib, cancellation or a load error.
    /// </summary>
    public static async UniTask<GameObject> LoadModelAsync(string modelPath, Transform parent, System.Threading.CancellationToken ct)
    {
        // The path is checked before any GameObject exists, so a bad path leaves nothing in the
        // scene.
        if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
        {
            Debug.LogWarning($"[RuntimeFbxLoader] モデルファイルが見つかりません: {modelPath}");
            return null;
        }

        var assetLoaderType = FindType(TriLibAssetLoaderTypeName);
        if (assetLoaderType == null)
        {
            Debug.LogWarning("[RuntimeFbxLoader] TriLib 2 が見つかりません。");
            return null;
        }

        // The TriLib load below runs synchronously on this thread, so cancellation is observed
        // only around this yield; once loading starts it runs to completion.
        await UniTask.Yield(PlayerLoopTiming.Initialization, ct);
        if (ct.IsCancellationRequested)
            return null;

        // The wrapper is passed to TriLib as the parent of whatever it builds and is destroyed on
        // failure. For example, "Car.fbx" gives "Car_RuntimeModel".
        var wrapper = new GameObject(Path.GetFileNameWithoutExtension(modelPath) + "_RuntimeModel");
        if (parent != null)
            wrapper.transform.SetParent(parent, false);

        try
        {
            var options = CreateTriLibOptions(assetLoaderType);
            ConfigureTriLibVisualOptions(options);
            // TriLib errors delivered through the error callback are rethrown inside this call, so
            // they land in the catch below like any other exception.
            var context = InvokeTriLibLoadModelFromFileNoThread(assetLoaderType, modelPath, wrapper, options);
            // The root is chosen in order: a GameObject member of the loader context, then the
            // wrapper's first child, then the wrapper itself.
            var root = ExtractTriLibRootGameObject(context);
            if (root == null && wrapper.transform.childCount > 0)
                root = wrapper.transform.GetChild(0).gameObject;
            if (root == null)
                root = wrapper;
            // When the root is a child of the wrapper, this moves it directly under the caller's
            // parent. The wrapper stays where it was.
            EnsureParent(root, parent);
            Debug.Log($"[RuntimeFbxLoader] TriLib model loaded: {Path.GetFileName(modelPath)}");
            return root;
        }
        catch (Exception ex)
        {
            // TriLib 未導入・権限不足など。呼び出し側がプレースホルダーにフォールバックできるよう null を返す
            Debug.LogWarning($"[RuntimeFbxLoader] TriLib モデル読み込みに失敗: {DescribeFailure(ex)}");
            ReportLoadFailure("appearance", modelPath, ex);
            // Destroying the wrapper also removes any partly built children. Unity defers Destroy
            // until the end of the frame.
            if (wrapper != null) UnityEngine.Object.Destroy(wrapper);
            return null;
        }
    }


    /// <summary>
    /// Rig load that converts the skeleton to a Humanoid avatar. A rigStubCutPlaneFraction strictly
    /// between 0 and 1 also trims triangles below that height; 0 leaves geometry uncut.
    /// </summary>
    public static async UniTask<GameObject> LoadHumanoidFbxAsync(string fbxPath, Transform parent, System.Threading.CancellationToken ct, float rigStubCutPlaneFraction = 0f)
    {
        if (string.IsNullOrWhiteSpace(fbxPath) || !File.Exists(fbxPath))
        {
            Debug.LogWarning($"[RuntimeFbxLoader] FBX が見つかりません: {fbxPath}");
            return null;
        }

        // TriLib 2 がインストールされているかチェック
        var assetLoaderType = FindType(TriLibAssetLoaderTypeName);
        if (assetLoaderType == null)
        {
            Debug.LogWarning("[RuntimeFbxLoader] TriLib 2 が見つかりません。Asset Store から TriLib 2 を import してください。");
            return null;
        }

        await UniTask.Yield(PlayerLoopTiming.Initialization, ct);
        if (ct.IsCancellationRequested)
            return null;

        var wrapper = new GameObject(Path.GetFileNameWithoutExtension(fbxPath) + "_RuntimeFbx");
        if (parent != null)
            wrapper.transform.SetParent(parent, false);

        try
        {
            // TriLib でロード（リグを Humanoid アバターへ変換）
            var options = CreateTriLibOptions(assetLoaderType);
            ConfigureTriLibHumanoidOptions(options);

            // LoadModelFromFileNoThread を呼び出し
            var context = InvokeTriLibLoadModelFromFileNoThread(assetLoaderType, fbxPath, wrapper, options);
            var root = ExtractTriLibRootGameObject(context);
            if (root == null && wrapper.transform.childCount > 0)
                root = wrapper.transform.GetChild(0).gameObject;
            if (root == null)
                root = wrapper;

            // メッシュが実際にあるか確認
            var meshCount = root.GetComponentsInChildren<Renderer>(true).Length;
            if (meshCount == 0)
                throw new InvalidOperationException("FBX からメッシュを読み込めませんでした。");

            EnsureParent(root, parent);
            // EnsureHumanoidAnimator only logs when no valid human avatar exists, so the load
            // still succeeds without one.
            EnsureHumanoidAnimator(root);
            // Animators lose their controller and are disabled before bones are reset, so no
            // Animator keeps driving the bones after RestoreBindPose.
            DisableAnimators(root);
            RestoreBindPose(root);
            // Runs with the default material prefix as well as the cut fraction, so stub-named
            // submeshes are removed even when the fraction is 0.
            StripRigStubGeometry(root, rigStubCutPlaneFraction);
            // 切断面ありなら頭部グロー（リムライト）コンポーネントを付ける
            if (rigStubCutPlaneFraction > 0f && root.GetComponent<RM_BustRimLightMarker>() == null)
                root.AddComponent<RM_BustRimLightMarker>();
            return root;
        }
        catch (Exception ex)
        {
            // TriLib 読み込み失敗時のフォールバック
            Debug.LogWarning($"[RuntimeFbxLoader] TriLib FBX 読み込みに失敗: {DescribeFailure(ex)}");
            ReportLoadFailure("rig", fbxPath, ex);

            if (wrapper != null)
                UnityEngine.Object.Destroy(wrapper);
            return null;
        }
    }

    /// <summary>失敗の種類・拡張子・FBX作者・サイズを Error に送る。path は拡張子のみが乗る（絶対パスは出さない）</summary>
    private static void ReportLoadFailure(string kind, string path, Exception e)
    {
        // The size lookup is guarded so that an unreadable or vanished file reports 0 bytes
        // instead of throwing out of the error path.
        var bytes = 0L;
        try { bytes = File.Exists(path) ? new FileInfo(path).Length : 0; } catch (Exception) { }
        // Only the kind, the extension, the embedded creator string and the size are sent, never
        // the path. The creator is read only for .fbx paths.
        RM_Telemetry.TrackError("app.model.fbx_load_failed", "MODEL_LOAD", DescribeFailure(e), ("kind", kind), ("ext", Path.GetExtension(path) ?? string.Empty), ("creator", IsFbxPath(path) ? ReadFbxCreator(path) : string.Empty), ("bytes", bytes));
    }

    /// <summary>
    /// Reflection Invoke wraps exceptions in TargetInvocationException. This peels every such layer
    /// and stops at the first other exception, so the message is the loader's own.
    /// </summary>
    private static string DescribeFailure(Exception e)
    {
        while (e is System.Reflection.TargetInvocationException && e.InnerException != null)
            e = e.InnerException;
        return e.Message;
    }

    /// <summary>
    /// Scans the first 1024 bytes for the ASCII key "Creator" followed by an 'S' type byte, a
    /// 4-byte length and the string bytes, the property record layout of binary FBX. Returns empty
    /// when the key is absent or on any IO error.
    /// </summary>
    private static string ReadFbxCreator(string path)
    {
        try
        {
            var head = new byte[1024];
            int n;
            using (var s = File.OpenRead(path)) n = s.Read(head, 0, head.Length);
            var key = System.Text.Encoding.ASCII.GetBytes("Creator");
            // The bound keeps the key, the type byte and the four length bytes inside the bytes
            // read: i + 7 + 5 <= n. With n = 1024, the last tried i is 1012.
            for (int i = 0; i + key.Length + 5 <= n; i++)
            {
                int j = 0;
                while (j < key.Length && head[i + j] == key[j]) j++;
                int p = i + key.Length;
                if (j >= key.Length && head[p] == (byte)'S')
                {
                    // BitConverter reads the length in the platform's byte order.
                    int len = System.BitConverter.ToInt32(head, p + 1);
                    // The length is capped at 80 bytes and at the bytes left in the buffer. For
                    // example, len 200, p 100 and n 1024 give min(200, min(80, 919)) = 80. A zero
                    // or negative length yields an empty string.
                    int use = Math.Min(len, Math.Min(80, n - (p + 5)));
                    return use > 0 ? System.Text.Encoding.UTF8.GetString(head, p + 5, use) : string.Empty;
                }
            }
        }
        catch (Exception) { }
        return string.Empty;
    }
    /// <summary>
    /// Tries three member names in order, and for each one a public property first, then a public
    /// field. It returns at the first member typed as GameObject even when its value is null, and
    /// the callers then fall back to the wrapper's children.
    /// </summary>
    private static GameObject ExtractTriLibRootGameObject(object context)
    {
        if (context == null)
            return null;

        var contextType = context.GetType();
        foreach (var memberName in new[] { "RootGameObject", "WrapperGameObject", "RootModel" })
        {
            var property = contextType.GetProperty(memberName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (property != null && typeof(GameObject).IsAssignableFrom(property.PropertyType))
                return property.GetValue(context) as GameObject;

            var field = contextType.GetField(memberName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
            if (field != null && typeof(GameObject).IsAssignableFrom(field.FieldType))
                return field.GetValue(context) as GameObject;
        }

        return null;
    }
    /// <summary>動作専用FBX（TripoのRetargeting Animations等）からLegacyアニメーションクリップを読み込む</summary>
    public static async UniTask<AnimationClip[]> LoadAnimationClipsAsync(string modelPath, System.Threading.CancellationToken ct, GameObject targetRoot = null, bool preserveHumanoidPose = false, float motionAmplitude = 1f)
    {
        if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
        {
            Debug.LogWarning($"[RuntimeFbxLoader] アニメーションファイルが見つかりません: {modelPath}");
            return Array.Empty<AnimationClip>();
        }

        var assetLoaderType = FindType(TriLibAssetLoaderTypeName);
        if (assetLoaderType == null)
        {
            Debug.LogWarning("[RuntimeFbxLoader] TriLib 2 が見つかりません。アニメーションクリップは読み込めません。");
            return Array.Empty<AnimationClip>();
        }

        // Outside play mode the yield uses Task.Yield, which does not take ct; cancellation is
        // then seen only by the check that follows.
        if (Application.isPlaying)
            await UniTask.Yield(PlayerLoopTiming.Initialization, ct);
        else
            await Task.Yield();
        if (ct.IsCancellationRequested)
            return Array.Empty<AnimationClip>();

        // This wrapper is never parented and is destroyed in the finally, on success as well as on
        // failure.
        var wrapper = new GameObject(Path.GetFileNameWithoutExtension(modelPath) + "_RuntimeAnimation");
        try
        {
            var options = CreateTriLibOptions(assetLoaderType);
            ConfigureTriLibAnimationOptions(options);
            InvokeTriLibLoadModelFromFileNoThread(assetLoaderType, modelPath, wrapper, options);

            // Clips are collected before the wrapper is destroyed. Destroying a GameObject does
            // not destroy the AnimationClip objects it referenced.
            var clips = ExtractLegacyAnimationClips(wrapper);
            if (targetRoot != null)
            {
                var retargetedClips = new List<AnimationClip>();
                try
                {
                    foreach (var clip in clips)
                    {
                        // Finds the Animation component whose states hold this clip, so the
                        // retargeter knows the source hierarchy; it is null when no component
                        // holds the clip.
                        var source = wrapper
                            .GetComponentsInChildren<Animation>(true)
                            .FirstOrDefault(a => a.Cast<AnimationState>().Any(state => state.clip == clip));
                        // preserveHumanoidPose selects the humanoid retarget, which scales motion
                        // by motionAmplitude. Otherwise the clip is rebound onto targetRoot's
                        // transforms.
                        retargetedClips.Add(preserveHumanoidPose
                            ? RM_IdleHumanoidBinding.Retarget(clip, source, wrapper, targetRoot, motionAmplitude)
                            : RM_IdleBoneBinding.Rebind(clip, source, targetRoot.transform));
                    }
                }
                catch
                {
                    // Copies already made are destroyed before rethrowing, so a partial retarget
                    // leaks no clips. The outer catch then returns an empty array.
                    foreach (var clip in retargetedClips)
                        RM_IdleBoneBinding.DestroyClip(clip);
                    throw;
                }
                finally
                {
                    // The originals are destroyed whether or not retargeting succeeded, because
                    // only the rebuilt copies are ever returned.
                    foreach (var clip in clips)
                        RM_IdleBoneBinding.DestroyClip(clip);
                }

                clips = retargetedClips.ToArray();
            }

            var fileName = Path.GetFileNameWithoutExtension(modelPath);
            // Unnamed clips take the file name, so "Walk.fbx" gives "Walk". Several unnamed clips
            // all end up with the same name.
            foreach (var clip in clips)
            {
                if (clip != null && string.IsNullOrEmpty(clip.name))
                    clip.name = fileName;
            }

            Debug.Log($"[RuntimeFbxLoader] TriLib animation clips loaded: {Path.GetFileName(modelPath)} clips={clips.Length}");
            return clips;
        }
        catch (Exception ex)
        {
            Debug.LogWarning($"[RuntimeFbxLoader] TriLib アニメーション読み込みに失敗: {DescribeFailure(ex)}");
            ReportLoadFailure("animation", modelPath, ex);
            return Array.Empty<AnimationClip>();
        }
        finally
        {
            if (wrapper != null)
            {
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(wrapper);
                else
                    UnityEngine.Object.DestroyImmediate(wrapper);
            }
        }
    }

    /// <summary>
    /// Uses the first static method named CreateDefaultLoaderOptions found by reflection and fills
    /// its parameters from their names and defaults. If that method is absent or returns null, a
    /// ScriptableObject of the options type is created instead; null is returned when neither
    /// exists.
    /// </summary>
    private static object CreateTriLibOptions(Type assetLoaderType)
    {
        var ctorLike = assetLoaderType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .FirstOrDefault(info => info.Name == "CreateDefaultLoaderOptions");
        if (ctorLike != null)
        {
            var infos = ctorLike.GetParameters().Select(parameter =>
            {
                // Bool parameters named like "warning" or "supress"/"suppress" are forced to true.
                // Both spellings are matched.
                if (parameter.ParameterType == typeof(bool) && parameter.Name != null && parameter.Name.IndexOf("warning", StringComparison.OrdinalIgnoreCase) >= 0)
                    return (object)true;
                if (parameter.ParameterType == typeof(bool) && parameter.Name != null && (parameter.Name.IndexOf("supress", StringComparison.OrdinalIgnoreCase) >= 0 || parameter.Name.IndexOf("suppress", StringComparison.OrdinalIgnoreCase) >= 0))
                    return (object)true;

                // Other parameters take their declared default, or else default(T): 0 or false for
                // value types and null for references.
                return parameter.HasDefaultValue ? parameter.DefaultValue : GetDefaultValue(parameter.ParameterType);
            }).ToArray();

            var result = ctorLike.Invoke(null, infos);
            if (result != null)
                return result;
        }

        var optionsType = FindType(TriLibAssetLoaderOptionsTypeName);
        return optionsType != null ? ScriptableObject.CreateInstance(optionsType) : null;
    }

    /// <summary>
    /// Applies the visual settings first and then overrides AnimationType (None becomes Humanoid)
    /// and ImportAnimations (false becomes true), so this order must stay. Every setter silently
    /// skips names that do not exist or have another type.
    /// </summary>
    private static void ConfigureTriLibHumanoidOptions(object options)
    {
        if (options == null)
            return;

        ConfigureTriLibVisualOptions(options);

        var optionsType = options.GetType();
        SetBoolMember(options, optionsType, "ReadEnabled", true);
        SetEnumMember(options, optionsType, "AnimationType", "Humanoid");
        SetEnumMember(options, optionsType, "AvatarDefinition", "CreateFromThisModel");
        SetEnumMember(options, optionsType, "HumanoidAvatarDefinition", "CreateFromThisModel");
        SetBoolMember(options, optionsType, "ImportAnimations", true);

        // Without a mapper type the options keep no avatar mapper, and the avatar check after
        // loading will only warn.
        var mapperType = FindHumanoidAvatarMapperType();
        if (mapperType == null)
            return;

        var mapper = LoadTriLibHumanoidAvatarMapper(mapperType);
        if (mapper == null)
        {
            // An empty mapper keeps the option populated, but it has no bone mappings.
            mapper = ScriptableObject.CreateInstance(mapperType);
            Debug.LogWarning("[RuntimeFbxLoader] TriLib の HumanoidAvatarMapper アセットが見つからないため、空の mapper を作成しました。Avatar 生成に失敗する可能性があります。");
        }

        // Both candidate member names are set; only one that exists and accepts the mapper's type
        // takes the value.
        SetObjectMember(options, optionsType, "HumanoidAvatarMapper", mapper);
        SetObjectMember(options, optionsType, "AvatarMapper", mapper);
    }

    /// <summary>
    /// Materials and textures are imported with animations off, and textures are loaded at once and
    /// treated as sRGB.
    /// </summary>
    private static void ConfigureTriLibVisualOptions(object options)
    {
        if (options == null)
            return;

        var optionsType = options.GetType();
        SetEnumMember(options, optionsType, "AnimationType", "None");
        SetBoolMember(options, optionsType, "ImportAnimations", false);
        SetBoolMember(options, optionsType, "ImportMaterials", true);
        SetBoolMember(options, optionsType, "ImportTextures", true);
        SetBoolMember(options, optionsType, "LoadTexturesAtOnce", true);
        SetBoolMember(options, optionsType, "LoadTexturesAsSRGB", true);
    }

    /// <summary>
    /// Legacy animation puts the clips on an Animation component, which is what
    /// ExtractLegacyAnimationClips reads. Meshes, materials and textures are skipped because only
    /// motion is needed.
    /// </summary>
    private static void ConfigureTriLibAnimationOptions(object options)
    {
        if (options == null)
            return;

        var optionsType = options.GetType();
        SetEnumMember(options, optionsType, "AnimationType", "Legacy");
        SetBoolMember(options, optionsType, "ImportMeshes", false);
        SetBoolMember(options, optionsType, "ImportMaterials", false);
        SetBoolMember(options, optionsType, "ImportTextures", false);
    }

    /// <summary>
    /// Overloads are tried from fewest parameters to most, and the first one whose every parameter
    /// can be filled is invoked. If none qualifies, MissingMethodException is thrown.
    /// </summary>
    private static object InvokeTriLibLoadModelFromFileNoThread(Type assetLoaderType, string modelPath, GameObject wrapper, object options)
    {
        var errors = new TriLibErrorSink();
        var methods = assetLoaderType.GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
            .Where(info => info.Name == "LoadModelFromFileNoThread")
            .OrderBy(info => info.GetParameters().Length)
            .ToArray();

        foreach (var method in methods)
        {
            var parameters = method.GetParameters();
            var arguments = new object[parameters.Length];
            var canInvoke = true;

            for (var i = 0; i < parameters.Length; i++)
            {
                var parameter = parameters[i];
                var parameterType = parameter.ParameterType;
                var parameterName = parameter.Name ?? string.Empty;

                // Only a string in the first position is taken as the file path.
                if (i == 0 && parameterType == typeof(string))
                {
                    arguments[i] = modelPath;
                    continue;
                }

                if (typeof(Delegate).IsAssignableFrom(parameterType))
                {
                    // Only delegates whose parameter name contains "error" get the sink's handler,
                    // and others get null. The handler itself is null when the delegate signature
                    // cannot bind to Capture.
                    arguments[i] = parameterName.IndexOf("error", StringComparison.OrdinalIgnoreCase) >= 0 ? errors.CreateHandler(parameterType) : null;
                    continue;
                }

                if (parameterType == typeof(GameObject))
                {
                    arguments[i] = wrapper;
                    continue;
                }

                // Options are matched by type compatibility, which covers both the factory result
                // and the CreateInstance fallback.
                if (options != null && parameterType.IsInstanceOfType(options))
                {
                    arguments[i] = options;
                    continue;
                }

                if (parameterType == typeof(string) && parameterName.IndexOf("extension", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Receives the extension with its dot, for example ".fbx".
                    arguments[i] = Path.GetExtension(modelPath);
                    continue;
                }

                if (parameter.HasDefaultValue)
                {
                    arguments[i] = parameter.DefaultValue;
                    continue;
                }

                if (parameterType == typeof(bool))
                {
                    arguments[i] = false;
                    continue;
                }

                if (!parameterType.IsValueType)
                {
                    arguments[i] = null;
                    continue;
                }

                // A value-type parameter that is not bool and has no default cannot be filled, so
                // this overload is skipped.
                canInvoke = false;
                break;
            }

            if (!canInvoke)
                continue;

            // Exceptions thrown by the loader arrive wrapped in TargetInvocationException, which
            // DescribeFailure unwraps.
            var context = method.Invoke(null, arguments);
            // Errors reported through the callback during the call surface here as an exception.
            errors.ThrowIfFailed();
            return context;
        }

        throw new MissingMethodException("TriLibCore.AssetLoader.LoadModelFromFileNoThread");
    }

    /// <summary>
    /// Reads only the first Animation component in the hierarchy, inactive ones included. A clip
    /// referenced by several states is kept once.
    /// </summary>
    private static AnimationClip[] ExtractLegacyAnimationClips(GameObject wrapper)
    {
        if (wrapper == null)
            return Array.Empty<AnimationClip>();

        var animation = wrapper.GetComponentInChildren<Animation>(true);
        if (animation == null)
            return Array.Empty<AnimationClip>();

        var clips = new List<AnimationClip>();
        foreach (AnimationState state in animation)
        {
            if (state != null && state.clip != null && !clips.Contains(state.clip))
                clips.Add(state.clip);
        }

        return clips.ToArray();
    }

    /// <summary>
    /// 生成 FBX に混入する仮ジオメトリを除去する。仮ジオメトリはマテリアル名「DUMMY_RIG_STUB*」
    /// (TriLib で .1./.2. が付く) で特定し、サブメッシュ単位で削る。レンダラーの全サブメッシュが
    /// 仮ジオメトリならレンダラーごと非表示にし、メッシュが読めない場合はマテリアルを不可視に差し替える。
    /// cutPlaneFraction が 0〜1 の間なら、その高さより下の三角形を座標で切り落とす。
    /// 戻り値は除去したサブメッシュ/三角形の総数。
    /// </summary>
    public static int StripRigStubGeometry(GameObject root, float cutPlaneFraction = 0f, string materialName = RigStubMaterialName)
    {
        // Returns the combined count from both passes: triangles removed by the height cut, plus
        // submeshes cleared or hidden by material.
        if (root == null) return 0;
        int stripped = 0;

        // 座標ベースの切断: 床から頭頂までの全高を基準に、床から fraction の高さで水平に切る
        if (cutPlaneFraction > 0f && cutPlaneFraction < 1f)
        {
            // The height cut runs before the material pass, so it measures the mesh with its stub
            // submeshes still present.
            stripped += StripBelowCutPlane(root, cutPlaneFraction);
        }

        // An empty prefix skips the material pass and returns only the height-cut count.
        if (string.IsNullOrEmpty(materialName)) return stripped;
        foreach (var renderer in root.GetComponentsInChildren<Renderer>(true))
        {
            var materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0) continue;
            var stubIndices = new List<int>();
            for (int i = 0; i < materials.Length; i++)
            {
                if (materials[i] != null && IsRigStubMaterialName(materials[i].name, materialName))
                    stubIndices.Add(i);
            }
            if (stubIndices.Count == 0) continue;

            var skinned = renderer as SkinnedMeshRenderer;
            var mesh = skinned != null ? skinned.sharedMesh : renderer.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;

            // The whole renderer is hidden when every material slot is a stub or the stub count
            // equals the submesh count. With 3 slots and stubs at {0, 2}, neither holds, so the
            // submeshes are cleared individually. SetActive(false) hides the renderer's children
            // as well.
            if (stubIndices.Count == materials.Length || stubIndices.Count == mesh.subMeshCount)
            {
                // レンダラー全体が仮ジオメトリ
                renderer.gameObject.SetActive(false);
                stripped += stubIndices.Count;
                Debug.Log($"[RuntimeFbxLoader] 仮ジオメトリのレンダラーを非表示: {renderer.name}");
                continue;
            }

            // Triangle edits need CPU-readable mesh data, so an unreadable mesh has its stub slots
            // swapped for invisible materials instead. The edited copy of sharedMaterials must be
            // assigned back to take effect.
            if (!mesh.isReadable)
            {
                foreach (var i in stubIndices) materials[i] = CreateInvisibleMaterial();
                renderer.sharedMaterials = materials;
                stripped += stubIndices.Count;
                Debug.LogWarning($"[RuntimeFbxLoader] メッシュが読めないため、仮ジオメトリは不可視マテリアルで隠しました: {renderer.name}");
                continue;
            }

            // Editing sharedMesh changes every renderer that shares this mesh. Slot indices beyond
            // subMeshCount (more materials than submeshes) are skipped.
            foreach (int i in stubIndices)
            {
                if (i >= mesh.subMeshCount) continue;
                mesh.SetTriangles(Array.Empty<int>(), i);
                stripped++;
            }
            mesh.RecalculateBounds();
            Debug.Log($"[RuntimeFbxLoader] 仮ジオメトリを削除: renderer={renderer.name} submeshes=" + string.Join(",", stubIndices));
        }
        return stripped;
    }

    /// <summary>全メッシュの頂点から最下点と最上点を求め、床から全高 × cutPlaneFraction の高さの
    /// 水平面より下にある三角形（3 頂点とも下にあるもの）をすべて削る。戻り値は削った三角形の数。</summary>
    private static int StripBelowCutPlane(GameObject root, float cutPlaneFraction)
    {
        // Pass 1: 読み取り可能なメッシュを集め、ワールド座標での最下点と最上点を求める
        var allMeshes = new List<(Renderer r, Mesh m)>();
        // Only readable meshes are measured. Skinned meshes are measured at their stored vertex
        // positions, placed by the renderer's own transform rather than deformed by bones.
        float globalMinY = float.PositiveInfinity;
        float globalMaxY = float.NegativeInfinity;
        foreach (var r in root.GetComponentsInChildren<Renderer>(true))
        {
            var mesh = (r as SkinnedMeshRenderer)?.sharedMesh ?? r.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null || !mesh.isReadable) continue;
            var m2w = r.transform.localToWorldMatrix;
            foreach (var v in mesh.vertices)
            {
                float w = m2w.MultiplyPoint3x4(v).y;
                if (w < globalMinY) globalMinY = w;
                if (w > globalMaxY) globalMaxY = w;
            }
            allMeshes.Add((r, mesh));
        }
        // With no readable mesh, or a model of zero height, nothing is cut.
        if (allMeshes.Count == 0 || globalMaxY <= globalMinY) return 0;

        // Pass 2: fraction 閾値で切る面の世界座標を事前計算（1.5%の余白を足す）
        float span = globalMaxY - globalMinY;
        // For example, minY 0, maxY 2 and fraction 0.5 give cutY = 0 + 2 × 0.515 = 1.03.
        float cutY = globalMinY + span * (cutPlaneFraction + 0.015f);
        int total = 0;
        foreach (var (r, mesh) in allMeshes)
        {
            var m2w = r.transform.localToWorldMatrix;
            var verts = mesh.vertices;
            var below = new bool[verts.Length];
            // Each vertex is tested once per mesh, and the flags are shared by all its submeshes.
            for (int vi = 0; vi < verts.Length; vi++)
                below[vi] = m2w.MultiplyPoint3x4(verts[vi]).y < cutY;
            bool changed = false;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                int[] tris = mesh.GetTriangles(s);
                var keep = new List<int>(tris.Length);
                int sub = 0;
                for (int ti = 0; ti + 2 < tris.Length; ti += 3)
                {
                    // A triangle is dropped only when all three vertices lie below the cut.
                    // Triangles crossing the plane are kept whole, so the cut follows triangle
                    // edges.
                    if (below[tris[ti]] && below[tris[ti + 1]] && below[tris[ti + 2]])
                    { sub++; continue; }
                    keep.Add(tris[ti]); keep.Add(tris[ti + 1]); keep.Add(tris[ti + 2]);
                }
                if (sub > 0)
                {
                    // Only submeshes that lost triangles are rewritten. Removed triangles leave
                    // their vertices in the mesh, unreferenced.
                    mesh.SetTriangles(keep, s);
                    total += sub;
                    changed = true;
                }
            }
            if (changed)
            {
                mesh.RecalculateBounds();
                Debug.Log($"[RuntimeFbxLoader] 切断面より下の仮ジオメトリを削除: renderer={r.name} cutY={cutY:F3} (fraction={cutPlaneFraction:F3})");
            }
        }
        return total;
    }

    /// <summary>マテリアル名が指定のプレフィックスで始まるか。
    /// TriLibは重複名に .N を付けるため prefix で始まる名前を許可する。</summary>
    private static bool IsRigStubMaterialName(string candidate, string materialName)
    {
        if (string.IsNullOrEmpty(candidate)) return false;
        // The comparison is ordinal and case-sensitive, so "DUMMY_RIG_STUB.2" matches and
        // "dummy_rig_stub" does not. The material from CreateInvisibleMaterial carries the same
        // prefix, so later passes treat those slots as stubs too.
        return candidate.StartsWith(materialName, StringComparison.Ordinal);
    }

    private static Material CreateInvisibleMaterial()
    {
        // Tries the URP unlit shader first, then the built-in Unlit/Color. A new material is made
        // for every hidden slot.
        var shader = Shader.Find("Universal Render Pipeline/Unlit") ?? Shader.Find("Unlit/Color");
        var mat = new Material(shader) { name = "DUMMY_RIG_STUB_Hidden" };
        mat.color = new Color(0f, 0f, 0f, 0f);
        // When the properties exist, _Surface 1 and _ZWrite 0 select URP transparent rendering
        // without depth writes. Queue 3000 is Unity's Transparent queue, which lets the zero-alpha
        // color draw nothing visible.
        if (mat.HasProperty("_Surface")) mat.SetFloat("_Surface", 1f);
        if (mat.HasProperty("_ZWrite")) mat.SetFloat("_ZWrite", 0f);
        mat.renderQueue = 3000;
        return mat;
    }

    private static void EnsureParent(GameObject root, Transform parent)
    {
        // This is a no-op for a null root, a null parent or an existing direct parent. Otherwise
        // the root is reparented without keeping its world position, so its local values are kept.
        if (root == null || parent == null || root.transform.parent == parent)
            return;
        root.transform.SetParent(parent, false);
    }


    /// <summary>ボーンのローカル回転・位置をレストポーズへ戻す。</summary>
    private static void RestoreBindPose(GameObject root)
    {
        // The rest pose comes from RM_IdleClipRetargeter. Every captured bone is reset, and
        // "moved" only counts, for the log, bones that were off by more than 0.5 degrees or 0.0001
        // units (1e-8 as squared distance).
        var bindPose = RM_IdleClipRetargeter.CaptureRestPose(root.transform);
        if (bindPose == null || bindPose.Count == 0)
        {
            return;
        }

        var moved = 0;
        foreach (var entry in bindPose)
        {
            var bone = entry.Key;
            if (bone == null)
                continue;

            if (Quaternion.Angle(bone.localRotation, entry.Value.Rotation) > 0.5f ||
                (bone.localPosition - entry.Value.Position).sqrMagnitude > 0.00000001f)
            {
                moved++;
            }

            bone.localRotation = entry.Value.Rotation;
            bone.localPosition = entry.Value.Position;
        }

        Debug.Log($"[RuntimeFbxLoader] ボーンをバインドポーズへ戻しました: bones={bindPose.Count} moved={moved}");

    }
    private static void DisableAnimators(GameObject root)
    {
        // Every Animator, inactive ones included, loses its controller and root motion and is
        // disabled. Avatars are left assigned.
        var animators = root.GetComponentsInChildren<Animator>(true);
        foreach (var a in animators)
        {
            if (a == null)
                continue;
            a.runtimeAnimatorController = null;
            a.applyRootMotion = false;
            a.enabled = false;
        }
    }

    private static void EnsureHumanoidAnimator(GameObject root)
    {
        if (root == null)
            return;

        // Uses the first Animator anywhere in the hierarchy. One added here on the root has no
        // avatar, so the warning below follows.
        var animator = root.GetComponentInChildren<Animator>(true);
        if (animator == null)
        {
            animator = root.AddComponent<Animator>();
        }

        if (animator.avatar != null && animator.avatar.isValid && animator.avatar.isHuman)
        {
            Debug.Log($"[RuntimeFbxLoader] Humanoid Avatar loaded: {animator.gameObject.name}");
            return;
        }

        Debug.LogWarning("[RuntimeFbxLoader] FBX は読み込めましたが Humanoid Avatar が見つかりません。TriLib の HumanoidAvatarMapper 設定を確認してください。");
    }

    private static Type FindType(string fullName)
    {
        // Returns the first match in the AppDomain's assembly order, or null when no loaded
        // assembly defines the name.
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var type = assembly.GetType(fullName);
            if (type != null)
                return type;
        }

        return null;
    }

    private static Type FindHumanoidAvatarMapperType()
    {
        // Three fully qualified names are tried in order. Otherwise this falls back to any
        // ScriptableObject type whose short name contains both substrings, ignoring case.
        var directType = FindType("TriLibCore.Mappers.ByNameHumanoidAvatarMapper")
                         ?? FindType("TriLibCore.Mappers.MixamoAndBipedByNameHumanoidAvatarMapper")
                         ?? FindType("TriLibCore.Mappers.Humanoid.MixamoAndBipedByNameHumanoidAvatarMapper");
        if (directType != null)
            return directType;

        return AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(SafeGetTypes)
            .FirstOrDefault(type =>
                typeof(ScriptableObject).IsAssignableFrom(type) &&
                type.Name.IndexOf("HumanoidAvatarMapper", StringComparison.OrdinalIgnoreCase) >= 0 &&
                type.Name.IndexOf("Mixamo", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    private static object LoadTriLibHumanoidAvatarMapper(Type mapperType)
    {
        // TriLib 同梱アセット (Mappers/Avatar/) を優先パスから順に試す
        var priorityPaths = new[]
        {
            "Mappers/Avatar/MixamoAndBipedByNameHumanoidAvatarMapper",
            "TriLib/Mappers/Avatar/MixamoAndBipedByNameHumanoidAvatarMapper",
        };

        foreach (var path in priorityPaths)
        {
            // The typed Resources.Load returns only an asset of mapperType at that path.
            var asset = Resources.Load(path, mapperType);
            if (asset != null)
            {
                Debug.Log($"[RuntimeFbxLoader] TriLib HumanoidAvatarMapper loaded: {asset.name}");
                return asset;
            }
        }

        // フォールバック: フォルダ全体からロード
        var assets = Resources.LoadAll("Mappers/Avatar", mapperType);
        if (assets != null && assets.Length > 0)
        {
            var mixamo = assets.FirstOrDefault(asset => asset != null && asset.name.IndexOf("Mixamo", StringComparison.OrdinalIgnoreCase) >= 0)
                         ?? assets.FirstOrDefault(asset => asset != null);
            if (mixamo != null)
            {
                Debug.Log($"[RuntimeFbxLoader] TriLib HumanoidAvatarMapper loaded: {mixamo.name}");
                return mixamo;
            }
        }

        return null;
    }

    private static Type[] SafeGetTypes(System.Reflection.Assembly assembly)
    {
        try
        {
            return assembly.GetTypes();
        }
        catch (System.Reflection.ReflectionTypeLoadException ex)
        {
            // A partial load reports failed types as null entries, which are dropped so the
            // loadable types can still be searched. Other exceptions propagate.
            return ex.Types.Where(type => type != null).ToArray();
        }
    }

    private static void SetEnumMember(object target, Type type, string memberName, string enumName)
    {
        var member = FindWritableMember(type, memberName);
        var memberType = GetMemberType(member);
        if (member == null || memberType == null || !memberType.IsEnum)
            return;

        try
        {
            // Enum names are parsed ignoring case. An unknown name is swallowed and the member
            // keeps its old value.
            var value = Enum.Parse(memberType, enumName, true);
            SetMemberValue(target, member, value);
        }
        catch
        {
        }
    }

    private static void SetBoolMember(object target, Type type, string memberName, bool value)
    {
        var member = FindWritableMember(type, memberName);
        // Only members typed exactly bool are written.
        if (member == null || GetMemberType(member) != typeof(bool))
            return;

        SetMemberValue(target, member, value);
    }

    private static void SetObjectMember(object target, Type type, string memberName, object value)
    {
        // A null value is ignored, and the value must be an instance of the member's type.
        if (value == null)
            return;

        var member = FindWritableMember(type, memberName);
        var memberType = GetMemberType(member);
        if (member == null || memberType == null || !memberType.IsInstanceOfType(value))
            return;

        SetMemberValue(target, member, value);
    }

    private static System.Reflection.MemberInfo FindWritableMember(Type type, string memberName)
    {
        // A public writable instance property wins. Otherwise a public field with the same name is
        // looked up, so a read-only property falls through to it.
        var property = type.GetProperty(memberName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
        if (property != null && property.CanWrite)
            return property;

        return type.GetField(memberName, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
    }

    private static Type GetMemberType(System.Reflection.MemberInfo member)
    {
        if (member is System.Reflection.PropertyInfo property)
            return property.PropertyType;
        if (member is System.Reflection.FieldInfo field)
            return field.FieldType;
        return null;
    }

    private static void SetMemberValue(object target, System.Reflection.MemberInfo member, object value)
    {
        if (member is System.Reflection.PropertyInfo property)
            property.SetValue(target, value);
        else if (member is System.Reflection.FieldInfo field)
            field.SetValue(target, value);
    }

    private static object GetDefaultValue(Type type)
    {
        // Yields zeroed value types and null for references, matching default(T).
        return type.IsValueType ? Activator.CreateInstance(type) : null;
    }

    /// <summary>TriLib は LoadModelFromFileNoThread のエラーを例外ではなく LoaderError コールバック（パラメータ名 supressWarningsAndErrors が示すように
    /// 既定で抑止される）で報告するため、エラーコールバックを捕捉し、呼び出し後に例外として再送出する</summary>
    private sealed class TriLibErrorSink
    {
        /// <summary>
        /// Resolved once for every sink. Capture takes object, so it binds to any single-parameter
        /// delegate whose parameter is a reference type.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CaptureMethod = typeof(TriLibErrorSink)
            .GetMethod(nameof(Capture), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// One sink serves one loader call and keeps at most one error.
        /// </summary>
        private object _error;

        public Delegate CreateHandler(Type delegateType)
        {
            return Delegate.CreateDelegate(delegateType, this, CaptureMethod, throwOnBindFailure: false);
        }

        private void Capture(object error)
        {
            // The first error wins, and later reports in the same call are ignored.
            if (_error == null)
                _error = error;
        }

        public void ThrowIfFailed()
        {
            if (_error == null) return;
            // TriLib の LoaderError はインナー例外（UnityException 等）と MethodName/StackTrace を持つ
            var getInner = _error.GetType().GetMethod("GetInnerException", Type.EmptyTypes);
            System.Exception inner = getInner?.Invoke(_error, null) as System.Exception;
            string stack = inner?.StackTrace?.Split('\n').FirstOrDefault()?.Trim() ?? string.Empty;
            // The message combines type, message and first stack line, for example "TriLib:
            // IOException: <message> at <frame>", with the inner exception kept as the cause.
            throw new InvalidOperationException(
                $"TriLib: {inner?.GetType().Name ?? _error.GetType().Name}: {inner?.Message ?? _error.ToString()} {stack}".Trim(),
                inner);
        }
    }
}
