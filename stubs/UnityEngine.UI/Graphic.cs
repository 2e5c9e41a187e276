// Stand-in for the uGUI graphics (Unity UI package): Graphic, MaskableGraphic, Image, RawImage, Text and RectMask2D
// keep what the code sets (colour, material, sprite, fill, texture, text) and draw nothing; VertexHelper holds the
// vertices and triangles a graphic's OnPopulateMesh gives it (no canvas asks for them: nothing is drawn).
using System.Collections.Generic;

namespace UnityEngine.UI
{
    /// <summary>Something drawn on a canvas; it lives on a RectTransform.</summary>
    [RequireComponent(typeof(RectTransform))]
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Material material { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;

        /// <summary>Asks the canvas to rebuild the mesh: nothing is drawn.</summary>
        public void SetVerticesDirty() { }

        /// <summary>The mesh the canvas would draw: the graphic fills the helper with its vertices.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh) { }

        /// <summary>The rect in local space (no pixel snapping here).</summary>
        public Rect GetPixelAdjustedRect() => rectTransform.rect;
    }

    /// <summary>The vertices and triangles of a graphic's mesh while it is built.</summary>
    public class VertexHelper
    {
        private readonly List<(Vector3 position, Color32 color, Vector2 uv)> vertices = new List<(Vector3, Color32, Vector2)>();
        private readonly List<int> indices = new List<int>();

        public int currentVertCount => vertices.Count;

        public void Clear()
        {
            vertices.Clear();
            indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => vertices.Add((position, color, uv0));

        public void AddTriangle(int idx0, int idx1, int idx2) => indices.AddRange(new[] { idx0, idx1, idx2 });
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Filled = 3 }

        public enum FillMethod { Horizontal = 0 }

        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public bool preserveAspect { get; set; }
        public FillMethod fillMethod { get; set; }
        public int fillOrigin { get; set; }

        /// <summary>How much of a filled image shows, 0 to 1.</summary>
        public float fillAmount
        {
            get => fill;
            set => fill = Mathf.Clamp01(value);
        }
        private float fill = 1f;
    }

    /// <summary>Shows a texture of any kind, render textures too.</summary>
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }

        /// <summary>The part of the texture shown, in UV (0..1 is the whole texture; more repeats it).</summary>
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public class Text : MaskableGraphic
    {
        public string text { get; set; } = string.Empty;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : MonoBehaviour { }
}
