using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WKRace.Protocol;
using WKRace.Server;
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
            using var online = new Online();
            var peer = online.SignIn("TestPlayer");
            peer.Send(new ChatJoin { Room = ChatRooms.Global, Join = true });
            var game = online.Game("signin", "", "--seconds 60").Wait();

            Assert.Contains("WKSR menu test: done.", game.Log);
            Assert.Contains("new player TestPlayer 2", online.Log);
            var main = Shot(game, "menu-1-main");
            Assert.Contains("WKSR: TestPlayer 2 (1000) - Idle", main);
            Assert.Contains("ONLINE  -  2 PLAYERS", main);
            foreach (var page in new[] { "2-ranked", "3-lobby", "4-unranked", "4-segments", "5-leaderboards", "6-options", "7-replays" })
                Assert.Contains("[Button] BACK", Shot(game, "menu-" + page));
            Assert.Contains("TestPlayer 2: hello from the game", Shot(game, "chat-1-open"));
            Assert.Contains("Silenced for 5", Shot(game, "chat-5-silenced"));
            Assert.Contains("Disconnected from the match server", Shot(game, "menu-9-disconnected"));

            // The lines went to the Global room; of the six at once the sixth was silenced; then the player left.
            peer.Expect<ServerStatus>(s => s.PlayersOnline == 2);
            peer.Expect<ServerStatus>(s => s.PlayersOnline == 1);
            var lines = peer.Seen.OfType<ChatMessage>().Where(m => m.From == "TestPlayer 2" && m.Room == ChatRooms.Global).Select(m => m.Text).ToList();
            Assert.Equal("hello from the game", lines[0]);
            Assert.Contains("fast line 5", lines);
            Assert.DoesNotContain("fast line 6", lines);
        }

        [Fact]
        public void DeadHostWatchesTheRestAndAThirdWatchesFromTheBrowser()
        {
            using var online = new Online();
            var host = online.Game("death", "spectate-death", "--seconds 120 --die-at 2");
            var bea = online.SignIn("Bea");
            uint lobby = bea.FindLobby(MatchMode.Party);
            bea.Send(new LobbyJoin { LobbyId = lobby });
            var found = bea.Expect<MatchFound>();
            var watcher = online.Game("watcher", "watch-lobby", "--seconds 42");
            // Bea races on until the watcher has followed the match for three seconds.
            int watched = -1;
            bea.Race(found, bea.ReadyAndGo(found), ms =>
            {
                if (watched < 0 && online.Log.Contains("TestPlayer 2 watches match")) watched = ms;
                return watched >= 0 && ms >= Math.Max(12000, watched + 3000) || ms > 90000;
            });
            Assert.Equal(1, bea.Expect<MatchResult>().Place);

            host.Wait();
            Assert.Contains("Spectating the rest of the match, following Bea.", host.Log);
            Assert.Contains("SPECTATING  BEA", Shot(host, "death-2-spectating"));
            Assert.Contains("Match over: Loss - Everyone has finished or is out. Bea won.", host.Log);
            Assert.Contains("WKSR menu test: spectating over; dead True", host.Log);
            watcher.Wait();
            Assert.Contains("Spectating match", watcher.Log);
            Assert.Contains("players, in a match. can join False", watcher.Log);
            Assert.Contains("SPECTATING  BEA", Shot(watcher, "watch-2-spectating"));
        }

        [Fact]
        public void RankedSearchIsRefusedWithTheCoresMessage()
        {
            using var online = new Online();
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
                using var online = new Online();
                var host = online.Game("lobby", "lobby", "--seconds 100");
                var bea = online.SignIn("Bea");
                uint lobby = bea.FindLobby(MatchMode.Duel);
                bea.Send(new SpectateRequest { LobbyId = lobby });
                bea.Expect<WatchedLobby>(w => w.LobbyId == lobby);
                bea.Send(new LobbyJoin { LobbyId = lobby });
                var found = bea.Expect<MatchFound>();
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
                Assert.Matches(@"Bea  \d+ m", Shot(host, "racing"));
                Assert.Contains("0:03.00", Shot(host, "match-4-pause-wksr"));
                var chat = Shot(host, "match-7-chat");
                Assert.Contains("[Match]", chat);
                Assert.Contains("TestPlayer: hello from the game", chat);
                Assert.Contains("WKSR menu test: done.", host.Log);
            }

            [Fact]
            public void ArtifactBansGoInTurnsAndLeaveTheDevice()
            {
                using var online = new Online();
                var pat = online.HostLobby("Pat", MatchRules.All);
                var game = online.Game("bans", "watch-lobby", "--seconds 50 --keep-playing --key 34:Alpha1 --key 37:Alpha1 --key 40:Alpha1 --key 43:Alpha1");
                var found = pat.Expect<MatchFound>();
                Assert.True(found.ArtifactBans);
                pat.Send(new BanReady { MatchId = found.MatchId, Pool = { "Artifact_WaxedBelt", "Artifact_BrassCompass", "Artifact_GlassEye", "Artifact_RustedKey" } });
                var turns = new List<string>();
                BanState state;
                do
                {
                    state = pat.Expect<BanState>();
                    if (!state.Done && state.TurnName.Length > 0 && turns.LastOrDefault() != state.TurnName) turns.Add(state.TurnName);
                    if (state.YourTurn && !state.Banned.Contains("Artifact_GlassEye"))
                        pat.Send(new BanPick { MatchId = found.MatchId, Item = "Artifact_GlassEye" });
                } while (!state.Done);
                Assert.Equal(turns, state.BannedBy);
                Assert.Equal(new[] { "Pat", "TestPlayer" }, turns.OrderBy(t => t));
                Assert.Equal(2, state.Banned.Count);

                game.Wait();
                Assert.Contains("Artifact bans done. Banned:", game.Log);
                var applied = game.Log.Split('\n').Single(l => l.Contains("Artifact bans applied:"));
                Assert.All(state.Banned, item => Assert.Contains(item, applied));
                Assert.Contains("(2 left)", applied);
            }

            [Fact]
            public void ForfeitWithF10AndLeavingMidRaceLoseTheMatch()
            {
                using var one = new Online("--ready-seconds", "0");
                using var two = new Online("--ready-seconds", "0", "--reconnect-grace", "5");
                var pat = one.HostLobby("Pat", MatchRules.CuratedSeeds);
                var pia = two.HostLobby("Pia", MatchRules.CuratedSeeds);
                var forfeits = one.Game("forfeit", "watch-lobby", "--seconds 62 --keep-playing --climb-every 6 --key 48:F10 --key 49:F10");
                var leaves = two.Game("leave", "watch-lobby", "--seconds 46 --keep-playing --climb-every 6");
                var first = pat.Expect<MatchFound>();
                var second = pia.Expect<MatchFound>();
                pat.ReadyAndGo(first);
                pia.ReadyAndGo(second);

                var won = pat.Expect<MatchResult>();
                Assert.Equal((MatchOutcome.Win, "TestPlayer forfeited."), (won.Outcome, won.Reason));
                Assert.Equal("TestPlayer", pia.Expect<MatchPaused>().AwayName);
                won = pia.Expect<MatchResult>();
                Assert.Equal((MatchOutcome.Win, "TestPlayer did not reconnect in time and forfeits."), (won.Outcome, won.Reason));
                Assert.Contains("Match over: Loss - TestPlayer forfeited.", forfeits.Wait().Log);
                Assert.DoesNotContain("Match over", leaves.Wait().Log);
            }
        }

        /// <summary>The text of the walk's or the plug-in's last screenshot with this tag ("" when none).</summary>
        static string Shot(GameHostRun run, string tag)
        {
            var dir = Path.Combine(run.Folder, "BepInEx", "WKRace-screenshots");
            var file = Directory.Exists(dir) ? Directory.GetFiles(dir, "*-" + tag + ".png").OrderBy(f => f).LastOrDefault() : null;
            return file != null ? File.ReadAllText(file) : "";
        }

        /// <summary>The server program's listener on a free port, with its log kept; stopped on Dispose.</summary>
        sealed class Online : IDisposable
        {
            readonly TcpHost _host;
            readonly List<string> _log = new List<string>();
            readonly List<TcpClient> _clients = new List<TcpClient>();

            public Online(params string[] args)
            {
                _host = new TcpHost(ServerOptions.Parse(new[] { "--port", "0" }.Concat(args).ToArray()), line => { lock (_log) _log.Add(line); });
                _host.Start();
            }

            public string Log { get { lock (_log) return string.Join("\n", _log); } }

            /// <summary>The example with the plug-in pointed at this server, walking the WKSR window with this action.</summary>
            public GameHostRun Game(string name, string action, string args)
            {
                return GameHostRun.Start(name, new Dictionary<string, string>
                {
                    ["OpenMenu"] = "true", ["MenuAction"] = action, ["AutoScreenshots"] = "true", ["Profile"] = name,
                    ["TestServer"] = "127.0.0.1:" + _host.Port,
                }, args);
            }

            public Peer SignIn(string name)
            {
                var tcp = new TcpClient();
                _clients.Add(tcp);
                tcp.Connect(IPAddress.Loopback, _host.Port);
                var peer = new Peer(tcp);
                peer.Send(new ClientHello { PlayerId = Guid.NewGuid(), Name = name, ClientVersion = "0.9.6", GameConnected = true });
                Assert.Equal(name, peer.Expect<ServerWelcome>().Name);
                return peer;
            }

            /// <summary>A public duel lobby, listed in the browser.</summary>
            public Peer HostLobby(string name, MatchRules rules)
            {
                var peer = SignIn(name);
                peer.Send(new LobbyCreate { Mode = MatchMode.Duel, Rules = rules });
                peer.Expect<LobbyCreated>();
                peer.Send(new LobbyVisibility { Public = true });
                return peer;
            }

            public void Dispose()
            {
                _host.Stop();
                _host.Wait();
                foreach (var tcp in _clients) tcp.Close();
            }
        }

        /// <summary>The other player, on the wire: every message it got is kept in Seen.</summary>
        sealed class Peer
        {
            readonly TcpClient _tcp;
            readonly Stream _stream;
            public readonly List<Message> Seen = new List<Message>();

            public Peer(TcpClient tcp)
            {
                _tcp = tcp;
                _stream = tcp.GetStream();
            }

            public void Send(Message message) { FrameIO.WriteFrame(_stream, MessageCodec.Encode(message)); }

            /// <summary>The next message of this kind (that matches), waiting at most the seconds.</summary>
            public T Expect<T>(Func<T, bool> where = null, int seconds = 90) where T : Message
            {
                var end = DateTime.UtcNow.AddSeconds(seconds);
                while (true)
                {
                    _tcp.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
                    var message = MessageCodec.Decode(FrameIO.ReadFrame(_stream));
                    Seen.Add(message);
                    if (message is T wanted && (where == null || where(wanted))) return wanted;
                }
            }

            /// <summary>Asks the lobby browser until it lists an open lobby of the mode; its id.</summary>
            public uint FindLobby(MatchMode mode)
            {
                for (var end = DateTime.UtcNow.AddSeconds(60); DateTime.UtcNow < end; Thread.Sleep(2000))
                {
                    Send(new LobbyListRequest());
                    var entry = Expect<LobbyList>().Entries.FirstOrDefault(e => e.Mode == mode && !e.Racing);
                    if (entry != null) return entry.LobbyId;
                }
                throw new TimeoutException("no " + mode + " lobby in the browser");
            }

            /// <summary>Loaded and ready: the start, once everyone is.</summary>
            public MatchStart ReadyAndGo(MatchFound found)
            {
                Send(new MatchReady { MatchId = found.MatchId });
                Send(new PlayerReady { MatchId = found.MatchId });
                return Expect<MatchStart>(s => s.MatchId == found.MatchId);
            }

            /// <summary>Climbs from the go: a state every 200 ms and a split every 3 s, and finishes once finished(ms) says so.</summary>
            public void Race(MatchFound found, MatchStart start, Func<int, bool> finished)
            {
                int ms, split = 0;
                while (!finished(ms = (int)(TcpHost.NowMs() - start.GoServerTimeMs)))
                {
                    if (ms >= 0) Send(new PlayerState { Attempt = found.Attempt, RaceTimeMs = ms, Y = ms / 100f });
                    if (ms >= split * 3000)
                    {
                        Send(new SplitReached { Attempt = found.Attempt, Index = split, Level = "M1_Silos_Storage_0" + (split + 1), RaceTimeMs = split * 3000 });
                        split++;
                    }
                    Thread.Sleep(200);
                }
                Send(new PlayerFinished { Attempt = found.Attempt, RaceTimeMs = ms, RealTimeMs = ms });
            }
        }
    }
}
