// Stand-in for the game engine's core: a GameObject and component tree, the frame loop and coroutines.
// Only the members that the plug-in, the game stand-in and the example host call are here.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Type = System.Type;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }
        public HideFlags hideFlags;

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || !Alive(a) && !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Clones the hierarchy; the clone's component fields point at the clone's own objects.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var map = new Dictionary<Object, Object>();
            var clone = Clone(original, map);
            foreach (var c in map.Values.OfType<Component>())
                for (var t = c.GetType(); t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(c) is Object o && map.TryGetValue(o, out var mapped)) f.SetValue(c, mapped);
            clone.transform.SetParent(parent, worldPositionStays);
            return clone;
        }

        private static GameObject Clone(GameObject original, Dictionary<Object, Object> map)
        {
            // The copy keeps the original's exact name, where Unity's Instantiate adds "(Clone)"
            // to it.
            var copy = new GameObject { name = original.name, active = original.active };
            map[original] = copy;
            foreach (var c in original.components)
            {
                var cc = (Component)c.MemberwiseClone();
                if (cc is Transform t) { t.parentTransform = null; t.children = new List<Transform>(); }
                map[c] = copy.Add(cc);
            }
            foreach (var child in original.transform.children)
                Clone(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>
        /// Here only a GameObject is destroyed, and at once. Unity also destroys a component passed
        /// to it, and it does so at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!(obj is GameObject go) || go.destroyed) return;
            go.transform.SetParent(null);
            Kill(go);
        }

        private static void Kill(GameObject go)
        {
            foreach (var child in go.transform.children.ToArray()) Kill(child.gameObject);
            go.destroyed = true;
            GameObject.all.Remove(go);
            foreach (var c in go.components)
            {
                c.destroyed = true;
                (c as MonoBehaviour)?.Call("OnDestroy");
            }
        }

        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).keep = true;
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool active = true, keep;

        internal GameObject() => all.Add(this);

        public GameObject(string name, params Type[] components) : this()
        {
            this.name = name;
            Add(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => active = value;

        internal Component Add(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            if (c is Transform t) transform = t;
            return c;
        }

        /// <summary>Runs the component's Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            // Awake runs here even when the GameObject is inactive, while Unity delays it until
            // the object is first activated.
            var c = Add((Component)System.Activator.CreateInstance(type, true));
            (c as MonoBehaviour)?.Call("Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public void StartCoroutine(IEnumerator routine) => Stubs.Engine.StartCoroutine(this, routine);

        internal void Call(string method) =>
            GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
    }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new List<Transform>();
        public Vector3 position;
        public Vector3 localScale = Vector3.one;

        public Transform parent => parentTransform;

        /// <summary>
        /// worldPositionStays is ignored here and no position changes, unlike Unity, which with
        /// true adjusts the local position to keep the world one.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }

        /// <summary>Finds a descendant by an "A/B/C" path of names.</summary>
        public Transform Find(string path)
        {
            var t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }

        public bool IsChildOf(Transform ancestor)
        {
            for (var t = this; t != null; t = t.parent)
                if (t == ancestor) return true;
            return false;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public class Canvas : Behaviour { }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    /// <summary>Makes a coroutine wait this many seconds of unscaled time.</summary>
    public sealed class WaitForSecondsRealtime
    {
        internal readonly float until;
        public WaitForSecondsRealtime(float time) => until = Time.unscaledTime + time;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => new Vector2(1f, 1f);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 operator *(Vector3 v, float d) => new Vector3(v.x * d, v.y * d, v.z * d);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f);
        public float grayscale => 0.299f * r + 0.587f * g + 0.114f * b;
    }
}

namespace Stubs
{
    using UnityEngine;
    using UnityEngine.EventSystems;

    /// <summary>The host's side of the engine stand-in: frames, clicks and scene unloads.</summary>
    public static class Engine
    {
        private static readonly List<(MonoBehaviour owner, IEnumerator routine)> coroutines = new List<(MonoBehaviour, IEnumerator)>();

        // Runs the routine up to its first yield, as the engine does.
        internal static void StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (Step(routine)) coroutines.Add((owner, routine));
        }

        private static bool Step(IEnumerator routine) =>
            routine.Current is WaitForSecondsRealtime wait && Time.unscaledTime < wait.until || routine.MoveNext();

        /// <summary>One frame: advances time, runs Update on live, enabled behaviours, then steps coroutines.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.unscaledTime += deltaTime;
            var behaviours = GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<MonoBehaviour>()).ToArray();
            foreach (var b in behaviours)
                if (b.enabled && !b.destroyed) b.Call("Update");
            foreach (var c in coroutines.ToArray())
                if (c.owner == null || !Step(c.routine)) coroutines.Remove(c);
        }

        public static void Wait(float seconds)
        {
            for (float t = 0f; t < seconds; t += 1f / 60f) Frame();
        }

        /// <summary>The active object of that name, or null.</summary>
        public static GameObject Find(string name) => GameObject.all.LastOrDefault(g => g.name == name && g.activeInHierarchy);

        /// <summary>Clicks an active object: its active, enabled click handlers receive the click.</summary>
        public static bool Click(string name, bool right = false)
        {
            var go = Find(name);
            if (go == null) return false;
            var data = new PointerEventData { button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left };
            foreach (var handler in go.components.Where(c => !(c is Behaviour b) || b.enabled).OfType<IPointerClickHandler>().ToArray())
                handler.OnPointerClick(data);
            return true;
        }

        /// <summary>Destroys every root object, except those kept by DontDestroyOnLoad unless everything goes.</summary>
        public static void Unload(bool everything = false)
        {
            foreach (var go in GameObject.all.Where(g => g.transform.parent == null && (everything || !g.keep)).ToArray())
                Object.Destroy(go);
        }
    }
}
