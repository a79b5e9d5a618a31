/*
 * Runs whole online scenarios end to end. A TestServer hosts the match server, `Game(...)`
 * launches a scripted game run whose log, screen and named shots are checked, and protocol peers
 * from SignIn or HostLobby play the other side. Game runs are started before the peer acts, and
 * `Wait()` is called only once the peer's part is done, so the game and the peer play at the same
 * time. Assertions read three sources: the server's log, the game's log and shots, and the
 * messages a peer has seen.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WKRace.Protocol;
using Xunit;

namespace WKRace.Tests
{
    /// <summary>
    /// The online jobs: the server program's listener on a loopback port, the plug-in in the example pointed at it with
    /// Debug/TestServer, and the other player played by a protocol client.
    /// </summary>
    public class OnlineRaceTests
    {
        [Fact]
        public void SignsInWalksThePagesChatsAndGoesOffline()
        {
            // Each test owns its server, and `using` shuts it down when the test ends.
            using var online = new TestServer();
            // The peer takes the name TestPlayer first, so the game's own player is numbered
            // later.
            var peer = online.SignIn("TestPlayer");
            // Joining the Global room lets the peer receive the chat lines the game sends, which
            // are checked at the end.
            peer.Send(new ChatJoin { Room = ChatRooms.Global, Join = true });
            // `Wait()` is chained here because every assertion below reads the finished run.
            var game = online.Game("signin", "", "--seconds 60").Wait();

            Assert.Contains("WKSR menu test: done.", game.Log);
            // The server numbers the game's player because the peer already holds the plain name.
            // ServerTests shows the same rule with "ALICE 2".
            Assert.Contains("new player TestPlayer 2", online.Log);
            var main = game.Shots("menu-1-main");
            Assert.Contains("WKSR: TestPlayer 2 (1000) - Idle", main);
            // Two players are online: the peer and the game.
            Assert.Contains("ONLINE  -  2 PLAYERS", main);
            // Every sub-page the walk opens must show a BACK button in its shot.
            foreach (var page in new[] { "2-ranked", "3-lobby", "4-unranked", "4-segments", "5-leaderboards", "6-options", "7-replays" })
                Assert.Contains("[Button] BACK", game.Shots("menu-" + page));
            Assert.Contains("TestPlayer 2: hello from the game", game.Shots("chat-1-open"));
            Assert.Contains("Silenced for 5", game.Shots("chat-5-silenced"));
            Assert.Contains("Disconnected from the match server", game.Shots("menu-9-disconnected"));

            // The lines went to the Global room; of the six at once the sixth was silenced; then the player left.
            peer.Expect<ServerStatus>(s => s.PlayersOnline == 2);
            // The count must fall from 2 to 1, which shows the game's sign-off reached the server.
            peer.Expect<ServerStatus>(s => s.PlayersOnline == 1);
            // Only lines from the game's player in the Global room are kept, in the order
            // received, so lines[0] is the first thing it said.
            var lines = peer.Seen.OfType<ChatMessage>().Where(m => m.From == "TestPlayer 2" && m.Room == ChatRooms.Global).Select(m => m.Text).ToList();
            Assert.Equal("hello from the game", lines[0]);
            Assert.Contains("fast line 5", lines);
            Assert.DoesNotContain("fast line 6", lines);
        }

        [Fact]
        public void DeadHostWatchesTheRestAndAThirdWatchesFromTheBrowser()
        {
            using var online = new TestServer();
            // The host game starts first so that its party lobby exists when Bea searches the
            // browser.
            var host = online.Game("death", "spectate-death", "--seconds 120 --die-at 2");
            var bea = online.SignIn("Bea");
            uint lobby = bea.FindLobby(MatchMode.Party);
            bea.Send(new LobbyJoin { LobbyId = lobby });
            var found = bea.Expect<MatchFound>();
            // The third run starts only after Bea's MatchFound, so it sees the lobby already in a
            // match.
            var watcher = online.Game("watcher", "watch-lobby", "--seconds 42");
            // Bea races on until the watcher has followed the match for three seconds.
            int watched = -1;
            // The callback gets the elapsed race milliseconds and returns true to stop. `&&` binds
            // before `||`. If the watcher's line first appears at 5000 ms, Bea stops at max(12000,
            // 8000) = 12000 ms. If it appears at 11000 ms, she stops at 14000 ms. If it never
            // appears, she stops once past 90000 ms.
            bea.Race(found, bea.ReadyAndGo(found), ms =>
            {
                if (watched < 0 && online.Log.Contains("TestPlayer 2 watches match")) watched = ms;
                return watched >= 0 && ms >= Math.Max(12000, watched + 3000) || ms > 90000;
            });
            // The host is out, so Bea, the only one still racing, takes first place.
            Assert.Equal(1, bea.Expect<MatchResult>().Place);

            // The host run is waited on only after Bea's result, so its log already holds the
            // match's end.
            host.Wait();
            Assert.Contains("Spectating the rest of the match, following Bea.", host.Log);
            Assert.Contains("SPECTATING  BEA", host.Shots("death-2-spectating"));
            Assert.Contains("Match over: Loss - Everyone has finished or is out. Bea won.", host.Log);
            Assert.Contains("WKSR menu test: spectating over; dead True", host.Log);
            watcher.Wait();
            Assert.Contains("Spectating match", watcher.Log);
            // The watcher's browser must list the lobby as in a match and not joinable.
            Assert.Contains("players, in a match. can join False", watcher.Log);
            Assert.Contains("SPECTATING  BEA", watcher.Shots("watch-2-spectating"));
        }

        [Fact]
        public void RankedSearchIsRefusedWithTheCoresMessage()
        {
            using var online = new TestServer();
            var game = online.Game("search", "search", "--seconds 36").Wait();
            Assert.Contains("WKSR menu test: search pressed.", game.Log);
            Assert.Contains("Server: That needs the match server (CONNECT): Steam lobbies only have lobbies and unranked runs.", game.Screen);
            Assert.Contains("IN QUEUE  -  0 PLAYERS", game.Screen);
        }

        /// <summary>The jobs with a match between the example and the protocol client (a class of their own, so they
        /// run beside the others).</summary>
        public class Matches
        {
            [Fact]
            public void LobbyDuelIsRacedToTheResult()
            {
                using var online = new TestServer();
                // The host game creates the duel lobby that Bea then finds by mode.
                var host = online.Game("lobby", "lobby", "--seconds 100");
                var bea = online.SignIn("Bea");
                uint lobby = bea.FindLobby(MatchMode.Duel);
                // Bea first watches the lobby and gets WatchedLobby for the same id. She then
                // joins it, so a spectator can still become the opponent.
                bea.Send(new SpectateRequest { LobbyId = lobby });
                bea.Expect<WatchedLobby>(w => w.LobbyId == lobby);
                bea.Send(new LobbyJoin { LobbyId = lobby });
                var found = bea.Expect<MatchFound>();
                // Bea's race ends once 8000 ms have passed; the host's log then calls it her
                // finish.
                bea.Race(found, bea.ReadyAndGo(found), ms => ms >= 8000);
                Assert.Equal(MatchOutcome.Win, bea.Expect<MatchResult>().Outcome);
                // The host's splits and ghost reached Bea.
                Assert.Contains(bea.Seen, m => m is OpponentSplit);
                Assert.Contains(bea.Seen, m => m is OpponentState);

                host.Wait();
                Assert.Contains("WKSR menu test: browser while hosting: 1 lobby. TestPlayer 1V1", host.Log);
                Assert.Contains("Match over: Loss - Bea finished first.", host.Log);
                Assert.Contains("Bea joined the lobby of TestPlayer", online.Log);
                // Bea's ghost on the HUD, her split in the match table, and the chat in the match room at the end.
                Assert.Matches(@"Bea  \d+ m", host.Shots("racing"));
                Assert.Contains("0:03.00", host.Shots("match-4-pause-wksr"));
                var chat = host.Shots("match-7-chat");
                Assert.Contains("[Match]", chat);
                Assert.Contains("TestPlayer: hello from the game", chat);
                Assert.Contains("WKSR menu test: done.", host.Log);
            }

            [Fact]
            public void ArtifactBansGoInTurnsAndLeaveTheDevice()
            {
                using var online = new TestServer();
                // Pat is a protocol peer hosting a lobby with every rule on, so the match carries
                // artifact bans. The game joins it from the lobby browser.
                var pat = online.HostLobby("Pat", MatchRules.All);
                var game = online.Game("bans", "watch-lobby", "--seconds 50 --keep-playing --key 34:Alpha1 --key 37:Alpha1 --key 40:Alpha1 --key 43:Alpha1");
                var found = pat.Expect<MatchFound>();
                Assert.True(found.ArtifactBans);
                // Pat offers a pool of four artifacts.
                pat.Send(new BanReady { MatchId = found.MatchId, Pool = { "Artifact_WaxedBelt", "Artifact_BrassCompass", "Artifact_GlassEye", "Artifact_RustedKey" } });
                var turns = new List<string>();
                BanState state;
                do
                {
                    state = pat.Expect<BanState>();
                    // A turn name is recorded only when it changes and bans are not done, so each
                    // side's turn appears once per stretch.
                    if (!state.Done && state.TurnName.Length > 0 && turns.LastOrDefault() != state.TurnName) turns.Add(state.TurnName);
                    // On Pat's turn, the peer bans the same artifact each time, unless it is
                    // already banned.
                    if (state.YourTurn && !state.Banned.Contains("Artifact_GlassEye"))
                        pat.Send(new BanPick { MatchId = found.MatchId, Item = "Artifact_GlassEye" });
                } while (!state.Done);
                // The order of turns must equal the order of the BannedBy list, so each turn
                // produced exactly one ban by its owner.
                Assert.Equal(turns, state.BannedBy);
                // Sorting makes the check independent of which side banned first.
                Assert.Equal(new[] { "Pat", "TestPlayer" }, turns.OrderBy(t => t));
                Assert.Equal(2, state.Banned.Count);

                game.Wait();
                Assert.Contains("Artifact bans done. Banned:", game.Log);
                // `Single` fails the test if the applied line is missing or logged more than once.
                var applied = game.Log.Split('\n').Single(l => l.Contains("Artifact bans applied:"));
                Assert.All(state.Banned, item => Assert.Contains(item, applied));
                // Four artifacts in the pool less two bans leaves 2.
                Assert.Contains("(2 left)", applied);
            }

            [Fact]
            public void ForfeitWithF10AndLeavingMidRaceLoseTheMatch()
            {
                // Two servers run side by side, one scenario each. Only the second sets a
                // reconnect grace, so only there does leaving pause the match before it is
                // forfeited.
                using var one = new TestServer("--ready-seconds", "0");
                using var two = new TestServer("--ready-seconds", "0", "--reconnect-grace", "5");
                var pat = one.HostLobby("Pat", MatchRules.CuratedSeeds);
                var pia = two.HostLobby("Pia", MatchRules.CuratedSeeds);
                var forfeits = one.Game("forfeit", "watch-lobby", "--seconds 62 --keep-playing --climb-every 6 --key 48:F10 --key 49:F10");
                var leaves = two.Game("leave", "watch-lobby", "--seconds 46 --keep-playing --climb-every 6");
                var first = pat.Expect<MatchFound>();
                var second = pia.Expect<MatchFound>();
                // Only the peers ready up here; the games ready on their own.
                pat.ReadyAndGo(first);
                pia.ReadyAndGo(second);

                // On the first server the game forfeits, so Pat wins with the forfeit as the
                // reason.
                var won = pat.Expect<MatchResult>();
                Assert.Equal((MatchOutcome.Win, "TestPlayer forfeited."), (won.Outcome, won.Reason));
                // On the second server the game leaves mid-race. Pia first gets a pause naming the
                // absent player, then the win once the grace runs out.
                Assert.Equal("TestPlayer", pia.Expect<MatchPaused>().AwayName);
                won = pia.Expect<MatchResult>();
                Assert.Equal((MatchOutcome.Win, "TestPlayer did not reconnect in time and forfeits."), (won.Outcome, won.Reason));
                Assert.Contains("Match over: Loss - TestPlayer forfeited.", forfeits.Wait().Log);
                // The leaving game is gone before the result, so its log never shows a match end.
                Assert.DoesNotContain("Match over", leaves.Wait().Log);
            }
        }
    }
}
