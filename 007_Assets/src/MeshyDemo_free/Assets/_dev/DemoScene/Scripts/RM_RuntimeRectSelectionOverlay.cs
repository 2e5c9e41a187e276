/*
 * Lets the user drag a rectangle across a full-screen overlay and reports it through
 * SelectionCompleted. Input arrives by two routes: BaseTouchInput is polled in Update, and the
 * EventSystem pointer handlers also fire. Both routes feed the same BeginSelection,
 * UpdateSelection and CompleteSelection steps, which share _dragging and the start and current
 * screen positions. The visual is a translucent child rectangle with four outline bars, built once
 * in Awake and resized on each move. The reported rectangle stays in screen coordinates, while the
 * visual is converted into the overlay's local space.
 */
using System;
using Exoa.Common;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// 全画面を覆う選択オーバーレイ。単体利用では画面上を矩形ドラッグするだけで選択矩形を発火する。
/// </summary>
public class RM_RuntimeRectSelectionOverlay : MonoBehaviour, IDragHandler, IPointerDownHandler, IPointerUpHandler
{
    /// <summary>
    /// A nearly transparent tint; the overlay image must still be a raycast target to receive the
    /// pointer events.
    /// </summary>
    [SerializeField] private Color overlayColor = new Color(0f, 0f, 0f, 0.04f);
    [SerializeField] private Color selectionColor = new Color(0.25f, 0.7f, 1f, 0.18f);
    [SerializeField] private Color selectionOutlineColor = new Color(0.55f, 0.85f, 1f, 0.95f);
    /// <summary>
    /// Values below 1 are raised to 1 when the outlines are laid out.
    /// </summary>
    [SerializeField] private float selectionOutlineThickness = 2f;

    private RectTransform _rectTransform;
    private Image _overlayImage;
    private RectTransform _selectionRect;
    private Image _selectionImage;
    private RectTransform _outlineTop;
    private RectTransform _outlineBottom;
    private RectTransform _outlineLeft;
    private RectTransform _outlineRight;
    /// <summary>
    /// Set by BeginSelection and cleared by CompleteSelection or by disabling the overlay. Move and
    /// release input is ignored while it is false.
    /// </summary>
    private bool _dragging;
    private Vector2 _startScreenPosition;
    private Vector2 _currentScreenPosition;

    /// <summary>ドラッグ完了で発火。画面矩形（左下原点の UI 座標）を返す。</summary>
    public event Action<Rect> SelectionCompleted;

    private void Awake()
    {
        // This is null if the object has no RectTransform, and UpdateSelectionVisual then does
        // nothing.
        _rectTransform = transform as RectTransform;
        // An Image already on the object is reused rather than duplicated.
        _overlayImage = GetComponent<Image>();
        if (_overlayImage == null)
        {
            _overlayImage = gameObject.AddComponent<Image>();
        }

        _overlayImage.color = overlayColor;
        _overlayImage.raycastTarget = true;

        // The selection visual is built up front and kept hidden until the first press.
        EnsureSelectionVisual();
        SetSelectionVisible(false);
    }

    /// <summary>オーバーレイ全体の有効/無効を切り替える。</summary>
    public void SetSelectionEnabled(bool enabled)
    {
        gameObject.SetActive(enabled);
        // Disabling also drops a drag in progress without firing SelectionCompleted, so
        // re-enabling never resumes an old drag.
        if (!enabled)
        {
            _dragging = false;
            SetSelectionVisible(false);
        }
    }

    private void Update()
    {
        if (!gameObject.activeInHierarchy)
        {
            return;
        }

        // A press anywhere on screen starts a selection. Because this branch comes first, a new
        // press restarts the selection even in the middle of a drag.
        if (BaseTouchInput.GetMouseWentDown(0))
        {
            BeginSelection(BaseTouchInput.GetMousePosition());
        }
        else if (_dragging && BaseTouchInput.GetMouseIsHeld(0))
        {
            UpdateSelection(BaseTouchInput.GetMousePosition());
        }
        else if (_dragging && BaseTouchInput.GetMouseWentUp(0))
        {
            // The release position closes the selection.
            CompleteSelection(BaseTouchInput.GetMousePosition());
        }
    }

