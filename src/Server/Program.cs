using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using WKRace.Protocol;

namespace WKRace.Server
{
    /// <summary>
    /// The match server program: reads the options, then serves one ServerCore on TCP until Ctrl-C or SIGTERM.
    /// The player store stays in memory; the options for the features the core marks absent are parsed and unused.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            ServerOptions options;
            try
            {
                options = ServerOptions.Parse(args);
            }
            catch (ArgumentException ex)
            {
                // Parse reports --help through the same exception, with the usage text as its message.
                bool help = ex.Message == ServerOptions.Usage;
                (help ? Console.Out : Console.Error).WriteLine(ex.Message);
                return help ? 0 : 1;
            }
            var host = new TcpHost(options, Console.WriteLine);
            try
            {
                host.Start();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Cannot start the server: " + ex.Message);
                return 1;
            }
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; host.Stop(); };
            using var term = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; host.Stop(); });
            host.Wait();
            return 0;
        }
    }

    /// <summary>
    /// Serves a ServerCore on TCP the way the lobby host serves its test port: one thread owns the core and runs the
    /// posted work and a Tick every 250 ms; each client has its own reading thread.
    /// </summary>
    internal sealed class TcpHost
    {
        private const int TickMs = 250;
        private const int HandshakeTimeoutMs = 8000;
        private readonly ServerOptions _options;
        private readonly Action<string> _log;
        private readonly BlockingCollection<Action> _work = new BlockingCollection<Action>();
        /// <summary>
        /// The connection limits: open connections overall and per address, each address's attempts in the last
        /// minute, and the end of its temporary ban. Read and written under _gate by the accept and close paths.
        /// </summary>
        private readonly object _gate = new object();
        private readonly Dictionary<string, int> _open = new Dictionary<string, int>();
        private readonly Dictionary<string, Queue<long>> _attempts = new Dictionary<string, Queue<long>>();
        private readonly Dictionary<string, long> _bannedUntil = new Dictionary<string, long>();
        private int _openTotal;
        private long _lastSweepMs;
        private X509Certificate2 _certificate;
        private TcpListener _listener;
        private Thread _thread;
        private volatile bool _stop;

        public TcpHost(ServerOptions options, Action<string> log)
        {
            _options = options;
            _log = log ?? (_ => { });
            Core = new ServerCore(options, new PlayerStore(), new MatchLog(), NowMs, _log);
        }

        /// <summary>Touched only on the host thread, through Post.</summary>
        public ServerCore Core { get; }

        /// <summary>The port listened on; with --port 0, the one the system chose.</summary>
        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Start()
        {
            if (!string.IsNullOrEmpty(_options.CertificatePath))
                _certificate = X509CertificateLoader.LoadPkcs12FromFile(_options.CertificatePath, _options.CertificatePassword);
            _listener = new TcpListener(IPAddress.Any, _options.Port);
            _listener.Start();
            _thread = new Thread(Run) { Name = "WKRace server" };
            _thread.Start();
            new Thread(Accept) { IsBackground = true, Name = "WKRace server accept" }.Start();
            _log("Listening on port " + Port + (_certificate != null ? " (TLS)" : ""));
        }

        /// <summary>The host thread then calls Shutdown, runs what is still queued and ends.</summary>
        public void Stop() { _stop = true; }

        public void Wait() { _thread.Join(); }

        /// <summary>Once Run has called CompleteAdding, Add throws and the action is dropped on purpose.</summary>
        public void Post(Action action)
        {
            try { _work.Add(action); }
            catch (InvalidOperationException) { }
        }

        public static long NowMs() { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); }

        private void Run()
        {
            long nextTick = NowMs();
            while (!_stop)
            {
                if (_work.TryTake(out Action work, (int)Math.Clamp(nextTick - NowMs(), 0, TickMs))) RunSafely(work);
                while (_work.TryTake(out work)) RunSafely(work);
                if (NowMs() >= nextTick)
                {
                    nextTick = NowMs() + TickMs;
                    RunSafely(Core.Tick);
                }
            }
            try { _listener.Stop(); } catch (Exception) { }
            RunSafely(Core.Shutdown);
            // The closes that Shutdown posted still reach the core.
            _work.CompleteAdding();
            while (_work.TryTake(out Action rest)) RunSafely(rest);
            _log("Server stopped");
        }

        private void RunSafely(Action action)
        {
            try { action(); }
            catch (Exception ex) { _log("server error: " + ex); }
        }

        private void Accept()
        {
            while (!_stop)
            {
                TcpClient client;
                string address;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception ex)
                {
                    // Stop ends the wait with an error; any other error is waited out briefly.
                    if (_stop) break;
                    _log("accept: " + ex.Message);
                    Thread.Sleep(100);
                    continue;
                }
                try
                {
                    client.NoDelay = true;
                    address = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
                }
                catch (Exception)
                {
                    client.Close();
                    continue;
                }
                string refusal = Admit(address, NowMs());
                if (refusal != null)
                {
                    _log("refused a connection from " + LogAddress.Short(address) + ": " + refusal);
                    client.Close();
                    continue;
                }
                var conn = new TcpConnection(this, client, address);
                new Thread(conn.Run) { IsBackground = true, Name = "WKRace server client" }.Start();
            }
        }

        /// <summary>
        /// Why a new connection from this address is refused, or null when it is let in and counted: a temporary
        /// ban after too many attempts in a minute, then the limits on open connections overall and per address.
        /// </summary>
        private string Admit(string address, long now)
        {
            lock (_gate)
            {
                // Once a minute, addresses whose attempts and bans have all run out are forgotten.
                if (now - _lastSweepMs >= 60000)
                {
                    _lastSweepMs = now;
                    foreach (var key in new List<string>(_attempts.Keys))
                    {
                        var times = _attempts[key];
                        while (times.Count > 0 && times.Peek() <= now - 60000) times.Dequeue();
                        if (times.Count == 0) _attempts.Remove(key);
                    }
                    foreach (var key in new List<string>(_bannedUntil.Keys))
                        if (_bannedUntil[key] <= now) _bannedUntil.Remove(key);
                }
                if (_bannedUntil.TryGetValue(address, out long until) && now < until) return "banned for now";
                if (_options.ConnectAttemptsPerMinute > 0)
                {
                    if (!_attempts.TryGetValue(address, out var recent)) _attempts[address] = recent = new Queue<long>();
                    while (recent.Count > 0 && recent.Peek() <= now - 60000) recent.Dequeue();
                    recent.Enqueue(now);
                    if (recent.Count > _options.ConnectAttemptsPerMinute)
                    {
                        _attempts.Remove(address);
                        _bannedUntil[address] = now + _options.BanMinutes * 60000L;
                        return "more than " + _options.ConnectAttemptsPerMinute + " attempts in a minute, banned for " + _options.BanMinutes + " minutes";
                    }
                }
                _open.TryGetValue(address, out int open);
                if (_openTotal >= _options.MaxConnections) return "the server is full";
                if (open >= _options.MaxConnectionsPerIp) return "too many connections from this address";
                _open[address] = open + 1;
                _openTotal++;
                return null;
            }
        }

        /// <summary>A connection closed: it stops counting, and the core hears of it once.</summary>
        internal void Gone(TcpConnection conn)
        {
            lock (_gate)
            {
                _openTotal--;
                if (--_open[conn.RemoteAddress] == 0) _open.Remove(conn.RemoteAddress);
            }
            Post(() => Core.OnDisconnected(conn));
        }

        /// <summary>The client's stream: with --cert, TLS 1.2 with the server's certificate, as the client expects.</summary>
        internal Stream Secure(TcpClient client)
        {
            Stream stream = client.GetStream();
            if (_certificate == null) return stream;
            // Only the handshake is bounded in time; the session reads then wait for as long as the client stays.
            client.ReceiveTimeout = client.SendTimeout = HandshakeTimeoutMs;
            var tls = new SslStream(stream, false);
            tls.AuthenticateAsServer(_certificate, false, SslProtocols.Tls12, false);
            client.ReceiveTimeout = client.SendTimeout = 0;
            return tls;
        }
    }

    /// <summary>One client on the server's port. Close and the end of the stream lead to exactly one OnDisconnected.</summary>
    internal sealed class TcpConnection : IConnection
    {
        private readonly TcpHost _host;
        private readonly TcpClient _client;
        private readonly object _write = new object();
        private Stream _stream;
        private int _closed;

        public TcpConnection(TcpHost host, TcpClient client, string address)
        {
            _host = host;
            _client = client;
            RemoteAddress = address;
        }

        public string RemoteAddress { get; }

        public void Run()
        {
            try
            {
                _stream = _host.Secure(_client);
                byte[] frame;
                // A null frame means the stream ended; a read, handshake or decode error ends the loop the same way.
                while ((frame = FrameIO.ReadFrame(_stream)) != null)
                {
                    Message message = MessageCodec.Decode(frame);
                    _host.Post(() => _host.Core.OnMessage(this, message));
                }
            }
            catch (Exception)
            {
            }
            Close(null);
        }

        /// <summary>Runs on the host thread; the lock keeps whole frames from interleaving.</summary>
        public void Send(Message message)
        {
            if (Volatile.Read(ref _closed) != 0) return;
            try
            {
                lock (_write) FrameIO.WriteFrame(_stream, MessageCodec.Encode(message));
            }
            catch (Exception)
            {
                Close("write failed");
            }
        }

        public void Close(string reason)
        {
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            try { _client.Close(); } catch (Exception) { }
            _host.Gone(this);
        }

        public void MarkAuthenticated()
        {
        }
    }
}
