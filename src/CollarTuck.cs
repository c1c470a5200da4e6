/*
 * Draws a flaring collar in round the neck. Apply welds coincident vertices (seams and the back
 * copies of a double-sided mesh), counts how many distinct faces use each welded edge, and joins
 * the edges used by one face only into open rims. The rim whose middle sits on the neck's axis
 * (from the Neck joint towards the Head joint) is the collar opening; armholes and hems lie off
 * it. Each collar rim point farther from the axis than the tuck radius is drawn in by a share of
 * the excess, and the vertices just below the rim follow with a share that fades over a short band,
 * so the rim folds in smoothly instead of standing off the neck. Distances scale with the
 * hips-to-neck length. Only vertices move; each shared mesh is handled once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // Tucks the open top of a chest piece's collar in towards the neck.
    internal static class CollarTuck
    {
        /// <summary>
        /// Meshes already handled; a mesh is added before the work, so one that throws or is
        /// unreadable is not tried again.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        internal static void Apply(SkinnedMeshRenderer smr)
        {
            Mesh mesh = smr != null ? smr.sharedMesh : null;
            // The collars are fitted round the full neck only.
            if (!Plugin.NeckFull || mesh == null || Done.Contains(mesh)) return;
            if (!mesh.name.Contains("Chest") || mesh.name.Contains("_skirt") || mesh.name.Contains("Underlay")) return;
            Done.Add(mesh);
            if (Dev.Get(mesh.name, "collartuck", 1f) <= 0f) return;
            try
            {
                if (mesh.isReadable) Tuck(mesh, smr.bones);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Collar tuck: " + mesh.name + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Tuck(Mesh mesh, Transform[] bones)
        {
            if (!CollarFloor.NeckAxis(mesh, bones, out Vector3 N, out Vector3 axis, out float unit)) return;
            Vector3[] v = mesh.vertices;
            int n = v.Length;
            if (n == 0) return;

            // Welded points: one id per weld cell, with a position standing for it.
            var ids = new Dictionary<Vector3Int, int>();
            var id = new int[n];
            var pos = new List<Vector3>();
            float weld = 0.001f * unit;
            for (int i = 0; i < n; i++)
            {
                var k = new Vector3Int(Mathf.RoundToInt(v[i].x / weld), Mathf.RoundToInt(v[i].y / weld), Mathf.RoundToInt(v[i].z / weld));
                if (!ids.TryGetValue(k, out int p)) { p = pos.Count; ids[k] = p; pos.Add(v[i]); }
                id[i] = p;
            }
            int m = pos.Count;
            // Distinct faces (a front and its back copy are one face), then how many use each edge.
            var faces = new HashSet<(int, int, int)>();
            var edges = new Dictionary<long, int>();
            void Edge(int a, int b)
            {
                long e = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                edges.TryGetValue(e, out int c);
                edges[e] = c + 1;
            }
            int[] tris = mesh.triangles;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = id[tris[t]], b = id[tris[t + 1]], c = id[tris[t + 2]];
                if (a == b || b == c || c == a) continue;
                int lo = Mathf.Min(a, Mathf.Min(b, c)), hi = Mathf.Max(a, Mathf.Max(b, c));
                if (!faces.Add((lo, a + b + c - lo - hi, hi))) continue;
                Edge(a, b); Edge(b, c); Edge(c, a);
            }
            // Open rims: edges of one face, joined into loops.
            var par = new int[m];
            for (int i = 0; i < m; i++) par[i] = i;
            var rim = new bool[m];
            foreach (var kv in edges)
            {
                if (kv.Value != 1) continue;
                int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xffffffff);
                rim[a] = rim[b] = true;
                int ra = StudAnchor.Root(par, a), rb = StudAnchor.Root(par, b);
                if (ra != rb) par[rb] = ra;
            }
            var sum = new Dictionary<int, Vector3>();
            var cnt = new Dictionary<int, int>();
            for (int p = 0; p < m; p++)
            {
                if (!rim[p]) continue;
                int r = StudAnchor.Root(par, p);
                sum.TryGetValue(r, out Vector3 s); sum[r] = s + pos[p];
                cnt.TryGetValue(r, out int c); cnt[r] = c + 1;
            }
            float Height(Vector3 q) => Vector3.Dot(q - N, axis);
            Vector3 Radial(Vector3 q) { Vector3 d = q - N; return d - axis * Vector3.Dot(d, axis); }
            // The collar: a rim centred on the neck's axis (within 8 cm), from 12 cm below the
            // neck joint to 25 cm above it.
            var collar = new HashSet<int>();
            foreach (var kv in sum)
            {
                Vector3 mid = kv.Value / cnt[kv.Key];
                float h = Height(mid);
                if (Radial(mid).magnitude < 0.08f * unit && h > -0.12f * unit && h < 0.25f * unit) collar.Add(kv.Key);
            }
            if (collar.Count == 0) return;
            // Rim points beyond 10 cm from the axis come in by half their excess.
            float reach = Dev.Get("collar.tuckr", 0.10f) * unit, share = Mathf.Clamp01(Dev.Get("collar.tuck", 0.5f));
            var shift = new Dictionary<int, Vector3>();
            for (int p = 0; p < m; p++)
            {
                if (!rim[p] || !collar.Contains(StudAnchor.Root(par, p))) continue;
                Vector3 rad = Radial(pos[p]);
                float r = rad.magnitude;
                if (r <= reach) continue;
                shift[p] = -rad / r * ((r - reach) * share);
            }
            if (shift.Count == 0) return;
            // The points beside the rim follow the nearest tucked rim point, fading out over 4 cm.
            float band = 0.04f * unit;
            var move = new Vector3[m];
            int rimMoved = shift.Count, near = 0;
            foreach (var kv in shift) move[kv.Key] = kv.Value;
            for (int p = 0; p < m; p++)
            {
                if (shift.ContainsKey(p)) continue;
                // Only the neighbourhood of the collar is searched.
                float hp = Height(pos[p]);
                if (hp < -0.2f * unit || hp > 0.35f * unit || Radial(pos[p]).magnitude > 0.35f * unit) continue;
                float best = band;
                Vector3 d = Vector3.zero;
                foreach (var kv in shift)
                {
                    float dist = (pos[kv.Key] - pos[p]).magnitude;
                    if (dist < best) { best = dist; d = kv.Value; }
                }
                if (best >= band) continue;
                move[p] = d * (1f - best / band);
                near++;
            }
            for (int i = 0; i < n; i++) v[i] += move[id[i]];
            mesh.vertices = v;
            mesh.RecalculateBounds();
            Plugin.Log.LogInfo("Collar tuck: " + mesh.name + ": " + rimMoved + " rim points of the collar tucked in toward the neck, " + near + " beside them follow.");
        }
    }
}
