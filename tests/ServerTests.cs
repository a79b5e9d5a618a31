/*
 * Each test starts its own TestServer, sometimes with options that change its timings or limits,
 * and checks the server's replies through Peer clients. The Race helper brings two signed-in peers
 * through lobby creation, join, MatchFound and both ready messages to MatchStart, so the match
 * tests begin with the race running. Build is the game build both sides send so that a join passes
 * the build check.
 */
using System;
using System.Threading;
using WKRace.Protocol;
using Xunit;

namespace WKRace.Tests
{
    /// <summary>The server program's listener on a free loopback port, driven by clients over real TCP.</summary>
    public class ServerTests
    {
        /// <summary>
        /// LobbyJoinRefusals sends a build that differs from this one to get the mismatch error.
        /// </summary>
        const string Build = "steam-1|mod-0.9.6";

        [Fact]
        public void ClientSignsIn()
        {
            using var server = new TestServer();
            var client = server.Connect();
            var id = Guid.NewGuid();
            client.Send(new ClientHello { PlayerId = id, Name = "Ann", ClientVersion = "0.9.6" });
            var welcome = client.Expect<ServerWelcome>();
            // The welcome must be the very first message the client sees.
            Assert.Same(welcome, client.Seen[0]);
            Assert.Equal(id, welcome.PlayerId);
            Assert.Equal("Ann", welcome.Name);
        }

        [Fact]
        public void LobbyDuelEndsInMatchResult()
        {
            // With the countdown at zero, the race starts as soon as both players are ready.
            using var server = new TestServer("--countdown-ms", "0");
            var (a, b, id) = Race(server);
            // Ann's split is passed on to Bob as an OpponentSplit with the same level.
            a.Send(new SplitReached { Attempt = 1, Index = 0, Level = "M1_Silos", RaceTimeMs = 1 });
            Assert.Equal("M1_Silos", b.Expect<OpponentSplit>().Level);
            a.Send(new PlayerFinished { Attempt = 1, RaceTimeMs = 2 });
            b.Expect<OpponentFinished>();
            b.Send(new PlayerFinished { Attempt = 1, RaceTimeMs = 3 });
            var won = a.Expect<MatchResult>();
            // Ann finished at 2 ms and Bob at 3 ms, so Ann wins and the reason names her.
            Assert.Equal((id, MatchOutcome.Win, "Ann finished first."), (won.MatchId, won.Outcome, won.Reason));
            Assert.Equal(MatchOutcome.Loss, b.Expect<MatchResult>().Outcome);
        }

        [Fact]
        public void NamesAreCleanedAndKeptUnique()
        {
            using var server = new TestServer();
            // Surrounding spaces, the angle brackets and the tab are removed, so the name comes
            // out as "alice".
            Assert.Equal("alice", server.SignIn("  al<i>ce\t ").Welcome.Name);
            // Uniqueness ignores case: "ALICE" collides with "alice" and gets " 2" added.
            Assert.Equal("ALICE 2", server.SignIn("ALICE").Welcome.Name);
            // A numbered name stays within 24 characters by giving up the stem's end.
            Assert.Equal("abcdefghijklmnopqrstuvwx", server.SignIn("abcdefghijklmnopqrstuvwxyz").Welcome.Name);
            // A 24-character name that collides keeps 22 characters, so "stem 2" is still 24.
            Assert.Equal("abcdefghijklmnopqrstuv 2", server.SignIn("abcdefghijklmnopqrstuvwx").Welcome.Name);
            var bad = server.Connect();
            // A name made only of removed characters is left with nothing and is refused.
            bad.Send(new ClientHello { PlayerId = Guid.NewGuid(), Name = "#<>" });
            Assert.Equal(ErrorCode.InvalidName, bad.Expect<ErrorMessage>().Code);
        }

