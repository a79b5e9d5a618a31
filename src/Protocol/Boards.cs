/*
 * Leaderboard and replay messages, each pairing a Write that emits its fields in a fixed order
 * with a static Read that must consume them in exactly that order. A client asks for a ranking
 * page with BoardRequest and gets a BoardPage of rows back. A replay is named by board and rank in
 * ReplayRequest and travels as numbered ReplayChunk pieces, while BoardNote reports a finished
 * run. Every Read passes the board byte through BoardChecks.Kind, so an unknown board rejects the
 * whole packet with ProtocolException. Row counts and string and byte lengths are capped by shared
 * constants on both ends.
 */
using System.Collections.Generic;

namespace WKRace.Protocol
{
    // Rankings. Client asks for a page, optionally narrowed by a search; server answers with
    // the rows and where the requesting player stands.
    public sealed class BoardRequest : Message
    {
        public override MessageType Type => MessageType.BoardRequest;
        /// <summary>
        /// Shared cap on rows per page; BoardPage enforces it in both its Write and its Read.
        /// </summary>
        public const int MaxRows = 15;
        public const int MaxSearchLength = 24;
        public BoardKind Board;
        public int Offset;
        /// <summary>
        /// Default page size, sent as a single byte, so any value from 0 to 255 can go on the wire.
        /// </summary>
        public byte Count = 12;
        // Empty is everything.
        public string Search = "";
        // Opens the page on the requester's own place.
        public bool FindMe;

        /// <summary>
        /// The order of these writes is the wire format and must match the order in Read below.
        /// </summary>
        public override void Write(PacketWriter w)
        {
            w.WriteByte((byte)Board);
            w.WriteInt32(Offset);
            w.WriteByte(Count);
            // A null search goes out as an empty string, which by the field's rule means no
            // narrowing.
            w.WriteString(Search ?? "", MaxSearchLength);
            w.WriteBool(FindMe);
        }

        public static BoardRequest Read(PacketReader r)
        {
            return new BoardRequest
            {
                Board = BoardChecks.Kind(r.ReadByte()),
                Offset = r.ReadInt32(),
                Count = r.ReadByte(),
                Search = r.ReadString(MaxSearchLength),
                FindMe = r.ReadBool(),
            };
        }
    }

    public sealed class BoardRow
    {
        public const int MaxDetailLength = 32;
        public int Rank;
        public string Name = "";
        public int Value;
        public string Detail = "";
        // Whether the server holds a replay for this row.
        public bool Replay;
        // Marks the requesting player's own place.
        public bool You;
    }

    public sealed class BoardPage : Message
    {
        public override MessageType Type => MessageType.BoardPage;
        public BoardKind Board;
        public int Offset;
        public int Total;
        public int YourRank;
        // Echoed back so the client can tell whether this page is still the one it wants.
        public string Search = "";
        public List<BoardRow> Rows = new List<BoardRow>();

        public override void Write(PacketWriter w)
        {
            // Checked before any field is written, and the cap also keeps the row count within the
            // single count byte written below.
            if (Rows.Count > BoardRequest.MaxRows) throw new ProtocolException("Too many board rows");
            w.WriteByte((byte)Board);
            w.WriteInt32(Offset);
            w.WriteInt32(Total);
            w.WriteInt32(YourRank);
            w.WriteString(Search ?? "", BoardRequest.MaxSearchLength);
            // With at most 15 rows, this cast to byte never truncates.
            w.WriteByte((byte)Rows.Count);
            foreach (var row in Rows)
            {
                w.WriteInt32(row.Rank);
                w.WriteString(row.Name ?? "", ProtocolConstants.MaxNameLength);
                w.WriteInt32(row.Value);
                w.WriteString(row.Detail ?? "", BoardRow.MaxDetailLength);
                // Both booleans are packed into one byte, with bit 0 for Replay and bit 1 for You,
                // so a row with both set sends 3 and a row with neither sends 0.
                w.WriteByte((byte)((row.Replay ? 1 : 0) | (row.You ? 2 : 0)));
            }
        }

