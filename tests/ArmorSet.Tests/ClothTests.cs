/*
 * Cape, skirt and kilt physics through equipping: a mod cape's game cloth takes the vanilla
 * cape's parameters, the spring chains used without the game cloth hang and swing, and the Norse
 * kilt's flap becomes a cloth when the experimental setting is on.
 */
using System.Linq;
using System.Reflection;
using ArmorSet;
using MagicaCloth2;
using UnityEngine;
using Xunit;

namespace ArmorSet.Tests
{
    public class ClothTests
    {
        private static SkinnedMeshRenderer Worn(Player p, string meshName) =>
            p.GetComponent<VisEquipment>().GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .First(r => r.sharedMesh != null && r.sharedMesh.name.StartsWith(meshName));

        // The cloth on a mod cape is built with the vanilla CapeLinen's own tuning, copied, not
        // shared, and with this cape as its source. A coat worn over its set's legs has its skirt
        // cut into a renderer of its own, whose cloth hangs free below the hips and collides with
        // the thigh and hip capsules fitted to the leg armor.
        [Fact]
        public void ModCapeClothTakesTheVanillaCapeParameters()
        {
            Player p = Boot.Ensure();
            try
            {
                Assert.Equal("equipped CapeNoreBlackForest", Boot.Do("equip CapeNoreBlackForest"));
                SkinnedMeshRenderer cape = Worn(p, "NoreBlackForestCape");
                MagicaCloth cloth = cape.GetComponent<MagicaCloth>();
                Assert.NotNull(cloth);
                Assert.True(cloth.Process.Result.IsSuccess(), cloth.Process.Result.GetResultString());
                ClothSerializeData mine = cloth.SerializeData;
                ClothSerializeData van = ObjectDB.instance.GetItemPrefab("CapeLinen").GetComponentInChildren<MagicaCloth>(true).SerializeData;
                Assert.Equal(van.gravity, mine.gravity);
                Assert.Equal(van.radius.value, mine.radius.value);
                Assert.Equal(van.distanceConstraint.stiffness.value, mine.distanceConstraint.stiffness.value);
                Assert.Equal(van.tetherConstraint.distanceCompression, mine.tetherConstraint.distanceCompression);
                Assert.NotSame(van.distanceConstraint, mine.distanceConstraint);
                Assert.Equal(new Renderer[] { cape }, mine.sourceRenderers);

                Assert.Equal("equipped ArmorThokufariLegs", Boot.Do("equip ArmorThokufariLegs"));
                Assert.Equal("equipped ArmorThokufariChest", Boot.Do("equip ArmorThokufariChest"));
                Transform part = Worn(p, "ThokufariChest").transform.Find("ArmorSetSkirtClothPart");
                Assert.NotNull(part);
                SkinnedMeshRenderer skirt = part.GetComponent<SkinnedMeshRenderer>();
                MagicaCloth skirtCloth = part.GetComponent<MagicaCloth>();
                Assert.NotNull(skirtCloth);
                Assert.True(skirtCloth.Process.Result.IsSuccess(), skirtCloth.Process.Result.GetResultString());
                Assert.Equal(new Renderer[] { skirt }, skirtCloth.SerializeData.sourceRenderers);
                VertexAttribute[] attrs = skirtCloth.GetSerializeData2().selectionData.attributes;
                Assert.Contains(attrs, a => a.IsMove());
                Assert.Contains(attrs, a => a.IsFixed());
                var caps = skirtCloth.SerializeData.colliderCollisionConstraint.colliderList;
                foreach (string side in new[] { "Left", "Right" })
                {
                    Transform upLeg = skirt.bones.First(b => b.name == side + "UpLeg");
                    foreach (string band in new[] { "ArmorSetClothThigh0", "ArmorSetClothThigh1" })
                    {
                        Transform holder = upLeg.Find(band);
                        Assert.NotNull(holder);
                        Assert.NotNull(holder.GetComponent<CapBreathe>());
                        Assert.Contains(holder.GetComponent<MagicaCapsuleCollider>(), caps);
                    }
                }
                Assert.Equal(2, caps.Count(c => c.name.StartsWith("ArmorSetClothHip")));
                Assert.DoesNotContain(caps, c => c.transform.parent.name.EndsWith("UpLeg") && c.name == "ArmorSetClothLeg");
            }
            finally
            {
                ItemsAndSetsTests.Undress("ArmorThokufariChest", "ArmorThokufariLegs", "CapeNoreBlackForest");
            }
        }

