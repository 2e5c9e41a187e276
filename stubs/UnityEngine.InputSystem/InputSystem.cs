// Stand-in for the Input System package (com.unity.inputsystem): the keyboard and mouse read the keys and the button that
// the legacy Input stand-in holds (the console's `key` and `click`), so `key LeftControl+V` presses Ctrl+V for both; no
// pen is attached.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// Each button and key control answers from the legacy Input class through the delegates it was
    /// given.
    /// </summary>
    public class InputDevice { }

    public class Keyboard : InputDevice
    {
        /// <summary>
        /// This is never null here, unlike the Input System, where Keyboard.current stays null
        /// until a keyboard device has been added.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();

        public KeyControl leftCtrlKey { get; } = new KeyControl(KeyCode.LeftControl);
        public KeyControl rightCtrlKey { get; } = new KeyControl(KeyCode.RightControl);
        public KeyControl leftShiftKey { get; } = new KeyControl(KeyCode.LeftShift);
        public KeyControl rightShiftKey { get; } = new KeyControl(KeyCode.RightShift);
        public KeyControl leftAltKey { get; } = new KeyControl(KeyCode.LeftAlt);
        public KeyControl rightAltKey { get; } = new KeyControl(KeyCode.RightAlt);
        public KeyControl leftCommandKey { get; } = new KeyControl(KeyCode.LeftCommand);
        public KeyControl rightCommandKey { get; } = new KeyControl(KeyCode.RightCommand);
        public KeyControl vKey { get; } = new KeyControl(KeyCode.V);
        public KeyControl insertKey { get; } = new KeyControl(KeyCode.Insert);
        public KeyControl escapeKey { get; } = new KeyControl(KeyCode.Escape);
        public KeyControl spaceKey { get; } = new KeyControl(KeyCode.Space);
        public KeyControl leftBracketKey { get; } = new KeyControl(KeyCode.LeftBracket);
        public KeyControl rightBracketKey { get; } = new KeyControl(KeyCode.RightBracket);
        public KeyControl bKey { get; } = new KeyControl(KeyCode.B);
        public KeyControl dKey { get; } = new KeyControl(KeyCode.D);
        public KeyControl eKey { get; } = new KeyControl(KeyCode.E);
        public KeyControl fKey { get; } = new KeyControl(KeyCode.F);
        public KeyControl hKey { get; } = new KeyControl(KeyCode.H);
        public KeyControl iKey { get; } = new KeyControl(KeyCode.I);
        public KeyControl mKey { get; } = new KeyControl(KeyCode.M);
        public KeyControl sKey { get; } = new KeyControl(KeyCode.S);
        public KeyControl xKey { get; } = new KeyControl(KeyCode.X);
        public KeyControl yKey { get; } = new KeyControl(KeyCode.Y);
        public KeyControl zKey { get; } = new KeyControl(KeyCode.Z);
    }

    public class Mouse : InputDevice
    {
        public static Mouse current { get; } = new Mouse();

        /// <summary>Pressed in the frame the console clicks a world object.</summary>
        public ButtonControl leftButton { get; } = new ButtonControl(() => Input.GetMouseButtonDown(0), () => Input.GetMouseButtonDown(0));
        public Vector2Control position { get; } = new Vector2Control(() => Input.mousePosition);
    }

    /// <summary>A pen tablet: none is attached, so <see cref="current"/> is null.</summary>
    public class Pen : InputDevice
    {
        public static Pen current => null;

        public ButtonControl tip { get; }
        public ButtonControl eraser { get; }
        public AxisControl pressure { get; }
    }
}

namespace UnityEngine.InputSystem.UI
{
    /// <summary>A pointer event with the device it came from.</summary>
    public class ExtendedPointerEventData : EventSystems.PointerEventData
    {
        public ExtendedPointerEventData(EventSystems.EventSystem eventSystem) : base(eventSystem) { }

        public InputDevice device { get; set; }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl
    {
        private readonly Func<bool> held;
        private readonly Func<bool> down;

        internal ButtonControl(Func<bool> held, Func<bool> down)
        {
            this.held = held;
            this.down = down;
        }

        /// <summary>
        /// For the mouse's left button this is true only in the frame of the press, since both of
        /// its delegates call GetMouseButtonDown; in the Input System, isPressed stays true while
        /// the button is held.
        /// </summary>
        public bool isPressed => held();
        public bool wasPressedThisFrame => down();
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(KeyCode key) : base(() => Input.GetKey(key), () => Input.GetKeyDown(key)) { }
    }

    public class AxisControl
    {
        public float ReadValue() => 0f;
    }

    public class Vector2Control
    {
        private readonly Func<Vector2> read;

        internal Vector2Control(Func<Vector2> read) => this.read = read;

        public Vector2 ReadValue() => read();
    }
}
