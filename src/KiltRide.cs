/*
 * Lets the moving part of the Norse kilt ride the thighs when the kilt is not full cloth. The game
 * cloth then swings those vertices only a little around their skinned place, so that place has to
 * follow the legs: below the hip line each free vertex hands a growing share of its weight to the
 * thigh bone on its side, up to the full share kilt.ride at kilt.ridefull thigh lengths down, with
 * the two thighs blended across the middle. Fixed vertices (plates, charms, lining) keep their
 * weights. The Part mesh is shared by every wearer, so it is reweighted once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // The kilt's free vertices follow the thigh bones, growing toward the hem.
    internal static class KiltRide
    {
        /// <summary>
        /// Part meshes already reweighted; every wearer of the same kilt shares the Part.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        public static void Apply(SkinnedMeshRenderer part, bool[] free)
        {
            if (part == null || part.sharedMesh == null || free == null) return;
            float strength = Mathf.Clamp01(Dev.Get("kilt.ride", 0.8f));
            if (strength <= 0f) return;
            Mesh mesh = part.sharedMesh;
            if (!Done.Add(mesh)) return;
            Transform[] bones = part.bones;
            Matrix4x4[] bind = mesh.bindposes;
            int lu = -1, ru = -1, ll = -1, rl = -1;
            // Vertices held by the mod's own helper bones are left to them.
            bool[] helper = new bool[Mathf.Max(bones.Length, bind.Length)];
            for (int i = 0; i < bones.Length && i < bind.Length; i++)
            {
                if (bones[i] == null) continue;
                string name = bones[i].name;
                if (name == "LeftUpLeg") lu = i;
                else if (name == "RightUpLeg") ru = i;
                else if (name == "LeftLeg") ll = i;
                else if (name == "RightLeg") rl = i;
                else if (name.StartsWith("ArmorSet")) helper[i] = true;
            }
            if (lu < 0 || ru < 0 || ll < 0 || rl < 0)
            {
                Plugin.Log.LogWarning("Kilt ride: " + mesh.name + ": no thigh or knee bone; the kilt keeps its weights.");
                return;
            }
            Vector3[] v = mesh.vertices;
            BoneWeight[] weights = mesh.boneWeights;
            if (free.Length != v.Length || weights.Length != v.Length) throw new Exception("the moving vertices do not match the mesh");
            if (!HipFrame(bind, lu, ru, ll, rl, out Vector3 hip, out Vector3 up, out Vector3 side, out float thigh)) return;
            float full = Mathf.Max(0.01f, Dev.Get("kilt.ridefull", 0.6f));
            float mid = Mathf.Max(0.01f, Dev.Get("kilt.ridemid", 0.15f));
            Dictionary<int, float> acc = new Dictionary<int, float>();
            int moved = 0;
            for (int i = 0; i < v.Length; i++)
            {
                if (!free[i]) continue;
                BoneWeight w = weights[i];
                if (Held(helper, w.boneIndex0, w.weight0) || Held(helper, w.boneIndex1, w.weight1)
                    || Held(helper, w.boneIndex2, w.weight2) || Held(helper, w.boneIndex3, w.weight3)) continue;
                Vector3 d = v[i] - hip;
                // Depth below the hip line in thigh lengths; the share grows from nothing there.
                float share = strength * ArmFit.Smooth(-Vector3.Dot(d, up) / thigh / full);
                if (share < 0.01f) continue;
                // 1 on the left of the middle, 0 on the right, blended over mid either way.
                float left = ArmFit.Smooth((Vector3.Dot(d, side) / thigh + mid) / (2f * mid));
                weights[i] = Ride(acc, w, share, left, lu, ru);
                moved++;
            }
            Bounds bounds = mesh.bounds;
            mesh.boneWeights = weights;
            mesh.bounds = bounds;
            Plugin.Log.LogInfo("Kilt ride: " + mesh.name + ": " + moved + " kilt vertices ride the thighs.");
        }

        /// <summary>
        /// The hip frame in bind space, from the thigh (lu, ru) and knee (ll, rl) bind poses: hip,
        /// the middle of the two hip joints; up, from the knees' middle to it; side, towards the
        /// left hip joint, square to up; thigh, the left thigh's length. False when it has none.
        /// </summary>
        internal static bool HipFrame(Matrix4x4[] bind, int lu, int ru, int ll, int rl, out Vector3 hip, out Vector3 up, out Vector3 side, out float thigh)
        {
            Func<int, Vector3> pos = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            hip = (pos(lu) + pos(ru)) * 0.5f;
            thigh = (pos(ll) - pos(lu)).magnitude;
            up = side = Vector3.zero;
            if (thigh < 1e-6f) return false;
            up = (hip - (pos(ll) + pos(rl)) * 0.5f).normalized;
            side = pos(lu) - pos(ru);
            side = (side - up * Vector3.Dot(side, up)).normalized;
            return true;
        }

        /// <summary>
        /// The weight w with share of it handed from its own bones to bones a and b, left of the
        /// share to a and the rest to b, cut to four bones; acc is scratch.
        /// </summary>
        internal static BoneWeight Ride(Dictionary<int, float> acc, BoneWeight w, float share, float left, int a, int b)
        {
            acc.Clear();
            Add(acc, w.boneIndex0, w.weight0 * (1f - share));
            Add(acc, w.boneIndex1, w.weight1 * (1f - share));
            Add(acc, w.boneIndex2, w.weight2 * (1f - share));
            Add(acc, w.boneIndex3, w.weight3 * (1f - share));
            Add(acc, a, share * left);
            Add(acc, b, share * (1f - left));
            return NeckFit.Top4(acc, w);
        }

        private static bool Held(bool[] helper, int bone, float weight)
        {
            return weight > 0.05f && bone >= 0 && bone < helper.Length && helper[bone];
        }

        private static void Add(Dictionary<int, float> acc, int bone, float weight)
        {
            if (weight <= 0f) return;
            float had;
            acc.TryGetValue(bone, out had);
            acc[bone] = had + weight;
        }
    }
}
