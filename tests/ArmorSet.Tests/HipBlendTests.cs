using ArmorSet;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

namespace ArmorSet.Tests
{
    public class HipBlendTests
    {
        // A vertex split evenly between Hips and the left thigh, near the hip joint, is handed to
        // the left blend bone, which turns half as far as the thigh; the skinned vertex then sits
        // where that bone carries it.
        [Fact]
        public void CreaseVertexFollowsItsBlendBone()
        {
            Boot.Ensure();
            var root = new GameObject("HipBlendTestRig");
            Transform hips = Hips(root);
            Transform spine = Bone("Spine", hips, new Vector3(0f, 0.15f, 0f));
            Transform[] bones = Legs(hips, spine);
            Transform upL = bones[2];

            // The crease vertex sits a little in front of and above the left hip joint.
            Vector3 crease = upL.position + new Vector3(0f, 0.04f, 0.06f);
            var mesh = new Mesh { name = "HipBlendTestLegs" };
            mesh.vertices = new[] { crease, crease + new Vector3(0.01f, 0f, 0f), crease + new Vector3(0f, -0.01f, 0f) };
            mesh.triangles = new[] { 0, 1, 2 };
            var even = new BoneWeight { boneIndex0 = 0, weight0 = 0.5f, boneIndex1 = 2, weight1 = 0.5f };
            mesh.boneWeights = new[] { even, even, even };
            BindPoses(mesh, bones);

            HipBlend.Prepare(mesh, "HipBlendTestLegs", bones);
            var smr = root.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones;
            HipBlend.Attach(smr, "HipBlendTestLegs");
            HipBlend.Crease(smr);

            Assert.Equal(mesh.bindposes.Length, smr.bones.Length);
            Transform blendL = smr.bones[6];
            Assert.Equal("ArmorSetHipBlend_L", blendL.name);
            Assert.Equal(6, mesh.boneWeights[0].boneIndex0);
            Assert.Equal(1f, mesh.boneWeights[0].weight0, 3);

            // The thigh swings 60 degrees forward.
            upL.localRotation = Quaternion.AngleAxis(-60f, Vector3.right);
            Boot.Frames(1);
            Assert.Equal(30f, Quaternion.Angle(blendL.localRotation, Quaternion.identity), 1);

            var baked = new Mesh();
            smr.BakeMesh(baked);
            Vector3 carried = blendL.localToWorldMatrix.MultiplyPoint3x4(mesh.bindposes[6].MultiplyPoint3x4(crease));
            Assert.True((baked.vertices[0] - carried).magnitude < 1e-4f, "baked " + baked.vertices[0] + " vs carried " + carried);
            Assert.True((baked.vertices[0] - crease).magnitude > 0.01f);
            Object.Destroy(root);
        }
    }
}
