// Stand-in for the Unity engine: UnityEngine.Object, ScriptableObject and the attributes the game uses.
using System;

namespace UnityEngine
{
    /// <summary>Base of every engine object. A destroyed object compares equal to null, as in Unity.</summary>
    public class Object
    {
        static int nextId;
        readonly int id = ++nextId;
        internal bool destroyed, destroyQueued;
        string objName = "";

        public virtual string name { get => objName; set => objName = value ?? ""; }
        public override string ToString() => name + " (" + GetType().FullName + ")";
        public override int GetHashCode() => id;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && !Alive(this);

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = !Alive(a), bNull = !Alive(b);
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);

        /// <summary>Destroys at the end of the current frame, like Unity.</summary>
        public static void Destroy(Object obj)
        {
            if (!Alive(obj) || obj.destroyQueued) return;
            obj.destroyQueued = true;
            PlayerLoopHost.QueueDestroy(obj);
        }
        public static void DestroyImmediate(Object obj)
        {
            if (!Alive(obj)) return;
            obj.DestroyNow();
        }
        /// <summary>Marks the object dead; GameObject and Component take their parts down too.</summary>
        internal virtual void DestroyNow() { destroyed = true; }

        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>Any live component of type T on an active GameObject, or null.</summary>
        public static T FindAnyObjectByType<T>() where T : Object
        {
            var all = PlayerLoopHost.InHierarchyOrder<T>();
            return all.Count > 0 ? all[0] : null;
        }
    }

    /// <summary>A data asset; CreateInstance builds one (the game's assets declare no Awake or OnEnable to run).</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false)]
    public class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
        internal RuntimeInitializeLoadType loadType { get; }
    }

    /// <summary>Marks a non-public field JsonUtility writes and reads.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute { }
}
