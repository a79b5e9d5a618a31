/*
 * Tracks each racer's progress and orders racers for the standings. SplitKeys turns a sequence of
 * level names into unique keys. RacerProgress collects splits in three parallel lists, along with
 * finish, out and disqualification state. Standings.Rank sorts those records with Compare, which
 * uses SameRoute, and IsShortcut classifies a racer's latest region. DeathText retells
 * second-person death lines in the third person.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WKRace.Protocol
{
    // Shared progression tracking: split keys, standings, death text.
    //
    // Where each racer is, for the standings: the levels passed, their regions and split times. Racers on the
    // same route are ranked by depth, then by the time of their last split; a shortcut region marks a racer
    // who has left the default route.

    public static class SplitKeys
    {
        // A level reached more than once gets "#n" on its later visits.
        public static string Key(string level, int occurrence)
        {
            var name = level ?? "";
            // Key("Hub", 3) gives "Hub#3"; an occurrence of 1 or less gives the bare name.
            return occurrence > 1 ? name + "#" + occurrence : name;
        }

        /// <summary>
        /// Visits are counted per exact, case-sensitive name: ["A", "B", "A"] gives ["A", "B",
        /// "A#2"]. A null level counts as "".
        /// </summary>
        public static List<string> Build(IEnumerable<string> levelsInOrder)
        {
            var seen = new Dictionary<string, int>();
            var keys = new List<string>();
            foreach (var level in levelsInOrder)
            {
                var name = level ?? "";
                seen.TryGetValue(name, out var count);
                seen[name] = ++count;
                keys.Add(Key(name, count));
            }
            return keys;
        }
    }

    public sealed class RacerProgress
    {
        public int Racer;
        public string Name = "";
        public bool Finished;
        public int FinishMs = -1;
        public int FinishOrder;
        public bool Out;
        public int OutMs = -1;
        public bool Disqualified;
        /// <summary>
        /// AddSplit appends one entry to each of Route, RouteMs and Regions, so index i in all
        /// three describes the same split.
        /// </summary>
        public readonly List<string> Route = new List<string>();
        public readonly List<int> RouteMs = new List<int>();
        public readonly List<string> Regions = new List<string>();

        public int Levels => Route.Count;
        public int LastMs => RouteMs.Count != 0 ? RouteMs[RouteMs.Count - 1] : 0;
        public bool Done => Finished || Out || Disqualified;
        /// <summary>
        /// Looks only at the latest split's region, and is false once the racer is done.
        /// </summary>
        public bool OnShortcut => !Done && Regions.Count > 0 && Standings.IsShortcut(Regions[Regions.Count - 1]);

        public void AddSplit(string level, string region, int timeMs)
        {
            Route.Add(level ?? "");
            Regions.Add(region ?? "");
            RouteMs.Add(timeMs);
        }
    }

    public static class Standings
    {
        static readonly string[] ShortcutRegions = { "shortcut", "Tangled Sink", "Expulsion Chute", "Rotten Duct", "Hadal Diver" };

        public static bool IsShortcut(string region)
        {
            // Matching trims the region and ignores case; a null or empty region is never a
            // shortcut.
            if (string.IsNullOrEmpty(region)) return false;
            foreach (var shortcut in ShortcutRegions)
                if (string.Equals(shortcut, region.Trim(), StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>
        /// Only the levels both racers have passed are compared. A racer with no splits, or one
        /// whose route is a prefix of the other's, counts as being on the same route.
        /// </summary>
        public static bool SameRoute(RacerProgress a, RacerProgress b)
        {
            var shared = Math.Min(a.Route.Count, b.Route.Count);
            for (var i = 0; i < shared; i++)
                if (!string.Equals(a.Route[i], b.Route[i], StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        /// <summary>
        /// A negative result puts a ahead. A racer who is not disqualified comes first, then one
        /// who has finished. Finishers are ordered by lower FinishMs, then by FinishOrder when both
        /// are positive. On the same route, more levels wins, then the earlier last split. On
        /// different routes, a racer still in beats one who is out, a later OutMs wins among those
        /// out, then more levels wins. Remaining ties go to the racer not out, then to the lower
        /// racer number.
        /// </summary>
        public static int Compare(RacerProgress a, RacerProgress b, int nowMs)
        {
            if (a.Disqualified != b.Disqualified) return a.Disqualified ? 1 : -1;
            if (a.Finished != b.Finished) return a.Finished ? -1 : 1;
            if (a.Finished)
            {
                if (a.FinishMs != b.FinishMs) return a.FinishMs.CompareTo(b.FinishMs);
                if (a.FinishOrder > 0 && b.FinishOrder > 0) return a.FinishOrder.CompareTo(b.FinishOrder);
            }
            if (SameRoute(a, b))
            {
                if (a.Levels != b.Levels) return b.Levels.CompareTo(a.Levels);
                var byTime = a.LastMs.CompareTo(b.LastMs);
                if (byTime != 0) return byTime;
            }
            else
            {
                if (a.Out != b.Out) return a.Out ? 1 : -1;
                if (a.Out && a.OutMs != b.OutMs) return b.OutMs.CompareTo(a.OutMs);
                if (a.Levels != b.Levels) return b.Levels.CompareTo(a.Levels);
            }
            if (a.Out != b.Out) return a.Out ? 1 : -1;
            return a.Racer.CompareTo(b.Racer);
        }

        // A stable insertion sort: racers that compare equal keep their order.
        public static List<RacerProgress> Rank(IEnumerable<RacerProgress> racers, int nowMs)
        {
            var ranked = new List<RacerProgress>();
            foreach (var racer in racers)
            {
                // Steps back only while the new racer is strictly ahead. Inserting C, which beats
                // B but not A, into [A, B] gives [A, C, B].
                var at = ranked.Count;
                while (at > 0 && Compare(racer, ranked[at - 1], nowMs) < 0) at--;
                ranked.Insert(at, racer);
            }
            return ranked;
        }

        public static string Ordinal(int place)
        {
            // A number whose last two digits are 11 to 13 takes "th": 12 gives "12th", 112 gives
            // "112th", 22 gives "22nd", 103 gives "103rd".
            var lastTwo = place % 100;
            var suffix = lastTwo >= 11 && lastTwo <= 13 ? "th"
                : place % 10 == 1 ? "st"
                : place % 10 == 2 ? "nd"
                : place % 10 == 3 ? "rd"
                : "th";
            return place + suffix;
        }
    }

    // A death line written to the player ("You fell") retold to everyone else ("They fell").
    public static class DeathText
    {
        public static string ForOthers(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var words = text.Split(' ');
            for (var i = 0; i < words.Length; i++)
            {
                var word = words[i];
                // Trailing . , ! ? are set aside and put back after the swap, so "You fell, your
                // rope." becomes "They fell, their rope." Leading punctuation is not stripped, so
                // "(you" is left unchanged.
                var bare = word.TrimEnd('.', ',', '!', '?');
                var punctuation = word.Substring(bare.Length);
                var swapped = Swap(bare);
                if (swapped != null) words[i] = swapped + punctuation;
            }
            return string.Join(" ", words);
        }

        /// <summary>
        /// Returns null for any other word. Case follows the input: "YOU" gives "THEY", "You" gives
        /// "They", and anything else gives lower case.
        /// </summary>
        static string Swap(string word)
        {
            string other;
            switch (word.ToLowerInvariant())
            {
                case "your": other = "their"; break;
                case "yours": other = "theirs"; break;
                case "yourself": other = "themselves"; break;
                case "you": other = "they"; break;
                default: return null;
            }
            if (word == word.ToUpperInvariant()) return other.ToUpperInvariant();
            if (char.IsUpper(word[0])) return char.ToUpperInvariant(other[0]) + other.Substring(1);
            return other;
        }
    }
}
