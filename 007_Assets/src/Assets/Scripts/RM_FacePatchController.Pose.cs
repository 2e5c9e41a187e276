/*
 * Places the face patch on the head, aims the orthographic camera that photographs the face, and
 * captures and applies the neutral image. The patch pose lives in shared fields: centre, forward,
 * up, size, front/back depth and facingFlipped. It is either measured from skinned head vertices,
 * kept from a legacy frame, or replaced by a geometry frame. GetPatchFrameWorldBasis turns the
 * pose into world space for the camera and for patch-local coordinates.
 * CaptureNeutralAndApplyAsync runs one capture at a time, retries empty captures, checks a reused
 * neutral against the projection frame, then applies the texture and updates visibility.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

/// <summary>
/// 顔パッチの姿勢（頭フレーム）、撮影カメラ、neutral の撮影と適用、パッチと face shell の表示。
/// </summary>
public sealed partial class RM_FacePatchController : MonoBehaviour
{
    // 頭ボーンへ「しっかり」ウェイトしているとみなす重み（ウェイト被覆率の計測用）。
    private const float HeavyHeadWeight = 0.5f;
    // 首の継ぎ目の計測で、顔の中心列とみなす左右幅（顔幅に対する割合）と、首で引っ込んだとみなす前後の段差（顔の高さに対する割合）。
    private const float SeamNeckCenterColumnRatio = 0.18f;
    private const float SeamNeckRecessRatio = 0.08f;
    /// <summary>
    /// Number of equal height slices in the seam-neck profile, so the returned chin height is
    /// quantised to one slice.
    /// </summary>
    private const int SeamNeckProfileBins = 32;

    // Initialize 後の neutral 撮影（リトライ込み）が走っている間 true。同時に来た撮影要求はこの完了を待つ。
    private bool _neutralCaptureInProgress;
    /// <summary>
    /// Stores the shell visibility that was requested and allowed, so RefreshPatchVisibility can
    /// reapply it after all model renderers are switched on.
    /// </summary>
    private bool _faceShellVisible;

    /// <summary>neutral の撮影か、読み込み画面を出したままのキャッシュ温めが続いている。</summary>
    public bool IsInitializing => _neutralCaptureInProgress || _isWarmingForegroundActive;

    /// <summary>表情画像の生成・取り込みが進行中。</summary>
    public bool IsTracking => _isGeneratingExpression;

    /// <summary>顔パッチ（板）のレンダラー。配信画面がモデルの表示を切り替えるとき、これだけは <see cref="RefreshPatchVisibility"/> に任せる。</summary>
    public Renderer PatchRenderer => patchRenderer;

    /// <summary>パッチ（板）に neutral や表情の画像が貼られている。</summary>
    public bool HasPatchTexture()
    {
        return patchRenderer != null && _patchTextureAssigned;
    }

    /// <summary>モデルのレンダラーを一括で有効にした後、パッチと face shell の表示を本来の状態へ戻す。</summary>
    public void RefreshPatchVisibility()
    {
        // The patch is updated first, then the shell, both from the stored flags rather than from
        // the renderers' current state.
        UpdatePatchVisibility();
        SetFaceShellVisible(_faceShellVisible);
    }

    private void ApplyBustModeProjectionMask(bool bustMode)
    {
        // The defaults are snapshotted only on the first call. Turning bust mode off therefore
        // restores the values the component started with, even after several toggles.
        if (!_defaultProjectionFaceMaskCaptured)
        {
            _defaultProjectionFaceMaskCenter = projectionFaceMaskCenter;
            _defaultProjectionFaceMaskRadius = projectionFaceMaskRadius;
            _defaultProjectionTriangleHeadWeightThreshold = projectionTriangleHeadWeightThreshold;
            _defaultProjectionFaceMaskCaptured = true;
        }

        _bustMode = bustMode;
        if (bustMode)
        {
            // バストアップは頭と胸が一体のため、頭ウェイトではなく撮影枠の中央の楕円で投影範囲を決める。
            projectionFaceMaskCenter = new Vector2(_defaultProjectionFaceMaskCenter.x, BustProjectionFaceMaskCenterY);
            // Mathf.Max keeps the bust-mode vertical radius from ever shrinking below the default.
            projectionFaceMaskRadius = new Vector2(
                _defaultProjectionFaceMaskRadius.x,
                Mathf.Max(_defaultProjectionFaceMaskRadius.y, BustProjectionFaceMaskMinRadiusY));
            projectionTriangleHeadWeightThreshold = 0f;
        }
        else
        {
            projectionFaceMaskCenter = _defaultProjectionFaceMaskCenter;
            projectionFaceMaskRadius = _defaultProjectionFaceMaskRadius;
            projectionTriangleHeadWeightThreshold = _defaultProjectionTriangleHeadWeightThreshold;
        }
    }

    /// <summary>
    /// パッチ（頭ボーンの子の曲面の板）と、その MeshFilter / MeshRenderer / Material を用意する。<br/>
    /// 作り直すたびに貼ってあったテクスチャは外す（前のモデルのテクスチャは Initialize で破棄される）。
    /// </summary>
    private void EnsurePatchObjects()
    {
        // A new root has no components yet, so the cached filter and renderer references are
        // cleared and fetched again below.
        if (patchRoot == null)
        {
            patchRoot = new GameObject("RuntimeFacePatch").transform;
            patchFilter = null;
            patchRenderer = null;
        }

        Transform parent = headBone != null ? headBone : modelRoot;
        if (parent != null && patchRoot.parent != parent)
        {
            // worldPositionStays false keeps the root's local position and rotation relative to
            // the new parent.
            patchRoot.SetParent(parent, false);
        }

        if (patchFilter == null)
        {
            patchFilter = patchRoot.GetComponent<MeshFilter>();
            if (patchFilter == null)
            {
                patchFilter = patchRoot.gameObject.AddComponent<MeshFilter>();
            }
        }

        // The curved mesh is built only once and then reused across models.
        if (patchFilter.sharedMesh == null)
        {
            patchFilter.sharedMesh = BuildCurvedPatchMesh();
        }

        if (patchRenderer == null)
        {
            patchRenderer = patchRoot.GetComponent<MeshRenderer>();
            if (patchRenderer == null)
            {
                patchRenderer = patchRoot.gameObject.AddComponent<MeshRenderer>();
            }
        }

        if (patchRenderer.sharedMaterial == null)
        {
            Material material = BuildPatchMaterial();
            ApplyTextureTransform(material);
            patchRenderer.sharedMaterial = material;
        }
        else
        {
            // A material that is kept has its main texture cleared, so the previous model's image
            // is not shown.
            SetMaterialMainTexture(patchRenderer.sharedMaterial, null);
        }

        patchRenderer.shadowCastingMode = ShadowCastingMode.Off;
        patchRenderer.receiveShadows = false;
        // The patch stays hidden and unassigned until a texture is applied; UpdatePatchVisibility
        // relies on _patchTextureAssigned.
        patchRenderer.enabled = false;
        _patchTextureAssigned = false;
        AppendDebugLog("EnsurePatchObjects patchRoot=" + DescribeTransform(patchRoot));
    }

    // ボーン姿勢でスキンしたメッシュの頭ウェイト頂点を、モデルの正面・上の軸で測ってパッチを決める（bindpose・マーカーが使えないとき）。
    private bool TryComputePatchPoseFromSkinning()
    {
        if (headBone == null || modelRoot == null || sourceRenderer == null)
        {
            AppendDebugLog("TryComputePatchPoseFromSkinning skipped: missing headBone/modelRoot/sourceRenderer");
            return false;
        }

        if (_headWeightsUnreliable)
        {
            AppendDebugLog("TryComputePatchPoseFromSkinning skipped: head weights are unreliable.");
            return false;
        }

        // Builds a basis from the model: forward is modelRoot.forward, up is modelRoot.up made
        // orthogonal to it, and right is up × forward.
        Vector3 faceForward = modelRoot.forward;
        Vector3 faceUp = Vector3.ProjectOnPlane(modelRoot.up, faceForward).normalized;
        Vector3 faceRight = Vector3.Cross(faceUp, faceForward).normalized;
        if (!TryGetHeadBoundsInBasis(headBone.position, faceRight, faceUp, faceForward, out float minRight, out float maxRight, out float minUp, out float maxUp, out float minForward, out float maxForward))
        {
            return false;
        }

        float centerRight = (minRight + maxRight) * 0.5f;
        // The centre sits 56% of the way up the head bounds. Example: minUp 0 and maxUp 0.2 give
        // 0.112.
        float centerUp = Mathf.Lerp(minUp, maxUp, 0.56f);
        float centerForward = (minForward + maxForward) * 0.5f;
        Vector3 centerWorld = headBone.position
            + faceRight * centerRight
            + faceUp * centerUp
            + faceForward * centerForward;

        // The pose is stored in modelRoot space, which the modelRoot branch of
        // GetPatchFrameWorldBasis reads back. facingFlipped is false because forward is the
        // model's own forward.
        patchForwardLocal = modelRoot.InverseTransformDirection(faceForward).normalized;
        patchUpLocal = modelRoot.InverseTransformDirection(faceUp).normalized;
        patchCenterLocal = modelRoot.InverseTransformPoint(centerWorld);
        facingFlipped = false;

        // Padding is 6% of the head depth, but at least 0.008. Example: a depth of 0.2 gives
        // 0.012, added on both the front and back side of the centre.
        float padding = Mathf.Max(0.008f, (maxForward - minForward) * 0.06f);
        patchFrontZ = (maxForward - centerForward) + padding;
        patchBackZ = (centerForward - minForward) + padding;
        // The patch spans 86% of the head width and 90% of its height, with minimums of 0.09 and
        // 0.11. Example: a width of 0.16 gives 0.1376.
        patchSize = new Vector2(
            Mathf.Max(0.09f, (maxRight - minRight) * 0.86f),
            Mathf.Max(0.11f, (maxUp - minUp) * 0.9f));
        AppendDebugLog($"TryComputePatchPoseFromSkinning bounds right=({minRight:F4},{maxRight:F4}) up=({minUp:F4},{maxUp:F4}) forward=({minForward:F4},{maxForward:F4})");
        AppendDebugLog($"TryComputePatchPoseFromSkinning pose center={FormatVector(patchCenterLocal)} size={FormatVector2(patchSize)} frontZ={patchFrontZ:F4} backZ={patchBackZ:F4}");
        return true;
    }

    /// <summary>
    /// 記録済みの投影フレームが計算した姿勢を上書きしたあと、頭ウェイトが当てにならないモデルで
    /// 旧来（マーカー / 描画面）のフレームを残すか、幾何の頭フレーム（geometry-v1）へ切り替えるかを決める。<br/>
    /// 旧フレームの中心が幾何の頭中心から大きくずれるか、大きさが食い違うときだけ切り替える。
    /// 幾何フレームが測れていなければ旧フレームのままにする。
    /// </summary>
    private void ResolveLegacyHeadFrame()
    {
        // Reset on every call, so only the legacy outcomes set it again.
        _keepLegacyHeadFrame = false;
        if (!_headWeightsUnreliable)
        {
            _headFrameDecision = "persisted";
            return;
        }

        if (_geometryHeadFrameActive)
        {
            _headFrameDecision = "geometry-persisted";
            return;
        }

        ProjectionFrameData geometry = _computedProjectionFrame;
        // The computed frame must come from the geometry source, be usable, and have a resolvable
        // world pose, and so must the current frame. If any check fails, the legacy frame is kept.
        if (geometry == null
            || !string.Equals(geometry.source, GeometryHeadFrameSource, StringComparison.Ordinal)
            || !IsUsableProjectionFrameData(geometry)
            || !TryGetFrameWorldPose(geometry, out Vector3 geometryCenter, out _, out _)
            || !TryGetFrameWorldPose(BuildProjectionFrameData(), out Vector3 legacyCenter, out _, out _))
        {
            _keepLegacyHeadFrame = true;
            _headFrameDecision = "legacy-geometry-unavailable";
            AppendDebugLog("ResolveLegacyHeadFrame kept legacy frame: geometry frame unavailable.");
            return;
        }

        // Both ratios use the geometry frame's larger side, floored at 0.0001 so the division is
        // never by zero. Example: a geometry size of 0.2 with centres 0.05 apart gives offsetRatio
        // 0.25; a current patch side of 0.1 gives sizeRatio 0.5.
        float geometrySize = Mathf.Max(0.0001f, Mathf.Max(geometry.patchSize.x, geometry.patchSize.y));
        float offsetRatio = Vector3.Distance(legacyCenter, geometryCenter) / geometrySize;
        float sizeRatio = Mathf.Max(patchSize.x, patchSize.y) / geometrySize;
        bool legacyOff = offsetRatio > LegacyHeadFrameMaxOffsetRatio
            || sizeRatio < LegacyHeadFrameMinSizeRatio
            || sizeRatio > LegacyHeadFrameMaxSizeRatio;
        if (legacyOff)
        {
            ApplyProjectionFrameData(geometry);
            _headFrameDecision = "geometry";
        }
        else
        {
            _keepLegacyHeadFrame = true;
            _headFrameDecision = "legacy";
        }

        AppendDebugLog($"ResolveLegacyHeadFrame decision={_headFrameDecision} offsetRatio={offsetRatio:F3} sizeRatio={sizeRatio:F3}");
    }

    /// <summary>
    /// 頭より上（bindpose の頭の原点から上）にある頂点のうち、頭ボーンへしっかりウェイトしている割合。
    /// 剛体の頭を首ボーンにぶら下げた GLB などでは低くなる。測れなければ false。
    /// </summary>
    private bool TryMeasureHeadWeightCoverage(SkinnedMeshRenderer renderer, Transform head, out float coverage, out int samples)
    {
        // The outputs are preset so that every false return leaves coverage -1 and samples 0 (or
        // the partial count when there are too few samples).
        coverage = -1f;
        samples = 0;
        Mesh mesh = renderer != null ? renderer.sharedMesh : null;
        // Vertex and weight arrays can only be read when the mesh is CPU-readable.
        if (mesh == null || !mesh.isReadable || head == null)
        {
            return false;
        }

        // The head's index in renderer.bones is also its index in the bindposes and bone weights.
        int headIndex = Array.IndexOf(renderer.bones, head);
        Matrix4x4[] bindposes = mesh.bindposes;
        Vector3[] vertices = mesh.vertices;
        BoneWeight[] weights = mesh.boneWeights;
        if (headIndex < 0 || bindposes == null || headIndex >= bindposes.Length || weights == null || weights.Length != vertices.Length)
        {
            return false;
        }

        GetBindPoseHeadBasis(bindposes[headIndex], head, out Vector3 headOriginMesh, out _, out Vector3 upMesh, out _);
        bool[] captureVertices = RM_FaceProjectionSurface.BuildCaptureVertexMask(renderer);
        int heavy = 0;
        for (int i = 0; i < vertices.Length; i++)
        {
            // Only capture-mask vertices at or above the head origin along the bind-pose up
            // direction are counted.
            if ((captureVertices != null && !captureVertices[i]) || Vector3.Dot(vertices[i] - headOriginMesh, upMesh) < 0f)
            {
                continue;
            }

            samples++;
            if (GetWeightForBone(weights[i], headIndex) >= HeavyHeadWeight)
            {
                heavy++;
            }
        }

        if (samples < MinimumHeadBoundsVertexCount)
        {
            return false;
        }

        // Example: 400 sampled vertices, 100 of them weighted at least 0.5 to the head, give
        // coverage 0.25.
        coverage = heavy / (float)samples;
        return true;
    }

    /// <summary>
    /// 頭ボーンの bindpose（mesh 空間 → 頭ボーン空間）から、mesh 空間での頭の原点と正面・上・右の向きを求める。<br/>
    /// 頭ボーンの軸の取り方はリグごとに違うため、モデルの正面と上を頭ボーンの空間へ移してから mesh 空間へ写す
    /// （読み込み直後の静止姿勢で測る前提）。
    /// </summary>
    private void GetBindPoseHeadBasis(
        Matrix4x4 bindPose,
        Transform head,
        out Vector3 headOriginMesh,
        out Vector3 forwardMesh,
        out Vector3 upMesh,
        out Vector3 rightMesh)
    {
        // The inverse bindpose maps head-bone space into mesh space, so the head-space origin
        // gives the head origin in the mesh.
        Matrix4x4 headToMesh = bindPose.inverse;
        headOriginMesh = headToMesh.MultiplyPoint3x4(Vector3.zero);
        Vector3 worldForward = modelRoot != null ? modelRoot.forward : Vector3.forward;
        Vector3 worldUp = modelRoot != null ? modelRoot.up : Vector3.up;
        // The model's current forward and up are expressed in the head's current local space. This
        // matches bind-pose space only while the model is still in its rest pose.
        Vector3 headForward = head != null ? head.InverseTransformDirection(worldForward) : Vector3.forward;
        Vector3 headUp = head != null ? head.InverseTransformDirection(worldUp) : Vector3.up;
        upMesh = headToMesh.MultiplyVector(headUp).normalized;
        // Forward is made orthogonal to up, and right = up × forward completes the basis, the same
        // order used for the skinning pose.
        forwardMesh = Vector3.ProjectOnPlane(headToMesh.MultiplyVector(headForward), upMesh).normalized;
        rightMesh = Vector3.Cross(upMesh, forwardMesh).normalized;
    }

    /// <summary>
    /// 首が継ぎ目なしで頭ボーンにウェイトしている頭で、顔の中心列の前後の輪郭を鼻の下から下へたどり、
    /// 前へ出ていた輪郭が首で急に引っ込む高さ（あご先の下端）を up 座標で返す。見つからなければ <paramref name="minUp"/>。
    /// </summary>
    private static float MeasureSeamNeckChinUp(
        Vector3[] vertices,
        Vector3[] normals,
        BoneWeight[] weights,
        bool[] captureVertices,
        int headIndex,
        Vector3 headOriginMesh,
        Vector3 rightMesh,
        Vector3 upMesh,
        Vector3 forwardMesh,
        float splitNeckFloor,
        List<float> upCoords,
        float centerRight,
        float widthRight,
        float minUp,
        float maxUp)
    {
        float faceHeight = maxUp - minUp;
        // The search band runs from the first entry of upCoords (or minUp) up to mid-face height;
        // an empty or inverted band returns minUp.
        float top = Mathf.Lerp(minUp, maxUp, 0.5f);
        float bottom = upCoords != null && upCoords.Count > 0 ? upCoords[0] : minUp;
        if (faceHeight <= 0f || top <= bottom)
        {
            return minUp;
        }

        // Bins are counted from the top down, so bin 0 lies just under mid-face.
        float binHeight = (top - bottom) / SeamNeckProfileBins;
        float[] profileFront = new float[SeamNeckProfileBins];
        for (int b = 0; b < profileFront.Length; b++)
        {
            profileFront[b] = float.NegativeInfinity;
        }

        bool hasNormals = normals != null && normals.Length == vertices.Length;
        for (int i = 0; i < vertices.Length; i++)
        {
            // Skips vertices outside the capture mask, below splitNeckFloor in raw mesh y,
            // weighted under 0.18 to the head, or whose normal faces away from the front.
            if ((captureVertices != null && !captureVertices[i])
                || vertices[i].y < splitNeckFloor
                || GetWeightForBone(weights[i], headIndex) < 0.18f
                || (hasNormals && Vector3.Dot(normals[i], forwardMesh) < 0f))
            {
                continue;
            }

            Vector3 offset = vertices[i] - headOriginMesh;
            float up = Vector3.Dot(offset, upMesh);
            // Only a central column is kept, within widthRight × 0.18 of centerRight. Example: a
            // width of 0.15 allows 0.027 on either side.
            if (up < bottom || up >= top || Mathf.Abs(Vector3.Dot(offset, rightMesh) - centerRight) > widthRight * SeamNeckCenterColumnRatio)
            {
                continue;
            }

            // At up == bottom the index would equal the bin count, so it is clamped into the last
            // bin.
            int bin = Mathf.Min(SeamNeckProfileBins - 1, (int)((top - up) / binHeight));
            // Each bin keeps its front-most forward coordinate, which traces the face's side
            // profile.
            profileFront[bin] = Mathf.Max(profileFront[bin], Vector3.Dot(offset, forwardMesh));
        }

        // A step back counts only when it exceeds 8% of face height. Example: a face height of 0.2
        // needs 0.016.
        float recess = faceHeight * SeamNeckRecessRatio;
        float frontMost = float.NegativeInfinity;
        for (int b = 0; b < profileFront.Length; b++)
        {
            if (float.IsNegativeInfinity(profileFront[b]))
            {
                continue;
            }

            // Scanning downward, the first bin lying further back than the front-most point so
            // far, by more than the recess, marks the chin. Its top edge is returned: with top
            // 0.1, binHeight 0.005 and b = 12, that gives 0.04.
            if (profileFront[b] < frontMost - recess)
            {
                return top - b * binHeight;
            }

            frontMost = Mathf.Max(frontMost, profileFront[b]);
        }

        return minUp;
    }

    /// <summary>
    /// パッチフレームの中心と正面・上（正規化、上は正面に直交）をワールド座標で返す。
    /// bindpose フレームは頭ボーンに、そうでなければ modelRoot に固定される。正面は facingFlipped を反映しない。
    /// </summary>
    private void GetPatchFrameWorldBasis(out Vector3 origin, out Vector3 front, out Vector3 up)
    {
        if (_bindPoseFrameActive && headBone != null)
        {
            // A bind-pose frame is stored in mesh space and goes through the head bone's current
            // matrix, so it follows the animated head.
            Matrix4x4 meshToWorld = headBone.localToWorldMatrix * _meshToHeadLocal;
            origin = meshToWorld.MultiplyPoint3x4(patchCenterLocal);
            front = meshToWorld.MultiplyVector(patchForwardLocal);
            up = meshToWorld.MultiplyVector(patchUpLocal);
        }
        else if (modelRoot != null)
        {
            origin = modelRoot.TransformPoint(patchCenterLocal);
            front = modelRoot.TransformDirection(patchForwardLocal);
            up = modelRoot.TransformDirection(patchUpLocal);
        }
        else
        {
            origin = patchCenterLocal;
            front = patchForwardLocal;
            up = patchUpLocal;
        }

        // Degenerate vectors fall back: forward becomes world forward, and an up collinear with
        // front becomes world up projected onto front's plane.
        front = front.sqrMagnitude > 1e-8f ? front.normalized : Vector3.forward;
        up = Vector3.ProjectOnPlane(up, front);
        up = up.sqrMagnitude > 1e-8f ? up.normalized : Vector3.ProjectOnPlane(Vector3.up, front).normalized;
    }

    /// <summary>
    /// ワールド座標の点を、パッチフレームの中心からの (右, 上, 顔の向く側) の距離（ワールド単位）にする。
    /// 顔の向く側は facingFlipped を反映した、撮影カメラへ向かう向き。
    /// </summary>
    private Vector3 GetPatchLocalCoordinates(Vector3 worldPoint)
    {
        GetPatchFrameWorldBasis(out Vector3 origin, out Vector3 front, out Vector3 up);
        // The x axis is up × viewFront, so with facingFlipped the right axis flips along with the
        // front.
        Vector3 viewFront = facingFlipped ? -front : front;
        Vector3 offset = worldPoint - origin;
        return new Vector3(
            Vector3.Dot(offset, Vector3.Cross(up, viewFront)),
            Vector3.Dot(offset, up),
            Vector3.Dot(offset, viewFront));
    }

    /// <summary>
    /// 撮影カメラ：顔の正面からパッチフレームに沿って顔を見る正射影カメラ。撮影枠は
    /// <see cref="GetCaptureViewWorldSize"/> 四方（正方形、captureResolution で描く）で、撮影レイヤーだけを写す。
    /// </summary>
    private void ConfigureCaptureCamera(Camera camera)
    {
        if (camera == null)
        {
            return;
        }

        GetPatchFrameWorldBasis(out Vector3 origin, out Vector3 front, out Vector3 up);
        Vector3 viewFront = facingFlipped ? -front : front;
        float viewSize = GetCaptureViewWorldSize();
        float faceFrontDepth = Mathf.Abs(facingFlipped ? patchBackZ : patchFrontZ);
        // The camera sits past the face front by one view size. Example: front depth 0.1 and view
        // size 0.3 put it 0.4 from the centre with the far plane at 1.0, so the head behind the
        // centre stays inside the clip range.
        float distance = faceFrontDepth + viewSize;

        camera.orthographic = true;
        // orthographicSize is half the view height, so with aspect 1 the camera covers a viewSize
        // square.
        camera.orthographicSize = viewSize * 0.5f;
        camera.aspect = 1f;
        camera.nearClipPlane = 0.01f;
        camera.farClipPlane = distance + viewSize * 2f;
        camera.cullingMask = 1 << FaceCaptureLayer;
        // The camera is placed on the face side and rotated to look back toward the centre, with
        // the frame's up.
        camera.transform.SetPositionAndRotation(origin + viewFront * distance, Quaternion.LookRotation(-viewFront, up));
    }

    /// <summary>
    /// 顔のレンダラーだけを撮影レイヤーへ一時的に移して描く（背景・UI・パッチ・他のキャラは写さない）。
    /// </summary>
    private void RenderCaptureCamera(Camera camera)
    {
        if (camera == null)
        {
            return;
        }

        GameObject faceObject = sourceRenderer != null ? sourceRenderer.gameObject : null;
        int previousLayer = faceObject != null ? faceObject.layer : 0;
        // Only the source renderer's own GameObject changes layer, and finally restores it even if
        // Render throws.
        try
        {
            if (faceObject != null)
            {
                faceObject.layer = FaceCaptureLayer;
            }

            camera.Render();
        }
        finally
        {
            if (faceObject != null)
            {
                faceObject.layer = previousLayer;
            }
        }
    }

    /// <summary>
    /// neutral を用意して表示する。キャッシュがあればそれを使い、なければ撮影する（撮れなければ時間をおいて撮り直す）。<br/>
    /// forceRebake: 保存済みの neutral と投影キャッシュを捨てて撮り直す（塗り直し後など）。<br/>
    /// skipDiff: 保存済みの neutral を使うとき、今の描画と neutral の構図のずれの確認（と投影フレームの補正）をしない。
    /// </summary>
    public async UniTask<bool> CaptureNeutralAndApplyAsync(CancellationToken ct, bool forceRebake = false, bool skipDiff = false)
    {
        // A caller that arrives mid-capture waits frame by frame until the capture finishes;
        // cancelling ct ends the wait with an exception.
        while (_neutralCaptureInProgress)
        {
            await UniTask.Yield(PlayerLoopTiming.Update, ct);
        }

        // Checked after the wait, because the patch or model may have changed meanwhile.
        if (patchRenderer == null || modelRoot == null)
        {
            return false;
        }

        _neutralCaptureInProgress = true;
        try
        {
            if (forceRebake)
            {
                RemoveCachedTexture("neutral", deleteOnDisk: true);
                DiscardProjectedTextureCaches("neutral-rebake");
            }

            // Decided before capturing: true when a neutral already exists in memory or its cache
            // file is on disk. Only such a reused neutral gets the frame check below.
            bool reusedNeutral = NeutralTexture != null || File.Exists(GetTextureCachePath("neutral"));
            Texture2D neutral = await CaptureNeutralWithRetryAsync(ct, NeutralCaptureRetrySeconds);
            if (neutral == null)
            {
                // On failure a deferred capture is flagged with a fresh failure count, so a later
                // expression display can retry.
                _pendingNeutralCapture = true;
                _deferredNeutralCaptureFailures = 0;
                Debug.LogWarning("[FacePatch] neutral を撮影できませんでした。表情を表示するときに撮り直します。debugLog=" + _debugLogPath);
                RM_Telemetry.TrackWarning("face.neutral_capture_failed", ("attempts", NeutralCaptureMaxAttempts), ("bust", _bustMode));
                _statusSink?.Invoke(RM_Loc.T("顔の撮影に失敗しました。表情を表示するときに撮り直します。"));
                return false;
            }

            if (!reusedNeutral)
            {
                // 今のフレームから撮ったばかりの neutral は、そのフレームと必ず一致する。
                _needsProjectionFrameRecovery = false;
            }
            else if (!skipDiff)
            {
                // A flagged frame is recovered; otherwise the frame is only checked against the
                // reused neutral.
                if (_needsProjectionFrameRecovery)
                {
                    await RecoverProjectionFrameAsync(ct);
                }
                else
                {
                    await EnsureProjectionFrameMatchesNeutralAsync(ct);
                }
            }

            // In texture projection the original body texture is restored and the shell is hidden
            // before neutral is shown.
            if (UsesTextureProjection)
            {
                RestoreOriginalProjectionTexture();
                SetFaceShellVisible(false);
            }

            // The neutral image goes onto the patch only in patch mode, or when projection also
            // overlays the patch.
            if (!UsesTextureProjection || UsesProjectedPatchOverlay)
            {
                ApplyTexture(neutral);
            }

            UpdatePatchVisibility();
            _currentExpressionKey = "neutral";
            AppendDebugLog($"CaptureNeutralAndApply applied neutral reused={reusedNeutral} forceRebake={forceRebake} skipDiff={skipDiff} size={neutral.width}x{neutral.height}");
            return true;
        }
        finally
        {
            _neutralCaptureInProgress = false;
        }
    }

    /// <summary>
    /// neutral を撮る。描画が空（モデルがまだ表示されていないなど）なら retrySeconds の間に
    /// NeutralCaptureMaxAttempts 回まで撮り直す。撮れなければ null。
    /// </summary>
    private async UniTask<Texture2D> CaptureNeutralWithRetryAsync(CancellationToken ct, float retrySeconds)
    {
        // Attempts are spread evenly over retrySeconds, and no delay follows the last one.
        // Example: 3 seconds and 4 attempts give 1 second between tries; Max(1, …) avoids division
        // by zero with a single attempt.
        float interval = Mathf.Max(0f, retrySeconds) / Mathf.Max(1, NeutralCaptureMaxAttempts - 1);
        for (int attempt = 1; attempt <= NeutralCaptureMaxAttempts; attempt++)
        {
            Texture2D neutral = await CaptureNeutralTextureAsync(ct);
            if (neutral != null)
            {
                // A successful capture clears any deferred capture request.
                _pendingNeutralCapture = false;
                _deferredNeutralCaptureFailures = 0;
                return neutral;
            }

            AppendDebugLog($"CaptureNeutralWithRetry attempt={attempt}/{NeutralCaptureMaxAttempts} failed");
            if (attempt < NeutralCaptureMaxAttempts)
            {
                await UniTask.Delay(TimeSpan.FromSeconds(interval), cancellationToken: ct);
            }
        }

        return null;
    }

    /// <summary>
    /// パッチの表示を決める。撮影中は常に隠す。テクスチャ投影では、パッチに画像を重ねる設定で画像が貼られているとき
    /// （または読み込み中の仮表示を残す設定のとき）だけ表示する。パッチ表示のモードでは、向きによる表示は
    /// ApplyPatchPose に任せ、画像が貼られていないときだけ隠す（白い板を見せない）。
    /// </summary>
    private void UpdatePatchVisibility()
    {
        if (patchRenderer == null)
        {
            return;
        }

        // In patch mode this only ever hides the patch; it never turns the patch back on.
        if (!UsesTextureProjection)
        {
            if (_isCapturingNeutral || !_patchTextureAssigned)
            {
                patchRenderer.enabled = false;
            }

            return;
        }

        // In texture mode the patch shows when no capture is running and it is either kept visible
        // or an overlay image is assigned.
        patchRenderer.enabled = !_isCapturingNeutral
            && (keepFacePatchVisibleInTextureMode || (UsesProjectedPatchOverlay && _patchTextureAssigned));
    }

    private void SetFaceShellVisible(bool visible)
    {
        // A show request takes effect only when the face shell overlay is in use, and the result
        // is stored for RefreshPatchVisibility.
        _faceShellVisible = visible && UsesFaceShellOverlay;
        if (faceShellRenderer != null)
        {
            faceShellRenderer.enabled = _faceShellVisible;
        }
    }
}
