/*
 * The pieces as the game holds them after the start: their stats and recipes (Plugin.CreatePiece,
 * ApplyStats), the set bonus a full set puts on and a missing piece takes off (CreateSetEffect), and
 * the upgrade idols each recipe gains from the vanilla piece of its tier (Upgraders).
 */
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

namespace ArmorSet.Tests
{
    public class ItemsAndSetsTests
    {
        /// <summary>
        /// Reads the SharedData held on the item prefab registered in ObjectDB, so the assertions
        /// check the stats and set fields the game gives the piece after startup, not the values on
        /// a newly made copy.
        /// </summary>
        internal static ItemDrop.ItemData.SharedData Shared(string id) =>
            ObjectDB.instance.GetItemPrefab(id).GetComponent<ItemDrop>().m_itemData.m_shared;

        /// <summary>
        /// First throws when no recipe crafts the item, and recipes with a null m_item are skipped.
        /// If several recipes make the same item, the earliest in the list is used.
        /// </summary>
        internal static Recipe RecipeOf(string id) =>
            ObjectDB.instance.m_recipes.First(r => r.m_item != null && r.m_item.name == id);

        /// <summary>
        /// Each reply must be exactly "equipped &lt;id&gt;", so an unknown id or a refused equip
        /// fails at this point instead of showing up later as a wrong armor or carry value.
        /// </summary>
        internal static void Dress(params string[] ids)
        {
            foreach (string id in ids) Assert.Equal("equipped " + id, Boot.Do("equip " + id));
        }

        /// <summary>Takes the pieces off and out of the inventory again, so the next test starts bare.</summary>
        internal static void Undress(params string[] ids)
        {
            Player p = Boot.Ensure();
            foreach (string id in ids)
            {
                // The unequip has to come first because the filter below skips equipped items.
                Boot.Do("unequip " + id);
                // Only unequipped items whose drop prefab has the given name are removed, so a
                // piece still worn after the unequip stays in the inventory.
                p.GetInventory().GetAllItems().RemoveAll(i => !i.m_equipped && i.m_dropPrefab != null && i.m_dropPrefab.name == id);
            }
        }

        [Fact]
        public void PiecesCarryTheirConfiguredStatsAndRecipes()
        {
            Boot.Ensure();
            // With BepInEx, Bind on a section and key that are already bound returns the existing
            // entry. The 0 default below therefore only applies if the plugin never bound that
            // key.
            var config = Chainloader.PluginInfos["PeltaLix.ArmorSet"].Instance.Config;

            var chest = Shared("ArmorMirewardenChest");
            Assert.Equal(ItemDrop.ItemData.ItemType.Chest, chest.m_itemType);
            // The expected armor comes from the live config rather than a literal, so the test
            // follows whatever the config file sets.
            Assert.Equal(config.Bind("Armor", "ArmorMirewardenChest armor", 0f).Value, chest.m_armor);
            Assert.Equal(config.Bind("Armor", "Armor per upgrade level", 0f).Value, chest.m_armorPerLevel);
            Assert.Equal(8f, chest.m_weight);
            Assert.Equal(1000f, chest.m_maxDurability);
            Assert.Equal(100f, chest.m_durabilityPerLevel);
            Assert.Equal(4, chest.m_maxQuality);
            Assert.Equal(-0.02f, chest.m_movementModifier);
            Assert.Contains(chest.m_damageModifiers, m => m.m_type == HitData.DamageType.Frost && m.m_modifier == HitData.DamageModifier.Weak);
            Assert.Equal("Mirewarden", chest.m_setName);
            Assert.Equal(3, chest.m_setSize);
            Assert.Equal("ArmorMirewardenChest_icon", chest.m_icons[0].name);

            // A cape: 1 armor per level whatever the setting, a resistance, no set.
            var cape = Shared("CapeNoreBlackForest");
            Assert.Equal(1f, cape.m_armorPerLevel);
            Assert.Equal(500f, cape.m_maxDurability);
            Assert.Contains(cape.m_damageModifiers, m => m.m_type == HitData.DamageType.Frost && m.m_modifier == HitData.DamageModifier.Resistant);
            Assert.Equal("", cape.m_setName);
            Assert.Equal(0, cape.m_setSize);

            Recipe recipe = RecipeOf("ArmorMirewardenChest");
            Assert.Equal("forge", recipe.m_craftingStation.name);
            Assert.Equal(2, recipe.m_minStationLevel);
            // Upgrader entries are the idols, which the last test covers, so they are left out
            // here. Each entry is written as "name amount+perLevel": "Iron 6+3" means 6 iron to
            // craft and 3 more per upgrade. The arrays are compared in order.
            var crafted = recipe.m_resources.Where(r => !r.m_upgraderResource)
                .Select(r => r.m_resItem.name + " " + r.m_amount + "+" + r.m_amountPerLevel).ToArray();
            Assert.Equal(new[] { "Iron 6+3", "Chain 2+1", "Guck 8+4", "TrollHide 4+2" }, crafted);

            // Worn upgraded to quality 3, the chest gives two steps of the configured armor more.
            Player p = Boot.Ensure();
            Dress("ArmorMirewardenChest");
            try
            {
                float armor = p.GetBodyArmor();
                // Going from the quality Dress gave up to quality 3 is two upgrade steps. With a
                // per-level setting of 4, body armor goes from A to A + 8.
                Assert.Equal("equipped ArmorMirewardenChest at quality 3", Boot.Do("equip ArmorMirewardenChest 3"));
                Assert.Equal(armor + 2f * config.Bind("Armor", "Armor per upgrade level", 0f).Value, p.GetBodyArmor());
            }
            finally { Undress("ArmorMirewardenChest"); }
        }

