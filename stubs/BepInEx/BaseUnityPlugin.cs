// Stand-in for BepInEx.BaseUnityPlugin: the base of every plugin component, giving it its
// PluginInfo, its log source and its config file (BepInEx/config/<guid>.cfg).
using System;
using System.IO;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }

        protected ManualLogSource Logger { get; }

        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            if (metadata == null)
                throw new InvalidOperationException("Plugin " + GetType().FullName + " has no BepInPlugin attribute.");

            // The chainloader registers the info before it adds the component; a plugin made any
            // other way gets an info of its own.
            if (!Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) || info.Instance != null)
                info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location };
            Info = info;

            Logger = new ManualLogSource(metadata.Name);
            BepInEx.Logging.Logger.Sources.Add(Logger);

            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
        }
    }
}
