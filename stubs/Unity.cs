// Stand-in for the game engine (UnityEngine, UnityEngine.UI, UnityEngine.Events, TMPro) as the plug-in
// sees it through the IL2CPP interop: objects, components, 2D transforms and rect transforms (translation
// and scale, no rotation), buttons and texts. Nothing is drawn. FrameLoop is the stand-in's own: it plays
// the engine's frames for the example host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x:0.00}, {y:0.00})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:0.00}, {y:0.00}, {z:0.00})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public static Vector4 zero => default;
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public Vector2 size => new Vector2(width, height);
        public override string ToString() => $"(x:{x:0.00}, y:{y:0.00}, width:{width:0.00}, height:{height:0.00})";
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Abs(float f) => Math.Abs(f);
    }

    public static class Time
    {
        /// <summary>
        /// Stays at zero until FrameLoop.Run moves it on, whereas in the engine it follows real
        /// time from the start of the game.
        /// </summary>
        public static float unscaledTime { get; internal set; }
    }

    public class Object : Il2CppObjectBase
    {
        public virtual string name { get; set; }

        // A deep copy of the object and everything under it; references between copied objects
        // point at the copies.
        public static GameObject Instantiate(GameObject original)
        {
            var map = new Dictionary<object, object>();
            void Collect(GameObject g)
            {
                map[g] = g.Copy();
                foreach (var c in g.components) map[c] = c.Copy();
                foreach (var t in g.transform.children) Collect(t.gameObject);
            }
            Collect(original);
            // Every instance field, private ones included, is remapped here, while the engine
            // copies only serialized fields.
            foreach (var copy in map.Values)
                for (var t = copy.GetType(); t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, Remap(f.GetValue(copy), map));
            // The copied root keeps the original's name here, whereas the engine appends "(Clone)"
            // to it.
            var root = (GameObject)map[original];
            root.transform.parentT = null;
            foreach (var g in map.Values.OfType<GameObject>()) GameObject.All.Add(g);
            return root;
        }

        private static object Remap(object v, Dictionary<object, object> map)
        {
            if (v == null || v is string) return v;
            if (map.TryGetValue(v, out var copy)) return copy;
            if (v is Events.UnityEvent e) return e.CopyEvent();
            if (v is IList list && v.GetType().IsGenericType)
            {
                var l = (IList)Activator.CreateInstance(v.GetType());
                foreach (var item in list) l.Add(item != null && map.TryGetValue(item, out var c) ? c : item);
                return l;
            }
            return v;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; private set; }

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            All.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            // Injected behaviours have only the pointer constructor.
            var ctor = typeof(T).GetConstructor(new[] { typeof(IntPtr) });
            // No Awake or OnEnable is called on the new component here, unlike the engine, which
            // calls them when a behaviour is added to an active object.
            var c = ctor != null ? (T)ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance<T>();
            if (c is Transform t)
            {
                // A RectTransform takes the Transform's place.
                var old = transform;
                components.Remove(old);
                t.localScale = old.localScale;
                t.SetParent(old.parent, false);
                foreach (var child in old.children.ToList()) child.SetParent(t, false);
                old.SetParent(null, false);
                transform = t;
            }
            return Attach(c);
        }

        private T Attach<T>(T c) where T : Component
        {
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component => transform.GetComponentInChildren<T>(includeInactive);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T GetComponentInChildren<T>(bool includeInactive) where T : Component =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        // Depth first, this object first; inactive objects and what lies under them only when asked.
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.components.OfType<T>());
                foreach (var c in t.children) Walk(c);
            }
            Walk(transform);
            return found.ToArray();
        }

        public T GetComponentInParent<T>() where T : Component
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.GetComponent<T>();
                if (c != null) return c;
            }
            return null;
        }
    }

    public class Transform : Component
    {
        internal Transform parentT;
        internal List<Transform> children = new List<Transform>();

        public Transform parent => parentT;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            var world = position;
            var scale = lossyScale;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            if (p != null) scale = new Vector3(scale.x / p.lossyScale.x, scale.y / p.lossyScale.y, scale.z / p.lossyScale.z);
            localScale = scale;
            position = world;
        }

        public virtual Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Vector3 TransformPoint(Vector3 p) => position + Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 d = p - position, s = lossyScale;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }
    }

    // The local origin is the pivot; localPosition is where the pivot sits in the parent's rect.
    public sealed class RectTransform : Transform
    {
        private float z;
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        private Rect ParentRect => parent is RectTransform p ? p.rect : default;

        // The anchor reference point in the parent's local space.
        private Vector2 AnchorPoint
        {
            get
            {
                var r = ParentRect;
                float ax = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x, ay = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                return new Vector2(r.xMin + r.width * ax, r.yMin + r.height * ay);
            }
        }

        public Rect rect
        {
            get
            {
                var p = ParentRect;
                float w = p.width * (anchorMax.x - anchorMin.x) + sizeDelta.x, h = p.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        public override Vector3 localPosition
        {
            get => new Vector3(AnchorPoint.x + anchoredPosition.x, AnchorPoint.y + anchoredPosition.y, z);
            set { anchoredPosition = (Vector2)value - AnchorPoint; z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                var d = value - offsetMin;
                sizeDelta -= d;
                anchoredPosition += Vector2.Scale(d, Vector2.one - pivot);
            }
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                var d = value - offsetMax;
                sizeDelta += d;
                anchoredPosition += Vector2.Scale(d, pivot);
            }
        }

        // Bottom left, top left, top right, bottom right.
        public void GetWorldCorners(Il2CppStructArray<Vector3> corners)
        {
            var r = rect;
            corners[0] = TransformPoint(new Vector2(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector2(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector2(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector2(r.xMax, r.yMin));
        }
    }

    public class MonoBehaviour : Component
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) { }
        public bool enabled { get; set; } = true;
    }

    // The stand-in's own frame loop: each frame moves the time on and calls Update on every enabled
    // behaviour of an active object, as the engine does.
    public static class FrameLoop
    {
        public static void Run(float seconds, bool realTime = false, float step = 0.1f)
        {
            for (var t = 0f; t < seconds - 0.001f; t += step)
            {
                if (realTime) Thread.Sleep((int)(step * 1000));
                Time.unscaledTime += step;
                foreach (var b in GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<MonoBehaviour>().ToList())
                {
                    // Only Update is called here; Awake, Start and LateUpdate never run, unlike
                    // the engine's frame.
                    var update = b.GetType().GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (!b.enabled || update == null) continue;
                    try { update.Invoke(b, null); }
                    catch (TargetInvocationException e) { Console.WriteLine($"[Error  :Unity] {e.InnerException}"); }
                }
            }
        }
    }
}

namespace UnityEngine.Events
{
    public sealed class UnityAction : Il2CppObjectBase
    {
        private readonly Action action;
        private UnityAction(Action action) { this.action = action; }
        public static implicit operator UnityAction(Action action) => new UnityAction(action);
        public void Invoke() => action();
    }

    public class UnityEvent : Il2CppObjectBase
    {
        private List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var l in listeners.ToList()) l.Invoke(); }

        // A copied button keeps its listeners, as serialized ones are copied by the engine.
        internal UnityEvent CopyEvent()
        {
            // Listeners added with AddListener are copied here too, whereas the engine's copy
            // keeps only persistent listeners and drops those added at run time.
            var e = (UnityEvent)Copy();
            e.listeners = new List<UnityAction>(listeners);
            return e;
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();
        public class ButtonClickedEvent : Events.UnityEvent { }
    }
}

namespace TMPro
{
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }

    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text = "";
        public float fontSize = 36f, fontSizeMin = 18f, fontSizeMax = 72f, lineSpacing;
        public bool enableAutoSizing, enableWordWrapping = true;
        public TextOverflowModes overflowMode;
        public UnityEngine.Vector4 margin;
        /// <summary>
        /// Null here when no RectTransform was added to the object first; in the engine a UI text
        /// requires a RectTransform, so adding the text brings one along.
        /// </summary>
        public UnityEngine.RectTransform rectTransform => transform as UnityEngine.RectTransform;
    }
}
