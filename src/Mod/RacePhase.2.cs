namespace WKRace.Mod {
    /// <summary>
    /// The numbers follow the order of a race, with Spectating added last.
    /// </summary>
    internal enum RacePhase {
        Banning = 0,
        Starting = 1,
        Loading = 2,
        Waiting = 3,
        Countdown = 4,
        Racing = 5,
        Finished = 6,
        Done = 7,
        Spectating = 8,
    }
}
