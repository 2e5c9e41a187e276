/*
 * Handles the paint modal's color controls and viewport pointer input. The HSV fields (_hue,
 * _saturation, _value) and the brush Color32 are kept in step: the wheel, the hex field, the color
 * swap and the eyedropper all go through ApplyCurrentHsvToBrushColor or SetBrushColorFromColor32,
 * and from there into UpdateColorPreviewUi. That method sets _syncingColorUi while it writes the
 * widgets, so the change handlers ignore their own echoes. Pointer input runs from pointer down
 * (BeginPaintStroke, then the first ApplyPaintAtPointerEvent) to drag (pan, rotate or more paint
 * points) to pointer up (EndPaintStroke). A hit is found by turning the screen point into a
 * preview-camera ray and raycasting it onto a PaintColliderSurface slot.
 */
using System;
using System.Globalization;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Rendering;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using Unity.Collections;

public sealed partial class RM_ModelTexturePaintModal : UnityEngine.MonoBehaviour
{
    /// <summary>
    /// Restyles the symmetry button, active bar, state pill and guide capsule from
    /// _symmetryEnabled, and the guide-line toggle from _showSymmetryGuideLine. Each widget is
    /// null-checked, so unassigned references are skipped. Call it after either flag changes.
    /// </summary>
    private void RefreshSymmetryVisuals()
    {
        if (_symmetryButtonBg != null)
        {
            _symmetryButtonBg.color = _symmetryEnabled
                ? PaintTheme.TealSoftBg
                : PaintTheme.SubSurfaceBg;
        }

        if (_symmetryButtonIcon != null)
        {
            _symmetryButtonIcon.color = _symmetryEnabled
                ? PaintTheme.TealDark
                : PaintTheme.TextSecondary;
        }

        if (_symmetryButtonLabel != null)
        {
            _symmetryButtonLabel.color = _symmetryEnabled
                ? PaintTheme.TealDark
                : PaintTheme.TextPrimary;
        }

        if (_symmetryActiveBar != null)
        {
            _symmetryActiveBar.SetActive(_symmetryEnabled);
        }

        if (_symmetryStatePillBg != null)
        {
            _symmetryStatePillBg.color = _symmetryEnabled
                ? PaintTheme.TealPrimary
                : PaintTheme.Divider;
        }

        if (_symmetryStatePillLabel != null)
        {
            _symmetryStatePillLabel.text = _symmetryEnabled ? "ON" : "OFF";
            _symmetryStatePillLabel.color = _symmetryEnabled
                ? Color.white
                : PaintTheme.TextSecondary;
        }

        // The guide capsule is visible only while symmetry is on, whatever the guide-line setting
        // is; _showSymmetryGuideLine only restyles the toggle inside it.
        if (_symmetryGuideCapsule != null)
        {
            _symmetryGuideCapsule.SetActive(_symmetryEnabled);
        }

        if (_symmetryGuideToggleBg != null)
        {
            _symmetryGuideToggleBg.color = _showSymmetryGuideLine
                ? PaintTheme.TealSoftBg
                : PaintTheme.FloatingCapsuleBg;
        }

        if (_symmetryGuideToggleLabel != null)
        {
            _symmetryGuideToggleLabel.text = _showSymmetryGuideLine
                ? RM_Loc.T("対称軸線: ON")
                : RM_Loc.T("対称軸線: OFF");
            _symmetryGuideToggleLabel.color = _showSymmetryGuideLine
                ? PaintTheme.TealDark
                : PaintTheme.TextSecondary;
        }
    }

