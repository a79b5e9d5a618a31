using System;
using System.Collections.Generic;

namespace WKRace.Protocol
{
    // Spectating: a client asks to watch a match, the server answers with the match's start (or an end with a
    // reason), keeps the racers informed of how many are watching, and the client says when it stops.

    public sealed class SpectateRequest : Message
    {
        /// <summary>
        /// Tag is written and read as it stands; nothing here interprets it.
        /// </summary>
        public uint Tag;
        public uint LobbyId;
        public Guid OwnMatch;

        public override MessageType Type => MessageType.SpectateRequest;

        public override void Write(PacketWriter w)
        {
            w.WriteUInt32(Tag);
            w.WriteUInt32(LobbyId);
            w.WriteGuid(OwnMatch);
        }

        public static SpectateRequest Read(PacketReader r) => new SpectateRequest
        {
            Tag = r.ReadUInt32(),
            LobbyId = r.ReadUInt32(),
            OwnMatch = r.ReadGuid()
        };
    }

    public sealed class SpectateStart : Message
    {
        public Guid MatchId;
        public int Seed;
        public MatchMode Mode;
        public MatchRules Rules;
        public bool Ranked;
        public bool Competitive = true;
        public byte Segment;
        public long GoServerTimeMs;
        public byte WatchRacer;
        public List<string> Bans = new List<string>();
        public bool Own;

        public override MessageType Type => MessageType.SpectateStart;

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            w.WriteInt32(Seed);
            w.WriteByte((byte)Mode);
            w.WriteByte((byte)Rules);
            w.WriteBool(Ranked);
            w.WriteBool(Competitive);
            w.WriteByte(Segment);
            w.WriteInt64(GoServerTimeMs);
            w.WriteByte(WatchRacer);
            // Ban names are written at most 48 characters long; Read has to use the same limit or the remaining fields
            // will be read from the wrong offset.
            BanLists.Write(w, Bans, ProtocolConstants.MaxItemNameLength);
            // Own comes last on the wire; the field order here and in Read must match exactly.
            w.WriteBool(Own);
        }

        public static SpectateStart Read(PacketReader r) => new SpectateStart
        {
            MatchId = r.ReadGuid(),
            Seed = r.ReadInt32(),
            Mode = (MatchMode)r.ReadByte(),
            Rules = (MatchRules)(r.ReadByte() & 15),
            Ranked = r.ReadBool(),
            Competitive = r.ReadBool(),
            Segment = r.ReadByte(),
            GoServerTimeMs = r.ReadInt64(),
            WatchRacer = r.ReadByte(),
            Bans = BanLists.Read(r, ProtocolConstants.MaxItemNameLength),
            Own = r.ReadBool()
        };
    }

    public sealed class SpectateStop : Message
    {
        public override MessageType Type => MessageType.SpectateStop;

        public override void Write(PacketWriter w) { }

        public static SpectateStop Read(PacketReader r) => new SpectateStop();
    }

    public sealed class SpectateEnd : Message
    {
        public Guid MatchId;
        public string Reason = "";

        public override MessageType Type => MessageType.SpectateEnd;

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            // The reason is capped at 200 characters on both write and read.
            w.WriteString(Reason, ProtocolConstants.MaxTextLength);
        }

        public static SpectateEnd Read(PacketReader r) => new SpectateEnd
        {
            MatchId = r.ReadGuid(),
            Reason = r.ReadString(ProtocolConstants.MaxTextLength)
        };
    }

    // How many clients have this match open to watch it.
    public sealed class SpectatorCount : Message
    {
        public Guid MatchId;
        /// <summary>
        /// The count is a ushort, so it is limited to 65535.
        /// </summary>
        public ushort Count;

        public override MessageType Type => MessageType.SpectatorCount;

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            w.WriteUInt16(Count);
        }

        public static SpectatorCount Read(PacketReader r) => new SpectatorCount
        {
            MatchId = r.ReadGuid(),
            Count = r.ReadUInt16()
        };
    }
}
