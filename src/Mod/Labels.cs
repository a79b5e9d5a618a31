/*
 * Turns raw level names into display labels through RaceFormat.LevelLabel, caching the shortened
 * and "AT" forms by raw name so repeat calls skip the formatting.
 */
using System.Collections.Generic;
using WKRace.Protocol;

namespace WKRace.Mod
{
    internal static class Labels
    {
        // Labels already worked out, by raw level name. Each is emptied once it grows past 2000.
        private static readonly Dictionary<string, string> Shorts = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> Ats = new Dictionary<string, string>();

        public static string Level(string raw) { return RaceFormat.LevelLabel(raw); }

        public static string Short(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            string label;
            if (Shorts.TryGetValue(raw, out label)) return label;
            label = Level(raw);
            // A label over 16 characters keeps its first 15 plus a dot, so a 20-character label
            // comes back as 16.
            if (label.Length > 16) label = label.Substring(0, 15) + ".";
            // The whole cache is dropped, not trimmed, and this label is then stored in the empty
            // one.
            if (Shorts.Count > 2000) Shorts.Clear();
            return Shorts[raw] = label;
        }

        public static string At(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            string at;
            if (Ats.TryGetValue(raw, out at)) return at;
            if (Ats.Count > 2000) Ats.Clear();
            return Ats[raw] = "AT " + Level(raw).ToUpperInvariant();
        }
    }
}
