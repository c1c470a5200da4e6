using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;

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

            // A ring of 16 columns from the belt (y 1.0) to the hem (y 0.6), on Hips; column 4
            // lies on the wearer's right (+X), column 12 on the left.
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
            var mesh = new Mesh { name = "NorseBoneLegs_onPlayer_skirt" };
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
