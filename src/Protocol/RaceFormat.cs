/*
 * Turns raw game identifiers and millisecond race times into display text, and supplies a 32-bit
 * FNV-1a hash that chains strings and integers into one value. Only level names go through a
 * shared, bounded cache; the other helpers keep no state.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.RegularExpressions;

namespace WKRace.Protocol
{
    // Turns the game's raw ids and race times into readable text.
    public static class RaceFormat
    {
        // Cleaned level names are cached; the table is cleared when it grows too large.
        private static readonly ConcurrentDictionary<string, string> LevelLabels =
            new ConcurrentDictionary<string, string>(StringComparer.Ordinal);

        public static string LevelLabel(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return "";
            if (LevelLabels.TryGetValue(raw, out var known))
                return known;
            // Clearing drops every cached label at once, and they are rebuilt on next use. If two
            // threads build the same key, the later store overwrites the earlier one with
            // identical text.
            if (LevelLabels.Count >= 4096)
                LevelLabels.Clear();
            return LevelLabels[raw] = BuildLevelLabel(raw);
        }

        private static string BuildLevelLabel(string raw)
        {
            // Strips a leading M-number prefix, then a leading region prefix, then
            // Campaign_Interlude_, and turns underscores into spaces. For example,
            // Campaign_Interlude_Silo_To_Pipeworks becomes Silo To Pipeworks.
            string s = Regex.Replace(Regex.Replace(Regex.Replace(raw, @"^M\d+_", ""),
                @"^(Silos|Pipeworks|Habitation)_", ""),
                "Campaign_Interlude_", "").Replace('_', ' ');
            // Inserts a space at each lower-to-upper boundary, so SafeArea becomes Safe Area.
            return Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ").Trim();
        }
        public static string ItemLabel(string raw)
        {
            if (string.IsNullOrEmpty(raw))
                return "";
            string s = Regex.Replace(raw, @"^Item_(Artifact_)?", "").Replace('_', ' ');
            return Regex.Replace(s, "(?<=[a-z])(?=[A-Z])", " ").Trim();
        }

        /// <summary>
        /// Negative input clamps to zero. Example: 3723456 ms is 1 h, 2 min, 3 s and 456 ms, giving
        /// 1:02:03.45, while 65432 ms has no hours and gives 1:05.43.
        /// </summary>
        public static string Time(long ms, int decimals = 2)
        {
            if (ms < 0) ms = 0;
            long totalSeconds = ms / 1000;
            int millis = (int)(ms % 1000);
            long hours = totalSeconds / 3600;
            int minutes = (int)((totalSeconds / 60) % 60);
            int seconds = (int)(totalSeconds % 60);
            string frac = Fraction(millis, decimals);
            return hours > 0
                ? string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}:{2:00}{3}", hours, minutes, seconds, frac)
                : string.Format(CultureInfo.InvariantCulture, "{0}:{1:00}{2}", minutes, seconds, frac);
        }

        /// <summary>
        /// Under a minute it shows signed bare seconds, so -1500 gives -1.50 and 0 gives +0.00.
        /// From 60000 ms on it uses Time, so 61000 gives +1:01.00.
        /// </summary>
        public static string Delta(long ms, int decimals = 2)
        {
            string sign = ms < 0 ? "-" : "+";
            long abs = Math.Abs(ms);
            if (abs < 60000)
                return sign + (abs / 1000).ToString(CultureInfo.InvariantCulture) + Fraction((int)(abs % 1000), decimals);
            return sign + Time(abs, decimals);
        }

        /// <summary>
        /// Truncates rather than rounds: 456 ms at 2 decimals gives .45, and 45 ms gives .04. More
        /// than 3 decimals still yields three digits.
        /// </summary>
        private static string Fraction(int millis, int decimals)
        {
            if (decimals <= 0)
                return string.Empty;
            string padded = millis.ToString("000", CultureInfo.InvariantCulture);
            return "." + padded.Substring(0, Math.Min(3, decimals));
        }
    }

    public static class Fnv1a
    {
        public const uint Offset = 2166136261u;

        /// <summary>
        /// 32-bit FNV-1a over each UTF-16 char, starting a chain from Offset. A null string hashes
        /// like an empty one, and both add only the closing separator.
        /// </summary>
        public static uint Add(uint hash, string value)
        {
            if (value != null)
                for (int i = 0; i < value.Length; i++)
                {
                    hash ^= value[i];
                    hash *= 16777619u;
                }
            hash ^= 0xFF;             // so "AB"+"C" and "A"+"BC" differ
            hash *= 16777619u;
            return hash;
        }

        /// <summary>
        /// Feeds the four bytes of value lowest first. No separator is needed because every int is
        /// exactly four bytes.
        /// </summary>
        public static uint Add(uint hash, int value)
        {
            for (int i = 0; i < 4; i++)
            {
                hash ^= (byte)(value >> (8 * i));
                hash *= 16777619u;
            }
            return hash;
        }
    }
}