    private void UpdateDefaultHintNotice()
    {
        // Brush, and any tool without its own arm, falls to the default hint. Unlike the other
        // widgets here, _noticeText is used without a null check.
        _noticeText.text = _currentTool switch
        {
            PaintTool.Eyedropper => RM_Loc.T("モデル表面をクリックすると、その場所の色を取得してブラシにセットします。"),
            PaintTool.Eraser => RM_Loc.T("左ドラッグ：元のテクスチャへ戻す（消しゴム） ／ 右ドラッグ：回転 ／ 中ドラッグ：移動 ／ ホイール：拡大縮小"),
            PaintTool.Blur => RM_Loc.T("左ドラッグ：色の境目をぼかして馴染ませる（重ねるほど滑らか） ／ 右ドラッグ：回転 ／ 中ドラッグ：移動"),
            PaintTool.Smudge => RM_Loc.T("左ドラッグ：触れた場所の色を指先で引き伸ばして混ぜる ／ 右ドラッグ：回転 ／ 中ドラッグ：移動"),
            PaintTool.OrbitPan => RM_Loc.T("左ドラッグ：回転 ／ Shift+左・中・右ドラッグ：視点移動 ／ ホイール：拡大縮小"),
            _ => RM_Loc.T("左ドラッグ：ペイント（Alt+クリック：スポイト） ／ 右ドラッグ：回転 ／ 中・Shift+右ドラッグ：移動 ／ ホイール：拡大縮小"),
        };
    }

    private void UpdateBrushSliderLabels()
    {
        if (_sizeValueLabel != null)
        {
            // Worked example: a radius of 12.6 shows as "13 px". Opacity and hardness are 0..1
            // values shown as percents, so 0.375 shows as "38%".
            _sizeValueLabel.text = $"{Mathf.RoundToInt(_brushRadiusUiPx)} px";
        }

        if (_opacityValueLabel != null)
        {
            _opacityValueLabel.text = $"{Mathf.RoundToInt(_brushOpacity * 100f)}%";
        }

        if (_hardnessValueLabel != null)
        {
            _hardnessValueLabel.text = $"{Mathf.RoundToInt(_brushHardness * 100f)}%";
        }
    }

    private void TogglePressureSize()
    {
        _pressureAffectsSize = !_pressureAffectsSize;
        // Saving right away keeps the choice across sessions. The brush preview is then redrawn
        // because pressure settings change what the preview shows.
        PlayerPrefs.SetInt(PrefKeyPressureSize, _pressureAffectsSize ? 1 : 0);
        PlayerPrefs.Save();
        RefreshPressureToggleVisuals();
        RefreshBrushPreviewTexture();
    }

    private void TogglePressureOpacity()
    {
        _pressureAffectsOpacity = !_pressureAffectsOpacity;
        PlayerPrefs.SetInt(PrefKeyPressureOpacity, _pressureAffectsOpacity ? 1 : 0);
        PlayerPrefs.Save();
        RefreshPressureToggleVisuals();
        RefreshBrushPreviewTexture();
    }

    private void RefreshPressureToggleVisuals()
    {
        ApplyPressureToggleVisual(_pressureSizeToggleButton, _pressureSizeToggleLabel, _pressureAffectsSize);
        ApplyPressureToggleVisual(_pressureOpacityToggleButton, _pressureOpacityToggleLabel, _pressureAffectsOpacity);
    }

    /// <summary>
    /// Shared by both pressure toggles. A null button also skips the label, because the method
    /// returns before reaching it.
    /// </summary>
    private static void ApplyPressureToggleVisual(Button btn, TMP_Text label, bool enabledState)
    {
        if (btn == null)
        {
            return;
        }

        var img = btn.GetComponent<Image>();
        if (img != null)
        {
            img.color = enabledState ? PaintTheme.TealPrimary : PaintTheme.SubSurfaceBg;
        }

        if (label != null)
        {
            label.text = enabledState ? RM_Loc.T("筆圧: ON") : RM_Loc.T("筆圧: OFF");
            label.color = enabledState ? Color.white : PaintTheme.TextSecondary;
        }
    }

    private void OnColorWheelHueChanged(float h)
    {
        if (_syncingColorUi)
        {
            return;
        }

        // Repeat wraps the hue into [0,1), so 1.25 becomes 0.25 and -0.1 becomes 0.9. The SV
        // square is redrawn because its colors depend on the hue. Saturation and value changes
        // leave the square as it is.
        _hue = Mathf.Repeat(h, 1f);
        RefreshSvSquareTexture();
        ApplyCurrentHsvToBrushColor(switchToBrushIfNeeded: true);
    }

