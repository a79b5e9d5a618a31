/*
 * Defines the wire messages for chat typing notices, the paged online-player list, player profiles
 * and run notes. Each class writes its fields to a PacketWriter in a fixed order, and its static
 * Read takes them back in that same order, so the two must change together. Variable-length parts,
 * meaning list entries and profile places, are preceded by a one-byte count. Writers cap that
 * count silently, while readers reject anything above the cap with a ProtocolException.
 */
using System;
using System.Collections.Generic;

namespace WKRace.Protocol
{
    /// <summary>
    /// Tells a chat room that a named user started or stopped typing. Both Write and Read bound the
    /// name by ProtocolConstants.MaxNameLength.
    /// </summary>
    public sealed class ChatTypingNote : Message
    {
        public byte Room;
        public string From = "";
        public bool Typing;

        public override MessageType Type { get { return MessageType.ChatTypingNote; } }
        public override void Write(PacketWriter w)
        {
            w.WriteByte(Room);
            w.WriteString(From, ProtocolConstants.MaxNameLength);
            w.WriteBool(Typing);
        }

        public static ChatTypingNote Read(PacketReader r)
        {
            return new ChatTypingNote
            {
                Room = r.ReadByte(),
                From = r.ReadString(ProtocolConstants.MaxNameLength),
                Typing = r.ReadBool()
            };
        }
    }

    // Paged discovery. "You" is marked by the server, since only it knows
    // whose connection is asking.
    public sealed class OnlineListRequest : Message
    {
        /// <summary>
        /// Position in the full list where the wanted page starts. As a ushort, it cannot point
        /// past 65535.
        /// </summary>
        public ushort Offset;

        public override MessageType Type { get { return MessageType.OnlineListRequest; } }
        public override void Write(PacketWriter w)
        {
            w.WriteUInt16(Offset);
        }

        public static OnlineListRequest Read(PacketReader r)
        {
            return new OnlineListRequest { Offset = r.ReadUInt16() };
        }
    }

    /// <summary>
    /// One row of an OnlineList page. It has no Write or Read of its own and is serialized field by
    /// field inside OnlineList, so a new field means editing both loops there.
    /// </summary>
    public sealed class OnlineEntry
    {
        public uint Tag;
        public string Name = "";
        public PlayerActivity Activity;
        public uint LobbyId;
        public bool Watchable;
        public bool You;
    }

    public sealed class OnlineList : Message
    {
        /// <summary>
        /// Most entries one page carries. Write sends only the first 20 of Entries and drops the
        /// rest without error, while Read throws on a count above 20. For example, 25 entries are
        /// written as a count of 20.
        /// </summary>
        public const int PageSize = 20;

        /// <summary>
        /// Count of players across all pages, not of this page's Entries, so it can exceed
        /// PageSize.
        /// </summary>
        public ushort Total;
        public ushort Offset;
        public readonly List<OnlineEntry> Entries = new List<OnlineEntry>();

        public override MessageType Type { get { return MessageType.OnlineList; } }
        public override void Write(PacketWriter w)
        {
            // The cap also keeps the count inside the single byte it is written as.
            int count = Math.Min(Entries.Count, PageSize);
            w.WriteUInt16(Total);
            w.WriteUInt16(Offset);
            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                var entry = Entries[i];
                w.WriteUInt32(entry.Tag);
                w.WriteString(entry.Name, ProtocolConstants.MaxNameLength);
                w.WriteByte((byte)entry.Activity);
                w.WriteUInt32(entry.LobbyId);
                w.WriteBool(entry.Watchable);
                w.WriteBool(entry.You);
            }
        }

        public static OnlineList Read(PacketReader r)
        {
            var list = new OnlineList
            {
                Total = r.ReadUInt16(),
                Offset = r.ReadUInt16()
            };
            // The count is checked before any entry is read, so an oversized page fails at once
            // instead of consuming the bytes that follow.
            int count = r.ReadByte();
            if (count > PageSize)
                throw new ProtocolException("Too many players in a list page");
            for (int i = 0; i < count; i++)
            {
                list.Entries.Add(new OnlineEntry
                {
                    Tag = r.ReadUInt32(),
                    Name = r.ReadString(ProtocolConstants.MaxNameLength),
                    Activity = ActivityOf(r.ReadByte()),
                    LobbyId = r.ReadUInt32(),
                    Watchable = r.ReadBool(),
                    You = r.ReadBool()
                });
            }
            return list;
        }

