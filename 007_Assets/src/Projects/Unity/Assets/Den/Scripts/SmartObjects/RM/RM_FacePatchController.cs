/*
 * Computes where a face patch sits on a skinned head and keeps it attached there, and cleans
 * expression textures before use. The pose is found by one of three routines, in order of detail:
 * scanning head-weighted vertices of the mesh in bindpose space, building a frame from marker
 * transforms and measuring the baked mesh in it, or scaling the renderer's bounds. Each routine
 * writes the shared fields patchCenterLocal, patchForwardLocal, patchUpLocal, patchFrontZ,
 * patchBackZ and patchSize, which ApplyPatchPose reads every LateUpdate to re-parent and place
 * patchRoot under headBone. Texture cleanup flood-fills border-connected black to transparent
 * before the optional neutral-based alignment, color and alpha passes.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

public sealed partial class RM_FacePatchController : MonoBehaviour
{
    /// <summary>
    /// Turns a stored ProjectionFrameData frame into a world-space center, right and up. Bindpose
    /// frames are multiplied through the head bone's current matrix and _meshToHeadLocal, so they
    /// follow the animated head. Other frames go through modelRoot's transform.
    /// </summary>
    private bool TryGetFrameWorldPose(ProjectionFrameData data, out Vector3 center, out Vector3 right, out Vector3 up)
    {
        // The outputs are cleared first, so the early false returns hand back zero vectors instead
        // of leftover values.
        center = right = up = Vector3.zero;
        if (data == null || modelRoot == null)
        {
            return false;
        }

        if (data.bindPoseFrame)
        {
            if (headBone == null || !TryPrepareBindPoseFrameBasis())
            {
                return false;
            }

            // _meshToHeadLocal is only read after TryPrepareBindPoseFrameBasis has succeeded in
            // the condition above.
            Matrix4x4 headMatrix = headBone.localToWorldMatrix * _meshToHeadLocal;
            center = headMatrix.MultiplyPoint3x4(data.patchCenterLocal);
            Vector3 forward = headMatrix.MultiplyVector(data.patchForwardLocal).normalized;
            Vector3 frameUp = headMatrix.MultiplyVector(data.patchUpLocal).normalized;
            // In Unity's left-handed axes, up (0,1,0) crossed with forward (0,0,1) gives (1,0,0),
            // so this ordering yields the right axis.
            Vector3 frameRight = Vector3.Cross(frameUp, forward).normalized;
            right = frameRight;
            up = frameUp;
        }
        else
        {
            center = modelRoot.TransformPoint(data.patchCenterLocal);
            Vector3 forward = modelRoot.TransformDirection(data.patchForwardLocal).normalized;
            Vector3 frameUp = modelRoot.TransformDirection(data.patchUpLocal).normalized;
            Vector3 frameRight = Vector3.Cross(frameUp, forward).normalized;
            right = frameRight;
            up = frameUp;
        }

        // A normalized vector has a squared length of either about 1 or exactly 0, so 0.5 only
        // rejects a degenerate frame, such as forward parallel to up or a zero input.
        return right.sqrMagnitude > 0.5f;
    }
        // 頭おおむね前方の頂点だけを採用し、顔フレームを mesh bindpose 上で求める。
        private bool TryComputePatchPoseFromBindPose()
        {
            // Works entirely in mesh bindpose space. Each accepted vertex is projected onto the
            // head basis, trimmed percentiles of those projections give the bounds, and the bounds
            // are scaled to world units and written to the patch fields. Clearing the bottom
            // offset first means every failure path leaves it null.
            _headBottomWorldOffsetFromHeadOrigin = null;

            if (sourceRenderer == null || sourceRenderer.sharedMesh == null || headBone == null || modelRoot == null)
            {
                AppendDebugLog("TryComputePatchPoseFromBindPose skipped: missing sourceRenderer/sharedMesh/headBone/modelRoot");
                return false;
            }

            Mesh mesh = sourceRenderer.sharedMesh;
            if (!mesh.isReadable)
            {
                AppendDebugLog("TryComputePatchPoseFromBindPose skipped: mesh is not readable.");
                return false;
            }

            // The bindpose basis must be prepared before _meshToHeadLocal is copied into bindPose
            // below.
            if (!TryPrepareBindPoseFrameBasis())
            {
                AppendDebugLog("TryComputePatchPoseFromBindPose skipped: bindpose basis unavailable.");
                return false;
            }

            Transform[] bones = sourceRenderer.bones;
            // IndexOf returns -1 when headBone is not among the renderer's bones, and the check
            // below rejects that case.
            int headIndex = Array.IndexOf(bones, headBone);
            Vector3[] vertices = mesh.vertices;
            Vector3[] normals = mesh.normals;
            BoneWeight[] weights = mesh.boneWeights;
            // Weights are indexed by vertex number, so their count must match the vertex count
            // exactly.
            if (headIndex < 0 || vertices == null || vertices.Length == 0 || weights == null || weights.Length != vertices.Length)
            {
                AppendDebugLog($"TryComputePatchPoseFromBindPose invalid data headIndex={headIndex} vertexCount={(vertices != null ? vertices.Length : 0)} weightCount={(weights != null ? weights.Length : 0)}");
                return false;
            }

            Matrix4x4 bindPose = _meshToHeadLocal;
            // headOriginMesh and the three axes come back in mesh space. Every coordinate the scan
            // collects is a dot product of a vertex offset with one of these axes.
            GetBindPoseHeadBasis(bindPose, headBone, out Vector3 headOriginMesh, out Vector3 forwardMesh, out Vector3 upMesh, out Vector3 rightMesh);
            bool hasNormals = normals != null && normals.Length == vertices.Length;

            // 正規化頭は、表情差分の耳もこのヘッドボーンにウェイトするため、
            // パッチ本体の算出では耳・サイド・後頭部をスキャンから除外する。
            List<float> rightCoords = new List<float>(2048);
            // The three lists are filled in step per vertex, but each is sorted on its own later.
            // After that only their percentiles are used, never an index shared across lists.
            List<float> upCoords = new List<float>(2048);
            List<float> forwardCoords = new List<float>(2048);

            // A null mask means no vertex is excluded by the capture mask.
            bool[] captureVertices = RM_FaceProjectionSurface.BuildCaptureVertexMask(sourceRenderer);
            float splitNeckFloor = float.NegativeInfinity;
            // The neck floor is never used in bust mode, so bust scans keep the neck vertices.
            bool hasSplitNeckFloor = !_bustMode
                && RM_FaceProjectionSurface.TryGetSplitNeckFloor(modelRoot, headBone, bindPose, out splitNeckFloor);

            // Skips a vertex when it is outside the capture mask or below the neck floor. It also
            // skips it when it lies below the head origin along up (if head weights are
            // unreliable) or has less than 0.18 head weight (otherwise), and, when asked, when its
            // normal faces away from forward.
            void ScanCoords(bool useNormalFilter)
            {
                rightCoords.Clear();
                upCoords.Clear();
                forwardCoords.Clear();
                for (int i = 0; i < vertices.Length; i++)
                {
                    if (captureVertices != null && !captureVertices[i])
                    {
                        continue;
                    }

                    // This local function reads splitNeckFloor when it is called, not when it is
                    // declared, so the clamp applied further down is already in effect during both
                    // scans.
                    if (hasSplitNeckFloor && vertices[i].y < splitNeckFloor)
                    {
                        continue;
                    }

                    Vector3 offsetMesh = vertices[i] - headOriginMesh;

                    // With unreliable weights, height replaces weight as the test: only vertices
                    // at or above the head origin along upMesh pass.
                    if (_headWeightsUnreliable)
                    {
                        if (Vector3.Dot(offsetMesh, upMesh) < 0f)
                        {
                            continue;
                        }
                    }
                    else if (GetWeightForBone(weights[i], headIndex) < 0.18f)
                    {
                        continue;
                    }

                    if (useNormalFilter)
                    {
                        // 耳や側面は法線が横を向く。顔中央を向く頂点だけを採用する。
                        Vector3 normal = normals[i];
                        // The normal is used as stored, without renormalizing, so the threshold
                        // assumes unit-length normals.
                        if (Vector3.Dot(normal, forwardMesh) < HeadBoundsFaceNormalDot)
                        {
                            continue;
                        }
                    }

                    rightCoords.Add(Vector3.Dot(offsetMesh, rightMesh));
                    upCoords.Add(Vector3.Dot(offsetMesh, upMesh));
                    forwardCoords.Add(Vector3.Dot(offsetMesh, forwardMesh));
                }
            }

            // Ready Player Me 正規化モデルの首（襟の下）は seam なしで頭ボーンにもウェイトするため、
            // スプリット境界が検出できたときだけ首下端より下を除外する（検出失敗 = 従来モデル）。
            if (hasSplitNeckFloor)
            {
                // Keeps the floor from rising above the head origin. For example, a detected floor
                // at y 1.6 with the origin at y 1.5 becomes 1.5, so no vertex above the origin is
                // cut.
                splitNeckFloor = Mathf.Min(splitNeckFloor, headOriginMesh.y);
            }

            // First pass uses the normal filter when normals match the vertices. If fewer than
            // MinimumHeadBoundsVertexCount vertices survive, the scan repeats without that filter.
            ScanCoords(hasNormals);
            if (rightCoords.Count < MinimumHeadBoundsVertexCount)
            {
                AppendDebugLog($"TryComputePatchPoseFromBindPose normal-filtered count={rightCoords.Count}; rescanning without normal filter.");
                ScanCoords(false);
            }

            // Eight vertices is the hard floor below which the percentiles are not trusted at all.
            if (rightCoords.Count < 8)
            {
                AppendDebugLog($"TryComputePatchPoseFromBindPose skipped: too few head-weighted vertices count={rightCoords.Count}");
                return false;
            }

            // SortedPercentile requires ascending order, and each list is sorted in place.
            rightCoords.Sort();
            upCoords.Sort();
            forwardCoords.Sort();

            // Percentiles rather than the extremes trim stray vertices. Right and up drop their
            // top 8%, forward drops 2% at each end, and the lower right/up cut uses
            // BlankPatchArtifactRatio.
            float minRight = SortedPercentile(rightCoords, BlankPatchArtifactRatio);
            float maxRight = SortedPercentile(rightCoords, 0.92f);
            float minUp = SortedPercentile(upCoords, BlankPatchArtifactRatio);
            float maxUp = SortedPercentile(upCoords, 0.92f);
            float minForward = SortedPercentile(forwardCoords, 0.02f);
            float maxForward = SortedPercentile(forwardCoords, 0.98f);

            if (_headWeightsUnreliable)
            {
                // The scan only accepted vertices with non-negative up in this mode, so 0 is the
                // lowest possible value.
                minUp = 0f; // 原点 = 首下端。下端は首の分割境界が決める
            }

            // seam なしで頭ボーンに首がウェイトする正規化頭でも、顔本体の下端で底を切る
            // （post-rig geo で commit 時に合わせる patchCenterY 更新と同じ基準）。
            float seamNeckChinUp = float.NaN;
            // The chin measurement can only lower minUp, through the Min below. It runs only when
            // a neck floor exists, weights are reliable and modelRoot reports a seam neck
            // connection.
            if (hasSplitNeckFloor && !_headWeightsUnreliable && RM_FaceProjectionSurface.HasSeamNeckConnection(modelRoot))
            {
                seamNeckChinUp = MeasureSeamNeckChinUp(
                    vertices, normals, weights, captureVertices, headIndex,
                    headOriginMesh, rightMesh, upMesh, forwardMesh, splitNeckFloor, upCoords,
                    (minRight + maxRight) * 0.5f, maxRight - minRight, minUp, maxUp);
                AppendDebugLog($"TryComputePatchPoseFromBindPose seam neck: loUp={minUp:F4} chin={seamNeckChinUp:F4}");
                minUp = Mathf.Min(minUp, seamNeckChinUp);
            }

            float yMix = 0.5f; // 0=下まつ毛, 0.5=頬寄り, 1=額寄り

            if (_bustMode)
            {
                // Bust mode stretches the patch downward by 30% of the up span. For example, minUp
                // -0.02, maxUp 0.10 and a 2nd percentile of -0.03 give extend 0.036 and a new
                // minUp of -0.066.
                float robustLowerUp = _headWeightsUnreliable
                    ? 0f
                    : SortedPercentile(upCoords, 0.02f);
                float extendUp = (maxUp - minUp) * 0.3f;
                minUp = Mathf.Min(minUp, robustLowerUp) - extendUp;
                AppendDebugLog($"TryComputePatchPoseFromBindPose bust mode: chin={robustLowerUp:F4} extend={extendUp:F4} loUp={minUp:F4}");
            }

            // The center is the midpoint along right and forward. Along up it is Lerp(minUp,
            // maxUp, 0.5), which is also the midpoint while yMix stays 0.5.
            Vector3 centerMesh = headOriginMesh
                + rightMesh * ((minRight + maxRight) * 0.5f)
                + upMesh * Mathf.Lerp(minUp, maxUp, yMix)
                + forwardMesh * ((minForward + maxForward) * 0.5f);

            Matrix4x4 localToWorld = headBone.localToWorldMatrix * bindPose;
            // Converts mesh-space lengths to world lengths by averaging how long the three axes
            // become after the mesh-to-world matrix. If each maps to length 0.01, a span of 12
            // mesh units becomes 0.12 world units.
            float meshToWorldScale = (localToWorld.MultiplyVector(rightMesh).magnitude +
                                      localToWorld.MultiplyVector(upMesh).magnitude +
                                      localToWorld.MultiplyVector(forwardMesh).magnitude) / 3f;
            if (meshToWorldScale <= 0.0001f)
            {
                AppendDebugLog($"TryComputePatchPoseFromBindPose skipped: invalid meshToWorldScale={meshToWorldScale:F6}");
                return false;
            }

            // Distance from the head origin down to the head bottom, in world units. It is 0 for
            // unreliable weights, the seam chin value when one was measured, and otherwise the 2nd
            // percentile of up.
            _headBottomWorldOffsetFromHeadOrigin = (_headWeightsUnreliable
                ? 0f
                : float.IsNaN(seamNeckChinUp)
                    ? SortedPercentile(upCoords, 0.02f)
                    : seamNeckChinUp) * meshToWorldScale;

            patchForwardLocal = forwardMesh;
            patchUpLocal = upMesh;
            patchCenterLocal = centerMesh;
            // bindPose 由来のパッチは顔が頭ボーン +Z を向くため、反転しない
            facingFlipped = false;

            // Front and back depth are both measured from the forward midpoint, so they come out
            // equal. For example, forward -0.05..0.07 at scale 1 gives span 0.12, padding
            // max(0.008, 0.0072) = 0.008, and both depths 0.068.
            float backSpanMesh = Mathf.Max(0.0001f, maxForward - minForward);
            float paddingWorld = Mathf.Max(0.008f, backSpanMesh * meshToWorldScale * 0.06f);
            patchFrontZ = (maxForward - (minForward + maxForward) * 0.5f) * meshToWorldScale + paddingWorld;
            patchBackZ = ((minForward + maxForward) * 0.5f - minForward) * meshToWorldScale + paddingWorld;

            // The size never drops below 0.09 by 0.11 world units, whatever the scan measured.
            patchSize = new Vector2(
                Mathf.Max(0.09f, (maxRight - minRight) * meshToWorldScale),
                Mathf.Max(0.11f, (maxUp - minUp) * meshToWorldScale));

            // This marks the stored frame as bindpose-relative, matching the bindPoseFrame branch
            // of TryGetFrameWorldPose.
            _bindPoseFrameActive = true;

            // In this branch the frame is frozen into modelRoot-local values, taken from the head
            // bone's matrix at this moment. The flags switch from bindpose to the geometry head
            // frame.
            if (_headWeightsUnreliable)
            {
                // post-rig 上の幾何フレーム: 射影は以後 localToWorldMatrix 由来のハンドル点を使う
                patchCenterLocal = modelRoot.InverseTransformPoint(localToWorld.MultiplyPoint3x4(centerMesh));
                patchForwardLocal = modelRoot.InverseTransformDirection(localToWorld.MultiplyVector(forwardMesh)).normalized;
                patchUpLocal = modelRoot.InverseTransformDirection(localToWorld.MultiplyVector(upMesh)).normalized;
                _bindPoseFrameActive = false;
                _geometryHeadFrameActive = true;
            }

            AppendDebugLog($"TryComputePatchPoseFromBindPose accepted={rightCoords.Count} geometry={_headWeightsUnreliable} headOriginMesh={FormatVector(headOriginMesh)} forwardMesh={FormatVector(forwardMesh)} upMesh={FormatVector(upMesh)}");
            AppendDebugLog($"TryComputePatchPoseFromBindPose bounds right=({minRight:F4},{maxRight:F4}) up=({minUp:F4},{maxUp:F4}) forward=({minForward:F4},{maxForward:F4}) meshToWorldScale={meshToWorldScale:F4}");
            AppendDebugLog($"TryComputePatchPoseFromBindPose pose center={FormatVector(patchCenterLocal)} size={FormatVector2(patchSize)} frontZ={patchFrontZ:F4} backZ={patchBackZ:F4}");
            return true;
        }

        /// <summary>
        /// Linear-interpolated percentile of an ascending list. For [1,2,3,4,5] and t = 0.92, the
        /// index is 3.68, giving Lerp(4, 5, 0.68) = 4.68. An empty or null list gives 0, a single
        /// item gives itself, and t is clamped to 0..1.
        /// </summary>
        private static float SortedPercentile(List<float> sorted, float t)
        {
            if (sorted == null || sorted.Count == 0)
            {
                return 0f;
            }

            if (sorted.Count == 1)
            {
                return sorted[0];
            }

            float indexFloat = Mathf.Clamp01(t) * (sorted.Count - 1);
            int lower = Mathf.FloorToInt(indexFloat);
            float frac = indexFloat - lower;
            // When t is 1 the lower index is the last element, and this guard avoids reading one
            // past the end.
            if (lower >= sorted.Count - 1)
            {
                return sorted[sorted.Count - 1];
            }

            return Mathf.Lerp(sorted[lower], sorted[lower + 1], frac);
        }

        /// <summary>
        /// Builds a world face frame from headBone toward faceFrontMarker, with faceTopMarker or
        /// the head's up as the rough up direction. It then sizes the patch from baked-mesh bounds
        /// when possible, or from marker distances alone.
        /// </summary>
        private bool TryComputePatchPoseFromMarkers()
        {
            if (headBone == null || modelRoot == null || faceFrontMarker == null)
            {
                AppendDebugLog("TryComputePatchPoseFromMarkers skipped: missing headBone/modelRoot/faceFrontMarker");
                return false;
            }

            Vector3 headWorld = headBone.position;
            // Normalizing a zero vector yields zero, so a marker sitting on the head bone is
            // caught by the length check that follows.
            Vector3 faceForward = (faceFrontMarker.position - headWorld).normalized;
            if (faceForward.sqrMagnitude < 0.0001f)
            {
                faceForward = modelRoot.forward;
            }

            Vector3 topDirectionWorld = faceTopMarker != null
                ? faceTopMarker.position - headWorld
                : headBone.up;
            // Projecting onto the plane perpendicular to forward makes up exactly perpendicular to
            // the face direction.
            Vector3 faceUp = Vector3.ProjectOnPlane(topDirectionWorld, faceForward).normalized;
            if (faceUp.sqrMagnitude < 0.0001f)
            {
                faceUp = Vector3.ProjectOnPlane(modelRoot.up, faceForward).normalized;
            }

            if (faceUp.sqrMagnitude < 0.0001f)
            {
                faceUp = Vector3.up;
            }

            Vector3 faceRight = Vector3.Cross(faceUp, faceForward).normalized;
            if (faceRight.sqrMagnitude < 0.0001f)
            {
                faceRight = modelRoot.right;
            }

            // Up is rebuilt from forward and right so the three axes stay mutually perpendicular
            // even after right fell back to modelRoot.right.
            faceUp = Vector3.Cross(faceForward, faceRight).normalized;
            // Bounds are measured from headBone.position in this basis only when head weights are
            // reliable. Otherwise the distance-based fallback below is used.
            if (!_headWeightsUnreliable && TryGetHeadBoundsInBasis(headBone.position, faceRight, faceUp, faceForward, out float minRight, out float maxRight, out float minUp, out float maxUp, out float minForward, out float maxForward))
            {
                float centerRight = (minRight + maxRight) * 0.5f;
                // A lerp of 0.56 puts the center slightly above the middle of the measured up
                // range.
                float centerUp = Mathf.Lerp(minUp, maxUp, 0.56f);
                float centerForward = (minForward + maxForward) * 0.5f;
                Vector3 centerWorld = headBone.position
                    + faceRight * centerRight
                    + faceUp * centerUp
                    + faceForward * centerForward;

                patchForwardLocal = modelRoot.InverseTransformDirection(faceForward).normalized;
                patchUpLocal = modelRoot.InverseTransformDirection(faceUp).normalized;
                patchCenterLocal = modelRoot.InverseTransformPoint(centerWorld);

                // Padding follows the bindpose rule: 6% of forward span, at least 0.008. Width and
                // height are then shrunk to 86% and 90% of the bounds.
                float backSpan = maxForward - minForward;
                float padding = Mathf.Max(0.008f, backSpan * 0.06f);
                patchFrontZ = (maxForward - centerForward) + padding;
                patchBackZ = (centerForward - minForward) + padding;
                patchSize = new Vector2(
                    Mathf.Max(0.09f, (maxRight - minRight) * 0.86f),
                    Mathf.Max(0.11f, (maxUp - minUp) * 0.9f));
                AppendDebugLog($"TryComputePatchPoseFromMarkers basis head={FormatVector(headWorld)} forward={FormatVector(faceForward)} up={FormatVector(faceUp)} right={FormatVector(faceRight)}");
                AppendDebugLog($"TryComputePatchPoseFromMarkers bounds right=({minRight:F4},{maxRight:F4}) up=({minUp:F4},{maxUp:F4}) forward=({minForward:F4},{maxForward:F4})");
                AppendDebugLog($"TryComputePatchPoseFromMarkers pose center={FormatVector(patchCenterLocal)} size={FormatVector2(patchSize)} frontZ={patchFrontZ:F4} backZ={patchBackZ:F4}");
                return true;
            }

            // Marker-distance fallback. For a front distance of 0.1 it yields frontZ 0.018, backZ
            // 0.01 and a center 0.042 in front of the head. Without a top marker, the top distance
            // is the front distance times LegacyHeadFrameMaxSizeRatio.
            float faceDistance = Mathf.Max(0.02f, Vector3.Distance(headWorld, faceFrontMarker.position));
            float topDistance = faceTopMarker != null ? Mathf.Max(0.04f, Vector3.Distance(headWorld, faceTopMarker.position)) : faceDistance * LegacyHeadFrameMaxSizeRatio;
            patchForwardLocal = modelRoot.InverseTransformDirection(faceForward).normalized;
            patchUpLocal = modelRoot.InverseTransformDirection(faceUp).normalized;
            patchCenterLocal = modelRoot.InverseTransformPoint(
                headWorld
                + faceUp * (topDistance * BlankPatchArtifactRatio)
                + faceForward * (faceDistance * 0.42f));
            patchFrontZ = faceDistance * 0.18f;
            patchBackZ = faceDistance * 0.1f;
            patchSize = new Vector2(
                Mathf.Max(0.09f, topDistance * 1.15f),
                Mathf.Max(0.11f, topDistance * 1.28f));
            AppendDebugLog($"TryComputePatchPoseFromMarkers fallback distances front={faceDistance:F4} top={topDistance:F4}");
            AppendDebugLog($"TryComputePatchPoseFromMarkers fallback pose center={FormatVector(patchCenterLocal)} size={FormatVector2(patchSize)} frontZ={patchFrontZ:F4} backZ={patchBackZ:F4}");
            return true;
        }

        /// <summary>
        /// Measures the plain min and max, not percentiles, of head-weighted vertices of the mesh
        /// baked in its current pose, projected onto the given world basis. The baked mesh scope is
        /// disposed when the method returns.
        /// </summary>
        private bool TryGetHeadBoundsInBasis(
            Vector3 originWorld,
            Vector3 rightWorld,
            Vector3 upWorld,
            Vector3 forwardWorld,
            out float minRight,
            out float maxRight,
            out float minUp,
            out float maxUp,
            out float minForward,
            out float maxForward)
        {
            // These sentinels let the first accepted vertex set every bound. On a false return
            // they are left as they are.
            minRight = minUp = minForward = float.MaxValue;
            maxRight = maxUp = maxForward = float.MinValue;

            if (sourceRenderer == null || sourceRenderer.sharedMesh == null || headBone == null)
            {
                AppendDebugLog("TryGetHeadBoundsInBasis skipped: missing sourceRenderer/sharedMesh/headBone");
                return false;
            }

            Transform[] bones = sourceRenderer.bones;
            using RM_TempBakedMeshScope bakedMeshScope = new RM_TempBakedMeshScope(sourceRenderer);
            Mesh bakedMesh = bakedMeshScope.Mesh;
            Vector3[] vertices = bakedMesh != null ? bakedMesh.vertices : null;
            // Positions come from the baked mesh but weights from the shared mesh, so the length
            // check below is what keeps their indices aligned.
            BoneWeight[] weights = sourceRenderer.sharedMesh.boneWeights;
            int headIndex = Array.IndexOf(bones, headBone);
            if (headIndex < 0 || vertices == null || vertices.Length == 0 || weights == null || weights.Length != vertices.Length)
            {
                AppendDebugLog($"TryGetHeadBoundsInBasis invalid data headIndex={headIndex} vertexCount={(vertices != null ? vertices.Length : 0)} weightCount={(weights != null ? weights.Length : 0)}");
                return false;
            }

            Vector3[] normals = bakedMesh != null ? bakedMesh.normals : null;
            bool hasNormals = normals != null && normals.Length == vertices.Length;
            bool any = ScanHeadBounds(vertices, normals, weights, headIndex, hasNormals,
                originWorld, rightWorld, upWorld, forwardWorld,
                ref minRight, ref maxRight, ref minUp, ref maxUp, ref minForward, ref maxForward,
                out int acceptedCount);
            AppendDebugLog($"TryGetHeadBoundsInBasis normalFiltered any={any} accepted={acceptedCount} hasNormals={hasNormals} " +
                $"right=({minRight:F4},{maxRight:F4}) up=({minUp:F4},{maxUp:F4}) forward=({minForward:F4},{maxForward:F4})");

            // ScanHeadBounds only widens bounds through its ref parameters, so the sentinels must
            // be reset before the unfiltered rescan.
            if (!any || acceptedCount < MinimumHeadBoundsVertexCount)
            {
                minRight = minUp = minForward = float.MaxValue;
                maxRight = maxUp = maxForward = float.MinValue;
                // 法線フィルタ無しで再計測する。頭ボーンのウェイトが低い頂点は引き続き除外する。
                any = ScanHeadBounds(vertices, normals, weights, headIndex, false,
                    originWorld, rightWorld, upWorld, forwardWorld,
                    ref minRight, ref maxRight, ref minUp, ref maxUp, ref minForward, ref maxForward,
                    out acceptedCount);
                AppendDebugLog($"TryGetHeadBoundsInBasis fallback(全頂点) any={any} accepted={acceptedCount} " +
                    $"right=({minRight:F4},{maxRight:F4}) up=({minUp:F4},{maxUp:F4}) forward=({minForward:F4},{maxForward:F4})");
            }

            AppendDebugLog($"TryGetHeadBoundsInBasis any={any} bakedMeshApplied={bakedMeshScope.UsedBakedMesh} renderer={DescribeRenderer(sourceRenderer)}");
            return any;
        }

        /// <summary>
        /// Last-resort pose using modelRoot's own axes and the renderer's world bounds, or a cube
        /// around the head when there is no renderer. headBone and modelRoot are dereferenced
        /// without checks. The center sits 6% of the bounds height above the head, with its local z
        /// taken from the bounds center.
        /// </summary>
        private void ComputeFallbackPatchPose()
        {
            Bounds fallbackBounds = sourceRenderer != null ? sourceRenderer.bounds : new Bounds(headBone.position, Vector3.one * HeadBoundsFaceNormalDot);

            patchForwardLocal = Vector3.forward;
            patchUpLocal = Vector3.up;
            patchCenterLocal = modelRoot.InverseTransformPoint(headBone.position + modelRoot.up * (fallbackBounds.size.y * 0.06f));
            Vector3 boundsCenterLocal = modelRoot.InverseTransformPoint(fallbackBounds.center);
            patchCenterLocal.z = boundsCenterLocal.z;
            // For bounds extents.z 0.1 this gives frontZ max(0.06, 0.072) = 0.072 and backZ
            // max(0.04, 0.032) = 0.04.
            patchFrontZ = Mathf.Max(0.06f, fallbackBounds.extents.z * 0.72f);
            patchBackZ = Mathf.Max(0.04f, fallbackBounds.extents.z * 0.32f);
            patchSize = new Vector2(
                Mathf.Max(0.09f, fallbackBounds.size.x * 0.42f),
                Mathf.Max(0.11f, fallbackBounds.size.y * 0.48f));
            AppendDebugLog($"ComputeFallbackPatchPose boundsCenter={FormatVector(fallbackBounds.center)} boundsSize={FormatVector(fallbackBounds.size)}");
            AppendDebugLog($"ComputeFallbackPatchPose pose center={FormatVector(patchCenterLocal)} size={FormatVector2(patchSize)} frontZ={patchFrontZ:F4} backZ={patchBackZ:F4}");
        }

        /// <summary>
        /// Runs after animation each frame, so the patch follows the current head pose. It does
        /// nothing outside play mode or while a neutral capture is in progress.
        /// </summary>
        private void LateUpdate()
        {
            if (!Application.isPlaying)
            {
                return;
            }

            if (_isCapturingNeutral)
            {
                return;
            }

            if (patchRoot == null || headBone == null || modelRoot == null)
            {
                return;
            }

            ApplyPatchPose(false);
            // The projector material is refreshed only while texture projection is in use and the
            // shell renderer is enabled.
            if (UsesTextureProjection && faceShellRenderer != null && faceShellRenderer.enabled)
            {
                UpdateFaceShellProjectorMaterial(emitDebugLog: false);
            }
        }

        /// <summary>
        /// Same placement as the per-frame path, but with the detailed pose log enabled.
        /// </summary>
        private void RefreshPatchPose()
        {
            ApplyPatchPose(true);
        }

        /// <summary>
        /// Places patchRoot from the world frame given by GetPatchFrameWorldBasis. It pushes the
        /// patch out along forward by frontZ, or back by -backZ when facingFlipped, and adds a
        /// view-adaptive sideways shift only when texture projection is off.
        /// </summary>
        private void ApplyPatchPose(bool emitDebugLog)
        {
            if (patchRoot == null || headBone == null || modelRoot == null)
            {
                return;
            }

            GetPatchFrameWorldBasis(out Vector3 basisCenterWorld, out Vector3 basisForwardWorld, out Vector3 basisUpWorld);
            Vector3 basisRightWorld = Vector3.Cross(basisUpWorld, basisForwardWorld).normalized;
            float faceOffset = facingFlipped
                ? -Mathf.Abs(patchBackZ)
                : Mathf.Abs(patchFrontZ);
            float lateralOffset = 0f;
            // Under texture projection this method leaves the patch renderer's enabled state and
            // opacity untouched.
            bool patchVisibilityManagedByViewOffset = !UsesTextureProjection;
            if (!UsesTextureProjection &&
                enableViewAdaptivePose &&
                TryGetViewAdaptiveOffset(basisCenterWorld, basisForwardWorld, basisRightWorld, out lateralOffset, out float signedDot))
            {
                // Only the rendered patch is folded into the model side when the
                // camera is genuinely behind/side-on. The anchored head basis
                // remains unchanged, and the body renderer is never hidden.
                if (patchVisibilityManagedByViewOffset)
                {
                    if (patchRenderer != null)
                    {
                        // A signedDot at or below 0.001 hides the patch renderer, and the same
                        // value becomes its opacity.
                        patchRenderer.enabled = signedDot > 0.001f;
                    }

                    SetPatchOpacity(signedDot);
                }
            }
            else if (patchVisibilityManagedByViewOffset)
            {
                if (patchRenderer != null)
                {
                    patchRenderer.enabled = true;
                }

                SetPatchOpacity(1f);
            }

            // lateralOffset stays 0 unless the view-adaptive branch filled it.
            Vector3 patchPositionWorld = basisCenterWorld
                + basisRightWorld * lateralOffset
                + basisForwardWorld * faceOffset;
            // When flipped, the patch looks along -forward, which matches the negative faceOffset
            // above.
            Vector3 lookForward = facingFlipped ? -basisForwardWorld : basisForwardWorld;
            Quaternion patchRotationWorld = Quaternion.LookRotation(lookForward, basisUpWorld);

            // Parenting without keeping world values and then writing local values derived from
            // world targets gives the same result whatever parent patchRoot had before.
            patchRoot.SetParent(headBone, false);
            patchRoot.localPosition = headBone.InverseTransformPoint(patchPositionWorld);
            patchRoot.localRotation = Quaternion.Inverse(headBone.rotation) * patchRotationWorld;
            // Divides out the head's lossy scale so the world size equals patchSize. A lossyScale
            // of 0.01 on every axis with size (0.12, 0.15) gives a local scale of (12, 15, 100),
            // that is, 1 world unit deep.
            patchRoot.localScale = BuildLocalScaleForParent(headBone, patchSize);

            SyncFaceShellPoseToPatchPose();

            if (emitDebugLog)
            {
                AppendDebugLog($"RefreshPatchPose modelRoot={DescribeTransform(modelRoot)}");
                AppendDebugLog($"RefreshPatchPose headBone={DescribeTransform(headBone)}");
                AppendDebugLog($"RefreshPatchPose baseWorld={FormatVector(basisCenterWorld)} world={FormatVector(patchPositionWorld)} lateralOffset={lateralOffset:F4} faceOffset={faceOffset:F4} flipped={facingFlipped}");
                AppendDebugLog($"RefreshPatchPose forwardLocal={FormatVector(patchForwardLocal)} upLocal={FormatVector(patchUpLocal)}");
                AppendDebugLog($"RefreshPatchPose forwardWorld={FormatVector(basisForwardWorld)} upWorld={FormatVector(basisUpWorld)} rightWorld={FormatVector(basisRightWorld)}");
                AppendDebugLog($"RefreshPatchPose patchRoot={DescribeTransform(patchRoot)}");
            }

            // Visibility is updated last, after the new pose is in place.
            UpdatePatchVisibility();
        }

        /// <summary>
        /// Gives the shell root the source renderer's parent (or modelRoot when it has none) and
        /// copies its local position, rotation and scale, so the shell lines up with the source
        /// mesh.
        /// </summary>
        private void SyncFaceShellPoseToPatchPose()
        {
            if (faceShellRoot == null || sourceRenderer == null)
            {
                return;
            }

            Transform shellParent = sourceRenderer.transform.parent != null ? sourceRenderer.transform.parent : modelRoot;
            faceShellRoot.SetParent(shellParent, false);
            faceShellRoot.localPosition = sourceRenderer.transform.localPosition;
            faceShellRoot.localRotation = sourceRenderer.transform.localRotation;
            faceShellRoot.localScale = sourceRenderer.transform.localScale;
        }
        /// <summary>
        /// Widens the ref bounds with every vertex that passes the capture mask, the 0.18
        /// head-weight test and the optional normal test. The caller must seed the bounds with
        /// sentinels. Vertices and normals are treated as local to sourceRenderer's transform, and
        /// the capture mask is rebuilt on every call.
        /// </summary>
        private bool ScanHeadBounds(
            Vector3[] vertices,
            Vector3[] normals,
            BoneWeight[] weights,
            int headIndex,
            bool useNormalFilter,
            Vector3 originWorld,
            Vector3 rightWorld,
            Vector3 upWorld,
            Vector3 forwardWorld,
            ref float minRight,
            ref float maxRight,
            ref float minUp,
            ref float maxUp,
            ref float minForward,
            ref float maxForward,
            out int acceptedCount)
        {
            acceptedCount = 0;
            bool any = false;
            bool[] captureVertices = RM_FaceProjectionSurface.BuildCaptureVertexMask(sourceRenderer);
            for (int i = 0; i < vertices.Length; i++)
            {
                if (captureVertices != null && !captureVertices[i])
                {
                    continue;
                }

                if (GetWeightForBone(weights[i], headIndex) < 0.18f)
                {
                    continue;
                }

                if (useNormalFilter)
                {
                    // normals is only read here, and callers pass true only when the normals match
                    // the vertices.
                    Vector3 normalWorld = sourceRenderer.transform.TransformDirection(normals[i]).normalized;
                    if (Vector3.Dot(normalWorld, forwardWorld) < HeadBoundsFaceNormalDot)
                    {
                        continue;
                    }
                }

                Vector3 localVertexWorld = sourceRenderer.transform.TransformPoint(vertices[i]);
                Vector3 offsetWorld = localVertexWorld - originWorld;

                float right = Vector3.Dot(offsetWorld, rightWorld);
                float up = Vector3.Dot(offsetWorld, upWorld);
                float forward = Vector3.Dot(offsetWorld, forwardWorld);
                // any and acceptedCount change together, so any is true exactly when acceptedCount
                // is above zero.
                any = true;
                acceptedCount++;

                minRight = Mathf.Min(minRight, right);
                maxRight = Mathf.Max(maxRight, right);
                minUp = Mathf.Min(minUp, up);
                maxUp = Mathf.Max(maxUp, up);
                minForward = Mathf.Min(minForward, forward);
                maxForward = Mathf.Max(maxForward, forward);
            }

            return any;
        }

        /// <summary>
        /// Returns a local scale that makes the child's world size equal size, and 1 in depth.
        /// Without a parent the size is used directly.
        /// </summary>
        private static Vector3 BuildLocalScaleForParent(Transform parent, Vector2 size)
        {
            if (parent == null)
            {
                return new Vector3(size.x, size.y, 1f);
            }

            Vector3 lossyScale = parent.lossyScale;
            return new Vector3(
                size.x / SafeNonZero(lossyScale.x),
                size.y / SafeNonZero(lossyScale.y),
                1f / SafeNonZero(lossyScale.z));
        }

        /// <summary>
        /// Drops the sign and floors at 0.0001, so -2 becomes 2 and 0 becomes 0.0001.
        /// </summary>
        private static float SafeNonZero(float value)
        {
            return Mathf.Max(0.0001f, Mathf.Abs(value));
        }

        /// <summary>
        /// Adds up every one of the four slots that names the bone, so a bone listed twice is
        /// counted in full. A bone that is absent gives 0.
        /// </summary>
        private static float GetWeightForBone(BoneWeight weight, int boneIndex)
        {
            float value = 0f;
            if (weight.boneIndex0 == boneIndex)
            {
                value += weight.weight0;
            }

            if (weight.boneIndex1 == boneIndex)
            {
                value += weight.weight1;
            }

            if (weight.boneIndex2 == boneIndex)
            {
                value += weight.weight2;
            }

            if (weight.boneIndex3 == boneIndex)
            {
                value += weight.weight3;
            }

            return value;
        }

        /// <summary>
        /// Edits the texture in place, in a fixed order: border black removal, alignment to
        /// neutral, color matching, neutral alpha mask, then transparent-pixel cleanup. The steps
        /// that need neutral are skipped when NeutralTexture is null.
        /// </summary>
        private void ProcessExpressionTexture(string expressionKey, Texture2D texture)
        {
            if (texture == null)
            {
                return;
            }

            if (keyBlackWithNeutralAlpha)
            {
                RemoveConnectedBlackBackground(texture, expressionKey);
            }

            if (alignExpressionToNeutral && NeutralTexture != null)
            {
                AlignExpressionToNeutral(texture, expressionKey);
            }

            if (matchExpressionColorToNeutral && NeutralTexture != null)
            {
                MatchExpressionColorToNeutral(texture, expressionKey);
            }

            // Key out the source black before neutral masking.  Otherwise dark hair
            // shadows that were already transparent in neutral.png remain opaque in a
            // large eye/mouth expression and cover the connected face as black voids.
            if (keyBlackWithNeutralAlpha && NeutralTexture != null)
            {
                ApplyNeutralAlphaMask(texture, NeutralTexture);
            }

            CleanupTransparentPixels(texture);
        }

        /// <summary>
        /// Breadth-first flood fill that starts at every border pixel. It spreads through pixels
        /// that are transparent or have all channels at 8 or below, and makes the reached ones
        /// fully transparent. Dark areas not connected to the border, such as pupils enclosed by
        /// the face, are left alone.
        /// </summary>
        private void RemoveConnectedBlackBackground(Texture2D texture, string key)
        {
            Color32[] pixels = texture.GetPixels32();
            int width = texture.width;
            int height = texture.height;
            // Pixels are marked when queued, so each one is enqueued at most once.
            bool[] visited = new bool[pixels.Length];
            Queue<int> queue = new Queue<int>();

            void Enqueue(int index)
            {
                if (visited[index])
                {
                    return;
                }

                Color32 p = pixels[index];
                bool blackBackground = p.a == 0 || (p.r <= 8 && p.g <= 8 && p.b <= 8);
                if (!blackBackground)
                {
                    return;
                }

                visited[index] = true;
                queue.Enqueue(index);
            }

            // Corner pixels are offered twice, once per edge loop, and the visited check drops the
            // repeat.
            for (int x = 0; x < width; x++)
            {
                Enqueue(x);
                Enqueue((height - 1) * width + x);
            }

            for (int y = 0; y < height; y++)
            {
                Enqueue(y * width);
                Enqueue(y * width + width - 1);
            }

            int removed = 0;
            while (queue.Count > 0)
            {
                int index = queue.Dequeue();
                // Pixels are stored row by row, so index = y * width + x.
                int x = index % width;
                int y = index / width;

                // Pixels that are already transparent still carry the fill onward but are not
                // counted as removed.
                if (pixels[index].a > 0)
                {
                    pixels[index] = new Color32(0, 0, 0, 0);
                    removed++;
                }

                if (x > 0) Enqueue(index - 1);
                if (x + 1 < width) Enqueue(index + 1);
                if (y > 0) Enqueue(index - width);
                if (y + 1 < height) Enqueue(index + width);
            }

            // When nothing changed, the texture is not re-uploaded and nothing is logged.
            if (removed == 0)
            {
                return;
            }

            texture.SetPixels32(pixels);
            // Uploads the edited pixels without rebuilding mipmaps and keeps the texture readable
            // for the passes that follow.
            texture.Apply(false, false);
            AppendDebugLog($"RemoveConnectedBlackBackground key={key} pixels={removed}");
        }
}
