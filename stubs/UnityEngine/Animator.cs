// Stand-in for UnityEngine.Animator and RuntimeAnimatorController (Unity engine): the animator keeps its avatar,
// controller and settings and finds the avatar's human bones under its transform; no state machine runs, so the pose
// is what the code (or a playable graph, see Playables.cs) sets, and the current state is the one last played.
namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal = 0 }

    public enum AnimatorCullingMode { AlwaysAnimate = 0 }

    /// <summary>A layer's current state: its hash and where it stands (the state last played; no clip runs).</summary>
    public struct AnimatorStateInfo
    {
        public int fullPathHash { get; internal set; }
        public float normalizedTime { get; internal set; }
        public float length { get; internal set; }
        public bool loop { get; internal set; }
    }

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
        public float speed { get; set; } = 1f;
        public AnimatorUpdateMode updateMode { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        private AnimatorStateInfo current;

        public bool isHuman => avatar != null && avatar.isHuman;

        /// <summary>For a human avatar the hips' height above the animator's object, in its space (Unity measures it
        /// in the avatar's reference pose); 1 otherwise.</summary>
        public float humanScale
        {
            get
            {
                var hips = GetBoneTransform(HumanBodyBones.Hips);
                return hips != null ? transform.InverseTransformPoint(hips.position).y : 1f;
            }
        }

        /// <summary>The controller's parameters (none without a controller).</summary>
        public AnimatorControllerParameter[] parameters =>
            runtimeAnimatorController != null ? runtimeAnimatorController.parameters : System.Array.Empty<AnimatorControllerParameter>();

        /// <summary>The transform the human avatar maps to that bone, found by name under this animator; null for a
        /// generic or missing avatar or an unmapped bone.</summary>
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) =>
            avatar != null && avatar.isHuman ? avatar.Find(transform, (int)humanBoneId) : null;

        /// <summary>Sets a controller parameter: no state machine runs, so nothing reads it.</summary>
        public void SetFloat(string name, float value) { }

        /// <summary>Binds the animated properties again: nothing is bound here.</summary>
        public void Rebind() { }

        /// <summary>Makes that state the layer's current one at that normalized time (no clip runs).</summary>
        public void Play(int stateNameHash, int layer, float normalizedTime) =>
            current = new AnimatorStateInfo { fullPathHash = stateNameHash, normalizedTime = normalizedTime };

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => current;

        /// <summary>Steps the state machine: there is none, so the pose stays as it is.</summary>
        public void Update(float deltaTime) { }
    }
}
