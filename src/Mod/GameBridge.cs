using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;
using WKRace.Protocol;

namespace WKRace.Mod;

/// <summary>
/// The only place the mod touches game internals. Everything here is reflection or game calls; if a class or member
/// disappears in a future patch, the failure is reported instead of a silent misbehaviour.
/// </summary>
internal static class GameBridge
{
    /// <summary>
    /// Also the scene the level editor uses, so being in this scene doesn't by itself mean a race
    /// is running.
    /// </summary>
    public const string MenuScene = "Main-Menu";
    public const string RunScene = "Game-Main";
    public const string CampaignModeName = "Campaign";

    private const string CampaignAssetName = "GM_Campaign";

    /// <summary>True while our ghost feature has taken over time freeze and input lock.</summary>
    public static bool Frozen;

    /// <summary>
    /// Null when the field can't be found. The freeze then still locks the player but neither saves
    /// nor restores velocity.
    /// </summary>
    private static readonly AccessTools.FieldRef<ENT_Player, Vector3> PlayerVelocity = SafeFieldRef("vel");
    // gameTime is accumulated from scaled delta-time (CL_GameManager.Tick), so it stops exactly when the
    // checkpoint time scale is 0 and resumes where it left off; no need to touch Time.timeScale here.
    private static readonly AccessTools.FieldRef<CL_GameManager, float> GameTime = SafeFloatRef("gameTime");
    /// <summary>
    /// Null when the field is missing. AddPausedTime then credits real time one to one.
    /// </summary>
    private static readonly AccessTools.FieldRef<CL_GameManager, float> TimerFactor = SafeFloatRef("checkpointSpacewarp");

    private static bool _lockedByUs;
    private static Vector3 _savedVelocity;
    /// <summary>
    /// The last value handed out. It is returned while there is no manager or race world, so a
    /// reading taken after leaving the run keeps the final time rather than dropping to zero.
    /// </summary>
    private static int _lastGameMs;

    /// <summary>True at the main menu. Not the same as "not in a run": LoadScene starts a scene load in the same
    /// frame, so this can be false while loading has already begun.</summary>
    public static bool InMenu => SceneManager.GetActiveScene().name == MenuScene;

    public static void LeaveToMenu()
    {
        var manager = CL_GameManager.gMan;
        // Nothing to do without a manager or when already at the menu, so repeated calls don't
        // start a second menu load.
        if (manager == null || InMenu)
        {
            return;
        }

        CL_GameManager.gamemode = null;
        manager.LoadScene(MenuScene, false);
    }

    /// <summary>True once the world has begun loading (the level editor shares the same scene).</summary>
    public static bool InRunScene => SceneManager.GetActiveScene().name == RunScene;

