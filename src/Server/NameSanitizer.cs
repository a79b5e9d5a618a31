using System;
using System.Text;

namespace WKRace.Server;

/// <summary>
/// Restricted-charset sanitizer for player display names (length, charset).
/// </summary>
public static class NameSanitizer
{
    private const string AllowedPunctuation = "_-.[]()!'";

    /// <summary>Cleans a name under the server's rules: up to 24 characters, and not shorter than 2 once trimmed.</summary>
    public static string CleanName(string raw)
    {
        if (raw == null) return null;

        var sb = new StringBuilder();
        // Starting as true drops leading spaces, and each run of spaces collapses to one.
        bool lastWasSpace = true; // suppresses leading spaces
        foreach (char c in raw)
        {
            // Every other character, including tabs and newlines, is removed.
            if (char.IsLetterOrDigit(c) || AllowedPunctuation.IndexOf(c) >= 0)
            {
                sb.Append(c);
                lastWasSpace = false;
            }
            else if (c == ' ' && !lastWasSpace)
            {
                sb.Append(' ');
                lastWasSpace = true;
            }
            // The limit counts a trailing space, so after Trim the result can be 23 characters.
            if (sb.Length >= Protocol.ProtocolConstants.MaxNameLength) break;
        }

        string result = sb.ToString().Trim();
        // Null means rejected: callers must treat an input that is too short, empty or fully
        // stripped the same as a null input.
        if (result.Length < 2) return null;
        return result;
    }

    /// <summary>
    /// Control characters and stray surrogates become '?', and '<' and '>' are dropped, so the text is
    /// safe to put in a log line.
    /// </summary>
    public static string CleanLabel(string raw)
    {
        // Never returns null, so it can be joined straight into a log line.
        if (raw == null) return "";
        var sb = new StringBuilder(raw.Length);
        foreach (char c in raw)
        {
            // '<' and '>' can never appear in a name we accept.
            if (c == '<' || c == '>') continue;
            // Each half of a surrogate pair is checked alone, so even valid non-BMP characters
            // such as emoji become '??'.
            sb.Append(c < 0x20 || c == 0x7f || char.IsSurrogate(c) ? '?' : c);
        }
        return sb.ToString();
    }
}
