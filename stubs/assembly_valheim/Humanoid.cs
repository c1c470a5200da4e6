// Stand-in for the game's Humanoid: a character with an inventory and equipment slots. Equipping
// names the worn items to VisEquipment, starts each item's equip effect and, while every piece of a
// set is worn, the set's effect; worn armor adds its value and resistances when the wearer is hit.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    /// <summary>Damage of a bare-handed blow.</summary>
    public HitData.DamageTypes m_unarmedDamage = new HitData.DamageTypes { m_blunt = 5f };

    protected Inventory m_inventory;
    protected VisEquipment m_visEquipment;
    protected ItemDrop.ItemData m_rightItem;
    protected ItemDrop.ItemData m_leftItem;
    protected ItemDrop.ItemData m_chestItem;
    protected ItemDrop.ItemData m_legItem;
    protected ItemDrop.ItemData m_shoulderItem;
    protected ItemDrop.ItemData m_helmetItem;
    protected ItemDrop.ItemData m_utilityItem;
    protected ItemDrop.ItemData m_hiddenRightItem;
    protected ItemDrop.ItemData m_hiddenLeftItem;
    /// <summary>The equip and set effects the worn items have put on.</summary>
    protected HashSet<StatusEffect> m_equipmentStatusEffects = new HashSet<StatusEffect>();

    protected override void Awake()
    {
        base.Awake();
        m_visEquipment = GetComponent<VisEquipment>();
        m_inventory = new Inventory("Inventory", null, 8, 4);
    }

    public Inventory GetInventory() => m_inventory;

    public ItemDrop.ItemData GetCurrentWeapon()
    {
        if (m_rightItem != null && m_rightItem.IsWeapon()) return m_rightItem;
        if (m_leftItem != null && m_leftItem.IsWeapon()) return m_leftItem;
        return null;
    }

    /// <summary>
    /// triggerEquipEffects is ignored in this stub, so equipping plays no equip effects, unlike the
    /// game, where the argument decides whether the item's equip effects play.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable() || !m_inventory.ContainsItem(item)) return false;
        if (IsItemEquipped(item)) return true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet:
                UnequipItem(m_helmetItem, false);
                m_helmetItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Chest:
                UnequipItem(m_chestItem, false);
                m_chestItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Legs:
                UnequipItem(m_legItem, false);
                m_legItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shoulder:
                UnequipItem(m_shoulderItem, false);
                m_shoulderItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Utility:
                UnequipItem(m_utilityItem, false);
                m_utilityItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Shield:
                UnequipItem(m_leftItem, false);
                if (IsTwoHanded(m_rightItem)) UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.Bow:
            case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_leftItem = item;
                break;
            case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                UnequipItem(m_leftItem, false);
                UnequipItem(m_rightItem, false);
                m_rightItem = item;
                break;
            default:
                UnequipItem(m_rightItem, false);
                if (IsTwoHanded(m_leftItem)) UnequipItem(m_leftItem, false);
                m_rightItem = item;
                break;
        }
        item.m_equipped = true;
        SetupEquipment();
        return true;
    }

    private static bool IsTwoHanded(ItemDrop.ItemData item)
    {
        if (item == null) return false;
        ItemDrop.ItemData.ItemType t = item.m_shared.m_itemType;
        return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft || t == ItemDrop.ItemData.ItemType.Bow;
    }

    /// <summary>
    /// triggerEquipEffects is ignored here as in EquipItem, whereas the game uses it to decide
    /// whether unequip effects play.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_helmetItem == item) m_helmetItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        if (m_shoulderItem == item) m_shoulderItem = null;
        if (m_utilityItem == item) m_utilityItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_rightItem == item) m_rightItem = null;
        if (m_hiddenLeftItem == item) m_hiddenLeftItem = null;
        if (m_hiddenRightItem == item) m_hiddenRightItem = null;
        item.m_equipped = false;
        SetupEquipment();
    }

    public void UnequipAllItems()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_shoulderItem, m_helmetItem, m_utilityItem })
            UnequipItem(item, false);
    }

    public bool IsItemEquipped(ItemDrop.ItemData item)
    {
        return item != null && (item == m_rightItem || item == m_leftItem || item == m_chestItem || item == m_legItem
            || item == m_shoulderItem || item == m_helmetItem || item == m_utilityItem);
    }

    /// <summary>Takes the put-away hand items out again.</summary>
    public void ShowHandItems(bool onlyRightHand = false, bool animation = true)
    {
        ItemDrop.ItemData right = m_hiddenRightItem, left = m_hiddenLeftItem;
        m_hiddenRightItem = null;
        m_hiddenLeftItem = null;
        if (right != null) EquipItem(right);
        if (left != null && !onlyRightHand) EquipItem(left);
    }

    /// <summary>
    /// A swing with the held weapon (bare hands without one): costs stamina and, with a target,
    /// deals the weapon's damage to it as a hit from this character.
    /// </summary>
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        // The hit lands at once in this stub, with no animation or attack timing, unlike the game,
        // where StartAttack only begins an attack whose hits come later from the attack animation.
        if (IsDead()) return false;
        ItemDrop.ItemData weapon = GetCurrentWeapon();
        float baseUse = weapon != null ? weapon.m_shared.m_attackStamina : 10f;
        float use = baseUse;
        m_seman.ModifyAttackStaminaUsage(baseUse, ref use);
        if (!HaveStamina(use)) return false;
        UseStamina(use);
        if (target != null)
        {
            HitData hit = new HitData();
            hit.m_damage = weapon != null ? weapon.m_shared.m_damages : m_unarmedDamage;
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = (target.transform.position - transform.position).normalized;
            hit.m_hitType = IsPlayer() ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit;
            hit.SetAttacker(this);
            target.Damage(hit);
        }
        return true;
    }

    private IEnumerable<ItemDrop.ItemData> Worn()
    {
        foreach (ItemDrop.ItemData item in new[] { m_rightItem, m_leftItem, m_chestItem, m_legItem, m_shoulderItem, m_helmetItem, m_utilityItem })
            if (item != null) yield return item;
    }

    private IEnumerable<ItemDrop.ItemData> WornArmor()
    {
        foreach (ItemDrop.ItemData item in new[] { m_chestItem, m_legItem, m_shoulderItem, m_helmetItem, m_utilityItem })
            if (item != null) yield return item;
    }

    protected void SetupEquipment()
    {
        if (m_visEquipment != null) SetupVisEquipment(m_visEquipment);
        UpdateEquipmentStatusEffects();
    }

    private static string NameOf(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name : "";

    public void SetupVisEquipment(VisEquipment visEq)
    {
        visEq.SetLeftItem(NameOf(m_leftItem), m_leftItem != null ? m_leftItem.m_variant : 0);
        visEq.SetRightItem(NameOf(m_rightItem));
        visEq.SetChestItem(NameOf(m_chestItem));
        visEq.SetLegItem(NameOf(m_legItem));
        visEq.SetHelmetItem(NameOf(m_helmetItem));
        visEq.SetShoulderItem(NameOf(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0);
    }

    // Each worn item's equip effect, and a set's effect while at least its size of the set's
    // pieces are worn; effects no longer wanted come off.
    private void UpdateEquipmentStatusEffects()
    {
        HashSet<StatusEffect> want = new HashSet<StatusEffect>();
        foreach (ItemDrop.ItemData item in Worn())
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            if (s.m_equipStatusEffect != null) want.Add(s.m_equipStatusEffect);
            if (s.m_setStatusEffect != null && !string.IsNullOrEmpty(s.m_setName) && GetSetCount(s.m_setName) >= s.m_setSize)
                want.Add(s.m_setStatusEffect);
        }
        foreach (StatusEffect se in m_equipmentStatusEffects)
            if (!want.Contains(se)) m_seman.RemoveStatusEffect(se.NameHash(), true);
        foreach (StatusEffect se in want)
            if (!m_equipmentStatusEffects.Contains(se)) m_seman.AddStatusEffect(se);
        m_equipmentStatusEffects = want;
    }

    public int GetSetCount(string setName)
    {
        int n = 0;
        foreach (ItemDrop.ItemData item in Worn())
            if (item.m_shared.m_setName == setName) n++;
        return n;
    }

    public override float GetBodyArmor()
    {
        float armor = 0f;
        foreach (ItemDrop.ItemData item in WornArmor()) armor += item.GetArmor();
        return armor;
    }

    public override void ApplyArmorDamageMods(ref HitData.DamageModifiers mods)
    {
        foreach (ItemDrop.ItemData item in WornArmor()) mods.Apply(item.m_shared.m_damageModifiers);
    }

    public override float GetEquipmentMovementModifier()
    {
        float m = 0f;
        foreach (ItemDrop.ItemData item in Worn()) m += item.m_shared.m_movementModifier;
        return m;
    }
}
