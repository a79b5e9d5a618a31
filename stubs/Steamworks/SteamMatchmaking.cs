// Stand-in for Facepunch.Steamworks, written for this project: Steam lobbies that live in this process
// (create, data, member data, list queries, join, leave and the lobby events those calls cause).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Steamworks.Data;

namespace Steamworks
{
    /// <summary>Lobby matchmaking over the lobbies made in this process.</summary>
    public static class SteamMatchmaking
    {
        internal sealed class Record
        {
            public int Max;
            public SteamId Owner;
            public bool Listed;
            public bool Joinable = true;
            public readonly List<SteamId> Members = new List<SteamId>();
            public readonly Dictionary<string, string> Data = new Dictionary<string, string>();
            public readonly Dictionary<ulong, Dictionary<string, string>> MemberData = new Dictionary<ulong, Dictionary<string, string>>();
        }

        internal static readonly object Gate = new object();
        internal static readonly Dictionary<ulong, Record> Lobbies = new Dictionary<ulong, Record>();
        private static ulong _lastId = 109775240000000000UL;

        public static event Action<Lobby> OnLobbyDataChanged;
        public static event Action<Lobby, Friend> OnLobbyMemberLeave;
#pragma warning disable CS0067 // nobody here drops off Steam without leaving
        public static event Action<Lobby, Friend> OnLobbyMemberDisconnected;
#pragma warning restore CS0067

        /// <summary>A fresh query over the listed lobbies.</summary>
        public static LobbyQuery LobbyList { get { return new LobbyQuery(); } }

        /// <summary>Makes a lobby owned by the current user, who is its first member. Not listed until SetPublic or SetInvisible.</summary>
        public static Task<Lobby?> CreateLobbyAsync(int maxMembers = 100)
        {
            var record = new Record { Max = maxMembers, Owner = SteamClient.SteamId };
            record.Members.Add(record.Owner);
            ulong id;
            lock (Gate)
            {
                id = ++_lastId;
                Lobbies[id] = record;
            }
            return Task.FromResult<Lobby?>(new Lobby(id));
        }

        internal static void RaiseDataChanged(Lobby lobby)
        {
            OnLobbyDataChanged?.Invoke(lobby);
        }

        internal static void RaiseMemberLeave(Lobby lobby, Friend friend)
        {
            OnLobbyMemberLeave?.Invoke(lobby, friend);
        }
    }

    /// <summary>Friends: only the invite event, which nothing in this process raises.</summary>
    public static class SteamFriends
    {
#pragma warning disable CS0067
        public static event Action<Lobby, SteamId> OnGameLobbyJoinRequested;
#pragma warning restore CS0067
    }
}

namespace Steamworks.Data
{
    /// <summary>A handle on one lobby; its state is kept by SteamMatchmaking.</summary>
    public struct Lobby
    {
        internal Lobby(ulong id) { Id = id; }

        public SteamId Id { get; private set; }

        public int MaxMembers { get { return Read(r => r.Max, 0); } }
        public int MemberCount { get { return Read(r => r.Members.Count, 0); } }
        public IEnumerable<Friend> Members { get { return Read(r => r.Members.Select(m => new Friend(m)).ToArray(), new Friend[0]); } }

        /// <summary>Setting it hands ownership to another member and tells everyone the lobby changed.</summary>
        public Friend Owner
        {
            get { return new Friend(Read(r => r.Owner, default(SteamId))); }
            set
            {
                var owner = value.Id;
                if (Read(r => { if (!r.Members.Contains(owner)) return false; r.Owner = owner; return true; }, false))
                    SteamMatchmaking.RaiseDataChanged(this);
            }
        }

        /// <summary>The value under key, or "" when the lobby has none.</summary>
        public string GetData(string key)
        {
            return Read(r => r.Data.TryGetValue(key, out var v) ? v : "", "");
        }

        public bool SetData(string key, string value)
        {
            if (!Read(r => { r.Data[key] = value ?? ""; return true; }, false)) return false;
            SteamMatchmaking.RaiseDataChanged(this);
            return true;
        }

