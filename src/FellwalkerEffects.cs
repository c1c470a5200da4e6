/*
 * Provides the armor set's two effects. One is a status effect that caps fall speed and scales
 * fall damage, registered with the Jotunn item manager. The other is a stamina bonus added by a
 * Harmony postfix on the player's food totals while the set effect is present. Both reach game
 * members by reflection, so a missing field or method is logged and everything else carries on.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ArmorSet
{
    internal static class FellwalkerEffects
    {
        // Looked up by name; where the game has no such member, Resistant is used instead.
        internal static HitData.DamageModifier SlightlyResistant() =>
            Enum.TryParse("SlightlyResistant", out HitData.DamageModifier m) ? m : HitData.DamageModifier.Resistant;

        internal static StatusEffect CreateGlideEffect(Sprite icon)
        {
            var glide = ScriptableObject.CreateInstance<SE_Stats>();
            glide.name = "SE_FellwalkerGlide";
            glide.m_name = "Drake Wing";
            glide.m_tooltip = "The wing catches the air: you fall slower and take half fall damage.";
            glide.m_icon = icon;
            // Fields set by name; the fall damage modifier is written as the delta from 1.
            bool fast = SetField(glide, "m_maxMaxFallSpeed", Plugin.FellwalkerGlideFallSpeed.Value);
            // For example, a configured fall damage of 0.5 is stored as -0.5.
            bool soft = SetField(glide, "m_fallDamageModifier", Plugin.FellwalkerGlideFallDamage.Value - 1f);
            Plugin.Log.LogInfo("Fellwalker cloak: fall speed cap " + Plugin.FellwalkerGlideFallSpeed.Value + " m/s (" + (fast ? "set" : "FIELD MISSING") + "), fall damage x" + Plugin.FellwalkerGlideFallDamage.Value + " (" + (soft ? "set" : "FIELD MISSING") + ").");
            // The same instance that is registered here is returned to the caller.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(glide, fixReference: false));
            return glide;
        }

        private static bool SetField(object o, string name, float value)
        {
            FieldInfo f = o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            // Only float fields are written, so a field of another type reports false just like a
            // missing one.
            if (f == null || f.FieldType != typeof(float)) return false;
            f.SetValue(o, value);
            return true;
        }

        internal static bool HasSetBonus(Character c) => SeNames.Has(c, SetEffectName);

        // The set bonus is stamina: a postfix on Player.GetTotalFoodValue adds the configured
        // bonus to its stamina output while the set bonus is active.
        internal static void Install(Harmony harmony)
        {
            // The hook is skipped (and logged) unless a matching GetTotalFoodValue is found.
            MethodInfo target = null;
            foreach (MethodInfo m in typeof(Player).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                if (m.Name == "GetTotalFoodValue")
                {
                    var ps = m.GetParameters();
                    // The first overload whose second parameter is a float passed by reference is
                    // chosen; AddStamina's __1 binds to that second argument by position.
                    if (ps.Length >= 2 && ps[1].ParameterType == typeof(float).MakeByRefType()) { target = m; break; }
                }
            if (target == null) { Plugin.Log.LogWarning("Fellwalker stamina: Player.GetTotalFoodValue not found; no stamina bonus."); return; }
            harmony.Patch(target, postfix: new HarmonyMethod(typeof(FellwalkerEffects).GetMethod(nameof(AddStamina), BindingFlags.NonPublic | BindingFlags.Static)));
            Plugin.Log.LogInfo("Fellwalker stamina: hooked Player.GetTotalFoodValue.");
        }

        /// <summary>
        /// Runs after the original method, so the bonus is added on top of whatever stamina value
        /// it produced.
        /// </summary>
        private static void AddStamina(Player __instance, ref float __1)
        {
            try
            {
                // Exceptions are swallowed so a failure here never breaks the patched method.
                if (HasSetBonus(__instance)) __1 += Plugin.FellwalkerStamina.Value;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Static field initializers run before any static method, so HasSetBonus sees this value
        /// even though the field is declared last.
        /// </summary>
        private static readonly string SetEffectName = "SE_Fellwalker_Set";
    }
}
