/*
 * Refits the arm areas of chosen skinned chest meshes by moving vertices toward or away from bone
 * axes taken from the bind poses, then puts a changed copy on the renderer. Apply filters by mesh
 * name and settings, then looks up or builds the fitted copy once per source mesh, choosing
 * SlimSleeves, NorseArms or Build. Build and NorseArms share GuardSmooth, which puts guard radii
 * on a grid by position along a bone and angle around it, then eases them toward a wider blur of
 * that grid. Build also calls ElbowFill for Huldr meshes. Normals are then fixed by CarryNormals
 * or by a recalculation, and every distance is scaled by a body unit taken from the Hips-to-Neck
 * bind distance.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    /// Bracer and sleeve fit: refits the arm parts of some chest meshes so
    /// they sit clear of the arm.  Forearm guards get their wrist ends opened
    /// out and (Huldr) their elbow ends drawn back, tapered, widened and
    /// smoothed; Glodvard upper-arm sleeves are drawn in round the arm; Norse
    /// upper arms are smoothed.  Done per skinned mesh, cached with its
    /// undone twin; nothing results when no vertex moves.
    internal static class BracerFit
    {
        /// <summary>
        /// Maps each source mesh to its fitted copy, or to null when the fit changed nothing, so
        /// each mesh is worked at most once. Nothing here removes entries, and Apply checks both
        /// the keys and the values.
        /// </summary>
        private static readonly Dictionary<Mesh, Mesh> Done = new Dictionary<Mesh, Mesh>();

        /// <summary>
        /// Searches the renderer's bone array for an exact name and returns the first index found,
        /// which is also the bind-pose index. Returns -1 when there is no match, and skips null
        /// slots.
        /// </summary>
        private static int Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && bones[i].name == name) return i;
            return -1;
        }

        /// <summary>
        /// Can be called again on the same renderer: once the fitted copy or a null is cached,
        /// later calls change nothing.
        /// </summary>
        public static void Apply(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null) return;
            string n = smr.sharedMesh.name;
            // Fellwalker meshes are worked only when fw.legacy is above zero, and Norse ones only
            // while norse.armsmooth is above zero (default 1). Huldr and Glodvard meshes always
            // pass, and any other name returns here.
            if (!(n.Contains("FellwalkerChest")
                    && Dev.Get("fw.legacy", 0f) > 0f)
                && !n.Contains("HuldrChest")
                && !n.Contains("GlodvardChest")
                && !(n.Contains("NorseBoneChest")
                    && Dev.Get("norse.armsmooth", 1f) > 0f)) return;
            // Names ending in _skirt or containing _no are left alone, even for these armour sets.
            if (n.EndsWith("_skirt") || n.Contains("_no")) return;
            try
            {
                Mesh src = smr.sharedMesh;
                // After a first run the renderer holds the fitted copy, which is a value in the
                // cache. Without this check that copy would be fitted again and the moves applied
                // twice.
                if (Done.ContainsValue(src)) return;   // already the fit result
                Mesh fit;
                // A cached null also counts as found, so meshes that gave no change are not worked
                // again.
                if (!Done.TryGetValue(src, out fit))
                {
                    // Glodvard goes to SlimSleeves and Norse to NorseArms. Everything else,
                    // meaning Huldr and the legacy Fellwalker path, goes to Build, where the flag
                    // switches on the Huldr-only steps.
                    fit = n.Contains("GlodvardChest") ? SlimSleeves(src, smr.bones)
                        : n.Contains("NorseBoneChest") ? NorseArms(src, smr.bones)
                        : Build(src, smr.bones, n.Contains("HuldrChest"));
                    // The result is stored even when it is null. An exception before this line
                    // leaves no entry, so the next call tries again.
                    Done[src] = fit;
                }
                // A null result leaves the original shared mesh on the renderer.
                if (fit != null) smr.sharedMesh = fit;
            }
            catch (Exception ex)
            {
                // Failures are logged and not rethrown, so one bad mesh does not stop the caller.
                Plugin.Log.LogWarning("Bracer fit: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// Norse upper arms: the guard smoothing run over the Arm -> ForeArm
        /// segment, then the normals carried along with the moved surface.
        private static Mesh NorseArms(Mesh src, Transform[] bones)
        {
            // Vertex, weight and bind-pose arrays can only be read from a readable mesh; otherwise
            // null is returned and Apply caches it.
            if (!src.isReadable) return null;
            Matrix4x4[] bp = src.bindposes;
            BoneWeight[] bw = src.boneWeights;
            Vector3[] sv = src.vertices;
            int n = sv.Length;

            int iNeck = Find(bones, "Neck"), iHips = Find(bones, "Hips");
            if (iNeck < 0 || iHips < 0) return null;
            // Inverting a bind pose and transforming the origin gives that bone's head in mesh
            // space at bind time. Every bone position below is found this way.
            Vector3 pHips = bp[iHips].inverse.MultiplyPoint3x4(Vector3.zero);
            // unit is the Hips-to-Neck bind distance divided by 0.698, so all later offsets scale
            // with the rig. For example, a distance of 0.349 gives unit 0.5, so an offset of 0.02
            // unit is 0.01 mesh units.
            float unit = (bp[iNeck].inverse.MultiplyPoint3x4(Vector3.zero)
                - pHips).magnitude / 0.698f;

            // Smooths the Arm-to-ForeArm segment from 0.05 unit past the Arm head to 0.02 unit
            // short of the ForeArm head, with no even band and only on vertices with at least 0.5
            // of their weight on those bones. boneA is not "ForeArm", so huldr.guardk is never
            // read and the limit stays 0.15. sv is changed in place.
            int moved = GuardSmooth(sv, src.triangles, bw, bp, bones, unit, "Arm", "ForeArm", 0.05f, -0.02f, false, 0.15f, 0.50f);
            // Nothing moved means no copy is made.
            if (moved == 0) return null;

            // Instantiate copies the mesh together with its normals and tangents. The name is
            // reset because the copy would otherwise carry a "(Clone)" suffix.
            Mesh m = UnityEngine.Object.Instantiate(src);
            m.name = src.name;
            m.vertices = sv;
            m.RecalculateBounds();
            Vector3[] n0 = src.normals;
            // Mesh.vertices returns a new array, so srcV still holds the unmoved positions even
            // though sv was edited.
            Vector3[] srcV = src.vertices;
            // When source normals exist and bracer.carry is on (the default), CarryNormals rotates
            // them. n0 is then cleared, so the averaging block below is skipped.
            if (n0 != null && n0.Length == n && Dev.Get("bracer.carry", 1f) > 0f)
            {
                CarryNormals(m, srcV, sv, n0, src.triangles);
                n0 = null;
            }
            else
                m.RecalculateNormals();
            // RecalculateNormals does not merge vertices that only share a position, so seam
            // copies can end up with different normals. The block below joins them again for moved
            // vertices.
            Vector3[] nv = m.normals;
            if (n0 != null && n0.Length == n)
            {
                // Sums the recalculated normals of moved vertices by position, rounded to 1e-5
                // mesh units, so all copies of one point get one shared normal.
                var acc = new Dictionary<Vector3Int, Vector3>();
                for (int i = 0; i < n; i++)
                {
                    if ((sv[i] - srcV[i]).sqrMagnitude < 1e-12f) continue;
                    var key = new Vector3Int(Mathf.RoundToInt(sv[i].x * 1e5f),
                        Mathf.RoundToInt(sv[i].y * 1e5f), Mathf.RoundToInt(sv[i].z * 1e5f));
                    Vector3 a; acc.TryGetValue(key, out a);
                    acc[key] = a + nv[i];
                }
                for (int i = 0; i < n; i++)
                {
                    // Unmoved vertices get their source normal back, so shading outside the fitted
                    // area stays as it was.
                    if ((sv[i] - srcV[i]).sqrMagnitude < 1e-12f) { nv[i] = n0[i]; continue; }
                    var key = new Vector3Int(Mathf.RoundToInt(sv[i].x * 1e5f),
                        Mathf.RoundToInt(sv[i].y * 1e5f), Mathf.RoundToInt(sv[i].z * 1e5f));
                    Vector3 a = acc[key];
                    // The averaged normal is used unless it turns more than about 101.5 degrees
                    // from the source normal, that is, unless its dot product with the source
                    // falls below -0.2 of its length. In that case the source normal is kept.
                    nv[i] = (a.sqrMagnitude > 1e-12f && Vector3.Dot(a, n0[i]) > -0.2f * a.magnitude)
                        ? a.normalized : n0[i];
                }
                m.normals = nv;
            }
            Plugin.Log.LogInfo("Bracer fit: " + src.name + ": " + moved + " upper-arm vertices smoothed.");
            return m;
        }

        /// Glodvard long sleeves: the upper-arm sleeve vertices are drawn in
        /// toward the bone axis where the median radius of their band along
        /// the limb exceeds the target (glod.arm), smoothed along the limb
        /// and faded at both ends.
        private static Mesh SlimSleeves(Mesh src, Transform[] bones)
        {
            if (!src.isReadable) return null;
            Matrix4x4[] bp = src.bindposes;
            BoneWeight[] bw = src.boneWeights;
            Vector3[] v = src.vertices;
            int n = v.Length;

            int iHips = Find(bones, "Hips"), iNeck = Find(bones, "Neck");
            if (iHips < 0 || iNeck < 0 || bw == null || bw.Length != n) return null;
            // R gives a bone's bind-time head position in mesh space.
            Func<int, Vector3> R = (i) => bp[i].inverse.MultiplyPoint3x4(Vector3.zero);
            float unit = (R(iNeck) - R(iHips)).magnitude / 0.698f;
            // warp is the largest median radius a sleeve band may keep: glod.arm times the body
            // unit (default 0.10 unit).
            float warp = Dev.Get("glod.arm", 0.10f) * unit;
            int vmoved = 0;
            float warpMax = 0f;

            foreach (string side in new[] { "Left", "Right" })
            {
                // The upper-arm axis runs from the Arm head to the ForeArm head. The Shoulder bone
                // is optional and is only used to leave out vertices on the shoulder side.
                int iUp = Find(bones, side + "Arm"), iLow = Find(bones, side + "ForeArm"),
                    iCol = Find(bones, side + "Shoulder");
                if (iUp < 0 || iLow < 0) continue;
                Vector3 A = R(iUp);
                Vector3 axis = R(iLow) - A; float segLen = axis.magnitude;
                // A segment of zero length gives no axis to measure against, so that side is
                // skipped.
                if (segLen < 1e-5f) continue;
                axis /= segLen;

                var cv = new List<int>();
                List<float> tt = new List<float>(), rr = new List<float>();
                var byT = new List<float>[12];
                for (int t = 0; t < 12; t++) byT[t] = new List<float>();
                for (int i = 0; i < n; i++)
                {
                    BoneWeight b = bw[i];
                    // o is the vertex's total weight on the upper-arm bone, and q is its weight on
                    // the shoulder bone (zero when there is no shoulder bone).
                    float o = (b.boneIndex0 == iUp ? b.weight0 : 0f)
                        + (b.boneIndex1 == iUp ? b.weight1 : 0f)
                        + (b.boneIndex2 == iUp ? b.weight2 : 0f)
                        + (b.boneIndex3 == iUp ? b.weight3 : 0f);
                    float q = iCol < 0 ? 0f
                        : (b.boneIndex0 == iCol ? b.weight0 : 0f)
                        + (b.boneIndex1 == iCol ? b.weight1 : 0f)
                        + (b.boneIndex2 == iCol ? b.weight2 : 0f)
                        + (b.boneIndex3 == iCol ? b.weight3 : 0f);
                    // upper-arm vertices, not shoulder-side
                    if (o < 0.6f || q > 0.15f) continue;
                    Vector3 w = v[i] - A;
                    // tt0 is the fraction of the way from the Arm head to the ForeArm head. Only
                    // fractions 0.08 to 0.97 are worked, which keeps clear of both joints.
                    float tt0 = Vector3.Dot(w, axis) / segLen;
                    if (tt0 < 0.08f || tt0 > 0.97f) continue;
                    Vector3 rad = w - axis * (tt0 * segLen);
                    float d = rad.magnitude;
                    // Points more than 0.19 unit from the axis are not treated as sleeve and are
                    // ignored.
                    if (d > 0.19f * unit) continue;
                    cv.Add(i); tt.Add(tt0); rr.Add(d);
                    // The segment is split into twelve equal bands, and the band index is the
                    // fraction times 12; for example, tt0 = 0.5 falls in band 6.
                    byT[Mathf.Clamp((int)(tt0 * 12f), 0, 11)].Add(d);
                }
                float[] bandScale = new float[12];
                for (int t = 0; t < 12; t++)
                {
                    // A factor of 1 means no change. A band needs at least 8 samples to get a
                    // median, so bands with few vertices are not shrunk on their own.
                    bandScale[t] = 1f;
                    if (byT[t].Count >= 8)
                    {
                        byT[t].Sort();
                        float med = byT[t][byT[t].Count / 2];
                        // The median is the upper one for even counts. For example, with warp at
                        // 0.10 unit and a band median of 0.125 unit, the factor is 0.8, which
                        // draws that band's median onto the target.
                        if (med > warp) bandScale[t] = warp / med;
                    }
                }
                // Each pass applies a 1-2-1 kernel and repeats the end bands. A single band at 0.8
                // between bands at 1 becomes 0.9 after one pass, and its neighbours become 0.95.
                for (int pass = 0; pass < 2; pass++)          // smooth along the limb
                {
                    // Each pass reads from a copy, so values changed in a pass do not feed back
                    // into the same pass.
                    var prev = (float[])bandScale.Clone();
                    for (int t = 0; t < 12; t++)
                        bandScale[t] = (prev[Mathf.Max(0, t - 1)] + 2f * prev[t] + prev[Mathf.Min(11, t + 1)]) * 0.25f;
                }
                for (int k = 0; k < cv.Count; k++)
                {
                    // pos places the vertex between band centres, so factors are interpolated
                    // rather than jumping at band borders.
                    float pos = tt[k] * 12f - 0.5f;                   // fade at the ends
                    int fl = Mathf.Clamp(Mathf.FloorToInt(pos), 0, 11);
                    int ce = Mathf.Min(11, fl + 1);
                    float fr = Mathf.Lerp(bandScale[fl], bandScale[ce], Mathf.Clamp01(pos - fl));
                    // edge rises from 0 at fraction 0.08 to 1 at 0.22, and falls from 1 at 0.85 to
                    // 0 at 0.97. After the smoothstep on the next line, vertices near either joint
                    // keep their radius.
                    float edge = Mathf.Clamp01((tt[k] - 0.08f) / 0.14f)
                        * Mathf.Clamp01((0.97f - tt[k]) / 0.12f);
                    fr = Mathf.Lerp(1f, fr, edge * edge * (3f - 2f * edge));
                    // Factors within half a percent of 1 are skipped, so vertices that would
                    // barely move are not moved or counted.
                    if (fr > 0.995f) continue;
                    int i = cv[k];
                    Vector3 w = v[i] - A;
                    Vector3 ax = axis * Vector3.Dot(w, axis);
                    Vector3 rad = w - ax;
                    // Only the radial part is scaled and the position along the bone is kept, so
                    // the sleeve draws in toward the axis without sliding along it.
                    v[i] = A + ax + rad * fr;
                    vmoved++;
                    // warpMax records the largest inward shift, which the log reports as that
                    // shift divided by unit, times 100.
                    warpMax = Mathf.Max(warpMax, rad.magnitude * (1f - fr));
                }
            }
            // If neither side moved anything, no copy is made. Bones missing on both sides also
            // end here.
            if (vmoved == 0) return null;
            Mesh m = UnityEngine.Object.Instantiate(src);
            m.name = src.name;
            m.vertices = v;
            m.RecalculateBounds();
            Plugin.Log.LogInfo("Bracer fit: " + src.name + ": " + vmoved
                + " upper-arm sleeve vertices drawn in round the arm (most "
                + (warpMax / unit * 100f).ToString("0.0") + " cm).");
            return m;
        }

        /// <summary>
        /// For each side, works out one radial offset per vertex on the ForeArm-to-Hand segment.
        /// The offset always includes a wrist opening and, when huldr is set, adds a cuff pull, an
        /// elbow taper and a forearm widening. Huldr meshes then also go through GuardSmooth and
        /// ElbowFill. Returns null when nothing moved.
        /// </summary>
        private static Mesh Build(Mesh src, Transform[] bones, bool huldr)
        {
            if (!src.isReadable) return null;
            Matrix4x4[] bp = src.bindposes;
            BoneWeight[] bw = src.boneWeights;
            Vector3[] v = src.vertices;
            int n = v.Length;

            int iHips = Find(bones, "Hips"), iNeck = Find(bones, "Neck");
            if (iHips < 0 || iNeck < 0 || bw == null || bw.Length != n) return null;
            Func<int, Vector3> R = (i) => bp[i].inverse.MultiplyPoint3x4(Vector3.zero);
            float unit = (R(iNeck) - R(iHips)).magnitude / 0.698f;
            int nsend = 0, nwidened = 0, npulled = 0;

            foreach (string side in new[] { "Left", "Right" })
            {
                // Here iUp is the ForeArm bone and iLow the Hand bone, so the axis runs from the
                // elbow head to the wrist head.
                int iUp = Find(bones, side + "ForeArm"), iLow = Find(bones, side + "Hand");
                if (iUp < 0 || iLow < 0) continue;
                Vector3 A = R(iUp);
                Vector3 axis = R(iLow) - A; float segLen = axis.magnitude;
                if (segLen < 1e-5f) continue;
                axis /= segLen;

                // (t, radial distance, guard weight) for the limb population
                var cv = new List<int>();
                List<float> tt = new List<float>(), rr = new List<float>(), own = new List<float>();
                for (int i = 0; i < n; i++)
                {
                    BoneWeight b = bw[i];
                    float o = 0f;
                    if (b.boneIndex0 == iUp || b.boneIndex0 == iLow) o += b.weight0;
                    if (b.boneIndex1 == iUp || b.boneIndex1 == iLow) o += b.weight1;
                    if (b.boneIndex2 == iUp || b.boneIndex2 == iLow) o += b.weight2;
                    if (b.boneIndex3 == iUp || b.boneIndex3 == iLow) o += b.weight3;
                    // Guard weight is the vertex's combined weight on the forearm and hand bones.
                    // Huldr meshes accept 0.15 or more; the others need 0.5.
                    if (o < (huldr ? 0.15f : 0.5f)) continue;                      // the sleeve's own bones
                    Vector3 w = v[i] - A;
                    float t = Vector3.Dot(w, axis);
                    // t is a distance along the axis, not a fraction. Vertices are kept from 0.1
                    // unit (Huldr) or 0.04 unit before the elbow head up to 0.06 unit past the
                    // wrist head.
                    if (t < (huldr ? -0.1f : -0.04f) * unit || t > segLen + 0.06f * unit) continue;
                    cv.Add(i); tt.Add(t); rr.Add((w - axis * t).magnitude); own.Add(o);
                }
                if (cv.Count == 0) continue;
                // Bins are 0.02 unit wide and start at -0.1 unit, so they cover everything up to
                // segLen + 0.06 unit. For segLen = 0.25 unit, this gives ceil(20.5) + 1 = 22 bins.
                int nT = Mathf.CeilToInt((segLen + 0.16f * unit) / (0.02f * unit)) + 1;
                var byT = new List<float>[nT];
                for (int t = 0; t < nT; t++) byT[t] = new List<float>();
                for (int k = 0; k < cv.Count; k++)
                {
                    // Adding 0.1 unit to t moves the range so it starts at bin 0; for example, a
                    // vertex at t = 0 lands in bin 5.
                    int bin = Mathf.Clamp(Mathf.FloorToInt((tt[k] + 0.1f * unit) / (0.02f * unit)), 0, nT - 1);
                    byT[bin].Add(rr[k]);
                }
                var med = new float[nT];                     // -1: no data
                for (int t = 0; t < nT; t++)
                {
                    // An empty bin holds -1, which the checks below treat as having no value. Any
                    // other bin holds its median radius, the upper one for even counts.
                    if (byT[t].Count == 0) { med[t] = -1f; continue; }
                    byT[t].Sort();
                    med[t] = byT[t][byT[t].Count / 2];
                }
                for (int k = 0; k < cv.Count; k++)
                {
                    int i = cv[k];
                    float t = tt[k], r = rr[k];
                    Vector3 rad = v[i] - A - axis * t;
                    // A vertex on the axis has no radial direction, so it is left alone.
                    if (rad.sqrMagnitude < 1e-12f) continue;
                    rad.Normalize();
                    float delta = 0f;

                    float left = segLen - t;                     // near the hand end
                    // Wrist opening: within 0.06 unit of the hand head the vertex is pushed out
                    // linearly, reaching 0.009 unit at the head and staying at that past it. At
                    // 0.03 unit before the head the push is 0.0045 unit.
                    if (left < 0.06f * unit)
                        delta += 0.009f * unit * (1f - Mathf.Clamp01(left / (0.06f * unit)));

                    // Huldr cuff: before huldr.cuffreach of the segment (default 0.65), any vertex
                    // more than huldr.cuff (default 0.003 unit) above its bin's median is pulled
                    // back toward that median.
                    if (huldr && t < Dev.Get("huldr.cuffreach", 0.65f) * segLen)
                    {
                        int bin = Mathf.Clamp(Mathf.FloorToInt((t + 0.1f * unit) / (0.02f * unit)), 0, nT - 1);
                        float blend = Dev.Get("huldr.cuff", 0.003f) * unit;        // 0.3 cm
                        if (med[bin] > 0f && r > med[bin] + blend)
                        {
                            // The pull is the excess, capped at 0.025 unit, and it fades to zero
                            // over the last 0.12 of the segment before the reach limit. For
                            // example, a vertex 0.013 unit above the median, well before the
                            // limit, is pulled in by 0.010 unit.
                            float pull = Mathf.Min(r - med[bin] - blend, 0.025f * unit)    // 2.5 cm at most
                                * Mathf.Clamp01((Dev.Get("huldr.cuffreach", 0.65f) * segLen - t) / (0.12f * segLen));
                            delta -= pull; npulled++;
                        }
                    }

                    // Huldr guard taper at the elbow end
                    if (huldr && Dev.Get("huldr.taper", 1f) > 0f && t > -0.1f * unit && t < 0.02f * unit)
                    {
                        // ri is the bin for t between 0.02 and 0.04 unit, just past the elbow end:
                        // (0.03 + 0.1) / 0.02 = 6.5, which floors to 6.
                        int ri = Mathf.Clamp(Mathf.FloorToInt((0.03f * unit + 0.1f * unit) / (0.02f * unit)), 0, nT - 1);
                        // ar = 0 is the first bin, from 0.1 to 0.08 unit before the elbow head;
                        // its median is used as the elbow radius.
                        int ar = 0;
                        // The allowed radius is that median widened by huldr.forewide, with
                        // negative settings counted as zero. An empty bin gives -1, so the value
                        // is negative and fails the check below.
                        float maxTarget = med[ri] * (1f + Mathf.Max(0f, Dev.Get("huldr.forewide", 0.15f)));
                        float elbow = med[ar];
                        if (maxTarget > 0f && elbow > 0f && elbow > maxTarget)
                        {
                            // s is 0 at t = 0.02 unit and 1 at t = -0.1 unit, after smoothstep.
                            // The target therefore climbs from 0.004 unit above the allowed radius
                            // to the elbow median further back.
                            float s = Mathf.Clamp01((0.02f * unit - t) / (0.12f * unit));
                            s = s * s * (3f - 2f * s);
                            float target = Mathf.Lerp(maxTarget + 0.004f * unit, elbow, s);
                            if (r + delta > target)
                            {
                                // The vertex is pulled to the target, but by no more than
                                // huldr.taperpull (default 0.035 unit). The check uses r + delta,
                                // so moves from earlier steps count.
                                delta -= Mathf.Min(r + delta - target, Dev.Get("huldr.taperpull", 0.035f) * unit);
                                npulled++;
                            }
                        }
                    }

                    // forearm widening, faded in at the elbow end, out past
                    // the middle of the forearm and by the guard weight
                    if (huldr)
                    {
                        float fw = Dev.Get("huldr.forewide", 0.15f);
                        if (fw > 0f)
                        {
                            // end rises from 0 at t = -0.1 unit to 1 at -0.02 unit. midW is 1 up
                            // to 0.45 of the segment and 0 from 0.85 on. hugW rises from 0 at
                            // guard weight 0.15 to 1 at 0.30.
                            float end = Mathf.Clamp01((t + 0.1f * unit) / (0.08f * unit));
                            end = end * end * (3f - 2f * end);
                            float midW = 1f - Mathf.Clamp01((t - 0.45f * segLen) / (0.4f * segLen));
                            midW = midW * midW * (3f - 2f * midW);
                            float hugW = Mathf.Clamp01((own[k] - 0.15f) / 0.15f);
                            // The widening grows with the current radius. With r + delta = 0.05
                            // unit, fw = 0.15 and all weights at 1, it adds 0.0075 unit.
                            float widen = (r + delta) * fw * end * midW * hugW;
                            if (widen > 1e-6f) { delta += widen; nwidened++; }
                        }
                    }

                    // Net offsets below 1e-6 are dropped, and only outward net moves are counted
                    // in nsend.
                    if (Mathf.Abs(delta) < 1e-6f) continue;
                    // The move runs along the unit radial direction at a fixed t, so distances
                    // along the bone are kept.
                    v[i] += rad * delta;
                    if (delta > 0f) { nsend++; }
                }
            }

            // guard smoothing and elbow fill (Huldr only)
            int vsmooth = 0;
            // Both steps run after the per-vertex offsets and work on the moved positions in v.
            // Each has its own handler, so a failure in one does not stop the other from running.
            if (huldr && Dev.Get("huldr.guardsmooth", 1f) > 0f)
            {
                try
                {
                    vsmooth = GuardSmooth(v, src.triangles, bw, bp, bones, unit);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Bracer fit: guard smoothing: " + ex.GetType().Name + ": " + ex.Message);
                }
                try
                {
                    // ElbowFill only runs when guard smoothing is switched on. Its count is added
                    // to vsmooth, so the normal repair below also covers it.
                    if (Dev.Get("huldr.elbowfill", 1f) > 0f)
                        vsmooth += ElbowFill(v, bw, bp, bones, unit);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Bracer fit: elbow fill: " + ex.GetType().Name + ": " + ex.Message);
                }
            }

            // When nothing changed, null is returned, and Apply caches it so the mesh is not tried
            // again.
            if (nsend + npulled + nwidened + vsmooth == 0) return null;
            Mesh m = UnityEngine.Object.Instantiate(src);
            m.name = src.name;
            m.vertices = v;
            m.RecalculateBounds();
            // Normals are only reworked after smoothing or filling. The per-vertex offsets alone
            // keep the normals copied from the source.
            if (vsmooth > 0)
            {
                Vector3[] n0 = src.normals;
                Vector3[] srcV = src.vertices;
                if (n0 != null && n0.Length == n && Dev.Get("bracer.carry", 1f) > 0f)
                {
                    CarryNormals(m, srcV, v, n0, src.triangles);
                    n0 = null;
                }
                else
                    m.RecalculateNormals();     // normals belong with the smoothed surface
                Vector3[] nv = m.normals;
                // Same seam averaging as in NorseArms: moved vertices share one normal per rounded
                // position, and unmoved ones keep their source normal.
                if (n0 != null && n0.Length == n)
                {
                    var acc = new Dictionary<Vector3Int, Vector3>();
                    for (int i = 0; i < n; i++)
                    {
                        if ((v[i] - srcV[i]).sqrMagnitude < 1e-12f) continue;
                        var key = new Vector3Int(Mathf.RoundToInt(v[i].x * 1e5f),
                            Mathf.RoundToInt(v[i].y * 1e5f), Mathf.RoundToInt(v[i].z * 1e5f));
                        Vector3 a; acc.TryGetValue(key, out a);
                        acc[key] = a + nv[i];
                    }
                    for (int i = 0; i < n; i++)
                    {
                        if ((v[i] - srcV[i]).sqrMagnitude < 1e-12f) { nv[i] = n0[i]; continue; }
                        var key = new Vector3Int(Mathf.RoundToInt(v[i].x * 1e5f),
                            Mathf.RoundToInt(v[i].y * 1e5f), Mathf.RoundToInt(v[i].z * 1e5f));
                        Vector3 a = acc[key];
                        nv[i] = (a.sqrMagnitude > 1e-12f && Vector3.Dot(a, n0[i]) > -0.2f * a.magnitude)
                            ? a.normalized : n0[i];
                    }
                    m.normals = nv;
                }
            }
            Plugin.Log.LogInfo("Bracer fit: " + src.name + ": " + nsend + " vertices of the sleeve ends opened out at the wrists; "
                + npulled + " jutting vertices at the elbow end of the guards drawn back"
                + (nwidened > 0 ? "; " + nwidened + " forearm vertices widened" : "")
                + (vsmooth > 0 ? "; " + vsmooth + " guard vertices smoothed" : "") + ".");
            return m;

        }

        /// surround blend on the guard's radial distance, shared by the
        /// bracer fit and the Norse arm smoothing: radii binned by position
        /// along the bone and angle round it, gaps filled, a lightly and a
        /// broadly blurred map compared, optionally evened over the middle
        /// band, then a few easing passes over the connected surface.
        /// Mutates v in place; returns moved-vertex count.
        private static int GuardSmooth(Vector3[] v, int[] tris, BoneWeight[] bw, Matrix4x4[] bp, Transform[] bones, float unit,
            string boneA = "ForeArm", string boneB = "Hand", float tA = -0.12f, float tBextra = 0.04f, bool even = true,
            float kDefault = 0.18f, float ownMin = 0.15f)
        {
            // The defaults fit the Huldr forearm guard: ForeArm to Hand, from 0.12 unit before the
            // elbow to 0.04 unit past the wrist, with the even band on, a radius limit of 0.18 and
            // a guard weight of at least 0.15.
            int vmoved = 0;
            Func<int, Vector3> R = (i) => bp[i].inverse.MultiplyPoint3x4(Vector3.zero);
            // capR limits how far outside the smoothed target a vertex may end up: huldr.guardcap
            // times unit (default 0.012 unit).
            float capR = Dev.Get("huldr.guardcap", 0.012f) * unit;
            // huldr.guardk overrides the limit only for the forearm segment; other segments use
            // the given kDefault.
            float k = boneA == "ForeArm" ? Dev.Get("huldr.guardk", kDefault) : kDefault;
            // Welds vertices by position rounded to 1e-5 mesh units. ovar maps each vertex to its
            // welded point, so seam copies share neighbours and move together.
            var dict = new Dictionary<Vector3Int, int>();
            var ovar = new int[v.Length];
            for (int i = 0; i < v.Length; i++)
            {
                var key = new Vector3Int(Mathf.RoundToInt(v[i].x * 1e5f),
                    Mathf.RoundToInt(v[i].y * 1e5f), Mathf.RoundToInt(v[i].z * 1e5f));
                int o;
                if (!dict.TryGetValue(key, out o)) { o = dict.Count; dict[key] = o; }
                ovar[i] = o;
            }
            int nOwn = dict.Count;
            var adj = new List<int>[nOwn];
            // Neighbour lists come from triangle edges between welded points. An edge shared by
            // two triangles is listed twice and so counts double in the easing average. Points
            // with no edge keep a null list.
            for (int f = 0; f + 2 < tris.Length; f += 3)
                for (int i = 0; i < 3; i++)
                {
                    int a = ovar[tris[f + i]], b = ovar[tris[f + (i + 1) % 3]];
                    if (a == b) continue;
                    (adj[a] ?? (adj[a] = new List<int>())).Add(b);
                    (adj[b] ?? (adj[b] = new List<int>())).Add(a);
                }

            foreach (string side in new[] { "Left", "Right" })
            {
                int iUp = Find(bones, side + boneA), iLow = Find(bones, side + boneB);
                if (iUp < 0 || iLow < 0) continue;
                Vector3 A = R(iUp);
                Vector3 axis = R(iLow) - A; float segLen = axis.magnitude;
                if (segLen < 1e-5f) continue;
                axis /= segLen;
                // u0 and zu form a frame around the axis for measuring angles. u0 is the cross
                // product with the forward direction, or with up when the axis is almost parallel
                // to forward.
                Vector3 u0 = Vector3.Cross(axis, Vector3.forward);
                if (u0.sqrMagnitude < 1e-6f) u0 = Vector3.Cross(axis, Vector3.up);
                u0.Normalize(); Vector3 zu = Vector3.Cross(axis, u0);

                var ownW = new float[v.Length];
                for (int i = 0; i < v.Length; i++)
                {
                    BoneWeight b = bw[i];
                    float o = 0f;
                    if (b.boneIndex0 == iUp || b.boneIndex0 == iLow) o += b.weight0;
                    if (b.boneIndex1 == iUp || b.boneIndex1 == iLow) o += b.weight1;
                    if (b.boneIndex2 == iUp || b.boneIndex2 == iLow) o += b.weight2;
                    if (b.boneIndex3 == iUp || b.boneIndex3 == iLow) o += b.weight3;
                    ownW[i] = o;
                }
                float tLo = tA * unit, tHi = segLen + tBextra * unit;
                // Cells are 0.005 unit long along the bone and 10 degrees around it (36 sectors),
                // and a side with fewer than four length cells is skipped. For the Norse call with
                // segLen = 0.3 unit, the span is 0.23 unit, giving 46 cells.
                float dBin = 0.005f * unit;
                int nBin = Mathf.CeilToInt((tHi - tLo) / dBin);
                if (nBin < 4) continue;
                var cell = new List<float>[nBin, 36];
                var pt = new float[v.Length];
                var pphi = new float[v.Length];
                var prad = new float[v.Length];
                var validV = new bool[v.Length];
                for (int i = 0; i < v.Length; i++)
                {
                    // Only vertices with at least ownMin weight, strictly inside the t range and
                    // off the axis enter the grid. validV marks them for the later passes.
                    if (ownW[i] < ownMin) continue;          // guard vertices
                    Vector3 w = v[i] - A;
                    float t = Vector3.Dot(w, axis);
                    if (t <= tLo || t >= tHi) continue;
                    Vector3 rad = w - axis * t;
                    float r = rad.magnitude;
                    if (r < 1e-6f) continue;
                    validV[i] = true;
                    pt[i] = t; prad[i] = r;
                    pphi[i] = Mathf.Atan2(Vector3.Dot(rad, zu), Vector3.Dot(rad, u0));
                    int bin = Mathf.Clamp((int)((t - tLo) / dBin), 0, nBin - 1);
                    // Angles from -pi to pi map onto sectors 0 to 35; an angle of exactly pi would
                    // give 36 and wraps to 0.
                    int bphi = (((int)((pphi[i] + Mathf.PI) / (2f * Mathf.PI) * 36f)) % 36 + 36) % 36;
                    var li = cell[bin, bphi];
                    if (li == null) cell[bin, bphi] = li = new List<float>();
                    li.Add(r);
                }
                var med = new float[nBin, 36];
                var has = new bool[nBin, 36];
                for (int t = 0; t < nBin; t++)
                    for (int bi = 0; bi < 36; bi++)
                    {
                        var li = cell[t, bi];
                        if (li == null) continue;
                        li.Sort();
                        // Each cell holds the 75th-percentile radius, at index (count - 1) * 0.75
                        // rounded down. With five radii, the fourth smallest is used, which leans
                        // toward the outer surface.
                        med[t, bi] = li[(int)(0.75f * (li.Count - 1))];
                        has[t, bi] = true;
                    }
                // Empty cells are filled with the mean of their filled neighbours (clamped along
                // the bone, wrapped around it). The fill grows by one cell per round for up to 40
                // rounds, and the copies keep a round from reading its own fills.
                for (int it = 0; it < 40; it++)
                {
                    bool missing = false;
                    var m2 = (float[,])med.Clone();
                    var h2 = (bool[,])has.Clone();
                    for (int t = 0; t < nBin; t++)
                        for (int bi = 0; bi < 36; bi++)
                        {
                            if (has[t, bi]) continue;
                            missing = true;
                            float s = 0; int c = 0;
                            if (t > 0 && has[t - 1, bi]) { s += med[t - 1, bi]; c++; }
                            if (t < nBin - 1 && has[t + 1, bi]) { s += med[t + 1, bi]; c++; }
                            if (has[t, (bi + 1) % 36]) { s += med[t, (bi + 1) % 36]; c++; }
                            if (has[t, (bi + 36 - 1) % 36]) { s += med[t, (bi + 36 - 1) % 36]; c++; }
                            if (c > 0) { m2[t, bi] = s / c; h2[t, bi] = true; }
                        }
                    med = m2; has = h2;
                    if (!missing) break;
                }
                // baseM, only lightly blurred, stands for the local surface. target, blurred over
                // 6 cells along the bone and 2.5 sectors around it, is the even surface that
                // vertices are scaled toward by the ratio of the two.
                var baseM = Blur(med, nBin, 36, 1.0f, 1.0f);
                var target = Blur(med, nBin, 36, 6f, 2.5f);
                // even band: the middle of the segment blended toward one
                // median ring, faded in and out at the band's ends
                if (even && Dev.Get("huldr.guardeven", 1f) > 0f)
                {
                    // guardta and guardtb give the band as fractions of the segment (defaults 0.12
                    // and 0.92), and rfade is 6% of the segment.
                    float ringLo = Dev.Get("huldr.guardta", 0.12f) * segLen;
                    float ringHi = Dev.Get("huldr.guardtb", 0.92f) * segLen;
                    float rfade = 0.06f * segLen;
                    var evenRing = new float[1, 36];
                    for (int bi = 0; bi < 36; bi++)
                    {
                        // For each sector, the median over the band's length cells becomes one
                        // ring value. If any sector has no cells in the band, the whole even band
                        // is dropped.
                        var cand = new List<float>();
                        for (int it = 0; it < nBin; it++)
                        {
                            float t = tLo + (it + 0.5f) * dBin;
                            if (t >= ringLo && t <= ringHi) cand.Add(med[it, bi]);
                        }
                        if (cand.Count == 0) { evenRing = null; break; }
                        cand.Sort();
                        evenRing[0, bi] = cand[cand.Count / 2];
                    }
                    if (evenRing != null)
                    {
                        // A sigma of 0.01 along the single row gives neighbour weights that
                        // vanish, so only the 2.5-sector blur around the ring has any effect.
                        var evenBase = Blur(evenRing, 1, 36, 0.01f, 2.5f);
                        for (int it = 0; it < nBin; it++)
                        {
                            float t = tLo + (it + 0.5f) * dBin;
                            // eb climbs from 0 at rfade before the band start to 1 at the start,
                            // stays at 1 across the band, and falls to 0 at rfade past its end.
                            // target is blended toward the ring by this smoothstepped weight.
                            float eb = Mathf.Clamp01(Mathf.Min((t - ringLo + rfade) / rfade, (ringHi + rfade - t) / rfade));
                            eb = eb * eb * (3f - 2f * eb);
                            if (eb <= 0f) continue;
                            for (int bi = 0; bi < 36; bi++) target[it, bi] = Mathf.Lerp(target[it, bi], evenBase[0, bi], eb);
                        }
                        // When the even band is applied, the limit rises to at least
                        // huldr.guardevenk (default 0.3). k is shared across sides, so it stays
                        // raised for the next side too.
                        k = Mathf.Max(k, Dev.Get("huldr.guardevenk", 0.3f));
                    }
                }
                int movedR = 0;
                for (int i = 0; i < v.Length; i++)
                {
                    if (!validV[i]) continue;
                    // ft and fphi are measured from cell centres, so Bil interpolates between the
                    // four nearest cells; sectors wrap and length cells clamp.
                    float ft = (pt[i] - tLo) / dBin - 0.5f;
                    float fphi = (pphi[i] + Mathf.PI) / (2f * Mathf.PI) * 36f - 0.5f;
                    int t0 = Mathf.Clamp(Mathf.FloorToInt(ft), 0, nBin - 1), t1 = Mathf.Min(t0 + 1, nBin - 1);
                    float wt = Mathf.Clamp01(ft - Mathf.Floor(ft));
                    int b0 = ((Mathf.FloorToInt(fphi) % 36) + 36) % 36, b1 = (b0 + 1) % 36;
                    float wp = fphi - Mathf.Floor(fphi);
                    float mb = Bil(baseM, t0, t1, b0, b1, wt, wp);
                    if (mb <= 1e-6f) continue;
                    float mt = Bil(target, t0, t1, b0, b1, wt, wp);
                    // For example, mb = 0.060 unit and mt = 0.054 unit give a ratio of 0.9, which
                    // is inside the default limit of 1 ± 0.18.
                    float ratio = Mathf.Clamp(mt / mb, 1f - k, 1f + k);
                    // skin fades the move in as the guard weight climbs to 0.25 above ownMin, and
                    // fades it out within 0.03 unit of either t limit. This lets the edges of the
                    // worked area join the untouched mesh.
                    float skin = Mathf.Clamp01((ownW[i] - ownMin) / 0.25f) * Mathf.Clamp01((pt[i] - tLo) / (0.03f * unit))
                        * Mathf.Clamp01((tHi - pt[i]) / (0.03f * unit));
                    float newR = prad[i] * (1f + (ratio - 1f) * skin);
                    // pull-outs capped just above the smoothed target
                    if (newR > mt + capR) newR = Mathf.Lerp(newR, mt + capR, skin);
                    if (Mathf.Abs(newR - prad[i]) < 1e-6f * unit) continue;
                    Vector3 w = v[i] - A;
                    Vector3 rad = (w - axis * pt[i]) / prad[i];
                    // The vertex keeps its t and its angle; only its distance from the axis
                    // changes.
                    v[i] = A + axis * pt[i] + rad * newR;
                    movedR++;
                }
                int pulled = 0;
                {
                    // Easing only works on welded points that have a guard vertex in range with a
                    // weight of at least 0.5.
                    bool[] hugS = new bool[nOwn];
                    for (int i = 0; i < v.Length; i++)
                        if (validV[i] && ownW[i] >= 0.5f) hugS[ovar[i]] = true;
                    for (int p = 0; p < 4; p++)
                    {
                        var um = new float[nOwn];
                        var ut = new float[nOwn];
                        // um holds each welded point's current radius about this side's axis,
                        // measured after the grid step. Copies of a point lie at nearly the same
                        // position, so it does not matter which one is read last.
                        for (int i = 0; i < v.Length; i++)
                        {
                            Vector3 w = v[i] - A;
                            float t = Vector3.Dot(w, axis);
                            ut[ovar[i]] = t;
                            um[ovar[i]] = (w - axis * t).magnitude;
                        }
                        var avg = new float[nOwn]; var has2 = new bool[nOwn];
                        for (int oi = 0; oi < nOwn; oi++)
                        {
                            if (!hugS[oi] || adj[oi] == null) continue;
                            float s = 0;
                            foreach (int o2 in adj[oi]) s += um[o2];
                            s /= adj[oi].Count;
                            // A point whose radius differs from its neighbours' mean by more than
                            // huldr.guardease (default 0.008 unit) moves 60% of the way toward
                            // that mean. For example, a radius of 0.060 against a mean of 0.050
                            // unit becomes 0.054.
                            if (Mathf.Abs(s - um[oi]) > Dev.Get("huldr.guardease", 0.008f) * unit)
                            { avg[oi] = um[oi] + 0.6f * (s - um[oi]); has2[oi] = true; }
                        }
                        for (int i = 0; i < v.Length; i++)
                        {
                            int oi = ovar[i];
                            if (!has2[oi] || !validV[i] || ownW[i] < 0.5f) continue;
                            Vector3 w = v[i] - A;
                            float t = Vector3.Dot(w, axis);
                            Vector3 rad = w - axis * t;
                            float r = rad.magnitude;
                            if (r < 1e-6f) continue;
                            // Every qualifying copy of the point gets the same radius at its own
                            // t, so seams stay closed. pulled counts each move, so one vertex can
                            // be counted up to four times.
                            v[i] = A + axis * t + rad * (avg[oi] / r);
                            pulled++;
                        }
                    }
                }
                Plugin.Log.LogInfo("Bracer fit: " + side + " guard: " + movedR + " vertices smoothed, "
                    + pulled + " eased.");
                vmoved += movedR + pulled;
            }
            return vmoved;
        }

        /// elbow fill: over the upper arm, elbow and forearm, the outer
        /// radius per ring and angle is blended between the ring at
        /// huldr.elbows0 and the ring at huldr.elbowsb (plus a small gap)
        /// across the band huldr.elbows0..huldr.elbows1, and the vertices
        /// are scaled radially toward that target.
        private static int ElbowFill(Vector3[] v, BoneWeight[] bw, Matrix4x4[] bp, Transform[] bones, float unit)
        {
            int n = v.Length;
            int nmoved = 0;
            int nRings = 20;
            // lA0..lA1 is the band and lSB the source ring, both on an arm scale where 0 is the
            // Arm head, 1 the ForeArm head and 2 the Hand head. lK limits the radius change, and
            // elbowAir adds a small gap to the source ring.
            float lA0 = Dev.Get("huldr.elbows0", 0.45f);
            float lA1 = Dev.Get("huldr.elbows1", 1.06f);
            float lK = Dev.Get("huldr.elbowk", 0.3f);
            float lSB = Dev.Get("huldr.elbowsb", 1.2f);
            float elbowAir = Dev.Get("huldr.elbowgap", 0.003f) * unit;

            Func<int, Vector3> R = (i) => bp[i].inverse.MultiplyPoint3x4(Vector3.zero);
            foreach (string side in new[] { "Left", "Right" })
            {
                int iUpA = Find(bones, side + "Arm"), iUp = Find(bones, side + "ForeArm"),
                    iLow = Find(bones, side + "Hand");
                if (iUpA < 0 || iUp < 0 || iLow < 0) continue;
                Vector3 Ra = R(iUpA), Bo = R(iUp), Bu = R(iLow);   // arm / elbow / wrist bone heads
                float V = (Bo - Ra).magnitude, vk = (Bu - Bo).magnitude;
                if (V < 1e-5f || vk < 1e-5f) continue;
                Vector3 u = (Bo - Ra) / V, vv = (Bu - Bo) / vk;
                // zu is perpendicular to the sum of the upper-arm and forearm directions, which
                // gives both limbs one shared angle reference across the bend. Up replaces forward
                // when that sum lines up with forward.
                Vector3 zu = Vector3.Cross(u + vv, Vector3.forward);
                if (zu.sqrMagnitude < 1e-8f) zu = Vector3.Cross(u + vv, Vector3.up);
                zu.Normalize();

                var ownA = new float[n];
                var ta = new float[n];
                var phia = new float[n];
                var radA = new float[n];
                var basepA = new Vector3[n];
                var coverA = new bool[n];
                var covered = new float[nRings, 36];
                var holdA = new bool[nRings, 36];
                for (int i = 0; i < n; i++)
                {
                    BoneWeight bwt = bw[i];
                    float o = 0f;
                    // ownA is the combined weight on the upper-arm, forearm and hand bones; only
                    // vertices above 0.5 are worked.
                    if (bwt.boneIndex0 == iUpA || bwt.boneIndex0 == iUp || bwt.boneIndex0 == iLow) o += bwt.weight0;
                    if (bwt.boneIndex1 == iUpA || bwt.boneIndex1 == iUp || bwt.boneIndex1 == iLow) o += bwt.weight1;
                    if (bwt.boneIndex2 == iUpA || bwt.boneIndex2 == iUp || bwt.boneIndex2 == iLow) o += bwt.weight2;
                    if (bwt.boneIndex3 == iUpA || bwt.boneIndex3 == iUp || bwt.boneIndex3 == iLow) o += bwt.weight3;
                    ownA[i] = o;
                    if (o <= 0.5f) continue;
                    float t1 = Vector3.Dot(v[i] - Bo, vv);
                    float t2 = Vector3.Dot(v[i] - Ra, u);
                    Vector3 basep, dir; float ta0;
                    // A vertex past the elbow along the forearm is measured on the forearm line;
                    // otherwise it is measured on the upper-arm line. For example, a point 0.2 of
                    // the forearm length past the elbow gets ta = 1.2.
                    if (t1 > 0f) { dir = vv; basep = Bo + vv * t1; ta0 = 1f + t1 / vk; }
                    else { dir = u; basep = Ra + u * t2; ta0 = t2 / V; }
                    // Only ta between 0.35 and 1.35 is kept, which matches the 20 rings of 0.05
                    // each. Radii above 0.13 unit are left out.
                    if (ta0 <= 0.35f || ta0 >= 1.35f) continue;
                    Vector3 radv = v[i] - basep;
                    float rr = radv.magnitude;
                    if (rr < 1e-6f || rr > 0.13f * unit) continue;     // skin only
                    // The reference is zu made perpendicular to the local limb direction, so angle
                    // zero lies in the same plane on both sides of the elbow.
                    Vector3 pRef = zu - dir * Vector3.Dot(dir, zu);
                    pRef.Normalize();
                    Vector3 zh = Vector3.Cross(dir, pRef);
                    float phia0 = Mathf.Atan2(Vector3.Dot(radv, zh), Vector3.Dot(radv, pRef));
                    coverA[i] = true;
                    ta[i] = ta0; phia[i] = phia0; radA[i] = rr; basepA[i] = basep;
                    int tb = Mathf.Clamp((int)((ta0 - 0.35f) / 0.05f), 0, nRings - 1);
                    int pb = (((int)((phia0 + Mathf.PI) / (2f * Mathf.PI) * 36f)) % 36 + 36) % 36;
                    // Each ring-and-sector cell keeps the largest radius seen, which is the outer
                    // surface of the arm at that spot.
                    if (!holdA[tb, pb] || rr > covered[tb, pb])
                    {
                        covered[tb, pb] = rr; holdA[tb, pb] = true;
                    }
                }
                // Gaps are filled from neighbours the same way as in GuardSmooth, for up to 30
                // rounds.
                for (int it = 0; it < 30; it++)
                {
                    bool missing = false;
                    var cv = (float[,])covered.Clone();
                    var hv = (bool[,])holdA.Clone();
                    for (int t = 0; t < nRings; t++)
                        for (int bi = 0; bi < 36; bi++)
                        {
                            if (holdA[t, bi]) continue;
                            missing = true;
                            float s = 0f; int c = 0;
                            if (t > 0 && holdA[t - 1, bi]) { s += covered[t - 1, bi]; c++; }
                            if (t < nRings - 1 && holdA[t + 1, bi]) { s += covered[t + 1, bi]; c++; }
                            if (holdA[t, (bi + 1) % 36]) { s += covered[t, (bi + 1) % 36]; c++; }
                            if (holdA[t, (bi + 36 - 1) % 36]) { s += covered[t, (bi + 36 - 1) % 36]; c++; }
                            if (c > 0) { cv[t, bi] = s / c; hv[t, bi] = true; }
                        }
                    covered = cv; holdA = hv;
                    if (!missing) break;
                }
                var baseR = Blur(covered, nRings, 36, 0.7f, 1.5f);
                // iRingHi is the ring nearest ta = lA0, and iRingLo the ring nearest ta = lSB;
                // both are clamped into the grid.
                int iRingHi = Mathf.Clamp(Mathf.RoundToInt((lA0 - 0.35f) / 0.05f - 0.5f), 0, nRings - 1);
                int iRingLo = Mathf.Clamp(Mathf.RoundToInt((lSB - 0.35f) / 0.05f - 0.5f), 0, nRings - 1);
                var target = (float[,])baseR.Clone();           // outside the band: untouched
                for (int it = 0; it < nRings; it++)
                {
                    // Ring centres run from ta 0.375 to 1.325; only centres strictly inside the
                    // band are rewritten.
                    float ta0 = 0.35f + (it + 0.5f) * 0.05f;
                    if (ta0 <= lA0 || ta0 >= lA1) continue;
                    float wb = (ta0 - lA0) / (lA1 - lA0);
                    for (int bi = 0; bi < 36; bi++)
                        target[it, bi] = Mathf.Lerp(baseR[iRingHi, bi], baseR[iRingLo, bi] + elbowAir, wb * wb * (3f - 2f * wb) * 0.35f + wb * 0.65f);
                }
                // One more light blur softens the steps at the band edges.
                target = Blur(target, nRings, 36, 0.5f, 1.0f);
                int nmlocal = 0;
                for (int i = 0; i < n; i++)
                {
                    if (!coverA[i]) continue;
                    float rr = radA[i];
                    float fra = (ta[i] - 0.35f) / 0.05f - 0.5f;
                    float phi0 = (phia[i] + Mathf.PI) / (2f * Mathf.PI) * 36f - 0.5f;
                    int t0 = Mathf.Clamp(Mathf.FloorToInt(fra), 0, nRings - 1);
                    int t1 = Mathf.Min(t0 + 1, nRings - 1);
                    float wt = Mathf.Clamp01(fra - Mathf.Floor(fra));
                    int b0 = ((Mathf.FloorToInt(phi0) % 36) + 36) % 36;
                    int b1 = (b0 + 1) % 36;
                    float wp = phi0 - Mathf.Floor(phi0);
                    float mb0 = Bil(baseR, t0, t1, b0, b1, wt, wp);
                    if (mb0 <= 1e-6f) continue;
                    float mt = Bil(target, t0, t1, b0, b1, wt, wp);
                    // The ratio is clamped to 1 ± lK (default 0.3) and then faded by skin. Skin
                    // ramps with weight from 0.5 to 0.8, fades in over ta from lA0 - 0.05 to lA0 +
                    // 0.03, and fades out from lA1 to lA1 + 0.03.
                    float ratio = Mathf.Clamp(mt / mb0, 1f - lK, 1f + lK);
                    float skin = Mathf.Clamp01((ownA[i] - 0.5f) / 0.3f) * Mathf.Clamp01((ta[i] - (lA0 - 0.05f)) / 0.08f)
                        * Mathf.Clamp01((lA1 + 0.03f - ta[i]) / 0.03f);
                    ratio = 1f + (ratio - 1f) * skin;
                    // Changes of 0.05% or less are skipped.
                    if (Mathf.Abs(ratio - 1f) <= 0.0005f) continue;
                    // The vertex is scaled about its foot point on its bone line, so its ta and
                    // angle are kept.
                    v[i] = basepA[i] + (v[i] - basepA[i]) * ratio;
                    nmlocal++;
                }
                Plugin.Log.LogInfo("Bracer fit: " + side + " elbow: " + nmlocal + " vertices filled out.");
                nmoved += nmlocal;
            }
            return nmoved;
        }



        /// keep the shading across the fit: each moved vertex's normal (and
        /// tangent) is rotated by the change of the summed triangle normals
        /// at its bind position; vertices sharing a position share one sum.
        private static void CarryNormals(Mesh m, Vector3[] sv, Vector3[] v, Vector3[] n0, int[] tris)
        {
            int n = v.Length;
            Vector4[] t0 = m.tangents;
            // Tangents are only carried when there is one per vertex.
            bool carryT = t0 != null && t0.Length == n;
            // Vertices are grouped by bind position rounded to 1e-5 mesh units, so seam copies
            // share one summed normal, both before and after the move.
            var repOf = new Dictionary<Vector3Int, int>();
            var rep = new int[n];
            for (int i = 0; i < n; i++)
            {
                var key = new Vector3Int(Mathf.RoundToInt(sv[i].x * 1e5f),
                    Mathf.RoundToInt(sv[i].y * 1e5f), Mathf.RoundToInt(sv[i].z * 1e5f));
                int r;
                if (!repOf.TryGetValue(key, out r)) { r = repOf.Count; repOf[key] = r; }
                rep[i] = r;
            }
            var oldN = new Vector3[repOf.Count];
            var newN = new Vector3[repOf.Count];
            for (int f = 0; f + 2 < tris.Length; f += 3)
            {
                int a = tris[f], b = tris[f + 1], c2 = tris[f + 2];
                // The cross products are not normalised, so each triangle counts in the sums in
                // proportion to its area.
                Vector3 oldFN = Vector3.Cross(sv[b] - sv[a], sv[c2] - sv[a]);
                Vector3 newFN = Vector3.Cross(v[b] - v[a], v[c2] - v[a]);
                oldN[rep[a]] += oldFN; oldN[rep[b]] += oldFN; oldN[rep[c2]] += oldFN;
                newN[rep[a]] += newFN; newN[rep[b]] += newFN; newN[rep[c2]] += newFN;
            }
            var nn = (Vector3[])n0.Clone();
            var tn = carryT ? (Vector4[])t0.Clone() : null;
            for (int i = 0; i < n; i++)
            {
                // Unmoved vertices keep their source normal and tangent.
                if ((v[i] - sv[i]).sqrMagnitude < 1e-12f) continue;
                Vector3 onv = oldN[rep[i]], nnv = newN[rep[i]];
                // A degenerate sum has no direction, so such vertices also keep theirs.
                if (onv.sqrMagnitude < 1e-20f || nnv.sqrMagnitude < 1e-20f) continue;
                // The rotation from the old summed normal to the new one is applied to the source
                // normal and to the tangent's xyz. Tangent w, the handedness sign, is kept.
                Quaternion q = Quaternion.FromToRotation(onv.normalized, nnv.normalized);
                nn[i] = (q * n0[i]).normalized;
                if (carryT)
                {
                    Vector3 tv = q * new Vector3(t0[i].x, t0[i].y, t0[i].z);
                    tn[i] = new Vector4(tv.x, tv.y, tv.z, t0[i].w);
                }
            }
            m.normals = nn;
            if (carryT) m.tangents = tn;
        }

        /// <summary>
        /// Bilinear mix of four cells: wa weights the second index along the first axis, and wb the
        /// second index along the second axis.
        /// </summary>
        private static float Bil(float[,] A, int a0, int a1, int b0, int b1, float wa, float wb)
        {
            return A[a0, b0] * (1 - wa) * (1 - wb) + A[a1, b0] * wa * (1 - wb)
                 + A[a0, b1] * (1 - wa) * wb + A[a1, b1] * wa * wb;
        }

        /// separable Gaussian, clamped along the rows, wrapped along the cols
        private static float[,] Blur(float[,] A, int nt, int nh, float st, float sh)
        {
            var tmp = new float[nt, nh];
            var outp = new float[nt, nh];
            // Each kernel is cut off at three sigma, so sigma 1 uses 7 taps. Dividing by the
            // weight sum leaves a constant map unchanged.
            int rt = Mathf.CeilToInt(3 * st), rh = Mathf.CeilToInt(3 * sh);
            for (int t = 0; t < nt; t++)
                for (int i = 0; i < nh; i++)
                {
                    float s = 0, w = 0;
                    for (int d = -rt; d <= rt; d++)
                    {
                        float g = Mathf.Exp(-0.5f * d * d / (st * st));
                        s += g * A[Mathf.Clamp(t + d, 0, nt - 1), i]; w += g;
                    }
                    tmp[t, i] = s / w;
                }
            for (int t = 0; t < nt; t++)
                for (int i = 0; i < nh; i++)
                {
                    float s = 0, w = 0;
                    for (int d = -rh; d <= rh; d++)
                    {
                        float g = Mathf.Exp(-0.5f * d * d / (sh * sh));
                        s += g * tmp[t, ((i + d) % nh + nh) % nh]; w += g;
                    }
                    outp[t, i] = s / w;
                }
            return outp;
        }
    }
}