    /// <summary>ドラッグ開始時のマウス入力追加経路。Update と同じ処理へ委譲する。</summary>
    public void OnPointerDown(PointerEventData eventData)
    {
        // Only the left button starts a selection through the EventSystem route.
        if (eventData == null || eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        // The same start step as the polled route, restarting the selection at the event's
        // position.
        BeginSelection(eventData.position);
    }

    /// <summary>ドラッグ中の矩形更新。マウス入力追加経路。</summary>
    public void OnDrag(PointerEventData eventData)
    {
        if (!_dragging || eventData == null)
        {
            return;
        }

        UpdateSelection(eventData.position);
    }

    /// <summary>ドラッグ終了で選択矩形を確定する。マウス入力追加経路。</summary>
    public void OnPointerUp(PointerEventData eventData)
    {
        if (!_dragging || eventData == null || eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        CompleteSelection(eventData.position);
    }

    private void EnsureSelectionVisual()
    {
        // Repeat calls return early once both the rectangle and its image exist.
        if (_selectionRect != null && _selectionImage != null)
        {
            return;
        }

        GameObject selectionObject = new GameObject("SelectionRect", typeof(RectTransform), typeof(Image));
        selectionObject.transform.SetParent(transform, false);
        _selectionRect = selectionObject.GetComponent<RectTransform>();
        // Centre anchors and pivot let the centre and size computed from the local points be
        // written directly as anchoredPosition and sizeDelta.
        _selectionRect.anchorMin = new Vector2(0.5f, 0.5f);
        _selectionRect.anchorMax = new Vector2(0.5f, 0.5f);
        _selectionRect.pivot = new Vector2(0.5f, 0.5f);

        _selectionImage = selectionObject.GetComponent<Image>();
        _selectionImage.color = selectionColor;
        _selectionImage.raycastTarget = false;

        _outlineTop = CreateOutline("OutlineTop");
        _outlineBottom = CreateOutline("OutlineBottom");
        _outlineLeft = CreateOutline("OutlineLeft");
        _outlineRight = CreateOutline("OutlineRight");
    }

    private void UpdateSelectionVisual()
    {
        if (_rectTransform == null || _selectionRect == null)
        {
            return;
        }

        Vector2 localA;
        Vector2 localB;
        // A null camera converts points as for a Screen Space Overlay canvas.
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_rectTransform, _startScreenPosition, null, out localA);
        RectTransformUtility.ScreenPointToLocalPointInRectangle(_rectTransform, _currentScreenPosition, null, out localB);

        // Min/max ordering makes a drag in any direction work. For a start at local (100,50) and a
        // current point at (40,120), min is (40,50) and max is (100,120), giving centre (70,85)
        // and size (60,70).
        Vector2 min = Vector2.Min(localA, localB);
        Vector2 max = Vector2.Max(localA, localB);
        _selectionRect.anchoredPosition = (min + max) * 0.5f;
        _selectionRect.sizeDelta = max - min;
        UpdateOutlineVisual();
    }

    private void SetSelectionVisible(bool visible)
    {
        if (_selectionRect != null)
        {
            _selectionRect.gameObject.SetActive(visible);
        }
    }

    private void BeginSelection(Vector2 screenPosition)
    {
        _dragging = true;
        _startScreenPosition = screenPosition;
        _currentScreenPosition = screenPosition;
        UpdateSelectionVisual();
        SetSelectionVisible(true);
    }

    private void UpdateSelection(Vector2 screenPosition)
    {
        _currentScreenPosition = screenPosition;
        UpdateSelectionVisual();
    }

    private void CompleteSelection(Vector2 screenPosition)
    {
        _dragging = false;
        _currentScreenPosition = screenPosition;
        UpdateSelectionVisual();

        // The rectangle is built from the raw screen points, not the local ones used for the
        // visual, so it stays in screen pixels with a bottom-left origin.
        Rect selectionRect = GetScreenRect(_startScreenPosition, _currentScreenPosition);
        // The visual is hidden before subscribers run, so their handlers never see a stale
        // rectangle.
        SetSelectionVisible(false);

        // Anything narrower or shorter than 4 px counts as a click and raises no event; a 3×200
        // drag, for example, is ignored.
        if (selectionRect.width >= 4f && selectionRect.height >= 4f)
        {
            SelectionCompleted?.Invoke(selectionRect);
        }
    }

    private static Rect GetScreenRect(Vector2 a, Vector2 b)
    {
        Vector2 min = Vector2.Min(a, b);
        Vector2 max = Vector2.Max(a, b);
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    private RectTransform CreateOutline(string name)
    {
        GameObject outlineObject = new GameObject(name, typeof(RectTransform), typeof(Image));
        // The outlines are children of the selection rectangle, so they resize and hide along with
        // it.
        outlineObject.transform.SetParent(_selectionRect, false);
        RectTransform outlineRect = outlineObject.GetComponent<RectTransform>();
        Image outlineImage = outlineObject.GetComponent<Image>();
        outlineImage.color = selectionOutlineColor;
        outlineImage.raycastTarget = false;
        return outlineRect;
    }

    private void UpdateOutlineVisual()
    {
        // Each bar is anchored to one edge, stretches along that edge and is `thickness` thick
        // across it. Its pivot sits on that edge, so the bar lies inside the rectangle.
        float thickness = Mathf.Max(1f, selectionOutlineThickness);

        if (_outlineTop != null)
        {
            _outlineTop.anchorMin = new Vector2(0f, 1f);
            _outlineTop.anchorMax = new Vector2(1f, 1f);
            _outlineTop.pivot = new Vector2(0.5f, 1f);
            _outlineTop.anchoredPosition = Vector2.zero;
            _outlineTop.sizeDelta = new Vector2(0f, thickness);
        }

        if (_outlineBottom != null)
        {
            _outlineBottom.anchorMin = new Vector2(0f, 0f);
            _outlineBottom.anchorMax = new Vector2(1f, 0f);
            _outlineBottom.pivot = new Vector2(0.5f, 0f);
            _outlineBottom.anchoredPosition = Vector2.zero;
            _outlineBottom.sizeDelta = new Vector2(0f, thickness);
        }

        if (_outlineLeft != null)
        {
            _outlineLeft.anchorMin = new Vector2(0f, 0f);
            _outlineLeft.anchorMax = new Vector2(0f, 1f);
            _outlineLeft.pivot = new Vector2(0f, 0.5f);
            _outlineLeft.anchoredPosition = Vector2.zero;
            _outlineLeft.sizeDelta = new Vector2(thickness, 0f);
        }

        if (_outlineRight != null)
        {
            _outlineRight.anchorMin = new Vector2(1f, 0f);
            _outlineRight.anchorMax = new Vector2(1f, 1f);
            _outlineRight.pivot = new Vector2(1f, 0.5f);
            _outlineRight.anchoredPosition = Vector2.zero;
            _outlineRight.sizeDelta = new Vector2(thickness, 0f);
        }
    }
}
