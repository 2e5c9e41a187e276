// Stand-in host: the registry of scene builders (code that creates a scene's root objects, in place of the scene
// files that are not in the repository), and the builders' helper that wires a component as a scene holds it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandIn
{
    public static class Scenes
    {
        private static readonly List<(string name, Action build)> registry = new List<(string, Action)>();

        /// <summary>Adds a scene to the build; its build index is its place in the registry.</summary>
        public static void Register(string name, Action build)
        {
            var index = IndexOf(name);
            if (index >= 0) registry[index] = (name, build);
            else registry.Add((name, build));
        }

        public static IReadOnlyList<string> Names => registry.Select(r => r.name).ToList();

        internal static int IndexOf(string name) => registry.FindIndex(r => r.name == name);
        internal static void Build(int index) => registry[index].build();

        /// <summary>Adds a component as a scene would hold it: each serialized link still unset (a GameObject or a
        /// component, UI parts and RectTransforms among them) gets a plain object of that type, named after the field,
        /// under the component's object (on a RectTransform for a UI part, or under a UI object). Awake runs once the
        /// links are set (at the end of the scene's build when called from a builder).</summary>
        public static T AddWithLinks<T>(GameObject go) where T : Component
        {
            Engine.BeginLoad();
            try
            {
                var component = go.AddComponent<T>();
                for (var type = typeof(T); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (JsonUtility.IsSerialized(field) && field.GetValue(component) as Object == null && MakeLink(field, go.transform) is Object link)
                        {
                            field.SetValue(component, link);
                        }
                    }
                }
                return component;
            }
            finally
            {
                Engine.EndLoad();
            }
        }

        private static Object MakeLink(FieldInfo field, Transform parent)
        {
            var type = field.FieldType;
            if (type != typeof(GameObject) && (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract)) return null;
            // A UI part (uGUI, TextMeshPro), and any link under a UI object, sits on a RectTransform.
            var ui = type.Namespace is "UnityEngine.UI" or "TMPro" || parent is RectTransform;
            var child = typeof(Transform).IsAssignableFrom(type) ? new GameObject(field.Name, type)
                : ui ? new GameObject(field.Name, typeof(RectTransform)) : new GameObject(field.Name);
            child.transform.SetParent(parent, false);
            if (type == typeof(GameObject)) return child;
            return typeof(Transform).IsAssignableFrom(type) ? child.transform : child.AddComponent(type);
        }
    }
}
