using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using WKRace.Protocol;

namespace WKRace.Client
{
    // ----- Observable row ------

    /// <summary>Lap row whose delta and colour update when either time arrives.</summary>
    sealed class SplitRow : ObservableObject
    {
        /// <summary>
        /// Identifies the row across updates; the displayed values come only from YouMs and OppMs
        /// through Refresh.
        /// </summary>
        public string Key;
        /// <summary>
        /// A value of -1 means that time has not arrived yet, and every check below treats any
        /// negative value the same way.
        /// </summary>
        public int YouMs = -1;
        public int OppMs = -1;

        private int _index;
        public int Index { get { return _index; } set { Set(ref _index, value, "Index"); } }

        private string _level = "";
        public string Level { get { return _level; } set { Set(ref _level, value, "Level"); } }

        private string _you = "-";
        public string You { get { return _you; } private set { Set(ref _you, value, "You"); } }

        private string _opp = "-";
        public string Opp { get { return _opp; } private set { Set(ref _opp, value, "Opp"); } }

        private string _delta = "";
        public string Delta { get { return _delta; } private set { Set(ref _delta, value, "Delta"); } }

        private Brush _deltaBrush = Theme.Muted;
        public Brush DeltaBrush { get { return _deltaBrush; } private set { Set(ref _deltaBrush, value, "DeltaBrush"); } }

        /// <summary>
        /// The earlier of the two known times, or the one that exists, or -1 when neither has
        /// arrived.
        /// </summary>
        public int FirstMs
        {
            get
            {
                if (YouMs >= 0 && OppMs >= 0) return Math.Min(YouMs, OppMs);
                return YouMs >= 0 ? YouMs : OppMs;
            }
        }

        /// <summary>
        /// Call this after changing YouMs or OppMs, because the fields raise no change notice on
        /// their own.
        /// </summary>
        public void Refresh()
        {
            You = YouMs >= 0 ? RaceFormat.Time(YouMs, 2) : "-";
            Opp = OppMs >= 0 ? RaceFormat.Time(OppMs, 2) : "-";
            // A delta needs both times. Until then it is blanked, but DeltaBrush keeps its last
            // colour.
            if (YouMs >= 0 && OppMs >= 0)
            {
                Delta = RaceFormat.Delta(YouMs - OppMs, 2);
                // A tie counts as good for you.
                DeltaBrush = YouMs <= OppMs ? Theme.Good : Theme.Bad;
            }
            else Delta = "";
        }
    }

    // ----- Theme ------

    /// <summary>Tints used throughout the launcher, frozen so they are safe to share.</summary>
    static class Theme
    {
        /// <summary>
        /// A frozen brush cannot be changed and can be read from any thread, so one instance can
        /// back every binding.
        /// </summary>
        static Brush Freeze(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        public static readonly Brush Good = Freeze(168, 194, 92);
        public static readonly Brush Bad = Freeze(217, 87, 59);
        public static readonly Brush Warn = Freeze(234, 161, 66);
        public static readonly Brush Muted = Freeze(138, 103, 72);
        public static readonly Brush Accent = Freeze(190, 130, 77);
    }

    /// <summary>One finished duel, kept locally so the History tab survives a restart.</summary>
    sealed class RaceRecord
    {
        public DateTime When;
        public string Opponent;
        public int OpponentRating;
        public int Seed;
        public bool Ranked;
        public bool Competitive;
        public MatchOutcome Outcome;
        public string Reason;
        public int YourTimeMs;
        public int OpponentTimeMs;
        public int OldRating;
        public int NewRating;
        public List<SplitRow> Splits;
        public string Bans;

        // Practice sessions reuse this record so one history list holds both kinds of run.
        public bool Practice;
        public bool RankedSolo;
        public bool NewBest;
        // A run that ended on a death, which is not the same thing as running out of time.
        public bool Died;
        public int Place;
        public int Racers;
        public string Rules;

