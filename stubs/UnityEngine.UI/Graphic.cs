// Stand-in for the uGUI graphics (Unity UI package): Graphic, MaskableGraphic, Image, RawImage, Text and RectMask2D
// keep what the code sets (colour, sprite, texture, text) and draw nothing.
namespace UnityEngine.UI
{
    /// <summary>Something drawn on a canvas; it lives on a RectTransform.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>Asks the canvas to rebuild the mesh: nothing is drawn.</summary>
        public void SetVerticesDirty() { }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
    }

    /// <summary>Shows a texture of any kind, render textures too.</summary>
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : MonoBehaviour { }
}
