// A stand-in for the Unity engine: the object model (Object, GameObject, Component, Behaviour,
// MonoBehaviour) with its hierarchy, life cycle hooks, Destroy and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        [NonSerialized] internal string m_Name;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] internal bool m_DestroyQueued;
        [NonSerialized] readonly int m_InstanceID = ++lastInstanceID;

        static int lastInstanceID;

        public string name
        {
            get => this is Component c ? c.gameObject.m_Name : m_Name;
            set
            {
                if (this is Component c)
                    c.gameObject.m_Name = value;
                else
                    m_Name = value;
            }
        }

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Instantiate of an asset that is not a GameObject or Component.
        internal virtual Object CloneAsset() => (Object)MemberwiseClone();

        public override bool Equals(object other) => other is Object o ? this == o : other == null && m_Destroyed;

        public override int GetHashCode() => m_InstanceID;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_Destroyed, bNull = b is null || b.m_Destroyed;
            if (aNull || bNull)
                return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !(o is null) && !o.m_Destroyed;

        public static void Destroy(Object obj) => Destroy(obj, 0);

        public static void Destroy(Object obj, float t)
        {
            if (obj)
                Scene.QueueDestroy(obj, t);
        }

        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null, null);

        public static Object Instantiate(Object original, Transform parent) => Cloner.Clone(original, parent, false, null, null);

        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) =>
            Cloner.Clone(original, parent, instantiateInWorldSpace, null, null);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation) =>
            Cloner.Clone(original, null, true, position, rotation);

        public static Object Instantiate(Object original, Vector3 position, Quaternion rotation, Transform parent) =>
            Cloner.Clone(original, parent, true, position, rotation);

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate((Object)original, parent);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Instantiate((Object)original, parent, worldPositionStays);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Instantiate((Object)original, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Instantiate((Object)original, position, rotation, parent);

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            var found = new List<T>();
            foreach (GameObject go in Scene.Live())
            {
                if (!go.activeInHierarchy)
                    continue;
                if (go is T t)
                    found.Add(t);
                foreach (Component c in go.m_Components)
                    if (c is T ct && !c.m_Destroyed)
                        found.Add(ct);
            }
            return found.ToArray();
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            T[] all = FindObjectsOfType<T>();
            return all.Length > 0 ? all[0] : null;
        }
    }

    public sealed class GameObject : Object
    {
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] internal bool m_Active = true;
        [NonSerialized] internal bool m_Asset;   // a prefab asset or part of one: no life cycle
        [NonSerialized] internal bool m_Live;    // registered in the scene

        public string tag = "Untagged";
        public int layer;
        public bool isStatic;

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool live, bool rect = false)
        {
            m_Name = name;
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            if (live)
                Scene.Register(this);
        }

        /// <summary>Stand-in only: an asset (prefab) object; it and its children get no life cycle and
        /// are not found by Find; Instantiate makes live scene copies.</summary>
        public static GameObject CreatePrefab(string name)
        {
            var go = new GameObject(name, false);
            go.m_Asset = true;
            Resources.Register(go);
            return go;
        }

        public GameObject gameObject => this;

        public Transform transform => m_Transform;

        public bool activeSelf => m_Active;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_Active)
                        return false;
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_Active == value)
                return;
            bool wasActive = activeInHierarchy;
            m_Active = value;
            if (!m_Live)
                return;
            if (!wasActive && activeInHierarchy)
                Scene.Activate(this);
            else if (wasActive && !value)
                Scene.Deactivate(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(m_Transform is RectTransform))
                m_Transform.ReplaceWith(new RectTransform());
            // Asking for a Transform returns the one the object already has in this stub; Unity
            // logs an error and returns null, since an object holds only one Transform.
            if (type == typeof(Transform) || type == typeof(RectTransform))
                return m_Transform;
            foreach (RequireComponent require in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type required in new[] { require.m_Type0, require.m_Type1, require.m_Type2 })
                    if (required != null && GetComponent(required) == null)
                        AddComponent(required);
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (m_Live && activeInHierarchy)
                Scene.Awaken(c);
            return c;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
                if (!c.m_Destroyed && type.IsInstanceOfType(c))
                    return c;
            return null;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
                if (c is T t && !c.m_Destroyed)
                    return t;
            return default;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Components)
                if (c is T t && !c.m_Destroyed)
                    list.Add(t);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy)
                return default;
            return FindInChildren<T>(this, includeInactive);
        }

        static T FindInChildren<T>(GameObject go, bool includeInactive)
        {
            T found = go.GetComponent<T>();
            if (found != null)
                return found;
            foreach (Transform child in go.m_Transform.m_Children)
                if (includeInactive || child.m_GameObject.m_Active)
                {
                    found = FindInChildren<T>(child.m_GameObject, includeInactive);
                    if (found != null)
                        return found;
                }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            if (includeInactive || activeInHierarchy)
                CollectInChildren(this, includeInactive, list);
            return list.ToArray();
        }

        static void CollectInChildren<T>(GameObject go, bool includeInactive, List<T> list)
        {
            foreach (Component c in go.m_Components)
                if (c is T t && !c.m_Destroyed)
                    list.Add(t);
            foreach (Transform child in go.m_Transform.m_Children)
                if (includeInactive || child.m_GameObject.m_Active)
                    CollectInChildren(child.m_GameObject, includeInactive, list);
        }

        public T GetComponentInParent<T>()
        {
            // Inactive objects on the way up are searched too in this stub; Unity by default skips
            // components on inactive GameObjects.
            for (Transform t = m_Transform; t != null; t = t.m_Parent)
            {
                T found = t.m_GameObject.GetComponent<T>();
                if (found != null)
                    return found;
            }
            return default;
        }

        public void SendMessage(string methodName, object value = null) => Messages.Send(this, methodName, value);

        public static GameObject Find(string name)
        {
            // Only an exact match on the object's own name is tried here; Unity also reads a name
            // containing '/' as a path through the hierarchy.
            foreach (GameObject go in Scene.Live())
                if (go.m_Name == name && go.activeInHierarchy)
                    return go;
            return null;
        }
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject.m_Transform;

        public bool CompareTag(string tag) => m_GameObject.tag == tag;

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        [SerializeField] bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value)
                    return;
                m_Enabled = value;
                if (this is MonoBehaviour mb && mb.m_Awake && !m_Destroyed && m_GameObject.m_Live && m_GameObject.activeInHierarchy)
                {
                    if (value)
                        Scene.CallEnable(mb);
                    else
                        Scene.CallDisable(mb);
                }
            }
        }

        public bool isActiveAndEnabled => m_Enabled && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool m_Awake;
        [NonSerialized] internal bool m_Started;
        [NonSerialized] internal bool m_OnEnableCalled;
        [NonSerialized] internal Magic m_Magic;

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutines.Start(this, routine);

        public void StopAllCoroutines() => Coroutines.StopAll(this);

        public void Invoke(string methodName, float time) => Coroutines.Invoke(this, methodName, time);
    }
}