        /// <summary>
        /// Order matters here. A party place takes precedence over every other flag, and ranked
        /// solo takes precedence over practice.
        /// </summary>
        public string Title
        {
            get
            {
                if (Place > 0) return Standings.Ordinal(Place).ToUpperInvariant() + " OF " + Racers;
                if (RankedSolo) return Died ? "DIED" : (Outcome == MatchOutcome.Win ? "RANKED SOLO" : "RUN ENDED");
                if (Practice && Died) return NewBest ? "DIED, BEST" : "DIED";
                if (Practice) return Outcome == MatchOutcome.Win ? (NewBest ? "NEW BEST" : "UNRANKED") : "RUN ENDED";
                if (Outcome == MatchOutcome.Win) return "WIN";
                return Outcome == MatchOutcome.Loss ? "LOSS" : "ABORTED";
            }
        }

        public string Summary
        {
            get
            {
                if (Practice) return Title + "  seed " + Seed;
                return Place > 0 ? Title + "  party" : Title + "  vs " + Opponent;
            }
        }

        /// <summary>
        /// YourTimeMs below zero means you did not finish. In practice, OpponentTimeMs holds the
        /// best time for the seed.
        /// </summary>
        public string Detail
        {
            get
            {
                string time = YourTimeMs >= 0 ? RaceFormat.Time(YourTimeMs, 1) : "no finish";
                if (Practice) return time + (OpponentTimeMs >= 0 ? "  best " + RaceFormat.Time(OpponentTimeMs, 1) : "");
                if (!Ranked) return time + (Place > 0 ? "" : "  friendly");
                // For example, 1500 to 1488 shows "-12", and no change shows "+0".
                int change = NewRating - OldRating;
                return time + "  " + (change >= 0 ? "+" : "") + change;
            }
        }

        /// <summary>Green for first place or a win, amber for a podium place or an aborted race, red for a loss.</summary>
        public Brush Brush
        {
            get
            {
                // In a party, places 2 and 3 are amber and anything lower is muted rather than
                // red.
                if (Place > 0) return Place == 1 ? Theme.Good : (Place <= 3 ? Theme.Warn : Theme.Muted);
                if (Outcome == MatchOutcome.Win) return Theme.Good;
                return Outcome == MatchOutcome.Loss ? Theme.Bad : Theme.Warn;
            }
        }
    }

    // ----- Mods tab ------

    sealed class ModRowModel
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string Version { get; set; }
        public string Status { get; set; }
        public Brush Brush { get; set; }
        public string Where { get; set; }
        public bool CanMark { get; set; }
        public string MarkText { get; set; }
        public ICommand MarkCommand { get; set; }
    }

    // ----- Online tab (the room) ------

    sealed class OnlineRowModel
    {
        public uint Tag { get; set; }
        public string Name { get; set; }
        public string Activity { get; set; }
        public Brush Brush { get; set; }
        public bool You { get; set; }
        /// <summary>The lobby they are in.</summary>
        public uint LobbyId { get; set; }
        public bool Watchable { get; set; }
    }

    // ----- Chat room ------

    /// <summary>One line of a room conversation, kept so reopening a room still shows what was said.</summary>
    sealed class ChatRoomLine
    {
        public long UnixMs;
        public string From = "";
        public string Text = "";
        public bool System;

        /// <summary>
        /// Shows local time in a fixed invariant format, lowercased, so a time reads like "3:07pm".
        /// </summary>
        public string Display()
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(UnixMs).ToLocalTime()
                .ToString("MM/dd/yyyy h:mmtt", CultureInfo.InvariantCulture).ToLowerInvariant() + "  " + Short();
        }