    private void OnColorWheelSvChanged(float s, float v)
    {
        if (_syncingColorUi)
        {
            return;
        }

        _saturation = Mathf.Clamp01(s);
        _value = Mathf.Clamp01(v);
        ApplyCurrentHsvToBrushColor(switchToBrushIfNeeded: true);
    }

    private void ApplyCurrentHsvToBrushColor(bool switchToBrushIfNeeded)
    {
        var c = Color.HSVToRGB(_hue, _saturation, _value);
        _brushColor = c;
        // The brush color is kept fully opaque whatever the source.
        _brushColor.a = 255;
        UpdateColorPreviewUi();
        RefreshBrushPreviewTexture();
        // Picking a color while in Eraser or Eyedropper switches to Brush, so the next left drag
        // paints with the new color.
        if (switchToBrushIfNeeded && (_currentTool == PaintTool.Eraser || _currentTool == PaintTool.Eyedropper))
        {
            SelectTool(PaintTool.Brush);
        }
    }

    private void SetBrushColorFromColor32(Color32 c, bool recordPrevious = false)
    {
        // Incoming alpha is dropped. With recordPrevious set, the old color is saved only if its
        // RGB differs, so picking the same color again keeps the previous swatch.
        var next = new Color32(c.r, c.g, c.b, 255);
        if (recordPrevious && !SameRgb(_brushColor, next))
        {
            _previousBrushColor = _brushColor;
        }

        _brushColor = next;
        Color.RGBToHSV(_brushColor, out var h, out var s, out var v);
        // For grays, RGBToHSV gives no useful hue (saturation near zero). The old hue is kept so
        // that picking, say, #808080 doesn't snap the wheel cursor to red.
        if (s > 0.001f)
        {
            _hue = h;
        }

        _saturation = s;
        _value = v;
        // The hue may have changed, so the SV square is redrawn before the widgets are synced.
        RefreshSvSquareTexture();
        UpdateColorPreviewUi();
        RefreshBrushPreviewTexture();
    }

    private void SwapCurrentAndPreviousColor()
    {
        // The current color is stored as previous before the call, and recordPrevious is false, so
        // SetBrushColorFromColor32 doesn't overwrite that swap. _lastCommittedPaintColor takes the
        // color being swapped in.
        var curr = _brushColor;
        var prev = _previousBrushColor;
        _previousBrushColor = curr;
        _lastCommittedPaintColor = prev;
        SetBrushColorFromColor32(prev, recordPrevious: false);
        if (_currentTool == PaintTool.Eraser || _currentTool == PaintTool.Eyedropper)
        {
            SelectTool(PaintTool.Brush);
        }
    }

    private void OnHexInputEndEdit(string raw)
    {
        if (_syncingColorUi)
        {
            return;
        }

        // On valid input the color becomes current, with the old one kept as previous, and is
        // added to history. On invalid input the widgets are re-synced to the unchanged color,
        // which puts the hex text back once the field loses focus.
        if (TryParseHexColor(raw, out var c))
        {
            SetBrushColorFromColor32(c, recordPrevious: true);
            RecordColorIntoHistory(c);
            if (_currentTool == PaintTool.Eraser || _currentTool == PaintTool.Eyedropper)
            {
                SelectTool(PaintTool.Brush);
            }
        }
        else
        {
            UpdateColorPreviewUi();
        }
    }

