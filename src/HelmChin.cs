/*
 * Builds, once for each source helm mesh, a copy of the two hood helms in which the vertices near
 * the wearer's chin and neck are moved out along the body's skin normals. Both meshes are brought
 * into the body's bind space through their head bones. The body's neck triangles are picked from a
 * region around the neck-to-head line, and each welded helm cell is pushed to lie a set distance
 * outside its nearest skin triangle. The push is spread to nearby cells, carried back to helm
 * space and written into a new mesh, which replaces the renderer's shared mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    internal static class HelmChin
    {
        /// <summary>
        /// Maps each source mesh to its built copy, or to null when nothing was built, so each helm
        /// is built at most once; Apply also checks the values, so a copy handed back in is not
        /// rebuilt.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> Done = new Dictionary<Mesh, Mesh>();

        // Pushes the hood helms' vertices out of the wearer's chin and neck, so the skin does not
        // show through them.
        public static void Apply(SkinnedMeshRenderer smr, SkinnedMeshRenderer body)
        {
            if (smr == null || body == null) return;
            Mesh helm = smr.sharedMesh, skin = body.sharedMesh;
            if (helm == null || skin == null) return;
            string name = helm.name;
            // Only these two helms are reshaped, and any other mesh is left as it is.
            if (!name.Contains("FellwalkerHelm") && !name.Contains("HuldrHelm")) return;
            try
            {
                if (Done.ContainsValue(helm)) return;  // an output fed back in
                // The result, null included, is cached before it is used.
                if (!Done.TryGetValue(helm, out Mesh v)) Done[helm] = v = Build(helm, smr.bones, skin, body.bones);
                if (v != null) smr.sharedMesh = v;
            }
            catch (Exception ex) { Plugin.Log.LogWarning("Helm chin: " + ex.GetType().Name + ": " + ex.Message); }
        }

        /// <summary>
        /// Index of the first bone with this name, or -1; null slots are skipped.
        /// </summary>
        private static int Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null && bones[i].name == name) return i;
            }
            return -1;
        }

        private static Mesh Build(Mesh helm, Transform[] hb, Mesh skin, Transform[] sb)
        {
            // An unreadable mesh gives null, which Apply caches so it is not tried again.
            if (!helm.isReadable || !skin.isReadable) return null;
            Matrix4x4[] A = helm.bindposes, Binv = skin.bindposes;
            int H = Find(hb, "Head"), N = Find(sb, "Head"), ne = Find(sb, "Neck"), hp = Find(sb, "Hips");
            if (H < 0 || N < 0 || ne < 0 || hp < 0 || H >= A.Length || N >= Binv.Length) return null;

            // Carries the helm's bind space into the body's, through the head bone of each.
            Matrix4x4 wl = Binv[N].inverse * A[H], Inv = wl.inverse;
            // Bone positions in the body's bind space, each taken as the origin of its inverse
            // bindpose.
            Vector3 neck = Binv[ne].inverse.MultiplyPoint3x4(Vector3.zero),
                    head = Binv[N].inverse.MultiplyPoint3x4(Vector3.zero),
                    hips = Binv[hp].inverse.MultiplyPoint3x4(Vector3.zero);
            float h = (neck - hips).magnitude / 0.698f;  // body scale, neck-to-hips against 0.698
            Vector3 el = (head - neck).normalized;

            // Skin triangles whose three corners lie around the neck: from a little below the neck
            // joint to a little above the head joint, close to the neck-head line.
            Vector3[] v = skin.vertices, nm = skin.normals;
            int[] t = skin.triangles;
            if (nm == null || nm.Length != v.Length) return null;
            List<int> own = new List<int>();
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                bool inside = true;
                for (int c = 0; c < 3 && inside; c++)
                {
                    Vector3 rel = v[t[i + c]] - head;
                    float along = Vector3.Dot(rel, el);
                    float across = (rel - el * along).magnitude;
                    // Example: with h 1, a corner counts when it lies between 0.05 below the neck
                    // joint and 0.09 above the head joint along the line, and within 0.16 of the
                    // line.
                    inside = along > Vector3.Dot(neck - head, el) - 0.05f * h && along < 0.09f * h && across < 0.16f * h;
                }
                if (inside)
                {
                    own.Add(t[i]);
                    own.Add(t[i + 1]);
                    own.Add(t[i + 2]);
                }
            }
            // With no neck triangles found, nothing is pushed and the helm stays as it is.
            if (own.Count == 0) return null;

            Vector3[] src = helm.vertices, o = new Vector3[src.Length];
            // Helm vertices carried into body bind space, where the skin vertices lie.
            for (int i = 0; i < src.Length; i++) o[i] = wl.MultiplyPoint3x4(src[i]);

            // How far outside the skin each helm vertex must lie, how far a skin triangle is searched
            // for, and the weld distance.
            float ex = (helm.name.Contains("HuldrHelm") ? Dev.Get("helmchin.huldr", 0.018f) : 0.007f) * h;
            float span = 0.03f * h, weld = 0.0007f * h;

            // Vertices at the same position share one cell, so split edges move together.
            int n = o.Length;
            Dictionary<Vector3Int, int> sel = new Dictionary<Vector3Int, int>();
            int[] prov = new int[n];
            int cells = 0;
            for (int v2 = 0; v2 < n; v2++)
            {
                // Rounds positions to cells one weld wide, 0.0007 at h 1. Vertices that round to
                // the same cell share one push.
                Vector3Int k = new Vector3Int(Mathf.RoundToInt(o[v2].x / weld), Mathf.RoundToInt(o[v2].y / weld), Mathf.RoundToInt(o[v2].z / weld));
                if (!sel.TryGetValue(k, out int idk))
                {
                    idk = cells++;
                    sel[k] = idk;
                }
                prov[v2] = idk;
            }
            float[] push = new float[cells];
            Vector3[] dirs = new Vector3[cells];
            bool[] moved = new bool[cells], seen = new bool[cells];
            for (int i = 0; i < n; i++)
            {
                int w = prov[i];
                // Each cell is measured once, from the first vertex that falls in it.
                if (seen[w]) continue;
                seen[w] = true;
                Vector3 p = o[i];
                float best = span * span;
                Vector3 c = Vector3.zero, dir = Vector3.zero;
                bool hit = false;
                for (int k = 0; k + 2 < own.Count; k += 3)
                {
                    Vector3 a = v[own[k]], b = v[own[k + 1]], cc = v[own[k + 2]];
                    // A triangle whose centroid lies more than 0.1·h away is skipped before the
                    // exact closest-point test, and only hits within span count.
                    if ((((a + b + cc) / 3f) - p).sqrMagnitude > 0.01f * h * h) continue;

                    Vector3 q = NeckFit.Closest(p, a, b, cc, out Vector3 bary), nrm = (nm[own[k]] * bary.x + nm[own[k + 1]] * bary.y + nm[own[k + 2]] * bary.z).normalized;
                    float d = (q - p).sqrMagnitude;
                    if (d >= best) continue;
                    best = d;
                    c = q;
                    dir = nrm;
                    hit = true;
                }
                if (!hit) continue;
                moved[w] = true;
                dirs[w] = dir;
                // dx is the height above the skin along its normal. A vertex already ex or more
                // outside gets no push but stays marked as moved, so it still takes part in the
                // spreading.
                float dx = Vector3.Dot(p - c, dir);
                if (dx < ex) push[w] = ex - dx;
            }

            // The push is spread to neighbouring cells over five rounds, so the rim eases out.
            List<int>[] nb = new List<int>[cells];
            int[] tr = helm.triangles;
            for (int i = 0; i + 2 < tr.Length; i += 3)
            {
                int a = prov[tr[i]], b = prov[tr[i + 1]], cc = prov[tr[i + 2]];
                // Only triangles touching a moved cell build neighbour lists. A neighbour is
                // listed once for each triangle it shares, which weights the average.
                if (!moved[a] && !moved[b] && !moved[cc]) continue;
                if (nb[a] == null) nb[a] = new List<int>();
                if (nb[b] == null) nb[b] = new List<int>();
                if (nb[cc] == null) nb[cc] = new List<int>();
                nb[a].Add(b);
                nb[a].Add(cc);
                nb[b].Add(a);
                nb[b].Add(cc);
                nb[cc].Add(a);
                nb[cc].Add(b);
            }
            for (int rd = 0; rd < 5; rd++)
            {
                // Each round reads the previous round's values, so the order of the cells does not
                // matter.
                float[] next = (float[])push.Clone();
                for (int w = 0; w < cells; w++)
                    if (moved[w] && nb[w] != null)
                    {
                        float s = 0;
                        foreach (int k in nb[w]) s += push[k];
                        // A cell keeps whichever is larger, its own push or 70% of its neighbours'
                        // average; neighbours at 0.01, 0.01 and 0 give about 0.0047. Pushes never
                        // shrink.
                        next[w] = Mathf.Max(push[w], 0.7f * s / nb[w].Count);
                    }
                push = next;
            }

            // Each vertex is moved by its own amount along the skin normal found for it.
            int pushed = 0;
            Vector3[] vs = (Vector3[])src.Clone();
            for (int i = 0; i < n; i++)
            {
                int w = prov[i];
                // Pushes under 0.0004·h are dropped.
                if (!moved[w] || push[w] < 0.0004f * h) continue;
                // The move is made in body space, then carried back to helm bind space with Inv.
                vs[i] = Inv.MultiplyPoint3x4(o[i] + dirs[w] * push[w]);
                pushed++;
            }
            if (pushed == 0)
            {
                Plugin.Log.LogInfo("Helm chin: " + helm.name + ": nothing lies in the chin or neck.");
                return null;
            }

            // The copy keeps the source's name and everything else; only the vertices and the
            // bounds are replaced.
            Mesh r = UnityEngine.Object.Instantiate(helm);
            r.name = helm.name;
            r.vertices = vs;
            r.RecalculateBounds();
            Plugin.Log.LogInfo("Helm chin: " + helm.name + ": " + pushed + " vertices of the scarf moved out to lie on the vanilla chin and neck.");
            return r;
        }
    }
}
