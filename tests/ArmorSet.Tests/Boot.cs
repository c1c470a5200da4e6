/*
 * Starts the host once per test run, through the host's own start code, and runs frames.
 * All tests share one process-wide game, so they run one at a time.
 */
using ArmorSet.Host;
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
                Host.Host.Start("tsting");
                return Host.Host.Player;
            }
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
