/*
 * Lets the loose gear of the Fellwalker coat (the rope and the pitons hung on it) swing from the
 * point it hangs from. Apply welds coincident vertices, joins triangle corners into connected
 * pieces, and takes the coat itself to be the largest piece. A loose piece larger than a stud and
 * smaller than the coat's big parts, whose top lies on the coat, hangs from there: every vertex of
 * it gets the weight of the coat vertex nearest to its top, so it moves as one with the spot it is
 * tied to instead of being stretched across the thighs and the body by the weights it was built
 * with. Pieces on helper bones (the hang panels) and lining keep theirs. Then StudAnchor puts the
 * coat's small studs on the surface under them. Each shared mesh is handled once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // The rope and pitons of the Fellwalker coat hang from where they are tied; its studs ride
    // the surface.
    internal static class RopeSwing
    {
        /// <summary>
        /// Meshes already handled; a mesh is added before the work, so one that throws or is
        /// unreadable is not tried again.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        internal static void Apply(SkinnedMeshRenderer smr)
        {
            Mesh mesh = smr != null ? smr.sharedMesh : null;
            if (mesh == null || !mesh.name.Contains("FellwalkerChest")) return;
            if (!Done.Contains(mesh) && Dev.Get("fw.rope", 1f) > 0f)
            {
                Done.Add(mesh);
                try
                {
                    if (mesh.isReadable) Fit(mesh, smr.bones);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Rope swing: " + mesh.name + ": " + e.GetType().Name + ": " + e.Message);
                }
            }
            // The studs are smaller than anything taken above, so the two never claim one piece.
            StudAnchor.Apply(smr);
        }

        private static int Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && bones[i].name == name) return i;
            return -1;
        }

        private static int Root(int[] p, int i) { while (p[i] != i) { p[i] = p[p[i]]; i = p[i]; } return i; }

        private static void Fit(Mesh mesh, Transform[] bones)
        {
            Matrix4x4[] bind = mesh.bindposes;
            int neck = Find(bones, "Neck"), hips = Find(bones, "Hips");
            if (neck < 0 || hips < 0 || Mathf.Max(neck, hips) >= bind.Length) return;
            Vector3 neckP = bind[neck].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 hipsP = bind[hips].inverse.MultiplyPoint3x4(Vector3.zero);
            float unit = (neckP - hipsP).magnitude / 0.698f;
            if (unit < 1e-6f) return;
            Vector3 up = (neckP - hipsP).normalized;
            Vector3[] v = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            int n = v.Length;
            if (bw.Length != n || n == 0) return;
            int[] tris = mesh.triangles;
            Color[] cols = mesh.colors;
            bool hc = cols != null && cols.Length == n;

            var par = new int[n];
            var cellOf = new Dictionary<Vector3Int, int>();
            float weld = 0.001f * unit;
            for (int i = 0; i < n; i++)
            {
                var k = new Vector3Int(Mathf.RoundToInt(v[i].x / weld), Mathf.RoundToInt(v[i].y / weld), Mathf.RoundToInt(v[i].z / weld));
                if (cellOf.TryGetValue(k, out int r)) par[i] = r; else { cellOf[k] = i; par[i] = i; }
            }
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = Root(par, tris[t]), b = Root(par, tris[t + 1]);
                if (a != b) par[b] = a;
                a = Root(par, tris[t]); int c = Root(par, tris[t + 2]);
                if (a != c) par[c] = a;
            }
            var root = new int[n];
            var count = new Dictionary<int, int>();
            var lo = new Dictionary<int, Vector3>();
            var hi = new Dictionary<int, Vector3>();
            var top = new Dictionary<int, int>();
            var taken = new HashSet<int>();
            for (int i = 0; i < n; i++)
            {
                int r = Root(par, i); root[i] = r;
                if (!count.ContainsKey(r)) { count[r] = 0; lo[r] = v[i]; hi[r] = v[i]; top[r] = i; }
                count[r]++; lo[r] = Vector3.Min(lo[r], v[i]); hi[r] = Vector3.Max(hi[r], v[i]);
                // The top of a piece is its highest vertex along the hips-to-neck line.
                if (Vector3.Dot(v[i] - v[top[r]], up) > 0f) top[r] = i;
                int b0 = bw[i].boneIndex0;
                if (b0 >= 0 && b0 < bones.Length && bones[b0] != null && bones[b0].name.StartsWith("ArmorSet")) taken.Add(r);
                if (hc && FitWarp.IsLining(cols[i])) taken.Add(r);
            }
            int coat = -1;
            foreach (var kv in count) if (coat < 0 || kv.Value > count[coat]) coat = kv.Key;

            // Hanging gear: more than 10 cm across (StudAnchor's studs are at most that), at most
            // 35 cm (a rope slung across the whole coat keeps its weights), its top within 4 cm of
            // the coat.
            float minSize = 0.1f * unit, maxSize = Dev.Get("fw.ropemax", 0.35f) * unit;
            float tie = Dev.Get("fw.ropetie", 0.04f) * unit;
            var grid = new Dictionary<Vector3Int, List<int>>();
            Vector3Int C(Vector3 p) => new Vector3Int(Mathf.FloorToInt(p.x / tie), Mathf.FloorToInt(p.y / tie), Mathf.FloorToInt(p.z / tie));
            for (int i = 0; i < n; i++)
            {
                if (root[i] != coat) continue;
                var k = C(v[i]);
                if (!grid.TryGetValue(k, out var l)) grid[k] = l = new List<int>();
                l.Add(i);
            }
            var hang = new Dictionary<int, int>();
            foreach (var kv in count)
            {
                int r = kv.Key;
                if (r == coat || taken.Contains(r) || kv.Value < 3) continue;
                float size = (hi[r] - lo[r]).magnitude;
                if (size <= minSize || size > maxSize) continue;
                Vector3 p = v[top[r]];
                var k = C(p);
                float best = tie * tie;
                int at = -1;
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                    if (grid.TryGetValue(new Vector3Int(k.x + dx, k.y + dy, k.z + dz), out var l))
                        foreach (int j in l)
                        {
                            float d2 = (v[j] - p).sqrMagnitude;
                            if (d2 <= best) { best = d2; at = j; }
                        }
                if (at >= 0) hang[r] = at;
            }
            if (hang.Count == 0) return;
            int verts = 0;
            for (int i = 0; i < n; i++)
                if (hang.TryGetValue(root[i], out int j)) { bw[i] = bw[j]; verts++; }
            Bounds bounds = mesh.bounds;
            mesh.boneWeights = bw;
            mesh.bounds = bounds;
            Plugin.Log.LogInfo("Rope swing: " + mesh.name + ": " + hang.Count + " pieces of rope and gear (" + verts + " vertices) hang from the spot of the coat they are tied to.");
        }
    }
}
