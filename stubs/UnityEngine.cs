// Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.Events, UnityEngine.EventSystems): plain objects, no rendering.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Application
    {
        /// <summary>
        /// dataPath can be set here; in Unity it is read-only.
        /// </summary>
        public static string dataPath { get; set; } = Path.Combine(AppContext.BaseDirectory, "Game_Data");
        /// <summary>
        /// version and unityVersion return a fixed text here, not the project's or engine's
        /// version.
        /// </summary>
        public static string version => "stand-in";
        public static string unityVersion => "stand-in";
        public static bool isFocused { get; private set; } = true;
        public static event Action<bool> focusChanged;
        /// <summary>The window gains or loses focus.</summary>
        public static void SetFocus(bool focused) { isFocused = focused; focusChanged?.Invoke(focused); }
    }

    public static class Time
    {
        private static readonly double Started = (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds;
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        /// <summary>Real seconds since the process started.</summary>
        public static double realtimeSinceStartupAsDouble => Started + Clock.Elapsed.TotalSeconds;
    }

    public enum FindObjectsSortMode { None }

    public class Object
    {
        private static readonly List<GameObject> Live = new List<GameObject>();
        private bool destroyed;
        public virtual string name { get; set; }

        public static bool operator ==(Object a, Object b) =>
            a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        protected static void Register(GameObject gameObject) => Live.Add(gameObject);

        /// <summary>
        /// Destroy takes effect at once here, whereas Unity destroys objects at the end of the
        /// current frame.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null) return;
            if (target is GameObject gameObject)
            {
                gameObject.transform.SetParent(null, false);
                foreach (var part in gameObject.transform.GetComponentsInChildren<Transform>(true).Select(t => t.gameObject))
                {
                    Live.Remove(part); part.destroyed = true;
                    foreach (var component in part.components) component.destroyed = true;
                }
            }
            else if (target is Component component) { component.gameObject.components.Remove(component); component.destroyed = true; }
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();

        /// <summary>
        /// Clones the object's GameObject with its components and children under parent. References
        /// to parts of the original are pointed at the clone's own parts.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            // Every field is copied shallowly, private ones included, so collections other than
            // components and children stay shared with the original; Unity copies serialized data
            // only.
            var map = new Dictionary<Object, Object>();
            var source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copy = Clone(source, map);
            foreach (var clone in map.Values)
                for (var type = clone.GetType(); type != typeof(Object); type = type.BaseType)
                    foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (field.GetValue(clone) is Object value && map.TryGetValue(value, out var mapped)) field.SetValue(clone, mapped);
            copy.transform.parent = null;
            copy.transform.SetParent(parent, false);
            return (T)map[original];
        }

        private static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = (GameObject)source.MemberwiseClone();
            map[source] = copy;
            Register(copy);
            copy.components = source.components.Select(c => { var cc = (Component)c.MemberwiseClone(); map[c] = cc; return cc; }).ToList();
            ((Transform)map[source.transform]).children = source.transform.children
                .Select(child => { Clone(child.gameObject, map); return (Transform)map[child]; }).ToList();
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        public Transform transform;
        public int layer;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (var type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
            Register(this);
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public void SetActive(bool value) => activeSelf = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        /// <summary>
        /// This search also returns components on inactive objects; Unity's GetComponentInParent
        /// without includeInactive skips them.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            !includeInactive && !gameObject.activeInHierarchy ? new T[0] :
            gameObject.components.OfType<T>().Concat(transform.children.SelectMany(c => c.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Behaviour : Component { }
    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; internal set; }

        /// <summary>
        /// worldPositionStays is ignored, as the stub keeps no positions.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(parent.children.Count - 1);
        public int GetSiblingIndex() => parent?.children.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            parent.children.Remove(this);
            parent.children.Insert(Math.Clamp(index, 0, parent.children.Count), this);
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Color { }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta;
    }

    public class Material : Object { }

    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas => transform.parent?.GetComponentInParent<Canvas>()?.rootCanvas ?? this;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T>(T value);

    public class UnityEvent<T>
    {
        private readonly List<UnityAction<T>> listeners = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> call) => listeners.Add(call);
        public void Invoke(T value) { foreach (var call in listeners.ToList()) call(value); }
    }
}

namespace UnityEngine.UI
{
    public class ToggleGroup : MonoBehaviour { }

    public class Toggle : MonoBehaviour
    {
        public class ToggleEvent : Events.UnityEvent<bool> { }
        private bool on;
        public ToggleGroup group;
        public ToggleEvent onValueChanged = new ToggleEvent();
        /// <summary>
        /// The group is never consulted, so turning one toggle on leaves the others in its
        /// ToggleGroup on, unlike Unity, which switches them off.
        /// </summary>
        public bool isOn { get => on; set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => on = value;
    }

    public class InputField : MonoBehaviour { public bool isFocused; }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        /// <summary>
        /// Nothing here assigns current; Unity sets it when an EventSystem is enabled.
        /// </summary>
        public static EventSystem current;
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}
