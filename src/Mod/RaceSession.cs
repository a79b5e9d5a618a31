/*
 * Holds the state of one race match for the local player and every opponent, built from a
 * MatchFound message. A Rival stores an opponent's splits by index and lazily builds a second
 * lookup by split key, which is dropped whenever its splits change. The session stores the local
 * player's splits in arrival order and stamps each one with a key that counts repeat visits to the
 * same level. Race time comes from the game clock, from a frozen held value, or from a stopwatch
 * measured against a scheduled go moment. Hold, ScheduleResume and TryRelease move that clock
 * through a pause and back, and Ranking merges local and rival progress into standings.
 */
using System;
using System.Collections.Generic;
using WKRace.Protocol;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace WKRace.Mod;

/// <summary>
/// One reached split. Key is filled in later, by RaceSession.AddMySplit for the local player or by
/// Rival.BuildKeys for an opponent.
/// </summary>
internal sealed class SplitRecord
{
    public int Index;
    public string Key;
    public string Level;
    public string Region;
    public int TimeMs;
}

internal sealed class Rival
{
    public readonly byte Racer;
    public string Name = "";
    public int Rating;
    public RacerStatus Status = RacerStatus.Racing;
    /// <summary>
    /// Stays -1 until something sets it; Progress copies it as it is.
    /// </summary>
    public int OutMs = -1;
    public int Attempt = 1;
    /// <summary>
    /// Keyed by Index, so a second record with the same index replaces the first.
    /// </summary>
    public readonly Dictionary<int, SplitRecord> Splits = new();
    public bool Finished;
    public int FinishMs = -1;
    public OpponentState Last;
    public float LastTime;
    public string MarkerText;
    public string MarkerName;
    public int MarkerMetres;
    public int MarkerRise;
    public readonly Ghost Ghost = new Ghost();

    /// <summary>
    /// Cache from split key to record; null means stale, and BuildKeys rebuilds it on the next
    /// lookup.
    /// </summary>
    private Dictionary<string, SplitRecord> _byKey;
    public Rival(byte racer)
    {
        Racer = racer;
    }

    public bool IsOut => Status == RacerStatus.Out || Status == RacerStatus.Left;

    public void SetSplit(SplitRecord record)
    {
        Splits[record.Index] = record;
        // Keys depend on the order and repeat counts of all splits, so any change must drop the
        // whole cache.
        _byKey = null;
    }

    public SplitRecord Find(int index) => Splits.TryGetValue(index, out var record) ? record : null;

    /// <summary>
    /// A null key returns null without building the cache.
    /// </summary>
    public SplitRecord FindAt(string key)
    {
        if (key == null)
        {
            return null;
        }

        BuildKeys();
        return _byKey.TryGetValue(key, out var record) ? record : null;
    }

    /// <summary>
    /// BuildKeys runs first so that a record held in Splits has its Key assigned before it is read.
    /// </summary>
    public string KeyOf(SplitRecord record)
    {
        BuildKeys();
        return record.Key;
    }

    /// <summary>
    /// Computes keys from the level names in index order through SplitKeys.Build and writes each
    /// one back onto its record and into the map. keys[i] must line up with list[i]; if two keys
    /// were equal, the later record would win in the map.
    /// </summary>
    private void BuildKeys()
    {
        if (_byKey != null)
        {
            return;
        }

        var list = Ordered();
        var keys = SplitKeys.Build(list.ConvertAll(r => r.Level));
        _byKey = new Dictionary<string, SplitRecord>();
        for (var i = 0; i < list.Count; i++)
        {
            list[i].Key = keys[i];
            _byKey[keys[i]] = list[i];
        }
    }

    /// <summary>
    /// Returns a fresh copy sorted by ascending Index, so callers may change it without touching
    /// Splits.
    /// </summary>
    public List<SplitRecord> Ordered()
    {
        var list = new List<SplitRecord>(Splits.Values);
        list.Sort((a, b) => a.Index.CompareTo(b.Index));
        return list;
    }

    /// <summary>
    /// Highest Index wins, found without sorting; returns null when there are no splits.
    /// </summary>
    public SplitRecord Latest()
    {
        SplitRecord latest = null;
        foreach (var record in Splits.Values)
        {
            if (latest == null || record.Index > latest.Index)
            {
                latest = record;
            }
        }

        return latest;
    }
    /// <summary>
    /// Clears the splits, the key cache and the last state for a new attempt; Finished, FinishMs
    /// and Status are left as they are.
    /// </summary>
    public void Reset(int attempt)
    {
        Attempt = attempt;
        Splits.Clear();
        _byKey = null;
        Last = null;
    }

