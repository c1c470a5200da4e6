// Stand-in for Jotunn.Main: Jotunn's own BepInEx plugin. Its Awake hooks the game's database
// starts (ZNetScene.Awake, ObjectDB.Awake) with Harmony postfixes, through which the managers
// raise their events and put the registered items, recipes and status effects into the game.
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, ModName, Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string ModName = "Jotunn";
        public const string Version = "1.0.0";

        private static ManualLogSource _log;

        /// <summary>Jotunn's log source, for the managers.</summary>
        internal static ManualLogSource Log
        {
            get
            {
                if (_log == null)
                {
                    _log = new ManualLogSource(ModName);
                    BepInEx.Logging.Logger.Sources.Add(_log);
                }
                return _log;
            }
        }

        // Harmony patches are process-wide, so a second load of the plugin must not patch again.
        private static Harmony _harmony;

        private void Awake()
        {
            if (_harmony != null) return;
            _harmony = new Harmony(ModGuid);
            _harmony.Patch(AccessTools.Method(typeof(ZNetScene), "Awake"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(Main), nameof(ZNetSceneAwake))));
            _harmony.Patch(AccessTools.Method(typeof(ObjectDB), "Awake"),
                postfix: new HarmonyMethod(AccessTools.Method(typeof(Main), nameof(ObjectDBAwake))));
        }

        private static void ZNetSceneAwake(ZNetScene __instance)
        {
            PrefabManager.Instance.OnZNetSceneAwake(__instance);
        }

        private static void ObjectDBAwake(ObjectDB __instance)
        {
            ItemManager.Instance.OnObjectDBAwake(__instance);
        }

        /// <summary>Calls each handler of an event in turn; one that throws is logged and the rest still run.</summary>
        internal static void SafeInvoke(Action handlers, string eventName)
        {
            if (handlers == null) return;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try
                {
                    handler();
                }
                catch (Exception e)
                {
                    Log.LogError("Exception in a handler of " + eventName + ": " + e);
                }
            }
        }
    }
}
