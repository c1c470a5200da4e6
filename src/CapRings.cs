/*
 * Rebuilds the flat inner-thigh caps of one leg mesh in place by changing its shared mesh, so
 * every renderer using that mesh sees the result. Apply filters by mesh name, a per-mesh done set
 * and the ring count, then hands the mesh to Build. Build finds cap-middle vertices by an exact UV
 * and groups the triangles around each middle into a fan, keyed by welded position. For each fan
 * it appends ring vertices and double-wound ring triangles. After all fans are built it strips the
 * old fan triangles and writes every vertex channel back in one go.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ArmorSet
{
    // Each inner-thigh cap of the leg mesh is a fan of triangles around a middle vertex
    // marked by its UV.  It becomes concentric rings that run from the rim to the middle.
    // Positions, normals, UVs, colours and bone weights are blended between the rim and
    // the middle.  Fewer than 2 rings leaves the mesh as it is.
    internal static class CapRings
    {
        /// <summary>
        /// Meshes already handled. An entry is added before Build runs, so a mesh whose rebuild
        /// throws or finds no caps is not tried again.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        /// <summary>
        /// One fan triangle rotated so the cap middle is last: A and B are its rim corners in the
        /// original winding order, C is the middle, and Sub is its submesh.
        /// </summary>
        private struct FanTri
        {
            public int Sub;
            public int A, B, C;
        }

        internal static void Apply(SkinnedMeshRenderer smr)
        {
            Mesh m = smr != null ? smr.sharedMesh : null;
            if (m == null || Done.Contains(m) || !m.name.Contains("FellwalkerLegs")) { return; }
            int rings = Mathf.RoundToInt(Dev.Get("fw.caprings", 4f));
            if (rings < 2) { return; }
            // Done is filled only after the ring count passes, so a count below 2 leaves the mesh
            // open to a later call.
            Done.Add(m);
            try { Build(m, rings); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Cap rings: " + m.name + ": " + e.GetType().Name + ": " + e.Message); }
        }

        private static void Build(Mesh m, int rings)
        {
            // Key of one triangle (submesh and its three corners), packed into a long
            long TK(int sub, int a, int b, int mid)
            {
                // Packs the submesh and three corners in the order the fan stored them (rim, rim,
                // middle). The removal pass rebuilds keys in the same rotation, so a triangle
                // matches only with its own winding.
                return ((sub * 4000037L + a) * 4000037L + b) * 4000037L + mid;
            }
            if (m.blendShapeCount > 0) { Plugin.Log.LogInfo("Cap rings: " + m.name + ": has blend shapes, left as it is."); return; }
            Vector3[] vertices = m.vertices;
            int vc = vertices.Length;
            Vector2[] uvs = m.uv;
            // UVs are required because they are how cap middles are found. Every other channel is
            // optional and is only copied or blended when its length matches the vertex count.
            if (uvs == null || uvs.Length != vc) { return; }
            Vector3[] normals = m.normals;
            bool hasN = normals != null && normals.Length == vc;
            Vector4[] tangents = m.tangents;
            bool hasT = tangents != null && tangents.Length == vc;
            Vector2[] uv2 = m.uv2;
            bool hasU2 = uv2 != null && uv2.Length == vc;
            Color[] colors = m.colors;
            bool hasC = colors != null && colors.Length == vc;
            BoneWeight[] bw = m.boneWeights;
            bool hasW = bw != null && bw.Length == vc;
            Vector2 capUV = new Vector2(Dev.Get("fw.capu", 0.85f), Dev.Get("fw.capv", 0.5f));

            bool[] isCapV = new bool[vc];
            int capCount = 0;
            for (int i = 0; i < vc; i++)
            {
                // A vertex is a cap middle only when its UV lies within 1e-6 of capUV (squared
                // distance under 1e-12), so in effect only an exact UV match counts.
                if ((uvs[i] - capUV).sqrMagnitude < 1e-12f) { isCapV[i] = true; capCount++; }
            }
            if (capCount == 0) { Plugin.Log.LogInfo("Cap rings: " + m.name + ": no inner-thigh caps found."); return; }

            // Position keys, so cap vertices split into duplicates still form one cap
            float weldQuantum = 0.0001f * Mathf.Max(m.bounds.size.magnitude, 1e-3f);
            // Rounds each coordinate to a grid of weldQuantum, which is 0.0001 of the bounds
            // diagonal (floored at 1e-3). A diagonal of 2 gives a step of 0.0002, so split copies
            // of one cap middle share a key.
            Vector3Int PosKey(Vector3 p) { return new Vector3Int(Mathf.RoundToInt(p.x / weldQuantum), Mathf.RoundToInt(p.y / weldQuantum), Mathf.RoundToInt(p.z / weldQuantum)); }

            int subs = m.subMeshCount;
            List<int>[] idx = new List<int>[subs];
            Dictionary<Vector3Int, List<FanTri>> capTris = new Dictionary<Vector3Int, List<FanTri>>();
            for (int s = 0; s < subs; s++)
            {
                int[] t = m.GetTriangles(s);
                idx[s] = new List<int>(t);
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    // Only triangles with exactly one cap-middle corner belong to a fan. Those
                    // with none, two or three are left as they are.
                    int ca = (isCapV[t[k]] ? 1 : 0) + (isCapV[t[k + 1]] ? 1 : 0) + (isCapV[t[k + 2]] ? 1 : 0);
                    if (ca != 1) { continue; }
                    int capV, r1, r2;
                    // The rotation keeps the triangle's winding: whichever corner is the middle,
                    // r1 and r2 follow it in the original cyclic order.
                    if (isCapV[t[k]]) { capV = t[k]; r1 = t[k + 1]; r2 = t[k + 2]; }
                    else if (isCapV[t[k + 1]]) { capV = t[k + 1]; r1 = t[k + 2]; r2 = t[k]; }
                    else { capV = t[k + 2]; r1 = t[k]; r2 = t[k + 1]; }
                    // Fans group by the middle's welded position, not its index, so duplicated
                    // middle vertices form one group, which may mix submeshes.
                    Vector3Int ck = PosKey(vertices[capV]);
                    List<FanTri> lst;
                    if (!capTris.TryGetValue(ck, out lst)) { capTris[ck] = lst = new List<FanTri>(); }
                    lst.Add(new FanTri { Sub = s, A = r1, B = r2, C = capV });
                }
            }

            // Growable copies of every channel. New vertices are appended after the first vc, so
            // old indices stay valid and the removal pass can tell old triangles from new ones by
            // index.
            List<Vector3> V = new List<Vector3>(vertices);
            List<Vector3> N = hasN ? new List<Vector3>(normals) : null;
            List<Vector4> T = hasT ? new List<Vector4>(tangents) : null;
            List<Vector2> UV = new List<Vector2>(uvs);
            List<Vector2> UV2 = hasU2 ? new List<Vector2>(uv2) : null;
            List<Color> C = hasC ? new List<Color>(colors) : null;
            List<BoneWeight> BW = hasW ? new List<BoneWeight>(bw) : null;
            // Keys of fan triangles that were replaced by rings, filled only for caps actually
            // rebuilt.
            HashSet<long> removed = new HashSet<long>();
            // Scratch map from bone index to summed weight, cleared and reused for every new
            // vertex.
            Dictionary<int, float> acc = new Dictionary<int, float>();
            int built = 0, skipped = 0;
            foreach (KeyValuePair<Vector3Int, List<FanTri>> group in capTris)
            {
                List<FanTri> fan = group.Value;
                // The first fan triangle's middle stands for the whole cap: its position, normal,
                // weights, UV2 and colour are used even when its duplicates differ.
                int capVSample = fan[0].C;
                Vector3 capP = vertices[capVSample];
                // The rim ring: the distinct outer corners of this cap's fan
                Dictionary<Vector3Int, int> byKey = new Dictionary<Vector3Int, int>();
                foreach (FanTri tri in fan)
                {
                    Vector3Int k2 = PosKey(vertices[tri.A]);
                    // Rim corners are deduplicated by welded position, keeping the first index
                    // seen, so split seam vertices count once.
                    if (!byKey.ContainsKey(k2)) { byKey[k2] = tri.A; }
                    Vector3Int k3 = PosKey(vertices[tri.B]);
                    if (!byKey.ContainsKey(k3)) { byKey[k3] = tri.B; }
                }
                List<int> rim = new List<int>(byKey.Values);
                if (rim.Count < 3) { skipped++; continue; }

                // Fan normal: the sum of the fan's triangle normals, replaced by the
                // rim normals' sum when it is degenerate or points the other way
                Vector3 fanN = Vector3.zero, rimN = Vector3.zero;
                // Each cross product uses offsets scaled by 1000, so it grows by 1e6 and small
                // caps stay well above the 1e-20 degeneracy threshold.
                foreach (FanTri tri in fan) { fanN += Vector3.Cross((vertices[tri.A] - capP) * 1000f, (vertices[tri.B] - capP) * 1000f); }
                foreach (int r in rim) { if (hasN) { rimN += normals[r]; } }
                // Without normals rimN stays zero, so the dot is 0 and never negative. In that
                // case only a degenerate fan sum is rejected on the next line.
                if (fanN.sqrMagnitude < 1e-20f || Vector3.Dot(fanN, rimN) < 0f) { fanN = rimN.sqrMagnitude > 0f ? rimN : fanN; }
                if (fanN.sqrMagnitude < 1e-20f) { skipped++; continue; }
                fanN.Normalize();

                // Plane frame around the fan normal, in millimetres; the rim is sorted by angle
                Vector3 u = (vertices[rim[0]] - capP) * 1000f;
                u -= fanN * Vector3.Dot(u, fanN);
                // u is the first rim corner's offset projected into the fan plane. It is zero only
                // when that corner lies on the normal line through the middle.
                if (u.sqrMagnitude < 1e-20f) { skipped++; continue; }
                u.Normalize();
                Vector3 v = Vector3.Cross(fanN, u);
                Dictionary<int, float> ang = new Dictionary<int, float>();
                foreach (int r in rim)
                {
                    Vector3 p = (vertices[r] - capP) * 1000f;
                    // Angle of each rim corner around the middle in the (u, v) plane, from -π to
                    // π, with rim[0] at 0.
                    ang[r] = Mathf.Atan2(Vector3.Dot(p, v), Vector3.Dot(p, u));
                }
                // Sorting by angle turns the unordered rim into a loop. The ring triangles walk
                // this loop in order, wrapping from the last corner back to the first.
                rim.Sort(delegate (int x, int y) { return ang[x].CompareTo(ang[y]); });
                int n = rim.Count;

                Vector3 refN = hasN ? normals[capVSample] : Vector3.up;
                BoneWeight capBW = hasW ? bw[capVSample] : default(BoneWeight);

                // Ring vertices, circle-major: rings*n of them, circle 0 the rim, each
                // circle a linear step from the rim toward the middle
                int[,] circ = new int[rings, n];
                for (int c = 0; c < rings; c++)
                {
                    // f is the blend from rim (0) toward the middle. With rings = 4 the circles
                    // sit at f = 0, 0.25, 0.5 and 0.75; f = 1 is the separate centre vertex added
                    // after this loop.
                    float f = (float)c / rings;
                    for (int k = 0; k < n; k++)
                    {
                        int rv = rim[k];
                        int newV = V.Count;
                        V.Add(Vector3.Lerp(vertices[rv], capP, f));
                        if (hasN)
                        {
                            // The direction is lerped, then rescaled to the lerped length so
                            // normals that are not unit length keep their magnitude. If the lerp
                            // cancels to zero length, the middle's normal is used instead.
                            Vector3 ln = Vector3.Lerp(normals[rv], refN, f);
                            float ln2Mag = Mathf.Lerp(normals[rv].magnitude, refN.magnitude, f);
                            float lm = ln.magnitude;
                            N.Add(lm > 0f ? ln * (ln2Mag / lm) : refN);
                        }
                        // Tangents are copied unchanged from the rim vertex, not blended.
                        if (hasT) { T.Add(tangents[rv]); }
                        UV.Add(Vector2.Lerp(uvs[rv], capUV, f));
                        if (hasU2) { UV2.Add(Vector2.Lerp(uv2[rv], uv2[capVSample], f)); }
                        if (hasC) { C.Add(Color.Lerp(colors[rv], colors[capVSample], f)); }
                        if (hasW)
                        {
                            // Each rim bone weight is scaled by 1 - f and each middle bone weight
                            // by f, and the results are summed per bone index. At f = 0.25, a bone
                            // weighted 1.0 on both sides gets 0.75 + 0.25 = 1.0. The sum goes to
                            // NeckFit.Top4 along with the rim weight.
                            acc.Clear();
                            BoneWeight a = bw[rv];
                            Add(acc, a.boneIndex0, a.weight0 * (1f - f));
                            Add(acc, a.boneIndex1, a.weight1 * (1f - f));
                            Add(acc, a.boneIndex2, a.weight2 * (1f - f));
                            Add(acc, a.boneIndex3, a.weight3 * (1f - f));
                            Add(acc, capBW.boneIndex0, capBW.weight0 * f);
                            Add(acc, capBW.boneIndex1, capBW.weight1 * f);
                            Add(acc, capBW.boneIndex2, capBW.weight2 * f);
                            Add(acc, capBW.boneIndex3, capBW.weight3 * f);
                            BW.Add(NeckFit.Top4(acc, a));
                        }
                        circ[c, k] = newV;
                    }
                }
                // One centre vertex per cap: a fresh copy of the middle with its own channels,
                // placed after all ring vertices.
                int center = V.Count;
                V.Add(capP);
                if (hasN) { N.Add(refN); }
                if (hasT) { T.Add(tangents[capVSample]); }
                UV.Add(capUV);
                if (hasU2) { UV2.Add(uv2[capVSample]); }
                if (hasC) { C.Add(colors[capVSample]); }
                if (hasW) { BW.Add(capBW); }

                // All new triangles go into the submesh of the fan's first triangle.
                List<int> tris = idx[fan[0].Sub];
                // Emits each triangle in both windings, so every ring face is drawn from either
                // side whichever way the angle sort ran.
                void AddBothWindings(int ra, int rb, int rc)
                {
                    tris.Add(ra); tris.Add(rb); tris.Add(rc);
                    tris.Add(ra); tris.Add(rc); tris.Add(rb);
                }
                for (int c = 0; c < rings; c++)
                {
                    for (int k = 0; k < n; k++)
                    {
                        int k2 = (k + 1) % n;
                        // Between neighbouring circles each rim edge gives a quad split into two
                        // triangles, and the last circle closes to the centre. With rings = 4 and
                        // a six-corner rim that is 3·6·2 + 6 = 42 faces, or 84 triangles after
                        // doubling.
                        if (c < rings - 1)
                        {
                            AddBothWindings(circ[c, k], circ[c, k2], circ[c + 1, k2]);
                            AddBothWindings(circ[c, k], circ[c + 1, k2], circ[c + 1, k]);
                        }
                        else
                        {
                            AddBothWindings(circ[c, k], circ[c, k2], center);
                        }
                    }
                }
                // Old fan triangles are only recorded here; they are removed in one pass after
                // every cap is built.
                foreach (FanTri tri in fan) { removed.Add(TK(tri.Sub, tri.A, tri.B, tri.C)); }
                built++;
            }
            // With nothing rebuilt the mesh is left unchanged, though it stays in Done.
            if (built == 0) { Plugin.Log.LogInfo("Cap rings: " + m.name + ": " + capCount + " cap middles, none rebuilt (" + skipped + " rims not a simple ring)."); return; }
            // Drop the old flat cap fans
            for (int s = 0; s < subs; s++)
            {
                List<int> old = idx[s];
                List<int> keep = new List<int>(old.Count);
                for (int k = 0; k + 2 < old.Count; k += 3)
                {
                    int ia = old[k], ib = old[k + 1], ic = old[k + 2];
                    // Ring triangles use indices at or above vc, so they are never dropped. An old
                    // triangle goes only if one corner is a cap middle and its rotated key, with
                    // that corner last, was recorded.
                    bool capFan =
                        (ia < vc && ib < vc && ic < vc &&
                         ((isCapV[ia] && removed.Contains(TK(s, ib, ic, ia))) ||
                          (isCapV[ib] && removed.Contains(TK(s, ic, ia, ib))) ||
                          (isCapV[ic] && removed.Contains(TK(s, ia, ib, ic)))));
                    if (capFan) { continue; }
                    keep.Add(ia); keep.Add(ib); keep.Add(ic);
                }
                idx[s] = keep;
            }
            Bounds bounds = m.bounds;  // keep the original culling bounds
            // More than 65535 vertices do not fit 16-bit indices, so the index format switches to
            // 32-bit before the larger vertex array is assigned.
            if (V.Count > 65535) { m.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32; }
            m.vertices = V.ToArray();
            if (hasN) { m.normals = N.ToArray(); }
            if (hasT) { m.tangents = T.ToArray(); }
            m.uv = UV.ToArray();
            if (hasU2) { m.uv2 = UV2.ToArray(); }
            if (hasC) { m.colors = C.ToArray(); }
            if (hasW) { m.boneWeights = BW.ToArray(); }
            // Triangles are set after all vertex channels, so every new index already points at an
            // existing vertex.
            for (int s = 0; s < subs; s++) { m.SetTriangles(idx[s], s); }
            // Assigning vertices and triangles recalculates the bounds, so the saved bounds must
            // be restored afterwards.
            m.bounds = bounds;
            Plugin.Log.LogInfo("Cap rings: " + m.name + ": " + built + " inner-thigh cap side(s) rebuilt from " + rings + " rings (" + (V.Count - vc) + " corners added" + (skipped > 0 ? ", " + skipped + " left as fans" : "") + ").");
        }

        private static void Add(Dictionary<int, float> acc, int bone, float w)
        {
            // Weights of zero or less are skipped, so empty bone slots add no entries, while
            // repeated bones accumulate.
            if (w <= 0f) { return; }
            float cur;
            acc.TryGetValue(bone, out cur);
            acc[bone] = cur + w;
        }
    }
}
