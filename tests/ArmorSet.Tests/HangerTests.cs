using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

namespace ArmorSet.Tests
{
    public class HangerTests
    {
        // A flap panel in front of the left thigh gets its own hang bone under Hips with a HangSim
        // and the panel's Info; the renderer keeps one bone per bind pose, and the flap opens
        // when the thigh swings forward. The flap lists are placeholders, so the test puts the
        // panel's decoded triangle hashes in UvParts' cache as the real data would decode.
        [Fact]
        public void AttachAddsHangBoneWithHangSim()
        {
            Boot.Ensure();
            TriangleLists.TryGetValue(EmptyList, out HashSet<ulong> was);
            var root = new GameObject("HangerTestRig");
            try
            {
                Transform hips = Hips(root);
                Transform neck = Bone("Neck", hips, new Vector3(0f, 0.6f, 0f));
                Transform[] bones = Legs(hips, neck);
                Transform upL = bones[2];

                // A 3 x 3 grid hanging from the belt in front of the left thigh, weighted to Hips.
                var v = new List<Vector3>();
                var uv = new List<Vector2>();
                for (int y = 0; y < 3; y++)
                    for (int x = 0; x < 3; x++)
                    {
                        v.Add(new Vector3(-0.15f + 0.05f * x, 0.95f - 0.1f * y, 0.14f));
                        uv.Add(new Vector2(0.1f * x, 0.1f * y));
                    }
                var tris = new List<int>();
                for (int y = 0; y < 2; y++)
                    for (int x = 0; x < 2; x++)
                    {
                        int a = y * 3 + x;
                        tris.AddRange(new[] { a, a + 1, a + 3, a + 1, a + 4, a + 3 });
                    }
                var mesh = new Mesh { name = "FellwalkerChestHangerTest" };
                mesh.vertices = v.ToArray();
                mesh.uv = uv.ToArray();
                mesh.triangles = tris.ToArray();
                var w = new BoneWeight[v.Count];
                for (int i = 0; i < w.Length; i++) w[i] = On(0);
                mesh.boneWeights = w;
                BindPoses(mesh, bones);

                var hashes = new HashSet<ulong>();
                for (int t = 0; t < tris.Count; t += 3) hashes.Add(TriangleHash(uv[tris[t]], uv[tris[t + 1]], uv[tris[t + 2]]));
                TriangleLists[EmptyList] = hashes;
                Hanger.Prepare(mesh, mesh.name, bones);
                var smr = root.AddComponent<SkinnedMeshRenderer>();
                smr.sharedMesh = mesh;
                smr.bones = bones;
                Hanger.Attach(smr, mesh.name);

                Assert.Equal(mesh.bindposes.Length, smr.bones.Length);
                // Both flap lists are the same placeholder, so both find the panel and the later one
                // takes its vertices.
                Transform hang = smr.bones[mesh.boneWeights[0].boneIndex0];
                Assert.StartsWith("ArmorSetHang_fwflap", hang.name);
                Assert.Same(hips, hang.parent);
                var sim = hang.GetComponent<HangSim>();
                Assert.NotNull(sim);
                Assert.NotNull(sim.Info);
                Assert.True(sim.Info.Left && sim.Info.Hinge && sim.Info.Flap);
                Assert.Same(upL, sim.UpLeg);
                foreach (BoneWeight b in mesh.boneWeights)
                {
                    Assert.Same(hang, smr.bones[b.boneIndex0]);
                    Assert.Equal(1f, b.weight0);
                }

                Boot.Frames(2);
                float still = Quaternion.Angle(hang.rotation, hips.rotation);
                upL.localRotation = Quaternion.AngleAxis(-60f, Vector3.right);
                Boot.Frames(3);
                float open = Quaternion.Angle(hang.rotation, hips.rotation);
                Assert.True(open > still + 20f, "flap at rest " + still + " degrees, with the thigh forward " + open);
            }
            finally
            {
                if (was != null) TriangleLists[EmptyList] = was; else TriangleLists.Remove(EmptyList);
                Object.Destroy(root);
            }
        }
    }
}
