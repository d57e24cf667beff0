// Stand-in for Unity's Instantiate: deep-clones a GameObject hierarchy and copies fields by Unity's serialization rules.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal sealed class Cloner
    {
        // Returned for values Unity would not serialize: the clone keeps its initializer's value.
        static readonly object NotCopied = new object();
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        // Objects inside the cloned hierarchy map to their clones; plain objects map to their copies (cycle safety).
        readonly Dictionary<object, object> map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);

        internal static Object Instantiate(Object original, Transform parent, bool hasPose, Vector3 position, Quaternion rotation)
        {
            if (original == null)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.CloneInternal();
                copy.name = original.name + "(Clone)";
                return copy;
            }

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
            if (hasPose)
            {
                root.tr.position = position;
                root.tr.rotation = rotation;
            }
            if (root.activeInHierarchy)
            {
                root.WakeHierarchy();
            }
            return original is Component c ? (Object)cloner.map[c] : root;
        }

        GameObject CloneTree(GameObject source, List<KeyValuePair<Component, Component>> pairs)
        {
            var clone = new GameObject(source.name);
            clone.active = source.active;
            map[source] = clone;
            map[source.tr] = clone.tr;
            clone.tr.localPosition = source.tr.localPosition;
            clone.tr.localRotation = source.tr.localRotation;
            clone.tr.localScale = source.tr.localScale;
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

        internal void CopyFields(object source, object target, Type type)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    bool serialized = f.IsPublic || f.IsDefined(typeof(SerializeField), false);
                    if (!serialized || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false) || !IsSerializable(f.FieldType))
                    {
                        continue;
                    }
                    object value = Copy(f.GetValue(source));
                    if (value != NotCopied)
                    {
                        f.SetValue(target, value);
                    }
                }
            }
        }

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
            if (!t.IsValueType && map.TryGetValue(value, out object done))
            {
                return done;
            }
            if (value is Array array)
            {
                if (array.Rank != 1)
                {
                    return NotCopied;
                }
                Array copy = Array.CreateInstance(t.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++)
                {
                    copy.SetValue(Element(array.GetValue(i)), i);
                }
                return copy;
            }
            if (IsList(t))
            {
                var copy = (IList)Activator.CreateInstance(t);
                map[value] = copy;
                foreach (object item in (IList)value)
                {
                    copy.Add(Element(item));
                }
                return copy;
            }
            if (!IsPlain(t))
            {
                return NotCopied;
            }
            object result = t.IsValueType ? Activator.CreateInstance(t) : CreatePlain(t);
            if (!t.IsValueType)
            {
                map[value] = result;
            }
            CopyFields(value, result, t);
            return result;
        }

        object Element(object item)
        {
            object copy = Copy(item);
            return copy == NotCopied ? null : copy;
        }

        static object CreatePlain(Type t)
        {
            bool hasDefaultCtor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null;
            return hasDefaultCtor ? Activator.CreateInstance(t, true) : RuntimeHelpers.GetUninitializedObject(t);
        }

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);

        // Decided by the declared field type, as Unity does.
        static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (t.IsArray || IsList(t))
            {
                Type element = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
                bool nested = element.IsArray || IsList(element);
                return (!t.IsArray || t.GetArrayRank() == 1) && !nested && IsSerializable(element);
            }
            return IsPlain(t);
        }

        // User [Serializable] classes and structs; .NET's own "serializable" types (Dictionary, delegates...) are not Unity-serializable.
        static bool IsPlain(Type t)
        {
            bool marked = t.IsDefined(typeof(SerializableAttribute), false);
            bool system = t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System."));
            return marked && !system && !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t);
        }
    }
}
