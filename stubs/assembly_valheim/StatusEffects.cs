// Stand-in for the game's status effects: StatusEffect (a timed effect on a character), SE_Stats
// (an effect that changes the character's numbers), SE_Demister (the Wisplight's effect) and SEMan,
// the per-character list of active effects that the character asks when it computes its values.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public Sprite m_icon;
    public string m_tooltip = "";
    /// <summary>Duration in seconds; 0 lasts until removed.</summary>
    public float m_ttl;

    protected Character m_character;
    protected float m_time;
    internal int m_nameHash;

    /// <summary>The stable hash of the effect's asset name, shared by its copies on characters.</summary>
    public int NameHash()
    {
        if (m_nameHash == 0) m_nameHash = name.GetStableHashCode();
        return m_nameHash;
    }

    public virtual void Setup(Character character)
    {
        m_character = character;
    }

    public virtual void UpdateStatusEffect(float dt)
    {
        m_time += dt;
    }

    public virtual bool IsDone() => m_ttl > 0f && m_time > m_ttl;

    public virtual void ResetTime()
    {
        m_time = 0f;
    }

    public virtual void Stop()
    {
    }

    public virtual void ModifyMaxCarryWeight(float baseLimit, ref float limit) { }
    public virtual void ModifySpeed(float baseSpeed, ref float speed) { }
    public virtual void ModifyStaminaRegen(ref float staminaRegen) { }
    public virtual void ModifyRunStaminaDrain(float baseDrain, ref float drain) { }
    public virtual void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse) { }
    public virtual void ModifySkillLevel(Skills.SkillType skill, ref float level) { }
    public virtual void ModifyDamageMods(ref HitData.DamageModifiers modifiers) { }
    public virtual void ModifyFallDamage(float baseDamage, ref float damage) { }
    public virtual void ModifyMaxFallSpeed(float baseMaxFallSpeed, ref float maxFallSpeed) { }
}

public class SE_Stats : StatusEffect
{
    public float m_addMaxCarryWeight;
    /// <summary>Added share of the base move speed (0.1 = 10 % faster).</summary>
    public float m_speedModifier;
    public float m_staminaRegenMultiplier = 1f;
    /// <summary>Added share of the stamina used; -0.2 = 20 % less.</summary>
    public float m_runStaminaDrainModifier;
    public float m_jumpStaminaUseModifier;
    public float m_attackStaminaUseModifier;
    public Skills.SkillType m_skillLevel = Skills.SkillType.None;
    public float m_skillLevelModifier;
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    /// <summary>The fastest a wearer falls, in m/s; 0 leaves the fall alone.</summary>
    public float m_maxMaxFallSpeed;
    /// <summary>Added share of fall damage; -0.5 halves it.</summary>
    public float m_fallDamageModifier;

    public override void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        limit += m_addMaxCarryWeight;
    }

    public override void ModifySpeed(float baseSpeed, ref float speed)
    {
        speed += baseSpeed * m_speedModifier;
    }

    public override void ModifyStaminaRegen(ref float staminaRegen)
    {
        staminaRegen *= m_staminaRegenMultiplier;
    }

    public override void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
        drain += baseDrain * m_runStaminaDrainModifier;
    }

    public override void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        staminaUse += baseStaminaUse * m_jumpStaminaUseModifier;
    }

    public override void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        staminaUse += baseStaminaUse * m_attackStaminaUseModifier;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        if (m_skillLevel == Skills.SkillType.None) return;
        if (m_skillLevel == Skills.SkillType.All || m_skillLevel == skill) level += m_skillLevelModifier;
    }

    public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        modifiers.Apply(m_mods);
    }

    public override void ModifyFallDamage(float baseDamage, ref float damage)
    {
        damage = Mathf.Max(0f, damage + baseDamage * m_fallDamageModifier);
    }

    public override void ModifyMaxFallSpeed(float baseMaxFallSpeed, ref float maxFallSpeed)
    {
        if (m_maxMaxFallSpeed > 0f && maxFallSpeed > m_maxMaxFallSpeed) maxFallSpeed = m_maxMaxFallSpeed;
    }
}

/// <summary>The Wisplight's effect: a light ball that floats by the wearer and clears mist.</summary>
public class SE_Demister : StatusEffect
{
    public GameObject m_ballPrefab;

    private GameObject m_ball;

