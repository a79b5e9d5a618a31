/*
 * Outcome values are 1, 2 and 4, so a default of zero matches no member.
 */
namespace WKRace.Protocol {
    public enum MatchOutcome : byte {
        Win = 1,
        Loss = 2,
        Aborted = 4,
    }
}
