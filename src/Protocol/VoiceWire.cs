using System;
using System.Security.Cryptography;

namespace WKRace.Protocol;

// The VoiceChat audio plane: direct UDP between the server and each player, outside Steam's P2P relay. Packets are
// AES-GCM encrypted with a per-player key that only the server and that player hold. The whole header is
// authenticated, so it cannot be modified without the packet failing to open. Direction and the 96-bit per-packet
// nonce come from the sender's 64-bit counter, sent in clear as 8 bytes.
//
//   header (18 B) = magic 'W' | kind | id u64 | counter u64        id = racer index, or session token for 1/2
//   body          = [seq u32 LE][opus]        present only for kind 1
//   tag   (16 B)  = AES-GCM authentication over header + body
//
// The header travels as associated data, so any bit flip fails authentication rather than silently re-routing audio.
public static class VoiceWire
{
    public const byte Magic = (byte)'W';
    // kind 1 (audio) and kind 2 (keep-alive) are client to server, keyed by the session token. Kind 3 is the
    // server to client relay, keyed per recipient and identified by the speaker's racer index.
    public const byte KindAudio = 1, KindKeepAlive = 2, KindRelay = 3;
    /// <summary>
    /// 16-byte keys select AES-128. The tag is the full 16-byte GCM tag.
    /// </summary>
    public const int KeyLength = 16, TagLength = 16, HeaderLength = 18;
    /// <summary>
    /// 18 + 4 + 400 + 16 = 438 bytes, the largest audio packet TryHeader accepts.
    /// </summary>
    public const int MaxOpusBytes = 400, MaxPacket = HeaderLength + 4 + MaxOpusBytes + TagLength;
    public const int SampleRate = 48000, FrameSamples = 960;
    // Nonce direction byte. The key already differs per direction (token-keyed versus racer-keyed), so this only has
    // to keep the two counters in different nonce spaces.
    const byte ToServer = 1, ToClient = 2;

    public static byte[] NewKey()
    {
        var key = new byte[KeyLength];
        // Keys come from the cryptographic generator; each player needs its own key.
        RandomNumberGenerator.Fill(key);
        return key;
    }

    /// <summary>
    /// For keep-alive (kind 2) the body is empty, so seq and opus are ignored and only the header
    /// is authenticated.
    /// </summary>
    public static byte[] SealToServer(byte[] key, ulong token, ulong counter, byte kind, uint seq, ReadOnlySpan<byte> opus)
        => Seal(key, kind, token, counter, ToServer, seq, opus, kind == KindAudio);

    /// <summary>
    /// The speaker index fills the 8-byte id field, widened from 16 bits.
    /// </summary>
    public static byte[] SealToClient(byte[] listenerKey, ushort speaker, ulong counter, uint seq, ReadOnlySpan<byte> opus)
        => Seal(listenerKey, KindRelay, speaker, counter, ToClient, seq, opus, true);

    static byte[] Seal(byte[] key, byte kind, ulong id, ulong counter, byte direction, uint seq, ReadOnlySpan<byte> opus, bool audio)
    {
        // A packet without audio still gets a full tag over the header, so keep-alives cannot be
        // forged without the key.
        int bodyLen = audio ? 4 + opus.Length : 0;
        var packet = new byte[HeaderLength + bodyLen + TagLength];
        packet[0] = Magic;
        packet[1] = kind;
        WriteU64(packet, 2, id);
        // Callers must never repeat a counter under one key in one direction, because the nonce is
        // built from it.
        WriteU64(packet, 10, counter);

        var body = new byte[bodyLen];
        if (audio)
        {
            // The sequence number is little-endian, matching Seq.
            body[0] = (byte)seq; body[1] = (byte)(seq >> 8); body[2] = (byte)(seq >> 16); body[3] = (byte)(seq >> 24);
            opus.CopyTo(body.AsSpan(4));
        }

        using var gcm = new AesGcm(key);
        gcm.Encrypt(Nonce(direction, counter), body, packet.AsSpan(HeaderLength, bodyLen),
            packet.AsSpan(HeaderLength + bodyLen, TagLength), packet.AsSpan(0, HeaderLength));
        return packet;
    }

    // Parses the header without authenticating it: nothing in it is worth trusting until TryOpen succeeds.
    public static bool TryHeader(byte[] packet, int length, out byte kind, out ulong id, out ulong counter)
    {
        kind = 0; id = 0; counter = 0;
        // 34 = 18-byte header + 16-byte tag: the smallest packet, a keep-alive with an empty body.
        if (packet == null || length is < 34 or > MaxPacket || packet[0] != Magic) return false;
        kind = packet[1];
        id = ReadU64(packet, 2);
        counter = ReadU64(packet, 10);
        return kind is KindAudio or KindKeepAlive or KindRelay;
    }

    // Decrypt. Fails on any modification and returns no body in that case.
    public static bool TryOpen(byte[] key, byte[] packet, int length, bool toServer, out byte[] body)
    {
        body = null;
        if (!TryHeader(packet, length, out byte kind, out _, out ulong counter)) return false;
        int bodyLen = length - HeaderLength - TagLength;
        // A body of 1 to 3 bytes cannot hold the 4-byte sequence number, so it is rejected before
        // decrypting.
        if (bodyLen != 0 && bodyLen < 4) return false;   // a body too short to hold the sequence number is dropped

        var output = new byte[bodyLen];
        try
        {
            using var gcm = new AesGcm(key);
            gcm.Decrypt(Nonce(toServer ? ToServer : ToClient, counter), packet.AsSpan(HeaderLength, bodyLen),
                packet.AsSpan(HeaderLength + bodyLen, TagLength), output, packet.AsSpan(0, HeaderLength));
        }
        catch (CryptographicException) { return false; }
        body = output;
        return true;
    }

    /// <summary>
    /// Expects a body of at least 4 bytes, which TryOpen guarantees for any non-empty body.
    /// </summary>
    public static uint Seq(byte[] body) => (uint)(body[0] | body[1] << 8 | body[2] << 16 | body[3] << 24);

    // 96-bit nonce: one direction byte followed by the sender's 64-bit counter. The two directions can share key
    // material, but their counters restart at zero and overlapping nonces under an AEAD key are fatal outright.
    static byte[] Nonce(byte direction, ulong counter)
    {
        // Layout: byte 0 is the direction, bytes 1 to 3 stay zero, bytes 4 to 11 hold the counter
        // little-endian.
        var nonce = new byte[12];
        nonce[0] = direction;
        WriteU64(nonce, 4, counter);
        return nonce;
    }

    static void WriteU64(byte[] b, int at, ulong v) { for (int i = 0; i < 8; i++) b[at + i] = (byte)(v >> (8 * i)); }
    static ulong ReadU64(byte[] b, int at) { ulong v = 0; for (int i = 0; i < 8; i++) v |= (ulong)b[at + i] << (8 * i); return v; }
}
