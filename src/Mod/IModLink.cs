/*
 * Contract for a link that is started, stopped, and exchanges Message values.
 */
using WKRace.Protocol;

namespace WKRace.Mod;

internal interface IModLink
{
    bool Connected { get; }
    bool SawUnreadable { get; }
    void Start();
    void Stop();
    bool TryReceive(out Message message);
    void Send(Message message);
}
