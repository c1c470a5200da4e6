/*
 * Adds helper bones to chosen armour meshes and poses them every frame from the live leg bones.
 * CoatPush needs three calls in order. Prepare grows a mesh's bind poses with copies of the Hips
 * bind pose and records the piece in Prepared. Attach reads that record through Extra, creates or
 * reuses the bone objects under the renderer's Hips, seeds them from the bind poses and appends
 * them to the bone list. Weights then hands vertex weight over to them. Because every added bone
 * shares the Hips bind pose, an added bone left at identity moves its vertices exactly as Hips
 * does.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // Mirrors the up-leg bone's position and scale exactly, and turns
    // with it only halfway from its rest rotation.
    public class HipBlendBone : MonoBehaviour
    {
        public Transform UpLeg;
        /// <summary>
        /// The half turn is measured from this rotation, so while UpLeg sits at Rest this bone sits
        /// at Rest too.
        /// </summary>
        public Quaternion Rest = Quaternion.identity;

        internal void Apply()
        {
            if (UpLeg == null)
            {
                return;
            }
            transform.localPosition = UpLeg.localPosition;
            transform.localScale = UpLeg.localScale;
            Quaternion delta = UpLeg.localRotation * Quaternion.Inverse(Rest);
            // Example: if UpLeg has turned 40° about some axis away from Rest, delta is that 40°
            // turn and this bone ends up 20° from Rest about the same axis.
            transform.localRotation = Quaternion.Slerp(Quaternion.identity, delta, 0.5f) * Rest;
        }

        private void LateUpdate()
        {
            Apply();
        }
    }

    internal static class CoatPush
    {
        /// <summary>
        /// Matched as substrings of the piece name in Kind, so any name containing one of these
        /// entries qualifies.
        /// </summary>
        private static readonly string[] Coats = { "ThokufariChest", "GlodvardChest", "HuldrChest" };
        private static readonly string[] Trousers = { "GlodvardLegs" };

        // How many extra bones a piece gets: 4 for coats (push pair and swing pair),
        // 1 for trousers with the bone between the thighs, 2 for trousers with the push pair.
        private static int Kind(string n)
        {
            // A coat.push setting at or below zero switches every kind off, so nothing is prepared
            // at all.
            if (n == null || Dev.Get("coat.push", 1f) <= 0f) return 0;
            foreach (string c in Coats)
            {
                if (n.Contains(c)) return 4;
            }
            foreach (string t in Trousers)
            {
                // This loop runs before the push loop. Trousers with both crotch.mid and
                // crotch.push positive therefore get the single middle bone.
                if (n.Contains(t) && Dev.Get("crotch.mid", 0f) > 0f) return 1;
            }
            foreach (string t in Trousers)
            {
                if (n.Contains(t) && Dev.Get("crotch.push", 0f) > 0f) return 2;
            }
            return 0;
        }

        /// <summary>
        /// Maps each name passed to Prepare to the number of bind poses appended for it. The map is
        /// static, so it lasts across meshes, and preparing the same name again overwrites the
        /// count.
        /// </summary>
        private static readonly Dictionary<string, int> Prepared = new Dictionary<string, int>();
        internal static int Extra(string name)
        {
            if (name == null) return 0;
            foreach (KeyValuePair<string, int> p in Prepared)
            {
                // Returns the first entry whose key equals the name or is contained in it; which
                // entry is first follows dictionary iteration order.
                if (name == p.Key || name.Contains(p.Key)) return p.Value;
            }
            return 0;
        }

        /// <summary>
        /// Returns the index of the first non-null bone with exactly this name, or -1 when there is
        /// none.
        /// </summary>
        private static int Find(Transform[] bones, string n)
        {
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] != null && bones[i].name == n)
                {
                    return i;
                }
            }
            return -1;
        }

        // The bones to add are appended to the end of the bind poses,
        // at the Hips' own bind pose.
        public static void Prepare(Mesh mesh, string name, Transform[] bodyBones)
        {
            int extra = Kind(name);
            if (mesh == null || extra == 0)
            {
                return;
            }
            int hips = Find(bodyBones, "Hips");
            if (hips < 0)
            {
                return;
            }
            Matrix4x4[] bind = mesh.bindposes;
            // The Hips index found in the body bones is used to index the mesh's bind poses, so
            // both arrays must share one order. This guard only stops the index from running past
            // the bind poses.
            if (hips >= bind.Length)
            {
                return;
            }

            // Example: a coat with 60 bind poses grows to 64, and slots 60 to 63 all hold a copy
            // of bind[hips].
            Matrix4x4[] grown = new Matrix4x4[bind.Length + extra];
            System.Array.Copy(bind, grown, bind.Length);
            for (int k = 0; k < extra; k++)
            {
                grown[bind.Length + k] = bind[hips];
            }
            // Bounds are read before the assignment and written back after it, so the mesh keeps
            // the bounds it had.
            Bounds bounds = mesh.bounds;
            mesh.bindposes = grown;
            mesh.bounds = bounds;
            // The record is written only after a successful grow. Meshes that returned early
            // therefore make Attach and Weights do nothing.
            Prepared[name] = extra;
        }

        // Creates the extra bones under the Hips, sets them up from the
        // bind poses and appends them to the renderer's bone list.
        public static void Attach(SkinnedMeshRenderer smr, string name)
        {
            int extra = Extra(name);
            if (smr == null || extra == 0)
            {
                return;
            }
            Transform[] cur = smr.bones;
            Mesh m = smr.sharedMesh;
            if (m == null)
            {
                return;
            }
            // Any other count means the bone list and the grown mesh don't line up as Prepare left
            // them. If the mesh has more bind poses than bones, the spare slots are filled with
            // Hips (or bone 0) and no helper bones are built.
            if (m.bindposes.Length != cur.Length + extra)
            {
                Plugin.Log.LogWarning("Coat push: " + name + ": bone count does not match the mesh (" + m.bindposes.Length + " vs " + cur.Length + " + " + extra + "); padded.");
                if (m.bindposes.Length > cur.Length)
                {
                    Transform[] padded = new Transform[m.bindposes.Length];
                    System.Array.Copy(cur, padded, cur.Length);
                    int h0 = Find(cur, "Hips");
                    for (int k = cur.Length; k < padded.Length; k++)
                    {
                        padded[k] = h0 >= 0 ? cur[h0] : cur[0];
                    }
                    smr.bones = padded;
                }
                return;
            }

            int hips = Find(cur, "Hips");
            int neck = Find(cur, "Neck");
            int foot = Find(cur, "LeftFoot");
            int toes = Find(cur, "LeftToeBase");
            Matrix4x4[] bind = m.bindposes;
            Transform[] grownB = new Transform[cur.Length + extra];
            System.Array.Copy(cur, grownB, cur.Length);
            // True for the trousers' two-bone kind; it picks the CrotchPush names and the crotch
            // settings below.
            bool crotchPush = extra == 2;

            if (extra == 1)
            {
                // The bone between the thighs rides the Hips; its joint is
                // the point midway between the two up-leg joints.
                int upLeg0 = Find(cur, "LeftUpLeg");
                int upLeg1 = Find(cur, "RightUpLeg");
                int knee0 = Find(cur, "LeftLeg");
                int knee1 = Find(cur, "RightLeg");
                if (hips < 0 || upLeg0 < 0 || upLeg1 < 0 || knee0 < 0 || knee1 < 0)
                {
                    // If a leg bone is missing, the slot gets Hips, so any vertices weighted to it
                    // simply follow Hips.
                    grownB[cur.Length] = hips >= 0 ? cur[hips] : cur[0];
                    smr.bones = grownB;
                    return;
                }
                Transform hipsT = cur[hips];
                // Find-or-create by a fixed name under Hips. Repeated Attach calls, or several
                // renderers on one skeleton, share one bone object, and the last call's values
                // stay.
                Transform midT = hipsT.Find("ArmorSetCrotchMid");
                if (midT == null)
                {
                    GameObject mg = new GameObject("ArmorSetCrotchMid");
                    mg.transform.SetParent(hipsT, false);
                    midT = mg.transform;
                }
                CrotchMidBone mid = midT.GetComponent<CrotchMidBone>();
                if (mid == null)
                {
                    mid = midT.gameObject.AddComponent<CrotchMidBone>();
                }
                // The inverse bind pose applied to the origin gives bone b's rest position in mesh
                // space. Multiplying by the Hips bind pose turns that into Hips-local space, the
                // parent space of the new bone.
                Func<int, Vector3> lp = b => bind[b].inverse.MultiplyPoint3x4(Vector3.zero);
                Matrix4x4 hb = bind[hips];
                mid.Hips = hipsT;
                mid.UpL = cur[upLeg0];
                mid.KnL = cur[knee0];
                mid.UpR = cur[upLeg1];
                mid.KnR = cur[knee1];
                Vector3 upLp = hb.MultiplyPoint3x4(lp(upLeg0));
                Vector3 upRp = hb.MultiplyPoint3x4(lp(upLeg1));
                // The joint is the midpoint of the two up-leg joints. RestL and RestR are the rest
                // thigh directions, hip joint to knee, in Hips space.
                mid.Joint = (upLp + upRp) * 0.5f;
                mid.RestL = (hb.MultiplyPoint3x4(lp(knee0)) - upLp).normalized;
                mid.RestR = (hb.MultiplyPoint3x4(lp(knee1)) - upRp).normalized;
                // Applied at once so the bone already has its pose before its first LateUpdate.
                mid.Apply();
                grownB[cur.Length] = midT;
                smr.bones = grownB;
                return;
            }

            for (int k = 0; k < extra; k++)
            {
                // Slot order is 0 left push, 1 right push, 2 left swing, 3 right swing. Weights
                // relies on the first added bone being the left one and the second the right one.
                bool left = k % 2 == 0;
                bool back = k >= 2;
                int upLeg = Find(cur, left ? "LeftUpLeg" : "RightUpLeg");
                int knee = Find(cur, left ? "LeftLeg" : "RightLeg");
                // When any needed bone is missing, the slot gets Hips (or bone 0). The loop goes
                // on so the bone list still grows to the bind-pose count.
                if (hips < 0 || upLeg < 0 || knee < 0 || neck < 0 || foot < 0 || toes < 0)
                {
                    grownB[cur.Length + k] = hips >= 0 ? cur[hips] : cur[0];
                    continue;
                }

                Transform hipsT = cur[hips];
                string bone = "ArmorSet" + (back ? "CoatSwing_" : crotchPush ? "CrotchPush_" : "CoatPush_") + (left ? "L" : "R");
                Transform t = hipsT.Find(bone);
                if (t == null)
                {
                    GameObject g = new GameObject(bone);
                    g.transform.SetParent(hipsT, false);
                    t = g.transform;
                }
                CoatPushBone c = t.GetComponent<CoatPushBone>();
                if (c == null)
                {
                    c = t.gameObject.AddComponent<CoatPushBone>();
                }

                Func<int, Vector3> bp = b => bind[b].inverse.MultiplyPoint3x4(Vector3.zero);
                Matrix4x4 hb = bind[hips];
                // Up runs from Hips to Neck. Forward runs from foot to toes with its Up part
                // removed, so it stays perpendicular to Up even when the foot points partly
                // downward.
                Vector3 up0 = (bp(neck) - bp(hips)).normalized;
                Vector3 fwd0 = bp(toes) - bp(foot);
                fwd0 -= up0 * Vector3.Dot(fwd0, up0);
                fwd0.Normalize();
                c.Hips = hipsT;
                c.UpLeg = cur[upLeg];
                c.Knee = cur[knee];
                // Joint, RestDir, Fwd and Up are mapped through the Hips bind pose into Hips-local
                // space. CoatPushBone compares them against leg positions taken into that same
                // space.
                c.Joint = hb.MultiplyPoint3x4(bp(upLeg));
                c.RestDir = (hb.MultiplyPoint3x4(bp(knee)) - c.Joint).normalized;
                c.Fwd = hb.MultiplyVector(fwd0).normalized;
                c.Up = hb.MultiplyVector(up0).normalized;
                c.Swing = back;
                // Swing bones take only the dead angle and SwingPart, and their push distance is
                // zero.
                if (back)
                {
                    c.Dead = Dev.Get("coat.swingdead", 32f);
                    c.Full = c.Dead + 1f;
                    c.Dist = 0f;
                    c.SwingPart = Dev.Get("coat.swingpart", 1.55f);
                }
                else if (crotchPush)
                {
                    c.Dead = Dev.Get("crotch.pushdead", 30f);
                    c.Full = Dev.Get("crotch.pushfull", 85f);
                    c.Dist = Dev.Get("crotch.pushdist", 0.035f);
                    c.Lift = Dev.Get("crotch.pushlift", 0f);
                }
                else
                {
                    c.Dead = Dev.Get("coat.pushdead", 35f);
                    c.Full = Dev.Get("coat.pushfull", 85f);
                    c.Dist = Dev.Get("coat.pushdist", 0.1f);
                    c.Lift = Dev.Get("coat.pushlift", 0.6f);
                }
                // Huldr coats take their own swing share and push lift, read after the general
                // values so they replace them.
                if (back && name.Contains("HuldrChest"))
                {
                    c.SwingPart = Dev.Get("huldr.swingpart", 1.55f);
                }
                if (!crotchPush && !back && name.Contains("HuldrChest"))
                {
                    c.Lift = Dev.Get("huldr.pushlift", 0.6f);
                }
                c.Apply();
                grownB[cur.Length + k] = t;
            }
            // Every added slot has been filled, either with a built bone or with the Hips
            // fallback, so the list length equals the bind-pose count.
            smr.bones = grownB;
        }

        public static void Weights(Mesh mesh, string name, Transform[] bones)
        {
            int extra = Extra(name);
            // Vertices and weights can only be read from a readable mesh. A mesh without weights
            // fails the length check below.
            if (mesh == null || !mesh.isReadable || extra == 0)
            {
                return;
            }
            Matrix4x4[] bind = mesh.bindposes;
            Vector3[] verts = mesh.vertices;
            BoneWeight[] bws = mesh.boneWeights;
            int hips = Find(bones, "Hips");
            int neck = Find(bones, "Neck");
            int foot = Find(bones, "LeftFoot");
            int toes = Find(bones, "LeftToeBase");
            int[] upLeg = { Find(bones, "LeftUpLeg"), Find(bones, "RightUpLeg") };
            if (bws.Length != verts.Length || hips < 0 || neck < 0 || foot < 0 || toes < 0 || upLeg[0] < 0 || upLeg[1] < 0 || bind.Length < extra)
            {
                return;
            }
            int baseBone = bind.Length - extra;
            for (int k = 0; k < extra; k++)
            {
                // Prepare leaves the last extra bind poses equal to the Hips bind pose. If they
                // differ, this mesh was not grown as expected, so its weights are left alone.
                if (bind[baseBone + k] != bind[hips])
                {
                    Plugin.Log.LogWarning("Coat push: " + name + ": push bones not found at the end; skipped.");
                    return;
                }
            }

            // The first added bone is the left push bone and the second the right one. The swing
            // pair exists only for coats.
            int pushL = baseBone, pushR = baseBone + 1;
            int swingL = extra >= 4 ? baseBone + 2 : -1, swingR = extra >= 4 ? baseBone + 3 : -1;    // swing pair's bones, if it's there

            // The middle bone gets weight only when crotch.midweights is positive; otherwise it
            // stays in the bone list with no weight.
            if (extra == 1)
            {
                if (Dev.Get("crotch.midweights", 0f) > 0f)
                {
                    MidWeights(mesh, name, bones, bind, verts, bws, baseBone);
                }
                return;
            }

            Func<int, Vector3> p2 = b => bind[b].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 hp = p2(hips);
            // Length unit taken from the Hips-to-Neck distance. Every threshold below is in this
            // unit, so the weight regions scale with the mesh.
            float hu = (p2(neck) - hp).magnitude / 0.698f;
            Vector3 U = (p2(neck) - hp).normalized;
            Vector3 rawF = p2(toes) - p2(foot);
            Vector3 sideRaw = p2(upLeg[0]) - p2(upLeg[1]);
            // Forward and side have their Up parts removed. Side points from the right up-leg
            // joint toward the left one.
            Vector3 F = rawF - U * Vector3.Dot(rawF, U);
            F.Normalize();
            Vector3 side = sideRaw - U * Vector3.Dot(sideRaw, U);
            side.Normalize();
            // The midpoint between the up-leg joints is the origin for the per-vertex coordinates.
            Vector3 L = (p2(upLeg[0]) + p2(upLeg[1])) * 0.5f;

            bool legsT = extra == 2;
            bool huldrT = name.Contains("HuldrChest");
            float firstMax = legsT
                ? Dev.Get("crotch.pushmax", 0.50f)
                : Dev.Get("coat.pushmax", 0.80f);
            float swMax = Dev.Get("coat.swingmax", 0.95f);
            int sp0 = Find(bones, "Spine"), sp1 = Find(bones, "Spine1");

            int touched = 0, swung = 0, pushed = 0;
            for (int i = 0; i < verts.Length; i++)
            {
                Vector3 rel = verts[i] - L;
                // a is forward, u is up and l is toward the left leg, all in units of hu.
                float a = Vector3.Dot(rel, F) / hu;
                float u = Vector3.Dot(rel, U) / hu;
                float l = Vector3.Dot(rel, side) / hu;
                // Smooth split between the left and the right bone of each pair.
                float sideness = Mathf.Clamp01((l + 0.06f) / 0.12f);
                // This is a smoothstep. Example: l = 0 gives 0.5, an even split. l = 0.03 gives
                // 0.75, which smooths to 0.84. l at 0.06 or above gives 1, all left.
                sideness = sideness * sideness * (3f - 2f * sideness);
                float first = 0f, sw = 0f;
                if (legsT)
                {
                    // Trousers band: full where |l| ≤ 0.04 (zero at 0.07), a ≥ 0.03 (zero at
                    // -0.01), and u between -0.16 and 0 (zero at -0.2 and 0.03).
                    first = firstMax
                        * Mathf.Clamp01((0.07f - Mathf.Abs(l)) / 0.03f)
                        * Mathf.Clamp01((a + 0.01f) / 0.04f)
                        * Mathf.Clamp01((0.03f - u) / 0.03f)
                        * Mathf.Clamp01((u + 0.2f) / 0.04f);
                }
                else
                {
                    // Coat push band: a ramps in from 0.04 to 0.09, |l| is full up to 0.22, and u
                    // is full from 0.02 to 0.12, fading to zero at -0.02 and 0.18.
                    float first0 = firstMax * Mathf.Clamp01((a - 0.04f) / 0.05f);
                    float ax = Mathf.Clamp01((0.28f - Mathf.Abs(l)) / 0.06f);
                    float ux = Mathf.Clamp01((u + 0.02f) / 0.04f);
                    float uTop = Mathf.Clamp01((0.18f - u) / 0.06f);
                    first = first0 * ax * ux * uTop;
                    if (huldrT)
                    {
                        float midFloor = Dev.Get("coat.pushmidfloor", 0.5f);
                        // With the default floor of 0.5, a vertex at l = 0 keeps half its push
                        // weight, rising to full once |l| reaches 0.09.
                        first *= midFloor + (1f - midFloor) * Mathf.Clamp01((Mathf.Abs(l) - 0.03f) / 0.06f);
                    }
                    // Swing band: in front from a = -0.02 (full at 0.04) and below the joint line,
                    // full from u = -0.06 and zero at -0.02.
                    sw = swMax * Mathf.Clamp01((a + 0.02f) / 0.06f) * ax * Mathf.Clamp01((-0.02f - u) / 0.04f);
                }
                float touch = first + sw;
                if (touch <= 0.01f)
                {
                    continue;
                }
                BoneWeight w = bws[i];
                // Weights are summed per bone index, so a bone repeated in two slots counts once,
                // and zero weights are dropped.
                Dictionary<int, float> acc = new Dictionary<int, float>();
                int[] idx = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                float[] ws = { w.weight0, w.weight1, w.weight2, w.weight3 };
                float total = 0f;
                for (int k = 0; k < 4; k++)
                {
                    if (ws[k] > 0f)
                    {
                        float cur;
                        acc.TryGetValue(idx[k], out cur);
                        acc[idx[k]] = cur + ws[k];
                        total += ws[k];
                    }
                }
                if (total <= 0.0001f)
                {
                    continue;
                }
                // Only weight already on the Hips, the spine (and for trousers the
                // up-leg bones) may be handed over to the push bones.
                Func<int, bool> floor = b => b == hips || b == sp0 || b == sp1 || (legsT && (b == upLeg[0] || b == upLeg[1]));
                // Share of the vertex's normalised weight that sits on bones which may give weight
                // up. The push bones can take no more than this share.
                float room = 0f;
                foreach (KeyValuePair<int, float> kv in acc)
                {
                    if (floor(kv.Key))
                    {
                        room += kv.Value / total;
                    }
                }

                if (room <= 0.01f)
                {
                    continue;
                }
                // Example: touch 0.8 with only 0.5 available scales first and sw by 0.625, so
                // touch becomes 0.5.
                if (touch > room)
                {
                    first *= room / touch;
                    sw *= room / touch;
                    touch = room;
                }
                Dictionary<int, float> deducted = new Dictionary<int, float>();
                foreach (KeyValuePair<int, float> kv in acc)
                {
                    // Example: Hips 0.6 and LeftUpLeg 0.4 on a coat with touch 0.3 give room 0.6.
                    // Hips drops to 0.6 × (1 − 0.5) = 0.3, LeftUpLeg stays 0.4, and 0.3 goes to
                    // the push bones, so the sum stays 1.
                    deducted[kv.Key] = floor(kv.Key) ? kv.Value / total * (1f - touch / room) : kv.Value / total;
                }
                Action<int, float> add = (b, x) =>
                {
                    if (x > 0f)
                    {
                        float cur;
                        deducted.TryGetValue(b, out cur);
                        deducted[b] = cur + x;
                    }
                };
                float fSide = 1f - sideness;
                // The left bone of each pair gets sideness of the amount and the right bone the
                // rest.
                add(pushL, first * sideness); add(pushR, first * fSide);
                if (swingL >= 0)
                {
                    add(swingL, sw * sideness); add(swingR, sw * fSide);
                }
                if (first > 0f)
                {
                    pushed++;
                }
                if (sw > 0f) swung++;

                // The merged map is handed to NeckFit.Top4 together with the original weight to
                // build the vertex's new BoneWeight.
                bws[i] = NeckFit.Top4(deducted, w);
                touched++;
            }

            // Nothing is written back when no vertex changed.
            if (touched == 0)
            {
                return;
            }
            // Bounds are kept across the weight assignment, as in Prepare.
            Bounds b2 = mesh.bounds;
            mesh.boneWeights = bws;
            mesh.bounds = b2;
            Plugin.Log.LogInfo("Coat push: " + name + ": " + pushed + " vertices ride the push bones, " + swung + " the swing bones.");
        }

        // Vertices close to the point between the thighs are moved onto the
        // bone between the thighs, the rest of their weight scaled down.
        private static void MidWeights(Mesh mesh, string name, Transform[] bones, Matrix4x4[] bind, Vector3[] v, BoneWeight[] bw, int mid)
        {
            int hips = Find(bones, "Hips");
            int upL = Find(bones, "LeftUpLeg");
            int upR = Find(bones, "RightUpLeg");
            int knL = Find(bones, "LeftLeg");
            int knR = Find(bones, "RightLeg");
            if (hips < 0 || upL < 0 || upR < 0 || knL < 0 || knR < 0)
            {
                return;
            }
            Func<int, Vector3> lp = b => bind[b].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 jp = lp(upL);
            Vector3 jRp = lp(upR);
            Vector3 joint = (jp + jRp) * 0.5f;
            // T runs across from the right up-leg joint to the left one. Up runs from the midpoint
            // of the knees toward the joint, with its T part removed.
            Vector3 T = (jp - jRp).normalized;
            Vector3 raw = joint - (lp(knL) + lp(knR)) * 0.5f;
            Vector3 up = raw - T * Vector3.Dot(raw, T);
            up.Normalize();
            // Length unit from the distance between the up-leg joints, so the settings below scale
            // with the mesh.
            float thigh = (jp - jRp).magnitude / 0.180f;
            float maxW = Dev.Get("crotch.midmax", 0.90f);
            float half = Dev.Get("crotch.midhalf", 0.100f);
            float depth = Dev.Get("crotch.middepth", 0.260f);
            int touched = 0;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 rel = v[i] - joint;
                float across = Mathf.Abs(Vector3.Dot(rel, T)) / thigh;
                float along = Vector3.Dot(rel, up) / thigh;
                // Example with maxW 0.9: a vertex on the joint (along 0) gets 0.9 × 0.4 = 0.36.
                // One 0.03 below it gets the full 0.9. Weight fades out beyond half across and
                // below depth.
                float w = maxW * Mathf.Clamp01((half - across) / half) * Mathf.Clamp01((0.020f - along) / 0.050f) * Mathf.Clamp01((along + depth) / 0.040f);
                if (w <= 0.005f)
                {
                    continue;
                }
                BoneWeight bp = bw[i];
                Dictionary<int, float> acc = new Dictionary<int, float>();
                int[] idx = { bp.boneIndex0, bp.boneIndex1, bp.boneIndex2, bp.boneIndex3 };
                float[] ws = { bp.weight0, bp.weight1, bp.weight2, bp.weight3 };
                float total = 0f;
                for (int k = 0; k < 4; k++)
                {
                    if (ws[k] > 0f)
                    {
                        float cur;
                        acc.TryGetValue(idx[k], out cur);
                        acc[idx[k]] = cur + ws[k];
                        total += ws[k];
                    }
                }
                if (total <= 0.0001f)
                {
                    continue;
                }
                Dictionary<int, float> dn = new Dictionary<int, float>();
                foreach (KeyValuePair<int, float> kv in acc)
                {
                    // Existing weights are normalised and scaled by 1 − w, and w is then added on
                    // the middle bone, so the total stays 1.
                    dn[kv.Key] = kv.Value / total * (1f - w);
                }
                dn.TryGetValue(mid, out float keep);
                dn[mid] = keep + w;
                bw[i] = NeckFit.Top4(dn, bp);
                touched++;
            }
            if (touched == 0)
            {
                return;
            }
            Bounds b2 = mesh.bounds;
            mesh.boneWeights = bw;
            mesh.bounds = b2;
            Plugin.Log.LogInfo("Crotch mid: " + name + ": " + touched + " vertices round the crotch ride the bone between the thighs (up to " + (maxW * 100f).ToString("0") + " %).");
        }
    }

    // The bone between the thighs turns about its joint by half of the
    // two thighs' turns away from their rest directions.
    public class CrotchMidBone : MonoBehaviour
    {
        public Transform Hips;
        public Transform UpL, KnL, UpR, KnR;
        public Vector3 RestL = Vector3.down, RestR = Vector3.down;
        public Vector3 Joint = Vector3.zero;

        public void Apply()
        {
            // Reset first, so an early return leaves the bone at its bind pose and the vertices
            // follow Hips.
            transform.localRotation = Quaternion.identity;
            transform.localPosition = Vector3.zero;
            if (Hips == null || UpL == null || KnL == null || UpR == null || KnR == null)
            {
                return;
            }
            // Thigh directions are taken in Hips-local space, the same space as RestL, RestR and
            // Joint.
            Vector3 dl = Hips.InverseTransformPoint(KnL.position) - Hips.InverseTransformPoint(UpL.position);
            Vector3 dr = Hips.InverseTransformPoint(KnR.position) - Hips.InverseTransformPoint(UpR.position);
            if (dl.sqrMagnitude < 1e-12f || dr.sqrMagnitude < 1e-12f)
            {
                return;
            }
            Quaternion outerL = Quaternion.FromToRotation(RestL, dl.normalized);
            Quaternion outerR = Quaternion.FromToRotation(RestR, dr.normalized);
            // The bone turns halfway between the two thighs' turns away from rest. Thighs turning
            // the same way give that turn; thighs turning opposite ways largely cancel out.
            Quaternion inner = Quaternion.Slerp(outerL, outerR, 0.5f);
            transform.localRotation = inner;
            // Offsetting the position by Joint minus the turned Joint makes the rotation pivot
            // about Joint rather than the Hips origin.
            transform.localPosition = Joint - (inner * Joint);
        }

        private void LateUpdate()
        {
            Apply();
        }
    }

    // A push bone moves along the body's forward (and partly up) direction
    // as the thigh swings forward past Dead degrees, fully at Full degrees.
    // A swing bone instead turns about the hip joint once the thigh has
    // swung forward past Dead degrees.
    public class CoatPushBone : MonoBehaviour
    {
        public Transform Hips;
        public Transform UpLeg;
        public Transform Knee;
        public Vector3 RestDir = Vector3.down;
        public Vector3 Fwd = Vector3.forward;
        public Vector3 Up = Vector3.up;
        public Vector3 Joint = Vector3.zero;
        public float Dead = 35f, Full = 85f;
        public float Dist = 0.070f;
        public float Lift = 0.6f;    // how much of the push goes along Up
        public float SwingPart = 1f;
        public bool Swing;

        public void Apply()
        {
            // Reset first, so any early return, or a thigh behind its rest direction, leaves the
            // bone at the Hips pose.
            transform.localRotation = Quaternion.identity;
            transform.localPosition = Vector3.zero;
            if (Hips == null || UpLeg == null || Knee == null)
            {
                return;
            }
            Vector3 dir = Hips.InverseTransformPoint(Knee.position) - Hips.InverseTransformPoint(UpLeg.position);
            if (dir.sqrMagnitude < 1e-12f)
            {
                return;
            }
            dir.Normalize();
            float angle = Vector3.Angle(RestDir, dir);
            // The thigh counts as in front only when its forward component is larger than at rest,
            // so backward swings never push or turn.
            bool front = Vector3.Dot(dir, Fwd) > Vector3.Dot(RestDir, Fwd);
            if (Swing)
            {
                if (!front || angle <= Dead)
                {
                    return;
                }
                Vector3 axS = Vector3.Cross(RestDir, dir);
                if (axS.sqrMagnitude < 1e-10f)
                {
                    return;
                }
                // Example with Dead 32 and SwingPart 1.55: at an angle of 50° the turn is min(50,
                // 18 × 1.55) = 27.9° about the axis from the rest direction to the current one.
                Quaternion gTurn = Quaternion.AngleAxis(Mathf.Min(angle, (angle - Dead) * SwingPart), axS.normalized);
                transform.localRotation = gTurn;
                // The same pivot correction as in CrotchMidBone, so the turn happens about the hip
                // joint.
                transform.localPosition = Joint - (gTurn * Joint);
                return;
            }
            if (!front)
            {
                return;
            }
            // Smoothstep between Dead and Full. Example: Dead 35, Full 85 and an angle of 60° give
            // meter 0.5 and phase 0.5, so half of Dist. Max(1, …) keeps the divisor from reaching
            // zero.
            float meter = Mathf.Clamp01((angle - Dead) / Mathf.Max(1f, Full - Dead));
            float phase = meter * meter * (3f - 2f * meter);
            Vector3 pushDir = Hips.TransformDirection(this.Fwd);
            Vector3 fwdWorld = pushDir.normalized;
            pushDir = Hips.TransformDirection(this.Up);
            // Fwd and Up are Hips-space directions, taken to world space and combined so Lift
            // tilts the push upward. With Lift 0.6 and perpendicular axes, the push points about
            // 31° above forward.
            pushDir = fwdWorld + pushDir.normalized * Lift;
            Vector3 wld = pushDir.normalized * Dist * phase;
            // The world offset is turned back into Hips-local space, so the distance is kept in
            // world units whatever the Hips scale is.
            transform.localPosition = Hips.InverseTransformVector(wld);
        }

        private void LateUpdate()
        {
            Apply();
        }
    }
}
