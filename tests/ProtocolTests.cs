/*
 * Checks the wire protocol pieces without a network. MessageCodec turns a Message into a body and
 * back, and FrameIO wraps bodies in length-prefixed frames on a stream and reads them off again.
 * LobbyCode maps a lobby id to a typed code and back. Build uses reflection to make a filled
 * instance of every MessageType, so a new message kind is covered without editing the test.
 */
using System;
using System.IO;
using System.Linq;
using WKRace.Protocol;
using Xunit;

namespace WKRace.Tests
{
    public class ProtocolTests
    {
        /// <summary>Every kind, with its plain fields set, as one stream of frames read back in order.</summary>
        [Fact]
        public void EveryMessageKindSurvivesCodecAndFrames()
        {
            // Every value of MessageType is covered, so each one needs a class of the same name
            // (see Build).
            var types = Enum.GetValues(typeof(MessageType)).Cast<MessageType>().ToList();
            var sent = types.Select(t => MessageCodec.Encode(Build(t))).ToList();
            var stream = new MemoryStream();
            // All frames go back to back into one stream, so reading must stop exactly at each
            // frame's end.
            foreach (var body in sent) FrameIO.WriteFrame(stream, body);
            stream.Position = 0;
            for (int i = 0; i < types.Count; i++)
            {
                // Decoding and then re-encoding must give the same bytes. A field the codec drops
                // or misreads would make the bodies differ.
                Message back = MessageCodec.Decode(FrameIO.ReadFrame(stream));
                Assert.Equal(types[i], back.Type);
                Assert.Equal(sent[i], MessageCodec.Encode(back));
            }
            // A clean end of stream gives null, unlike a cut-short frame, which throws.
            Assert.Null(FrameIO.ReadFrame(stream));
        }

        [Theory]
        [InlineData(new byte[] { 0x01, 0x08, 0, 0 })]                          // longer than MaxFrameSize
        [InlineData(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF })]                    // negative length
        [InlineData(new byte[] { 5, 0, 0, 0, 1, 2 })]                          // body cut short
        [InlineData(new byte[] { 5, 0 })]                                      // length cut short
        public void BadFramesAreRefused(byte[] data)
        {
            // The length prefix fills the first four bytes, so a two-byte stream is cut short in
            // the length and a five-byte length with two body bytes is cut short in the body.
            Assert.Throws<ProtocolException>(() => FrameIO.ReadFrame(new MemoryStream(data)));
        }

        /// <summary>A lobby code reads back however it is typed; a mistyped one is refused, never another lobby.</summary>
        [Fact]
        public void LobbyCodesReadBackAndMistakesAreRefused()
        {
            string code = LobbyCode.Encode(123456789);
            Assert.True(LobbyCode.TryDecode(code, out var back));
            Assert.Equal(123456789u, back.LobbyId);
            // A leading space, lower case, spaces for dashes and the letter o for zero must all
            // read back to the same id.
            Assert.True(LobbyCode.TryDecode(" " + code.ToLowerInvariant().Replace("-", " ").Replace('0', 'o'), out back));
            Assert.Equal(123456789u, back.LobbyId);
            // Only the last character is changed, to a different letter. It must still be refused
            // rather than land on another lobby.
            var typo = code.Substring(0, code.Length - 1) + (code[code.Length - 1] == 'A' ? 'B' : 'A');
            Assert.False(LobbyCode.TryDecode(typo, out _));
            // Dropping the first group and adding a character gives a code of the wrong shape,
            // which is refused.
            Assert.False(LobbyCode.TryDecode(code.Substring(1 + code.IndexOf('-')) + "7", out _));
            // Id 0 can be encoded but never decodes as a lobby.
            Assert.False(LobbyCode.TryDecode(LobbyCode.Encode(0), out _));
        }

        [Fact]
        public void UnrankedSoloRunIsAnnouncedAsSolo()
        {
            Message sent = null;
            // The last argument captures what the host sends, and Start's first message must be a
            // MatchFound.
            new SoloHost(7, MatchRules.None, "Ann", 1000, null, () => 0, m => sent = m).Start();
            Assert.Equal(MatchMode.Solo, Assert.IsType<MatchFound>(sent).Mode);
        }

        [Fact]
        public void OversizeBodyIsNotFramed()
        {
            // Pack refuses a body one byte over the limit on the sending side, as ReadFrame does
            // on the reading side.
            Assert.Throws<ProtocolException>(() => FrameIO.Pack(new byte[ProtocolConstants.MaxFrameSize + 1]));
        }

        [Fact]
        public void UnknownTypesAndBadBodiesAreRefused()
        {
            byte[] ping = MessageCodec.Encode(new Ping { ClientTimeMs = 42 });
            // The first byte names the type, so 0 and 255 are unknown kinds, and an empty body has
            // no type at all.
            Assert.Throws<ProtocolException>(() => MessageCodec.Decode(new byte[] { 0 }));
            Assert.Throws<ProtocolException>(() => MessageCodec.Decode(new byte[] { 255 }));
            Assert.Throws<ProtocolException>(() => MessageCodec.Decode(new byte[0]));
            // A body one byte short or one byte long is refused, so Decode must use up exactly the
            // body it is given.
            Assert.Throws<ProtocolException>(() => MessageCodec.Decode(ping.Take(ping.Length - 1).ToArray()));
            Assert.Throws<ProtocolException>(() => MessageCodec.Decode(ping.Concat(new byte[] { 0 }).ToArray()));
            // A lobby is never a solo match, so mode 2 in a LobbyCreate is a bad body.
            byte[] create = MessageCodec.Encode(new LobbyCreate { Mode = MatchMode.Solo });
            Assert.Throws<ProtocolException>(() => MessageCodec.Decode(create));
        }

        /// <summary>The class MessageType names, with its plain fields set away from their defaults.</summary>
        static Message Build(MessageType type)
        {
            // ErrorMessage is made through its constructor with a code and text, not through the
            // reflection path below.
            if (type == MessageType.Error) return new ErrorMessage(ErrorCode.LobbyFull, "full");
            // `true` makes a MessageType with no class of that exact name throw here and fail the
            // test.
            var cls = typeof(Message).Assembly.GetType("WKRace.Protocol." + type, true);
            var message = (Message)Activator.CreateInstance(cls);
            // Only writable instance fields are filled; static and readonly ones are left alone.
            foreach (var f in cls.GetFields().Where(f => !f.IsStatic && !f.IsInitOnly))
            {
                // Each plain field type gets a value away from its default, so a field the codec
                // loses would change the re-encoded bytes. Fields of any other type stay as
                // constructed.
                object value = f.FieldType == typeof(int) ? 5 : f.FieldType == typeof(long) ? 6L
                    : f.FieldType == typeof(uint) ? 7u : f.FieldType == typeof(float) ? 1.5f
                    : f.FieldType == typeof(bool) ? true : f.FieldType == typeof(string) ? "ab"
                    : f.FieldType == typeof(Guid) ? Guid.NewGuid() : null;
                if (value != null) f.SetValue(message, value);
            }
            return message;
        }
    }
}
