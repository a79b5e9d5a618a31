/*
 * Byte-backed match endings; Other is zero and so the default value.
 */
namespace WKRace.Protocol {
    public enum MatchEnd : byte {
        Other = 0,
        Finish = 1,
        Death = 2,
    }
}
