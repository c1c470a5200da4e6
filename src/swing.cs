/*
 * Makes worn armour move with the body. FlapSwing turns each waist-flap segment toward a goal
 * rotation. It takes that goal from the thigh's direction in hips space and chases it with a
 * damped angular spring. ScarfSpring.Setup, given a helm's skinned renderer, builds a copy of its
 * mesh once per source mesh and caches it. In that copy the hanging vertices are re-weighted to
 * rings of generated bones around the neck, and the bones are parented under Spine2. It then adds
 * ScarfSpringSim, which moves those bones every LateUpdate with a Verlet spring about rest joints
 * carried by the anchor. Build, Setup and the sim all share the bone order baseB + c * Segs + s.
 */
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ArmorSet
{
    // Swings a waist flap with the thigh: the flap's segments turn about a
    // pivot toward the upper leg's direction through a damped spring.
    [DefaultExecutionOrder(9600)]
    public class FlapSwing : MonoBehaviour
    {
        /// <summary>
        /// _up and _kn are the thigh's two ends; their difference, expressed in _hips space, gives
        /// the thigh direction each frame.
        /// </summary>
        Transform _hips, _up, _kn;
        Transform[] _seg;
        /// <summary>
        /// _piv, _rest and _latOut are hips-space values fixed by Setup; _q is the current flap
        /// rotation and _w its angular velocity in radians per second.
        /// </summary>
        Vector3 _piv, _rest, _latOut, _w;
        Quaternion _q = Quaternion.identity;
        /// <summary>
        /// _ok stays false until Setup receives all three transforms and a nonzero rest, so
        /// LateUpdate does nothing before then; _init makes the first active frame snap to the
        /// target.
        /// </summary>
        bool _init, _ok;

        /// <summary>
        /// Can be called again; it re-reads the leg side and makes the next frame snap instead of
        /// springing.
        /// </summary>
        internal void Setup(Transform hips, Transform upLeg, Transform knee, Vector3 pivot, Vector3 rest, Transform[] seg)
        {
            _hips = hips;
            _up = upLeg;
            _kn = knee;
            _piv = pivot;
            _rest = rest.normalized;
            _seg = seg;
            // Where the upper leg sits as seen from the hips tells which side the flap is on;
            // without both transforms, hips-space right is used.
            _latOut = hips != null && upLeg != null ? hips.InverseTransformPoint(upLeg.position) : Vector3.right;
            // _rest is already normalized, so its squared length is about 1 for any nonzero input
            // and 0 for a zero vector.
            _ok = _hips != null && _up != null && _kn != null && _rest.sqrMagnitude > 0.5f;
            _init = false;
            if (_seg != null)
            {
                foreach (Transform c in _seg)
                {
                    if (c == null) continue;
                    // Clears leftover pose so the segments show the rest shape until the first
                    // LateUpdate.
                    c.localPosition = Vector3.zero;
                    c.localRotation = Quaternion.identity;
                    c.localScale = Vector3.one;
                }
            }
        }

        void LateUpdate()
        {
            if (!_ok || _hips == null || _up == null || _kn == null) return;
            // Clamping dt between 1/240 and 1/30 s keeps the spring step bounded on hitches.
            float dt = Mathf.Clamp(Time.deltaTime, 1f / 240f, 1f / 30f);
            Vector3 thigh = _hips.InverseTransformDirection(_kn.position - _up.position);
            if (thigh.sqrMagnitude < 1e-10f) return;
            Vector3 axis = thigh.normalized;
            Vector3 rest = _rest;
            // Builds a frame round the rest direction: side is the leg's lateral offset made
            // perpendicular to rest, and fwd completes it; if the offset lies along rest,
            // hips-space right stands in.
            Vector3 side = Vector3.ProjectOnPlane(_latOut, rest);
            if (side.sqrMagnitude < 1e-8f) side = Vector3.right;
            side.Normalize();
            Vector3 fwd = Vector3.Cross(side, rest).normalized;
            // These are the thigh's coordinates in that frame; swingAng is its forward or back
            // angle from rest, sideAng its outward tilt, and a thigh equal to rest gives both 0
            // and an identity goal.
            float along = Vector3.Dot(axis, rest), ahead = Vector3.Dot(axis, fwd), lateral = Vector3.Dot(axis, side);
            float swingAng = Mathf.Atan2(ahead, along);
            float sideAng = Mathf.Atan2(lateral, Mathf.Sqrt(along * along + ahead * ahead));
            // The flap follows only part of the swing, and spread adds a fan-out for swing either
            // way; with defaults 0.35, 1 and 0.15, a thigh 40 degrees forward gives sag 14 and
            // spread 6 degrees.
            float sag = swingAng * Dev.Get("fw.fsag", 0.35f);
            float spread = sideAng * Dev.Get("fw.fside", 1f) + Mathf.Abs(swingAng) * Dev.Get("fw.fout", 0.15f);
            Vector3 swung = rest * Mathf.Cos(sag) + fwd * Mathf.Sin(sag);
            Vector3 spreadDir = swung * Mathf.Cos(spread) + side * Mathf.Sin(spread);
            // Turns rest onto swung first, then swung onto spreadDir.
            Quaternion goal = Quaternion.FromToRotation(swung, spreadDir) * Quaternion.FromToRotation(rest, swung);
            Quaternion target = Quaternion.Slerp(Quaternion.identity, goal, Dev.Get("fw.fk", 1f));
            if (!_init) { _q = target; _w = Vector3.zero; _init = true; }

            float stiff = Dev.Get("fw.fks", 120f), damp = Dev.Get("fw.fkd", 16f);
            // Each of two substeps updates velocity from the current error, then advances the
            // rotation by that new velocity.
            const int Steps = 2;
            float h = dt / Steps;
            for (int step = 0; step < Steps; step++)
            {
                // The error is the shortest rotation from _q to target as a rotation vector in
                // radians; angles above 180 wrap to negative, and a degenerate axis at zero angle
                // counts as no error.
                Quaternion delta = target * Quaternion.Inverse(_q);
                delta.ToAngleAxis(out float angle, out Vector3 rotAxis);
                if (angle > 180f) angle -= 360f;
                Vector3 err = float.IsNaN(rotAxis.x) || rotAxis.sqrMagnitude < 1e-8f
                    ? Vector3.zero : rotAxis.normalized * (angle * Mathf.Deg2Rad);
                // Stiffness pulls toward target and damping bleeds velocity; with defaults 120 and
                // 16 the spring is close to critically damped.
                _w += (err * stiff - _w * damp) * h;
                float turn = _w.magnitude * h;
                if (turn > 1e-7f) _q = Quaternion.AngleAxis(turn * Mathf.Rad2Deg, _w.normalized) * _q;
            }

            float maxLag = Dev.Get("fw.flag", 12f);
            float lag = Quaternion.Angle(_q, target);
            // Caps how far the spring trails: at a 24 degree lag with the default 12, the Slerp
            // factor 0.5 puts _q exactly 12 degrees from target, while _w is left unchanged.
            if (lag > maxLag) _q = Quaternion.Slerp(target, _q, maxLag / lag);

            int count = _seg != null ? _seg.Length : 0;
            for (int i = 0; i < count; i++)
            {
                Transform seg = _seg[i];
                if (seg == null) continue;
                // Segment i takes the fraction (i+1)/count of the rotation, so four segments turn
                // 25, 50, 75 and 100 percent and the flap bends progressively.
                Quaternion r = Quaternion.Slerp(Quaternion.identity, _q, (i + 1f) / count);
                seg.localRotation = r;
                // Offsetting by _piv - r * _piv turns the segment about _piv instead of its local
                // origin.
                seg.localPosition = _piv - r * _piv;
                seg.localScale = Vector3.one;
            }
        }
    }

    // Hangs the helm's lower cloth from short chains of generated bones
    // arranged round the neck, driven by ScarfSpringSim.
    internal static class ScarfSpring
    {
        /// <summary>
        /// Cols chains of Segs bones each; generated bone c * Segs + s comes after the mesh's own
        /// bones in both the bone array and the bind poses.
        /// </summary>
        internal const int Cols = 8, Segs = 2;
        /// <summary>
        /// Measured in units where the Spine2-to-Head bind distance is 0.219, so they follow the
        /// rig's size.
        /// </summary>
        const float SegLen = 0.07f, RootAbove = 0.045f;

        public static bool IsScarf(SkinnedMeshRenderer smr)
        {
            return smr != null && smr.sharedMesh != null && smr.sharedMesh.name.Contains("HuldrHelm");
        }

        /// <summary>
        /// One Rig per source mesh, shared by every renderer using it; a failed build is stored as
        /// null and never retried.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Mesh, Rig> Cache = new System.Collections.Generic.Dictionary<Mesh, Rig>();

        /// <summary>
        /// Joints holds Cols * (Segs + 1) rest points in mesh space, column by column; Axis0 holds
        /// the neck bind position, AxisUp the chest-to-head direction, Anchor the Spine2 index and
        /// BindAnchor Spine2's full bind pose.
        /// </summary>
        internal class Rig
        {
            public Mesh Mesh;
            public Vector3[] Joints;
            public Vector3 Axis0, AxisUp;
            public int Anchor, BaseBones;
            public Matrix4x4 BindAnchor;
            public float Unit;
        }

        public static void Setup(SkinnedMeshRenderer smr, VisEquipment vis)
        {
            // Does nothing unless Plugin.SkirtPhysics is set, and skips renderers that already
            // carry the sim, so repeat calls add nothing.
            if (!Plugin.SkirtPhysics || !IsScarf(smr) || smr.GetComponent<ScarfSpringSim>() != null) return;
            Transform[] old = smr.bones;
            Mesh src = smr.sharedMesh;
            if (!Cache.TryGetValue(src, out Rig rig))
            {
                try { rig = Build(src, old); } catch (System.Exception e) { Plugin.Log.LogWarning("Scarf physics: " + e.Message); rig = null; }
                Cache[src] = rig;
            }
            if (rig == null) return;
            // The generated bones hang under Spine2 so they follow the body; the sim destroys the
            // holder when it goes.
            Transform anchor = old[rig.Anchor];
            var holder = new GameObject("ArmorSetScarfBones");
            holder.transform.SetParent(anchor, false);
            Transform[] bones = new Transform[rig.BaseBones + Cols * Segs];
            // Keeps the original bone slots; any slot beyond the old array gets the anchor, so
            // every bind pose has a transform.
            for (int i = 0; i < rig.BaseBones; i++) bones[i] = i < old.Length ? old[i] : anchor;
            Transform[] all = new Transform[Cols * Segs];
            for (int k = 0; k < Cols * Segs; k++)
            {
                var b = new GameObject("ArmorSetScarfBone" + k);
                b.transform.SetParent(holder.transform, false);
                all[k] = b.transform;
                bones[rig.BaseBones + k] = b.transform;
            }
            // The new mesh's bind poses index the generated bones after BaseBones, so the mesh and
            // the bone array must be swapped together; updating offscreen keeps the bounds
            // following the moved bones.
            smr.sharedMesh = rig.Mesh;
            smr.bones = bones;
            smr.updateWhenOffscreen = true;
            var sim = smr.gameObject.AddComponent<ScarfSpringSim>();
            sim.Rig = rig;
            sim.Bones = all;
            sim.Holder = holder;
            sim.Anchor = anchor;
        }

        static int Find(Transform[] bones, string name)
        {
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && bones[i].name == name) return i;
            return -1;
        }

        static Rig Build(Mesh src, Transform[] bones)
        {
            var bind = src.bindposes;
            int spine2 = Find(bones, "Spine2"), neck = Find(bones, "Neck"), head = Find(bones, "Head");
            if (spine2 < 0 || neck < 0 || head < 0) throw new System.Exception("no Spine2/Neck/Head bone");

            // The inverse of a bind pose maps bone space to mesh space, so transforming the origin
            // gives the bone's rest position in the mesh.
            System.Func<int, Vector3> pos = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 neckP = pos(neck), headP = pos(head), chestP = pos(spine2);
            float unit = (headP - chestP).magnitude / 0.219f;
            Vector3 up = (headP - chestP).normalized;
            // axis0 and axis1 span the plane perpendicular to up round the neck; Vector3.right
            // replaces forward when up nearly lies along it.
            Vector3 axis0 = Vector3.Cross(up, Vector3.forward);
            if (axis0.sqrMagnitude < 1e-6f) axis0 = Vector3.Cross(up, Vector3.right);
            axis0.Normalize();
            Vector3 axis1 = Vector3.Cross(axis0, up).normalized;

            Vector3 anchor = neckP + up * (RootAbove * unit);
            int n = src.vertices.Length;
            var hp = new float[n]; var ang = new float[n]; var dis = new float[n];
            var hood = new bool[n];
            var verts = src.vertices; var weights = src.boneWeights;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = verts[i] - anchor;
                // hp is depth below the ring centre, ang the angle round up and dis the radial
                // distance, all in units.
                float h = Vector3.Dot(d, up) / unit, p = Vector3.Dot(d, axis0) / unit, q = Vector3.Dot(d, axis1) / unit;
                hp[i] = -h; ang[i] = Mathf.Atan2(q, p); dis[i] = Mathf.Sqrt(p * p + q * q);
                BoneWeight w = weights[i];
                float onHead = (w.boneIndex0 == head ? w.weight0 : 0) + (w.boneIndex1 == head ? w.weight1 : 0)
                              + (w.boneIndex2 == head ? w.weight2 : 0) + (w.boneIndex3 == head ? w.weight3 : 0);
                // Only vertices below the anchor, within 0.3 units of the axis and carrying under
                // 0.3 Head weight are re-weighted.
                hood[i] = hp[i] > 0 && onHead < 0.3f && dis[i] < 0.3f;
            }

            var joints = new Vector3[Cols * (Segs + 1)];
            float step = 2f * Mathf.PI / Cols;
            for (int c = 0; c < Cols; c++)
            {
                // With 8 columns each spans 45 degrees, centred at -157.5 for c = 0; the 22.5
                // degree window below covers exactly that sector.
                float ca = -Mathf.PI + (c + 0.5f) * step, r = 0.1f;
                for (int s = 0; s <= Segs; s++)
                {
                    // Each joint's radius is the mean distance of hood vertices within 0.035 units
                    // of its depth in the sector; an empty band reuses the radius above, starting
                    // from 0.1.
                    float depth = s * SegLen, total = 0;
                    int cnt = 0;
                    for (int i = 0; i < n; i++)
                    {
                        if (!hood[i] || Mathf.Abs(hp[i] - depth) > 0.035f) continue;
                        if (Mathf.Abs(Mathf.DeltaAngle(ang[i] * Mathf.Rad2Deg, ca * Mathf.Rad2Deg)) > 22.5f) continue;
                        total += dis[i]; cnt++;
                    }
                    float reach = cnt > 0 ? total / cnt : r;
                    r = reach;
                    joints[c * (Segs + 1) + s] = anchor + (-up * depth + (axis0 * Mathf.Cos(ca) + axis1 * Mathf.Sin(ca)) * reach) * unit;
                }
            }

            int baseB = bind.Length;
            var bw = new BoneWeight[n];
            var top4 = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<int, float>>(12);
            int strands = 0;
            for (int i = 0; i < n; i++)
            {
                // idx is depth in segments; vertices at or above the anchor keep their original
                // weights.
                float idx = hp[i] / SegLen;
                if (!hood[i] || idx <= 0) { bw[i] = weights[i]; continue; }
                strands++;
                int j = Mathf.FloorToInt(idx);
                float f2 = idx - j;
                // Between joints j and j+1 a vertex blends bones j-1 and j, so hp 0.1 gives idx
                // about 1.43, 57 percent on bone 0 and 43 on bone 1; below the last joint it goes
                // wholly to the last bone.
                int jL = j - 1, jH = j;
                if (j >= Segs) { jL = jH = Segs - 1; f2 = 1; }
                // a places the vertex between column centres; ang = -π gives a = -0.5, which wraps
                // cL to 7 with fa 0.5, splitting it between the last and first columns.
                float a = (ang[i] + Mathf.PI) / step - 0.5f;
                int cL = Mathf.FloorToInt(a);
                float fa = a - cL;
                cL = ((cL % Cols) + Cols) % Cols;
                int cR = (cL + 1) % Cols;

                top4.Clear();
                // In the top segment, weight 1 - f2 stays on the vertex's original bones so the
                // top edge blends into the original skinning.
                float rest = jL < 0 ? 1 - f2 : 0;
                if (rest > 0)
                {
                    BoneWeight o = weights[i];
                    top4.Add(new System.Collections.Generic.KeyValuePair<int, float>(o.boneIndex0, o.weight0 * rest));
                    top4.Add(new System.Collections.Generic.KeyValuePair<int, float>(o.boneIndex1, o.weight1 * rest));
                    top4.Add(new System.Collections.Generic.KeyValuePair<int, float>(o.boneIndex2, o.weight2 * rest));
                    top4.Add(new System.Collections.Generic.KeyValuePair<int, float>(o.boneIndex3, o.weight3 * rest));
                }
                if (jL >= 0)
                {
                    top4.Add(new System.Collections.Generic.KeyValuePair<int, float>(baseB + cL * Segs + jL, (1 - f2) * (1 - fa)));
                    top4.Add(new System.Collections.Generic.KeyValuePair<int, float>(baseB + cR * Segs + jL, (1 - f2) * fa));
                }
                top4.Add(new System.Collections.Generic.KeyValuePair<int, float>(baseB + cL * Segs + jH, f2 * (1 - fa)));
                top4.Add(new System.Collections.Generic.KeyValuePair<int, float>(baseB + cR * Segs + jH, f2 * fa));
                // A BoneWeight holds four influences, so the four largest are kept and
                // renormalised to sum to 1.
                var top = top4.Where(x => x.Value > 0.0001f).OrderByDescending(x => x.Value).Take(4).ToList();
                float sum = top.Sum(x => x.Value);
                var bww = new BoneWeight();
                if (top.Count > 0) { bww.boneIndex0 = top[0].Key; bww.weight0 = top[0].Value / sum; }
                if (top.Count > 1) { bww.boneIndex1 = top[1].Key; bww.weight1 = top[1].Value / sum; }
                if (top.Count > 2) { bww.boneIndex2 = top[2].Key; bww.weight2 = top[2].Value / sum; }
                if (top.Count > 3) { bww.boneIndex3 = top[3].Key; bww.weight3 = top[3].Value / sum; }
                bw[i] = bww;
            }

            Matrix4x4 bindAnchor = bind[spine2];
            bindAnchor.SetColumn(3, new Vector4(0, 0, 0, 1));      // rotation only
            var all = new Matrix4x4[baseB + Cols * Segs];
            for (int i = 0; i < baseB; i++) all[i] = bind[i];
            for (int j = 0; j < Cols; j++)
                for (int k = 0; k < Segs; k++)
                    all[baseB + j * Segs + k] = bindAnchor * Matrix4x4.Translate(-joints[j * (Segs + 1) + k]);
            // Works on a copy and leaves the source mesh untouched.
            var mesh = Object.Instantiate(src);
            mesh.name = src.name + "_scarf";
            mesh.boneWeights = bw;
            mesh.bindposes = all;
            Plugin.Log.LogInfo("Scarf physics: " + strands + " of " + n + " helm vertices hang from "
                + Cols + " short chains round the neck.");
            // BindAnchor keeps the translation here because the sim uses it to carry Joints and
            // Axis0 into world space.
            return new Rig { Mesh = mesh, Joints = joints, Axis0 = neckP, AxisUp = up, Anchor = spine2,
                             BaseBones = baseB, BindAnchor = bind[spine2], Unit = unit };
        }
    }

    // Verlet spring over the scarf chains: each joint follows its rest pose
    // with the anchor's motion, gravity and drag, keeps its segment length,
    // stays near its ring neighbours and within a maximum deviation.
    [DefaultExecutionOrder(10001)]
    class ScarfSpringSim : MonoBehaviour
    {
        /// <summary>
        /// Filled by ScarfSpring.Setup right after AddComponent; LateUpdate returns while any is
        /// missing.
        /// </summary>
        public ScarfSpring.Rig Rig;
        public Transform[] Bones;
        public GameObject Holder;
        public Transform Anchor;
        /// <summary>
        /// Per joint, indexed c * (Segs + 1) + s in world space: _pos and _prev form the Verlet
        /// state, and _target is the rest joint carried by the anchor this frame.
        /// </summary>
        Vector3[] _pos, _prev, _target;
        bool _init;
        const float BodyDamp = 18f, AirDrag = 4f;
        /// <summary>
        /// Indexed by depth s; entry 0 is the pinned root.
        /// </summary>
        static readonly float[] MaxDev = { 0, 0.05f, 0.10f };
        static readonly float[] Pull = { 1.0f, 0.06f, 0.035f };

        void OnDestroy() { if (Holder != null) Destroy(Holder); }

        void LateUpdate()
        {
            if (Rig == null || Anchor == null || Bones == null) return;
            const int Cols = ScarfSpring.Cols, Segs = ScarfSpring.Segs;
            int nc = Segs + 1, n = Cols * nc;
            if (_pos == null) { _pos = new Vector3[n]; _prev = new Vector3[n]; _target = new Vector3[n]; }

            // Maps mesh-space bind points to world through Spine2's current transform.
            Matrix4x4 m = Anchor.localToWorldMatrix * Rig.BindAnchor;
            // _target[0] still holds last frame's column-0 root, so bodyFlow is how far the body
            // moved since then.
            Vector3 prevAnchor = _target[0];
            for (int j = 0; j < n; j++) _target[j] = m.MultiplyPoint3x4(Rig.Joints[j]);
            Vector3 anchor = m.MultiplyPoint3x4(Rig.Axis0), upRest = m.MultiplyVector(Rig.AxisUp).normalized;
            Vector3 bodyFlow = _target[0] - prevAnchor;
            // On the first frame, or after a jump over 2 units such as a teleport, every joint
            // snaps to rest with no inherited motion.
            if (!_init || bodyFlow.sqrMagnitude > 4f)
            { for (int j = 0; j < n; j++) _prev[j] = _pos[j] = _target[j]; _init = true; bodyFlow = Vector3.zero; }

            float dt = Mathf.Clamp(Time.deltaTime, 1f / 240f, 1f / 30f);
            // Frame-rate independent decay: 0.99 per frame at 60 fps and about 0.980 at 30 fps.
            float lossPerFrame = Mathf.Pow(0.990f, dt * 60f);
            // At 60 fps, body is about 0.26 and air about 0.065.
            float body = 1f - Mathf.Exp(-BodyDamp * dt), air = 1f - Mathf.Exp(-AirDrag * dt);
            // Gravity as a Verlet displacement for one frame.
            Vector3 fallV = Vector3.down * 9.81f * dt * dt;
            for (int c = 0; c < Cols; c++)
            {
                // Roots are pinned to their rest points with no velocity.
                _prev[c * nc] = _pos[c * nc] = _target[c * nc];
                for (int s = 1; s <= Segs; s++)
                {
                    int i = c * nc + s;
                    Vector3 velo = (_pos[i] - _prev[i]) * lossPerFrame;     // per frame
                    _prev[i] = _pos[i];
                    // Velocity is pulled toward the body's own motion, so the cloth moves with the
                    // wearer and lags mostly on changes.
                    velo += (bodyFlow - velo) * body;
                    velo -= velo * air;                                     // all-direction air drag
                    _pos[i] += velo + fallV;
                }
            }

            // Four relaxation passes: pull toward rest and restore length to the parent, then even
            // out ring spacing, then limit deviation.
            for (int it = 0; it < 4; it++)
            {
                for (int c = 0; c < Cols; c++)
                    for (int s = 1; s <= Segs; s++)
                    {
                        int i = c * nc + s;
                        // Each pass pulls 6 percent toward rest for the middle joint and 3.5 for
                        // the tip.
                        _pos[i] += (_target[i] - _pos[i]) * Pull[s];
                        // Keep the rest segment length exactly.
                        Vector3 ri = _target[i] - _target[i - 1];
                        float L = ri.magnitude;
                        Vector3 d = _pos[i] - _pos[i - 1];
                        float dl = d.magnitude;
                        if (dl > 1e-6f) _pos[i] = _pos[i - 1] + d * (L / dl);
                    }
                for (int c = 0; c < Cols; c++)
                {
                    int b = (c + 1) % Cols;
                    for (int s = 1; s <= Segs; s++)
                    {
                        int ia = c * nc + s, ib = b * nc + s;
                        Vector3 ri = _target[ia] - _target[ib];
                        float L = ri.magnitude;
                        Vector3 d = _pos[ib] - _pos[ia];
                        float dl = d.magnitude;
                        if (dl < 1e-6f) continue;
                        // Each side moves 40 percent of the length error toward the other, so a
                        // stretched pair closes and a squeezed pair spreads.
                        Vector3 push = d * (0.4f * (dl - L) / dl);
                        _pos[ia] += push;
                        _pos[ib] -= push;
                    }
                }
                for (int c = 0; c < Cols; c++)
                    for (int s = 1; s <= Segs; s++)
                    {
                        int i = c * nc + s;
                        Vector3 dev = _pos[i] - _target[i];
                        float l = dev.magnitude;
                        // Caps drift from rest at 0.05 world units for the middle joint and 0.10
                        // for the tip.
                        if (l > MaxDev[s]) { _pos[i] = _target[i] + dev * (MaxDev[s] / l); dev = _pos[i] - _target[i]; }
                        // outward is the horizontal direction from the neck to the joint's rest spot;
                        // a joint may sit at most 0.003 inward of rest along it.
                        Vector3 outward = _target[i] - anchor;
                        outward -= upRest * Vector3.Dot(outward, upRest);
                        float outLen = outward.magnitude;
                        if (outLen < 1e-4f) continue;
                        outward /= outLen;
                        float over = Vector3.Dot(dev, outward);
                        if (over < -0.003f) _pos[i] += outward * (-0.003f - over);
                    }
            }

            Quaternion anchorRot = Anchor.rotation;
            for (int c = 0; c < Cols; c++)
            {
                int a = (c + Cols - 1) % Cols, b = (c + 1) % Cols;
                for (int s = 0; s < Segs; s++)
                {
                    int i = c * nc + s;
                    // Each bone spans joints s to s+1, and swing turns its rest direction onto the
                    // current one.
                    Vector3 rAxis = (m.MultiplyPoint3x4(Rig.Joints[i + 1]) - m.MultiplyPoint3x4(Rig.Joints[i])).normalized;
                    Vector3 curAxis = (_pos[i + 1] - _pos[i]).normalized;
                    Quaternion swing = Quaternion.FromToRotation(rAxis, curAxis);
                    int la = a * nc + s, lb = b * nc + s;
                    // ringRest and ringNow are the direction round the ring at rest and now, taken
                    // from the neighbouring columns and made perpendicular to each axis; when both are
                    // usable, the rotation also carries twist about the chain.
                    Vector3 ringRest = _target[lb] + _target[lb + 1] - (_target[la] + _target[la + 1]);
                    Vector3 ringNow = _pos[lb] + _pos[lb + 1] - (_pos[la] + _pos[la + 1]);
                    ringRest -= rAxis * Vector3.Dot(ringRest, rAxis);
                    ringNow -= curAxis * Vector3.Dot(ringNow, curAxis);
                    if (ringRest.sqrMagnitude > 1e-8f && ringNow.sqrMagnitude > 1e-8f)
                        swing = Quaternion.LookRotation(curAxis, ringNow) * Quaternion.Inverse(Quaternion.LookRotation(rAxis, ringRest));
                    Transform bone = Bones[c * Segs + s];
                    bone.position = _pos[i];
                    // Applied on top of Spine2's rotation, the orientation baked into the bind
                    // poses.
                    bone.rotation = swing * anchorRot;
                }
            }
        }
    }
}
