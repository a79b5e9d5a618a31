/*
 * These tests run the plug-in through GameHostRun.Play with a name, a Debug settings table and a
 * timed script of keys, clicks and presses. The tests read what the run leaves behind: the log,
 * the final screen text, named screenshots and files under the run's home or game folder. A Debug
 * name picks a menu walk, and Debug(null) leaves the walk out, so the script's clicks do all the
 * navigating. Seeds are taken from the log and then matched against replay file names and export
 * text, which ties those artifacts to the run that produced them.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace WKRace.Tests
{
    /// <summary>
    /// The offline jobs, played through examples/GameHost: the plug-in loaded by the mod loader's stand-in, its own
    /// menu walk (MenuAction) or the player's clicks and keys, no server.
    /// </summary>
    public class OfflineRunTests
    {
        /// <summary>
        /// Lists the saved replay files for this run's home folder; the tests expect one file after
        /// SAVE REPLAY and none after DELETE.
        /// </summary>
        static string[] Replays(GameHostRun run) => Directory.GetFiles(Path.Combine(run.Home, ".config", "WKRace", "replays.a"), "*.wkrun");

        [Fact]
        public void OfflineSoloRunSavesItsReplayAndRacesItsGhost()
        {
            // The walk presses START; the player bans one artifact, climbs to the top, saves the replay from the
            // pause menu's WKSR, finds it under UNRANKED, SAVED REPLAYS and runs against it.
            var run = GameHostRun.Play("solo", GameHostRun.Debug("offline-solo"), "--seconds 19.5 --climb-every 0.5 --key 8:Alpha1 --key 9:Alpha0"
                + " --key 14:Escape --click 14.5:WKSR --click \"15:SAVE REPLAY\" --click 15.5:BACK --click 16:UNRANKED"
                + " --click \"16.5:SAVED REPLAYS\" --click \"17:RUN AGAINST\" --key 17.5:Escape --key 18:F9 --key 18.3:F9");
            // If the log has no such line, Groups[1].Value is an empty string, so the next assert
            // checks that the run actually started and logged its seed.
            var seed = Regex.Match(run.Log, @"Unranked solo run \w+ vs Practice, seed (\d+)").Groups[1].Value;
            Assert.NotEqual("", seed);
            Assert.Contains("Artifact bans done. Banned: Waxed Belt", run.Log);
            Assert.Contains("Artifact bans applied: Artifact_WaxedBelt (3 left)", run.Log);
            Assert.NotEqual("", run.Shots("countdown"));
            Assert.Contains("Shaft Bottom", run.Shots("split"));
            Assert.Contains("Match over: Win - Finished in", run.Log);
            // Assert.Single fails unless exactly one replay exists, and the suffix check ties that
            // file to this run's seed, for example "-seed42.wkrun" for seed 42.
            Assert.EndsWith("-seed" + seed + ".wkrun", Assert.Single(Replays(run)));
            // The run against the ghost must reuse the saved seed, which shows that the replay was
            // loaded rather than a fresh run being started.
            Assert.Contains("vs Your best, seed " + seed, run.Log);
            Assert.Contains("VS YOUR BEST", run.Screen);
            Assert.Matches(@"Your best  \d+ m", run.Screen);
        }

        [Fact]
        public void OfflineSegmentEndsAtItsButton()
        {
            var run = GameHostRun.Play("segment", GameHostRun.Debug("offline-segment"), "--seconds 11 --climb-every 0.5 --press \"4:Shaft Seal Button\"");
            Assert.Contains("WKSR menu test: offline-segment pressed.", run.Log);
            Assert.Contains("Segment end reached: Shaft Seal Button pressed.", run.Log);
            Assert.Contains("Match over: Win - Finished in", run.Log);
            Assert.Contains("SILOS SEGMENT, UNRANKED", run.Screen);
            Assert.Contains("FINISHED", run.Screen);
        }

        [Fact]
        public void ClicksExportMatchDataAndDeleteTheReplay()
        {
            // No walk: the player opens WKSR, starts a run, and afterwards exports (OPTIONS shows once CONNECT is
            // pressed; nothing listens on the port) and deletes the saved replay.
            var debug = GameHostRun.Debug(null);
            // A free port gives CONNECT something to aim at while no server answers, which is
            // enough for OPTIONS to appear.
            debug["TestServer"] = "127.0.0.1:" + GameHostRun.FreePort();
            var run = GameHostRun.Play("clicks", debug, "--seconds 14 --climb-every 0.5 --click 1:WKSR --click 1.5:UNRANKED --click 2:START"
                + " --key 3:Alpha0 --key 3.5:Alpha0 --key 8:Escape --click 8.5:WKSR --click \"9:SAVE REPLAY\" --click 9.5:BACK"
                + " --click 10:CONNECT --click 10.5:OPTIONS --click \"11:EXPORT MATCH DATA\" --click 11.5:BACK --click 12:UNRANKED"
                + " --click \"12.5:SAVED REPLAYS\" --click 13:DELETE");
            var seed = Regex.Match(run.Log, @"Unranked solo run \w+ vs Practice, seed (\d+)").Groups[1].Value;
            // Assert.Single requires exactly one export file in Documents, and its text must carry
            // the seed read from the log.
            var export = File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(run.Home, "Documents"), "WKSR-matches-*.txt")));
            Assert.Contains("=== Run 1", export);
            Assert.Contains("Seed: " + seed + "   competitive rules   unranked solo", export);
            Assert.Contains("Result: NEW BEST - Finished in", export);
            // The replay saved at 9 s must be gone after DELETE at 13 s.
            Assert.Empty(Replays(run));
            Assert.Contains("Replay deleted.", run.Screen);
            Assert.Contains("NO SAVED REPLAYS", run.Screen);
            // Because no walk was named, no walk messages may appear in the log; every step came
            // from the scripted clicks.
            Assert.DoesNotContain("WKSR menu:", run.Log);
        }

        [Fact]
        public void HotkeysToggleRestartChatAndForfeit()
        {
            // Climbing only every 60 s keeps the run going, so it ends through the F10 presses at
            // 18 s and 18.3 s rather than at the top. The F9 pair and the F8 pair each open and
            // then close something, and F7 and F6 land at the same second.
            var run = GameHostRun.Play("keys", GameHostRun.Debug("offline-solo"), "--seconds 19.5 --climb-every 60 --key 8:Alpha0 --key 9:Alpha0"
                + " --key 11:F7 --key 11:F6 --key 12:F8 --key 14:F8 --key 15:F9 --key 15.3:F9 --key 18:F10 --key 18.3:F10");
            // The toggled settings are checked in the saved config file under the run's BepInEx
            // folder, not only on screen.
            var config = File.ReadAllText(Path.Combine(run.Folder, "BepInEx", "config", "com.wkrace.mod.cfg"));
            Assert.Contains("ShowSplitList = false", config);
            // The pattern only matches an "Enabled = false" that follows the [Ghost] header before
            // any later "[", so a false Enabled in another section does not count.
            Assert.Matches(@"\[Ghost\][^\[]*\nEnabled = false", config);
            // The chat prompt must appear in a screenshot taken while typing and be absent from
            // the final screen, so the second F8 closed it.
            Assert.Contains("F8 close", run.Shots("chat-typing"));
            Assert.DoesNotContain("F8 close", run.Screen);
            Assert.Contains("Restart requested for the unranked run", run.Log);
            // Exactly two start lines are expected: the first run and the one begun by the
            // restart.
            Assert.Equal(2, Regex.Matches(run.Log, "Unranked solo run ").Count);
            Assert.Contains("Match over: Aborted - Unranked run ended.", run.Log);
            Assert.Contains("RUN ENDED", run.Screen);
        }
    }
}
