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
        // when the thigh swings forward.
        [Fact]
        public void AttachAddsHangBoneWithHangSim()
        {
            Boot.Ensure();
            var root = new GameObject("HangerTestRig");
            Transform hips = Hips(root);
            Transform neck = Bone("Neck", hips, new Vector3(0f, 0.6f, 0f));
            Transform[] bones = Legs(hips, neck);
            Transform upL = bones[2];

            // A 3 x 3 grid hanging from the belt in front of the left thigh, weighted to Hips.
            var v = new List<Vector3>();
            for (int y = 0; y < 3; y++)
                for (int x = 0; x < 3; x++)
                    v.Add(new Vector3(-0.15f + 0.05f * x, 0.95f - 0.1f * y, 0.14f));
            var tris = new List<int>();
            for (int y = 0; y < 2; y++)
                for (int x = 0; x < 2; x++)
                {
                    int a = y * 3 + x;
                    tris.AddRange(new[] { a, a + 1, a + 3, a + 1, a + 4, a + 3 });
                }
            var mesh = new Mesh { name = "HangerTestChest" };
            mesh.vertices = v.ToArray();
            mesh.triangles = tris.ToArray();
            var w = new BoneWeight[v.Count];
            for (int i = 0; i < w.Length; i++) w[i] = On(0);
            mesh.boneWeights = w;
            BindPoses(mesh, bones);

            var mask = new bool[1][] { new bool[tris.Count / 3] };
            for (int k = 0; k < mask[0].Length; k++) mask[0][k] = true;
            Hanger.Hang(mesh, "HangerTestChest", bones, new List<string> { "fwflapL" }, new List<bool[][]> { mask });
            var smr = root.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones;
            Hanger.Attach(smr, "HangerTestChest");

            Assert.Equal(mesh.bindposes.Length, smr.bones.Length);
            Transform hang = smr.bones[bones.Length];
            Assert.Equal("ArmorSetHang_fwflapL", hang.name);
            Assert.Same(hips, hang.parent);
            var sim = hang.GetComponent<HangSim>();
            Assert.NotNull(sim);
            Assert.NotNull(sim.Info);
            Assert.True(sim.Info.Left && sim.Info.Hinge && sim.Info.Flap);
            Assert.Same(upL, sim.UpLeg);
            foreach (BoneWeight b in mesh.boneWeights)
            {
                Assert.Equal(bones.Length, b.boneIndex0);
                Assert.Equal(1f, b.weight0);
            }

            Boot.Frames(2);
            float still = Quaternion.Angle(hang.rotation, hips.rotation);
            upL.localRotation = Quaternion.AngleAxis(-60f, Vector3.right);
            Boot.Frames(3);
            float open = Quaternion.Angle(hang.rotation, hips.rotation);
            Assert.True(open > still + 20f, "flap at rest " + still + " degrees, with the thigh forward " + open);
            Object.Destroy(root);
        }
    }
}
