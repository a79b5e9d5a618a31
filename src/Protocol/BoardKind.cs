/*
 * Byte-backed board kinds, so each value fits in one byte.
 */
namespace WKRace.Protocol {
    public enum BoardKind : byte {
        Rating = 0,
        DuelTime = 1,
        SoloTime = 2,
    }
}
