// Stand-in for UnityEngine.Input and KeyCode (Unity engine): keys pressed by the console's `key` command, and the left
// mouse button that its `click` on a world object presses for one frame.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Tab = 9,
        Escape = 27,
        Space = 32,
        Alpha1 = 49,
        Alpha2 = 50,
        Alpha3 = 51,
        LeftBracket = 91,
        RightBracket = 93,
        A = 97,
        B = 98,
        D = 100,
        E = 101,
        F = 102,
        G = 103,
        H = 104,
        I = 105,
        M = 109,
        S = 115,
        V = 118,
        X = 120,
        Y = 121,
        Z = 122,
        Insert = 277,
        F1 = 282,
        RightShift = 303,
        LeftShift = 304,
        RightControl = 305,
        LeftControl = 306,
        RightAlt = 307,
        LeftAlt = 308,
        RightCommand = 309,
        RightMeta = 309,
        LeftCommand = 310,
        LeftMeta = 310,
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressedThisFrame = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => pressedThisFrame.Contains(key);
        public static bool GetKey(KeyCode key) => pressedThisFrame.Contains(key);

        /// <summary>The text an input method is composing: none (the console types whole texts).</summary>
        public static string compositionString => string.Empty;

        private static bool mouseClickedThisFrame;
        private static bool mouseReleasedThisFrame;
        public static Vector3 mousePosition { get; private set; }
        public static bool GetMouseButtonDown(int button) => button == 0 && mouseClickedThisFrame;

        /// <summary>The left button comes up in the frame after the click.</summary>
        public static bool GetMouseButtonUp(int button) => button == 0 && mouseReleasedThisFrame;

        /// <summary>Presses the left mouse button over that screen point for the next frame (console `click` on a world object).</summary>
        internal static void ClickAt(Vector3 screenPoint)
        {
            mousePosition = screenPoint;
            mouseClickedThisFrame = true;
        }

        /// <summary>Holds the keys down for the next frame (console `key`).</summary>
        internal static void Press(IEnumerable<KeyCode> keys) => pressedThisFrame.UnionWith(keys);
        internal static void EndFrame()
        {
            pressedThisFrame.Clear();
            mouseReleasedThisFrame = mouseClickedThisFrame;
            mouseClickedThisFrame = false;
        }
        internal static void Clear()
        {
            EndFrame();
            mouseReleasedThisFrame = false;
        }
    }
}
