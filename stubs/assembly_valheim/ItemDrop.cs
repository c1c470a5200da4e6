// Stand-in for the game's ItemDrop: the component on every item prefab, holding the item's data
// (ItemData, one per carried item) and the data its copies share (SharedData: name, type, armor,
// weight, durability, resistances, set and equip effects).
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    [Serializable]
    public class ItemData
    {
        public enum ItemType
        {
            None = 0,
            Material = 1,
            Consumable = 2,
            OneHandedWeapon = 3,
            Bow = 4,
            Shield = 5,
            Helmet = 6,
            Chest = 7,
            Ammo = 9,
            Customization = 10,
            Legs = 11,
            Hands = 12,
            Trophy = 13,
            TwoHandedWeapon = 14,
            Torch = 15,
            Misc = 16,
            Shoulder = 17,
            Utility = 18,
            Tool = 19,
            Attach_Atgeir = 20,
            Fish = 21,
            TwoHandedWeaponLeft = 22,
            AmmoNonEquipable = 23
        }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public float m_weight = 1f;
            public float m_armor;
            public float m_armorPerLevel = 1f;
            public float m_maxDurability = 100f;
            public float m_durabilityPerLevel = 50f;
            public float m_movementModifier;
            public List<HitData.DamageModPair> m_damageModifiers = new List<HitData.DamageModPair>();
            /// <summary>Weapons: the damage of a hit.</summary>
            public HitData.DamageTypes m_damages;
            /// <summary>Weapons: the stamina one swing takes before modifiers.</summary>
            public float m_attackStamina = 10f;
            public string m_setName = "";
            public int m_setSize;
            public StatusEffect m_setStatusEffect;
            public StatusEffect m_equipStatusEffect;
            /// <summary>Chest and legs: the paint the piece puts on the player's body.</summary>
            public Material m_armorMaterial;
            public bool m_helmetHideHair;
            public bool m_helmetHideBeard;
        }

        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public Vector2i m_gridPos;
        /// <summary>The prefab the item came from; its name is the item's id.</summary>
        [NonSerialized]
        public GameObject m_dropPrefab;

        /// <summary>A carried copy: its own stack, quality and slot, the prefab's shared data.</summary>
        public ItemData Clone() => (ItemData)MemberwiseClone();

        public float GetArmor() => GetArmor(m_quality);

        public float GetArmor(int quality) => m_shared.m_armor + Mathf.Max(0, quality - 1) * m_shared.m_armorPerLevel;

        public bool IsWeapon()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.OneHandedWeapon || t == ItemType.Bow || t == ItemType.TwoHandedWeapon
                || t == ItemType.TwoHandedWeaponLeft || t == ItemType.Torch;
        }

        public bool IsEquipable()
        {
            ItemType t = m_shared.m_itemType;
            return t == ItemType.Tool || IsWeapon() || t == ItemType.Shield || t == ItemType.Helmet
                || t == ItemType.Chest || t == ItemType.Legs || t == ItemType.Shoulder || t == ItemType.Utility;
        }
    }

    public ItemData m_itemData = new ItemData();
}
