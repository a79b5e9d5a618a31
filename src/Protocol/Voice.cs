/*
 * Messages for the nearby-voice channel: a hello carrying port, 16-byte key, token and hearing
 * range; an on/off state; and the list of voice peers with their racer slots. Each Read takes the
 * fields in exactly the order and sizes its Write produces.
 */
using System;
using System.Collections.Generic;

namespace WKRace.Protocol
{
    // Voice line: nearby player voice.
    //
    // Racer slots travel in the peer list (255 = spectator). Strings are capped.

    public sealed class VoiceHello : Message
    {
        public int Port;
        /// <summary>
        /// Always 16 bytes on the wire; Write and Read both fix the length at 16.
        /// </summary>
        public byte[] Key = new byte[16];
        public ulong Token;
        public int RangeMeters = 65;

        public override MessageType Type => MessageType.VoiceHello;

        public override void Write(PacketWriter w)
        {
            w.WriteInt32(Port);
            w.WriteFixedBytes(Key, 16);
            // The unsigned token travels as an Int64 and is cast back with its bits kept.
            w.WriteInt64((long)Token);
            w.WriteInt32(RangeMeters);
        }

        public static VoiceHello Read(PacketReader r) => new VoiceHello
        {
            Port = r.ReadInt32(),
            Key = r.ReadFixedBytes(16),
            Token = (ulong)r.ReadInt64(),
            RangeMeters = r.ReadInt32()
        };
    }

    public sealed class VoiceState : Message
    {
        public bool Enabled;

        public override MessageType Type => MessageType.VoiceState;

        public override void Write(PacketWriter w) { w.WriteBool(Enabled); }

        public static VoiceState Read(PacketReader r) => new VoiceState { Enabled = r.ReadBool() };
    }

    public sealed class VoicePeer
    {
        /// <summary>
        /// The default Racer value, used for a peer in no racer slot.
        /// </summary>
        public const byte NoRacer = 255;

        public ushort VoiceId;
        public string Name = "";
        public byte Racer = NoRacer;
    }

    public sealed class VoicePeers : Message
    {
        public List<VoicePeer> Peers = new List<VoicePeer>();

        public override MessageType Type => MessageType.VoicePeers;

        public override void Write(PacketWriter w)
        {
            // The count is sent as one byte and Read applies the same cap of 15, so a longer list
            // throws here instead of being sent.
            if (Peers.Count > 15) throw new ProtocolException("Too many voice peers");
            w.WriteByte((byte)Peers.Count);
            foreach (var peer in Peers)
            {
                w.WriteUInt16(peer.VoiceId);
                // Names are capped at 24 here and in Read.
                w.WriteString(peer.Name, 24);
                w.WriteByte(peer.Racer);
            }
        }

        public static VoicePeers Read(PacketReader r)
        {
            var peers = new VoicePeers();
            var count = ProtocolChecks.Count(r, 15);
            for (var i = 0; i < count; i++)
                peers.Peers.Add(new VoicePeer { VoiceId = r.ReadUInt16(), Name = r.ReadString(24), Racer = r.ReadByte() });
            return peers;
        }
    }
}
