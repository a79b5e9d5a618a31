/*
 * Lobby browser messages and the server's feature flags, each with a Write and a static Read that
 * reads fields back in write order. ServerFeatures and LobbyList are built to tolerate a peer that
 * sends more or fewer trailing fields. Whether optional trailing data is present is inferred from
 * how many bytes remain in the packet. LobbyVisibility carries a single public flag, and
 * LobbyListRequest has an empty body.
 */
using System.Collections.Generic;

namespace WKRace.Protocol
{
    // Feature flags the server supports.
    public sealed class ServerFeatures : Message
    {
        public override MessageType Type => MessageType.ServerFeatures;
        // Leads, so older clients still read it at their old position.
        public bool LobbyBrowser;
        // The rest only follow it when one of them is set.
        public bool ChatTyping;
        public bool LobbySegments;
        public bool KeepRunning;
        public bool PlayerList;
        public bool Spectate;
        public bool Diagnostics;

        public override void Write(PacketWriter w)
        {
            w.WriteBool(LobbyBrowser);
            // A block of all false sends nothing: the reader decodes missing flags to false anyway.
            if (ChatTyping || LobbySegments || KeepRunning || PlayerList || Spectate || Diagnostics)
            {
                w.WriteBool(ChatTyping);
                w.WriteBool(LobbySegments);
                w.WriteBool(KeepRunning);
                w.WriteBool(PlayerList);
                w.WriteBool(Spectate);
                // Diagnostics is appended only when true, so a false value costs no byte and reads
                // back as false from the missing tail.
                if (Diagnostics) w.WriteBool(Diagnostics);
            }
        }

        public static ServerFeatures Read(PacketReader r)
        {
            var m = new ServerFeatures { LobbyBrowser = r.ReadBool() };
            // Each flag is read only while bytes remain, so a shorter tail decodes with the
            // missing flags false. For example, five bytes after LobbyBrowser set the first five
            // flags and leave Diagnostics false.
            if (r.Remaining > 0) m.ChatTyping = r.ReadBool();
            if (r.Remaining > 0) m.LobbySegments = r.ReadBool();
            if (r.Remaining > 0) m.KeepRunning = r.ReadBool();
            if (r.Remaining > 0) m.PlayerList = r.ReadBool();
            if (r.Remaining > 0) m.Spectate = r.ReadBool();
            if (r.Remaining > 0) m.Diagnostics = r.ReadBool();
            // What a newer server might have added after all this.
            while (r.Remaining > 0) r.ReadByte();
            return m;
        }
    }

    public sealed class LobbyVisibility : Message
    {
        public override MessageType Type => MessageType.LobbyVisibility;
        public bool Public;

        public override void Write(PacketWriter w) => w.WriteBool(Public);

        public static LobbyVisibility Read(PacketReader r) => new LobbyVisibility { Public = r.ReadBool() };
    }

    public sealed class LobbyListRequest : Message
    {
        public override MessageType Type => MessageType.LobbyListRequest;

        /// <summary>
        /// Empty body; Read likewise consumes nothing.
        /// </summary>
        public override void Write(PacketWriter w)
        {
        }

        public static LobbyListRequest Read(PacketReader r) => new LobbyListRequest();
    }

    public sealed class LobbyListEntry
    {
        public uint LobbyId;
        public string Host = "";
        public MatchMode Mode;
        public MatchRules Rules;
        public byte Members;
        public byte MaxPlayers;
        public bool Racing;
        // Only meaningful for segment lobbies.
        public byte Segment;
    }

    public sealed class LobbyList : Message
    {
        public override MessageType Type => MessageType.LobbyList;
        public const int MaxEntries = 40;
        /// <summary>
        /// Tells the client the list was truncated; Write also sends it as true whenever there are
        /// more than MaxEntries entries.
        /// </summary>
        public bool Cut;
        public readonly List<LobbyListEntry> Entries = new List<LobbyListEntry>();
        public bool WithSegments;

        public override void Write(PacketWriter w)
        {
            // Only the first 40 entries are sent, which also keeps the count byte in range.
            int n = System.Math.Min(Entries.Count, MaxEntries);
            w.WriteBool(Cut || Entries.Count > MaxEntries);
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++)
            {
                var e = Entries[i];
                w.WriteUInt32(e.LobbyId);
                w.WriteString(e.Host, ProtocolConstants.MaxNameLength);
                w.WriteByte((byte)e.Mode);
                w.WriteByte((byte)e.Rules);
                w.WriteByte(e.Members);
                w.WriteByte(e.MaxPlayers);
                w.WriteBool(e.Racing);
            }
            // Segments follow as a separate block after all entries, one byte per entry in the
            // same order, so a reader that stops after the entries still gets them intact.
            if (WithSegments)
                for (int i = 0; i < n; i++) w.WriteByte(Entries[i].Segment);
        }

        public static LobbyList Read(PacketReader r)
        {
            var m = new LobbyList { Cut = r.ReadBool() };
            int n = r.ReadByte();
            // Refused before any entry is read, so a bad count cannot make the reader consume more
            // than 40 entries.
            if (n > MaxEntries) throw new ProtocolException("Too many lobbies in a list");
            for (int i = 0; i < n; i++)
            {
                // Rules keeps only the low four bits of its byte, and the mode byte must pass
                // ProtocolChecks.LobbyMode or the packet fails.
                m.Entries.Add(new LobbyListEntry
                {
                    LobbyId = r.ReadUInt32(),
                    Host = r.ReadString(ProtocolConstants.MaxNameLength),
                    Mode = ProtocolChecks.LobbyMode(r.ReadByte()),
                    Rules = (MatchRules)(r.ReadByte() & 15),
                    Members = r.ReadByte(),
                    MaxPlayers = r.ReadByte(),
                    Racing = r.ReadBool(),
                });
            }
            // A server too old to know segments simply has none on the end; the entries stand.
            if (r.Remaining >= n && n > 0)
            {
                // Reached only when at least one byte per entry remains; with zero entries
                // WithSegments stays false and no bytes are read.
                m.WithSegments = true;
                foreach (var e in m.Entries) e.Segment = r.ReadByte();
            }
            return m;
        }
    }
}
