/*
 * Install stores the list of item ids and subscribes Apply once to Jotunn's
 * ItemManager.OnItemsRegistered. Apply looks up each id's crafting recipe in ObjectDB and picks
 * stock candidate items by the tier key found in the id. It copies the upgrade-only requirements
 * from the first candidate that has any and appends them to the modded recipe. A line for each id
 * is collected into a report, and a single warning is logged the first time any piece finds
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
namespace ArmorSet
{
    // Gives selected armor pieces the idol (upgrade) requirements of the matching vanilla piece of the same tier,
    // so they can be upgraded at the Forge of Potential like the vanilla pieces.
    internal static class Upgraders
    {
        /// <summary>
        /// A key matches when it appears anywhere in an item id, and the first matching entry in
        /// enumeration order wins; Thokufari and Huldr use the same stock pieces.
        /// </summary>
        private static readonly Dictionary<string, string[]> Tier = new Dictionary<string, string[]>
        {
            { "NorseBone", new[] { "HelmetLeather", "ArmorLeatherChest", "ArmorLeatherLegs", "CapeDeerHide" } },
            { "NoreBlackForest", new[] { "HelmetBronze", "ArmorBronzeChest", "ArmorBronzeLegs", "CapeTrollHide", "HelmetTrollLeather" } },
            { "Mirewarden", new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs", "HelmetRoot", "ArmorRootChest" } },
            { "Fellwalker", new[] { "HelmetDrake", "ArmorWolfChest", "ArmorWolfLegs", "CapeWolf" } },
            { "Vellfari", new[] { "HelmetPadded", "ArmorPaddedCuirass", "ArmorPaddedGreaves", "CapeLinen", "CapeLox" } },
            { "Thokufari", new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeFeather" } },
            { "Huldr", new[] { "HelmetCarapace", "ArmorCarapaceChest", "ArmorCarapaceLegs", "CapeFeather" } },
            { "Glodvard", new[] { "HelmetFlametal", "ArmorFlametalChest", "ArmorFlametalLegs", "CapeAsh", "CapeAsksvin" } },
        };

        private static List<string> _ids;
        /// <summary>
        /// _hooked keeps the event handler from being added twice, and _warned limits the
        /// missed-piece warning to once even if Apply runs again.
        /// </summary>
        private static bool _hooked, _warned;

        internal static void Install(List<string> ids)
        {
            // A later Install replaces the list used by future Apply runs without adding another
            // handler.
            _ids = ids;
            if (_hooked) return;
            _hooked = true;
            ItemManager.OnItemsRegistered += Apply;
        }

        private static Recipe Find(ObjectDB db, string itemName)
        {
            // Recipes with no resources are passed over, so an empty recipe for the same item
            // cannot hide a real one.
            foreach (Recipe r in db.m_recipes)
                if (r != null && r.m_item != null && r.m_item.name == itemName && r.m_resources != null && r.m_resources.Length > 0)
                    return r;
            return null;
        }

        private static string[] Candidates(string id)
        {
            foreach (KeyValuePair<string, string[]> tier in Tier)
            {
                if (!id.EndsWith(tier.Key) && !id.Contains(tier.Key)) continue;
                List<string> c = new List<string>(tier.Value);
                // The piece type comes from the id's prefix or suffix, and anything that is not a
                // helmet, cape or legs is treated as a chest; for example, an id starting with
                // "Cape" and containing "Vellfari" gives CapeLinen, HelmetPadded,
                // ArmorPaddedCuirass, ArmorPaddedGreaves, CapeLox.
                string part =
                    id.StartsWith("Helmet") ? c.FirstOrDefault(n => n.StartsWith("Helmet")) :
                    id.StartsWith("Cape") ? c.FirstOrDefault(n => n.StartsWith("Cape")) :
                    id.EndsWith("Legs") ? c.FirstOrDefault(n => n.EndsWith("Legs") || n.EndsWith("Greaves")) :
                    c.FirstOrDefault(n => n.EndsWith("Chest") || n.EndsWith("Cuirass"));
                // The rest of the tier stays behind it as fallbacks, in case the matching piece
                // has no recipe or no idol.
                if (part != null) { c.Remove(part); c.Insert(0, part); } // same-part piece first
                return c.ToArray();
            }
            // An id with no tier key gets no candidates and is reported as a miss.
            return new string[0];
        }

        private static void Apply()
        {
            ObjectDB db = ObjectDB.instance;
            if (db == null || db.m_recipes == null || _ids == null) return;
            List<string> report = new List<string>();
            int missed = 0;
            foreach (string id in _ids)
            {
                try
                {
                    Recipe recipe = Find(db, id);
                    if (recipe == null) { report.Add(id + ": no recipe"); continue; }
                    // Skipping recipes that already have an upgrade requirement makes repeated
                    // Apply runs safe, because requirements are never appended twice.
                    if (recipe.m_resources.Any(r => r != null && r.m_upgraderResource))
                    {
                        report.Add(id + ": already has an idol");
                        continue;
                    }
                    List<Piece.Requirement> found = null;
                    string from = null;
                    foreach (string candidate in Candidates(id))
                    {
                        Recipe vanilla = Find(db, candidate);
                        if (vanilla == null) continue;
                        List<Piece.Requirement> idols = new List<Piece.Requirement>();
                        foreach (Piece.Requirement r in vanilla.m_resources)
                            if (r != null && r.m_upgraderResource && r.m_resItem != null) idols.Add(Copy(r));
                        // Requirements are taken from one candidate only, the first that has any.
                        if (idols.Count > 0) { found = idols; from = candidate; break; }
                    }
                    if (found == null) { missed++; report.Add(id + ": NO idol found"); continue; }
                    // The existing requirements are kept and the copies are added after them in a
                    // new array.
                    recipe.m_resources = recipe.m_resources.Concat(found).ToArray();
                    report.Add(id + ": " + string.Join(", ", found.Select(r => r.m_resItem.name + " x" + r.m_amount + " (+" + r.m_amountPerLevel + "/level)").ToArray()) + " from " + from);
                }
                catch (Exception e)
                {
                    // An exception counts as a miss, and the loop carries on with the remaining
                    // ids.
                    missed++;
                    report.Add(id + ": " + e.GetType().Name + " " + e.Message);
                }
            }
            if (missed > 0 && !_warned)
            {
                _warned = true;
                Plugin.Log.LogWarning("Forge of Potential: " + missed + " armor piece(s) found no idol requirement to copy; they cannot be upgraded there.");
            }
            // The report is written only if that folder already exists, and any write error is
            // ignored.
            try { if (Directory.Exists(@"C:\PeltaLixArmor\debug\agent")) File.WriteAllLines(@"C:\PeltaLixArmor\debug\agent\upgraders_report.txt", report.ToArray()); } catch (Exception) { }
        }

        /// <summary>
        /// Copies every instance field, public or not, so the modded recipe gets its own
        /// Requirement objects; reference fields such as m_resItem still point to the same objects.
        /// </summary>
        private static Piece.Requirement Copy(Piece.Requirement src)
        {
            Piece.Requirement r = new Piece.Requirement();
            foreach (FieldInfo f in typeof(Piece.Requirement).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                f.SetValue(r, f.GetValue(src));
            return r;
        }
    }
}
