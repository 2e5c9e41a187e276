// Stand-in for Unity's immediate-mode GUI (Unity engine: GUI, GUILayout, GUIStyle, GUIContent, GUISkin, GUIUtility,
// Event): nothing is drawn; a button or toolbar tab is pressed in the frame the console clicked its label
// (Terminal.ConsumeGuiClick), a toggle flips when its label is clicked, fields keep the text the code passes. What the
// last frame drew is kept as text lines that the console's `tree` prints. The clipboard is a string of the process;
// the only event OnGUI sees is a repaint (the console's keys reach the code through Input).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using StandIn;

namespace UnityEngine
{
    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState();
        public GUIStyleState hover = new GUIStyleState();
        public GUIStyleState active = new GUIStyleState();

        public static GUIStyle none => new GUIStyle();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = Copy(other.normal);
            onNormal = Copy(other.onNormal);
            hover = Copy(other.hover);
            active = Copy(other.active);
        }

        private static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { background = s.background, textColor = s.textColor };
    }

    public class GUIContent
    {
        public static GUIContent none => new GUIContent();
    }

    public class GUISkin
    {
        public GUIStyle window = new GUIStyle();
        public GUIStyle button = new GUIStyle();
        public GUIStyle label = new GUIStyle();
        public Font font;
    }

    public sealed class GUILayoutOption
    {
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin { get; set; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static bool enabled { get; set; } = true;

        private static readonly List<string> drawn = new List<string>();
        private static readonly StringBuilder row = new StringBuilder();
        private static int drawnFrame = -1;
        private static int horizontal;

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Draw("== " + text + " ==");
            func(id);
            return clientRect;
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content, GUIStyle style)
        {
            func(id);
            return clientRect;
        }

        public static void DragWindow() { }

        /// <summary>True when the console clicked this label in this frame (and the GUI is enabled).</summary>
        internal static bool Pressed(string label) => enabled && Terminal.ConsumeGuiClick(label);

        /// <summary>Keeps a drawn control as text; controls inside a horizontal group share one line.</summary>
        internal static void Draw(string text)
        {
            if (drawnFrame != Time.frameCount)
            {
                drawnFrame = Time.frameCount;
                drawn.Clear();
                row.Clear();
                horizontal = 0;
            }
            if (horizontal > 0) row.Append(row.Length > 0 ? "  " : "").Append(text);
            else drawn.Add(text);
        }

        internal static void BeginRow() => horizontal++;

        internal static void EndRow()
        {
            if (--horizontal > 0 || row.Length == 0) return;
            drawn.Add(row.ToString());
            row.Clear();
        }

        /// <summary>The console's `tree`: what OnGUI drew in the last frame.</summary>
        internal static void WriteLastFrame(TextWriter output)
        {
            if (drawnFrame != Time.frameCount || drawn.Count == 0) return;
            output.WriteLine("IMGUI");
            foreach (var line in drawn) output.WriteLine("  " + line.Replace("\n", "\n  "));
        }
    }

    public static class GUILayout
    {
        public sealed class HorizontalScope : IDisposable
        {
            public HorizontalScope(params GUILayoutOption[] options) => BeginHorizontal(options);
            public void Dispose() => EndHorizontal();
        }

        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();

        public static void Label(string text, params GUILayoutOption[] options) => GUI.Draw(text);

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            GUI.Draw("[" + text + "]");
            return GUI.Pressed(text);
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options)
        {
            if (GUI.Pressed(text)) value = !value;
            GUI.Draw((value ? "[x] " : "[ ] ") + text);
            return value;
        }

        /// <summary>The selected tab; a tab whose label the console clicked becomes the selected one.</summary>
        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            for (var i = 0; i < texts.Length; i++)
            {
                if (GUI.Pressed(texts[i])) selected = i;
            }
            var line = new StringBuilder();
            for (var i = 0; i < texts.Length; i++) line.Append(i == selected ? "[*" : "[").Append(texts[i]).Append("] ");
            GUI.Draw(line.ToString().TrimEnd());
            return selected;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            GUI.Draw("<" + text + ">");
            return text;
        }

        public static string TextArea(string text, params GUILayoutOption[] options)
        {
            GUI.Draw(text);
            return text;
        }

        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }

        public static void BeginHorizontal(params GUILayoutOption[] options) => GUI.BeginRow();
        public static void EndHorizontal() => GUI.EndRow();
        public static void BeginVertical(string style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
    }

    public static class GUIUtility
    {
        /// <summary>The system clipboard: a string kept by the process.</summary>
        public static string systemCopyBuffer { get; set; } = string.Empty;
    }

    public enum EventType { Repaint = 7, Used = 12, ValidateCommand = 13, ExecuteCommand = 14 }

    public class Event
    {
        /// <summary>The event being handled: a repaint.</summary>
        public static Event current => new Event();

        public EventType type { get; private set; } = EventType.Repaint;
        public string commandName => string.Empty;

        public void Use() => type = EventType.Used;
    }
}
