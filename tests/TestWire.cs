using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using WKRace.Protocol;
using WKRace.Server;
using Xunit;

namespace WKRace.Tests
{
    /// <summary>The server program's listener on a port the system picks, with its log kept; stopped on Dispose.</summary>
    internal sealed class TestServer : IDisposable
    {
        readonly TcpHost _host;
        readonly List<string> _log = new List<string>();
        readonly List<Peer> _peers = new List<Peer>();

        public TestServer(params string[] args)
        {
            _host = new TcpHost(ServerOptions.Parse(new[] { "--port", "0" }.Concat(args).ToArray()), line => { lock (_log) _log.Add(line); });
            _host.Start();
        }

        public string Log { get { lock (_log) return string.Join("\n", _log); } }

        public Peer Connect()
        {
            var peer = Peer.Connect(_host.Port);
            _peers.Add(peer);
            return peer;
        }

        /// <summary>Signs in with a hello; the welcome it got is the peer's Welcome.</summary>
        public Peer SignIn(string name)
        {
            var peer = Connect();
            peer.Send(new ClientHello { PlayerId = Guid.NewGuid(), Name = name, ClientVersion = "0.9.6", GameConnected = true });
            peer.Welcome = peer.Expect<ServerWelcome>();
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

        /// <summary>The example with the plug-in pointed at this server, walking the WKSR window with this action.</summary>
        public GameHostRun Game(string name, string action, string args)
        {
            var debug = GameHostRun.Debug(action, name);
            debug["TestServer"] = "127.0.0.1:" + _host.Port;
            return GameHostRun.Start(name, debug, args);
        }

        public void Dispose()
        {
            _host.Stop();
            _host.Wait();
            foreach (var peer in _peers) peer.Close();
        }
    }

    /// <summary>A player on the wire: every message it got is kept in Seen.</summary>
    internal sealed class Peer
    {
        readonly TcpClient _tcp;
        readonly NetworkStream _stream;
        public readonly List<Message> Seen = new List<Message>();
        public ServerWelcome Welcome;

        Peer(TcpClient tcp)
        {
            _tcp = tcp;
            _stream = tcp.GetStream();
        }

        public static Peer Connect(int port)
        {
            var tcp = new TcpClient();
            tcp.Connect(IPAddress.Loopback, port);
            return new Peer(tcp);
        }

        public void Send(Message message) { FrameIO.WriteFrame(_stream, MessageCodec.Encode(message)); }

        public void Close() { _tcp.Close(); }

        /// <summary>The next message of this kind (that matches), waiting at most the seconds.</summary>
        public T Expect<T>(Func<T, bool> where = null, int seconds = 90) where T : Message
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (true)
            {
                _tcp.ReceiveTimeout = Math.Max(1, (int)(end - DateTime.UtcNow).TotalMilliseconds);
                var frame = FrameIO.ReadFrame(_stream);
                Assert.NotNull(frame);
                var message = MessageCodec.Decode(frame);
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
