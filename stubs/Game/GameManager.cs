// Stand-in for the game's own classes (Assembly-CSharp), written for this project: the run's manager and the
// game-wide services around it (saves, statistics, progression, localisation, game modes, input, console).
// Members the plug-in reaches by name (Harmony targets, private fields) keep the game's names, parameter names and
// types; small Harmony targets are kept from being inlined so a patch always takes effect.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>The manager of a scene: the run's clock, pause, win and death.</summary>
public class CL_GameManager : MonoBehaviour
{
    public static CL_GameManager gMan;
    /// <summary>The game mode the next run is played in (the menu sets it before loading the mode's scene).</summary>
    public static M_Gamemode gamemode;

    public bool isPaused;
    public ENT_Player localPlayer;
    public bool hasWon;
    public string deathType = "";
    /// <summary>How far the floating origin has moved the world; positions plus this are the run's own.</summary>
    public Vector3 originShift;
    /// <summary>The pause menu, shown while paused.</summary>
    public GameObject pauseMenu;
    /// <summary>The game mode's settings that are on in this run.</summary>
    public List<string> activeSettings = new List<string>();
    private float gameTime;
    private float checkpointSpacewarp = 1f;
    private bool reviving = false;
    private Dictionary<string, SessionFlag> sessionFlagDict = new Dictionary<string, SessionFlag>();

    /// <summary>A flag set during this session (not yet written to the save).</summary>
    public class SessionFlag
    {
        public string name;
        public bool active;
    }

    private void Awake()
    {
        gMan = this;
    }

    private void Start()
    {
        if (pauseMenu != null && !isPaused) pauseMenu.SetActive(false);
        // A run scene starts its game mode afresh, unless it continues the saved run.
        if (WorldLoader.instance == null || gamemode == null) return;
        foreach (var setting in gamemode.settings)
        {
            if (setting != null && StatManager.saveData.IsSettingActive(gamemode.gamemodeName, setting.id)) activeSettings.Add(setting.id);
        }
        if (CL_SaveManager.loadSessionSaveOnLoad && CL_SaveManager.isSavedRun)
        {
            gameTime = CL_SaveManager.savedGameTime;
            CL_SaveManager.loadSessionSaveOnLoad = false;
        }
        else
        {
            gamemode.StartFreshGamemode();
        }
    }

    private void OnDestroy()
    {
        if (gMan == this) gMan = null;
    }

    // The clock runs (in scaled time) while the player is alive, the run is neither paused, loading nor won.
    private void Update()
    {
        if (localPlayer == null) localPlayer = ENT_Player.playerObject;
        // The game's pause key opens and closes the pause menu.
        if (InputManager.ButtonDown("Pause")) { if (isPaused) UnPause(); else Pause(); }
        if (!isPaused && !hasWon && !IsLoading() && localPlayer != null && !isDead()) gameTime += Time.deltaTime;
    }

    public float GetGameTime() { return gameTime; }

    public Vector3 GetCorrectedPosition(Vector3 position) { return position + originShift; }

    public static bool IsLoading() { return WorldLoader.instance != null && !WorldLoader.isLoaded; }

    public static bool isDead() { return ENT_Player.playerObject != null && ENT_Player.playerObject.dead; }

    public bool IsReviving() { return reviving; }

    public void Pause()
    {
        isPaused = true;
        if (pauseMenu != null) pauseMenu.SetActive(true);
        RefreshTimescale();
    }

    public void UnPause()
    {
        isPaused = false;
        if (pauseMenu != null) pauseMenu.SetActive(false);
        RefreshTimescale();
    }

