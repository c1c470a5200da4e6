using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class CollarFloorTests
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

        // A collar vertex sunk 2 cm from the neck's axis is pushed back out to the floor radius;
        // the rest of the chest does not move.
        [Fact]
        public void SunkCollarVertexIsPushedOutOfTheNeck()
        {
            Boot.Ensure();
            var root = new GameObject("CollarFloorTestRig");
            Transform[] bones = Skeleton(root);
            var mesh = new Mesh { name = "CollarFloorTestChest" };
            var v = new[] { new Vector3(0.02f, 1.70f, 0f), new Vector3(0.3f, 1.2f, 0f), new Vector3(-0.3f, 1.2f, 0f) };
            mesh.vertices = v;
            mesh.triangles = new[] { 0, 1, 2 };
            mesh.boneWeights = new[] { On(1), On(1), On(1) };
            var smr = Wear(root, bones, mesh);

            CollarFloor.Apply(smr);
            Vector3[] after = mesh.vertices;
            Assert.Equal(0.065f, after[0].x, 4);
            Assert.Equal(1.70f, after[0].y, 4);
            Assert.Equal(v[1], after[1]);
            Assert.Equal(v[2], after[2]);
            Object.Destroy(root);
        }
    }
}
