/*
 * Gives leg pieces a half-turning bone at each hip, with the same three steps as CoatPush in
 * HipBlend.cs. Prepare grows a mesh's bind poses with copies of the two up-leg bind poses and
 * records the piece in Prepared. Attach reads that record, creates or reuses a HipBlendBone beside
 * each up-leg bone, under Hips, and appends the two to the bone list, before CoatPush appends its
 * own. Crease then hands the weight that a vertex splits between the pelvis and a thigh over to
 * that side's blend bone, once per mesh, and lets CoatPush hand its weight over in the same pass.
 * A blend bone at rest sits exactly on its up-leg bone, so the added bones move nothing until the
 * thigh turns.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // A vertex split between the pelvis and a thigh folds inward when the thigh swings far,
    // because plain blending averages two far-apart positions. On a bone that turns halfway it
    // keeps its place on the surface and still turns as far as its blend asked for.
    internal static class HipBlend
    {
        /// <summary>
        /// Maps each name passed to Prepare to the number of bind poses appended for it (always
        /// two: left, then right), matched by Extra as CoatPush matches its own record.
        /// </summary>
        private static readonly Dictionary<string, int> Prepared = new Dictionary<string, int>();

        /// <summary>
        /// Meshes already creased, so a shared mesh worn again is not handed weight twice; a mesh
        /// is added before any work, so one that throws is not tried again.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        private static readonly string[] Sides = { "Left", "Right" };
        private const string BoneName = "ArmorSetHipBlend_";

        internal static int Extra(string name)
        {
            if (name == null) return 0;
            foreach (KeyValuePair<string, int> p in Prepared)
            {
                // The same rule as CoatPush.Extra, so the remapped "<name>_onPlayer" copy finds
                // the record of its source.
                if (name == p.Key || name.Contains(p.Key)) return p.Value;
            }
            return 0;
        }

        // Leg pieces get two bones appended to the bind poses, each at its up-leg's own bind
        // pose, left first.
        public static void Prepare(Mesh mesh, string name, Transform[] bodyBones)
        {
            // A hip.blend setting at or below zero switches the blend off for every piece.
            if (mesh == null || name == null || !name.Contains("Legs") || Dev.Get("hip.blend", 1f) <= 0f) return;
            int upL = ArmFit.Find(bodyBones, "LeftUpLeg");
            int upR = ArmFit.Find(bodyBones, "RightUpLeg");
            Matrix4x4[] bind = mesh.bindposes;
            // The body-bone index is used on the mesh's bind poses, as in CoatPush.Prepare.
            if (upL < 0 || upR < 0 || upL >= bind.Length || upR >= bind.Length) return;
            Matrix4x4[] grown = new Matrix4x4[bind.Length + 2];
            Array.Copy(bind, grown, bind.Length);
            grown[bind.Length] = bind[upL];
            grown[bind.Length + 1] = bind[upR];
            // Bounds are kept across the assignment, as CoatPush does.
            Bounds bounds = mesh.bounds;
            mesh.bindposes = grown;
            mesh.bounds = bounds;
            Prepared[name] = 2;
        }

        // Creates the two blend bones beside the up-legs and appends them to the renderer's bone
        // list, after the hang bones and before the coat push bones.
        public static void Attach(SkinnedMeshRenderer smr, string name)
        {
            int extra = Extra(name);
            if (smr == null || extra == 0) return;
            Mesh m = smr.sharedMesh;
            if (m == null) return;
            Transform[] cur = smr.bones;
            Matrix4x4[] bind = m.bindposes;
            // CoatPush.Attach runs next and appends its own bones, so the grown mesh holds both
            // counts on top of the bones already listed.
            int after = CoatPush.Extra(name);
            if (bind.Length != cur.Length + extra + after)
            {
                Plugin.Log.LogWarning("Hip blend: " + name + ": bone count does not match the mesh (" + bind.Length + " vs " + cur.Length + " + " + extra + " + " + after + "); padded.");
                // The spare slots get Hips (or bone 0), as in CoatPush.Attach, so the renderer
                // still has one bone per bind pose.
                if (bind.Length > cur.Length)
                {
                    Transform[] padded = new Transform[bind.Length];
                    Array.Copy(cur, padded, cur.Length);
                    int h0 = ArmFit.Find(cur, "Hips");
                    for (int k = cur.Length; k < padded.Length; k++) padded[k] = h0 >= 0 ? cur[h0] : cur[0];
                    smr.bones = padded;
                }
                return;
            }
            Transform[] grown = new Transform[cur.Length + extra];
            Array.Copy(cur, grown, cur.Length);
            for (int k = 0; k < extra; k++)
            {
                int up = ArmFit.Find(cur, Sides[k] + "UpLeg");
                // Without the up-leg (or its parent) the slot gets the up-leg itself or bone 0;
                // the slot's bind pose is the up-leg's, so its vertices then simply follow it.
                if (up < 0 || cur[up].parent == null)
                {
                    grown[cur.Length + k] = up >= 0 ? cur[up] : cur[0];
                    continue;
                }
                Transform upT = cur[up];
                // HipBlendBone copies the up-leg's local position, so it must share the up-leg's
                // parent (Hips). Found by a fixed name, so every renderer on one skeleton shares
                // the pair.
                Transform parent = upT.parent;
                string bone = BoneName + (k == 0 ? "L" : "R");
                Transform t = parent.Find(bone);
                if (t == null)
                {
                    GameObject g = new GameObject(bone);
                    g.transform.SetParent(parent, false);
                    t = g.transform;
                }
                HipBlendBone b = t.GetComponent<HipBlendBone>();
                if (b == null) b = t.gameObject.AddComponent<HipBlendBone>();
                b.UpLeg = upT;
                // The rest turn is the up-leg's local rotation in the game's rest pose, read from
                // the bind poses rather than from whatever pose the character is in now.
                int p = Array.IndexOf(cur, parent);
                b.Rest = p >= 0 && p < bind.Length && up < bind.Length
                    ? (bind[p] * bind[up].inverse).rotation
                    : upT.localRotation;
                // Posed at once, so the bone is right before its first LateUpdate.
                b.Apply();
                grown[cur.Length + k] = t;
            }
            smr.bones = grown;
        }

        // Hands the hip-crease weight to the blend bones, once per mesh, and then lets CoatPush
        // hand its weight to the push bones: both run after the reskin, the last stage before
        // them that rewrites weights, with every helper bone attached.
        public static void Crease(SkinnedMeshRenderer smr)
        {
            Mesh mesh = smr != null ? smr.sharedMesh : null;
            if (mesh == null || Done.Contains(mesh)) return;
            Done.Add(mesh);
            if (!mesh.isReadable) return;
            try
            {
                Blend(mesh, smr.bones);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Hip blend: " + mesh.name + ": " + e.GetType().Name + ": " + e.Message);
            }
            try
            {
                CoatPush.Weights(mesh, mesh.name, smr.bones);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Coat push: " + mesh.name + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Blend(Mesh mesh, Transform[] bones)
        {
            if (Extra(mesh.name) != 2) return;
            Matrix4x4[] bind = mesh.bindposes;
            Vector3[] v = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            int hips = ArmFit.Find(bones, "Hips");
            int spine = ArmFit.Find(bones, "Spine");
            if (bw.Length != v.Length || hips < 0) return;
            int[] up = new int[2], blend = new int[2];
            Vector3[] joint = new Vector3[2];
            float[] len = new float[2];
            for (int k = 0; k < 2; k++)
            {
                up[k] = ArmFit.Find(bones, Sides[k] + "UpLeg");
                int knee = ArmFit.Find(bones, Sides[k] + "Leg");
                blend[k] = ArmFit.Find(bones, BoneName + (k == 0 ? "L" : "R"));
                if (up[k] < 0 || knee < 0 || blend[k] < 0 || up[k] >= bind.Length || knee >= bind.Length || blend[k] >= bind.Length) return;
                // Prepare left each blend bone at its up-leg's bind pose; anything else means the
                // bone list is not the one prepared, so the weights are left alone.
                if (bind[blend[k]] != bind[up[k]])
                {
                    Plugin.Log.LogWarning("Hip blend: " + mesh.name + ": blend bones not at the up-leg bind poses; skipped.");
                    return;
                }
                joint[k] = bind[up[k]].inverse.MultiplyPoint3x4(Vector3.zero);
                len[k] = (bind[knee].inverse.MultiplyPoint3x4(Vector3.zero) - joint[k]).magnitude;
                if (len[k] < 1e-6f) return;
            }
            // Vertices on any helper bone (hang panels, push bones) belong to that bone's rig.
            bool[] helper = new bool[bones.Length];
            for (int b = 0; b < bones.Length; b++) helper[b] = bones[b] != null && bones[b].name.StartsWith("ArmorSet");
            // k 1 hands over all the weight an even split allows; reach is in thigh lengths from
            // the hip joint, fading out over a further 0.15.
            float strength = Dev.Get("hip.blendk", 1f);
            float reach = Dev.Get("hip.blendr", 0.45f);
            const float fade = 0.15f;
            int touched = 0;
            for (int i = 0; i < v.Length; i++)
            {
                BoneWeight w = bw[i];
                int[] idx = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                float[] ws = { w.weight0, w.weight1, w.weight2, w.weight3 };
                Dictionary<int, float> acc = new Dictionary<int, float>();
                float total = 0f;
                bool skip = false;
                for (int k = 0; k < 4; k++)
                {
                    if (ws[k] <= 0f) continue;
                    if (idx[k] < 0 || idx[k] >= bones.Length || helper[idx[k]]) { skip = true; break; }
                    acc.TryGetValue(idx[k], out float cur);
                    acc[idx[k]] = cur + ws[k];
                    total += ws[k];
                }
                if (skip || total <= 0.0001f) continue;
                List<int> keys = new List<int>(acc.Keys);
                foreach (int b in keys) acc[b] /= total;
                acc.TryGetValue(hips, out float hw);
                float sw = 0f;
                if (spine >= 0) acc.TryGetValue(spine, out sw);
                // The pelvis share h is what may go to the blend bones together with as much of
                // the thigh's share.
                float h = hw + sw;
                bool moved = false;
                for (int k = 0; k < 2; k++)
                {
                    acc.TryGetValue(up[k], out float u);
                    if (u <= 0.001f || h <= 0.001f) continue;
                    float d = (v[i] - joint[k]).magnitude / len[k];
                    float gate = Mathf.Clamp01((reach + fade - d) / fade);
                    // Example: Hips 0.5 and LeftUpLeg 0.5 give 1 to the left blend bone, which
                    // turns half as far as the thigh, so the vertex still turns half the thigh's
                    // turn. Hips 0.8 and LeftUpLeg 0.2 give 0.4, leaving Hips 0.6.
                    float give = strength * 2f * Mathf.Min(h, u) * gate;
                    if (give <= 0.005f) continue;
                    float half = give * 0.5f;
                    // The pelvis half comes from Hips and Spine in proportion to their shares.
                    float keep = 1f - half / h;
                    if (hw > 0f) acc[hips] = acc[hips] * keep;
                    if (sw > 0f) acc[spine] = acc[spine] * keep;
                    hw *= keep;
                    sw *= keep;
                    h -= half;
                    acc[up[k]] = u - half;
                    acc.TryGetValue(blend[k], out float bb);
                    acc[blend[k]] = bb + give;
                    moved = true;
                }
                if (!moved) continue;
                bw[i] = NeckFit.Top4(acc, w);
                touched++;
            }
            if (touched == 0) return;
            Bounds b2 = mesh.bounds;
            mesh.boneWeights = bw;
            mesh.bounds = b2;
            Plugin.Log.LogInfo("Hip blend: " + mesh.name + ": " + touched + " vertices round the hip crease ride the half-turning hip bones.");
        }
    }
}
