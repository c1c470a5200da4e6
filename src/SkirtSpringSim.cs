/*
 * Simulates a ring of ten hanging skirt chains and a belt pouch once per LateUpdate, on top of the
 * animated pose, and writes the results back to bone transforms. FindColliders must run first,
 * because the leg capsules it builds are what the skirt constraints, the thigh-clearing panel
 * search and the pouch all test against. Each frame builds a belt frame from the hips, optionally
 * blended with the spine and tilted by the thigh lift measured on an earlier frame. It turns the
 * rest joints in Rig into world targets and runs a Verlet step followed by four rounds of
 * constraints. For the Fellwalker coat it may then overwrite whole chains with lean and fold
 * rotations found by a search. Bone rotations come from each simulated segment relative to its
 * rest direction, applied over the belt rotation, and the pouch is solved separately as a damped
 * pendulum.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace ArmorSet
{
    /// <summary>
    /// Verlet skirt, one chain per group: point mass per segment, distance constraints, a ring
    /// constraint between neighbouring chains, and every point clamped into an envelope around its
    /// own rest position. Chain bases are pinned to the belt and points are pushed out of leg capsules.
    /// </summary>
    [DefaultExecutionOrder(10000)]
    internal class SkirtSpringSim : MonoBehaviour
    {
        /// <summary>
        /// Rest data read every frame: joints laid out as group * P + segment in a bind space that
        /// hipsW maps to world, plus centre, bind matrices and per-group settings. LateUpdate does
        /// nothing while it is null.
        /// </summary>
        public SkirtSpring.Rig Rig;

        /// <summary>
        /// Skirt bones indexed group * S + segment, so ten chains of three need at least 30
        /// entries; each bone is placed at the start of its segment.
        /// </summary>
        public Transform[] Bones;

        /// <summary>
        /// Destroyed together with this component in OnDestroy.
        /// </summary>
        public GameObject Holder;

        /// <summary>
        /// Source of the belt frame; LateUpdate stops early while it is null, and the spine is
        /// looked up as its direct child.
        /// </summary>
        public Transform Hips;

        /// <summary>
        /// Rotated about the pouch pivot each frame; the pouch step also needs UpLeg and Leg.
        /// </summary>
        public Transform Pouch;

        /// <summary>
        /// UpLeg and Leg give the capsule axis the pouch is kept out of; UpLeg is also matched
        /// against capsule start bones to pick the pouch clearance radius.
        /// </summary>
        public Transform UpLeg;

        public Transform Leg;

        /// <summary>
        /// Placed at the belt centre with the final belt rotation; the belt tilt also needs it to
        /// be set.
        /// </summary>
        public Transform Belt;

        /// <summary>
        /// World position of each chain base in the belt frame before any tilt; the tilt uses it
        /// for the ring centroid and the lift search uses it as the start height.
        /// </summary>
        Vector3[] _rootU;

        /// <summary>
        /// Per side (0 left, 1 right), which groups the panel pass last found on that side. The
        /// tilt reads it before this frame's panel pass, so the tilt always uses the previous
        /// frame's sides.
        /// </summary>
        bool[][] _fwIn;

        /// <summary>
        /// When set, the belt tilt already raises the bases, so the panel pass adds no lift offset
        /// of its own.
        /// </summary>
        bool _tiltOn;

        /// <summary>
        /// Leg capsules built by FindColliders; while it is empty the skirt has no leg collision
        /// and the pouch uses its default radius.
        /// </summary>
        readonly List<Cap> _caps = new List<Cap>();

        /// <summary>
        /// Both thighs are needed for thigh follow of the targets and for the panel pass.
        /// </summary>
        public Transform ThighL, ThighR;

        /// <summary>
        /// Smoothed lift height per side; it jumps up at once to a larger measured lift and eases
        /// down when the lift falls.
        /// </summary>
        float[] _fwH = new float[2];

        /// <summary>
        /// Rest joints mapped through this frame's belt frame, without thigh follow; this is the
        /// rigid pose the panel pass rotates and the bone pass measures rest directions from.
        /// </summary>
        Vector3[] _hipsT;

        /// <summary>
        /// Current and previous pouch tip positions, so the pendulum can carry velocity between
        /// frames.
        /// </summary>
        Vector3 _pTip, _pTipPrev;

        bool _pInit;

        /// <summary>
        /// Verlet state for the 40 skirt points: current positions, previous positions and the
        /// follow targets they are pulled toward.
        /// </summary>
        Vector3[] _pos, _prev, _target;

        // Groups rotated clear of the thighs this frame, with their lean and fold rotations.
        bool[] _fwOv;

        /// <summary>
        /// In the bone pass, _fwRA is used for bones below the fold index _fwJf and _fwRB for the
        /// rest.
        /// </summary>
        Quaternion[] _fwRA, _fwRB;

        /// <summary>
        /// World positions of the panel samples in Rig.FwS, recomputed each frame the panel pass
        /// runs.
        /// </summary>
        Vector3[] _fwW;

        /// <summary>
        /// Penetration of the last tried angles, indexed by angle / 5 and capped at slot 63.
        /// </summary>
        float[] _fwBad;

        /// <summary>
        /// Time of the last panel log write; throttles logging to one write per 0.5 s.
        /// </summary>
        float _fwLogT;

        /// <summary>
        /// Found once as the direct child of Hips named "Spine", and looked up again on later
        /// frames while still null.
        /// </summary>
        Transform _spine;

        /// <summary>
        /// Four smoothed panel angles: lean then fold for the left side, then lean then fold for
        /// the right.
        /// </summary>
        float[] _fwTh;

        /// <summary>
        /// Fold index from the last panel pass; an overridden chain's bones with a segment index
        /// below it take the lean rotation.
        /// </summary>
        int _fwJf = 1;

        /// <summary>
        /// False until the first frame has snapped all points onto their targets.
        /// </summary>
        bool _init;

        /// <summary>
        /// Rates per second, turned into per-step factors with 1 - exp(-rate * dt); at dt = 1/60
        /// this gives about 0.208 for body following and 0.064 for air drag.
        /// </summary>
        const float BodyDamp = 14f, AirDrag = 4f;

        /// <summary>
        /// Builds two thigh capsules and two shin capsules from the named bones, with radii chosen
        /// by the mesh name. Each call appends to _caps without clearing it.
        /// </summary>
        public void FindColliders(Transform[] bones)
        {
            // Exact-name lookup returning the first match; null entries in the array are skipped.
            Func<string, Transform> find = n => bones.FirstOrDefault(b => b != null && b.name == n);
            // Adds a capsule only when both bones exist. The UpLeg flag marks thigh capsules,
            // which are the ones that widen with swing and are used by the over-thigh, panel and
            // pouch checks.
            Action<string, string, float> cap = (a, b, r) =>
            {
                var ba = find(a);
                var bb = find(b);
                if (ba != null && bb != null)
                {
                    _caps.Add(new Cap() { A = ba, B = bb, R = r, UpLeg = a.EndsWith("UpLeg", StringComparison.Ordinal) });
                }
            };
            // First mesh family: thighs get a radius chosen per mesh, and shins always get 0.10.
            if (Rig != null && Rig.Mesh != null &&
                (Rig.Mesh.name.Contains("VellfariChest") || Rig.Mesh.name.Contains("FellwalkerChest") ||
                    Rig.Mesh.name.Contains("ThokufariChest") || Rig.Mesh.name.Contains("GlodvardChest") ||
                    Rig.Mesh.name.Contains("HuldrChest")))
            {
                // FellwalkerChest takes the radius from Dev.Get("fw.thigh") with default 0.15,
                // VellfariChest takes 0.13, and the other three names in this branch take 0.12.
                float r = Rig.Mesh.name.Contains("FellwalkerChest") ? Dev.Get("fw.thigh", 0.15f) : Rig.Mesh.name.Contains("VellfariChest") ? 0.13f : Rig.Mesh.name.Contains("ThokufariChest") || Rig.Mesh.name.Contains("GlodvardChest") || Rig.Mesh.name.Contains("HuldrChest") || Rig.Mesh.name.Contains("NorseBoneLegs") ? 0.12f : 0.13f;
                cap("LeftUpLeg", "LeftLeg", r);
                cap("RightUpLeg", "RightLeg", r);
                cap("LeftLeg", "LeftFoot", 0.10f);
                cap("RightLeg", "RightFoot", 0.10f);
                return;
            }
            // NorseBoneLegs meshes get wider capsules: 0.15 on the thighs and 0.12 on the shins.
            if (Rig != null && Rig.Mesh != null && Rig.Mesh.name.Contains("NorseBoneLegs"))
            {
                cap("LeftUpLeg", "LeftLeg", 0.15f);
                cap("RightUpLeg", "RightLeg", 0.15f);
                cap("LeftLeg", "LeftFoot", 0.12f);
                cap("RightLeg", "RightFoot", 0.12f);
                return;
            }
            // Any other mesh gets 0.16 thighs and 0.12 shins.
            cap("LeftUpLeg", "LeftLeg", 0.16f);
            cap("RightUpLeg", "RightLeg", 0.16f);
            cap("LeftLeg", "LeftFoot", 0.12f);
            cap("RightLeg", "RightFoot", 0.12f);
        }

        /// <summary>
        /// Removes the Holder object when this component is destroyed.
        /// </summary>
        void OnDestroy()
        {
            if (Holder != null)
            {
                Destroy(Holder);
            }
        }

        /// <summary>
        /// Cache for IsFwCoat, keyed on the mesh instance it was computed for.
        /// </summary>
        bool _fwCoatKnown;

        bool _fwCoat;

        Mesh _fwCoatFor;

        /// <summary>
        /// Answers whether Rig.Mesh is a FellwalkerChest mesh, recomputing only when the mesh
        /// reference differs from the cached one, so swapping meshes is picked up on the next call.
        /// Rig must not be null.
        /// </summary>
        bool IsFwCoat()
        {
            Mesh m = Rig.Mesh;

            if (!_fwCoatKnown || !ReferenceEquals(m, _fwCoatFor))
            {
                _fwCoatKnown = true;
                _fwCoatFor = m;
                _fwCoat = m != null && m.name.Contains("FellwalkerChest");
            }

            return _fwCoat;
        }

        /// <summary>
        /// The order of steps matters: belt frame, then tilt, then targets, then the Verlet step
        /// and constraints, then panel overrides that replace _pos for whole chains, then the bone
        /// pass reading _pos, then the pouch. Each later step reads what the earlier ones wrote
        /// this frame.
        /// </summary>
        void LateUpdate()
        {
            if (Rig == null || Hips == null || Bones == null)
            {
                return;
            }

            // Ten chains of three segments each; P = 4 points per chain including the base, so
            // point g * P is the pinned base and V = 40 points in total.
            int R = 10, S = 3, P = S + 1, V = R * P;
            // Allocated once at the fixed size of 40, since R, S and P never change.
            if (_pos == null)
            {
                _pos = new Vector3[V];
                _prev = new Vector3[V];
                _target = new Vector3[V];
                _hipsT = new Vector3[V];
            }

            // Maps rest joints from the bind space into world through the current hips transform.
            Matrix4x4 hipsW = Hips.localToWorldMatrix * Rig.BindHips;

            // Starts as the hips rotation and is later replaced by the blended or tilted belt
            // rotation.
            Quaternion beltRot = Hips.rotation;

            // Fellwalker coat: the belt frame is a blend of the hips and spine frames.
            if (IsFwCoat() && Dev.Get("fw.beltframe", 1f) > 0f)
            {
                if (_spine == null)
                {
                    _spine = Hips.Find("Spine");
                }

                if (_spine != null)
                {
                    // Weight of the spine in the blend; the default 0.7 gives 70 % spine and 30 %
                    // hips.
                    float bw = Dev.Get("fw.beltspine", 0.7f);
                    Matrix4x4 spineW = _spine.localToWorldMatrix * Rig.BindSpine;
                    Matrix4x4 blend = default(Matrix4x4);

                    // The two matrices are blended element by element, so the result need not be a
                    // pure rotation; it is used only to map points and to read axis columns.
                    for (int i = 0; i < 16; i++)
                    {
                        blend[i] = hipsW[i] * (1f - bw) + spineW[i] * bw;
                    }

                    // Column 2 is each matrix's forward axis and column 1 its up axis.
                    Vector3 hz = hipsW.GetColumn(2), hy = hipsW.GetColumn(1);
                    Vector3 bzv = blend.GetColumn(2), byv = blend.GetColumn(1);

                    // LookRotation is undefined for zero vectors, so the blend is kept only when
                    // all four axes are non-degenerate; otherwise the hips frame stays.
                    if (hz.sqrMagnitude > 1e-10f && bzv.sqrMagnitude > 1e-10f &&
                        hy.sqrMagnitude > 1e-10f && byv.sqrMagnitude > 1e-10f)
                    {
                        // The rotation taking the hips axes onto the blended axes, applied on top
                        // of the hips rotation, so the belt rotation follows the blended frame.
                        beltRot = Quaternion.LookRotation(bzv, byv) *
                            Quaternion.Inverse(Quaternion.LookRotation(hz, hy)) * Hips.rotation;
                        hipsW = blend;
                    }
                }
            }

            // Sized to one base per chain.
            if (_rootU == null || _rootU.Length != R)
            {
                _rootU = new Vector3[R];
            }

            for (int g = 0; g < R; g++)
            {
                // Chain bases are every P-th joint.
                _rootU[g] = hipsW.MultiplyPoint3x4(Rig.Joints[g * P]);
            }

            // Belt tilt: swing the whole belt frame so the chain bases on each side rise by that
            // side's measured thigh lift. fw.belttilt 0 turns it off; the angle is capped by fw.tiltmax.
            _tiltOn = Rig.BeltBone >= 0 && Belt != null && Dev.Get("fw.belttilt", 1f) > 0f;

            // Needs the side masks from an earlier panel pass, so there is no tilt on the first
            // frames.
            if (_tiltOn && _fwIn != null && _fwIn[0] != null && _fwIn[1] != null)
            {
                // w is the belt centre, and ax points from it to the mean of the bases, serving as
                // the belt's own up axis.
                Vector3 w = hipsW.MultiplyPoint3x4(Rig.Centre);
                Vector3 c = Vector3.zero;

                for (int g = 0; g < R; g++)
                {
                    c += _rootU[g];
                }

                Vector3 ax = c / R - w;
                // Falls back to world up when the bases average onto the centre.
                ax = ax.sqrMagnitude > 1e-8f ? ax.normalized : Vector3.up;

                // Average base direction of the groups on each side.
                Vector3 pD = Vector3.zero, pT = Vector3.zero;
                int nD = 0, nT = 0;
                float rv = 0f;

                for (int g = 0; g < R; g++)
                {
                    // Each base offset is projected into the plane across ax; rv accumulates their
                    // lengths for the mean ring radius.
                    Vector3 ru = _rootU[g] - w;
                    ru -= ax * Vector3.Dot(ru, ax);
                    rv += ru.magnitude;

                    if (_fwIn[0][g])
                    {
                        pD += ru;
                        nD++;
                    }

                    if (_fwIn[1][g])
                    {
                        pT += ru;
                        nT++;
                    }
                }

                // Mean horizontal radius of the ring.
                rv /= R;

                if (nD > 0 && nT > 0)
                {
                    pD /= nD;
                    pT /= nT;
                    // Sum of the two side directions, bisecting them; for example, the front when
                    // the sides are front-left and front-right.
                    Vector3 d = pD.normalized + pT.normalized;

                    if (d.sqrMagnitude > 1e-6f)
                    {
                        d.Normalize();
                        // Second in-plane axis, so d and a span the plane across ax.
                        Vector3 a = Vector3.Cross(ax, d);
                        // The side averages measured from the pivot o = w - d * rv, the point on
                        // the ring opposite d.
                        Vector3 p1d = pD + d * rv, p1a = pT + d * rv;

                        float k = Dev.Get("fw.tiltk", 1f);
                        float dD = _fwH[0] * k;
                        float dT = _fwH[1] * k;
                        // Solves Dot(p1d, t) = dD and Dot(p1a, t) = dT for t = x * d + y * a by
                        // Cramer's rule, so each side's average base is asked to rise by that
                        // side's lift.
                        float c1d = Vector3.Dot(p1d, d), a1d = Vector3.Dot(p1d, a);
                        float c1a = Vector3.Dot(p1a, d), a1a = Vector3.Dot(p1a, a);
                        float det = c1d * a1a - a1d * c1a;

                        // det is near zero when both side points lie on one line through the
                        // pivot; the tilt is also skipped when neither side lifts by more than 0.1
                        // mm.
                        if (Mathf.Abs(det) > 1e-6f && (dD > 1e-4f || dT > 1e-4f))
                        {
                            Vector3 t = d * ((dD * a1a - dT * a1d) / det) + a * ((c1d * dT - c1a * dD) / det);
                            float m = t.magnitude;

                            if (m > 1e-5f)
                            {
                                // For small angles, rotating a point p about Cross(t, ax) by
                                // atan(|t|) raises it along ax by about Dot(p, t). For example,
                                // |t| = 0.2 gives about 11.3 degrees, under the default cap of 20.
                                float ang = Mathf.Min(Mathf.Atan(m) * Mathf.Rad2Deg,
                                    Dev.Get("fw.tiltmax", 20f));
                                Vector3 b = Vector3.Cross(t, ax);
                                Quaternion dq = Quaternion.AngleAxis(ang, b.normalized);
                                // The swing pivots about the ring edge opposite d, so the side
                                // toward d rises.
                                Vector3 o = w - d * rv;
                                Matrix4x4 swing = Matrix4x4.Translate(o) * Matrix4x4.Rotate(dq) * Matrix4x4.Translate(-o);
                                // The swing is applied to the whole frame, so targets, the centre
                                // and the belt all use the tilted pose.
                                hipsW = swing * hipsW;
                                beltRot = dq * beltRot;
                            }
                        }
                    }
                }
            }

            // Follow target: the rest pose in the hips frame, blended toward the thighs per segment.
            Vector3 followA = _target[0]; // last frame's first follow target, for the anchor offset
            bool thighOn = ThighL != null && ThighR != null && Rig.Follow != null;
            // The bind matrices carry rest joints into each thigh's frame; without thigh follow
            // both fall back to the belt frame and the blend has no effect.
            Matrix4x4 tL = thighOn ? ThighL.localToWorldMatrix * Rig.BindL : hipsW;
            Matrix4x4 tR = thighOn ? ThighR.localToWorldMatrix * Rig.BindR : hipsW;

            for (int i = 0; i < V; i++)
            {
                _hipsT[i] = hipsW.MultiplyPoint3x4(Rig.Joints[i]);
                _target[i] = _hipsT[i];
                // seg is the point's index along its chain and gg its group.
                int seg = i % P, gg = i / P;

                // Bases never follow the thighs, and neither does any group whose Follow is zero
                // or less.
                if (!thighOn || seg == 0 || Rig.Follow[gg] <= 0f)
                {
                    continue;
                }

                // Follow grows down the chain; for example, Follow 0.8 at segment 2 gives f = 0.7
                // * 0.8 = 0.56.
                float f = (seg == 1 ? 0.25f : seg == 2 ? 0.7f : 1f) * Rig.Follow[gg];
                // LeftShare 0 follows only the right thigh and 1 only the left.
                Vector3 near = Vector3.Lerp(tR.MultiplyPoint3x4(Rig.Joints[i]),
                    tL.MultiplyPoint3x4(Rig.Joints[i]), Rig.LeftShare[gg]);
                _target[i] = Vector3.Lerp(_hipsT[i], near, f);
            }

            // Centre and body-up from the same world transform as this frame's joints.
            Vector3 centre = hipsW.MultiplyPoint3x4(Rig.Centre);
            Vector3 bsum = Vector3.zero;

            for (int g = 0; g < R; g++)
            {
                bsum += Rig.Joints[g * P];
            }

            // Body up points from the centre toward the mean chain base, falling back to world up.
            Vector3 armC = hipsW.MultiplyPoint3x4(bsum / R) - centre;
            Vector3 up = armC.sqrMagnitude > 1e-8f ? armC.normalized : Vector3.up;

            // Anchor movement since last frame; a jump of more than 2 m resets the chains.
            Vector3 off = _target[0] - followA;

            // On the first frame, or after a jump of more than 2 m (squared length 4), all points
            // snap onto their targets with zero velocity.
            if (!_init || off.sqrMagnitude > 4f)
            {
                for (int i = 0; i < V; i++)
                {
                    _prev[i] = _pos[i] = _target[i];
                }

                _init = true;
                off = Vector3.zero;
            }

            // dt is held between 1/240 and 1/30 s; damp then ranges from about 0.999 to 0.990, and
            // equals 0.995 at 1/60.
            float dt = Mathf.Clamp(Time.deltaTime, 1f / 240f, 1f / 30f);
            float damp = Mathf.Pow(0.995f, dt * 60f);

            // Verlet step: velocity pulled toward the body's motion and reduced by air drag.
            float bodyK = 1f - Mathf.Exp(-BodyDamp * dt);
            float airK = 1f - Mathf.Exp(-AirDrag * dt);
            // Gravity as a per-step displacement; at dt = 1/60 this is about 2.7 mm.
            Vector3 grav = Vector3.down * 9.81f * dt * dt;
            Vector3 go = Vector3.zero;

            for (int g = 0; g < R; g++)
            {
                // Bases are pinned to their targets with no velocity.
                _pos[g * P] = _prev[g * P] = _target[g * P];

                for (int i = 1; i < P; i++)
                {
                    int idx = g * P + i;
                    _pos[idx] += go;
                    _prev[idx] += go;
                    // The last step's displacement, damped; blending it toward the anchor movement
                    // carries the chains along with the belt instead of leaving them behind.
                    Vector3 v = (_pos[idx] - _prev[idx]) * damp;
                    _prev[idx] = _pos[idx];
                    v += (off - v) * bodyK;   // the skirt rides the belt
                    v -= v * airK;            // air drag
                    _pos[idx] += v + grav;
                }
            }

            // Four relaxation rounds. Within each round the constraints run in a fixed order, so
            // later ones (legs, then no-rise) have the last word.
            for (int k = 0; k < 4; k++)
            {
                // Segment lengths, with a pull toward the follow target.
                for (int g = 0; g < R; g++)
                {
                    for (int i = 1; i <= S; i++)
                    {
                        int idx = g * P + i;
                        // The pull fraction is Pull[i] * Rig.PullK capped at 1; with PullK = 1,
                        // segment 1 moves 3 % of the way toward its target each round.
                        _pos[idx] += (_target[idx] - _pos[idx]) * Mathf.Min(1f, Pull[i] * Rig.PullK);
                        // Walking from the base, each point is set to its rest segment length
                        // along its current direction from the already-corrected point above it.
                        Vector3 tbar = _target[idx] - _target[idx - 1];
                        float want = tbar.magnitude;
                        Vector3 dd = _pos[idx] - _pos[idx - 1];
                        float d = dd.magnitude;

                        if (d > 1e-6f)
                        {
                            _pos[idx] = _pos[idx - 1] + dd * (want / d);
                        }
                    }
                }

                // Ring constraint between neighbouring active groups.
                for (int g = 0; g < R; g++)
                {
                    // Group 9 wraps to group 0, closing the ring.
                    int next = (g + 1) % R;

                    for (int i = 1; i < P; i++)
                    {
                        if (Rig.Active != null && (!Rig.Active[g] || !Rig.Active[next]))
                        {
                            continue;
                        }

                        int a = g * P + i, b = next * P + i;
                        Vector3 tbar = _target[a] - _target[b];
                        float want = tbar.magnitude;
                        Vector3 dd = _pos[b] - _pos[a];
                        float d = dd.magnitude;

                        if (d < 1e-6f)
                        {
                            continue;
                        }

                        // Both points move toward each other by Ring * (d - want), so Ring = 0.5
                        // closes the whole gap to the target spacing in one step.
                        Vector3 corr = dd * (Rig.Ring * (d - want) / d);
                        _pos[a] += corr;
                        _pos[b] -= corr;
                    }
                }

                // Envelope: each point stays within MaxDev of its target, and may not move more
                // than 1 cm toward the body's centreline.
                for (int g = 0; g < R; g++)
                {
                    for (int i = 1; i <= S; i++)
                    {
                        int idx = g * P + i;
                        Vector3 e = _pos[idx] - _target[idx];
                        float m = e.magnitude;
                        // The allowed distance grows down the chain and scales with Rig.SegScale;
                        // segment 3 allows 0.52 * SegScale.
                        float mx = MaxDev[i] * Rig.SegScale;

                        if (m > mx)
                        {
                            _pos[idx] = _target[idx] + e * (mx / m);
                            e = _pos[idx] - _target[idx];
                        }

                        // Horizontal outward direction from the centre at the target, with the
                        // body-up part removed.
                        Vector3 bz = _target[idx] - centre;
                        bz -= up * Vector3.Dot(bz, up);
                        float bzm = bz.magnitude;
                        if (bzm >= 1e-4f)
                        {
                            bz /= bzm;
                            float toy = Vector3.Dot(e, bz);
                            // A negative toy means the point moved inward from its target;
                            // anything past 1 cm inward is pushed back out.
                            if (toy < -0.01f)
                            {
                                _pos[idx] += bz * (-0.01f - toy);
                            }
                        }
                    }
                }

                // Not inside the legs: every cloth point against each leg capsule.
                for (int c = 0; c < _caps.Count; c++)
                {
                    Cap cp = _caps[c];
                    // Capsule axis from A to B, in world space.
                    Vector3 ca = cp.A.position;
                    Vector3 d = cp.B.position - ca;
                    float d2 = d.sqrMagnitude;
                    float rr = cp.R;

                    // Thigh capsules widen as the thigh swings past 30 degrees from vertical.
                    if (cp.UpLeg && d2 > 1e-9f)
                    {
                        float aw = Vector3.Angle(d, Vector3.down);
                        // Worked example: a thigh 55 degrees from straight down gives (55 - 30) /
                        // 50 = 0.5, SmoothStep 0.5, and adds 0.0175 to the radius; at 80 degrees
                        // or more it adds the full 0.035.
                        rr += 0.035f * Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((aw - 30f) / 50f));
                    }

                    for (int g = 0; g < R; g++)
                    {
                        for (int i = 1; i <= S; i++)
                        {
                            int idx = g * P + i;
                            // The projection is clamped to the axis segment, so both ends act as
                            // hemispheres.
                            float t = d2 > 1e-9f ? Mathf.Clamp01(Vector3.Dot(_pos[idx] - ca, d) / d2) : 0f;
                            Vector3 cc = ca + d * t;
                            Vector3 diff = _pos[idx] - cc;
                            float dist = diff.magnitude;
                            // A 2.5 cm margin over the capsule radius.
                            float rc = rr + 0.025f;

                            if (dist < rc)
                            {
                                // A point lying on the axis has no direction of its own, so it is
                                // pushed outward from the centre instead.
                                Vector3 diffn = dist > 1e-5f ? diff / dist : (_target[idx] - centre).normalized;
                                _pos[idx] = cc + diffn * rc;
                            }
                        }
                    }
                }

                // No segment may rise more than a tenth of its length above the point it hangs from.
                if (Plugin.SkirtNoRise)
                {
                    for (int g = 0; g < R; g++)
                    {
                        for (int i = 1; i <= S; i++)
                        {
                            int idx = g * P + i;
                            Vector3 d = _pos[idx] - _pos[idx - 1];
                            float dl = d.magnitude;

                            if (dl < 1e-6f)
                            {
                                continue;
                            }

                            // For example, a 0.2 m segment may rise at most 0.02 m above its upper
                            // point.
                            float lim = 0.1f * dl;

                            if (d.y <= lim)
                            {
                                continue;
                            }

                            Vector3 h = new Vector3(d.x, 0f, d.z);

                            // Straight up: fall back to the outward direction.
                            if (h.sqrMagnitude < 1e-10f)
                            {
                                h = _target[idx] - centre;
                                h.y = 0f;

                                if (h.sqrMagnitude < 1e-10f)
                                {
                                    h = Vector3.forward;
                                }
                            }

                            h.Normalize();
                            // Rebuilds the segment at its current length dl, with rise lim and
                            // horizontal reach sqrt(dl^2 - lim^2), along world y.
                            _pos[idx] = _pos[idx - 1] + h * Mathf.Sqrt(Mathf.Max(0f, dl * dl - lim * lim)) + Vector3.up * lim;
                        }
                    }
                }
            }

            // Over-the-thigh drape for the Fellwalker coat, off unless fw.overthigh is set.
            if (IsFwCoat() && Dev.Get("fw.overthigh", 0f) > 0f)
            {
                // The character root's forward direction, flattened against body up.
                Vector3 rootN = Hips.root.forward;
                rootN -= up * Vector3.Dot(rootN, up);

                if (rootN.sqrMagnitude > 1e-8f)
                {
                    rootN.Normalize();

                    // rootR is the clearance used for chain bases; under scales the reach of the
                    // over-thigh test.
                    float rootR = Dev.Get("fw.rootr", 0.13f);
                    float under = Dev.Get("fw.under", 1.8f);
                    // Two passes, each pushing points out of the thighs and then restoring segment
                    // lengths.
                    for (int pass = 0; pass < 2; pass++)
                    {
                        for (int c = 0; c < _caps.Count; c++)
                        {
                            Cap cp = _caps[c];
                            if (!cp.UpLeg)
                            {
                                continue;
                            }

                            Vector3 ca = cp.A.position;
                            Vector3 d = cp.B.position - ca;
                            float d2 = d.sqrMagnitude;
                            if (d2 < 1e-9f)
                            {
                                continue;
                            }

                            Vector3 dn = d / Mathf.Sqrt(d2);
                            // The root forward turned by the rotation taking body-down onto the
                            // thigh axis, then made perpendicular to that axis: this marks the
                            // front face of the thigh.
                            Vector3 tn = Quaternion.FromToRotation(-up, dn) * rootN;
                            tn -= dn * Vector3.Dot(tn, dn);
                            if (tn.sqrMagnitude < 1e-8f)
                            {
                                continue;
                            }

                            tn.Normalize();
                            // The same swing-widened radius and 2.5 cm margin as the main leg
                            // constraint.
                            float rc = cp.R + 0.035f *
                                Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Vector3.Angle(d, Vector3.down) - 30f) / 50f)) + 0.025f;

                            for (int g = 0; g < R; g++)
                            {
                                // Unlike the main loops, this one includes the bases (i = 0),
                                // which use rootR as their band.
                                for (int i = 0; i <= S; i++)
                                {
                                    int idx = g * P + i;
                                    float t = Vector3.Dot(_pos[idx] - ca, d) / d2;
                                    // Only points whose projection falls between 2 % and 100 % of
                                    // the way along the thigh.
                                    if (t < 0.02f || t > 1f)
                                    {
                                        continue;
                                    }

                                    Vector3 cc = ca + d * t;
                                    Vector3 diff = _pos[idx] - cc;
                                    float dist = diff.magnitude;
                                    float band = i == 0 ? rootR : rc;
                                    if (dist < 1e-5f)
                                    {
                                        diff = tn;
                                        dist = 1e-5f;
                                    }

                                    Vector3 dir = diff / dist;
                                    float side = Vector3.Dot(dir, tn);
                                    bool inside = dist < band;
                                    // Points behind the thigh front (side < 0) are also moved
                                    // while within band * under; for example, a band of 0.16 with
                                    // under 1.8 reaches 0.288.
                                    bool overthigh = i > 0 && side < 0f && dist < band * under;
                                    if (inside || overthigh)
                                    {
                                        // Directions not clearly in front are turned toward the
                                        // front by removing their tn part and adding 0.6 * tn.
                                        if (side < 0.3f)
                                        {
                                            dir = dir - tn * side + tn * 0.6f;
                                            dir.Normalize();
                                        }

                                        // Points end at least the band distance from the axis.
                                        _pos[idx] = cc + dir * Mathf.Max(dist, band);
                                    }
                                }

                                // After the push, each chain is re-lengthened from its base to its
                                // rest segment lengths.
                                for (int i = 1; i <= S; i++)
                                {
                                    int idx = g * P + i;
                                    Vector3 target = _target[idx] - _target[idx - 1];
                                    float want = target.magnitude;
                                    Vector3 len = _pos[idx] - _pos[idx - 1];
                                    float got = len.magnitude;
                                    if (got > 1e-6f)
                                    {
                                        _pos[idx] = _pos[idx - 1] + len * (want / got);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Fellwalker panel: per side, lean and then fold the flaps on that side until their
            // samples clear the thigh capsules, and nudge neighbouring groups partway.
            _fwOv = null;

            // Runs only for the Fellwalker coat, with both thighs set and panel samples present.
            if (IsFwCoat() && Dev.Get("fw.panel", 1f) > 0f && ThighL != null && ThighR != null && Rig.FwS != null && Rig.FwS.Length > 0)
            {
                // Forward direction of the character, flattened against body up.
                Vector3 outBase = Hips.root.forward;
                outBase -= up * Vector3.Dot(outBase, up);

                if (outBase.sqrMagnitude > 1e-8f)
                {
                    outBase.Normalize();
                    if (_fwTh == null)
                    {
                        _fwTh = new float[4]; // per side: lean angle then fold angle
                    }

                    _fwOv = new bool[R];
                    if (_fwRA == null)
                    {
                        _fwRA = new Quaternion[R];
                        _fwRB = new Quaternion[R];
                    }

                    // The fold index is clamped to 1..S. In the search, samples on segments below
                    // it lean and the rest fold; in placement, points up to index fold lean and
                    // later points hang from the folded point.
                    int fold = Mathf.Clamp((int)Dev.Get("fw.pfold", 1f), 1, S);
                    // Tuning read through Dev.Get, with defaults of 5 cm near-base skip, 0.12
                    // panel radius, 0.115 floor, 0.92 rest factor, 2.5 cm clearance, 90 degree cap
                    // and 0.12 minimum along the thigh.
                    float nearD = Dev.Get("fw.pnear", 0.05f);
                    float pr = Dev.Get("fw.prad", 0.12f);
                    float floorD = Dev.Get("fw.pfloor", 0.115f);
                    float pRest = Dev.Get("fw.prest", 0.92f);
                    float pClear = Dev.Get("fw.pclear", 0.025f);
                    float pMax = Dev.Get("fw.pmax", 90f);
                    float ptMin = Dev.Get("fw.ptmin", 0.12f);

                    // Each sample s belongs to group Rig.FwSC[s] and segment Rig.FwSK[s], with
                    // Rig.FwSD[s] as its rest distance.
                    int ns = Rig.FwS.Length;

                    if (_fwW == null || _fwW.Length != ns)
                    {
                        _fwW = new Vector3[ns];
                    }

                    for (int s = 0; s < ns; s++)
                    {
                        _fwW[s] = hipsW.MultiplyPoint3x4(Rig.FwS[s]);
                    }

                    for (int sd = 0; sd < 2; sd++)
                    {
                        // Side 0 is the left thigh and side 1 the right.
                        Transform thigh = sd == 0 ? ThighL : ThighR;

                        // Groups with a sample on this side of the plane between the thighs.
                        bool[] fin = new bool[R];
                        bool any = false;
                        // db points from the right thigh to the left, so the sign of the dot
                        // product sorts samples by side; a group can be flagged on both sides.
                        Vector3 db = ThighL.position - ThighR.position;

                        for (int s = 0; s < ns; s++)
                        {
                            if (Vector3.Dot(_fwW[s] - centre, db) > 0f == (sd == 0))
                            {
                                fin[Rig.FwSC[s]] = true;
                                any = true;
                            }
                        }

                        if (!any)
                        {
                            continue;
                        }

                        // Horizontal direction of the thigh toward its child bone.
                        Transform child = thigh.childCount > 0 ? thigh.GetChild(0) : null;
                        // Without a child bone the direction is -up, which is empty after
                        // flattening, so panelOut stays outBase.
                        Vector3 fromC = child != null ? child.position - thigh.position : -up;
                        fromC -= up * Vector3.Dot(fromC, up);
                        Vector3 panelOut = outBase;

                        if (fromC.sqrMagnitude > 1e-6f)
                        {
                            fromC.Normalize();
                            // Only a thigh swung forward bends the panel direction, halfway
                            // between the thigh and forward.
                            if (Vector3.Dot(fromC, outBase) > 0f)
                            {
                                panelOut = (fromC + outBase).normalized;
                            }
                        }

                        // The axis turning hanging-down toward panelOut; every lean and fold
                        // rotation below is about it.
                        Quaternion lean = Quaternion.FromToRotation(-up, panelOut);
                        lean.ToAngleAxis(out float leanAng, out Vector3 leanAxis);

                        // Lift: the smallest height along the rise direction at which every base
                        // on this side clears the thigh capsules.
                        Vector3 rise = (up + outBase * Dev.Get("fw.hout", 0f)).normalized;
                        float hlift = 0f;
                        float hmax = Dev.Get("fw.hmax", 0.14f);

                        // For each group on this side, heights are tried in 1 cm steps and the
                        // first one clear of every thigh capsule is taken; hlift keeps the
                        // largest. For example, clears at 0.03 and 0.05 give 0.05.
                        for (int g = 0; g < R; g++)
                        {
                            if (!fin[g])
                            {
                                continue;
                            }

                            Vector3 top = _rootU != null ? _rootU[g] : _hipsT[(g * P)];
                            for (float hh = 0f; hh <= hmax + 1e-4f; hh += 0.01f)
                            {
                                Vector3 hw = top + rise * hh;
                                bool hok = true;

                                for (int c = 0; c < _caps.Count; c++)
                                {
                                    Cap cp = _caps[c];
                                    if (!cp.UpLeg)
                                    {
                                        continue;
                                    }

                                    Vector3 ca = cp.A.position;
                                    Vector3 d = cp.B.position - ca;
                                    float d2 = d.sqrMagnitude;
                                    if (d2 < 1e-9f)
                                    {
                                        continue;
                                    }

                                    float t = Vector3.Dot(hw - ca, d) / d2;
                                    if (t < 0f || t > 1f)
                                    {
                                        continue;
                                    }

                                    Vector3 diff = hw - (ca + d * t);
                                    if (diff.magnitude < (pr + pClear))
                                    {
                                        hok = false;
                                        break;
                                    }
                                }

                                if (hok)
                                {
                                    // A clear height no larger than the current hlift stops this
                                    // group's search without lowering hlift.
                                    if (hh <= hlift)
                                    {
                                        break;
                                    }

                                    hlift = hh;
                                    break;
                                }

                                // A group that never clears up to hmax sets hlift to hmax.
                                if (hh + 0.01f > hmax + 1e-4f)
                                {
                                    hlift = hmax; // boxed in: deepest tested sample
                                }
                            }
                        }

                        // At dt = 1/60 the easing factor is 1 - exp(-0.1), about 0.095 per frame.
                        float hBlend = 1f - Mathf.Exp(-6f * dt);
                        _fwH[sd] = hlift >= _fwH[sd] ? hlift : Mathf.Lerp(_fwH[sd], hlift, hBlend);
                        if (_fwIn == null)
                        {
                            _fwIn = new bool[2][];
                        }

                        // Stored for next frame's belt tilt.
                        _fwIn[sd] = fin;
                        // With the tilt on, the lift is already in the belt frame, so no offset is
                        // added here.
                        Vector3 hip = _tiltOn ? Vector3.zero : rise * _fwH[sd];

                        // The search is capped at the thigh's own lean plus fw.pover.
                        float tLean = 90f;
                        // tLean is the thigh's angle from body-down, or 90 when no thigh capsule
                        // starts at this thigh.
                        foreach (Cap ths in _caps)
                        {
                            if (ths.UpLeg && ths.A == thigh)
                            {
                                tLean = Vector3.Angle(ths.B.position - ths.A.position, -up);
                            }
                        }

                        // For example, a thigh at 40 degrees with the default 10 caps the lean
                        // search at min(90, 50) = 50 degrees.
                        float pin = Mathf.Min(pMax, tLean + Dev.Get("fw.pover", 10f));

                        const float step = 5f;

                        // Lean first (segments above the fold), then fold (segments from the fold on).
                        float aLean = 0f, aFold = 0f;

                        // Pass 0 searches the lean angle from 0 to the cap in 5 degree steps; pass
                        // 1 searches the extra fold on top of the chosen lean, up to cap - lean +
                        // 20.
                        for (int pass = 0; pass < 2; pass++)
                        {
                            float best = -1f;
                            float bestPen = float.MaxValue;
                            float bestDeg = 0f;

                            for (float el = 0f; el <= (pass == 0 ? pin : Mathf.Max(0f, pin - aLean + 20f)) + 0.1f; el += step)
                            {
                                // In pass 0 both rotations are the same trial angle; in pass 1, qa
                                // holds the chosen lean and qb adds the trial fold.
                                Quaternion qa = Quaternion.AngleAxis(pass == 0 ? el : aLean, leanAxis);
                                Quaternion qb = Quaternion.AngleAxis(pass == 0 ? el : aLean + el, leanAxis);
                                float pen = 0f;

                                for (int s = 0; s < ns; s++)
                                {
                                    int cgg = Rig.FwSC[s];
                                    if (!fin[cgg])
                                    {
                                        continue;
                                    }

                                    int seg2 = Rig.FwSK[s];
                                    // Samples within nearD of their chain base are skipped, since
                                    // rotation barely moves them.
                                    Vector3 toFace = _fwW[s] - _hipsT[cgg * P];
                                    if (toFace.sqrMagnitude < nearD * nearD)
                                    {
                                        continue;
                                    }

                                    // Pass 0 scores only lean samples and pass 1 only fold
                                    // samples.
                                    if ((pass == 0 && seg2 >= fold) || (pass == 1 && seg2 < fold))
                                    {
                                        continue;
                                    }

                                    Vector3 pc = _hipsT[cgg * P] + hip;
                                    Vector3 target = _fwW[s] + hip;
                                    Vector3 cur;
                                    if (seg2 < fold)
                                    {
                                        // Lean samples turn about the lifted base; fold samples
                                        // follow the leaned fold point and turn the rest of the
                                        // way by qb.
                                        cur = pc + qa * (target - pc);
                                    }
                                    else
                                    {
                                        Vector3 fp = _hipsT[cgg * P + fold] + hip;
                                        cur = pc + qa * (fp - pc) + qb * (target - fp);
                                    }

                                    for (int c = 0; c < _caps.Count; c++)
                                    {
                                        Cap cp = _caps[c];
                                        if (!cp.UpLeg)
                                        {
                                            continue;
                                        }

                                        Vector3 ca = cp.A.position;
                                        Vector3 d = cp.B.position - ca;
                                        float d2 = d.sqrMagnitude;
                                        if (d2 < 1e-9f)
                                        {
                                            continue;
                                        }

                                        // Only the part of the thigh from ptMin to 1.05 of its
                                        // length is tested, so the hip end is ignored.
                                        float t = Vector3.Dot(cur - ca, d) / d2;
                                        if (t < ptMin || t > 1.05f)
                                        {
                                            continue;
                                        }

                                        Vector3 diff = cur - (ca + d * Mathf.Min(t, 1f));
                                        float allow = pr + pClear;
                                        float dist = diff.magnitude;

                                        // Rest-relative allowance: a sample that rests closer to the
                                        // thigh is allowed that close again, down to floorD.
                                        if (Rig.FwSD != null && pRest > 0f)
                                        {
                                            // A sample that rests closer than the standard
                                            // clearance is allowed that close again, but never
                                            // closer than floorD. For example, FwSD 0.1 gives
                                            // 0.092, raised to the 0.115 floor and kept under
                                            // 0.145.
                                            allow = Mathf.Min(pr + pClear, Mathf.Max(floorD, Rig.FwSD[s] * pRest));
                                        }
                                        if (dist < allow)
                                        {
                                            // Penetration is summed as the shortfall from the
                                            // allowance over all samples and capsules.
                                            pen += allow - dist;
                                        }
                                    }
                                }

                                // The search stops at the smallest angle with no penetration.
                                if (pen <= 1e-4f)
                                {
                                    best = el;

                                    break; // smallest angle that clears
                                }

                                if (_fwBad == null || _fwBad.Length < 64)
                                {
                                    _fwBad = new float[64];
                                }

                                _fwBad[Mathf.Min(63, (int)(el / step))] = pen; // diagnostic: penetration by angle

                                // Tracks the least penetration seen; a later angle replaces it
                                // only if it is better by more than 1e-4, so ties keep the smaller
                                // angle.
                                if (pen < bestPen - 1e-4f)
                                {
                                    bestPen = pen;
                                    bestDeg = el;
                                }
                            }

                            if (best < 0f)
                            {
                                best = bestDeg; // nothing clears within the cap: least penetration
                            }

                            if (pass == 0)
                            {
                                aLean = best;
                            }
                            else
                            {
                                aFold = best;
                            }
                        }

                        // Logging is throttled to 0.5 s, with the timestamp updated after side 1
                        // so both sides are written together.
                        if (Dev.Get("fw.plog", 0f) > 0f && Time.time - _fwLogT > 0.5f)
                        {
                            int chains = 0;
                            int pts = 0;

                            for (int g = 0; g < R; g++)
                            {
                                if (fin[g])
                                {
                                    chains++;
                                }
                            }

                            for (int s = 0; s < ns; s++)
                            {
                                if (fin[Rig.FwSC[s]])
                                {
                                    pts++;
                                }
                            }

                            // Write failures are caught and ignored, so logging cannot interrupt
                            // the frame.
                            try
                            {
                                System.IO.File.AppendAllText(@"C:\PeltaLixArmor\debug\agent\fwpanel.txt",
                                    Time.time.ToString("0.0") + " side " + sd + " chains " + chains + " samples " + pts +
                                    " lift " + hlift.ToString("0.00") + " need " + aLean + "/" + aFold +
                                    " thighDotFace " + Vector3.Dot(fromC, outBase).ToString("0.00") +
                                    " thighAngle " + Vector3.Angle(child != null ? child.position - thigh.position : -up, -up).ToString("0") + "\r\n");
                            }
                            catch (Exception)
                            {
                            }

                            if (sd == 1)
                            {
                                _fwLogT = Time.time;
                            }
                        }

                        // Same smoothing as the lift: the angles jump up at once and ease down at
                        // rate 6 per second.
                        float fb = 1f - Mathf.Exp(-6f * dt);
                        _fwTh[sd * 2] = aLean >= _fwTh[sd * 2] ? aLean : Mathf.Lerp(_fwTh[sd * 2], aLean, fb);
                        _fwTh[sd * 2 + 1] = aFold >= _fwTh[sd * 2 + 1] ? aFold : Mathf.Lerp(_fwTh[sd * 2 + 1], aFold, fb);

                        // q0 is the smoothed lean and q1 the lean plus fold, both about leanAxis.
                        Quaternion q0 = Quaternion.AngleAxis(_fwTh[sd * 2], leanAxis);
                        Quaternion q1 = Quaternion.AngleAxis(_fwTh[sd * 2] + _fwTh[sd * 2 + 1], leanAxis);

                        for (int g = 0; g < R; g++)
                        {
                            if (!fin[g])
                            {
                                continue;
                            }

                            // Chains on this side are rebuilt rigidly from the rest pose at the
                            // lifted base, replacing their simulated positions.
                            int b = g * P;
                            Vector3 pivot = _hipsT[b] + hip;
                            _pos[b] = pivot;

                            for (int seg3 = 1; seg3 <= S; seg3++)
                            {
                                int idx = b + seg3;
                                if (seg3 <= fold)
                                {
                                    _pos[idx] = pivot + q0 * (_hipsT[idx] + hip - pivot);
                                }
                                else
                                {
                                    // Points past the fold hang from the leaned fold point, turned
                                    // by q1.
                                    _pos[idx] = _pos[b + fold] + q1 * (_hipsT[idx] - _hipsT[b + fold]);
                                }
                            }

                            // Tells the bone pass to use these exact rotations instead of deriving
                            // them from positions.
                            _fwOv[g] = true;
                            _fwRA[g] = q0;
                            _fwRB[g] = q1;
                        }

                        // Neighbouring groups on this side get a weighted share of the same
                        // rotation, then are pushed out of the thighs and re-lengthened.
                        float nwt = Dev.Get("fw.pnb", 1f);
                        // fw.pnb scales how much of the rotation neighbouring groups receive; 0
                        // turns this off.
                        if (nwt > 0f)
                        {
                            float hold = Dev.Get("fw.pnb0", 60f);
                            float band = Mathf.Max(10f, Dev.Get("fw.pnbw", 90f));

                            for (int g = 0; g < R; g++)
                            {
                                // Skips groups already handled on this side or overridden by the
                                // other side's pass.
                                if (fin[g] || _fwOv[g])
                                {
                                    continue;
                                }

                                if (Rig.Active != null && !Rig.Active[g])
                                {
                                    continue;
                                }

                                Vector3 outDir = _hipsT[g * P] - centre;
                                outDir -= up * Vector3.Dot(outDir, up);
                                if (outDir.sqrMagnitude < 1e-8f)
                                {
                                    continue;
                                }

                                outDir.Normalize();
                                // Keeps only groups whose outward direction lies on this side of
                                // the plane between the thighs.
                                if (Vector3.Dot(outDir, db) > 0f != (sd == 0))
                                {
                                    continue;
                                }

                                // The weight is full within hold degrees of forward and falls to
                                // zero over band more degrees; with 60 and 90, a group at 105
                                // degrees gets 1 - 45 / 90 = 0.5. Weights below 0.1 are skipped.
                                float wk = nwt * Mathf.Clamp01(1f - (Vector3.Angle(outDir, outBase) - hold) / band);
                                if (wk < 0.1f)
                                {
                                    continue;
                                }

                                // Partial rotations from identity toward the full lean and fold,
                                // scaled by the weight.
                                Quaternion q0e = Quaternion.Slerp(Quaternion.identity, q0, wk);
                                Quaternion q1e = Quaternion.Slerp(Quaternion.identity, q1, wk);
                                int b = g * P;
                                Vector3 pivot = _hipsT[b] + hip * wk;
                                _pos[b] = pivot;

                                for (int seg3 = 1; seg3 <= S; seg3++)
                                {
                                    int idx = b + seg3;
                                    if (seg3 <= fold)
                                    {
                                        _pos[idx] = pivot + q0e * (_hipsT[idx] + hip * wk - pivot);
                                    }
                                    else
                                    {
                                        _pos[idx] = _pos[b + fold] + q1e * (_hipsT[idx] - _hipsT[b + fold]);
                                    }
                                }

                                // Clearance for neighbours adds fw.psidepad, default 1 cm, to the
                                // panel clearance.
                                float clear = pr + pClear + Dev.Get("fw.psidepad", 0.01f);

                                // Two passes of pushing each point out of the thighs and then
                                // restoring its rest segment length from the point above.
                                for (int pass = 0; pass < 2; pass++)
                                {
                                    for (int seg3 = 1; seg3 <= S; seg3++)
                                    {
                                        int idx = b + seg3;

                                        for (int c = 0; c < _caps.Count; c++)
                                        {
                                            Cap cp = _caps[c];
                                            if (!cp.UpLeg)
                                            {
                                                continue;
                                            }

                                            Vector3 ca = cp.A.position;
                                            Vector3 d = cp.B.position - ca;
                                            float d2 = d.sqrMagnitude;
                                            if (d2 < 1e-9f)
                                            {
                                                continue;
                                            }

                                            float t = Mathf.Clamp01(Vector3.Dot(_pos[idx] - ca, d) / d2);
                                            Vector3 cc = ca + d * t;
                                            Vector3 diff = _pos[idx] - cc;
                                            float dist = diff.magnitude;
                                            if (dist >= clear)
                                            {
                                                continue;
                                            }

                                            Vector3 dirn = dist > 1e-5f ? diff / dist : outDir;
                                            _pos[idx] = cc + dirn * clear;
                                        }

                                        Vector3 rest = _hipsT[idx] - _hipsT[idx - 1];
                                        float want = rest.magnitude;
                                        Vector3 len = _pos[idx] - _pos[idx - 1];
                                        float got = len.magnitude;
                                        if (got > 1e-6f)
                                        {
                                            _pos[idx] = _pos[idx - 1] + len * (want / got);
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Kept for the bone pass, which splits lean and fold rotations at this index.
                    _fwJf = fold;
                }
            }

            Quaternion beltAttitude = beltRot;

            if (Belt != null)
            {
                // The belt sits at the centre of the final, possibly tilted, frame.
                Belt.position = hipsW.MultiplyPoint3x4(Rig.Centre);
                Belt.rotation = beltAttitude;
            }

            // One bone per segment, placed at the segment's upper point.
            for (int g = 0; g < R; g++)
            {
                for (int i = 0; i < S; i++)
                {
                    int idx = g * P + i;
                    // tb is the segment's rest direction in the belt frame and ob its simulated
                    // direction.
                    Vector3 tb = (_hipsT[idx + 1] - _hipsT[idx]).normalized;
                    Vector3 ob = (_pos[idx + 1] - _pos[idx]).normalized;

                    Transform t = Bones[g * S + i];
                    t.position = _pos[idx];

                    // The segment's rotation from its rest direction, applied on top of the belt rotation.
                    int pv = (g + R - 1) % R, nx = (g + 1) % R;
                    bool both = Rig.Active == null || (Rig.Active[pv] && Rig.Active[nx]);
                    Quaternion fr = Quaternion.FromToRotation(tb, ob);

                    // With both neighbours active, the twist follows the line between them.
                    if (both)
                    {
                        int pg = pv * P + i, ng = nx * P + i;
                        // The line from the previous chain to the next (sums of both segment ends,
                        // so twice the midpoints), made perpendicular to the segment; it fixes the
                        // twist about the segment.
                        Vector3 dpt = _hipsT[ng] + _hipsT[ng + 1] - (_hipsT[pg] + _hipsT[pg + 1]);
                        Vector3 dpo = _pos[ng] + _pos[ng + 1] - (_pos[pg] + _pos[pg + 1]);
                        dpt -= tb * Vector3.Dot(dpt, tb);
                        dpo -= ob * Vector3.Dot(dpo, ob);

                        if (dpt.sqrMagnitude > 1e-8f && dpo.sqrMagnitude > 1e-8f)
                        {
                            // The rotation carrying the rest frame (tb, dpt) onto the simulated
                            // frame (ob, dpo).
                            fr = Quaternion.LookRotation(ob, dpo) * Quaternion.Inverse(Quaternion.LookRotation(tb, dpt));
                        }
                    }

                    if (_fwOv != null && _fwOv[g])
                    {
                        // Overridden chains take the panel rotations directly: lean below the fold
                        // index, lean plus fold from it on.
                        fr = i < _fwJf ? _fwRA[g] : _fwRB[g];
                    }

                    // Applied on top of the belt rotation, so a segment at its rest direction gets
                    // exactly the belt rotation.
                    t.rotation = fr * beltAttitude;
                }
            }

            // Pouch: a pendulum hanging from the belt, its tip a damped point particle pulled toward
            // a mostly-downward direction, kept out of the upper leg and within 70 degrees of rest.
            if (Pouch != null && UpLeg != null && Leg != null)
            {
                // The pouch points come from the hips transform itself, not from the blended or
                // tilted belt frame.
                Vector3 pivot = Hips.TransformPoint(Rig.PouchPivot);
                Vector3 tipDown = Hips.TransformPoint(Rig.PouchTip);
                Vector3 pCentre = Hips.TransformPoint(Rig.PouchCentre);
                Vector3 dT = tipDown - pivot;

                // Falls back to the pouch centre when the tip coincides with the pivot.
                if (dT.sqrMagnitude < 1e-8f)
                {
                    dT = pCentre - pivot;
                }

                // The pendulum length is at least 2 cm and the centre distance at least 1 cm.
                float L = Mathf.Max(dT.magnitude, 0.02f);
                float Lc = Mathf.Max((pCentre - pivot).magnitude, 0.01f);
                Vector3 nDown = dT.sqrMagnitude > 1e-10f ? dT.normalized : Vector3.down;

                // Resets the tip on the first frame, or when it ends up more than 3 * L + 0.3 m
                // from the pivot.
                if (!_pInit || (_pTip - pivot).magnitude > 3f * L + 0.3f)
                {
                    _pTipPrev = _pTip = pivot + nDown * L;
                    _pInit = true;
                }

                // The rest direction is 45 % rest-down and 55 % world-down.
                Vector3 want = (nDown * 0.45f + Vector3.down * 0.55f).normalized;
                // Velocity is damped by 3.5 * dt, capped at 90 %; at dt = 1/60 about 94 % of it is
                // kept.
                Vector3 pv = (_pTip - _pTipPrev) * (1f - Mathf.Min(0.9f, 3.5f * dt));
                _pTipPrev = _pTip;
                Vector3 tgt = pivot + want * L;
                // The spring gain 140 * dt^2 is about 0.039 at dt = 1/60.
                _pTip += pv + (tgt - _pTip) * Mathf.Min(1f, 140f * dt * dt);

                Vector3 dir = (_pTip - pivot).sqrMagnitude > 1e-10f ? (_pTip - pivot).normalized : want;
                // Default clearance of 0.15 when no capsule starts at UpLeg; otherwise that
                // capsule's radius plus Rig.PouchClear.
                float tRad = 0.15f;

                foreach (Cap cp in _caps)
                {
                    if (cp.A == UpLeg)
                    {
                        tRad = cp.R + Rig.PouchClear;
                    }
                }

                Vector3 ua = UpLeg.position, ud = Leg.position - ua;

                // Three passes, testing both the tip (at L) and the centre (at Lc) against the
                // upper-leg segment and swinging the direction out when either is inside.
                for (int pass = 0; pass < 3; pass++)
                {
                    for (int k = 0; k < 2; k++)
                    {
                        float kl = k == 0 ? L : Lc;
                        Vector3 kp = pivot + dir * kl;
                        float u = ud.sqrMagnitude > 1e-9f ? Mathf.Clamp01(Vector3.Dot(kp - ua, ud) / ud.sqrMagnitude) : 0f;
                        Vector3 cc = ua + ud * u;
                        Vector3 diff = kp - cc;

                        if (diff.magnitude < tRad)
                        {
                            Vector3 diffn = diff.sqrMagnitude > 1e-10f ? diff.normalized : Hips.forward;
                            dir = ((cc + diffn * tRad) - pivot).normalized;
                        }
                    }
                }

                // The direction is limited to 70 degrees from rest; for example, 100 degrees is
                // slerped at 0.7 back to 70.
                float ang = Vector3.Angle(nDown, dir);

                if (ang > 70f)
                {
                    dir = Vector3.Slerp(nDown, dir, 70f / ang).normalized;
                }

                // The tip is snapped back to length L for the next frame's velocity.
                _pTip = pivot + dir * L;
                Quaternion q = Quaternion.FromToRotation(nDown, dir);
                Pouch.rotation = q * Hips.rotation;
                // The pouch is placed as the hips' origin rotated by q about the pivot, matching
                // its rotation of q on top of the hips rotation.
                Pouch.position = pivot + q * (Hips.position - pivot);
            }
        }

        // Maximum deviation from the target per segment, and the pull toward it.
        static readonly float[] MaxDev = { 0f, 0.16f, 0.34f, 0.52f };
        /// <summary>
        /// Index 0 belongs to the pinned base; the loops read from index 1.
        /// </summary>
        static readonly float[] Pull = { 1f, 0.03f, 0.012f, 0.006f };

        /// <summary>
        /// A capsule between two bone positions read fresh each frame, with radius R; UpLeg marks
        /// thigh capsules.
        /// </summary>
        struct Cap
        {
            public Transform A, B;

            public float R;

            public bool UpLeg;
        }
    }
}
