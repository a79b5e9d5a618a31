namespace WKRace.Client {
    /// <summary>
    /// Each card's number is its fixed position.
    /// </summary>
    internal enum ConsoleCard {
        Find = 0,
        Join = 1,
        Lobby = 2,
        RankedSolo = 3,
        UnrankedSolo = 4,
        Replays = 5,
    }
}
