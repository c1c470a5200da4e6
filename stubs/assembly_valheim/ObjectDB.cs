// Stand-in for the game's item databases: ObjectDB (items, recipes, status effects), ZNetScene
// (every spawnable prefab, and the live objects by id), Recipe, Piece.Requirement and
// CraftingStation. Both databases fill themselves in Awake from the placeholder content.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];

    /// <summary>The station level needed to make the item at that quality: one more per upgrade.</summary>
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + quality - 1;
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        /// <summary>Needed only to upgrade the item, never to craft it (the idols).</summary>
        public bool m_upgraderResource;

        /// <summary>How many the craft (quality 1) or the upgrade to that quality takes.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class CraftingStation : MonoBehaviour
{
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;

    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    private readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_items.AddRange(VanillaContent.Items);
        m_recipes.AddRange(VanillaContent.Recipes);
        m_StatusEffects.AddRange(VanillaContent.StatusEffects);
        UpdateRegisters();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>Rebuilds the hash lookup after items were added.</summary>
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject item in m_items)
            if (item != null) m_itemByHash[item.name.GetStableHashCode()] = item;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());

    public GameObject GetItemPrefab(int hash)
    {
        // Items added straight into m_items are picked up without an explicit UpdateRegisters.
        if (m_itemByHash.Count != m_items.Count) UpdateRegisters();
        return m_itemByHash.TryGetValue(hash, out GameObject item) ? item : null;
    }

    /// <summary>The recipe that makes an item of that name.</summary>
    public Recipe GetRecipe(ItemDrop.ItemData item)
    {
        foreach (Recipe r in m_recipes)
            if (r != null && r.m_item != null && r.m_item.m_itemData.m_shared.m_name == item.m_shared.m_name) return r;
        return null;
    }

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_StatusEffects)
            if (se != null && se.NameHash() == nameHash) return se;
        return null;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    /// <summary>Live objects by id; characters register themselves here when they wake.</summary>
    private static readonly Dictionary<ZDOID, GameObject> m_instances = new Dictionary<ZDOID, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        m_prefabs.AddRange(VanillaContent.Prefabs);
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject prefab) && prefab != null) return prefab;
        // Prefabs appended to m_prefabs after Awake are found by name as well.
        foreach (GameObject p in m_prefabs)
        {
            if (p == null || p.name.GetStableHashCode() != hash) continue;
            m_namedPrefabs[hash] = p;
            return p;
        }
        return null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        return m_instances.TryGetValue(id, out GameObject go) && go != null ? go : null;
    }

    internal static void AddInstance(ZDOID id, GameObject go) => m_instances[id] = go;

    internal static void RemoveInstance(ZDOID id) => m_instances.Remove(id);
}
