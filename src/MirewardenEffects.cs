/*
 * Adds two worn-item effects through Harmony patches. A prefix on every AddStatusEffect overload
 * of SEMan refuses the Wet effect for a player whose shoulder slot holds the Mirewarden cloak. A
 * postfix on Character.RPC_Damage lets the local player, while the set bonus effect is on, poison
 * an attacker within range. Both read private game fields through field references that Init
 * builds on first use, and Install must run with the plugin's Harmony instance before either
 * effect works.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ArmorSet
{
    // The Mirewarden effects: the cloak keeps its wearer from getting Wet, and the Mirewarden
    // set bonus poisons attackers. Both are passives keyed off what is worn.
    internal static class MirewardenEffects
    {
        internal const string CloakId = "CapeMirewarden";
        /// <summary>
        /// Stable hashes are compared instead of names: the cloak hash against the shoulder item
        /// hash, and the Wet hash against the added effect's hash.
        /// </summary>
        static readonly int CloakHash = StringExtensionMethods.GetStableHashCode(CloakId);
        static readonly int WetHash = StringExtensionMethods.GetStableHashCode("Wet");
        static readonly string SetEffectName = "SE_Mirewarden_Set";

        static AccessTools.FieldRef<SEMan, Character> _semanCharacter;
        static AccessTools.FieldRef<VisEquipment, int> _shoulderHash;

        /// <summary>
        /// Builds the two private-field accessors once and keeps them. If a field can't be found it
        /// logs and returns false, and callers then leave the game's behaviour unchanged.
        /// </summary>
        static bool Init()
        {
            try {
                if (_semanCharacter == null) _semanCharacter = AccessTools.FieldRefAccess<SEMan, Character>("m_character");
                if (_shoulderHash == null) _shoulderHash = AccessTools.FieldRefAccess<VisEquipment, int>("m_currentShoulderItemHash");
                return true;
            } catch (Exception e) { Plugin.Log.LogWarning("Mirewarden effects unavailable: " + e.Message); return false; }
        }

        internal static bool WearsCloak(Character c)
        {
            if (!(c is Player) || !Init()) return false;
            var eq = c.GetComponent<VisEquipment>();
            // The cloak counts as worn when the shoulder slot's item hash equals the cloak's hash.
            return eq != null && _shoulderHash(eq) == CloakHash;
        }

        /// <summary>True while the Mirewarden set bonus effect is on.</summary>
        internal static bool HasSetBonus(Character c) { return SeNames.Has(c, SetEffectName); }

        internal static void Install(Harmony harmony)
        {
            // AddStatusEffect is overloaded; patch every overload whose first argument is the
            // name hash or the effect, and veto the adds that are Wet.
            int hooked = 0;
            foreach (var m in typeof(SEMan).GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (m.Name != "AddStatusEffect") continue;
                var ps = m.GetParameters();
                // Only overloads whose first parameter is an int hash or a StatusEffect are
                // patched, because BlockWet reads the effect from the first argument.
                if (ps.Length == 0) continue;
                var t0 = ps[0].ParameterType;
                if (t0 != typeof(int) && t0 != typeof(StatusEffect)) continue;
                try {
                    harmony.Patch(m, prefix: new HarmonyMethod(typeof(MirewardenEffects).GetMethod(
                        "BlockWet", BindingFlags.Static | BindingFlags.NonPublic)));
                    hooked++;
                } catch (Exception e) { Plugin.Log.LogWarning("Mirewarden cloak: could not hook " + m + ": " + e.Message); }
            }
            Plugin.Log.LogInfo("Mirewarden cloak: hooked " + hooked + " AddStatusEffect overload(s).");

            // Venom: a damaging hit from an attacker within range poisons the attacker.
            var dm = AccessTools.Method(typeof(Character), "RPC_Damage");
            // A missing RPC_Damage disables only the venom effect; the cloak patch stays in place.
            if (dm != null) {
                try {
                    harmony.Patch(dm, postfix: new HarmonyMethod(typeof(MirewardenEffects).GetMethod(
                        "VenomOnHit", BindingFlags.Static | BindingFlags.NonPublic)));
                    Plugin.Log.LogInfo("Mirewarden venom: hooked Character.RPC_Damage.");
                } catch (Exception e) { Plugin.Log.LogWarning("Mirewarden venom: could not hook RPC_Damage: " + e.Message); }
            } else Plugin.Log.LogWarning("Mirewarden venom: Character.RPC_Damage not found.");
        }

        // ---------- cloak: no Wet ----------
        static bool BlockWet(SEMan __instance, object[] __args, ref StatusEffect __result)
        {
            try {
                if (__args == null || __args.Length == 0) return true;
                int hash;
                // The hash comes directly from an int argument, or from the effect's NameHash.
                // Both the plain reference test and the type's own comparison must pass; otherwise
                // the hash is 0, which is not WetHash.
                if (__args[0] is int) hash = (int)__args[0];
                else { var se = __args[0] as StatusEffect; hash = ((object)se != null && se != null) ? se.NameHash() : 0; }
                if (hash != WetHash || !Init()) return true;
                if (!WearsCloak(_semanCharacter(__instance))) return true;
                // Returning false skips the original add, and the null result tells the caller
                // that nothing was added. Any exception lets the add go through.
                __result = null;                // add refused
                return false;
            } catch (Exception) { return true; }
        }

        // ---------- set bonus: poison the attacker ----------
        static readonly Dictionary<ZDOID, float> LastVenom = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Runs as a postfix, so the hit has already been applied to the wearer.
        /// </summary>
        static void VenomOnHit(Character __instance, HitData hit)
        {
            try {
                var me = __instance as Player;
                // Only hits on the local player are handled.
                if (me == null || me != Player.m_localPlayer || hit == null) return;
                if (hit.GetTotalDamage() <= 0f || !HasSetBonus(me)) return;
                var attacker = hit.GetAttacker();
                if (attacker == null || attacker == me || attacker.IsDead()) return;
                if (Vector3.Distance(attacker.transform.position, me.transform.position) > Plugin.MirewardenVenomRange.Value) return;

                // One proc per attacker per second, so a sweep or an arrow barrage is one proc
                // rather than a stack of them.
                ZDOID id = attacker.GetZDOID();
                float now;
                // Rate limit per attacker with a 1 second window: after a proc at t=10.0, a hit at
                // 10.6 is skipped and a hit at 11.1 procs. The time is stored only when a proc
                // happens.
                if (LastVenom.TryGetValue(id, out now) && Time.time - now < 1.0f) return;
                // Once more than 128 attackers are tracked, entries older than 60 seconds are
                // dropped.
                if (LastVenom.Count > 128) {
                    var stale = new List<ZDOID>();
                    foreach (var kv in LastVenom) if (Time.time - kv.Value > 60f) stale.Add(kv.Key);
                    foreach (var k in stale) LastVenom.Remove(k);
                }
                LastVenom[id] = Time.time;

                var poison = new HitData();
                poison.m_damage.m_poison = Plugin.MirewardenVenomDamage.Value;
                poison.m_point = attacker.GetCenterPoint();
                // The hit direction points from the wearer to the attacker.
                poison.m_dir = (attacker.transform.position - me.transform.position).normalized;
                poison.SetAttacker(me);
                attacker.Damage(poison);                // poison-typed damage; resistances apply
            } catch (Exception e) { Plugin.Log.LogWarning("Mirewarden venom: " + e.Message); }
        }
    }
}
