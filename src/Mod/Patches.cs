using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using WKRace.Protocol;

namespace WKRace.Mod
{
    // Shared hook logic for the race rules. A hook target that is missing or
    // fails to patch is reported through HookHealth instead of stopping the mod.
    internal static class Patches
    {
        /// <summary>
        /// A scroll delta of (0, 1) reaches Imui as (0, 6).
        /// </summary>
        private const float MenuScrollFactor = 6f;

        /// <summary>
        /// Each Patch call reports its own missing or failing target, and each Guarded call catches
        /// its feature's Apply. One broken hook leaves the rest in place.
        /// </summary>
        public static void Apply(Harmony harmony)
        {
            // While a race is active, the campaign reports only the race's competitive flag.
            Patch(harmony, AccessTools.Method(typeof(StatManager.SaveData), "IsSettingActive"), null, nameof(IsSettingActivePostfix));

            // Per-race seeding state is reset whenever a world starts loading.
            Patch(harmony, AccessTools.Method(typeof(WorldLoader), "Initialize"), nameof(WorldInitializePrefix), null);

            Patch(harmony, AccessTools.Method(typeof(M_Level), "OnSpawn"), null, nameof(LevelSpawnPostfix));
            Patch(harmony, AccessTools.Method(typeof(M_Level), "OnEnter"), null, nameof(LevelEnterPostfix));
            Patch(harmony, AccessTools.Method(typeof(CL_GameManager), "RefreshTimescale"), null, nameof(RefreshTimescalePostfix));

            // Win and death. A client that is spectating skips the game's Win
            // body; DiePrefix decides whether a death turns into spectating.
            Patch(harmony, AccessTools.Method(typeof(CL_GameManager), "Win"), nameof(WinPrefix), null);
            Patch(harmony, AccessTools.Method(typeof(CL_GameManager), "Die"), nameof(DiePrefix), nameof(DiePostfix));

            // The race controller may veto a game restart.
            Patch(harmony, AccessTools.Method(typeof(CL_GameManager), "RestartScene"), nameof(RestartScenePrefix), null);

            // Keep the solo save intact while in a race world.
            Patch(harmony, AccessTools.Method(typeof(CL_SaveManager), "DeleteSessionSave"), nameof(KeepSavesPrefix), null);
            Patch(harmony, AccessTools.Method(typeof(CL_SaveManager), "SaveSessionToFile"), nameof(KeepSavesPrefix), null);

            // Imui's scroll delta is scaled so its panels scroll at the game's rate.
            Patch(harmony, AccessTools.Method(typeof(Imui.IO.UGUI.ImuiUnityGUIBackend), "OnScroll"), nameof(MenuScrollPrefix), nameof(MenuScrollPostfix));

            Guarded("RaceUnlocks", () => RaceUnlocks.Apply(harmony));

            // Spawn seeding, competitive parity gate for perks, paid-service
            // bans, dev unlock, player-state check, run lifecycle.
            Guarded("SpawnSeeding", () => SpawnSeeding.Apply(harmony));
            Guarded("RaceGuarantees", () => RaceGuarantees.Apply(harmony));
            Guarded("ArtifactBans", () => ArtifactBans.Apply(harmony));
            Guarded("PerkRerolls", () => PerkRerolls.Apply(harmony));
            Guarded("SegmentEnd", () => SegmentEnd.Apply(harmony));
            Guarded("ChatInputBlock", () => ChatInputBlock.Apply(harmony));
            Guarded("InventoryLayout", () => InventoryLayout.Apply(harmony));
            Guarded("CompetitiveUnlock", () => CompetitiveUnlock.Apply(harmony));
            Guarded("PlayerCheck", () => PlayerCheck.Apply(harmony));
            Guarded("RunEvents", () => RunEvents.Apply(harmony));
        }

        // Scales the scroll delta for the duration of Imui's OnScroll and
        // restores the original afterwards.
        private static void MenuScrollPrefix(UnityEngine.EventSystems.PointerEventData eventData, out UnityEngine.Vector2 __state)
        {
            // The unscaled delta goes to the postfix through __state. Without the restore, the
            // event data would keep the scaled delta after Imui's handler returns.
            __state = eventData.scrollDelta;
            eventData.scrollDelta = __state * MenuScrollFactor;
        }

        private static void MenuScrollPostfix(UnityEngine.EventSystems.PointerEventData eventData, UnityEngine.Vector2 __state)
        {
            eventData.scrollDelta = __state;
        }

        private static void Patch(Harmony harmony, System.Reflection.MethodBase target, string prefix, string postfix)
        {
            // The prefix name labels a missing target. Only hooks that have no prefix are labelled
            // by their postfix.
            var name = prefix ?? postfix;
            if (target == null) { HookHealth.Fail(name, "not found in the game"); return; }
            try
            {
                harmony.Patch(target,
                    prefix == null ? null : new HarmonyMethod(typeof(Patches), prefix),
                    postfix == null ? null : new HarmonyMethod(typeof(Patches), postfix));
                if (RaceConfig.Verbose) Plugin.Log.LogDebug("Patched " + target.DeclaringType.Name + "." + target.Name);
            }
            catch (Exception ex)
            {
                HookHealth.Fail(target.DeclaringType.Name + "." + target.Name, ex.Message);
            }
        }

