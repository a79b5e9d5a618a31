/*
 * Defines the messages for signing in, clock pings, the ranked queue and private lobbies; each is
 * a Message whose Write and static Read list fields in the same order. A session opens with
 * ClientHello, which is answered by ServerWelcome or by an ErrorMessage. Strings are capped either
 * by ProtocolConstants lengths or by a literal 32 for build and version text, and each Read uses
 * the same cap as its Write. Small enums travel as single bytes; on read, rule flags are masked
 * and modes go through ProtocolChecks rather than a plain cast.
 */
using System;

namespace WKRace.Protocol
{
    // Signing in, ping, the ranked queue and private lobbies.

    /// <summary>
    /// The first message a client sends. The server refuses any other protocol version, so it
    /// leads the body and defaults to the one this build speaks.
    /// </summary>
    public sealed class ClientHello : Message
    {
        public int ProtocolVersion = ProtocolConstants.ProtocolVersion;
        public Guid PlayerId;
        /// <summary>Always <see cref="ProtocolConstants.TokenLength"/> bytes.</summary>
        public byte[] Token = new byte[ProtocolConstants.TokenLength];
        public string Name = "";
        public string ClientVersion = "";
        public bool GameConnected;
        public override MessageType Type { get { return MessageType.ClientHello; } }

        public override void Write(PacketWriter w)
        {
            w.WriteInt32(ProtocolVersion);
            w.WriteGuid(PlayerId);
            // A fixed count and no length prefix: Read takes back exactly TokenLength bytes, so
            // the name and later fields always begin at the same offset.
            w.WriteFixedBytes(Token, ProtocolConstants.TokenLength);
            w.WriteString(Name, ProtocolConstants.MaxNameLength);
            // The literal 32 here and in Read must change together, or the two sides disagree on
            // the version field.
            w.WriteString(ClientVersion, 32);
            w.WriteBool(GameConnected);
        }

        public static ClientHello Read(PacketReader r)
        {
            return new ClientHello
            {
                ProtocolVersion = r.ReadInt32(), PlayerId = r.ReadGuid(), Token = r.ReadFixedBytes(ProtocolConstants.TokenLength),
                Name = r.ReadString(ProtocolConstants.MaxNameLength), ClientVersion = r.ReadString(32), GameConnected = r.ReadBool(),
            };
        }
    }

    /// <summary>The answer to an accepted hello: who the player is and how the server stands.</summary>
    public sealed class ServerWelcome : Message
    {
        public Guid PlayerId;
        public string Name = "";
        public int Rating;
        public int Wins;
        public int Losses;
        public long ServerTimeMs;
        public int PlayersOnline;
        public int PlayersQueued;
        public bool SteamAvailable;
        public bool SteamLinked;
        public bool SteamRequiredForRanked;
        public override MessageType Type { get { return MessageType.ServerWelcome; } }

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(PlayerId);
            w.WriteString(Name, ProtocolConstants.MaxNameLength);
            w.WriteInt32(Rating);
            w.WriteInt32(Wins);
            w.WriteInt32(Losses);
            // The only 64-bit field here; a reader that reads it as 32 bits would shift every
            // field after it.
            w.WriteInt64(ServerTimeMs);
            w.WriteInt32(PlayersOnline);
            w.WriteInt32(PlayersQueued);
            w.WriteBool(SteamAvailable);
            w.WriteBool(SteamLinked);
            w.WriteBool(SteamRequiredForRanked);
        }

