/*
 * Gives the open sheets of a mesh their back faces. Apply welds coincident vertices and keys each
 * triangle by its three welded corners in winding order, so a triangle and its reversed twin are
 * told apart. Every triangle whose reversed twin is missing gets one, added to its own submesh on
 * the same three vertices in the opposite winding: only the index lists grow, the vertex count and
 * every per-vertex channel stay as they were, so part meshes with per-vertex cloth attributes keep
 * them. A mesh whose triangles mostly have their twin already was made double-sided, and the few
 * without one were taken out on purpose by an earlier stage, so it is left as it is. Each mesh is
 * handled once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // Draws the open parts of chest and leg pieces (coat skirts, hanging leather, kilt
    // decorations) from behind too, so no gaps show from below or behind.
    internal static class WindFix
    {
        /// <summary>
        /// Meshes already handled; a mesh is added before any work, so one that throws or is
        /// unreadable is not tried again.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        internal static void Apply(Mesh mesh, string name)
        {
            if (!Plugin.BackFaces || mesh == null || Done.Contains(mesh)) return;
            Done.Add(mesh);
            // MagicaCape calls this outside any try, so nothing may escape.
            try
            {
                if (!mesh.isReadable || Dev.Get(name, "windfix", 1f) <= 0f) return;
                Fix(mesh, name);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Back faces: " + name + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Fix(Mesh mesh, string name)
        {
            Vector3[] v = mesh.vertices;
            int n = v.Length;
            if (n == 0) return;
            // Welding: seams and the back copies of a double-sided mesh share a position, so they
            // share an id; the cell follows the mesh's size.
            float cell = Mathf.Max(mesh.bounds.size.magnitude * 1e-5f, 1e-7f);
            var ids = new Dictionary<Vector3Int, int>();
            var weld = new int[n];
            for (int i = 0; i < n; i++)
            {
                var k = new Vector3Int(Mathf.RoundToInt(v[i].x / cell), Mathf.RoundToInt(v[i].y / cell), Mathf.RoundToInt(v[i].z / cell));
                if (!ids.TryGetValue(k, out int id)) { id = ids.Count; ids[k] = id; }
                weld[i] = id;
            }
            int subs = mesh.subMeshCount;
            var tris = new int[subs][];
            // Every triangle of every submesh, by its welded corners in winding order.
            var faces = new HashSet<(int, int, int)>();
            int total = 0;
            for (int s = 0; s < subs; s++)
            {
                tris[s] = mesh.GetTriangles(s);
                int[] t = tris[s];
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    int a = weld[t[k]], b = weld[t[k + 1]], c = weld[t[k + 2]];
                    if (a == b || b == c || c == a) continue; // no face to show
                    faces.Add(Turn(a, b, c));
                    total++;
                }
            }
            if (total == 0) return;
            int twinned = 0;
            for (int s = 0; s < subs; s++)
            {
                int[] t = tris[s];
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    int a = weld[t[k]], b = weld[t[k + 1]], c = weld[t[k + 2]];
                    if (a == b || b == c || c == a) continue;
                    if (faces.Contains(Turn(a, c, b))) twinned++;
                }
            }
            // Mostly twinned: the mesh is double-sided already (ArmorBoneRemap), and a triangle
            // without its twin was dropped on purpose (one-sided zones, inside-facing back culls).
            if (twinned * 2 > total) return;
            int added = 0;
            var bounds = mesh.bounds;
            for (int s = 0; s < subs; s++)
            {
                int[] t = tris[s];
                var list = new List<int>(t.Length * 2);
                list.AddRange(t);
                for (int k = 0; k + 2 < t.Length; k += 3)
                {
                    int a = weld[t[k]], b = weld[t[k + 1]], c = weld[t[k + 2]];
                    if (a == b || b == c || c == a) continue;
                    // Added to the set as it goes, so coincident copies of one triangle get only
                    // one back face between them.
                    if (!faces.Add(Turn(a, c, b))) continue;
                    // The same three vertices in the opposite winding: the back face is lit with
                    // the front's normals, as the inner-lit pieces are.
                    list.Add(t[k]); list.Add(t[k + 2]); list.Add(t[k + 1]);
                    added++;
                }
                if (list.Count != t.Length) mesh.SetTriangles(list, s);
            }
            if (added == 0) return;
            // SetTriangles recalculates the bounds; the corners did not move, so the old ones stay.
            mesh.bounds = bounds;
            Plugin.Log.LogInfo("Back faces: " + name + ": " + added + " open triangles drawn from behind too.");
        }

        /// <summary>
        /// The corners turned so the smallest id comes first, keeping the winding: (5, 2, 9) and
        /// (9, 5, 2) both give (2, 9, 5), while the reversed (5, 9, 2) gives (2, 5, 9).
        /// </summary>
        private static (int, int, int) Turn(int a, int b, int c)
        {
            if (a < b && a < c) return (a, b, c);
            if (b < c) return (b, c, a);
            return (c, a, b);
        }
    }
}
