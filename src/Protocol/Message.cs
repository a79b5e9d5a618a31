/*
 * Turns messages into bytes and back, and wraps those bytes in length-prefixed frames on a stream.
 * A sender calls MessageCodec.Encode and then FrameIO.WriteFrame. A receiver calls
 * FrameIO.ReadFrame and hands the body to MessageCodec.Decode, which switches on the leading type
 * byte to the matching static Read. The two sides agree only while each type's Write and Read
 * handle the same fields in the same order. No state is shared: every call works on its own writer
 * or reader.
 */
using System.IO;

namespace WKRace.Protocol
{
    /// <summary>
    /// One message on the wire. Each kind names its <see cref="MessageType"/>, writes its body and
    /// has a static Read that takes the body back.
    /// </summary>
    public abstract class Message
    {
        /// <summary>
        /// The byte Encode puts ahead of the body and Decode switches on; each kind returns one
        /// fixed value.
        /// </summary>
        public abstract MessageType Type { get; }

        /// <summary>
        /// Writes the body only, since Encode adds the type byte, and it must write fields in
        /// exactly the order the kind's static Read takes them back.
        /// </summary>
        public abstract void Write(PacketWriter w);
    }

    /// <summary>
    /// A message as bytes: the type byte, then the body.
    /// </summary>
    public static class MessageCodec
    {
        public static byte[] Encode(Message message)
        {
            var w = new PacketWriter();
            // The type goes out as one byte, so Decode reads exactly one byte back as the type and
            // MessageType values must fit in a byte to survive the trip.
            w.WriteByte((byte)message.Type);
            message.Write(w);
            return w.ToArray();
        }

        /// <summary>
        /// An unknown type, a body that ends early or bytes left over after the body all throw
        /// <see cref="ProtocolException"/>.
        /// </summary>
        public static Message Decode(byte[] data)
        {
            // A null array is read as zero bytes instead of being dereferenced.
            var r = new PacketReader(data, 0, data == null ? 0 : data.Length);
            // The message is built before the leftover check, so the error can name its type; a
            // Ping followed by one stray byte decodes, leaves Remaining at 1 and throws "Trailing
            // bytes after Ping".
            Message message = Read((MessageType)r.ReadByte(), r);
            if (r.Remaining != 0) throw new ProtocolException("Trailing bytes after " + message.Type);
            return message;
        }

