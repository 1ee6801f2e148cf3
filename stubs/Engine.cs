// Stand-in for the Unity engine (UnityEngine): game objects with components and a transform
// hierarchy, frames, and the value types the plug-ins use. Not Unity: just enough to run them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName;
        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object reads as false and equals null, as the engine has it.
        public static implicit operator bool(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        internal object Copy() => MemberwiseClone();

        /// <summary>
        /// This stub destroys at once and calls OnDestroy immediately; Unity delays destruction
        /// until the end of the frame.
        /// </summary>
        public static void Destroy(Object o)
        {
            if (o is GameObject go) go.DestroyTree();
            else if (o is Component c && c) { Engine.Call(c, "OnDestroy"); c.destroyed = true; c.gameObject.components.Remove(c); }
        }

        /// <summary>Copies the tree with its components; references inside the copy point into it.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            Dictionary<object, object> map = new();
            GameObject copy = original.CopyTree(map);
            copy.name = original.name + "(Clone)";
            foreach (object made in map.Values)
                for (Type t = made.GetType(); t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(made) is object value && map.TryGetValue(value, out object inside)) f.SetValue(made, inside);
            copy.transform.SetParent(parent, worldPositionStays);
            return copy;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal List<Component> components = new();
        bool active = true;
        public Transform transform { get; private set; }

        public GameObject(string name, params Type[] types)
        {
            this.name = name; all.Add(this);
            transform = (Transform)Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (Type type in types) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only flips the flag; Unity also calls OnEnable or OnDisable on the object's behaviours.
        /// </summary>
        public void SetActive(bool value) => active = value;

        Component Attach(Component c) { c.go = this; components.Add(c); return c; }
        public Component AddComponent(Type type)
        {
            Component c = Attach((Component)Activator.CreateInstance(type, true));
            // This stub calls only Awake, and no frame ever calls Start; Unity also runs OnEnable
            // and then Start before the first Update.
            Engine.Call(c, "Awake");
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t; t = t.parent) if (t.GetComponent<T>() is T found) return found;
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Tree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        internal IEnumerable<GameObject> Tree() => transform.children.SelectMany(c => c.gameObject.Tree()).Prepend(this);

        internal void DestroyTree()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray()) Engine.Call(c, "OnDestroy");
            foreach (Component c in components) c.destroyed = true;
            destroyed = true; all.Remove(this); transform.SetParent(null);
        }

        internal GameObject CopyTree(Dictionary<object, object> map)
        {
            GameObject copy = new GameObject(name) { active = active, components = new() };
            map[this] = copy;
            foreach (Component c in components) map[c] = copy.Attach((Component)c.Copy());
            copy.transform = (Transform)map[transform];
            copy.transform.children = new();
            foreach (Transform child in transform.children) child.gameObject.CopyTree(map).transform.SetParent(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go.transform;
        public override string name { get => go.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component { public bool enabled = true; }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform parentTransform;
        internal List<Transform> children = new();
        /// <summary>
        /// In this stub eulerAngles is a plain field and rotation never affects positions; in Unity
        /// eulerAngles comes from the rotation, which TransformPoint applies.
        /// </summary>
        public Vector3 localPosition, eulerAngles;
        public Vector3 localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;

        internal virtual Vector3 Local => localPosition;
        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// Matches direct children by name only; Unity's Find also takes "a/b" paths.
        /// </summary>
        public Transform Find(string childName) => children.FirstOrDefault(c => c.name == childName);

        /// <summary>
        /// worldPositionStays is ignored here, so the local position is kept; Unity adjusts it to
        /// keep the world position when the flag is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
        }
        public void SetAsFirstSibling() { parentTransform.children.Remove(this); parentTransform.children.Insert(0, this); }
        public void SetAsLastSibling() { parentTransform.children.Remove(this); parentTransform.children.Add(this); }

        public Vector3 position
        {
            get => TransformPoint(Vector3.zero);
            set => localPosition = parentTransform ? parentTransform.InverseTransformPoint(value) : value;
        }
        public Vector3 TransformPoint(Vector3 point)
        {
            Vector3 p = Local + Vector3.Scale(localScale, point);
            return parentTransform ? parentTransform.TransformPoint(p) : p;
        }
        public Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 p = (parentTransform ? parentTransform.InverseTransformPoint(point) : point) - Local;
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(.5f, .5f), anchorMax = new(.5f, .5f), pivot = new(.5f, .5f);
        public Vector2 anchoredPosition, sizeDelta = new(100, 100);

        Rect Outer => parentTransform is RectTransform p ? p.rect : default;
        public Rect rect
        {
            get
            {
                Rect outer = Outer;
                float width = outer.width * (anchorMax.x - anchorMin.x) + sizeDelta.x;
                float height = outer.height * (anchorMax.y - anchorMin.y) + sizeDelta.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }
        // The pivot sits at the anchors' reference point plus anchoredPosition.
        internal override Vector3 Local
        {
            get
            {
                Rect outer = Outer;
                return new Vector3(outer.x + outer.width * Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x) + anchoredPosition.x,
                    outer.y + outer.height * Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y) + anchoredPosition.y, 0);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivot); }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0)); corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0)); corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0));
        }
    }

    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas
        {
            get
            {
                Canvas top = this;
                for (Transform t = transform.parent; t; t = t.parent) if (t.GetComponent<Canvas>() is Canvas c) top = c;
                return top;
            }
        }
    }

    public class Sprite : Object { }
    public class Material : Object { }
    public class Texture2D : Object
    {
        /// <summary>How often the texture was uploaded.</summary>
        public int applyCount;
        public void Apply() => applyCount++;
    }

    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Distance(Vector3 a, Vector3 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y) + (a.z - b.z) * (a.z - b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float f) => new(a.x * f, a.y * f, a.z * f);
    }

    public record struct Quaternion(float x, float y, float z, float w)
    {
        public static Quaternion identity => new(0, 0, 0, 1);
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new(1, 1, 1, 1);
        public static Color red => new(1, 0, 0, 1);
    }

    public record struct Rect(float x, float y, float width, float height)
    {
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Clamp(int value, int min, int max) => Math.Max(min, Math.Min(max, value));
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static float Lerp(float a, float b, float t) => a + (b - a) * t;
    }

    public static class Time
    {
        /// <summary>
        /// Here time advances only by each Frame's seconds argument, not with real time.
        /// </summary>
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
    }

    /// <summary>Hands its work on to System.Text.Json over public fields.</summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Options = new() { IncludeFields = true };
        /// <summary>
        /// System.Text.Json with IncludeFields also writes public properties; Unity's JsonUtility
        /// writes only serialisable fields.
        /// </summary>
        public static string ToJson(object obj) => JsonSerializer.Serialize(obj, obj.GetType(), Options);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Options);
    }

    /// <summary>
    /// The engine's player loop, for the host: a frame advances the clocks, delivers what was
    /// queued for it (network messages), then runs Update and LateUpdate on every enabled
    /// behaviour of an active object. An exception is logged and the frame goes on.
    /// </summary>
    public static class Engine
    {
        static readonly Queue<Action> queued = new();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new();

        public static void NextFrame(Action action) => queued.Enqueue(action);

        public static void Frame(float seconds = 0.02f)
        {
            Time.unscaledTime += seconds; Time.realtimeSinceStartup += seconds;
            for (int n = queued.Count; n > 0; n--) queued.Dequeue()();
            foreach (string step in new[] { "Update", "LateUpdate" })
                foreach (GameObject go in GameObject.all.ToArray())
                    if (go && go.activeInHierarchy)
                        foreach (Component c in go.components.ToArray())
                            if (c is Behaviour b && b && b.enabled) Call(c, step);
        }

        /// <summary>Destroys every object, as a new game would start.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.all.ToArray()) if (go && !go.transform.parent) Object.Destroy(go);
            queued.Clear();
        }

        internal static void Call(Component c, string name)
        {
            Type type = c.GetType();
            if (!methods.TryGetValue((type, name), out MethodInfo method))
                methods[(type, name)] = method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
            try { method?.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Error  : Unity] {name} of {type.Name}: {e.InnerException}"); }
        }
    }
}
