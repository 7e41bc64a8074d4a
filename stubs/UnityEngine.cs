// Stand-in for the Unity engine (UnityEngine): the members the checkers scripts call, and a
// small host loop (Engine) that plays the part of Unity's player loop. Not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the UnityEngine members the scripts use; every GameObject adds itself to
    /// Engine.Objects when constructed, and the physics, camera and component lookups scan that
    /// list or the transform tree rather than a real scene.
    /// </summary>
    public class Object
    {
        public virtual string name { get; set; }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public string tag = "Untagged";
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Engine.Objects.Add(this);
        }

        /// <summary>
        /// Only sets the flag, unlike Unity, which also sends OnEnable and OnDisable; children of
        /// an inactive object still count as active here.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        /// <summary>
        /// Runs no Awake or OnEnable, unlike Unity, which calls them during AddComponent; here they
        /// come at the next Engine.Step.
        /// </summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T component = t.gameObject.GetComponent<T>();
                if (component != null)
                    return component;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            Collect(transform, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, List<T> found)
        {
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (Transform child in t.children)
                Collect(child, found);
        }
    }

    public class Transform : Component
    {
        /// <summary>
        /// A world position with no link to the parent: moving a parent does not move its children,
        /// unlike Unity.
        /// </summary>
        public Vector3 position;
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentTransform;

        public Transform parent
        {
            get => parentTransform;
            set
            {
                parentTransform?.children.Remove(this);
                parentTransform = value;
                value?.children.Add(this);
            }
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;
        public void StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(routine);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public class Material : Object { }

    public class Renderer : Component
    {
        public Material material;
    }

    // A unit-square collider around its object's position.
    public class Collider : Component { }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
    }

    public static class Physics
    {
        // Rays go straight down (see Camera): the hit is the active collider under the ray's origin.
        public static bool Raycast(Ray ray, out RaycastHit hitInfo)
        {
            // Takes the first matching collider in creation order, not the nearest along the ray
            // as Unity does.
            hitInfo = new RaycastHit
            {
                collider = Engine.Objects.Where(o => o.activeSelf)
                    .Select(o => o.GetComponent<Collider>())
                    .FirstOrDefault(c => c != null
                        && Math.Abs(c.transform.position.x - ray.origin.x) <= 0.5f
                        && Math.Abs(c.transform.position.z - ray.origin.z) <= 0.5f)
            };
            return hitInfo.collider != null;
        }
    }

    // The camera looks straight down on the board: screen point (x, y) is board position (x, z = y).
    public class Camera : Component
    {
        public static Camera main => Engine.Objects.Where(o => o.tag == "MainCamera")
            .Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null);

        public Ray ScreenPointToRay(Vector3 pos) =>
            new Ray(new Vector3(pos.x, transform.position.y, pos.y), new Vector3(0, -1, 0));
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogFormat(string format, params object[] args) => Console.WriteLine(format, args);
    }

    public class HideInInspector : Attribute { }

    public abstract class CustomYieldInstruction
    {
        public abstract bool keepWaiting { get; }
    }

    public class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) => this.predicate = predicate;
        public override bool keepWaiting => !predicate();
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) => until = Engine.Realtime + time;
        public override bool keepWaiting => Engine.Realtime < until;
    }

    // The host loop. One Step is one fixed step: it starts the active behaviours not yet started
    // (Awake, OnEnable, then Start), applies that step's typed line (see UnityEngine.InputSystem),
    // calls FixedUpdate and resumes the coroutines. As in Unity, an exception in a script is
    // logged and the loop goes on.
    public static class Engine
    {
        public static readonly List<GameObject> Objects = new List<GameObject>();
        static readonly List<IEnumerator> coroutines = new List<IEnumerator>();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static float clockMovedOn;

        public static float Realtime => (float)clock.Elapsed.TotalSeconds + clockMovedOn;
        public static void MoveClock(float seconds) => clockMovedOn += seconds;

        public static void Clear()
        {
            Objects.Clear();
            coroutines.Clear();
            InputAction.Enabled.Clear();
        }

        public static void Step(string input = null)
        {
            var starting = Behaviours().Where(b => !b.started).ToList();
            foreach (MonoBehaviour b in starting)
            {
                b.started = true;
                Send(b, "Awake");
                Send(b, "OnEnable");
            }
            foreach (MonoBehaviour b in starting)
                Send(b, "Start");

            Keyboard.current.Type(input);
            if (input != null && input.StartsWith("click "))
                Call(() => Click(input));

            foreach (MonoBehaviour b in Behaviours().Where(b => b.started))
                Send(b, "FixedUpdate");

            foreach (IEnumerator routine in coroutines.ToList())
            {
                if (routine.Current is CustomYieldInstruction wait && wait.keepWaiting)
                    continue;
                if (!Advance(routine))
                    coroutines.Remove(routine);
            }
        }

        internal static void StartCoroutine(IEnumerator routine)
        {
            if (Advance(routine))
                coroutines.Add(routine);
        }

        // "click X Y": the press performs the mouse button's actions, the release sends OnMouseUp
        // to the behaviours of the object under the pointer.
        static void Click(string input)
        {
            string[] words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var point = new Vector2(float.Parse(words[1], CultureInfo.InvariantCulture),
                                    float.Parse(words[2], CultureInfo.InvariantCulture));
            Mouse.current.position.value = point;
            InputAction.Perform("<Mouse>/leftButton");
            if (Physics.Raycast(Camera.main.ScreenPointToRay(point), out RaycastHit hit))
                foreach (MonoBehaviour b in hit.collider.gameObject.components.OfType<MonoBehaviour>().ToList())
                    Send(b, "OnMouseUp");
        }

        static List<MonoBehaviour> Behaviours() =>
            Objects.Where(o => o.activeSelf).SelectMany(o => o.components.OfType<MonoBehaviour>()).ToList();

        static bool Advance(IEnumerator routine)
        {
            bool more = false;
            Call(() => more = routine.MoveNext());
            return more;
        }

        static void Send(MonoBehaviour target, string method)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                MethodInfo m = type.GetMethod(method, flags, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    Call(() => m.Invoke(target, null));
                    return;
                }
            }
        }

        static void Call(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.Log((e as TargetInvocationException)?.InnerException ?? e);
            }
        }
    }
}
