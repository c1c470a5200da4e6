/*
 * The coded set and cloak effects, each shown by the host's typed actions on the spawned player:
 * Mirewarden (no Wet, venom), Fellwalker (glide, stamina), Glodvard (health, fury), the Mistlands
 * sets (skills, eitr, mist clearing), Vellfari (tar), the Mirewarden mist, the off-hand grip, and
 * the stamina the Beinhamr, Þokufari and Myrkviðr sets save on runs, jumps and swings.
 */
using System.Globalization;
using System.Linq;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.ItemsAndSetsTests;

namespace ArmorSet.Tests
{
    public class SetEffectsTests
    {
        /// <summary>The number printed after the label in a host reply ("health 20; ...").</summary>
        private static float After(string reply, string label)
        {
            int i = reply.LastIndexOf(label);
            Assert.True(i >= 0, reply);
            string rest = reply.Substring(i + label.Length).TrimStart();
            string num = new string(rest.TakeWhile(c => char.IsDigit(c) || c == '.' || c == '-').ToArray());
            return float.Parse(num, CultureInfo.InvariantCulture);
        }

        // The host's enemy back to full health, so a hit on it shows whole.
        private static void HealEnemies()
        {
            foreach (Character c in Character.GetAllCharacters().Where(c => !c.IsPlayer()))
                c.SetHealth(c.GetMaxHealth());
        }

        [Fact]
        public void MirewardenCloakRefusesWetAndTheSetPoisonsMeleeAttackers()
        {
            Player p = Boot.Ensure();
            int wet = "Wet".GetStableHashCode();
            p.GetSEMan().RemoveStatusEffect(wet);
            Dress("CapeMirewarden");
            try
            {
                Assert.EndsWith("refused", Boot.Do("se Wet"));
                Assert.Null(p.GetSEMan().AddStatusEffect(ObjectDB.instance.GetStatusEffect(wet)));
                Assert.False(p.GetSEMan().HaveStatusEffect(wet));
            }
            finally { Undress("CapeMirewarden"); }
            Assert.EndsWith("added", Boot.Do("se Wet"));
            p.GetSEMan().RemoveStatusEffect(wet);

            Dress("HelmetMirewarden", "ArmorMirewardenChest", "ArmorMirewardenLegs");
            try
            {
                HealEnemies();
                float full = After(Boot.Do("hit slash 5 10"), "attacker health");   // too far for melee: no venom
                Assert.Equal(full - Plugin.MirewardenVenomDamage.Value, After(Boot.Do("hit slash 5 1.5"), "attacker health"), 2);
                // Within the second the same attacker is not poisoned again.
                Assert.Equal(full - Plugin.MirewardenVenomDamage.Value, After(Boot.Do("hit slash 5 1.5"), "attacker health"), 2);
            }
            finally
            {
                Undress("HelmetMirewarden", "ArmorMirewardenChest", "ArmorMirewardenLegs");
                p.SetHealth(p.GetMaxHealth());
            }
        }

        [Fact]
        public void FellwalkerWingCloakSoftensFallsAndTheSetAddsStamina()
        {
            Player p = Boot.Ensure();
            p.SetHealth(p.GetMaxHealth());
            float bare = After(Boot.Do("fall 6"), "m:");
            p.SetHealth(p.GetMaxHealth());
            Dress("CapeFellwalker");
            try
            {
                Assert.True(bare > 5f);
                Assert.Equal(bare * Plugin.FellwalkerGlideFallDamage.Value, After(Boot.Do("fall 6"), "m:"), 1);
            }
            finally { Undress("CapeFellwalker"); p.SetHealth(p.GetMaxHealth()); }

            float stamina = p.GetMaxStamina();
            Dress("HelmetFellwalker", "ArmorFellwalkerChest", "ArmorFellwalkerLegs");
            try { Assert.Equal(stamina + Plugin.FellwalkerStamina.Value, p.GetMaxStamina()); }
            finally { Undress("HelmetFellwalker", "ArmorFellwalkerChest", "ArmorFellwalkerLegs"); }
            Boot.Frames(2);
            Assert.Equal(stamina, p.GetMaxStamina());
        }

