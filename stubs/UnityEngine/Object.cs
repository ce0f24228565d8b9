// Stand-in for UnityEngine's object model: Object, GameObject, Component, Transform and MonoBehaviour.
// There is no scene or renderer; a destroyed object compares equal to null, as in the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        DontSave = 52,
        HideAndDontSave = 61
    }

    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private bool _destroyed;

        protected Object() { Live.Add(this); }

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        public static void Destroy(Object obj)
        {
            // Takes effect at once here, whereas Unity delays destruction until after the current
            // Update loop.
            if (obj == null) return;
            obj._destroyed = true;
            Live.Remove(obj);
            obj.OnDestroyed();
        }

        /// <summary>Scenes are never unloaded here, so every object already survives.</summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (Object item in Live)
            {
                T match = item as T;
                if (match != null) found.Add(match);
            }
            return found.ToArray();
        }

        internal virtual void OnDestroyed() { }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a._destroyed;
            bool bNull = ReferenceEquals(b, null) || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }

        public override bool Equals(object other) { return ReferenceEquals(this, other); }

        public override int GetHashCode() { return base.GetHashCode(); }
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = (Transform)AddComponent(typeof(Transform));
        }

        public Transform transform { get; private set; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            _components.Add(component);
            MonoBehaviour behaviour = component as MonoBehaviour;
            // Only Awake is sent here; Unity also sends OnEnable at once and Start before the
            // first Update, which this engine never calls.
            if (behaviour != null) behaviour.Call("Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component { return (T)GetComponent(typeof(T)); }

        public Component GetComponent(Type type)
        {
            foreach (Component component in _components)
            {
                if (type.IsInstanceOfType(component)) return component;
            }
            return null;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.Children()) Destroy(child.gameObject);
            foreach (Component component in _components.ToArray()) Destroy(component);
            transform.SetParent(null, true);
        }

        internal void Remove(Component component) { _components.Remove(component); }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }

        internal override void OnDestroyed() { if (!ReferenceEquals(gameObject, null)) gameObject.Remove(this); }
    }

    /// <summary>Position only: the stand-in has no rotation or scale.</summary>
    public sealed class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();

        public Transform parent { get; private set; }

        public Vector3 localPosition { get; set; }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.position + localPosition; }
            set { localPosition = parent == null ? value : value - parent.position; }
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            if (parent != null) parent._children.Remove(this);
            parent = newParent;
            if (newParent != null) newParent._children.Add(this);
            if (worldPositionStays) position = world;
        }

        public Vector3 InverseTransformPoint(Vector3 worldPoint) { return worldPoint - position; }

        internal Transform[] Children() { return _children.ToArray(); }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        internal readonly IEnumerator Routine;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; Routine = routine; }
    }

    public class MonoBehaviour : Component
    {
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> Messages = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();

        /// <summary>Runs the routine up to its first yield now; EngineLoop.Step resumes it on later frames.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            if (routine.MoveNext()) EngineLoop.Coroutines.Add(coroutine);
            return coroutine;
        }

        internal void Call(string message)
        {
            KeyValuePair<Type, string> id = new KeyValuePair<Type, string>(GetType(), message);
            MethodInfo method;
            if (!Messages.TryGetValue(id, out method))
            {
                for (Type type = GetType(); type != null && method == null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[id] = method;
            }
            // An exception thrown by the message escapes, wrapped in TargetInvocationException,
            // and stops the caller, whereas Unity logs such an exception and goes on with the
            // other objects.
            if (method != null) method.Invoke(this, null);
        }

        internal override void OnDestroyed()
        {
            Call("OnDestroy");
            base.OnDestroyed();
        }
    }
}
