using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class VestBodyTests
    {
        // Under the Vellfari chest the body is cut, and a copy of its chest and shoulders, drawn a
        // little inside the skin, fills the chest's openings; it is off while the body is not cut
        // and goes with the chest.
        [Fact]
        public void BodyCopyFillsTheVestOpeningsInsideTheSkin()
        {
            Player p = Boot.Ensure();
            Assert.Equal("equipped ArmorVellfariChest", Boot.Do("equip ArmorVellfariChest"));
            Boot.Frames(2);
            var vis = p.GetComponent<VisEquipment>();
            var body = Traverse.Create(vis).Field("m_bodyModel").GetValue<SkinnedMeshRenderer>();
            Transform fill = p.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "ArmorSetVestBody");
            Assert.NotNull(fill);
            Assert.True(fill.gameObject.activeSelf);
            var smr = fill.GetComponent<SkinnedMeshRenderer>();
            Mesh orig = BodyCut.Original(body.sharedMesh);
            Assert.NotSame(orig, body.sharedMesh);
            Assert.True(smr.sharedMesh.triangles.Length > 0);

            // Every drawn corner lies just inside the skin, under the body's own vertex.
            Vector3[] skin = orig.vertices, n = orig.normals, drawn = smr.sharedMesh.vertices;
            foreach (int i in smr.sharedMesh.triangles.Distinct())
            {
                float depth = Vector3.Dot(skin[i] - drawn[i], n[i].normalized);
                Assert.True(depth > 0.001f && depth < 0.03f, "vertex " + i + " at depth " + depth);
            }

            VestBody.Sync(vis, body, false, NeckFit.ProfileFor("ArmorVellfariChest".GetStableHashCode()));
            Assert.False(fill.gameObject.activeSelf);
            Boot.Frames(1);
            Assert.True(fill.gameObject.activeSelf);

            Boot.Do("unequip ArmorVellfariChest");
            Assert.DoesNotContain(p.GetComponentsInChildren<Transform>(true), t => t.name == "ArmorSetVestBody");
        }
    }
}
