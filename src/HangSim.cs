/*
 * Each LateUpdate resets the panel under its parent. It then finds the pivot and the rest tip from
 * Anchor through the Info offsets, and moves the tip as a damped point toward a rest direction
 * bent by gravity and tilt. The obstacles are either up to six cloth capsules taken from the thigh
 * and hip pieces or, when there are none, a capsule from UpLeg to Leg; probes along the panel push
 * the hang direction clear of them. A hinged panel then turns only about the hinge axis, within
 * HingeMax, and returns early. Otherwise the turn is capped at MaxTurn, the pivot may slide within
 * MaxShift, and the rotation is applied about the pivot.
 */
using UnityEngine;

namespace ArmorSet
{
    // A rigid panel hung from a pivot on the anchor bone. Each frame its tip is simulated as a damped
    // point pulled toward the rest pose, gravity and an outward tilt. The result is kept out of nearby
    // cloth capsules or the thigh, and the panel is turned to follow it, about a hinge when one is set.
    public class HangSim : MonoBehaviour
    {
        /// <summary>
        /// Per-panel settings, and LateUpdate does nothing while this is null; PivotL, TipL,
        /// Pivot2L, OutL and ThighDirL are read as offsets or directions in Anchor space.
        /// </summary>
        internal Hanger.Info Info;
        public Transform Anchor;
        public Transform UpLeg;
        public Transform Leg;
        public Transform UpLeg2;
        /// <summary>
        /// Capsule ends and radii, refilled by ClothCaps each frame; only the first entries, up to
        /// the count it returns, are read.
        /// </summary>
        private readonly Vector3[] _capA = new Vector3[6];
        private readonly Vector3[] _capB = new Vector3[6];
        private readonly float[] _capR = new float[6];

        /// <summary>
        /// _tip is the simulated tip in world space and _prev its place one step earlier; their
        /// difference is the velocity carried into the next step.
        /// </summary>
        private Vector3 _tip, _prev;
        /// <summary>
        /// Stays false until the first frame puts the tip at its rest pose.
        /// </summary>
        private bool _init;

        private int ClothCaps()
        {
            // k counts the filled slots. At most six pieces are asked for, which matches the array
            // size, and AddCap returns k unchanged for any piece it skips.
            int k = 0;
            if (UpLeg != null)
            {
                k = AddCap(UpLeg.Find("ArmorSetClothThigh0"), k);
                k = AddCap(UpLeg.Find("ArmorSetClothThigh1"), k);
            }
            // This side's own hip piece, then the neighbour's.
            if (Anchor != null) k = AddCap(Anchor.Find(Info.Left ? "ArmorSetClothHipL" : "ArmorSetClothHipR"), k);
            if (UpLeg2 != null)
            {
                k = AddCap(UpLeg2.Find("ArmorSetClothThigh0"), k);
                k = AddCap(UpLeg2.Find("ArmorSetClothThigh1"), k);
            }
            if (Anchor != null) k = AddCap(Anchor.Find(Info.Left ? "ArmorSetClothHipR" : "ArmorSetClothHipL"), k);
            return k;
        }

        private int AddCap(Transform t, int k)
        {
            // A piece is skipped when LegFit.CapGeom has no entry for it or its height g.x is near
            // zero, since the radius below divides by g.x.
            if (t == null || k >= _capR.Length || !LegFit.CapGeom.TryGetValue(t, out Vector2 g) || g.x < 1e-6f)
                return k;
            // A piece's cap is a capsule along its own local +Y, its ends at -0.5 and 0.5 of its
            // recorded height; the radius is scaled with the world length of that run.
            {
                Vector3 a = t.TransformPoint(new Vector3(0, -0.5f * g.x, 0));
                Vector3 b = t.TransformPoint(new Vector3(0, 0.5f * g.x, 0));
                _capA[k] = a;
                _capB[k] = b;
                // Example: g = (0.2, 0.05) on a piece scaled by 2 gives a world run of 0.4, so the
                // radius becomes 0.05 * 0.4 / 0.2 = 0.1.
                _capR[k] = g.y * (b - a).magnitude / g.x;
            }
            return k + 1;
        }

        // Distance from p to segment ab and the nearest point on it.
        private float CapDist(Vector3 p, int c, out Vector3 on)
        {
            Vector3 ab = _capB[c] - _capA[c];
            // The projection is clamped to the segment. A capsule whose ends meet is treated as a
            // sphere around its A end.
            float t = ab.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector3.Dot(p - _capA[c], ab) / ab.sqrMagnitude) : 0;
            on = _capA[c] + ab * t;
            return (p - on).magnitude;
        }

