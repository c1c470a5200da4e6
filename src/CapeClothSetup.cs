/*
 * Configures a Unity Cloth once it has started simulating vertices. The coroutine first fills any
 * unset tuning fields from Plugin values. It then gives each vertex a maximum swing distance that
 * is zero down to a set depth below the pin bone and eases up to Swing over RampLength. Next it
 * raises the limit of free vertices that begin inside or near a capsule collider, so the solver
 * can push them out. A summary is logged once per Label.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ArmorSet
{
    // Waits for the cloth to start, then pins it near the pin bone, ramps the swing in below it, and widens
    // the limits of vertices that start inside a body collider.
    internal class CapeClothSetup : MonoBehaviour
    {
        /// <summary>
        /// Shared by all instances, so each Label's summary is logged once per process.
        /// </summary>
        private static readonly HashSet<string> _loggedLabels = new HashSet<string>();

        public Cloth Cloth;
        public SkinnedMeshRenderer Smr;
        public int ColliderCount;
        public string ColliderSource;
        public string PinBone = "Neck";
        /// <summary>
        /// A negative value in this field or the two below means the Plugin default is used.
        /// </summary>
        public float PinnedDepth = -1f;
        public float RampLength = -1f;
        public float Swing = -1f;
        public string Label = "Cape";

        private IEnumerator Start()
        {
            // Waits at most 30 frames for the cloth to have vertices.
            for (int tries = 0; tries < 30 && (Cloth == null || Cloth.vertices == null || Cloth.vertices.Length == 0); tries++)
            {
                yield return null;
            }
            if (Cloth == null || Cloth.vertices == null || Cloth.vertices.Length == 0)
            {
                Plugin.Log.LogWarning(Label + " cloth: the cloth did not start; it stays stiff.");
                yield break;
            }
            Transform[] bones = Smr.bones;
            if (PinnedDepth < 0f)
            {
                PinnedDepth = Plugin.CapePinnedDepth;
            }
            if (RampLength < 0f)
            {
                RampLength = Plugin.CapeRampLength;
            }
            if (Swing < 0f)
            {
                Swing = Plugin.CapeSwing;
            }
            Transform neck = bones.FirstOrDefault(b => b != null && b.name == "Neck");
            Transform hips = bones.FirstOrDefault(b => b != null && b.name == "Hips");
            // A pin bone that the renderer lacks falls back to Neck.
            Transform pin = bones.FirstOrDefault(b => b != null && b.name == PinBone) ?? neck;
            if (neck == null || hips == null)
            {
                Plugin.Log.LogWarning(Label + " cloth: no Neck/Hips bone; it stays stiff.");
                // Without both Neck and Hips there is no up direction, so the Cloth is removed.
                Destroy(Cloth);
                yield break;
            }
            // Up runs from hips to neck, so depth grows down the body however the root is turned.
            Vector3 up = (neck.position - hips.position).normalized;
            // maxDistance is read in the cloth's local units, so world lengths are divided by this
            // scale.
            float scale = Mathf.Max(transform.lossyScale.y, 0.0001f);
            Vector3[] vertices = Cloth.vertices;
            ClothSkinningCoefficient[] coefficients = new ClothSkinningCoefficient[vertices.Length];
            int pinned = 0;
            float reach = 0f;
            for (int i = 0; i < vertices.Length; i++)
            {
                Vector3 world = transform.TransformPoint(vertices[i]);
                // Positive for a vertex that lies lower than the pin along that axis.
                float depth = Vector3.Dot(pin.position - world, up);
                reach = Mathf.Max(reach, depth);
                float ramp = Mathf.Clamp01((depth - PinnedDepth) / Mathf.Max(RampLength, 0.001f));
                // Smoothstep eases both ends of the ramp. Worked example with PinnedDepth 0.1 and
                // RampLength 0.4: a vertex 0.3 below the pin gets 0.5 of Swing, and one 0.2 below
                // gets 0.25, which becomes 0.15625 of Swing.
                ramp = ramp * ramp * (3f - 2f * ramp);
                // Vertices at or above PinnedDepth get zero and stay with the skinned mesh.
                if (ramp <= 0f)
                {
                    pinned++;
                }
                coefficients[i].maxDistance = ramp * Swing / scale;
                coefficients[i].collisionSphereDistance = float.MaxValue;
            }
            Cloth.coefficients = coefficients;
            int widened = 0;
            CapsuleCollider[] colliders = Cloth.capsuleColliders;
            if (colliders != null)
            {
                Vector3[] worldVertices = new Vector3[vertices.Length];
                for (int i = 0; i < vertices.Length; i++)
                {
                    worldVertices[i] = transform.TransformPoint(vertices[i]);
                }
                foreach (CapsuleCollider capsule in colliders)
                {
                    if (capsule == null)
                    {
                        continue;
                    }
                    Transform ct = capsule.transform;
                    float capsuleScale = Mathf.Max(ct.lossyScale.x, 1e-06f);
                    float radius = capsule.radius * capsuleScale;
                    // Computes the world radius and the half-length of the straight part between
                    // the end caps, never negative; the axis is the capsule's local Z, the
                    // direction MakeCapsule sets.
                    float halfAxis = Mathf.Max(0f, capsule.height * 0.5f * capsuleScale - radius);
                    Vector3 center = ct.TransformPoint(capsule.center);
                    Vector3 axis = ct.forward;
                    Vector3 start = center - axis * halfAxis;
                    Vector3 span = center + axis * halfAxis - start;
                    for (int i = 0; i < worldVertices.Length; i++)
                    {
                        // Pinned vertices are never widened.
                        if (coefficients[i].maxDistance <= 1e-05f)
                        {
                            continue;
                        }
                        // Projects the vertex onto the axis segment, clamped to its ends, to find
                        // the nearest point on the axis.
                        float along = Mathf.Clamp01(Vector3.Dot(worldVertices[i] - start, span) / Mathf.Max(span.sqrMagnitude, 1e-09f));
                        float inside = radius - Vector3.Distance(worldVertices[i], start + span * along);
                        float needed = (inside + 0.015f) / scale;
                        // inside is positive within the capsule, and vertices up to 0.012 outside
                        // it are included too. Each one gets room to move 0.015 past the surface;
                        // for example, radius 0.16 and a vertex 0.10 from the axis need 0.075 in
                        // world units.
                        if (inside > -0.012f && coefficients[i].maxDistance < needed)
                        {
                            coefficients[i].maxDistance = needed;
                            // Counts every raise, so a vertex raised by two capsules is counted
                            // twice.
                            widened++;
                        }
                    }
                }
                // Written again because the array changed after the first write.
                Cloth.coefficients = coefficients;
            }
            if (widened > 0)
            {
                Plugin.Log.LogInfo(Label + " cloth: " + widened + " vertex limits widened so they can step out of the body colliders.");
            }
            if (_loggedLabels.Add(Label))
            {
                Plugin.Log.LogInfo(Label + " cloth: " + vertices.Length + " cloth vertices (" + pinned + " pinned), "
                    + ColliderCount + " colliders (" + ColliderSource + ", layer " + LayerMask.LayerToName(gameObject.layer)
                    + "), reaches " + reach.ToString("0.00") + " m below " + pin.name
                    + ", transform scale " + transform.lossyScale);
            }
        }
    }
}