        public static BoardPage Read(PacketReader r)
        {
            var msg = new BoardPage
            {
                Board = BoardChecks.Kind(r.ReadByte()),
                Offset = r.ReadInt32(),
                Total = r.ReadInt32(),
                YourRank = r.ReadInt32(),
                Search = r.ReadString(BoardRequest.MaxSearchLength),
            };
            var n = r.ReadByte();
            // Checked before the loop, so a bogus count cannot make the reader consume more than
            // 15 rows.
            if (n > BoardRequest.MaxRows) throw new ProtocolException("Too many board rows");
            for (int i = 0; i < n; i++)
            {
                var row = new BoardRow { Rank = r.ReadInt32(), Name = r.ReadString(ProtocolConstants.MaxNameLength), Value = r.ReadInt32(), Detail = r.ReadString(BoardRow.MaxDetailLength) };
                // Only the two low bits are looked at; any other bits in the flag byte are
                // ignored.
                var flags = r.ReadByte();
                row.Replay = (flags & 1) != 0;
                row.You = (flags & 2) != 0;
                msg.Rows.Add(row);
            }
            return msg;
        }
    }

    // Asking for a run's replay, identified by its board and rank.
    public sealed class ReplayRequest : Message
    {
        public override MessageType Type => MessageType.ReplayRequest;
        public BoardKind Board;
        public int Rank;

        public override void Write(PacketWriter w)
        {
            w.WriteByte((byte)Board);
            w.WriteInt32(Rank);
        }

        public static ReplayRequest Read(PacketReader r)
        {
            return new ReplayRequest { Board = BoardChecks.Kind(r.ReadByte()), Rank = r.ReadInt32() };
        }
    }

    // One piece of a replay. A piece carries its index and the count, which is all reassembly needs.
    public sealed class ReplayChunk : Message
    {
        public override MessageType Type => MessageType.ReplayChunk;
        public const int MaxBytes = 1800;
        public const int MaxChunks = 4000;

        public BoardKind Board;
        public int Rank;
        public ushort Index;
        public ushort Count;
        public byte[] Bytes = new byte[0];

        public override void Write(PacketWriter w)
        {
            // Refused before any field is written, which also keeps the length within the 16-bit
            // prefix below.
            if (Bytes.Length > MaxBytes) throw new ProtocolException("Replay piece too large");
            w.WriteByte((byte)Board);
            w.WriteInt32(Rank);
            w.WriteUInt16(Index);
            w.WriteUInt16(Count);
            // Length prefix for the payload; Read relies on it to know how many bytes follow.
            w.WriteUInt16((ushort)Bytes.Length);
            w.WriteFixedBytes(Bytes, Bytes.Length);
        }

        public static ReplayChunk Read(PacketReader r)
        {
            var msg = new ReplayChunk
            {
                Board = BoardChecks.Kind(r.ReadByte()),
                Rank = r.ReadInt32(),
                Index = r.ReadUInt16(),
                Count = r.ReadUInt16(),
            };
            int n = r.ReadUInt16();
            // The declared length is checked before the payload is read, so a length over 1800
            // fails instead of reading that many bytes.
            if (n > MaxBytes) throw new ProtocolException("Replay piece too large");
            msg.Bytes = r.ReadFixedBytes(n);
            return msg;
        }
    }

    // The run that just happened, where it left the player.
    public sealed class BoardNote : Message
    {
        public override MessageType Type => MessageType.BoardNote;
        public const int MaxProblemLength = 120;
        public BoardKind Board;
        public int TimeMs;
        public int Rank;
        public int BestMs;
        public bool PersonalBest;
        // Set when the run could not be scored.
        public string Problem = "";

        public override void Write(PacketWriter w)
        {
            w.WriteByte((byte)Board);
            w.WriteInt32(TimeMs);
            w.WriteInt32(Rank);
            w.WriteInt32(BestMs);
            w.WriteBool(PersonalBest);
            // A null problem is sent as an empty string, so the reader always gets a string back.
            w.WriteString(Problem ?? "", MaxProblemLength);
        }

        public static BoardNote Read(PacketReader r)
        {
            return new BoardNote
            {
                Board = BoardChecks.Kind(r.ReadByte()),
                TimeMs = r.ReadInt32(),
                Rank = r.ReadInt32(),
                BestMs = r.ReadInt32(),
                PersonalBest = r.ReadBool(),
                Problem = r.ReadString(MaxProblemLength),
            };
        }
    }

    internal static class BoardChecks
    {
        /// <summary>
        /// Turns a wire byte into a BoardKind. The values 0, 1 and 2 pass as they are, while any
        /// higher value passes only when Segments.OfBoard maps it to a nonzero segment. For
        /// example, 7 is accepted only if OfBoard((BoardKind)7) is not 0; otherwise the packet
        /// fails with ProtocolException.
        /// </summary>
        public static BoardKind Kind(byte value)
        {
            // Values above 2 must name a known segment board.
            if (value > 2 && Segments.OfBoard((BoardKind)value) == 0)
                throw new ProtocolException("Unknown leaderboard");
            return (BoardKind)value;
        }
    }
}
