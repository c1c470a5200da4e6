/*
 * Paints a named part of a mesh over by moving its texture coordinates. On the Thokufari coat,
 * Apply finds the scar through UvParts (the triangles whose three corners all sit on the scar's
 * atlas locations) and sets every corner of those triangles to UvParts.ThokCoatTexel, a spot of the
 * coat's plain colour, so the scar is drawn in the coat's colour. Only the uv channel changes:
 * positions, triangles and the vertex count stay. Each shared mesh is handled once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // The scar on the Thokufari coat drawn in the coat's own colour.
    internal static class UvPatch
    {
        /// <summary>
        /// Meshes already handled; a mesh is added before the work, so one that throws or is
        /// unreadable is not tried again.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        internal static void Apply(SkinnedMeshRenderer smr)
        {
            Mesh mesh = smr != null ? smr.sharedMesh : null;
            if (mesh == null || Done.Contains(mesh) || !mesh.name.Contains("ThokufariChest")) return;
            Done.Add(mesh);
            if (Dev.Get("thok.scar", 1f) <= 0f) return;
            try
            {
                if (!mesh.isReadable) return;
                bool[][] scar = UvParts.TriMask(mesh, "thokscar", out int found);
                if (scar == null || found == 0) return;
                Vector2[] uv = mesh.uv;
                var painted = new HashSet<int>();
                for (int s = 0; s < scar.Length; s++)
                {
                    int[] t = mesh.GetTriangles(s);
                    for (int k = 0; k + 2 < t.Length; k += 3)
                    {
                        if (!scar[s][k / 3]) continue;
                        painted.Add(t[k]); painted.Add(t[k + 1]); painted.Add(t[k + 2]);
                    }
                }
                // Every corner of the scar is a scar location, so a triangle beside it that shares
                // a corner is stretched towards the texel only at that corner.
                foreach (int i in painted) uv[i] = UvParts.ThokCoatTexel;
                mesh.uv = uv;
                Plugin.Log.LogInfo("UV patch: " + mesh.name + ": " + found + " triangles of the scar (" + painted.Count + " vertices) drawn in the coat's colour.");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("UV patch: " + mesh.name + ": " + e.GetType().Name + ": " + e.Message);
            }
        }
    }
}
