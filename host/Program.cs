/*
 * The start. Does what BepInEx and the game do for the mod, and no more: loads Jotunn and the
 * plugin onto a manager object as the chainloader does, boots the game's databases (Jotunn's
 * events fire), spawns the local player, runs frames, and reads the player's actions as typed
 * lines from stdin. Options: --name <player> (default "tsting"), --menu (start at the main menu,
 * where the developer tools' AutoStart enters the world).
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

namespace ArmorSet.Host
{
    /// <summary>
    /// Holds the whole run in static state: Start boots once, Do turns each typed line into calls
    /// on the game and then advances frames through Frames so the result can be read, and Main
    /// feeds stdin lines to Do until quit.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// Read fresh on each access, so it is null until the game has spawned the local player,
        /// which Do checks before every action but frames and quit.
        /// </summary>
        public static Player Player => Player.m_localPlayer;

        /// <summary>
        /// Set on the first Start, so a second call returns at once and the manager and game
        /// objects are made only once.
        /// </summary>
        private static bool _booted;
        /// <summary>
        /// Every number parsed and printed goes through the invariant culture, so "1.5" reads as
        /// one and a half whatever the machine's locale, and output always uses a dot.
        /// </summary>
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        /// <summary>Loads the plugins and the game's databases, then spawns the player or shows the main menu.</summary>
        public static void Start(string playerName = "tsting", bool atMenu = false)
        {
            if (_booted) return;
            _booted = true;
            var manager = new GameObject("BepInEx_Manager");
            // Kept across scene loads, so the plugins loaded onto it stay for the whole run.
            Object.DontDestroyOnLoad(manager);
            Chainloader.LoadPlugin(manager, typeof(Jotunn.Main));
            Chainloader.LoadPlugin(manager, typeof(Plugin));
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNetScene>();
            // Enemy and the equip and recipe actions later look prefabs up through these two
            // components' instances.
            main.AddComponent<ObjectDB>();
            // Set before either starter below is added, so whichever one starts the game finds the
            // named profile.
            Game.SetProfile(new PlayerProfile(playerName));
            // Game.Start spawns the profile's character; at the main menu FejdStartup starts the game.
            if (atMenu) new GameObject("_FejdStartup").AddComponent<FejdStartup>();
            else main.AddComponent<Game>();
            Frames(3);
        }

        public static void Frames(int n)
        {
            // Stops early once quit is requested, so a quit raised inside a long frames count ends
            // the run at once; n of zero or less runs no frame.
            for (int i = 0; i < n && !Engine.QuitRequested; i++) Engine.RunFrame();
        }

        /// <summary>Runs one typed action and returns what it printed.</summary>
        public static string Do(string line)
        {
            // Empty entries are dropped, so "  hit  fire 10 " gives hit, fire and 10; the first
            // word picks the action.
            string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return "";
            Player p = Player;
            // frames and quit are the only actions that work before a player exists, so frames can
            // be run at the menu until the world is entered.
            if (p == null && a[0] != "frames" && a[0] != "quit") return "no player yet";
            switch (a[0])
            {
                case "equip":
                {
                    // equip <prefab> [quality]
                    GameObject prefab = a.Length > 1 ? ObjectDB.instance.GetItemPrefab(a[1]) : null;
                    if (prefab == null) return a.Length > 1 ? "no item " + a[1] : "equip <prefab> [quality]";
                    // quality stays 1 when no quality is typed.
                    int max = prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_maxQuality, quality = 1;
                    // NumberStyles.None rejects signs, spaces and decimals, so for a max quality
                    // of 4, "3" is taken while "+3", "3.0" or "5" all give the range message.
                    if (a.Length > 2 && (!int.TryParse(a[2], NumberStyles.None, Ci, out quality) || quality < 1 || quality > max))
                        return "quality 1 to " + max;
                    // An item of that prefab and quality already carried is worn again, so repeated equips don't fill the inventory.
                    ItemDrop.ItemData item = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab == prefab && i.m_quality == quality)
                        ?? p.GetInventory().AddItem(a[1], 1, quality, 0);
                    // A null from AddItem is reported as a full inventory.
                    if (item == null) return "inventory full";
                    bool ok = p.EquipItem(item);
                    Frames(2);
                    return (ok ? "equipped " : "could not equip ") + a[1] + (a.Length > 2 ? " at quality " + quality : "");
                }
                case "unequip":
                {
                    // Only equipped items are searched, so an unworn copy of the same prefab is
                    // never taken off; with no name typed the index throws and Main prints it as
                    // an error line.
                    ItemDrop.ItemData item = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_equipped && i.m_dropPrefab != null && i.m_dropPrefab.name == a[1]);
                    if (item == null) return "not wearing " + a[1];
                    p.UnequipItem(item);
                    Frames(2);
                    return "unequipped " + a[1];
                }
                case "frames":
                    // The count is not checked here: a missing or non-numeric one throws, and Main
                    // prints the error.
                    Frames(int.Parse(a[1], Ci));
                    return "ran " + a[1] + " frames";
                case "hit":
                {
                    // hit <damage type> <amount> <attacker distance>
                    float before = p.GetHealth();
                    // Without a fourth word the distance is 1.5; Enemy puts the one shared
                    // greydwarf that far ahead of the player.
                    Character enemy = Enemy(a.Length > 3 ? float.Parse(a[3], Ci) : 1.5f);
                    // An unknown type name falls to Damage's default field, so "hit x 10" still
                    // sends 10.
                    var hit = new HitData { m_damage = Damage(a[1], float.Parse(a[2], Ci)) };
                    hit.m_point = p.transform.position;
                    hit.SetAttacker(enemy);
                    p.Damage(hit);
                    Frames(1);
                    // The damage is health before minus after, so 100 falling to 87.5 prints took
                    // 12.5; "0.##" drops trailing zeros.
                    return "took " + (before - p.GetHealth()).ToString("0.##", Ci) + " damage from " + enemy.name + "; health " + p.GetHealth().ToString("0.##", Ci) + "; attacker health " + enemy.GetHealth().ToString("0.##", Ci);
                }
                case "deal":
                {
                    // deal <damage type> <amount>
                    Character enemy = Enemy(1.5f);
                    // Read after Enemy has moved the shared greydwarf, so the difference covers
                    // only this hit, not damage left from earlier actions.
                    float before = enemy.GetHealth();
                    var hit = new HitData { m_damage = Damage(a[1], float.Parse(a[2], Ci)) };
                    hit.m_point = enemy.transform.position;
                    hit.SetAttacker(p);
                    enemy.Damage(hit);
                    Frames(1);
                    return "dealt " + (before - enemy.GetHealth()).ToString("0.##", Ci) + " damage";
                }
                case "fall":
                {
                    // Num rejects a missing, non-numeric or infinite height, so "fall inf" gives
                    // the usage line.
                    if (!Num(a, 1, out float height)) return "fall <height>";
                    float before = p.GetHealth();
                    float seconds = p.Fall(height);
                    Frames(1);
                    return "fell " + a[1] + " m: " + (before - p.GetHealth()).ToString("0.##", Ci) + " damage; the fall took " + seconds.ToString("0.##", Ci) + " s";
                }
                case "crouch":
                {
                    // A crouch press toggles crouching, as the game's input does; pressed only when it changes something.
                    if (a.Length < 2 || (a[1] != "on" && a[1] != "off")) return "crouch on|off";
                    if (p.IsCrouching() != (a[1] == "on")) p.SetControls(Vector3.zero, false, false, true, false);
                    Frames(2);
                    // Read after two frames, so the reply shows the state the game settled on
                    // rather than the one asked for.
                    return p.IsCrouching() ? "crouching" : "standing";
                }
                case "turn":
                {
                    if (!Num(a, 1, out float degrees)) return "turn <degrees>";
                    // The typed angle is added to the current facing, not set: the rotation turns
                    // the forward vector about the vertical, so "turn 90" twice faces the opposite
                    // way.
                    p.SetLookDir(Quaternion.Euler(0f, degrees, 0f) * p.transform.forward);
                    Frames(1);
                    // The yaw is read back from the transform, from 0 to 360, so "turn -90" from 0
                    // prints 270.
                    return "facing " + p.transform.eulerAngles.y.ToString("0.#", Ci) + " degrees";
                }
                case "run":
                {
                    // Forward and run held for that long; the stamina used is summed frame by frame, as it comes back once spent.
                    if (!Num(a, 1, out float seconds) || seconds <= 0f) return "run <seconds>";
                    Vector3 from = p.transform.position;
                    float used = 0f;
                    // The duration becomes a frame count at the current frame time, e.g. 2 s at a
                    // 0.02 s step is 100 frames; less than half a frame rounds to none.
                    int frames = Mathf.RoundToInt(seconds / Time.deltaTime);
                    // Forward and run stay held through the loop, as SetControls is not called
                    // inside it, and are released after it.
                    p.SetControls(p.transform.forward, false, false, false, true);
                    for (int i = 0; i < frames; i++)
                    {
                        float stamina = p.GetStamina();
                        Frames(1);
                        // Only drops are added, so stamina regained between frames never lowers
                        // the total.
                        used += Mathf.Max(0f, stamina - p.GetStamina());
                    }
                    p.SetControls(Vector3.zero, false, false, false, false);
                    return "ran " + Vector3.Distance(from, p.transform.position).ToString("0.##", Ci) + " m; stamina used " + used.ToString("0.##", Ci);
                }
                case "jump":
                {
                    float stamina = p.GetStamina();
                    p.SetControls(Vector3.zero, false, true, false, false);
                    // Still on the ground straight after the press means no jump happened; the
                    // reply then gives the stamina as it was.
                    if (p.IsOnGround()) return "could not jump; stamina " + stamina.ToString("0.##", Ci);
                    // Taken before any frame runs, so the cost is that of the jump alone.
                    float used = stamina - p.GetStamina();
                    // Down again before the next action.
                    for (int i = 0; i < 600 && !p.IsOnGround(); i++) Frames(1);
                    return "jumped; stamina used " + used.ToString("0.##", Ci);
                }
                case "attack":
                {
                    float stamina = p.GetStamina();
                    p.SetControls(Vector3.zero, true, false, false, false);
                    // As with jump, the cost is read straight after the press; no stamina spent is
                    // taken as a refused attack.
                    float used = stamina - p.GetStamina();
                    Frames(1);
                    return used > 0f ? "attacked; stamina used " + used.ToString("0.##", Ci) : "could not attack; stamina " + stamina.ToString("0.##", Ci);
                }
                case "recipe":
                {
                    // Per quality: the station level and what the craft (1) or the upgrade to it takes.
                    GameObject prefab = a.Length > 1 ? ObjectDB.instance.GetItemPrefab(a[1]) : null;
                    if (prefab == null) return a.Length > 1 ? "no item " + a[1] : "recipe <prefab>";
                    ItemDrop.ItemData data = prefab.GetComponent<ItemDrop>().m_itemData;
                    Recipe r = ObjectDB.instance.GetRecipe(data);
                    if (r == null) return "no recipe for " + a[1];
                    var sb = new StringBuilder();
                    // One line per quality from 1 to the max, e.g. a max of 3 gives craft, upgrade
                    // to 2 and upgrade to 3.
                    for (int q = 1; q <= data.m_shared.m_maxQuality; q++)
                    {
                        if (q > 1) sb.AppendLine();
                        sb.Append(q == 1 ? "craft" : "upgrade to " + q);
                        sb.Append(r.m_craftingStation != null ? " at " + r.m_craftingStation.name + " level " + r.GetRequiredStationLevel(q) : " by hand").Append(':');
                        foreach (Piece.Requirement req in r.m_resources)
                            if (req.m_resItem != null && req.GetAmount(q) > 0) sb.Append(' ').Append(req.m_resItem.name).Append(" x").Append(req.GetAmount(q));
                    }
                    return sb.ToString();
                }
                case "se":
                {
                    // Looked up by the stable hash of the typed name; a null back is reported as
                    // refused.
                    StatusEffect se = p.GetSEMan().AddStatusEffect(a[1].GetStableHashCode(), true);
                    Frames(1);
                    return se != null ? "status effect " + a[1] + " added" : "status effect " + a[1] + " refused";
                }
                case "stats":
                    return Stats(p);
                case "quit":
                    // Main's loop and Frames both check this flag, so the run ends after this
                    // reply.
                    Engine.QuitRequested = true;
                    return "bye";
            }
            return "unknown action " + a[0];
        }

        /// <summary>
        /// Builds three lines: health as current/max with max stamina, eitr, carry weight and
        /// armor; each skill's level; the active status effects by name. A fourth line follows only
        /// when a LeftHandMiddle1 bone is found.
        /// </summary>
        public static string Stats(Player p)
        {
            var sb = new StringBuilder();
            p.GetTotalFoodValue(out float hp, out float stamina, out float eitr);
            sb.Append("health ").Append(p.GetHealth().ToString("0.##", Ci)).Append('/').Append(p.GetMaxHealth().ToString("0.##", Ci));
            sb.Append(" stamina ").Append(p.GetMaxStamina().ToString("0.##", Ci));
            sb.Append(" eitr ").Append(p.GetMaxEitr().ToString("0.##", Ci));
            sb.Append(" carry ").Append(p.GetMaxCarryWeight().ToString("0.##", Ci));
            sb.Append(" armor ").Append(p.GetBodyArmor().ToString("0.##", Ci)).AppendLine();
            sb.Append("skills");
            // None and All are skipped, so only the real skills are listed.
            foreach (Skills.SkillType t in Enum.GetValues(typeof(Skills.SkillType)))
                if (t != Skills.SkillType.None && t != Skills.SkillType.All)
                    sb.Append(' ').Append(t).Append('=').Append(p.GetSkills().GetSkillLevel(t).ToString("0.##", Ci));
            sb.AppendLine();
            sb.Append("status effects:");
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects()) sb.Append(' ').Append(se.name);
            // The off-hand grip as the frame left it: the bend of the left middle finger's first joint.
            Transform finger = p.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == "LeftHandMiddle1");
            // The angle between identity and the local rotation is the joint's total turn against
            // its parent, in degrees, whatever its axis.
            if (finger != null) sb.AppendLine().Append("left hand: middle finger bent ").Append(Quaternion.Angle(Quaternion.identity, finger.localRotation).ToString("0.#", Ci)).Append(" degrees");
            return sb.ToString();
        }

        // One enemy, kept in front of the player at the given distance.
        private static Character _enemy;
        /// <summary>
        /// Made from the Greydwarf prefab on first use and reused after, so damage from earlier hit
        /// and deal actions carries over; each call only moves it.
        /// </summary>
        private static Character Enemy(float distance)
        {
            if (_enemy == null)
                _enemy = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf")).GetComponent<Character>();
            // Placed along the player's current forward, so after a turn it stands in the new
            // facing direction.
            _enemy.transform.position = Player.transform.position + Player.transform.forward * distance;
            return _enemy;
        }

        // A number argument; false when it is missing or not a finite number.
        private static bool Num(string[] a, int i, out float v)
        {
            v = 0f;
            // NumberStyles.Float takes signs, decimals and exponents, so "-2.5e1" is -25; IsFinite
            // then refuses "Infinity" and "NaN", which parse.
            return a.Length > i && float.TryParse(a[i], NumberStyles.Float, Ci, out v) && float.IsFinite(v);
        }

        /// <summary>
        /// Puts the whole amount into the one field named; any other name, a misspelt one included,
        /// goes to m_damage.
        /// </summary>
        private static HitData.DamageTypes Damage(string type, float amount)
        {
            var d = new HitData.DamageTypes();
            switch (type)
            {
                case "blunt": d.m_blunt = amount; break;
                case "slash": d.m_slash = amount; break;
                case "pierce": d.m_pierce = amount; break;
                case "fire": d.m_fire = amount; break;
                case "frost": d.m_frost = amount; break;
                case "lightning": d.m_lightning = amount; break;
                case "poison": d.m_poison = amount; break;
                case "spirit": d.m_spirit = amount; break;
                default: d.m_damage = amount; break;
            }
            return d;
        }

        public static int Main(string[] args)
        {
            int n = Array.IndexOf(args, "--name");
            // --name takes the next argument only when there is one, so a trailing --name falls
            // back to "tsting".
            Start(n >= 0 && n + 1 < args.Length ? args[n + 1] : "tsting", args.Contains("--menu"));
            string line;
            // Reads until quit or the end of input, so a piped script ends the run when it runs
            // out.
            while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
            {
                // An exception from any action becomes one error line, and the loop goes on to the
                // next line.
                try { Console.WriteLine(Do(line)); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
            // Returns 0 whether the run ended by quit or by the end of input.
            return 0;
        }
    }
}