        public string GetMemberData(Friend member, string key)
        {
            return Read(r => r.MemberData.TryGetValue(member.Id, out var d) && d.TryGetValue(key, out var v) ? v : "", "");
        }

        /// <summary>Sets the current user's own data in the lobby, if the user is a member.</summary>
        public void SetMemberData(string key, string value)
        {
            var me = SteamClient.SteamId;
            Read(r =>
            {
                if (!r.Members.Contains(me)) return false;
                if (!r.MemberData.TryGetValue(me, out var d)) r.MemberData[me] = d = new Dictionary<string, string>();
                d[key] = value ?? "";
                return true;
            }, false);
        }

        /// <summary>Both public and invisible lobbies show in list queries (invisible ones only hide from friends).</summary>
        public bool SetPublic() { return Read(r => r.Listed = true, false); }
        public bool SetInvisible() { return Read(r => r.Listed = true, false); }
        public bool SetJoinable(bool joinable) { return Read(r => { r.Joinable = joinable; return true; }, false); }

        /// <summary>Enters the lobby as the current user.</summary>
        public Task<RoomEnter> Join()
        {
            var me = SteamClient.SteamId;
            return Task.FromResult(Read(r =>
            {
                if (r.Members.Contains(me)) return RoomEnter.Success;
                if (!r.Joinable) return RoomEnter.NotAllowed;
                if (r.Members.Count >= r.Max) return RoomEnter.Full;
                r.Members.Add(me);
                return RoomEnter.Success;
            }, RoomEnter.DoesntExist));
        }

        /// <summary>The current user leaves; ownership passes to the next member, and an empty lobby is gone.</summary>
        public void Leave()
        {
            var me = SteamClient.SteamId;
            bool left = false, ownerChanged = false;
            lock (SteamMatchmaking.Gate)
            {
                if (!SteamMatchmaking.Lobbies.TryGetValue(Id, out var r) || !r.Members.Remove(me)) return;
                left = true;
                r.MemberData.Remove(me);
                if (r.Members.Count == 0) SteamMatchmaking.Lobbies.Remove(Id);
                else if (r.Owner == me) { r.Owner = r.Members[0]; ownerChanged = true; }
            }
            if (left) SteamMatchmaking.RaiseMemberLeave(this, new Friend(me));
            if (ownerChanged) SteamMatchmaking.RaiseDataChanged(this);
        }

        private T Read<T>(Func<SteamMatchmaking.Record, T> read, T missing)
        {
            lock (SteamMatchmaking.Gate)
            {
                return SteamMatchmaking.Lobbies.TryGetValue(Id, out var r) ? read(r) : missing;
            }
        }
    }

    /// <summary>A lobby list request: listed, joinable lobbies of this process matching every key/value filter.</summary>
    public sealed class LobbyQuery
    {
        private readonly List<KeyValuePair<string, string>> _filters = new List<KeyValuePair<string, string>>();
        private int _max = int.MaxValue;

        public LobbyQuery WithKeyValue(string key, string value)
        {
            _filters.Add(new KeyValuePair<string, string>(key, value));
            return this;
        }

        public LobbyQuery WithMaxResults(int max)
        {
            _max = max;
            return this;
        }

        /// <summary>Every lobby is in this process, so distance filters nothing.</summary>
        public LobbyQuery FilterDistanceWorldwide()
        {
            return this;
        }

        /// <summary>The matching lobbies, or null when there are none.</summary>
        public Task<Lobby[]> RequestAsync()
        {
            Lobby[] found;
            lock (SteamMatchmaking.Gate)
            {
                found = SteamMatchmaking.Lobbies
                    .Where(l => l.Value.Listed && l.Value.Joinable
                                && _filters.All(f => l.Value.Data.TryGetValue(f.Key, out var v) && v == f.Value))
                    .OrderBy(l => l.Key).Take(_max).Select(l => new Lobby(l.Key)).ToArray();
            }
            return Task.FromResult(found.Length == 0 ? null : found);
        }
    }
}
