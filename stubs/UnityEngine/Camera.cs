// Stand-in for UnityEngine.Camera, Ray, CameraClearFlags and GL (Unity engine): a pinhole or orthographic camera whose
// image is the screen (1920x1080 unless changed) or its target texture, enough to turn screen and viewport points into
// rays and back (the console's `click` on a world object presses the mouse over it) and to give its matrices as Unity
// does. Rendering is plain: Render() (and GL.Clear on the active texture) clears the target texture to the background
// colour and draws no object.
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

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }

        /// <summary>Half the height of the view, in world units, when orthographic.</summary>
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19215687f, 0.3019608f, 0.4745098f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        /// <summary>The part of the screen or target texture drawn into, as viewport coordinates (kept; the whole image is
        /// used for rays).</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);

        /// <summary>The projection follows the camera's settings again: it always does here.</summary>
        public void ResetProjectionMatrix() { }

        /// <summary>Culling follows the camera's own matrices again: it always does here.</summary>
        public void ResetCullingMatrix() { }

        /// <summary>The texture the camera renders into instead of the screen.</summary>
        public RenderTexture targetTexture { get; set; }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        float? _aspect;
        public float aspect { get => _aspect ?? pixelWidth / (float)pixelHeight; set => _aspect = value; }

        /// <summary>The first enabled camera tagged "MainCamera".</summary>
        public static Camera main =>
            Engine.FindObjects(typeof(Camera), false).Cast<Camera>().FirstOrDefault(c => c.enabled && c.CompareTag("MainCamera"));

        /// <summary>Half the view's height at one unit ahead (perspective) or in world units (orthographic).</summary>
        private float HalfHeight => orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);

        /// <summary>World to camera space: Unity's camera looks down -z (OpenGL's convention).</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.TRS(transform.position, transform.rotation, new Vector3(1f, 1f, -1f)).inverse;

        /// <summary>OpenGL's projection: camera space to clip space, depth -1 at the near plane, 1 at the far plane.</summary>
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, f = farClipPlane;
                var m = new Matrix4x4 { m00 = 1f / (HalfHeight * aspect), m11 = 1f / HalfHeight };
                if (orthographic)
                {
                    m.m22 = -2f / (f - n);
                    m.m23 = -(f + n) / (f - n);
                    m.m33 = 1f;
                }
                else
                {
                    m.m22 = -(f + n) / (f - n);
                    m.m23 = -2f * f * n / (f - n);
                    m.m32 = -1f;
                }
                return m;
            }
        }

        /// <summary>A ray from the camera through the viewport point (0..1 across the image, from the bottom left).</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            var x = (position.x * 2f - 1f) * HalfHeight * aspect;
            var y = (position.y * 2f - 1f) * HalfHeight;
            return orthographic
                ? new Ray(transform.position + transform.rotation * new Vector3(x, y, 0f), transform.forward)
                : new Ray(transform.position, transform.rotation * new Vector3(x, y, 1f));
        }

        public Ray ScreenPointToRay(Vector3 position) =>
            ViewportPointToRay(new Vector3(position.x / pixelWidth, position.y / pixelHeight, 0f));

        /// <summary>Where the point shows in the viewport (0..1 from the bottom left); z is its distance ahead.</summary>
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            var depth = orthographic ? 1f : local.z;
            return new Vector3(
                local.x / (depth * HalfHeight * aspect) * 0.5f + 0.5f,
                local.y / (depth * HalfHeight) * 0.5f + 0.5f,
                local.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var viewport = WorldToViewportPoint(position);
            return new Vector3(viewport.x * pixelWidth, viewport.y * pixelHeight, viewport.z);
        }

        /// <summary>Renders into the target texture: it is cleared to the background colour (unless clearFlags keeps
        /// it) and no object is drawn, as the stand-in has no renderer. Without a target texture, nothing happens.</summary>
        public void Render()
        {
            if (targetTexture == null || clearFlags == CameraClearFlags.Depth || clearFlags == CameraClearFlags.Nothing) return;
            GL.Fill(targetTexture, backgroundColor);
        }
    }

    public static class GL
    {
        /// <summary>Clears the active render texture to the colour when clearColor is set (there is no depth buffer).</summary>
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            if (clearColor && RenderTexture.active != null) Fill(RenderTexture.active, backgroundColor);
        }

        internal static void Fill(RenderTexture target, Color32 color)
        {
            for (var i = 0; i < target.rgba.Length; i += 4)
            {
                target.rgba[i] = color.r;
                target.rgba[i + 1] = color.g;
                target.rgba[i + 2] = color.b;
                target.rgba[i + 3] = color.a;
            }
        }

        /// <summary>The projection matrix as the graphics device takes it: OpenGL's own, unchanged.</summary>
        public static Matrix4x4 GetGPUProjectionMatrix(Matrix4x4 proj, bool renderIntoTexture) => proj;
    }
}
