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

        private static void Fit(Mesh mesh, Transform[] bones)
        {
            Matrix4x4[] bind = mesh.bindposes;
            int neck = ArmFit.Find(bones, "Neck"), hips = ArmFit.Find(bones, "Hips");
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

            // Pieces as in KneeCap; the coat is the largest.
            int[] root = KneeCap.Pieces(v, tris, 0.001f * unit, out var count, out var lo, out var hi, out int coat);
            HashSet<int> taken = KneeCap.Taken(root, bw, bones, mesh.colors);
            var top = new Dictionary<int, int>();
            for (int i = 0; i < n; i++)
            {
                // The top of a piece is its highest vertex along the hips-to-neck line.
                if (!top.TryGetValue(root[i], out int at) || Vector3.Dot(v[i] - v[at], up) > 0f) top[root[i]] = i;
            }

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
