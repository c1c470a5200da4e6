// Stand-in for Jotunn.Entities.CustomRecipe: a recipe whose crafting station and requirement items
// are given by prefab name and found in the game's databases when ObjectDB wakes.
using System.Collections.Generic;
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomRecipe
    {
        public Recipe Recipe { get; }

        private readonly string _craftingStation;
        private readonly RequirementConfig[] _requirements;

        internal CustomRecipe(Recipe recipe, string craftingStation, RequirementConfig[] requirements)
        {
            Recipe = recipe;
            _craftingStation = craftingStation;
            _requirements = requirements ?? new RequirementConfig[0];
        }

        /// <summary>Fills in the station and the requirements from ObjectDB and ZNetScene; a name not found is left out and logged.</summary>
        internal Recipe Resolve(ObjectDB objectDB)
        {
            var resources = new List<Piece.Requirement>();
            foreach (var r in _requirements)
            {
                GameObject prefab = objectDB.GetItemPrefab(r.Item);
                ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
                if (drop == null)
                {
                    Main.Log.LogWarning(Recipe.name + ": no item " + r.Item + " for a requirement; left out.");
                    continue;
                }
                resources.Add(new Piece.Requirement
                {
                    m_resItem = drop,
                    m_amount = r.Amount,
                    m_amountPerLevel = r.AmountPerLevel,
                    m_recover = r.Recover
                });
            }
            Recipe.m_resources = resources.ToArray();

            if (!string.IsNullOrEmpty(_craftingStation))
            {
                GameObject station = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(_craftingStation) : null;
                Recipe.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
                if (Recipe.m_craftingStation == null)
                    Main.Log.LogWarning(Recipe.name + ": no crafting station " + _craftingStation + ".");
            }
            return Recipe;
        }
    }
}
