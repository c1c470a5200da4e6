using System.Collections.Generic;
using System.Reflection;
using ArmorSet;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class VellfariPanelTests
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

        /// <summary>The key UvParts gives a texture coordinate.</summary>
        private static long Key(Vector2 p) =>
            (long)Mathf.Clamp(Mathf.RoundToInt(p.x * 65535f), 0, 65535) * 65536L + Mathf.Clamp(Mathf.RoundToInt(p.y * 65535f), 0, 65535);

        // The Vellfari belt and leather panel hand their thigh share to the hips and keep the rest;
        // the tunic beside them keeps its weights. The panel list is a placeholder, so the test
        // puts a decoded triangle list in UvParts' cache as the real data would decode.
        [Fact]
        public void PanelRidesTheHips()
        {
            Boot.Ensure();
            var cache = (Dictionary<string, HashSet<ulong>>)typeof(UvParts)
                .GetField("SetsT", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // SetT(VellfariPanelT) caches under the length and hash of the (empty) list.
            string key = "".Length + ":" + "".GetHashCode();
            var panelUv = new[] { new Vector2(0.3f, 0.3f), new Vector2(0.31f, 0.3f), new Vector2(0.3f, 0.31f) };
            // The hash UvParts makes of a triangle: its three corner keys sorted, FNV-1a style.
            var k = new List<ulong> { (ulong)Key(panelUv[0]), (ulong)Key(panelUv[1]), (ulong)Key(panelUv[2]) };
            k.Sort();
            ulong h = 1469598103934665603UL;
            foreach (ulong c in k) h = (h ^ c) * 1099511628211UL;
            cache[key] = new HashSet<ulong> { h };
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
                cache.Remove(key);
                Object.Destroy(root);
            }
        }
    }
}
