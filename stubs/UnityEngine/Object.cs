// Stand-in for Unity's Object, GameObject, Component, Transform, ScriptableObject, Resources and Debug: a plain in-memory scene graph.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }

    public class Object
    {
        static int nextId;
        // Every live Object, so Resources.FindObjectsOfTypeAll can see them; destroyed ones are swept lazily.
        internal static readonly List<Object> live = new List<Object>();
        int instanceId = ++nextId;
        string objectName = "";
        internal bool destroyed;

        public Object()
        {
            live.Add(this);
        }

        public virtual string name
        {
            get { return objectName; }
            set { objectName = value; }
        }

        public int GetInstanceID() => instanceId;

        public override string ToString() => name;

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        static bool IsNull(Object o) => (object)o == null || o.destroyed;

        // Like Unity, a destroyed object pretends to be null.
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsNull(o);

        public static Object Instantiate(Object original) => Cloner.Instantiate(original, null, false, default, default);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Instantiate(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)Cloner.Instantiate(original, parent, false, default, default);

        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                obj.DestroyInternal();
            }
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
        }

        internal virtual void DestroyInternal()
        {
            destroyed = true;
        }

        // Instantiate of a non-scene object; subclasses holding arrays override to deep-copy them.
        internal virtual Object CloneInternal() => ShallowCopy();

        internal Object ShallowCopy()
        {
            var copy = (Object)MemberwiseClone();
            copy.instanceId = ++nextId;
            copy.destroyed = false;
            live.Add(copy);
            return copy;
        }

        internal static void Sweep() => live.RemoveAll(o => o.destroyed);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly Transform tr;
        internal bool active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            tr = new Transform();
            Attach(tr);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type t in components)
            {
                AddComponent(t);
            }
        }

        public Transform transform => tr;

        public bool activeSelf => active;

        public bool activeInHierarchy => active && !destroyed && (tr.parentT == null || tr.parentT.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            if (activeInHierarchy)
            {
                WakeHierarchy();
            }
        }

        // Behaviours that were inactive at creation get their Awake when they first become active.
        internal void WakeHierarchy()
        {
            foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>(false))
            {
                b.CallAwake();
            }
        }

        internal void Attach(Component c)
        {
            c.go = this;
            components.Add(c);
            if (c is MonoBehaviour b)
            {
                EngineLoop.Register(b);
            }
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T found)
                {
                    return found;
                }
            }
            return default;
        }

        public Component GetComponent(Type type) => components.Find(type.IsInstanceOfType);

        public T[] GetComponents<T>()
        {
            var result = new List<T>();
            foreach (Component c in components)
            {
                if (c is T found)
                {
                    result.Add(found);
                }
            }
            return result.ToArray();
        }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var result = new List<T>();
            Collect(result, includeInactive);
            return result.ToArray();
        }

        // Self first, then each child depth-first, as Unity orders them.
        void Collect<T>(List<T> result, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy)
            {
                return;
            }
            foreach (Component c in components)
            {
                if (c is T found)
                {
                    result.Add(found);
                }
            }
            foreach (Transform child in tr.children)
            {
                child.gameObject.Collect(result, includeInactive);
            }
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = tr; t != null; t = t.parentT)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null)
                {
                    return found;
                }
            }
            return default;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform))
            {
                return tr;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b && activeInHierarchy)
            {
                b.CallAwake();
            }
            return c;
        }

        internal override void DestroyInternal()
        {
            if (destroyed)
            {
                return;
            }
            foreach (Transform child in tr.children.ToArray())
            {
                child.gameObject.DestroyInternal();
            }
            foreach (Component c in components)
            {
                c.destroyed = true;
            }
            tr.Reparent(null);
            destroyed = true;
        }
    }

    public class Component : Object
    {
        internal GameObject go;

        public GameObject gameObject => go;

        public Transform transform => go?.tr;

        // A component's name is its GameObject's name, as in Unity.
        public override string name
        {
            get { return go != null ? go.name : base.name; }
            set
            {
                if (go != null)
                {
                    go.name = value;
                }
                else
                {
                    base.name = value;
                }
            }
        }

        public T GetComponent<T>() => go.GetComponent<T>();

        public Component GetComponent(Type type) => go.GetComponent(type);

        public T[] GetComponents<T>() => go.GetComponents<T>();

        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>();

        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);

        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();

        internal override void DestroyInternal()
        {
            if (this is Transform)
            {
                Debug.LogError("Can't destroy Transform component of '" + name + "'. Destroy the GameObject instead.");
                return;
            }
            go?.components.Remove(this);
            base.DestroyInternal();
        }
    }

    // Positions compose by plain addition (parent rotation and scale are ignored), which is all the callers need.
    public class Transform : Component
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
        }

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get { return parentT; }
            set { SetParent(value, true); }
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            for (Transform t = parent; t != null; t = t.parentT)
            {
                if (ReferenceEquals(t, this))
                {
                    Debug.LogError("Cannot parent '" + name + "' under itself or its own child.");
                    return;
                }
            }
            Vector3 pos = position;
            Quaternion rot = rotation;
            Reparent(parent);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
            }
            if (go != null && go.activeInHierarchy)
            {
                go.WakeHierarchy();
            }
        }

        internal void Reparent(Transform parent)
        {
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (t.parentT != null)
                {
                    t = t.parentT;
                }
                return t;
            }
        }

        public int childCount => children.Count;

        public Transform GetChild(int index) => children[index];

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.Find(c => c.name == part);
                if (current == null)
                {
                    return null;
                }
            }
            return current;
        }

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.position + localPosition; }
            set { localPosition = parentT == null ? value : value - parentT.position; }
        }

        public Quaternion rotation
        {
            get { return parentT == null ? localRotation : parentT.rotation * localRotation; }
            set { localRotation = parentT == null ? value : Quaternion.Inverse(parentT.rotation) * value; }
        }

        public Vector3 forward => rotation * Vector3.forward;
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);

        internal override Object CloneInternal()
        {
            ScriptableObject copy = CreateInstance(GetType());
            new Cloner().CopyFields(this, copy, GetType());
            return copy;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            Object.Sweep();
            var result = new List<T>();
            foreach (Object o in Object.live)
            {
                if (o is T found)
                {
                    result.Add(found);
                }
            }
            return result.ToArray();
        }
    }

    // Unity's console is stderr here, so test output on stdout stays clean.
    public static class Debug
    {
        public static void Log(object message) => Console.Error.WriteLine(message);

        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);

        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
