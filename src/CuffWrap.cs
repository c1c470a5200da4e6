/*
 * Rewrites a skinned chest mesh so the triangles near each wrist become a separate submesh with
 * its own texture. Apply is the entry point. The first time it sees a matching shared mesh, it
 * loads the cuff PNG once. Wrap then sorts the triangles by where they sit relative to hand and
 * forearm joints taken from the bind poses, copies the cuff triangles' vertices with new
 * cylindrical UVs, and appends them as the last submesh. Every later Apply on a renderer of that
 * mesh only extends the renderer's material array with a cuff material, cloned once per template
 * material.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ArmorSet
{
    // Finds the chest mesh's triangles around each wrist, moves copies of them into an extra
    // submesh with cylindrical UVs around the forearm axis, and gives that submesh its own
    // cuff texture.
    internal static class CuffWrap
    {
        // Along the arm, from the hand joint toward the forearm, in body-scaled metres.
        private const float SLo = -0.05f;
        /// <summary>
        /// With SLo, a triangle centroid counts as cuff only when its along-arm position lies
        /// strictly between -0.05 and 0.07, so the window reaches 0.05 past the hand joint and 0.07
        /// toward the forearm.
        /// </summary>
        private const float SHi = 0.07f;
        private const float MaxR = 0.1f; // largest distance from the arm axis, body-scaled

        // How many times the texture repeats around the arm.
        private const float Repeats = 2f;

        /// <summary>
        /// Meshes that were split successfully; only these get a cuff material in Apply.
        /// </summary>
        private static readonly HashSet<Mesh> Wrapped = new HashSet<Mesh>();
        /// <summary>
        /// Meshes already attempted, whether or not the split worked, so a failed or skipped mesh
        /// is never tried again.
        /// </summary>
        private static readonly HashSet<Mesh> Tried = new HashSet<Mesh>();
        /// <summary>
        /// One cuff material per template material, reused by every renderer that shares that
        /// template.
        /// </summary>
        private static readonly Dictionary<Material, Material> Mats = new Dictionary<Material, Material>();
        private static Texture2D _tex;
        /// <summary>
        /// Set on the first LoadTex call, so a missing or unreadable PNG is logged once and
        /// reported as null from then on.
        /// </summary>
        private static bool _texTried;

        public static void Apply(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null) return;
            Mesh mesh = smr.sharedMesh;
            if (!mesh.name.Contains("NoreBlackForestChest")) return;
            try
            {
                // Tried is updated before the attempt, so an exception in LoadTex or Wrap still
                // marks the mesh as tried, while Wrapped stays without it.
                if (!Tried.Contains(mesh))
                {
                    Tried.Add(mesh);
                    Texture2D t = LoadTex();
                    // The split changes the shared mesh in place, so it is done once per mesh.
                    if (t != null && mesh.isReadable && Wrap(mesh, smr.bones)) Wrapped.Add(mesh);
                }
                // Later renderers using an already split mesh go straight from here to the
                // material fix-up.
                if (!Wrapped.Contains(mesh)) return;

                Material[] mats = smr.sharedMaterials;
                // The split adds exactly one submesh, so a renderer that already has a material
                // for every submesh is left as it is. A renderer with no materials has no template
                // to clone.
                if (mats.Length >= mesh.subMeshCount || mats.Length == 0) return; // not (yet) split: leave alone
                Material template = mats[0];
                if (template == null) return;
                // The null test also catches a cached clone that has since been destroyed, because
                // Unity's equality treats a destroyed object as null; a fresh clone then replaces
                // it.
                if (!Mats.TryGetValue(template, out Material cuffMat) || cuffMat == null)
                {
                    cuffMat = new Material(template) { name = template.name + "_cuff" };
                    if (cuffMat.HasProperty("_MainTex"))
                    {
                        cuffMat.SetTexture("_MainTex", _tex);
                        // Scale and offset are reset because the clone inherits the template's
                        // tiling, which would stretch the wrapped UVs.
                        cuffMat.SetTextureScale("_MainTex", Vector2.one);
                        cuffMat.SetTextureOffset("_MainTex", Vector2.zero);
                    }
                    // The chest's normal and gloss maps belong to its own UV layout, not to the cuff's.
                    if (cuffMat.HasProperty("_BumpMap")) cuffMat.SetTexture("_BumpMap", null);
                    if (cuffMat.HasProperty("_MetallicGlossMap")) cuffMat.SetTexture("_MetallicGlossMap", null);
                    if (cuffMat.HasProperty("_UseGlossmap")) cuffMat.SetFloat("_UseGlossmap", 0f);
                    // With the gloss map removed, gloss falls back to a fixed low value.
                    if (cuffMat.HasProperty("_Glossiness")) cuffMat.SetFloat("_Glossiness", 0.15f);
                    if (cuffMat.HasProperty("_MetalGloss")) cuffMat.SetFloat("_MetalGloss", 0.15f);
                    if (cuffMat.HasProperty("_Metallic")) cuffMat.SetFloat("_Metallic", 0f);
                    Mats[template] = cuffMat;
                }
                Material[] sub = new Material[mesh.subMeshCount];
                // Existing materials keep their slots, and every slot past them gets the cuff
                // material; for example, 1 material and 2 submeshes give [mats[0], cuffMat].
                for (int i = 0; i < sub.Length; i++) sub[i] = i < mats.Length ? mats[i] : cuffMat;
                smr.sharedMaterials = sub;
            }
            catch (System.Exception e)
            {
                // The renderer's materials are assigned only as the last step, so an exception
                // leaves them unchanged.
                Plugin.Log.LogWarning("Cuff wrap: " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static Texture2D LoadTex()
        {
            if (_texTried) return _tex;
            _texTried = true;
            // The PNG is expected beside this assembly's own file.
            string dir = Path.GetDirectoryName(typeof(CuffWrap).Assembly.Location) ?? "";
            string path = Path.Combine(dir, "BlackForestCuff.png");
            if (!File.Exists(path)) { Plugin.Log.LogWarning("Cuff wrap: " + path + " not found; cuffs left as they were."); return null; }
            // The 2x2 size is only a starting size; loading the image resizes the texture to the
            // PNG's dimensions.
            var t = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true);
            if (!LoadPng(t, File.ReadAllBytes(path))) { Plugin.Log.LogWarning("Cuff wrap: could not read " + path); return null; }
            t.name = "BlackForestCuff";
            // Repeat, not clamp: the wrapped UVs run past [0,1] around the arm.
            t.wrapMode = TextureWrapMode.Repeat;
            t.filterMode = FilterMode.Trilinear;
            t.anisoLevel = 4;
            // Mipmaps are rebuilt for trilinear filtering, and the CPU copy is released because
            // the pixels are only used as a material texture afterwards.
            t.Apply(updateMipmaps: true, makeNoLongerReadable: true);
            _tex = t;
            return _tex;
        }

        // ImageConversion.LoadImage is looked up by reflection, with its exact overload.
        internal static bool LoadPng(Texture2D t, byte[] data)
        {
            const string Source = "UnityEngine.ImageConversion, UnityEngine.ImageConversionModule";
            const string Name = "LoadImage";
            // Type.GetType with an assembly-qualified name returns null when that module is not
            // loaded, and the null-conditional carries that through to the warning below.
            Type ic = Type.GetType(Source);
            MethodInfo m = ic?.GetMethod(
                Name, new[] { typeof(Texture2D), typeof(byte[]), typeof(bool) });
            if (m == null) { Plugin.Log.LogWarning("Cuff wrap: ImageConversion.LoadImage not found."); return false; }
            // markNonReadable is false so the texture stays writable for the Apply call in
            // LoadTex, which makes it non-readable itself; the bool reports whether the bytes
            // decoded.
            return (bool)m.Invoke(null, new object[] { t, data, /* markNonReadable = */ false });
        }

        /// <summary>
        /// Returns the first bone whose name matches exactly, skipping null entries, or -1; the
        /// index is also used into the bind pose array, which Wrap range-checks.
        /// </summary>
        private static int Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++) if (bones[i] != null && bones[i].name == name) return i;
            return -1;
        }

        /// <summary>
        /// Returns false without touching the mesh when the needed bones are absent or too few cuff
        /// triangles are found, and writes new vertex arrays and submeshes only after both checks
        /// pass.
        /// </summary>
        private static bool Wrap(Mesh mesh, Transform[] bones)
        {
            Matrix4x4[] bind = mesh.bindposes;
            int hips = Find(bones, "Hips"), neck = Find(bones, "Neck");
            // The bone indices also index bindposes, so both must fall inside that array.
            if (hips < 0 || neck < 0 || hips >= bind.Length || neck >= bind.Length) return false;
            // Joint locations in the mesh's own coordinates; distances are scaled by the
            // hips-to-neck length against 0.698.
            Func<int, Vector3> J = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            // For example, a hips-to-neck distance of 0.698 gives sizeK 1 and the window constants
            // apply as metres, while a body twice that length doubles every window.
            float sizeK = (J(neck) - J(hips)).magnitude / 0.698f;
            // The mesh's own up direction.
            Vector3 spine = (J(neck) - J(hips)).normalized;

            // Index 0 is the left arm and 1 the right, the same numbering cuffSide uses.
            int[] hand = { -1, -1 }, fore = { -1, -1 };
            (hand[0], fore[0], hand[1], fore[1]) = (Find(bones, "LeftHand"), Find(bones, "LeftForeArm"), Find(bones, "RightHand"), Find(bones, "RightForeArm"));
            var Hand = new Vector3[2]; var Dir = new Vector3[2];
            var Binor = new Vector3[2]; var Chord = new Vector3[2]; // axes across the arm; filled below
            var Valid = new bool[2];
            for (int i = 0; i < 2; i++)
                if (hand[i] >= 0 && fore[i] >= 0 && hand[i] < bind.Length && fore[i] < bind.Length)
                {
                    Hand[i] = J(hand[i]);
                    Dir[i] = (J(fore[i]) - Hand[i]).normalized;
                    // Chord = the spine with its along-arm part removed; the binormal is
                    // perpendicular to both.
                    Chord[i] = (spine - Dir[i] * Vector3.Dot(spine, Dir[i])).normalized;
                    // Dir and Chord are unit length and perpendicular, so this cross product is
                    // already unit length and the three form an orthonormal frame per arm.
                    Binor[i] = Vector3.Cross(Dir[i], Chord[i]);
                    Valid[i] = true;
                }
            // One arm is enough; a side without bones simply yields no cuff triangles.
            if (!(Valid[0] || Valid[1])) return false;

            var vertices = mesh.vertices;
            int oldN = vertices.Length, subs = mesh.subMeshCount;
            var tris = new List<int>[subs];
            var cuffTris = new List<int>();
            var cuffSide = new List<int>(); // 0 = left, 1 = right, same order as cuffTris
            var lo = new float[] { float.MaxValue, float.MaxValue };
            var hi = new float[] { float.MinValue, float.MinValue };
            // Each triangle goes either to its submesh list or to the cuff list, never both, so
            // cuff faces disappear from their old submeshes.
            for (int s = 0; s < subs; s++)
            {
                int[] t = mesh.GetTriangles(s);
                tris[s] = new List<int>(t.Length);
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    // Triangles are sorted by their centroid, so a triangle crossing the window
                    // edge is taken or left whole.
                    Vector3 c = (vertices[t[i]] + vertices[t[i + 1]] + vertices[t[i + 2]]) / 3f;
                    int side = -1;
                    // The left arm is tested first and the loop stops at the first match, so a
                    // centroid inside both windows goes to the left cuff.
                    for (int sd = 0; sd < 2 && side < 0; sd++)
                        if (Valid[sd])
                        {
                            Vector3 v = c - Hand[sd];
                            float along = Vector3.Dot(v, Dir[sd]) / sizeK;
                            float rad = (v - Dir[sd] * Vector3.Dot(v, Dir[sd])).magnitude / sizeK;
                            // rad is the distance from the arm axis after removing the along-arm
                            // component.
                            if (along > SLo && along < SHi && rad < MaxR) side = sd;
                        }
                    if (side < 0) { tris[s].Add(t[i]); tris[s].Add(t[i + 1]); tris[s].Add(t[i + 2]); continue; }
                    cuffTris.Add(t[i]); cuffTris.Add(t[i + 1]); cuffTris.Add(t[i + 2]);
                    cuffSide.Add(side);
                    // lo and hi track the along-arm range of every cuff vertex, not centroid, per
                    // side, so each cuff's V coordinate later runs exactly from 0 to 1.
                    for (int k = 0; k < 3; k++)
                    {
                        float along = Vector3.Dot(vertices[t[i + k]] - Hand[side], Dir[side]) / sizeK;
                        lo[side] = Mathf.Min(lo[side], along); hi[side] = Mathf.Max(hi[side], along);
                    }
                }
            }
            // Fewer than 40 cuff triangles returns false before any mesh data is changed.
            if (cuffTris.Count < 3 * 40) { Plugin.Log.LogInfo("Cuff wrap: only " + (cuffTris.Count / 3) + " cuff triangles found; left as they were."); return false; }

            var normals = mesh.normals; var tangents = mesh.tangents;
            var uv0 = mesh.uv; var uv1 = mesh.uv2; var colors = mesh.colors; var bw = mesh.boneWeights;
            var newVert = new List<Vector3>(vertices);
            var newNrm = normals != null && normals.Length == oldN ? new List<Vector3>(normals) : null;
            var newTan = tangents != null && tangents.Length == oldN ? new List<Vector4>(tangents) : null;
            // UVs are always written because the cuff needs them; without a matching uv array the
            // existing vertices get zeros.
            var newUv0 = uv0 != null && uv0.Length == oldN ? new List<Vector2>(uv0) : new List<Vector2>(new Vector2[oldN]);
            var newUv1 = uv1 != null && uv1.Length == oldN ? new List<Vector2>(uv1) : null;
            var newCol = colors != null && colors.Length == oldN ? new List<Color>(colors) : null;
            var newBW = bw != null && bw.Length == oldN ? new List<BoneWeight>(bw) : null;
            var cuffIdx = new List<int>(cuffTris.Count);
            var wrappedUV = new Vector2[3];
            // Cuff vertices are never shared: each cuff triangle gets three new vertices appended
            // after the originals, so its UVs can differ from its neighbours' along the seam.
            for (int ti = 0; ti < cuffTris.Count; ti += 3)
            {
                int sd = cuffSide[ti / 3];
                // The span is floored at 0.01 so a cuff with almost no length does not divide by
                // zero.
                float z0 = lo[sd], span = Mathf.Max(0.01f, hi[sd] - z0); // per-cuff along-arm span
                for (int k = 0; k < 3; k++)
                {
                    Vector3 v = vertices[cuffTris[ti + k]] - Hand[sd];
                    float along = Vector3.Dot(v, Dir[sd]) / sizeK;
                    // Around the arm: the angle in the plane across the arm.
                    float around = Mathf.Atan2(Vector3.Dot(v, Binor[sd]), Vector3.Dot(v, Chord[sd]));
                    if (sd == 1) around = -around; // mirror the right cuff so it reads like the left
                    wrappedUV[k] = new Vector2((around / (2f * Mathf.PI) + 0.5f) * Repeats, (along - z0) / span);
                }
                // a triangle whose corners straddle the angle's branch cut: move its low corners up one turn
                float uMax = Mathf.Max(wrappedUV[0].x, Mathf.Max(wrappedUV[1].x, wrappedUV[2].x));
                float uMin = Mathf.Min(wrappedUV[0].x, Mathf.Min(wrappedUV[1].x, wrappedUV[2].x));
                // A spread of more than half of Repeats means the triangle crosses the ±π seam;
                // for example, U values 1.95, 1.9 and 0.05 become 1.95, 1.9 and 2.05, and repeat
                // wrapping maps 2.05 back onto 0.05.
                if (uMax - uMin > Repeats * 0.5f)
                    for (int k = 0; k < 3; k++) if (wrappedUV[k].x < Repeats * 0.5f) wrappedUV[k].x += Repeats;
                for (int k = 0; k < 3; k++)
                {
                    int src = cuffTris[ti + k];
                    // dst is the new vertex's index, added to cuffIdx in the same corner order so
                    // the triangle's winding is kept.
                    int dst = newVert.Count;
                    newVert.Add(vertices[src]);
                    if (newNrm != null) newNrm.Add(normals[src]);
                    if (newTan != null) newTan.Add(tangents[src]);
                    newUv0.Add(wrappedUV[k]);
                    if (newUv1 != null) newUv1.Add(uv1[src]);
                    if (newCol != null) newCol.Add(colors[src]);
                    if (newBW != null) newBW.Add(bw[src]);
                    cuffIdx.Add(dst);
                }
            }

            Bounds bounds = mesh.bounds;
            // More vertices than 16-bit indices can address: switch to 32-bit indices.
            if (newVert.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            // Vertices are assigned first because the other per-vertex arrays must match their
            // count.
            mesh.vertices = newVert.ToArray();
            if (newNrm != null) mesh.normals = newNrm.ToArray();
            if (newTan != null) mesh.tangents = newTan.ToArray();
            mesh.uv = newUv0.ToArray();
            if (newUv1 != null) mesh.uv2 = newUv1.ToArray();
            if (newCol != null) mesh.colors = newCol.ToArray();
            if (newBW != null) mesh.boneWeights = newBW.ToArray();
            // Raising subMeshCount keeps the old submesh slots; each is then overwritten with its
            // reduced triangle list, and the new last slot receives the cuff triangles.
            mesh.subMeshCount = subs + 1;
            for (int s = 0; s < subs; s++) mesh.SetTriangles(tris[s], s);
            mesh.SetTriangles(cuffIdx, subs);
            mesh.bounds = bounds; // positions unchanged; keep the authored bounds
            Plugin.Log.LogInfo("Cuff wrap: " + mesh.name + ": " + (cuffTris.Count / 3) + " cuff triangles wrapped in their own leather texture.");
            return true;
        }
    }
}
