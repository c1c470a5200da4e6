/*
 * Gives a worn garment's renderer MagicaCloth cloth. Setup handles a whole cape. SetupScarf and
 * SetupSkirt first use Split to cut the source mesh into Main, a fixed copy, and Part, the hanging
 * triangles. SetupSkirt then repairs Part and Main, and both put Part on a new child
 * SkinnedMeshRenderer while Main replaces the parent's mesh. Core does the cloth build: it chooses
 * vertex attributes, skins positions for the current pose, imports the parameters of the first
 * vanilla cape found, tunes them, adds bone capsules and calls BuildAndRun. Static dictionaries
 * keyed by mesh hold cuts, attributes and failures, so each source mesh is cut and repaired once
 * and a failed mesh is not retried. On failure Core returns false, or adds a MagicaCapeFallback
 * when a started build reports a failure.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using MagicaCloth2;
using Unity.Mathematics;
using UnityEngine;

// Capes, coats, kilts and scarves get MagicaCloth physics with the parameters
// copied from a vanilla cape. The hanging part of a coat or scarf is split into
// a renderer of its own; where the game cloth cannot be built the spring chains
// take over.
namespace ArmorSet
{
    internal static class MagicaCape
    {
        /// <summary>
        /// Radial distance from the neck axis, in the rig units of ScarfCut, beyond which a drape
        /// vertex below the neck ring is cut away. The log prints it times 100.
        /// </summary>
        private const float ScarfCutRadius = 0.15f;
        /// <summary>
        /// Names of the child objects that carry the split-off renderers. The setup methods look
        /// for them with Transform.Find, so a renderer that already has its child is not cut a
        /// second time.
        /// </summary>
        private const string ScarfChild = "ArmorSetScarfClothPart";
        private const string SkirtChild = "ArmorSetSkirtClothPart";

        /// <summary>
        /// Set once by Vanilla and never cleared, so the first matching vanilla cape stays the
        /// parameter source for the session. vanillaName only feeds the log lines.
        /// </summary>
        private static MagicaCloth cachedVanilla;
        private static string vanillaName;

        /// <summary>
        /// Vertex attributes per mesh. Core reads this before computing anything, so the attributes
        /// that Split and the repairs produced for a Part mesh must be stored here under that Part
        /// before Core runs on it.
        /// </summary>
        private static readonly Dictionary<Mesh, VertexAttribute[]> AttrCache = new Dictionary<Mesh, VertexAttribute[]>();
        /// <summary>
        /// Meshes that must not be tried again, with the reason. Every entry point and Core return
        /// false at once for a mesh found here. Entries are added and never removed.
        /// </summary>
        private static readonly Dictionary<Mesh, string> Failed = new Dictionary<Mesh, string>();
        /// <summary>
        /// Part meshes whose one-time mesh fixups and WindFix have run. A Part mesh is shared by
        /// every renderer that wears the same source, so the fixups run once per Part mesh and not
        /// once per wearer.
        /// </summary>
        private static readonly HashSet<Mesh> WindDone = new HashSet<Mesh>();
        /// <summary>
        /// Split result per source mesh. A null entry is kept when cutting threw, so a mesh is cut
        /// at most once however many characters wear it.
        /// </summary>
        private static readonly Dictionary<Mesh, SplitMesh> Splits = new Dictionary<Mesh, SplitMesh>();

        /// <summary>
        /// Main is a full copy of the source that keeps only the triangles outside the cloth. Part
        /// holds the cloth triangles with compacted vertices. Attrs is indexed by Part's vertices
        /// and must stay the same length as Part's vertex list.
        /// </summary>
        private class SplitMesh
        {
            public Mesh Main;
            public Mesh Part;
            public VertexAttribute[] Attrs;
        }

        // The first vanilla cape that carries a mesh cloth component.
        private static MagicaCloth Vanilla()
        {
            // ObjectDB missing returns null without caching, so a later call tries again once the
            // database exists.
            if (cachedVanilla != null) return cachedVanilla;
            if (ObjectDB.instance == null) return null;
            // Names are tried in order, and the first prefab with a MeshCloth-type component wins.
            // The true argument includes inactive children.
            foreach (string name in new[] { "CapeLinen", "CapeDeerHide", "CapeTrollHide", "CapeWolf", "CapeLox", "CapeFeather" })
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
                if (prefab == null) continue;
                foreach (MagicaCloth c in prefab.GetComponentsInChildren<MagicaCloth>(true))
                {
                    if (c == null || c.SerializeData == null || c.SerializeData.clothType != ClothProcess.ClothType.MeshCloth) continue;
                    cachedVanilla = c; vanillaName = name;
                    Plugin.Log.LogInfo("Cape physics: cloth parameters taken from the vanilla " + name + ".");
                    return c;
                }
            }
            return null;
        }

        /// <summary>
        /// Whole-cape path: nothing is cut, and Core builds the cloth on this renderer with cape
        /// attributes.
        /// </summary>
        public static bool Setup(SkinnedMeshRenderer smr, VisEquipment vis)
        {
            return Core(smr, vis, false, false);
        }

        /// <summary>
        /// Returns true when the scarf child already exists or was just made, even if Core then
        /// fails. It returns false when the mesh is marked failed or no usable part comes out of
        /// the cut.
        /// </summary>
        public static bool SetupScarf(SkinnedMeshRenderer smr, VisEquipment vis)
        {
            if (smr == null || smr.sharedMesh == null || vis == null) return false;
            // An existing child means this renderer was handled before, and its sharedMesh already
            // is the Main mesh.
            if (smr.transform.Find(ScarfChild) != null) return true;
            Mesh src = smr.sharedMesh;
            if (Failed.ContainsKey(src)) return false;
            SplitMesh split;
            // ScarfSplitAttributes decides which vertices go to the part. ScarfCut marks drape
            // vertices whose triangles go to neither mesh.
            if (!Splits.TryGetValue(src, out split))
            {
                try
                {
                    split = Split(src, smr.bones, ScarfSplitAttributes(src, smr.bones), "_scarf", ScarfCut(src, smr.bones));
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Scarf physics: could not cut the scarf out of " + src.name + " (" + ex.GetType().Name + ": " + ex.Message + ")");
                    split = null;
                }
                // Stored even when null, so a mesh whose cut threw is not cut again.
                Splits[src] = split;
            }
            // A null split or a part over 65000 vertices marks the source failed, and later calls
            // stop at the Failed check.
            if (split == null || split.Part.vertexCount > 65000)
            {
                Failed[src] = "no scarf part";
                return false;
            }
            // The child shares the parent's layer, bones, root bone, materials, bounds and shadow
            // settings, so it skins on the same skeleton and draws like the parent.
            // updateWhenOffscreen keeps it skinned when it is off screen.
            GameObject child = new GameObject(ScarfChild) { layer = smr.gameObject.layer };
            child.transform.SetParent(smr.transform, false);
            SkinnedMeshRenderer c = child.AddComponent<SkinnedMeshRenderer>();
            c.sharedMesh = split.Part;
            c.sharedMaterials = smr.sharedMaterials;
            c.bones = smr.bones;
            c.rootBone = smr.rootBone;
            c.localBounds = smr.localBounds;
            c.updateWhenOffscreen = true;
            c.shadowCastingMode = smr.shadowCastingMode;
            c.receiveShadows = smr.receiveShadows;
            // Putting Main on the parent removes the scarf triangles there, so they are drawn only
            // by the child.
            smr.sharedMesh = split.Main;
            // Core finds attributes by mesh. Without this entry it would compute scarf attributes
            // for the Part afresh instead of using the cut's own.
            AttrCache[split.Part] = split.Attrs;
            Plugin.Log.LogInfo("Scarf physics: the scarf (" + split.Part.vertexCount + " vertices) is a renderer of its own for the cloth.");
            // The result of Core is not checked here. Core records its own failures in Failed.
            Core(c, vis, false, true);
            return true;
        }

        // Drops duplicated triangles and, of coincident opposite-facing pairs,
        // the one facing in towards the legs.
        private static int BackCull(Mesh part, Transform[] bones)
        {
            Vector3[] v = part.vertices;
            Matrix4x4[] bind = part.bindposes;
            int[] tris = part.triangles;
            // Array.FindIndex yields -1 for a missing bone. The method then returns 0 without
            // touching the mesh, as it also does when the bind poses don't reach a bone.
            int hips = Array.FindIndex(bones, b => b != null && b.name == "Hips");
            int la = Array.FindIndex(bones, b => b != null && b.name == "LeftUpLeg");
            int ra = Array.FindIndex(bones, b => b != null && b.name == "RightUpLeg");
            int spine = Array.FindIndex(bones, b => b != null && b.name == "Spine2");
            if (hips < 0 || la < 0 || ra < 0 || spine < 0 ||
                hips >= bind.Length || la >= bind.Length || ra >= bind.Length || spine >= bind.Length)
                return 0;
            // The inverse bind pose maps a bone's origin back into mesh space, giving the bone's
            // rest position in the mesh.
            Func<int, Vector3> w = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            // hipMid is the midpoint between the upper legs. A triangle centre measured from it,
            // with its up component removed, gives the outward direction from the body's vertical
            // axis.
            Vector3 hipMid = (w(la) + w(ra)) * 0.5f;
            Vector3 up = w(spine) - w(hips);
            Vector3 upN = up.normalized;
            // scale compares the leg spacing with 0.195, so the hash cell follows the rig's size.
            // A spacing of 0.39 gives scale 2 and a cell of 0.002.
            float scale = (w(la) - w(ra)).magnitude / 0.195f;
            float cell = 0.001f * scale;
            // Rounds a point to the cell grid and mixes the three integers into one key, so points
            // in the same cell give the same key.
            Func<Vector3, long> key = x => Mathf.RoundToInt(x.x / cell) * 73856093L ^
                                          Mathf.RoundToInt(x.y / cell) * 19349663L ^
                                          Mathf.RoundToInt(x.z / cell) * 83492791L;
            int triCount = tris.Length / 3;
            long[] keys = new long[triCount];
            Vector3[] normals = new Vector3[triCount];
            float[] sign = new float[triCount];
            Dictionary<long, List<int>> shared = new Dictionary<long, List<int>>();
            for (int t = 0; t < triCount; t++)
            {
                Vector3 A = v[tris[3 * t]], B = v[tris[3 * t + 1]], C = v[tris[3 * t + 2]];
                long ka = key(A), kb = key(B), kc = key(C);
                // A symmetric mix of the three corner keys. The same three positions give the same
                // key in any order or winding, so coincident triangles land in one shared list,
                // including back-to-back copies built on separate vertices.
                keys[t] = ka + kb + kc + (ka ^ kb ^ kc) * 31L;
                Vector3 cr = Vector3.Cross(B - A, C - A);
                float mag = cr.magnitude;
                // Degenerate triangles get a zero normal. Every dot product with them is then 0,
                // so the pair test below never drops them.
                normals[t] = mag > 0f ? cr / mag : Vector3.zero;
                Vector3 rel = (A + B + C) / 3f - hipMid;
                rel -= upN * Vector3.Dot(rel, upN);
                float e = rel.magnitude;
                // sign is positive when the triangle faces away from the body axis and negative
                // when it faces in. It is 0 when the centre lies on the axis.
                sign[t] = e > 0f ? Vector3.Dot(normals[t], rel / e) : 0f;
                List<int> l;
                if (!shared.TryGetValue(keys[t], out l)) shared[keys[t]] = l = new List<int>(2);
                l.Add(t);
            }
            // Triangles that use the same three vertex indices as an earlier one.
            bool[] drop = new bool[triCount];
            int dropped = 0, duplicates = 0;
            // Exact duplicates by index are found first and marked dropped. The pair test later
            // skips any pair in which one triangle is already dropped.
            HashSet<long> seen = new HashSet<long>();
            for (int a = 0; a < triCount; a++)
            {
                int i0 = tris[3 * a], i1 = tris[3 * a + 1], i2 = tris[3 * a + 2];
                int min = Mathf.Min(i0, Mathf.Min(i1, i2)), max = Mathf.Max(i0, Mathf.Max(i1, i2));
                int mid = i0 + i1 + i2 - min - max;
                // The sorted indices are packed into 21-bit fields of one long, so any order of
                // the same index triple gives one key.
                long k = ((long)min << 42) | ((long)mid << 21) | (long)max;
                if (!seen.Add(k))
                {
                    drop[a] = true;
                    dropped++;
                    duplicates++;
                }
            }
            // Buckets the normal dot of the first two triangles of each shared group into five
            // bins for the report. (dot+1)*2.49 maps -1 to bin 0, 0 to bin 2 and 1 to bin 4.
            int[] dotHist = new int[5];
            foreach (List<int> l in shared.Values)
                if (l.Count >= 2)
                    dotHist[Mathf.Clamp((int)((Vector3.Dot(normals[l[0]], normals[l[1]]) + 1f) * 2.49f), 0, 4)]++;
            // Report lines are appended to a local text file. Any IO exception is swallowed, so
            // the culling never depends on the file.
            try
            {
                System.IO.File.AppendAllText(@"C:\PeltaLixArmor\debug\agent\backcull_report.txt",
                    "same-index duplicates " + duplicates + " dot hist " + string.Join(",", dotHist) + "\r\n");
            }
            catch (Exception) { }
            // pairs counts groups of two or more triangles, and opposite counts those whose
            // first two are nearly opposite. Both feed only the report.
            int pairs = 0, opposite = 0;
            foreach (List<int> l in shared.Values)
            {
                if (l.Count < 2) continue;
                pairs++;
                if (Vector3.Dot(normals[l[0]], normals[l[1]]) < -0.9f) opposite++;
            }
            try
            {
                System.IO.File.AppendAllText(@"C:\PeltaLixArmor\debug\agent\backcull_report.txt",
                    part.name + " tris " + triCount + " groups " + shared.Count
                    + " pairs " + pairs + " opposite " + opposite + " cell " + cell + "\r\n");
            }
            catch (Exception) { }
            foreach (List<int> l in shared.Values)
            {
                if (l.Count < 2) continue;
                for (int i = 0; i < l.Count; i++)
                    for (int j = i + 1; j < l.Count; j++)
                    {
                        int a = l[i], b = l[j];
                        if (drop[a] || drop[b]) continue;
                        // The normals must be nearly opposite (dot below -0.9) or nearly equal
                        // (above 0.9). Anything between is taken as two different surfaces that
                        // merely share corners, and both triangles stay.
                        float dot = Vector3.Dot(normals[a], normals[b]);
                        int kill;
                        // Of an opposite pair, the one with the smaller sign, the one facing more
                        // into the body, is dropped, and only if it faces inward at all. Signs 0.8
                        // and -0.7 drop the second; signs 0.8 and 0.1 drop neither.
                        if (dot < -0.9f)
                        {
                            kill = sign[a] < sign[b] ? a : b;
                            if (sign[kill] >= 0f) continue;
                        }
                        else if (dot > 0.9f)
                            kill = tris[3 * a] > tris[3 * b] ? a : b;
                        else
                            continue;
                        // For a same-facing pair, the triangle whose first index is higher was
                        // chosen, so one of two copies always survives.
                        drop[kill] = true;
                        dropped++;
                    }
            }
            // The triangle list is rebuilt only when something was dropped.
            if (dropped > 0)
            {
                List<int> keep = new List<int>(tris.Length);
                for (int t = 0; t < triCount; t++)
                    if (!drop[t]) { keep.Add(tris[3 * t]); keep.Add(tris[3 * t + 1]); keep.Add(tris[3 * t + 2]); }
                // Setting the triangles recalculates the bounds; keep the old ones.
                Bounds keepB = part.bounds;
                part.triangles = keep.ToArray();
                part.bounds = keepB;
            }
            // The count includes the same-index duplicates.
            return dropped;
        }

        // A coat or kilt with a hanging part: the part is split into a mesh of
        // its own, repaired, and gets a cloth of its own.
        public static bool SetupSkirt(SkinnedMeshRenderer smr, VisEquipment vis)
        {
            // A null renderer or mesh gives false without touching any cache.
            if (smr == null || smr.sharedMesh == null) return false;
            Mesh src = smr.sharedMesh;
            // The child check comes before the Failed check. A renderer that was already split
            // still reports true after its mesh is later marked failed.
            if (smr.transform.Find(SkirtChild) != null) return true;
            if (Failed.ContainsKey(src)) return false;
            SplitMesh split;
            // This block runs once per source mesh. Every repair inside it changes the cached Part
            // and Main, which all later wearers share, so each repair is wrapped to log and go on.
            if (!Splits.TryGetValue(src, out split))
            {
                // SkirtAttributes marks free, fixed and excluded vertices. No drop mask or
                // triangle filter is passed, so every triangle ends up in one of the two meshes.
                try { split = Split(src, smr.bones, SkirtAttributes(src, smr.bones), "_skirt", null, null); }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Skirt physics: could not cut the skirt out of " + src.name + " (" + ex.GetType().Name + ": " + ex.Message + ")");
                    split = null;
                }
                try
                {
                    // For NorseBoneLegs when the norse.lining value is 0 or below, triangles of
                    // the Part whose three corners have lining colours per FitWarp.IsLining are
                    // removed from every submesh. Nothing is removed when the colour array doesn't
                    // match the vertex count.
                    if (split != null && src.name.Contains("NorseBoneLegs") && Dev.Get("norse.lining", 0f) <= 0f)
                    {
                        Color[] colors = split.Part.colors;
                        int hidden = 0;
                        if (colors != null && colors.Length == split.Part.vertexCount)
                        {
                            for (int sub = 0; sub < split.Part.subMeshCount; sub++)
                            {
                                int[] tri = split.Part.GetTriangles(sub);
                                List<int> keep = new List<int>(tri.Length);
                                for (int k = 0; k + 2 < tri.Length; k += 3)
                                {
                                    if (FitWarp.IsLining(colors[tri[k]]) && FitWarp.IsLining(colors[tri[k + 1]]) && FitWarp.IsLining(colors[tri[k + 2]]))
                                        hidden++;
                                    else
                                    {
                                        keep.Add(tri[k]);
                                        keep.Add(tri[k + 1]);
                                        keep.Add(tri[k + 2]);
                                    }
                                }
                                split.Part.SetTriangles(keep, sub);
                            }
                        }
                        Plugin.Log.LogInfo("Skirt physics: " + split.Part.name + ": " + hidden + " triangles of plain lining under the kilt not drawn (the fur hide under it shows instead).");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Skirt physics: lining: " + ex.Message);
                }
                try
                {
                    // Stretched triangles in one texture region of the NorseBoneLegs part get new
                    // vertices with new UVs laid inside a small rectangle of the texture. The rest
                    // of the mesh keeps its mapping.
                    if (split != null && src.name.Contains("NorseBoneLegs") && Dev.Get("norse.oldmodel", 0f) > 0f && Dev.Get("norse.panelfur", 1f) > 0f)
                    {
                        Mesh part = split.Part;
                        List<Vector3> verts = new List<Vector3>(part.vertices);
                        int count = verts.Count;
                        Vector3[] nrm = part.normals;
                        Vector4[] tan = part.tangents;
                        Vector2[] uv = part.uv;
                        Color[] col = part.colors;
                        BoneWeight[] bw = part.boneWeights;
                        List<Vector3> nrmList = nrm != null && nrm.Length == count ? new List<Vector3>(nrm) : null;
                        List<Vector4> tanList = tan != null && tan.Length == count ? new List<Vector4>(tan) : null;
                        List<Vector2> uvList = new List<Vector2>(uv);
                        List<Color> colList = col != null && col.Length == count ? new List<Color>(col) : null;
                        List<BoneWeight> bwList = new List<BoneWeight>(bw);
                        List<VertexAttribute> attrList = new List<VertexAttribute>(split.Attrs);
                        int[][] subTris = new int[part.subMeshCount][];
                        List<float> ratios = new List<float>();
                        for (int sub = 0; sub < part.subMeshCount; sub++)
                        {
                            int[] tri = part.GetTriangles(sub);
                            subTris[sub] = tri;
                            for (int k = 0; k + 2 < tri.Length; k += 3)
                            {
                                // The cross product's length is twice the surface area, and the UV
                                // determinant is twice the UV area. The halves cancel, so each
                                // ratio is texture area per surface area.
                                float area = Vector3.Cross(verts[tri[k + 1]] - verts[tri[k]], verts[tri[k + 2]] - verts[tri[k]]).magnitude;
                                Vector2 du = uv[tri[k + 1]] - uv[tri[k]];
                                Vector2 dv = uv[tri[k + 2]] - uv[tri[k]];
                                if (area > 1e-10f)
                                    ratios.Add(Mathf.Abs(du.x * dv.y - du.y * dv.x) / area);
                            }
                        }
                        // The median ratio is the mesh's typical texture density. Its square root
                        // turns that area ratio into a length ratio: a median of 0.04 gives
                        // uvScale 0.2, so an edge 0.1 long spans 0.02 in UV.
                        ratios.Sort();
                        float median = ratios.Count > 0 ? ratios[ratios.Count / 2] : 0f;
                        float uvScale = Mathf.Sqrt(median);
                        // Triangles on the plain panel whose texture is stretched far
                        // beyond the usual texture density.
                        List<int> stretchedTri = new List<int>();
                        List<int> stretchedSub = new List<int>();
                        // The loop runs only when a median exists. A triangle counts as stretched
                        // when its UV centre lies in the given band and its density falls below a
                        // fraction of the median. With a median of 0.04 and a fraction of 0.2,
                        // that means below 0.008.
                        for (int sub = 0; sub < part.subMeshCount && median > 0f; sub++)
                        {
                            int[] tri = subTris[sub];
                            for (int k = 0; k + 2 < tri.Length; k += 3)
                            {
                                float area = Vector3.Cross(verts[tri[k + 1]] - verts[tri[k]], verts[tri[k + 2]] - verts[tri[k]]).magnitude;
                                if (area < 1e-10f) continue;
                                Vector2 du = uv[tri[k + 1]] - uv[tri[k]];
                                Vector2 dv = uv[tri[k + 2]] - uv[tri[k]];
                                Vector2 centre = (uv[tri[k]] + uv[tri[k + 1]] + uv[tri[k + 2]]) / 3f;
                                if (centre.x < 0.86f || centre.y < 0.42f || centre.y > 0.58f) continue;
                                if (Mathf.Abs(du.x * dv.y - du.y * dv.x) / area < Dev.Get("norse.panelratio", 0.2f) * median)
                                {
                                    stretchedTri.Add(k);
                                    stretchedSub.Add(sub);
                                }
                            }
                        }
                        // Union-find over the stretched triangles. root walks up to the top and
                        // halves the path on the way, so later lookups are shorter.
                        int[] parent = new int[stretchedTri.Count];
                        for (int p = 0; p < parent.Length; p++) parent[p] = p;
                        Func<int, int> root = x =>
                        {
                            for (; parent[x] != x; x = parent[x]) parent[x] = parent[parent[x]];
                            return x;
                        };
                        Dictionary<Vector3Int, int> firstAt = new Dictionary<Vector3Int, int>();
                        // Corners are rounded to cells 0.15% of the Part's bounds diagonal; a
                        // diagonal of 2 gives cells of 0.003. Two stretched triangles with a
                        // corner in the same cell join one patch, so a patch is a touching group
                        // of stretched triangles.
                        float inv = 1f / Mathf.Max(1e-06f, 0.0015f * part.bounds.size.magnitude);
                        for (int p = 0; p < stretchedTri.Count; p++)
                        {
                            for (int corner = 0; corner < 3; corner++)
                            {
                                Vector3 pos = verts[subTris[stretchedSub[p]][stretchedTri[p] + corner]];
                                Vector3Int cellKey = new Vector3Int(Mathf.RoundToInt(pos.x * inv), Mathf.RoundToInt(pos.y * inv), Mathf.RoundToInt(pos.z * inv));
                                int other;
                                if (firstAt.TryGetValue(cellKey, out other))
                                {
                                    int ra = root(p);
                                    int rb = root(other);
                                    if (ra != rb) parent[ra] = rb;
                                }
                                else
                                    firstAt[cellKey] = p;
                            }
                        }
                        // patches groups the stretched-triangle slots by their union-find root.
                        Dictionary<int, List<int>> patches = new Dictionary<int, List<int>>();
                        for (int p = 0; p < stretchedTri.Count; p++)
                        {
                            int r = root(p);
                            List<int> list;
                            if (!patches.TryGetValue(r, out list)) patches[r] = list = new List<int>();
                            list.Add(p);
                        }
                        int laid = 0, patchCount = 0;
                        Vector2 furCentre = new Vector2(0.9085f, 0.4875f);
                        Vector2 furHalf = new Vector2(0.036f, 0.029f);
                        // For each patch, the normal is the sum of its triangle cross products.
                        // Each is flipped to agree with the running sum, so mixed windings add up
                        // instead of cancelling. The centre is weighted by triangle area.
                        foreach (List<int> patch in patches.Values)
                        {
                            Vector3 normal = Vector3.zero;
                            Vector3 centre = Vector3.zero;
                            float areaSum = 0f;
                            foreach (int p in patch)
                            {
                                int[] tri = subTris[stretchedSub[p]];
                                int k = stretchedTri[p];
                                Vector3 cr = Vector3.Cross(verts[tri[k + 1]] - verts[tri[k]], verts[tri[k + 2]] - verts[tri[k]]);
                                float area = cr.magnitude;
                                if (Vector3.Dot(cr, normal) < 0f) cr = -cr;
                                normal += cr;
                                centre += (verts[tri[k]] + verts[tri[k + 1]] + verts[tri[k + 2]]) / 3f * area;
                                areaSum += area;
                            }
                            // Patches with no area or no usable normal are skipped and keep their
                            // stretched UVs.
                            if (areaSum < 1e-10f || normal.sqrMagnitude < 1e-20f) continue;
                            centre /= areaSum;
                            normal.Normalize();
                            // axisU lies in the patch plane. It is built from world up unless the
                            // normal is nearly vertical, and then from right. axisV completes the
                            // frame.
                            Vector3 axisU = Vector3.Cross(normal, Mathf.Abs(normal.y) < 0.9f ? Vector3.up : Vector3.right).normalized;
                            Vector3 axisV = Vector3.Cross(normal, axisU);
                            float extentU = 0f, extentV = 0f;
                            foreach (int p in patch)
                            {
                                for (int corner = 0; corner < 3; corner++)
                                {
                                    Vector3 d = verts[subTris[stretchedSub[p]][stretchedTri[p] + corner]] - centre;
                                    extentU = Mathf.Max(extentU, Mathf.Abs(Vector3.Dot(d, axisU)));
                                    extentV = Mathf.Max(extentV, Mathf.Abs(Vector3.Dot(d, axisV)));
                                }
                            }
                            // The scale starts at the typical density and shrinks until the patch
                            // fits the half extents around furCentre. extentU 0.4 with uvScale 0.2
                            // would span 0.08, more than 0.036, so scale becomes 0.036/0.4 = 0.09.
                            float scale = uvScale;
                            if (extentU * scale > furHalf.x) scale = furHalf.x / extentU;
                            if (extentV * scale > furHalf.y) scale = furHalf.y / extentV;
                            // Each corner of each patch triangle gets a fresh vertex that copies
                            // every channel of the old one and takes the projected UV. The
                            // triangle is pointed at the copies, so neighbouring triangles keep
                            // the old vertices and their UVs. Attributes grow in step, so the
                            // Attrs indices keep matching the vertices.
                            foreach (int p in patch)
                            {
                                int[] tri = subTris[stretchedSub[p]];
                                int k = stretchedTri[p];
                                for (int corner = 0; corner < 3; corner++)
                                {
                                    int vi = tri[k + corner];
                                    Vector3 d = verts[vi] - centre;
                                    verts.Add(verts[vi]);
                                    if (nrmList != null) nrmList.Add(nrm[vi]);
                                    if (tanList != null) tanList.Add(tan[vi]);
                                    if (colList != null) colList.Add(col[vi]);
                                    bwList.Add(bw[vi]);
                                    attrList.Add(split.Attrs[vi]);
                                    uvList.Add(furCentre + new Vector2(Vector3.Dot(d, axisU), Vector3.Dot(d, axisV)) * scale);
                                    tri[k + corner] = verts.Count - 1;
                                }
                                laid++;
                            }
                            patchCount++;
                        }
                        // The new vertices and triangles are written only below 65000 vertices.
                        // Otherwise the mesh is left as it was and split.Attrs is not replaced, so
                        // the two stay the same length.
                        if (laid > 0 && verts.Count < 65000)
                        {
                            part.SetVertices(verts);
                            if (nrmList != null) part.SetNormals(nrmList);
                            if (tanList != null) part.SetTangents(tanList);
                            part.SetUVs(0, uvList);
                            if (colList != null) part.SetColors(colList);
                            part.boneWeights = bwList.ToArray();
                            for (int sub = 0; sub < part.subMeshCount; sub++)
                                part.SetTriangles(subTris[sub], sub);
                            split.Attrs = attrList.ToArray();
                        }
                        Plugin.Log.LogInfo("Skirt physics: " + part.name + ": " + laid + " stretched plain triangles of the kilt in " + patchCount + " patch(es) laid onto the fur pattern.");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Skirt physics: under-panel: " + ex.GetType().Name + ": " + ex.Message);
                }
                try
                {
                    // SealSeam can turn free Part vertices Fixed in split.Attrs itself. Core later
                    // reads that same array through AttrCache, so the held edge stays held in the
                    // cloth.
                    if (split != null && Dev.Get("skirt.seal", 1f) > 0f)
                        SealSeam(split.Main, split.Part, split.Attrs, smr.bones);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Skirt physics: seam not sealed (" + ex.GetType().Name + ": " + ex.Message + ")");
                }
                try
                {
                    // SeamBand adds vertices and triangles to Main only. It returns at once unless
                    // its height value is positive.
                    if (split != null)
                        SeamBand(split.Main, split.Part, smr.bones, src.name);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Skirt physics: seam band (" + ex.GetType().Name + ": " + ex.Message + ")");
                }
                try
                {
                    // Vertex alpha below 0.999 is raised to 1 on both meshes. The colour array is
                    // read as a copy, so it is written back.
                    if (split != null && Dev.Get("skirt.alpha1", 1f) > 0f)
                    {
                        int raised = 0;
                        foreach (Mesh m in new[] { split.Part, split.Main })
                        {
                            Color[] col = m.colors;
                            if (col != null && col.Length == m.vertexCount)
                            {
                                for (int i = 0; i < col.Length; i++)
                                {
                                    if (col[i].a < 0.999f)
                                    {
                                        col[i].a = 1f;
                                        raised++;
                                    }
                                }
                                m.colors = col;
                            }
                        }
                        Plugin.Log.LogInfo("Skirt physics: " + src.name + ": " + raised + " vertex colours had less than full alpha (set to full).");
                        try
                        {
                            System.IO.File.AppendAllText(@"C:\PeltaLixArmor\debug\agent\alpha_report.txt", src.name + " " + raised + "\r\n");
                        }
                        catch (Exception) { }
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Skirt physics: alpha: " + ex.Message);
                }
                try
                {
                    if (split != null && !src.name.Contains("NorseBoneLegs") && Dev.Get("skirt.cap", 1f) > 0f)
                    {
                        int capped = 0;
                        // Up to four passes. Each pass rebuilds the open-edge set from the current
                        // triangles, and the loop stops once a pass caps nothing. NorseBoneLegs is
                        // left out.
                        for (int pass = 0; pass < 4; pass++)
                        {
                            int n = CapHoles(split.Part, smr.bones);
                            capped += n;
                            if (n == 0) break;
                        }
                        if (capped > 0)
                            Plugin.Log.LogInfo("Skirt physics: " + split.Part.name + ": " + capped + " small holes in the cloth capped.");
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Skirt physics: holes not capped (" + ex.GetType().Name + ": " + ex.Message + ")"); }
                try
                {
                    if (split != null && Dev.Get("skirt.islands", 1f) > 0f)
                    {
                        // Drops small islands of Main that lie on the cloth; the island size limit
                        // comes from skirt.islandmax. For GlodvardChest with glod.fillpaint
                        // positive, islands between 9 triangles and that limit are repainted at
                        // the given UV point instead.
                        int islands = DropIslands(split.Main, split.Part, (int)Dev.Get("skirt.islandmax", 64f),
                            src.name.Contains("GlodvardChest") && Dev.Get("glod.fillpaint", 0f) > 0f, new Vector2(0.6772f, 0.538f));
                        try
                        {
                            System.IO.File.AppendAllText(@"C:\PeltaLixArmor\debug\agent\alpha_report.txt", src.name + " islands " + islands + "\r\n");
                        }
                        catch (Exception) { }
                        if (islands > 0)
                            Plugin.Log.LogInfo("Skirt physics: " + src.name + ": " + islands + " stray triangle(s) of the fixed coat on the cloth not drawn.");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Skirt physics: islands (" + ex.GetType().Name + ": " + ex.Message + ")");
                }
                try
                {
                    // For VellfariChest with vell.backcull positive, duplicate and inside-facing
                    // coincident triangles are removed from the Part.
                    if (split != null && src.name.Contains("VellfariChest") && Dev.Get("vell.backcull", 0f) > 0f)
                    {
                        int culled = BackCull(split.Part, smr.bones);
                        Plugin.Log.LogInfo("Skirt physics: " + src.name + ": " + culled + " inside-facing triangles of the hanging shirt not drawn.");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Shirt back faces: " + ex.GetType().Name + ": " + ex.Message);
                }
                try
                {
                    // Passed by reference, so DarkLining may put a new attribute array in
                    // split.Attrs.
                    if (split != null)
                        LapFlap.DarkLining(split.Part, smr.bones, src.name, ref split.Attrs);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Shirt lining: " + ex.GetType().Name + ": " + ex.Message);
                }
                // The repaired split replaces the entry stored earlier, which matters only when
                // cutting threw and split is null.
                Splits[src] = split;
            }
            // Null means cutting threw or there were no attributes or cloth triangles. The mesh is
            // marked failed so later calls stop at once.
            if (split == null)
            {
                Failed[src] = "no skirt part";
                return false;
            }
            // From here on the steps run on every call, also for cached splits, and each one is
            // wrapped so a failure only logs.
            try
            {
                // LegFit.Loosen is told which Part vertices move, taken from the attribute array.
                bool[] free = new bool[split.Attrs.Length];
                for (int i = 0; i < free.Length; i++) free[i] = split.Attrs[i].IsMove();
                LegFit.Loosen(split.Part, smr.bones, smr.transform.localToWorldMatrix, src.name, free);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Leg fit: skirt not loosened (" + ex.Message + ")");
            }
            try
            {
                CrouchShape.PartRest(split.Part);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Kilt rest: " + ex.Message);
            }
            try
            {
                CrouchShape.PartWeights(split.Part, smr.bones);
                CrouchShape.PartWeights(split.Main, smr.bones);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Coat weights: " + ex.Message);
            }
            try
            {
                CrouchShape.ThighRide(split.Part, smr.bones);
                CrouchShape.ThighRide(split.Main, smr.bones);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Coat ride: " + ex.Message);
            }
            try
            {
                LapFlap.Weights(split.Part, smr.bones, src.name);
                LapFlap.Weights(split.Main, smr.bones, src.name);
                LapFlap.Attach(smr, split.Part);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Lap flap: " + ex.GetType().Name + ": " + ex.Message);
            }
            // These mesh fixups check WindDone, which is set only further down, so they run once
            // per Part mesh. The first wearer's call changes the shared meshes for all.
            if (!WindDone.Contains(split.Part) && src.name.Contains("VellfariChest"))
            {
                try
                {
                    LapFlap.DropCollarDisc(split.Main, smr.bones);
                    LapFlap.DropCollarDisc(split.Part, smr.bones);
                    LapFlap.CollarTeeth(split.Main, smr.bones);
                    LapFlap.CollarTeeth(split.Part, smr.bones);
                    LapFlap.CollarWeb(split.Main, smr.bones);
                    LapFlap.CollarWeb(split.Part, smr.bones);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Collar disc: " + ex.Message);
                }
            }
            if (!WindDone.Contains(split.Part) && src.name.Contains("HuldrChest"))
            {
                try
                {
                    LapFlap.UvSpanFix(split.Main);
                    LapFlap.UvSpanFix(split.Part);
                    LapFlap.NeckFold(split.Main, smr.bones);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("UV span fix: " + ex.Message);
                }
            }
            if (!WindDone.Contains(split.Part) && src.name.Contains("GlodvardChest"))
            {
                try
                {
                    ReNormal.Apply(split.Main, smr.bones);
                    ReNormal.Apply(split.Part, smr.bones);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Normals (split coat): " + ex.Message);
                }
            }
            // WindDone is set before WindFix runs, so a WindFix that throws is not retried on the
            // next wearer.
            if (!WindDone.Contains(split.Part))
            {
                WindDone.Add(split.Part);
                WindFix.Apply(split.Part, split.Part.name);
                WindFix.Apply(split.Main, split.Main.name);
            }
            // With a positive renorm value for this mesh, normals and tangents are recalculated on
            // every call, and failures are ignored.
            if (Dev.Get(src.name, "renorm", 0f) > 0f)
            {
                try
                {
                    split.Part.RecalculateNormals();
                    split.Part.RecalculateTangents();
                    Plugin.Log.LogInfo("Skirt physics: " + split.Part.name + ": normals recalculated (trial).");
                }
                catch (Exception) { }
            }
            // The child renderer carries the Part. TexOverride.Apply runs after the parent's
            // materials are copied, so it starts from them.
            GameObject child = new GameObject(SkirtChild) { layer = smr.gameObject.layer };
            child.transform.SetParent(smr.transform, false);
            SkinnedMeshRenderer c = child.AddComponent<SkinnedMeshRenderer>();
            c.sharedMesh = split.Part;
            c.sharedMaterials = smr.sharedMaterials;
            TexOverride.Apply(c);
            c.bones = smr.bones;
            c.rootBone = smr.rootBone;
            // NorseBoneLegs without full kilt cloth uses KiltRide with the moving vertices. With
            // full cloth and kilt.hang positive, the kilt's bone weights are rewritten below
            // instead.
            if (src.name.Contains("NorseBoneLegs") && !KiltFull())
            {
                try
                {
                    bool[] free = new bool[split.Attrs.Length];
                    for (int i = 0; i < free.Length; i++) free[i] = split.Attrs[i].IsMove();
                    KiltRide.Apply(c, free);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Kilt ride: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            else if (src.name.Contains("NorseBoneLegs") && Dev.Get("kilt.hang", 1f) > 0f)
            {
                // The kilt hangs from the hips (and the spine share it had) instead of the legs.
                try
                {
                    Mesh kilt = c.sharedMesh;
                    Transform[] kiltBones = c.bones;
                    int hipsIndex = -1;
                    for (int i = 0; i < kiltBones.Length; i++)
                    {
                        if (kiltBones[i] != null && kiltBones[i].name == "Hips")
                        {
                            hipsIndex = i;
                            break;
                        }
                    }
                    if (kilt != null && hipsIndex >= 0)
                    {
                        // The rewrite goes through c.sharedMesh, which is the cached Part, so
                        // every wearer shares the new weights.
                        BoneWeight[] weights = kilt.boneWeights;
                        int moved = 0;
                        for (int vi = 0; vi < weights.Length; vi++)
                        {
                            float spineWeight = 0f;
                            float restWeight = 0f;
                            int spineBone = -1;
                            BoneWeight old = weights[vi];
                            // Shares on bones named Spine* are summed onto the last such bone, and
                            // all other shares go to Hips. Weights LeftUpLeg 0.6, Spine 0.3, Hips
                            // 0.1 give Hips 0.7 and Spine 0.3. moved counts the shares that were
                            // on neither Hips nor a spine bone.
                            int[] index = { old.boneIndex0, old.boneIndex1, old.boneIndex2, old.boneIndex3 };
                            float[] weight = { old.weight0, old.weight1, old.weight2, old.weight3 };
                            for (int s = 0; s < 4; s++)
                            {
                                if (weight[s] <= 0f) continue;
                                string bone = index[s] >= 0 && index[s] < kiltBones.Length && kiltBones[index[s]] != null ? kiltBones[index[s]].name : "";
                                if (bone.StartsWith("Spine"))
                                {
                                    spineWeight += weight[s];
                                    spineBone = index[s];
                                }
                                else
                                {
                                    if (index[s] != hipsIndex) moved++;
                                    restWeight += weight[s];
                                }
                            }
                            // Dividing by the total makes the two shares add up to 1. A vertex
                            // with no positive weight goes wholly to Hips.
                            float total = spineWeight + restWeight;
                            if (total <= 0f)
                            {
                                total = 1f;
                                restWeight = 1f;
                            }
                            BoneWeight hang = default(BoneWeight);
                            hang.boneIndex0 = hipsIndex;
                            hang.weight0 = restWeight / total;
                            if (spineBone >= 0 && spineWeight > 0f)
                            {
                                hang.boneIndex1 = spineBone;
                                hang.weight1 = spineWeight / total;
                            }
                            weights[vi] = hang;
                        }
                        // The rewrite runs again on every call and gives the same weights, because
                        // a vertex already on Hips and one spine bone maps back onto them.
                        kilt.boneWeights = weights;
                        Plugin.Log.LogInfo("Kilt hang: " + kilt.name + ": " + weights.Length + " kilt vertices hang from the hips112 now (" + moved + " shares taken off the legs).");
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Kilt hang: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            else if (src.name.Contains("VellfariChest") && Dev.Get("vell.flaps", 0f) > 0f)
            {
                try
                {
                    ShirtFlaps.Apply(c);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Shirt flaps: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            // Bounds and shadow settings come from the parent after the kilt paths, and Main then
            // replaces the parent's mesh so the cloth triangles are drawn only by the child.
            c.localBounds = smr.localBounds;
            c.updateWhenOffscreen = true;
            c.shadowCastingMode = smr.shadowCastingMode;
            c.receiveShadows = smr.receiveShadows;
            smr.sharedMesh = split.Main;
            // Core reads the attributes by mesh, so the split's array, possibly changed by
            // SealSeam or DarkLining, must be stored under the Part first.
            AttrCache[split.Part] = split.Attrs;
            Plugin.Log.LogInfo("Skirt physics: " + src.name + " has " + src.vertexCount + " vertices; its skirt (" + split.Part.vertexCount + " vertices) is a renderer of its own for the cloth.");
            // Core runs unless the cloth value for this mesh is 0.5 or below. 0 is passed for
            // FellwalkerChest and 1 for others, and a part without cloth keeps plain skinning.
            if (Dev.Get(src.name, "cloth", src.name.Contains("FellwalkerChest") ? 0f : 1f) > 0.5f)
                Core(c, vis, true);
            else
                Plugin.Log.LogInfo("Skirt physics: " + src.name + ": trial without cloth (plain skinning).");
            return true;
        }

        // Small loose islands of the fixed coat that lie on the cloth part are
        // not drawn; optionally the bigger ones are repainted with a flat colour.
        internal static int DropIslands(Mesh main, Mesh part, int maxTris, bool paint = false, Vector2 flat = default(Vector2))
        {
            // Null meshes or meshes without vertices drop nothing.
            if (main == null || part == null) return 0;
            Vector3[] mv = main.vertices;
            Vector3[] pv = part.vertices;
            if (mv.Length == 0 || pv.Length == 0) return 0;
            // All distances follow Main's bounds diagonal. With a diagonal of 2, tol is 0.008,
            // vertices weld in cells of 0.0004, and the search grid has cells of 0.008.
            float size = main.bounds.size.magnitude;
            if (size < 1e-09f) return 0;
            float tol = 0.004f * size;
            float weldInv = 1f / (0.0002f * size);
            float cellInv = 1f / tol;
            int[] weld = new int[mv.Length];
            Dictionary<Vector3Int, int> weldIds = new Dictionary<Vector3Int, int>();
            // Rounding to the weld grid makes split copies of one position count as one node, so
            // islands follow geometry and not UV or normal seams.
            for (int i = 0; i < mv.Length; i++)
            {
                Vector3Int key = new Vector3Int(Mathf.RoundToInt(mv[i].x * weldInv), Mathf.RoundToInt(mv[i].y * weldInv), Mathf.RoundToInt(mv[i].z * weldInv));
                int id;
                if (!weldIds.TryGetValue(key, out id))
                {
                    id = weldIds.Count;
                    weldIds[key] = id;
                }
                weld[i] = id;
            }
            // Union-find over welded nodes. Each triangle joins its three corners, so each root
            // ends up naming one connected island of Main.
            int[] parent = new int[weldIds.Count];
            for (int i = 0; i < parent.Length; i++) parent[i] = i;
            Func<int, int> root = x =>
            {
                for (; parent[x] != x; x = parent[x]) parent[x] = parent[parent[x]];
                return x;
            };
            int[][] subTris = new int[main.subMeshCount][];
            for (int sub = 0; sub < subTris.Length; sub++)
            {
                int[] tri = subTris[sub] = main.GetTriangles(sub);
                for (int k = 0; k + 2 < tri.Length; k += 3)
                {
                    int r0 = root(weld[tri[k]]);
                    int r1 = root(weld[tri[k + 1]]);
                    int r2 = root(weld[tri[k + 2]]);
                    if (r1 != r0) parent[r1] = r0;
                    r2 = root(r2);
                    if (r2 != r0) parent[r2] = r0;
                }
            }
            // triCount holds the number of triangles in each island.
            Dictionary<int, int> triCount = new Dictionary<int, int>();
            for (int sub = 0; sub < subTris.Length; sub++)
            {
                int[] tri = subTris[sub];
                for (int k = 0; k + 2 < tri.Length; k += 3)
                {
                    int r = root(weld[tri[k]]);
                    int n;
                    triCount.TryGetValue(r, out n);
                    triCount[r] = n + 1;
                }
            }
            // Part's vertices go into a grid of tol-sized cells, so the two tests below only scan
            // nearby cells.
            Dictionary<Vector3Int, List<Vector3>> grid = new Dictionary<Vector3Int, List<Vector3>>();
            for (int i = 0; i < pv.Length; i++)
            {
                Vector3Int key = new Vector3Int(Mathf.FloorToInt(pv[i].x * cellInv), Mathf.FloorToInt(pv[i].y * cellInv), Mathf.FloorToInt(pv[i].z * cellInv));
                List<Vector3> list;
                if (!grid.TryGetValue(key, out list)) grid[key] = list = new List<Vector3>();
                list.Add(pv[i]);
            }
            // A point is on the cloth when a Part vertex lies within tol, searched in the 27 cells
            // around it.
            Func<Vector3, bool> onCloth = p =>
            {
                int cx = Mathf.FloorToInt(p.x * cellInv);
                int cy = Mathf.FloorToInt(p.y * cellInv);
                int cz = Mathf.FloorToInt(p.z * cellInv);
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            List<Vector3> list;
                            if (!grid.TryGetValue(new Vector3Int(cx + dx, cy + dy, cz + dz), out list)) continue;
                            foreach (Vector3 q in list)
                                if ((q - p).sqrMagnitude <= tol * tol) return true;
                        }
                return false;
            };
            // A point is near the cloth when a Part vertex lies within 3·tol, searched in the 343
            // cells around it.
            Func<Vector3, bool> nearCloth = p =>
            {
                int cx = Mathf.FloorToInt(p.x * cellInv);
                int cy = Mathf.FloorToInt(p.y * cellInv);
                int cz = Mathf.FloorToInt(p.z * cellInv);
                float reach = 9f * tol * tol;
                for (int dx = -3; dx <= 3; dx++)
                    for (int dy = -3; dy <= 3; dy++)
                        for (int dz = -3; dz <= 3; dz++)
                        {
                            List<Vector3> list;
                            if (!grid.TryGetValue(new Vector3Int(cx + dx, cy + dy, cz + dz), out list)) continue;
                            foreach (Vector3 q in list)
                                if ((q - p).sqrMagnitude <= reach) return true;
                        }
                return false;
            };
            // Per island, corners are tested triangle by triangle. Only islands of at most maxTris
            // triangles are tested, and once an island shows a far corner its later triangles are
            // skipped.
            Dictionary<int, bool> farCorner = new Dictionary<int, bool>();
            Dictionary<int, int> cornersOnCloth = new Dictionary<int, int>();
            Dictionary<int, int> corners = new Dictionary<int, int>();
            for (int sub = 0; sub < subTris.Length; sub++)
            {
                int[] tri = subTris[sub];
                for (int k = 0; k + 2 < tri.Length; k += 3)
                {
                    int r = root(weld[tri[k]]);
                    bool seenFar;
                    // A corner neither on nor near the cloth marks the island far and ends that
                    // triangle's test. corners grows by three per tested triangle, so
                    // cornersOnCloth equal to corners means every tested corner lay on the cloth.
                    if (triCount[r] > maxTris || (farCorner.TryGetValue(r, out seenFar) && seenFar)) continue;
                    bool hasFar = false;
                    int hits = 0;
                    for (int corner = 0; corner < 3; corner++)
                    {
                        if (onCloth(mv[tri[k + corner]]))
                            hits++;
                        else if (!nearCloth(mv[tri[k + corner]]))
                        {
                            hasFar = true;
                            break;
                        }
                    }
                    farCorner[r] = hasFar;
                    int h;
                    cornersOnCloth.TryGetValue(r, out h);
                    cornersOnCloth[r] = h + hits;
                    int n;
                    corners.TryGetValue(r, out n);
                    corners[r] = n + 3;
                }
            }
            // Islands over 8 triangles that touch the cloth are listed in a report appended to a
            // local text file. IO errors are swallowed.
            try
            {
                StringBuilder report = new StringBuilder();
                foreach (KeyValuePair<int, int> kv in corners)
                {
                    if (cornersOnCloth[kv.Key] > 0 && triCount[kv.Key] > 8)
                        report.Append("  island " + triCount[kv.Key] + " tris, corners on cloth " + cornersOnCloth[kv.Key] + "/" + kv.Value + (farCorner[kv.Key] ? ", has a far corner" : "") + "\r\n");
                }
                if (report.Length > 0)
                    System.IO.File.AppendAllText(@"C:\PeltaLixArmor\debug\agent\alpha_report.txt",
                        main.name + " (tol " + tol.ToString("0.0000") + ", size " + size.ToString("0.000") + ")\r\n" + report);
            }
            catch (Exception) { }
            // Repainting is opt-in. It changes only UVs, and normals when both meshes have them
            // for every vertex, never triangles.
            if (paint)
            {
                try
                {
                    Vector2[] uv = main.uv;
                    Vector3[] mainNormals = main.normals;
                    Vector3[] partNormals = part.normals;
                    int painted = 0;
                    bool withNormals = mainNormals != null && mainNormals.Length == mv.Length && partNormals != null && partNormals.Length == pv.Length;
                    if (uv != null && uv.Length == mv.Length)
                    {
                        HashSet<int> done = new HashSet<int>();
                        for (int sub = 0; sub < subTris.Length; sub++)
                        {
                            int[] tri = subTris[sub];
                            for (int k = 0; k + 2 < tri.Length; k += 3)
                            {
                                int r = root(weld[tri[k]]);
                                bool hasFar;
                                // Islands between 9 and maxTris triangles with no far corner
                                // qualify. At least half their tested corners must lie on the
                                // cloth.
                                if (triCount[r] <= 8 || triCount[r] > maxTris || !farCorner.TryGetValue(r, out hasFar) || hasFar) continue;
                                if (cornersOnCloth[r] * 2 < corners[r]) continue;
                                for (int corner = 0; corner < 3; corner++)
                                {
                                    int vi = tri[k + corner];
                                    if (!done.Add(vi)) continue;
                                    uv[vi] = flat;
                                    painted++;
                                    if (!withNormals) continue;
                                    int nearest = -1;
                                    float best = float.MaxValue;
                                    // Each painted vertex takes the normal of the nearest Part
                                    // vertex, found by a full linear search over the Part.
                                    for (int pi = 0; pi < pv.Length; pi++)
                                    {
                                        float d = (pv[pi] - mv[vi]).sqrMagnitude;
                                        if (d < best)
                                        {
                                            best = d;
                                            nearest = pi;
                                        }
                                    }
                                    if (nearest >= 0) mainNormals[vi] = partNormals[nearest];
                                }
                            }
                        }
                        if (painted > 0)
                        {
                            main.uv = uv;
                            if (withNormals) main.normals = mainNormals;
                        }
                    }
                    try
                    {
                        System.IO.File.AppendAllText(@"C:\PeltaLixArmor\debug\agent\alpha_report.txt", main.name + " fill triangles repainted: " + painted + " corners\r\n");
                    }
                    catch (Exception) { }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Skirt physics: repaint: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            // An island is dropped only when it has at most 8 triangles, was tested, showed no far
            // corner and had every corner on the cloth. Islands over maxTris were never tested and
            // are kept.
            int dropped = 0;
            for (int sub = 0; sub < subTris.Length; sub++)
            {
                int[] tri = subTris[sub];
                List<int> keep = new List<int>(tri.Length);
                for (int k = 0; k + 2 < tri.Length; k += 3)
                {
                    int r = root(weld[tri[k]]);
                    bool hasFar;
                    if (triCount[r] <= 8 && farCorner.TryGetValue(r, out hasFar) && !hasFar && cornersOnCloth[r] == corners[r])
                        dropped++;
                    else
                    {
                        keep.Add(tri[k]);
                        keep.Add(tri[k + 1]);
                        keep.Add(tri[k + 2]);
                    }
                }
                // Only submeshes that lost triangles are rewritten.
                if (keep.Count != tri.Length) main.SetTriangles(keep, sub);
            }
            return dropped;
        }

        // Small open loops in the mesh are closed with a two-sided fan.
        internal static int CapHoles(Mesh m, Transform[] bones)
        {
            // Returns 0 without change when the bind poses don't cover Hips and Neck.
            Matrix4x4[] bind = m.bindposes;
            int hips = Find(bones, "Hips");
            int neck = Find(bones, "Neck");
            if (hips < 0 || neck < 0 || hips >= bind.Length || neck >= bind.Length) return 0;
            // unit is the neck-to-hips distance over 0.698. A distance of 0.698 gives unit 1, a
            // weld step of 0.0005 and a cap perimeter limit of 0.3 with the value passed.
            float unit = (bind[neck].inverse.MultiplyPoint3x4(Vector3.zero) - bind[hips].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude / 0.698f;
            Vector3[] v = m.vertices;
            int count = v.Length;
            float weldStep = 0.0005f * unit;
            Dictionary<Vector3Int, int> weldIds = new Dictionary<Vector3Int, int>();
            int[] weld = new int[count];
            List<int> rep = new List<int>();
            Vector3[] normals = m.normals;
            bool hasNormals = normals != null && normals.Length == count;
            List<List<int>> members = new List<List<int>>();
            // Each weld cell keeps one representative vertex for positions and all its members, so
            // a cap corner can later pick the member whose normal fits.
            for (int i = 0; i < count; i++)
            {
                Vector3Int key = new Vector3Int(Mathf.RoundToInt(v[i].x / weldStep), Mathf.RoundToInt(v[i].y / weldStep), Mathf.RoundToInt(v[i].z / weldStep));
                int id;
                if (!weldIds.TryGetValue(key, out id))
                {
                    id = rep.Count;
                    weldIds[key] = id;
                    rep.Add(i);
                    members.Add(new List<int>());
                }
                weld[i] = id;
                members[id].Add(i);
            }
            // Triangles collapsed by welding are skipped. seenTris counts each welded triangle
            // once even when copies exist on split vertices. edgeSub keeps the last submesh that
            // used an edge, which is where a cap on that edge goes.
            HashSet<string> seenTris = new HashSet<string>();
            Dictionary<long, int> edgeUse = new Dictionary<long, int>();
            Dictionary<long, int> edgeSub = new Dictionary<long, int>();
            for (int sub = 0; sub < m.subMeshCount; sub++)
            {
                int[] tri = m.GetTriangles(sub);
                for (int k = 0; k + 2 < tri.Length; k += 3)
                {
                    int a = weld[tri[k]];
                    int b = weld[tri[k + 1]];
                    int c = weld[tri[k + 2]];
                    if (a == b || b == c || a == c) continue;
                    int lo = Mathf.Min(a, Mathf.Min(b, c));
                    int hi = Mathf.Max(a, Mathf.Max(b, c));
                    int mid = a + b + c - lo - hi;
                    if (!seenTris.Add(lo + "," + mid + "," + hi)) continue;
                    foreach (long edge in new[] { EdgeKey(a, b), EdgeKey(b, c), EdgeKey(a, c) })
                    {
                        int n;
                        edgeUse.TryGetValue(edge, out n);
                        edgeUse[edge] = n + 1;
                        edgeSub[edge] = sub;
                    }
                }
            }
            // Border edges are those used by exactly one welded triangle, stored as adjacency
            // lists of welded nodes.
            Dictionary<int, List<int>> border = new Dictionary<int, List<int>>();
            foreach (KeyValuePair<long, int> kv in edgeUse)
            {
                if (kv.Value != 1) continue;
                int a = (int)(kv.Key >> 32);
                int b = (int)(kv.Key & 0xFFFFFFFFL);
                List<int> la;
                if (!border.TryGetValue(a, out la)) border[a] = la = new List<int>();
                la.Add(b);
                List<int> lb;
                if (!border.TryGetValue(b, out lb)) border[b] = lb = new List<int>();
                lb.Add(a);
            }
            List<int>[] added = new List<int>[m.subMeshCount];
            for (int sub = 0; sub < added.Length; sub++) added[sub] = new List<int>();
            int capped = 0;
            int maxCorners = (int)Dev.Get("skirt.capverts", 48f);
            float maxRound = Dev.Get("skirt.capround", 0.3f) * unit;
            StringBuilder open = new StringBuilder();
            int openCount = 0;
            HashSet<long> walked = new HashSet<long>();
            // From each border edge not yet walked, border edges are followed, never straight back
            // and never over a walked edge, for at most 400 steps.
            foreach (int start in border.Keys)
            {
                foreach (int first in border[start])
                {
                    if (walked.Contains(EdgeKey(start, first))) continue;
                    List<int> path = new List<int> { start };
                    Dictionary<int, int> at = new Dictionary<int, int> { { start, 0 } };
                    walked.Add(EdgeKey(start, first));
                    int prev = start;
                    int cur = first;
                    int steps = 0;
                    List<int> loop = null;
                    while (steps++ < 400)
                    {
                        int where;
                        // Reaching a node already on the path closes a loop made of the path from
                        // that node on. A dead end ends the walk with no loop.
                        if (at.TryGetValue(cur, out where))
                        {
                            loop = path.GetRange(where, path.Count - where);
                            break;
                        }
                        at[cur] = path.Count;
                        path.Add(cur);
                        int next = -1;
                        foreach (int nb in border[cur])
                        {
                            if (nb != prev && !walked.Contains(EdgeKey(cur, nb)))
                            {
                                next = nb;
                                break;
                            }
                        }
                        if (next < 0) break;
                        walked.Add(EdgeKey(cur, next));
                        prev = cur;
                        cur = next;
                    }
                    // The lead-in to a loop stays walkable for other loops.
                    if (loop != null)
                    {
                        // A closed loop keeps its own edges marked, so it is not traced again from
                        // another start. A walk that found no loop frees all its edges.
                        for (int i = 0, n = path.Count - loop.Count; i < n; i++)
                            walked.Remove(EdgeKey(path[i], path[i + 1]));
                    }
                    else
                    {
                        for (int i = 0; i + 1 < path.Count; i++)
                            walked.Remove(EdgeKey(path[i], path[i + 1]));
                    }
                    // round is the loop's perimeter through the representative positions.
                    if (loop == null || loop.Count < 3) continue;
                    float round = 0f;
                    for (int i = 0; i < loop.Count; i++)
                        round += (v[rep[loop[(i + 1) % loop.Count]]] - v[rep[loop[i]]]).magnitude;
                    // Loops with more than maxCorners nodes or a perimeter over maxRound stay
                    // open. Up to 12 are listed in the log with their perimeter divided by unit
                    // and scaled by 100.
                    if (loop.Count > maxCorners || round > maxRound)
                    {
                        if (openCount++ < 12)
                            open.Append(" " + loop.Count + "/" + (round / unit * 100f).ToString("0") + "cm");
                        continue;
                    }
                    int subIndex;
                    // The cap goes into the submesh of the loop's first edge, or submesh 0 if that
                    // edge is not recorded.
                    int target = edgeSub.TryGetValue(EdgeKey(loop[0], loop[1]), out subIndex) ? subIndex : 0;
                    Vector3 centre = Vector3.zero;
                    foreach (int id in loop) centre += v[rep[id]];
                    centre /= loop.Count;
                    // Summing the corner cross products around the centre gives a normal that
                    // follows the loop's winding.
                    Vector3 loopNormal = Vector3.zero;
                    for (int i = 0; i < loop.Count; i++)
                        loopNormal += Vector3.Cross(v[rep[loop[i]]] - centre, v[rep[loop[(i + 1) % loop.Count]]] - centre);
                    // Of the welded copies, the one whose normal faces the cap side.
                    Func<int, float, int> pick = (id, side) =>
                    {
                        int best = rep[id];
                        if (!hasNormals) return best;
                        float bestDot = -2f;
                        foreach (int vi in members[id])
                        {
                            float d = side * Vector3.Dot(normals[vi], loopNormal);
                            if (d > bestDot)
                            {
                                bestDot = d;
                                best = vi;
                            }
                        }
                        return best;
                    };
                    // A fan from loop[0]: each fan triangle is added once with the copies whose
                    // normals point along loopNormal and once reversed with those pointing against
                    // it, so the cap shows from both sides. A loop of n nodes adds 2(n−2)
                    // triangles, 6 for a 5-node loop.
                    for (int i = 1; i + 1 < loop.Count; i++)
                    {
                        added[target].Add(pick(loop[0], 1f));
                        added[target].Add(pick(loop[i], 1f));
                        added[target].Add(pick(loop[i + 1], 1f));
                        added[target].Add(pick(loop[0], -1f));
                        added[target].Add(pick(loop[i + 1], -1f));
                        added[target].Add(pick(loop[i], -1f));
                    }
                    capped++;
                }
            }
            if (openCount > 0)
                Plugin.Log.LogInfo("Skirt physics: " + m.name + ": " + openCount + " open loops left (corners/round):" + open);
            // The caps are appended to the existing triangles of each submesh that got any.
            if (capped == 0) return 0;
            for (int sub = 0; sub < m.subMeshCount; sub++)
            {
                if (added[sub].Count == 0) continue;
                List<int> tris = new List<int>(m.GetTriangles(sub));
                tris.AddRange(added[sub]);
                m.SetTriangles(tris, sub);
            }
            return capped;
        }

        /// <summary>
        /// Order-independent key with the smaller index in the high 32 bits and the larger in the
        /// low 32. CapHoles splits keys back into the two nodes this way.
        /// </summary>
        private static long EdgeKey(int a, int b)
        {
            if (a >= b) return (long)b << 32 | (uint)a;
            return (long)a << 32 | (uint)b;
        }

        /// <summary>
        /// True unless the kilt.fullcloth value is 0 or below. The value passed in is 0 when
        /// norse.oldmodel is positive and 1 otherwise.
        /// </summary>
        internal static bool KiltFull()
        {
            return Dev.Get("kilt.fullcloth", Dev.Get("norse.oldmodel", 0f) > 0f ? 0f : 1f) > 0f;
        }

        /// <summary>
        /// Core passes this to Dev.Get under the mesh's restore key and uses the result as the
        /// angle restoration stiffness.
        /// </summary>
        internal static float SkirtRestore(string meshName)
        {
            if (meshName.Contains("NorseBoneLegs")) return Dev.Get("kilt.restore139", 0.1f);
            if (meshName.Contains("HuldrChest")) return 0.35f;
            if (meshName.Contains("GlodvardChest")) return 0.28f;
            return 0.45f;
        }

        // Open edges (used by one face only) of a mesh, with vertices welded by distance.
        private static List<int[]> OpenEdges(Vector3[] v, int[] tris, float weld, out int[] wid)
        {
            // Weld ids are given in first-seen order by rounding each position to a grid of the
            // given step.
            Dictionary<Vector3Int, int> ids = new Dictionary<Vector3Int, int>();
            wid = new int[v.Length];
            int next = 0;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3Int key = new Vector3Int(Mathf.RoundToInt(v[i].x / weld), Mathf.RoundToInt(v[i].y / weld), Mathf.RoundToInt(v[i].z / weld));
                int id;
                if (!ids.TryGetValue(key, out id))
                {
                    id = next++;
                    ids[key] = id;
                }
                wid[i] = id;
            }
            Dictionary<long, HashSet<long>> faces = new Dictionary<long, HashSet<long>>();
            Dictionary<long, int[]> firstEdge = new Dictionary<long, int[]>();
            for (int k = 0; k + 2 < tris.Length; k += 3)
            {
                int a = wid[tris[k]];
                int b = wid[tris[k + 1]];
                int c = wid[tris[k + 2]];
                if (a == b || b == c || a == c) continue;
                int lo = Mathf.Min(a, Mathf.Min(b, c));
                int hi = Mathf.Max(a, Mathf.Max(b, c));
                int mid = a + b + c - lo - hi;
                // A welded triangle's sorted ids make one face number, so copies of a triangle on
                // split vertices count as one face. Triangles collapsed by welding are skipped.
                long face = (lo * 2000003L + mid) * 2000003L + hi;
                for (int r = 0; r < 3; r++)
                {
                    int s = tris[k + r];
                    int t = tris[k + (r + 1) % 3];
                    int u = wid[s];
                    int w = wid[t];
                    // The edge number uses the two sorted weld ids, so both windings and both
                    // vertex copies meet in one entry.
                    long edge = u < w ? u * 4000037L + w : w * 4000037L + u;
                    HashSet<long> set;
                    if (!faces.TryGetValue(edge, out set))
                    {
                        set = new HashSet<long>();
                        faces[edge] = set;
                        // firstEdge keeps the real vertex indices of the first side seen. Those
                        // are what the caller gets back for an open edge.
                        firstEdge[edge] = new[] { s, t };
                    }
                    set.Add(face);
                }
            }
            // An edge is open when exactly one distinct face uses it.
            List<int[]> open = new List<int[]>();
            foreach (KeyValuePair<long, HashSet<long>> kv in faces)
                if (kv.Value.Count == 1) open.Add(firstEdge[kv.Key]);
            return open;
        }

        // A rigid band of the hanging part's top, copied into the fixed mesh
        // just behind the cloth along the seam.
        private static void SeamBand(Mesh main, Mesh part, Transform[] bones, string name)
        {
            // Band height in rig units. The method returns at once unless it is positive; 0.04 is
            // passed for ThokufariChest and 0 for others.
            float height = Dev.Get(name, "seamband.h", name.Contains("ThokufariChest") ? 0.04f : 0f);
            if (height <= 0f || main == null || part == null) return;
            int hips = Find(bones, "Hips");
            int neck = Find(bones, "Neck");
            Matrix4x4[] bind = part.bindposes;
            // A missing Hips or Neck bind pose leaves Main unchanged.
            if (hips < 0 || neck < 0 || bind == null || bind.Length <= Mathf.Max(hips, neck)) return;
            float unit = (bind[neck].inverse.MultiplyPoint3x4(Vector3.zero) - bind[hips].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude / 0.698f;
            float inset = Dev.Get(name, "seamband.inset", 0.003f) * unit;
            height *= unit;
            Vector3[] mv = main.vertices;
            Vector3[] pv = part.vertices;
            Vector3[] pn = part.normals;
            // Only Main vertices used by a triangle count. Main still holds the source vertices of
            // the cloth part, which are no longer drawn and would otherwise match the whole Part.
            bool[] used = new bool[mv.Length];
            for (int sub = 0; sub < main.subMeshCount; sub++)
                foreach (int idx in main.GetTriangles(sub))
                    used[idx] = true;
            float weld = 0.0006f * unit;
            HashSet<Vector3Int> mainCells = new HashSet<Vector3Int>();
            for (int i = 0; i < mv.Length; i++)
                if (used[i])
                    mainCells.Add(new Vector3Int(Mathf.RoundToInt(mv[i].x / weld), Mathf.RoundToInt(mv[i].y / weld), Mathf.RoundToInt(mv[i].z / weld)));
            // Seam vertices are Part vertices sharing a 0.0006·unit cell with a drawn Main vertex,
            // meaning the places where the two meshes meet.
            List<Vector3> seam = new List<Vector3>();
            for (int i = 0; i < pv.Length; i++)
                if (mainCells.Contains(new Vector3Int(Mathf.RoundToInt(pv[i].x / weld), Mathf.RoundToInt(pv[i].y / weld), Mathf.RoundToInt(pv[i].z / weld))))
                    seam.Add(pv[i]);
            if (seam.Count == 0) return;
            // The grid cells are one band height wide, so any seam point within height of a vertex
            // lies in the 27 cells around it.
            float cell = height;
            Dictionary<Vector3Int, List<Vector3>> grid = new Dictionary<Vector3Int, List<Vector3>>();
            foreach (Vector3 s in seam)
            {
                Vector3Int key = new Vector3Int(Mathf.FloorToInt(s.x / cell), Mathf.FloorToInt(s.y / cell), Mathf.FloorToInt(s.z / cell));
                List<Vector3> list;
                if (!grid.TryGetValue(key, out list)) grid[key] = list = new List<Vector3>();
                list.Add(s);
            }
            // A Part vertex is in the band when some seam vertex lies within height of it.
            bool[] inBand = new bool[pv.Length];
            for (int i = 0; i < pv.Length; i++)
            {
                Vector3Int c = new Vector3Int(Mathf.FloorToInt(pv[i].x / cell), Mathf.FloorToInt(pv[i].y / cell), Mathf.FloorToInt(pv[i].z / cell));
                float reach = height * height;
                for (int dx = -1; dx <= 1 && !inBand[i]; dx++)
                    for (int dy = -1; dy <= 1 && !inBand[i]; dy++)
                        for (int dz = -1; dz <= 1 && !inBand[i]; dz++)
                        {
                            List<Vector3> list;
                            if (!grid.TryGetValue(new Vector3Int(c.x + dx, c.y + dy, c.z + dz), out list)) continue;
                            foreach (Vector3 s in list)
                            {
                                if ((s - pv[i]).sqrMagnitude <= reach)
                                {
                                    inBand[i] = true;
                                    break;
                                }
                            }
                        }
            }
            // Part triangles with all three corners in the band are copied into Main. Their
            // vertices get new indices after Main's existing ones, in first-use order.
            Dictionary<int, int> remap = new Dictionary<int, int>();
            List<int>[] bandTris = new List<int>[part.subMeshCount];
            int baseIndex = mv.Length;
            int bandCount = 0;
            for (int sub = 0; sub < part.subMeshCount; sub++)
            {
                bandTris[sub] = new List<int>();
                int[] tri = part.GetTriangles(sub);
                for (int k = 0; k + 2 < tri.Length; k += 3)
                {
                    if (!inBand[tri[k]] || !inBand[tri[k + 1]] || !inBand[tri[k + 2]]) continue;
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int srcIndex = tri[k + corner];
                        int newIndex;
                        if (!remap.TryGetValue(srcIndex, out newIndex))
                        {
                            newIndex = baseIndex + remap.Count;
                            remap[srcIndex] = newIndex;
                        }
                        bandTris[sub].Add(newIndex);
                    }
                    bandCount++;
                }
            }
            if (bandCount == 0) return;
            // source inverts remap: slot j holds the Part vertex that becomes Main vertex
            // baseIndex+j.
            int[] source = new int[remap.Count];
            foreach (KeyValuePair<int, int> kv in remap) source[kv.Value - baseIndex] = kv.Key;
            List<Vector3> verts = new List<Vector3>(mv);
            List<Vector3> normals = new List<Vector3>(main.normals);
            List<BoneWeight> weights = new List<BoneWeight>(main.boneWeights);
            List<Vector2> uvs = new List<Vector2>();
            main.GetUVs(0, uvs);
            List<Vector2> partUvs = new List<Vector2>();
            part.GetUVs(0, partUvs);
            List<Color> colors = new List<Color>(main.colors);
            Color[] partColors = part.colors;
            List<Vector4> tangents = new List<Vector4>(main.tangents);
            Vector4[] partTangents = part.tangents;
            BoneWeight[] partWeights = part.boneWeights;
            // Normals, UVs, colours and tangents are copied only when both meshes carry them for
            // every vertex.
            bool hasNormals = normals.Count == mv.Length && pn != null && pn.Length == pv.Length;
            bool hasUv = uvs.Count == mv.Length && partUvs.Count == pv.Length;
            bool hasColors = colors.Count == mv.Length && partColors != null && partColors.Length == pv.Length;
            bool hasTangents = tangents.Count == mv.Length && partTangents != null && partTangents.Length == pv.Length;
            // The band needs bone weights on both meshes for every vertex. Without them Main is
            // left unchanged.
            if (weights.Count != mv.Length || partWeights == null || partWeights.Length != pv.Length) return;
            foreach (int s in source)
            {
                Vector3 n = hasNormals ? pn[s] : Vector3.zero;
                // Each copy is pulled back along its normal by inset, behind the cloth surface.
                // Without normals the direction is zero and the copy stays in place.
                verts.Add(pv[s] - n.normalized * inset);
                if (hasNormals) normals.Add(n);
                weights.Add(partWeights[s]);
                if (hasUv) uvs.Add(partUvs[s]);
                if (hasColors) colors.Add(partColors[s]);
                if (hasTangents) tangents.Add(partTangents[s]);
            }
            // Above 65000 vertices, Main switches to 32-bit indices before the new vertices are
            // set.
            if (verts.Count > 65000) main.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            main.SetVertices(verts);
            if (hasNormals) main.SetNormals(normals);
            main.boneWeights = weights.ToArray();
            if (hasUv) main.SetUVs(0, uvs);
            if (hasColors) main.SetColors(colors);
            if (hasTangents) main.SetTangents(tangents);
            // Band triangles go into Main's submesh of the same number. Part submeshes beyond
            // Main's count are not copied.
            int subs = Mathf.Min(main.subMeshCount, part.subMeshCount);
            for (int sub = 0; sub < subs; sub++)
            {
                if (bandTris[sub].Count == 0) continue;
                List<int> tris = new List<int>(main.GetTriangles(sub));
                tris.AddRange(bandTris[sub]);
                main.SetTriangles(tris, sub);
            }
            main.RecalculateBounds();
            Plugin.Log.LogInfo("Skirt physics: " + name + ": a rigid band of " + bandCount + " triangles (" + remap.Count + " vertices) of the hanging coat's top drawn behind the cloth along the seam (" + seam.Count + " seam places).");
        }

        // The hanging part's open edge is laid onto the fixed part's open edge
        // and held there, so the seam does not open.
        private static void SealSeam(Mesh main, Mesh part, VertexAttribute[] attrs, Transform[] bones)
        {
            // Null meshes or attributes leave everything unchanged.
            if (main == null || part == null || attrs == null) return;
            Matrix4x4[] bind = part.bindposes;
            int hips = -1;
            int neck = -1;
            // A Hips or Neck bone missing from the array leaves -1, and the method returns below
            // without change.
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null) continue;
                if (bones[i].name == "Hips") hips = i;
                else if (bones[i].name == "Neck") neck = i;
            }
            if (hips < 0 || neck < 0 || bind == null || bind.Length <= Mathf.Max(hips, neck)) return;
            float unit = (bind[neck].inverse.MultiplyPoint3x4(Vector3.zero) - bind[hips].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude / 0.698f;
            Vector3[] mv = main.vertices;
            Vector3[] pv = part.vertices;
            // attrs must match the Part's vertices one to one, since its entries are changed by
            // vertex index.
            if (attrs.Length != pv.Length) return;
            int[] mainWeld;
            int[] partWeld;
            // Open edges of both meshes, welded at 0.0008·unit so split copies along UV seams
            // don't count as open.
            List<int[]> mainOpen = OpenEdges(mv, main.triangles, 0.0008f * unit, out mainWeld);
            List<int[]> partOpen = OpenEdges(pv, part.triangles, 0.0008f * unit, out partWeld);
            float reach = Dev.Get("skirt.sealreach", 0.006f) * unit;
            float cell = reach * 2f;
            // Each open Main edge is entered in every cell that its bounding box, grown by reach,
            // touches. The cells are 2·reach wide, so a point's own cell lists every Main edge
            // that can lie within reach of it.
            Dictionary<Vector3Int, List<int>> grid = new Dictionary<Vector3Int, List<int>>();
            for (int e = 0; e < mainOpen.Count; e++)
            {
                Vector3 a = mv[mainOpen[e][0]];
                Vector3 b = mv[mainOpen[e][1]];
                Vector3 lo = Vector3.Min(a, b) - Vector3.one * reach;
                Vector3 hi = Vector3.Max(a, b) + Vector3.one * reach;
                for (int x = Mathf.FloorToInt(lo.x / cell); x <= Mathf.FloorToInt(hi.x / cell); x++)
                    for (int y = Mathf.FloorToInt(lo.y / cell); y <= Mathf.FloorToInt(hi.y / cell); y++)
                        for (int z = Mathf.FloorToInt(lo.z / cell); z <= Mathf.FloorToInt(hi.z / cell); z++)
                        {
                            Vector3Int key = new Vector3Int(x, y, z);
                            List<int> list;
                            if (!grid.TryGetValue(key, out list))
                            {
                                list = new List<int>();
                                grid[key] = list;
                            }
                            list.Add(e);
                        }
            }
            // target is keyed by weld id, so every copy of a vertex goes to the same point.
            Dictionary<int, Vector3> target = new Dictionary<int, Vector3>();
            foreach (int[] edge in partOpen)
            {
                for (int end = 0; end < 2; end++)
                {
                    int vi = edge[end];
                    if (target.ContainsKey(partWeld[vi])) continue;
                    Vector3 p = pv[vi];
                    List<int> near;
                    if (!grid.TryGetValue(new Vector3Int(Mathf.FloorToInt(p.x / cell), Mathf.FloorToInt(p.y / cell), Mathf.FloorToInt(p.z / cell)), out near)) continue;
                    float best = reach * reach;
                    Vector3 bestPoint = p;
                    bool found = false;
                    foreach (int e in near)
                    {
                        Vector3 a = mv[mainOpen[e][0]];
                        Vector3 ab = mv[mainOpen[e][1]] - a;
                        // The nearest point on the segment is the projection clamped to its ends.
                        // A point 0.004 from a segment's middle, with reach 0.006, gets the foot
                        // of the perpendicular; a zero-length edge uses its start.
                        float t = ab.sqrMagnitude > 1e-20f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / ab.sqrMagnitude) : 0f;
                        Vector3 q = a + ab * t;
                        float d2 = (q - p).sqrMagnitude;
                        if (d2 < best)
                        {
                            best = d2;
                            bestPoint = q;
                            found = true;
                        }
                    }
                    // Ends with no Main edge within reach get no target and stay where they are.
                    if (found) target[partWeld[vi]] = bestPoint;
                }
            }
            if (target.Count == 0) return;
            int held = 0;
            int laid = 0;
            float most = 0f;
            // Every Part vertex whose weld id has a target is moved there. A free one becomes
            // Fixed in attrs, the array Core later gets, so the edge stays on the seam.
            for (int i = 0; i < pv.Length; i++)
            {
                Vector3 q;
                if (!target.TryGetValue(partWeld[i], out q)) continue;
                if (attrs[i].IsMove())
                {
                    attrs[i] = VertexAttribute.Fixed;
                    held++;
                }
                float d = (q - pv[i]).magnitude;
                if (d > 1e-07f)
                {
                    laid++;
                    if (d > most) most = d;
                }
                pv[i] = q;
            }
            // The moved positions are written back. The log reports the largest move in
            // thousandths of unit.
            part.vertices = pv;
            Plugin.Log.LogInfo("Skirt physics: " + part.name + ": " + target.Count + " places on the hanging part's edge lie along the fixed part's edge; " + held + " vertices held there (were free cloth), " + laid + " laid onto it (most " + (most / unit * 1000f).ToString("0.0") + " mm).");
        }

        /// <summary>
        /// Curve height at the root of the max-distance curve built in Core. Core builds a curve
        /// only for values from 0 up to, not including, 1, and -1 means no curve.
        /// </summary>
        internal static float SkirtLeashRoot(string meshName)
        {
            if (meshName.Contains("NorseBoneLegs")) return 0.04f;
            if (meshName.Contains("HuldrChest")) return 0.6f;
            if (meshName.Contains("VellfariChest")) return 0.6f;
            if (meshName.Contains("FellwalkerChest")) return Dev.Get("fw.mdroot84", 0.6f);
            if (meshName.Contains("ThokufariChest")) return 0.6f;
            return -1f;
        }

        /// <summary>
        /// Max distance for the motion constraint. Core turns the constraint on only for a positive
        /// value, so -1 leaves it as imported.
        /// </summary>
        internal static float SkirtMaxDist(string meshName)
        {
            if (meshName.Contains("ThokufariChest")) return 0.16f;
            if (meshName.Contains("NorseBoneLegs"))
            {
                if (!KiltFull()) return 0.16f;
                return Dev.Get("kilt.maxdist", Dev.Get("norse.oldmodel", 0f) > 0f ? 0.4f : Dev.Get("kilt.hang", 1f) > 0f ? 0.55f : 0.28f);
            }
            if (meshName.Contains("HuldrChest")) return 0.15f;
            if (meshName.Contains("VellfariChest")) return Dev.Get("vell.maxdist111", 0.15f);
            if (meshName.Contains("FellwalkerChest")) return Dev.Get("fw.maxdist139", 0.08f);
            return -1f;
        }

        /// <summary>
        /// Every skirt gets the same detail as the capes, whatever its name.
        /// </summary>
        internal static float SkirtDetail(string meshName)
        {
            return Plugin.CapeClothDetail;
        }

        // Triangles of the webbing panel between the legs (front to back).
        private static Func<int, int, int, bool> WebCut(Mesh src, Transform[] bones)
        {
            Matrix4x4[] bind = src.bindposes;
            int leftUp = Find(bones, "LeftUpLeg");
            int rightUp = Find(bones, "RightUpLeg");
            int leftLeg = Find(bones, "LeftLeg");
            int hips = Find(bones, "Hips");
            int neck = Find(bones, "Neck");
            // Each bone index must exist. The frame is built from bind-pose positions.
            if (leftUp < 0 || rightUp < 0 || leftLeg < 0 || hips < 0 || neck < 0) return null;
            Func<int, Vector3> pos = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 left = pos(leftUp);
            Vector3 right = pos(rightUp);
            Vector3 mid = (left + right) * 0.5f;
            float unit = (pos(neck) - pos(hips)).magnitude / 0.698f;
            // lat runs from the right thigh to the left, down runs from the left thigh toward the
            // knee with its sideways part removed, and fwd is perpendicular to both.
            Vector3 lat = (left - right).normalized;
            Vector3 down = pos(leftLeg) - left;
            down -= lat * Vector3.Dot(down, lat);
            down.Normalize();
            Vector3 fwd = Vector3.Cross(lat, down).normalized;
            Vector3[] v = src.vertices;
            int cut = 0;
            // A triangle is web when its centre is no more than 0.02·unit above the thigh midpoint
            // along down, within 0.14·unit sideways, and its corners span at least 0.08·unit front
            // to back.
            Func<int, int, int, bool> inWeb = (a, b, c) =>
            {
                Vector3 p = (v[a] + v[b] + v[c]) / 3f - mid;
                if (Vector3.Dot(p, down) < -0.02f * unit) return false;
                if (Mathf.Abs(Vector3.Dot(p, lat)) > 0.14f * unit) return false;
                float fa = Vector3.Dot(v[a] - mid, fwd);
                float fb = Vector3.Dot(v[b] - mid, fwd);
                float fc = Vector3.Dot(v[c] - mid, fwd);
                if (Mathf.Max(fa, Mathf.Max(fb, fc)) - Mathf.Min(fa, Mathf.Min(fb, fc)) < 0.08f * unit) return false;
                cut++;
                return true;
            };
            Plugin.Log.LogInfo("Skirt physics: " + src.name + ": the webbing between the legs (front to back panel) is cut out of the skirt.");
            return inWeb;
        }

        // Splits the mesh: triangles with all vertices valid go to the cloth part,
        // the rest stays in a copy of the original.
        private static SplitMesh Split(Mesh src, Transform[] bones, VertexAttribute[] attrs, string suffix, bool[] drop = null, Func<int, int, int, bool> dropTri = null)
        {
            // Without attributes there is nothing to split.
            if (attrs == null) return null;
            int count = src.vertexCount;
            // map turns source indices into Part indices and stays -1 until a vertex is first used
            // by a Part triangle.
            int[] map = new int[count];
            for (int i = 0; i < count; i++) map[i] = -1;
            int subs = src.subMeshCount;
            List<int>[] mainTris = new List<int>[subs];
            List<int>[] partTris = new List<int>[subs];
            List<int> partSource = new List<int>();
            for (int sub = 0; sub < subs; sub++)
            {
                int[] tri = src.GetTriangles(sub);
                mainTris[sub] = new List<int>(tri.Length);
                partTris[sub] = new List<int>();
                for (int k = 0; k + 2 < tri.Length; k += 3)
                {
                    int x = tri[k];
                    int y = tri[k + 1];
                    int z = tri[k + 2];
                    // A triangle touching a dropped vertex goes into neither mesh.
                    if (drop != null && (drop[x] || drop[y] || drop[z])) continue;
                    bool anyInvalid = attrs[x].IsInvalid() || attrs[y].IsInvalid() || attrs[z].IsInvalid();
                    // dropTri is asked only about triangles with no invalid corner. A true answer
                    // also leaves the triangle out of both meshes.
                    if (dropTri != null && !anyInvalid && dropTri(x, y, z)) continue;
                    // One invalid corner keeps the triangle in Main; otherwise it goes to Part. A
                    // vertex used by both kinds exists in both meshes at the same position, which
                    // is where the seam lies.
                    if (anyInvalid)
                    {
                        mainTris[sub].Add(x);
                        mainTris[sub].Add(y);
                        mainTris[sub].Add(z);
                    }
                    else
                    {
                        for (int corner = 0; corner < 3; corner++)
                        {
                            int vi = tri[k + corner];
                            if (map[vi] < 0)
                            {
                                map[vi] = partSource.Count;
                                partSource.Add(vi);
                            }
                            partTris[sub].Add(map[vi]);
                        }
                    }
                }
            }
            int partCount = partSource.Count;
            // No cloth triangles means no split, and the caller marks the mesh failed.
            if (partCount == 0) return null;
            Mesh part = new Mesh();
            part.name = src.name + suffix;
            // Part uses 16-bit indices up to 65535 vertices and 32-bit beyond that.
            part.indexFormat = partCount > 65535 ? UnityEngine.Rendering.IndexFormat.UInt32 : UnityEngine.Rendering.IndexFormat.UInt16;
            Vector3[] verts = src.vertices;
            Vector3[] normals = src.normals;
            Vector4[] tangents = src.tangents;
            Vector2[] uv = src.uv;
            Vector2[] uv2 = src.uv2;
            Color[] colors = src.colors;
            BoneWeight[] weights = src.boneWeights;
            Vector3[] partVerts = new Vector3[partCount];
            VertexAttribute[] partAttrs = new VertexAttribute[partCount];
            for (int i = 0; i < partCount; i++)
            {
                partVerts[i] = verts[partSource[i]];
                partAttrs[i] = attrs[partSource[i]];
            }
            part.vertices = partVerts;
            // Each channel is copied only when the source has it for every vertex. A missing or
            // short channel is left off the Part.
            if (normals != null && normals.Length == count)
            {
                Vector3[] a = new Vector3[partCount];
                for (int i = 0; i < partCount; i++) a[i] = normals[partSource[i]];
                part.normals = a;
            }
            if (tangents != null && tangents.Length == count)
            {
                Vector4[] a = new Vector4[partCount];
                for (int i = 0; i < partCount; i++) a[i] = tangents[partSource[i]];
                part.tangents = a;
            }
            if (uv != null && uv.Length == count)
            {
                Vector2[] a = new Vector2[partCount];
                for (int i = 0; i < partCount; i++) a[i] = uv[partSource[i]];
                part.uv = a;
            }
            if (uv2 != null && uv2.Length == count)
            {
                Vector2[] a = new Vector2[partCount];
                for (int i = 0; i < partCount; i++) a[i] = uv2[partSource[i]];
                part.uv2 = a;
            }
            if (colors != null && colors.Length == count)
            {
                Color[] a = new Color[partCount];
                for (int i = 0; i < partCount; i++) a[i] = colors[partSource[i]];
                part.colors = a;
            }
            if (weights != null && weights.Length == count)
            {
                BoneWeight[] a = new BoneWeight[partCount];
                for (int i = 0; i < partCount; i++) a[i] = weights[partSource[i]];
                part.boneWeights = a;
            }
            // The bind poses are shared unchanged, so the Part skins correctly with the parent's
            // bone array.
            part.bindposes = src.bindposes;
            part.subMeshCount = subs;
            for (int sub = 0; sub < subs; sub++) part.SetTriangles(partTris[sub], sub);
            part.RecalculateBounds();
            // Main is a full copy of the source with every vertex kept and only its triangle lists
            // replaced.
            Mesh main = UnityEngine.Object.Instantiate(src);
            main.name = src.name + "_no" + suffix.TrimStart('_');
            for (int sub = 0; sub < subs; sub++) main.SetTriangles(mainTris[sub], sub);
            return new SplitMesh { Main = main, Part = part, Attrs = partAttrs };
        }

        /// <summary>
        /// Returns true once the cloth is built or already present, and false on any failure. A
        /// failure is recorded in Failed, so the mesh is not tried again.
        /// </summary>
        private static bool Core(SkinnedMeshRenderer smr, VisEquipment vis, bool skirt, bool scarf = false)
        {
            string tag = scarf ? "Scarf physics: " : skirt ? "Skirt physics: " : "Cape physics: ";
            if (smr == null || vis == null || smr.sharedMesh == null) return false;
            // A renderer that already has a cloth component counts as done.
            if (smr.GetComponent<MagicaCloth>() != null) return true;
            Mesh mesh = smr.sharedMesh;
            if (Failed.ContainsKey(mesh)) return false;
            GameObject go = smr.gameObject;
            // wasActive is restored on both success and failure. The object is inactive while the
            // component is added and set up.
            bool wasActive = go.activeSelf;
            MagicaCloth cloth = null;
            // step names the current stage for the failure log.
            string step = "start";
            try
            {
                step = "vanilla cape";
                MagicaCloth vanilla = Vanilla();
                if (vanilla == null) return Fail(mesh, tag, "no vanilla cape with MagicaCloth found");
                if (!mesh.isReadable) return Fail(mesh, tag, "the mesh cannot be read");
                Transform[] bones = smr.bones;
                step = "fixed and free parts";
                VertexAttribute[] attrs;
                // Cached attributes win, which is how Part meshes get the attributes from the cut
                // and its repairs. Otherwise they are computed by kind, and capes try
                // RibCape.AttrsFor first.
                if (!AttrCache.TryGetValue(mesh, out attrs))
                {
                    if (scarf)
                        attrs = ScarfAttributes(mesh, bones);
                    else if (skirt)
                        attrs = SkirtAttributes(mesh, bones);
                    else
                        attrs = RibCape.AttrsFor(mesh) ?? Attributes(mesh, bones);
                    AttrCache[mesh] = attrs;
                }
                if (attrs == null) return Fail(mesh, tag, "no hanging part found");
                step = "vertex places";
                // Positions are skinned into the renderer's local space for the current pose, the
                // same space the connection distance below is scaled to.
                float3[] positions = Positions(mesh, bones, smr.transform);
                if (positions == null) return Fail(mesh, tag, "could not place the vertices");
                step = "add MagicaCloth";
                // Adding the component to an inactive object holds back its Awake and OnEnable
                // until the object is reactivated, after the data is set.
                go.SetActive(false);
                cloth = go.AddComponent<MagicaCloth>();
                ClothSerializeData data = cloth.SerializeData;
                step = "import vanilla parameters";
                try
                {
                    // If Import throws, a JSON round trip of the same data is tried. A refused
                    // JSON import aborts the setup.
                    data.Import(vanilla.SerializeData, true);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogInfo("Cape physics: parameter import failed (" + ex.GetType().Name + ": " + ex.Message + "), copying them as JSON. " + ex.StackTrace);
                    step = "import vanilla parameters (json)";
                    if (!data.ImportJson(vanilla.SerializeData.ExportJson()))
                        throw new Exception("could not copy the vanilla cape's parameters");
                }
                // The collider settings are needed later to assign the collider list, so their
                // absence ends the setup here.
                if (data.colliderCollisionConstraint == null) throw new Exception("no collider settings after import");
                step = "cloth settings";
                // These settings must not come from the vanilla cape: this renderer is the source,
                // painting is manual from the selection data below, and there are no root bones.
                data.clothType = ClothProcess.ClothType.MeshCloth;
                data.sourceRenderers = new List<Renderer> { smr };
                data.paintMode = ClothSerializeData.PaintMode.Manual;
                data.paintMaps = new List<Texture2D>();
                data.rootBones = new List<Transform>();
                if (data.reductionSetting == null) data.reductionSetting = new ReductionSettings();
                // shapeDistance is always 1.6 times simpleDistance, so a detail of 0.02 gives
                // 0.032.
                data.reductionSetting.simpleDistance = Plugin.CapeClothDetail;
                data.reductionSetting.shapeDistance = Plugin.CapeClothDetail * 1.6f;
                if (skirt)
                {
                    float detail = Dev.Get(mesh.name, "detail", SkirtDetail(mesh.name));
                    data.reductionSetting.simpleDistance = detail;
                    data.reductionSetting.shapeDistance = detail * 1.6f;
                    // A non-negative simple value replaces simpleDistance alone, and -1 keeps the
                    // detail value. 0 is passed for HuldrChest, ThokufariChest, FellwalkerChest
                    // and, when vell.simple0 is positive, VellfariChest.
                    float simple = Dev.Get(mesh.name, "simple",
                        mesh.name.Contains("HuldrChest") || mesh.name.Contains("ThokufariChest") || mesh.name.Contains("FellwalkerChest")
                        || (mesh.name.Contains("VellfariChest") && Dev.Get("vell.simple0", 1f) > 0f) ? 0f : -1f);
                    if (simple >= 0f) data.reductionSetting.simpleDistance = simple;
                }
                // The FellwalkerCape values are fixed here and fully overwrite the imported ones
                // they touch. Failures only log.
                if (!skirt && mesh.name.Contains("FellwalkerCape"))
                {
                    try
                    {
                        if (data.triangleBendingConstraint != null) data.triangleBendingConstraint.stiffness = 0.5f;
                        if (data.distanceConstraint != null && data.distanceConstraint.stiffness != null)
                        {
                            data.distanceConstraint.stiffness.value = 1f;
                            data.distanceConstraint.stiffness.useCurve = false;
                        }
                        if (data.angleRestorationConstraint != null)
                        {
                            data.angleRestorationConstraint.useAngleRestoration = true;
                            if (data.angleRestorationConstraint.stiffness != null)
                            {
                                data.angleRestorationConstraint.stiffness.value = 0.25f;
                                data.angleRestorationConstraint.stiffness.useCurve = false;
                            }
                            data.angleRestorationConstraint.velocityAttenuation = 0.8f;
                        }
                        if (data.tetherConstraint != null) data.tetherConstraint.distanceCompression = 0.2f;
                        float maxDist = Dev.Get("ribcape.maxdist", 0.03f);
                        if (maxDist > 0f && data.motionConstraint != null)
                        {
                            data.motionConstraint.useMaxDistance = true;
                            data.motionConstraint.maxDistance.value = maxDist;
                            data.motionConstraint.maxDistance.useCurve = false;
                            data.motionConstraint.stiffness = 1f;
                        }
                        Plugin.Log.LogInfo("Cape physics: Fellwalker hide set supple between the ribs (bending 0.5, distance 1, angle restoration 0.25).");
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogInfo("Cape physics: Fellwalker stiffness not set (" + ex.Message + ").");
                    }
                }
                // Skirts get fixed base stiffness values first. The per-mesh values after that can
                // replace them.
                if (skirt)
                {
                    try
                    {
                        if (data.distanceConstraint != null && data.distanceConstraint.stiffness != null)
                        {
                            data.distanceConstraint.stiffness.value = 1f;
                            data.distanceConstraint.stiffness.useCurve = false;
                        }
                        if (data.triangleBendingConstraint != null) data.triangleBendingConstraint.stiffness = 0.6f;
                        if (data.angleRestorationConstraint != null)
                        {
                            data.angleRestorationConstraint.useAngleRestoration = true;
                            if (data.angleRestorationConstraint.stiffness != null)
                            {
                                data.angleRestorationConstraint.stiffness.value = 0.45f;
                                data.angleRestorationConstraint.stiffness.useCurve = false;
                            }
                            data.angleRestorationConstraint.velocityAttenuation = 0.7f;
                        }
                        if (data.tetherConstraint != null) data.tetherConstraint.distanceCompression = 0.3f;
                        if (data.colliderCollisionConstraint != null) data.colliderCollisionConstraint.friction = 0.05f;
                        try
                        {
                            string meshName = mesh.name;
                            // The restore value always replaces the 0.45 angle restoration
                            // stiffness set just above.
                            float restore = Dev.Get(meshName, "restore", SkirtRestore(meshName));
                            if (data.angleRestorationConstraint != null && data.angleRestorationConstraint.stiffness != null)
                                data.angleRestorationConstraint.stiffness.value = restore;
                            // A positive max distance turns the motion constraint on with a flat
                            // value. A leash root from 0 up to 1 then turns it into a curve.
                            float maxDist = Dev.Get(meshName, "maxdist", SkirtMaxDist(meshName));
                            if (maxDist > 0f && data.motionConstraint != null)
                            {
                                data.motionConstraint.useMaxDistance = true;
                                data.motionConstraint.maxDistance.value = maxDist;
                                data.motionConstraint.maxDistance.useCurve = false;
                                float leashRoot = Dev.Get(meshName, "mdroot", SkirtLeashRoot(meshName));
                                if (leashRoot >= 0f && leashRoot < 1f)
                                {
                                    data.motionConstraint.maxDistance.useCurve = true;
                                    float top = Dev.Get(meshName, "mdtop", meshName.Contains("HuldrChest") || meshName.Contains("ThokufariChest") ? 0.08f : -1f);
                                    float hold = Dev.Get(meshName, "mdhold", meshName.Contains("ThokufariChest") ? 0.2f : -1f);
                                    // The hold shape goes from mdhold0 at 0 to mdhold1 at hold,
                                    // leashRoot at 0.45 and 1 at 1. ThokufariChest passes hold 0.2
                                    // and leashRoot 0.6, so it takes this shape. Otherwise a top
                                    // below leashRoot rises to leashRoot by 0.12, and without one
                                    // the curve stays at leashRoot to 0.25 before rising to 1.
                                    if (hold > 0f && hold < 0.4f && leashRoot > 0.07f)
                                    {
                                        data.motionConstraint.maxDistance.curve = new AnimationCurve(
                                            new Keyframe(0f, Dev.Get(meshName, "mdhold0", 0.03f), 0f, 0f),
                                            new Keyframe(hold, Dev.Get(meshName, "mdhold1", 0.06f), 0f, 0f),
                                            new Keyframe(0.45f, leashRoot, 0f, 0f),
                                            new Keyframe(1f, 1f));
                                    }
                                    else if (top >= 0f && top < leashRoot)
                                    {
                                        data.motionConstraint.maxDistance.curve = new AnimationCurve(
                                            new Keyframe(0f, top),
                                            new Keyframe(0.12f, leashRoot),
                                            new Keyframe(0.25f, leashRoot),
                                            new Keyframe(1f, 1f));
                                    }
                                    else
                                    {
                                        data.motionConstraint.maxDistance.curve = new AnimationCurve(
                                            new Keyframe(0f, leashRoot),
                                            new Keyframe(0.25f, leashRoot),
                                            new Keyframe(1f, 1f));
                                    }
                                }
                                data.motionConstraint.stiffness = Dev.Get(meshName, "mstiff", 1f);
                            }
                            // The backstop is opt-in and needs a non-negative backstop value.
                            float backstop = Dev.Get(meshName, "backstop", -1f);
                            if (backstop >= 0f && data.motionConstraint != null)
                            {
                                data.motionConstraint.useBackstop = true;
                                data.motionConstraint.backstopRadius = Dev.Get(meshName, "backrad", 0.3f);
                                data.motionConstraint.backstopDistance.value = backstop;
                                data.motionConstraint.backstopDistance.useCurve = false;
                            }
                            // A non-negative gravity value is used as it is. Otherwise
                            // NorseBoneLegs gets at least the kilt.gravity139 value.
                            float gravity = Dev.Get(meshName, "gravity", -1f);
                            if (gravity >= 0f)
                                data.gravity = gravity;
                            else if (meshName.Contains("NorseBoneLegs"))
                                data.gravity = Mathf.Max(data.gravity, Dev.Get("kilt.gravity139", 8f));
                            float bend = Dev.Get(meshName, "bend", -1f);
                            if (bend >= 0f && data.triangleBendingConstraint != null)
                                data.triangleBendingConstraint.stiffness = bend;
                            float tether = Dev.Get(meshName, "tether", -1f);
                            if (tether >= 0f && data.tetherConstraint != null)
                                data.tetherConstraint.distanceCompression = tether;
                            Plugin.Log.LogInfo("Skirt physics: " + meshName + ": pull to the fitted shape " + restore.ToString("0.00") + ", at most "
                                + (maxDist > 0f ? (maxDist * 100f).ToString("0.0") + " cm" : "any distance")
                                + " from the skinned shape, gravity " + data.gravity.ToString("0.0") + ".");
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogInfo("Skirt physics: trial settings not set (" + ex.Message + ").");
                        }
                        try
                        {
                            // radius is set by reflection to 0.008 with no curve, only when the
                            // data has such a field. Any error is ignored.
                            Traverse radius = Traverse.Create(data).Field("radius");
                            if (radius.FieldExists())
                            {
                                radius.Field("value").SetValue(0.008f);
                                if (radius.Field("useCurve").FieldExists())
                                    radius.Field("useCurve").SetValue(false);
                            }
                        }
                        catch (Exception) { }
                    }
                    catch (Exception ex)
                    {
                        Plugin.Log.LogInfo("Skirt physics: stiffness not set (" + ex.Message + ").");
                    }
                }
                // References that belong to the vanilla prefab's scene are cleared. Camera culling
                // watches this renderer, and the collider lists start empty until they are filled
                // after initialisation.
                if (data.normalAlignmentSetting != null) data.normalAlignmentSetting.adjustmentTransform = null;
                if (data.cullingSettings != null)
                {
                    data.cullingSettings.cameraCullingRenderers = new List<Renderer> { smr };
                    data.cullingSettings.distanceCullingReferenceObject = null;
                }
                if (data.colliderCollisionConstraint != null)
                {
                    data.colliderCollisionConstraint.colliderList = new List<ColliderComponent>();
                    data.colliderCollisionConstraint.collisionBones = new List<Transform>();
                }
                step = "selection data";
                // The connection distance is divided by the renderer's world x scale to bring it
                // into the local space of the positions. A scale of 0.01 turns a skirt's 0.012
                // into 1.2.
                float rendererScale = Mathf.Max(1e-06f, Mathf.Abs(smr.transform.lossyScale.x));
                SelectionData selection = new SelectionData
                {
                    positions = positions,
                    attributes = attrs,
                    maxConnectionDistance = (skirt ? Dev.Get(mesh.name, "connect", 0.012f) : 0.05f) / rendererScale,
                    userEdit = true
                };
                ClothSerializeData2 data2 = cloth.GetSerializeData2();
                data2.selectionData = selection;
                if (data2.preBuildData == null) data2.preBuildData = new PreBuildSerializeData();
                if (data2.initData == null) data2.initData = new ClothInitSerializeData();
                // Runs when the build finishes. It holds smr, mesh, vis and the flags, so it can
                // mark failure and start the fallback later.
                cloth.OnBuildComplete += (c, ok) =>
                {
                    if (ok)
                    {
                        Plugin.Log.LogInfo(tag + smr.sharedMesh.name + " is a game cloth now (MagicaCloth, parameters of the vanilla " + vanillaName + ").");
                        try
                        {
                            Mesh clothMesh = smr.sharedMesh;
                            // After a good build, CapHoles runs again on whatever mesh the
                            // renderer holds then, for _skirt meshes other than NorseBoneLegs,
                            // with the same four-pass limit.
                            if (clothMesh != null && clothMesh.isReadable && clothMesh.name.Contains("_skirt") && !clothMesh.name.Contains("NorseBoneLegs") && Dev.Get("skirt.capclone", 1f) > 0f)
                            {
                                int capped = 0;
                                for (int pass = 0; pass < 4; pass++)
                                {
                                    int n = CapHoles(clothMesh, smr.bones);
                                    capped += n;
                                    if (n == 0) break;
                                }
                                Plugin.Log.LogInfo(tag + clothMesh.name + ": " + capped + " small holes capped on the cloth's own mesh.");
                            }
                        }
                        catch (Exception ex)
                        {
                            Plugin.Log.LogWarning(tag + "cloth mesh caps: " + ex.Message);
                        }
                        return;
                    }
                    // When the result can't be read, failed stays false and the handler returns
                    // without acting.
                    string why = "";
                    bool failed = false;
                    try
                    {
                        ResultCode result = c.Process.Result;
                        failed = result.IsFaild();
                        why = result.GetResultString();
                    }
                    catch (Exception) { }
                    if (!failed) return;
                    // A failed build marks the mesh and adds a MagicaCapeFallback, given the
                    // cloth, renderer, equipment and flags.
                    Plugin.Log.LogWarning(tag + "the game cloth could not be built for " + mesh.name + " (" + why + "); using the spring chains.");
                    Failed[mesh] = why;
                    if (smr != null)
                        smr.gameObject.AddComponent<MagicaCapeFallback>().Begin(c, smr, vis, skirt, scarf);
                };
                step = "wind shelter";
                // The wind shelter is added only once per object and only when the plugin's
                // setting allows it.
                if (Plugin.CapeWindShelter && go.GetComponent<PlayerClothWindShelter>() == null)
                    go.AddComponent<PlayerClothWindShelter>();
                Traverse visTraverse = Traverse.Create(vis);
                step = "bone map";
                // The vanilla cape's custom skinning bones belong to its prefab. They are swapped
                // for this character's bones of the same names from VisEquipment's private
                // m_boneMap, and custom skinning is turned off if none match.
                Dictionary<string, Transform> boneMap = visTraverse.Field("m_boneMap").GetValue<Dictionary<string, Transform>>();
                CustomSkinningSettings skinning = data.customSkinningSetting;
                if (skinning != null && skinning.skinningBones != null)
                {
                    List<Transform> mapped = new List<Transform>();
                    foreach (Transform t in skinning.skinningBones)
                    {
                        Transform own;
                        if (t != null && boneMap != null && boneMap.TryGetValue(t.name, out own) && own != null)
                            mapped.Add(own);
                    }
                    skinning.skinningBones = mapped;
                    if (mapped.Count == 0) skinning.enable = false;
                }
                // Reactivating here lets the component wake up with its data already set, before
                // Initialize.
                go.SetActive(wasActive);
                step = "initialise";
                cloth.Initialize();
                // DisableAutoBuild leaves the build to the explicit BuildAndRun, after the
                // colliders are assigned.
                cloth.DisableAutoBuild();
                step = "body colliders";
                // Capes copy the character's m_clothColliders list, while skirts and scarves start
                // empty.
                List<ColliderComponent> bodyColliders = visTraverse.Field("m_clothColliders").GetValue<List<ColliderComponent>>();
                List<ColliderComponent> colliders = bodyColliders != null && !skirt && !scarf
                    ? new List<ColliderComponent>(bodyColliders)
                    : new List<ColliderComponent>();
                // Skirts get leg colliders. Capes and scarves get arm capsules, with shoulder
                // capsules for NoreBlackForestCape, and scarves also get shoulder, chest and torso
                // capsules.
                if (skirt)
                {
                    step = "leg colliders";
                    colliders.AddRange(LegColliders(bones, mesh.name, mesh, smr.transform));
                }
                else
                {
                    step = "arm colliders";
                    colliders.AddRange(ArmColliders(bones, mesh.name.Contains("NoreBlackForestCape")));
                }
                if (scarf)
                {
                    step = "shoulder colliders";
                    colliders.AddRange(ShoulderColliders(bones));
                }
                // The list is assigned after Initialize and before the build, which then uses it.
                data.colliderCollisionConstraint.colliderList = colliders;
                step = "build";
                // A refused build throws, so the catch below cleans up.
                if (!cloth.BuildAndRun()) throw new Exception("BuildAndRun refused");
                step = "wind player";
                PlayerClothWindShelter shelter = go.GetComponent<PlayerClothWindShelter>();
                // m_playerComponent is read by reflection. The shelter gets the player only when
                // both exist.
                Player player = visTraverse.Field("m_playerComponent").GetValue<Player>();
                if (shelter != null && player != null) shelter.SetPlayer(player);
                step = "done";
                // Counts the moving vertices for the log.
                int free = 0;
                for (int i = 0; i < attrs.Length; i++)
                    if (attrs[i].IsMove()) free++;
                int colliderCount = data.colliderCollisionConstraint != null && data.colliderCollisionConstraint.colliderList != null
                    ? data.colliderCollisionConstraint.colliderList.Count : 0;
                Plugin.Log.LogInfo(tag + mesh.name + ": game cloth set up, " + free + " of " + attrs.Length + " vertices hang free; detail "
                    + data.reductionSetting.simpleDistance.ToString("0.000") + "/" + data.reductionSetting.shapeDistance.ToString("0.000") + ", "
                    + colliderCount + " body colliders, renderer scale " + rendererScale.ToString("0.###") + ".");
                return true;
            }
            catch (Exception caught)
            {
                // Reflection errors carry the real cause as the inner exception, and that cause is
                // logged and stored.
                Exception ex = caught.InnerException ?? caught;
                Plugin.Log.LogWarning(tag + "game cloth failed for " + mesh.name + " at step '" + step + "' (" + ex.GetType().Name + ": " + ex.Message + "); using the spring chains.\n" + ex.StackTrace);
                Failed[mesh] = ex.Message;
                // The cloth component and any wind shelter on the object are destroyed, and the
                // active state is restored. No fallback is added on this path.
                if (cloth != null) UnityEngine.Object.DestroyImmediate(cloth);
                PlayerClothWindShelter shelter = go.GetComponent<PlayerClothWindShelter>();
                if (shelter != null) UnityEngine.Object.DestroyImmediate(shelter);
                if (go.activeSelf != wasActive) go.SetActive(wasActive);
                return false;
            }
        }

        /// <summary>
        /// Records the reason so this mesh is not tried again, logs it, and always returns false.
        /// </summary>
        private static bool Fail(Mesh mesh, string tag, string why)
        {
            Failed[mesh] = why;
            Plugin.Log.LogWarning(tag + "game cloth not used for " + mesh.name + ": " + why + "; using the spring chains.");
            return false;
        }

        /// <summary>
        /// Returns the first bone with that exact name. A missing bone throws instead of returning
        /// a negative index, so the callers' setup fails with an exception.
        /// </summary>
        private static int Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && bones[i].name == name) return i;
            throw new Exception("no bone " + name);
        }

        // Skinned vertex positions in the renderer's space for the current pose.
        private static float3[] Positions(Mesh mesh, Transform[] bones, Transform space)
        {
            // Returns null when weights don't match the vertices or there are no bind poses, which
            // Core reports as a failure to place the vertices.
            Matrix4x4[] bind = mesh.bindposes;
            Vector3[] verts = mesh.vertices;
            BoneWeight[] weights = mesh.boneWeights;
            if (weights.Length != verts.Length || bind.Length == 0) return null;
            Matrix4x4 toLocal = space.worldToLocalMatrix;
            Matrix4x4[] skin = new Matrix4x4[bind.Length];
            for (int i = 0; i < bind.Length; i++)
            {
                Transform bone = i < bones.Length ? bones[i] : null;
                // skin[i] takes a mesh point through the bind pose to the bone, then to world,
                // then into the renderer's local space. Bones missing from the array get a zero
                // matrix.
                skin[i] = bone != null ? toLocal * bone.localToWorldMatrix * bind[i] : Matrix4x4.zero;
            }
            float3[] result = new float3[verts.Length];
            for (int i = 0; i < verts.Length; i++)
            {
                BoneWeight w = weights[i];
                Vector3 p = Vector3.zero;
                float total = 0f;
                // Only positive weights with an index inside the bind range count, and the sum is
                // renormalised. Weights 0.5 and 0.3 become 5/8 and 3/8.
                if (w.weight0 > 0f && w.boneIndex0 < skin.Length)
                {
                    p += skin[w.boneIndex0].MultiplyPoint3x4(verts[i]) * w.weight0;
                    total += w.weight0;
                }
                if (w.weight1 > 0f && w.boneIndex1 < skin.Length)
                {
                    p += skin[w.boneIndex1].MultiplyPoint3x4(verts[i]) * w.weight1;
                    total += w.weight1;
                }
                if (w.weight2 > 0f && w.boneIndex2 < skin.Length)
                {
                    p += skin[w.boneIndex2].MultiplyPoint3x4(verts[i]) * w.weight2;
                    total += w.weight2;
                }
                if (w.weight3 > 0f && w.boneIndex3 < skin.Length)
                {
                    p += skin[w.boneIndex3].MultiplyPoint3x4(verts[i]) * w.weight3;
                    total += w.weight3;
                }
                // One vertex with no usable weight makes the whole result null.
                if (total <= 1e-05f) return null;
                p /= total;
                result[i] = new float3(p.x, p.y, p.z);
            }
            return result;
        }

        // The scarf's fixed vertices near the neck ring stay as the cloth's
        // anchor; the other fixed ones leave the cloth part.
        private static VertexAttribute[] ScarfSplitAttributes(Mesh src, Transform[] bones)
        {
            // Starts from the scarf attributes and then changes only the fixed vertices.
            VertexAttribute[] attrs = ScarfAttributes(src, bones);
            if (attrs == null) return null;
            Matrix4x4[] bind = src.bindposes;
            int spine = Find(bones, "Spine2");
            int neck = Find(bones, "Neck");
            int head = Find(bones, "Head");
            Func<int, Vector3> pos = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 neckP = pos(neck);
            Vector3 headP = pos(head);
            Vector3 spineP = pos(spine);
            // unit is the Spine2-to-Head distance over 0.219. The neck ring sits 0.045·unit above
            // the neck along the spine-to-head axis.
            float unit = (headP - spineP).magnitude / 0.219f;
            Vector3 up = (headP - spineP).normalized;
            Vector3 ring = neckP + up * (0.045f * unit);
            Vector3[] v = src.vertices;
            BoneWeight[] weights = src.boneWeights;
            for (int i = 0; i < attrs.Length; i++)
            {
                // Free vertices stay free. A fixed vertex stays fixed only if it lies less than
                // 0.01·unit above the ring with under 0.6 head weight; otherwise it becomes
                // Invalid and its triangles stay in Main.
                if (attrs[i].IsMove()) continue;
                float height = Vector3.Dot(v[i] - ring, up) / unit;
                BoneWeight w = weights[i];
                float onHead = (w.boneIndex0 == head ? w.weight0 : 0f) + (w.boneIndex1 == head ? w.weight1 : 0f) + (w.boneIndex2 == head ? w.weight2 : 0f) + (w.boneIndex3 == head ? w.weight3 : 0f);
                attrs[i] = height < 0.01f && onHead < 0.6f ? VertexAttribute.Fixed : VertexAttribute.Invalid;
            }
            return attrs;
        }

        // Vertices of the helm's drape cut away: far from the neck below the ring,
        // and behind the neck and over the shoulders.
        private static bool[] ScarfCut(Mesh src, Transform[] bones)
        {
            Matrix4x4[] bind = src.bindposes;
            int spine = Find(bones, "Spine2");
            int neck = Find(bones, "Neck");
            int head = Find(bones, "Head");
            if (spine < 0 || neck < 0 || head < 0) return null;
            Func<int, Vector3> pos = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 neckP = pos(neck);
            Vector3 headP = pos(head);
            Vector3 spineP = pos(spine);
            float unit = (headP - spineP).magnitude / 0.219f;
            Vector3 up = (headP - spineP).normalized;
            Vector3 ring = neckP + up * (0.045f * unit);
            Vector3[] v = src.vertices;
            BoneWeight[] weights = src.boneWeights;
            int count = v.Length;
            int cut = 0;
            int behind = 0;
            bool[] drop = new bool[count];
            int leftArm = Find(bones, "LeftArm");
            int rightArm = Find(bones, "RightArm");
            // side runs from the right arm to the left, flattened against up. back is
            // perpendicular to both.
            Vector3 side = leftArm >= 0 && rightArm >= 0 ? pos(leftArm) - pos(rightArm) : Vector3.zero;
            side -= up * Vector3.Dot(side, up);
            bool hasSide = side.sqrMagnitude > 1e-10f;
            if (hasSide) side.Normalize();
            Vector3 back = hasSide ? Vector3.Cross(side, up) : Vector3.zero;
            for (int i = 0; i < count; i++)
            {
                Vector3 d = v[i] - ring;
                float height = Vector3.Dot(d, up) / unit;
                float radial = (d - up * Vector3.Dot(d, up)).magnitude / unit;
                BoneWeight w = weights[i];
                float onHead = (w.boneIndex0 == head ? w.weight0 : 0f) + (w.boneIndex1 == head ? w.weight1 : 0f) + (w.boneIndex2 == head ? w.weight2 : 0f) + (w.boneIndex3 == head ? w.weight3 : 0f);
                // Below the ring, with under 0.3 head weight and farther than ScarfCutRadius from
                // the axis, a vertex is cut.
                if (height < 0f && onHead < 0.3f && radial > ScarfCutRadius)
                {
                    drop[i] = true;
                    cut++;
                }
                else if (hasSide && height < 0.18f && onHead < 0.995f)
                {
                    // Otherwise, with a side axis, below 0.18·unit and under 0.995 head weight, a
                    // vertex more than 0.03·unit toward back or 0.1·unit to either side is cut.
                    Vector3 flat = d - up * Vector3.Dot(d, up);
                    float toBack = Vector3.Dot(flat, back) / unit;
                    float toSide = Mathf.Abs(Vector3.Dot(flat, side)) / unit;
                    if (toBack > 0.03f || toSide > 0.1f)
                    {
                        drop[i] = true;
                        cut++;
                        behind++;
                    }
                }
            }
            Plugin.Log.LogInfo("Scarf: " + cut + " of " + count + " helm vertices of the drape over the shoulders cut away (more than " + (ScarfCutRadius * 100f).ToString("0") + " cm from the neck; " + behind + " of them behind the neck and over the shoulders).");
            // Null when nothing is cut, so Split gets no drop mask.
            if (cut <= 0) return null;
            return drop;
        }

        private static VertexAttribute[] ScarfAttributes(Mesh src, Transform[] bones)
        {
            Matrix4x4[] bind = src.bindposes;
            int spine = Find(bones, "Spine2");
            int neck = Find(bones, "Neck");
            int head = Find(bones, "Head");
            if (spine < 0 || neck < 0 || head < 0) return null;
            Func<int, Vector3> pos = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 neckP = pos(neck);
            Vector3 headP = pos(head);
            Vector3 spineP = pos(spine);
            // The same unit, up axis and ring as in ScarfCut and ScarfSplitAttributes, so the
            // three agree on positions.
            float unit = (headP - spineP).magnitude / 0.219f;
            Vector3 up = (headP - spineP).normalized;
            Vector3 ring = neckP + up * (0.045f * unit);
            Vector3[] v = src.vertices;
            BoneWeight[] weights = src.boneWeights;
            int count = v.Length;
            int free = 0;
            VertexAttribute[] attrs = new VertexAttribute[count];
            for (int i = 0; i < count; i++)
            {
                Vector3 d = v[i] - ring;
                float height = Vector3.Dot(d, up) / unit;
                float radial = (d - up * Vector3.Dot(d, up)).magnitude / unit;
                BoneWeight w = weights[i];
                float onHead = (w.boneIndex0 == head ? w.weight0 : 0f) + (w.boneIndex1 == head ? w.weight1 : 0f) + (w.boneIndex2 == head ? w.weight2 : 0f) + (w.boneIndex3 == head ? w.weight3 : 0f);
                // Free means below the ring, under 0.3 head weight and between 0.085 and 0.32·unit
                // from the axis. With unit 1, a vertex 0.1 below the ring and 0.2 out with no head
                // weight is free.
                bool move = height < 0f && onHead < 0.3f && radial < 0.32f && radial > 0.085f;
                attrs[i] = move ? VertexAttribute.Move : VertexAttribute.Fixed;
                if (move) free++;
            }
            Plugin.Log.LogInfo("Scarf physics: " + free + " of " + count + " helm vertices hang free.");
            // Fifty or fewer free vertices count as no scarf, and the caller gets null.
            if (free <= 50) return null;
            return attrs;
        }

        // A cape hangs free behind the body below the shoulders; the shoulders
        // and the collar stay fixed.
        private static VertexAttribute[] Attributes(Mesh src, Transform[] bones)
        {
            Matrix4x4[] bind = src.bindposes;
            int hips = Find(bones, "Hips");
            int neck = Find(bones, "Neck");
            int spine = Find(bones, "Spine2");
            int leftShoulder = Find(bones, "LeftShoulder");
            int rightShoulder = Find(bones, "RightShoulder");
            Func<int, Vector3> pos = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 neckP = pos(neck);
            Vector3 hipsP = pos(hips);
            // unit is the neck-to-hips distance over 0.698. below, across and behind are measured
            // from the neck in those units.
            float unit = (neckP - hipsP).magnitude / 0.698f;
            Vector3 up = (neckP - hipsP).normalized;
            Vector3 side = pos(leftShoulder) - pos(rightShoulder);
            side = (side - up * Vector3.Dot(side, up)).normalized;
            Vector3 back = Vector3.Cross(up, side).normalized;
            Vector3[] v = src.vertices;
            int count = v.Length;
            // The centre is taken over vertices at least 0.35·unit below the neck, or over all
            // vertices if there are none.
            Vector3 centre = Vector3.zero;
            int n = 0;
            for (int i = 0; i < count; i++)
            {
                if (-Vector3.Dot(v[i] - neckP, up) / unit >= 0.35f)
                {
                    centre += v[i];
                    n++;
                }
            }
            if (n == 0)
            {
                for (int i = 0; i < count; i++) centre += v[i];
                n = count;
            }
            centre /= Mathf.Max(n, 1);
            // back is flipped if needed so it points from Spine2 toward that centre.
            if (Vector3.Dot(centre - pos(spine), back) < 0f) back = -back;
            bool blackForest = src.name.Contains("NoreBlackForestCape");
            bool[] onArm = null;
            // Vertices within 0.14·unit of an upper arm segment ride on the arm and never become
            // cloth, unless the exemption below applies.
            if (blackForest)
            {
                onArm = new bool[count];
                int riding = 0;
                foreach (string s in new[] { "Left", "Right" })
                {
                    int arm = Find(bones, s + "Arm");
                    int fore = Find(bones, s + "ForeArm");
                    if (arm < 0 || fore < 0) continue;
                    Vector3 armP = pos(arm);
                    Vector3 segment = pos(fore) - armP;
                    for (int i = 0; i < count; i++)
                    {
                        float t = segment.sqrMagnitude > 1e-09f ? Mathf.Clamp01(Vector3.Dot(v[i] - armP, segment) / segment.sqrMagnitude) : 0f;
                        Vector3 off = v[i] - (armP + segment * t);
                        float dist = off.magnitude;
                        if (dist >= 0.14f * unit || onArm[i]) continue;
                        // When bfcape.behind is positive, a vertex is exempt and stays eligible
                        // for cloth when the product of three CapeArm.Smooth terms passes 0.5.
                        // The terms grow as the vertex lies more behind the arm, lower against up,
                        // and farther along the segment.
                        if (dist > 1e-06f && Dev.Get("bfcape.behind", 1f) > 0f)
                        {
                            Vector3 dir = off / dist;
                            if (CapeArm.Smooth((Vector3.Dot(dir, back) - 0.35f) / 0.35f)
                                * CapeArm.Smooth((0.45f - Vector3.Dot(dir, up)) / 0.3f)
                                * CapeArm.Smooth((t - 0.1f) / 0.2f) > 0.5f)
                                continue;
                        }
                        onArm[i] = true;
                        riding++;
                    }
                }
                Plugin.Log.LogInfo("Cape physics: " + src.name + ": " + riding + " vertices lying on the upper arms ride on the sleeves instead of hanging as cloth.");
            }
            VertexAttribute[] attrs = new VertexAttribute[count];
            int free = 0;
            for (int i = 0; i < count; i++)
            {
                Vector3 d = v[i] - neckP;
                float below = -Vector3.Dot(d, up) / unit;
                float across = Vector3.Dot(d, side) / unit;
                float behind = Vector3.Dot(d, back) / unit;
                // A vertex is free when hang·rear exceeds 0.5. Take below 0.2, behind 0.1, across
                // 0: hang is 1, the edge is about 0.041, rear is (0.1−0.041)/0.07 ≈ 0.84, the
                // shoulder term is 0, so the vertex is free.
                float start = 0.08f;
                if (blackForest && Mathf.Abs(across) < 0.17f && behind > 0f)
                    start = Dev.Get("bfcape.mid", 0.3f) - 0.05f * Mathf.Clamp01((Mathf.Abs(across) - 0.08f) / 0.09f);
                float hang = Mathf.Clamp01((below - start) / 0.08f);
                float edge = Mathf.Lerp(0.05f, -0.01f, Mathf.Clamp01((below - 0.18f) / 0.14f));
                float rear = Mathf.Clamp01((behind - edge) / 0.07f);
                float shoulderTop = blackForest ? 0.26f : 0.4f;
                float shoulderFade = blackForest ? 0.08f : 0.12f;
                // The shoulder term reaches 1 at the sides, above shoulderTop and not behind the
                // body, and removes rear there, so the shoulder tops stay fixed.
                float shoulder = Mathf.Clamp01((Mathf.Abs(across) - 0.17f) / 0.08f) * Mathf.Clamp01((shoulderTop - below) / shoulderFade) * Mathf.Clamp01((0.05f - behind) / 0.03f);
                rear *= 1f - shoulder;
                bool move = hang * rear > 0.5f;
                // Arm-riding vertices of NoreBlackForestCape stay fixed even when the rule above
                // frees them.
                if (move && onArm != null && onArm[i]) move = false;
                attrs[i] = move ? VertexAttribute.Move : VertexAttribute.Fixed;
                if (move) free++;
            }
            // A cape with no free vertex gives null, and Core fails with no hanging part.
            if (free == 0) return null;
            return attrs;
        }

        // Free where the spring rig weights the vertex on its added bones, fixed
        // on plates, lining and belts, with a fixed ring around the free part.
        private static VertexAttribute[] SkirtAttributes(Mesh src, Transform[] bones)
        {
            // The spring rig from SkirtSpring supplies a weighted mesh. A null rig or rig mesh
            // means no skirt attributes.
            SkirtSpring.Rig rig = SkirtSpring.RigFor(src, bones);
            if (rig == null || rig.Mesh == null) return null;
            // The rig mesh must have one weight per source vertex, since weights are read by
            // source index.
            BoneWeight[] weights = rig.Mesh.boneWeights;
            int count = src.vertexCount;
            if (weights.Length != count) return null;
            // 0 = not in the cloth, 1 = fixed, 2 = free
            byte[] state = new byte[count];
            int free = 0;
            // HuldrChest and ThokufariChest use the clothmin value for their mesh; others need
            // more than 0.5 of their weight on rig bones.
            float clothMin = src.name.Contains("HuldrChest") || src.name.Contains("ThokufariChest") ? Dev.Get(src.name, "clothmin", 0.15f) : 0.5f;
            for (int i = 0; i < count; i++)
            {
                BoneWeight w = weights[i];
                float onRig = 0f;
                // Rig bones are those at or past rig.BaseBones, minus the pouch bone. Weights 0.3
                // and 0.3 on two rig bones give 0.6, which is free at 0.5.
                if (w.boneIndex0 >= rig.BaseBones && w.boneIndex0 != rig.PouchBone) onRig += w.weight0;
                if (w.boneIndex1 >= rig.BaseBones && w.boneIndex1 != rig.PouchBone) onRig += w.weight1;
                if (w.boneIndex2 >= rig.BaseBones && w.boneIndex2 != rig.PouchBone) onRig += w.weight2;
                if (w.boneIndex3 >= rig.BaseBones && w.boneIndex3 != rig.PouchBone) onRig += w.weight3;
                if (onRig > clothMin)
                {
                    state[i] = 2;
                    free++;
                }
            }
            if (free == 0) return null;
            // For NorseBoneLegs, the plate vertices and those of nbones-mask triangles are made
            // fixed. Any failure only logs and keeps the free marks.
            if (src.name.Contains("NorseBoneLegs"))
            {
                try
                {
                    Matrix4x4[] bind = src.bindposes;
                    int hips = Find(bones, "Hips");
                    int neck = Find(bones, "Neck");
                    float unit = hips < 0 || neck < 0
                        ? 1f
                        : (bind[neck].inverse.MultiplyPoint3x4(Vector3.zero) - bind[hips].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude / 0.698f;
                    int rigid = 0;
                    foreach (List<int> plate in UvParts.NorsePlates(src, 0.0006f * unit))
                    {
                        foreach (int vi in plate)
                        {
                            if (vi < 0 || vi >= count) continue;
                            state[vi] = 1;
                            rigid++;
                        }
                    }
                    int maskCount;
                    bool[][] mask = UvParts.TriMask(src, "nbones", out maskCount);
                    if (mask != null)
                    {
                        for (int sub = 0; sub < mask.Length; sub++)
                        {
                            int[] tri = src.GetTriangles(sub);
                            for (int k = 0; k + 2 < tri.Length; k += 3)
                            {
                                if (!mask[sub][k / 3]) continue;
                                for (int corner = 0; corner < 3; corner++)
                                {
                                    int vi = tri[k + corner];
                                    if (state[vi] != 1) rigid++;
                                    state[vi] = 1;
                                }
                            }
                        }
                    }
                    Plugin.Log.LogInfo("Skirt physics: " + rigid + " vertices of the kilt's plates, bones and tags kept rigid on the hips.");
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogInfo("Skirt physics: kilt plates not found (" + ex.Message + ").");
                }
            }
            // Lining vertices per FitWarp.IsLiningVertex are fixed unless the mesh is
            // FellwalkerChest or liningfree is positive.
            int lining = 0;
            if (!src.name.Contains("FellwalkerChest") && Dev.Get(src.name, "liningfree", 0f) <= 0f)
            {
                for (int i = 0; i < count; i++)
                {
                    if (!FitWarp.IsLiningVertex(src.name, i, count)) continue;
                    state[i] = 1;
                    lining++;
                }
            }
            if (lining > 0)
                Plugin.Log.LogInfo("Skirt physics: " + lining + " lining vertices kept on the body.");
            // For VellfariChest, vertices of triangles in the vstraps and vpanel masks are fixed.
            // A missing mask is skipped.
            foreach (string maskName in src.name.Contains("VellfariChest") ? new[] { "vstraps", "vpanel" } : new string[0])
            {
                int maskCount;
                bool[][] mask = UvParts.TriMask(src, maskName, out maskCount);
                if (mask == null) continue;
                int held = 0;
                for (int sub = 0; sub < mask.Length; sub++)
                {
                    int[] tri = src.GetTriangles(sub);
                    for (int k = 0; k + 2 < tri.Length; k += 3)
                    {
                        if (!mask[sub][k / 3]) continue;
                        for (int corner = 0; corner < 3; corner++)
                        {
                            int vi = tri[k + corner];
                            if (state[vi] != 1) held++;
                            state[vi] = 1;
                        }
                    }
                }
                Plugin.Log.LogInfo("Skirt physics: " + held + " vertices of " + (maskName == "vpanel" ? "the Vellfari belt and leather panel" : "the Vellfari belt straps") + " kept on the hips.");
            }
            if (src.name.Contains("VellfariChest"))
            {
                int panelCount;
                bool[][] panel = UvParts.TriMask(src, "vpanel", out panelCount);
                int hips = Find(bones, "Hips");
                int neck = Find(bones, "Neck");
                Matrix4x4[] bind = src.bindposes;
                if (panel != null && hips >= 0 && neck >= 0)
                {
                    Vector3 hipsP = bind[hips].inverse.MultiplyPoint3x4(Vector3.zero);
                    Vector3 neckP = bind[neck].inverse.MultiplyPoint3x4(Vector3.zero);
                    Vector3 axis = (neckP - hipsP).normalized;
                    Vector3 e1 = Vector3.Cross(axis, Mathf.Abs(axis.x) < 0.9f ? Vector3.right : Vector3.forward).normalized;
                    Vector3 e2 = Vector3.Cross(axis, e1);
                    Vector3[] v = src.vertices;
                    // The lowest point of the leather panel in each of 24 sectors around the body.
                    float[] lowest = new float[24];
                    for (int s = 0; s < 24; s++) lowest[s] = float.MaxValue;
                    // The angle around the hips axis is split into 24 sectors. The double modulo
                    // keeps the index in 0..23, so an angle of exactly +π wraps to 0.
                    Func<Vector3, int> sector = q =>
                    {
                        Vector3 d = q - hipsP;
                        return (Mathf.FloorToInt((Mathf.Atan2(Vector3.Dot(d, e2), Vector3.Dot(d, e1)) + Mathf.PI) / (2f * Mathf.PI) * 24f) % 24 + 24) % 24;
                    };
                    for (int sub = 0; sub < panel.Length; sub++)
                    {
                        int[] tri = src.GetTriangles(sub);
                        for (int k = 0; k + 2 < tri.Length; k += 3)
                        {
                            if (!panel[sub][k / 3]) continue;
                            for (int corner = 0; corner < 3; corner++)
                            {
                                Vector3 p = v[tri[k + corner]];
                                int s = sector(p);
                                float h = Vector3.Dot(p - hipsP, axis);
                                if (h < lowest[s]) lowest[s] = h;
                            }
                        }
                    }
                    float unit = (neckP - hipsP).magnitude / 0.698f;
                    int held = 0;
                    for (int i = 0; i < count; i++)
                    {
                        if (state[i] != 2) continue;
                        int s = sector(v[i]);
                        // A free vertex in a sector the panel reaches is fixed when it sits above
                        // the panel's lowest point there minus vf.hold·unit, so shirt just under
                        // the panel stays on the hips.
                        if (lowest[s] != float.MaxValue && Vector3.Dot(v[i] - hipsP, axis) > lowest[s] - Dev.Get("vf.hold", 0.06f) * unit)
                        {
                            state[i] = 1;
                            held++;
                        }
                    }
                    Plugin.Log.LogInfo("Skirt physics: " + held + " vertices of the Vellfari shirt under the leather panel kept on the hips.");
                }
            }
            int[] tris = src.triangles;
            // Four passes grow a fixed border: an unused vertex that shares a triangle with a used
            // one becomes fixed. Triangles touching the cloth then have every corner valid and go
            // to the Part, and vertices still unused become Invalid and stay in Main.
            for (int pass = 0; pass < 4; pass++)
            {
                List<int> grow = new List<int>();
                for (int k = 0; k + 2 < tris.Length; k += 3)
                {
                    int a = tris[k];
                    int b = tris[k + 1];
                    int c = tris[k + 2];
                    if (state[a] == 0 && state[b] == 0 && state[c] == 0) continue;
                    if (state[a] == 0) grow.Add(a);
                    if (state[b] == 0) grow.Add(b);
                    if (state[c] == 0) grow.Add(c);
                }
                foreach (int vi in grow) state[vi] = 1;
            }
            // State 2 maps to Move, 1 to Fixed and 0 to Invalid.
            VertexAttribute[] attrs = new VertexAttribute[count];
            for (int i = 0; i < count; i++)
                attrs[i] = state[i] == 2 ? VertexAttribute.Move : state[i] == 1 ? VertexAttribute.Fixed : VertexAttribute.Invalid;
            return attrs;
        }

        /// <summary>
        /// Per side, upper and lower arm capsules are added, and with shoulders set a shoulder
        /// capsule too. A missing bone skips that capsule.
        /// </summary>
        private static List<ColliderComponent> ArmColliders(Transform[] bones, bool shoulders = false)
        {
            List<ColliderComponent> list = new List<ColliderComponent>();
            Func<string, Transform> bone = nm =>
            {
                foreach (Transform t in bones)
                    if (t != null && t.name == nm) return t;
                return null;
            };
            foreach (string side in new[] { "Left", "Right" })
            {
                AddCap(list, bone(side + "Arm"), bone(side + "ForeArm"), 0.115f, "ArmorSetClothArm");
                AddCap(list, bone(side + "ForeArm"), bone(side + "Hand"), 0.088f, "ArmorSetClothArm");
                Transform shoulder = bone(side + "Shoulder");
                Transform arm = bone(side + "Arm");
                if (shoulders && shoulder != null && arm != null)
                    AddCap(list, shoulder, arm, 0.09f, "ArmorSetCapeShoulder");
            }
            return list;
        }

        private static List<ColliderComponent> ShoulderColliders(Transform[] bones)
        {
            // Spine2 is looked up in the bone array. Without it the list stays empty.
            List<ColliderComponent> list = new List<ColliderComponent>();
            Transform spine = null;
            foreach (Transform t in bones)
            {
                if (t != null && t.name == "Spine2")
                {
                    spine = t;
                    break;
                }
            }
            if (spine == null) return list;
            // The other bones are searched below Spine2 in the transform hierarchy, not in the
            // bone array.
            Func<string, Transform> bone = nm => FindDeep(spine, nm);
            foreach (string side in new[] { "Left", "Right" })
            {
                AddCap(list, bone(side + "Shoulder"), bone(side + "Arm"), 0.065f, "ArmorSetClothShoulder");
                AddCap(list, bone(side + "Arm"), bone(side + "ForeArm"), 0.075f, "ArmorSetClothArm");
            }
            // A chest capsule from Spine2 to Neck and, when Spine2 has a parent, a torso capsule
            // from that parent.
            AddCap(list, spine, bone("Neck"), 0.1f, "ArmorSetClothChest");
            if (spine.parent != null)
                AddCap(list, spine.parent, spine, 0.125f, "ArmorSetClothTorso");
            return list;
        }

        /// <summary>
        /// Depth-first search that returns the first transform with the name, itself included.
        /// </summary>
        private static Transform FindDeep(Transform t, string nm)
        {
            if (t.name == nm) return t;
            for (int i = 0; i < t.childCount; i++)
            {
                Transform found = FindDeep(t.GetChild(i), nm);
                if (found != null) return found;
            }
            return null;
        }

        // A capsule collider between two bones, on a child of the first bone.
        private static void AddCap(List<ColliderComponent> list, Transform a, Transform b, float r, string name)
        {
            // A missing bone or bones closer than 0.0001 add nothing.
            if (a == null || b == null) return;
            Vector3 span = b.position - a.position;
            float length = span.magnitude;
            if (length < 0.0001f) return;
            // The holder child is found by name and reused. Calling again with the same bone and
            // name moves and resizes the same capsule and adds the same component to the list
            // again.
            Transform holder = a.Find(name);
            if (holder == null)
            {
                GameObject go = new GameObject(name);
                go.transform.SetParent(a, false);
                holder = go.transform;
            }
            // The holder sits midway between the bones with its local up along the span, matching
            // the Y direction set below.
            holder.position = a.position + span * 0.5f;
            holder.rotation = Quaternion.FromToRotation(Vector3.up, span / length);
            MagicaCapsuleCollider cap = holder.GetComponent<MagicaCapsuleCollider>();
            if (cap == null) cap = holder.gameObject.AddComponent<MagicaCapsuleCollider>();
            // Sizes are divided by the holder's world x scale so they hold in world units. The
            // sizes passed are the radius r and the span length plus r.
            float scale = Mathf.Max(1e-06f, Mathf.Abs(holder.lossyScale.x));
            cap.direction = MagicaCapsuleCollider.Direction.Y;
            cap.radiusSeparation = false;
            cap.alignedOnCenter = true;
            cap.center = Vector3.zero;
            cap.SetSize(r / scale, r / scale, (length + r) / scale);
            cap.UpdateParameters();
            list.Add(cap);
        }

        private static List<ColliderComponent> LegColliders(Transform[] bones, string meshName, Mesh mesh, Transform tr)
        {
            // The thigh radius per garment is used for the fallback thigh capsules and, minus
            // 0.03, for the pelvis capsule.
            float thigh = meshName.Contains("ThokufariChest") ? 0.133f
                : meshName.Contains("MirewardenChest") ? 0.124f
                : meshName.Contains("VellfariChest") ? 0.112f
                : meshName.Contains("HuldrChest") ? 0.121f
                : meshName.Contains("GlodvardChest") ? 0.12f
                : meshName.Contains("NorseBoneLegs") ? 0.13f
                : meshName.Contains("FellwalkerChest") ? 0.138f
                : 0.128f;
            Func<string, Transform> bone = nm =>
            {
                foreach (Transform t in bones)
                    if (t != null && t.name == nm) return t;
                return null;
            };
            List<ColliderComponent> list;
            // LegFit.Colliders supplies fitted thigh colliders. If it throws, two plain thigh
            // capsules are used instead.
            try
            {
                list = LegFit.Colliders(bones, mesh.bindposes, tr.localToWorldMatrix, meshName);
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Leg fit: colliders not fitted (" + ex.Message + ")");
                list = null;
            }
            bool fitted = list != null;
            if (!fitted)
            {
                list = new List<ColliderComponent>();
                AddCap(list, bone("LeftUpLeg"), bone("LeftLeg"), thigh, "ArmorSetClothLeg");
                AddCap(list, bone("RightUpLeg"), bone("RightLeg"), thigh, "ArmorSetClothLeg");
            }
            // Shin capsules and the pelvis capsule are added in both cases.
            AddCap(list, bone("LeftLeg"), bone("LeftFoot"), 0.095f, "ArmorSetClothLeg");
            AddCap(list, bone("RightLeg"), bone("RightFoot"), 0.095f, "ArmorSetClothLeg");
            AddCap(list, bone("LeftUpLeg"), bone("RightUpLeg"), thigh - 0.03f, "ArmorSetClothPelvis");
            // For NorseBoneLegs with kilt.ground positive, a plane collider is added on a reused
            // child of the character, lifted by the kilt.groundh value. Failures only log.
            if (meshName.Contains("NorseBoneLegs") && Dev.Get("kilt.ground", 0f) > 0f)
            {
                try
                {
                    Character character = tr.GetComponentInParent<Character>();
                    if (character != null)
                    {
                        Transform ground = character.transform.Find("ArmorSetClothGround");
                        if (ground == null)
                        {
                            GameObject go = new GameObject("ArmorSetClothGround");
                            go.transform.SetParent(character.transform, false);
                            ground = go.transform;
                        }
                        ground.localPosition = new Vector3(0f, Dev.Get("kilt.groundh", 0.03f), 0f);
                        ground.localRotation = Quaternion.identity;
                        MagicaPlaneCollider plane = ground.GetComponent<MagicaPlaneCollider>();
                        if (plane == null) plane = ground.gameObject.AddComponent<MagicaPlaneCollider>();
                        plane.center = Vector3.zero;
                        plane.UpdateParameters();
                        list.Add(plane);
                    }
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Kilt ground: " + ex.GetType().Name + ": " + ex.Message);
                }
            }
            if (fitted)
                Plugin.Log.LogInfo("Leg fit: " + meshName + ": " + list.Count + " leg colliders (thighs fitted to the leg armor).");
            return list;
        }
    }
}
