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
    public static class Host
    {
        public static Player Player => Player.m_localPlayer;

        private static bool _booted;
        private static readonly CultureInfo Ci = CultureInfo.InvariantCulture;

        /// <summary>Loads the plugins and the game's databases, then spawns the player or shows the main menu.</summary>
        public static void Start(string playerName = "tsting", bool atMenu = false)
        {
            if (_booted) return;
            _booted = true;
            var manager = new GameObject("BepInEx_Manager");
            Object.DontDestroyOnLoad(manager);
            Chainloader.LoadPlugin(manager, typeof(Jotunn.Main));
            Chainloader.LoadPlugin(manager, typeof(Plugin));
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNetScene>();
            main.AddComponent<ObjectDB>();
            Game.SetProfile(new PlayerProfile(playerName));
            // Game.Start spawns the profile's character; at the main menu FejdStartup starts the game.
            if (atMenu) new GameObject("_FejdStartup").AddComponent<FejdStartup>();
            else main.AddComponent<Game>();
            Frames(3);
        }

        public static void Frames(int n)
        {
            for (int i = 0; i < n && !Engine.QuitRequested; i++) Engine.RunFrame();
        }

        /// <summary>Runs one typed action and returns what it printed.</summary>
        public static string Do(string line)
        {
            string[] a = line.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return "";
            Player p = Player;
            if (p == null && a[0] != "frames" && a[0] != "quit") return "no player yet";
            switch (a[0])
            {
                case "equip":
                {
                    GameObject prefab = ObjectDB.instance.GetItemPrefab(a[1]);
                    if (prefab == null) return "no item " + a[1];
                    // An item of that prefab already carried is worn again, so repeated equips don't fill the inventory.
                    ItemDrop.ItemData item = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab == prefab);
                    if (item == null && p.GetInventory().AddItem(prefab, 1)) item = p.GetInventory().GetAllItems().Last(i => i.m_dropPrefab == prefab);
                    if (item == null) return "inventory full";
                    bool ok = p.EquipItem(item);
                    Frames(2);
                    return (ok ? "equipped " : "could not equip ") + a[1];
                }
                case "unequip":
                {
                    ItemDrop.ItemData item = p.GetInventory().GetAllItems().FirstOrDefault(i => i.m_equipped && i.m_dropPrefab != null && i.m_dropPrefab.name == a[1]);
                    if (item == null) return "not wearing " + a[1];
                    p.UnequipItem(item);
                    Frames(2);
                    return "unequipped " + a[1];
                }
                case "frames":
                    Frames(int.Parse(a[1], Ci));
                    return "ran " + a[1] + " frames";
                case "hit":
                {
                    // hit <damage type> <amount> <attacker distance>
                    float before = p.GetHealth();
                    Character enemy = Enemy(a.Length > 3 ? float.Parse(a[3], Ci) : 1.5f);
                    var hit = new HitData { m_damage = Damage(a[1], float.Parse(a[2], Ci)) };
                    hit.m_point = p.transform.position;
                    hit.SetAttacker(enemy);
                    p.Damage(hit);
                    Frames(1);
                    return "took " + (before - p.GetHealth()).ToString("0.##", Ci) + " damage from " + enemy.name + "; health " + p.GetHealth().ToString("0.##", Ci) + "; attacker health " + enemy.GetHealth().ToString("0.##", Ci);
                }
                case "deal":
                {
                    // deal <damage type> <amount>
                    Character enemy = Enemy(1.5f);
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
                    float before = p.GetHealth();
                    p.Fall(float.Parse(a[1], Ci));
                    Frames(1);
                    return "fell " + a[1] + " m: " + (before - p.GetHealth()).ToString("0.##", Ci) + " damage";
                }
                case "se":
                {
                    StatusEffect se = p.GetSEMan().AddStatusEffect(a[1].GetStableHashCode(), true);
                    Frames(1);
                    return se != null ? "status effect " + a[1] + " added" : "status effect " + a[1] + " refused";
                }
                case "stats":
                    return Stats(p);
                case "quit":
                    Engine.QuitRequested = true;
                    return "bye";
            }
            return "unknown action " + a[0];
        }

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
            foreach (Skills.SkillType t in Enum.GetValues(typeof(Skills.SkillType)))
                if (t != Skills.SkillType.None && t != Skills.SkillType.All)
                    sb.Append(' ').Append(t).Append('=').Append(p.GetSkills().GetSkillLevel(t).ToString("0.##", Ci));
            sb.AppendLine();
            sb.Append("status effects:");
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects()) sb.Append(' ').Append(se.name);
            return sb.ToString();
        }

        // One enemy, kept in front of the player at the given distance.
        private static Character _enemy;
        private static Character Enemy(float distance)
        {
            if (_enemy == null)
                _enemy = Object.Instantiate(ZNetScene.instance.GetPrefab("Greydwarf")).GetComponent<Character>();
            _enemy.transform.position = Player.transform.position + Player.transform.forward * distance;
            return _enemy;
        }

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
            Start(n >= 0 && n + 1 < args.Length ? args[n + 1] : "tsting", args.Contains("--menu"));
            string line;
            while (!Engine.QuitRequested && (line = Console.ReadLine()) != null)
            {
                try { Console.WriteLine(Do(line)); }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
            return 0;
        }
    }
}
