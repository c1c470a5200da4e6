/*
 * Rigs the Fellwalker wing cloak on five ribs of four links each and hands them to RibCapeSim.
 * Build runs once per source mesh: in bind space it measures the hanging part of the cloak below
 * the root row, places five strips of five joints on it (along the ribs that UvParts marks as
 * "fwribs", or evenly across the hanging part when none are marked), and makes a copy whose
 * hanging vertices are reweighted onto twenty extra bones, blended between the two nearest strips
 * and the two nearest links. Each extra bind pose is a copy of the Hips bind pose, so a rib bone
 * at rest under Hips leaves the cloak where it was. Setup then puts the twenty bones under Hips,
 * appends them to the renderer's bones and adds the RibCapeSim with the strips' joints in Hips
 * space. AttrsFor gives MagicaCape the cloth attributes of a rib copy: ribs and the top rows fixed,
 * the hide between the ribs free. Note logs the cape stages' progress and errors once per line.
 */
using System;
using System.Collections.Generic;
using MagicaCloth2;
using UnityEngine;

namespace ArmorSet
{
    // The wing cloak's ribs: the rig RibCapeSim drives and the cloth attributes that go with it.
    internal static class RibCape
    {
        internal const int Strips = 5, Links = 4;
        private const string BoneName = "ArmorSetRibBone_";

        /// <summary>
        /// What RibCapeSim reads, all in the local space of its Anchor (Hips).
        /// </summary>
        internal class Data
        {
            /// <summary>
            /// Joint k of strip h, from the root (k = 0) to the tip (k = Links); the strips are
            /// ordered along LatL.
            /// </summary>
            public Vector3[,] JointL = new Vector3[Strips, Links + 1];
            /// <summary>Away from the wearer's back.</summary>
            public Vector3 OutL;
            /// <summary>From the first strip toward the last (the wearer's left).</summary>
            public Vector3 LatL;
        }

        /// <summary>
        /// The rebuilt copy of one source mesh. Bone h * Links + k of the sim sits at slot
        /// BaseBones + h * Links + k of the copy's bind poses.
        /// </summary>
        private class Rig
        {
            public Mesh Mesh;
            public Data D;
            public int Hips;
            public int BaseBones;
        }

        /// <summary>
        /// Rig per source mesh; a null entry records a failed build so it is not tried again.
        /// </summary>
        private static readonly Dictionary<Mesh, Rig> Cache = new Dictionary<Mesh, Rig>();
        /// <summary>
        /// Cloth attributes per rib copy; null when the copy has no free hide, so MagicaCape picks
        /// its own.
        /// </summary>
        private static readonly Dictionary<Mesh, VertexAttribute[]> Attrs = new Dictionary<Mesh, VertexAttribute[]>();
        /// <summary>Lines already logged by Note.</summary>
        private static readonly HashSet<string> Noted = new HashSet<string>();

        // Joints the sim's capsules run between: 0-1 neck, 2-7 arms and hands, 8 chest, 9 belly.
        private static readonly string[] SegNames =
            { "Neck", "Spine2", "LeftArm", "LeftForeArm", "RightArm", "RightForeArm", "LeftHand", "RightHand", "Spine1", "Spine" };

        /// <summary>
        /// Logs a line of the cape stages once; an equip of the same cape again repeats nothing.
        /// </summary>
        public static void Note(string line)
        {
            if (line != null && Noted.Add(line)) Plugin.Log.LogInfo(line);
        }

        /// <summary>
        /// The cloth attributes of a rib copy made by Setup, or null for any other mesh.
        /// </summary>
        public static VertexAttribute[] AttrsFor(Mesh mesh)
        {
            VertexAttribute[] attrs;
            return mesh != null && Attrs.TryGetValue(mesh, out attrs) ? attrs : null;
        }

