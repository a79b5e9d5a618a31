using System;

namespace WKRace.Protocol
{
    /// <summary>
    /// The player's mod settings that other clients need to know.
    /// </summary>
    public sealed class ModSettings : Message
    {
        public override MessageType Type => MessageType.ModSettings;

        /// <summary>
        /// How opaque other players' ghosts are drawn, in percent.
        /// </summary>
        public int GhostOpacityPercent = 45;

        /// <summary>
        /// This player's current key bindings, or null when not sent.
        /// </summary>
        public KeyBindings Keys;

        public override void Write(PacketWriter w)
        {
            // The value is clamped to 0..100 before the byte cast, so 300 goes out as 100 rather
            // than wrapping to 44.
            w.WriteByte((byte)Math.Max(0, Math.Min(100, GhostOpacityPercent)));
            // A presence byte comes before the bindings, and when Keys is null nothing follows it.
            w.WriteBool(Keys != null);
            if (Keys != null) Keys.Write(w);
        }

        public static ModSettings Read(PacketReader r)
        {
            ModSettings m = new ModSettings();
            // Read clamps only the top, because a byte can't be negative. A sender's 255 becomes
            // 100.
            m.GhostOpacityPercent = Math.Min(100, (int)r.ReadByte());
            if (r.ReadBool()) m.Keys = KeyBindings.Read(r);
            return m;
        }
    }

    /// <summary>One chat line the client sends.</summary>
    public sealed class ChatSend : Message
    {
        public override MessageType Type => MessageType.ChatSend;
        public String Text = "";

        /// <summary>Which chat room the line is for.</summary>
        public Byte Room;

        public override void Write(PacketWriter w)
        {
            // Room comes after the text, so it sits at an offset that depends on the text's
            // length.
            w.WriteString(Text, ProtocolConstants.MaxChatLength);
            w.WriteByte(Room);
        }

        public static ChatSend Read(PacketReader r) => new ChatSend
        {
            Text = r.ReadString(ProtocolConstants.MaxChatLength),
            Room = r.ReadByte()
        };
    }

    /// <summary>One chat line with its speaker filled in.</summary>
    public sealed class ChatMessage : Message
    {
        public override MessageType Type => MessageType.ChatMessage;
        public String From = "";
        public String Text = "";
        public Boolean System;

        /// <summary>Which chat room this line belongs to.</summary>
        public Byte Room;

        /// <summary>
        /// When the line was sent, in Unix milliseconds.
        /// </summary>
        public Int64 SentUnixMs = 0;

        /// <summary>
        /// A stored line replayed from history rather than sent live.
        /// </summary>
        public Boolean History = false;

        /// <summary>Where nonzero, how much is left of a chat silence.</summary>
        public Int32 SilencedMs = 0;

        public override void Write(PacketWriter w)
        {
            w.WriteString(From, ProtocolConstants.MaxNameLength);
            w.WriteString(Text, ProtocolConstants.MaxChatLength);
            w.WriteBool(System);
            w.WriteByte(Room);
            // SentUnixMs is a full 8 bytes, so it holds Unix milliseconds without wrapping.
            w.WriteInt64(SentUnixMs);
            w.WriteBool(History);
            w.WriteInt32(SilencedMs);
        }

        /// <summary>
        /// Fields are read in the same order Write sends them. Every field is required, and a
        /// shorter body throws as truncated.
        /// </summary>
        public static ChatMessage Read(PacketReader r) => new ChatMessage
        {
            From = r.ReadString(ProtocolConstants.MaxNameLength),
            Text = r.ReadString(ProtocolConstants.MaxChatLength),
            System = r.ReadBool(),
            Room = r.ReadByte(),
            SentUnixMs = r.ReadInt64(),
            History = r.ReadBool(),
            SilencedMs = r.ReadInt32()
        };
    }

    /// <summary>
    /// A member joining or leaving a chat room.
    /// </summary>
    public sealed class ChatJoin : Message
    {
        public override MessageType Type => MessageType.ChatJoin;
        public Byte Room;
        public Boolean Join;

        public override void Write(PacketWriter w)
        {
            w.WriteByte(Room);
            w.WriteBool(Join);
        }

        public static ChatJoin Read(PacketReader r) => new ChatJoin
        {
            Room = r.ReadByte(),
            Join = r.ReadBool()
        };
    }

    /// <summary>
    /// Whether a member is typing in a chat room.
    /// </summary>
    public sealed class ChatTyping : Message
    {
        public override MessageType Type => MessageType.ChatTyping;
        public Byte Room;
        public Boolean Typing;

        public override void Write(PacketWriter w)
        {
            w.WriteByte(Room);
            w.WriteBool(Typing);
        }

        public static ChatTyping Read(PacketReader r) => new ChatTyping
        {
            Room = r.ReadByte(),
            Typing = r.ReadBool()
        };
    }
}
