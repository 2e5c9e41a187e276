/*
 * Bakes an expression image onto a copy of the face's base texture by projecting it through a
 * disabled camera onto the skinned mesh and writing each covered pixel's color at the mesh UV
 * underneath it. The entry method gathers a baked mesh, the projection triangles, a per-triangle
 * allow filter and a source-pixel mask, then hands them to the rasterizer. The rasterizer keeps
 * the nearest surface sample for each expression pixel and splats the chosen colors into the base
 * pixels; seam padding and texture setup follow. Helper methods build the masks: the content mask
 * drops transparent and near-white pixels, the head restriction trims it to a tapered window, and
 * ellipse tests in UV space describe eye, brow, mouth and face regions. Failure paths destroy
 * whatever texture or camera object they have already created, log a reason and return null.
 * Shared state includes sourceRenderer, headBone, the patch settings, the neutral baked mesh
 * snapshot and the bust-mode and head-weight flags.
 */
using System;
using System.Linq;
using UnityEngine;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Returns the texture produced by CloneReadableTexture with the projected pixels written into
    /// it, or null on any failure. The steps have to run in order: mesh, triangles, filter, source
    /// mask, rasterize, pad, apply.
    /// </summary>
    private Texture2D BakeExpressionToProjectionTexture(string expressionKey, Texture2D expressionTexture)
    {
        // All three inputs are needed. The expression supplies colors, the renderer supplies
        // geometry and UVs, and the readable base supplies the pixels that stay in place wherever
        // nothing is projected.
        if (expressionTexture == null || sourceRenderer == null || _originalProjectionTextureReadable == null)
        {
            LogBakeProjectionFailure(expressionKey, $"missing expression/source/base texture expression={expressionTexture != null} sourceRenderer={sourceRenderer != null} baseTexture={_originalProjectionTextureReadable != null}");
            return null;
        }

        // Output = copy of the ORIGINAL base texture; only projected pixels are overwritten.
        Texture2D result = CloneReadableTexture(_originalProjectionTextureReadable);
        if (result == null) { LogBakeProjectionFailure(expressionKey, "base texture clone unavailable."); return null; }

        // Bake the current skinned pose during the bind-pose frame or when no neutral
        // snapshot exists yet; otherwise reuse the stored neutral mesh.
        bool bakeCurrentPose = _bindPoseFrameActive || _neutralBakedMesh == null;
        // The scope holds the temporary baked mesh. It is disposed in the finally block, so the
        // mesh is released on every return path, including early failures.
        RM_TempBakedMeshScope scope = bakeCurrentPose
            ? new RM_TempBakedMeshScope(sourceRenderer)
            : default;
        try
        {
            // Positions come from this mesh, while triangles, bone weights and UVs come from
            // sourceRenderer.sharedMesh. Indexing one with the other only works if both have the
            // same vertex order and count.
            Mesh bakedMesh = bakeCurrentPose ? scope.Mesh : _neutralBakedMesh;
            if (bakedMesh == null || bakedMesh.vertexCount == 0)
            {
                UnityEngine.Object.Destroy(result);
                LogBakeProjectionFailure(expressionKey, "baked mesh unavailable.");
                return null;
            }

            // The camera stays disabled and never renders. In this method it only converts world
            // points to viewport points inside the rasterizer, so its placement depends entirely
            // on ConfigureCaptureCamera.
            GameObject captureObj = new GameObject("RuntimeFaceProjectionCamera");
            Camera probeCamera = captureObj.AddComponent<Camera>();
            probeCamera.enabled = false;
            ConfigureCaptureCamera(probeCamera);

            Mesh sharedMesh = sourceRenderer.sharedMesh;
            if (!CanReadMeshProjectionData(sharedMesh))
            {
                UnityEngine.Object.Destroy(result);
                UnityEngine.Object.Destroy(captureObj);
                LogBakeProjectionFailure(expressionKey, $"shared mesh is not readable mesh={(sharedMesh != null ? sharedMesh.name : "<null>")}");
                return null;
            }

            int[] triangles = GetProjectionTriangles(sharedMesh);
            BoneWeight[] boneWeights = sharedMesh != null ? sharedMesh.boneWeights : null;
            // The index is looked up in sourceRenderer.bones because BoneWeight bone indices refer
            // to positions in that array.
            int headBoneIndex = sourceRenderer != null && headBone != null
                ? Array.IndexOf(sourceRenderer.bones, headBone)
                : -1;
            if (headBoneIndex < 0)
            {
                UnityEngine.Object.Destroy(result);
                UnityEngine.Object.Destroy(captureObj);
                LogBakeProjectionFailure(expressionKey, $"head bone index not found in renderer bones. head={(headBone != null ? headBone.name : "<null>")}");
                return null;
            }

            // Triangles rejected here never reach the rasterizer. The same flags also feed the
            // non-allowed UV mask used by seam padding.
            bool[] allowedTriangles = BuildAllowedProjectionTriangles(bakedMesh, triangles, boneWeights, headBoneIndex);
            if (allowedTriangles == null)
            {
                UnityEngine.Object.Destroy(result);
                UnityEngine.Object.Destroy(captureObj);
                LogBakeProjectionFailure(expressionKey, "allowed triangle filter unavailable.");
                return null;
            }

            Color32[] basePixels = result.GetPixels32();
            Color32[] exprPixels = expressionTexture.GetPixels32();
            if (basePixels == null || exprPixels == null || exprPixels.Length == 0)
            {
                UnityEngine.Object.Destroy(result);
                UnityEngine.Object.Destroy(captureObj);
                LogBakeProjectionFailure(expressionKey, "texture pixels unavailable.");
                return null;
            }

            int exprWidth = expressionTexture.width;
            int exprHeight = expressionTexture.height;
            // The content mask removes transparent and near-white pixels. The head restriction
            // then trims what remains to a tapered window; either step can return null.
            bool[] sourceProjectionSelected = BuildSourceContentMask(exprPixels, exprWidth, exprHeight);
            sourceProjectionSelected = RestrictSourceSelectionToHead(sourceProjectionSelected, exprWidth, exprHeight);
            // sourceSelected receives the same selection as a fresh array. The loop also counts
            // the selected pixels and tracks their bounding box for the empty check and the log.
            bool[] sourceSelected = new bool[exprWidth * exprHeight];
            int sourceMinX = exprWidth;
            int sourceMinY = exprHeight;
            int sourceMaxX = -1;
            int sourceMaxY = -1;
            int sourceProjectionPixels = 0;

            for (int y = 0; y < exprHeight; y++)
            {
                for (int x = 0; x < exprWidth; x++)
                {
                    int exprIndex = y * exprWidth + x;
                    // A null selection skips every pixel, so the bounding box stays empty and the
                    // check below fails the bake.
                    if (sourceProjectionSelected == null || exprIndex < 0 || exprIndex >= sourceProjectionSelected.Length || !sourceProjectionSelected[exprIndex])
                    {
                        continue;
                    }

                    sourceSelected[exprIndex] = true;
                    sourceProjectionPixels++;
                    if (x < sourceMinX) sourceMinX = x;
                    if (y < sourceMinY) sourceMinY = y;
                    if (x > sourceMaxX) sourceMaxX = x;
                    if (y > sourceMaxY) sourceMaxY = y;
                }
            }

            // With nothing selected, the max stays at -1 and the min stays at the width or height.
            // For example, 0 < 512 triggers the failure.
            if (sourceMaxX < sourceMinX || sourceMaxY < sourceMinY)
            {
                UnityEngine.Object.Destroy(result);
                UnityEngine.Object.Destroy(captureObj);
                LogBakeProjectionFailure(expressionKey, "no source content selected.");
                return null;
            }

            // Both masks are sized to the base texture and filled by the rasterizer. projected
            // marks texels that received color, and targetCandidateSelected marks every texel
            // reached by any covered sample.
            bool[] projected = new bool[result.width * result.height];
            bool[] targetCandidateSelected = new bool[result.width * result.height];
            int projectedPixels = RasterizeProjectionTrianglesToTexture(
                expressionKey,
                probeCamera,
                bakedMesh,
                sharedMesh != null ? sharedMesh.uv : null,
                triangles,
                allowedTriangles,
                exprPixels,
                exprWidth,
                exprHeight,
                sourceSelected,
                basePixels,
                result.width,
                result.height,
                projected,
                targetCandidateSelected);
            // allowedTriangles cannot be null at this point, so the count is the number of true
            // flags.
            int allowedTriangleCount = allowedTriangles != null
                ? allowedTriangles.Count(flag => flag)
                : triangles != null
                    ? triangles.Length / 3
                    : 0;
            AppendDebugLog(
                $"BakeExpressionToProjectionTexture key={expressionKey} sourceProjectionPixels={sourceProjectionPixels} projectedPixels={projectedPixels} bbox=({sourceMinX},{sourceMinY})-({sourceMaxX},{sourceMaxY}) baseSize={result.width}x{result.height} exprSize={exprWidth}x{exprHeight} allowedTriangles={allowedTriangleCount} faceMask={limitProjectionToFaceMask} maskCenter={FormatVector2(projectionFaceMaskCenter)} maskRadius={FormatVector2(projectionFaceMaskRadius)} headWeightThreshold={projectionTriangleHeadWeightThreshold:F2} maxHits={projectionMaxSurfaceHits} depthWindow={projectionSurfaceDepthWindow:F3} neutralMeshSnapshot={(_neutralBakedMesh != null)}");

            if (projectedPixels <= 0)
            {
                // The debug images are written before failing, so the masks behind a zero-pixel
                // result can still be inspected.
                SaveProjectionDebugImages(expressionKey, expressionTexture, sourceProjectionSelected, sourceSelected, _originalProjectionTextureReadable, projected, targetCandidateSelected);
                UnityEngine.Object.Destroy(result);
                UnityEngine.Object.Destroy(captureObj);
                LogBakeProjectionFailure(expressionKey, $"no pixels were projected onto the target texture. projectedPixels=0 allowedTriangles={allowedTriangleCount}");
                return null;
            }

            bool[] nonAllowedTriangleUvMask = GetOrBuildNonAllowedTriangleUvMask(
                sharedMesh,
                triangles,
                allowedTriangles,
                result.width,
                result.height);
            // Padding edits basePixels in place, using the projected and candidate masks together
            // with the non-allowed UV mask.
            int paddedPixels = PadProjectedTextureSeams(
                basePixels,
                result.width,
                result.height,
                projected,
                targetCandidateSelected,
                nonAllowedTriangleUvMask);
            if (paddedPixels > 0)
            {
                AppendDebugLog($"BakeExpressionToProjectionTexture seam padding key={expressionKey} paddedPixels={paddedPixels} radius={projectionSeamPaddingRadius}");
            }

            // Pixels are written back only after rasterizing and padding. Apply skips mipmaps and
            // keeps the texture readable, so it can be cloned or read again.
            result.SetPixels32(basePixels);
            result.Apply(updateMipmaps: false, makeNoLongerReadable: false);
            ConfigureProjectedRuntimeTexture(result);
            SaveProjectionDebugImages(expressionKey, expressionTexture, sourceProjectionSelected, sourceSelected, _originalProjectionTextureReadable, projected, targetCandidateSelected);
            // Only the camera object is destroyed here; the caller receives the result texture.
            UnityEngine.Object.Destroy(captureObj);
            return result;
        }
        finally
        {
            scope.Dispose();
        }
    }

    /// <summary>
    /// An empty or whitespace reason shows as &lt;unknown&gt; in the debug log, but the warning
    /// prints the raw reason together with the debug log path.
    /// </summary>
    private void LogBakeProjectionFailure(string expressionKey, string reason)
    {
        string message = "BakeExpressionToProjectionTexture failed: " +
            (string.IsNullOrWhiteSpace(reason) ? "<unknown>" : reason);
        AppendDebugLog(message);
        UnityEngine.Debug.LogWarning($"[FacePatch] BakeExpressionToProjectionTexture failed key={expressionKey}: {reason} debugLog={_debugLogPath}");
    }

    // Returns a per-triangle flag for whether that triangle is "allowed" to
    // project onto the target texture. In bust mode or when head weights are
    // unreliable, the triangle's center must fall inside a patch-frame window;
    // otherwise the average head-bone weight must reach the threshold. In both
    // cases the triangle must face along the patch normal.
    private bool[] BuildAllowedProjectionTriangles(
        Mesh bakedMesh,
        int[] triangles,
        BoneWeight[] boneWeights,
        int headBoneIndex)
    {
        // A null return makes the caller abort the bake rather than project unfiltered triangles.
        if (bakedMesh == null || triangles == null || triangles.Length < 3 || sourceRenderer == null)
        {
            return null;
        }

        Vector3[] vertices = bakedMesh.vertices;
        if (vertices == null || vertices.Length == 0)
        {
            return null;
        }

        Vector3[] normals = bakedMesh.normals;
        // Flags start false, so every triangle skipped by a continue below stays disallowed.
        bool[] allowed = new bool[triangles.Length / 3];
        GetPatchFrameWorldBasis(out _, out Vector3 normal, out _);

        // Compare triangle normals against the patch frame's world-space normal.
        for (int i = 0; i < allowed.Length; i++)
        {
            int triangleOffset = i * 3;
            int i0 = triangles[triangleOffset];
            int i1 = triangles[triangleOffset + 1];
            int i2 = triangles[triangleOffset + 2];
            // Triangles with out-of-range indices are left disallowed instead of throwing.
            if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= vertices.Length || i1 >= vertices.Length || i2 >= vertices.Length)
            {
                continue;
            }

            Vector3 worldA = sourceRenderer.transform.TransformPoint(vertices[i0]);
            Vector3 worldB = sourceRenderer.transform.TransformPoint(vertices[i1]);
            Vector3 worldC = sourceRenderer.transform.TransformPoint(vertices[i2]);
            if (_bustMode || _headWeightsUnreliable)
            {
                Vector3 center = GetPatchLocalCoordinates((worldA + worldB + worldC) / 3f);
                // With patchSize (0.2, 0.3), the triangle's center must lie within |x| ≤ 0.13 and
                // |y| ≤ 0.195 in patch-local space. The depth gate is the larger of a height-based
                // minimum and 1.5 times the bigger patch Z.
                float gateHalfWidth = patchSize.x * 0.65f;
                float gateHalfHeight = patchSize.y * 0.65f;
                float gateHalfDepth = Mathf.Max(
                    patchSize.y * LegacyHeadFrameMinSizeRatio,
                    Mathf.Max(patchFrontZ, patchBackZ) * 1.5f);
                bool withinZGate = center.z >= -gateHalfDepth && center.z <= gateHalfDepth;
                if (Mathf.Abs(center.x) > gateHalfWidth || Mathf.Abs(center.y) > gateHalfHeight || !withinZGate)
                {
                    continue;
                }
            }
            else if (boneWeights != null && boneWeights.Length == vertices.Length && headBoneIndex >= 0)
            {
                // For example, head weights of 1, 1 and 0.4 average to 0.8, which passes a
                // threshold of 0.5.
                float headWeight = GetWeightForBone(boneWeights[i0], headBoneIndex)
                    + GetWeightForBone(boneWeights[i1], headBoneIndex)
                    + GetWeightForBone(boneWeights[i2], headBoneIndex);
                float averageHeadWeight = headWeight / 3f;
                if (averageHeadWeight < projectionTriangleHeadWeightThreshold)
                {
                    continue;
                }
            }

            Vector3 worldNormal;
            if (normals != null && normals.Length == vertices.Length)
            {
                // The three vertex normals are summed without normalizing. Normalizing after
                // TransformDirection gives their average direction in world space.
                Vector3 localNormal = normals[i0] + normals[i1] + normals[i2];
                worldNormal = sourceRenderer.transform.TransformDirection(localNormal).normalized;
            }
            else
            {
                // Without mesh normals, the face normal comes from the winding order, so reversed
                // winding flips its sign.
                Vector3 worldFaceNormal = Vector3.Cross(worldB - worldA, worldC - worldA);
                worldNormal = worldFaceNormal.normalized;
            }
            // facingFlipped negates the patch normal, so triangles facing the opposite way pass
            // instead.
            float facingDot = Vector3.Dot(worldNormal, facingFlipped ? -normal : normal);
            if (facingDot < projectionFaceNormalDotThreshold)
            {
                continue;
            }

            allowed[i] = true;
        }

        return allowed;
    }

    /// <summary>
    /// Returns the submesh for _projectionMaterialIndex when that index is valid; otherwise it
    /// returns all triangles. It returns null for a null or unreadable mesh.
    /// </summary>
    private int[] GetProjectionTriangles(Mesh sharedMesh)
    {
        if (sharedMesh == null)
        {
            return null;
        }

        if (!sharedMesh.isReadable)
        {
            AppendDebugLog("GetProjectionTriangles skipped: mesh is not readable mesh=" + sharedMesh.name);
            return null;
        }

        // An out-of-range material index skips the submesh lookup. A throwing lookup is logged,
        // and both cases fall through to the whole mesh.
        if (_projectionMaterialIndex >= 0 && _projectionMaterialIndex < sharedMesh.subMeshCount)
        {
            try
            {
                return sharedMesh.GetTriangles(_projectionMaterialIndex);
            }
            catch (Exception ex)
            {
                AppendDebugLog($"GetProjectionTriangles fallback materialIndex={_projectionMaterialIndex} error={ex.Message}");
            }
        }

        return sharedMesh.triangles;
    }

    private bool CanBakeProjectionFromCurrentMesh()
    {
        Mesh sharedMesh = sourceRenderer != null ? sourceRenderer.sharedMesh : null;
        return CanReadMeshProjectionData(sharedMesh);
    }

    private bool CanReadMeshProjectionData(Mesh sharedMesh)
    {
        return sharedMesh != null && sharedMesh.isReadable;
    }

    /// <summary>
    /// Treats the expression texture grid as the camera image. Each expression pixel is mapped to
    /// the nearest allowed mesh surface under it, and that surface's UV is recorded. Selected
    /// pixels are then splatted into basePixels at those UVs, and the method returns the summed
    /// count from SplatProjectedPixel.
    /// </summary>
    private int RasterizeProjectionTrianglesToTexture(
        string expressionKey,
        Camera probeCamera,
        Mesh bakedMesh,
        Vector2[] uvs,
        int[] triangles,
        bool[] allowedTriangles,
        Color32[] exprPixels,
        int exprWidth, int exprHeight,
        bool[] sourceSelected,
        Color32[] basePixels, int baseWidth, int baseHeight,
        bool[] targetSelected, bool[] targetCandidateSelected)
    {
        // UVs must match the baked vertex count one to one, because the same triangle indices
        // address both arrays.
        if (probeCamera == null || bakedMesh == null || sourceRenderer == null || triangles == null || triangles.Length < 3 || uvs == null || uvs.Length != bakedMesh.vertexCount)
        {
            AppendDebugLog("RasterizeProjectionTrianglesToTexture skipped: invalid camera/mesh/uv data.");
            return 0;
        }

        Vector3[] vertices = bakedMesh.vertices;
        if (vertices == null || vertices.Length == 0)
        {
            return 0;
        }

        // The depth, UV and coverage buffers are indexed like the expression pixels (y * width +
        // x), not like the base texture.
        int triangleCount = triangles.Length / 3;
        int texturePixelCount = exprWidth * exprHeight;
        float[] nearestDepth = new float[texturePixelCount];
        Vector2[] sampledUV = new Vector2[texturePixelCount];
        bool[] sampleMask = new bool[texturePixelCount];
        for (int i = 0; i < nearestDepth.Length; i++)
        {
            nearestDepth[i] = float.PositiveInfinity;
        }

        for (int tri = 0; tri < triangleCount; tri++)
        {
            if (allowedTriangles != null && (tri >= allowedTriangles.Length || !allowedTriangles[tri]))
            {
                continue;
            }

            int triangleOffset = tri * 3;
            int i0 = triangles[triangleOffset];
            int i1 = triangles[triangleOffset + 1];
            int i2 = triangles[triangleOffset + 2];
            if (i0 < 0 || i1 < 0 || i2 < 0 || i0 >= vertices.Length || i1 >= vertices.Length || i2 >= vertices.Length ||
                i0 >= uvs.Length || i1 >= uvs.Length || i2 >= uvs.Length)
            {
                continue;
            }

            Vector2 uv0 = uvs[i0];
            Vector2 uv1 = uvs[i1];
            Vector2 uv2 = uvs[i2];

            Vector3 world0 = sourceRenderer.transform.TransformPoint(vertices[i0]);
            Vector3 world1 = sourceRenderer.transform.TransformPoint(vertices[i1]);
            Vector3 world2 = sourceRenderer.transform.TransformPoint(vertices[i2]);
            Vector3 viewport0 = probeCamera.WorldToViewportPoint(world0);
            Vector3 viewport1 = probeCamera.WorldToViewportPoint(world1);
            Vector3 viewport2 = probeCamera.WorldToViewportPoint(world2);
            // A viewport z at or below zero means a vertex sits at or behind the camera plane, so
            // the whole triangle is skipped.
            if (viewport0.z <= 0f || viewport1.z <= 0f || viewport2.z <= 0f)
            {
                continue;
            }

            // Viewport 0..1 maps to pixel 0..size-1. For example, x = 0.5 on a 512-wide texture
            // gives 255.5.
            Vector2 raster0 = new Vector2(viewport0.x * (exprWidth - 1), viewport0.y * (exprHeight - 1));
            Vector2 raster1 = new Vector2(viewport1.x * (exprWidth - 1), viewport1.y * (exprHeight - 1));
            Vector2 raster2 = new Vector2(viewport2.x * (exprWidth - 1), viewport2.y * (exprHeight - 1));
            // This is twice the signed area in pixels. Near-zero triangles, such as edge-on ones,
            // are skipped before the barycentric division.
            float rasterArea = (raster1.x - raster0.x) * (raster2.y - raster0.y) - (raster1.y - raster0.y) * (raster2.x - raster0.x);
            if (Mathf.Abs(rasterArea) <= 0.0001f)
            {
                continue;
            }

            // The bounding box is clamped to the texture, so triangles partly off-screen only scan
            // their visible pixels.
            int minX = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(raster0.x, Mathf.Min(raster1.x, raster2.x))), 0, exprWidth - 1);
            int maxX = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(raster0.x, Mathf.Max(raster1.x, raster2.x))), 0, exprWidth - 1);
            int minY = Mathf.Clamp(Mathf.FloorToInt(Mathf.Min(raster0.y, Mathf.Min(raster1.y, raster2.y))), 0, exprHeight - 1);
            int maxY = Mathf.Clamp(Mathf.CeilToInt(Mathf.Max(raster0.y, Mathf.Max(raster1.y, raster2.y))), 0, exprHeight - 1);
            if (maxX < minX || maxY < minY)
            {
                continue;
            }

            for (int y = minY; y <= maxY; y++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    // Coverage is tested at pixel centers, so pixel (3, 7) is sampled at (3.5,
                    // 7.5).
                    Vector2 point = new Vector2(x + 0.5f, y + 0.5f);
                    if (!TryComputeBarycentric(point, raster0, raster1, raster2, out Vector3 bary))
                    {
                        continue;
                    }

                    // The small negative tolerance keeps pixels that lie exactly on an edge shared
                    // by neighboring triangles.
                    if (bary.x < -0.0001f || bary.y < -0.0001f || bary.z < -0.0001f)
                    {
                        continue;
                    }

                    // Depth and UV are interpolated linearly in screen space from the viewport z
                    // values.
                    float depth = viewport0.z * bary.x + viewport1.z * bary.y + viewport2.z * bary.z;
                    if (depth <= 0f)
                    {
                        continue;
                    }

                    Vector2 uv = uv0 * bary.x + uv1 * bary.y + uv2 * bary.z;
                    int texIndex = y * exprWidth + x;
                    if (texIndex < 0 || texIndex >= texturePixelCount)
                    {
                        continue;
                    }
                    // A later triangle replaces a sample only if it is closer by more than 0.0001.
                    // On near ties, the earlier triangle wins.
                    if (!sampleMask[texIndex] || depth < nearestDepth[texIndex] - 0.0001f)
                    {
                        sampleMask[texIndex] = true;
                        nearestDepth[texIndex] = depth;
                        sampledUV[texIndex] = uv;
                    }
                }
            }
        }

        // Candidate marking covers every sampled pixel, whether or not the source selection
        // includes it.
        if (targetCandidateSelected != null)
        {
            for (int y = 0; y < exprHeight; y++)
            {
                for (int x = 0; x < exprWidth; x++)
                {
                    int exprIndex = y * exprWidth + x;
                    if (!sampleMask[exprIndex])
                    {
                        continue;
                    }

                    MarkProjectedTarget(targetCandidateSelected, baseWidth, baseHeight, sampledUV[exprIndex]);
                }
            }
        }

        // Only pixels that are both covered and selected, and that pass ShouldProjectPixel, are
        // written.
        int projectedPixels = 0;
        for (int y = 0; y < exprHeight; y++)
        {
            for (int x = 0; x < exprWidth; x++)
            {
                int exprIndex = y * exprWidth + x;
                if (sourceSelected == null ||
                    exprIndex < 0 ||
                    exprIndex >= sourceSelected.Length ||
                    !sourceSelected[exprIndex] ||
                    !sampleMask[exprIndex])
                {
                    continue;
                }

                Color32 expressionPixel = exprPixels[exprIndex];
                if (!ShouldProjectPixel(expressionKey, expressionPixel))
                {
                    continue;
                }

                projectedPixels += SplatProjectedPixel(
                    basePixels,
                    baseWidth,
                    baseHeight,
                    targetSelected,
                    sampledUV[exprIndex],
                    expressionPixel);
            }
        }

        return projectedPixels;
    }

    /// <summary>
    /// The threshold is a 0..1 fraction scaled to byte alpha. With 0.1 the cut-off is 25.5, so
    /// alpha 25 is rejected and alpha 26 passes.
    /// </summary>
    private bool ShouldProjectPixel(string expressionKey, Color32 expressionPixel)
    {
        if (expressionPixel.a <= projectionAlphaThreshold * 255f)
        {
            return false;
        }

        if (IsNearlyWhiteBackground(expressionPixel))
        {
            return false;
        }

        return true;
    }

    private void MarkProjectedTarget(bool[] targetSelected, int width, int height, Vector2 uv)
    {
        if (targetSelected == null || width <= 0 || height <= 0)
        {
            return;
        }

        // TransformProjectionUv is applied before rounding to the nearest texel. UV 0.5 on a
        // 1024-wide texture gives 511.5, which rounds to 512.
        Vector2 transformedUv = TransformProjectionUv(uv);
        int tx = Mathf.Clamp(Mathf.RoundToInt(transformedUv.x * (width - 1)), 0, width - 1);
        int ty = Mathf.Clamp(Mathf.RoundToInt(transformedUv.y * (height - 1)), 0, height - 1);
        int baseIndex = ty * width + tx;
        if (baseIndex >= 0 && baseIndex < targetSelected.Length)
        {
            targetSelected[baseIndex] = true;
        }
    }

    /// <summary>
    /// Uses the same alpha and near-white rules as ShouldProjectPixel. It returns null when the
    /// pixel count doesn't equal width * height.
    /// </summary>
    private bool[] BuildSourceContentMask(Color32[] pixels, int width, int height)
    {
        if (pixels == null || pixels.Length != width * height || width <= 0 || height <= 0)
        {
            return null;
        }

        bool[] mask = new bool[width * height];
        float alphaThreshold = projectionAlphaThreshold * 255f;
        for (int i = 0; i < pixels.Length; i++)
        {
            Color32 pixel = pixels[i];
            if (pixel.a <= alphaThreshold || IsNearlyWhiteBackground(pixel))
            {
                continue;
            }

            mask[i] = true;
        }

        return mask;
    }

    // World-space extent covered by the capture view, derived from the patch size.
    private float GetCaptureViewWorldSize()
    {
        return CaptureViewWorldSizeFor(patchSize);
    }

    /// <summary>
    /// A patch of (0.2, 0.3) gives 0.3 * 0.62 * 2 = 0.372. The 0.0001 floor keeps the later
    /// divisions finite.
    /// </summary>
    private static float CaptureViewWorldSizeFor(Vector2 size) =>
        Mathf.Max(0.0001f, Mathf.Max(size.x, size.y) * 0.62f * 2f);

    /// <summary>
    /// Projects the patch-root-to-head-bone offset onto the patch up axis and converts it into a v
    /// measured from view center 0.5. An offset of 0.0744 with a view of 0.372 gives v = 0.3.
    /// Values outside (-1, 2) are rejected.
    /// </summary>
    private bool TryGetHeadOriginNormalizedV(out float v)
    {
        v = 0f;
        if (headBone == null || patchRoot == null || patchSize.y <= 0.0001f)
        {
            return false;
        }

        Vector3 patchUp = patchRoot.up;
        float worldOffset = Vector3.Dot(patchRoot.position - headBone.position, patchUp);
        v = 0.5f - worldOffset / GetCaptureViewWorldSize();
        return v > -1f && v < 2f;
    }

    // Converts the stored head-bottom offset, measured from the head bone along
    // the patch root's up axis, into a normalized capture-view v relative to
    // the current head bone position.
    private bool TryGetHeadBottomNormalizedV(out float v)
    {
        v = 0f;
        if (_headBottomWorldOffsetFromHeadOrigin == null)
        {
            return false;
        }

        if (!TryGetHeadOriginNormalizedV(out float headOriginNormalizedV))
        {
            return false;
        }

        // The stored world offset is scaled by the same view size, so it shifts v in the same
        // units as the head origin.
        v = headOriginNormalizedV + _headBottomWorldOffsetFromHeadOrigin.Value / GetCaptureViewWorldSize();
        return v > -1f && v < 2f;
    }

    private bool[] RestrictSourceSelectionToHead(bool[] selected, int width, int height)
    {
        // TryGetMaskBounds failing, or a size mismatch, returns the input selection untouched.
        if (selected == null || selected.Length != width * height || width <= 0 || height <= 0 ||
            !TryGetMaskBounds(selected, width, height, out Rect bounds))
        {
            return selected;
        }

        float centerX = bounds.center.x;
        float bottomY = bounds.yMax;
        // Rows at or above headFloorY are kept. With yMax 400, height 200 and fraction 0.6, the
        // floor starts at row 280.
        float headFloorY = bottomY - bounds.height * Mathf.Clamp(sourceHeadVerticalFraction, LegacyHeadFrameMinSizeRatio, 1f);
        float floorV = float.NaN;
        string floorSource = string.Empty;

        // Extend the window's lower edge down to the head bottom (or head origin)
        // when known; in bust mode or with unreliable head weights use the full
        // height of the source.
        if (TryGetHeadBottomNormalizedV(out float headFloorV))
        {
            floorV = headFloorV;
            floorSource = "headBottom";
        }
        else if (TryGetHeadOriginNormalizedV(out float headOriginV))
        {
            floorV = headOriginV;
            floorSource = "headOrigin";
        }

        // This check runs after the bone-based lookups, so bust mode or unreliable weights always
        // force the floor to row 0.
        if (_bustMode || _headWeightsUnreliable)
        {
            floorV = 0f;
            floorSource = _bustMode ? "bustMode" : "headWeightsUnreliable";
        }

        if (!float.IsNaN(floorV))
        {
            // The floor can only move down, never up. For example, floorV 0.3 on a 512-row image
            // gives 153.6, which replaces 280.
            float headFloorPixel = Mathf.Clamp01(floorV) * height;
            if (headFloorPixel < headFloorY)
            {
                AppendDebugLog($"RestrictSourceSelectionToHead extend bottom {headFloorY:F1} -> {headFloorPixel:F1} floorV={floorV:F3} source={floorSource}");
                headFloorY = headFloorPixel;
            }
        }
        // Half-width narrows from full at the reference row, 58% of the way from yMax to the
        // floor, down to the bottom fraction at the floor. InverseLerp clamps, so rows above the
        // reference keep full width. With yMax 400 and floor 280, the reference row is 330.4.
        float baseHalfWidth = bounds.width * 0.5f;
        float floorHalfWidth = baseHalfWidth * Mathf.Clamp(sourceHeadBottomWidthFraction, 0.4f, 1f);
        float horizontalExpansionReferenceY = Mathf.Lerp(bottomY, headFloorY, 0.58f);
        bool[] trimmedSelected = new bool[selected.Length];

        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int index = y * width + x;
                // Pixels below the floor row are always dropped, whatever their horizontal
                // position.
                if (!selected[index] || y < headFloorY)
                {
                    continue;
                }

                float u = Mathf.InverseLerp(horizontalExpansionReferenceY, headFloorY, y);
                float halfWidth = Mathf.Lerp(baseHalfWidth, floorHalfWidth, u);
                if (Mathf.Abs(x - centerX) <= halfWidth)
                {
                    trimmedSelected[index] = true;
                }
            }
        }

        return trimmedSelected;
    }

    /// <summary>
    /// Any pixel with all three channels at 250 or above counts as background, whatever its alpha.
    /// </summary>
    private static bool IsNearlyWhiteBackground(Color32 pixel) =>
        pixel.r >= 250 && pixel.g >= 250 && pixel.b >= 250;
    /// <summary>
    /// Samples the neutral pixel at the clamped same coordinates and converts x, y to a centered
    /// UV. If the neutral array doesn't match the size, it falls back to transparent black, which
    /// ShouldProjectSample rejects unless projectionAlphaThreshold is negative.
    /// </summary>
    private bool ShouldProjectPixel(
        string expressionKey,
        Color32 expressionPixel,
        Color32[] neutralPixels,
        int width,
        int height,
        int x,
        int y)
    {
        float u = (x + 0.5f) / Mathf.Max(1f, (float)width);
        float v = (y + 0.5f) / Mathf.Max(1f, (float)height);
        int cx = Mathf.Clamp(x, 0, width - 1);
        int cy = Mathf.Clamp(y, 0, height - 1);
        Color32 neutralCandidate = neutralPixels != null && neutralPixels.Length == width * height
            ? neutralPixels[cy * width + cx]
            : new Color32(0, 0, 0, 0);
        return ShouldProjectSample(
            expressionKey,
            expressionPixel,
            neutralCandidate,
            u,
            v);
    }

    /// <summary>
    /// The Color32 arguments convert to 0..1 Color, so alpha is compared directly against the
    /// fractional threshold. Both the expression and the neutral sample must exceed it.
    /// </summary>
    private bool ShouldProjectSample(string expressionKey, Color expressionColor, Color neutralColor, float u, float v)
    {
        if (expressionColor.a <= projectionAlphaThreshold)
        {
            return false;
        }

        if (neutralColor.a <= projectionAlphaThreshold)
        {
            return false;
        }

        return true;
    }

    private bool HasMeaningfulDelta(Color expressionColor, Color neutralColor)
    {
        if (expressionColor.a <= projectionAlphaThreshold || neutralColor.a <= projectionAlphaThreshold)
        {
            return false;
        }

        // Averages the absolute RGB difference. For example, expression (0.8, 0.5, 0.5) against
        // neutral (0.5, 0.5, 0.5) gives 0.3 / 3 = 0.1.
        float delta = Mathf.Abs(expressionColor.r - neutralColor.r) +
                      Mathf.Abs(expressionColor.g - neutralColor.g) +
                      Mathf.Abs(expressionColor.b - neutralColor.b);

        return (delta / 3f) >= expressionDiffThreshold;
    }

    /// <summary>
    /// Converts a pixel index to its center UV before the UV-space test, so pixel 0 of 100 maps to
    /// u = 0.005.
    /// </summary>
    private bool IsInsideExpressionFeatureMask(string expressionKey, int width, int height, int x, int y)
    {
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        float u = (x + 0.5f) / Mathf.Max(1f, width);
        float v = (y + 0.5f) / Mathf.Max(1f, height);
        return IsInsideExpressionFeatureMask(expressionKey, u, v);
    }

    private bool IsInsideMouthMask(int width, int height, int x, int y)
    {
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        float u = (x + 0.5f) / Mathf.Max(1f, width);
        float v = (y + 0.5f) / Mathf.Max(1f, height);
        return IsInsideMouthMask(u, v);
    }

    private static bool IsInsideMouthMask(float u, float v)
    {
        u = Mathf.Clamp01(u);
        v = Mathf.Clamp01(v);
        // The mouth is an ellipse centered at (0.5, 0.36) with radii 0.14 and 0.09. For example, u
        // = 0.6, v = 0.36 gives dx of about 0.714, whose square is about 0.51 ≤ 1, so the point is
        // inside.
        float dx = (u - 0.5f) / 0.14f;
        float dy = (v - 0.36f) / 0.09f;
        return dx * dx + dy * dy <= 1f;
    }

    private bool IsInsideExpressionFeatureMask(string expressionKey, float u, float v)
    {
        u = Mathf.Clamp01(u);
        v = Mathf.Clamp01(v);

        // Radii are floored at 0.001 so a zero radius doesn't divide by zero.
        bool InEllipse(float cx, float cy, float rx, float ry)
        {
            float dx = (u - cx) / Mathf.Max(0.001f, rx);
            float dy = (v - cy) / Mathf.Max(0.001f, ry);
            return dx * dx + dy * dy <= 1f;
        }

        bool leftEye = InEllipse(0.39f, 0.56f, 0.11f, BlankPatchArtifactRatio);
        bool rightEye = InEllipse(0.61f, 0.56f, 0.11f, BlankPatchArtifactRatio);
        bool leftBrow = InEllipse(0.39f, 0.65f, 0.11f, 0.06f);
        bool rightBrow = InEllipse(0.61f, 0.65f, 0.11f, 0.06f);
        bool mouth = IsInsideMouthMask(u, v);

        // For lip-sync variant keys, a "close" mouth token selects eyes, brows and mouth; any
        // other token selects the mouth only.
        if (TryParseLipSyncVariantKey(expressionKey, out _, out string rawMouthToken))
        {
            return string.Equals(rawMouthToken, "close", StringComparison.OrdinalIgnoreCase)
                ? (leftEye || rightEye || leftBrow || rightBrow || mouth)
                : mouth;
        }

        // Named keys are matched case-insensitively. A null or unknown key falls through to eyes
        // plus mouth.
        switch ((expressionKey ?? string.Empty).ToLowerInvariant())
        {
            case "blink":
                return leftEye || rightEye;
            case "mouth_open":
                return mouth;
            case "smile":
                return mouth || leftEye || rightEye;
            case "surprised":
                return leftEye || rightEye || mouth;
            case "angry":
            case "sad":
                return leftEye || rightEye || leftBrow || rightBrow || mouth;
            default:
                return leftEye || rightEye || mouth;
        }
    }

    private bool IsInsideProjectionFaceMask(int width, int height, int x, int y)
    {
        if (width <= 0 || height <= 0)
        {
            return false;
        }

        float u = (x + 0.5f) / Mathf.Max(1f, width);
        float v = (y + 0.5f) / Mathf.Max(1f, height);
        return IsInsideProjectionFaceMask(u, v);
    }

    /// <summary>
    /// Unlike the feature masks, this test doesn't clamp u and v, so points outside 0..1 can still
    /// fall inside a large enough ellipse.
    /// </summary>
    private bool IsInsideProjectionFaceMask(float u, float v)
    {
        float dx = (u - projectionFaceMaskCenter.x) / Mathf.Max(0.001f, projectionFaceMaskRadius.x);
        float dy = (v - projectionFaceMaskCenter.y) / Mathf.Max(0.001f, projectionFaceMaskRadius.y);
        return dx * dx + dy * dy <= 1f;
    }

    private static bool TryComputeBarycentric(
        Vector2 point,
        Vector2 a,
        Vector2 b,
        Vector2 c,
        out Vector3 barycentric)
    {
        // The denominator is twice the triangle's signed area. Near zero, the weights would blow
        // up, so the method reports failure instead.
        float denominator = (b.y - c.y) * (a.x - c.x) + (c.x - b.x) * (a.y - c.y);
        if (Mathf.Abs(denominator) <= 0.000001f)
        {
            barycentric = default;
            return false;
        }

        float wa = ((b.y - c.y) * (point.x - c.x) + (c.x - b.x) * (point.y - c.y)) / denominator;
        float wb = ((c.y - a.y) * (point.x - c.x) + (a.x - c.x) * (point.y - c.y)) / denominator;
        // The three weights always sum to 1. A point at a yields (1, 0, 0), and the centroid
        // yields one third each.
        float wc = 1f - wa - wb;
        barycentric = new Vector3(wa, wb, wc);
        return true;
    }
}
