/*
 * Byte-backed racer states from Loading at zero to Left at six.
 */
namespace WKRace.Protocol {
    public enum RacerStatus : byte {
        Loading = 0,
        Loaded = 1,
        Ready = 2,
        Racing = 3,
        Finished = 4,
        Out = 5,
        Left = 6,
    }
}
