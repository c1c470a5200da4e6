/*
 * Rebinds the two shoulder plates of a chest mesh whose name contains "GlodvardChest" so that each
 * follows a bone of its own. Apply finds the plate vertices by matching each vertex's whole
 * bone-weight record against the record ArmFit.PlateW holds for that side. It then clones the mesh
 * once, adds two bindposes, moves those vertices to the two new slots, and caches the clone
 * together with each side's bind rotation of arm relative to shoulder. Every renderer using the
 * clone then gets two plate transforms, each driven by a PlateFollow, appended after its own
 * bones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // A shoulder plate of the chest piece is rebound, every vertex at full weight, to a bone of its own.
    // That bone sits on the arm and turns part of the way from the shoulder's rotation to the arm's.
    internal static class PlateBone
    {
        /// <summary>
        /// Index 0 is left and 1 is right; the index also picks the extra bone slot, count + side,
        /// and is the prefix of the "Arm" and "Shoulder" bone names and of the plate object's name.
        /// </summary>
        private static readonly string[] Sides = { "Left", "Right" };

        /// <summary>
        /// Maps each source mesh to its rebuilt clone, or to null when the plates were not found,
        /// so the search runs once per mesh and a failure is not retried.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> Built = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// For each rebuilt mesh, the bind-pose rotation of arm relative to shoulder, for the left
        /// and then the right plate.
        /// </summary>
        private static readonly Dictionary<Mesh, Quaternion[]> Rels = new Dictionary<Mesh, Quaternion[]>();

        /// <summary>
        /// Returns the index of the first bone with exactly this name, skipping null slots, or -1
        /// when there is none.
        /// </summary>
        private static int Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null && bones[i].name == name)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Builds a rotation whose forward is the matrix's third column and whose up is its second,
        /// which is the rotation part of a transform matrix.
        /// </summary>
        private static Quaternion Rot(Matrix4x4 m)
        {
            return Quaternion.LookRotation((Vector3)m.GetColumn(2), (Vector3)m.GetColumn(1));
        }

        /// <summary>
        /// True only when both records name the same four bones in the same order and every weight
        /// agrees within 0.0001, so a vertex matches only the plate's exact skinning.
        /// </summary>
        private static bool Same(BoneWeight a, BoneWeight b)
        {
            return a.boneIndex0 == b.boneIndex0
                && a.boneIndex1 == b.boneIndex1
                && a.boneIndex2 == b.boneIndex2
                && a.boneIndex3 == b.boneIndex3
                && Mathf.Abs(a.weight0 - b.weight0) < 0.0001f
                && Mathf.Abs(a.weight1 - b.weight1) < 0.0001f
                && Mathf.Abs(a.weight2 - b.weight2) < 0.0001f
                && Mathf.Abs(a.weight3 - b.weight3) < 0.0001f;
        }

        public static void Apply(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null || !smr.sharedMesh.name.Contains("GlodvardChest"))
            {
                return;
            }
            // A skirt part that uses this mesh is left alone, and a "glod.platebone" value of zero
            // or less turns the rebinding off.
            if (smr.gameObject.name == "ArmorSetSkirtClothPart" || Dev.Get("glod.platebone", 1f) <= 0f)
            {
                return;
            }
            try
            {
                Mesh mesh = smr.sharedMesh;
                Transform[] bones = smr.bones;
                int count = bones.Length;
                // The renderer already carries a rebuilt clone, so it was handled before and must
                // not gain two more bones.
                if (Built.ContainsValue(mesh))
                {
                    return;
                }
                Mesh built;
                if (!Built.TryGetValue(mesh, out built))
                {
                    built = null;
                    Matrix4x4[] bindposes = mesh.bindposes;
                    BoneWeight[] weights = mesh.boneWeights;
                    // The rebuild needs one bindpose per renderer bone and one weight record per
                    // vertex; otherwise nothing is built and null is cached.
                    if (bindposes != null && bindposes.Length == count && weights != null && weights.Length == mesh.vertexCount)
                    {
                        // The two new slots come after the existing bones, so every existing bone
                        // index stays valid.
                        Matrix4x4[] newBindposes = new Matrix4x4[count + 2];
                        Array.Copy(bindposes, newBindposes, count);
                        Quaternion[] rels = new Quaternion[2];
                        int total = 0;
                        bool found = true;
                        for (int side = 0; side < 2 && found; side++)
                        {
                            int arm = Find(bones, Sides[side] + "Arm");
                            int shoulder = Find(bones, Sides[side] + "Shoulder");
                            BoneWeight plateWeight = default(BoneWeight);
                            bool hasWeight = false;
                            // When several entries match, the last one wins.
                            foreach (KeyValuePair<string, BoneWeight> entry in ArmFit.PlateW)
                            {
                                if (entry.Key.EndsWith("|" + Sides[side]) && entry.Key.Contains("GlodvardChest"))
                                {
                                    plateWeight = entry.Value;
                                    hasWeight = true;
                                }
                            }
                            if (arm < 0 || shoulder < 0 || !hasWeight)
                            {
                                found = false;
                                break;
                            }
                            // The plate bone binds with the arm's bindpose, and PlateFollow puts
                            // it at the arm's position, so in the bind pose it sits where the arm
                            // does and the plate vertices do not move.
                            newBindposes[count + side] = bindposes[arm];
                            // Inverting a bindpose gives the bone's bind transform in mesh space,
                            // so this is the arm's bind rotation seen from the shoulder;
                            // PlateFollow multiplies the live shoulder rotation by it.
                            rels[side] = Quaternion.Inverse(Rot(bindposes[shoulder].inverse)) * Rot(bindposes[arm].inverse);
                            int rebound = 0;
                            for (int v = 0; v < weights.Length; v++)
                            {
                                if (Same(weights[v], plateWeight))
                                {
                                    // Each matched vertex now follows only the new bone with all
                                    // of its weight, so the plate moves rigidly.
                                    weights[v] = new BoneWeight { boneIndex0 = count + side, weight0 = 1f };
                                    rebound++;
                                }
                            }
                            // Fewer than 100 matches counts as not found; the loop then stops, and
                            // the altered weights never reach a mesh.
                            if (rebound < 100)
                            {
                                found = false;
                            }
                            total += rebound;
                        }
                        if (found)
                        {
                            // The source mesh is cloned and left untouched; the clone keeps the
                            // source name, so the "GlodvardChest" check still matches it.
                            built = UnityEngine.Object.Instantiate(mesh);
                            built.name = mesh.name;
                            built.boneWeights = weights;
                            built.bindposes = newBindposes;
                            Rels[built] = rels;
                            Plugin.Log.LogInfo("Plate bone: " + mesh.name + ": " + total + " vertices of the two shoulder plates on bones of their own (rigid, turning with the arm).");
                        }
                        else
                        {
                            Plugin.Log.LogInfo("Plate bone: " + mesh.name + ": plates not found; left as they are.");
                        }
                    }
                    Built[mesh] = built;
                }
                if (built == null)
                {
                    return;
                }
                // Each renderer that uses the clone needs its own two plate transforms, appended
                // in the order side 0 then side 1 to match slots count and count + 1.
                Transform[] newBones = new Transform[count + 2];
                Array.Copy(bones, newBones, count);
                Quaternion[] plateRels = Rels[built];
                for (int side = 0; side < 2; side++)
                {
                    Transform arm = bones[Find(bones, Sides[side] + "Arm")];
                    Transform shoulder = bones[Find(bones, Sides[side] + "Shoulder")];
                    string plateName = "ArmorSetPlate" + Sides[side];
                    // The plate becomes a sibling of the arm, so copying the arm's local scale
                    // gives it the same world scale; the shoulder is the parent only when the arm
                    // has none.
                    Transform parent = arm.parent != null ? arm.parent : shoulder;
                    // A plate that already exists under this name is reused, so calling Apply
                    // again adds no objects.
                    Transform plate = parent.Find(plateName);
                    if (plate == null)
                    {
                        GameObject plateObject = new GameObject(plateName);
                        plateObject.transform.SetParent(parent, false);
                        plate = plateObject.transform;
                    }
                    PlateFollow follow = plate.GetComponent<PlateFollow>();
                    if (follow == null)
                    {
                        follow = plate.gameObject.AddComponent<PlateFollow>();
                    }
                    follow.Sh = shoulder;
                    follow.Arm = arm;
                    follow.Rel = plateRels[side];
                    // K sets how far the plate turns toward the arm; with the default 0.5 it lies
                    // halfway between the rotation carried by the shoulder and the arm's own
                    // rotation.
                    follow.K = Dev.Get("glod.plate", 0.5f);
                    // Called once here so the plate already has its pose when the renderer first
                    // skins with it.
                    follow.LateUpdate();
                    newBones[count + side] = plate;
                }
                // The mesh and the bone array are swapped together, because the clone's two extra
                // bindposes need two extra bones.
                smr.sharedMesh = built;
                smr.bones = newBones;
            }
            catch (Exception e)
            {
                // Any exception is logged, and the renderer keeps whatever it had at the moment
                // the exception was thrown.
                Plugin.Log.LogWarning("Plate bone: " + e.GetType().Name + ": " + e.Message);
            }
        }
    }

    // Places a plate bone on the arm, turned K of the way from the shoulder's rotation to the arm's.
    public class PlateFollow : MonoBehaviour
    {
        public Transform Sh;
        public Transform Arm;
        /// <summary>
        /// Apply sets this to the arm's bind rotation relative to the shoulder; it stays identity
        /// until then.
        /// </summary>
        public Quaternion Rel = Quaternion.identity;
        /// <summary>
        /// 0 turns the plate with the shoulder alone, and 1 turns it with the arm alone.
        /// </summary>
        public float K = 0.5f;

        public void LateUpdate()
        {
            // Until both bones are set, the plate keeps its last pose.
            if (Sh == null || Arm == null)
            {
                return;
            }
            transform.localScale = Arm.localScale;
            transform.position = Arm.position;
            // Worked example: with K at 0.5 and the arm turned 60 degrees away from its bind
            // relation to the shoulder, the plate turns 30 degrees.
            transform.rotation = Quaternion.Slerp(Sh.rotation * Rel, Arm.rotation, K);
        }
    }
}
