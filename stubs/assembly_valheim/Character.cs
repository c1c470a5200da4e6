// Stand-in for the game's Character: a living thing with health, status effects, plain movement
// (walking, gravity, landing with fall damage) and the damage path (Damage -> RPC_Damage, where
// resistances and armor are applied).
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    private static uint s_nextId = 1;

    /// <summary>Maximum health of a creature (players get theirs from food).</summary>
    public float m_health = 10f;
    public HitData.DamageModifiers m_damageModifiers;
    public float m_speed = 4f;
    public float m_runSpeed = 7f;
    public float m_crouchSpeed = 2f;
    public float m_jumpForce = 8f;
    public float m_jumpStaminaUsage = 10f;
    /// <summary>Terminal fall speed in m/s before status effects lower it.</summary>
    public float m_maxFallSpeed = 50f;

    protected Vector3 m_moveDir = Vector3.zero;
    protected Quaternion m_lookYaw = Quaternion.identity;
    protected bool m_run;
    protected bool m_blocking;
    protected SEMan m_seman;
    /// <summary>The highest point since the feet last touched ground.</summary>
    protected float m_maxAirAltitude;

    private ZDOID m_zdoid;
    private float m_hp;
    private float m_maxHealth;
    private bool m_dead;
    private bool m_groundContact = true;
    private bool m_swimming;
    private float m_fallSpeed;

    protected virtual void Awake()
    {
        s_characters.Add(this);
        m_seman = new SEMan(this);
        m_zdoid = new ZDOID(1L, s_nextId++);
        ZNetScene.AddInstance(m_zdoid, gameObject);
        m_maxHealth = m_health;
        m_hp = m_health;
        m_maxAirAltitude = transform.position.y;
        m_lookYaw = Quaternion.Euler(0f, transform.rotation.eulerAngles.y, 0f);
    }

    protected virtual void OnDestroy()
    {
        s_characters.Remove(this);
        ZNetScene.RemoveInstance(m_zdoid);
    }

    protected virtual void Update()
    {
        if (m_dead) return;
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        UpdateMotion(dt);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public ZDOID GetZDOID() => m_zdoid;
    public SEMan GetSEMan() => m_seman;
    public virtual Skills GetSkills() => null;
    public virtual bool IsPlayer() => false;
    public bool IsTamed() => false;
    public bool IsDead() => m_dead;
    public virtual bool InGodMode() => false;
    public virtual bool IsCrouching() => false;
    public bool IsOnGround() => m_groundContact;
    public bool IsSwimming() => m_swimming;
    public bool IsRunning() => m_run && m_moveDir.sqrMagnitude > 0.01f && m_groundContact;

    public Vector3 GetCenterPoint()
    {
        CapsuleCollider c = GetComponent<CapsuleCollider>();
        return c != null ? transform.TransformPoint(c.center) : transform.position + Vector3.up;
    }

    public float GetHealth() => m_hp;
    public float GetMaxHealth() => m_maxHealth;

    public void SetMaxHealth(float health)
    {
        m_maxHealth = health;
        m_hp = Mathf.Min(m_hp, health);
    }

    public void SetHealth(float health)
    {
        m_hp = Mathf.Clamp(health, 0f, m_maxHealth);
        if (m_hp <= 0f && !m_dead) OnDeath();
    }

    public virtual bool HaveStamina(float amount = 0f) => true;
    public virtual void UseStamina(float amount) { }

    // A creature's body is removed; a dead player stays where it fell.
    protected virtual void OnDeath()
    {
        m_dead = true;
        m_moveDir = Vector3.zero;
        if (!IsPlayer()) Destroy(gameObject);
    }

    public void SetLookDir(Vector3 dir, float transitionTime = 0f)
    {
        if (dir.sqrMagnitude < 1e-6f) return;
        Vector3 flat = new Vector3(dir.x, 0f, dir.z);
        if (flat.sqrMagnitude < 1e-6f) return;
        m_lookYaw = Quaternion.LookRotation(flat.normalized, Vector3.up);
        transform.rotation = m_lookYaw;
    }

    public void Jump()
    {
        if (!m_groundContact || m_dead) return;
        float use = m_jumpStaminaUsage;
        m_seman.ModifyJumpStaminaUsage(m_jumpStaminaUsage, ref use);
        if (!HaveStamina(use)) return;
        UseStamina(use);
        m_fallSpeed = -m_jumpForce;
        m_groundContact = false;
    }

    /// <summary>Share of speed the worn equipment adds (negative slows).</summary>
    public virtual float GetEquipmentMovementModifier() => 0f;

    // Walks along m_moveDir, falls under gravity and lands on the ground the zone system reports.
    private void UpdateMotion(float dt)
    {
        Vector3 move = new Vector3(m_moveDir.x, 0f, m_moveDir.z);
        if (move.sqrMagnitude > 1e-4f)
        {
            float speed = IsCrouching() ? m_crouchSpeed : m_run ? m_runSpeed : m_speed;
            speed *= 1f + GetEquipmentMovementModifier();
            m_seman.ApplyStatusEffectSpeedMods(ref speed);
            transform.position += move.normalized * Mathf.Max(0f, speed) * dt;
        }

        if (ZoneSystem.instance == null) return;
        Vector3 p = transform.position;
        float ground = ZoneSystem.instance.GetGroundHeight(p);
        // Deep water holds a swimmer up with the head out.
        float floor = Mathf.Max(ground, ZoneSystem.instance.m_waterLevel - 1.4f);
        m_swimming = ground < floor;
        if (p.y > floor + 0.01f || m_fallSpeed < 0f)
        {
            m_groundContact = false;
            float maxFall = m_maxFallSpeed;
            m_seman.ModifyMaxFallSpeed(m_maxFallSpeed, ref maxFall);
            m_fallSpeed = Mathf.Min(m_fallSpeed + 9.81f * dt, maxFall);
            p.y -= m_fallSpeed * dt;
            m_maxAirAltitude = Mathf.Max(m_maxAirAltitude, p.y);
            if (p.y <= floor)
            {
                p.y = floor;
                transform.position = p;
                m_fallSpeed = 0f;
                UpdateGroundContact();
            }
            else transform.position = p;
            return;
        }
        if (p.y < floor)
        {
            p.y = floor;
            transform.position = p;
        }
        m_groundContact = true;
        m_maxAirAltitude = p.y;
    }

    /// <summary>
    /// Stand-in entry for the host: lifts the character by height and lets it fall, step by step
    /// through the same motion and landing as each frame, until it lands; returns the seconds the
    /// fall took.
    /// </summary>
    public float Fall(float height)
    {
        if (ZoneSystem.instance == null) return 0f;
        transform.position += Vector3.up * height;
        const float step = 1f / 60f;
        float t = 0f;
        while (!m_dead && t < 60f)
        {
            UpdateMotion(step);
            t += step;
            if (m_groundContact) break;
        }
        return t;
    }

    /// <summary>Landing: a drop of more than 4 m hurts, 20 m or more takes 100 health.</summary>
    private void UpdateGroundContact()
    {
        m_groundContact = true;
        float height = Mathf.Max(0f, m_maxAirAltitude - transform.position.y);
        m_maxAirAltitude = transform.position.y;
        if (height <= 4f || m_swimming) return;
        HitData hit = new HitData();
        hit.m_damage.m_damage = Mathf.Clamp01((height - 4f) / 16f) * 100f;
        hit.m_point = transform.position;
        hit.m_dir = Vector3.down;
        hit.m_hitType = HitData.HitType.Fall;
        m_seman.ModifyFallDamage(hit.m_damage.m_damage, ref hit.m_damage.m_damage);
        Damage(hit);
    }

    /// <summary>Deals a hit to this character; the character applies it where it is owned (here, at once).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        RPC_Damage(0L, hit);
    }

    /// <summary>Applies a hit: resistances from body, armor and status effects, then armor, then health.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (hit == null || m_dead || InGodMode()) return;
        hit.ApplyResistance(GetDamageModifiers(), out HitData.DamageModifier significant);
        // A fall is not something armor stops.
        if (hit.m_hitType != HitData.HitType.Fall) hit.ApplyArmor(GetBodyArmor());
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        SetHealth(m_hp - total);
    }

    public HitData.DamageModifiers GetDamageModifiers()
    {
        HitData.DamageModifiers mods = m_damageModifiers.Clone();
        ApplyArmorDamageMods(ref mods);
        m_seman.ModifyDamageMods(ref mods);
        return mods;
    }

    public virtual void ApplyArmorDamageMods(ref HitData.DamageModifiers mods) { }

    public virtual float GetBodyArmor() => 0f;
}
