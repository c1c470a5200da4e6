/*
 * Poll is called repeatedly and throttles itself to one check every 0.25 seconds, rereading the
 * marker file only every 3 seconds. While the marker is on, it measures the player's speed from
 * the change in position and builds a combination name from the equipped chest and legs items plus
 * the crouch toggle. Once the same name has held for 1.5 seconds with the player standing still,
 * it asks ReviewShots.Dump to write the captures and appends a log entry.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace ArmorSet
{
    // While a marker file exists, waits until the player has stood still for a moment in
    // a chest and legs combination and writes a review dump for it, once per combination
    // and pose. The marker is checked every few seconds:
    //
    //   echo on > C:\PeltaLixArmor\debug\agent\passive_dump.on
    internal static class PassiveDump
    {
        private const string Root = @"C:\PeltaLixArmor\debug";

        private static readonly HashSet<string> Done = new HashSet<string>();

        private static float _next;

        private static float _nextFile;

        /// <summary>
        /// Time at which _cur was first seen while the player stood still.
        /// </summary>
        private static float _since;

        /// <summary>
        /// Time of the previous poll, used to derive dt.
        /// </summary>
        private static float _lastT;

        private static bool _on;

        /// <summary>
        /// Combination currently waiting out the still period; null restarts the wait.
        /// </summary>
        private static string _cur;

        private static Vector3 _last;

        /// <summary>
        /// Crouch field found by reflection and looked up only once; when it is missing, crouch
        /// reads as false.
        /// </summary>
        private static FieldInfo _fCrouch;

        private static bool _fTried;

        public static void Poll()
        {
            Player player = Player.m_localPlayer;
            if (player == null) { return; }
            float now = Time.unscaledTime;
            if (now < _next) { return; }
            // dt is clamped to 0.01 so the speed calculation never divides by zero.
            float dt = Mathf.Max(0.01f, now - _lastT);
            _lastT = now; _next = now + 0.25f;
            if (now >= _nextFile)
            {
                _nextFile = now + 3f;
                try { _on = File.Exists(Path.Combine(Root, "agent", "passive_dump.on")); } catch (Exception) { _on = false; }
            }
            if (!_on) { return; }

            Vector3 pos = player.transform.position;
            // Moving 0.05 over a 0.25 second poll gives a speed of 0.2, above 0.15, so the player
            // counts as moving.
            float speed = (pos - _last).magnitude / dt;
            _last = pos;
            if (!_fTried) { _fTried = true; _fCrouch = typeof(Player).GetField("m_crouchToggled", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance); }
            bool crouch = false;
            try { if (_fCrouch != null) { crouch = (bool)_fCrouch.GetValue(player); } } catch (Exception) { }

            var names = new List<string>();
            foreach (ItemDrop.ItemData it in player.GetInventory().GetAllItems())
            {
                if (!it.m_equipped || it.m_dropPrefab == null) { continue; }
                ItemDrop.ItemData.ItemType ty = it.m_shared.m_itemType;
                if (ty == ItemDrop.ItemData.ItemType.Chest || ty == ItemDrop.ItemData.ItemType.Legs)
                {
                    names.Add(it.m_dropPrefab.name.Replace("Armor", ""));
                }
            }

            if (names.Count == 0) { _cur = null; return; }
            names.Sort(StringComparer.Ordinal);
            // Prefab names lose "Armor" and are sorted ordinally, so equip order does not matter;
            // for example, LegsB and ChestA give ChestA+LegsB_idle.
            string folder = string.Join("+", names.ToArray()) + (crouch ? "_crouch" : "_idle");
            // Moving, or a combination already written, clears _cur so the 1.5 second wait starts
            // over.
            if (speed > 0.15f || Done.Contains(folder))
            {
                _cur = null; return;
            }
            if (_cur != folder) { _cur = folder; _since = now; return; }
            if (now - _since < 1.5f) { return; }

            // The combination is marked done before writing, so a failed dump is not retried; Done
            // is kept only in memory.
            Done.Add(folder);
            _cur = null;
            var log = new List<string>();
            try
            {
                string dir = Path.Combine(Root, "passive");
                Directory.CreateDirectory(dir);
                ReviewShots.Dump(player, dir, folder, log);
                // The header line is placed ahead of the lines ReviewShots added, then everything
                // is appended to log.txt.
                log.Insert(0, DateTime.Now.ToString("HH:mm:ss") + " " + folder + " (plugin 1.0.0)");
                File.AppendAllLines(Path.Combine(dir, "log.txt"), log.ToArray());
                Plugin.Log.LogInfo("Passive dump: " + folder + " written.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Passive dump: " + e.Message); }
        }
    }
}
