/*
 * Byte-backed player activities from zero to six; Online is zero and so the default.
 */
namespace WKRace.Protocol {
    public enum PlayerActivity : byte {
        Online = 0,
        RankedSearching = 1,
        RankedInGame = 2,
        RankedSolo = 3,
        Lobby = 4,
        LobbyInGame = 5,
        Spectating = 6,
    }
}
