/*
 * Byte-backed client phases numbered zero to four, Offline through InMatch.
 */
namespace WKRace.Protocol {
    public enum ClientPhase : byte {
        Offline = 0,
        Connecting = 1,
        Idle = 2,
        Searching = 3,
        InMatch = 4,
    }
}
