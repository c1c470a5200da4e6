/*
 * Two weight passes named for the body's skin. Apply, behind the experimental "Armor bends with
 * the body" switch, gives chest and leg pieces the bone weights of the body's own skin under them:
 * each vertex, carried into the skin's bind space through the Hips bind poses of both meshes, takes
 * the weights of the nearest vertex of the original (uncut) body mesh, found through a spatial
 * grid. Separate plates (pieces up to 20 cm across, other than the largest) then go rigid on the one
 * bone that carries most of them. The result is kept in the fit cache (FitCache.WeightsWrite under
 * a WKey of both meshes) and read back on a later start instead of searching again. SmoothOnly is
 * the armpit part alone, on by default (Dev "reskin.armpit"): ArmFit's armpit smoothing run once on
 * each chest mesh as it is after the cloth setup. Each shared mesh is handled once by each pass.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // Armor that bends with the body: weights taken from the skin, or the armpits smoothed.
    internal static class Reskin
    {
        /// <summary>
        /// Meshes Apply has handled, added before the work; SmoothOnly leaves these alone, as they
        /// carry the skin's own smooth armpit weights.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();
        /// <summary>
        /// Meshes SmoothOnly has seen, added before the work.
        /// </summary>
        private static readonly HashSet<Mesh> Smoothed = new HashSet<Mesh>();

        internal static void Apply(SkinnedMeshRenderer smr, SkinnedMeshRenderer body)
        {
            if (!Plugin.SkinFollow || smr == null || body == null) return;
            Mesh mesh = smr.sharedMesh;
            if (mesh == null || Done.Contains(mesh)) return;
            if (!mesh.name.Contains("Chest") && !mesh.name.Contains("Legs")) return;
            Done.Add(mesh);
            try
            {
                Mesh skin = BodyCut.OriginalBody(body.sharedMesh);
                if (skin == null || !skin.isReadable || !mesh.isReadable) return;
                Fit(mesh, smr.bones, skin, body.bones != null ? body.bones.Length : 0);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Reskin: " + mesh.name + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        internal static void SmoothOnly(Mesh mesh, Transform[] bones)
        {
            if (mesh == null || bones == null || Smoothed.Contains(mesh)) return;
            // Only chests have armpits; names without Chest return before being marked.
            if (!mesh.name.Contains("Chest")) return;
            Smoothed.Add(mesh);
            if (Done.Contains(mesh) || !mesh.isReadable) return;
            try
            {
                Vector3[] v = mesh.vertices;
                BoneWeight[] bw = mesh.boneWeights;
                if (bw.Length != v.Length) return;
                // Vertices the chest's own fit locked to the body stay as they are, as in ArmFit.
                int n = ArmFit.SmoothArmpits(mesh, bones, v, bw, FitWarp.LockedFor(mesh.name));
                if (n == 0) return;
                Bounds bounds = mesh.bounds;
                mesh.boneWeights = bw;
                mesh.bounds = bounds;
                Plugin.Log.LogInfo("Reskin: " + mesh.name + ": " + n + " vertices round the armpits smoothed between body and arm.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Reskin: " + mesh.name + ": armpits: " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// bodyBones is the body's bone count: skin weights point into it, and the armor's bones
        /// past it are helper bones of its own rigs.
        /// </summary>
        private static void Fit(Mesh mesh, Transform[] bones, Mesh skin, int bodyBones)
        {
            Matrix4x4[] bind = mesh.bindposes, sb = skin.bindposes;
            int hips = ArmFit.Find(bones, "Hips"), neck = ArmFit.Find(bones, "Neck");
            if (hips < 0 || neck < 0 || Mathf.Max(hips, neck) >= bind.Length || Mathf.Max(hips, neck) >= sb.Length) return;
            // The armor was remapped onto the body's bones, so both meshes share bone indices and
            // the Hips bind poses carry armor bind space into skin bind space.
            Matrix4x4 toSkin = sb[hips].inverse * bind[hips];
            float unit = (sb[neck].inverse.MultiplyPoint3x4(Vector3.zero) - sb[hips].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude / 0.698f;
            if (unit < 1e-6f) return;
            // The key holds both meshes as they are now, this build and the double-sided switch.
            long key = FitCache.WKey(mesh, skin, "reskin", Plugin.DoubleSided ? 1 : 0);
            if (FitCache.WeightsRead("reskin", mesh, null, key, true))
            {
                Plugin.Log.LogInfo("Reskin: " + mesh.name + ": the body's weights read from the cache.");
                return;
            }
            Vector3[] v = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            int n = v.Length;
            Vector3[] sv = skin.vertices;
            BoneWeight[] sw = skin.boneWeights;
            if (bw.Length != n || sw.Length != sv.Length || sv.Length == 0) return;

            // The skin in a grid of 5 cm cells; the search widens ring by ring up to 25 cm.
            float cell = 0.05f * unit;
            const int rings = 5;
            var grid = new Dictionary<Vector3Int, List<int>>();
            Vector3Int C(Vector3 p) => new Vector3Int(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell));
            for (int j = 0; j < sv.Length; j++)
            {
                var k = C(sv[j]);
                if (!grid.TryGetValue(k, out var l)) grid[k] = l = new List<int>();
                l.Add(j);
            }
            bool Helper(int b) => b >= bodyBones || (b >= 0 && b < bones.Length && bones[b] != null && bones[b].name.StartsWith("ArmorSet"));
            int took = 0;
            var own = new bool[n];
            for (int i = 0; i < n; i++)
            {
                // Vertices on helper bones (hang panels, hip blends, coat pushes) keep their rigs.
                BoneWeight w = bw[i];
                if ((w.weight0 > 0f && Helper(w.boneIndex0)) || (w.weight1 > 0f && Helper(w.boneIndex1))
                    || (w.weight2 > 0f && Helper(w.boneIndex2)) || (w.weight3 > 0f && Helper(w.boneIndex3))) continue;
                Vector3 p = toSkin.MultiplyPoint3x4(v[i]);
                var c = C(p);
                int best = -1;
                float bestD = float.MaxValue;
                // A hit in ring r may still lose to one in ring r + 1 (a cell's corner lies
                // farther than the next ring's face), so one more ring is searched after it.
                for (int r = 0, stop = rings; r <= stop; r++)
                {
                    for (int dx = -r; dx <= r; dx++) for (int dy = -r; dy <= r; dy++) for (int dz = -r; dz <= r; dz++)
                    {
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Max(Mathf.Abs(dy), Mathf.Abs(dz))) != r) continue;
                        if (!grid.TryGetValue(new Vector3Int(c.x + dx, c.y + dy, c.z + dz), out var l)) continue;
                        foreach (int j in l)
                        {
                            float d2 = (sv[j] - p).sqrMagnitude;
                            if (d2 < bestD) { bestD = d2; best = j; }
                        }
                    }
                    if (best >= 0 && stop > r + 1) stop = r + 1;
                }
                if (best < 0) continue; // nothing of the body within reach: the piece's own weights
                bw[i] = sw[best];
                own[i] = true;
                took++;
            }
            if (took == 0) return;

            // Separate plates: pieces other than the largest, at most 20 cm across, go rigid on the
            // bone that now carries most of them.
            int[] root = KneeCap.Pieces(v, mesh.triangles, 0.001f * unit, out var count, out var lo, out var hi, out int largest);
            // A piece that kept any vertex on a helper bone is left as it is.
            var mixed = new HashSet<int>();
            for (int i = 0; i < n; i++)
                if (!own[i]) mixed.Add(root[i]);
            float plate = Dev.Get("reskin.plate", 0.2f) * unit;
            var load = new Dictionary<int, Dictionary<int, float>>();
            for (int i = 0; i < n; i++)
            {
                int r = root[i];
                if (r == largest || mixed.Contains(r) || (hi[r] - lo[r]).magnitude > plate) continue;
                if (!load.TryGetValue(r, out var a)) load[r] = a = new Dictionary<int, float>();
                BoneWeight w = bw[i];
                KneeCap.Add(a, w.boneIndex0, w.weight0); KneeCap.Add(a, w.boneIndex1, w.weight1);
                KneeCap.Add(a, w.boneIndex2, w.weight2); KneeCap.Add(a, w.boneIndex3, w.weight3);
            }
            var rigid = new Dictionary<int, int>();
            foreach (var kv in load)
            {
                int top = -1; float most = 0f;
                foreach (var b in kv.Value) if (b.Value > most) { most = b.Value; top = b.Key; }
                if (top >= 0) rigid[kv.Key] = top;
            }
            for (int i = 0; i < n; i++)
                if (rigid.TryGetValue(root[i], out int b))
                    bw[i] = new BoneWeight { boneIndex0 = b, weight0 = 1f };
            Bounds bounds = mesh.bounds;
            mesh.boneWeights = bw;
            mesh.bounds = bounds;
            FitCache.WeightsWrite("reskin", mesh, null, key);
            Plugin.Log.LogInfo("Reskin: " + mesh.name + ": " + took + " vertices take the body's weights; " + rigid.Count + " separate plates rigid on one bone.");
        }
    }
}
