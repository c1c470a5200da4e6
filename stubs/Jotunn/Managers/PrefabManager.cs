// Stand-in for Jotunn.Managers.PrefabManager: finds prefabs by name (custom ones, then the game's
// ZNetScene and ObjectDB), clones prefabs into an inactive container so the clones stay prefabs,
// and raises OnVanillaPrefabsAvailable when ZNetScene is up, then puts the custom items into it.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private static PrefabManager _instance;

        public static PrefabManager Instance => _instance ??= new PrefabManager();

        /// <summary>Raised each time the game's ZNetScene has woken with the vanilla prefabs in it.</summary>
        public static event Action OnVanillaPrefabsAvailable;

        // Clones live under this inactive object, so none of their components wake up.
        private GameObject _container;

        /// <summary>
        /// The prefab of that name: a registered custom item first, then ZNetScene's prefabs, then
        /// ObjectDB's items; null when none has it.
        /// </summary>
        public GameObject GetPrefab(string name)
        {
            foreach (var item in ItemManager.Instance.Items)
                if (item.ItemPrefab != null && item.ItemPrefab.name == name) return item.ItemPrefab;
            if (ZNetScene.instance != null && ZNetScene.instance.m_prefabs != null)
                foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
                    if (prefab != null && prefab.name == name) return prefab;
            if (ObjectDB.instance != null && ObjectDB.instance.m_items != null)
                foreach (GameObject prefab in ObjectDB.instance.m_items)
                    if (prefab != null && prefab.name == name) return prefab;
            return null;
        }

        /// <summary>A deep copy of baseObject under the given name, kept inactive as a prefab.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (baseObject == null) throw new ArgumentNullException(nameof(baseObject));
            if (_container == null)
            {
                _container = new GameObject("_JotunnPrefabContainer");
                _container.SetActive(false);
            }
            GameObject clone = UnityEngine.Object.Instantiate(baseObject, _container.transform);
            clone.name = name;
            return clone;
        }

        internal void OnZNetSceneAwake(ZNetScene zNetScene)
        {
            Main.SafeInvoke(OnVanillaPrefabsAvailable, nameof(OnVanillaPrefabsAvailable));

            // The items registered meanwhile become network prefabs of the game.
            int added = 0;
            foreach (var item in ItemManager.Instance.Items)
            {
                if (item.ItemPrefab == null || zNetScene.m_prefabs.Exists(p => p != null && p.name == item.ItemPrefab.name)) continue;
                zNetScene.m_prefabs.Add(item.ItemPrefab);
                added++;
            }
            if (added > 0) Main.Log.LogInfo("Added " + added + " custom prefabs to ZNetScene.");
        }
    }
}
