/*
 * Copies materials from a generated model onto a rigged model, and restyles renderers for preview
 * rendering. Transfer builds renderer-plus-mesh records for both hierarchies and scores each pair
 * with Score. It then walks the rig meshes from most vertices down and gives each one the
 * best-scoring generated mesh not yet used. TransferNode0ToChar1 instead copies one named node's
 * materials onto every mesh under another named node. Both paths build per-slot material clones
 * through BuildTransferredMaterials, and both restyling entry points end by calling
 * ApplyRimLightIfMarked, which writes rim values into whatever materials are assigned at that
 * moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// 生成モデルのマテリアル（色・テクスチャ・各種プロパティ）を
/// rigged モデルへ転写する。
///
/// アルゴリズム（子メッシュ優先）:
///   1. 両方のモデルからレンダラー（MeshFilter + SkinnedMesh）を列挙
///   2. 頂点数 + サブメッシュ数 + バウンディングボックス類似度でスコアを計算
///   3. 貪欲マッチング: 頂点数の多いリグ側メッシュから順に
///      スコア最小の未使用の生成メッシュを選択（競合なし）
///   4. 一致したペアでマテリアルをコピー（材質スロット順も維持）
/// </summary>
public static class RM_MeshyMaterialTransfer
{
    /// <summary>
    /// Snapshot of one renderer and its mesh, taken once so matching can compare meshes without
    /// querying Unity again inside the pairing loop.
    /// </summary>
    private struct RendInfo
    {
        public Renderer renderer;   // MeshFilter または SkinnedMesh を持つレンダラー
        public Mesh     mesh;
        /// <summary>
        /// Mesh vertex count; zero only when the mesh itself has no vertices, since records without
        /// a mesh are dropped in Collect.
        /// </summary>
        public int      verts;
        public int      sub;
        /// <summary>
        /// Mesh.bounds, so the size is in the mesh's local space and ignores the renderer's
        /// transform scale.
        /// </summary>
        public Bounds   bounds;
    }

    // ── メッシュ収集 ──────────────────────────────────────────────────────

    private static Mesh GetMesh(Renderer r)
    {
        // A skinned renderer carries its own mesh; any other renderer needs a MeshFilter on the
        // same GameObject, otherwise the result is null (for example, sprite or particle
        // renderers).
        if (r is SkinnedMeshRenderer smr) return smr.sharedMesh;
        var mf = r.GetComponent<MeshFilter>();
        return mf != null ? mf.sharedMesh : null;
    }

    /// <summary>
    /// Counts renderers, inactive ones included, whose mesh exists and has at least one vertex.
    /// </summary>
    public static int CountRenderableMeshes(GameObject root)
    {
        if (root == null) return 0;
        // The extra mesh != null after the type pattern uses Unity's overloaded equality, so a
        // destroyed mesh that is still referenced is not counted.
        return root.GetComponentsInChildren<Renderer>(true)
                   .Count(r => r != null && GetMesh(r) is Mesh mesh && mesh != null && mesh.vertexCount > 0);
    }

    /// <summary>
    /// Keeps the input order and drops renderers without a mesh; unlike CountRenderableMeshes,
    /// meshes with zero vertices are kept.
    /// </summary>
    private static RendInfo[] Collect(Renderer[] renderers) =>
        renderers
            .Select(r =>
            {
                var m = GetMesh(r);
                return new RendInfo
                {
                    renderer = r,
                    mesh     = m,
                    verts    = m != null ? m.vertexCount   : 0,
                    sub      = m != null ? m.subMeshCount  : 0,
                    bounds   = m != null ? m.bounds        : new Bounds(Vector3.zero, Vector3.zero)
                };
            })
            .Where(x => x.mesh != null)
            .ToArray();

    // ── スコア計算 ────────────────────────────────────────────────────────

    /// <summary>
    /// 2つの RendInfo の類似度スコア（小さいほど類似）。
    /// 頂点数差 × 3 + サブメッシュ数差 × 2 + バウンディングサイズ差 × 0.1
    /// </summary>
    private static float Score(RendInfo a, RendInfo b)
    {
        // Vertex difference is normalized by the larger count, so it lies in 0..1; e.g. 1000 vs
        // 800 gives 200/1000 = 0.2, and Max(1, …) avoids dividing by zero when both are 0.
        float vertDiff = (float)Mathf.Abs(a.verts - b.verts)
                         / Mathf.Max(1, Mathf.Max(a.verts, b.verts));
        // Same normalization for submesh counts: 2 vs 1 gives 1/2 = 0.5.
        float subDiff  = (float)Mathf.Abs(a.sub - b.sub)
                         / Mathf.Max(1, Mathf.Max(a.sub, b.sub));
        // バウンディングサイズは大まかな形状比較
        var   sa       = a.bounds.size;
        var   sb       = b.bounds.size;
        // Unlike the other two terms this one is not normalized, so it grows with model scale;
        // sizes (1,2,1) vs (1,1.5,1) give 0.5.
        float boundDiff = Mathf.Abs(sa.x - sb.x) + Mathf.Abs(sa.y - sb.y) + Mathf.Abs(sa.z - sb.z);
        // Worked total with the numbers above: 0.2×3 + 0.5×2 + 0.5×0.1 = 0.6 + 1.0 + 0.05 = 1.65,
        // so vertex and submesh mismatch dominate unless bounds differ by several units.
        return vertDiff * 3f + subDiff * 2f + boundDiff * 0.1f;
    }

    // ── マテリアルコピー ──────────────────────────────────────────────────

    private static readonly Color[] RuntimePreviewFallbackColors =
    {
        new Color(0.46f, 0.47f, 0.48f, 1f),
        new Color(0.60f, 0.55f, 0.51f, 1f),
        new Color(0.30f, 0.32f, 0.35f, 1f),
        new Color(0.62f, 0.57f, 0.61f, 1f)
    };

    /// <summary>
    /// Copies one property only when both materials declare it; the type passed in decides which
    /// getter and setter pair is used, and returns whether a copy happened.
    /// </summary>
    private static bool TryCopyProperty(Material src, Material dst, string propertyName, ShaderPropertyType propertyType)
    {
        if (src == null || dst == null || string.IsNullOrWhiteSpace(propertyName)) return false;
        if (!src.HasProperty(propertyName) || !dst.HasProperty(propertyName)) return false;

        switch (propertyType)
        {
            case ShaderPropertyType.Color:
                dst.SetColor(propertyName, src.GetColor(propertyName));
                return true;
            case ShaderPropertyType.Vector:
                dst.SetVector(propertyName, src.GetVector(propertyName));
                return true;
            case ShaderPropertyType.Float:
            case ShaderPropertyType.Range:
                dst.SetFloat(propertyName, src.GetFloat(propertyName));
                return true;
            // Textures also carry their tiling and offset, so a copied map keeps the UV layout it
            // had on the source.
            case ShaderPropertyType.Texture:
                dst.SetTexture(propertyName, src.GetTexture(propertyName));
                dst.SetTextureScale(propertyName, src.GetTextureScale(propertyName));
                dst.SetTextureOffset(propertyName, src.GetTextureOffset(propertyName));
                return true;
        }

        // Any property type not handled above is left untouched and reported as not copied.
        return false;
    }

    /// <summary>
    /// Walks every property the source shader declares and copies those the destination also has,
    /// then explicitly retries the common base-color, map and surface names.
    /// </summary>
    private static void CopySurfaceProperties(Material src, Material dst)
    {
        if (src == null || dst == null || src.shader == null) return;

        int propertyCount = src.shader.GetPropertyCount();
        for (int i = 0; i < propertyCount; i++)
        {
            string propertyName = src.shader.GetPropertyName(i);
            ShaderPropertyType propertyType = src.shader.GetPropertyType(i);
            TryCopyProperty(src, dst, propertyName, propertyType);
        }

        // When the loop already covered one of these names, this repeats the copy with the same
        // value.
        TryCopyProperty(src, dst, "_BaseMap",   ShaderPropertyType.Texture);
        TryCopyProperty(src, dst, "_MainTex",   ShaderPropertyType.Texture);
        TryCopyProperty(src, dst, "_BaseColor", ShaderPropertyType.Color);
        TryCopyProperty(src, dst, "_Color",     ShaderPropertyType.Color);
        TryCopyProperty(src, dst, "_BumpMap",   ShaderPropertyType.Texture);
        TryCopyProperty(src, dst, "_MetallicGlossMap", ShaderPropertyType.Texture);
        TryCopyProperty(src, dst, "_OcclusionMap",     ShaderPropertyType.Texture);
        TryCopyProperty(src, dst, "_EmissionMap",      ShaderPropertyType.Texture);
        TryCopyProperty(src, dst, "_Metallic",         ShaderPropertyType.Float);
        TryCopyProperty(src, dst, "_Smoothness",       ShaderPropertyType.Float);
        TryCopyProperty(src, dst, "_Cutoff",           ShaderPropertyType.Float);

        // Emission is turned on in the destination when the source either has the keyword or is
        // flagged for realtime emissive GI; this method never turns the keyword off.
        if (src.IsKeywordEnabled("_EMISSION") || (src.globalIlluminationFlags & MaterialGlobalIlluminationFlags.RealtimeEmissive) != 0)
        {
            dst.EnableKeyword("_EMISSION");
        }
    }

    /// <summary>
    /// Returns a new material for one slot, so the rig's and the generated model's material assets
    /// are not edited in place.
    /// </summary>
    private static Material BuildTransferredMaterial(Material src, Material dstTemplate)
    {
        if (src == null && dstTemplate == null) return null;
        // An empty generated slot still yields a fresh clone of the rig's material instead of
        // null.
        if (src == null) return new Material(dstTemplate);

        // The clone keeps the generated material's shader, so only properties that shader declares
        // can receive values below.
        Material result = new Material(src);
        if (dstTemplate != null)
        {
            // Template values go in first and source values second, so wherever both declare a
            // property the generated model's value wins.
            CopySurfaceProperties(dstTemplate, result);
            CopySurfaceProperties(src, result);
        }

        return result;
    }

    /// <summary>
    /// Returns the first named shader that exists and can run on the current GPU, skipping blank
    /// names; null if none qualify.
    /// </summary>
    private static Shader FindSupportedShader(params string[] shaderNames)
    {
        if (shaderNames == null) return null;
        foreach (string shaderName in shaderNames)
        {
            if (string.IsNullOrWhiteSpace(shaderName)) continue;
            Shader shader = Shader.Find(shaderName);
            if (shader != null && shader.isSupported) return shader;
        }

        return null;
    }

    /// <summary>
    /// Looks for an unlit shader in a fixed order: a Resources asset, a named shader, a
    /// pipeline-specific list chosen from the active pipeline asset's type name, the built-in list,
    /// then one broad list. needsTexture puts texture-capable shaders ahead of color-only ones. May
    /// return null.
    /// </summary>
    private static Shader FindPreferredUnlitShader(bool needsTexture = false)
    {
        Shader previewShader = Resources.Load<Shader>("RM_RuntimePreviewUnlit");
        if (previewShader != null && previewShader.isSupported) return previewShader;

        Shader shippedShader = Shader.Find("Origin/RuntimePreviewUnlit");
        if (shippedShader != null && shippedShader.isSupported) return shippedShader;

        // A null pipeline asset means the built-in pipeline, so the URP and HDRP branches are
        // skipped.
        RenderPipelineAsset rp = GraphicsSettings.currentRenderPipeline;
        if (rp != null)
        {
            // The pipeline is identified by a substring of its type name, so no pipeline package
            // needs to be referenced at compile time.
            string rpName = rp.GetType().FullName ?? string.Empty;
            if (rpName.IndexOf("Universal", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Shader urpUnlit = needsTexture
                    ? FindSupportedShader("Universal Render Pipeline/Unlit", "Unlit/Texture", "Sprites/Default", "UI/Default", "glTF/Unlit")
                    : FindSupportedShader("Universal Render Pipeline/Unlit", "Unlit/Color", "Unlit/Texture", "Sprites/Default", "UI/Default");
                if (urpUnlit != null) return urpUnlit;
            }

            if (rpName.IndexOf("HDRenderPipeline", StringComparison.OrdinalIgnoreCase) >= 0 ||
                rpName.IndexOf("HighDefinition", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                Shader hdrpUnlit = needsTexture
                    ? FindSupportedShader("HDRP/Unlit", "Unlit/Texture", "Sprites/Default", "UI/Default", "glTF/Unlit")
                    : FindSupportedShader("HDRP/Unlit", "Unlit/Color", "Unlit/Texture", "Sprites/Default", "UI/Default");
                if (hdrpUnlit != null) return hdrpUnlit;
            }
        }

        Shader builtInUnlit = needsTexture
            ? FindSupportedShader("Unlit/Texture", "Sprites/Default", "UI/Default", "glTF/Unlit")
            : FindSupportedShader("Unlit/Color", "Unlit/Texture", "Sprites/Default", "UI/Default");
        if (builtInUnlit != null) return builtInUnlit;

        // Last resort tries every candidate regardless of the detected pipeline, in case detection
        // missed a pipeline whose unlit shader is still available.
        return needsTexture
            ? FindSupportedShader("Universal Render Pipeline/Unlit", "HDRP/Unlit", "Unlit/Texture", "Sprites/Default", "UI/Default", "Unlit/Color", "glTF/Unlit")
            : FindSupportedShader("Universal Render Pipeline/Unlit", "HDRP/Unlit", "Unlit/Color", "Unlit/Texture", "Sprites/Default", "UI/Default", "glTF/Unlit");
    }

    private static Texture FindPrimaryTexture(Material source)
    {
        // The property name is not needed by callers of this overload.
        string unusedPropertyName;
        return TryFindPrimaryTexture(source, out unusedPropertyName);
    }

    /// <summary>
    /// Returns the first listed property that exists and actually holds a texture; a declared but
    /// empty slot is skipped. propertyName stays empty when nothing is found.
    /// </summary>
    private static Texture TryFindPrimaryTexture(Material source, out string propertyName)
    {
        propertyName = string.Empty;
        if (source == null) return null;
        string[] textureProps = { "_BaseMap", "_MainTex", "baseColorTexture", "_BaseColorMap", "_BaseColorTexture" };
        foreach (string propName in textureProps)
        {
            if (!source.HasProperty(propName)) continue;
            Texture tex = source.GetTexture(propName);
            if (tex != null)
            {
                propertyName = propName;
                return tex;
            }
        }

        return null;
    }

    /// <summary>
    /// Treats null, GPU-unsupported, and Unity's error or missing-shader placeholders (matched by
    /// name) as unusable.
    /// </summary>
    private static bool IsMissingOrUnsupportedShader(Shader shader)
    {
        if (shader == null) return true;
        if (!shader.isSupported) return true;

        string shaderName = shader.name ?? string.Empty;
        return shaderName.IndexOf("ShaderMissing", StringComparison.OrdinalIgnoreCase) >= 0 ||
               shaderName.IndexOf("InternalErrorShader", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Counts material slots, not distinct materials, so one material used in two slots counts
    /// twice.
    /// </summary>
    public static int CountTexturedTransferMaterials(GameObject root)
    {
        if (root == null) return 0;

        int count = 0;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null) continue;
            Material[] materials = renderer.sharedMaterials;
            if (materials == null) continue;

            foreach (Material material in materials)
            {
                if (material == null) continue;
                if (IsMissingOrUnsupportedShader(material.shader)) continue;
                if (FindPrimaryTexture(material) != null) count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Unlike the texture lookup, the first declared color property is returned even if its value
    /// is black; white when none is declared or the source is null.
    /// </summary>
    private static Color FindPrimaryColor(Material source)
    {
        if (source == null) return Color.white;
        string[] colorProps = { "_BaseColor", "_Color", "baseColorFactor" };
        foreach (string propName in colorProps)
        {
            if (source.HasProperty(propName))
            {
                return source.GetColor(propName);
            }
        }

        return Color.white;
    }

    /// <summary>
    /// Exact, case-sensitive shader names that count as already preview-ready.
    /// </summary>
    private static bool IsKnownPreviewShader(Shader shader)
    {
        if (shader == null) return false;
        string shaderName = shader.name ?? string.Empty;
        return string.Equals(shaderName, "Origin/RuntimePreviewUnlit", StringComparison.Ordinal) ||
               string.Equals(shaderName, "Universal Render Pipeline/Unlit", StringComparison.Ordinal) ||
               string.Equals(shaderName, "glTF/Unlit", StringComparison.Ordinal) ||
               string.Equals(shaderName, "Unlit/Texture", StringComparison.Ordinal) ||
               string.Equals(shaderName, "Unlit/Color", StringComparison.Ordinal) ||
               string.Equals(shaderName, "Sprites/Default", StringComparison.Ordinal) ||
               string.Equals(shaderName, "UI/Default", StringComparison.Ordinal);
    }

    /// <summary>
    /// A material is preview-ready either by carrying the name suffix
    /// BuildRuntimePreviewVisibleMaterial gives its output or by using a known preview shader, so
    /// running the preview pass twice leaves earlier results as they are.
    /// </summary>
    private static bool IsRuntimePreviewVisibleMaterial(Material material)
    {
        if (material == null) return false;
        if (!string.IsNullOrWhiteSpace(material.name) &&
            material.name.IndexOf("_RuntimePreviewVisible", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            return true;
        }

        return IsKnownPreviewShader(material.shader);
    }

    /// <summary>
    /// Writes 0 to whichever cull property exists, which is Off in Unity's CullMode, so back faces
    /// render too.
    /// </summary>
    private static void SetPreviewMaterialCullOff(Material material)
    {
        if (material == null) return;
        if (material.HasProperty("_Cull")) material.SetFloat("_Cull", 0f);
        if (material.HasProperty("_CullMode")) material.SetFloat("_CullMode", 0f);
    }

    /// <summary>
    /// Sets every known base-color name the shader declares, covering URP, built-in and glTF-style
    /// naming.
    /// </summary>
    private static void SetPreviewMaterialColor(Material material, Color color)
    {
        if (material == null) return;
        if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
        if (material.HasProperty("_Color")) material.SetColor("_Color", color);
        if (material.HasProperty("baseColorFactor")) material.SetColor("baseColorFactor", color);
    }

    /// <summary>
    /// Does nothing when there is no texture, so an untextured preview keeps its color and its
    /// shader's default map.
    /// </summary>
    private static void SetPreviewMaterialTexture(Material material, Texture texture, Vector2 scale, Vector2 offset)
    {
        if (material == null || texture == null) return;

        string[] textureProps = { "_BaseMap", "_MainTex", "baseColorTexture", "_BaseColorTexture" };
        foreach (string propName in textureProps)
        {
            if (!material.HasProperty(propName)) continue;
            material.SetTexture(propName, texture);
            material.SetTextureScale(propName, scale);
            material.SetTextureOffset(propName, offset);
        }
    }

    /// <summary>
    /// Builds an unlit copy of one slot's material for preview. Already preview-ready materials are
    /// returned unchanged but have culling turned off in place, which affects every renderer
    /// sharing them. usedContrastTint reports that an empty slot was filled with the fallback
    /// color.
    /// </summary>
    private static Material BuildRuntimePreviewVisibleMaterial(Material source, Color fallbackColor, out bool usedContrastTint)
    {
        usedContrastTint = false;

        if (source != null && IsRuntimePreviewVisibleMaterial(source))
        {
            SetPreviewMaterialCullOff(source);
            return source;
        }

        string texturePropImported;
        Texture importedTexture = TryFindPrimaryTexture(source, out texturePropImported);
        // When no unlit shader exists, lit shaders are tried, then the source's own shader.
        Shader previewShader = FindPreferredUnlitShader(importedTexture != null) ??
                               FindSupportedShader("Universal Render Pipeline/Lit", "Standard");
        if (previewShader == null && source != null)
        {
            previewShader = source.shader;
        }
        // With no usable shader at all the slot is returned as it was, which may be null.
        if (previewShader == null) return source;

        // Queue 2000 is Unity's Geometry queue, so previews draw as opaque regardless of the
        // source's queue.
        var preview = new Material(previewShader)
        {
            name = string.IsNullOrWhiteSpace(source != null ? source.name : null)
                ? "Meshy_RuntimePreviewVisible"
                : source.name + "_RuntimePreviewVisible",
            renderQueue = 2000
        };

        // The fallback color is used only for empty slots; a real material keeps its own color.
        Color previewColor = source != null ? FindPrimaryColor(source) : fallbackColor;
        usedContrastTint = source == null;

        Vector2 scale = Vector2.one;
        Vector2 offset = Vector2.zero;
        // Tiling and offset come from whichever property the texture was found in; otherwise the
        // defaults (1,1) and (0,0) stay.
        if (source != null && !string.IsNullOrWhiteSpace(texturePropImported) && source.HasProperty(texturePropImported))
        {
            scale = source.GetTextureScale(texturePropImported);
            offset = source.GetTextureOffset(texturePropImported);
        }

        SetPreviewMaterialTexture(preview, importedTexture, scale, offset);
        SetPreviewMaterialColor(preview, previewColor);
        SetPreviewMaterialCullOff(preview);
        return preview;
    }

    /// <summary>
    /// Returns either the source itself or a new unlit material carrying the source's main texture,
    /// color and tiling; callers detect a conversion by reference comparison.
    /// </summary>
    private static Material BuildFlatUnlitMaterial(Material source)
    {
        if (source == null) return null;

        Texture mainTexture = FindPrimaryTexture(source);

        Shader unlitShader = FindPreferredUnlitShader(mainTexture != null);
        // Without any unlit shader the slot stays unchanged rather than losing its material.
        if (unlitShader == null) return source;

        // 既にシンプルなunlit系ならそのまま使う
        if (source.shader != null)
        {
            if (string.Equals(source.shader.name, "Universal Render Pipeline/Unlit", StringComparison.Ordinal) ||
                string.Equals(source.shader.name, "glTF/Unlit", StringComparison.Ordinal) ||
                string.Equals(source.shader.name, "Unlit/Texture", StringComparison.Ordinal) ||
                string.Equals(source.shader.name, "Unlit/Color", StringComparison.Ordinal) ||
                string.Equals(source.shader.name, "Sprites/Default", StringComparison.Ordinal) ||
                string.Equals(source.shader.name, "UI/Default", StringComparison.Ordinal))
            {
                return source;
            }
        }

        // Keeps the source's render queue, unlike the preview path, so transparent-queue materials
        // stay in their queue.
        var flat = new Material(unlitShader)
        {
            name = string.IsNullOrWhiteSpace(source.name) ? "MeshyFlatUnlit" : source.name + "_FlatUnlit",
            renderQueue = source.renderQueue
        };

        Color baseColor = FindPrimaryColor(source);

        // テクスチャと基本色を設定
        if (flat.HasProperty("_BaseMap") && mainTexture != null) flat.SetTexture("_BaseMap", mainTexture);
        if (flat.HasProperty("_MainTex") && mainTexture != null) flat.SetTexture("_MainTex", mainTexture);
        if (flat.HasProperty("baseColorTexture") && mainTexture != null) flat.SetTexture("baseColorTexture", mainTexture);
        if (flat.HasProperty("_BaseColor")) flat.SetColor("_BaseColor", baseColor);
        if (flat.HasProperty("_Color")) flat.SetColor("_Color", baseColor);
        if (flat.HasProperty("baseColorFactor")) flat.SetColor("baseColorFactor", baseColor);

        // Tiling is read from _BaseMap when the source declares it, otherwise from _MainTex, and
        // written to both names on the flat material when present.
        if (mainTexture != null)
        {
            if (source.HasProperty("_BaseMap"))
            {
                if (flat.HasProperty("_BaseMap"))
                {
                    flat.SetTextureScale("_BaseMap", source.GetTextureScale("_BaseMap"));
                    flat.SetTextureOffset("_BaseMap", source.GetTextureOffset("_BaseMap"));
                }
                if (flat.HasProperty("_MainTex"))
                {
                    flat.SetTextureScale("_MainTex", source.GetTextureScale("_BaseMap"));
                    flat.SetTextureOffset("_MainTex", source.GetTextureOffset("_BaseMap"));
                }
            }
            else if (source.HasProperty("_MainTex"))
            {
                if (flat.HasProperty("_BaseMap"))
                {
                    flat.SetTextureScale("_BaseMap", source.GetTextureScale("_MainTex"));
                    flat.SetTextureOffset("_BaseMap", source.GetTextureOffset("_MainTex"));
                }
                if (flat.HasProperty("_MainTex"))
                {
                    flat.SetTextureScale("_MainTex", source.GetTextureScale("_MainTex"));
                    flat.SetTextureOffset("_MainTex", source.GetTextureOffset("_MainTex"));
                }
            }
        }

        return flat;
    }

    /// <summary>
    /// Produces one material per destination slot. slotCount is the mesh's submesh count, or the
    /// current material count when no mesh is found, and at least 1. Surplus slots reuse the last
    /// source material; e.g. two source materials on a four-submesh mesh give slots 2 and 3 the
    /// second source material.
    /// </summary>
    private static Material[] BuildTransferredMaterials(Renderer destination, Material[] srcMats)
    {
        // An empty result tells callers to leave the renderer's materials untouched.
        if (destination == null || srcMats == null || srcMats.Length == 0)
        {
            return Array.Empty<Material>();
        }

        Mesh mesh = GetMesh(destination);
        int slotCount = Mathf.Max(1, mesh != null ? mesh.subMeshCount : destination.sharedMaterials.Length);
        Material[] dstMats = destination.sharedMaterials ?? Array.Empty<Material>();
        Material[] results = new Material[slotCount];

        for (int s = 0; s < slotCount; s++)
        {
            Material src = srcMats[Mathf.Clamp(s, 0, srcMats.Length - 1)];
            // The rig's existing material for the same slot, clamped the same way, serves as the
            // property template; null when the renderer has none.
            Material dstTemplate = dstMats.Length > 0 ? dstMats[Mathf.Clamp(s, 0, dstMats.Length - 1)] : null;
            results[s] = BuildTransferredMaterial(src, dstTemplate);
        }

        return results;
    }

    // ── Transfer（ルート間）────────────────────────────────────────────────

    /// <summary>
    /// <paramref name="genRoot"/> 内のレンダラーのマテリアルを
    /// <paramref name="rigRoot"/> 内の対応子メッシュへコピーする。
    ///
    /// アルゴリズム: リグ側メッシュを頂点数の多い順に走査し、
    /// 未使用の生成メッシュからスコア最小のものを貪欲に一対一で割り当てる。
    /// </summary>
    /// <returns>転写に成功した数</returns>
    public static int Transfer(GameObject genRoot, GameObject rigRoot)
    {
        // Returns the number of rig renderers that received materials.
        if (genRoot == null || rigRoot == null) return 0;

        // Generated renderers are not pre-filtered; Collect drops those without a mesh.
        Renderer[] gRs = genRoot.GetComponentsInChildren<Renderer>(true);
        Renderer[] cRs = rigRoot.GetComponentsInChildren<Renderer>(true)
                                .Where(r => r is SkinnedMeshRenderer
                                         || r.GetComponent<MeshFilter>() != null)
                                .ToArray();

        RendInfo[] gInfos = Collect(gRs);

        // リグ側メッシュを頂点数の多い順に走査
        var genOrdered = Collect(cRs)
                             .OrderByDescending(x => x.verts)
                             .ToList();

        // Generated renderers already assigned to a rig mesh, which keeps the pairing one-to-one.
        var q = new HashSet<Renderer>();
        var matched = 0;

        foreach (var gi in genOrdered)
        {
            RendInfo best      = default;
            float    bestScore = float.MaxValue;

            foreach (var ci in gInfos)
            {
                if (q.Contains(ci.renderer)) continue;
                float s = Score(gi, ci);
                // Strict less-than keeps the earliest generated record on equal scores.
                if (s < bestScore) { bestScore = s; best = ci; }
            }

            // No unused generated mesh is left, so this rig mesh keeps its materials.
            if (best.renderer == null) continue;

            var src = best.renderer.sharedMaterials;          // 生成側からコピー
            var dst   = gi.renderer;
            // A generated renderer with no materials is skipped without being marked used, so a
            // later rig mesh can still pick it.
            if (src == null || src.Length == 0) continue;

            Material[] copied = BuildTransferredMaterials(dst, src);
            if (copied.Length > 0) dst.sharedMaterials = copied;

            q.Add(best.renderer);
            matched++;
        }

        return matched;
    }

    /// <summary>
    /// Copies the materials of the first transform named Node-0 under genRoot onto every mesh
    /// renderer under the first transform named char1 under rigRoot, matching names
    /// case-insensitively; returns how many renderers were updated.
    /// </summary>
    public static int TransferNode0ToChar1(GameObject genRoot, GameObject rigRoot)
    {
        if (genRoot == null || rigRoot == null) return 0;

        Transform genNode0 = null;
        // The search includes the root itself and inactive objects, in Unity's depth-first order.
        foreach (Transform child in genRoot.GetComponentsInChildren<Transform>(true))
        {
            if (!string.Equals(child.name, "Node-0", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            genNode0 = child;
            break;
        }

        Transform rigChar1 = null;
        foreach (Transform child in rigRoot.GetComponentsInChildren<Transform>(true))
        {
            if (!string.Equals(child.name, "char1", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            rigChar1 = child;
            break;
        }

        if (genNode0 == null || rigChar1 == null) return 0;

        // Only a renderer on the Node-0 object itself is used, not one on its children.
        Renderer sourceRenderer = genNode0.GetComponent<Renderer>();
        if (sourceRenderer == null) return 0;

        Material[] sourceMaterials = sourceRenderer.sharedMaterials;
        if (sourceMaterials == null || sourceMaterials.Length == 0) return 0;

        int applied = 0;
        // Includes char1's own renderer; each destination gets its own fresh clones built against
        // its own slot count.
        foreach (Renderer destination in rigChar1.GetComponentsInChildren<Renderer>(true))
        {
            Mesh mesh = destination is SkinnedMeshRenderer smr
                ? smr.sharedMesh
                : destination.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh == null) continue;

            Material[] copied = BuildTransferredMaterials(destination, sourceMaterials);
            if (copied.Length == 0) continue;

            destination.sharedMaterials = copied;
            applied++;
        }

        return applied;
    }

    /// <summary>
    /// Replaces each renderer's materials with flat unlit versions and returns how many slots
    /// changed.
    /// </summary>
    public static int ApplyFlatUnlitLook(GameObject root, bool disableShadows = true)
    {
        if (root == null) return 0;

        int converted = 0;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

        foreach (Renderer renderer in renderers)
        {
            if (renderer == null) continue;

            if (disableShadows)
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            // 合成写真では常にキャラを表示する
            renderer.forceRenderingOff = false;
            // Recomputing bounds every frame keeps an animated skinned mesh from being culled when
            // its bones move outside the stored bounds.
            if (renderer is SkinnedMeshRenderer smr)
            {
                smr.updateWhenOffscreen = true;
            }

            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0) continue;

            // Built in full so slots that keep their material keep their position in the array.
            var flatMaterials = new Material[materials.Length];
            bool changed = false;

            for (int i = 0; i < materials.Length; i++)
            {
                Material src = materials[i];
                flatMaterials[i] = BuildFlatUnlitMaterial(src);
                if (!ReferenceEquals(flatMaterials[i], src))
                {
                    changed = true;
                    converted++;
                }
            }

            // The renderer is reassigned only when at least one slot changed, leaving untouched
            // renderers on their shared array.
            if (changed)
            {
                renderer.sharedMaterials = flatMaterials;
            }
        }

        // マークがあれば逆光用のリムライトをマテリアルに焼き込む
        ApplyRimLightIfMarked(root);

        return converted;
    }

    /// <summary>
    /// RM_BustRimLightMarker があるルート配下の全マテリアルに
    /// _RimColor / _RimIntensity / _RimPower / _RimTopBias を書き込む。
    /// ApplyFlatUnlitLook 完了後、または ApplyRuntimePreviewVisibleLook 後に呼ばれる。
    /// 戻り値は書き込んだマテリアル数（マーカー無しなら 0）。
    /// </summary>
    public static int ApplyRimLightIfMarked(GameObject root)
    {
        // Returns how many material slots received rim values.
        if (root == null) return 0;

        // The marker is looked for on root and its ancestors first, then among descendants,
        // inactive objects included.
        var marker = root.GetComponentInParent<RM_BustRimLightMarker>(true)
                  ?? root.GetComponentInChildren<RM_BustRimLightMarker>(true);
        if (marker == null) return 0;

        int applied = 0;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer r in renderers)
        {
            if (r == null) continue;
            // Writes go to the shared materials themselves, so other renderers using the same
            // material also change.
            Material[] mats = r.sharedMaterials;
            if (mats == null) continue;
            foreach (Material m in mats)
            {
                if (m == null) continue;
                // Only shaders that declare _RimIntensity take rim values; the other three
                // properties are assumed to exist alongside it.
                if (!m.HasProperty("_RimIntensity")) continue;
                m.SetColor("_RimColor",    marker.rimColor);
                m.SetFloat("_RimIntensity", marker.rimIntensity);
                m.SetFloat("_RimPower",     marker.rimPower);
                m.SetFloat("_RimTopBias",   marker.rimTopBias);
                applied++;
            }
        }
        return applied;
    }

    /// <summary>
    /// Replaces every slot with a preview-ready unlit material, logs a summary when a prefix is
    /// given, and returns how many slots were replaced.
    /// </summary>
    public static int ApplyRuntimePreviewVisibleLook(GameObject root, string logPrefix = null, bool disableShadows = true)
    {
        if (root == null) return 0;

        int converted = 0;
        int contrastTinted = 0;
        Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);

        for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
        {
            Renderer renderer = renderers[rendererIndex];
            if (renderer == null) continue;

            if (disableShadows)
            {
                renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                renderer.receiveShadows = false;
            }

            Material[] materials = renderer.sharedMaterials;
            if (materials == null || materials.Length == 0)
            {
                // A renderer with no materials gets one empty slot, so it receives a
                // fallback-colored material instead of staying invisible.
                materials = new Material[1];
            }

            var previewMaterials = new Material[materials.Length];
            bool changed = false;
            for (int materialIndex = 0; materialIndex < materials.Length; materialIndex++)
            {
                // Fallback colors rotate over renderer and slot index; e.g. renderer 2, slot 3
                // gives (2+3) % 4 = 1, the second color, so neighboring parts differ.
                Color fallback = RuntimePreviewFallbackColors[(rendererIndex + materialIndex) % RuntimePreviewFallbackColors.Length];
                bool usedContrastTint;
                Material preview = BuildRuntimePreviewVisibleMaterial(materials[materialIndex], fallback, out usedContrastTint);
                previewMaterials[materialIndex] = preview;

                // Reference comparison separates a newly built material from a returned source; a
                // null slot that could not be filled compares equal and is not counted.
                if (!ReferenceEquals(preview, materials[materialIndex]))
                {
                    changed = true;
                    converted++;
                }
                if (usedContrastTint)
                {
                    contrastTinted++;
                }
            }

            if (changed)
            {
                renderer.sharedMaterials = previewMaterials;
            }
        }

        if (!string.IsNullOrWhiteSpace(logPrefix) && (converted > 0 || contrastTinted > 0))
        {
            // Names the shader the color-only lookup would pick, which can differ from the
            // textured shader some slots actually received.
            string shaderName = FindPreferredUnlitShader()?.name ?? "<fallback>";
            Debug.Log($"[{logPrefix}][PreviewMaterial] converted={converted} contrastTinted={contrastTinted} shader={shaderName}");
        }

        // マークがあれば逆光用リムライトを最終的に書き込む
        ApplyRimLightIfMarked(root);

        return converted;
    }
}