        /// <summary>
        /// Moves p out to exactly radius plus keep from each capsule it lies inside, one capsule
        /// after another. A later push can move p back into an earlier capsule, so callers repeat
        /// the call. When p lies on a capsule's axis, the fallback direction is used.
        /// </summary>
        private Vector3 OutOf(Vector3 p, int caps, float keep, Vector3 fallback)
        {
            for (int k = 0; k < caps; k++)
            {
                if (CapDist(p, k, out Vector3 on) >= _capR[k] + keep) continue;
                Vector3 d = p - on;
                p = on + (d.sqrMagnitude > 1e-10f ? d.normalized : fallback) * (_capR[k] + keep);
            }
            return p;
        }

        // How far the pinned end is allowed to sit from where it was asked to be.
        private Vector3 Limit(Vector3 piv, Vector3 piv0)
        {
            Vector3 off = piv - piv0;
            float d = off.magnitude, max = Mathf.Max(0, Info.MaxShift);
            // Example: MaxShift 0.02 and an offset of 0.05 scale the offset by 0.4, leaving the
            // pivot 0.02 from where it was asked; a negative MaxShift counts as zero and pins it.
            return d > max ? piv0 + off * (max / d) : piv;
        }

        private void LateUpdate()
        {
            if (Info == null || Anchor == null) return;
            // Starts from the plain pose under the parent; the new pose is written at the end.
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;

            // Clamped to 1–50 ms, so a long frame cannot blow up the spring and a zero step cannot
            // stall it.
            float dt = Mathf.Clamp(Time.deltaTime, 0.001f, 0.05f);
            Vector3 pivot = Anchor.TransformPoint(Info.PivotL);
            Vector3 tipOut = Anchor.TransformPoint(Info.TipL) - pivot;
            float len = tipOut.magnitude;
            // A tip on top of the pivot has no direction, so the panel stays in its reset pose.
            if (len < 1e-5f) return;
            Vector3 axis = tipOut / len;

            Vector3 hinge = Vector3.zero;
            if (Info.Hinge)
            {
                hinge = Anchor.TransformPoint(Info.Pivot2L) - pivot;
                // A zero hinge turns the hinged branch below off, even when Info.Hinge is set.
                hinge = hinge.sqrMagnitude > 1e-12f ? hinge.normalized : Vector3.zero;
            }

            // Keeps the asked pivot. The final position is built from it so that any pivot shift
            // carries the panel along.
            Vector3 pivotPrev = pivot;
            int caps = Info.OnCloth ? ClothCaps() : 0;
            float own = Mathf.Max(0, Info.Radius);
            Vector3 outDir = Anchor.TransformDirection(Info.OutL).normalized;
            // The pivot itself is pushed out of the cloth capsules first, no further than MaxShift.
            if (caps > 0)
            {
                // Four passes, because a push out of one capsule can land inside another.
                for (int it = 0; it < 4; it++)
                    pivot = OutOf(pivot, caps, own, outDir);
                pivot = Limit(pivot, pivotPrev);
            }

            if (_init)
            {
                Vector3 d = _tip - pivot;
                // A tip more than three lengths plus 0.3 from the pivot is reset to rest instead
                // of being pulled back; for example, len 0.2 allows 0.9.
                if (d.magnitude > 3f * len + 0.3f) { _tip = pivot + tipOut; _prev = _tip; _init = true; }
            }
            else { _tip = pivot + tipOut; _prev = _tip; _init = true; }

            // The tip is a damped point pulled toward the rest direction bent by gravity and the outward tilt.
            Vector3 dir = (axis * (1f - Info.Gravity) + Vector3.down * Info.Gravity + outDir * Info.OutTilt).normalized;
            // Damps the last step's motion by 3.5 per second of step: at dt 0.02 it keeps 93%, and
            // at least 10% is always kept.
            Vector3 vel = (_tip - _prev) * (1f - Mathf.Min(0.9f, 3.5f * dt));
            _prev = _tip;
            // Spring pull toward the bent rest tip with a factor of 140·dt² capped at 1. At dt
            // 0.05 that is 0.35 of the gap per step, so the spring term alone never passes its
            // target.
            _tip += vel + (pivot + dir * len - _tip) * Mathf.Min(1f, 140f * dt * dt);
            Vector3 hang = _tip - pivot;
            hang = hang.sqrMagnitude > 1e-12f ? hang.normalized : dir;
            Vector3 outn = Anchor.TransformDirection(Info.OutL).normalized;
            // The hang never leans inward past a fraction of the asked outward tilt.
            float sk = Vector3.Dot(hang - axis, outn) - Info.OutTilt * 0.6f;
            // Example: OutTilt 0.5 allows down to 0.3; an outward lean of 0.1 gives sk = -0.2, so
            // 0.2 along outn is added back.
            if (sk < 0) hang = (hang - outn * sk).normalized;
            if (caps > 0)
            {
                // Probe points at these fractions of len from the pivot. Each probe's push turns
                // hang toward the pushed point, and the next probe uses the new hang.
                float[] fa = { 0.3f, 0.55f, 0.8f, 1f };
                for (int it = 0; it < 4; it++)
                {
                    for (int p = 0; p < 4; p++)
                    {
                        // Probes along the panel are pushed out of the capsules and the hang turned toward them.
                        Vector3 q = pivot + hang * (len * fa[p]);
                        Vector3 o = OutOf(q, caps, own, outDir);
                        if ((o - q).sqrMagnitude > 1e-12f)
                        {
                            Vector3 d = o - pivot;
                            if (d.sqrMagnitude > 1e-12f) hang = d.normalized;
                        }
                    }
                }
            }
            // Without cloth capsules the thigh bone is the obstacle, taken as a capsule of ThighR.
            else if (Info.Thigh && UpLeg != null && Leg != null)
            {
                // The capsule runs from UpLeg to Leg, and its radius is ThighR times that length;
                // for example, ThighR 0.3 on a thigh 0.4 long gives 0.12.
                Vector3 tp = UpLeg.position, to = Leg.position - tp;
                float r = Info.ThighR * to.magnitude;
                // Laid panels that point far from the thigh are walked toward it until they rest on its skin.
                if (!Info.Hinge && to.sqrMagnitude > 1e-9f)
                {
                    Vector3 along = to.normalized;
                    Vector3 want = hang;
                    if (Info.Lay && Vector3.Angle(want, along) > 60f)
                    {
                        // Thirteen steps from the wanted direction to the thigh axis. The first
                        // step whose tip and 55% point both lie no deeper than 4e-3 inside r is
                        // kept; if none does, hang is left unchanged.
                        for (int s = 0; s <= 12; s++)
                        {
                            Vector3 d = s == 0 ? want : Vector3.Slerp(want, along, s / 12f).normalized;
                            bool skin = true;
                            for (int p = 0; p < 2 && skin; p++)
                            {
                                Vector3 q = pivot + d * (len * (p == 0 ? 1 : 0.55f));
                                float f = Mathf.Clamp01(Vector3.Dot(q - tp, to) / to.sqrMagnitude);
                                skin = (q - (tp + to * f)).magnitude >= r - 4e-3f;
                            }
                            if (skin) { hang = d; break; }
                        }
                    }
                }
                // keepTop is zero unless ClothTilt is positive. When it is set, each probe's
                // clearance grows to TipR or MidR times the thigh length plus keepTop, whenever
                // that is larger than r.
                float keepTop = Info.ClothTilt > 0 ? Dev.Get(Info.Mesh, "spikekeep", Info.ClothTilt) : 0;
                // The tip and the middle of the panel are pushed out of the thigh.
                for (int it = 0; it < 3 && !Info.Flap; it++)
                    for (int p = 0; p < 2; p++)
                    {
                        Vector3 far = pivot + hang * (p == 0 ? len : len * 0.55f);
                        float f = to.sqrMagnitude > 1e-9f ? Mathf.Clamp01(Vector3.Dot(far - tp, to) / to.sqrMagnitude) : 0;
                        Vector3 q = tp + to * f, d = far - q;
                        float rr = keepTop > 0 ? Mathf.Max(r, (p == 0 ? Info.TipR : Info.MidR) * to.magnitude + keepTop) : r;
                        if (d.magnitude >= rr) continue;
                        Vector3 c = d.sqrMagnitude > 1e-10f ? d.normalized : outn;
                        // hang is aimed through the pushed point, so the next probe works on the
                        // new hang; three rounds let tip and middle settle together, and Flap
                        // panels skip this and are handled at the hinge instead.
                        hang = (q + c * rr - pivot).normalized;
                    }
            }
            // With a hinge the panel only turns about the hinge axis.
            if (hinge != Vector3.zero)
            {
                // The rest axis and the hang are flattened onto the plane across the hinge; the
                // signed angle between them is the door's opening.
                Vector3 f1 = axis - hinge * Vector3.Dot(axis, hinge);
                Vector3 f2 = hang - hinge * Vector3.Dot(hang, hinge);
                if (f1.sqrMagnitude > 1e-8f && f2.sqrMagnitude > 1e-8f)
                {
                    float angle = Vector3.SignedAngle(f1, f2, hinge);
                    if (Info.Flap && UpLeg != null && Leg != null)
                    {
                        // sign makes positive angles mean opening outward along outn, so min, need
                        // and limit below all compare in that sense.
                        float sign = Vector3.Dot(Vector3.Cross(hinge, f1), outn) >= 0 ? 1 : -1;
                        Vector3 tp = UpLeg.position, to = Leg.position - tp;
                        Vector3 want = Anchor.TransformDirection(Info.ThighDirL),
                                door = to;
                        want -= hinge * Vector3.Dot(want, hinge);
                        door -= hinge * Vector3.Dot(door, hinge);
                        // min is how far the door must open for ThighDirL to line up with the
                        // thigh, as seen across the hinge. Zero or less forces nothing.
                        float min = want.sqrMagnitude > 1e-8f && door.sqrMagnitude > 1e-8f
                              ? sign * Vector3.SignedAngle(want, door, hinge) : 0;
                        float need = sign * angle;
                        if (min > 0f && to.sqrMagnitude > 1e-9f)
                        {
                            // Starts from the larger of the simulated opening and the required
                            // one; wt scales the clearance radius.
                            float limit = Mathf.Max(need, min),
                                  wt = Dev.Get(Info.Mesh, "flapr", 0.8f);
                            // Opened further in 3 degree steps until tip and middle clear the thigh.
                            for (int extra = 0; extra < 30; extra++)
                            {
                                Vector3 dr = Quaternion.AngleAxis(sign * limit, hinge) * axis;
                                bool clear = true;
                                for (int p = 0; p < 2 && clear; p++)
                                {
                                    Vector3 far = pivot + dr * (len * (p == 0 ? 1 : 0.55f));
                                    float f = Mathf.Clamp01(Vector3.Dot(far - tp, to) / to.sqrMagnitude);
                                    // Clearance is TipR or MidR times the thigh length times wt.
                                    // If no step clears the thigh, the loop ends 90 degrees past
                                    // its start and that angle is used.
                                    clear = (far - (tp + to * f)).magnitude >= (p == 0 ? Info.TipR : Info.MidR) * to.magnitude * wt;
                                }
                                if (clear) break;
                                limit += 3;
                            }
                            need = limit;
                        }
                        angle = sign * need;
                    }
                    // HingeMax limits the opening both ways and is applied after the thigh search,
                    // so it can cut that search's result back.
                    angle = Mathf.Clamp(angle, -Info.HingeMax, Info.HingeMax);
                    Quaternion rr = Quaternion.AngleAxis(angle, hinge);
                    _tip = pivot + rr * axis * len;
                    transform.rotation = rr * Anchor.rotation;
                    // The panel turns about the pivot: the Anchor's offset from the asked pivot is
                    // rotated and added back, and the MaxTurn and cloth pivot steps below are
                    // skipped.
                    transform.position = pivot + rr * (Anchor.position - pivotPrev);
                    return;
                }
            }
            float turn = Vector3.Angle(axis, hang);
            float maxTurn = Mathf.Clamp(Info.MaxTurn, 10, 150);
            // MaxTurn is kept within 10–150 degrees; for example, a 90 degree turn with MaxTurn 60
            // is slerped two thirds of the way.
            if (turn > maxTurn) hang = Vector3.Slerp(axis, hang, maxTurn / turn).normalized;

            if (caps > 0)
            {
                float up = Mathf.Clamp(Info.Up, 0, 1.5f);
                for (int it = 0; it < 4; it++)
                {
                    for (int s = 0; s < 6; s++)
                    {
                        // Six probes from Up lengths above the pivot down to the tip; Up 0.5 gives
                        // -0.5, -0.2, 0.1, 0.4, 0.7 and 1.0 of len. Each push moves the pivot, not
                        // the hang, and stays within MaxShift.
                        Vector3 q = pivot + hang * (len * (-up + (1 + up) * s / 5f));
                        Vector3 o = OutOf(q, caps, own, outDir);
                        pivot = Limit(pivot + (o - q), pivotPrev);
                    }
                }
            }

            _tip = pivot + hang * len;
            // The shortest-arc turn from the rest axis to the hang, so the panel is not twisted
            // about its own length.
            Quaternion rot = Quaternion.FromToRotation(axis, hang);
            transform.rotation = rot * Anchor.rotation;
            transform.position = pivot + rot * (Anchor.position - pivotPrev);

            // The upper end above the pivot is kept from moving inward along the out direction.
            if (Info.KeepTop && Info.Up > 0.01f)
            {
                // Compares the top end, Up lengths above the pivot along the hang, with where it
                // sits at rest along outn. A negative value means it moved inward, and the panel
                // is shifted back by that much.
                float los = Vector3.Dot(pivot - hang * (len * Info.Up) - (pivotPrev - axis * (len * Info.Up)), outn);
                if (los < 0f) transform.position -= outn * los;
            }
        }
    }
}
