/*
 * Fits one chest-armour mesh to the body's neck, once per mesh, and remembers the result per item.
 * Apply runs Fit on the shared armour mesh against the body's unaltered skin. Fit builds a patch
 * of neck skin from cached Zone/Core masks, hides armour pieces sunk in the skin, and works out
 * how far each neck vertex must draw back. It then pushes the remaining collar vertices out along
 * the patch normals and blends in the skin's neck weights. The returned skin-offset map is stored
 * as a 1-based profile id in DoneMesh and ProfileOfItem, which ProfileFor, DoneId and Profile read
 * back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BepInEx;
using UnityEngine;

namespace ArmorSet
{
    internal static class NeckFit
    {
        /// <summary>
        /// Wanted clearance between collar and skin, in units (see unit in Fit); Fit also uses it
        /// as the cut-off below which a blend share is ignored.
        /// </summary>
        const float Margin = 0.01f;
        const float MaxPush = 0.012f;
        /// <summary>
        /// Largest outward push given to one collar vertex, in units.
        /// </summary>
        const float Inside = 0.012f;

        /// <summary>
        /// Armour mesh to profile id; 0 marks a mesh already tried that produced no profile.
        /// </summary>
        static readonly Dictionary<Mesh, int> DoneMesh = new Dictionary<Mesh, int>();
        static readonly Dictionary<int, int> ProfileOfItem = new Dictionary<int, int>();
        /// <summary>
        /// Profile id n is stored at index n - 1, so id 0 never names a profile.
        /// </summary>
        static readonly List<Dictionary<int, Vector3>> Profiles = new List<Dictionary<int, Vector3>>();
        /// <summary>
        /// Per skin mesh, cached by Build; an entry may hold null when Build could not run.
        /// </summary>
        static readonly Dictionary<Mesh, bool[]> Zones = new Dictionary<Mesh, bool[]>();
        static readonly Dictionary<Mesh, bool[]> Cores = new Dictionary<Mesh, bool[]>();

        internal static int ProfileFor(int itemHash)
        {
            // With the feature off, every item reports profile 0, the "no profile" value.
            if (!Plugin.NeckFull) return 0;
            int v;
            return ProfileOfItem.TryGetValue(itemHash, out v) ? v : 0;
        }
        internal static bool IsDone(Mesh m) { return m != null && DoneMesh.ContainsKey(m); }
        internal static int DoneId(Mesh m)
        {
            int v; return m != null && DoneMesh.TryGetValue(m, out v) ? v : 0;
        }
        internal static int Register(Mesh m, Dictionary<int, Vector3> prof, int itemHash)
        {
            // A null profile still marks the mesh, so it is not tried again, but gives no item an
            // id.
            if (prof == null) { DoneMesh[m] = 0; return 0; }
            // The id is the new count, making it 1-based to match Profile.
            Profiles.Add(prof); int id = Profiles.Count;
            DoneMesh[m] = id; ProfileOfItem[itemHash] = id; return id;
        }
        internal static Dictionary<int, Vector3> Profile(int id)
        {
            // Ids out of range, including 0, give null rather than throwing.
            return id >= 1 && id <= Profiles.Count ? Profiles[id - 1] : null;
        }

        public static void Apply(SkinnedMeshRenderer smr, SkinnedMeshRenderer body, int itemHash)
        {
            if (!Plugin.NeckFull || smr == null || body == null) return;
            Mesh armor = smr.sharedMesh;
            // Only meshes whose name contains "Chest" are fitted.
            if (armor == null || !armor.name.Contains("Chest")) return;
            int doneId;
            if (DoneMesh.TryGetValue(armor, out doneId))
            {
                // A mesh already handled only links this item to its stored profile; Fit changes
                // the shared mesh in place, so running it again would move the collar a second
                // time.
                if (doneId > 0) ProfileOfItem[itemHash] = doneId;
                return;
            }
            // The mark is set before fitting, so a mesh whose fit returns early or throws stays at
            // 0 and is not retried.
            DoneMesh[armor] = 0;
            try
            {
                // The skin is read from BodyCut.OriginalBody, and both meshes must be
                // CPU-readable, or their vertex arrays cannot be read.
                Mesh skin = BodyCut.OriginalBody(body.sharedMesh);
                if (skin == null || !skin.isReadable || !armor.isReadable) return;
                Dictionary<int, Vector3> prof = Fit(armor, smr.bones, skin, body.bones);
                if (prof != null)
                {
                    Profiles.Add(prof);
                    DoneMesh[armor] = Profiles.Count;
                    ProfileOfItem[itemHash] = Profiles.Count;
                    // A SkinCover failure is logged on its own and keeps the neck profile already
                    // stored.
                    try { SkinCover.Compute(Profiles.Count, armor, smr.bones, skin, body.bones); }
                    catch (Exception e) { Plugin.Log.LogWarning("Skin cover: " + armor.name + ": " + e.GetType().Name + ": " + e.Message); }
                }
            }
            catch (Exception e) { Plugin.Log.LogWarning("Neck fit: " + armor.name + ": " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// Returns the first bone with that exact name, or -1; null slots are skipped.
        /// </summary>
        static int Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && bones[i].name == name) return i;
            return -1;
        }

        /// <summary>
        /// Cached per skin mesh; the first call builds both the Zone and Core masks.
        /// </summary>
        internal static bool[] Zone(Mesh skin, Transform[] sBones)
        {
            if (skin == null) return null;
            bool[] z;
            if (Zones.TryGetValue(skin, out z)) return z;
            Build(skin, sBones);
            return Zones[skin];
        }
        private static bool[] Core(Mesh skin, Transform[] sBones)
        {
            if (!Cores.ContainsKey(skin)) Build(skin, sBones);
            return Cores[skin];
        }
        /// <summary>
        /// Marks neck skin. Core is a vertex at most 0.09 units above the Neck bone with Neck
        /// weight at least 0.1 or Head plus Jaw weight above 0.2. Zone is core plus the corners of
        /// triangles touching core that lie above 0.12 units below the neck. Both stay null when a
        /// bone is missing or the weights do not match the vertices.
        /// </summary>
        static void Build(Mesh skin, Transform[] sBones)
        {
            bool[] z = null, core = null;
            Matrix4x4[] sb = skin.bindposes;
            int iNeck = Find(sBones, "Neck"), iHips = Find(sBones, "Hips");
            int iHead = Find(sBones, "Head"), iJaw = Find(sBones, "Jaw");
            if (iNeck >= 0 && iHips >= 0 && iNeck < sb.Length && iHips < sb.Length && skin.isReadable)
            {
                // Inverting a bind pose and transforming the origin gives the bone's position in
                // mesh space.
                Vector3 neck = sb[iNeck].inverse.MultiplyPoint3x4(Vector3.zero);
                Vector3 hips = sb[iHips].inverse.MultiplyPoint3x4(Vector3.zero);
                // Unit scales every distance in this file to the body: a neck-to-hips span of 0.5
                // gives unit ≈ 0.716.
                float unit = (neck - hips).magnitude / 0.698f;
                Vector3 up = (neck - hips).normalized;
                Vector3[] sv = skin.vertices;
                BoneWeight[] sw = skin.boneWeights;
                int[] st = skin.triangles;
                if (sw.Length == sv.Length)
                {
                    core = new bool[sv.Length];

                    for (int vtx = 0; vtx < sv.Length; vtx++)
                    {
                        // Height is measured along the hips-to-neck axis; vertices more than 0.09
                        // units above the neck are skipped.
                        if (Vector3.Dot(sv[vtx] - neck, up) / unit > 0.09f) continue;
                        BoneWeight w = sw[vtx];
                        float neckW = 0, headW = 0;
                        Tally(w.boneIndex0, w.weight0, iNeck, iHead, iJaw, ref neckW, ref headW);
                        Tally(w.boneIndex1, w.weight1, iNeck, iHead, iJaw, ref neckW, ref headW);
                        Tally(w.boneIndex2, w.weight2, iNeck, iHead, iJaw, ref neckW, ref headW);
                        Tally(w.boneIndex3, w.weight3, iNeck, iHead, iJaw, ref neckW, ref headW);
                        // Example: weights Neck 0.05 and Head 0.25 count as core because the head
                        // side exceeds 0.2.
                        core[vtx] = neckW >= 0.1f || headW > 0.2f;
                    }
                    // Also the vertices on the same face as one of them.
                    z = (bool[])core.Clone();
                    for (int t = 0; t + 2 < st.Length; t += 3)
                    {
                        if (!core[st[t]] && !core[st[t + 1]] && !core[st[t + 2]]) continue;
                        for (int k = 0; k < 3; k++)
                        {
                            int v2 = st[t + k];
                            // Only corners above -0.12 units are added, so a face reaching down
                            // into the chest does not pull the chest in.
                            if (Vector3.Dot(sv[v2] - neck, up) / unit > -0.12f) z[v2] = true;
                        }
                    }
                }
            }
            // Stored even when null, so a failed build is cached and Fit returns null for this
            // mesh.
            Zones[skin] = z;
            Cores[skin] = core;
        }

        /// <summary>
        /// Adds a weight to the neck tally for the Neck bone, or to the head tally for Head or Jaw;
        /// other bones are ignored.
        /// </summary>
        static void Tally(int bone, float w, int neck, int head, int jaw, ref float wn, ref float wh)
        {
            if (bone == neck) wn += w;
            else if (bone == head || bone == jaw) wh += w;
        }

        /// <summary>
        /// Order-free edge key: EKey(7, 3) and EKey(3, 7) both give (3 &lt;&lt; 32) | 7.
        /// </summary>
        static long EKey(int a, int b) { return a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a; }

        /// <summary>
        /// Patch of zone triangles. Tri lists three vertex ids per triangle; N is one unit normal
        /// per triangle; TriCore is true when all three corners are core; Min and Max bound the
        /// patch. BEdge holds the rim edges and BVert their end vertices.
        /// </summary>
        class Patch
        {
            public int[] Tri;
            public Vector3[] N;
            public bool[] TriCore;
            public Vector3 Min, Max;
            public HashSet<long> BEdge = new HashSet<long>();
            public HashSet<int> BVert = new HashSet<int>();
        }
        private static Patch MakePatch(Vector3[] sv, int[] st, bool[] z, bool[] core)
        {
            Patch P = new Patch();
            var kept = new List<int>();
            var cnt = new Dictionary<long, int>();
            P.Min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue);
            P.Max = -P.Min;
            for (int t = 0; t + 2 < st.Length; t += 3)
            {
                int a = st[t], b = st[t + 1], c = st[t + 2];
                // A triangle is kept only if all three corners are in the zone.
                if (!z[a] || !z[b] || !z[c]) continue;
                kept.Add(a); kept.Add(b); kept.Add(c);
                foreach (var e in new[] { EKey(a, b), EKey(b, c), EKey(c, a) })
                {
                    int x; cnt.TryGetValue(e, out x); cnt[e] = x + 1;
                }
                P.Min = Vector3.Min(P.Min, Vector3.Min(sv[a], Vector3.Min(sv[b], sv[c])));
                P.Max = Vector3.Max(P.Max, Vector3.Max(sv[a], Vector3.Max(sv[b], sv[c])));
            }
            P.Tri = kept.ToArray();
            int T = P.Tri.Length / 3;
            // An edge used by only one kept triangle lies on the patch's open rim.
            foreach (var kv in cnt)
                if (kv.Value == 1)
                {
                    P.BEdge.Add(kv.Key);
                    P.BVert.Add((int)(kv.Key >> 32));
                    P.BVert.Add((int)(kv.Key & 0xffffffffL));
                }
            P.N = new Vector3[T];
            P.TriCore = new bool[T];
            for (int t = 0; t < T; t++)
            {
                Vector3 v0 = sv[P.Tri[t * 3]], v1 = sv[P.Tri[t * 3 + 1]], v2 = sv[P.Tri[t * 3 + 2]];
                // The normal follows the winding order; Fit later flips all of them together if
                // they point inward.
                P.N[t] = Vector3.Cross(v1 - v0, v2 - v0).normalized;
                P.TriCore[t] = core[P.Tri[t * 3]] && core[P.Tri[t * 3 + 1]] && core[P.Tri[t * 3 + 2]];
            }
            return P;
        }

        /// <summary>
        /// Finds the closest point on the patch within reach of q. It returns the triangle, corner
        /// weights and distance. It answers false when nothing is within reach, or when the closest
        /// point lies on a rim edge or rim vertex; that means q lies beyond the patch's edge rather
        /// than over its surface.
        /// </summary>
        private static bool Nearest(Patch P, Vector3[] sv, Vector3 q, float reach, out int bt, out Vector3 bary, out float dist)
        {
            bt = -1; bary = Vector3.zero; dist = float.MaxValue;
            // Squared distances are compared, so reach is squared once here.
            float best = reach * reach;
            int T;
            {
                T = P.Tri.Length / 3;
                for (int t = 0; t < T; t++)
                {
                    Vector3 d = Closest(q, sv[P.Tri[t * 3]], sv[P.Tri[t * 3 + 1]], sv[P.Tri[t * 3 + 2]], out Vector3 c);
                    float dd = (q - d).sqrMagnitude;
                    if (dd >= best) continue;
                    best = dd; bt = t; bary = c;
                }
            }
            if (bt < 0) return false;
            dist = Mathf.Sqrt(best);
            // Counts near-zero corner weights: one means the point is on an edge, two or more
            // means it is on a corner.
            int onEdge = (bary.x < 1e-4f ? 1 : 0) + (bary.y < 1e-4f ? 1 : 0) + (bary.z < 1e-4f ? 1 : 0);
            if (onEdge == 1)
            {
                int a = P.Tri[bt * 3], b = P.Tri[bt * 3 + 1], c = P.Tri[bt * 3 + 2];
                // A zero weight on corner a means the point is on the edge opposite a, which is
                // b–c.
                long e = bary.x < 1e-4f ? EKey(b, c) : (bary.y < 1e-4f ? EKey(a, c) : EKey(a, b));
                if (P.BEdge.Contains(e)) return false;
            }
            else if (onEdge >= 2)
            {
                // On a corner, the corner with the largest weight is the vertex the point sits on.
                int idx = bary.x >= bary.y && bary.x >= bary.z ? 0 : (bary.y >= bary.z ? 1 : 2);
                if (P.BVert.Contains(P.Tri[bt * 3 + idx])) return false;
            }
            return true;
        }

        /// <summary>
        /// Returns skin vertex index to new rest position for the neck skin drawn back under this
        /// collar, or null when a bone is missing or the patch is empty. It also writes the pushed
        /// vertices, the blended weights and the pruned triangles back into the armour mesh.
        /// </summary>
        private static Dictionary<int, Vector3> Fit(Mesh armor, Transform[] aBones, Mesh skin, Transform[] sBones)
        {
            Matrix4x4[] sb = skin.bindposes;
            Matrix4x4[] ab = armor.bindposes;
            int iNeck = Find(sBones, "Neck"), iHips = Find(sBones, "Hips");
            int iHead = Find(sBones, "Head"), iJaw = Find(sBones, "Jaw");
            int jNeck = Find(aBones, "Neck");
            if (iNeck < 0 || iHips < 0 || jNeck < 0 || iNeck >= sb.Length || iHips >= sb.Length || jNeck >= ab.Length)
                return null;

            // Maps armour bind space into skin bind space so the two Neck bones line up; inv maps
            // pushed points back.
            Matrix4x4 m = sb[iNeck].inverse * ab[jNeck];
            Matrix4x4 inv = m.inverse;
            Vector3 neck = sb[iNeck].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 hips = sb[iHips].inverse.MultiplyPoint3x4(Vector3.zero);
            float unit = (neck - hips).magnitude / 0.698f;
            Vector3 up = (neck - hips).normalized;

            bool[] z = Zone(skin, sBones);
            bool[] core = Core(skin, sBones);
            if (z == null || core == null) return null;
            Vector3[] sv = skin.vertices;
            BoneWeight[] sw = skin.boneWeights;
            int[] st = skin.triangles;


            // The zone patch is the surface every armour point is measured against.
            Patch root = MakePatch(sv, st, z, core);
            int rT = root.Tri.Length / 3;
            if (rT == 0) return null;
            Vector3 coreCentre = Vector3.zero;
            int rawN = 0;
            // The centroid of the core vertices is the neck's centre used to orient the normals.
            for (int v = 0; v < sv.Length; v++) if (core[v]) { coreCentre += sv[v]; rawN++; }
            coreCentre /= Mathf.Max(1, rawN);
            float flip = 0f;
            for (int t = 0; t < rT; t++)
            {
                Vector3 c = (sv[root.Tri[t * 3]] + sv[root.Tri[t * 3 + 1]] + sv[root.Tri[t * 3 + 2]]) / 3f - coreCentre;
                // Each face's normal is scored against the horizontal direction from the centre to
                // the face; a negative total means most normals face inward, so all are flipped.
                flip += Vector3.Dot(root.N[t], (c - up * Vector3.Dot(c, up)).normalized);
            }
            if (flip < 0f) for (int t = 0; t < rT; t++) root.N[t] = -root.N[t];

            Vector3[] av = armor.vertices;
            BoneWeight[] aw = armor.boneWeights;
            int vc = av.Length;
            // Weights must match vertices one to one, or weights cannot be rewritten per vertex.
            if (aw.Length != vc) return null;

            Vector3[] avRaw = new Vector3[vc];
            for (int v = 0; v < vc; v++) avRaw[v] = m.MultiplyPoint3x4(av[v]);
            // Only armour vertices inside the patch box, grown by reach on every side, are fitted;
            // e.g. unit 0.716 gives reach ≈ 0.05.
            float reach = 0.07f * unit;
            Vector3 a0 = root.Min - Vector3.one * reach;
            Vector3 a1 = root.Max + Vector3.one * reach;
            var near = new List<int>();
            for (int v = 0; v < vc; v++)
            {
                Vector3 q = avRaw[v];
                if (q.x < a0.x || q.y < a0.y || q.z < a0.z || q.x > a1.x || q.y > a1.y || q.z > a1.z) continue;
                near.Add(v);
            }
            // The weld step.
            int[] comp = new int[vc];
            // Vertices in the same 0.0005-unit cell share a component, joining pieces split only
            // by seams. Each axis gets 21 bits, so keys stay distinct while the rounded coordinate
            // plus 1000000 fits in 21 bits.
            float weldEps = 0.0005f * unit;
            var spot = new Dictionary<long, int>();
            for (int v = 0; v < vc; v++)
            {
                long k = ((long)(Mathf.RoundToInt(avRaw[v].x / weldEps) + 1000000) << 42)
                       | ((long)(Mathf.RoundToInt(avRaw[v].y / weldEps) + 1000000) << 21)
                       |  (long)(Mathf.RoundToInt(avRaw[v].z / weldEps) + 1000000);
                if (spot.TryGetValue(k, out int r0)) comp[v] = r0;
                else { spot[k] = v; comp[v] = v; }
            }
            int[] aT = armor.triangles;
            // Joining the first-to-second and second-to-third corners links all three corners of
            // every triangle.
            for (int t = 0; t + 2 < aT.Length; t += 3) { Union(comp, aT[t], aT[t + 1]); Union(comp, aT[t + 1], aT[t + 2]); }
            var size = new Dictionary<int, int>();
            // Size counts every armour vertex in each connected piece.
            for (int v = 0; v < vc; v++) { int r = Root(comp, v); size.TryGetValue(r, out int s); size[r] = s + 1; }
            var inside = new Dictionary<int, int>();
            foreach (int v in near)
            {
                if (!Nearest(root, sv, avRaw[v], reach, out int t, out Vector3 b, out _)) continue;
                Vector3 f = sv[root.Tri[t * 3]] * b.x + sv[root.Tri[t * 3 + 1]] * b.y + sv[root.Tri[t * 3 + 2]] * b.z;
                // A vertex counts as inside when it sits more than 0.003 units below the skin
                // along the patch normal.
                if (Vector3.Dot(avRaw[v] - f, root.N[t]) >= -0.003f * unit) continue;
                int r = Root(comp, v); inside.TryGetValue(r, out int c); inside[r] = c + 1;
            }
            var detached = new HashSet<int>();
            // A piece is hidden when at least 60% of its vertices are inside: 60 of 100 hides it,
            // 59 does not.
            foreach (var kv in inside) if (kv.Value >= 0.6f * size[kv.Key]) detached.Add(kv.Key);
            int hiddenVerts = 0;
            foreach (int rt in detached) hiddenVerts += size[rt];

            // Summed face normals per patch vertex; they are normalised where used to draw the
            // skin back.
            var vn = new Dictionary<int, Vector3>();
            for (int t = 0; t < rT; t++)
                for (int k = 0; k < 3; k++)
                {
                    int v = root.Tri[t * 3 + k];
                    vn.TryGetValue(v, out Vector3 a2);
                    vn[v] = a2 + root.N[t];
                }

            // A lowered-neck pose is also tested, only for three named coats and only when
            // FitWarp.On is false.
            bool body = !FitWarp.On
                && (armor.name.Contains("Thokufari") || armor.name.Contains("Huldr")
                    || armor.name.Contains("Glodvard"));

            Vector3[] svD = (Vector3[])sv.Clone();
            Vector3 dU = Vector3.zero;
            Vector3 dDown = Vector3.zero;
            if (body)
            {
                int fToeB = Find(sBones, "LeftToeBase"), fFoot = Find(sBones, "LeftFoot");
                Vector3 fwd = Vector3.zero;
                if (fToeB >= 0 && fFoot >= 0 && fToeB < sb.Length && fFoot < sb.Length)
                    fwd = sb[fToeB].inverse.MultiplyPoint3x4(Vector3.zero)
                        - sb[fFoot].inverse.MultiplyPoint3x4(Vector3.zero);
                // Forward is the left foot-to-toe direction with its vertical part removed; it
                // stays zero when those bones are missing.
                fwd -= up * Vector3.Dot(fwd, up);
                fwd = fwd.sqrMagnitude > 1e-12f ? fwd.normalized : Vector3.zero;
                dU = -up * (0.020f * unit);
                dDown = (-up * 0.035f + fwd * 0.025f) * unit;
                for (int v = 0; v < sv.Length; v++)
                {
                    if (!z[v]) continue;
                    BoneWeight bw = sw[v];
                    float wn2 = 0, wh2 = 0;
                    Tally(bw.boneIndex0, bw.weight0, iNeck, iHead, iJaw, ref wn2, ref wh2);
                    Tally(bw.boneIndex1, bw.weight1, iNeck, iHead, iJaw, ref wn2, ref wh2);
                    Tally(bw.boneIndex2, bw.weight2, iNeck, iHead, iJaw, ref wn2, ref wh2);
                    Tally(bw.boneIndex3, bw.weight3, iNeck, iHead, iJaw, ref wn2, ref wh2);
                    // The lowered copy moves each zone vertex down 0.02 units times its
                    // neck-plus-head weight. Head-weighted skin moves a further 0.035 down and
                    // 0.025 forward per unit of head weight.
                    svD[v] = sv[v] + dU * (wn2 + wh2) + dDown * wh2;
                }
            }

            // Peak keeps, per skin vertex, the largest draw-back any collar vertex asks of it,
            // across the rest pass and the lowered pass.
            Dictionary<int, float> peak = new Dictionary<int, float>();
            float skMargin = 0.012f * unit, skCap = 0.025f * unit;
            float oMargin = Margin * unit, oCap = 0.04f * unit;
            int exposed = 0, exposedL = 0;
            for (int pass = 0; pass < (body ? 2 : 1); pass++)
            {
                Vector3[] psv = pass == 0 ? sv : svD;
                foreach (int v in near)
                {
                    if (detached.Contains(Root(comp, v))) continue;
                    Vector3 q = avRaw[v];
                    // In the lowered pass the collar point moves down by its own Neck weight,
                    // following the neck.
                    if (pass == 1) q += dU * ShareOf(aw[v], jNeck);
                    if (!Nearest(root, psv, q, reach, out int t, out Vector3 b, out _)) continue;
                    Vector3 bp = psv[root.Tri[t * 3]] * b.x + psv[root.Tri[t * 3 + 1]] * b.y + psv[root.Tri[t * 3 + 2]] * b.z;
                    float gap = Vector3.Dot(q - bp, root.N[t]);
                    if (gap < 0f) { if (pass == 0) exposed++; else exposedL++; }
                    for (int k = 0; k < 3; k++)
                    {
                        // Only corners with weight above 0.2 are asked to move, so a point near
                        // one corner does not drag the far corners.
                        if (b[k] <= 0.2f) continue;
                        int s = root.Tri[t * 3 + k];
                        // Core skin aims for 0.012 units of clearance, capped at 0.025; other zone
                        // skin aims for the Margin, capped at 0.04. Example: a gap of -0.005 asks
                        // core skin for 0.017 units.
                        float need = core[s] ? Mathf.Min(skMargin - gap, skCap)
                                             : Mathf.Min(oMargin - gap, oCap);
                        if (need <= 0f) continue;
                        if (!peak.TryGetValue(s, out float c) || need > c) peak[s] = need;
                    }
                }
            }
            var warped = new Dictionary<int, Vector3>();
            if (peak.Count > 0)
            {
                // Each peak vertex gives its zone neighbours at least half its value; only peaks
                // spread, so the falloff is one edge ring wide.
                var smooth = new Dictionary<int, float>(peak);
                for (int t = 0; t + 2 < st.Length; t += 3)
                    for (int k = 0; k < 3; k++)
                    {
                        int s1 = st[t + k], s2 = st[t + (k + 1) % 3];
                        if (!z[s1] || !z[s2]) continue;
                        if (peak.TryGetValue(s1, out float p1))
                        {
                            smooth.TryGetValue(s2, out float c2);
                            if (0.5f * p1 > c2) smooth[s2] = 0.5f * p1;
                        }
                        if (peak.TryGetValue(s2, out float p2))
                        {
                            smooth.TryGetValue(s1, out float c2);
                            if (0.5f * p2 > c2) smooth[s1] = 0.5f * p2;
                        }
                    }
                foreach (var kv in smooth)
                {
                    if (!vn.TryGetValue(kv.Key, out Vector3 dir) || dir.sqrMagnitude < 1e-12f) continue;
                    // The skin is drawn inward against its averaged normal by the smoothed amount;
                    // vertices with no patch normal are left out.
                    warped[kv.Key] = sv[kv.Key] - dir.normalized * kv.Value;
                }
            }

            Vector3[] drawn = (Vector3[])sv.Clone();
            foreach (var kv in warped) drawn[kv.Key] = kv.Value;
            // The lowered copy gets the same draw-back by adding its lowering offset to each
            // warped position.
            Vector3[] drawnL = (Vector3[])svD.Clone();
            foreach (var kv in warped) drawnL[kv.Key] = kv.Value + (svD[kv.Key] - sv[kv.Key]);

            // SkelMap maps a skin bone index to the armour bone with the same name, or -1.
            int[] skelMap = new int[sBones.Length];
            for (int i = 0; i < sBones.Length; i++)
                skelMap[i] = sBones[i] != null ? Find(aBones, sBones[i].name) : -1;
            int pushed = 0, pushedL = 0;
            float worst = 0;
            var acc = new Dictionary<int, float>();
            foreach (int v in near)
            {
                if (detached.Contains(Root(comp, v))) continue;
                // Collar vertices are measured against the drawn-back skin, so they are pushed
                // only where the skin change leaves too little room.
                if (!Nearest(root, drawn, avRaw[v], reach, out int t, out Vector3 b, out _)) continue;
                Vector3 p = drawn[root.Tri[t * 3]] * b.x + drawn[root.Tri[t * 3 + 1]] * b.y + drawn[root.Tri[t * 3 + 2]] * b.z;
                float gap = Vector3.Dot(avRaw[v] - p, root.N[t]);

                if (body && Nearest(root, drawnL, avRaw[v] + dU * ShareOf(aw[v], jNeck), reach, out int tL, out Vector3 bL, out _) && root.TriCore[tL])
                {
                    Vector3 pL = drawnL[root.Tri[tL * 3]] * bL.x + drawnL[root.Tri[tL * 3 + 1]] * bL.y + drawnL[root.Tri[tL * 3 + 2]] * bL.z;
                    // For the three coats the smaller of the rest and lowered gaps is used, and
                    // only when the lowered match is on core skin.
                    gap = Mathf.Min(gap, Vector3.Dot(avRaw[v] + dU * ShareOf(aw[v], jNeck) - pL, root.N[tL]));
                }
                float need = Margin * unit;
                if (gap < need && root.TriCore[t])
                {
                    // The push makes up the missing clearance, capped at Inside: a gap of -0.005
                    // units needs 0.015 and gets 0.012, leaving a gap of 0.007.
                    float d = Mathf.Min(need - gap, Inside * unit);
                    avRaw[v] += root.N[t] * d;
                    // The pushed point is mapped back to armour space for the mesh.
                    av[v] = inv.MultiplyPoint3x4(avRaw[v]);
                    gap += d;
                    pushed++;
                    worst = Mathf.Max(worst, d / unit);
                }

                if (!root.TriCore[t]) continue;
                float out2 = Mathf.Max(0f, gap) / unit;
                // skinShare is 1 up to a 0.01-unit gap and 0 from 0.03, easing in between; at 0.02 it is
                // 0.5. It is the share of skin weights blended into the collar.
                float skinShare = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((out2 - Margin) / 0.02f));
                if (skinShare <= Margin) continue;
                acc.Clear();
                BoneWeight wb = aw[v];
                // The armour's own weights keep the remaining share, 1 minus skinShare.
                Add(acc, wb.boneIndex0, wb.weight0 * (1f - skinShare));
                Add(acc, wb.boneIndex1, wb.weight1 * (1f - skinShare));
                Add(acc, wb.boneIndex2, wb.weight2 * (1f - skinShare));
                Add(acc, wb.boneIndex3, wb.weight3 * (1f - skinShare));
                // Each skin corner adds its weights scaled by its corner weight; Head and Jaw
                // weight is given to the armour's Neck bone.
                for (int k = 0; k < 3; k++)
                {
                    BoneWeight s = sw[root.Tri[t * 3 + k]];
                    float wk = b[k] * skinShare;
                    AddS(acc, skelMap, iHead, iJaw, jNeck, s.boneIndex0, s.weight0 * wk);
                    AddS(acc, skelMap, iHead, iJaw, jNeck, s.boneIndex1, s.weight1 * wk);
                    AddS(acc, skelMap, iHead, iJaw, jNeck, s.boneIndex2, s.weight2 * wk);
                    AddS(acc, skelMap, iHead, iJaw, jNeck, s.boneIndex3, s.weight3 * wk);
                }
                // The blend is cut to four bones and normalised; an empty blend keeps the old
                // weights.
                aw[v] = Top4(acc, wb);
                pushedL++;
            }

            int dropped = 0;
            if (detached.Count > 0)
            {
                int nsub = armor.subMeshCount;
                var keepS = new List<int>[nsub];
                for (int s = 0; s < nsub; s++)
                {
                    int[] subT = armor.GetTriangles(s);
                    var kt = new List<int>(subT.Length);
                    for (int t = 0; t + 2 < subT.Length; t += 3)
                    {
                        // Every triangle's corners were joined, so checking the first corner
                        // settles the whole triangle.
                        if (detached.Contains(Root(comp, subT[t]))) { dropped++; continue; }
                        kt.Add(subT[t]); kt.Add(subT[t + 1]); kt.Add(subT[t + 2]);
                    }
                    keepS[s] = kt;
                }
                armor.vertices = av;
                for (int s = 0; s < nsub; s++) armor.SetTriangles(keepS[s], s);
            }
            else armor.vertices = av;
            armor.boneWeights = aw;
            armor.RecalculateBounds();
            // Dump writes diagnostic text, and any failure there is ignored so it cannot stop the
            // fit.
            try
            {
                Dump(armor.name, sv, svD, z, core, warped, avRaw, near, unit);
            }
            catch (Exception) { }
            Plugin.Log.LogInfo("Neck fit: " + armor.name + (body ? " (neck lowered under this coat)" : "") + ": armor vertices inside the neck at rest " + exposed
                + (body ? ", with the neck lowered " + exposedL : "")
                + "; " + detached.Count + " parts inside the neck hidden ("
                + hiddenVerts + " vertices, " + dropped + " triangles); neck and its base drawn back at " + warped.Count
                + " vertices to fit the collar; " + pushed + " collar vertices moved out (most " + (worst * 100f).ToString("0.0")
                + " cm); " + pushedL + " turn with the neck.");
            // The map holds only draw-back positions, not the lowered pose.
            return warped;
        }

        /// <summary>
        /// Total weight a vertex gives to one bone, 0 if it does not use it.
        /// </summary>
        static float ShareOf(BoneWeight w, int bone)
        {
            float s = 0;
            if (w.boneIndex0 == bone) s += w.weight0;
            if (w.boneIndex1 == bone) s += w.weight1;
            if (w.boneIndex2 == bone) s += w.weight2;
            if (w.boneIndex3 == bone) s += w.weight3;
            return s;
        }

        /// <summary>
        /// Writes a text file per armour under the BepInEx root. Each S line holds a zone skin
        /// vertex with its core flag and its rest, lowered and drawn-back positions. Each A line
        /// holds a nearby collar vertex in neck-aligned space after pushing.
        /// </summary>
        static void Dump(string name, Vector3[] sv, Vector3[] svD, bool[] z, bool[] core, Dictionary<int, Vector3> prof,
            Vector3[] p, List<int> near, float unit)
        {
            string dir = Path.Combine(Paths.BepInExRootPath, "ArmorSet_debug");
            Directory.CreateDirectory(dir);
            var sb = new StringBuilder(); var C = CultureInfo.InvariantCulture;
            sb.AppendLine("unit " + unit.ToString(C));
            for (int i = 0; i < sv.Length; i++)
            {
                if (!z[i]) continue;
                Vector3 v = sv[i];
                Vector3 vd = svD[i];
                Vector3 vw;
                vw = prof.TryGetValue(i, out Vector3 w2) ? w2 : sv[i];
                sb.AppendLine(string.Format(C, "S {0} {1} {2} {3} {4} {5} {6} {7} {8} {9} {10}",
                    i, core[i] ? 1 : 0, v.x, v.y, v.z, vd.x, vd.y, vd.z, vw.x, vw.y, vw.z));
            }
            foreach (int v in near)
                sb.AppendLine(string.Format(C, "A {0} {1} {2} {3}", v, p[v].x, p[v].y, p[v].z));
            File.WriteAllText(Path.Combine(dir, "neckfit_" + name + ".txt"), sb.ToString());
        }

        private static void Add(Dictionary<int, float> acc, int bone, float w)
        {
            // Zero and negative shares are skipped, so they never add a bone.
            if (w <= 0f) return;
            acc.TryGetValue(bone, out float e); acc[bone] = e + w;
        }

        private static void AddS(Dictionary<int, float> acc, int[] map, int sHead, int sJaw, int aNeck, int sBone, float w)
        {
            // Skin bone indices outside the map are dropped.
            if (w <= 0f || sBone < 0 || sBone >= map.Length) return;
            if (sBone == sHead || sBone == sJaw) { Add(acc, aNeck, w); return; }
            if (map[sBone] < 0) return;
            Add(acc, map[sBone], w);
        }

        private static int Root(int[] parent, int i)
        {
            // Path halving: each step points a node at its grandparent, shortening later searches.
            while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; }
            return i;
        }
        private static void Union(int[] parent, int a, int b)
        {
            int ra = Root(parent, a), rb = Root(parent, b);
            // The second root is attached under the first.
            if (ra != rb) parent[rb] = ra;
        }

        /// <summary>
        /// Keeps the four largest bone weights and scales them to sum to 1. Example: 0.5, 0.3, 0.2,
        /// 0.1, 0.05 keeps the first four, sum 1.1, giving 0.455, 0.273, 0.182, 0.091. Fallback is
        /// returned when nothing positive was added.
        /// </summary>
        internal static BoneWeight Top4(Dictionary<int, float> acc, BoneWeight fallback)
        {
            var bi = new int[4];
            var w = new float[4];
            foreach (var kv in acc)
            {
                int i = kv.Key;
                float v = kv.Value;
                // Insertion into the sorted four: a larger value takes the slot and carries the
                // displaced value on down.
                for (int k = 0; k < 4; k++)
                    if (v > w[k])
                    {
                        float tw = w[k]; int ti = bi[k];
                        w[k] = v; bi[k] = i; v = tw; i = ti;
                    }
            }
            float s = w[0] + w[1] + w[2] + w[3];
            if (s <= 1e-6f) return fallback;
            return new BoneWeight
            {
                boneIndex0 = bi[0], weight0 = w[0] / s, boneIndex1 = bi[1], weight1 = w[1] / s,
                boneIndex2 = bi[2], weight2 = w[2] / s, boneIndex3 = bi[3], weight3 = w[3] / s
            };
        }

        // The closest point on a triangle, and its corner weights.
        internal static Vector3 Closest(Vector3 p, Vector3 a, Vector3 b, Vector3 c, out Vector3 bary)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            // Both edge projections from a are non-positive, so a is the closest point.
            if (d1 <= 0f && d2 <= 0f) { bary = new Vector3(1, 0, 0); return a; }
            Vector3 bp = p - b;
            float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            // The point lies past b along ab and not further along ac, so b is closest.
            if (d3 >= 0f && d4 <= d3) { bary = new Vector3(0, 1, 0); return b; }
            float vc = d1 * d4 - d3 * d2;
            // The point projects onto edge ab; t is its fraction from a to b.
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) { float t = d1 / (d1 - d3); bary = new Vector3(1 - t, t, 0); return a + ab * t; }
            Vector3 cp = p - c;
            float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) { bary = new Vector3(0, 0, 1); return c; }
            float vb = d5 * d2 - d1 * d6;
            // The point projects onto edge ac; t is its fraction from a to c.
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) { float t = d2 / (d2 - d6); bary = new Vector3(1 - t, 0, t); return a + ac * t; }
            float va = d3 * d6 - d5 * d4;
            // The point projects onto edge bc; t is its fraction from b to c.
            if (va <= 0f && (d4 - d3) >= 0f && (d5 - d6) >= 0f)
            { float t = (d4 - d3) / ((d4 - d3) + (d5 - d6)); bary = new Vector3(0, 1 - t, t); return b + (c - b) * t; }
            // Otherwise the point projects inside the face, and the three area terms give the
            // corner weights.
            float den = 1f / (va + vb + vc);
            float v = vb * den, w = vc * den;
            bary = new Vector3(1 - v - w, v, w);
            return a + ab * v + ac * w;
        }

    }
}
