/*
 * The last guard of the full neck: after every other stage has moved, cut and split a chest mesh,
 * Apply pushes each vertex that lies in the neck's height span and closer to the neck's axis than
 * the floor radius straight back out to that radius. The axis runs from the Neck joint towards the
 * Head joint in bind space, and both the span and the radius scale with the hips-to-neck length.
 * So no part of a collar can sink into the full-size neck, whichever stage put it there. Only
 * vertices move; each shared mesh is handled once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // Keeps every collar out of the full neck.
    internal static class CollarFloor
    {
        /// <summary>
        /// Meshes already handled; a mesh is added before the work, so one that throws or is
        /// unreadable is not tried again.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        internal static void Apply(SkinnedMeshRenderer smr)
        {
            Mesh mesh = smr != null ? smr.sharedMesh : null;
            // With the old thinned neck there is nothing to keep clear of.
            if (!Plugin.NeckFull || mesh == null || Done.Contains(mesh)) return;
            // The split-off skirt reaches nowhere near the neck.
            if (!mesh.name.Contains("Chest") || mesh.name.Contains("_skirt")) return;
            Done.Add(mesh);
            if (Dev.Get(mesh.name, "collarfloor", 1f) <= 0f) return;
            try
            {
                if (mesh.isReadable) Floor(mesh, smr.bones);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Collar floor: " + mesh.name + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        /// <summary>
        /// The neck's axis in bind space: N, the Neck joint; axis, the unit direction from it towards
        /// the Head joint; unit, the hips-to-neck length over 0.698. False without a neck, hips or
        /// length.
        /// </summary>
        internal static bool NeckAxis(Mesh mesh, Transform[] bones, out Vector3 N, out Vector3 axis, out float unit)
        {
            N = axis = Vector3.zero;
            unit = 0f;
            Matrix4x4[] bind = mesh.bindposes;
            int neck = ArmFit.Find(bones, "Neck"), hips = ArmFit.Find(bones, "Hips"), head = ArmFit.Find(bones, "Head");
            if (neck < 0 || hips < 0 || Mathf.Max(neck, hips) >= bind.Length) return false;
            N = bind[neck].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 H = bind[hips].inverse.MultiplyPoint3x4(Vector3.zero);
            unit = (N - H).magnitude / 0.698f;
            if (unit < 1e-6f) return false;
            // The neck's own direction when the head is there, else the spine's.
            axis = head >= 0 && head < bind.Length ? bind[head].inverse.MultiplyPoint3x4(Vector3.zero) - N : N - H;
            if (axis.sqrMagnitude < 1e-12f) axis = N - H;
            axis.Normalize();
            return true;
        }

        private static void Floor(Mesh mesh, Transform[] bones)
        {
            if (!NeckAxis(mesh, bones, out Vector3 N, out Vector3 axis, out float unit)) return;
            // From 5 cm below the neck joint to 15 cm above it; the floor at 6.5 cm from the axis.
            float below = Dev.Get("collar.floorlow", 0.05f) * unit, above = Dev.Get("collar.floorhigh", 0.15f) * unit;
            float floor = Dev.Get("collar.floor", 0.065f) * unit;
            Vector3[] v = mesh.vertices;
            int moved = 0;
            for (int i = 0; i < v.Length; i++)
            {
                Vector3 d = v[i] - N;
                float h = Vector3.Dot(d, axis);
                if (h < -below || h > above) continue;
                Vector3 radial = d - axis * h;
                float r = radial.magnitude;
                // A vertex on the axis itself has no direction to go.
                if (r >= floor || r < 1e-6f) continue;
                v[i] = N + axis * h + radial * (floor / r);
                moved++;
            }
            if (moved == 0) return;
            mesh.vertices = v;
            mesh.RecalculateBounds();
            Plugin.Log.LogInfo("Collar floor: " + mesh.name + ": " + moved + " collar vertices kept clear of the neck.");
        }
    }
}
