using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

namespace ArmorSet.Tests
{
    public class KiltRideTests
    {
        // The free part of a kilt hung on Hips hands its hem to the thigh on its side: when the
        // left thigh swings forward the left hem follows it, while the right hem and the fixed
        // belt row stay.
        [Fact]
        public void FreeKiltVerticesRideTheirThigh()
        {
            Boot.Ensure();
            var root = new GameObject("KiltRideTestRig");
            Transform hips = Hips(root);
            Transform[] bones = Legs(hips);
            Transform upL = bones[1];

            // A ring of 16 columns from the belt (y 1.0) to the hem (y 0.6), on Hips; column 4
            // lies on the wearer's right (+X), column 12 on the left.
            Mesh mesh = Ring("NorseBoneLegs_onPlayer_skirt");
            var v = new List<Vector3>(mesh.vertices);
            var smr = Wear(root, bones, mesh);
            // The belt row is fixed, the rest moves.
            var free = new bool[v.Count];
            for (int i = 16; i < free.Length; i++) free[i] = true;

            KiltRide.Apply(smr, free);

            Assert.Equal(v.Count, mesh.vertexCount);
            int hemLeft = 4 * 16 + 12, hemRight = 4 * 16 + 4;
            BoneWeight left = mesh.boneWeights[hemLeft];
            Assert.Equal(1, left.boneIndex0);
            Assert.True(left.weight0 > 0.5f, "left hem on the left thigh: " + left.weight0);
            Assert.Equal(3, mesh.boneWeights[hemRight].boneIndex0);
            Assert.Equal(0, mesh.boneWeights[12].boneIndex0);
            Assert.Equal(1f, mesh.boneWeights[12].weight0);

            upL.localRotation = Quaternion.AngleAxis(-60f, Vector3.right);
            var baked = new Mesh();
            smr.BakeMesh(baked);
            Assert.True((baked.vertices[hemLeft] - v[hemLeft]).magnitude > 0.1f);
            Assert.True((baked.vertices[hemRight] - v[hemRight]).magnitude < 1e-4f);
            Assert.True((baked.vertices[12] - v[12]).magnitude < 1e-4f);
            Object.Destroy(root);
        }
    }
}
