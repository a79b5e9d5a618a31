using System;
using System.Collections.Generic;

namespace WKRace.Protocol
{
    // A build is made of parts: the game build and the mod version.
    public static class BuildTag
    {
        // Shaped as KEY-VALUE pairs joined by '|'.
        public static string Compose(string steamBuild, string modVersion)
        {
            var p = new List<string>();
            // The prefix is never doubled, so "1234" and "steam-1234" both become "steam-1234".
            if (!string.IsNullOrEmpty(steamBuild)) p.Add(steamBuild.StartsWith("steam-", StringComparison.Ordinal) ? steamBuild : "steam-" + steamBuild);
            string mv = ShortVersion(modVersion);
            if (mv.Length > 0) p.Add("mod-" + mv);
            return string.Join("|", p);
        }

        public static bool Compatible(string a, string b)
        {
            // Only keys present in both tags are compared, so a tag with no parts is compatible
            // with any tag.
            Dictionary<string, string> pa = Parse(a), pb = Parse(b);
            foreach (KeyValuePair<string, string> e in pa)
            {
                if (!pb.TryGetValue(e.Key, out string v)) continue;
                if (v != e.Value) return false;
            }
            return true;
        }

        // Like Compatible, but ignores the game part. Parts only one side has are ignored.
        public static bool CompatibleBesidesGame(string a, string b)
        {
            Dictionary<string, string> aparts = Parse(a), bparts = Parse(b);
            foreach (KeyValuePair<string, string> pair in aparts)
            {
                if (pair.Key == "steam") continue;
                if (!bparts.TryGetValue(pair.Key, out string other)) continue;
                if (other != pair.Value) return false;
            }
            return true;
        }

        // The game part, or "" when the tag has none.
        public static string GameBuild(string tag)
        {
            return Parse(tag).TryGetValue("steam", out string v) ? v : "";
        }

        // The first three parts of a version.
        public static string ShortVersion(string version)
        {
            if (string.IsNullOrEmpty(version)) return "";
            string[] parts = version.Trim().Split('.');
            return parts.Length <= 3 ? version.Trim() : string.Join(".", parts, 0, 3);
        }

        public static bool AtLeast(string version, string minimum)
        {
            if (!Version.TryParse(ShortVersion(version ?? ""), out Version actual)) return false;
            return Version.TryParse(minimum, out Version needed) && actual >= needed;
        }

        public static string ModVersion(string tag)
        {
            return Parse(tag).TryGetValue("mod", out var v) ? v : "";
        }

        private static Dictionary<string, string> Parse(string tag)
        {
            var result = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(tag)) return result;
            foreach (string part in tag.Split('|'))
            {
                // The split is at the first dash, so "mod-1.2-beta" gives key "mod" and value
                // "1.2-beta". Parts with no key or no value are skipped, and a repeated key keeps
                // its last value.
                int dash = part.IndexOf('-');
                if (dash <= 0 || dash == part.Length - 1) continue;
                result[part.Substring(0, dash)] = part.Substring(dash + 1);
            }
            return result;
        }
    }
}
