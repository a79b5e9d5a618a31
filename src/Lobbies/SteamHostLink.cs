/*
 * Connects a player to a lobby host over Steam relay and reconnects until stopped. A background
 * thread opens a relay connection to the host's Steam id on LobbyHost.VirtualPort, polls it every
 * 10 ms, sends the ClientHello once connected and a Ping every 2 s, and raises StateChanged for
 * each connecting, connected and disconnected step. Incoming data reaches Deliver through
 * HostConnection.OnMessage during Receive, so Received also runs on that thread. Waits between
 * attempts grow with consecutive failures. Stop only sets a flag, and the thread ends at its next
 * check.
 */
using System;
using System.Threading;
using Steamworks;
using Steamworks.Data;
using WKRace.Client;
using WKRace.Protocol;
using WKRace.Server;

namespace WKRace.Lobbies
{
    /// <summary>
    /// A joined lobby's connection through Steam. Polled, not driven by Facepunch callbacks: the game owns the frame loop, so
    /// the network thread spins the socket itself.
    /// </summary>
    internal sealed class SteamHostLink : IServerLink
    {
        /// <summary>
        /// Interval between pings once connected.
        /// </summary>
        private const int PingIntervalMs = 2000;
        /// <summary>
        /// How long one attempt waits for Steam to report the connection as connected.
        /// </summary>
        private const int ConnectTimeoutMs = 15000;
        /// <summary>
        /// Steam id of the lobby host, converted to SteamId for the relay connect.
        /// </summary>
        private readonly ulong _hostId;
        private readonly Func<ClientHello> _hello;
        private volatile bool _stop;
        /// <summary>
        /// Volatile because Send reads it from other threads while the link thread replaces it.
        /// </summary>
        private volatile HostConnection _current;

        public SteamHostLink(ulong hostId, Func<ClientHello> hello)
        {
            _hostId = hostId;
            _hello = hello;
        }

        public event Action<Message> Received;
        public event Action<LinkState, string> StateChanged;

        /// <summary>
        /// Each call starts another thread sharing the same flags and events.
        /// </summary>
        public void Start()
        {
            var thread = new Thread(Run) { IsBackground = true, Name = "WKSR Steam lobby link" };
            thread.Start();
        }

        /// <summary>
        /// Returns immediately; the final Disconnected comes from the link thread.
        /// </summary>
        public void Stop()
        {
            _stop = true;
        }

        public void Send(Message message)
        {
            var link = _current;
            // Dropped while there is no connection or it hasn't finished connecting.
            if (link == null || !link.Connected)
            {
                return;
            }
            byte[] data = MessageCodec.Encode(message);
            try
            {
                link.Connection.SendMessage(data, SendType.Reliable);
            }
            catch (Exception)
            {
            }
        }

        private void Run()
        {
            int failures = 0;
            while (!_stop)
            {
                Raise(LinkState.Connecting, "");
                bool connected = false;
                string reason;
                HostConnection link = null;
                try
                {
                    link = SteamNetworkingSockets.ConnectRelay<HostConnection>(_hostId, LobbyHost.VirtualPort);
                    // Set before the first Receive, and callbacks only run inside Receive on this
                    // thread, so no message arrives before Link is set.
                    link.Link = this;
                    _current = link;

                    long started = Environment.TickCount;
                    // Stops waiting once the link connects, ends, Stop is called, or 15 s pass.
                    while (!_stop && !link.Connected && !link.Ended && Environment.TickCount - started < ConnectTimeoutMs)
                    {
                        link.Receive();
                        Thread.Sleep(10);
                    }
                    if (link.Connected && !_stop)
                    {
                        connected = true;
                        // The hello goes out before Connected is raised, so the host has the
                        // identity before anything a listener sends in reaction.
                        Send(_hello());
                        Raise(LinkState.Connected, "");
                        // Zero makes the first ping go out on the first pass, right after the
                        // hello.
                        long nextPing = 0;
                        while (!_stop && !link.Ended)
                        {
                            link.Receive();
                            if (Environment.TickCount >= nextPing)
                            {
                                nextPing = Environment.TickCount + PingIntervalMs;
                                Send(new Ping { ClientTimeMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                            }
                            Thread.Sleep(10);
                        }
                        // An empty reason when the loop ended because of Stop.
                        reason = link.Ended ? "The connection to the lobby's host was lost." : "";
                    }
                    else
                    {
                        // Ended means Steam refused or failed; a Stop gives no reason; otherwise
                        // the 15 s timeout ran out.
                        reason = link.Ended ? "Could not reach the lobby's host through Steam." : _stop ? "" : "The lobby's host did not answer.";
                    }
                }
                catch (Exception ex)
                {
                    reason = "Steam could not connect to the lobby's host: " + ex.Message;
                }
                // Cleared before closing so concurrent Sends stop using this connection.
                _current = null;
                if (link != null)
                {
                    try { link.Close(); } catch (Exception) { }
                }
                if (_stop)
                {
                    break;
                }
                Raise(LinkState.Disconnected, reason);
                // A session that got connected resets the count. Waits are min(5000, 1000 <<
                // min(failures, 3)): 1000 ms after a lost session, then 2000, 4000, and 5000 from
                // the third failure on.
                failures = connected ? 0 : failures + 1;
                int wait = Math.Min(5000, 1000 << Math.Min(failures, 3));
                // Sleeping in 100 ms steps lets Stop cut the wait short.
                for (int waited = 0; waited < wait && !_stop; waited += 100)
                {
                    Thread.Sleep(100);
                }
            }
            // A Stop breaks out before the per-attempt Disconnected above, so exactly this one
            // final Disconnected is raised.
            Raise(LinkState.Disconnected, "");
        }

        internal void Deliver(byte[] data)
        {
            Message message;
            // Unreadable data is dropped without closing the connection.
            try { message = MessageCodec.Decode(data); }
            catch (ProtocolException) { return; }
            Action<Message> received = Received;
            if (received != null)
            {
                received(message);
            }
        }

        private void Raise(LinkState state, string reason)
        {
            var changed = StateChanged;
            if (changed != null)
            {
                changed(state, reason);
            }
        }
    }

    internal sealed class HostConnection : ConnectionManager
    {
        public SteamHostLink Link;
        /// <summary>
        /// Volatile because the link thread polls it through Ended.
        /// </summary>
        private volatile bool _ended;

        public bool Ended { get { return _ended; } }

        public override void OnDisconnected(ConnectionInfo info)
        {
            // Lets the run loop see the end at its next Receive pass.
            _ended = true;
            base.OnDisconnected(info);
        }

        public override void OnMessage(nint data, int size, long messageNum, long recvTime, int channel)
        {
            // Same size limits as the host side: empty or oversized messages are dropped.
            if (size <= 0 || size > ProtocolConstants.MaxFrameSize)
            {
                return;
            }
            byte[] body = new byte[size];
            // The native buffer is only valid during this callback, so it is copied before
            // decoding.
            System.Runtime.InteropServices.Marshal.Copy(data, body, 0, size);
            var link = Link;
            if (link != null)
            {
                link.Deliver(body);
            }
        }
    }
}
