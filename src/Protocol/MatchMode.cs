/*
 * Byte-backed match modes; Duel is zero and so the default.
 */
namespace WKRace.Protocol {
    public enum MatchMode : byte {
        Duel = 0,
        Party = 1,
        Solo = 2,
    }
}
