/*
 * Apply picks chest meshes by name, marks each mesh before any work so it is fitted at most once
 * even if the fit throws, and runs Fit on readable meshes. Fit reads the positions, bind poses and
 * weights once and moves sleeve weight onto the upper arms. It then runs the other passes on the
 * same arrays in a fixed order and writes the weights back only if one of them reports a change.
 * Each pass after the sleeve pull has its own exception handler, so a failing pass leaves the
 * others' changes in place.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Vector3 = UnityEngine.Vector3;

namespace ArmorSet
{
    // A chest's sleeve vertices near the upper arm that are carried mostly by the spine or
    // shoulder get more of the upper arm's weight, so the sleeve turns with its arm. Further
    // passes, per chest, keep the front and vest with the torso, let the coat under the
    // pauldrons ride with them, and smooth the weights round shoulders and elbows. Each mesh
    // is fitted once.
    internal static partial class ArmFit
    {
        // Once the weights are on the mesh there is nothing left to compute, and doing it
        // again would pull the weights further each time.
        public static void Apply(SkinnedMeshRenderer smr)
        {
            if (!Plugin.ArmFollow || smr == null) return;
            var mesh = smr.sharedMesh;
            if (mesh == null || Done.Contains(mesh)) return;
            // Meshes without Chest in their name return before being marked, so the name check
            // simply repeats on later calls.
            if (!mesh.name.Contains("Chest")) return;
            // The Fellwalker chest is only fitted when fw.legacy is switched on.
            if (mesh.name.Contains("FellwalkerChest") && Dev.Get("fw.legacy", 0f) <= 0)
            { Done.Add(mesh); return; }
            // Marked before the fit, so a mesh that throws or is unreadable is not tried again.
            Done.Add(mesh);
            try
            {
                // Reading vertex data needs a readable mesh; an unreadable one is only marked.
                if (mesh.isReadable) Fit(mesh, smr.bones);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Arm fit: " + mesh.name + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Fit(Mesh mesh, Transform[] bones)
        {
            var bind = mesh.bindposes;
            var v = mesh.vertices;
            var bw = mesh.boneWeights;
            // Two refinements on the Norse bone chest, each with its own switch:
            //   norse.fringe      holds the cuff vertices down on the sleeves.
            //   norse.undertexel  moves the undershirt vertices' UVs to another texel.
            if (mesh.name.Contains("NorseBoneChest")
                && Dev.Get("norse.fringe", 1f) > 0)
            {
                float over = Dev.Get("norse.cuffover", 0.012f);
                // The positions are written back only when FringeHold reports held vertices, and
                // the same v array feeds every pass below.
                int held = LegFit.FringeHold(mesh, bones, v, "LeftArm", "LeftForeArm", 0.65f, 1.15f, over, 0.12f)
                         + LegFit.FringeHold(mesh, bones, v, "RightArm", "RightForeArm", 0.65f, 1.15f, over, 0.12f);
                if (held > 0)
                {
                    mesh.vertices = v;
                    Plugin.Log.LogInfo("Arm fit: " + mesh.name + ": " + held + " cuff vertices held down on the sleeves.");
                }
            }
            if (mesh.name.Contains("NorseBoneChest")
                && Dev.Get("norse.undertexel", 0f) > 0)
            {
                var uvs = mesh.uv; int fixes = 0;
                if (uvs != null && uvs.Length == v.Length)
                {
                    var grey = new Vector2(Dev.Get("norse.underu", 0.9071f), Dev.Get("norse.underv", 0.8798f));
                    for (int i = 0; i < uvs.Length; i++)
                        if (Mathf.Abs(uvs[i].x - 0.1403f) < 1.2e-3f && Mathf.Abs(uvs[i].y - 0.3746f) < 1.2e-3f)
                        { uvs[i] = grey; fixes++; }
                    if (fixes > 0) { mesh.uv = uvs; Plugin.Log.LogInfo("Arm fit: " + mesh.name + ": " + fixes + " undershirt vertices in mid-brown leather."); }
                }
            }
            int n = v.Length;
            // Weights and positions must pair one to one; otherwise the weight passes are skipped,
            // though the edits above are already written.
            if (bw.Length != n) return;
            // spine is -1 when Spine2 is missing; the passes that move weight to it check for
            // that.
            int spine = Find(bones, "Spine2");
            // Vertices the chest's own fit already locked to the body are not pulled again.
            var lockNames = FitWarp.LockedFor(mesh.name);
            int nl = lockNames != null ? lockNames.Length : 0;
            int n1 = 0;
            var acc = new Dictionary<int, float>();
            foreach (string side in new[] { "Left", "Right" })
            {
                int sh = Find(bones, side + "Shoulder");
                int ar = Find(bones, side + "Arm");
                int fa = Find(bones, side + "ForeArm");
                if (sh < 0 || ar < 0 || fa < 0) continue;
                if (ar >= bind.Length || fa >= bind.Length) continue;
                // The upper arm in bind space; its length scales all distances.
                var P = bind[ar].inverse.MultiplyPoint3x4(Vector3.zero);
                var Q = bind[fa].inverse.MultiplyPoint3x4(Vector3.zero);
                // armLen is the upper-arm length, and an arm of zero length skips the side.
                float armLen = (Q - P).magnitude; if (armLen < 1e-6f) continue;
                // by rescales so that 0.32 stands for this skeleton's upper-arm length, and all
                // distances below are in that unit.
                float by = armLen / 0.32f;
                var dir = (Q - P) / armLen;
                for (int i = 0; i < n; i++)
                {
                    var d = v[i] - P;
                    // s is the distance along the upper arm from the shoulder joint; only -0.02 to
                    // 0.30 units is considered.
                    float s = Vector3.Dot(d, dir) / by;
                    if (s < -0.02f || s > 0.30f) continue;
                    // fromAxis is the distance from the arm's axis.
                    float fromAxis = (d - dir * Vector3.Dot(d, dir)).magnitude / by;
                    if (nl > 0)
                    {
                        int j = Plugin.DoubleSided && i >= n / 2 ? i - n / 2 : i;
                        if (j < nl && lockNames[j]) continue;
                    }
                    // wide is 1 within 0.09 units of the axis and falls to 0 at 0.16.
                    float wide = 1f - Smooth((fromAxis - 0.09f) / 0.07f);
                    if (wide <= 0f) continue;
                    var w = bw[i];
                    float spk = spine >= 0 ? Share(w, spine) : 0f;
                    float sk = Share(w, sh), ak = Share(w, ar);
                    float rest = spk + sk + ak;
                    if (rest < 0.3f) continue; // nothing there to pull from
                    if (sk + ak < 0.35f) continue; // not on this shoulder and arm
                    // The arm's share grows along the upper arm, fading out away from it.
                    float wristExtra = Smooth((s + 0.06f) / 0.16f);
                    float a0 = ak / rest;
                    // The arm's fraction a0 of the spine, shoulder and arm total is raised toward
                    // wristExtra and never lowered, scaled by wide. With rest 1.0, ak 0.2, wide 1
                    // and s = 0.02, wristExtra is Smooth(0.5) = 0.5, so a1 is 0.5 and delta 0.3.
                    float a1 = Mathf.Lerp(a0, Mathf.Max(a0, wristExtra), wide);
                    if (a1 - a0 < 0.01f) continue;
                    float delta = (a1 - a0) * rest;
                    // The extra arm weight comes from the shoulder first, then from the spine, so
                    // the total of the three bones stays the same; with sk 0.2 and delta 0.3 the
                    // shoulder gives 0.2 and the spine 0.1.
                    float add1 = Mathf.Min(sk, delta);
                    float addS = Mathf.Min(spk, delta - add1);
                    acc.Clear();
                    // Every bone except spine, shoulder and arm is carried over unchanged before
                    // the three are set again.
                    Other(acc, w.boneIndex0, w.weight0, spine, sh, ar);
                    Other(acc, w.boneIndex1, w.weight1, spine, sh, ar);
                    Other(acc, w.boneIndex2, w.weight2, spine, sh, ar);
                    Other(acc, w.boneIndex3, w.weight3, spine, sh, ar);
                    if (spine >= 0 && spk - addS > 0f) acc[spine] = spk - addS;
                    if (sk - add1 > 0f) acc[sh] = sk - add1;
                    acc[ar] = ak + addS + add1;
                    bw[i] = NeckFit.Top4(acc, w);
                    n1++;
                }
            }
            int converted = 0;
            // On the Vellfari chest the leather front and back between the armpits stay with
            // the chest.
            if (mesh.name.Contains("VellfariChest"))
                try { converted = KeepTorso(mesh, bones, v, bw, spine); if (converted > 0) Plugin.Log.LogInfo("Arm fit: " + mesh.name + ": " + converted + " vertices of the leather front and back between the armpits stay with the chest when the arms move."); }
                catch (Exception e) { Plugin.Log.LogWarning("Arm fit: " + mesh.name + ": torso pass: " + e.GetType().Name + ": " + e.Message); }
            int plated = 0;
            // The pauldron pass runs on every chest; it finds no pauldron where no group reaches
            // 300 vertices.
            try { plated = UnderPauldron(mesh, bones, v, bw); }
            catch (Exception e) { Plugin.Log.LogWarning("Arm fit: " + mesh.name + ": pauldron pass: " + e.GetType().Name + ": " + e.Message); }
            // The armpit field, on an explicit list of chests.
            int holed = 0;
            // Only these chests get the armpit field, and NorseBoneChest only while norse.pit is
            // above 0.
            if (mesh.name.Contains("FellwalkerChest") || mesh.name.Contains("ThokufariChest") || mesh.name.Contains("GlodvardChest") || mesh.name.Contains("VellfariChest") || mesh.name.Contains("HuldrChest") || (mesh.name.Contains("NorseBoneChest") && Dev.Get("norse.pit", 1f) > 0))
                try
                {
                    holed = PitField(mesh, bones, v, bw);
                    if (holed > 0) Plugin.Log.LogInfo("Arm fit: " + mesh.name + ": weights round the shoulder joints made a smooth field in space (" + holed + " vertices).");
                }
                catch (Exception e) { Plugin.Log.LogWarning("Arm fit: " + mesh.name + ": armpit field: " + e.GetType().Name + ": " + e.Message); }
            // On the Glodvard chest the open collar and chest front near the middle, from just
            // below the shoulder line up, give their arm and shoulder weights to the chest.
            int held2 = 0;
            if (mesh.name.Contains("GlodvardChest") && spine >= 0)
                try
                {
                    var bindC = mesh.bindposes;
                    int hipsI = Find(bones, "Hips"), neckI = Find(bones, "Neck");
                    int lArm = Find(bones, "LeftArm"), rArm = Find(bones, "RightArm");
                    if (hipsI >= 0 && neckI >= 0 && lArm >= 0 && rArm >= 0)
                    {
                        Vector3 P(int i) => bindC[i].inverse.MultiplyPoint3x4(Vector3.zero);
                        var hips = P(hipsI);
                        var l = P(lArm); var r = P(rArm);
                        var up = P(neckI) - hips; float ub = up.magnitude / 0.698f; up.Normalize();
                        var lat = l - r; lat -= up * Vector3.Dot(lat, up); lat.Normalize();
                        var mid = (l + r) * 0.5f;
                        float shoulder = Vector3.Dot(l - hips, up) / ub;
                        bool[] armB = new bool[bones.Length];
                        for (int i = 0; i < bones.Length; i++)
                        {
                            string nm = bones[i] != null ? bones[i].name : "";
                            armB[i] = (nm.Contains("Arm") || nm.Contains("Shoulder")) && !nm.Contains("Hand");
                        }
                        var acc2 = new Dictionary<int, float>();
                        for (int i = 0; i < v.Length; i++)
                        {
                            float across = Mathf.Abs(Vector3.Dot(v[i] - mid, lat)) / ub;
                            float height = Vector3.Dot(v[i] - hips, up) / ub;
                            // arms is 1 within 0.09 units of the centre plane and 0 from 0.15. In
                            // height it ramps from 0 at 0.12 below the shoulder joint to full at
                            // 0.08 below.
                            float arms = Smooth((0.15f - across) / 0.06f)
                                * Mathf.Clamp01((height - (shoulder - 0.12f)) / 0.04f);
                            if (arms <= 0.001f) continue;
                            var w = bw[i];
                            acc2.Clear();
                            float moved = 0f;
                            int[] bs = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                            float[] ws = { w.weight0, w.weight1, w.weight2, w.weight3 };
                            for (int j = 0; j < 4; j++)
                            {
                                if (ws[j] <= 0f || bs[j] < 0 || bs[j] >= armB.Length) continue;
                                float cur = ws[j];
                                // The fraction arms of each arm or shoulder slot moves to the
                                // spine, and the rest of the slot stays.
                                if (armB[bs[j]]) { moved += cur * arms; cur *= 1f - arms; }
                                if (cur > 0f) { acc2.TryGetValue(bs[j], out float a); acc2[bs[j]] = a + cur; }
                            }
                            if (moved <= 1e-5f) continue;
                            acc2.TryGetValue(spine, out float back);
                            acc2[spine] = back + moved;
                            bw[i] = NeckFit.Top4(acc2, w);
                            held2++;
                        }
                        Plugin.Log.LogInfo("Arm fit: " + mesh.name + ": " + held2 + " vertices of the open collar and chest front stay with the chest when the arms move.");
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Arm fit: " + mesh.name + ": collar hold: " + e.GetType().Name + ": " + e.Message); }
            // The armpit field moves weights near the shoulders; what was held between the
            // armpits is still the chest's, so the chest's own pass goes over last.
            if (holed > 0 && mesh.name.Contains("VellfariChest"))
                try { KeepTorso(mesh, bones, v, bw, spine); }
                catch (Exception e) { Plugin.Log.LogWarning("Arm fit: " + mesh.name + ": torso pass 2: " + e.GetType().Name + ": " + e.Message); }
            // The leather vest (its UV mask) is held with the chest, drawn in at the shoulders,
            // and the sleeve vertices beside it ease from its weights to the arm's.
            int vested = 0;
            if (mesh.name.Contains("VellfariChest") && spine >= 0)
                try
                {
                    var v0 = VestAmount(mesh, bones, v);
                    if (v0 != null)
                    {
                        // VestHold runs before VestSlim and SleeveEase, so the ease below blends
                        // toward vest weights that are already held to the chest.
                        vested = VestHold(bones, bw, spine, v0);
                        try
                        {
                            // VestSlim moves v, and positions are written to the mesh only when
                            // some were drawn in; its own handler keeps a failure there from
                            // stopping the sleeve ease.
                            int slimmed = VestSlim(mesh, bones, v, v0);
                            if (slimmed > 0)
                            {
                                mesh.vertices = v;
                                Plugin.Log.LogInfo("Arm fit: " + mesh.name + ": " + slimmed + " vest vertices at the shoulders drawn in.");
                            }
                        }
                        catch (Exception e) { Plugin.Log.LogWarning("Arm fit: vest slim: " + e.Message); }
                        // The ease count is logged but not added to the tally that decides the
                        // final write, so it only takes effect when another pass has also changed
                        // something.
                        int ease = SleeveEase(mesh, bones, bw, v, v0);
                        Plugin.Log.LogInfo("Arm fit: " + mesh.name + ": " + ease + " sleeve vertices ease from the vest to the arm over 9 cm.");
                    }
                }
                catch (Exception e) { Plugin.Log.LogWarning("Arm fit: " + mesh.name + ": vest hold: " + e.GetType().Name + ": " + e.Message); }
            if (vested > 0) Plugin.Log.LogInfo("Arm fit: " + mesh.name + ": " + vested + " vertices of the leather vest round the armholes stay with the chest whatever the arms do.");
            // The elbows of the Huldr and Norse bone chests get their upper-arm/forearm switch
            // smoothed.
            int bent = 0;
            if (mesh.name.Contains("HuldrChest") || mesh.name.Contains("NorseBoneChest"))
            {
                if (Dev.Get("elbow.smooth", 1f) > 0)
                {
                    try
                    {
                        // The same lock table keeps vertices locked by the chest's own fit out of
                        // the elbow blend.
                        bent = ElbowSmooth(mesh, bones, v, bw, lockNames);
                        if (bent > 0) Plugin.Log.LogInfo("Arm fit: " + mesh.name + ": " + bent + " sleeve vertices round the elbows smoothed upper arm to forearm.");
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Arm fit: " + mesh.name + ": elbow smoothing: " + e.GetType().Name + ": " + e.Message); }
                }
            }
            if (n1 == 0 && converted == 0 && plated == 0 && holed == 0 && held2 == 0 && vested == 0 && bent == 0) return; // nothing found, so the weights are unchanged
            // A single assignment writes every pass's changes to the mesh at once.
            mesh.boneWeights = bw;
            Plugin.Log.LogInfo("Arm fit: " + mesh.name + ": " + n1 + " sleeve vertices now follow the upper arm like the body does; " + plated + " coat vertices under the pauldrons ride with the plate.");
        }
    }
}
