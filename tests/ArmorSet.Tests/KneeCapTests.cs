using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

namespace ArmorSet.Tests
{
    public class KneeCapTests
    {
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
            var mesh = Build("KneeCapTestLegs", v, t, w);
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
