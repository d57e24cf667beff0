// Stand-in for Unity's Instantiate: deep-clones a GameObject hierarchy and copies fields by Unity's serialization rules.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal sealed class Cloner
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Objects inside the cloned hierarchy map to their clones.
        readonly Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

        internal static Object Instantiate(Object original, Transform parent, bool hasPose, Vector3 position, Quaternion rotation)
        {
            // Of the objects outside a scene, only meshes are instantiated.
            if (original is Mesh mesh)
            {
                Mesh copy = mesh.CloneInternal();
                copy.name = mesh.name + "(Clone)";
                return copy;
            }

            var source = (GameObject)original;
            var cloner = new Cloner();
            var pairs = new List<KeyValuePair<Component, Component>>();
            GameObject root = cloner.CloneTree(source, pairs);
            root.name = source.name + "(Clone)";
            // Fields are copied only once every clone exists, so references into the hierarchy can be remapped.
            foreach (KeyValuePair<Component, Component> pair in pairs)
            {
                cloner.CopyFields(pair.Key, pair.Value, pair.Key.GetType());
            }
            if (parent != null)
            {
                root.tr.Reparent(parent);
            }
            // A posed clone has no parent, so its pose is its local one.
            if (hasPose)
            {
                root.tr.localPosition = position;
                root.tr.localRotation = rotation;
            }
            if (root.activeInHierarchy)
            {
                root.WakeHierarchy();
            }
            return root;
        }

        GameObject CloneTree(GameObject source, List<KeyValuePair<Component, Component>> pairs)
        {
            var clone = new GameObject(source.name);
            clone.active = source.active;
            map[source] = clone;
            map[source.tr] = clone.tr;
            clone.tr.localPosition = source.tr.localPosition;
            clone.tr.localRotation = source.tr.localRotation;
            foreach (Component c in source.components)
            {
                if (c is Transform)
                {
                    continue;
                }
                // Created like Unity does, so field initializers run before serialized values land.
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                clone.Attach(copy);
                map[c] = copy;
                pairs.Add(new KeyValuePair<Component, Component>(c, copy));
            }
            foreach (Transform child in source.tr.children)
            {
                CloneTree(child.gameObject, pairs).tr.Reparent(clone.tr);
            }
            return clone;
        }

        void CopyFields(object source, object target, Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    bool serialized = f.IsPublic || f.IsDefined(typeof(SerializeField), false);
                    if (serialized && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && IsSerializable(f.FieldType))
                    {
                        f.SetValue(target, Copy(f.GetValue(source)));
                    }
                }
            }
        }

        // Plain objects and arrays get copies of their own; objects of the hierarchy map to their clones.
        object Copy(object value)
        {
            if (value == null)
            {
                return null;
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || value is string)
            {
                return value;
            }
            if (value is Object obj)
            {
                return map.TryGetValue(obj, out object clone) ? clone : obj;
            }
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(Copy(array.GetValue(i)), i);
                }
                return copy;
            }
            object result = Activator.CreateInstance(t, true);
            CopyFields(value, result, t);
            return result;
        }

        // Decided by the declared field type, as Unity does.
        static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            return t.IsArray ? IsSerializable(t.GetElementType()) : IsPlain(t);
        }

        // User [Serializable] classes and structs; .NET's own "serializable" types (Dictionary...) are not Unity-serializable.
        static bool IsPlain(Type t)
        {
            bool marked = t.IsDefined(typeof(SerializableAttribute), false);
            bool system = t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System."));
            return marked && !system;
        }
    }
}
