/*
 * Defines the race messages: the world-ready report, the start time and countdown, racer position,
 * splits, new attempts and finishes. Each is a Message whose Write and static Read list fields in
 * the same order. StateMessage and FinishMessage hold a shared layout in one Write plus a
 * protected ReadBody, which a subclass's Read calls on a fresh instance before reading any fields
 * of its own. The Racer byte of the opponent forms goes first in OpponentSplit and OpponentAttempt
 * but last in OpponentState, after the shared state body.
 */
using System;

namespace WKRace.Protocol
{
    // The race itself: the start, positions, splits, attempts and finishes. Each Player* message
    // the server takes in goes on to the others as its Opponent* form, tagged with the racer slot.

    /// <summary>The racer's game has built the match's world.</summary>
    public sealed class MatchReady : Message
    {
        public Guid MatchId;
        /// <summary>
        /// Unsigned and read back with ReadUInt32, so the full 32-bit range comes back unchanged.
        /// </summary>
        public uint WorldHash;
        public int LevelCount;
        public override MessageType Type { get { return MessageType.MatchReady; } }

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            w.WriteUInt32(WorldHash);
            w.WriteInt32(LevelCount);
        }

        public static MatchReady Read(PacketReader r)
        {
            // Guid, then hash, then level count, the same order Write uses.
            return new MatchReady { MatchId = r.ReadGuid(), WorldHash = r.ReadUInt32(), LevelCount = r.ReadInt32() };
        }
    }

    public sealed class MatchStart : Message
    {
        public Guid MatchId;
        /// <summary>The server time, in Unix milliseconds, at which the race goes.</summary>
        public long GoServerTimeMs;
        public override MessageType Type { get { return MessageType.MatchStart; } }

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            // Sent as 64 bits because Unix milliseconds have long passed the Int32 maximum of
            // about 2.1 billion.
            w.WriteInt64(GoServerTimeMs);
        }

        public static MatchStart Read(PacketReader r)
        {
            return new MatchStart { MatchId = r.ReadGuid(), GoServerTimeMs = r.ReadInt64() };
        }
    }

    /// <summary>The time left to GO!, relative to sending.</summary>
    public sealed class StartCountdown : Message
    {
        public Guid MatchId;
        /// <summary>
        /// Relative to sending, unlike MatchStart's absolute server time, so it does not depend on
        /// the two clocks agreeing.
        /// </summary>
        public int MsUntilGo;
        public override MessageType Type { get { return MessageType.StartCountdown; } }

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            w.WriteInt32(MsUntilGo);
        }

        public static StartCountdown Read(PacketReader r)
        {
            // Guid first, then the millisecond count, matching Write.
            return new StartCountdown { MatchId = r.ReadGuid(), MsUntilGo = r.ReadInt32() };
        }
    }

    /// <summary>
    /// Where a racer is: the view, the held points of both hands and the flags that say which of
    /// them count. Floats are read back through ReadFiniteFloat.
    /// </summary>
    public abstract class StateMessage : Message
    {
        public float X, Y, Z;
        public float Yaw, Pitch;
        public float LeftX, LeftY, LeftZ;
        public float RightX, RightY, RightZ;
        public StateFlags Flags;
        public int Attempt;
        public int RaceTimeMs;

        public override void Write(PacketWriter w)
        {
            w.WriteFloat(X); w.WriteFloat(Y); w.WriteFloat(Z);
            w.WriteFloat(Yaw); w.WriteFloat(Pitch);
            w.WriteFloat(LeftX); w.WriteFloat(LeftY); w.WriteFloat(LeftZ);
            w.WriteFloat(RightX); w.WriteFloat(RightY); w.WriteFloat(RightZ);
            // Flags is cut to one byte, so only its low eight bits travel.
            w.WriteByte((byte)Flags);
            w.WriteInt32(Attempt);
            w.WriteInt32(RaceTimeMs);
        }

        /// <summary>
        /// Protected so that only a subclass's Read fills a new instance; fields must be read in
        /// exactly the order Write emits them: eleven floats, the flags byte, Attempt, then
        /// RaceTimeMs.
        /// </summary>
        protected void ReadBody(PacketReader r)
        {
            X = r.ReadFiniteFloat(); Y = r.ReadFiniteFloat(); Z = r.ReadFiniteFloat();
            Yaw = r.ReadFiniteFloat(); Pitch = r.ReadFiniteFloat();
            LeftX = r.ReadFiniteFloat(); LeftY = r.ReadFiniteFloat(); LeftZ = r.ReadFiniteFloat();
            RightX = r.ReadFiniteFloat(); RightY = r.ReadFiniteFloat(); RightZ = r.ReadFiniteFloat();
            // The flags come back as a plain byte cast, with no check on which bits are set.
            Flags = (StateFlags)r.ReadByte();
            Attempt = r.ReadInt32();
            RaceTimeMs = r.ReadInt32();
        }

        /// <summary>
        /// Copies every state field between any two StateMessage kinds, such as a PlayerState into
        /// an OpponentState, but leaves a subclass's own fields such as Racer as they were.
        /// </summary>
        public void CopyFrom(StateMessage s)
        {
            X = s.X; Y = s.Y; Z = s.Z;
            Yaw = s.Yaw; Pitch = s.Pitch;
            LeftX = s.LeftX; LeftY = s.LeftY; LeftZ = s.LeftZ;
            RightX = s.RightX; RightY = s.RightY; RightZ = s.RightZ;
            Flags = s.Flags;
            Attempt = s.Attempt;
            RaceTimeMs = s.RaceTimeMs;
        }
    }

    public sealed class PlayerState : StateMessage
    {
        public override MessageType Type { get { return MessageType.PlayerState; } }

        public static PlayerState Read(PacketReader r)
        {
            var m = new PlayerState();
            // PlayerState adds nothing, so its body is exactly the shared state layout.
            m.ReadBody(r);
            return m;
        }
    }

    /// <summary>Same layout as StateMessage plus the racer slot, as OpponentFinished is.</summary>
    public sealed class OpponentState : StateMessage
    {
        public byte Racer;
        public override MessageType Type { get { return MessageType.OpponentState; } }

        public override void Write(PacketWriter w)
        {
            // The shared body goes first and Racer last, so Racer is the final byte of the message
            // and Read must take it after ReadBody.
            base.Write(w);
            w.WriteByte(Racer);
        }

        public static OpponentState Read(PacketReader r)
        {
            var m = new OpponentState();
            m.ReadBody(r);
            m.Racer = r.ReadByte();
            return m;
        }
    }

    public sealed class SplitReached : Message
    {
        public int Attempt;
        public int Index;
        /// <summary>
        /// Both strings start empty, so a fresh instance never hands Write a null.
        /// </summary>
        public string Level = "";
        public string Region = "";
        public int RaceTimeMs;
        public override MessageType Type { get { return MessageType.SplitReached; } }

        public override void Write(PacketWriter w)
        {
            w.WriteInt32(Attempt);
            w.WriteInt32(Index);
            // Level and Region share one length cap, and Read applies the same cap.
            w.WriteString(Level, ProtocolConstants.MaxLevelNameLength);
            w.WriteString(Region, ProtocolConstants.MaxLevelNameLength);
            w.WriteInt32(RaceTimeMs);
        }

        public static SplitReached Read(PacketReader r)
        {
            return new SplitReached
            {
                Attempt = r.ReadInt32(), Index = r.ReadInt32(), Level = r.ReadString(ProtocolConstants.MaxLevelNameLength),
                Region = r.ReadString(ProtocolConstants.MaxLevelNameLength), RaceTimeMs = r.ReadInt32(),
            };
        }
    }

    public sealed class OpponentSplit : Message
    {
        public byte Racer;
        public int Attempt;
        public int Index;
        public string Level = "";
        public string Region = "";
        public int RaceTimeMs;
        public override MessageType Type { get { return MessageType.OpponentSplit; } }

        public override void Write(PacketWriter w)
        {
            // Here Racer leads the body, unlike OpponentState where it trails.
            w.WriteByte(Racer);
            w.WriteInt32(Attempt);
            w.WriteInt32(Index);
            w.WriteString(Level, ProtocolConstants.MaxLevelNameLength);
            w.WriteString(Region, ProtocolConstants.MaxLevelNameLength);
            w.WriteInt32(RaceTimeMs);
        }

        public static OpponentSplit Read(PacketReader r)
        {
            return new OpponentSplit
            {
                Racer = r.ReadByte(), Attempt = r.ReadInt32(), Index = r.ReadInt32(),
                Level = r.ReadString(ProtocolConstants.MaxLevelNameLength),
                Region = r.ReadString(ProtocolConstants.MaxLevelNameLength), RaceTimeMs = r.ReadInt32(),
            };
        }
    }

    /// <summary>The racer started over; RaceTimeMs is when.</summary>
    public sealed class AttemptStarted : Message
    {
        public int Attempt;
        public int RaceTimeMs;
        public override MessageType Type { get { return MessageType.AttemptStarted; } }

        public override void Write(PacketWriter w)
        {
            w.WriteInt32(Attempt);
            w.WriteInt32(RaceTimeMs);
        }

        public static AttemptStarted Read(PacketReader r)
        {
            return new AttemptStarted { Attempt = r.ReadInt32(), RaceTimeMs = r.ReadInt32() };
        }
    }

    public sealed class OpponentAttempt : Message
    {
        public byte Racer;
        public int Attempt;
        public int RaceTimeMs;
        public override MessageType Type { get { return MessageType.OpponentAttempt; } }

        public override void Write(PacketWriter w)
        {
            // Racer first, then the same two ints AttemptStarted carries.
            w.WriteByte(Racer);
            w.WriteInt32(Attempt);
            w.WriteInt32(RaceTimeMs);
        }

        public static OpponentAttempt Read(PacketReader r)
        {
            return new OpponentAttempt { Racer = r.ReadByte(), Attempt = r.ReadInt32(), RaceTimeMs = r.ReadInt32() };
        }
    }

    /// <summary>A finish: which attempt and its race time. OpponentFinished adds the racer slot.</summary>
    public abstract class FinishMessage : Message
    {
        /// <summary>
        /// The shared finish layout is Attempt then RaceTimeMs, and ReadBody takes them back in
        /// that order.
        /// </summary>
        public int Attempt;
        public int RaceTimeMs;

        public override void Write(PacketWriter w)
        {
            w.WriteInt32(Attempt);
            w.WriteInt32(RaceTimeMs);
        }

        protected void ReadBody(PacketReader r)
        {
            Attempt = r.ReadInt32();
            RaceTimeMs = r.ReadInt32();
        }
    }

    /// <summary>
    /// Derives straight from Message and repeats the finish layout of Attempt and RaceTimeMs, then
    /// appends RealTimeMs and a Cheated flag.
    /// </summary>
    public sealed class PlayerFinished : Message
    {
        public int Attempt;
        public int RaceTimeMs;
        /// <summary>The run's real time beside the game timer's RaceTimeMs; -1 when the sender has none.</summary>
        public int RealTimeMs = -1;
        public bool Cheated;
        public override MessageType Type { get { return MessageType.PlayerFinished; } }

        public override void Write(PacketWriter w)
        {
            w.WriteInt32(Attempt);
            w.WriteInt32(RaceTimeMs);
            w.WriteInt32(RealTimeMs);
            w.WriteBool(Cheated);
        }

        public static PlayerFinished Read(PacketReader r)
        {
            // Read overwrites the -1 default with whatever was sent, so a sent -1 comes back as
            // -1.
            return new PlayerFinished { Attempt = r.ReadInt32(), RaceTimeMs = r.ReadInt32(), RealTimeMs = r.ReadInt32(), Cheated = r.ReadBool() };
        }
    }
}
