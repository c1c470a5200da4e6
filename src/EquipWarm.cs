/*
 * Fits armor and cape pieces from a fixed list of set names before the player equips them. It
 * calls the private VisEquipment.AttachArmor through reflection so that the AttachArmor postfix
 * does the fitting, then hides and destroys the objects the call made. Poll is meant to be called
 * repeatedly from a host MonoBehaviour. On the first call for a new local player it refreshes the
 * visuals, fits the carried pieces (or all known pieces) in one go and arms a scan timer; each
 * later scan fits at most one piece. Warmed and Failed are shared by all paths, so no piece is
 * fitted twice or retried after failing.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace ArmorSet
{
    // Fits set pieces ahead of use: at spawn the carried pieces (or every known piece),
    // afterwards one not yet fitted carried piece at a time.
    internal static class EquipWarm
    {
        /// <summary>
        /// Stable hashes of fitted pieces, filled only through Note; the set is never cleared, so a
        /// piece fitted once is skipped for the rest of the session, even for a later player.
        /// </summary>
        private static readonly HashSet<int> Warmed = new HashSet<int>();
        /// <summary>
        /// A prefab qualifies when its name starts with Armor or Cape and contains any of these
        /// substrings.
        /// </summary>
        private static readonly string[] Sets = { "NorseBone", "NoreBlackForest", "Mirewarden", "Fellwalker", "Vellfari", "Huldr", "Thokufari", "Glodvard" };

        /// <summary>
        /// Called by the AttachArmor postfix with its itemHash; FitNow passes the name's
        /// GetStableHashCode as that hash, so entries match the name checks below.
        /// </summary>
        internal static void Note(int itemHash) { Warmed.Add(itemHash); }

        /// <summary>
        /// The player the spawn warm-up last ran for; a null local player clears it, so the next
        /// player that appears is warmed up again.
        /// </summary>
        private static Player _for;
        /// <summary>
        /// Set once the spawn warm-up has finished; the one-piece scans wait for it.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Unscaled time of the next scan: 3 s after spawn, then 1 s after a scan that found
        /// nothing, or 0.25 s after a scan that fitted a piece.
        /// </summary>
        private static float _nextScan;

        // On a new local player, rebuild the visuals and fit the pieces once; then keep
        // scanning the inventory for pieces that have not been fitted yet.
        private static readonly HashSet<string> Failed = new HashSet<string>();
        public static void Poll(MonoBehaviour host, bool testBusy = false)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { _for = null; return; }
            if (p != _for)
            {
                _for = p; _ready = false;
                float alpha0 = ScreenAlpha();
                System.Diagnostics.Stopwatch warmTime = System.Diagnostics.Stopwatch.StartNew();
                int n = 0;
                try
                {
                    VisEquipment vis = p.GetComponent<VisEquipment>();
                    MethodInfo upd = AccessTools.Method(typeof(VisEquipment), "UpdateVisuals");
                    // UpdateVisuals is invoked only when it takes no parameters; Invoke wraps
                    // errors, so the log shows the inner exception's message.
                    if (vis != null && upd != null && upd.GetParameters().Length == 0) upd.Invoke(vis, null);
                }
                catch (Exception e) { Plugin.Log.LogWarning("Equip warm-up: visuals: " + (e.InnerException ?? e).Message); }
                // n counts the pieces queued for fitting, not the ones that succeeded.
                try { n = WarmCarried(p, Plugin.FitAllAtLogin); }
                catch (Exception e) { Plugin.Log.LogWarning("Equip warm-up: " + e.Message); }
                _ready = true; _nextScan = Time.unscaledTime + 3f;
                // The frame-by-frame loading-screen report runs only when a fixed debug directory
                // exists.
                if (System.IO.Directory.Exists(@"C:\PeltaLixArmor\debug\agent")) host.StartCoroutine(Report(n, warmTime.ElapsedMilliseconds, alpha0));
                return;
            }
            // testBusy returns only after the spawn branch, so the warm-up itself still happens.
            if (testBusy) return; // test seam: behave as mid-load, nothing else
            if (_ready && Time.unscaledTime >= _nextScan)
            {
                _nextScan = Time.unscaledTime + 1f;
                string one = NextUnwarmed(p);
                if (one != null) { _nextScan = Time.unscaledTime + 0.25f; FitNow(p, new List<string> { one }); }
            }
        }

        // Read the loading screen state: -1 when there is no screen, else its alpha.
        private static float ScreenAlpha()
        {
            try
            {
                Hud h = Hud.instance;
                object screen = h != null ? Traverse.Create(h).Field("m_loadingScreen").GetValue() : null;
                Component sc = screen as Component;
                // A loading screen that exists but is inactive reads as 0; a missing Hud, a
                // missing screen or any exception falls through to -1.
                if (sc != null) return sc.gameObject.activeInHierarchy
                    ? (float)Traverse.Create(screen).Property("alpha").GetValue() : 0f;
            }
            catch (Exception) { }
            return -1f;
        }

        /// <summary>
        /// Yields one frame per pass and samples the screen alpha at frames 1, 2, 3, 10, 30, 60,
        /// 120 and 240, so the single log line appears about 240 frames after spawn.
        /// </summary>
        private static IEnumerator Report(int n, long ms, float a0)
        {
            System.Globalization.CultureInfo ci = System.Globalization.CultureInfo.InvariantCulture;
            List<string> seen = new List<string> { "at spawn " + a0.ToString("0.00", ci) };
            for (int i = 1; i <= 240; i++) // watch the first seconds of the world: where the screen clears
            {
                yield return null;
                if (i == 1 || i == 2 || i == 3 || i == 10 || i == 30 || i == 60 || i == 120 || i == 240)
                    seen.Add("frame " + i + " " + ScreenAlpha().ToString("0.00", ci));
            }
            Plugin.Log.LogInfo("Equip warm-up at spawn: " + n + " piece(s) in " + ms + " ms; loading screen: " + string.Join(", ", seen.ToArray()) + ".");
        }

        /// <summary>
        /// Returns the first inventory item that passes the same filters as WarmCarried and is
        /// neither warmed nor failed, or null when none is left.
        /// </summary>
        private static string NextUnwarmed(Player p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null) return null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (item == null || item.m_equipped || item.m_dropPrefab == null) continue;
                string name = item.m_dropPrefab.name;
                if (!(name.StartsWith("Armor") || name.StartsWith("Cape"))) continue;
                if (Warmed.Contains(name.GetStableHashCode()) || Failed.Contains(name)) continue;
                foreach (string pre in Sets) if (name.Contains(pre)) return name;
            }
            return null;
        }
        /// <summary>
        /// Builds a de-duplicated list of unequipped carried set pieces that are not yet warmed and
        /// fits them in one synchronous call. With all set, it also adds every qualifying ObjectDB
        /// prefab. Failed is checked only for the ObjectDB additions.
        /// </summary>
        internal static int WarmCarried(Player p, bool all = false)
        {
            VisEquipment vis = p != null ? p.GetComponent<VisEquipment>() : null;
            MethodInfo attach = AccessTools.Method(typeof(VisEquipment), "AttachArmor");
            if (vis == null || attach == null) return 0;

            List<string> todo = new List<string>();
            foreach (ItemDrop.ItemData item in p.GetInventory().GetAllItems())
            {
                if (item == null || item.m_equipped || item.m_dropPrefab == null) continue;
                string name = item.m_dropPrefab.name;
                if (!(name.StartsWith("Armor") || name.StartsWith("Cape"))) continue;
                bool mine = false;
                foreach (string pre in Sets) if (name.Contains(pre)) mine = true;
                if (mine && !Warmed.Contains(name.GetStableHashCode()) && !todo.Contains(name)) todo.Add(name);
            }
            // The carried count is taken before the ObjectDB pieces are appended; for example, 3
            // carried pieces plus 40 others logs "3 carried and 40 other piece(s)".
            int carried = todo.Count;
            // "Fit all pieces at login": every set piece known to the game, not just the carried ones.
            if (all && ObjectDB.instance != null)
            {
                foreach (GameObject itemPrefab in ObjectDB.instance.m_items)
                {
                    if (itemPrefab == null) continue;
                    string name = itemPrefab.name;
                    if (!(name.StartsWith("Armor") || name.StartsWith("Cape"))) continue;
                    bool mine = false;
                    foreach (string pre in Sets) if (name.Contains(pre)) mine = true;
                    if (mine && !Warmed.Contains(name.GetStableHashCode()) && !todo.Contains(name) && !Failed.Contains(name))
                        todo.Add(name);
                }
            }
            if (todo.Count == 0) return 0;
            if (todo.Count > carried)
                Plugin.Log.LogInfo("Equip warm-up: " + carried + " carried and " + (todo.Count - carried) + " other piece(s) to fit (Fit all pieces at login).");
            FitNow(p, todo);
            // Returns the number queued, including pieces that then fail.
            return todo.Count;
        }

        // Fit a list of pieces synchronously, then destroy the objects made for it.
        private static void FitNow(Player p, List<string> todo)
        {
            VisEquipment vis = p.GetComponent<VisEquipment>();
            MethodInfo attach = AccessTools.Method(typeof(VisEquipment), "AttachArmor");
            if (vis == null || attach == null) return;
            // Reads the loading-screen state the same way as ScreenAlpha, so it can be written in
            // the summary log line.
            float alpha = -1f;
            try
            {
                Hud h = Hud.instance;
                object screen = h != null ? Traverse.Create(h).Field("m_loadingScreen").GetValue() : null;
                Component sc = screen as Component;
                if (sc != null) alpha = sc.gameObject.activeInHierarchy
                    ? (float)Traverse.Create(screen).Property("alpha").GetValue() : 0f;
            }
            catch (Exception) { }
            System.Diagnostics.Stopwatch cost = System.Diagnostics.Stopwatch.StartNew();
            List<GameObject> made = new List<GameObject>();
            foreach (string name in todo)
            {
                try
                {
                    ParameterInfo[] ps = attach.GetParameters();
                    object[] a = new object[ps.Length];
                    a[0] = name.GetStableHashCode();
                    // The first argument is the item hash, every later int parameter gets -1 and
                    // every other parameter null, so the call fits however many parameters
                    // AttachArmor declares.
                    for (int k = 1; k < ps.Length; k++) a[k] = ps[k].ParameterType == typeof(int) ? -1 : (object)null;
                    List<GameObject> result = attach.Invoke(vis, a) as List<GameObject>;
                    // Chest pieces also get BodyCut.WarmChest with the same hash.
                    if (result != null && name.Contains("Chest")) BodyCut.WarmChest(vis, name.GetStableHashCode());
                    if (result != null) foreach (GameObject go in result)
                        if (go != null) { go.SetActive(false); made.Add(go); }
                    // Success is judged by whether the postfix noted the hash. If AttachArmor
                    // returned without reaching Note, the name goes to Failed and neither the scan
                    // nor the ObjectDB pass tries it again.
                    if (!Warmed.Contains(name.GetStableHashCode())) Failed.Add(name);
                }
                catch (Exception e) { Failed.Add(name); Plugin.Log.LogWarning("Equip warm-up: " + name + ": " + (e.InnerException ?? e).Message); }
            }
            // Unity's Destroy takes effect at the end of the frame, after every piece in the list
            // has been fitted.
            foreach (GameObject go in made) if (go != null) UnityEngine.Object.Destroy(go);
            Plugin.Log.LogInfo("Equip warm-up: " + todo.Count + " piece(s) fitted in " + cost.ElapsedMilliseconds
                + " ms (loading screen " + (alpha < 0f ? "?" : alpha.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture))
                + "): " + string.Join(", ", todo.ToArray()) + ".");
        }

        /// <summary>
        /// A coroutine that fits pieces one at a time. For each piece it attaches it, hides the
        /// result, waits one frame, destroys it, then waits 2 s. Unlike FitNow, it leaves Failed
        /// untouched and skips BodyCut. It logs "fitted" even when the attach threw.
        /// </summary>
        internal static IEnumerator Fit(Player p, List<string> todo)
        {
            VisEquipment vis = p.GetComponent<VisEquipment>();
            MethodInfo attach = AccessTools.Method(typeof(VisEquipment), "AttachArmor");
            if (vis == null || attach == null) yield break;
            Plugin.Log.LogInfo("Equip warm-up: " + todo.Count + " carried piece(s) fitted ahead of use: " + string.Join(", ", todo.ToArray()) + ".");

            foreach (string name in todo)
            {
                // Checked on every pass, because the waits let the local player change or
                // disappear between pieces.
                if (p == null || p != Player.m_localPlayer) break;
                List<GameObject> made = null;
                System.Diagnostics.Stopwatch cost = System.Diagnostics.Stopwatch.StartNew();
                try
                {
                    ParameterInfo[] ps = attach.GetParameters();
                    object[] a = new object[ps.Length];
                    a[0] = name.GetStableHashCode();
                    for (int k = 1; k < ps.Length; k++) a[k] = ps[k].ParameterType == typeof(int) ? -1 : (object)null;
                    made = attach.Invoke(vis, a) as List<GameObject>;
                }
                catch (Exception e) { Plugin.Log.LogWarning("Equip warm-up: " + name + ": " + (e.InnerException ?? e).Message); }
                Plugin.Log.LogInfo("Equip warm-up: " + name + " fitted in " + cost.ElapsedMilliseconds + " ms.");
                if (made != null) foreach (GameObject go in made) if (go != null) go.SetActive(false);
                yield return null;
                if (made != null) foreach (GameObject go in made) if (go != null) UnityEngine.Object.Destroy(go);
                yield return new WaitForSeconds(2f);
                made = null;
            }
        }
    }
}
