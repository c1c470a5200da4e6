/*
 * Watches a debug folder for trigger files and turns each one into a coroutine on the host
 * MonoBehaviour. The coroutines can start the test world from the main menu, dress the local
 * player in outfit lists, render PNGs through a temporary camera, bake skinned meshes into .obj
 * files, dump the inventory, save the profile and quit. Poll is the only entry point and is called
 * over and over; it first hands off to ReviewShots, PassiveDump and EquipWarm, then starts at most
 * one coroutine per call. The static _running flag is the shared lock: Poll sets it before
 * starting a test, and the tests clear it when they end. Most tests follow the same order: record
 * what is worn, dress, wait for the visuals to settle, capture, re-dress, and often quit the
 * application.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ArmorSet
{
    // Trigger-file driven in-game tester. A trigger in C:\PeltaLixArmor\debug\agent starts the
    // matching test once a world is loaded. A test dresses the character in test outfits,
    // renders them and writes its pictures, mesh dumps and inventory dumps under the debug
    // folder.
    internal static class InGameTest
    {
        /// <summary>
        /// Base folder for everything here: triggers are read from its agent subfolder, and each
        /// test writes into its own subfolder beside it.
        /// </summary>
        private const string Root = @"C:\PeltaLixArmor\debug";
        /// <summary>
        /// True from the moment Poll starts a test coroutine until that coroutine clears it. While
        /// it is true, Poll only watches for the save-and-quit trigger. SaveAndQuit never clears
        /// it, because it ends by quitting.
        /// </summary>
        private static bool _running;
        // Set when the test trigger reads "review": the review outfits are rendered into
        // C:\PeltaLixArmor\debug\review\ with the extra clean views.
        private static bool _review;
        /// <summary>
        /// Guards AutoStart so the main-menu auto-start runs at most once per session, even if the
        /// menu shows again or a trigger stays on disk.
        /// </summary>
        private static bool _menuStarted;

        /// <summary>Polled while the game runs. It starts the test whose trigger file is found
        /// and deletes that trigger. Only one test runs at a time, and only the first trigger
        /// found starts.</summary>
        public static void Poll(MonoBehaviour host)
        {
            // The helpers are polled only while none of this class's tests holds the character.
            // Each call has its own try, so an exception in one does not stop the others or the
            // trigger checks below.
            try { if (!_running) ReviewShots.Poll(host); } catch (Exception) { }
            // PassiveDump is also held back while ReviewShots has shots queued.
            try { if (!_running && !ReviewShots.Busy) PassiveDump.Poll(); } catch (Exception) { }
            try { if (!_running) EquipWarm.Poll(host, ReviewShots.Busy); } catch (Exception) { }
            // One review at a time: nothing else may start while shots are queued.
            if (ReviewShots.Busy)
                return;
            // While a test runs, the only trigger honoured is save_quit. It starts SaveAndQuit
            // alongside the running test, and that coroutine quits the game without waiting for
            // the test to finish.
            if (_running)
            {
                try
                {
                    string trigger = Path.Combine(Root, "agent", "save_quit.trigger");
                    if (File.Exists(trigger) && Player.m_localPlayer != null &&
                        ObjectDB.instance != null)
                    {
                        // The trigger is deleted before the coroutine starts, so the next Poll
                        // call cannot start a second SaveAndQuit from the same file.
                        File.Delete(trigger);
                        host.StartCoroutine(SaveAndQuit());
                    }
                }
                catch (Exception) { }
                // Returning here leaves every other trigger on disk until the running test clears
                // _running.
                return;
            }
            // The main test trigger. Its contents choose between the normal and the review outfit
            // list, and it is handled last, after every other trigger has had its chance on this
            // call.
            string trig = Path.Combine(Root, "agent", "ingame_test.trigger");
            try
            {
                // The inventory dump runs at once and does not set _running, so it can happen in
                // the same call as a test start further down.
                string dump = Path.Combine(Root, "agent", "inv_dump.trigger");
                if (File.Exists(dump) && Player.m_localPlayer != null)
                {
                    File.Delete(dump);
                    DumpInventory(Player.m_localPlayer, Path.Combine(Root, "inventory_dump.txt"));
                }
            }
            catch (Exception) { }
            try
            {
                // The next three triggers are checked in a fixed order. The first one found starts
                // its test and returns, and the others wait on disk for a later call after
                // _running is cleared.
                string show = Path.Combine(Root, "agent", "showcase.trigger");
                if (File.Exists(show) && Player.m_localPlayer != null &&
                    ObjectDB.instance != null)
                {
                    File.Delete(show);
                    _running = true;
                    host.StartCoroutine(Showcase());
                    return;
                }
                string pose = Path.Combine(Root, "agent", "posedump.trigger");
                if (File.Exists(pose) && Player.m_localPlayer != null &&
                    ObjectDB.instance != null)
                {
                    // This trigger carries the outfit spec, so it is read before it is deleted;
                    // PoseDump describes the format.
                    string spec = File.ReadAllText(pose);
                    File.Delete(pose);
                    _running = true;
                    host.StartCoroutine(PoseDump(spec));
                    return;
                }
                string grip = Path.Combine(Root, "agent", "grip_test.trigger");
                if (File.Exists(grip) && Player.m_localPlayer != null &&
                    ObjectDB.instance != null)
                {
                    File.Delete(grip);
                    _running = true;
                    host.StartCoroutine(GripTest());
                    return;
                }
            }
            catch (Exception) { }
            try
            {
                // At the main menu, any pending trigger starts the world with the test
                // character, once per session.
                string saveQuit = Path.Combine(Root, "agent", "save_quit.trigger");
                string showcase = Path.Combine(Root, "agent", "showcase.trigger");
                // This only applies at the main menu, meaning FejdStartup exists and no local
                // player is spawned yet. An inventory dump trigger on its own does not start the
                // world.
                if (!_menuStarted && (File.Exists(trig) || File.Exists(saveQuit) || File.Exists(showcase) ||
                    File.Exists(Path.Combine(Root, "agent", "grip_test.trigger")) ||
                    File.Exists(Path.Combine(Root, "agent", "posedump.trigger")) ||
                    ReviewShots.Pending()) &&
                    FejdStartup.instance != null &&
                    Player.m_localPlayer == null)
                {
                    // Set before the coroutine starts. If AutoStart never reaches the world, the
                    // menu is not tried again this session and the triggers stay where they are.
                    _menuStarted = true;
                    host.StartCoroutine(AutoStart());
                    return;
                }
            }
            catch (Exception) { }
            // Save and quit saves the player first, then closes the game.
            try
            {
                string trigger = Path.Combine(Root, "agent", "save_quit.trigger");
                if (File.Exists(trigger) && Player.m_localPlayer != null &&
                    ObjectDB.instance != null)
                {
                    File.Delete(trigger);
                    // Marked as running so the ingame_test trigger below cannot start Run during
                    // SaveAndQuit's long wait.
                    _running = true;
                    host.StartCoroutine(SaveAndQuit());
                    return;
                }
            }
            catch (Exception) { }
            try
            {
                // Run needs both a spawned player and ObjectDB. Without them the trigger is left
                // in place for a later call.
                if (!File.Exists(trig) || Player.m_localPlayer == null ||
                    ObjectDB.instance == null)
                    return;
                // Only the exact text review, after trimming whitespace, selects review mode;
                // empty or any other content gives the normal run. The flag is static, and Run
                // reads it when it begins.
                _review = File.ReadAllText(trig).Trim() == "review";
                File.Delete(trig);
            }
            catch (Exception) { return; }
            _running = true;
            host.StartCoroutine(Run());
        }

        // Each line of the spec is an outfit: a tag, then item ids. The character is dressed
        // in it, missing items are added, and the skinned renderers are dumped idle and then
        // crouched. The character's own gear is put back at the end.
        private static IEnumerator PoseDump(string spec)
        {
            // Files from an earlier run with the same tags are overwritten.
            string dir = Path.Combine(Root, "posedump");
            Directory.CreateDirectory(dir);
            var log = new List<string>();
            Player player = Player.m_localPlayer;
            yield return new WaitForSeconds(3f);
            Inventory inv = player.GetInventory();
            // Snapshot taken once, before any outfit. The re-dress at the end restores this list
            // rather than whatever the last outfit left on.
            List<ItemDrop.ItemData> worn = inv.GetAllItems().Where(i => i.m_equipped).ToList();
            // Both newline kinds split lines, and blank lines are dropped. Example: the line "mw
            // HelmetMirewarden CapeMirewarden" gives tag mw and two item ids.
            foreach (string raw in spec.Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Spaces and commas both separate fields, so "mw, A,B" yields mw, A and B.
                string[] outfit = raw.Trim().Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                // A line needs a tag and at least one item; a tag on its own line is skipped
                // without a log entry.
                if (outfit.Length < 2) continue;
                try {
                    // Everything equipped is taken off, not only armor, so the player's own
                    // weapons are out of the dump too.
                    foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(x => x.m_equipped).ToList())
                        player.UnequipItem(i, false);
                    foreach (string id in outfit.Skip(1))
                    {
                        // Items are matched by drop-prefab name and the first entry found is used,
                        // so an owned copy is preferred over adding a new one.
                        ItemDrop.ItemData it = inv.GetAllItems().FirstOrDefault(
                            i => i.m_dropPrefab != null && i.m_dropPrefab.name == id);
                        if (it == null)
                        {
                            GameObject pref = ObjectDB.instance.GetItemPrefab(id);
                            if (pref == null) { log.Add(id + ": no such item"); continue; }
                            // Items added here stay in the inventory after the run; only the
                            // equipped set is restored at the end.
                            inv.AddItem(pref, 1);
                            // Looked up again because AddItem's return value is not used. If
                            // nothing was added, the search finds nothing and this id gets no log
                            // line.
                            it = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == id);
                        }
                        // EquipItem's boolean result is logged, so a refused equip shows up as
                        // "equipped False".
                        if (it != null) log.Add(id + ": equipped " + player.EquipItem(it, false));
                    }
                } catch (Exception e) { log.Add(outfit[0] + " dress: " + e.Message); }
                // Four seconds for the equipment visuals to rebuild, then the end of the frame, so
                // the baked meshes match the pose that was rendered.
                yield return new WaitForSeconds(4f);
                yield return new WaitForEndOfFrame();
                try { DumpRenderers(player, dir, outfit[0] + "_idle", log); }
                catch (Exception e) { log.Add("idle dump: " + e); }
                // Records whether the toggle field could be set, so standing up again below is
                // only attempted when crouching worked.
                bool crouched = false;
                try { crouched = SetCrouch(player, true, log); } catch (Exception e) { log.Add("crouch: " + e.Message); }
                yield return new WaitForSeconds(2.5f);
                yield return new WaitForEndOfFrame();
                try { DumpRenderers(player, dir, outfit[0] + "_crouch", log); }
                catch (Exception e) { log.Add("crouch dump: " + e); }
                // The character stands again before the next outfit, so each idle dump starts from
                // a standing pose.
                try { if (crouched) SetCrouch(player, false, log); } catch (Exception) { }
                yield return new WaitForSeconds(1f);
            }
            try {
                foreach (ItemDrop.ItemData i in inv.GetAllItems().Where(x => x.m_equipped).ToList())
                    player.UnequipItem(i, false);
                // Only pieces still in the inventory are put back on; anything that is gone by now
                // is skipped.
                foreach (ItemDrop.ItemData w in worn)
                    if (inv.ContainsItem(w)) player.EquipItem(w, false);
            } catch (Exception e) { log.Add("re-dress: " + e.Message); }
            // done.txt is written after the log as a completion marker and holds the finishing
            // time in sortable ISO form.
            File.WriteAllLines(Path.Combine(dir, "posedump_log.txt"), log);
            File.WriteAllText(Path.Combine(dir, "done.txt"), DateTime.Now.ToString("s"));
            // Unlike the other tests this one does not quit, so Poll starts accepting triggers
            // again after this line.
            _running = false;
        }

        // Every enabled skinned renderer is baked and goes out as its own world-space .obj,
        // one group per submesh, with its material's cull and cutoff noted in the header.
        private static void DumpRenderers(Player player, string dir, string tag, List<string> log)
        {
            // Invariant culture keeps the decimal point a dot whatever the system locale is, as
            // OBJ readers expect.
            var inv = CultureInfo.InvariantCulture;
            int n = 0;
            // The false argument skips inactive children; disabled renderers and renderers without
            // a mesh are skipped on the next line.
            foreach (SkinnedMeshRenderer smr in player.GetComponentsInChildren<SkinnedMeshRenderer>(false))
            {
                if (smr == null || !smr.enabled || smr.sharedMesh == null) continue;
                Mesh baked = new Mesh();
                // With false, the current skinned pose is baked without the renderer transform's
                // scale. localToWorldMatrix below then adds position, rotation and scale, so each
                // point is transformed exactly once.
                smr.BakeMesh(baked, false);
                Vector3[] verts = baked.vertices;
                Vector3[] normals = baked.normals;
                Vector2[] uv = baked.uv;
                Transform root = smr.transform;
                StringBuilder sb = new StringBuilder();
                Material m = smr.sharedMaterial;
                sb.Append("# renderer ").Append(smr.name)
                    .Append(" mesh ").Append(smr.sharedMesh.name)
                    .Append(" material ").Append(m != null
                        ? m.name + " shader " + (m.shader != null ? m.shader.name : "?") : "<none>")
                    .Append('\n');
                // The cull and cutoff header lines appear only when the material has those
                // properties.
                if (m != null && m.HasProperty("_Cull"))
                    sb.Append("# _Cull ").Append(m.GetFloat("_Cull").ToString(inv)).Append('\n');
                if (m != null && m.HasProperty("_Cutoff"))
                    sb.Append("# _Cutoff ").Append(m.GetFloat("_Cutoff").ToString(inv)).Append('\n');
                // Both the renderer's own skin quality and the global skin-weight setting are
                // recorded, since either limits how many bones move a vertex.
                sb.Append("# skinQuality ").Append(smr.quality).Append(" global ")
                    .Append(QualitySettings.skinWeights).Append('\n');
                // Positions are written with up to five decimals: 1.234567 becomes 1.23457 and 2.0
                // becomes 2.
                for (int i = 0; i < verts.Length; i++)
                {
                    // MultiplyPoint3x4 includes translation. The normals below use MultiplyVector,
                    // so they turn with the transform but do not move.
                    Vector3 p = root.localToWorldMatrix.MultiplyPoint3x4(verts[i]);
                    sb.Append("v ").Append(p.x.ToString("0.#####", inv)).Append(' ')
                        .Append(p.y.ToString("0.#####", inv)).Append(' ')
                        .Append(p.z.ToString("0.#####", inv)).Append('\n');
                }
                for (int i = 0; i < normals.Length; i++)
                {
                    // Normals are normalized again because a scaled transform changes their
                    // length; they are written with four decimals.
                    Vector3 v = root.localToWorldMatrix.MultiplyVector(normals[i]).normalized;
                    sb.Append("vn ").Append(v.x.ToString("0.####", inv)).Append(' ')
                        .Append(v.y.ToString("0.####", inv)).Append(' ')
                        .Append(v.z.ToString("0.####", inv)).Append('\n');
                }
                // Only the first UV channel is written, unchanged.
                for (int i = 0; i < uv.Length; i++)
                    sb.Append("vt ").Append(uv[i].x.ToString("0.#####", inv)).Append(' ')
                        .Append(uv[i].y.ToString("0.#####", inv)).Append('\n');
                // Texture and normal indices are written only when those arrays have one entry per
                // vertex, so one index can address all three lists.
                bool hasN = normals.Length == verts.Length;
                bool hasUv = uv.Length == verts.Length;
                // Each submesh becomes its own group, and all groups index the same vertex list.
                for (int s = 0; s < baked.subMeshCount; s++)
                {
                    int[] tris = baked.GetTriangles(s);
                    sb.Append("g sub").Append(s).Append('\n');
                    // OBJ indices start at 1. Example: the triangle 0,1,2 with UVs and normals
                    // becomes "f 1/1/1 2/2/2 3/3/3", and with normals only "f 1//1 2//2 3//3". The
                    // i + 2 bound ignores an incomplete trailing triple.
                    for (int i = 0; i + 2 < tris.Length; i += 3)
                    {
                        sb.Append('f');
                        for (int k = 0; k < 3; k++)
                        {
                            int v = tris[i + k] + 1;
                            sb.Append(' ').Append(v);
                            if (hasUv || hasN)
                                sb.Append('/').Append(hasUv ? v.ToString() : "")
                                    .Append('/').Append(hasN ? v.ToString() : "");
                        }
                        sb.Append('\n');
                    }
                }
                // Any character that is not a letter or digit becomes an underscore, so "Body (1)"
                // becomes "Body__1_".
                string safe = new string((smr.name).Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
                // n counts the renderers written in this call, so two renderers with the same name
                // still get separate files, such as mw_idle_0_Body.obj and mw_idle_1_Body.obj.
                File.WriteAllText(Path.Combine(dir, tag + "_" + (n++) + "_" + safe + ".obj"), sb.ToString());
                log.Add(tag + ": " + smr.name + " (" + smr.sharedMesh.name + ") " + verts.Length + " verts");
                // The baked mesh is created anew for each renderer and destroyed here, so a dump
                // leaves no meshes behind.
                UnityEngine.Object.Destroy(baked);
            }
        }

        // Dumps the inventory, saves the player profile through the game's own method and quits.
        // The save method is found by reflection and its parameters are filled in from their
        // types and defaults.
        private static IEnumerator SaveAndQuit()
        {
            // A fixed fifteen-second delay before the dump and the save.
            yield return new WaitForSeconds(15f);
            Player player = Player.m_localPlayer;
            if (player != null)
            {
                // The inventory is dumped before saving so the file shows the state that is about
                // to be written; the save result is then appended to the same file.
                DumpInventory(player, Path.Combine(Root, "inventory_fixed.txt"));
                try
                {
                    // Looked up by name at any visibility, public or not.
                    MethodInfo save = typeof(Game).GetMethod("SavePlayerProfile",
                        BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (save != null && Game.instance != null)
                    {
                        // Arguments are built from the parameter list: every bool gets true, and
                        // any other parameter gets its default value or null. Example: for
                        // parameters (bool, int = 0) the call receives (true, 0).
                        save.Invoke(Game.instance, save.GetParameters()
                            .Select(pp => pp.ParameterType == typeof(bool) ? (object)true
                                : pp.HasDefaultValue ? pp.DefaultValue : null).ToArray());
                    }
                    File.AppendAllText(Path.Combine(Root, "inventory_fixed.txt"),
                        "saved " + DateTime.Now.ToString() + "\n");
                }
                catch (Exception e)
                {
                    File.AppendAllText(Path.Combine(Root, "inventory_fixed.txt"),
                        "save failed: " + e + "\n");
                }
            }
            // After one more pause the game quits, even when there was no player or the save
            // threw.
            yield return new WaitForSeconds(4f);
            Application.Quit();
        }

        // Selects the test character in the main menu and starts its world. The menu's private
        // fields and methods are reached by reflection, and every step is noted in the progress
        // file.
        private static IEnumerator AutoStart()
        {
            // Eight seconds pass between finding the trigger at the menu and acting on it.
            yield return new WaitForSeconds(8f);
            FejdStartup fejd = FejdStartup.instance;
            // If the menu is gone by now, the coroutine stops, and _menuStarted stays set.
            if (fejd == null) yield break;
            try
            {
                const BindingFlags bf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                System.Type t = fejd.GetType();
                // The profile list and the selected index are private menu fields, both read by
                // name.
                FieldInfo profiles = t.GetField("m_profiles", bf);
                FieldInfo index = t.GetField("m_profileIndex", bf);
                System.Collections.IList list = profiles != null ? profiles.GetValue(fejd) as System.Collections.IList : null;
                if (list != null && index != null)
                {
                    // The first profile whose name contains "tsting", in any letter case, is
                    // chosen. If none matches, the index stays where the menu had it and that
                    // character starts instead.
                    for (int i = 0; i < list.Count; i++)
                    {
                        PlayerProfile profile = list[i] as PlayerProfile;
                        string name = profile != null ? profile.GetName() : "";
                        if (name != null && name.ToLowerInvariant().Contains("tsting"))
                        {
                            index.SetValue(fejd, i);
                            Note("menu: test character selected (" + name + ")");
                            break;
                        }
                    }
                }
            }
            catch (Exception e) { Note("menu: selecting the test character failed: " + e.Message); }
            Note("menu: starting with the selected character");
            // Call notes its own failures, so the coroutine carries on to the world step
            // regardless.
            Call(fejd, "OnCharacterStart");
            yield return new WaitForSeconds(5f);
            // Read again after the wait, because the menu object may have changed or gone while
            // the character screen was opening.
            fejd = FejdStartup.instance;
            if (fejd == null) yield break;
            Note("menu: starting the selected world");
            // The world that starts is whichever one the menu has selected at this point.
            Call(fejd, "OnWorldStart");
        }

        private static void Call(object target, string method)
        {
            try
            {
                // Only an overload with no parameters matches, at any visibility. A missing method
                // is noted instead of thrown, and errors inside Invoke are caught, so a menu step
                // never throws out of AutoStart.
                MethodInfo m = target.GetType().GetMethod(method,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null,
                    Type.EmptyTypes, null);
                if (m == null) { Note("menu: no method " + method); return; }
                m.Invoke(target, null);
            }
            catch (Exception e) { Note("menu: " + method + " failed: " + e); }
        }

        private static void Note(string line)
        {
            try
            {
                // The folder is created on every call, so notes work even before Run has created
                // it. Each line gets an HH:mm:ss stamp, and any failure is dropped.
                Directory.CreateDirectory(Path.Combine(Root, "ingame"));
                File.AppendAllText(Path.Combine(Root, "ingame", "progress.txt"),
                    DateTime.Now.ToString("HH:mm:ss") + " " + line + "\n");
            }
            catch (Exception) { }
        }

        internal static void DumpInventory(Player player, string path)
        {
            try
            {
                Inventory inv = player.GetInventory();
                StringBuilder sb = new StringBuilder();
                // The header gives the grid size, the item count and the free slot count.
                sb.AppendLine("width " + inv.GetWidth() + " height " + inv.GetHeight() +
                    " items " + inv.GetAllItems().Count + " empty slots " + inv.GetEmptySlots());
                // Sorting by row, then column makes the file read like the grid, with lines such
                // as "2,1 Wood x50 equipped icons 1".
                foreach (ItemDrop.ItemData it in inv.GetAllItems().OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x))
                    sb.AppendLine(it.m_gridPos.x + "," + it.m_gridPos.y + " " +
                        (it.m_dropPrefab != null ? it.m_dropPrefab.name : "?") +
                        " x" + it.m_stack + (it.m_equipped ? " equipped" : "") +
                        " icons " + (it.m_shared.m_icons != null ? it.m_shared.m_icons.Length : -1));
                File.WriteAllText(path, sb.ToString());
            }
            catch (Exception ex) { try { File.WriteAllText(path, "dump failed: " + ex); } catch (Exception) { } }
        }

        // Crouching is an input edge in Player.UpdateCrouch, not a settable state, so the toggle
        // field is the only way to put the character crouched without a keypress.
        private static bool SetCrouch(Player player, bool on, List<string> log)
        {
            try
            {
                FieldInfo f = typeof(Player).GetField("m_crouchToggled",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                // Returns false when the field is missing or cannot be set; callers use the result
                // to decide whether to stand up again.
                if (f == null) { log.Add("crouch: no m_crouchToggled"); return false; }
                // Callers wait a few seconds after this before capturing, so the crouch has time
                // to show.
                f.SetValue(player, on);
                log.Add("crouch " + on);
                return true;
            }
            catch (Exception e) { log.Add("crouch: " + e.Message); return false; }
        }

        private static Transform Bone(Player player, string name)
        {
            // The search covers inactive descendants and the player itself, matches the exact
            // name, and returns the first match or null.
            return player.GetComponentsInChildren<Transform>(true).FirstOrDefault(x => x.name == name);
        }

        // The helmet instance's meshes (bounds corners, and vertices where readable) and the
        // anchor bones, all expressed relative to the Head bone.
        private static void DumpHelmet(Player player, string path, List<string> log)
        {
            // The helmet's visual instance lives in a private VisEquipment field read by
            // reflection; when there is no instance, no file is written.
            VisEquipment ve = player.GetComponent<VisEquipment>();
            FieldInfo f = typeof(VisEquipment).GetField("m_helmetItemInstance",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            GameObject helm = f != null ? f.GetValue(ve) as GameObject : null;
            if (helm == null) { log.Add("dump: no helmet instance"); return; }
            // Every point is given in the Head bone's local space, so helmets of different size or
            // placement can be compared directly.
            Transform head = Bone(player, "Head");
            StringBuilder sb = new StringBuilder();
            // The head's world scale is recorded so the local coordinates can be converted back to
            // world size; "R" keeps the exact float.
            sb.AppendLine("# head lossyScale " + head.lossyScale.x.ToString("R", CultureInfo.InvariantCulture));
            int n = 0;
            foreach (MeshFilter mf in helm.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf.sharedMesh == null) continue;
                Renderer r = mf.GetComponent<Renderer>();
                // A mesh filter whose renderer is disabled is skipped, but a filter with no
                // renderer at all is still dumped.
                if (r != null && !r.enabled) continue;
                Bounds b = mf.sharedMesh.bounds;
                // The low three bits of i choose the sign of each axis: bit 0 for x, bit 1 for y,
                // bit 2 for z. Example: i = 5 (binary 101) gives the corner at +x, -y, +z.
                for (int i = 0; i < 8; i++)
                {
                    Vector3 c = b.center + Vector3.Scale(b.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // The corner goes from mesh space to world space through the filter's
                    // transform, and then into Head space.
                    Vector3 p = head.InverseTransformPoint(mf.transform.TransformPoint(c));
                    sb.AppendLine("c " + mf.name + " " + F(p.x) + " " + F(p.y) + " " + F(p.z));
                }
                // A mesh that is not readable has no vertices available on the CPU, so only its
                // corners are written.
                if (!mf.sharedMesh.isReadable) { log.Add("dump: unreadable " + mf.sharedMesh.name + " (bounds only)"); continue; }
                sb.AppendLine("o " + mf.name + " " + mf.sharedMesh.name);
                foreach (Vector3 v in mf.sharedMesh.vertices)
                {
                    Add(sb, head.InverseTransformPoint(mf.transform.TransformPoint(v)));
                    // n counts the vertex lines for the summary in the log.
                    n++;
                }
            }
            foreach (SkinnedMeshRenderer smr in helm.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                Mesh baked = new Mesh();
                // With true the renderer's scale is baked in, so only the position and rotation
                // are applied by hand below.
                smr.BakeMesh(baked, true);
                sb.AppendLine("o " + smr.name + " " + (smr.sharedMesh != null ? smr.sharedMesh.name : "?"));
                Transform t = smr.transform;
                foreach (Vector3 v in baked.vertices)
                {
                    Add(sb, head.InverseTransformPoint(t.position + t.rotation * v));
                    n++;
                }
                UnityEngine.Object.Destroy(baked);
            }
            // These anchor bones give reference points in the same Head space; any that are
            // missing are skipped.
            foreach (string name in new[] { "Head", "Neck", "Spine2", "LeftShoulder", "RightShoulder" })
            {
                Transform bone = Bone(player, name);
                if (bone == null) continue;
                Vector3 p = head.InverseTransformPoint(bone.position);
                sb.AppendLine("b " + name + " " + F(p.x) + " " + F(p.y) + " " + F(p.z));
            }
            File.WriteAllText(path, sb.ToString());
            log.Add("dump " + Path.GetFileName(path) + ": " + n + " vertices");
        }
        /// <summary>
        /// The round-trip format lets every value be parsed back to exactly the same float.
        /// </summary>
        private static string F(float x) { return x.ToString("R", CultureInfo.InvariantCulture); }
        private static void Add(StringBuilder sb, Vector3 q)
        {
            sb.AppendLine("v " + F(q.x) + " " + F(q.y) + " " + F(q.z));
        }

        // Logs the cull mode and render queue of each cape/kilt material, and whether the
        // renderer carries an enabled Cloth and how many capsule colliders it has.
        private static void LogCape(Player player, List<string> log)
        {
            // Inactive renderers are included too.
            foreach (SkinnedMeshRenderer smr in player.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr.sharedMesh == null) continue;
                // A renderer is kept when its mesh name contains Cape or its own name contains
                // Kilt; both checks are case-sensitive.
                if (!smr.sharedMesh.name.Contains("Cape") && !smr.name.Contains("Kilt")) continue;
                foreach (Material m in smr.sharedMaterials)
                {
                    if (m == null) continue;
                    // Reports n/a when the shader has no _Cull property.
                    string cull = m.HasProperty("_Cull")
                        ? m.GetFloat("_Cull").ToString() : "n/a";
                    log.Add("cape/kilt material " + m.name + " shader " + m.shader.name
                        + " _Cull " + cull + " queue " + m.renderQueue);
                }
                // Reports whether a Cloth component exists, whether it is enabled, and how many
                // capsule colliders it uses.
                Cloth cloth = smr.GetComponent<Cloth>();
                log.Add("  " + smr.name + " mesh " + smr.sharedMesh.name + " verts " + smr.sharedMesh.vertexCount
                    + " cloth " + (cloth != null ? cloth.enabled.ToString() + " colliders " + (cloth.capsuleColliders != null ? cloth.capsuleColliders.Length : 0) : "none"));
            }
        }

        /// <summary>An armor piece, not a shield or a weapon.</summary>
        private static bool IsArmor(ItemDrop.ItemData i)
        {
            ItemDrop.ItemData.ItemType t = i.m_shared.m_itemType;
            return t == ItemDrop.ItemData.ItemType.Helmet || t == ItemDrop.ItemData.ItemType.Chest
                || t == ItemDrop.ItemData.ItemType.Legs || t == ItemDrop.ItemData.ItemType.Shoulder;
        }

        /// <summary>Aims the character and its head. SetLookDir gets the direction, and its
        /// other parameters get their defaults (or 0 for a float without one). The yaw and pitch
        /// fields are then set to match the direction.</summary>
        private static void SetLook(Player player, Vector3 dir)
        {
            MethodInfo m = typeof(Character).GetMethod("SetLookDir",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Throws when the method is missing, and the caller logs it.
            if (m == null) throw new Exception("no SetLookDir");
            ParameterInfo[] ps = m.GetParameters();
            object[] args = new object[ps.Length];
            args[0] = dir;
            // Only the first parameter is the direction. Example: for (Vector3 dir, float speed)
            // with no defaults, the call receives (dir, 0f).
            for (int i = 1; i < ps.Length; i++)
                args[i] = ps[i].HasDefaultValue ? ps[i].DefaultValue
                    : (ps[i].ParameterType == typeof(float) ? (object)0f : null);
            m.Invoke(player, args);
            // The yaw field is looked up on Character and the pitch field on Player.
            FieldInfo yaw = typeof(Character).GetField("m_lookYaw",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo pitch = typeof(Player).GetField("m_lookPitch",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            // A direction pointing straight up or down has no horizontal part, so yaw is left as
            // it was; the test uses the squared length.
            if (yaw != null && flat.sqrMagnitude > 0.000001f)
                yaw.SetValue(player, Quaternion.LookRotation(flat.normalized, Vector3.up));
            if (pitch != null)
                pitch.SetValue(player, -Mathf.Asin(Mathf.Clamp(dir.normalized.y, -1f, 1f)) * Mathf.Rad2Deg);
        }

        /// <summary>
        /// Quick render from a named view into a 900x1100 PNG, through a throwaway camera and light
        /// that are destroyed afterwards.
        /// </summary>
        private static void Capture(Player player, string path, string shot)
        {
            Camera main = Camera.main;
            if (main == null) throw new Exception("no main camera");
            Transform t = player.transform;
            // The default aim point is one metre above the character's feet.
            Vector3 center = t.position + Vector3.up * 1.0f;
            // The view comes from the character's own axes: side from its right, back from behind,
            // handclose from the front-right diagonal. Every other name, including front and
            // frontclose, looks from the front.
            Vector3 view = shot == "side" ? t.right
                : shot == "back" ? -t.forward
                : (shot == "handclose" ? (t.forward + t.right).normalized : t.forward);
            // The base distances are 1.7 m for frontclose, 1.4 m for handclose and 3.2 m for
            // everything else. The lines below override some of them.
            float dist = shot == "frontclose" ? 1.7f : (shot == "handclose" ? 1.4f : 3.2f);
            if (shot == "frontclose") center = t.position + Vector3.up * 1.45f;
            if (shot == "backclose") { view = -t.forward; dist = 1.5f; center = t.position + Vector3.up * 1.4f; }
            // sideclose looks from the right and slightly behind: (right - 0.4 forward) normalizes
            // to about 0.93 right and -0.37 forward.
            if (shot == "sideclose") { view = (t.right - t.forward * 0.4f).normalized; dist = 1.5f; center = t.position + Vector3.up * 1.4f; }
            if (shot == "handclose")
            {
                Transform rightHand = player.GetComponentsInChildren<Transform>().FirstOrDefault(x => x.name == "RightHand");
                // When the bone is found, the shot centres on it at 0.85 m; otherwise it keeps the
                // 1.4 m diagonal at body height.
                if (rightHand != null) { center = rightHand.position; dist = 0.85f; }
            }
            GameObject camObj = new GameObject("ArmorSetTestCam");
            Camera cam = camObj.AddComponent<Camera>();
            // CopyFrom takes every setting of the main camera, such as culling mask and clear
            // flags; only the field of view is changed afterwards.
            cam.CopyFrom(main);
            cam.fieldOfView = 40f;
            // The camera sits dist along the view from the centre, 0.15 m higher, and then aims at
            // the centre, so it looks slightly down. Example, front: 3.2 m ahead at 1.15 m height,
            // aimed at 1.0 m.
            camObj.transform.position = center + view * dist + Vector3.up * 0.15f;
            camObj.transform.LookAt(center);
            GameObject lightObj = new GameObject("ArmorSetTestLight");
            Light l = lightObj.AddComponent<Light>();
            l.type = LightType.Directional; l.intensity = 0.9f; l.shadows = LightShadows.None;
            // The light shines from the camera's side towards the character, tilted downward.
            lightObj.transform.rotation = Quaternion.LookRotation(-view + Vector3.down * 0.4f);
            // 24 is the depth buffer size; without a depth buffer the render would not sort its
            // geometry by depth.
            RenderTexture rt = new RenderTexture(900, 1100, 24);
            Texture2D tex = new Texture2D(900, 1100, TextureFormat.RGB24, false);
            RenderTexture prev = RenderTexture.active;
            try
            {
                cam.targetTexture = rt;
                // Render draws this one frame into the texture right away, separate from the
                // game's normal rendering.
                cam.Render();
                RenderTexture.active = rt;
                // ReadPixels copies from the active render texture, which is why the texture was
                // made active on the line above.
                tex.ReadPixels(new Rect(0, 0, 900, 1100), 0, 0);
                tex.Apply();
                File.WriteAllBytes(path, tex.EncodeToPNG());
            }
            finally
            {
                // Restores the previous active render texture and destroys the temporary objects
                // even when encoding or writing fails, so no shot leaves a camera or light in the
                // scene.
                RenderTexture.active = prev;
                cam.targetTexture = null;
                UnityEngine.Object.Destroy(camObj); UnityEngine.Object.Destroy(lightObj);
                UnityEngine.Object.Destroy(rt); UnityEngine.Object.Destroy(tex);
            }
        }

        // The outfits a review run renders; the first entry of each is its file tag.
        private static readonly string[][] ReviewOutfits = new string[][]
        {
            new string[] { "norse", "HelmetNorseBone", "ArmorNorseBoneChest", "ArmorNorseBoneLegs" },
            new string[] { "blackforest", "HelmetNoreBlackForest", "ArmorNoreBlackForestChest", "ArmorNoreBlackForestLegs", "CapeNoreBlackForest" },
            new string[] { "blackforest_nocape", "HelmetNoreBlackForest", "ArmorNoreBlackForestChest", "ArmorNoreBlackForestLegs" },
        };

        /// <summary>
        /// The outfits of a normal run, in shooting order. The first entry is the tag used in file
        /// names and for the extra per-tag tests in Run; the rest are item prefab names.
        /// </summary>
        private static readonly string[][] Outfits = new string[][]
        {
            new string[] { "fellwalker", "HelmetFellwalker", "ArmorFellwalkerChest", "ArmorFellwalkerLegs", "CapeFellwalker" },
            new string[] { "fellwalker_nocape", "HelmetFellwalker", "ArmorFellwalkerChest", "ArmorFellwalkerLegs" },
            new string[] { "vellfari", "HelmetVellfari", "ArmorVellfariChest", "ArmorVellfariLegs" },
            new string[] { "thokufari", "HelmetThokufari", "ArmorThokufariChest", "ArmorThokufariLegs" },
            new string[] { "huldr", "HelmetHuldr", "ArmorHuldrChest", "ArmorHuldrLegs" },
            new string[] { "glodvard", "HelmetGlodvard", "ArmorGlodvardChest", "ArmorGlodvardLegs" },
            new string[] { "norse", "HelmetNorseBone", "ArmorNorseBoneChest", "ArmorNorseBoneLegs" },
            new string[] { "blackforest", "HelmetNoreBlackForest", "ArmorNoreBlackForestChest", "ArmorNoreBlackForestLegs", "CapeNoreBlackForest" },
            new string[] { "mirewarden", "HelmetMirewarden", "ArmorMirewardenChest", "ArmorMirewardenLegs", "CapeMirewarden" },
        };

        /// <summary>
        /// Dresses the Mirewarden set and takes each weapon in turn. It shoots left-hand close
        /// views standing and crouched, with Plugin.OffHandGrip off and then on, and logs
        /// GripFix.Diag at each step. It then takes under-hood views, restores the gear and quits.
        /// </summary>
        private static IEnumerator GripTest()
        {
            string dir = Path.Combine(Root, "griptest");
            Directory.CreateDirectory(dir);
            var log = new List<string>();
            Player player = Player.m_localPlayer;
            yield return new WaitForSeconds(12f);
            Inventory inv = player.GetInventory();
            // This snapshot is both logged and used for the re-dress at the end.
            List<ItemDrop.ItemData> worn = inv.GetAllItems().Where(i => i.m_equipped).ToList();
            log.Add("worn before: " + string.Join(", ", worn.Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name).ToArray()));
            string[] set = { "HelmetMirewarden", "ArmorMirewardenChest", "ArmorMirewardenLegs", "CapeMirewarden" };
            // The set pieces are only equipped when already owned and not worn; none are added
            // here.
            foreach (string id in set)
            {
                ItemDrop.ItemData it = inv.GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == id);
                if (it != null && !it.m_equipped) player.EquipItem(it, false);
            }
            // Holds only the items this test created, so the clean-up removes those and nothing
            // the player owned.
            List<ItemDrop.ItemData> added = new List<ItemDrop.ItemData>();
            string[] weapons = { "KnifeSkollAndHati", "AxeBronze" };
            foreach (string weapon in weapons)
            {
                try
                {
                    GameObject pref = ObjectDB.instance.GetItemPrefab(weapon);
                    if (pref == null) { log.Add(weapon + ": no such item"); continue; }
                    inv.AddItem(pref, 1);
                    ItemDrop.ItemData it = inv.GetAllItems().LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == weapon);
                    if (it != null) { added.Add(it); log.Add(weapon + " equipped " + player.EquipItem(it, false)); }
                    // Only the axe round also adds and equips a wood shield.
                    if (weapon == "AxeBronze")
                    {
                        GameObject shield = ObjectDB.instance.GetItemPrefab("ShieldWood");
                        if (shield != null)
                        {
                            inv.AddItem(shield, 1);
                            ItemDrop.ItemData it2 = inv.GetAllItems().LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "ShieldWood");
                            if (it2 != null) { added.Add(it2); log.Add("ShieldWood equipped " + player.EquipItem(it2, false)); }
                        }
                    }
                }
                catch (Exception ex) { log.Add(weapon + ": " + ex.Message); }
                yield return new WaitForSeconds(3f);
                yield return new WaitForEndOfFrame();
                try { CaptureClean(player, Path.Combine(dir, weapon + "_stand_lefthand.png"), "lefthand"); }
                catch (Exception ex) { log.Add("shot: " + ex.Message); }
                log.Add("grip (standing): " + GripFix.Diag);

                // Crouched, with the off-hand fix forced off and then on, so the difference
                // shows in the pictures as well as in the log.
                bool crouched = SetCrouch(player, true, log);
                // The switch is turned off before the crouch settles, so the first crouched shot
                // shows the grip without the fix.
                Plugin.OffHandGrip = false;
                yield return new WaitForSeconds(2.5f);
                yield return new WaitForEndOfFrame();
                try { CaptureClean(player, Path.Combine(dir, weapon + "_crouch_lefthand_FIXOFF.png"), "lefthand"); }
                catch (Exception ex) { log.Add("shot: " + ex.Message); }
                // The diag is logged right after the switch and again 1.5 s later, so the log
                // shows both the immediate value and the settled one.
                Plugin.OffHandGrip = true;
                log.Add("grip (off, crouched): " + GripFix.Diag);
                yield return new WaitForSeconds(1.5f);
                log.Add("grip (on, crouched): " + GripFix.Diag);
                yield return new WaitForEndOfFrame();
                string[] views = { "lefthand", "front", "threequarter", "side" };
                foreach (string shot in views)
                {
                    try { CaptureClean(player, Path.Combine(dir, weapon + "_crouch_" + shot + ".png"), shot); }
                    catch (Exception ex) { log.Add("shot: " + ex.Message); }
                    yield return new WaitForSeconds(0.3f);
                }
                // The character stands only if crouching had worked, before the next weapon is
                // added.
                if (crouched) SetCrouch(player, false, log);
                yield return new WaitForSeconds(1.5f);
            }
            // Under-hood views with the whole outfit on.
            yield return new WaitForEndOfFrame();
            foreach (string shot in new[] { "underhood", "underhoodside" })
            {
                try { CaptureClean(player, Path.Combine(dir, "hood_" + shot + ".png"), shot); }
                catch (Exception ex) { log.Add("shot: " + ex.Message); }
                yield return new WaitForSeconds(0.3f);
            }
            // And again with only the helmet on.
            foreach (ItemDrop.ItemData eq in inv.GetAllItems().Where(i => i.m_equipped && i.m_dropPrefab != null && i.m_dropPrefab.name != "HelmetMirewarden").ToList())
                player.UnequipItem(eq, false);
            yield return new WaitForSeconds(2f);
            yield return new WaitForEndOfFrame();
            foreach (string shot in new[] { "underhood", "underhoodside" })
            {
                try { CaptureClean(player, Path.Combine(dir, "hoodonly_" + shot + ".png"), shot); }
                catch (Exception ex) { log.Add("shot: " + ex.Message); }
                yield return new WaitForSeconds(0.3f);
            }
            try
            {
                // Clean-up order: take everything off, remove what this test added, then put the
                // original gear back.
                foreach (ItemDrop.ItemData it in inv.GetAllItems().Where(i => i.m_equipped).ToList())
                    player.UnequipItem(it, false);
                foreach (ItemDrop.ItemData it in added) inv.RemoveItem(it);
                foreach (ItemDrop.ItemData it in worn) if (inv.ContainsItem(it)) player.EquipItem(it, false);
                log.Add("worn after: " + string.Join(", ", inv.GetAllItems().Where(i => i.m_equipped).Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name).ToArray()));
            }
            catch (Exception ex) { log.Add("re-dress: " + ex.Message); }
            // done.txt holds the whole log followed by a DONE line with the local time.
            try { File.WriteAllText(Path.Combine(dir, "done.txt"), string.Join("\n", log.ToArray()) + "\nDONE " + DateTime.Now.ToString() + "\n"); } catch (Exception) { }
            _running = false;
            yield return new WaitForSeconds(3f);
            Application.Quit();
        }

        /// <summary>
        /// Dresses every outfit of the chosen list and shoots it from fixed views and with the head
        /// turned. Depending on the tag, it adds run, attack, crouch and tool tests. Afterwards it
        /// restores the original gear, removes the pieces it added, saves the profile and quits.
        /// </summary>
        private static IEnumerator Run()
        {
            // A review run writes into review, a normal run into ingame.
            string dir = Path.Combine(Root, _review ? "review" : "ingame");
            var outfits = _review ? ReviewOutfits : Outfits;
            // Every item id named in the chosen list. This set drives both the count taken before
            // the run and the clean-up after it.
            var allTestIds = new HashSet<string>(outfits.SelectMany(o => o.Skip(1)));
            Directory.CreateDirectory(dir);
            var log = new List<string>();
            Player player = Player.m_localPlayer;
            Note("in world; waiting for the character to settle");
            yield return new WaitForSeconds(12f);
            // Inventory as it was before any changes, for comparison with inventory_after.txt.
            DumpInventory(player, Path.Combine(dir, "inventory.txt"));
            // The player's own pieces are put back on at the end of the run.
            List<ItemDrop.ItemData> worn = player.GetInventory().GetAllItems().Where(i => i.m_equipped).ToList();
            // How many of each test piece and each Mirewarden piece the player owned at the
            // start, so the clean-up keeps those and removes only what the run added.
            var occ = new Dictionary<string, int>();
            try
            {
                // Example: owning one HelmetMirewarden and none of the test pieces gives occ =
                // {HelmetMirewarden: 1}.
                foreach (ItemDrop.ItemData piece in player.GetInventory().GetAllItems()
                    .Where(i => i.m_dropPrefab != null && (i.m_dropPrefab.name.Contains("Mirewarden") || allTestIds.Contains(i.m_dropPrefab.name))))
                    occ[piece.m_dropPrefab.name] = (occ.TryGetValue(piece.m_dropPrefab.name, out int na) ? na : 0) + 1;
            }
            catch (Exception) { }
            foreach (string[] outfit in outfits)
            {
                bool isMireTest = outfit[0] == "mirewarden" || outfit[0] == "blackforest";
                // Every tag except helm_only gets the run and crouch tests.
                bool isFull = outfit[0] != "helm_only";
                // Only armor slots are emptied, so a weapon in hand stays through the outfit
                // shots.
                try { foreach (ItemDrop.ItemData e in player.GetInventory().GetAllItems().Where(i => i.m_equipped && IsArmor(i)).ToList()) player.UnequipItem(e, false); }
                catch (Exception un) { log.Add("unequip: " + un.Message); }
                yield return new WaitForSeconds(0.5f);
                foreach (string id in outfit.Skip(1))
                {
                    try
                    {
                        Inventory pinv = player.GetInventory();
                        // An owned copy is used first; a new copy is added only when none exists.
                        ItemDrop.ItemData existing = pinv.GetAllItems().FirstOrDefault(
                            i => i.m_dropPrefab != null && i.m_dropPrefab.name == id);
                        if (existing == null)
                        {
                            GameObject pref = ObjectDB.instance.GetItemPrefab(id);
                            if (pref == null) { log.Add(id + ": no such item"); continue; }
                            pinv.AddItem(pref, 1);
                            existing = pinv.GetAllItems().FirstOrDefault(
                                i => i.m_dropPrefab != null && i.m_dropPrefab.name == id);
                        }
                        if (existing == null) { log.Add(id + ": could not be added (inventory full?)"); continue; }
                        bool eq = player.EquipItem(existing, false);
                        log.Add(id + ": equipped " + eq);
                    }
                    catch (Exception ex) { log.Add(id + ": " + ex.Message); }
                }
                // Three seconds for the new pieces to appear on the model, then the end of the
                // frame before the four capture views.
                yield return new WaitForSeconds(3f);
                yield return new WaitForEndOfFrame();
                foreach (string view in new[] { "front", "side", "back", "frontclose" })
                {
                    try { Capture(player, Path.Combine(dir, outfit[0] + "_" + view + ".png"), view); }
                    catch (Exception ex) { log.Add(outfit[0] + " " + view + ": " + ex); }
                }
                // Looking around: the head must follow the look direction; close views after
                // each turn.
                string[] looks = { "left", "right", "down", "up" };
                foreach (string look in looks)
                {
                    try
                    {
                        // direction: left/right at eye level, up/down tilted steeply
                        Transform pt = player.transform;
                        // Left and right turn the forward vector 75 degrees about the vertical
                        // axis. Down and up use forward with 1.2 units of vertical added or taken
                        // away; normalized, that is y ≈ ±0.768, about 50 degrees, so SetLook sets
                        // the pitch to about -50 for up and +50 for down.
                        Vector3 lookDir = look == "left" ? (Quaternion.AngleAxis(-75, Vector3.up) * pt.forward)
                            : look == "right" ? (Quaternion.AngleAxis(75, Vector3.up) * pt.forward)
                            : look == "down" ? (pt.forward - Vector3.up * 1.2f).normalized
                            : (pt.forward + Vector3.up * 1.2f).normalized;
                        SetLook(player, lookDir);
                    }
                    catch (Exception ex) { log.Add(outfit[0] + " look " + look + ": " + ex.Message); }
                    // One second for the head to follow before the close shots.
                    yield return new WaitForSeconds(1f);
                    yield return new WaitForEndOfFrame();
                    foreach (string view in new[] { "frontclose", "sideclose", "backclose" })
                    {
                        try { Capture(player, Path.Combine(dir, outfit[0] + "_look" + look + "_" + view + ".png"), view); }
                        catch (Exception ex) { log.Add(outfit[0] + " look " + view + ": " + ex.Message); }
                    }
                }
                // The look goes back to forward, so later shots are not taken with the head
                // turned.
                try { SetLook(player, player.transform.forward); } catch (Exception) { }
                yield return new WaitForSeconds(0.6f);
                // A review run also gets the clean high-resolution views.
                if (_review)
                {
                    // Each high-resolution view waits for the end of a frame before rendering.
                    foreach (string view in new[] { "threequarter", "backquarter", "portrait", "portraitside", "portraitback" })
                    {
                        yield return new WaitForEndOfFrame();
                        try { CaptureClean(player, Path.Combine(dir, outfit[0] + "_hq_" + view + ".png"), view); }
                        catch (Exception ex) { log.Add(outfit[0] + " hq " + view + ": " + ex.Message); }
                    }
                }
                if (outfit[0] == "mirewarden")
                {
                    // Frame-by-frame close views, to catch flicker.
                    for (int i = 0; i < 6; i++)
                    {
                        // Two frames pass between each pair of shots, six pairs in all, giving
                        // flick_backclose_0 to 5 and flick_sideclose_0 to 5.
                        yield return null;
                        yield return null;
                        yield return new WaitForEndOfFrame();
                        foreach (string view in new[] { "backclose", "sideclose" })
                        {
                            try { Capture(player, Path.Combine(dir, "flick_" + view + "_" + i + ".png"), view); }
                            catch (Exception ex) { log.Add("flick " + view + ": " + ex.Message); }
                        }
                    }
                    try { LogCape(player, log); } catch (Exception ex) { log.Add("cape info: " + ex.Message); }
                    // The set's own helmet is dumped first, then a bronze helmet in the same Head
                    // space for comparison.
                    try { DumpHelmet(player, Path.Combine(dir, "helm_ours.txt"), log); }
                    catch (Exception eh) { log.Add("dump ours: " + eh); }
                    // A vanilla bronze helmet for comparison, then the set's helmet again.
                    ItemDrop.ItemData bronzeRef = null;
                    try
                    {
                        GameObject bp = ObjectDB.instance.GetItemPrefab("HelmetBronze");
                        player.GetInventory().AddItem(bp, 1);
                        bronzeRef = player.GetInventory().GetAllItems().LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "HelmetBronze");
                        log.Add("HelmetBronze equipped " + player.EquipItem(bronzeRef, false));
                    }
                    catch (Exception ebr) { log.Add("bronze: " + ebr.Message); }
                    yield return new WaitForSeconds(1.5f);
                    try { DumpHelmet(player, Path.Combine(dir, "helm_vanilla.txt"), log); }
                    catch (Exception eh) { log.Add("dump vanilla: " + eh); }
                    yield return new WaitForEndOfFrame();
                    try { Capture(player, Path.Combine(dir, "vanilla_bronze_frontclose.png"), "frontclose"); } catch (Exception) { }
                    try { Capture(player, Path.Combine(dir, "vanilla_bronze_side.png"), "side"); } catch (Exception) { }
                    try
                    {
                        // The bronze helmet is removed from the inventory entirely, and the first
                        // HelmetMirewarden found is worn again.
                        if (bronzeRef != null) { player.UnequipItem(bronzeRef, false); player.GetInventory().RemoveItem(bronzeRef); }
                        ItemDrop.ItemData helmet = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "HelmetMirewarden");
                        if (helmet != null) player.EquipItem(helmet, false);
                    }
                    catch (Exception er) { log.Add("re-equip: " + er.Message); }
                    yield return new WaitForSeconds(1f);
                }
                // ---- Movement test: the character is run forward through its own move fields,
                // with PlayerController off so the two cannot fight, and shot while running.
                // Afterwards it is put back where it started.
                if (isFull)
                {
                    // Start position, used to measure how far the character ran and to put it back
                    // afterwards.
                    Vector3 runStart = player.transform.position;
                    PlayerController pc = player.GetComponent<PlayerController>();
                    FieldInfo fMoveDir = typeof(Character).GetField("m_moveDir", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    FieldInfo fRun = typeof(Character).GetField("m_run", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (fMoveDir != null && fRun != null)
                    {
                        // The controller is disabled for the whole run and enabled again after the
                        // loop.
                        if (pc != null) pc.enabled = false;
                        float runStarted = Time.time;
                        int step = 0;
                        // The loop lasts about 2.4 seconds, and the move direction and run flag
                        // are written again on every frame.
                        while (Time.time - runStarted < 2.4f)
                        {
                            try
                            {
                                fMoveDir.SetValue(player, player.transform.forward);
                                fRun.SetValue(player, true);
                            }
                            catch (Exception) { }
                            // Step k fires once more than 1.0 + 0.45k seconds have passed, at most
                            // three times: at about 1.0, 1.45 and 1.9 s. Each step writes a side
                            // and a back shot named run0 to run2.
                            if (Time.time - runStarted > 1.0f + 0.45f * step && step < 3)
                            {
                                yield return new WaitForEndOfFrame();
                                foreach (string view in new[] { "side", "back" })
                                {
                                    try { Capture(player, Path.Combine(dir, outfit[0] + "_run" + step + "_" + view + ".png"), view); }
                                    catch (Exception ex) { log.Add("run shot: " + ex.Message); }
                                }
                                step++;
                            }
                            yield return null;
                        }
                        try { fMoveDir.SetValue(player, Vector3.zero); fRun.SetValue(player, false); } catch (Exception) { }
                        // The distance from the start is logged with one decimal.
                        log.Add(outfit[0] + " ran " + Vector3.Distance(runStart, player.transform.position).ToString("0.0") + " m");
                        if (pc != null) pc.enabled = true;
                        yield return new WaitForSeconds(0.5f);
                        try
                        {
                            // Both the rigidbody and the transform are reset and the velocity is
                            // zeroed, so the character is back at the start and does not keep
                            // moving.
                            Rigidbody body = player.GetComponent<Rigidbody>();
                            if (body != null)
                            {
                                body.position = runStart;
                                body.linearVelocity = Vector3.zero;
                            }
                            player.transform.position = runStart;
                        }
                        catch (Exception ex) { log.Add("return: " + ex.Message); }
                        yield return new WaitForSeconds(1.5f);
                    }
                    else log.Add("run test: fields not found");
                }
                // ---- Attack test: a knife is equipped, shot at rest, then three attacks are
                // shot mid-swing.
                if (isMireTest || outfit[0] == "norse")
                {
                    ItemDrop.ItemData weapon = null;
                    try {
                        Inventory winv = player.GetInventory();
                        // Falls back to KnifeFlint when the first lookup returns null.
                        GameObject wp = ObjectDB.instance.GetItemPrefab("KnifeCopper") ?? ObjectDB.instance.GetItemPrefab("KnifeFlint");
                        if (wp != null)
                        {
                            winv.AddItem(wp, 1);
                            weapon = winv.GetAllItems().LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == wp.name);
                            if (weapon != null) log.Add("weapon " + wp.name + ": equipped " + player.EquipItem(weapon, false));
                        }
                    } catch (Exception ew) { log.Add("weapon: " + ew.Message); }
                    yield return new WaitForSeconds(2.5f);
                    yield return new WaitForEndOfFrame();
                    foreach (string view in new[] { "front", "side", "back", "frontclose" })
                    {
                        try { Capture(player, Path.Combine(dir, outfit[0] + "_combat_idle_" + view + ".png"), view); }
                        catch (Exception ex) { log.Add("combat " + view + ": " + ex.Message); }
                    }
                    for (int i = 0; i < 3; i++)
                    {
                        // StartAttack gets no target, and its second argument is true only for the
                        // third attack (i = 2); the boolean result is logged.
                        try { log.Add("attack " + i + ": " + player.StartAttack(null, i == 2)); }
                        catch (Exception ex) { log.Add("attack: " + ex.Message); }
                        // The shots are taken 0.22 s into each swing, and 1.2 s pass before the
                        // next attack.
                        yield return new WaitForSeconds(0.22f);
                        yield return new WaitForEndOfFrame();
                        foreach (string view in new[] { "front", "back", "side" })
                        {
                            try { Capture(player, Path.Combine(dir, outfit[0] + "_combat_attack" + i + "_" + view + ".png"), view); }
                            catch (Exception ex) { log.Add("attack shot: " + ex.Message); }
                        }
                        yield return new WaitForSeconds(1.2f);
                    }
                    // The knife is taken off and removed from the inventory, so it does not count
                    // as player gear afterwards.
                    try { if (weapon != null) { player.UnequipItem(weapon, false); player.GetInventory().RemoveItem(weapon); } }
                    catch (Exception ex) { log.Add("weapon off: " + ex.Message); }
                    yield return new WaitForSeconds(1f);
                }
                // ---- Crouch test.
                if (isFull)
                {
                    // crouch through the real input flag so the crouch clip actually plays
                    bool crouched = SetCrouch(player, true, log);
                    yield return new WaitForSeconds(2.5f);
                    yield return new WaitForEndOfFrame();
                    foreach (string view in new[] { "side", "back" })
                    {
                        try { Capture(player, Path.Combine(dir, outfit[0] + "_crouch_" + view + ".png"), view); }
                        catch (Exception ex) { log.Add(outfit[0] + " crouch " + view + ": " + ex); }
                    }
                    if (crouched) SetCrouch(player, false, log);
                    yield return new WaitForSeconds(1.5f);
                }
                // ---- Tool pose: an axe in hand, shot from the front and close at the hand.
                if (outfit[0] == "mirewarden_nocape" || outfit[0] == "blackforest_nocape" || outfit[0] == "norse")
                {
                    ItemDrop.ItemData tool = null;
                    try
                    {
                        Inventory tinv = player.GetInventory();
                        // Falls back to AxeStone when AxeBronze is not found.
                        GameObject tp = ObjectDB.instance.GetItemPrefab("AxeBronze") ?? ObjectDB.instance.GetItemPrefab("AxeStone");
                        if (tp != null)
                        {
                            tinv.AddItem(tp, 1);
                            tool = tinv.GetAllItems().LastOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == tp.name);
                            if (tool != null) log.Add("tool " + tp.name + ": equipped " + player.EquipItem(tool, false));
                        }
                    } catch (Exception et) { log.Add("tool: " + et.Message); }
                    yield return new WaitForSeconds(2.5f);
                    yield return new WaitForEndOfFrame();
                    foreach (string view in new[] { "front", "handclose" })
                    {
                        try { Capture(player, Path.Combine(dir, outfit[0] + "_tool_" + view + ".png"), view); }
                        catch (Exception ex) { log.Add(outfit[0] + " tool " + view + ": " + ex); }
                    }
                    try { if (tool != null) { player.UnequipItem(tool, false); player.GetInventory().RemoveItem(tool); } }
                    catch (Exception et) { log.Add("tool off: " + et.Message); }
                    yield return new WaitForSeconds(1f);
                }
            }
            // The player's own gear is put back on as it was when the run started.
            try
            {
                // Everything is taken off first, so the original set goes back on without pieces
                // from the last outfit mixed in.
                Inventory pinv = player.GetInventory();
                foreach (ItemDrop.ItemData i in pinv.GetAllItems().Where(x => x.m_equipped).ToList())
                    player.UnequipItem(i, false);
                foreach (ItemDrop.ItemData i in worn) if (pinv.ContainsItem(i)) player.EquipItem(i, false);
            }
            catch (Exception ex) { log.Add("re-dress: " + ex.Message); }
            try
            {
                Inventory pinv = player.GetInventory();
                var after = new Dictionary<string, int>(); // name -> how many kept so far
                // Equipped copies are visited first, so when only some copies are kept, the worn
                // ones stay.
                foreach (ItemDrop.ItemData i in pinv.GetAllItems()
                    .Where(x => x.m_dropPrefab != null && (x.m_dropPrefab.name.Contains("Mirewarden") || allTestIds.Contains(x.m_dropPrefab.name)))
                    .OrderByDescending(x => x.m_equipped).ToList())
                {
                    string key = i.m_dropPrefab.name;
                    int owned = occ.TryGetValue(key, out int o) ? o : 0;
                    // The keep count is the number owned at the start; for Mirewarden pieces it is
                    // at least one in a normal run and exactly that number in a review. Example: a
                    // normal run that started with no HelmetMirewarden and now holds two keeps the
                    // first and removes the second; a review run removes both.
                    int keep = key.Contains("Mirewarden") ? Math.Max((!_review ? 1 : 0), owned) : owned;
                    int count = after.TryGetValue(key, out int c) ? c : 0;
                    after[key] = count + 1;
                    // Copies beyond the keep count are unequipped before they are removed.
                    if (after[key] > keep) { if (i.m_equipped) player.UnequipItem(i, false); pinv.RemoveItem(i); }
                }
                DumpInventory(player, Path.Combine(dir, "inventory_after.txt"));
                // The result is saved into the profile, or logging out reverts it.
                MethodInfo save = typeof(Game).GetMethod("SavePlayerProfile",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (save != null && Game.instance != null)
                {
                    // Same argument building as in SaveAndQuit: every bool gets true, anything
                    // else its default or null.
                    save.Invoke(Game.instance, save.GetParameters()
                        .Select(pp => pp.ParameterType == typeof(bool) ? (object)true
                            : pp.HasDefaultValue ? pp.DefaultValue : null).ToArray());
                    log.Add("player profile saved");
                }
            }
            catch (Exception ex) { log.Add("keep pieces: " + ex.Message); }
            // Written after the save, so done.txt appears only once the profile work is over.
            try { File.WriteAllText(Path.Combine(dir, "done.txt"), string.Join("\n", log.ToArray()) + "\nDONE " + DateTime.Now.ToString() + "\n"); } catch (Exception) { }
            _running = false;
            yield return new WaitForSeconds(2f);
            // Two seconds after the marker is written, the game quits.
            Application.Quit();
        }

        /// <summary>Clean game-art render of the wearer at 1600x2000 with 8x antialiasing and
        /// its own soft directional light, from a named view.</summary>
        private static void CaptureClean(Player player, string path, string shot)
        {
            Camera main = Camera.main;
            if (main == null) throw new Exception("no main camera");
            Transform t = player.transform;
            Vector3 forward = t.forward;
            Vector3 right = t.right;
            Vector3 center = t.position + Vector3.up * 1.0f;
            float dist = 3.4f;
            // A little narrower than the 40 degrees Capture uses.
            float fov = 38f;
            Vector3 view;
            switch (shot)
            {
                case "threequarter":
                    // (forward + 0.75 right) normalizes to 0.8 forward and 0.6 right, about 37
                    // degrees towards the character's right.
                    view = (forward + right * 0.75f).normalized;
                    break;
                case "side":
                    view = right;
                    break;
                case "back":
                    view = -forward;
                    break;
                case "backquarter":
                    // The mirror of threequarter: 0.8 behind and 0.6 to the left.
                    view = (-forward - right * 0.75f).normalized;
                    break;
                case "portrait":
                    // Head height at 1.5 m, seen from 1.6 m away and a little from the right.
                    view = (forward + right * 0.35f).normalized;
                    center = t.position + Vector3.up * 1.5f;
                    dist = 1.6f;
                    break;
                case "portraitside":
                    view = right;
                    center = t.position + Vector3.up * 1.55f;
                    dist = 1.4f;
                    break;
                case "portraitback":
                    view = (-forward + right * 0.4f).normalized;
                    center = t.position + Vector3.up * 1.55f;
                    dist = 1.4f;
                    break;
                case "lefthand":
                    {
                        Transform lh = player.GetComponentsInChildren<Transform>().FirstOrDefault(x => x.name == "LeftHand");
                        // When the LeftHand bone is missing, the shot falls back to one metre
                        // above the feet.
                        center = lh != null ? lh.position : t.position + Vector3.up;
                        view = (forward - right * 0.35f + Vector3.up * 0.2f).normalized;
                        dist = 1.25f;
                        break;
                    }
                case "underhood":
                    // Looks up under the hood from below and in front. (0.55, -0.8) normalizes to
                    // about (0.566, -0.824), so the camera sits about 0.85 m ahead at 1.6 - 1.24 +
                    // 0.12 ≈ 0.48 m height, aimed up at 1.6 m.
                    view = (forward * 0.55f + Vector3.down * 0.8f).normalized;
                    center = t.position + Vector3.up * 1.6f;
                    dist = 1.5f;
                    break;
                case "underhoodside":
                    // The same low angle, but also shifted to the character's right.
                    view = (forward * 0.4f + right * 0.45f + Vector3.down * 0.8f).normalized;
                    center = t.position + Vector3.up * 1.6f;
                    dist = 1.5f;
                    break;
                default:
                    // front and any name not listed above look straight from the front at 3.4 m.
                    view = forward;
                    break;
            }
            GameObject camObj = new GameObject("ArmorSetShowcaseCam");
            Camera cam = camObj.AddComponent<Camera>();
            cam.CopyFrom(main);
            cam.fieldOfView = fov;
            // The camera sits 0.12 m above the point on the view line, so the body views look
            // slightly down.
            camObj.transform.position = center + view * dist + Vector3.up * 0.12f;
            camObj.transform.LookAt(center);
            GameObject lightObj = new GameObject("ArmorSetShowcaseLight");
            Light l = lightObj.AddComponent<Light>();
            l.type = LightType.Directional; l.intensity = 0.55f; l.shadows = LightShadows.None;
            // The light comes from the camera's side, moved sideways by Cross(Vector3.up, view),
            // and points downward, so the lit side faces the camera.
            lightObj.transform.rotation = Quaternion.LookRotation(-(view + Vector3.Cross(Vector3.up, view) * 0.5f).normalized + Vector3.down * 0.5f);
            RenderTexture rt = new RenderTexture(1600, 2000, 24);
            // 8x multisampling applies to the render target; CopyFrom does not carry this setting
            // from the main camera.
            rt.antiAliasing = 8;
            Texture2D tex = new Texture2D(1600, 2000, TextureFormat.RGB24, false);
            RenderTexture prev = RenderTexture.active;
            try
            {
                cam.targetTexture = rt;
                cam.Render();
                RenderTexture.active = rt;
                // The read size matches the target and the texture, 1600x2000, so the whole
                // picture is copied.
                tex.ReadPixels(new Rect(0, 0, 1600, 2000), 0, 0);
                tex.Apply();
                File.WriteAllBytes(path, tex.EncodeToPNG());
            }
            finally
            {
                // The same clean-up as in Capture: it runs whether or not the write succeeded.
                RenderTexture.active = prev;
                cam.targetTexture = null;
                UnityEngine.Object.Destroy(camObj); UnityEngine.Object.Destroy(lightObj);
                UnityEngine.Object.Destroy(rt); UnityEngine.Object.Destroy(tex);
            }
        }

        // Showcase pictures of the Mirewarden set at a fixed noon: the full set, the set
        // without the cloak, then each piece alone. The pieces must already be in the
        // inventory; the character's own gear and the time of day are put back afterwards.
        private static IEnumerator Showcase()
        {
            string dir = Path.Combine(Root, "showcase");
            Directory.CreateDirectory(dir);
            var log = new List<string>();
            Player player = Player.m_localPlayer;
            Note("showcase: waiting for the character to settle");
            yield return new WaitForSeconds(12f);
            Inventory inv = player.GetInventory();
            // This snapshot is both logged and used for the re-dress at the end.
            List<ItemDrop.ItemData> worn = inv.GetAllItems().Where(i => i.m_equipped).ToList();
            log.Add("worn before: " + string.Join(", ", worn.Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name).ToArray()));
            // a clear noon sky for the shots, put back where it was
            EnvMan env = EnvMan.instance;
            // Both fields stay null when the lookup fails, and the restore step below then leaves
            // the time of day alone.
            FieldInfo fDbgOn = null, fDbgTime = null;
            object wasOn = null, wasTime = null;
            try
            {
                const BindingFlags nf = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                fDbgOn = typeof(EnvMan).GetField("m_debugTimeOfDay", nf);
                fDbgTime = typeof(EnvMan).GetField("m_debugTime", nf);
                if (env != null && fDbgOn != null && fDbgTime != null)
                {
                    // The old values are kept as boxed objects, so they can be written back
                    // unchanged.
                    wasOn = fDbgOn.GetValue(env);
                    wasTime = fDbgTime.GetValue(env);
                    fDbgOn.SetValue(env, true);
                    fDbgTime.SetValue(env, 0.42f);
                }
                else log.Add("time of day: fields not found");
            }
            catch (Exception e) { log.Add("time of day: " + e.Message); }
            // A fixed list where the first entry is the file tag. Nothing is added; pieces missing
            // from the inventory are logged and the shots are still taken.
            string[][] showcaseOutfits = new string[][]
            {
                new string[] { "set_full", "HelmetMirewarden", "ArmorMirewardenChest", "ArmorMirewardenLegs", "CapeMirewarden" },
                new string[] { "set_nocloak", "HelmetMirewarden", "ArmorMirewardenChest", "ArmorMirewardenLegs" },
                new string[] { "piece_helmet", "HelmetMirewarden" },
                new string[] { "piece_jerkin", "ArmorMirewardenChest" },
                new string[] { "piece_greaves", "ArmorMirewardenLegs" },
                new string[] { "piece_cloak", "CapeMirewarden" },
            };
            foreach (string[] outfit in showcaseOutfits)
            {
                try
                {
                    // Everything equipped comes off, so each single-piece shot shows only that
                    // piece.
                    foreach (ItemDrop.ItemData e in inv.GetAllItems().Where(i => i.m_equipped).ToList())
                        player.UnequipItem(e, false);
                    foreach (string id in outfit.Skip(1))
                    {
                        ItemDrop.ItemData it = inv.GetAllItems().FirstOrDefault(
                            i => i.m_dropPrefab != null && i.m_dropPrefab.name == id);
                        if (it == null) { log.Add(id + ": not in the inventory"); continue; }
                        player.EquipItem(it, false);
                    }
                }
                catch (Exception e) { log.Add(outfit[0] + " dress: " + e.Message); }
                // The full set gets a longer settle than a single piece before the shots.
                yield return new WaitForSeconds(outfit[0] == "set_full" ? 6f : 3f);
                // set_full gets six views, the helmet alone gets the three portrait views, and
                // every other piece gets front, three-quarter and back.
                string[] shots = outfit[0] == "set_full"
                    ? new[] { "front", "threequarter", "side", "back", "backquarter", "portrait" }
                    // the helmet alone gets the portrait views, every other piece three body views
                    : outfit[0] == "piece_helmet" ? new[] { "portrait", "portraitside", "portraitback" } : new[] { "front", "threequarter", "back" };
                foreach (string shot in shots)
                {
                    // Each shot waits for the end of a frame, then 0.4 s pass before the next one.
                    yield return new WaitForEndOfFrame();
                    try { CaptureClean(player, Path.Combine(dir, outfit[0] + "_" + shot + ".png"), shot); }
                    catch (Exception e) { log.Add(outfit[0] + " " + shot + ": " + e.Message); }
                    yield return new WaitForSeconds(0.4f);
                }
            }
            try
            {
                foreach (ItemDrop.ItemData e in inv.GetAllItems().Where(i => i.m_equipped).ToList())
                    player.UnequipItem(e, false);
                // Only pieces still in the inventory are put back on.
                foreach (ItemDrop.ItemData w in worn) if (inv.ContainsItem(w)) player.EquipItem(w, false);
                log.Add("worn after: " + string.Join(", ", inv.GetAllItems().Where(i => i.m_equipped).Select(i => i.m_dropPrefab != null ? i.m_dropPrefab.name : i.m_shared.m_name).ToArray()));
            }
            catch (Exception e) { log.Add("re-dress: " + e.Message); }
            try
            {
                if (env != null && fDbgOn != null)
                {
                    // The debug flag and the time are restored to the values read before the
                    // shots.
                    fDbgOn.SetValue(env, wasOn);
                    fDbgTime.SetValue(env, wasTime);
                }
            }
            catch (Exception) { }
            // done.txt holds the whole log and a DONE line.
            try { File.WriteAllText(Path.Combine(dir, "done.txt"), string.Join("\n", log.ToArray()) + "\nDONE " + DateTime.Now.ToString() + "\n"); } catch (Exception) { }
            _running = false;
            yield return new WaitForSeconds(3f);
            // Three seconds after the marker, the game quits.
            Application.Quit();
        }
    }
}
