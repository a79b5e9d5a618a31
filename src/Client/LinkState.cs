/*
 * Three link states, from zero for disconnected to two for connected.
 */
namespace WKRace.Client {
    internal enum LinkState {
        Disconnected = 0,
        Connecting = 1,
        Connected = 2,
    }
}
