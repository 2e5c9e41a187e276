// Stand-in for UnityEngine.AI.NavMeshAgent (Unity AI Navigation): the agent walks straight toward its destination at
// its speed each frame, facing where it goes, and stops within its stopping distance. There is no mesh to plan on:
// every destination has a path at once.
using UnityEngine;

namespace UnityEngine.AI
{
    // A MonoBehaviour here (a Behaviour in the engine) so that the frame loop moves it.
    public class NavMeshAgent : MonoBehaviour
    {
        private Vector3 destinationValue;

        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public float baseOffset { get; set; }
        public float stoppingDistance { get; set; }
        public bool pathPending => false;
        public bool hasPath { get; private set; }
        public Vector3 velocity { get; private set; }
        public float remainingDistance => hasPath ? Vector3.Distance(transform.position, destinationValue) : 0f;

        public bool SetDestination(Vector3 target)
        {
            if (!isActiveAndEnabled) return false;
            destinationValue = target;
            hasPath = true;
            return true;
        }

        /// <summary>Moves the agent there at once, dropping its path.</summary>
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            ResetPath();
            return true;
        }

        public void ResetPath()
        {
            hasPath = false;
            velocity = Vector3.zero;
        }

        private void Update()
        {
            if (!hasPath) return;
            var toTarget = destinationValue - transform.position;
            var step = speed * Time.deltaTime;
            if (toTarget.magnitude <= Mathf.Max(stoppingDistance, step))
            {
                if (stoppingDistance <= step) transform.position = destinationValue;
                ResetPath();
                return;
            }
            velocity = toTarget.normalized * speed;
            transform.position += velocity * Time.deltaTime;
            var flat = new Vector3(toTarget.x, 0f, toTarget.z);
            if (flat.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(flat);
        }

        private void OnDisable() => ResetPath();
    }
}