        // Unknown activities from a newer peer read as plain "online".
        private static PlayerActivity ActivityOf(byte value)
        {
            // Values 0 through 6 are cast directly, and anything larger, for example 9, becomes
            // PlayerActivity.Online, so Read never fails on this byte.
            if (value > 6)
                return PlayerActivity.Online;
            return (PlayerActivity)value;
        }
    }

    /// <summary>
    /// Asks for one player's Profile by a 32-bit Tag, the same width as the Tag in OnlineEntry and
    /// Profile.
    /// </summary>
    public sealed class ProfileRequest : Message
    {
        public uint Tag;

        public override MessageType Type { get { return MessageType.ProfileRequest; } }
        public override void Write(PacketWriter w)
        {
            w.WriteUInt32(Tag);
        }

        public static ProfileRequest Read(PacketReader r)
        {
            return new ProfileRequest { Tag = r.ReadUInt32() };
        }
    }

    /// <summary>
    /// One board standing inside Profile.Places, sent as a board byte followed by two Int32 values.
    /// </summary>
    public sealed class ProfilePlace
    {
        public BoardKind Board;
        public int Rank;
        public int Value;
    }

    public sealed class Profile : Message
    {
        /// <summary>
        /// Same pattern as OnlineList.PageSize: Write drops places beyond the first 16, and Read
        /// rejects a count over 16.
        /// </summary>
        public const int MaxPlaces = 16;

        public uint Tag;
        /// <summary>
        /// The fields after Found are written and read even when it is false, so the packet layout
        /// never depends on it.
        /// </summary>
        public bool Found;
        public string Name = "";
        public int Rating;
        public int Wins;
        public int Losses;
        public int RankedRuns;
        public int UnrankedRuns;
        public int Resets;
        public readonly List<ProfilePlace> Places = new List<ProfilePlace>();

        public override MessageType Type { get { return MessageType.Profile; } }
        public override void Write(PacketWriter w)
        {
            w.WriteUInt32(Tag);
            w.WriteBool(Found);
            w.WriteString(Name, ProtocolConstants.MaxNameLength);
            w.WriteInt32(Rating);
            w.WriteInt32(Wins);
            w.WriteInt32(Losses);
            w.WriteInt32(RankedRuns);
            w.WriteInt32(UnrankedRuns);
            w.WriteInt32(Resets);
            int count = Math.Min(Places.Count, MaxPlaces);
            w.WriteByte((byte)count);
            for (int i = 0; i < count; i++)
            {
                w.WriteByte((byte)Places[i].Board);
                w.WriteInt32(Places[i].Rank);
                w.WriteInt32(Places[i].Value);
            }
        }

        public static Profile Read(PacketReader r)
        {
            var profile = new Profile
            {
                Tag = r.ReadUInt32(),
                Found = r.ReadBool(),
                Name = r.ReadString(ProtocolConstants.MaxNameLength),
                Rating = r.ReadInt32(),
                Wins = r.ReadInt32(),
                Losses = r.ReadInt32(),
                RankedRuns = r.ReadInt32(),
                UnrankedRuns = r.ReadInt32(),
                Resets = r.ReadInt32()
            };
            int count = r.ReadByte();
            if (count > MaxPlaces)
                throw new ProtocolException("Too many places in a profile");
            for (int i = 0; i < count; i++)
            {
                // The board byte is cast straight to BoardKind with no fallback, unlike ActivityOf
                // in OnlineList.
                profile.Places.Add(new ProfilePlace
                {
                    Board = (BoardKind)r.ReadByte(),
                    Rank = r.ReadInt32(),
                    Value = r.ReadInt32()
                });
            }
            return profile;
        }
    }

    /// <summary>
    /// Short run notice with a Kind byte and a Segment byte. Read takes Kind as any byte without
    /// comparing it to Finished or Restarted.
    /// </summary>
    public sealed class RunNote : Message
    {
        public const byte Finished = 1;
        public const byte Restarted = 2;

        public byte Kind;
        public byte Segment;

        public override MessageType Type { get { return MessageType.RunNote; } }
        public override void Write(PacketWriter w)
        {
            w.WriteByte(Kind);
            w.WriteByte(Segment);
        }

        public static RunNote Read(PacketReader r)
        {
            return new RunNote
            {
                Kind = r.ReadByte(),
                Segment = r.ReadByte()
            };
        }
    }
}
