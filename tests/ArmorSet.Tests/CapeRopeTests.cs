using System.Linq;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class CapeRopeTests
    {
        private static GameObject Rope(Player p) =>
            p.GetComponentsInChildren<Transform>(true).Where(t => t.name == "ArmorSetCapeRope").Select(t => t.gameObject).FirstOrDefault();

        // The Fellwalker cloak over the Fellwalker coat is tied on with a cord whose ends sit on the
        // cloak; taking the coat off hides the cord and putting it back shows it, and the cord goes
        // with the cloak.
        [Fact]
        public void CordTiesTheCloakOnlyOverTheCoat()
        {
            Player p = Boot.Ensure();
            Assert.Equal("equipped ArmorFellwalkerChest", Boot.Do("equip ArmorFellwalkerChest"));
            Assert.Equal("equipped CapeFellwalker", Boot.Do("equip CapeFellwalker"));
            GameObject rope = Rope(p);
            Assert.NotNull(rope);
            Assert.True(rope.activeSelf);

            // Skinned on the cloak's bones: each end of the baked cord lies on a baked cloak vertex.
            var cord = rope.GetComponent<SkinnedMeshRenderer>();
            var cloak = rope.transform.parent.GetComponent<SkinnedMeshRenderer>();
            Assert.Equal(cord.sharedMesh.bindposes.Length, cord.bones.Length);
            var bakedCord = new Mesh();
            var bakedCloak = new Mesh();
            cord.BakeMesh(bakedCord);
            cloak.BakeMesh(bakedCloak);
            Vector3[] cv = bakedCord.vertices;
            foreach (int ring in new[] { 0, cv.Length - 6 })
            {
                Vector3 end = Vector3.zero;
                for (int j = 0; j < 6; j++) end += cv[ring + j] / 6f;
                float near = bakedCloak.vertices.Min(v => (v - end).magnitude);
                Assert.True(near < 0.01f, "cord end " + near + " m off the cloak");
            }

            Boot.Do("unequip ArmorFellwalkerChest");
            Assert.False(rope.activeSelf);
            Boot.Do("equip ArmorFellwalkerChest");
            Assert.True(rope.activeSelf);
            Boot.Do("unequip CapeFellwalker");
            Assert.Null(Rope(p));
            Boot.Do("unequip ArmorFellwalkerChest");
        }
    }
}
