using System;
using System.Collections.Generic;
using HarmonyLib;

namespace WKRace.Mod;

// The save every racer in a match reads from inside the race world, in place of their own. It is
// a fresh save: nothing a player earned on their own machine is in it, so a saved flag answers
// the same (not set) for everyone. Flags the run sets for itself are the game's session flags,
// which RaceUnlocks lets answer before it asks here.
internal static class MatchSave
{
    // Every flag seen among the game's session flags since the game started: flags a run sets on
    // its way. One that reads as not set has simply not been reached yet in this run.
    private static readonly HashSet<string> RunFlags = new(StringComparer.Ordinal);
    private static readonly AccessTools.FieldRef<CL_GameManager, Dictionary<string, CL_GameManager.SessionFlag>>? SessionFlags = SessionRef();

    public static bool Flag(string name)
    {
        // The shared save holds no flags.
        return false;
    }

    public static bool IsRunFlag(string name)
    {
        var gm = CL_GameManager.gMan;
        if (gm != null && SessionFlags != null && SessionFlags(gm) is { } dict)
            RunFlags.UnionWith(dict.Keys);
        return RunFlags.Contains(name);
    }

    private static AccessTools.FieldRef<CL_GameManager, Dictionary<string, CL_GameManager.SessionFlag>>? SessionRef()
    {
        // RaceUnlocks reports a missing field to hook health; here it only means no run flags are known.
        try { return AccessTools.FieldRefAccess<CL_GameManager, Dictionary<string, CL_GameManager.SessionFlag>>("sessionFlagDict"); }
        catch (Exception) { return null; }
    }
}
