// Stand-in for the Input System package (com.unity.inputsystem): the keyboard and mouse read the keys and the button that
// the legacy Input stand-in holds (the console's `key` and `click`), so `key LeftControl+V` presses Ctrl+V for both.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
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
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        /// <summary>Pressed in the frame the console clicks a world object.</summary>
        public ButtonControl leftButton { get; } = new ButtonControl(() => Input.GetMouseButtonDown(0), () => Input.GetMouseButtonDown(0));
        public Vector2Control position { get; } = new Vector2Control(() => Input.mousePosition);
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

        public bool isPressed => held();
        public bool wasPressedThisFrame => down();
    }

    public class KeyControl : ButtonControl
    {
        internal KeyControl(KeyCode key) : base(() => Input.GetKey(key), () => Input.GetKeyDown(key)) { }
    }

    public class Vector2Control
    {
        private readonly Func<Vector2> read;

        internal Vector2Control(Func<Vector2> read) => this.read = read;

        public Vector2 ReadValue() => read();
    }
}
