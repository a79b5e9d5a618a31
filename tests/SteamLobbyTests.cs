/*
 * Tests the plug-in's Steam lobby side, which the extern alias `mod` pulls in as WKRace.Client and
 * WKRace.Lobbies. The first two tests run the game through GameHostRun and read its log, screen
 * and settings. The third runs LobbyHost and SteamHostLink in this process and switches the Steam
 * identity with SignInForTests, restoring it at the end. The xUnit collection "Engine" keeps these
 * tests from running in parallel with others in that collection.
 */
extern alias mod;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using Steamworks;
using mod::WKRace.Client;
using mod::WKRace.Lobbies;
using WKRace.Protocol;
using Xunit;

namespace WKRace.Tests
{
    /// <summary>Steam lobbies hosted in the game: the plug-in's walks through the example, and the relay join.</summary>
    [Collection("Engine")]
    public class SteamLobbyTests
    {
        [Fact]
        public void SteamWalkShowsThePagesWithoutAServer()
        {
            // Play returns a finished run, whose log and screen are read at once.
            var run = GameHostRun.Play("steam", GameHostRun.Debug("steam"), "--seconds 45");
            Assert.Contains("WKSR menu test: browser before hosting: No public lobbies right now.", run.Log);
            Assert.Contains("WKSR menu test: done.", run.Log);
            Assert.DoesNotContain("FAILED", run.Log);
            Assert.Contains("STEAM LOBBIES", run.Screen);
            Assert.Contains("NOT IN A LOBBY", run.Screen);
        }

        [Fact]
        public void HostedSteamLobbyPlaysATestPlayerOnTheTestPort()
        {
            int port = GameHostRun.FreePort();
            var debug = GameHostRun.Debug("steam-lobby");
            // The free port is given to the game as HostTcpPort, so the test knows where the
            // second player must connect.
            debug["HostTcpPort"] = port.ToString();
            // Start returns while the game is still running, so the test can join as Bob; `Wait()`
            // comes later.
            var run = GameHostRun.Start("steam-lobby", debug, "--seconds 120 --climb-every 1");

            // The second player: a protocol client on the test port, with the code the host's walk logs.
            var log = Path.Combine(run.Folder, "BepInEx", "LogOutput.log");
            LobbyCode code = null;
            // The loop checks the log every 500 ms and gives up after 120 tries, about a minute.
            // The marker is 27 characters long, so the 13 characters after it are read as the
            // code. The loop runs on while the code stays null.
            for (var waited = 0; code == null; waited++)
            {
                Assert.True(waited < 120, "no lobby code in the log");
                Thread.Sleep(500);
                var text = File.Exists(log) ? File.ReadAllText(log) : "";
                var at = text.IndexOf("WKSR menu test: lobby code ", StringComparison.Ordinal);
                if (at >= 0) LobbyCode.TryDecode(text.Substring(at + 27, 13), out code);
            }
            var bob = Peer.Connect(port);
            // GameConnected is set, as a game client would set it.
            bob.Send(new ClientHello { PlayerId = Guid.NewGuid(), Name = "Bob", ClientVersion = "0.9.6", GameConnected = true });
            bob.Expect<ServerWelcome>();
            // The lobby host announces the version its clients carry, so no update strip.
            Assert.Equal("0.9.6", bob.Expect<ServerStatus>().LatestVersion);
            bob.Send(new LobbyJoin { LobbyId = code.LobbyId });
            // The host's chat greeting reaches Bob before the MatchFound.
            Assert.Equal("hello from the host", bob.Expect<ChatMessage>().Text);
            var found = bob.Expect<MatchFound>();
            bob.Send(new MatchReady { MatchId = found.MatchId });
            bob.Send(new PlayerReady { MatchId = found.MatchId });
            bob.Expect<MatchStart>();
            // Bob stays on the first level; the host climbs to the top and wins.
            Assert.Equal(MatchOutcome.Loss, bob.Expect<MatchResult>().Outcome);
            run.Wait();
            bob.Close();

            Assert.DoesNotContain("FAILED", run.Log);
            Assert.DoesNotContain("reports WKSR", run.Log);
            Assert.Contains("WKSR menu test: browser while hosting: 1 lobby. TestPlayer 1V1 1/2 OPEN", run.Log);
            Assert.Contains("lobby host: Bob joined", run.Log);
            Assert.Contains("WKSR menu test: after leaving: NOT IN A LOBBY", run.Log);
            Assert.Contains("WKSR menu test: done.", run.Log);
            // Left Steam too: the player's settings no longer choose Steam lobbies.
            var settings = Directory.GetFiles(run.Folder, "client.a.json", SearchOption.AllDirectories);
            Assert.Contains("\"SteamLobbies\": false", File.ReadAllText(settings[0]));
        }

