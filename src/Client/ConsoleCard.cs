/*
 * Six console card values; Find is zero and Replays is five.
 */
namespace WKRace.Client;

internal enum ConsoleCard
{
    Find,
    Join,
    Lobby,
    RankedSolo,
    UnrankedSolo,
    Replays,
}
