// Stand-in for UnityEngine.Transform: the hierarchy (parent, children, paths) and the local and
// world position, rotation and scale, with the world matrix cached until something above changes.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        internal Transform m_Parent;
        internal readonly List<Transform> m_Children = new List<Transform>();
        private Vector3 m_LocalPosition = Vector3.zero;
        private Quaternion m_LocalRotation = Quaternion.identity;
        private Vector3 m_LocalScale = Vector3.one;

        // World cache, rebuilt on demand after a change here or above.
        private bool m_WorldDirty = true;
        private Matrix4x4 m_LocalToWorld;
        private Quaternion m_WorldRotation;

        internal Transform()
        {
        }

        private void MarkDirty()
        {
            if (m_WorldDirty) return;
            m_WorldDirty = true;
            foreach (Transform c in m_Children) c.MarkDirtyDown();
        }

        private void MarkDirtyDown()
        {
            if (m_WorldDirty) return;
            m_WorldDirty = true;
            foreach (Transform c in m_Children) c.MarkDirtyDown();
        }

        private void UpdateWorld()
        {
            if (!m_WorldDirty) return;
            Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            if (m_Parent is null)
            {
                m_LocalToWorld = local;
                m_WorldRotation = m_LocalRotation;
            }
            else
            {
                m_Parent.UpdateWorld();
                m_LocalToWorld = m_Parent.m_LocalToWorld * local;
                m_WorldRotation = m_Parent.m_WorldRotation * m_LocalRotation;
            }
            m_WorldDirty = false;
        }

        // Local values

        public Vector3 localPosition
        {
            get => m_LocalPosition;
            set
            {
                m_LocalPosition = value;
                MarkDirty();
            }
        }

        public Quaternion localRotation
        {
            get => m_LocalRotation;
            set
            {
                m_LocalRotation = Quaternion.Normalize(value);
                MarkDirty();
            }
        }

        public Vector3 localScale
        {
            get => m_LocalScale;
            set
            {
                m_LocalScale = value;
                MarkDirty();
            }
        }

        // World values

        public Vector3 position
        {
            get
            {
                UpdateWorld();
                return new Vector3(m_LocalToWorld.m03, m_LocalToWorld.m13, m_LocalToWorld.m23);
            }
            set => localPosition = m_Parent is null ? value : m_Parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get
            {
                UpdateWorld();
                return m_WorldRotation;
            }
            set => localRotation = m_Parent is null ? value : Quaternion.Inverse(m_Parent.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;

        /// <summary>World scale: the world matrix's scale seen along this transform's own axes.</summary>
        public Vector3 lossyScale
        {
            get
            {
                if (m_Parent is null) return m_LocalScale;
                UpdateWorld();
                Matrix4x4 rs = Matrix4x4.Rotate(Quaternion.Inverse(m_WorldRotation)) * m_LocalToWorld;
                return new Vector3(rs.m00, rs.m11, rs.m22);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                UpdateWorld();
                return m_LocalToWorld;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        // Conversions

        public Vector3 TransformPoint(Vector3 position) => localToWorldMatrix.MultiplyPoint3x4(position);
        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);
        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
        public Vector3 InverseTransformVector(Vector3 vector) => worldToLocalMatrix.MultiplyVector(vector);

        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);

        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 dir = worldPosition - position;
            if (dir.sqrMagnitude < 1E-12f) return;
            rotation = Quaternion.LookRotation(dir, worldUp);
        }

        // Hierarchy

        public Transform parent
        {
            // Unlike Unity, parent has no setter here, so reparenting always goes through
            // SetParent.
            get => m_Parent;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (!(parent is null) && parent.m_Destroyed) parent = null;
            if (ReferenceEquals(parent, m_Parent)) return;
            for (Transform t = parent; !(t is null); t = t.m_Parent)
            {
                if (ReferenceEquals(t, this))
                {
                    Debug.LogError("Can't parent " + name + " under its own child.");
                    return;
                }
            }
            Vector3 pos = Vector3.zero;
            Quaternion rot = Quaternion.identity;
            Vector3 scale = Vector3.one;
            if (worldPositionStays)
            {
                pos = position;
                rot = rotation;
                scale = lossyScale;
            }
            SetParentRaw(parent);
            if (worldPositionStays)
            {
                if (parent is null)
                {
                    m_LocalPosition = pos;
                    m_LocalRotation = rot;
                    m_LocalScale = scale;
                }
                else
                {
                    m_LocalPosition = parent.InverseTransformPoint(pos);
                    m_LocalRotation = Quaternion.Normalize(Quaternion.Inverse(parent.rotation) * rot);
                    Vector3 ps = parent.lossyScale;
                    m_LocalScale = new Vector3(ps.x != 0f ? scale.x / ps.x : scale.x, ps.y != 0f ? scale.y / ps.y : scale.y, ps.z != 0f ? scale.z / ps.z : scale.z);
                }
            }
            m_WorldDirty = false;
            MarkDirty();
            Engine.RefreshActive(m_GameObject);
        }

        /// <summary>Links under a new parent without touching local values or callbacks.</summary>
        internal void SetParentRaw(Transform parent)
        {
            if (!(m_Parent is null)) m_Parent.m_Children.Remove(this);
            m_Parent = parent;
            if (!(parent is null)) parent.m_Children.Add(this);
            m_WorldDirty = false;
            MarkDirty();
        }

        internal void SetLocalRaw(Vector3 pos, Quaternion rot, Vector3 scale)
        {
            m_LocalPosition = pos;
            m_LocalRotation = rot;
            m_LocalScale = scale;
            m_WorldDirty = false;
            MarkDirty();
        }

        public Transform root
        {
            get
            {
                Transform t = this;
                while (!(t.m_Parent is null)) t = t.m_Parent;
                return t;
            }
        }

        public int childCount => m_Children.Count;

        public Transform GetChild(int index)
        {
            if (index < 0 || index >= m_Children.Count) throw new UnityException("Transform child out of bounds");
            return m_Children[index];
        }

        /// <summary>A child by name, or a descendant by a path of names split by '/'. Inactive ones count.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform cur = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                if (part == "..") next = cur.m_Parent;
                else
                {
                    foreach (Transform c in cur.m_Children)
                    {
                        if (c.m_GameObject.m_Name == part)
                        {
                            next = c;
                            break;
                        }
                    }
                }
                if (next is null) return null;
                cur = next;
            }
            return cur;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform t = this; !(t is null); t = t.m_Parent)
            {
                if (ReferenceEquals(t, parent)) return true;
            }
            return false;
        }

        /// <summary>
        /// Enumerates a copy of the child list taken at the start, so reparenting children inside a
        /// foreach skips none; Unity's enumerator reads the live child list by index instead.
        /// </summary>
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
    }

    public class UnityException : Exception
    {
        public UnityException(string message) : base(message)
        {
        }
    }
}