        public static void Setup(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null || !smr.sharedMesh.name.Contains("FellwalkerCape")) return;
            // With the game cloth off every cape gets the spring chains, which would rig the ribs a
            // second time; the ribs go only under the game cloth.
            if (!Plugin.CapeMagica) return;
            RibCapeSim sim = smr.GetComponent<RibCapeSim>();
            if (sim != null)
            {
                sim.Reset();
                return;
            }
            Mesh src = smr.sharedMesh;
            // A rib copy without its sim is left as it is.
            if (Attrs.ContainsKey(src)) return;
            Rig rig;
            if (!Cache.TryGetValue(src, out rig))
            {
                try
                {
                    rig = Build(src, smr.bones);
                }
                catch (Exception ex)
                {
                    Note("Cape: " + src.name + ": ribs not laid (" + ex.GetType().Name + ": " + ex.Message + ").");
                    rig = null;
                }
                Cache[src] = rig;
            }
            if (rig == null) return;
            Transform[] bones = smr.bones;
            Transform hips = bones[rig.Hips];
            Transform[] mine = new Transform[Strips * Links];
            Transform[] all = new Transform[rig.BaseBones + mine.Length];
            for (int i = 0; i < rig.BaseBones; i++) all[i] = i < bones.Length ? bones[i] : hips;
            for (int h = 0; h < Strips; h++)
            {
                for (int k = 0; k < Links; k++)
                {
                    // Bones left under Hips by an earlier cloak are used again.
                    string name = BoneName + h + "_" + k;
                    Transform t = hips.Find(name);
                    if (t == null)
                    {
                        t = new GameObject(name).transform;
                        t.SetParent(hips, false);
                    }
                    // At rest a rib bone is the Hips pose, which its bind pose expects.
                    t.localPosition = Vector3.zero;
                    t.localRotation = Quaternion.identity;
                    t.localScale = Vector3.one;
                    mine[h * Links + k] = t;
                    all[rig.BaseBones + h * Links + k] = t;
                }
            }
            Transform[] seg = new Transform[SegNames.Length];
            for (int s = 0; s < SegNames.Length; s++)
            {
                int b = ArmFit.Find(bones, SegNames[s]);
                seg[s] = b >= 0 ? bones[b] : null;
            }
            smr.sharedMesh = rig.Mesh;
            smr.bones = all;
            // The ribs swing beyond the bounds of the fitted cloak.
            smr.updateWhenOffscreen = true;
            sim = smr.gameObject.AddComponent<RibCapeSim>();
            sim.D = rig.D;
            sim.Anchor = hips;
            sim.Bone = mine;
            sim.Seg = seg;
            sim.Reset();
        }

