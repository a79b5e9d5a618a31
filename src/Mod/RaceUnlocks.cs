using System;
using HarmonyLib;
using UnityEngine;
using WKRace.Protocol;

namespace WKRace.Mod;

// Inside a race world, nothing a player has earned on their own machine may change what the
// level rolls:
//  * the spawn tables' rules and the perk pools are read with unlocks granted and experience
//    at its maximum;
//  * HasProgressionUnlock and HasWonGamemode read true;
//  * save flags, lifetime statistics and date ranges answer the same for every player.
// Outside a race world every patch leaves the game's own answer alone.
internal static class RaceUnlocks
{
    // Counted in the Enter/Exit pairs, so nested calls only undo the outermost one.
    private static int _depth;           // > 0: a race world, answers overridden
    /// <summary>
    /// Only the outermost perk entry saves experience, and only the outermost exit restores it.
    /// </summary>
    private static int _perkDepth;       // > 0: experience overridden too
    private static int _savedExperience;

    public static void Apply(Harmony harmony)
    {
        // The spawn tables' per-entry rules
        var settings = AccessTools.Inner(typeof(SpawnTable), "SpawnSettings");
        // A missing nested type passes null, which Wrap reports to hook health.
        Wrap(harmony, settings == null ? null
            : AccessTools.Method(settings, "GetEffectiveSpawnChance"), "Enter", "Exit");

        // Perk spawn rules, with experience overridden while they are read
        Wrap(harmony, AccessTools.Method(typeof(Perk), nameof(Perk.CanSpawn)), "EnterPerk", "ExitPerk");

        // Per-machine unlock answers
        Wrap(harmony, AccessTools.Method(typeof(CL_ProgressionManager), nameof(CL_ProgressionManager.HasProgressionUnlock)), null, "Unlocked");
        Wrap(harmony, AccessTools.Method(typeof(M_Gamemode), nameof(M_Gamemode.HasWonGamemode)), null, "Unlocked");

        // Subregion spawn checks
        Wrap(harmony, AccessTools.Method(typeof(M_Subregion), nameof(M_Subregion.ForceSpawn)), "Enter", "Exit");
        Wrap(harmony, AccessTools.Method(typeof(M_Subregion), nameof(M_Subregion.CanSpawn)), "Enter", "Exit");

        // Save flags read inside a race world answer from the shared match save instead,
        // unless the flag was set during this session.
        try
        {
            _sessionFlags = AccessTools.FieldRefAccess<CL_GameManager, System.Collections.Generic.Dictionary<string, CL_GameManager.SessionFlag>>("sessionFlagDict");
        }
        catch (Exception ex) { HookHealth.Fail("CL_GameManager.sessionFlagDict", ex.Message); }
        // SaveFlag dereferences _sessionFlags, so it is patched only once the field was found.
        if (_sessionFlags != null)
            Prefix(harmony, AccessTools.Method(typeof(CL_GameManager), nameof(CL_GameManager.HasActiveFlag)), nameof(SaveFlag));

        // Lifetime statistics only ever grow, so rules gated on them read as reached.
        Prefix(harmony, AccessTools.Method(typeof(StatManager), nameof(StatManager.GetTotalStatisticInt)), nameof(LifetimeStat));

        // Date ranges follow the machine's clock, so in a race world they read as outside.
        Prefix(harmony, AccessTools.Method(typeof(SSM_DateTimeRange), nameof(SSM_DateTimeRange.Check)), nameof(NoSeasons));
    }

    // Each flag that reads as not set is logged once
    private static readonly System.Collections.Generic.HashSet<string> LoggedFlags = new(StringComparer.Ordinal);
    private static AccessTools.FieldRef<CL_GameManager, System.Collections.Generic.Dictionary<string, CL_GameManager.SessionFlag>>? _sessionFlags;

    private static void Prefix(Harmony harmony, System.Reflection.MethodBase? target, string prefix)
    {
        if (target == null) { HookHealth.Fail(prefix, "not found in the game"); return; }
        harmony.Patch(target, prefix: new HarmonyMethod(typeof(RaceUnlocks), prefix));
    }

    private static bool SaveFlag(string name, ref bool __result)
    {
        // Outside a race world, or for an empty name, the game answers.
        if (_depth <= 0 || string.IsNullOrEmpty(name)) return true;
        var gm = CL_GameManager.gMan;
        // A flag set during this session keeps the game's own answer.
        if (gm != null && _sessionFlags!(gm) is { } dict && dict.ContainsKey(name)) return true;
        __result = MatchSave.Flag(name);
        if (!__result && !MatchSave.IsRunFlag(name) && LoggedFlags.Add(name))
            Plugin.Log.LogInfo($"Match world: the save flag {name} reads as not set for every player.");
        // Returning false skips the original method and keeps the match answer.
        return false;
    }

    private static bool LifetimeStat(ref int __result)
    {
        if (_depth <= 0) return true;
        __result = 1073741823;        // past every rule
        return false;
    }

    private static bool NoSeasons(SSM_DateTimeRange __instance, ref float __result)
    {
        // Checked against InRaceWorld directly rather than _depth, so every date check in a race
        // world is overridden.
        if (!RaceRules.InRaceWorld || __instance == null) return true;
        __result = __instance.falseValue;
        return false;
    }

    // With a prefix the second name is a finalizer that undoes it; without one it is a
    // postfix that corrects the answer. A target missing from the game logs the hook-health
    // line and patches nothing.
    private static void Wrap(Harmony harmony, System.Reflection.MethodBase? target,
                             string? prefix, string postfixOrFinalizer)
    {
        // The hook-health line uses the patch's name, not the target's.
        if (target == null) { HookHealth.Fail(prefix ?? postfixOrFinalizer, "not found in the game"); return; }
        bool isPrefix = prefix != null;
        harmony.Patch(target,
            prefix: isPrefix ? new HarmonyMethod(typeof(RaceUnlocks), prefix) : null,
            postfix: isPrefix ? null : new HarmonyMethod(typeof(RaceUnlocks), postfixOrFinalizer),
            finalizer: isPrefix ? new HarmonyMethod(typeof(RaceUnlocks), postfixOrFinalizer) : null);
    }

    // ---- the value and the counter -------------------------------------

    private static void Enter(out bool __state)
    {
        // __state records whether this call counted, so Exit undoes only what Enter did even if
        // InRaceWorld changes in between.
        __state = RaceRules.InRaceWorld;
        if (__state) _depth++;
    }

    private static void Exit(bool __state)
    {
        if (__state) _depth--;
    }

    // ---- the perk pools: unlock and progress rules ---------------------

    private static void EnterPerk(out bool __state)
    {
        __state = RaceRules.InRaceWorld;
        if (!__state) return;
        _depth++;
        // Inner entries would otherwise save the overridden value as the real experience.
        if (_perkDepth++ == 0) _savedExperience = CL_ProgressionManager.playerExperience;
        CL_ProgressionManager.playerExperience = 1073741823;
    }

    private static void ExitPerk(bool __state)
    {
        if (!__state) return;
        _depth--;
        if (--_perkDepth == 0) CL_ProgressionManager.playerExperience = _savedExperience;
    }

    // ---- machine-local unlock answers ----------------------------------

    private static void Unlocked(ref bool __result)
    {
        // A postfix, so the original still runs, and only its answer is replaced inside a race
        // world.
        if (_depth > 0) __result = true;
    }
}
