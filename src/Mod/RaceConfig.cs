/*
 * Holds the BepInEx configuration entries for hotkeys, overlay, ghost and debug options, and
 * converts between them and the KeyBindings record. Bind must run once before any entry is read,
 * because every entry is null until then. Key codes pass between the two as ints. Every incoming
 * value is checked before it is stored, and the chat key is never allowed to become a key that
 * types text.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;
using WKRace.Protocol;

namespace WKRace.Mod
{
    internal static class RaceConfig
    {
        public static ConfigEntry<KeyCode> JoinKey;      // start the run (menu) / restart
        public static ConfigEntry<KeyCode> ForfeitKey;
        public static ConfigEntry<KeyCode> SplitsKey;
        public static ConfigEntry<KeyCode> GhostKey;
        public static ConfigEntry<KeyCode> ChatKey;
        public static ConfigEntry<KeyCode> EndRunKey;
        public static ConfigEntry<KeyCode> KeepRunningKey;
        public static ConfigEntry<KeyCode> SpectateViewKey;
        public static ConfigEntry<float> HudScale;
        public static ConfigEntry<bool> ShowSplits;
        public static ConfigEntry<int> SplitRows;
        public static ConfigEntry<int> UpcomingSplits;
        public static ConfigEntry<bool> ShowGhost;
        public static ConfigEntry<float> GhostOpacity;
        public static ConfigEntry<string> GhostColor;
        public static ConfigEntry<bool> AutoStartFromMenu;
        public static ConfigEntry<bool> VerboseLog;
        public static ConfigEntry<bool> AutoScreenshots;
        public static ConfigEntry<bool> DebugOpenMenu;
        public static ConfigEntry<string> DebugMenuAction;
        public static ConfigEntry<string> TestServer;
        public static ConfigEntry<int> HostTcpPort;
        public static ConfigEntry<string> Profile;

        public static ConfigEntry<bool> ProfileLog;

        // Cheats are never allowed.
        public static bool CheatsAllowed { get { return false; } }

        /// <summary>
        /// Null-safe, so it reads false before Bind has run.
        /// </summary>
        public static bool Verbose { get { return VerboseLog != null && VerboseLog.Value; } }

        /// <summary>
        /// Each Bind call creates the entry or loads the value saved in the config file, under the
        /// given section and key.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            AutoStartFromMenu = config.Bind("Race", "AutoStartFromMenu", true,
                "Start the seeded run automatically when a match is found while you are on the main menu.");
            JoinKey = config.Bind("Hotkeys", "StartOrRestartRun", KeyCode.F9,
                "Start your run (from the menu), or restart it. Resets cost match time.");
            ForfeitKey = config.Bind("Hotkeys", "Forfeit", KeyCode.F10,
                "Press twice within three seconds to forfeit the current match.");
            SplitsKey = config.Bind("Hotkeys", "ToggleSplitList", KeyCode.F7,
                "Show or hide the split list.");
            GhostKey = config.Bind("Hotkeys", "ToggleGhost", KeyCode.F6,
                "Show or hide the opponent ghost.");
            ChatKey = config.Bind("Hotkeys", "Chat", KeyCode.F8,
                "Open and close the chat (Enter sends a line). It cannot be a key that types a character.");
            // A saved chat key that types characters is replaced with F8 at startup, so typing in
            // the chat cannot also trigger the hotkey.
            if (KeyBindings.TypesText((int)ChatKey.Value)) ChatKey.Value = KeyCode.F8;
            EndRunKey = config.Bind("Hotkeys", "EndRunAfterWin", KeyCode.Minus,
                "After a win (your opponent died, or you are the last one standing): end your run. The number pad's - works too.");
            KeepRunningKey = config.Bind("Hotkeys", "KeepRunningAfterWin", KeyCode.Equals,
                "After a win: keep running and close the prompt. The number pad's + works too.");
            SpectateViewKey = config.Bind("Hotkeys", "SpectateView", KeyCode.V,
                "Spectating: switch between first and third person.");
            // BepInEx uses the AcceptableValueRange to keep the value within 0.5 to 2.5.
            HudScale = config.Bind("Hud", "Scale", 1f,
                new ConfigDescription("Overlay size multiplier.", new AcceptableValueRange<float>(0.5f, 2.5f)));
            ShowSplits = config.Bind("Hud", "ShowSplitList", true,
                "Show the split list while racing.");
            // From 1 to 20 completed splits; UpcomingSplits below allows 0, which hides the splits
            // that come after the current one.
            SplitRows = config.Bind("Hud", "SplitRows", 6,
                new ConfigDescription("How many completed splits to list.", new AcceptableValueRange<int>(1, 20)));
            UpcomingSplits = config.Bind("Hud", "UpcomingSplits", 1,
                new ConfigDescription("How many splits after the current one to list.", new AcceptableValueRange<int>(0, 5)));
            ShowGhost = config.Bind("Ghost", "Enabled", true,
                "Draw the opponent as a ghost in the world.");
            GhostOpacity = config.Bind("Ghost", "Opacity", 0.45f,
                new ConfigDescription("Ghost opacity (WKSR's ghost opacity slider sets it).", new AcceptableValueRange<float>(0f, 1f)));
            // Stored without '#'; ParseGhostColor accepts it with or without one.
            GhostColor = config.Bind("Ghost", "ColorHex", "4DB8FF",
                "Ghost colour as RRGGBB.");
            VerboseLog = config.Bind("Debug", "VerboseLog", false,
                Hidden("Log extra detail about race events."));
            // The debug entries use Hidden descriptions, which carry the tag "Hidden" along with
            // their text.
            TestServer = config.Bind("Debug", "TestServer", "",
                Hidden("A test match server to use instead of the official one, as host:port (no TLS). Leave empty."));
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

        /// <summary>
        /// Builds a description with no value range and the single tag "Hidden".
        /// </summary>
        private static ConfigDescription Hidden(string text)
        {
            return new ConfigDescription(text, null, "Hidden");
        }

        /// <summary>
        /// Puts each configured key into KeyBindings as its int KeyCode value; JoinKey fills the
        /// Ready slot.
        /// </summary>
        public static KeyBindings CurrentKeys()
        {
            return new KeyBindings
            {
                Ready = (int)JoinKey.Value, Forfeit = (int)ForfeitKey.Value, Splits = (int)SplitsKey.Value,
                Ghost = (int)GhostKey.Value, Chat = (int)ChatKey.Value, EndRun = (int)EndRunKey.Value,
                KeepRunning = (int)KeepRunningKey.Value, SpectateView = (int)SpectateViewKey.Value
            };
        }

        // The chat key is never set to a key that types text.
        public static void ApplyKeys(KeyBindings keys)
        {
            SetKey(JoinKey, keys.Ready);
            SetKey(ForfeitKey, keys.Forfeit);
            SetKey(SplitsKey, keys.Splits);
            SetKey(GhostKey, keys.Ghost);
            // A chat key that types text is dropped, and the current chat key stays.
            if (!KeyBindings.TypesText(keys.Chat)) SetKey(ChatKey, keys.Chat);
            SetKey(EndRunKey, keys.EndRun);
            SetKey(KeepRunningKey, keys.KeepRunning);
            SetKey(SpectateViewKey, keys.SpectateView);
        }

        /// <summary>
        /// Ignores codes that are zero, negative or not KeyCode members, so a missing or bad
        /// binding never clears or corrupts an entry. The entry is written only when the key
        /// actually changes.
        /// </summary>
        private static void SetKey(ConfigEntry<KeyCode> entry, int code)
        {
            if (code <= 0 || !Enum.IsDefined(typeof(KeyCode), code)) return;
            var key = (KeyCode)code;
            if (entry.Value != key) entry.Value = key;
        }

        /// <summary>
        /// Example: "#4DB8FF" and "4DB8FF" both become "#4DB8FF" before parsing.
        /// </summary>
        public static Color ParseGhostColor()
        {
            Color c;
            if (ColorUtility.TryParseHtmlString("#" + GhostColor.Value.TrimStart('#'), out c)) return c;
            // Fallback for text that does not parse; about 4D B8 FF, the same as the default
            // ColorHex.
            return new Color(0.30f, 0.72f, 1f);
        }
    }
}
