using ArmorSet;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class WindFixTests
    {
        // A one-sided sheet gets a reversed copy of each triangle on the same vertices, so the
        // vertex count (and every per-vertex channel) stays; a sheet already drawn from both sides
        // is left as it is.
        [Fact]
        public void OneSidedSheetGetsBackFacesOnItsOwnVertices()
        {
            Boot.Ensure();
            var sheet = new Mesh { name = "WindFixTestLegs" };
            sheet.vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0.1f, 0f, 0f), new Vector3(0.1f, 0.1f, 0f), new Vector3(0f, 0.1f, 0f) };
            sheet.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            WindFix.Apply(sheet, sheet.name);
            Assert.Equal(4, sheet.vertexCount);
            int[] t = sheet.triangles;
            Assert.Equal(12, t.Length);
            Assert.Equal(new[] { 0, 1, 2, 0, 2, 3, 0, 2, 1, 0, 3, 2 }, t);

            // Its back copies on their own vertices, as ArmorBoneRemap makes them.
            var both = new Mesh { name = "WindFixTestLegsDoubled" };
            both.vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0.1f, 0f, 0f), new Vector3(0.1f, 0.1f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0.1f, 0f, 0f), new Vector3(0.1f, 0.1f, 0f) };
            both.triangles = new[] { 0, 1, 2, 3, 5, 4 };
            WindFix.Apply(both, both.name);
            Assert.Equal(6, both.triangles.Length);
        }
    }
}