    public override void Setup(Character character)
    {
        base.Setup(character);
        if (m_ballPrefab == null || character == null) return;
        // In this stub the ball is parented to the character at a fixed offset, so it moves
        // rigidly with the wearer. The game's SE_Demister spawns the ball in the world and steers
        // it after the player on each update.
        m_ball = Instantiate(m_ballPrefab, character.transform);
        m_ball.transform.localPosition = new Vector3(0.4f, 1.9f, -0.3f);
    }

    public override void Stop()
    {
        if (m_ball != null) Destroy(m_ball);
        m_ball = null;
    }
}

/// <summary>A character's active status effects.</summary>
public class SEMan
{
    protected readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();
    private readonly Character m_character;

    public SEMan(Character character)
    {
        m_character = character;
    }

    /// <summary>Adds the effect registered in ObjectDB under this name hash.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(int nameHash, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        StatusEffect template = ObjectDB.instance != null ? ObjectDB.instance.GetStatusEffect(nameHash) : null;
        return Add(template, resetTime);
    }

    /// <summary>Adds a copy of the given effect; returns the active copy, or null when nothing was added.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false, int itemLevel = 0, float skillLevel = 0f)
    {
        return Add(statusEffect, resetTime);
    }

    // Both overloads end here, so each add passes through exactly one of them.
    private StatusEffect Add(StatusEffect template, bool resetTime)
    {
        // Both overloads drop itemLevel and skillLevel in this stub. The game's SEMan passes them
        // on to the added effect's SetLevel, so an effect that scales with item or skill level
        // stays at its base values here.
        if (template == null) return null;
        StatusEffect active = GetStatusEffect(template.NameHash());
        if (active != null)
        {
            // Already on: a reset starts its full time again, otherwise nothing is added.
            if (!resetTime) return null;
            active.m_ttl = template.m_ttl;
            active.ResetTime();
            return active;
        }
        StatusEffect copy = Object.Instantiate(template);
        copy.m_nameHash = template.NameHash();
        copy.Setup(m_character);
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash, bool quiet = false)
    {
        StatusEffect se = GetStatusEffect(nameHash);
        if (se == null) return false;
        Remove(se);
        return true;
    }

    private void Remove(StatusEffect se)
    {
        se.Stop();
        m_statusEffects.Remove(se);
        Object.Destroy(se);
    }

    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;

    public StatusEffect GetStatusEffect(int nameHash)
    {
        foreach (StatusEffect se in m_statusEffects)
            if (se.NameHash() == nameHash) return se;
        return null;
    }

    public List<StatusEffect> GetStatusEffects() => m_statusEffects;

    /// <summary>Ticks every effect and removes those whose time ran out.</summary>
    public void Update(float dt)
    {
        foreach (StatusEffect se in m_statusEffects.ToArray())
        {
            se.UpdateStatusEffect(dt);
            if (se.IsDone()) Remove(se);
        }
    }

    public void ModifyMaxCarryWeight(float baseLimit, ref float limit)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyMaxCarryWeight(baseLimit, ref limit);
    }

    public void ApplyStatusEffectSpeedMods(ref float speed)
    {
        float baseSpeed = speed;
        foreach (StatusEffect se in m_statusEffects) se.ModifySpeed(baseSpeed, ref speed);
    }

    public void ModifyStaminaRegen(ref float staminaRegen)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyStaminaRegen(ref staminaRegen);
    }

    public void ModifyRunStaminaDrain(float baseDrain, ref float drain)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyRunStaminaDrain(baseDrain, ref drain);
        drain = Mathf.Max(0f, drain);
    }

    public void ModifyJumpStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyJumpStaminaUsage(baseStaminaUse, ref staminaUse);
        staminaUse = Mathf.Max(0f, staminaUse);
    }

    public void ModifyAttackStaminaUsage(float baseStaminaUse, ref float staminaUse)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyAttackStaminaUsage(baseStaminaUse, ref staminaUse);
        staminaUse = Mathf.Max(0f, staminaUse);
    }

    public void ModifySkillLevel(Skills.SkillType skill, ref float level)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifySkillLevel(skill, ref level);
    }

    public void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyDamageMods(ref modifiers);
    }

    public void ModifyFallDamage(float baseDamage, ref float damage)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyFallDamage(baseDamage, ref damage);
    }

    public void ModifyMaxFallSpeed(float baseMaxFallSpeed, ref float maxFallSpeed)
    {
        foreach (StatusEffect se in m_statusEffects) se.ModifyMaxFallSpeed(baseMaxFallSpeed, ref maxFallSpeed);
    }
}
