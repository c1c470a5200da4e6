/*
 * Makes the knee plates of leg pieces move as one. Apply welds coincident vertices and joins
 * triangle corners into connected pieces. A piece of plate size (neither a stud nor a whole leg)
 * whose middle lies at a knee joint, the LeftLeg or RightLeg bind position, is a knee cap, cop or
 * guard. Every vertex of it gets the same bone weight, the piece's summed weights cut to four
 * bones, so the plate turns rigidly between thigh and shin instead of folding with the weights it
 * was built with. The largest piece, pieces on helper bones and lining pieces keep their weights.
 * Each shared mesh is handled once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // Knee caps and knee plates of the leg pieces stay rigid over the bending knee.
    internal static class KneeCap
    {
        /// <summary>
        /// Meshes already handled; a mesh is added before the work, so one that throws or is
        /// unreadable is not tried again.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        internal static void Apply(SkinnedMeshRenderer smr)
        {
            Mesh mesh = smr != null ? smr.sharedMesh : null;
            // "Smooth knees" off means the weights the pieces were built with, plates included.
            if (!Plugin.SmoothKnees || mesh == null || Done.Contains(mesh)) return;
            // Names without Legs return before being marked, so the check simply repeats.
            if (!mesh.name.Contains("Legs")) return;
            Done.Add(mesh);
            if (Dev.Get(mesh.name, "kneecap", 1f) <= 0f) return;
            try
            {
                if (mesh.isReadable) Fit(mesh, smr.bones);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Knee cap: " + mesh.name + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Splits a mesh into connected pieces: a vertex joins the first vertex in its weld cell,
        /// and triangles join their corners. Returns each vertex's piece; count, lo and hi hold
        /// each piece's vertex count and bounds, in the order the pieces are first met, and
        /// largest the piece with the most vertices (the first met of equals).
        /// </summary>
        internal static int[] Pieces(Vector3[] v, int[] tris, float weld, out Dictionary<int, int> count,
            out Dictionary<int, Vector3> lo, out Dictionary<int, Vector3> hi, out int largest)
        {
            int n = v.Length;
            var par = new int[n];
            var cellOf = new Dictionary<Vector3Int, int>();
            for (int i = 0; i < n; i++)
            {
                var k = new Vector3Int(Mathf.RoundToInt(v[i].x / weld), Mathf.RoundToInt(v[i].y / weld), Mathf.RoundToInt(v[i].z / weld));
                if (cellOf.TryGetValue(k, out int r)) par[i] = r; else { cellOf[k] = i; par[i] = i; }
            }
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = StudAnchor.Root(par, tris[t]), b = StudAnchor.Root(par, tris[t + 1]);
                if (a != b) par[b] = a;
                a = StudAnchor.Root(par, tris[t]); int c = StudAnchor.Root(par, tris[t + 2]);
                if (a != c) par[c] = a;
            }
            var root = new int[n];
            count = new Dictionary<int, int>();
            lo = new Dictionary<int, Vector3>();
            hi = new Dictionary<int, Vector3>();
            for (int i = 0; i < n; i++)
            {
                int r = StudAnchor.Root(par, i); root[i] = r;
                if (!count.ContainsKey(r)) { count[r] = 0; lo[r] = v[i]; hi[r] = v[i]; }
                count[r]++; lo[r] = Vector3.Min(lo[r], v[i]); hi[r] = Vector3.Max(hi[r], v[i]);
            }
            largest = -1;
            foreach (var kv in count) if (largest < 0 || kv.Value > count[largest]) largest = kv.Key;
            return root;
        }

        /// <summary>
        /// The pieces that keep their weights: those with a vertex on a helper bone (hang panels and
        /// the like belong to their own rigs) or on the lining, which stays with the body.
        /// </summary>
        internal static HashSet<int> Taken(int[] root, BoneWeight[] bw, Transform[] bones, Color[] cols)
        {
            bool hc = cols != null && cols.Length == root.Length;
            var taken = new HashSet<int>();
            for (int i = 0; i < root.Length; i++)
            {
                int r = root[i];
                int b0 = bw[i].boneIndex0;
                if (b0 >= 0 && b0 < bones.Length && bones[b0] != null && bones[b0].name.StartsWith("ArmorSet")) taken.Add(r);
                if (hc && FitWarp.IsLining(cols[i])) taken.Add(r);
            }
            return taken;
        }

        private static void Fit(Mesh mesh, Transform[] bones)
        {
            Matrix4x4[] bind = mesh.bindposes;
            int neck = ArmFit.Find(bones, "Neck"), hips = ArmFit.Find(bones, "Hips");
            int kl = ArmFit.Find(bones, "LeftLeg"), kr = ArmFit.Find(bones, "RightLeg");
            if (neck < 0 || hips < 0 || kl < 0 || kr < 0 || Mathf.Max(Mathf.Max(neck, hips), Mathf.Max(kl, kr)) >= bind.Length) return;
            Vector3 P(int i) => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            // The body unit: 0.698 of it from hips to neck, so distances below read as metres on
            // the game's own skeleton.
            float unit = (P(neck) - P(hips)).magnitude / 0.698f;
            if (unit < 1e-6f) return;
            Vector3 kneeL = P(kl), kneeR = P(kr);
            Vector3[] v = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            int n = v.Length;
            if (bw.Length != n || n == 0) return;
            int[] tris = mesh.triangles;

            int[] root = Pieces(v, tris, 0.001f * unit, out var count, out var lo, out var hi, out int largest);
            HashSet<int> taken = Taken(root, bw, bones, mesh.colors);
            var sum = new Dictionary<int, Vector3>();
            for (int i = 0; i < n; i++)
            {
                sum.TryGetValue(root[i], out Vector3 s);
                sum[root[i]] = s + v[i];
            }

            // A knee plate: from 5 cm (smaller ones are studs and stitches, which KneeFit lets
            // ride the surface) to 25 cm across, its middle within 15 cm of a knee joint.
            float minSize = Dev.Get("kneecap.min", 0.05f) * unit, maxSize = Dev.Get("kneecap.max", 0.25f) * unit;
            float reach = Dev.Get("kneecap.reach", 0.15f) * unit;
            var plates = new HashSet<int>();
            foreach (var kv in count)
            {
                int r = kv.Key;
                if (r == largest || taken.Contains(r) || kv.Value < 3) continue;
                float size = (hi[r] - lo[r]).magnitude;
                if (size < minSize || size > maxSize) continue;
                Vector3 mid = sum[r] / kv.Value;
                if ((mid - kneeL).magnitude > reach && (mid - kneeR).magnitude > reach) continue;
                plates.Add(r);
            }
            if (plates.Count == 0) return;
            // Each plate's weights summed over its vertices, then cut to four bones.
            var acc = new Dictionary<int, Dictionary<int, float>>();
            var first = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                int r = root[i];
                if (!plates.Contains(r)) continue;
                if (!acc.TryGetValue(r, out var a)) { acc[r] = a = new Dictionary<int, float>(); first[r] = i; }
                BoneWeight w = bw[i];
                Add(a, w.boneIndex0, w.weight0); Add(a, w.boneIndex1, w.weight1);
                Add(a, w.boneIndex2, w.weight2); Add(a, w.boneIndex3, w.weight3);
            }
            var one = new Dictionary<int, BoneWeight>();
            foreach (var kv in acc) one[kv.Key] = NeckFit.Top4(kv.Value, bw[first[kv.Key]]);
            // A plate counts only when some vertex of it really changes, so a plate already on one
            // bone is not reported.
            var moved = new HashSet<int>();
            for (int i = 0; i < n; i++)
                if (one.TryGetValue(root[i], out BoneWeight w) && !Same(bw[i], w)) moved.Add(root[i]);
            if (moved.Count == 0) return;
            int verts = 0;
            for (int i = 0; i < n; i++)
                if (moved.Contains(root[i])) { bw[i] = one[root[i]]; verts++; }
            Bounds bounds = mesh.bounds;
            mesh.boneWeights = bw;
            mesh.bounds = bounds;
            Plugin.Log.LogInfo("Knee cap: " + mesh.name + ": " + moved.Count + " knee plates (" + verts + " vertices) move as one over the knee.");
        }

        internal static void Add(Dictionary<int, float> a, int bone, float w)
        {
            if (w <= 0f || bone < 0) return;
            a.TryGetValue(bone, out float c);
            a[bone] = c + w;
        }

        /// <summary>
        /// Equal up to small float noise, slot by slot.
        /// </summary>
        private static bool Same(BoneWeight a, BoneWeight b)
        {
            return a.boneIndex0 == b.boneIndex0 && a.boneIndex1 == b.boneIndex1 && a.boneIndex2 == b.boneIndex2 && a.boneIndex3 == b.boneIndex3
                && Mathf.Abs(a.weight0 - b.weight0) < 1e-3f && Mathf.Abs(a.weight1 - b.weight1) < 1e-3f
                && Mathf.Abs(a.weight2 - b.weight2) < 1e-3f && Mathf.Abs(a.weight3 - b.weight3) < 1e-3f;
        }
    }
}
