/*
 * Builds a webcam-capture control panel at runtime and keeps it in step with an
 * RM_WebcamMotionCapture. The panel holds a device dropdown, start/stop and rescan buttons, a
 * status line and a skeleton preview. Create must be used to build it, because it assigns the
 * capture and every UI reference that Update and the button handlers read. Update then polls the
 * capture each frame to refresh labels, enabled states and the skeleton. _deviceNames matches the
 * dropdown options only when cameras exist; with none, the dropdown shows a single placeholder
 * while the list stays empty, and that empty list is what disables the dropdown and the start
 * button.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class RM_WebcamMotionPanel : MonoBehaviour
{
    private RM_WebcamMotionCapture _capture;
    private TMP_Dropdown _devices;
    private Button _toggle;
    private Button _refresh;
    private TMP_Text _toggleText;
    private TMP_Text _status;
    private TMP_Text _title;
    private TMP_Text _privacy;
    private TMP_Text _refreshText;
    private RM_WebcamSkeletonGraphic _skeleton;

    public static RM_WebcamMotionPanel Create(Canvas canvas, RM_WebcamMotionCapture capture)
    {
        // Borrows the sprite of an existing "StreamingStatusPanel" image so the panel can share
        // its sliced frame; if that child is missing, the sprite stays null and the panel is a
        // plain tinted rectangle.
        var style = canvas.transform.Find("StreamingStatusPanel")?.GetComponent<Image>();
        var sliced = style != null ? style.sprite : null;

        var go = new GameObject(
            "WebcamMotionPanel",
            typeof(RectTransform), typeof(Image), typeof(RM_WebcamMotionPanel));
        go.transform.SetParent(canvas.transform, false);
        var panel = go.GetComponent<RM_WebcamMotionPanel>();
        panel._capture = capture;

        var rect = (RectTransform)go.transform;
        // Anchor and pivot both sit at the canvas's top-right corner, so the anchored position
        // (-28, -80) puts the panel's corner 28 units left of and 80 units below that corner.
        rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
        rect.anchoredPosition = new Vector2(-28, -80);
        rect.sizeDelta = new Vector2(320, 396);
        var image = go.GetComponent<Image>();
        image.sprite = sliced;
        image.type = Image.Type.Sliced;
        image.color = new Color32(24, 45, 48, 248);

        // Searches inactive children as well, so a hidden label can still supply the font; the TMP
        // default font is used only when the canvas has no text at all.
        var seedText = canvas.GetComponentInChildren<TMP_Text>(true);
        var font = seedText != null ? seedText.font : TMP_Settings.defaultFontAsset;
        panel._title = Text(rect, "Title", font, 18,
            new Rect(16, 12, 288, 28));
        panel._title.fontStyle = FontStyles.Bold;
        panel._privacy = Text(
            rect, "Privacy", font, 12,
            new Rect(16, 42, 288, 32));
        panel._privacy.color = new Color32(190, 219, 217, 255);
        var dropdown = TMP_DefaultControls.CreateDropdown(default);
        dropdown.name = "CameraDevices";
        dropdown.transform.SetParent(rect, false);
        Place((RectTransform)dropdown.transform, new Rect(16, 80, 288, 34));
        panel._devices = dropdown.GetComponent<TMP_Dropdown>();
        foreach (var text in dropdown.GetComponentsInChildren<TMP_Text>(true))
        {
            text.font = font;
            text.fontSize = 14;
            text.color = new Color32(25, 50, 53, 255);
        }
        panel._devices.captionText.overflowMode = TextOverflowModes.Ellipsis;
        panel._devices.captionText.textWrappingMode = TextWrappingModes.NoWrap;
        // The stock arrow is hidden and replaced by a text caret at x 264 to 284, leaving 4 units
        // of the 288-wide dropdown free on the right.
        var defaultArrow = dropdown.transform.Find("Arrow");
        if (defaultArrow != null) defaultArrow.gameObject.SetActive(false);
        var caret = Text(
            dropdown.transform, "ArrowLabel", font, 12,
            new Rect(264, 0, 20, 34));
        caret.text = "▼";
        caret.color = new Color32(25, 50, 53, 255);
        panel._toggle = Button(rect, "ToggleCapture", font, new Rect(16, 122, 180, 36), out panel._toggleText);
        panel._refresh = Button(rect, "RefreshCameras", font, new Rect(204, 122, 100, 36), out panel._refreshText);
        panel._toggle.onClick.AddListener(panel.ToggleCapture);
        panel._refresh.onClick.AddListener(panel.RefreshDevices);

        panel._status = Text(
            rect, "TrackingStatus", font, 13,
            new Rect(16, 166, 288, 38));

        var frame = new GameObject(
            "SkeletonBackground",
            typeof(RectTransform), typeof(Image));
        frame.transform.SetParent(rect, false);
        Place((RectTransform)frame.transform, new Rect(16, 214, 288, 166));
        frame.GetComponent<Image>().color = new Color32(11, 26, 30, 255);
        var graphic = new GameObject(
            "Skeleton",
            typeof(RectTransform), typeof(CanvasRenderer), typeof(RM_WebcamSkeletonGraphic));
        graphic.transform.SetParent(frame.transform, false);
        var graphicRect = (RectTransform)graphic.transform;
        graphicRect.anchorMin = Vector2.zero;
        graphicRect.anchorMax = Vector2.one;
        graphicRect.offsetMax = graphicRect.offsetMin = Vector2.zero;
        panel._skeleton = graphic.GetComponent<RM_WebcamSkeletonGraphic>();
        panel._skeleton.color = new Color32(109, 231, 197, 255);
        panel._skeleton.raycastTarget = false;

        // Fills the dropdown before the panel is returned, so Update's device-count checks work
        // from the first frame.
        panel.RefreshDevices();
        return panel;
    }

    private void Update()
    {
        if (_capture == null) return;
        _title.text = RM_Loc.T("カメラで身体を動かす");
        _privacy.text = RM_Loc.T(
            "映像は表示・保存・送信しません。\n骨格表示は「UIを隠す」で消せます。"
        );
        _refreshText.text = RM_Loc.T("再検索");
        // The stopping label takes priority, so a capture that is still running but winding down
        // shows the stop-in-progress text.
        _toggleText.text = RM_Loc.T(
            _capture.IsStopping ? "停止処理中" :
            _capture.IsRunning || _capture.IsStarting ? "停止" : "開始"
        );
        _status.text = _capture.Status;
        // While running or starting, the button stays clickable so the user can stop; starting
        // needs CanStart and at least one real device.
        _toggle.interactable = _capture.IsRunning || _capture.IsStarting ||
            (_capture.CanStart && _deviceNames.Count > 0);
        bool capturing = _capture.IsRunning || _capture.IsStarting || _capture.IsStopping;
        _devices.interactable = !capturing && _deviceNames.Count > 0;
        _refresh.interactable = !capturing;
        var pose = _capture.CurrentPose;
        // Only a pose that passes IsFresh (less than 0.5 s old) is drawn; otherwise null is passed
        // so SetPose receives no pose.
        _skeleton.SetPose(pose != null
            && pose.IsFresh(Time.realtimeSinceStartupAsDouble) ? pose : null);
    }

    private void OnDisable()
    {
        // Closes an open dropdown list so it does not stay on screen after the panel is disabled.
        if (_devices != null) _devices.Hide();
    }

    private void ToggleCapture()
    {
        if (_capture.IsRunning || _capture.IsStarting)
        {
            _capture.StopCapture();
            return;
        }
        // With no cameras, the placeholder entry still leaves the value at 0 while _deviceNames is
        // empty, so this guard stops an out-of-range start.
        if (_devices.value < 0 || _devices.value >= _deviceNames.Count) return;
        _capture.StartCapture(_deviceNames[_devices.value]);
    }

    private void RefreshDevices()
    {
        // Keeps the selected camera across a rescan by name. For example, with [A, B] and B
        // selected, a rescan giving [B, C] finds B at index 0; if B is gone, or nothing was
        // selected, IndexOf returns -1 and Max clamps it to the first entry.
        string selectedDevice = _devices.value < _deviceNames.Count
            ? _deviceNames[_devices.value]
            : null;
        _deviceNames.Clear();
        foreach (var device in WebCamTexture.devices) _deviceNames.Add(device.name);
        _devices.ClearOptions();
        _devices.AddOptions(_deviceNames.Count > 0
            ? _deviceNames
            : new List<string> { RM_Loc.T("カメラが見つかりません") });
        // Changing the value without notification keeps the rescan from firing onValueChanged
        // listeners.
        _devices.SetValueWithoutNotify(Mathf.Max(0, _deviceNames.IndexOf(selectedDevice)));
        _devices.RefreshShownValue();
    }

    private static TMP_Text Text(
        Transform parent, string name, TMP_FontAsset font, float size, Rect position)
    {
        var go = new GameObject(
            name, typeof(RectTransform), typeof(TextMeshProUGUI));
        go.transform.SetParent(parent, false);
        var text = go.GetComponent<TextMeshProUGUI>();
        text.font = font;
        text.fontSize = size;
        text.color = Color.white;
        text.raycastTarget = false;
        text.alignment = TextAlignmentOptions.CaplineLeft;
        Place(text.rectTransform, position);
        return text;
    }

    private static Button Button(
        Transform parent, string name, TMP_FontAsset font, Rect position, out TMP_Text label)
    {
        var go = new GameObject(
            name, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        Place((RectTransform)go.transform, position);
        go.GetComponent<Image>().color = new Color32(57, 110, 102, 255);
        label = Text(
            go.transform, "Label", font, 15,
            new Rect(4, 0, position.width - 8, position.height));
        label.alignment = TextAlignmentOptions.Center;
        return go.GetComponent<Button>();
    }

    /// <summary>
    /// Reads a Rect as a top-left layout box with y measured downwards, so Rect(16, 80, 288, 34)
    /// gives anchoredPosition (16, -80) and size 288 by 34 inside the parent.
    /// </summary>
    private static void Place(RectTransform rect, Rect position)
    {
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0, 1);
        rect.anchoredPosition = new Vector2(position.x, -position.y);
        rect.sizeDelta = position.size;
    }

    private readonly List<string> _deviceNames = new List<string>();
}