        public static ServerWelcome Read(PacketReader r)
        {
            // Guid, name, three ints, the int64 time, two counts and three bools, the same order
            // Write uses.
            return new ServerWelcome
            {
                PlayerId = r.ReadGuid(), Name = r.ReadString(ProtocolConstants.MaxNameLength),
                Rating = r.ReadInt32(), Wins = r.ReadInt32(), Losses = r.ReadInt32(), ServerTimeMs = r.ReadInt64(),
                PlayersOnline = r.ReadInt32(), PlayersQueued = r.ReadInt32(),
                SteamAvailable = r.ReadBool(), SteamLinked = r.ReadBool(), SteamRequiredForRanked = r.ReadBool(),
            };
        }
    }

    /// <summary>A refusal or failure: the code the client acts on and the text it shows.</summary>
    public sealed class ErrorMessage : Message
    {
        public ErrorCode Code;
        public string Text = "";
        public override MessageType Type { get { return MessageType.Error; } }

        /// <summary>
        /// There is no parameterless constructor, so Read goes through this one as well; a null
        /// text becomes empty, so Write never sees null.
        /// </summary>
        public ErrorMessage(ErrorCode code, string text)
        {
            Code = code;
            Text = text ?? "";
        }

        public override void Write(PacketWriter w)
        {
            // The code travels as one byte, and Read casts that byte straight back to ErrorCode.
            w.WriteByte((byte)Code);
            w.WriteString(Text, ProtocolConstants.MaxTextLength);
        }

        public static ErrorMessage Read(PacketReader r)
        {
            return new ErrorMessage((ErrorCode)r.ReadByte(), r.ReadString(ProtocolConstants.MaxTextLength));
        }
    }

    public sealed class Ping : Message
    {
        /// <summary>The sender's clock in Unix milliseconds, echoed back in the Pong.</summary>
        public long ClientTimeMs;
        public override MessageType Type { get { return MessageType.Ping; } }

        public override void Write(PacketWriter w)
        {
            w.WriteInt64(ClientTimeMs);
        }

        public static Ping Read(PacketReader r)
        {
            return new Ping { ClientTimeMs = r.ReadInt64() };
        }
    }

    public sealed class Pong : Message
    {
        /// <summary>
        /// Subtracting the echoed ClientTimeMs from the sender's clock when the Pong arrives gives
        /// the round trip: sent at 1000 and answered at 1080 is 80 ms.
        /// </summary>
        public long ClientTimeMs;
        public long ServerTimeMs;
        public override MessageType Type { get { return MessageType.Pong; } }

        public override void Write(PacketWriter w)
        {
            w.WriteInt64(ClientTimeMs);
            w.WriteInt64(ServerTimeMs);
        }

        public static Pong Read(PacketReader r)
        {
            return new Pong { ClientTimeMs = r.ReadInt64(), ServerTimeMs = r.ReadInt64() };
        }
    }

    public sealed class QueueJoin : Message
    {
        public string GameBuild = "";
        public override MessageType Type { get { return MessageType.QueueJoin; } }

        public override void Write(PacketWriter w)
        {
            // A null build is written as empty, and the text is capped at 32 characters.
            w.WriteString(GameBuild ?? "", 32);
        }

        public static QueueJoin Read(PacketReader r)
        {
            return new QueueJoin { GameBuild = r.ReadString(32) };
        }
    }

    public sealed class QueueLeave : Message
    {
        public override MessageType Type { get { return MessageType.QueueLeave; } }

        /// <summary>
        /// The body is empty, so the encoded message is only its type byte and any extra byte fails
        /// Decode's trailing check.
        /// </summary>
        public override void Write(PacketWriter w)
        {
        }

        public static QueueLeave Read(PacketReader r)
        {
            return new QueueLeave();
        }
    }

    public sealed class QueueStatus : Message
    {
        public bool Queued;
        public int PlayersQueued;
        public int WaitSeconds;
        public override MessageType Type { get { return MessageType.QueueStatus; } }

        public override void Write(PacketWriter w)
        {
            w.WriteBool(Queued);
            w.WriteInt32(PlayersQueued);
            w.WriteInt32(WaitSeconds);
        }

        public static QueueStatus Read(PacketReader r)
        {
            // Bool, then the two ints, the same order as Write.
            return new QueueStatus { Queued = r.ReadBool(), PlayersQueued = r.ReadInt32(), WaitSeconds = r.ReadInt32() };
        }
    }

    /// <summary>Everything a racer needs to set up a match.</summary>
    public sealed class MatchFound : Message
    {
        public Guid MatchId;
        public int Seed;
        public string OpponentName = "";
        public int OpponentRating;
        public bool Competitive;
        public int TimeLimitSeconds;
        /// <summary>How far the race has run for a racer who rejoins it; -1 while it has not started.</summary>
        public int ResumeElapsedMs = -1;
        public int Attempt;
        public int GraceSeconds;
        public bool Ranked;
        public MatchRules Rules;
        public MatchMode Mode;
        public byte YourRacer;
        /// <summary>Goes out as one byte, like the lobby's MaxPlayers.</summary>
        public int PlayerCount;
        public int ReadySeconds;
        public byte Segment;
        public override MessageType Type { get { return MessageType.MatchFound; } }

        /// <summary>
        /// True when the ArtifactBans bit is set in Rules, whatever other bits are set.
        /// </summary>
        public bool ArtifactBans { get { return (Rules & MatchRules.ArtifactBans) != 0; } }

        public bool Party { get { return Mode == MatchMode.Party; } }

        public override void Write(PacketWriter w)
        {
            w.WriteGuid(MatchId);
            w.WriteInt32(Seed);
            w.WriteString(OpponentName, ProtocolConstants.MaxNameLength);
            w.WriteInt32(OpponentRating);
            w.WriteBool(Competitive);
            w.WriteInt32(TimeLimitSeconds);
            w.WriteInt32(ResumeElapsedMs);
            w.WriteInt32(Attempt);
            w.WriteInt32(GraceSeconds);
            w.WriteBool(Ranked);
            // The whole Rules byte is sent, but Read keeps only the low four bits: 0x13 comes back
            // as 0x03, so a flag above 0x0F does not survive the trip.
            w.WriteByte((byte)Rules);
            w.WriteByte((byte)Mode);
            w.WriteByte(YourRacer);
            // Cut to one byte, so only counts from 0 to 255 come back unchanged; Read widens the
            // byte back to int.
            w.WriteByte((byte)PlayerCount);
            w.WriteInt32(ReadySeconds);
            w.WriteByte(Segment);
        }

        public static MatchFound Read(PacketReader r)
        {
            return new MatchFound
            {
                MatchId = r.ReadGuid(), Seed = r.ReadInt32(),
                OpponentName = r.ReadString(ProtocolConstants.MaxNameLength), OpponentRating = r.ReadInt32(),
                Competitive = r.ReadBool(), TimeLimitSeconds = r.ReadInt32(), ResumeElapsedMs = r.ReadInt32(),
                Attempt = r.ReadInt32(), GraceSeconds = r.ReadInt32(), Ranked = r.ReadBool(),
                Rules = (MatchRules)(r.ReadByte() & 0x0F), Mode = ProtocolChecks.Mode(r.ReadByte()),
                YourRacer = r.ReadByte(), PlayerCount = r.ReadByte(), ReadySeconds = r.ReadInt32(), Segment = r.ReadByte(),
            };
        }
    }

    public sealed class LobbyCreate : Message
    {
        public string GameBuild = "";
        public MatchMode Mode;
        public MatchRules Rules;
        public bool AllowUnapproved;
        /// <summary>
        /// Segment is a single byte here, as it is in MatchFound.
        /// </summary>
        public byte Segment;
        public override MessageType Type { get { return MessageType.LobbyCreate; } }

        public override void Write(PacketWriter w)
        {
            w.WriteString(GameBuild ?? "", 32);
            w.WriteByte((byte)Mode);
            // Rules is masked to its low four bits on read, as in MatchFound, while Mode goes
            // through ProtocolChecks.LobbyMode, a different check from MatchFound's Mode.
            w.WriteByte((byte)Rules);
            w.WriteBool(AllowUnapproved);
            w.WriteByte(Segment);
        }

        public static LobbyCreate Read(PacketReader r)
        {
            return new LobbyCreate
            {
                GameBuild = r.ReadString(32), Mode = ProtocolChecks.LobbyMode(r.ReadByte()),
                Rules = (MatchRules)(r.ReadByte() & 0x0F), AllowUnapproved = r.ReadBool(), Segment = r.ReadByte(),
            };
        }
    }

    public sealed class LobbyCreated : Message
    {
        public uint LobbyId;
        public string PublicAddress = "";
        public int ExpiresInSeconds;
        public override MessageType Type { get { return MessageType.LobbyCreated; } }

        public override void Write(PacketWriter w)
        {
            w.WriteUInt32(LobbyId);
            // A null address is written as empty and capped at MaxAddressLength.
            w.WriteString(PublicAddress ?? "", ProtocolConstants.MaxAddressLength);
            w.WriteInt32(ExpiresInSeconds);
        }

        public static LobbyCreated Read(PacketReader r)
        {
            return new LobbyCreated
            {
                LobbyId = r.ReadUInt32(), PublicAddress = r.ReadString(ProtocolConstants.MaxAddressLength), ExpiresInSeconds = r.ReadInt32(),
            };
        }
    }

    public sealed class LobbyJoin : Message
    {
        public uint LobbyId;
        public string GameBuild = "";
        public override MessageType Type { get { return MessageType.LobbyJoin; } }

        public override void Write(PacketWriter w)
        {
            w.WriteUInt32(LobbyId);
            w.WriteString(GameBuild ?? "", 32);
        }

        public static LobbyJoin Read(PacketReader r)
        {
            // The lobby id comes first, then the build text with the same 32 cap as QueueJoin and
            // LobbyCreate.
            return new LobbyJoin { LobbyId = r.ReadUInt32(), GameBuild = r.ReadString(32) };
        }
    }

    public sealed class LobbyCancel : Message
    {
        public override MessageType Type { get { return MessageType.LobbyCancel; } }

        /// <summary>
        /// The body is empty, so only the type byte goes out, as with QueueLeave.
        /// </summary>
        public override void Write(PacketWriter w)
        {
        }

        public static LobbyCancel Read(PacketReader r)
        {
            return new LobbyCancel();
        }
    }

    public sealed class LobbyClosed : Message
    {
        public uint LobbyId;
        public string Reason = "";
        public override MessageType Type { get { return MessageType.LobbyClosed; } }

        public override void Write(PacketWriter w)
        {
            w.WriteUInt32(LobbyId);
            // Reason is capped at MaxTextLength, the same limit ErrorMessage uses for its text.
            w.WriteString(Reason, ProtocolConstants.MaxTextLength);
        }

        public static LobbyClosed Read(PacketReader r)
        {
            return new LobbyClosed { LobbyId = r.ReadUInt32(), Reason = r.ReadString(ProtocolConstants.MaxTextLength) };
        }
    }
}
