/*
 * Simulates a ribbed cape of five strips, each four links long, every frame in LateUpdate. Rest
 * directions are rebuilt from the anchor's current pose, and the links are then solved one level
 * at a time from the root down, with each level's joints seeding the next. At each level the links
 * lag toward gravity and a smoothed wind taken from the pivot's velocity, are smoothed against
 * neighbouring strips, are pushed out of body and arm capsules through OutOfBody and OutOfSeg,
 * have their bend capped, and are kept from crossing sideways. Last-frame directions and the pivot
 * persist between frames until Reset clears _init, and the final loop rotates each bone from its
 * rest direction to its simulated direction.
 */
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Jotunn.Extensions;
using Jotunn.Utils;

namespace ArmorSet
{
    /// <summary>
    /// The wings: a ribbed cape of five strips, each a 4-long bone chain. The chain is forward-simulated,
    /// hanging straight down (gravity) and driven by the player's movement (wind proxy). Every strip point is
    /// clamped out of capsules (body + arms), so a strip never passes through them.
    /// </summary>

    public class RibCapeSim : MonoBehaviour
    {
        internal RibCape.Data D;
        public Transform Anchor;
        public Transform[] Bone;                             // bone[h*4+k]
        public Transform[] Seg;                              // 0 neck0,1 neck1,2/4 upper arm l/r,3/5 lower l/r,6/7 hand l/r,8 chest,9 belly, pelvis = Anchor
        const int N = 5, S = 4;
        /// <summary>
        /// Indexed [strip, link]: _rest holds this frame's posed rest directions, _dir the
        /// simulated directions, _was last frame's directions (the source of lag), _joint0 the
        /// posed joints and _joint the simulated ones, with S+1 joints per strip.
        /// </summary>
        readonly Vector3[,] _dir = new Vector3[N, S], _rest = new Vector3[N, S], _was = new Vector3[N, S], _joint = new Vector3[N, S + 1], _joint0 = new Vector3[N, S + 1];
        readonly float[,] _len = new float[N, S];
        bool _init;
        Vector3 _lastPiv;
        Vector3 _wind;
        float _time;
        /// <summary>
        /// Static, so it is shared by every instance; OutOfBody writes it before its OutOfSeg calls
        /// read it.
        /// </summary>
        static float growNow = 0.3f;

        public void Reset() { _init = false; }                                     // re-capture rest pose (call on equip/unequip)

        static float AxisDist(Vector3 p, Transform a, Transform b, out Vector3 on)  // nearest distance from p to the axis a->b, writing the nearest point
        {
            Vector3 A = a.position, ab = b.position - A;
            // Clamping t keeps the nearest point on the segment, which gives rounded capsule ends.
            // For A=(0,0,0), B=(0,1,0) and p=(0.3,2,0), t clamps to 1, so the nearest point is B
            // and the distance is 0.3; a zero-length axis uses A.
            float t = ab.sqrMagnitude > 1e-9f ? Mathf.Clamp01(Vector3.Dot(p - A, ab) / ab.sqrMagnitude) : 0f;
            on = A + ab * t;
            return (p - on).magnitude;
        }
        static Vector3 OutOfSeg(Vector3 p, Transform a, Transform b, float r, Vector3 fallback, Vector3 hung, float along)     // keep p at least r from the axis a->b, using the nearest point
        {
            if (a == null || b == null) return p;
            // while a strip is within r of this seg WHERE IT HANGS, grow the radius in over the first growNow of its
            // length - so a strip is never clamped against a limb it grew through as it grows; once it has got
            // away, the keep-out snaps on as before.
            float d0 = AxisDist(hung, a, b, out _);
            // Example: r=0.155, d0=0.1, growNow=0.3 and along=0.15 give gt=0.5, eased to 0.5, so
            // r=lerp(0.095, 0.155, 0.5)=0.125.
            if (d0 < r) { float gt = Mathf.Clamp01(along / Mathf.Max(0.02f, growNow)); gt = gt * gt * (3f - 2f * gt); r = Mathf.Lerp(Mathf.Max(0f, d0 - 0.005f), r, gt); }
            float d = AxisDist(p, a, b, out Vector3 on);
            if (d >= r) return p;
            Vector3 off = p - on;
            // A point lying exactly on the axis has no direction of its own and is pushed along
            // fallback.
            return on + (d > 1e-5f ? off / d : fallback) * r;
        }
        Vector3 OutOfBody(Vector3 p, Vector3 outw, Vector3 hung, float along)       // bound for every strip point; hung = where this strip hangs (pre-sim), along = distance the strip has grown
        {
            // Needs at least nine segments; the belly capsule also needs a tenth.
            if (Seg == null || Seg.Length < 9) return p;
            // the torso capsules widen as the torso (neck -> chest) tilts from upright, eased between
            // ribcape.bendfrom and ribcape.bendto degrees.
            float bt = 0f;
            // With the defaults 15 and 35, a 25° tilt gives bt=0.5, which eases to 0.5; the
            // divisor is kept at one degree or more.
            if (Seg[0] != null && Seg[8] != null) { Vector3 h = Seg[0].position - Seg[8].position; float a0 = h.sqrMagnitude > 1e-8f ? Vector3.Angle(h, Vector3.up) : 0f; bt = Mathf.Clamp01((a0 - Dev.Get("ribcape.bendfrom", 15f)) / Mathf.Max(1f, Dev.Get("ribcape.bendto", 35f) - Dev.Get("ribcape.bendfrom", 15f))); bt = bt * bt * (3f - 2f * bt); }
            float g = Dev.Get("ribcape.grow", 0.15f);
            // the length over which a strip that hangs inside a capsule grows its keep-out radius in, shorter as the torso tilts.
            growNow = Mathf.Lerp(0.3f, g, bt);
            // The clamps run in sequence on the already moved point, which is why the caller
            // repeats the whole set three times.
            p = OutOfSeg(p, Seg[0], Seg[1], 0.215f, outw, hung, along);            // neck out of the neck
            p = OutOfSeg(p, Seg[1], Seg[8], Mathf.Lerp(0.19f, Dev.Get("ribcape.r1", 0.23f), bt), outw, hung, along); // torso out of the torso tube, wider as the torso tilts
            { float rn = Dev.Get("ribcape.rn", 0.17f) * bt; if (rn > 0f && Seg.Length > 9) p = OutOfSeg(p, Seg[8], Seg[9], rn, outw, hung, along); }   // + belly (chest->belly), only as the torso tilts
            p = OutOfSeg(p, Seg[2], Seg[3], 0.155f, outw, hung, along);            // left upper arm out
            p = OutOfSeg(p, Seg[4], Seg[5], 0.155f, outw, hung, along);            // right upper arm out
            p = OutOfSeg(p, Seg[3], Seg[6], 0.12f, outw, hung, along);             // left forearm out
            p = OutOfSeg(p, Seg[5], Seg[7], 0.12f, outw, hung, along);             // right forearm out
            return p;
        }

