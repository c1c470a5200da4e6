/*
 * Re-skins small loose pieces of one chest mesh so each follows the coat. Apply welds coincident
 * vertices and joins triangle corners into connected pieces. Through a spatial grid it finds, for
 * each small, compact, unclaimed piece, the nearest vertex of a large piece. It then copies that
 * vertex's bone weights onto every vertex of the piece. The mesh is edited in place and remembered
 * in Done, so each shared mesh is handled at most once per run, whether or not anything changed.
 */
using UnityEngine;
using System.Collections.Generic;

namespace ArmorSet
{
  // Small stud pieces on the Fellwalker chest are re-skinned to the nearest vertex of the coat,
  // so they ride with the coat instead of drifting away from it.
  internal static class StudAnchor
  {
    /// <summary>
    /// Holds every mesh ever seen, including ones the later checks reject, so a mesh is never
    /// inspected twice.
    /// </summary>
    private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

    /// <summary>
    /// Union-find lookup with path halving: each step points a node at its grandparent, so repeated
    /// lookups along the same chain get shorter.
    /// </summary>
    internal static int Root(int[] p, int i) { while (p[i] != i) { p[i] = p[p[i]]; i = p[i]; } return i; }

    internal static void Apply(SkinnedMeshRenderer smr)
    {
      Mesh mesh = smr != null ? smr.sharedMesh : null;
      if (mesh == null || Done.Contains(mesh)) return;
      // Recorded before any other check, so a mesh that fails a test or finds nothing to snap is
      // not tried again.
      Done.Add(mesh);
      if (Dev.Get("fw.studs", 1f) <= 0f || !mesh.isReadable || !mesh.name.Contains("FellwalkerChest")) return;
      Transform[] bones = smr.bones;
      Matrix4x4[] bindposes = mesh.bindposes;
      Vector3[] verts = mesh.vertices;
      BoneWeight[] weights = mesh.boneWeights;
      int[] tris = mesh.triangles;
      int n = verts.Length;
      if (weights.Length != n) return;

      int neck = -1, hips = -1;
      for (int i = 0; i < bones.Length; i++) if (bones[i] != null)
        { if (bones[i].name == "Neck") neck = i; else if (bones[i].name == "Hips") hips = i; }
      if (neck < 0 || hips < 0 || neck >= bindposes.Length || hips >= bindposes.Length) return;
      // Neck-to-hips distance in bind pose, scaled by a fixed constant; every tolerance below is a
      // fraction of this length, so the thresholds follow the mesh scale.
      float torso = (bindposes[neck].inverse.MultiplyPoint3x4(Vector3.zero)
                   - bindposes[hips].inverse.MultiplyPoint3x4(Vector3.zero)).magnitude / 0.698f;

      // 1. Split the mesh into connected pieces: vertices at the same position (within a thousandth of the
      //    torso length) are welded, and triangles join their corners.
      int[] comp = new int[n];
      float wld = 0.001f * torso;
      var key = new Dictionary<Vector3Int, int>();
      for (int i = 0; i < n; i++)
      {
        // Rounding to a grid of the weld size maps nearby positions to the same key, and the first
        // vertex seen for a key becomes the representative of the later ones.
        Vector3Int k = new Vector3Int(Mathf.RoundToInt(verts[i].x / wld), Mathf.RoundToInt(verts[i].y / wld),
          Mathf.RoundToInt(verts[i].z / wld));
        if (key.TryGetValue(k, out int r)) comp[i] = r; else { key[k] = i; comp[i] = i; }
      }
      // Joining corners one and two, then two and three, puts all three in one set; comp[b] is
      // only written at a root, which keeps the forest valid.
      for (int i = 0; i + 2 < tris.Length; i += 3)
      { int a = Root(comp, tris[i]), b = Root(comp, tris[i + 1]); if (a != b) comp[b] = a;
        a = Root(comp, tris[i + 1]); b = Root(comp, tris[i + 2]); if (a != b) comp[b] = a; }
      var count = new Dictionary<int, int>();
      var lo = new Dictionary<int, Vector3>(); var hi = new Dictionary<int, Vector3>();
      var taken = new HashSet<int>();
      Color[] cols = mesh.colors;
      bool hc = cols != null && cols.Length == n;
      int[] rootOf = new int[n];
      for (int i = 0; i < n; i++)
      {
        // One pass gathers, per piece, the vertex count, the bounding box and whether any vertex
        // claims the piece.
        int r = Root(comp, i); rootOf[i] = r;
        if (!count.ContainsKey(r)) { count[r] = 0; lo[r] = verts[i]; hi[r] = verts[i]; }
        count[r]++; lo[r] = Vector3.Min(lo[r], verts[i]); hi[r] = Vector3.Max(hi[r], verts[i]);
        int bi = weights[i].boneIndex0;
        // A piece is claimed when any vertex's first bone has a name starting with ArmorSet;
        // claimed pieces are never moved.
        if (bi >= 0 && bi < bones.Length && bones[bi] != null &&
            (bones[bi].name.StartsWith("ArmorSetHang_") || bones[bi].name.StartsWith("ArmorSet"))) taken.Add(r);
        // Pieces that hold lining vertices stay where they are.
        if (hc && FitWarp.IsLining(cols[i])) taken.Add(r);
      }

      // 2. Small pieces (3 to 300 vertices) look for the nearest vertex of a large piece (over 1500 vertices).
      float snapR = 0.03f * torso;
      var cand = new Dictionary<Vector3Int, List<int>>();
      for (int i = 0; i < n; i++)
      {
        // Only vertices of pieces over 1500 vertices enter the grid. The cell size equals the snap
        // radius, so any vertex within that radius lies in one of the 27 cells around the query.
        if (count[rootOf[i]] <= 1500) continue;
        Vector3Int k = new Vector3Int(Mathf.FloorToInt(verts[i].x / snapR), Mathf.FloorToInt(verts[i].y / snapR),
          Mathf.FloorToInt(verts[i].z / snapR));
        if (!cand.TryGetValue(k, out List<int> l)) cand[k] = l = new List<int>();
        l.Add(i);
      }
      var singleMap = new Dictionary<int, int>();
      var singleD = new Dictionary<int, float>();
      for (int i = 0; i < n; i++)
      {
        int r = rootOf[i];
        // Every vertex of a qualifying piece searches. best starts from the piece's running
        // minimum, so singleMap ends up holding the single closest coat vertex over the whole
        // piece.
        if (count[r] > 300 || count[r] < 3 || taken.Contains(r)) continue;
        // pieces wider than a tenth of the torso are not studs
        if ((hi[r] - lo[r]).magnitude > 0.1f * torso) continue;
        int gx = Mathf.FloorToInt(verts[i].x / snapR), gy = Mathf.FloorToInt(verts[i].y / snapR),
          gz = Mathf.FloorToInt(verts[i].z / snapR);
        float best = singleD.TryGetValue(r, out float bd) ? bd : float.MaxValue;
        for (int dx = -1; dx <= 1; dx++) for (int dy = -1; dy <= 1; dy++) for (int dz = -1; dz <= 1; dz++)
          if (cand.TryGetValue(new Vector3Int(gx + dx, gy + dy, gz + dz), out List<int> l))
            foreach (int v in l)
            {
              float dist = (verts[v] - verts[i]).sqrMagnitude;
              if (dist < best) { best = dist; singleMap[r] = v; }
            }
        // Stored even when no candidate was found, leaving float.MaxValue, which fails the
        // distance test later.
        singleD[r] = best;
      }
      int snapped = 0, snappedVerts = 0;

      // 3. Pieces close enough take over the bone weights of their coat vertex; the weights are written
      //    back with the bounds kept as they were.
      float sep = snapR;
      // Squared, because the searched distances are squared magnitudes; for example, a torso of 1
      // gives 0.0009.
      sep *= sep;
      var snap = new Dictionary<int, int>();
      foreach (var kv in singleMap)
        if (singleD[kv.Key] <= sep) { snap[kv.Key] = kv.Value; snapped++; }
      // Nothing is written when no piece is close enough.
      if (snapped == 0) return;
      for (int i = 0; i < n; i++)
        if (snap.TryGetValue(rootOf[i], out int a)) { weights[i] = weights[a]; snappedVerts++; }

      Bounds bounds = mesh.bounds;
      mesh.boneWeights = weights;
      mesh.bounds = bounds;
      // Reassigned so the renderer picks up the edited shared mesh.
      smr.sharedMesh = mesh;
      Plugin.Log.LogInfo($"Stud anchor: {mesh.name}: {snapped} small pieces ({snappedVerts} vertices) " +
        "ride on the coat vertex nearest to them.");
      // Any failure writing the report is swallowed, so it cannot stop the anchoring.
      try
      {
        System.IO.File.AppendAllText(@"C:\PeltaLixArmor\debug\agent\lap_report.txt",
          $"stud anchor {mesh.name} pieces {snapped} vertices {snappedVerts}\r\n");
      }
      catch (System.Exception) { }
    }
  }
}
