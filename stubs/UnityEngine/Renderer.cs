// Stand-in for UnityEngine.Material, the renderers, lights, the audio listener and the cursor (Unity engine): they keep
// the state the code sets (enabled, material colour, trail colours) and draw or play nothing.
namespace UnityEngine
{
    public class Material : Object
    {
        public Color color { get; set; } = Color.white;

        /// <summary>A shader property: nothing is drawn, so nothing reads it.</summary>
        public void SetFloat(string name, float value) { }
    }

    public class Renderer : Component
    {
        private Material materialValue;

        public bool enabled { get; set; } = true;

        /// <summary>This renderer's own material, made on first use as the engine does.</summary>
        public Material material
        {
            get => materialValue ??= new Material { name = name + " (Instance)" };
            set => materialValue = value;
        }
    }

    public class MeshRenderer : Renderer { }

    public class TrailRenderer : Renderer
    {
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
    }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public class Light : Behaviour
    {
        public LightShadows shadows { get; set; } = LightShadows.Soft;
    }

    /// <summary>The ears of the scene (audio output is not played).</summary>
    public class AudioListener : Behaviour { }

    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
