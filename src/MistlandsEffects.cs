/*
 * Hooks three game methods at runtime to give two status-effect sets their perks. Install looks up
 * each target by reflection and patches it only if it exists in the expected form, logging the
 * outcome. The two stat postfixes swallow their own exceptions. The mist-clearing postfix runs for
 * the local player at most twice a second. It keeps one force-field object, held in static fields,
 * under that player while the Huldr set is worn. It rebuilds that object for a new player object
 * and destroys it when the set comes off. A failure while building it turns mist clearing off for
 * good.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ArmorSet
{
    /// <summary>
    /// The two Mistlands sets' perks, tied to the sets' status effects:
    /// - Huldr: weapon skill levels for knives, bows and crossbows, added in SE_Stats.ModifySkillLevel.
    /// - Þokufari: Eitr from food, added to the eitr argument of Player.GetTotalFoodValue.
    /// - Huldr: clears the mist around the local player with a scaled copy of the Demister's force field
    ///   while the set is worn.
    /// Every hook fails soft: a warning in the log, and the perk stays off.
    /// </summary>
    internal static class MistlandsEffects
    {
        /// <summary>
        /// Status-effect names passed to SeNames to recognise each set.
        /// </summary>
        static readonly string HuldrSet = "SE_Huldr_Set";
        static readonly string ThokufariSet = "SE_Thokufari_Set";

        internal static bool Has(Character c, string setName) => SeNames.Has(c, setName);

        /// <summary>
        /// Each patch is independent, so one missing target leaves the other perks working.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            // The postfixes are private static methods, which this flag set finds by name.
            var bf = BindingFlags.Static | BindingFlags.NonPublic;

            var ms = AccessTools.Method(typeof(SE_Stats), "ModifySkillLevel");
            // The postfix binds arguments by position (__0, __1), so the target must have exactly
            // two parameters.
            if (ms != null && ms.GetParameters().Length == 2)
            {
                harmony.Patch(ms, postfix: new HarmonyMethod(typeof(MistlandsEffects).GetMethod("HuldrSkills", bf)));
                Plugin.Log.LogInfo("Huldr: hooked SE_Stats.ModifySkillLevel (knives, bows, crossbows).");
            }
            else Plugin.Log.LogWarning("Huldr: SE_Stats.ModifySkillLevel not found; no weapon skill bonus.");

            MethodInfo gfv = null;
            foreach (var m in typeof(Player).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (m.Name != "GetTotalFoodValue") continue;
                var ps = m.GetParameters();
                // Picks the overload whose third parameter is a ref or out float, the one that
                // AddEitr's __2 writes to.
                if (ps.Length >= 3 && ps[2].ParameterType == typeof(float).MakeByRefType()) { gfv = m; break; }
            }
            if (gfv != null)
            {
                harmony.Patch(gfv, postfix: new HarmonyMethod(typeof(MistlandsEffects).GetMethod("AddEitr", bf)));
                Plugin.Log.LogInfo("Þokufari eitr: hooked Player.GetTotalFoodValue.");
            }
            else Plugin.Log.LogWarning("Þokufari eitr: Player.GetTotalFoodValue with an eitr value not found; no eitr bonus.");

            var upd = AccessTools.Method(typeof(Player), "Update");
            // No warning here: without Update, mist clearing simply never runs.
            if (upd != null)
            {
                harmony.Patch(upd, postfix: new HarmonyMethod(typeof(MistlandsEffects).GetMethod("PlayerUpdate", bf)));
                Plugin.Log.LogInfo("Huldr mist clearing: hooked Player.Update.");
            }
        }

        /// <summary>
        /// __0 is the skill type and __1 the level passed by reference, raised after the original
        /// has run; with 20 passed for Bows and a configured 10, the caller sees 30.
        /// </summary>
        static void HuldrSkills(SE_Stats __instance, Skills.SkillType __0, ref float __1)
        {
            // Errors are dropped without setting a flag, so the bonus is only skipped for that
            // call.
            try
            {
                // Only the Huldr set's own status effect adds levels; other SE_Stats pass through
                // unchanged.
                if (__instance == null || !SeNames.Starts(__instance, HuldrSet)) return;
                if (__0 == Skills.SkillType.Knives) __1 += Plugin.HuldrKnivesSkill.Value;
                else if (__0 == Skills.SkillType.Bows) __1 += Plugin.HuldrBowsSkill.Value;
                else if (__0 == Skills.SkillType.Crossbows) __1 += Plugin.HuldrCrossbowsSkill.Value;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// __2 is the third parameter that Install checked to be a ref float; the configured bonus
        /// is added to the value the original produced, so 60 becomes 85 with a bonus of 25.
        /// </summary>
        static void AddEitr(Player __instance, ref float __2)
        {
            try { if (Has(__instance, ThokufariSet)) __2 += Plugin.ThokufariEitr.Value; }
            catch (Exception) { }
        }

        /// <summary>
        /// The current local player's force-field object, together with the player it was built
        /// for.
        /// </summary>
        static GameObject _mistGo;
        static Player _mistOwner;
        /// <summary>
        /// Time.time of the next allowed check; it starts at 0, so the first call runs.
        /// </summary>
        static float _nextCheck;
        /// <summary>
        /// Set after a build failure and never cleared.
        /// </summary>
        static bool _failed;

        static void PlayerUpdate(Player __instance)
        {
            if (_failed || __instance == null || __instance != Player.m_localPlayer || Time.time < _nextCheck) return;
            _nextCheck = Time.time + 0.5f;
            try
            {
                // A radius factor of 0 or less turns the perk off, the same as removing the set.
                bool want = Plugin.HuldrMistRadius.Value > 0f && Has(__instance, HuldrSet);
                if (want)
                {
                    // The object is a child of the player, so it is destroyed with that player and
                    // then compares equal to null; the owner check, made with UnityEngine.Object
                    // equality, catches a new local player.
                    if (_mistGo == null || _mistOwner != (UnityEngine.Object)__instance)
                    {
                        if (_mistGo != null) UnityEngine.Object.Destroy(_mistGo);
                        _mistGo = MakeDemister(__instance);
                        _mistOwner = __instance;
                    }
                }
                else if (_mistGo != null)
                {
                    UnityEngine.Object.Destroy(_mistGo);
                    _mistGo = null;
                }
            }
            catch (Exception e)
            {
                _failed = true;
                Plugin.Log.LogWarning("Huldr mist clearing turned off: " + e.GetType().Name + ": " + e.Message);
            }
        }

        // A copy of the Demister's mist force field, its range scaled by the configured factor, on a game
        // object following the player.
        static GameObject MakeDemister(Player p)
        {
            // Searches two places for the force field: first the ball prefab held by the Demister
            // item's equip status effect, read by field name from whatever type that effect has,
            // then the scene prefab looked up by name.
            GameObject ball = null;
            var demArmor = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab("Demister") : null;
            var se = demArmor != null ? demArmor.GetComponent<ItemDrop>().m_itemData.m_shared.m_equipStatusEffect : null;
            if (se != null)
            {
                var f = se.GetType().GetField("m_ballPrefab",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                ball = f != null ? f.GetValue(se) as GameObject : null;
            }
            if (ball == null && ZNetScene.instance != null) ball = ZNetScene.instance.GetPrefab("demister_ball");
            var src = ball != null ? ball.GetComponentInChildren<ParticleSystemForceField>(true) : null;
            // Thrown to PlayerUpdate, which turns mist clearing off.
            if (src == null) throw new Exception("the Wisplight's mist force field was not found");

            var go = new GameObject("ArmorSetHuldrDemister");
            // Kept inactive during setup, so the force field and Demister first become active with
            // the copied values.
            go.SetActive(false);   // until the force field has been set up
            go.transform.SetParent(p.transform, false);
            go.transform.localPosition = new Vector3(0f, 1.2f, 0f);

            var ff = go.AddComponent<ParticleSystemForceField>();
            // Copies every readable and writable public property declared on
            // ParticleSystemForceField itself; a property that throws is skipped and keeps its
            // default.
            foreach (var pi in typeof(ParticleSystemForceField).GetProperties(BindingFlags.Instance | BindingFlags.Public))
            {
                if (!pi.CanRead || !pi.CanWrite || pi.DeclaringType != typeof(ParticleSystemForceField)) continue;
                try { pi.SetValue(ff, pi.GetValue(src, null), null); }
                catch (Exception) { }
            }
            float vanillaEnd = src.endRange;
            // Scales the outer range by the configured factor: an endRange of 6 with a factor of
            // 1.5 gives 9.
            ff.endRange = vanillaEnd * Plugin.HuldrMistRadius.Value;
            // The inner range may not exceed the outer one; with a factor of 0.5, an end of 6
            // becomes 3 and a larger start is cut to 3.
            ff.startRange = Mathf.Min(src.startRange, ff.endRange);

            // Copies the Demister component's value fields and points it at the new force field.
            var demSrc = src.GetComponent<Demister>();
            if (demSrc != null)
            {
                var dem = go.AddComponent<Demister>();
                // Fields typed ParticleSystemForceField point to the new copy, value-type fields
                // are copied, and other reference fields keep their defaults.
                foreach (var f in typeof(Demister).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    try
                    {
                        if (f.FieldType == typeof(ParticleSystemForceField)) f.SetValue(dem, ff);
                        else if (f.FieldType.IsValueType) f.SetValue(dem, f.GetValue(demSrc));
                    }
                    catch (Exception) { }
                }
            }
            go.SetActive(true);
            Plugin.Log.LogInfo("Huldr mist clearing: radius " + ff.endRange.ToString("0.0") + " m (the Wisplight's is "
                + vanillaEnd.ToString("0.0") + " m)" + (demSrc != null ? "" : ", no Demister component found (force field only)") + ".");
            return go;
        }
    }
}
