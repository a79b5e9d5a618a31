// The example that plays the game's part: the mod loader loads the plug-in, the engine loop runs in real time and a
// scripted player climbs, dies, presses keys and clicks the WKSR window. Run it from the game folder.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using Imui.Core;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace WKRace.GameHost
{
    internal static class Program
    {
        /// <summary>
        /// The plug-in's log is searched for this exact text; once it appears, the loop ends early
        /// unless --keep-playing is given.
        /// </summary>
        private const string DoneLine = "WKSR menu test: done.";

        private static int Main(string[] args)
        {
            double seconds = 120, climbEvery = 3;
            int dieAt = -1, pressAt = -1;
            string press = null;
            var keepPlaying = false;
            var keys = new List<(double At, KeyCode Key)>();
            var clicks = new List<(double At, string Label)>();
            for (var i = 0; i < args.Length; i++)
            {
                // When a flag is the last argument its value is empty, so the flags that parse a
                // number throw here instead of printing the usage.
                var value = i + 1 < args.Length ? args[i + 1] : "";
                switch (args[i])
                {
                    case "--seconds": seconds = double.Parse(value, CultureInfo.InvariantCulture); i++; break;
                    case "--climb-every": climbEvery = double.Parse(value, CultureInfo.InvariantCulture); i++; break;
                    case "--die-at": dieAt = int.Parse(value, CultureInfo.InvariantCulture); i++; break;
                    // "3:Exit" gives pressAt 3 and press "Exit"; a fractional level such as "2.7"
                    // is truncated to 2 by the cast.
                    case "--press": pressAt = (int)At(value); press = value.Substring(value.IndexOf(':') + 1); i++; break;
                    case "--key": keys.Add((At(value), Enum.Parse<KeyCode>(value.Substring(value.IndexOf(':') + 1)))); i++; break;
                    case "--click": clicks.Add((At(value), value.Substring(value.IndexOf(':') + 1))); i++; break;
                    case "--keep-playing": keepPlaying = true; break;
                    default:
                        Console.Error.WriteLine("usage: GameHost [--seconds N] [--climb-every S] [--die-at LEVEL] [--press LEVEL:BUTTON] "
                            + "[--key SECOND:KEY]... [--click SECOND:LABEL]... [--keep-playing]   (run it in the game folder)");
                        return 2;
                }
            }

            var game = Directory.GetCurrentDirectory();
            Paths.BepInExRootPath = Path.Combine(game, "BepInEx");
            Directory.CreateDirectory(Path.Combine(Paths.BepInExRootPath, "plugins"));
            Application.dataPath = Path.Combine(game, "Game_Data");
            var log = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            // Deleting the old log keeps a done line from an earlier run from ending this one at
            // its first check.
            File.Delete(log);

            // Scenes must be registered before the plug-in's Awake runs and before the menu scene
            // is loaded by name.
            GameStandIn.RegisterScenes();
            Chainloader.LoadPlugins(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "WKRace.Mod.dll")));
            SceneManager.LoadScene(GameStandIn.MenuScene);

            var clock = Stopwatch.StartNew();
            // nextClimb below zero means no playable run is under way; nextLogCheck starts one
            // second in.
            double last = 0, nextClimb = -1, nextLogCheck = 1;
            var level = 0;
            while (clock.Elapsed.TotalSeconds < seconds)
            {
                var now = clock.Elapsed.TotalSeconds;
                var pressed = new List<KeyCode>();
                foreach (var key in keys)
                    if (key.At <= now) pressed.Add(key.Key);
                // Each key is reported in exactly one frame, the first whose time reaches it.
                keys.RemoveAll(k => k.At <= now);
                // Click is the removal test and returns true in every case, so each due click
                // fires once and is dropped.
                clicks.RemoveAll(c => c.At <= now && Click(c.Label));
                // The frame gets the real seconds since the previous frame as its delta.
                EngineLoop.RunFrame((float)(now - last), pressed);
                last = now;

                // The player's part: once a run world has loaded, climb a level every few seconds (in level --press LEVEL
                // press its button first), win at the top.
                if (SceneManager.GetActiveScene().name == GameStandIn.RunScene && WorldLoader.isLoaded
                    && ENT_Player.playerObject != null && !ENT_Player.playerObject.dead && !CL_GameManager.gMan.isPaused)
                {
                    // The first eligible frame only arms the timer and restarts the level count,
                    // so the first climb comes climbEvery seconds after the run becomes playable.
                    if (nextClimb < 0) { nextClimb = now + climbEvery; level = 0; }
                    else if (now >= nextClimb)
                    {
                        nextClimb = now + climbEvery;
                        // With --die-at 3 the death replaces the climb that would reach level 3,
                        // which happens while level is 2.
                        if (level + 1 == dieAt) GameStandIn.Die("fall");
                        else if (level == pressAt && GameStandIn.PressButton(press)) pressAt = -1;
                        else if (GameStandIn.ClimbToNextLevel() != null) level++;
                        else GameStandIn.ReachTop();
                    }
                }
                else nextClimb = -1;

                // The log is read at most once a second, not every frame.
                if (now >= nextLogCheck && !keepPlaying)
                {
                    nextLogCheck = now + 1;
                    if (File.Exists(log) && ReadShared(log).Contains(DoneLine)) break;
                }
                // Aims at about 60 frames a second: if the frame took 5 ms, it sleeps about 11 ms;
                // a late frame clamps to zero.
                Thread.Sleep(Math.Max(0, (int)((last + 1.0 / 60 - clock.Elapsed.TotalSeconds) * 1000)));
            }

            // Quitting: the manager object goes, so the plug-in's OnDestroy shuts its client down.
            var manager = GameObject.Find("BepInEx_Manager");
            // DestroyImmediate runs the plug-in's OnDestroy at once, before the screen is printed
            // and Main returns.
            if (manager != null) UnityEngine.Object.DestroyImmediate(manager);
            Console.WriteLine("--- screen ---");
            Console.WriteLine(EngineLoop.ScreenText());
            return 0;
        }

        private static double At(string value)
        {
            // The text before the first colon is the time, so "12.5:F8" gives 12.5 seconds;
            // without a colon Substring throws.
            return double.Parse(value.Substring(0, value.IndexOf(':')), CultureInfo.InvariantCulture);
        }

        private static bool Click(string label)
        {
            // A game button (main or pause menu) with that text, else a WKSR window button.
            foreach (var button in UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(FindObjectsSortMode.None))
            {
                var text = button.GetComponentInChildren<TMPro.TextMeshProUGUI>();
                // Only the first button whose text matches the label exactly is invoked.
                if (text != null && text.text == label) { button.onClick.Invoke(); return true; }
            }
            // No game button matched, so the label goes to the WKSR window; whether it hit
            // anything is not checked.
            ImuiClicks.Click(label);
            return true;
        }

        private static string ReadShared(string path)
        {
            // FileShare.ReadWrite lets the log be read while the plug-in still holds it open for
            // writing.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var reader = new StreamReader(stream))
                return reader.ReadToEnd();
        }
    }
}
