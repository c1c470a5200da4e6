using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

namespace ArmorSet.Tests
{
    public class ShirtFlapsTests
    {
        // The hanging shirt gets two flap bones under Hips at two new bind-pose slots, with the
        // vertex count unchanged; the front of the shirt over the left thigh follows that thigh
        // when it swings forward, while the back and the right front stay.
        [Fact]
        public void FrontOfTheShirtFollowsTheThighs()
        {
            Boot.Ensure();
            var root = new GameObject("ShirtFlapsTestRig");
            Transform hips = Hips(root);
            Transform[] bones = Legs(hips);
            Transform upL = bones[1];

            // A shirt ring of 16 columns from the belt (y 1.0) to the hem (y 0.6), on Hips; the
            // wearer faces +Z. Hem column 14 is front left, 2 front right, 8 the back.
            Mesh mesh = Ring("VellfariChest_onPlayer_skirt");
            var v = new List<Vector3>(mesh.vertices);
            var smr = Wear(root, bones, mesh);

            ShirtFlaps.Apply(smr);

            Assert.Equal(v.Count, mesh.vertexCount);
            Assert.Equal(bones.Length + 2, mesh.bindposes.Length);
            Assert.Equal(mesh.bindposes.Length, smr.bones.Length);
            Transform flapL = smr.bones[5];
            Assert.Equal("ArmorSetShirtFlap_L", flapL.name);
            Assert.Same(hips, flapL.parent);
            Assert.NotNull(flapL.GetComponent<LapFlapBone>());
            int frontLeft = 4 * 16 + 14, frontRight = 4 * 16 + 2, back = 4 * 16 + 8;
            Assert.Equal(5, mesh.boneWeights[frontLeft].boneIndex0);
            Assert.Equal(0, mesh.boneWeights[back].boneIndex0);
            Assert.Equal(1f, mesh.boneWeights[back].weight0);

            upL.localRotation = Quaternion.AngleAxis(-60f, Vector3.right);
            Boot.Frames(1);
            var baked = new Mesh();
            smr.BakeMesh(baked);
            Assert.True((baked.vertices[frontLeft] - v[frontLeft]).magnitude > 0.05f);
            Assert.True((baked.vertices[frontRight] - v[frontRight]).magnitude < 1e-3f);
            Assert.True((baked.vertices[back] - v[back]).magnitude < 1e-4f);
            Object.Destroy(root);
        }
    }
}
