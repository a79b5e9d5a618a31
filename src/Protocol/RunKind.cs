/*
 * Byte-backed run kinds; UnrankedSolo is zero and so the default.
 */
namespace WKRace.Protocol {
    public enum RunKind : byte {
        UnrankedSolo = 0,
        RankedSolo = 1,
        Ranked1v1 = 2,
        Friendly = 3,
    }
}
