// Stand-in for UnityEngine.Canvas, CanvasGroup, CanvasRenderer, RenderMode, RectOffset and TextAnchor (Unity engine):
// the canvas and group settings the UI code sets and reads; nothing is drawn.
namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5 }

    [RequireComponent(typeof(RectTransform))]
    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }

        /// <summary>UI units to screen pixels: 1 unless a canvas scaler sets it.</summary>
        public float scaleFactor { get; set; } = 1f;

        /// <summary>True when no canvas sits above this one.</summary>
        public bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;

        /// <summary>The topmost canvas above (or this one).</summary>
        public Canvas rootCanvas
        {
            get
            {
                var root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                {
                    if (t.GetComponent<Canvas>() is Canvas canvas) root = canvas;
                }
                return root;
            }
        }

        /// <summary>Brings every canvas's layout up to date: no layout is computed here.</summary>
        public static void ForceUpdateCanvases() { }
    }

    /// <summary>What draws a graphic's mesh on the canvas: nothing is drawn.</summary>
    public sealed class CanvasRenderer : Component { }

    /// <summary>Alpha and interaction for a part of the UI: a Selectable under a group that is not interactable cannot be
    /// used (UnityEngine.UI.Selectable.IsInteractable).</summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left;
            this.right = right;
            this.top = top;
            this.bottom = bottom;
        }

        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int vertical => top + bottom;
    }
}
