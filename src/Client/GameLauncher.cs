/*
 * Reports the game's Steam build by reading the Steam app manifest found by walking up from
 * Unity's data folder, and caches the result for the process lifetime. For launching, IsRunning
 * always answers true and Launch returns the already-running message without starting anything.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;

namespace WKRace.Client
{
    internal static class GameLauncher
    {
        public const int SteamAppId = 3195790;
        /// <summary>
        /// Null until the first lookup; "" means a lookup ran and found nothing, and it is not
        /// retried.
        /// </summary>
        private static string _build;

        public static bool IsRunning()
        {
            return true;
        }

        public static string FindGameBuild(string configured)
        {
            if (_build != null)
            {
                return _build;
            }
            _build = "";
            try
            {
                var managed = new DirectoryInfo(UnityEngine.Application.dataPath);
                // For a dataPath of steamapps/common/Game/Game_Data, the three parents are Game,
                // common and steamapps, where Steam keeps appmanifest files.
                var steamapps = managed.Parent != null && managed.Parent.Parent != null ? managed.Parent.Parent.Parent : null;
                if (steamapps != null)
                {
                    string manifest = Path.Combine(steamapps.FullName, "appmanifest_" + SteamAppId + ".acf");
                    if (File.Exists(manifest))
                    {
                        // A manifest line such as "buildid"  "123456" gives steam-123456.
                        var match = Regex.Match(File.ReadAllText(manifest), "\"buildid\"\\s+\"(\\d+)\"");
                        if (match.Success)
                        {
                            _build = "steam-" + match.Groups[1].Value;
                        }
                    }
                }
            }
            catch (Exception) { }
            return _build;
        }

        public static string Launch(string gamePath, string bepInExRoot, out string note)
        {
            note = null;
            return "The game is already running.";
        }
    }
}
