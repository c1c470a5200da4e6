/*
 * Rebuilds a Huldr or Vellfari chest mesh once per source mesh and puts the rebuilt copy on the
 * skinned renderer. Apply filters by mesh name and by the thigh and hips settings, looks the
 * source up in the Done cache, and calls Build only when it is not there; the result, even null,
 * is cached. Build derives a body frame (up, left, forward) and a size scale from the bind poses
 * of named bones. It then rewrites the bone weights under the belt in two steps per vertex: a hips
 * pull first, then the thigh handover. On the Huldr chest it also welds the front band, finds the
 * slit's open edges and shifts both flaps sideways before copying the mesh.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    /// <summary>
    /// The Huldr / Vellfari chest is one mesh whose lower part (the skirt) should bend with the legs while the upper
    /// body keeps following the chest. Below the belt, part of each vertex's weight is handed to the thigh on its own
    /// side (front vertices more than back ones). Just under the belt, part of the thigh weight goes to the hips
    /// instead. On the Huldr chest the front opening of the skirt is also found in the geometry and its two flaps are
    /// moved apart.
    /// </summary>
    internal static class HuldrSkirt
    {
        /// <summary>The rebuilt mesh for each source mesh; a null result is remembered as well.</summary>
        private static readonly Dictionary<Mesh, Mesh> Done = new Dictionary<Mesh, Mesh>();

        /// <summary>The source mesh of each rebuilt mesh; kept across ResetDev.</summary>
        private static readonly Dictionary<Mesh, Mesh> Origin = new Dictionary<Mesh, Mesh>();

        /// <summary>
        /// Linear search by bone name: null slots are skipped, the first match wins, and -1 means
        /// the bone is absent, which makes Build give up.
        /// </summary>
        private static int Find(Transform[] bones, string name)
        {
            for (int b = 0; b < bones.Length; b++)
                if (bones[b] != null && bones[b].name == name)
                    return b;
            return -1;
        }

        /// <summary>How strongly the skirt follows the thighs.</summary>
        internal static float Strength(string meshName)
        {
            // Build multiplies every vertex's thigh handover w01 by this value, so at 0 only the
            // hips step can change weights.
            return Dev.Get(meshName, "thigh", 0f);
        }

        /// <summary>Forgets every rebuilt mesh so the next sync builds them again.</summary>
        internal static void ResetDev()
        {
            // Renderers that already hold a rebuilt mesh keep it; only the lookup is emptied.
            Done.Clear();
        }

        /// <summary>Share of the thigh weight handed to the hips just under the belt.</summary>
        internal static float HipsShare(string meshName)
        {
            // The last argument depends on the chest: 0.6 for Huldr, 0.25 for Vellfari, 0 for any
            // other name.
            return Dev.Get(meshName, "hips",
                meshName.Contains("HuldrChest") ? 0.6f :
                meshName.Contains("VellfariChest") ? 0.25f : 0f);
        }

        /// <summary>Smoothstep on [0, 1].</summary>
        private static float Smooth(float t)
        {
            t = Mathf.Clamp01(t);
            // Cubic ease with zero slope at both ends; e.g. 0.25 gives 0.15625 and 0.5 gives 0.5,
            // and clamping makes inputs outside [0, 1] give 0 or 1.
            return t * t * (3.0f - 2.0f * t);
        }

        /// <summary>Swaps the renderer's Huldr or Vellfari chest mesh for its rebuilt copy.</summary>
        public static void Apply(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null)
                return;
            if (!smr.sharedMesh.name.Contains("HuldrChest") && !smr.sharedMesh.name.Contains("VellfariChest"))
                return;
            // When both values are at most 0.01, neither weight step would change anything, so the
            // mesh is left untouched.
            if (Strength(smr.sharedMesh.name) <= 0.01f && HipsShare(smr.sharedMesh.name) <= 0.01f)
                return;
            try
            {
                Mesh src = smr.sharedMesh;
                // A renderer already showing a rebuilt mesh holds a value of Done; without this
                // check that mesh would be taken as a new source and rebuilt from itself.
                if (Done.ContainsValue(src))
                    return; // this is our mesh already
                Mesh orig;
                if (Origin.TryGetValue(src, out orig))
                    src = orig;
                Mesh built;
                if (!Done.TryGetValue(src, out built))
                {
                    // If Build throws, nothing is stored, so the next call tries again.
                    built = Build(src, smr.bones);
                    Done[src] = built; // null is remembered as well: no point repeating it every sync
                    if (built != null)
                        Origin[built] = src;
                }
                if (built != null)
                    smr.sharedMesh = built;
            }
            catch (Exception e)
            {
                // A failure only logs a warning; the renderer keeps whatever mesh it had.
                Plugin.Log.LogWarning("Huldr skirt: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static Mesh Build(Mesh src, Transform[] bones)
        {
            // Vertices and weights of a non-readable mesh cannot be read, so no copy is made.
            if (!src.isReadable)
                return null;
            Matrix4x4[] bp = src.bindposes;
            int hips = Find(bones, "Hips");
            int neck = Find(bones, "Neck");
            int ll = Find(bones, "LeftUpLeg");
            int rl = Find(bones, "RightUpLeg");
            int lf = Find(bones, "LeftFoot");
            int lt = Find(bones, "LeftToeBase");
            // Bind poses are looked up with the same slot numbers as bones, so their counts must
            // match.
            if (hips < 0 || neck < 0 || ll < 0 || rl < 0 || lf < 0 || lt < 0 || bp.Length != bones.Length)
                return null;
            // The inverse bind pose carries the bone's origin into mesh space, which gives its
            // rest position in the same space as the vertices.
            Vector3 BonePoint(int i) { return bp[i].inverse.MultiplyPoint3x4(Vector3.zero); }
            Vector3 h = BonePoint(hips);
            // The up axis runs from the hips to the neck, and its length also sets the body scale.
            Vector3 axis = BonePoint(neck) - h;
            float scale = axis.magnitude / 0.698f; // body-relative, like the other bone mounts
            axis.Normalize();
            // Left direction: from the right thigh bone to the left one, with its up component
            // removed, so positive side coordinates lie on the left.
            Vector3 side = BonePoint(ll) - BonePoint(rl);
            side -= axis * Vector3.Dot(side, axis);
            side.Normalize();
            // Forward: from the left foot to its toe, made perpendicular to both axis and side, so
            // the three directions form an orthonormal frame.
            Vector3 fwd = BonePoint(lt) - BonePoint(lf);
            fwd -= axis * Vector3.Dot(fwd, axis);
            fwd -= side * Vector3.Dot(fwd, side);
            fwd.Normalize();

            // Every distance below is multiplied by scale, so the same values fit larger or
            // smaller bodies.
            float strength = Strength(src.name);
            float hipsShare = HipsShare(src.name);
            float hspan = Dev.Get(src.name, "hspan", 0.050f) * scale;
            // Belt height above the hips along axis: 0.168 for Huldr and 0.06 for Vellfari.
            // Vertices at or above it are skipped by the weight loop.
            float belt = Dev.Get(src.name, "belt",
                src.name.Contains("VellfariChest") ? 0.06f : 0.168f) * scale;
            // The thigh handover fades in from 0 at the belt to full over this depth.
            float blendLen = 0.20f * scale;

            Vector3[] pos = src.vertices;
            BoneWeight[] bw = src.boneWeights;
            int n = pos.Length;
            // The loops below read one weight per vertex, so a missing or shorter array ends the
            // build.
            if (bw == null || bw.Length != n)
                return null;

            // ---- weights below the belt handed to the thighs ----
            int moved = 0;
            // Scratch map from bone slot to summed weight, shared by both weight steps and cleared
            // before each use.
            Dictionary<int, float> acc = new Dictionary<int, float>();
            void AddTo(int b, float w)
            {
                // Empty BoneWeight slots carry weight 0; skipping them keeps those bones out of
                // the result.
                if (w <= 0.0f)
                    return;
                float cur;
                acc.TryGetValue(b, out cur);
                acc[b] = cur + w;
            }
            for (int i = 0; i < n; i++)
            {
                Vector3 off = pos[i] - h;
                float a = Vector3.Dot(off, axis); // height above the hips, m
                if (a >= belt)
                    continue;
                // how much of this vertex follows the legs: fades in below the belt, stronger towards the front.
                float strength01 = Smooth((belt - a) / blendLen);
                float side_c = Vector3.Dot(off, side) / scale;
                float fwd_c = Vector3.Dot(off, fwd) / scale;
                // Front factor: 0 at 0.02 behind the hips, 1 at 0.04 in front. Example: fwd_c 0.01
                // gives front 0.5, Lerp gives 0.525, and with strength01 0.5 and strength 1 w01
                // is 0.2625.
                float front = Smooth((fwd_c + 0.02f) / 0.06f);
                float w01 = Mathf.Lerp(0.35f, 0.70f, front) * strength01 * strength;
                // just under the belt part of the thigh weight is handed to the hips.
                if (hipsShare > 0.01f)
                {
                    // The pull rises from 0 at the belt to the full hipsShare once the vertex is
                    // hspan below it, and stays full for every lower vertex.
                    float pull = hipsShare * Smooth((belt - a) / hspan);
                    if (pull > 0.01f)
                    {
                        BoneWeight bn = bw[i];
                        acc.Clear();
                        float freed = 0.0f;
                        void Release(int b, float bwt)
                        {
                            if (bwt <= 0.0f)
                                return;
                            // Only the two thigh bones give up weight: they keep (1 - pull) of it,
                            // but never less than min(weight, 0.03). Example: pull 0.6 on 0.5
                            // keeps 0.2 and frees 0.3, while a weight of 0.02 is kept whole.
                            float keep = (b == ll || b == rl) ? Mathf.Max(bwt * (1.0f - pull), Mathf.Min(bwt, 0.03f)) : bwt;
                            freed += bwt - keep;
                            AddTo(b, keep);
                        }
                        Release(bn.boneIndex0, bn.weight0);
                        Release(bn.boneIndex1, bn.weight1);
                        Release(bn.boneIndex2, bn.weight2);
                        Release(bn.boneIndex3, bn.weight3);
                        // All freed weight goes to the hips bone, so the vertex's total is
                        // unchanged; when nothing was freed, the old weight stays as it is.
                        if (freed > 0.001f)
                        {
                            float cur; acc.TryGetValue(hips, out cur);
                            acc[hips] = cur + freed;
                            // NeckFit.Top4 gets the summed map and the old weight, and its result
                            // becomes the vertex weight that the thigh step below reads.
                            bw[i] = NeckFit.Top4(acc, bn);
                            // moved counts steps, so a vertex changed by both steps is counted
                            // twice.
                            moved++;
                        }
                    }
                }
                // Front vertices (front above 0.5) go wholly to the thigh on their side, with
                // positive side_c meaning the left one. Behind, the share blends from right at
                // side_c -0.04 to left at +0.04, and is 0.5 exactly in the middle.
                float thighShare = front > 0.5f ? (side_c >= 0.0f ? 1.0f : 0.0f) : Smooth((side_c + 0.04f) / 0.08f);
                // This test comes after the hips step, so vertices with a tiny thigh handover
                // still get their hips pull.
                if (w01 <= 0.01f)
                    continue;
                // The hips step ran first, so its pull only takes from thigh weight the skin
                // already had, not from the share added here.
                BoneWeight b0 = bw[i];
                acc.Clear();
                // Old weights are scaled by 1 - w01 and w01 is split between the thighs, so a
                // total of 1 stays 1; e.g. w01 0.3 keeps 0.7 spread as before and adds 0.3 to the
                // thighs.
                float keepShare = 1.0f - w01;
                AddTo(b0.boneIndex0, b0.weight0 * keepShare);
                AddTo(b0.boneIndex1, b0.weight1 * keepShare);
                AddTo(b0.boneIndex2, b0.weight2 * keepShare);
                AddTo(b0.boneIndex3, b0.weight3 * keepShare);
                AddTo(ll, w01 * thighShare);
                AddTo(rl, w01 * (1.0f - thighShare));
                bw[i] = NeckFit.Top4(acc, b0);
                moved++;
            }

            // The front opening of the Huldr skirt: vertices in the front band below the belt are welded by position,
            // the open edges that run along the body axis near the front middle form the fringe of the slit, and the
            // connected pieces below its top are pushed sideways, each to the side it lies on, strongest at the hem.
            int parted = 0;
            // The opening step has its own try, so a failure there still keeps the weight changes.
            try
            {
                // Unlike the other settings, this one is looked up without the mesh name.
                float slitAmount = Dev.Get("huldr.slit", 0.028f) * scale;
                if (src.name.Contains("HuldrChest") && slitAmount > 0.0f)
                {
                    // Positions are rounded to a grid of 5e-4*scale, so copies of one point share
                    // an id and the edges between them are not taken for open ones.
                    float inv = 1.0f / (5e-4f * scale);
                    var key2i = new Dictionary<Vector3Int, int>();
                    var map = new int[n];
                    var pts = new List<Vector3>();
                    for (int i = 0; i < n; i++)
                    {
                        map[i] = -1;
                        Vector3 off = pos[i] - h; float a = Vector3.Dot(off, axis);
                        // Only the front band is welded: at least 0.05*scale forward, within
                        // 0.20*scale sideways, and from 0.30*scale below the belt to 0.01*scale
                        // above it. Every other vertex keeps map -1 and is ignored from here on.
                        if (Vector3.Dot(off, fwd) < 0.05f * scale || Mathf.Abs(Vector3.Dot(off, side)) > 0.20f * scale ||
                            a > belt + 0.01f * scale || a < belt - 0.30f * scale)
                            continue;
                        Vector3Int key2 = new Vector3Int(Mathf.RoundToInt(pos[i].x * inv), Mathf.RoundToInt(pos[i].y * inv), Mathf.RoundToInt(pos[i].z * inv));
                        int id;
                        if (!key2i.TryGetValue(key2, out id))
                        {
                            // The first vertex met at a key gives the welded point its position.
                            id = pts.Count; key2i[key2] = id; pts.Add(pos[i]);
                        }
                        map[i] = id;
                    }
                    int cnt = pts.Count;
                    var edges = new Dictionary<long, int>();
                    var seenTri = new HashSet<long>();
                    var adj = new List<int>[cnt];
                    for (int m = 0; m < src.subMeshCount; m++)
                    {
                        int[] ix = src.GetTriangles(m);
                        for (int t = 0; t + 2 < ix.Length; t += 3)
                        {
                            int a0 = map[ix[t]], b0 = map[ix[t + 1]], c0 = map[ix[t + 2]];
                            // Triangles that touch unwelded vertices or that welding collapsed are
                            // skipped.
                            if (a0 < 0 || b0 < 0 || c0 < 0 || a0 == b0 || b0 == c0 || a0 == c0)
                                continue;
                            int s1 = Mathf.Min(a0, Mathf.Min(b0, c0)), s3 = Mathf.Max(a0, Mathf.Max(b0, c0));
                            int s2 = a0 + b0 + c0 - s1 - s3;
                            // The sorted ids are folded into one key, so the same triangle met
                            // again in another submesh or winding is counted once.
                            if (!seenTri.Add(((long)s1 * 2000003 + s2) * 2000003 + s3))
                                continue;
                            for (int e = 0; e < 3; e++)
                            {
                                int y = e == 0 ? a0 : (e == 1 ? b0 : c0), zv = e == 0 ? b0 : (e == 1 ? c0 : a0);
                                // The smaller id goes in the high 32 bits, so both directions of
                                // an edge share one entry.
                                long ex = y < zv ? ((long)y << 32) | (uint)zv : ((long)zv << 32) | (uint)y;
                                int c;
                                edges.TryGetValue(ex, out c);
                                edges[ex] = c + 1;
                                // Neighbours are linked only the first time an edge is seen, so
                                // adjacency lists hold no duplicates.
                                if (c != 0) continue;
                                if (adj[y] == null) adj[y] = new List<int>();
                                if (adj[zv] == null) adj[zv] = new List<int>();
                                adj[y].Add(zv);
                                adj[zv].Add(y);
                            }
                        }
                    }
                    // the fringe of the front slit: open edges along the body axis, near the front middle, below the belt.
                    var fringe = new HashSet<int>();
                    var fringeSide = new List<float>();
                    float hmax = float.MinValue, hmin = float.MaxValue;
                    foreach (KeyValuePair<long, int> kv in edges)
                    {
                        // A count of 1 means only one triangle uses the edge, which makes it an
                        // open border.
                        if (kv.Value != 1)
                            continue;
                        int y = (int)(kv.Key >> 32), zv = (int)(kv.Key & 0xffffffffL);
                        Vector3 dd = pts[zv] - pts[y];
                        float dist = dd.magnitude;
                        // Only edges running at least 0.55 along axis, within about 57 degrees of
                        // it, are kept.
                        if (dist < 1e-7f || Mathf.Abs(Vector3.Dot(dd, axis)) < 0.55f * dist)
                            continue; // not running along the slit
                        bool ok = true;
                        for (int t = 0; t < 2; t++)
                        {
                            Vector3 pp = pts[t == 0 ? y : zv] - h;
                            // Both ends must be within 0.15*scale of the middle sideways, at least
                            // 0.09*scale forward, and 0.005*scale below the belt; otherwise the
                            // edge is not part of the fringe.
                            if (Mathf.Abs(Vector3.Dot(pp, side)) > 0.15f * scale || Vector3.Dot(pp, fwd) < 0.09f * scale ||
                                Vector3.Dot(pp, axis) > belt - 0.005f * scale)
                                ok = false;
                        }
                        if (!ok)
                            continue;
                        for (int t = 0; t < 2; t++)
                        {
                            int v = t == 0 ? y : zv;
                            // Each fringe vertex is recorded once: its side coordinate for the
                            // median and its height for the slit's top and bottom.
                            if (!fringe.Add(v))
                                continue;
                            Vector3 off = pts[v] - h;
                            fringeSide.Add(Vector3.Dot(off, side));
                            float fa = Vector3.Dot(off, axis);
                            if (fa > hmax) hmax = fa;
                            if (fa < hmin) hmin = fa;
                        }
                    }
                    // The fringe needs at least 8 vertices spanning more than 0.03*scale in
                    // height; otherwise nothing is moved and only a note is logged.
                    if (fringe.Count >= 8 && hmax - hmin > 0.03f * scale)
                    {
                        fringeSide.Sort();
                        // The upper median of the fringe's side coordinates is taken as the slit's
                        // sideways centre; e.g. for 9 values it is the fifth.
                        float mid = fringeSide[fringeSide.Count / 2];
                        {
                            // Vertices at or above this cut are left out of the fill, so the
                            // closed skirt above the opening cannot join the two flaps into one
                            // piece.
                            float cutAxis = hmax - 0.012f * scale;
                            // connected pieces below the top of the slit; each one is pushed to the side it lies on.
                            var comp = new int[cnt];
                            for (int i = 0; i < cnt; i++)
                                comp[i] = -1;
                            var compSign = new List<float>();
                            var stk = new Stack<int>();
                            for (int s = 0; s < cnt; s++)
                            {
                                // Each unvisited welded vertex below the cut that has triangles
                                // starts a new piece.
                                if (comp[s] >= 0 || adj[s] == null || Vector3.Dot(pts[s] - h, axis) >= cutAxis)
                                    continue;
                                int id2 = compSign.Count;
                                float sum = 0.0f, frSum = 0.0f; int sz = 0, frN = 0;
                                comp[s] = id2;
                                stk.Push(s);
                                while (stk.Count > 0)
                                {
                                    int x = stk.Pop();
                                    // Offset from the slit centre; its sign tells which side of
                                    // the opening the vertex lies on.
                                    float xv = Vector3.Dot(pts[x] - h, side) - mid;
                                    sum += xv;
                                    sz++;
                                    if (fringe.Contains(x))
                                    {
                                        frSum += xv;
                                        frN++;
                                    }
                                    foreach (int y in adj[x])
                                        if (comp[y] < 0 && Vector3.Dot(pts[y] - h, axis) < cutAxis)
                                        {
                                            comp[y] = id2;
                                            stk.Push(y);
                                        }
                                }
                                // With at least 3 fringe vertices, their mean offset decides the
                                // piece's side; otherwise the mean of all its vertices does. A
                                // mean of exactly 0 gives +1.
                                float signAvg = frN >= 3 ? frSum / frN : sum / Mathf.Max(1, sz);
                                compSign.Add(signAvg >= 0.0f ? 1.0f : -1.0f);
                            }
                            // Parting starts 65% of the way up the slit from its bottom and fades
                            // out 0.10*scale to either side of the centre.
                            float openAxis = hmin + 0.65f * (hmax - hmin); float halfWarp = 0.10f * scale;
                            var disp = new Vector3[cnt];
                            for (int v = 0; v < cnt; v++)
                            {
                                if (comp[v] < 0)
                                    continue;
                                Vector3 off = pts[v] - h;
                                float x = Vector3.Dot(off, axis);
                                // xw is 0 at and above openAxis and 1 at the slit's bottom hmin;
                                // e.g. halfway between the two gives Smooth(0.5) = 0.5.
                                float xw = Smooth((openAxis - x) / Mathf.Max(1e-5f, openAxis - hmin));
                                // zw is 1 on the slit centre and 0 at 0.10*scale or more to either
                                // side.
                                float zw = 1.0f - Smooth(Mathf.Abs(Vector3.Dot(off, side) - mid) / halfWarp);
                                // Example: a vertex on the centre at the slit's bottom moves
                                // slitAmount (0.028*scale with the value passed to Dev.Get), and
                                // the opposite flap moves the same amount the other way, so the
                                // hem gap is twice that.
                                disp[v] = side * (compSign[comp[v]] * slitAmount * xw * zw);
                            }
                            // Every original vertex sharing a welded id gets the same shift, so
                            // split copies stay together; shifts below the threshold are not
                            // counted.
                            for (int i = 0; i < n; i++)
                                if (map[i] >= 0 && disp[map[i]].sqrMagnitude > 1e-14f)
                                {
                                    pos[i] += disp[map[i]];
                                    parted++;
                                }
                            Plugin.Log.LogInfo("Huldr skirt: " + src.name + ": front opening found (" + fringe.Count + " edge vertices, " + ((hmax - hmin) / scale * 100.0f).ToString("0.0") + " cm high, " + compSign.Count + " part(s)); " + parted + " vertices of the two flaps moved apart, " + (2.0f * slitAmount / scale * 100.0f).ToString("0.0") + " cm at the hem.");
                        }
                    }
                    else
                        Plugin.Log.LogInfo("Huldr skirt: " + src.name + ": front opening not found (" + fringe.Count + " edge vertices).");
                }
            }
            catch (Exception e1)
            {
                Plugin.Log.LogWarning("Huldr skirt: opening: " + e1.GetType().Name + ": " + e1.Message);
            }
            // When neither step changed anything, null is returned and cached by Apply, and the
            // source mesh stays in use.
            if (moved == 0 && parted == 0)
                return null;

            // The copy keeps the source's name, so the name checks and per-mesh settings still
            // match it.
            Mesh mesh = UnityEngine.Object.Instantiate(src);
            mesh.name = src.name;
            mesh.boneWeights = bw;
            // Positions are written only when flaps moved, and bounds are then recomputed because
            // vertices shifted.
            if (parted > 0)
            {
                mesh.vertices = pos;
                mesh.RecalculateBounds();
            }
            Plugin.Log.LogInfo("Huldr skirt: " + src.name + ": " + moved + " vertices below the belt follow their own thigh; the flaps part with the legs (no cloth).");
            return mesh;
        }
    }
}
