/*
 * Finds named costume parts in a mesh by turning each vertex's texture coordinate into a 32-bit
 * grid key and comparing it with base64 lists decoded once and cached. Vertex lists mark a
 * triangle when all three corners hit, and triangle lists mark it when the hash of its sorted
 * corner keys is present. Results come back as one bool per triangle per sub-mesh. Pieces welds
 * the matched triangles into rigid groups, while SplitKeys doubles shared vertices so the key
 * triangles move apart from the coat, rebuilding every vertex channel in a copied mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace ArmorSet
{
    // Named pieces of the shipped models, recognised by the texture coordinates
    // of their vertices or by hashes of their triangles.
    internal static partial class UvParts
    {
        /// <summary>
        /// Decoded vertex-key sets, keyed by the hash of all their source strings joined, so each
        /// combination of lists is decoded once and cached separately.
        /// </summary>
        private static readonly Dictionary<string, HashSet<long>> Sets = new Dictionary<string, HashSet<long>>();
        /// <summary>
        /// Decoded triangle-hash sets, cached the same way, keyed by string length and hash.
        /// </summary>
        private static readonly Dictionary<string, HashSet<ulong>> SetsT = new Dictionary<string, HashSet<ulong>>();

        // Triangle hashes, eight bytes each, cached by the length and hash of the data.
        private static HashSet<ulong> SetT(string data)
        {
            string key = data.Length + ":" + data.GetHashCode();
            if (SetsT.TryGetValue(key, out var s)) return s;
            s = new HashSet<ulong>();
            var b = Convert.FromBase64String(data);
            // Trailing bytes that do not fill a whole eight-byte value are ignored; values are
            // read in the machine's byte order.
            for (int i = 0; i + 7 < b.Length; i += 8)
                s.Add(BitConverter.ToUInt64(b, i));
            SetsT[key] = s;
            return s;
        }

        // Which triangles of a sub-mesh are the part, by the hash of their three
        // sorted corner keys.
        private static bool[][] MatchT(Mesh src, HashSet<ulong> set, out int found)
        {
            found = 0;
            var uv = src.uv;
            int n = src.vertexCount;
            // Without one texture coordinate per vertex nothing can be matched, and callers treat
            // null as no part found.
            if (uv == null || uv.Length != n) return null;
            var keys = new ulong[n];
            // Keys are computed once per vertex so shared corners are not recomputed for every
            // triangle.
            for (int i = 0; i < n; i++) keys[i] = (ulong)Key(uv[i]);
            var subs = new bool[src.subMeshCount][];
            for (int s = 0; s < src.subMeshCount; s++)
            {
                var t = src.GetTriangles(s);
                var arr = new bool[t.Length / 3];
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    ulong a = keys[t[k]], b = keys[t[k + 1]], c = keys[t[k + 2]];
                    // Three compare-and-swaps sort the keys ascending, so the hash does not depend
                    // on corner order or winding.
                    if (a > b) { var x = a; a = b; b = x; }
                    if (b > c) { var x = b; b = c; c = x; }
                    if (a > b) { var x = a; a = b; b = x; }
                    // FNV-1a style hashing over the three sorted keys; the set must hold hashes
                    // built the same way.
                    ulong h = 1469598103934665603UL;
                    h = (h ^ a) * 1099511628211UL;
                    h = (h ^ b) * 1099511628211UL;
                    h = (h ^ c) * 1099511628211UL;
                    // found counts matches across all sub-meshes, not per sub-mesh.
                    if (set.Contains(h)) { arr[k / 3] = true; found++; }
                }
                subs[s] = arr;
            }
            return subs;
        }

        internal static HashSet<long> Set(params string[] data)
        {
            // The combined key makes Set(FellwalkerKeys) and Set(FellwalkerKeys, FellwalkerHook)
            // separate cache entries.
            string key = string.Join("|", data).GetHashCode().ToString();
            if (Sets.TryGetValue(key, out var s)) return s;
            s = new HashSet<long>();
            foreach (var d in data)
            {
                var b = Convert.FromBase64String(d);
                for (int i = 0; i + 3 < b.Length; i += 4)
                {
                    // Each four bytes are two little-endian 16-bit values, u then v, for example
                    // 00 40 FF FF gives u 16384, v 65535 and key 16384*65536+65535 = 1073807359.
                    long u = (long)b[i] | ((long)b[i + 1] << 8);
                    long v = (long)b[i + 2] | ((long)b[i + 3] << 8);
                    s.Add(u * 65536L + v);
                }
            }
            Sets[key] = s;
            return s;
        }

        /// <summary>
        /// Scales each coordinate to 0..65535, clamps it and packs u in the high half, for example
        /// (0.25, 1.0) gives 16384 and 65535, so 1073807359, the same key the byte example above
        /// decodes to.
        /// </summary>
        internal static long Key(Vector2 p) =>
            (long)Mathf.Clamp(Mathf.RoundToInt(p.x * 65535f), 0, 65535) * 65536L +
            Mathf.Clamp(Mathf.RoundToInt(p.y * 65535f), 0, 65535);

        // Which triangles of a sub-mesh are the part. Every corner has to sit on an
        // atlas location of this part, so a triangle that reaches out of it is left out.
        private static bool[][] Match(Mesh src, HashSet<long> set, out int found)
        {
            found = 0;
            var uv = src.uv;
            int n = src.vertexCount;
            if (uv == null || uv.Length != n) return null;
            var hit = new bool[n];
            // Vertex hits are tested once up front, and a triangle then needs only three lookups.
            for (int i = 0; i < n; i++) hit[i] = set.Contains(Key(uv[i]));
            var subs = new bool[src.subMeshCount][];
            for (int s = 0; s < src.subMeshCount; s++)
            {
                var t = src.GetTriangles(s);
                var arr = new bool[t.Length / 3];
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    if (hit[t[k]] && hit[t[k + 1]] && hit[t[k + 2]]) { arr[k / 3] = true; found++; }
                }
                subs[s] = arr;
            }
            return subs;
        }

        // Per-vertex masks for the named pieces of the shipped model.
        internal static bool[] VertMask(Mesh src, string which)
        {
            // Only these two names have vertex lists, and any other name returns null.
            var set = which == "vvest" ? Set(VellfariVest)
                    : which == "fwribs" ? Set(FellwalkerRibs) : null;
            if (set == null || src == null) return null;
            var uv = src.uv;
            int n = src.vertexCount;
            if (uv == null || uv.Length != n) return null;
            var mask = new bool[n];
            for (int i = 0; i < n; i++) mask[i] = set.Contains(Key(uv[i]));
            return mask;
        }

        internal static bool[][] TriMask(Mesh src, string which, out int found)
        {
            found = 0;
            // The old-model pieces are only looked for when the old model is switched on.
            if ((which == "nbones" || which == "neyes" || which == "nshorts") &&
                !(Dev.Get("norse.oldmodel", 0f) > 0f))
                return null;
            if (which == "keys")
                return Match(src, Set(FellwalkerKeys, FellwalkerHook), out found);
            if (which == "knife")
                return Match(src, Set(HuldrKnife, HuldrKnifeAll), out found);
            if (which == "nbones")
                return Match(src, Set(NorseBones), out found);
            if (which == "vpanel")
                return MatchT(src, SetT(VellfariPanelT), out found);
            if (which == "neyes")
                return Match(src, Set(NorseEyes), out found);
            if (which == "vstraps")
                return MatchT(src, SetT(VellfariStrapsT), out found);
            if (which == "fwflapL")
                return MatchT(src, SetT(FellwalkerFlapL), out found);
            if (which == "fwflapR")
                return MatchT(src, SetT(FellwalkerFlapR), out found);
            if (which == "thokvial")
                return Match(src, Set(ThokVial), out found);
            if (which == "thokscar")
                return Match(src, Set(ThokScar), out found);
            if (which == "nshorts")
                return Match(src, Set(NorseShorts), out found);
            return null;
        }

        // The plates of the old kilt, as welded pieces, when the old model is switched on.
        public static List<List<int>> NorsePlates(Mesh src, float weld)
        {
            if (Dev.Get("norse.oldmodel", 0f) > 0f)
            {
                // Fewer than 20 matched triangles leaves the kilt plates unchanged.
                return Pieces(src, weld, "Norse plates", "kept rigid on the kilt", 20, NorsePlateA, NorsePlateB);
            }
            return new List<List<int>>();
        }

        public static List<List<int>> HuldrKnifePieces(Mesh src, float weld)
        {
            return Pieces(src, weld, "Huldr knife", "kept solid on the coat", 100, HuldrKnife);
        }

        // The matched triangles, welded by position and grouped into connected
        // pieces of at least four vertices each.
        private static List<List<int>> Pieces(Mesh src, float weld, string what, string done, int minFound, params string[] data)
        {
            var pieces = new List<List<int>>();
            try
            {
                // The thresholds are in triangles: 100 for the knife, and 20 for the plates.
                var sub = Match(src, Set(data), out int found);
                if (sub == null || found < minFound)
                {
                    Plugin.Log.LogInfo(what + ": " + found + " triangles found; left as they were.");
                    return pieces;
                }
                var v = src.vertices;
                var id = new Dictionary<Vector3Int, int>();
                var vid = new Dictionary<int, int>();
                var par = new List<int>();
                // Maps a vertex index to a welded id: positions are divided by weld and rounded,
                // so with weld 0.001 a vertex at x 0.0123 falls in cell 12 and shares an id with
                // every vertex in that cell, closing UV and normal seams.
                Func<int, int> V = i =>
                {
                    if (vid.TryGetValue(i, out int r)) return r;
                    var c = new Vector3Int(Mathf.RoundToInt(v[i].x / weld), Mathf.RoundToInt(v[i].y / weld), Mathf.RoundToInt(v[i].z / weld));
                    if (!id.TryGetValue(c, out r)) { r = par.Count; id[c] = r; par.Add(r); }
                    vid[i] = r;
                    return r;
                };
                // Union-find root lookup with path halving, so long parent chains shorten as they
                // are walked.
                Func<int, int> F = x => { while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; } return x; };
                for (int s = 0; s < src.subMeshCount; s++)
                {
                    var t = src.GetTriangles(s);
                    for (int k = 0; k + 2 < t.Length; k += 3)
                    {
                        if (!sub[s][k / 3]) continue;
                        int a = V(t[k]), b = V(t[k + 1]), c = V(t[k + 2]);
                        // Joins all three corners of a matched triangle into one set, attaching
                        // the roots of b and c under the root of a.
                        par[F(b)] = F(a); par[F(c)] = F(a);
                    }
                }
                var comp = new Dictionary<int, List<int>>();
                // Only matched vertices were given ids, so each piece lists original mesh vertex
                // indices grouped by their welded root.
                foreach (var kv in vid)
                {
                    int r = F(kv.Value);
                    if (!comp.TryGetValue(r, out var l)) comp[r] = l = new List<int>();
                    l.Add(kv.Key);
                }
                foreach (var c in comp.Values)
                    if (c.Count >= 4) pieces.Add(c);
                Plugin.Log.LogInfo(what + ": " + found + " triangles in " + pieces.Count + " pieces " + done + ".");
            }
            catch (Exception ex)
            {
                // Any failure is logged and whatever was collected is returned, so the caller
                // keeps the mesh as it was.
                Plugin.Log.LogWarning(what + ": " + ex.Message);
            }
            return pieces;
        }

        // Cuts the key triangles loose from the rest of the mesh: every vertex they
        // share with other triangles is doubled. Returns the new mesh plus a flag per
        // vertex that marks the key triangles' vertices.
        public static Mesh SplitKeys(Mesh src, out bool[] keys)
        {
            keys = null;
            try
            {
                var subIn = Match(src, Set(FellwalkerKeys), out int found);
                // Below 50 matched key triangles the original mesh is returned and keys stays
                // null.
                if (subIn == null || found < 50)
                {
                    Plugin.Log.LogInfo("Fellwalker keys: only " + found + " key triangles found; left as they were.");
                    return src;
                }
                int n = src.vertexCount;
                int S = src.subMeshCount;
                var subTris = new int[S][];
                // Vertices used by any triangle outside the keys.
                var touched = new bool[n];
                // A vertex that any non-key triangle uses must be doubled, or moving the keys
                // would drag the coat along.
                for (int k = 0; k < S; k++)
                {
                    var t = src.GetTriangles(k);
                    subTris[k] = t;
                    for (int i = 0; i + 2 < t.Length; i += 3)
                        if (!subIn[k][i / 3]) { touched[t[i]] = true; touched[t[i + 1]] = true; touched[t[i + 2]] = true; }
                }

                var dup = new Dictionary<int, int>();
                var from = new List<int>();
                for (int k = 0; k < S; k++)
                {
                    var t = subTris[k];
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        if (!subIn[k][i / 3]) continue;
                        for (int c = 0; c < 3; c++)
                        {
                            int j = t[i + c];
                            // Vertices used only by key triangles keep their index and need no
                            // copy.
                            if (!touched[j]) continue;
                            // Each shared vertex gets one copy, appended after the originals; with
                            // n 1000, vertex 7 becomes 1000 and from[0] holds 7, and every key
                            // triangle using 7 is repointed to 1000.
                            if (!dup.TryGetValue(j, out int d)) { d = n + from.Count; dup.Add(j, d); from.Add(j); }
                            t[i + c] = d;
                        }
                    }
                }
                // Sized after doubling so the flags cover both original and copied vertices; a key
                // triangle marks the new indices, never the shared originals.
                keys = new bool[n + from.Count];
                for (int k = 0; k < S; k++)
                {
                    var t = subTris[k];
                    for (int i = 0; i + 2 < t.Length; i += 3)
                    {
                        if (!subIn[k][i / 3]) continue;
                        keys[t[i]] = true; keys[t[i + 1]] = true; keys[t[i + 2]] = true;
                    }
                }
                // subTris was changed in place above, so it now holds the repointed triangle
                // indices.
                var mesh = Copy(src, subTris, from, n);
                Plugin.Log.LogInfo("Fellwalker keys: " + found + " key triangles cut loose from the coat (" + from.Count + " vertices doubled); they hang from the belt.");
                return mesh;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Fellwalker keys: " + ex.Message);
                keys = null;
                return src;
            }
        }

        // A per-vertex channel grown by the doubled vertices, each copied from its source.
        private static T[] Ext<T>(T[] a, List<int> from, int n)
        {
            // A channel that is absent or not one entry per vertex yields null, and Copy then
            // leaves that channel out.
            if (a == null || a.Length != n) return null;
            var o = new T[n + from.Count];
            Array.Copy(a, o, n);
            // Each appended vertex copies every attribute of its source, so the split does not
            // show in shading or skinning.
            for (int i = 0; i < from.Count; i++) o[n + i] = a[from[i]];
            return o;
        }

        private static Mesh Copy(Mesh src, int[][] subTris, List<int> from, int n)
        {
            // A copy is made so the shared source mesh is left as it was.
            var m = Object.Instantiate(src);
            m.name = src.name;
            var v = Ext(src.vertices, from, n);
            var nm = Ext(src.normals, from, n);
            var t = Ext(src.tangents, from, n);
            var u = Ext(src.uv, from, n);
            var u2 = Ext(src.uv2, from, n);
            var c = Ext(src.colors, from, n);
            var w = Ext(src.boneWeights, from, n);
            // Bind poses and bounds are read before Clear, which empties the copy.
            var bp = src.bindposes;
            var b = src.bounds;
            int total = n + from.Count;
            m.Clear();
            // Above 65000 vertices 16-bit indices would not reach the new vertices, so 32-bit
            // indices are used.
            m.indexFormat = total > 65000 ? IndexFormat.UInt32 : src.indexFormat;
            // Vertices go in before triangles, since triangle indices are checked against the
            // vertex count.
            m.vertices = v;
            if (nm != null) m.normals = nm;
            if (t != null) m.tangents = t;
            if (u != null) m.uv = u;
            if (u2 != null) m.uv2 = u2;
            if (c != null) m.colors = c;
            if (w != null) m.boneWeights = w;
            m.bindposes = bp;
            m.subMeshCount = subTris.Length;
            for (int i = 0; i < subTris.Length; i++) m.SetTriangles(subTris[i], i);
            // Restores the source bounds in place of the ones computed from the new vertices.
            m.bounds = b;
            return m;
        }

        /// <summary>
        /// A fixed texture coordinate, in the same 0..1 range that Key scales to grid cells.
        /// </summary>
        internal static readonly Vector2 ThokCoatTexel = new Vector2(0.18327f, 0.53905f);
    }
}