        [Fact]
        public void LobbyJoinRefusals()
        {
            // Two attempts per minute: Bob's first two failed joins use up his allowance.
            using var server = new TestServer("--lobby-attempts-per-minute", "2");
            var host = server.SignIn("Ann");
            host.Send(new LobbyCreate { Mode = MatchMode.Duel, GameBuild = Build });
            uint lobby = host.Expect<LobbyCreated>().LobbyId;
            // Even the host joining its own lobby is refused, because it lacks a second player.
            host.Send(new LobbyJoin { LobbyId = lobby, GameBuild = Build });
            Assert.Equal(ErrorCode.NotEnoughPlayers, host.Expect<ErrorMessage>().Code);

            var b = server.SignIn("Bob");
            b.Send(new LobbyJoin { LobbyId = lobby + 1, GameBuild = Build });
            Assert.Equal(ErrorCode.LobbyNotFound, b.Expect<ErrorMessage>().Code);
            b.Send(new LobbyJoin { LobbyId = lobby, GameBuild = "steam-1|mod-0.9.5" });
            Assert.Equal(ErrorCode.LobbyBuildMismatch, b.Expect<ErrorMessage>().Code);
            // The third attempt within the minute is refused before anything else is looked at.
            b.Send(new LobbyJoin { LobbyId = lobby, GameBuild = Build });
            Assert.Equal(ErrorCode.RateLimited, b.Expect<ErrorMessage>().Code);

            // Cid signs in fresh and has his own allowance, so the same join succeeds and he gets
            // the lobby's state.
            var c = server.SignIn("Cid");
            c.Send(new LobbyJoin { LobbyId = lobby, GameBuild = Build });
            c.Expect<LobbyState>();
            var d = server.SignIn("Dee");
            // Once Cid is in the duel lobby, a further join is refused as busy.
            d.Send(new LobbyJoin { LobbyId = lobby, GameBuild = Build });
            Assert.Equal(ErrorCode.LobbyBusy, d.Expect<ErrorMessage>().Code);
        }

        [Fact]
        public void OpeningALobbyEndsWatchingAnother()
        {
            using var server = new TestServer();
            server.HostLobby("Ann", MatchRules.None);
            var bob = server.SignIn("Bob");
            uint watched = bob.FindLobby(MatchMode.Duel);
            bob.Send(new SpectateRequest { LobbyId = watched });
            // The watch is counted: Bob is the lobby's one spectator.
            Assert.Equal(1, bob.Expect<WatchedLobby>().Spectators);
            bob.Send(new LobbyCreate { Mode = MatchMode.Duel });
            bob.Expect<LobbyCreated>();
            var cid = server.SignIn("Cid");
            cid.Send(new SpectateRequest { LobbyId = watched });
            // Cid, not Bob, is the single spectator now, so creating his own lobby ended Bob's
            // watch.
            Assert.Equal(1, cid.Expect<WatchedLobby>().Spectators);
        }

        [Fact]
        public void FinishTimesAreHeldToTheServerClock()
        {
            using (var server = new TestServer("--countdown-ms", "0"))
            {
                var (a, b, _) = Race(server);
                // The race clock is about 300 ms when Ann finishes, so her ten-million-millisecond
                // claim cannot be taken as sent.
                Thread.Sleep(300);
                // Ann's claims are cut to the race clock; Bob's real time may lie at most 1.5 s under it,
                // so his later finish is the faster one.
                a.Send(new PlayerFinished { Attempt = 1, RaceTimeMs = 10_000_000, RealTimeMs = 10_000_000 });
                b.Expect<OpponentFinished>();
                b.Send(new PlayerFinished { Attempt = 1, RaceTimeMs = 200, RealTimeMs = 0 });
                var lost = a.Expect<MatchResult>();
                Assert.Equal(MatchOutcome.Loss, lost.Outcome);
                // The time Ann is shown falls in a bounded range, not her claimed ten million
                // milliseconds.
                Assert.InRange(lost.YourTimeMs, 900, 20_000);
            }
            using (var server = new TestServer("--countdown-ms", "0", "--min-finish-seconds", "60"))
            {
                var (a, b, _) = Race(server);
                // A finish at 59 s is under the 60-second minimum set above.
                a.Send(new PlayerFinished { Attempt = 1, RaceTimeMs = 59_000 });
                // Bob never finishes, yet he wins because Ann is disqualified.
                var won = b.Expect<MatchResult>();
                Assert.Equal(MatchOutcome.Win, won.Outcome);
                Assert.Contains("Ann was disqualified: the finish was not plausible", won.Reason);
            }
        }

        /// <summary>Ann opens a 1v1 lobby, Bob joins, both load and ready up: the race has started.</summary>
        static (Peer A, Peer B, Guid MatchId) Race(TestServer server)
        {
            var a = server.SignIn("Ann");
            var b = server.SignIn("Bob");
            a.Send(new LobbyCreate { Mode = MatchMode.Duel, GameBuild = Build });
            // Bob joins with the id from Ann's LobbyCreated, which fills the duel and starts a
            // match.
            b.Send(new LobbyJoin { LobbyId = a.Expect<LobbyCreated>().LobbyId, GameBuild = Build });
            Guid id = a.Expect<MatchFound>().MatchId;
            // Both sides must be told of the same match.
            Assert.Equal(id, b.Expect<MatchFound>().MatchId);
            foreach (var c in new[] { a, b })
            {
                // Each player sends MatchReady and then PlayerReady, and MatchStart comes only
                // after both have done so.
                c.Send(new MatchReady { MatchId = id, WorldHash = 7 });
                c.Send(new PlayerReady { MatchId = id });
            }
            a.Expect<MatchStart>();
            b.Expect<MatchStart>();
            return (a, b, id);
        }
    }
}
