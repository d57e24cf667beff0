// Stand-in for Unity's Object, GameObject, Component, Transform, ScriptableObject and Resources: a plain in-memory scene graph.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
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

        public override int GetHashCode() => instanceId;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        static bool IsNull(Object o) => (object)o == null || o.destroyed;

        // Like Unity, a destroyed object pretends to be null.
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Instantiate(original, null, false, default, default);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Instantiate(original, null, true, position, rotation);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
            => (T)Cloner.Instantiate(original, parent, false, default, default);

        /// <summary>
        /// Destruction takes effect at once: the object compares equal to null straight after this
        /// call, while Unity defers destroying it until the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!IsNull(obj))
            {
                obj.DestroyInternal();
            }
        }

        internal virtual void DestroyInternal()
        {
            destroyed = true;
        }

        internal static void Sweep() => live.RemoveAll(o => o.destroyed);
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal readonly Transform tr;
        internal bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            tr = new Transform();
            Attach(tr);
        }

        public Transform transform => tr;

        public bool activeSelf => active;

        public bool activeInHierarchy => active && !destroyed && (tr.parentT == null || tr.parentT.gameObject.activeInHierarchy);

        // Only ever used to deactivate prefab holders, so nothing wakes here.
        public void SetActive(bool value)
        {
            active = value;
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

        public T[] GetComponentsInChildren<T>(bool includeInactive)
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

        /// <summary>
        /// Checks self and every parent whatever their active state, while Unity's
        /// GetComponentInParent skips inactive GameObjects unless told to include them.
        /// </summary>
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

        public Transform transform => go.tr;

        // A component's name is its GameObject's name, as in Unity.
        public override string name
        {
            get { return go.name; }
            set { go.name = value; }
        }

        public T GetComponent<T>() => go.GetComponent<T>();

        public T[] GetComponents<T>() => go.GetComponents<T>();

        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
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

        public Transform parent => parentT;

        // Every caller passes worldPositionStays false: the local pose is kept.
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Reparent(parent);
        }

        internal void Reparent(Transform parent)
        {
            parentT?.children.Remove(this);
            parentT = parent;
            parent?.children.Add(this);
        }

        // A direct child by name; no caller passes a path.
        public Transform Find(string name) => children.Find(c => c.name == name);

        public Vector3 position
        {
            get { return parentT == null ? localPosition : parentT.position + localPosition; }
            set { localPosition = parentT == null ? value : value - parentT.position; }
        }

        public Quaternion rotation => parentT == null ? localRotation : parentT.rotation * localRotation;
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Built straight through the constructor, so no Awake or OnEnable runs, unlike Unity's
        /// CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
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
}
