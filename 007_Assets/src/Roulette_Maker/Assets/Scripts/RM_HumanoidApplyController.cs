/*
 * Builds a humanoid Avatar for a target object at runtime through RM_RuntimeAnimationBinder and
 * assigns it to that object's Animator, adding one if needed. It then drives the Animator with
 * either a RuntimeAnimatorController or a single AnimationClip played through a PlayableGraph.
 * Each apply first destroys the graph from the previous apply, and OnDisable and OnDestroy destroy
 * it as well. For a looping clip, an async loop rewinds the clip each time it reaches its end.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.UI;

public class RM_HumanoidApplyController : MonoBehaviour
{
    public Button applyButton;

    [Header("Animation Source")]
    [SerializeField] private bool useController = true; // true=Controller / false=Clip(Playable)
    [SerializeField] private bool clipLoop = true;

    [Header("Target")]
    [SerializeField] private GameObject targetRoot;
    [SerializeField] private RuntimeAnimatorController controller;
    [SerializeField] private AnimationClip clip;

    [Header("Options")]
    [SerializeField] private bool applyRootMotion = true;

    private PlayableGraph _graph;
    private AnimationClipPlayable _clipPlayable;

    public void Awake()
    {
        applyButton.onClick.AddListener(OnClick_Apply);
    }

    private GameObject ResolveTarget()
    {
        // With no assigned targetRoot, the component's own GameObject is used.
        return targetRoot != null ? targetRoot : gameObject;
    }

    public async void OnClick_Apply()
    {
        // The token is cancelled when this component is destroyed.
        var ct = this.GetCancellationTokenOnDestroy();
        await ApplyAsync(ct);
    }

    /// <summary>
    /// Avatar を生成して Animator を構成する。
    /// </summary>
    public async UniTask ApplyAsync(System.Threading.CancellationToken ct)
    {
        var root = ResolveTarget();
        if (root == null)
        {
            Debug.LogError("[HumanoidApply] targetRoot がありません");
            return;
        }

        // Tearing down the old graph first stops a repeated apply from leaving a second graph
        // driving the same Animator.
        StopPlayable();

        try
        {
            var animator = root.GetComponent<Animator>();
            if (animator == null) animator = root.AddComponent<Animator>();

            // The avatar is assigned before the source is checked, so a missing controller or clip
            // still leaves the new avatar on the Animator.
            var avatar = RM_RuntimeAnimationBinder.BuildHumanoidAvatar(root);
            animator.avatar = avatar;
            animator.applyRootMotion = applyRootMotion;

            if (useController)
            {
                if (controller == null)
                {
                    Debug.LogWarning("[HumanoidApply] RuntimeAnimatorController が未設定です");
                    return;
                }

                animator.runtimeAnimatorController = controller;
            }
            else
            {
                if (clip == null)
                {
                    Debug.LogWarning("[HumanoidApply] AnimationClip が未設定です");
                    return;
                }

                _graph = PlayableGraph.Create("HumanoidClipGraph");
                var output = AnimationPlayableOutput.Create(_graph, "Animation", animator);

                _clipPlayable = AnimationClipPlayable.Create(_graph, clip);
                _clipPlayable.SetApplyFootIK(true);

                // Setting the duration to the clip length lets GetTime be compared against it in
                // MonitorClipLoopAsync.
                _clipPlayable.SetDuration(clip.length);
                _clipPlayable.SetTime(0.0);
                _clipPlayable.SetSpeed(1.0);

                output.SetSourcePlayable(_clipPlayable);
                _graph.Play();

                // The loop is driven by polling rather than by the playable itself. Setting
                // clipLoop to false lets the clip stop at its end.
                if (clipLoop)
                {
                    var destroyCt = this.GetCancellationTokenOnDestroy();
                    MonitorClipLoopAsync(destroyCt).Forget();
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e)
        {
            Debug.LogError($"[HumanoidApply] 失敗: {e.Message}");
        }

        // Everything above runs synchronously, and this await completes at once.
        await UniTask.CompletedTask;
    }

    private void OnDisable() => StopPlayable();
    private void OnDestroy() => StopPlayable();

    private void StopPlayable()
    {
        // After Destroy, IsValid returns false, so repeated calls from OnDisable and OnDestroy do
        // nothing. Exceptions from Stop and Destroy are swallowed.
        if (_graph.IsValid())
        {
            try { _graph.Stop(); } catch { }
            try { _graph.Destroy(); } catch { }
        }
    }

    private async UniTaskVoid MonitorClipLoopAsync(System.Threading.CancellationToken ct)
    {
        try
        {
            while (_graph.IsValid())
            {
                // The loop ends when the graph has been destroyed or the playable is null.
                if (_clipPlayable.IsNull()) break;

                var duration = _clipPlayable.GetDuration();
                var time = _clipPlayable.GetTime();

                // Example: duration 2.0 and time 2.03 resets the time to 0.0 and plays again.
                if (duration > 0 && time >= duration)
                {
                    _clipPlayable.SetTime(0.0);
                    _clipPlayable.Play();
                }

                // The cancellation flag is ignored. After destruction, the loop exits through the
                // IsValid check because OnDestroy has destroyed the graph.
                await UniTask.Yield(ct).SuppressCancellationThrow();
            }
        }
        catch (OperationCanceledException) { }
    }
}
