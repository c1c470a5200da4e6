using System.Collections.Generic;
using System.Reflection;
using ArmorSet;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

namespace ArmorSet.Tests
{
    public class UvPatchTests
    {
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
            cache[key] = new HashSet<long> { UvParts.Key(scarUv) };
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
