/*
 * Weight-reshaping passes that ArmFit.Fit runs on a chest mesh's copied vertex and bone-weight
 * arrays. Each pass finds bones by name, measures distances in bind space from bone origins taken
 * from the inverse bind poses, and rewrites BoneWeight entries in place. Each returns how many
 * vertices it changed, so the caller can decide whether to write the arrays back. When
 * Plugin.DoubleSided is on and the vertex count is even, most passes work on the first half and
 * copy each result to the vertex half the count further on. OpenArmholes instead cuts triangles
 * from the mesh itself and keeps its own once-per-mesh set.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace ArmorSet
{
    internal static partial class ArmFit
    {
        // The pauldron weight chosen per mesh and side ("mesh name|Left"), for the other fits to read.
        internal static readonly Dictionary<string, BoneWeight> PlateW = new Dictionary<string, BoneWeight>();

        /// <summary>
        /// Meshes that Apply has already handled, compared by reference; IsDone and MarkDone read
        /// and write the same set.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();
        /// <summary>
        /// Meshes OpenArmholes has already seen, kept apart from Done so that cutting triangles and
        /// fitting weights are tracked separately. A mesh is added before its checks run, so an
        /// unreadable or failing mesh is not tried again.
        /// </summary>
        private static readonly HashSet<Mesh> Opened = new HashSet<Mesh>();

        // Meshes already seen, so the fit runs once per mesh.
        internal static bool IsDone(Mesh m) { return m != null && Done.Contains(m); }
        /// <summary>
        /// Null is ignored, matching IsDone, which reports false for null.
        /// </summary>
        internal static void MarkDone(Mesh m) { if (m != null) Done.Add(m); }
        /// <summary>
        /// Linear search for the first bone whose name matches exactly; returns -1 when none does,
        /// and callers test for a negative result before indexing.
        /// </summary>
        internal static int Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && bones[i].name == name) return i;
            return -1;
        }
        /// <summary>
        /// Total weight the four slots give to one bone index; slots that repeat the bone are
        /// summed, so for slots (3:0.5, 7:0.3, 3:0.2) Share(w, 3) is 0.7.
        /// </summary>
        internal static float Share(BoneWeight w, int bone)
        {
            float s = 0;
            if (w.boneIndex0 == bone) s += w.weight0;
            if (w.boneIndex1 == bone) s += w.weight1;
            if (w.boneIndex2 == bone) s += w.weight2;
            if (w.boneIndex3 == bone) s += w.weight3;
            return s;
        }
        /// <summary>
        /// Smoothstep on the input clamped to 0..1: 0 gives 0, 0.25 gives 0.15625, 0.5 gives 0.5
        /// and 1 gives 1. Callers build ramps as Smooth((edge - x) / width), which is 1 well inside
        /// the edge and 0 past it.
        /// </summary>
        internal static float Smooth(float x)
        {
            x = Mathf.Clamp01(x);
            return x * x * (3f - 2f * x);
        }

        // The smooth-out pass: vertices near a shoulder joint that are partly on the arm get
        // their weights averaged with their neighbours' over several passes; locked vertices
        // are left alone.
        internal static int SmoothArmpits(Mesh mesh, Transform[] bones,
            Vector3[] v, BoneWeight[] bw, bool[] locked)
        {
            int n = v.Length;
            // With DoubleSided on and an even count, only the first half is processed, and vertex
            // i and vertex i + half get the same result; otherwise half equals n and the mirror
            // writes are skipped.
            int half = Plugin.DoubleSided && n % 2 == 0 ? n / 2 : n;
            var bind = mesh.bindposes;
            int nb = bones.Length;
            // Bone indices past the bind-pose array have no place, so the per-bone tables are
            // sized to the shorter of the two arrays.
            if (bind.Length < nb) nb = bind.Length;

            int li = Find(bones, "LeftArm");
            int ri = Find(bones, "RightArm");
            int le = Find(bones, "LeftForeArm");
            // Without both upper arms and the left forearm there is no centre or scale to measure
            // from, so nothing is smoothed and 0 is returned.
            if (li < 0 || ri < 0 || le < 0) return 0;
            // A bone's bind-space origin is its inverse bind pose applied to the zero point; aL
            // and aR are the shoulder joints that centre the smoothing zone.
            Vector3 aL = bind[li].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 aR = bind[ri].inverse.MultiplyPoint3x4(Vector3.zero);
            // sc is the left upper-arm length divided by 0.32, so the distances below scale with
            // the skeleton; an arm 0.64 long gives sc = 2 and a zone radius of 0.4.
            float sc = (bind[le].inverse.MultiplyPoint3x4(Vector3.zero) - aL).magnitude / 0.32f;

            var arm = new bool[nb];
            for (int i = 0; i < nb; i++)
            {
                if (bones[i] == null) continue;
                string nm = bones[i].name;
                // A Shoulder bone counts as arm, and so does a name ending in Arm unless it
                // contains Fore, so LeftArm counts and LeftForeArm does not.
                arm[i] = nm.Contains("Shoulder") || (nm.EndsWith("Arm") && !nm.Contains("Fore"));
            }
            // Welding: coincident vertices of the first half share one point.
            var lab = new int[half];
            // Positions snap to a grid of side cell and each occupied cell gets one label.
            // Vertices split at seams but sharing a position are then averaged and smoothed as one
            // point.
            var map = new Dictionary<long, int>();
            float cell = 0.0005f * sc;
            int nl = 0;
            for (int i = 0; i < half; i++)
            {
                // Each rounded coordinate is offset by 1000000 to make it non-negative and packed
                // into 21 bits per axis; with sc = 1 the cell is 0.0005, so x = 0.1 rounds to 200
                // and becomes field 1000200.
                long key = ((long)(Mathf.RoundToInt(v[i].x / cell) + 1000000) << 42)
                         | ((long)(Mathf.RoundToInt(v[i].y / cell) + 1000000) << 21)
                         | (long)(Mathf.RoundToInt(v[i].z / cell) + 1000000);
                if (!map.TryGetValue(key, out int l)) { l = nl++; map[key] = l; }
                lab[i] = l;
            }
            // W holds each welded point's weight per bone, and cnt counts the copies that fed it
            // so the sums can be averaged.
            var W = new float[nl, nb];
            var cnt = new int[nl];
            var isLocked = new bool[nl];
            for (int i = 0; i < half; i++)
            {
                int l = lab[i];
                var w = bw[i];
                Add(W, l, w.boneIndex0, w.weight0, nb);
                Add(W, l, w.boneIndex1, w.weight1, nb);
                Add(W, l, w.boneIndex2, w.weight2, nb);
                Add(W, l, w.boneIndex3, w.weight3, nb);
                cnt[l]++;
                // One locked copy locks the whole welded point, so a position shared with a locked
                // vertex is never smoothed.
                if (locked != null && i < locked.Length && locked[i]) isLocked[l] = true;
            }
            // Dividing by the copy count turns the summed weights of coincident vertices into
            // their mean; a point with a single copy keeps its weights as they are.
            for (int l = 0; l < nl; l++)
                if (cnt[l] > 1)
                    for (int i = 0; i < nb; i++) W[l, i] /= cnt[l];
            var rep = new Vector3[nl];
            // Any copy's position can stand for its point, because all copies fell in the same
            // cell.
            for (int i = 0; i < half; i++) rep[lab[i]] = v[i];
            // Only points near a shoulder joint with a partial arm share are smoothed.
            var pulled = new bool[nl];
            for (int l = 0; l < nl; l++)
            {
                if (isLocked[l]) continue;
                // Points farther than 0.2 * sc from both shoulder joints lie outside the zone.
                if ((rep[l] - aL).magnitude > 0.2f * sc && (rep[l] - aR).magnitude > 0.2f * sc)
                    continue;
                float share = 0;
                for (int i = 0; i < nb; i++) if (arm[i]) share += W[l, i];
                // Only points partly on the arm are smoothed: an arm share of 0.5 qualifies, while
                // 0.02 or less or 0.98 or more does not. The fully bound torso and sleeve then
                // stay fixed and act as the boundaries the smoothing settles between.
                pulled[l] = share > 0.02f && share < 0.98f;
            }
            // Who is next to whom, over the mesh's own triangles welded the same way.
            var adj = new List<int>[nl];
            var idx = mesh.triangles;
            for (int t = 0; t + 2 < idx.Length; t += 3)
            {
                int p = idx[t], q = idx[t + 1], r = idx[t + 2];
                // Triangles that touch the mirrored half are skipped, because those indices have
                // no label of their own.
                if (p >= half || q >= half || r >= half) continue;
                Link(adj, lab[p], lab[q]); Link(adj, lab[q], lab[r]); Link(adj, lab[r], lab[p]);
            }
            const int passes = 12;
            var sum = new float[nb];
            for (int pass = 0; pass < passes; pass++)
            {
                // Each pass reads the previous W and writes a clone, so the order in which points
                // are visited does not change the result.
                var next = (float[,])W.Clone();
                for (int l = 0; l < nl; l++)
                {
                    if (!pulled[l] || adj[l] == null || adj[l].Count == 0) continue;
                    for (int i = 0; i < nb; i++) sum[i] = 0;
                    foreach (int j in adj[l])
                        for (int i = 0; i < nb; i++) sum[i] += W[j, i];
                    float k = 1f / adj[l].Count;
                    for (int i = 0; i < nb; i++)
                        next[l, i] = 0.5f * W[l, i] + 0.5f * sum[i] * k;
                }
                W = next;
            }
            // Back to the copies, renormalized to four influences.
            int ns = 0;
            var top = new Dictionary<int, float>();
            for (int i = 0; i < half; i++)
            {
                int l = lab[i];
                if (!pulled[l]) continue;
                top.Clear();
                // Bones below 1e-4 are dropped before the copy is rebuilt, and a point left with
                // no bone keeps its old weights.
                for (int j = 0; j < nb; j++) if (W[l, j] > 1e-4f) top[j] = W[l, j];
                if (top.Count == 0) continue;
                // Every copy of a welded point is built from the same table, with the copy's
                // previous weight passed to NeckFit.Top4 alongside it.
                var w = NeckFit.Top4(top, bw[i]);
                bw[i] = w;
                if (half != n) bw[i + half] = w;
                ns++;
            }
            // The count is of vertices rewritten, not of welded points.
            return ns;
        }
        /// <summary>
        /// Zero weights and bone indices outside 0..nb-1 are ignored, so slots that point past the
        /// bind poses add nothing.
        /// </summary>
        private static void Add(float[,] W, int l, int j, float w, int nb)
        {
            if (w > 0 && j >= 0 && j < nb) W[l, j] += w;
        }
        /// <summary>
        /// Records an undirected edge in both lists, creating them lazily. A self-link from a
        /// welded seam is skipped, and Contains keeps duplicates out, so each neighbour counts once
        /// in an average.
        /// </summary>
        private static void Link(List<int>[] l, int a, int b)
        {
            if (a == b) return;
            if (l[a] == null) l[a] = new List<int>(8);
            if (l[b] == null) l[b] = new List<int>(8);
            if (!l[a].Contains(b)) l[a].Add(b);
            if (!l[b].Contains(a)) l[b].Add(a);
        }

        // The armpit field: within a zone round each shoulder joint, every vertex's weights
        // are blended toward a distance-weighted average of the weights of the vertices around
        // it in space, over several passes, fading out toward the zone's edge. The pauldron's
        // vertices keep their own weights.
        //
        // Returns how many coat vertices were claimed (pauldron excluded).
        private static int PitField(Mesh mesh, Transform[] bones, Vector3[] v, BoneWeight[] bw)
        {
            int n = v.Length;
            int half = Plugin.DoubleSided && n % 2 == 0 ? n / 2 : n;
            var bind = mesh.bindposes;
            int hipsI = Find(bones, "Hips"), neckI = Find(bones, "Neck");
            int lA = Find(bones, "LeftArm"), rA = Find(bones, "RightArm");
            if (hipsI < 0 || neckI < 0 || lA < 0 || rA < 0) return 0;
            Vector3 P(int i) => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            // unit is the hips-to-neck distance divided by 0.698, and the zone, radius and
            // distances below are all in that unit; a hips-to-neck distance of 1.396 gives unit 2.
            float unit = (P(neckI) - P(hipsI)).magnitude / 0.698f;
            Vector3 L = P(lA), R = P(rA);
            bool huldr = mesh.name.Contains("HuldrChest");
            // The Huldr chest gets a wider zone, a larger radius and more passes.
            float zone = huldr ? Dev.Get("huldr.pitzone", 0.27f) : 0.22f;
            float rad = huldr ? Dev.Get("huldr.pitrad", 0.08f) : 0.06f;
            // The pass count is read as a float and rounded, so 7.6 gives 8 passes.
            int passes = huldr ? Mathf.RoundToInt(Dev.Get("huldr.pitpasses", 8f)) : 5;
            // nb follows the bind poses, and slots whose bone index is nb or more are ignored when
            // weights are summed.
            int nb = bind.Length;
            // The pauldron, when the mesh is baked with it, is found by its weight combination,
            // which many of its vertices share.
            var count = new Dictionary<string, int>();
            var keyOf = new string[n];
            for (int i = 0; i < half; i++)
            {
                var w = bw[i];
                // A vertex bound almost wholly to one bone gets no key, so it never counts as
                // pauldron and stays eligible for the field.
                if (Mathf.Max(w.weight0, Mathf.Max(w.weight1, Mathf.Max(w.weight2, w.weight3))) > 0.999f) continue;
                string key = Key(w);
                keyOf[i] = key;
                count.TryGetValue(key, out int c);
                // count ends up holding how many first-half vertices share each rounded weight
                // combination.
                count[key] = c + 1;
            }
            var t = new float[n];
            var near = new bool[n];
            int targets = 0;
            for (int i = 0; i < half; i++)
            {
                // d is the distance to the nearer shoulder joint, in units.
                float d = Mathf.Min((v[i] - L).magnitude, (v[i] - R).magnitude) / unit;
                // near marks every vertex that may feed a neighbour's average. That is the zone
                // plus two radii, so a target at the zone's edge still finds sources on all sides.
                if (d < zone + 2 * rad) near[i] = true;
                // The blend strength is 1 well inside the zone and falls to 0 over 0.05 units at
                // its edge; with a zone of 0.22, d = 0.195 gives Smooth(0.5) = 0.5, and d of 0.22
                // or more gives 0.
                float ti = Smooth((zone - d) / 0.05f);
                if (ti <= 0) continue;
                // A combination shared by 200 or more vertices is taken as the pauldron; those
                // vertices keep their weights but still feed their neighbours' averages through
                // near.
                if (keyOf[i] != null && count[keyOf[i]] >= 200) continue; // the pauldron stays
                t[i] = ti;
                targets++;
            }
            // With no target there is nothing to blend, and 0 is returned before any grid is
            // built.
            if (targets == 0) return 0;
            // The vertices near the shoulders, in a grid.
            float cell = rad * unit;
            var grid = new Dictionary<long, List<int>>();
            // FloorToInt keeps these cells aligned with the cx, cy and cz worked out in the pass
            // loop, whose keys must match these.
            long Key3(Vector3 q0) =>
                ((long)(Mathf.FloorToInt(q0.x / cell) + 100000) << 42)
              | ((long)(Mathf.FloorToInt(q0.y / cell) + 100000) << 21)
              | (long)(Mathf.FloorToInt(q0.z / cell) + 100000);
            for (int i = 0; i < half; i++)
                if (near[i])
                {
                    long key = Key3(v[i]);
                    if (!grid.TryGetValue(key, out var l)) grid[key] = l = new List<int>();
                    l.Add(i);
                }
            // Weights are flattened to four slots per vertex, so each pass can clone and swap
            // whole arrays. All n vertices are copied, but only first-half slots are read or
            // written.
            var wIdx = new int[n * 4];
            var wW = new float[n * 4];
            for (int i = 0; i < n; i++)
            {
                var w = bw[i];
                wIdx[i * 4] = w.boneIndex0; wIdx[i * 4 + 1] = w.boneIndex1;
                wIdx[i * 4 + 2] = w.boneIndex2; wIdx[i * 4 + 3] = w.boneIndex3;
                wW[i * 4] = w.weight0; wW[i * 4 + 1] = w.weight1;
                wW[i * 4 + 2] = w.weight2; wW[i * 4 + 3] = w.weight3;
            }
            // sum is reused from vertex to vertex, and touched lists the bones given a value, so
            // only those are reset and the cost stays with the neighbourhood rather than the bone
            // count.
            var sum = new float[nb];
            var touched = new List<int>(32);
            float rad2 = cell * cell;
            for (int pass = 0; pass < passes; pass++)
            {
                // Reading from wIdx and wW while writing into clones makes each pass a
                // simultaneous update over the previous pass's weights.
                var nIdx = (int[])wIdx.Clone();
                var nW = (float[])wW.Clone();
                for (int i = 0; i < half; i++)
                {
                    float ti = t[i];
                    if (ti <= 0) continue;
                    touched.Clear();
                    float tot = 0;
                    var p = v[i];
                    int cx = Mathf.FloorToInt(p.x / cell), cy = Mathf.FloorToInt(p.y / cell), cz = Mathf.FloorToInt(p.z / cell);
                    for (int ox = -1; ox <= 1; ox++)
                        for (int oy = -1; oy <= 1; oy++)
                            for (int oz = -1; oz <= 1; oz++)
                            {
                                long key = ((long)(cx + ox + 100000) << 42)
                                         | ((long)(cy + oy + 100000) << 21)
                                         | (long)(cz + oz + 100000);
                                if (!grid.TryGetValue(key, out var l)) continue;
                                foreach (int j in l)
                                {
                                    float dd = (v[j] - p).sqrMagnitude;
                                    // Points beyond one radius are dropped; the rest weigh exp(-4
                                    // d²/r²), which is 1 at the vertex itself and about 0.018 at
                                    // the edge of the radius.
                                    if (dd > rad2) continue;
                                    float wgt = Mathf.Exp(-4f * dd / rad2);
                                    tot += wgt;
                                    for (int k = 0; k < 4; k++)
                                    {
                                        float wv = wW[j * 4 + k];
                                        if (wv <= 0) continue;
                                        int bone = wIdx[j * 4 + k];
                                        if (bone < 0 || bone >= nb) continue;
                                        // A bone joins touched the first time its sum leaves zero.
                                        if (sum[bone] == 0) touched.Add(bone);
                                        sum[bone] += wgt * wv;
                                    }
                                }
                            }
                    // With no weight gathered the vertex stays as it was, and the sums it began
                    // are cleared for the next vertex.
                    if (tot <= 0)
                    {
                        foreach (int bone in touched) sum[bone] = 0;
                        continue;
                    }
                    // The average plus what is already there, the four most asserted kept.
                    for (int k = 0; k < 4; k++)
                    {
                        float wv = wW[i * 4 + k];
                        if (wv <= 0) continue;
                        int bone = wIdx[i * 4 + k];
                        if (bone < 0 || bone >= nb) continue;
                        // The vertex's own bones enter with a tiny sum, so they are scored even
                        // when no neighbour carries them; a bone the vertex alone holds is then
                        // blended down rather than kept whole.
                        if (sum[bone] == 0) { touched.Add(bone); sum[bone] = 1e-20f; }
                    }
                    int b1 = -1, b2 = -1, b3 = -1, b4 = -1;
                    float v1 = 0, v2 = 0, v3 = 0, v4 = 0;
                    foreach (int bone in touched)
                    {
                        float cur = 0;
                        for (int k = 0; k < 4; k++)
                            if (wIdx[i * 4 + k] == bone) cur += wW[i * 4 + k];
                        // Each bone's score mixes the vertex's current weight and the
                        // neighbourhood average by ti. With ti = 0.5, a bone at 0.8 here that
                        // averages 0.4 around scores 0.6. Its sum entry is cleared as it is read.
                        float x = (1 - ti) * cur + ti * sum[bone] / tot;
                        sum[bone] = 0;
                        // Insertion into a running top four that shifts lower entries down; on a
                        // tie the earlier bone keeps its place, and a score of 0 is never kept.
                        if (x > v1) { b4 = b3; v4 = v3; b3 = b2; v3 = v2; b2 = b1; v2 = v1; b1 = bone; v1 = x; }
                        else if (x > v2) { b4 = b3; v4 = v3; b3 = b2; v3 = v2; b2 = bone; v2 = x; }
                        else if (x > v3) { b4 = b3; v4 = v3; b3 = bone; v3 = x; }
                        else if (x > v4) { b4 = bone; v4 = x; }
                    }
                    float s = v1 + v2 + v3 + v4;
                    // The kept scores are divided by their total so they add to 1, and an empty
                    // slot gets bone 0 with weight 0.
                    if (s <= 1e-6f || b1 < 0) continue;
                    nIdx[i * 4] = b1; nW[i * 4] = v1 / s;
                    nIdx[i * 4 + 1] = Mathf.Max(b2, 0); nW[i * 4 + 1] = b2 >= 0 ? v2 / s : 0;
                    nIdx[i * 4 + 2] = Mathf.Max(b3, 0); nW[i * 4 + 2] = b3 >= 0 ? v3 / s : 0;
                    nIdx[i * 4 + 3] = Mathf.Max(b4, 0); nW[i * 4 + 3] = b4 >= 0 ? v4 / s : 0;
                }
                wIdx = nIdx; wW = nW;
            }
            // Only target vertices are written back, each also to its mirrored copy when the mesh
            // is doubled.
            for (int i = 0; i < half; i++)
            {
                if (t[i] <= 0) continue;
                var nw = new BoneWeight
                {
                    boneIndex0 = wIdx[i * 4], weight0 = wW[i * 4],
                    boneIndex1 = wIdx[i * 4 + 1], weight1 = wW[i * 4 + 1],
                    boneIndex2 = wIdx[i * 4 + 2], weight2 = wW[i * 4 + 2],
                    boneIndex3 = wIdx[i * 4 + 3], weight3 = wW[i * 4 + 3]
                };
                bw[i] = nw;
                if (half != n) bw[i + half] = nw;
            }
            return targets;
        }
        /// <summary>
        /// Adds k times each positive slot of w to the accumulator, summing repeated bones; two
        /// calls with k and 1 - k build a linear blend of two weights.
        /// </summary>
        private static void MixIn(Dictionary<int, float> acc, BoneWeight w, float k)
        {
            if (w.weight0 > 0) { acc.TryGetValue(w.boneIndex0, out float a); acc[w.boneIndex0] = a + w.weight0 * k; }
            if (w.weight1 > 0) { acc.TryGetValue(w.boneIndex1, out float a); acc[w.boneIndex1] = a + w.weight1 * k; }
            if (w.weight2 > 0) { acc.TryGetValue(w.boneIndex2, out float a); acc[w.boneIndex2] = a + w.weight2 * k; }
            if (w.weight3 > 0) { acc.TryGetValue(w.boneIndex3, out float a); acc[w.boneIndex3] = a + w.weight3 * k; }
        }
        /// <summary>
        /// For each side, finds the pauldron as a large group of shoulder and arm vertices that
        /// share one weight. It then casts a ray along the normal of each body vertex nearby, and a
        /// vertex whose ray strikes a pauldron triangle within the margin gets the pauldron's
        /// weight. On GlodvardChest the plate's arm weight is also partly moved to the shoulder and
        /// stored in PlateW, and vertices beside the plate fade toward it. Returns the vertices
        /// claimed by rays.
        /// </summary>
        private static int UnderPauldron(Mesh mesh, Transform[] bones, Vector3[] v, BoneWeight[] bw)
        {
            int n = v.Length;
            int half = Plugin.DoubleSided && n % 2 == 0 ? n / 2 : n;
            var normals = mesh.normals;
            // The ray test needs one normal per vertex; without a matching normals array nothing
            // is changed.
            if (normals == null || normals.Length != n) return 0;
            var idx = mesh.triangles;
            int claimed = 0;
            bool glodvard = mesh.name.Contains("GlodvardChest");
            foreach (string side in new[] { "Left", "Right" })
            {
                int sh = Find(bones, side + "Shoulder"), arm = Find(bones, side + "Arm");
                if (sh < 0 || arm < 0) continue;
                // The pauldron is the largest group (300 or more) of shoulder/arm vertices
                // sharing one weight combination.
                var groups = new Dictionary<string, List<int>>();
                for (int i = 0; i < half; i++)
                {
                    var w = bw[i];
                    // Only vertices more than half on this side's shoulder and arm can join a
                    // group.
                    if (Share(w, sh) + Share(w, arm) <= 0.5f) continue;
                    // Key rounds weights to hundredths, so copies of one rigid piece whose floats
                    // differ slightly still fall in one group.
                    string key = Key(w);
                    if (!groups.TryGetValue(key, out var l)) groups[key] = l = new List<int>();
                    l.Add(i);
                }
                List<int> pd = null;
                foreach (var g in groups.Values)
                    if (g.Count >= 300 && (pd == null || g.Count > pd.Count)) pd = g;
                if (pd == null) continue;
                var inPd = new bool[n];
                foreach (int i in pd) inPd[i] = true;
                // The pauldron's own triangles.
                var pdTri = new List<int>();
                var lo = v[pd[0]]; var hi = v[pd[0]];
                for (int t = 0; t + 2 < idx.Length; t += 3)
                {
                    int a = idx[t], b = idx[t + 1], c = idx[t + 2];
                    if (a >= half || b >= half || c >= half) continue;
                    // Only triangles with all three corners in the pauldron become ray targets.
                    if (!inPd[a] || !inPd[b] || !inPd[c]) continue;
                    pdTri.Add(a); pdTri.Add(b); pdTri.Add(c);
                }
                // lo and hi bound the pauldron; grown by the margin below, they give a cheap box
                // test before any ray is cast.
                foreach (int i in pd) { lo = Vector3.Min(lo, v[i]); hi = Vector3.Max(hi, v[i]); }
                // A group with no triangle of its own can never be hit, so the side is skipped.
                if (pdTri.Count == 0) continue;
                var bind = mesh.bindposes;
                float sc = 1f;
                int aI = Find(bones, side + "Arm"), fI = Find(bones, side + "ForeArm");
                if (aI >= 0 && fI >= 0 && fI < bind.Length)
                    sc = (bind[fI].inverse.MultiplyPoint3x4(Vector3.zero) - bind[aI].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude / 0.32f;
                float margin = 0.06f * sc;
                lo -= Vector3.one * margin; hi += Vector3.one * margin;
                // Any member's weight can stand for the group, because members were grouped by the
                // same rounded key.
                var pdW = bw[pd[0]]; // all share one weight
                if (glodvard)
                {
                    // On this mesh the pauldron hands part of its arm weight to the shoulder.
                    float a = Share(pdW, arm);
                    var acc = new Dictionary<int, float>();
                    MixIn(acc, pdW, 1f);
                    if (a > 0)
                    {
                        float k = Dev.Get("glod.plate", 0.65f);
                        // With k = 0.65, a plate arm share of 0.8 keeps 0.52 on the arm and hands
                        // 0.28 to the shoulder, on top of any shoulder weight already there.
                        acc[arm] = a * k;
                        acc.TryGetValue(sh, out float cur);
                        acc[sh] = cur + a * (1f - k);
                    }
                    pdW = NeckFit.Top4(acc, pdW);
                    foreach (int i in pd)
                    {
                        bw[i] = pdW;
                        if (half != n) bw[i + half] = pdW;
                    }
                    PlateW[mesh.name + "|" + side] = pdW;
                }
                int n2 = 0;
                for (int i = 0; i < half; i++)
                {
                    if (inPd[i]) continue;
                    var p = v[i];
                    if (p.x < lo.x || p.y < lo.y || p.z < lo.z ||
                        p.x > hi.x || p.y > hi.y || p.z > hi.z) continue;
                    var w = bw[i];
                    if (Share(w, sh) + Share(w, arm) < 0.2f) continue; // the body isn't the pauldron's
                    var nrm = normals[i];
                    if (nrm.sqrMagnitude < 1e-12f) continue;
                    nrm.Normalize();
                    // The origin is moved 0.001 * sc along the normal, and Ray counts only hits
                    // more than 0 and under margin along it, so only plate lying over the vertex
                    // on the normal's side can claim it.
                    var origin = p + nrm * (0.001f * sc);
                    bool hit = false;
                    for (int t = 0; t < pdTri.Count && !hit; t += 3)
                        hit = Ray(origin, nrm, v[pdTri[t]], v[pdTri[t + 1]], v[pdTri[t + 2]], margin);
                    if (!hit) continue;
                    BoneWeight final = pdW;
                    // A vertex mostly on the arm keeps up to half of its own weights.
                    if (glodvard)
                    {
                        // lift is 1 up to an arm share of 0.4 and falls linearly to 0.5 at 0.6 and
                        // beyond; an arm share of 0.5 gives 0.75, so a quarter of the result comes
                        // from the vertex's own weights.
                        float lift = 1f - 0.5f * Mathf.Clamp01((Share(w, arm) - 0.4f) / 0.2f);
                        if (lift < 1f)
                        {
                            var acc = new Dictionary<int, float>();
                            MixIn(acc, w, 1f - lift);
                            MixIn(acc, pdW, lift);
                            final = NeckFit.Top4(acc, pdW);
                        }
                    }
                    bw[i] = final;
                    if (half != n) bw[i + half] = final;
                    inPd[i] = true; // not eased again below
                    n2++;
                }
                if (glodvard)
                {
                    // Second pass: what lies within the margin of the pauldron is faded in
                    // toward its weights, fully right beside it.
                    float bump = 0.06f * sc, bump2 = bump * bump;
                    int n3 = 0;
                    for (int i = 0; i < half; i++)
                    {
                        if (inPd[i]) continue;
                        var p = v[i];
                        if (p.x < lo.x || p.y < lo.y || p.z < lo.z ||
                            p.x > hi.x || p.y > hi.y || p.z > hi.z) continue;
                        float best = bump2;
                        // Brute-force search for the squared distance to the nearest pauldron
                        // vertex, starting from the cap bump2 so farther vertices never count.
                        foreach (int q in pd)
                        {
                            float d = (v[q] - p).sqrMagnitude;
                            if (d < best) best = d;
                        }
                        if (best >= bump2) continue;
                        float t = Mathf.Sqrt(best) / bump;
                        // ti is one minus smoothstep of the distance ratio: 1 touching the plate,
                        // 0.5 at half the margin and 0 at the margin. Values of 0.01 or less
                        // change nothing.
                        float ti = 1f - t * t * (3f - 2f * t);
                        if (ti <= 0.01f) continue;
                        var acc = new Dictionary<int, float>();
                        MixIn(acc, bw[i], 1f - ti);
                        MixIn(acc, pdW, ti);
                        var fw = NeckFit.Top4(acc, pdW);
                        bw[i] = fw;
                        if (half != n) bw[i + half] = fw;
                        n3++;
                    }
                    Plugin.Log.LogInfo("Arm fit: " + mesh.name + ": " + side + " pauldron (" + pd.Count + " vertices) sits on the shoulder; " + n3 + " vertices beside it eased onto it.");
                }
                claimed += n2;
            }
            return claimed;
        }
        /// <summary>
        /// Builds a key that doesn't depend on slot order. Slots above 0.005 become bone:percent
        /// pairs sorted ordinally, so (7:0.604, 3:0.396) and the same bones in swapped slots both
        /// give 3:40|7:60.
        /// </summary>
        private static string Key(BoneWeight w)
        {
            var parts = new List<string>(4);
            if (w.weight0 > 0.005f) parts.Add(w.boneIndex0 + ":" + Mathf.RoundToInt(w.weight0 * 100));
            if (w.weight1 > 0.005f) parts.Add(w.boneIndex1 + ":" + Mathf.RoundToInt(w.weight1 * 100));
            if (w.weight2 > 0.005f) parts.Add(w.boneIndex2 + ":" + Mathf.RoundToInt(w.weight2 * 100));
            if (w.weight3 > 0.005f) parts.Add(w.boneIndex3 + ":" + Mathf.RoundToInt(w.weight3 * 100));
            parts.Sort(StringComparer.Ordinal);
            return string.Join("|", parts);
        }
        // Möller–Trumbore, with a cap on the distance along the ray.
        private static bool Ray(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, float maxT)
        {
            var e1 = b - a; var e2 = c - a; var p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            // A ray parallel to the triangle's plane gives a near-zero determinant and counts as a
            // miss.
            if (det > -1e-12f && det < 1e-12f) return false;
            float inv = 1f / det;
            var s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            // u and w are barycentric coordinates; the point is inside only when both are
            // non-negative and their sum is at most 1.
            if (u < 0 || u > 1) return false;
            var q = Vector3.Cross(s, e1);
            float w = Vector3.Dot(d, q) * inv;
            if (w < 0 || u + w > 1) return false;
            float t = Vector3.Dot(e2, q) * inv;
            // Hits behind the origin, or at maxT or beyond, do not count.
            return t > 0 && t < maxT;
        }
        // The elbows: in a band round each elbow the forearm's part of the upper-arm/forearm
        // weight is smoothed over the mesh's edges, so the switch from upper arm to forearm is
        // gradual. Locked vertices are skipped.
        private static int ElbowSmooth(Mesh mesh, Transform[] bones,
            Vector3[] v, BoneWeight[] bw, bool[] locked)
        {
            var bind = mesh.bindposes;
            int n = v.Length;
            var tris = mesh.triangles;
            // Adjacency here covers all vertices, the mirrored half included, without welding, so
            // vertices split at seams are separate nodes.
            var adj = new List<int>[n];
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                Link(adj, tris[t], tris[t + 1]);
                Link(adj, tris[t + 1], tris[t + 2]);
                Link(adj, tris[t + 2], tris[t]);
            }
            int nl = locked != null ? locked.Length : 0;
            int moved = 0;
            int passes = Mathf.RoundToInt(Dev.Get("elbow.passes", 10f));
            float up = Dev.Get("elbow.up", 0.14f); // band reach up the upper arm
            float down = Dev.Get("elbow.down", 0.12f); // band reach down the forearm
            foreach (string side in new[] { "Left", "Right" })
            {
                int ua = Find(bones, side + "Arm"), fa = Find(bones, side + "ForeArm"), hd = Find(bones, side + "Hand");
                if (ua < 0 || fa < 0 || hd < 0 || ua >= bind.Length || fa >= bind.Length || hd >= bind.Length) continue;
                var P = bind[ua].inverse.MultiplyPoint3x4(Vector3.zero);
                var Q = bind[fa].inverse.MultiplyPoint3x4(Vector3.zero);
                var H = bind[hd].inverse.MultiplyPoint3x4(Vector3.zero);
                // unit is the upper-arm length over 0.32, the same scale the other arm passes use.
                float unit = (Q - P).magnitude / 0.32f;
                if (unit < 1e-6f) continue;
                var wt = new float[n]; var fsh = new float[n]; var mk = new float[n];
                for (int i = 0; i < n; i++)
                {
                    float ws = Share(bw[i], ua), fs = Share(bw[i], fa);
                    fsh[i] = ws + fs;
                    // wt is the forearm's fraction of the two arm bones' total, and -1 marks a
                    // vertex carrying neither, which the averaging then skips as a neighbour; 0.3
                    // upper arm and 0.1 forearm give fsh 0.4 and wt 0.25.
                    wt[i] = fsh[i] > 1e-4f ? fs / fsh[i] : -1f;
                    var d = v[i] - Q;
                    var uDir = (P - Q).normalized;
                    var fDir = (H - Q).normalized;
                    float pf = Vector3.Dot(d, uDir) / unit, pForeArm = Vector3.Dot(d, fDir) / unit;
                    // Beyond the elbow toward the shoulder, axial is positive; otherwise it is
                    // minus the distance down the forearm, so the band runs from -down to +up
                    // around the joint.
                    float axial = pf > 0 ? pf : -pForeArm; // up the upper arm, or down the forearm
                    var axis = pf > 0 ? uDir : fDir;
                    // radial is the distance from whichever limb axis applies, so the band is a
                    // tube round each bone.
                    float radial = (d - axis * Vector3.Dot(d, axis)).magnitude / unit; // off the limb
                    // Only within the band, close to the limb and mostly on these two bones.
                    if (axial > up || axial < -down || radial > 0.13f || fsh[i] < 0.5f) continue;
                    if (nl > 0)
                    {
                        // The lock table covers the first half, so a mirrored vertex looks up its
                        // twin.
                        int j = Plugin.DoubleSided && i >= n / 2 ? i - n / 2 : i;
                        if (j < nl && locked[j]) continue;
                    }
                    // mk is the blend strength: 1 over the inner 60% of each reach, falling
                    // smoothly to 0 at its end. With up = 0.14, axial 0.084 gives 1 and axial
                    // 0.112 gives 0.5.
                    mk[i] = 1 - Smooth((Mathf.Abs(axial) - (axial > 0 ? up : down) * 0.6f) / ((axial > 0 ? up : down) * 0.4f));
                }
                bool cuffy = mesh.name.Contains("NorseBoneChest") && Dev.Get("norse.cuffarm", 1f) > 0;
                var centre = new bool[n];
                if (cuffy)
                    for (int i = 0; i < n; i++)
                    {
                        if (fsh[i] < 0.5f) continue;
                        var d = v[i] - Q;
                        var uDir = (P - Q).normalized;
                        var fDir = (H - Q).normalized;
                        float pf = Vector3.Dot(d, uDir) / unit, pForeArm = Vector3.Dot(d, fDir) / unit;
                        float axial = pf > 0 ? pf : -pForeArm;
                        var axis = pf > 0 ? uDir : fDir;
                        float radial = (d - axis * Vector3.Dot(d, axis)).magnitude / unit;
                        // On this chest a ring right round the elbow, 0.035 to 0.13 units off the
                        // axis, is set wholly on the upper arm. With wt 0 and mk 0 it is never
                        // averaged itself but holds its neighbours toward the upper arm.
                        if (axial < 0.03f && axial > -0.08f && radial < 0.13f && radial > 0.035f)
                        {
                            centre[i] = true; wt[i] = 0;
                            mk[i] = 0;
                        }
                    }
                var next = new float[n];
                for (int pass = 0; pass < passes; pass++)
                {
                    // Each pass starts from a copy of wt and updates only blended vertices, so
                    // every read comes from the previous pass.
                    Array.Copy(wt, next, n);
                    for (int i = 0; i < n; i++)
                    {
                        if (mk[i] <= 0 || adj[i] == null) continue;
                        float tot = wt[i], k = 1;
                        foreach (int j in adj[i]) if (wt[j] >= 0) { tot += wt[j]; k++; }
                        // A vertex moves toward the mean of itself and its valid neighbours by mk;
                        // with wt 0, neighbours 0.6 and 0.9 and mk 0.5, the mean is 0.5 and the
                        // result 0.25.
                        next[i] = Mathf.Lerp(wt[i], tot / k, mk[i]);
                    }
                    Array.Copy(next, wt, n);
                }
                var acc = new Dictionary<int, float>();
                for (int i = 0; i < n; i++)
                {
                    if (mk[i] <= 0 && !centre[i]) continue;
                    float fw = Share(bw[i], fa);
                    // t is the new forearm weight, the smoothed fraction times the vertex's
                    // original arm total, so the total of upper arm and forearm does not change.
                    float t = wt[i] * fsh[i];
                    // Changes under 0.01 are skipped, so vertices the smoothing barely moved keep
                    // their exact weights.
                    if (Mathf.Abs(t - fw) < 0.01f) continue;
                    var w = bw[i];
                    acc.Clear();
                    // Every bone except the two arm bones is carried over unchanged; -999 matches
                    // no valid bone index, so only two bones are excluded.
                    Other(acc, w.boneIndex0, w.weight0, ua, fa, -999);
                    Other(acc, w.boneIndex1, w.weight1, ua, fa, -999);
                    Other(acc, w.boneIndex2, w.weight2, ua, fa, -999);
                    Other(acc, w.boneIndex3, w.weight3, ua, fa, -999);
                    // The arm total is split back, fsh - t to the upper arm and t to the forearm.
                    if (fsh[i] - t > 0) acc[ua] = fsh[i] - t;
                    if (t > 0) acc[fa] = t;
                    bw[i] = NeckFit.Top4(acc, w);
                    moved++;
                }
            }
            return moved;
        }
        /// <summary>
        /// Returns a hold amount per vertex: for vertices in the vvest mask from UvParts.VertMask
        /// it is 1 up to 0.03 units above the left shoulder joint's height and 0 from 0.08 above
        /// it; other vertices get 0. Returns null when the mask does not match the vertex count or
        /// a bone is missing.
        /// </summary>
        private static float[] VestAmount(Mesh mesh, Transform[] bones, Vector3[] v)
        {
            var hv = UvParts.VertMask(mesh, "vvest");
            if (hv == null || hv.Length != v.Length) return null;
            var bind = mesh.bindposes;
            int hi = Find(bones, "Hips"), ne = Find(bones, "Neck");
            int aL = Find(bones, "LeftArm");
            if (hi < 0 || ne < 0 || aL < 0 || hi >= bind.Length || ne >= bind.Length || aL >= bind.Length) return null;
            Vector3 up = bind[ne].inverse.MultiplyPoint3x4(Vector3.zero) - bind[hi].inverse.MultiplyPoint3x4(Vector3.zero);
            float unit = up.magnitude / 0.698f;
            if (unit < 1e-9f) return null;
            up.Normalize();
            // raiseL is the left shoulder joint's height above the hips along the hips-to-neck
            // direction, in units; only the left side is measured, and its height serves both
            // sides.
            float raiseL = Vector3.Dot(bind[aL].inverse.MultiplyPoint3x4(Vector3.zero) - bind[hi].inverse.MultiplyPoint3x4(Vector3.zero), up) / unit;
            var hold = new float[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                if (!hv[i]) continue;
                float y = Vector3.Dot(v[i] - bind[hi].inverse.MultiplyPoint3x4(Vector3.zero), up) / unit;
                hold[i] = Smooth((raiseL + 0.08f - y) / 0.05f);
            }
            return hold;
        }
        /// <summary>
        /// For sleeve vertices outside the vest (hold at most 0.001) with at least 0.05 on arm or
        /// shoulder bones, finds the nearest held vest vertex (hold above 0.5) within band and
        /// blends toward its weights: fully vest beside it, fully the vertex's own at the band's
        /// edge.
        /// </summary>
        private static int SleeveEase(Mesh mesh, Transform[] bones, BoneWeight[] bw, Vector3[] v, float[] hold)
        {
            var bind = mesh.bindposes;
            int hi = Find(bones, "Hips"), ne = Find(bones, "Neck");
            if (hi < 0 || ne < 0) return 0;
            // unit is the hips-to-neck distance over 0.698, and band is 0.09 of it.
            float unit = (bind[ne].inverse.MultiplyPoint3x4(Vector3.zero) - bind[hi].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude / 0.698f;
            float band = 0.09f * unit;
            // The cell is as large as the search reach, so the neighbouring cells cover it.
            float cv = 1f / band;
            var grid = new Dictionary<long, List<int>>();
            System.Func<int, int, int, long> key = (x, y, z) =>
                ((long)(x + 4096) << 40) | ((long)(y + 4096) << 20) | (long)(z + 4096);
            for (int i = 0; i < v.Length && i < hold.Length; i++)
            {
                if (hold[i] <= 0.5f) continue;
                long k = key(Mathf.FloorToInt(v[i].x * cv), Mathf.FloorToInt(v[i].y * cv), Mathf.FloorToInt(v[i].z * cv));
                if (!grid.TryGetValue(k, out var l)) { l = new List<int>(); grid[k] = l; }
                l.Add(i);
            }
            var arm = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                string n = bones[i] != null ? bones[i].name : "";
                arm[i] = (n.Contains("Arm") || n.Contains("Shoulder")) && !n.Contains("Hand");
            }
            // The vertex's own weight comes from outBw, a copy taken before any change, and the
            // neighbour's from bw. Only unheld vertices are written and only held ones are read
            // from bw, so the order of updates does not change the result.
            var outBw = (BoneWeight[])bw.Clone();
            var acc = new Dictionary<int, float>();
            int moved = 0;
            for (int i = 0; i < v.Length && i < hold.Length; i++)
            {
                if (hold[i] > 0.001f) continue;
                var w = outBw[i];
                float argm = 0;
                if (w.boneIndex0 >= 0 && w.boneIndex0 < arm.Length && arm[w.boneIndex0]) argm += w.weight0;
                if (w.boneIndex1 >= 0 && w.boneIndex1 < arm.Length && arm[w.boneIndex1]) argm += w.weight1;
                if (w.boneIndex2 >= 0 && w.boneIndex2 < arm.Length && arm[w.boneIndex2]) argm += w.weight2;
                if (w.boneIndex3 >= 0 && w.boneIndex3 < arm.Length && arm[w.boneIndex3]) argm += w.weight3;
                // Vertices with under 0.05 on arm or shoulder bones are body and are left alone.
                if (argm < 0.05f) continue;
                int gx = Mathf.FloorToInt(v[i].x * cv), gy = Mathf.FloorToInt(v[i].y * cv), gz = Mathf.FloorToInt(v[i].z * cv);
                int best = -1; float bd = band * band;
                for (int a = gx - 1; a <= gx + 1; a++)
                    for (int b = gy - 1; b <= gy + 1; b++)
                        for (int c = gz - 1; c <= gz + 1; c++)
                            if (grid.TryGetValue(key(a, b, c), out var l))
                                for (int j = 0; j < l.Count; j++)
                                {
                                    float d = (v[l[j]] - v[i]).sqrMagnitude;
                                    if (d < bd) { bd = d; best = l[j]; }
                                }
                if (best < 0) continue;
                // With the nearest vest vertex at half the band, t = 0.5 and the result is an even
                // blend; at the band's edge t = 1 keeps the vertex's own weights.
                float t = Smooth(Mathf.Sqrt(bd) / band);
                var b2 = bw[best];
                acc.Clear();
                AddW(acc, w.boneIndex0, w.weight0 * t); AddW(acc, w.boneIndex1, w.weight1 * t);
                AddW(acc, w.boneIndex2, w.weight2 * t); AddW(acc, w.boneIndex3, w.weight3 * t);
                AddW(acc, b2.boneIndex0, b2.weight0 * (1 - t)); AddW(acc, b2.boneIndex1, b2.weight1 * (1 - t));
                AddW(acc, b2.boneIndex2, b2.weight2 * (1 - t)); AddW(acc, b2.boneIndex3, b2.weight3 * (1 - t));
                bw[i] = NeckFit.Top4(acc, w);
                moved++;
            }
            return moved;
        }
        /// <summary>
        /// Non-positive weights and negative bone indices are dropped, and repeated bones are
        /// summed.
        /// </summary>
        private static void AddW(Dictionary<int, float> acc, int bone, float w)
        {
            if (w <= 0 || bone < 0) return;
            acc.TryGetValue(bone, out float a);
            acc[bone] = a + w;
        }
        /// <summary>
        /// Moves the fraction hold[i] of each vertex's arm and shoulder weight onto bone sp and
        /// leaves every other bone as it is; with hold 0.75 and 0.4 on an arm bone, 0.3 goes to sp
        /// and 0.1 stays. Hand bones do not count as arm.
        /// </summary>
        private static int VestHold(Transform[] bones, BoneWeight[] bw, int sp, float[] hold)
        {
            var arm = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                string n = bones[i] != null ? bones[i].name : "";
                arm[i] = (n.Contains("Arm") || n.Contains("Shoulder")) && !n.Contains("Hand");
            }
            int n2 = 0;
            var acc = new Dictionary<int, float>();
            for (int i = 0; i < bw.Length && i < hold.Length; i++)
            {
                float k = hold[i];
                if (k <= 0.001f) continue;
                var w = bw[i];
                acc.Clear();
                float argm = 0;
                int[] bs = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                float[] ws = { w.weight0, w.weight1, w.weight2, w.weight3 };
                for (int j = 0; j < 4; j++)
                {
                    if (ws[j] <= 0 || bs[j] < 0 || bs[j] >= arm.Length) continue;
                    float cur = ws[j];
                    if (arm[bs[j]]) { argm += cur * k; cur *= 1 - k; }
                    if (cur > 0) { acc.TryGetValue(bs[j], out float b); acc[bs[j]] = b + cur; }
                }
                if (argm <= 1e-5f) continue;
                acc.TryGetValue(sp, out float c0);
                acc[sp] = c0 + argm;
                bw[i] = NeckFit.Top4(acc, w);
                n2++;
            }
            return n2;
        }

        // Triangles that join the leather vest to vertices riding the arms are taken out, so
        // the sleeves move free in the armholes. Each mesh is handled once, and only when it
        // is readable.
        public static void OpenArmholes(SkinnedMeshRenderer smr)
        {
            if (!Plugin.ArmFollow || smr == null) return;
            var mesh = smr.sharedMesh;
            // The mesh is recorded before any check, so an unreadable mesh or one that throws is
            // not tried again.
            if (mesh == null || !mesh.name.Contains("VellfariChest") || Opened.Contains(mesh)) return;
            Opened.Add(mesh);
            try
            {
                if (!mesh.isReadable) return;
                var bones = smr.bones;
                var v = mesh.vertices;
                var bw = mesh.boneWeights;
                if (bw.Length != v.Length) return;
                var amount = VestAmount(mesh, bones, v);
                if (amount == null) return;
                var arm = new bool[bones.Length];
                for (int i = 0; i < bones.Length; i++)
                {
                    string n = bones[i] != null ? bones[i].name : "";
                    arm[i] = n.Contains("Arm") && !n.Contains("Hand");
                }
                var armBand = new bool[v.Length];
                for (int i = 0; i < v.Length; i++)
                {
                    if (amount[i] > 0.5f) continue;
                    var w = bw[i];
                    float s = 0;
                    if (w.boneIndex0 >= 0 && w.boneIndex0 < arm.Length && arm[w.boneIndex0]) s += w.weight0;
                    if (w.boneIndex1 >= 0 && w.boneIndex1 < arm.Length && arm[w.boneIndex1]) s += w.weight1;
                    if (w.boneIndex2 >= 0 && w.boneIndex2 < arm.Length && arm[w.boneIndex2]) s += w.weight2;
                    if (w.boneIndex3 >= 0 && w.boneIndex3 < arm.Length && arm[w.boneIndex3]) s += w.weight3;
                    // Only vertices outside the vest can be arm band: those with 0.35 or more on
                    // bones named Arm, shoulders not counted here.
                    armBand[i] = s >= 0.35f;
                }
                int removed = 0;
                var bounds = mesh.bounds;
                for (int sm = 0; sm < mesh.subMeshCount; sm++)
                {
                    var tris2 = mesh.GetTriangles(sm);
                    var keep = new List<int>(tris2.Length);
                    for (int t = 0; t + 2 < tris2.Length; t += 3)
                    {
                        int a = tris2[t], b = tris2[t + 1], c = tris2[t + 2];
                        // A triangle is removed when at least one corner is vest and at least one
                        // is arm band, which is exactly the kind of triangle that would stretch
                        // between body and sleeve.
                        if ((amount[a] > 0.5f || amount[b] > 0.5f || amount[c] > 0.5f) &&
                            (armBand[a] || armBand[b] || armBand[c]))
                        {
                            removed++;
                            continue;
                        }
                        keep.Add(a); keep.Add(b); keep.Add(c);
                    }
                    // A submesh is rewritten only if some of its triangles were removed.
                    if (keep.Count != tris2.Length) mesh.SetTriangles(keep, sm);
                }
                // SetTriangles recalculates bounds by default, so the bounds saved before the loop
                // are put back.
                mesh.bounds = bounds; // the mesh keeps the bounds it had
                Plugin.Log.LogInfo("Arm fit: " + mesh.name + ": " + removed + " triangles between the leather vest and the sleeves taken out; the sleeves move free in the armholes.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Arm fit: " + mesh.name + ": armholes: " + e.GetType().Name + ": " + e.Message);
            }
        }
        /// <summary>
        /// Pulls arm and shoulder weight onto bone sp for vertices between the shoulder joints and
        /// below the shoulder line, using a sideways axis from the shoulders' midpoint and a
        /// vertical one from the hips. On VellfariChest, non-shirt UV vertices near the rim get
        /// their own hold first. Returns the vertices changed, each counted once.
        /// </summary>
        private static int KeepTorso(Mesh mesh, Transform[] bones,
            Vector3[] v, BoneWeight[] bw, int sp)
        {
            if (sp < 0) return 0;
            var bind = mesh.bindposes;
            int hipsI = Find(bones, "Hips"), neckI = Find(bones, "Neck");
            int lA = Find(bones, "LeftArm"), rA = Find(bones, "RightArm");
            if (hipsI < 0 || neckI < 0 || lA < 0 || rA < 0) return 0;
            Vector3 P(int i) => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            var hips = P(hipsI);
            var L = P(lA); var R = P(rA);
            var up = (P(neckI) - hips);
            float unit = up.magnitude / 0.698f;
            up.Normalize();
            var lat = L - R;
            // lat is the left-minus-right shoulder direction with its vertical part removed, so
            // across measures purely sideways distance.
            lat -= up * Vector3.Dot(lat, up);
            lat.Normalize();
            var mid = (L + R) * 0.5f;
            float reach = Mathf.Abs(Vector3.Dot(L - mid, lat)) / unit; // the shoulder joint's distance sideways
            float lo = Vector3.Dot(L - hips, up) / unit; // the shoulder's height
            // The hold reaches sideways to 0.9 of the shoulder's reach and fades to 0 over the
            // last finish = 0.06 units before that line.
            float start = 0.9f * reach, finish = 0.06f;
            var arm = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                string n = bones[i] != null ? bones[i].name : "";
                arm[i] = (n.Contains("Arm") || n.Contains("Shoulder")) && !n.Contains("Hand");
            }
            int n2 = 0;
            var acc = new Dictionary<int, float>();
            var uv = mesh.uv;
            bool panel = mesh.name.Contains("VellfariChest") && uv != null && uv.Length == v.Length
                && Dev.Get("vpanel.rimhold", 1f) > 0f;
            for (int i = 0; i < v.Length; i++)
            {
                float across = Mathf.Abs(Vector3.Dot(v[i] - mid, lat)) / unit;
                float height = Vector3.Dot(v[i] - hips, up) / unit;
                if (panel && !VellfariPanel.IsShirt(uv[i]))
                {
                    // near is 1 within rimline * reach less 0.04 and 0 at the line, times a height
                    // factor that is 1 up to 0.01 units below the shoulder height and 0 from 0.03
                    // above it.
                    float near = Smooth((Dev.Get("vpanel.rimline", 1.15f) * reach - across) / 0.04f)
                        * Mathf.Clamp01((lo + 0.03f - height) / 0.04f);
                    if (near > 0.001f)
                    {
                        var w = bw[i];
                        acc.Clear();
                        float argm = 0;
                        int[] bs = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                        float[] ws = { w.weight0, w.weight1, w.weight2, w.weight3 };
                        for (int j = 0; j < 4; j++)
                        {
                            if (ws[j] <= 0 || bs[j] < 0 || bs[j] >= arm.Length) continue;
                            float cur = ws[j];
                            if (arm[bs[j]]) { argm += cur * near; cur *= 1 - near; }
                            if (cur > 0) { acc.TryGetValue(bs[j], out float b); acc[bs[j]] = b + cur; }
                        }
                        if (argm > 1e-5f)
                        {
                            acc.TryGetValue(sp, out float b); acc[sp] = b + argm;
                            bw[i] = NeckFit.Top4(acc, w);
                            n2++;
                            // A vertex changed by the rim hold skips the general hold, so it is
                            // neither moved twice nor counted twice.
                            continue;
                        }
                    }
                }
                float t = Mathf.Clamp01((height - lo) / 0.12f);
                // Above the shoulder line the edge of the hold narrows from 0.9 to 0.8 of the
                // reach over 0.12 units of height.
                float start2 = Mathf.Lerp(start, 0.8f * reach, t);
                // With reach 0.2 at the shoulder line, start2 is 0.18: across 0.12 gives 1, across
                // 0.15 gives 0.5, and across 0.18 gives 0.
                float arms = Smooth((start2 - across) / finish)
                    * Mathf.Clamp01((lo + 0.15f - height) / 0.03f); // fades out above the shoulder line
                if (arms <= 0.001f) continue;
                var w2 = bw[i];
                acc.Clear();
                float argm2 = 0;
                int[] bs2 = { w2.boneIndex0, w2.boneIndex1, w2.boneIndex2, w2.boneIndex3 };
                float[] ws2 = { w2.weight0, w2.weight1, w2.weight2, w2.weight3 };
                for (int j = 0; j < 4; j++)
                {
                    if (ws2[j] <= 0 || bs2[j] < 0 || bs2[j] >= arm.Length) continue;
                    float cur = ws2[j];
                    if (arm[bs2[j]]) { argm2 += cur * arms; cur *= 1 - arms; }
                    if (cur > 0) { acc.TryGetValue(bs2[j], out float b); acc[bs2[j]] = b + cur; }
                }
                if (argm2 <= 1e-5f) continue;
                acc.TryGetValue(sp, out float back);
                acc[sp] = back + argm2;
                bw[i] = NeckFit.Top4(acc, w2);
                n2++;
            }
            return n2;
        }
        /// <summary>
        /// Moves positions, not weights. Vest vertices at the sides are drawn toward the body's
        /// centre plane along the sideways axis, by a height-and-sideways profile plus a measured
        /// excess over a target line, and nearby non-vest vertices on the same side follow with a
        /// fading share. v is changed in place, and the caller writes it to the mesh.
        /// </summary>
        private static int VestSlim(Mesh mesh, Transform[] bones, Vector3[] v, float[] hold)
        {
            if (Dev.Get("vell.slim", 0.7f) >= 1f) return 0; // off
            var bind = mesh.bindposes;
            int aL = Find(bones, "LeftArm"), aR = Find(bones, "RightArm");
            int hi = Find(bones, "Hips"), ne = Find(bones, "Neck");
            if (aL < 0 || aR < 0 || hi < 0 || ne < 0 || aL >= bind.Length || aR >= bind.Length || hi >= bind.Length || ne >= bind.Length) return 0;
            Vector3 P(int i) => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 up = P(ne) - P(hi);
            float unit = up.magnitude / 0.698f;
            up.Normalize();
            var L = P(aL); var R = P(aR);
            var mid = (L + R) * 0.5f;
            // reach is half the shoulders' horizontal separation, taken before lat is normalised.
            var lat = L - R; lat -= up * Vector3.Dot(lat, up); float reach = lat.magnitude * 0.5f; lat.Normalize();
            float sMin = reach - Dev.Get("vell.slimin", 0.07f) * unit;
            float sBand = Dev.Get("vell.slimband", 0.06f) * unit;
            int nv = v.Length;
            var amt = new float[nv];
            var done = new bool[nv];
            float reduceCeil = Dev.Get("vell.slimd", 0.04f) * unit; // the most the vest is drawn in
            float ramp0 = Dev.Get("vell.slimx0", 0.10f) * unit;  // the pull starts this far out sideways
            float ramp1 = Dev.Get("vell.slimx1", 0.20f) * unit;
            sMin = ramp0;
            // basis is 0 within ramp0 of the centre plane and rises to full at ramp1. In height,
            // measured from the shoulder midpoint, it rises from slimlow below over slimfade,
            // stays full up to 0.14 above, and is gone by 0.20. It is scaled by reduceCeil.
            System.Func<Vector3, float> basis = (p) =>
            {
                var d = p - mid;
                float lat0 = Mathf.Abs(Vector3.Dot(d, lat));
                if (lat0 <= ramp0) return 0;
                float h = Vector3.Dot(d, up) / unit;
                return Smooth((h + Dev.Get("vell.slimlow", 0.32f)) / Dev.Get("vell.slimfade", 0.18f))
                    * (1f - Smooth((h - 0.14f) / 0.06f))
                    * reduceCeil
                    * Smooth((lat0 - ramp0) / Mathf.Max(ramp1 - ramp0, 1e-6f));
            };
            // The vest line: per side and height band, what of the vest stands beyond a target
            // line is added to the pull.
            float[,] fit = null;
            // Heights are binned from 0.45 units below the shoulder midpoint in steps of 0.025, so
            // the 20 bins reach 0.05 above it.
            float fitHt0 = -0.45f, fitHtBin = 0.025f;
            if (Dev.Get("vell.line", 1f) > 0f && hold != null)
            {
                float lineTop = Dev.Get("vell.linetop", 0.228f);
                float lineBot = Dev.Get("vell.linebot", 0.215f);
                var S = new List<float>[2, 20];
                for (int i = 0; i < v.Length; i++)
                {
                    // Only vertices holding to the vest at 0.3 or more are measured.
                    if (i >= hold.Length || hold[i] < 0.3f) continue;
                    var d = v[i] - mid;
                    float sd = Vector3.Dot(d, lat);
                    float a = Mathf.Abs(sd);
                    float h = Vector3.Dot(d, up) / unit;
                    if (a > 0.30f * unit || a < ramp0) continue;
                    int bi = Mathf.FloorToInt((h - fitHt0) / fitHtBin);
                    if (bi < 0 || bi >= 20) continue;
                    // measure is how far the vertex would still stand out sideways after the base
                    // pull, in units.
                    float measure = (a - basis(v[i])) / unit;
                    int side = sd > 0 ? 0 : 1;
                    var l = S[side, bi];
                    if (l == null) S[side, bi] = l = new List<float>();
                    l.Add(measure);
                }
                fit = new float[2, 20];
                for (int side = 0; side < 2; side++)
                {
                    var raw = new float[20];
                    for (int b = 0; b < 20; b++)
                    {
                        var l = S[side, b];
                        if (l == null || l.Count < 8) continue;
                        l.Sort();
                        // After sorting, the value at 98% through the list stands for the vest's
                        // outer edge in that bin; bins with fewer than 8 samples stay 0.
                        float top = l[(int)(0.98f * (l.Count - 1))];
                        float ht = fitHt0 + (b + 0.5f) * fitHtBin;
                        float level = Mathf.Lerp(lineBot, lineTop,
                            Mathf.InverseLerp(-0.42f, -0.05f, ht));
                        // fade is 0 at 0.44 units below the shoulders and at the shoulder height,
                        // and full from 0.41 below up to 0.04 below.
                        float fade = Mathf.Clamp01((ht + 0.44f) / 0.03f) * Mathf.Clamp01((0 - ht) / 0.04f);
                        raw[b] = Mathf.Max(0, top - level) * fade;
                    }
                    for (int b = 0; b < 20; b++)
                    {
                        float s = 0, tot = 0;
                        for (int o = -2; o <= 2; o++)
                        {
                            int k = b + o;
                            if (k < 0 || k >= 20) continue;
                            float w = 3f - Mathf.Abs(o);
                            s += raw[k] * w; tot += w;
                        }
                        // A five-bin triangular average with weights 1, 2, 3, 2, 1 spreads the
                        // excess to nearby heights, and taking the larger of it and the raw value
                        // never lowers a bin.
                        fit[side, b] = Mathf.Max(raw[b], s / tot);
                    }
                }
                string dbg = "";
                // Every second bin is logged, scaled by 100.
                for (int b = 0; b < 20; b += 2) dbg += (fit[0, b] * 100).ToString("0.0") + "/" + (fit[1, b] * 100).ToString("0.0") + " ";
                Plugin.Log.LogInfo("Arm fit: vest line: cm taken off (left/right) every 5 cm from 45 cm below the shoulders: " + dbg);
            }
            if (fit != null)
            {
                var baseField = basis;
                var f = fit;
                // basis is rebuilt to add the fitted excess, interpolated between bin centres and
                // eased in over the same sideways ramp; the earlier basis is captured first, so
                // the new one calls that instead of itself.
                basis = (p) =>
                {
                    float b0 = baseField(p);
                    var d = p - mid;
                    float sd = Vector3.Dot(d, lat);
                    float a = Mathf.Abs(sd);
                    if (a <= ramp0) return b0;
                    // pos counts bins from the bin centres, so a height at a centre gives fr 0 and
                    // that bin's own value.
                    float pos = ((Vector3.Dot(d, up) / unit) - fitHt0) / fitHtBin - 0.5f;
                    int b1 = Mathf.Clamp(Mathf.FloorToInt(pos), 0, 19);
                    int b2 = Mathf.Min(b1 + 1, 19);
                    float fr = Mathf.Clamp01(pos - Mathf.Floor(pos));
                    if (pos < 0) fr = 0;
                    int side = sd > 0 ? 0 : 1;
                    float add = Mathf.Lerp(f[side, b1], f[side, b2], fr) * unit;
                    return b0 + add * Smooth((a - ramp0) / Mathf.Max(ramp1 - ramp0, 1e-6f));
                };
            }
            // The vest's own vertices get their pull; the vertices near them on the same side
            // are eased along over the band.
            var grid = new Dictionary<long, List<int>>();
            // cell holds the inverse of sBand, so grid cells are sBand wide and the 27 around a
            // point cover the whole band.
            float cell = 1f / Mathf.Max(sBand, 1e-6f);
            System.Func<Vector3, long> ck = (q) =>
                ((long)(Mathf.FloorToInt(q.x * cell) + 100000) << 42)
              | ((long)(Mathf.FloorToInt(q.y * cell) + 100000) << 21)
              | (long)(Mathf.FloorToInt(q.z * cell) + 100000);
            for (int i = 0; i < nv; i++)
            {
                if (hold == null || i >= hold.Length || hold[i] < 0.3f) continue;
                done[i] = true;
                // The pull scales with hold from 0 at 0.3 to full at 0.7. Vest vertices with no
                // pull are marked done but not indexed, so they neither move nor pass a pull on.
                amt[i] = basis(v[i]) * Mathf.Clamp01((hold[i] - 0.3f) / 0.4f);
                if (amt[i] <= 0) continue;
                long key = ck(v[i]);
                if (!grid.TryGetValue(key, out var l)) { l = new List<int>(); grid[key] = l; }
                l.Add(i);
            }
            if (grid.Count == 0) return 0;
            var fAmt = new float[nv];
            var fSign = new float[nv];
            for (int i = 0; i < nv; i++)
            {
                if (done[i]) continue;
                var q = v[i];
                // Non-vest vertices nearer the centre plane than sMin less the band are skipped.
                if (Mathf.Abs(Vector3.Dot(q - mid, lat)) <= sMin - sBand) continue;
                var k = ck(q);
                // The packed key is unpacked into cell coordinates that still carry the 100000
                // offset, so the neighbour keys below repack them without adding it again.
                int gx = (int)((k >> 42) & 0x1FFFFF), gy = (int)((k >> 21) & 0x1FFFFF), gz = (int)(k & 0x1FFFFF);
                float best = float.MaxValue; int bj = -1;
                for (int a = -1; a <= 1; a++)
                    for (int b = -1; b <= 1; b++)
                        for (int c = -1; c <= 1; c++)
                        {
                            long kk = ((long)(gx + a) << 42) | ((long)(gy + b) << 21) | (gz + c);
                            if (!grid.TryGetValue(kk, out var l)) continue;
                            foreach (int j in l)
                            {
                                float d = (v[j] - q).sqrMagnitude;
                                if (d < best) { best = d; bj = j; }
                            }
                        }
                if (bj < 0) continue;
                float dist = Mathf.Sqrt(best);
                if (dist >= sBand) continue;
                // Only a vest vertex on the same side of the centre plane passes its pull on.
                if (Mathf.Sign(Vector3.Dot(q - mid, lat)) != Mathf.Sign(Vector3.Dot(v[bj] - mid, lat))) continue;
                // lerp is 1 beside the vest vertex, 0.5 at half the band and 0 at its edge.
                float lerp = 1f - Smooth(dist / sBand);
                fAmt[i] = amt[bj] * lerp;
                fSign[i] = Mathf.Sign(Vector3.Dot(v[bj] - mid, lat));
            }
            int moved = 0;
            for (int i = 0; i < nv; i++)
            {
                float a = done[i] ? amt[i] : fAmt[i];
                if (a <= 0) continue;
                float s = done[i] ? Mathf.Sign(Vector3.Dot(v[i] - mid, lat)) : fSign[i];
                // Each moved vertex shifts toward the centre plane; the sign follows its side, so
                // both sides move inward by a.
                v[i] -= lat * (s * a);
                moved++;
            }
            return moved;
        }
        /// <summary>
        /// Adds a slot's weight unless it is zero or one of the three excluded bones; passes use it
        /// to carry over the bones they do not rewrite.
        /// </summary>
        private static void Other(Dictionary<int, float> acc, int bone, float w, int a, int b, int c)
        {
            if (w <= 0 || bone == a || bone == b || bone == c) return;
            acc.TryGetValue(bone, out float cur);
            acc[bone] = cur + w;
        }
    }
}
