using System;
using System.Collections.Generic;

namespace WKRace.Protocol;

// A public lobby as a spectator sees it: just enough to render a viewing card.
public sealed class WatchedLobby : Message
{
    public uint LobbyId;
    public string Host = "";
    public List<string> Members = new();
    public MatchMode Mode;
    public MatchRules Rules;
    public byte Segment;
    public byte MaxPlayers;
    public bool Racing;               // race in progress; members above are the racers
    public ushort Spectators;

    // Closed carries a final listing when the lobby goes away mid-watch, so the spectator's card reads "closed"
    // instead of silently going stale.
    public bool Closed;
    public string Reason = "";

    /// <summary>
    /// A lobby is joinable only while open, not racing and below MaxPlayers. With MaxPlayers 0 it
    /// is never joinable.
    /// </summary>
    public bool CanJoin => !Closed && !Racing && Members.Count < MaxPlayers;

    public override MessageType Type => MessageType.WatchedLobby;
    /// <summary>
    /// The field order here must match Read exactly, because nothing on the wire marks where one
    /// field ends.
    /// </summary>
    public override void Write(PacketWriter w)
    {
        w.WriteUInt32(LobbyId);
        w.WriteString(Host, ProtocolConstants.MaxNameLength);
        w.WriteByte((byte)Mode);
        w.WriteByte((byte)Rules);
        w.WriteByte(Segment);
        w.WriteByte(MaxPlayers);
        w.WriteBool(Racing);
        w.WriteUInt16(Spectators);
        // Unlike VoiceActivity, an oversized member list throws here instead of being truncated,
        // since a clipped roster would be misleading.
        if (Members.Count > ProtocolConstants.MaxPartyPlayers) throw new ProtocolException("Too many lobby members");
        w.WriteByte((byte)Members.Count);
        foreach (var m in Members) w.WriteString(m, ProtocolConstants.MaxNameLength);
        w.WriteBool(Closed);
        w.WriteString(Reason, ProtocolConstants.MaxTextLength);
    }
    public static WatchedLobby Read(PacketReader r)
    {
        var m = new WatchedLobby
        {
            LobbyId = r.ReadUInt32(),
            Host = r.ReadString(ProtocolConstants.MaxNameLength),
            Mode = ProtocolChecks.LobbyMode(r.ReadByte()),
            Rules = (MatchRules)(r.ReadByte() & 15),
            Segment = r.ReadByte(),
            MaxPlayers = r.ReadByte(),
            Racing = r.ReadBool(),
            Spectators = r.ReadUInt16()
        };
        // Members are capped at 15 on read, the same limit Write checks.
        int count = ProtocolChecks.Count(r, ProtocolConstants.MaxPartyPlayers);
        for (int i = 0; i < count; i++) m.Members.Add(r.ReadString(ProtocolConstants.MaxNameLength));
        m.Closed = r.ReadBool();
        // Reason is read after Closed even when the lobby is open, so both fields always travel.
        m.Reason = r.ReadString(ProtocolConstants.MaxTextLength);
        return m;
    }
}

// Every finisher has submitted their time, so the match is settled.
public sealed class EndRun : Message
{
    public Guid MatchId;
    public override MessageType Type => MessageType.EndRun;
    public override void Write(PacketWriter w) => w.WriteGuid(MatchId);
    public static EndRun Read(PacketReader r) => new() { MatchId = r.ReadGuid() };
}

// The server's courtesy notice for a racer whose run is still going when the rest of the lobby has all recorded.
public sealed class LastStanding : Message
{
    public Guid MatchId;
    public override MessageType Type => MessageType.LastStanding;
    public override void Write(PacketWriter w) => w.WriteGuid(MatchId);
    public static LastStanding Read(PacketReader r) => new() { MatchId = r.ReadGuid() };
}

public sealed class LobbyOptions : Message
{
    /// <summary>
    /// Defaults to true, so a message built without setting it lets the last racer finish.
    /// </summary>
    public bool LetLastFinish = true;

    public override MessageType Type => MessageType.LobbyOptions;
    public override void Write(PacketWriter w) => w.WriteBool(LetLastFinish);
    public static LobbyOptions Read(PacketReader r) => new() { LetLastFinish = r.ReadBool() };
}
