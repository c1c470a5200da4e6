// Stand-in for Jotunn.Managers.ItemManager: keeps the custom items and status effects mods add,
// and when the game's ObjectDB wakes puts them, with the items' recipes, into it and raises
// OnItemsRegistered.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class ItemManager
    {
        private static ItemManager _instance;

        public static ItemManager Instance => _instance ??= new ItemManager();

        /// <summary>Raised each time the custom items, recipes and status effects have been put into ObjectDB.</summary>
        public static event Action OnItemsRegistered;

        internal readonly List<CustomItem> Items = new List<CustomItem>();
        internal readonly List<CustomStatusEffect> StatusEffects = new List<CustomStatusEffect>();

        /// <summary>
        /// Registers an item (and its recipe) for the game's databases. An item without a prefab, or
        /// whose name a living item already has, is refused.
        /// </summary>
        public bool AddItem(CustomItem customItem)
        {
            if (customItem == null || customItem.ItemPrefab == null || customItem.ItemDrop == null)
            {
                Main.Log.LogWarning("An item without a prefab or ItemDrop was not added.");
                return false;
            }
            // Items whose prefab has been destroyed (an earlier game start) make way.
            Items.RemoveAll(i => i.ItemPrefab == null);
            if (Items.Exists(i => i.ItemPrefab.name == customItem.ItemPrefab.name))
            {
                Main.Log.LogWarning("An item named " + customItem.ItemPrefab.name + " was added already.");
                return false;
            }
            Items.Add(customItem);
            return true;
        }

        /// <summary>Registers a status effect for ObjectDB; one of a name already added is refused.</summary>
        public bool AddStatusEffect(CustomStatusEffect customStatusEffect)
        {
            if (customStatusEffect == null || customStatusEffect.StatusEffect == null) return false;
            StatusEffects.RemoveAll(s => s.StatusEffect == null);
            if (StatusEffects.Exists(s => s.StatusEffect.name == customStatusEffect.StatusEffect.name))
            {
                Main.Log.LogWarning("A status effect named " + customStatusEffect.StatusEffect.name + " was added already.");
                return false;
            }
            StatusEffects.Add(customStatusEffect);
            return true;
        }

        internal void OnObjectDBAwake(ObjectDB objectDB)
        {
            int items = 0, recipes = 0, effects = 0;
            foreach (var item in Items)
            {
                if (item.ItemPrefab == null) continue;
                if (!objectDB.m_items.Exists(p => p != null && p.name == item.ItemPrefab.name))
                {
                    objectDB.m_items.Add(item.ItemPrefab);
                    items++;
                }
            }
            objectDB.UpdateRegisters();
            // Recipes after all items, so requirements may name custom items too.
            foreach (var item in Items)
            {
                if (item.ItemPrefab == null || item.Recipe == null) continue;
                Recipe recipe = item.Recipe.Resolve(objectDB);
                if (recipe == null || objectDB.m_recipes.Contains(recipe)) continue;
                objectDB.m_recipes.Add(recipe);
                recipes++;
            }
            foreach (var effect in StatusEffects)
            {
                if (effect.StatusEffect == null || objectDB.m_StatusEffects.Exists(s => s != null && s.name == effect.StatusEffect.name)) continue;
                objectDB.m_StatusEffects.Add(effect.StatusEffect);
                effects++;
            }
            Main.Log.LogInfo("Added " + items + " items, " + recipes + " recipes and " + effects + " status effects to ObjectDB.");

            Main.SafeInvoke(OnItemsRegistered, nameof(OnItemsRegistered));
        }
    }
}
