/*
 * Installs the armour set's two bonuses as Harmony patches, each applying only to players who
 * carry the status effect named SE_Glodvard_Set. A postfix on the player's food total adds the
 * configured health amount to it. A prefix on Character.Damage raises a hit's damage when its
 * attacker is a set wearer, scaling it by how far below full health that attacker is. Each target
 * method is found by reflection, and if it is missing the bonus is logged and skipped. Both
 * patches swallow their own exceptions, so a failure leaves the game's values unchanged.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace ArmorSet;

internal static class GlodvardEffects
{
    private static readonly string SetEffectName = "SE_Glodvard_Set";
    internal static bool HasSetBonus(Character c) => SeNames.Has(c, SetEffectName);

    internal static void Install(Harmony harmony)
    {
        // Health: a postfix on the food total adds the set's bonus on top.
        var foodValue = FindMethod(typeof(Player), "GetTotalFoodValue");
        if (foodValue == null)
        {
            Plugin.Log.LogWarning("Glodvard health: Player.GetTotalFoodValue not found; no health bonus.");
        }
        else
        {
            harmony.Patch(foodValue,
                postfix: new HarmonyMethod(typeof(GlodvardEffects).GetMethod(nameof(AddHealth), BindingFlags.Static | BindingFlags.NonPublic)));
            Plugin.Log.LogInfo("Glodvard health: hooked Player.GetTotalFoodValue.");
        }

        // Fury: damage dealt by a wearer grows as the wearer's health falls, reaching the full bonus
        // at the configured health fraction.
        var damage = AccessTools.Method(typeof(Character), nameof(Character.Damage), new[] { typeof(HitData) });
        if (damage == null)
        {
            Plugin.Log.LogWarning("Glodvard fury: Character.Damage(HitData) not found; no damage bonus.");
        }
        else
        {
            harmony.Patch(damage,
                prefix: new HarmonyMethod(typeof(GlodvardEffects).GetMethod(nameof(Fury), BindingFlags.Static | BindingFlags.NonPublic)));
            Plugin.Log.LogInfo("Glodvard fury: hooked Character.Damage.");
        }
    }

    /// <summary>
    /// __0 is the float that FindMethod requires as the patched method's first parameter, passed by
    /// reference.
    /// </summary>
    private static void AddHealth(Player __instance, ref float __0)
    {
        try
        {
            if (HasSetBonus(__instance)) __0 += Plugin.GlodvardHealth.Value;
        }
        catch (Exception) { }
    }

    private static void Fury(Character __instance, HitData hit)
    {
        try
        {
            if (hit == null) return;
            Player p = hit.GetAttacker() as Player;
            // Only a player wearing the set counts, and a player's hits on themselves are ignored.
            if (p == null || p == __instance || !HasSetBonus(p)) return;
            float health = p.GetHealth();
            float hpFactor = Mathf.Clamp01(health / Mathf.Max(p.GetMaxHealth(), 1f));
            float lowest = Plugin.GlodvardFuryLowHealth.Value;
            // The bonus grows from zero at full health to its maximum at the low-health fraction.
            // With a maximum of 0.5, a low fraction of 0.25 and health at 50 of 100, mult = 1 +
            // 0.5 × 0.5/0.75 ≈ 1.33, and from 25 health down it is 1.5.
            float mult = 1f + Plugin.GlodvardFuryMax.Value *
                Mathf.Clamp01((1f - hpFactor) / Mathf.Max(1f - lowest, 0.01f));
            // At full health mult is exactly 1, so the damage is left alone.
            if (mult > 1.0001f) hit.m_damage.Modify(mult);
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns the first instance method with this name that has at least two parameters, the first
    /// being a float passed by reference, or null.
    /// </summary>
    private static MethodInfo FindMethod(Type t, string name)
    {
        // The overload whose first parameter is a float passed by reference.
        MethodInfo found = null;
        foreach (var m in t.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (m.Name != name) continue;
            var ps = m.GetParameters();
            if (ps.Length >= 2 && ps[0].ParameterType == typeof(float).MakeByRefType()) { found = m; break; }
        }
        return found;
    }
}
