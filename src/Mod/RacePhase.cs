/*
 * Nine race phases; Banning is zero and Spectating is eight.
 */
namespace WKRace.Mod;

internal enum RacePhase
{
    Banning,
    Starting,
    Loading,
    Waiting,
    Countdown,
    Racing,
    Finished,
    Done,
    Spectating,
}
