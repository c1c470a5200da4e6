// Stand-in for UnityEngine.Component, Behaviour, MonoBehaviour and ScriptableObject:
// components hang off a GameObject; MonoBehaviours take part in the player loop (see Engine).
using System;
using System.Collections;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t) => m_GameObject.GetComponentInChildren(t);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                // Only a MonoBehaviour on a GameObject reacts to the flag here. For any other
                // Behaviour, toggling just stores the value, while in Unity it also turns that
                // component's own engine work on or off.
                if (this is MonoBehaviour mb && !(m_GameObject is null)) Engine.Refresh(mb);
            }
        }

        /// <summary>Set without callbacks (the clone copies it before Awake).</summary>
        internal void SetEnabledRaw(bool value)
        {
            m_Enabled = value;
        }

        public bool isActiveAndEnabled => m_Enabled && !(m_GameObject is null) && m_GameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Player loop state, kept by Engine.
        internal bool m_EngineAwoken;
        internal bool m_EngineStarted;
        internal bool m_EngineEnabled;
        internal long m_EngineSerial;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject is null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));

        public static ScriptableObject CreateInstance(Type type)
        {
            ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
            Engine.RegisterScriptableObject(so);
            return so;
        }
    }
}
