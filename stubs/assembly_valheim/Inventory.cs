// Stand-in for the game's Inventory: a grid of carried items.
using System.Collections.Generic;
using UnityEngine;

public class Inventory
{
    private readonly int m_width;
    private readonly int m_height;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(string name, Sprite bkg, int w, int h)
    {
        // The name and bkg arguments are dropped in this stub, whereas the game's Inventory keeps
        // them as the inventory's name and background.
        m_width = w;
        m_height = h;
    }

    public int GetWidth() => m_width;
    public int GetHeight() => m_height;
    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;
    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    /// <summary>Adds amount of the prefab's item, filling stacks of the same item first; false when it does not fit.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        int left = amount;
        foreach (ItemDrop.ItemData it in m_inventory)
        {
            if (left <= 0) break;
            if (it.m_dropPrefab != prefab || it.m_stack >= shared.m_maxStackSize) continue;
            int add = Mathf.Min(left, shared.m_maxStackSize - it.m_stack);
            it.m_stack += add;
            left -= add;
        }
        while (left > 0)
        {
            if (!FindEmptySlot(out Vector2i slot)) return false;
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            item.m_stack = Mathf.Min(left, Mathf.Max(1, shared.m_maxStackSize));
            item.m_quality = 1;
            item.m_equipped = false;
            item.m_gridPos = slot;
            m_inventory.Add(item);
            left -= item.m_stack;
        }
        return true;
    }

    /// <summary>Adds a stack of the named item at that quality; returns it, or null when there is no such item or no room.</summary>
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || !FindEmptySlot(out Vector2i slot)) return null;
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = Mathf.Min(stack, Mathf.Max(1, item.m_shared.m_maxStackSize));
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_equipped = false;
        item.m_gridPos = slot;
        m_inventory.Add(item);
        return item;
    }

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    // Row by row, the first cell no item holds.
    private bool FindEmptySlot(out Vector2i slot)
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
            {
                Vector2i p = new Vector2i(x, y);
                if (!m_inventory.Exists(i => i.m_gridPos == p))
                {
                    slot = p;
                    return true;
                }
            }
        slot = default;
        return false;
    }
}
