namespace WKRace.Protocol;

/// <summary>
/// byte-backed, so values must stay below 256.
/// </summary>
public enum BoardKind : byte
{
    Rating,
    DuelTime,
    SoloTime,
}

public static class ChatRooms
{
    /// <summary>
    /// Plain byte constants rather than an enum.
    /// </summary>
    public const byte Match = 0;
    public const byte Global = 1;
}

public enum ClientPhase : byte
{
    Offline,
    Connecting,
    Idle,
    Searching,
    InMatch,
}

/// <summary>
/// Each code's value is its position, so new codes go at the end.
/// </summary>
public enum ErrorCode : byte
{
    Unknown,
    VersionMismatch,
    BadToken,
    InvalidName,
    RateLimited,
    ServerFull,
    ProtocolViolation,
    NotInMatch,
    AlreadyQueued,
    AlreadyInMatch,
    ServerShuttingDown,
    LobbyNotFound,
    LobbyUnavailable,
    LobbyBuildMismatch,
    RegistrationLimited,
    LobbySettingsMismatch,
    SteamLinkRequired,
    LobbyFull,
    LobbyBusy,
    NotHost,
    ModsNotApproved,
}

public enum MatchEnd : byte
{
    Other,
    Finish,
    Death,
}

public enum MatchMode : byte
{
    Duel,
    Party,
    Solo,
}

/// <summary>
/// Powers of two from 1, with no named zero outcome.
/// </summary>
public enum MatchOutcome : byte
{
    Win = 1,
    Loss = 2,
    Aborted = 4,
}

[System.Flags]
public enum MatchRules : byte
{
    None = 0,
    ArtifactBans = 1,
    DeepStorageFood = 2,
    GuaranteedPerks = 4,
    GuaranteedItems = 8,
    /// <summary>
    /// 2|4|8 gives 14, every rule except ArtifactBans. Ranked and All are both 15.
    /// </summary>
    CuratedSeeds = DeepStorageFood | GuaranteedPerks | GuaranteedItems,
    Ranked = ArtifactBans | CuratedSeeds,
    All = ArtifactBans | DeepStorageFood | GuaranteedPerks | GuaranteedItems,
}
