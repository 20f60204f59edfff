// Stand-in for the Unity engine (UnityEngine): game objects and their components, the frame loop
// with coroutines, time, the screen and the bits of maths Odin's Knot uses. Unity can't be had
// here; this runs MonoBehaviours as the engine does, and draws nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _lastId;
        private readonly int _id = ++_lastId;
        private bool _destroyed;

        public int GetInstanceID()
        {
            return _id;
        }

        // As in Unity, a destroyed object is equal to null.
        public static bool operator ==(Object a, Object b)
        {
            return Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        }

        public static bool operator !=(Object a, Object b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Object o && this == o;
        }

        public override int GetHashCode()
        {
            return _id;
        }

        private static bool Alive(Object o)
        {
            return !ReferenceEquals(o, null) && !o._destroyed;
        }

        /// <summary>
        /// This takes effect at once here, OnDestroy included, so the object is null on the
        /// caller's next line; Unity destroys it after the current Update loop.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            obj._destroyed = true;
            if (obj is GameObject go)
            {
                foreach (Component c in go.Components.ToArray()) Destroy(c);
                foreach (Transform child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                go.transform.SetParent(null, false);
                GameObject.All.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
                Engine.Send(component, "OnDestroy");
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public string name;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            All.Add(this);
            foreach (Type type in components.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy
        {
            get { return activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        /// <summary>
        /// Only the flag changes here; Unity also sends OnEnable or OnDisable.
        /// </summary>
        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        // Awake runs at once, as it does on an active object.
        public Component AddComponent(Type type)
        {
            // Awake runs here even on an inactive object; Unity waits until the object is first
            // activated.
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            Engine.Send(c, "Awake");
            return c;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public T GetComponent<T>()
        {
            // Transform is not in Components here, so GetComponent<Transform>() gives null; Unity
            // returns the transform.
            return Components.OfType<T>().FirstOrDefault();
        }

        // Only active objects are found, as in Unity.
        public static GameObject Find(string name)
        {
            // Only a plain name match is made here; Unity's Find also reads '/' paths.
            return All.FirstOrDefault(g => g.name == name && g.activeInHierarchy);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform
        {
            get { return gameObject.transform; }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 position;
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored, and position is a plain field, not one worked out from
        /// the parents as Unity's is.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (parent != null) parent.Children.Remove(this);
            parent = p;
            if (p != null) p.Children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
    }

    public class MonoBehaviour : Component
    {
        // The first step runs now; after a yield it goes on once the next frame's Updates are done.
        public void StartCoroutine(IEnumerator routine)
        {
            // Whatever a step yields is ignored, so each yield waits exactly one frame; in Unity a
            // yielded WaitForSeconds or nested coroutine waits longer.
            if (routine.MoveNext()) Engine.Coroutines.Add((this, routine));
        }
    }

    /// <summary>
    /// What Unity keeps inside: the frame loop. The host calls RunFrame for each frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<(MonoBehaviour Owner, IEnumerator Routine)> Coroutines =
            new List<(MonoBehaviour, IEnumerator)>();

        // Update on every active behaviour, then the coroutines waiting for this frame,
        // then time moves on.
        public static void RunFrame(float deltaTime)
        {
            var waiting = Coroutines.ToArray();
            foreach (GameObject go in GameObject.All.ToArray())
                foreach (Component c in go.Components.ToArray())
                    if (c != null && go.activeInHierarchy) Send(c, "Update");
            foreach (var co in waiting)
                if (co.Owner == null || !co.Owner.gameObject.activeInHierarchy || !co.Routine.MoveNext())
                    Coroutines.Remove(co);
            Time.unscaledTime += deltaTime;
        }

        // Unity's messages (Awake, Update, OnDestroy): a behaviour's own method of that name,
        // private or not, declared by its class or one it derives from.
        internal static void Send(Component target, string message)
        {
            if (!(target is MonoBehaviour)) return;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = target.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, flags, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(target, null);
                    return;
                }
            }
        }
    }

    public static class Application
    {
        public static event Action quitting;

        // The program ends: quitting is raised, then every object is destroyed.
        public static void Quit()
        {
            quitting?.Invoke();
            foreach (GameObject go in GameObject.All.ToArray()) Object.Destroy(go);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero
        {
            get { return new Vector2(0f, 0f); }
        }

        public static Vector2 one
        {
            get { return new Vector2(1f, 1f); }
        }

        public float sqrMagnitude
        {
            get { return x * x + y * y; }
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

        public float sqrMagnitude
        {
            get { return x * x + y * y + z * z; }
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static float Distance(Vector3 a, Vector3 b)
        {
            return (float)Math.Sqrt((a - b).sqrMagnitude);
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public static int RoundToInt(float f)
        {
            return (int)Math.Round(f);
        }

        public static float Min(params float[] values)
        {
            return values.Min();
        }

        public static float Clamp01(float value)
        {
            return Math.Clamp(value, 0f, 1f);
        }

        public static float Abs(float f)
        {
            return Math.Abs(f);
        }
    }

    public enum KeyCode
    {
        None, Return, Escape, Quote,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public enum RenderMode { ScreenSpaceOverlay }

    public class Canvas : Component
    {
        public RenderMode renderMode;
        public int sortingOrder;
    }

    public class CanvasGroup : Component
    {
        public float alpha = 1f;
        public bool interactable = true;
        public bool blocksRaycasts = true;
    }

    public class Material
    {
    }
}
