using System;
using System.Collections.Generic;

namespace WKRace.Protocol
{
    /// <summary>
    /// The candidate pool for a match's bans.
    /// </summary>
    public sealed class BanReady : Message
    {
        public override MessageType Type => MessageType.BanReady;
        public Guid MatchId;
        public List<string> Pool = new List<string>();
        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            BanLists.Write(w, Pool);
        }

        public static BanReady Read(PacketReader r) => new BanReady { MatchId = r.ReadGuid(), Pool = BanLists.Read(r) };
    }

    public sealed class BanPick : Message
    {
        public override MessageType Type => MessageType.BanPick;
        public Guid MatchId;
        public string Item = "";
        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            // The same 48-character cap as the pool entries it names.
            w.WriteString(Item, 48);
        }

        public static BanPick Read(PacketReader r) => new BanPick { MatchId = r.ReadGuid(), Item = r.ReadString(48) };
    }

    public sealed class BanState : Message
    {
        public override MessageType Type => MessageType.BanState;
        public Guid MatchId;
        public List<string> Pool = new List<string>();
        public List<string> Banned = new List<string>();
        public List<string> BannedBy = new List<string>();
        public string TurnName = "";
        public bool YourTurn;
        public int SecondsLeft;
        public bool Done;

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            BanLists.Write(w, Pool);
            BanLists.Write(w, Banned);
            // Banner names are capped at 24 characters, like TurnName.
            BanLists.Write(w, BannedBy, 24);
            w.WriteString(TurnName, 24);
            w.WriteBool(YourTurn);
            w.WriteInt32(SecondsLeft);
            w.WriteBool(Done);
        }

        public static BanState Read(PacketReader r)
        {
            var m = new BanState { MatchId = r.ReadGuid(), Pool = BanLists.Read(r), Banned = BanLists.Read(r), BannedBy = BanLists.Read(r, 24), TurnName = r.ReadString(24), YourTurn = r.ReadBool(), SecondsLeft = r.ReadInt32(), Done = r.ReadBool() };
            // Banned and BannedBy pair up by index, so lists of unequal length are refused.
            if (m.Banned.Count != m.BannedBy.Count) throw new ProtocolException("Ban lists differ in length");
            return m;
        }
    }

    /// <summary>
    /// Each list is a one-byte count followed by the strings, with at most 16 items. A null list is
    /// written as empty.
    /// </summary>
    internal static class BanLists
    {
        public static void Write(PacketWriter w, List<string> items, int maxChars = 48)
        {
            int n = items == null ? 0 : items.Count;
            // The cap is checked before the byte cast, so 300 items throw instead of wrapping to
            // 44.
            if (n > 16) throw new ProtocolException("Too many items");
            w.WriteByte((byte)n);
            for (int i = 0; i < n; i++) w.WriteString(items[i], maxChars);
        }

        public static List<string> Read(PacketReader r, int maxChars = 48)
        {
            int n = r.ReadByte();
            // Reading enforces the same limit, so a peer cannot claim up to 255 items.
            if (n > 16) throw new ProtocolException("Too many items");
            var list = new List<string>(n);
            for (int i = 0; i < n; i++) list.Add(r.ReadString(maxChars));
            return list;
        }
    }
}
