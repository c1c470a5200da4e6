/*
 * The component that drives one of CrouchShape's blend shapes on a leg or coat renderer. Reset
 * finds the shape on the renderer's mesh by name and the thigh, shin and foot bones of both legs
 * among its bones. Each frame, after the animation has posed the bones, LateUpdate measures how far
 * each knee is bent (the angle between thigh and shin) and sets the shape's weight from it: 0 up to
 * a slight bend, rising smoothly to full (100, the frame weight CrouchShape gives the shape) at a
 * crouch. A driver set to LeftOnly follows the left knee alone; otherwise both knees count
 * equally. Several drivers, one per shape, can sit on one renderer.
 */
using UnityEngine;

namespace ArmorSet
{
    // Brings a crouch blend shape in as the knees bend.
    internal class CrouchShapeDriver : MonoBehaviour
    {
        /// <summary>
        /// The blend shape this driver owns; drivers that CrouchShape adds without naming one drive
        /// the main crouch shape, which is how MainDriver finds them again.
        /// </summary>
        public string Shape = CrouchShape.ShapeName;
        public SkinnedMeshRenderer Smr;
        /// <summary>
        /// Follow the left knee alone (a shape made for the left thigh).
        /// </summary>
        public bool LeftOnly;

        /// <summary>
        /// The mesh the shape index was looked up on; when the renderer gets another mesh (a skirt
        /// split, a rebuilt copy) the index is looked up again.
        /// </summary>
        private Mesh _mesh;
        private int _index = -1;
        private Transform _upL, _kneeL, _footL, _upR, _kneeR, _footR;
        /// <summary>
        /// The weight last written; -1 forces the next write.
        /// </summary>
        private float _last = -1f;

        /// <summary>
        /// Looks the shape and the leg bones up again and puts the shape at rest; called whenever
        /// CrouchShape sets the driver up or reuses it.
        /// </summary>
        public void Reset()
        {
            _mesh = null;
            _index = -1;
            _last = -1f;
            _upL = _kneeL = _footL = _upR = _kneeR = _footR = null;
            if (Smr == null) return;
            Transform[] bones = Smr.bones;
            if (bones != null)
                foreach (Transform b in bones)
                {
                    if (b == null) continue;
                    // The first bone of each name wins, as in the other stages.
                    switch (b.name)
                    {
                        case "LeftUpLeg": if (_upL == null) _upL = b; break;
                        case "LeftLeg": if (_kneeL == null) _kneeL = b; break;
                        case "LeftFoot": if (_footL == null) _footL = b; break;
                        case "RightUpLeg": if (_upR == null) _upR = b; break;
                        case "RightLeg": if (_kneeR == null) _kneeR = b; break;
                        case "RightFoot": if (_footR == null) _footR = b; break;
                    }
                }
            Find();
            if (_index >= 0) { Smr.SetBlendShapeWeight(_index, 0f); _last = 0f; }
        }

        private void Find()
        {
            _mesh = Smr != null ? Smr.sharedMesh : null;
            _index = _mesh != null ? _mesh.GetBlendShapeIndex(Shape) : -1;
            _last = -1f;
        }

        /// <summary>
        /// The bend of one knee in degrees: 0 with the leg straight, about 90 in a deep crouch;
        /// -1 when a bone is missing.
        /// </summary>
        private static float Bend(Transform up, Transform knee, Transform foot)
        {
            if (up == null || knee == null || foot == null) return -1f;
            Vector3 thigh = knee.position - up.position, shin = foot.position - knee.position;
            if (thigh.sqrMagnitude < 1e-10f || shin.sqrMagnitude < 1e-10f) return -1f;
            return Vector3.Angle(thigh, shin);
        }

        private void LateUpdate()
        {
            if (Smr == null) return;
            if (Smr.sharedMesh != _mesh) Find();
            if (_index < 0) return;
            float l = Bend(_upL, _kneeL, _footL);
            float r = LeftOnly ? -1f : Bend(_upR, _kneeR, _footR);
            float bend = LeftOnly ? l : (l < 0f ? r : r < 0f ? l : (l + r) * 0.5f);
            if (bend < 0f) return;
            // Standing and walking bend the knee a little; the shape starts past that and is full
            // at a crouch.
            float from = Dev.Get("crouch.bendfrom", 25f), to = Dev.Get("crouch.bendto", 95f);
            float t = Mathf.Clamp01((bend - from) / Mathf.Max(1f, to - from));
            float w = 100f * t * t * (3f - 2f * t);
            // Small changes are not written, so a still pose costs no mesh update.
            if (Mathf.Abs(w - _last) < 0.1f) return;
            Smr.SetBlendShapeWeight(_index, w);
            _last = w;
        }
    }
}
