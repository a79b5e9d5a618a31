using System.Collections.Generic;

namespace WKRace.Protocol {
    /// <summary>
    /// Replay pairs each message with an integer key, kept in its stored order.
    /// </summary>
    public interface ISoloBest {
        bool Finished { get; }
        int EndMs { get; }
        int Levels { get; }
        string Describe();
        IList<KeyValuePair<int, Message>> Replay { get; }
    }
}
