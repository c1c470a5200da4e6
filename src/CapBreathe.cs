/*
 * Sets a cloth capsule collider's radius each frame from how far the thigh-to-knee direction tilts
 * from world down, blending the rest and crouch multipliers. Setup must run first, and until then
 * LateUpdate returns early.
 */
using UnityEngine;
using MagicaCloth2;

namespace ArmorSet
{
    // Drives a MagicaCapsuleCollider's radius from the knee bend so the cape
    // fabric follows the leg: straight leg → rest width, deep knee → crouch width.
    public class CapBreathe : MonoBehaviour
    {
        MagicaCapsuleCollider _cap;
        float _r, _len;
        // [rest, crouch]: width multipliers at straight vs deeply-bent knee.
        // Walking wears rest; crouching wears crouch.
        float _rest = 1f, _crouch = 1f;
        /// <summary>
        /// Negative sentinel, so the first frame after Setup applies a size for any non-negative
        /// multiplier.
        /// </summary>
        float _last = -1f;
        Transform _thigh, _knee;

        public void Setup(MagicaCapsuleCollider cap, float r, float len, float rest,
                          Transform thigh, Transform knee, float crouch = 1f)
        {
            _cap = cap; _r = r; _len = len;
            _rest = rest; _crouch = crouch;
            _thigh = thigh; _knee = knee;
            _last = -1f;
        }

        public void LateUpdate()
        {
            if (_cap == null) return;
            float mult = 1f;
            // When both multipliers are about 1, the bone math is skipped and mult stays 1.
            if ((_rest < 0.999f || _crouch < 0.999f) && _thigh != null && _knee != null)
            {
                Vector3 d = _knee.position - _thigh.position;
                if (d.sqrMagnitude > 1e-10f)
                {
                    // Dead-band at 35° from straight + smooth ramp, so the cape
                    // only tightens on a real crouch.
                    float b = Mathf.Clamp01((Vector3.Angle(d, Vector3.down) - 35f) / 50f);
                    // For example, at 60° the ramp gives (60-35)/50 = 0.5, which smoothstep keeps
                    // at 0.5, so mult lands halfway between rest and crouch. At 85° or more it
                    // takes the full crouch value.
                    b = b * b * (3f - 2f * b); // smoothstep
                    mult = Mathf.Lerp(_rest, _crouch, b);
                }
            }
            // Changes under 0.004 are ignored, so the collider is not resized every frame.
            if (Mathf.Abs(mult - _last) < 0.004f) return;
            _last = mult;
            float rr = _r * mult;
            // The length passed on grows with the scaled radius.
            _cap.SetSize(rr, rr, _len + rr);
            _cap.UpdateParameters();
        }
    }
}
