/*
 * Hangs chosen panels of chest pieces from bones of their own, with the same steps as CoatPush in
 * HipBlend.cs. Prepare finds each panel by the texture coordinates of its triangles (UvParts),
 * measures its pivot, tip, hinge and outward side in the Hips bind space, gives every panel vertex
 * wholly to a new bone whose bind pose copies the Hips one, and records the panels by name. Attach
 * reads that record, creates or reuses one bone per panel under Hips, named ArmorSetHang_<panel>,
 * puts a HangSim with the panel's Info on it and appends the bones to the renderer's list, ahead of
 * HipBlend's and CoatPush's. At rest a hang bone sits on Hips, so the panel rides the pelvis until
 * HangSim turns it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // Rigid pieces that hang from the belt: the Fellwalker coat's front flaps swing on a hinge
    // along their top edge and open round the thighs, and the Thokufari sap lamp hangs under
    // gravity, kept off the skirt cloth's leg capsules.
    internal static class Hanger
    {
        // The settings HangSim reads for one panel. Points and directions are in the Anchor's
        // (Hips') local space; lengths named R are fractions of the thigh's length.
        internal class Info
        {
            /// <summary>The UvParts mask the panel came from; it names the bone.</summary>
            public string Panel;
            /// <summary>The source mesh name, the group for Dev settings such as "spikekeep".</summary>
            public string Mesh;
            /// <summary>True for a panel on the left of the body, which then uses the left leg.</summary>
            public bool Left;
            public Vector3 PivotL, TipL;
            /// <summary>A second point on the hinge line through PivotL, used when Hinge is set.</summary>
            public Vector3 Pivot2L;
            /// <summary>Outward from the body at the panel, horizontal at rest.</summary>
            public Vector3 OutL;
            /// <summary>The panel side's thigh, hip joint to knee, at rest.</summary>
            public Vector3 ThighDirL;
            public bool Hinge, Flap, OnCloth, Thigh, Lay, KeepTop;
            /// <summary>Share of the hang pulled straight down (0 to 1).</summary>
            public float Gravity;
            public float OutTilt;
            /// <summary>World metres kept clear of the cloth capsules.</summary>
            public float Radius;
            /// <summary>World metres the pivot may be pushed off its place.</summary>
            public float MaxShift;
            public float ThighR, TipR, MidR;
            public float ClothTilt;
            /// <summary>Degrees, both ways about the hinge.</summary>
            public float HingeMax;
            /// <summary>Degrees, kept within 10 to 150 by HangSim.</summary>
            public float MaxTurn;
            /// <summary>Panel lengths above the pivot that are probed against the capsules.</summary>
            public float Up;
        }

        /// <summary>
        /// Piece name, UvParts triangle mask and the Dev switch (default on) for each panel. The
        /// flaps hang only while fw.flaphinge is on, the setting that keeps the Fellwalker coat
        /// off the skirt chains.
        /// </summary>
        private static readonly string[][] Panels =
        {
            new[] { "FellwalkerChest", "fwflapL", "fw.flaphinge" },
            new[] { "FellwalkerChest", "fwflapR", "fw.flaphinge" },
            new[] { "ThokufariChest", "thokvial", "thok.vialhang" },
        };

        /// <summary>
        /// The panels prepared for each name passed to Prepare, in bone order. A name absent here
        /// gets no hang bones.
        /// </summary>
        private static readonly Dictionary<string, List<Info>> Prepared = new Dictionary<string, List<Info>>();

        private const string BoneName = "ArmorSetHang_";

        private static List<Info> Of(string name)
        {
            if (name == null) return null;
            foreach (KeyValuePair<string, List<Info>> p in Prepared)
            {
                if (name == p.Key || name.Contains(p.Key)) return p.Value;
            }
            return null;
        }

        public static void Prepare(Mesh mesh, string name, Transform[] bodyBones)
        {
            if (mesh == null || name == null) return;
            // The remap calls this outside any try, so a failure is logged here and the mesh is
            // left as it was: nothing is written until every panel is measured.
            try
            {
                List<string> labels = new List<string>();
                List<bool[][]> masks = new List<bool[][]>();
                foreach (string[] p in Panels)
                {
                    if (!name.Contains(p[0]) || Dev.Get(p[2], 1f) <= 0f) continue;
                    bool[][] tri = UvParts.TriMask(mesh, p[1], out int found);
                    // A few stray hits are no panel.
                    if (tri == null || found < 4) continue;
                    labels.Add(p[1]);
                    masks.Add(tri);
                }
                if (labels.Count > 0) Hang(mesh, name, bodyBones, labels, masks);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Hang: " + name + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// Measures and rigs the given panels (one triangle mask per label, per sub-mesh) and
        /// records them under name. Panels with fewer than three vertices are left out.
        /// </summary>
        private static void Hang(Mesh mesh, string name, Transform[] bones, List<string> labels, List<bool[][]> masks)
        {
            Matrix4x4[] bind = mesh.bindposes;
            int hips = ArmFit.Find(bones, "Hips");
            int neck = ArmFit.Find(bones, "Neck");
            int[] up = { ArmFit.Find(bones, "LeftUpLeg"), ArmFit.Find(bones, "RightUpLeg") };
            int[] knee = { ArmFit.Find(bones, "LeftLeg"), ArmFit.Find(bones, "RightLeg") };
            foreach (int b in new[] { hips, neck, up[0], up[1], knee[0], knee[1] })
            {
                if (b < 0 || b >= bind.Length) return;
            }
            Vector3[] v = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            if (bw.Length != v.Length) return;
            Func<int, Vector3> at = b => bind[b].inverse.MultiplyPoint3x4(Vector3.zero);
            // Body frame in mesh space: U from Hips to Neck, mid between the hip joints, side
            // toward the left hip with its U part removed.
            Vector3 U = (at(neck) - at(hips)).normalized;
            Vector3 mid = (at(up[0]) + at(up[1])) * 0.5f;
            Vector3 side = at(up[0]) - at(up[1]);
            side = (side - U * Vector3.Dot(side, U)).normalized;
            Matrix4x4 hb = bind[hips];
            List<Info> infos = new List<Info>();
            List<List<int>> members = new List<List<int>>();
            for (int p = 0; p < labels.Count; p++)
            {
                bool[] on = new bool[v.Length];
                List<int> verts = new List<int>();
                for (int s = 0; s < masks[p].Length && s < mesh.subMeshCount; s++)
                {
                    int[] t = mesh.GetTriangles(s);
                    for (int k = 0; k + 2 < t.Length && k / 3 < masks[p][s].Length; k += 3)
                    {
                        if (!masks[p][s][k / 3]) continue;
                        for (int c = 0; c < 3; c++)
                        {
                            if (!on[t[k + c]]) { on[t[k + c]] = true; verts.Add(t[k + c]); }
                        }
                    }
                }
                if (verts.Count < 3) continue;
                float top = float.MinValue, bottom = float.MaxValue;
                Vector3 centre = Vector3.zero;
                foreach (int i in verts)
                {
                    float h = Vector3.Dot(v[i] - mid, U);
                    top = Mathf.Max(top, h);
                    bottom = Mathf.Min(bottom, h);
                    centre += v[i];
                }
                centre /= verts.Count;
                float span = top - bottom;
                if (span < 1e-6f) continue;
                // The pivot is the middle of the top tenth of the panel, the tip the middle of
                // the bottom tenth.
                Vector3 pivot = Vector3.zero, tip = Vector3.zero;
                int nTop = 0, nBottom = 0;
                foreach (int i in verts)
                {
                    float h = Vector3.Dot(v[i] - mid, U);
                    if (h >= top - 0.1f * span) { pivot += v[i]; nTop++; }
                    if (h <= bottom + 0.1f * span) { tip += v[i]; nBottom++; }
                }
                pivot /= nTop;
                tip /= nBottom;
                // Outward is the panel centre's level offset from the body's axis; the hinge runs
                // level along the belt, across that.
                Vector3 outward = centre - mid;
                outward -= U * Vector3.Dot(outward, U);
                if (outward.sqrMagnitude < 1e-12f) outward = Vector3.Cross(side, U);
                outward.Normalize();
                Vector3 along = Vector3.Cross(U, outward).normalized;
                bool left = Vector3.Dot(centre - mid, side) > 0f;
                int s0 = left ? 0 : 1;
                Info info = Make(labels[p]);
                info.Mesh = name;
                info.Left = left;
                info.PivotL = hb.MultiplyPoint3x4(pivot);
                info.TipL = hb.MultiplyPoint3x4(tip);
                info.Pivot2L = hb.MultiplyPoint3x4(pivot + along * span);
                info.OutL = hb.MultiplyVector(outward).normalized;
                info.ThighDirL = hb.MultiplyVector(at(knee[s0]) - at(up[s0])).normalized;
                infos.Add(info);
                members.Add(verts);
            }
            if (infos.Count == 0) return;
            // Each panel's bone is appended at the Hips' own bind pose and takes its vertices
            // wholly, the form PartRigid, SkirtSpring and StudAnchor recognise.
            Matrix4x4[] grown = new Matrix4x4[bind.Length + infos.Count];
            Array.Copy(bind, grown, bind.Length);
            int held = 0;
            for (int p = 0; p < infos.Count; p++)
            {
                grown[bind.Length + p] = bind[hips];
                foreach (int i in members[p])
                {
                    bw[i] = new BoneWeight { boneIndex0 = bind.Length + p, weight0 = 1f };
                    held++;
                }
            }
            Bounds bounds = mesh.bounds;
            mesh.bindposes = grown;
            mesh.boneWeights = bw;
            mesh.bounds = bounds;
            Prepared[name] = infos;
            Plugin.Log.LogInfo("Hang: " + name + ": " + infos.Count + " panels (" + string.Join(", ", labels) + "), " + held + " vertices on hang bones.");
        }

        // The behaviour of each kind of panel, with Dev settings grouped by the panel's mask name
        // (for example "fwflap.hingemax" or "thokvial.hanggrav").
        private static Info Make(string panel)
        {
            Info i = new Info { Panel = panel, Thigh = true, MaxTurn = Dev.Get(panel, "hangturn", 60f) };
            if (panel.StartsWith("fwflap"))
            {
                // A door on the belt: it turns only about its top edge, opens as far as the thigh
                // swings, and further until its tip and middle clear the thigh.
                i.Hinge = true;
                i.Flap = true;
                i.Gravity = Dev.Get(panel, "hanggrav", 0.5f);
                i.OutTilt = Dev.Get(panel, "hangtilt", 0.05f);
                i.HingeMax = Dev.Get(panel, "hingemax", 75f);
                i.ThighR = Dev.Get(panel, "thighr", 0.3f);
                i.TipR = Dev.Get(panel, "tipr", 0.34f);
                i.MidR = Dev.Get(panel, "midr", 0.32f);
                i.Radius = 0.01f;
            }
            else
            {
                // A weight on a cord: mostly pulled down, leaning a little out, and pushed off the
                // skirt cloth's capsules, or off the thigh when the skirt has none.
                i.OnCloth = true;
                i.Gravity = Dev.Get(panel, "hanggrav", 0.8f);
                i.OutTilt = Dev.Get(panel, "hangtilt", 0.2f);
                i.Radius = Dev.Get(panel, "hangr", 0.015f);
                i.MaxShift = Dev.Get(panel, "hangshift", 0.02f);
                i.ThighR = Dev.Get(panel, "thighr", 0.3f);
                i.TipR = i.ThighR;
                i.MidR = i.ThighR;
            }
            return i;
        }

        // Creates the hang bones under the Hips, gives each its HangSim and appends them to the
        // renderer's bone list, first of the helper bones.
        public static void Attach(SkinnedMeshRenderer smr, string name)
        {
            List<Info> panels = Of(name);
            if (smr == null || panels == null) return;
            Mesh m = smr.sharedMesh;
            if (m == null) return;
            Transform[] cur = smr.bones;
            int extra = panels.Count;
            // HipBlend.Attach and CoatPush.Attach run next and append theirs, so the grown mesh
            // holds all three counts on top of the body's bones.
            int after = HipBlend.Extra(name) + CoatPush.Extra(name);
            if (m.bindposes.Length != cur.Length + extra + after)
            {
                Plugin.Log.LogWarning("Hang: " + name + ": bone count does not match the mesh (" + m.bindposes.Length + " vs " + cur.Length + " + " + extra + " + " + after + "); padded.");
                if (m.bindposes.Length > cur.Length)
                {
                    Transform[] padded = new Transform[m.bindposes.Length];
                    Array.Copy(cur, padded, cur.Length);
                    int h0 = ArmFit.Find(cur, "Hips");
                    for (int k = cur.Length; k < padded.Length; k++) padded[k] = h0 >= 0 ? cur[h0] : cur[0];
                    smr.bones = padded;
                }
                return;
            }
            int hips = ArmFit.Find(cur, "Hips");
            int[] up = { ArmFit.Find(cur, "LeftUpLeg"), ArmFit.Find(cur, "RightUpLeg") };
            int[] knee = { ArmFit.Find(cur, "LeftLeg"), ArmFit.Find(cur, "RightLeg") };
            Transform[] grown = new Transform[cur.Length + extra];
            Array.Copy(cur, grown, cur.Length);
            for (int k = 0; k < extra; k++)
            {
                // Without Hips the slot gets bone 0, so the list still grows to the bind-pose
                // count.
                if (hips < 0)
                {
                    grown[cur.Length + k] = cur[0];
                    continue;
                }
                Info info = panels[k];
                Transform hipsT = cur[hips];
                string bone = BoneName + info.Panel;
                // Found by a fixed name under Hips, so wearing the piece again reuses the bone.
                Transform t = hipsT.Find(bone);
                if (t == null)
                {
                    GameObject g = new GameObject(bone);
                    g.transform.SetParent(hipsT, false);
                    t = g.transform;
                }
                HangSim sim = t.GetComponent<HangSim>();
                if (sim == null) sim = t.gameObject.AddComponent<HangSim>();
                int s = info.Left ? 0 : 1;
                sim.Info = info;
                sim.Anchor = hipsT;
                sim.UpLeg = up[s] >= 0 ? cur[up[s]] : null;
                sim.Leg = knee[s] >= 0 ? cur[knee[s]] : null;
                sim.UpLeg2 = up[1 - s] >= 0 ? cur[up[1 - s]] : null;
                grown[cur.Length + k] = t;
            }
            smr.bones = grown;
        }
    }
}
