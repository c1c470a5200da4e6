using ArmorSet;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class CrouchShapeDriverTests
    {
        // The crouch shape's weight follows the knee bend each frame: none standing, half at a
        // 60 degree bend, full in a deep crouch.
        [Fact]
        public void ShapeWeightFollowsTheKneeBend()
        {
            Boot.Ensure();
            var root = new GameObject("CrouchDriverTestRig");
            Transform Make(string n, Transform parent, Vector3 world)
            {
                var t = new GameObject(n).transform;
                t.SetParent(parent, false);
                t.position = world;
                return t;
            }
            Transform hips = Make("Hips", root.transform, new Vector3(0f, 1f, 0f));
            Transform upL = Make("LeftUpLeg", hips, new Vector3(-0.1f, 0.95f, 0f));
            Transform kneeL = Make("LeftLeg", upL, new Vector3(-0.1f, 0.52f, 0f));
            Transform footL = Make("LeftFoot", kneeL, new Vector3(-0.1f, 0.1f, 0f));
            Transform upR = Make("RightUpLeg", hips, new Vector3(0.1f, 0.95f, 0f));
            Transform kneeR = Make("RightLeg", upR, new Vector3(0.1f, 0.52f, 0f));
            Transform footR = Make("RightFoot", kneeR, new Vector3(0.1f, 0.1f, 0f));
            Transform[] bones = { hips, upL, kneeL, footL, upR, kneeR, footR };

            var mesh = new Mesh { name = "CrouchDriverTestLegs" };
            mesh.vertices = new[] { new Vector3(-0.1f, 0.5f, 0.08f), new Vector3(-0.08f, 0.5f, 0.08f), new Vector3(-0.1f, 0.55f, 0.08f) };
            mesh.triangles = new[] { 0, 1, 2 };
            var w = new BoneWeight { boneIndex0 = 2, weight0 = 1f };
            mesh.boneWeights = new[] { w, w, w };
            var bind = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) bind[i] = bones[i].worldToLocalMatrix;
            mesh.bindposes = bind;
            mesh.AddBlendShapeFrame(CrouchShape.ShapeName, 100f, new[] { Vector3.forward * 0.02f, Vector3.zero, Vector3.zero }, null, null);
            var smr = root.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = bones;

            // Added as CrouchShape adds it: no shape named, so it drives the main crouch shape.
            var drv = root.AddComponent<CrouchShapeDriver>();
            drv.Smr = smr;
            drv.Reset();
            Boot.Frames(1);
            Assert.Equal(0f, smr.GetBlendShapeWeight(0), 1);

            kneeL.localRotation = Quaternion.AngleAxis(60f, Vector3.right);
            kneeR.localRotation = Quaternion.AngleAxis(60f, Vector3.right);
            Boot.Frames(1);
            Assert.Equal(50f, smr.GetBlendShapeWeight(0), 0);

            kneeL.localRotation = Quaternion.AngleAxis(100f, Vector3.right);
            kneeR.localRotation = Quaternion.AngleAxis(100f, Vector3.right);
            Boot.Frames(1);
            Assert.Equal(100f, smr.GetBlendShapeWeight(0), 1);
            Object.Destroy(root);
        }
    }
}