        /// <summary>
        /// Each case hands the reader, already past the type byte, to that kind's Read; a kind with
        /// a Write but no case here encodes fine yet fails to decode as an unknown type.
        /// </summary>
        private static Message Read(MessageType type, PacketReader r)
        {
            switch (type)
            {
                case MessageType.ClientHello: return ClientHello.Read(r);
                case MessageType.ServerWelcome: return ServerWelcome.Read(r);
                case MessageType.Error: return ErrorMessage.Read(r);
                case MessageType.Ping: return Ping.Read(r);
                case MessageType.Pong: return Pong.Read(r);
                case MessageType.QueueJoin: return QueueJoin.Read(r);
                case MessageType.QueueLeave: return QueueLeave.Read(r);
                case MessageType.QueueStatus: return QueueStatus.Read(r);
                case MessageType.MatchFound: return MatchFound.Read(r);
                case MessageType.LobbyCreate: return LobbyCreate.Read(r);
                case MessageType.LobbyCreated: return LobbyCreated.Read(r);
                case MessageType.LobbyJoin: return LobbyJoin.Read(r);
                case MessageType.LobbyCancel: return LobbyCancel.Read(r);
                case MessageType.LobbyClosed: return LobbyClosed.Read(r);
                case MessageType.LobbyState: return LobbyState.Read(r);
                case MessageType.MatchReady: return MatchReady.Read(r);
                case MessageType.MatchStart: return MatchStart.Read(r);
                case MessageType.StartCountdown: return StartCountdown.Read(r);
                case MessageType.LobbyStart: return LobbyStart.Read(r);
                case MessageType.PlayerReady: return PlayerReady.Read(r);
                case MessageType.MatchRoster: return MatchRoster.Read(r);
                case MessageType.ServerStatus: return ServerStatus.Read(r);
                case MessageType.SoloStart: return SoloStart.Read(r);
                case MessageType.ServerFeatures: return ServerFeatures.Read(r);
                case MessageType.PlayerState: return PlayerState.Read(r);
                case MessageType.OpponentState: return OpponentState.Read(r);
                case MessageType.SplitReached: return SplitReached.Read(r);
                case MessageType.OpponentSplit: return OpponentSplit.Read(r);
                case MessageType.AttemptStarted: return AttemptStarted.Read(r);
                case MessageType.OpponentAttempt: return OpponentAttempt.Read(r);
                case MessageType.PlayerFinished: return PlayerFinished.Read(r);
                case MessageType.OpponentFinished: return OpponentFinished.Read(r);
                case MessageType.PlayerForfeit: return PlayerForfeit.Read(r);
                case MessageType.MatchResult: return MatchResult.Read(r);
                case MessageType.GameStatus: return GameStatus.Read(r);
                case MessageType.MatchPaused: return MatchPaused.Read(r);
                case MessageType.MatchResumed: return MatchResumed.Read(r);
                case MessageType.SteamLinkStart: return SteamLinkStart.Read(r);
                case MessageType.SteamLinkUrl: return SteamLinkUrl.Read(r);
                case MessageType.SteamLinkResult: return SteamLinkResult.Read(r);
                case MessageType.PlayerDied: return PlayerDied.Read(r);
                case MessageType.SteamIdentity: return SteamIdentity.Read(r);
                case MessageType.WorldLevels: return WorldLevels.Read(r);
                case MessageType.BanReady: return BanReady.Read(r);
                case MessageType.BanPick: return BanPick.Read(r);
                case MessageType.BanState: return BanState.Read(r);
                case MessageType.ModHello: return ModHello.Read(r);
                case MessageType.ClientStatus: return ClientStatus.Read(r);
                case MessageType.RacePaused: return RacePaused.Read(r);
                case MessageType.RaceResumed: return RaceResumed.Read(r);
                case MessageType.PracticeMark: return PracticeMark.Read(r);
                case MessageType.PracticeRestart: return PracticeRestart.Read(r);
                case MessageType.ModSettings: return ModSettings.Read(r);
                case MessageType.ModKeys: return ModKeys.Read(r);
                case MessageType.LoadedMods: return LoadedMods.Read(r);
                case MessageType.ClientIssues: return ClientIssues.Read(r);
                case MessageType.ChatSend: return ChatSend.Read(r);
                case MessageType.ChatMessage: return ChatMessage.Read(r);
                case MessageType.ChatJoin: return ChatJoin.Read(r);
                case MessageType.LobbyVisibility: return LobbyVisibility.Read(r);
                case MessageType.LobbyListRequest: return LobbyListRequest.Read(r);
                case MessageType.LobbyList: return LobbyList.Read(r);
                case MessageType.ChatTyping: return ChatTyping.Read(r);
                case MessageType.ChatTypingNote: return ChatTypingNote.Read(r);
                case MessageType.EndRun: return EndRun.Read(r);
                case MessageType.LastStanding: return LastStanding.Read(r);
                case MessageType.VoiceHello: return VoiceHello.Read(r);
                case MessageType.VoiceState: return VoiceState.Read(r);
                case MessageType.VoicePeers: return VoicePeers.Read(r);
                case MessageType.VoiceActivity: return VoiceActivity.Read(r);
                case MessageType.LobbyOptions: return LobbyOptions.Read(r);
                case MessageType.OnlineListRequest: return OnlineListRequest.Read(r);
                case MessageType.OnlineList: return OnlineList.Read(r);
                case MessageType.ProfileRequest: return ProfileRequest.Read(r);
                case MessageType.Profile: return Profile.Read(r);
                case MessageType.RunNote: return RunNote.Read(r);
                case MessageType.BoardRequest: return BoardRequest.Read(r);
                case MessageType.BoardPage: return BoardPage.Read(r);
                case MessageType.ReplayRequest: return ReplayRequest.Read(r);
                case MessageType.ReplayChunk: return ReplayChunk.Read(r);
                case MessageType.BoardNote: return BoardNote.Read(r);
                case MessageType.ModVerdict: return ModVerdict.Read(r);
                case MessageType.ModsRequest: return ModsRequest.Read(r);
                case MessageType.ModsPage: return ModsPage.Read(r);
                case MessageType.ModMark: return ModMark.Read(r);
                case MessageType.SpectateRequest: return SpectateRequest.Read(r);
                case MessageType.SpectateStart: return SpectateStart.Read(r);
                case MessageType.SpectateStop: return SpectateStop.Read(r);
                case MessageType.SpectateEnd: return SpectateEnd.Read(r);
                case MessageType.SpectatorCount: return SpectatorCount.Read(r);
                case MessageType.RunEvent: return RunEvent.Read(r);
                case MessageType.OpponentEvent: return OpponentEvent.Read(r);
                case MessageType.WatchedLobby: return WatchedLobby.Read(r);
                // No name exists for the value, so the message shows the raw byte number.
                default: throw new ProtocolException("Unknown message type " + (byte)type);
            }
        }
    }

