using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace WKRace.Mod
{
    /// Harmony patches on the game. These force competitive context, seed each level,
    /// keep session saves out of the race world, and report wins, deaths and level
    /// entries to the match controller.
    internal static class Patches
    {
        /// How much further the menu backend scrolls per wheel step.
        private const float MenuScrollFactor = 6f;

        /// <summary>
        /// Each target is patched on its own, so a missing or changed method costs only that one
        /// hook and the rest still apply.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            Patch(harmony, AccessTools.Method(typeof(StatManager.SaveData), "IsSettingActive"),
                postfix: "IsSettingActivePostfix");
            Patch(harmony, AccessTools.Method(typeof(WorldLoader), "Initialize"),
                prefix: "WorldInitializePrefix");
            Patch(harmony, AccessTools.Method(typeof(M_Level), "OnSpawn"),
                postfix: "LevelSpawnPostfix");
            Patch(harmony, AccessTools.Method(typeof(M_Level), "OnEnter"),
                postfix: "LevelEnterPostfix");
            Patch(harmony, AccessTools.Method(typeof(CL_GameManager), "RefreshTimescale"),
                postfix: "RefreshTimescalePostfix");
            Patch(harmony, AccessTools.Method(typeof(CL_GameManager), "Win"),
                prefix: "WinPrefix");
            Patch(harmony, AccessTools.Method(typeof(CL_GameManager), "Die"),
                prefix: "DiePrefix", postfix: "DiePostfix");
            Patch(harmony, AccessTools.Method(typeof(CL_GameManager), "RestartScene"),
                prefix: "RestartScenePrefix");
            Patch(harmony, AccessTools.Method(typeof(CL_SaveManager), "DeleteSessionSave"),
                prefix: "KeepSavesPrefix");
            Patch(harmony, AccessTools.Method(typeof(CL_SaveManager), "SaveSessionToFile"),
                prefix: "KeepSavesPrefix");

            // The prefix scales the wheel delta for the menu and the postfix puts the original
            // back, so other handlers of the same event see the unscaled value.
            Patch(harmony, AccessTools.Method(typeof(Imui.IO.UGUI.ImuiUnityGUIBackend), "OnScroll"),
                prefix: "MenuScrollPrefix", postfix: "MenuScrollPostfix");

            // Each feature's patches are guarded so one failing feature cannot stop the ones after
            // it from being applied.
            Guarded(() => RaceUnlocks.Apply(harmony));
            Guarded(() => SpawnSeeding.Apply(harmony));
            Guarded(() => RaceGuarantees.Apply(harmony));
            Guarded(() => ArtifactBans.Apply(harmony));
            Guarded(() => SegmentEnd.Apply(harmony));
            Guarded(() => ChatInputBlock.Apply(harmony));
            Guarded(() => InventoryLayout.Apply(harmony));
            Guarded(() => CompetitiveUnlock.Apply(harmony));
            Guarded(() => PlayerCheck.Apply(harmony));
            Guarded(() => RunEvents.Apply(harmony));
        }

        private static void MenuScrollPrefix(UnityEngine.EventSystems.PointerEventData eventData,
            out Vector2 __state)
        {
            // The original delta travels to the postfix through Harmony's __state.
            __state = eventData.scrollDelta;
            eventData.scrollDelta = __state * MenuScrollFactor;
        }

        private static void MenuScrollPostfix(UnityEngine.EventSystems.PointerEventData eventData,
            Vector2 __state)
        {
            eventData.scrollDelta = __state;
        }

        private static void Patch(Harmony harmony, MethodBase target,
            string prefix = null, string postfix = null)
        {
            // Used only to name the hook in the log when the target is missing.
            string name = prefix ?? postfix;
            if (target == null)
            {
                Plugin.Log.LogError("Patch target missing for " + name +
                    ". The game may have been updated.");
                return;
            }
            try
            {
                harmony.Patch(
                    target,
                    prefix == null ? null : new HarmonyMethod(typeof(Patches), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix));
                if (RaceConfig.Verbose)
                    Plugin.Log.LogDebug("Patched " + target.DeclaringType.Name + "." + target.Name);
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Could not patch " + target.DeclaringType.Name + "." +
                    target.Name + ": " + e.Message);
            }
        }

        // --- Force competitive context in the race world -------------------

        // The cause of the last death.
        public static string LastDeathCause = "";

        /// <summary>
        /// Only the Campaign mode is overridden, and only in a race: there, every setting reads as
        /// off except "competitive", which follows the race rules.
        /// </summary>
        private static void IsSettingActivePostfix(string gameModeName, string settingID,
            ref bool __result)
        {
            if (!RaceRules.Active) return;
            if (!string.Equals(gameModeName, "Campaign", StringComparison.OrdinalIgnoreCase)) return;
            __result = RaceRules.Competitive && settingID == "competitive";
        }

        // --- Level seeding and match events --------------------------------

        private static void WorldInitializePrefix()
        {
            // The seeding and guarantee state is cleared before each world loads so nothing from
            // the previous world carries over.
            SpawnSeeding.Reset();
            RaceGuarantees.Reset();
            Guarded(() =>
            {
                if (RaceController.Current != null) RaceController.Current.OnWorldInitializing();
            });
        }

        /// Once a level has spawned in the race world, seeds the random generator from the
        /// race seed and the level's name.
        private static void LevelSpawnPostfix(M_Level __instance)
        {
            if (!RaceRules.InRaceWorld || __instance == null) return;
            // The generator is reseeded per level, so every racer gets the same sequence for a
            // level however many random calls came before it.
            UnityEngine.Random.InitState(MixSeed(RaceRules.Seed, __instance.levelName));
        }

        private static void LevelEnterPostfix(M_Level __instance)
        {
            Guarded(() =>
            {
                if (RaceController.Current != null) RaceController.Current.OnLevelEntered(__instance);
            });
        }

        private static void RefreshTimescalePostfix()
        {
            // Runs after the game sets its timescale, so a freeze survives any refresh the game
            // makes.
            if (GameBridge.Frozen) Time.timeScale = 0f;
        }

        private static bool WinPrefix()
        {
            // While spectating, the game's own finish must not end the run.
            if (RaceController.Current != null && RaceController.Current.Spectating != null)
                return false;
            // Reports the win before the game's own win runs.
            Guarded(() =>
            {
                if (RaceController.Current != null) RaceController.Current.OnLocalWin();
            });
            return true;
        }

        private static bool DiePrefix(string type, out bool __state)
        {
            // Whether the player was already dead before this call; a second Die on a dead player
            // neither overwrites the cause nor asks about spectating.
            __state = CL_GameManager.isDead();
            if (!__state) LastDeathCause = type ?? "";

            // A racing death becomes spectating, and the game's own game over never runs.
            bool spectate = false;
            if (!__state) Guarded(() =>
            {
                if (RaceController.Current != null)
                    spectate = RaceController.Current.DeathBecomesSpectating(type);
            });
            // Returning false skips the game's Die entirely when the death turns into spectating.
            return !spectate;
        }

        private static void DiePostfix(CL_GameManager __instance, bool __state)
        {
            // Reports only a death that this call caused and that did not end in a revive.
            if (__state || !CL_GameManager.isDead() || __instance.IsReviving()) return;
            Guarded(() =>
            {
                if (RaceController.Current != null) RaceController.Current.OnLocalDeath();
            });
        }

        /// The match controller decides whether the game's own restart may run.
        private static bool RestartScenePrefix()
        {
            // Defaults to allowing the restart when there is no controller or it throws.
            bool allow = true;
            Guarded(() =>
            {
                if (RaceController.Current != null)
                    allow = RaceController.Current.AllowGameRestart();
            });
            return allow;
        }

        private static bool KeepSavesPrefix()
        {
            // Blocks both deleting and writing the session save while in the race world, so a race
            // neither consumes nor creates a local save.
            return !RaceRules.InRaceWorld;
        }

        // --- Seeding helpers ------------------------------------------------

        /// 32-bit FNV-1a over the level's name, then the seed, finalised. Stable
        /// across runs and machines, which a bare string.GetHashCode() is not.
        internal static int MixSeed(int seed, string name)
        {
            // Unchecked because the multiplications are meant to wrap at 32 bits.
            unchecked
            {
                uint h = 2166136261u;
                if (name != null)
                {
                    for (int i = 0; i < name.Length; i++)
                    {
                        // Each UTF-16 code unit is folded in separately, so names that differ only
                        // in case give different seeds.
                        h ^= name[i];
                        h *= 16777619u;
                    }
                }
                // The seed goes in after the name, so the same level gives different values under
                // different race seeds.
                h ^= (uint)seed;
                h *= 16777619u;
                return Mix(h);
            }
        }

        internal static int Mix(uint h)
        {
            unchecked
            {
                // Spreads the bits so nearby seeds and similar names do not give nearby results.
                h ^= h >> 15; h *= 0x2C1B3C6Du;
                h ^= h >> 12;
                // Clearing the top bit keeps the result non-negative, from 0 to 2147483647.
                return (int)(h & 0x7FFFFFFFu);
            }
        }

        private static void Guarded(Action action)
        {
            // Hooks run inside game methods; an exception is logged and swallowed so it never
            // breaks the game call being patched.
            try { action(); }
            catch (Exception e)
            {
                Plugin.Log.LogError("Match hook failed: " + e);
            }
        }
    }
}
