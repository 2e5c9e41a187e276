/*
 * Trails a chase camera behind a target set through SetTarget, easing its position and rotation
 * each LateUpdate; with no target the camera stays still.
 */
using UnityEngine;

namespace CylaLor.UtilityAI.Sample
{
    public class CameraFollow : MonoBehaviour
    {
        public float smoothSpeed = 0.125f;
        public float rotationSpeed = 5f;
        public float distance = 2f;
        private Transform target;

        void LateUpdate()
        {
            if (target == null)
            {
                return;
            }

            // The camera aims one unit above the target's pivot and sits distance units behind it
            // along its facing.
            Vector3 targetPosition = target.position + new Vector3(0f, 1f, 0f);
            Vector3 desiredPosition = targetPosition - target.forward * distance;
            // The factor applies per frame, not per second: at 0.125, a camera 8 units from its
            // goal moves 1 unit this frame.
            Vector3 smoothedPosition = Vector3.Lerp(transform.position, desiredPosition, smoothSpeed);
            transform.position = smoothedPosition;
            transform.LookAt(targetPosition);

            Quaternion desiredRotation = Quaternion.LookRotation(target.forward);
            transform.rotation = Quaternion.Slerp(transform.rotation, desiredRotation, rotationSpeed * Time.deltaTime);
        }

        public void SetTarget(Transform target)
        {
            this.target = target;
        }
        public void UnsetTarget()
        {
            this.target = null;
        }
    }
}
