using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

namespace ArmorSet.Tests
{
    public class VellfariPanelTests
    {
        // The Vellfari belt and leather panel hand their thigh share to the hips and keep the rest;
        // the tunic beside them keeps its weights. The panel list is a placeholder, so the test
        // puts a decoded triangle list in UvParts' cache as the real data would decode.
        [Fact]
        public void PanelRidesTheHips()
        {
            Boot.Ensure();
            var panelUv = new[] { new Vector2(0.3f, 0.3f), new Vector2(0.31f, 0.3f), new Vector2(0.3f, 0.31f) };
            TriangleLists[EmptyList] = new HashSet<ulong> { TriangleHash(panelUv[0], panelUv[1], panelUv[2]) };
            var root = new GameObject("VellfariPanelTestRig");
            try
            {
                Transform[] bones = Skeleton(root);
                var mesh = new Mesh { name = "VellfariChestPanelTest" };
                mesh.vertices = new[]
                {
                    new Vector3(0f, 0.9f, 0.12f), new Vector3(0.03f, 0.9f, 0.12f), new Vector3(0f, 0.93f, 0.12f),
                    new Vector3(0.1f, 0.9f, 0.12f), new Vector3(0.13f, 0.9f, 0.12f), new Vector3(0.1f, 0.93f, 0.12f),
                };
                mesh.triangles = new[] { 0, 1, 2, 3, 4, 5 };
                mesh.uv = new[] { panelUv[0], panelUv[1], panelUv[2], new Vector2(0.7f, 0.7f), new Vector2(0.71f, 0.7f), new Vector2(0.7f, 0.71f) };
                var thighAndSpine = On(4, 0.6f, 1, 0.4f);
                mesh.boneWeights = new[] { thighAndSpine, thighAndSpine, thighAndSpine, thighAndSpine, thighAndSpine, thighAndSpine };
                var smr = Wear(root, bones, mesh);

                VellfariPanel.Apply(smr);
                BoneWeight[] bw = mesh.boneWeights;
                for (int i = 0; i < 3; i++) Assert.Equal(On(0, 0.6f, 1, 0.4f), bw[i]);
                for (int i = 3; i < 6; i++) Assert.Equal(thighAndSpine, bw[i]);
            }
            finally
            {
                TriangleLists.Remove(EmptyList);
                Object.Destroy(root);
            }
        }
    }
}
