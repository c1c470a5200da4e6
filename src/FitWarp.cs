/*
 * Reshapes armour meshes onto the body using binary fit tables from a "fit" folder beside the
 * plugin assembly, one table per mesh name, in two calls: Apply first, then ApplyWeights once the
 * bones are known. Apply loads the table's samples into a hashed grid and works out how the mesh's
 * axes line up with the body's. It moves each vertex by its nearest sample's displacement and
 * stores, under the mesh name, each vertex's row, the raw table and that axis mapping.
 * ApplyWeights needs those stored values: it copies sample weights onto the bones, marks weighted
 * vertices as locked, then lets AddPieces append lining geometry mapped back through the stored
 * mapping. IsLining, IsLiningVertex, LockedFor and Has let other code recognise the results by
 * mesh name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ArmorSet;

/// Refit a piece's mesh against the body from its fit table (fit/NAME.fit).
///
/// Each vertex takes the displacement of the nearest sample in the table. The table may also
/// carry the weights of those samples, which are handed to the vertices, and added lining pieces,
/// which are appended to the mesh.
internal static class FitWarp
{
    // The vertex colour added lining vertices get; IsLining tests for it.
    internal static readonly Color LiningMark = new Color(1f, 1f, 0.98f, 1f);

    private static string _dir;
    private static bool? _on;
    /// <summary>
    /// Worked out once; when the assembly location has no directory part, the path falls back to
    /// the relative "fit".
    /// </summary>
    private static string Dir => _dir ??= Path.Combine(Path.GetDirectoryName(typeof(FitWarp).Assembly.Location) ?? "", "fit");
    /// <summary>
    /// Checked once and then cached, so a table folder that appears later is not seen again in this
    /// process.
    /// </summary>
    public static bool On => _on ??= Directory.Exists(Dir) && Directory.GetFiles(Dir, "*.fit").Length > 0;
    public static bool Has(string meshName) => Applied.Contains(meshName);
    /// <summary>
    /// Holds a name only after Apply finished moving its vertices.
    /// </summary>
    private static readonly HashSet<string> Applied = new();                 // the names that were reshaped
    /// <summary>
    /// One entry per vertex in the mesh's original vertex order: the table row it matched, or -1.
    /// </summary>
    private static readonly Dictionary<string, int[]>  RowOf  = new();
    private static readonly Dictionary<string, byte[]> Tables = new();        // the tables, kept for ApplyWeights
    /// <summary>
    /// LiningMark passes this test (1 and 1 above 0.99, blue 0.98 between 0.97 and 0.99), while
    /// plain white fails it because its blue is above 0.99.
    /// </summary>
    internal static bool IsLining(Color c) => c.r > 0.99f && c.g > 0.99f && c.b > 0.97f && c.b < 0.99f;
    /// <summary>
    /// Matches by substring, and the first stored name that meshName contains wins, so one entry
    /// also serves meshes whose names extend it.
    /// </summary>
    internal static bool[] LockedFor(string meshName)
        { if (meshName == null) return null; foreach (var kv in Locked) if (meshName.Contains(kv.Key)) return kv.Value; return null; }
    internal static bool IsLiningVertex(string meshName, int i, int vertexCount)
    {
        if (meshName == null) return false;
        foreach (var kv in Linings)
            if (meshName.Contains(kv.Key)) { int k = Plugin.DoubleSided && i >= vertexCount / 2 ? i - vertexCount / 2 : i; return k >= kv.Value[0] && k < kv.Value[0] + kv.Value[1]; }
        return false;
    }
    /// <summary>
    /// Per vertex, true where the matched sample carries any weight; vertices without a row stay
    /// false.
    /// </summary>
    private static readonly Dictionary<string, bool[]> Locked = new();
    private static readonly Dictionary<string, int[]>  Linings = new();     // first added vertex and count of added vertices, per mesh
    /// <summary>
    /// Perm and Sign give which mesh axis each body axis is and its direction, Scale is body units
    /// per mesh unit, MC holds the mesh box centre and FC the body box centre.
    /// </summary>
    private class Map { public int[] Perm; public float[] Sign; public float Scale; public Vector3 MC, FC; }
    private static readonly Dictionary<string, Map> Maps = new();            // how body space maps back into the mesh, for added pieces

    private const float Cell = 5e-4f;   // the grid cell used to look samples up
    private const float Tol  = 2e-4f;   // a vertex further than this from every sample has no row

    /// <summary>
    /// Each cell index is offset by 1048576 into its own 21-bit field, so indices from -1048576 to
    /// 1048575 per axis give distinct keys.
    /// </summary>
    private static long Key(int x, int y, int z) => ((long)(x + 1048576) << 42) | ((long)(y + 1048576) << 21) | (long)(z + 1048576);

    /// <summary>
    /// Does nothing unless a table named after the mesh exists and at least nine in ten test
    /// vertices find samples; any exception is logged and the mesh is left as it was.
    /// </summary>
    public static void Apply(Mesh mesh, string name)
    {
        try
        {
            if (!On) return;
            if (name != null && name.StartsWith("Norse") && !(Dev.Get("norse.oldmodel", 0f) > 0f)) return;

            string fitPath = Path.Combine(Dir, name + ".fit");
            if (!File.Exists(fitPath)) return;
            byte[] d = File.ReadAllBytes(fitPath);
            // The 32-byte header holds the four tag bytes, the sample count N at byte 4 and six
            // floats from byte 8: two corners of the body box.
            if (d.Length < 32 || d[0] != 'A' || d[1] != 'F' || d[2] != 'I' || d[3] != 'T') { Plugin.Log.LogWarning("Refit: " + fitPath + " is not a fit table."); return; }
            int N = BitConverter.ToInt32(d, 4);
            var f = new float[6]; for (int k = 0; k < 6; k++) f[k] = BitConverter.ToSingle(d, 8 + 4 * k);
            var mc = new Vector3(f[0], f[1], f[2]); var fc = new Vector3(f[3], f[4], f[5]);
            // Each sample is 24 bytes: a position, then a displacement, both in body space.
            if (d.Length < 32 + N * 24) { Plugin.Log.LogWarning("Refit: " + fitPath + " is cut short."); return; }
            var pos = new Vector3[N]; var disp = new Vector3[N];
            // The grid maps a cell to the last sample put in it, and next[i] chains to the sample
            // stored there before it, ending at -1.
            var grid = new Dictionary<long, int>(N * 2); var next = new int[N];
            for (int i = 0; i < N; i++)
            {
                int o = 32 + i * 24;
                pos[i]  = new Vector3(BitConverter.ToSingle(d, o), BitConverter.ToSingle(d, o + 4), BitConverter.ToSingle(d, o + 8));
                disp[i] = new Vector3(BitConverter.ToSingle(d, o + 12), BitConverter.ToSingle(d, o + 16), BitConverter.ToSingle(d, o + 20));
                long key = Key(Mathf.FloorToInt(pos[i].x / Cell), Mathf.FloorToInt(pos[i].y / Cell), Mathf.FloorToInt(pos[i].z / Cell));
                next[i] = grid.TryGetValue(key, out int h) ? h : -1; grid[key] = i;
            }

            var verts = mesh.vertices;
            if (verts.Length == 0) return;

            var vmin = verts[0]; var vmax = verts[0];
            foreach (var v in verts) { vmin = Vector3.Min(vmin, v); vmax = Vector3.Max(vmax, v); }
            // The first value is the centre of the mesh's box, not a corner; the body's centre and
            // size below are found the same way from the header corners.
            var mcen = (vmin + vmax) * 0.5f; var mext = vmax - vmin;        // the mesh, in its own space
            var mid = (fc + mc) * 0.5f; var ext = fc - mc;                  // the body it was made on

            // The piece may have been turned in the modelling program. Work out which mesh axis is each body axis
            // and which way each one points.
            int[][] perms = { new[]{0,1,2}, new[]{0,2,1}, new[]{1,0,2}, new[]{1,2,0}, new[]{2,0,1}, new[]{2,1,0} };
            int[] Perm = null; float[] Sign = null;
            // One uniform scale from the ratio of box diagonals; for example, a body diagonal of
            // 1.8 against a mesh diagonal of 180 gives s = 0.01.
            var s = ext.magnitude / Mathf.Max(mext.magnitude, 1e-9f);

            // Since Tol is smaller than Cell, any sample within Tol of q lies in q's cell or a
            // neighbour, so searching the 27 surrounding cells is enough. Returns the closest such
            // sample, or -1.
            Func<Vector3, int> nearest = q =>
            {
                int cx = Mathf.FloorToInt(q.x / Cell), cy = Mathf.FloorToInt(q.y / Cell), cz = Mathf.FloorToInt(q.z / Cell);
                int best = -1; float bestD = Tol * Tol;
                for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
                    if (grid.TryGetValue(Key(cx + dx, cy + dy, cz + dz), out int h))
                        for (; h >= 0; h = next[h]) { float dd = (pos[h] - q).sqrMagnitude; if (dd < bestD) { bestD = dd; best = h; } }
                return best;
            };

            // Count hits for every arrangement rather than accept the first one that finds some.
            int bestHits = -1;
            // For 9000 vertices P is 30 and expect is 300; for fewer than 600 vertices P is 1 and
            // every vertex is tested.
            int P = Mathf.Max(1, verts.Length / 300);       // the test samples every P-th vertex
            int expect = 0; for (int i = 0; i < verts.Length; i += P) expect++;
            foreach (var cand in perms)
            {
                bool ok = true;
                // An arrangement is rejected when any of its scaled mesh extents differs from the
                // body's extent on that axis by more than 2% of the body diagonal.
                for (int i = 0; i < 3; i++) if (Mathf.Abs(mext[cand[i]] * s - ext[i]) > 0.02f * ext.magnitude) ok = false;
                if (!ok) continue;
                for (int a = 0; a < 8; a++)
                {
                    // Each bit of a flips one axis; a = 5 flips x and z.
                    float[] sg = { (a & 1) != 0 ? -1 : 1, (a & 2) != 0 ? -1 : 1, (a & 4) != 0 ? -1 : 1 };
                    int hits = 0;
                    for (int j = 0; j < verts.Length; j += P)
                    {
                        var u = verts[j] - mcen;
                        // Into body space: centre the vertex, reorder and flip its axes, scale,
                        // then add the body centre.
                        var p = new Vector3(sg[0] * u[cand[0]], sg[1] * u[cand[1]], sg[2] * u[cand[2]]) * s + mid;
                        if (nearest(p) >= 0) hits++;
                    }
                    // The comparison is strict, so on a tie the arrangement tried first is kept.
                    if (hits > bestHits) { bestHits = hits; Perm = cand; Sign = sg; }
                }
            }
            // With expect = 300, at least 270 test vertices must find a sample.
            if (Perm == null || bestHits < 0.90f * expect) { Plugin.Log.LogInfo("Refit: " + name + ": the mesh does not line up with its fit table (" + Mathf.Max(bestHits, 0) + "/" + expect + " sample vertices found); left as it was."); return; }

            int moved = 0, missed = 0; float bigMove = 0f;
            var rowOf = new int[verts.Length]; var before = (Vector3[])verts.Clone();
            var dragged = new Vector3[verts.Length];     // how far each vertex was moved
            for (int i = 0; i < verts.Length; i++)
            {
                var u = verts[i] - mcen;
                var p = new Vector3(Sign[0] * u[Perm[0]], Sign[1] * u[Perm[1]], Sign[2] * u[Perm[2]]) * s + mid;
                int row = nearest(p); rowOf[i] = row;
                if (row < 0) { missed++; continue; }
                var dv = disp[row];
                // A vertex whose sample barely moves keeps its row, so it still takes weights
                // later, but it is not counted as moved.
                if (dv.sqrMagnitude < 1e-12f) continue;
                // Undoes the flips and axis order and divides by s to bring the displacement into
                // mesh space; with s = 0.01, a 2 mm body-space move becomes 0.2 mesh units.
                var w = Vector3.zero; for (int k = 0; k < 3; k++) w[Perm[k]] = Sign[k] * dv[k] / s;
                verts[i] += w; dragged[i] = w;
                moved++; bigMove = Mathf.Max(bigMove, dv.magnitude);
            }

            // A vertex the table has no row for moves with the vertex that has a row and was nearest to it
            // before anything moved.
            int stuck = 0;
            // Only runs when fewer than a quarter of the vertices missed. Each missed vertex is
            // compared against every vertex that has a row, so the cost grows with missed times
            // total.
            if (missed > 0 && missed < verts.Length / 4)
            {
                for (int i = 0; i < verts.Length; i++)
                {
                    if (rowOf[i] >= 0) continue;
                    int near = -1; float best2 = float.MaxValue;
                    for (int j = 0; j < verts.Length; j++)
                    {
                        if (rowOf[j] < 0) continue;
                        float dd = (before[j] - before[i]).sqrMagnitude;
                        if (dd < best2) { best2 = dd; near = j; }
                    }
                    // Distances use the positions from before any vertex moved, and the borrowed
                    // move is zero when that neighbour's sample did not move.
                    if (near >= 0) { verts[i] = before[i] + dragged[near]; stuck++; }
                }
            }
            mesh.vertices = verts; mesh.RecalculateBounds();
            // ApplyWeights relies on these entries, and rowOf is only valid while the mesh keeps
            // this vertex count.
            Applied.Add(name); RowOf[name] = rowOf;
            Tables[name] = d;
            // AddPieces uses this to run the mapping above in reverse.
            Maps[name] = new Map { Perm = Perm, Sign = Sign, Scale = s, MC = mcen, FC = mid };
            Plugin.Log.LogInfo("Refit: " + name + ": " + moved + " of " + verts.Length + " vertices moved onto the body (most " + (bigMove * 1000).ToString("F0") + " mm" +
                (missed > 0 ? "; " + missed + " not in the table, " + stuck + " of them moved with their nearest neighbour" : "") + ").");
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Refit: " + name + ": " + ex.GetType().Name + ": " + ex.Message); }
    }

    /// Give the vertices that have a row the weights of their sample, mapped onto the given bones,
    /// then append the table's added pieces, if any.
    public static void ApplyWeights(Mesh mesh, string name, Transform[] bones)
    {
        try
        {
            // Returns at once unless Apply reshaped this name and its table has not already been
            // used here.
            if (!RowOf.TryGetValue(name, out var rowOf) || !Tables.TryGetValue(name, out var d)) return;
            var weights = mesh.boneWeights;
            int N = BitConverter.ToInt32(d, 4);
            // w starts just past the samples, where an optional weight block and then the added
            // pieces may begin.
            int w = 32 + N * 24;
            // A table without a weight block may still carry added pieces right after the samples.
            if (d.Length < w + 8 || d[w] != 'W' || d[w+1] != 'G' || d[w+2] != 'T' || d[w+3] != '1') { AddPieces(mesh, name, bones, d, w); Tables.Remove(name); return; }
            // Next come S bone names, each stored as one length byte followed by that many ASCII
            // bytes, then eight bytes per sample.
            int S = BitConverter.ToInt32(d, w + 4); w += 8;
            var boneIndex = new Dictionary<string, int>();
            // When two bones share a name, the first one keeps the name.
            for (int i = 0; i < bones.Length; i++) if (bones[i] != null && !boneIndex.ContainsKey(bones[i].name)) boneIndex[bones[i].name] = i;
            // A slot whose bone the skeleton does not have maps to -1.
            var slotBone = new int[S];
            for (int s = 0; s < S; s++)
            {
                int n = d[w]; w++;
                string bname = System.Text.Encoding.ASCII.GetString(d, w, n); w += n;
                slotBone[s] = boneIndex.TryGetValue(bname, out int b) ? b : -1;
            }
            if (d.Length < w + N * 8) { Plugin.Log.LogWarning("Refit: " + name + ": the weight block is cut short."); return; }
            weights = mesh.boneWeights;
            // The rows only make sense for the vertex count Apply saw; if that count changed, the
            // weights are left untouched.
            if (weights == null || weights.Length != rowOf.Length) return;
            int done = 0;
            for (int i = 0; i < weights.Length; i++)
            {
                int row = rowOf[i];
                if (row < 0) continue;
                // Each sample's eight bytes hold four slot numbers and then four weights of 0 to
                // 255.
                int o = w + row * 8;
                // Weights are scaled so they add up to 1; for example, 128 and 64 become 0.667 and
                // 0.333.
                float s0 = d[o + 4] / 255f, s1 = d[o + 5] / 255f, s2 = d[o + 6] / 255f, s3 = d[o + 7] / 255f;
                float sum = s0 + s1 + s2 + s3;
                if (sum <= 0f) continue;
                int i0 = slotBone[d[o]], i1 = slotBone[d[o + 1]], i2 = slotBone[d[o + 2]], i3 = slotBone[d[o + 3]];
                // A weight on a bone the skeleton does not have leaves the vertex's own weights as they were.
                if ((s0 > 0 && i0 < 0) || (s1 > 0 && i1 < 0) || (s2 > 0 && i2 < 0) || (s3 > 0 && i3 < 0)) continue;
                // A slot that reaches here with index -1 has zero weight, so it is pointed at bone
                // 0 harmlessly.
                weights[i] = new BoneWeight
                {
                    boneIndex0 = Mathf.Max(i0, 0), weight0 = s0 / sum,
                    boneIndex1 = Mathf.Max(i1, 0), weight1 = s1 / sum,
                    boneIndex2 = Mathf.Max(i2, 0), weight2 = s2 / sum,
                    boneIndex3 = Mathf.Max(i3, 0), weight3 = s3 / sum,
                };
                done++;
            }
            mesh.boneWeights = weights;

            var locked = new bool[weights.Length];
            for (int i = 0; i < weights.Length; i++)
            {
                int row = rowOf[i];
                if (row < 0) continue;
                int o = w + row * 8;
                locked[i] = (d[o + 4] + d[o + 5] + d[o + 6] + d[o + 7]) > 0;
            }
            // LockedFor hands this out to other code under the same name.
            Locked[name] = locked;
            Plugin.Log.LogInfo("Refit: " + name + ": " + done + " vertices follow the body's bones the way the skin under them does.");

            // Added pieces, if present, follow the per-sample weight records.
            AddPieces(mesh, name, bones, d, w + N * 8);
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Refit weights: " + name + ": " + ex.GetType().Name + ": " + ex.Message); }
        // Sits outside the try, so the table bytes are dropped even after a failure, and a second
        // call for this name returns at once.
        Tables.Remove(name);
    }

    // Pieces written after the weight block: geometry the mesh never had, with its own weights, given in
    // body space. Every array that holds one value per vertex is widened to match, and the new triangles
    // go into the first submesh.
    private static void AddPieces(Mesh mesh, string name, Transform[] bones, byte[] d, int o)
    {
        try
        {
            // A 16-byte header: tag, added vertex count, triangle count and bone-name count, then
            // the names as in the weight block.
            if (d.Length < o + 16 || d[o] != 'A' || d[o+1] != 'D' || d[o+2] != 'D' || d[o+3] != '1') return;
            // Needs the mapping Apply stored, because the pieces are given in body space.
            if (!Maps.TryGetValue(name, out var map)) return;
            int V0 = BitConverter.ToInt32(d, o + 4), T = BitConverter.ToInt32(d, o + 8), S = BitConverter.ToInt32(d, o + 12);
            o += 16;
            var slot = new Dictionary<string, int>();
            for (int i = 0; i < bones.Length; i++) if (bones[i] != null && !slot.ContainsKey(bones[i].name)) slot[bones[i].name] = i;
            var slotBone = new int[S];
            for (int k = 0; k < S; k++) { int n = d[o]; o++; string bn = System.Text.Encoding.ASCII.GetString(d, o, n); o += n; slotBone[k] = slot.TryGetValue(bn, out int b) ? b : -1; }
            // Each added vertex is 40 bytes: position, normal, UV, four slot bytes and four weight
            // bytes. Each triangle is three 4-byte indices into the added vertices.
            if (d.Length < o + V0 * 40 + T * 12) { Plugin.Log.LogWarning("Refit: " + name + ": the added pieces are cut short."); return; }
            var verts = mesh.vertices; var norms = mesh.normals; var tangents = mesh.tangents;
            var uv = mesh.uv; var uv2 = mesh.uv2; var cols = mesh.colors; var weights = mesh.boneWeights;
            int n0 = verts.Length, submeshes = mesh.subMeshCount;
            // Stops before anything changes if the mesh's weights don't match its vertex count.
            if (weights == null || weights.Length != n0) return;

            // The reverse of Apply's mapping: remove the body centre, flip, return each value to
            // its mesh axis, divide by the scale and add the mesh centre.
            Func<Vector3, Vector3> MapPoint = q =>
            {
                var r_ = Vector3.zero;
                for (int k = 0; k < 3; k++) r_[map.Perm[k]] = map.Sign[k] * (q[k] - map.FC[k]) / map.Scale;
                return r_ + map.MC;
            };
            // Normals are only reordered and flipped, never scaled, and then made unit length.
            Func<Vector3, Vector3> MapNormal = q =>
            {
                var r_ = Vector3.zero;
                for (int k = 0; k < 3; k++) r_[map.Perm[k]] = map.Sign[k] * q[k];
                return r_.normalized;
            };
            var v = new Vector3[n0 + V0];        System.Array.Copy(verts, v, n0);
            Vector3[] nm = null; Vector4[] tg = null; Vector2[] u0 = null; Vector2[] u1 = null; Color[] c = null;
            // A channel that is absent or of another length is left null here, and it disappears
            // when the mesh is cleared below.
            if (norms != null && norms.Length == n0) { nm = new Vector3[n0 + V0]; System.Array.Copy(norms, nm, n0); }
            if (tangents != null && tangents.Length == n0) { tg = new Vector4[n0 + V0]; System.Array.Copy(tangents, tg, n0); }
            if (uv != null && uv.Length == n0) { u0 = new Vector2[n0 + V0]; System.Array.Copy(uv, u0, n0); }
            if (uv2 != null && uv2.Length == n0) { u1 = new Vector2[n0 + V0]; System.Array.Copy(uv2, u1, n0); }
            if (cols != null && cols.Length == n0) { c = new Color[n0 + V0]; System.Array.Copy(cols, c, n0); }
            var nw = new BoneWeight[n0 + V0]; System.Array.Copy(weights, nw, n0);
            // Vertices with no usable weight go fully to "Hips", or to bone 0 if there is no such
            // bone.
            int slotHips = slot.TryGetValue("Hips", out int lh) ? lh : 0;
            for (int i = 0; i < V0; i++)
            {
                int r = o + i * 40;
                var q = new Vector3(BitConverter.ToSingle(d, r), BitConverter.ToSingle(d, r + 4), BitConverter.ToSingle(d, r + 8));
                var wq = new Vector3(BitConverter.ToSingle(d, r + 12), BitConverter.ToSingle(d, r + 16), BitConverter.ToSingle(d, r + 20));
                var q2 = new Vector2(BitConverter.ToSingle(d, r + 24), BitConverter.ToSingle(d, r + 28));
                v[n0 + i] = MapPoint(q);
                var w = MapNormal(wq);
                if (nm != null) nm[n0 + i] = w;
                // Crossing with up, or with right when the normal is nearly vertical, keeps the
                // cross product away from zero length.
                if (tg != null) { var t = Vector3.Cross(w, Mathf.Abs(w.y) < 0.9f ? Vector3.up : Vector3.right).normalized; tg[n0 + i] = new Vector4(t.x, t.y, t.z, 1f); }
                if (u0 != null) u0[n0 + i] = q2;
                if (u1 != null) u1[n0 + i] = q2;
                // The mark that lets IsLining pick out these vertices later.
                if (c != null) c[n0 + i] = LiningMark;
                var bi = new int[4]; var bw = new float[4]; float sum = 0;
                for (int k = 0; k < 4; k++)
                {
                    int col = d[r + 32 + k];
                    // A slot number past the table's name list, or a bone the skeleton lacks,
                    // gives no weight.
                    bi[k] = col < S ? slotBone[col] : -1;
                    bw[k] = bi[k] >= 0 ? d[r + 36 + k] / 255f : 0f; sum += bw[k];
                }
                nw[n0 + i] = sum > 1e-6f
                    ? new BoneWeight { boneIndex0 = Mathf.Max(bi[0],0), weight0 = bw[0] / sum, boneIndex1 = Mathf.Max(bi[1],0), weight1 = bw[1] / sum,
                        boneIndex2 = Mathf.Max(bi[2],0), weight2 = bw[2] / sum, boneIndex3 = Mathf.Max(bi[3],0), weight3 = bw[3] / sum }
                    : new BoneWeight { boneIndex0 = slotHips, weight0 = 1f };
            }
            o += V0 * 40;
            var subs = new int[submeshes][];
            for (int i = 0; i < submeshes; i++) subs[i] = mesh.GetTriangles(i);
            var t0 = new int[subs[0].Length + T * 3];
            System.Array.Copy(subs[0], t0, subs[0].Length);
            // A bad index stops the work here, before the mesh has been cleared, so the mesh stays
            // unchanged.
            for (int i = 0; i < T * 3; i++)
            {
                int col = BitConverter.ToInt32(d, o + i * 4);
                if (col < 0 || col >= V0) { Plugin.Log.LogWarning("Refit: " + name + ": an added triangle points outside its piece."); return; }
                t0[subs[0].Length + i] = n0 + col;
            }
            subs[0] = t0;
            // Clear wipes the bindposes too, so they are saved first and put back.
            var binds = mesh.bindposes;
            mesh.Clear();
            // Meshes with more than 65000 vertices switch to 32-bit indices.
            mesh.indexFormat = (n0 + V0) > 65000 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            mesh.vertices = v;
            if (nm != null) mesh.normals = nm;
            if (tg != null) mesh.tangents = tg;
            if (u0 != null) mesh.uv = u0;
            if (u1 != null) mesh.uv2 = u1;
            if (c != null) mesh.colors = c;
            mesh.boneWeights = nw; mesh.bindposes = binds;
            // Submeshes are restored only after the vertices are set, so their indices have
            // vertices to point at.
            mesh.subMeshCount = submeshes;
            for (int i = 0; i < submeshes; i++) mesh.SetTriangles(subs[i], i);
            mesh.RecalculateBounds();
            // Records the first added index and the added count, which IsLiningVertex reads.
            Linings[name] = new[] { n0, V0 };
            Plugin.Log.LogInfo("Refit: " + name + ": " + V0 + " vertices / " + T + " triangles of lining added.");
        }
        catch (Exception ex) { Plugin.Log.LogWarning("Refit pieces: " + name + ": " + ex.GetType().Name + ": " + ex.Message); }
    }
}
