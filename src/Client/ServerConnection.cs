/*
 * Keeps one TCP or TLS connection to the match server alive on a background thread, and reconnects
 * with a growing delay after each failure. Run connects, optionally completes a TLS 1.2 handshake,
 * and queues the hello. It then reads frames on its own thread while a writer thread drains a
 * bounded outbound queue. A ping thread queues pings and closes the socket once nothing has
 * arrived for too long. Send, the ping loop and the read loop share the current queue, the
 * last-receive time and the silence flag, and Stop closes the current client so that a blocked
 * connect or read ends. Nothing happens until Start launches the loop thread.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Threading;
using WKRace.Protocol;

namespace WKRace.Client
{
    //One server link: state tracking, ping, and reconnection.
    internal sealed class ServerConnection : IServerLink
    {
        /// <summary>
        /// One ping is queued about every 2000 ms, with the wait checked in 100 ms steps so that a
        /// stop or the end of the session cuts it short.
        /// </summary>
        private const int PingIntervalMs = 2000;
        /// <summary>
        /// With pings every 2 s, 8 s without any frame arriving means about four ping intervals
        /// passed in silence, and PingLoop then closes the session.
        /// </summary>
        private const int SilenceTimeoutMs = 8000;
        /// <summary>
        /// Bounds the TCP connect wait and, when TLS is on, the socket reads and writes during the
        /// handshake.
        /// </summary>
        private const int ConnectTimeoutMs = 8000;
        /// <summary>
        /// Capacity of each session's outbound queue; once it is full, Send discards the oldest
        /// frames to make room.
        /// </summary>
        private const int MaxQueuedFrames = 1024;

        //How far a failure got: before the TCP connection, inside the secure
        //handshake, or on an established session.
        private enum Stage { Connect, Secure, Session }

        private readonly string _host;
        private readonly int _port;
        private readonly bool _tls;
        /// <summary>
        /// Called once per session, just before Connected is raised, so each reconnect sends a
        /// freshly built hello.
        /// </summary>
        private readonly Func<ClientHello> _hello;
        /// <summary>
        /// Set only by Stop; every loop checks it, so the threads wind down once the socket is
        /// closed.
        /// </summary>
        private volatile bool _stop;
        /// <summary>
        /// The live session's queue, or null between sessions; Send and PingLoop copy it into a
        /// local so a concurrent reset can't change it between the check and the use.
        /// </summary>
        private volatile BlockingCollection<byte[]> _outbound;
        /// <summary>
        /// NowMs value written with Interlocked by the read loop and read the same way by the ping
        /// loop, so a 64-bit value is never read half-written on 32-bit runtimes.
        /// </summary>
        private long _lastReceiveMs;
        /// <summary>
        /// Set by PingLoop before it closes the socket, so Run reports silence instead of the
        /// socket error that the close causes; cleared at each session start.
        /// </summary>
        private volatile bool _silent;
        /// <summary>
        /// The client being connected or in use, published so that Stop can close it from another
        /// thread.
        /// </summary>
        private volatile TcpClient _current;

        public ServerConnection(string host, int port, bool tls, Func<ClientHello> hello)
        {
            _host = host;
            _port = port;
            _tls = tls;
            _hello = hello;
        }

        //Fired on the connection thread for every message the server sends.
        public event Action<Message> Received;

        //Fired on the connection thread whenever the link state changes; the
        //reason is a human-readable message for Disconnected (empty otherwise).
        public event Action<LinkState, string> StateChanged;

        public void Start()
        {
            // A background thread does not keep the process alive if Stop is never called.
            var thread = new Thread(Run) { IsBackground = true, Name = "WKSR server link" };
            thread.Start();
        }

        public void Stop()
        {
            // The flag is set before the close, so Run treats the exception the close causes as a
            // stop and reports nothing.
            _stop = true;
            var current = _current;
            if (current != null)
            {
                try { current.Close(); }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Packs a message and queues it for the writer thread; a message sent while no session is
        /// up is dropped, not kept for the next session.
        /// </summary>
        public void Send(Message message)
        {
            var queue = _outbound;
            if (queue == null || queue.IsAddingCompleted)
            {
                return;
            }
            var payload = FrameIO.Pack(MessageCodec.Encode(message));
            // If the session ends and CompleteAdding runs after the check above, TryAdd throws
            // InvalidOperationException and the frame is dropped silently.
            try
            {
                // TryAdd fails only while the queue holds MaxQueuedFrames, so the oldest frame is
                // taken out and the add retried; if the take also fails, the frame is dropped.
                while (!queue.TryAdd(payload))
                {
                    if (!queue.TryTake(out _))
                    {
                        break;
                    }
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        /// Wall-clock milliseconds; only differences between two readings are used, to measure
        /// silence.
        /// </summary>
        private static long NowMs()
        {
            return DateTime.UtcNow.Ticks / TimeSpan.TicksPerMillisecond;
        }

        /// <summary>
        /// Each pass is one attempt and at most one session. It always closes its client, and
        /// unless stopping it raises Disconnected with a reason and waits before retrying.
        /// </summary>
        private void Run()
        {
            var attempt = 0;
            while (!_stop)
            {
                var reason = "";
                var sessionEstablished = false;
                // Advanced as the attempt progresses, so Describe can word the same exception
                // differently for each stage.
                var stage = Stage.Connect;
                TcpClient client = null;
                try
                {
                    Raise(LinkState.Connecting, "");
                    // Uses IPv4 only; NoDelay sends small frames at once instead of batching them.
                    client = new TcpClient(AddressFamily.InterNetwork) { NoDelay = true };
                    // Published before connecting so that Stop can abort a connect that is still
                    // in progress.
                    _current = client;
                    var pending = client.BeginConnect(_host, _port, null, null);
                    // BeginConnect plus a bounded wait gives the connect a timeout; Describe
                    // reports the resulting TimeoutException in the Connect stage as the server
                    // not answering.
                    if (!pending.AsyncWaitHandle.WaitOne(ConnectTimeoutMs))
                    {
                        throw new TimeoutException();
                    }
                    client.EndConnect(pending);
                    var stream = (Stream)client.GetStream();
                    if (_tls)
                    {
                        stage = Stage.Secure;
                        //The handshake is the one place the client waits on the
                        //network while it has nothing queued, so bound it on
                        //purpose; the session reads block indefinitely.
                        client.ReceiveTimeout = ConnectTimeoutMs;
                        client.SendTimeout = ConnectTimeoutMs;
                        var tls = new SslStream(stream, false);
                        // Checks the server certificate against the host name and allows only TLS
                        // 1.2; a failure surfaces as AuthenticationException, which Describe
                        // reports as a certificate problem.
                        tls.AuthenticateAsClient(_host, null, SslProtocols.Tls12, false);
                        client.ReceiveTimeout = 0;
                        stream = tls;
                    }
                    stage = Stage.Session;
                    // Each session gets a fresh queue, so an old session's writer and pinger end
                    // when their own queue is completed and never touch a newer socket.
                    var outbound = new BlockingCollection<byte[]>(MaxQueuedFrames);
                    _outbound = outbound;
                    // The silence clock starts here, giving the server 8 s to send its first
                    // frame.
                    Interlocked.Exchange(ref _lastReceiveMs, NowMs());
                    _silent = false;
                    // The hello goes through the queue like any other message, so it is the first
                    // frame the writer sends.
                    Send(_hello());
                    sessionEstablished = true;
                    Raise(LinkState.Connected, "");

                    // Captured in a local so each helper thread closes this session's client, not
                    // whatever _current holds later.
                    var session = client;
                    var writer = new Thread(() => WriteLoop(stream, outbound, session))
                    {
                        IsBackground = true,
                        Name = "WKSR server writer",
                    };
                    var pinger = new Thread(() => PingLoop(outbound, session))
                    {
                        IsBackground = true,
                        Name = "WKSR server ping",
                    };
                    writer.Start();
                    pinger.Start();
                    try
                    {
                        // Blocks until the server ends the stream, which returns normally, or
                        // until the writer, the pinger or Stop closes the socket, which throws.
                        ReadLoop(stream);
                        reason = "The server closed the connection.";
                    }
                    finally
                    {
                        // Clearing the field first makes later Send calls drop quietly; completing
                        // the queue ends the writer's loop and the pinger's wait.
                        _outbound = null;
                        outbound.CompleteAdding();
                    }
                }
                catch (Exception e)
                {
                    //Disposing the client on Stop() surfaces as an error here.
                    if (_stop)
                    {
                        break;
                    }
                    // When the ping loop closed the socket, the exception only reflects that
                    // close, so the silence message is used instead.
                    reason = _silent ? "The server stopped responding." : Describe(e, stage);
                }
                finally
                {
                    // Cleared on every path, so Stop never closes a client that has already
                    // finished.
                    _current = null;
                    if (client != null)
                    {
                        try { client.Close(); }
                        catch (Exception) { }
                    }
                }

                if (_stop)
                {
                    break;
                }
                Raise(LinkState.Disconnected, reason);
                //Back off between attempts, reset once a session was established.
                attempt = sessionEstablished ? 0 : attempt + 1;
                var delay = Math.Min(5000, 1000 << Math.Min(attempt, 3));
                // Sleeps in 100 ms slices so that Stop takes effect within about a tenth of a
                // second.
                for (var waited = 0; waited < delay && !_stop; waited += 100)
                {
                    Thread.Sleep(100);
                }
            }
            // Reached only after Stop, and tells listeners the link is down with no reason.
            Raise(LinkState.Disconnected, "");
        }

        /// <summary>
        /// Returns normally only when ReadFrame gives null, which Run reports as the server
        /// closing; decode errors and handler exceptions propagate to Run and end the session.
        /// </summary>
        private void ReadLoop(Stream stream)
        {
            while (!_stop)
            {
                var frame = FrameIO.ReadFrame(stream);
                if (frame == null)
                {
                    return;
                }
                // Any frame counts as a sign of life, not only replies to pings.
                Interlocked.Exchange(ref _lastReceiveMs, NowMs());
                var message = MessageCodec.Decode(frame);
                var handler = Received;
                if (handler != null)
                {
                    handler(message);
                }
            }
        }

        /// <summary>
        /// Writes and flushes each frame as soon as it is taken, and finishes once the queue is
        /// completed and empty. A write failure closes the client, so the read in Run fails too and
        /// the session is torn down.
        /// </summary>
        private static void WriteLoop(Stream stream, BlockingCollection<byte[]> outbound, TcpClient session)
        {
            try
            {
                foreach (var frame in outbound.GetConsumingEnumerable())
                {
                    stream.Write(frame, 0, frame.Length);
                    stream.Flush();
                }
            }
            catch (Exception)
            {
                try { session.Close(); }
                catch (Exception) { }
            }
        }

        //Declares the session dead when the server goes silent (a double failure:
        //read loop blocked, server gone).
        private void PingLoop(BlockingCollection<byte[]> outbound, TcpClient session)
        {
            // Ends when the session's queue is completed, which Run does as soon as the read loop
            // exits.
            while (!_stop && !outbound.IsAddingCompleted)
            {
                if (NowMs() - Interlocked.Read(ref _lastReceiveMs) > SilenceTimeoutMs)
                {
                    _silent = true;
                    try { session.Close(); }
                    catch (Exception) { }
                    return;
                }
                // Once Run has moved on, Send would target a newer session's queue, so the old
                // pinger queues nothing.
                if (ReferenceEquals(_outbound, outbound))
                {
                    Send(new Ping { ClientTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                }
                for (var waited = 0; waited < PingIntervalMs && !_stop && !outbound.IsAddingCompleted; waited += 100)
                {
                    Thread.Sleep(100);
                }
            }
        }

        //Classifies a failure against the stage it happened in, so the notice
        //for the common ones (an unreachable or refusing server) says what to do.
        private static string Describe(Exception e, Stage stage)
        {
            // Walks the inner exceptions until it reaches a socket or authentication error, or
            // runs out. The checks then go in order: certificate, socket codes, timeouts by stage,
            // any other handshake error, then I/O errors; anything else shows its own message.
            var inner = e;
            while (inner.InnerException != null &&
                   !(inner is SocketException) && !(inner is AuthenticationException))
            {
                inner = inner.InnerException;
            }
            if (inner is AuthenticationException)
            {
                return "The secure connection failed: the server's certificate could not" +
                       " be verified. Check that your PC's date and time are right.";
            }
            var socket = inner as SocketException;
            if (socket != null)
            {
                switch (socket.SocketErrorCode)
                {
                    case SocketError.HostNotFound:
                    case SocketError.TryAgain:
                    case SocketError.NoData:
                        return "Could not find the match server. Check your internet connection.";
                    case SocketError.ConnectionRefused:
                        return "The match server is not accepting connections right now." +
                               " It may be restarting; retrying.";
                    case SocketError.NetworkDown:
                    case SocketError.NetworkUnreachable:
                    case SocketError.TimedOut:
                    case SocketError.HostUnreachable:
                        return "Could not reach the match server. Check your internet connection" +
                               " or firewall.";
                    case SocketError.ConnectionAborted:
                    case SocketError.ConnectionReset:
                        // A reset during a live session is a drop; before that, the server ended
                        // the attempt before any session began.
                        return stage == Stage.Session
                            ? "The connection to the server was cut."
                            : "The match server closed the connection while connecting.";
                    default:
                        return "Network error (" + socket.SocketErrorCode + ").";
                }
            }
            if (inner is TimeoutException)
            {
                switch (stage)
                {
                    case Stage.Secure:
                        return "The match server did not complete the secure handshake." +
                               " It may not be set up for secure connections.";
                    case Stage.Connect:
                        return "The match server did not answer. Check your internet connection" +
                               " or firewall.";
                    default:
                        return "The match server stopped answering.";
                }
            }
            // Any other error raised during the handshake is reported as a handshake failure
            // rather than as a cut connection.
            if (stage == Stage.Secure)
            {
                return "The secure handshake with the match server failed.";
            }
            if (inner is IOException || inner is ObjectDisposedException)
            {
                return "The connection to the server was cut.";
            }
            return inner.Message;
        }

        private void Raise(LinkState state, string reason)
        {
            // Copied to a local so an unsubscribe between the null check and the call can't make
            // the call fail.
            var handler = StateChanged;
            if (handler != null)
            {
                handler(state, reason);
            }
        }
    }

    //Pure link logic.
    internal static class SteamLinks
    {
        //Steam's own login page.
        public static bool IsSteamOpenIdPage(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                   uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort &&
                   string.IsNullOrEmpty(uri.UserInfo) &&
                   string.Equals(uri.Host, "steamcommunity.com", StringComparison.OrdinalIgnoreCase) &&
                   uri.AbsolutePath.StartsWith("/openid/", StringComparison.Ordinal);
        }
    }
}
