/*
 * Decodes packed, compressed per-vertex offset tables and uses them on worn armour meshes in three
 * ways. They become blend shapes (the main crouch shape, a left-thigh crease and a thigh-radius
 * shape) that a CrouchShapeDriver component on the renderer then drives. They also become
 * permanent vertex moves that tuck legs or lay coat parts off the thighs, and extra thigh weights
 * blended into a coat's skinning. Apply handles leg meshes and ApplyCoat handles coats, running
 * ApplyLeft and ApplyRadial first, while PartWeights, ThighRide and PartRest take a mesh directly.
 * Static sets keyed by mesh make each step run once per shared mesh, and Dev switches gate every
 * step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using UnityEngine;
using IndexFormat = UnityEngine.Rendering.IndexFormat;

namespace ArmorSet
{
    internal static class CrouchShape
    {
        /// <summary>
        /// Blend shape name used both by the leg sets in Apply and by the coat sets in ApplyCoat,
        /// so a mesh gets at most one shape of this name and MainDriver finds its driver by it.
        /// </summary>
        internal const string ShapeName = "ArmorSetCrouchFix";
        internal const string LeftShapeName = "ArmorSetCreaseL";
        internal const string RadialShapeName = "ArmorSetThighRad";
        /// <summary>
        /// Each of these sets marks a mesh as handled by one step, and the mark is added before the
        /// work runs. A step that throws or is skipped for a vertex count mismatch is therefore not
        /// tried again for that mesh.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();
        private static readonly HashSet<Mesh> RestDone = new HashSet<Mesh>();
        private static readonly HashSet<Mesh> CoatDone = new HashSet<Mesh>();
        private static readonly HashSet<Mesh> PartRestDone = new HashSet<Mesh>();
        private static readonly HashSet<Mesh> WeightsDone = new HashSet<Mesh>();
        /// <summary>
        /// Weights the coat had before ThighRide first touched it, so each new setting is applied
        /// to these and never to an earlier ride.
        /// </summary>
        private static readonly Dictionary<Mesh, BoneWeight[]> RideOrig = new Dictionary<Mesh, BoneWeight[]>();
        /// <summary>
        /// Settings string last applied by ThighRide per mesh; an equal string means there is
        /// nothing to redo.
        /// </summary>
        private static readonly Dictionary<Mesh, string> RideSet = new Dictionary<Mesh, string>();
        private static readonly HashSet<Mesh> LeftDone = new HashSet<Mesh>();
        private static readonly HashSet<Mesh> RadialDone = new HashSet<Mesh>();

        // decodes packed per-vertex offsets; null when the data was made for another vertex count
        private static Vector3[] Read(string data, int vertexCount, out int count)
        {
            // Layout after inflating: vertex count n, record count, then per record an index step
            // followed by x, y, z floats.
            byte[] raw;
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(data)))
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
            using (MemoryStream outMs = new MemoryStream()) { ds.CopyTo(outMs); raw = outMs.ToArray(); }
            BinaryReader br = new BinaryReader(new MemoryStream(raw));
            // The first field is the vertex count the table was made for; it is compared against
            // the live mesh below.
            int n = br.ReadInt32();
            count = br.ReadInt32();
            if (n != vertexCount) return null;
            Vector3[] d = new Vector3[n];
            int idx = 0;
            for (int k = 0; k < count; k++)
            {
                // Indices are stored as differences from the previous record, so steps of 3, 1, 4
                // address vertices 3, 4 and 8.
                idx += br.ReadInt32();
                Vector3 v = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                // Records that fall outside the mesh are dropped, and vertices with no record keep
                // a zero offset.
                if (idx >= 0 && idx < n) d[idx] = v;
            }
            return d;
        }

        // lays the leg tuck onto the mesh outright
        private static void Rest(Mesh mesh, string key, string data)
        {
            // The returned array has exactly vertexCount entries, so the loop below can index it
            // by vertex.
            Vector3[] d = Read(data, mesh.vertexCount, out int count);
            if (d == null) { Plugin.Log.LogWarning($"Leg tuck {key}: vertex count {mesh.vertexCount} does not match - skipped"); return; }
            Vector3[] v = mesh.vertices;
            // This moves the shared mesh itself, with no blend shape, so the tuck shows at every
            // pose and cannot be undone without reloading the mesh.
            for (int i = 0; i < v.Length; i++) v[i] += d[i];
            mesh.vertices = v;
            mesh.RecalculateBounds();
            Plugin.Log.LogInfo($"Leg tuck {key}: {count} vertices drawn in under the coat.");
        }

        // brings a worn crouch set onto the crouch, and tucks the legs in
        public static void Apply(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null) return;
            // Master switch, on by default; when it is off neither the leg tuck nor any crouch
            // shape is added.
            if (Dev.Get("crouchshape", 1f) <= 0f) return;
            Mesh mesh = smr.sharedMesh;
            // the leg tuck is separate from the crouch reshaping: it runs even when none of the sets below apply
            foreach (KeyValuePair<string, string> lg in CrouchShapeData.Rest)
                if (mesh.name.Contains(lg.Key) && !RestDone.Contains(mesh) && Dev.Get("legtuck", 0f) > 0f)
                { RestDone.Add(mesh); try { Rest(mesh, lg.Key, lg.Value); } catch (Exception e) { Plugin.Log.LogWarning($"Leg tuck {lg.Key}: {e.Message}"); } }
            string key = null, data = null;
            // The first key that matches the mesh name wins. A set whose own switch is off (all
            // four default off) is passed over, and a later key may still match.
            foreach (KeyValuePair<string, string> kv in CrouchShapeData.Sets)
                if (mesh.name.Contains(kv.Key)
                    && !(kv.Key == "FellwalkerLegs" && Dev.Get("fw.crouchset", 0f) <= 0f)
                    && !(kv.Key == "HuldrLegs" && Dev.Get("huldr.crouchset", 0f) <= 0f)
                    && !(kv.Key == "VellfariLegs" && Dev.Get("vell.crouchset", 0f) <= 0f)
                    && !(kv.Key == "GlodvardLegs" && Dev.Get("glod.crouchset", 0f) <= 0f))
                { key = kv.Key; data = kv.Value; break; }
            if (key == null) return;
            // The GetBlendShapeIndex check also covers a mesh that already carries the shape, such
            // as one a coat step shaped under the same name.
            if (!Done.Contains(mesh) && mesh.GetBlendShapeIndex(ShapeName) < 0)
            {
                Done.Add(mesh);
                try { Build(mesh, key, data); } catch (Exception e) { Plugin.Log.LogWarning($"Crouch shape {key}: {e.Message}"); return; }
            }
            // Build may have returned without adding a frame because of a count mismatch, so the
            // shape is looked up again before a driver is attached.
            if (mesh.GetBlendShapeIndex(ShapeName) < 0) return;
            CrouchShapeDriver drv = MainDriver(smr);
            if (drv == null) drv = smr.gameObject.AddComponent<CrouchShapeDriver>();
            drv.Smr = smr;
            // Only the HuldrLegs set is driven on the left side alone; every other leg set drives
            // both sides.
            drv.LeftOnly = key == "HuldrLegs";
            // Reset runs after Smr and LeftOnly are set, whether the driver is new or reused.
            drv.Reset();
        }

        // offline-fitted thigh weights for a coat part
        public static void PartWeights(Mesh mesh, Transform[] bones)
        {
            if (mesh == null || bones == null || WeightsDone.Contains(mesh)) return;
            // Off by default except for meshes whose name contains Thokufari, where it defaults
            // on.
            if (Dev.Get("coatweights", mesh.name.Contains("Thokufari") ? 1f : 0f) <= 0f) return;
            foreach (KeyValuePair<string, string> kv in CrouchCoatData.Weights)
                if (mesh.name.Contains(kv.Key))
                {
                    // The mark goes in before decoding, so a mesh with a mismatched table or
                    // missing thigh bones is not revisited.
                    WeightsDone.Add(mesh);
                    Vector3[] d = Read(kv.Value, mesh.vertexCount, out int _);
                    if (d == null) { Plugin.Log.LogWarning($"Coat weights: {mesh.name}: vertex count {mesh.vertexCount} does not match - skipped"); return; }
                    // Bone indices of the two thighs, found by name in the renderer's bone list;
                    // the table's x is extra left-thigh weight and y extra right-thigh weight.
                    int lu = -1, ru = -1;
                    for (int i = 0; i < bones.Length; i++)
                    {
                        if (bones[i] == null) continue;
                        if (bones[i].name == "LeftUpLeg") lu = i;
                        else if (bones[i].name == "RightUpLeg") ru = i;
                    }
                    // without both thigh bones there is nothing to weight onto
                    if (lu < 0 || ru < 0) return;
                    float gain = Dev.Get("coatweights.gain", 1f);
                    BoneWeight[] ws = mesh.boneWeights;
                    if (ws.Length != d.Length) return;
                    // Per-vertex total weight per bone index, so a bone listed in more than one of
                    // the four slots counts once with their sum.
                    Dictionary<int, float> acc = new Dictionary<int, float>();
                    void Put(int b, float w) { if (w <= 0f) return; acc.TryGetValue(b, out float c); acc[b] = c + w; }
                    int n = 0;
                    for (int v = 0; v < ws.Length; v++)
                    {
                        // gain scales the fitted weights; vertices where both scaled values are
                        // under 0.005 keep their weights.
                        float wl = d[v].x * gain, wr = d[v].y * gain;
                        if (wl < 0.005f && wr < 0.005f) continue;
                        BoneWeight w = ws[v];
                        acc.Clear(); Put(w.boneIndex0, w.weight0); Put(w.boneIndex1, w.weight1); Put(w.boneIndex2, w.weight2); Put(w.boneIndex3, w.weight3);
                        acc.TryGetValue(lu, out float l0); acc.TryGetValue(ru, out float r0);
                        // Each thigh gets its old share plus the fitted one, capped at 1. If the
                        // two together pass 1 they are scaled to sum 1, leaving nothing for other
                        // bones.
                        float lw = Mathf.Min(1f, l0 + wl), rw = Mathf.Min(1f, r0 + wr);
                        float th = lw + rw;
                        if (th > 1f) { lw /= th; rw /= th; th = 1f; }
                        float rest = 0f;
                        foreach (KeyValuePair<int, float> kvA in acc) if (kvA.Key != lu && kvA.Key != ru) rest += kvA.Value;
                        Dictionary<int, float> o = new Dictionary<int, float>();
                        // The other bones share what the thighs leave, in their old ratios.
                        // Example: spine 0.6 and left thigh 0.4, plus a fit of 0.3 left and 0.2
                        // right, gives left 0.7, right 0.2 and th 0.9. The spine then gets 0.6 ×
                        // 0.1 / 0.6 = 0.1, so the total stays 1.
                        if (rest > 1e-5f) foreach (KeyValuePair<int, float> kvA in acc) if (kvA.Key != lu && kvA.Key != ru) o[kvA.Key] = kvA.Value * (1f - th) / rest;
                        // With no other bones to take the remainder, the thigh weights are scaled
                        // up so they alone sum to 1.
                        if (rest <= 1e-5f && th < 1f) { float s = 1f / Mathf.Max(1e-5f, th); lw *= s; rw *= s; }
                        if (lw > 1e-5f) o[lu] = lw;
                        if (rw > 1e-5f) o[ru] = rw;
                        // The merged map, which may hold more than four bones, goes to
                        // NeckFit.Top4 along with the old weight.
                        ws[v] = NeckFit.Top4(o, w);
                        n++;
                    }
                    // The bounds from before the write are put back after it.
                    Bounds bn = mesh.bounds;
                    mesh.boneWeights = ws;
                    mesh.bounds = bn;
                    Plugin.Log.LogInfo($"Coat weights: {mesh.name}: {n} vertices follow the thighs more in the crouch (offline fit).");
                    // Only the first matching key is applied.
                    return;
                }
        }

        // Below the belt the coat's vertices are blended onto the thigh bones, fading in toward the hem. The
        // original weights are kept, so a changed setting is applied afresh to them.
        private static float Smooth(float x) { x = Mathf.Clamp01(x); return x * x * (3f - 2f * x); }
        /// <summary>
        /// Runs only on meshes named FellwalkerChest, with strength off by default. When strength
        /// is set back to 0 after a ride, the reweighting loop is skipped and the stored original
        /// weights are written back unchanged.
        /// </summary>
        public static void ThighRide(Mesh mesh, Transform[] bones)
        {
            if (mesh == null || bones == null || !mesh.name.Contains("FellwalkerChest")) return;
            float strength = Dev.Get("fw.ride", 0f), y0 = Dev.Get("fw.ridetop", 0.10f), y1 = Dev.Get("fw.ridefull", -0.10f);
            float back = Dev.Get("fw.rideback", 0.5f), wid = Dev.Get("fw.ridemid", 0.15f);
            // All five settings form one string, so changing any of them re-runs the blend from
            // the stored original weights.
            string key = strength + "/" + y0 + "/" + y1 + "/" + back + "/" + wid;
            if (RideSet.TryGetValue(mesh, out string old) && old == key) return;
            // With strength off and no ride ever applied, there is nothing to undo.
            if (strength <= 0.001f && !RideOrig.ContainsKey(mesh)) return;
            Matrix4x4[] bind = mesh.bindposes;
            if (bind == null || bind.Length == 0) return;
            int iLU = -1, iRU = -1, iLL = -1, iRL = -1, iLF = -1, iLT = -1;
            // One flag per bone index that could be in use, so lookups below stay in range for
            // indices under the bone and bind pose counts.
            bool[] isArm = new bool[Mathf.Max(bones.Length, bind.Length) + 1];
            for (int i = 0; i < bones.Length && i < bind.Length; i++)
            {
                if (bones[i] == null) continue;
                string nm = bones[i].name;
                if (nm == "LeftUpLeg") iLU = i; else if (nm == "RightUpLeg") iRU = i;
                else if (nm == "LeftLeg") iLL = i; else if (nm == "RightLeg") iRL = i;
                else if (nm == "LeftFoot") iLF = i; else if (nm == "LeftToeBase") iLT = i;
                if (nm.Contains("Arm") || nm.Contains("Hand") || nm.Contains("Shoulder")) isArm[i] = true;
            }
            // All four leg bones are needed to set up the frame; the foot and toe bones are
            // optional.
            if (iLU < 0 || iRU < 0 || iLL < 0 || iRL < 0) return;
            BoneWeight[] orig;
            if (!RideOrig.TryGetValue(mesh, out orig)) { orig = mesh.boneWeights; RideOrig[mesh] = orig; }
            RideSet[mesh] = key;
            // The inverse bind pose maps the bone's origin into mesh space, which gives each
            // bone's rest position in the mesh's own coordinates.
            Func<int, Vector3> Bp = j => bind[j].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 pLU = Bp(iLU), pRU = Bp(iRU);
            Vector3 pUp = (pLU + pRU) * 0.5f;
            Vector3 pLow = (Bp(iLL) + Bp(iRL)) * 0.5f;
            // legLen is the left thigh length from hip to knee and is the unit for every height
            // and offset below.
            float legLen = (Bp(iLL) - pLU).magnitude;
            if (legLen < 1e-6f) return;
            // up points from the knee midpoint to the hip midpoint. side points from the right hip
            // toward the left one, with its up part removed so it is square to up.
            Vector3 up = (pUp - pLow).normalized;
            Vector3 side = pLU - pRU; side -= up * Vector3.Dot(side, up); side.Normalize();
            Vector3 outward = Vector3.Cross(side, up);
            bool footOk = iLF >= 0 && iLT >= 0;
            // outward is flipped when needed so it points from the left foot toward its toe, which
            // makes it the body's forward direction.
            if (footOk && Vector3.Dot(outward, Bp(iLT) - Bp(iLF)) < 0f) outward = -outward;
            Vector3[] verts = mesh.vertices;
            // The blend always starts from the stored original weights, never from those on the
            // mesh now.
            BoneWeight[] ws = (BoneWeight[])orig.Clone();
            if (ws.Length != verts.Length) return;
            int n = 0;
            var acc = new Dictionary<int, float>();
            void Add(int bone, float wt) { if (wt <= 0f) return; acc.TryGetValue(bone, out float c); acc[bone] = c + wt; }
            if (strength > 0.001f)  for (int v = 0; v < verts.Length; v++)
            {
                Vector3 rel = verts[v] - pUp;
                // h is the vertex's height above the hip midpoint in thigh lengths, negative below
                // it; vertices at or above y0 keep their weights.
                float h = Vector3.Dot(rel, up) / legLen;
                if (h >= y0) continue;
                BoneWeight bw = orig[v];
                // Vertices that reference a bone index beyond the flag array are left unchanged.
                if (bw.boneIndex0 >= isArm.Length || bw.boneIndex1 >= isArm.Length || bw.boneIndex2 >= isArm.Length || bw.boneIndex3 >= isArm.Length) continue;
                // Vertices with more than 0.05 total weight on arm, hand or shoulder bones are
                // left to those bones.
                if ((isArm[bw.boneIndex0] ? bw.weight0 : 0f) + (isArm[bw.boneIndex1] ? bw.weight1 : 0f) + (isArm[bw.boneIndex2] ? bw.weight2 : 0f) + (isArm[bw.boneIndex3] ? bw.weight3 : 0f) > 0.05f) continue;
                // Fades in from y0 down to y1. With the defaults 0.10 and −0.10, a vertex at h = 0
                // gets Smooth(0.1 / 0.2) = 0.5, so w is half the strength, and at h = −0.10 it
                // gets the full strength.
                float w = strength * Smooth((y0 - h) / Mathf.Max(0.0001f, y0 - y1));
                if (footOk)
                {
                    // The forward position from −0.1 to +0.1 thigh lengths maps to 0..1. Vertices
                    // behind the legs are scaled by back (default 0.5) and those in front by 1,
                    // and the fade runs between.
                    float bandO = Smooth((Vector3.Dot(rel, outward) / legLen + 0.1f) / 0.2f);
                    w *= Mathf.Lerp(back, 1f, bandO);
                }
                if (w < 0.01f) continue;
                // s maps the sideways position from −wid to +wid into 0..1. Vertices on the left
                // side go to the left thigh and those on the right side to the right thigh, and
                // the centre line (s = 0.5) splits w evenly.
                float s = Smooth((Vector3.Dot(rel, side) / legLen + wid) / (2f * wid));
                acc.Clear();
                // Old weights are scaled by 1 − w and w is added to the thighs, so a vertex whose
                // weights summed to 1 still sums to 1.
                Add(bw.boneIndex0, bw.weight0 * (1f - w)); Add(bw.boneIndex1, bw.weight1 * (1f - w));
                Add(bw.boneIndex2, bw.weight2 * (1f - w)); Add(bw.boneIndex3, bw.weight3 * (1f - w));
                Add(iLU, w * s); Add(iRU, w * (1f - s));
                ws[v] = NeckFit.Top4(acc, bw); n++;
            }
            Bounds b = mesh.bounds;
            mesh.boneWeights = ws; mesh.bounds = b;
            Plugin.Log.LogInfo($"Coat ride: {mesh.name}: {n} vertices below the belt ride the thighs ({key}).");
        }

        // lays a coat part's stored rest offsets onto its vertices
        public static void PartRest(Mesh part)
        {
            if (part == null || PartRestDone.Contains(part)) return;
            // Off by default; the offsets move the part's vertices permanently and run once per
            // mesh.
            if (Dev.Get("kiltrest", 0f) <= 0f) return;
            foreach (KeyValuePair<string, string> kv in CrouchCoatData.Rest)
                if (part.name.Contains(kv.Key))
                {
                    // The mark is set on the first name match, before decoding, so a mismatched
                    // table is only warned about once.
                    PartRestDone.Add(part);
                    Vector3[] d = Read(kv.Value, part.vertexCount, out int count);
                    if (d == null) { Plugin.Log.LogWarning($"Kilt rest: {part.name}: vertex count {part.vertexCount} does not match - skipped"); return; }
                    Vector3[] v = part.vertices;
                    for (int i = 0; i < v.Length; i++) v[i] += d[i];
                    part.vertices = v;
                    part.RecalculateBounds();
                    Plugin.Log.LogInfo($"Kilt rest: {part.name}: {count} vertices laid off the thighs at rest.");
                    return;
                }
        }

        // the driver of the main crouch shape, if there is one
        private static CrouchShapeDriver MainDriver(SkinnedMeshRenderer smr)
        {
            // Returns the first driver on the renderer whose Shape is the main shape name, so the
            // leg and coat steps reuse one driver for it.
            foreach (CrouchShapeDriver d in smr.GetComponents<CrouchShapeDriver>())
                if (d.Shape == ShapeName) return d;
            return null;
        }

        /// <summary>
        /// Adds and drives the left-thigh crease shape on coat meshes. The switch is on by default,
        /// and meshes with _skirt or (Clone) in their name are passed over.
        /// </summary>
        public static void ApplyLeft(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null || Dev.Get("leftthigh", 1f) <= 0f) return;
            Mesh mesh = smr.sharedMesh;
            string name = mesh.name;
            if (name.Contains("_skirt") || name.Contains("(Clone)")) return;
            string key = null, data = null;
            foreach (KeyValuePair<string, string> kv in CrouchCoatData.Left)
                if (name.Contains(kv.Key)) { key = kv.Key; data = kv.Value; break; }
            if (key == null) return;
            if (!LeftDone.Contains(mesh) && mesh.GetBlendShapeIndex(LeftShapeName) < 0)
            {
                LeftDone.Add(mesh);
                // The key passed to Build does not end in " coat", so the table must match the
                // vertex count exactly.
                try { Build(mesh, key + " thigh", data, LeftShapeName); }
                catch (Exception e) { Plugin.Log.LogWarning($"Left thigh shape {key}: {e.Message}"); return; }
            }
            if (mesh.GetBlendShapeIndex(LeftShapeName) < 0) return;
            CrouchShapeDriver drv = null;
            foreach (CrouchShapeDriver d in smr.GetComponents<CrouchShapeDriver>())
                if (d.Shape == LeftShapeName) drv = d;
            if (drv == null) { drv = smr.gameObject.AddComponent<CrouchShapeDriver>(); drv.Shape = LeftShapeName; }
            drv.Smr = smr;
            drv.LeftOnly = true;
            drv.Reset();
            Plugin.Log.LogInfo($"Left thigh shape {key}: on.");
        }

        /// <summary>
        /// Same flow as ApplyLeft, for the thigh-radius shape, with a further per-key thighrad
        /// switch. Its driver works on both sides.
        /// </summary>
        public static void ApplyRadial(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null || Dev.Get("thighrad", 1f) <= 0f) return;
            Mesh mesh = smr.sharedMesh;
            string name = mesh.name;
            if (name.Contains("_skirt") || name.Contains("(Clone)")) return;
            string key = null, data = null;
            foreach (KeyValuePair<string, string> kv in CrouchCoatData.Radial)
                if (name.Contains(kv.Key)) { key = kv.Key; data = kv.Value; break; }
            if (key == null || Dev.Get(key, "thighrad", 1f) <= 0f) return;
            if (!RadialDone.Contains(mesh) && mesh.GetBlendShapeIndex(RadialShapeName) < 0)
            {
                RadialDone.Add(mesh);
                try { Build(mesh, key + " thigh radius", data, RadialShapeName); }
                catch (Exception e) { Plugin.Log.LogWarning($"Thigh radius shape {key}: {e.Message}"); return; }
            }
            if (mesh.GetBlendShapeIndex(RadialShapeName) < 0) return;
            CrouchShapeDriver drv = null;
            foreach (CrouchShapeDriver d in smr.GetComponents<CrouchShapeDriver>())
                if (d.Shape == RadialShapeName) drv = d;
            if (drv == null) { drv = smr.gameObject.AddComponent<CrouchShapeDriver>(); drv.Shape = RadialShapeName; }
            drv.Smr = smr;
            drv.LeftOnly = false;
            drv.Reset();
            Plugin.Log.LogInfo($"Thigh radius shape {key}: on.");
        }

        /// <summary>
        /// The left-thigh and radius shapes are tried first and do not depend on the coatpush
        /// switch below.
        /// </summary>
        public static void ApplyCoat(SkinnedMeshRenderer smr)
        {
            ApplyLeft(smr);
            ApplyRadial(smr);
            if (smr == null || smr.sharedMesh == null || Dev.Get("coatpush", smr.sharedMesh.name.Contains("Thokufari") ? 1f : 0f) <= 0f) return;
            Mesh mesh = smr.sharedMesh;
            string name = mesh.name;
            if (name.Contains("_skirt") || name.Contains("(Clone)")) return;
            string key = null, data = null;
            foreach (KeyValuePair<string, string> kv in CrouchCoatData.Sets) if (name.Contains(kv.Key)) { key = kv.Key; data = kv.Value; break; }
            if (key == null || Dev.Get(key, "coatpush", 1f) <= 0f) return;
            if (!CoatDone.Contains(mesh) && mesh.GetBlendShapeIndex(ShapeName) < 0)
            {
                CoatDone.Add(mesh);
                // The " coat" suffix lets Build accept a mesh with more vertices than the table
                // records.
                try { Build(mesh, key + " coat", data); }
                catch (Exception e) { Plugin.Log.LogWarning($"Crouch shape {key} coat: {e.Message}"); return; }
            }
            if (mesh.GetBlendShapeIndex(ShapeName) < 0) return;
            CrouchShapeDriver drv = MainDriver(smr);
            if (drv == null) drv = smr.gameObject.AddComponent<CrouchShapeDriver>();
            drv.Smr = smr;
            drv.LeftOnly = false;
            drv.Reset();
        }

        /// <summary>
        /// Decodes the same layout as Read and adds the offsets as a single blend shape frame named
        /// shapeName. The matching normal changes come from recomputing normals on a scratch mesh.
        /// </summary>
        private static void Build(Mesh mesh, string key, string data, string shapeName = ShapeName)
        {
            byte[] raw;
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(data)))
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
            using (MemoryStream outMs = new MemoryStream()) { ds.CopyTo(outMs); raw = outMs.ToArray(); }
            BinaryReader br = new BinaryReader(new MemoryStream(raw));
            int n = br.ReadInt32();
            int count = br.ReadInt32();
            if (n != mesh.vertexCount)
            {
                // a coat mesh may hold extra vertices after the recorded ones; the recorded offsets still
                // apply to the first n of them
                if (!key.EndsWith(" coat") || mesh.vertexCount <= n || mesh.vertexCount - n >= 20000)
                {
                    Plugin.Log.LogInfo($"Crouch shape {key}: vertex count {mesh.vertexCount}, data for {n} - skipped");
                    return;
                }
            }
            // The arrays use the live vertex count, so any extra vertices past n get zero position
            // and normal offsets.
            int nMesh = mesh.vertexCount;
            Vector3[] dV = new Vector3[nMesh];
            bool[] has = new bool[nMesh];
            int idx = 0;
            for (int k = 0; k < count; k++)
            {
                idx += br.ReadInt32();
                Vector3 v = new Vector3(br.ReadSingle(), br.ReadSingle(), br.ReadSingle());
                // has marks the recorded vertices, and only their normal offsets are kept below.
                if (idx >= 0 && idx < n) { dV[idx] = v; has[idx] = true; }
            }
            Vector3[] src = mesh.vertices;
            Vector3[] dst = new Vector3[nMesh];
            for (int i = 0; i < nMesh; i++) dst[i] = src[i] + dV[i];
            List<int> tris = new List<int>();
            for (int s = 0; s < mesh.subMeshCount; s++) tris.AddRange(mesh.GetTriangles(s));
            // All submeshes are merged into one triangle list on a scratch mesh with 32-bit
            // indices, so meshes over 65535 vertices fit. Normals are computed once at rest and
            // once shaped.
            Mesh mA = new Mesh { indexFormat = IndexFormat.UInt32, vertices = src };
            mA.SetTriangles(tris, 0);
            mA.RecalculateNormals();
            Vector3[] nA = mA.normals;
            mA.vertices = dst;
            mA.RecalculateNormals();
            Vector3[] nB = mA.normals;
            UnityEngine.Object.Destroy(mA);
            Vector3[] dN = new Vector3[nMesh];
            for (int i = 0; i < nMesh; i++)
                if (has[i]) dN[i] = nB[i] - nA[i];
            Bounds b = mesh.bounds;
            // Frame weight 100, so the shape is fully applied when the renderer's weight for it
            // reaches 100; no tangent offsets are given.
            mesh.AddBlendShapeFrame(shapeName, 100f, dV, dN, null);
            // Bounds grow on each side by 5% of their diagonal, so a mesh 2 units across gains 0.1
            // on every axis at both min and max, leaving room for the shaped vertices.
            b.Encapsulate(b.min - Vector3.one * b.size.magnitude * 0.05f);
            b.Encapsulate(b.max + Vector3.one * b.size.magnitude * 0.05f);
            mesh.bounds = b;
            Plugin.Log.LogInfo($"Crouch shape {key}: {count} vertices reshaped for the crouch.");
        }
    }
}
