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

        private NavMeshAgent agent;
        private Action onArrived;

        private void Awake() {
            agent = GetComponent<NavMeshAgent>();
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
            if (onArrived == null || agent.isActiveAndEnabled == false || agent.pathPending || agent.remainingDistance > agent.stoppingDistance) {
                return;
            }
            var arrived = onArrived;
            onArrived = null;
            arrived();
        }
    }
}
