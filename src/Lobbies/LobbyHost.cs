/*
 * Hosts a multiplayer lobby on a player's own machine over Steam relay networking. Remote players
 * connect to a Steam socket on VirtualPort, the host player joins in-process through LocalLink,
 * and an optional loopback TCP port admits test clients; all of them are IConnections feeding one
 * ServerCore. Core calls are posted to a single queue drained by the host thread, which also polls
 * the Steam socket and ticks the core every 250 ms. Each Steam player's id and token are derived
 * from their Steam id by hashing and overwrite what their ClientHello carried. Stop closes all
 * lobbies and ends the loop, after which peers and sockets are shut down.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Steamworks;
using Steamworks.Data;
using WKRace.Client;
using WKRace.Protocol;
using WKRace.Server;

namespace WKRace.Lobbies
{
    /// <summary>
    /// A lobby hosted by a player. One thread owns a ServerCore, like a server's main loop: Steam callbacks, the debug
    /// port, and the local join all post to its queue.
    /// </summary>
    internal sealed class LobbyHost
    {
        /// <summary>
        /// The Steam virtual port; SteamHostLink connects to this same number.
        /// </summary>
        public const int VirtualPort = 47;
        /// <summary>
        /// Minimum gap between ServerCore.Tick calls in Run.
        /// </summary>
        private const int TickMs = 250;
        private readonly ServerCore _core;
        private readonly Action<string> _log;
        private HostSocket _socket;
        private TcpListener _debug;
        private Thread _thread;
        /// <summary>
        /// Volatile because the test-port acceptor thread reads it while Stop writes it from the
        /// caller's thread.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// Written by Stop before _stop, so the close that Run makes after its loop sees the
        /// reason.
        /// </summary>
        private string _closeReason;
        /// <summary>
        /// Only the host thread takes from it; after Run completes adding, Post silently drops new
        /// work.
        /// </summary>
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        /// <summary>
        /// Keyed by Steam connection id and only touched on the host thread, so it needs no lock.
        /// </summary>
        private readonly Dictionary<uint, SteamPeer> _peers = new Dictionary<uint, SteamPeer>();

        public LobbyHost(Action<string> log)
        {
            _log = log != null ? log : new Action<string>(s => { });
            var options = new ServerOptions
            {
                MaxPlayers = 0,
                NewPlayersPerIpPerDay = 0,
                LobbyAttemptsPerMinute = 0,
                LobbyTimeoutSeconds = 7 * 24 * 3600,
                VoicePort = 0,
                Reports = false,
            };
            // NowMs is the core's clock, and every core log line gets the "lobby host: " prefix.
            _core = new ServerCore(options, new PlayerStore(), new MatchLog(), NowMs, s => _log("lobby host: " + s));
        }

        /// Returns the reason when the lobby cannot be hosted.
        public string Start(int debugTcpPort)
        {
            // Returns null on success. A Steam failure returns the reason before any thread
            // starts; a test-port failure is only logged and hosting goes on.
            try
            {
                // Open Network Access: relayed connections to a host we have not met first.
                SteamNetworkingUtils.InitRelayNetworkAccess();
                _socket = SteamNetworkingSockets.CreateRelaySocket<HostSocket>(VirtualPort);
                if (_socket == null)
                {
                    return "Steam could not open the lobby to other players.";
                }
                // HostSocket callbacks check Host for null, so anything Steam reports before this
                // line is ignored.
                _socket.Host = this;
            }
            catch (Exception ex)
            {
                return "Steam could not open the lobby to other players: " + ex.Message;
            }
            // Zero or a negative port leaves the test port off.
            if (debugTcpPort > 0)
            {
                try
                {
                    // Loopback only, so test clients must run on this machine.
                    _debug = new TcpListener(IPAddress.Loopback, debugTcpPort);
                    _debug.Start();
                    var acceptor = new Thread(AcceptDebug) { IsBackground = true, Name = "WKSR lobby host test port" };
                    acceptor.Start();
                    _log("lobby host: test connections on 127.0.0.1:" + debugTcpPort + " (Debug/HostTcpPort)");
                }
                catch (Exception ex)
                {
                    _log("lobby host: no test port " + debugTcpPort + ": " + ex.Message);
                    _debug = null;
                }
            }
            // Background threads don't keep the process alive if shutdown never happens.
            _thread = new Thread(Run) { IsBackground = true, Name = "WKSR lobby host" };
            _thread.Start();
            return null;
        }

        /// The host's own connection: no WAN. Its ClientHello carries the host's Steam identity.
        public IServerLink ConnectLocal(Func<ClientHello> hello)
        {
            // The link does nothing until its Start is called.
            return new LocalLink(this, hello);
        }

        public void Stop(string reason)
        {
            // A null reason becomes "The lobby closed.".
            _closeReason = reason != null ? reason : "The lobby closed.";
            // The close is queued before _stop is set. If the loop exits first, Run drains the
            // queue after its own close, so the posted action still runs.
            Post(() => _core.CloseAllLobbies(_closeReason));
            _stop = true;
        }

        internal void Post(Action action)
        {
            try
            {
                // After the host thread has completed adding, Add throws
                // InvalidOperationException; it is caught so late posts from Steam callbacks or
                // closing connections are dropped quietly.
                _work.Add(action);
            }
            catch (InvalidOperationException)
            {
            }
        }

        private void Run()
        {
            long nextTick = NowMs();
            while (!_stop)
            {
                Action work;
                // Waits at most 5 ms for the first item, so the socket is polled and ticks stay
                // due even when no work arrives.
                if (_work.TryTake(out work, 5))
                {
                    RunSafely(work);
                }
                // Drains everything already queued before polling, so a burst of work is handled
                // in one pass.
                while (_work.TryTake(out work))
                {
                    RunSafely(work);
                }
                try
                {
                    var socket = _socket;
                    if (socket != null)
                    {
                        // Receive runs HostSocket.OnMessage on this thread, which is why
                        // OnPeerMessage can use _peers and the core directly without posting.
                        socket.Receive();
                    }
                }
                catch (Exception ex)
                {
                    _log("lobby host: receive: " + ex.Message);
                }
                long now = NowMs();
                if (now >= nextTick)
                {
                    // Scheduled from now, not from the missed time, so after a 600 ms stall one
                    // tick runs and there is no catch-up.
                    nextTick = now + TickMs;
                    RunSafely(_core.Tick);
                }
            }
            // A final close in case the posted one from Stop had not yet run.
            RunSafely(() => _core.CloseAllLobbies(_closeReason));
            // Completing first means nothing can be added while the rest is drained, so every
            // accepted action runs exactly once.
            _work.CompleteAdding();
            Action rest;
            while (_work.TryTake(out rest))
            {
                RunSafely(rest);
            }
            foreach (var peer in new List<SteamPeer>(_peers.Values))
            {
                // Linger asks Steam to flush pending reliable messages, such as the lobby-closed
                // notice, before each connection closes.
                peer.CloseQuietly(true);
            }
            // Gives lingering connections time to send before the listening socket is closed.
            Thread.Sleep(800);
            try { if (_socket != null) { _socket.Close(); } } catch (Exception) { }
            try { if (_debug != null) { _debug.Stop(); } } catch (Exception) { }
            _log("lobby host: closed");
        }

        /// <summary>
        /// A throwing action or tick is logged with its full exception and the loop keeps going.
        /// </summary>
        private void RunSafely(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                _log("lobby host error: " + ex);
            }
        }

        public static long NowMs()
        {
            // UTC Unix milliseconds; the core's clock and LocalLink's ping times share this.
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        internal void Deliver(IConnection conn, Message message)
        {
            // Host thread only: callers either run there or post this call.
            _core.OnMessage(conn, message);
        }

        internal void Gone(IConnection conn)
        {
            _core.OnDisconnected(conn);
        }

        internal void OnPeerConnected(Connection connection, ulong steamId)
        {
            // Steam callbacks post here instead of touching _peers from their own thread.
            Post(() => PeerFor(connection, steamId));
        }

        internal void OnPeerDisconnected(Connection connection)
        {
            Post(() =>
            {
                SteamPeer peer;
                // An id already forgotten, for example after SteamPeer.Close, is ignored, so Gone
                // is reported once per peer.
                if (!_peers.TryGetValue(connection.Id, out peer))
                {
                    return;
                }
                _peers.Remove(connection.Id);
                // Marking before Gone means anything the core sends while handling the disconnect
                // is dropped instead of going to a closed connection.
                peer.MarkGone();
                Gone(peer);
            });
        }

        // Host thread.
        private SteamPeer PeerFor(Connection connection, ulong steamId)
        {
            SteamPeer peer;
            // A message can arrive before the posted connect runs, or the other way round;
            // whichever comes first creates the peer, and each connection id gets only one.
            if (_peers.TryGetValue(connection.Id, out peer))
            {
                return peer;
            }
            peer = new SteamPeer(this, connection, steamId);
            _peers[connection.Id] = peer;
            _log("lobby host: a player connected through Steam");
            return peer;
        }

        // Host thread.
        internal void OnPeerMessage(Connection connection, ulong steamId, byte[] data)
        {
            // HostSocket passes 0 for a non-Steam identity.
            if (steamId == 0)
            {
                return; // Steam identities only.
            }
            var peer = PeerFor(connection, steamId);
            // Messages from a peer already closed or marked gone are dropped.
            if (peer.IsGone)
            {
                return;
            }
            Message message;
            try { message = MessageCodec.Decode(data); }
            catch (ProtocolException ex)
            {
                _log("lobby host: unreadable message from a player: " + ex.Message);
                // An undecodable message closes the peer; a disallowed one below only drops the
                // message and keeps the connection.
                peer.Close("unreadable message");
                return;
            }
            if (!Allowed(message))
            {
                return;
            }
            var hello = message as ClientHello;
            if (hello != null)
            {
                // The core sees only the identity derived from the Steam id the connection came
                // from, whatever id and token the hello carried.
                hello.PlayerId = SteamPlayerId(peer.SteamId);
                hello.Token = SteamToken(peer.SteamId);
            }
            Deliver(peer, message);
        }

        /// What a Steam client can send.
        private static bool Allowed(Message message)
        {
            // Rejects these message types and any ChatJoin to the global room; everything else
            // passes, including a ChatJoin to any other room.
            if (message is LobbyCreate || message is QueueJoin || message is SoloStart || message is ModMark
                || message is SteamLinkStart || message is SteamIdentity)
            {
                return false;
            }
            var join = message as ChatJoin;
            return join == null || join.Room != ChatRooms.Global;
        }

        internal void ForgetPeer(SteamPeer peer)
        {
            // Reached through a posted action from SteamPeer.Close, so it runs on the host thread.
            _peers.Remove(peer.Connection.Id);
        }

        /// <summary>
        /// Takes the first 16 bytes of SHA-256 of a prefixed Steam id, so the same Steam
        /// account always gets the same Guid.
        /// </summary>
        public static Guid SteamPlayerId(ulong steamId)
        {
            // The text is the prefix followed by the decimal Steam id; bytes 0 to 15 of the
            // 32-byte digest become the Guid, so every machine derives the same id.
            byte[] h = Hash("wksr-steam-player:" + steamId);
            byte[] g = new byte[16];
            Buffer.BlockCopy(h, 0, g, 0, 16);
            // The Guid constructor reads the first fields little-endian, so the Guid's string form
            // doesn't show the digest bytes in order.
            return new Guid(g);
        }

        /// Derived from the Steam id. It separates Steam identities from legacy ones in the books.
        public static byte[] SteamToken(ulong steamId)
        {
            // A different prefix from SteamPlayerId, so the id and the token come from unrelated
            // digests.
            byte[] h = Hash("wksr-steam-token:" + steamId);
            byte[] t = new byte[ProtocolConstants.TokenLength];
            // Copies min(32, TokenLength) bytes; a token longer than the 32-byte digest keeps
            // zeros in its tail.
            Buffer.BlockCopy(h, 0, t, 0, Math.Min(h.Length, t.Length));
            return t;
        }

        private static byte[] Hash(string text)
        {
            using (var sha = SHA256.Create())
            {
                return sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            }
        }

        private void AcceptDebug()
        {
            // A blocked AcceptTcpClient doesn't see _stop; stopping the listener at the end of Run
            // makes it throw, which ends this loop.
            while (!_stop)
            {
                TcpClient client;
                try
                {
                    client = _debug.AcceptTcpClient();
                }
                catch (Exception)
                {
                    break;
                }
                client.NoDelay = true;
                // Each test client gets its own reader thread, which posts decoded messages to the
                // host queue.
                var peer = new TcpTestConnection(this, client);
                var thread = new Thread(peer.Run) { IsBackground = true, Name = "WKSR lobby host test client" };
                thread.Start();
            }
        }
    }

    internal sealed class HostSocket : SocketManager
    {
        public LobbyHost Host;

        public override void OnConnecting(Connection connection, ConnectionInfo info)
        {
            // Only peers with a Steam identity are accepted; every other connection is closed
            // before it completes.
            if (info.Identity.IsSteamId)
            {
                connection.Accept();
                return;
            }
            connection.Close();
        }

        public override void OnConnected(Connection connection, ConnectionInfo info)
        {
            // The base class keeps its own list of connected peers, so it is called before the
            // host is told.
            base.OnConnected(connection, info);
            var host = Host;
            if (host != null)
            {
                host.OnPeerConnected(connection, info.Identity.SteamId.Value);
            }
        }

        public override void OnDisconnected(Connection connection, ConnectionInfo info)
        {
            // Closes this side's handle before the posted disconnect removes the peer.
            connection.Close();
            var host = Host;
            if (host != null)
            {
                host.OnPeerDisconnected(connection);
            }
        }

        public override void OnMessage(Connection connection, NetIdentity identity, nint data, int size, long messageNum, long recvTime, int channel)
        {
            // Empty and oversized messages are dropped before any copying.
            if (size <= 0 || size > ProtocolConstants.MaxFrameSize)
            {
                return;
            }
            byte[] body = new byte[size];
            // The native buffer is only valid during this callback, so its bytes are copied into a
            // managed array first.
            System.Runtime.InteropServices.Marshal.Copy(data, body, 0, size);
            var host = Host;
            if (host != null)
            {
                // A non-Steam sender is passed as 0, which OnPeerMessage drops.
                host.OnPeerMessage(connection, identity.IsSteamId ? identity.SteamId.Value : 0, body);
            }
        }
    }

    /// One connected player: a Steam peer. Speaks MessageCodec and IConnection, like a server's client.
    internal sealed class SteamPeer : IConnection
    {
        private readonly LobbyHost _host;
        private bool _gone;

        public SteamPeer(LobbyHost host, Connection connection, ulong steamId)
        {
            _host = host;
            Connection = connection;
            SteamId = steamId;
        }

        public Connection Connection { get; private set; }
        public ulong SteamId { get; private set; }
        public bool IsGone { get { return _gone; } }
        public string RemoteAddress { get { return "steam"; } }

        /// <summary>
        /// Each message is encoded and sent reliably; after close or MarkGone sends are silently
        /// dropped.
        /// </summary>
        public void Send(Message message)
        {
            if (_gone)
            {
                return;
            }
            byte[] body = MessageCodec.Encode(message);
            Connection.SendMessage(body, SendType.Reliable);
        }

        /// <summary>
        /// Closes the Steam connection at once but posts the forget and Gone steps, so the core
        /// hears of the disconnect on the host thread after its current action. A second call does
        /// nothing.
        /// </summary>
        public void Close(string reason)
        {
            if (_gone)
            {
                return;
            }
            CloseQuietly(true);
            _host.Post(() =>
            {
                _host.ForgetPeer(this);
                _host.Gone(this);
            });
        }

        /// <summary>
        /// Closes without notifying the core; Run's shutdown uses this after the lobbies are
        /// already closed. Errors from an already-closed connection are ignored.
        /// </summary>
        public void CloseQuietly(bool linger)
        {
            _gone = true;
            try { Connection.Close(linger, 0, "WK Race lobby"); } catch (Exception) { }
        }

        /// <summary>
        /// For connections Steam already ended: stops further sends without calling Close again.
        /// </summary>
        public void MarkGone()
        {
            _gone = true;
        }

        public void MarkAuthenticated()
        {
        }
    }

    /// The host's own connection into the lobby, in-process.
    internal sealed class LocalLink : IServerLink, IConnection
    {
        private readonly LobbyHost _host;
        private readonly Func<ClientHello> _hello;
        /// <summary>
        /// Volatile because the ping timer's thread pool thread reads it.
        /// </summary>
        private volatile bool _stopped;
        private System.Threading.Timer _pinger;

        public LocalLink(LobbyHost host, Func<ClientHello> hello)
        {
            _host = host;
            _hello = hello;
        }

        public event Action<Message> Received;
        public event Action<LinkState, string> StateChanged;
        public string RemoteAddress { get { return "local"; } }

        public void Start()
        {
            // The callback builds a fresh hello at connect time.
            var hello = _hello();
            ulong sid = WKRace.Mod.GameBridge.SteamId();
            // With a nonzero Steam id the host gets the same derived identity a remote Steam
            // player would, so it is one player whether it joins locally or through Steam.
            if (sid != 0)
            {
                hello.PlayerId = LobbyHost.SteamPlayerId(sid);
                hello.Token = LobbyHost.SteamToken(sid);
            }
            var changed = StateChanged;
            if (changed != null)
            {
                // Connected is raised synchronously, before the hello reaches the core.
                changed(LinkState.Connected, "");
            }
            _host.Post(() => _host.Deliver(this, hello));
            // First ping after 500 ms, then every 2000 ms, on a thread pool thread; each one goes
            // through Send and is posted to the host thread.
            _pinger = new System.Threading.Timer(_ =>
            {
                Send(new Ping { ClientTimeMs = LobbyHost.NowMs() });
            }, null, 500, 2000);
        }

        /// <summary>
        /// A second call does nothing. Disposes the ping timer, posts Gone to the core and raises
        /// Disconnected with an empty reason.
        /// </summary>
        public void Stop()
        {
            if (_stopped)
            {
                return;
            }
            _stopped = true;
            if (_pinger != null) { _pinger.Dispose(); }
            _host.Post(() => _host.Gone(this));
            var changed = StateChanged;
            if (changed != null)
            {
                changed(LinkState.Disconnected, "");
            }
        }

        /// <summary>
        /// Client-to-core direction: the message is copied through the codec so the caller and the
        /// core never share an object, and it is handled on the host thread.
        /// </summary>
        public void Send(Message message)
        {
            if (_stopped)
            {
                return;
            }
            var copy = MessageCodec.Decode(MessageCodec.Encode(message));
            _host.Post(() => _host.Deliver(this, copy));
        }

        // IConnection, for the core deciding where to send.
        void IConnection.Send(Message message)
        {
            if (_stopped)
            {
                return;
            }
            var copy = MessageCodec.Decode(MessageCodec.Encode(message));
            var received = Received;
            if (received != null)
            {
                received(copy);
            }
        }

        /// <summary>
        /// The core closing the host's own link: same steps as Stop, but Disconnected carries the
        /// core's reason.
        /// </summary>
        public void Close(string reason)
        {
            if (_stopped)
            {
                return;
            }
            _stopped = true;
            if (_pinger != null) { _pinger.Dispose(); }
            _host.Post(() => _host.Gone(this));
            var changed = StateChanged;
            if (changed != null)
            {
                changed(LinkState.Disconnected, reason);
            }
        }

        public void MarkAuthenticated()
        {
        }
    }

    /// A test client on the host's test port, for running the same path with several players on one machine.
    internal sealed class TcpTestConnection : IConnection
    {
        private readonly LobbyHost _host;
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private volatile bool _closed;
        /// <summary>
        /// Keeps two frames from interleaving on the stream when sends come from different threads.
        /// </summary>
        private readonly object _writeLock = new object();

        public TcpTestConnection(LobbyHost host, TcpClient client)
        {
            _host = host;
            _client = client;
            _stream = client.GetStream();
        }

        public string RemoteAddress { get { return "127.0.0.1"; } }

        /// <summary>
        /// Reads frames until ReadFrame returns null or anything throws, including a decode error.
        /// Messages go to the core unchanged, without the Steam identity rewrite or the Allowed
        /// filter.
        /// </summary>
        public void Run()
        {
            try
            {
                byte[] frame;
                while (!_closed && (frame = FrameIO.ReadFrame(_stream)) != null)
                {
                    Message message = MessageCodec.Decode(frame);
                    _host.Post(() => _host.Deliver(this, message));
                }
            }
            catch (Exception)
            {
            }
            // Skips the cleanup when Close already ran, since Close already posted Gone.
            if (!_closed)
            {
                _closed = true;
                try { _client.Close(); } catch (Exception) { }
                _host.Post(() => _host.Gone(this));
            }
        }

        public void Send(Message message)
        {
            if (_closed)
            {
                return;
            }
            try
            {
                lock (_writeLock)
                {
                    FrameIO.WriteFrame(_stream, MessageCodec.Encode(message));
                }
            }
            catch (Exception)
            {
                // A failed write closes the connection, which also ends the reader.
                Close("write failed");
            }
        }

        public void Close(string reason)
        {
            if (_closed)
            {
                return;
            }
            _closed = true;
            try { _client.Close(); } catch (Exception) { }
            _host.Post(() => _host.Gone(this));
        }

        public void MarkAuthenticated()
        {
        }
    }
}