        public string Short() { return System ? "* " + Text : From + ": " + Text; }
    }

    sealed class ChatRoomModel
    {
        public byte Id;
        public string Name = "";
        public string About = "";
        public bool Joined;
        public bool Available;
        public int Unread;
        public DateTime LastLineAt = DateTime.MinValue;
        public readonly List<ChatRoomLine> Lines = new List<ChatRoomLine>();
    }

    // ----- Nickname helpers ------

    /// <summary>Anonymous names generated for players, and the rules any name has to pass.</summary>
    static class NameGenerator
    {
        const string AllowedPunctuation = "_-.[]()!'";

        /// <summary>Trims a typed name to the allowed set and length, or null if it is unusable.</summary>
        public static string Clean(string raw)
        {
            var sb = new StringBuilder();
            // This starts as true so that leading spaces are dropped. After that it collapses each
            // run of spaces to one, so "  Ab   c " becomes "Ab c".
            bool spacePending = true;
            foreach (char c in raw ?? "")
            {
                if (char.IsLetterOrDigit(c) || AllowedPunctuation.IndexOf(c) >= 0)
                {
                    sb.Append(c);
                    spacePending = false;
                }
                else if (c == ' ')
                {
                    if (!spacePending) sb.Append(' ');
                    spacePending = true;
                }
                else return null;
            }
            // Trim removes the single trailing space that a run of trailing spaces leaves behind.
            string value = sb.ToString().Trim();
            // The length limit of 2 to 24 is checked after cleaning, so spaces that were dropped
            // do not count.
            return value.Length < 2 || value.Length > ProtocolConstants.MaxNameLength ? null : value;
        }

        static readonly string[] Adjectives = {
            "Rusty", "Brittle", "Frantic", "Silent", "Hollow", "Grim", "Swift", "Crooked", "Feral", "Lucky",
            "Restless", "Gritty", "Nimble", "Stubborn", "Weary", "Daring", "Shaky", "Clumsy", "Bold", "Quiet",
            "Lanky", "Plucky", "Hasty", "Sly", "Sturdy", "Wiry", "Pale", "Dusty", "Rapid", "Brave",
            "Sooty", "Frayed", "Giddy", "Jumpy", "Murky", "Rowdy", "Steady", "Tireless", "Wobbly", "Zealous"
        };

        static readonly string[] Nouns = {
            "Climber", "Grub", "Piston", "Rebar", "Ladder", "Crank", "Lantern", "Pipe", "Hook", "Ratchet",
            "Rivet", "Girder", "Chain", "Ascender", "Spider", "Moth", "Beetle", "Crow", "Gecko", "Ferret",
            "Goat", "Lizard", "Badger", "Weasel", "Wren", "Rook", "Mantis", "Hatch", "Valve", "Bolt",
            "Gauge", "Winch", "Pulley", "Sprocket", "Grapple", "Piton", "Cable", "Furnace", "Shaft", "Vent"
        };

        /// <summary>
        /// The result is an adjective, then a noun, then a number from 10 to 999, with no
        /// separators.
        /// </summary>
        public static string Next()
        {
            var sb = new StringBuilder();
            // RandomNumberGenerator draws from a cryptographic source, so names are not
            // predictable from earlier ones.
            sb.Append(Adjectives[RandomNumberGenerator.GetInt32(Adjectives.Length)]);
            sb.Append(Nouns[RandomNumberGenerator.GetInt32(Nouns.Length)]);
            sb.Append(RandomNumberGenerator.GetInt32(10, 1000));
            string name = sb.ToString();
            // The result is kept within the same 24 character limit that Clean enforces.
            return name.Length <= ProtocolConstants.MaxNameLength ? name : name.Substring(0, ProtocolConstants.MaxNameLength);
        }
    }

    // ----- Relay server settings ------

    /// <summary>Where this client connects. Defaults to the official server.</summary>
    sealed class ServerEndpoint
    {
        public string Host;
        public int Port;
        public bool Tls;
        public bool Custom;
        public string ReportUrl;
    }

    static class OfficialServer
    {
        public const string Host = "relay.example";
        public static ServerEndpoint Endpoint()
        {
            return new ServerEndpoint
            {
                Host = Host,
                Port = 47600,
                Tls = true,
                ReportUrl = "https://" + Host + "/report"
            };
        }
    }

    // ----- Match options ------

    sealed class RulesModel : ObservableObject
    {
        MatchRules _rules;
        MatchMode _mode;
        public bool ShowMode { get; private set; }
        readonly Action<RulesModel> _changed;

        public RulesModel(MatchRules rules, MatchMode mode, bool showMode, Action<RulesModel> changed)
        {
            // Bits outside MatchRules.Ranked are dropped, so the model only ever holds flags that
            // this set contains.
            _rules = rules & MatchRules.Ranked;
            // Any mode other than Party is treated as Duel.
            _mode = mode == MatchMode.Party ? MatchMode.Party : MatchMode.Duel;
            ShowMode = showMode;
            _changed = changed;
        }

        public MatchMode Mode
        {
            get { return _mode; }
            // Assigning the current mode does nothing, so the owner callback does not fire.
            set { if (_mode == value) return; _mode = value; RaiseAll(); }
        }

        // Radio bindings. Setting only the checked one would leave the group with none chosen.
        public bool IsDuel { get { return _mode == MatchMode.Duel; } set { if (value) Mode = MatchMode.Duel; else Later("IsDuel"); } }
        /// <summary>
        /// This works the same way as IsDuel. An unchecked value only re-announces the property and
        /// never changes the mode.
        /// </summary>
        public bool IsParty { get { return _mode == MatchMode.Party; } set { if (value) Mode = MatchMode.Party; else Later("IsParty"); } }

        // Bans only apply to a head to head race.
        public bool BansAvailable { get { return _mode == MatchMode.Duel; } }
        /// <summary>
        /// When the mode is Party, this reads false even if the stored flag is still set. Switching
        /// back to Duel shows it again.
        /// </summary>
        public bool Bans { get { return BansAvailable && Has(MatchRules.ArtifactBans); } set { Flag(MatchRules.ArtifactBans, value); } }
        public bool Curated
        {
            get { return (_rules & MatchRules.CuratedSeeds) == MatchRules.CuratedSeeds; }
            // This has the same effect as Flag, and it also notifies the owner.
            set { _rules = value ? _rules | MatchRules.CuratedSeeds : _rules & ~MatchRules.CuratedSeeds; RaiseAll(); }
        }
        public bool Food { get { return Has(MatchRules.DeepStorageFood); } set { Flag(MatchRules.DeepStorageFood, value); } }
        public bool Perks { get { return Has(MatchRules.GuaranteedPerks); } set { Flag(MatchRules.GuaranteedPerks, value); } }
        public bool Items { get { return Has(MatchRules.GuaranteedItems); } set { Flag(MatchRules.GuaranteedItems, value); } }

        /// <summary>What a new run actually gets. A party title is never ranked, whatever the box held before.</summary>
        public MatchRules Rules { get { return _mode == MatchMode.Party ? _rules & ~MatchRules.ArtifactBans : _rules; } }
        /// <summary>
        /// Unlike Rules, this keeps ArtifactBans while in Party mode, so the choice survives
        /// switching modes.
        /// </summary>
        public MatchRules Stored { get { return _rules; } }
        public string Summary { get { return RulesText.Describe(Rules); } }
        /// <summary>
        /// This is true only when the effective rules equal the full Ranked set. Any flag that is
        /// cleared, or that is masked out by party mode, makes it false.
        /// </summary>
        public bool IsRanked { get { return Rules == MatchRules.Ranked; } }

        /// <summary>
        /// Incoming rules are masked the same way as in the constructor. This also calls the owner
        /// callback.
        /// </summary>
        public void Reset(MatchRules rules)
        {
            _rules = rules & MatchRules.Ranked;
            RaiseAll();
        }

        bool Has(MatchRules flag) { return (_rules & flag) != 0; }
        void Flag(MatchRules flag, bool on)
        {
            _rules = on ? _rules | flag : _rules & ~flag;
            RaiseAll();
        }

        /// <summary>Announces every property, then tells the owner.</summary>
        void RaiseAll()
        {
            Raise("Mode");
            Raise("IsDuel");
            Raise("IsParty");
            Raise("BansAvailable");
            Raise("Bans");
            Raise("Curated");
            Raise("Food");
            Raise("Perks");
            Raise("Items");
            Raise("Rules");
            Raise("Summary");
            Raise("IsRanked");
            // The owner is told after every change, including Reset and mode switches.
            if (_changed != null) _changed(this);
        }

        /// <summary>Announces the property again once the binding has settled, so the radio shows the model's value.</summary>
        void Later(string name)
        {
            var app = Application.Current;
            // BeginInvoke queues the raise until after the current binding update. Without an
            // Application, such as in tests, nothing is raised.
            if (app != null) app.Dispatcher.BeginInvoke(new Action(() => Raise(name)));
        }
    }

    // ----- Group ------

    sealed class LobbyMemberRow : ObservableObject
    {
        public string Name { get; set; }
        public string PlainName { get; set; }
        public string Detail { get; set; }
        public Brush Brush { get; set; }
        public bool CanMute { get; set; }
        public ICommand MuteCommand { get; set; }

        private bool _muted;
        public bool Muted
        {
            get { return _muted; }
            // MuteText is raised only when the value actually changed.
            set { if (Set(ref _muted, value, "Muted")) Raise("MuteText"); }
        }

        public string MuteText { get { return _muted ? "MUTED" : "MUTE"; } }

        private bool _speaking;
        public bool Speaking
        {
            get { return _speaking; }
            // SpeakText is raised only when the value actually changed.
            set { if (Set(ref _speaking, value, "Speaking")) Raise("SpeakText"); }
        }

        public string SpeakText { get { return _speaking ? ">" : ""; } }
    }

    sealed class StandingRow
    {
        public string Place { get; set; }
        public string Name { get; set; }
        public string Detail { get; set; }
        public Brush Brush { get; set; }
    }

    sealed class ChatLine
    {
        public string Text { get; set; }
        public Brush Brush { get; set; }
    }

    // =====================================================================
    //  Practice
    // =====================================================================

    /// <summary>
    /// The best run kept on disk for each seed, so beating a time replaces it and worse runs never do.
    /// One file per seed, so copying one over from a friend is just dropping a file in.
    /// </summary>
    sealed class PracticeStore
    {
        public const int MaxSeeds = 100;
        readonly string _dir;

        public PracticeStore(string dir) { _dir = dir; }

        /// <summary>A per-profile folder beside the settings file, so two profiles never share runs.</summary>
        public static PracticeStore For(string settingsPath)
        {
            // For "client.abc.json" the account part is ".abc", giving the folder "practice.abc".
            // Any other name gives plain "practice".
            string profile = Path.GetFileNameWithoutExtension(settingsPath);
            string account = profile.StartsWith("client.", StringComparison.Ordinal) ? profile.Substring("client".Length) : "";
            return new PracticeStore(Path.Combine(Path.GetDirectoryName(settingsPath), "practice" + account));
        }

        string PathFor(int seed, byte segment)
        {
            // For seed 42, segment 0 maps to "seed42.wkrun" and segment 3 maps to
            // "seed42-segment3.wkrun". A negative seed gives a name like "seed-5.wkrun".
            string tag = segment == 0 ? "" : "-segment" + segment.ToString(CultureInfo.InvariantCulture);
            return Path.Combine(_dir, "seed" + seed.ToString(CultureInfo.InvariantCulture) + tag + ".wkrun");
        }

        /// <summary>The stored record of this seed's route, or null when there is none or it cannot be read.</summary>
        public RunRecording Load(int seed, byte segment = 0)
        {
            // A read failure or a corrupt file is reported as null, the same as having no run, so
            // the caller never sees these exceptions.
            try
            {
                string path = PathFor(seed, segment);
                if (!File.Exists(path)) return null;
                var run = RunRecording.FromBytes(File.ReadAllBytes(path));
                // A file whose contents disagree with its name is somebody else's mistake, not evidence.
                return run.Seed == seed && run.Segment == segment ? run : null;
            }
            catch (Exception exc) when (exc is IOException || exc is UnauthorizedAccessException || exc is ProtocolException)
            {
                return null;
            }
        }

        /// <summary>Keeps the run only when it is the one to beat, so a slower run never replaces it.</summary>
        public bool SaveIfBest(RunRecording run)
        {
            // IsBetterThan receives null when nothing is stored or the stored file cannot be read.
            if (!run.IsBetterThan(Load(run.Seed, run.Segment))) return false;

            Directory.CreateDirectory(_dir);
            string path = PathFor(run.Seed, run.Segment);
            // The bytes are written under a temporary name first, so a partial write never sits
            // under the real file name.
            string partial = path + ".tmp";
            File.WriteAllBytes(partial, run.ToBytes());
            // File.Move fails if the target exists, so the old best is removed first.
            if (File.Exists(path)) File.Delete(path);
            File.Move(partial, path);

            // Pruning runs only after a successful save.
            Prune();
            return true;
        }

        /// <summary>Deletes least recently beaten seeds beyond the cap, so the store cannot grow without bound.</summary>
        void Prune()
        {
            // The pattern also matches segment files, so each segment counts toward MaxSeeds as a
            // separate entry.
            var files = new DirectoryInfo(_dir).GetFiles("seed*.wkrun")
                .OrderByDescending(f => f.LastWriteTimeUtc).ToArray();
            // The newest 100 files by write time are kept. Anything older is deleted.
            for (int i = MaxSeeds; i < files.Length; i++)
            {
                try { files[i].Delete(); }
                catch (IOException) { }
            }
        }
    }
}
