/*
 * Builds part of the paint modal's interface at runtime. It creates a symmetry toggle tile and a
 * quick colour-swap pad, and the central viewport, where an orthographic camera renders into a
 * RenderTexture shown by a RawImage. It also adds floating capsules for background tone, the
 * symmetry guide and camera presets with zoom, plus a bottom status bar and a right dock split
 * into two cards. Each builder creates child objects through the shared helpers and keeps the
 * widgets that change later in fields. Button clicks are routed to methods such as ToggleSymmetry,
 * ApplyViewportBackgroundTone and ApplyZoom. _sprites must be set, and the two three-slot tone
 * arrays allocated, before these builders run.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public sealed partial class RM_ModelTexturePaintModal : MonoBehaviour
{
    // --------------------- Symmetry tool tile ------------------------------------

    private void BuildSymmetryToolTile(RectTransform parent, float topY)
    {
        // The tile is 88x86 and hangs from the parent's top centre, offset by topY, so callers
        // stack tiles by passing decreasing topY values.
        var tile = CreatePixelRect(parent, "Tool_Symmetry", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, topY), new Vector2(88f, 86f));
        // Raycast is on only for this background image, so the whole tile surface receives clicks
        // for the Button added next.
        _symmetryButtonBg = SetupSlicedImage(tile, _sprites.FlatRound, PaintTheme.SubSurfaceBg, raycast: true);

        _symmetryToggleButton = tile.gameObject.AddComponent<Button>();
        // The button's tint transition targets the background image, so hover and press feedback
        // shows on the tile itself.
        ConfigureSubtleTintTransition(_symmetryToggleButton, _symmetryButtonBg);
        _symmetryToggleButton.onClick.AddListener(ToggleSymmetry);

        // Active indicator strip on the left edge.
        var activeBar = CreatePixelRect(tile, "ActiveBar", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(3, 0), new Vector2(4f, 44f));
        // Raycast is off here and on the other decorations, so clicks fall through to the tile's
        // background and reach its Button.
        SetupSlicedImage(activeBar, _sprites.Pill, PaintTheme.TealPrimary, raycast: false);
        // Only the GameObject is kept, so later state updates can show or hide the strip as a
        // whole.
        _symmetryActiveBar = activeBar.gameObject;

        // Keycap badge [M] in the corner.
        var keycap = CreatePixelRect(tile, "Keycap", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-5, -5), new Vector2(20f, 17f));
        // The keycap colour is fixed rather than taken from PaintTheme.
        SetupSlicedImage(keycap, _sprites.SwatchChip, new Color32(224, 232, 230, 255), raycast: false);
        // Anchors of zero and one stretch the label over the whole 20x17 keycap.
        var keycapLabel = AddLabel(keycap, "M", Vector2.zero, Vector2.one, 10f, TextAlignmentOptions.Center, FontStyles.Bold);
        keycapLabel.color = PaintTheme.TextSecondary;

        // Icon at the top, short centered label below it.
        var iconRect = CreatePixelRect(tile, "Icon", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, -10), new Vector2(26f, 26f));
        _symmetryButtonIcon = iconRect.gameObject.AddComponent<Image>();
        _symmetryButtonIcon.sprite = _sprites.Icons[PaintIconKind.Symmetry];
        _symmetryButtonIcon.raycastTarget = false;

        // This anchor band, 28% to 55% of the tile height, sits between the state pill at the
        // bottom and the icon at the top. Auto sizing shrinks the text from 11.5 down to 8.5 when
        // a translation is too long.
        _symmetryButtonLabel = AddLabel(tile, RM_Loc.T("左右対称"), new Vector2(0.05f, 0.28f), new Vector2(0.95f, 0.55f), 11.5f, TextAlignmentOptions.Center, FontStyles.Bold);
        _symmetryButtonLabel.enableAutoSizing = true;
        _symmetryButtonLabel.fontSizeMin = 8.5f;
        _symmetryButtonLabel.fontSizeMax = 11.5f;

        // OFF/ON state pill at the bottom of the tile.
        var statePillRect = CreatePixelRect(tile, "StatePill", new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0, 6), new Vector2(54f, 17f));
        // The pill starts as OFF in the divider colour. Its background and label are kept in
        // fields so the toggle state can be redrawn.
        _symmetryStatePillBg = SetupSlicedImage(statePillRect, _sprites.Pill, PaintTheme.Divider, raycast: false);
        _symmetryStatePillLabel = AddLabel(statePillRect, "OFF", Vector2.zero, Vector2.one, 10f, TextAlignmentOptions.Center, FontStyles.Bold);
    }

    // --------------------- Left quick color swatches (directly below Symmetry) ---

    private void BuildLeftQuickColorSwatches(RectTransform parent, float topY)
    {
        var swatchesRoot = CreatePixelRect(parent, "QuickSwatches", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0, topY), new Vector2(88f, 108f));
        // A fully transparent Image still receives raycasts, so it makes the whole 88x108 pad
        // clickable for the swap button.
        swatchesRoot.gameObject.AddComponent<Image>().color = Color.clear; // raycast anchor for the click-to-swap pad
        var swatchesButton = swatchesRoot.gameObject.AddComponent<Button>();
        // No transition, so clicking the pad does not tint the swatches drawn on it.
        swatchesButton.transition = Selectable.Transition.None;
        swatchesButton.onClick.AddListener(SwapCurrentAndPreviousColor);

        // Previous swatch: small chip with a ring.
        var prevRect = CreatePixelRect(swatchesRoot, "PrevSwatch", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(11, -49), new Vector2(38f, 38f));
        // It starts with _previousBrushColor, and the current swatch below starts with
        // _brushColor.
        _leftPrevColorSwatchImage = SetupSlicedImage(prevRect, _sprites.SwatchChip, _previousBrushColor, raycast: false);
        var prevRing = AddBox(prevRect, "Ring", Vector2.zero, Vector2.one);
        SetupSlicedImage(prevRing, _sprites.SwatchRing, PaintTheme.SubSurfaceBorder, raycast: false);

        // Current swatch: slightly larger, on a white halo.
        var currHalo = CreatePixelRect(swatchesRoot, "CurrHalo", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(-9, -31), new Vector2(46f, 46f));
        SetupSlicedImage(currHalo, _sprites.SwatchChip, Color.white, raycast: false);
        // A 42-pixel chip centred in the 46-pixel halo leaves a 2-pixel white rim on each side.
        var currRect = CreatePixelRect(currHalo, "CurrSwatch", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(42f, 42f));
        _leftCurrentColorSwatchImage = SetupSlicedImage(currRect, _sprites.SwatchChip, _brushColor, raycast: false);
        var currRing = AddBox(currRect, "Ring", Vector2.zero, Vector2.one);
        SetupSlicedImage(currRing, _sprites.SwatchRing, new Color32(170, 182, 180, 255), raycast: false);

        // Swap icon.
        var swapIconRect = CreatePixelRect(swatchesRoot, "SwapIcon", new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f), new Vector2(24, -16), new Vector2(18f, 18f));
        var swapIconImg = swapIconRect.gameObject.AddComponent<Image>();
        swapIconImg.sprite = _sprites.Icons[PaintIconKind.SwapColors];
        swapIconImg.color = PaintTheme.TextSecondary;
        swapIconImg.raycastTarget = false;

        // The hint fills the bottom 24% of the pad, below both swatches.
        var hintLabel = AddLabel(swatchesRoot, RM_Loc.T("色入替 [X]"), new Vector2(0.02f, 0f), new Vector2(0.98f, 0.24f), 10.5f, TextAlignmentOptions.Center, FontStyles.Bold);
        hintLabel.color = PaintTheme.TextSecondary;
        hintLabel.enableAutoSizing = true;
        hintLabel.fontSizeMin = 8.5f;
        hintLabel.fontSizeMax = 10.5f;
    }

    // --------------------------- Center viewport ------------------------------

    private void BuildCenterViewportAndStatusBar()
    {
        // The 132 left inset leaves room for the left tool column. The 422 right inset equals the
        // dock's 410 plus a 12 gap. The bottom inset of 58 sits 10 above the status bar's top edge
        // at 48, and the top inset of 80 matches the dock's.
        var viewportCard = AddBox(transform, "CenterViewportCard", Vector2.zero, Vector2.one);
        viewportCard.offsetMin = new Vector2(132f, 58f);
        viewportCard.offsetMax = new Vector2(-422f, -80f);
        AddCardBackdropWithShadow(viewportCard);

        var surface = AddBox(viewportCard, "ViewportSurface", Vector2.zero, Vector2.one);
        // A 2-pixel inset keeps the card's edge visible around the rendered image.
        surface.offsetMin = new Vector2(2, 2);
        surface.offsetMax = new Vector2(-2, -2);
        _previewSurface = surface;
        _viewportRawImage = surface.gameObject.AddComponent<RawImage>();
        // The render target has a fixed 1360x936 size, a 24-bit depth buffer and 2x MSAA. It is
        // not resized here, so the RawImage stretches it to whatever size the surface gets.
        _renderTexture = new RenderTexture(1360, 936, 24, RenderTextureFormat.ARGB32) { name = "PaintViewportRT", antiAliasing = 2 };
        // Create allocates the texture now, before the camera and the RawImage use it.
        _renderTexture.Create();
        _viewportRawImage.texture = _renderTexture;
        // RectMask2D clips the guide line and brush cursor, both children of the surface, to the
        // viewport bounds.
        surface.gameObject.AddComponent<RectMask2D>();
        // The receiver gets this modal as its Owner, which links pointer events on the viewport
        // back to this class.
        surface.gameObject.AddComponent<ViewportPointerReceiver>().Owner = this;

        // The guide is a 2x400 vertical bar at the surface centre. It starts hidden and is shown
        // only when symmetry guides are enabled.
        _symmetryGuideLineRect = CreatePixelRect(surface, "SymmetryCenterGuideLine", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(2f, 400f));
        var guideImage = _symmetryGuideLineRect.gameObject.AddComponent<Image>();
        guideImage.color = new Color(0.16f, 0.72f, 0.64f, 0.62f);
        guideImage.raycastTarget = false;
        _symmetryGuideLineRect.gameObject.SetActive(false);

        // The brush cursor is a 36x36 image that starts hidden. With raycast off, it never blocks
        // pointer events meant for the surface.
        _brushCursorRect = CreatePixelRect(surface, "BrushCursor", new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(36f, 36f));
        _brushCursorImage = _brushCursorRect.gameObject.AddComponent<Image>();
        _brushCursorImage.sprite = _sprites.DualRingCursor;
        _brushCursorImage.color = Color.white;
        _brushCursorImage.raycastTarget = false;
        _brushCursorRect.gameObject.SetActive(false);

        var cameraObject = new GameObject("PaintPreviewCamera");
        // Passing false keeps the new object's local transform as created instead of preserving a
        // world position.
        cameraObject.transform.SetParent(transform, false);
        _previewCamera = cameraObject.AddComponent<Camera>();
        _previewCamera.targetTexture = _renderTexture;
        _previewCamera.orthographic = true;
        // int.MinValue has only bit 31 set, so this camera renders objects on layer 31 and nothing
        // else.
        _previewCamera.cullingMask = int.MinValue;
        _previewCamera.clearFlags = CameraClearFlags.SolidColor;
        _previewCamera.backgroundColor = PaintTheme.ViewportBgLight;
        _previewCamera.nearClipPlane = 0.01f;
        _previewCamera.farClipPlane = 100f;
        // This helper runs after the manual settings, so anything it assigns replaces the values
        // set above.
        RM_ModelPreviewCameraUtility.ConfigureForModelPreview(_previewCamera, "ModelTexturePaint");

        // The capsules are built after the surface, so as later siblings in the viewport card they
        // draw over the rendered image.
        BuildFloatingBgToneCapsule(viewportCard);
        BuildFloatingCameraCapsule(viewportCard);

        // --- Bottom status bar, directly below the viewport, raised surface style ---
        var status = AddBox(transform, "BottomStatusBar", new Vector2(0f, 0f), new Vector2(1f, 0f));
        status.offsetMin = new Vector2(132f, 14);
        status.offsetMax = new Vector2(-422f, 48f);
        SetupSlicedImage(status, _sprites.Card, new Color32(252, 253, 252, 255), raycast: false);

        var statusDot = CreatePixelRect(status, "StatusDot", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(12, 0), new Vector2(8f, 8f));
        var dotImg = statusDot.gameObject.AddComponent<Image>();
        dotImg.sprite = _sprites.Circle;
        dotImg.color = PaintTheme.TealPrimary;
        dotImg.raycastTarget = false;

        // The notice text spans the left 60% of the bar, starting 28 in, past the status dot at x
        // 12.
        _noticeText = AddLabel(status, RM_Loc.T("モデルを読み込み中…"), new Vector2(0f, 0f), new Vector2(0.6f, 1f), 13f, TextAlignmentOptions.MidlineLeft, FontStyles.Normal);
        _noticeText.rectTransform.offsetMin = new Vector2(28f, 2f);
        _noticeText.color = PaintTheme.TextPrimary;
        _noticeText.enableAutoSizing = true;
        _noticeText.fontSizeMin = 9.5f;
        _noticeText.fontSizeMax = 13f;

        // The key help text starts at 56% of the width, is right-aligned and sits 12 in from the
        // right edge.
        var statusHelp = AddLabel(status, RM_Loc.T("[B]ブラシ [E]消しゴム [D]ぼかし [S]指先 [I]スポイト [H]視点 [M]対称 [X]色入替 [ / ]サイズ"), new Vector2(0.56f, 0f), new Vector2(1f, 1f), 11.5f, TextAlignmentOptions.MidlineRight, FontStyles.Normal);
        statusHelp.rectTransform.offsetMax = new Vector2(-12f, -2f);
        statusHelp.color = PaintTheme.TextSecondary;
        statusHelp.enableAutoSizing = true;
        statusHelp.fontSizeMin = 8.5f;
        statusHelp.fontSizeMax = 11.5f;
    }

    // --------------------- Floating BG tone capsule (viewport top-left) -------

    private void BuildFloatingBgToneCapsule(RectTransform viewportCard)
    {
        // Soft shadow under the capsule.
        var shadowRect = CreatePixelRect(viewportCard, "BgCapsuleShadow", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(10, -10), new Vector2(220f, 44f));
        SetupSlicedImage(shadowRect, _sprites.SoftShadow, PaintTheme.ShadowTint, raycast: false);

        var capsuleRect = CreatePixelRect(viewportCard, "BgToneCapsule", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(14, -14), new Vector2(212f, 36f));
        SetupSlicedImage(capsuleRect, _sprites.PillOutline, PaintTheme.FloatingCapsuleBg, raycast: true);

        var bgLabel = AddLabel(capsuleRect, RM_Loc.T("背景"), new Vector2(0f, 0f), new Vector2(0f, 1f), 11.5f, TextAlignmentOptions.Center, FontStyles.Bold);
        bgLabel.rectTransform.offsetMin = new Vector2(10, 0);
        bgLabel.rectTransform.offsetMax = new Vector2(52, 0);
        bgLabel.color = PaintTheme.TextSecondary;
        bgLabel.enableAutoSizing = true;
        bgLabel.fontSizeMin = 8.5f;
        bgLabel.fontSizeMax = 11.5f;

        // The labels, dot colours and the cast to ViewportBgTone share one index, so tone 0 gets
        // the first label and ViewportBgLight, and so on.
        string[] labels = { RM_Loc.T("明"), RM_Loc.T("中"), RM_Loc.T("暗") };
        Color32[] dots =
        {
            PaintTheme.ViewportBgLight, PaintTheme.ViewportBgMidGray, PaintTheme.ViewportBgDark,
        };
        for (int i = 0; i < 3; i++)
        {
            // The lambda below captures this fresh per-iteration local. Capturing the shared loop
            // variable i instead would make every button apply tone 3 once the loop ends.
            var tone = (ViewportBgTone)i;
            // This gives x = 56, 106 and 156. Each button is 46 wide with a 4 gap, so the last one
            // ends at 202, inside the 212 capsule.
            float x = 56f + (i * 50f);
            var btn = CreatePixelRect(capsuleRect, "Tone_" + tone.ToString(), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(x, 0), new Vector2(46f, 26f));
            var btnImg = SetupSlicedImage(btn, _sprites.Pill, Color.clear, raycast: true);
            var pill = btn.gameObject.AddComponent<Button>();
            ConfigureSubtleTintTransition(pill, btnImg);
            pill.onClick.AddListener(() => ApplyViewportBackgroundTone(tone, true));

            var dotRect = CreatePixelRect(btn, "Dot", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(6, 0), new Vector2(10f, 10f));
            var dotImg = dotRect.gameObject.AddComponent<Image>();
            dotImg.sprite = _sprites.Circle;
            dotImg.color = dots[i];
            dotImg.raycastTarget = false;

            var lbl = AddLabel(btn, labels[i], new Vector2(0f, 0f), new Vector2(1f, 1f), 11f, TextAlignmentOptions.Center, FontStyles.Bold);
            lbl.rectTransform.offsetMin = new Vector2(16, 0);
            lbl.rectTransform.offsetMax = new Vector2(-3, 0);
            lbl.enableAutoSizing = true;
            lbl.fontSizeMin = 8f;
            lbl.fontSizeMax = 11f;
            // The button images and labels are kept by tone index so the selected tone can be
            // highlighted later.
            _bgToneButtonBgs[i] = btnImg;
            _bgToneButtonLabels[i] = lbl;
        }

        // At x 234, this capsule starts 8 past the tone capsule's right edge (14 + 212).
        var guideCapsule = CreatePixelRect(viewportCard, "SymmetryGuideCapsule", new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(234, -14), new Vector2(128f, 36f));
        _symmetryGuideToggleBg = SetupSlicedImage(guideCapsule, _sprites.PillOutline, PaintTheme.FloatingCapsuleBg, raycast: true);
        var guideBtn = guideCapsule.gameObject.AddComponent<Button>();
        ConfigureSubtleTintTransition(guideBtn, _symmetryGuideToggleBg);
        guideBtn.onClick.AddListener(ToggleSymmetryGuideLine);
        // The label starts as ON, and ToggleSymmetryGuideLine handles clicks on the capsule.
        _symmetryGuideToggleLabel = AddLabel(guideCapsule, RM_Loc.T("対称軸線: ON"), new Vector2(0.06f, 0f), new Vector2(0.94f, 1f), 11.5f, TextAlignmentOptions.Center, FontStyles.Bold);
        _symmetryGuideToggleLabel.enableAutoSizing = true;
        _symmetryGuideToggleLabel.fontSizeMin = 8.5f;
        _symmetryGuideToggleLabel.fontSizeMax = 11.5f;
        _symmetryGuideCapsule = guideCapsule.gameObject;
    }

    // -------------------- Floating camera capsule (viewport top-right) --------

    private void BuildFloatingCameraCapsule(RectTransform viewportCard)
    {
        // Shadow
        var shadowRect = CreatePixelRect(viewportCard, "CamCapsuleShadow", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-10, -10), new Vector2(540f, 44f));
        SetupSlicedImage(shadowRect, _sprites.SoftShadow, PaintTheme.ShadowTint, raycast: false);

        var capsuleRect = CreatePixelRect(viewportCard, "CameraCapsule", new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(-14, -14), new Vector2(532f, 36f));
        SetupSlicedImage(capsuleRect, _sprites.PillOutline, PaintTheme.FloatingCapsuleBg, raycast: true);

        // Buttons laid out left to right, then a separator and the zoom widgets.
        float x = 6f;
        // The four view presets set _yaw and _pitch directly: 0 for front, -90 for left, 90 for
        // right and 180 for back, with pitch reset to 0.
        x = AddCamPillButton(capsuleRect, RM_Loc.T("正面"), x, 54f, () => { _yaw = 0f; _pitch = 0f; });
        x = AddCamPillButton(capsuleRect, RM_Loc.T("左横"), x, 54f, () => { _yaw = -90f; _pitch = 0f; });
        x = AddCamPillButton(capsuleRect, RM_Loc.T("右横"), x, 54f, () => { _yaw = 90f; _pitch = 0f; });
        x = AddCamPillButton(capsuleRect, RM_Loc.T("背面"), x, 54f, () => { _yaw = 180f; _pitch = 0f; });
        x = AddCamPillButton(capsuleRect, RM_Loc.T("顔アップ"), x, 76f, FocusFaceView, highlightTeal: true);

        // The separator sits 3 past the cursor, and x then advances by 10, so the zoom group
        // starts at 328.
        var sep = CreatePixelRect(capsuleRect, "Sep", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(x + 3f, 0), new Vector2(1.5f, 20f));
        var sepImg = sep.gameObject.AddComponent<Image>();
        sepImg.color = PaintTheme.Divider;
        x += 10f;

        // The zoom factors 0.8 and 1.25 are reciprocals, so one step out followed by one step in
        // returns the exact previous zoom.
        x = AddCamPillButton(capsuleRect, "−", x, 30f, () => ApplyZoom(0.8f));
        var zoomLabelBox = CreatePixelRect(capsuleRect, "ZoomLabelBox", new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(x, 0), new Vector2(52f, 26f));
        _zoomPercentLabel = AddLabel(zoomLabelBox, "100%", Vector2.zero, Vector2.one, 11.5f, TextAlignmentOptions.Center, FontStyles.Bold);
        _zoomPercentLabel.color = PaintTheme.TextPrimary;
        // The 52-wide percentage box plus a 2 gap moves x past the label before the plus button.
        x += 54f;

        x = AddCamPillButton(capsuleRect, "＋", x, 30f, () => ApplyZoom(1.25f));
        AddCamPillButton(capsuleRect, RM_Loc.T("視点を戻す"), x, 92f, ResetCameraView);
    }

    /// <summary>
    /// Creates one 26-high pill button at leftX and returns leftX + width + 4, which is the next
    /// button's left edge with a 4-pixel gap.
    /// </summary>
    private float AddCamPillButton(RectTransform parent, string text, float leftX, float width, System.Action onClick, bool highlightTeal = false)
    {
        var btn = CreatePixelRect(parent, "CamBtn_" + text, new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(leftX, 0), new Vector2(width, 26f));
        // Highlighted buttons get a soft teal background and dark teal text, and the rest use the
        // neutral surface colours.
        Color32 bg = highlightTeal ? PaintTheme.TealSoftBg : PaintTheme.SubSurfaceBg;
        var btnImg = SetupSlicedImage(btn, _sprites.Pill, bg, raycast: true);
        var pill = btn.gameObject.AddComponent<Button>();
        ConfigureSubtleTintTransition(pill, btnImg);
        // Wrapping the call in a null-conditional invoke makes a null onClick a harmless no-op.
        pill.onClick.AddListener(() => onClick?.Invoke());

        var label = AddLabel(btn, text, new Vector2(0.06f, 0f), new Vector2(0.94f, 1f), 11.5f, TextAlignmentOptions.Center, FontStyles.Bold);
        label.color = highlightTeal ? PaintTheme.TealDark : PaintTheme.TextPrimary;
        label.enableAutoSizing = true;
        label.fontSizeMin = 8.5f;
        label.fontSizeMax = 11.5f;
        return leftX + width + 4f;
    }

    // --------------------------- Right inspector dock -------------------------

    private void BuildRightInspectorDock()
    {
        // The dock is anchored to the right edge and stretches vertically. Its offsets make it 396
        // wide, 14 from the right and bottom, and 80 from the top.
        var dock = AddBox(transform, "RightInspectorDock", new Vector2(1f, 0f), new Vector2(1f, 1f));
        dock.offsetMin = new Vector2(-410f, 14f);
        dock.offsetMax = new Vector2(-14f, -80f);

        const float BrushCardTop = 342f;   // height of the upper card, measured from the dock top
        const float Gap = 12f;

        // --- Upper card: Brush Properties ---
        var brushCard = AddBox(dock, "BrushPropertiesCard", new Vector2(0f, 1f), new Vector2(1f, 1f));
        // The brush card is anchored to the dock top with a fixed height of 342.
        brushCard.offsetMin = new Vector2(0, -BrushCardTop);
        brushCard.offsetMax = Vector2.zero;
        AddCardBackdropWithShadow(brushCard);
        // The content is built after the backdrop, so as later siblings the controls draw above
        // the card.
        BuildBrushPropertiesCardContent(brushCard);

        // --- Lower card: Color Picker (fills the rest of the dock) ---
        var colorPickerCard = AddBox(dock, "ColorPickerCard", Vector2.zero, Vector2.one);
        colorPickerCard.offsetMin = Vector2.zero;
        // The colour picker card fills the dock from the bottom up to 354 below the top, which is
        // the 342 brush card plus the 12 gap.
        colorPickerCard.offsetMax = new Vector2(0, -(BrushCardTop + Gap));
        AddCardBackdropWithShadow(colorPickerCard);
        BuildColorPickerCardContent(colorPickerCard);
    }
}
