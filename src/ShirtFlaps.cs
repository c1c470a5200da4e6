/*
 * Gives the Vellfari hanging shirt two flaps that follow the thighs. Once per shared Part mesh the
 * front of the shirt below the hip line hands part of its weight (vell.flapw, growing down to
 * vell.flapfull thigh lengths) to two new bones, left and right, whose bind poses are copies of the
 * Hips bind pose; the belt straps and the leather panel stay on the hips. Only weights and bind
 * poses change, so the vertex count, by which the cloth attributes are kept, stays as it is. Per
 * renderer the two bones are made under Hips, turned by a LapFlapBone (the Vellfari gain vell.k)
 * from the thigh on their side, and set at the mesh's two new slots of the renderer's bones.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // Left and right shirt flaps over the thighs, on LapFlapBone.
    internal static class ShirtFlaps
    {
        private const string BoneName = "ArmorSetShirtFlap_";

        /// <summary>
        /// First of the two flap slots in each Part mesh's bind poses, or -1 when the mesh has no
        /// flap; the mesh is grown once.
        /// </summary>
        private static readonly Dictionary<Mesh, int> Slot = new Dictionary<Mesh, int>();

        public static void Apply(SkinnedMeshRenderer part)
        {
            if (part == null || part.sharedMesh == null) return;
            Mesh mesh = part.sharedMesh;
            Transform[] bones = part.bones;
            int hips = ArmFit.Find(bones, "Hips"), lu = ArmFit.Find(bones, "LeftUpLeg"), ru = ArmFit.Find(bones, "RightUpLeg");
            int ll = ArmFit.Find(bones, "LeftLeg"), rl = ArmFit.Find(bones, "RightLeg");
            if (hips < 0 || lu < 0 || ru < 0 || ll < 0 || rl < 0 || Mathf.Max(Mathf.Max(hips, lu), Mathf.Max(Mathf.Max(ru, ll), rl)) >= mesh.bindposes.Length)
            {
                Plugin.Log.LogWarning("Shirt flaps: " + mesh.name + ": no hip, thigh or knee bone.");
                return;
            }
            int slot;
            if (!Slot.TryGetValue(mesh, out slot))
            {
                // Recorded before the work, so a throw is not retried on the next wearer.
                Slot[mesh] = -1;
                slot = Weights(mesh, bones, hips, lu, ru, ll, rl);
                Slot[mesh] = slot;
            }
            if (slot < 0) return;
            Matrix4x4[] bind = mesh.bindposes;
            Transform hip = bones[hips];
            // Slots the renderer lacks are filled with Hips; the flaps take the two slots grown for
            // them, whatever the renderer held there.
            Transform[] all = new Transform[Mathf.Max(bones.Length, bind.Length)];
            for (int i = 0; i < all.Length; i++) all[i] = i < bones.Length ? bones[i] : hip;
            all[slot] = Flap(hip, bones[lu], "L", bind[hips], bind[lu]);
            all[slot + 1] = Flap(hip, bones[ru], "R", bind[hips], bind[ru]);
            part.bones = all;
        }

        /// <summary>
        /// The flap bone of one side under Hips, made or found again, with its LapFlapBone set from
        /// the thigh's rest pose in Hips space.
        /// </summary>
        private static Transform Flap(Transform hips, Transform upLeg, string side, Matrix4x4 bindHips, Matrix4x4 bindUpLeg)
        {
            Transform t = hips.Find(BoneName + side);
            if (t == null)
            {
                t = new GameObject(BoneName + side).transform;
                t.SetParent(hips, false);
            }
            LapFlapBone flap = t.GetComponent<LapFlapBone>();
            if (flap == null) flap = t.gameObject.AddComponent<LapFlapBone>();
            // The thigh's pose in Hips space at bind time: its rotation is the rest the flap turns
            // from, its origin the hip joint it turns about.
            Matrix4x4 rest = bindHips * bindUpLeg.inverse;
            flap.UpLeg = upLeg;
            flap.Rest = rest.rotation;
            flap.Pivot = rest.MultiplyPoint3x4(Vector3.zero);
            flap.Kf = 1f;
            flap.Vell = true;
            flap.Apply();
            return t;
        }

        /// <summary>
        /// Reweights the front of the shirt onto the two flap slots it appends to the bind poses,
        /// and returns the first slot, or -1 when no vertex takes a share.
        /// </summary>
        private static int Weights(Mesh mesh, Transform[] bones, int hips, int lu, int ru, int ll, int rl)
        {
            float most = Mathf.Clamp01(Dev.Get("vell.flapw", 0.6f));
            if (most <= 0f) return -1;
            Matrix4x4[] bind = mesh.bindposes;
            Vector3[] v = mesh.vertices;
            BoneWeight[] weights = mesh.boneWeights;
            if (weights.Length != v.Length) return -1;
            if (!KiltRide.HipFrame(bind, lu, ru, ll, rl, out Vector3 hip, out Vector3 up, out Vector3 side, out float thigh)) return -1;
            Func<int, Vector3> pos = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            // side points to the wearer's left, so up x side is forward; the left foot's toe
            // settles the sign where the skeleton has one.
            Vector3 forward = Vector3.Cross(up, side);
            int foot = ArmFit.Find(bones, "LeftFoot"), toe = ArmFit.Find(bones, "LeftToeBase");
            if (foot >= 0 && toe >= 0 && foot < bind.Length && toe < bind.Length && Vector3.Dot(forward, pos(toe) - pos(foot)) < 0f) forward = -forward;
            // The belt straps and the leather panel are held on the hips.
            bool[] held = new bool[v.Length];
            foreach (string maskName in new[] { "vstraps", "vpanel" })
            {
                int found;
                bool[][] mask = UvParts.TriMask(mesh, maskName, out found);
                if (mask == null) continue;
                for (int sub = 0; sub < mask.Length && sub < mesh.subMeshCount; sub++)
                {
                    int[] tris = mesh.GetTriangles(sub);
                    for (int k = 0; k + 2 < tris.Length && k / 3 < mask[sub].Length; k += 3)
                        if (mask[sub][k / 3]) held[tris[k]] = held[tris[k + 1]] = held[tris[k + 2]] = true;
                }
            }
            float full = Mathf.Max(0.01f, Dev.Get("vell.flapfull", 0.5f));
            float mid = Mathf.Max(0.01f, Dev.Get("vell.flapmid", 0.1f));
            int slot = bind.Length;
            Dictionary<int, float> acc = new Dictionary<int, float>();
            int moved = 0;
            for (int i = 0; i < v.Length; i++)
            {
                if (held[i]) continue;
                BoneWeight w = weights[i];
                // Vertices held by the mod's other helper bones are left to them.
                if (Helper(bones, w.boneIndex0, w.weight0) || Helper(bones, w.boneIndex1, w.weight1)
                    || Helper(bones, w.boneIndex2, w.weight2) || Helper(bones, w.boneIndex3, w.weight3)) continue;
                Vector3 d = v[i] - hip;
                // Grows below the hip line and fades out behind the hip joints.
                float share = most * ArmFit.Smooth(-Vector3.Dot(d, up) / thigh / full) * ArmFit.Smooth((Vector3.Dot(d, forward) / thigh + 0.05f) / 0.15f);
                if (share < 0.01f) continue;
                float left = ArmFit.Smooth((Vector3.Dot(d, side) / thigh + mid) / (2f * mid));
                weights[i] = KiltRide.Ride(acc, w, share, left, slot, slot + 1);
                moved++;
            }
            if (moved == 0) return -1;
            Matrix4x4[] grown = new Matrix4x4[slot + 2];
            for (int b = 0; b < slot; b++) grown[b] = bind[b];
            grown[slot] = bind[hips];
            grown[slot + 1] = bind[hips];
            Bounds bounds = mesh.bounds;
            mesh.bindposes = grown;
            mesh.boneWeights = weights;
            mesh.bounds = bounds;
            Plugin.Log.LogInfo("Shirt flaps: " + mesh.name + ": " + moved + " vertices of the shirt follow the thighs on two flaps.");
            return slot;
        }

        private static bool Helper(Transform[] bones, int bone, float weight)
        {
            return weight > 0.05f && bone >= 0 && bone < bones.Length && bones[bone] != null && bones[bone].name.StartsWith("ArmorSet");
        }
    }
}
