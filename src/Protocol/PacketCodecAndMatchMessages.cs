using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace WKRace.Protocol
{
    /// <summary>
    /// One finisher. Same layout as FinishMessage plus a racer slot, so
    /// FinishMessage's fields keep their old offsets, and a body without the slot
    /// reads as racer 0.
    /// </summary>
    public sealed class OpponentFinished : FinishMessage
    {
        /// <summary>
        /// Callers tell this apart from a plain finish by this type, even though the body starts
        /// out identical.
        /// </summary>
        public override MessageType Type => MessageType.OpponentFinished;
        public byte Racer;

        public override void Write(PacketWriter w)
        {
            // The base fields go first, so every FinishMessage field sits at the same offset as in
            // a plain FinishMessage and the racer slot is the only trailing byte.
            base.Write(w);
            w.WriteByte(Racer);
        }

        public static OpponentFinished Read(PacketReader r)
        {
            OpponentFinished m = new OpponentFinished();
            m.ReadBody(r);
            // A body that ends right after the FinishMessage fields has no slot byte. It reads as
            // racer 0 instead of failing as truncated.
            m.Racer = r.Remaining > 0 ? r.ReadByte() : (byte)0;
            return m;
        }
    }

    public sealed class PlayerDied : Message
    {
        public override MessageType Type => MessageType.PlayerDied;
        public int Attempt;

        /// <summary>Measured race time at the instant of death.</summary>
        public int RaceTimeMs;

        /// <summary>Bounded machine cause.</summary>
        public string Cause = "";

        /// <summary>The client's full local death line.</summary>
        public string Text = "";

        public override void Write(PacketWriter w)
        {
            w.WriteInt32(Attempt);
            w.WriteInt32(RaceTimeMs);
            // The writer cuts Cause to 32 characters and Text to 64. The reader applies the same
            // caps, so a longer value is shortened on send rather than rejected on receipt.
            w.WriteString(Cause, ProtocolConstants.MaxDeathCauseLength);
            w.WriteString(Text, ProtocolConstants.MaxDeathTextLength);
        }

        public static PlayerDied Read(PacketReader r)
        {
            PlayerDied m = new PlayerDied();
            m.Attempt = r.ReadInt32();
            m.RaceTimeMs = r.ReadInt32();
            m.Cause = r.ReadString(ProtocolConstants.MaxDeathCauseLength);
            m.Text = r.ReadString(ProtocolConstants.MaxDeathTextLength);
            return m;
        }
    }

    /// <summary>
    /// The sender is quitting the race. The message carries nothing else.
    /// </summary>
    public sealed class PlayerForfeit : Message
    {
        public override MessageType Type => MessageType.PlayerForfeit;

        public override void Write(PacketWriter w)
        {
        }

        /// <summary>
        /// There is no body, so any bytes that follow are left unread.
        /// </summary>
        public static PlayerForfeit Read(PacketReader r) => new PlayerForfeit();
    }

    public sealed class MatchResult : Message
    {
        public override MessageType Type => MessageType.MatchResult;
        public Guid MatchId;
        public MatchOutcome Outcome;
        public int YourTimeMs = -1;
        public int OpponentTimeMs = -1;
        public int OldRating;
        public int NewRating;
        public string Reason = "";

        /// <summary>How the race ended.</summary>
        public MatchEnd End;

        /// <summary>This player's place.</summary>
        public int Place;

        /// <summary>
        /// Everyone's outcome, so the win screen can list them all.
        /// </summary>
        public List<Standing> Standings = new List<Standing>();

        /// <summary>
        /// The match keeps running after this result. Written only when set, and
        /// read as false when absent.
        /// </summary>
        public bool KeepRunning;

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            w.WriteByte((byte)Outcome);
            w.WriteInt32(YourTimeMs);
            w.WriteInt32(OpponentTimeMs);
            w.WriteInt32(OldRating);
            w.WriteInt32(NewRating);
            // The 200-character cap here must match the ReadString in Read, or the receiver
            // will reject a long reason.
            w.WriteString(Reason, ProtocolConstants.MaxTextLength);
            w.WriteByte((byte)End);
            // Place goes out as one byte, and Read takes it back as 0 to 255.
            w.WriteByte((byte)Place);
            // Standings follow the fixed fields, so their count byte always sits right after
            // Place.
            Standing.WriteList(w, Standings);
            // The flag is written only when true. A result that doesn't keep running ends with the
            // standings, exactly like the shorter form.
            if (KeepRunning) w.WriteBool(true);
        }

        public static MatchResult Read(PacketReader r)
        {
            MatchResult m = new MatchResult();
            m.MatchId = r.ReadGuid();
            m.Outcome = (MatchOutcome)r.ReadByte();
            m.YourTimeMs = r.ReadInt32();
            m.OpponentTimeMs = r.ReadInt32();
            m.OldRating = r.ReadInt32();
            m.NewRating = r.ReadInt32();
            m.Reason = r.ReadString(ProtocolConstants.MaxTextLength);
            m.End = (MatchEnd)r.ReadByte();
            m.Place = r.ReadByte();
            m.Standings = Standing.ReadList(r);
            // With no byte left the flag is false without reading. When a byte is present, any
            // nonzero value means true.
            m.KeepRunning = r.Remaining > 0 && r.ReadBool();
            return m;
        }
    }

    public sealed class GameStatus : Message
    {
        public override MessageType Type => MessageType.GameStatus;
        public bool Connected;

        /// <summary>
        /// The body is one byte, and any nonzero value reads back as connected.
        /// </summary>
        public override void Write(PacketWriter w) => w.WriteBool(Connected);

        public static GameStatus Read(PacketReader r) => new GameStatus { Connected = r.ReadBool() };
    }

    /// <summary>
    /// A player left the game mid-match. The match holds for them while the clock
    /// counts down.
    /// </summary>
    public sealed class MatchPaused : Message
    {
        public override MessageType Type => MessageType.MatchPaused;
        public Guid MatchId;
        public string AwayName = "";
        public int SecondsLeft;

        /// <summary>
        /// The player's race time at the instant the link went.
        /// </summary>
        public int RaceTimeMs;

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            // AwayName is capped at 56 characters on both sides.
            w.WriteString(AwayName, 56);
            w.WriteInt32(SecondsLeft);
            w.WriteInt32(RaceTimeMs);
        }

        public static MatchPaused Read(PacketReader r)
        {
            MatchPaused m = new MatchPaused();
            m.MatchId = r.ReadGuid();
            m.AwayName = r.ReadString(56);
            m.SecondsLeft = r.ReadInt32();
            m.RaceTimeMs = r.ReadInt32();
            return m;
        }
    }

    public sealed class MatchResumed : Message
    {
        public override MessageType Type => MessageType.MatchResumed;
        public Guid MatchId;
        public long GoServerTimeMs;

        /// <summary>
        /// The server time the player's race clock starts running again at.
        /// Absolute rather than relative to receipt, so a slow line delays both
        /// clocks together instead of separating them.
        /// </summary>
        public long ResumeServerTimeMs;

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            w.WriteInt64(GoServerTimeMs);
            // Both times are absolute server milliseconds written as 8 bytes each. RaceResumed, by
            // contrast, carries time left relative to sending.
            w.WriteInt64(ResumeServerTimeMs);
        }

        public static MatchResumed Read(PacketReader r)
        {
            MatchResumed m = new MatchResumed();
            m.MatchId = r.ReadGuid();
            m.GoServerTimeMs = r.ReadInt64();
            m.ResumeServerTimeMs = r.ReadInt64();
            return m;
        }
    }

    public sealed class ModHello : Message
    {
        public override MessageType Type => MessageType.ModHello;

        /// <summary>
        /// The default 10 is the protocol version this build announces unless a caller overwrites
        /// it.
        /// </summary>
        public int ProtocolVersion = ProtocolConstants.ProtocolVersion;

        /// <summary>This client's own version.</summary>
        public string ModVersion = "";
        public string GameVersion = "";

        public override void Write(PacketWriter w)
        {
            w.WriteInt32(ProtocolVersion);
            w.WriteString(ModVersion, 32);
            w.WriteString(GameVersion, 64);
        }

        public static ModHello Read(PacketReader r)
        {
            ModHello m = new ModHello();
            m.ProtocolVersion = r.ReadInt32();
            m.ModVersion = r.ReadString(32);
            m.GameVersion = r.ReadString(64);
            return m;
        }
    }

    public sealed class ClientStatus : Message
    {
        public override MessageType Type => MessageType.ClientStatus;
        public ClientPhase Phase;
        public string PlayerName = "";
        public int Rating;

        /// <summary>Extra status text; may be empty.</summary>
        public string Info = "";

        /// <summary>
        /// Literal prefix of a version mismatch text.
        /// </summary>
        public const string MismatchPrefix = "VERSION MISMATCH";

        public override void Write(PacketWriter w)
        {
            // Phase is one byte and Read casts it without a range check.
            w.WriteByte((byte)Phase);
            // Player names are capped at 24 characters here, as they are in the lobby, roster and
            // standings lists.
            w.WriteString(PlayerName, ProtocolConstants.MaxNameLength);
            w.WriteInt32(Rating);
            w.WriteString(Info, ProtocolConstants.MaxTextLength);
        }

        public static ClientStatus Read(PacketReader r)
        {
            ClientStatus m = new ClientStatus();
            m.Phase = (ClientPhase)r.ReadByte();
            m.PlayerName = r.ReadString(ProtocolConstants.MaxNameLength);
            m.Rating = r.ReadInt32();
            m.Info = r.ReadString(ProtocolConstants.MaxTextLength);
            return m;
        }
    }

    public sealed class RacePaused : Message
    {
        public override MessageType Type => MessageType.RacePaused;
        public Guid MatchId;
        public string Reason = "";
        public int SecondsLeft;

        /// <summary>
        /// The player's race time at the instant of the pause. -1 if the sender
        /// couldn't say.
        /// </summary>
        public int RaceTimeMs = -1;

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            w.WriteString(Reason, ProtocolConstants.MaxTextLength);
            w.WriteInt32(SecondsLeft);
            // RaceTimeMs keeps its -1 default on the wire, so a receiver sees -1 when the sender
            // never set it.
            w.WriteInt32(RaceTimeMs);
        }

        public static RacePaused Read(PacketReader r)
        {
            RacePaused m = new RacePaused();
            m.MatchId = r.ReadGuid();
            m.Reason = r.ReadString(ProtocolConstants.MaxTextLength);
            m.SecondsLeft = r.ReadInt32();
            m.RaceTimeMs = r.ReadInt32();
            return m;
        }
    }

    /// <summary>
    /// The player's best time for this match. -1 means no time.
    /// </summary>
    public sealed class PracticeMark : Message
    {
        public override MessageType Type => MessageType.PracticeMark;
        public Guid MatchId;
        public int BestTimeMs = -1;

        /// <summary>
        /// That best is a finished run.
        /// </summary>
        public bool BestFinished;

        /// <summary>0 means "unknown", never "zero levels".</summary>
        public int BestLevels;

        /// <summary>
        /// A ranked race finish rather than a personal record.
        /// </summary>
        public bool Ranked;

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            // -1 is written as-is, as four 0xFF bytes, and reads back as -1.
            w.WriteInt32(BestTimeMs);
            w.WriteBool(BestFinished);
            // BestLevels of 0 travels unchanged and keeps its "unknown" meaning.
            w.WriteInt32(BestLevels);
            w.WriteBool(Ranked);
        }

        public static PracticeMark Read(PacketReader r)
        {
            PracticeMark m = new PracticeMark();
            m.MatchId = r.ReadGuid();
            m.BestTimeMs = r.ReadInt32();
            m.BestFinished = r.ReadBool();
            m.BestLevels = r.ReadInt32();
            m.Ranked = r.ReadBool();
            return m;
        }
    }

    /// <summary>
    /// The player's solo race is starting over. Identified by match, not
    /// connection, as PracticeMark is.
    /// </summary>
    public sealed class PracticeRestart : Message
    {
        public override MessageType Type => MessageType.PracticeRestart;
        public Guid MatchId;

        public override void Write(PacketWriter w) => w.WriteGuid(MatchId);

        public static PracticeRestart Read(PacketReader r) => new PracticeRestart { MatchId = r.ReadGuid() };
    }

    public sealed class RaceResumed : Message
    {
        public override MessageType Type => MessageType.RaceResumed;
        public Guid MatchId;

        /// <summary>What's still left on the sender's own countdown to GO!, where they still had one.</summary>
        public int MsUntilGo;

        /// <summary>What's still left before the sender's clock is running again.</summary>
        public int MsUntilResume;

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            // These are milliseconds remaining at the moment of sending, not absolute times, so
            // transit delay is not subtracted.
            w.WriteInt32(MsUntilGo);
            w.WriteInt32(MsUntilResume);
        }

        public static RaceResumed Read(PacketReader r)
        {
            RaceResumed m = new RaceResumed();
            m.MatchId = r.ReadGuid();
            m.MsUntilGo = r.ReadInt32();
            m.MsUntilResume = r.ReadInt32();
            return m;
        }
    }

    // ---------------------------------------------------------------- mods

    /// <summary>
    /// One mod as it travels on the wire. Plain C# type, not a Message, because it's
    /// nested inside a message list and only ever travels in one.
    /// </summary>
    public sealed class ModEntry
    {
        public string Id = "";
        public string Name = "";
        public string Version = "";

        /// <summary>
        /// Length caps for each field on the wire.
        /// </summary>
        public const int MaxIdLength = 64;
        public const int MaxNameLength = 40;
        public const int MaxVersionLength = 20;

        public void Write(PacketWriter w)
        {
            // A null field is sent as an empty string, so Read always yields non-null strings.
            w.WriteString(Id ?? "", MaxIdLength);
            w.WriteString(Name ?? "", MaxNameLength);
            w.WriteString(Version ?? "", MaxVersionLength);
        }

        public static ModEntry Read(PacketReader r)
        {
            ModEntry m = new ModEntry();
            m.Id = r.ReadString(MaxIdLength);
            m.Name = r.ReadString(MaxNameLength);
            m.Version = r.ReadString(MaxVersionLength);
            return m;
        }
    }

    /// <summary>
    /// One part of the list of mods the sender has loaded. The list arrives as
    /// <see cref="Parts"/> packets, up to <see cref="MaxPerPart"/> mods each.
    /// </summary>
    public sealed class LoadedMods : Message
    {
        public override MessageType Type => MessageType.LoadedMods;
        public byte Part;
        public byte Parts;
        public List<ModEntry> Mods = new List<ModEntry>();

        /// <summary>
        /// More mods than <see cref="MaxMods"/>, so the list is only the start of it.
        /// </summary>
        public bool Cut;

        public const int MaxPerPart = 4;

        public const int MaxParts = 32;

        public const int MaxMods = 128;

        public override void Write(PacketWriter w)
        {
            // The writer throws rather than truncating, because the reader rejects any count over
            // MaxPerPart and the whole packet would be lost.
            if (Mods.Count > MaxPerPart) throw new ProtocolException("Too many mods in one part");
            w.WriteByte(Part);
            w.WriteByte(Parts);
            // Cut travels in every part, so any single part tells the receiver the list was
            // shortened.
            w.WriteBool(Cut);
            w.WriteByte((byte)Mods.Count);
            foreach (ModEntry m in Mods) m.Write(w);
        }

        public static LoadedMods Read(PacketReader r)
        {
            LoadedMods m = new LoadedMods();
            m.Part = r.ReadByte();
            m.Parts = r.ReadByte();
            m.Cut = r.ReadBool();
            // Parts may not exceed 32, which equals MaxMods / MaxPerPart = 128 / 4. Part must be
            // below Parts unless Parts is 0.
            if (m.Parts > MaxParts || m.Parts > 0 && m.Part >= m.Parts)
                throw new ProtocolException("Bad mods list part");
            // The count byte is checked against MaxPerPart before any entry is read, so a bad
            // count fails before any allocation.
            int count = ProtocolChecks.Count(r, MaxPerPart);
            for (int i = 0; i < count; i++) m.Mods.Add(ModEntry.Read(r));
            return m;
        }

        /// <summary>
        /// Splits a list into packets of <see cref="MaxPerPart"/>, at least one
        /// even for an empty list. A list longer than <see cref="MaxMods"/> is cut
        /// there and sets <see cref="Cut"/> on every part.
        /// </summary>
        public static List<LoadedMods> Split(IList<ModEntry> mods)
        {
            List<LoadedMods> parts = new List<LoadedMods>();
            // A list longer than MaxMods keeps only its first 128 entries, and the rest are never
            // sent.
            bool cut = mods.Count > MaxMods;
            int total = cut ? MaxMods : mods.Count;
            // This is ceiling division. 10 mods give (10 + 3) / 4 = 3 parts holding 4, 4 and 2
            // mods. 200 mods are cut to 128, giving 32 parts. An empty list still gives one part
            // with no mods, so the receiver learns the list is empty.
            int partCount = total == 0 ? 1 : (total + MaxPerPart - 1) / MaxPerPart;
            for (int p = 0; p < partCount; p++)
            {
                LoadedMods part = new LoadedMods();
                part.Part = (byte)p;
                // partCount is at most 32 here, so the byte casts never wrap.
                part.Parts = (byte)partCount;
                part.Cut = cut;
                // The i < total bound makes the last part stop short instead of reading past the
                // kept entries.
                for (int i = p * MaxPerPart; i < total && i < (p + 1) * MaxPerPart; i++)
                    part.Mods.Add(mods[i]);
                parts.Add(part);
            }
            return parts;
        }
    }

    /// <summary>
    /// What was decided about the mods received: which ones aren't approved,
    /// whether any are marked, and whether the receiver is a manager.
    /// </summary>
    public sealed class ModVerdict : Message
    {
        public override MessageType Type => MessageType.ModVerdict;
        public List<string> Names = new List<string>();
        public bool AnyMarked;
        public bool Manager;
        public int Unapproved;

        /// <summary>The protocol's cap, so a verdict on a long list isn't unreadable.</summary>
        public const int MaxNames = 12;

        public override void Write(PacketWriter w)
        {
            // Bit 1 is AnyMarked and bit 2 is Manager. Read tests only these two bits and ignores
            // the rest.
            w.WriteByte((byte)((AnyMarked ? 1 : 0) | (Manager ? 2 : 0)));
            // Unapproved carries the full count even when Names is cut to MaxNames.
            w.WriteInt32(Unapproved);
            // Names beyond the first 12 are dropped on write rather than throwing. Read rejects
            // counts over 12.
            int count = Names.Count > MaxNames ? MaxNames : Names.Count;
            w.WriteByte((byte)count);
            // These are mod names, so they share the ModEntry name cap of 40 characters.
            for (int i = 0; i < count; i++) w.WriteString(Names[i] ?? "", ModEntry.MaxNameLength);
        }

        public static ModVerdict Read(PacketReader r)
        {
            ModVerdict m = new ModVerdict();
            byte flags = r.ReadByte();
            m.AnyMarked = (flags & 1) != 0;
            m.Manager = (flags & 2) != 0;
            m.Unapproved = r.ReadInt32();
            int count = ProtocolChecks.Count(r, MaxNames);
            for (int i = 0; i < count; i++) m.Names.Add(r.ReadString(ModEntry.MaxNameLength));
            return m;
        }
    }

    /// <summary>
    /// A request for one page of the mods list.
    /// </summary>
    public sealed class ModsRequest : Message
    {
        public override MessageType Type => MessageType.ModsRequest;
        public int Offset;
        /// <summary>
        /// By default a request asks for a full page of MaxRows.
        /// </summary>
        public byte Count = MaxRows;

        /// <summary>Most rows carried in one answer.</summary>
        public const int MaxRows = 10;

        public override void Write(PacketWriter w)
        {
            w.WriteInt32(Offset);
            // Write does not check Count. A Count of 0 or over 10 goes out and is rejected by Read
            // on the other side.
            w.WriteByte(Count);
        }

        public static ModsRequest Read(PacketReader r)
        {
            ModsRequest m = new ModsRequest();
            m.Offset = r.ReadInt32();
            m.Count = r.ReadByte();
            // Read rejects a negative offset and any Count outside 1..10 before the request is
            // used.
            if (m.Offset < 0 || m.Count < 1 || m.Count > MaxRows)
                throw new ProtocolException("Bad mods list request");
            return m;
        }
    }

    /// <summary>One row of a mods page.</summary>
    public sealed class ModRow
    {
        public ModEntry Mod = new ModEntry();
        public bool Approved;

        public bool Yours;
        public int Players;
    }

    /// <summary>One page of the mods list, answering a <see cref="ModsRequest"/>.</summary>
    public sealed class ModsPage : Message
    {
        public override MessageType Type => MessageType.ModsPage;

        /// <summary>Index of the first row on this page.</summary>
        public int Offset;

        /// <summary>How many mods the whole list holds.</summary>
        public int Total;

        /// <summary>How many on the whole list are still waiting for approval.</summary>
        public int NotApproved;

        public List<ModRow> Rows = new List<ModRow>();

        public override void Write(PacketWriter w)
        {
            // The page size cap is shared with ModsRequest, so a page never carries more rows than
            // a request may ask for.
            if (Rows.Count > ModsRequest.MaxRows) throw new ProtocolException("Too many mod rows");
            w.WriteInt32(Offset);
            w.WriteInt32(Total);
            w.WriteInt32(NotApproved);
            w.WriteByte((byte)Rows.Count);
            foreach (ModRow row in Rows)
            {
                row.Mod.Write(w);
                // Bit 1 is Approved and bit 2 is Yours, matching the flags read in Read.
                w.WriteByte((byte)((row.Approved ? 1 : 0) | (row.Yours ? 2 : 0)));
                w.WriteInt32(row.Players);
            }
        }

        public static ModsPage Read(PacketReader r)
        {
            ModsPage m = new ModsPage();
            m.Offset = r.ReadInt32();
            m.Total = r.ReadInt32();
            m.NotApproved = r.ReadInt32();
            int count = ProtocolChecks.Count(r, ModsRequest.MaxRows);
            for (int i = 0; i < count; i++)
            {
                ModRow row = new ModRow();
                row.Mod = ModEntry.Read(r);
                byte f = r.ReadByte();
                row.Approved = (f & 1) != 0;
                row.Yours = (f & 2) != 0;
                row.Players = r.ReadInt32();
                m.Rows.Add(row);
            }
            return m;
        }
    }

    /// <summary>
    /// A decision to approve or unapprove the mod with this id.
    /// </summary>
    public sealed class ModMark : Message
    {
        public override MessageType Type => MessageType.ModMark;
        public string Id = "";
        public bool Approved;

        public override void Write(PacketWriter w)
        {
            // The id is capped at the same 64 characters as ModEntry.Id, so it can name any mod
            // that travels in a list.
            w.WriteString(Id ?? "", ModEntry.MaxIdLength);
            w.WriteBool(Approved);
        }

        public static ModMark Read(PacketReader r)
        {
            ModMark m = new ModMark();
            m.Id = r.ReadString(ModEntry.MaxIdLength);
            m.Approved = r.ReadBool();
            return m;
        }
    }

    public sealed class ProtocolException : Exception
    {
        public ProtocolException(string message) : base(message) { }
    }

    /// <summary>Explicit little-endian encoding with explicit bounds and limits.</summary>
    public sealed class PacketWriter
    {
        private byte[] _data;
        private int _length;

        public PacketWriter(int capacity = 128)
        {
            _data = new byte[capacity];
        }

        public int Length => _length;
        /// <summary>
        /// Data is the whole backing buffer, including the unused tail past Length. Use Length or
        /// ToArray to get only the written bytes.
        /// </summary>
        public byte[] Data => _data;

        /// <summary>
        /// The buffer and its capacity are kept, and only the length goes back to 0.
        /// </summary>
        public void Reset() => _length = 0;

        public byte[] ToArray()
        {
            byte[] copy = new byte[_length];
            Buffer.BlockCopy(_data, 0, copy, 0, _length);
            return copy;
        }

        private void Ensure(int extra)
        {
            int required = _length + extra;
            if (required <= _data.Length) return;
            // Capacity doubles until the request fits. With 120 of 128 bytes used, a 16-byte write
            // needs 136, so capacity grows to 256. The Max with 1 keeps a capacity-0 writer from
            // doubling 0 forever.
            int capacity = Math.Max(_data.Length * 2, 1);
            while (capacity < required) capacity *= 2;
            Array.Resize(ref _data, capacity);
        }

        public void WriteByte(byte value)
        {
            Ensure(1);
            _data[_length++] = value;
        }

        public void WriteBool(bool value) => WriteByte(value ? (byte)1 : (byte)0);

        public void WriteUInt16(ushort value)
        {
            Ensure(2);
            // The low byte goes first, matching ReadUInt16.
            _data[_length++] = (byte)value;
            _data[_length++] = (byte)(value >> 8);
        }

        public void WriteUInt32(uint value)
        {
            Ensure(4);
            for (int i = 0; i < 4; i++)
            {
                _data[_length++] = (byte)(value >> (8 * i));
            }
        }

        /// <summary>
        /// unchecked reinterprets the sign bit, so -1 goes out as FF FF FF FF and ReadInt32 turns
        /// it back into -1.
        /// </summary>
        public void WriteInt32(int value) => WriteUInt32(unchecked((uint)value));

        public void WriteInt64(long value)
        {
            Ensure(8);
            ulong value64 = unchecked((ulong)value);
            for (int i = 0; i < 8; i++)
            {
                _data[_length++] = (byte)(value64 >> (8 * i));
            }
        }

        public void WriteFloat(float value)
        {
            var bits = new FloatBits();
            bits.Float = value;
            WriteUInt32(bits.Bits);
        }

        public void WriteGuid(Guid value)
        {
            // Guid.ToByteArray and the Guid(byte[]) constructor in ReadGuid use the same byte
            // layout, so a value round-trips exactly.
            byte[] bytes = value.ToByteArray();
            Ensure(16);
            Buffer.BlockCopy(bytes, 0, _data, _length, 16);
            _length += 16;
        }

        public void WriteFixedBytes(byte[] value, int count)
        {
            // A null or wrongly sized array throws before anything is written, so the packet is
            // never left half-filled.
            if (value == null || value.Length != count)
            {
                throw new ProtocolException("Fixed byte field has wrong length");
            }
            Ensure(count);
            Buffer.BlockCopy(value, 0, _data, _length, count);
            _length += count;
        }

        /// <summary>Writes a length-prefixed UTF-8 string bounded by maxChars.</summary>
        public void WriteString(string value, int maxChars)
        {
            if (value == null) value = string.Empty;
            // maxChars counts UTF-16 characters, not bytes. UTF-8 takes at most 3 bytes per such
            // character, so 500 characters need at most 1500 bytes.
            if (value.Length > maxChars) value = value.Substring(0, maxChars);
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            // The prefix is the UTF-8 byte count, not the character count.
            WriteUInt16((ushort)bytes.Length);
            Ensure(bytes.Length);
            Buffer.BlockCopy(bytes, 0, _data, _length, bytes.Length);
            _length += bytes.Length;
        }
    }

    /// <summary>Bounds-checked little-endian decoding.</summary>
    public sealed class PacketReader
    {
        private readonly byte[] _data;
        private readonly int _end;
        private int _position;

        public PacketReader(byte[] data, int offset, int count)
        {
            // The offset + count check keeps every read inside the given slice. Remaining is
            // measured against that slice's end, not the array's end.
            if (data == null || offset < 0 || count < 0 || offset + count > data.Length)
            {
                throw new ProtocolException("Invalid packet bounds");
            }
            _data = data;
            _position = offset;
            _end = offset + count;
        }

        public int Remaining => _end - _position;

        private void Need(int count)
        {
            // A negative count fails here too, so ReadFixedBytes(-1) throws instead of creating a
            // negative-sized array.
            if (count < 0 || _end - _position < count)
            {
                throw new ProtocolException("Packet truncated");
            }
        }

        public byte ReadByte()
        {
            Need(1);
            return _data[_position++];
        }

        public bool ReadBool() => ReadByte() != 0;

        public ushort ReadUInt16()
        {
            Need(2);
            // The low byte comes first, so the bytes 0x34 0x12 read as 0x1234.
            ushort value = (ushort)(_data[_position] | (_data[_position + 1] << 8));
            _position += 2;
            return value;
        }

        public uint ReadUInt32()
        {
            Need(4);
            uint value = 0;
            for (int i = 0; i < 4; i++)
            {
                value |= (uint)_data[_position + i] << (8 * i);
            }
            _position += 4;
            return value;
        }

        public int ReadInt32() => unchecked((int)ReadUInt32());

        public long ReadInt64()
        {
            Need(8);
            ulong value = 0;
            for (int i = 0; i < 8; i++)
            {
                value |= (ulong)_data[_position + i] << (8 * i);
            }
            _position += 8;
            return unchecked((long)value);
        }

        public float ReadFloat()
        {
            var bits = new FloatBits();
            bits.Bits = ReadUInt32();
            return bits.Float;
        }

        /// <summary>Reads a float and rejects NaN/Infinity.</summary>
        public float ReadFiniteFloat()
        {
            float value = ReadFloat();
            if (Single.IsNaN(value) || Single.IsInfinity(value))
            {
                throw new ProtocolException("Non-finite float");
            }
            return value;
        }

        public Guid ReadGuid()
        {
            Need(16);
            var bytes = new byte[16];
            Buffer.BlockCopy(_data, _position, bytes, 0, 16);
            _position += 16;
            // The Guid(byte[]) constructor matches the ToByteArray layout used in WriteGuid.
            return new Guid(bytes);
        }

        public byte[] ReadFixedBytes(int count)
        {
            Need(count);
            var value = new byte[count];
            Buffer.BlockCopy(_data, _position, value, 0, count);
            _position += count;
            return value;
        }

        /// <summary>Reads a length-prefixed UTF-8 string and enforces maxChars after decoding.</summary>
        public string ReadString(int maxChars)
        {
            int byteLength = ReadUInt16();
            // UTF-8 can expand lengths, but enforce a reasonable overall byte budget per field.
            if (byteLength > maxChars * 3) throw new ProtocolException("String too long");
            Need(byteLength);
            string value = Encoding.UTF8.GetString(_data, _position, byteLength);
            _position += byteLength;
            // The character cap is checked again after decoding, because 72 bytes could decode to
            // more than 24 characters. The position has already moved past the string when this
            // throws.
            if (value.Length > maxChars) throw new ProtocolException("String too long");
            return value;
        }
    }

    internal static class ProtocolChecks
    {
        public static MatchMode Mode(byte value)
        {
            // Only modes 0, 1 and 2 are accepted. Any other byte fails the packet instead of
            // becoming an undefined enum value.
            if (value > 2) throw new ProtocolException("Unknown match mode");
            return (MatchMode)value;
        }

        public static MatchMode LobbyMode(byte value)
        {
            // A lobby accepts only modes 0 and 1. Mode 2 passes Mode but is rejected here.
            if (value != 0 && value != 1) throw new ProtocolException("Unknown lobby mode");
            return (MatchMode)value;
        }

        public static RacerStatus Status(byte value)
        {
            // Status values 0 through 6 are accepted.
            if (value > 6) throw new ProtocolException("Unknown player status");
            return (RacerStatus)value;
        }

        public static int Count(PacketReader r, int max)
        {
            byte value = r.ReadByte();
            // The count is a single byte, so a max of 255 or more would never reject anything.
            if (value > max) throw new ProtocolException("Too many entries");
            return value;
        }
    }

    /// <summary>
    /// One member of a lobby, as the lobby state lists them.
    /// </summary>
    public sealed class LobbyMember
    {
        public String Name = "";
        public Int32 Rating;
        public Boolean Host;
        public Boolean Racing;
    }

    /// <summary>The lobby as one client sees it.</summary>
    public sealed class LobbyState : Message
    {
        public override MessageType Type => MessageType.LobbyState;
        public UInt32 LobbyId;
        public MatchMode Mode;

        /// <summary>Which rules every match running in this lobby plays.</summary>
        public MatchRules Rules;
        public Int32 MaxPlayers;
        public Boolean YouAreHost;
        public Boolean Racing;
        public Int32 ExpiresInSeconds = -1;
        public Boolean AllowUnapproved;
        public List<LobbyMember> Members = new List<LobbyMember>();
        public Byte Segment;
        public Boolean OptionsKnown;
        public Boolean LetLastFinish = true;

        public override void Write(PacketWriter w)
        {
            w.WriteUInt32(LobbyId);
            w.WriteByte((Byte)Mode);
            w.WriteByte((Byte)Rules);
            // MaxPlayers goes out as one byte and is read back as 0 to 255.
            w.WriteByte((Byte)MaxPlayers);
            w.WriteBool(YouAreHost);
            w.WriteBool(Racing);
            w.WriteInt32(ExpiresInSeconds);
            w.WriteBool(AllowUnapproved);

            // The cap of 15 matches the Count in Read. The writer throws before the count
            // byte is written, so the reader never sees an oversized list.
            if (Members.Count > ProtocolConstants.MaxPartyPlayers) throw new ProtocolException("Too many lobby members");
            w.WriteByte((Byte)Members.Count);
            foreach (LobbyMember m in Members)
            {
                w.WriteString(m.Name, ProtocolConstants.MaxNameLength);
                w.WriteInt32(m.Rating);
                w.WriteBool(m.Host);
                w.WriteBool(m.Racing);
            }
            // The match's current segment rides one byte past the member list, so an
            // old client reads every field it knows and never reaches it.
            if (Segment != 0 || OptionsKnown) w.WriteByte(Segment);
            // And the options one byte past that, for the same reason: an old client
            // stops after the segment, and a new one finding them absent keeps its own
            // last word instead of clearing it.
            if (OptionsKnown) w.WriteByte((byte)(LetLastFinish ? 1 : 0));
        }

        public static LobbyState Read(PacketReader r)
        {
            LobbyState m = new LobbyState();
            m.LobbyId = r.ReadUInt32();
            m.Mode = ProtocolChecks.LobbyMode(r.ReadByte());
            // Only the low four bits of the rules byte are kept, so anything set in the upper bits
            // is ignored.
            m.Rules = (MatchRules)(r.ReadByte() & 0x0f);
            m.MaxPlayers = r.ReadByte();
            m.YouAreHost = r.ReadBool();
            m.Racing = r.ReadBool();
            m.ExpiresInSeconds = r.ReadInt32();
            m.AllowUnapproved = r.ReadBool();

            int count = ProtocolChecks.Count(r, ProtocolConstants.MaxPartyPlayers);
            for (int i = 0; i < count; i++)
            {
                LobbyMember member = new LobbyMember();
                member.Name = r.ReadString(ProtocolConstants.MaxNameLength);
                member.Rating = r.ReadInt32();
                member.Host = r.ReadBool();
                member.Racing = r.ReadBool();
                m.Members.Add(member);
            }
            // The segment is read before the options check, which keeps the trailing bytes in the
            // same order the writer uses.
            m.Segment = r.Remaining > 0 ? r.ReadByte() : (byte)0;
            if (r.Remaining > 0)
            {
                // OptionsKnown comes from the byte being present, not from its value, so
                // LetLastFinish keeps its default of true when the byte is absent.
                m.OptionsKnown = true;
                m.LetLastFinish = (r.ReadByte() & 1) != 0;
            }
            return m;
        }
    }

    public sealed class LobbyStart : Message
    {
        public override MessageType Type => MessageType.LobbyStart;

        public override void Write(PacketWriter w)
        {
        }

        public static LobbyStart Read(PacketReader r) => new LobbyStart();
    }

    /// <summary>
    /// The player is ready to start the match.
    /// </summary>
    public sealed class PlayerReady : Message
    {
        public override MessageType Type => MessageType.PlayerReady;
        public Guid MatchId;

        public override void Write(PacketWriter w) => w.WriteGuid(MatchId);

        public static PlayerReady Read(PacketReader r) => new PlayerReady { MatchId = r.ReadGuid() };
    }

    // ---------------------------------------------------------------- matches

    /// <summary>One player as the match sees them. <see cref="Racer"/> is the
    /// player's slot in the match.</summary>
    public sealed class RosterEntry
    {
        public Byte Racer;
        public String Name = "";
        public Int32 Rating;
        public RacerStatus Status;

        /// <summary>The finish time, where the status carries one.</summary>
        public Int32 TimeMs = -1;
    }

    public sealed class MatchRoster : Message
    {
        public override MessageType Type => MessageType.MatchRoster;
        public Guid MatchId;
        public Byte YourRacer;
        public Int32 ReadySecondsLeft = -1;
        public List<RosterEntry> Racers = new List<RosterEntry>();

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            w.WriteByte(YourRacer);
            w.WriteInt32(ReadySecondsLeft);
            // The cap of 15 matches the Count in Read.
            if (Racers.Count > ProtocolConstants.MaxPartyPlayers) throw new ProtocolException("Too many players");
            w.WriteByte((Byte)Racers.Count);
            foreach (RosterEntry entry in Racers)
            {
                w.WriteByte(entry.Racer);
                w.WriteString(entry.Name, ProtocolConstants.MaxNameLength);
                w.WriteInt32(entry.Rating);
                w.WriteByte((Byte)entry.Status);
                w.WriteInt32(entry.TimeMs);
            }
        }

        public static MatchRoster Read(PacketReader r)
        {
            MatchRoster m = new MatchRoster();
            m.MatchId = r.ReadGuid();
            m.YourRacer = r.ReadByte();
            m.ReadySecondsLeft = r.ReadInt32();
            int count = ProtocolChecks.Count(r, ProtocolConstants.MaxPartyPlayers);
            for (int i = 0; i < count; i++)
            {
                RosterEntry e = new RosterEntry();
                e.Racer = r.ReadByte();
                e.Name = r.ReadString(ProtocolConstants.MaxNameLength);
                e.Rating = r.ReadInt32();
                e.Status = ProtocolChecks.Status(r.ReadByte());
                e.TimeMs = r.ReadInt32();
                m.Racers.Add(e);
            }
            return m;
        }

        public RosterEntry Find(int racer)
        {
            // This returns the first entry with that slot, or null when no entry has it.
            foreach (RosterEntry e in Racers) if (e.Racer == racer) return e;
            return null;
        }
    }

    public sealed class Standing
    {
        public Byte Racer;
        public String Name = "";
        public Int32 Place;
        public RacerStatus Status;
        public Int32 TimeMs = -1;

        /// <summary>
        /// Number of levels reached.
        /// </summary>
        public Int32 Levels;

        /// <summary>What stopped a racer who never finished. Empty where nothing
        /// was recorded.</summary>
        public String Note = "";

        /// <summary>Writes the list <see cref="MatchResult"/> ends with, after the
        /// rating.</summary>
        internal static void WriteList(PacketWriter w, List<Standing> list)
        {
            // A null list is written as zero standings, and ReadList then returns an empty list,
            // not null.
            int count = list == null ? 0 : list.Count;
            if (count > ProtocolConstants.MaxPartyPlayers) throw new ProtocolException("Too many standings");
            w.WriteByte((Byte)count);
            for (int i = 0; i < count; i++)
            {
                Standing s = list[i];
                w.WriteByte(s.Racer);
                w.WriteString(s.Name, ProtocolConstants.MaxNameLength);
                // Place is one byte on the wire, unlike its Int32 field.
                w.WriteByte((Byte)s.Place);
                w.WriteByte((Byte)s.Status);
                w.WriteInt32(s.TimeMs);
                w.WriteInt32(s.Levels);
                w.WriteString(s.Note, ProtocolConstants.MaxDeathTextLength);
            }
        }

        internal static List<Standing> ReadList(PacketReader r)
        {
            int count = ProtocolChecks.Count(r, ProtocolConstants.MaxPartyPlayers);
            // count is already capped at 15, so the preallocation is bounded.
            var list = new List<Standing>(count);
            for (int i = 0; i < count; i++)
            {
                Standing s = new Standing();
                s.Racer = r.ReadByte();
                s.Name = r.ReadString(ProtocolConstants.MaxNameLength);
                s.Place = r.ReadByte();
                s.Status = ProtocolChecks.Status(r.ReadByte());
                s.TimeMs = r.ReadInt32();
                s.Levels = r.ReadInt32();
                s.Note = r.ReadString(ProtocolConstants.MaxDeathTextLength);
                list.Add(s);
            }
            return list;
        }
    }
}
