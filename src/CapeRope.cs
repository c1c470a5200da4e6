/*
 * Ties the Fellwalker cloak on with a rope while it is worn over the Fellwalker coat, the coat of
 * rope and pitons. Sync runs on every update of every character and, like NeckDrop, only switches
 * a helper on and off: a skinned cord under the cloak's renderer, made once per cloak and coat
 * mesh. The cord runs from the front corner of the cloak's top edge on one side to the other,
 * sagging a little and laid over the front of the coat, and takes the cloak's bones, bind poses and
 * material. Its ends ride the bones of the cloak corners it starts from and its middle the upper
 * chest. Without the coat the cord is hidden; without the cloak there is nothing to tie, and the
 * cord goes with the cloak's renderer when the cloak comes off.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ArmorSet
{
    internal static class CapeRope
    {
        private const string Name = "ArmorSetCapeRope";
        /// <summary>
        /// The mesh names of the two pieces (their TexBase in Plugin.cs).
        /// </summary>
        private const string Cloak = "FellwalkerCape";
        private const string Coat = "FellwalkerChest";
        /// <summary>
        /// Points along the cord and corners round it.
        /// </summary>
        private const int Segs = 12;
        private const int Sides = 6;

        private static AccessTools.FieldRef<VisEquipment, int> _shoulderHash;
        private static bool _broken;
        /// <summary>
        /// Per character, the cord made for it, and the cloak renderer last tried, so a cloak that
        /// gives no cord is not searched again on every update.
        /// </summary>
        private static readonly Dictionary<VisEquipment, GameObject> Ropes = new Dictionary<VisEquipment, GameObject>();
        private static readonly Dictionary<VisEquipment, SkinnedMeshRenderer> Tried = new Dictionary<VisEquipment, SkinnedMeshRenderer>();
        /// <summary>
        /// The cord mesh per cloak and coat mesh, or null when none could be made.
        /// </summary>
        private static readonly Dictionary<KeyValuePair<Mesh, Mesh>, Mesh> Built = new Dictionary<KeyValuePair<Mesh, Mesh>, Mesh>();

        internal static void Sync(VisEquipment vis, bool coatWorn, int capeHash)
        {
            if (vis == null || _broken) return;
            if (_shoulderHash == null)
            {
                try { _shoulderHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash"); }
                catch (Exception e)
                {
                    _broken = true;
                    Plugin.Log.LogWarning("Cape rope: the shoulder item is not readable (" + e.Message + "); no rope.");
                    return;
                }
            }
            bool on = coatWorn && _shoulderHash(vis) == capeHash && Dev.Get("fw.caperope", 1f) > 0f;
            // A cord already made only follows the switch.
            if (Ropes.TryGetValue(vis, out GameObject rope) && rope != null)
            {
                if (rope.activeSelf != on) rope.SetActive(on);
                return;
            }
            if (!on) return;
            // A cloak that gave no cord is not searched for again while it is worn.
            if (Tried.TryGetValue(vis, out SkinnedMeshRenderer was) && was != null) return;
            SkinnedMeshRenderer cloak = null, coat = null;
            foreach (SkinnedMeshRenderer r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (r == null || r.sharedMesh == null || r.sharedMesh.name.StartsWith("ArmorSet") || r.gameObject.name.StartsWith("ArmorSet")) continue;
                if (cloak == null && r.sharedMesh.name.Contains(Cloak)) cloak = r;
                else if (coat == null && r.sharedMesh.name.Contains(Coat)) coat = r;
            }
            // Both pieces must be attached; a later update tries again, but the same cloak only
            // once.
            if (cloak == null || coat == null) return;
            if (!Tried.ContainsKey(vis))
            {
                // Characters that are gone are dropped whenever a new one comes in.
                List<VisEquipment> gone = new List<VisEquipment>();
                foreach (VisEquipment k in Tried.Keys)
                {
                    if (k == null) gone.Add(k);
                }
                foreach (VisEquipment k in gone)
                {
                    Tried.Remove(k);
                    Ropes.Remove(k);
                }
            }
            Tried[vis] = cloak;
            var key = new KeyValuePair<Mesh, Mesh>(cloak.sharedMesh, coat.sharedMesh);
            if (!Built.TryGetValue(key, out Mesh mesh))
            {
                try { mesh = Build(cloak.sharedMesh, cloak.bones, coat.sharedMesh, coat.bones); }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Cape rope: " + e.GetType().Name + ": " + e.Message);
                    mesh = null;
                }
                Built[key] = mesh;
            }
            if (mesh == null) return;
            var go = new GameObject(Name) { layer = cloak.gameObject.layer };
            // Under the cloak's renderer, so the cord goes when the cloak does.
            go.transform.SetParent(cloak.transform, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = cloak.bones;
            smr.rootBone = cloak.rootBone;
            smr.sharedMaterial = cloak.sharedMaterial;
            smr.updateWhenOffscreen = true;
            Ropes[vis] = go;
        }

        // The cord in the cloak's mesh space, skinned to the cloak's bones.
        private static Mesh Build(Mesh cloak, Transform[] cBones, Mesh coat, Transform[] kBones)
        {
            if (!cloak.isReadable) return null;
            Matrix4x4[] bind = cloak.bindposes;
            int hips = ArmFit.Find(cBones, "Hips"), neck = ArmFit.Find(cBones, "Neck"), chest = ArmFit.Find(cBones, "Spine2");
            int armL = ArmFit.Find(cBones, "LeftArm"), armR = ArmFit.Find(cBones, "RightArm");
            int foot = ArmFit.Find(cBones, "LeftFoot"), toes = ArmFit.Find(cBones, "LeftToeBase");
            foreach (int b in new[] { hips, neck, chest, armL, armR, foot, toes })
            {
                if (b < 0 || b >= bind.Length) return null;
            }
            Vector3[] v = cloak.vertices;
            BoneWeight[] bw = cloak.boneWeights;
            Vector2[] uv = cloak.uv;
            if (bw.Length != v.Length || v.Length == 0) return null;
            // The body frame in the cloak's bind space: hu is the hips-to-neck length over 0.698,
            // up runs hips to neck, side right arm to left arm and forward foot to toes, the last
            // two without their up part.
            Func<int, Vector3> p = b => bind[b].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 neckP = p(neck);
            float hu = (neckP - p(hips)).magnitude / 0.698f;
            if (hu <= 0f) return null;
            Vector3 U = (neckP - p(hips)).normalized;
            Vector3 S = p(armL) - p(armR);
            S -= U * Vector3.Dot(S, U);
            S.Normalize();
            Vector3 F = p(toes) - p(foot);
            F -= U * Vector3.Dot(F, U);
            F.Normalize();

            // The corners: on each side, the foremost vertex of the cloak's top edge, between a
            // quarter unit below the neck and a twentieth above it.
            int cL = -1, cR = -1;
            float bestL = float.MinValue, bestR = float.MinValue;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 rel = v[i] - neckP;
                float h = Vector3.Dot(rel, U) / hu;
                if (h < -0.25f || h > 0.05f) continue;
                float l = Vector3.Dot(rel, S) / hu;
                float a = Vector3.Dot(rel, F);
                if (l > 0.05f && a > bestL) { bestL = a; cL = i; }
                if (l < -0.05f && a > bestR) { bestR = a; cR = i; }
            }
            if (cL < 0 || cR < 0) return null;

            // The coat's vertices in the cloak's space, through a bone both bind: from the coat's
            // mesh space into Spine2's space and out into the cloak's.
            Vector3[] kv = null;
            if (coat != null && coat.isReadable)
            {
                int kChest = ArmFit.Find(kBones, "Spine2");
                Matrix4x4[] kBind = coat.bindposes;
                if (kChest >= 0 && kChest < kBind.Length)
                {
                    Matrix4x4 toCloak = bind[chest].inverse * kBind[kChest];
                    kv = coat.vertices;
                    for (int i = 0; i < kv.Length; i++) kv[i] = toCloak.MultiplyPoint3x4(kv[i]);
                }
            }

            float radius = Dev.Get("fw.roperad", 0.008f) * hu;
            float sag = Dev.Get("fw.ropesag", 0.04f) * hu;
            float win = 0.03f * hu;
            var path = new Vector3[Segs + 1];
            for (int k = 0; k <= Segs; k++)
            {
                float t = (float)k / Segs;
                // A straight line between the corners, hanging by sag at its middle.
                Vector3 at = Vector3.Lerp(v[cL], v[cR], t) - U * (sag * 4f * t * (1f - t));
                if (kv != null)
                {
                    // Laid over the coat: brought forward of every coat vertex round it, by its
                    // radius and a little more.
                    float l0 = Vector3.Dot(at, S), h0 = Vector3.Dot(at, U);
                    float need = float.MinValue;
                    foreach (Vector3 q in kv)
                    {
                        if (Mathf.Abs(Vector3.Dot(q, S) - l0) > win || Mathf.Abs(Vector3.Dot(q, U) - h0) > win) continue;
                        need = Mathf.Max(need, Vector3.Dot(q, F));
                    }
                    float now = Vector3.Dot(at, F);
                    if (need != float.MinValue && now < need + radius * 1.5f) at += F * (need + radius * 1.5f - now);
                }
                path[k] = at;
            }

            // The ends ride the bones of their corners, the middle the upper chest.
            void Add(BoneWeight w, float f, Dictionary<int, float> acc)
            {
                int[] idx = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                float[] ws = { w.weight0, w.weight1, w.weight2, w.weight3 };
                for (int j = 0; j < 4; j++)
                {
                    if (ws[j] <= 0f) continue;
                    acc.TryGetValue(idx[j], out float cur);
                    acc[idx[j]] = cur + ws[j] * f;
                }
            }
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var weights = new List<BoneWeight>();
            var tris = new List<int>();
            for (int k = 0; k <= Segs; k++)
            {
                float t = (float)k / Segs;
                Vector3 along = path[Mathf.Min(k + 1, Segs)] - path[Mathf.Max(k - 1, 0)];
                along = along.sqrMagnitude > 1e-12f ? along.normalized : S;
                Vector3 e1 = Vector3.Cross(along, F);
                e1 = e1.sqrMagnitude > 1e-12f ? e1.normalized : U;
                Vector3 e2 = Vector3.Cross(along, e1);
                float mid = Mathf.Sin(Mathf.PI * t);
                var acc = new Dictionary<int, float>();
                Add(bw[cL], (1f - t) * (1f - mid), acc);
                Add(bw[cR], t * (1f - mid), acc);
                acc.TryGetValue(chest, out float c0);
                acc[chest] = c0 + mid;
                BoneWeight w = NeckFit.Top4(acc, bw[k * 2 < Segs ? cL : cR]);
                for (int j = 0; j < Sides; j++)
                {
                    float ang = 2f * Mathf.PI * j / Sides;
                    Vector3 n = e1 * Mathf.Cos(ang) + e2 * Mathf.Sin(ang);
                    verts.Add(path[k] + n * radius);
                    norms.Add(n);
                    weights.Add(w);
                }
                if (k == Segs) continue;
                int r0 = k * Sides, r1 = (k + 1) * Sides;
                for (int j = 0; j < Sides; j++)
                {
                    int j1 = (j + 1) % Sides;
                    // Wound so the faces look outwards.
                    tris.Add(r0 + j); tris.Add(r1 + j1); tris.Add(r1 + j);
                    tris.Add(r0 + j); tris.Add(r0 + j1); tris.Add(r1 + j1);
                }
            }
            var mesh = new Mesh { name = Name };
            mesh.SetVertices(verts);
            mesh.SetNormals(norms);
            // The whole cord takes the colour of the cloak at its left corner.
            if (uv != null && uv.Length == v.Length)
            {
                var flat = new Vector2[verts.Count];
                for (int i = 0; i < flat.Length; i++) flat[i] = uv[cL];
                mesh.uv = flat;
            }
            mesh.boneWeights = weights.ToArray();
            mesh.bindposes = bind;
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateBounds();
            Plugin.Log.LogInfo("Cape rope: " + cloak.name + " tied on over " + (coat != null ? coat.name : "the coat") + " with a cord of " + (Vector3.Distance(v[cL], v[cR]) * 100f).ToString("0") + " cm.");
            return mesh;
        }
    }
}
