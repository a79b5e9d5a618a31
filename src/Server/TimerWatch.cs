using System;
using System.Collections.Generic;

namespace WKRace.Server;

internal static class LogAddress
{
    // What gets written instead of an address: the network is a /24 of IPv4, a /48 of IPv6.
    public static string Short(System.Net.IPAddress address)
    {
        if (address == null) return "?";
        // A mapped address is shortened as IPv4, so the same client is logged the same way over
        // either stack.
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        byte[] b = address.GetAddressBytes();
        if (address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            return b[0] + "." + b[1] + "." + b[2] + ".x";
        if (address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6) return "?";
        return (b[0] << 8 | b[1]).ToString("x") + ":" + (b[2] << 8 | b[3]).ToString("x") + ":"
             + (b[4] << 8 | b[5]).ToString("x") + ":x";
    }

    // For an address kept as text. A value that does not parse is shown as "?" rather than repeated.
    public static string Short(string address) =>
        System.Net.IPAddress.TryParse(address, out System.Net.IPAddress parsed) ? Short(parsed) : "?";
}

/// <summary>
/// Catches a client whose timer stops while the player goes on moving. Over a window of four
/// seconds it asks whether the timer advanced noticeably less than the wall clock while the position
/// moved more than a few metres; time judged so adds up, and past a tolerance the run is failed.
/// </summary>
internal sealed class TimerWatch
{
    const int WindowMs = 4000;      // how long before the judgement
    const int StoppedPerTen = 1;    // the timer covers at most this many ms per 10 ms of window
    const float MovedMeters = 3f;   // and the position moved more than this
    const int ToleranceMs = 2500;   // stalls beyond this fail the run
    const int GapMs = 1500;         // a reporting pause longer than this is not judged across

    readonly List<Sample> _window = new();
    long _lastRealMs = -1, _movedWhileStoppedMs;

    public bool Failed => _movedWhileStoppedMs > ToleranceMs;
    public long MovedWhileStoppedMs => _movedWhileStoppedMs;

    /// <summary>One report. gameMs is the game's own timer; realMs the server's wall clock in
    /// milliseconds.</summary>
    public void Report(long realMs, int gameMs, float x, float y, float z)
    {
        // A report older than the last one is dropped without affecting any state.
        if (_lastRealMs >= 0 && realMs < _lastRealMs) return;           // an out-of-order report
        long gap = _lastRealMs < 0 ? 0 : realMs - _lastRealMs;
        _lastRealMs = realMs;
        // A long silence empties the window, so time with no reports is never counted as a stall.
        if (gap > GapMs) _window.Clear();                              // nothing reported across the pause

        while (_window.Count > 1 && realMs - _window[1].RealMs >= WindowMs) _window.RemoveAt(0);
        if (_window.Count > 0)
        {
            Sample first = _window[0];
            long span = realMs - first.RealMs;
            if (span >= WindowMs)
            {
                // Computed as long so that a timer running backwards gives a negative progress and
                // does not overflow.
                long progress = (long)gameMs - first.GameMs;
                float dx = x - first.X, dy = y - first.Y, dz = z - first.Z;
                // With StoppedPerTen 1, the timer counts as stopped when it advanced less than a
                // tenth of the wall time. Example: over a 4000 ms span, under 400 ms of game time.
                bool stopped = progress * 10 < span * StoppedPerTen;
                bool moved = dx * dx + dy * dy + dz * dz > MovedMeters * MovedMeters;
                // Only the time since the previous report is added, capped at the window, so
                // back-to-back judgements over overlapping windows do not count the same time
                // twice.
                if (stopped && moved) _movedWhileStoppedMs += Math.Min(gap, WindowMs);
            }
        }
        _window.Add(new Sample { RealMs = realMs, GameMs = gameMs, X = x, Y = y, Z = z });
    }

    struct Sample { public long RealMs; public int GameMs; public float X, Y, Z; }
}
