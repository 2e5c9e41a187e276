/*
 * Adds clipboard pasting to a TMP_InputField and routes every entry point into PasteFromClipboard.
 * The entry points are a built header button, a one-item right-click menu, Ctrl/Cmd+V or
 * Shift+Insert detected in LateUpdate, and the IMGUI Paste command in OnGUI. PasteFromClipboard
 * cleans the clipboard text, applies the field's validation, replaces the live or snapshotted
 * selection, trims the insert to characterLimit, and re-applies the caret over the next two
 * frames. Frame stamps stop a second paste in a frame where one already ran or the field's text
 * already changed. The selection is tracked each LateUpdate and snapshotted on right click or
 * button pointer-down, and one static context menu is shared by all instances.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// TMP_InputField に対する統合的な貼り付け支援。
/// - クリップボード文字列を取得し、直前のキャレット位置（TMP input 内部の
///   stringPosition / selectionStringAnchor / selectionStringFocus の組合せ）へ挿入
/// - 改行、タブ、制御文字を正規化し、文字数上限（characterLimit）へ安全に丸める
/// - Unity 既定の Cmd/Ctrl+V と競合しないよう二重動作を抑止
/// - 右クリックでミニマル「貼り付け」メニューを表示
/// - ヘッダー右肩の貼り付けボタンを生成
/// </summary>
[DisallowMultipleComponent]
public sealed class RM_TmpInputPasteHelper : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// Used to find a button built by an earlier call, so repeated AttachHeaderPasteButton calls
    /// reuse it instead of stacking a second one.
    /// </summary>
    private const string PasteHeaderButtonName = "PasteClipboardButton";
    private const string ContextMenuObjectName = "RM_InputPasteContextMenu";

    /// <summary>
    /// Static, so at most one context menu exists across all helpers; opening a new one destroys
    /// the previous one first.
    /// </summary>
    private static GameObject _activeContextMenuRoot;
    /// <summary>
    /// Only the owning helper checks for dismissal in LateUpdate and closes the menu from OnDisable
    /// or OnDestroy.
    /// </summary>
    private static RM_TmpInputPasteHelper _activeContextOwner;

    private TMP_InputField _inputField;
    /// <summary>
    /// Bind replaces this only with a non-null callback, so a later Attach without a callback keeps
    /// the earlier one.
    /// </summary>
    private System.Action<PasteOutcome> _onPasteOutcome;
    /// <summary>
    /// Bind can run from both Awake and Attach, and this flag keeps HandleInputValueChanged from
    /// being added twice.
    /// </summary>
    private bool _listenerBound;
    /// <summary>
    /// Frame of the last text change, stamped by onValueChanged or by PasteFromClipboard. A value
    /// of -1 means no change has been seen yet.
    /// </summary>
    private int _lastTextMutatedFrame = -1;
    /// <summary>
    /// Stamped once PasteFromClipboard gets past its early exits, so shortcut handling skips the
    /// rest of that frame.
    /// </summary>
    private int _lastPasteFrame = -1;

    /// <summary>
    /// Last selection seen while the field was focused, refreshed every LateUpdate and used when a
    /// click has already taken focus away.
    /// </summary>
    private bool _lastKnownFocused;
    private int _lastKnownAnchor;
    private int _lastKnownFocus;

    /// <summary>
    /// Snapshot taken just before a UI paste. Every PasteFromClipboard exit clears it, so it
    /// applies to one paste at most.
    /// </summary>
    private bool _hasCapturedSelection;
    private bool _capturedWasFocused;
    private int _capturedAnchor;
    private int _capturedFocus;

    /// <summary>
    /// Caret index re-applied by LateUpdate while the countdown below is positive; -1 means nothing
    /// is pending.
    /// </summary>
    private int _pendingCaretPosition = -1;
    private int _pendingCaretApplyFrames;

    public enum PasteStatus
    {
        Pasted,
        Truncated,
        EmptyClipboard,
        /// <summary>
        /// Also reported when the field is missing or not interactable, not only when it is
        /// read-only.
        /// </summary>
        ReadOnly
    }

    public readonly struct PasteOutcome
    {
        public readonly PasteStatus Status;
        /// <summary>
        /// Count of characters actually inserted after cleaning and trimming, so it can be smaller
        /// than the clipboard text.
        /// </summary>
        public readonly int InsertedLength;
        /// <summary>
        /// Copied from the field's characterLimit, where 0 means no limit; it is also 0 when there
        /// is no field.
        /// </summary>
        public readonly int CharacterLimit;

        public PasteOutcome(PasteStatus status, int insertedLength, int characterLimit)
        {
            Status = status;
            InsertedLength = insertedLength;
            CharacterLimit = characterLimit;
        }
    }

    public TMP_InputField InputField => _inputField;

    /// <summary>
    /// TMP_InputField に貼り付け機能を装填する。
    /// 既存の TMP上限・入力制約を温存したまま、外部システム貼り付け入力だけを安全に挿入する。
    /// </summary>
    public static RM_TmpInputPasteHelper Attach(TMP_InputField inputField, System.Action<PasteOutcome> onPasteOutcome = null)
    {
        // A null field gets no helper, and callers receive null.
        if (inputField == null)
        {
            return null;
        }

        // An existing helper is reused, so each field ends up with at most one, as
        // DisallowMultipleComponent also demands.
        var helper = inputField.GetComponent<RM_TmpInputPasteHelper>();
        if (helper == null)
        {
            helper = inputField.gameObject.AddComponent<RM_TmpInputPasteHelper>();
        }

        helper.Bind(inputField, onPasteOutcome);
        return helper;
    }

    /// <summary>
    /// 指定ルート配下にある全 TMP_InputField に装填する（遅延生成 UI用）。
    /// </summary>
    public static void AttachToAllInHierarchy(GameObject root, System.Action<TMP_InputField, PasteOutcome> onPasteOutcome = null)
    {
        if (root == null)
        {
            return;
        }

        // The true argument includes inactive objects, so fields in hidden panels get a helper as
        // well.
        var fields = root.GetComponentsInChildren<TMP_InputField>(true);
        for (int index = 0; index < fields.Length; index++)
        {
            // Held in a per-iteration local so each wrapping lambda reports its own field rather
            // than the last one in the loop.
            var captured = fields[index];
            if (captured == null)
            {
                continue;
            }

            Attach(captured, onPasteOutcome != null
                ? outcome => onPasteOutcome(captured, outcome)
                : (System.Action<PasteOutcome>)null);
        }
    }

    /// <summary>
    /// 入力欄ヘッダー右肩に「貼り付け」ボタン（薄いテキスト）を生成する。
    /// </summary>
    public static Button AttachHeaderPasteButton(
        TMP_InputField inputField,
        RectTransform headerRect,
        Sprite roundRectSprite = null,
        System.Action<PasteOutcome> onPasteOutcome = null)
    {
        if (inputField == null || headerRect == null)
        {
            return null;
        }

        var helper = Attach(inputField, onPasteOutcome);
        if (helper == null)
        {
            return null;
        }

        // Find checks direct children only. A same-named child without a Button does not stop a
        // new button from being built.
        var existing = headerRect.Find(PasteHeaderButtonName);
        if (existing != null)
        {
            var existingButton = existing.GetComponent<Button>();
            if (existingButton != null)
            {
                return existingButton;
            }
        }

        var headerText = headerRect.GetComponent<TMP_Text>();
        if (headerText != null)
        {
            var margin = headerText.margin;
            // The right margin is raised to at least 80 so the header text stays clear of the
            // 74-wide button. For example, 20 becomes 80 and 100 stays 100.
            if (margin.z < 80f)
            {
                headerText.margin = new Vector4(margin.x, margin.y, 80f, margin.w);
            }
        }

        var buttonObject = new GameObject(
            PasteHeaderButtonName,
            typeof(RectTransform),
            typeof(LayoutElement),
            typeof(Image),
            typeof(Button),
            typeof(PasteButtonSelectionCapture));

        buttonObject.transform.SetParent(headerRect, false);

        var layout = buttonObject.GetComponent<LayoutElement>();
        // Taken out of any layout group on the header, so the anchors below alone place the
        // button.
        layout.ignoreLayout = true;

        var rect = buttonObject.GetComponent<RectTransform>();
        // Right-middle anchors with a right-middle pivot put the button's right edge on the
        // header's right edge, centred vertically.
        rect.anchorMin = new Vector2(1f, 0.5f);
        rect.anchorMax = new Vector2(1f, 0.5f);
        rect.pivot = new Vector2(1f, 0.5f);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = new Vector2(74f, 22f);

        var background = buttonObject.GetComponent<Image>();
        background.sprite = roundRectSprite;
        // Sliced drawing needs a sprite, so Simple is used when none is given.
        background.type = roundRectSprite != null ? Image.Type.Sliced : Image.Type.Simple;
        background.color = new Color32(53, 145, 129, 36);

        var button = buttonObject.GetComponent<Button>();
        button.targetGraphic = background;

        var navigation = button.navigation;
        // With no navigation, keyboard or gamepad moves never select the button.
        navigation.mode = Navigation.Mode.None;
        button.navigation = navigation;

        var labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(RM_LocalizedText));
        labelObject.transform.SetParent(buttonObject.transform, false);

        var labelRect = labelObject.GetComponent<RectTransform>();
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(6f, 1f);
        labelRect.offsetMax = new Vector2(-6f, -1f);

        var label = labelObject.GetComponent<TextMeshProUGUI>();
        label.font = ResolveFont(inputField, headerText);
        label.fontSize = 12f;
        label.enableAutoSizing = true;
        label.fontSizeMin = 9f;
        label.fontSizeMax = 12f;
        label.color = new Color32(37, 113, 101, 255);
        label.fontStyle = FontStyles.Bold;
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        // The label ignores raycasts, so clicks on the text reach the button's background image.
        label.raycastTarget = false;
        label.text = RM_Loc.T("貼り付け");

        var localizedLabel = labelObject.GetComponent<RM_LocalizedText>();
        localizedLabel.SetSource("貼り付け");

        // 貼り付けボタン自身がクリック直前の TMP_InputField の選択状態をスナップショットする。
        buttonObject.GetComponent<PasteButtonSelectionCapture>().Owner = helper;

        button.onClick.AddListener(() =>
        {
            // Unity's null check turns false once the helper is destroyed, so a button that
            // outlives it does nothing.
            if (helper != null)
            {
                helper.PasteFromClipboard(fromExplicitUiAction: true);
            }
        });

        return button;
    }

    private void Bind(TMP_InputField inputField, System.Action<PasteOutcome> onPasteOutcome)
    {
        _inputField = inputField;
        if (onPasteOutcome != null)
        {
            // The field is always reassigned, while a null callback leaves the current one in
            // place.
            _onPasteOutcome = onPasteOutcome;
        }

        // 入力欄側では自動サイズ補正を明示的に無効化する。
        if (_inputField != null && _inputField.textComponent != null)
        {
            // Auto-sizing is turned off on the field's own text component each time Bind runs.
            _inputField.textComponent.enableAutoSizing = false;
        }

        if (_inputField != null && !_listenerBound)
        {
            _inputField.onValueChanged.AddListener(HandleInputValueChanged);
            _listenerBound = true;
        }
    }

    private void Awake()
    {
        // Covers a helper added by hand rather than through Attach; it finds the input field on
        // its own object.
        if (_inputField == null)
        {
            _inputField = GetComponent<TMP_InputField>();
        }

        if (_inputField != null)
        {
            // The current callback is passed back in, so Bind keeps it and only the listener
            // binding can change.
            Bind(_inputField, _onPasteOutcome);
        }
    }

    private void OnDestroy()
    {
        if (_inputField != null && _listenerBound)
        {
            _inputField.onValueChanged.RemoveListener(HandleInputValueChanged);
            _listenerBound = false;
        }

        // Closes the shared menu only when this helper opened it, leaving another field's menu
        // alone.
        if (ReferenceEquals(_activeContextOwner, this))
        {
            CloseContextMenu();
        }
    }

    private void OnDisable()
    {
        if (ReferenceEquals(_activeContextOwner, this))
        {
            CloseContextMenu();
        }
    }

    private void HandleInputValueChanged(string _)
    {
        // Only the frame matters here; the new text is ignored.
        _lastTextMutatedFrame = Time.frameCount;
    }

    /// <summary>
    /// Records the selection a UI paste should replace. A focused field gives its live positions;
    /// otherwise the values LateUpdate last saw are used.
    /// </summary>
    internal void CaptureCurrentSelectionSnapshot()
    {
        if (_inputField == null)
        {
            _hasCapturedSelection = false;
            return;
        }

        _hasCapturedSelection = true;
        if (_inputField.isFocused)
        {
            _capturedWasFocused = true;
            _capturedAnchor = _inputField.selectionStringAnchorPosition;
            _capturedFocus = _inputField.selectionStringFocusPosition;
        }
        else
        {
            // This copies the last-known focus flag too, so a field the user really left ends up
            // appending at the end of its text.
            _capturedWasFocused = _lastKnownFocused;
            _capturedAnchor = _lastKnownAnchor;
            _capturedFocus = _lastKnownFocus;
        }
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Only right clicks open the menu; other buttons fall through to the field's normal
        // handling.
        if (eventData == null || eventData.button != PointerEventData.InputButton.Right)
        {
            return;
        }

        if (_inputField == null || !_inputField.IsInteractable() || _inputField.readOnly)
        {
            return;
        }

        // The snapshot comes before the menu is built, because clicking the menu can take focus
        // from the field.
        CaptureCurrentSelectionSnapshot();
        ShowContextMenuAt(eventData.position);
    }

    private void OnGUI()
    {
        if (_inputField == null || !_inputField.isFocused || !_inputField.IsInteractable() || _inputField.readOnly)
        {
            return;
        }

        var evt = Event.current;
        if (evt == null)
        {
            return;
        }

        // Consuming ValidateCommand marks Paste as handled, so IMGUI goes on to send the matching
        // ExecuteCommand.
        if (evt.type == EventType.ValidateCommand &&
            string.Equals(evt.commandName, "Paste", System.StringComparison.Ordinal))
        {
            evt.Use();
            return;
        }

        if (evt.type == EventType.ExecuteCommand &&
            string.Equals(evt.commandName, "Paste", System.StringComparison.Ordinal))
        {
            evt.Use();
            // Skips the paste if LateUpdate or the field already changed the text in this frame,
            // so one key press pastes once.
            if (_lastPasteFrame != Time.frameCount && _lastTextMutatedFrame != Time.frameCount)
            {
                PasteFromClipboard(fromExplicitUiAction: false);
            }
        }
    }

    /// <summary>
    /// Runs in a fixed order: pending caret, selection tracking, menu dismissal, then shortcut
    /// detection.
    /// </summary>
    private void LateUpdate()
    {
        if (_inputField == null)
        {
            return;
        }

        if (_pendingCaretPosition >= 0)
        {
            // Clamped to the current text length in case the text got shorter since the caret was
            // queued.
            int clamped = Mathf.Clamp(_pendingCaretPosition, 0, (_inputField.text ?? string.Empty).Length);
            _inputField.selectionStringAnchorPosition = clamped;
            _inputField.selectionStringFocusPosition = clamped;
            _inputField.stringPosition = clamped;
            // After two frames the pending caret is dropped and normal caret handling takes over
            // again.
            _pendingCaretApplyFrames--;
            if (_pendingCaretApplyFrames <= 0)
            {
                _pendingCaretPosition = -1;
            }
        }

        if (_inputField.isFocused)
        {
            _lastKnownFocused = true;
            _lastKnownAnchor = _inputField.selectionStringAnchorPosition;
            _lastKnownFocus = _inputField.selectionStringFocusPosition;
        }
        else if (UnityEngine.EventSystems.EventSystem.current != null &&
                 UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != null &&
                 UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject != _inputField.gameObject)
        {
            // Focus counts as lost only when another object is selected that is neither inside the
            // menu nor a paste button. A null selection leaves the flag as it was.
            bool clickingContextUI = _activeContextMenuRoot != null &&
                                     UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.transform.IsChildOf(_activeContextMenuRoot.transform);

            if (!clickingContextUI)
            {
                bool isPasteButton = UnityEngine.EventSystems.EventSystem.current.currentSelectedGameObject.GetComponent<PasteButtonSelectionCapture>() != null;
                if (!isPasteButton)
                {
                    _lastKnownFocused = false;
                }
            }
        }

        // エスケープキーまたはコンテキストメニュー外クリックで閉じる
        if (ReferenceEquals(_activeContextOwner, this) && _activeContextMenuRoot != null)
        {
            // Only the owner runs this check, so the shared menu is tested once per frame and not
            // once per helper.
            if (WasDismissContextMenuPressed())
            {
                CloseContextMenu();
            }
        }

        // Shortcut pasting needs a focused, interactable and editable field.
        if (!_inputField.isFocused || !_inputField.IsInteractable() || _inputField.readOnly)
        {
            return;
        }

        if (_lastPasteFrame == Time.frameCount)
        {
            return;
        }

        if (!WasPasteShortcutPressedThisFrame())
        {
            return;
        }

        // If the text already changed this frame, the field probably handled the key itself, so
        // pasting again would duplicate the insert.
        if (_lastTextMutatedFrame == Time.frameCount)
        {
            return;
        }

        if (!string.IsNullOrEmpty(Input.compositionString))
        {
            // IME 組成中の貼り付けは抑止する。
            return;
        }

        PasteFromClipboard(fromExplicitUiAction: false);
    }

    /// <summary>
    /// Reads the Input System keyboard first and then legacy Input. V with Ctrl or Cmd counts, and
    /// so does Insert with Shift alone; any extra modifier vetoes it, so Ctrl+Shift+V returns
    /// false.
    /// </summary>
    private static bool WasPasteShortcutPressedThisFrame()
    {
        var kb = Keyboard.current;
        if (kb != null)
        {
            bool metaDown =
                (kb.leftCommandKey != null && kb.leftCommandKey.isPressed) ||
                (kb.rightCommandKey != null && kb.rightCommandKey.isPressed);
            bool ctrlDown =
                (kb.leftCtrlKey != null && kb.leftCtrlKey.isPressed) ||
                (kb.rightCtrlKey != null && kb.rightCtrlKey.isPressed);
            bool shiftDown =
                (kb.leftShiftKey != null && kb.leftShiftKey.isPressed) ||
                (kb.rightShiftKey != null && kb.rightShiftKey.isPressed);
            bool altDown =
                (kb.leftAltKey != null && kb.leftAltKey.isPressed) ||
                (kb.rightAltKey != null && kb.rightAltKey.isPressed);

            if (kb.vKey != null && kb.vKey.wasPressedThisFrame && (metaDown || ctrlDown) && !shiftDown && !altDown)
            {
                return true;
            }

            if (kb.insertKey != null && kb.insertKey.wasPressedThisFrame && shiftDown && !metaDown && !ctrlDown && !altDown)
            {
                return true;
            }
        }

        // Reached when Keyboard.current is null or reported no shortcut. Meta keys count here
        // along with Command keys.
        bool oldMetaDown = Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand) ||
                           Input.GetKey(KeyCode.LeftMeta) || Input.GetKey(KeyCode.RightMeta);
        bool oldCtrlDown = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
        bool oldShiftDown = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        bool oldAltDown = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);

        if (Input.GetKeyDown(KeyCode.V) && (oldMetaDown || oldCtrlDown) && !oldShiftDown && !oldAltDown)
        {
            return true;
        }

        if (Input.GetKeyDown(KeyCode.Insert) && oldShiftDown && !oldMetaDown && !oldCtrlDown && !oldAltDown)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Escape always dismisses. A left press dismisses only outside the menu rectangle, so a press
    /// on the menu's own button can still reach onClick.
    /// </summary>
    private static bool WasDismissContextMenuPressed()
    {
        var kb = Keyboard.current;
        if (kb != null && kb.escapeKey != null && kb.escapeKey.wasPressedThisFrame)
        {
            return true;
        }

        if (Input.GetKeyDown(KeyCode.Escape))
        {
            return true;
        }

        var mouse = Mouse.current;
        if ((mouse != null && mouse.leftButton.wasPressedThisFrame) || Input.GetMouseButtonDown(0))
        {
            if (_activeContextMenuRoot != null)
            {
                var rect = _activeContextMenuRoot.GetComponent<RectTransform>();
                var screenPos = mouse != null ? mouse.position.ReadValue() : (Vector2)Input.mousePosition;
                var canvas = _activeContextMenuRoot.GetComponentInParent<Canvas>();
                // Overlay canvases need a null camera for the screen-point test; other modes use
                // the canvas's world camera.
                var cam = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                if (rect != null && !RectTransformUtility.RectangleContainsScreenPoint(rect, screenPos, cam))
                {
                    return true;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// クリップボード文字列を取得し、キャレット位置に挿入する。
    /// システムレベルの Cmd/Ctrl+V、または UI の「貼り付け」メニュー/ボタンから呼び出す。
    /// </summary>
    public bool PasteFromClipboard(bool fromExplicitUiAction)
    {
        // Any open menu is closed first, whichever route started the paste.
        CloseContextMenu();

        // Each early exit clears the snapshot. Failure outcomes go to the callback only for
        // UI-triggered pastes, so a failed shortcut paste reports nothing.
        if (_inputField == null || !_inputField.IsInteractable() || _inputField.readOnly)
        {
            _hasCapturedSelection = false;
            if (fromExplicitUiAction)
            {
                _onPasteOutcome?.Invoke(new PasteOutcome(PasteStatus.ReadOnly, 0, _inputField != null ? _inputField.characterLimit : 0));
            }
            return false;
        }

        var rawClipboard = GUIUtility.systemCopyBuffer;
        if (string.IsNullOrEmpty(rawClipboard))
        {
            _hasCapturedSelection = false;
            if (fromExplicitUiAction)
            {
                _onPasteOutcome?.Invoke(new PasteOutcome(PasteStatus.EmptyClipboard, 0, _inputField.characterLimit));
            }
            return false;
        }

        // Cleaning and validation can remove every character, and that case is reported as
        // EmptyClipboard too.
        var sanitized = SanitizeClipboardText(rawClipboard, _inputField);
        if (string.IsNullOrEmpty(sanitized))
        {
            _hasCapturedSelection = false;
            if (fromExplicitUiAction)
            {
                _onPasteOutcome?.Invoke(new PasteOutcome(PasteStatus.EmptyClipboard, 0, _inputField.characterLimit));
            }
            return false;
        }

        var before = _inputField.text ?? string.Empty;
        int start;
        int end;

        // The selection comes from the live field first, then a snapshot taken while focused.
        // Otherwise the text is appended at the end.
        if (_inputField.isFocused)
        {
            int rawAnchor = Mathf.Clamp(_inputField.selectionStringAnchorPosition, 0, before.Length);
            int rawFocus = Mathf.Clamp(_inputField.selectionStringFocusPosition, 0, before.Length);
            // Anchor and focus can be in either order, so min and max turn them into a start and
            // end range.
            start = Mathf.Min(rawAnchor, rawFocus);
            end = Mathf.Max(rawAnchor, rawFocus);
        }
        else if (_hasCapturedSelection && _capturedWasFocused)
        {
            int rawAnchor = Mathf.Clamp(_capturedAnchor, 0, before.Length);
            int rawFocus = Mathf.Clamp(_capturedFocus, 0, before.Length);
            start = Mathf.Min(rawAnchor, rawFocus);
            end = Mathf.Max(rawAnchor, rawFocus);
        }
        else
        {
            start = before.Length;
            end = before.Length;
        }
        _hasCapturedSelection = false;
        // Counts the characters that remain once the selection is removed. This is what the limit
        // check measures against.
        int remainingLength = before.Length - (end - start);
        int limit = _inputField.characterLimit;
        bool truncated = false;
        var inserted = sanitized;

        if (limit > 0)
        {
            // Example: limit 10, text of 8 characters and selection 2 to 5. That leaves 5
            // characters, so only 5 may be inserted and "123456789" becomes "12345".
            int allowed = Mathf.Max(0, limit - remainingLength);
            if (inserted.Length > allowed)
            {
                truncated = true;
                int cut = allowed;
                // If the cut would end on a high surrogate, it is dropped too, so half of a
                // surrogate pair is never inserted.
                if (cut > 0 && char.IsHighSurrogate(inserted[cut - 1]))
                {
                    cut--;
                }
                inserted = cut > 0 ? inserted.Substring(0, cut) : string.Empty;
            }
        }

        _lastPasteFrame = Time.frameCount;

        // When nothing fits, the text is left as it is and the caret goes to the end of the
        // selection. Truncated is reported even for shortcut pastes.
        if (inserted.Length == 0 && truncated)
        {
            _inputField.ActivateInputField();
            _pendingCaretPosition = end;
            _pendingCaretApplyFrames = 2;
            _onPasteOutcome?.Invoke(new PasteOutcome(PasteStatus.Truncated, 0, limit));
            return false;
        }

        // The selected range is replaced, or the text is inserted at the caret when start equals
        // end.
        var updated = before.Substring(0, start) + inserted + before.Substring(end);
        int caretPosition = start + inserted.Length;

        _inputField.text = updated;
        // Stamped here as well so OnGUI and LateUpdate skip any further paste in this frame.
        _lastTextMutatedFrame = Time.frameCount;
        _inputField.ActivateInputField();
        _inputField.selectionStringAnchorPosition = caretPosition;
        _inputField.selectionStringFocusPosition = caretPosition;
        _inputField.stringPosition = caretPosition;
        // The last-known selection is updated at once, so a snapshot taken before the next
        // LateUpdate sees the new caret.
        _lastKnownFocused = true;
        _lastKnownAnchor = caretPosition;
        _lastKnownFocus = caretPosition;

        // The caret is re-applied for two LateUpdate passes after ActivateInputField, keeping it
        // at the end of the inserted text.
        _pendingCaretPosition = caretPosition;
        _pendingCaretApplyFrames = 2;

        _onPasteOutcome?.Invoke(new PasteOutcome(truncated ? PasteStatus.Truncated : PasteStatus.Pasted, inserted.Length, limit));
        return true;
    }

    /// <summary>
    /// CRLF and CR become LF and DEL is removed. In multi-line mode LF and tab are kept; otherwise
    /// each becomes a space. Other codes below space are dropped, so single-line "a\nb\tc\x01"
    /// becomes "a b c".
    /// </summary>
    public static string SanitizeClipboardText(string rawClipboard, bool multiLine)
    {
        if (string.IsNullOrEmpty(rawClipboard))
        {
            return string.Empty;
        }

        var raw = rawClipboard.Replace("\r\n", "\n").Replace('\r', '\n');

        var sanitized = new System.Text.StringBuilder(raw.Length);
        for (int index = 0; index < raw.Length; index++)
        {
            char ch = raw[index];
            if (ch == '\x7f')
            {
                continue;
            }

            if (ch == '\n' || ch == '\t')
            {
                if (multiLine)
                {
                    sanitized.Append(ch);
                }
                else
                {
                    sanitized.Append(' ');
                }

                continue;
            }

            if (ch < ' ')
            {
                continue;
            }

            sanitized.Append(ch);
        }

        return sanitized.ToString();
    }

    private static string SanitizeClipboardText(string rawClipboard, TMP_InputField field)
    {
        // Runs the field's validation over the cleaned text, one character at a time; a result of
        // '\0' means the character is rejected. onValidateInput, when set, takes priority over
        // characterValidation.
        var sanitized = SanitizeClipboardText(rawClipboard, field != null && field.multiLine);
        if (field == null || (field.characterValidation == TMP_InputField.CharacterValidation.None && field.onValidateInput == null))
        {
            return sanitized;
        }

        var result = new System.Text.StringBuilder(sanitized.Length);
        for (int index = 0; index < sanitized.Length; index++)
        {
            char c = sanitized[index];
            if (field.onValidateInput != null)
            {
                // The validator sees only the pasted text built so far, with its length as the
                // position, and not the field's existing text.
                c = field.onValidateInput(result.ToString(), result.Length, c);
            }
            else if (field.characterValidation == TMP_InputField.CharacterValidation.Integer)
            {
                // Accepts digits, plus '-' only as the first character kept from the paste, so
                // "-12-3" becomes "-123".
                if ((c < '0' || c > '9') && (c != '-' || result.Length != 0))
                {
                    c = '\0';
                }
            }
            else if (field.characterValidation == TMP_InputField.CharacterValidation.Decimal)
            {
                // Digits and '.' pass, and '-' passes only as the first kept character.
                if ((c < '0' || c > '9') && c != '.' && (c != '-' || result.Length != 0))
                {
                    c = '\0';
                }
            }
            else if (field.characterValidation == TMP_InputField.CharacterValidation.Alphanumeric)
            {
                // Only ASCII letters and digits pass; anything else, including non-ASCII letters,
                // is dropped.
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9')))
                {
                    c = '\0';
                }
            }
            else if (field.characterValidation == TMP_InputField.CharacterValidation.Name)
            {
                // Letters are capitalised at the start or after a space or hyphen. Space, hyphen
                // and apostrophe are kept only after a letter, so "o'neil smith" becomes "O'neil
                // Smith".
                char prev = result.Length > 0 ? result[result.Length - 1] : ' ';
                if (char.IsLetter(c))
                {
                    if (prev == ' ' || prev == '-')
                    {
                        c = char.ToUpper(c);
                    }
                }
                else if (!((c == ' ' || c == '-' || c == '\'') && char.IsLetter(prev)))
                {
                    c = '\0';
                }
            }
            else if (field.characterValidation == TMP_InputField.CharacterValidation.EmailAddress)
            {
                bool alnum = (c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9');
                // Accepts ASCII letters and digits, the listed symbols, one '@', and '.' only when
                // it is not first and does not follow another '.'.
                bool allowed = alnum ||
                               (c == '@' && result.ToString().IndexOf('@') < 0) ||
                               "!#$%&'*+-/=?^_`{|}~".IndexOf(c) >= 0 ||
                               (c == '.' && result.Length > 0 && result[result.Length - 1] != '.');
                if (!allowed)
                {
                    c = '\0';
                }
            }
            else if (field.characterValidation == TMP_InputField.CharacterValidation.CustomValidator && field.inputValidator != null)
            {
                string current = result.ToString();
                int pos = current.Length;
                // The validator may rewrite the text built so far. The result is replaced by its
                // output, and c is cleared so nothing is appended on top.
                field.inputValidator.Validate(ref current, ref pos, c);
                result.Clear().Append(current);
                c = '\0';
            }

            if (c != '\0')
            {
                result.Append(c);
            }
        }

        return result.ToString();
    }

    private void ShowContextMenuAt(Vector2 screenPosition)
    {
        // Any open menu is destroyed first. The new one goes under the root canvas so that parent
        // clipping and ordering do not hide it.
        CloseContextMenu();

        var canvas = _inputField.GetComponentInParent<Canvas>();
        if (canvas == null)
        {
            return;
        }

        canvas = canvas.rootCanvas;
        var canvasRect = canvas.GetComponent<RectTransform>();
        if (canvasRect == null)
        {
            return;
        }

        var rootObject = new GameObject(
            ContextMenuObjectName,
            typeof(RectTransform),
            typeof(Canvas),
            typeof(GraphicRaycaster),
            typeof(Image),
            typeof(Button));

        rootObject.transform.SetParent(canvasRect, false);
        rootObject.transform.SetAsLastSibling();

        var rootCanvasComponent = rootObject.GetComponent<Canvas>();
        // A nested canvas with override sorting at order 30000 draws above most UI, and its
        // GraphicRaycaster lets it take clicks.
        rootCanvasComponent.overrideSorting = true;
        rootCanvasComponent.sortingOrder = 30000;

        var rect = rootObject.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(0.5f, 0.5f);
        rect.anchorMax = new Vector2(0.5f, 0.5f);
        // The top-left pivot makes the menu open down and to the right of the click point.
        rect.pivot = new Vector2(0f, 1f);
        rect.sizeDelta = new Vector2(116f, 36f);

        var cam = canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
        if (RectTransformUtility.ScreenPointToLocalPointInRectangle(canvasRect, screenPosition, cam, out var localPoint))
        {
            var canvasBounds = canvasRect.rect;
            // The position is clamped to keep the 116 by 36 menu 6 units inside the canvas. With
            // xMax 960, x can go no higher than 960 - 116 - 6 = 838.
            float px = Mathf.Clamp(localPoint.x, canvasBounds.xMin + 6f, canvasBounds.xMax - rect.sizeDelta.x - 6f);
            float py = Mathf.Clamp(localPoint.y, canvasBounds.yMin + rect.sizeDelta.y + 6f, canvasBounds.yMax - 6f);
            rect.anchoredPosition = new Vector2(px, py);
        }

        var background = rootObject.GetComponent<Image>();
        background.color = new Color32(34, 42, 46, 248);

        bool hasClipboardText = !string.IsNullOrEmpty(GUIUtility.systemCopyBuffer);
        var button = rootObject.GetComponent<Button>();
        button.targetGraphic = background;
        // The clipboard is read only when the menu opens. If it is empty, the button is disabled
        // and the label drawn grey.
        button.interactable = hasClipboardText;

        var navigation = button.navigation;
        navigation.mode = Navigation.Mode.None;
        button.navigation = navigation;

        var labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
        labelObject.transform.SetParent(rootObject.transform, false);

        var labelRect = labelObject.GetComponent<RectTransform>();
        labelRect.anchorMin = Vector2.zero;
        labelRect.anchorMax = Vector2.one;
        labelRect.offsetMin = new Vector2(10f, 4f);
        labelRect.offsetMax = new Vector2(-10f, -4f);

        var label = labelObject.GetComponent<TextMeshProUGUI>();
        label.font = ResolveFont(_inputField, null);
        label.fontSize = 14f;
        label.enableAutoSizing = true;
        label.fontSizeMin = 10f;
        label.fontSizeMax = 14f;
        label.color = hasClipboardText ? new Color32(246, 250, 249, 255) : new Color32(140, 150, 156, 255);
        label.fontStyle = FontStyles.Bold;
        label.alignment = TextAlignmentOptions.Center;
        label.textWrappingMode = TextWrappingModes.NoWrap;
        label.raycastTarget = false;
        label.text = RM_Loc.T("貼り付け");

        button.onClick.AddListener(() =>
        {
            PasteFromClipboard(fromExplicitUiAction: true);
        });

        _activeContextMenuRoot = rootObject;
        _activeContextOwner = this;
    }

    /// <summary>
    /// Static because the menu is shared. The owner is cleared even when the root object is already
    /// gone.
    /// </summary>
    private static void CloseContextMenu()
    {
        if (_activeContextMenuRoot != null)
        {
            Destroy(_activeContextMenuRoot);
            _activeContextMenuRoot = null;
        }

        _activeContextOwner = null;
    }

    /// <summary>
    /// Uses the field's font, then the fallback text's font, then TMP's default font asset.
    /// </summary>
    private static TMP_FontAsset ResolveFont(TMP_InputField inputField, TMP_Text fallbackText)
    {
        if (inputField != null && inputField.textComponent != null && inputField.textComponent.font != null)
        {
            return inputField.textComponent.font;
        }

        if (fallbackText != null && fallbackText.font != null)
        {
            return fallbackText.font;
        }

        return TMP_Settings.defaultFontAsset;
    }

    /// <summary>
    /// 貼り付けボタンの onClick より前に、入力欄の選択状態を確定させる。
    /// </summary>
    private sealed class PasteButtonSelectionCapture : MonoBehaviour, IPointerDownHandler
    {
        public RM_TmpInputPasteHelper Owner;

        /// <summary>
        /// Pointer-down arrives before the button's onClick, which fires on release, so the
        /// snapshot is taken while the field's last selection is still recorded.
        /// </summary>
        public void OnPointerDown(PointerEventData eventData)
        {
            if (Owner != null)
            {
                Owner.CaptureCurrentSelectionSnapshot();
            }
        }
    }
}
