using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

namespace ArmorSet.Tests
{
    public class CollarTuckTests
    {
        // A collar flaring 15 cm from the neck's axis has its open top rim drawn in; its hem, far
        // below the neck, stays where it was.
        [Fact]
        public void FlaringCollarRimIsTuckedIn()
        {
            Boot.Ensure();
            var root = new GameObject("CollarTuckTestRig");
            Transform[] bones = Skeleton(root);
            var v = new List<Vector3>();
            var t = new List<int>();
            var w = new List<BoneWeight>();
            // A tube round the neck axis: rows at 5 cm above the neck joint, 10 and 30 cm below.
            float[] heights = { 1.748f, 1.598f, 1.398f };
            const int seg = 16;
            foreach (float y in heights)
                for (int k = 0; k < seg; k++)
                {
                    float a = 2f * Mathf.PI * k / seg;
                    v.Add(new Vector3(0.15f * Mathf.Cos(a), y, 0.15f * Mathf.Sin(a)));
                    w.Add(On(1));
                }
            for (int r = 0; r < 2; r++)
                for (int k = 0; k < seg; k++)
                {
                    int a = r * seg + k, b = r * seg + (k + 1) % seg;
                    t.AddRange(new[] { a, b, b + seg, a, b + seg, a + seg });
                }
            var mesh = Build("CollarTuckTestChest", v, t, w);
            var smr = Wear(root, bones, mesh);

            CollarTuck.Apply(smr);
            Vector3[] after = mesh.vertices;
            Assert.Equal(v.Count, after.Length);
            float Radius(Vector3 p) => new Vector2(p.x, p.z).magnitude;
            // 10 cm reach plus half the 5 cm it stood beyond.
            for (int k = 0; k < seg; k++) Assert.Equal(0.125f, Radius(after[k]), 3);
            for (int k = seg; k < 3 * seg; k++) Assert.Equal(v[k], after[k]);
            Object.Destroy(root);
        }
    }
}
