// Stand-in for Facepunch.Steamworks, written for this project: Steam relay sockets between the users of this process
// (listen, connect, accept, queued messages delivered by Receive, close), with the callbacks the plug-in overrides.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Steamworks.Data;

namespace Steamworks
{
    /// <summary>Relay sockets: a listening socket per user and port, and connections to them.</summary>
    public static class SteamNetworkingSockets
    {
        internal static readonly object Gate = new object();
        internal static readonly Dictionary<KeyValuePair<ulong, int>, SocketManager> Listening = new Dictionary<KeyValuePair<ulong, int>, SocketManager>();
        internal static readonly Dictionary<uint, End> Ends = new Dictionary<uint, End>();
        private static uint _lastId;

        /// <summary>One side of a connection: its id, the other side and the manager whose Receive runs its callbacks.</summary>
        internal sealed class End
        {
            public uint Id;
            public End Peer;
            public SocketManager Socket;
            public ConnectionManager Manager;
            public SteamId Remote;
            public bool Accepted, Closed, ClosedHere;
            public long Sent;

            public Connection Connection { get { return new Connection { Id = Id }; } }
            public ConnectionInfo Info { get { return new ConnectionInfo { Identity = new NetIdentity(Remote) }; } }

            /// <summary>Queues a callback on this side's manager (under Gate).</summary>
            public void Post(Action call)
            {
                if (Socket != null) Socket.Pending.Enqueue(call);
                else Manager.Pending.Enqueue(call);
            }

            /// <summary>Marks this side closed and queues its OnDisconnected, once (under Gate).</summary>
            public void Drop()
            {
                if (Closed) return;
                Closed = true;
                Ends.Remove(Id);
                if (Socket != null) Socket.Ends.Remove(this);
                var info = Info;
                if (Socket != null) { var s = Socket; Post(() => s.OnDisconnected(Connection, info)); }
                else { var m = Manager; Post(() => m.OnDisconnected(info)); }
            }
        }

        internal static End NewEnd(SteamId remote)
        {
            var end = new End { Id = ++_lastId, Remote = remote };
            Ends[end.Id] = end;
            return end;
        }

        /// <summary>Listens for relay connections to the current user on the given virtual port.</summary>
        public static T CreateRelaySocket<T>(int virtualport = 0) where T : SocketManager, new()
        {
            var socket = new T { Key = new KeyValuePair<ulong, int>(SteamClient.SteamId, virtualport) };
            lock (Gate) { Listening[socket.Key] = socket; }
            return socket;
        }

        /// <summary>
        /// Connects to a user's relay socket in this process: the socket sees OnConnecting on its next Receive. With no
        /// such socket the host is unreachable and the manager sees OnDisconnected on its first Receive.
        /// </summary>
        public static T ConnectRelay<T>(SteamId serverId, int virtualport = 0) where T : ConnectionManager, new()
        {
            var manager = new T();
            var me = SteamClient.SteamId;
            lock (Gate)
            {
                var mine = NewEnd(serverId);
                mine.Manager = manager;
                manager.Connection = mine.Connection;
                if (Listening.TryGetValue(new KeyValuePair<ulong, int>(serverId, virtualport), out var socket))
                {
                    var theirs = NewEnd(me);
                    theirs.Socket = socket;
                    theirs.Peer = mine;
                    mine.Peer = theirs;
                    socket.Ends.Add(theirs);
                    var connection = theirs.Connection;
                    var info = theirs.Info;
                    theirs.Post(() => socket.OnConnecting(connection, info));
                }
                else
                {
                    mine.Drop();
                }
            }
            return manager;
        }

        /// <summary>Runs up to max queued callbacks of one manager, outside the lock.</summary>
        internal static void Run(Queue<Action> pending, int max)
        {
            for (int i = 0; i < max; i++)
            {
                Action call;
                lock (Gate)
                {
                    if (pending.Count == 0) return;
                    call = pending.Dequeue();
                }
                call();
            }
        }

        /// <summary>Hands a copy of the bytes to the callback in unmanaged memory, freed after it returns.</summary>
        internal static void Deliver(End end, byte[] body, Action<IntPtr, int> onMessage)
        {
            lock (Gate) { if (end.ClosedHere) return; }
            IntPtr data = Marshal.AllocHGlobal(Math.Max(1, body.Length));
            try
            {
                Marshal.Copy(body, 0, data, body.Length);
                onMessage(data, body.Length);
            }
            finally
            {
                Marshal.FreeHGlobal(data);
            }
        }
    }

    /// <summary>Relay network access needs no set-up here.</summary>
    public static class SteamNetworkingUtils
    {
        public static void InitRelayNetworkAccess()
        {
        }
    }

    /// <summary>A listening relay socket; its callbacks run inside Receive.</summary>
    public class SocketManager
    {
        internal KeyValuePair<ulong, int> Key;
        internal readonly Queue<Action> Pending = new Queue<Action>();
        internal readonly List<SteamNetworkingSockets.End> Ends = new List<SteamNetworkingSockets.End>();

        /// <summary>Accepts by default.</summary>
        public virtual void OnConnecting(Connection connection, ConnectionInfo info)
        {
            connection.Accept();
        }

