/*
 * Coat fixes grouped round the lap flaps. Weights gives the Thokufari, Vellfari and Fellwalker
 * coats two lap flap bones, left then right, with the same steps as CoatPush in HipBlend.cs: it
 * grows the mesh's bind poses by two copies of the Hips bind pose and hands the coat's front over
 * each thigh to the bone of its side. Attach creates or reuses the bone objects under the
 * renderer's Hips, puts a LapFlapBone on each and appends them to the bone list, so the flaps swing
 * with the thighs every frame. CoatHook does both for a worn coat whose skirt was not split (the
 * Fellwalker coat by default, or any coat without the game cloth), on a clone of the mesh, so the
 * cached remap stays as ArmorBoneRemap and its helper bones expect it. DarkLining turns the inside
 * faces of the Vellfari's hanging shirt into a dark lining, doubling shared vertices and growing
 * the cloth attributes with them. DropCollarDisc, CollarTeeth and CollarWeb drop stray triangles in
 * the Vellfari collar; UvSpanFix and NeckFold mend the Huldr coat's texture seams and collar. Every
 * pass runs once per mesh.
 */
using System;
using System.Collections.Generic;
using MagicaCloth2;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ArmorSet
{
    internal static class LapFlap
    {
        /// <summary>
        /// The bones are named with this prefix and L or R. Bones named ArmorSet... keep StudAnchor
        /// and the skirt code off the vertices they carry.
        /// </summary>
        private const string BoneName = "ArmorSetLapFlap_";
        private const string SkirtChild = "ArmorSetSkirtClothPart";
        /// <summary>
        /// The coats that get lap flaps, matched as substrings of the piece name; each one drives
        /// its own mode of LapFlapBone (Sag, Vell and Fw).
        /// </summary>
        private static readonly string[] Coats = { "ThokufariChest", "VellfariChest", "FellwalkerChest" };

        /// <summary>
        /// Meshes Weights has looked at, and the ones it grew by the two lap bind poses. Attach
        /// builds bones only for a grown mesh; a mesh is looked at once, so the Part and Main
        /// that every wearer shares are grown once.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();
        private static readonly HashSet<Mesh> Grown = new HashSet<Mesh>();
        /// <summary>
        /// CoatHook's clones: source mesh to the clone with the lap flaps, or to null when the
        /// source gets none, so it is not tried again.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> Hooked = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Per character, the coat renderer CoatHook last settled and the mesh it wore then. While
        /// both are unchanged the per-update call returns at once.
        /// </summary>
        private static readonly Dictionary<VisEquipment, KeyValuePair<SkinnedMeshRenderer, Mesh>> Settled = new Dictionary<VisEquipment, KeyValuePair<SkinnedMeshRenderer, Mesh>>();
        /// <summary>
        /// One set per mesh fixup, so each runs at most once on a mesh.
        /// </summary>
        private static readonly HashSet<Mesh> LiningDone = new HashSet<Mesh>();
        private static readonly HashSet<Mesh> DiscDone = new HashSet<Mesh>();
        private static readonly HashSet<Mesh> TeethDone = new HashSet<Mesh>();
        private static readonly HashSet<Mesh> WebDone = new HashSet<Mesh>();
        private static readonly HashSet<Mesh> SpanDone = new HashSet<Mesh>();
        private static readonly HashSet<Mesh> FoldDone = new HashSet<Mesh>();

        private static string Coat(string name)
        {
            if (name == null) return null;
            foreach (string c in Coats)
            {
                if (name.Contains(c)) return c;
            }
            return null;
        }

        private static bool HasLap(Transform[] bones)
        {
            foreach (Transform b in bones)
            {
                if (b != null && b.name.StartsWith(BoneName)) return true;
            }
            return false;
        }

        // The rotation part of a bone matrix: forward is its third column and up its second.
        private static Quaternion Rot(Matrix4x4 m)
        {
            return Quaternion.LookRotation((Vector3)m.GetColumn(2), (Vector3)m.GetColumn(1));
        }

        // Grows the bind poses by the two lap flap bones at the Hips bind pose and hands the
        // coat's front over the thighs to them, the left half to the first and the right half to
        // the second.
        public static void Weights(Mesh mesh, Transform[] bones, string name)
        {
            if (mesh == null || bones == null || Done.Contains(mesh)) return;
            // Marked first, so a mesh that fails a check or throws is not tried again.
            Done.Add(mesh);
            if (Coat(name) == null || Dev.Get("lap.flaps", 1f) <= 0f || !mesh.isReadable) return;
            Matrix4x4[] bind = mesh.bindposes;
            int hips = ArmFit.Find(bones, "Hips");
            int neck = ArmFit.Find(bones, "Neck");
            int foot = ArmFit.Find(bones, "LeftFoot");
            int toes = ArmFit.Find(bones, "LeftToeBase");
            int upL = ArmFit.Find(bones, "LeftUpLeg");
            int upR = ArmFit.Find(bones, "RightUpLeg");
            if (hips < 0 || neck < 0 || foot < 0 || toes < 0 || upL < 0 || upR < 0) return;
            // The new bones take the two slots after the renderer's bones, so the bind poses must
            // line up with them one to one, as CoatPush.Attach also expects.
            if (bind.Length != bones.Length)
            {
                Plugin.Log.LogWarning("Lap flap: " + mesh.name + ": bone count does not match the mesh (" + bind.Length + " vs " + bones.Length + "); no lap flaps.");
                return;
            }
            Vector3[] v = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            if (bw.Length != v.Length) return;

            // The frame of CoatPush.Weights: hu is the hips-to-neck length over 0.698, up runs
            // hips to neck, forward foot to toes and side right to left thigh, both without their
            // up part; the origin lies midway between the hip joints.
            Func<int, Vector3> p = b => bind[b].inverse.MultiplyPoint3x4(Vector3.zero);
            float hu = (p(neck) - p(hips)).magnitude / 0.698f;
            if (hu <= 0f) return;
            Vector3 U = (p(neck) - p(hips)).normalized;
            Vector3 F = p(toes) - p(foot);
            F -= U * Vector3.Dot(F, U);
            F.Normalize();
            Vector3 side = p(upL) - p(upR);
            side -= U * Vector3.Dot(side, U);
            side.Normalize();
            Vector3 L = (p(upL) + p(upR)) * 0.5f;

            int left = bind.Length, right = bind.Length + 1;
            int sp0 = ArmFit.Find(bones, "Spine"), sp1 = ArmFit.Find(bones, "Spine1");
            // Only weight on the pelvis, the lower spine and the thighs is handed over; what the
            // cloth chains, the push bones or anything else carry stays.
            Func<int, bool> floor = b => b == hips || b == sp0 || b == sp1 || b == upL || b == upR;
            bool[] hang = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                hang[i] = bones[i] != null && bones[i].name.StartsWith("ArmorSetHang_");
            }
            float max = Dev.Get("lap.max", 0.9f);
            float front = Dev.Get("lap.front", 0.02f);
            float reach = Dev.Get("lap.side", 0.2f);
            int onL = 0, onR = 0;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 rel = v[i] - L;
                float a = Vector3.Dot(rel, F) / hu;
                float u = Vector3.Dot(rel, U) / hu;
                float l = Vector3.Dot(rel, side) / hu;
                // In front of the thighs from lap.front (full 0.05 further on), below the hip
                // joints (none at 0.02 above, full from 0.08 below, down to the hem) and within
                // lap.side of the middle (none 0.06 beyond).
                float touch = max
                    * Mathf.Clamp01((a - front) / 0.05f)
                    * Mathf.Clamp01((0.02f - u) / 0.1f)
                    * Mathf.Clamp01((reach + 0.06f - Mathf.Abs(l)) / 0.06f);
                if (touch <= 0.01f) continue;
                BoneWeight w = bw[i];
                int[] idx = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                float[] ws = { w.weight0, w.weight1, w.weight2, w.weight3 };
                Dictionary<int, float> acc = new Dictionary<int, float>();
                float total = 0f;
                bool onHang = false;
                for (int k = 0; k < 4; k++)
                {
                    if (ws[k] <= 0f) continue;
                    // Panels on Hanger's bones swing on their own hinge and are left to it.
                    if (idx[k] >= 0 && idx[k] < hang.Length && hang[idx[k]]) onHang = true;
                    acc.TryGetValue(idx[k], out float cur);
                    acc[idx[k]] = cur + ws[k];
                    total += ws[k];
                }
                if (onHang || total <= 0.0001f) continue;
                float room = 0f;
                foreach (KeyValuePair<int, float> kv in acc)
                {
                    if (floor(kv.Key)) room += kv.Value / total;
                }
                if (room <= 0.01f) continue;
                if (touch > room) touch = room;
                // Example: Hips 0.7 and LeftUpLeg 0.3 with touch 0.5 give room 1; both keep half,
                // 0.35 and 0.15, and 0.5 goes to the lap bones.
                Dictionary<int, float> next = new Dictionary<int, float>();
                foreach (KeyValuePair<int, float> kv in acc)
                {
                    next[kv.Key] = floor(kv.Key) ? kv.Value / total * (1f - touch / room) : kv.Value / total;
                }
                // Smooth split across the middle: l = 0 gives half to each bone, 0.03 or more to
                // the left all to the left one.
                float s = Mathf.Clamp01((l + 0.03f) / 0.06f);
                s = s * s * (3f - 2f * s);
                if (s > 0f) next[left] = touch * s;
                if (s < 1f) next[right] = touch * (1f - s);
                bw[i] = NeckFit.Top4(next, w);
                if (s >= 0.5f) onL++; else onR++;
            }

            // The bones are grown even when no vertex lies in the band, so Attach still builds the
            // pair and the bone list keeps the bind-pose count.
            Matrix4x4[] grown = new Matrix4x4[bind.Length + 2];
            Array.Copy(bind, grown, bind.Length);
            grown[left] = bind[hips];
            grown[right] = bind[hips];
            // The bind poses go in before the weights that point at the new slots; the bounds are
            // kept across both.
            Bounds bounds = mesh.bounds;
            mesh.bindposes = grown;
            if (onL + onR > 0) mesh.boneWeights = bw;
            mesh.bounds = bounds;
            Grown.Add(mesh);
            Plugin.Log.LogInfo("Lap flap: " + mesh.name + ": " + (onL + onR) + " vertices of the coat front ride the lap flap bones (" + onL + " left, " + onR + " right).");
        }

        // Builds the two lap flap bones under the renderer's Hips for a mesh Weights grew and
        // appends them to its bones.
        public static void Attach(SkinnedMeshRenderer smr, Mesh part)
        {
            if (smr == null || part == null) return;
            Transform[] cur = smr.bones;
            Matrix4x4[] bind = part.bindposes;
            int extra = bind.Length - cur.Length;
            if (extra <= 0 || cur.Length == 0) return;
            int hips = ArmFit.Find(cur, "Hips");
            int neck = ArmFit.Find(cur, "Neck");
            int foot = ArmFit.Find(cur, "LeftFoot");
            int toes = ArmFit.Find(cur, "LeftToeBase");
            Transform[] grownB = new Transform[bind.Length];
            Array.Copy(cur, grownB, cur.Length);
            // Slots this method cannot build get Hips (or bone 0), so the list still reaches the
            // bind-pose count and the vertices on them follow the pelvis.
            for (int k = cur.Length; k < grownB.Length; k++)
            {
                grownB[k] = hips >= 0 ? cur[hips] : cur[0];
            }
            if (extra != 2 || !Grown.Contains(part) || hips < 0 || neck < 0 || foot < 0 || toes < 0)
            {
                Plugin.Log.LogWarning("Lap flap: " + part.name + ": bone count does not match the mesh (" + bind.Length + " vs " + cur.Length + " + 2); padded.");
                smr.bones = grownB;
                return;
            }
            string coat = Coat(part.name);
            Func<int, Vector3> p = b => bind[b].inverse.MultiplyPoint3x4(Vector3.zero);
            Matrix4x4 hb = bind[hips];
            float hu = (p(neck) - p(hips)).magnitude / 0.698f;
            Vector3 U = (p(neck) - p(hips)).normalized;
            Vector3 F = p(toes) - p(foot);
            F -= U * Vector3.Dot(F, U);
            F.Normalize();
            Transform hipsT = cur[hips];
            for (int k = 0; k < 2; k++)
            {
                // Slot order is left then right, as Weights handed the weight out.
                string sideName = k == 0 ? "Left" : "Right";
                int upLeg = ArmFit.Find(cur, sideName + "UpLeg");
                if (upLeg < 0 || upLeg >= bind.Length) continue;
                string boneName = BoneName + (k == 0 ? "L" : "R");
                // Find or create by name under Hips: the coat's renderer and its skirt part share
                // one pair, and the last call's settings stay.
                Transform t = hipsT.Find(boneName);
                if (t == null)
                {
                    GameObject g = new GameObject(boneName);
                    g.transform.SetParent(hipsT, false);
                    t = g.transform;
                }
                LapFlapBone flap = t.GetComponent<LapFlapBone>();
                if (flap == null) flap = t.gameObject.AddComponent<LapFlapBone>();
                Transform up = cur[upLeg];
                // Rest is the thigh's local rotation in the bind pose, taken against the bone it
                // hangs from (Hips on the game's rig), which is what its localRotation is measured
                // against.
                int parent = up.parent != null ? Array.IndexOf(cur, up.parent) : -1;
                Matrix4x4 pb = parent >= 0 && parent < bind.Length ? bind[parent] : hb;
                flap.UpLeg = up;
                flap.Rest = Rot(pb * bind[upLeg].inverse);
                flap.Kf = 1f;
                // Pivot, forward and lift are in Hips-local space, the space the flap bone turns
                // in; the lift is 0.08 units up, scaled in LapFlapBone by fw.tlift / 0.08.
                flap.Pivot = hb.MultiplyPoint3x4(p(upLeg));
                flap.FwdH = hb.MultiplyVector(F).normalized;
                flap.Lift = hb.MultiplyVector(U * (0.08f * hu));
                flap.Sag = coat == "ThokufariChest";
                flap.Vell = coat == "VellfariChest";
                flap.Fw = coat == "FellwalkerChest";
                // Posed at once, so the flap is in place before its first LateUpdate.
                flap.Apply();
                grownB[cur.Length + k] = t;
            }
            smr.bones = grownB;
        }

        // Every update while the Thokufari or (with "FellwalkerChest") the Fellwalker coat is
        // worn: the coat renderer gets its lap flaps unless it already has them.
        public static void CoatHook(VisEquipment vis, string coat = "ThokufariChest")
        {
            if (vis == null || Dev.Get("lap.flaps", 1f) <= 0f) return;
            if (Settled.TryGetValue(vis, out KeyValuePair<SkinnedMeshRenderer, Mesh> was) && was.Key != null && was.Key.sharedMesh == was.Value) return;
            SkinnedMeshRenderer smr = null;
            foreach (SkinnedMeshRenderer r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The body's helper meshes (underlays and the like) are named ArmorSet... and
                // carry the coat name too; the skirt part follows its parent.
                if (r == null || r.sharedMesh == null || r.gameObject.name == SkirtChild) continue;
                string n = r.sharedMesh.name;
                if (n.Contains(coat) && !n.StartsWith("ArmorSet"))
                {
                    smr = r;
                    break;
                }
            }
            // The coat is not attached yet, or only carried (BodyCut.WarmChest); a later update
            // finds it.
            if (smr == null) return;
            Hook(smr, coat);
            if (!Settled.ContainsKey(vis))
            {
                // Characters that are gone are dropped whenever a new one comes in.
                List<VisEquipment> gone = new List<VisEquipment>();
                foreach (VisEquipment k in Settled.Keys)
                {
                    if (k == null) gone.Add(k);
                }
                foreach (VisEquipment k in gone) Settled.Remove(k);
            }
            Settled[vis] = new KeyValuePair<SkinnedMeshRenderer, Mesh>(smr, smr.sharedMesh);
        }

        private static void Hook(SkinnedMeshRenderer smr, string coat)
        {
            // A coat split for the skirt cloth got its lap flaps in SetupSkirt, the part child
            // sharing the parent's bone list; such a renderer is never given a second pair.
            if (HasLap(smr.bones) || smr.transform.Find(SkirtChild) != null) return;
            Mesh src = smr.sharedMesh;
            // The renderer already wears a clone (its bone list was replaced since): only the
            // bones are rebuilt.
            if (Hooked.ContainsValue(src))
            {
                Attach(smr, src);
                return;
            }
            if (!Hooked.TryGetValue(src, out Mesh clone))
            {
                // The remapped mesh is cached per body and put back on every equip, where Hanger,
                // HipBlend and CoatPush count its bind poses, so the lap flaps go on a copy.
                clone = null;
                if (src.isReadable)
                {
                    clone = Object.Instantiate(src);
                    clone.name = src.name;
                    Weights(clone, smr.bones, coat);
                    if (!Grown.Contains(clone))
                    {
                        Object.Destroy(clone);
                        clone = null;
                    }
                }
                Hooked[src] = clone;
            }
            if (clone == null) return;
            smr.sharedMesh = clone;
            Attach(smr, clone);
            // The Fellwalker coat's studs then take the weights of the coat vertex under them,
            // lap flaps included, so they stay on the flaps (StudAnchor keeps its own Done set).
            if (coat == "FellwalkerChest") StudAnchor.Apply(smr);
        }

        // The Vellfari's hanging shirt: of two coincident faces back to back, the one facing in
        // towards the legs is the lining. Its vertices get the inward normal (and darker vertex
        // colours), so the inside of the shirt reads as a shadowed lining rather than as the lit
        // outside. A vertex the lining shares with an outside face is doubled, and attrs grows in
        // step so it stays one entry per vertex.
        public static void DarkLining(Mesh part, Transform[] bones, string name, ref VertexAttribute[] attrs)
        {
            if (part == null || bones == null || attrs == null || name == null || LiningDone.Contains(part)) return;
            LiningDone.Add(part);
            if (!name.Contains("VellfariChest") || Dev.Get("vell.lining", 1f) <= 0f || !part.isReadable) return;
            Vector3[] v = part.vertices;
            int n = v.Length;
            if (attrs.Length != n)
            {
                Plugin.Log.LogWarning("Shirt lining: " + part.name + ": " + attrs.Length + " attributes for " + n + " vertices; left as it is.");
                return;
            }
            Matrix4x4[] bind = part.bindposes;
            int hips = ArmFit.Find(bones, "Hips");
            int la = ArmFit.Find(bones, "LeftUpLeg");
            int ra = ArmFit.Find(bones, "RightUpLeg");
            int spine = ArmFit.Find(bones, "Spine2");
            if (hips < 0 || la < 0 || ra < 0 || spine < 0 || Mathf.Max(Mathf.Max(hips, la), Mathf.Max(ra, spine)) >= bind.Length) return;
            // The body's axis runs up through the midpoint of the hip joints, as in BackCull; a
            // face whose normal points towards it faces in.
            Func<int, Vector3> p = b => bind[b].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 hipMid = (p(la) + p(ra)) * 0.5f;
            Vector3 upN = (p(spine) - p(hips)).normalized;
            float cell = 0.001f * (p(la) - p(ra)).magnitude / 0.195f;
            if (cell <= 0f) return;
            Func<Vector3, long> key = x => Mathf.RoundToInt(x.x / cell) * 73856093L ^
                                          Mathf.RoundToInt(x.y / cell) * 19349663L ^
                                          Mathf.RoundToInt(x.z / cell) * 83492791L;
            int subs = part.subMeshCount;
            int[][] tris = new int[subs][];
            // Each face is its submesh and the index of its first corner there.
            List<int> faceSub = new List<int>();
            List<int> faceAt = new List<int>();
            List<Vector3> normal = new List<Vector3>();
            List<float> sign = new List<float>();
            Dictionary<long, List<int>> same = new Dictionary<long, List<int>>();
            for (int s = 0; s < subs; s++)
            {
                tris[s] = part.GetTriangles(s);
                int[] t = tris[s];
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    Vector3 A = v[t[k]], B = v[t[k + 1]], C = v[t[k + 2]];
                    Vector3 cr = Vector3.Cross(B - A, C - A);
                    float mag = cr.magnitude;
                    Vector3 nf = mag > 0f ? cr / mag : Vector3.zero;
                    Vector3 rel = (A + B + C) / 3f - hipMid;
                    rel -= upN * Vector3.Dot(rel, upN);
                    float e = rel.magnitude;
                    int f = faceSub.Count;
                    faceSub.Add(s);
                    faceAt.Add(k);
                    normal.Add(nf);
                    sign.Add(e > 0f ? Vector3.Dot(nf, rel / e) : 0f);
                    // The same three corner places in any order or winding give the same key.
                    long ka = key(A), kb = key(B), kc = key(C);
                    long id = ka + kb + kc + (ka ^ kb ^ kc) * 31L;
                    if (!same.TryGetValue(id, out List<int> l)) same[id] = l = new List<int>(2);
                    l.Add(f);
                }
            }
            bool[] lining = new bool[faceSub.Count];
            int found = 0;
            foreach (List<int> l in same.Values)
            {
                if (l.Count < 2) continue;
                for (int i = 0; i < l.Count; i++)
                {
                    for (int j = i + 1; j < l.Count; j++)
                    {
                        int a = l[i], b = l[j];
                        if (lining[a] || lining[b] || Vector3.Dot(normal[a], normal[b]) >= -0.9f) continue;
                        // Of a back-to-back pair, the face turned more towards the body is the
                        // lining, and only if it faces in at all.
                        int inner = sign[a] < sign[b] ? a : b;
                        if (sign[inner] >= 0f) continue;
                        lining[inner] = true;
                        found++;
                    }
                }
            }
            if (found == 0)
            {
                Plugin.Log.LogInfo("Shirt lining: " + part.name + ": no inside faces found; left as it is.");
                return;
            }
            // Vertices an outside face uses must stay as they are for it; the lining gets copies
            // of them.
            bool[] outer = new bool[n];
            bool[] inner2 = new bool[n];
            for (int f = 0; f < faceSub.Count; f++)
            {
                int[] t = tris[faceSub[f]];
                for (int c = 0; c < 3; c++)
                {
                    if (lining[f]) inner2[t[faceAt[f] + c]] = true;
                    else outer[t[faceAt[f] + c]] = true;
                }
            }
            Vector3[] nrm = part.normals;
            Vector4[] tan = part.tangents;
            Vector2[] uv = part.uv;
            Vector2[] uv2 = part.uv2;
            Color[] col = part.colors;
            BoneWeight[] bw = part.boneWeights;
            // The lining is made by its normals, so a part without them is left as it is.
            if (nrm == null || nrm.Length != n) return;
            bool hasT = tan != null && tan.Length == n, hasU = uv != null && uv.Length == n;
            bool hasU2 = uv2 != null && uv2.Length == n, hasC = col != null && col.Length == n, hasW = bw != null && bw.Length == n;
            List<Vector3> nv = new List<Vector3>(v);
            List<Vector3> nn = new List<Vector3>(nrm);
            List<Vector4> nt = hasT ? new List<Vector4>(tan) : null;
            List<Vector2> nu = hasU ? new List<Vector2>(uv) : null;
            List<Vector2> nu2 = hasU2 ? new List<Vector2>(uv2) : null;
            List<Color> nc = hasC ? new List<Color>(col) : null;
            List<BoneWeight> nw = hasW ? new List<BoneWeight>(bw) : null;
            List<VertexAttribute> na = new List<VertexAttribute>(attrs);
            int[] map = new int[n];
            int doubled = 0;
            for (int i = 0; i < n; i++)
            {
                map[i] = i;
                if (!inner2[i] || !outer[i]) continue;
                // Each copy takes every channel and the attribute of its source, so it skins and
                // simulates as the source does.
                map[i] = nv.Count;
                nv.Add(v[i]);
                nn.Add(nn[i]);
                if (nt != null) nt.Add(tan[i]);
                if (nu != null) nu.Add(uv[i]);
                if (nu2 != null) nu2.Add(uv2[i]);
                if (nc != null) nc.Add(col[i]);
                if (nw != null) nw.Add(bw[i]);
                na.Add(attrs[i]);
                doubled++;
            }
            // The lining normal of a vertex is the mean of its lining faces' normals, which point
            // in.
            Vector3[] sum = new Vector3[nv.Count];
            for (int f = 0; f < faceSub.Count; f++)
            {
                if (!lining[f]) continue;
                int[] t = tris[faceSub[f]];
                for (int c = 0; c < 3; c++)
                {
                    int vi = map[t[faceAt[f] + c]];
                    t[faceAt[f] + c] = vi;
                    sum[vi] += normal[f];
                }
            }
            float dark = Mathf.Clamp01(Dev.Get("vell.liningdark", 0.45f));
            for (int i = 0; i < nv.Count; i++)
            {
                if (sum[i].sqrMagnitude < 1e-12f) continue;
                Vector3 was = nn[i];
                nn[i] = sum[i].normalized;
                // A normal turned over gets its bitangent sign turned too, as the back copies of
                // the double-sided meshes have.
                if (nt != null && Vector3.Dot(was, nn[i]) < 0f) nt[i] = new Vector4(nt[i].x, nt[i].y, nt[i].z, -nt[i].w);
                if (nc != null) nc[i] = new Color(nc[i].r * dark, nc[i].g * dark, nc[i].b * dark, nc[i].a);
            }
            Bounds bounds = part.bounds;
            if (nv.Count > 65535) part.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            part.SetVertices(nv);
            part.SetNormals(nn);
            if (nt != null) part.SetTangents(nt);
            if (nu != null) part.SetUVs(0, nu);
            if (nu2 != null) part.SetUVs(1, nu2);
            if (nc != null) part.SetColors(nc);
            if (nw != null) part.boneWeights = nw.ToArray();
            for (int s = 0; s < subs; s++) part.SetTriangles(tris[s], s);
            part.bounds = bounds;
            attrs = na.ToArray();
            Plugin.Log.LogInfo("Shirt lining: " + part.name + ": " + found + " inside faces of the hanging shirt drawn as a dark lining (" + doubled + " vertices doubled).");
        }

        // The neck frame of CollarCull.VellFunnel: the Neck bone's rest place, up from the hips to
        // it, and fit, the hips-to-neck length over 0.698, which scales every size below.
        private static bool NeckFrame(Mesh m, Transform[] bones, out Vector3 neckP, out Vector3 up, out float fit)
        {
            neckP = up = Vector3.zero;
            fit = 0f;
            if (m == null || bones == null || !m.isReadable) return false;
            Matrix4x4[] bind = m.bindposes;
            int nI = ArmFit.Find(bones, "Neck"), hI = ArmFit.Find(bones, "Hips");
            if (nI < 0 || hI < 0 || Mathf.Max(nI, hI) >= bind.Length) return false;
            neckP = bind[nI].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 hipP = bind[hI].inverse.MultiplyPoint3x4(Vector3.zero);
            fit = (neckP - hipP).magnitude / 0.698f;
            up = (neckP - hipP).normalized;
            return fit > 0f;
        }

        // Drops every triangle the test picks from all submeshes, keeping the bounds; returns how
        // many went.
        private static int Drop(Mesh m, Func<int, int, int, bool> drop)
        {
            int dropped = 0;
            Bounds bounds = m.bounds;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                int[] t = m.GetTriangles(s);
                List<int> kept = new List<int>(t.Length);
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    if (drop(t[k], t[k + 1], t[k + 2])) { dropped++; continue; }
                    kept.Add(t[k]); kept.Add(t[k + 1]); kept.Add(t[k + 2]);
                }
                if (kept.Count != t.Length) m.SetTriangles(kept, s);
            }
            m.bounds = bounds;
            return dropped;
        }

        // Vellfari collar: a flat disc that closes the neck opening. Near-level triangles whose
        // centre lies inside the neck's radius are not drawn.
        public static void DropCollarDisc(Mesh m, Transform[] bones)
        {
            if (m == null || DiscDone.Contains(m)) return;
            DiscDone.Add(m);
            if (Dev.Get("vell.disc", 1f) <= 0f || !NeckFrame(m, bones, out Vector3 neckP, out Vector3 up, out float fit)) return;
            Vector3[] v = m.vertices;
            float h0 = Dev.Get("vell.disch0", -0.06f) * fit, h1 = Dev.Get("vell.disch1", 0.12f) * fit;
            // The neck radius SyncCollarSkin uses; a collar's own top lies outside it.
            float rad = Dev.Get("vell.discr", 0.075f) * fit;
            float flat = Dev.Get("vell.discflat", 0.9f);
            int n = Drop(m, (a, b, c) =>
            {
                Vector3 ce = (v[a] + v[b] + v[c]) / 3f - neckP;
                float h = Vector3.Dot(ce, up);
                if (h < h0 || h > h1 || (ce - up * h).magnitude >= rad) return false;
                Vector3 cr = Vector3.Cross(v[b] - v[a], v[c] - v[a]);
                float mag = cr.magnitude;
                return mag > 0f && Mathf.Abs(Vector3.Dot(cr / mag, up)) > flat;
            });
            Plugin.Log.LogInfo("Collar disc: " + m.name + ": " + n + " flat triangles across the neck opening not drawn.");
        }

        // Vellfari collar: thin sliver triangles that stand up above the collar's rim like teeth.
        // The rim is the highest corner of the ordinary triangles round the neck.
        public static void CollarTeeth(Mesh m, Transform[] bones)
        {
            if (m == null || TeethDone.Contains(m)) return;
            TeethDone.Add(m);
            if (Dev.Get("vell.teeth", 1f) <= 0f || !NeckFrame(m, bones, out Vector3 neckP, out Vector3 up, out float fit)) return;
            Vector3[] v = m.vertices;
            float h0 = Dev.Get("vell.teethh0", -0.04f) * fit, h1 = Dev.Get("vell.teethh1", 0.2f) * fit;
            float rad = Dev.Get("vell.teethr", 0.2f) * fit;
            float q = Dev.Get("vell.teethq", 0.15f);
            float tol = Dev.Get("vell.teethtol", 0.005f) * fit;
            Func<Vector3, float> height = x => Vector3.Dot(x - neckP, up);
            Func<int, int, int, bool> inBand = (a, b, c) =>
            {
                Vector3 ce = (v[a] + v[b] + v[c]) / 3f - neckP;
                float h = Vector3.Dot(ce, up);
                return h >= h0 && h <= h1 && (ce - up * h).magnitude < rad;
            };
            // A sliver is a triangle whose height over its longest edge is under q times that
            // edge: with q 0.15, an edge of 4 cm and a height under 6 mm.
            Func<int, int, int, bool> sliver = (a, b, c) =>
            {
                float e = Mathf.Max((v[b] - v[a]).magnitude, Mathf.Max((v[c] - v[b]).magnitude, (v[a] - v[c]).magnitude));
                if (e <= 0f) return false;
                return Vector3.Cross(v[b] - v[a], v[c] - v[a]).magnitude / e < q * e;
            };
            float rim = float.MinValue;
            for (int s = 0; s < m.subMeshCount; s++)
            {
                int[] t = m.GetTriangles(s);
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    if (!inBand(t[k], t[k + 1], t[k + 2]) || sliver(t[k], t[k + 1], t[k + 2])) continue;
                    rim = Mathf.Max(rim, Mathf.Max(height(v[t[k]]), Mathf.Max(height(v[t[k + 1]]), height(v[t[k + 2]]))));
                }
            }
            if (rim == float.MinValue) return;
            int n = Drop(m, (a, b, c) => inBand(a, b, c) && sliver(a, b, c)
                && Mathf.Max(height(v[a]), Mathf.Max(height(v[b]), height(v[c]))) > rim + tol);
            Plugin.Log.LogInfo("Collar teeth: " + m.name + ": " + n + " thin triangles standing above the collar rim not drawn.");
        }

        // Vellfari collar: triangles stretched across the neck opening from one side of the
        // collar to another, whose centre lies much nearer the neck's axis than their corners.
        public static void CollarWeb(Mesh m, Transform[] bones)
        {
            if (m == null || WebDone.Contains(m)) return;
            WebDone.Add(m);
            if (Dev.Get("vell.web", 1f) <= 0f || !NeckFrame(m, bones, out Vector3 neckP, out Vector3 up, out float fit)) return;
            Vector3[] v = m.vertices;
            float h0 = Dev.Get("vell.webh0", -0.06f) * fit, h1 = Dev.Get("vell.webh1", 0.16f) * fit;
            float rmin = Dev.Get("vell.webmin", 0.04f) * fit;
            float q = Dev.Get("vell.webq", 0.5f);
            Func<Vector3, Vector3> flat = x =>
            {
                Vector3 d = x - neckP;
                return d - up * Vector3.Dot(d, up);
            };
            int n = Drop(m, (a, b, c) =>
            {
                float h = Vector3.Dot((v[a] + v[b] + v[c]) / 3f - neckP, up);
                if (h < h0 || h > h1) return false;
                Vector3 fa = flat(v[a]), fb = flat(v[b]), fc = flat(v[c]);
                float near = Mathf.Min(fa.magnitude, Mathf.Min(fb.magnitude, fc.magnitude));
                // Corners on the collar ring, all of them, and the centre pulled in towards the
                // axis: corners a third of the way round or more from each other.
                return near > rmin && ((fa + fb + fc) / 3f).magnitude < q * near;
            });
            Plugin.Log.LogInfo("Collar web: " + m.name + ": " + n + " triangles stretched across the neck opening not drawn.");
        }

        // Huldr coat: a vertex whose texture place lies across the atlas from the rest of its
        // triangles stretches the whole texture over them. Where most of its triangles find it
        // that far off, it is moved to the mean place of their other corners. Only texture places
        // change, so the mesh keeps its vertices (and the skirt part its cloth attributes).
        public static void UvSpanFix(Mesh m)
        {
            if (m == null || SpanDone.Contains(m)) return;
            SpanDone.Add(m);
            float limit = Dev.Get("huldr.uvspan", 0.5f);
            if (limit <= 0f || !m.isReadable) return;
            Vector2[] uv = m.uv;
            int n = m.vertexCount;
            if (uv == null || uv.Length != n) return;
            int[] seen = new int[n];
            int[] odd = new int[n];
            Vector2[] near = new Vector2[n];
            Func<Vector2, Vector2, float> span = (x, y) => Mathf.Max(Mathf.Abs(x.x - y.x), Mathf.Abs(x.y - y.y));
            for (int s = 0; s < m.subMeshCount; s++)
            {
                int[] t = m.GetTriangles(s);
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    for (int c = 0; c < 3; c++)
                    {
                        int i = t[k + c], j = t[k + (c + 1) % 3], l = t[k + (c + 2) % 3];
                        seen[i]++;
                        // The corner is odd when the other two sit together and it lies more than
                        // the limit away from both.
                        if (span(uv[j], uv[l]) < limit && span(uv[i], uv[j]) > limit && span(uv[i], uv[l]) > limit)
                        {
                            odd[i]++;
                            near[i] += (uv[j] + uv[l]) * 0.5f;
                        }
                    }
                }
            }
            int moved = 0;
            for (int i = 0; i < n; i++)
            {
                if (odd[i] == 0 || odd[i] * 2 <= seen[i]) continue;
                uv[i] = near[i] / odd[i];
                moved++;
            }
            if (moved > 0) m.uv = uv;
            Plugin.Log.LogInfo("UV span fix: " + m.name + ": " + moved + " vertices whose texture place lay across the atlas from their triangles moved next to them.");
        }

        // Huldr coat: the collar above the fold line is turned down onto it, its height there
        // kept at huldr.foldkeep and the rest spent flaring outwards, so the standing collar no
        // longer reaches up into the jaw.
        public static void NeckFold(Mesh m, Transform[] bones)
        {
            if (m == null || FoldDone.Contains(m)) return;
            FoldDone.Add(m);
            if (Dev.Get("huldr.fold", 1f) <= 0f || !NeckFrame(m, bones, out Vector3 neckP, out Vector3 up, out float fit)) return;
            Vector3[] v = m.vertices;
            float line = Dev.Get("huldr.foldh", 0.06f) * fit;
            float rad = Dev.Get("huldr.foldr", 0.14f) * fit;
            float keep = Mathf.Clamp01(Dev.Get("huldr.foldkeep", 0.3f));
            float flare = Dev.Get("huldr.foldout", 0.5f);
            int folded = 0;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 rel = v[i] - neckP;
                float h = Vector3.Dot(rel, up);
                if (h <= line) continue;
                Vector3 radial = rel - up * h;
                float r = radial.magnitude;
                if (r >= rad || r < 1e-6f) continue;
                // Example: 4 cm above the line with keep 0.3 and flare 0.5 ends 1.2 cm above it
                // and 1.4 cm further out.
                float over = h - line;
                v[i] = neckP + up * (line + over * keep) + radial / r * (r + over * (1f - keep) * flare);
                folded++;
            }
            if (folded == 0) return;
            Bounds bounds = m.bounds;
            m.vertices = v;
            m.bounds = bounds;
            Plugin.Log.LogInfo("Neck fold: " + m.name + ": " + folded + " collar vertices above the fold line turned down over it.");
        }
    }
}
