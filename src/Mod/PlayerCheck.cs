using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;

namespace WKRace.Mod
{
    // Watches ENT_Player.Awake for errors. When it throws, the fault is
    // logged with the mods that patch the same method, and a message for the
    // player is kept in Fault; a clean start clears it.
    internal static class PlayerCheck
    {
        /// <summary>
        /// Null before any Awake and after an Awake that finishes without throwing.
        /// </summary>
        public static string Fault { get; private set; }

        public static void Apply(Harmony harmony)
        {
            var target = AccessTools.Method(typeof(ENT_Player), "Awake");
            if (target == null) { HookHealth.Fail("character check", "ENT_Player.Awake not found"); return; }
            // The finalizer looks at exceptions from this method only, so an
            // error from some other patched method is never blamed on the
            // character check.
            harmony.Patch(target, null, null, null,
                new HarmonyMethod(typeof(PlayerCheck), nameof(AfterAwake)));
        }

        private static void AfterAwake(MethodBase __originalMethod, Exception __exception)
        {
            // A later clean Awake clears a fault recorded earlier.
            if (__exception == null)
            {
                Fault = null;
                return;
            }
            try
            {
                var others = OtherPatchers(__originalMethod);
                // True when any plugin other than this one is loaded.
                var otherMods = ModList.Loaded().Count > 0;
                // The exception is only recorded here. The void finalizer leaves it to propagate
                // to the game.
                Fault = Describe(others, otherMods);
                Plugin.Log.LogError("The player's character did not start: " + __exception.GetType().Name + ": " + __exception.Message +
                    (others.Count > 0 ? " (mods that change this part of the game: " + string.Join(", ", others) + ")" : ""));
            }
            catch (Exception ex)
            {
                // If the diagnosis itself fails, the message assumes other mods may be involved
                // and suggests trying without them.
                Fault = Describe(new System.Collections.Generic.List<string>(), true);
                Plugin.Log.LogError("Character check failed: " + ex);
            }
        }

        // Three cases: another mod patched ENT_Player.Awake (named), any other
        // mod is loaded, or the bare game.
        internal static string Describe(List<string> suspects, bool otherMods)
        {
            if (suspects.Count > 0)
                return "Another mod does not fit this version of the game (" + string.Join(", ", suspects) + "). Try again without it.";
            if (otherMods)
                return "Another mod may not fit this version of the game. Try again without other mods.";
            return "The game hit an error while starting your character. Restart the game.";
        }

        // Names of the owners of patches on the method, other than this mod.
        private static List<string> OtherPatchers(MethodBase method)
        {
            var names = new List<string>();
            // GetPatchInfo returns null for a method with no patches. That case yields an empty
            // list.
            var info = method != null ? Harmony.GetPatchInfo(method) : null;
            if (info == null) return names;
            foreach (var owner in info.Owners)
            {
                if (string.IsNullOrEmpty(owner) || string.Equals(owner, Plugin.Id, StringComparison.OrdinalIgnoreCase)) continue;
                BepInEx.PluginInfo pi;
                // Owners are Harmony ids. An owner is shown by plugin name when a loaded plugin
                // has that GUID, otherwise by the raw id. Duplicate names are listed once.
                var name = Chainloader.PluginInfos.TryGetValue(owner, out pi) && pi != null && pi.Metadata != null && !string.IsNullOrEmpty(pi.Metadata.Name) ? pi.Metadata.Name : owner;
                if (!names.Contains(name)) names.Add(name);
            }
            return names;
        }
    }
}
