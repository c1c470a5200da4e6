using System.Collections.Generic;
using System.Reflection;
using ArmorSet;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class UvPatchTests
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

        // The scar's triangles on the Thokufari coat are drawn in the coat's colour: their corners
        // move to the coat's texel, and nothing else changes. The scar list is a placeholder, so
        // the test puts a decoded list in UvParts' cache as the real data would decode.
        [Fact]
        public void ScarIsDrawnInTheCoatsColour()
        {
            Boot.Ensure();
            var cache = (Dictionary<string, HashSet<long>>)typeof(UvParts)
                .GetField("Sets", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // Set(ThokScar) caches under the hash of the (empty) list.
            string key = string.Join("|", new[] { "" }).GetHashCode().ToString();
            var scarUv = new Vector2(0.5f, 0.5f);
            cache[key] = new HashSet<long> { Key(scarUv) };
            var root = new GameObject("UvPatchTestRig");
            try
            {
                Transform[] bones = Skeleton(root);
                var mesh = new Mesh { name = "ThokufariChestUvTest" };
                mesh.vertices = new[]
                {
                    new Vector3(0f, 1.2f, 0.1f), new Vector3(0.02f, 1.2f, 0.1f), new Vector3(0f, 1.22f, 0.1f),
                    new Vector3(0.1f, 1.2f, 0.1f), new Vector3(0.12f, 1.2f, 0.1f), new Vector3(0.1f, 1.22f, 0.1f),
                };
                mesh.triangles = new[] { 0, 1, 2, 3, 4, 5 };
                var other = new[] { new Vector2(0.1f, 0.1f), new Vector2(0.2f, 0.1f), new Vector2(0.1f, 0.2f) };
                mesh.uv = new[] { scarUv, scarUv, scarUv, other[0], other[1], other[2] };
                mesh.boneWeights = new[] { On(1), On(1), On(1), On(1), On(1), On(1) };
                var smr = Wear(root, bones, mesh);

                UvPatch.Apply(smr);
                Vector2[] uv = mesh.uv;
                for (int i = 0; i < 3; i++) Assert.Equal(UvParts.ThokCoatTexel, uv[i]);
                for (int i = 0; i < 3; i++) Assert.Equal(other[i], uv[3 + i]);
                Assert.Equal(6, mesh.vertexCount);
            }
            finally
            {
                cache.Remove(key);
                Object.Destroy(root);
            }
        }
    }
}
