using UnityEngine;

namespace WKRace.Mod;

/// <summary>
/// Whether the current run counts as a comparable attempt. Cheats are the only thing forced off; honesty about the
/// rest, including speedrun mods that quietly change the game's tick, is left to each player.
/// </summary>
internal static class RaceRules
{
    public static bool Active;

    /// <summary>Whether the current run is comparable (no dev flag), even if official validation isn't in force.</summary>
    public static bool Competitive = true;

    public static int Seed;

    /// <summary>True only once the campaign world exists; main-menu UI must not drive race scripts before then.</summary>
    public static bool InRaceWorld;

    private static M_Gamemode? _gamemode;
    private static bool _originalAllowCheats;

    public static void Begin(M_Gamemode gamemode, int seed, bool competitive)
    {
        // For the same gamemode while active, only the seed and the flag change. Re-running the
        // capture below would record the already-forced false as the original.
        if (Active && _gamemode == gamemode)
        {
            Seed = seed;
            Competitive = competitive;
            return;
        }

        // Restores the previous gamemode's cheat flag before taking over a new one.
        End();
        Active = true;
        Seed = seed;
        Competitive = competitive;
        _gamemode = gamemode;
        _originalAllowCheats = gamemode.allowCheats;

        if (!RaceConfig.CheatsAllowed)
        {
            gamemode.allowCheats = false;
        }
    }

    public static void End()
    {
        // Repeated calls do nothing. Only the first call after Begin restores the flag.
        if (!Active)
        {
            return;
        }

        Active = false;
        if (_gamemode != null)
        {
            _gamemode.allowCheats = _originalAllowCheats;
        }

        _gamemode = null;
    }
}
