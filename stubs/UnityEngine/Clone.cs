// A stand-in for the Unity engine: Instantiate's deep copy. The object, its children and their
// components are copied; serialized fields (public or [SerializeField], not [NonSerialized]) are
// copied as Unity's serializer would, and references into the copied hierarchy point at the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

#pragma warning disable SYSLIB0050 // the serializer's own flags: [NonSerialized], [Serializable]

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();
        static readonly Dictionary<Type, bool> serializableCache = new Dictionary<Type, bool>();

        internal static Object Clone(Object original, Transform parent, bool worldSpace, Vector3? position, Quaternion? rotation)
        {
            if (original is null || original.m_Destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is Component component ? component.m_GameObject : original as GameObject;
            if (source == null)
            {
                Object copy = original.CloneAsset();
                copy.m_Name = original.m_Name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
                if (pair.Key is Component)
                    CopyFields(pair.Key, pair.Value, map);
            root.m_Name = source.m_Name + "(Clone)";

            Transform rt = root.m_Transform, st = source.m_Transform;
            if (position.HasValue)
            {
                rt.SetParent(parent, false);
                rt.position = position.Value;
                rt.rotation = rotation.Value;
            }
            else if (parent != null && !worldSpace)
                rt.SetParent(parent, false);
            else
            {
                rt.m_LocalPosition = st.position;
                rt.m_LocalRotation = st.rotation;
                rt.SetParent(parent, true);
            }

            if (!root.m_Asset)
            {
                RegisterTree(root);
                if (root.activeInHierarchy)
                    Scene.Activate(root);
            }
            return original is Component ? map[original] : root;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            Transform st = source.m_Transform;
            var go = new GameObject(source.m_Name, false, st is RectTransform)
            {
                m_Active = source.m_Active,
                tag = source.tag,
                layer = source.layer,
                isStatic = source.isStatic
            };
            Transform t = go.m_Transform;
            t.m_LocalPosition = st.m_LocalPosition;
            t.m_LocalRotation = st.m_LocalRotation;
            t.m_LocalScale = st.m_LocalScale;
            map[source] = go;
            map[st] = t;
            foreach (Component c in source.m_Components)
                if (c != st && !c.m_Destroyed)
                {
                    var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.m_GameObject = go;
                    go.m_Components.Add(copy);
                    map[c] = copy;
                }
            foreach (Transform child in st.m_Children)
                if (!child.m_Destroyed)
                {
                    GameObject childCopy = CloneTree(child.m_GameObject, map);
                    childCopy.m_Transform.m_Parent = t;
                    t.m_Children.Add(childCopy.m_Transform);
                }
            return go;
        }

        static void RegisterTree(GameObject go)
        {
            Scene.Register(go);
            foreach (Transform child in go.m_Transform.m_Children)
                RegisterTree(child.m_GameObject);
        }

        static void CopyFields(object source, object target, Dictionary<Object, Object> map, int depth = 0)
        {
            foreach (FieldInfo f in SerializedFields(source.GetType()))
                f.SetValue(target, CopyValue(f.GetValue(source), map, depth));
        }

        static object CopyValue(object value, Dictionary<Object, Object> map, int depth)
        {
            // A null value stays null, also for a field of a plain [Serializable] class, whereas
            // Unity's serializer gives such a field a new default instance on the copy.
            if (value == null)
                return null;
            if (value is Object o)
                return map.TryGetValue(o, out Object mapped) ? mapped : o;
            Type type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string || (type.Assembly == typeof(Object).Assembly && !type.IsArray))
                return value;
            if (value is Array array)
            {
                Array copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                    copy.SetValue(CopyValue(array.GetValue(i), map, depth), i);
                return copy;
            }
            if (value is IList list && type.IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (object item in list)
                    copy.Add(CopyValue(item, map, depth));
                return copy;
            }
            if (depth >= 10)
                return null;
            object target = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true)
                : RuntimeHelpers.GetUninitializedObject(type);
            CopyFields(value, target, map, depth + 1);
            return target;
        }

        static FieldInfo[] SerializedFields(Type type)
        {
            if (fieldCache.TryGetValue(type, out FieldInfo[] fields))
                return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && IsSerializable(f.FieldType))
                        list.Add(f);
            return fieldCache[type] = list.ToArray();
        }

        // The field types Unity's serializer keeps.
        static bool IsSerializable(Type type)
        {
            if (serializableCache.TryGetValue(type, out bool result))
                return result;
            serializableCache[type] = false;
            // Engine types count only when they are serializable structs, so a field holding an
            // engine class is skipped in this stub, whereas Unity's serializer keeps some such
            // classes, for example AnimationCurve and Gradient.
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type))
                result = true;
            else if (type.IsArray)
                result = type.GetArrayRank() == 1 && IsElement(type.GetElementType());
            else if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                result = IsElement(type.GetGenericArguments()[0]);
            else if (type.Assembly == typeof(Object).Assembly)
                result = type.IsValueType && type.IsSerializable;
            else
                result = type.IsSerializable && !type.IsAbstract && !type.IsGenericType && !typeof(Delegate).IsAssignableFrom(type)
                    && type.Assembly != typeof(object).Assembly && !(type.Namespace ?? string.Empty).StartsWith("System");
            return serializableCache[type] = result;
        }

        static bool IsElement(Type type) =>
            !type.IsArray && !(type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) && IsSerializable(type);
    }
}
