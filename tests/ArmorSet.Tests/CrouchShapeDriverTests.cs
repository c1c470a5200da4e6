using ArmorSet;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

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
            Transform[] bones = Skeleton(root);
            Transform kneeL = bones[5], kneeR = bones[8];

            var mesh = new Mesh { name = "CrouchDriverTestLegs" };
            mesh.vertices = new[] { new Vector3(-0.1f, 0.5f, 0.08f), new Vector3(-0.08f, 0.5f, 0.08f), new Vector3(-0.1f, 0.55f, 0.08f) };
            mesh.triangles = new[] { 0, 1, 2 };
            var w = new BoneWeight { boneIndex0 = 5, weight0 = 1f };
            mesh.boneWeights = new[] { w, w, w };
            mesh.AddBlendShapeFrame(CrouchShape.ShapeName, 100f, new[] { Vector3.forward * 0.02f, Vector3.zero, Vector3.zero }, null, null);
            var smr = Wear(root, bones, mesh);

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