        public virtual void OnConnected(Connection connection, ConnectionInfo info)
        {
        }

        public virtual void OnDisconnected(Connection connection, ConnectionInfo info)
        {
            connection.Close();
        }

        public virtual void OnMessage(Connection connection, NetIdentity identity, IntPtr data, int size, long messageNum, long recvTime, int channel)
        {
        }

        /// <summary>Runs the queued connection callbacks and messages, up to bufferSize of them.</summary>
        public void Receive(int bufferSize = 32)
        {
            SteamNetworkingSockets.Run(Pending, bufferSize);
        }

        /// <summary>Stops listening and closes every connection made to this socket.</summary>
        public bool Close()
        {
            lock (SteamNetworkingSockets.Gate)
            {
                if (SteamNetworkingSockets.Listening.TryGetValue(Key, out var current) && current == this)
                    SteamNetworkingSockets.Listening.Remove(Key);
                foreach (var end in Ends.ToArray()) end.Connection.CloseLocked(false);
            }
            return true;
        }
    }

    /// <summary>A relay connection to a host; its callbacks run inside Receive.</summary>
    public class ConnectionManager
    {
        internal readonly Queue<Action> Pending = new Queue<Action>();
        private volatile bool _connected;

        /// <summary>Set by OnConnected, cleared by OnDisconnected; read from any thread.</summary>
        public bool Connected { get { return _connected; } }
        public Connection Connection { get; internal set; }

        public virtual void OnConnected(ConnectionInfo info)
        {
            _connected = true;
        }

        public virtual void OnDisconnected(ConnectionInfo info)
        {
            _connected = false;
            Connection.Close();
        }

        public virtual void OnMessage(IntPtr data, int size, long messageNum, long recvTime, int channel)
        {
        }

        public void Receive(int bufferSize = 32)
        {
            SteamNetworkingSockets.Run(Pending, bufferSize);
        }

        public void Close(bool linger = false, int reasonCode = 0, string debugString = "Closing Connection")
        {
            Connection.Close(linger, reasonCode, debugString);
        }
    }
}

namespace Steamworks.Data
{
    public enum SendType
    {
        Unreliable = 0,
        Reliable = 8
    }

    /// <summary>Who is at the other end of a connection.</summary>
    public struct NetIdentity
    {
        public NetIdentity(SteamId id)
        {
            SteamId = id;
        }

        public bool IsSteamId { get { return SteamId.Value != 0; } }
        public SteamId SteamId { get; private set; }
    }

    public struct ConnectionInfo
    {
        public NetIdentity Identity { get; set; }
    }

    /// <summary>A handle on one side of a relay connection.</summary>
    public struct Connection
    {
        public uint Id { get; set; }

        /// <summary>The listening side takes a connection in: OnConnected follows on both sides.</summary>
        public Result Accept()
        {
            lock (SteamNetworkingSockets.Gate)
            {
                if (!SteamNetworkingSockets.Ends.TryGetValue(Id, out var end) || end.Socket == null || end.Accepted)
                    return Result.InvalidState;
                end.Accepted = true;
                var socket = end.Socket;
                var manager = end.Peer.Manager;
                var connection = end.Connection;
                var info = end.Info;
                var peerInfo = end.Peer.Info;
                end.Post(() => socket.OnConnected(connection, info));
                end.Peer.Post(() => manager.OnConnected(peerInfo));
                return Result.OK;
            }
        }

        /// <summary>Closes this side; each side then sees OnDisconnected once. Messages already sent still arrive.</summary>
        public bool Close(bool linger = false, int reasonCode = 0, string debugString = "Closing Connection")
        {
            lock (SteamNetworkingSockets.Gate) { return CloseLocked(linger); }
        }

        internal bool CloseLocked(bool linger)
        {
            if (!SteamNetworkingSockets.Ends.TryGetValue(Id, out var end)) return false;
            end.ClosedHere = true;
            end.Drop();
            if (end.Peer != null) end.Peer.Drop();
            return true;
        }

        /// <summary>Queues a copy of the bytes for the other side's Receive.</summary>
        public Result SendMessage(byte[] data, SendType sendType = SendType.Reliable, ushort laneIndex = 0)
        {
            lock (SteamNetworkingSockets.Gate)
            {
                if (!SteamNetworkingSockets.Ends.TryGetValue(Id, out var end) || end.Peer == null || end.Peer.Closed)
                    return Result.NoConnection;
                var to = end.Peer;
                var body = (byte[])data.Clone();
                long number = ++end.Sent;
                var identity = new NetIdentity(to.Remote);
                if (to.Socket != null)
                {
                    var socket = to.Socket;
                    var connection = to.Connection;
                    to.Post(() => SteamNetworkingSockets.Deliver(to, body, (p, n) =>
                        socket.OnMessage(connection, identity, p, n, number, DateTime.UtcNow.Ticks / 10, 0)));
                }
                else
                {
                    var manager = to.Manager;
                    to.Post(() => SteamNetworkingSockets.Deliver(to, body, (p, n) =>
                        manager.OnMessage(p, n, number, DateTime.UtcNow.Ticks / 10, 0)));
                }
                return Result.OK;
            }
        }

        public override string ToString() { return Id.ToString(); }
    }
}
