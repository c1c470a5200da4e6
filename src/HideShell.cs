/*
 * Adds one HideShellSync to each trousers renderer when Dev.Get for norse.oldmodel is above zero.
 * Separately, it builds once per trousers mesh a skinned mesh that repeats the mesh's plain dark
 * triangles just outside them. The triangles come from a UV mask and are widened by any neighbour
 * sharing a corner position. Their vertices are copied with their bone weights, moved out along
 * their normals, and passed with the hips and neck positions to BodyCut.FurUv. For caches each
 * result, null included, by source mesh.
 */
using UnityEngine;
using System.Collections.Generic;
using Jotunn.Managers;

namespace ArmorSet
{
    // Draws the plain dark triangles of the trousers again as a thin shell just outside them,
    // textured as hide.
    internal static class HideShell
    {
        /// <summary>
        /// Setup returns at once for a renderer whose object has this name.
        /// </summary>
        internal const string ChildName = "ArmorSetHideShell";

        public static void Setup(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null || !smr.sharedMesh.name.Contains("NorseBoneLegs")) return;
            if (smr.gameObject.name == ChildName) return;
            if (smr.gameObject.name == "ArmorSetSkirtClothPart") return;
            if (Dev.Get("norse.oldmodel", 0f) <= 0f) return;
            // One HideShellSync per renderer; Sync is called right after Smr is set.
            if (smr.GetComponent<HideShellSync>() != null) return;
            HideShellSync hs = smr.gameObject.AddComponent<HideShellSync>();
            hs.Smr = smr;
            hs.Sync();
        }

        // Shells already built, by the trousers mesh they were built from. A build that failed or found
        // nothing is kept as null, so it is not tried again.
        internal static Mesh For(Mesh shown, Transform[] bones)
        {
            if (shown == null) return null;
            // A cached null is returned at once as well.
            if (Shells.TryGetValue(shown, out Mesh m)) return m;
            Mesh built = null;
            try { built = Build(shown, bones); }
            catch (System.Exception ex) { Plugin.Log.LogWarning("Hide over the trousers: " + shown.name + ": " + ex.GetType().Name + ": " + ex.Message); }
            Shells[shown] = built;        // and a failure too, or every Update remakes it
            return built;
        }

        private static readonly Dictionary<Mesh, Mesh> Shells = new Dictionary<Mesh, Mesh>();

        private static int Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null && bones[i].name == name) return i;
            }
            return -1;
        }

        private static Mesh Build(Mesh src, Transform[] bones)
        {
            if (!src.isReadable || bones == null) return null;
            // Fewer than 100 marked triangles counts as none found.
            bool[][] zone = UvParts.TriMask(src, "nshorts", out int count);
            if (zone == null || count < 100)
            {
                Plugin.Log.LogInfo("Hide over the trousers: " + src.name + ": only " + count + " of the plain dark triangles found; nothing drawn over them.");
                return null;
            }

            Matrix4x4[] bp = src.bindposes;
            int hips = Find(bones, "Hips"), neck = Find(bones, "Neck");
            // Both bones must be found and have a bindpose, or nothing is built.
            if (hips < 0 || neck < 0 || hips >= bp.Length || neck >= bp.Length) return null;
            // Sized to the hips-to-neck gap, the same way HelmChin sizes itself.
            Vector3 mtHips = bp[hips].inverse.MultiplyPoint3x4(Vector3.zero), mtNeck = bp[neck].inverse.MultiplyPoint3x4(Vector3.zero);
            float h = (mtNeck - mtHips).magnitude / 0.698f;

            Vector3[] v = src.vertices, nms = src.normals;
            BoneWeight[] bw = src.boneWeights;
            // Vertices without bone weights cannot be skinned, so the build stops.
            if (bw == null || bw.Length != v.Length) return null;
            // Missing normals are allowed; the shell vertices then sit on the trousers with zero
            // normals.
            bool have = nms != null && nms.Length == v.Length;

            // 0.5 mm weld: triangles that touch the marked ones at a shared position are covered too.
            float span = 0.0005f * h;
            System.Func<Vector3, Vector3Int> cellOf = p => new Vector3Int(
                Mathf.RoundToInt(p.x / span),
                Mathf.RoundToInt(p.y / span),
                Mathf.RoundToInt(p.z / span));
            // Holds the cells of every corner of a marked triangle. The next pass marks unmarked
            // triangles that have a corner in one of these cells; topOf is not updated there, so
            // only one ring is added.
            HashSet<Vector3Int> topOf = new HashSet<Vector3Int>();
            for (int s = 0; s < src.subMeshCount && s < zone.Length; s++)
            {
                int[] t = src.GetTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                    if (zone[s][i / 3])
                    {
                        topOf.Add(cellOf(v[t[i]]));
                        topOf.Add(cellOf(v[t[i + 1]]));
                        topOf.Add(cellOf(v[t[i + 2]]));
                    }
            }
            int added = 0;
            for (int s = 0; s < src.subMeshCount && s < zone.Length; s++)
            {
                int[] t = src.GetTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    // Triangles already marked are skipped, so added counts only the border ones.
                    if (zone[s][i / 3]) continue;
                    if (topOf.Contains(cellOf(v[t[i]])) || topOf.Contains(cellOf(v[t[i + 1]])) || topOf.Contains(cellOf(v[t[i + 2]])))
                    {
                        zone[s][i / 3] = true;
                        added++;
                    }
                }
            }
            count += added;
            Plugin.Log.LogInfo("Hide over the trousers: " + src.name + ": " + added + " triangles along the border covered too.");

            // The output shell: only the vertices these triangles use, with their own skinning.
            Dictionary<int, int> map = new Dictionary<int, int>();
            List<Vector3> pos = new List<Vector3>(), dir = new List<Vector3>();
            List<BoneWeight> bws = new List<BoneWeight>();
            List<int> tris = new List<int>(count * 3);
            for (int s = 0; s < src.subMeshCount && s < zone.Length; s++)
            {
                int[] t = src.GetTriangles(s);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    if (!zone[s][i / 3]) continue;
                    for (int j = 0; j < 3; j++)
                    {
                        int s2 = t[i + j];
                        // Each source vertex is copied once and reused by every shell triangle
                        // that uses it.
                        if (!map.TryGetValue(s2, out int d))
                        {
                            d = pos.Count;
                            map[s2] = d;
                            Vector3 nn = have && nms[s2].sqrMagnitude > 1e-12f ? nms[s2].normalized : Vector3.zero;
                            pos.Add(v[s2] + nn * (0.002f * h));   // kept 2 mm off the trousers
                            dir.Add(nn);
                            bws.Add(bw[s2]);
                        }
                        tris.Add(d);
                    }
                }
            }

            Mesh m = new Mesh { name = "ArmorSetHideShellMesh" };
            // 32-bit indices are used once the index count passes 65000.
            m.indexFormat = tris.Count > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            m.SetVertices(pos);
            m.SetNormals(dir);
            m.boneWeights = bws.ToArray();
            // Uses the source's bindposes, so the copied bone weights keep their meaning.
            m.bindposes = bp;
            m.triangles = tris.ToArray();
            m.RecalculateBounds();
            BodyCut.FurUv(m, mtHips, mtNeck);
            Plugin.Log.LogInfo("Hide over the trousers: " + src.name + ": " + count + " plain dark triangles of the upper legs and hips drawn again with hide, 2 mm outside themselves.");
            return m;
        }
    }
}
