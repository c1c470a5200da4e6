/*
 * Apply is the only entry point. It filters a renderer's shared mesh by name and records it in
 * Done. It then either restores a cached result or runs the edits in a fixed order, with
 * CutLegBridge or ZipSlit first and Patch last, and saves what Patch produced. ZipSlit and Patch
 * work on welded points, which are vertices merged by rounding their positions to a grid, and on
 * open edges, which are edges used by exactly one welded triangle. Every size and zone is a
 * fraction of a length h, taken from the Hips and Neck bind poses, measured along axes built from
 * bone positions in mesh space. Patch appends new vertices for two-sided cap fans and bridge
 * triangles and extends only those per-vertex attributes that have one entry per vertex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace ArmorSet;

internal static class MeshPatch
{
    /// <summary>
    /// Shared by every call for the life of the process. Each mesh that passes the name filter is
    /// added before any edit is tried, so a mesh shared by several renderers, or one that was
    /// skipped or failed, is never tried again.
    /// </summary>
    private static readonly HashSet<Mesh> Done = new();
    /// <summary>
    /// Fraction of h with several uses: the least distance from the body axis for ZipSlit's slit
    /// points, the armpit zone margin above the arms on HuldrChest, the default slit cell in Patch,
    /// and the default UV radius of flat-mapped caps.
    /// </summary>
    private const float Gap = 0.05f;
    /// <summary>
    /// Longest perimeter, as a fraction of h, that a simple ring may have and still be capped.
    /// Capes allow 1.1 and tunic belt rings 0.6. Example: with h = 1.8 a ring may run at most 0.468
    /// round.
    /// </summary>
    private const float CapRound = 0.26f;
    private const bool Bridge = false;
    private const int MinHops = 5;
    /// <summary>
    /// Most corners a simple ring may have and still be capped. Capes and the ThokufariChest allow
    /// 40, and its belt rings allow 72.
    /// </summary>
    private const int CapVerts = 24;

    public static void Apply(SkinnedMeshRenderer smr)
    {
        if (smr == null) return;
        var mesh = smr.sharedMesh;
        // A missing mesh, or one already in Done, ends the call before anything is recorded or
        // changed.
        if (mesh == null || Done.Contains(mesh)) return;
        string name = mesh.name;
        // Chests, legs and the cape.
        bool isCape = name.Contains("Cape");
        if (!(name.Contains("Chest") || name.Contains("Legs") || isCape)) return;
        // Once per mesh: later looks find it in Done.
        Done.Add(mesh);
        // When FreshLegs.Is matches the name and freshlegs.patch is zero or below, the mesh stays
        // as it is, though it is already in Done.
        if (FreshLegs.Is(name) && Dev.Get("freshlegs.patch", 1f) <= 0f)
        {
            Plugin.Log.LogInfo($"Mesh patch: {name}: remade leg model, left as modelled.");
            return;
        }
        // No vertex data can be read from an unreadable mesh, so nothing is edited. With
        // Plugin.FillHoles off, the mesh is also left as it is.
        if (!mesh.isReadable || !Plugin.FillHoles) return;

        // A cached result for an unchanged mesh is read back instead of patching again; an
        // unreadable or stale cache is treated like a missing one.
        long cacheSig = 0;
        string cacheFile = null;
        try
        {
            // The cache is used only when Dev.V is empty and meshcache is positive. Otherwise
            // cacheFile stays null, and the patched mesh is not saved afterwards either.
            if (Dev.V.Count == 0 && Dev.Get("meshcache", 1f) > 0f)
            {
                // Combines the mesh signature with the code hash, so a file written for other mesh
                // data or other code fails the check in Load and counts as stale.
                cacheSig = Signature(mesh);
                // The file sits in a "cache" folder next to the plugin assembly. Parentheses in
                // the mesh name become underscores, so "X (1)" is stored as "X _1_.mp".
                cacheFile = Path.Combine(Path.Combine(Path.GetDirectoryName(typeof(MeshPatch).Assembly.Location) ?? "", "cache"), name.Replace('(', '_').Replace(')', '_') + ".mp");
                // A hit replaces the mesh data with the stored result, which already holds the
                // earlier cut, zip and patch. None of the steps below runs again, so repeating
                // them cannot double-apply the edits.
                if (File.Exists(cacheFile) && Load(mesh, cacheFile, cacheSig))
                {
                    Plugin.Log.LogInfo($"Mesh patch: {mesh.name}: read from the cache.");
                    return;
                }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Mesh patch: {mesh.name}: cache read: {e.GetType().Name}: {e.Message}"); }

        // The modelled leg bridge is taken out before the fill runs, so the fill works on the
        // surface that is actually drawn.
        bool sliced = false;
        // Runs only for FellwalkerLegs meshes not matched by FreshLegs. sliced turns on the
        // per-leg group fill in Patch, and only if at least one triangle was actually removed.
        if (name.Contains("FellwalkerLegs") && !FreshLegs.Is(name) && mesh.isReadable && Plugin.FillHoles && Dev.Get("fw.legsplit", 1f) > 0f)
        {
            try { sliced = CutLegBridge(mesh, smr.bones) > 0; }
            catch (Exception e) { Plugin.Log.LogWarning($"Mesh patch: {mesh.name}: leg bridge: {e.GetType().Name}: {e.Message}"); }
        }
        // The zip moves vertices before Patch builds its welded points, so Patch sees the slit
        // already drawn together.
        if (name.Contains("GlodvardLegs") && !FreshLegs.Is(name) && mesh.isReadable && Dev.Get("glod.zip", 1f) > 0f)
        {
            try { ZipSlit(mesh, smr.bones); }
            catch (Exception e) { Plugin.Log.LogWarning($"Mesh patch: {mesh.name}: slit zip: {e.GetType().Name}: {e.Message}"); }
        }
        // wrote becomes true whenever Patch returns without throwing, including its early returns
        // that change nothing, so such a mesh is still saved and later read back.
        bool wrote = false;
        try
        {
            // The skirt flag applies only to chest meshes whose renderer SkirtSpring.IsSkirted
            // accepts. In Patch it stops points below the waist from being bridged.
            Patch(mesh, smr.bones, SkirtSpring.IsSkirted(smr) && name.Contains("Chest"), isCape, sliced);
            wrote = true;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Mesh patch: {mesh.name}: {e.GetType().Name}: {e.Message}"); }

        try
        {
            // Nothing is saved if Patch threw. The mesh then keeps any cut or zip edits, and the
            // next start repeats the whole run for it.
            if (wrote && cacheFile != null)
            {
                Save(mesh, cacheFile, cacheSig);
                Plugin.Log.LogInfo($"Mesh patch: {mesh.name}: kept in the cache for the next game start.");
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Mesh patch: {mesh.name}: cache write: {e.GetType().Name}: {e.Message}"); }
    }

    /// <summary>Draws the open slit at the back of the Glodvard legs shut: each open-edge point
    /// there is moved to the midpoint with its nearest partner across the slit, and the bone
    /// weights of the pair are blended.</summary>
    private static void ZipSlit(Mesh mesh, Transform[] bones)
    {
        var bp = mesh.bindposes;
        int hips = Find(bones, "Hips"), neck = Find(bones, "Neck");
        int lu = Find(bones, "LeftUpLeg"), ru = Find(bones, "RightUpLeg");
        // All four bones must be found and have bind poses, otherwise the slit stays open.
        if (hips < 0 || neck < 0 || lu < 0 || ru < 0 || Mathf.Max(Mathf.Max(hips, neck), Mathf.Max(lu, ru)) >= bp.Length) return;
        // Inverting a bind pose and mapping the origin gives that bone's position in mesh space.
        // Every bone position in this class is taken this way.
        var hipsAt = bp[hips].inverse.MultiplyPoint3x4(Vector3.zero);
        var neckAt = bp[neck].inverse.MultiplyPoint3x4(Vector3.zero);
        // h is the hips-to-neck distance divided by 0.698, and every threshold below is a multiple
        // of it. Example: a distance of 0.5 gives h ≈ 0.716.
        float h = (neckAt - hipsAt).magnitude / 0.698f;
        var up = (neckAt - hipsAt).normalized;
        var l2 = bp[lu].inverse.MultiplyPoint3x4(Vector3.zero);
        var r2 = bp[ru].inverse.MultiplyPoint3x4(Vector3.zero);
        var side = (l2 - r2);
        // Removing the up part leaves a horizontal left-pointing axis, so heights and sideways
        // offsets can be measured independently.
        side -= up * Vector3.Dot(side, up);
        side.Normalize();
        // backDir is the negated cross of up and side. outDir lies halfway between side and
        // backDir, so a point 45° between them scores 1 against it.
        var backDir = -Vector3.Cross(up, side).normalized;
        var outDir = (side + backDir).normalized;
        var v = mesh.vertices;
        int n = v.Length;
        var idx = mesh.triangles;
        // q is the inverse of the weld cell. Positions are rounded to a grid of 0.0008 h, and all
        // vertices in one cell become one point at the first such vertex's position. Example: with
        // h = 1, q = 1250 and x = 0.0013 rounds to cell 2.
        float q = 1f / (0.0008f * h);
        var map = new Dictionary<Vector3Int, int>();
        var canon = new int[n];
        var attach = new List<Vector3>();
        for (int i = 0; i < n; i++)
        {
            var qv = new Vector3Int(Mathf.RoundToInt(v[i].x * q), Mathf.RoundToInt(v[i].y * q), Mathf.RoundToInt(v[i].z * q));
            if (!map.TryGetValue(qv, out int c)) { c = attach.Count; map[qv] = c; attach.Add(v[i]); }
            canon[i] = c;
        }
        // Faces per undirected edge between welded points, and each point's neighbours.
        var cnt = new Dictionary<long, int>();
        // Neighbour lists are made on first use and can list a point more than once, once per face
        // that shares the edge.
        var adj = new List<int>[attach.Count];
        for (int i = 0; i + 2 < idx.Length; i += 3)
        {
            for (int e = 0; e < 3; e++)
            {
                int a = canon[idx[i + e]], b = canon[idx[i + (e + 1) % 3]];
                if (a != b)
                {
                    // Same packing as EKey: the smaller index sits in the high 32 bits, so both
                    // directions of an edge share one key.
                    long k = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                    cnt.TryGetValue(k, out int c); cnt[k] = c + 1;
                    (adj[a] ?? (adj[a] = new List<int>())).Add(b);
                    (adj[b] ?? (adj[b] = new List<int>())).Add(a);
                }
            }
        }
        int maxC = 0;
        foreach (var kv0 in cnt) maxC = Mathf.Max(maxC, kv0.Value);
        // If any edge has four or more faces, the mesh is taken as two welded copies of one
        // surface. An open edge then shows two faces rather than one, and openFaces is the count that
        // marks open edges.
        int openFaces = maxC >= 4 ? 2 : 1;
        // Open-edge points in the crotch band or on the slit side at the back.
        var mark = new List<int>();
        var used = new bool[attach.Count];
        foreach (var kv in cnt)
        {
            // Only edges with exactly openFaces faces are open. Both their ends become candidates,
            // each examined once thanks to used.
            if (kv.Value != openFaces) continue;
            int a = (int)(kv.Key >> 32), b = (int)(kv.Key & 0xffffffff);
            foreach (int m in new[] { a, b })
            {
                if (used[m]) continue;
                var wm = attach[m] - hipsAt;
                float hm = Vector3.Dot(wm, up);
                var across = wm - up * hm;
                float lateral = Vector3.Dot(wm, side);
                // Crotch band: within glod.zipcrotchw·h of the midline sideways, and between 0.04
                // h and 0.32 h below the hips.
                bool crotch = Mathf.Abs(lateral) < Dev.Get("glod.zipcrotchw", 0.035f) * h && hm < -0.04f * h && hm > -0.32f * h;
                // Back side: from 0.03 h below to 0.3 h above the hips, at least Gap·h from the
                // vertical hip axis, and within glod.zipang degrees of outDir (60 by default, a
                // cosine of 0.5).
                if (crotch || (hm >= -0.03f * h && hm <= 0.3f * h && across.magnitude >= Gap * h
                    && Vector3.Dot(across.normalized, outDir) >= Mathf.Cos(Dev.Get("glod.zipang", 60f) * Mathf.Deg2Rad)))
                { used[m] = true; mark.Add(m); }
            }
        }
        // Each point's nearest marked point within reach that is more than two edges away.
        float reach = Dev.Get("glod.zipreach", 0.02f) * h;
        var partner = new Dictionary<int, Vector3>();
        var joined = new Dictionary<int, int>();
        var used2 = new HashSet<int>();
        var ext = new List<int>();
        var ext2 = new List<int>();
        foreach (int a in mark)
        {
            used2.Clear(); used2.Add(a);
            ext.Clear(); ext.Add(a);
            // Two breadth-first rings out from a are collected in used2. A point can then never
            // pair with its own rim neighbours up to two edges away.
            for (int hops = 0; hops < 2; hops++)
            {
                ext2.Clear();
                foreach (int e in ext)
                    if (adj[e] != null) foreach (int o in adj[e])
                        if (used2.Add(o)) ext2.Add(o);
                ext.Clear(); ext.AddRange(ext2);
            }
            int best = -1;
            // Only marked points strictly nearer than reach qualify. With h = 1 and the default,
            // that is closer than 0.02.
            float bestD = reach * reach;
            foreach (int b in mark)
            {
                if (used2.Contains(b)) continue;
                float d = (attach[b] - attach[a]).sqrMagnitude;
                if (d < bestD) { bestD = d; best = b; }
            }
            // The pairing is one-way. a moves to its midpoint with best, while best looks for its
            // own nearest point, which may be a different one, so the two ends of a pair can land
            // at different midpoints.
            if (best >= 0) { partner[a] = (attach[a] + attach[best]) * 0.5f; joined[a] = best; }
        }
        // With no pairs, the marked points are logged relative to the hips in units of h, along
        // up, side and back, and the mesh is left as it is.
        if (partner.Count == 0)
        {
            var sb = new StringBuilder();
            foreach (int a in mark)
            {
                var rel = attach[a] - hipsAt;
                sb.Append(" (" + (Vector3.Dot(rel, up) / h).ToString("0.00") + "," + (Vector3.Dot(rel, side) / h).ToString("0.00") + "," + (Vector3.Dot(rel, backDir) / h).ToString("0.00") + ")");
            }
            Plugin.Log.LogInfo("Mesh patch: " + mesh.name + ": slit zip: " + mark.Count + " open-edge places at the back left, none with a partner across:" + sb);
            return;
        }
        int moved = 0;
        for (int i = 0; i < n; i++)
        {
            // Every vertex welded to a paired point moves, including its UV-seam copies, so seams
            // stay together at the new position.
            if (partner.TryGetValue(canon[i], out var mid)) { v[i] = mid; moved++; }
        }
        var bounds = mesh.bounds;
        mesh.vertices = v;
        // The bounds read before the move are put back after the vertices are set.
        mesh.bounds = bounds;
        try
        {
            var bw = mesh.boneWeights;
            // Weights are blended only when there is one per vertex and glod.zipweights is
            // positive. The moved positions stay either way.
            if (bw != null && bw.Length == n && Dev.Get("glod.zipweights", 1f) > 0f)
            {
                // The first vertex of each welded point stands for that point's weights. -1 marks
                // a point with no vertex.
                var firstOf = new int[attach.Count];
                for (int a = 0; a < firstOf.Length; a++) firstOf[a] = -1;
                for (int i = 0; i < n; i++)
                    if (firstOf[canon[i]] < 0) firstOf[canon[i]] = i;
                var merged = new Dictionary<int, BoneWeight>();
                foreach (var kv in joined)
                {
                    int fa = firstOf[kv.Key], fb = firstOf[kv.Value];
                    if (fa < 0 || fb < 0) continue;
                    var acc = new Dictionary<int, float>();
                    // Each partner's four weights go in at half strength, so the totals sum like
                    // one vertex. Example: bone 3 at 1.0 on a and bone 5 at 1.0 on its partner
                    // give 3 → 0.5 and 5 → 0.5.
                    foreach (var w in new[] { bw[fa], bw[fb] })
                    {
                        AddW(acc, w.boneIndex0, 0.5f * w.weight0);
                        AddW(acc, w.boneIndex1, 0.5f * w.weight1);
                        AddW(acc, w.boneIndex2, 0.5f * w.weight2);
                        AddW(acc, w.boneIndex3, 0.5f * w.weight3);
                    }
                    // NeckFit.Top4 turns the totals into one BoneWeight and is also given a's
                    // original weights.
                    var top = NeckFit.Top4(acc, bw[fa]);
                    merged[kv.Key] = top;
                    // The partner takes the same blend unless it has its own entry in joined. In
                    // that case its own blend is kept whatever order the loop runs in.
                    if (!joined.ContainsKey(kv.Value)) merged[kv.Value] = top;
                }
                for (int i = 0; i < n; i++)
                    if (merged.TryGetValue(canon[i], out var mw)) bw[i] = mw;
                mesh.boneWeights = bw;
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Mesh patch: slit weights: " + e.Message); }
        Plugin.Log.LogInfo("Mesh patch: " + mesh.name + ": slit at the back left drawn shut: " + partner.Count + " of " + mark.Count + " open-edge places met their partner across it (" + moved + " vertices).");
    }

    private static long Signature(Mesh mesh)
        => FitCache.MeshSig(mesh) ^ FitCache.CodeHash;

    private static void Save(Mesh mesh, string file, long sig)
    {
        FitCache.WriteFile(file, w =>
        {
            // The file opens with a fixed int marker and then the signature. Load reads them back
            // in the same order before any mesh data.
            w.Write(1297102900);
            w.Write(sig);
            FitCache.WriteMesh(w, mesh);
        });
    }

    private static bool Load(Mesh mesh, string file, long sig)
    {
        // The whole file is read into memory first, so the file is closed before parsing starts.
        using var r = new BinaryReader(new MemoryStream(File.ReadAllBytes(file)));
        // A wrong marker or signature returns false with the mesh untouched. A truncated file
        // throws instead, and Apply catches that and patches afresh.
        if (r.ReadInt32() != 1297102900 || r.ReadInt64() != sig) return false;
        // ReadMesh is given the current vertex count. A null result counts as a miss, and Apply
        // goes on to patch.
        var data = FitCache.ReadMesh(r, mesh.vertexCount);
        if (data == null) return false;
        data.Apply(mesh);
        return true;
    }

    /// <summary>
    /// Returns the first bone whose name matches exactly, skipping null slots, or -1 if none
    /// matches. Callers still check the index against the bind pose count.
    /// </summary>
    private static int Find(Transform[] bones, string name)
    {
        for (int i = 0; i < bones.Length; i++)
            if (bones[i] != null && bones[i].name == name) return i;
        return -1;
    }

    private static long Key(Vector3 p, float q)
        => ((long)(Mathf.RoundToInt(p.x / q) + 1000000) << 42) | ((long)(Mathf.RoundToInt(p.y / q) + 1000000) << 21) | (Mathf.RoundToInt(p.z / q) + 1000000);

    /// <summary>
    /// Order-independent edge key: EKey(7, 3) equals EKey(3, 7), with 3 in the high half. Callers
    /// split it again with &gt;&gt; 32 and &amp; 0xffffffff.
    /// </summary>
    private static long EKey(int a, int b) => a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;

    /// <summary>Which leg a vertex follows through its bone weights: 1 left, -1 right, 0
    /// neither.</summary>
    private static int[] LegSides(Mesh mesh, Transform[] bones)
    {
        var bw = mesh.boneWeights;
        var s = new int[bones.Length];
        for (int i = 0; i < bones.Length; i++)
        {
            var nm = bones[i] != null ? bones[i].name : "";
            bool leg = nm.Contains("Leg") || nm.Contains("Foot") || nm.Contains("Toe");
            // A bone counts as a leg bone when its name contains Leg, Foot or Toe. It is +1 when
            // the name starts with Left, -1 when it starts with Right, and 0 otherwise, as are all
            // other bones.
            s[i] = !leg ? 0 : nm.StartsWith("Left") ? 1 : nm.StartsWith("Right") ? -1 : 0;
        }
        var side = new int[bw.Length];
        for (int v = 0; v < bw.Length; v++)
        {
            var wEnd = bw[v];
            float left = 0, right = 0;
            void Acc(int k, float w)
            {
                // Zero or negative weights and bone indices outside the bone array add nothing.
                if (w <= 0 || k < 0 || k >= s.Length) return;
                if (s[k] > 0) left += w; else if (s[k] < 0) right += w;
            }
            Acc(wEnd.boneIndex0, wEnd.weight0); Acc(wEnd.boneIndex1, wEnd.weight1);
            Acc(wEnd.boneIndex2, wEnd.weight2); Acc(wEnd.boneIndex3, wEnd.weight3);
            // One side must lead by more than 0.1. Example: left 0.55 and right 0.45 differ by
            // exactly 0.1, so the vertex gets 0, as does a vertex weighted only to the hips.
            side[v] = left > right + 0.1f ? 1 : right > left + 0.1f ? -1 : 0;
        }
        return side;
    }

    /// <summary>Drops the triangles of the modelled bridge between the two trouser legs: those
    /// weighted to both legs that lie far enough towards the knee.</summary>
    private static int CutLegBridge(Mesh mesh, Transform[] bones)
    {
        var bp = mesh.bindposes;
        int lu = Find(bones, "LeftUpLeg"), ru = Find(bones, "RightUpLeg"), ll = Find(bones, "LeftLeg");
        // Without LeftUpLeg, RightUpLeg and LeftLeg bind poses nothing is cut. The 0 returned
        // leaves Patch without the per-leg fill.
        if (lu < 0 || ru < 0 || ll < 0 || lu >= bp.Length || ru >= bp.Length || ll >= bp.Length) return 0;
        var lp = bp[lu].inverse.MultiplyPoint3x4(Vector3.zero);
        var rp = bp[ru].inverse.MultiplyPoint3x4(Vector3.zero);
        var knee = bp[ll].inverse.MultiplyPoint3x4(Vector3.zero);
        // Distances into the bridge are measured from the midpoint between the hip joints.
        var hip = (lp + rp) * 0.5f;
        var rOut = (lp - rp).normalized;
        var thighDir = knee - lp;
        // thighDir runs from the left hip towards the left knee, with its left-right part removed. A
        // centroid's progress along it says how far below the crotch a triangle lies.
        thighDir -= rOut * Vector3.Dot(thighDir, rOut);
        // scale is the thigh length divided by 0.43. Example: a thigh of 0.43 gives scale = 1, so
        // the cut starts 0.1 past the hip midpoint.
        float scale = (knee - lp).magnitude / 0.43f;
        // A zero-length thigh direction or width would make the measure meaningless, so nothing is
        // cut.
        if (thighDir.sqrMagnitude < 1e-12f || scale <= 0f) return 0;
        thighDir.Normalize();
        var v = mesh.vertices;
        var side = LegSides(mesh, bones);
        int tris = 0;
        for (int s = 0; s < mesh.subMeshCount; s++)
        {
            var ids = mesh.GetTriangles(s);
            var keep = new List<int>(ids.Length);
            for (int i = 0; i + 2 < ids.Length; i += 3)
            {
                int a = ids[i], b = ids[i + 1], c = ids[i + 2];
                bool hasLeft = side[a] > 0 || side[b] > 0 || side[c] > 0;
                bool hasRight = side[a] < 0 || side[b] < 0 || side[c] < 0;
                float height = Vector3.Dot((v[a] + v[b] + v[c]) / 3f - hip, thighDir) / scale;
                // A triangle is dropped only when it has a left-leg corner, a right-leg corner,
                // and a centroid more than 0.1 scale along thighDir. Triangles nearer the crotch, and
                // those touching one leg only, are kept.
                if (hasLeft && hasRight && height > 0.1f) { tris++; continue; }
                keep.Add(a); keep.Add(b); keep.Add(c);
            }
            // Only submeshes that lost triangles are rewritten. Vertices are never removed; they
            // just stop being used.
            if (keep.Count != ids.Length) mesh.SetTriangles(keep, s);
        }
        if (tris > 0)
            Plugin.Log.LogInfo($"Mesh patch: {mesh.name}: {tris} triangles joining the two trouser legs below the crotch taken out (both sides drawn).");
        return tris;
    }

    /// <summary>Caps small open rings of the mesh with a two-sided fan around their middle and,
    /// on the Glodvard legs, bridges the slit with triangles across it.</summary>
    private static void Patch(Mesh mesh, Transform[] bones, bool skirtedChest, bool cape, bool legSplit = false)
    {
        var bp = mesh.bindposes;
        int hips = Find(bones, "Hips"), neck = Find(bones, "Neck");
        int lThigh = Find(bones, "LeftUpLeg");
        // Without Hips and Neck bind poses the mesh is returned unchanged.
        if (hips < 0 || neck < 0 || hips >= bp.Length || neck >= bp.Length) return;
        string name = mesh.name;
        var hipsAt = bp[hips].inverse.MultiplyPoint3x4(Vector3.zero);
        var neckAt = bp[neck].inverse.MultiplyPoint3x4(Vector3.zero);
        // h is computed as in ZipSlit, and every zone and size below is a multiple of it.
        float h = (neckAt - hipsAt).magnitude / 0.698f;
        bool tunic = name.Contains("ThokufariChest");
        bool felwalkerChest = name.Contains("FellwalkerChest");
        var up = (neckAt - hipsAt).normalized;
        // waist is the left thigh joint's height along up relative to the hips, or 0 when that
        // bone is missing. The chest exclusions below are measured from it.
        float waist = lThigh < 0 || lThigh >= bp.Length ? 0f : Vector3.Dot(bp[lThigh].inverse.MultiplyPoint3x4(Vector3.zero) - hipsAt, up);

        var v = mesh.vertices;
        int n = v.Length;
        var cols = mesh.colors;
        // Colours are used only when there is one per vertex.
        bool hasCols = cols != null && cols.Length == n;
        // Whether the mesh is two copies of the same vertices, one after the other.
        int count = n / 2;
        bool two = n % 2 == 0 && count > 0;
        // The halves are compared at about 64 sampled indices. Example: n = 1000 gives count 500
        // and a step of 7, and any pair more than 1e-6 apart means the mesh is not two copies.
        for (int i = 0; two && i < count; i += Mathf.Max(1, count / 64))
        {
            var dv = v[i] - v[i + count];
            if (dv.sqrMagnitude > 1e-12f) two = false;
        }

        // Points welded by position, with a vertex of each copy.
        var map = new Dictionary<long, int>();
        var cp = new int[n];
        var first = new List<int>();
        var second = new List<int>();
        var attach = new List<Vector3>();
        // The weld cell here is 0.0005 h, finer than the 0.0008 h used in ZipSlit.
        float q = 0.0005f * h;
        for (int i = 0; i < n; i++)
        {
            var key = Key(v[i], q);
            if (!map.TryGetValue(key, out int c))
            {
                c = attach.Count;
                map[key] = c;
                attach.Add(v[i]);
                first.Add(-1);
                second.Add(-1);
            }
            cp[i] = c;
            // A point records its first vertex from the first half, or from anywhere when the mesh
            // is not two copies, and its second vertex from the second half.
            if (!two || i < count)
            {
                if (first[c] < 0) first[c] = i;
            }
            else if (second[c] < 0) second[c] = i;
        }
        int pts = attach.Count;
        for (int a = 0; a < pts; a++)
        {
            // A point with only one copy uses it in both slots. Back faces then reuse the same
            // vertices with reversed winding.
            if (first[a] < 0) first[a] = second[a];
            if (second[a] < 0) second[a] = first[a];
        }

        var stitched = new bool[pts];   // never bridged
        var occupied = new bool[pts];   // never capped
        for (int i = 0; i < n; i++)
        {
            int c = cp[i];
            // Outside capes, a vertex coloured with red above 0.5 and green below 0.5 keeps its
            // point from being both bridged and capped. Lining colours, as judged by
            // FitWarp.IsLining, do the same on any mesh.
            if (hasCols && !cape && cols[i].r > 0.5f && cols[i].g < 0.5f) { stitched[c] = true; occupied[c] = true; }
            if (hasCols && FitWarp.IsLining(cols[i])) { stitched[c] = true; occupied[c] = true; }
            // On skirted chests, points below waist + 0.03 h are never bridged.
            if (skirtedChest && Vector3.Dot(v[i] - hipsAt, up) < waist + 0.03f * h) stitched[c] = true;
            // On FellwalkerChest, points below waist + 0.18 h are never capped.
            if (felwalkerChest && Vector3.Dot(v[i] - hipsAt, up) < waist + 0.18f * h) occupied[c] = true;
        }

        // Edges of the welded triangles: how many faces each has, the submesh it was first seen
        // in, and the corner vertices of a face along it.
        int subCount = mesh.subMeshCount;
        var triKeys = new HashSet<long>();
        var edgeCount = new Dictionary<long, int>();
        var edgeSub = new Dictionary<long, int>();
        var nbrs = new Dictionary<int, List<int>>();
        var edgeCorner = new Dictionary<long, int[]>();
        for (int s = 0; s < subCount; s++)
        {
            var ids = mesh.GetTriangles(s);
            for (int i = 0; i + 2 < ids.Length; i += 3)
            {
                int a = cp[ids[i]], b = cp[ids[i + 1]], c = cp[ids[i + 2]];
                // TryAdd on triKeys skips a face whose welded corners were already seen. The
                // second copy of a two-copy mesh then adds nothing, so its open edges still count
                // one face. Collapsed faces are skipped too.
                if (!TryAdd(triKeys, a, b, c)) continue;
                // For each edge, the face's real vertex indices are stored with the lower welded
                // index first and the opposite corner last. A later face overwrites an earlier
                // one. The cap fan uses them to pick up that face's UVs.
                edgeCorner[EKey(a, b)] = a < b ? new[] { ids[i], ids[i + 1], ids[i + 2] } : new[] { ids[i + 1], ids[i], ids[i + 2] };
                edgeCorner[EKey(b, c)] = b < c ? new[] { ids[i + 1], ids[i + 2], ids[i] } : new[] { ids[i + 2], ids[i + 1], ids[i] };
                edgeCorner[EKey(c, a)] = c < a ? new[] { ids[i + 2], ids[i], ids[i + 1] } : new[] { ids[i], ids[i + 2], ids[i + 1] };
                foreach (long e in new[] { EKey(a, b), EKey(b, c), EKey(c, a) })
                {
                    edgeCount.TryGetValue(e, out int ec);
                    edgeCount[e] = ec + 1;
                    // Only the first sighting of an edge records its submesh and links the
                    // neighbours, so each nbrs list names a neighbour once.
                    if (ec != 0) continue;
                    edgeSub[e] = s;
                    int ea = (int)(e >> 32), eb = (int)(e & 0xffffffff);
                    if (!nbrs.TryGetValue(ea, out var na)) { na = new List<int>(); nbrs[ea] = na; }
                    if (!nbrs.TryGetValue(eb, out var nb)) { nb = new List<int>(); nbrs[eb] = nb; }
                    na.Add(eb);
                    nb.Add(ea);
                }
            }
        }

        // Open edges: those of a single face.
        var boundary = new List<long>();
        var bdeg = new Dictionary<int, List<int>>();
        foreach (var kv in edgeCount)
        {
            // An edge counted once is open. Its ends are linked in bdeg, the open-edge adjacency
            // that the ring walk and group fill use.
            if (kv.Value != 1) continue;
            boundary.Add(kv.Key);
            int ea = (int)(kv.Key >> 32), eb = (int)(kv.Key & 0xffffffff);
            if (!bdeg.TryGetValue(ea, out var la)) { la = new List<int>(); bdeg[ea] = la; }
            if (!bdeg.TryGetValue(eb, out var lb)) { lb = new List<int>(); bdeg[eb] = lb; }
            la.Add(eb);
            lb.Add(ea);
        }
        // A closed surface has nothing to cap or bridge, so the mesh is left as it is.
        if (boundary.Count == 0) return;

        var bridge = new List<KeyValuePair<int, Tri>>();
        // added starts as a copy of the existing faces, so a bridge triangle never repeats one.
        var added = new HashSet<long>(triKeys);
        var capped = new HashSet<int>();
        var walked = new HashSet<long>();
        // caps holds each loop to fan with its submesh. legCaps and glodCaps hold positions in
        // this list.
        var caps = new List<KeyValuePair<List<int>, int>>();
        var legCaps = new HashSet<int>();
        var glodCaps = new HashSet<int>();
        int notRing = 0, tooBig = 0, notFlat = 0, excluded = 0;

        // Simple rings of open edges, capped when small, short round and flat enough.
        foreach (long e in boundary)
        {
            if (walked.Contains(e)) continue;
            int start = (int)(e >> 32), cur = (int)(e & 0xffffffff), prev = start;
            var ring = new List<int> { start };
            walked.Add(e);
            bool simple = bdeg[start].Count == 2;
            int guard = 0;
            // The walk follows unwalked open edges from start. The guard stops it after 64 steps,
            // so a longer loop does not close and counts as not a ring.
            while (cur != start && guard++ < 64)
            {
                ring.Add(cur);
                // A point with other than two open edges makes the loop not simple, since it
                // branches or ends.
                if (bdeg[cur].Count != 2) simple = false;
                int nxt = -1;
                foreach (int o in bdeg[cur])
                {
                    if (o != prev && !walked.Contains(EKey(cur, o))) { nxt = o; break; }
                }
                if (nxt < 0) { simple = false; break; }
                walked.Add(EKey(cur, nxt));
                prev = cur;
                cur = nxt;
            }
            if (cur != start) simple = false;
            if (!simple) { notRing++; continue; }
            bool belt = false;
            if (tunic && ring.Count >= 3)
            {
                var ctr = Vector3.zero;
                foreach (int a in ring) ctr += attach[a];
                ctr /= ring.Count;
                var rel = ctr - hipsAt;
                float rh = Vector3.Dot(rel, up);
                // On the ThokufariChest, a ring is a belt ring when its centre lies between 0.02 h
                // below and 0.25 h above the hips and within 0.24 h of the vertical axis.
                belt = rh > -0.02f * h && rh < 0.25f * h && (rel - up * rh).magnitude < 0.24f * h;
            }
            // Corner limits: 3 to 24 in general, 40 on capes and the tunic, 72 for belt rings.
            if (ring.Count < 3 || ring.Count > (belt ? 72 : cape || tunic ? 40 : CapVerts)) { tooBig++; continue; }
            float round = 0f;
            for (int a = 0; a < ring.Count; a++)
                round += (attach[ring[(a + 1) % ring.Count]] - attach[ring[a]]).magnitude;
            // Example: on a cape with h = 1.8 the perimeter may reach 1.98, while a belt ring may
            // reach 1.08.
            if (round > (cape ? 1.1f : belt ? 0.6f : CapRound) * h) { tooBig++; continue; }
            // Large cape and tunic rings must also be flat. The summed cross products about the
            // centre give the ring's plane normal.
            if ((cape || tunic) && ring.Count > 12)
            {
                var ctr = Vector3.zero;
                foreach (int a in ring) ctr += attach[a];
                ctr /= ring.Count;
                var nrm = Vector3.zero;
                for (int a = 0; a < ring.Count; a++)
                    nrm += Vector3.Cross(attach[ring[a]] - ctr, attach[ring[(a + 1) % ring.Count]] - ctr);
                // A ring with no usable normal is passed over without being counted in any tally.
                if (nrm.sqrMagnitude < 1e-12f) continue;
                nrm.Normalize();
                float dev = 0f, rad = 0f;
                foreach (int a in ring)
                {
                    dev = Mathf.Max(dev, Mathf.Abs(Vector3.Dot(attach[a] - ctr, nrm)));
                    rad = Mathf.Max(rad, (attach[a] - ctr).magnitude);
                }
                // The ring's furthest distance off its plane may be at most 0.3 of its radius (0.6
                // for belt rings). Example: with a radius of 0.1, no corner may lie more than 0.03
                // off the plane.
                if (dev > (belt ? 0.6f : 0.3f) * rad) { notFlat++; continue; }
            }
            bool excl = false;
            // One occupied point is enough to leave the whole ring open.
            foreach (int a in ring) excl |= occupied[a];
            if (excl) { excluded++; continue; }
            // The cap goes into the submesh of the open edge the walk started from.
            caps.Add(new KeyValuePair<List<int>, int>(ring, edgeSub[e]));
            foreach (int a in ring) capped.Add(a);
        }

        int filled = 0;
        // Armpit filling applies to HuldrChest meshes, and to GlodvardChest meshes unless
        // glod.pits is zero or below, and never to capes.
        bool pits = !cape && (name.Contains("HuldrChest") || name.Contains("GlodvardChest") && Dev.Get("glod.pits", 1f) > 0f);
        float armH = 0f, armHalf = 0f;
        Vector3 armMid = Vector3.zero, armSide = Vector3.zero;
        if (pits)
        {
            int la = Find(bones, "LeftArm"), ra = Find(bones, "RightArm");
            // Without both arm bind poses the armpit zone can't be placed, so armpit filling is
            // turned off.
            if (la < 0 || ra < 0 || la >= bp.Length || ra >= bp.Length) pits = false;
            else
            {
                var lArm = bp[la].inverse.MultiplyPoint3x4(Vector3.zero);
                var rArm = bp[ra].inverse.MultiplyPoint3x4(Vector3.zero);
                armMid = (lArm + rArm) * 0.5f;
                armSide = lArm - rArm;
                armSide -= up * Vector3.Dot(armSide, up);
                armSide.Normalize();
                armH = Vector3.Dot(lArm - hipsAt, up);
                // armSide is the horizontal left-right axis between the arm joints, armH is the
                // left arm's height above the hips, and armHalf is half the horizontal span
                // between the arm joints.
                armHalf = Mathf.Abs(Vector3.Dot(lArm - armMid, armSide));
            }
        }
        int[] legOf = null;
        if (legSplit)
        {
            var bySide = LegSides(mesh, bones);
            legOf = new int[pts];
            // Each welded point takes the leg side of its first vertex.
            for (int a = 0; a < pts; a++) legOf[a] = bySide[first[a]];
        }
        var log = new StringBuilder();
        // Diagnostic only: it lists the open-edge groups near arm height and changes nothing.
        if (pits && Dev.Get("huldr.pitlog", 0f) > 0f)
        {
            var seen = new HashSet<int>();
            var groups = new StringBuilder();
            foreach (int s0 in bdeg.Keys)
            {
                if (seen.Contains(s0)) continue;
                var grp = new List<int>();
                var stack = new Stack<int>();
                stack.Push(s0);
                seen.Add(s0);
                while (stack.Count > 0)
                {
                    int c0 = stack.Pop();
                    grp.Add(c0);
                    foreach (int o in bdeg[c0])
                        if (seen.Add(o)) stack.Push(o);
                }
                if (grp.Count < 6) continue;
                var ctr = Vector3.zero;
                foreach (int a in grp) ctr += attach[a];
                ctr /= grp.Count;
                float gh = (Vector3.Dot(ctr - hipsAt, up) - armH) / h;
                if (gh < -0.6f || gh > 0.2f) continue;
                int nCapped = 0;
                foreach (int a in grp)
                    if (capped.Contains(a)) nCapped++;
                float gs = Vector3.Dot(ctr - armMid, armSide) / Mathf.Max(1e-6f, armHalf);
                var fwd = Vector3.Cross(armSide, up);
                groups.Append(" [" + grp.Count + " h " + gh.ToString("0.00") + " side " + gs.ToString("0.00") + " fwd " + (Vector3.Dot(ctr - armMid, fwd) / h).ToString("0.00") + (nCapped > 0 ? " capped " + nCapped : "") + "]");
            }
            Plugin.Log.LogInfo("Mesh patch: " + name + ": open-edge groups on the upper body:" + groups);
        }

        // Connected groups of open edges that are not simple rings, filled from their middle.
        int[] sides = legSplit ? new[] { 1, -1 } : new int[1];
        var deferred = new HashSet<int>();
        if (cape || pits || legSplit || tunic)
        {
            foreach (int legSide in sides)
            {
                // seen starts with every capped point. Points in rings capped above, or in groups
                // filled on an earlier pass, are never gathered again.
                var seen = new HashSet<int>(capped);
                foreach (int s0 in new List<int>(bdeg.Keys))
                {
                    if (seen.Contains(s0)) continue;
                    // With the leg split, a group starts only at a point on this pass's leg. It
                    // grows only through points on the same leg or on neither.
                    if (legSplit && legOf[s0] != legSide) continue;
                    var grp = new List<int>();
                    var stack = new Stack<int>();
                    stack.Push(s0);
                    seen.Add(s0);
                    while (stack.Count > 0)
                    {
                        int c0 = stack.Pop();
                        grp.Add(c0);
                        foreach (int o in bdeg[c0])
                        {
                            if (capped.Contains(o)) continue;
                            if (legSplit && legOf[o] != legSide && legOf[o] != 0) continue;
                            if (seen.Add(o)) stack.Push(o);
                        }
                    }
                    // Corner limits: 60 with the leg split, 72 on the tunic, 64 on HuldrChest, 48
                    // on GlodvardChest, and 16 otherwise, which is the cape case.
                    if (grp.Count < 3 || grp.Count > (legSplit ? 60 : tunic ? 72 : pits ? (name.Contains("HuldrChest") ? 64 : 48) : 16))
                    {
                        if ((pits || tunic) && grp.Count >= 12 && grp.Count < 120)
                            log.Append(" [" + grp.Count + " corners: too many]");
                        continue;
                    }
                    var cset = new HashSet<int>(grp);
                    if (pits && grp.Count >= 30 && grp.Count <= 45)
                    {
                        var gc = Vector3.zero;
                        foreach (int a in grp) gc += attach[a];
                        gc /= grp.Count;
                        log.Append(" {group " + grp.Count + " side " + (Vector3.Dot(gc - armMid, armSide) / Mathf.Max(1e-6f, armHalf)).ToString("0.00") + " looked at}");
                    }
                    float round = 0f;
                    bool excl = false, even = true;
                    foreach (int a in grp)
                    {
                        excl |= occupied[a];
                        int deg = 0;
                        foreach (int o in bdeg[a])
                        {
                            if (!cset.Contains(o)) continue;
                            deg++;
                            // Counting an edge only from its lower end adds each edge's length
                            // once to round.
                            if (a < o) round += (attach[a] - attach[o]).magnitude;
                        }
                        // If every point has an even number of open edges inside the group, one
                        // closed walk can use each edge once.
                        if ((deg & 1) != 0) even = false;
                    }
                    // Perimeter limits: 1.2 h on capes and with the leg split, and 0.6 h on the
                    // tunic. On GlodvardChest it is glod.pitround (1.35 by default) times h while
                    // glod.pitwide is on. Otherwise it is 1 h.
                    if (excl || round > (cape || legSplit ? 1.2f : tunic ? 0.6f : pits && name.Contains("GlodvardChest") && Dev.Get("glod.pitwide", 1f) > 0f ? Dev.Get("glod.pitround", 1.35f) : 1f) * h)
                    {
                        if ((pits || tunic) && grp.Count >= 12)
                            log.Append(" [" + grp.Count + " corners, " + (round / h * 100f).ToString("0") + " cm round: " + (excl ? "excluded" : "too long") + "]");
                        continue;
                    }
                    if (pits)
                    {
                        bool glod = name.Contains("GlodvardChest");
                        bool wide = glod && Dev.Get("glod.pitwide", 1f) > 0f;
                        float top = (wide ? 0.25f : glod ? 0.17f : Gap) * h;
                        // Example for HuldrChest: corners must lie from armH − 0.42 h to armH +
                        // 0.05 h in height, and between 0.3 and 2 armHalf sideways from the arm
                        // midpoint.
                        float down = (name.Contains("HuldrChest") ? Dev.Get("huldr.pitdown", 0.42f) : wide ? 0.32f : 0.16f) * h;
                        bool inZone = true;
                        var ctr = Vector3.zero;
                        foreach (int a in grp)
                        {
                            ctr += attach[a];
                            float ah = Vector3.Dot(attach[a] - hipsAt, up);
                            float aside = Mathf.Abs(Vector3.Dot(attach[a] - armMid, armSide));
                            if (ah > armH + top || ah < armH - down || aside < (wide ? 0.1f : glod ? 0.2f : 0.3f) * armHalf || aside > (wide ? 2.6f : 2f) * armHalf)
                                inZone = false;
                        }
                        if (!inZone)
                        {
                            // Out-of-zone groups under 12 corners are dropped silently. Larger
                            // ones are logged with their height and sideways extents.
                            if (grp.Count < 12) continue;
                            float hLo = 9f, hHi = -9f, oLo = 9f, oHi = -9f;
                            foreach (int a in grp)
                            {
                                float ah = (Vector3.Dot(attach[a] - hipsAt, up) - armH) / h;
                                float ao = Mathf.Abs(Vector3.Dot(attach[a] - armMid, armSide)) / Mathf.Max(1e-6f, armHalf);
                                hLo = Mathf.Min(hLo, ah);
                                hHi = Mathf.Max(hHi, ah);
                                oLo = Mathf.Min(oLo, ao);
                                oHi = Mathf.Max(oHi, ao);
                            }
                            log.Append(" [" + grp.Count + " corners: outside the armpit zone, h " + hLo.ToString("0.00") + ".." + hHi.ToString("0.00") + ", out " + oLo.ToString("0.00") + ".." + oHi.ToString("0.00") + "]");
                            continue;
                        }
                        ctr /= grp.Count;
                        var nrm = RingNormal(grp, cset, bdeg, attach, ctr, up, pits);
                        // When a wide Glodvard group gives no normal, the horizontal direction
                        // from the hips to its centre is used, scaled small so the later check
                        // still sees a length.
                        if (nrm.sqrMagnitude < 1e-12f && wide)
                        {
                            var flat = ctr - hipsAt;
                            flat -= up * Vector3.Dot(flat, up);
                            if (flat.sqrMagnitude > 1e-12f) nrm = flat.normalized * 0.001f;
                        }
                        if (nrm.sqrMagnitude < 1e-12f)
                        {
                            log.Append(" [" + grp.Count + " corners: no plane]");
                            continue;
                        }
                        nrm.Normalize();
                        float dev = 0f, rad = 0f;
                        foreach (int a in grp)
                        {
                            dev = Mathf.Max(dev, Mathf.Abs(Vector3.Dot(attach[a] - ctr, nrm)));
                            rad = Mathf.Max(rad, (attach[a] - ctr).magnitude);
                        }
                        // The flatness limit is 0.7 of the radius on HuldrChest, 0.8 on wide
                        // GlodvardChest, and 0.45 otherwise.
                        if (dev > (name.Contains("HuldrChest") ? 0.7f : wide ? 0.8f : 0.45f) * rad)
                        {
                            log.Append(" [" + grp.Count + " corners: not flat " + (dev / rad).ToString("0.00") + "]");
                            continue;
                        }
                    }
                    if (tunic)
                    {
                        var ctr = Vector3.zero;
                        foreach (int a in grp) ctr += attach[a];
                        ctr /= grp.Count;
                        var rel = ctr - hipsAt;
                        float th = Vector3.Dot(rel, up);
                        // A group on the tunic must sit in the same belt zone used for simple
                        // rings.
                        bool inBelt = th > -0.02f * h && th < 0.25f * h && (rel - up * th).magnitude < 0.24f * h;
                        if (!inBelt)
                        {
                            if (grp.Count < 12) continue;
                            log.Append(" [" + grp.Count + " corners: outside the belt zone h " + (th / h * 100f).ToString("0") + "]");
                            continue;
                        }
                        var nrm = RingNormal(grp, cset, bdeg, attach, ctr, up, pits);
                        if (nrm.sqrMagnitude < 1e-12f)
                        {
                            log.Append(" [" + grp.Count + " corners: no plane]");
                            continue;
                        }
                        nrm.Normalize();
                        float dev = 0f, rad = 0f;
                        foreach (int a in grp)
                        {
                            dev = Mathf.Max(dev, Mathf.Abs(Vector3.Dot(attach[a] - ctr, nrm)));
                            rad = Mathf.Max(rad, (attach[a] - ctr).magnitude);
                        }
                        if (dev > 0.6f * rad)
                        {
                            log.Append(" [" + grp.Count + " corners: not flat " + (dev / rad).ToString("0.00") + "]");
                            continue;
                        }
                    }
                    // The order the fan runs round: an Euler circuit where every corner has an even
                    // number of open edges, else a depth-first walk there and back.
                    var walk = new List<int>();
                    if (even)
                    {
                        var usedEdges = new HashSet<long>();
                        var path = new Stack<int>();
                        path.Push(grp[0]);
                        var circuit = new List<int>();
                        while (path.Count > 0)
                        {
                            int at = path.Peek();
                            int nxt = -1;
                            foreach (int o in bdeg[at])
                            {
                                if (cset.Contains(o) && !usedEdges.Contains(EKey(at, o))) { nxt = o; break; }
                            }
                            // This is Hierholzer's method. When a point has no unused edge left it
                            // is popped onto the circuit, so the circuit comes out as a closed
                            // walk that uses every edge once.
                            if (nxt < 0) circuit.Add(path.Pop());
                            else
                            {
                                usedEdges.Add(EKey(at, nxt));
                                path.Push(nxt);
                            }
                        }
                        // The circuit ends where it began, so the repeated last point is dropped
                        // and the fan closes from the final point back to the first.
                        if (circuit.Count > 1) circuit.RemoveAt(circuit.Count - 1);
                        walk = circuit;
                    }
                    else
                    {
                        var vis = new HashSet<int>();
                        void Dfs(int x)
                        {
                            vis.Add(x);
                            walk.Add(x);
                            foreach (int o in bdeg[x])
                            {
                                if (cset.Contains(o) && !vis.Contains(o))
                                {
                                    Dfs(o);
                                    // The point is recorded on arrival and again after each child
                                    // returns. Example: a path 1-2-3 gives 1,2,3,2,1, trimmed to
                                    // 1,2,3,2 so the fan closes from 2 back to 1.
                                    walk.Add(x);
                                }
                            }
                        }
                        Dfs(grp[0]);
                        if (walk.Count > 1) walk.RemoveAt(walk.Count - 1);
                    }
                    // A walk with fewer than three points can't make a fan.
                    if (walk.Count < 3)
                    {
                        if (pits) log.Append(" [" + grp.Count + " corners: walk " + walk.Count + "]");
                        continue;
                    }
                    if (pits && grp.Count >= 30)
                        log.Append(" {" + grp.Count + " corners filled, walk " + walk.Count + "}");
                    int sub = 0;
                    // The fan's submesh comes from the first open edge at walk[0] that has a
                    // recorded submesh, or is 0 if none does.
                    foreach (int o in bdeg[walk[0]])
                    {
                        if (edgeSub.TryGetValue(EKey(walk[0], o), out int es)) { sub = es; break; }
                    }
                    // With fw.capoff positive, the group's points are only marked as handled and
                    // no cap is added.
                    if (legSplit && Dev.Get("fw.capoff", 0f) > 0f)
                    {
                        foreach (int a in grp)
                        {
                            if (legOf[a] == 0) deferred.Add(a);
                            else capped.Add(a);
                        }
                        continue;
                    }
                    // caps.Count before the add is the index the new cap will have.
                    if (legSplit) legCaps.Add(caps.Count);
                    if (pits && name.Contains("GlodvardChest") && Dev.Get("glod.caplit", 1f) > 0f) glodCaps.Add(caps.Count);
                    caps.Add(new KeyValuePair<List<int>, int>(walk, sub));
                    foreach (int a in grp)
                    {
                        // Points on neither leg wait in deferred until both passes end. The other
                        // leg's pass can then still take them into its own group.
                        if (legSplit && legOf[a] == 0) deferred.Add(a);
                        else capped.Add(a);
                    }
                    filled++;
                }
            }
        }
        foreach (int a in deferred) capped.Add(a);
        if (log.Length > 0)
            Plugin.Log.LogInfo("Mesh patch: " + name + ": openings left open:" + log + "; simple rings turned down: " + notRing + " not a ring, " + tooBig + " too big, " + notFlat + " not flat, " + excluded + " excluded.");
        if (filled > 0)
            Plugin.Log.LogInfo("Mesh patch: " + name + ": " + filled + (cape ? " slit(s) whose rim is not a simple ring" : legSplit ? " opening(s) on the inner thighs" : " hole(s) round the armpits") + " filled from the middle.");

        // The Glodvard legs' slit: open-edge points on it paired with their nearest point across.
        var slitPts = new List<int>();
        float slitGap = Gap;
        // Slit bridging runs only on GlodvardLegs not matched by FreshLegs, with both thigh bones
        // present and glod.slit on. Otherwise slitPts stays empty and no bridge is built.
        if (name.Contains("GlodvardLegs") && !FreshLegs.Is(name) && lThigh >= 0 && Dev.Get("glod.slit", 1f) > 0f)
        {
            int rThigh = Find(bones, "RightUpLeg");
            if (rThigh >= 0 && rThigh < bp.Length)
            {
                var side = bp[lThigh].inverse.MultiplyPoint3x4(Vector3.zero) - bp[rThigh].inverse.MultiplyPoint3x4(Vector3.zero);
                side -= up * Vector3.Dot(side, up);
                side.Normalize();
                var back = -Vector3.Cross(up, side).normalized;
                var outDir = (side + back).normalized;
                foreach (int a in bdeg.Keys)
                {
                    var rel = attach[a] - hipsAt;
                    float ah = Vector3.Dot(rel, up);
                    var flat = rel - up * ah;
                    // Slit points lie from 0.03 h below to 0.27 h above the hips, at least 0.06 h
                    // from the vertical axis, and within 40° of the diagonal between side and
                    // back.
                    if (ah >= -0.03f * h && ah <= 0.27f * h && flat.magnitude >= 0.06f * h && Vector3.Dot(flat.normalized, outDir) >= Mathf.Cos(40f * Mathf.Deg2Rad))
                        slitPts.Add(a);
                }
                // Here the cell is glod.slitgap·h, 0.015 h by default. Example: with h = 1.8 the
                // cell is 0.027, which is both the grid size and the furthest a partner may be.
                slitGap = Dev.Get("glod.slitgap", 0.015f);
            }
        }
        float cell = slitGap * h;
        var grid = new Dictionary<long, List<int>>();
        foreach (int a in slitPts)
        {
            long key = Key(attach[a], cell);
            if (!grid.TryGetValue(key, out var lst)) { lst = new List<int>(); grid[key] = lst; }
            lst.Add(a);
        }
        var across = new Dictionary<int, int>();
        var hopSeen = new HashSet<int>();
        var hopRing = new List<int>();
        var hopNext = new List<int>();
        foreach (int a in slitPts)
        {
            // Stitched or already capped points get -1, which blocks any bridge on their edges.
            if (stitched[a] || capped.Contains(a)) { across[a] = -1; continue; }
            hopSeen.Clear(); hopSeen.Add(a);
            hopRing.Clear(); hopRing.Add(a);
            // Five rings of neighbours out from a are excluded, so a point can only pair with one
            // across the slit, not one along its own side.
            for (int hop = 0; hop < MinHops; hop++)
            {
                hopNext.Clear();
                foreach (int r0 in hopRing)
                    if (nbrs.TryGetValue(r0, out var ns)) foreach (int o in ns)
                        if (hopSeen.Add(o)) hopNext.Add(o);
                hopRing.Clear(); hopRing.AddRange(hopNext);
            }
            int best = -1;
            float bestD = cell * cell;
            var pa = attach[a];
            int gx = Mathf.RoundToInt(pa.x / cell), gy = Mathf.RoundToInt(pa.y / cell), gz = Mathf.RoundToInt(pa.z / cell);
            // Only points closer than one cell qualify, so the 27 cells around a's cell hold every
            // candidate.
            for (int ox = -1; ox <= 1; ox++)
                for (int oy = -1; oy <= 1; oy++)
                    for (int oz = -1; oz <= 1; oz++)
                    {
                        // Same packing as Key, with each cell coordinate shifted by the offset.
                        long key = ((long)(gx + ox + 1000000) << 42) | ((long)(gy + oy + 1000000) << 21) | (gz + oz + 1000000);
                        if (!grid.TryGetValue(key, out var cand)) continue;
                        foreach (int b in cand)
                        {
                            if (hopSeen.Contains(b) || stitched[b] || capped.Contains(b)) continue;
                            float d = (attach[b] - pa).sqrMagnitude;
                            if (d < bestD) { bestD = d; best = b; }
                        }
                    }
            across[a] = best;
        }
        int bridged = 0;
        foreach (long e in boundary)
        {
            int a = (int)(e >> 32), b = (int)(e & 0xffffffff);
            // An open edge is bridged only when both ends found a partner.
            if (!across.TryGetValue(a, out int pa2) || !across.TryGetValue(b, out int pb2) || pa2 < 0 || pb2 < 0) continue;
            // The partners' span may be at most three times the edge length plus 0.01 h. Example:
            // with an edge of 0.01 and h = 1, the partners may be at most 0.04 apart.
            if ((attach[pa2] - attach[pb2]).magnitude > 3f * (attach[a] - attach[b]).magnitude + 0.01f * h) continue;
            int sub = edgeSub[e];
            if (TryAdd(added, a, b, pb2))
            {
                bridge.Add(new KeyValuePair<int, Tri>(sub, new Tri { A = a, B = b, C = pb2 }));
                bridged++;
            }
            // The two triangles split the quad a, b, pb, pa. When both ends share one partner, the
            // single triangle is enough.
            if (pa2 != pb2 && TryAdd(added, a, pb2, pa2))
            {
                bridge.Add(new KeyValuePair<int, Tri>(sub, new Tri { A = a, B = pb2, C = pa2 }));
                bridged++;
            }
        }
        // With nothing to add the mesh stays as it is. On capes the counts of rejected rings are
        // logged.
        if (bridge.Count == 0 && caps.Count == 0)
        {
            if (cape)
                Plugin.Log.LogInfo("Mesh patch: " + name + ": " + boundary.Count + " open edges, nothing capped (" + notRing + " loops not closed, " + tooBig + " too big, " + notFlat + " not flat, " + excluded + " excluded).");
            return;
        }

        var verts = new List<Vector3>(v);
        var normals = mesh.normals;
        var tangents = mesh.tangents;
        var uvs = mesh.uv;
        var uvs2 = mesh.uv2;
        var weights = mesh.boneWeights;
        // Only attributes with exactly one entry per vertex are extended and written back.
        var outN = normals != null && normals.Length == n ? new List<Vector3>(normals) : null;
        var outT = tangents != null && tangents.Length == n ? new List<Vector4>(tangents) : null;
        var outUv = uvs != null && uvs.Length == n ? new List<Vector2>(uvs) : null;
        var outUv2 = uvs2 != null && uvs2.Length == n ? new List<Vector2>(uvs2) : null;
        var outC = hasCols ? new List<Color>(cols) : null;
        var outW = weights != null && weights.Length == n ? new List<BoneWeight>(weights) : null;
        var tris = new List<int>[subCount];
        for (int s = 0; s < subCount; s++) tris[s] = new List<int>(mesh.GetTriangles(s));
        foreach (var kv in bridge)
        {
            var t = kv.Value;
            var list = tris[kv.Key];
            list.Add(first[t.A]); list.Add(first[t.B]); list.Add(first[t.C]);
            // The second copy gets the reverse winding, so the bridge shows from both sides. On a
            // single-copy mesh both sets use the same vertices.
            list.Add(second[t.A]); list.Add(second[t.C]); list.Add(second[t.B]);
        }
        var acc = new Dictionary<int, float>();
        int capNo = -1;
        Vector3 lHip = Vector3.zero, lKnee = Vector3.zero, rHip = Vector3.zero, rKnee = Vector3.zero;
        bool legBones = false;
        // Leg bone positions are needed only to sink the middles of leg caps.
        if (legCaps.Count > 0)
        {
            var lbp = mesh.bindposes;
            int lu = Find(bones, "LeftUpLeg"), ru = Find(bones, "RightUpLeg");
            int ll = Find(bones, "LeftLeg"), rl = Find(bones, "RightLeg");
            if (lu >= 0 && ru >= 0 && ll >= 0 && rl >= 0 && Mathf.Max(Mathf.Max(lu, ru), Mathf.Max(ll, rl)) < lbp.Length)
            {
                lHip = lbp[lu].inverse.MultiplyPoint3x4(Vector3.zero);
                lKnee = lbp[ll].inverse.MultiplyPoint3x4(Vector3.zero);
                rHip = lbp[ru].inverse.MultiplyPoint3x4(Vector3.zero);
                rKnee = lbp[rl].inverse.MultiplyPoint3x4(Vector3.zero);
                legBones = true;
            }
        }
        foreach (var cap in caps)
        {
            capNo++;
            var loop = cap.Key;
            Vector3 sum = Vector3.zero, nSum = Vector3.zero;
            Vector2 uvSum = Vector2.zero, uv2Sum = Vector2.zero;
            Color cSum = Color.clear;
            acc.Clear();
            foreach (int a in loop)
            {
                // Each welded point's first vertex supplies its normal, UV, colour and weights. A
                // depth-first walk repeats points, and repeated points weigh more in the averages.
                int fv = first[a];
                sum += attach[a];
                if (outN != null) nSum += normals[fv];
                if (outUv != null) uvSum += uvs[fv];
                if (outUv2 != null) uv2Sum += uvs2[fv];
                if (outC != null) cSum += cols[fv];
                if (outW != null)
                {
                    var bw0 = weights[fv];
                    AddW(acc, bw0.boneIndex0, bw0.weight0);
                    AddW(acc, bw0.boneIndex1, bw0.weight1);
                    AddW(acc, bw0.boneIndex2, bw0.weight2);
                    AddW(acc, bw0.boneIndex3, bw0.weight3);
                }
            }
            float inv = 1f / loop.Count;
            // Two middle vertices are made, one for each face side.
            int mid0 = verts.Count, mid1 = mid0 + 1;
            // The middle, once for each side.
            for (int s = 0; s < 2; s++)
            {
                verts.Add(sum * inv);
                // The back middle's normal is the negated average.
                if (outN != null) outN.Add((s == 0 ? nSum : -nSum).normalized);
                if (outT != null) outT.Add(tangents[first[loop[0]]]);
                if (outUv != null) outUv.Add(uvSum * inv);
                if (outUv2 != null) outUv2.Add(uv2Sum * inv);
                if (outC != null) outC.Add(cSum * inv);
                // NeckFit.Top4 reduces the summed weights of all corners to one BoneWeight and is
                // also given the first corner's weights.
                if (outW != null) outW.Add(NeckFit.Top4(acc, weights[first[loop[0]]]));
            }
            // Sinking is off unless fw.capdish is positive.
            if (legBones && legCaps.Contains(capNo) && Dev.Get("fw.capdish", 0f) > 0f)
            {
                var ctr = verts[mid0];
                Vector3 NearOn(Vector3 p0, Vector3 p1)
                {
                    var d = p1 - p0;
                    float f = Vector3.Dot(ctr - p0, d) / Mathf.Max(d.sqrMagnitude, 1e-20f);
                    // Returns the point of the segment p0-p1 closest to the cap's centre. f is
                    // clamped to 0..1 so the result stays between the joints.
                    return p0 + d * Mathf.Clamp01(f);
                }
                var onL = NearOn(lHip, lKnee);
                var onR = NearOn(rHip, rKnee);
                var bone = (onL - ctr).sqrMagnitude < (onR - ctr).sqrMagnitude ? onL : onR;
                float rad = 0f;
                foreach (int a in loop) rad = Mathf.Max(rad, (attach[a] - ctr).magnitude);
                var toBone = bone - ctr;
                float dist = toBone.magnitude;
                if (dist > 0f)
                {
                    // Example: a radius of 0.04 and a bone 0.1 away give min(0.5·0.04, 0.06) =
                    // 0.02 towards the nearer thigh bone.
                    float depth = Mathf.Min(Dev.Get("fw.capdepth", 0.5f) * rad, 0.6f * dist);
                    var sunk = ctr + toBone * (depth / dist);
                    verts[mid0] = sunk;
                    verts[mid1] = sunk;
                }
            }
            bool fresh = FreshLegs.Is(name) && Dev.Get("freshlegs.capuv", 1f) > 0f;
            // On lit caps, the back side of the fan keeps the front normals instead of flipped
            // ones.
            bool lit = legCaps.Contains(capNo) && Dev.Get("fw.caplit", 1f) > 0f || glodCaps.Contains(capNo) || fresh;
            bool flatUv = fresh && outUv != null || legCaps.Contains(capNo) && outUv != null && Dev.Get("fw.capuv", 1f) > 0f;
            var mid = sum * (1f / loop.Count);
            Vector3 uAx = Vector3.zero, vAx = Vector3.zero;
            float uvScale = 0f;
            var uvAt = new Vector2(Dev.Get("fw.capu", 0.85f), Dev.Get("fw.capv", 0.5f));
            if (fresh)
                uvAt = name.Contains("VellfariLegs") ? new Vector2(0.207f, 0.292f) : name.Contains("FellwalkerLegs") ? new Vector2(0.615f, 0.37f) : new Vector2(0.119f, 0.183f);
            if (flatUv)
            {
                var pn = Vector3.zero;
                for (int a = 0; a < loop.Count; a++)
                    pn += Vector3.Cross((attach[loop[a]] - mid) * 1000f, (attach[loop[(a + 1) % loop.Count]] - mid) * 1000f);
                float pl = pn.magnitude;
                float reach = 0f;
                foreach (int a in loop) reach = Mathf.Max(reach, (attach[a] - mid).magnitude);
                if (pl > 0f && reach > 0f)
                {
                    pn /= pl;
                    // The reference axis is up unless the cap faces nearly straight up, when right
                    // is used, so the projection onto the plane never vanishes.
                    var refAx = Mathf.Abs(pn.y) < 0.9f ? Vector3.up : Vector3.right;
                    uAx = refAx - pn * Vector3.Dot(refAx, pn);
                    float ul = uAx.magnitude;
                    if (ul > 0f)
                    {
                        uAx /= ul;
                        vAx = Vector3.Cross(pn, uAx);
                        // uvScale puts the furthest corner capuvr away from uvAt. Example: reach
                        // 0.02 and the default 0.05 give a scale of 2.5.
                        uvScale = Dev.Get("fw.capuvr", Gap) / reach;
                    }
                    else flatUv = false;
                }
                else flatUv = false;
            }
            var fan = tris[cap.Value];
            for (int e = 0; e < loop.Count; e++)
            {
                int ca = loop[e], cb = loop[(e + 1) % loop.Count];
                int ia = first[ca], ib = first[cb], ic = -1;
                if (edgeCorner.TryGetValue(EKey(ca, cb), out var corner))
                {
                    // ia and ib are the real vertices of the face along the edge, ordered to match
                    // the walk from ca to cb.
                    if (ca < cb) { ia = corner[0]; ib = corner[1]; }
                    else { ia = corner[1]; ib = corner[0]; }
                    ic = corner[2];
                }
                Vector2 edgeUv = Vector2.zero, edgeUv2 = Vector2.zero;
                if (outUv != null)
                {
                    var m0 = (uvs[ia] + uvs[ib]) * 0.5f;
                    // The edge UV is pushed beyond the edge, away from the face's third corner.
                    // Example: uvs (0,0), (1,0) and opposite (0.5,1) give (0.5,-0.5).
                    edgeUv = ic >= 0 ? m0 + (m0 - uvs[ic]) * 0.5f : m0;
                    if (glodCaps.Contains(capNo)) edgeUv = m0;
                    if (outUv2 != null) edgeUv2 = (uvs2[ia] + uvs2[ib]) * 0.5f;
                }
                var made = new int[6];
                // Every fan triangle gets three fresh vertices per side, copied from the corners
                // and the middle. Its normals and UVs can then differ without changing the rim.
                for (int s = 0; s < 2; s++)
                {
                    for (int k = 0; k < 3; k++)
                    {
                        int src = k == 0 ? ia : k == 1 ? ib : s == 0 ? mid0 : mid1;
                        int at = verts.Count;
                        verts.Add(verts[src]);
                        // Rim corners keep their normal on the front and flip it on the back
                        // unless the cap is lit. The middle takes its own side's normal, but on
                        // lit caps the back takes the front middle's.
                        if (outN != null) outN.Add(k == 2 ? (lit && s == 1 ? outN[mid0] : outN[src]) : (s == 0 || lit ? outN[src] : -outN[src]));
                        if (outT != null) outT.Add(outT[src]);
                        if (flatUv)
                        {
                            var rel = verts[src] - mid;
                            // Flat-mapped caps take UVs from positions projected onto the cap
                            // plane, centred on uvAt.
                            outUv.Add(uvAt + new Vector2(Vector3.Dot(rel, uAx), Vector3.Dot(rel, vAx)) * uvScale);
                        }
                        else if (outUv != null) outUv.Add(k == 2 ? edgeUv : outUv[src]);
                        if (outUv2 != null) outUv2.Add(k == 2 ? edgeUv2 : outUv2[src]);
                        if (outC != null) outC.Add(outC[src]);
                        if (outW != null) outW.Add(outW[src]);
                        made[s * 3 + k] = at;
                    }
                }
                fan.Add(made[0]); fan.Add(made[1]); fan.Add(made[2]);
                // The front triangle runs ia, ib, mid0. The back runs ib, ia, mid1, the reverse
                // winding.
                fan.Add(made[4]); fan.Add(made[3]); fan.Add(made[5]);
            }
        }
        // Indices above 65535 don't fit 16 bits, so the mesh switches to 32-bit indices before the
        // larger arrays are set.
        if (verts.Count > 65535) mesh.indexFormat = IndexFormat.UInt32;
        mesh.vertices = verts.ToArray();
        if (outN != null) mesh.normals = outN.ToArray();
        if (outT != null) mesh.tangents = outT.ToArray();
        if (outUv != null) mesh.uv = outUv.ToArray();
        if (outUv2 != null) mesh.uv2 = outUv2.ToArray();
        if (outC != null) mesh.colors = outC.ToArray();
        if (outW != null) mesh.boneWeights = outW.ToArray();
        mesh.subMeshCount = subCount;
        // Triangles are set after the new vertices, so every index they use already exists.
        for (int s = 0; s < subCount; s++) mesh.SetTriangles(tris[s], s);
        mesh.RecalculateBounds();
        Plugin.Log.LogInfo("Mesh patch: " + name + ": " + boundary.Count + " open edges; " + bridged + " bridge triangles across gaps; " + caps.Count + " small holes capped.");
    }

    /// <summary>The summed winding normal of a group of open edges round its middle; where that
    /// vanishes and <paramref name="pca"/> is set, the group's flattest direction instead.</summary>
    private static Vector3 RingNormal(List<int> grp, HashSet<int> cset, Dictionary<int, List<int>> bdeg, List<Vector3> attach, Vector3 ctr, Vector3 up, bool pca)
    {
        var nrm = Vector3.zero;
        // The group is a single loop only if every point has exactly two edges within it.
        bool loop = true;
        foreach (int a in grp)
        {
            int deg = 0;
            foreach (int o in bdeg[a])
                if (cset.Contains(o)) deg++;
            if (deg != 2) { loop = false; break; }
        }
        if (loop)
        {
            int start = grp[0], prev = -1, cur = start, steps = 0;
            do
            {
                int nxt = -1;
                foreach (int o in bdeg[cur])
                {
                    if (cset.Contains(o) && o != prev) { nxt = o; break; }
                }
                if (nxt < 0) break;
                // Walking the loop and summing the cross products about the centre gives a vector
                // along the plane normal, about twice the enclosed area in length.
                nrm += Vector3.Cross(attach[cur] - ctr, attach[nxt] - ctr);
                prev = cur;
                cur = nxt;
                if (cur == start) break;
            } while (++steps < 512);
        }
        else
        {
            foreach (int a in grp)
                foreach (int o in bdeg[a])
                    if (cset.Contains(o) && a < o) nrm += Vector3.Cross(attach[a] - ctr, attach[o] - ctr);
        }
        if (nrm.sqrMagnitude < 1e-12f && pca)
        {
            var cov = new float[3, 3];
            foreach (int a in grp)
            {
                var d = attach[a] - ctr;
                for (int r = 0; r < 3; r++)
                    for (int c = 0; c < 3; c++)
                        cov[r, c] += d[r] * d[c];
            }
            float tr = cov[0, 0] + cov[1, 1] + cov[2, 2];
            var dir = up;
            for (int it = 0; it < 60; it++)
            {
                // This is power iteration on tr·I − cov, started from up. Its largest eigenvalue
                // belongs to cov's smallest one, so dir turns towards the direction the points
                // spread least.
                var nx = tr * dir - new Vector3(cov[0, 0] * dir.x + cov[0, 1] * dir.y + cov[0, 2] * dir.z, cov[1, 0] * dir.x + cov[1, 1] * dir.y + cov[1, 2] * dir.z, cov[2, 0] * dir.x + cov[2, 1] * dir.y + cov[2, 2] * dir.z);
                if (nx.sqrMagnitude < 1e-20f) break;
                dir = nx.normalized;
            }
            // The 0.001 factor keeps the result non-zero but small. Callers normalise it before
            // use.
            nrm = dir * 0.001f;
        }
        return nrm;
    }

    private static bool TryAdd(HashSet<long> added, int a, int b, int c)
    {
        // Triangles with a repeated corner are refused.
        if (a == b || b == c || a == c) return false;
        int lo = Mathf.Min(a, Mathf.Min(b, c));
        int hi = Mathf.Max(a, Mathf.Max(b, c));
        int mid = a + b + c - lo - hi;
        // The corners are sorted and packed in base 2000003, so any order of the same three points
        // gives one key. Example: (5,2,9) is stored as (2,5,9). The result is false when that
        // triangle is already in the set.
        return added.Add((lo * 2000003L + mid) * 2000003L + hi);
    }

    /// <summary>Adds a bone weight to a per-bone total.</summary>
    private static void AddW(Dictionary<int, float> acc, int bone, float w)
    {
        // Zero or negative weights are skipped, so empty slots never add a bone.
        if (w <= 0) return;
        acc.TryGetValue(bone, out float cur);
        acc[bone] = cur + w;
    }

    /// <summary>
    /// The corners are welded point indices. They become real vertices through first and second
    /// when the bridge is written out.
    /// </summary>
    private struct Tri { public int A, B, C; }
}
