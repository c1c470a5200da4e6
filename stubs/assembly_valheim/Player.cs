// Stand-in for the game's Player: the local player's character. Its maximum health, stamina and
// eitr come from the food totals (a base with nothing eaten), it regains stamina, spends it
// running, carries up to a weight that status effects raise, and has skills, crouching, god and
// ghost mode and teleporting; SetControls takes the input. Also the player's plain companions:
// PlayerController (input; there is none here), ZSyncAnimation (animator parameters) and
// PlayerClothWindShelter.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();

    public float m_baseHP = 25f;
    public float m_baseStamina = 50f;
    public float m_maxCarryWeight = 300f;
    /// <summary>Stamina regained per second, after a pause of m_staminaRegenDelay since the last use.</summary>
    public float m_staminaRegen = 6f;
    public float m_staminaRegenDelay = 1f;
    /// <summary>Stamina spent per second of running.</summary>
    public float m_runStaminaDrain = 10f;

    private float m_stamina;
    private float m_maxStamina;
    private float m_eitr;
    private float m_maxEitr;
    private float m_staminaRegenTimer;
    private bool m_crouchToggled;
    private float m_lookPitch;
    private bool m_godMode;
    private bool m_ghostMode;
    private bool m_teleporting;
    private float m_teleportTimer;
    private Vector3 m_teleportTargetPos;
    private Quaternion m_teleportTargetRot;
    private bool m_distantTeleport;
    private string m_playerName = "Stranger";
    private Skills m_skills;
    private ZSyncAnimation m_zanim;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        s_players.Add(this);
        m_skills = GetComponent<Skills>();
        m_zanim = GetComponent<ZSyncAnimation>();
        UpdateFood();
        SetHealth(GetMaxHealth());
        m_stamina = m_maxStamina;
        m_eitr = m_maxEitr;
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Update()
    {
        base.Update();
        if (IsDead()) return;
        float dt = Time.deltaTime;
        UpdateTeleport(dt);
        UpdateFood();
        UpdateStats(dt);
        if (m_zanim != null) m_zanim.SetBool("crouching", IsCrouching());
    }

    public static List<Player> GetAllPlayers() => s_players;

    public void SetLocalPlayer()
    {
        m_localPlayer = this;
    }

    public void SetPlayerID(long playerID, string name)
    {
        m_playerName = name;
    }

    public string GetPlayerName() => m_playerName;
    public override bool IsPlayer() => true;
    public override Skills GetSkills() => m_skills;

    /// <summary>The maximum health, stamina and eitr from food: the base, as nothing is eaten here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GetTotalFoodValue(out float hp, out float stamina, out float eitr)
    {
        hp = m_baseHP;
        stamina = m_baseStamina;
        eitr = 0f;
    }

    // The maxima follow the food totals.
    private void UpdateFood()
    {
        GetTotalFoodValue(out float hp, out float stamina, out float eitr);
        SetMaxHealth(hp);
        m_maxStamina = stamina;
        m_stamina = Mathf.Min(m_stamina, m_maxStamina);
        m_maxEitr = eitr;
        m_eitr = Mathf.Min(m_eitr, m_maxEitr);
    }

    // Running costs stamina; after a short pause stamina comes back at the regeneration rate.
    private void UpdateStats(float dt)
    {
        if (IsRunning())
        {
            float drain = m_runStaminaDrain;
            m_seman.ModifyRunStaminaDrain(m_runStaminaDrain, ref drain);
            UseStamina(drain * dt);
            if (m_stamina <= 0f) m_run = false;
        }
        m_staminaRegenTimer -= dt;
        if (m_staminaRegenTimer <= 0f && m_stamina < m_maxStamina)
        {
            float regen = m_staminaRegen;
            m_seman.ModifyStaminaRegen(ref regen);
            m_stamina = Mathf.Min(m_maxStamina, m_stamina + regen * dt);
        }
    }

    public float GetStamina() => m_stamina;
    public float GetMaxStamina() => m_maxStamina;
    public float GetMaxEitr() => m_maxEitr;

    public override bool HaveStamina(float amount = 0f) => m_stamina >= amount;

    public override void UseStamina(float amount)
    {
        if (amount <= 0f) return;
        m_stamina = Mathf.Max(0f, m_stamina - amount);
        m_staminaRegenTimer = m_staminaRegenDelay;
    }

    public float GetMaxCarryWeight()
    {
        float limit = m_maxCarryWeight;
        m_seman.ModifyMaxCarryWeight(m_maxCarryWeight, ref limit);
        return limit;
    }

    public override bool IsCrouching() => m_crouchToggled && IsOnGround();

    /// <summary>
    /// The input PlayerController passes on: the direction to move and whether to run are held,
    /// a crouch press toggles crouching, an attack press swings and a jump press jumps.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool jump, bool crouch, bool run)
    {
        m_moveDir = movedir;
        m_run = run;
        if (crouch) m_crouchToggled = !m_crouchToggled;
        if (attack) StartAttack(null, false);
        if (jump) Jump();
    }

    public void SetGodMode(bool godMode)
    {
        m_godMode = godMode;
    }

    public override bool InGodMode() => m_godMode;

    public void SetGhostMode(bool ghostmode)
    {
        m_ghostMode = ghostmode;
    }

    /// <summary>Moves the player after a short wait (longer for a distant teleport); false while one is under way.</summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        if (m_teleporting) return false;
        m_teleporting = true;
        m_distantTeleport = distantTeleport;
        m_teleportTimer = 0f;
        m_teleportTargetPos = pos;
        m_teleportTargetRot = rot;
        return true;
    }

    public bool IsTeleporting() => m_teleporting;

    private void UpdateTeleport(float dt)
    {
        if (!m_teleporting) return;
        m_teleportTimer += dt;
        if (m_teleportTimer < (m_distantTeleport ? 1f : 0.25f)) return;
        transform.position = m_teleportTargetPos;
        transform.rotation = m_teleportTargetRot;
        m_maxAirAltitude = m_teleportTargetPos.y;
        m_teleporting = false;
    }
}

/// <summary>Reads the player's input; this host has no input device, so it has nothing to pass on.</summary>
public class PlayerController : MonoBehaviour
{
}

/// <summary>
/// Sets the character's animator parameters. The engine stand-in's animator runs no state machine,
/// so after the other updates this plays the clip of the character's state itself: "crouch" while
/// the crouching parameter is on, otherwise "idle".
/// </summary>
[DefaultExecutionOrder(30000)]
public class ZSyncAnimation : MonoBehaviour
{
    private Animator m_animator;

    private void Awake()
    {
        m_animator = GetComponentInChildren<Animator>(true);
    }

    public void SetBool(string name, bool value)
    {
        if (m_animator != null) m_animator.SetBool(name, value);
    }

    private void Update()
    {
        if (m_animator == null || !m_animator.isActiveAndEnabled || m_animator.runtimeAnimatorController == null) return;
        string state = m_animator.GetBool("crouching") ? "crouch" : "idle";
        foreach (AnimationClip clip in m_animator.runtimeAnimatorController.animationClips)
        {
            if (clip.name != state) continue;
            clip.SampleAnimation(m_animator.gameObject, clip.length > 0f ? Time.time % clip.length : 0f);
            return;
        }
    }
}

/// <summary>Keeps the wind off a player's cloth while the player stands in shelter.</summary>
public class PlayerClothWindShelter : MonoBehaviour
{
    private Player m_player;

    public void SetPlayer(Player player)
    {
        m_player = player;
    }
}
