/*
 * Simulates the front flap of the Norse bone kilt as Unity cloth when "Kilt cloth physics
 * (experimental)" is on. Setup receives every renderer that is neither a cape nor skirted and
 * keeps only the Norse legs. Once per source mesh Cut measures the hips and thighs in bind space
 * and moves the triangles that lie in front, between the thighs and below the Hips bone, and touch
 * no charm, into a Part mesh of their own; the Main copy keeps the rest. Per renderer the Part goes
 * on a child renderer with a Cloth that collides with the game's cloth capsules, or with body
 * capsules when the game has none, and a CapeClothSetup that pins the flap at the hips and ramps
 * its swing in below with the kilt's values (a negative one falls back to the cape's).
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ArmorSet
{
    // The kilt's front flap as cloth, on a renderer of its own.
    internal static class KiltCloth
    {
        /// <summary>
        /// Name of the child that carries the flap; InGameTest reports renderers whose name
        /// contains "Kilt".
        /// </summary>
        private const string Child = "ArmorSetKiltClothPart";

        /// <summary>
        /// Main is the whole kilt without the flap's triangles; Part holds the flap with its
        /// vertices compacted.
        /// </summary>
        private class Split
        {
            public Mesh Main;
            public Mesh Part;
            public int Flap;
        }

        /// <summary>
        /// Cut per source mesh; null records a kilt with no flap found, so it is not cut again.
        /// </summary>
        private static readonly Dictionary<Mesh, Split> Cache = new Dictionary<Mesh, Split>();
        /// <summary>Main meshes made here, which are never cut again.</summary>
        private static readonly HashSet<Mesh> Made = new HashSet<Mesh>();

        public static void Setup(SkinnedMeshRenderer smr, VisEquipment vis)
        {
            if (!Plugin.KiltClothEnabled || smr == null || vis == null || smr.sharedMesh == null) return;
            if (!smr.sharedMesh.name.Contains("NorseBoneLegs") || smr.name.StartsWith("ArmorSet") || Made.Contains(smr.sharedMesh)) return;
            // A renderer that already carries its flap was set up before.
            if (smr.transform.Find(Child) != null) return;
            Mesh src = smr.sharedMesh;
            Split split;
            if (!Cache.TryGetValue(src, out split))
            {
                try
                {
                    split = Cut(src, smr.bones);
                }
                catch (Exception ex)
                {
                    Plugin.Log.LogWarning("Kilt cloth: " + src.name + ": the flap was not cut (" + ex.GetType().Name + ": " + ex.Message + ").");
                    split = null;
                }
                Cache[src] = split;
                if (split != null) Made.Add(split.Main);
            }
            if (split == null) return;
            try
            {
                GameObject child = new GameObject(Child) { layer = smr.gameObject.layer };
                child.transform.SetParent(smr.transform, false);
                SkinnedMeshRenderer c = child.AddComponent<SkinnedMeshRenderer>();
                c.sharedMesh = split.Part;
                c.sharedMaterials = smr.sharedMaterials;
                c.bones = smr.bones;
                c.rootBone = smr.rootBone;
                c.localBounds = smr.localBounds;
                c.updateWhenOffscreen = true;
                c.shadowCastingMode = smr.shadowCastingMode;
                c.receiveShadows = smr.receiveShadows;
                // A double-sided kilt already has its back faces; otherwise the flap's materials
                // draw both sides.
                if (!Plugin.DoubleSided) CapeCloth.TwoSided(c);
                smr.sharedMesh = split.Main;
                CapeClothSetup setup = CapeCloth.AddCloth(c, vis, "Kilt");
                setup.Label = "Kilt";
                setup.PinBone = "Hips";
                setup.PinnedDepth = Plugin.KiltPinnedDepth;
                setup.RampLength = Plugin.KiltRampLength;
                setup.Swing = Plugin.KiltSwing;
                Plugin.Log.LogInfo("Kilt cloth: " + src.name + ": " + split.Flap + " flap triangles simulated as cloth (" + setup.ColliderCount + " colliders, " + setup.ColliderSource + ").");
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Kilt cloth: " + src.name + ": " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Splits the flap off, or returns null when too few triangles qualify. Throws when a leg
        /// bone is missing.
        /// </summary>
        private static Split Cut(Mesh src, Transform[] bones)
        {
            Matrix4x4[] bind = src.bindposes;
            int hips = ArmFit.Find(bones, "Hips"), lu = ArmFit.Find(bones, "LeftUpLeg"), ru = ArmFit.Find(bones, "RightUpLeg"), ll = ArmFit.Find(bones, "LeftLeg"), rl = ArmFit.Find(bones, "RightLeg");
            if (hips < 0 || lu < 0 || ru < 0 || ll < 0 || rl < 0) throw new Exception("no hip, thigh or knee bone");
            if (Mathf.Max(Mathf.Max(hips, lu), Mathf.Max(Mathf.Max(ru, ll), rl)) >= bind.Length) throw new Exception("fewer bind poses than bones");
            Func<int, Vector3> pos = i => bind[i].inverse.MultiplyPoint3x4(Vector3.zero);
            Vector3 hip = (pos(lu) + pos(ru)) * 0.5f;
            // The thigh length is the unit of every distance below.
            float thigh = (pos(ll) - pos(lu)).magnitude;
            if (thigh < 1e-6f) throw new Exception("the thigh has no length");
            Vector3 up = (hip - (pos(ll) + pos(rl)) * 0.5f).normalized;
            Vector3 side = pos(lu) - pos(ru);
            side -= up * Vector3.Dot(side, up);
            float hipHalf = side.magnitude * 0.5f;
            side.Normalize();
            // side points to the wearer's left, so up x side is forward; the left foot's toe
            // settles the sign where the skeleton has one.
            Vector3 forward = Vector3.Cross(up, side);
            int foot = ArmFit.Find(bones, "LeftFoot"), toe = ArmFit.Find(bones, "LeftToeBase");
            if (foot >= 0 && toe >= 0 && foot < bind.Length && toe < bind.Length && Vector3.Dot(forward, pos(toe) - pos(foot)) < 0f) forward = -forward;
            // The flap runs from the belt, just above the Hips bone where CapeClothSetup pins it,
            // down to about the knees.
            float top = Dev.Get("kilt.flaptop", -0.05f), low = Dev.Get("kilt.flaplow", 1.1f);
            Vector3 belt = pos(hips);
            float front = Dev.Get("kilt.flapfront", 0.05f), wide = Dev.Get("kilt.flapwide", 1f);
            Vector3[] v = src.vertices;
            int n = v.Length;
            BoneWeight[] weights = src.boneWeights;
            if (weights.Length != n) throw new Exception("the mesh has no bone weights");
            bool[] inFlap = new bool[n];
            for (int i = 0; i < n; i++)
            {
                Vector3 d = v[i] - hip;
                float depth = Vector3.Dot(belt - v[i], up) / thigh;
                inFlap[i] = depth >= top && depth <= low && Vector3.Dot(d, forward) / thigh >= front
                            && Mathf.Abs(Vector3.Dot(d, side)) <= hipHalf * wide;
            }
            // The charms (the old model's plates and bones) stay rigid on the kilt.
            foreach (List<int> plate in UvParts.NorsePlates(src, 0.0006f * thigh / 0.43f))
                foreach (int i in plate)
                    if (i >= 0 && i < n) inFlap[i] = false;
            int maskCount;
            bool[][] charms = UvParts.TriMask(src, "nbones", out maskCount);
            int subs = src.subMeshCount;
            int[][] mainTris = new int[subs][];
            List<int>[] partTris = new List<int>[subs];
            int[] map = new int[n];
            for (int i = 0; i < n; i++) map[i] = -1;
            List<int> kept = new List<int>();
            int flap = 0;
            for (int sub = 0; sub < subs; sub++)
            {
                int[] tris = src.GetTriangles(sub);
                List<int> main = new List<int>(tris.Length);
                partTris[sub] = new List<int>();
                for (int k = 0; k + 2 < tris.Length; k += 3)
                {
                    bool charm = charms != null && sub < charms.Length && charms[sub] != null && k / 3 < charms[sub].Length && charms[sub][k / 3];
                    if (charm || !inFlap[tris[k]] || !inFlap[tris[k + 1]] || !inFlap[tris[k + 2]])
                    {
                        main.Add(tris[k]);
                        main.Add(tris[k + 1]);
                        main.Add(tris[k + 2]);
                        continue;
                    }
                    for (int corner = 0; corner < 3; corner++)
                    {
                        int vi = tris[k + corner];
                        if (map[vi] < 0)
                        {
                            map[vi] = kept.Count;
                            kept.Add(vi);
                        }
                        partTris[sub].Add(map[vi]);
                    }
                    flap++;
                }
                mainTris[sub] = main.ToArray();
            }
            if (flap < (int)Dev.Get("kilt.flapmin", 8f))
            {
                Plugin.Log.LogInfo("Kilt cloth: " + src.name + ": no front flap found (" + flap + " triangles); the kilt stays in one piece.");
                return null;
            }
            Mesh part = new Mesh { name = src.name + "_kilt" };
            part.vertices = Pick(v, kept);
            Vector3[] normals = src.normals;
            if (normals != null && normals.Length == n) part.normals = Pick(normals, kept);
            Vector4[] tangents = src.tangents;
            if (tangents != null && tangents.Length == n) part.tangents = Pick(tangents, kept);
            Vector2[] uv = src.uv;
            if (uv != null && uv.Length == n) part.uv = Pick(uv, kept);
            Vector2[] uv2 = src.uv2;
            if (uv2 != null && uv2.Length == n) part.uv2 = Pick(uv2, kept);
            Color[] colors = src.colors;
            if (colors != null && colors.Length == n) part.colors = Pick(colors, kept);
            part.boneWeights = Pick(weights, kept);
            part.bindposes = bind;
            part.subMeshCount = subs;
            for (int sub = 0; sub < subs; sub++) part.SetTriangles(partTris[sub].ToArray(), sub);
            part.RecalculateBounds();
            // Main keeps every vertex, so anything indexed by vertex stays valid on it.
            Mesh mainMesh = UnityEngine.Object.Instantiate(src);
            mainMesh.name = src.name + "_nokilt";
            for (int sub = 0; sub < subs; sub++) mainMesh.SetTriangles(mainTris[sub], sub);
            return new Split { Main = mainMesh, Part = part, Flap = flap };
        }

        private static T[] Pick<T>(T[] all, List<int> kept)
        {
            T[] result = new T[kept.Count];
            for (int i = 0; i < result.Length; i++) result[i] = all[kept[i]];
            return result;
        }
    }
}
