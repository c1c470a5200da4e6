using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;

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
            Transform Make(string n, Transform parent, Vector3 local)
            {
                var t = new GameObject(n).transform;
                t.SetParent(parent, false);
                t.localPosition = local;
                return t;
            }
            Transform hips = Make("Hips", root.transform, new Vector3(0f, 1f, 0f));
            Transform upL = Make("LeftUpLeg", hips, new Vector3(-0.1f, -0.05f, 0f));
            Transform legL = Make("LeftLeg", upL, new Vector3(0f, -0.43f, 0f));
            Transform upR = Make("RightUpLeg", hips, new Vector3(0.1f, -0.05f, 0f));
            Transform legR = Make("RightLeg", upR, new Vector3(0f, -0.43f, 0f));
            Transform[] bones = { hips, upL, legL, upR, legR };

            // A shirt ring of 16 columns from the belt (y 1.0) to the hem (y 0.6), on Hips; the
            // wearer faces +Z. Hem column 14 is front left, 2 front right, 8 the back.
            var v = new List<Vector3>();
            for (int y = 0; y < 5; y++)
                for (int c = 0; c < 16; c++)
                {
                    float a = c * Mathf.PI * 2f / 16f;
                    v.Add(new Vector3(0.2f * Mathf.Sin(a), 1f - 0.1f * y, 0.2f * Mathf.Cos(a)));
                }
            var tris = new List<int>();
            for (int y = 0; y < 4; y++)
                for (int c = 0; c < 16; c++)
                {
                    int a = y * 16 + c, b = y * 16 + (c + 1) % 16;
                    tris.AddRange(new[] { a, a + 16, b, b, a + 16, b + 16 });
                }
            var mesh = new Mesh { name = "VellfariChest_onPlayer_skirt" };
            mesh.vertices = v.ToArray();
            mesh.triangles = tris.ToArray();
            var w = new BoneWeight[v.Count];
            for (int i = 0; i < w.Length; i++) w[i] = new BoneWeight { boneIndex0 = 0, weight0 = 1f };
            mesh.boneWeights = w;
            var bind = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) bind[i] = bones[i].worldToLocalMatrix;
            mesh.bindposes = bind;
            var smr = root.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones;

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