        // Through the host's run, jump, attack and fall: the Beinhamr set runs, the Þokufari set
        // jumps and the Myrkviðr set swings with less stamina, and the wing cloak falls slower.
        [Fact]
        public void SetsSpendLessStaminaAndTheWingCloakFallsSlower()
        {
            Player p = Boot.Ensure();
            Vector3 at = p.transform.position;
            // Stamina back to full before each action, so none runs short.
            void Rest() { for (int i = 0; i < 100 && p.GetStamina() < p.GetMaxStamina(); i++) Boot.Frames(10); }
            float Used(string action) { Rest(); return After(Boot.Do(action), "stamina used"); }
            try
            {
                float run = Used("run 1"), jump = Used("jump"), attack = Used("attack");
                Assert.True(run > 0f && jump > 0f && attack > 0f);
                Dress("HelmetNorseBone", "ArmorNorseBoneChest", "ArmorNorseBoneLegs");
                try { Assert.Equal(run * (1f - Plugin.BeinhamrRunStamina.Value), Used("run 1"), 2); }
                finally { Undress("HelmetNorseBone", "ArmorNorseBoneChest", "ArmorNorseBoneLegs"); }
                Dress("HelmetThokufari", "ArmorThokufariChest", "ArmorThokufariLegs");
                try { Assert.Equal(jump * (1f - Plugin.ThokufariJumpStamina.Value), Used("jump"), 2); }
                finally { Undress("HelmetThokufari", "ArmorThokufariChest", "ArmorThokufariLegs"); }
                Dress("HelmetNoreBlackForest", "ArmorNoreBlackForestChest", "ArmorNoreBlackForestLegs");
                try { Assert.Equal(attack * (1f - Plugin.MyrkvidrAttackStamina.Value), Used("attack"), 2); }
                finally { Undress("HelmetNoreBlackForest", "ArmorNoreBlackForestChest", "ArmorNoreBlackForestLegs"); }

                // A fall long enough to reach the cloak's speed cap; god mode keeps the player alive.
                p.SetGodMode(true);
                float bare = After(Boot.Do("fall 30"), "took");
                Dress("CapeFellwalker");
                try { Assert.True(After(Boot.Do("fall 30"), "took") > bare + 0.5f); }
                finally { Undress("CapeFellwalker"); }
            }
            finally
            {
                p.SetGodMode(false);
                p.transform.position = at;
                Rest();
            }
        }

        [Fact]
        public void GlodvardAddsHealthAndHitsHarderAsHealthFalls()
        {
            Player p = Boot.Ensure();
            float health = p.GetMaxHealth();
            Dress("HelmetGlodvard", "ArmorGlodvardChest", "ArmorGlodvardLegs");
            try
            {
                Assert.Equal(health + Plugin.GlodvardHealth.Value, p.GetMaxHealth());
                p.SetHealth(p.GetMaxHealth());
                HealEnemies();
                float atFull = After(Boot.Do("deal slash 10"), "dealt");
                p.SetHealth(p.GetMaxHealth() * Plugin.GlodvardFuryLowHealth.Value);
                HealEnemies();
                float atLow = After(Boot.Do("deal slash 10"), "dealt");
                Assert.Equal(10f, atFull, 2);
                Assert.Equal(atFull * (1f + Plugin.GlodvardFuryMax.Value), atLow, 2);
            }
            finally
            {
                p.SetHealth(p.GetMaxHealth());
                Undress("HelmetGlodvard", "ArmorGlodvardChest", "ArmorGlodvardLegs");
            }
        }