        /// <summary>
        /// Builds the rib copy and its Data, and stores the copy's attributes. Throws when a bone is
        /// missing or no hanging part is found.
        /// </summary>
        private static Rig Build(Mesh src, Transform[] bones)
        {
            int hips = ArmFit.Find(bones, "Hips"), neck = ArmFit.Find(bones, "Neck");
            int leftShoulder = ArmFit.Find(bones, "LeftShoulder"), rightShoulder = ArmFit.Find(bones, "RightShoulder");
            Matrix4x4[] bind = src.bindposes;
            if (hips < 0 || neck < 0 || leftShoulder < 0 || rightShoulder < 0) throw new Exception("no Hips, Neck or shoulder bone");
            if (Mathf.Max(Mathf.Max(hips, neck), Mathf.Max(leftShoulder, rightShoulder)) >= bind.Length) throw new Exception("fewer bind poses than bones");
            Func<int, Vector3> pos = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 neckP = pos(neck);
            // unit is the neck-to-hips distance over 0.698, as the other cape passes measure it.
            float unit = (neckP - pos(hips)).magnitude / 0.698f;
            if (unit < 1e-6f) throw new Exception("Neck and Hips coincide");
            Vector3 up = (neckP - pos(hips)).normalized;
            Vector3 side = pos(leftShoulder) - pos(rightShoulder);
            side = (side - up * Vector3.Dot(side, up)).normalized;
            Vector3 back = Vector3.Cross(up, side).normalized;
            Vector3[] v = src.vertices;
            BoneWeight[] weights = src.boneWeights;
            int n = v.Length;
            if (weights.Length != n) throw new Exception("the mesh has no bone weights");
            // back points from the spine toward the cloak: the mean of the vertices 0.35 or more
            // below the neck, as MagicaCape finds it.
            Vector3 centre = Vector3.zero;
            int counted = 0;
            for (int i = 0; i < n; i++)
            {
                if (-Vector3.Dot(v[i] - neckP, up) / unit < 0.35f) continue;
                centre += v[i];
                counted++;
            }
            if (counted > 0)
            {
                int spine2 = ArmFit.Find(bones, "Spine2");
                Vector3 from = spine2 >= 0 && spine2 < bind.Length ? pos(spine2) : neckP;
                if (Vector3.Dot(centre / counted - from, back) < 0f) back = -back;
            }
            // Body units from the neck: down, toward the wearer's left, and out from the back.
            float root = Dev.Get("ribcape.root", 0.1f);
            float fade = Mathf.Max(0.001f, Dev.Get("ribcape.fade", 0.08f));
            float[] below = new float[n], across = new float[n], behind = new float[n];
            bool[] hang = new bool[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 d = v[i] - neckP;
                below[i] = -Vector3.Dot(d, up) / unit;
                across[i] = Vector3.Dot(d, side) / unit;
                behind[i] = Vector3.Dot(d, back) / unit;
                hang[i] = below[i] >= root && behind[i] > 0f;
            }
            // The ribs follow the marked rib vertices when there are enough of them for five
            // strips; otherwise the strips are laid evenly across the hanging part.
            bool[] mask = UvParts.VertMask(src, "fwribs");
            int marked = 0;
            if (mask != null)
                for (int i = 0; i < n; i++)
                    if (mask[i] && hang[i]) marked++;
            bool ribs = marked >= 2 * Strips * (Links + 1);
            List<int> picked = new List<int>();
            for (int i = 0; i < n; i++)
                if (hang[i] && (!ribs || mask[i])) picked.Add(i);
            if (picked.Count < Strips * (Links + 1)) throw new Exception("no hanging part below the shoulders");
            float top = float.MaxValue, tip = float.MinValue;
            foreach (int i in picked)
            {
                top = Mathf.Min(top, below[i]);
                tip = Mathf.Max(tip, below[i]);
            }
            if (tip - top < 0.05f) throw new Exception("the hanging part is too short");
            // Joint row k lies at an even depth from the top of the ribs to their tip; its five
            // joints are the centres of the rib vertices near that depth, grouped from right to
            // left.
            float[,] lat = new float[Strips, Links + 1];
            Vector3[,] joint = new Vector3[Strips, Links + 1];
            List<int> near = new List<int>();
            for (int k = 0; k <= Links; k++)
            {
                float depth = top + (tip - top) * k / Links;
                float half = (tip - top) / (2f * Links);
                // A sparse mesh widens the band until each strip can have two vertices.
                for (;;)
                {
                    near.Clear();
                    foreach (int i in picked)
                        if (Mathf.Abs(below[i] - depth) <= half) near.Add(i);
                    if (near.Count >= 2 * Strips || half >= tip - top) break;
                    half *= 1.5f;
                }
                float[] centres = Groups(near, across);
                for (int h = 0; h < Strips; h++)
                {
                    float out0 = 0f;
                    int m = 0;
                    foreach (int i in near)
                    {
                        if (Nearest(centres, across[i]) != h) continue;
                        out0 += behind[i];
                        m++;
                    }
                    if (m == 0)
                    {
                        foreach (int i in near) out0 += behind[i];
                        m = Mathf.Max(1, near.Count);
                    }
                    lat[h, k] = centres[h];
                    joint[h, k] = neckP + (-up * depth + side * centres[h] + back * (out0 / m)) * unit;
                }
            }
            int baseBones = bind.Length;
            float ribWidth = Dev.Get("ribcape.ribw", 0.15f);
            BoneWeight[] rigged = (BoneWeight[])weights.Clone();
            VertexAttribute[] attrs = new VertexAttribute[n];
            Dictionary<int, float> acc = new Dictionary<int, float>();
            float[] at = new float[Strips];
            int onRibs = 0, free = 0, moved = 0;
            for (int i = 0; i < n; i++)
            {
                attrs[i] = VertexAttribute.Fixed;
                if (!hang[i]) continue;
                // q runs along the strips in links: 0 at the root row, Links at the tip.
                float q = Mathf.Clamp((below[i] - top) / (tip - top) * Links, 0f, Links);
                int k0 = Mathf.Min((int)q, Links - 1);
                float t = q - k0;
                for (int h = 0; h < Strips; h++) at[h] = Mathf.Lerp(lat[h, k0], lat[h, k0 + 1], t);
                // The vertex lies between strip h0 and h0 + 1 and takes share s of the second;
                // gap is its distance to the nearer strip, in strip spacings.
                int h0;
                float s, gap;
                if (across[i] <= at[0])
                {
                    h0 = 0;
                    s = 0f;
                    gap = (at[0] - across[i]) / Mathf.Max(1e-6f, at[1] - at[0]);
                }
                else if (across[i] >= at[Strips - 1])
                {
                    h0 = Strips - 2;
                    s = 1f;
                    gap = (across[i] - at[Strips - 1]) / Mathf.Max(1e-6f, at[Strips - 1] - at[Strips - 2]);
                }
                else
                {
                    h0 = 0;
                    while (h0 < Strips - 2 && across[i] >= at[h0 + 1]) h0++;
                    s = (across[i] - at[h0]) / Mathf.Max(1e-6f, at[h0 + 1] - at[h0]);
                    gap = Mathf.Min(s, 1f - s);
                }
                bool rib = ribs ? mask[i] : gap < ribWidth;
                // A marked rib is rigid on its own strip.
                if (ribs && rib) s = s < 0.5f ? 0f : 1f;
                // Links blend linearly between their midpoints, so the strip bends smoothly at
                // its joints.
                float c = Mathf.Clamp(q, 0.5f, Links - 0.5f);
                // Below the root row the strips take over from the cloak's own weights over the
                // fade depth.
                float f = ArmFit.Smooth((below[i] - top) / fade);
                acc.Clear();
                BoneWeight w = weights[i];
                Add(acc, w.boneIndex0, w.weight0 * (1f - f));
                Add(acc, w.boneIndex1, w.weight1 * (1f - f));
                Add(acc, w.boneIndex2, w.weight2 * (1f - f));
                Add(acc, w.boneIndex3, w.weight3 * (1f - f));
                for (int j = 0; j < Links; j++)
                {
                    float lw = Mathf.Max(0f, 1f - Mathf.Abs(c - (j + 0.5f))) * f;
                    Add(acc, baseBones + h0 * Links + j, lw * (1f - s));
                    Add(acc, baseBones + (h0 + 1) * Links + j, lw * s);
                }
                rigged[i] = NeckFit.Top4(acc, w);
                if (f > 0f) moved++;
                if (rib) onRibs++;
                // The ribs and the rows where the strips take over stay with the bones; the hide
                // between the ribs is cloth.
                if (!rib && below[i] - top >= fade)
                {
                    attrs[i] = VertexAttribute.Move;
                    free++;
                }
            }
            Mesh copy = UnityEngine.Object.Instantiate(src);
            copy.name = src.name + "_ribs";
            Matrix4x4[] grown = new Matrix4x4[baseBones + Strips * Links];
            for (int b = 0; b < grown.Length; b++) grown[b] = b < baseBones ? bind[b] : bind[hips];
            Bounds bounds = src.bounds;
            copy.bindposes = grown;
            copy.boneWeights = rigged;
            copy.bounds = bounds;
            Data data = new Data();
            for (int h = 0; h < Strips; h++)
                for (int k = 0; k <= Links; k++)
                    data.JointL[h, k] = bind[hips].MultiplyPoint3x4(joint[h, k]);
            data.OutL = bind[hips].MultiplyVector(back).normalized;
            data.LatL = bind[hips].MultiplyVector(side).normalized;
            Attrs[copy] = free > 0 ? attrs : null;
            Note("Cape: " + src.name + ": " + Strips + " ribs of " + Links + " links hang from the hips ("
                + (ribs ? "along the marked ribs" : "laid evenly across the cloak") + "); " + moved + " vertices reweighted, "
                + onRibs + " on the ribs, " + free + " of the hide between them free.");
            return new Rig { Mesh = copy, D = data, Hips = hips, BaseBones = baseBones };
        }

