/*
 * Prepares a skinned cape for cloth and builds the trigger capsules the cloth collides with. Setup
 * first removes any Cloth already on the cape renderer, then hands the renderer to RibCape,
 * CapeArm, MagicaCape or CapeSpring, depending on Plugin switches. The collider helpers look up
 * the renderer's bones by name and place capsules along pairs of them, either centred on the bones
 * or pushed toward the back of the character root. Capsules made earlier are found by name under
 * their start bone and reused. All capsules go on one layer, which QuietLayer picks once and
 * caches for the rest of the process.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ArmorSet
{
    internal static class CapeCloth
    {
        /// <summary>
        /// Each entry is the start bone, the end bone and the capsule radius in world units, parsed
        /// with the invariant culture so that the locale cannot change the values. Each start bone
        /// appears only once, which lets BodyColliders name its capsules by tag alone.
        /// </summary>
        private static readonly string[][] Segments =
        {
            new[] { "Hips", "Spine", "0.16" },
            new[] { "Spine", "Spine1", "0.17" },
            new[] { "Spine1", "Spine2", "0.18" },
            new[] { "Spine2", "Neck", "0.17" },
            new[] { "LeftUpLeg", "LeftLeg", "0.10" },
            new[] { "RightUpLeg", "RightLeg", "0.10" },
            new[] { "LeftLeg", "LeftFoot", "0.065" },
            new[] { "RightLeg", "RightFoot", "0.065" },
            new[] { "LeftArm", "LeftForeArm", "0.06" },
            new[] { "RightArm", "RightForeArm", "0.06" },
        };

        // From bone, to bone, radius, offset toward the back.
        private static readonly string[][] BackSegments =
        {
            new[] { "Hips", "Spine1", "0.165", "0.09" },
            new[] { "Spine1", "Neck", "0.15", "0.065" },
            new[] { "LeftUpLeg", "LeftLeg", "0.13", "0.0" },
            new[] { "RightUpLeg", "RightLeg", "0.13", "0.0" },
            new[] { "LeftLeg", "LeftFoot", "0.10", "0.0" },
            new[] { "RightLeg", "RightFoot", "0.10", "0.0" },
        };

        /// <summary>
        /// Cached layer for the capsules; it is -1 until QuietLayer has run.
        /// </summary>
        private static int _quietLayer = -1;

        public static bool IsCape(SkinnedMeshRenderer smr)
        {
            // A renderer counts as a cape when its mesh name contains "Cape".
            return smr != null && smr.sharedMesh != null && smr.sharedMesh.name.Contains("Cape");
        }

        public static void Setup(SkinnedMeshRenderer smr, VisEquipment vis)
        {
            if (!IsCape(smr))
            {
                return;
            }
            Cloth cloth = smr.GetComponent<Cloth>();
            if (cloth != null)
            {
                // DestroyImmediate removes the old Cloth before the calls below; Destroy would
                // leave it in place until the end of the frame, where those calls would still find
                // it.
                UnityEngine.Object.DestroyImmediate(cloth);
            }
            // The ribs go with the game cloth, so the Unity cloth below leaves them out.
            if (Plugin.CapePhysics && !Plugin.CapeClothEnabled)
            {
                RibCape.Setup(smr);
            }
            // CapeArm.Apply runs whether or not cape physics is on.
            CapeArm.Apply(smr);
            if (Plugin.CapeClothEnabled)
            {
                // "Cape cloth physics (experimental)": a Unity Cloth in place of the game cloth
                // and the spring chains. CapeClothSetup's depth, ramp and swing stay negative, so
                // it takes the cape settings.
                AddCloth(smr, vis, "Cape");
            }
            else if (Plugin.CapePhysics)
            {
                // MagicaCape is tried first when it is enabled; CapeSpring takes over when it is
                // off or when its Setup returns false.
                if (!Plugin.CapeMagica || !MagicaCape.Setup(smr, vis))
                {
                    CapeSpring.Setup(smr, vis);
                }
            }
        }

        internal static void TwoSided(Renderer r)
        {
            // Reading materials gives this renderer its own material instances, so turning off
            // culling does not affect other renderers that share the materials.
            Material[] materials = r.materials;
            foreach (Material material in materials)
            {
                if (material != null && material.HasProperty("_Cull"))
                {
                    // A _Cull value of 0 is Unity's CullMode.Off, so both faces of the cape are
                    // drawn.
                    material.SetFloat("_Cull", 0f);
                }
            }
            // Written back so the renderer uses the edited array.
            r.materials = materials;
        }

        /// <summary>
        /// Gives the renderer a Unity Cloth on the game's cloth capsules, or on body capsules under
        /// the tag when the game has none, and the CapeClothSetup that tunes it.
        /// </summary>
        internal static CapeClothSetup AddCloth(SkinnedMeshRenderer smr, VisEquipment vis, string tag)
        {
            CapsuleCollider[] colliders = FindGameColliders(vis);
            string source = "the game's cloth capsules";
            if (colliders.Length == 0)
            {
                colliders = BodyColliders(smr, tag);
                source = "body capsules";
            }
            Cloth cloth = smr.gameObject.AddComponent<Cloth>();
            cloth.capsuleColliders = colliders;
            CapeClothSetup setup = smr.gameObject.AddComponent<CapeClothSetup>();
            setup.Cloth = cloth;
            setup.Smr = smr;
            setup.ColliderCount = colliders.Length;
            setup.ColliderSource = source;
            return setup;
        }

        internal static CapsuleCollider[] FindGameColliders(VisEquipment vis)
        {
            // Looks through every instance field of VisEquipment, public or not, and takes the
            // first CapsuleCollider[] that holds any live collider, in the order reflection lists
            // the fields.
            foreach (FieldInfo field in typeof(VisEquipment).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (field.FieldType != typeof(CapsuleCollider[]))
                {
                    continue;
                }
                CapsuleCollider[] colliders = field.GetValue(vis) as CapsuleCollider[];
                if (colliders != null && colliders.Any(c => c != null))
                {
                    // Null slots are dropped; an empty array comes back when no field holds a live
                    // collider.
                    return colliders.Where(c => c != null).ToArray();
                }
            }
            return new CapsuleCollider[0];
        }

        internal static CapsuleCollider[] BodyColliders(SkinnedMeshRenderer smr, string tag)
        {
            Dictionary<string, Transform> byName = BonesByName(smr);
            int layer = QuietLayer();
            List<CapsuleCollider> result = new List<CapsuleCollider>();
            foreach (string[] segment in Segments)
            {
                Transform from, to;
                if (!byName.TryGetValue(segment[0], out from) || !byName.TryGetValue(segment[1], out to))
                {
                    continue;
                }
                // The tag keeps capsule sets made by different callers apart.
                string name = "ArmorSetClothCollider6" + tag;
                // A capsule made earlier under this bone is reused rather than stacked; if that
                // child has no CapsuleCollider, the segment is skipped and not rebuilt.
                Transform existing = from.Find(name);
                if (existing != null)
                {
                    CapsuleCollider found = existing.GetComponent<CapsuleCollider>();
                    if (found != null)
                    {
                        result.Add(found);
                    }
                    continue;
                }
                float radius = float.Parse(segment[2], CultureInfo.InvariantCulture);
                CapsuleCollider made = MakeCapsule(name, layer, from, from.position, to.position, radius);
                if (made != null)
                {
                    result.Add(made);
                }
            }
            return result.ToArray();
        }

        internal static CapsuleCollider[] BackColliders(SkinnedMeshRenderer smr)
        {
            Dictionary<string, Transform> byName = BonesByName(smr);
            // The backward direction comes from the character root, not the cape, so the offset
            // follows the facing of the whole body.
            Vector3 back = -smr.transform.root.forward;
            int layer = QuietLayer();
            List<CapsuleCollider> result = new List<CapsuleCollider>();
            foreach (string[] segment in BackSegments)
            {
                Transform from, to;
                if (!byName.TryGetValue(segment[0], out from) || !byName.TryGetValue(segment[1], out to))
                {
                    continue;
                }
                // The name carries both bone names, so each back segment has its own name under
                // its start bone.
                string name = "ArmorSetCapeBackCollider_" + segment[0] + "_" + segment[1];
                Transform existing = from.Find(name);
                if (existing != null)
                {
                    CapsuleCollider found = existing.GetComponent<CapsuleCollider>();
                    if (found != null)
                    {
                        result.Add(found);
                    }
                    continue;
                }
                float radius = float.Parse(segment[2], CultureInfo.InvariantCulture);
                float offset = float.Parse(segment[3], CultureInfo.InvariantCulture);
                // Both ends move by the same amount; for example, the Hips to Spine1 capsule,
                // radius 0.165, slides 0.09 behind the bones.
                CapsuleCollider made = MakeCapsule(name, layer, from, from.position + back * offset, to.position + back * offset, radius);
                if (made != null)
                {
                    result.Add(made);
                }
            }
            return result.ToArray();
        }

        private static Dictionary<string, Transform> BonesByName(SkinnedMeshRenderer smr)
        {
            Dictionary<string, Transform> byName = new Dictionary<string, Transform>();
            foreach (Transform bone in smr.bones)
            {
                // The first bone with a given name wins, and null slots are skipped.
                if (bone != null && !byName.ContainsKey(bone.name))
                {
                    byName[bone.name] = bone;
                }
            }
            return byName;
        }

        // A trigger capsule along start..end, kept under the given bone; none when the two ends meet.
        private static CapsuleCollider MakeCapsule(string name, int layer, Transform parent, Vector3 start, Vector3 end, float radius)
        {
            float length = Vector3.Distance(start, end);
            // Coincident bones give no capsule, and the callers skip the null.
            if (length < 0.0001f)
            {
                return null;
            }
            GameObject go = new GameObject(name);
            go.layer = layer;
            // The capsule is centred between the two ends and faces along them, which matches
            // direction 2, the Z axis, set below.
            go.transform.position = (start + end) * 0.5f;
            go.transform.rotation = Quaternion.LookRotation(end - start);
            // Parenting keeps the world pose, so from here on the capsule moves with the bone.
            go.transform.SetParent(parent, true);
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.isTrigger = true;
            capsule.direction = 2;
            // Sizes are given in world units and divided by the capsule's lossy X scale. Worked
            // example: bones 0.40 apart with radius 0.16 give a height of 0.72, which becomes 0.36
            // under a scale of 2, with radius 0.08.
            float inverseScale = 1f / Mathf.Max(go.transform.lossyScale.x, 1e-06f);
            capsule.radius = radius * inverseScale;
            capsule.height = (length + 2f * radius) * inverseScale;
            return capsule;
        }

        // An unnamed layer that collides with nothing, else the UI layer.
        private static int QuietLayer()
        {
            if (_quietLayer >= 0)
            {
                return _quietLayer;
            }
            // Layers 0 to 7 are never chosen. The search runs from 31 downward and takes the first
            // layer that has no name and whose collision with all 32 layers, itself included, is
            // turned off in the physics settings.
            for (int layer = 31; layer >= 8; layer--)
            {
                if (!string.IsNullOrEmpty(LayerMask.LayerToName(layer)))
                {
                    continue;
                }
                bool ignoresAll = true;
                for (int other = 0; other < 32 && ignoresAll; other++)
                {
                    if (!Physics.GetIgnoreLayerCollision(layer, other))
                    {
                        ignoresAll = false;
                    }
                }
                if (ignoresAll)
                {
                    _quietLayer = layer;
                    return layer;
                }
            }
            int ui = LayerMask.NameToLayer("UI");
            // The fallback is cached as well, so the search runs only once.
            _quietLayer = ui >= 0 ? ui : 5;
            return _quietLayer;
        }
    }
}
