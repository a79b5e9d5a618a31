/*
 * The BepInEx entry point: on Awake it sets up logging, binds the configuration, applies all
 * Harmony patches under this plugin's id, attaches the RaceController component and sets up the
 * menu. OnDestroy removes the patches again.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using WKRace.Protocol;

namespace WKRace.Mod
{
    [BepInPlugin(Plugin.Id, Plugin.Name, Plugin.Version)]
    [BepInDependency("com.prideunique.imuibepinex", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.monksilly.WKLib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Id = "com.wkrace.mod";
        public const string Name = "White Knuckle Race";
        public const string Version = "0.9.9";

        internal static ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            // Assigned first, because patching and the steps after it write to this log.
            Log = Logger;
            // Binding comes before patching because patching reads RaceConfig.Verbose.
            RaceConfig.Bind(Config);
            _harmony = new Harmony(Id);
            Patches.Apply(_harmony);
            gameObject.AddComponent<RaceController>();
            MenuUi.Init();
            Log.LogInfo(Name + " " + Version + " loaded.");
        }

        private void OnDestroy()
        {
            // Removes only the patches registered under this plugin's Harmony id.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }
}
