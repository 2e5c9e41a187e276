// Stand-in for UnityEngine.Animator and RuntimeAnimatorController (Unity engine): the animator keeps its avatar,
// controller and settings and finds the avatar's human bones under its transform; no state machine runs, so the pose
// is what the code (or a playable graph, see Playables.cs) sets.
namespace UnityEngine
{
    public class AnimatorControllerParameter
    {
        public string name { get; set; }
    }

    /// <summary>An animator controller asset: its clips and parameters (which the editor's controller holds; a scene
    /// builder sets them).</summary>
    public class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = System.Array.Empty<AnimationClip>();
        public AnimatorControllerParameter[] parameters { get; set; } = System.Array.Empty<AnimatorControllerParameter>();
    }

    public class Animator : Behaviour
    {
        public Avatar avatar { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public bool applyRootMotion { get; set; }

        /// <summary>The controller's parameters (none without a controller).</summary>
        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController != null ? runtimeAnimatorController.parameters : System.Array.Empty<AnimatorControllerParameter>();

        /// <summary>The transform the human avatar maps to that bone, found by name under this animator; null for a
        /// generic or missing avatar or an unmapped bone.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            avatar != null && avatar.isHuman ? avatar.Find(transform, (int)humanBoneId) : null;

        /// <summary>Sets a controller parameter: no state machine runs, so nothing reads it.</summary>
        public void SetFloat(string name, float value) { }

        /// <summary>Steps the state machine: there is none, so the pose stays as it is.</summary>
        public void Update(float deltaTime) { }
    }
}
