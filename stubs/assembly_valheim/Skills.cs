// Stand-in for the game's Skills component: a character's skill levels, read through its status
// effects so set bonuses raise them.
using System.Collections.Generic;
using UnityEngine;

public class Skills : MonoBehaviour
{
    public enum SkillType
    {
        None = 0,
        Swords = 1,
        Knives = 2,
        Clubs = 3,
        Polearms = 4,
        Spears = 5,
        Blocking = 6,
        Axes = 7,
        Bows = 8,
        ElementalMagic = 9,
        BloodMagic = 10,
        Unarmed = 11,
        Pickaxes = 12,
        WoodCutting = 13,
        Crossbows = 14,
        Jump = 100,
        Sneak = 101,
        Run = 102,
        Swim = 103,
        Fishing = 104,
        Ride = 110,
        All = 999
    }

    public class Skill
    {
        public float m_level;
    }

    private readonly Dictionary<SkillType, Skill> m_skillData = new Dictionary<SkillType, Skill>();
    private Player m_player;

    private void Awake()
    {
        m_player = GetComponent<Player>();
    }

    /// <summary>The learned level plus what the character's status effects add.</summary>
    public float GetSkillLevel(SkillType skillType)
    {
        Skill skill = GetSkill(skillType);
        float level = skill.m_level;
        if (m_player != null) m_player.GetSEMan().ModifySkillLevel(skillType, ref level);
        return level;
    }

    public Skill GetSkill(SkillType skillType)
    {
        if (!m_skillData.TryGetValue(skillType, out Skill skill))
        {
            skill = new Skill();
            m_skillData[skillType] = skill;
        }
        return skill;
    }
}
