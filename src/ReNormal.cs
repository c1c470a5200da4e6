/*
 * Rebuilds a mesh's normals so that duplicated points at seams share one direction, then corrects
 * several special cases on chest meshes. Face normals are summed per vertex, coincident vertices
 * are grouped by rounding positions to a grid, and each vertex takes the normalised sum of its
 * group members that face the same way. A best-fit rotation between the stored normals and these
 * averages is then applied, so the new normals keep the stored overall orientation. Two-sided
 * faces, the neck region and back-facing corners are handled next. Finally the normals, tangents
 * and optionally colours are written back and a count is logged.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet {
    internal static class ReNormal {
        /// <summary>
        /// Meshes already visited, shared by every renderer; a mesh is added before any work, so
        /// one that fails or exits early is never retried.
        /// </summary>
        static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        internal static void Apply(SkinnedMeshRenderer smr) {
            if (smr != null) Apply(smr.sharedMesh, smr.bones);
        }

        internal static void Apply(Mesh mIn, Transform[] bonesIn) {
            Mesh m = mIn; if (m == null || Done.Contains(m)) return;
            string nm = m.name;
            // Default on/off: on for FellwalkerLegs, for GlodvardChest except Underlay meshes
            // (skirt meshes depend on a further switch), and for NorseBoneChest when its switch is
            // positive; the per-mesh value from Dev.Get below overrides it.
            float def = nm.Contains("FellwalkerLegs") || (nm.Contains("GlodvardChest") && (!nm.Contains("_skirt") || Dev.Get("glod.renormskirt", 1f) > 0f) && !nm.Contains("Underlay")) || (nm.Contains("NorseBoneChest") && Dev.Get("norse.renorm", 1f) > 0f) ? 1f : 0f;
            if (Dev.Get(nm, "renorm", def) <= 0f) return;
            Done.Add(m);
            try {
                Vector3[] v = m.vertices, n = m.normals;
                int nv = v.Length;
                // A mesh without one normal per vertex is left unchanged but stays in Done.
                if (n == null || n.Length != nv) return;

                Vector3[] sum = new Vector3[nv];
                Vector3[] sumSigned = null;   // for the twin test below, the same sums
                float[] sumMag = null;        // without cancelling, and their weight
                Vector3[] radial = null;      // each vertex within its ring
                // The hips-to-neck axis is used to decide which side of a two-sided face counts as
                // outward; if either bone is missing, sumMag stays all zero, so the twin and face
                // fixes change nothing.
                if (nm.Contains("GlodvardChest") && Dev.Get("glod.twinfix", 1f) > 0f) {
                    sumSigned = new Vector3[nv]; sumMag = new float[nv]; radial = new Vector3[nv];
                    Transform[] tr = bonesIn; Matrix4x4[] bp = m.bindposes;
                    int nNeck = -1, nHips = -1;
                    for (int i = 0; i < tr.Length && i < bp.Length; i++) {
                        if (tr[i] == null) continue;
                        if (tr[i].name == "Neck") nNeck = i; else if (tr[i].name == "Hips") nHips = i;
                    }
                    if (nNeck < 0 || nHips < 0) { radial = null; sumSigned = null; }
                    else {
                        // Inverting a bind pose and transforming the origin gives that bone's
                        // bind-time position in mesh space.
                        Vector3 hips = bp[nHips].inverse.MultiplyPoint3x4(Vector3.zero);
                        Vector3 up = (bp[nNeck].inverse.MultiplyPoint3x4(Vector3.zero) - hips).normalized;
                        // The radial vector is the offset from the hips with its component along
                        // the axis removed, pointing straight out from the body's centre line.
                        for (int i = 0; i < nv; i++) { Vector3 d = v[i] - hips; d -= up * Vector3.Dot(d, up); radial[i] = d; }
                    }
                }
                for (int s = 0; s < m.subMeshCount; s++) {
                    int[] t = m.GetTriangles(s);
                    for (int i = 0; i + 2 < t.Length; i += 3) {
                        // Both edges are scaled by 1000, so the cross product is scaled by a
                        // million, keeping tiny triangles well above float underflow; its length
                        // is twice the area, so larger faces weigh more in each sum.
                        Vector3 c = Vector3.Cross((v[t[i + 1]] - v[t[i]]) * 1000.0f, (v[t[i + 2]] - v[t[i]]) * 1000.0f);
                        sum[t[i]] += c; sum[t[i + 1]] += c; sum[t[i + 2]] += c;
                        if (sumSigned != null) {
                            float mag = c.magnitude;
                            for (int k = 0; k < 3; k++) {
                                int vi = t[i + k];
                                sumMag[vi] += mag;
                                // Each face is flipped to point away from the axis before adding,
                                // so front and back copies of a two-sided face reinforce each
                                // other instead of cancelling.
                                sumSigned[vi] += Vector3.Dot(c, radial[vi]) >= 0f ? c : -c;
                            }
                        }
                    }
                }

                // Points coincide within a tolerance relative to the model's size
                float tol = 1e-4f * Mathf.Max(m.bounds.size.magnitude, 1e-3f);
                Dictionary<Vector3Int, List<int>> bins = new Dictionary<Vector3Int, List<int>>();
                for (int i = 0; i < nv; i++) {
                    // Example: a bounds diagonal of 2 gives tol 0.0002, and x = 0.00031 rounds
                    // 1.55 to cell 2.
                    Vector3Int key = new Vector3Int(Mathf.RoundToInt(v[i].x / tol), Mathf.RoundToInt(v[i].y / tol), Mathf.RoundToInt(v[i].z / tol));
                    List<int> list;
                    if (!bins.TryGetValue(key, out list)) bins[key] = list = new List<int>();
                    list.Add(i);
                }
                Vector3[] avg = new Vector3[nv];
                foreach (List<int> group in bins.Values) foreach (int i in group) {
                    Vector3 a = Vector3.zero;
                    Vector3 c = sum[i];
                    // Only neighbours whose face sum lies within 90 degrees of this vertex's are
                    // merged, so a hard edge of 90 degrees or sharper stays split; the vertex
                    // itself is always included, even with a zero sum.
                    foreach (int j in group) if (Vector3.Dot(sum[j], c) > 0f || j == i) a += sum[j];
                    float mag = Mathf.Sqrt(a.sqrMagnitude);
                    // A vertex with no usable faces gets zero and later keeps its stored normal.
                    avg[i] = mag > 1e-30f ? a / mag : Vector3.zero;
                }

                Matrix4x4 r = Matrix4x4.zero;
                for (int i = 0; i < nv; i++) {
                    float len = n[i].magnitude;
                    if (len < 1e-20f || avg[i] == Vector3.zero) continue;
                    Vector3 a = n[i] / len, b = avg[i];
                    if (Vector3.Dot(a, b) < 0f) b = -b;
                    // Accumulates the sum of outer products of stored normal and averaged normal;
                    // each average is flipped first so that opposite signs do not cancel.
                    for (int p = 0; p < 3; p++) for (int pq = 0; pq < 3; pq++) r[p, pq] += a[p] * b[pq];
                }
                r[3, 3] = 1f;
                // Orthogonalise
                Matrix4x4 q = r;
                // Thirty rounds of averaging the matrix with its inverse transpose converge to the
                // rotation closest to r, which carries averaged normals into the frame of the
                // stored normals.
                for (int it = 0; it < 30; it++) {
                    Matrix4x4 inv = q.inverse.transpose;
                    Matrix4x4 next = Matrix4x4.zero;
                    for (int a2 = 0; a2 < 3; a2++) for (int b2 = 0; b2 < 3; b2++) next[a2, b2] = 0.5f * (q[a2, b2] + inv[a2, b2]);
                    next[3, 3] = 1f;
                    q = next;
                }
                // With the default of 0 degrees cosMax is 1, so nearly every vertex whose
                // direction differs at all is replaced.
                float cosMax = Mathf.Cos(Dev.Get("renorm.keep", 0f) * Mathf.Deg2Rad);

                bool wind = nm.Contains("GlodvardChest") && Dev.Get("glod.renormwind", 1f) > 0f;
                bool[] nearNeck = null; float neckSign = 1f;
                if (wind) {
                    Transform[] tr = bonesIn; Matrix4x4[] bp = m.bindposes;
                    int nNeck = -1, nHips = -1;
                    for (int i = 0; i < tr.Length && i < bp.Length; i++) {
                        if (tr[i] == null) continue;
                        if (tr[i].name == "Neck") nNeck = i; else if (tr[i].name == "Hips") nHips = i;
                    }
                    if (nNeck >= 0 && nHips >= 0) {
                        Vector3 pNeck = bp[nNeck].inverse.MultiplyPoint3x4(Vector3.zero);
                        Vector3 pHips = bp[nHips].inverse.MultiplyPoint3x4(Vector3.zero);
                        // Example: a neck-to-hips distance of 0.698 and the default factor 0.25
                        // give a sphere of radius 0.25 around the neck.
                        float regionNeck = (pNeck - pHips).magnitude / 0.698f * Dev.Get("glod.renormr", 0.25f);
                        nearNeck = new bool[nv];
                        for (int i = 0; i < nv; i++) nearNeck[i] = (v[i] - pNeck).sqrMagnitude < regionNeck * regionNeck;
                        float votes = 0f;
                        for (int i = 0; i < nv; i++) {
                            if (n[i].magnitude < 1e-20f || avg[i] == Vector3.zero) continue;
                            // A majority vote over all vertices decides whether the rotated
                            // averages point opposite to the stored normals overall.
                            votes += Mathf.Sign(Vector3.Dot(q.MultiplyVector(avg[i]), n[i]));
                        }
                        neckSign = votes < 0f ? -1f : 1f;
                    }
                }

                Vector3[] outN = new Vector3[nv];
                int replaced = 0; float agree = 0f; int agreeN = 0, twinned = 0;
                bool[] twin = null; Vector3[] twinN = null;
                if (sumSigned != null) {
                    twin = new bool[nv]; twinN = new Vector3[nv];
                    for (int i = 0; i < nv; i++) {
                        if (sumMag[i] <= 0f) continue;
                        // When front and back faces cancel, the plain sum is short compared with
                        // the total face weight; e.g. faces c and -c give 0 against 2|c|, below
                        // the default ratio 0.5.
                        if (sum[i].magnitude >= Dev.Get("glod.twinratio", 0.5f) * sumMag[i]) continue;
                        float len = sumSigned[i].magnitude; if (len <= 1e-30f) continue;
                        twin[i] = true;
                        twinN[i] = q.MultiplyVector(sumSigned[i] / len).normalized;
                    }
                }
                for (int i = 0; i < nv; i++) {
                    if (twin != null && twin[i]) {
                        float len = n[i].magnitude;
                        outN[i] = twinN[i] * (len > 1e-20f ? len : 1f);
                        twinned++;
                        replaced++;
                        continue;
                    }
                    float lenI = n[i].magnitude;
                    Vector3 nUnit = lenI > 1e-20f ? n[i] / lenI : Vector3.zero;
                    // Vertices without a usable average or stored normal keep the stored value.
                    if (avg[i] == Vector3.zero || nUnit == Vector3.zero) { outN[i] = n[i]; continue; }
                    Vector3 nrot = q.MultiplyVector(avg[i]).normalized;
                    if (nearNeck != null) {
                        // In neck mode, vertices outside the sphere keep their stored normal, and
                        // inside it the single global sign replaces per-vertex flipping; agreement
                        // is not counted here, so the logged mean can read 0.
                        if (!nearNeck[i]) { outN[i] = n[i]; continue; }
                        nrot *= neckSign;
                        if (Vector3.Dot(nrot, nUnit) < 0f) replaced++;
                        outN[i] = nrot * lenI;
                        continue;
                    }
                    if (Vector3.Dot(nrot, nUnit) < 0f) nrot = -nrot;
                    float cosr = Vector3.Dot(nrot, nUnit);
                    agree += cosr; agreeN++;
                    // The stored normal is kept when it is already within the allowed angle of the
                    // smoothed one.
                    if (cosr >= cosMax) { outN[i] = n[i]; continue; }
                    outN[i] = nrot * lenI;
                    replaced++;
                }
                if (nm.Contains("GlodvardChest") && Dev.Get("glod.facefix", 1f) > 0f && sumMag != null) {
                    int facefix = 0;
                    for (int i = 0; i < nv; i++) {
                        if (twin != null && twin[i]) continue;
                        // Only vertices whose faces mostly agree (plain sum at least half the
                        // total weight) are candidates.
                        if (sumMag[i] <= 0f || sum[i].magnitude < 0.5f * sumMag[i]) continue;
                        Vector3 rr = q.MultiplyVector(sum[i]).normalized;
                        float lenI2 = outN[i].magnitude;
                        if (lenI2 < 1e-20f) continue;
                        // A new normal more than about 101 degrees from the rotated face direction
                        // (cosine below -0.2) is replaced by that direction, keeping the stored
                        // length.
                        if (Vector3.Dot(rr, outN[i] / lenI2) >= -0.2f) continue;
                        outN[i] = rr * lenI2;
                        facefix++;
                    }
                    if (facefix > 0) replaced += facefix;
                    try { System.IO.File.AppendAllText(@"C:\PeltaLixArmor\debug\agent\renorm_report.txt", nm + " facefix " + facefix + "\r\n"); } catch {}
                }

                m.normals = outN;
                if (nm.Contains("GlodvardChest") && Dev.Get("glod.white", 1f) > 0f) {
                    try {
                        Color[] col = m.colors; int colNote = 0;
                        if (col != null && col.Length == nv) {
                            // Any colour with a channel below 0.9 becomes full white, and alpha is
                            // kept.
                            for (int i = 0; i < nv; i++) if (col[i].r < 0.9f || col[i].g < 0.9f || col[i].b < 0.9f) { colNote++; col[i] = new Color(1, 1, 1, col[i].a); }
                            if (colNote > 0) m.colors = col;
                        }
                        System.IO.File.AppendAllText(@"C:\PeltaLixArmor\debug\agent\renorm_report.txt", nm + " colours " + (col != null ? col.Length.ToString() : "none") + " dark " + colNote + "\r\n");
                    } catch {}
                }

                // Tangents depend on the normals, so they are recomputed only after the new
                // normals are assigned.
                try { m.RecalculateTangents(); } catch {}
                // replaced counts twin, neck, back-facing and face-fix changes together, so it
                // includes twinned.
                Plugin.Log.LogInfo("Normals: " + nm + ": " + twinned + " corners under both-sided faces turned outward; " + replaced + " of " + nv + " corners that faced away from their surface given the surface's normal (mean agreement " + (agreeN > 0 ? agree / agreeN : 0f).ToString("0.000") + ").");
                try { System.IO.File.AppendAllText(@"C:\PeltaLixArmor\debug\agent\renorm_report.txt", nm + " twins " + twinned + " " + replaced + "/" + nv + " agree " + (agreeN > 0 ? agree / agreeN : 0f).ToString("0.000") + "\r\n"); } catch {}
            } catch (System.Exception e) { Plugin.Log.LogWarning("Normals: " + nm + ": " + e.Message); }
        }
    }
}
