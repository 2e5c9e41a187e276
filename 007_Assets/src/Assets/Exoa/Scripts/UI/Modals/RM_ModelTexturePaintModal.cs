/*
 * Builds the painter-rail UI out of code and holds the shared state of the texture paint modal.
 * The UI helpers nest: CreateStyledActionButton makes a rect with CreatePixelRect, gives it a
 * background through SetupSlicedImage, sets gentle tint states, can add an icon from
 * _sprites.Icons, and adds a label through AddLabel. The fields hold brush and colour settings,
 * reusable blur and smudge buffers, undo and redo stacks, and the fixed-size arrays of UI
 * references. Small receiver components pass viewport and colour-wheel pointer events to the
 * owning modal. _sprites must be assigned before the card or icon helpers run, because they read
 * it without a null check.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Model Texture Editor modal backed by the applied GLTF texture slots.
/// </summary>
public sealed partial class RM_ModelTexturePaintModal : MonoBehaviour
{
    #region Painter-rail chrome

    /// <summary>
    /// Procedurally made sprites that the chrome helpers read directly. A null value here throws at
    /// the first card or icon build.
    /// </summary>
    private ProceduralUiSprites _sprites;

    /// <summary>
    /// Adds two children that both fill target. The shadow is added first, so it draws behind the
    /// card, because later siblings render on top in Unity UI.
    /// </summary>
    private void AddCardBackdropWithShadow(RectTransform target)
    {
        RectTransform shadow = AddBox(target, "Shadow", Vector2.zero, Vector2.one);
        // offsetMin (-6,-8) pushes the shadow 6 px past the left edge and 8 px below. offsetMax
        // (6,4) pushes it 6 px right and only 4 px up, so the shadow reads as falling downward.
        shadow.offsetMin = new Vector2(-6, -8);
        shadow.offsetMax = new Vector2(6, 4);
        // The shadow does not take raycasts, so its bleed margin never swallows clicks meant for
        // neighbours.
        SetupSlicedImage(shadow, _sprites.SoftShadow, PaintTheme.ShadowTint, false);

        RectTransform card = AddBox(target, "CardSurface", Vector2.zero, Vector2.one);
        // The card surface does take raycasts, so clicks on empty card area stop here and do not
        // reach whatever lies behind.
        SetupSlicedImage(card, _sprites.Card, PaintTheme.CardBg, true);
    }

    /// <summary>
    /// The divider is anchored across the card's top edge, and its negative sizeDelta.x subtracts
    /// both margins from the stretched width. For example, sideMargin 12 on a 300 px card gives a
    /// 276 px line. topY is measured from the top, so negative values move it down.
    /// </summary>
    private void CreateHorizontalCardDivider(RectTransform card, float topY, float sideMargin)
    {
        RectTransform divider = CreatePixelRect(
            card,
            "Divider",
            new Vector2(0f, 1f),
            new Vector2(1f, 1f),
            new Vector2(0.5f, 1f),
            new Vector2(0f, topY),
            new Vector2(-sideMargin * 2f, 1.2f));
        divider.gameObject.AddComponent<Image>().color = PaintTheme.Divider;
    }

    /// <summary>
    /// Makes a label stretched across the parent's width with 8 px of inset on each side. Its
    /// height is fixed and it is pinned topY from the parent's top. It does not take raycasts, so
    /// it never blocks clicks on the controls under it.
    /// </summary>
    private TMP_Text CreateTopAnchoredLabel(
        RectTransform parent,
        string text,
        float topY,
        float height,
        float fontSize,
        TextAlignmentOptions align,
        FontStyles style = FontStyles.Normal)
    {
        RectTransform rt = CreatePixelRect(
            parent,
            "HeaderLabel",
            new Vector2(0f, 1f),
            new Vector2(1f, 1f),
            new Vector2(0.5f, 1f),
            new Vector2(0f, topY),
            new Vector2(-16f, height));
        TMP_Text tmp = rt.gameObject.AddComponent<TextMeshProUGUI>();
        tmp.font = GetUiFont();
        tmp.text = text;
        tmp.fontSize = fontSize;
        tmp.fontStyle = style;
        tmp.alignment = align;
        tmp.color = PaintTheme.TextPrimary;
        tmp.raycastTarget = false;
        return tmp;
    }

    /// <summary>
    /// Returns the button together with its icon (null when no icon was requested) and its label,
    /// so callers can restyle them later.
    /// </summary>
    private (Button btn, Image icon, TMP_Text lbl) CreateStyledActionButton(
        Transform parent,
        string name,
        Vector2 anchorMin,
        Vector2 anchorMax,
        Vector2 pivot,
        Vector2 anchoredPos,
        Vector2 size,
        Sprite bgSprite,
        Color32 bgTint,
        PaintIconKind? iconKind,
        Color32 iconTint,
        string text,
        Color32 textColor,
        float fontSize,
        Action onClick,
        FontStyles fontStyle = FontStyles.Bold)
    {
        RectTransform rt = CreatePixelRect(parent, name, anchorMin, anchorMax, pivot, anchoredPos, size);
        Image bg = SetupSlicedImage(rt, bgSprite, bgTint, true);
        Button btn = rt.gameObject.AddComponent<Button>();
        ConfigureSubtleTintTransition(btn, bg);
        // The lambda tolerates a null onClick, so a button can be made before it has any
        // behaviour.
        btn.onClick.AddListener(() => onClick?.Invoke());

        Image icon = null;
        // With no icon, the label is centred with 10 px padding on each side.
        float labelLeftOffset = 10f;
        if (iconKind.HasValue)
        {
            // The icon is 18x18, vertically centred, and sits 10 px in from the left edge.
            RectTransform iconRt = CreatePixelRect(
            rt,
            "Icon",
            new Vector2(0f, 0.5f),
            new Vector2(0f, 0.5f),
            new Vector2(0f, 0.5f),
            new Vector2(10f, 0f),
            new Vector2(18f, 18f));
            icon = iconRt.gameObject.AddComponent<Image>();
            // The dictionary indexer throws if the sprite set has no entry for this icon kind.
            icon.sprite = _sprites.Icons[iconKind.Value];
            icon.color = iconTint;
            icon.raycastTarget = false;
            // 32 is the 10 px inset plus the 18 px icon plus a 4 px gap, so the left-aligned label
            // starts just after the icon.
            labelLeftOffset = 32f;
        }

        TMP_Text lbl = AddLabel(
            rt,
            text,
            Vector2.zero,
            Vector2.one,
            fontSize,
            iconKind.HasValue ? TextAlignmentOptions.MidlineLeft : TextAlignmentOptions.Center,
            fontStyle);
        // Keeps the label text 2 px inside the top and bottom edges of the button.
        lbl.rectTransform.offsetMin = new Vector2(labelLeftOffset, 2f);
        lbl.rectTransform.offsetMax = new Vector2(-10f, -2f);
        lbl.color = textColor;
        // Auto-sizing shrinks the text from fontSize down to 9 when it would overflow. Because
        // fontSizeMax equals the requested size, the text never grows beyond it.
        lbl.enableAutoSizing = true;
        lbl.fontSizeMin = 9f;
        lbl.fontSizeMax = fontSize;
        return (btn, icon, lbl);
    }

    /// <summary>
    /// Tints the target graphic through the standard UI color blocks instead of
    /// swapping whole sprites — the pressed/hover states stay gentle and purely
    /// chromatic, never a shadow or bevel.
    /// </summary>
    private static void ConfigureSubtleTintTransition(Button btn, Graphic targetGraphic)
    {
        btn.targetGraphic = targetGraphic;
        btn.transition = Selectable.Transition.ColorTint;
        // ColorBlock is a struct, so it is copied, edited and assigned back. Editing btn.colors in
        // place would change nothing.
        ColorBlock colors = btn.colors;
        colors.normalColor = Color.white;
        // These colours multiply the graphic's own tint. White leaves it as it is, and the hover
        // and press values darken it by only a few percent, strongest in red.
        colors.highlightedColor = new Color(0.95f, 0.98f, 0.97f, 1f);
        colors.pressedColor = new Color(0.88f, 0.92f, 0.91f, 1f);
        colors.selectedColor = Color.white;
        // A disabled button keeps its hue and drops to 45% opacity.
        colors.disabledColor = new Color(1f, 1f, 1f, 0.45f);
        colors.fadeDuration = 0.08f;
        btn.colors = colors;
    }

    /// <summary>
    /// Uses sliced drawing only when the sprite has nine-slice borders. A sprite without borders,
    /// or a null sprite, falls back to Simple, and a null sprite draws as a plain colour rect.
    /// </summary>
    private static Image SetupSlicedImage(RectTransform target, Sprite sprite, Color32 color, bool raycast)
    {
        Image image = target.gameObject.AddComponent<Image>();
        image.sprite = sprite;
        image.type = sprite != null && sprite.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
        image.color = color;
        image.raycastTarget = raycast;
        return image;
    }

    /// <summary>
    /// worldPositionStays false keeps the given values local to the parent. The anchors and pivot
    /// are set before anchoredPosition and sizeDelta, because those two are read relative to the
    /// anchors.
    /// </summary>
    private static RectTransform CreatePixelRect(
        Transform parent,
        string name,
        Vector2 anchorMin,
        Vector2 anchorMax,
        Vector2 pivot,
        Vector2 anchoredPos,
        Vector2 sizeDelta)
    {
        RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.pivot = pivot;
        rt.anchoredPosition = anchoredPos;
        rt.sizeDelta = sizeDelta;
        return rt;
    }

    /// <summary>
    /// Zero offsets make the rect exactly fill its anchor box. With (0,0)-(1,1), that means filling
    /// the whole parent.
    /// </summary>
    private static RectTransform AddBox(Transform parent, string name, Vector2 min, Vector2 max)
    {
        RectTransform rt = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        rt.SetParent(parent, false);
        rt.anchorMin = min;
        rt.anchorMax = max;
        rt.offsetMin = Vector2.zero;
        rt.offsetMax = Vector2.zero;
        return rt;
    }

    /// <summary>
    /// Same styling as CreateTopAnchoredLabel, but the label fills the anchor box from min to max
    /// instead of using a fixed height.
    /// </summary>
    private TMP_Text AddLabel(Transform parent, string text, Vector2 min, Vector2 max, float fontSize = 16f, TextAlignmentOptions alignment = TextAlignmentOptions.Center, FontStyles style = FontStyles.Normal)
    {
        RectTransform rt = AddBox(parent, "Label", min, max);
        TextMeshProUGUI tmp = rt.gameObject.AddComponent<TextMeshProUGUI>();
        tmp.font = GetUiFont();
        tmp.text = text;
        tmp.fontSize = fontSize;
        tmp.fontStyle = style;
        tmp.color = PaintTheme.TextPrimary;
        tmp.alignment = alignment;
        tmp.raycastTarget = false;
        return tmp;
    }

    #endregion

    /// <summary>
    /// Symmetry centre on the X and Z axes. Both start at 250.
    /// </summary>
    private float _symmetryCenterX = 250f;
    private float _symmetryCenterZ = 250f;
    /// <summary>
    /// ApplyZoom multiplies this by a scroll-derived factor, and 1 means no zoom.
    /// </summary>
    private float _zoom = 1f;
    /// <summary>
    /// Starts as an empty array rather than null, so loops over it do nothing before any triangles
    /// are stored.
    /// </summary>
    private SpatialTriangle[] _spatialTriangles = Array.Empty<SpatialTriangle>();
    private Vector3 _spatialCellSize = Vector3.one;
    /// <summary>
    /// Scratch collections are allocated once with large capacities and reused, so queries do not
    /// allocate anew each time.
    /// </summary>
    private readonly HashSet<int> _visitedTrianglesScratch = new HashSet<int>(4096);
    private readonly List<int> _candidateTrianglesScratch = new List<int>(1024);
    /// <summary>
    /// R, G, B and W accumulators, plus the matching temp buffers below, all 1296 long. They are
    /// allocated once for the blur passes.
    /// </summary>
    private readonly float[] _blurAccumR = new float[1296];
    private readonly float[] _blurAccumG = new float[1296];
    private readonly float[] _blurAccumB = new float[1296];
    private readonly float[] _blurAccumW = new float[1296];
    private readonly float[] _blurTempR = new float[1296];
    private readonly float[] _blurTempG = new float[1296];
    private readonly float[] _blurTempB = new float[1296];
    private readonly float[] _blurTempW = new float[1296];
    /// <summary>
    /// Smudge colour carried from one dab to the next. CarryValid marks which entries in the carry
    /// arrays hold picked-up colour.
    /// </summary>
    private sealed class SmudgeCarryState
    {
        public readonly float[] CarryR = new float[1024];
        public readonly float[] CarryG = new float[1024];
        public readonly float[] CarryB = new float[1024];
        public readonly float[] CarryValid = new float[1024];
        public bool HasPickup;
        public bool PrevBackface;

        /// <summary>
        /// Clears only the flags and CarryValid. CarryR, CarryG and CarryB keep their old numbers.
        /// </summary>
        public void Reset()
        {
            HasPickup = false;
            PrevBackface = false;
            Array.Clear(CarryValid, 0, CarryValid.Length);
        }
    }
    /// <summary>
    /// Separate carry states for the primary and mirrored dabs, so the two sides never share
    /// picked-up colour.
    /// </summary>
    private readonly SmudgeCarryState _primarySmudgeCarry = new SmudgeCarryState();
    private readonly SmudgeCarryState _mirrorSmudgeCarry = new SmudgeCarryState();
    /// <summary>
    /// Per-dab sample and fill buffers, each the same 1024 length as the carry arrays.
    /// </summary>
    private readonly float[] _smudgeSampleR = new float[1024];
    private readonly float[] _smudgeSampleG = new float[1024];
    private readonly float[] _smudgeSampleB = new float[1024];
    private readonly float[] _smudgeSampleW = new float[1024];
    private readonly float[] _smudgeFillR = new float[1024];
    private readonly float[] _smudgeFillG = new float[1024];
    private readonly float[] _smudgeFillB = new float[1024];
    private readonly float[] _smudgeFillW = new float[1024];
    /// <summary>
    /// Each UndoStep records tile diffs, which are moved between these two lists.
    /// </summary>
    private readonly List<UndoStep> _undoStack = new List<UndoStep>();
    private readonly List<UndoStep> _redoStack = new List<UndoStep>();

    /// <summary>
    /// Brush radius in UI pixels, not texture pixels.
    /// </summary>
    private float _brushRadiusUiPx = 18f; // default paintbrush
    private float _brushOpacity = 1f;
    private float _brushHardness = 0.70f; // default firmness
    /// <summary>
    /// When set, pen pressure scales brush size and opacity respectively.
    /// </summary>
    private bool _pressureAffectsSize = true;
    private bool _pressureAffectsOpacity = true;
    private bool _showSymmetryGuideLine = true;

    /// <summary>
    /// HSV state of the picker. The hue ring writes _hue, and the SV square writes _saturation and
    /// _value.
    /// </summary>
    private float _hue = 0.06f;
    private float _saturation = 0.25f;
    private float _value = 0.95f; // Default light skin tone swatch 
    /// <summary>
    /// Starts equal to PresetPalette[1] and DefaultSeedHistory[0], so the opening colour already
    /// appears in both the presets and the history.
    /// </summary>
    private Color32 _brushColor = new Color32(244, 206, 184, 255);
    /// <summary>
    /// The second colour that a colour swap exchanges with _brushColor.
    /// </summary>
    private Color32 _previousBrushColor = new Color32(62, 46, 44, 255); 
    private Color32 _lastCommittedPaintColor = new Color32(244, 206, 184, 255);
    /// <summary>
    /// Capacity 8 matches the eight history chips and the eight DefaultSeedHistory entries.
    /// </summary>
    private readonly List<Color32> _colorHistory = new List<Color32>(8);

    private PaintModalResult _result = new PaintModalResult();

    /// <summary>
    /// Scale factors from the previous pointer sample. A value of 1 applies no pressure scaling.
    /// </summary>
    private float _prevPointerSizeScale = 1f;
    private float _prevPointerOpacityScale = 1f;
    private float _prevStrokeOpacityScale = 1f;
    /// <summary>
    /// The six-slot tool arrays run in parallel. Index i in each one belongs to the same tool
    /// button.
    /// </summary>
    private readonly Button[] _toolButtons = new Button[6];
    /// <summary>
    /// Textures and sprites this modal creates at runtime are tracked here, separate from shared
    /// assets.
    /// </summary>
    private readonly List<Texture2D> _ownedUiTextures = new List<Texture2D>();
    private readonly List<Sprite> _ownedUiSprites = new List<Sprite>();
    private readonly Image[] _toolButtonBgs = new Image[6];
    private readonly Image[] _toolButtonIcons = new Image[6];
    private readonly TMP_Text[] _toolButtonLabels = new TMP_Text[6];
    private readonly GameObject[] _toolActiveBars = new GameObject[6];
    private readonly Image[] _toolKeycapBgs = new Image[6];
    private readonly TMP_Text[] _toolKeycapLabels = new TMP_Text[6];
    /// <summary>
    /// Three tone buttons, one for each of the ViewportBg colours in PaintTheme.
    /// </summary>
    private readonly Image[] _bgToneButtonBgs = new Image[3];
    private readonly TMP_Text[] _bgToneButtonLabels = new TMP_Text[3];
    /// <summary>
    /// One ring per PresetPalette entry, so both have 16 elements.
    /// </summary>
    private readonly Image[] _presetRingImages = new Image[16];
    private readonly Image[] _historyChipImages = new Image[8];
    private readonly Image[] _historyRingImages = new Image[8];

    /// <summary>
    /// Sixteen fixed swatches, in an order that the preset ring array follows.
    /// </summary>
    private static readonly Color32[] PresetPalette = new Color32[]
    {
        new Color32(255, 232, 216, 255),
        new Color32(244, 206, 184, 255),
        new Color32(222, 173, 150, 255),
        new Color32(246, 166, 166, 255),
        new Color32(255, 255, 255, 255),
        new Color32(210, 216, 224, 255),
        new Color32(110, 116, 128, 255),
        new Color32(28, 28, 34, 255),
        new Color32(82, 56, 46, 255),
        new Color32(236, 196, 112, 255),
        new Color32(218, 72, 82, 255),
        new Color32(238, 130, 68, 255),
        new Color32(86, 184, 126, 255),
        new Color32(76, 152, 232, 255),
        new Color32(146, 102, 224, 255),
        new Color32(236, 128, 192, 255),
    };

    /// <summary>
    /// Eight starting entries for the colour history, one for each history chip.
    /// </summary>
    private static readonly Color32[] DefaultSeedHistory = new Color32[]
    {
        new Color32(244, 206, 184, 255),
        new Color32(222, 173, 150, 255),
        new Color32(246, 166, 166, 255),
        new Color32(255, 255, 255, 255),
        new Color32(42, 36, 40, 255),
        new Color32(82, 56, 46, 255),
        new Color32(76, 152, 232, 255),
        new Color32(218, 72, 82, 255),
    };

    #region Modal UI

    /// <summary>
    /// Central colour constants for the chrome. Helpers read these directly instead of taking
    /// colours as arguments.
    /// </summary>
    private static class PaintTheme
    {
        public static readonly Color32 WorkspaceBg = new Color32(245, 239, 233, 255);
        public static readonly Color32 CardBg = new Color32(255, 255, 255, 255);
        public static readonly Color32 CardBorder = new Color32(218, 228, 225, 255);
        public static readonly Color32 SubSurfaceBg = new Color32(241, 245, 244, 255);
        public static readonly Color32 SubSurfaceBorder = new Color32(210, 222, 219, 255);
        public static readonly Color32 Divider = new Color32(226, 233, 231, 255);

        public static readonly Color32 TextPrimary = new Color32(33, 36, 41, 255);
        public static readonly Color32 TextSecondary = new Color32(92, 98, 107, 255);
        public static readonly Color32 TextMuted = new Color32(134, 142, 150, 255);

        public static readonly Color32 TealPrimary = new Color32(53, 145, 129, 255);
        public static readonly Color32 TealDark = new Color32(34, 108, 95, 255);
        public static readonly Color32 TealSoftBg = new Color32(229, 244, 240, 255);
        public static readonly Color32 TealSoftBorder = new Color32(168, 214, 204, 255);

        public static readonly Color32 CoralAccent = new Color32(215, 103, 83, 255);
        public static readonly Color32 CoralSoftBg = new Color32(253, 239, 235, 255);
        public static readonly Color32 CoralSoftBorder = new Color32(236, 194, 184, 255);
        public static readonly Color32 CoralDarkText = new Color32(176, 68, 50, 255);

        public static readonly Color32 SlateAction = new Color32(53, 57, 66, 255);
        /// <summary>
        /// Alpha 238 of 255 leaves the capsule slightly see-through.
        /// </summary>
        public static readonly Color32 FloatingCapsuleBg = new Color32(255, 255, 255, 238);
        /// <summary>
        /// Alpha 24 of 255, about 9%, so the shadow only faintly darkens what lies behind it.
        /// </summary>
        public static readonly Color32 ShadowTint = new Color32(18, 28, 26, 24);

        public static readonly Color32 ViewportBgLight = new Color32(232, 237, 242, 255);
        public static readonly Color32 ViewportBgMidGray = new Color32(130, 136, 144, 255);
        public static readonly Color32 ViewportBgDark = new Color32(36, 40, 47, 255);
    }

    /// <summary>
    /// Holds sprites made in code. Icons is filled per PaintIconKind, and lookups of a missing kind
    /// throw.
    /// </summary>
    private sealed class ProceduralUiSprites
    {
        public Sprite Card;
        public Sprite SubCard;
        public Sprite FlatRound;
        public Sprite Pill;
        public Sprite SliderPill;
        public Sprite PillOutline;
        public Sprite SwatchChip;
        public Sprite SwatchRing;
        public Sprite SoftShadow;
        public Sprite Circle;
        public Sprite SliderKnob;
        public Sprite DualRingCursor;

        public readonly Dictionary<PaintIconKind, Sprite> Icons = new Dictionary<PaintIconKind, Sprite>();
    }

    /// <summary>
    /// Sits on the viewport and passes pointer events to Owner. Each handler does nothing while
    /// Owner is null.
    /// </summary>
    private sealed class ViewportPointerReceiver : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler, IPointerMoveHandler, IPointerExitHandler, IScrollHandler
    {
        public RM_ModelTexturePaintModal Owner;

        public void OnPointerDown(PointerEventData eventData)
        {
            Owner?.OnViewportPointerDown(eventData);
        }

        public void OnDrag(PointerEventData eventData)
        {
            Owner?.OnViewportDrag(eventData);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            Owner?.OnViewportPointerUp(eventData);
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            Owner?.OnViewportPointerMove(eventData);
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            Owner?.OnViewportPointerExit();
        }

        public void OnScroll(PointerEventData eventData)
        {
            if (Owner == null)
                return;

            // Uses the input module to turn the raw delta into wheel ticks. Without a module, it
            // falls back to the raw y delta.
            BaseInputModule inputModule = EventSystem.current != null ? EventSystem.current.currentInputModule : null;
            float ticks = inputModule != null
                ? inputModule.ConvertPointerEventScrollDeltaToTicks(eventData.scrollDelta).y
                : eventData.scrollDelta.y;
            // Clamped to four ticks per event, so one event zooms by at most 1.16^4 ≈ 1.81 in, or
            // about 0.55 out. One tick gives 1.16, and minus one tick about 0.862.
            ticks = Mathf.Clamp(ticks, -4f, 4f);
            // Skips near-zero deltas so horizontal-only scrolling does not nudge the zoom.
            if (Mathf.Abs(ticks) > 0.001f)
                Owner.ApplyZoom(Mathf.Pow(1.16f, ticks));
        }
    }

    /// <summary>
    /// Hue ring + SV square picker. Outside either control nothing responds —
    /// no collapse to center, no drag from a dead zone.
    /// </summary>
    private sealed class ColorWheelPointerReceiver : MonoBehaviour, IPointerDownHandler, IDragHandler, IPointerUpHandler
    {
        public RM_ModelTexturePaintModal Owner;

        /// <summary>
        /// Chosen on pointer down and kept for the whole drag. Dragging out of the ring therefore
        /// keeps adjusting hue instead of switching controls.
        /// </summary>
        private ColorWheelDragTarget _dragTarget;

        public void OnPointerDown(PointerEventData eventData)
        {
            if (Owner == null || eventData.button != PointerEventData.InputButton.Left)
                return;
            // norm is the offset from the rect's centre divided by its width and height, so the
            // rect's edges sit at ±0.5.
            if (!TryGetNormalizedOffset(transform as RectTransform, eventData.position, out Vector2 norm))
                return;

            float radial = norm.magnitude;
            // The hue ring band is tested first, so a point that meets both tests goes to the
            // ring.
            if (radial >= 0.331f && radial <= 0.523f)
            {
                _dragTarget = ColorWheelDragTarget.HueRing;
                ApplyPointer(norm);
                return;
            }

            // The SV square is an axis-aligned box reaching 0.271 from the centre on each axis.
            if (Mathf.Abs(norm.x) <= 0.271f && Mathf.Abs(norm.y) <= 0.271f)
            {
                _dragTarget = ColorWheelDragTarget.SvSquare;
                ApplyPointer(norm);
                return;
            }

            // A press outside both controls clears the target, so the following drag events are
            // ignored.
            _dragTarget = ColorWheelDragTarget.None;
        }

        public void OnDrag(PointerEventData eventData)
        {
            if (Owner == null || _dragTarget == ColorWheelDragTarget.None)
                return;
            if (!TryGetNormalizedOffset(transform as RectTransform, eventData.position, out Vector2 norm))
                return;
            ApplyPointer(norm);
        }

        public void OnPointerUp(PointerEventData eventData)
        {
            // Only a left-button release ends the drag, matching the left-only press check.
            if (eventData.button == PointerEventData.InputButton.Left)
                _dragTarget = ColorWheelDragTarget.None;
        }

        private void ApplyPointer(Vector2 norm)
        {
            if (_dragTarget == ColorWheelDragTarget.HueRing)
            {
                // Very close to the centre the angle is unstable, so hue is left unchanged there.
                if (norm.sqrMagnitude < 0.0001f)
                    return;
                // Atan2 ranges from -π to π, so dividing by 2π gives -0.5 to 0.5, and Repeat wraps
                // that into 0 to 1. For example, norm (0,0.4) gives 0.25 and (0,-0.4) gives 0.75.
                float hue = Mathf.Repeat(Mathf.Atan2(norm.y, norm.x) / (2f * Mathf.PI), 1f);
                Owner.OnColorWheelHueChanged(hue);
                return;
            }

            if (_dragTarget == ColorWheelDragTarget.SvSquare)
            {
                // Saturation rises from left to right and value from bottom to top. Clamp01 pins
                // both at the square's edges when the drag goes past them.
                float saturation = Mathf.Clamp01((norm.x + SvSquareHalfNorm) / 0.492f);
                float value = Mathf.Clamp01((norm.y + SvSquareHalfNorm) / 0.492f);
                Owner.OnColorWheelSvChanged(saturation, value);
            }
        }

        private static bool TryGetNormalizedOffset(RectTransform rt, Vector2 screenPos, out Vector2 norm)
        {
            norm = Vector2.zero;
            // A null camera is the form ScreenPointToLocalPointInRectangle expects for a Screen
            // Space Overlay canvas.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(rt, screenPos, null, out Vector2 local))
                return false;

            Rect r = rt.rect;
            // Rejects rects of 1 px or less so the division below never uses a near-zero size.
            if (r.width <= 1f || r.height <= 1f)
                return false;

            norm = new Vector2(
                (local.x - r.center.x) / r.width,
                (local.y - r.center.y) / r.height);
            return true;
        }
    }

    /// <summary>
    /// Which colour-wheel control a drag started on. None means the press landed outside both.
    /// </summary>
    private enum ColorWheelDragTarget
    {
        None,
        HueRing,
        SvSquare
    }

    /// <summary>
    /// Keys for the icon sprites in ProceduralUiSprites.Icons.
    /// </summary>
    private enum PaintIconKind
    {
        Brush,
        Eraser,
        Eyedropper,
        OrbitPan,
        Symmetry,
        Undo,
        Redo,
        Reset,
        SaveCheck,
        BackArrow,
        SwapColors,
        FaceFocus,
        Blur,
        Smudge
    }

    #endregion

    /// <summary>
    /// One editable texture. InitialPixels keeps the starting pixels, and the two stroke
    /// dictionaries hold per-tile data keyed by tile index while a stroke is active. GpuDirty and
    /// LastGpuApplyTime record pending and last GPU uploads.
    /// </summary>
    private sealed class EditableTextureSlot
    {
        public int ImageIndex;
        public string MimeType;

        public Texture2D LiveTexture;

        public Color32[] InitialPixels;
        public uint[] OccupiedBitMask;

        public TextureWrapMode WrapMode;
        public int Width;
        public int Height;
        public int TilesX;
        public int TilesY;
        public bool GpuDirty;
        public float LastGpuApplyTime;
        public bool HasAnyModifiedTiles;
        public readonly Dictionary<int, byte[]> ActiveStrokeWeights = new Dictionary<int, byte[]>();
        public readonly Dictionary<int, Color32[]> ActiveStrokeBeforeTiles = new Dictionary<int, Color32[]>();

        public List<string> NormalizedMaterialNames = new List<string>();
    }

    /// <summary>
    /// One undo entry. It can hold diffs for several texture slots, so a stroke that touches
    /// several textures undoes as a unit.
    /// </summary>
    private sealed class UndoStep
    {
        public readonly List<SlotTileDiff> SlotDiffs = new List<SlotTileDiff>();
    }

    /// <summary>
    /// Before and after pixel copies for the touched tiles of one slot, with each dictionary keyed
    /// by tile index.
    /// </summary>
    private sealed class SlotTileDiff
    {
        public EditableTextureSlot Slot;
        public Dictionary<int, Color32[]> BeforeTiles;
        public Dictionary<int, Color32[]> AfterTiles;
    }

    /// <summary>
    /// Attached per painted collider. It links a surface to its texture slot and UV transform, and
    /// to its range of entries in _spatialTriangles.
    /// </summary>
    private sealed class PaintColliderSurface : MonoBehaviour
    {
        public EditableTextureSlot Slot;
        public TextureWrapMode WrapMode;
        public Vector2 UvScale = Vector2.one;
        public Vector2 UvOffset = Vector2.zero;
        public int SpatialTriangleStartIndex;
        public int SpatialTriangleCount;
    }

    /// <summary>
    /// The numeric values are explicit, so the mapping stays fixed even if members are reordered.
    /// </summary>
    public enum PaintModalAction
    {
        Canceled = 0,
        SavedPaint = 1,
        RequestRestoreInitial = 2,
        None = 3
    }

    /// <summary>
    /// Returned to the caller when the modal closes.
    /// </summary>
    public sealed class PaintModalResult
    {
        public PaintModalAction Action;
        public string PaintedLocalGlbPath;
        public bool UpdateRiggedGlbInsteadOfGenerated;
        public bool[] CombinedModifiedUvGrid;
        /// <summary>
        /// The side length of the modified-UV grids, 1024 by default.
        /// </summary>
        public int UvGridSize = 1024;
        /// <summary>
        /// Material-name keys compare case-insensitively, so names that differ only in letter case
        /// share one grid.
        /// </summary>
        public Dictionary<string, bool[]> ModifiedUvGridsByMaterialName =
            new Dictionary<string, bool[]>(StringComparer.OrdinalIgnoreCase);
    }
}
