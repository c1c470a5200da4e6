using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class ReskinTests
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

        // With "Armor bends with the body" on, a leg piece takes the weights of the body's skin
        // under it, and a separate plate goes rigid on the one bone that carries most of it.
        [Fact]
        public void PieceTakesTheSkinWeightsAndPlatesGoRigid()
        {
            Boot.Ensure();
            bool was = Plugin.SkinFollow;
            Plugin.SkinFollow = true;
            var root = new GameObject("ReskinTestRig");
            try
            {
                Transform[] bones = Skeleton(root);
                // The body: two skin points on the left knee, the upper one even between thigh and
                // shin, the lower one mostly shin.
                var skin = new Mesh { name = "ReskinTestBody" };
                skin.vertices = new[] { new Vector3(-0.1f, 0.52f, 0.05f), new Vector3(-0.1f, 0.40f, 0.05f), new Vector3(-0.08f, 0.46f, 0.05f) };
                skin.triangles = new[] { 0, 1, 2 };
                skin.boneWeights = new[] { On(4, 0.5f, 5, 0.5f), On(5, 0.7f, 4, 0.3f), On(5, 0.7f, 4, 0.3f) };
                var bodyGo = new GameObject("ReskinTestBodyModel");
                bodyGo.transform.SetParent(root.transform, false);
                var body = Wear(bodyGo, bones, skin);

                // The piece: a strip over the upper skin point, built on the thigh alone, and a
                // small plate over the lower one.
                var mesh = new Mesh { name = "ReskinTestLegs" };
                mesh.vertices = new[]
                {
                    new Vector3(-0.11f, 0.50f, 0.08f), new Vector3(-0.09f, 0.50f, 0.08f), new Vector3(-0.11f, 0.54f, 0.08f), new Vector3(-0.09f, 0.54f, 0.08f),
                    new Vector3(-0.11f, 0.56f, 0.08f), new Vector3(-0.09f, 0.56f, 0.08f),
                    new Vector3(-0.11f, 0.39f, 0.08f), new Vector3(-0.09f, 0.39f, 0.08f), new Vector3(-0.11f, 0.41f, 0.08f), new Vector3(-0.09f, 0.41f, 0.08f),
                };
                mesh.triangles = new[] { 0, 1, 3, 0, 3, 2, 2, 3, 5, 2, 5, 4, 6, 7, 9, 6, 9, 8 };
                var thigh = On(4);
                mesh.boneWeights = new[] { thigh, thigh, thigh, thigh, thigh, thigh, thigh, thigh, thigh, thigh };
                var smr = Wear(root, bones, mesh);

                Reskin.Apply(smr, body);
                BoneWeight[] bw = mesh.boneWeights;
                for (int i = 0; i < 6; i++) Assert.Equal(On(4, 0.5f, 5, 0.5f), bw[i]);
                for (int i = 6; i < 10; i++) Assert.Equal(On(5), bw[i]);
            }
            finally
            {
                Plugin.SkinFollow = was;
                Object.Destroy(root);
            }
        }
    }
}