    public static ulong SteamId()
    {
        try
        {
            // 0 means "no Steam id". It is returned when the client isn't initialised or the call
            // throws.
            return SteamClient.IsValid ? SteamClient.SteamId.Value : 0;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    public static string? SteamName()
    {
        try
        {
            return SteamClient.IsValid ? SteamClient.Name : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static string GameVersion()
    {
        try
        {
            // Falls back to the engine's build version if the game's own call throws.
            return DarkMachineFunctions.GetVersionName("").Trim();
        }
        catch (Exception)
        {
            return Application.version;
        }
    }

    /// <summary>
    /// Whole milliseconds the way the game counts them. The game computes its final time as
    /// round(gameTime*100) hundredths; keeping that quantum lets a ghost comparison agree exactly.
    /// </summary>
    public static int GameTimeMs()
    {
        var manager = CL_GameManager.gMan;
        if (manager == null || !RaceRules.InRaceWorld)
        {
            return _lastGameMs;
        }

        double raw = manager.GetGameTime() * 1000.0;
        // Truncated, not rounded, and clamped to 0..int.MaxValue: a game time of 12.3456 s gives
        // 12345.
        int ms = raw <= 0 ? 0 : raw >= int.MaxValue ? int.MaxValue : (int)raw;
        _lastGameMs = ms;
        return ms;
    }

    /// <summary>Final-time convention: rounded to the nearest hundredth, converted to milliseconds.</summary>
    public static int FinishTimeMs()
    {
        var manager = CL_GameManager.gMan;
        if (manager == null || !RaceRules.InRaceWorld)
        {
            return _lastGameMs;
        }

        // Example: 12.3456 s is 1234.56 hundredths, which rounds to 1235 and is reported as 12350
        // ms.
        double hundredths = Math.Round(manager.GetGameTime() * 100.0, MidpointRounding.AwayFromZero);
        int ms = hundredths <= 0 ? 0 : (int)Math.Min(int.MaxValue, hundredths * 10);
        _lastGameMs = ms;
        return ms;
    }

    public static void SetGameTime(int ms)
    {
        var manager = CL_GameManager.gMan;
        if (manager == null || GameTime == null)
        {
            return;
        }

        // Negative input clamps to 0, and 1500 ms stores 1.5 s. The cache is updated too, so the
        // fallback readings agree.
        GameTime(manager) = Math.Max(0, ms) / 1000f;
        _lastGameMs = Math.Max(0, ms);
    }

    /// <summary>Whether the game itself considers the run paused (options menu, pause menu). Leave warnings use this.</summary>
    public static bool GamePaused => CL_GameManager.gMan != null && CL_GameManager.gMan.isPaused;

    /// <summary>
    /// Credits real time the game clock never saw (our paused time-freeze intervals) so the game keeps ticking at
    /// its true rate afterwards. Adds realSeconds x the game's own checkpoint time scale, or realSeconds when that
    /// scale is not positive.
    /// </summary>
    public static void AddPausedTime(float realSeconds)
    {
        var manager = CL_GameManager.gMan;
        if (manager == null || GameTime == null || realSeconds <= 0f)
        {
            return;
        }

        // Example: 2 real seconds at a checkpoint scale of 0.5 add 1 second of game time.
        float factor = TimerFactor != null ? TimerFactor(manager) : 1f;
        if (factor <= 0f)
        {
            factor = 1f;
        }

        GameTime(manager) += realSeconds * factor;
    }

    private static AccessTools.FieldRef<CL_GameManager, float>? SafeFloatRef(string name)
    {
        try
        {
            // A failure is recorded in HookHealth and becomes null, so every user of the resulting
            // ref must check it.
            return AccessTools.FieldRefAccess<CL_GameManager, float>(name);
        }
        catch (Exception ex)
        {
            HookHealth.Fail("CL_GameManager." + name, ex.Message);
            return null;
        }
    }

    public static M_Gamemode? FindCampaign()
    {
        M_Gamemode? byName = null;
        foreach (M_Gamemode gamemode in Resources.FindObjectsOfTypeAll<M_Gamemode>())
        {
            // An exact asset-name match wins at once. Otherwise the first base, non-dev,
            // competitive mode named Campaign (any case) is used, and null means neither exists.
            if (gamemode.name == CampaignAssetName)
            {
                return gamemode;
            }

            if (byName == null && gamemode.baseGamemode && !gamemode.devOnly && gamemode.allowCompetitive &&
                string.Equals(gamemode.gamemodeName, CampaignModeName, StringComparison.OrdinalIgnoreCase))
            {
                byName = gamemode;
            }
        }

        return byName;
    }

    /// <summary>
    /// Starts the campaign world generated from a specific seed. The seed must be supplied before the scene loads,
    /// because the scrolling section's generator is created from it during level initialisation.
    /// </summary>
    public static void BeginSeededRun(M_Gamemode gamemode, int seed)
    {
        // Invariant culture, so every machine turns the same seed into the same string. The seed
        // and the gamemode must both be set before LoadScene.
        WorldLoader.SetPresetSeed(seed.ToString(CultureInfo.InvariantCulture));
        CL_GameManager.gamemode = gamemode;
        SceneManager.LoadScene(gamemode.gamemodeScene);
    }

    /// <summary>Re-applies the seed for a run the player creates as an ordinary local level, so the world still matches the pack.</summary>
    public static void ApplySeed(int seed) => WorldLoader.SetPresetSeed(seed.ToString(CultureInfo.InvariantCulture));

    public static bool IsWorldReady()
    {
        return InRunScene && WorldLoader.instance != null && WorldLoader.isLoaded &&
               CL_GameManager.gMan != null && CL_GameManager.gMan.localPlayer != null &&
               !CL_GameManager.IsLoading();
    }

    public static ENT_Player? Player => ENT_Player.playerObject;

    /// <summary>The game's localized death line for a cause.</summary>
    public static string DeathText(string cause)
    {
        try
        {
            string text = CL_LocalizationManager.GetLocalization("deathmessages", cause ?? "");
            if (string.IsNullOrEmpty(text))
            {
                text = CL_LocalizationManager.GetLocalization("deathmessages", "basic");
            }

            return text ?? "";
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>The offset to add to a protocol position to get a world position, accounting for Floating Origin shifts.</summary>
    public static Vector3 OriginOffset()
    {
        var manager = CL_GameManager.gMan;
        return manager == null ? Vector3.zero : -manager.GetCorrectedPosition(Vector3.zero);
    }

    public static Vector3 ToShared(Vector3 local)
    {
        var manager = CL_GameManager.gMan;
        return manager == null ? local : manager.GetCorrectedPosition(local);
    }

    /// <summary>Name of the level `steps` further along this seed's branch, for the briefing. Empty if there is none.</summary>
    public static string LevelNameAhead(int steps)
    {
        WorldLoader? world = WorldLoader.instance;
        if (world == null) return "";
        var branch = world.GetCurrentBranch();
        var current = world.GetCurrentLevel();
        if (branch is null || branch.levelTracker is null || current is null) return "";
        // IndexOf gives -1 when the current level isn't in the tracker, which makes i smaller than
        // steps. That case and running past the end both give "".
        int i = branch.levelTracker.IndexOf(current) + steps;
        if (i < steps || i >= branch.levelTracker.Count) return "";
        M_Level? level = branch.levelTracker[i].GetLevel();
        return level != null ? level.levelName : "";
    }

    /// <summary>A fingerprint of the loaded world, for checking two machines generated the same level.</summary>
    public static uint WorldFingerprint(out int levelCount)
    {
        return WorldFingerprint(out levelCount, out var _);
    }

    public static uint WorldFingerprint(out int levelCount, out List<WorldLevel> levels)
    {
        levelCount = 0;
        levels = new List<WorldLevel>();
        WorldLoader? world = WorldLoader.instance;
        if (world == null)
        {
            return 0;
        }

        var branch = world.GetCurrentBranch();
        if (branch?.levelTracker == null)
        {
            return 0;
        }

        uint hash = Fnv1a.Offset;
        // Track count AND artifact bans are part of the world's identity: a client that missed a Track (say, a
        // patch-year mismatch) or that changed the artifact list must not be comparable to one that did not.
        hash = Fnv1a.Add(hash, RaceGuarantees.RulesVersion);
        hash = Fnv1a.Add(hash, (byte)RaceGuarantees.Rules);
        foreach (string id in ArtifactBans.Current())
        {
            hash = Fnv1a.Add(hash, id);
        }
        foreach (var level in branch.levelTracker)
        {
            M_Level? spawned = level.GetLevel();
            // Levels not yet spawned are skipped, so both the hash and levelCount cover only what
            // is loaded now.
            if (spawned == null)
            {
                continue;
            }

            M_Level.LevelAssetHolder reference = level.GetLevelAssetReference();
            // Shared coordinates, so a floating-origin shift on one machine doesn't change the
            // hash.
            Vector3 pos = ToShared(spawned.transform.position);
            string id = reference != null ? reference.id : spawned.levelName;
            // Quantised to tenths of a unit before hashing: x = 12.34 becomes 123, so small float
            // drift between machines doesn't split the fingerprint.
            int cx = Mathf.RoundToInt(pos.x * 10f);
            int cy = Mathf.RoundToInt(pos.y * 10f);
            int cz = Mathf.RoundToInt(pos.z * 10f);
            // A negative x scale marks a mirrored level.
            int mirror = spawned.transform.localScale.x < 0f ? 1 : 0;

            hash = Fnv1a.Add(hash, id);
            hash = Fnv1a.Add(hash, cx);
            hash = Fnv1a.Add(hash, cy);
            hash = Fnv1a.Add(hash, cz);
            hash = Fnv1a.Add(hash, mirror);

            // The per-level hash covers only position and mirror, not the id. It starts from the
            // offset basis, so it doesn't depend on level order.
            uint spawnedHash = Fnv1a.Add(Fnv1a.Add(Fnv1a.Add(Fnv1a.Add(Fnv1a.Offset, cx), cy), cz), mirror);
            levels.Add(new WorldLevel(spawned.levelName, spawnedHash));
            levelCount++;
        }

        // 0 is what the early returns give for "no world", so a real hash of 0 is reported as 1.
        return hash == 0u ? 1u : hash;
    }

    /// <summary>View position and angles, converted from Unity's clockwise yaw to screen direction.</summary>
    public static bool TryReadPlayer(PlayerState state)
    {
        ENT_Player? player = ENT_Player.playerObject;
        if (player == null || CL_GameManager.gMan == null)
        {
            return false;
        }

        // The camera when present, so the position is the eye rather than the body root.
        Transform view = player.cam != null ? player.cam.transform : player.transform;
        Vector3 pos = ToShared(view.position);
        state.X = pos.x;
        state.Y = pos.y;
        state.Z = pos.z;

        Vector3 euler = view.eulerAngles;
        state.Yaw = euler.y;
        // eulerAngles are 0..360. Values above 180 are mapped negative, so 350 becomes -10.
        state.Pitch = euler.x > 180f ? euler.x - 360f : euler.x;

        StateFlags flags = StateFlags.None;
        if (player.dead) flags |= StateFlags.Dead;
        if (!IsWorldReady()) flags |= StateFlags.Loading;
        ENT_Player.Hand[]? hands = player.hands;
        // Index 0 is read as left and 1 as right. With fewer than two hands, neither is reported.
        if (hands != null && hands.Length >= 2)
        {
            if (hands[0] is { } left && left.IsHolding())
            {
                // Hold coordinates are written only while holding. Otherwise the state keeps older
                // values, and only the flag tells readers to ignore them.
                Vector3 h = ToShared(left.GetHoldWorldPosition());
                state.LeftX = h.x;
                state.LeftY = h.y;
                state.LeftZ = h.z;
                flags |= StateFlags.LeftHold;
            }

            if (hands[1] is { } right && right.IsHolding())
            {
                Vector3 h = ToShared(right.GetHoldWorldPosition());
                state.RightX = h.x;
                state.RightY = h.y;
                state.RightZ = h.z;
                flags |= StateFlags.RightHold;
            }
        }

        state.Flags = flags;
        return true;
    }

    /// <summary>
    /// Stops the player from moving, using the game's own lock, with a velocity backstop because the game
    /// applies gravity in LateUpdate and can leave the player falling even with the time scale at zero.
    /// </summary>
    public static void FreezeWorld()
    {
        // A second freeze would overwrite the saved velocity with the frozen one, so repeated
        // calls are ignored.
        if (Frozen)
        {
            return;
        }

        Frozen = true;
        ENT_Player? player = ENT_Player.playerObject;
        if (player != null)
        {
            if (PlayerVelocity != null)
            {
                _savedVelocity = PlayerVelocity(player);
            }

            player.Lock();
            // ThawWorld unlocks only when this is set, so it never releases a lock this code
            // didn't take.
            _lockedByUs = true;
        }

        CL_GameManager.RefreshTimescale();
    }

    /// <summary>
    /// Releases the lock taken by FreezeWorld and puts back the velocity captured when the freeze started.
    /// </summary>
    public static void ThawWorld()
    {
        Frozen = false;
        ENT_Player? player = ENT_Player.playerObject;
        // If no player is found, nothing is unlocked and the saved velocity is dropped.
        if (_lockedByUs && player != null)
        {
            player.UnLock();
            if (PlayerVelocity != null)
            {
                PlayerVelocity(player) = _savedVelocity;
            }
        }

        // Reset even when no player was found, so a later thaw can't restore this velocity.
        _lockedByUs = false;
        _savedVelocity = Vector3.zero;
        if (CL_GameManager.gMan != null)
        {
            CL_GameManager.RefreshTimescale();
        }
    }

    private static AccessTools.FieldRef<ENT_Player, Vector3>? SafeFieldRef(string name)
    {
        try
        {
            return AccessTools.FieldRefAccess<ENT_Player, Vector3>(name);
        }
        catch (Exception ex)
        {
            HookHealth.Fail("ENT_Player." + name, ex.Message);
            return null;
        }
    }

    public static void ClearFreezeFlags()
    {
        // Resets the bookkeeping only. It neither unlocks the player nor refreshes the time scale.
        Frozen = false;
        _lockedByUs = false;
        _savedVelocity = Vector3.zero;
    }
}
