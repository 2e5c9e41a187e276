/*
 * Draws the 2D skeleton of a pose frame as a UI mesh. SetPose stores a frame and marks the
 * vertices dirty; OnPopulateMesh then fits a box with the frame's aspect ratio inside the rect and
 * emits a thin quad for each visible edge and a small square at each visible landmark.
 */
using UnityEngine;
using UnityEngine.UI;

[RequireComponent(typeof(CanvasRenderer))]
public sealed class RM_WebcamSkeletonGraphic : MaskableGraphic
{
    RM_WebcamPoseFrame _frame;
    /// <summary>
    /// Pairs of landmark indices read two at a time; an edge is drawn only when both ends are
    /// visible.
    /// </summary>
    static readonly int[] Edges = { 7,8, 11,12, 11,13, 13,15, 12,14, 14,16, 11,23, 12,24, 23,24, 23,25, 25,27, 27,29, 29,31, 27,31, 24,26, 26,28, 28,30, 30,32, 28,32 };

    public void SetPose(RM_WebcamPoseFrame frame)
    {
        // Passing the same frame object again triggers no rebuild.
        if (ReferenceEquals(_frame, frame)) return;
        _frame = frame;
        SetVerticesDirty();
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        if (_frame == null) return;
        var rect = GetPixelAdjustedRect();
        // Fits the frame's aspect inside the rect with a margin of 8 per side: a 400×300 rect at
        // aspect 16/9 gives width min(384, 504.9) = 384 and height 216.
        float width = Mathf.Min(rect.width - 16f, (rect.height - 16f) * _frame.Aspect), height = width / _frame.Aspect;
        var origin = rect.center - new Vector2(width, height) * .5f;
        Vector2 Point(int m) => origin + Vector2.Scale(_frame.Screen[m], new Vector2(width, height));
        for (int e = 0; e < Edges.Length; e += 2)
        {
            int a = Edges[e], b = Edges[e + 1];
            if (!_frame.IsVisible(a) || !_frame.IsVisible(b)) continue;
            var p = Point(a); var q = Point(b);
            var normal = new Vector2(-(q - p).y, (q - p).x).normalized * 1.5f;
            Quad(vh, p - normal, p + normal, q + normal, q - normal);
        }
        for (int i = 0; i < 33; i++)
            if (_frame.IsVisible(i))
            {
                var p = Point(i); var r = Vector2.one * 3f;
                // A 6×6 square centred on the landmark, with its corners in order around it.
                Quad(vh, p - r, p + new Vector2(-3f, 3f), p + r, p + new Vector2(3f, -3f));
            }
    }

    void Quad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d)
    {
        int i = vh.currentVertCount;
        vh.AddVert(a, color, Vector2.zero); vh.AddVert(b, color, Vector2.zero);
        vh.AddVert(c, color, Vector2.zero); vh.AddVert(d, color, Vector2.zero);
        // Two triangles fanned from the first corner, so callers must pass the corners in order
        // around the quad.
        vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
    }
}
