/*
 * Apply takes a skinned renderer, filters out meshes already handled or not named as chests, and
 * passes readable ones to Fit, which rewrites the shared mesh in place. Fit measures the
 * hip-to-neck span from the bind poses and uses it to scale every threshold. It then builds
 * islands with a union-find over welded positions and triangles, and drops the largest island
 * along with any island bound to hang bones or holding lining colours. A second union-find merges
 * the remaining small islands into size-capped groups. Each group's bone weights are summed,
 * reduced to one BoneWeight, and written to every vertex of the group.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ArmorSet
{
    // Keeps the small parts of chest meshes, such as buttons, moving rigidly with the body.
    // Islands are found from the mesh topology, with vertices at the same position welded
    // together. Small islands that touch one another are put into one group, and every
    // vertex of a group gets the same averaged bone weights, so the group moves as one.
    internal static class PartRigid
    {
        /// <summary>
        /// Meshes already handled, so a shared mesh is changed only once however many renderers use
        /// it; a mesh is added before any work, so one that throws or is unreadable is not tried
        /// again.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        // An island counts as small when the diagonal of its bounding box is at most this,
        // at the scale of the body.
        private const float MaxSize = 0.100f;

        /// <summary>
        /// Two island boxes touch when no axis separates them by more than this, scaled by t.
        /// </summary>
        private const float Touch = 0.0060f;

        /// <summary>
        /// Cap on the bounding-box diagonal of a merged group, scaled by t.
        /// </summary>
        private const float MaxGroup = 0.150f;

        public static void Apply(SkinnedMeshRenderer smr)
        {
            if (!Plugin.RigidSmallParts || smr == null) { return; }
            Mesh mesh = smr.sharedMesh;
            if (mesh == null || Done.Contains(mesh) || !mesh.name.Contains("Chest"))
            {
                return;
            }

            // FellwalkerChest is skipped unless Dev.Get for "fw.legacy" returns above zero, with 0
            // passed as its default; GlodvardChest below passes 1 instead.
            if (mesh.name.Contains("FellwalkerChest") && Dev.Get("fw.legacy", 0f) <= 0f)
            {
                return;
            }

            if (mesh.name.Contains("GlodvardChest") && Dev.Get("glod.rigid", 1f) <= 0f)
            {
                return;
            }

            Done.Add(mesh);

            try
            {
                if (mesh.isReadable) { Fit(mesh, smr.bones); }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Rigid parts: " + mesh.name + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Index of the first non-null bone whose name matches exactly, or -1 when there is none.
        /// </summary>
        private static int Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null && bones[i].name == name) { return i; }
            }
            return -1;
        }

        private static void Fit(Mesh mesh, Transform[] bones)
        {
            Matrix4x4[] bindposes = mesh.bindposes;
            int neck = Find(bones, "Neck");
            int hips = Find(bones, "Hips");
            if (neck < 0 || hips < 0 || neck >= bindposes.Length || hips >= bindposes.Length)
            {
                return;
            }

            // The inverse bind pose maps a bone's origin into mesh space, so this is the
            // hip-to-neck distance at bind time. A span of 0.698 gives t = 1, and a span of 0.349
            // gives t = 0.5, which makes the small-island limit 0.05.
            float hipToNeck = (bindposes[neck].inverse.MultiplyPoint3x4(Vector3.zero)
                               - bindposes[hips].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude;
            float t = hipToNeck / 0.698f;

            Vector3[] verts = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            int n = verts.Length;
            // Later loops index bw and verts together, so weights must be per vertex.
            if (bw.Length != n)
            {
                return;
            }

            // Union-find over the mesh's own topology: vertices at the same position or
            // sharing a triangle are one island.
            int[] parent = new int[n];
            // Positions are rounded to cells of size q, and a vertex that lands in an occupied
            // cell takes that cell's first vertex as its parent. With t = 1, x = 0.00124 gives
            // 2.48, which rounds to 2. Each index is offset by 1000000 to keep it non-negative
            // within its 21-bit field of the key.
            float q = 0.0005f * t;
            Dictionary<long, int> grid = new Dictionary<long, int>();
            for (int i = 0; i < n; i++)
            {
                long key = ((long)(Mathf.RoundToInt(verts[i].x / q) + 1000000) << 42)
                         | ((long)(Mathf.RoundToInt(verts[i].y / q) + 1000000) << 21)
                         | (long)(Mathf.RoundToInt(verts[i].z / q) + 1000000);
                if (grid.TryGetValue(key, out int o))
                {
                    parent[i] = o;
                }
                else
                {
                    grid[key] = i;
                    parent[i] = i;
                }
            }

            int[] tri = mesh.triangles;
            // Joining the first and second edges links all three corners of each triangle.
            for (int i = 0; i + 2 < tri.Length; i += 3)
            {
                Union(parent, tri[i], tri[i + 1]);
                Union(parent, tri[i + 1], tri[i + 2]);
            }

            Dictionary<int, Vector3> lo = new Dictionary<int, Vector3>();
            Dictionary<int, Vector3> hi = new Dictionary<int, Vector3>();
            Dictionary<int, int> size = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                int r = Root(parent, i);
                if (!size.ContainsKey(r))
                {
                    size[r] = 0;
                    lo[r] = verts[i];
                    hi[r] = verts[i];
                }
                size[r]++;
                lo[r] = Vector3.Min(lo[r], verts[i]);
                hi[r] = Vector3.Max(hi[r], verts[i]);
            }

            // The island with the most vertices is never a candidate; on a tie, the first one
            // enumerated keeps that role.
            int skirt = -1;
            int biggest = 0;
            foreach (KeyValuePair<int, int> kv in size)
            {
                if (kv.Value > biggest) { biggest = kv.Value; skirt = kv.Key; }
            }

            // Islands with vertices bound fully to a hang bone are left as they are.
            var fit = new List<int>();
            var taken = new HashSet<int>();
            for (int i = 0; i < n; i++)
            {
                // Only the first influence is checked: an island is kept out when any of its
                // vertices has weight0 above 0.99 on a bone whose name starts with the hang
                // prefix.
                int bone = bw[i].boneIndex0;
                if (bw[i].weight0 > 0.99f && bone >= 0 && bone < bones.Length
                    && bones[bone] != null && bones[bone].name.StartsWith("ArmorSetHang_"))
                {
                    taken.Add(Root(parent, i));
                }
            }

            // Islands holding lining vertices are left as they are too.
            Color[] col = mesh.colors;
            // Colours are used only when there is exactly one per vertex.
            if (col != null && col.Length == n)
            {
                for (int i = 0; i < n; i++)
                {
                    if (FitWarp.IsLining(col[i])) { taken.Add(Root(parent, i)); }
                }
            }

            foreach (KeyValuePair<int, int> kv in size)
            {
                if (kv.Key == skirt || taken.Contains(kv.Key)) { continue; }
                // With t = 1, a box of 0.06 by 0.06 by 0.02 has a diagonal of about 0.087, which
                // is under 0.1, so the island becomes a candidate.
                Vector3 d = hi[kv.Key] - lo[kv.Key];
                if (d.magnitude <= MaxSize * t) { fit.Add(kv.Key); }
            }

            if (fit.Count == 0)
            {
                return;
            }

            // Groups that are close together are put back together. Two things touch
            // when their bounding boxes come within a few millimetres of one another,
            // and a bounding box that grows too far along the way stops it, so a thin
            // strip hugging the hem can not reel the whole sleeve in behind it.
            var grp = new Dictionary<int, int>();
            var glo = new Dictionary<int, Vector3>();
            var ghi = new Dictionary<int, Vector3>();
            // A second union-find over island roots, where each group's merged bounds are kept at
            // its root.
            foreach (int g in fit)
            {
                grp[g] = g;
                glo[g] = lo[g];
                ghi[g] = hi[g];
            }

            float gap = Touch * t;
            for (int ai = 0; ai < fit.Count; ai++)
            {
                for (int bi = ai + 1; bi < fit.Count; bi++)
                {
                    int a = fit[ai];
                    int b = fit[bi];
                    // The touch test uses the two islands' own boxes, while the size cap below
                    // uses the boxes of their groups.
                    if (lo[a].x - gap > hi[b].x || lo[b].x - gap > hi[a].x
                        || lo[a].y - gap > hi[b].y || lo[b].y - gap > hi[a].y
                        || lo[a].z - gap > hi[b].z || lo[b].z - gap > hi[a].z)
                    {
                        continue;
                    }

                    int ga = G(grp, a);
                    int gb = G(grp, b);
                    if (ga == gb) { continue; }

                    Vector3 nlo = Vector3.Min(glo[ga], glo[gb]);
                    Vector3 nhi = Vector3.Max(ghi[ga], ghi[gb]);
                    // A merge that would push the combined box past the cap is skipped. Which
                    // merges succeed therefore depends on the order of fit, and that order follows
                    // the enumeration of size.
                    if ((nhi - nlo).magnitude > MaxGroup * t) { continue; }

                    // Group gb goes under ga, so ga's bounds now cover both.
                    grp[gb] = ga;
                    glo[ga] = nlo;
                    ghi[ga] = nhi;
                }
            }

            var acc = new Dictionary<int, Dictionary<int, float>>();
            var add = new Dictionary<int, int>();
            // Adds up every positive weight per bone across all vertices of a group, so a bone's
            // total grows with the number of vertices bound to it.
            for (int i = 0; i < n; i++)
            {
                int r = Root(parent, i);
                if (!grp.ContainsKey(r)) { continue; }
                int g = G(grp, r);
                if (!acc.TryGetValue(g, out Dictionary<int, float> d))
                {
                    d = new Dictionary<int, float>();
                    acc[g] = d;
                    add[g] = 0;
                }
                BoneWeight w = bw[i];
                Add(d, w.boneIndex0, w.weight0);
                Add(d, w.boneIndex1, w.weight1);
                Add(d, w.boneIndex2, w.weight2);
                Add(d, w.boneIndex3, w.weight3);
                add[g]++;
            }

            var target = new Dictionary<int, BoneWeight>();
            foreach (KeyValuePair<int, Dictionary<int, float>> kv in acc)
            {
                // NeckFit.Top4 turns each group's per-bone totals into the single BoneWeight that
                // the whole group shares.
                target[kv.Key] = NeckFit.Top4(kv.Value, default(BoneWeight));
            }

            int moved = 0;
            for (int i = 0; i < n; i++)
            {
                // Only vertices whose island joined a group are rewritten. The array has to be
                // assigned back below, because mesh.boneWeights returns a copy.
                int g = Root(parent, i);
                if (!grp.ContainsKey(g)) { continue; }
                bw[i] = target[G(grp, g)];
                moved++;
            }

            mesh.boneWeights = bw;
            Plugin.Log.LogInfo("Rigid parts: " + mesh.name + ": " + fit.Count + " small pieces in " + acc.Count + " groups (" + moved + " vertices) move as one each.");
        }

        /// <summary>
        /// Finds the root of a group with path halving; r must be a key, which holds for every
        /// island in fit.
        /// </summary>
        private static int G(Dictionary<int, int> g, int r)
        {
            while (g[r] != r) { g[r] = g[g[r]]; r = g[r]; }
            return r;
        }

        /// <summary>
        /// Unused slots carry weight 0 and are dropped here, so their bone index 0 contributes
        /// nothing.
        /// </summary>
        private static void Add(Dictionary<int, float> acc, int bone, float w)
        {
            if (w <= 0f) { return; }
            acc.TryGetValue(bone, out float cur);
            acc[bone] = cur + w;
        }

        /// <summary>
        /// Finds the root of a vertex island, halving the path so later lookups stay short.
        /// </summary>
        private static int Root(int[] parent, int i)
        {
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }

        private static void Union(int[] parent, int a, int b)
        {
            int ra = Root(parent, a);
            int rb = Root(parent, b);
            if (ra != rb) { parent[rb] = ra; }
        }
    }
}
