using WKRace.Protocol;

namespace WKRace.Mod {
    /// <summary>
    /// TryReceive returns false when no message is waiting.
    /// </summary>
    internal interface IModLink {
        bool Connected { get; }
        bool SawUnreadable { get; }
        void Start();
        void Stop();
        bool TryReceive(out Message message);
        void Send(Message message);
    }
}
