// Stand-in for UnityEngine.Object: instance ids, names, equality with null once destroyed,
// Instantiate (deep copy of a GameObject hierarchy and its components' fields), Destroy and Find.
using System;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61
    }

    public enum FindObjectsSortMode
    {
        None = 0
    }

    public class Object
    {
        private static int s_NextInstanceID;

        private int m_InstanceID;
        internal string m_Name = "";
        /// <summary>Set once the object is destroyed; from then on it compares equal to null.</summary>
        internal bool m_Destroyed;

        public Object()
        {
            m_InstanceID = ++s_NextInstanceID;
        }

        public string name
        {
            get => this is Component c && !(c.m_GameObject is null) ? c.m_GameObject.m_Name : m_Name;
            set
            {
                if (this is Component c && !(c.m_GameObject is null)) c.m_GameObject.m_Name = value;
                else m_Name = value ?? "";
            }
        }

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        public override int GetHashCode() => m_InstanceID;

        public override bool Equals(object other)
        {
            if (other is Object o) return this == o;
            if (other == null) return m_Destroyed;
            return false;
        }

        public static bool operator ==(Object x, Object y)
        {
            bool xNull = x is null || x.m_Destroyed;
            bool yNull = y is null || y.m_Destroyed;
            if (xNull || yNull) return xNull && yNull;
            return ReferenceEquals(x, y);
        }

        public static bool operator !=(Object x, Object y) => !(x == y);

        public static implicit operator bool(Object exists) => !(exists is null) && !exists.m_Destroyed;

        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Instantiate

        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Cloner.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Cloner.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)Cloner.Clone(original, null, true, position, rotation);

        // Destroy

        /// <summary>Destroys at the end of the current frame, as Unity does.</summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            Engine.ScheduleDestroy(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            Engine.DestroyNow(obj);
        }

        /// <summary>
        /// Empty in this stub; Unity moves the target's root GameObject into a separate
        /// DontDestroyOnLoad scene.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            // One scene only: nothing is unloaded.
        }

        // Find

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Engine.FindAll<T>(false).ToArray();
    }
}
