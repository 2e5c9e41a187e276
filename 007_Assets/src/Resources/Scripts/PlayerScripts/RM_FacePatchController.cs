/*
 * Chooses which skinned mesh on a model gets the runtime face patch, and keeps the patch's support
 * state. FindBestFaceRenderer scores each non-auxiliary renderer with ScoreFaceRenderer and
 * filters the candidates through HasProjectionSource and HasHeadWeightedProjectionTriangles. It
 * keeps the best renderer and two rejected runners-up in shared fields.
 * RecoverAuxiliaryCaptureCache reads stored capture signatures and quarantines earlier expression
 * captures when they came from an auxiliary surface or when a regeneration cutoff is set. The rest
 * covers camera-dependent offset and fade, patch opacity and UV flipping, a neutral baked mesh
 * snapshot, verbose logging to the console and a file, and building a curved grid mesh.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Optional timestamp for regeneration. When it is non-blank, RecoverAuxiliaryCaptureCache
    /// quarantines earlier jobs unless the recovery object already reports rejecting jobs before
    /// this value, so set it before recovery runs.
    /// </summary>
    public string ExpressionRegenerationCutoffIso { get; set; }

    /// <summary>
    /// Returns false until RecoverAuxiliaryCaptureCache has created _captureRecovery; after that
    /// the recovery object decides.
    /// </summary>
    public bool IsRejectedExpressionSource(string jobId, string createdAtIso = null)
        => _captureRecovery != null && _captureRecovery.IsRejected(jobId, createdAtIso);

    /// <summary>
    /// True only after an actual recovery, and only while no cached close expression exists for the
    /// default lip-sync key.
    /// </summary>
    public bool NeedsExpressionRecapture =>
        _captureRecovery != null && _captureRecovery.WasRecovered && !HasExpressionCache(GetLipSyncCloseExpressionKey(DefaultLipSyncExpressionKey));

    /// <summary>
    /// Returns true both when nothing needed recovering and when quarantine succeeded; it returns
    /// false only if an exception escaped. Three triggers can cause quarantine: a context-fragment
    /// projection material in the pipeline signature, a stored capture renderer that is auxiliary
    /// with a fragment or legacy neck material, or a pending regeneration cutoff.
    /// </summary>
    private bool RecoverAuxiliaryCaptureCache()
    {
        try
        {
            // Created before any check so that IsRejectedExpressionSource and
            // NeedsExpressionRecapture work even when nothing gets quarantined.
            _captureRecovery = new RM_FaceCaptureRecovery(_storageDirectory);
            bool contextFragmentCache =
                RM_FaceProjectionSurface.IsContextFragment(
                    RM_FaceCaptureRecovery.SignatureField(
                        RM_FaceCaptureRecovery.ReadSignature(_storageDirectory, "expression_pipeline_signature.txt"),
                        "projectionMaterial"));
            // The capture signature's renderer field is compared with live renderer identities
            // below; an empty field skips that comparison entirely.
            string captureSignature = NormalizeStoredRendererSignature(
                    RM_FaceCaptureRecovery.ReadSignature(_storageDirectory, "capture_pose_signature.txt"), true);
            string storedRenderer = RM_FaceCaptureRecovery.SignatureField(captureSignature, "renderer");
            // Set as a side effect inside the Any lambda below. Because Any stops at the first
            // true result, this ends up true only when the renderer that matched was a legacy neck
            // connection.
            bool wrongNeckRenderer = false;
            bool wrongCaptureRenderer =
                !string.IsNullOrEmpty(storedRenderer)
                && modelRoot.GetComponentsInChildren<SkinnedMeshRenderer>(true).Any(renderer =>
                {
                    if (!RM_FaceProjectionSurface.IsAuxiliaryOnly(renderer)
                        || !string.Equals(GetProjectionRendererIdentity(renderer), storedRenderer, StringComparison.Ordinal))
                        return false;
                    // Context-fragment materials are checked first, so a renderer carrying both
                    // kinds of material is reported as context-fragment and wrongNeckRenderer
                    // stays false.
                    if (renderer.sharedMaterials.Any(material => material != null
                            && RM_FaceProjectionSurface.IsContextFragment(material.name)))
                        return true;
                    wrongNeckRenderer = renderer.sharedMaterials.Any(material => material != null
                        && RM_FaceProjectionSurface.IsLegacyNeckConnection(material.name));
                    return wrongNeckRenderer;
                });
            string regenerationCutoffIso = ExpressionRegenerationCutoffIso;
            // A cutoff that the recovery object already rejects before does not trigger quarantine
            // again.
            bool expressionRegenerationFailed =
                !string.IsNullOrWhiteSpace(regenerationCutoffIso)
                && !_captureRecovery.RejectsJobsBefore(regenerationCutoffIso);
            // No trigger fired, so the stored files are left untouched.
            if (!contextFragmentCache && !wrongCaptureRenderer && !expressionRegenerationFailed) return true;
            // A blank cutoff is passed as null rather than as an empty string.
            _captureRecovery.Quarantine(
                string.IsNullOrWhiteSpace(regenerationCutoffIso) ? null : regenerationCutoffIso);
            // Reason priority is neck first, then context-fragment, then the regeneration mark.
            // For example, when only the cutoff check fired, the reason is
            // "expression-regeneration-mark".
            string reason = wrongNeckRenderer ? "legacy-neck-connection"
                : (wrongCaptureRenderer || contextFragmentCache ? "context-fragment" : "expression-regeneration-mark");
            AppendDebugLog("Auxiliary capture recovered: backed up source images/frame/projections; rejected previous expression jobs. reason=" + reason
                           + " renderer=" + storedRenderer + " cutoff=" + _captureRecovery.RejectedBeforeIso);
            RM_Telemetry.Track("face.auxiliary_capture_recovered", ("reason", reason),
                ("managesCapture", ManagesProjectionFrame && _validateExistingCache));
            // The message depends only on whether a cutoff is set, not on the reason, so a
            // context-fragment recovery with a cutoff present shows the regeneration message.
            _statusSink?.Invoke(string.IsNullOrWhiteSpace(regenerationCutoffIso)
                ? RM_Loc.T("顔以外を撮影した表情データを退避しました。表情生成でNaturalを作り直してください。")
                : RM_Loc.T("表情生成の失敗が確認されたため、以前の表情を使わないようにしました。"));
            return true;
        }
        catch (Exception ex)
        {
            // Any failure while reading or quarantining ends here; the caller sees false and the
            // user gets a console warning.
            AppendDebugLog("Auxiliary capture recovery failed: " + ex.Message);
            Debug.LogWarning("[FacePatch] 顔画像の退避を完了できません。保存先を確認してモデルを開き直してください。");
            return false;
        }
    }

    /// <summary>
    /// Tracks three renderers. The prettiest is the top score among all non-auxiliary renderers.
    /// The weighted fallback is the top score among those with a mesh and, when projecting, a
    /// projection source. The best is the top score among those that also pass the head-weighted
    /// triangle test. The legacy fields are cleared first so that results from an earlier call
    /// never survive.
    /// </summary>
    private SkinnedMeshRenderer FindBestFaceRenderer(Transform root, Transform head)
    {
        _legacyUntexturedFaceRenderer = null;
        _legacyUnweightedFaceRenderer = null;
        if (root == null)
            return null;

        var skinnedRenderers = root.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        SkinnedMeshRenderer best = null;
        SkinnedMeshRenderer prettiest = null;
        float bestScore = float.MinValue;
        float prettiestScore = float.MinValue;
        SkinnedMeshRenderer weightedFallback = null;
        float weightedFallbackScore = float.MinValue;
        foreach (var smr in skinnedRenderers)
        {
            // Auxiliary-only renderers are excluded from all three rankings, including prettiest.
            if (RM_FaceProjectionSurface.IsAuxiliaryOnly(smr))
            {
                AppendDebugLog("Face renderer skipped renderer=" + GetTransformPath(smr.transform)
                               + " reason=auxiliary-surface");
                continue;
            }
            float score = ScoreFaceRenderer(smr, head);
            if (score > prettiestScore)
            {
                prettiestScore = score;
                prettiest = smr;
            }
            // A mesh with no vertices, or a projection mesh with no textured UV submesh, can still
            // be prettiest but never a fallback or the best.
            if (smr.sharedMesh == null || smr.sharedMesh.vertexCount == 0
                || (UsesTextureProjection && !HasProjectionSource(smr)))
            {
                AppendDebugLog("Face renderer skipped renderer=" + GetTransformPath(smr.transform)
                               + " reason=missing-mesh-uv-or-base-texture");
                continue;
            }
            if (score > weightedFallbackScore)
            {
                weightedFallbackScore = score;
                weightedFallback = smr;
            }
            // The head-weight test applies only in texture-projection, non-bust mode; otherwise
            // any renderer with a mesh and a source is a candidate.
            if (UsesTextureProjection && !_bustMode
                && !HasHeadWeightedProjectionTriangles(smr, head))
            {
                AppendDebugLog("Face renderer skipped renderer=" + GetTransformPath(smr.transform)
                               + " reason=no-head-weighted-textured-triangles");
                continue;
            }
            AppendDebugLog(string.Format(
                "Face renderer candidate renderer={0} mesh={1} vertices={2} score={3:F2}",
                GetTransformPath(smr.transform), smr.sharedMesh.name, smr.sharedMesh.vertexCount, score));
            if (score > bestScore)
            {
                bestScore = score;
                best = smr;
            }
        }
        // When every candidate failed the head-weight test, the fallback is used only if its
        // measured head-weight coverage is below the threshold, which reads as "weights
        // unreliable" rather than "not a face". If the measurement fails, the result stays null.
        if (best == null && UsesTextureProjection && !_bustMode && weightedFallback != null
            && TryMeasureHeadWeightCoverage(weightedFallback, head, out float headWeightCoverage,
                   out _)
            && headWeightCoverage < HeadWeightCoverageThreshold)
        {
            AppendDebugLog(string.Format(
                "Face renderer fallback renderer={0} reason=head-weights-unreliable coverage={1:F3}",
                GetTransformPath(weightedFallback.transform), headWeightCoverage));
            best = weightedFallback;
        }
        // Records the highest-scoring renderer that was passed over only because it had no
        // textured projection source.
        if (UsesTextureProjection && best != null && prettiest != null && prettiest != best
            && !HasProjectionSource(prettiest))
            _legacyUntexturedFaceRenderer = prettiest;
        // Records the weighted fallback when it was not chosen; this can remain null when no
        // renderer had a mesh and a source.
        if (UsesTextureProjection && !_bustMode && best != null
            && weightedFallback != best)
            _legacyUnweightedFaceRenderer = weightedFallback;
        return best;
    }

    /// <summary>
    /// True as soon as one triangle in a textured, non-auxiliary triangle submesh has an average
    /// head weight at or above the threshold. For example, vertex weights of 0.9, 0.6 and 0.3
    /// average to 0.6. A materialIndex of -1 scans submeshes up to the smaller of the material
    /// count and the submesh count.
    /// </summary>
    private bool HasHeadWeightedProjectionTriangles(
        SkinnedMeshRenderer renderer, Transform head, int materialIndex = -1)
    {
        Mesh mesh = renderer != null ? renderer.sharedMesh : null;
        // Bone weights and triangles can only be read from a CPU-readable mesh.
        if (mesh == null || !mesh.isReadable || head == null) return false;
        // Only the head bone itself counts; weights on child bones of the head are not included
        // here.
        int headBoneIndex = Array.IndexOf(renderer.bones, head);
        if (headBoneIndex < 0) return false;
        BoneWeight[] weights = mesh.boneWeights;
        // A length mismatch, including an empty weight array on an unskinned mesh, means the
        // weights cannot be indexed by vertex.
        if (weights.Length != mesh.vertexCount) return false;
        Material[] materials = renderer.sharedMaterials;
        int firstSubmesh = materialIndex >= 0 ? materialIndex : 0;
        int lastExclusive = materialIndex >= 0 ? materialIndex + 1 : Math.Min(materials.Length, mesh.subMeshCount);
        // These extra bounds also protect an explicit materialIndex that is past the last material
        // or submesh.
        for (int submesh = firstSubmesh; submesh < lastExclusive && submesh < materials.Length && submesh < mesh.subMeshCount; submesh++)
        {
            if (RM_FaceProjectionSurface.IsAuxiliary(materials[submesh])
                || GetMaterialMainTexture(materials[submesh]) == null
                || mesh.GetTopology(submesh) != MeshTopology.Triangles) continue;
            int[] triangles = mesh.GetTriangles(submesh);
            // The i + 2 guard ignores a trailing partial triangle.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                float triangleWeight = (
                    GetWeightForBone(weights[triangles[i]], headBoneIndex) +
                    GetWeightForBone(weights[triangles[i + 1]], headBoneIndex) +
                    GetWeightForBone(weights[triangles[i + 2]], headBoneIndex)) / 3f;
                if (triangleWeight >= projectionTriangleHeadWeightThreshold) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Requires UV0 on the mesh and at least one non-auxiliary material slot whose submesh has
    /// indices and whose material has a main texture. Material slots beyond subMeshCount are
    /// ignored.
    /// </summary>
    private static bool HasProjectionSource(SkinnedMeshRenderer renderer)
    {
        Mesh mesh = renderer.sharedMesh;
        if (mesh == null || !mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.TexCoord0))
            return false;
        Material[] materials = renderer.sharedMaterials;
        for (int i = 0; i < materials.Length && i < mesh.subMeshCount; i++)
            if (!RM_FaceProjectionSurface.IsAuxiliary(materials[i]) && mesh.GetIndexCount(i) > 0
                && GetMaterialMainTexture(materials[i]) != null)
                return true;
        return false;
    }

    /// <summary>
    /// Additive heuristic in which higher means more face-like. Example: a renderer named "Face"
    /// with mesh "Face_mesh" and 10 bones, 4 of them under the head including the head itself. Its
    /// bounds are 0.2×0.25×0.2 and contain the head, 0.05 away, with one "Face" material. Score:
    /// 1400+900+1200+480-100-2+260-20-0.35+180 = 4297.65.
    /// </summary>
    private static float ScoreFaceRenderer(SkinnedMeshRenderer smr, Transform head)
    {
        if (smr == null)
            return float.MinValue;

        float score = 0f;

        string rendererName = smr.name ?? string.Empty;
        // The name tiers are exclusive, so "Body_Face" gets only the face bonus.
        if (ContainsAnyToken(rendererName, "face", "facial"))
            score += 1400f;
        else if (ContainsAnyToken(rendererName, "head"))
            score += 950f;
        else if (ContainsAnyToken(rendererName, "body", "skin"))
            score += 240f;

        // This penalty stacks with the tiers above; "FaceEyes" nets 1400-420.
        if (ContainsAnyToken(rendererName, "eye", "lash", "brow", "teeth", "tongue"))
            score -= 420f;

        if (smr.sharedMesh != null && ContainsAnyToken(smr.sharedMesh.name, "face", "facial"))
            score += 900f;

        if (head != null)
        {
            if (smr.bones != null)
            {
                bool directlyUsesHead = Array.IndexOf(smr.bones, head) >= 0;
                if (directlyUsesHead)
                    score += 1200f;

                // The count includes the head itself, so direct use of the head earns 1200 plus
                // 120.
                int children = 0;
                foreach (var bone in smr.bones)
                {
                    if (bone == null)
                        continue;
                    if (bone == head || bone.IsChildOf(head))
                        children++;
                }

                score += children * 120f;
                // Penalizes large rigs; a full-body mesh with 100 bones loses 1000, which keeps it
                // below a dedicated head mesh.
                score -= smr.bones.Length * 10f;
            }

            // Each world unit between the bounds center and the head costs 40.
            float distance = Vector3.Distance(smr.bounds.center, head.position);
            score -= distance * 40f;

            if (smr.bounds.Contains(head.position))
                score += 260f;
        }

        var size = smr.bounds.size;
        float maxExtent = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
        // The volume floor keeps the penalty from reaching zero for flat meshes; bigger meshes
        // lose more through both extent and volume.
        float volume = Mathf.Max(0.0001f, size.x * size.y * size.z);
        score -= maxExtent * 80f;
        score -= volume * 35f;

        if (smr.sharedMaterials != null)
        {
            // Each matching material adds 180 separately, so several face or skin slots
            // accumulate.
            foreach (var material in smr.sharedMaterials)
            {
                if (material == null || RM_FaceProjectionSurface.IsAuxiliary(material))
                    continue;
                var matName = material.name ?? string.Empty;
                if (ContainsAnyToken(matName, "face", "skin", "head"))
                    score += 180f;
            }
        }

        return score;
    }

    /// <summary>
    /// Ranks the material slots of a renderer. The base of 100 - index breaks ties toward earlier
    /// slots. Example: "Face_Skin" at index 2 on renderer "Body" gives 98+1200 = 1298, and "Hair"
    /// at index 0 gives 100-500 = -400.
    /// </summary>
    private static float ScoreProjectionMaterial(SkinnedMeshRenderer renderer, Material material, int index)
    {
        if (material == null)
            return float.MinValue;

        float score = 100f - index;
        string materialName = material.name ?? string.Empty;
        string rendererName = renderer != null ? (renderer.name ?? string.Empty) : string.Empty;

        if (ContainsAnyToken(materialName, "face", "facial")) score += 1200f;
        else if (ContainsAnyToken(materialName, "skin", "head")) score += 700f;
        else if (ContainsAnyToken(materialName, "body")) score += 120f;

        if (ContainsAnyToken(materialName, "eye", "lash", "brow", "teeth", "tongue", "hair"))
            score -= 500f;

        if (renderer != null)
        {
            if (ContainsAnyToken(rendererName, "face", "facial")) score += 400f;
            else if (ContainsAnyToken(rendererName, "head")) score += 180f;
        }

        return score;
    }

    /// <summary>
    /// Case-insensitive substring match, so "Forehead" matches "head". Blank values return false
    /// and blank tokens are skipped.
    /// </summary>
    private static bool ContainsAnyToken(string value, params string[] tokens)
    {
        if (string.IsNullOrWhiteSpace(value) || tokens == null || tokens.Length == 0)
            return false;
        foreach (var token in tokens)
        {
            if (string.IsNullOrWhiteSpace(token))
                continue;
            if (value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Returns false, with the defaults of no offset and full visibility, when there is no camera
    /// or the camera sits on the base point. Visibility ramps from 0 to 1 as forwardDot rises from
    /// hideBeyondSideDot to hideBeyondSideDot + 0.12; with -0.2 and a forwardDot of -0.14 it is
    /// 0.5. The lateral shift is clamped to ±1, then scaled by the maximum and by visibility.
    /// </summary>
    private bool TryGetViewAdaptiveOffset(
        Vector3 baseWorldPosition,
        Vector3 baseForwardWorld,
        Vector3 baseRightWorld,
        out float lateralOffset,
        out float visibility)
    {
        lateralOffset = 0f;
        visibility = 1f;

        var camera = ResolveViewCamera();
        if (camera == null)
            return false;

        // Normalizing a zero vector gives zero, so the check below catches a camera at the base
        // point.
        var toCamera = (camera.transform.position - baseWorldPosition).normalized;
        if (toCamera.sqrMagnitude < 0.0001f)
            return false;

        float lateralDot = Vector3.Dot(toCamera, baseRightWorld);
        float forwardDot = Vector3.Dot(toCamera, baseForwardWorld);
        visibility = Mathf.InverseLerp(hideBeyondSideDot, hideBeyondSideDot + 0.12f, forwardDot);
        visibility = Mathf.Clamp01(visibility);
        lateralOffset = Mathf.Clamp(lateralDot * adaptiveLateralBlend, -1f, 1f)
            * adaptiveLateralOffsetMax
            * visibility;
        return true;
    }

    /// <summary>
    /// Keeps the cached camera while it is active. Otherwise it tries Camera.main, then the first
    /// active camera that renders to the screen rather than a texture. The result may be null and
    /// is resolved again on the next call; the order of the fallback search is unspecified.
    /// </summary>
    private Camera ResolveViewCamera()
    {
        if (_resolvedViewCamera != null && _resolvedViewCamera.isActiveAndEnabled)
            return _resolvedViewCamera;

        _resolvedViewCamera = Camera.main;
        if (_resolvedViewCamera != null && _resolvedViewCamera.isActiveAndEnabled)
            return _resolvedViewCamera;

        var cameras = UnityEngine.Object.FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
        _resolvedViewCamera = cameras.FirstOrDefault(cam =>
            cam != null && cam.isActiveAndEnabled && cam.targetTexture == null);
        return _resolvedViewCamera;
    }

    /// <summary>
    /// Preserves the existing RGB, preferring _BaseColor, then _Color, then white. Writes the
    /// clamped alpha to both properties and reapplies the flip each time. Reading .material gives
    /// this renderer its own material instance.
    /// </summary>
    private void SetPatchOpacity(float alpha)
    {
        if (patchRenderer == null)
            return;

        var material = patchRenderer.material;
        Color color = Color.white;
        if (material.HasProperty("_BaseColor"))
            color = material.GetColor("_BaseColor");
        else if (material.HasProperty("_Color"))
            color = material.GetColor("_Color");

        color.a = Mathf.Clamp01(alpha);
        material.color = color;

        if (material.HasProperty("_BaseColor"))
            material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color"))
            material.SetColor("_Color", color);

        ApplyTextureTransform(material);
    }

    private void ApplyTextureTransform(Material material)
    {
        if (material == null)
            return;

        // A scale of -1 with an offset of 1 maps u to 1-u, which mirrors the texture without
        // moving it off the quad.
        var scale = new Vector2(flipPatchTextureX ? -1f : 1f, flipPatchTextureY ? -1f : 1f);
        var offset = new Vector2(flipPatchTextureX ? 1f : 0f, flipPatchTextureY ? 1f : 0f);

        material.mainTextureScale = scale;
        material.mainTextureOffset = offset;

        if (material.HasProperty("_BaseMap"))
        {
            material.SetTextureScale("_BaseMap", scale);
            material.SetTextureOffset("_BaseMap", offset);
        }
    }

    /// <summary>
    /// Restores the identity transform on the main, _BaseMap and _MainTex slots, undoing
    /// ApplyTextureTransform.
    /// </summary>
    private static void ResetTextureTransform(Material material)
    {
        if (material == null)
            return;

        material.mainTextureScale = Vector2.one;
        material.mainTextureOffset = Vector2.zero;

        if (material.HasProperty("_BaseMap"))
        {
            material.SetTextureScale("_BaseMap", Vector2.one);
            material.SetTextureOffset("_BaseMap", Vector2.zero);
        }
        if (material.HasProperty("_MainTex"))
        {
            material.SetTextureScale("_MainTex", Vector2.one);
            material.SetTextureOffset("_MainTex", Vector2.zero);
        }
    }

    /// <summary>
    /// The previous snapshot is destroyed first so that only one baked mesh is owned. BakeMesh with
    /// useScale true captures the current skinned pose, and an empty bake is discarded instead of
    /// being stored.
    /// </summary>
    private void CaptureNeutralBakedMeshSnapshot()
    {
        ClearNeutralBakedMeshSnapshot();

        if (sourceRenderer == null)
            return;

        try
        {
            var baked = new Mesh
            {
                name = "RuntimeFacePatch_NeutralBaked"
            };

            sourceRenderer.BakeMesh(baked, true);
            if (baked.vertexCount <= 0)
            {
                UnityEngine.Object.Destroy(baked);
                return;
            }

            _neutralBakedMesh = baked;
            AppendDebugLog(string.Format(
                "CaptureNeutralBakedMeshSnapshot vertices={0} subMeshes={1}",
                baked.vertexCount,
                baked.subMeshCount));
        }
        catch (Exception ex)
        {
            AppendDebugLog("CaptureNeutralBakedMeshSnapshot failed error=" + ex.Message);
            ClearNeutralBakedMeshSnapshot();
        }
    }

    private void ClearNeutralBakedMeshSnapshot()
    {
        if (_neutralBakedMesh != null)
        {
            UnityEngine.Object.Destroy(_neutralBakedMesh);
            _neutralBakedMesh = null;
        }
    }

    /// <summary>
    /// Truncates the log file and writes a timestamp header; it does nothing unless verbose logging
    /// is on and a path is set.
    /// </summary>
    private void ResetDebugLog()
    {
        if (!VerboseDebugLoggingEnabled || string.IsNullOrWhiteSpace(_debugLogPath))
            return;

        try
        {
            File.WriteAllText(
                _debugLogPath,
                $"=== FacePatch Debug {DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ==={Environment.NewLine}");
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[FacePatch] debug log reset failed: " + ex.Message);
        }
    }

    /// <summary>
    /// In verbose mode every message goes to the console, and also to the file when a path is set.
    /// File errors become warnings so that logging never throws.
    /// </summary>
    private void AppendDebugLog(string message)
    {
        if (!VerboseDebugLoggingEnabled || string.IsNullOrWhiteSpace(message))
            return;

        string line = $"[FacePatchDebug {DateTime.Now:HH:mm:ss.fff}] {message}";
        Debug.Log(line);

        if (string.IsNullOrWhiteSpace(_debugLogPath))
            return;

        try
        {
            File.AppendAllText(_debugLogPath, line + Environment.NewLine);
        }
        catch (Exception ex)
        {
            Debug.LogWarning("[FacePatch] debug log append failed: " + ex.Message);
        }
    }

    private void LogLipSyncDiagnostic(string message)
    {
        if (VerboseDebugLoggingEnabled)
            Debug.Log(message);
    }

    private void LogLipSyncWarning(string message)
    {
        if (VerboseDebugLoggingEnabled)
            Debug.LogWarning(message);
    }

    /// <summary>
    /// Splitting with an empty separator array splits on any whitespace, so line breaks and runs of
    /// spaces each become a single space.
    /// </summary>
    private static string CollapseWhitespaceForLog(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        return string.Join(" ", value.Split(Array.Empty<char>(), StringSplitOptions.RemoveEmptyEntries));
    }

    private static string DescribeTransform(Transform target)
    {
        if (target == null)
            return "<null>";

        return
            $"{GetTransformPath(target)} pos={FormatVector(target.position)} localPos={FormatVector(target.localPosition)} rot={FormatEuler(target.rotation.eulerAngles)} localRot={FormatEuler(target.localRotation.eulerAngles)} lossy={FormatVector(target.lossyScale)}";
    }

    private static string DescribeRenderer(SkinnedMeshRenderer renderer)
    {
        if (renderer == null)
            return "<null>";

        return
            $"{GetTransformPath(renderer.transform)} boundsCenter={FormatVector(renderer.bounds.center)} boundsSize={FormatVector(renderer.bounds.size)} boneCount={(renderer.bones != null ? renderer.bones.Length : 0)}";
    }

    /// <summary>
    /// Walks from the target up through its parents; enumerating the stack yields the root first,
    /// as in "Root/Armature/Head".
    /// </summary>
    private static string GetTransformPath(Transform target)
    {
        if (target == null)
            return "<null>";

        var stack = new Stack<string>();
        Transform current = target;
        while (current != null)
        {
            stack.Push(current.name);
            current = current.parent;
        }

        return string.Join("/", stack);
    }

    private static string FormatVector(Vector3 value)
    {
        return $"({value.x:F4}, {value.y:F4}, {value.z:F4})";
    }

    private static string FormatVector2(Vector2 value)
    {
        return $"({value.x:F4}, {value.y:F4})";
    }

    private static string FormatEuler(Vector3 value)
    {
        return $"({value.x:F1}, {value.y:F1}, {value.z:F1})";
    }

    /// <summary>
    /// Requires a non-null root. It tries the humanoid avatar's head first, swallowing any
    /// exception. It then tries exact names in list order, case-insensitively, and finally the
    /// first transform whose name contains "head", or null.
    /// </summary>
    private static Transform FindHeadBone(Transform root)
    {
        var animator = root.GetComponentInChildren<Animator>(true);
        if (animator != null && animator.avatar != null && animator.avatar.isHuman)
        {
            try
            {
                var bone = animator.GetBoneTransform(HumanBodyBones.Head);
                if (bone != null)
                    return bone;
            }
            catch
            {
            }
        }

        var transforms = root.GetComponentsInChildren<Transform>(true);
        var candidates = new[] { "Head", "head", "J_Bip_C_Head", "mixamorig:Head" };
        foreach (var candidate in candidates)
        {
            var match = transforms.FirstOrDefault(t => string.Equals(t.name, candidate, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                return match;
        }

        return transforms.FirstOrDefault(t =>
            t.name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0);
    }

    /// <summary>
    /// Searches the head's subtree first, including the head itself, then the whole root. The order
    /// of candidate names takes priority over the order in the hierarchy.
    /// </summary>
    private static Transform FindFaceMarker(Transform head, Transform root, params string[] candidateNames)
    {
        if (candidateNames == null || candidateNames.Length == 0)
            return null;

        if (head != null)
        {
            var headTransforms = head.GetComponentsInChildren<Transform>(true);
            foreach (var candidateName in candidateNames)
            {
                var match = headTransforms.FirstOrDefault(t =>
                    string.Equals(t.name, candidateName, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                    return match;
            }
        }

        if (root == null)
            return null;

        var rootTransforms = root.GetComponentsInChildren<Transform>(true);
        foreach (var candidateName in candidateNames)
        {
            var match = rootTransforms.FirstOrDefault(t =>
                string.Equals(t.name, candidateName, StringComparison.OrdinalIgnoreCase));
            if (match != null)
                return match;
        }

        return null;
    }

    /// <summary>
    /// Builds a grid centered on the origin with (xSegments+1)·(ySegments+1) vertices, which is 255
    /// with the defaults, and UVs spanning 0 to 1. Depth falls off parabolically, so a top corner
    /// sits at z = -(0.51²·0.36 + 0.05) ≈ -0.144. Width tapers from 0.82 on the bottom row to 1.02
    /// on the top row.
    /// </summary>
    private static Mesh BuildCurvedPatchMesh(
        int xSegments = 16,
        int ySegments = 14,
        float horizontalCurveDepth = 0.09f,
        float verticalCurveDepth = 0.05f,
        float lowerFaceTaper = 0.18f)
    {
        var mesh = new Mesh
        {
            name = "RuntimeFacePatchMesh"
        };

        var vertices = new Vector3[(xSegments + 1) * (ySegments + 1)];
        var uvs = new Vector2[vertices.Length];
        var normals = new Vector3[vertices.Length];
        var triangles = new int[xSegments * ySegments * 6];

        int vIndex = 0;
        for (int y = 0; y <= ySegments; y++)
        {
            float tY = y / (float)ySegments;
            float yNorm = tY - 0.5f;

            for (int x = 0; x <= xSegments; x++)
            {
                float tX = x / (float)xSegments;
                float xNorm = tX - 0.5f;

                // lower equals tY, so the taper factor goes from 1 - lowerFaceTaper at y = 0 to
                // 1.02 at the top row.
                float lower = Mathf.InverseLerp(-0.5f, 0.5f, yNorm);
                float lowerTaper = Mathf.Lerp(1.0f - lowerFaceTaper, 1.02f, lower);
                float x2 = xNorm * lowerTaper;

                float z = -(x2 * x2 * horizontalCurveDepth * 4f) - (yNorm * yNorm * verticalCurveDepth * 4f);

                vertices[vIndex] = new Vector3(x2, yNorm, z);
                uvs[vIndex] = new Vector2(tX, tY);
                normals[vIndex] = Vector3.forward;
                vIndex++;
            }
        }

        int tIndex = 0;
        for (int y = 0; y < ySegments; y++)
        {
            for (int x = 0; x < xSegments; x++)
            {
                // Vertices are row-major; i2 and i3 are the same columns one row up.
                int i0 = y * (xSegments + 1) + x;
                int i1 = i0 + 1;
                int i2 = i0 + xSegments + 1;
                int i3 = i2 + 1;

                // Both triangles of the cell use the same winding, so the whole grid faces one
                // way.
                triangles[tIndex++] = i0;
                triangles[tIndex++] = i2;
                triangles[tIndex++] = i1;

                triangles[tIndex++] = i1;
                triangles[tIndex++] = i2;
                triangles[tIndex++] = i3;
            }
        }

        mesh.vertices = vertices;
        mesh.uv = uvs;
        mesh.triangles = triangles;
        // Normals are recomputed from the curved geometry before tangents, because tangent
        // calculation needs the normals and UVs.
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        return mesh;
    }
}
