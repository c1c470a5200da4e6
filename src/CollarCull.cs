/*
 * Removes triangles from worn chest meshes by rewriting submesh index lists, never touching
 * vertices. Apply runs up to three passes chosen by mesh-name substrings, each guarded by its own
 * per-mesh set. The first drops triangles lying wholly at one UV point. The second drops triangles
 * with low UV density inside a cylinder at the neck. The third welds the mesh into connected
 * clusters and culls other clusters' triangles inside the largest cluster's outline near the neck.
 * The last two place the neck, hips and head from bind poses of bones found by name, scaling
 * distances by the neck-to-hip length.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ArmorSet
{
    // Hides stray triangles near the neck of worn chest meshes.  The Norse chest loses a
    // dark panel found by its UV, and the Vellfari chest loses stretched fan triangles
    // around the neck.  On the Glodvard chest, triangles of other parts that lie inside
    // the wearer's own silhouette in the collar region are culled.
    internal static class CollarCull
    {
        internal static void Apply(SkinnedMeshRenderer smr)
        {
            Mesh m = smr != null ? smr.sharedMesh : null;
            // Done is checked before any pass, so once the collar cull has run on a mesh every
            // later call returns at once.
            if (m == null || Done.Contains(m)) { return; }
            string worn = m.name;
            // The first two passes do not depend on the collar-cull setting and are marked before
            // running, so a pass that throws is not retried.
            if (worn.Contains("NorseBoneChest") && !BibDone.Contains(m))
            {
                BibDone.Add(m);
                try { NorseBib(m); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Norse bib: " + e.Message); }
            }
            if (worn.Contains("VellfariChest") && !FunnelDone.Contains(m))
            {
                FunnelDone.Add(m);
                try { VellFunnel(m, smr.bones); }
                catch (System.Exception e) { Plugin.Log.LogWarning("Vellfari funnel: " + e.Message); }
            }
            if (!worn.Contains("GlodvardChest") || worn.Contains("_skirt") || worn.Contains("Underlay")) { return; }
            // The mesh joins Done only after this setting check, so a disabled cull can still run
            // on a later call.
            if (Dev.Get("glod.collarcull", 0f) <= 0f) { return; }
            Done.Add(m);
            try { Cull(m, smr.bones); }
            catch (System.Exception e) { Plugin.Log.LogWarning("Collar cull: " + worn + ": " + e.GetType().Name + ": " + e.Message); }
        }

        /// <summary>
        /// Separate sets let each pass run at most once per mesh, independently of the others.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();
        private static readonly HashSet<Mesh> BibDone = new HashSet<Mesh>();
        private static readonly HashSet<Mesh> FunnelDone = new HashSet<Mesh>();

        private static void NorseBib(Mesh m)
        {
            if (Dev.Get("norse.vskin", 1f) <= 0f) { return; }
            Vector2[] uv = m.uv;
            if (uv == null || uv.Length != m.vertexCount) { return; }
            // Every triangle whose three corners all sit at the dark panel's UV goes
            Vector2 panel = new Vector2(0.1401f, 0.3749f);
            int dropped = 0;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                int[] tr = m.GetTriangles(s);
                List<int> kept = new List<int>(tr.Length);
                for (int i = 0; i + 2 < tr.Length; i += 3)
                {
                    // A corner matches when it lies within 0.002 of the panel UV (squared distance
                    // under 4e-6). A single corner outside keeps the triangle.
                    if ((uv[tr[i]] - panel).sqrMagnitude < 4e-6f && (uv[tr[i + 1]] - panel).sqrMagnitude < 4e-6f && (uv[tr[i + 2]] - panel).sqrMagnitude < 4e-6f) { dropped++; continue; }
                    kept.Add(tr[i]); kept.Add(tr[i + 1]); kept.Add(tr[i + 2]);
                }
                // A submesh is rewritten only when something was dropped from it.
                if (kept.Count != tr.Length) { m.SetTriangles(kept, s); }
            }
            Plugin.Log.LogInfo("Norse bib: " + dropped + " triangles of the dark panel inside the collar's V not drawn.");
            try { System.IO.File.AppendAllText(@"C:\PeltaLixArmor\debug\agent\lap_report.txt", "NorseBib " + m.name + " dropped " + dropped + "\r\n"); } catch (System.Exception) { }
        }

        private static void VellFunnel(Mesh m, Transform[] bones)
        {
            if (Dev.Get("vell.funnel", 1f) <= 0f) { return; }
            Matrix4x4[] bind = m.bindposes;
            int nI = Find(bones, "Neck"), hI = Find(bones, "Hips");
            if (nI < 0 || hI < 0 || Mathf.Max(nI, hI) >= bind.Length) { return; }
            // Bone indices line up with bind pose indices, so the inverse bind pose carries the
            // bone's origin to its rest position in mesh space.
            Vector3 neckP = bind[nI].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 hipP = bind[hI].inverse.MultiplyPoint3x4(Vector3.zero);
            // fit is the neck-to-hip distance divided by a fixed 0.698, and it scales all of this
            // pass's height and radius settings.
            float fit = (neckP - hipP).magnitude / 0.698f;
            if (fit <= 0f) { return; }
            Vector3 up = (neckP - hipP).normalized;
            Vector3[] v = m.vertices;
            Vector2[] uv = m.uv;
            // UV area per unit of surface area; stretched fan triangles read low
            float Ratio(int a, int b, int c)
            {
                // Both areas are doubled, which cancels out in the ratio. A triangle with no
                // surface area reads 1, so it is never cut.
                float a2 = Vector3.Cross(v[b] - v[a], v[c] - v[a]).magnitude;
                Vector2 p = uv[b] - uv[a], q = uv[c] - uv[a];
                float a3 = Mathf.Abs(p.x * q.y - p.y * q.x);
                return a2 <= 1e-12f ? 1f : a3 / a2;
            }
            // Ratio is only called after this check, so it never reads a missing UV array.
            if (uv == null || uv.Length != v.Length) { return; }
            List<float> ratios = new List<float>();
            int[][] tris = new int[m.subMeshCount][];
            for (int s = 0; s < tris.Length; s++) { tris[s] = m.GetTriangles(s); }
            foreach (int[] t in tris) { for (int i = 0; i + 2 < t.Length; i += 3) { ratios.Add(Ratio(t[i], t[i + 1], t[i + 2])); } }
            if (ratios.Count == 0) { return; }
            ratios.Sort();
            // The cut is a fraction of the median ratio over all triangles. With a median of 2.0
            // and the default 0.15, triangles below 0.3 are candidates.
            float cut = ratios[ratios.Count / 2] * Dev.Get("vell.funnelq", 0.15f);
            float h0 = Dev.Get("vell.funnelh0", -0.10f) * fit, h1 = Dev.Get("vell.funnelh1", 0.14f) * fit, rad = Dev.Get("vell.funnelr", 0.17f) * fit;
            int dropped = 0;
            for (int s = 0; s < tris.Length; s++)
            {
                int[] tk = tris[s];
                List<int> kept = new List<int>(tk.Length);
                for (int c = 0; c + 2 < tk.Length; c += 3)
                {
                    // The region is a cylinder on the hip-to-neck axis through the neck, tested at
                    // each centroid: height from h0 to h1 and radial distance under rad.
                    Vector3 ce = (v[tk[c]] + v[tk[c + 1]] + v[tk[c + 2]]) / 3f - neckP;
                    float height = Vector3.Dot(ce, up), rr = (ce - up * height).magnitude;
                    if (height >= h0 && height <= h1 && rr < rad && Ratio(tk[c], tk[c + 1], tk[c + 2]) < cut) { dropped++; continue; }
                    kept.Add(tk[c]); kept.Add(tk[c + 1]); kept.Add(tk[c + 2]);
                }
                if (kept.Count != tk.Length) { m.SetTriangles(kept, s); }
            }
            Plugin.Log.LogInfo("Vellfari funnel: " + m.name + ": " + dropped + " fan triangles inside the collar not drawn.");
        }

        private static int Find(Transform[] bones, string name)
        {
            // Returns the first bone with exactly that name, skipping null entries, or -1 so
            // callers can stop early.
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null && bones[i].name == name) { return i; }
            }
            return -1;
        }

        // The worn mesh is split into connected clusters (positions welded first).  The
        // largest cluster is the wearer's own silhouette: per height bin and angle sector
        // around the neck axis it gives the outer radius.  Triangles of every other cluster
        // whose centroid lies in the collar's height span and inside that radius are culled.
        private static void Cull(Mesh m, Transform[] bones)
        {
            Matrix4x4[] bind = m.bindposes;
            int nI = Find(bones, "Neck"), hI = Find(bones, "Hips"), hdI = Find(bones, "Head");
            if (nI < 0 || hI < 0 || hdI < 0 || Mathf.Max(nI, Mathf.Max(hI, hdI)) >= bind.Length) { return; }
            Vector3 neckP = bind[nI].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 hipP = bind[hI].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 headP = bind[hdI].inverse.MultiplyPoint3x4(Vector3.zero);
            float fit = (neckP - hipP).magnitude / 0.698f;
            if (fit <= 0f) { return; }
            Vector3 up = headP - hipP;
            float hu = up.magnitude;
            if (hu <= 0f) { return; }
            up /= hu;
            // e1 and e2 complete an orthonormal frame around up. The helper axis switches to
            // forward when up lies nearly along x, so the cross product never degenerates.
            Vector3 e1 = Vector3.Cross(up, Mathf.Abs(up.x) < 0.9f ? Vector3.right : Vector3.forward);
            e1.Normalize();
            Vector3 e2 = Vector3.Cross(up, e1);
            Vector3[] v = m.vertices;
            int n = v.Length;
            // Position welding: duplicate positions along seams join one cluster
            float qchunk = 0.0004f * fit;
            var canon = new Dictionary<Vector3Int, int>();
            var rep = new int[n];
            int C = 0;
            for (int i = 0; i < n; i++)
            {
                // Positions that round to the same cell of size 0.0004·fit share one welded id,
                // and C counts the ids.
                Vector3Int k = new Vector3Int(Mathf.RoundToInt(v[i].x / qchunk), Mathf.RoundToInt(v[i].y / qchunk), Mathf.RoundToInt(v[i].z / qchunk));
                int r;
                if (!canon.TryGetValue(k, out r)) { r = C++; canon[k] = r; }
                rep[i] = r;
            }
            int[] par = new int[C];
            for (int i = 0; i < C; i++) { par[i] = i; }
            int Root(int x)
            {
                // Path halving: each step points a node at its grandparent, which keeps later
                // lookups short.
                while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; }
                return x;
            }
            float h0 = 0f, h1 = 0f;
            // Bin divides by h1 - h0, which is zero until h0 and h1 are set below. It is only
            // called after that assignment.
            void Bin(Vector3 p, out float h, out float r, out int hb, out int ab)
            {
                Vector3 b = p - neckP;
                h = Vector3.Dot(b, up);
                Vector3 c = b - up * h;
                r = c.magnitude;
                float an = Mathf.Atan2(Vector3.Dot(c, e2), Vector3.Dot(c, e1));
                // Heights from h0 to h1 map to eight bins, clamped at both ends. Angles map to 24
                // sectors of 15°; an angle of 0 along e1 gives (0 + π)/(2π)·24 = 12.
                hb = Mathf.Clamp(Mathf.FloorToInt((h - h0) / (h1 - h0) * 8f), 0, 7);
                ab = (Mathf.FloorToInt((an + Mathf.PI) / (2f * Mathf.PI) * 24f) % 24 + 24) % 24;
            }
            // union by triangle
            int nsm = m.subMeshCount;
            int[][] tris = new int[nsm][];
            for (int s = 0; s < nsm; s++)
            {
                tris[s] = m.GetTriangles(s);
                int[] t = tris[s];
                // Joins the three corners' welded ids, so all corners of a triangle end up in one
                // cluster.
                for (int i = 0; i + 2 < t.Length; i += 3) { int a = Root(rep[t[i]]), b = Root(rep[t[i + 1]]), d = Root(rep[t[i + 2]]); par[b] = a; par[Root(d)] = Root(a); }
            }
            var cnt = new Dictionary<int, int>();
            foreach (int[] t in tris)
            {
                // Clusters are sized by triangle count, each triangle counted once through its
                // first corner's root.
                for (int i = 0; i + 2 < t.Length; i += 3) { int r = Root(rep[t[i]]); int c; cnt.TryGetValue(r, out c); cnt[r] = c + 1; }
            }
            int big = -1, bigN = -1;
            foreach (KeyValuePair<int, int> kv in cnt)
            {
                // On a tie, the cluster met first is kept.
                if (kv.Value > bigN) { bigN = kv.Value; big = kv.Key; }
            }
            if (big < 0) { return; }
            h0 = Dev.Get("glod.cullh0", -0.08f) * fit;
            h1 = Dev.Get("glod.cullh1", 0.12f) * fit;
            // Silhouette vertices farther than 0.2·fit from the axis are ignored when finding
            // outer radii.
            float rMax = 0.2f * fit;
            // Silhouette's outer radius per height bin and angle sector
            float[,] outer = new float[8, 24];
            // -1 marks a bin with no silhouette vertex, and such a bin never culls anything.
            for (int hb = 0; hb < 8; hb++)
            {
                for (int ab = 0; ab < 24; ab++) { outer[hb, ab] = -1f; }
            }
            bool[] inBig = new bool[n];
            foreach (int[] t in tris)
            {
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    // Vertices are marked through triangles, so only vertices used by a triangle
                    // of the largest cluster shape the silhouette.
                    if (Root(rep[t[i]]) == big) { inBig[t[i]] = inBig[t[i + 1]] = inBig[t[i + 2]] = true; }
                }
            }
            for (int i = 0; i < n; i++)
            {
                if (!inBig[i]) { continue; }
                float h, r;
                int hb, ab;
                Bin(v[i], out h, out r, out hb, out ab);
                // Only vertices inside the height span and within rMax can raise a bin's outer
                // radius.
                if (!(h < h0) && !(h > h1) && !(r > rMax) && r > outer[hb, ab]) { outer[hb, ab] = r; }
            }
            int ntri = 0;
            float margin = Dev.Get("glod.cullmargin", 0f) * fit;
            for (int s = 0; s < nsm; s++)
            {
                int[] t = tris[s];
                var kept = new List<int>(t.Length);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    bool cull = false;
                    // Triangles of the largest cluster are always kept; every other triangle is
                    // judged by its centroid.
                    if (Root(rep[t[i]]) != big)
                    {
                        float h, r;
                        int hb, ab;
                        Bin((v[t[i]] + v[t[i + 1]] + v[t[i + 2]]) / 3f, out h, out r, out hb, out ab);
                        // With an outer radius of 0.1 and margin 0, a centroid at radius 0.09 in
                        // that bin is culled and one at 0.11 is kept. A positive margin widens the
                        // test.
                        cull = h >= h0 && h <= h1 && outer[hb, ab] > 0f && r < outer[hb, ab] + margin;
                    }
                    if (cull) { ntri++; continue; }
                    kept.Add(t[i]); kept.Add(t[i + 1]); kept.Add(t[i + 2]);
                }
                if (kept.Count != t.Length) { m.SetTriangles(kept, s); }
            }
            Plugin.Log.LogInfo("Collar cull: " + m.name + ": " + ntri + " triangles of the shoulder plates and trims inside the collar not drawn.");
        }
    }
}
