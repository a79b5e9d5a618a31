using System;
using WKRace.Protocol;

namespace WKRace.Client;

/// <summary>
/// Received messages and link state changes arrive through events.
/// </summary>
internal interface IServerLink
{
    event Action<Message> Received;
    event Action<LinkState, string> StateChanged;
    void Start();
    void Stop();
    void Send(Message message);
}

internal enum LinkState
{
    Disconnected,
    Connecting,
    Connected,
}
