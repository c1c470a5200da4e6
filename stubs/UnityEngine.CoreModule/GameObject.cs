// Stand-in for UnityEngine.GameObject: a named node holding a Transform and components,
// with active state that drives the components' Awake/OnEnable/OnDisable.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal bool m_ActiveSelf = true;
        private Transform m_Transform;
        private int m_Layer;
        private string m_Tag = "Untagged";

        public GameObject(string name)
        {
            m_Name = name ?? "";
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            Engine.RegisterGameObject(this);
        }

        /// <summary>Clone construction: no transform yet, not registered.</summary>
        internal GameObject(bool forClone)
        {
        }

        internal void SetTransformForClone(Transform t)
        {
            m_Transform = t;
            t.m_GameObject = this;
            m_Components.Add(t);
        }

        public Transform transform => m_Transform;

        public int layer
        {
            get => m_Layer;
            // Any int is stored here, while Unity accepts only layers 0 to 31 and reports an error
            // for any other value.
            set => m_Layer = value;
        }

        public string tag
        {
            get => m_Tag;
            // Any string is stored here and null becomes "Untagged", while Unity throws for a tag
            // that is not in the project's tag list.
            set => m_Tag = value ?? "Untagged";
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; !(t is null); t = t.m_Parent)
                {
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                }
                return true;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            Engine.RefreshActive(this);
        }

        // Components

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (componentType == typeof(Transform)) return m_Transform;
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                // Only m_Type0 is read here, while Unity's RequireComponent can name up to three
                // types and adds each one that is missing.
                if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            }
            Component c = Engine.CreateComponent(componentType);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is MonoBehaviour mb) Engine.RegisterBehaviour(mb, true);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T t) return t;
            }
            return default(T);
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponents<T>()
        {
            List<T> list = new List<T>();
            foreach (Component c in m_Components)
            {
                if (!c.m_Destroyed && c is T t) list.Add(t);
            }
            return list.ToArray();
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectInChildren(m_Transform, includeInactive, list, true);
            return list.Count > 0 ? list[0] : default(T);
        }

        public Component GetComponentInChildren(Type type)
        {
            List<Component> list = new List<Component>();
            CollectInChildren(m_Transform, false, list, false);
            foreach (Component c in list)
            {
                if (type.IsInstanceOfType(c)) return c;
            }
            return null;
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> list = new List<T>();
            CollectInChildren(m_Transform, includeInactive, list, false);
            return list.ToArray();
        }

        // Depth first, self first. Without includeInactive an object is skipped when it or a node
        // between it and the searched object is inactive (the searched object's own parents are not
        // looked at, so a prefab kept under an inactive holder still answers, as a prefab asset does).
        private static bool CollectInChildren<T>(Transform t, bool includeInactive, List<T> results, bool firstOnly)
        {
            GameObject go = t.m_GameObject;
            if (!includeInactive && !go.m_ActiveSelf) return false;
            foreach (Component c in go.m_Components)
            {
                if (!c.m_Destroyed && c is T x)
                {
                    results.Add(x);
                    if (firstOnly) return true;
                }
            }
            foreach (Transform child in t.m_Children)
            {
                if (child.m_Destroyed) continue;
                if (CollectInChildren(child, includeInactive, results, firstOnly)) return true;
            }
            return false;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (Transform t = m_Transform; !(t is null); t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.m_ActiveSelf) continue;
                T c = t.m_GameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default(T);
        }
    }
}
