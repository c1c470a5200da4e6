// Stand-in for UnityEngine.AnimationClip and RuntimeAnimatorController. A clip holds keyed curves
// on transform properties of objects under the animated root (SetCurve, as Unity's legacy API);
// SampleAnimation poses those objects at a time. A controller lists its clips.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class AnimationClip : Object
    {
        /// <summary>One curve: path below the root ("" = root, "a/b" = child b of a), component type, property ("localPosition.x").</summary>
        private sealed class Binding
        {
            public string Path;
            public Type Type;
            public string Property;
            public AnimationCurve Curve;
        }

        private List<Binding> m_Bindings = new List<Binding>();

        public AnimationClip()
        {
            name = "";
        }

        /// <summary>The time of the last key of any curve.</summary>
        public float length
        {
            get
            {
                float end = 0f;
                foreach (Binding b in m_Bindings)
                    foreach (Keyframe k in b.Curve.keys) end = Mathf.Max(end, k.time);
                return end;
            }
        }

        /// <summary>
        /// Adds (or, with a null curve, removes) the curve of one property. Transform properties are
        /// localPosition.x/y/z, localRotation.x/y/z/w, localScale.x/y/z, also with Unity's m_LocalPosition style names.
        /// </summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            string prop = Normalise(propertyName);
            var bindings = new List<Binding>(m_Bindings);
            bindings.RemoveAll(b => b.Path == (relativePath ?? "") && b.Type == type && b.Property == prop);
            if (curve != null) bindings.Add(new Binding { Path = relativePath ?? "", Type = type, Property = prop, Curve = curve });
            m_Bindings = bindings;
        }

        private static string Normalise(string p)
        {
            if (p == null) return "";
            if (p.StartsWith("m_LocalPosition.")) return "localPosition." + p.Substring(16);
            if (p.StartsWith("m_LocalRotation.")) return "localRotation." + p.Substring(16);
            if (p.StartsWith("m_LocalScale.")) return "localScale." + p.Substring(13);
            return p;
        }

        /// <summary>
        /// Poses go's hierarchy at time: every curved property of a transform found by its path is set
        /// from its curve; properties without a curve keep their values. Rotations are normalised.
        /// </summary>
        public void SampleAnimation(GameObject go, float time)
        {
            if (go == null) throw new ArgumentNullException(nameof(go));
            var byPath = new Dictionary<string, List<Binding>>();
            foreach (Binding b in m_Bindings)
            {
                if (b.Type != typeof(Transform)) continue;
                if (!byPath.TryGetValue(b.Path, out List<Binding> list)) byPath[b.Path] = list = new List<Binding>();
                list.Add(b);
            }
            foreach (KeyValuePair<string, List<Binding>> kv in byPath)
            {
                Transform t = kv.Key.Length == 0 ? go.transform : go.transform.Find(kv.Key);
                if (t == null) continue;
                Vector3 p = t.localPosition, s = t.localScale;
                Quaternion q = t.localRotation;
                bool moved = false, turned = false, scaled = false;
                foreach (Binding b in kv.Value)
                {
                    float v = b.Curve.Evaluate(time);
                    int dot = b.Property.IndexOf('.');
                    if (dot < 0) continue;
                    string what = b.Property.Substring(0, dot);
                    int axis = "xyzw".IndexOf(b.Property[dot + 1]);
                    if (axis < 0) continue;
                    if (what == "localPosition" && axis < 3) { p = Set(p, axis, v); moved = true; }
                    else if (what == "localScale" && axis < 3) { s = Set(s, axis, v); scaled = true; }
                    else if (what == "localRotation")
                    {
                        if (axis == 0) q.x = v; else if (axis == 1) q.y = v; else if (axis == 2) q.z = v; else q.w = v;
                        turned = true;
                    }
                }
                if (moved) t.localPosition = p;
                if (scaled) t.localScale = s;
                if (turned) t.localRotation = q.normalized;
            }
        }

        private static Vector3 Set(Vector3 v, int axis, float value)
        {
            if (axis == 0) v.x = value; else if (axis == 1) v.y = value; else v.z = value;
            return v;
        }
    }

    public class RuntimeAnimatorController : Object
    {
        private AnimationClip[] m_Clips;

        /// <summary>Stand-in construction: Unity builds controllers in the editor; here the game lists the clips.</summary>
        public RuntimeAnimatorController(params AnimationClip[] clips)
        {
            m_Clips = clips ?? new AnimationClip[0];
            name = "";
        }

        public AnimationClip[] animationClips => (AnimationClip[])m_Clips.Clone();
    }
}