        [Fact]
        public void MistlandsSetsGiveSkillsEitrAndClearMist()
        {
            Player p = Boot.Ensure();
            Skills skills = p.GetSkills();
            float knives = skills.GetSkillLevel(Skills.SkillType.Knives), bows = skills.GetSkillLevel(Skills.SkillType.Bows);
            float wisp = ZNetScene.instance.GetPrefab("demister_ball").GetComponentInChildren<ParticleSystemForceField>(true).endRange;
            Dress("HelmetHuldr", "ArmorHuldrChest", "ArmorHuldrLegs");
            try
            {
                Assert.Equal(knives + Plugin.HuldrKnivesSkill.Value, skills.GetSkillLevel(Skills.SkillType.Knives));
                Assert.Equal(bows + Plugin.HuldrBowsSkill.Value, skills.GetSkillLevel(Skills.SkillType.Bows));
                Boot.Frames(40);
                Transform mist = p.transform.Find("ArmorSetHuldrDemister");
                Assert.NotNull(mist);
                Assert.Equal(wisp * Plugin.HuldrMistRadius.Value, mist.GetComponent<ParticleSystemForceField>().endRange, 3);
                Assert.NotNull(mist.GetComponent<Demister>());
                Undress("HelmetHuldr");
                Boot.Frames(40);
                Assert.Null(p.transform.Find("ArmorSetHuldrDemister"));
                Assert.Equal(knives, skills.GetSkillLevel(Skills.SkillType.Knives));
            }
            finally { Undress("HelmetHuldr", "ArmorHuldrChest", "ArmorHuldrLegs"); }

            float eitr = p.GetMaxEitr();
            Dress("HelmetThokufari", "ArmorThokufariChest", "ArmorThokufariLegs");
            try { Assert.Equal(eitr + Plugin.ThokufariEitr.Value, p.GetMaxEitr()); }
            finally { Undress("HelmetThokufari", "ArmorThokufariChest", "ArmorThokufariLegs"); }
        }

        [Fact]
        public void VellfariRefusesTarAtFullResistanceAndShortensItBelow()
        {
            Player p = Boot.Ensure();
            int tared = "Tared".GetStableHashCode();
            float resistance = Plugin.VellfariTarResistance.Value;
            p.GetSEMan().RemoveStatusEffect(tared);
            Dress("HelmetVellfari", "ArmorVellfariChest", "ArmorVellfariLegs");
            try
            {
                Plugin.VellfariTarResistance.Value = 1f;
                Assert.EndsWith("refused", Boot.Do("se Tared"));
                Plugin.VellfariTarResistance.Value = 0.5f;
                Assert.EndsWith("added", Boot.Do("se Tared"));
                Assert.Equal(ObjectDB.instance.GetStatusEffect(tared).m_ttl * 0.5f, p.GetSEMan().GetStatusEffect(tared).m_ttl, 3);
            }
            finally
            {
                Plugin.VellfariTarResistance.Value = resistance;
                p.GetSEMan().RemoveStatusEffect(tared);
                Undress("HelmetVellfari", "ArmorVellfariChest", "ArmorVellfariLegs");
            }
        }

        [Fact]
        public void MirewardenMistComesWithTheFullSetAndGoesWithAPiece()
        {
            Player p = Boot.Ensure();
            Dress("HelmetMirewarden", "ArmorMirewardenChest", "ArmorMirewardenLegs");
            try
            {
                Boot.Frames(200);                   // over 3 s: Plugin.Update polls the glow
                Assert.NotNull(p.GetComponent<MirewardenMistFx>());
                Transform mist = p.transform.Find("MirewardenMist");
                Assert.True(mist.GetComponent<ParticleSystem>().particleCount > 0);
                Assert.True(mist.GetComponentInChildren<Light>(true).enabled);
                Undress("ArmorMirewardenChest");
                Boot.Frames(200 + 240);             // the next poll, then the last puffs fade
                Assert.Null(p.GetComponent<MirewardenMistFx>());
                Assert.Null(p.transform.Find("MirewardenMist"));
            }
            finally { Undress("HelmetMirewarden", "ArmorMirewardenChest", "ArmorMirewardenLegs"); }
        }

        [Fact]
        public void OffHandStaysClosedWhileCrouching()
        {
            Player p = Boot.Ensure();
            Transform finger = p.GetComponentsInChildren<Transform>(true).First(t => t.name == "LeftHandMiddle1");
            Dress("ShieldWood");
            try
            {
                Boot.Frames(10);
                Quaternion standing = finger.localRotation;
                Assert.Equal("crouching", Boot.Do("crouch on"));
                Boot.Frames(30);
                Assert.True(p.IsCrouching());
                Assert.True(Quaternion.Angle(standing, finger.localRotation) < 1f);
                // Without the fix the crouch pose opens the hand.
                Plugin.OffHandGrip = false;
                Boot.Frames(5);
                Assert.True(Quaternion.Angle(standing, finger.localRotation) > 10f);
            }
            finally
            {
                Plugin.OffHandGrip = true;
                Boot.Do("crouch off");
                Undress("ShieldWood");
                Boot.Frames(5);
            }
        }
    }
}
