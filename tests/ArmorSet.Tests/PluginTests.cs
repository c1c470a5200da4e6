/*
 * The start: the plugin loads through the host and binds its config; the pieces it registers are
 * listed here for the tests that walk them.
 */
using System.IO;
using Xunit;

namespace ArmorSet.Tests
{
    public class PluginTests
    {
        internal static readonly string[] PieceIds =
        {
            "HelmetNorseBone", "ArmorNorseBoneChest", "ArmorNorseBoneLegs", "HelmetNoreBlackForest",
            "ArmorNoreBlackForestChest", "ArmorNoreBlackForestLegs", "CapeNoreBlackForest",
            "HelmetMirewarden", "ArmorMirewardenChest", "ArmorMirewardenLegs", "CapeMirewarden",
            "HelmetFellwalker", "ArmorFellwalkerChest", "ArmorFellwalkerLegs", "CapeFellwalker",
            "HelmetVellfari", "ArmorVellfariChest", "ArmorVellfariLegs", "HelmetThokufari",
            "ArmorThokufariChest", "ArmorThokufariLegs", "HelmetHuldr", "ArmorHuldrChest", "ArmorHuldrLegs",
            "HelmetGlodvard", "ArmorGlodvardChest", "ArmorGlodvardLegs"
        };

        [Fact]
        public void ConfigFileHoldsTheBoundSectionsAndTheArmorReset()
        {
            Boot.Ensure();
            string cfg = File.ReadAllText(Path.Combine("BepInEx", "config", "PeltaLix.ArmorSet.cfg"));
            foreach (string section in new[] { "Debug", "Visuals", "Performance", "Armor", "Set bonus", "Mirewarden", "Fellwalker", "Vellfari", "Thokufari", "Huldr", "Glodvard", "Beinhamr", "Myrkvidr" })
                Assert.Contains("[" + section + "]", cfg);
            foreach (string key in new[] { "Detailed log = ", "Cape physics = ", "Fit all pieces at login = ", "Set mist clearing radius = ", "Venom melee range = " })
                Assert.Contains(key, cfg);
            // The seeded config was of an older armor version: the edited value went back to its default.
            Assert.Contains("Armor values version = 272", cfg);
            Assert.DoesNotContain("HelmetMirewarden armor = " + Boot.EditedArmor, cfg);
        }
    }
}
