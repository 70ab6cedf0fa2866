// Stand-in for the engine (UnityEngine): only what TameTweaks and the other stand-ins call. Objects,
// components and their lifecycle (Awake, Update, OnGUI, OnDestroy) really run; Engine.Frame steps one frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    /// <summary>
    /// Equality is not overloaded here, so a destroyed object still differs from null, unlike
    /// Unity, where a destroyed object compares equal to null.
    /// </summary>
    public class Object
    {
        private static int s_nextId;
        private readonly int _id = ++s_nextId;

        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        /// Destroys the object and its children at once, running OnDestroy on each component.
        public static void Destroy(GameObject gameObject)
        {
            // Everything is torn down before Destroy returns, unlike Unity, which defers
            // destruction to the end of the current frame.
            foreach (Transform child in gameObject.transform.children.ToList())
            {
                Destroy(child.gameObject);
            }
            gameObject.transform.SetParent(null, true);
            GameObject.s_all.Remove(gameObject);
            gameObject.destroyed = true;
            foreach (Component component in gameObject.components)
            {
                Engine.Send(component, "OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool destroyed;
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            s_all.Add(this);
        }

        public Transform transform { get; }
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// Activating runs the Awake that was held back on this object and its children.
        public void SetActive(bool value)
        {
            _active = value;
            if (activeInHierarchy)
            {
                foreach (Component component in GetComponentsInChildren<Component>())
                {
                    component.Wake();
                }
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            components.Add(component);
            if (activeInHierarchy)
            {
                component.Wake();
            }
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive = false) =>
            GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return new T[0];
            }
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(c => c.gameObject.GetComponentsInChildren<T>(includeInactive)))
                .ToArray();
        }

        public T GetComponentInParent<T>()
        {
            T found = GetComponent<T>();
            return found != null || transform.parent == null ? found : transform.parent.gameObject.GetComponentInParent<T>();
        }
    }

    public class Component : Object
    {
        private bool _awake;

        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        internal void Wake()
        {
            if (!_awake)
            {
                _awake = true;
                Engine.Send(this, "Awake");
            }
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 _local;

        public Transform parent { get; private set; }

        /// <summary>
        /// World position is only the parents' positions added to the local offset, and rotation
        /// and scale play no part, unlike Unity's Transform.
        /// </summary>
        public Vector3 position
        {
            get => parent == null ? _local : parent.position + _local;
            set => _local = parent == null ? value : value - parent.position;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
        }
    }

    /// The frame loop that the game's host would run.
    public static class Engine
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();

        /// One frame: time moves on, then Update and OnGUI run on every active behaviour, and the
        /// keys pressed for this frame are let go.
        public static void Frame(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            GUI.drawn.Clear();
            // Start, OnEnable and LateUpdate are never sent, and OnGUI runs once per frame,
            // whereas Unity calls OnGUI once per GUI event, at least for layout and for repaint.
            foreach (string message in new[] { "Update", "OnGUI" })
            {
                foreach (MonoBehaviour behaviour in GameObject.s_all.Where(o => o.activeInHierarchy)
                    .SelectMany(o => o.components).OfType<MonoBehaviour>().ToList())
                {
                    if (!behaviour.gameObject.destroyed)
                    {
                        Send(behaviour, message);
                    }
                }
            }
            Input.s_down.Clear();
        }

        /// Calls a lifecycle method the component's class (or a base class) declares, private or not.
        internal static void Send(Component component, string message)
        {
            Type type = component.GetType();
            if (!s_methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public |
                        BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                s_methods[(type, message)] = method;
            }
            // An exception from a lifecycle method goes on to the caller of Frame, Destroy or
            // AddComponent, whereas Unity logs it and carries on with the other behaviours.
            try
            {
                method?.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
        }
    }

    public static class Time
    {
        public static float time;
        public static float deltaTime;
    }

    public enum KeyCode
    {
        None,
        E,
        R
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> s_down = new HashSet<KeyCode>();

        /// Holds the key down during the next frame.
        public static void Press(KeyCode key) => s_down.Add(key);

        public static bool GetKeyDown(KeyCode key) => s_down.Contains(key);
    }

    public static class GUIUtility
    {
        public static int keyboardControl;
    }

    /// Immediate-mode GUI: records the text of what is drawn in the current frame.
    public static class GUI
    {
        public static readonly List<string> drawn = new List<string>();

        public static void Box(Rect position, string text) => drawn.Add(text);

        public static void Label(Rect position, string text) => drawn.Add(text);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public static float Distance(Vector3 a, Vector3 b)
        {
            Vector3 d = a - b;
            return (float)Math.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    public struct Quaternion
    {
        public static Quaternion identity => new Quaternion();
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => Math.Max(a, b);

        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        /// A point inside the sphere of radius 1.
        public static Vector3 insideUnitSphere
        {
            get
            {
                Vector3 p;
                do
                {
                    p = new Vector3((float)s_random.NextDouble() * 2f - 1f, (float)s_random.NextDouble() * 2f - 1f,
                        (float)s_random.NextDouble() * 2f - 1f);
                }
                while (Vector3.Distance(p, Vector3.zero) > 1f);
                return p;
            }
        }
    }

    /// Art is not shipped: a texture and a sprite are blank placeholders.
    public class Texture2D : Object
    {
        public Texture2D(int width, int height)
        {
        }
    }

    public class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }
}
