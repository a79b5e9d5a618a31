/*
 * Stores a solo run as time-ordered opponent messages plus metadata, ranks runs against each
 * other, and saves and loads them in a versioned binary format, optionally deflate-compressed.
 * RunRecorder gathers messages from the game under a lock, thins position updates and converts
 * each kept message to its opponent form. Its Finish then builds the RunRecording. ToBytes and
 * FromBytes must agree field by field. Loading runs FromPacked, then FromBytes, which accepts
 * versions 3 to 5 and gives fields missing from older versions their defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace WKRace.Protocol
{
    public sealed class RunRecording : ISoloBest
    {
        private const string Magic = "WKRUN";
        /// <summary>
        /// Written as one ASCII digit after the magic bytes, so version 5 is stored as the
        /// character '5'.
        /// </summary>
        private const byte FormatVersion = 5;
        /// <summary>
        /// Versions 1 and 2 pass the range check in FromBytes but are refused here.
        /// </summary>
        private const byte OldestReadable = 3;

        public const int MaxBans = 8;
        /// <summary>
        /// Limit enforced by FromBytes. RunRecorder stops one short so Finish can still append its
        /// finish event.
        /// </summary>
        public const int MaxEvents = 200000;

        public int Seed;
        public MatchRules Rules = MatchRules.Ranked;

        public List<string> Bans = new List<string>();
        public int EndMs;
        public bool Finished;
        /// <summary>
        /// Returns the Events list itself, so changes through either are shared.
        /// </summary>
        public IList<KeyValuePair<int, Message>> Replay
        {
            get { return Events; }
        }

        bool ISoloBest.Finished
        {
            get { return Finished; }
        }

        int ISoloBest.EndMs
        {
            get { return EndMs; }
        }
        public string Player = "";
        public string Version = "";
        public DateTime RecordedUtc;
        public bool FromRace;
        public RunKind Kind;
        public byte Segment;

        /// <summary>
        /// Number of distinct split indices in the highest attempt, recomputed from Events on each
        /// read.
        /// </summary>
        public int Levels
        {
            get { return LastAttemptSplits().Count(); }
        }

        public int LastSplitMs
        {
            // With no splits, DefaultIfEmpty yields a single null that maps to EndMs. Otherwise
            // the result is the latest split time in the highest attempt.
            get { return LastAttemptSplits().DefaultIfEmpty().Max(s => s == null ? EndMs : s.RaceTimeMs); }
        }

        private System.Collections.Generic.IEnumerable<OpponentSplit> LastAttemptSplits()
        {
            var all = Events.Select(e => e.Value).OfType<OpponentSplit>().ToList();
            if (all.Count == 0)
                return all;
            int attempt = all.Max(s => s.Attempt);
            // The first split per index is kept, so a repeated split in one attempt counts once.
            return all.Where(s => s.Attempt == attempt).GroupBy(s => s.Index).Select(g => g.First());
        }

        /// <summary>
        /// A finished run beats an unfinished one, and two finished runs compare EndMs. Two
        /// unfinished runs compare levels reached, then the earlier last split. Equal runs return
        /// false.
        /// </summary>
        public bool IsBetterThan(RunRecording other)
        {
            if (other == null)
                return true;
            if (Finished != other.Finished)
                return Finished;
            if (Finished)
                return EndMs < other.EndMs;
            if (Levels != other.Levels)
                return Levels > other.Levels;
            return LastSplitMs < other.LastSplitMs;
        }

        public string Describe()
        {
            // Finished runs show their end time, such as 1:05.43, and others show a level count,
            // such as out after 1 level.
            return Finished ? RaceFormat.Time(EndMs) : "out after " + Levels + (Levels == 1 ? " level" : " levels");
        }


        public byte[] ToBytes()
        {
            var w = new PacketWriter(64 * 1024);
            foreach (char c in Magic)
                w.WriteByte((byte)c);
            w.WriteByte((byte)('0' + FormatVersion));
            w.WriteInt32(Seed);
            w.WriteInt32(EndMs);
            w.WriteInt64(new DateTimeOffset(RecordedUtc).ToUnixTimeMilliseconds());
            w.WriteBool(FromRace);
            w.WriteBool(Finished);
            // The byte cast keeps only the low eight bits of Rules, and FromBytes then keeps only
            // the low four.
            w.WriteInt32((byte)Rules);
            // A null Bans counts as empty, at most MaxBans are written, and null strings are
            // written as empty.
            int bans = Math.Min(Bans == null ? 0 : Bans.Count, MaxBans);
            w.WriteByte((byte)bans);
            for (int i = 0; i < bans; i++)
                w.WriteString(Bans[i] ?? "", ProtocolConstants.MaxItemNameLength);
            w.WriteString(Player ?? "", ProtocolConstants.MaxNameLength);
            w.WriteString(Version ?? "", 32);
            w.WriteByte((byte)Kind);
            w.WriteByte(Segment);
            // Each event is framed as its time, a 16-bit body length and the MessageCodec body,
            // which is what FromBytes reads back.
            w.WriteInt32(Events.Count);
            foreach (var item in Events)
            {
                byte[] body = MessageCodec.Encode(item.Value);
                w.WriteInt32(item.Key);
                w.WriteUInt16((ushort)body.Length);
                w.WriteFixedBytes(body, body.Length);
            }
            return w.ToArray();
        }

        public byte[] ToPacked()
        {
            byte[] raw = ToBytes();
            using (var mem = new MemoryStream())
            {
                // The inner using closes the DeflateStream before ToArray so its final block is
                // flushed. leaveOpen keeps mem readable afterwards.
                using (var deflate = new DeflateStream(mem, CompressionLevel.Optimal, true))
                    deflate.Write(raw, 0, raw.Length);
                return mem.ToArray();
            }
        }

        /// <summary>
        /// maxBytes bounds the unpacked size, 16 MiB by default. It is checked before each chunk is
        /// appended, so input that inflates hugely is stopped early.
        /// </summary>
        public static RunRecording FromPacked(byte[] packed, int maxBytes = 16 * 1024 * 1024)
        {
            try
            {
                using (var mem = new MemoryStream(packed))
                using (var deflate = new DeflateStream(mem, CompressionMode.Decompress))
                using (var unpacked = new MemoryStream())
                {
                    byte[] buffer = new byte[16 * 1024];
                    int n;
                    while ((n = deflate.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        if (unpacked.Length + n > maxBytes)
                            throw new ProtocolException("Replay too large");
                        unpacked.Write(buffer, 0, n);
                    }
                    return FromBytes(unpacked.ToArray());
                }
            }
            catch (InvalidDataException ex)
            {
                // Corrupt deflate data surfaces as ProtocolException, the same type FromBytes
                // throws.
                throw new ProtocolException("Damaged replay: " + ex.Message);
            }
        }

        /// <summary>
        /// Version 3 files have no rules, bans, player, version or kind, and version 4 files have
        /// no segment, so those keep their defaults, such as Rules Ranked and Segment 0.
        /// </summary>
        public static RunRecording FromBytes(byte[] data)
        {
            var r = new PacketReader(data, 0, data.Length);
            foreach (char c in Magic)
                if (r.ReadByte() != (byte)c)
                    throw new ProtocolException("Not a WKSR run file");
            int version = r.ReadByte() - '0';
            if (version < 1 || version > FormatVersion)
                throw new ProtocolException("Unknown run file version");
            if (version < OldestReadable)
                throw new ProtocolException("Run file from before 0.9.1 (timed on another clock)");
            var recording = new RunRecording
            {
                Seed = r.ReadInt32(),
                EndMs = r.ReadInt32(),
                RecordedUtc = DateTimeOffset.FromUnixTimeMilliseconds(r.ReadInt64()).UtcDateTime,
                FromRace = r.ReadBool()
            };
            recording.Finished = version == 1 || r.ReadBool();
            if (version >= 4)
            {
                recording.Rules = (MatchRules)(r.ReadInt32() & 15);
                int bans = r.ReadByte();
                if (bans > MaxBans)
                    throw new ProtocolException("Bad ban count");
                for (int i = 0; i < bans; i++)
                    recording.Bans.Add(r.ReadString(ProtocolConstants.MaxItemNameLength));
                recording.Player = r.ReadString(ProtocolConstants.MaxNameLength);
                recording.Version = r.ReadString(32);
                recording.Kind = (RunKind)r.ReadByte();
            }
            if (version >= 5)
                recording.Segment = r.ReadByte();
            int count = r.ReadInt32();
            // Checked before the loop, so a corrupt count cannot drive a huge number of reads.
            if (count < 0 || count > MaxEvents)
                throw new ProtocolException("Bad event count");
            for (int i = 0; i < count; i++)
            {
                int atMs = r.ReadInt32();
                int length = r.ReadUInt16();
                var message = MessageCodec.Decode(r.ReadFixedBytes(length));
                // Only the four opponent types that RunRecorder produces are accepted, and any
                // other message fails the whole load.
                if (message is OpponentState || message is OpponentSplit ||
                    message is OpponentAttempt || message is OpponentFinished)
                    recording.Events.Add(new KeyValuePair<int, Message>(atMs, message));
                else
                    throw new ProtocolException("Unexpected message in a run file: " + message.Type);
            }
            // Leftover bytes mean the layout did not match, so the file is refused.
            if (r.Remaining != 0)
                throw new ProtocolException("Trailing data in a run file");
            return recording;
        }

        /// <summary>
        /// Pairs of race time in ms and an opponent message. RunRecorder.Finish sorts them by time.
        /// </summary>
        public List<KeyValuePair<int, Message>> Events = new List<KeyValuePair<int, Message>>();
    }

    /// <summary>
    /// Add and Finish both take _gate, so they may be called from different threads.
    /// </summary>
    public sealed class RunRecorder
    {
        private readonly int _minStateGapMs;
        private readonly object _gate = new object();
        private readonly List<KeyValuePair<int, Message>> _events = new List<KeyValuePair<int, Message>>();
        /// <summary>
        /// Starting at int.MinValue means the first state is always kept, and the long cast in Add
        /// keeps the subtraction from overflowing.
        /// </summary>
        private int _lastStateMs = int.MinValue;

        public RunRecorder(int minStateGapMs = 90)
        {
            // A negative gap counts as zero, which still drops states older than the last one
            // kept.
            _minStateGapMs = Math.Max(0, minStateGapMs);
        }

        /// <summary>
        /// Cheated and DiedMs are set by Add but are not copied into the recording by Finish.
        /// </summary>
        public bool Cheated { get; private set; }
        public int DiedMs { get; private set; } = -1;

        public void Add(Message fromGame)
        {
            lock (_gate)
            {
                // Stopping at MaxEvents - 1 leaves room for the OpponentFinished that Finish may
                // append.
                if (_events.Count >= RunRecording.MaxEvents - 1)
                    return;
                switch (fromGame)
                {
                    case PlayerState state:
                        // With a 90 ms gap, after a state at 1000 one at 1050 is dropped and one
                        // at 1090 is kept, becoming the new reference.
                        if ((long)state.RaceTimeMs - _lastStateMs < _minStateGapMs)
                            return;
                        _lastStateMs = state.RaceTimeMs;
                        var copy = new OpponentState();
                        copy.CopyFrom(state);
                        _events.Add(new KeyValuePair<int, Message>(state.RaceTimeMs, copy));
                        break;
                    case SplitReached split:
                        _events.Add(new KeyValuePair<int, Message>(split.RaceTimeMs, new OpponentSplit
                        {
                            Attempt = split.Attempt,
                            Index = split.Index,
                            Level = split.Level,
                            Region = split.Region,
                            RaceTimeMs = split.RaceTimeMs
                        }));
                        break;
                    case AttemptStarted attempt:
                        _events.Add(new KeyValuePair<int, Message>(attempt.RaceTimeMs, new OpponentAttempt
                        {
                            Attempt = attempt.Attempt,
                            RaceTimeMs = attempt.RaceTimeMs
                        }));
                        break;
                    case PlayerFinished finished:
                        // Finish and death messages add no events. Only the first death time is
                        // kept, clamped to zero or more.
                        if (finished.Cheated)
                            Cheated = true;
                        break;
                    case PlayerDied died:
                        if (DiedMs < 0)
                            DiedMs = Math.Max(0, died.RaceTimeMs);
                        break;
                }
            }
        }

        public RunRecording Finish(int seed, int endMs, bool finished, bool fromRace)
        {
            lock (_gate)
            {
                // Drops events after endMs and sorts by time, with the original index keeping
                // arrival order on ties. _events itself is left unchanged.
                var events = _events.Where(e => e.Key <= endMs).Select((e, i) => new { e, i })
                    .OrderBy(x => x.e.Key).ThenBy(x => x.i)
                    .Select(x => x.e).ToList();
                if (finished)
                {
                    // Tags the finish with the highest attempt seen, at least 1, so attempts 1 and
                    // 2 give Attempt 2.
                    int attempt = 1;
                    foreach (var e in events)
                        if (e.Value is OpponentAttempt a)
                            attempt = Math.Max(attempt, a.Attempt);
                    events.Add(new KeyValuePair<int, Message>(endMs,
                        new OpponentFinished { Attempt = attempt, RaceTimeMs = endMs }));
                }
                return new RunRecording
                {
                    Seed = seed,
                    EndMs = endMs,
                    Finished = finished,
                    RecordedUtc = DateTime.UtcNow,
                    FromRace = fromRace,
                    Events = events
                };
            }
        }
    }
}