    public RacerProgress Progress()
    {
        var p = new RacerProgress
        {
            Racer = Racer,
            Name = Name,
            Finished = Finished,
            FinishMs = FinishMs,
            Out = !Finished && IsOut,
            OutMs = OutMs
        };
        foreach (var record in Ordered())
        {
            p.AddSplit(record.Level, record.Region, record.TimeMs);
        }

        return p;
    }
}

internal sealed class RaceSession
{
    public readonly System.Guid MatchId;
    public readonly int Seed;
    public readonly bool Competitive;
    public readonly int GraceSeconds;
    public readonly bool Ranked;

    public readonly MatchMode Mode;
    public readonly MatchRules Rules;
    public readonly byte YourRacer;
    public readonly int PlayerCount;
    public readonly int ReadySeconds;
    public bool Practice;
    public bool RankedSolo;
    public bool Spectating;
    public byte WatchStart;
    public readonly byte Segment;

    /// <summary>
    /// Empty for a full run (Segment 0); otherwise the segment's name followed by " SEGMENT".
    /// </summary>
    public string SegmentLabel => Segment == 0 ? "" : $"{(Segments.Name(Segment))} SEGMENT";

    public bool PracticeBestFinished;

    public int PracticeBestLevels;

    public int PracticeBestMs = -1;

    public bool ResultClosed;
    public bool WorldInitialized;
    public bool ReadySent;
    public uint WorldHash;
    public int LevelCount;

    /// <summary>
    /// True when the opponent's name is "Your best" or when no practice best has been recorded
    /// (-1).
    /// </summary>
    public bool GhostIsMine => OpponentName == "Your best" || PracticeBestMs < 0;

    public bool Party => Mode == MatchMode.Party;

    /// <summary>
    /// A finished best shows its time; otherwise the level count, e.g. 1 gives "OUT AFTER 1 LEVEL"
    /// and 3 gives "OUT AFTER 3 LEVELS".
    /// </summary>
    public string PracticeBestText =>
        PracticeBestFinished
            ? RaceFormat.Time(PracticeBestMs, 1)
            : $"OUT AFTER {PracticeBestLevels} LEVEL{(PracticeBestLevels == 1 ? "" : "S")}";

    /// <summary>
    /// Cases are tried in order: segment, ranked solo, practice, party, then head-to-head. For
    /// example, an unranked match against "bob" rated 1200 with withRating gives "FRIENDLY MATCH VS
    /// BOB (1200)".
    /// </summary>
    public string MatchLabel(bool withRating)
    {
        if (Segment != 0)
        {
            return SegmentLabel +
                   (RankedSolo ? "" :
                    PracticeBestMs < 0 ? ", UNRANKED" :
                    GhostIsMine ? $" VS YOUR BEST {PracticeBestText}" :
                    $" VS {OpponentName.ToUpperInvariant()} {PracticeBestText}");
        }

        if (RankedSolo)
        {
            return "RANKED SOLO";
        }

        if (Practice)
        {
            if (PracticeBestMs < 0)
            {
                return "UNRANKED RUN";
            }

            return GhostIsMine
                ? $"UNRANKED VS YOUR BEST {PracticeBestText}"
                : $"UNRANKED VS {OpponentName.ToUpperInvariant()} {PracticeBestText}";
        }

        if (Party)
        {
            return $"PARTY MATCH ({PlayerCount} PLAYERS)";
        }

        return (Ranked ? "MATCH VS " : "FRIENDLY MATCH VS ") + OpponentName.ToUpperInvariant()
               + (withRating ? $" ({OpponentRating})" : "");
    }

    public RacePhase Phase = RacePhase.Starting;

    public bool AutoStartPending = true;
    public float ReadyDeadline = -1f;
    public readonly bool ArtifactBans;
    public BanState Bans;

    public float BansReceivedAt;

    public float NextBanReady;

    public bool BanPickSent;

    public int BanCursor;
    public string HoldReason = "";

    public string DeathCause = "";

    public string DeathText = "";

    public int MyFinishMs = -1;

    public int MyFinishRealMs = -1;

    public readonly List<OpponentEvent> PendingEvents = new List<OpponentEvent>();

    public readonly List<OpponentEvent> AllEvents = new List<OpponentEvent>();

    public bool OnGameClock;
    public readonly List<SplitRecord> MySplits = new List<SplitRecord>();

