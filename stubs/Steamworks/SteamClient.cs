// Stand-in for Facepunch.Steamworks, written for this project: the signed-in Steam user and the id/friend types,
// so the plug-in's Steam lobbies run in one process without Steam.
namespace Steamworks
{
    /// <summary>The local Steam client: always up and signed in as one user.</summary>
    public static class SteamClient
    {
        private static readonly object Gate = new object();
        private static SteamId _id = 76561190000000001UL;
        private static string _name = "TestPlayer";

        public static bool IsValid { get { return true; } }
        public static bool IsLoggedOn { get { return true; } }
        public static SteamId SteamId { get { lock (Gate) { return _id; } } }
        public static string Name { get { lock (Gate) { return _name; } } }

        /// <summary>Only tests call this: from now on the process is signed in as another Steam user.</summary>
        public static void SignInForTests(SteamId id, string name)
        {
            lock (Gate)
            {
                _id = id;
                _name = name;
            }
        }
    }

    /// <summary>A 64-bit Steam id.</summary>
    public struct SteamId
    {
        public ulong Value;

        public static implicit operator ulong(SteamId id) { return id.Value; }
        public static implicit operator SteamId(ulong value) { return new SteamId { Value = value }; }

        public override string ToString() { return Value.ToString(); }
    }

    /// <summary>Another Steam user, as lobbies list them.</summary>
    public struct Friend
    {
        public SteamId Id;

        public Friend(SteamId id) { Id = id; }
    }

    /// <summary>The outcome of entering a lobby.</summary>
    public enum RoomEnter
    {
        Success = 1,
        DoesntExist,
        NotAllowed,
        Full,
        Banned,
        MemberBlockedYou,
        YouBlockedMember,
        RatelimitExceeded
    }

    /// <summary>The outcome of a networking call.</summary>
    public enum Result
    {
        None = 0,
        OK,
        Fail,
        NoConnection,
        InvalidState
    }
}
