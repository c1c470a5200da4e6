/*
 * Cuts, hides and reshapes the character's skinned body mesh so skin stays under custom armor, and
 * builds helper meshes that fill the gaps between armor and body. A Harmony postfix on
 * VisEquipment's update method calls Apply. Apply first syncs the leg and chest underlays, collar
 * skin, neck wrap and throat bib as sibling objects of the body renderer. It then builds a bit
 * mask of wanted cuts from the worn leg, helmet and chest hashes and swaps the body to the
 * matching cut mesh. MakeCut turns an original mesh and a mask into a trimmed and deformed copy,
 * stored in static dictionaries keyed by original and mask; OriginalOf and MaskOf map each copy
 * back, so a cut is never cut again. All state is static and shared by every VisEquipment, and an
 * error in the main path sets _broken, which turns the feature off for the session.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;

namespace ArmorSet
{
    // Body cutting: cuts the parts of the body that a piece of armor covers out of the character's
    // body mesh, and deforms them so the armor's edges sit against the body's outline.
    internal static class BodyCut
    {
        /// <summary>
        /// Item names whose StableHash is compared with the hashes VisEquipment keeps for the worn
        /// legs and helmet. LegsItemId also selects the Norse leg underlay, the high leg cut and
        /// the kept crotch strip in Apply.
        /// </summary>
        internal const string LegsItemId = "ArmorNorseBoneLegs";
        internal const string HelmItemId = "HelmetNorseBone";
        /// <summary>
        /// A neck profile number from NeckFit.ProfileFor is stored in the cut mask shifted left by
        /// this many bits, above the single-bit flags, and read back with what &gt;&gt;
        /// NeckProfileShift. Profile 3, for example, is stored as 3 &lt;&lt; 20 = 3145728, so masks
        /// with different profiles get different cached cuts.
        /// </summary>
        private const int NeckProfileShift = 20;
        /// <summary>
        /// Cut flags, one bit each, OR-ed into the mask that Apply hands to MakeCut. The mask is
        /// also half of the cache key, so every distinct mix of flags gets its own cut mesh: legs
        /// plus high legs plus crotch keep is 1 + 64 + 128 = 193. The highest flag, CutWristLong,
        /// is bit 19, which leaves bit 20 and up for the neck profile.
        /// </summary>
        private const int CutLegs = 1;
        private const int CutHead = 2;
        private const int CutTorso = 4;
        private const int CutCrown = 8;
        private const int CutHands = 16;
        private const int CutFace = 32;
        private const int CutHighLegs = 64;
        private const int CutKeepCrotch = 128;
        private const int CutNeckIn = 256;
        private const int CutShortChest = 512;
        private const int CutBrow = 1024;
        private const int CutCrownFlat = 2048;
        private const int CutEarsIn = 4096;
        private const int CutNeckTight = 8192;
        private const int CutNoFloor = 16384;
        private const int CutNeckSmall = 32768;
        private const int CutNeckTuckDeep = 65536;
        private const int CutNeckRingIn = 131072;
        private const int CutVanilla = 262144;
        private const int CutWristLong = 524288;
        /// <summary>
        /// Heights here are fractions of the body's extent along the up axis, 0 at the feet end and
        /// 1 at the other, as MakeCut computes h. With CutHighLegs the leg cut line is at least
        /// 0.56, even when the configured fraction is lower.
        /// </summary>
        private const float HighLegsCutFraction = 0.56f;
        /// <summary>
        /// The kept crotch box around the hip sockets, in multiples of bodyLen (the vertex height
        /// span divided by 1.9): half its width across, half its depth front to back, and the band
        /// from CrotchKeepAbove to CrotchKeepBelow under the socket line.
        /// </summary>
        private const float CrotchKeepHalfWidth = 0.06f;
        private const float CrotchKeepHalfDepth = 0.17f;
        private const float CrotchKeepAbove = 0.04f;
        private const float CrotchKeepBelow = 0.235f;
        /// <summary>
        /// NeckIn's band: the inward pull is largest near the bottom and falls to nothing at
        /// NeckInHigh. NeckInAmount is the largest share of the horizontal distance to the centre
        /// line that is removed.
        /// </summary>
        private const float NeckInLow = 0.78f;
        private const float NeckInHigh = 0.845f;
        private const float NeckInAmount = 0.3f;
        /// <summary>
        /// Head cut heights for the brow and crown flags and the height below which CutShortChest
        /// keeps spine skin.
        /// </summary>
        private const float BrowCutFraction = 0.9732f;
        private const float ShortChestKeepBelow = 0.634f;
        private const float CrownCutFraction = 0.9653f;
        /// <summary>
        /// Above CrownFlatFrom the height left above that line is scaled by CrownFlatKeep. A vertex
        /// at h 1.0 ends at 0.9568 + 0.0432 × 0.3 ≈ 0.9698, so the top of the head is squashed
        /// rather than cut.
        /// </summary>
        private const float CrownFlatFrom = 0.9568f;
        private const float CrownFlatKeep = 0.3f;
        /// <summary>
        /// The ear band in height. EarsFrom is the sideways distance from the head bone, in
        /// bodyLen, that is left alone, and EarsKeep is the share of the distance beyond it that
        /// remains.
        /// </summary>
        private const float EarsLow = 0.8968f;
        private const float EarsHigh = 0.9521f;
        private const float EarsFrom = 0.06f;
        private const float EarsKeep = 0.25f;

        /// <summary>
        /// Field accessors into VisEquipment that read and write the hashes of the worn chest, legs
        /// and helmet and fetch the body renderer. _chestHash and _helmHash may stay null when
        /// their field is missing, so every use checks them first; _legHash and _bodyModel must
        /// exist or Install marks the feature broken.
        /// </summary>
        private static AccessTools.FieldRef<VisEquipment, int> _chestHash;
        private static AccessTools.FieldRef<VisEquipment, int> _legHash;
        private static AccessTools.FieldRef<VisEquipment, int> _helmHash;
        private static AccessTools.FieldRef<VisEquipment, SkinnedMeshRenderer> _bodyModel;
        /// <summary>
        /// The reflected m_models array field, whose elements carry an m_mesh field; SyncModels
        /// rewrites those meshes so they match the body. Null when the field is missing, in which
        /// case only the renderer is swapped.
        /// </summary>
        private static FieldInfo _models;
        /// <summary>
        /// Once set, Postfix and WarmChest return at once for the rest of the session.
        /// </summary>
        private static bool _broken;
        /// <summary>
        /// Helper object and mesh names are these prefixes plus an armor name. The Sync methods
        /// find, reuse and hide their earlier objects by these names, so the names must stay unique
        /// among the body's siblings.
        /// </summary>
        private const string UnderName = "ArmorSetLegUnderlay";
        /// <summary>
        /// The fur texture, loaded from disk or generated once, then shared by every material
        /// FurMaterial makes.
        /// </summary>
        private static Texture2D _furTex;
        private const string ChestUnderName = "ArmorSetChestUnderlay";
        /// <summary>
        /// Counts SyncChestUnderlay calls spent waiting for SkinCover's poke data. It is static, so
        /// every character adds to the same count.
        /// </summary>
        private static int _underWait;
        private const string ThroatBibName = "ArmorSetThroatBib";
        private const string NeckWrapName = "ArmorSetNeckWrap";
        private const string CollarSkinName = "ArmorSetCollarSkin_";
        /// <summary>
        /// Base64 text of a 64 × 64 bit mask (4096 bits, 512 bytes) over the Glodvard coat's
        /// texture, unpacked by UvMask most significant bit first.
        /// </summary>
        private const string GlodvardUvMask = "N7p/+C8Fz3rz477uvQn6dmB/4TwsQvff/P/+d/7+XW//v//hPYhvzmf/m/9xfGjve7+dz6+8TnnX88z/n/xvcB8mBP/f/+J73Tts/9xP/ETx8eVv/9/+SyDp5mb/+/x6zK/+N/t/P6Hdv9+7f/8PfP9/3vv//w/+yvfP84v5n3Ny1//6T/0J/+7zk/5v/AX9fjfx9UO8h+dxdN5xvy//4kDZ9nM/7efy9l+n0/9s7/a8z8HzaJjvf5+OkSd7wzY8POHbj/83Py+4cd1hz8E/f32P/PfrzT9f3M/+0/f4R99z9v7f9+nP+W////3+5///I9/v//9v//+HtP7x/z//lWOw//3/P/gRMz//fvx33spXK/0J/3/4glXu5c5/n/j/n57z1nz///+j7+GbrP58jc/qwF/Y/veePwbc5/ns//kmNvfn+/3/AeqH9vN7/b/iL4e+Nnv5/Dzv574/f/v9fpYn/z/r/f/0Z5aTl//9o+RVxyuX//3z/sv+4/5f//f+Y83Q/4//9nuh75793/z/fMxjz/ub/O/+bOTf//////51tc/OfvGH/xU6/9x//IUnxT/P3v0O3jid73n8fzJeeIfwa5+m/9/74eHnZ8fOnSE9nYb/jkzn3+GRxZf/HDnTfwe0f+yUvso7PX5meZ/DYs+FanIjaR5Ox+6T/TKfnE8=";
        /// <summary>
        /// Lap timing state: Postfix points _lapWatch at its own stopwatch, and _lastLap holds the
        /// elapsed milliseconds at the previous Lap call.
        /// </summary>
        private static Stopwatch _lapWatch;
        private static long _lastLap;

        /// <summary>
        /// Maps a cut mesh back to the mesh it was cut from. A mesh that is not a cut, or whose
        /// recorded original is null, comes back unchanged, and null stays null.
        /// </summary>
        internal static Mesh OriginalBody(Mesh cur)
        {
            if (cur == null) return null;
            return OriginalOf.TryGetValue(cur, out var orig) && orig != null ? orig : cur;
        }

        /// <summary>
        /// True when bone j exists and its name contains Neck, Head or Jaw. A null array, a
        /// negative or out-of-range index, or a null bone counts as not neckish.
        /// </summary>
        private static bool NeckishBone(Transform[] bones, int j)
        {
            if (bones == null || j < 0 || j >= bones.Length || bones[j] == null) return false;
            string name = bones[j].name;
            return name.Contains("Neck") || name.Contains("Head") || name.Contains("Jaw");
        }

        // Pulls a neck vertex towards the neck's centre line in the band just under the head.
        private static void NeckIn(ref Vector3[] moved, Vector3[] verts, int i, float h, int axis, Vector3 centre)
        {
            // With Plugin.NeckFull on, the neck is left to the neck zone handling in MakeCut, so
            // this pull does nothing.
            if (Plugin.NeckFull) return;
            if (h < 0.76f || h >= NeckInHigh) return;
            // The pull fades out linearly from NeckInLow up to NeckInHigh and fades in over 0.02
            // above 0.76. At h 0.80 it is 0.3 × (0.045 / 0.065) × 1 ≈ 0.21, so the vertex loses
            // about 21% of its horizontal distance to the centre line. Below 0.78 the first factor
            // clamps to 1.
            float amount = NeckInAmount * Mathf.Clamp01((NeckInHigh - h) / (NeckInHigh - NeckInLow)) * Mathf.Clamp01((h - 0.76f) / 0.02f);
            if (amount <= 0f) return;
            // moved is made only when the first vertex actually moves, as a full copy of verts.
            // Untouched vertices keep their positions, and callers can tell whether anything moved
            // by whether it is still null.
            if (moved == null) moved = (Vector3[])verts.Clone();
            var off = verts[i] - centre;
            // Only the horizontal offset shrinks: the up component is zeroed before scaling and
            // the original height is put back afterwards, so the vertex slides straight in towards
            // the line.
            off[axis] = 0f;
            var p = centre + off * (1f - amount);
            p[axis] = verts[i][axis];
            moved[i] = p;
        }

        /// <summary>
        /// Like OriginalBody, but returns whatever is stored whenever the mesh has an entry.
        /// Callers use it to reach the uncut mesh that every cache here is keyed by.
        /// </summary>
        public static Mesh Original(Mesh m)
        {
            return m != null && OriginalOf.TryGetValue(m, out var orig) ? orig : m;
        }

        public static void Install(Harmony harmony)
        {
            try
            {
                // The legs hash and body model are required, and if either lookup throws, the
                // outer catch sets _broken. The helmet and chest hashes are optional and are left
                // null when their fields are missing.
                _legHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
                try { _helmHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentHelmetItemHash"); }
                catch (Exception) { _helmHash = null; }
                try { _chestHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentChestItemHash"); }
                catch (Exception) { _chestHash = null; }
                _bodyModel = AccessTools.FieldRefAccess<VisEquipment, SkinnedMeshRenderer>("m_bodyModel");
                _models = typeof(VisEquipment).GetField("m_models", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                MethodInfo target = null;
                // Tries the update method names in this order and hooks the first parameterless
                // instance method found. If none exists, the method only logs and returns, without
                // marking the feature broken.
                foreach (string name in new[] { "UpdateVisuals", "UpdateEquipmentVisuals", "LateUpdate", "Update" })
                {
                    target = typeof(VisEquipment).GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    if (target != null) break;
                }
                if (target == null)
                {
                    Plugin.Log.LogWarning("Body hiding: no VisEquipment update method found; the body stays visible under the legs.");
                    return;
                }
                // Postfix is private and static, so it is found by name through reflection;
                // renaming it breaks the hook.
                harmony.Patch(target, postfix: new HarmonyMethod(typeof(BodyCut).GetMethod("Postfix", BindingFlags.Static | BindingFlags.NonPublic)));
                Plugin.Log.LogInfo("Body hiding: hooked VisEquipment." + target.Name + (_models == null ? " (m_models not found; using the renderer only)" : ""));
            }
            catch (Exception e)
            {
                _broken = true;
                Plugin.Log.LogWarning("Body hiding could not be set up; the body stays visible under the legs: " + e.Message);
            }
        }

        // A copy of the body's hips and thighs drawn a little inside the skin in the legs' colour,
        // so no gap shows between trousers and body.
        private static void SyncUnderlay(VisEquipment vis, SkinnedMeshRenderer body, bool wanted, string legsName, float inset, Vector2 texel, bool fur = false)
        {
            // Helper objects are siblings of the body renderer under its parent, or its children
            // when it has no parent, so they share its transform space.
            var parent = body.transform.parent != null ? body.transform.parent : body.transform;
            // Every other leg underlay is switched off first, so moving from one pair of legs to
            // another never leaves two showing. When wanted is false, legsName is empty and every
            // leg underlay differs from the bare prefix, so all of them go off.
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                if (child.name.StartsWith(UnderName) && child.name != UnderName + legsName && child.gameObject.activeSelf)
                    child.gameObject.SetActive(false);
            }
            if (!wanted) return;
            // An object built earlier for the same legs is only switched back on; its mesh and
            // material are not rebuilt or refreshed.
            var existing = parent.Find(UnderName + legsName);
            if (existing != null)
            {
                if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
                return;
            }
            Material legMat = null;
            // The legs' material comes from the first other skinned renderer whose mesh or main
            // texture name contains legsName, case-insensitive. Without one nothing is built, and
            // the search repeats on the next update until the legs' renderer appears.
            foreach (var r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r == null || r == body || r.sharedMaterial == null) continue;
                string meshName = r.sharedMesh != null ? r.sharedMesh.name : "";
                string texName = r.sharedMaterial.mainTexture != null ? r.sharedMaterial.mainTexture.name : "";
                if (meshName.IndexOf(legsName, StringComparison.OrdinalIgnoreCase) >= 0 || texName.IndexOf(legsName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    legMat = r.sharedMaterial;
                    break;
                }
            }
            if (legMat == null) return;
            var orig = Original(body.sharedMesh);
            // A mesh that is not readable from script cannot be copied, so no underlay is built.
            if (orig == null || !orig.isReadable) return;
            // Cached per original body mesh and armor name in UnderMesh, which SyncChestUnderlay
            // shares; the leg and chest names passed in never coincide. A failed build stores
            // null, so that pair is not tried again.
            var key = new KeyValuePair<Mesh, string>(orig, legsName);
            if (!UnderMesh.TryGetValue(key, out var mesh))
            {
                mesh = null;
                var bones = body.bones;
                var bw = orig.boneWeights;
                var verts = orig.vertices;
                var nrm = orig.normals;
                var bind = orig.bindposes;
                int hips = Array.FindIndex(bones, b => b != null && b.name == "Hips");
                int neck = Array.FindIndex(bones, b => b != null && b.name == "Neck");
                // Building needs one bone weight per vertex and both the Hips and Neck bones
                // inside the bind pose range.
                if (bw != null && bw.Length == verts.Length && hips >= 0 && neck >= 0 && hips < bind.Length && neck < bind.Length)
                {
                    // unit is the bind-pose distance from Hips to Neck divided by 0.698, so inset
                    // and the other sizes scale with the skeleton. The inverse bind pose applied
                    // to the origin gives a bone's rest position in mesh space.
                    float unit = (bind[neck].inverse.MultiplyPoint3x4(Vector3.zero) - bind[hips].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude / 0.698f;
                    var keep = new bool[verts.Length];
                    for (int k = 0; k < verts.Length; k++)
                    {
                        // Vertices are chosen by boneIndex0 only, not by the largest weight. The
                        // hips and both upper legs always count; for the Norse legs the Dev value
                        // norse.kilt decides whether Spine or the lower legs are added.
                        int bi0 = bw[k].boneIndex0;
                        string name = bi0 >= 0 && bi0 < bones.Length && bones[bi0] != null ? bones[bi0].name : "";
                        keep[k] = name == "Hips" || name == "LeftUpLeg" || name == "RightUpLeg"
                            || (legsName == "NorseBoneLegs" && name == "Spine" && Dev.Get("norse.kilt", 0f) > 0f)
                            || (legsName == "NorseBoneLegs" && Dev.Get("norse.kilt", 0f) <= 0f && (name == "LeftLeg" || name == "RightLeg"));
                    }
                    var tris = orig.triangles;
                    var kept = new List<int>(tris.Length / 2);
                    // A triangle stays only when all three corners are kept, so the underlay ends
                    // cleanly at the edges of the chosen bone regions.
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        if (keep[tris[t]] && keep[tris[t + 1]] && keep[tris[t + 2]])
                        {
                            kept.Add(tris[t]); kept.Add(tris[t + 1]); kept.Add(tris[t + 2]);
                        }
                    }
                    // Each vertex moves inward along its normal by inset × unit; with missing or
                    // mismatched normals the positions stay as they are.
                    var inner = new Vector3[verts.Length];
                    bool haveNormals = nrm != null && nrm.Length == verts.Length;
                    for (int k = 0; k < verts.Length; k++)
                        inner[k] = haveNormals ? verts[k] - nrm[k].normalized * (inset * unit) : verts[k];
                    // Every vertex gets the same texture coordinate, so the whole underlay shows
                    // the single colour of the legs' texture at texel.
                    var uvs = new Vector2[verts.Length];
                    for (int k = 0; k < uvs.Length; k++) uvs[k] = texel;
                    mesh = new Mesh { name = UnderName + legsName };
                    mesh.vertices = inner;
                    if (haveNormals) mesh.normals = nrm;
                    mesh.uv = uvs;
                    // The body's own bone weights and bind poses are reused, so with the same
                    // bones assigned the underlay bends exactly with the body.
                    mesh.boneWeights = bw;
                    mesh.bindposes = bind;
                    mesh.triangles = kept.ToArray();
                    mesh.RecalculateBounds();
                    // With fur, FurUv remaps the whole mesh; a failure there is logged and the
                    // flat single-texel mesh is kept.
                    if (fur)
                    {
                        try
                        {
                            FurUv(mesh, bind[hips].inverse.MultiplyPoint3x4(Vector3.zero), bind[neck].inverse.MultiplyPoint3x4(Vector3.zero));
                        }
                        catch (Exception e)
                        {
                            Plugin.Log.LogWarning("Leg underlay: fur mapping: " + e.GetType().Name + ": " + e.Message);
                        }
                    }
                    Plugin.Log.LogInfo("Leg underlay: " + (kept.Count / 3) + " triangles of the body's hips and thighs drawn " + (inset * 100f).ToString("0.0") + " cm inside the skin under " + legsName + ".");
                }
                UnderMesh[key] = mesh;
            }
            if (mesh == null) return;
            // The new object copies the body's layer and local transform, takes the body's bones,
            // root bone and local bounds, and is skinned every frame even when off screen.
            var go = new GameObject(UnderName + legsName) { layer = body.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = body.transform.localPosition;
            go.transform.localRotation = body.transform.localRotation;
            go.transform.localScale = body.transform.localScale;
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = body.bones;
            smr.rootBone = body.rootBone;
            smr.sharedMaterial = fur ? FurMaterial(legMat) : legMat;
            smr.localBounds = body.localBounds;
            smr.updateWhenOffscreen = true;
        }

        /// <summary>
        /// An integer hash of a cell and seed. The multiplications overflow and wrap in the default
        /// unchecked context, and the low 24 bits are scaled into 0..1.
        /// </summary>
        private static float FurHash(int x, int y, int seed)
        {
            int h = x * 374761393 + y * 668265263 + seed * 1274126177;
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            return (uint)((h ^ (int)((uint)h >> 16)) & 0xFFFFFF) / 16777215f;
        }

        // Tileable value noise with a period of px by py cells.
        private static float FurNoise(float x, float y, int px, int py, int seed)
        {
            // Value noise: the four corner hashes are blended with a smoothstep of the fractional
            // parts, 3f² − 2f³, so the slope is zero at cell edges.
            int ix = Mathf.FloorToInt(x);
            int iy = Mathf.FloorToInt(y);
            float fx = x - ix;
            float fy = y - iy;
            fx = fx * fx * (3f - 2f * fx);
            fy = fy * fy * (3f - 2f * fy);
            // Cell indices wrap with ((i % p) + p) % p so negative ones wrap too: with px 48, ix
            // −1 gives 47, and x1 wraps from 47 back to 0. That makes the pattern tile every px by
            // py cells, which matches the texture's Repeat wrap mode.
            int x0 = (ix % px + px) % px;
            int x1 = (x0 + 1) % px;
            int y0 = (iy % py + py) % py;
            int y1 = (y0 + 1) % py;
            float a = FurHash(x0, y0, seed);
            float b = FurHash(x1, y0, seed);
            float c = FurHash(x0, y1, seed);
            float d = FurHash(x1, y1, seed);
            return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
        }

        /// <summary>
        /// One fur material per source leg material, kept in FurMats. The texture is
        /// tex/NorseThighFur.png next to the mod's assembly, or a generated 256 × 256 pattern when
        /// the file is missing or fails to load.
        /// </summary>
        internal static Material FurMaterial(Material legMat)
        {
            if (legMat == null) return null;
            if (FurMats.TryGetValue(legMat, out var mat) && mat != null) return mat;
            if (_furTex == null)
            {
                try
                {
                    // A missing file is not an error; exceptions are logged and fall through to
                    // the generated texture. Once _furTex is set by either path, the file is not
                    // looked for again.
                    string path = Path.Combine(Path.GetDirectoryName(typeof(BodyCut).Assembly.Location) ?? "", "tex", "NorseThighFur.png");
                    if (File.Exists(path))
                    {
                        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true);
                        if (CuffWrap.LoadPng(tex, File.ReadAllBytes(path)))
                        {
                            tex.name = "ArmorSetNorseThighFur";
                            tex.wrapMode = TextureWrapMode.Repeat;
                            tex.filterMode = FilterMode.Trilinear;
                            tex.anisoLevel = 4;
                            // Apply(true, true) builds the mipmaps and then makes the texture
                            // unreadable from script, releasing its CPU copy.
                            tex.Apply(true, true);
                            _furTex = tex;
                            Plugin.Log.LogInfo("Fur under the kilt: layered fur texture " + tex.width + "x" + tex.height + " loaded.");
                        }
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Fur under the kilt: " + e.Message);
                }
            }
            if (_furTex == null)
            {
                // No texture file: a generated hide pattern instead.
                var pixels = new Color[256 * 256];
                var dark = new Color(0.235f, 0.165f, 0.118f);
                var mid = new Color(0.385f, 0.283f, 0.196f);
                var light = new Color(0.5f, 0.39f, 0.29f);
                for (int row = 0; row < 256; row++)
                {
                    for (int col = 0; col < 256; col++)
                    {
                        float u = col / 256f;
                        float v = row / 256f;
                        // tone mixes three noise octaves weighted 0.55, 0.3 and 0.15, so it stays
                        // in 0..1. The first two have more cells across u than along v, which
                        // stretches the blobs along v. streak is a further octave, stretched even
                        // more, whose peaks above 0.82 lighten the colour.
                        float tone = 0.55f * FurNoise(u * 48f, v * 6f, 48, 6, 1) + 0.3f * FurNoise(u * 96f, v * 12f, 96, 12, 2) + 0.15f * FurNoise(u * 8f, v * 8f, 8, 8, 3);
                        float streak = FurNoise(u * 128f, v * 4f, 128, 4, 4);
                        // tone below 0.5 runs from dark to mid and above it from mid to light;
                        // tone 0.25 lands halfway between dark and mid.
                        var c = tone < 0.5f ? Color.Lerp(dark, mid, tone * 2f) : Color.Lerp(mid, light, (tone - 0.5f) * 2f);
                        // A streak of 0.9 moves the colour (0.9 − 0.82) × 3 = 0.24 of the way to
                        // light.
                        if (streak > 0.82f) c = Color.Lerp(c, light, (streak - 0.82f) * 3f);
                        c.a = 1f;
                        pixels[row * 256 + col] = c;
                    }
                }
                var gen = new Texture2D(256, 256, TextureFormat.RGBA32, true);
                gen.name = "ArmorSetUnderlayHide";
                gen.wrapMode = TextureWrapMode.Repeat;
                gen.filterMode = FilterMode.Trilinear;
                gen.anisoLevel = 4;
                _furTex = gen;
                _furTex.SetPixels(pixels);
                // Apply(true, false) builds mipmaps and keeps the generated texture readable.
                _furTex.Apply(true, false);
            }
            // The copy keeps the legs' shader and settings; its main texture becomes the fur and
            // its normal map is cleared, so the legs' bumps do not show on the fur.
            mat = new Material(legMat) { name = legMat.name + "_underlay" };
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", _furTex);
            if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
            FurMats[legMat] = mat;
            return mat;
        }

        // Unwelds the mesh and maps it cylindrically around the hips-to-neck axis.
        internal static void FurUv(Mesh mesh, Vector3 hipsP, Vector3 neckP)
        {
            // Each triangle corner gets its own vertex, so the seam shift below can move one
            // triangle's coordinates without touching its neighbours. The new index buffer is
            // simply 0, 1, 2 and so on.
            var axis = neckP - hipsP;
            float unit = axis.magnitude / 0.698f;
            axis.Normalize();
            // side is perpendicular to the hips-to-neck axis. It is built from world right unless
            // the axis lies nearly along x, where forward is used so the cross product cannot
            // vanish; fwd completes the right-angled frame.
            var side = Vector3.Cross(axis, Mathf.Abs(axis.x) < 0.9f ? Vector3.right : Vector3.forward).normalized;
            var fwd = Vector3.Cross(axis, side);
            var verts = mesh.vertices;
            var nrm = mesh.normals;
            var bw = mesh.boneWeights;
            var tris = mesh.triangles;
            var bind = mesh.bindposes;
            int count = tris.Length;
            var outVerts = new Vector3[count];
            var outNrm = new Vector3[count];
            var outBw = new BoneWeight[count];
            var outUv = new Vector2[count];
            var outTris = new int[count];
            bool haveNormals = nrm != null && nrm.Length == verts.Length;
            for (int t = 0; t + 2 < count; t += 3)
            {
                var around = new float[3];
                for (int c = 0; c < 3; c++)
                {
                    int vi = tris[t + c];
                    outVerts[t + c] = verts[vi];
                    // Without usable normals, each corner takes the axis direction as its normal.
                    outNrm[t + c] = haveNormals ? nrm[vi] : axis;
                    outBw[t + c] = bw[vi];
                    outTris[t + c] = t + c;
                    var rel = verts[vi] - hipsP;
                    // u is the angle around the axis in turns times 4, so the texture repeats four
                    // times around the body. v is the height along the axis in steps of 0.3 ×
                    // unit.
                    around[c] = Mathf.Atan2(Vector3.Dot(rel, fwd), Vector3.Dot(rel, side)) / 6.2831855f * 4f;
                    outUv[t + c] = new Vector2(around[c], Vector3.Dot(rel, axis) / unit / 0.3f);
                }
                // A triangle crossing the atan2 jump from −2 to +2 would span almost 4 in u and
                // smear the whole texture across itself. When its span exceeds 2, the low corners
                // are lifted by a full turn of 4: corners at −1.9, −1.8 and 1.9 become 2.1, 2.2
                // and 1.9.
                float min = Mathf.Min(around[0], Mathf.Min(around[1], around[2]));
                if (Mathf.Max(around[0], Mathf.Max(around[1], around[2])) - min > 2f)
                {
                    for (int c = 0; c < 3; c++)
                        if (around[c] < min + 2f) outUv[t + c].x += 4f;
                }
            }
            // The bounds are saved before Clear and put back afterwards, since the positions
            // themselves do not change.
            var bounds = mesh.bounds;
            mesh.Clear();
            mesh.vertices = outVerts;
            mesh.normals = outNrm;
            mesh.uv = outUv;
            mesh.boneWeights = outBw;
            mesh.bindposes = bind;
            mesh.triangles = outTris;
            mesh.bounds = bounds;
        }

        // The throat in front of the Fellwalker helmet's neck wrap, drawn in the scarf's colour.
        private static void SyncThroatBib(VisEquipment vis, SkinnedMeshRenderer body, bool wanted)
        {
            // There is only one bib object, so unlike the underlays it is simply shown or hidden
            // by its name.
            var parent = body.transform.parent != null ? body.transform.parent : body.transform;
            var existing = parent.Find(ThroatBibName);
            if (!wanted)
            {
                if (existing != null && existing.gameObject.activeSelf) existing.gameObject.SetActive(false);
                return;
            }
            if (existing != null)
            {
                if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
                return;
            }
            Material scarf = null;
            // Searches every renderer, skinned or with a MeshFilter, for one whose mesh or main
            // texture name contains FellwalkerHelm, and takes its material as the scarf.
            foreach (var r in vis.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null || r == body || r.sharedMaterial == null) continue;
                var skinned = r as SkinnedMeshRenderer;
                var filter = r.GetComponent<MeshFilter>();
                string meshName = skinned != null && skinned.sharedMesh != null ? skinned.sharedMesh.name
                    : filter != null && filter.sharedMesh != null ? filter.sharedMesh.name : "";
                string texName = r.sharedMaterial.mainTexture != null ? r.sharedMaterial.mainTexture.name : "";
                if (meshName.IndexOf("FellwalkerHelm", StringComparison.OrdinalIgnoreCase) >= 0 || texName.IndexOf("FellwalkerHelm", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    scarf = r.sharedMaterial;
                    break;
                }
            }
            if (scarf == null) return;
            var orig = Original(body.sharedMesh);
            if (orig == null || !orig.isReadable) return;
            // Cached per original body mesh in BibMesh, including a failed null result.
            if (!BibMesh.TryGetValue(orig, out var mesh))
            {
                mesh = null;
                var bones = body.bones;
                var bw = orig.boneWeights;
                var verts = orig.vertices;
                var nrm = orig.normals;
                var bind = orig.bindposes;
                int hips = Array.FindIndex(bones, b => b != null && b.name == "Hips");
                int neck = Array.FindIndex(bones, b => b != null && b.name == "Neck");
                int foot = Array.FindIndex(bones, b => b != null && b.name == "LeftFoot");
                int toe = Array.FindIndex(bones, b => b != null && b.name == "LeftToeBase");
                int headIdx = Array.FindIndex(bones, b => b != null && b.name == "Head");
                // Needs normals and bone weights for every vertex, plus the Hips, Neck, LeftFoot,
                // LeftToeBase and Head bones.
                if (bw != null && bw.Length == verts.Length && nrm != null && nrm.Length == verts.Length && hips >= 0 && neck >= 0 && foot >= 0 && toe >= 0 && headIdx >= 0)
                {
                    Func<int, Vector3> at = idx => bind[idx].inverse.MultiplyPoint3x4(Vector3.zero);
                    float unit = (at(neck) - at(hips)).magnitude / 0.698f;
                    var neckP = at(neck);
                    // upDir runs from the neck to the head. fwd is the left foot's heel-to-toe
                    // direction with its upDir part removed, so it points forward at right angles
                    // to the neck.
                    var upDir = (at(headIdx) - neckP).normalized;
                    var fwd = at(toe) - at(foot);
                    fwd -= upDir * Vector3.Dot(fwd, upDir);
                    fwd.Normalize();
                    // Every region size is a Dev value times unit. The wrap box matches the one
                    // SyncNeckWrap covers; the bib keeps throat triangles inside its own larger
                    // box that are not in the wrap box, so bib and wrap never overlap.
                    float wrapHigh = Dev.Get("fw.wraph", 0.15f) * unit;
                    float wrapFront = Dev.Get("fw.wrapf", 0.02f) * unit;
                    float wrapLow = Dev.Get("fw.wraplow", 0.02f) * unit;
                    float wrapR = Dev.Get("fw.wrapr2", 0.15f) * unit;
                    float bibHigh = Dev.Get("fw.bibhi", 0.125f) * unit;
                    float bibLow = Dev.Get("fw.biblo", -0.14f) * unit;
                    float bibR = Dev.Get("fw.bibr", 0.22f) * unit;
                    float bibFront = Dev.Get("fw.bibf", -0.05f) * unit;
                    var neckVert = new bool[verts.Length];
                    for (int k = 0; k < verts.Length; k++)
                    {
                        int bi0 = bw[k].boneIndex0;
                        string name = bi0 >= 0 && bi0 < bones.Length && bones[bi0] != null ? bones[bi0].name : "";
                        // Candidate vertices are those whose first bone is the neck, the head, the
                        // upper spine or a shoulder; a triangle is looked at only when all three
                        // corners are candidates.
                        neckVert[k] = name == "Neck" || name == "Spine2" || name == "Head" || name == "Spine1" || name == "LeftShoulder" || name == "RightShoulder";
                    }
                    var tris = orig.triangles;
                    var kept = new List<int>();
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        if (!(neckVert[tris[t]] && neckVert[tris[t + 1]] && neckVert[tris[t + 2]])) continue;
                        // Each triangle is judged by its centroid relative to the neck: along is
                        // its height along upDir, flat its sideways offset from the neck line and
                        // front its distance forward.
                        var rel = (verts[tris[t]] + verts[tris[t + 1]] + verts[tris[t + 2]]) / 3f - neckP;
                        float along = Vector3.Dot(rel, upDir);
                        var flat = rel - upDir * along;
                        float front = Vector3.Dot(rel, fwd);
                        bool inWrap = along < wrapHigh && along > wrapLow && flat.magnitude < wrapR && front < wrapFront;
                        // With the defaults, a centroid 0.05 units up, 0.1 to the side and 0.01
                        // forward lies in the wrap box (along 0.02 to 0.15, flat under 0.15, front
                        // under 0.02) and is left to the wrap. The same point 0.03 forward is
                        // outside the wrap box but inside the bib box, so the bib keeps it.
                        if (!inWrap && along < bibHigh && along > bibLow && flat.magnitude < bibR && front >= bibFront)
                        {
                            kept.Add(tris[t]); kept.Add(tris[t + 1]); kept.Add(tris[t + 2]);
                        }
                    }
                    // The bib is pushed outward along the normals by a small Dev distance so it
                    // draws just over the skin.
                    var outer = new Vector3[verts.Length];
                    for (int k = 0; k < verts.Length; k++)
                        outer[k] = verts[k] + nrm[k].normalized * (Dev.Get("fw.bibout", 0.0025f) * unit);
                    var uvs = new Vector2[verts.Length];
                    // The single texel is one of two coordinates in the scarf's texture, picked by
                    // a Dev switch.
                    var texel = Dev.Get("fw.bibteal", 1f) > 0f ? new Vector2(0.4702f, 0.566f) : new Vector2(0.4719f, 0.3547f);
                    for (int k = 0; k < uvs.Length; k++) uvs[k] = texel;
                    mesh = new Mesh { name = ThroatBibName };
                    mesh.vertices = outer;
                    mesh.normals = nrm;
                    mesh.uv = uvs;
                    mesh.boneWeights = bw;
                    mesh.bindposes = bind;
                    mesh.triangles = kept.ToArray();
                    mesh.RecalculateBounds();
                    Plugin.Log.LogInfo("Throat bib: " + (kept.Count / 3) + " triangles of the throat covered in the Fellwalker scarf's colour.");
                    try
                    {
                        System.IO.File.AppendAllText("C:\\PeltaLixArmor\\debug\\agent\\lap_report.txt", "throat bib " + kept.Count / 3 + " triangles\r\n");
                    }
                    catch (Exception) { }
                }
                // A null result is cached too, so a body missing one of the needed bones is not
                // tried again.
                BibMesh[orig] = mesh;
            }
            if (mesh == null) return;
            var go = new GameObject(ThroatBibName) { layer = body.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = body.transform.localPosition;
            go.transform.localRotation = body.transform.localRotation;
            go.transform.localScale = body.transform.localScale;
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = body.bones;
            smr.rootBone = body.rootBone;
            // The scarf material is copied without its normal map; a new copy is made each time
            // the object is built.
            var mat = new Material(scarf) { name = scarf.name + "_bib" };
            if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
            smr.sharedMaterial = mat;
            smr.localBounds = body.localBounds;
            smr.updateWhenOffscreen = true;
        }

        /// <summary>
        /// Adds w to bone b's running total, skipping zero and negative weights so unused slots and
        /// corners with no share add nothing.
        /// </summary>
        private static void Acc(Dictionary<int, float> d, int b, float w)
        {
            if (w <= 0f) return;
            d.TryGetValue(b, out var sum);
            d[b] = sum + w;
        }

        /// <summary>
        /// Shortens a coat name for object names: ThokufariChest becomes Thk, GlodvardChest becomes
        /// Gld and HuldrChest becomes Huldr, giving names such as ArmorSetCollarSkin_Thk.
        /// </summary>
        private static string CollarTag(string c)
        {
            return c.Replace("Chest", "").Replace("Thokufari", "Thk").Replace("Glodvard", "Gld");
        }

        // The skin at the base of the neck, subdivided and drawn just outside the body in the coat's lining colour.
        private static void SyncCollarSkin(VisEquipment vis, SkinnedMeshRenderer body, bool wanted, string coatName, Vector2 texel)
        {
            var parent = body.transform.parent != null ? body.transform.parent : body.transform;
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                // Collar objects of other coats are switched off, and when wanted is false every
                // collar object is, whatever coat name is passed.
                if (child.name.StartsWith(CollarSkinName) && (!wanted || child.name != CollarSkinName + CollarTag(coatName)) && child.gameObject.activeSelf)
                    child.gameObject.SetActive(false);
            }
            if (!wanted) return;
            var existing = parent.Find(CollarSkinName + CollarTag(coatName));
            if (existing != null)
            {
                if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
                return;
            }
            // The coat renderer is the first skinned mesh whose name contains coatName and that is
            // not an underlay, a legs mesh or one of the ArmorSet helper meshes.
            SkinnedMeshRenderer coat = null;
            foreach (var r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r != null && r != body && r.sharedMesh != null && r.sharedMaterial != null
                    && r.sharedMesh.name.IndexOf(coatName, StringComparison.OrdinalIgnoreCase) >= 0
                    && !r.sharedMesh.name.Contains("Underlay") && !r.sharedMesh.name.Contains("Legs") && !r.sharedMesh.name.StartsWith("ArmorSet"))
                {
                    coat = r;
                    break;
                }
            }
            if (coat == null) return;
            var orig = Original(body.sharedMesh);
            if (orig == null || !orig.isReadable) return;
            // Cached per original body mesh and coat name in CollarMesh.
            var key = new KeyValuePair<Mesh, string>(orig, coatName);
            if (!CollarMesh.TryGetValue(key, out var mesh))
            {
                mesh = null;
                var bones = body.bones;
                var bw = orig.boneWeights;
                var verts = orig.vertices;
                var nrm = orig.normals;
                var bind = orig.bindposes;
                int hips = Array.FindIndex(bones, b => b != null && b.name == "Hips");
                int neck = Array.FindIndex(bones, b => b != null && b.name == "Neck");
                int foot = Array.FindIndex(bones, b => b != null && b.name == "LeftFoot");
                int toe = Array.FindIndex(bones, b => b != null && b.name == "LeftToeBase");
                int headIdx = Array.FindIndex(bones, b => b != null && b.name == "Head");
                if (bw != null && bw.Length == verts.Length && nrm != null && nrm.Length == verts.Length && hips >= 0 && neck >= 0 && foot >= 0 && toe >= 0 && headIdx >= 0)
                {
                    Func<int, Vector3> at = idx => bind[idx].inverse.MultiplyPoint3x4(Vector3.zero);
                    float unit = (at(neck) - at(hips)).magnitude / 0.698f;
                    var neckP = at(neck);
                    var upDir = (at(headIdx) - neckP).normalized;
                    var fwd = at(toe) - at(foot);
                    fwd -= upDir * Vector3.Dot(fwd, upDir);
                    fwd.Normalize();
                    // Every size can be overridden per coat through Dev keys beginning with
                    // collar. and the coat name; the defaults differ for Thokufari and Huldr.
                    string pre = "collar." + coatName + ".";
                    bool thok = coatName == "ThokufariChest";
                    float low = Dev.Get(pre + "lo", thok ? -0.14f : -0.08f) * unit;
                    float high = Dev.Get(pre + "hi", 0.005f) * unit;
                    float radius = Dev.Get(pre + "r", thok ? 0.24f : 0.14f) * unit;
                    float frontMax = Dev.Get(pre + "f", thok ? 1f : 0.03f) * unit;
                    var neckVert = new bool[verts.Length];
                    for (int k = 0; k < verts.Length; k++)
                    {
                        int bi0 = bw[k].boneIndex0;
                        string name = bi0 >= 0 && bi0 < bones.Length && bones[bi0] != null ? bones[bi0].name : "";
                        neckVert[k] = name == "Neck" || name == "Spine2" || name == "Spine1" || name == "LeftShoulder" || name == "RightShoulder";
                    }
                    float highOut = Dev.Get(pre + "his", thok ? 0.14f : 0.1f) * unit;
                    float neckR = Dev.Get(pre + "neckr", 0.075f) * unit;
                    // sub is how many pieces each edge of a source triangle is split into, from 1
                    // to 12. Each source triangle gives sub² small triangles and (sub + 1)(sub +
                    // 2) / 2 points: 64 and 45 for the default of 8.
                    int sub = Mathf.Clamp((int)Dev.Get(pre + "sub", 8f), 1, 12);
                    float outw = Dev.Get(pre + "out", thok ? 0.0015f : 0.003f) * unit;
                    bool sides = Dev.Get(pre + "side", 1f) > 0f;
                    bool huldr = coatName == "HuldrChest";
                    // spineUp runs from the hips to the neck, unlike upDir, which runs from the
                    // neck to the head; the side test for Thokufari and Huldr measures height and
                    // reach against it.
                    var spineUp = (neckP - at(hips)).normalized;
                    float azMin = Dev.Get(pre + "azmin", huldr ? 0f : 25f);
                    float azMax = Dev.Get(pre + "azmax", huldr ? 65f : 130f);
                    float sideHigh = Dev.Get(pre + "hiside", huldr ? -0.025f : 0.015f) * unit;
                    float sideLow = Dev.Get(pre + "loside", huldr ? -0.1f : -0.07f) * unit;
                    float sideR = Dev.Get(pre + "rside", huldr ? 0.13f : 0.145f) * unit;
                    var current = body.sharedMesh;
                    // When the body currently wears a readable mesh with the same vertex count,
                    // such as a cut, its triangles are used, so the collar only covers skin that
                    // the cut left in place; otherwise the original's triangles are used.
                    var tris = current != null && current.isReadable && current.vertexCount == verts.Length ? current.triangles : orig.triangles;
                    var nv = new List<Vector3>();
                    var nn = new List<Vector3>();
                    var nbw = new List<BoneWeight>();
                    var outTris = new List<int>();
                    var acc = new Dictionary<int, float>();
                    // grid maps a barycentric lattice slot to the index of its new vertex. It is
                    // reset for every source triangle, so points are shared among the small
                    // triangles of one source triangle but not across source triangles.
                    var grid = new int[(sub + 1) * (sub + 1)];
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        int a0 = tris[t];
                        int b0 = tris[t + 1];
                        int c0 = tris[t + 2];
                        if (!(neckVert[a0] && neckVert[b0] && neckVert[c0])) continue;
                        for (int g = 0; g < grid.Length; g++) grid[g] = -1;
                        // point makes a lattice vertex on first use. iu and iw count steps towards
                        // corners b and c, so (2, 1) with sub 8 has weights wa 0.625, wb 0.25 and
                        // wc 0.125. Position and normal are blended by these weights, and the
                        // point is pushed out by outw along the blended normal.
                        Func<int, int, int> point = (iu, iw) =>
                        {
                            int slot = iu * (sub + 1) + iw;
                            if (grid[slot] >= 0) return grid[slot];
                            float wb = (float)iu / sub;
                            float wc = (float)iw / sub;
                            float wa = 1f - wb - wc;
                            var pn = (nrm[a0] * wa + nrm[b0] * wb + nrm[c0] * wc).normalized;
                            nv.Add(verts[a0] * wa + verts[b0] * wb + verts[c0] * wc + pn * outw);
                            nn.Add(pn);
                            // The bone weights of the three corners are summed per bone, each
                            // scaled by the corner's barycentric weight, and NeckFit.Top4 turns
                            // the totals into the point's BoneWeight, also given corner a's
                            // weight.
                            acc.Clear();
                            foreach (var corner in new[] { new KeyValuePair<int, float>(a0, wa), new KeyValuePair<int, float>(b0, wb), new KeyValuePair<int, float>(c0, wc) })
                            {
                                if (corner.Value <= 0f) continue;
                                var cw = bw[corner.Key];
                                Acc(acc, cw.boneIndex0, cw.weight0 * corner.Value);
                                Acc(acc, cw.boneIndex1, cw.weight1 * corner.Value);
                                Acc(acc, cw.boneIndex2, cw.weight2 * corner.Value);
                                Acc(acc, cw.boneIndex3, cw.weight3 * corner.Value);
                            }
                            nbw.Add(NeckFit.Top4(acc, bw[a0]));
                            grid[slot] = nv.Count - 1;
                            return grid[slot];
                        };
                        // The lattice walk: for each row and column inside the triangle, half 0 is
                        // the upright small triangle and half 1 the inverted one beside it, which
                        // exists only while row + col + 2 ≤ sub. Both are wound the same way as
                        // the source triangle.
                        for (int row = 0; row < sub; row++)
                        {
                            for (int col = 0; col + row < sub; col++)
                            {
                                for (int half = 0; half < 2; half++)
                                {
                                    if (half == 1 && row + col + 2 > sub) continue;
                                    int p0, p1, p2;
                                    if (half == 0)
                                    {
                                        p0 = point(row, col);
                                        p1 = point(row + 1, col);
                                        p2 = point(row, col + 1);
                                    }
                                    else
                                    {
                                        p0 = point(row + 1, col);
                                        p1 = point(row + 1, col + 1);
                                        p2 = point(row, col + 1);
                                    }
                                    var rel = (nv[p0] + nv[p1] + nv[p2]) / 3f - neckP;
                                    float along = Vector3.Dot(rel, upDir);
                                    float dist = (rel - upDir * along).magnitude;
                                    // Within neckR of the neck line the band's top is high;
                                    // farther out it is highOut, so the collar rises higher around
                                    // the shoulders. For Thokufari, small triangles more than 0.03
                                    // units in front of the neck use the hifront top instead.
                                    float top = dist > neckR && neckR > 0f ? highOut : high;
                                    if (thok && Vector3.Dot(rel, fwd) > 0.03f * unit)
                                        top = Dev.Get(pre + "hifront", -0.07f) * unit;
                                    if ((thok && sides) || huldr)
                                    {
                                        // az is the angle around the spine measured from straight
                                        // ahead, 0° in front and 180° behind, as an absolute value
                                        // so both sides match. A small triangle is kept only
                                        // between azMin and azMax, between sideLow and sideHigh in
                                        // height and within sideR of the spine line; with Huldr's
                                        // defaults that is from straight ahead to 65° round each
                                        // side.
                                        float az = Mathf.Abs(Mathf.Atan2(Vector3.Dot(rel, Vector3.Cross(spineUp, fwd)), Vector3.Dot(rel, fwd)) * Mathf.Rad2Deg);
                                        float rise = Vector3.Dot(rel, spineUp);
                                        float reach = (rel - spineUp * rise).magnitude;
                                        if (az < azMin || az > azMax || rise > sideHigh || rise < sideLow || reach > sideR) continue;
                                        outTris.Add(p0); outTris.Add(p1); outTris.Add(p2);
                                    }
                                    else
                                    {
                                        if (coatName == "GlodvardChest")
                                        {
                                            float rise = Vector3.Dot(rel, spineUp);
                                            // For Glodvard, small triangles closer to the spine
                                            // line than rmin are left out, so the collar skin
                                            // forms a ring around the neck.
                                            if ((rel - spineUp * rise).magnitude < Dev.Get(pre + "rmin", 0.105f) * unit) continue;
                                        }
                                        // Otherwise a small triangle is kept inside the band from
                                        // low to top, within radius of the neck line and no
                                        // farther forward than frontMax.
                                        if (along < top && along > low && dist < radius && Vector3.Dot(rel, fwd) < frontMax)
                                        {
                                            outTris.Add(p0); outTris.Add(p1); outTris.Add(p2);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Points made for small triangles that were rejected still stay in the vertex
                    // arrays; only the kept triangles reference them.
                    var triArray = outTris.ToArray();
                    var uvs = new Vector2[nv.Count];
                    for (int k = 0; k < uvs.Length; k++) uvs[k] = texel;
                    mesh = new Mesh { name = CollarSkinName + CollarTag(coatName) };
                    mesh.vertices = nv.ToArray();
                    mesh.normals = nn.ToArray();
                    mesh.uv = uvs;
                    mesh.boneWeights = nbw.ToArray();
                    mesh.bindposes = bind;
                    mesh.triangles = triArray;
                    mesh.RecalculateBounds();
                    Plugin.Log.LogInfo("Collar skin: " + (triArray.Length / 3) + " triangles at the base of the neck drawn in " + coatName + "'s lining colour.");
                }
                CollarMesh[key] = mesh;
            }
            if (mesh == null) return;
            // Built like the other helper objects, with a copy of the coat's material whose normal
            // map is removed.
            var go = new GameObject(CollarSkinName + CollarTag(coatName)) { layer = body.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = body.transform.localPosition;
            go.transform.localRotation = body.transform.localRotation;
            go.transform.localScale = body.transform.localScale;
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = body.bones;
            smr.rootBone = body.rootBone;
            var mat = new Material(coat.sharedMaterial) { name = coat.sharedMaterial.name + "_collar" };
            if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
            smr.sharedMaterial = mat;
            smr.localBounds = body.localBounds;
            smr.updateWhenOffscreen = true;
        }

        // The neck behind the throat, covered with the coat's collar texture.
        private static void SyncNeckWrap(VisEquipment vis, SkinnedMeshRenderer body, bool wanted, string coatName)
        {
            // There is only one wrap object, shown or hidden by its name like the bib.
            var parent = body.transform.parent != null ? body.transform.parent : body.transform;
            var existing = parent.Find(NeckWrapName);
            if (!wanted)
            {
                if (existing != null && existing.gameObject.activeSelf) existing.gameObject.SetActive(false);
                return;
            }
            if (existing != null)
            {
                if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
                return;
            }
            SkinnedMeshRenderer coat = null;
            // The coat renderer is the first skinned mesh whose name contains coatName and not
            // skirt.
            foreach (var r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r != null && r != body && r.sharedMesh != null && r.sharedMaterial != null
                    && r.sharedMesh.name.IndexOf(coatName, StringComparison.OrdinalIgnoreCase) >= 0 && !r.sharedMesh.name.Contains("skirt"))
                {
                    coat = r;
                    break;
                }
            }
            if (coat == null) return;
            var orig = Original(body.sharedMesh);
            if (orig == null || !orig.isReadable) return;
            // Cached per original body mesh only, without the coat name; Apply passes
            // FellwalkerChest every time.
            if (!WrapMesh.TryGetValue(orig, out var mesh))
            {
                mesh = null;
                var bones = body.bones;
                var bw = orig.boneWeights;
                var verts = orig.vertices;
                var nrm = orig.normals;
                var bind = orig.bindposes;
                int hips = Array.FindIndex(bones, b => b != null && b.name == "Hips");
                int neck = Array.FindIndex(bones, b => b != null && b.name == "Neck");
                int foot = Array.FindIndex(bones, b => b != null && b.name == "LeftFoot");
                int toe = Array.FindIndex(bones, b => b != null && b.name == "LeftToeBase");
                int headIdx = Array.FindIndex(bones, b => b != null && b.name == "Head");
                if (bw != null && bw.Length == verts.Length && nrm != null && nrm.Length == verts.Length && hips >= 0 && neck >= 0 && foot >= 0 && toe >= 0 && headIdx >= 0)
                {
                    Func<int, Vector3> at = idx => bind[idx].inverse.MultiplyPoint3x4(Vector3.zero);
                    float unit = (at(neck) - at(hips)).magnitude / 0.698f;
                    var neckP = at(neck);
                    var upDir = (at(headIdx) - neckP).normalized;
                    var fwd = at(toe) - at(foot);
                    fwd -= upDir * Vector3.Dot(fwd, upDir);
                    fwd.Normalize();
                    float wrapHigh = Dev.Get("fw.wraph", 0.15f) * unit;
                    float wrapFront = Dev.Get("fw.wrapf", 0.02f) * unit;
                    var neckVert = new bool[verts.Length];
                    for (int k = 0; k < verts.Length; k++)
                    {
                        int bi0 = bw[k].boneIndex0;
                        string name = bi0 >= 0 && bi0 < bones.Length && bones[bi0] != null ? bones[bi0].name : "";
                        neckVert[k] = name == "Neck" || name == "Spine2" || name == "Head" || name == "Spine1" || name == "LeftShoulder" || name == "RightShoulder";
                    }
                    var tris = orig.triangles;
                    var kept = new List<int>();
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        if (!(neckVert[tris[t]] && neckVert[tris[t + 1]] && neckVert[tris[t + 2]])) continue;
                        var rel = (verts[tris[t]] + verts[tris[t + 1]] + verts[tris[t + 2]]) / 3f - neckP;
                        float along = Vector3.Dot(rel, upDir);
                        var flat = rel - upDir * along;
                        // Keeps triangles whose centroid lies in the wrap box shared with
                        // SyncThroatBib: along the neck between fw.wraplow and fw.wraph, within
                        // fw.wrapr2 of the neck line and no more than fw.wrapf forward of it.
                        if (along < wrapHigh && along > Dev.Get("fw.wraplow", 0.02f) * unit && flat.magnitude < Dev.Get("fw.wrapr2", 0.15f) * unit && Vector3.Dot(rel, fwd) < wrapFront)
                        {
                            kept.Add(tris[t]); kept.Add(tris[t + 1]); kept.Add(tris[t + 2]);
                        }
                    }
                    var outer = new Vector3[verts.Length];
                    for (int k = 0; k < verts.Length; k++)
                        outer[k] = verts[k] + nrm[k].normalized * (Dev.Get("fw.wrapout", 0.002f) * unit);
                    var uvs = new Vector2[verts.Length];
                    // The fallback texel, kept wherever no coat point is near enough.
                    var texel = new Vector2(0.4301f, 0.4829f);
                    for (int k = 0; k < uvs.Length; k++) uvs[k] = texel;
                    var triArray = kept.ToArray();
                    int textured = 0;
                    try
                    {
                        // UnderTexture writes coat coordinates into uvs in place; an exception
                        // leaves the single texel everywhere and a count of 0. It bakes both
                        // renderers in their pose at that moment, and the result is cached from
                        // then on.
                        textured = UnderTexture(coat, body, uvs, triArray, texel, Dev.Get("fw.wrapr", 0.12f));
                    }
                    catch (Exception) { }
                    mesh = new Mesh { name = NeckWrapName };
                    mesh.vertices = outer;
                    mesh.normals = nrm;
                    mesh.uv = uvs;
                    mesh.boneWeights = bw;
                    mesh.bindposes = bind;
                    mesh.triangles = triArray;
                    mesh.RecalculateBounds();
                    Plugin.Log.LogInfo("Neck wrap: " + (triArray.Length / 3) + " triangles of the neck behind the throat covered in " + coatName + "'s collar (" + textured + " points textured from it).");
                }
                WrapMesh[orig] = mesh;
            }
            if (mesh == null) return;
            var go = new GameObject(NeckWrapName) { layer = body.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = body.transform.localPosition;
            go.transform.localRotation = body.transform.localRotation;
            go.transform.localScale = body.transform.localScale;
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = body.bones;
            smr.rootBone = body.rootBone;
            var mat = new Material(coat.sharedMaterial) { name = coat.sharedMaterial.name + "_wrap" };
            if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
            smr.sharedMaterial = mat;
            smr.localBounds = body.localBounds;
            smr.updateWhenOffscreen = true;
        }

        // Gives each used body point the texture coordinate of the nearest coat point within reach,
        // then puts points on seams (where a triangle spans far apart coordinates) back to the texel.
        // Returns how many points took the coat's texture.
        private static int UnderTexture(SkinnedMeshRenderer coat, SkinnedMeshRenderer body, Vector2[] uv, int[] tri, Vector2 texel, float reach)
        {
            var coatUv = coat.sharedMesh.uv;
            var bakedBody = new Mesh();
            // Both renderers are baked in their current pose with scale applied, and the baked
            // positions are turned into world space using each transform's position and rotation,
            // so body and coat points can be compared directly. The temporary meshes are destroyed
            // straight after.
            body.BakeMesh(bakedBody, true);
            var bodyVerts = bakedBody.vertices;
            UnityEngine.Object.Destroy(bakedBody);
            var bakedCoat = new Mesh();
            coat.BakeMesh(bakedCoat, true);
            var coatVerts = bakedCoat.vertices;
            UnityEngine.Object.Destroy(bakedCoat);
            // Returns 0 without changing uv when the body's vertex count differs from uv or the
            // coat lacks one coordinate per vertex.
            if (bodyVerts.Length != uv.Length || coatUv == null || coatUv.Length != coatVerts.Length) return 0;
            var bodyT = body.transform;
            var coatT = coat.transform;
            for (int i = 0; i < bodyVerts.Length; i++) bodyVerts[i] = bodyT.position + bodyT.rotation * bodyVerts[i];
            for (int i = 0; i < coatVerts.Length; i++) coatVerts[i] = coatT.position + coatT.rotation * coatVerts[i];
            // Coat points are hashed into cubes with a side of reach, at least 0.01. Because a
            // cube is at least as wide as reach, any coat point within reach of a body point lies
            // in that point's cube or one of its 26 neighbours, which the search visits.
            float cell = Mathf.Max(reach, 0.01f);
            var grid = new Dictionary<long, List<int>>();
            // For the Glodvard coat only points whose wrapped coordinate falls on a set mask cell
            // join the grid. u 0.3 gives column 19 (0.3 × 64 = 19.2) and v 0.75 gives row 48, so
            // bit 48 × 64 + 19 is read.
            var mask = UvMask(coat.sharedMesh.name);
            for (int s = 0; s < coatVerts.Length; s++)
            {
                if (mask != null)
                {
                    int mx = Mathf.Clamp((int)(Mathf.Repeat(coatUv[s].x, 1f) * 64f), 0, 63);
                    int my = Mathf.Clamp((int)(Mathf.Repeat(coatUv[s].y, 1f) * 64f), 0, 63);
                    if (!mask[my * 64 + mx]) continue;
                }
                long c = Cell(coatVerts[s], cell, 0, 0, 0);
                if (!grid.TryGetValue(c, out var list)) grid[c] = list = new List<int>();
                list.Add(s);
            }
            // Only body points used by the given triangles are searched.
            var used = new bool[uv.Length];
            for (int t = 0; t + 2 < tri.Length; t += 3)
                used[tri[t]] = used[tri[t + 1]] = used[tri[t + 2]] = true;
            int hits = 0;
            float maxSq = reach * reach;
            for (int z = 0; z < bodyVerts.Length; z++)
            {
                if (!used[z]) continue;
                var p = bodyVerts[z];
                int best = -1;
                // The search starts at reach², so only coat points strictly nearer than reach can
                // win; a body point with none keeps the coordinate it had.
                float bestSq = maxSq;
                for (int dx = -1; dx <= 1; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        for (int dz = -1; dz <= 1; dz++)
                        {
                            if (!grid.TryGetValue(Cell(p, cell, dx, dy, dz), out var list)) continue;
                            foreach (int ci in list)
                            {
                                float sq = (coatVerts[ci] - p).sqrMagnitude;
                                if (sq < bestSq) { bestSq = sq; best = ci; }
                            }
                        }
                if (best >= 0)
                {
                    uv[z] = coatUv[best];
                    hits++;
                }
            }
            // A triangle whose corners' coordinates lie more than under.seam apart (0.04 by
            // default) straddles a texture seam or mixes distant coat parts, and all its corners
            // go back to the texel. Corners at (0.10, 0.50), (0.11, 0.51) and (0.60, 0.52) mark
            // such a triangle.
            float seam = Dev.Get("under.seam", 0.04f);
            var onSeam = new bool[uv.Length];
            for (int t = 0; t + 2 < tri.Length; t += 3)
            {
                var ua = uv[tri[t]];
                var ub = uv[tri[t + 1]];
                var uc = uv[tri[t + 2]];
                if ((ua - ub).magnitude > seam || (ub - uc).magnitude > seam || (ua - uc).magnitude > seam)
                    onSeam[tri[t]] = onSeam[tri[t + 1]] = onSeam[tri[t + 2]] = true;
            }
            // Seam points that had taken a coat coordinate are taken off the count again, so the
            // value returned is the number of points still showing coat texture, provided no coat
            // coordinate equals the texel exactly.
            for (int i = 0; i < uv.Length; i++)
            {
                if (onSeam[i] && uv[i] != texel)
                {
                    uv[i] = texel;
                    hits--;
                }
            }
            return hits;
        }

        // A 64 x 64 mask of the Glodvard coat's texture: only the marked cells lend their texture.
        private static bool[] UvMask(string meshName)
        {
            // Returns null, meaning no filtering, unless the coat mesh name contains GlodvardChest
            // and the Dev switch under.mask is on. The unpacked mask is cached under one fixed
            // key.
            if (meshName == null || !meshName.Contains("GlodvardChest") || Dev.Get("under.mask", 1f) <= 0f) return null;
            if (UvMasks.TryGetValue("g", out var mask)) return mask;
            var bytes = Convert.FromBase64String(GlodvardUvMask);
            mask = new bool[64 * 64];
            for (int i = 0; i < mask.Length; i++)
                mask[i] = (bytes[i >> 3] & (128 >> (i & 7))) != 0;
            UvMasks["g"] = mask;
            return mask;
        }

        private static long Cell(Vector3 p, float cell, int dx, int dy, int dz)
        {
            // Packs floor(coordinate / cell), shifted by dx, dy and dz, into 21 bits per axis of
            // one long. Masking with 2097151 keeps the low 21 bits of negative indices too, so −1
            // becomes 2097151 and stays distinct from the positive indices near zero. x 0.25 with
            // a cell of 0.1 gives index 2.
            return ((Mathf.FloorToInt(p.x / cell) + dx) & 2097151L)
                | (((Mathf.FloorToInt(p.y / cell) + dy) & 2097151L) << 21)
                | (((Mathf.FloorToInt(p.z / cell) + dz) & 2097151L) << 42);
        }

        // A copy of the body's chest, shoulders and upper arms drawn inside the skin under a coat.
        private static void SyncChestUnderlay(VisEquipment vis, SkinnedMeshRenderer body, bool wanted, string coatName, float inset, Vector2 texel)
        {
            // For Thokufari and Fellwalker the inset defaults to 0.035 instead of the caller's
            // value; a Dev key per coat can override it for any coat.
            if (wanted && coatName != null)
                inset = Dev.Get("under.inset." + coatName, coatName == "ThokufariChest" || coatName == "FellwalkerChest" ? 0.035f : inset);
            var parent = body.transform.parent != null ? body.transform.parent : body.transform;
            for (int i = 0; i < parent.childCount; i++)
            {
                var child = parent.GetChild(i);
                // Other chest underlays are switched off first, and with wanted false all of them
                // are.
                if (child.name.StartsWith(ChestUnderName) && child.name != ChestUnderName + coatName && child.gameObject.activeSelf)
                    child.gameObject.SetActive(false);
            }
            if (!wanted) return;
            var existing = parent.Find(ChestUnderName + coatName);
            if (existing != null)
            {
                if (!existing.gameObject.activeSelf) existing.gameObject.SetActive(true);
                return;
            }
            Material coatMat = null;
            SkinnedMeshRenderer coat = null;
            // The coat is the first other skinned renderer whose mesh or main texture name
            // contains the coat name; both its material and the renderer itself are kept, the
            // latter for UnderTexture.
            foreach (var r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r == null || r == body || r.sharedMaterial == null) continue;
                string meshName = r.sharedMesh != null ? r.sharedMesh.name : "";
                string texName = r.sharedMaterial.mainTexture != null ? r.sharedMaterial.mainTexture.name : "";
                if (meshName.IndexOf(coatName, StringComparison.OrdinalIgnoreCase) >= 0 || texName.IndexOf(coatName, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    coatMat = r.sharedMaterial;
                    coat = r;
                    break;
                }
            }
            if (coatMat == null) return;
            // These coats wait a while for their skin cover before building without it.
            if ((coatName == "GlodvardChest" || coatName == "ThokufariChest" || coatName == "FellwalkerChest")
                && SkinCover.UnderlayPoke(coatName) == null && ++_underWait < 300)
                return;
            var orig = Original(body.sharedMesh);
            if (orig == null || !orig.isReadable) return;
            var key = new KeyValuePair<Mesh, string>(orig, coatName);
            if (!UnderMesh.TryGetValue(key, out var mesh))
            {
                mesh = null;
                var bones = body.bones;
                var bw = orig.boneWeights;
                var verts = orig.vertices;
                var nrm = orig.normals;
                var bind = orig.bindposes;
                int hips = Array.FindIndex(bones, b => b != null && b.name == "Hips");
                int neck = Array.FindIndex(bones, b => b != null && b.name == "Neck");
                if (bw != null && bw.Length == verts.Length && hips >= 0 && neck >= 0 && hips < bind.Length && neck < bind.Length)
                {
                    float unit = (bind[neck].inverse.MultiplyPoint3x4(Vector3.zero) - bind[hips].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude / 0.698f;
                    var keep = new bool[verts.Length];
                    for (int k = 0; k < verts.Length; k++)
                    {
                        int bi0 = bw[k].boneIndex0;
                        string name = bi0 >= 0 && bi0 < bones.Length && bones[bi0] != null ? bones[bi0].name : "";
                        // Vertices whose first bone is an upper spine, shoulder or upper arm bone
                        // are kept, and Spine as well except under the Vellfari chest.
                        keep[k] = name == "Spine1" || name == "Spine2" || name == "LeftShoulder" || name == "RightShoulder" || name == "LeftArm" || name == "RightArm" || (name == "Spine" && coatName != "VellfariChest");
                    }
                    var tris = orig.triangles;
                    var kept = new List<int>(tris.Length / 2);
                    // poke marks vertices that SkinCover reports for this coat, and is dropped
                    // when its length does not match the mesh. Triangles touching a marked vertex
                    // are left out.
                    var poke = SkinCover.UnderlayPoke(coatName);
                    int leftOut = 0;
                    // Only Glodvard cuts around the neck by default: any triangle with a corner
                    // within 0.13 units of the Neck bone is dropped.
                    float neckCut = Dev.Get("under.neckcut." + coatName, coatName == "GlodvardChest" ? 0.13f : 0f) * unit;
                    var neckP = bind[neck].inverse.MultiplyPoint3x4(Vector3.zero);
                    if (poke != null && poke.Length != verts.Length) poke = null;
                    int headIdx = Array.FindIndex(bones, b => b != null && b.name == "Head");
                    // fwd is the neck-to-head direction with its spineUp part removed, so it
                    // points the way the head leans forward. When that part is shorter than 0.01
                    // units fwd stays zero and the front and back tests below are skipped.
                    var spineUp = (neckP - bind[hips].inverse.MultiplyPoint3x4(Vector3.zero)).normalized;
                    var fwd = Vector3.zero;
                    if (headIdx >= 0 && headIdx < bind.Length)
                    {
                        var toHead = bind[headIdx].inverse.MultiplyPoint3x4(Vector3.zero) - neckP;
                        toHead -= spineUp * Vector3.Dot(toHead, spineUp);
                        if (toHead.magnitude > 0.01f * unit) fwd = toHead.normalized;
                    }
                    // Glodvard's front notch: a triangle with any corner within 0.16 units of the
                    // neck, more than 0.07 in front and less than 0.07 to either side is dropped.
                    float frontCut = coatName == "GlodvardChest" ? Dev.Get("under.neckcutfront", 0.16f) * unit : 0f;
                    var across = Vector3.Cross(spineUp, fwd);
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        if (poke != null && (poke[tris[t]] || poke[tris[t + 1]] || poke[tris[t + 2]]))
                        {
                            leftOut++;
                            continue;
                        }
                        if (frontCut > 0f && fwd != Vector3.zero)
                        {
                            bool atFront = false;
                            for (int e = 0; e < 3 && !atFront; e++)
                            {
                                var rel = verts[tris[t + e]] - neckP;
                                if (rel.magnitude < frontCut && Vector3.Dot(rel, fwd) > 0.07f * unit && Mathf.Abs(Vector3.Dot(rel, across)) < 0.07f * unit)
                                    atFront = true;
                            }
                            if (atFront)
                            {
                                leftOut++;
                                continue;
                            }
                        }
                        // Glodvard's back strip: a triangle whose centroid is behind the neck
                        // (forward below −0.02 units), within glod.underbackw to either side and
                        // between 0.06 and 0.6 units below the neck is dropped. A centroid 0.3
                        // below, 0.1 behind and 0.05 to the side falls inside it.
                        if (coatName == "GlodvardChest" && fwd != Vector3.zero && Dev.Get("glod.underback", 1f) > 0f)
                        {
                            var rel = (verts[tris[t]] + verts[tris[t + 1]] + verts[tris[t + 2]]) / 3f - neckP;
                            float rise = Vector3.Dot(rel, spineUp) / unit;
                            float forward = Vector3.Dot(rel, fwd) / unit;
                            float sideways = Mathf.Abs(Vector3.Dot(rel, across)) / unit;
                            if (forward < -0.02f && sideways < Dev.Get("glod.underbackw", 0.19f) && rise < -0.06f && rise > -0.6f)
                            {
                                leftOut++;
                                continue;
                            }
                        }
                        if (neckCut > 0f && ((verts[tris[t]] - neckP).magnitude < neckCut || (verts[tris[t + 1]] - neckP).magnitude < neckCut || (verts[tris[t + 2]] - neckP).magnitude < neckCut))
                        {
                            leftOut++;
                            continue;
                        }
                        // The bone test comes last, so leftOut counts every triangle removed by
                        // the cuts above, whether or not its bones would have been kept.
                        if (keep[tris[t]] && keep[tris[t + 1]] && keep[tris[t + 2]])
                        {
                            kept.Add(tris[t]); kept.Add(tris[t + 1]); kept.Add(tris[t + 2]);
                        }
                    }
                    var inner = new Vector3[verts.Length];
                    bool haveNormals = nrm != null && nrm.Length == verts.Length;
                    for (int k = 0; k < verts.Length; k++)
                        inner[k] = haveNormals ? verts[k] - nrm[k].normalized * (inset * unit) : verts[k];
                    var uvs = new Vector2[verts.Length];
                    for (int k = 0; k < uvs.Length; k++) uvs[k] = texel;
                    // Glodvard, Fellwalker and Thokufari take coat coordinates by default; other
                    // coats keep the flat texel unless their Dev key is set.
                    float texDefault = coatName == "GlodvardChest" || coatName == "FellwalkerChest" || coatName == "ThokufariChest" ? 1f : 0f;
                    if (coat != null && Dev.Get("under.tex." + coatName, texDefault) > 0f)
                    {
                        try
                        {
                            // UnderTexture fills uvs in place. A positive under.neckflat radius
                            // then puts every vertex near the Neck bone back on the texel,
                            // including points that took a coat coordinate; the logged count is
                            // taken before that.
                            int textured = UnderTexture(coat, body, uvs, kept.ToArray(), texel, Dev.Get("under.texr", coatName == "GlodvardChest" ? 0.1f : 0.06f));
                            float flat = Dev.Get("under.neckflat." + coatName, 0f) * unit;
                            if (flat > 0f)
                            {
                                var neckAt = bind[neck].inverse.MultiplyPoint3x4(Vector3.zero);
                                for (int k = 0; k < uvs.Length; k++)
                                    if ((verts[k] - neckAt).magnitude < flat) uvs[k] = texel;
                            }
                            Plugin.Log.LogInfo("Chest underlay: " + textured + " points take the texture of " + coatName + " next to them.");
                        }
                        catch (Exception e)
                        {
                            Plugin.Log.LogWarning("Chest underlay texture: " + e.GetType().Name + ": " + e.Message);
                        }
                    }
                    mesh = new Mesh { name = ChestUnderName + coatName };
                    mesh.vertices = inner;
                    if (haveNormals) mesh.normals = nrm;
                    mesh.uv = uvs;
                    mesh.boneWeights = bw;
                    mesh.bindposes = bind;
                    mesh.triangles = kept.ToArray();
                    mesh.RecalculateBounds();
                    if (leftOut > 0)
                        Plugin.Log.LogInfo("Chest underlay: " + leftOut + " triangles left out under " + coatName + " (they would stand outside the coat).");
                    Plugin.Log.LogInfo("Chest underlay: " + (kept.Count / 3) + " triangles of the body's chest, shoulders and upper arms drawn " + (inset * 100f).ToString("0.0") + " cm inside the skin under " + coatName + ".");
                }
                // A failed build stores null under this coat, so it is not retried for the same
                // original mesh.
                UnderMesh[key] = mesh;
            }
            if (mesh == null) return;
            var go = new GameObject(ChestUnderName + coatName) { layer = body.gameObject.layer };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = body.transform.localPosition;
            go.transform.localRotation = body.transform.localRotation;
            go.transform.localScale = body.transform.localScale;
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = body.bones;
            smr.rootBone = body.rootBone;
            // A copy of the coat's material without its normal map; the debug switch below
            // recolours only this copy.
            var mat = new Material(coatMat) { name = coatMat.name + "_under" };
            if (mat.HasProperty("_BumpMap")) mat.SetTexture("_BumpMap", null);
            try
            {
                // Debug switch: draws the underlay in magenta.
                if (File.Exists("C:\\PeltaLixArmor\\debug\\agent\\underlay_magenta.flag"))
                {
                    mat.mainTexture = Texture2D.whiteTexture;
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", new Color(1f, 0f, 1f, 1f));
                }
            }
            catch (Exception) { }
            smr.sharedMaterial = mat;
            smr.localBounds = body.localBounds;
            smr.updateWhenOffscreen = true;
        }

        private static void Postfix(VisEquipment __instance)
        {
            // Each hooked VisEquipment update runs this. The lap timer is restarted and the lap
            // report cleared so Lap calls inside Apply report against this call only.
            if (_broken || _legHash == null || __instance == null) return;
            var watch = Stopwatch.StartNew();
            _lapWatch = watch;
            _lastLap = 0L;
            _lapReport.Length = 0;
            try
            {
                Apply(__instance);
            }
            finally
            {
                // The timing breakdown is logged only when the whole call took 15 ms or more.
                if (watch.ElapsedMilliseconds >= 15L)
                    Plugin.Log.LogInfo("Equip time: body hiding took " + watch.ElapsedMilliseconds + " ms:" + _lapReport);
            }
        }

        // Builds the body cut for a chest that is only carried, so equipping it later is quick.
        internal static void WarmChest(VisEquipment vis, int chestHash)
        {
            // Does nothing when the feature is off, the chest field is missing, there is no body,
            // or the carried chest is already the worn one.
            if (_broken || _legHash == null || _chestHash == null || vis == null || _bodyModel(vis) == null) return;
            int was = _chestHash(vis);
            if (was == chestHash) return;
            var watch = Stopwatch.StartNew();
            try
            {
                // Writing the carried chest's hash into VisEquipment makes Apply cut for it as if
                // it were worn, leaving the cut in CutOf and its helper meshes in their caches.
                // The finally block puts the real hash back and runs Apply again, which restores
                // the worn mesh and hides the helper objects of the carried chest; errors in that
                // second call are ignored.
                _chestHash(vis) = chestHash;
                Apply(vis);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Equip warm-up: body hiding: " + e.Message);
            }
            finally
            {
                _chestHash(vis) = was;
                try { Apply(vis); } catch (Exception) { }
            }
            if (watch.ElapsedMilliseconds >= 15L)
                Plugin.Log.LogInfo("Equip warm-up: body hiding under a carried chest made in " + watch.ElapsedMilliseconds + " ms.");
        }

        private static void Lap(string what)
        {
            // Appends a step to the report only when it took 3 ms or more, but always moves
            // _lastLap on, so short steps are dropped rather than added to the next one. Laps at
            // 2, 9 and 10 ms report only the second, as 7 ms.
            if (_lapWatch == null) return;
            long now = _lapWatch.ElapsedMilliseconds;
            if (now - _lastLap >= 3L) _lapReport.Append(" " + what + " " + (now - _lastLap) + " ms;");
            _lastLap = now;
        }

        private static void Apply(VisEquipment __instance)
        {
            try
            {
                var body = _bodyModel(__instance);
                if (body == null) return;
                var src = body.sharedMesh;
                if (src == null) return;

                // The helper objects come first, in their own try block: any error there is
                // swallowed so the body cut below still runs.
                try
                {
                    int legH = _legHash(__instance);
                    // Leg underlay choice, first match wins: the Norse legs with norse.kilt on get
                    // the fur version, the Norse legs otherwise a plain one, then Mirewarden and
                    // Glodvard. Anything else hides every leg underlay.
                    if (legH == StableHash(LegsItemId) && Dev.Get("norse.kilt", 0f) > 0f)
                        SyncUnderlay(__instance, body, true, "NorseBoneLegs", 0.006f, Dev.Get("norse.oldmodel", 0f) > 0f ? new Vector2(0.5362f, 0.768f) : new Vector2(0.0176f, 0.3782f), true);
                    else if (legH == StableHash(LegsItemId) && Dev.Get("norse.legunder", 1f) > 0f)
                        SyncUnderlay(__instance, body, true, "NorseBoneLegs", Dev.Get("norse.leguin", 0.012f), new Vector2(0.2952f, 0.7996f));
                    else if (legH == StableHash("ArmorMirewardenLegs"))
                        SyncUnderlay(__instance, body, true, "MirewardenLegs", 0.006f, new Vector2(0.5078f, 0.5938f));
                    else if (legH == StableHash("ArmorGlodvardLegs") && Dev.Get("glod.legunder", 1f) > 0f)
                        SyncUnderlay(__instance, body, true, "GlodvardLegs", Dev.Get("glod.leguin", 0.012f), new Vector2(0.5425f, 0.6188f));
                    else
                        SyncUnderlay(__instance, body, false, "", 0f, Vector2.zero);

                    // With HideBodyUnderChest off or the chest field missing, chestH is 0 and
                    // matches no item, so every chest underlay, collar skin, wrap and bib is
                    // hidden.
                    var chestH = Plugin.HideBodyUnderChest && _chestHash != null ? _chestHash(__instance) : 0;
                    if (chestH == StableHash("ArmorThokufariChest"))
                        SyncChestUnderlay(__instance, body, true, "ThokufariChest", 0.02f, new Vector2(0.3062f, 0.6685f));
                    else if (chestH == StableHash("ArmorGlodvardChest"))
                        SyncChestUnderlay(__instance, body, true, "GlodvardChest", Dev.Get("glod.underin", 0.008f), Dev.Get("glod.undertex", 1f) > 0f ? new Vector2(0.2192f, 0.9878f) : new Vector2(0.2388f, 0.2778f));
                    else if (chestH == StableHash("ArmorHuldrChest"))
                        SyncChestUnderlay(__instance, body, true, "HuldrChest", 0.02f, new Vector2(0.897f, 0.9292f));
                    else if (chestH == StableHash("ArmorFellwalkerChest") && Dev.Get("fw.underlay", 1f) > 0f)
                        SyncChestUnderlay(__instance, body, true, "FellwalkerChest", 0.02f, Dev.Get("fw.undertex", 1f) > 0f ? new Vector2(0.4407f, 0.7651f) : new Vector2(0.1237f, 0.8319f));
                    else
                        SyncChestUnderlay(__instance, body, false, "", 0f, Vector2.zero);

                    // The neck wrap needs the Fellwalker coat and helmet together. The throat bib
                    // needs both as well and also the Dev value fw.bib, whose default of 0 keeps
                    // it off.
                    SyncNeckWrap(__instance, body, chestH == StableHash("ArmorFellwalkerChest") && _helmHash != null && _helmHash(__instance) == StableHash("HelmetFellwalker") && Dev.Get("fw.wrap", 1f) > 0f, "FellwalkerChest");
                    bool huldrCollar = chestH == StableHash("ArmorHuldrChest") && _helmHash != null && _helmHash(__instance) == StableHash("HelmetHuldr") && Dev.Get("collar.HuldrChest", 1f) > 0f;
                    // Huldr coats get collar skin only with the Huldr helmet, Glodvard and
                    // Thokufari coats on their own. The coat name and texel follow the same
                    // choice; when no collar is wanted the name passed does not matter, since
                    // every collar object is hidden.
                    bool collar = huldrCollar
                        || (chestH == StableHash("ArmorGlodvardChest") && Dev.Get("collar.GlodvardChest", 1f) > 0f)
                        || (chestH == StableHash("ArmorThokufariChest") && Dev.Get("collar.ThokufariChest", 1f) > 0f);
                    SyncCollarSkin(__instance, body, collar,
                        huldrCollar ? "HuldrChest" : chestH == StableHash("ArmorGlodvardChest") ? "GlodvardChest" : "ThokufariChest",
                        huldrCollar ? new Vector2(0.897f, 0.9292f)
                            : chestH == StableHash("ArmorGlodvardChest") ? (Dev.Get("glod.collartex", 1f) > 0f ? new Vector2(0.2192f, 0.9878f) : new Vector2(0.2388f, 0.2778f))
                            : new Vector2(0.3062f, 0.6685f));
                    Lap("underlays/collar");
                    SyncThroatBib(__instance, body, chestH == StableHash("ArmorFellwalkerChest") && _helmHash != null && _helmHash(__instance) == StableHash("HelmetFellwalker") && Dev.Get("fw.bib", 0f) > 0f);
                    // CapeRope and LapFlap each run in their own try block, so a failure in one
                    // does not stop the others.
                    try { CapeRope.Sync(__instance, chestH == StableHash("ArmorFellwalkerChest"), StableHash("CapeFellwalker")); } catch (Exception) { }
                    if (chestH == StableHash("ArmorFellwalkerChest"))
                    {
                        try { LapFlap.CoatHook(__instance, "FellwalkerChest"); }
                        catch (Exception e) { Plugin.Log.LogWarning("Lap flap (Fellwalker coat): " + e.Message); }
                    }
                    if (chestH == StableHash("ArmorThokufariChest"))
                    {
                        try { LapFlap.CoatHook(__instance); }
                        catch (Exception e) { Plugin.Log.LogWarning("Lap flap (coat): " + e.GetType().Name + ": " + e.Message); }
                    }
                }
                catch (Exception) { }
                Lap("bib/rope/lap");

                // The cut mask is rebuilt from scratch on every call: legs and their variants,
                // then the general helmet cuts, then helmet-specific overrides, then the chest
                // cuts and neck profile.
                int want = 0;
                if (Plugin.HideBodyUnderLegs && LegsHashes.Contains(_legHash(__instance))) want |= CutLegs;
                if ((want & CutLegs) != 0)
                {
                    int legs = _legHash(__instance);
                    // Every listed legs item raises the cut line to at least HighLegsCutFraction;
                    // the crotch strip is kept only under the Norse legs.
                    if (legs == StableHash(LegsItemId) || legs == StableHash("ArmorNoreBlackForestLegs") || legs == StableHash("ArmorFellwalkerLegs") || legs == StableHash("ArmorVellfariLegs") || legs == StableHash("ArmorThokufariLegs") || legs == StableHash("ArmorHuldrLegs") || legs == StableHash("ArmorGlodvardLegs"))
                        want |= CutHighLegs;
                }
                if ((want & CutLegs) != 0 && _legHash(__instance) == StableHash(LegsItemId)) want |= CutKeepCrotch;

                // With HideHeadUnderHelmet on, the listed helmets cut the head, the cap flattens
                // the crown, the Fellwalker helmet asks for the brow cut and the Mirewarden helmet
                // pulls the face in.
                if (Plugin.HideHeadUnderHelmet && _helmHash != null && HelmHashes.Contains(_helmHash(__instance))) want |= CutHead;
                if (Plugin.HideHeadUnderHelmet && _helmHash != null && _helmHash(__instance) == CapHelmHash) want |= CutCrownFlat;
                if (Plugin.HideHeadUnderHelmet && _helmHash != null && _helmHash(__instance) == StableHash("HelmetFellwalker")) want |= CutBrow;
                if (Plugin.HideHeadUnderHelmet && _helmHash != null && _helmHash(__instance) == StableHash("HelmetMirewarden")) want |= CutFace;

                // Helmet overrides run after the general helmet cuts and can clear them: the
                // Fellwalker helmet keeps the whole head, and the Norse bone and Vellfari helmets
                // only flatten the crown, the Vellfari one pulling the ears in as well. With
                // HideHeadUnderHelmet off only the clearing happens.
                if (_helmHash != null && _helmHash(__instance) == StableHash("HelmetFellwalker")) want &= ~(CutHead | CutCrown | CutBrow);
                if (_helmHash != null && _helmHash(__instance) == StableHash(HelmItemId))
                {
                    want &= ~(CutHead | CutCrown | CutBrow);
                    if (Plugin.HideHeadUnderHelmet) want |= CutCrownFlat;
                }
                if (_helmHash != null && _helmHash(__instance) == StableHash("HelmetVellfari"))
                {
                    want &= ~(CutHead | CutCrown | CutBrow);
                    if (Plugin.HideHeadUnderHelmet) want |= CutCrownFlat | CutEarsIn;
                }

                // Every listed chest cuts the torso. Vellfari, Thokufari, Glodvard, Huldr and by
                // default Fellwalker use the vanilla neck and shoulders with SkinCover; Mirewarden
                // and the Black Forest chest pull the neck in, Mirewarden with a smaller reach.
                // The Norse bone chest keeps forearm skin near the wrists and, without the Norse
                // legs, the spine skin below ShortChestKeepBelow.
                if (Plugin.HideBodyUnderChest && _chestHash != null && ChestHashes.Contains(_chestHash(__instance)))
                {
                    want |= CutTorso;
                    if (GloveChestHashes.Contains(_chestHash(__instance))) want |= CutHands;
                    int chest = _chestHash(__instance);
                    if (chest == StableHash("ArmorVellfariChest") || chest == StableHash("ArmorThokufariChest") || chest == StableHash("ArmorGlodvardChest") || chest == StableHash("ArmorHuldrChest")
                        || (chest == StableHash("ArmorFellwalkerChest") && Dev.Get("fw.vanilla", 1f) > 0f))
                        want |= CutVanilla;
                    else if (chest == StableHash("ArmorMirewardenChest") || chest == StableHash("ArmorNoreBlackForestChest"))
                        want |= CutNeckIn;
                    if (chest == StableHash("ArmorMirewardenChest")) want |= CutNeckSmall;
                    if (chest == StableHash("ArmorNorseBoneChest") && Dev.Get("norse.wristkeep", 1.3f) > 0f) want |= CutWristLong;
                    if (chest == StableHash("ArmorNorseBoneChest") && _legHash(__instance) != StableHash(LegsItemId)) want |= CutShortChest;
                    // The neck profile number is stored above the flags; a profile of 0 adds
                    // nothing.
                    int nk = NeckFit.ProfileFor(chest);
                    if (nk > 0) want |= nk << NeckProfileShift;
                }

                // NeckDrop lowers the neck only when CutNeckTight is in the mask and FitWarp is
                // off; otherwise it is told to stay at rest.
                try { NeckDrop.Sync(__instance, body, (want & CutNeckTight) != 0 && !FitWarp.On); } catch (Exception) { }

                try
                {
                    // LegFit gets the name of a listed coat when one is worn and null otherwise.
                    string pullFor = null;
                    if (_chestHash != null)
                    {
                        int cb = _chestHash(__instance);
                        string[] coats = { "ThokufariChest", "VellfariChest", "HuldrChest", "GlodvardChest", "FellwalkerChest", "MirewardenChest" };
                        for (int ci = 0; ci < coats.Length; ci++)
                            if (cb == StableHash("Armor" + coats[ci])) { pullFor = coats[ci]; break; }
                    }
                    LegFit.Sync(__instance, pullFor);
                }
                catch (Exception) { }
                Lap("LegFit");

                // Only for the Vellfari chest. VestBody is told whether the body already wears a
                // cut mesh (MaskOf holds every cut made) and which neck profile applies.
                try { if (_chestHash != null && _chestHash(__instance) == StableHash("ArmorVellfariChest")) VestBody.Sync(__instance, body, MaskOf.ContainsKey(src), NeckFit.ProfileFor(_chestHash(__instance))); } catch (Exception) { }
                Lap("VestBody");

                // An uncut original has mask 0. When the current mask already matches, the swap
                // and model sync are skipped; the helper objects above have been synced either
                // way.
                int was = MaskOf.TryGetValue(src, out var w) ? w : 0;
                if (want == was) return;

                // Cuts are kept per original mesh and mask, so re-wearing a set picks its mesh out
                // again. Look before you cut.
                var root = Original(src);
                // A mask of 0 means the original mesh. Otherwise CutOf is looked up by original
                // and mask; a missing entry is built once and stored even when MakeCut returns
                // null, so a failing cut is not retried and the body falls back to the original.
                Mesh next = root;
                if (want != 0)
                {
                    var key = new KeyValuePair<Mesh, int>(root, want);
                    if (!CutOf.TryGetValue(key, out next))
                    {
                        next = MakeCut(root, body, want);
                        Lap("MakeCut");
                        CutOf[key] = next;
                        // Each new cut is recorded in OriginalOf and MaskOf so later calls can
                        // find its original and know its mask.
                        if (next != null) { OriginalOf[next] = root; MaskOf[next] = want; }
                    }
                    if (next == null) next = root;
                }
                // Swaps only on change; SyncModels then moves VisEquipment's stored models to the
                // same mask.
                if (next == src) return;
                body.sharedMesh = next;
                SyncModels(__instance, want);
                Lap("swap");
            }
            catch (Exception e)
            {
                // Any error in the cut path turns the feature off for the rest of the session.
                _broken = true;
                Plugin.Log.LogWarning("Body hiding switched off after an error: " + e);
            }
        }

        // The meshes VisEquipment keeps for its models follow the body: each goes back to its
        // original, or to the existing cut of that original for the same mask.
        private static void SyncModels(VisEquipment vis, int want)
        {
            // Each model's m_mesh is mapped back to its original and then to the cut stored for
            // that original and the same mask, if any; a model without such a cut gets its
            // original back. Nothing is cut here, and if an element's type has no m_mesh field the
            // whole loop stops.
            if (_models == null) return;
            if (!(_models.GetValue(vis) is Array arr)) return;
            foreach (var m in arr)
            {
                if (m == null) continue;
                var meshField = m.GetType().GetField("m_mesh");
                if (meshField == null) return;
                var mesh = meshField.GetValue(m) as Mesh;
                var original = Original(mesh);
                if (original == null) continue;
                if (want != 0 && CutOf.TryGetValue(new KeyValuePair<Mesh, int>(original, want), out var cut) && cut != null) mesh = cut;
                else mesh = original;
                meshField.SetValue(m, mesh);
            }
        }

        private static Mesh MakeCut(Mesh src, SkinnedMeshRenderer body, int what)
        {
            // Builds one cut copy of src for the mask what, or returns null when it cannot or when
            // the result looks empty. It first marks vertices to cut and collects moved positions;
            // later passes (neck tuck, vanilla cover, neck profile, hands, Vellfari chips) then
            // add to or undo those marks, and last the triangles are filtered per submesh. src
            // itself is not changed.
            if (!src.isReadable)
            {
                // Each unreadable mesh is warned about once.
                if (UnreadableMeshes.Add(src.GetInstanceID()))
                    Plugin.Log.LogInfo("Body hiding: the body mesh '" + src.name + "' (" + src.vertexCount + " vertices) cannot be read (an armor stand's body is like that); it stays drawn under the armor.");
                return null;
            }
            var verts = src.vertices;
            var bw = src.boneWeights;
            var bones = body.bones;
            // Needs one bone weight per vertex and at least one vertex.
            if (bw.Length != verts.Length || verts.Length == 0) return null;
            var bind = src.bindposes;
            int hipsIdx = Array.FindIndex(bones, new Predicate<Transform>(b => b != null && b.name == "Hips"));
            int head = Array.FindIndex(bones, new Predicate<Transform>(b => b != null && b.name == "Head"));

            // Upright axis: from the Hips bone up to the Head bone; falls back to the longest
            // vertex-bounds axis.
            Vector3 span = src.bounds.size;
            bool haveSkel = hipsIdx >= 0 && head >= 0 && hipsIdx < bind.Length && head < bind.Length;
            // The up axis is the component with the largest magnitude: a hips-to-head span of
            // (0.02, 0.9, −0.05) picks y. flip records that the head lies towards the negative
            // end, so heights are then measured from the other side.
            if (haveSkel)
                span = bind[head].inverse.MultiplyPoint3x4(Vector3.zero) - bind[hipsIdx].inverse.MultiplyPoint3x4(Vector3.zero);
            var up = 0;
            if (Mathf.Abs(span[1]) > Mathf.Abs(span[up])) up = 1;
            if (Mathf.Abs(span[2]) > Mathf.Abs(span[up])) up = 2;
            var flip = haveSkel && span[up] < 0f;

            // lo and hi are the extreme vertex coordinates on the up axis; pos is the span, kept
            // above zero so the division below stays finite.
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var v in verts) { lo = Mathf.Min(lo, v[up]); hi = Mathf.Max(hi, v[up]); }
            float pos = Mathf.Max(hi - lo, 1e-9f);
            // With CutHighLegs the leg cut line is the larger of the configured fraction and
            // HighLegsCutFraction.
            float cutFraction = (what & CutHighLegs) != 0 ? Mathf.Max(Plugin.BodyCutFraction, HighLegsCutFraction) : Plugin.BodyCutFraction;

            Vector3 headP = haveSkel ? bind[head].inverse.MultiplyPoint3x4(Vector3.zero) : Vector3.zero;
            // All sideways distances, drops and the crotch box are in bodyLen, the vertex height
            // span divided by 1.9; a body 1.9 tall gives bodyLen 1.
            float bodyLen = pos / 1.9f;
            // The neck region starts higher and reaches less far out when CutNeckIn is set.
            float neckBase = (what & CutNeckIn) != 0 ? 0.797f : 0.781f;
            float neckReach = (what & CutNeckIn) != 0 ? 0.14f : 0.15f;

            // Bones that make up the legs.
            var legBones = new bool[bones.Length];
            for (int k = 0; k < bones.Length; k++)
            {
                string name = bones[k] != null ? bones[k].name : "";
                // Leg bones include the hips and the whole spine, so the leg rule also cuts spine
                // vertices that lie below cutFraction.
                legBones[k] = name == "Hips" || name.StartsWith("Spine") || name.Contains("Leg") || name.Contains("Foot") || name.Contains("Toe");
            }
            int headBone = head;
            // Head cut height: the crown fraction, then the brow fraction, then the configured
            // fraction.
            float headFraction = (what & CutCrown) != 0 ? CrownCutFraction : (what & CutBrow) != 0 ? BrowCutFraction : Plugin.HeadCutFraction;
            // Bones that make up the torso and arms; the hands only when they are asked for.
            var torsoBones = new bool[bones.Length];
            for (int k = 0; k < bones.Length; k++)
            {
                string name = bones[k] != null ? bones[k].name : "";
                bool hand = name.Contains("Hand");
                // Hand bones count as torso only with CutHands, so otherwise the hands are never
                // cut by the torso rule.
                if (hand && (what & CutHands) == 0) torsoBones[k] = false;
                else torsoBones[k] = name.StartsWith("Spine") || name.Contains("Shoulder") || name.Contains("Arm") || hand;
            }
            var faceBones = new bool[bones.Length];
            for (int k = 0; k < bones.Length; k++)
            {
                string name = bones[k] != null ? bones[k].name : "";
                faceBones[k] = name == "Head" || name == "Jaw" || name == "Neck";
            }

            // The crotch strip under the hip sockets stays when the mask asks for it.
            bool keepMask = false;
            Vector3 socketMid = Vector3.zero, socketAcross = Vector3.right, socketFwd = Vector3.forward, socketUp = Vector3.up;
            // The crotch box is built from the midpoint of the hip sockets, the direction between
            // them, straight up the body and a forward direction crossing the two. keepMask stays
            // false when the socket direction is not a unit vector, for instance when both sockets
            // sit at the same point.
            if ((what & CutKeepCrotch) != 0 && haveSkel)
            {
                int socketL = Array.FindIndex(bones, new Predicate<Transform>(b => b != null && b.name == "LeftUpLeg"));
                int socketR = Array.FindIndex(bones, new Predicate<Transform>(b => b != null && b.name == "RightUpLeg"));
                if (socketL >= 0 && socketR >= 0 && socketL < bind.Length && socketR < bind.Length)
                {
                    var pl = bind[socketL].inverse.MultiplyPoint3x4(Vector3.zero);
                    var pr = bind[socketR].inverse.MultiplyPoint3x4(Vector3.zero);
                    socketMid = (pl + pr) * 0.5f;
                    socketAcross = (pl - pr).normalized;          // socket to socket
                    socketUp = Vector3.zero; socketUp[up] = flip ? -1f : 1f; // up the body
                    socketFwd = Vector3.Cross(socketUp, socketAcross).normalized;
                    keepMask = socketAcross.sqrMagnitude > 0.5f;
                }
            }

            // The long axis of the foot, flattened: the body's forward direction.
            Vector3 footAxis = Vector3.zero;
            // The left foot-to-toe direction with its up part zeroed, normalized, or zero when
            // that is negligible; it marks the front for the neck and Norse chest tests.
            if (haveSkel)
            {
                int footL = Array.FindIndex(bones, new Predicate<Transform>(b => b != null && b.name == "LeftFoot"));
                int toeL = Array.FindIndex(bones, new Predicate<Transform>(b => b != null && b.name == "LeftToeBase"));
                if (footL >= 0 && toeL >= 0 && footL < bind.Length && toeL < bind.Length)
                {
                    footAxis = bind[toeL].inverse.MultiplyPoint3x4(Vector3.zero) - bind[footL].inverse.MultiplyPoint3x4(Vector3.zero);
                    footAxis[up] = 0f;
                    footAxis = footAxis.sqrMagnitude > 1e-12f ? footAxis.normalized : Vector3.zero;
                }
            }

            // Shoulder to shoulder, flattened: the axis the ears are pulled in along.
            Vector3 earLateral = Vector3.zero;
            // Shoulder-to-shoulder direction, flattened the same way; zero leaves the ear rule
            // off.
            if ((what & CutEarsIn) != 0 && haveSkel)
            {
                int shoulderL = Array.FindIndex(bones, new Predicate<Transform>(b => b != null && b.name == "LeftShoulder"));
                int shoulderR = Array.FindIndex(bones, new Predicate<Transform>(b => b != null && b.name == "RightShoulder"));
                if (shoulderL >= 0 && shoulderR >= 0 && shoulderL < bind.Length && shoulderR < bind.Length)
                {
                    earLateral = bind[shoulderL].inverse.MultiplyPoint3x4(Vector3.zero) - bind[shoulderR].inverse.MultiplyPoint3x4(Vector3.zero);
                    earLateral[up] = 0f;
                    earLateral = earLateral.sqrMagnitude > 1e-12f ? earLateral.normalized : Vector3.zero;
                }
            }

            var spineBones = new bool[bones.Length];
            for (int k = 0; k < bones.Length; k++)
            {
                string name = bones[k] != null ? bones[k].name : "";
                spineBones[k] = name == "Hips" || name.StartsWith("Spine");
            }

            // cut marks vertices whose triangles are dropped; legCut marks those cut by the leg
            // rule, and heightOf keeps every h, both for the high-leg keep test.
            var cut = new bool[verts.Length];
            var legCut = new bool[verts.Length];
            var heightOf = new float[verts.Length];
            Vector3[] moved = null;
            int legVerts = 0, headVerts = 0, torsoVerts = 0, shoulderSkipped = 0, neckDrawn = 0;
            bool[] neckZone = null;
            // With NeckFull on, torso cuts get NeckFit's neck zone; a failure there just leaves
            // the zone out.
            if (Plugin.NeckFull && (what & CutTorso) != 0)
            {
                try { neckZone = NeckFit.Zone(src, bones); }
                catch (Exception) { neckZone = null; }
            }

            for (int i = 0; i < verts.Length; i++)
            {
                // h is the vertex height as a 0..1 fraction of the span from the feet end: with lo
                // 0, pos 1.9 and a vertex at 1.5, h is about 0.79, inside the neck band.
                float h = (verts[i][up] - lo) / pos;
                if (flip) h = 1f - h;

                var bdat = bw[i];
                // Each vertex belongs to its most heavily weighted bone; on a tie the earlier slot
                // wins.
                int bone = bdat.boneIndex0; float bwt = bdat.weight0;
                if (bdat.weight1 > bwt) { bone = bdat.boneIndex1; bwt = bdat.weight1; }
                if (bdat.weight2 > bwt) { bone = bdat.boneIndex2; bwt = bdat.weight2; }
                if (bdat.weight3 > bwt) bone = bdat.boneIndex3;

                bool keepPatch = false;
                // In the crotch box: within CrotchKeepHalfWidth across, within CrotchKeepHalfDepth
                // front or back, and between CrotchKeepAbove and CrotchKeepBelow under the socket
                // line. With bodyLen 1 that is a strip 0.12 wide, 0.34 deep and 0.195 tall.
                if (keepMask)
                {
                    var dv = verts[i] - socketMid;
                    float along = Mathf.Abs(Vector3.Dot(dv, socketAcross));
                    float around = Mathf.Abs(Vector3.Dot(dv, socketFwd));
                    float din = Vector3.Dot(dv, socketUp);
                    keepPatch = along < CrotchKeepHalfWidth * bodyLen && around < CrotchKeepHalfDepth * bodyLen && din > -CrotchKeepBelow * bodyLen && din < -CrotchKeepAbove * bodyLen;
                }
                heightOf[i] = h;

                // The rules form one else-if chain, so each vertex takes only the first that
                // applies: leg cut, crown flattening, ear pull, head cut, face pull, torso, then
                // the neck pull. A head vertex flattened by CutCrownFlat is therefore never also
                // cut by the head rule.
                if ((what & CutLegs) != 0 && h < cutFraction && bone >= 0 && bone < legBones.Length && legBones[bone] && !keepPatch)
                {
                    cut[i] = true;
                    legCut[i] = true;
                    legVerts++;
                }
                // Above the line the head's skin is flattened towards it.
                else if ((what & CutCrownFlat) != 0 && h >= CrownFlatFrom && bone == headBone && haveSkel)
                {
                    float kept = CrownFlatFrom + (h - CrownFlatFrom) * CrownFlatKeep;
                    if (moved == null) moved = (Vector3[])verts.Clone();
                    var nv = verts[i];
                    // The new height is written as an absolute coordinate, measured down from hi
                    // when flipped.
                    nv[up] = flip ? hi - kept * pos : lo + kept * pos;
                    moved[i] = nv;
                }
                // In the ear band, head skin far out to the side is pulled in towards the head.
                else if ((what & CutEarsIn) != 0 && earLateral != Vector3.zero && h >= EarsLow && h < EarsHigh && bone == headBone && haveSkel)
                {
                    // across is the signed distance from the head bone along the shoulder line,
                    // and only the part beyond EarsFrom shrinks, to a quarter. With bodyLen 1, a
                    // point 0.10 out is moved to 0.07, scaled by fade, which ramps over 0.01 at
                    // both band edges.
                    float across = Vector3.Dot(verts[i] - headP, earLateral);
                    float far = Mathf.Abs(across);
                    float keep = EarsFrom * bodyLen;
                    float fade = Mathf.Min(Mathf.Clamp01((h - EarsLow) / 0.01f), Mathf.Clamp01((EarsHigh - h) / 0.01f));
                    if (far > keep)
                    {
                        float nd1 = keep + (far - keep) * EarsKeep;
                        if (moved == null) moved = (Vector3[])verts.Clone();
                        moved[i] = verts[i] + earLateral * (Mathf.Sign(across) * (nd1 - far) * fade);
                        headVerts++;
                    }
                }
                else if ((what & (CutHead | CutCrown)) != 0 && h >= headFraction && bone == headBone)
                {
                    cut[i] = true;
                    headVerts++;
                }
                // Face skin in the eye band is drawn in towards the head's centre line.
                else if ((what & CutFace) != 0 && h >= 0.862f && h < 0.9325f && bone >= 0 && bone < faceBones.Length && faceBones[bone] && haveSkel)
                {
                    // sp ramps up over 0.024 from each band edge, and the pull takes up to 28% of
                    // the horizontal distance to the head bone while keeping the height.
                    float sp = Mathf.Min(Mathf.Clamp01((h - 0.862f) / 0.024f), Mathf.Clamp01((0.9325f - h) / 0.024f));
                    Vector3 face = verts[i] - headP;
                    face[up] = 0f;
                    var fv = headP + face * (1f - 0.28f * sp);
                    fv[up] = verts[i][up];
                    if (moved == null) moved = (Vector3[])verts.Clone();
                    moved[i] = fv;
                    headVerts++;
                }
                else if ((what & CutTorso) != 0 && bone >= 0 && bone < torsoBones.Length && torsoBones[bone])
                {
                    // Neck zone vertices are never cut here; they are moved only when there is no
                    // neck profile or CutNeckTight is set, and are otherwise left for the later
                    // passes.
                    if (neckZone != null && neckZone[i])
                    {
                        // Neck zone: pulled in and down instead of cut.
                        if (haveSkel && (what >> NeckProfileShift == 0 || (what & CutNeckTight) != 0))
                        {
                            if (moved == null) moved = (Vector3[])verts.Clone();
                            var off = verts[i] - headP;
                            off[up] = 0f;
                            bool tight = (what & CutNeckTight) != 0;
                            bool ringIn = (what & CutNeckRingIn) != 0;
                            // Horizontal scale and drop in bodyLen: 0.9 and 0.025 by default, 0.75
                            // and 0.035 when tight, 0.7 and 0.042 with CutNeckRingIn.
                            float scale = tight ? 0.75f : 0.9f;
                            float drop = tight ? 0.035f : 0.025f;
                            if (ringIn)
                            {
                                scale = 0.7f;
                                drop = 0.042f;
                            }
                            // With CutNeckTuckDeep, a zone vertex with less than 0.3 of its weight
                            // on neck, head or jaw bones is cut and counted as a skipped shoulder;
                            // the rest are pulled hard in, to 0.3375 of their distance, and
                            // dropped by 0.065.
                            if ((what & CutNeckTuckDeep) != 0)
                            {
                                float neckWeight = 0f;
                                if (bdat.weight0 > 0f && NeckishBone(bones, bdat.boneIndex0)) neckWeight += bdat.weight0;
                                if (bdat.weight1 > 0f && NeckishBone(bones, bdat.boneIndex1)) neckWeight += bdat.weight1;
                                if (bdat.weight2 > 0f && NeckishBone(bones, bdat.boneIndex2)) neckWeight += bdat.weight2;
                                if (bdat.weight3 > 0f && NeckishBone(bones, bdat.boneIndex3)) neckWeight += bdat.weight3;
                                if (neckWeight < 0.3f)
                                {
                                    cut[i] = true;
                                    torsoVerts++;
                                    shoulderSkipped++;
                                    continue;
                                }
                                scale = 0.3375f;
                                drop = 0.065f;
                                neckDrawn++;
                            }
                            var np = headP + off * scale;
                            // Moving down subtracts along the up axis, or adds when the body is
                            // flipped.
                            np[up] = verts[i][up] - (flip ? -1f : 1f) * drop * bodyLen;
                            moved[i] = np;
                        }
                    }
                    else
                    {
                        if (haveSkel)
                        {
                            var flat = verts[i] - headP;
                            flat[up] = 0f;
                            float from = neckBase;
                            float reach = neckReach;
                            // Front vertices, more than 0.01 bodyLen ahead of the head bone, get
                            // the higher start and shorter reach of the neck region unless
                            // CutNeckIn already set them.
                            if ((what & CutNeckIn) == 0 && Vector3.Dot(flat, footAxis) > 0.01f * bodyLen)
                            {
                                from = 0.797f;
                                reach = 0.14f;
                            }
                            if ((what & CutNeckSmall) != 0) reach = 0.1f;
                            if ((what & CutNeckTight) != 0)
                            {
                                from = 0.8f;
                                reach = 0.085f;
                            }
                            // Tight neck ring: in the band 0.765 to 0.81 and within 0.2 bodyLen of
                            // the head line, vertices are either cut (CutNoFloor) or drawn in.
                            // Distances up to 0.06 stay and the rest shrinks to 2/7: a vertex 0.13
                            // out ends at 0.08 and sinks by 0.0175 bodyLen.
                            if ((what & CutNeckTight) != 0 && h >= 0.765f && h < 0.81f && flat.magnitude < 0.2f * bodyLen)
                            {
                                if ((what & CutNoFloor) != 0)
                                {
                                    cut[i] = true;
                                    torsoVerts++;
                                    continue;
                                }
                                float rel = flat.magnitude / bodyLen;
                                float shrunk = rel <= 0.06f ? rel : 0.06f + (rel - 0.06f) * 0.28571427f;
                                if (moved == null) moved = (Vector3[])verts.Clone();
                                var rp = headP + (rel > 1e-6f ? flat * (shrunk / rel) : flat);
                                float sink = Mathf.Clamp01((rel - 0.06f) / 0.08f) * 0.02f;
                                rp[up] = verts[i][up] - (flip ? -1f : 1f) * sink * bodyLen;
                                moved[i] = rp;
                                continue;
                            }
                            // Vertices high enough and close enough to the head line are the neck
                            // itself and are never cut by the torso rule.
                            if (h >= from && flat.magnitude < reach * bodyLen)
                            {
                                // The neck itself stays; with CutNeckIn it is pulled in, otherwise
                                // its low rim is eased in and down.
                                if ((what & CutNeckIn) != 0)
                                {
                                    NeckIn(ref moved, verts, i, h, up, headP);
                                    continue;
                                }
                                // Without CutNeckIn, only neck vertices below 0.835 and without a
                                // tight collar get the rim ease; blend grows from 0.075 to 0.14
                                // bodyLen out and fades in over 0.02 below 0.835. At 0.14 out and
                                // h 0.8 blend is 1, so the vertex moves 12% in and 0.035 bodyLen
                                // down.
                                if (!(h < 0.835f) || (what & CutNeckTight) != 0) continue;
                                float blend = Mathf.Clamp01((flat.magnitude / bodyLen - 0.075f) / 0.065f) * Mathf.Clamp01((0.835f - h) / 0.02f);
                                if (!(blend > 0f)) continue;
                                if (moved == null) moved = (Vector3[])verts.Clone();
                                var ep = headP + flat * (1f - 0.12f * blend);
                                ep[up] = verts[i][up] - (flip ? -1f : 1f) * 0.035f * blend * bodyLen;
                                moved[i] = ep;
                                continue;
                            }
                        }
                        // The skin at the front of the chest stays under the Norse chest's open front.
                        if ((what & CutWristLong) != 0 && haveSkel && footAxis != Vector3.zero && Dev.Get("norse.vskin", 1f) > 0f)
                        {
                            // A vertex ahead of the head line, within norse.vskinw to either side
                            // and less than norse.vskinh below the head bone, skips the cut and
                            // stays.
                            var off = verts[i] - headP;
                            float below = -(flip ? -1f : 1f) * off[up];
                            off[up] = 0f;
                            float forward = Vector3.Dot(off, footAxis);
                            float sideways = (off - footAxis * forward).magnitude;
                            if (forward > 0.01f * bodyLen && sideways < Dev.Get("norse.vskinw", 0.14f) * bodyLen && below < Dev.Get("norse.vskinh", 0.29f) * bodyLen)
                                continue;
                        }
                        // With CutShortChest, spine-bone vertices below ShortChestKeepBelow stay;
                        // every other vertex reaching this point is cut.
                        if ((what & CutShortChest) == 0 || !(h < ShortChestKeepBelow) || !spineBones[bone])
                        {
                            cut[i] = true;
                            torsoVerts++;
                        }
                    }
                }
                else if ((what & CutTorso) != 0 && (what & CutNeckIn) != 0 && haveSkel && bone >= 0 && bone < faceBones.Length && faceBones[bone])
                {
                    // Neck and head bone vertices outside the torso rule still get NeckIn when
                    // CutNeckIn is set.
                    NeckIn(ref moved, verts, i, h, up, headP);
                }
            }
            if (shoulderSkipped + neckDrawn > 0)
                Plugin.Log.LogInfo("Body cut: neck base under the Glodvardr collar kept out of its side openings (" + shoulderSkipped + " shoulder vertices not drawn, " + neckDrawn + " neck vertices drawn in).");

            // The top of the neck is tucked in under a tall collar.
            if ((what & CutNeckTight) != 0 && haveSkel)
            {
                // The tuck acts on uncut vertices with at least half their weight on neck, head or
                // jaw bones and whose main bone is not a jaw or eye bone; it starts from any
                // position moved earlier.
                int neck = Array.FindIndex(bones, new Predicate<Transform>(b => b != null && b.name == "Neck"));
                if (neck >= 0 && neck < bind.Length)
                {
                    var neckP = bind[neck].inverse.MultiplyPoint3x4(Vector3.zero);
                    var neckUp = (headP - neckP).normalized;
                    float depth = ((what & CutNeckTuckDeep) != 0 ? 0.025f : 0.015f) * bodyLen;
                    float bandLo = 0.05f * bodyLen;
                    float bandHi = 0.13f * bodyLen;
                    float radius = 0.075f * bodyLen;
                    float fadeLen = 0.02f * bodyLen;
                    var neckish = new bool[bones.Length];
                    var faceish = new bool[bones.Length];
                    for (int k = 0; k < bones.Length; k++)
                    {
                        string name = bones[k] != null ? bones[k].name : "";
                        neckish[k] = name.Contains("Neck") || name.Contains("Head") || name.Contains("Jaw");
                        faceish[k] = name.Contains("Jaw") || name.Contains("Eye");
                    }
                    int tucked = 0;
                    for (int k = 0; k < verts.Length; k++)
                    {
                        if (cut[k]) continue;
                        var wt = bw[k];
                        float neckWeight = (neckish[wt.boneIndex0] ? wt.weight0 : 0f) + (neckish[wt.boneIndex1] ? wt.weight1 : 0f) + (neckish[wt.boneIndex2] ? wt.weight2 : 0f) + (neckish[wt.boneIndex3] ? wt.weight3 : 0f);
                        if (neckWeight < 0.5f) continue;
                        int main = wt.boneIndex0;
                        float mainW = wt.weight0;
                        if (wt.weight1 > mainW) { main = wt.boneIndex1; mainW = wt.weight1; }
                        if (wt.weight2 > mainW) { main = wt.boneIndex2; mainW = wt.weight2; }
                        if (wt.weight3 > mainW) main = wt.boneIndex3;
                        if (faceish[main]) continue;
                        var cur = moved != null ? moved[k] : verts[k];
                        var rel = cur - neckP;
                        // Between 0.05 and 0.13 bodyLen up the neck and farther than 0.075 from
                        // its axis, a vertex is pushed towards the axis by up to depth, ramped
                        // over 0.02 at both ends. 0.09 up and 0.085 out gives min(0.015, 0.085 −
                        // 0.075 + 0.005) × 1 = 0.015 bodyLen without the deep tuck.
                        float along = Vector3.Dot(rel, neckUp);
                        if (along <= bandLo || along >= bandHi) continue;
                        var outward = rel - neckUp * along;
                        float dist = outward.magnitude;
                        if (dist <= radius) continue;
                        float ramp = Mathf.Min(Mathf.Clamp01((along - bandLo) / fadeLen), Mathf.Clamp01((bandHi - along) / fadeLen));
                        float push = Mathf.Min(depth, Mathf.Max(dist - radius + 0.005f * bodyLen, 0f)) * ramp;
                        if (push <= 0f) continue;
                        if (moved == null) moved = (Vector3[])verts.Clone();
                        moved[k] = cur - outward / dist * push;
                        tucked++;
                    }
                    Plugin.Log.LogInfo("Body cut: neck top tucked under the tall collar (" + tucked + " vertices, " + ((what & CutNeckTuckDeep) != 0 ? "2.5" : "1.5") + " cm).");
                }
            }

            // The vanilla-fit chests keep the neck and shoulders as they are; the skin cover
            // decides which of them lie under the armor.
            bool[] covered = null;
            if ((what & CutTorso) != 0 && haveSkel && (what & CutVanilla) != 0)
            {
                // Only vertices above 0.7 of the height, within 0.26 bodyLen of the head bone
                // horizontally and not on the head, jaw, hands or forearms are handed to the
                // cover. Their moves are undone and they are uncut, SkinCover's flag says whether
                // they lie under the armor, and a nonzero tuck offset is added to the rest
                // position. Triangles whose three corners are all covered are dropped later.
                var cover = SkinCover.ForProfile(what >> NeckProfileShift);
                if (cover != null && cover.Length == verts.Length)
                {
                    covered = new bool[verts.Length];
                    var tuck = SkinCover.TuckFor(what >> NeckProfileShift);
                    int shown = 0, under = 0;
                    for (int k = 0; k < verts.Length; k++)
                    {
                        if ((verts[k][up] - lo) / pos < 0.7f) continue;
                        int bi0 = bw[k].boneIndex0;
                        string name = bi0 >= 0 && bi0 < bones.Length && bones[bi0] != null ? bones[bi0].name : "";
                        if (name == "Head" || name == "Jaw" || name.Contains("Hand") || name.Contains("ForeArm")) continue;
                        var flat = verts[k] - headP;
                        flat[up] = 0f;
                        if (flat.magnitude > 0.26f * bodyLen) continue;
                        if (moved != null) moved[k] = verts[k];
                        cut[k] = false;
                        covered[k] = cover[k];
                        if (cover[k]) under++;
                        else shown++;
                        if (tuck != null && k < tuck.Length && tuck[k].sqrMagnitude > 0f)
                        {
                            if (moved == null) moved = (Vector3[])verts.Clone();
                            moved[k] = verts[k] + tuck[k];
                        }
                    }
                    Plugin.Log.LogInfo("Body cut: vanilla neck and shoulders: " + shown + " skin vertices drawn as they are, " + under + " under the armor.");
                }
            }

            // The other chests' neck profiles put their vertices where the profile says.
            if ((what & CutTorso) != 0 && haveSkel && what >> NeckProfileShift > 0 && (what & CutVanilla) == 0)
            {
                // Profile entries give final positions per vertex index; they overwrite earlier
                // moves and uncut the vertex. With CutNeckTight and a neck zone, zone vertices
                // keep what the zone rule did.
                var profile = NeckFit.Profile(what >> NeckProfileShift);
                if (profile != null)
                {
                    if (moved == null) moved = (Vector3[])verts.Clone();
                    bool skipZone = (what & CutNeckTight) != 0 && neckZone != null;
                    foreach (var kv in profile)
                    {
                        if (kv.Key < 0 || kv.Key >= moved.Length) continue;
                        if (skipZone && kv.Key < neckZone.Length && neckZone[kv.Key]) continue;
                        moved[kv.Key] = kv.Value;
                        cut[kv.Key] = false;
                    }
                }
            }

            // The hands stay, and so does every triangle that touches them.
            if ((what & CutTorso) != 0 && (what & CutHands) == 0)
            {
                // A hand vertex is one whose main bone name contains Hand.
                var handVert = new bool[verts.Length];
                for (int k = 0; k < verts.Length; k++)
                {
                    var wt = bw[k];
                    int main = wt.boneIndex0;
                    float mainW = wt.weight0;
                    if (wt.weight1 > mainW) { main = wt.boneIndex1; mainW = wt.weight1; }
                    if (wt.weight2 > mainW) { main = wt.boneIndex2; mainW = wt.weight2; }
                    if (wt.weight3 > mainW) main = wt.boneIndex3;
                    handVert[k] = main >= 0 && main < bones.Length && bones[main] != null && bones[main].name.Contains("Hand");
                }
                if ((what & CutWristLong) != 0)
                {
                    // The forearm next to the wrist stays too, up to a share of the forearm's length.
                    float keepReach = Dev.Get("norse.wristkeep", 1.3f);
                    int keptArm = 0;
                    foreach (string side in new[] { "Left", "Right" })
                    {
                        int fore = Array.FindIndex(bones, new Predicate<Transform>(b => b != null && b.name == side + "ForeArm"));
                        int hand = Array.FindIndex(bones, new Predicate<Transform>(b => b != null && b.name == side + "Hand"));
                        if (fore < 0 || hand < 0 || fore >= bind.Length || hand >= bind.Length) continue;
                        var foreP = bind[fore].inverse.MultiplyPoint3x4(Vector3.zero);
                        var handP = bind[hand].inverse.MultiplyPoint3x4(Vector3.zero);
                        var armAxis = handP - foreP;
                        float len = armAxis.magnitude;
                        if (len < 1e-6f) continue;
                        armAxis /= len;
                        for (int k = 0; k < verts.Length; k++)
                        {
                            if (handVert[k]) continue;
                            var wt = bw[k];
                            bool onArm = (wt.boneIndex0 == fore && wt.weight0 > 0.3f)
                                || (wt.boneIndex1 == fore && wt.weight1 > 0.3f)
                                || wt.boneIndex0 == hand
                                || (wt.boneIndex1 == hand && wt.weight1 > 0.3f);
                            if (!onArm) continue;
                            float back = Vector3.Dot(verts[k] - handP, -armAxis);
                            var off = verts[k] - handP + armAxis * back;
                            if (back >= -0.2f * len && back <= keepReach * len && off.magnitude < 0.6f * len)
                            {
                                handVert[k] = true;
                                keptArm++;
                            }
                        }
                    }
                    Plugin.Log.LogInfo("Body hiding: " + keptArm + " forearm vertices next to the wrists kept under the sleeves (" + (keepReach * 100f).ToString("0") + " % of the forearm).");
                }
                // Any triangle with a hand vertex has all three corners uncut, so the wrist edge
                // stays closed. This runs after the other passes and overrides their cut marks,
                // though not the covered or chipped drops.
                var all = src.triangles;
                for (int t = 0; t + 2 < all.Length; t += 3)
                {
                    int ta = all[t], tb = all[t + 1], tc = all[t + 2];
                    if (handVert[ta] || handVert[tb] || handVert[tc])
                    {
                        cut[ta] = false;
                        cut[tb] = false;
                        cut[tc] = false;
                    }
                }
            }

            // Vellfari chest: covered chest and back skin well below and outside the neck is not drawn.
            bool[] chipped = null;
            // Only for the Vellfari profile with the vanilla cover. Covered vertices more than
            // 0.04 bodyLen below the Neck bone and more than 0.185 bodyLen from it horizontally
            // are chipped, and every triangle touching one is dropped.
            if ((what & CutTorso) != 0 && haveSkel && (what & CutVanilla) != 0 && covered != null && what >> NeckProfileShift == NeckFit.ProfileFor(StableHash("ArmorVellfariChest")) && Dev.Get("vf.chip", 1f) > 0f)
            {
                int neck = Array.FindIndex(bones, new Predicate<Transform>(b => b != null && b.name == "Neck"));
                if (neck >= 0 && neck < bind.Length)
                {
                    var neckP = bind[neck].inverse.MultiplyPoint3x4(Vector3.zero);
                    float below = Dev.Get("vf.chiph", -0.04f) * bodyLen;
                    float outside = Dev.Get("vf.chipr", 0.185f) * bodyLen;
                    int chips = 0;
                    chipped = new bool[verts.Length];
                    for (int k = 0; k < verts.Length; k++)
                    {
                        if (!covered[k]) continue;
                        var rel = verts[k] - neckP;
                        float rise = rel[up];
                        rel[up] = 0f;
                        if (rise < below && rel.magnitude > outside)
                        {
                            chipped[k] = true;
                            chips++;
                        }
                    }
                    Plugin.Log.LogInfo("Body cut: Vellfari: triangles with one of " + chips + " covered chest/back vertices are not drawn.");
                }
            }

            // Build the cut mesh, dropping the triangles that use a cut vertex.
            var copy = UnityEngine.Object.Instantiate(src);
            // The name lists the main cuts and serves only the log.
            copy.name = src.name + ((what & CutLegs) != 0 ? "_noLegs" : "") + ((what & CutHead) != 0 ? "_noScalp" : "") + ((what & CutCrown) != 0 ? "_noCrown" : "") + ((what & CutEarsIn) != 0 ? "_earsIn" : "") + ((what & CutTorso) != 0 ? "_noTorso" : "");
            int keptTris = 0, droppedTris = 0;
            for (int sm = 0; sm < src.subMeshCount; sm++)
            {
                var t = src.GetTriangles(sm);
                var kept = new List<int>(t.Length);
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    // With the high leg cut, a triangle cut only on leg vertices that reaches far
                    // enough above the cut line is kept.
                    bool forceKeep = false;
                    // forceKeep saves a triangle whose cut corners were all cut by the leg rule
                    // and whose highest corner lies above cutFraction plus bodycut.highkeep.
                    // Heights never exceed 1, so with the default of 9 this takes effect only when
                    // the Dev value is lowered.
                    if ((what & CutHighLegs) != 0)
                    {
                        int ta = t[k], tb = t[k + 1], tc = t[k + 2];
                        bool legsOnly = (!cut[ta] || legCut[ta]) && (!cut[tb] || legCut[tb]) && (!cut[tc] || legCut[tc]);
                        float top = Mathf.Max(heightOf[ta], Mathf.Max(heightOf[tb], heightOf[tc]));
                        if (legsOnly && (cut[ta] || cut[tb] || cut[tc]) && top > cutFraction + Dev.Get("bodycut.highkeep", 9f)) forceKeep = true;
                    }
                    // A triangle is dropped when any corner is cut, all three are covered, or any
                    // is chipped.
                    if (!forceKeep && (cut[t[k]] || cut[t[k + 1]] || cut[t[k + 2]]
                        || (covered != null && covered[t[k]] && covered[t[k + 1]] && covered[t[k + 2]])
                        || (chipped != null && (chipped[t[k]] || chipped[t[k + 1]] || chipped[t[k + 2]]))))
                    {
                        droppedTris++;
                        continue;
                    }

                    kept.Add(t[k]); kept.Add(t[k + 1]); kept.Add(t[k + 2]);
                    keptTris++;
                }
                copy.SetTriangles(kept, sm);
            }
            // The moved positions replace the copy's vertices as a whole, and its bounds are
            // recomputed.
            if (moved != null) { copy.vertices = moved; copy.RecalculateBounds(); }
            Plugin.Log.LogInfo($"Body hiding: '{copy.name}': {droppedTris} triangles hidden, {keptTris} kept ({legVerts} leg vertices below {cutFraction:0.000}, {torsoVerts} torso/arm vertices, {headVerts} head vertices above {headFraction:0.000} of body height; up axis {"xyz"[up]}{(flip ? ", flipped" : "")}).");
            // A cut that neither dropped a triangle nor moved a vertex, or that dropped every
            // triangle, is destroyed and null is returned; Apply caches that null and keeps the
            // original.
            if ((droppedTris == 0 && moved == null) || keptTris == 0)
            {
                Plugin.Log.LogWarning("Body hiding: that cut looks wrong, so the body is left as it is.");
                UnityEngine.Object.Destroy(copy);
                return null;
            }
            return copy;
        }

        // A string hash that is the same on every run, matching the game's item hashes.
        private static int StableHash(string s)
        {
            // Even-indexed characters go into h1 and odd ones into h2, each step multiplying by 33
            // and XOR-ing the character, and a NUL ends the string early. For "ab", h1 = 5381 × 33
            // ^ 'a' = 177604 and h2 = 177573 ^ 'b' = 177607; the result is h1 + h2 × 1566083941,
            // wrapping on overflow.
            int h1 = 5381;
            int h2 = h1;
            for (int i = 0; i < s.Length && s[i] != '\0'; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ s[i];
                // With an odd length the loop stops after the last character, so h2 never reads
                // past the end.
                if (i == s.Length - 1 || s[i + 1] == '\0') break;
                h2 = ((h2 << 5) + h2) ^ s[i + 1];
            }
            return h1 + h2 * 1566083941;
        }

        /// <summary>
        /// Item hash sets are built once when the class loads; Apply tests the worn hashes against
        /// them.
        /// </summary>
        private static readonly int CapHelmHash = StableHash("HelmetNoreBlackForest");
        private static readonly HashSet<int> LegsHashes = new HashSet<int>
        {
            StableHash(LegsItemId), StableHash("ArmorNoreBlackForestLegs"), StableHash("ArmorMirewardenLegs"), StableHash("ArmorFellwalkerLegs"),
            StableHash("ArmorVellfariLegs"), StableHash("ArmorThokufariLegs"), StableHash("ArmorHuldrLegs"), StableHash("ArmorGlodvardLegs")
        };
        private static readonly HashSet<int> HelmHashes = new HashSet<int>
        {
            StableHash(HelmItemId), StableHash("HelmetMirewarden"), StableHash("HelmetFellwalker"), StableHash("HelmetVellfari")
        };
        private static readonly HashSet<int> ChestHashes = new HashSet<int>
        {
            StableHash("ArmorNorseBoneChest"), StableHash("ArmorNoreBlackForestChest"), StableHash("ArmorMirewardenChest"), StableHash("ArmorFellwalkerChest"),
            StableHash("ArmorVellfariChest"), StableHash("ArmorThokufariChest"), StableHash("ArmorHuldrChest"), StableHash("ArmorGlodvardChest")
        };
        private static readonly HashSet<int> GloveChestHashes = new HashSet<int>();
        /// <summary>
        /// The cut cache maps (original mesh, mask) to the cut mesh, or to null when a cut failed.
        /// OriginalOf and MaskOf map each cut back to its original and mask; originals appear in
        /// neither.
        /// </summary>
        private static readonly Dictionary<KeyValuePair<Mesh, int>, Mesh> CutOf = new Dictionary<KeyValuePair<Mesh, int>, Mesh>();
        private static readonly Dictionary<Mesh, Mesh> OriginalOf = new Dictionary<Mesh, Mesh>();
        private static readonly Dictionary<Mesh, int> MaskOf = new Dictionary<Mesh, int>();
        /// <summary>
        /// Helper mesh caches keyed by original body mesh, plus the armor name where one builder
        /// serves several armors; FurMats maps a leg material to its fur copy.
        /// </summary>
        private static readonly Dictionary<KeyValuePair<Mesh, string>, Mesh> UnderMesh = new Dictionary<KeyValuePair<Mesh, string>, Mesh>();
        private static readonly Dictionary<Material, Material> FurMats = new Dictionary<Material, Material>();
        private static readonly Vector2[] ChestUnderTexel = { new Vector2(0.4342f, 0.9006f), new Vector2(0.1735f, 0.8684f), new Vector2(0.3074f, 0.9887f) };
        private static readonly Dictionary<Mesh, Mesh> BibMesh = new Dictionary<Mesh, Mesh>();
        private static readonly Dictionary<Mesh, Mesh> WrapMesh = new Dictionary<Mesh, Mesh>();
        private static readonly Dictionary<KeyValuePair<Mesh, string>, Mesh> CollarMesh = new Dictionary<KeyValuePair<Mesh, string>, Mesh>();
        /// <summary>
        /// Unpacked UV masks, built on first use.
        /// </summary>
        private static readonly Dictionary<string, bool[]> UvMasks = new Dictionary<string, bool[]>();
        /// <summary>
        /// The lap report of the current Postfix call, cleared at its start.
        /// </summary>
        private static readonly StringBuilder _lapReport = new StringBuilder();
        /// <summary>
        /// Instance ids of unreadable meshes already warned about, so each is logged once.
        /// </summary>
        private static readonly HashSet<int> UnreadableMeshes = new HashSet<int>();

        // Moves the neck and head bones down (and the head back) while on, and back to rest when off.
        public class NeckDrop : MonoBehaviour
        {
            /// <summary>
            /// Offsets applied in LateUpdate, scaled by the character's lossy y scale: the neck
            /// moves 0.02 down, and the head 0.035 down and 0.025 back.
            /// </summary>
            public const float NeckDropM = 0.02f;
            public const float HeadDropM = 0.035f;
            public const float Back = 0.025f;
            public const float Drop = 0.055f;
            public Transform Neck;
            public Transform Head;
            public bool On;
            /// <summary>
            /// Rest local positions of the two bones, recorded on the first LateUpdate that has
            /// both.
            /// </summary>
            private Vector3 _nBase;
            private Vector3 _hBase;
            private bool _haveBase;

            internal static void Sync(VisEquipment vis, SkinnedMeshRenderer body, bool on)
            {
                // The component is added only when the drop is first turned on and both bones are
                // found; after that it stays on the object and only On changes.
                var drop = vis.GetComponent<NeckDrop>();
                if (drop == null)
                {
                    if (!on) return;
                    Transform neck = null;
                    Transform head = null;
                    foreach (var bone in body.bones)
                    {
                        if (bone == null) continue;
                        if (bone.name == "Neck") neck = bone;
                        else if (bone.name == "Head") head = bone;
                    }
                    if (neck == null || head == null) return;
                    drop = vis.gameObject.AddComponent<NeckDrop>();
                    drop.Neck = neck;
                    drop.Head = head;
                }
                drop.On = on;
            }

            private void LateUpdate()
            {
                if (Neck == null || Head == null) return;
                // Restoring the recorded rest position every frame before adding the offset keeps
                // the offset from building up over frames, and turning it off returns the bones to
                // rest.
                if (!_haveBase)
                {
                    _nBase = Neck.localPosition;
                    _hBase = Head.localPosition;
                    _haveBase = true;
                }
                Neck.localPosition = _nBase;
                Head.localPosition = _hBase;
                if (!On) return;
                // Down and back follow the character's own up and forward axes, so the drop stays
                // correct however the character is turned.
                float scale = transform.lossyScale.y;
                Neck.position += -transform.up * (NeckDropM * scale);
                Head.position += (-transform.up * HeadDropM - transform.forward * Back) * scale;
            }
        }
    }
}
