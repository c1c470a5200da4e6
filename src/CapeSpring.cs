/*
 * Adds a grid of spring bones to a cape mesh. Setup builds a Rig once per source mesh: a copy of
 * the mesh whose lower, outward vertices are reweighted onto Cols lanes of Segs bones. It then
 * creates those bones under the Spine2 bone and hands them to a CapeSpringSim component. Build
 * measures the body in bind pose and expresses every vertex in torso-scaled down, sideways and
 * forward coordinates. It places joints along each lane at the cape's average depth, then blends
 * each vertex between the original skin and the nearest lanes and segments. New bone indices start
 * at the original bindpose count, lane by lane, in both the weights and the bone array.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
  // Hangs a bone chain over the cape's top edge so the free bottom keeps swinging behind the player.
  // Vertices above the top row keep their original weights.
  internal static class CapeSpring
  {
    /// <summary>
    /// Joints holds Segs + 1 points per lane at index lane * 9 + row; RowBone, RowBind and Out are
    /// filled only when FollowBody is set.
    /// </summary>
    internal class Rig { public Mesh Mesh; public Vector3[] Joints; public int Spine2, BaseBones;
      public Matrix4x4 BindSpine2;
      public bool FollowBody; public int[] RowBone; public Matrix4x4[] RowBind; public Vector3[] Out; }
    internal const int Cols = 7, Segs = 8;
    /// <summary>
    /// Sideways offsets of the seven lanes, in torso lengths, symmetric about the spine axis.
    /// </summary>
    private static readonly float[] Lat =
      { -0.27f, -0.18f, -0.09f, 0f, 0.09f, 0.18f, 0.27f };
    /// <summary>
    /// D0 is the depth below the neck of the top joint row and SegLen the spacing between rows,
    /// both in torso lengths; the last row sits at 0.08 + 8 * 0.111 = 0.968.
    /// </summary>
    private const float D0 = 0.08f, SegLen = 0.111f;
    /// <summary>
    /// A null entry records a failed build, so a mesh lacking a needed bone is not rebuilt on every
    /// call.
    /// </summary>
    private static readonly Dictionary<Mesh, Rig> Cache = new Dictionary<Mesh, Rig>();

    public static void Setup(SkinnedMeshRenderer smr, VisEquipment vis)
    {
      // An existing CapeSpringSim means this renderer was already set up.
      if (smr == null || smr.sharedMesh == null || smr.GetComponent<CapeSpringSim>() != null) return;
      Transform[] bones = smr.bones; Mesh src = smr.sharedMesh;
      Rig rig;
      if (!Cache.TryGetValue(src, out rig)) { try { rig = Build(src, bones); } catch (Exception ex)
        { Plugin.Log.LogWarning("Cape physics: " + ex.Message); rig = null; } Cache[src] = rig; }
      if (rig == null) return;
      Transform spine2 = bones[rig.Spine2];
      var go = new GameObject("ArmorSetCapeBones"); go.transform.SetParent(spine2, false);
      // The first BaseBones slots mirror the source bindposes; slots beyond smr.bones are filled
      // with Spine2, so the array length matches the new bindposes.
      var all = new Transform[rig.BaseBones + Cols * Segs];
      for (int i = 0; i < rig.BaseBones; i++) all[i] = i < bones.Length ? bones[i] : spine2;
      var mine = new Transform[Cols * Segs];
      for (int i = 0; i < mine.Length; i++)
      { var o = new GameObject("ArmorSetCapeBone" + i); o.transform.SetParent(go.transform, false);
        // New bone i sits at slot BaseBones + i, the index the rewritten weights use for it,
        // lane-major with Segs bones per lane.
        mine[i] = o.transform; all[rig.BaseBones + i] = o.transform; }
      smr.sharedMesh = rig.Mesh; smr.bones = all; smr.updateWhenOffscreen = true;
      var sim = smr.gameObject.AddComponent<CapeSpringSim>();
      sim.Rig = rig; sim.Bones = mine; sim.Holder = go; sim.Spine2 = spine2;
      sim.Root = vis.transform; sim.Vis = vis; sim.Smr = smr;
      // RowT gives, for each joint row, the body bone that Build chose for it.
      if (rig.FollowBody) sim.RowT = rig.RowBone.Select(b => bones[b]).ToArray();
      sim.FindColliders(bones);
    }

    private static int Find(Transform[] bones, string name)
    {
      for (int i = 0; i < bones.Length; i++)
        if (bones[i] != null && bones[i].name == name) return i;
      // The exception ends Build, and Setup logs it and caches a null rig.
      throw new Exception("no bone " + name);
    }

    private static Rig Build(Mesh src, Transform[] bones)
    {
      Matrix4x4[] bind = src.bindposes;
      int hips, neck, spine2, lsh, rsh;
      hips = Find(bones, "Hips"); neck = Find(bones, "Neck"); spine2 = Find(bones, "Spine2");
      lsh = Find(bones, "LeftShoulder"); rsh = Find(bones, "RightShoulder");
      // A bone's rest position is the translation of its inverse bindpose.
      Func<int, Vector3> Bp = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero); // world under rest bind
      Vector3 nk = Bp(neck), hp = Bp(hips);
      float torso = (nk - hp).magnitude / 0.698f;
      Vector3 up = (nk - hp).normalized;
      // Shoulder direction with its component along up removed, so right is perpendicular to up.
      Vector3 right = Bp(lsh) - Bp(rsh); right = (right - up * Vector3.Dot(right, up)).normalized;
      Vector3 fwd = Vector3.Cross(up, right).normalized;
      Vector3[] v = src.vertices; int n = v.Length;
      // the centroid of the geometry below the shoulders decides which side the cape hangs on
      Vector3 centroid = Vector3.zero; int nv = 0;
      // Averages vertices at least 0.35 torso lengths below the neck, or the whole mesh if there
      // are none. fwd is then flipped to point from Spine2 toward that centroid.
      for (int i = 0; i < n; i++) if (!(-Vector3.Dot(v[i] - nk, up) / torso < 0.35f)) { centroid += v[i]; nv++; }
      if (nv == 0) { for (int i = 0; i < n; i++) centroid += v[i]; nv = n; }
      centroid /= Mathf.Max(nv, 1);
      if (Vector3.Dot(centroid - Bp(spine2), fwd) < 0f) fwd = -fwd;
      var U = new float[n]; var L = new float[n]; var F = new float[n];
      for (int i = 0; i < n; i++)
      {
        Vector3 r = v[i] - nk;
        // U grows downward from the neck, L sideways and F toward the cape side, all in torso
        // lengths.
        U[i] = -Vector3.Dot(r, up) / torso; L[i] = Vector3.Dot(r, right) / torso; F[i] = Vector3.Dot(r, fwd) / torso;
      }
      // Depth of each lane along the hang: averaged over the strip, or taken from the row above where
      // the strip is empty
      Vector3[] joints = new Vector3[Cols * (Segs + 1)];
      for (int c = 0; c < Cols; c++)
      {
        float prev = float.NaN;
        for (int s = 0; s <= Segs; s++)
        {
          // Row s of lane c sits at depth D0 + s * SegLen; F is averaged over vertices within 0.06
          // sideways and 0.055 in depth of that point.
          float u = D0 + s * SegLen; float ds = 0f; int cnt = 0;
          for (int i = 0; i < n; i++)
            if (Mathf.Abs(L[i] - Lat[c]) < 0.06f && Mathf.Abs(U[i] - u) < 0.055f) { ds += F[i]; cnt++; }
          // A lane with no vertices even at its top row starts from 0.20.
          float f = cnt > 0 ? ds / cnt : float.IsNaN(prev) ? 0.20f : prev;
          prev = f; joints[c * 9 + s] = nk + (-up * u + right * Lat[c] + fwd * f) * torso;
        }
      }
      int baseBones = bind.Length;
      BoneWeight[] ow = src.boneWeights, nw = new BoneWeight[n];
      var av = new List<KeyValuePair<int, float>>(12);
      int cct = 0;
      for (int i = 0; i < n; i++)
      {
        // s counts segments below the top row; vertices above it (s <= 0) keep their original
        // weights.
        float s = (U[i] - D0) / SegLen;
        // How far the vertex stands out from the body; the threshold eases from the upper back down the cape
        float excess = Mathf.Lerp(0.05f, -0.01f, Mathf.Clamp01((U[i] - 0.18f) / 0.14f));
        float outside = Mathf.Clamp01((F[i] - excess) / 0.07f);
        outside = outside * outside * (3f - 2f * outside);
        // Vertices out at the sides near the top and close to the body stay with the body.
        float bodywise = Mathf.Clamp01((Mathf.Abs(L[i]) - 0.17f) / D0) * Mathf.Clamp01((0.4f - U[i]) / 0.12f)
          * Mathf.Clamp01((0.1f - F[i]) / 0.04f);
        // Smoothstep of bodywise removes the swing from vertices at the sides, near the top and
        // close to the body.
        outside *= 1f - bodywise * bodywise * (3f - 2f * bodywise);
        if (s <= 0f || outside <= 0.001f) { nw[i] = ow[i]; continue; }
        cct++;
        // A vertex at s lies between rows g and g + 1 and blends bones g - 1 and g. For example, s
        // = 2.25 gives 0.75 of bone 1 and 0.25 of bone 2, times outside. Below the last row both
        // clamp to the last bone.
        int g = Mathf.FloorToInt(s); float t = s - g;
        int g0 = g - 1, g1 = g;
        if (g >= Segs) { g0 = g1 = Segs - 1; t = 1f; }
        int la = 0, lb = 0; float lt = 0;
        // Beyond the outer lanes the vertex follows one lane only; otherwise lt is its fraction of
        // the way between the two lanes around it.
        if (L[i] <= Lat[0]) { la = lb = 0; }
        else if (L[i] >= Lat[Cols - 1]) { la = lb = Cols - 1; }
        else for (int j = 0; j < Cols - 1; j++)
          if (L[i] >= Lat[j] && L[i] <= Lat[j + 1]) { la = j; lb = j + 1; lt = (L[i] - Lat[j]) / (Lat[j + 1] - Lat[j]); break; }
        // the free part blends between the two neighbouring lanes and segments
        av.Clear();
        // The original weights keep the share 1 - outside. In the first segment, where g0 is -1,
        // they also keep the share the missing bone would get; for example, s = 0.4 with outside 1
        // keeps 0.6 original and gives 0.4 to bone 0.
        float w0 = (g0 < 0 ? 1f - t : 0f) * outside + (1f - outside);
        if (w0 > 0f)
        { BoneWeight w = ow[i];
          av.Add(new KeyValuePair<int, float>(w.boneIndex0, w.weight0 * w0));
          av.Add(new KeyValuePair<int, float>(w.boneIndex1, w.weight1 * w0));
          av.Add(new KeyValuePair<int, float>(w.boneIndex2, w.weight2 * w0));
          av.Add(new KeyValuePair<int, float>(w.boneIndex3, w.weight3 * w0)); }
        if (g0 >= 0)
        { av.Add(new KeyValuePair<int, float>(baseBones + la * Segs + g0, outside * (1f - t) * (1f - lt)));
          av.Add(new KeyValuePair<int, float>(baseBones + lb * Segs + g0, outside * (1f - t) * lt)); }
        av.Add(new KeyValuePair<int, float>(baseBones + la * Segs + g1, outside * t * (1f - lt)));
        av.Add(new KeyValuePair<int, float>(baseBones + lb * Segs + g1, outside * t * lt));
        // Only the four largest influences are kept, since BoneWeight holds four, and they are
        // renormalised to sum to one.
        List<KeyValuePair<int, float>> pick = av.Where(p2 => p2.Value > 0.0001f).OrderByDescending(p2 => p2.Value).Take(4).ToList();
        float sum = pick.Sum(p2 => p2.Value);
        BoneWeight b;
        b = default(BoneWeight);
        if (pick.Count > 0) { b.boneIndex0 = pick[0].Key; b.weight0 = pick[0].Value / sum; }
        if (pick.Count > 1) { b.boneIndex1 = pick[1].Key; b.weight1 = pick[1].Value / sum; }
        if (pick.Count > 2) { b.boneIndex2 = pick[2].Key; b.weight2 = pick[2].Value / sum; }
        if (pick.Count > 3) { b.boneIndex3 = pick[3].Key; b.weight3 = pick[3].Value / sum; }
        nw[i] = b;
      }
      Matrix4x4 bindSpine = bind[spine2];
      // Only the rotation of the Spine2 bindpose is kept; each new bindpose makes a mesh point
      // relative to its joint and then applies that rotation.
      bindSpine.SetColumn(3, new Vector4(0, 0, 0, 1));
      var nb = new Matrix4x4[baseBones + Cols * Segs];
      for (int i = 0; i < baseBones; i++) nb[i] = bind[i];
      for (int c = 0; c < Cols; c++) for (int s = 0; s < Segs; s++)
        nb[baseBones + c * Segs + s] = bindSpine * Matrix4x4.Translate(-joints[c * 9 + s]);
      // The copy carries the new weights, so the source mesh stays unchanged as the cache key.
      var m = UnityEngine.Object.Instantiate(src); m.name = src.name + "_spring";
      m.boneWeights = nw; m.bindposes = nb;
      Plugin.Log.LogInfo("Cape physics: " + cct + " of " + n + " cape vertices hang from " + Cols + " spring chains ("
        + Segs + " segments each); mesh units per metre " + torso.ToString("0.0") + ".");
      var rig = new Rig { Mesh = m, Joints = joints, Spine2 = spine2, BaseBones = baseBones, BindSpine2 = bind[spine2] };
      // Only meshes whose names contain one of these strings get per-row body bones; the others
      // leave FollowBody false.
      if (src.name.Contains("Mirewarden") || src.name.Contains("NoreBlackForest") || src.name.Contains("Fellwalker"))
      {
        // Each row of joints follows a body bone, and each joint gets an outward direction from the spine axis
        string[] rows = { "Spine2", "Spine2", "Spine", "Spine", "Hips", "Hips", "Hips", "Hips", "Hips" };
        // One body bone per joint row, nine rows from top to bottom.
        rig.RowBone = rows.Select(r => Find(bones, r)).ToArray();
        rig.RowBind = rig.RowBone.Select(b => bind[b]).ToArray();
        rig.Out = new Vector3[joints.Length];
        for (int i = 0; i < joints.Length; i++)
        {
          Vector3 o = joints[i] - nk; o -= up * Vector3.Dot(o, up);
          // Out is the joint's offset from the neck with its up component removed, normalised; a
          // joint on the axis falls back to fwd.
          rig.Out[i] = o.sqrMagnitude > 1e-10f ? o.normalized : fwd;
        }
        rig.FollowBody = true;
      }
      return rig;
    }
  }
}
