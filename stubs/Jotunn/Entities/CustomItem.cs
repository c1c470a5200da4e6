// Stand-in for Jotunn.Entities.CustomItem: a new item made by cloning a vanilla item prefab, with
// the ItemConfig applied to its shared data and the recipe the config describes.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomItem
    {
        /// <summary>The item's own prefab (a clone of the template), or null when the template was not found.</summary>
        public GameObject ItemPrefab { get; }

        public ItemDrop ItemDrop { get; }

        public CustomRecipe Recipe { get; set; }

        /// <summary>Clones the prefab named basePrefabName as a new item called name, and applies the config.</summary>
        public CustomItem(string name, string basePrefabName, ItemConfig itemConfig)
        {
            GameObject template = PrefabManager.Instance.GetPrefab(basePrefabName);
            if (template == null)
            {
                Main.Log.LogError("Item " + name + ": no prefab named " + basePrefabName + " to clone.");
                return;
            }
            ItemPrefab = PrefabManager.Instance.CreateClonedPrefab(name, template);
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            if (ItemDrop == null)
            {
                Main.Log.LogError("Item " + name + ": the prefab " + basePrefabName + " has no ItemDrop.");
                return;
            }
            // A dropped or crafted copy of the item names this prefab as its own.
            ItemDrop.m_itemData.m_dropPrefab = ItemPrefab;
            if (itemConfig != null)
            {
                itemConfig.Apply(ItemDrop.m_itemData.m_shared);
                Recipe = itemConfig.GetRecipe(ItemDrop);
            }
        }
    }
}