    private readonly Dictionary<string, int> _myLevelCounts = new Dictionary<string, int>();
    public readonly HashSet<int> SeenLevels = new HashSet<int>();
    public readonly Dictionary<byte, Rival> Rivals = new Dictionary<byte, Rival>();
    public Rival Compare;
    public RaceSession(MatchFound found)
    {
        MatchId = found.MatchId;
        ArtifactBans = found.ArtifactBans;
        // Matches with artifact bans start in the banning phase instead of Starting.
        if (ArtifactBans)
        {
            Phase = RacePhase.Banning;
        }
        Seed = found.Seed;
        Competitive = found.Competitive;
        GraceSeconds = found.GraceSeconds;
        Ranked = found.Ranked;
        Mode = found.Mode;
        Rules = found.Rules;
        YourRacer = found.YourRacer;
        PlayerCount = Math.Max(1, found.PlayerCount);
        ReadySeconds = found.ReadySeconds;
        // A segment id that Segments.Find does not know falls back to 0, the full run.
        Segment = Segments.Find(found.Segment) != null ? found.Segment : (byte)0;
        Attempt = Math.Max(1, found.Attempt);
        // A non-negative resume time means the attempt was already under way when this session was
        // created.
        AttemptBegun = found.ResumeElapsedMs >= 0;

        if (!Party)
        {
            // The opponent is whichever of racers 0 and 1 the local player is not. Primary stays
            // null in party mode, which is why the opponent accessors check it.
            Primary = RivalFor((byte)(YourRacer == 0 ? 1 : 0));
            Primary.Name = found.OpponentName;
            Primary.Rating = found.OpponentRating;
            Compare = Primary;
        }
    }

    public readonly Rival Primary;

    /// <summary>
    /// Creates a rival on first use, named after its one-based number, so racer 2 becomes "Player
    /// 3".
    /// </summary>
    public Rival RivalFor(byte racer)
    {
        if (!Rivals.TryGetValue(racer, out var rival))
        {
            rival = new Rival(racer) { Name = "Player " + (racer + 1) };
            Rivals[racer] = rival;
        }

        return rival;
    }

    public string OpponentName
    {
        // In party mode there is no Primary, so the getter returns "" and the setter does nothing.
        get => Primary == null ? "" : Primary.Name;
        set
        {
            if (Primary != null)
            {
                Primary.Name = value;
            }
        }
    }

    public int OpponentRating
    {
        get => Primary == null ? 0 : Primary.Rating;
        set
        {
            if (Primary != null)
            {
                Primary.Rating = value;
            }
        }
    }

    /// <summary>
    /// Reads Compare rather than Primary; Compare is public and can point at another rival.
    /// </summary>
    public bool OpponentFinished => Compare != null && Compare.Finished;

    public int OpponentFinishMs => Compare == null ? -1 : Compare.FinishMs;

    public bool IsActive => Phase != RacePhase.Done;

    /// <summary>
    /// Order of precedence: the game clock, then the frozen value while held, then the stopwatch.
    /// </summary>
    public int RaceMs
    {
        get
        {
            if (OnGameClock)
            {
                return GameBridge.GameTimeMs();
            }

            return Held ? HeldRaceMs : RealMs;
        }
    }

    public int RealMs
    {
        get
        {
            if (!HasGo)
            {
                return 0;
            }

            // Converts stopwatch ticks to milliseconds. SetGoIn can place the go moment in the
            // future, so this is negative until then; a go set 3000 ms ahead reads about -3000 and
            // counts up.
            return (int)((Stopwatch.GetTimestamp() - _goTimestamp) * 1000L / Stopwatch.Frequency);
        }
    }
    public bool Held;

    public int HeldRaceMs;

    public float HoldDeadline;

    public bool ResumePending;

    /// <summary>
    /// The first hold freezes the current RaceMs, and later holds keep that value unless knownTime
    /// supplies one. The snapshot is taken before Held is set, because RaceMs reads Held. A
    /// negative secondsLeft is clamped so the deadline is now.
    /// </summary>
    public void Hold(string reason, int secondsLeft, int raceMs, bool knownTime)
    {
        if (!Held)
        {
            HeldRaceMs = RaceMs;
        }

        if (knownTime)
        {
            HeldRaceMs = raceMs;
        }

        Held = true;
        ResumePending = false;
        HoldReason = reason ?? "";
        HoldDeadline = UnityEngine.Time.unscaledTime + Math.Max(0, secondsLeft);
    }

    /// <summary>
    /// Moves the go moment. While held, it sets the frozen time to the value RealMs will read at
    /// the resume moment, so the clock continues without a jump. For example, go -40000 and resume
    /// 3000 give HeldRaceMs 43000, and at resume RealMs is 3000 - (-40000) = 43000.
    /// </summary>
    public void ScheduleResume(int msUntilGo, int msUntilResume)
    {
        SetGoIn(msUntilGo);
        if (!Held)
        {
            return;
        }

        HeldRaceMs = msUntilResume - msUntilGo;
        ResumePending = true;
        // A negative delay is clamped, so the resume moment is now.
        _resumeTimestamp = Stopwatch.GetTimestamp() + Math.Max(0, msUntilResume) * Stopwatch.Frequency / 1000L;
    }

    private long _resumeTimestamp;

    /// <summary>
    /// Turns negative once the resume moment has passed.
    /// </summary>
    public int MsUntilResume => (int)((_resumeTimestamp - Stopwatch.GetTimestamp()) * 1000L / Stopwatch.Frequency);