        // Without the game cloth a cape hangs on spring chains: with the body laid on its side the
        // hem falls below where it rests on the body, and after a quick turn it swings out and
        // settles back.
        [Fact]
        public void SpringChainsHangAndSwingBack()
        {
            Player p = Boot.Ensure();
            bool magica = Plugin.CapeMagica;
            Quaternion facing = p.transform.rotation;
            try
            {
                Plugin.CapeMagica = false;
                Boot.Do("equip CapeMirewarden");
                SkinnedMeshRenderer cape = Worn(p, "MirewardenCape");
                Assert.Null(cape.GetComponent<MagicaCloth>());
                CapeSpringSim sim = cape.GetComponent<CapeSpringSim>();
                Assert.NotNull(sim);
                // The sim first waits on a hidden vanilla cape to drive it; the stand-in's cloth
                // does not simulate, so that driver is set aside to see the chains' own step.
                typeof(CapeSpringSim).GetMethod("VanFail", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(sim, new object[] { "the test" });
                Transform hem = sim.Bones[3 * CapeSpring.Segs + CapeSpring.Segs - 1];
                Boot.Frames(60);
                Vector3 rest = p.transform.InverseTransformPoint(hem.position);

                p.transform.rotation = facing * Quaternion.Euler(0f, 0f, 90f);
                Boot.Frames(90);
                // Standing still the chains are pulled firmly toward their shape, so the sag is small.
                Assert.True(p.transform.TransformPoint(rest).y - hem.position.y > 0.01f, "the hem hangs " + (p.transform.TransformPoint(rest).y - hem.position.y) + " m below its rest");

                p.transform.rotation = facing;
                Boot.Frames(90);
                Boot.Do("turn 90");
                Boot.Frames(2);
                Assert.True((p.transform.InverseTransformPoint(hem.position) - rest).magnitude > 0.1f, "the hem lags the turn");
                Boot.Frames(90);
                Assert.True((p.transform.InverseTransformPoint(hem.position) - rest).magnitude < 0.02f, "the hem settles back");

                // Without its hips bone the lowest row rides the chest, and the chains still move
                // when the body lies on its side; a sim that stopped would leave the hem in place.
                Transform[] rows = sim.RowT;
                sim.RowT = (Transform[])rows.Clone();
                sim.RowT[CapeSpring.Segs] = null;
                Vector3 settled = p.transform.InverseTransformPoint(hem.position);
                p.transform.rotation *= Quaternion.Euler(0f, 0f, 90f);
                Boot.Frames(90);
                sim.RowT = rows;
                Assert.True((p.transform.InverseTransformPoint(hem.position) - settled).magnitude > 0.001f, "the hem hangs without a row bone");
            }
            finally
            {
                Plugin.CapeMagica = magica;
                p.transform.rotation = facing;
                Boot.Do("unequip CapeMirewarden");
            }
        }

        // With "Kilt cloth physics (experimental)" on, the worn Norse kilt carries its flap on a
        // cloth child, pinned at the hips and free at the hem.
        [Fact]
        public void NorseKiltWornWithKiltClothGetsItsCloth()
        {
            Player p = Boot.Ensure();
            bool was = Plugin.KiltClothEnabled;
            try
            {
                Plugin.KiltClothEnabled = true;
                Assert.Equal("equipped ArmorNorseBoneLegs", Boot.Do("equip ArmorNorseBoneLegs"));
                Boot.Frames(5);
                Transform part = Worn(p, "NorseBoneLegs").transform.Find("ArmorSetKiltClothPart");
                Assert.NotNull(part);
                Cloth cloth = part.GetComponent<Cloth>();
                Assert.Same(cloth, part.GetComponent<CapeClothSetup>().Cloth);
                ClothSkinningCoefficient[] co = cloth.coefficients;
                Assert.Equal(cloth.vertices.Length, co.Length);
                Assert.Contains(co, c => c.maxDistance == 0f);
                Assert.Contains(co, c => c.maxDistance > 0.02f);
            }
            finally
            {
                Plugin.KiltClothEnabled = was;
                Boot.Do("unequip ArmorNorseBoneLegs");
            }
        }

        // With "Cape cloth physics (experimental)" on, a worn cape is a Unity cloth in place of
        // the game cloth, and its vertex limits follow "Cape swing (m)": all pinned at 0, the hem
        // free by the full swing at 0.5.
        [Fact]
        public void CapeClothLimitsFollowCapeSwing()
        {
            Player p = Boot.Ensure();
            bool was = Plugin.CapeClothEnabled;
            float swing = Plugin.CapeSwing;
            try
            {
                Plugin.CapeClothEnabled = true;
                foreach (float s in new[] { 0f, 0.5f })
                {
                    Plugin.CapeSwing = s;
                    // Each equip makes a new cape, whose CapeClothSetup reads the swing afresh.
                    Boot.Do("equip CapeMirewarden");
                    Boot.Frames(5);
                    SkinnedMeshRenderer cape = Worn(p, "MirewardenCape");
                    Assert.Null(cape.GetComponent<MagicaCloth>());
                    Cloth cloth = cape.GetComponent<Cloth>();
                    Assert.Same(cloth, cape.GetComponent<CapeClothSetup>().Cloth);
                    Assert.Equal(s, cloth.coefficients.Max(c => c.maxDistance), 4);
                    Boot.Do("unequip CapeMirewarden");
                }
            }
            finally
            {
                Plugin.CapeClothEnabled = was;
                Plugin.CapeSwing = swing;
                // Both capes leave the inventory too, which the other tests fill.
                ItemsAndSetsTests.Undress("CapeMirewarden");
            }
        }
    }
}
