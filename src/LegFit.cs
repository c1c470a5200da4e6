/*
 * Fits the skirt cloth's thigh colliders to the leg armour under the coat. Sync runs on every
 * equipment update; when the worn legs or the listed coat change it measures how far the legs'
 * surface stands off each thigh and hip (the leg armour where it is worn, the bare body beneath it
 * in any case) and resizes this character's fitted capsules. Colliders builds those capsules for a
 * coat's skirt cloth: two along each thigh, under the up-leg bone, and one over each hip, under
 * Hips, each recorded in CapGeom for HangSim, the thigh ones with a CapBreathe. Loosen lifts the
 * skirt's free vertices out of the same capsules once per mesh, so the cloth never starts inside
 * them. FringeHold lays the Norse chest's cuff fringe down on its sleeves.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;

namespace ArmorSet
{
    internal static class LegFit
    {
        /// <summary>
        /// Axis length (x) and radius (y) of each fitted capsule, in its holder's local units; the
        /// capsule lies along the holder's local +Y, centred on it.
        /// </summary>
        internal static readonly Dictionary<Transform, Vector2> CapGeom = new Dictionary<Transform, Vector2>();

        /// <summary>
        /// Stand-off of each measured mesh, as a fraction of the thigh's length: left upper thigh,
        /// left lower thigh, left hip, then the same on the right. A band with too few vertices
        /// holds 0; a mesh that cannot be measured holds null.
        /// </summary>
        private static readonly Dictionary<Mesh, float[]> Girths = new Dictionary<Mesh, float[]>();

        // What was measured for one character, keyed by its Hips, so both Sync (which has the
        // character) and Colliders and Loosen (which have its bones) reach it.
        private class Worn
        {
            public SkinnedMeshRenderer Legs;
            public Mesh Mesh;
            public int Hash;
            public string Coat;
            /// <summary>The stand-offs used, the larger of the leg armour's and the body's per band.</summary>
            public float[] Girth;
        }

        private static readonly Dictionary<Transform, Worn> State = new Dictionary<Transform, Worn>();

        /// <summary>Skirt meshes already loosened; the edit stays in the shared mesh.</summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        private static AccessTools.FieldRef<VisEquipment, SkinnedMeshRenderer> _body;
        private static AccessTools.FieldRef<VisEquipment, int> _legHash;

        private static readonly string[] Sides = { "Left", "Right" };

        // The bands along the thigh (fractions of its length) and the hip capsule's height above
        // the hip joint, in thigh lengths.
        private const float Split = 0.5f;
        private const float HipRise = 0.35f;

        /// <summary>Forgets every measurement, so the next Sync measures and resizes again.</summary>
        internal static void ResetDev()
        {
            Girths.Clear();
            State.Clear();
        }

        private static Transform Bone(Transform[] bones, string n)
        {
            int i = ArmFit.Find(bones, n);
            return i >= 0 ? bones[i] : null;
        }

        // The character's body renderer, through the game's private field.
        private static SkinnedMeshRenderer BodyOf(VisEquipment vis)
        {
            if (_body == null)
            {
                _body = AccessTools.FieldRefAccess<VisEquipment, SkinnedMeshRenderer>("m_bodyModel");
                _legHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentLegItemHash");
            }
            return _body(vis);
        }

        // Runs every equipment update; it works only when the legs, their mesh or the coat
        // changed since the last call for this character.
        internal static void Sync(VisEquipment vis, string coat)
        {
            if (vis == null) return;
            SkinnedMeshRenderer body = BodyOf(vis);
            if (body == null) return;
            Transform hips = Bone(body.bones, "Hips");
            if (hips == null) return;
            int hash = _legHash(vis);
            if (State.TryGetValue(hips, out Worn w) && w.Hash == hash && w.Coat == coat
                && (w.Mesh == null || (w.Legs != null && w.Legs.sharedMesh == w.Mesh)))
                return;
            w = Measure(vis, body, hips, coat);
            // Without a listed coat there is no skirt to fit for; the measure waits in State.
            if (coat == null || w.Girth == null) return;
            int resized = Fit(body.bones, w.Girth, coat, null, null);
            float[] g = w.Girth;
            Plugin.Log.LogInfo("Leg fit: " + coat + ": thighs measured on " + (w.Mesh != null ? w.Mesh.name : "the body")
                + " (stand-off in thigh lengths: left " + g[0].ToString("0.000") + "/" + g[1].ToString("0.000") + ", hip " + g[2].ToString("0.000")
                + "; right " + g[3].ToString("0.000") + "/" + g[4].ToString("0.000") + ", hip " + g[5].ToString("0.000") + "); "
                + resized + " capsules resized.");
        }

        // Finds the worn legs and measures them and the body beneath, and keeps the result for
        // this character.
        private static Worn Measure(VisEquipment vis, SkinnedMeshRenderer body, Transform hips, string coat)
        {
            SkinnedMeshRenderer legs = null;
            foreach (SkinnedMeshRenderer r in vis.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                // The body (cut copies are named "..._noLegs"), the mod's own underlays and a
                // kilt's cloth part are not the leg armour.
                if (r == null || r == body || r.sharedMesh == null || !r.gameObject.activeInHierarchy) continue;
                string n = r.sharedMesh.name;
                if (n.Contains("Legs") && !n.StartsWith("ArmorSet") && !n.Contains("_skirt"))
                {
                    legs = r;
                    break;
                }
            }
            float[] onBody = Girth(BodyCut.Original(body.sharedMesh), body.bones);
            float[] onLegs = legs != null ? Girth(legs.sharedMesh, legs.bones) : null;
            float[] g = null;
            if (onBody != null || onLegs != null)
            {
                g = new float[6];
                for (int k = 0; k < 6; k++)
                {
                    // Armour lies over the body, so the larger stand-off wins band by band.
                    g[k] = Mathf.Max(onBody != null ? onBody[k] : 0f, onLegs != null ? onLegs[k] : 0f);
                    if (g[k] <= 0f) { g = null; break; }
                }
            }
            Worn w = new Worn
            {
                Legs = legs,
                Mesh = legs != null ? legs.sharedMesh : null,
                Hash = _legHash(vis),
                Coat = coat,
                Girth = g,
            };
            State[hips] = w;
            return w;
        }

        // The measure for the character these bones belong to, taken now if Sync has not run yet.
        private static float[] GirthFor(Transform hips)
        {
            if (State.TryGetValue(hips, out Worn w) && w.Girth != null) return w.Girth;
            VisEquipment vis = hips.GetComponentInParent<VisEquipment>();
            if (vis == null) return null;
            SkinnedMeshRenderer body = BodyOf(vis);
            if (body == null) return null;
            return Measure(vis, body, hips, null).Girth;
        }

        /// <summary>
        /// How far a mesh's surface stands off each thigh and hip, as a fraction of the thigh's
        /// length: a high percentile of the distances from the bone axis, over the vertices that
        /// ride that thigh (or, for the hip, the pelvis or that thigh). Cached per mesh.
        /// </summary>
        private static float[] Girth(Mesh mesh, Transform[] bones)
        {
            if (mesh == null) return null;
            if (Girths.TryGetValue(mesh, out float[] cached)) return cached;
            float[] g = null;
            if (mesh.isReadable)
            {
                g = Standoff(mesh, bones);
            }
            Girths[mesh] = g;
            return g;
        }

        private static float[] Standoff(Mesh mesh, Transform[] bones)
        {
            Matrix4x4[] bind = mesh.bindposes;
            Vector3[] v = mesh.vertices;
            BoneWeight[] bw = mesh.boneWeights;
            int hips = ArmFit.Find(bones, "Hips");
            int spine = ArmFit.Find(bones, "Spine");
            int[] up = { ArmFit.Find(bones, "LeftUpLeg"), ArmFit.Find(bones, "RightUpLeg") };
            int[] knee = { ArmFit.Find(bones, "LeftLeg"), ArmFit.Find(bones, "RightLeg") };
            if (bw.Length != v.Length || v.Length == 0) return null;
            foreach (int b in new[] { hips, up[0], up[1], knee[0], knee[1] })
            {
                if (b < 0 || b >= bind.Length) return null;
            }
            Func<int, Vector3> at = b => bind[b].inverse.MultiplyPoint3x4(Vector3.zero);
            // Up runs from Hips to Spine; without a spine, against the thighs.
            Vector3 U = spine >= 0 && spine < bind.Length ? (at(spine) - at(hips)).normalized
                : -(at(knee[0]) - at(up[0]) + at(knee[1]) - at(up[1])).normalized;
            float pct = Mathf.Clamp01(Dev.Get("leg.girthpct", 0.9f));
            float[] g = new float[6];
            // The heaviest bone of each vertex.
            int[] top = new int[v.Length];
            for (int i = 0; i < v.Length; i++) top[i] = SkirtSpring.Dominant(bw[i]);
            for (int s = 0; s < 2; s++)
            {
                Vector3 J = at(up[s]);
                Vector3 K = at(knee[s]);
                float L = (K - J).magnitude;
                if (L < 1e-6f) return null;
                Vector3 d = (K - J) / L;
                Vector3 across = J - at(up[1 - s]);
                across -= U * Vector3.Dot(across, U);
                Vector3 mid = (J + at(up[1 - s])) * 0.5f;
                List<float> upper = new List<float>(), lower = new List<float>(), hip = new List<float>();
                for (int i = 0; i < v.Length; i++)
                {
                    Vector3 r = v[i] - J;
                    if (top[i] == up[s])
                    {
                        float t = Vector3.Dot(r, d) / L;
                        float off = (r - d * (t * L)).magnitude / L;
                        // The first and last twentieth are left out: there the hip and the knee
                        // blend in.
                        if (t >= 0.05f && t < Split) upper.Add(off);
                        else if (t >= Split && t < 0.95f) lower.Add(off);
                    }
                    if ((top[i] == up[s] || top[i] == hips) && Vector3.Dot(v[i] - mid, across) > 0f)
                    {
                        float h = Vector3.Dot(r, U) / L;
                        if (h >= 0f && h <= HipRise) hip.Add((r - U * (h * L)).magnitude / L);
                    }
                }
                g[s * 3] = Pct(upper, pct);
                g[s * 3 + 1] = Pct(lower, pct);
                g[s * 3 + 2] = Pct(hip, pct);
            }
            return g;
        }

        // The value below which the share q of the list lies; 0 for fewer than eight values.
        private static float Pct(List<float> x, float q)
        {
            if (x.Count < 8) return 0f;
            x.Sort();
            return x[Mathf.Clamp(Mathf.RoundToInt(q * (x.Count - 1)), 0, x.Count - 1)];
        }

        // Fitted thigh and hip capsules for a coat's skirt cloth, sized from the same rest
        // measure Loosen uses, or null (plain capsules) when the legs can't be measured.
        internal static List<ColliderComponent> Colliders(Transform[] bones, Matrix4x4[] bind, Matrix4x4 l2w, string name)
        {
            // A kilt is the leg armour itself, so it keeps the plain capsules.
            if (bones == null || name == null || name.Contains("Legs")) return null;
            Transform hips = Bone(bones, "Hips");
            if (hips == null) return null;
            foreach (string side in Sides)
            {
                if (Bone(bones, side + "UpLeg") == null || Bone(bones, side + "Leg") == null) return null;
            }
            float[] g = GirthFor(hips);
            if (g == null) return null;
            // The thigh's rest length in world units, from the mesh's bind poses and the renderer's
            // scale, the same two that Loosen reads; the live bones place the capsules.
            float scale = ((Vector3)l2w.GetColumn(0)).magnitude;
            float[] rest = new float[2];
            for (int s = 0; s < 2; s++)
            {
                int a = ArmFit.Find(bones, Sides[s] + "UpLeg"), b = ArmFit.Find(bones, Sides[s] + "Leg");
                rest[s] = a < bind.Length && b < bind.Length
                    ? (bind[b].inverse.MultiplyPoint3x4(Vector3.zero) - bind[a].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude * scale
                    : 0f;
            }
            List<ColliderComponent> list = new List<ColliderComponent>();
            Fit(bones, g, name, rest, list);
            return list;
        }

        /// <summary>
        /// Places and sizes the six fitted capsules of one character. With a list, missing holders
        /// and capsules are made and every capsule is added to it; without one, only capsules that
        /// already exist are resized. Returns the number placed.
        /// </summary>
        private static int Fit(Transform[] bones, float[] g, string name, float[] rest, List<ColliderComponent> list)
        {
            Transform hips = Bone(bones, "Hips");
            Transform spine = Bone(bones, "Spine");
            if (hips == null) return 0;
            float margin = Dev.Get(name, "legmargin", 0.01f);
            // Walking wears the rest width, a deep knee bend the crouch width (CapBreathe).
            float wide = Dev.Get(name, "legrest", 1f);
            float crouch = Dev.Get(name, "legcrouch", 0.85f);
            int placed = 0;
            for (int s = 0; s < 2; s++)
            {
                Transform upLeg = Bone(bones, Sides[s] + "UpLeg");
                Transform leg = Bone(bones, Sides[s] + "Leg");
                if (upLeg == null || leg == null) continue;
                Vector3 a = upLeg.position, b = leg.position;
                float len = rest != null && rest[s] > 1e-5f ? rest[s] : (b - a).magnitude;
                Vector3 m = a + (b - a) * Split;
                for (int band = 0; band < 2; band++)
                {
                    float r = g[s * 3 + band] * len + margin;
                    MagicaCapsuleCollider cap = Place(upLeg, "ArmorSetClothThigh" + band, band == 0 ? a : m, band == 0 ? m : b, r, list != null);
                    if (cap == null) continue;
                    float sc = Mathf.Max(1e-6f, Mathf.Abs(cap.transform.lossyScale.x));
                    CapBreathe breathe = cap.GetComponent<CapBreathe>();
                    if (breathe == null) breathe = cap.gameObject.AddComponent<CapBreathe>();
                    breathe.Setup(cap, r / sc, CapGeom[cap.transform].x, wide, upLeg, leg, crouch);
                    if (list != null) list.Add(cap);
                    placed++;
                }
                // The hip capsule rises from the hip joint toward the spine.
                Vector3 rise = spine != null ? (spine.position - hips.position).normalized : hips.up;
                float rh = g[s * 3 + 2] * len + margin;
                MagicaCapsuleCollider hipCap = Place(hips, s == 0 ? "ArmorSetClothHipL" : "ArmorSetClothHipR", a, a + rise * (HipRise * len), rh, list != null);
                if (hipCap == null) continue;
                if (list != null) list.Add(hipCap);
                placed++;
            }
            return placed;
        }

        // A capsule from a to b of radius r on a holder under parent, set up as MagicaCape.AddCap
        // sets its own, and recorded in CapGeom.
        private static MagicaCapsuleCollider Place(Transform parent, string holderName, Vector3 a, Vector3 b, float r, bool make)
        {
            Vector3 span = b - a;
            float length = span.magnitude;
            if (length < 0.0001f) return null;
            Transform holder = parent.Find(holderName);
            if (holder == null)
            {
                if (!make) return null;
                GameObject go = new GameObject(holderName);
                go.transform.SetParent(parent, false);
                holder = go.transform;
            }
            MagicaCapsuleCollider cap = holder.GetComponent<MagicaCapsuleCollider>();
            if (cap == null)
            {
                if (!make) return null;
                cap = holder.gameObject.AddComponent<MagicaCapsuleCollider>();
            }
            holder.position = a + span * 0.5f;
            holder.rotation = Quaternion.FromToRotation(Vector3.up, span / length);
            float scale = Mathf.Max(1e-06f, Mathf.Abs(holder.lossyScale.x));
            cap.direction = MagicaCapsuleCollider.Direction.Y;
            cap.radiusSeparation = false;
            cap.alignedOnCenter = true;
            cap.center = Vector3.zero;
            cap.SetSize(r / scale, r / scale, (length + r) / scale);
            cap.UpdateParameters();
            CapGeom[holder] = new Vector2(length / scale, r / scale);
            return cap;
        }

        // Pushes the skirt part's free vertices out of the fitted thigh and hip capsules, in the
        // mesh's bind space, once per mesh.
        internal static void Loosen(Mesh mesh, Transform[] bones, Matrix4x4 l2w, string name, bool[] free)
        {
            if (mesh == null || free == null || bones == null || name == null || Done.Contains(mesh)) return;
            // As in Colliders, a kilt is left to the plain capsules.
            if (name.Contains("Legs") || !mesh.isReadable) return;
            Transform hipsT = Bone(bones, "Hips");
            if (hipsT == null) return;
            float[] g = GirthFor(hipsT);
            if (g == null) return;
            Done.Add(mesh);
            Matrix4x4[] bind = mesh.bindposes;
            int hips = ArmFit.Find(bones, "Hips");
            int spine = ArmFit.Find(bones, "Spine");
            float scale = ((Vector3)l2w.GetColumn(0)).magnitude;
            if (scale < 1e-6f || hips >= bind.Length) return;
            Func<int, Vector3> at = b => bind[b].inverse.MultiplyPoint3x4(Vector3.zero);
            // World margins to mesh units; the skirt is lifted a little past the capsules.
            float keep = (Dev.Get(name, "legmargin", 0.01f) + Dev.Get(name, "loosen", 0.005f)) / scale;
            List<Vector3> ca = new List<Vector3>(), cb = new List<Vector3>();
            List<float> cr = new List<float>();
            for (int s = 0; s < 2; s++)
            {
                int up = ArmFit.Find(bones, Sides[s] + "UpLeg"), knee = ArmFit.Find(bones, Sides[s] + "Leg");
                if (up < 0 || knee < 0 || up >= bind.Length || knee >= bind.Length) return;
                Vector3 J = at(up), K = at(knee);
                float L = (K - J).magnitude;
                if (L < 1e-6f) return;
                Vector3 U = spine >= 0 && spine < bind.Length ? (at(spine) - at(hips)).normalized : (J - K) / L;
                Vector3 M = J + (K - J) * Split;
                ca.Add(J); cb.Add(M); cr.Add(g[s * 3] * L + keep);
                ca.Add(M); cb.Add(K); cr.Add(g[s * 3 + 1] * L + keep);
                ca.Add(J); cb.Add(J + U * (HipRise * L)); cr.Add(g[s * 3 + 2] * L + keep);
            }
            Vector3[] v = mesh.vertices;
            int lifted = 0;
            for (int i = 0; i < v.Length && i < free.Length; i++)
            {
                if (!free[i]) continue;
                Vector3 p = v[i];
                // Three rounds, since leaving one capsule can land in its neighbour.
                for (int it = 0; it < 3; it++)
                {
                    for (int c = 0; c < cr.Count; c++)
                    {
                        Vector3 ab = cb[c] - ca[c];
                        float t = ab.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector3.Dot(p - ca[c], ab) / ab.sqrMagnitude) : 0f;
                        Vector3 on = ca[c] + ab * t;
                        Vector3 off = p - on;
                        if (off.magnitude >= cr[c]) continue;
                        // A vertex on the axis itself has no way out; it is sent outward from the
                        // hips instead.
                        Vector3 dir = off.sqrMagnitude > 1e-12f ? off.normalized : (on - at(hips)).normalized;
                        p = on + dir * cr[c];
                    }
                }
                if (p != v[i])
                {
                    v[i] = p;
                    lifted++;
                }
            }
            if (lifted == 0) return;
            Bounds bounds = mesh.bounds;
            mesh.vertices = v;
            mesh.bounds = bounds;
            Plugin.Log.LogInfo("Leg fit: " + mesh.name + ": " + lifted + " skirt vertices lifted off the thighs.");
        }

        /// <summary>
        /// Lays the vertices that stand off a sleeve, between from and to along the upper arm
        /// (fractions of its length, measured from the upper joint), down to the sleeve plus over.
        /// The sleeve is the lower quarter of the distances from the arm's axis in each stretch
        /// along it; only vertices within band of it count as fringe. over and band are in body
        /// units, 0.32 being the upper arm. Edits v and returns how many vertices moved.
        /// </summary>
        internal static int FringeHold(Mesh mesh, Transform[] bones, Vector3[] v, string upper, string lower, float from, float to, float over, float band)
        {
            Matrix4x4[] bind = mesh.bindposes;
            BoneWeight[] bw = mesh.boneWeights;
            int a = ArmFit.Find(bones, upper), b = ArmFit.Find(bones, lower);
            if (a < 0 || b < 0 || a >= bind.Length || b >= bind.Length || bw.Length != v.Length || to <= from) return 0;
            Vector3 P = bind[a].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 Q = bind[b].inverse.MultiplyPoint3x4(Vector3.zero);
            float L = (Q - P).magnitude;
            if (L < 1e-6f) return 0;
            Vector3 d = (Q - P) / L;
            float unit = L / 0.32f;
            const int bins = 8;
            List<float>[] radii = new List<float>[bins];
            for (int k = 0; k < bins; k++) radii[k] = new List<float>();
            List<int> cand = new List<int>();
            List<int> binOf = new List<int>();
            for (int i = 0; i < v.Length; i++)
            {
                // Only vertices that ride this arm are sleeve or cuff.
                int top = SkirtSpring.Dominant(bw[i]);
                if (top != a && top != b) continue;
                float t = Vector3.Dot(v[i] - P, d) / L;
                if (t < from || t > to) continue;
                int k = Mathf.Clamp((int)((t - from) / (to - from) * bins), 0, bins - 1);
                radii[k].Add((v[i] - P - d * (t * L)).magnitude);
                cand.Add(i);
                binOf.Add(k);
            }
            float[] sleeve = new float[bins];
            for (int k = 0; k < bins; k++)
            {
                // A stretch with fewer than four vertices has no sleeve to hold to.
                if (radii[k].Count < 4) { sleeve[k] = -1f; continue; }
                radii[k].Sort();
                sleeve[k] = radii[k][(radii[k].Count - 1) / 4];
            }
            int held = 0;
            for (int c = 0; c < cand.Count; c++)
            {
                float rs = sleeve[binOf[c]];
                if (rs < 0f) continue;
                int i = cand[c];
                float t = Vector3.Dot(v[i] - P, d) / L;
                Vector3 onAxis = P + d * (t * L);
                Vector3 off = v[i] - onAxis;
                float r = off.magnitude;
                float want = rs + over * unit;
                // Example with unit 1: sleeve 0.05, over 0.012 and band 0.12 move a vertex at
                // 0.09 to 0.062 and leave one at 0.06 or at 0.2 where it is.
                if (r <= want || r >= rs + band * unit || r < 1e-9f) continue;
                v[i] = onAxis + off * (want / r);
                held++;
            }
            return held;
        }
    }
}
