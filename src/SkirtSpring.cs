/*
 * Turns the lower part of chosen chest meshes into a skirt hung on spring chains. IsSkirted picks
 * the meshes. Setup either hands them to MagicaCape or calls SetupChains, which gets a Rig from
 * RigFor; Build makes the Rig once per shared mesh, and the cache also keeps a failure. Build
 * measures the body from the bind poses, picks the hanging vertices, places the chain joints,
 * reweights vertices onto 30 chain bones plus optional pouch and belt bones, and writes matching
 * bind poses. SetupChains then swaps the renderer's mesh and bones and adds SkirtSpringSim, whose
 * bone array must follow the order Build used.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ArmorSet
{
    // Dangling cloth.
    //
    // Ten chains of three plates each hang round the hips. The jerkin's vertices below
    // the top of the chains are reweighted onto the chains' bones, in proportion to how
    // far down and how far round the body they lie; the bones themselves are driven by
    // SkirtSpringSim. Everything above the chains keeps its own weights.
    internal static class SkirtSpring
    {
        /// <summary>
        /// Chain bones are numbered baseBones + chain * Segs + plate, so chain 4, plate 1 is
        /// baseBones + 13; Cols * Segs is written as the literal 30 throughout this class and must
        /// stay equal to it.
        /// </summary>
        internal const int Cols = 10;   // chains around the lower jerkin
        internal const int Segs = 3;    // plates down each chain
        /// <summary>
        /// In body units, like every length measured in Build, because distances there are divided
        /// by the body scale taken from the bind pose.
        /// </summary>
        private const float Top = 0.05f;      // height of the chains' top joints above the hips' midpoint
        private const float SegLen = 0.14f;   // natural length of a plate
        /// <summary>
        /// Used only when the mesh has no colour mask: a vertex farther sideways than this, in body
        /// units, never hangs.
        /// </summary>
        private const float MaxLateral = 0.33f;   // farthest a hem can be from the body's centre line
        /// <summary>
        /// Keyed by the source shared mesh. A failed build is stored as null so it is not retried,
        /// and nothing in this class removes entries.
        /// </summary>
        private static readonly Dictionary<Mesh, Rig> Cache = new Dictionary<Mesh, Rig>();

        /// <summary>
        /// Everything SkirtSpringSim needs about one rebuilt jerkin; positions are in the source
        /// mesh's space unless a field says otherwise.
        /// </summary>
        internal class Rig
        {
            public Mesh Mesh;                        // the jerkin with its hang bones baked on
            /// <summary>
            /// Laid out as chain * 4 + row, with row 0 at the chains' top and row 3 at the bottom
            /// end of the third plate; only rows 0 to 2 become bones.
            /// </summary>
            public Vector3[] Joints;                 // pivot of each plate, 40 of them
            public Vector3 Centre;                   // the jerkin's midline in its own space
            /// <summary>
            /// Index of the "Hips" bone in the renderer's original bone array.
            /// </summary>
            public int Hips;
            public int BaseBones;                    // the jerkin's own bind-pose count
            public Matrix4x4 BindHips;               // the hips' bind pose
            /// <summary>
            /// Indexed by chain; a vertex is never weighted to a chain whose entry is false.
            /// </summary>
            public bool[] Active;                    // which chains the jerkin's vertices follow
            // Pouch: vertices bound to the jaw bone get a bone of their own, hung off
            // the hips and resting against the nearer thigh.
            public int PouchBone = -1;
            /// <summary>
            /// Average of the pouch's topmost vertices, within 0.03 body units of its highest one,
            /// in the hips' bind space.
            /// </summary>
            public Vector3 PouchPivot;
            /// <summary>
            /// Average of all pouch vertices, in the hips' bind space.
            /// </summary>
            public Vector3 PouchCentre;
            public Vector3 PouchTip;                 // its lowest vertex at bind pose
            public float PouchClear = 0.03f;         // how far the pouch is kept out of her, in bone units
            public Vector3 ThighRest;                // direction of the resting thigh, in the hips' bind space
            public bool PouchLeft;
            // Belt (Fellwalker): vertices lightly and evenly bound to both thighs ride a bone of their own.
            public int BeltBone = -1;
            // Per chain: how much it follows the thighs, and the left thigh's share of that.
            public float[] Follow;
            public float[] LeftShare;
            /// <summary>
            /// Index of "LeftUpLeg" in the original bone array; ThighR is the same for
            /// "RightUpLeg".
            /// </summary>
            public int ThighL;
            public int ThighR;
            /// <summary>
            /// Bind poses of the two upper legs, copied from the source mesh.
            /// </summary>
            public Matrix4x4 BindL;
            public Matrix4x4 BindR;
            // Fellwalker front-panel samples for the thigh test: position, chain, segment
            // and distance from the nearer thigh, in body units.
            public Vector3[] FwS;
            /// <summary>
            /// For each sample in FwS: its chain number, FwSK its plate number (0 to 2), FwSD its
            /// distance to the nearer thigh segment.
            /// </summary>
            public int[] FwSC;
            public int[] FwSK;
            public float[] FwSD;
            /// <summary>
            /// The "Spine" bind pose, or the hips' one when that index lies beyond the bind poses.
            /// </summary>
            public Matrix4x4 BindSpine;
            /// <summary>
            /// 1.5 for the Norse legs (0.21 / 0.14), 1 otherwise.
            /// </summary>
            public float SegScale = 1f;   // plate length relative to the default
            /// <summary>
            /// 0.5 for the Norse legs, 0.25 otherwise.
            /// </summary>
            public float Ring = 0.25f;
            /// <summary>
            /// 2.5 for the Norse legs, 1 otherwise.
            /// </summary>
            public float PullK = 1f;
        }

        /// <summary>True for the chest pieces whose lower part hangs as a skirt.</summary>
        public static bool IsSkirted(SkinnedMeshRenderer smr)
        {
            // A renderer without a mesh is never skirted, so callers may pass anything they find.
            if (smr == null || smr.sharedMesh == null)
                return false;

            var n = smr.sharedMesh.name;
            // Matched by substring of the mesh name. The Norse legs need the Dev setting
            // 'norse.kilt' above zero. The Fellwalker chest's 'fw.skirt' defaults to 0 while
            // 'fw.flaphinge' is on (its default) and to 1 when it is off, so by default that chest
            // is not skirted.
            return n.Contains("MirewardenChest") ||
                   (n.Contains("NorseBoneLegs") && Dev.Get("norse.kilt", 0f) > 0f) ||
                   n.Contains("VellfariChest") ||
                   (n.Contains("FellwalkerChest") && Dev.Get("fw.skirt", Dev.Get("fw.flaphinge", 1f) > 0f ? 0f : 1f) > 0f) ||
                   n.Contains("ThokufariChest") ||
                   n.Contains("GlodvardChest") ||
                   (n.Contains("HuldrChest") && Dev.Get("HuldrChest.skirted", 1f) > 0.5f);
        }

        /// <summary>
        /// Entry point for one renderer; does nothing when skirt physics is off, the mesh is not
        /// skirted, or the renderer already carries a SkirtSpringSim.
        /// </summary>
        public static void Setup(SkinnedMeshRenderer smr, VisEquipment vis)
        {
            // The existing SkirtSpringSim marks a renderer already rebuilt; without this check a
            // second call would wrap the rebuilt mesh again.
            if (!Plugin.SkirtPhysics || !IsSkirted(smr) || smr.GetComponent<SkirtSpringSim>() != null)
                return;

            // When MagicaCape.SetupSkirt returns false the code falls through to the spring
            // chains, so every skirted mesh gets one of the two.
            if (Plugin.SkirtMagica)
            {
                // The Fellwalker's chest keeps the spring chains unless 'fw.chains' is off.
                if (!(smr.sharedMesh.name.Contains("FellwalkerChest") && Dev.Get("fw.chains", 1f) > 0f)
                    && MagicaCape.SetupSkirt(smr, vis))
                    return;
            }

            // Reached when cloth simulation is off, the Fellwalker chest keeps its chains, or the
            // cloth setup declined.
            SetupChains(smr, vis);
        }

        /// <summary>
        /// The swinging part of the panels: top plates with a baked hang chain
        /// each, mesh and pivot layout cached per shared mesh. null once the
        /// measurement has failed.
        /// </summary>
        internal static Rig RigFor(Mesh src, Transform[] bones)
        {
            // The first renderer seen with a given mesh supplies the bones used to measure it;
            // later renderers with the same mesh reuse that Rig.
            if (!Cache.TryGetValue(src, out var rig))
            {
                // Any exception from Build, including Find's missing-bone error, is logged as a
                // warning and turns into a null rig.
                try { rig = Build(src, bones); }
                catch (Exception e) { Plugin.Log.LogWarning("Skirt physics: " + e.Message); rig = null; }
                // Stored even when null, so a mesh that fails is measured and logged only once.
                Cache[src] = rig;
            }

            return rig;
        }

        /// <summary>
        /// The fallback springs, for armour the cape physics does not cover: the
        /// panels' own ten-chain springs, which leave the part of the jerkin that
        /// never swings alone.
        /// </summary>
        internal static void SetupChains(SkinnedMeshRenderer smr, VisEquipment vis)
        {
            // The same checks as Setup, so a direct call also leaves non-skirted or already
            // rebuilt renderers untouched.
            if (!Plugin.SkirtPhysics || !IsSkirted(smr) || smr.GetComponent<SkirtSpringSim>() != null)
                return;

            var bones = smr.bones;
            var mesh = smr.sharedMesh;
            var rig = RigFor(mesh, bones);
            if (rig == null)
                return;

            // All new bones live under one holder parented to the hips, so they inherit the hips'
            // motion before the simulation offsets them.
            var hips = bones[rig.Hips];
            var holder = new GameObject("ArmorSetSkirtBones");
            holder.transform.SetParent(hips, false);

            // Must have exactly the length of the bind poses Build wrote: base bones, then 30
            // chain bones, then two slots when there is a belt or one when there is only a pouch.
            var newBones = new Transform[rig.BaseBones + 30 +
                (rig.BeltBone >= 0 ? 2 : rig.PouchBone >= 0 ? 1 : 0)];
            // Every slot starts on the hips, so a slot nothing else fills, such as baseBones + 30
            // with a belt and no pouch, still names a real transform.
            for (var i = 0; i < newBones.Length; i++)
                newBones[i] = hips;
            // A bind pose without a matching renderer bone falls back to the hips.
            for (var i = 0; i < rig.BaseBones; i++)
                newBones[i] = i < bones.Length ? bones[i] : hips;

            var chain = new Transform[30];
            // Bone i is chain i / Segs, plate i % Segs, matching the index layout Build weighted
            // the vertices to.
            for (var i = 0; i < 30; ++i)
            {
                var go = new GameObject("ArmorSetSkirtBone" + i);
                go.transform.SetParent(holder.transform, false);
                chain[i] = go.transform;
                newBones[rig.BaseBones + i] = go.transform;
            }

            Transform pouch = null;
            if (rig.PouchBone >= 0)
            {
                // Placed at the hips, then kept where it is under the holder.
                var go = new GameObject("ArmorSetPouchBone");
                // The holder sits at the hips with an identity local transform, so placing at the
                // hips and then reparenting with world position kept leaves the pouch at the
                // holder's origin.
                go.transform.SetParent(hips, false);
                go.transform.SetParent(holder.transform, true);
                pouch = go.transform;
                newBones[rig.PouchBone] = pouch;
            }

            Transform belt = null;
            if (rig.BeltBone >= 0)
            {
                // The belt bone starts at the holder's origin; SkirtSpringSim receives it and
                // nothing here moves it.
                var go = new GameObject("ArmorSetBeltBone");
                go.transform.SetParent(holder.transform, false);
                belt = go.transform;
                newBones[rig.BeltBone] = belt;
            }

            // Mesh and bone array are swapped together because the new weights index slots that
            // only the new array has.
            smr.sharedMesh = rig.Mesh;
            smr.bones = newBones;
            // Keep posing the jerkin even while it is off screen.
            smr.updateWhenOffscreen = true;

            try
            {
                // Applied only to the Glodvard chest; any exception from ReNormal is ignored so
                // the simulation is still added.
                if (rig.Mesh != null && rig.Mesh.name.Contains("GlodvardChest"))
                    ReNormal.Apply(smr);
            }
            catch (Exception)
            {
            }

            // The simulation gets the 30 chain transforms in bone order, the holder and hips, and
            // the original upper-leg bones at the rig's indices.
            var sim = smr.gameObject.AddComponent<SkirtSpringSim>();
            sim.Rig = rig;
            sim.Bones = chain;
            sim.Holder = holder;
            sim.Hips = hips;
            sim.ThighL = bones[rig.ThighL];
            sim.ThighR = bones[rig.ThighR];
            sim.Pouch = pouch;
            sim.Belt = belt;
            if (pouch != null)
            {
                // Looked up by name on the side Build chose for the pouch; either is null when no
                // bone has that name.
                sim.UpLeg = bones.FirstOrDefault(bn => bn != null && bn.name == (rig.PouchLeft ? "LeftUpLeg" : "RightUpLeg"));
                sim.Leg = bones.FirstOrDefault(bn => bn != null && bn.name == (rig.PouchLeft ? "LeftLeg" : "RightLeg"));
            }

            // Receives the original bone array, not the rebuilt one.
            sim.FindColliders(bones);
        }

        // ------------------------------------------------------------------

        private static int Find(Transform[] bones, string name)
        {
            // Returns the first bone with that exact name. It throws when there is none, which
            // aborts Build; RigFor catches that and caches null.
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && bones[i].name == name)
                    return i;
            throw new Exception("no bone " + name);
        }

        /// <summary>
        /// Small connected pieces that lie wholly on the chains get one weight set,
        /// averaged over the piece, so that they move rigidly. Returns how many there
        /// were; piece, if given, receives each such vertex's piece number.
        /// </summary>
        private static int RigidPieces(Mesh src, Vector3[] v, BoneWeight[] nw, int n,
                                       bool[] inSkirt, float maxSize, float weld, int[] piece = null)
        {
            // Vertices at the same spot, within the weld distance, count as one.
            var vert = new int[n];
            // Maps each welded position key to a compact index, assigned in order of first
            // appearance.
            var wv = new Dictionary<Vector3Int, int>();
            for (var i = 0; i < n; i++)
            {
                // Rounds position / weld to whole numbers, so vertices at the same spot, such as
                // split UV or normal seams, share a key; two close vertices that straddle a
                // rounding boundary still get different keys.
                var q = new Vector3Int(Mathf.RoundToInt(v[i].x / weld),
                                       Mathf.RoundToInt(v[i].y / weld),
                                       Mathf.RoundToInt(v[i].z / weld));
                if (!wv.TryGetValue(q, out var w))
                    wv[q] = w = wv.Count;
                vert[i] = w;
            }

            // Union of the welded vertices over the triangles.
            var par = new int[wv.Count];
            for (var i = 0; i < par.Length; ++i) par[i] = i;

            Func<int, int> root = null;
            // Finds a set's root, halving the path on the way (each visited node is pointed at its
            // grandparent) so later lookups stay short.
            root = x => { while (par[x] != x) { par[x] = par[par[x]]; x = par[x]; } return x; };

            for (var sm = 0; sm < src.subMeshCount; ++sm)
            {
                var tris = src.GetTriangles(sm);
                for (var i = 0; i + 2 < tris.Length; i += 3)
                {
                    // Joins the three corners of each triangle into one set, across every submesh,
                    // so a set is one connected piece of surface.
                    var a = root(vert[tris[i]]); var b = root(vert[tris[i + 1]]); var c = root(vert[tris[i + 2]]);
                    par[b] = a; par[root(c)] = root(a);
                }
            }

            // Pieces of four to three thousand vertices.
            var groups = new Dictionary<int, List<int>>();
            for (var i = 0; i < n; i++)
            {
                // Groups the original vertex indices by the root of their welded position.
                var r = root(vert[i]);
                if (!groups.TryGetValue(r, out var g))
                    groups[r] = g = new List<int>();
                g.Add(i);
            }

            int rigid = 0;
            foreach (var g in groups.Values)
            {
                // Pieces of fewer than 4 or more than 3000 vertices are skipped, which keeps large
                // connected cloth free to bend.
                if (g.Count < 4 || g.Count > 3000)
                    continue;

                bool all = true;
                Vector3 lo = v[g[0]], hi = v[g[0]];
                foreach (var i in g)
                {
                    // A piece with even one vertex off the chains is skipped whole, so a rigid
                    // piece never mixes hanging and fixed weights.
                    if (!inSkirt[i])
                    {
                        all = false;
                        break;
                    }

                    lo = Vector3.Min(lo, v[i]);
                    hi = Vector3.Max(hi, v[i]);
                }

                // The size test is the diagonal of the piece's box, so with maxSize 0.12 a piece
                // 0.1 by 0.1 by 0 (diagonal about 0.141) fails.
                if (all && (hi - lo).magnitude <= maxSize)
                {
                    AverageWeights(nw, g);
                    if (piece != null)
                        foreach (var i in g) piece[i] = rigid;
                    rigid++;
                }
            }

            return rigid;
        }

        private static void AverageWeights(BoneWeight[] nw, List<int> g)
        {
            // Totals each bone's weight over the whole piece, ignoring indices outside the weight
            // array and zero weights.
            var sum = new Dictionary<int, float>();
            foreach (var i in g)
            {
                if (i < 0 || i >= nw.Length)
                    continue;

                var bw = nw[i];
                if (bw.weight0 > 0f)
                {
                    sum.TryGetValue(bw.boneIndex0, out var w);
                    sum[bw.boneIndex0] = w + bw.weight0;
                }

                if (bw.weight1 > 0f)
                {
                    sum.TryGetValue(bw.boneIndex1, out var w);
                    sum[bw.boneIndex1] = w + bw.weight1;
                }

                if (bw.weight2 > 0f)
                {
                    sum.TryGetValue(bw.boneIndex2, out var w);
                    sum[bw.boneIndex2] = w + bw.weight2;
                }

                if (bw.weight3 > 0f)
                {
                    sum.TryGetValue(bw.boneIndex3, out var w);
                    sum[bw.boneIndex3] = w + bw.weight3;
                }
            }

            // Keeps the four bones with the largest totals and rescales them to sum to 1. For
            // vertices {5: 1} and {5: 0.5, 6: 0.5} the totals are 1.5 and 0.5, so every vertex
            // gets 0.75 on bone 5 and 0.25 on bone 6.
            var top = sum.OrderByDescending(x => x.Value).Take(4).ToList();
            var s = top.Sum(x => x.Value);
            // A piece with no positive weight at all keeps its weights unchanged.
            if (s <= 0f)
                return;

            var nb = default(BoneWeight);
            if (top.Count > 0) { nb.boneIndex0 = top[0].Key; nb.weight0 = top[0].Value / s; }
            if (top.Count > 1) { nb.boneIndex1 = top[1].Key; nb.weight1 = top[1].Value / s; }
            if (top.Count > 2) { nb.boneIndex2 = top[2].Key; nb.weight2 = top[2].Value / s; }
            if (top.Count > 3) { nb.boneIndex3 = top[3].Key; nb.weight3 = top[3].Value / s; }

            foreach (var i in g)
                if (i >= 0 && i < nw.Length)
                    nw[i] = nb;
        }

        /// <summary>The bone a weight set puts most of a vertex on.</summary>
        internal static int Dominant(BoneWeight w)
        {
            // Returns the bone of the largest weight; on a tie the earlier slot wins.
            int b = w.boneIndex0;
            float s = w.weight0;
            if (w.weight1 > s) { b = w.boneIndex1; s = w.weight1; }
            if (w.weight2 > s) { b = w.boneIndex2; s = w.weight2; }
            if (w.weight3 > s) { b = w.boneIndex3; }
            return b;
        }

        /// <summary>Adds a weight set's four bones, each scaled by the given share.</summary>
        private static void AddScaled(List<KeyValuePair<int, float>> parts, BoneWeight bw, float scale)
        {
            // All four slots are added even when their weight is zero; Blend drops those
            // afterwards.
            parts.Add(new KeyValuePair<int, float>(bw.boneIndex0, bw.weight0 * scale));
            parts.Add(new KeyValuePair<int, float>(bw.boneIndex1, bw.weight1 * scale));
            parts.Add(new KeyValuePair<int, float>(bw.boneIndex2, bw.weight2 * scale));
            parts.Add(new KeyValuePair<int, float>(bw.boneIndex3, bw.weight3 * scale));
        }

        /// <summary>The four heaviest of the given bone shares, normalised.</summary>
        private static BoneWeight Blend(IEnumerable<KeyValuePair<int, float>> parts)
        {
            // Shares of 0.0001 or less are dropped, and a bone listed twice stays two separate
            // entries rather than being summed. When nothing is left the result is the default,
            // all-zero weight set.
            var top = parts.Where(x => x.Value > 0.0001f).OrderByDescending(x => x.Value).Take(4).ToList();
            var s = top.Sum(x => x.Value);

            var nb = default(BoneWeight);
            if (top.Count > 0) { nb.boneIndex0 = top[0].Key; nb.weight0 = top[0].Value / s; }
            if (top.Count > 1) { nb.boneIndex1 = top[1].Key; nb.weight1 = top[1].Value / s; }
            if (top.Count > 2) { nb.boneIndex2 = top[2].Key; nb.weight2 = top[2].Value / s; }
            if (top.Count > 3) { nb.boneIndex3 = top[3].Key; nb.weight3 = top[3].Value / s; }
            return nb;
        }

        /// <summary>An array of n per-vertex values with a copy appended for each extra vertex; null if it does not fit.</summary>
        private static T[] Extend<T>(T[] arr, int n, List<int> from)
        {
            // A mesh without that channel returns an empty or mismatched array, and the caller
            // then skips setting it.
            if (arr == null || arr.Length != n)
                return null;

            var res = new T[n + from.Count];
            Array.Copy(arr, res, n);
            for (int i = 0; i < from.Count; i++)
                res[n + i] = arr[from[i]];
            return res;
        }

        /// <summary>
        /// Measures one source mesh against the skeleton and returns its Rig. Find throws when a
        /// required bone is missing, which the caller catches.
        /// </summary>
        private static Rig Build(Mesh src, Transform[] bones)
        {
            bool norse = src.name.Contains("NorseBoneLegs");
            // The Norse legs use longer plates, 0.21 instead of 0.14 body units, which also moves
            // their joints and the depth split.
            float plate = norse ? 0.21f : SegLen; // natural plate length, in body units
            Matrix4x4[] bind = src.bindposes;
            int hipsI = Find(bones, "Hips");
            int neckI = Find(bones, "Neck");
            int shoulderLI = Find(bones, "LeftShoulder");
            int shoulderRI = Find(bones, "RightShoulder");
            int upLegL = Find(bones, "LeftUpLeg");
            int upLegR = Find(bones, "RightUpLeg");
            // The inverse bind pose maps the bone's origin back into mesh space, giving where that
            // bone sat when the mesh was bound.
            Vector3 bindPos(int i) => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);

            // The body's axes, taken from the bind pose rather than assumed: the spine
            // up to the neck, the shoulders' line across it. Distances are measured in
            // units of her hip-to-neck length so that they follow her proportions.
            Vector3 neck = bindPos(neckI), hip = bindPos(hipsI);
            // Every height, distance and threshold below is divided by seat, so a limit such as
            // 0.07 scales with the body's hip-to-neck length.
            float seat = (neck - hip).magnitude / 0.698f;
            Vector3 up = (neck - hip).normalized;
            Vector3 side = bindPos(shoulderLI) - bindPos(shoulderRI);
            // Removes the up component from the shoulder line, so side is perpendicular to the
            // spine even when the shoulders are tilted in the bind pose.
            side = (side - up * Vector3.Dot(side, up)).normalized;
            // Completes the frame. Angles are measured in the side-forward plane, with twist 0
            // pointing along side, towards the left shoulder.
            Vector3 forward = Vector3.Cross(up, side).normalized;
            // The midpoint of the two upper legs is the origin of every drop, twist and offset.
            Vector3 mid = (bindPos(upLegL) + bindPos(upLegR)) * 0.5f;

            Vector3[] v = src.vertices;
            int n = v.Length;

            // Vertex colours, where the mesh has them, mark the skirt (red without green).
            bool[] inSkirt = null;
            // A vertex belongs to the mask when its red is above 0.5 and its green below 0.5.
            Color[] vc = src.colors;
            if (vc != null && vc.Length == n)
            {
                inSkirt = new bool[n];
                int skirt = 0;
                for (int i = 0; i < n; i++)
                    if (vc[i].r > 0.5f && vc[i].g < 0.5f)
                    {
                        inSkirt[i] = true;
                        skirt++;
                    }

                // A colour channel that marks nothing is treated as no mask, so the
                // lateral-distance rule applies instead.
                if (skirt == 0)
                    inSkirt = null;
            }

            float[] drop = new float[n];    // how far below the chains' top, in body units
            float[] twist = new float[n];   // around the body's line, radians
            float[] off = new float[n];     // distance from the body's line, in body units
            bool[] panel = new bool[n];     // hangs from the chains
            bool frontThigh = src.name.Contains("FellwalkerChest") && Dev.Get("fw.frontthigh", 0f) > 0f;
            float frontDeg = Dev.Get("fw.frontdeg", 80f);
            for (int i = 0; i < n; i++)
            {
                Vector3 p = v[i] - mid;
                // Projects the vertex onto the body frame in body units. A vertex 0.1 units below
                // the leg midpoint has h = -0.1 and drop = 0.05 + 0.1 = 0.15.
                float h = Vector3.Dot(p, up) / seat;
                float s = Vector3.Dot(p, side) / seat;
                float f = Vector3.Dot(p, forward) / seat;
                drop[i] = Top - h;
                twist[i] = Mathf.Atan2(f, s);
                off[i] = Mathf.Sqrt(s * s + f * f);
                // Hangs only below the chains' top, and then only if it is in the colour mask, or,
                // without one, within MaxLateral sideways.
                panel[i] = drop[i] > 0f && (inSkirt != null ? inSkirt[i] : Mathf.Abs(s) < MaxLateral);
                // With 'fw.frontthigh' on, hanging vertices whose angle from the negative-forward
                // direction (sign set by 'fw.frontsign') is under 'fw.frontdeg' degrees, default
                // 80, are taken off the chains.
                if (panel[i] && frontThigh &&
                    Mathf.Atan2(Mathf.Abs(s), -f * Dev.Get("fw.frontsign", 1f)) * Mathf.Rad2Deg < frontDeg)
                    panel[i] = false;
            }

            // Thokufari: vertices wholly on the mesh's own hang bones stay on them.
            if (src.name.Contains("ThokufariChest"))
            {
                // Only vertices whose first slot carries over 99% on a bone named with the
                // "ArmorSetHang_" prefix are released; partly bound ones still hang.
                BoneWeight[] own = src.boneWeights;
                for (int i = 0; i < n && i < own.Length; i++)
                {
                    int b = own[i].boneIndex0;
                    if (panel[i] && own[i].weight0 > 0.99f && b >= 0 && b < bones.Length && bones[b] != null &&
                        bones[b].name.StartsWith("ArmorSetHang_"))
                        panel[i] = false;
                }
            }

            // Fellwalker: a square byte mask over the UV map, shipped beside the plugin,
            // keeps the belt off the chains.
            if (src.name.Contains("FellwalkerChest") && Dev.Get("fw.beltmask", 0f) > 0f)
            {
                try
                {
                    // The mask is read from a 'tex' folder next to the plugin assembly; a missing
                    // file or a mesh without a full UV channel leaves the panels as they are.
                    string path = Path.Combine(Path.GetDirectoryName(typeof(SkirtSpring).Assembly.Location) ?? "",
                        "tex", "FellwalkerChest_beltmask.bin");
                    Vector2[] uv = src.uv;
                    if (File.Exists(path) && uv != null && uv.Length == n)
                    {
                        byte[] mask = File.ReadAllBytes(path);
                        // The byte array is taken as a square of res by res; any bytes beyond res
                        // squared are unused.
                        int res = (int)Mathf.Sqrt(mask.Length);
                        int masked = 0;
                        for (int i = 0; i < n; i++)
                        {
                            if (!panel[i])
                                continue;

                            // Wraps UVs into [0, 1) and flips v, so row 0 of the mask is the top
                            // of the UV map; the index is row-major, py * res + px.
                            float x = uv[i].x - Mathf.Floor(uv[i].x);
                            float y = uv[i].y - Mathf.Floor(uv[i].y);
                            int px = Mathf.Clamp((int)(x * (res - 1)), 0, res - 1);
                            int py = Mathf.Clamp((int)((1f - y) * (res - 1)), 0, res - 1);
                            if (mask[py * res + px] != 0)
                            {
                                panel[i] = false;
                                masked++;
                            }
                        }

                        Plugin.Log.LogInfo("Skirt physics: Fellwalker belt: " + masked + " vertices kept off the chains.");
                    }
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Belt mask: " + e.Message);
                }
            }

            // True when any slot puts more than 0.02 on either upper leg.
            bool onThighs(BoneWeight bw) =>
                bw.weight0 > 0.02f && (bw.boneIndex0 == upLegL || bw.boneIndex0 == upLegR) ||
                bw.weight1 > 0.02f && (bw.boneIndex1 == upLegL || bw.boneIndex1 == upLegR) ||
                bw.weight2 > 0.02f && (bw.boneIndex2 == upLegL || bw.boneIndex2 == upLegR) ||
                bw.weight3 > 0.02f && (bw.boneIndex3 == upLegL || bw.boneIndex3 == upLegR);

            // Fellwalker: the thigh-bound band just above the chains' top is eased onto
            // the top plates, the more the closer it is to them.
            bool[] thighPanel = null;
            float[] thighShare = null;
            if (src.name.Contains("FellwalkerChest") && Dev.Get("fw.panel", 1f) > 0f)
            {
                // The band is never thinner than 0.01 body units, whatever 'fw.ptop' says.
                float band = Mathf.Max(0.01f, Dev.Get("fw.ptop", 0.01f));
                BoneWeight[] own = src.boneWeights;
                for (int i = 0; i < n && i < own.Length; i++)
                {
                    // Only vertices at or above the chains' top, within band of it, and within
                    // MaxLateral sideways are candidates.
                    if (drop[i] > 0f || drop[i] < -band ||
                        Mathf.Abs(Vector3.Dot(v[i] - mid, side)) / seat > MaxLateral)
                        continue;

                    if (!onThighs(own[i]))
                        continue;

                    // Both arrays are allocated on the first candidate, so thighPanel stays null
                    // when no vertex qualifies and the later check skips it.
                    if (thighPanel == null)
                    {
                        thighPanel = new bool[n];
                        thighShare = new float[n];
                    }

                    thighPanel[i] = true;
                    // The share grows towards the top: with band 0.01, drop 0 gives 1, drop -0.005
                    // gives 0.5 and drop -0.01 gives 0.
                    thighShare[i] = Mathf.Clamp01(1f + drop[i] / band);
                }
            }

            // The joints: four per chain, at the average distance of the hanging
            // vertices at that height and angle, or the one above where there are none.
            Vector3[] joints = new Vector3[Cols * 4];
            float step = 0.62831855f;   // 2π / Cols
            for (int col = 0; col < Cols; col++)
            {
                // Chain centres sit half a step past -pi, so chain 4 is at about -0.314 rad and
                // chain 5 at +0.314, either side of twist 0.
                float angle = -Mathf.PI + (col + 0.5f) * step;
                // Row 0 falls back to 0.2 body units from the centre line when no vertex is near
                // it; each later row falls back to the radius just found.
                float last = 0.2f;
                for (int row = 0; row <= Segs; row++)
                {
                    float level = row * plate;
                    float sum = 0f;
                    int count = 0;
                    for (int i = 0; i < n; i++)
                    {
                        // Samples the hanging vertices within 0.07 body units of the row's height
                        // and 18 degrees of the chain's angle. Row 2 with plate 0.14 takes drops
                        // from 0.21 to 0.35.
                        if (panel[i] && Mathf.Abs(drop[i] - level) <= 0.07f &&
                            Mathf.Abs(Mathf.DeltaAngle(twist[i] * Mathf.Rad2Deg, angle * Mathf.Rad2Deg)) <= 18f)
                        {
                            sum += off[i];
                            count++;
                        }
                    }

                    float radius = count > 0 ? sum / count : last;
                    last = radius;
                    // Converts the averaged polar position back to mesh space, scaling by seat to
                    // undo the body-unit division.
                    joints[col * 4 + row] = mid + (up * (Top - level) +
                        (side * Mathf.Cos(angle) + forward * Mathf.Sin(angle)) * radius) * seat;
                }
            }

            // Chain bones are appended after the mesh's own bind poses, so they start at this
            // index.
            int baseBones = bind.Length;
            BoneWeight[] weights = src.boneWeights;

            // Fellwalker belt: vertices bound lightly and about evenly to both thighs.
            int beltBone = -1;
            float[] beltWeight = null;
            if (src.name.Contains("FellwalkerChest") && Dev.Get("fw.beltbone", 1f) > 0f)
            {
                beltWeight = new float[n];
                int marked = 0;
                for (int i = 0; i < n && i < weights.Length; i++)
                {
                    BoneWeight bw = weights[i];
                    float l = 0f, r = 0f;
                    if (bw.boneIndex0 == upLegL) l += bw.weight0; else if (bw.boneIndex0 == upLegR) r += bw.weight0;
                    if (bw.boneIndex1 == upLegL) l += bw.weight1; else if (bw.boneIndex1 == upLegR) r += bw.weight1;
                    if (bw.boneIndex2 == upLegL) l += bw.weight2; else if (bw.boneIndex2 == upLegR) r += bw.weight2;
                    if (bw.boneIndex3 == upLegL) l += bw.weight3; else if (bw.boneIndex3 == upLegR) r += bw.weight3;
                    // Marks vertices carrying a little of both thighs: each share above 0.0015 and
                    // below 0.02, and differing by less than 40% of their sum. l = 0.01, r = 0.008
                    // passes (0.002 < 0.0072) and gives weight 0.018 / 0.03 = 0.6.
                    if (l > 0.0015f && r > 0.0015f && l < 0.02f && r < 0.02f && Mathf.Abs(l - r) < 0.4f * (l + r))
                    {
                        beltWeight[i] = Mathf.Clamp01((l + r) / 0.03f);
                        marked++;
                    }
                }

                if (marked > 0)
                    beltBone = baseBones + 30 + 1;
                Plugin.Log.LogInfo("Skirt physics: Fellwalker belt bone: " + marked + " marked vertices.");
            }

            // Which chains are used: all of them without a skirt mask; with one, the
            // fullest chain, the fullest one at least three away from it, or all of
            // them when six or more carry a fair share.
            bool[] active = new bool[Cols];
            for (int c = 0; c < Cols; c++)
                active[c] = inSkirt == null;
            if (inSkirt != null)
            {
                int[] perCol = new int[Cols];
                for (int i = 0; i < n; i++)
                {
                    if (!panel[i])
                        continue;

                    // Rounds to the nearest chain centre and wraps negative results, so twist -pi
                    // lands on chain 0 and twist pi on chain 9.
                    int c = Mathf.RoundToInt((twist[i] + Mathf.PI) / step - 0.5f);
                    perCol[(c % Cols + Cols) % Cols]++;
                }

                // With counts [50, 0, 0, 0, 0, 10, 0, 0, 0, 0], chain 0 is best, chain 5 is five
                // away with 10 >= 7.5 and becomes second, and only one chain reaches 12.5, so
                // chains 0 and 5 are used.
                int most = perCol.Max();
                int best = 0;
                for (int c = 1; c < Cols; c++)
                    if (perCol[c] > perCol[best])
                        best = c;
                for (int c = 0; c < Cols; c++)
                    active[c] = c == best;

                int second = -1;
                for (int c = 0; c < Cols; c++)
                {
                    int dist = Mathf.Abs(c - best);
                    // Distance is measured round the ring, so chains 0 and 9 are one apart.
                    dist = Mathf.Min(dist, Cols - dist);
                    if (dist >= 3 && perCol[c] >= 0.15f * most && (second < 0 || perCol[c] > perCol[second]))
                        second = c;
                }

                if (second >= 0)
                    active[second] = true;

                int full = 0;
                for (int c = 0; c < Cols; c++)
                    if (perCol[c] >= 0.25f * most)
                        full++;
                // When six or more chains each carry at least a quarter of the fullest one, the
                // mask is wide enough that every chain is used.
                if (full >= 6)
                    for (int c = 0; c < Cols; c++)
                        active[c] = true;
            }

            // Without a skirt mask, only what the thighs carry hangs.
            if (inSkirt == null)
                for (int i = 0; i < n; i++)
                    if (panel[i] && !onThighs(weights[i]))
                        panel[i] = false;

            // The pouch: whatever is bound to the jaw bone.
            int[] pouchOf = new int[n];
            int pouchCount = 0;
            int pouchBone = -1;
            Vector3 pouchPivot = Vector3.zero;
            Vector3 thighRest = Vector3.down;
            Vector3 pouchCentre = Vector3.zero;
            Vector3 pouchTip = Vector3.zero;
            bool pouchLeft = true;
            // FindIndex gives -1 when there is no "Jaw" bone, and the loop below then never runs.
            int jaw = Array.FindIndex(bones, bn => bn != null && bn.name == "Jaw");
            Vector3 pouchSum = Vector3.zero;
            float minDrop = float.MaxValue;
            for (int i = 0; i < n && jaw >= 0; i++)
            {
                BoneWeight bw = weights[i];
                // Any slot with more than 0.01 on the jaw makes the vertex part of the pouch.
                bool onJaw = bw.boneIndex0 == jaw && bw.weight0 > 0.01f ||
                             bw.boneIndex1 == jaw && bw.weight1 > 0.01f ||
                             bw.boneIndex2 == jaw && bw.weight2 > 0.01f ||
                             bw.boneIndex3 == jaw && bw.weight3 > 0.01f;
                if (!onJaw)
                    continue;

                // 1 is a temporary mark; below it becomes pouchBone + 1, so 0 always means "not
                // pouch".
                pouchOf[i] = 1;
                pouchCount++;
                pouchSum += v[i];
                if (drop[i] < minDrop)
                    minDrop = drop[i];
                // Pouch vertices are taken off the chains, which also keeps them out of the rigid
                // pieces and the Fellwalker samples.
                panel[i] = false;
            }

            if (pouchCount > 0)
            {
                // The pouch bone comes right after the 30 chain bones.
                pouchBone = baseBones + 30;
                Vector3 centre = pouchSum / pouchCount;
                Vector3 topSum = Vector3.zero;
                int topCount = 0;
                for (int i = 0; i < n; i++)
                {
                    // The pivot averages the pouch's top rim: vertices within 0.03 body units of
                    // the shallowest pouch drop.
                    if (pouchOf[i] != 0 && drop[i] < minDrop + 0.03f)
                    {
                        topSum += v[i];
                        topCount++;
                    }
                }

                Vector3 pivot = topCount > 0 ? topSum / topCount : centre;
                // The pouch rests on the upper leg nearer its centre in bind pose; an exact tie
                // goes to the left.
                pouchLeft = (centre - bindPos(upLegL)).sqrMagnitude <= (centre - bindPos(upLegR)).sqrMagnitude;
                int upLeg = pouchLeft ? upLegL : upLegR;
                int leg = Find(bones, pouchLeft ? "LeftLeg" : "RightLeg");
                // Pivot, centre and tip are stored in the hips' bind space, the space of the bone
                // the pouch hangs from.
                pouchPivot = bind[hipsI].MultiplyPoint3x4(pivot);
                pouchCentre = bind[hipsI].MultiplyPoint3x4(centre);
                Vector3 tip = centre;
                float deepest = -1f;
                for (int i = 0; i < n; i++)
                {
                    if (pouchOf[i] != 0 && drop[i] > deepest)
                    {
                        deepest = drop[i];
                        tip = v[i];
                    }
                }

                pouchTip = bind[hipsI].MultiplyPoint3x4(tip);
                // MultiplyVector ignores translation, so this is the upper-to-lower leg direction
                // expressed in the hips' bind space.
                thighRest = bind[hipsI].MultiplyVector(bindPos(leg) - bindPos(upLeg)).normalized;
                for (int i = 0; i < n; i++)
                    if (pouchOf[i] != 0)
                        pouchOf[i] = pouchBone + 1;

                Plugin.Log.LogInfo("Skirt physics: pouch (" + pouchCount + " vertices) rides on its own bone, resting on the " +
                    (pouchLeft ? "left" : "right") + " thigh.");
            }

            // The new weights: each hanging vertex between the two chains either side of
            // it and the two plates above and below it; the top plate's upper half keeps
            // part of its old weights.
            var weightsOut = new BoneWeight[n];
            var parts = new List<KeyValuePair<int, float>>(12);
            int hung = 0;
            for (int i = 0; i < n; i++)
            {
                if (pouchOf[i] != 0)
                {
                    // Pouch vertices ride their bone alone with full weight, ignoring every other
                    // rule below.
                    weightsOut[i] = new BoneWeight { boneIndex0 = pouchOf[i] - 1, weight0 = 1f };
                    continue;
                }

                if (thighPanel != null && thighPanel[i])
                {
                    // Same chain position as for hanging vertices; with share 0.5 and cf 0.25, the
                    // old weights take 0.5 and the top plates of chains c0 and c1 take 0.375 and
                    // 0.125.
                    float pos = (twist[i] + Mathf.PI) / step - 0.5f;
                    int c0 = Mathf.FloorToInt(pos);
                    float cf = pos - c0;
                    c0 = (c0 % Cols + Cols) % Cols;
                    int c1 = (c0 + 1) % Cols;
                    // When only one neighbour is used, all of the chain share goes to it.
                    if (!active[c0] && active[c1])
                    {
                        c0 = c1;
                        cf = 0f;
                    }
                    else if (!active[c1] && active[c0])
                    {
                        c1 = c0;
                        cf = 0f;
                    }

                    // With neither neighbour used the vertex falls through; since its drop is not
                    // positive, the general path keeps its original weights.
                    if (active[c0] && active[c1])
                    {
                        float share = thighShare[i];
                        parts.Clear();
                        AddScaled(parts, weights[i], 1f - share);
                        parts.Add(new KeyValuePair<int, float>(baseBones + c0 * Segs, share * (1f - cf)));
                        parts.Add(new KeyValuePair<int, float>(baseBones + c1 * Segs, share * cf));
                        weightsOut[i] = Blend(parts);
                        continue;
                    }
                }

                // Depth counts plates down from the top: with plate 0.14, drop 0.21 gives 1.5, seg
                // 1, frac 0.5, split evenly between plates 0 and 1; drop 0.07 gives 0.5 and upper
                // -1.
                float depth = drop[i] / plate;
                if (!panel[i] || depth <= 0f)
                {
                    // Non-hanging vertices, and any at or above the top, keep their original
                    // weights.
                    weightsOut[i] = weights[i];
                    continue;
                }

                hung++;
                int seg = Mathf.FloorToInt(depth);
                float frac = depth - seg;
                int upper = seg - 1;
                int lower = seg;
                // Below the last plate the vertex rides wholly on plate 2, the lowest.
                if (seg >= Segs)
                {
                    upper = lower = Segs - 1;
                    frac = 1f;
                }

                // A vertex at twist 0 gives 4.5, so half goes to chain 4 and half to chain 5.
                float colPos = (twist[i] + Mathf.PI) / step - 0.5f;
                int col0 = Mathf.FloorToInt(colPos);
                float colFrac = colPos - col0;
                col0 = (col0 % Cols + Cols) % Cols;
                int col1 = (col0 + 1) % Cols;
                if (!active[col0] && active[col1])
                {
                    col0 = col1;
                    colFrac = 0f;
                }
                else if (!active[col1] && active[col0])
                {
                    col1 = col0;
                    colFrac = 0f;
                }
                else if (!active[col0] && !active[col1])
                {
                    // Neither neighbour is used: the nearest chain that is.
                    for (int k = 1; k < Cols; k++)
                    {
                        int before = ((col0 - k) % Cols + Cols) % Cols;
                        int after = (col1 + k) % Cols;
                        if (active[after])
                        {
                            col0 = col1 = after;
                            break;
                        }

                        if (active[before])
                        {
                            col0 = col1 = before;
                            break;
                        }
                    }

                    colFrac = 0f;
                }

                parts.Clear();
                // Only the top section, above the first plate's joint, keeps some old weight: at
                // depth 0.3 it keeps 0.7 and gives 0.3 to plate 0.
                float keep = upper < 0 ? 1f - frac : 0f;
                if (keep > 0f && src.name.Contains("FellwalkerChest") && Dev.Get("fw.rigidtop", 1f) > 0f)
                {
                    // Fellwalker's front plates hang wholly from their top plate.
                    Vector3 p = v[i] - mid;
                    float f = Vector3.Dot(p, forward);
                    float s = Vector3.Dot(p, side);
                    // With the default 0.2, a vertex whose direction is within about 78 degrees of
                    // forward puts all its weight on the top plate instead of sharing with the old
                    // weights.
                    if (f > Dev.Get("fw.rigidfront", 0.2f) * Mathf.Sqrt(f * f + s * s))
                    {
                        keep = 0f;
                        frac = 1f;
                        upper = -1;
                    }
                }

                // With a belt bone, the kept share goes to the belt instead of the vertex's old
                // bones.
                if (keep > 0f && beltBone >= 0)
                    parts.Add(new KeyValuePair<int, float>(beltBone, keep));
                else if (keep > 0f)
                    AddScaled(parts, weights[i], keep);

                if (upper >= 0)
                {
                    // Bilinear split between the two chains and two plates. The four shares, plus
                    // any kept share, sum to 1 before Blend renormalises them.
                    parts.Add(new KeyValuePair<int, float>(baseBones + col0 * Segs + upper, (1f - frac) * (1f - colFrac)));
                    parts.Add(new KeyValuePair<int, float>(baseBones + col1 * Segs + upper, (1f - frac) * colFrac));
                }

                parts.Add(new KeyValuePair<int, float>(baseBones + col0 * Segs + lower, frac * (1f - colFrac)));
                parts.Add(new KeyValuePair<int, float>(baseBones + col1 * Segs + lower, frac * colFrac));
                weightsOut[i] = Blend(parts);
            }

            int[] piece = null;
            // Only the Fellwalker chest records which rigid piece each vertex joined; -1 marks
            // vertices in none.
            if (src.name.Contains("FellwalkerChest"))
            {
                piece = new int[n];
                for (int i = 0; i < n; i++)
                    piece[i] = -1;
            }

            // The hanging flags serve as the mask, so only pieces lying wholly on the chains, no
            // wider than 0.12 body units across the diagonal, are made rigid.
            int rigid = RigidPieces(src, v, weightsOut, n, panel, 0.12f * seat, 0.0006f * seat, piece);
            if (rigid > 0)
                Plugin.Log.LogInfo("Skirt physics: " + rigid + " small pieces on the chains kept rigid.");

            // Fellwalker: leather under a rigid plate takes the weights of the nearest plate vertex.
            if (piece != null && Dev.Get("fw.under", 1f) > 0f)
            {
                // Spatial hash of rigid-piece vertices with cells of the search radius, so any
                // vertex within that radius lies in one of the 27 neighbouring cells.
                float rad = Dev.Get("fw.underrad", 0.035f) * seat;
                float rad2 = rad * rad;
                int moved = 0;
                var cells = new Dictionary<Vector3Int, List<int>>();
                for (int i = 0; i < n; i++)
                {
                    if (piece[i] < 0)
                        continue;

                    var cell = new Vector3Int(Mathf.FloorToInt(v[i].x / rad), Mathf.FloorToInt(v[i].y / rad),
                                              Mathf.FloorToInt(v[i].z / rad));
                    if (!cells.TryGetValue(cell, out var list))
                        cells[cell] = list = new List<int>();
                    list.Add(i);
                }

                // Copies come from this snapshot, so each leather vertex takes a plate vertex's
                // weights as they stood before this pass.
                var before = (BoneWeight[])weightsOut.Clone();
                for (int i = 0; i < n; i++)
                {
                    if (!panel[i] || piece[i] >= 0)
                        continue;

                    int cx = Mathf.FloorToInt(v[i].x / rad);
                    int cy = Mathf.FloorToInt(v[i].y / rad);
                    int cz = Mathf.FloorToInt(v[i].z / rad);
                    int nearest = -1;
                    // The search starts at the radius, so only plate vertices strictly nearer than
                    // it count; a leather vertex with none nearby keeps its weights.
                    float best = rad2;
                    for (int dx = -1; dx <= 1; dx++)
                        for (int dy = -1; dy <= 1; dy++)
                            for (int dz = -1; dz <= 1; dz++)
                            {
                                if (!cells.TryGetValue(new Vector3Int(cx + dx, cy + dy, cz + dz), out var list))
                                    continue;

                                foreach (int j in list)
                                {
                                    float d2 = (v[j] - v[i]).sqrMagnitude;
                                    if (d2 < best)
                                    {
                                        best = d2;
                                        nearest = j;
                                    }
                                }
                            }

                    if (nearest >= 0)
                    {
                        weightsOut[i] = before[nearest];
                        moved++;
                    }
                }

                Plugin.Log.LogInfo("Skirt physics: Fellwalker: " + moved + " leather vertices under plates move with their plate.");
            }

            // Fellwalker front panels: a sample of the hanging front vertices, with their
            // chain, plate and distance from the nearer thigh, for the thigh test.
            Vector3[] fwS = null;
            int[] fwSC = null;
            int[] fwSK = null;
            float[] fwSD = null;
            if (src.name.Contains("FellwalkerChest"))
            {
                var pos = new List<Vector3>();
                var chainOf = new List<int>();
                var segOf = new List<int>();
                for (int i = 0; i < n; i++)
                {
                    if (!panel[i])
                        continue;

                    // Only samples whose main bone is a chain bone; baseBones + 13 gives chain 4,
                    // plate 1.
                    int b = Dominant(weightsOut[i]);
                    if (b < baseBones || b >= baseBones + 30)
                        continue;

                    Vector3 p = v[i] - mid;
                    float f = Vector3.Dot(p, forward);
                    float s = Vector3.Dot(p, side);
                    // Keeps front vertices only, whose direction is within about 78 degrees of
                    // forward, the same test as the rigid-top rule at its default.
                    if (f <= 0.2f * Mathf.Sqrt(f * f + s * s))
                        continue;

                    pos.Add(v[i]);
                    chainOf.Add((b - baseBones) / Segs);
                    segOf.Add((b - baseBones) % Segs);
                }

                // Thins the list to about 700 samples: 2100 candidates give stride 3.
                int stride = Mathf.Max(1, pos.Count / 700);
                var sPos = new List<Vector3>();
                var sChain = new List<int>();
                var sSeg = new List<int>();
                for (int i = 0; i < pos.Count; i += stride)
                {
                    sPos.Add(pos[i]);
                    sChain.Add(chainOf[i]);
                    sSeg.Add(segOf[i]);
                }

                fwS = sPos.ToArray();
                fwSC = sChain.ToArray();
                fwSK = sSeg.ToArray();
                int legL = Find(bones, "LeftLeg");
                int legR = Find(bones, "RightLeg");
                fwSD = new float[fwS.Length];
                for (int i = 0; i < fwS.Length; i++)
                {
                    // Distance starts at 9 body units, so a sample farther than that from both
                    // thighs records 9.
                    float dist = 9f;
                    for (int t = 0; t < 2; t++)
                    {
                        int a = t == 0 ? upLegL : upLegR;
                        int b = t == 0 ? legL : legR;
                        if (a < 0 || b < 0)
                            continue;

                        Vector3 pa = bindPos(a);
                        Vector3 ab = bindPos(b) - pa;
                        // Projects the sample onto the upper-to-lower leg segment, clamped to its
                        // ends; the tiny floor avoids dividing by zero when both bones coincide.
                        float along = Mathf.Clamp01(Vector3.Dot(fwS[i] - pa, ab) / Mathf.Max(1e-09f, ab.sqrMagnitude));
                        dist = Mathf.Min(dist, (fwS[i] - (pa + ab * along)).magnitude / seat);
                    }

                    fwSD[i] = dist;
                }

                Plugin.Log.LogInfo("Skirt physics: Fellwalker front panels: " + fwS.Length + " sample vertices of " +
                    pos.Count + " for the thigh test.");
            }

            // Each vertex list UvParts.NorsePlates returns gets one averaged weight set, after all
            // the per-vertex weighting above.
            if (norse)
                foreach (List<int> plateVerts in UvParts.NorsePlates(src, 0.0006f * seat))
                    AverageWeights(weightsOut, plateVerts);

            // Applied last, so the belt share overrides rigid averaging and under-plate copies for
            // marked vertices; a share of 0.99 or more puts the vertex wholly on the belt.
            if (beltBone >= 0)
            {
                for (int i = 0; i < n; i++)
                {
                    float share = beltWeight[i];
                    if (share <= 0f)
                        continue;

                    if (share >= 0.99f)
                    {
                        weightsOut[i] = new BoneWeight { boneIndex0 = beltBone, weight0 = 1f };
                        continue;
                    }

                    var mix = new List<KeyValuePair<int, float>>();
                    AddScaled(mix, weightsOut[i], 1f - share);
                    mix.Add(new KeyValuePair<int, float>(beltBone, share));
                    weightsOut[i] = Blend(mix);
                }
            }

            // The hips' bind pose without its translation: the chains keep the hips'
            // orientation, placed at their own joints.
            Matrix4x4 hipsRot = bind[hipsI];
            // Clearing the translation column leaves only the hips' orientation part of its bind
            // pose.
            hipsRot.SetColumn(3, new Vector4(0f, 0f, 0f, 1f));
            // Its length must equal the bone array SetupChains builds for this rig, or the slot
            // indices stop matching.
            var bindOut = new Matrix4x4[baseBones + 30 + (beltBone >= 0 ? 2 : pouchBone >= 0 ? 1 : 0)];
            if (beltBone >= 0)
            {
                bindOut[baseBones + 30] = bind[hipsI];
                // The belt's bind pose places its bone at the leg midpoint with the hips'
                // orientation.
                bindOut[beltBone] = hipsRot * Matrix4x4.Translate(-mid);
            }

            if (pouchBone >= 0)
                bindOut[pouchBone] = bind[hipsI];
            for (int i = 0; i < baseBones; i++)
                bindOut[i] = bind[i];
            for (int col = 0; col < Cols; col++)
                for (int seg = 0; seg < Segs; seg++)
                    bindOut[baseBones + col * Segs + seg] = hipsRot * Matrix4x4.Translate(-joints[col * 4 + seg]);

            // Works on a copy, so the shared source mesh, still the cache key, keeps its own
            // weights and bind poses.
            Mesh mesh = UnityEngine.Object.Instantiate(src);
            mesh.name = src.name + "_skirt";

            // Norse: a triangle that joins a hanging vertex to one high above it would
            // stretch; its hanging corners get twins that keep the upper corner's weights.
            if (inSkirt != null && norse)
            {
                int solid = 0;
                var twinOf = new Dictionary<int, int>();
                var extraFrom = new List<int>();
                var weightFrom = new List<int>();
                int subs = src.subMeshCount;
                int[][] trisOut = new int[subs][];
                for (int sm = 0; sm < subs; sm++)
                {
                    int[] tris = src.GetTriangles(sm);
                    for (int t = 0; t + 2 < tris.Length; t += 3)
                    {
                        bool hasHung = false;
                        bool hasHigh = false;
                        for (int c = 0; c < 3; c++)
                        {
                            int i = tris[t + c];
                            // A corner hangs when it is on the chains below the top; a corner that
                            // does not hang but lies more than 0.45 plate lengths below the top
                            // counts as the other kind.
                            if (panel[i] && drop[i] > 0f)
                                hasHung = true;
                            else if (drop[i] > 0.45f * plate)
                                hasHigh = true;
                        }

                        if (!hasHung || !hasHigh)
                            continue;

                        solid++;
                        // The first corner that does not hang anchors the triangle; one always
                        // exists because the triangle has such a corner.
                        int anchor = -1;
                        for (int c = 0; c < 3; c++)
                        {
                            int i = tris[t + c];
                            if (!panel[i] || !(drop[i] > 0f))
                            {
                                anchor = i;
                                break;
                            }
                        }

                        for (int c = 0; c < 3; c++)
                        {
                            int i = tris[t + c];
                            if (!panel[i] || !(drop[i] > 0f))
                                continue;

                            // Each hanging vertex gets one twin shared by every such triangle, and
                            // the first triangle's anchor decides whose weights it copies.
                            if (!twinOf.TryGetValue(i, out int twin))
                            {
                                twin = n + extraFrom.Count;
                                twinOf[i] = twin;
                                extraFrom.Add(i);
                                weightFrom.Add(anchor >= 0 ? anchor : i);
                            }

                            // The triangle now uses the twin, while other triangles still use the
                            // original hanging vertex.
                            tris[t + c] = twin;
                        }
                    }

                    trisOut[sm] = tris;
                }

                if (extraFrom.Count > 0)
                {
                    int n2 = n + extraFrom.Count;
                    // Each channel the mesh has in full is extended with the twins' copies; Extend
                    // returns null for a missing channel, which is then left unset.
                    Vector3[] normals = Extend(src.normals, n, extraFrom);
                    Vector3[] verts = Extend(v, n, extraFrom);
                    Vector4[] tangents = Extend(src.tangents, n, extraFrom);
                    Vector2[] uvs = Extend(src.uv, n, extraFrom);
                    Color[] colors = Extend(vc, n, extraFrom);
                    var weights2 = new BoneWeight[n2];
                    Array.Copy(weightsOut, weights2, n);
                    for (int i = 0; i < extraFrom.Count; i++)
                        weights2[n + i] = weights[weightFrom[i]];
                    weightsOut = weights2;

                    Bounds bounds = src.bounds;
                    IndexFormat format = src.indexFormat;
                    // The copy is rebuilt from the extended arrays, with the bounds saved
                    // beforehand restored after it.
                    mesh.Clear();
                    // Above 65000 vertices the index format switches to 32 bits so the twin
                    // indices fit.
                    mesh.indexFormat = n2 > 65000 ? IndexFormat.UInt32 : format;
                    mesh.vertices = verts;
                    if (normals != null)
                        mesh.normals = normals;
                    if (tangents != null)
                        mesh.tangents = tangents;
                    if (uvs != null)
                        mesh.uv = uvs;
                    if (colors != null)
                        mesh.colors = colors;
                    mesh.subMeshCount = subs;
                    for (int sm = 0; sm < subs; sm++)
                        mesh.SetTriangles(trisOut[sm], sm);
                    mesh.bounds = bounds;
                    Plugin.Log.LogInfo("Skirt physics: " + solid + " triangles on the flap's edge kept solid (" +
                        extraFrom.Count + " twin vertices).");
                }
            }

            // Set after any twins are added, so the weight count matches the vertex count.
            mesh.boneWeights = weightsOut;
            mesh.bindposes = bindOut;
            Plugin.Log.LogInfo("Skirt physics: " + hung + " of " + n + " jerkin vertices hang from " + Cols +
                " spring chains (" + Segs + " segments each).");

            float[] follow = new float[Cols];
            float[] leftShare = new float[Cols];
            for (int col = 0; col < Cols; col++)
            {
                // Chain 2 sits at -pi/2: sine -1 gives follow 1.3, clamped to 1, and cosine 0
                // gives left share 0.5. Chain 0 at about -2.83 rad gets follow 0.40 and left share
                // 0.02, mostly the right thigh.
                float angle = -Mathf.PI + (col + 0.5f) * step;
                follow[col] = Mathf.Clamp01(-Mathf.Sin(angle) * 1.3f);
                leftShare[col] = Mathf.Clamp01(0.5f + Mathf.Cos(angle) * 0.5f);
            }

            int spineI = Find(bones, "Spine");
            // Plate length, ring and pull constants are set per mesh here; every other field comes
            // from the measurement above.
            return new Rig
            {
                SegScale = plate / SegLen,
                Ring = norse ? 0.5f : 0.25f,
                PullK = norse ? 2.5f : 1f,
                Mesh = mesh,
                Joints = joints,
                Centre = mid,
                Hips = hipsI,
                BaseBones = baseBones,
                BindHips = bind[hipsI],
                Active = active,
                PouchBone = pouchBone,
                PouchPivot = pouchPivot,
                PouchCentre = pouchCentre,
                PouchTip = pouchTip,
                PouchClear = 0.03f,
                ThighRest = thighRest,
                PouchLeft = pouchLeft,
                BeltBone = beltBone,
                Follow = follow,
                LeftShare = leftShare,
                ThighL = upLegL,
                ThighR = upLegR,
                BindL = bind[upLegL],
                BindR = bind[upLegR],
                FwS = fwS,
                FwSC = fwSC,
                FwSK = fwSK,
                FwSD = fwSD,
                BindSpine = spineI >= 0 && spineI < bind.Length ? bind[spineI] : bind[hipsI],
            };
        }
    }
}
