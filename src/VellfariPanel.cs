/*
 * The Vellfari chest's stiff leather at the waist. Apply finds the belt and leather panel through
 * UvParts (the "vpanel" and "vstraps" triangle lists) and gives each of their vertices' leg shares
 * (thighs, shins, feet) to Hips, keeping the shares of every other bone, so the leather rides the
 * hips as the belt does instead of being stretched by the thighs. IsShirt tells, from a texture
 * coordinate alone, whether a vertex is on the linen tunic rather than the leather: every location
 * of the vest's vertex list (UvParts.VellfariVest, decoded by UvParts.Set) is leather. ArmFit
 * reads it before Apply ever runs, so it depends on nothing Apply does. Each shared mesh is
 * handled once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // The Vellfari belt and leather panel kept on the hips; the tunic told from the leather.
    internal static class VellfariPanel
    {
        /// <summary>
        /// Meshes already handled; a mesh is added before the work, so one that throws or is
        /// unreadable is not tried again.
        /// </summary>
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();

        internal static bool IsShirt(Vector2 uv)
        {
            return !UvParts.Set(UvParts.VellfariVest).Contains(UvParts.Key(uv));
        }

        internal static void Apply(SkinnedMeshRenderer smr)
        {
            Mesh mesh = smr != null ? smr.sharedMesh : null;
            if (mesh == null || Done.Contains(mesh) || !mesh.name.Contains("VellfariChest")) return;
            Done.Add(mesh);
            if (Dev.Get("vpanel", 1f) <= 0f) return;
            try
            {
                if (mesh.isReadable) Ride(mesh, smr.bones);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Vellfari panel: " + mesh.name + ": " + e.GetType().Name + ": " + e.Message);
            }
        }

        private static void Ride(Mesh mesh, Transform[] bones)
        {
            int hips = -1;
            var leg = new bool[bones.Length];
            for (int i = 0; i < bones.Length; i++)
            {
                if (bones[i] == null) continue;
                string nm = bones[i].name;
                if (nm == "Hips" && hips < 0) hips = i;
                // UpLeg, Leg, Foot and ToeBase of both sides; helper bones keep theirs.
                leg[i] = !nm.StartsWith("ArmorSet") && (nm.EndsWith("Leg") || nm.EndsWith("Foot") || nm.EndsWith("ToeBase"));
            }
            if (hips < 0) return;
            var on = new HashSet<int>();
            int tris = 0;
            foreach (string part in new[] { "vpanel", "vstraps" })
            {
                bool[][] mask = UvParts.TriMask(mesh, part, out int found);
                if (mask == null || found == 0) continue;
                for (int s = 0; s < mask.Length; s++)
                {
                    int[] t = mesh.GetTriangles(s);
                    for (int k = 0; k + 2 < t.Length; k += 3)
                    {
                        if (!mask[s][k / 3]) continue;
                        on.Add(t[k]); on.Add(t[k + 1]); on.Add(t[k + 2]);
                        tris++;
                    }
                }
            }
            if (on.Count == 0) return;
            BoneWeight[] bw = mesh.boneWeights;
            if (bw.Length != mesh.vertexCount) return;
            var acc = new Dictionary<int, float>();
            int moved = 0;
            foreach (int i in on)
            {
                BoneWeight w = bw[i];
                acc.Clear();
                float toHips = 0f;
                Put(acc, leg, w.boneIndex0, w.weight0, ref toHips);
                Put(acc, leg, w.boneIndex1, w.weight1, ref toHips);
                Put(acc, leg, w.boneIndex2, w.weight2, ref toHips);
                Put(acc, leg, w.boneIndex3, w.weight3, ref toHips);
                if (toHips <= 1e-4f) continue;
                acc.TryGetValue(hips, out float h);
                acc[hips] = h + toHips;
                bw[i] = NeckFit.Top4(acc, w);
                moved++;
            }
            if (moved == 0) return;
            Bounds bounds = mesh.bounds;
            mesh.boneWeights = bw;
            mesh.bounds = bounds;
            Plugin.Log.LogInfo("Vellfari panel: " + mesh.name + ": " + moved + " vertices of the belt and leather panel (" + tris + " triangles) ride the hips, not the thighs.");
        }

        /// <summary>
        /// Carries a slot over, or adds it to what goes to the hips when its bone is a leg bone.
        /// </summary>
        private static void Put(Dictionary<int, float> acc, bool[] leg, int bone, float w, ref float toHips)
        {
            if (w <= 0f || bone < 0) return;
            if (bone < leg.Length && leg[bone]) { toHips += w; return; }
            acc.TryGetValue(bone, out float c);
            acc[bone] = c + w;
        }
    }
}
