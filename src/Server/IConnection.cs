using WKRace.Protocol;

namespace WKRace.Server
{
    /// <summary>
    /// One inbound connection the host side is holding.
    /// </summary>
    public interface IConnection
    {
        /// <summary>
        /// Session logic goes through this interface, so it can run without a real network.
        /// </summary>
        string RemoteAddress { get; }
        void Send(Message message);
        void Close(string reason);
        void MarkAuthenticated();
    }
}
