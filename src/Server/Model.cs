using System.Collections.Generic;
using System.Net;

namespace WKRace.Server;

/// <summary>One connected client, signed in or not.</summary>
internal sealed class Player
{
    public PlayerRecord Record;
    public IConnection Conn;
    public Match Match;          // private race or tournament match
    public QueueEntry Queue;
    public Lobby Lobby;
    public SoloRun Solo;          // private practice run
    public SoloRun LastSolo;      // for the result chain
    public bool ModsCut;
    /// <summary>A mod list being pushed to this client.</summary>
    public List<Protocol.ModEntry> PendingMods;
    public int PendingModParts;
    public int PendingModNext;
    public Protocol.MatchResult PendingResult;
    public uint Tag;
    public Audience Watching;     // spectating a match
    public Audience SoloAudience; // spectating this player's run
    public Lobby WatchingLobby;
    public long ChatSilencedUntilMs;
    public bool InGlobalChat;
    public string GameBuild = "";

    /// <summary>Proximity voice.</summary>
    public byte[] VoiceKey;
    public ulong VoiceToken;
    public ushort VoiceId;
    public IPEndPoint VoiceEndpoint;        // where its datagrams arrive from
    public bool VoiceEnabled;               // the client turned voice on
    public ulong VoiceInCounter, VoiceOutCounter; // last nonces accepted / sent
    public long VoiceWindowMs;              // rate limit on datagrams accepted
    public int VoiceFrames;

    // Rate limits, so abuse is bounded.
    public long LastBoardRequestMs = long.MinValue / 2;
    public long LastSteamIdentityMs = long.MinValue / 2;
    public long LastReplayRequestMs = long.MinValue / 2;
    public Dictionary<string, Protocol.ModEntry> Mods = new(System.StringComparer.Ordinal); // the client's mods, by id
    public long LastModsListMs = long.MinValue / 2, LastModsRequestMs = long.MinValue / 2;
    /// <summary>
    /// Times of recently added mods, oldest first; older entries are meant to be dropped as they
    /// age out of the window.
    /// </summary>
    public readonly Queue<long> NewModTimes = new();
    public string ClientVersion = "";
    public long LastLobbyListMs = long.MinValue / 2;
    public long LastTypingMs = long.MinValue / 2;
    public long LastOnlineListMs = long.MinValue / 2;
    public long LastProfileMs = long.MinValue / 2;
    public long LastRunNoteFinishMs = long.MinValue / 2, LastRunNoteRestartMs = long.MinValue / 2;
    /// <summary>
    /// Sliding windows of recent timestamps, one per rate limit; the count inside the window is
    /// what gets compared with the limit.
    /// </summary>
    public readonly Queue<long> EventTimes = new();
    public readonly Queue<long> ChatTimes = new();
    public readonly Queue<long> LobbyAttempts = new();

    public bool GameConnected = true;

    /// <summary>
    /// Throws if Record is still null, so this is only usable once the player has a record.
    /// </summary>
    public System.Guid Id => Record.Id;

    /// <summary>
    /// A player whose connection is gone is skipped silently rather than failing the caller.
    /// </summary>
    public void Send(Protocol.Message message) { if (Conn != null) Conn.Send(message); }
}

/// <summary>People currently watching a match or a player's run.</summary>
internal sealed class Audience
{
    public Match Match;
    public Player Solo;
    public readonly List<Player> Spectators = new();
}

internal sealed class QueueEntry
{
    public Player Player;
    public int Rating;
    public long EnqueuedMs;
    public long LastStatusMs;
    public string GameBuild = "";
}

/// <summary>A pre-match room for friends or a small tournament.</summary>
internal sealed class Lobby
{
    public uint Id;
    public Player Host;
    public readonly List<Player> Members = new();
    public readonly List<Player> Spectators = new();
    public Protocol.MatchMode Mode;
    public Protocol.MatchRules Rules;
    /// <summary>
    /// A party allows 15 members; every other mode is a head-to-head pair.
    /// </summary>
    public int MaxPlayers => Mode == Protocol.MatchMode.Party ? Protocol.ProtocolConstants.MaxPartyPlayers : 2;
    public bool AllowUnapproved;
    public bool LetLastFinish = true;
    public string GameBuild = "";
    public bool Public;             // shown in the lobby browser
    public byte Segment;
    public long CreatedMs;          // when it was opened
    public long AloneSinceMs;
    public readonly List<Protocol.ChatMessage> Chat = new();
    public Match Match;             // set when a match has been started from this lobby
}

/// <summary>One racer in a match, possibly disconnected and waiting for a rejoin.</summary>
internal sealed class Slot
{
    public Player Player;
    public byte Racer;
    public string Name;
    public int StartRating;       // for the rating change afterwards
    public bool Loaded, Ready, Finished;
    public uint WorldHash;
    public long FinishArrivalMs;  // server wall clock when the finish report arrived
    public int GameMs;            // the game's own clock at the finish (display)
    public Protocol.RunRecorder Recorder;

