/*
 * Serializes two flags and a byte list of racers; Write emits On, Me, a one-byte count and the
 * bytes, and Read consumes them in that same order.
 */
using System;
using System.Collections.Generic;

namespace WKRace.Protocol;

public sealed class VoiceActivity : Message
{
    public bool On;
    public bool Me;
    public List<byte> Racers = new();

    public override MessageType Type => MessageType.VoiceActivity;
    public override void Write(PacketWriter w)
    {
        w.WriteBool(On);
        w.WriteBool(Me);
        // Extra entries beyond MaxPartyPlayers are silently dropped rather than thrown on, so the
        // count always fits in one byte.
        int count = Math.Min(Racers.Count, ProtocolConstants.MaxPartyPlayers);
        w.WriteByte((byte)count);
        for (int i = 0; i < count; i++) w.WriteByte(Racers[i]);
    }
    public static VoiceActivity Read(PacketReader r)
    {
        var m = new VoiceActivity { On = r.ReadBool(), Me = r.ReadBool() };
        int count = ProtocolChecks.Count(r, ProtocolConstants.MaxPartyPlayers);
        for (int i = 0; i < count; i++) m.Racers.Add(r.ReadByte());
        return m;
    }
}
