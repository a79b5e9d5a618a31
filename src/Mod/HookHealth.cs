using System;
using System.Collections.Generic;

namespace WKRace.Mod;

/// <summary>
/// Which parts of the mod are running. The game updates itself, and a silently failed hook is far harder to
/// diagnose than a visible banner: the race still finishes and uploads, so the player assumes everything works,
/// and nothing in the UI reveals that anti-cheat or the confirmation gate is dead.
/// </summary>
internal static class HookHealth
{
    private const int MaxFailures = 32;

    private static readonly List<string> Failed = new();

    public static int Count => Failed.Count;
    public static IList<string> Failures => Failed.AsReadOnly();

    public static void Fail(string part, string why)
    {
        string description = part + (string.IsNullOrEmpty(why) ? "" : " (" + why + ")");
        Plugin.Log.LogError("WKSR part did not load: " + description + ". The game may have been updated.");
        // Every call is logged, but the list keeps at most 32 distinct descriptions. The same part
        // with a different message counts as a separate entry.
        if (Failed.Count < MaxFailures && !Failed.Contains(description))
        {
            Failed.Add(description);
        }
    }

    public static string Summary()
    {
        if (Failed.Count == 0)
        {
            return "";
        }

        // Only the first failure is named here. The rest are in Failures and the log.
        return Failed.Count == 1
            ? "1 part of WKSR did not load (" + Failed[0] + ")."
            : Failed.Count + " parts of WKSR did not load (" + Failed[0] + ", ...).";
    }
}
