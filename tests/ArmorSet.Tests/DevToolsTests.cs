/*
 * The developer tools, each run from its trigger in the developer folder (Boot creates the folder
 * the plugin checks, C:\PeltaLixArmor\debug\agent, before the start): the inventory dump and the
 * pose dump (InGameTest), ReviewShots with two outfits, dump and quit, AnimDump and PassiveDump.
 * On Linux the tools' root C:\PeltaLixArmor\debug is one folder name in the working folder, with
 * the triggers in its agent subfolder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;
using static ArmorSet.Tests.ItemsAndSetsTests;

namespace ArmorSet.Tests
{
    public class DevToolsTests
    {
        private const string Root = @"C:\PeltaLixArmor\debug";

        private static void Place(string trigger, string text)
        {
            Directory.CreateDirectory(Path.Combine(Root, "agent"));
            File.WriteAllText(Path.Combine(Root, "agent", trigger), text);
        }

        // Plugin.Update looks every 3 s of unscaled time and a frame is 1/60 s: runs a second of
        // frames at a time until done, for at most the given seconds.
        private static bool RunUntil(Func<bool> done, int seconds)
        {
            for (int i = 0; i < seconds && !done(); i++) Boot.Frames(60);
            return done();
        }

        private static int Magic(string path)
        {
            using (var r = new BinaryReader(File.OpenRead(path))) return r.ReadInt32();
        }

        private static float TopOf(string obj) =>
            File.ReadLines(obj).Where(l => l.StartsWith("v ")).Max(l => float.Parse(l.Split(' ')[2], System.Globalization.CultureInfo.InvariantCulture));

        private static void Clean(string path)
        {
            if (Directory.Exists(path)) Directory.Delete(path, true);
            else if (File.Exists(path)) File.Delete(path);
        }

        // With the developer folder, equipping a chest has also written ArmorBoneRemap's OBJ dumps.
        [Fact]
        public void InventoryDumpListsTheCarriedItems()
        {
            Boot.Ensure();
            string dump = Path.Combine(Root, "inventory_dump.txt");
            string objs = Path.Combine(BepInEx.Paths.ConfigPath, "ArmorSetDebug");
            Dress("HelmetNorseBone", "ArmorNorseBoneChest");
            try
            {
                Assert.True(File.Exists(Path.Combine(objs, "armor_NorseBoneChest.obj")));
                Assert.True(File.Exists(Path.Combine(objs, "posed_armor.obj")));
                Place("inv_dump.trigger", "");
                Assert.True(RunUntil(() => File.Exists(dump), 10));
                string text = File.ReadAllText(dump);
                Assert.StartsWith("width 8 height 4 items ", text);
                Assert.Contains(" HelmetNorseBone x1 equipped icons ", text);
                Assert.False(File.Exists(Path.Combine(Root, "agent", "inv_dump.trigger")));
            }
            finally { Undress("HelmetNorseBone", "ArmorNorseBoneChest"); Clean(dump); Clean(objs); }
        }

        [Fact]
        public void PoseDumpWritesTheDressedPlayerIdleAndCrouched()
        {
            Player p = Boot.Ensure();
            string dir = Path.Combine(Root, "posedump");
            Clean(dir);
            var worn = p.GetInventory().GetAllItems().Where(i => i.m_equipped).ToList();
            try
            {
                Place("posedump.trigger", "pd ArmorFellwalkerChest, ArmorFellwalkerLegs\n");
                Assert.True(RunUntil(() => File.Exists(Path.Combine(dir, "done.txt")), 30));
                string[] files = Directory.GetFiles(dir).Select(Path.GetFileName).ToArray();
                Assert.Contains(files, f => f.StartsWith("pd_idle_") && f.EndsWith("_FellwalkerChest.obj"));
                Assert.Contains(files, f => f.StartsWith("pd_crouch_") && f.EndsWith("_FellwalkerLegs.obj"));
                // Crouched, the body's top comes down.
                string idle = Path.Combine(dir, files.Single(f => f.StartsWith("pd_idle_") && f.EndsWith("_body.obj")));
                string crouch = Path.Combine(dir, files.Single(f => f.StartsWith("pd_crouch_") && f.EndsWith("_body.obj")));
                Assert.True(TopOf(crouch) < TopOf(idle) - 0.1f);
                // The player's own gear is put back.
                Assert.Equal(worn, p.GetInventory().GetAllItems().Where(i => i.m_equipped).ToList());
            }
            finally { Undress("ArmorFellwalkerChest", "ArmorFellwalkerLegs"); Clean(dir); }
        }

        [Fact]
        public void ReviewShotsWritesSheetsAndDumpsThenQuits()
        {
            Boot.Ensure();
            string dir = Path.Combine(Root, "shots");
            string[] pieces = { "HelmetNorseBone", "ArmorNorseBoneChest", "ArmorVellfariChest", "ArmorVellfariLegs" };
            try
            {
                Place("review_shots.trigger", "poses idle\ndump\nquit\nnb HelmetNorseBone ArmorNorseBoneChest\nvf ArmorVellfariChest ArmorVellfariLegs\n");
                Assert.True(RunUntil(() => Engine.QuitRequested, 120));
                string log = File.ReadAllText(Path.Combine(dir, "log.txt"));
                Assert.Contains("nb: ArmorNorseBoneChest equipped True", log);
                Assert.Contains("done ", log);
                foreach (string o in new[] { "nb", "vf" })
                {
                    byte[] sheet = File.ReadAllBytes(Path.Combine(dir, o + "_idle.jpg"));
                    Assert.True(sheet[0] == 0xFF && sheet[1] == 0xD8);
                    Assert.Equal(0x504D5544, Magic(Path.Combine(dir, o + "_idle.dump")));
                    Assert.True(File.Exists(Path.Combine(dir, o + "_idle.nrm")));
                }
                Assert.True(File.Exists(Path.Combine(dir, "vf_idle_VellfariChest.bones")));
                // Quit went through the game's save and quit.
                Assert.True(File.Exists(Path.Combine("characters", "tsting.fch")));
            }
            finally
            {
                // In the game the process ends here; the tests go on in the same game, so the
                // quit request and the save-and-quit lock of InGameTest are lifted.
                Engine.QuitRequested = false;
                typeof(InGameTest).GetField("_running", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, false);
                Undress(pieces);
                Clean(dir);
                Clean(Path.Combine(Root, "inventory_fixed.txt"));
                Clean("characters");
            }
        }

        [Fact]
        public void AnimDumpWritesTheMeshesAndClips()
        {
            Boot.Ensure();
            string dir = Path.Combine(Root, "animdump");
            Clean(dir);
            try
            {
                Place("animdump.trigger", "ad HelmetNorseBone ArmorNorseBoneChest\n");
                Assert.True(RunUntil(() => File.Exists(Path.Combine(dir, "done.txt")), 30));
                Assert.Equal(0x48534D41, Magic(Path.Combine(dir, "mesh_ad.bin")));
                Assert.Equal(0x524D4641, Magic(Path.Combine(dir, "clips.bin")));
                Assert.Contains("mesh_ad.bin: NorseBoneChest", File.ReadAllText(Path.Combine(dir, "log.txt")));
            }
            finally { Undress("HelmetNorseBone", "ArmorNorseBoneChest"); Clean(dir); }
        }

        [Fact]
        public void PassiveDumpWritesWhenThePlayerStandsStill()
        {
            Boot.Ensure();
            string dir = Path.Combine(Root, "passive");
            string marker = Path.Combine(Root, "agent", "passive_dump.on");
            Dress("ArmorVellfariLegs");
            try
            {
                Place("passive_dump.on", "on");
                Assert.True(RunUntil(() => File.Exists(Path.Combine(dir, "log.txt")), 30));
                Assert.Contains(" VellfariLegs_", File.ReadAllText(Path.Combine(dir, "log.txt")));
                Assert.Contains(Directory.GetFiles(dir), f => Path.GetFileName(f).StartsWith("VellfariLegs_") && f.EndsWith(".dump"));
            }
            finally
            {
                Clean(marker);
                Boot.Frames(400); // the marker is read again within 6 s, so no later test dumps
                Undress("ArmorVellfariLegs");
                Clean(dir);
            }
        }
    }
}