    /// <summary>
    /// Frames on a stream: a four-byte little-endian length, then a body of at most
    /// <see cref="ProtocolConstants.MaxFrameSize"/> bytes.
    /// </summary>
    public static class FrameIO
    {
        public static byte[] Pack(byte[] body)
        {
            // The size check comes before any buffer is made, so an oversized body costs no
            // allocation.
            if (body.Length > ProtocolConstants.MaxFrameSize) throw new ProtocolException("Frame too large");
            // Sized to the four-byte header plus the body, so a 10-byte body packs into exactly 14
            // bytes.
            var w = new PacketWriter(4 + body.Length);
            w.WriteInt32(body.Length);
            w.WriteFixedBytes(body, body.Length);
            return w.ToArray();
        }

        /// <summary>The whole frame goes out in one write.</summary>
        public static void WriteFrame(Stream stream, byte[] body)
        {
            // Packing first lets header and body go out in a single Write call, and Flush pushes
            // them on before returning.
            byte[] frame = Pack(body);
            stream.Write(frame, 0, frame.Length);
            stream.Flush();
        }

        /// <summary>
        /// The next frame's body, or null when the stream ends between frames. A stream that ends
        /// inside a frame, or a length outside 0 to MaxFrameSize, throws.
        /// </summary>
        public static byte[] ReadFrame(Stream stream)
        {
            var header = new byte[4];
            // Fill returns how many header bytes arrived before the stream ended, which separates
            // a clean end from a cut one.
            int got = Fill(stream, header);
            // Zero bytes means the stream ended between frames, the normal way a reader learns
            // there is no more.
            if (got == 0) return null;
            // One to three header bytes mean the stream ended partway through a header.
            if (got < header.Length) throw new ProtocolException("Frame truncated");
            // The header is decoded by the same reader the bodies use, so its byte order matches
            // what Pack wrote.
            int length = new PacketReader(header, 0, 4).ReadInt32();
            // A negative or oversized length is rejected before the body array is made, so a
            // header can never request more than MaxFrameSize bytes.
            if (length < 0 || length > ProtocolConstants.MaxFrameSize) throw new ProtocolException("Bad frame length");
            var body = new byte[length];
            // A zero length gives an empty body: Fill returns 0 at once, 0 < 0 is false, and an
            // empty array comes back.
            if (Fill(stream, body) < length) throw new ProtocolException("Frame truncated");
            return body;
        }

        /// <summary>Reads until the buffer is full or the stream ends; returns the bytes read.</summary>
        private static int Fill(Stream stream, byte[] buffer)
        {
            int got = 0;
            while (got < buffer.Length)
            {
                // Stream.Read may return fewer bytes than asked, so each call asks only for what
                // is still missing, at offset got; a header arriving as 3 bytes then 1 takes two
                // reads.
                int n = stream.Read(buffer, got, buffer.Length - got);
                // Read returns 0 at the end of the stream; stopping there gives the caller a short
                // count instead of looping forever.
                if (n <= 0) break;
                got += n;
            }
            return got;
        }
    }
}