        [Fact]
        public void AFullSetGivesItsSetEffectUntilAPieceComesOff()
        {
            Player p = Boot.Ensure();
            foreach (string id in PluginTests.PieceIds)
            {
                var s = Shared(id);
                // Pieces with an empty set name, such as the cape, carry no set effect and are
                // skipped.
                if (s.m_setName != "") Assert.Equal("SE_" + s.m_setName + "_Set", s.m_setStatusEffect.name);
            }

            // The baseline is taken before dressing, so the check only measures what the set adds.
            float carry = p.GetMaxCarryWeight();
            Dress("HelmetVellfari", "ArmorVellfariChest", "ArmorVellfariLegs");
            try
            {
                Assert.Contains(p.GetSEMan().GetStatusEffects(), se => se.name.StartsWith("SE_Vellfari_Set"));
                Assert.Equal(carry + Plugin.VellfariCarryWeight.Value, p.GetMaxCarryWeight());
                Assert.Equal(FellwalkerEffects.SlightlyResistant(), p.GetDamageModifiers().GetModifier(HitData.DamageType.Pierce));
                float regen = 1f;
                // Starting from 1 makes the result read as one plus the bonus; a setting of 0.1
                // should give 1.1, checked to three decimals.
                p.GetSEMan().ModifyStaminaRegen(ref regen);
                Assert.Equal(1f + Plugin.VellfariStaminaRegen.Value, regen, 3);

                // Taking off any single piece breaks the three-piece set, so the effect, the extra
                // carry weight and the pierce resistance must all go away.
                Undress("HelmetVellfari");
                Assert.DoesNotContain(p.GetSEMan().GetStatusEffects(), se => se.name.StartsWith("SE_Vellfari_Set"));
                Assert.Equal(carry, p.GetMaxCarryWeight());
                Assert.NotEqual(FellwalkerEffects.SlightlyResistant(), p.GetDamageModifiers().GetModifier(HitData.DamageType.Pierce));
            }
            finally { Undress("HelmetVellfari", "ArmorVellfariChest", "ArmorVellfariLegs"); }
        }

        [Fact]
        public void RecipesGainTheIdolsOfTheirTier()
        {
            Boot.Ensure();
            foreach (string id in PluginTests.PieceIds)
                Assert.Contains(RecipeOf(id).m_resources, r => r.m_upgraderResource && r.m_resItem != null);
            // Vellfari's chest takes the idol of the padded cuirass, with its amounts.
            var idol = RecipeOf("ArmorPaddedCuirass").m_resources.Single(r => r.m_upgraderResource);
            var copy = RecipeOf("ArmorVellfariChest").m_resources.Single(r => r.m_upgraderResource);
            Assert.Same(idol.m_resItem, copy.m_resItem);
            Assert.Equal(idol.m_amountPerLevel, copy.m_amountPerLevel);
        }
    }
}
