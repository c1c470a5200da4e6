/*
 * Starts the host once per test run, through the host's own start code, and runs frames.
 * All tests share one process-wide game, so they run one at a time.
 */
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ArmorSet.Tests
{
    internal static class Boot
    {
        private static readonly object Lock = new object();

        /// <summary>The plugin loaded, the databases up and the local player spawned.</summary>
        public static Player Ensure()
        {
            lock (Lock)
            {
                if (Host.Host.Player == null) Seed();
                Host.Host.Start("tsting");
                return Host.Host.Player;
            }
        }

        /// <summary>Config written before the start: an old armor version with an edited armor value, which the start resets.</summary>
        public const float EditedArmor = 99f;

        private static void Seed()
        {
            string dir = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
            Directory.CreateDirectory(dir);
            Directory.CreateDirectory(@"C:\PeltaLixArmor\debug\agent"); // the developer folder: Plugin.Update then polls the dev tools
            File.WriteAllText(Path.Combine(dir, "PeltaLix.ArmorSet.cfg"),
                "[Armor]\n\nArmor values version = 100\n\nHelmetMirewarden armor = " + EditedArmor + "\n");
        }

        public static void Frames(int n) => Host.Host.Frames(n);

        /// <summary>Runs one of the host's typed actions.</summary>
        public static string Do(string line)
        {
            Ensure();
            return Host.Host.Do(line);
        }
    }
}