        private static void IsSettingActivePostfix(string gameModeName, string settingID, ref bool __result)
        {
            if (!RaceRules.Active) return;
            // Only the Campaign mode is overridden. Any other mode reads the game's own answer.
            if (!string.Equals(gameModeName, "Campaign", StringComparison.OrdinalIgnoreCase)) return;
            // During a race every other Campaign setting reads false. "competitive" reads true
            // only when the race is competitive.
            __result = RaceRules.Competitive && settingID == "competitive";
        }

        // Last death cause seen in Die.
        public static string LastDeathCause = "";

        private static void WorldInitializePrefix()
        {
            // Both resets run before the controller is told, so the controller always sees cleared
            // seeding state for the new world.
            SpawnSeeding.Reset();
            RaceGuarantees.Reset();
            Guarded(() =>
            {
                if (RaceController.Current != null) RaceController.Current.OnWorldInitializing();
            });
        }

        // Seeds Unity's RNG per level from the race seed and the level name.
        private static void LevelSpawnPostfix(M_Level __instance)
        {
            // This runs after OnSpawn returns, so only draws made after it follow the race seed.
            // The same seed and level name give both players the same RNG state.
            if (!RaceRules.InRaceWorld || __instance == null) return;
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
            // Reapplies zero after every refresh. Otherwise a refresh during a freeze would set
            // the game's own time scale again.
            if (GameBridge.Frozen) UnityEngine.Time.timeScale = 0f;
        }

        private static bool WinPrefix()
        {
            // Returning false skips both the game's Win body and OnLocalWin while spectating.
            if (RaceController.Current != null && RaceController.Current.Spectating != null) return false;
            Guarded(() =>
            {
                if (RaceController.Current != null) RaceController.Current.OnLocalWin();
            });
            return true;
        }

        private static bool DiePrefix(string type, out bool __state)
        {
            // __state records whether the player was already dead. A repeated Die neither
            // overwrites LastDeathCause nor asks the controller again.
            __state = CL_GameManager.isDead();
            if (!__state) LastDeathCause = type ?? "";
            bool spectate = false;
            if (!__state) Guarded(() =>
            {
                if (RaceController.Current != null) spectate = RaceController.Current.DeathBecomesSpectating(type);
            });
            // When the death becomes spectating, the game's Die body is skipped.
            return !spectate;
        }

        private static void DiePostfix(CL_GameManager __instance, bool __state)
        {
            // A death is reported only when this call changed the player from alive to dead and no
            // revive is under way.
            if (__state || !CL_GameManager.isDead() || __instance.IsReviving()) return;
            Guarded(() =>
            {
                if (RaceController.Current != null) RaceController.Current.OnLocalDeath();
            });
        }

        private static bool RestartScenePrefix()
        {
            // If the controller throws, the restart is allowed.
            var allow = true;
            Guarded(() =>
            {
                if (RaceController.Current != null) allow = RaceController.Current.AllowGameRestart();
            });
            return allow;
        }

        // Race worlds must not delete or overwrite the player's session save.
        private static bool KeepSavesPrefix() { return !RaceRules.InRaceWorld; }

        // FNV-1a 32 over the level name, then the seed, finished by Mix into a
        // non-negative int.
        internal static int MixSeed(int seed, string name)
        {
            // These are the FNV-1a 32-bit offset basis and prime. The multiplications rely on uint
            // arithmetic wrapping on overflow.
            uint h = Fnv1a.Offset;
            // A null name hashes like an empty one. Each char is folded in as one UTF-16 code
            // unit.
            if (name != null)
                for (int i = 0; i < name.Length; i++) { h ^= name[i]; h *= 16777619u; }
            // The seed is mixed in last, so the same level name under two seeds gives two
            // different states.
            h ^= (uint)seed;
            h *= 16777619u;
            return Mix(h);
        }

        // Spreads the bits of the hash and clears the sign bit.
        internal static int Mix(uint h)
        {
            h ^= h >> 15;
            h *= 0x2C1B3C6Du;
            h ^= h >> 12;
            // The result is always in 0..int.MaxValue. For example, 0x80000001 becomes 1.
            return (int)h & int.MaxValue;
        }

        private static void Guarded(Action action)
        {
            // A callback that throws is logged and swallowed, so the game's own method still runs.
            try { action(); }
            catch (Exception ex) { Plugin.Log.LogError("Match hook failed: " + ex); }
        }

        private static void Guarded(string name, Action action)
        {
            try { action(); }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Match hook failed: " + ex);
                // Prefers the inner exception's message when there is one.
                HookHealth.Fail(name, ex.InnerException != null ? ex.InnerException.Message : ex.Message);
            }
        }
    }
}
