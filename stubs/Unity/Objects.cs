// Stand-in for the Unity engine (UnityEngine): objects, game objects, components, behaviours, Time
// and the player loop. Not Unity itself: only what the plugin, the game stand-in and the host call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>Takes effect at the end of the current (or next) frame.</summary>
        public static void Destroy(Object obj) { if (!ReferenceEquals(obj, null)) PlayerLoop.Doomed.Add(obj); }

        /// <summary>
        /// Unlike Unity, this also returns components on inactive objects, and it never returns a
        /// GameObject itself, because it searches only component lists.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.Live.ToArray().SelectMany(g => g.Components).OfType<T>().ToArray();

        private static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        // A destroyed object compares equal to null, as in Unity.
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();
        private bool active = true;
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Live.Add(this);
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.gameObject = this;
            Components.Add(transform);
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// This only sets the flag: unlike Unity, no OnEnable or OnDisable runs on the behaviours
        /// of this object or its children.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            Components.Add(component);
            if (component is MonoBehaviour behaviour) PlayerLoop.Added(behaviour);
            return component;
        }

        public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.Components.OfType<T>());
            foreach (Transform child in go.transform.Children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;

        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (this is MonoBehaviour behaviour && gameObject.activeInHierarchy)
                    behaviour.Call(value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => isEnabled && gameObject.activeInHierarchy;
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();
        internal int Order;
        internal long Sequence;

        /// <summary>Runs a message method (Awake, Update, ...) that the behaviour declares, found by name.</summary>
        internal void Call(string message)
        {
            Type type = GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); }
        }
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time => (float)timeAsDouble;
        public static double timeAsDouble { get; private set; }
        /// <summary>
        /// With no time scale here, the unscaled values always equal the scaled ones; deltaTime
        /// also stays the frame's step inside FixedUpdate, where Unity gives the fixed step.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float unscaledTime => time;

        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            timeAsDouble += seconds;
        }
    }

    /// <summary>
    /// The engine's frame loop, for the host: each frame runs FixedUpdate, Update and LateUpdate on the
    /// enabled behaviours of active objects, ordered by DefaultExecutionOrder, then the frame's Destroy calls.
    /// </summary>
    public static class PlayerLoop
    {
        private static readonly List<MonoBehaviour> Behaviours = new();
        internal static readonly List<Object> Doomed = new();
        private static long sequence;

        internal static void Added(MonoBehaviour behaviour)
        {
            behaviour.Order = behaviour.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0;
            behaviour.Sequence = sequence++;
            Behaviours.Add(behaviour);
            // Awake runs at once even on an inactive object, where Unity holds it back until the
            // object is first activated.
            behaviour.Call("Awake");
            if (behaviour.isActiveAndEnabled) behaviour.Call("OnEnable");
        }

        public static void RunFrame(float seconds)
        {
            Time.Advance(seconds);
            // Start is never called, and FixedUpdate runs exactly once per frame, whereas Unity
            // calls Start before a behaviour's first Update and runs FixedUpdate on a fixed
            // timestep, zero or more times a frame.
            foreach (string message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (MonoBehaviour behaviour in Behaviours.OrderBy(b => b.Order).ThenBy(b => b.Sequence).ToArray())
                    if (!behaviour.destroyed && behaviour.isActiveAndEnabled) behaviour.Call(message);
            // Destroying may destroy more (OnDestroy handlers), so the queue is drained to the end.
            while (Doomed.Count > 0)
            {
                Object doomed = Doomed[0];
                Doomed.RemoveAt(0);
                Kill(doomed);
            }
        }

        private static void Kill(Object doomed)
        {
            if (doomed.destroyed) return;
            if (doomed is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray()) Kill(child.gameObject);
                go.transform.SetParent(null, false);
                foreach (Component component in go.Components.ToArray()) KillComponent(component);
                GameObject.Live.Remove(go);
                go.destroyed = true;
            }
            else if (doomed is Component component && !(component is Transform)) KillComponent(component);
            else if (!(doomed is Component)) doomed.destroyed = true;
        }

        private static void KillComponent(Component component)
        {
            if (component.destroyed) return;
            if (component is MonoBehaviour behaviour)
            {
                if (behaviour.isActiveAndEnabled) behaviour.Call("OnDisable");
                behaviour.Call("OnDestroy");
                Behaviours.Remove(behaviour);
            }
            if (!(component is Transform)) component.gameObject.Components.Remove(component);
            component.destroyed = true;
        }
    }
}
