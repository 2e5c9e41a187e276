// Stand-in for UnityEngine.RectTransform and RectTransformUtility (Unity engine): a Transform that keeps a UI element's
// anchors, pivot and size. Its rect follows from the parent's (a root canvas covers the screen); the screen point of
// its pivot follows from the anchors and anchoredPosition up to the root canvas, at the screen's centre.
namespace UnityEngine
{
    public class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        /// <summary>The lower left corner relative to the lower left anchor.</summary>
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var change = value - offsetMin;
                sizeDelta -= change;
                anchoredPosition += Vector2.Scale(change, Vector2.one - pivot);
            }
        }

        /// <summary>The upper right corner relative to the upper right anchor.</summary>
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var change = value - offsetMax;
                sizeDelta += change;
                anchoredPosition += Vector2.Scale(change, pivot);
            }
        }

        /// <summary>The rectangle around the pivot, in local space.</summary>
        public Rect rect
        {
            get
            {
                var size = IsRootCanvas ? new Vector2(Screen.width, Screen.height) : AnchoredSize + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            var anchored = AnchoredSize;
            var delta = sizeDelta;
            if (axis == Axis.Horizontal) delta.x = size - anchored.x;
            else delta.y = size - anchored.y;
            sizeDelta = delta;
        }

        /// <summary>The corners (bottom left, top left, top right, bottom right) where they show on the screen: UI world
        /// space is the screen here, as on an overlay canvas.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            var at = ScreenPivot;
            fourCornersArray[0] = at + new Vector2(r.xMin, r.yMin);
            fourCornersArray[1] = at + new Vector2(r.xMin, r.yMax);
            fourCornersArray[2] = at + new Vector2(r.xMax, r.yMax);
            fourCornersArray[3] = at + new Vector2(r.xMax, r.yMin);
        }

        private bool IsRootCanvas => GetComponent<Canvas>() is Canvas canvas && canvas.isRootCanvas;

        /// <summary>The part of the parent's size that lies between the anchors.</summary>
        private Vector2 AnchoredSize
        {
            get
            {
                var parentRect = parent is RectTransform p ? p.rect : default;
                return new Vector2(parentRect.width * (anchorMax.x - anchorMin.x), parentRect.height * (anchorMax.y - anchorMin.y));
            }
        }

        /// <summary>Where the pivot shows on the screen (no rotation or scale).</summary>
        internal Vector2 ScreenPivot
        {
            get
            {
                if (IsRootCanvas || !(parent is RectTransform p)) return new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                var r = p.rect;
                var reference = new Vector2(
                    r.x + r.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                    r.y + r.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
                return p.ScreenPivot + reference + anchoredPosition;
            }
        }
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = screenPoint - rect.ScreenPivot;
            return true;
        }

        /// <summary>The world point on the screen: as it is without a camera (UI world space is the screen), else through
        /// the camera.</summary>
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam == null ? worldPoint : cam.WorldToScreenPoint(worldPoint);

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            ScreenPointToLocalPointInRectangle(rect, screenPoint, cam, out var local) && rect.rect.Contains(local);
    }
}
