/*
 * Defines the wire format for the ban phase of a match, bug report uploads, build tags and lobby
 * codes. Each message class writes its fields with a PacketWriter and reads them back in the same
 * order with a PacketReader. The static Read and FromBytes methods enforce length limits and throw
 * ProtocolException on anything out of range. BanLists frames the string lists that the ban
 * messages share. BuildTag packs and compares game and mod versions as key-dash-value parts joined
 * by bars. LobbyCode turns a lobby id plus a check byte into an eight-symbol code, and also
 * recognises a typed host address instead.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace WKRace.Protocol
{
    /// <summary>
    /// Carries the match id and the pool of bannable item names. Read must take the fields in
    /// exactly the order Write emits them, because nothing in the stream marks where one field
    /// ends.
    /// </summary>
    public sealed class BanReady : Message
    {
        public Guid MatchId;
        public List<string> Pool = new List<string>();
        public override MessageType Type { get { return MessageType.BanReady; } }

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            BanLists.Write(w, Pool, ProtocolConstants.MaxItemNameLength);
        }

        public static BanReady Read(PacketReader r)
        {
            return new BanReady { MatchId = r.ReadGuid(), Pool = BanLists.Read(r, ProtocolConstants.MaxItemNameLength) };
        }
    }

    public sealed class BanPick : Message
    {
        public Guid MatchId;
        public string Item = "";
        public override MessageType Type { get { return MessageType.BanPick; } }

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            w.WriteString(Item, ProtocolConstants.MaxItemNameLength);
        }

        public static BanPick Read(PacketReader r)
        {
            return new BanPick { MatchId = r.ReadGuid(), Item = r.ReadString(ProtocolConstants.MaxItemNameLength) };
        }
    }

    /// <summary>
    /// Full snapshot of the ban phase: the pool, what has been banned and by whom, whose turn it
    /// is, the countdown and whether banning is finished.
    /// </summary>
    public sealed class BanState : Message
    {
        public Guid MatchId;
        public List<string> Pool = new List<string>();
        public List<string> Banned = new List<string>();
        /// <summary>
        /// Parallel to Banned: entry i names who banned Banned[i], so the two lists must have the
        /// same count. Player names are bounded by the name limit rather than the item-name limit.
        /// </summary>
        public List<string> BannedBy = new List<string>();
        public string TurnName = "";
        public bool YourTurn;
        public int SecondsLeft;
        public bool Done;
        public override MessageType Type { get { return MessageType.BanState; } }

        /// <summary>
        /// The order here is the wire order. Changing it, or the limit used for any field, breaks
        /// Read below and any peer that uses the old order.
        /// </summary>
        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            BanLists.Write(w, Pool, ProtocolConstants.MaxItemNameLength);
            BanLists.Write(w, Banned, ProtocolConstants.MaxItemNameLength);
            BanLists.Write(w, BannedBy, ProtocolConstants.MaxNameLength);
            w.WriteString(TurnName, ProtocolConstants.MaxNameLength);
            w.WriteBool(YourTurn);
            w.WriteInt32(SecondsLeft);
            w.WriteBool(Done);
        }

        public static BanState Read(PacketReader r)
        {
            var state = new BanState();
            state.MatchId = r.ReadGuid();
            state.Pool = BanLists.Read(r, ProtocolConstants.MaxItemNameLength);
            state.Banned = BanLists.Read(r, ProtocolConstants.MaxItemNameLength);
            state.BannedBy = BanLists.Read(r, ProtocolConstants.MaxNameLength);
            state.TurnName = r.ReadString(ProtocolConstants.MaxNameLength);
            state.YourTurn = r.ReadBool();
            state.SecondsLeft = r.ReadInt32();
            state.Done = r.ReadBool();
            // This is checked after the whole message is read. A mismatched pair is refused, so
            // callers can index both lists together.
            if (state.Banned.Count != state.BannedBy.Count)
            {
                throw new ProtocolException("Ban lists differ in length");
            }
            return state;
        }
    }

    /// <summary>
    /// Length-prefixed string lists: one count byte followed by that many strings, each bounded by
    /// the caller's character limit.
    /// </summary>
    internal static class BanLists
    {
        /// <summary>Up to sixteen strings, preceded by their count.</summary>
        public static void Write(PacketWriter w, List<string> items, int maxChars = ProtocolConstants.MaxItemNameLength)
        {
            // A null list is written as an empty one, so the reading side gets a list with zero
            // entries rather than null.
            int count = items == null ? 0 : items.Count;
            if (count > ProtocolConstants.MaxBanPool)
            {
                throw new ProtocolException("Too many items");
            }
            // The count fits in a single byte because any value above MaxBanPool was rejected just
            // above.
            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                w.WriteString(items[i], maxChars);
            }
        }

        public static List<string> Read(PacketReader r, int maxChars = ProtocolConstants.MaxItemNameLength)
        {
            // The count comes from the wire, so it is checked before it sizes the list. A count of
            // zero yields an empty list.
            int count = r.ReadByte();
            if (count > ProtocolConstants.MaxBanPool)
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

    /// <summary>
    /// Upload payload for a bug report: identity, text fields, an optional log and attached files,
    /// all serialized into one versioned byte array.
    /// </summary>
    public sealed class BugReport
    {
        /// <summary>
        /// This is the first byte of every payload, and FromBytes rejects any other value. A change
        /// to the layout therefore needs a new number.
        /// </summary>
        public const byte FormatVersion = 1;

        public const int MaxTitle = 120;
        public const int MaxDescription = 8000;
        public const int MaxContact = 120;
        public const int MaxInfo = 2000;
        public const int MaxFileName = 100;
        public const int MaxAttachments = 10;
        /// <summary>
        /// This is the total for all attachments together, checked as a running sum in FromBytes.
        /// Each single file is also capped by MaxFileBytes.
        /// </summary>
        public const int MaxAttachmentBytes = 20 * 1024 * 1024;
        public const int MaxFileBytes = 15 * 1024 * 1024;
        public const int MaxLogBytes = 1024 * 1024;

        // Room for the attachment limit, a whole log and the framing.
        public const int MaxBodyBytes = 21 * 1024 * 1024 + 256 * 1024;
        /// <summary>
        /// Entries are compared against the lowercased extension, so they must be lowercase and
        /// include the leading dot.
        /// </summary>
        public static readonly string[] AllowedExtensions = { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".txt", ".log" };

        /// <summary>
        /// Only the extension is checked, and case is ignored. "shot.PNG" passes, "notes.txt.exe"
        /// fails because its extension is ".exe", and a null or extensionless name fails.
        /// </summary>
        public static bool IsAllowedFile(string name)
        {
            string extension = Path.GetExtension(name ?? "").ToLowerInvariant();
            return Array.IndexOf(AllowedExtensions, extension) >= 0;
        }

        public Guid PlayerId;
        /// <summary>
        /// Written and read as exactly TokenLength bytes, with no length prefix.
        /// </summary>
        public byte[] Token = new byte[ProtocolConstants.TokenLength];
        public string Title = "";
        public string Description = "";
        public string Contact = "";
        public string Info = "";
        public byte[] Log = new byte[0];
        public List<BugAttachment> Attachments = new List<BugAttachment>();

        /// <summary>
        /// Layout: version byte, player id, token, title, description, contact, info and log blob,
        /// then a count byte and each attachment's name and blob. No count, size or extension
        /// checks happen here; FromBytes applies them when the payload is read back.
        /// </summary>
        public byte[] ToBytes()
        {
            var w = new PacketWriter(64 * 1024);
            w.WriteByte(FormatVersion);
            w.WriteGuid(PlayerId);
            w.WriteFixedBytes(Token, ProtocolConstants.TokenLength);
            w.WriteString(Title, MaxTitle);
            w.WriteString(Description, MaxDescription);
            w.WriteString(Contact, MaxContact);
            w.WriteString(Info, MaxInfo);
            WriteBlob(w, Log);
            w.WriteByte((byte)Attachments.Count);
            foreach (var file in Attachments)
            {
                w.WriteString(file.Name, MaxFileName);
                WriteBlob(w, file.Data);
            }
            return w.ToArray();
        }

        /// <summary>
        /// Reads the layout ToBytes writes. It rejects unknown versions, oversized fields, too many
        /// or too large attachments, disallowed file types and any bytes left over.
        /// </summary>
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
                Token = r.ReadFixedBytes(ProtocolConstants.TokenLength),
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
            // The total is a long and is checked after every file, so the loop stops as soon as
            // the running sum passes the limit. For example, two 12 MiB files each pass
            // MaxFileBytes, but the total reaches 24 MiB on the second file and the report is
            // rejected.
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
            // Every field has been consumed at this point. Leftover bytes mean the sender used
            // another layout, so the report is refused rather than partly accepted.
            if (r.Remaining != 0)
            {
                throw new ProtocolException("Trailing data");
            }
            return report;
        }

        /// <summary>
        /// Sums the Data lengths of the attachments currently in the list, as a long so that
        /// several large files cannot overflow the total.
        /// </summary>
        public long AttachmentBytes()
        {
            long total = 0;
            foreach (var a in Attachments)
            {
                total += a.Data.Length;
            }
            return total;
        }

        /// <summary>
        /// A blob is a 32-bit length followed by its bytes. Null is written as length zero, and a
        /// zero length has no bytes after it.
        /// </summary>
        private static void WriteBlob(PacketWriter w, byte[] data)
        {
            data = data ?? new byte[0];
            w.WriteInt32(data.Length);
            if (data.Length != 0)
            {
                w.WriteFixedBytes(data, data.Length);
            }
        }

        /// <summary>
        /// Reads a blob written by WriteBlob. A negative length, or one above max, is refused
        /// before any bytes are read; length zero returns a new empty array.
        /// </summary>
        private static byte[] ReadBlob(PacketReader r, int max)
        {
            int length = r.ReadInt32();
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
    /// Build tags are bar-separated key-dash-value parts such as "steam-1234|mod-1.2.3". Only the
    /// keys steam and mod are written or looked up by name.
    /// </summary>
    public static class BuildTag
    {
        /// <summary>Joins the game build and the short mod version into one tag.</summary>
        public static string Compose(string steamBuild, string modVersion)
        {
            var parts = new System.Collections.Generic.List<string>();
            if (!string.IsNullOrEmpty(steamBuild))
            {
                // Adds the steam- prefix unless it is already there, so a value passed in either
                // form yields the same part.
                parts.Add(steamBuild.StartsWith("steam-", StringComparison.Ordinal) ? steamBuild : "steam-" + steamBuild);
            }
            string mod = ShortVersion(modVersion);
            if (mod.Length > 0)
            {
                parts.Add("mod-" + mod);
            }
            // A part whose input is null or empty is left out. With both inputs missing, the tag
            // is the empty string.
            return string.Join("|", parts);
        }

        /// <summary>
        /// Only keys found in both tags are compared, and a key missing on either side does not
        /// count against a match. So "steam-1|mod-1.0.0" against "mod-1.0.0" is compatible, while
        /// "mod-1.0.0" against "mod-1.0.1" is not; values are compared ordinally.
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
                // Skips the steam key, so a different game build alone never makes the result
                // false.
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
            // Version.TryParse needs at least two numeric parts, so a bare "2" or any non-numeric
            // text on either side gives false. Parts compare as numbers, so "1.10.0" is at least
            // "1.9".
            return System.Version.TryParse(ShortVersion(version ?? ""), out a)
                && System.Version.TryParse(minimum, out b)
                && a >= b;
        }

        public static string ModVersion(string tag)
        {
            string value;
            return Parse(tag).TryGetValue("mod", out value) ? value : "";
        }

        /// <summary>
        /// Splits each part at its first dash, so "mod-1.0-beta" gives the key mod and the value
        /// "1.0-beta". A later part with the same key replaces an earlier one.
        /// </summary>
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
                // Parts with no dash, a leading dash or nothing after the dash are skipped, so no
                // key or value is ever stored empty.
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
        private const string Prefix = "WKR";
        /// <summary>
        /// Thirty-two symbols, one per five-bit group. I, L, O and U are absent, which is why
        /// TryDecode maps the look-alike letters onto digits.
        /// </summary>
        private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
        private const int PayloadLength = 5;   // four for the lobby, one to notice a mistake

        public uint LobbyId;

        /// <summary>
        /// Builds the code from four id bytes plus one check byte. Five bytes are forty bits,
        /// exactly eight symbols, shown after the prefix as two groups of four.
        /// </summary>
        public static string Encode(uint lobbyId)
        {
            var writer = new PacketWriter(PayloadLength);
            writer.WriteUInt32(lobbyId);
            byte[] payload = writer.ToArray();
            byte[] data = new byte[payload.Length + 1];
            Buffer.BlockCopy(payload, 0, data, 0, payload.Length);
            // The check byte covers only the four id bytes, which matches how TryDecode recomputes
            // it.
            data[payload.Length] = Check(payload, payload.Length);
            string text = ToBase32(data);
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
            // Case, dashes and spaces are ignored, so a code typed in lowercase, run together or
            // spaced out still decodes. The prefix is optional.
            string clean = text.Trim().ToUpperInvariant().Replace("-", "").Replace(" ", "");
            if (clean.StartsWith(Prefix, StringComparison.Ordinal))
            {
                clean = clean.Substring(Prefix.Length);
            }
            // Read the letters that look like digits as those digits.
            clean = clean.Replace('O', '0').Replace('I', '1').Replace('L', '1');
            byte[] data;
            // Eight symbols decode to exactly five bytes. Any other length, or a character outside
            // the alphabet, is refused here.
            if (clean.Length != PayloadLength + 3 || !FromBase32(clean, out data) || data.Length != PayloadLength)
            {
                return false;
            }
            // A mistyped symbol changes the id bytes or the check byte, so the recomputed check
            // usually no longer matches. The code is then refused instead of naming another lobby.
            if (data[PayloadLength - 1] != Check(data, PayloadLength - 1))
            {
                return false;
            }
            // Reads only the first four bytes; the fifth is the check byte just verified.
            var reader = new PacketReader(data, 0, PayloadLength - 1);
            uint lobbyId = reader.ReadUInt32();
            // Zero is refused even when its check byte is right, so LobbyId is never zero on
            // success.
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
            // The port starts at the default, so a host typed without one still returns a usable
            // port. host may already be set when the result is false.
            port = ProtocolConstants.DefaultServerPort;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }
            string clean = text.Trim();
            // Brackets mark an IPv6 literal, whose colons would otherwise look like a port
            // separator. "[::1]:9000" gives host ::1 and port 9000, "[::1]" keeps the default
            // port, and anything else after the bracket fails.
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
            // Exactly one colon means host:port, so "name:" and ":80" both fail. With two or more
            // colons and no brackets, the whole text is taken as the host, as a bare IPv6 address
            // would be.
            if (colon >= 0 && clean.IndexOf(':') == colon)
            {
                host = clean.Substring(0, colon);
                return host.Length > 0 && TryPort(clean.Substring(colon + 1), out port);
            }
            host = clean;
            return true;
        }

        /// <summary>
        /// Accepts an invariant-culture integer from 1 to 65535; anything else fails.
        /// </summary>
        private static bool TryPort(string text, out int port)
        {
            return int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out port) && port > 0 && port < 65536;
        }

        /// <summary>A few bits of FNV, enough to catch a mistyped character; not a secret.</summary>
        private static byte Check(byte[] data, int length)
        {
            // FNV-1a over the given bytes: each byte is XORed in, then the result is multiplied by
            // the 32-bit FNV prime, letting the product wrap.
            uint hash = Fnv1a.Offset;
            for (int i = 0; i < length; ++i)
            {
                hash = unchecked((hash ^ data[i]) * 16777619u);
            }
            // Folds the hash to one byte by XORing its four bytes together, so every hash bit
            // affects the check.
            return (byte)(hash ^ (hash >> 8) ^ (hash >> 16) ^ (hash >> 24));
        }

        /// <summary>
        /// Emits bits five at a time, most significant first. Leftover bits at the end are padded
        /// with zeros on the right; the five-byte payload leaves none, giving exactly eight
        /// symbols.
        /// </summary>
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
                text.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            }
            return text.ToString();
        }

        /// <summary>
        /// Reverses ToBase32: each symbol adds five bits, and a byte is emitted whenever eight are
        /// buffered. Trailing bits that do not fill a byte are dropped, and the first character
        /// outside the alphabet returns false.
        /// </summary>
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
                // The mask keeps the buffer small. At most twelve bits are ever pending, so
                // nothing still needed is cut off.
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
