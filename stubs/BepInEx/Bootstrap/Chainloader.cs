// Stand-in for BepInEx.Bootstrap.Chainloader: the table of loaded plugins and, for the host, the
// one step of the chainloader that loads a plugin onto the manager GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plugins by GUID.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        private static ManualLogSource _log;

        /// <summary>
        /// Stand-in only: loads one plugin as the chainloader does. Reads the BepInPlugin attribute,
        /// refuses the plugin when a BepInDependency is not loaded, registers the PluginInfo and
        /// adds the plugin component to the manager object (its Awake runs there). Returns the
        /// plugin, or null when it was refused.
        /// </summary>
        public static BaseUnityPlugin LoadPlugin(GameObject manager, Type pluginType)
        {
            Start();
            var metadata = pluginType.GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
                throw new ArgumentException(pluginType.FullName + " has no BepInPlugin attribute.");

            foreach (var dependency in pluginType.GetCustomAttributes<BepInDependency>())
            {
                if (!PluginInfos.ContainsKey(dependency.DependencyGUID))
                {
                    _log.LogError("Could not load [" + metadata.Name + " " + metadata.Version + "] because it needs " + dependency.DependencyGUID + ", which is not loaded.");
                    return null;
                }
            }

            var info = new PluginInfo { Metadata = metadata, Location = pluginType.Assembly.Location };
            PluginInfos[metadata.GUID] = info;
            _log.LogInfo("Loading [" + metadata.Name + " " + metadata.Version + "]");
            try
            {
                info.Instance = (BaseUnityPlugin)manager.AddComponent(pluginType);
            }
            catch (Exception e)
            {
                PluginInfos.Remove(metadata.GUID);
                _log.LogError("Error loading [" + metadata.Name + " " + metadata.Version + "]: " + (e.InnerException ?? e));
                return null;
            }
            return info.Instance;
        }

        // Once per process, as BepInEx does at start: the console and the LogOutput.log listeners
        // and the chainloader's own log source.
        private static void Start()
        {
            if (_log != null) return;
            Directory.CreateDirectory(Paths.BepInExRootPath);
            Logger.Listeners.Add(new ConsoleLogListener());
            Logger.Listeners.Add(new DiskLogListener(Path.Combine(Paths.BepInExRootPath, "LogOutput.log")));
            _log = new ManualLogSource("BepInEx");
            Logger.Sources.Add(_log);
        }
    }
}
