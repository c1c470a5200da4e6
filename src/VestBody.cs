/*
 * Fills the Vellfari chest's openings with body. Under that chest the body is cut: only the skin
 * the vest leaves bare at the neck and shoulders is drawn, and the vest's armholes are opened so
 * the sleeves move free (ArmFitHelpers.OpenArmholes). Through those gaps one would look into the
 * empty body. Sync puts a copy of the body's chest, shoulders and upper arms, drawn a little inside
 * the skin with the body's own material, on a child of the worn chest's renderer, so skin shows in
 * the gaps instead. The copy leaves out what SkinCover finds wholly under the vest and what would
 * stand outside it, and is kept per original body mesh and neck profile. It is shown only while the
 * body wears its cut, and it goes with the chest when the chest comes off.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    internal static class VestBody
    {
        /// <summary>
        /// Name of the helper object under the chest renderer; it is found again by this name.
        /// </summary>
        private const string Name = "ArmorSetVestBody";
        private const string Coat = "VellfariChest";
        /// <summary>
        /// The copy per original body mesh and neck profile, or null when none could be made, so a
        /// failed build is not retried.
        /// </summary>
        private static readonly Dictionary<KeyValuePair<Mesh, int>, Mesh> Built = new Dictionary<KeyValuePair<Mesh, int>, Mesh>();
        /// <summary>
        /// The Vellfari chest renderer found last for each character.
        /// </summary>
        private static readonly Dictionary<VisEquipment, SkinnedMeshRenderer> Chests = new Dictionary<VisEquipment, SkinnedMeshRenderer>();

        // Called on every update of a character wearing the Vellfari chest.
        internal static void Sync(VisEquipment vis, SkinnedMeshRenderer body, bool bodyIsCut, int neckProfile)
        {
            if (vis == null || body == null) return;
            // The chest's own renderer: its mesh carries the coat name (the skirt part and the
            // body's helper meshes are left out). It is looked for again only once the one found
            // before is gone.
            if (!Chests.TryGetValue(vis, out SkinnedMeshRenderer chest) || chest == null || chest.sharedMesh == null || !chest.sharedMesh.name.Contains(Coat))
            {
                chest = null;
                foreach (SkinnedMeshRenderer r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    if (r == null || r == body || r.sharedMesh == null || r.gameObject.name == "ArmorSetSkirtClothPart" || r.gameObject.name == Name) continue;
                    string n = r.sharedMesh.name;
                    if (n.Contains(Coat) && !n.StartsWith("ArmorSet"))
                    {
                        chest = r;
                        break;
                    }
                }
                if (chest != null)
                {
                    // Characters that are gone are dropped whenever one is added.
                    List<VisEquipment> gone = new List<VisEquipment>();
                    foreach (VisEquipment k in Chests.Keys)
                    {
                        if (k == null) gone.Add(k);
                    }
                    foreach (VisEquipment k in gone) Chests.Remove(k);
                    Chests[vis] = chest;
                }
            }
            // Not attached yet, or only carried (BodyCut.WarmChest): nothing to fill.
            if (chest == null) return;
            Transform have = chest.transform.Find(Name);
            // The uncut body already shows everything; the copy would only lie under it.
            bool on = bodyIsCut && Dev.Get("vf.vestbody", 1f) > 0f;
            if (!on)
            {
                if (have != null && have.gameObject.activeSelf) have.gameObject.SetActive(false);
                return;
            }
            Mesh orig = BodyCut.Original(body.sharedMesh);
            if (orig == null) return;
            var key = new KeyValuePair<Mesh, int>(orig, neckProfile);
            if (!Built.TryGetValue(key, out Mesh mesh))
            {
                mesh = Build(orig, body.bones, neckProfile);
                Built[key] = mesh;
            }
            if (mesh == null)
            {
                if (have != null && have.gameObject.activeSelf) have.gameObject.SetActive(false);
                return;
            }
            SkinnedMeshRenderer smr = have != null ? have.GetComponent<SkinnedMeshRenderer>() : null;
            if (smr == null)
            {
                var go = new GameObject(Name) { layer = body.gameObject.layer };
                // Under the chest renderer, so it is destroyed with the chest.
                go.transform.SetParent(chest.transform, false);
                smr = go.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMaterial = body.sharedMaterial;
                smr.updateWhenOffscreen = true;
            }
            else if (!smr.gameObject.activeSelf) smr.gameObject.SetActive(true);
            // The body's bones and mesh go on every time, so a new profile or body mesh takes
            // effect.
            if (smr.sharedMesh != mesh)
            {
                smr.sharedMesh = mesh;
                smr.bones = body.bones;
                smr.rootBone = body.rootBone;
                smr.localBounds = body.localBounds;
            }
        }

        // The body's chest, shoulders and upper arms, moved vf.bodyin units in along the normals.
        private static Mesh Build(Mesh orig, Transform[] bones, int profile)
        {
            if (!orig.isReadable) return null;
            Vector3[] verts = orig.vertices;
            Vector3[] nrm = orig.normals;
            BoneWeight[] bw = orig.boneWeights;
            Matrix4x4[] bind = orig.bindposes;
            int hips = System.Array.FindIndex(bones, b => b != null && b.name == "Hips");
            int neck = System.Array.FindIndex(bones, b => b != null && b.name == "Neck");
            if (bw.Length != verts.Length || nrm == null || nrm.Length != verts.Length || hips < 0 || neck < 0 || hips >= bind.Length || neck >= bind.Length) return null;
            float unit = (bind[neck].inverse.MultiplyPoint3x4(Vector3.zero) - bind[hips].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude / 0.698f;
            // The bones of the chest underlay under the Vellfari chest: the upper spine, the
            // shoulders and the upper arms, but not Spine.
            bool[] keep = new bool[verts.Length];
            for (int k = 0; k < verts.Length; k++)
            {
                int b0 = bw[k].boneIndex0;
                string name = b0 >= 0 && b0 < bones.Length && bones[b0] != null ? bones[b0].name : "";
                keep[k] = name == "Spine1" || name == "Spine2" || name == "LeftShoulder" || name == "RightShoulder" || name == "LeftArm" || name == "RightArm";
            }
            // Skin that SkinCover finds under the vest at all three corners cannot be seen; skin
            // whose copy would stand outside the vest (UnderlayPoke) is left out as well. Either
            // mask is dropped when its length does not match.
            bool[] cover = SkinCover.ForProfile(profile);
            if (cover != null && cover.Length != verts.Length) cover = null;
            bool[] poke = SkinCover.UnderlayPoke(Coat);
            if (poke != null && poke.Length != verts.Length) poke = null;
            int[] tris = orig.triangles;
            List<int> kept = new List<int>(tris.Length / 4);
            int hidden = 0;
            for (int t = 0; t + 2 < tris.Length; t += 3)
            {
                int a = tris[t], b = tris[t + 1], c = tris[t + 2];
                if (!(keep[a] && keep[b] && keep[c])) continue;
                if ((cover != null && cover[a] && cover[b] && cover[c]) || (poke != null && (poke[a] || poke[b] || poke[c])))
                {
                    hidden++;
                    continue;
                }
                kept.Add(a); kept.Add(b); kept.Add(c);
            }
            if (kept.Count == 0)
            {
                Plugin.Log.LogInfo("Vest body: no skin of the chest shows under the Vellfari chest; nothing drawn.");
                return null;
            }
            float inset = Dev.Get("vf.bodyin", 0.01f) * unit;
            Vector3[] inner = new Vector3[verts.Length];
            for (int k = 0; k < verts.Length; k++) inner[k] = verts[k] - nrm[k].normalized * inset;
            var mesh = new Mesh { name = Name };
            mesh.vertices = inner;
            mesh.normals = nrm;
            Vector2[] uv = orig.uv;
            if (uv != null && uv.Length == verts.Length) mesh.uv = uv;
            mesh.boneWeights = bw;
            mesh.bindposes = bind;
            mesh.triangles = kept.ToArray();
            mesh.RecalculateBounds();
            Plugin.Log.LogInfo("Vest body: " + (kept.Count / 3) + " triangles of the body's chest, shoulders and upper arms drawn " + (inset * 100f).ToString("0.0") + " cm inside the skin in the Vellfari chest's openings (" + hidden + " wholly under the vest left out).");
            return mesh;
        }
    }
}
