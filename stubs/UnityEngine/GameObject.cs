// Stand-in for UnityEngine.GameObject (Unity engine): components, activity, tags, scene membership, primitives.
using System;
using System.Collections.Generic;
using System.Linq;
using StandIn;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Engine.SceneData sceneData;
        internal bool activeSelfValue = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            var transformType = components.FirstOrDefault(t => typeof(Transform).IsAssignableFrom(t)) ?? typeof(Transform);
            Engine.Register(this, (Transform)Activator.CreateInstance(transformType, true));
            foreach (var type in components)
            {
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
            }
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// Any string is accepted here; Unity throws when the tag is not defined in the project's
        /// tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// Any int is kept here; Unity logs an error for a layer outside 0 to 31 and does not set
        /// it.
        /// </summary>
        public int layer { get; set; }
        public Scene scene => new Scene(transform.root.gameObject.sceneData);

        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfValue == value) return;
            activeSelfValue = value;
            Engine.RefreshActivation(this);
        }

        public bool CompareTag(string tag) => this.tag == tag;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        /// <summary>Adds a component; a RectTransform (asked for, or required by a UI part) takes the place of a plain
        /// Transform, as in the engine.</summary>
        public Component AddComponent(Type componentType)
        {
            var transformTypes = componentType.GetCustomAttributes(typeof(RequireComponent), true)
                .SelectMany(r => ((RequireComponent)r).Types).Append(componentType)
                .Where(t => typeof(Transform).IsAssignableFrom(t));
            foreach (var type in transformTypes)
            {
                if (!type.IsInstanceOfType(transform)) transform.ReplaceWith((Transform)Activator.CreateInstance(type, true));
            }
            return Engine.AddComponent(this, componentType);
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            CollectInChildren(this, includeInactive, found);
            return found.ToArray();
        }

        private static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children) CollectInChildren(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t is not null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        /// <summary>A cube or plane with its mesh, a renderer with the default material, and a box collider (the plane's
        /// is flat, in place of the engine's mesh collider).</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material { name = "Default-Material" };
            var collider = go.AddComponent<BoxCollider>();
            if (type == PrimitiveType.Plane) collider.size = new Vector3(10f, 0f, 10f);
            return go;
        }

        public static GameObject Find(string name) => Engine.FindGameObject(name, false);
        /// <summary>
        /// A tag that no object carries gives an empty array in this stub, even one the project
        /// never defined; Unity throws for an undefined tag.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            Engine.LiveGameObjects.Where(g => g.activeInHierarchy && g.tag == tag).ToArray();
    }
}