        [Fact]
        public void RelayPlayerSignsInWithItsSteamIdentityAndPlays()
        {
            var log = new ConcurrentQueue<string>();
            // LobbyHost writes its log lines into the queue, which is checked later for the
            // unreadable-message line.
            var lobbyHost = new LobbyHost(log.Enqueue);
            // Start must return null, and port 0 is passed.
            Assert.Null(lobbyHost.Start(0));
            ulong hostId = SteamClient.SteamId;
            string hostName = SteamClient.Name;
            var host = new BlockingCollection<Message>();
            // ConnectLocal is the host player's own client in this process. The handler is
            // attached before Start so no message is missed.
            var own = lobbyHost.ConnectLocal(() => new ClientHello { Name = "Ann", ClientVersion = "0.9.6", GameConnected = true });
            own.Received += host.Add;
            own.Start();
            // The hello carries no player id, and the welcome's id comes from the host's Steam id
            // through SteamPlayerId.
            Assert.Equal(LobbyHost.SteamPlayerId(hostId), Next<ServerWelcome>(host).PlayerId);
            own.Send(new LobbyCreate { Mode = MatchMode.Duel });
            uint lobby = Next<LobbyCreated>(host).LobbyId;

            // The joining player's game: the same process signed in as a second Steam user.
            SteamClient.SignInForTests(76561190000000002UL, "Bob");
            var bob = new BlockingCollection<Message>();
            var link = new SteamHostLink(hostId, () => new ClientHello { PlayerId = Guid.NewGuid(), Name = "Bob", ClientVersion = "0.9.6", GameConnected = true });
            link.Received += bob.Add;
            link.Start();
            // Bob's hello claims a random id, but the welcome gives the id made from his Steam id,
            // so that identity wins.
            Assert.Equal(LobbyHost.SteamPlayerId(76561190000000002UL), Next<ServerWelcome>(bob).PlayerId);
            link.Send(new LobbyJoin { LobbyId = lobby });
            Guid match = Next<MatchFound>(bob).MatchId;
            Assert.Equal("Bob", Next<MatchFound>(host).OpponentName);
            foreach (var side in new IServerLink[] { own, link })
            {
                side.Send(new MatchReady { MatchId = match });
                side.Send(new PlayerReady { MatchId = match });
            }
            Next<MatchStart>(bob);
            Next<MatchStart>(host);

            // A message that cannot be read closes that peer only.
            var raw = SteamNetworkingSockets.ConnectRelay<HostConnection>(hostId, LobbyHost.VirtualPort);
            for (var i = 0; i < 300 && !raw.Connected; i++) { raw.Receive(); Thread.Sleep(10); }
            // The leading 0xFF is a type the codec refuses (see ProtocolTests), so the host cannot
            // read the message.
            raw.Connection.SendMessage(new byte[] { 0xFF, 1, 2 });
            for (var i = 0; i < 300 && !raw.Ended; i++) { raw.Receive(); Thread.Sleep(10); }
            Assert.True(raw.Ended);
            Assert.Contains(log, l => l.StartsWith("lobby host: unreadable message from a player", StringComparison.Ordinal));
            // Bob's link still answers a ping after the raw peer is closed, so only that peer was
            // dropped.
            link.Send(new Ping { ClientTimeMs = 5 });
            Next<Pong>(bob, p => p.ClientTimeMs == 5);
            link.Stop();
            lobbyHost.Stop(null);
            // The host's Steam identity is restored, so later tests in the collection see the
            // sign-in they expect.
            SteamClient.SignInForTests(hostId, hostName);
        }

        /// <summary>
        /// Messages of other types, or ones the filter rejects, are taken and thrown away. Each
        /// wait lasts up to 10 s, and when no message comes in that time a TimeoutException names
        /// the type wanted.
        /// </summary>
        static T Next<T>(BlockingCollection<Message> received, Func<T, bool> wanted = null) where T : Message
        {
            Message message;
            while (received.TryTake(out message, 10000))
                if (message is T found && (wanted == null || wanted(found))) return found;
            throw new TimeoutException("no " + typeof(T).Name);
        }
    }
}
