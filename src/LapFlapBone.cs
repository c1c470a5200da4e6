/*
 * Each frame, this code turns the flap about Pivot to follow how UpLeg's local rotation has moved
 * away from Rest, and it always resets scale to one. It checks three modes in order. Fw swings the
 * flap only when the knee moves toward FwdH, and it adds a Lift offset. Sag follows the knee
 * direction. Otherwise the whole leg rotation is scaled, with smaller angles softened. KneeOf
 * finds the knee transform and caches it for the current UpLeg.
 */
using System;
using UnityEngine;

namespace ArmorSet;

public class LapFlapBone : MonoBehaviour
{
    public Transform UpLeg;
    public Quaternion Rest = Quaternion.identity;
    public float Kf = 1f;
    public Vector3 Pivot;
    public bool Sag, Vell, Fw;
    public Vector3 Lift, FwdH;
    Transform _kneeT, _kneeFor;
    /// <summary>
    /// Returns the first child whose name ends in "Leg", or the first child if none does. The cache
    /// is rebuilt when UpLeg changes. Callers must check that UpLeg has children.
    /// </summary>
    Transform KneeOf()
    {
        if (_kneeT && ReferenceEquals(_kneeFor, UpLeg)) return _kneeT;
        Transform k = null;
        for (var i = 0; i < UpLeg.childCount; i++)
        {
            var c = UpLeg.GetChild(i);
            if (c.name.EndsWith("Leg", StringComparison.Ordinal)) { k = c; break; }
        }
        if (!k) k = UpLeg.GetChild(0);
        _kneeT = k; _kneeFor = UpLeg; return k;
    }

    internal void Apply()
    {
        if (!UpLeg) return;
        Quaternion delta = UpLeg.localRotation * Quaternion.Inverse(Rest);
        float a; Vector3 ax;
        if (Fw && UpLeg.childCount > 0 && UpLeg.parent)
        {
            var kp = KneeOf().localPosition;
            var rest = Rest * kp;
            var now = UpLeg.localRotation * kp;
            // bx is the root's right axis in the leg parent's space. Removing it from both knee
            // vectors ignores sideways leg spread.
            Vector3 bx = Quaternion.Inverse(UpLeg.parent.rotation) * base.transform.root.right;
            rest -= bx * Vector3.Dot(rest, bx); now -= bx * Vector3.Dot(now, bx);
            float angle = 0; Vector3 axis = Vector3.right; Quaternion d = Quaternion.identity;
            // Only knee motion toward FwdH swings the flap. A backward swing leaves it at
            // identity.
            if (rest.sqrMagnitude > 1e-8f && now.sqrMagnitude > 1e-8f && Vector3.Dot(now.normalized - rest.normalized, FwdH) > 0)
            {
                d = Quaternion.FromToRotation(rest, now); d.ToAngleAxis(out angle, out axis);
                // Angles above 180 are folded onto the shorter path. For example, 350 degrees
                // becomes 10 degrees about the negated axis.
                if (angle > 180f) { angle = 360f - angle; axis = -axis; }
                d = angle > .01f ? Quaternion.AngleAxis(angle * Dev.Get("fw.tk", Kf), axis) : Quaternion.identity;
            }
            base.transform.localScale = Vector3.one;
            base.transform.localRotation = d;
            // The lift grows with the sine of the clamped angle. A 30 degree swing gives half the
            // lift, and 90 degrees gives all of it.
            base.transform.localPosition = Pivot - d * Pivot + Lift * (Dev.Get("fw.tlift", 0f) / .08f) * Mathf.Sin(Mathf.Clamp(angle, 0f, 90f) * Mathf.Deg2Rad);
            return;
        }
        if (Sag && Dev.Get("thok.sag", 0f) > 0 && UpLeg.childCount > 0 && UpLeg.parent)
        {
            var kp = KneeOf().localPosition;
            var rest = Rest * kp;
            var now = UpLeg.localRotation * kp;
            Vector3 bx = Quaternion.Inverse(UpLeg.parent.rotation) * base.transform.root.right;
            rest -= bx * Vector3.Dot(rest, bx); now -= bx * Vector3.Dot(now, bx);
            delta = rest.sqrMagnitude > 1e-8f && now.sqrMagnitude > 1e-8f ? Quaternion.FromToRotation(rest, now) : Quaternion.identity;
            delta.ToAngleAxis(out float s, out Vector3 t);
            if (s > 180f) { s = 360f - s; t = -t; }
            delta = s > .01f ? Quaternion.AngleAxis(s * Dev.Get("thok.k", .9f), t) : Quaternion.identity;
            base.transform.localScale = Vector3.one;
            base.transform.localRotation = delta;
            base.transform.localPosition = Pivot - delta * Pivot;
            return;
        }
        delta.ToAngleAxis(out a, out ax);
        if (a > 180f) { a = 360f - a; ax = -ax; }
        if (a > .01f && ax.sqrMagnitude > 1e-8f)
        {
            // This is a smoothstep weight. Angles of 30 degrees or less use the low factor, and 75
            // degrees or more use the full factor. At 52.5 degrees, w is 0.5.
            float w = Mathf.Clamp01((a - 30f) / 45f);
            w = w * w * (3f - 2f * w);
            delta = Quaternion.AngleAxis((Vell ? Dev.Get("vell.k", Kf) : Kf) * a * Mathf.Lerp(Sag ? Dev.Get("thok.low", 1f) : Dev.Get("lap.low", .85f), 1f, w), ax);
        }
        else delta = Quaternion.identity;
        base.transform.localScale = Vector3.one;
        base.transform.localRotation = delta;
        // Offsetting by Pivot minus the rotated Pivot keeps the pivot point fixed while the flap
        // turns.
        base.transform.localPosition = Pivot - delta * Pivot;
    }
    /// <summary>
    /// This runs in LateUpdate, after the animation has posed the leg.
    /// </summary>
    void LateUpdate() => Apply();
}
