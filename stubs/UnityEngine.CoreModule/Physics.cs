// Stand-in for UnityEngine's physics module as far as callers use it: colliders and rigidbodies
// keep their settings; raycasts test the colliders' world bounds (no physics engine runs).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal = 0,
        Ignore = 1
    }

    public struct Ray
    {
        private Vector3 m_Origin;
        private Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 origin => m_Origin;
        public Vector3 direction => m_Direction;
    }

    public struct RaycastHit
    {
        internal Collider m_Collider;
        internal float m_Distance;

        public Collider collider => m_Collider;
        public float distance => m_Distance;
    }

    public class Collider : Component
    {
        private bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public bool isTrigger { get; set; }

        /// <summary>World-space box around the shape.</summary>
        public Bounds bounds => WorldBounds(LocalBounds());

        internal virtual Bounds LocalBounds() => new Bounds(Vector3.zero, Vector3.zero);

        private Bounds WorldBounds(Bounds local)
        {
            Matrix4x4 m = transform.localToWorldMatrix;
            Vector3 c = m.MultiplyPoint3x4(local.center);
            Vector3 e = local.extents;
            // Extents of the transformed box: |M| times the local extents.
            Vector3 we = new Vector3(
                Mathf.Abs(m.m00) * e.x + Mathf.Abs(m.m01) * e.y + Mathf.Abs(m.m02) * e.z,
                Mathf.Abs(m.m10) * e.x + Mathf.Abs(m.m11) * e.y + Mathf.Abs(m.m12) * e.z,
                Mathf.Abs(m.m20) * e.x + Mathf.Abs(m.m21) * e.y + Mathf.Abs(m.m22) * e.z);
            return new Bounds(c, we * 2f);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public Vector3 size { get; set; } = Vector3.one;

        internal override Bounds LocalBounds() => new Bounds(center, size);
    }

    public class SphereCollider : Collider
    {
        public Vector3 center { get; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;

        internal override Bounds LocalBounds() => new Bounds(center, Vector3.one * (radius * 2f));
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; } = Vector3.zero;
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        /// <summary>The axis the capsule runs along: 0 X, 1 Y, 2 Z.</summary>
        public int direction { get; set; } = 1;

        internal override Bounds LocalBounds()
        {
            Vector3 size = Vector3.one * (radius * 2f);
            size[direction] = Mathf.Max(height, radius * 2f);
            return new Bounds(center, size);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 position
        {
            get => transform.position;
            set => transform.position = value;
        }

        public Vector3 linearVelocity { get; set; }
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;

        /// <summary>The project's collision matrix turns no layer pair off.</summary>
        public static bool GetIgnoreLayerCollision(int layer1, int layer2) => false;

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            hitInfo = default(RaycastHit);
            bool any = false;
            foreach (RaycastHit h in Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction))
            {
                if (!any || h.m_Distance < hitInfo.m_Distance)
                {
                    hitInfo = h;
                    any = true;
                }
            }
            return any;
        }

        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            return Cast(origin, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
        }

        private static List<RaycastHit> Cast(Vector3 origin, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            Ray ray = new Ray(origin, direction);
            if (ray.direction == Vector3.zero) return hits;
            foreach (Collider c in Engine.FindAll<Collider>(false))
            {
                if (!c.enabled || (layerMask & (1 << c.gameObject.layer)) == 0) continue;
                if (c.isTrigger && triggers == QueryTriggerInteraction.Ignore) continue;
                Bounds b = c.bounds;
                if (!b.IntersectRay(ray, out float d) || d > maxDistance) continue;
                hits.Add(new RaycastHit { m_Collider = c, m_Distance = d });
            }
            return hits;
        }
    }

    /// <summary>Layer masks and the project's layer names (Unity's built-in ones and the game's character layers).</summary>
    public struct LayerMask
    {
        private static readonly string[] s_Names = BuildNames();

        private static string[] BuildNames()
        {
            string[] names = new string[32];
            names[0] = "Default";
            names[1] = "TransparentFX";
            names[2] = "Ignore Raycast";
            names[4] = "Water";
            names[5] = "UI";
            names[9] = "character";
            names[14] = "character_net";
            names[17] = "character_ghost";
            names[27] = "character_noenv";
            return names;
        }

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? (s_Names[layer] ?? "") : "";

        public static int NameToLayer(string layerName)
        {
            for (int i = 0; i < 32; i++)
            {
                if (s_Names[i] == layerName) return i;
            }
            return -1;
        }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int l = NameToLayer(n);
                if (l >= 0) mask |= 1 << l;
            }
            return mask;
        }
    }
}
