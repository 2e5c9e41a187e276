/*
 * Drives a humanoid character's bones from pose-estimation frames by rotating them toward targets
 * built from landmarks. The constructor reads rest orientations from the skin bind poses, builds a
 * list of limb and trunk bones, and records other pose components it will pause; IsValid gates
 * everything else. Begin pauses those components, and Apply then runs each frame: it undoes its
 * own previous write, computes and smooths targets, and blends them in by a per-bone weight.
 * Dispose undoes the last write and re-enables the paused components, and Apply calls it itself
 * once tracking has stopped and every weight has faded.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>MediaPipe のワールド座標を、表示中の VRM の実ボーンへ写す薄い層。</summary>
public sealed class RM_WebcamPoseRetargeter : System.IDisposable
{
    public bool IsValid { get; private set; }
    /// <summary>
    /// True while any bone still blends in by more than 0.001, so the pose keeps fading out after
    /// tracking drops instead of snapping back.
    /// </summary>
    public bool HasWeight => _bones.Exists(b => b.Weight > .001f);

    readonly Transform _root;
    readonly List<Bone> _bones = new List<Bone>();
    /// <summary>
    /// Rest transform of each skinned bone relative to _root, taken from the bind pose; bones no
    /// renderer skins fall back to their current pose wherever this is read.
    /// </summary>
    readonly Dictionary<Transform, Matrix4x4> _rest = new Dictionary<Transform, Matrix4x4>();
    /// <summary>
    /// Maps each paused component to its enabled state at construction, so Dispose restores that
    /// state rather than forcing it on.
    /// </summary>
    readonly Dictionary<Behaviour, bool> _suspended = new Dictionary<Behaviour, bool>();
    /// <summary>
    /// Trunk frame of the model at rest in root space; it stays identity if the rest shoulder line
    /// and spine are degenerate, and trunk targets then get no rest correction.
    /// </summary>
    Quaternion _restBody = Quaternion.identity;
    bool _active;

    public RM_WebcamPoseRetargeter(GameObject character, RM_AituberStreamingBodyMotionController bodyMotion)
    {
        if (character == null) return;
        _root = character.transform;
        var animator = character.GetComponentInChildren<Animator>(true);
        if (animator == null || animator.avatar == null || !animator.avatar.isValid || !animator.avatar.isHuman) return;

        // スキンのバインドポーズから、各ボーンの休止姿勢（ルート基準）を求める。
        foreach (var renderer in character.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            if (renderer.sharedMesh == null) continue;
            var bones = renderer.bones;
            var bind = renderer.sharedMesh.bindposes;
            // Converts renderer-local space into root space; inverting a bind pose gives the
            // bone's rest matrix in mesh space, so offset times that inverse puts it in root
            // space. When several renderers share a bone, the first one found wins.
            var offset = _root.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            for (int i = 0; i < Mathf.Min(bones.Length, bind.Length); i++)
                if (bones[i] != null && !_rest.ContainsKey(bones[i])) _rest[bones[i]] = offset * bind[i].inverse;
        }

        Transform Body(HumanBodyBones id) => animator.GetBoneTransform(id);
        var hip = Body(HumanBodyBones.Hips);
        var head = Body(HumanBodyBones.Head);
        var leftUpperArm = Body(HumanBodyBones.LeftUpperArm);
        var rightUpperArm = Body(HumanBodyBones.RightUpperArm);
        if (hip == null || head == null || leftUpperArm == null || rightUpperArm == null) return;

        // 実モデルの休止姿勢から、推定時と同じ作り方の体幹フレームを作る。
        TryFrame(RestPosition(rightUpperArm) - RestPosition(leftUpperArm), RestPosition(head) - RestPosition(hip), out _restBody);

        // The last argument selects how the target is built: 0 aims the bone from landmark From to
        // landmark To, 1 uses the hip line, 2 the shoulder line and 3 the head landmarks. Trunk
        // kinds need no end bone, and Add drops bones the avatar lacks.
        Add(Body(HumanBodyBones.Hips), null, 0, 0, 1);
        Add(Body(HumanBodyBones.Spine), null, 0, 0, 2);
        Add(Body(HumanBodyBones.Chest), null, 0, 0, 2);
        Add(Body(HumanBodyBones.UpperChest), null, 0, 0, 2);
        Add(Body(HumanBodyBones.Neck), null, 0, 0, 3);
        Add(head, null, 0, 0, 3);
        Add(leftUpperArm, Body(HumanBodyBones.LeftLowerArm), 11, 13);
        Add(Body(HumanBodyBones.LeftLowerArm), Body(HumanBodyBones.LeftHand), 13, 15);
        Add(rightUpperArm, Body(HumanBodyBones.RightLowerArm), 12, 14);
        Add(Body(HumanBodyBones.RightLowerArm), Body(HumanBodyBones.RightHand), 14, 16);
        Add(Body(HumanBodyBones.LeftUpperLeg), Body(HumanBodyBones.LeftLowerLeg), 23, 25);
        Add(Body(HumanBodyBones.LeftLowerLeg), Body(HumanBodyBones.LeftFoot), 25, 27);
        Add(Body(HumanBodyBones.LeftFoot), Body(HumanBodyBones.LeftToes), 27, 31);
        Add(Body(HumanBodyBones.RightUpperLeg), Body(HumanBodyBones.RightLowerLeg), 24, 26);
        Add(Body(HumanBodyBones.RightLowerLeg), Body(HumanBodyBones.RightFoot), 26, 28);
        Add(Body(HumanBodyBones.RightFoot), Body(HumanBodyBones.RightToes), 28, 32);

        // 全身を書き換える他コンポーネントの有効状態を覚えておき、適用中は止める。
        Remember(bodyMotion);
        foreach (var arm in character.GetComponentsInChildren<RM_RuntimeArmPoseAdjuster>(true)) Remember(arm);
        foreach (var arm in character.GetComponentsInChildren<RM_RuntimeArmPoseCorrector>(true)) Remember(arm);

        // With fewer than ten mapped bones the retargeter stays inert, and Begin and Apply return
        // at once.
        IsValid = _bones.Count >= 10;
    }

    void Remember(Behaviour component)
    {
        if (component != null) _suspended[component] = component.enabled;
    }

    public void Begin()
    {
        if (!IsValid || _active) return;
        _active = true;

        // 停止は常時ではなく、取得中または姿勢がまだある間だけ行う。
        foreach (var pair in _suspended)
            if (pair.Key != null) pair.Key.enabled = false;
    }

    public void Apply(RM_WebcamPoseFrame frame, bool tracking, double now, float deltaTime)
    {
        if (!IsValid || !_active || _root == null) return;

        // 前回の結果を基準にせず、取得していない可動域は作用させない。
        RestoreLastPose();

        // A stale or missing frame counts as no target, so every weight decays toward zero instead
        // of holding the last pose.
        bool fresh = tracking && frame != null && frame.IsFresh(now);
        foreach (var bone in _bones)
        {
            if (bone.Transform == null) continue;
            var target = bone.Smoothed;
            bool hasTarget = fresh && TryTarget(bone, frame, out target);
            // Weight changes by 5 per second: at 60 fps each step is about 0.083, so a full fade
            // in or out takes 0.2 seconds.
            bone.Weight = Mathf.MoveTowards(bone.Weight, hasTarget ? 1f : 0f, deltaTime * 5f);
            if (hasTarget)
            {
                // Frame-rate independent smoothing: at deltaTime 1/60 the blend is 1 - e^-0.233 ≈
                // 0.21 of the way to the target, giving the same decay per second at any frame
                // rate.
                float blend = 1f - Mathf.Exp(-14f * deltaTime);
                bone.Smoothed = Quaternion.Slerp(bone.Smoothed, target, blend);
            }
            // Zero-weight bones keep whatever rotation other code set, and because Written was
            // cleared above, nothing is restored for them.
            if (bone.Weight <= 0f) continue;

            // 他処理が直前に決めた回転を混ぜると、解除時に戻り値が汚れる。
            bone.SourceLocal = bone.Transform.localRotation;
            // Smoothed is in root space, so _root.rotation turns it into world space; a weight of
            // 0.5 lands halfway between the incoming rotation and the target.
            bone.Transform.rotation = Quaternion.Slerp(bone.Transform.rotation, _root.rotation * bone.Smoothed, bone.Weight);
            // Recorded so RestoreLastPose can tell whether anything changed the bone after this
            // write.
            bone.WrittenLocal = bone.Transform.localRotation;
            bone.Written = true;
        }

        if (!tracking && !HasWeight) Dispose();
    }

    public void Dispose()
    {
        RestoreLastPose();
        // Components are re-enabled only if Begin paused them; otherwise their current state is
        // left alone.
        if (_active)
            foreach (var pair in _suspended)
                if (pair.Key != null) pair.Key.enabled = pair.Value;
        foreach (var bone in _bones) bone.Weight = 0;
        _active = false;
    }

    void RestoreLastPose()
    {
        foreach (var bone in _bones)
        {
            // Undo only if the bone still holds the rotation written last (|dot| near 1 treats q
            // and -q as equal); if something else has set it since, that newer rotation is kept.
            if (bone.Written && bone.Transform != null && Mathf.Abs(Quaternion.Dot(bone.Transform.localRotation, bone.WrittenLocal)) > 0.999999f)
                bone.Transform.localRotation = bone.SourceLocal;
            bone.Written = false;
        }
    }

    Vector3 RestPosition(Transform bone)
    {
        // The translation column of the rest matrix is the bone's rest position in root space.
        return _rest.TryGetValue(bone, out var matrix) ? (Vector3)matrix.GetColumn(3) : _root.InverseTransformPoint(bone.position);
    }

    void Add(Transform bone, Transform end, int from, int to, int kind = 0)
    {
        if (bone == null || (kind == 0 && end == null)) return;
        // Rest rotation in root space; unskinned bones use their current world rotation expressed
        // relative to _root.
        var restRotation = _rest.TryGetValue(bone, out var matrix) ? matrix.rotation : Quaternion.Inverse(_root.rotation) * bone.rotation;
        _bones.Add(new Bone
        {
            Transform = bone,
            RestRotation = restRotation,
            Smoothed = restRotation,
            RestDirection = end == null ? Vector3.up : (RestPosition(end) - RestPosition(bone)).normalized,
            From = from,
            To = to,
            FrameKind = kind
        });
    }

    bool TryTarget(Bone bone, RM_WebcamPoseFrame frame, out Quaternion target)
    {
        target = bone.RestRotation;
        var p = frame.World;
        if (bone.FrameKind == 0)
        {
            if (!frame.IsVisible(bone.From) || !frame.IsVisible(bone.To)) return false;
            var direction = p[bone.To] - p[bone.From];
            // Landmarks less than 0.01 apart give no usable direction.
            if (direction.sqrMagnitude < .0001f) return false;
            // 四肢: 休止中の向きを、カメラから見える骨の向きへ回す
            target = Quaternion.FromToRotation(bone.RestDirection, direction) * bone.RestRotation;
            return true;
        }

        // For trunk bones, the tracked frame times the inverse rest frame is the trunk's turn away
        // from rest, and that turn is applied on top of the bone's own rest rotation.
        Quaternion bodyFrame;
        if (bone.FrameKind == 3)
        {
            if (!Visible(frame, 2, 5, 7, 8) || !frame.IsVisible(9) || !frame.IsVisible(10)) return false;
            // Head frame: the right axis comes from one landmark pair, and up runs from the
            // midpoint of one pair to the midpoint of another.
            if (!TryFrame(p[8] - p[7], (p[2] + p[5] - p[9] - p[10]) * .5f, out bodyFrame)) return false;
        }
        else
        {
            if (!Visible(frame, 11, 12, 23, 24)) return false;
            // Hips take their right axis from the landmarks where the legs start, spine and chest
            // from those where the arms start; both share the up axis from the hip midpoint to the
            // shoulder midpoint.
            if (!TryFrame(bone.FrameKind == 1 ? p[24] - p[23] : p[12] - p[11], (p[11] + p[12] - p[23] - p[24]) * .5f, out bodyFrame)) return false;
        }

        // 体幹: 休止ポーズの体幹からの差分だけを、VRM モデルの実体と合成する
        target = bodyFrame * Quaternion.Inverse(_restBody) * bone.RestRotation;
        return true;
    }

    static bool Visible(RM_WebcamPoseFrame frame, int a, int b, int c, int d) =>
        frame.IsVisible(a) && frame.IsVisible(b) && frame.IsVisible(c) && frame.IsVisible(d);

    static bool TryFrame(Vector3 right, Vector3 up, out Quaternion rotation)
    {
        rotation = Quaternion.identity;
        var forward = Vector3.Cross(right, up);
        // Fails when right and up are parallel or up is near zero; forward is perpendicular to up
        // by construction, so the resulting frame matches both axes.
        if (forward.sqrMagnitude < 1e-6f || up.sqrMagnitude < 1e-6f) return false;
        rotation = Quaternion.LookRotation(forward.normalized, up.normalized);
        return true;
    }

    /// <summary>
    /// Per-bone state: rest data fixed at construction, the smoothed target and weight that change
    /// across Apply calls, and the source and written local rotations used to undo the last write.
    /// </summary>
    sealed class Bone { public Transform Transform; public Quaternion RestRotation, Smoothed, SourceLocal, WrittenLocal; public Vector3 RestDirection; public int From, To; public float Weight; public bool Written; public int FrameKind; }
}
