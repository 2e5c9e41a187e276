using System;
using UnityEngine;
using UnityEngine.AI;
namespace CylaLor.WiseFeline {
    // How an agent walks: MoveToPosition returns false when it cannot go there, and calls back once it has arrived.
    public interface IAIMovement {
        bool MoveToPosition(Vector3 position, Action callback = null);
        void StopMoving();
    }

    // IAIMovement through the agent's NavMeshAgent.
    [RequireComponent(typeof(NavMeshAgent))]
    public class NavmeshBasedAIMoement : MonoBehaviour, IAIMovement {

        /// <summary>The Animator float parameter that gets the agent's speed each frame (none when empty).</summary>
        public string animatorSpeedParameter = string.Empty;

        private NavMeshAgent agent;
        private Animator animator;
        private Action onArrived;

        private void Awake() {
            agent = GetComponent<NavMeshAgent>();
            RefreshAnimator();
        }

        /// <summary>Finds the Animator under the agent again, after its visual was replaced.</summary>
        public void RefreshAnimator() {
            animator = GetComponentInChildren<Animator>();
        }

        public bool MoveToPosition(Vector3 position, Action callback = null) {
            if (agent.SetDestination(position) == false) {
                return false;
            }
            onArrived = callback;
            return true;
        }

        public void StopMoving() {
            onArrived = null;
            agent.ResetPath();
        }

        private void Update() {
            if (animator != null && string.IsNullOrEmpty(animatorSpeedParameter) == false) {
                animator.SetFloat(animatorSpeedParameter, agent.velocity.magnitude);
            }
            if (onArrived == null || agent.isActiveAndEnabled == false || agent.pathPending || agent.remainingDistance > agent.stoppingDistance) {
                return;
            }
            var arrived = onArrived;
            onArrived = null;
            arrived();
        }
    }
}
