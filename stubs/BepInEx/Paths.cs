// Stand-in for BepInEx.Paths: the folders of a BepInEx install, here under the process's working folder.
using System.IO;

namespace BepInEx
{
    public static class Paths
    {
        /// <summary>The game's folder: the process's working folder.</summary>
        public static string GameRootPath => Directory.GetCurrentDirectory();

        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");

        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    }
}
