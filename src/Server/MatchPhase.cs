/*
 * Lists the stages a match can be in, from preparation to completion.
 */
namespace WKRace.Server
{
    internal enum MatchPhase
    {
        Preparing,
        Countdown,
        Running,
        Settling,
        Completed
    }
}
