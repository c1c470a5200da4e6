/*
 * Rewrites the skin weights of selected shared meshes and moves each listed vertex so that its
 * skinned rest position stays where its old weights put it. Apply matches the mesh name against
 * ShellFitData.Sets and records the mesh in Done. It then hands off to Fit. Fit inflates the
 * packed data and maps its bone names to renderer bone slots. It builds effective bind matrices,
 * and for each row it blends old and new matrices through Sum to correct the position, normal and
 * tangent. All edited arrays go back to the mesh together at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;
using Jotunn.Managers;

namespace ArmorSet
{
    // Refits body-hugging armor meshes onto new skin weights.
    // The packed data lists, per vertex, up to four bone/weight pairs. Each
    // listed vertex is moved so that, skinned with its new weights at the
    // effective bind pose, it lands where its original weights put it; the new
    // weights are then written back sorted by weight.
    // Data: base-64 deflate stream - vertex count, the bones (name plus a
    //       bake-time frame matrix), then the rows (vertex index step and four
    //       byte bone/weight pairs).
    internal static class ShellFit
    {
        public static void Apply(SkinnedMeshRenderer smr)
        {
            if (smr == null || smr.sharedMesh == null) return;
            // A value of zero or below turns the fit off. The mesh is not yet recorded at this
            // point, so a later call can still fit it.
            if (Dev.Get("shellfit", 1f) <= 0f) return;   // Dev-board A/B: =0 keeps default FBX weights
            Mesh mesh = smr.sharedMesh;
            string data = null, key = null;
            // The first entry whose key occurs in the mesh name wins, and the remaining entries
            // are not checked.
            foreach (KeyValuePair<string, string> kv in ShellFitData.Sets)
            {
                if (mesh.name.Contains(kv.Key))
                {
                    data = kv.Value;
                    key = kv.Key;
                    break;
                }
            }
            if (data == null || Done.Contains(mesh)) return;   // not a target, or already fitted
            Done.Add(mesh);   // one mesh asset is shared by every piece instance - fit it once
            // The mesh stays in Done even when the fit throws or is skipped for a count mismatch,
            // so a failed mesh is never retried. A throw inside the row loop leaves the mesh
            // unchanged, because nothing is assigned back until the end.
            try { Fit(smr, mesh, key, data); }
            catch (Exception e) { Plugin.Log.LogWarning("ShellFit " + key + ": " + e.Message); }
        }

        private static void Fit(SkinnedMeshRenderer smr, Mesh mesh, string key, string data)
        {
            byte[] bytes;
            using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(data)))
            using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress))
            using (MemoryStream o = new MemoryStream())
            {
                ds.CopyTo(o);
                bytes = o.ToArray();
            }
            BinaryReader rd = new BinaryReader(new MemoryStream(bytes));
            int count = rd.ReadInt32();   // vertex count the data was baked for
            // If the counts differ, the row indices could point at other vertices, so the whole
            // set is dropped.
            if (count != mesh.vertexCount)
            {
                Plugin.Log.LogInfo("ShellFit " + key + ": vertex count " + mesh.vertexCount + ", data for " + count + " - skipped");
                return;
            }
            int bnCount = rd.ReadInt32();
            string[] boneNames = new string[bnCount];
            Matrix4x4[] post = new Matrix4x4[bnCount];   // bake-time frame -> this glb's frame
            for (int i = 0; i < bnCount; i++)
            {
                boneNames[i] = rd.ReadString();
                Matrix4x4 m = new Matrix4x4();
                // Matrix4x4's integer indexer is column-major, so the sixteen floats fill the
                // matrix column by column.
                for (int k = 0; k < 16; k++)
                    m[k] = rd.ReadSingle();
                post[i] = m;
            }
            Transform[] bones = smr.bones;
            Matrix4x4[] bindposes = mesh.bindposes;
            Dictionary<string, int> slotByName = new Dictionary<string, int>();
            // Renderer bone names map to slots. Null bones are ignored, and for duplicate names
            // the first slot is kept.
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] != null && !slotByName.ContainsKey(bones[i].name))
                    slotByName[bones[i].name] = i;
            int[] slotOf = new int[bnCount];
            for (int i = 0; i < bnCount; i++)
            {
                int s;
                // A data bone with no renderer bone of that name gets -1, and rows that give it
                // weight are skipped later.
                slotOf[i] = slotByName.TryGetValue(boneNames[i], out s) ? s : -1;
            }
            // Effective binds: post * bindpose.
            Matrix4x4[] eff = new Matrix4x4[bones.Length];
            bool[] haveEff = new bool[bones.Length];
            for (int i = 0; i < bnCount; i++)
            {
                // Only slots that have both a data bone and a bind pose get a matrix. haveEff
                // marks these slots so that Sum can reject vertices that lean on any other slot.
                if (slotOf[i] < 0 || slotOf[i] >= bindposes.Length) continue;
                eff[slotOf[i]] = post[i] * bindposes[slotOf[i]];
                haveEff[slotOf[i]] = true;
            }
            Vector3[] verts = mesh.vertices;
            Vector3[] normals = mesh.normals;
            Vector4[] tangents = mesh.tangents;
            BoneWeight[] bw = mesh.boneWeights;
            // Normals and tangents are corrected only when their arrays cover every vertex.
            bool hasNormals = normals != null && normals.Length == verts.Length;
            bool hasTangents = tangents != null && tangents.Length == verts.Length;
            int packed = rd.ReadInt32();
            int vi = 0, applied = 0, skipped = 0;
            int[] rowBone = new int[4];
            float[] rowW = new float[4];
            for (int r = 0; r < packed; r++)
            {
                vi += rd.ReadInt32();   // each row holds the step from the previous vertex index
                float total = 0f;
                for (int k = 0; k < 4; k++)
                {
                    // Bone bytes index the data's bone list, not renderer slots.
                    rowBone[k] = rd.ReadByte();
                    rowW[k] = rd.ReadByte() / 255f;
                    total += rowW[k];
                }
                // Bad indices and all-zero rows count as skipped. vi has already advanced, so the
                // steps in later rows stay correct.
                if (vi < 0 || vi >= verts.Length || total <= 0f)
                {
                    skipped++;
                    continue;
                }
                BoneWeight old = bw[vi];
                Matrix4x4 restOld;
                // restOld blends the effective binds under the vertex's current weights. It fails
                // if any weighted bone lacks an effective bind.
                if (!Sum(eff, haveEff,
                         new int[] { old.boneIndex0, old.boneIndex1, old.boneIndex2, old.boneIndex3 },
                         new float[] { old.weight0, old.weight1, old.weight2, old.weight3 }, out restOld))
                {
                    skipped++;
                    continue;
                }
                int[] slots = new int[4];
                bool mapped = true;
                for (int k = 0; k < 4; k++)
                {
                    // Zero-weight entries take slot 0 so that the written BoneWeight still holds a
                    // valid index. Dividing by total normalises the weights: bytes 100 and 100
                    // give 0.392 each, a total of 0.784, and 0.5 each after division.
                    slots[k] = rowW[k] > 0f ? slotOf[rowBone[k]] : 0;
                    if (rowW[k] > 0f && slots[k] < 0)
                        mapped = false;
                    rowW[k] /= total;
                }
                Matrix4x4 restNew;
                if (!mapped || !Sum(eff, haveEff, slots, rowW, out restNew))
                {
                    skipped++;
                    continue;
                }
                // undo the new weights' blend, then apply the old one: same rest position
                Matrix4x4 target = restNew.inverse * restOld;
                // The position uses the full affine matrix. Normals and tangents use the same
                // matrix without translation and are then renormalised.
                verts[vi] = target.MultiplyPoint3x4(verts[vi]);
                if (hasNormals)
                    normals[vi] = (target.MultiplyVector(normals[vi])).normalized;
                if (hasTangents)
                {
                    // The tangent's w component, its handedness sign, is carried over unchanged.
                    Vector3 trv = target.MultiplyVector(new Vector3(tangents[vi].x, tangents[vi].y, tangents[vi].z)).normalized;
                    tangents[vi] = new Vector4(trv.x, trv.y, trv.z, tangents[vi].w);
                }
                // heaviest influence first
                for (int a = 0; a < 3; a++)
                {
                    // Each swap moves a weight together with its slot, so the pairs stay matched
                    // through the exchange sort.
                    for (int b = a + 1; b < 4; b++)
                    {
                        if (rowW[b] > rowW[a])
                        {
                            float tw = rowW[a];
                            rowW[a] = rowW[b];
                            rowW[b] = tw;
                            int ts = slots[a];
                            slots[a] = slots[b];
                            slots[b] = ts;
                        }
                    }
                }
                // The weights were normalised above, so the four written weights sum to 1 within
                // float rounding.
                BoneWeight nw = new BoneWeight();
                nw.boneIndex0 = slots[0];
                nw.weight0 = rowW[0];
                nw.boneIndex1 = slots[1];
                nw.weight1 = rowW[1];
                nw.boneIndex2 = slots[2];
                nw.weight2 = rowW[2];
                nw.boneIndex3 = slots[3];
                nw.weight3 = rowW[3];
                bw[vi] = nw;
                applied++;
            }
            mesh.vertices = verts;
            if (hasNormals) mesh.normals = normals;
            if (hasTangents) mesh.tangents = tangents;
            mesh.boneWeights = bw;
            // Bounds are recomputed because vertices may have moved.
            mesh.RecalculateBounds();
            Plugin.Log.LogInfo("ShellFit " + key + ": " + applied + " vertices refitted" + (skipped > 0 ? ", " + skipped + " skipped" : ""));
        }

        /// <summary>
        /// Blends up to four matrices element by element by weight, skipping zero weights. It fails
        /// on an out-of-range or unmarked index, or when the weight total is zero. A total that is
        /// off from 1 by more than 1e-4 is divided out: old weights 0.6 and 0.3 sum to 0.9, so the
        /// blend is scaled by 1/0.9.
        /// </summary>
        private static bool Sum(Matrix4x4[] m, bool[] has, int[] idx, float[] w, out Matrix4x4 a)
        {
            a = new Matrix4x4();
            float s = 0f;
            for (int k = 0; k < 4; k++)
            {
                if (w[k] <= 0f) continue;
                if (idx[k] < 0 || idx[k] >= m.Length || !has[idx[k]]) return false;
                for (int e = 0; e < 16; e++)
                    a[e] += w[k] * m[idx[k]][e];
                s += w[k];
            }
            if (s <= 0f) return false;
            if (Mathf.Abs(s - 1f) > 1e-4f)
                for (int e = 0; e < 16; e++)
                    a[e] /= s;
            return true;
        }

        // meshes already fitted
        private static readonly HashSet<Mesh> Done = new HashSet<Mesh>();
    }

}
