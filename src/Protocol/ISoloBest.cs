/*
 * Read-only view of a solo best, with its replay as int-keyed messages.
 */
using System.Collections.Generic;

namespace WKRace.Protocol;

public interface ISoloBest
{
    bool Finished { get; }
    int EndMs { get; }
    int Levels { get; }
    string Describe();
    IList<KeyValuePair<int, Message>> Replay { get; }
}
