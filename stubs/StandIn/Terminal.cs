// Stand-in host: the console that plays the screen, mouse and keyboard. It reads one command a line and prints
// what the screen would show (README, "The console").
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace StandIn
{
    public static class Terminal
    {
        /// <summary>The moves a console `drag` makes between the pointer's down and up.</summary>
        private const int DragSteps = 4;
        private static readonly Queue<string> picks = new Queue<string>();
        private static string pendingGuiClick;
        private static bool guiClickTaken;

        /// <summary>The path the next file or folder dialog answers (console `pick`), or null when none was given.</summary>
        public static string TakePick() => picks.Count > 0 ? picks.Dequeue() : null;

        /// <summary>For IMGUI buttons: true in the frame the console clicked the button with this label.</summary>
        public static bool ConsumeGuiClick(string label)
        {
            if (pendingGuiClick == null || label != pendingGuiClick) return false;
            pendingGuiClick = null;
            guiClickTaken = true;
            return true;
        }

        internal static void EndOfFrame() => pendingGuiClick = null;

        internal static void Clear()
        {
            picks.Clear();
            pendingGuiClick = null;
        }

        /// <summary>Reads commands until `quit` or the end of the input, then ends the program.</summary>
        public static void Run(TextReader input, TextWriter output)
        {
            string line;
            while (!Engine.QuitRequested && (line = input.ReadLine()) != null) Execute(line, output);
            if (!Engine.QuitRequested) Engine.Quit();
        }

        public static void Execute(string line, TextWriter output)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) return;
            output.WriteLine("> " + line);
            var space = line.IndexOf(' ');
            var command = space < 0 ? line : line.Substring(0, space);
            var rest = space < 0 ? string.Empty : line.Substring(space + 1).Trim();
            try
            {
                switch (command)
                {
                    case "call": Call(rest, output); break;
                    case "click": Click(rest, output); break;
                    case "drag": Drag(rest, output); break;
                    case "type": Type(rest, output); break;
                    case "key":
                        Input.Press(rest.Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k.Trim(), true)));
                        Engine.RunFrame();
                        break;
                    case "pick": picks.Enqueue(rest); break;
                    case "wait": Engine.RunFor(float.Parse(rest, CultureInfo.InvariantCulture)); break;
                    case "frames": Engine.RunFrames(int.Parse(rest, CultureInfo.InvariantCulture)); break;
                    case "tree": Tree(rest, output); break;
                    case "quit": Engine.Quit(); break;
                    default: output.WriteLine($"unknown command '{command}': call, click, drag, type, key, pick, wait, frames, tree, quit"); break;
                }
            }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is OverflowException)
            {
                output.WriteLine($"{command}: {e.Message}");
            }
        }

        private static void Call(string rest, TextWriter output)
        {
            var args = Tokenize(rest);
            var dot = args.Count > 0 ? args[0].LastIndexOf('.') : -1;
            if (dot <= 0)
            {
                output.WriteLine("call: expected <Type>.<Method> [args]");
                return;
            }
            var typeName = args[0].Substring(0, dot);
            var methodName = args[0].Substring(dot + 1);
            var values = args.Skip(1).ToArray();
            var target = Engine.FindObjects(typeof(Component), true).Cast<Component>()
                .Where(c => c.GetType().Name == typeName || c.GetType().FullName == typeName)
                .OrderBy(c => c.gameObject.activeInHierarchy ? 0 : 1)
                .FirstOrDefault();
            if (target == null)
            {
                output.WriteLine($"call: no loaded {typeName}");
                return;
            }
            foreach (var method in target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).Where(m => m.Name == methodName))
            {
                if (TryConvert(method.GetParameters(), values, out var converted))
                {
                    var result = method.Invoke(target, converted);
                    if (method.ReturnType != typeof(void) && result != null && !(result is System.Threading.Tasks.Task)) output.WriteLine("= " + result);
                    Engine.RunFrame();
                    return;
                }
            }
            output.WriteLine($"call: {typeName} has no public {methodName} taking {values.Length} argument(s) like these");
        }

        private static bool TryConvert(ParameterInfo[] parameters, string[] values, out object[] converted)
        {
            converted = null;
            if (values.Length > parameters.Length || values.Length < parameters.Count(p => !p.IsOptional)) return false;
            var result = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
            {
                var type = parameters[i].ParameterType;
                if (i >= values.Length)
                {
                    result[i] = parameters[i].DefaultValue;
                    continue;
                }
                try
                {
                    result[i] = type == typeof(string) ? values[i]
                        : type.IsEnum ? Enum.Parse(type, values[i], true)
                        : Convert.ChangeType(values[i], type, CultureInfo.InvariantCulture);
                }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException || e is OverflowException)
                {
                    return false;
                }
            }
            converted = result;
            return true;
        }

        private static void Click(string target, TextWriter output)
        {
            var go = Engine.FindGameObject(target, false) ?? LabelledSelectable(target);
            if (go != null)
            {
                var downHandlers = Active(go.components.OfType<IPointerDownHandler>());
                var upHandlers = Active(go.components.OfType<IPointerUpHandler>());
                var handlers = Active(go.components.OfType<IPointerClickHandler>());
                if (handlers.Count + downHandlers.Count == 0 && go.GetComponent<Collider>() is Collider collider && Camera.main is Camera camera)
                {
                    // A world object: press the mouse over it, as a player would.
                    Input.ClickAt(camera.WorldToScreenPoint(collider.WorldCenter));
                    Engine.RunFrame();
                    return;
                }
                if (handlers.Count + downHandlers.Count == 0) output.WriteLine($"click: '{target}' has nothing to click");
                if (go.GetComponent<Selectable>() is Selectable selectable)
                {
                    if (!selectable.IsInteractable()) output.WriteLine($"click: '{target}' is not interactable");
                    else if (EventSystem.current != null) EventSystem.current.currentSelectedGameObject = go;
                }
                // The pointer goes down, then up over the same object: a click.
                var click = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, clickCount = 1 };
                // The handlers are called directly on this object's own components, unlike Unity's
                // EventSystem, which raycasts from the pointer position and lets ExecuteEvents
                // pass the event up to the nearest parent that handles it; so an object covered by
                // another, or one whose handler sits on a parent, behaves differently here than in
                // Unity.
                foreach (var handler in downHandlers) handler.OnPointerDown(click);
                foreach (var handler in upHandlers) handler.OnPointerUp(click);
                foreach (var handler in handlers) handler.OnPointerClick(click);
                Engine.RunFrame();
                return;
            }
            pendingGuiClick = target;
            guiClickTaken = false;
            Engine.RunFrame();
            if (!guiClickTaken) output.WriteLine($"click: no active object or button named '{target}'");
        }

        /// <summary>Presses the pointer at the object's centre, drags it by (dx, dy) screen pixels in a few steps and
        /// releases it there.</summary>
        private static void Drag(string rest, TextWriter output)
        {
            var args = Tokenize(rest);
            if (args.Count != 3)
            {
                output.WriteLine("drag: expected <name or path> <dx> <dy>");
                return;
            }
            var go = Engine.FindGameObject(args[0], false);
            if (!(go?.transform is RectTransform rect))
            {
                output.WriteLine($"drag: no active UI object named '{args[0]}'");
                return;
            }
            var by = new Vector2(float.Parse(args[1], CultureInfo.InvariantCulture), float.Parse(args[2], CultureInfo.InvariantCulture));
            var dragHandlers = Active(go.components.OfType<IDragHandler>());
            if (dragHandlers.Count == 0) output.WriteLine($"drag: '{args[0]}' has nothing to drag");
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            var drag = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = (corners[0] + corners[2]) * 0.5f };
            foreach (var handler in Active(go.components.OfType<IPointerDownHandler>())) handler.OnPointerDown(drag);
            // Only OnDrag is sent between down and up, unlike Unity's EventSystem, which also
            // sends OnInitializePotentialDrag, OnBeginDrag before the first move and OnEndDrag,
            // plus OnDrop on the target, at release; handlers that set up or finish a drag in
            // those calls are not run by this command.
            for (var step = 0; step < DragSteps; step++)
            {
                drag.delta = by / DragSteps;
                drag.position += drag.delta;
                foreach (var handler in dragHandlers) handler.OnDrag(drag);
            }
            foreach (var handler in Active(go.components.OfType<IPointerUpHandler>())) handler.OnPointerUp(drag);
            Engine.RunFrame();
        }

        private static List<T> Active<T>(IEnumerable<T> handlers) => handlers.Where(h => !(h is Behaviour b) || b.isActiveAndEnabled).ToList();

        /// <summary>The active control whose label (a text on it or under it) reads that text; the newest, which is drawn on top.</summary>
        private static GameObject LabelledSelectable(string label) =>
            Engine.FindObjects(typeof(Selectable), false).Cast<Component>()
                .LastOrDefault(c => c.GetComponentsInChildren<Component>().Any(t => t.GetType().GetProperty("text")?.GetValue(t) as string == label))?.gameObject;

        private static void Type(string rest, TextWriter output)
        {
            var space = rest.IndexOf(' ');
            var target = space < 0 ? rest : rest.Substring(0, space);
            var text = space < 0 ? string.Empty : rest.Substring(space + 1);
            var go = Engine.FindGameObject(target, false);
            if (go?.GetComponent<TMPro.TMP_Dropdown>() is TMPro.TMP_Dropdown dropdown)
            {
                // A dropdown: choose the option with that text, or at that index.
                var index = dropdown.options.FindIndex(o => o.text == text);
                if (index < 0 && !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out index)) index = -1;
                if (index < 0 || index >= dropdown.options.Count) output.WriteLine($"type: '{target}' has no option '{text}'");
                else if (!dropdown.IsInteractable()) output.WriteLine($"type: '{target}' is not interactable");
                else dropdown.value = index;
                Engine.RunFrame();
                return;
            }
            if (go?.GetComponent<Slider>() is Slider slider)
            {
                // A slider: drag its handle to that value.
                if (!slider.IsInteractable()) output.WriteLine($"type: '{target}' is not interactable");
                else slider.value = float.Parse(text, CultureInfo.InvariantCulture);
                Engine.RunFrame();
                return;
            }
            var field = go?.components.FirstOrDefault(c => c.GetType().GetProperty("text")?.CanWrite == true && Member(c, "onEndEdit") != null);
            if (field == null)
            {
                output.WriteLine($"type: no active input field named '{target}'");
                return;
            }
            if (field is Selectable selectable && !selectable.IsInteractable())
            {
                output.WriteLine($"type: '{target}' is not interactable");
                return;
            }
            // Unity raises onEndEdit only when the user finishes editing, not when text is
            // assigned from code, so it is invoked here by hand to act like a player typing the
            // whole text and then leaving the field.
            field.GetType().GetProperty("text").SetValue(field, text);
            var onEndEdit = Member(field, "onEndEdit");
            onEndEdit.GetType().GetMethod("Invoke", new[] { typeof(string) })?.Invoke(onEndEdit, new object[] { text });
            Engine.RunFrame();
        }

        private static object Member(object target, string name)
        {
            var type = target.GetType();
            return type.GetProperty(name)?.GetValue(target) ?? type.GetField(name)?.GetValue(target);
        }

        private static List<string> Tokenize(string text)
        {
            var tokens = new List<string>();
            var current = new StringBuilder();
            var quoted = false;
            var any = false;
            foreach (var ch in text)
            {
                if (ch == '"')
                {
                    quoted = !quoted;
                    any = true;
                }
                else if (ch == ' ' && !quoted)
                {
                    if (any) tokens.Add(current.ToString());
                    current.Clear();
                    any = false;
                }
                else
                {
                    current.Append(ch);
                    any = true;
                }
            }
            if (any) tokens.Add(current.ToString());
            return tokens;
        }

        private static void Tree(string name, TextWriter output)
        {
            if (name.Length > 0)
            {
                var go = Engine.FindGameObject(name, false);
                if (go == null) output.WriteLine($"tree: no active object named '{name}'");
                else Print(go, 0, output);
                return;
            }
            foreach (var scene in Engine.loadedScenes.Append(Engine.dontDestroyScene))
            {
                var roots = Engine.LiveGameObjects.Where(g => g.transform.parent is null && g.sceneData == scene).ToList();
                if (scene == Engine.dontDestroyScene && roots.Count == 0) continue;
                output.WriteLine($"scene {scene.name}");
                foreach (var root in roots) Print(root, 1, output);
            }
            GUI.WriteLastFrame(output);
        }

        private static void Print(GameObject go, int depth, TextWriter output)
        {
            if (!go.activeInHierarchy || go.GetComponent<CanvasGroup>() is CanvasGroup group && group.alpha <= 0f) return;
            var line = new StringBuilder(new string(' ', depth * 2)).Append(go.name);
            var components = go.components.Where(c => !(c is Transform)).ToList();
            if (components.Count > 0) line.Append(" [").Append(string.Join(", ", components.Select(c => c.GetType().Name))).Append(']');
            foreach (var component in components) Describe(component, line);
            output.WriteLine(line);
            foreach (var child in go.transform.children.ToList()) Print(child.gameObject, depth + 1, output);
        }

        /// <summary>What a UI part shows: its text, toggle state, value and whether it can be used; where an agent stands.</summary>
        private static void Describe(Component component, StringBuilder line)
        {
            var type = component.GetType();
            if (type.GetProperty("text")?.GetValue(component) is string text && text.Length > 0) line.Append(" \"").Append(text).Append('"');
            if (type.GetProperty("isOn")?.GetValue(component) is bool on) line.Append(on ? " on" : " off");
            var value = type.GetProperty("value")?.GetValue(component);
            if (value is float || value is int) line.Append(" value=").Append(Convert.ToString(value, CultureInfo.InvariantCulture));
            if (component is UnityEngine.AI.NavMeshAgent agent) line.Append(" at ").Append(agent.transform.position);
            if (component is Selectable selectable ? !selectable.IsInteractable() : type.GetProperty("interactable")?.GetValue(component) is false)
            {
                line.Append(" (not interactable)");
            }
        }
    }
}
