/*
 * Measures the mod's own per-frame cost with Stopwatch timestamps and logs a summary every few
 * seconds when the ProfileLog setting is on. Callers take a timestamp from Start before a section
 * and pass it to Hud, Update or Seed afterwards, which add the elapsed ticks to separate counters.
 * Frame, called each frame, adds up frame times and, once the window reaches five seconds, writes
 * the averages and resets every counter. A zero timestamp means profiling was off when the section
 * began, so that section is not counted.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using UnityEngine;

namespace WKRace.Mod
{
    // Cost accounting behind WKRace.ProfileLog, for troubleshooting a low
    // framerate. While it is off, Start returns 0 and nothing is counted.
    internal static class Perf
    {
        /// <summary>
        /// Length of a report window in unscaled seconds.
        /// </summary>
        private const float ReportSeconds = 5f;

        /// <summary>
        /// Reads the setting on every call, so profiling can be switched on or off while the game
        /// runs.
        /// </summary>
        public static bool On
        {
            get { return RaceConfig.ProfileLog != null && RaceConfig.ProfileLog.Value; }
        }

        public static long Start()
        {
            return On ? Stopwatch.GetTimestamp() : 0L;
        }

        public static void Hud(long started)
        {
            // Elapsed ticks for the overlay; a zero start from Start while off adds nothing.
            if (started != 0L) _hudTicks += Stopwatch.GetTimestamp() - started;
        }

        public static void Update(long started)
        {
            if (started != 0L) _otherTicks += Stopwatch.GetTimestamp() - started;
        }

        /// <summary>
        /// Unlike the other counters, this also counts calls, so the report can show the total
        /// seeding time and how many calls it took.
        /// </summary>
        public static void Seed(long started)
        {
            if (started == 0L) return;
            _seedTicks += Stopwatch.GetTimestamp() - started;
            _seedCalls++;
        }

        // Called once per frame; every five seconds writes the totals since the
        // last report: frames in the window, the worst frame, and where the mod
        // spent its time.
        public static void Frame()
        {
            // While off, only the frame count is cleared; the other totals stay until the next
            // report.
            if (!On) { _frames = 0; return; }
            var dt = Time.unscaledDeltaTime;
            _frames++;
            _total += dt;
            _since += dt;
            if (dt > _worst) _worst = dt;
            // Nothing is logged until five unscaled seconds have built up in the window.
            if (_since < ReportSeconds) return;

            // Generation 0 collection count since process start; the report shows the difference
            // from the previous report.
            var collections = GC.CollectionCount(0);
            var msPerTick = 1000.0 / Stopwatch.Frequency;
            // Example: 300 frames in 5.0 s gives 60 fps. Overlay and rest-of-mod times are
            // averaged per frame, and seeding time is a window total. _frames is at least 1 here,
            // so the per-frame division is safe.
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "Perf: {0} frames in {1:0.0} s ({2:0} fps, worst frame {3:0.0} ms). " +
                "Per frame: overlay {4:0.000} ms, rest of the mod {5:0.000} ms. " +
                "Level seeding: {6:0.0} ms in {7} calls. Garbage collections: {8}.",
                _frames, _total, _frames / System.Math.Max(0.001f, _total), _worst * 1000f,
                _hudTicks * msPerTick / _frames, _otherTicks * msPerTick / _frames,
                _seedTicks * msPerTick, _seedCalls,
                _collections < 0 ? 0 : collections - _collections));
            _collections = collections;
            _frames = 0; _since = _worst = _total = 0f; _otherTicks = _seedTicks = _hudTicks = 0L; _seedCalls = 0;
        }

        private static int _frames;
        private static float _total, _worst, _since;
        private static long _hudTicks, _seedTicks, _otherTicks;
        private static int _seedCalls;
        /// <summary>
        /// -1 marks that no report has run yet, so the first report shows 0 collections instead of
        /// the whole count since startup.
        /// </summary>
        private static int _collections = -1;
    }
}
