using System;
using HarmonyLib;
using UnityEngine;
using WKRace.Protocol;
using static WKRace.Mod.GameBridge;

namespace WKRace.Mod {
    // Spawn rolls can depend on what the local player has unlocked. In the race
    // world, while a spawn chance is worked out or a perk checks whether it can
    // spawn, every progression unlock and won gamemode reads as unlocked and the
    // player's experience is raised, so every racer draws from the same pool.
    internal static class RaceUnlocks {
        /// <summary>
        /// Above zero while any wrapped spawn-chance or perk check is running in the race world.
        /// Nested calls add to it.
        /// </summary>
        private static int _depth;
        private static int _perkDepth;
        /// <summary>
        /// Holds the real experience value only while the outermost perk check runs.
        /// </summary>
        private static int _savedExperience;

        public static void Apply(Harmony harmony) {
            // SpawnSettings is nested in SpawnTable.
            Type settingsType = AccessTools.Inner(typeof(SpawnTable), "SpawnSettings");
            // Passing a prefix makes Wrap install the exit method as a finalizer, so the depth
            // counter is restored even if the original throws.
            Wrap(harmony, settingsType == null ? null : AccessTools.Method(settingsType, "GetEffectiveSpawnChance"), "Enter", "Exit");
            Wrap(harmony, AccessTools.Method(typeof(Perk), "CanSpawn"), "EnterPerk", "ExitPerk");
            // With no prefix, Unlocked is installed as a postfix and can override the result.
            Wrap(harmony, AccessTools.Method(typeof(CL_ProgressionManager), nameof(CL_ProgressionManager.HasProgressionUnlock)), null, nameof(Unlocked));
            Wrap(harmony, AccessTools.Method(typeof(M_Gamemode), nameof(M_Gamemode.HasWonGamemode)), null, nameof(Unlocked));
        }

        private static void Wrap(Harmony harmony, System.Reflection.MethodBase target, string prefix, string postfixOrFinalizer) {
            if (target == null) {
                // Logs the error and skips this patch; the other patches are still applied.
                Plugin.Log.LogError("Patch target missing for " + (prefix ?? postfixOrFinalizer) + ". The game may have been updated.");
                return;
            }
            bool asFinalizer = prefix != null;
            harmony.Patch(target,
                prefix: prefix == null ? null : new HarmonyMethod(typeof(RaceUnlocks), prefix),
                postfix: asFinalizer ? null : new HarmonyMethod(typeof(RaceUnlocks), postfixOrFinalizer),
                finalizer: asFinalizer ? new HarmonyMethod(typeof(RaceUnlocks), postfixOrFinalizer) : null);
        }

        private static void Enter(out bool __state) {
            // __state remembers whether this call counted itself. Exit then undoes only what Enter
            // did, even if the race world changes during the call.
            __state = RaceRules.InRaceWorld;
            if (!__state) return;
            _depth++;
        }

        private static void Exit(bool __state) {
            if (!__state) return;
            _depth--;
        }

        private static void EnterPerk(out bool __state) {
            __state = RaceRules.InRaceWorld;
            if (!__state) return;
            _depth++;
            // Only the outermost perk check saves the experience value, so inner checks cannot
            // save the raised value by mistake.
            if (_perkDepth++ == 0) _savedExperience = CL_ProgressionManager.playerExperience;
            // The raised experience value is kept for as long as any perk check is running.
            CL_ProgressionManager.playerExperience = 1073741823;
        }

        private static void ExitPerk(bool __state) {
            if (!__state) return;
            _depth--;
            if (--_perkDepth == 0) {
                CL_ProgressionManager.playerExperience = _savedExperience;
            }
        }

        private static void Unlocked(ref bool __result) {
            // Outside a wrapped spawn check, the game's real unlock answer is left as it is.
            if (_depth > 0) __result = true;
        }
    }
}
