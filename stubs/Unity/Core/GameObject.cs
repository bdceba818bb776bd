// Stand-in for the Unity engine: GameObject, Component, Behaviour, MonoBehaviour and their lifecycle.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform tf;
        bool selfActive = true;

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.Exists(components, t => typeof(RectTransform).IsAssignableFrom(t));
            tf = rect ? new RectTransform() : new Transform();
            Attach(tf);
            PlayerLoopHost.AddRoot(tf);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => tf;
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => selfActive;
        public bool activeInHierarchy => selfActive && (tf.parent == null || tf.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            // Calling SetActive on a destroyed GameObject returns here without effect in this
            // stub, while Unity throws a MissingReferenceException.
            if (selfActive == value || destroyed) return;
            bool was = activeInHierarchy;
            selfActive = value;
            bool now = activeInHierarchy;
            if (was != now) Lifecycle.ActivationChanged(this, now);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && !(tf is RectTransform)) tf.BecomeRect(this);
                return tf;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            if (c is INeedsRectTransform && !(tf is RectTransform)) tf.BecomeRect(this);
            Attach(c);
            if (c is MonoBehaviour mb) Lifecycle.Added(mb);
            return c;
        }
        internal void Attach(Component c)
        {
            c.go = this;
            if (c is Transform t && components.Count > 0 && components[0] is Transform) components[0] = t;
            else components.Add(c);
            c.Attached();
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var l = new List<T>();
            foreach (var c in components) if (!c.destroyed && c is T t) l.Add(t);
            return l.ToArray();
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            if (activeInHierarchy) Lifecycle.ActivationChanged(this, false);
            TearDown();
            tf.SetParentRaw(null);
        }
        void TearDown()
        {
            for (int i = tf.childCount - 1; i >= 0; i--) if (!tf.GetChild(i).gameObject.destroyed) tf.GetChild(i).gameObject.TearDown();
            // Components here are only marked destroyed and get no OnDestroy message, unlike
            // Unity, which calls OnDestroy on each behaviour that had its Awake.
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
        }
    }

    /// <summary>Components that bring a RectTransform with them (UI parts, Canvas), as RequireComponent does in Unity.</summary>
    internal interface INeedsRectTransform { }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.tf;
        /// <summary>Called once the component sits on its GameObject.</summary>
        internal virtual void Attached() { }
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }

        public T GetComponent<T>() => go.GetComponent<T>();
        /// <summary>The first T on this GameObject or below it, depth first (active ones only unless includeInactive).</summary>
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            var all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var l = new List<T>();
            Gather(transform, l, includeInactive);
            return l.ToArray();
        }
        static void Gather<T>(Transform t, List<T> l, bool includeInactive)
        {
            if (!includeInactive && !t.go.activeInHierarchy) return;
            l.AddRange(t.go.GetComponents<T>());
            foreach (var ch in t.children) Gather(ch, l, includeInactive);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parentTf)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                var c = t.go.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            // In this stub, destroying a Transform takes its whole GameObject down, while Unity
            // refuses to destroy a Transform component, logs an error and leaves both alive.
            if (this is Transform) { go.DestroyNow(); return; }
            if (this is MonoBehaviour mb && mb.awoken && mb.enabled && go.activeInHierarchy) Lifecycle.Call(mb, "OnDisable");
            // A behaviour destroyed on its own gets no OnDestroy message in this stub, unlike
            // Unity, which sends one if its Awake ran.
            destroyed = true;
            go.components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled
        {
            get => on;
            set
            {
                if (on == value) return;
                on = value;
                if (this is MonoBehaviour mb && mb.awoken && go != null && go.activeInHierarchy && !destroyed)
                    Lifecycle.Call(mb, value ? "OnEnable" : "OnDisable");
            }
        }
        internal bool isActiveAndEnabled => on && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal Lifecycle.Messages messages;
    }

    /// <summary>Calls the messages (Awake, OnEnable, Update ...) a class declares, at any access level, as Unity does.</summary>
    static class Lifecycle
    {
        static readonly Dictionary<(Type, string), MethodInfo> cache = new Dictionary<(Type, string), MethodInfo>();
        static readonly Dictionary<Type, Messages> perType = new Dictionary<Type, Messages>();

        /// <summary>The per-frame messages a behaviour's class declares (null where it has none).</summary>
        internal sealed class Messages { public MethodInfo start, update, lateUpdate; }

        internal static MethodInfo Find(Type type, string message)
        {
            if (cache.TryGetValue((type, message), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            cache[(type, message)] = m;
            return m;
        }

        internal static void Call(Object o, string message) => Invoke(o, Find(o.GetType(), message));
        internal static void Invoke(Object o, MethodInfo m)
        {
            if (m == null) return;
            try { m.Invoke(o, null); }
            catch (TargetInvocationException e) { PlayerLoopHost.Report(e.InnerException ?? e); }
        }

        /// <summary>AddComponent: Awake and OnEnable at once when the GameObject is active; Start waits for the next update.</summary>
        internal static void Added(MonoBehaviour mb)
        {
            var t = mb.GetType();
            if (!perType.TryGetValue(t, out mb.messages))
                perType[t] = mb.messages = new Messages { start = Find(t, "Start"), update = Find(t, "Update"), lateUpdate = Find(t, "LateUpdate") };
            PlayerLoopHost.Track(mb);
            if (!mb.gameObject.activeInHierarchy) return;
            mb.awoken = true;
            Call(mb, "Awake");
            if (mb.enabled && !mb.destroyed && mb.gameObject.activeInHierarchy) Call(mb, "OnEnable");
        }

        /// <summary>A GameObject (and with it its active children) turned active or inactive in the hierarchy.</summary>
        internal static void ActivationChanged(GameObject go, bool active)
        {
            var list = new List<GameObject>();
            Collect(go, list);
            foreach (var g in list)
                foreach (var c in g.components.ToArray())
                {
                    if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                    if (active)
                    {
                        if (!g.activeInHierarchy) break;
                        if (!mb.awoken) { mb.awoken = true; Call(mb, "Awake"); }
                        if (mb.enabled && !mb.destroyed && g.activeInHierarchy) Call(mb, "OnEnable");
                    }
                    else if (mb.awoken && mb.enabled) Call(mb, "OnDisable");
                }
        }
        static void Collect(GameObject g, List<GameObject> list)
        {
            list.Add(g);
            for (int i = 0; i < g.tf.childCount; i++)
            {
                var c = g.tf.GetChild(i).gameObject;
                if (c.activeSelf) Collect(c, list);
            }
        }
    }
}
