/*
 * Byte-backed error codes numbered without gaps from zero to twenty-three, so each failure reason
 * has its own one-byte value.
 */
namespace WKRace.Protocol {
    public enum ErrorCode : byte {
        /// <summary>
        /// Unknown is zero, so a default or unset ErrorCode reads as Unknown.
        /// </summary>
        Unknown = 0,
        VersionMismatch = 1,
        BadToken = 2,
        InvalidName = 3,
        RateLimited = 4,
        ServerFull = 5,
        ProtocolViolation = 6,
        NotInMatch = 7,
        AlreadyQueued = 8,
        AlreadyInMatch = 9,
        ServerShuttingDown = 10,
        LobbyNotFound = 11,
        LobbyUnavailable = 12,
        LobbyBuildMismatch = 13,
        RegistrationLimited = 14,
        LobbySettingsMismatch = 15,
        SteamLinkRequired = 16,
        LobbyFull = 17,
        LobbyBusy = 18,
        NotHost = 19,
        ModsNotApproved = 20,
        NotEnoughPlayers = 21,
        UnknownMatch = 22,
        WorldMismatch = 23,
    }
}
