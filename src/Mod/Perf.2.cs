using System;
using System.Diagnostics;
using System.Globalization;
using BepInEx.Logging;
using UnityEngine;

namespace WKRace.Mod
{
    /// Measures what the mod spends per frame, when ProfileLog is on: the overlay, the
    /// level seeding, and the rest of the mod.
    /// Off, one config read per frame and nothing else.
    internal static class Perf
    {
        /// <summary>
        /// With ProfileLog on, a report is written about every 5 seconds of unscaled time.
        /// </summary>
        private const float ReportSeconds = 5f;

        private static int _frames;
        private static float _total, _worst, _since;
        private static long _hudTicks, _seedTicks, _otherTicks;
        private static int _seedCalls;

        public static bool On { get { return RaceConfig.ProfileLog != null && RaceConfig.ProfileLog.Value; } }

        /// Call at the start of a block; hand the result to Hud() or Update().
        public static long Start()
        {
            // Zero stands for "not measuring", which the stop methods use to skip accumulating.
            return On ? Stopwatch.GetTimestamp() : 0L;
        }

        public static void Hud(long started)
        {
            if (started != 0L) _hudTicks += Stopwatch.GetTimestamp() - started;
        }

        public static void Update(long started)
        {
            if (started != 0L) _otherTicks += Stopwatch.GetTimestamp() - started;
        }

        public static void Seed(long started)
        {
            if (started == 0L) return;
            _seedTicks += Stopwatch.GetTimestamp() - started;
            _seedCalls += 1;
        }

        /// Once per frame.
        public static void Frame()
        {
            // Turning profiling off mid-interval resets only the frame count; the other totals
            // remain until the next report.
            if (!On) { _frames = 0; return; }
            float dt = Time.unscaledDeltaTime;
            _frames += 1;
            _total += dt;
            _since += dt;
            if (dt > _worst) _worst = dt;
            // Frame times keep accumulating until ReportSeconds of unscaled time has passed.
            if (_since < ReportSeconds) return;

            int collections = GC.CollectionCount(0);
            // Converts Stopwatch ticks to milliseconds; overlay and other costs are averaged per
            // frame, while seeding is a total over the interval.
            double perFrame = 1000.0 / Stopwatch.Frequency;
            Plugin.Log.LogInfo(string.Format(CultureInfo.InvariantCulture,
                "Perf: {0} frames in {1:0.0} s ({2:0} fps, worst frame {3:0.0} ms). " +
                "Per frame: overlay {4:0.000} ms, rest of the mod {5:0.000} ms. " +
                "Level seeding: {6:0.0} ms in {7} calls. Garbage collections: {8}.",
                _frames, _total, _frames / Math.Max(0.001f, _total), _worst * 1000f,
                _hudTicks * perFrame / _frames, _otherTicks * perFrame / _frames,
                _seedTicks * perFrame, _seedCalls,
                _collections < 0 ? 0 : collections - _collections));
            _collections = collections;
            _frames = 0; _since = _worst = _total = 0f; _otherTicks = _seedTicks = _hudTicks = 0L; _seedCalls = 0;
        }
        private static int _collections = -1;
    }
}