    /// <summary>Time stands still while paused; otherwise it runs at the checkpoint's rate.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RefreshTimescale()
    {
        Time.timeScale = gMan == null ? 1f : gMan.isPaused ? 0f : gMan.checkpointSpacewarp;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Win()
    {
        if (hasWon) return;
        hasWon = true;
        if (gamemode != null && !StatManager.saveData.wonGamemodes.Contains(gamemode.gamemodeName)) StatManager.saveData.wonGamemodes.Add(gamemode.gamemodeName);
        CL_SaveManager.DeleteSessionSave();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(string type)
    {
        var player = localPlayer != null ? localPlayer : ENT_Player.playerObject;
        if (player == null || player.dead) return;
        player.dead = true;
        deathType = type ?? "";
        var tagger = player.GetTagger();
        if (tagger != null) tagger.AddTag("Dead");
        StatManager.saveData.AddStat("deaths", 1);
        CL_SaveManager.DeleteSessionSave();
    }

    /// <summary>Plays the scene again from its start.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RestartScene()
    {
        SceneManager.LoadScene(SceneManager.GetActiveScene().name);
    }

    public void LoadScene(string sceneName, bool saveSession)
    {
        if (saveSession) CL_SaveManager.SaveSessionToFile();
        SceneManager.LoadScene(sceneName);
    }

    /// <summary>A flag set this session, else the one in the save.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasActiveFlag(string name)
    {
        return sessionFlagDict.TryGetValue(name, out var flag) ? flag.active : StatManager.saveData.flags.Contains(name);
    }
}

/// <summary>The saved run that a later session can continue.</summary>
public static class CL_SaveManager
{
    public static bool isSavedRun;
    public static bool loadSessionSaveOnLoad;
    public static string savedSeed = "";
    public static float savedGameTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SaveSessionToFile()
    {
        var world = WorldLoader.instance;
        var manager = CL_GameManager.gMan;
        if (world == null || manager == null || CL_GameManager.isDead()) return;
        savedSeed = world.seed.ToString(CultureInfo.InvariantCulture);
        savedGameTime = manager.GetGameTime();
        isSavedRun = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DeleteSessionSave()
    {
        isSavedRun = false;
        savedSeed = "";
        savedGameTime = 0f;
    }
}

/// <summary>The game's text tables.</summary>
public static class CL_LocalizationManager
{
    private static readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>>
    {
        {
            "deathmessages", new Dictionary<string, string>
            {
                { "basic", "You died." },
                { "fall", "You fell to your death." },
                { "goop", "The goop got you." },
                { "debug", "You were killed by the console." },
            }
        },
    };

    /// <summary>The text for key in table; empty when there is none.</summary>
    public static string GetLocalization(string table, string key)
    {
        return table != null && key != null && Tables.TryGetValue(table, out var texts) && texts.TryGetValue(key, out var text) ? text : "";
    }
}

/// <summary>The player's experience and the unlocks earned with it.</summary>
public static class CL_ProgressionManager
{
    public static int playerExperience;
    public static List<string> unlocks = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool HasProgressionUnlock(string unlockName)
    {
        return string.IsNullOrEmpty(unlockName) || unlocks.Contains(unlockName);
    }
}

/// <summary>Lifetime statistics and the save's other contents.</summary>
public class StatManager
{
    public static SaveData saveData = new SaveData();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int GetTotalStatisticInt(string statistic)
    {
        return statistic != null && saveData.stats.TryGetValue(statistic, out var value) ? value : 0;
    }

    public class SaveData
    {
        public Dictionary<string, int> stats = new Dictionary<string, int>();
        public List<string> flags = new List<string>();
        public List<string> wonGamemodes = new List<string>();
        public List<string> ownedUpgrades = new List<string>();
        /// <summary>The settings the player turned on, per game mode name.</summary>
        public Dictionary<string, List<string>> gamemodeSettings = new Dictionary<string, List<string>>();

        public void AddStat(string statistic, int amount)
        {
            stats[statistic] = GetTotalStatisticInt(statistic) + amount;
        }

        /// <summary>On when the player turned it on and its unlock is earned.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsSettingActive(string gameModeName, string settingID)
        {
            if (gameModeName == null || !gamemodeSettings.TryGetValue(gameModeName, out var on) || !on.Contains(settingID)) return false;
            var mode = Resources.FindObjectsOfTypeAll<M_Gamemode>().FirstOrDefault(m => m.gamemodeName == gameModeName);
            var setting = mode != null ? mode.settings.FirstOrDefault(s => s != null && s.id == settingID) : null;
            return setting == null || setting.unlock == null || setting.unlock.CheckUnlock();
        }
    }
}

/// <summary>A way to play: its scene and rules.</summary>
public class M_Gamemode : ScriptableObject
{
    public string gamemodeName = "";
    public string gamemodeScene = "";
    public bool allowCheats;
    public bool allowCompetitive;
    public bool baseGamemode;
    public bool devOnly;
    public List<GamemodeSetting> settings = new List<GamemodeSetting>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HasWonGamemode()
    {
        return StatManager.saveData.wonGamemodes.Contains(gamemodeName);
    }

    /// <summary>A new run: no saved run to continue, and the bag packed as at the start.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartFreshGamemode()
    {
        CL_SaveManager.DeleteSessionSave();
        if (Inventory.instance != null) Inventory.instance.PackBag();
    }
}

/// <summary>A setting a game mode offers (such as "competitive"), shown once its unlock is earned.</summary>
public class GamemodeSetting : ScriptableObject
{
    public string id = "";
    public ProgressionUnlock unlock;
}

public class ProgressionUnlock : ScriptableObject
{
    public bool state;
    public int requiredExperience;

    /// <summary>Earned once the player has the experience; it stays earned.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckUnlock()
    {
        if (!state && CL_ProgressionManager.playerExperience >= requiredExperience) state = true;
        return state;
    }
}

/// <summary>Upgrades bought for the facility between runs.</summary>
public class FacilityUpgrade : ScriptableObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsOwned(string upgradeID)
    {
        return StatManager.saveData.ownedUpgrades.Contains(upgradeID);
    }
}

/// <summary>The developer console, toggled by typing '/'.</summary>
public class CommandConsole : MonoBehaviour
{
    public static bool hasCheated;
    private static bool visible;

    public static bool IsConsoleVisible() { return visible; }

    private void LateUpdate()
    {
        if (Input.inputString.IndexOf('/') >= 0) visible = !visible;
    }

    private void OnDestroy() { visible = false; }
}

/// <summary>The game's input: each frame its buttons and vectors are read from the keys.</summary>
public class InputManager : MonoBehaviour
{
    public static InputManager instance;

    private List<ButtonInput> buttonInputs = new List<ButtonInput>
    {
        new ButtonInput { name = "Jump", key = KeyCode.Space },
        new ButtonInput { name = "Interact", key = KeyCode.E },
        new ButtonInput { name = "Pause", key = KeyCode.Escape },
    };

    private List<VectorInput> vectorInputs = new List<VectorInput>
    {
        new VectorInput { name = "Move", up = KeyCode.W, down = KeyCode.S, left = KeyCode.A, right = KeyCode.D },
        new VectorInput { name = "Look", up = KeyCode.UpArrow, down = KeyCode.DownArrow, left = KeyCode.LeftArrow, right = KeyCode.RightArrow },
    };

    public class ButtonInput
    {
        public string name;
        public KeyCode key;
        public bool Pressed;
        public bool Down;
        public bool Up;
    }

    public class VectorInput
    {
        public string name;
        public KeyCode up, down, left, right;
        public Vector2 vector;
        public float axis;
        public bool Pressed;
        public bool Down;
        public bool Up;
    }

    private void Awake() { instance = this; }

    private void Update() { UpdateInputs(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateInputs()
    {
        foreach (var button in buttonInputs)
        {
            bool now = Input.GetKey(button.key);
            button.Down = now && !button.Pressed;
            button.Up = !now && button.Pressed;
            button.Pressed = now;
        }
        foreach (var input in vectorInputs)
        {
            var v = new Vector2((Input.GetKey(input.right) ? 1f : 0f) - (Input.GetKey(input.left) ? 1f : 0f),
                (Input.GetKey(input.up) ? 1f : 0f) - (Input.GetKey(input.down) ? 1f : 0f));
            bool now = v != Vector2.zero;
            input.Down = now && !input.Pressed;
            input.Up = !now && input.Pressed;
            input.Pressed = now;
            input.vector = v;
            input.axis = v.magnitude;
        }
    }

    /// <summary>Whether the named button went down in the last input update.</summary>
    internal static bool ButtonDown(string name)
    {
        var button = instance != null ? instance.buttonInputs.Find(b => b.name == name) : null;
        return button != null && button.Down;
    }

    public static Vector2 GetLookVector()
    {
        var look = instance != null ? instance.vectorInputs.Find(v => v.name == "Look") : null;
        return look != null ? look.vector : Vector2.zero;
    }
}

public static class DarkMachineFunctions
{
    /// <summary>The game's version as shown to the player, after the prefix.</summary>
    public static string GetVersionName(string prefix)
    {
        return (prefix ?? "") + Application.version;
    }
}

/// <summary>A button of the game's menus (hover and click sounds in the game; here only a marker).</summary>
public class UI_MenuButton : MonoBehaviour
{
}
