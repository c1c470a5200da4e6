using ArmorSet;
using MagicaCloth2;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class LapFlapTests
    {
        private static Transform Make(string n, Transform parent, Vector3 local)
        {
            var t = new GameObject(n).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            return t;
        }

        // A coat front over both thighs, on the Hips: after Weights and Attach the left half rides
        // the left lap flap bone, which turns with the left thigh each frame and back again, while
        // the right half stays put.
        [Fact]
        public void LapFlapBonesFollowTheThighs()
        {
            Boot.Ensure();
            var root = new GameObject("LapFlapTestRig");
            Transform hips = Make("Hips", root.transform, new Vector3(0f, 1f, 0f));
            Transform spine = Make("Spine", hips, new Vector3(0f, 0.15f, 0f));
            Transform spine1 = Make("Spine1", spine, new Vector3(0f, 0.15f, 0f));
            Transform spine2 = Make("Spine2", spine1, new Vector3(0f, 0.15f, 0f));
            Transform neck = Make("Neck", spine2, new Vector3(0f, 0.15f, 0f));
            Transform upL = Make("LeftUpLeg", hips, new Vector3(-0.1f, -0.05f, 0f));
            Transform legL = Make("LeftLeg", upL, new Vector3(0f, -0.43f, 0f));
            Transform footL = Make("LeftFoot", legL, new Vector3(0f, -0.42f, 0f));
            Transform toesL = Make("LeftToeBase", footL, new Vector3(0f, -0.05f, 0.12f));
            Transform upR = Make("RightUpLeg", hips, new Vector3(0.1f, -0.05f, 0f));
            Transform legR = Make("RightLeg", upR, new Vector3(0f, -0.43f, 0f));
            Transform[] bones = { hips, spine, spine1, spine2, neck, upL, legL, footL, toesL, upR, legR };

            // Two strips of coat front, 15 cm in front of each thigh, from 10 to 30 cm below the
            // hips.
            var v = new Vector3[]
            {
                new Vector3(-0.12f, 0.9f, 0.15f), new Vector3(-0.08f, 0.9f, 0.15f), new Vector3(-0.1f, 0.7f, 0.15f),
                new Vector3(0.12f, 0.9f, 0.15f), new Vector3(0.08f, 0.9f, 0.15f), new Vector3(0.1f, 0.7f, 0.15f),
            };
            var mesh = new Mesh { name = "ThokufariChest_onPlayer_skirt" };
            mesh.vertices = v;
            mesh.triangles = new[] { 0, 2, 1, 3, 4, 5 };
            var onHips = new BoneWeight { boneIndex0 = 0, weight0 = 1f };
            mesh.boneWeights = new[] { onHips, onHips, onHips, onHips, onHips, onHips };
            var bind = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) bind[i] = bones[i].worldToLocalMatrix;
            mesh.bindposes = bind;

            var smr = root.AddComponent<SkinnedMeshRenderer>();
            smr.bones = bones;
            LapFlap.Weights(mesh, bones, mesh.name);
            LapFlap.Attach(smr, mesh);
            smr.sharedMesh = mesh;

            Assert.Equal(mesh.bindposes.Length, smr.bones.Length);
            Transform lapL = smr.bones[bones.Length], lapR = smr.bones[bones.Length + 1];
            Assert.Equal("ArmorSetLapFlap_L", lapL.name);
            Assert.Equal("ArmorSetLapFlap_R", lapR.name);
            Assert.Same(hips, lapL.parent);
            Assert.Equal(bones.Length, mesh.boneWeights[2].boneIndex0);
            Assert.Equal(bones.Length + 1, mesh.boneWeights[5].boneIndex0);

            // The left thigh swings 60 degrees forward: the left flap turns with it about the hip
            // joint, lifting its lower edge forward; the right one stays.
            upL.localRotation = Quaternion.AngleAxis(-60f, Vector3.right);
            Boot.Frames(1);
            Assert.Equal(60f, Quaternion.Angle(lapL.localRotation, Quaternion.identity), 1);
            Assert.Equal(0f, Quaternion.Angle(lapR.localRotation, Quaternion.identity), 1);
            var baked = new Mesh();
            smr.BakeMesh(baked);
            Vector3 moved = baked.vertices[2] - v[2];
            Assert.True(moved.z > 0.1f && moved.y > 0.1f, "left hem moved by " + moved);
            Assert.True((baked.vertices[5] - v[5]).magnitude < 1e-4f);

            // Back to rest on the next frame.
            upL.localRotation = Quaternion.identity;
            Boot.Frames(1);
            smr.BakeMesh(baked);
            Assert.True((baked.vertices[2] - v[2]).magnitude < 1e-4f);
            Object.Destroy(root);
        }

        // A shirt panel drawn from both sides on the same four vertices: the inside faces get
        // copies of them turned inwards, and the cloth attributes grow with them, each copy taking
        // its source's.
        [Fact]
        public void DarkLiningKeepsTheAttributesInStep()
        {
            Boot.Ensure();
            var root = new GameObject("LapFlapLiningRig");
            Transform hips = Make("Hips", root.transform, new Vector3(0f, 1f, 0f));
            Transform upL = Make("LeftUpLeg", hips, new Vector3(-0.1f, -0.05f, 0f));
            Transform upR = Make("RightUpLeg", hips, new Vector3(0.1f, -0.05f, 0f));
            Transform spine2 = Make("Spine2", hips, new Vector3(0f, 0.45f, 0f));
            Transform[] bones = { hips, upL, upR, spine2 };
            var mesh = new Mesh { name = "VellfariChest_onPlayer_skirt" };
            mesh.vertices = new[]
            {
                new Vector3(-0.1f, 0.6f, 0.15f), new Vector3(0.1f, 0.6f, 0.15f),
                new Vector3(-0.1f, 0.8f, 0.15f), new Vector3(0.1f, 0.8f, 0.15f),
            };
            mesh.normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
            // Outside faces look forward, away from the legs; the inside faces are the same
            // corners wound the other way.
            mesh.triangles = new[] { 0, 1, 2, 1, 3, 2, 0, 2, 1, 1, 2, 3 };
            var onHips = new BoneWeight { boneIndex0 = 0, weight0 = 1f };
            mesh.boneWeights = new[] { onHips, onHips, onHips, onHips };
            var bind = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) bind[i] = bones[i].worldToLocalMatrix;
            mesh.bindposes = bind;
            var attrs = new[] { VertexAttribute.Move, VertexAttribute.Move, VertexAttribute.Fixed, VertexAttribute.Fixed };

            LapFlap.DarkLining(mesh, bones, mesh.name, ref attrs);

            Assert.Equal(8, mesh.vertexCount);
            Assert.Equal(mesh.vertexCount, attrs.Length);
            int[] t = mesh.triangles;
            Vector3[] n = mesh.normals;
            for (int k = 6; k < 12; k++)
            {
                int copy = t[k];
                Assert.True(copy >= 4, "inside face still on an outside vertex");
                Assert.Equal(-1f, n[copy].z, 3);
                // The copy stands where its source stands and moves as it does in the cloth.
                int src = System.Array.IndexOf(mesh.vertices, mesh.vertices[copy]);
                Assert.Equal(attrs[src].IsMove(), attrs[copy].IsMove());
            }
            for (int k = 0; k < 6; k++) Assert.Equal(1f, n[t[k]].z, 3);
            Object.Destroy(root);
        }
    }
}
