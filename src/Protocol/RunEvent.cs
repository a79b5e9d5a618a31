/*
 * Carries a run event (a kind byte, a name, a position and a race time) from the game as RunEvent,
 * and passes it to others as OpponentEvent, which adds a racer slot and a History flag. Both
 * classes decode fields in the order they encode them, and positions are read through
 * ReadFiniteFloat.
 */
using System;

namespace WKRace.Protocol
{
    public sealed class RunEvent : Message
    {
        /// <summary>
        /// Name bound shared by both classes, so an OpponentEvent built from a RunEvent fits the
        /// same limit on the wire.
        /// </summary>
        public const int MaxNameLength = 48;

        public byte Kind;
        public string Name = "";
        public float X, Y, Z;
        public int RaceTimeMs;

        public override MessageType Type { get { return MessageType.RunEvent; } }
        public override void Write(PacketWriter w)
        {
            w.WriteByte(Kind);
            w.WriteString(Name, MaxNameLength);
            w.WriteFloat(X); w.WriteFloat(Y); w.WriteFloat(Z);
            w.WriteInt32(RaceTimeMs);
        }

        public static RunEvent Read(PacketReader r)
        {
            return new RunEvent
            {
                Kind = r.ReadByte(),
                Name = r.ReadString(MaxNameLength),
                X = r.ReadFiniteFloat(),
                Y = r.ReadFiniteFloat(),
                Z = r.ReadFiniteFloat(),
                RaceTimeMs = r.ReadInt32()
            };
        }
    }

    public sealed class OpponentEvent : Message
    {
        public byte Racer;
        public byte Kind;
        public string Name = "";
        public float X, Y, Z;
        public int RaceTimeMs;
        public bool History;

        public override MessageType Type { get { return MessageType.OpponentEvent; } }
        public override void Write(PacketWriter w)
        {
            w.WriteByte(Racer);
            w.WriteByte(Kind);
            w.WriteString(Name, RunEvent.MaxNameLength);
            w.WriteFloat(X); w.WriteFloat(Y); w.WriteFloat(Z);
            w.WriteInt32(RaceTimeMs);
            w.WriteBool(History);
        }

        public static OpponentEvent Read(PacketReader r)
        {
            return new OpponentEvent
            {
                Racer = r.ReadByte(),
                Kind = r.ReadByte(),
                Name = r.ReadString(RunEvent.MaxNameLength),
                X = r.ReadFiniteFloat(),
                Y = r.ReadFiniteFloat(),
                Z = r.ReadFiniteFloat(),
                RaceTimeMs = r.ReadInt32(),
                History = r.ReadBool()
            };
        }

        /// <summary>
        /// Copies every field of e and adds the racer. History stays false unless the caller sets
        /// it afterwards.
        /// </summary>
        public static OpponentEvent From(RunEvent e, byte racer)
        {
            return new OpponentEvent
            {
                Racer = racer,
                Kind = e.Kind,
                Name = e.Name,
                X = e.X, Y = e.Y, Z = e.Z,
                RaceTimeMs = e.RaceTimeMs
            };
        }
    }
}
