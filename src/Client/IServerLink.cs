/*
 * Declares a link that callers start, stop and send messages through, and that raises events for
 * arriving messages and state changes.
 */
using System;
using WKRace.Protocol;

namespace WKRace.Client {
    internal interface IServerLink {
        event Action<Message> Received;
        event Action<LinkState, string> StateChanged;
        void Start();
        void Stop();
        void Send(Message message);
    }
}