        public void LateUpdate()
        {
            if (D == null || Anchor == null || Bone == null || Bone.Length < N * S) return;
            // Clamping dt keeps the velocity and easing rates finite on a stalled or zero-length
            // frame.
            float dt = Mathf.Clamp(Time.deltaTime, 0.001f, 0.1f);
            _time += dt;

            Vector3 outw = Anchor.TransformDirection(D.OutL).normalized;
            Vector3 latw = Anchor.TransformDirection(D.LatL).normalized;
            Vector3 piv = Anchor.TransformPoint(D.JointL[2, 0]);
            // On the first frame the previous pivot equals the current one, so the velocity starts
            // at zero.
            if (!_init) { _lastPiv = piv; _wind = Vector3.zero; }
            Vector3 vel = (piv - _lastPiv) / dt;
            _lastPiv = piv;
            // Speeds above 30 units per second are treated as a jump and add no wind.
            if (vel.magnitude > 30f) vel = Vector3.zero;                // teleport/frame glitch
            // The target is -0.035 times the velocity, eased at a rate of 5 per second; running at
            // 6 units per second aims for 0.21 behind, and the 0.55 cap is reached at about 15.7.
            _wind = Vector3.Lerp(_wind, -vel * 0.035f, 1f - Mathf.Exp(-5f * dt));       // wind proxy: the strip streams behind a run / lags in a turn
            if (_wind.magnitude > 0.55f) _wind = _wind.normalized * 0.55f;

            for (int h = 0; h < N; h++)
            {
                // Rest joints are recomputed every frame so the strips follow the animated pose.
                for (int k = 0; k <= S; k++) _joint0[h, k] = Anchor.TransformPoint(D.JointL[h, k]);
                for (int k = 0; k < S; k++)
                {
                    Vector3 d = _joint0[h, k + 1] - _joint0[h, k];
                    _len[h, k] = d.magnitude;
                    // A zero-length link falls back to pointing straight down.
                    _rest[h, k] = _len[h, k] > 1e-5f ? d / _len[h, k] : Vector3.down;
                    if (!_init) _was[h, k] = _rest[h, k];
                }
                // The root joint is pinned to its posed position.
                _joint[h, 0] = _joint0[h, 0];
            }

            for (int k = 0; k < S; k++)
            {
                // Lower links respond more slowly: at 60 fps W is about 0.110 for the root and
                // 0.064 for the tip.
                float W = 1f - Mathf.Exp(-(7f - k) * dt);
                for (int h = 0; h < N; h++)
                {
                    // rp is this link's rest direction, carried by the parent link's current
                    // rotation away from its rest.
                    Vector3 rp = k == 0 ? _rest[h, 0] : Quaternion.FromToRotation(_rest[h, k - 1], _dir[h, k - 1]) * _rest[h, k];
                    Vector3 g;
                    // The root aims 75% down and 25% along its rest direction, plus wind and a
                    // small sway whose phase differs by strip.
                    if (k == 0) { float w = 0.012f * Mathf.Sin(_time * 1.3f + h * 0.9f); g = (_rest[h, 0] * 0.25f + Vector3.down * 0.75f + _wind + outw * w).normalized; }
                    else
                    {
                        // A parent pointing nearly down (dot at least 0.85) gives b=0; a dot of
                        // 0.55 gives b=0.375; a dot of 0.25 or less gives 0.75.
                        float b = Mathf.Lerp(0f, 0.75f, Mathf.Clamp01((0.85f - Vector3.Dot(_dir[h, k - 1], Vector3.down)) / 0.6f));
                        g = (rp * (1f - b) + Vector3.down * b + _wind * (1f + 0.2f * k)).normalized;
                    }
                    // Easing from last frame's direction is what makes the strips trail behind.
                    Vector3 inl = Vector3.Lerp(_was[h, k], g, W);
                    _dir[h, k] = inl.sqrMagnitude > 1e-12f ? inl.normalized : g;
                }
                // Two passes blend each strip's deflection from rest with its neighbours' using
                // 1,2,1 weights; the edge strips reuse their own value, and prevDef keeps the
                // neighbour's value from before its update.
                for (int pass = 0; pass < 2; pass++)
                {
                    Vector3 prevDef = _dir[0, k] - _rest[0, k];
                    for (int h = 0; h < N; h++)
                    {
                        Vector3 defH = _dir[h, k] - _rest[h, k];
                        Vector3 nextDef = h + 1 < N ? _dir[h + 1, k] - _rest[h + 1, k] : defH;
                        Vector3 sm = (prevDef + defH * 2f + nextDef) * 0.25f;
                        prevDef = defH;
                        _dir[h, k] = (_rest[h, k] + Vector3.Lerp(defH, sm, 0.6f)).normalized;
                    }
                }
                for (int h = 0; h < N; h++)
                {
                    Vector3 Pf = _joint[h, k], Pd = _dir[h, k];
                    Vector3 rp = k == 0 ? _rest[h, 0] : Quaternion.FromToRotation(_rest[h, k - 1], _dir[h, k - 1]) * _rest[h, k];
                    for (int it = 0; it < 3; it++)
                    {
                        for (int m = 0; m < 2; m++)
                        {
                            // Both the midpoint and the tip of the link are tested against the
                            // capsules.
                            float along = _len[h, k] * (m == 0 ? 0.5f : 1f);
                            Vector3 mp = Pf + Pd * along;
                            // along is the distance grown from the root: the offset along this
                            // link plus the straight-line distance of its start from the strip's
                            // root.
                            Vector3 prPos = OutOfBody(mp, outw, _joint[h, 0], along + (k == 0 ? 0f : (Pf - _joint[h, 0]).magnitude));
                            if ((prPos - mp).sqrMagnitude <= 1e-12f) continue;
                            Vector3 nd = prPos - Pf;
                            // The link is re-aimed at the pushed point; its length is restored
                            // when the joints are rebuilt from _len.
                            if (nd.sqrMagnitude > 1e-12f) Pd = nd.normalized;
                        }
                    }
                    // limit each link's bend from its (posed / parent) rest by angle.
                    float lim = k == 0 ? 100f : Dev.Get("ribcape.bend", 16f);
                    float ang = Vector3.Angle(rp, Pd);
                    // Example: with lim=16 and an angle of 32, the slerp goes halfway, to 16°; the
                    // root link allows 100°.
                    if (ang > lim) Pd = Vector3.Slerp(rp, Pd, lim / ang).normalized;
                    _dir[h, k] = Pd;
                }
                for (int h = 1; h < N; h++)
                {
                    // The sideways separation along latw must keep at least half its rest value
                    // and the same sign; otherwise each of the two strips moves half the
                    // shortfall. For rDist=0.2 and cDist=0.05, cAllow is 0.1 and each moves 0.025.
                    float rDist = Vector3.Dot(_rest[h, k] - _rest[h - 1, k], latw);
                    float cDist = Vector3.Dot(_dir[h, k] - _dir[h - 1, k], latw);
                    float cAllow = rDist * 0.5f;
                    if ((rDist > 0f && cDist < cAllow) || (rDist < 0f && cDist > cAllow))
                    {
                        float half = (cAllow - cDist) * 0.5f;
                        _dir[h, k] = (_dir[h, k] + latw * half).normalized;
                        _dir[h - 1, k] = (_dir[h - 1, k] - latw * half).normalized;
                    }
                }
                // This level's joints start the next level, and the directions are stored as next
                // frame's lag source.
                for (int h = 0; h < N; h++) { _joint[h, k + 1] = _joint[h, k] + _dir[h, k] * _len[h, k]; _was[h, k] = _dir[h, k]; }
            }
            _init = true;

            for (int h = 0; h < N; h++)
                for (int k = 0; k < S; k++)
                {
                    Transform bn = Bone[h * S + k];
                    if (bn == null) continue;
                    // Each bone takes the anchor's pose, rotated about its rest joint by the
                    // rest-to-simulated rotation, and is then moved onto the simulated joint.
                    Quaternion d = Quaternion.FromToRotation(_rest[h, k], _dir[h, k]);
                    bn.rotation = d * Anchor.rotation;
                    bn.position = _joint[h, k] + d * (Anchor.position - _joint0[h, k]);
                }
        }
    }
}