    /// <summary>
    /// Returns true once, when a scheduled resume has been reached; after that RaceMs falls back to
    /// the stopwatch.
    /// </summary>
    public bool TryRelease()
    {
        if (!Held || !ResumePending || MsUntilResume > 0)
        {
            return false;
        }

        Held = false;
        ResumePending = false;
        return true;
    }

    public bool ReadyPressed;
    public bool ReadyConfirmed;
    public MatchRoster Roster;
    public int Attempt;
    public bool AttemptBegun;
    public int AttemptStartMs;
    public bool HasGo;
    private long _goTimestamp;
    public bool Cheated;
    public bool Died;
    public MatchResult Result;
    public bool AfterWin;
    public bool LastStanding;
    public float PromptUntil;
    public int EndRaceMs;
    public float DoneUntil;
    public void SetGoIn(int msFromNow)
    {
        // msFromNow can be negative to place the go moment in the past; the product is computed as
        // a long.
        _goTimestamp = Stopwatch.GetTimestamp() + msFromNow * Stopwatch.Frequency / 1000L;
        HasGo = true;
    }

    /// <summary>
    /// Looks up by position in MySplits, not by record.Index; any position out of range gives null.
    /// </summary>
    public SplitRecord FindMySplit(int index) =>
        index >= 0 && index < MySplits.Count ? MySplits[index] : null;

    /// <summary>
    /// A null level counts as "". The first visit to a level gets Key(level, 1), the second
    /// Key(level, 2), and so on.
    /// </summary>
    public void AddMySplit(SplitRecord record)
    {
        var level = record.Level ?? "";
        _myLevelCounts.TryGetValue(level, out var count);
        _myLevelCounts[level] = count + 1;
        record.Key = SplitKeys.Key(level, count + 1);
        MySplits.Add(record);
    }

    /// <summary>
    /// Both are cleared together so that key numbering restarts with the list.
    /// </summary>
    public void ClearMySplits()
    {
        MySplits.Clear();
        _myLevelCounts.Clear();
    }

    /// <summary>
    /// Linear scan of the local splits by key.
    /// </summary>
    public bool HaveReached(string key)
    {
        foreach (var split in MySplits)
        {
            if (split.Key == key)
            {
                return true;
            }
        }

        return false;
    }
    /// <summary>
    /// Cache for NextKey. The level is compared by reference, so an equal string that is a
    /// different instance only triggers a recompute.
    /// </summary>
    private string _nextKeyLevel;
    private int _nextKeyCount;
    private string _nextKey;

    /// <summary>
    /// Predicts the key the next split at this level will get, using the same count + 1 numbering
    /// as AddMySplit. The cache is skipped once AddMySplit changes the count.
    /// </summary>
    public string NextKey(string level)
    {
        _myLevelCounts.TryGetValue(level ?? "", out var count);
        if (ReferenceEquals(level, _nextKeyLevel) && count == _nextKeyCount && _nextKey != null)
        {
            return _nextKey;
        }

        _nextKeyLevel = level;
        _nextKeyCount = count;
        return _nextKey = SplitKeys.Key(level, count + 1);
    }

    public SplitRecord FindOpponentAt(string key) => Compare == null ? null : Compare.FindAt(key);

    /// <summary>
    /// Counts as finished only with a finish time, no death, and the Finished or Done phase. After
    /// a death, MyFinishMs is reported as the out time instead.
    /// </summary>
    public RacerProgress MyProgress()
    {
        var progress = new RacerProgress
        {
            Racer = YourRacer,
            Name = "You",
            Finished = MyFinishMs >= 0 && !Died && (Phase == RacePhase.Finished || Phase == RacePhase.Done),
            FinishMs = Died ? -1 : MyFinishMs,
            Out = Died,
            OutMs = Died ? MyFinishMs : -1
        };
        foreach (var split in MySplits)
        {
            progress.AddSplit(split.Level, split.Region, split.TimeMs);
        }

        return progress;
    }

    /// <summary>
    /// The local player comes first, then rivals in dictionary order. RaceMs is clamped at 0
    /// because it is negative before the go moment.
    /// </summary>
    public List<RacerProgress> Ranking()
    {
        var all = new List<RacerProgress> { MyProgress() };
        foreach (var rival in Rivals.Values)
        {
            all.Add(rival.Progress());
        }
        return Standings.Rank(all, Math.Max(0, RaceMs));
    }

    /// <summary>
    /// One-based place. A racer not in the list gets the last place, so a three-entry ranking gives
    /// 3.
    /// </summary>
    public static int PlaceOf(List<RacerProgress> ranking, int racer)
    {
        for (var i = 0; i < ranking.Count; i++)
        {
            if (ranking[i].Racer == racer)
            {
                return i + 1;
            }
        }

        return ranking.Count;
    }
}