        private static void Add(Dictionary<int, float> acc, int bone, float weight)
        {
            if (weight <= 0f) return;
            float had;
            acc.TryGetValue(bone, out had);
            acc[bone] = had + weight;
        }

        /// <summary>
        /// Five centres of the given vertices' across values (one-dimensional k-means started at
        /// the quantiles), sorted from right to left.
        /// </summary>
        private static float[] Groups(List<int> members, float[] across)
        {
            float[] sorted = new float[members.Count];
            for (int i = 0; i < sorted.Length; i++) sorted[i] = across[members[i]];
            Array.Sort(sorted);
            float[] centres = new float[Strips];
            for (int h = 0; h < Strips; h++) centres[h] = sorted[Mathf.Min(sorted.Length - 1, (int)((h + 0.5f) / Strips * sorted.Length))];
            float[] sum = new float[Strips];
            int[] count = new int[Strips];
            for (int pass = 0; pass < 10; pass++)
            {
                Array.Clear(sum, 0, Strips);
                Array.Clear(count, 0, Strips);
                foreach (float a in sorted)
                {
                    int h = Nearest(centres, a);
                    sum[h] += a;
                    count[h]++;
                }
                // An empty group keeps its centre.
                for (int h = 0; h < Strips; h++)
                    if (count[h] > 0) centres[h] = sum[h] / count[h];
                Array.Sort(centres);
            }
            return centres;
        }

        private static int Nearest(float[] centres, float a)
        {
            int best = 0;
            for (int h = 1; h < centres.Length; h++)
                if (Mathf.Abs(a - centres[h]) < Mathf.Abs(a - centres[best])) best = h;
            return best;
        }
    }
}
