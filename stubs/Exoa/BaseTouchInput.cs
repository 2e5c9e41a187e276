// Stand-in for Exoa's touch and mouse input (namespace Exoa.Common): reads the legacy Input stand-in, where the
// console's `click` on a world object presses the left button for one frame and releases it in the next.
using UnityEngine;

namespace Exoa.Common
{
    public static class BaseTouchInput
    {
        public static bool GetMouseWentDown(int button) => Input.GetMouseButtonDown(button);

        /// <summary>Held only in the frame of the click (the console does not drag).</summary>
        public static bool GetMouseIsHeld(int button) => Input.GetMouseButtonDown(button);

        public static bool GetMouseWentUp(int button) => Input.GetMouseButtonUp(button);

        public static Vector2 GetMousePosition() => Input.mousePosition;
    }
}
