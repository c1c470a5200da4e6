/*
 * Slims chosen leg meshes by moving vertices in the region between the hips and the knees. The
 * bind-pose positions of the two upper-leg and two lower-leg bones define a local frame: a lateral
 * axis across the hips, a thigh axis, and a third axis perpendicular to both. Within a smoothly
 * weighted band, the part of a vertex's lateral offset that lies beyond the hip joints is pulled
 * in, and its offset along the third axis is shrunk. The shared mesh is edited in place, so every
 * renderer using it changes, and it needs a readable mesh. Strengths come from Dev.Get with the
 * defaults shown.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;
namespace ArmorSet
{
    // Slims selected armor-set greaves by drawing the outer vertices of the hips and upper thighs in toward the legs.
    internal static class ThighSlim
    {
        /// <summary>
        /// Because the edit is in place, a second pass would slim the mesh again; the mesh is added
        /// before Slim runs, so a mesh that fails or bails out is not retried either.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();
        private static readonly string[] Sets = { "VellfariLegs", "HuldrLegs", "GlodvardLegs" };

        public static void Apply(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null || Dev.Get("slim", 1f) <= 0f) return;
            Mesh mesh = smr.sharedMesh;
            string name = mesh.name;
            bool mine = false;
            // The Sets list is used only when "slim.on" is above zero, which it is not by default;
            // HuldrLegs is still on by default through "huldr.slim", and the other two sets are
            // opt-in.
            if (Dev.Get("slim.on", 0f) > 0f)
                foreach (string s in Sets) if (name.Contains(s)) { mine = true; break; }
            if (name.Contains("ThokufariLegs") && Dev.Get("thok.slim", 0f) > 0f) mine = true;
            if (name.Contains("FellwalkerLegs") && Dev.Get("fw.slim", 0f) > 0f) mine = true;
            if (name.Contains("HuldrLegs") && Dev.Get("huldr.slim", 1f) > 0f) mine = true;
            if (!mine || !mesh.isReadable || Done.Contains(mesh)) return;
            Done.Add(mesh);
            try { Slim(smr, mesh); }
            catch (Exception e) { Plugin.Log.LogWarning("Thigh slim " + name + ": " + e.Message); }
        }

        private static int Find(Transform[] b, string name)
        {
            for (int i = 0; i < b.Length; i++) if (b[i] != null && b[i].name == name) return i;
            return -1;
        }

        /// <summary>
        /// Smoothstep from a to b: S(0,1,0.5) = 0.5. When a &gt; b the ramp falls instead of
        /// rising.
        /// </summary>
        private static float S(float a, float b, float x)
        {
            float t = Mathf.Clamp01((x - a) / (b - a));
            return t * t * (3f - 2f * t);
        }

        private static void Slim(SkinnedMeshRenderer smr, Mesh mesh)
        {
            Transform[] bones = smr.bones;
            Matrix4x4[] bind = mesh.bindposes;
            int iUpL = Find(bones, "LeftUpLeg"), iUpR = Find(bones, "RightUpLeg");
            int iLoL = Find(bones, "LeftLeg"), iLoR = Find(bones, "RightLeg");
            if (iUpL < 0 || iUpR < 0 || iLoL < 0 || iLoR < 0 || Mathf.Max(new[] { iUpL, iUpR, iLoL, iLoR }) >= bind.Length) return;
            // The inverse bind pose maps the bone's local origin into mesh space, which gives the
            // bone's position at bind time.
            System.Func<int, Vector3> bp = b => bind[b].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 pUpL = bp(iUpL), pUpR = bp(iUpR);
            Vector3 mid = (pUpL + pUpR) * 0.5f;
            Vector3 lat = pUpL - pUpR;
            float halfw = lat.magnitude * 0.5f;
            lat.Normalize();
            // The axis points from the midpoint of the knees to the midpoint of the hips, and
            // removing its lateral part keeps it perpendicular to lat.
            Vector3 axis = mid - (bp(iLoL) + bp(iLoR)) * 0.5f;
            axis -= lat * Vector3.Dot(axis, lat);
            float flen = axis.magnitude;
            axis /= flen;
            Vector3 fb = Vector3.Cross(axis, lat).normalized;
            // k sets the lateral pull and k2 the pull along the third axis; Fellwalker gets no
            // pull on the third axis.
            float k = mesh.name.Contains("HuldrLegs") ? Dev.Get("huldr.slimout", 0.18f) : mesh.name.Contains("FellwalkerLegs") ? Dev.Get("fw.slimout", 0.55f) : Dev.Get("slim.out", 0.35f);
            float k2 = mesh.name.Contains("HuldrLegs") ? Dev.Get("huldr.slimfb", 0.06f) : mesh.name.Contains("FellwalkerLegs") ? 0f : Dev.Get("slim.fb", 0.12f);
            Vector3[] v = mesh.vertices;
            int cnt = 0;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 d = v[i] - mid;
                // The offset along the thigh axis is measured in thigh lengths, so the hip
                // midpoint gives 0 and the knee midpoint gives -1.
                float height = Vector3.Dot(d, axis) / flen;
                // The weight is 1 from 0.05 down to -0.35 thigh lengths, and fades to 0 at 0.3
                // (the "slim.top" default) and at -0.8.
                float wgt = S(Dev.Get("slim.top", 0.3f), 0.05f, height) * S(-0.8f, -0.35f, height);
                if (wgt <= 0f) continue;
                float x = Vector3.Dot(d, lat), z = Vector3.Dot(d, fb);
                float sgn = Mathf.Sign(x) * halfw;
                // Only the part of the offset beyond the hip joint is pulled in: with x = halfw +
                // 0.1, k = 0.35 and wgt = 1, dx = -0.035, which leaves 0.065 beyond; vertices
                // inside the hip width do not move sideways.
                float dx = Mathf.Abs(x) > halfw ? -(x - sgn) * k * wgt : 0f;
                // With z = 0.1, k2 = 0.12 and wgt = 1, dz = -0.012.
                float dz = -z * k2 * wgt;
                if (dx != 0f || dz != 0f) { v[i] += lat * dx + fb * dz; cnt++; }
            }
            mesh.vertices = v;
            // Bounds are recomputed because vertices moved and culling uses the mesh bounds.
            mesh.RecalculateBounds();
            Plugin.Log.LogInfo("Thigh slim " + mesh.name + ": " + cnt + " vertices of the hips and upper thighs drawn in.");
        }
    }
}
