using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

namespace ArmorSet.Tests
{
    public class KneeFitTests
    {
        // A leg sheet built with a hard seam at the knee (thigh above, shin below) gets the two
        // blended over 16 cm, half and half at the joint; a stud lying on it takes the weight of the
        // surface under it.
        [Fact]
        public void KneeBlendsThighToShinAndStudsRideTheSurface()
        {
            Boot.Ensure();
            var root = new GameObject("KneeFitTestRig");
            Transform[] bones = Skeleton(root);
            var v = new List<Vector3>();
            var w = new List<BoneWeight>();
            var t = new List<int>();
            // A strip in front of the left leg, 2 cm rows from 30 to 80 cm high.
            for (int r = 0; r <= 25; r++)
            {
                float y = 0.30f + 0.02f * r;
                v.Add(new Vector3(-0.11f, y, 0.08f)); v.Add(new Vector3(-0.09f, y, 0.08f));
                BoneWeight seam = y >= 0.519f ? On(4) : On(5);
                w.Add(seam); w.Add(seam);
                if (r > 0) { int a = 2 * r - 2; t.AddRange(new[] { a, a + 1, a + 3, a, a + 3, a + 2 }); }
            }
            // A stud on it at 70 cm, built on Hips.
            int s = v.Count;
            v.Add(new Vector3(-0.10f, 0.70f, 0.085f)); v.Add(new Vector3(-0.095f, 0.70f, 0.085f)); v.Add(new Vector3(-0.10f, 0.705f, 0.085f));
            w.Add(On(0)); w.Add(On(0)); w.Add(On(0));
            t.AddRange(new[] { s, s + 1, s + 2 });
            var mesh = Build("KneeFitTestLegs", v, t, w);
            var smr = Wear(root, bones, mesh);

            KneeFit.Apply(smr);
            BoneWeight[] bw = mesh.boneWeights;
            float Share(BoneWeight x, int b) => (x.boneIndex0 == b ? x.weight0 : 0f) + (x.boneIndex1 == b ? x.weight1 : 0f) + (x.boneIndex2 == b ? x.weight2 : 0f) + (x.boneIndex3 == b ? x.weight3 : 0f);
            // Row 11 is at the knee joint (52 cm), row 15 8 cm above it, row 7 8 cm below.
            Assert.Equal(0.5f, Share(bw[22], 4), 2);
            Assert.Equal(0.5f, Share(bw[22], 5), 2);
            Assert.Equal(1f, Share(bw[30], 4), 2);
            Assert.Equal(1f, Share(bw[14], 5), 2);
            float above = Share(bw[24], 4), below = Share(bw[20], 4);
            Assert.True(above > 0.5f && above < 1f && below > 0f && below < 0.5f, "thigh share 2 cm above " + above + ", 2 cm below " + below);
            // The stud now rides the thigh, as the surface under it does.
            Assert.Equal(1f, Share(bw[s], 4), 3);
            Assert.Equal(bw[s], bw[s + 2]);
            Object.Destroy(root);
        }
    }
}
