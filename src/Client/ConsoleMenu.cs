/*
 * Names four console menu values, numbered in order from zero to three.
 */
namespace WKRace.Client {
    internal enum ConsoleMenu {
        Main = 0,
        Ranked = 1,
        Lobby = 2,
        Unranked = 3,
    }
}
