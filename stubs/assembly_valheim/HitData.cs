// Stand-in for the game's HitData: one hit's damage by type, where it landed, who dealt it, and the
// resistance and armor arithmetic a character applies when it is hit.
using System;
using System.Collections.Generic;
using UnityEngine;

public class HitData
{
    [Flags]
    public enum DamageType
    {
        Blunt = 1,
        Slash = 2,
        Pierce = 4,
        Chop = 8,
        Pickaxe = 16,
        Fire = 32,
        Frost = 64,
        Lightning = 128,
        Poison = 256,
        Spirit = 512
    }

    public enum DamageModifier
    {
        Normal,
        Resistant,
        Weak,
        Immune,
        Ignore,
        VeryResistant,
        VeryWeak,
        SlightlyResistant,
        SlightlyWeak
    }

    public enum HitType
    {
        Undefined,
        EnemyHit,
        PlayerHit,
        Fall
    }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    /// <summary>One modifier per damage type.</summary>
    [Serializable]
    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;

        public DamageModifiers Clone() => this;

        /// <summary>Lays the pairs over the current values, each type taking the stronger protection.</summary>
        public void Apply(List<DamageModPair> modifiers)
        {
            if (modifiers == null) return;
            foreach (DamageModPair pair in modifiers)
            {
                foreach (DamageType type in Enum.GetValues(typeof(DamageType)))
                {
                    if ((pair.m_type & type) == 0) continue;
                    DamageModifier current = GetModifier(type);
                    if (Rank(pair.m_modifier) > Rank(current)) SetModifier(type, pair.m_modifier);
                }
            }
        }

        // Protection wins over weakness; among weaknesses the milder one is kept, so any
        // resistance or immunity worn overrides a weakness.
        private static int Rank(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Ignore: return 9;
                case DamageModifier.Immune: return 8;
                case DamageModifier.VeryResistant: return 7;
                case DamageModifier.Resistant: return 6;
                case DamageModifier.SlightlyResistant: return 5;
                case DamageModifier.SlightlyWeak: return 3;
                case DamageModifier.Weak: return 2;
                case DamageModifier.VeryWeak: return 1;
                default: return 0;
            }
        }

        public DamageModifier GetModifier(DamageType type)
        {
            switch (type)
            {
                case DamageType.Blunt: return m_blunt;
                case DamageType.Slash: return m_slash;
                case DamageType.Pierce: return m_pierce;
                case DamageType.Chop: return m_chop;
                case DamageType.Pickaxe: return m_pickaxe;
                case DamageType.Fire: return m_fire;
                case DamageType.Frost: return m_frost;
                case DamageType.Lightning: return m_lightning;
                case DamageType.Poison: return m_poison;
                case DamageType.Spirit: return m_spirit;
                default: return DamageModifier.Normal;
            }
        }

        private void SetModifier(DamageType type, DamageModifier m)
        {
            switch (type)
            {
                case DamageType.Blunt: m_blunt = m; break;
                case DamageType.Slash: m_slash = m; break;
                case DamageType.Pierce: m_pierce = m; break;
                case DamageType.Chop: m_chop = m; break;
                case DamageType.Pickaxe: m_pickaxe = m; break;
                case DamageType.Fire: m_fire = m; break;
                case DamageType.Frost: m_frost = m; break;
                case DamageType.Lightning: m_lightning = m; break;
                case DamageType.Poison: m_poison = m; break;
                case DamageType.Spirit: m_spirit = m; break;
            }
        }

        /// <summary>The factor a modifier puts on damage.</summary>
        public static float Factor(DamageModifier m)
        {
            switch (m)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.SlightlyResistant: return 0.75f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.SlightlyWeak: return 1.25f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    /// <summary>Damage by type; m_damage is untyped (falls and the like).</summary>
    [Serializable]
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        /// <summary>What the hit takes from health; chop and pickaxe only work on trees and rock.</summary>
        public float GetTotalDamage() =>
            m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier;
            m_blunt *= multiplier;
            m_slash *= multiplier;
            m_pierce *= multiplier;
            m_chop *= multiplier;
            m_pickaxe *= multiplier;
            m_fire *= multiplier;
            m_frost *= multiplier;
            m_lightning *= multiplier;
            m_poison *= multiplier;
            m_spirit *= multiplier;
        }

        /// <summary>Scales each type by its modifier; returns the modifier that changed the most damage.</summary>
        public DamageModifier ApplyResistance(DamageModifiers mods)
        {
            float before = GetTotalDamage();
            DamageModifier strongest = DamageModifier.Normal;
            float most = 0f;
            Scale(ref m_blunt, mods.m_blunt, ref strongest, ref most);
            Scale(ref m_slash, mods.m_slash, ref strongest, ref most);
            Scale(ref m_pierce, mods.m_pierce, ref strongest, ref most);
            Scale(ref m_chop, mods.m_chop, ref strongest, ref most);
            Scale(ref m_pickaxe, mods.m_pickaxe, ref strongest, ref most);
            Scale(ref m_fire, mods.m_fire, ref strongest, ref most);
            Scale(ref m_frost, mods.m_frost, ref strongest, ref most);
            Scale(ref m_lightning, mods.m_lightning, ref strongest, ref most);
            Scale(ref m_poison, mods.m_poison, ref strongest, ref most);
            Scale(ref m_spirit, mods.m_spirit, ref strongest, ref most);
            return before > 0f ? strongest : DamageModifier.Normal;
        }

        private static void Scale(ref float dmg, DamageModifier m, ref DamageModifier strongest, ref float most)
        {
            if (dmg <= 0f) return;
            float after = dmg * DamageModifiers.Factor(m);
            float change = Mathf.Abs(dmg - after);
            if (change > most) { most = change; strongest = m; }
            dmg = after;
        }

        /// <summary>
        /// Armor takes its value off a hit that is much larger than it; against a hit no larger than
        /// twice the armor the damage falls off with the square of the ratio (the two meet there).
        /// </summary>
        public void ApplyArmor(float armor)
        {
            float total = m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit + m_damage;
            if (total <= 0f || armor <= 0f) return;
            float after = total > armor * 2f ? total - armor : total * total / (armor * 4f);
            Modify(after / total);
        }
    }

    public DamageTypes m_damage;
    public Vector3 m_point = Vector3.zero;
    public Vector3 m_dir = Vector3.zero;
    public HitType m_hitType;
    public ZDOID m_attacker = ZDOID.None;

    public void SetAttacker(Character attacker)
    {
        m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;
    }

    /// <summary>The character that dealt the hit, found by its id, or null when gone.</summary>
    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();

    public void ApplyResistance(DamageModifiers damageMods, out DamageModifier significantModifier)
    {
        significantModifier = m_damage.ApplyResistance(damageMods);
    }

    public void ApplyArmor(float ac) => m_damage.ApplyArmor(ac);
}
