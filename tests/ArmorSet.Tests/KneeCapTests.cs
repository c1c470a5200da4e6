using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class KneeCapTests
    {
        // The player's skeleton at rest, hips to neck 0.698 so that one body unit is one metre:
        // 0 Hips, 1 Spine, 2 Neck, 3 Head, 4-6 left thigh, shin, foot, 7-9 the right ones.
        private static Transform[] Skeleton(GameObject root)
        {
            Transform Make(string n, Transform parent, Vector3 world)
            {
                var t = new GameObject(n).transform;
                t.SetParent(parent, false);
                t.position = world;
                return t;
            }
            Transform hips = Make("Hips", root.transform, new Vector3(0f, 1f, 0f));
            Transform spine = Make("Spine", hips, new Vector3(0f, 1.15f, 0f));
            Transform neck = Make("Neck", spine, new Vector3(0f, 1.698f, 0f));
            Transform head = Make("Head", neck, new Vector3(0f, 1.8f, 0f));
            Transform upL = Make("LeftUpLeg", hips, new Vector3(-0.1f, 0.95f, 0f));
            Transform legL = Make("LeftLeg", upL, new Vector3(-0.1f, 0.52f, 0f));
            Transform footL = Make("LeftFoot", legL, new Vector3(-0.1f, 0.1f, 0f));
            Transform upR = Make("RightUpLeg", hips, new Vector3(0.1f, 0.95f, 0f));
            Transform legR = Make("RightLeg", upR, new Vector3(0.1f, 0.52f, 0f));
            Transform footR = Make("RightFoot", legR, new Vector3(0.1f, 0.1f, 0f));
            return new[] { hips, spine, neck, head, upL, legL, footL, upR, legR, footR };
        }

        private static SkinnedMeshRenderer Wear(GameObject root, Transform[] bones, Mesh mesh)
        {
            var bind = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) bind[i] = bones[i].worldToLocalMatrix;
            mesh.bindposes = bind;
            var smr = root.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones;
            return smr;
        }

        private static BoneWeight On(int bone, float w = 1f, int other = 0, float wo = 0f) =>
            new BoneWeight { boneIndex0 = bone, weight0 = w, boneIndex1 = other, weight1 = wo };

        // A knee plate whose weights were split between thigh and shin gets one shared weight, so it
        // turns as one piece; the leg under it keeps its own.
        [Fact]
        public void KneePlateMovesAsOne()
        {
            Boot.Ensure();
            var root = new GameObject("KneeCapTestRig");
            Transform[] bones = Skeleton(root);
            var v = new List<Vector3>();
            var w = new List<BoneWeight>();
            var t = new List<int>();
            // The trouser leg: a strip down the front of the left leg.
            for (int r = 0; r <= 10; r++)
            {
                float y = 0.30f + 0.05f * r;
                v.Add(new Vector3(-0.13f, y, 0.08f)); v.Add(new Vector3(-0.07f, y, 0.08f));
                w.Add(y >= 0.52f ? On(4) : On(5)); w.Add(y >= 0.52f ? On(4) : On(5));
                if (r > 0) { int a = 2 * r - 2; t.AddRange(new[] { a, a + 1, a + 3, a, a + 3, a + 2 }); }
            }
            // The knee cap in front of it: 8 cm square, top row on the thigh, bottom row on the
            // shin, middle row half and half.
            int p = v.Count;
            for (int r = 0; r < 3; r++)
                for (int c = 0; c < 3; c++)
                {
                    v.Add(new Vector3(-0.14f + 0.04f * c, 0.48f + 0.04f * r, 0.11f));
                    w.Add(r == 2 ? On(4) : r == 0 ? On(5) : On(4, 0.5f, 5, 0.5f));
                }
            for (int r = 0; r < 2; r++)
                for (int c = 0; c < 2; c++)
                {
                    int a = p + 3 * r + c;
                    t.AddRange(new[] { a, a + 1, a + 4, a, a + 4, a + 3 });
                }
            var mesh = new Mesh { name = "KneeCapTestLegs" };
            mesh.vertices = v.ToArray();
            mesh.triangles = t.ToArray();
            mesh.boneWeights = w.ToArray();
            var smr = Wear(root, bones, mesh);

            KneeCap.Apply(smr);
            BoneWeight[] bw = mesh.boneWeights;
            for (int i = p; i < p + 9; i++) Assert.Equal(bw[p], bw[i]);
            Assert.Equal(0.5f, bw[p].weight0, 3);
            Assert.Equal(0.5f, bw[p].weight1, 3);
            Assert.Equal(On(4), bw[20]);
            Assert.Equal(On(5), bw[0]);
            Object.Destroy(root);
        }
    }
}
