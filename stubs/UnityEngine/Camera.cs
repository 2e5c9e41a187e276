// Stand-in for UnityEngine.Camera and Ray (Unity engine): a pinhole camera on a 1920x1080 screen, enough to turn a
// screen point into a ray and back (the console's `click` on a world object presses the mouse over it).
using System.Linq;
using StandIn;

namespace UnityEngine
{
    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            this.direction = direction.normalized;
        }

        public Vector3 origin { get; set; }
        public Vector3 direction { get; set; }
        public Vector3 GetPoint(float distance) => origin + direction * distance;
    }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public int pixelWidth => 1920;
        public int pixelHeight => 1080;

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main =>
            Engine.FindObjects(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        private float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        private float Aspect => pixelWidth / (float)pixelHeight;

        public Ray ScreenPointToRay(Vector3 position)
        {
            var x = (position.x / pixelWidth * 2f - 1f) * TanHalf * Aspect;
            var y = (position.y / pixelHeight * 2f - 1f) * TanHalf;
            return new Ray(transform.position, transform.rotation * new Vector3(x, y, 1f));
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var x = local.x / (local.z * TanHalf * Aspect);
            var y = local.y / (local.z * TanHalf);
            return new Vector3((x + 1f) * 0.5f * pixelWidth, (y + 1f) * 0.5f * pixelHeight, local.z);
        }
    }
}