    /// <summary>
    /// Accepts surrounding whitespace, an optional '#', 3-digit shorthand, 6 digits, or 8 digits
    /// whose last pair is dropped. For example, "#f0a" becomes "ff00aa", which is (255, 0, 170),
    /// and "12345678" is read as "123456". Any other length fails. On success the alpha is always
    /// 255.
    /// </summary>
    private static bool TryParseHexColor(string raw, out Color32 color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        var s = raw.Trim();
        if (s.StartsWith("#", StringComparison.Ordinal))
        {
            s = s.Substring(1).Trim();
        }

        if (s.Length == 3)
        {
            s = $"{s[0]}{s[0]}{s[1]}{s[1]}{s[2]}{s[2]}";
        }
        else if (s.Length == 8)
        {
            s = s.Substring(0, 6);
        }

        if (s.Length != 6)
        {
            return false;
        }

        if (!byte.TryParse(s.Substring(0, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var r) ||
            !byte.TryParse(s.Substring(2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var g) ||
            !byte.TryParse(s.Substring(4, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var b))
        {
            return false;
        }

        color = new Color32(r, g, b, 255);
        return true;
    }

    private static bool SameRgb(Color32 a, Color32 b)
    {
        // Alpha is ignored, so colors that differ only in alpha count as the same.
        return a.r == b.r && a.g == b.g && a.b == b.b;
    }

    private void UpdateColorPreviewUi()
    {
        // The flag stays raised until the end of the method, so the widget updates below reach
        // handlers that return early instead of rewriting the color.
        _syncingColorUi = true;
        if (_colorSwatchImage != null)
        {
            _colorSwatchImage.color = _brushColor;
        }

        if (_prevColorSwatchImage != null)
        {
            _prevColorSwatchImage.color = _previousBrushColor;
        }

        if (_leftCurrentColorSwatchImage != null)
        {
            _leftCurrentColorSwatchImage.color = _brushColor;
        }

        if (_leftPrevColorSwatchImage != null)
        {
            _leftPrevColorSwatchImage.color = _previousBrushColor;
        }

        var hex = $"#{_brushColor.r:X2}{_brushColor.g:X2}{_brushColor.b:X2}";
        // The field is not updated while it has focus, so text the user is still typing isn't
        // replaced.
        if (_hexInputField != null && !_hexInputField.isFocused)
        {
            _hexInputField.SetTextWithoutNotify(hex);
        }

        if (_hsvSummaryLabel != null)
        {
            // A hue of 0.999 rounds to 360 degrees, and the modulo shows it as 0.
            var hueDeg = Mathf.RoundToInt(_hue * 360f) % 360;
            var sPct = Mathf.RoundToInt(_saturation * 100f);
            var vPct = Mathf.RoundToInt(_value * 100f);
            _hsvSummaryLabel.text = $"H {hueDeg}°  S {sPct}%  V {vPct}%";
        }

        if (_colorWheelRect != null)
        {
            // Before layout runs, rect width can still be 0, so sizeDelta gives the width instead.
            var w = _colorWheelRect.rect.width > 1f ? _colorWheelRect.rect.width : _colorWheelRect.sizeDelta.x;
            // The hue cursor sits on a ring 0.422 of the widget width from the center, at an angle
            // of hue times a full turn. With w = 300 and hue 0.25, it lands at (0, 126.6),
            // straight up.
            var outerR = 0.422f * w;
            var angle = _hue * Mathf.PI * 2f;
            if (_hueCursorRect != null)
            {
                _hueCursorRect.anchoredPosition = new Vector2(Mathf.Cos(angle) * outerR, Mathf.Sin(angle) * outerR);
            }

            if (_svCursorRect != null)
            {
                // Saturation maps to x and value to y across plus or minus half. So s = 0.5 and v
                // = 1 put the cursor at the top center of the square.
                var half = SvSquareHalfNorm * w;
                var cx = Mathf.Lerp(-half, half, _saturation);
                var cy = Mathf.Lerp(-half, half, _value);
                _svCursorRect.anchoredPosition = new Vector2(cx, cy);
            }
        }

        UpdateSwatchSelectionHighlights();
        _syncingColorUi = false;
    }

    private void UpdateSwatchSelectionHighlights()
    {
        // Only as many presets as both arrays hold are checked. More than one ring can light up if
        // presets or history entries share the brush's RGB.
        for (var i = 0; i < _presetRingImages.Length && i < PresetPalette.Length; i++)
        {
            if (_presetRingImages[i] == null)
            {
                continue;
            }

            var sel = SameRgb(PresetPalette[i], _brushColor);
            _presetRingImages[i].color = sel ? PaintTheme.TealPrimary : PaintTheme.SubSurfaceBorder;
        }

        for (var i = 0; i < _historyRingImages.Length; i++)
        {
            if (_historyRingImages[i] == null)
            {
                continue;
            }

            // Rings beyond the recorded history count are always shown unselected.
            var sel = i < _colorHistory.Count && SameRgb(_colorHistory[i], _brushColor);
            _historyRingImages[i].color = sel ? PaintTheme.TealPrimary : PaintTheme.SubSurfaceBorder;
        }
    }

    /// <summary>
    /// Returns true, with pressure and eraser state, only for pen input. Otherwise pressure
    /// defaults to 1 and eraser to false. The cases are checked in order: an event from a Pen
    /// device, then an explicit Mouse event (false, so a pen idling nearby can't take over mouse
    /// input), then, for events without device data, Pen.current while its tip or eraser is
    /// pressed.
    /// </summary>
    private static bool TryReadStylusInput(PointerEventData e, out float pressure01, out bool isStylusEraser)
    {
        pressure01 = 1f;
        isStylusEraser = false;
        if (e is ExtendedPointerEventData ex && ex.device is Pen p)
        {
            isStylusEraser = p.eraser != null && p.eraser.isPressed;
            // When the pen has no pressure control, the pressure carried by the event is used
            // instead.
            var pr = p.pressure != null ? p.pressure.ReadValue() : e.pressure;
            pressure01 = Mathf.Clamp01(pr);
            return true;
        }

        if (e is ExtendedPointerEventData exMouse && exMouse.device is Mouse)
        {
            return false;
        }

        var peniCurrent = Pen.current;
        if (peniCurrent != null && (peniCurrent.tip.isPressed || (peniCurrent.eraser != null && peniCurrent.eraser.isPressed)))
        {
            isStylusEraser = peniCurrent.eraser != null && peniCurrent.eraser.isPressed;
            pressure01 = Mathf.Clamp01(peniCurrent.pressure.ReadValue());
            return true;
        }

        return false;
    }

    private void OnViewportPointerMove(PointerEventData e)
    {
        if (!_loaded || _saving || (_confirmOverlay != null && _confirmOverlay.activeSelf))
        {
            _brushCursorRect.gameObject.SetActive(false);
            return;
        }

        var stylusEvent = TryReadStylusInput(e, out var evPressure, out var isStylusEraser);
        // The size ring shows only for painting tools, or while the pen's eraser end is in use,
        // and only when the pointer is inside the preview rect.
        if ((_currentTool == PaintTool.Brush ||
             _currentTool == PaintTool.Eraser ||
             _currentTool == PaintTool.Blur ||
             _currentTool == PaintTool.Smudge ||
             _strokeUsingStylusEraser || isStylusEraser) &&
            TryScreenPointToViewport(e.position, out var localPt, out _))
        {
            _brushCursorRect.anchoredPosition = localPt;
            // Pressure shrinks the ring only during a stroke with pen input and size pressure on.
            // Pressure 0 gives a scale of 0.15, and 0.5 gives 0.575.
            var pressureScale = _strokeActive && stylusEvent && _pressureAffectsSize
                ? Mathf.Lerp(0.15f, 1f, evPressure)
                : 1f;
            // The diameter is never below 6. For example, radius 10 at pressure 0 gives 2 × 10 ×
            // 0.15 = 3, which is raised to 6.
            var d = Mathf.Max(6f, _brushRadiusUiPx * pressureScale * 2f);
            _brushCursorRect.sizeDelta = new Vector2(d, d);
            var isEraserForCursor = _currentTool == PaintTool.Eraser || _strokeUsingStylusEraser || isStylusEraser;
            var isSoftForCursor = !isEraserForCursor && (_currentTool == PaintTool.Blur || _currentTool == PaintTool.Smudge);
            // Eraser takes priority for the tint (a reddish ring). Blur and Smudge get a mint
            // ring, and everything else gets white.
            _brushCursorImage.color = isEraserForCursor
                ? new Color(1f, 0.72f, 0.7f, 0.95f)
                : isSoftForCursor
                    ? new Color(0.76f, 0.98f, 0.94f, 0.95f)
                    : Color.white;
            _brushCursorRect.gameObject.SetActive(true);
        }
        else
        {
            _brushCursorRect.gameObject.SetActive(false);
        }
    }

    private void OnViewportPointerExit()
    {
        if (_brushCursorRect != null)
        {
            _brushCursorRect.gameObject.SetActive(false);
        }
    }

    private void OnViewportPointerDown(PointerEventData e)
    {
        if (!_loaded || _saving || (_confirmOverlay != null && _confirmOverlay.activeSelf))
        {
            return;
        }

        // Only the left button starts tool actions; right and middle drags are handled in
        // OnViewportDrag as camera moves.
        if (e.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        var spaceHeldForOrbit = Keyboard.current != null && Keyboard.current.spaceKey.isPressed;
        // With the orbit tool, or with Space held, a left press does nothing here, so the drag
        // handler can rotate or pan.
        if (_currentTool == PaintTool.OrbitPan || spaceHeldForOrbit)
        {
            return;
        }

        TryReadStylusInput(e, out _, out var isStylusEraserDown);
        // The pen's eraser end starts an erase stroke whichever tool is selected.
        if (isStylusEraserDown)
        {
            BeginPaintStroke(usingStylusEraser: true);
            ApplyPaintAtPointerEvent(e, isFirstPoint: true);
            return;
        }

        bool altHeld = Keyboard.current != null &&
                       (Keyboard.current.leftAltKey.isPressed || Keyboard.current.rightAltKey.isPressed);
        var isSoftBrushTool = _currentTool == PaintTool.Brush ||
                              _currentTool == PaintTool.Blur ||
                              _currentTool == PaintTool.Smudge;

        // Alt+左クリック、またはスポイトツール＝スポイト
        if (_currentTool == PaintTool.Eyedropper || (isSoftBrushTool && altHeld))
        {
            TrySampleColorAtScreenPoint(e.position);
            return;
        }

        if (_currentTool == PaintTool.Brush ||
            _currentTool == PaintTool.Eraser ||
            _currentTool == PaintTool.Blur ||
            _currentTool == PaintTool.Smudge)
        {
            BeginPaintStroke();
            ApplyPaintAtPointerEvent(e, isFirstPoint: true);
        }
    }

    private void OnViewportDrag(PointerEventData e)
    {
        if (!_loaded || _saving || (_confirmOverlay != null && _confirmOverlay.activeSelf))
        {
            return;
        }

        // The cursor ring follows the pointer during drags too, and gets the pressure size from
        // there.
        OnViewportPointerMove(e);

        bool shiftHeld = Keyboard.current != null &&
                         (Keyboard.current.leftShiftKey.isPressed || Keyboard.current.rightShiftKey.isPressed);
        bool spaceHeld = Keyboard.current != null && Keyboard.current.spaceKey.isPressed;

        // Pan is checked before rotate, so a Shift+right drag pans instead of rotating, and a
        // Space+left drag pans instead of painting.
        bool isPanGesture = e.button == PointerEventData.InputButton.Middle
                            || (e.button == PointerEventData.InputButton.Right && shiftHeld)
                            || (e.button == PointerEventData.InputButton.Left && spaceHeld)
                            || (e.button == PointerEventData.InputButton.Left
                                && _currentTool == PaintTool.OrbitPan
                                && shiftHeld);
        if (isPanGesture)
        {
            // Pan speed scales with the orthographic size, so a drag moves a similar share of the
            // view at any zoom. For example, size 5 moves 0.011 units per pixel, and the scene
            // moves opposite to the drag.
            var panScale = _previewCamera.orthographicSize * 0.0022f;
            _pan += (-_previewCamera.transform.right * e.delta.x
                     - _previewCamera.transform.up * e.delta.y) * panScale;
            return;
        }

        bool isRotateGesture = e.button == PointerEventData.InputButton.Right
                               || (e.button == PointerEventData.InputButton.Left
                                   && _currentTool == PaintTool.OrbitPan);
        if (isRotateGesture)
        {
            // Yaw turns 0.36 degrees per pixel and wraps, so a 1000-pixel drag is one full turn.
            // Pitch is clamped to ±85 degrees, so the camera can't reach straight up or down.
            _yaw = Mathf.Repeat(_yaw + e.delta.x * 0.36f, 360f);
            _pitch = Mathf.Clamp(_pitch + e.delta.y * 0.26f, -85f, 85f);
            return;
        }

        // A paint point is added only when a stroke was started in pointer down, so a left drag
        // that began as sampling or panning never paints.
        if (e.button == PointerEventData.InputButton.Left && _strokeActive)
        {
            ApplyPaintAtPointerEvent(e, isFirstPoint: false);
        }
    }

    private void OnViewportPointerUp(PointerEventData e)
    {
        // This doesn't check _loaded or _saving, so an active stroke ends on release even if those
        // states changed mid-drag.
        if (e.button == PointerEventData.InputButton.Left && _strokeActive)
        {
            EndPaintStroke();
        }
    }

    /// <summary>
    /// The null camera maps the point in screen space onto the preview rect. The local point is
    /// then normalized, so with xMin = -100, width 200 and x = 50, u = 0.75. Degenerate rects, and
    /// points outside 0..1, fail.
    /// </summary>
    private bool TryScreenPointToViewport(Vector2 screenPos, out Vector2 localPt, out Ray ray)
    {
        ray = default;
        if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(_previewSurface, screenPos, null, out localPt))
        {
            return false;
        }

        Rect r = _previewSurface.rect;
        if (r.width <= 1f || r.height <= 1f)
        {
            return false;
        }

        float u = (localPt.x - r.xMin) / r.width;
        float v = (localPt.y - r.yMin) / r.height;
        if (u < 0f || u > 1f || v < 0f || v > 1f)
        {
            return false;
        }

        ray = _previewCamera.ViewportPointToRay(new Vector3(u, v, 0f));
        return true;
    }

    /// <summary>
    /// Casts up to 200 units against layer 31 only, ignoring triggers. Backface hits are turned on
    /// for this call, and the global setting is restored in finally even if the raycast throws.
    /// </summary>
    private bool TryRaycastPaintSurface(Ray ray,
                                        out RaycastHit hit,
                                        out PaintColliderSurface surface,
                                        out bool hitBackface)
    {
        hit = default;
        surface = null;
        hitBackface = false;
        var prevQueriesBackfaces = Physics.queriesHitBackfaces;
        bool any;
        try
        {
            // Backface 側ポリゴンも拾いたいので、専用レイヤーの Raycast は向き無視で当てる。
            Physics.queriesHitBackfaces = true;
            any = Physics.Raycast(ray, out hit, 200f, 1 << 31, QueryTriggerInteraction.Ignore);
        }
        finally
        {
            Physics.queriesHitBackfaces = prevQueriesBackfaces;
        }

        if (!any)
        {
            return false;
        }

        surface = hit.collider != null ? hit.collider.GetComponent<PaintColliderSurface>() : null;
        // A hit only counts if its collider carries a PaintColliderSurface that has a slot.
        if (surface?.Slot == null)
        {
            return false;
        }

        // 法線並びで表裏を取るより「入力とカメラの向きの負」のほうが、眉・口・肌の斜面・射影の都合とよく一致する。
        // カメラ前向きに対し、見えている面への入射ベクトルは逆向き → 法線は概ね +そのベクトル側。
        if (hit.triangleIndex >= 0 && hit.triangleIndex < surface.SpatialTriangleCount)
        {
            // The hit triangle's index is offset by the surface's start index into the shared
            // triangle array. If either bounds check fails, or the stored normal is near zero,
            // hitBackface stays false.
            var triIdx = surface.SpatialTriangleStartIndex + hit.triangleIndex;
            if (triIdx >= 0 && triIdx < _spatialTriangles.Length)
            {
                var uvN = _spatialTriangles[triIdx].GeometricNormal;
                if (uvN.sqrMagnitude > 0.0001f)
                {
                    hitBackface = Vector3.Dot(uvN, -ray.direction) < 0f;
                }
            }
        }

        return true;
    }

    private void TrySampleColorAtScreenPoint(Vector2 screenPos)
    {
        if (!TryScreenPointToViewport(screenPos, out _, out var ray))
        {
            return;
        }

        if (!TryRaycastPaintSurface(ray, out var hit, out var surface, out _))
        {
            return;
        }

        if (surface?.Slot?.LiveTexture == null)
        {
            return;
        }

        var slot = surface.Slot;
        // The texture coordinate goes through the surface's UV scale, offset and wrap before it is
        // turned into a texel.
        var uv = TransformUv(hit.textureCoord, surface.UvScale, surface.UvOffset, surface.WrapMode);

        // Finds the nearest texel center. For example, u = 0.26 on a width of 512 gives 133.12 -
        // 0.5 = 132.62, which rounds to column 133. The result is clamped to the texture edges.
        int cx = Mathf.Clamp(Mathf.RoundToInt(uv.x * slot.Width - 0.5f), 0, slot.Width - 1);
        int cy = Mathf.Clamp(Mathf.RoundToInt(uv.y * slot.Height - 0.5f), 0, slot.Height - 1);
        // The raw data is read as one Color32 per texel, row after row of Width entries, so this
        // expects a 4-byte-per-pixel texture format.
        var raw = slot.LiveTexture.GetRawTextureData<Color32>();
        var c = raw[cy * slot.Width + cx];
        SetBrushColorFromColor32(c, recordPrevious: true);
        RecordColorIntoHistory(c);
        SelectTool(PaintTool.Brush);
        _noticeText.text = RM_Loc.T("スポイトで色を取得しました（#{0}）。そのままブラシで塗れます。", $"{c.r:X2}{c.g:X2}{c.b:X2}");
    }

    /// <summary>
    /// Reflects the point across the plane x = _symmetryCenterX. For example, with center 0.1, x =
    /// 0.3 maps to -0.1.
    /// </summary>
    private Vector3 MirrorPointX(Vector3 worldPoint)
    {
        return new Vector3(2f * _symmetryCenterX - worldPoint.x, worldPoint.y, worldPoint.z);
    }

    // 面の対称コピー時に、向き（主に法線）ベクトルは X を反転させる（点と違って並進は効かない）。
    private static Vector3 MirrorDirectionX(Vector3 worldDir)
    {
        return new Vector3(-worldDir.x, worldDir.y, worldDir.z);
    }

    private void BeginPaintStroke(bool usingStylusEraser = false)
    {
        // Clears all per-stroke continuity, so the first point of the new stroke isn't joined to
        // the last point of the previous one.
        _strokeActive = true;
        _strokeUsingStylusEraser = usingStylusEraser;
        _hasPrevPointerScreenPos = false;
        _hasPrevStrokeHit = false;
        _prevStrokeHitBackface = false;
        // The primary and mirrored strokes each carry their own smudge state, so both are reset.
        _primarySmudgeCarry.Reset();
        _mirrorSmudgeCarry.Reset();
        // Every editable slot's stroke weights and before-tiles are cleared, so each stroke starts
        // tracking from empty.
        foreach (var slot in _editableSlots)
        {
            slot.ActiveStrokeWeights.Clear();
            slot.ActiveStrokeBeforeTiles.Clear();
        }
    }
}
