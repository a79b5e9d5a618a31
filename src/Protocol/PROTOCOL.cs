using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WKRace.Protocol
{
    /// <summary>
    /// Opens a ban phase: the pool of up to sixteen names, each at most 48 characters, that players
    /// will take turns striking.
    /// </summary>
    public sealed class BanReady : Message
    {
        public Guid MatchId;
        public List<string> Pool = new List<string>();
        public override MessageType Type { get { return MessageType.BanReady; } }

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            BanLists.Write(w, Pool, 48);
        }

        public static BanReady Read(PacketReader r)
        {
            return new BanReady { MatchId = r.ReadGuid(), Pool = BanLists.Read(r, 48) };
        }
    }

    /// <summary>
    /// One player's strike against the pool, tied to its match by MatchId.
    /// </summary>
    public sealed class BanPick : Message
    {
        public Guid MatchId;
        public string Item = "";
        public override MessageType Type { get { return MessageType.BanPick; } }

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            w.WriteString(Item, 48);
        }

        public static BanPick Read(PacketReader r)
        {
            return new BanPick { MatchId = r.ReadGuid(), Item = r.ReadString(48) };
        }
    }

    /// <summary>
    /// The whole ban phase as the receiver should show it, sent in full each time rather than as a
    /// change.
    /// </summary>
    public sealed class BanState : Message
    {
        public Guid MatchId;
        public List<string> Pool = new List<string>();
        public List<string> Banned = new List<string>();
        public List<string> BannedBy = new List<string>();
        public string TurnName = "";
        public bool YourTurn;
        public int SecondsLeft;
        public bool Done;
        public override MessageType Type { get { return MessageType.BanState; } }

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            BanLists.Write(w, Pool, 48);
            BanLists.Write(w, Banned, 48);
            // Names are capped at 24 characters here, against 48 for pool items, and the reader
            // must use the same caps in the same order.
            BanLists.Write(w, BannedBy, 24);
            w.WriteString(TurnName, 24);
            w.WriteBool(YourTurn);
            w.WriteInt32(SecondsLeft);
            w.WriteBool(Done);
        }

        public static BanState Read(PacketReader r)
        {
            var state = new BanState();
            state.MatchId = r.ReadGuid();
            state.Pool = BanLists.Read(r, 48);
            state.Banned = BanLists.Read(r, 48);
            state.BannedBy = BanLists.Read(r, 24);
            state.TurnName = r.ReadString(24);
            state.YourTurn = r.ReadBool();
            state.SecondsLeft = r.ReadInt32();
            state.Done = r.ReadBool();
            // Banned and BannedBy run in step, each entry naming who struck the item at the same
            // index, so a length mismatch means a broken message.
            if (state.Banned.Count != state.BannedBy.Count)
            {
                throw new ProtocolException("Ban lists differ in length");
            }
            return state;
        }
    }

    /// <summary>
    /// Shared framing for short string lists: a one-byte count, then the strings.
    /// </summary>
    internal static class BanLists
    {
        /// <summary>Up to sixteen strings, preceded by their count.</summary>
        public static void Write(PacketWriter w, List<string> items, int maxChars = 48)
        {
            int count = items == null ? 0 : items.Count;
            // Checked before the cast so a count above 255 can never wrap into a small byte.
            if (count > 16)
            {
                throw new ProtocolException("Too many items");
            }
            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                w.WriteString(items[i], maxChars);
            }
        }

        public static List<string> Read(PacketReader r, int maxChars = 48)
        {
            int count = r.ReadByte();
            // The reader keeps the writer's limit, so a message claiming up to 255 items is
            // refused before anything is allocated.
            if (count > 16)
            {
                throw new ProtocolException("Too many items");
            }
            var list = new List<string>(count);
            for (int i = 0; i < count; i++)
            {
                list.Add(r.ReadString(maxChars));
            }
            return list;
        }
    }

    public sealed class BoardRequest : Message
    {
        public const int MaxRows = 15;

        public const int MaxSearchLength = 24;
        public BoardKind Board;
        public int Offset;
        /// <summary>
        /// Asked-for rows; a page carries at most MaxRows (15), so asking for more than that cannot
        /// get more.
        /// </summary>
        public byte Count = 12;
        public string Search = "";
        /// <summary>Jump to the asker's own line, if it has one, rather than the asked-for window.</summary>
        public bool FindMe;
        public override MessageType Type { get { return MessageType.BoardRequest; } }

        public override void Write(PacketWriter w)
        {
            w.WriteByte((byte)Board);
            w.WriteInt32(Offset);
            w.WriteByte(Count);
            w.WriteString(Search ?? "", MaxSearchLength);
            w.WriteBool(FindMe);
        }

        public static BoardRequest Read(PacketReader r)
        {
            return new BoardRequest
            {
                Board = BoardChecks.Kind(r.ReadByte()), Offset = r.ReadInt32(), Count = r.ReadByte(),
                Search = r.ReadString(MaxSearchLength), FindMe = r.ReadBool(),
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
        public bool Replay;
        public bool You;
    }

    public sealed class BoardPage : Message
    {
        public BoardKind Board;
        public int Offset;
        public int Total;
        public int YourRank;
        public string Search = "";
        public System.Collections.Generic.List<BoardRow> Rows = new System.Collections.Generic.List<BoardRow>();
        public override MessageType Type { get { return MessageType.BoardPage; } }

        public override void Write(PacketWriter w)
        {
            // Rows.Count goes out as a single byte, and the reader refuses more than MaxRows, so
            // this must hold before anything is written.
            if (Rows.Count > BoardRequest.MaxRows)
            {
                throw new ProtocolException("Too many board rows");
            }
            w.WriteByte((byte)Board);
            w.WriteInt32(Offset);
            w.WriteInt32(Total);
            w.WriteInt32(YourRank);
            w.WriteString(Search ?? "", BoardRequest.MaxSearchLength);
            w.WriteByte((byte)Rows.Count);
            foreach (var row in Rows)
            {
                w.WriteInt32(row.Rank);
                w.WriteString(row.Name ?? "", 24);
                w.WriteInt32(row.Value);
                w.WriteString(row.Detail ?? "", BoardRow.MaxDetailLength);
                // Two flags share one byte: bit 0 is Replay and bit 1 is You, so a row with both
                // sends 3.
                w.WriteByte((byte)((row.Replay ? 1 : 0) | (row.You ? 2 : 0)));
            }
        }

        public static BoardPage Read(PacketReader r)
        {
            var page = new BoardPage
            {
                Board = BoardChecks.Kind(r.ReadByte()), Offset = r.ReadInt32(), Total = r.ReadInt32(), YourRank = r.ReadInt32(),
                Search = r.ReadString(BoardRequest.MaxSearchLength)
            };
            int count = r.ReadByte();
            if (count > BoardRequest.MaxRows)
            {
                throw new ProtocolException("Too many board rows");
            }
            for (int i = 0; i < count; i++)
            {
                var row = new BoardRow { Rank = r.ReadInt32(), Name = r.ReadString(24), Value = r.ReadInt32(), Detail = r.ReadString(BoardRow.MaxDetailLength) };
                byte flags = r.ReadByte();
                row.Replay = (flags & 1) != 0;
                row.You = (flags & 2) != 0;
                page.Rows.Add(row);
            }
            return page;
        }
    }

    public sealed class ReplayRequest : Message
    {
        public BoardKind Board;
        public int Rank;
        public override MessageType Type { get { return MessageType.ReplayRequest; } }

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

    /// <summary>
    /// One piece of a replay too large for a single message. Index and Count place the piece in the
    /// whole.
    /// </summary>
    public sealed class ReplayChunk : Message
    {
        public const int MaxBytes = 1800;
        public const int MaxChunks = 4000;
        public BoardKind Board;
        public int Rank;
        public ushort Index;
        public ushort Count;
        public byte[] Bytes = new byte[0];
        public override MessageType Type { get { return MessageType.ReplayChunk; } }

        public override void Write(PacketWriter w)
        {
            if (Bytes.Length > MaxBytes)
            {
                throw new ProtocolException("Replay piece too large");
            }
            w.WriteByte((byte)Board);
            w.WriteInt32(Rank);
            w.WriteUInt16(Index);
            w.WriteUInt16(Count);
            // The length goes out as a ushort; MaxBytes (1800) keeps it well inside that range.
            w.WriteUInt16((ushort)Bytes.Length);
            w.WriteFixedBytes(Bytes, Bytes.Length);
        }

        public static ReplayChunk Read(PacketReader r)
        {
            var chunk = new ReplayChunk { Board = BoardChecks.Kind(r.ReadByte()), Rank = r.ReadInt32(), Index = r.ReadUInt16(), Count = r.ReadUInt16() };
            int length = r.ReadUInt16();
            if (length > MaxBytes)
            {
                throw new ProtocolException("Replay piece too large");
            }
            chunk.Bytes = r.ReadFixedBytes(length);
            return chunk;
        }
    }

    public sealed class BoardNote : Message
    {
        public const int MaxProblemLength = 120;

        public BoardKind Board;
        public int TimeMs;
        public int Rank;
        public int BestMs;
        public bool PersonalBest;
        public string Problem = "";
        public override MessageType Type { get { return MessageType.BoardNote; } }

        public override void Write(PacketWriter w)
        {
            w.WriteByte((byte)Board);
            w.WriteInt32(TimeMs);
            w.WriteInt32(Rank);
            w.WriteInt32(BestMs);
            w.WriteBool(PersonalBest);
            w.WriteString(Problem ?? "", MaxProblemLength);
        }

        public static BoardNote Read(PacketReader r)
        {
            return new BoardNote
            {
                Board = BoardChecks.Kind(r.ReadByte()), TimeMs = r.ReadInt32(), Rank = r.ReadInt32(), BestMs = r.ReadInt32(),
                PersonalBest = r.ReadBool(), Problem = r.ReadString(MaxProblemLength)
            };
        }
    }

    /// <summary>
    /// Board bytes 0 to 2 are always accepted; any higher value must map to a segment, or the
    /// message is refused.
    /// </summary>
    internal static class BoardChecks
    {
        /// <summary>Values above 2 must name a segment's board.</summary>
        public static BoardKind Kind(byte value)
        {
            if (value > 2 && Segments.OfBoard((BoardKind)value) == 0)
            {
                throw new ProtocolException("Unknown leaderboard");
            }
            return (BoardKind)value;
        }
    }

    public sealed class ServerFeatures : Message
    {
        public bool LobbyBrowser;
        public bool ChatTyping;
        public bool LobbySegments;
        public bool KeepRunning;
        public bool PlayerList;
        public bool Spectate;
        public override MessageType Type { get { return MessageType.ServerFeatures; } }

        public override void Write(PacketWriter w)
        {
            w.WriteBool(LobbyBrowser);
            // Any flag after LobbyBrowser causes all five to be sent. With none set, the message
            // is one byte, which an older reader also accepts.
            if (ChatTyping || LobbySegments || KeepRunning || PlayerList || Spectate)
            {
                w.WriteBool(ChatTyping);
                w.WriteBool(LobbySegments);
                w.WriteBool(KeepRunning);
                w.WriteBool(PlayerList);
                w.WriteBool(Spectate);
            }
        }

        public static ServerFeatures Read(PacketReader r)
        {
            // Each later flag is read only if a byte is left, so a shorter message leaves those
            // flags false.
            var features = new ServerFeatures { LobbyBrowser = r.ReadBool() };
            // Older servers end here.
            if (r.Remaining > 0)
            {
                features.ChatTyping = r.ReadBool();
            }
            if (r.Remaining > 0)
            {
                features.LobbySegments = r.ReadBool();
            }
            if (r.Remaining > 0)
            {
                features.KeepRunning = r.ReadBool();
            }
            if (r.Remaining > 0)
            {
                features.PlayerList = r.ReadBool();
            }
            if (r.Remaining > 0)
            {
                features.Spectate = r.ReadBool();
            }
            // Trailing bytes from newer flags are read and dropped, so an older reader still
            // accepts a longer message.
            while (r.Remaining > 0)
            {
                r.ReadByte();
            }
            return features;
        }
    }

    public sealed class LobbyVisibility : Message
    {
        public bool Public;
        public override MessageType Type { get { return MessageType.LobbyVisibility; } }

        public override void Write(PacketWriter w)
        {
            w.WriteBool(Public);
        }

        public static LobbyVisibility Read(PacketReader r)
        {
            return new LobbyVisibility { Public = r.ReadBool() };
        }
    }

    public sealed class LobbyListRequest : Message
    {
        public override MessageType Type { get { return MessageType.LobbyListRequest; } }

        public override void Write(PacketWriter w)
        {
        }

        public static LobbyListRequest Read(PacketReader r)
        {
            return new LobbyListRequest();
        }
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
        /// <summary>Only set in a list that carries segments.</summary>
        public byte Segment;
    }

    public sealed class LobbyList : Message
    {
        public const int MaxEntries = 40;
        public bool Cut;

        /// <summary>Whether each entry carries its segment. One extra byte a row.</summary>
        public bool WithSegments;
        public readonly System.Collections.Generic.List<LobbyListEntry> Entries = new System.Collections.Generic.List<LobbyListEntry>();
        public override MessageType Type { get { return MessageType.LobbyList; } }

        public override void Write(PacketWriter w)
        {
            // Extra entries are dropped, not refused, and Cut tells the reader the list was
            // shortened.
            int count = System.Math.Min(Entries.Count, MaxEntries);
            w.WriteBool(Cut || Entries.Count > MaxEntries);
            w.WriteByte((byte)count);
            for (int i = 0; i < count; ++i)
            {
                var entry = Entries[i];
                w.WriteUInt32(entry.LobbyId);
                w.WriteString(entry.Host, 24);
                w.WriteByte((byte)entry.Mode);
                w.WriteByte((byte)entry.Rules);
                w.WriteByte(entry.Members);
                w.WriteByte(entry.MaxPlayers);
                w.WriteBool(entry.Racing);
            }

            // A note at the end rather than a rewrite of what went before: an
            // old client reads its count of rows and never looks past them. The
            // segments come last, in the same order, one byte each.
            if (WithSegments)
            {
                for (int i = 0; i < count; ++i)
                {
                    w.WriteByte(Entries[i].Segment);
                }
            }
        }

        public static LobbyList Read(PacketReader r)
        {
            var list = new LobbyList { Cut = r.ReadBool() };
            int count = r.ReadByte();
            if (count > MaxEntries)
            {
                throw new ProtocolException("Too many lobbies in a list");
            }
            for (int i = 0; i < count; ++i)
            {
                list.Entries.Add(new LobbyListEntry
                {
                    LobbyId = r.ReadUInt32(),
                    Host = r.ReadString(24),
                    Mode = ProtocolChecks.LobbyMode(r.ReadByte()),
                    Rules = (MatchRules)(r.ReadByte() & 0x0F),
                    Members = r.ReadByte(),
                    MaxPlayers = r.ReadByte(),
                    Racing = r.ReadBool()
                });
            }
            // Older lists end here: no segments named.
            if (r.Remaining >= count && count > 0)
            {
                list.WithSegments = true;
                foreach (var entry in list.Entries)
                {
                    entry.Segment = r.ReadByte();
                }
            }
            return list;
        }
    }

    /// <summary>
    /// A report's body as one byte array: a version byte, fixed fields, length-limited strings, a
    /// log and up to ten attachments.
    /// </summary>
    public sealed class BugReport
    {
        public const byte FormatVersion = 1;

        public const int MaxTitle = 120;
        public const int MaxDescription = 8000;
        public const int MaxContact = 120;
        public const int MaxInfo = 2000;
        public const int MaxFileName = 100;
        public const int MaxAttachments = 10;
        public const int MaxAttachmentBytes = 20 * 1024 * 1024;
        public const int MaxFileBytes = 15 * 1024 * 1024;
        public const int MaxLogBytes = 1024 * 1024;

        // Room for the attachment limit, a whole log and the framing.
        public const int MaxBodyBytes = 21 * 1024 * 1024 + 256 * 1024;
        public static readonly string[] AllowedExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".txt", ".log" };

        public static bool IsAllowedFile(string name)
        {
            string extension = Path.GetExtension(name ?? "").ToLowerInvariant();
            return Array.IndexOf(AllowedExtensions, extension) >= 0;
        }

        public Guid PlayerId;
        public byte[] Token = new byte[32];
        public string Title = "";
        public string Description = "";
        public string Contact = "";
        public string Info = "";
        public byte[] Log = new byte[0];
        public List<BugAttachment> Attachments = new List<BugAttachment>();

        public byte[] ToBytes()
        {
            var w = new PacketWriter(64 * 1024);
            w.WriteByte(FormatVersion);
            w.WriteGuid(PlayerId);
            w.WriteFixedBytes(Token, 32);
            w.WriteString(Title, MaxTitle);
            w.WriteString(Description, MaxDescription);
            w.WriteString(Contact, MaxContact);
            w.WriteString(Info, MaxInfo);
            WriteBlob(w, Log);
            // The count goes out as one byte with no limit applied here, and FromBytes refuses
            // more than MaxAttachments (10).
            w.WriteByte((byte)Attachments.Count);
            foreach (var file in Attachments)
            {
                w.WriteString(file.Name, MaxFileName);
                WriteBlob(w, file.Data);
            }
            return w.ToArray();
        }

        public static BugReport FromBytes(byte[] data)
        {
            var r = new PacketReader(data, 0, data.Length);
            if (r.ReadByte() != FormatVersion)
            {
                throw new ProtocolException("Unknown report format");
            }
            var report = new BugReport
            {
                PlayerId = r.ReadGuid(),
                Token = r.ReadFixedBytes(32),
                Title = r.ReadString(MaxTitle),
                Description = r.ReadString(MaxDescription),
                Contact = r.ReadString(MaxContact),
                Info = r.ReadString(MaxInfo),
                Log = ReadBlob(r, MaxLogBytes)
            };
            int count = r.ReadByte();
            if (count > MaxAttachments)
            {
                throw new ProtocolException("Too many attachments");
            }
            // Checked as each file is added, so the 20 MiB total is enforced before the next file
            // is read, even though each file alone may be up to 15 MiB.
            long total = 0;
            for (int i = 0; i < count; ++i)
            {
                var file = new BugAttachment { Name = r.ReadString(MaxFileName), Data = ReadBlob(r, MaxFileBytes) };
                total += file.Data.Length;
                if (total > MaxAttachmentBytes)
                {
                    throw new ProtocolException("Attachments too large");
                }
                if (!IsAllowedFile(file.Name))
                {
                    throw new ProtocolException("Attachment type not allowed: " + Path.GetExtension(file.Name));
                }
                report.Attachments.Add(file);
            }
            // The whole body must be used up; any bytes left over make the report invalid.
            if (r.Remaining != 0)
            {
                throw new ProtocolException("Trailing data");
            }
            return report;
        }

        public long AttachmentBytes()
        {
            long total = 0;
            foreach (var a in Attachments)
            {
                total += a.Data.Length;
            }
            return total;
        }

        private static void WriteBlob(PacketWriter w, byte[] data)
        {
            data = data ?? new byte[0];
            w.WriteInt32(data.Length);
            if (data.Length != 0)
            {
                w.WriteFixedBytes(data, data.Length);
            }
        }

        private static byte[] ReadBlob(PacketReader r, int max)
        {
            int length = r.ReadInt32();
            // A negative length is refused along with one that is too large, so the length always
            // ends up within 0 to max.
            if (length < 0 || length > max)
            {
                throw new ProtocolException("Field too large");
            }
            return length == 0 ? new byte[0] : r.ReadFixedBytes(length);
        }
    }

    public sealed class BugAttachment
    {
        public string Name = "";
        public byte[] Data = new byte[0];
    }

    /// <summary>
    /// A build tag is made of key-value parts split by '|', such as "steam-123|mod-1.2.3", where
    /// each key ends at the first dash.
    /// </summary>
    public static class BuildTag
    {
        /// <summary>Joins the game build and the short mod version into one tag.</summary>
        public static string Compose(string steamBuild, string modVersion)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(steamBuild))
            {
                // Adds the prefix only if it is missing, so passing in "steam-123" does not give
                // "steam-steam-123".
                parts.Add(steamBuild.StartsWith("steam-", StringComparison.Ordinal) ? steamBuild : "steam-" + steamBuild);
            }
            string mod = ShortVersion(modVersion);
            if (mod.Length > 0)
            {
                parts.Add("mod-" + mod);
            }
            return string.Join("|", parts);
        }

        /// <summary>
        /// Keys found in only one tag are not compared; only a key both tags hold with different
        /// values makes them incompatible.
        /// </summary>
        public static bool Compatible(string clientBuild, string serverBuild)
        {
            var client = Parse(clientBuild);
            var server = Parse(serverBuild);
            foreach (var keyValue in client)
            {
                string value;
                if (server.TryGetValue(keyValue.Key, out value) && value != keyValue.Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>As Compatible, but with the game's own build left out.</summary>
        public static bool CompatibleBesidesGame(string clientBuild, string serverBuild)
        {
            var client = Parse(clientBuild);
            var server = Parse(serverBuild);
            foreach (var keyValue in client)
            {
                string value;
                if (keyValue.Key != "steam" && server.TryGetValue(keyValue.Key, out value) && value != keyValue.Value)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>The game build a tag carries, or empty if it carries none.</summary>
        public static string GameBuild(string tag)
        {
            string value;
            return Parse(tag).TryGetValue("steam", out value) ? value : "";
        }

        /// <summary>The first three parts of a version.</summary>
        public static string ShortVersion(string version)
        {
            if (string.IsNullOrEmpty(version))
            {
                return "";
            }
            string[] parts = version.Trim().Split('.');
            return parts.Length <= 3 ? version.Trim() : string.Join(".", parts, 0, 3);
        }

        /// <summary>Whether a mod version reads as minimum or later.</summary>
        public static bool AtLeast(string version, string minimum)
        {
            System.Version a, b;
            // A version that cannot be parsed, on either side, counts as not at least the minimum.
            return System.Version.TryParse(ShortVersion(version ?? ""), out a)
                && System.Version.TryParse(minimum, out b)
                && a >= b;
        }

        public static string ModVersion(string tag)
        {
            string value;
            return Parse(tag).TryGetValue("mod", out value) ? value : "";
        }

        private static System.Collections.Generic.Dictionary<string, string> Parse(string tag)
        {
            var values = new System.Collections.Generic.Dictionary<string, string>();
            if (string.IsNullOrEmpty(tag))
            {
                return values;
            }
            foreach (string part in tag.Split('|'))
            {
                int dash = part.IndexOf('-');
                // A part with no dash, a dash first or a dash last is skipped; when a key appears
                // twice, the later part wins.
                if (dash > 0 && dash < part.Length - 1)
                {
                    values[part.Substring(0, dash)] = part.Substring(dash + 1);
                }
            }
            return values;
        }
    }

    /// <summary>A lobby's name, small enough to say aloud or read off a screen.</summary>
    public sealed class LobbyCode
    {
        /// <summary>
        /// A code reads as "WKR-XXXX-XXXX": eight Crockford-style base32 characters.
        /// </summary>
        private const string Prefix = "WKR";
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        /// <summary>
        /// Five bytes make forty bits, which is exactly eight base32 characters with no padding.
        /// </summary>
        private const int PayloadLength = 5;   // four for the lobby, one to notice a mistake

        public uint LobbyId;

        public static string Encode(uint lobbyId)
        {
            var writer = new PacketWriter(PayloadLength);
            writer.WriteUInt32(lobbyId);
            byte[] payload = writer.ToArray();
            byte[] data = new byte[payload.Length + 1];
            Buffer.BlockCopy(payload, 0, data, 0, payload.Length);
            data[payload.Length] = Check(payload, payload.Length);
            string text = ToBase32(data);
            // Base32 of five bytes is exactly eight characters, split here into two groups of
            // four.
            return Prefix + "-" + text.Substring(0, 4) + "-" + text.Substring(4);
        }

        /// <summary>Accepts what was typed; anything that isn't a code says so, rather than joining the wrong lobby.</summary>
        public static bool TryDecode(string text, out LobbyCode code)
        {
            code = null;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            // Case, dashes, spaces and the prefix are all optional, so "wkr abcd efgh" reads the
            // same as the formatted code.
            string clean = text.Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "");
            if (clean.StartsWith(Prefix, StringComparison.Ordinal))
            {
                clean = clean.Substring(Prefix.Length);
            }
            // Read the letters that look like digits as those digits.
            clean = clean.Replace('O', '0').Replace('I', '1').Replace('L', '1');
            byte[] data;
            // Exactly eight characters must come in and exactly five bytes must come out, anything
            // else is rejected.
            if (clean.Length != PayloadLength + 3 || !FromBase32(clean, out data) || data.Length != PayloadLength)
            {
                return false;
            }
            if (data[PayloadLength - 1] != Check(data, PayloadLength - 1))
            {
                return false;
            }
            // Only the first four bytes hold the id; the fifth byte is the check.
            var reader = new PacketReader(data, 0, PayloadLength - 1);
            uint lobbyId = reader.ReadUInt32();
            // A lobby id of zero is never a valid lobby, so a code for it is rejected.
            if (lobbyId == 0)
            {
                return false;
            }
            code = new LobbyCode { LobbyId = lobbyId };
            return true;
        }

        /// <summary>A host entered instead of a code: an address, with or without a port.</summary>
        public static bool TryParseAddress(string text, out string host, out int port)
        {
            host = null;
            // 47600 is the port used when none is given.
            port = 47600;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string clean = text.Trim();
            // A bracketed host is an IPv6 address, since its own colons would otherwise look like
            // a port separator.
            if (clean.StartsWith("[", StringComparison.Ordinal))
            {
                int close = clean.IndexOf(']');
                if (close < 0)
                {
                    return false;
                }
                host = clean.Substring(1, close - 1);
                string rest = clean.Substring(close + 1);
                return rest.Length == 0 || (rest[0] == ':' && TryPort(rest.Substring(1), out port));
            }
            int colon = clean.LastIndexOf(':');
            // A port is split off only when there is exactly one colon; a bare IPv6 address with
            // several colons is taken whole as the host.
            if (colon >= 0 && clean.IndexOf(':') == colon)
            {
                host = clean.Substring(0, colon);
                return host.Length > 0 && TryPort(clean.Substring(colon + 1), out port);
            }
            host = clean;
            return true;
        }

        private static bool TryPort(string text, out int port)
        {
            return int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out port) && port > 0 && port < 65536;
        }

        /// <summary>A few bits of FNV, enough to catch a mistyped character; not a secret.</summary>
        private static byte Check(byte[] data, int length)
        {
            uint hash = 2166136261u;
            for (int i = 0; i < length; ++i)
            {
                hash = unchecked((hash ^ data[i]) * 16777619u);
            }
            // All four bytes of the hash are folded together so every input byte affects the check
            // byte.
            return (byte)(hash ^ (hash >> 8) ^ (hash >> 16) ^ (hash >> 24));
        }

        private static string ToBase32(byte[] data)
        {
            var text = new System.Text.StringBuilder((data.Length * 8 + 4) / 5);
            int buffer = 0, bits = 0;
            foreach (byte b in data)
            {
                buffer = (buffer << 8) | b;
                bits += 8;
                while (bits >= 5)
                {
                    text.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                    bits -= 5;
                }
            }
            if (bits > 0)
            {
                // Pads the last partial group with zero bits on the right.
                text.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            }
            return text.ToString();
        }

        private static bool FromBase32(string text, out byte[] data)
        {
            data = null;
            var list = new System.Collections.Generic.List<byte>(text.Length * 5 / 8);
            int buffer = 0, bits = 0;
            foreach (char c in text)
            {
                int digit = Alphabet.IndexOf(c);
                if (digit < 0)
                {
                    return false;
                }
                // Keeps only sixteen bits, which is enough, since at most twelve are ever pending.
                buffer = ((buffer << 5) | digit) & 0xFFFF;
                bits += 5;
                if (bits >= 8)
                {
                    list.Add((byte)(buffer >> (bits - 8)));
                    bits -= 8;
                }
            }
            data = list.ToArray();
            return true;
        }
    }

}
