using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

namespace ArmorSet.Tests
{
    public class ReskinTests
    {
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
