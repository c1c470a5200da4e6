// Stand-in for Jotunn.Configs.ItemConfig and RequirementConfig: what a new item is called and how
// it is crafted.
using System.Linq;
using UnityEngine;
using Jotunn.Entities;

namespace Jotunn.Configs
{
    public class ItemConfig
    {
        public string Name { get; set; }
        public string Description { get; set; }

        /// <summary>Prefab name of the crafting station (see CraftingStations); empty: crafted by hand.</summary>
        public string CraftingStation { get; set; } = string.Empty;

        public int MinStationLevel { get; set; } = 1;

        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        /// <summary>Inventory icons; null keeps the template's.</summary>
        public Sprite[] Icons { get; set; }

        internal void Apply(ItemDrop.ItemData.SharedData shared)
        {
            if (Name != null) shared.m_name = Name;
            if (Description != null) shared.m_description = Description;
            if (Icons != null && Icons.Length > 0) shared.m_icons = Icons.ToArray();
        }

        /// <summary>The recipe for the item, or null when it has no requirements.</summary>
        internal CustomRecipe GetRecipe(ItemDrop item)
        {
            if (Requirements == null || Requirements.Length == 0) return null;
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + item.name;
            recipe.m_item = item;
            recipe.m_minStationLevel = MinStationLevel;
            return new CustomRecipe(recipe, CraftingStation, Requirements);
        }
    }

    public class RequirementConfig
    {
        /// <summary>Prefab name of the item needed.</summary>
        public string Item { get; set; }
        public int Amount { get; set; }
        /// <summary>Extra amount for each upgrade level.</summary>
        public int AmountPerLevel { get; set; }
        /// <summary>Given back when the item is destroyed.</summary>
        public bool Recover { get; set; }

        public RequirementConfig(string item, int amount, int amountPerLevel = 0, bool recover = false)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }
    }
}
