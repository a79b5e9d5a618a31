/*
 * Turns the server's command-line arguments into one ServerOptions object whose fields start at
 * the defaults below and are overwritten only by the options that appear. Parse walks the
 * arguments left to right and hands each value to ParseInt, Require or ReadKey, which check it.
 * Every rejected argument, and every request for help, comes out as an ArgumentException whose
 * message is meant for the operator. A field that no option in Parse sets keeps its declared
 * default.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace WKRace.Server;

/// <summary>
/// Command-line options.
/// </summary>
public sealed class ServerOptions
{
    /// <summary>
    /// Parse accepts 0 through 65535 here, while SteamHttpPort and AdminPort must be at least 1.
    /// </summary>
    public int Port = Protocol.ProtocolConstants.DefaultServerPort;
    public string CertificatePath;
    /// <summary>
    /// Filled from the environment variable named by --cert-password-env; if that variable is
    /// unset, GetEnvironmentVariable returns null and this stays null.
    /// </summary>
    public string CertificatePassword;
    /// <summary>
    /// Null unless --db-key-file or --db-key-credential is given. Both go through ReadKey, so a set
    /// value is trimmed and at least 16 characters long.
    /// </summary>
    public string DatabaseKey;
    public string DataDirectory = "data";
    public int MaxConnections = 500;
    public int MaxConnectionsPerIp = 8;
    /// <summary>
    /// Bounded to 0 through 10080, which is one week in minutes; 0 means no snapshot is written.
    /// </summary>
    public int SnapshotMinutes = 60;
    /// <summary>null turns Steam sign-in off.</summary>
    public string SteamPublicUrl;
    public int SteamHttpPort = 47680;
    public bool SteamOptional;
    public bool Reports = true;
    /// <summary>
    /// Left at 0, this check is off; the same holds for MinFinishSplits.
    /// </summary>
    public int MinFinishSeconds;
    public int MinFinishSplits;
    public int AdminPort = 47690;
    /// <summary>
    /// Like DatabaseKey, it is either null or a trimmed key of at least 16 characters read by
    /// ReadKey.
    /// </summary>
    public string AdminKey;
    public string PrivacyContact = "the operator of this server";
    /// <summary>Mark runs whose timer stood still while the player moved.</summary>
    public bool TimerCheck;

    /// <summary>
    /// Parse accepts 0 through 60000, so a zero-length countdown is allowed.
    /// </summary>
    public int CountdownMs = 5000;
    /// <summary>How long a match waits for both players to load the world before abandoning.</summary>
    public int ReadyTimeoutSeconds = 120;
    /// <summary>How long a match stays paused for a missing player before they forfeit.</summary>
    public int ReconnectGraceSeconds = 60;
    /// <summary>Paused time after a disconnect while the remaining player counts down.</summary>
    public int ResumeCountdownMs = 3000;
    /// <summary>
    /// Parse requires 60 to 86400 seconds, so a match cannot be limited to less than one minute.
    /// </summary>
    public int MatchTimeLimitSeconds = 5400;
    /// <summary>After the first finish, a bit of time for network reordering before the result.</summary>
    public int FinishSettleMs = 1500;
    /// <summary>Require the game's competitive mode; plain runs are rejected otherwise.</summary>
    public bool Competitive = true;
    /// <summary>
    /// The address put into lobby codes for clients older than 0.3.0; newer codes carry no address.
    /// </summary>
    public string PublicAddress = "";
    /// <summary>
    /// No case in Parse sets this field, so it always keeps this default. The same holds for
    /// ReadyTimeoutSeconds, ResumeCountdownMs, FinishSettleMs, RankedRules and
    /// ChatLinesPer5Seconds.
    /// </summary>
    public int LobbyTimeoutSeconds = 600;
    /// <summary>
    /// Parse bounds this to 5 through 300 seconds per ban turn.
    /// </summary>
    public int BanTurnSeconds = 20;
    public Protocol.MatchRules RankedRules = Protocol.MatchRules.Ranked;

    /// <summary>Ready check once every world has loaded (0 = none).</summary>
    public int ReadyCheckSeconds = 60;
    /// <summary>A party race ends this long after its first finish.</summary>
    public int PartyFinishWindowSeconds = 300;
    /// <summary>
    /// Chat lines a player may send per 5 seconds. 0 = no limit.
    /// </summary>
    public int ChatLinesPer5Seconds = 5;

    /// <summary>UDP port for proximity voice; 0 leaves the feature off.</summary>
    public int VoicePort = 47601;
    /// <summary>UDP port clients are told to use, when a firewall maps it. 0 = VoicePort.</summary>
    public int VoicePublicPort;
    /// <summary>Hearing range inside a match, in metres; 0 lets anyone hear anyone.</summary>
    public int VoiceRangeMeters = 65;

    /// <summary>
    /// The newest WKSR release clients are told about. Empty takes the server's own version.
    /// </summary>
    public string LatestVersion = "";

    /// <summary>
    /// Players (ids; a name only on a test server) who can mark mods from WKSR.
    /// </summary>
    public readonly List<string> ModsManagers = new();

    /// <summary>
    /// New players are no longer registered beyond this many. 0 = no limit.
    /// </summary>
    public int MaxPlayers = 100000;

    /// <summary>
    /// New players one address may register in 24 hours. 0 = no limit.
    /// </summary>
    public int NewPlayersPerIpPerDay = 5;

    /// <summary>
    /// Connection attempts one address may open per minute before a temporary ban. 0 = no limit.
    /// </summary>
    public int ConnectAttemptsPerMinute = 60;

    /// <summary>How long a temporary ban lasts.</summary>
    public int BanMinutes = 10;

    /// <summary>
    /// Lobby creations and joins one player may attempt per minute. 0 = no limit.
    /// </summary>
    public int LobbyAttemptsPerMinute = 10;

    /// <summary>
    /// This text is the whole message of the exception thrown for --help or -h, and it is appended
    /// to the message for an unknown option.
    /// </summary>
    public const string Usage =
        "WKRace.Server options:\n" +
        "  --port <n>               TCP port (default 47600)\n" +
        "  --data <dir>             Directory for players.json and matches.jsonl (default ./data)\n" +
        "  --max-connections <n>    Maximum simultaneous connections (default 500)\n" +
        "  --max-per-ip <n>         Maximum simultaneous connections per address (default 8)\n" +
        "  --cert <pfx>             Serve TLS using this certificate\n" +
        "  --cert-password-env <v>  Environment variable holding the certificate password\n" +
        "  --db-key-file <file>     Encrypt the database (wkrace.db) with the key in this file\n" +
        "  --db-key-credential <n>  Same, from the systemd credential <n> (LoadCredential=<n>:<file>)\n" +
        "  --snapshot-minutes <n>   How often to write the backup snapshot wkrace-snapshot.db (default 60, 0 = never)\n" +
        "  --steam-public-url <u>   Turn on Steam sign-in; <u> is this server's public https:// address (proxied to the port below)\n" +
        "  --steam-http-port <n>    Local port for the Steam sign-in page, 127.0.0.1 only (default 47680)\n" +
        "  --steam-optional         Let players play ranked without a linked Steam account\n" +
        "  --no-reports             Refuse bug reports (otherwise kept in <data>/reports for the mailer)\n" +
        "  --min-finish-seconds <n> Disqualify finishes faster than this (default 0 = off)\n" +
        "  --min-finish-splits <n>  Disqualify finishes with fewer levels reached (default 0 = off)\n" +
        "  --admin-key-file <file>  Allow admin commands (WKRace.Server admin ...) with this key\n" +
        "  --admin-key-credential <n>  Same, from the systemd credential <n>\n" +
        "  --admin-port <n>         Local port for admin commands, 127.0.0.1 only (default 47690)\n" +
        "  --privacy-contact <text> Contact for data requests, shown on the privacy page\n" +
        "  --countdown-ms <n>       Pre-match countdown length (default 5000)\n" +
        "  --time-limit <seconds>   Maximum match length (default 5400)\n" +
        "  --reconnect-grace <s>    How long a match stays paused for a missing player before they forfeit (default 60)\n" +
        "  --ban-turn-seconds <s>   Time each player gets to ban an artifact (default 20)\n" +
        "  --timer-check            Mark runs whose timer stood still while the player moved (off by default)\n" +
        "  --ready-seconds <s>      Ready check once every world has loaded (default 60, 0 = none)\n" +
        "  --party-finish-window <s> A party match ends this long after its first finish (default 300)\n" +
        "  --voice-port <n>         UDP port of the proximity voice relay (default 47601, 0 = no voice)\n" +
        "  --voice-public-port <n>  Voice port clients are told, when a firewall maps it (default: the same)\n" +
        "  --voice-range <m>        How far a voice carries in a match, in metres (default 65, 0 = everywhere)\n" +
        "  --latest-version <v>     The newest WKSR release clients are told about (default: this server's version)\n" +
        "  --mods-manager <player>  A player (id; a name only on a test server) who can mark mods from WKSR. Repeatable\n" +
        "  --public-address <h:p>   Put into lobby codes for clients older than 0.3.0 (newer codes carry no address)\n" +
        "  --no-competitive         Do not require the game's competitive mode\n" +
        "  --max-players <n>        Stop registering new players beyond this many (default 100000, 0 = no limit)\n" +
        "  --new-players-per-ip <n> New players one address may register per 24 h (default 5, 0 = no limit)\n" +
        "  --connects-per-minute <n> Connection attempts per address per minute before a temporary ban (default 60, 0 = no limit)\n" +
        "  --ban-minutes <n>        Length of a temporary ban (default 10)\n" +
        "  --lobby-attempts-per-minute <n>  Lobby creates/joins per player per minute (default 10, 0 = no limit)";

    /// <summary>
    /// Options may come in any order. When one is repeated, the later value overwrites the earlier
    /// one, except --mods-manager, which adds to a list.
    /// </summary>
    public static ServerOptions Parse(string[] args)
    {
        var options = new ServerOptions();
        // An option that takes a value advances i past that value inside its case. Bare flags such
        // as --timer-check do not, so the argument after a flag is read as the next option.
        for (int i = 0; i < args.Length; i++)
        {
            string option = args[i];
            // This looks ahead without consuming the next argument. It is null when the option is
            // the last argument, and Require then rejects it with "needs a value".
            string value = i + 1 < args.Length ? args[i + 1] : null;
            switch (option)
            {
                // For example, "--port 70000" fails ParseInt because 70000 exceeds 65535, and
                // Parse throws "--port must be an integer between 0 and 65535".
                case "--port": options.Port = ParseInt(option, value, 0, 65535); i++; break;
                case "--data": options.DataDirectory = Require(option, value); i++; break;
                case "--max-connections": options.MaxConnections = ParseInt(option, value, 1, 100000); i++; break;
                case "--max-per-ip": options.MaxConnectionsPerIp = ParseInt(option, value, 1, 1000); i++; break;
                case "--cert": options.CertificatePath = Require(option, value); i++; break;
                case "--db-key-file": options.DatabaseKey = ReadKey(option, Require(option, value)); i++; break;
                case "--db-key-credential":
                {
                    // Under systemd's LoadCredential, CREDENTIALS_DIRECTORY names the directory
                    // holding the credential files. Without it the option cannot be resolved and
                    // fails immediately rather than reading a relative path.
                    string dir = Environment.GetEnvironmentVariable("CREDENTIALS_DIRECTORY");
                    if (string.IsNullOrEmpty(dir))
                        throw new ArgumentException(option + " needs systemd's LoadCredential (CREDENTIALS_DIRECTORY is not set)");
                    options.DatabaseKey = ReadKey(option, Path.Combine(dir, Require(option, value)));
                    i++;
                    break;
                }
                case "--snapshot-minutes": options.SnapshotMinutes = ParseInt(option, value, 0, 10080); i++; break;
                case "--steam-public-url":
                {
                    string url = Require(option, value).TrimEnd('/');
                    if (!url.StartsWith("https://", StringComparison.Ordinal))
                        throw new ArgumentException(option + " must be an https:// address");
                    options.SteamPublicUrl = url;
                    i++;
                    break;
                }
                case "--steam-http-port": options.SteamHttpPort = ParseInt(option, value, 1, 65535); i++; break;
                // These flags take no value. They only switch a default off or on, and repeating
                // one has no further effect.
                case "--steam-optional": options.SteamOptional = true; break;
                case "--no-reports": options.Reports = false; break;
                case "--min-finish-seconds": options.MinFinishSeconds = ParseInt(option, value, 0, 86400); i++; break;
                case "--min-finish-splits": options.MinFinishSplits = ParseInt(option, value, 0, 1000); i++; break;
                case "--admin-port": options.AdminPort = ParseInt(option, value, 1, 65535); i++; break;
                case "--admin-key-file": options.AdminKey = ReadKey(option, Require(option, value)); i++; break;
                case "--admin-key-credential":
                {
                    string dir = Environment.GetEnvironmentVariable("CREDENTIALS_DIRECTORY");
                    if (string.IsNullOrEmpty(dir))
                        throw new ArgumentException(option + " needs systemd's LoadCredential (CREDENTIALS_DIRECTORY is not set)");
                    options.AdminKey = ReadKey(option, Path.Combine(dir, Require(option, value)));
                    i++;
                    break;
                }
                case "--privacy-contact": options.PrivacyContact = Require(option, value).Trim(); i++; break;
                // The password itself never appears on the command line. Only the variable's name
                // is given, and it is looked up once here.
                case "--cert-password-env": options.CertificatePassword = Environment.GetEnvironmentVariable(Require(option, value)); i++; break;
                case "--countdown-ms": options.CountdownMs = ParseInt(option, value, 0, 60000); i++; break;
                case "--time-limit": options.MatchTimeLimitSeconds = ParseInt(option, value, 60, 86400); i++; break;
                case "--reconnect-grace": options.ReconnectGraceSeconds = ParseInt(option, value, 5, 3600); i++; break;
                case "--ban-turn-seconds": options.BanTurnSeconds = ParseInt(option, value, 5, 300); i++; break;
                case "--ready-seconds": options.ReadyCheckSeconds = ParseInt(option, value, 0, 600); i++; break;
                case "--timer-check": options.TimerCheck = true; break;
                case "--party-finish-window": options.PartyFinishWindowSeconds = ParseInt(option, value, 10, 7200); i++; break;
                case "--voice-port": options.VoicePort = ParseInt(option, value, 0, 65535); i++; break;
                case "--voice-public-port": options.VoicePublicPort = ParseInt(option, value, 0, 65535); i++; break;
                case "--voice-range": options.VoiceRangeMeters = ParseInt(option, value, 0, 100000); i++; break;
                // Unlike most options, a missing value here is not an error. It leaves an empty
                // string, which per the field means the server's own version is announced.
                case "--latest-version": options.LatestVersion = (value ?? "").Trim(); i++; break;
                case "--mods-manager":
                    // Blank or whitespace-only values are ignored, but the argument is still
                    // consumed. Each non-blank occurrence adds one trimmed entry, so duplicates
                    // are kept.
                    if (!string.IsNullOrWhiteSpace(value)) options.ModsManagers.Add(value.Trim());
                    i++;
                    break;
                case "--public-address":
                    // Require guarantees value is non-null before TryParseAddress checks it. Only
                    // the trimmed text is stored.
                    if (!Protocol.LobbyCode.TryParseAddress(Require(option, value), out string _, out int _))
                        throw new ArgumentException(option + " must look like host:port");
                    options.PublicAddress = value.Trim();
                    i++;
                    break;
                case "--no-competitive": options.Competitive = false; break;
                case "--max-players": options.MaxPlayers = ParseInt(option, value, 0, 10000000); i++; break;
                case "--new-players-per-ip": options.NewPlayersPerIpPerDay = ParseInt(option, value, 0, 100000); i++; break;
                case "--connects-per-minute": options.ConnectAttemptsPerMinute = ParseInt(option, value, 0, 100000); i++; break;
                case "--ban-minutes": options.BanMinutes = ParseInt(option, value, 1, 10080); i++; break;
                case "--lobby-attempts-per-minute": options.LobbyAttemptsPerMinute = ParseInt(option, value, 0, 10000); i++; break;
                // Help uses the same exception path as errors, so the caller sees the usage text
                // and Parse returns no options.
                case "--help":
                case "-h":
                    throw new ArgumentException(Usage);
                // Any unrecognised argument stops parsing. This includes a stray value after a
                // bare flag and a misspelled option.
                default:
                    throw new ArgumentException("Unknown option: " + option + "\n" + Usage);
            }
        }
        return options;
    }

    /// <summary>
    /// Both key routes come through here, so the file and the systemd credential are held to the
    /// same rules.
    /// </summary>
    private static string ReadKey(string option, string path)
    {
        string key;
        try
        {
            // Trim removes the trailing newline that key files usually end with, along with any
            // surrounding whitespace. A key made only of whitespace becomes empty.
            key = File.ReadAllText(path).Trim();
        }
        catch (Exception e)
        {
            throw new ArgumentException(option + ": cannot read " + path + " (" + e.Message + ")");
        }
        // The length is measured after trimming. A file holding "abc" plus a newline trims to 3
        // characters and is rejected.
        if (key.Length < 16)
            throw new ArgumentException(option + ": the key in " + path + " is too short (at least 16 characters)");
        return key;
    }

    private static string Require(string name, string value)
    {
        // An empty string is rejected like a missing one. A whitespace-only value still passes,
        // and callers such as --privacy-contact trim it afterwards.
        if (string.IsNullOrEmpty(value)) throw new ArgumentException(name + " needs a value");
        return value;
    }

    private static int ParseInt(string name, string value, int min, int max)
    {
        // The bounds are inclusive. With min 1 and max 1000, both 1 and 1000 pass while 0 fails.
        // NumberStyles.Integer allows a sign and surrounding whitespace but not group separators,
        // so "1,000" fails. A number too large for an int makes TryParse return false and produces
        // the same range message.
        if (!int.TryParse(Require(name, value), NumberStyles.Integer, CultureInfo.InvariantCulture, out int result)
            || result < min || result > max)
            throw new ArgumentException(name + " must be an integer between " + min + " and " + max);
        return result;
    }
}