    /// <summary>Watches the timer against the reported movement.</summary>
    public TimerWatch Watch;
    public int FinishOrder;
    public bool Cheated;
    public bool Forfeited;
    public bool Died;
    public bool Out;
    /// <summary>
    /// Any non-negative value is the time the racer left; it goes back to -1 on return.
    /// </summary>
    public long AwaySinceMs = -1; // -1 = connected
    public int Attempt = 1;
    public int FinishMs = -1;
    public int FinishRealMs = -1;
    public readonly Dictionary<int, Protocol.SplitReached> Splits = new();
    public readonly List<Protocol.OpponentEvent> Events = new();
    public string DeathText = "";
    public int OutMs = -1;
    public long PosAtMs;
    public float PosX, PosY, PosZ;
    public List<string> BanPool;
    public bool LastStandingSent;

    /// <summary>
    /// A slot stays active only while none of the terminal states is set; any one of them takes it
    /// out of the race.
    /// </summary>
    public bool Active => !Finished && !Out && !Forfeited && !Died && !Cheated;
}

internal sealed class Match
{
    public System.Guid Id;
    public int Seed;
    public Protocol.MatchMode Mode;
    public Protocol.MatchRules Rules;
    public byte Segment;
    public bool Ranked = true;
    public bool LetLastFinish = true;
    public Slot Survivor;
    public Lobby Lobby;

    public Match()
    {
        // Created in the constructor so that Audience.Match always points back at this match.
        Audience = new Audience { Match = this };
    }

    public bool Party => Mode == Protocol.MatchMode.Party;
    public bool ArtifactBans => (Rules & Protocol.MatchRules.ArtifactBans) != 0;

    /// <summary>Two slots for a race, more for a party.</summary>
    public readonly List<Slot> Slots = new();
    public Slot SlotOf(Player p) { foreach (Slot s in Slots) if (s.Player == p) return s; return null; }
    /// <summary>
    /// If s is neither A nor B this returns A, so callers must pass a slot of this match.
    /// </summary>
    public Slot Other(Slot s) => s == A ? B : A; // two-player matches only

    // Two-player convenience accessors (private race and tournament).
    public Slot A => Slots[0];
    public Slot B => Slots[1];

    // Pause accounting (elapsed = now - goMs - totalPaused). An open pause is PausedAtMs; an
    // interval ends at ResumeAtMs.
    public long PausedAtMs = -1, ResumeAtMs, GoMs;
    public bool Paused => PausedAtMs >= 0;
    public bool ClockStarted => Phase == MatchPhase.Countdown || Phase == MatchPhase.Running || Phase == MatchPhase.Settling;
    /// <summary>
    /// While paused the clock is frozen at PausedAtMs; during a resume countdown, times before
    /// ResumeAtMs count as ResumeAtMs, so elapsed does not move until the countdown ends. Example:
    /// GoMs 1000, ResumeAtMs 9000, now 8000 gives 8000.
    /// </summary>
    public long RaceElapsed(long now) => (Paused ? PausedAtMs : System.Math.Max(now, ResumeAtMs)) - GoMs;

    public MatchPhase Phase;
    public long CreatedMs, SettleDeadlineMs;

    public readonly Audience Audience;

    public long ReadyDeadlineMs = -1;
    public long PartyDeadlineMs = -1;   // a party race's window after the first finish
    public long PrepareSinceMs;

    // Artifact bans (pre-match).
    public bool BansDone = true;
    public readonly List<string> Banned = new();
    /// <summary>
    /// Parallel to Banned: index i of each list describes the same ban.
    /// </summary>
    public readonly List<string> BannedBy = new();   // name of the player who banned each artifact
    public List<string> BanPool;       // null: not yet offered
    public Slot BanTurn;
    public int BanTurnsTaken;
    public long BanDeadlineMs;
}

/// <summary>A completed match as stored in matches.jsonl.</summary>
public sealed class MatchEntry
{
    public System.Guid Id;
    public int Seed;
    public bool Ranked;
    public long EndedUnixMs;
    public bool Aborted;
    public MatchSide A, B;
    public string BansJson;
    public string Reason = "", WorldHashes = "";
}

public sealed class MatchSide
{
    public System.Guid Id;
    public int Rating;
    /// <summary>
    /// -1 means the side has no recorded time.
    /// </summary>
    public int TimeMs = -1;
    public string Name = "", Outcome = "";
}

/// <summary>
/// A player's persistent identity and match history.
/// </summary>
public sealed class PlayerRecord
{
    public System.Guid Id { get; set; }
    public string Name { get; set; } = "";
    public string TokenHash { get; set; } = "";
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int Rating { get; set; } = Elo.StartRating;
    public long CreatedUnixMs { get; set; }
    public long LastSeenUnixMs { get; set; }

    /// <summary>Null until linked.</summary>
    public string SteamHash { get; set; }

    public bool Banned { get; set; }
    public string BanReason { get; set; }

    public bool NameLocked { get; set; }
    /// <summary>
    /// -1 means no finish yet.
    /// </summary>
    public int BestTimeMs { get; set; } = -1;

    public int RankedRuns { get; set; }
    public int UnrankedRuns { get; set; }
    public int Resets { get; set; }
}
