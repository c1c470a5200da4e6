/*
 * Caches each status effect's name in a weak table keyed by the instance, so an entry lives only
 * as long as its effect; Has scans a character's active effects for an ordinal name prefix.
 */
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ArmorSet
{
    // Status effect names, cached per status effect instance.
    internal static class SeNames
    {
        static readonly ConditionalWeakTable<StatusEffect, string> Names = new ConditionalWeakTable<StatusEffect, string>();
        static readonly ConditionalWeakTable<StatusEffect, string>.CreateValueCallback Read = se => se.name ?? "";

        internal static string Of(StatusEffect se)
        {
            if (se == null) return "";
            // The callback runs once per instance; a null name, a null manager or any failure
            // gives an empty string or false.
            try { return Names.GetValue(se, Read); }
            catch (Exception) { return ""; }
        }

        internal static bool Starts(StatusEffect se, string prefix)
        {
            return se != null && Of(se).StartsWith(prefix, StringComparison.Ordinal);
        }

        internal static bool Has(Character c, string prefix)
        {
            var sm = c != null ? c.GetSEMan() : null;
            if (sm == null) return false;
            foreach (var se in sm.GetStatusEffects())
                if (Starts(se, prefix)) return true;
            return false;
        }
    }
}
