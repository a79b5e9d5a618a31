using BepInEx;
using HarmonyLib;

namespace WKRace.Mod
{
    /// <summary>
    /// This GUID is also the Harmony id and the id that ModList and PlayerCheck leave out; all four
    /// must match.
    /// </summary>
    [BepInPlugin("com.wkrace.mod", "White Knuckle Race", "0.9.6")]
    [BepInDependency("com.prideunique.imuibepinex", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.monksilly.WKLib", BepInDependency.DependencyFlags.HardDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static BepInEx.Logging.ManualLogSource Log;

        private Harmony _harmony;

        private void Awake()
        {
            Log = Logger;
            // The config has to be bound before patching, since the patch code reads
            // RaceConfig.Verbose.
            RaceConfig.Bind(Config);

            _harmony = new Harmony("com.wkrace.mod");
            Patches.Apply(_harmony);

            // The controller lives on the plugin's GameObject and so shares its lifetime.
            gameObject.AddComponent<RaceController>();
            MenuUi.Init();

            Log.LogInfo("White Knuckle Race 0.9.6 loaded.");
        }

        private void OnDestroy()
        {
            // Removes only the patches applied under this mod's Harmony id.
            if (_harmony != null) _harmony.UnpatchSelf();
        }
    }

    internal static class RaceConfig
    {
        public static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> JoinKey;
        public static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> ForfeitKey;
        public static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> SplitsKey;
        public static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> GhostKey;
        public static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> ChatKey;
        public static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> EndRunKey;
        public static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> KeepRunningKey;
        public static BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> SpectateViewKey;

        public static BepInEx.Configuration.ConfigEntry<float> HudScale;
        public static BepInEx.Configuration.ConfigEntry<bool> ShowSplits;
        public static BepInEx.Configuration.ConfigEntry<int> SplitRows;
        public static BepInEx.Configuration.ConfigEntry<int> UpcomingSplits;
        public static BepInEx.Configuration.ConfigEntry<bool> ShowGhost;
        public static BepInEx.Configuration.ConfigEntry<float> GhostOpacity;
        public static BepInEx.Configuration.ConfigEntry<string> GhostColor;

        public static BepInEx.Configuration.ConfigEntry<bool> AutoStartFromMenu;
        public static BepInEx.Configuration.ConfigEntry<bool> VerboseLog;

        /// Saves a screenshot at key race moments, for troubleshooting. Off by default.
        public static BepInEx.Configuration.ConfigEntry<bool> AutoScreenshots;

        /// Always false.
        public static bool CheatsAllowed { get { return false; } }

        public static bool Verbose { get { return VerboseLog != null && VerboseLog.Value; } }

        public static BepInEx.Configuration.ConfigEntry<bool> DebugOpenMenu;
        public static BepInEx.Configuration.ConfigEntry<string> DebugMenuAction;

        public static void Bind(BepInEx.Configuration.ConfigFile config)
        {
            AutoStartFromMenu = config.Bind("Race", "AutoStartFromMenu", true,
                "Start the seeded run automatically when a match is found while you are on the main menu.");
            JoinKey = config.Bind("Hotkeys", "StartOrRestartRun", UnityEngine.KeyCode.F9,
                "Start your run (from the menu), or restart it. Resets cost match time.");
            ForfeitKey = config.Bind("Hotkeys", "Forfeit", UnityEngine.KeyCode.F10,
                "Press twice within three seconds to forfeit the current match.");
            SplitsKey = config.Bind("Hotkeys", "ToggleSplitList", UnityEngine.KeyCode.F7,
                "Show or hide the split list.");
            GhostKey = config.Bind("Hotkeys", "ToggleGhost", UnityEngine.KeyCode.F6,
                "Show or hide the opponent ghost.");
            ChatKey = config.Bind("Hotkeys", "Chat", UnityEngine.KeyCode.F8,
                "Open and close the chat (Enter sends a line). It cannot be a key that types a character.");
            // A chat key that types a character is put back to F8, so opening the chat cannot also
            // type into it.
            if (Protocol.KeyBindings.TypesText((int)ChatKey.Value)) ChatKey.Value = UnityEngine.KeyCode.F8;
            EndRunKey = config.Bind("Hotkeys", "EndRunAfterWin", UnityEngine.KeyCode.Minus,
                "After a win (your opponent died, or you are the last one standing): end your run. The number pad's - works too.");
            KeepRunningKey = config.Bind("Hotkeys", "KeepRunningAfterWin", UnityEngine.KeyCode.Equals,
                "After a win: keep running and close the prompt. The number pad's + works too.");
            SpectateViewKey = config.Bind("Hotkeys", "SpectateView", UnityEngine.KeyCode.V,
                "Spectating: switch between first and third person.");

            HudScale = config.Bind("Hud", "Scale", 1.0f,
                new BepInEx.Configuration.ConfigDescription("Overlay size multiplier.",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0.5f, 2.5f)));
            ShowSplits = config.Bind("Hud", "ShowSplitList", true, "Show the split list while racing.");
            // The acceptable range makes BepInEx clamp values outside 1 to 20.
            SplitRows = config.Bind("Hud", "SplitRows", 6,
                new BepInEx.Configuration.ConfigDescription("How many completed splits to list.",
                    new BepInEx.Configuration.AcceptableValueRange<int>(1, 20)));
            UpcomingSplits = config.Bind("Hud", "UpcomingSplits", 1,
                new BepInEx.Configuration.ConfigDescription("How many splits after the current one to list.",
                    new BepInEx.Configuration.AcceptableValueRange<int>(0, 5)));
            ShowGhost = config.Bind("Ghost", "Enabled", true, "Draw the opponent as a ghost in the world.");
            GhostOpacity = config.Bind("Ghost", "Opacity", 0.45f,
                new BepInEx.Configuration.ConfigDescription("Ghost opacity (WKSR's ghost opacity slider sets it).",
                    new BepInEx.Configuration.AcceptableValueRange<float>(0f, 1f)));
            GhostColor = config.Bind("Ghost", "ColorHex", "4DB8FF", "Ghost colour as RRGGBB.");

            // Entries tagged "Hidden" carry that tag for config editors; the values still load as
            // usual.
            VerboseLog = config.Bind("Debug", "VerboseLog", false, Hidden("Log extra detail about race events."));
            TestServer = config.Bind("Debug", "TestServer", "",
                Hidden("A test match server to use instead of the official one, as host:port (no TLS). Leave empty."));
            // Zero means this option is off.
            HostTcpPort = config.Bind("Debug", "HostTcpPort", 0,
                Hidden("Tests only: a Steam lobby this game hosts also takes players on this local TCP port (the DevTools bot). 0: off."));
            Profile = config.Bind("Debug", "Profile", "",
                Hidden("Use another player file (client.<name>.json) instead of your own (for testing). Leave empty."));
            DebugMenuAction = config.Bind("Debug", "MenuAction", "",
                Hidden("With OpenMenu: press this in the WKSR window by itself afterwards (ranked-solo, unranked-solo, search, lobby, offline-solo). Leave empty."));
            DebugOpenMenu = config.Bind("Debug", "OpenMenu", false,
                Hidden("Open the WKSR window by itself when the main menu loads (for testing the menu)."));
            AutoScreenshots = config.Bind("Debug", "AutoScreenshots", false,
                Hidden("Save a screenshot at key race moments to BepInEx/WKRace-screenshots (for troubleshooting)."));
            ProfileLog = config.Bind("Debug", "ProfileLog", false,
                Hidden("Write the mod's cost to the log every 5 seconds: frame times, overlay and level seeding time, garbage collections (for troubleshooting a low framerate)."));
        }

        public static BepInEx.Configuration.ConfigEntry<string> Profile;
        public static BepInEx.Configuration.ConfigEntry<bool> ProfileLog;
        public static BepInEx.Configuration.ConfigEntry<string> TestServer;
        public static BepInEx.Configuration.ConfigEntry<int> HostTcpPort;

        private static BepInEx.Configuration.ConfigDescription Hidden(string text)
        {
            return new BepInEx.Configuration.ConfigDescription(text, null, "Hidden");
        }

        /// The current hotkeys as key codes.
        public static Protocol.KeyBindings CurrentKeys()
        {
            // The enums are sent as their integer values, so both sides must number KeyCode the
            // same way.
            return new Protocol.KeyBindings
            {
                Ready = (int)JoinKey.Value, Forfeit = (int)ForfeitKey.Value, Splits = (int)SplitsKey.Value,
                Ghost = (int)GhostKey.Value, Chat = (int)ChatKey.Value, EndRun = (int)EndRunKey.Value,
                KeepRunning = (int)KeepRunningKey.Value, SpectateView = (int)SpectateViewKey.Value
            };
        }

        public static void ApplyKeys(Protocol.KeyBindings keys)
        {
            SetKey(JoinKey, keys.Ready);
            SetKey(ForfeitKey, keys.Forfeit);
            SetKey(SplitsKey, keys.Splits);
            SetKey(GhostKey, keys.Ghost);
            // A chat key that would type text is ignored and the current chat key is kept.
            if (!Protocol.KeyBindings.TypesText(keys.Chat)) SetKey(ChatKey, keys.Chat);
            SetKey(EndRunKey, keys.EndRun);
            SetKey(KeepRunningKey, keys.KeepRunning);
            SetKey(SpectateViewKey, keys.SpectateView);
        }

        private static void SetKey(BepInEx.Configuration.ConfigEntry<UnityEngine.KeyCode> entry, int code)
        {
            // Zero, negative, or unknown codes leave the binding as it is, so a partial or foreign
            // set of keys cannot clear a hotkey.
            if (code <= 0 || !System.Enum.IsDefined(typeof(UnityEngine.KeyCode), code)) return;
            var key = (UnityEngine.KeyCode)code;
            // Only actual changes are written, which avoids needless saves and change events.
            if (entry.Value != key) entry.Value = key;
        }

        public static UnityEngine.Color ParseGhostColor()
        {
            UnityEngine.Color col;
            // A leading '#' is optional in the config; it is stripped and added back exactly once.
            if (UnityEngine.ColorUtility.TryParseHtmlString("#" + GhostColor.Value.TrimStart('#'), out col))
                return col;
            // A colour that cannot be parsed falls back to the default, close to 4DB8FF.
            return new UnityEngine.Color(0.30f, 0.72f, 1f);
        }
    }
}
