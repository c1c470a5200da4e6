/*
 * Smooths the knees of leg pieces. Apply welds coincident vertices and joins triangle corners into
 * connected pieces. On the large pieces (the trouser legs and boots themselves), every vertex near
 * a knee that is carried by that leg's thigh and shin gets the two shares blended along the leg:
 * all thigh 8 cm above the knee joint, all shin 8 cm below it, a smoothstep between, so the knee
 * bends over 16 cm instead of folding at the weight seam the piece was built with. Other bones keep
 * their shares. Then each small loose piece (a stud, a stitch) takes the weight of the surface
 * vertex nearest to it, so it rides with the surface under it. Knee plates (KneeCap), pieces on
 * helper bones and lining are left alone. Each shared mesh is handled once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // Thigh and shin blended over the knee, and the small loose pieces of leg pieces carried by
    // the surface they sit on.
    internal static class KneeFit
    {
        /// <summary>
        /// Meshes already handled; a mesh is added before the work, so one that throws or is
        /// unreadable is not tried again.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        internal static void Apply(SkinnedMeshRenderer smr)
        {
            Mesh mesh = smr != null ? smr.sharedMesh : null;
            if (!Plugin.SmoothKnees || mesh == null || Done.Contains(mesh)) return;
            if (!mesh.name.Contains("Legs")) return;
            Done.Add(mesh);
            if (Dev.Get(mesh.name, "kneefit", 1f) <= 0f) return;
            try
            {
                if (mesh.isReadable) Fit(mesh, smr.bones);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Knee fit: " + mesh.name + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Fit(Mesh mesh, Transform[] bones)
        {
            Matrix4x4[] bind = mesh.bindposes;
            int neck = ArmFit.Find(bones, "Neck"), hips = ArmFit.Find(bones, "Hips");
            if (neck < 0 || hips < 0 || Mathf.Max(neck, hips) >= bind.Length) return;
            Vector3 P(int i) => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            float unit = (P(neck) - P(hips)).magnitude / 0.698f;
            if (unit < 1e-6f) return;
            Vector3[] v = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            int n = v.Length;
            if (bw.Length != n || n == 0) return;
            int[] tris = mesh.triangles;

            // Pieces, as in KneeCap: welded positions joined by triangles.
            int[] root = KneeCap.Pieces(v, tris, 0.001f * unit, out var count, out var lo, out var hi, out int largest);
            HashSet<int> taken = KneeCap.Taken(root, bw, bones, mesh.colors);
            // The surface: the largest piece and every piece more than 25 cm across. Plates
            // between that and stud size keep the weights KneeCap gave them.
            float big = 0.25f * unit;
            var surface = new bool[n];
            for (int i = 0; i < n; i++)
                surface[i] = !taken.Contains(root[i]) && (root[i] == largest || (hi[root[i]] - lo[root[i]]).magnitude > big);

            // 1. The blend over each knee, 16 cm long by default.
            float half = 0.5f * Dev.Get("knee.band", 0.16f) * unit;
            float radius = Dev.Get("knee.radius", 0.2f) * unit;
            int blended = 0;
            var acc = new Dictionary<int, float>();
            if (half > 1e-6f)
                foreach (string side in new[] { "Left", "Right" })
                {
                    int up = ArmFit.Find(bones, side + "UpLeg"), knee = ArmFit.Find(bones, side + "Leg"), foot = ArmFit.Find(bones, side + "Foot");
                    if (up < 0 || knee < 0 || foot < 0 || Mathf.Max(up, Mathf.Max(knee, foot)) >= bind.Length) continue;
                    Vector3 K = P(knee);
                    Vector3 thigh = (K - P(up)).normalized, shin = (P(foot) - K).normalized;
                    // The leg's direction at the knee, halfway between thigh and shin.
                    Vector3 axis = (thigh + shin).normalized;
                    if (axis.sqrMagnitude < 0.5f) continue;
                    for (int i = 0; i < n; i++)
                    {
                        if (!surface[i]) continue;
                        Vector3 d = v[i] - K;
                        float a = Vector3.Dot(d, axis);
                        if (a < -half || a > half) continue;
                        // Only this leg: within the radius of its axis.
                        if ((d - axis * a).magnitude > radius) continue;
                        BoneWeight w = bw[i];
                        float su = ArmFit.Share(w, up), sk = ArmFit.Share(w, knee);
                        float T = su + sk;
                        // Vertices carried mostly by something else (the other leg, the hips)
                        // are not this knee's.
                        if (T < 0.5f) continue;
                        // 0 at the top of the band (all thigh), 1 at the bottom (all shin).
                        float f = ArmFit.Smooth((a + half) / (2f * half));
                        float nu = T * (1f - f), nk = T * f;
                        if (Mathf.Abs(nu - su) < 0.01f) continue;
                        acc.Clear();
                        Keep(acc, w.boneIndex0, w.weight0, up, knee);
                        Keep(acc, w.boneIndex1, w.weight1, up, knee);
                        Keep(acc, w.boneIndex2, w.weight2, up, knee);
                        Keep(acc, w.boneIndex3, w.weight3, up, knee);
                        if (nu > 1e-5f) acc[up] = nu;
                        if (nk > 1e-5f) acc[knee] = nk;
                        bw[i] = NeckFit.Top4(acc, w);
                        blended++;
                    }
                }

            // 2. Small loose pieces (3 to 300 vertices, at most 5 cm across) take the weight of the
            //    surface vertex nearest to them, when one lies within 3 cm.
            float snap = 0.03f * unit, small = Dev.Get("kneefit.small", 0.05f) * unit;
            var grid = new Dictionary<Vector3Int, List<int>>();
            Vector3Int C(Vector3 p) => new Vector3Int(Mathf.FloorToInt(p.x / snap), Mathf.FloorToInt(p.y / snap), Mathf.FloorToInt(p.z / snap));
            for (int i = 0; i < n; i++)
            {
                if (!surface[i]) continue;
                var k = C(v[i]);
                if (!grid.TryGetValue(k, out var l)) grid[k] = l = new List<int>();
                l.Add(i);
            }
            var nearest = new Dictionary<int, int>();
            var nearD = new Dictionary<int, float>();
            for (int i = 0; i < n; i++)
            {
                int r = root[i];
                if (surface[i] || taken.Contains(r) || count[r] < 3 || count[r] > 300) continue;
                if ((hi[r] - lo[r]).magnitude > small) continue;
                var k = C(v[i]);
                float best = nearD.TryGetValue(r, out float bd) ? bd : snap * snap;
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                    if (grid.TryGetValue(new Vector3Int(k.x + dx, k.y + dy, k.z + dz), out var l))
                        foreach (int j in l)
                        {
                            float d2 = (v[j] - v[i]).sqrMagnitude;
                            if (d2 <= best) { best = d2; nearest[r] = j; }
                        }
                nearD[r] = best;
            }
            for (int i = 0; i < n; i++)
                if (nearest.TryGetValue(root[i], out int j)) bw[i] = bw[j];
            if (blended == 0 && nearest.Count == 0) return;
            Bounds bounds = mesh.bounds;
            mesh.boneWeights = bw;
            mesh.bounds = bounds;
            Plugin.Log.LogInfo("Knee fit: " + mesh.name + ": " + blended + " vertices blended thigh to shin over "
                + Mathf.RoundToInt(2f * half / unit * 100f) + " cm; " + nearest.Count + " small pieces ride the surface under them.");
        }

        /// <summary>
        /// Carries a slot over unless it is one of the two bones being set again.
        /// </summary>
        private static void Keep(Dictionary<int, float> acc, int bone, float w, int a, int b)
        {
            if (w <= 0f || bone == a || bone == b) return;
            acc.TryGetValue(bone, out float c);
            acc[bone] = c + w;
        }
    }
}
