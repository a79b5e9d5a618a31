/*
 * Message types for server status, solo starts, Steam identity, key bindings and the Steam link
 * exchange, plus helpers that turn match rules and modes into display text. Each message names its
 * MessageType, writes its fields with a PacketWriter, and rebuilds them with a static Read that
 * must take the same fields in the same order with the same length caps. KeyBindings is not a
 * message itself. ModKeys carries it, and its Read accepts shorter payloads so that later-added
 * bindings fall back to their defaults.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WKRace.Protocol
{
    // Match options and client settings: rules text, server status, solo start, key bindings, Steam identity
    // and the Steam link exchange.

    public static class RulesText
    {
        /// <summary>
        /// Artifact bans come first, then curated seeds. Curated seeds are named alone when every
        /// CuratedSeeds bit is set; otherwise the set kinds are listed in brackets. For example,
        /// bans plus only the food and items kinds gives "Artifact bans, curated seeds (food,
        /// items)", and no flags at all give "No modifiers".
        /// </summary>
        public static string Describe(MatchRules rules)
        {
            var parts = new List<string>();
            if ((rules & MatchRules.ArtifactBans) != 0) parts.Add("artifact bans");
            var curated = rules & MatchRules.CuratedSeeds;
            if (curated == MatchRules.CuratedSeeds) parts.Add("curated seeds");
            else if (curated != 0)
            {
                var kinds = new List<string>();
                if ((curated & MatchRules.DeepStorageFood) != 0) kinds.Add("food");
                if ((curated & MatchRules.GuaranteedPerks) != 0) kinds.Add("perks");
                if ((curated & MatchRules.GuaranteedItems) != 0) kinds.Add("items");
                parts.Add("curated seeds (" + string.Join(", ", kinds) + ")");
            }
            if (parts.Count == 0) return "No modifiers";
            var text = string.Join(", ", parts);
            // Only the first letter is raised, so every later part stays lower case.
            return char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>
        /// Any mode other than Party or Solo is shown as "1v1".
        /// </summary>
        public static string Mode(MatchMode mode) => mode == MatchMode.Party ? "Party" : mode == MatchMode.Solo ? "Solo" : "1v1";
    }

    public sealed class ServerStatus : Message
    {
        public const int MaxVersionLength = 32;

        public int PlayersOnline;
        public string LatestVersion = "";
        public int PlayersQueued;

        public override MessageType Type => MessageType.ServerStatus;

        public override void Write(PacketWriter w)
        {
            w.WriteInt32(PlayersOnline);
            // A null version goes out as empty text; Read must use the same MaxVersionLength cap.
            w.WriteString(LatestVersion ?? "", MaxVersionLength);
            w.WriteInt32(PlayersQueued);
        }

        public static ServerStatus Read(PacketReader r) => new ServerStatus
        {
            PlayersOnline = r.ReadInt32(),
            LatestVersion = r.ReadString(MaxVersionLength),
            PlayersQueued = r.ReadInt32()
        };
    }

    public sealed class SoloStart : Message
    {
        public string GameBuild = "";
        public byte Segment;

        public override MessageType Type => MessageType.SoloStart;

        public override void Write(PacketWriter w)
        {
            // The cap of 32 must stay equal here and in Read, since Segment is read straight after
            // the build string.
            w.WriteString(GameBuild ?? "", 32);
            w.WriteByte(Segment);
        }

        public static SoloStart Read(PacketReader r) => new SoloStart
        {
            GameBuild = r.ReadString(32),
            Segment = r.ReadByte()
        };
    }

    // Key codes as the game's input system numbers them.
    public sealed class KeyBindings
    {
        public const int DefaultChat = 289;

        public int Ready = 290;
        public int Forfeit = 291;
        public int Splits = 288;
        public int Ghost = 287;
        public int Chat = DefaultChat;
        public int EndRun = 45;
        public int KeepRunning = 61;
        public int SpectateView = 118;

        // Printable characters and the keypad type into a text field.
        public static bool TypesText(int key) => key >= 32 && key <= 126 || key >= 256 && key <= 271;

        /// <summary>
        /// Writes all eight bindings in a fixed order. Read relies on the first five always being
        /// present, with EndRun, KeepRunning and SpectateView trailing, so any new key belongs at
        /// the end.
        /// </summary>
        public void Write(PacketWriter w)
        {
            w.WriteInt32(Ready);
            w.WriteInt32(Forfeit);
            w.WriteInt32(Splits);
            w.WriteInt32(Ghost);
            w.WriteInt32(Chat);
            w.WriteInt32(EndRun);
            w.WriteInt32(KeepRunning);
            w.WriteInt32(SpectateView);
        }

        // Older clients send fewer keys; the rest keep their defaults.
        public static KeyBindings Read(PacketReader r)
        {
            var keys = new KeyBindings
            {
                Ready = r.ReadInt32(),
                Forfeit = r.ReadInt32(),
                Splits = r.ReadInt32(),
                Ghost = r.ReadInt32(),
                Chat = r.ReadInt32()
            };
            // Reads EndRun and KeepRunning only when at least 8 bytes remain, and SpectateView
            // only when 4 more remain. A five-key payload therefore keeps EndRun 45, KeepRunning
            // 61 and SpectateView 118.
            if (r.Remaining >= 8)
            {
                keys.EndRun = r.ReadInt32();
                keys.KeepRunning = r.ReadInt32();
            }
            if (r.Remaining >= 4) keys.SpectateView = r.ReadInt32();
            return keys;
        }

        /// <summary>
        /// Null gives false; otherwise all eight bindings must match.
        /// </summary>
        public bool Same(KeyBindings other) =>
            other != null && Ready == other.Ready && Forfeit == other.Forfeit && Splits == other.Splits
            && Ghost == other.Ghost && Chat == other.Chat && EndRun == other.EndRun
            && KeepRunning == other.KeepRunning && SpectateView == other.SpectateView;

        /// <summary>
        /// Every field is an int, so the memberwise copy shares nothing with the original.
        /// </summary>
        public KeyBindings Clone() => (KeyBindings)MemberwiseClone();
    }

    public sealed class SteamIdentity : Message
    {
        public ulong SteamId;

        public override MessageType Type => MessageType.SteamIdentity;

        /// <summary>
        /// The unsigned id travels as a signed Int64. In the default unchecked context the casts
        /// keep all 64 bits, so ids above long.MaxValue come back unchanged.
        /// </summary>
        public override void Write(PacketWriter w) { w.WriteInt64((long)SteamId); }

        public static SteamIdentity Read(PacketReader r) => new SteamIdentity { SteamId = (ulong)r.ReadInt64() };
    }

    public sealed class ModKeys : Message
    {
        public KeyBindings Keys = new KeyBindings();

        public override MessageType Type => MessageType.ModKeys;

        public override void Write(PacketWriter w) { Keys.Write(w); }

        /// <summary>
        /// The bindings fill the whole payload, which lets KeyBindings.Read use the remaining
        /// length to detect an older client's shorter key set.
        /// </summary>
        public static ModKeys Read(PacketReader r) => new ModKeys { Keys = KeyBindings.Read(r) };
    }

    public sealed class SteamLinkStart : Message
    {
        public override MessageType Type => MessageType.SteamLinkStart;

        /// <summary>
        /// Carries no fields; the message type alone is the content.
        /// </summary>
        public override void Write(PacketWriter w) { }

        public static SteamLinkStart Read(PacketReader r) => new SteamLinkStart();
    }

    public sealed class SteamLinkUrl : Message
    {
        public string Url = "";

        public override MessageType Type => MessageType.SteamLinkUrl;

        public override void Write(PacketWriter w) { w.WriteString(Url, ProtocolConstants.MaxUrlLength); }

        public static SteamLinkUrl Read(PacketReader r) => new SteamLinkUrl { Url = r.ReadString(ProtocolConstants.MaxUrlLength) };
    }

    public sealed class SteamLinkResult : Message
    {
        public bool Ok;
        public string Message = "";
        public Guid PlayerId;
        /// <summary>
        /// Empty means no token. Any other length must be exactly TokenLength, or Write throws.
        /// </summary>
        public byte[] Token = new byte[0];
        public string Name = "";
        public int Rating;
        public int Wins;
        public int Losses;

        public override MessageType Type => MessageType.SteamLinkResult;

        public override void Write(PacketWriter w)
        {
            w.WriteBool(Ok);
            w.WriteString(Message, ProtocolConstants.MaxTextLength);
            w.WriteGuid(PlayerId);
            if (Token.Length != 0 && Token.Length != ProtocolConstants.TokenLength) throw new ProtocolException("Bad token length");
            // A presence flag comes before the token bytes, so Read returns an empty array without
            // reading any token bytes when the flag is false.
            w.WriteBool(Token.Length != 0);
            if (Token.Length != 0) w.WriteFixedBytes(Token, ProtocolConstants.TokenLength);
            w.WriteString(Name, ProtocolConstants.MaxNameLength);
            w.WriteInt32(Rating);
            w.WriteInt32(Wins);
            w.WriteInt32(Losses);
        }

        public static SteamLinkResult Read(PacketReader r) => new SteamLinkResult
        {
            Ok = r.ReadBool(),
            Message = r.ReadString(ProtocolConstants.MaxTextLength),
            PlayerId = r.ReadGuid(),
            Token = r.ReadBool() ? r.ReadFixedBytes(ProtocolConstants.TokenLength) : new byte[0],
            Name = r.ReadString(ProtocolConstants.MaxNameLength),
            Rating = r.ReadInt32(),
            Wins = r.ReadInt32(),
            Losses = r.ReadInt32()
        };
    }
}
