using System.Collections.Generic;
using ArmorSet;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.Rig;

namespace ArmorSet.Tests
{
    public class CollarFloorTests
    {
        // A collar vertex sunk 2 cm from the neck's axis is pushed back out to the floor radius;
        // the rest of the chest does not move.
        [Fact]
        public void SunkCollarVertexIsPushedOutOfTheNeck()
        {
            Boot.Ensure();
            var root = new GameObject("CollarFloorTestRig");
            Transform[] bones = Skeleton(root);
            var mesh = new Mesh { name = "CollarFloorTestChest" };
            var v = new[] { new Vector3(0.02f, 1.70f, 0f), new Vector3(0.3f, 1.2f, 0f), new Vector3(-0.3f, 1.2f, 0f) };
            mesh.vertices = v;
            mesh.triangles = new[] { 0, 1, 2 };
            mesh.boneWeights = new[] { On(1), On(1), On(1) };
            var smr = Wear(root, bones, mesh);

            CollarFloor.Apply(smr);
            Vector3[] after = mesh.vertices;
            Assert.Equal(0.065f, after[0].x, 4);
            Assert.Equal(1.70f, after[0].y, 4);
            Assert.Equal(v[1], after[1]);
            Assert.Equal(v[2], after[2]);
            Object.Destroy(root);
        }
    }
}
