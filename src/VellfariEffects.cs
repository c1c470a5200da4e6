/*
 * Protects characters wearing the full Vellfari set from the tar effect by patching every
 * SEMan.AddStatusEffect overload with Harmony. Install must run first: it caches the SEMan owner
 * field and attaches a prefix and postfix pair, chosen by whether the overload takes a hash or an
 * effect object. At full configured resistance the prefixes cancel the call and return null. At
 * partial resistance the postfixes cut the applied effect's remaining time. Every hook swallows
 * exceptions, so any failure falls back to normal application.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Jotunn.Extensions;
using UnityEngine;

namespace ArmorSet
{
    /// <summary>Coded Vellfari Set effects. Currently: tar (Tared) resistance — hook-driven, not a VFX trick.</summary>
    internal static class VellfariEffects
    {
        private static readonly string SetEffectName = "SE_Vellfari_Set";
        private static readonly int TaredHash = "Tared".GetStableHashCode();
        /// <summary>
        /// Set by Install. If the lookup fails it stays null, so Protected always returns false and
        /// no hook blocks or shortens anything.
        /// </summary>
        private static FieldInfo _character;

        internal static bool HasSetBonus(Character c) => SeNames.Has(c, SetEffectName);

        private static bool Protected(SEMan seman)
        {
            if (seman == null || _character == null) return false;
            return HasSetBonus(_character.GetValue(seman) as Character);
        }

        internal static void Install(Harmony harmony)
        {
            _character = AccessTools.Field(typeof(SEMan), "m_character");
            if (_character == null)
            {
                Plugin.Log.LogWarning("Vellfari tar resistance: SEMan.m_character not found; no tar resistance.");
                return;
            }
            int hooked = 0;
            // Scans public and private instance methods so every overload is found. Only those
            // returning StatusEffect get patched.
            foreach (MethodInfo m in typeof(SEMan).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name != "AddStatusEffect" || m.ReturnType != typeof(StatusEffect)) continue;
                ParameterInfo[] ps = m.GetParameters();
                if (ps.Length < 1) continue;
                string prefix = null, postfix = null;
                // The first parameter decides the hook pair: an int means the effect arrives as a
                // name hash, compared with TaredHash.
                if (ps[0].ParameterType == typeof(int)) { prefix = "PrefixHash"; postfix = "PostfixHash"; }
                else if (ps[0].ParameterType == typeof(StatusEffect)) { prefix = "PrefixSE"; postfix = "PostfixSE"; }
                else continue;

                harmony.Patch(m,
                    prefix: new HarmonyMethod(typeof(VellfariEffects).GetMethod(prefix, BindingFlags.Static | BindingFlags.NonPublic)),
                    postfix: new HarmonyMethod(typeof(VellfariEffects).GetMethod(postfix, BindingFlags.Static | BindingFlags.NonPublic)));
                hooked++;
            }
            Plugin.Log.LogInfo($"Vellfari tar resistance: hooked {hooked} SEMan.AddStatusEffect overload(s).");
        }

        /// <summary>
        /// Checks the plain name, the clone name and the localisation key, so copied instances of
        /// the tar effect are also caught.
        /// </summary>
        private static bool IsTared(StatusEffect se) =>
            se != null && (SeNames.Of(se) == "Tared" || SeNames.Of(se) == "Tared(Clone)" || se.m_name == "$se_tared_name");

        // ---- prefix: fully resist Tared (return null = no application) ----
        private static bool PrefixHash(SEMan __instance, int __0, ref StatusEffect __result)
        {
            try
            {
                // Any value from 0.999 up counts as full immunity. Lower values let the effect
                // apply and leave it to the postfix.
                if (__0 == TaredHash && Plugin.VellfariTarResistance.Value >= 0.999f && Protected(__instance))
                {
                    __result = null;
                    return false; // skip original so the SE is never added
                }
            }
            catch (Exception) { }
            // Returning true runs the original method, so the effect applies normally.
            return true;
        }

        private static bool PrefixSE(SEMan __instance, StatusEffect __0, ref StatusEffect __result)
        {
            try
            {
                if (IsTared(__0) && Plugin.VellfariTarResistance.Value >= 0.999f && Protected(__instance))
                {
                    __result = null;
                    return false;
                }
            }
            catch (Exception) { }
            return true;
        }

        // ---- postfix: partial resist — shorten the applied Tared duration ----
        private static void PostfixHash(SEMan __instance, int __0, StatusEffect __result)
        {
            if (__0 == TaredHash) Shorten(__instance, __result);
        }

        private static void PostfixSE(SEMan __instance, StatusEffect __0, StatusEffect __result)
        {
            if (IsTared(__0)) Shorten(__instance, __result);
        }

        private static void Shorten(SEMan seman, StatusEffect se)
        {
            try
            {
                float r = Plugin.VellfariTarResistance.Value;
                if (se == null || r <= 0f || r >= 0.999f) return; // nothing applied, or fully handled by prefix
                if (!Protected(seman)) return;
                // Example: with r = 0.4, a 10 s effect drops to 6 s. With r = 0.9, a 1 s effect
                // would become 0.1 s, but the floor keeps it at 0.5 s.
                se.m_ttl = Math.Max(0.5f, se.m_ttl * (1f - r));
            }
            catch (Exception) { }
        }
    }
}
