/*
 * Sets up the client's main view model: it stores settings, builds relay commands whose enable
 * checks read the link, phase, lobby and match flags, loads hotkeys from the saved settings,
 * listens for the game's mod on a port, and starts a 100 ms timer. InitEdition runs last and wraps
 * the lobby open and join commands so they go through Steam lobbies when SteamMode is on. It also
 * subscribes to Steam callbacks, which are posted back to the UI dispatcher. Hotkey edits are
 * checked, saved and sent to the mod, and key changes made in the game are reconciled against the
 * saved ones. Server status and an offline store lookup both feed one update notice. After the
 * game link drops, a grace window separates a closed game from a restart.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Steamworks;
using UnityEngine;
using WKRace.Protocol;

namespace WKRace.Client
{
    sealed partial class MainViewModel : ObservableObject
    {
        /// <summary>
        /// Captured on the thread that builds the view model; the mod, Steam and background-task
        /// handlers below post their work back through it with BeginInvoke, so bound state is
        /// changed on this thread.
        /// </summary>
        readonly Dispatcher _ui = Dispatcher.CurrentDispatcher;
        readonly ModBridge _mod = new ModBridge();
        string _lastActivity = "";
        /// <summary>
        /// Each 100 ms tick calls OnTimer; the timer is started near the end of the constructor.
        /// </summary>
        readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        readonly List<KeyValuePair<long, long>> _clockSamples = new List<KeyValuePair<long, long>>();
        // the version shown wherever the player can see it
        readonly string _version = BuildTag.ShortVersion("0.9.6");
        /// <summary>
        /// Marked volatile so a read on one thread sees a write made on another without a lock.
        /// </summary>
        volatile int _gameMs = -1;
        int _attempt = 1;
        /// <summary>
        /// SortedDictionary keeps entries in ascending key order, so enumerating it walks splits in
        /// that order.
        /// </summary>
        readonly SortedDictionary<long, OpponentSplit> _oppSplits = new SortedDictionary<long, OpponentSplit>();

        // my splits this attempt
        readonly SortedDictionary<int, SplitReached> _mySplits = new SortedDictionary<int, SplitReached>();
        readonly SortedDictionary<int, string> _myLevels = new SortedDictionary<int, string>();
        readonly SortedDictionary<int, string> _oppLevels = new SortedDictionary<int, string>();
        readonly Dictionary<byte, OpponentFinished> _oppFinished = new Dictionary<byte, OpponentFinished>();
        /// <summary>
        /// These strings start empty rather than null, so Length checks and concatenation need no
        /// null guard.
        /// </summary>
        string _steamStatus = "", _bansText = "", _practiceSeed = "", _lobbyCode = "", _lobbyText = "", _joinCode = "", _chatDraft = "";
        bool _canRename = true;
        string _lastEvent = "";

        // boards (rankings)
        BoardKind _board = BoardKind.SoloTime;
        string _boardSearch = "", _boardSearchShown = "", _boardStatus = "";
        public ObservableCollection<BoardRowModel> BoardRows { get; } = new ObservableCollection<BoardRowModel>();
        string _boardNoteText = "";

        // replays
        List<SavedReplay> _replays = new List<SavedReplay>();
        string _replayStatus = "";
        public ObservableCollection<ReplayRowModel> ReplayRows { get; } = new ObservableCollection<ReplayRowModel>();

        // the lobby browser
        public ObservableCollection<BrowseRowModel> BrowseRows { get; } = new ObservableCollection<BrowseRowModel>();
        string _browseStatus = "";

        // every key the mod understands
        KeyBindings _keys = new KeyBindings();

        // online count from the server's status (-1 until one arrives)
        int _playersOnline = -1;

        // a newer version of WKRace, when there is one
        string _updateText = "";

        // when WKSR last had a server connection; checked against the web store while there
        // is none, so a new release shows even when our server is unreachable
        DateTime _offlineSince = DateTime.UtcNow;
        /// <summary>
        /// MinValue lets the first store lookup pass the AskAgainAfter wait at once; only the
        /// OfflineBeforeAsking wait then holds it back.
        /// </summary>
        DateTime _lastStoreCheck = DateTime.MinValue;

        string _findTitle = "1V1";
        string _status = "Offline";
        Brush _statusBrush = Theme.Muted;
        string _queueText = "";
        string _opponentText = "";
        string _seedText = "";
        string _matchState = "";
        string _timerText = "";
        string _resultText = "";
        Brush _resultBrush = Theme.Muted;
        string _gameText = "";
        public ObservableCollection<LobbyMemberRow> LobbyMembers { get; } = new ObservableCollection<LobbyMemberRow>();
        public ObservableCollection<StandingRow> StandingsRows { get; } = new ObservableCollection<StandingRow>();
        public ObservableCollection<ChatLine> ChatLines { get; } = new ObservableCollection<ChatLine>();
        public ObservableCollection<SplitRow> Splits { get; } = new ObservableCollection<SplitRow>();
        public ObservableCollection<RaceRecord> Recent { get; } = new ObservableCollection<RaceRecord>();
        readonly List<RaceRecord> _records = new List<RaceRecord>();
        public List<string> LogLines { get; } = new List<string>();
        /// <summary>
        /// MaxValue means no connect is scheduled, because the time never comes due until something
        /// sets an earlier one.
        /// </summary>
        DateTime _connectDue = DateTime.MaxValue;
        List<string> _unapproved = new List<string>();
        string _modsStatus = "";
        public ObservableCollection<ModRowModel> ModRows { get; } = new ObservableCollection<ModRowModel>();
        string _playersStatus = "";
        public ObservableCollection<OnlineRowModel> PlayerRows { get; } = new ObservableCollection<OnlineRowModel>();
        /// <summary>
        /// The Match room leaves Available at its default of false, so only Global is open at
        /// start.
        /// </summary>
        public readonly List<ChatRoomModel> Rooms = new List<ChatRoomModel>
        {
            new ChatRoomModel { Id = ChatRooms.Global, Name = "Global", About = "Everyone who is connected.", Available = true },
            new ChatRoomModel { Id = ChatRooms.Match, Name = "Match", About = "Your lobby or 1v1. Opens and closes with it." },
        };
        byte _selectedRoom = ChatRooms.Global;
        int _playersQueued = -1;
        /// <summary>
        /// Keyed by room id, then by a name mapped to a timestamp.
        /// </summary>
        readonly Dictionary<byte, Dictionary<string, DateTime>> _typers = new Dictionary<byte, Dictionary<string, DateTime>>();
        string _segmentSeed = "";
        string _watchingName = "";
        /// <summary>
        /// MinValue means no host loss is being waited on; OnWelcomedEdition resets it to this.
        /// </summary>
        DateTime _hostLostAt = DateTime.MinValue;

        public MainViewModel(ClientSettings settings, ServerEndpoint endpoint, bool autoSearch)
        {
            // Settings are stored before InitConsole reads _settings.Keys and before the
            // RulesModel callbacks write back into _settings.
            _settings = settings;
            _endpoint = endpoint;
            _playerName = settings.Name;
            _autoSearch = autoSearch;
            _practiceStore = PracticeStore.For(settings.FilePath);
            _replayStore = ReplayStore.For(settings.FilePath);

            // The Find card both opens its page and toggles the search, and it is enabled only
            // while connected and outside a match.
            FindCardCommand = new RelayCommand(() => { Show(ConsoleCard.Find); ToggleSearch(); },
                () => _link == LinkState.Connected && _phase != ClientPhase.InMatch);
            JoinCardCommand = new RelayCommand(SelectJoin, () => _phase != ClientPhase.InMatch);
            LobbyCardCommand = new RelayCommand(() => Show(ConsoleCard.Lobby), () => _phase != ClientPhase.InMatch);
            InitConsole();
            InitBoards();
            InitMods();

            OpenLobbyCommand = new RelayCommand(CreateLobby,
                () => _phase != ClientPhase.InMatch && !_hasLobby && _link == LinkState.Connected);
            StartLobbyCommand = new RelayCommand(StartLobbyRace,
                () => _hasLobby && _lobbyState != null && _lobbyState.YouAreHost && !_lobbyState.Racing && _lobbyState.Members.Count >= 2 && !_matchActive);
            ReadyCommand = new RelayCommand(PressReady, () => ShowReady);
            SendChatCommand = new RelayCommand(SendChatFromBox, () => !string.IsNullOrWhiteSpace(_chatDraft));

            // The callback saves on every rules change; the lobby also stores its mode, while
            // practice is fixed to Duel and keeps only its rules.
            LobbyRules = new RulesModel((MatchRules)settings.LobbyRules, (MatchMode)settings.LobbyMode, true, r =>
            {
                _settings.LobbyRules = (byte)r.Stored;
                _settings.LobbyMode = (byte)r.Mode;
                _settings.Save();
            });
            PracticeRules = new RulesModel((MatchRules)settings.PracticeRules, MatchMode.Duel, false, r =>
            {
                _settings.PracticeRules = (byte)r.Stored;
                _settings.Save();
            });

            LaunchCommand = new RelayCommand(LaunchGame);
            ForfeitCommand = new RelayCommand(() =>
            {
                // If no match is running, the command does nothing.
                if (!_matchActive) return;
                // After a win, or as the last player standing, only the local run is ended through
                // the mod; otherwise a forfeit goes to the host.
                if (_afterWin != Guid.Empty || _lastStanding)
                {
                    ToMod(new EndRun { MatchId = _match.MatchId });
                    return;
                }
                ToHost(new PlayerForfeit());
                Log(Solo ? "Run ended." : "Forfeit requested.");
            }, () => _matchActive);
            DismissCommand = new RelayCommand(DismissMatch, () => HasMatch && !_matchActive);
            JoinLobbyCommand = new RelayCommand(JoinLobby, () => _phase != ClientPhase.InMatch && !string.IsNullOrWhiteSpace(_joinCode));
            CopyCodeCommand = new RelayCommand(CopyCode, () => _hasLobby);
            CancelLobbyCommand = new RelayCommand(CancelLobby, () => _hasLobby);
            ExportCommand = new RelayCommand(ExportMatchData);
            RetryCommand = new RelayCommand(ConnectToServer, () => _server == null);
            PrivacyCommand = new RelayCommand(OpenPrivacy);
            // Passing null seed, bans and rules with segment 0 starts a fresh practice run.
            PracticeCommand = new RelayCommand(() => StartPractice(null, null, null, true, 0),
                () => _phase != ClientPhase.InMatch && !_matchActive);
            PracticeSeedCommand = new RelayCommand(() =>
            {
                // The opponent is cleared so the replay reuses the last match's seed, bans, rules
                // and segment as a plain solo run.
                _soloAgainst = null;
                StartPractice(_match.Seed, LastBans(), _match.Rules, false, _match.Segment);
            }, () => !_matchActive && _match != null && HasMatch);
            ReportBugCommand = new RelayCommand(ReportBug, () => _endpoint.ReportUrl != null);
            LinkSteamCommand = new RelayCommand(StartSteamLink,
                () => _link == LinkState.Connected && _steamAvailable && _phase != ClientPhase.InMatch);

            _voice = new VoiceEngine(Log);
            _voice.Device = settings.VoiceDevice ?? "";
            // Volumes are stored as whole percentages, so a saved 75 becomes 0.75.
            _voice.MicVolume = settings.VoiceMicVolume / 100f;
            _voice.OutputVolume = settings.VoiceOutVolume / 100f;
            _voice.PushToTalk = settings.VoicePushToTalk;
            _voice.PushToTalkKey = settings.VoiceKey;
            _voice.SetMuted(settings.VoiceMuted);
            _voice.Enabled = settings.VoiceEnabled;
            VoiceCommand = new RelayCommand(() => OpenVoice?.Invoke());

            // Received is handled on the mod's own thread, while ConnectionChanged is posted to
            // the dispatcher before it touches view state.
            _mod.Received += OnModThread;
            _mod.ConnectionChanged += connected => _ui.BeginInvoke((Action)(() => OnModConnection(connected)));
            try
            {
                // A failure to listen is logged rather than thrown, so the window still opens
                // without a game link.
                _mod.Start(settings.ModPort);
            }
            catch (Exception ex)
            {
                Log("Could not listen for the game on port " + settings.ModPort + ": " + ex.Message + " (is another client running?)");
            }

            _timer.Tick += (s, e) => OnTimer();
            _timer.Start();
            UpdateGameText();

            // Online and SteamLobbies are switched off and saved at every start, so neither
            // carries over from the last session.
            if (_settings.Online || _settings.SteamLobbies)
            {
                _settings.Online = false;
                _settings.SteamLobbies = false;
                _settings.Save();
            }
            // Runs last because it captures OpenLobbyCommand and JoinLobbyCommand as built above;
            // called earlier, it would wrap null.
            InitEdition();
        }

        void InitConsole()
        {
            // This one predicate disables every menu and card command below while a match is in
            // progress.
            Func<bool> idle = () => _phase != ClientPhase.InMatch;
            RankedMenuCommand = new RelayCommand(() => { Menu = ConsoleMenu.Ranked; Selected = ConsoleCard.Find; }, idle);
            LobbyMenuCommand = new RelayCommand(() => { Menu = ConsoleMenu.Lobby; Selected = ConsoleCard.Lobby; }, idle);
            UnrankedMenuCommand = new RelayCommand(() => { Menu = ConsoleMenu.Unranked; Selected = ConsoleCard.UnrankedSolo; }, idle);
            BackCommand = new RelayCommand(() => Menu = ConsoleMenu.Main);
            RankedSoloCardCommand = new RelayCommand(() => Show(ConsoleCard.RankedSolo), idle);
            UnrankedSoloCardCommand = new RelayCommand(() => Show(ConsoleCard.UnrankedSolo), idle);
            RankedSoloCommand = new RelayCommand(StartRankedSolo, () => _link == LinkState.Connected && _phase != ClientPhase.InMatch && !_matchActive);
            OptionsCommand = new RelayCommand(() => OpenOptions?.Invoke());

            // chat closes with its own key, so a key that types a character can never be chat's
            if (_settings.Keys != null && _settings.Keys.Length >= 5 && KeyBindings.TypesText(_settings.Keys[4]))
            {
                // The replacement is saved at once, so the correction happens only on the first
                // load that finds a text key.
                _settings.Keys[4] = (int)KeyCode.F8;
                _settings.Save();
            }
            // Saved key layout: slots 0 to 4 are Ready, Forfeit, Splits, Ghost and Chat, slots 5
            // and 6 are EndRun and KeepRunning, and slot 7 is SpectateView; a shorter array leaves
            // the later actions at the KeyBindings defaults.
            if (_settings.Keys != null && _settings.Keys.Length >= 5)
            {
                _keys = new KeyBindings
                {
                    Ready = _settings.Keys[0],
                    Forfeit = _settings.Keys[1],
                    Splits = _settings.Keys[2],
                    Ghost = _settings.Keys[3],
                    Chat = _settings.Keys[4],
                };
                // For example, a five-slot array sets the first five actions and keeps the default
                // EndRun, KeepRunning and SpectateView.
                if (_settings.Keys.Length >= 7)
                {
                    _keys.EndRun = _settings.Keys[5];
                    _keys.KeepRunning = _settings.Keys[6];
                }
                if (_settings.Keys.Length >= 8) _keys.SpectateView = _settings.Keys[7];
            }
        }

        /// <summary>
        /// Set returns false when the value is unchanged, so the card bindings are raised only on a
        /// real page change.
        /// </summary>
        public ConsoleMenu Menu { get { return _menu; } set { if (!Set(ref _menu, value, "Menu")) return; RaiseCards(); } }

        void StartRankedSolo() { StartRankedSolo(0); }

        void StartRankedSolo(byte segment)
        {
            // Needs a server connection and no running match; otherwise the call is ignored.
            if (_server == null || _matchActive || _phase == ClientPhase.InMatch) return;
            // When Steam is required, an unlinked account gets a log line and no run.
            if (_steamRequired && !_steamLinked)
            {
                Log("Ranked solo runs need your Steam account linked: start the game through Steam and it links by itself.");
                return;
            }
            if (!RankedModsAllowed("Ranked solo runs")) return;

            // Leaves the queue first, so the player is never searching and in a solo run at the
            // same time.
            if (_phase == ClientPhase.Searching)
            {
                _server.Send(new QueueLeave());
                _phase = ClientPhase.Idle; QueueText = ""; UpdateFindTitle();
            }
            // An open lobby is cancelled before the run starts.
            if (_hasLobby) { CancelLobby(); Log("Left the lobby for a ranked solo run."); }

            // Any pending join is dropped so a late reply cannot pull the player into a lobby.
            _pendingJoin = 0;
            _server.Send(new SoloStart { GameBuild = MyBuildTag(), Segment = segment });
            // Segment 0 means a full run; any other value names the segment in the log.
            Log(segment != 0 ? "Starting a ranked " + Segments.Find(segment).Title + " segment run..." : "Starting a ranked solo run...");
        }

        void Show(ConsoleCard card)
        {
            Selected = card;
            // Find and RankedSolo map to the Ranked page, Join and Lobby to the Lobby page, and
            // every other card, including Replays, to Unranked.
            Menu = (card == ConsoleCard.Find || card == ConsoleCard.RankedSolo) ? ConsoleMenu.Ranked
                : (card == ConsoleCard.Join || card == ConsoleCard.Lobby) ? ConsoleMenu.Lobby
                : ConsoleMenu.Unranked;
        }

        // the open page decides which cards show, so opening or leaving a page wakes every
        // card binding
        void RaiseCards()
        {
            Raise("ShowCards");
            Raise("ShowMainCards");
            Raise("ShowSubCards");
            Raise("IsRankedMenu");
            Raise("IsLobbyMenu");
            Raise("IsUnrankedMenu");
        }

        /// <summary>
        /// Every page flag combines ShowCards with _menu, which is why RaiseCards raises all of
        /// them together.
        /// </summary>
        public bool ShowMainCards { get { return ShowCards && _menu == ConsoleMenu.Main; } }
        public bool ShowSubCards { get { return ShowCards && _menu != ConsoleMenu.Main; } }
        public bool IsRankedMenu { get { return ShowCards && _menu == ConsoleMenu.Ranked; } }
        public bool IsLobbyMenu { get { return ShowCards && _menu == ConsoleMenu.Lobby; } }
        public bool IsUnrankedMenu { get { return ShowCards && _menu == ConsoleMenu.Unranked; } }
        public bool IsRankedSoloSelected { get { return _selected == ConsoleCard.RankedSolo; } }
        public bool IsUnrankedSoloSelected { get { return _selected == ConsoleCard.UnrankedSolo; } }
        public bool IsReplaysSelected { get { return _selected == ConsoleCard.Replays; } }
        /// <summary>
        /// Reads _phase directly, so callers must raise RankedTitle themselves when the phase
        /// changes.
        /// </summary>
        public string RankedTitle { get { return _phase == ClientPhase.Searching ? "SEARCHING" : "RANKED"; } }

        // true until the notice for this version has been seen
        public bool NoticeDue { get { return _settings.NoticeSeen != NoticeVersion; } }

        public void MarkNoticeSeen()
        {
            // Returning early avoids rewriting the settings file when nothing changed.
            if (_settings.NoticeSeen == NoticeVersion) return;
            _settings.NoticeSeen = NoticeVersion;
            _settings.Save();
        }
        // key names shown next to each ready-state label
        public string KeyReadyText { get { return KeyNames.Name(_keys.Ready); } }
        public string KeyForfeitText { get { return KeyNames.Name(_keys.Forfeit); } }
        public string KeySplitsText { get { return KeyNames.Name(_keys.Splits); } }
        public string KeyGhostText { get { return KeyNames.Name(_keys.Ghost); } }
        public string KeyChatText { get { return KeyNames.Name(_keys.Chat); } }

        /// <summary>
        /// Both keys are shown in one label, separated by a space.
        /// </summary>
        public string KeySplitsGhostText { get { return KeyNames.Name(_keys.Splits) + " " + KeyNames.Name(_keys.Ghost); } }

        public string ChatHintText { get { return "Chat with the lobby here, or press " + KeyNames.Name(_keys.Chat) + " in the game."; } }
        public string MatchChatHintText { get { return "Match chat. In the game: " + KeyNames.Name(_keys.Chat) + ", then Enter."; } }
        public string ReadyTip { get { return "Same as " + KeyNames.Name(_keys.Ready) + " in the game: the countdown starts when everyone is ready"; } }

        // applies a hotkey change; returns null, or why the change was refused
        public string SetKey(string action, int code)
        {
            // Zero and negative codes are rejected before any other check.
            if (code <= 0) return "That key cannot be used.";
            if (action == "Chat" && KeyBindings.TypesText(code))
                return "The chat key opens and closes the chat, so it cannot be a key that types a character. Pick a key like F8.";
            // Edits go to a clone, so a refused change leaves _keys and the saved settings
            // untouched.
            KeyBindings next = _keys.Clone();
            switch (action)
            {
                case "Ready": next.Ready = code; break;
                case "Forfeit": next.Forfeit = code; break;
                case "Splits": next.Splits = code; break;
                case "Ghost": next.Ghost = code; break;
                case "Chat": next.Chat = code; break;
                case "EndRun": next.EndRun = code; break;
                case "KeepRunning": next.KeepRunning = code; break;
                case "SpectateView": next.SpectateView = code; break;
                default: return "Unknown hotkey.";
            }
            // The order matches the saved layout read in InitConsole; the pairwise loop makes 28
            // comparisons across the eight keys.
            int[] all = new int[] { next.Ready, next.Forfeit, next.Splits, next.Ghost, next.Chat, next.EndRun, next.KeepRunning, next.SpectateView };
            for (int i = 0; i < all.Length; i++)
                for (int j = i + 1; j < all.Length; j++)
                    if (all[i] == all[j])
                        return KeyNames.Name(code) + " is already used by another hotkey.";
            _keys = next;
            // All eight slots are saved, so the next load takes the length-8 branch in
            // InitConsole.
            _settings.Keys = all;
            _settings.Save();
            // Refreshes every key label before the mod is sent the new set.
            RaiseKeys();
            ToMod(new ModSettings { GhostOpacityPercent = _settings.GhostOpacity, Keys = _keys });
            return null;
        }

        // a hotkey was changed in the game: with saved bindings here, pass ours back if the
        // game's differ; without them, take the game's
        void OnModKeys(KeyBindings fromGame)
        {
            // Saved bindings win: the game's set is only compared against them, and ours are sent
            // back when they differ.
            if (_settings.Keys != null && _settings.Keys.Length >= 5)
            {
                if (!_keys.Same(fromGame))
                    ToMod(new ModSettings { GhostOpacityPercent = _settings.GhostOpacity, Keys = _keys });
                return;
            }
            // With no saved bindings, the game's set is cloned and adopted but not written to
            // settings.
            _keys = fromGame.Clone();
            RaiseKeys();
        }

        void RaiseKeys()
        {
            Raise("KeyReadyText");
            Raise("KeyForfeitText"); Raise("KeySplitsText"); Raise("KeyGhostText"); Raise("KeyChatText");
            Raise("KeySplitsGhostText"); Raise("ChatHintText"); Raise("MatchChatHintText"); Raise("ReadyTip");
        }

        // the update strip's text; empty hides it
        public string UpdateText { get { return _updateText; } private set { if (Set(ref _updateText, value, "UpdateText")) Raise("HasUpdate"); } }
        /// <summary>
        /// An empty text hides the strip and a non-empty one shows it; the setter raises both
        /// properties.
        /// </summary>
        public bool HasUpdate { get { return _updateText.Length > 0; } }

        // presence and the latest version from the server
        void OnServerStatus(ServerStatus status)
        {
            _playersOnline = status.PlayersOnline;
            _playersQueued = status.PlayersQueued;
            // Status is only refreshed while connected, so an offline label is not replaced by a
            // count.
            if (_link == LinkState.Connected) Status = OnlineText();
            // The server's version goes through the same check as the store's, so either source
            // can raise the notice.
            NoteLatestVersion(status.LatestVersion, "The match server");
        }

        string OnlineText()
        {
            // Shows no count while no status has arrived (-1); for example, 1 gives "ONLINE  -  1
            // PLAYER".
            if (_playersOnline < 0) return "ONLINE";
            return "ONLINE  -  " + _playersOnline + (_playersOnline == 1 ? " PLAYER" : " PLAYERS");
        }

        // shows the strip when `latest` is newer than this build
        void NoteLatestVersion(string latest, string source)
        {
            Version newer, mine;
            // Both strings are cut with ShortVersion and then parsed; if either fails to parse,
            // nothing changes.
            if (!Version.TryParse(BuildTag.ShortVersion(latest ?? ""), out newer)
                || !Version.TryParse(BuildTag.ShortVersion(_version), out mine)) return;
            // A newer build shows the strip, for example "0.9.7" against "0.9.6"; an equal or
            // older one returns without clearing it.
            if (newer <= mine) return;
            UpdateText = "UPDATE AVAILABLE: " + newer;
            // The strip is set on every report, but the log line is written once per announced
            // version.
            if (_announcedVersion == newer.ToString()) return;
            _announcedVersion = newer.ToString();
            Log(source + " reports WKSR " + newer + " (you have " + _version + "). Update the WKRace mod in your mod manager, then start the game again.");
        }

        // No connection for a while: ask the web store once in a while instead
        void CheckForUpdateWhileOffline()
        {
            DateTime now = DateTime.UtcNow;
            // Being connected, or having Online switched off, resets the offline clock, so the
            // wait counts from the latest loss.
            if (_link == LinkState.Connected) { _offlineSince = now; return; }
            if (!_settings.Online) { _offlineSince = now; return; }
            // a custom server is not compared against the store's release
            if (_endpoint.Custom || _storeCheckRunning) return;
            // Both waits must have passed: enough time offline and enough time since the last
            // lookup.
            if (now - _offlineSince < OfflineBeforeAsking || now - _lastStoreCheck < AskAgainAfter) return;
            // The time and the running flag are set before the task starts, so later ticks skip it
            // while a lookup is in flight.
            _lastStoreCheck = now;
            _storeCheckRunning = true;
            // The HTTP request runs on a worker thread so the UI thread is not held up while it
            // waits.
            Task.Run(async () =>
            {
                string latest = null;
                try
                {
                    using (HttpClient http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) })
                    {
                        http.DefaultRequestHeaders.UserAgent.ParseAdd("WKSR/" + _version);
                        // Reads latest.version_number from the JSON reply; if the token is absent,
                        // latest stays null.
                        JToken newest = JObject.Parse(await http.GetStringAsync(ThunderstorePackage).ConfigureAwait(false))
                            .SelectToken("latest.version_number");
                        if (newest != null) latest = (string)newest;
                    }
                }
                catch (Exception) { }
                // Clears the running flag on the UI thread whether or not the lookup worked; a
                // failure just leaves latest null.
                _ui.BeginInvoke((Action)(() => { _storeCheckRunning = false; if (latest != null) NoteLatestVersion(latest, "Thunderstore"); }));
            });
        }

        // a game link that drops mid-match can be a closed game or just a restart, so it
        // waits out the grace period
        DateTime _gameGoneUntil = DateTime.MinValue, _nextGameProbe = DateTime.MinValue;
        void OnGameLinkLost()
        {
            // Only a match that is running and has started opens the grace window.
            if (_matchActive && _started) _gameGoneUntil = DateTime.UtcNow + WatchForClosedGame;
        }

        // the game's process is the only other way to tell a closed game from one that is
        // still starting or restarting
        void CheckGameGone()
        {
            if (_gameGoneUntil == DateTime.MinValue) return;
            DateTime now = DateTime.UtcNow;
            // The watch ends when the mod reconnects, the match ends, or the window runs out.
            if (_modVersion != null || !_matchActive || now > _gameGoneUntil)
            {
                _gameGoneUntil = DateTime.MinValue;
                return;
            }
            if (now < _nextGameProbe) return;
            // Process checks are limited to one every 500 ms while the window is open.
            _nextGameProbe = now.AddMilliseconds(500);
            if (GameLauncher.IsRunning()) return;
            _gameGoneUntil = DateTime.MinValue;
            Log(_practice != null ? "White Knuckle closed, so the run has ended."
                : "White Knuckle closed during the match, so your run has ended. In a match that counts as a forfeit.");
            // Practice is told locally; a server match sends a forfeit instead.
            if (_practice != null) _practice.GameClosed();
            else if (_server != null) _server.Send(new PlayerForfeit());
        }

        // when the player presses Launch Game, we expect White Knuckle to appear within a bit
        DateTime _launchCheckAt = DateTime.MaxValue;
        /// <summary>
        /// Gives the game 30 seconds to appear before CheckLaunch speaks.
        /// </summary>
        void WatchLaunch() { _launchCheckAt = DateTime.UtcNow.AddSeconds(30); }

        // silent if the game showed up (the usual case) or it is still running right now;
        // otherwise say what happened instead of leaving the button looking like it did nothing
        void CheckLaunch()
        {
            // MaxValue means no check is pending, and resetting it makes each launch report at
            // most once.
            if (DateTime.UtcNow < _launchCheckAt) return;
            _launchCheckAt = DateTime.MaxValue;
            if (_modVersion != null || GameLauncher.IsRunning()) return;
            Log("Steam did not start White Knuckle. If Steam shows the game as running or asks a question, answer it there. If the game opened this WKSR window earlier, close WKSR, open it again and press LAUNCH GAME.");
        }

        /// <summary>
        /// True for practice runs and ranked solo runs.
        /// </summary>
        bool Solo { get { return _practice != null || _rankedSolo; } }

        // in Steam mode, lobbies are opened and joined through Steam instead of the server
        void InitEdition()
        {
            // The server-side commands are kept so the wrappers can fall back to them when
            // SteamMode is off.
            ICommand openOnServer = OpenLobbyCommand;
            ICommand joinOnServer = JoinLobbyCommand;
            // Steam mode enables creation only while no Steam lobby exists and no Steam call is in
            // progress, so two creates cannot overlap.
            OpenLobbyCommand = new RelayCommand(() =>
            {
                if (SteamMode) CreateSteamLobby();
                else openOnServer.Execute(null);
            }, () => SteamMode
                ? _phase != ClientPhase.InMatch && !_hasLobby && !_steamBusy && !_steamLobby.HasValue
                : openOnServer.CanExecute(null));
            JoinLobbyCommand = new RelayCommand(() =>
            {
                if (SteamMode) JoinSteamByCode();
                else joinOnServer.Execute(null);
            }, () => SteamMode
                ? _phase != ClientPhase.InMatch && !string.IsNullOrWhiteSpace(_joinCode) && !_steamBusy
                : joinOnServer.CanExecute(null));

            // The commands above are already set, so if the Steam calls throw, only the Steam
            // callbacks are lost and the failure is logged.
            try
            {
                // A member leaving and a member dropping both go to the same handler.
                SteamMatchmaking.OnLobbyMemberLeave += (lobby, friend) =>
                    _ui.BeginInvoke((Action)(() => OnSteamMemberGone(lobby, friend.Id.Value)));
                SteamMatchmaking.OnLobbyMemberDisconnected += (lobby, friend) =>
                    _ui.BeginInvoke((Action)(() => OnSteamMemberGone(lobby, friend.Id.Value)));
                // A join request from Steam is refused during a match; otherwise the client
                // switches to Steam mode and then joins.
                SteamFriends.OnGameLobbyJoinRequested += (lobby, friend) =>
                    _ui.BeginInvoke((Action)(() =>
                    {
                        if (_phase == ClientPhase.InMatch)
                        {
                            Log("Finish your match before joining another lobby.");
                            return;
                        }
                        GoSteam();
                        JoinSteamLobby(lobby, 0, false);
                    }));
                SteamMatchmaking.OnLobbyDataChanged += lobby =>
                    _ui.BeginInvoke((Action)(() =>
                    {
                        // Data changes are ignored unless they belong to the lobby currently
                        // joined.
                        if (_steamLobby.HasValue && _steamLobby.Value.Id.Value == lobby.Id.Value) CheckHandover();
                    }));
                SteamNetworkingUtils.InitRelayNetworkAccess();
            }
            catch (Exception ex)
            {
                Log("Steam is not available: " + ex.Message);
            }
        }

        void OnWelcomedEdition()
        {
            // Nothing happens here outside SteamMode.
            if (!SteamMode) return;
            _hostLostAt = DateTime.MinValue;
            Raise("SteamLobbyStatus");
            // A lobby create that was waiting for the welcome is sent now, and it is sent only
            // once.
            if (!_pendingCreate) return;
            _pendingCreate = false;
            if (_takeoverMode.HasValue)
            {
                // Stored takeover settings are used once and then cleared, so the next welcome
                // creates a normal lobby.
                _server.Send(new LobbyCreate { GameBuild = MyBuildTag(), Mode = _takeoverMode.Value, Rules = _takeoverRules, Segment = _takeoverSegment });
                _takeoverMode = null;
                return;
            }
            CreateLobby();
        }

        void OnLobbyStateEdition(LobbyState state)
        {
            if (!SteamMode) return;
            Raise("SteamLobbyStatus");
            // Only the host updates the Steam lobby; if there is none yet, one is opened unless a
            // create is already running.
            if (_host == null || !state.YouAreHost) return;
            if (!_steamLobby.HasValue)
            {
                if (!_creatingSteamLobby) OpenSteamLobby(state);
                return;
            }
            DescribeSteamLobby(_steamLobby.Value, state);
        }

        void OnLobbyClosedEdition()
        {
            if (!SteamMode) return;
            // A non-host that knows the host's Steam id waits for a new host instead of ending the
            // Steam session.
            if (_host == null && _steamLobby.HasValue && _hostSteamId != 0)
            {
                AwaitNewHost(_hostSteamId);
                return;
            }
            StopSteamSession(null);
        }
    }
}
