/*
 * Works out, once per body profile, which upper-body skin vertices an armor mesh hides. It does
 * this by casting short rays from each skin vertex through spatial hash grids of armor and skin
 * triangles. Compute first calls PushOut, which moves armor vertices near the neck out onto the
 * body and writes them back to the mesh. It then builds the grids and the coverage mask. For some
 * armor it also runs a collar-rim pass and a neck-base pass that add per-vertex tuck offsets and
 * show some skin again. Results live in three static dictionaries, read through TuckFor,
 * UnderlayPoke and ForProfile and copied in or out by Export and Import.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // Per body profile: which vertices of the vanilla body lie under an armor mesh, and how
    // the armor's neck opening is fitted to the body.
    internal static class SkinCover
    {
        /// <summary>
        /// Per profile id, one flag per skin vertex, true when the vertex lies under the armor.
        /// Compute stores it last and returns early for any id already present, so an entry here,
        /// whether computed or imported, stops later recomputation.
        /// </summary>
        private static readonly Dictionary<int, bool[]> ByProfile =
            new Dictionary<int, bool[]>();
        // Per skin vertex, the offset that tucks it under the armor.
        private static readonly Dictionary<int, Vector3[]> TuckByProfile =
            new Dictionary<int, Vector3[]>();
        // Per armor (mesh name): the skin vertices whose underlay would stand outside the armor.
        private static readonly Dictionary<string, bool[]> PokeByArmor =
            new Dictionary<string, bool[]>();

        /// <summary>
        /// Returns the stored array itself, or null when the profile has no tuck entry. Tuck arrays
        /// are only written for armor whose name passes the rim or neck-base checks in Compute.
        /// </summary>
        internal static Vector3[] TuckFor(int id)
        {
            Vector3[] t;
            return TuckByProfile.TryGetValue(id, out t) ? t : null;
        }

        /// <summary>
        /// Matches by substring over the stored mesh names. If several keys contain coat,
        /// dictionary enumeration order decides which array comes back. A null coat makes
        /// string.Contains throw.
        /// </summary>
        internal static bool[] UnderlayPoke(string coat)
        {
            foreach (var kv in PokeByArmor)
                if (kv.Key.Contains(coat)) return kv.Value;
            return null;
        }

        /// <summary>
        /// Null when no mask was computed or imported for the id; the array is the stored one, not
        /// a copy.
        /// </summary>
        internal static bool[] ForProfile(int id)
        {
            bool[] m;
            return ByProfile.TryGetValue(id, out m) ? m : null;
        }

        /// <summary>
        /// Missing entries come back as null, because TryGetValue sets its out argument to the
        /// default. A null armorName is replaced before lookup because Dictionary keys cannot be
        /// null.
        /// </summary>
        internal static void Export(int id, string armorName,
                                    out bool[] by, out Vector3[] tuck, out bool[] poke)
        {
            ByProfile.TryGetValue(id, out by);
            TuckByProfile.TryGetValue(id, out tuck);
            PokeByArmor.TryGetValue(armorName ?? "", out poke);
        }

        /// <summary>
        /// Null arguments leave any existing entry untouched, and non-null ones overwrite it by
        /// reference. Importing a mask for an id means Compute will skip that id. The poke array is
        /// kept only when a mesh name is given to key it.
        /// </summary>
        internal static void Import(int id, string armorName,
                                    bool[] by, Vector3[] tuck, bool[] poke)
        {
            if (by != null) ByProfile[id] = by;
            if (tuck != null) TuckByProfile[id] = tuck;
            if (poke != null && armorName != null) PokeByArmor[armorName] = poke;
        }

        /// <summary>
        /// Packs three cell coordinates into one key of 20 bits each, after shifting each by 4096
        /// so negative cells become non-negative. For example, Cell(-1, 0, 2) stores 4095, 4096 and
        /// 4098. Keys stay distinct only while every coordinate is at least -4096 and small enough
        /// to fit its 20-bit field.
        /// </summary>
        private static long Cell(int x, int y, int z)
        {
            return ((long)(x + 4096) << 40) | ((long)(y + 4096) << 20) | (long)(z + 4096);
        }

        /// <summary>
        /// Preconditions: skin and armor bindposes must cover their Neck bones, the skin must have
        /// a Hips bone, and skin normals must match its vertex count. Otherwise the method returns
        /// with nothing stored, so the same profile can be tried again later.
        /// </summary>
        internal static void Compute(int profileId,
                                     Mesh armor, Transform[] aBones,
                                     Mesh skin, Transform[] sBones)
        {
            // Profile ids of zero or below are never computed.
            if (profileId <= 0 || ByProfile.ContainsKey(profileId)) return;
            Matrix4x4[] sPose = skin.bindposes;
            Matrix4x4[] aPose = armor.bindposes;
            int sNeck = Find(sBones, "Neck"), sHips = Find(sBones, "Hips");
            int aNeck = Find(aBones, "Neck");
            if (sNeck < 0 || sHips < 0 || aNeck < 0) return;
            if (sNeck >= sPose.Length || sHips >= sPose.Length || aNeck >= aPose.Length) return;

            // A bindpose maps mesh space into bone space. So the armor's Neck bindpose takes an
            // armor point into neck-local space, and the inverse of the skin's Neck bindpose
            // brings it out into skin mesh space. The two meshes are aligned at the neck joint.
            Matrix4x4 a2s = sPose[sNeck].inverse * aPose[aNeck];
            // The inverse bindpose applied to the origin gives the joint's position in skin mesh
            // space. The same is done for the hips below.
            Vector3 neckP = sPose[sNeck].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 hipsP = sPose[sHips].inverse.MultiplyPoint3x4(Vector3.zero);
            // Distances below are scaled to the body's Hips-to-Neck length.
            float unit = Vector3.Distance(neckP, hipsP) / 0.698f;
            Vector3 up = (neckP - hipsP).normalized;
            Vector3[] s0 = skin.vertices;
            Vector3[] sNorm = skin.normals;
            // Without a normal per vertex the ray directions below cannot be formed, so the whole
            // computation stops before anything is stored.
            if (sNorm == null || sNorm.Length != s0.Length) return;
            Vector3[] a0 = armor.vertices;
            int[] tris = armor.triangles;
            // Every armor vertex in the skin's bind space.
            Vector3[] av = new Vector3[a0.Length];
            // These skin-space copies feed every ray test. PushOut updates them in place for the
            // vertices it moves, so the grids below see the pushed armor.
            for (int i = 0; i < a0.Length; i++) av[i] = a2s.MultiplyPoint3x4(a0[i]);

            int[] sTris = skin.triangles;
            BoneWeight[] sW = skin.boneWeights;

            int pushed = 0;
            // PushOut receives a0 as its armor-space array and av as its skin-space array, plus
            // the inverse matrix to map back. An exception inside it is only logged, and Compute
            // carries on with whatever it had already moved.
            try { pushed = PushOut(armor, a0, av, tris, a2s.inverse,
                                   s0, sNorm, sTris, sW, sBones, hipsP, neckP, up, unit); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Skin cover: push: " + e.GetType().Name + ": " + e.Message); }

            // 5 cm cells over the armor's (bone-transformed) triangles and over the upper skin triangles.
            float cell = 0.05f * unit;
            // Cell coordinates are the floor of position times inv. With unit 1, x = 0.12 falls in
            // cell 2.
            float inv = 1f / cell;
            var grid = new Dictionary<long, List<int>>();      // cell -> first index into tris
            var sGrid = new Dictionary<long, List<int>>();     // cell -> first index into sTris
            // A skin triangle is kept only if its first vertex is at least 0.2 * unit above the
            // hips along up. Only that vertex is checked, so a triangle straddling the cut can
            // still be included or left out.
            for (int t = 0; t + 2 < sTris.Length; t += 3)
            {
                var P = s0[sTris[t]]; var Q = s0[sTris[t + 1]]; var R = s0[sTris[t + 2]];
                if (Vector3.Dot(P - hipsP, up) < 0.2f * unit)
                    continue;
                Vector3 lo = Vector3.Min(P, Vector3.Min(Q, R)), hi = Vector3.Max(P, Vector3.Max(Q, R));
                int x0 = Mathf.FloorToInt(lo.x * inv), x1 = Mathf.FloorToInt(hi.x * inv);
                int y0 = Mathf.FloorToInt(lo.y * inv), y1 = Mathf.FloorToInt(hi.y * inv);
                int z0 = Mathf.FloorToInt(lo.z * inv), z1 = Mathf.FloorToInt(hi.z * inv);
                // A triangle whose bounding box spans more than 512 cells, for example 9 x 8 x 8,
                // is left out of the grid and can never block a ray.
                if ((x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1) > 512) continue;
                for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++) for (int z = z0; z <= z1; z++)
                {
                    var c = Cell(x, y, z); List<int> l;
                    if (!sGrid.TryGetValue(c, out l)) { l = new List<int>(); sGrid[c] = l; }
                    l.Add(t);
                }
            }
            float tube = 0.2f * unit;
            // Armor triangles are dropped only when all three corners lie below the tube height,
            // so a triangle reaching above it is kept whole.
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                Vector3 A = av[tris[t]], B = av[tris[t + 1]], C = av[tris[t + 2]];
                if (Vector3.Dot(A - hipsP, up) < tube && Vector3.Dot(B - hipsP, up) < tube
                    && Vector3.Dot(C - hipsP, up) < tube)
                    continue;
                Vector3 lo = Vector3.Min(A, Vector3.Min(B, C)), hi = Vector3.Max(A, Vector3.Max(B, C));
                int x0 = Mathf.FloorToInt(lo.x * inv), x1 = Mathf.FloorToInt(hi.x * inv);
                int y0 = Mathf.FloorToInt(lo.y * inv), y1 = Mathf.FloorToInt(hi.y * inv);
                int z0 = Mathf.FloorToInt(lo.z * inv), z1 = Mathf.FloorToInt(hi.z * inv);
                if ((x1 - x0 + 1) * (y1 - y0 + 1) * (z1 - z0 + 1) > 512) continue;
                for (int x = x0; x <= x1; x++) for (int y = y0; y <= y1; y++) for (int z = z0; z <= z1; z++)
                {
                    var c = Cell(x, y, z); List<int> l;
                    if (!grid.TryGetValue(c, out l)) { l = new List<int>(); grid[c] = l; }
                    l.Add(t);
                }
            }

            // Per upper-body skin vertex: it is covered unless a ray leaving it in at least one of
            // the tried directions reaches open space without crossing armor or other skin.
            var mask = new bool[s0.Length];
            // Rays are cast at most 0.45 * unit long. behind lifts the start just off the skin, so
            // the ray does not immediately hit triangles touching the vertex.
            float stepLocal = 0.45f * unit;
            float behind = 0.003f * unit;
            int masked = 0, shoulderCount = 0;
            var seen = new HashSet<int>();
            for (int v = 0; v < s0.Length; v++)
            {
                // Vertices below this height are not considered and stay uncovered in the mask.
                // shoulderCount counts only those that pass.
                if (Vector3.Dot(s0[v] - hipsP, up) < tube + 0.05f * unit) continue;
                shoulderCount++;
                BoneWeight w = sW[v];
                int b0 = w.boneIndex0;
                // Only the strongest bone slot, index 0, is read here. An out-of-range or missing
                // bone gives an empty name that matches none of the tests.
                string nm = b0 >= 0 && b0 < sBones.Length && sBones[b0] != null ? sBones[b0].name : "";
                // Skin carried mostly by an arm bone counts as covered.
                if (nm.EndsWith("Arm") && w.weight0 >= 0.5f) { mask[v] = true; masked++; continue; }
                Vector3 nrm = sNorm[v].normalized;
                bool free = false;
                // Vertices more than 0.09 * unit below the neck joint get only the straight normal
                // ray. So do those away from the neck by more than 0.07 * unit radially, unless
                // their main bone is Neck, Head or Jaw.
                int tries = Vector3.Dot(s0[v] - neckP, up) < -0.09f * unit ? 1 : 4;
                Vector3 rel = s0[v] - neckP;
                float radial = (rel - up * Vector3.Dot(rel, up)).magnitude;
                if (nm != "Neck" && nm != "Head" && nm != "Jaw" && radial > 0.07f * unit) tries = 1;
                for (int m = 0; m < tries && !free; m++)
                {
                    // The four tries are: along the normal, halfway between normal and up, mostly
                    // up with a little normal, and straight up.
                    Vector3 dir = m == 0 ? nrm : m == 1 ? (nrm + up).normalized
                                : m == 2 ? (nrm * 0.45f + up).normalized : up;
                    // When the normal points down more than 60 degrees from up (dot below -0.5),
                    // only the normal ray is tried.
                    if (m > 0 && Vector3.Dot(nrm, up) < -0.5f) break;
                    Vector3 from = s0[v] + nrm * behind;
                    // A triangle is registered in every cell its box touches, so the seen set
                    // keeps each triangle tested once per direction.
                    seen.Clear();
                    bool hit = false;
                    // Samples the ray in half-cell steps, each one only selecting a cell of
                    // candidates. Ray then tests the triangle over the whole length. With unit 1
                    // that is steps of 0.025 out to 0.45, about nineteen samples.
                    for (float q = 0; q <= stepLocal && !hit; q += cell * 0.5f)
                    {
                        Vector3 p = from + dir * q;
                        var key = Cell(Mathf.FloorToInt(p.x * inv), Mathf.FloorToInt(p.y * inv), Mathf.FloorToInt(p.z * inv));
                        List<int> bucket;
                        if (grid.TryGetValue(key, out bucket)) for (int i = 0; i < bucket.Count && !hit; i++)
                        {
                            int t = bucket[i]; if (!seen.Add(t)) continue;
                            hit = Ray(from, dir, stepLocal, av[tris[t]], av[tris[t + 1]], av[tris[t + 2]]);
                        }
                        if (!hit && sGrid.TryGetValue(key, out bucket)) for (int i = 0; i < bucket.Count && !hit; i++)
                        {
                            // The vertex's own surface is not its occluder.
                            int t = bucket[i];
                            if (sTris[t] == v || sTris[t + 1] == v || sTris[t + 2] == v) continue;
                            // Skin triangles are recorded as -1 - t, so skin index 0 becomes -1
                            // and cannot collide with an armor index, which is never negative.
                            if (!seen.Add(-1 - t)) continue;   // negative ids: not armor triangles
                            hit = Ray(from, dir, stepLocal, s0[sTris[t]], s0[sTris[t + 1]], s0[sTris[t + 2]]);
                        }
                    }
                    // One clear direction is enough to leave the vertex uncovered. Only when every
                    // tried direction is blocked does it get masked.
                    if (!hit) free = true;
                }
                if (!free)
                {
                    mask[v] = true;
                    masked++;
                }
            }

            // Collar rim: the armor's height around the neck, in 24 angular columns.
            try
            {
                // The rim pass runs only for these armor names. Two of them can be switched off
                // through Dev.Get settings that default to 1.
                if (armor.name.Contains("Glodvard") || armor.name.Contains("Thokufari")
                    || (armor.name.Contains("FellwalkerChest") && Dev.Get("fw.rim", 1f) > 0f)
                    || (armor.name.Contains("VellfariChest") && Dev.Get("vf.rim", 1f) > 0f))
                {
                    // For each column, the highest armor height above the neck joint found there.
                    // Negative infinity marks a column with no armor vertex in the window.
                    var colR = new float[24];
                    for (int i = 0; i < 24; i++) colR[i] = float.NegativeInfinity;
                    // e1 and e2 form an orthonormal basis across up. If up is nearly parallel to
                    // forward, the right axis is used instead so the cross product is not near
                    // zero.
                    Vector3 e1 = Vector3.Cross(up, Vector3.forward);
                    if (e1.sqrMagnitude < 1e-4f) e1 = Vector3.Cross(up, Vector3.right);
                    e1.Normalize();
                    Vector3 e2 = Vector3.Cross(up, e1);
                    // Shifts atan2 from -pi..pi into 0..2pi and splits it into 24 columns of 15
                    // degrees each. An offset along +e1 has angle 0, shifted to pi, which gives
                    // column 12. An angle of exactly 2pi would give 24, and the modulo folds that
                    // to 0.
                    System.Func<Vector3, int> columnOf = off =>
                        (Mathf.FloorToInt((Mathf.Atan2(Vector3.Dot(off, e2), Vector3.Dot(off, e1)) + Mathf.PI)
                                          / (2f * Mathf.PI) * 24f) % 24 + 24) % 24;
                    for (int v = 0; v < a0.Length; v++)
                    {
                        Vector3 d = av[v] - neckP; float y = Vector3.Dot(d, up);
                        Vector3 rr = d - up * y; float rad = rr.magnitude;
                        // With unit 1, only armor within 3 to 14 cm of the neck axis and from 10
                        // cm below to 16 cm above the joint counts toward the rim.
                        if (rad < 0.03f * unit || rad > 0.14f * unit) continue;
                        if (y < -0.10f * unit || y > 0.16f * unit) continue;
                        int i = columnOf(rr);
                        if (y > colR[i]) colR[i] = y;
                    }
                    // Each column takes the highest of itself and its two neighbours.
                    var colMax = new float[24];
                    float colMin = float.PositiveInfinity, colMx = float.NegativeInfinity;
                    for (int i = 0; i < 24; i++)
                    {
                        // Neighbours wrap around, so column 0 is compared with columns 23 and 1.
                        // Negative infinity survives only when all three columns are empty.
                        colMax[i] = Mathf.Max(colR[i], Mathf.Max(colR[(i + 1) % 24], colR[(i + 24 - 1) % 24]));
                        if (!float.IsNegativeInfinity(colMax[i]))
                        {
                            colMin = Mathf.Min(colMin, colMax[i]);
                            colMx = Mathf.Max(colMx, colMax[i]);
                        }
                    }
                    // If no column has any armor, the rest of the rim pass is skipped and no tuck
                    // or poke arrays are stored.
                    if (!float.IsPositiveInfinity(colMin))
                    {
                        // Columns still empty after widening take the lowest rim height found.
                        for (int i = 0; i < 24; i++)
                            if (float.IsNegativeInfinity(colMax[i])) colMax[i] = colMin;
                        // Per column, the smallest radius of the armor just below its rim.
                        var colVReach = new float[24];
                        for (int i = 0; i < 24; i++) colVReach[i] = float.PositiveInfinity;
                        for (int v = 0; v < av.Length; v++)
                        {
                            Vector3 d = av[v] - neckP; float y = Vector3.Dot(d, up);
                            Vector3 rr = d - up * y; float rad = rr.magnitude;
                            if (rad < 0.03f * unit || rad > 0.14f * unit) continue;
                            int i = columnOf(rr);
                            // Only armor vertices from 2.5 cm below up to 0.1 cm above the
                            // column's own unwidened rim height count toward its reach. Columns
                            // with no rim are skipped.
                            if (float.IsNegativeInfinity(colR[i]) || y > colR[i] + 0.001f * unit
                                || y < colR[i] - 0.025f * unit) continue;
                            if (rad < colVReach[i]) colVReach[i] = rad;
                        }
                        bool gdv = armor.name.Contains("Glodvard");
                        // Median of the columns that have a measurement, before the gap fill below.
                        float vfDefault = 0.09f * unit;
                        { var cols = new List<float>();
                          for (int i = 0; i < 24; i++) if (!float.IsPositiveInfinity(colVReach[i])) cols.Add(colVReach[i]);
                          // The sort is ascending, so an even count picks the upper middle. For
                          // four values, index 2 is used.
                          if (cols.Count > 0) { cols.Sort(); vfDefault = cols[cols.Count / 2]; } }
                        for (int i = 0; i < 24; i++)
                            if (float.IsPositiveInfinity(colVReach[i])) colVReach[i] = vfDefault;
                        var seen2 = new HashSet<int>();
                        // Returns the distance to the nearest armor triangle along the ray within
                        // max, or -1. Sampling runs one cell past max and clamps at max so the end
                        // cell is visited. It shares seen2, so calls must not overlap.
                        System.Func<Vector3, Vector3, float, float> hits = (o, d, max) =>
                        {
                            float found = -1f;
                            seen2.Clear();
                            for (float q = 0f; q <= max + cell; q += cell * 0.5f)
                            {
                                Vector3 p = o + d * Mathf.Min(q, max);
                                var key = Cell(Mathf.FloorToInt(p.x * inv), Mathf.FloorToInt(p.y * inv),
                                               Mathf.FloorToInt(p.z * inv));
                                List<int> bucket;
                                if (!grid.TryGetValue(key, out bucket)) continue;
                                for (int i = 0; i < bucket.Count; i++)
                                {
                                    int t = bucket[i];
                                    if (!seen2.Add(t)) continue;
                                    float th = RayT(o, d, max, av[tris[t]], av[tris[t + 1]], av[tris[t + 2]]);
                                    if (th >= 0f && (found < 0f || th < found)) found = th;
                                }
                            }
                            return found;
                        };
                        // A zero vector means no tuck for that vertex.
                        var seal = new Vector3[s0.Length];
                        var poke = new bool[s0.Length];
                        int below = 0, outside = 0, tucked = 0, underlay = 0;
                        float inward = 0.02f * unit;
                        for (int v = 0; v < s0.Length; v++)
                        {
                            if (Vector3.Dot(s0[v] - hipsP, up) < tube + 0.05f * unit) continue;
                            BoneWeight wt = sW[v];
                            float neckW = 0f;
                            bool skip = false;
                            // Walks all four bone influences. neckW adds up the Neck weight. Any
                            // Head, Jaw, Hand or ForeArm influence above 0.25 skips the vertex
                            // entirely: no hiding, no tuck, no poke.
                            for (int q = 0; q < 4; q++)
                            {
                                int b = q == 0 ? wt.boneIndex0 : q == 1 ? wt.boneIndex1
                                      : q == 2 ? wt.boneIndex2 : wt.boneIndex3;
                                float wgt = q == 0 ? wt.weight0 : q == 1 ? wt.weight1
                                          : q == 2 ? wt.weight2 : wt.weight3;
                                string nm = b >= 0 && b < sBones.Length && sBones[b] != null ? sBones[b].name : "";
                                if (nm == "Neck") neckW += wgt;
                                if ((nm == "Head" || nm == "Jaw") && wgt > 0.25f) skip = true;
                                if ((nm.Contains("Hand") || nm.Contains("ForeArm")) && wgt > 0.25f) skip = true;
                            }
                            if (skip) continue;
                            Vector3 nrm = sNorm[v].normalized;
                            Vector3 rel = s0[v] - neckP;
                            float y = Vector3.Dot(rel, up);
                            Vector3 radial = rel - up * y;
                            // The vertex is under the collar when it sits more than 0.8 cm below
                            // the widened rim height of its column.
                            bool under = y < colMax[columnOf(radial)] - 0.008f * unit;
                            // The underlay: a point just inside the skin that has armor behind it but open space in front.
                            Vector3 inner = s0[v] - nrm * inward;
                            // The poke test starts 2 cm inside the skin. It needs no armor along
                            // the outward normal within the ray length, but armor within 4 cm
                            // inward. It runs for every vertex that passes the filters, whether or
                            // not it is under the rim.
                            if (hits(inner + nrm * behind, nrm, stepLocal) < 0f
                                && hits(inner - nrm * behind, -nrm, 0.04f * unit) >= 0f)
                            {
                                poke[v] = true;
                                underlay++;
                            }
                            if (!under) continue;
                            // Distance to armor found inward within 4.5 cm, or -1. It decides both
                            // hiding and the tuck depth below.
                            float th0 = hits(s0[v] - nrm * behind, -nrm, 0.045f * unit);
                            bool hide = false;
                            // Below the rim, vertices with less than half their weight on Neck are
                            // always hidden. Neck-weighted ones are hidden only when armor lies
                            // just inside them. The below and outside counters count only vertices
                            // the mask did not already hide.
                            if (neckW < 0.5f)
                            {
                                hide = true;
                                if (!mask[v]) below++;
                            }
                            else if (th0 >= 0f)
                            {
                                hide = true;
                                if (!mask[v]) outside++;
                            }
                            if (!hide) continue;
                            if (!mask[v]) { mask[v] = true; masked++; }
                            if (gdv)
                            {
                                float rad = radial.magnitude;
                                // Tucks radially toward the neck axis, to 1.2 cm inside the
                                // column's reach but never closer than 2 cm. With unit 1, a reach
                                // of 0.09 gives 0.078, so a vertex at radius 0.10 moves 0.022
                                // inward.
                                float reach = Mathf.Max(0.02f * unit, colVReach[columnOf(radial)] - 0.012f * unit);
                                if (rad > reach && rad > 1e-6f)
                                {
                                    seal[v] = -radial / rad * (rad - reach);
                                    tucked++;
                                }
                            }
                            else if (th0 >= 0f)
                            {
                                // Otherwise it sinks past the armor found inward by an extra 0.5
                                // cm. A hit at 0.01 gives an offset of length 0.015.
                                seal[v] = -nrm * (th0 + 0.005f * unit);
                                tucked++;
                            }
                            else if (hits(s0[v] + nrm * behind, nrm, 0.02f * unit) < 0f)
                            {
                                seal[v] = -nrm * (0.015f * unit);
                                tucked++;
                            }
                        }
                        TuckByProfile[profileId] = seal;
                        // Keyed by the full mesh name, which UnderlayPoke later finds by
                        // substring.
                        PokeByArmor[armor.name] = poke;
                        Plugin.Log.LogInfo("Skin cover: " + armor.name + ": collar rim "
                            + (colMin / unit * 100f).ToString("0.0") + " to "
                            + (colMx / unit * 100f).ToString("0.0")
                            + " cm over the neck joint; below it " + below.ToString() + " more skin vertices (not the neck's own) and "
                            + outside.ToString() + " standing outside the armor are not drawn, " + tucked.ToString()
                            + " tucked under the armor; the underlay would stand outside the armor at " + underlay.ToString() + " vertices.");
                    }
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Skin cover: rim: " + e.GetType().Name + ": " + e.Message); }

            // Neck base: skin close around the neck is drawn again and tucked under the armor.
            try
            {
                // Each matching armor gets a ring radius from Dev.Get, with the given default. Any
                // other armor gets 0 and skips this pass.
                float nr = armor.name.Contains("Vellfari") ? Dev.Get("neckring.vellfari", 0.17f)
                           : armor.name.Contains("Glodvard") ? Dev.Get("neckring.glodvard", 0.13f)
                           : 0f;
                if (nr > 0f)
                {
                    nr *= unit;
                    var seen3 = new HashSet<int>();
                    // Works the same way as hits in the rim pass, with its own seen set.
                    System.Func<Vector3, Vector3, float, float> shits = (o, d, max) =>
                    {
                        float found = -1f;
                        seen3.Clear();
                        for (float q = 0f; q <= max + cell; q += cell * 0.5f)
                        {
                            Vector3 p = o + d * Mathf.Min(q, max);
                            var key = Cell(Mathf.FloorToInt(p.x * inv), Mathf.FloorToInt(p.y * inv),
                                           Mathf.FloorToInt(p.z * inv));
                            List<int> bucket;
                            if (!grid.TryGetValue(key, out bucket)) continue;
                            for (int i = 0; i < bucket.Count; i++)
                            {
                                int t = bucket[i];
                                if (!seen3.Add(t)) continue;
                                float th = RayT(o, d, max, av[tris[t]], av[tris[t + 1]], av[tris[t + 2]]);
                                if (th >= 0f && (found < 0f || th < found)) found = th;
                            }
                        }
                        return found;
                    };
                    Vector3[] seal;
                    // Tucks from the rim pass are kept when the array matches the skin. Vertices
                    // inside this pass's region are then overwritten below, even with zero.
                    if (!TuckByProfile.TryGetValue(profileId, out seal) || seal == null
                        || seal.Length != s0.Length)
                        seal = new Vector3[s0.Length];
                    int ring = 0, nbase = 0;
                    float ws = 0.01f * unit;
                    bool low = armor.name.Contains("Glodvard") && Dev.Get("neckring.lowfront", 1f) > 0f;
                    Vector3 frontDir = Vector3.zero;
                    // frontDir is the horizontal direction from the neck joint to the Head joint.
                    // It stays zero, turning off the front region, when there is no Head bone or
                    // the offset is under 1 cm.
                    int headIdx = System.Array.FindIndex(sBones, b => b != null && b.name == "Head");
                    if (low && headIdx >= 0 && headIdx < sPose.Length)
                    {
                        Vector3 head = sPose[headIdx].inverse.MultiplyPoint3x4(Vector3.zero) - neckP;
                        head -= up * Vector3.Dot(head, up);
                        if (head.magnitude > 0.01f * unit) frontDir = head.normalized;
                    }
                    for (int v = 0; v < s0.Length; v++)
                    {
                        Vector3 rel = s0[v] - neckP;
                        float y = Vector3.Dot(rel, up);
                        float rad = (rel - up * y).magnitude;
                        // With unit 1, candidates lie within the ring radius plus 6 cm of the neck
                        // axis and no lower than 14 cm below the joint, or 16 cm in the low case.
                        if (rad > nr + 0.06f * unit) continue;
                        if (y < (low ? -0.16f : -0.14f) * unit) continue;
                        BoneWeight wt = sW[v];
                        bool head = false; float sh = 0f;
                        // head flags any strong Head, Jaw, Hand or ForeArm influence. sh adds up
                        // the weights on shoulder and upper-arm bones.
                        for (int q = 0; q < 4; q++)
                        {
                            int b = q == 0 ? wt.boneIndex0 : q == 1 ? wt.boneIndex1
                                  : q == 2 ? wt.boneIndex2 : wt.boneIndex3;
                            float wgt = q == 0 ? wt.weight0 : q == 1 ? wt.weight1
                                      : q == 2 ? wt.weight2 : wt.weight3;
                            string nm = b >= 0 && b < sBones.Length && sBones[b] != null ? sBones[b].name : "";
                            if ((nm == "Head" || nm == "Jaw" || nm.Contains("Hand")
                                 || nm.Contains("ForeArm")) && wgt > 0.25f) head = true;
                            if (nm.Contains("Shoulder") || nm == "LeftArm" || nm == "RightArm") sh += wgt;
                        }
                        // Defaults differ by armor. For other names the threshold is 9, so
                        // shoulder weight decides only when a setting lowers it.
                        bool shoulder = sh > Dev.Get("neckring.shw",
                            armor.name.Contains("Glodvard") ? 0.3f : 9f);
                        float shdeep = Dev.Get("neckring.shdeep",
                            armor.name.Contains("Glodvard") ? 0.008f : 0.05f) * unit;
                        // A shoulder depth of zero or less, set through Dev.Get, leaves shoulder
                        // vertices alone instead of tucking them.
                        if (shoulder && shdeep <= 0f) head = true;
                        if (head) continue;
                        Vector3 n = sNorm[v].normalized;
                        Vector3 d = Vector3.zero;
                        // If armor lies within 4.5 cm inward, the vertex goes 1 cm past it.
                        // Otherwise, if armor lies within 1 cm outward at distance wth, the vertex
                        // sinks by ws - wth so it ends 1 cm under the armor. For example, wth
                        // 0.004 gives 0.006.
                        float th = shits(s0[v] - n * behind, -n, 0.045f * unit);
                        if (th >= 0f) d = -n * (th + ws);
                        else
                        {
                            float wth = shits(s0[v] + n * behind, n, ws);
                            if (wth >= 0f) d = -n * (ws - wth);
                        }
                        if (shoulder) d += -n * shdeep;
                        if (d.sqrMagnitude > 0f)
                        {
                            seal[v] = d;
                            nbase++;
                        }
                        else seal[v] = Vector3.zero;
                        // inFront is a box ahead of the neck. It reaches more than 7 cm along
                        // frontDir, within 7 cm to either side, and within 3 cm beyond the ring
                        // radius.
                        bool inRing = rad <= nr && y >= -0.1f * unit;
                        bool inFront = low && frontDir != Vector3.zero && y >= -0.16f * unit
                            && rad <= nr + 0.03f * unit
                            && Vector3.Dot(rel, frontDir) > 0.07f * unit
                            && Mathf.Abs(Vector3.Dot(rel, Vector3.Cross(up, frontDir))) < 0.07f * unit;
                        // Only vertices currently masked are shown again, so masked never counts
                        // one vertex twice.
                        if ((inRing || inFront) && mask[v])
                        {
                            mask[v] = false;
                            masked--;
                            ring++;
                        }
                    }
                    TuckByProfile[profileId] = seal;
                    Plugin.Log.LogInfo("Skin cover: " + armor.name + ": the neck's base is the body's own skin again within " + (nr / unit * 100f).ToString("0")
                        + " cm of the neck (" + ring.ToString() + " skin vertices drawn again), " + nbase.ToString()
                        + " of them and of those beside them tucked 1 cm under the armor.");
                }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Skin cover: neck base: " + e.GetType().Name + ": " + e.Message); }

            // The mask is stored even when the push, rim or neck-base steps threw, so a partly
            // finished profile is never recomputed.
            ByProfile[profileId] = mask;
            Plugin.Log.LogInfo("Skin cover: " + armor.name + ": " + masked.ToString()
                + " of " + shoulderCount.ToString()
                + " upper-body skin vertices lie under the armor; " + pushed.ToString()
                + " armor vertices moved out to lie on the vanilla body.");
        }

        // Moves armor vertices around the neck opening out along the body's surface normal so
        // they lie at least a small depth outside the vanilla skin.
        private static int PushOut(Mesh armor, Vector3[] av, Vector3[] p, int[] at, Matrix4x4 s2a,
                                   Vector3[] sv, Vector3[] sn, int[] st, BoneWeight[] sw, Transform[] sBones,
                                   Vector3 hipsP, Vector3 neckP, Vector3 up, float unit)
        {
            // With unit 1: push to 0.8 cm outside the skin, search within 5 cm, work above 36 cm
            // over the hips and within 30 cm of the neck axis.
            var depth = 0.008f * unit;
            var tube = 0.05f * unit;
            var tuckMax = 0.36f * unit;
            var arm = 0.30f * unit;
            bool huldrChest = armor.name.Contains("HuldrChest");
            // Skin triangles of the upper body near the neck, not on head, jaw, hands or forearms.
            var band = new List<int>();
            // All three corners must pass: high enough above the hips, within arm of the neck
            // axis, and with a main bone that is not Head, Jaw, Hand or ForeArm. band holds flat
            // vertex index triples.
            for (int t = 0; t + 2 < st.Length; t += 3)
            {
                bool inBand = true;
                for (int q = 0; q < 3 && inBand; q++)
                {
                    Vector3 rel = sv[st[t + q]] - neckP;
                    float y = Vector3.Dot(sv[st[t + q]] - hipsP, up);
                    Vector3 off = rel - up * Vector3.Dot(rel, up);
                    int b0 = sw[st[t + q]].boneIndex0;
                    string nm = b0 >= 0 && b0 < sBones.Length && sBones[b0] != null ? sBones[b0].name : "";
                    inBand = y >= tuckMax && off.magnitude <= arm && nm != "Head" && nm != "Jaw" && !nm.Contains("Hand")
                        && !nm.Contains("ForeArm");
                }
                if (inBand) { band.Add(st[t]); band.Add(st[t + 1]); band.Add(st[t + 2]); }
            }
            // Without band triangles nothing moves and the mesh is left unchanged.
            if (band.Count == 0) return 0;
            // Vertices that share a position are kept together.
            int n = p.Length;
            // Positions are rounded to a 0.07 cm grid, so seam duplicates share a group and move
            // together. Two points just either side of a rounding boundary still land in different
            // groups.
            float weld = 0.0007f * unit;
            var key2g = new Dictionary<Vector3Int, int>();
            var group = new int[n];
            int ng = 0;
            for (int v = 0; v < n; v++)
            {
                var key = new Vector3Int(Mathf.RoundToInt(p[v].x / weld), Mathf.RoundToInt(p[v].y / weld),
                                         Mathf.RoundToInt(p[v].z / weld));
                int g;
                if (!key2g.TryGetValue(key, out g)) { g = ng++; key2g[key] = g; }
                group[v] = g;
            }
            var push = new float[ng];
            var normal = new Vector3[ng];
            var isBand = new bool[ng];
            var gDone = new bool[ng];
            // Each group is measured once, from its first vertex in index order.
            for (int v = 0; v < n; v++)
            {
                var g = group[v];
                if (gDone[g]) continue;
                gDone[g] = true;
                var pos = p[v];
                var rel = pos - neckP;
                if (Vector3.Dot(pos - hipsP, up) < tuckMax - tube) continue;
                if ((rel - up * Vector3.Dot(rel, up)).magnitude > arm + tube) continue;
                // Starting at tube squared means only skin closer than 5 cm can be picked.
                var bestD = tube * tube;
                Vector3 bestQ = Vector3.zero, bestNrm = Vector3.zero; bool found = false;
                for (int t = 0; t + 2 < band.Count; t += 3)
                {
                    Vector3 A = sv[band[t]], B = sv[band[t + 1]], C = sv[band[t + 2]];
                    // 0.0225 is 0.15 squared, so triangles whose centroid is more than 0.15 * unit
                    // away are skipped.
                    if (((A + B + C) / 3f - pos).sqrMagnitude > 0.0225f * unit * unit) continue;
                    Vector3 bary;
                    Vector3 q = NeckFit.Closest(pos, A, B, C, out bary);
                    // The skin normal at the closest point, interpolated from the triangle's vertices.
                    var d2 = (q - pos).sqrMagnitude;
                    if (d2 < bestD)
                    {
                        bestD = d2; bestQ = q;
                        bestNrm = (sn[band[t]] * bary.x + sn[band[t + 1]] * bary.y + sn[band[t + 2]] * bary.z).normalized;
                        found = true;
                    }
                }
                if (found)
                {
                    isBand[g] = true; normal[g] = bestNrm;
                    // along is the signed height of the armor point above the closest skin point
                    // along its normal. With unit 1, along 0.002 gives a push of 0.006, and along
                    // -0.01, inside the body, gives 0.018.
                    var along = Vector3.Dot(pos - bestQ, bestNrm);
                    if (along < depth) push[g] = depth - along;
                    else if (huldrChest && along > 0.012f * unit)
                        // This chest pulls vertices standing far off the body back towards it.
                        push[g] = -(along - 0.012f * unit) * 0.67f;
                }
            }
            // Armor lying under another layer of the same armor is left where it is.
            if (armor.name.Contains("Glodvard") || armor.name.Contains("Thokufari")
                || armor.name.Contains("Huldr") || armor.name.Contains("Vellfari"))
            {
                var gPos = new Vector3[ng];
                var gHas = new bool[ng];
                for (int v = 0; v < n; v++) if (!gHas[group[v]]) { gHas[group[v]] = true; gPos[group[v]] = p[v]; }
                var clear = 0.03f * unit;
                var step = 0.05f * unit;
                // Triangles are filed only by their centroid's 3 cm cell, which is why the search
                // below checks the 3 x 3 x 3 block of cells around each sample.
                var cover = new Dictionary<Vector3Int, List<int>>();
                for (int t = 0; t + 2 < at.Length; t += 3)
                {
                    int a = group[at[t]];
                    int b = group[at[t + 1]];
                    int c = group[at[t + 2]];
                    // Triangles collapsed by welding have two corners in one group and are
                    // skipped.
                    if (a == b || b == c || a == c) continue;
                    Vector3 cen = (p[at[t]] + p[at[t + 1]] + p[at[t + 2]]) / 3f;
                    Vector3 rel = cen - neckP;
                    if (Vector3.Dot(cen - hipsP, up) < tuckMax - tube - step) continue;
                    if ((rel - up * Vector3.Dot(rel, up)).magnitude > arm + tube + step) continue;
                    var key = new Vector3Int(
                        Mathf.FloorToInt(cen.x / clear), Mathf.FloorToInt(cen.y / clear), Mathf.FloorToInt(cen.z / clear));
                    List<int> l;
                    if (!cover.TryGetValue(key, out l)) { l = new List<int>(); cover[key] = l; }
                    l.Add(t);
                }
                int layered = 0;
                var seen = new HashSet<int>();
                for (int g = 0; g < ng; g++)
                {
                    if (!isBand[g] || push[g] <= 0) continue;
                    var pos2 = gPos[g] + normal[g] * (0.001f * unit);
                    var d = normal[g];
                    bool block = false;
                    seen.Clear();
                    for (float q = 0; q <= step && !block; q += clear * 0.5f)
                    {
                        Vector3 o2 = pos2 + d * q;
                        var ce = new Vector3Int(Mathf.FloorToInt(o2.x / clear), Mathf.FloorToInt(o2.y / clear),
                                                Mathf.FloorToInt(o2.z / clear));
                        for (int cx = -1; cx <= 1 && !block; cx++)
                        for (int cy = -1; cy <= 1 && !block; cy++)
                        for (int cz = -1; cz <= 1 && !block; cz++)
                        {
                            List<int> l;
                            if (!cover.TryGetValue(new Vector3Int(ce.x + cx, ce.y + cy, ce.z + cz), out l)) continue;
                            for (int i = 0; i < l.Count && !block; i++)
                            {
                                int t = l[i];
                                if (!seen.Add(t)) continue;
                                if (group[at[t]] == g || group[at[t + 1]] == g || group[at[t + 2]] == g) continue;
                                block = Ray(pos2, d, step, p[at[t]], p[at[t + 1]], p[at[t + 2]]);
                            }
                        }
                    }
                    if (!block) continue;
                    push[g] = 0f;
                    layered++;
                }
                Plugin.Log.LogInfo("Skin cover: " + armor.name + ": " + layered.ToString() + " places under another layer of the armor left where they are.");
            }
            // Smooth the push over neighbouring weld groups (adjacency via the armor's own triangles).
            var nbr = new List<int>[ng];
            for (int t = 0; t + 2 < at.Length; t += 3)
            {
                int a = group[at[t]], b = group[at[t + 1]], c = group[at[t + 2]];
                if (!isBand[a] && !isBand[b] && !isBand[c]) continue;
                if (nbr[a] == null) nbr[a] = new List<int>();
                if (nbr[b] == null) nbr[b] = new List<int>();
                if (nbr[c] == null) nbr[c] = new List<int>();
                nbr[a].Add(b); nbr[a].Add(c); nbr[b].Add(a); nbr[b].Add(c); nbr[c].Add(a); nbr[c].Add(b);
            }
            // Each pass reads the previous pass's values through the clone, so the update order
            // within a pass does not matter.
            for (int pass = 0; pass < 6; pass++)
            {
                var np = (float[])push.Clone();
                for (int g = 0; g < ng; g++)
                {
                    if (!isBand[g] || nbr[g] == null) continue;
                    float s = 0;
                    for (int i = 0; i < nbr[g].Count; i++) s += push[nbr[g][i]];
                    var m = s / nbr[g].Count;
                    // Where any push is positive, a group keeps the larger of its own push and
                    // three quarters of the neighbour mean, so outward pushes spread and never
                    // shrink. Own 0 beside a mean of 0.008 gives 0.006. Otherwise, with only
                    // pulls, the two are averaged.
                    if (push[g] > 0f || m > 0f) np[g] = Mathf.Max(push[g], 0.75f * m);
                    else np[g] = 0.5f * (push[g] + m);
                }
                push = np;
            }
            int moved = 0;
            for (int v = 0; v < n; v++)
            {
                var g = group[v];
                // Moves under 0.05 cm are skipped. moved counts vertices, not groups.
                if (!isBand[g] || Mathf.Abs(push[g]) < 0.0005f * unit) continue;
                p[v] += normal[g] * push[g];
                // The matrix passed in maps skin space back to armor space, so the armor-space
                // array follows the moved skin-space point.
                av[v] = s2a.MultiplyPoint3x4(p[v]);
                moved++;
            }
            // Small loose pieces (at most 16 triangles) lying wholly in the band collapse to one point.
            if (huldrChest)
            {
                // Union-find over weld groups. root compresses paths by pointing each node at its
                // grandparent as it walks up.
                var parent = new int[ng];
                for (int i = 0; i < ng; i++) parent[i] = i;
                System.Func<int, int> root = x =>
                {
                    while (parent[x] != x)
                    {
                        parent[x] = parent[parent[x]];
                        x = parent[x];
                    }
                    return x;
                };
                for (int t = 0; t + 2 < at.Length; t += 3)
                {
                    // Each triangle joins its three corners' sets. c and a are looked up again
                    // after the first union so the second one links current roots.
                    int a = root(group[at[t]]), b = root(group[at[t + 1]]), c = root(group[at[t + 2]]);
                    if (b != a) parent[b] = a;
                    c = root(c);
                    a = root(a);
                    if (c != a) parent[c] = a;
                }
                var triCount = new int[ng];
                var allBand = new bool[ng];
                var first = new int[ng];
                for (int i = 0; i < ng; i++) { allBand[i] = true; first[i] = -1; }
                // Triangles are counted per component through their first corner.
                for (int t = 0; t + 2 < at.Length; t += 3) triCount[root(group[at[t]])]++;
                for (int v = 0; v < n; v++)
                {
                    int c = root(group[v]);
                    // A component counts as band only if every one of its vertices is in a band
                    // group.
                    if (!isBand[group[v]]) allBand[c] = false;
                    if (first[c] < 0) first[c] = v;
                }
                int scraps = 0, snapped = 0;
                var seenC = new HashSet<int>();
                for (int v = 0; v < n; v++)
                {
                    int c = root(group[v]);
                    if (triCount[c] == 0 || triCount[c] > 16 || !allBand[c]) continue;
                    // Every vertex of a small component moves to its first vertex's armor
                    // position, which collapses its triangles to points. Only the armor-space
                    // array changes here.
                    av[v] = av[first[c]];
                    snapped++;
                    if (seenC.Add(c)) scraps++;
                }
                if (snapped > 0)
                {
                    moved += snapped;
                    Plugin.Log.LogInfo("Skin cover: " + armor.name + ": " + scraps.ToString() + " loose scraps by the neck taken out.");
                }
            }
            // The mesh is written only if something moved, and the bounds are recomputed so
            // culling matches the new vertices.
            if (moved != 0)
            {
                armor.vertices = av;
                armor.RecalculateBounds();
            }
            return moved;
        }

        /// <summary>
        /// Möller–Trumbore test. u may go 0.02 below 0 or above 1, v 0.02 below 0, and u + v up to
        /// 1.04, so each triangle is slightly widened and a ray through a shared edge hits both
        /// sides. Rays parallel to the plane miss. Only hits from the origin up to max count.
        /// </summary>
        private static bool Ray(Vector3 o, Vector3 d, float max, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 h = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, h);
            if (det > -1e-12f && det < 1e-12f) return false;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = inv * Vector3.Dot(s, h);
            if (u < -0.02f || u > 1.02f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = inv * Vector3.Dot(d, q);
            if (v < -0.02f || u + v > 1.04f) return false;
            float th = inv * Vector3.Dot(e2, q);
            return th >= 0f && th <= max;
        }

        // Ray vs triangle distance along the ray, or -1 when missed (same barycentric test as Ray).
        private static float RayT(Vector3 o, Vector3 d, float max, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 e1 = b - a, e2 = c - a;
            Vector3 h = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, h);
            if (det > -1e-12f && det < 1e-12f) return -1f;
            float inv = 1f / det;
            Vector3 s = o - a;
            float u = inv * Vector3.Dot(s, h);
            if (u < -0.02f || u > 1.02f) return -1f;
            Vector3 q = Vector3.Cross(s, e1);
            float v = inv * Vector3.Dot(d, q);
            if (v < -0.02f || u + v > 1.04f) return -1f;
            // Callers pass unit-length directions, so th is a distance in mesh space.
            float th = inv * Vector3.Dot(e2, q);
            if (th < 0f || th > max) return -1f;
            return th;
        }

        /// <summary>
        /// Returns the first bone with exactly this name, skipping null entries, or -1.
        /// </summary>
        private static int Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && bones[i].name == name) return i;
            return -1;
        }
    }
}
