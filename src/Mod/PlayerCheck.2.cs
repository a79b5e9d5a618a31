using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace WKRace.Mod
{
    /// Turns "the player's character did not start" into an answer.
    ///
    /// When a mod does not fit this version of the game, its patch is usually what faults,
    /// and the runner is left with the game's own notification, which names a technical
    /// part of the game and nothing to do. This watches the patch that faults and names
    /// who patched it.
    internal static class PlayerCheck
    {
        /// Set when the player's character did not start.
        public static string Fault { get; private set; }

        public static void Apply(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(ENT_Player), "Awake");
            if (target == null)
            {
                Plugin.Log.LogError("Patch target missing for the character check. The game may have been updated.");
                return;
            }
            // A finalizer sees the exception from Awake; since it returns void, the exception
            // still propagates after being recorded.
            harmony.Patch(target, finalizer: new HarmonyMethod(typeof(PlayerCheck), "AfterAwake"));
        }

        private static void AfterAwake(MethodBase __originalMethod, Exception __exception)
        {
            // A clean start clears any fault left by an earlier attempt.
            if (__exception == null) { Fault = null; return; }
            try
            {
                List<string> mods = OtherPatchers(__originalMethod);
                // Any other loaded mod, even one that does not patch Awake, lets the message point
                // at other mods.
                bool others = ModList.Loaded().Count > 0;
                Fault = Describe(mods, others);
                Plugin.Log.LogError("The player's character did not start: " + __exception.GetType().Name +
                    ": " + __exception.Message +
                    (mods.Count > 0 ? " (mods that change this part of the game: " + string.Join(", ", mods) + ")" : ""));
            }
            catch (Exception e)
            {
                // If the diagnosis itself fails, the message falls back to the general "other
                // mods" hint.
                Fault = Describe(new List<string>(), true);
                Plugin.Log.LogError("Character check failed: " + e);
            }
        }

        /// <summary>
        /// The most specific message wins: named patchers first, then the presence of other mods,
        /// then a plain restart.
        /// </summary>
        internal static string Describe(List<string> suspects, bool otherMods)
        {
            if (suspects.Count > 0)
                return "Another mod does not fit this version of the game (" + string.Join(", ", suspects) +
                    "). Try again without it.";
            if (otherMods)
                return "Another mod may not fit this version of the game. Try again without other mods.";
            return "The game hit an error while starting your character. Restart the game.";
        }

        // The names of the other mods that patch this method.
        private static List<string> OtherPatchers(MethodBase method)
        {
            var result = new List<string>();
            // Info.Owners lists the Harmony ids of every patcher of the method, this mod included.
            HarmonyLib.Patches info = method != null ? Harmony.GetPatchInfo(method) : null;
            if (info == null) return result;
            foreach (string owner in info.Owners)
            {
                if (string.IsNullOrEmpty(owner) ||
                    string.Equals(owner, "com.wkrace.mod", StringComparison.OrdinalIgnoreCase)) continue;
                PluginInfo plugin;
                // The Harmony id is looked up as a plugin GUID to show its readable name, and used
                // as it is when no plugin matches.
                string name = Chainloader.PluginInfos.TryGetValue(owner, out plugin) &&
                    plugin != null && plugin.Metadata != null && !string.IsNullOrEmpty(plugin.Metadata.Name)
                        ? plugin.Metadata.Name : owner;
                // One mod that adds several patches is named only once.
                if (!result.Contains(name)) result.Add(name);
            }
            return result;
        }
    }
}
