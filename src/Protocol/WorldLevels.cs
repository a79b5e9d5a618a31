using System;
using System.Collections.Generic;

namespace WKRace.Protocol
{
    // A level as identified by its name and hash.
    public struct WorldLevel
    {
        public const int MaxName = 48;

        public string Name;
        // Levels are matched by name and hash together.
        public uint Hash;

        public WorldLevel(string name, uint hash)
        {
            Name = name ?? "";
            Hash = hash;
        }

        public void Write(PacketWriter w)
        {
            w.WriteString(Name, MaxName);
            w.WriteUInt32(Hash);
        }

        public static WorldLevel Read(PacketReader r) => new WorldLevel(r.ReadString(MaxName), r.ReadUInt32());

        /// <summary>
        /// The hash is shown as eight hex digits, so hash 255 prints as "Name #000000FF".
        /// </summary>
        public override string ToString() => Name + " #" + Hash.ToString("X8");
    }

    // The level list of a match, sent in several parts. Every part says where it starts and how
    // many levels the whole list has, so the receiver can tell when it has them all.
    public sealed class WorldLevels : Message
    {
        public const int MaxPerPart = 16;
        public const int MaxLevels = 192;

        // Which match's levels these are.
        public Guid MatchId;
        // The full number of levels this packet belongs to, so the receiver can tell when it has them all.
        public ushort Total;
        // Where this packet's levels start.
        public ushort First;
        public List<WorldLevel> Levels = new List<WorldLevel>();

        public override MessageType Type => MessageType.WorldLevels;

        public override void Write(PacketWriter w)
        {
            if (Levels.Count > MaxPerPart) throw new ProtocolException("Too many levels in one part");
            w.WriteGuid(MatchId);
            w.WriteUInt16(Total);
            w.WriteUInt16(First);
            w.WriteByte((byte)Levels.Count);
            foreach (var l in Levels) l.Write(w);
        }

        public static WorldLevels Read(PacketReader r)
        {
            var m = new WorldLevels { MatchId = r.ReadGuid(), Total = r.ReadUInt16(), First = r.ReadUInt16() };
            int n = ProtocolChecks.Count(r, MaxPerPart);
            // A part reaching past the total it claims is refused.
            if (m.Total > MaxLevels || m.First + n > m.Total) throw new ProtocolException("Bad world levels part");
            for (int i = 0; i < n; i++) m.Levels.Add(WorldLevel.Read(r));
            return m;
        }

        // The whole list as the packets that carry it.
        public static List<WorldLevels> Split(Guid matchId, IList<WorldLevel> levels)
        {
            var parts = new List<WorldLevels>();
            // Longer lists are cut to 192, and Total reports the cut count. For example, 200
            // levels go out as 12 parts of 16 with Total 192.
            int total = Math.Min(levels.Count, MaxLevels);
            // An empty list produces no parts at all.
            for (int at = 0; at < total; at += MaxPerPart)
            {
                var m = new WorldLevels { MatchId = matchId, Total = (ushort)total, First = (ushort)at };
                for (int i = at; i < total && i < at + MaxPerPart; i++) m.Levels.Add(levels[i]);
                parts.Add(m);
            }
            return parts;
        }

        // The index where two lists stop agreeing, or -1 when they agree throughout and in full.
        public static int FirstDifference(IList<WorldLevel> a, IList<WorldLevel> b)
        {
            int n = Math.Min(a.Count, b.Count);
            for (int i = 0; i < n; i++)
                if (a[i].Name != b[i].Name || a[i].Hash != b[i].Hash) return i;
            // When one list is a prefix of the other, the result is the shorter list's length.
            return a.Count != b.Count ? n : -1;
        }
    }

    // Problems the client reports about itself.
    public sealed class ClientIssues : Message
    {
        public const int MaxItems = 16;
        public const int MaxItemLength = 120;

        public List<string> Items = new List<string>();

        public override MessageType Type => MessageType.ClientIssues;

        public override void Write(PacketWriter w)
        {
            // Items past 16 are dropped on write.
            int n = Math.Min(Items.Count, MaxItems);
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++) w.WriteString(Items[i], MaxItemLength);
        }

        public static ClientIssues Read(PacketReader r)
        {
            var m = new ClientIssues();
            int n = ProtocolChecks.Count(r, MaxItems);
            for (int i = 0; i < n; i++) m.Items.Add(r.ReadString(MaxItemLength));
            return m;
        }
    }
}
